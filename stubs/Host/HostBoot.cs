// Host boot: what the mod loader (BepInEx) and the game do at start, in order, so that the example
// and the tests run a plugin the way the game runs it. Not BepInEx and not the game: it only calls
// their stand-ins, and defines the vanilla prefabs (game data) the game would load.
using System;
using System.Linq;
using BepInEx;
using UnityEngine;

public static class HostBoot
{
    private static GameObject _menu, _world;

    /// <summary>The game's prefabs, under an inactive holder as assets are, so they never run.</summary>
    public static GameObject Prefabs { get; private set; }

    private static readonly string[] VanillaItems =
    {
        "Thunderstone", "Wood", "FineWood", "Coal", "Resin", "Flint", "Bronze", "SurtlingCore", "Iron", "Guck",
        "Silver", "FreezeGland", "BlackMetal", "Tar", "Eitr", "BlackMarble", "FlametalNew", "Blackwood",
        "FrozenKingDrop", "FrostCore", "Frostwood", "GoldOre", "Raspberry",
        "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing",
        "TrophySeekerQueen", "TrophyFader",
    };

    private static readonly string[] UnteleportableMetals = { "Bronze", "Iron", "Silver", "BlackMetal", "FlametalNew" };

    private static readonly string[] VanillaStatusEffects = { "Shelter", "CampFire", "Resting", "Wet", "Burning" };

    private static readonly string[] CraftingStations =
    {
        "piece_workbench", "forge", "piece_cauldron", "piece_artisanstation", "piece_stonecutter",
        "piece_magetable", "blackforge", "piece_preptable", "piece_MeadCauldron",
    };

    /// <summary>BepInEx's part: the config folder under <paramref name="root"/>, then the plugin
    /// added to the manager object, which runs its Awake. A dedicated server runs in batch mode.</summary>
    public static T LoadPlugin<T>(string root, bool dedicated = false) where T : BaseUnityPlugin
    {
        Application.isBatchMode = dedicated;
        Paths.SetStandInRoot(root);
        return new GameObject("BepInEx_Manager").AddComponent<T>();
    }

    /// <summary>The main menu: FejdStartup, the menu's ObjectDB with the vanilla items, Jotunn's
    /// vanilla-prefabs event and its custom items, then one frame.</summary>
    public static void MainMenu()
    {
        if (Prefabs == null) DefineVanillaPrefabs();
        _menu = new GameObject("_GameMain");
        _menu.AddComponent<FejdStartup>();
        NewObjectDB(_menu.transform);
        Jotunn.Managers.PrefabManager.StandInVanillaPrefabsAvailable();
        Jotunn.Managers.ItemManager.StandInRegisterInObjectDB(ObjectDB.instance);
        StandInEngine.RunFrame();
    }

    /// <summary>Loads a world: the menu scene goes, the world's ObjectDB (Jotunn registers its items
    /// before Awake), ZNet as server or as a client of a remote server, ZNetScene with the prefabs,
    /// the game's GUI singletons, then Game, whose Start runs on the next frame.</summary>
    public static StandInNetwork.RemotePeer StartWorld(string worldName, string playerName, long playerID, bool server = true, bool dedicatedServer = false)
    {
        UnloadScene(_menu);
        _world = new GameObject("_GameMain");
        var db = NewObjectDB(_world.transform, registerCustomItems: true);
        ZNet.SetServer(server, false, false, worldName, "", new World(worldName));
        _world.AddComponent<ZNet>();
        var scene = _world.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(Prefabs.transform.Cast<Transform>().Select(t => t.gameObject).Concat(db.m_items).Distinct());
        var remoteServer = server ? null : StandInNetwork.ConnectToServer(1, dedicatedServer);
        foreach (var type in new[] { typeof(Hud), typeof(MessageHud), typeof(InventoryGui), typeof(Menu), typeof(TextInput), typeof(Minimap), typeof(Chat), typeof(ZoneSystem), typeof(EnvMan), typeof(RandEventSystem), typeof(ShieldDomeImageEffect), typeof(UnityEngine.EventSystems.EventSystem) })
            _world.AddComponent(type);
        Game.SetProfile(new PlayerProfile(playerName, playerID));
        _world.AddComponent<Game>();
        StandInEngine.RunFrame();
        return remoteServer;
    }

    /// <summary>Spawns the local player (SetPlayerID, OnSpawned) and runs a frame.</summary>
    public static Player SpawnLocalPlayer(Vector3 position)
    {
        var player = Game.instance.SpawnPlayer(position);
        StandInEngine.RunFrame();
        return player;
    }

    /// <summary>Leaves the world (Game.OnDestroy runs) and returns to the main menu.</summary>
    public static void LeaveWorld()
    {
        UnloadScene(_world);
        MainMenu();
    }

