// Stand-in for the game's build pieces and interactables (global namespace): Piece, WearNTear, the ward
// (PrivateArea), Door, Container, TeleportWorld, Pickable, ShipControlls, Fireplace, Smelter,
// CookingStation, the shield generator and its dome effect, Projectile and EffectList. Plain vanilla
// bodies that the plugin's patches let through or block. Not the game.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial interface TextReceiver { string GetText(); void SetText(string text); }
public partial interface IHitProjectile
{
    bool OnProjectileHit(Character owner, ItemDrop.ItemData weapon, Projectile projectile, Collider collider, Vector3 hitPoint, bool water, Vector3 normal);
}

/// <summary>Effects a piece or creature plays: each enabled prefab is instantiated where it happens.</summary>
public partial class EffectList
{
    public partial class EffectData { public GameObject m_prefab; public bool m_enabled = true; public bool m_attach; }
    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// The scale and variant arguments are ignored in this stub; the game's EffectList scales
    /// effects that ask for it and skips effects whose variant does not match.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new List<GameObject>();
        foreach (var e in m_effectPrefabs)
        {
            if (!e.m_enabled || e.m_prefab == null) continue;
            var go = Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent);
            created.Add(go);
        }
        return created.ToArray();
    }
}

public partial class StaticTarget : MonoBehaviour
{
    public bool m_primaryTarget;
    public Vector3 GetCenter() => transform.position;
}

public partial class Piece : StaticTarget
{
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public static readonly HashSet<Piece> s_allComfortPieces = new HashSet<Piece>();
    public string m_name = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public bool m_cultivatedGroundOnly;
    public EffectList m_placeEffect = new EffectList();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
        if (m_comfort > 0) s_allComfortPieces.Add(this);
    }
    private void OnDestroy() { s_allPieces.Remove(this); s_allComfortPieces.Remove(this); }

    public int GetComfort() => m_comfort;
    public static void GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        int ghost = LayerMask.NameToLayer("ghost");
        foreach (var piece in s_allComfortPieces)
            if (piece && piece.gameObject.layer != ghost && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
    public void SetCreator(long uid) { if (m_nview != null && m_nview.IsValid() && GetCreator() == 0L) m_nview.GetZDO().Set(ZDOVars.s_creator, uid); }
    public bool IsCreator()
    {
        var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        return profile != null && GetCreator() == profile.GetPlayerID();
    }
    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    /// <summary>Drops the recoverable build resources where the piece stands.</summary>
    public void DropResources()
    {
        foreach (var req in m_resources)
            if (req.m_recover && req.m_resItem != null && req.m_amount > 0)
                ItemDrop.DropItem(req.m_resItem.m_itemData, req.m_amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
    }
}

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public int m_selectedPiece;
    public Piece GetSelectedPiece() => m_selectedPiece >= 0 && m_selectedPiece < m_pieces.Count && m_pieces[m_selectedPiece] ? m_pieces[m_selectedPiece].GetComponent<Piece>() : null;
}

public partial class Plant : MonoBehaviour { }

