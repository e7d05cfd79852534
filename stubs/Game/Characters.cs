// Stand-in for the game's characters (global namespace): Character, Humanoid, Player, PlayerController,
// BaseAI, Tameable, Skills, status effects (SEMan, StatusEffect, SE_Stats, SE_Rested) and HitData.
// Plain bodies: health, damage and pushback, status effects, food timers, regen, messages, hover and
// Use. Not the game.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); }
public partial interface Hoverable { string GetHoverText(); string GetHoverName(); }

public partial class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public float m_pushForce;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public Character GetAttacker() { var go = ZNetScene.instance?.FindInstance(m_attacker); return go ? go.GetComponent<Character>() : null; }
    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;

    public void Serialize(ZPackage pkg)
    {
        var d = m_damage;
        foreach (var v in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit, m_pushForce }) pkg.Write(v);
        pkg.Write(m_point); pkg.Write(m_dir); pkg.Write(m_attacker);
    }
    public static HitData Deserialize(ZPackage pkg)
    {
        var h = new HitData();
        h.m_damage = new DamageTypes
        {
            m_damage = pkg.ReadSingle(), m_blunt = pkg.ReadSingle(), m_slash = pkg.ReadSingle(), m_pierce = pkg.ReadSingle(), m_chop = pkg.ReadSingle(), m_pickaxe = pkg.ReadSingle(),
            m_fire = pkg.ReadSingle(), m_frost = pkg.ReadSingle(), m_lightning = pkg.ReadSingle(), m_poison = pkg.ReadSingle(), m_spirit = pkg.ReadSingle()
        };
        h.m_pushForce = pkg.ReadSingle();
        h.m_point = pkg.ReadVector3(); h.m_dir = pkg.ReadVector3(); h.m_attacker = pkg.ReadZDOID();
        return h;
    }
}

public partial class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public float m_health = 100f;
    public ZNetView m_nview;
    public SEMan m_seman;
    public Vector3 m_pushForce;
    public EffectList m_deathEffects = new EffectList();

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this, m_nview);
        s_characters.Add(this);
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<bool>("RPC_SetTamed", RPC_SetTamed);
        if (m_nview.IsOwner() && !m_nview.GetZDO().m_floats.ContainsKey(ZDOVars.s_health)) SetHealth(m_health);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        if (m_nview != null && m_nview.IsOwner() && m_pushForce != Vector3.zero)
        {
            transform.position += m_pushForce * dt;
            m_pushForce = Vector3.Lerp(m_pushForce, Vector3.zero, Mathf.Clamp01(5f * dt));
        }
    }

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public SEMan GetSEMan() => m_seman;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public void SetHealth(float health) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health); else m_health = health; }
    public bool IsDead() => GetHealth() <= 0f;
    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public void SetTamed(bool tamed) { if (m_nview != null) m_nview.InvokeRPC("RPC_SetTamed", tamed); }
    public void RPC_SetTamed(long sender, bool tamed) { if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed); }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    /// <summary>Damage goes to the character's owner, whose RPC_Damage applies it.</summary>
    public void Damage(HitData hit) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit); }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        // The summed damage is taken off health as it is in this stub, unlike the game, which
        // first applies resistances, armor and blocking.
        SetHealth(GetHealth() - hit.GetTotalDamage());
        if (hit.m_pushForce > 0f) ApplyPushback(hit.m_dir, hit.m_pushForce);
        if (IsDead()) OnDeath();
    }

    protected virtual void OnDeath()
    {
        m_deathEffects.Create(transform.position, transform.rotation);
        if (m_nview.IsOwner()) ZNetScene.instance?.Destroy(gameObject);
    }

    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        var push = new Vector3(dir.x, 0f, dir.z) * pushForce;
        if (push.magnitude > m_pushForce.magnitude) m_pushForce = push;
    }

    /// <summary>Starts or stops a looping effect at the character (its instances kept by the caller).</summary>
    public static void SetupContinuousEffect(Transform parent, Vector3 point, bool enabledEffect, EffectList effects, ref GameObject[] instances, ZDOID owner)
    {
        if (enabledEffect && instances == null && effects != null) instances = effects.Create(point, Quaternion.identity, parent);
        else if (!enabledEffect && instances != null)
        {
            foreach (var go in instances) if (go) Object.Destroy(go);
            instances = null;
        }
    }
}

