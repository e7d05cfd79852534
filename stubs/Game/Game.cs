// Stand-in for the game's own classes (global namespace): plain bodies that let the plugin's code
// and its Harmony patches run. Not the game.
using System.Collections.Generic;
using UnityEngine;

public partial class ZDOID { }
public partial class ZDO { }
public partial class ZDOMan { }
public partial class ZNet : MonoBehaviour { }
public partial class ZNetView : MonoBehaviour { }
public partial class ZNetScene : MonoBehaviour { }
public partial class ZRoutedRpc { }
public partial class ZRpc { }
public partial class ZPackage { }
public partial class Character : MonoBehaviour { }
public partial class Humanoid : Character { }
public partial class Player : Humanoid { }
public partial class PlayerController : MonoBehaviour { }
public partial class BaseAI : MonoBehaviour { }
public partial class PrivateArea : MonoBehaviour { }
public partial class Door : MonoBehaviour { }
public partial class Container : MonoBehaviour { }
public partial class TeleportWorld : MonoBehaviour { }
public partial class Piece : StaticTarget { }
public partial class StaticTarget : MonoBehaviour { }
public partial class WearNTear : MonoBehaviour { }
public partial class ShieldGenerator : MonoBehaviour { }
public partial class ShieldDomeImageEffect : MonoBehaviour { }
public partial class SpawnSystem : MonoBehaviour { }
public partial class SpawnArea : MonoBehaviour { }
public partial class CreatureSpawner : MonoBehaviour { }
public partial class SEMan { }
public partial class StatusEffect : ScriptableObject { }
public partial class SE_Stats : StatusEffect { }
public partial class SE_Rested : SE_Stats { }
public partial class RandomEvent { }
public partial class RandEventSystem : MonoBehaviour { }
public partial class Smelter : MonoBehaviour { }
public partial class Fireplace : MonoBehaviour { }
public partial class CookingStation : MonoBehaviour { }
public partial class Skills : MonoBehaviour { }
public partial class ObjectDB : MonoBehaviour { }
public partial class Minimap : MonoBehaviour { }
public partial class Projectile : MonoBehaviour { }
public partial class Pickable : MonoBehaviour { }
public partial class ShipControlls : MonoBehaviour { }
public partial class Menu : MonoBehaviour { }
public partial class InventoryGui : MonoBehaviour { }
public partial class Inventory { }
public partial class ItemDrop : MonoBehaviour { }
public partial class Game : MonoBehaviour { }
public partial class WaterVolume : MonoBehaviour { }
public partial interface TextReceiver { }
public partial class TextInput : MonoBehaviour { }
public partial class Localization { }
public partial interface IHitProjectile { }
public partial class HitData { }
public partial class FejdStartup : MonoBehaviour { }
public partial class CraftingStation : MonoBehaviour { }
public partial class Cover { }
public partial class CircleProjector : MonoBehaviour { }
public partial class Recipe : ScriptableObject { }
public partial class MessageHud : MonoBehaviour { }
public partial class Hud : MonoBehaviour { }
public partial class Chat : MonoBehaviour { }
public partial class ZInput { }
public partial class Utils { }
public partial class ZoneSystem : MonoBehaviour { }
public partial class EffectList { }
public partial class Console : MonoBehaviour { }