/// <summary>A piece's health in its ZDO, its wear from weather and ground (rain without roof, ash, lava,
/// snow) and its repair and removal.</summary>
public partial class WearNTear : MonoBehaviour
{
    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public float m_health = 100f;
    public bool m_noRoofWear = true;
    public bool m_ashDamageImmune;
    public bool m_snowDamageImmune;
    public bool m_haveRoof;
    public bool m_haveAshRoof;
    public bool m_rainWet;
    public float m_lastWearTime = -1f;
    public float m_updateCoverTimer = 4f;
    public EffectList m_destroyedEffect = new EffectList();
    public ZNetView m_nview;
    public Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        s_allInstances.Add(this);
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register("RPC_Repair", RPC_Repair);
        m_nview.Register("RPC_Remove", RPC_Remove);
        if (m_nview.IsOwner() && !m_nview.GetZDO().m_floats.ContainsKey(ZDOVars.s_health)) m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
    }
    private void OnDestroy() => s_allInstances.Remove(this);

    private void Update()
    {
        m_updateCoverTimer += Time.deltaTime;
        if (m_updateCoverTimer >= 4f) { m_updateCoverTimer = 0f; m_haveRoof = m_haveAshRoof = Cover.IsUnderRoof(transform.position + Vector3.up * 0.5f); }
        UpdateWear(Time.time);
    }

    public static List<WearNTear> GetAllInstances() => s_allInstances;
    public bool HaveRoof() => m_haveRoof;
    public bool HaveAshRoof() => m_haveAshRoof;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public float GetHealthPercentage() => Mathf.Clamp01(GetHealth() / m_health);

    /// <summary>On the owner: rain wears a piece without roof (down to half), Ashlands ash a piece without
    /// ash roof or immunity, lava one without immunity, freezing weather one without snow immunity.</summary>
    public void UpdateWear(float time)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        float dt = m_lastWearTime < 0f ? 0f : time - m_lastWearTime;
        m_lastWearTime = time;
        m_rainWet = !m_haveRoof && EnvMan.IsWet();
        float wear = 0f;
        if (m_noRoofWear && m_rainWet && GetHealthPercentage() > 0.5f) wear += 0.01f;
        if (Heightmap.FindBiome(transform.position) == Heightmap.Biome.AshLands && !m_ashDamageImmune && !m_haveAshRoof) wear += 0.02f;
        if (Heightmap.IsLava(transform.position) && !m_ashDamageImmune) wear += 0.05f;
        if (EnvMan.IsFreezing() && !m_snowDamageImmune) wear += 0.01f;
        if (wear > 0f && dt > 0f) ApplyDamage(wear * m_health * dt);
    }

    public void Damage(HitData hit) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit); }
    /// <summary>
    /// Takes the hit's total damage exactly as it arrives; the game's WearNTear first weighs each
    /// damage type by the piece's own damage modifiers.
    /// </summary>
    public void RPC_Damage(long sender, HitData hit) { if (m_nview.IsOwner()) ApplyDamage(hit.GetTotalDamage()); }

    public void ApplyDamage(float damage)
    {
        if (!m_nview.IsOwner() || GetHealth() <= 0f) return;
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy();
    }

    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid() || GetHealth() >= m_health) return false;
        m_nview.InvokeRPC("RPC_Repair");
        return true;
    }
    public void RPC_Repair(long sender) { if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_health, m_health); }

    /// <summary>Deconstructed (hammer): its owner destroys it, which drops the resources.</summary>
    public void Remove(bool repairMode = false) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Remove"); }
    public void RPC_Remove(long sender) { if (m_nview.IsValid() && m_nview.IsOwner()) Destroy(); }

    /// <summary>Broken: effects, resources dropped, object destroyed for everybody.</summary>
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        m_destroyedEffect.Create(transform.position, transform.rotation);
        if (!blockDrop) m_piece?.DropResources();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else Object.Destroy(gameObject);
    }
}

public partial class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
}