public partial class Humanoid : Character
{
    [System.NonSerialized] public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_shoulderItem;
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    /// <summary>Shoulder items (capes, backpacks) go to the shoulder slot, anything else to the right hand.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        // Anything that is not a shoulder item goes to the right hand in this stub, the item it
        // replaces is not unequipped and nothing is marked as equipped, unlike the game, which has
        // a slot for each item type.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder) m_shoulderItem = item; else m_rightItem = item;
        return true;
    }
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public partial class Food { public string m_name = ""; public ItemDrop.ItemData m_item; public float m_time; }

    public float m_maxInteractDistance = 5f;
    public GameObject m_hovering;
    public Piece m_hoveringPiece;
    public GameObject m_placementGhost;
    public PieceTable m_buildPieces;
    public bool m_underRoof;
    public float m_nearFireTimer = 10f;
    public List<Food> m_foods = new List<Food>();
    public float m_foodUpdateTimer;
    public float m_stamina = 50f, m_maxStamina = 50f, m_staminaRegen = 6f;
    public float m_eitr, m_maxEitr = 50f, m_eitrRegen = 2f;
    public float m_healthRegen = 1f;
    public Vector3 m_moveDir;
    public bool m_run;
    public readonly HashSet<string> m_uniques = new HashSet<string>();
    public Skills m_skills;
    public EffectList m_spawnEffects = new EffectList();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<int, string, int>("Message", RPC_Message);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;
    public static List<Player> GetAllPlayers() => s_players;
    public static Player GetPlayer(long playerID) => s_players.Find(p => p.GetPlayerID() == playerID);

    /// <summary>Makes this the player this process controls (the game does it when it spawns the player).</summary>
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        ZNet.instance?.SetCharacterID(GetZDOID());
    }

    public void SetPlayerID(long playerID, string name)
    {
        if (m_nview.GetZDO() == null || GetPlayerID() != 0L) return;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
    }
    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, "...") : "";

    public void OnSpawned(bool spawnValkyrie)
    {
        m_spawnEffects.Create(transform.position, Quaternion.identity);
        m_nearFireTimer = 10f;
    }

    /// <summary>Shown on this player's screen: here through the MessageHud, on another peer's player through its owner.</summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) { if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon); }
        else m_nview.InvokeRPC("Message", (int)type, msg, amount);
    }
    public void RPC_Message(long sender, int type, string msg, int amount) { if (m_nview.IsOwner()) Message((MessageHud.MessageType)type, msg, amount); }

    protected override void Update()
    {
        base.Update();
        if (this != m_localPlayer || IsDead()) return;
        float dt = Time.deltaTime;
        UpdateHover();
        if (TakeInput() && m_hovering != null && (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse")))
            Interact(m_hovering, false, ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace"));
        m_underRoof = Cover.IsUnderRoof(GetCenterPoint());
        UpdateEnvStatusEffects(dt);
        UpdateFood(dt, false);
        UpdateStats(dt);
    }

    public bool TakeInput() =>
        (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible()
        && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen();

    /// <summary>What the player looks at: the closest interactable or hoverable object within reach.</summary>
    public void UpdateHover()
    {
        // The nearest object by straight distance from the player is picked in this stub, unlike
        // the game, which casts a ray from the camera along the player's view.
        m_hovering = FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
            .Where(b => (b is Interactable || b is Hoverable) && b.gameObject != gameObject)
            .Select(b => b.gameObject).Distinct()
            .Select(g => (g, d: Vector3.Distance(g.transform.position, transform.position)))
            .Where(x => x.d <= m_maxInteractDistance).OrderBy(x => x.d).Select(x => x.g).FirstOrDefault();
        m_hoveringPiece = m_hovering != null ? m_hovering.GetComponentInParent<Piece>() : null;
    }
    public GameObject GetHoverObject() => m_hovering;
    public Piece GetHoveringPiece() => m_hoveringPiece;

    public void Interact(GameObject go, bool hold, bool alt)
    {
        var interactable = go != null ? go.GetComponentInParent<Interactable>() : null;
        interactable?.Interact(this, hold, alt);
    }

    /// <summary>Builds a piece where the player may: its creator is this player; a ward is set up in their name.</summary>
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack = true)
    {
        if (!PrivateArea.CheckAccess(pos, 0f, true, piece.GetComponent<PrivateArea>() != null))
        {
            Message(MessageHud.MessageType.Center, "$msg_privatezone");
            return false;
        }
        // No build resources are checked or taken in this stub, unlike the game, which needs the
        // piece's requirements and takes them from the inventory.
        var placed = Instantiate(piece.gameObject, pos, rot).GetComponent<Piece>();
        placed.SetCreator(GetPlayerID());
        var ward = placed.GetComponent<PrivateArea>();
        if (ward != null) ward.Setup(Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetName() : GetPlayerName());
        placed.m_placeEffect.Create(pos, rot, placed.transform);
        return true;
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // Only the move direction and the run flag are kept in this stub and the other controls
        // are ignored, unlike the game, where they also drive attacks, blocking, jumping,
        // crouching and dodging.
        m_moveDir = movedir;
        m_run = run;
    }

    public void UpdateEnvStatusEffects(float dt)
    {
        m_nearFireTimer += dt;
        bool shelter = InShelter(), fire = m_nearFireTimer < 0.25f;
        if (shelter) m_seman.AddStatusEffect(SEMan.s_statusEffectShelter); else m_seman.RemoveStatusEffect(SEMan.s_statusEffectShelter);
        if (fire) m_seman.AddStatusEffect(SEMan.s_statusEffectCampFire); else m_seman.RemoveStatusEffect(SEMan.s_statusEffectCampFire);
        if (fire && shelter && !m_seman.HaveStatusEffect(SEMan.s_statusEffectWet)) m_seman.AddStatusEffect(SEMan.s_statusEffectResting);
        else m_seman.RemoveStatusEffect(SEMan.s_statusEffectResting);
    }

    public bool InShelter() => m_underRoof;
    public void OnNearFire(Vector3 point) => m_nearFireTimer = 0f;
    public int GetComfortLevel() => SE_Rested.CalculateComfortLevel(InShelter(), transform.position);

    /// <summary>Once per second of food time each food's time runs down by one; spent foods go.</summary>
    public void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt * Game.m_foodRate;
        if (m_foodUpdateTimer < 1f && !forceUpdate) return;
        m_foodUpdateTimer = Mathf.Max(0f, m_foodUpdateTimer - 1f);
        foreach (var food in m_foods.ToArray())
        {
            food.m_time -= 1f;
            if (food.m_time <= 0f) m_foods.Remove(food);
        }
    }

    /// <summary>Health, stamina and eitr regenerate, scaled by the status effects' regen modifiers.</summary>
    public void UpdateStats(float dt)
    {
        float health = 1f, stamina = 1f, eitr = 1f;
        m_seman.ModifyHealthRegen(ref health);
        m_seman.ModifyStaminaRegen(ref stamina);
        m_seman.ModifyEitrRegen(ref eitr);
        SetHealth(Mathf.Min(m_health, GetHealth() + m_healthRegen * health * dt));
        m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * stamina * dt);
        m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * eitr * dt);
    }

    protected override void OnDeath()
    {
        // Only skills are lowered and the death effects created in this stub, unlike the game,
        // which also leaves a tombstone holding the inventory, clears the foods and asks for a
        // respawn.
        m_skills.OnDeath();
        m_deathEffects.Create(transform.position, transform.rotation);
    }

    public bool IsSensed() => s_characters.Any(c => c != this && !c.IsPlayer() && !c.IsDead() && !c.IsTamed()
        && c.GetComponent<BaseAI>() != null && Vector3.Distance(c.transform.position, transform.position) < 20f);
    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);

    /// <summary>Whether the inventory may go through a portal (unteleportable items, e.g. ores, forbid it unless ignored).</summary>
    public bool IsTeleportable(bool ignoreItems = false) => ignoreItems || m_inventory.IsTeleportable();

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // The player is moved at once and true is always returned in this stub, unlike the game,
        // which starts a teleport that finishes on later frames once the target area has loaded.
        transform.position = pos;
        transform.rotation = rot;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().SetPosition(pos);
        return true;
    }
}