    /// <summary>A scene change: the scene's objects go, the GUI canvas with them.</summary>
    private static void UnloadScene(GameObject root)
    {
        if (root != null) UnityEngine.Object.Destroy(root);
        UnityEngine.Object.Destroy(Jotunn.Managers.GUIManager.CustomGUIFront);
        StandInEngine.RunFrame();
    }

    private static ObjectDB NewObjectDB(Transform parent, bool registerCustomItems = false)
    {
        var go = new GameObject("ObjectDB");
        go.SetActive(false);
        go.transform.SetParent(parent, false);
        var db = go.AddComponent<ObjectDB>();
        db.m_items.AddRange(VanillaItems.Select(n => Prefabs.transform.Find(n).gameObject));
        foreach (var n in VanillaStatusEffects)
        {
            var se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = n;
            db.m_StatusEffects.Add(se);
        }
        if (registerCustomItems) Jotunn.Managers.ItemManager.StandInRegisterInObjectDB(db);
        go.SetActive(true);
        return db;
    }

    private static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Prefabs.transform, false);
        foreach (var c in components) go.AddComponent(c);
        return go;
    }

    private static T PiecePrefab<T>(string name, string displayName) where T : Component
    {
        var go = Prefab(name, new[] { typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(T) }.Distinct().ToArray());
        var piece = go.GetComponent<Piece>();
        piece.m_name = displayName;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = Item("Wood"), m_amount = 5 } };
        return go.GetComponent<T>();
    }

    private static void ComfortPiece(Piece piece, Piece.ComfortGroup group, int comfort)
    {
        piece.m_comfortGroup = group;
        piece.m_comfort = comfort;
    }

    private static ItemDrop Item(string name) => Prefabs.transform.Find(name).GetComponent<ItemDrop>();

    private static void DefineVanillaPrefabs()
    {
        Prefabs = new GameObject("Prefabs");
        Prefabs.SetActive(false);
        foreach (var name in VanillaItems)
        {
            var drop = Prefab(name, typeof(ZNetView), typeof(ItemDrop)).GetComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_itemType = name.StartsWith("Trophy") ? ItemDrop.ItemData.ItemType.Trophy : ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = name.StartsWith("Trophy") ? 20 : 50;
            shared.m_teleportable = !UnteleportableMetals.Contains(name);
            shared.m_icons = new[] { Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f)) };
            drop.m_itemData.m_dropPrefab = drop.gameObject;
        }
        Prefab("Player", typeof(ZNetView), typeof(Player), typeof(PlayerController));

        var ward = PiecePrefab<PrivateArea>("guard_stone", "$piece_guardstone");
        ward.m_name = "$piece_guardstone";
        var marker = new GameObject("AreaMarker");
        marker.transform.SetParent(ward.transform, false);
        ward.m_areaMarker = marker.AddComponent<CircleProjector>();
        PiecePrefab<Door>("wood_door", "$piece_wooddoor").m_name = "$piece_wooddoor";
        PiecePrefab<Container>("piece_chest_wood", "$piece_chestwood").m_name = "$piece_chestwood";
        PiecePrefab<TeleportWorld>("portal_wood", "$piece_portal");
        var firePit = PiecePrefab<Fireplace>("fire_pit", "$piece_firepit");
        firePit.m_fuelItem = Item("Wood");
        ComfortPiece(firePit.GetComponent<Piece>(), Piece.ComfortGroup.Fire, 1);
        ComfortPiece(PiecePrefab<Piece>("bed", "$piece_bed"), Piece.ComfortGroup.Bed, 1);
        ComfortPiece(PiecePrefab<Piece>("piece_bed02", "$piece_bed02"), Piece.ComfortGroup.Bed, 2);
        PiecePrefab<Smelter>("smelter", "$piece_smelter").m_fuelItem = Item("Coal");
        var cooking = PiecePrefab<CookingStation>("piece_cookingstation_iron", "$piece_cookingstation_iron");
        cooking.m_useFuel = true;
        cooking.m_fuelItem = Item("Wood");
        foreach (var name in CraftingStations) PiecePrefab<CraftingStation>(name, "$piece_" + name.Replace("piece_", "")).m_name = "$piece_" + name.Replace("piece_", "");

        var bush = Prefab("RaspberryBush", typeof(ZNetView), typeof(Pickable)).GetComponent<Pickable>();
        bush.m_itemPrefab = Item("Raspberry").gameObject;
        var ship = Prefab("Karve", typeof(ZNetView));
        var helm = new GameObject("Controlls");
        helm.transform.SetParent(ship.transform, false);
        helm.AddComponent<ShipControlls>();
        Prefab("Boar", typeof(ZNetView), typeof(Character), typeof(BaseAI), typeof(Tameable));
        Prefab("Greydwarf", typeof(ZNetView), typeof(Humanoid), typeof(BaseAI));
        Prefab("lightningAOE");
    }
}