/// <summary>The ward stone: enabled state and permitted players in its ZDO, its creator's toggle, access
/// checks for points inside it, hover text and the shield flash.</summary>
public partial class PrivateArea : MonoBehaviour, Interactable, Hoverable
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public string m_name = "Guard stone";
    public float m_radius = 32f;
    public Character.Faction m_ownerFaction = Character.Faction.Players;
    public CircleProjector m_areaMarker;
    public EffectList m_flashEffect = new EffectList();
    public EffectList m_activateEffect = new EffectList();
    public EffectList m_deactivateEffect = new EffectList();
    public bool m_flashAvailable = true;
    public ZNetView m_nview;
    public Piece m_piece;

    private void Awake()
    {
        if (m_areaMarker) m_areaMarker.m_radius = m_radius;
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_piece = GetComponent<Piece>();
        if (m_areaMarker) m_areaMarker.gameObject.SetActive(false);
        m_nview.Register<long>("ToggleEnabled", RPC_ToggleEnabled);
        m_nview.Register<long, string>("TogglePermitted", RPC_TogglePermitted);
        m_nview.Register("FlashShield", RPC_FlashShield);
        m_allAreas.Add(this);
    }
    private void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>Placed by a player: records the creator's name and switches the ward on.</summary>
    public void Setup(string name)
    {
        m_nview.GetZDO().Set(ZDOVars.s_creatorName, name);
        SetEnabled(true);
    }

    public bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);
    public void SetEnabled(bool enabled)
    {
        m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled);
        (enabled ? m_activateEffect : m_deactivateEffect).Create(transform.position, transform.rotation);
    }

    public string GetCreatorName() => m_nview.GetZDO().GetString(ZDOVars.s_creatorName);

    /// <summary>The creator switches the ward; anyone else adds or removes themself while it is off.</summary>
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player player)) return false;
        if (m_piece != null && m_piece.IsCreator())
        {
            m_nview.InvokeRPC("ToggleEnabled", player.GetPlayerID());
            return true;
        }
        if (IsEnabled()) return false;
        m_nview.InvokeRPC("TogglePermitted", player.GetPlayerID(), player.GetPlayerName());
        return true;
    }

    public void RPC_ToggleEnabled(long uid, long playerID)
    {
        if (m_nview.IsOwner() && m_piece != null && m_piece.GetCreator() == playerID) SetEnabled(!IsEnabled());
    }

    public void RPC_TogglePermitted(long uid, long playerID, string name)
    {
        if (!m_nview.IsOwner() || IsEnabled()) return;
        var list = GetPermittedPlayers();
        if (list.RemoveAll(p => p.Key == playerID) == 0) list.Add(new KeyValuePair<long, string>(playerID, name));
        SetPermittedPlayers(list);
    }

    public List<KeyValuePair<long, string>> GetPermittedPlayers()
    {
        var zdo = m_nview.GetZDO();
        var list = new List<KeyValuePair<long, string>>();
        for (int i = 0, n = zdo.GetInt(ZDOVars.s_permitted); i < n; i++)
            list.Add(new KeyValuePair<long, string>(zdo.GetLong("pu_id" + i), zdo.GetString("pu_name" + i)));
        return list;
    }
    public void SetPermittedPlayers(List<KeyValuePair<long, string>> users)
    {
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_permitted, users.Count);
        for (int i = 0; i < users.Count; i++) { zdo.Set("pu_id" + i, users[i].Key); zdo.Set("pu_name" + i, users[i].Value); }
    }
    public bool IsPermitted(long playerID) => GetPermittedPlayers().Any(p => p.Key == playerID);

    public bool HaveLocalAccess() =>
        Player.m_localPlayer != null && ((m_piece != null && m_piece.IsCreator()) || IsPermitted(Player.m_localPlayer.GetPlayerID()));

    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    /// <summary>Whether the local player may act at a point: not when it lies inside an enabled ward they have
    /// no access to (for placing a ward: one they did not create). Blocking wards flash.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        var blocking = m_allAreas.Where(a => a.IsEnabled() && a.IsInside(point, radius)
            && (wardCheck ? !(a.m_piece != null && a.m_piece.IsCreator()) : !a.HaveLocalAccess())).ToList();
        if (flash) foreach (var area in blocking) area.FlashShield(false);
        return blocking.Count == 0;
    }

    public void FlashShield(bool flashConnected)
    {
        if (!m_flashAvailable) return;
        m_flashAvailable = false;
        m_nview.InvokeRPC(ZNetView.Everybody, "FlashShield");
        Invoke("ResetFlash", 1f);
    }
    public void ResetFlash() => m_flashAvailable = true;
    public void RPC_FlashShield(long uid) => m_flashEffect.Create(transform.position, Quaternion.identity);

    public void ShowAreaMarker()
    {
        if (!m_areaMarker) return;
        m_areaMarker.gameObject.SetActive(true);
        CancelInvoke("HideMarker");
        Invoke("HideMarker", 0.5f);
    }
    public void HideMarker() { if (m_areaMarker) m_areaMarker.gameObject.SetActive(false); }

    public string GetHoverText()
    {
        if (!m_nview.IsValid() || Player.m_localPlayer == null) return "";
        ShowAreaMarker();
        string text = m_name + " ( " + (IsEnabled() ? "$piece_guardstone_active" : "$piece_guardstone_inactive") + " )\n$piece_guardstone_owner: " + GetCreatorName();
        if (m_piece != null && m_piece.IsCreator())
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + (IsEnabled() ? "$piece_guardstone_deactivate" : "$piece_guardstone_activate");
        else if (!IsEnabled())
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + (IsPermitted(Player.m_localPlayer.GetPlayerID()) ? "$piece_guardstone_remove" : "$piece_guardstone_add");
        return Localization.instance.Localize(text);
    }
    public string GetHoverName() => m_name;
}