/// <summary>Turns keys into the local player's controls, unless input is held back.</summary>
public partial class PlayerController : MonoBehaviour
{
    public static float m_takeInputDelay;
    public Player m_character;

    private void Awake() => m_character = GetComponent<Player>();
    public static void SetTakeInputDelay(float delayInSeconds) => m_takeInputDelay = delayInSeconds;

    public bool TakeInput() =>
        m_takeInputDelay <= 0f && (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible()
        && !TextInput.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen();

    private void Update()
    {
        m_takeInputDelay = Mathf.Max(0f, m_takeInputDelay - Time.deltaTime);
        if (m_character == null || m_character != Player.m_localPlayer) return;
        if (!TakeInput()) { m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false); return; }
        // Keys are fixed to W, A, S, D, Space and LeftShift, and only movement, jump and run are
        // sent in this stub, unlike the game, which reads its bound buttons and gamepad axes
        // through ZInput.
        var move = new Vector3((Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0), 0f, (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0));
        m_character.SetControls(move, false, false, false, false, false, false, Input.GetKey(KeyCode.Space), false, Input.GetKey(KeyCode.LeftShift), false, false);
    }
}

public partial class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;

    /// <summary>
    /// Only distance is checked in this stub, unlike the game, which also needs a clear line of
    /// sight to the target.
    /// </summary>
    public bool CanSeeTarget(StaticTarget target) =>
        target != null && Vector3.Distance(transform.position, target.GetCenter()) <= m_viewRange;

    /// <summary>The closest piece the creature would go for that it can see.</summary>
    public StaticTarget FindClosestStaticPriorityTarget() =>
        FindObjectsByType<StaticTarget>(FindObjectsSortMode.None).Where(t => t.m_primaryTarget && CanSeeTarget(t))
            .OrderBy(t => Vector3.Distance(transform.position, t.GetCenter())).FirstOrDefault();
}

