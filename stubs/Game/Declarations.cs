// Stand-in for the game (global namespace): the members the plugin's Harmony patch attributes and
// overrides name. Not the game.
using System.Collections.Generic;
using UnityEngine;

public partial class SpawnSystem { public partial class SpawnData { } }
public partial class RandEventSystem { public partial class PlayerEventData { } }
public partial class Piece { public partial class Requirement { } public void DropResources() { } }
public partial class ShieldDomeImageEffect { public partial struct ShieldDome { } }
public partial class Minimap { public partial class PinData { } }
public partial class ItemDrop { public partial class ItemData { public partial class SharedData { } } }
public partial class Player
{
    public partial class Food { }
    public void UpdateEnvStatusEffects(float dt) { }
    public void SetPlayerID(long playerID, string name) { }
    public void OnSpawned(bool spawnValkyrie) { }
    public bool InShelter() => false;
}
public partial class ZDOMan { public void HandleDestroyedZDO(ZDOID uid) { } }
public partial class WearNTear
{
    public void UpdateWear(float time) { }
    public bool HaveRoof() => false;
    public bool HaveAshRoof() => false;
}
public partial class WaterVolume { public float GetWaterSurface(Vector3 point, float waveFactor = 1f) => 0f; }
public partial class TeleportWorld
{
    public void Teleport(Player player) { }
    public bool Interact(Humanoid human, bool hold, bool alt) => false;
    public string GetHoverText() => "";
}
public partial class StatusEffect
{
    public virtual void Setup(Character character) { }
    public virtual void UpdateStatusEffect(float dt) { }
    public virtual string GetIconText() => "";
    public virtual string GetTooltipString() => "";
}
public partial class Pickable { public bool Interact(Humanoid character, bool repeat, bool alt) => false; }
public partial class Menu { public void Update() { } }
public partial class InventoryGui { public void UpdateContainer(Player player) { } }
public partial class Fireplace { public void Awake() { } }