/// <summary>Opens and closes through its UseDoor RPC on the owner; the state (0 shut, 1/-1 open) is in its ZDO.</summary>
public partial class Door : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "door";
    public bool m_checkGuardStone = true;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        // No key item is checked in this stub; the game's Door also refuses a player who lacks the
        // key item a locked door asks for.
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return true;
        bool forward = Vector3.Dot(transform.forward, (character.transform.position - transform.position).normalized) < 0f;
        m_nview.InvokeRPC("UseDoor", forward);
        return true;
    }

    public void RPC_UseDoor(long uid, bool forward)
    {
        if (!m_nview.IsOwner()) return;
        bool open = m_nview.GetZDO().GetInt(ZDOVars.s_state) == 0;
        m_nview.GetZDO().Set(ZDOVars.s_state, open ? (forward ? 1 : -1) : 0);
        (open ? m_openEffects : m_closeEffects).Create(transform.position, transform.rotation);
    }

    public string GetHoverText()
    {
        if (!m_nview.IsValid()) return "";
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, false)) return Localization.instance.Localize(m_name + "\n$piece_noaccess");
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (m_nview.GetZDO().GetInt(ZDOVars.s_state) != 0 ? "$piece_door_close" : "$piece_door_open"));
    }
    public string GetHoverName() => m_name;
}

/// <summary>A chest: Use asks its owner to open it (RequestOpen) and the answer shows it in the InventoryGui;
/// its items are kept in its ZDO.</summary>
public partial class Container : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public bool m_checkGuardStone = true;
    public Inventory m_inventory;
    public ZNetView m_nview;
    public bool m_loading;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
        Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();

    /// <summary>Only the owner's changes go into the ZDO, the items every peer loads.</summary>
    public void OnContainerChanged() { if (!m_loading && IsOwner()) Save(); }
    public void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetBase64());
    }
    public void Load()
    {
        string items = m_nview.GetZDO().GetString(ZDOVars.s_items);
        if (items == "") return;
        m_loading = true;
        m_inventory.Load(new ZPackage(items));
        m_loading = false;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position))
        {
            character.Message(MessageHud.MessageType.Center, "$piece_noaccess");
            return true;
        }
        m_nview.InvokeRPC("RequestOpen", player.GetPlayerID());
        return true;
    }

    /// <summary>The owner hands the chest (its ownership) to the asker.</summary>
    public void RPC_RequestOpen(long uid, long playerID)
    {
        // Every request is granted here; the game's Container answers false when the chest is
        // already in use by another player.
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "OpenRespons", true);
    }
    public void RPC_OpenRespons(long uid, bool granted)
    {
        if (granted && Player.m_localPlayer != null) InventoryGui.instance?.Show(this);
    }

    public string GetHoverText()
    {
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, false)) return Localization.instance.Localize(m_name + "\n$piece_noaccess");
        string text = m_inventory.NrOfItems() == 0 ? m_name + " ( $piece_container_empty )" : m_name;
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }
    public string GetHoverName() => m_name;
}