public partial class Tameable : MonoBehaviour
{
    public float m_tamingTime = 1800f;
}

public partial class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107 }
    public partial class Skill { public SkillType m_type; public float m_level; public float m_accumulator; }
    public Player m_player;
    public float m_DeathLowerFactor = 0.25f;
    public readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private void Awake() => m_player = GetComponent<Player>();

    public Skill GetSkill(SkillType type) => m_skillData.TryGetValue(type, out var s) ? s : m_skillData[type] = new Skill { m_type = type };
    public float GetSkillLevel(SkillType type) => GetSkill(type).m_level;
    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        if (!System.Enum.TryParse(name, true, out SkillType type)) return;
        var skill = GetSkill(type);
        skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
        if (showMessage && m_player != null) m_player.Message(MessageHud.MessageType.TopLeft, "Skill increased " + type + ": " + (int)skill.m_level);
    }

    public void OnDeath() => LowerAllSkills(m_DeathLowerFactor);

    public void LowerAllSkills(float factor)
    {
        foreach (var skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * factor;
            skill.m_accumulator = 0f;
        }
        m_player?.Message(MessageHud.MessageType.TopLeft, "$msg_skills_lowered");
    }
}

public partial class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectCampFire = "CampFire".GetStableHashCode();
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();
    public static readonly int s_statusEffectShelter = "Shelter".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    public Character m_character;
    public ZNetView m_nview;
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(s => s.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    /// <summary>Adds the effect ObjectDB knows by this name hash (nothing when ObjectDB lacks it).</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        var se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se == null ? null : AddStatusEffect(se, resetTime, itemLevel, skillLevel);
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null) { if (resetTime) existing.ResetTime(); return existing; }
        var se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        var se = GetStatusEffect(nameHash);
        if (se == null) return false;
        m_statusEffects.Remove(se);
        return true;
    }

    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_statusEffects.Remove(se);
        }
    }

    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (var se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier); }
    public void ModifyStaminaRegen(ref float staminaMultiplier) { foreach (var se in m_statusEffects) se.ModifyStaminaRegen(ref staminaMultiplier); }
    public void ModifyEitrRegen(ref float eitrMultiplier) { foreach (var se in m_statusEffects) se.ModifyEitrRegen(ref eitrMultiplier); }
}

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() => Instantiate(this);
    public void ResetTime() => m_time = 0f;
    public virtual void Setup(Character character) => m_character = character;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual string GetIconText() => m_ttl > 0f ? Mathf.CeilToInt(m_ttl - m_time).ToString() : "";
    public virtual string GetTooltipString() => m_tooltip;
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaMultiplier) { }
    public virtual void ModifyEitrRegen(ref float eitrMultiplier) { }
}

public partial class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
    public override void ModifyHealthRegen(ref float regenMultiplier) => regenMultiplier *= m_healthRegenMultiplier;
    public override void ModifyStaminaRegen(ref float staminaMultiplier) => staminaMultiplier *= m_staminaRegenMultiplier;
    public override void ModifyEitrRegen(ref float eitrMultiplier) => eitrMultiplier *= m_eitrRegenMultiplier;
}

public partial class SE_Rested : SE_Stats
{
    /// <summary>Comfort at a place: 1, plus 1 in shelter and, there, the best comfort piece of each group within 10 m.</summary>
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int comfort = 1;
        if (!inShelter) return comfort;
        comfort++;
        var pieces = new List<Piece>();
        Piece.GetAllComfortPiecesInRadius(position, 10f, pieces);
        foreach (var group in pieces.GroupBy(p => p.m_comfortGroup == Piece.ComfortGroup.None ? p.m_name : p.m_comfortGroup.ToString()))
            comfort += group.Max(p => p.GetComfort());
        return comfort;
    }
}