/// <summary>A portal: its tag (ZDO) links it to the portal with the same tag; Teleport moves a player there.</summary>
public partial class TeleportWorld : MonoBehaviour, Interactable, Hoverable, TextReceiver
{
    public float m_exitDistance = 1f;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string>("SetTag", RPC_SetTag);
        if (m_nview.IsOwner() && !m_nview.GetZDO().m_strings.ContainsKey(ZDOVars.s_tag)) m_nview.GetZDO().Set(ZDOVars.s_tag, "");
    }

    /// <summary>Stands for the portal's trigger: the local player standing in it is teleported.</summary>
    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player != null && m_nview.IsValid() && Vector3.Distance(player.transform.position, transform.position) < 1f) Teleport(player);
    }

    public string GetText() => m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag) : "";
    public void SetText(string text) { if (m_nview.IsValid()) m_nview.InvokeRPC("SetTag", text); }
    public void RPC_SetTag(long sender, string tag)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_tag, tag);
        ZDOMan.instance.SetDirtyPortals();
    }

    public bool TargetFound() => ZDOMan.instance?.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)) != null;

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        if (!PrivateArea.CheckAccess(transform.position))
        {
            human.Message(MessageHud.MessageType.Center, "$piece_noaccess");
            return true;
        }
        TextInput.instance?.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }

    public void Teleport(Player player)
    {
        if (!TargetFound()) return;
        if (!player.IsTeleportable())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        var target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        var rot = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rot * Vector3.forward * m_exitDistance + Vector3.up, rot, true);
    }

    public string GetHoverText() => Localization.instance.Localize("$piece_portal $piece_portal_tag:\"" + GetText() + "\"  ["
        + (TargetFound() ? "$piece_portal_connected" : "$piece_portal_unconnected") + "]\n[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_settag");
    public string GetHoverName() => "$piece_portal";
}

/// <summary>A pickable resource: picking asks its owner, who drops the item and records it as picked.</summary>
public partial class Pickable : MonoBehaviour, Interactable, Hoverable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = "";
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!m_nview.IsValid() || m_nview.GetZDO().GetBool(ZDOVars.s_picked)) return false;
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    public void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || m_nview.GetZDO().GetBool(ZDOVars.s_picked)) return;
        var drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        if (drop != null) ItemDrop.DropItem(drop.m_itemData, m_amount + bonus, transform.position + Vector3.up * 0.2f, Quaternion.identity);
        // Once picked, the flag is never cleared in this stub; the game's Pickable can grow back
        // after its respawn time.
        m_nview.GetZDO().Set(ZDOVars.s_picked, true);
    }

    public string GetHoverName()
    {
        if (m_overrideName.Length > 0) return m_overrideName;
        var drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : name;
    }
    public string GetHoverText() => m_nview.GetZDO().GetBool(ZDOVars.s_picked) ? "" : Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
}

/// <summary>A ship's helm: a player asks the owner for control; granted, the ship's user is that player.</summary>
public partial class ShipControlls : MonoBehaviour, Interactable
{
    public float m_maxUseRange = 10f;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RequestControl", RPC_RequestControl);
        m_nview.Register<bool>("RequestRespons", RPC_RequestRespons);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player) || Vector3.Distance(player.transform.position, transform.position) > m_maxUseRange) return false;
        m_nview.InvokeRPC("RequestControl", player.GetPlayerID());
        return true;
    }

    public long GetUser() => m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user) : 0L;

    public void RPC_RequestControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool free = GetUser() == 0L || GetUser() == playerID || Player.GetPlayer(GetUser()) == null;
        if (free) m_nview.GetZDO().Set(ZDOVars.s_user, playerID);
        m_nview.InvokeRPC(sender, "RequestRespons", free);
    }

    public void RPC_RequestRespons(long sender, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted) Player.m_localPlayer.m_doodadController = this;
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }
}

public partial class Player { public ShipControlls m_doodadController; }

/// <summary>Fuel lives in the ZDO; RPC_AddFuel on the owner adds one unit.</summary>
public partial class Fireplace : MonoBehaviour
{
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;
    public EffectList m_fuelAddedEffects = new EffectList();
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    public void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) + 1f, 0f, m_maxFuel));
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
    }
}

public partial class Smelter : MonoBehaviour
{
    public int m_maxFuel = 3;
    public ItemDrop m_fuelItem;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    public void RPC_AddFuel(long sender) { if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f); }
}

public partial class CookingStation : MonoBehaviour
{
    public bool m_useFuel;
    public int m_maxFuel = 10;
    public ItemDrop m_fuelItem;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    public void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(m_maxFuel, m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) + 1f));
    }
}

public partial class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

/// <summary>A shield generator's dome: projectiles crossing into it from outside are destroyed.</summary>
public partial class ShieldGenerator : MonoBehaviour
{
    public static readonly List<ShieldGenerator> m_instances = new List<ShieldGenerator>();
    public static int m_instanceChangeID;
    public static ShieldDomeImageEffect m_shieldDomeEffect;
    public float m_radius = 10f;
    public bool m_isPlacementGhost;
    public EffectList m_shieldLowLoop = new EffectList();
    public GameObject[] m_lowLoopInstances;

    private void Start()
    {
        if (m_isPlacementGhost) return;
        m_instances.Add(this);
        m_instanceChangeID++;
        if (m_shieldDomeEffect == null) m_shieldDomeEffect = FindFirstObjectByType<ShieldDomeImageEffect>();
        // The dome is submitted only once, with the fuel factor fixed at 1 and no hit time; the
        // game's generator keeps resubmitting these values as its fuel and hits change.
        if (m_shieldDomeEffect != null) m_shieldDomeEffect.SetShieldData(this, transform.position, m_radius, 1f, 0f);
    }

    private void OnDestroy()
    {
        if (m_shieldDomeEffect != null) m_shieldDomeEffect.RemoveShield(this);
        m_instances.Remove(this);
        m_instanceChangeID++;
        Character.SetupContinuousEffect(transform, transform.position, false, m_shieldLowLoop, ref m_lowLoopInstances, default(ZDOID));
    }

    public static void CheckProjectile(Projectile projectile)
    {
        foreach (var shield in m_instances.ToArray())
        {
            if (shield == null || !shield.isActiveAndEnabled) continue;
            var center = shield.transform.position;
            if (Vector3.Distance(center, projectile.m_startPoint) > shield.m_radius && Vector3.Distance(center, projectile.transform.position) < shield.m_radius)
            {
                ZNetScene.instance?.Destroy(projectile.gameObject);
                return;
            }
        }
    }
}

/// <summary>The camera's screen-space dome effect: the domes submitted by shield generators.</summary>
public partial class ShieldDomeImageEffect : MonoBehaviour
{
    public partial struct ShieldDome { public Vector3 position; public float radius; public float fuelFactor; public float lastHitTime; }
    public Material m_effectMaterial;
    public Dictionary<ShieldGenerator, ShieldDome> m_shieldDomeData = new Dictionary<ShieldGenerator, ShieldDome>();
    public Texture2D m_gradientTex;
    public Camera m_cam;
    public Texture m_noiseTexture, m_curlNoiseTexture;
    public float m_smoothing = 1f, m_depthFadeDistance = 1f, m_edgeGlowDistance = 1f, m_drawDistance = 500f;
    public float m_noiseSize = 1f, m_curlSize = 1f, m_curlStrength = 1f, m_surfaceDistance = 0.01f, m_normalBias = 0.01f, m_refractStrength = 0.1f;

    public void SetShieldData(ShieldGenerator generator, Vector3 position, float radius, float fuelFactor, float lastHitTime) =>
        m_shieldDomeData[generator] = new ShieldDome { position = position, radius = radius, fuelFactor = fuelFactor, lastHitTime = lastHitTime };
    public void RemoveShield(ShieldGenerator generator) => m_shieldDomeData.Remove(generator);

    /// <summary>
    /// m_shieldDomeData is never handed to the material in this stub, unlike the game's effect,
    /// which feeds the submitted domes to its shader.
    /// </summary>
    private void OnRenderImage(RenderTexture src, RenderTexture dest) => Graphics.Blit(src, dest, m_effectMaterial, 0);
    private void OnDestroy() => m_shieldDomeData.Clear();
}

/// <summary>A flying projectile: each frame it moves, the shield generators check it, and when its path
/// meets a collider the hit object's IHitProjectile may stop it; otherwise it damages what it hit.</summary>
public partial class Projectile : MonoBehaviour
{
    public Character m_owner;
    public ItemDrop.ItemData m_weapon;
    public Vector3 m_startPoint;
    public Vector3 m_vel;
    public HitData.DamageTypes m_damage;
    public float m_ttl = 4f;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_weapon = item;
        if (hitData != null) m_damage = hitData.m_damage;
        m_startPoint = transform.position;
    }

    private void Update()
    {
        if (m_nview != null && !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        // The projectile moves in a straight line with no gravity in this stub; the game's
        // Projectile also pulls it down by its gravity setting.
        Vector3 from = transform.position, to = from + m_vel * dt;
        transform.position = to;
        ShieldGenerator.CheckProjectile(this);
        if (m_nview != null && !m_nview.IsValid()) return;
        // Every enabled collider in the scene is scanned and treated as a sphere around its
        // transform (see SegmentMeets), while the game's Projectile casts against physics layers;
        // the projectile's own children and its owner's colliders are skipped.
        var hit = FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => c.enabled && !c.transform.IsChildOf(transform) && (m_owner == null || !c.transform.IsChildOf(m_owner.transform)))
            .FirstOrDefault(c => SegmentMeets(from, to, c));
        m_ttl -= dt;
        if (hit != null) OnHit(hit, hit.transform.position, false, -m_vel.normalized);
        else if (m_ttl <= 0f) ZNetScene.instance?.Destroy(gameObject);
    }

    private static bool SegmentMeets(Vector3 a, Vector3 b, Collider c)
    {
        var center = c.transform.position;
        float radius = (c is SphereCollider s ? s.radius : c is CapsuleCollider cc ? cc.radius : c is BoxCollider bc ? bc.size.magnitude / 2f : 0.5f) * c.transform.lossyScale.x;
        var ab = b - a;
        float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(center - a, ab) / ab.sqrMagnitude) : 0f;
        return Vector3.Distance(a + ab * t, center) <= radius;
    }

    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        var go = collider != null ? collider.gameObject : null;
        var receiver = go != null ? go.GetComponentInParent<IHitProjectile>() : null;
        if (receiver != null && !receiver.OnProjectileHit(m_owner, m_weapon, this, collider, hitPoint, water, normal)) return;
        var hit = new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = m_vel.normalized };
        hit.SetAttacker(m_owner);
        // Only a Character, or failing that a WearNTear, is damaged here; the game's Projectile
        // damages whatever IDestructible it hits, which also covers other destructible objects.
        if (go != null)
        {
            var character = go.GetComponentInParent<Character>();
            var piece = go.GetComponentInParent<WearNTear>();
            if (character != null) character.Damage(hit);
            else if (piece != null) piece.Damage(hit);
        }
        if (this != null) ZNetScene.instance?.Destroy(gameObject);
    }
}
