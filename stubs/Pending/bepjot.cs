// Pending stand-in members (bepjot): declarations, with the real game/engine signatures and plain
// bodies, of members the BepInEx/Jotunn/AdventureBackpacks stand-ins use on types other helpers own.
// Not the game or the engine; the lead drops each one its owner also wrote.
using System.Collections.Generic;
using UnityEngine;

public partial class ObjectDB
{
    public static ObjectDB instance { get; set; }
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public GameObject GetItemPrefab(string name) => m_items.Find(i => i && i.name == name);
    public void UpdateRegisters() { }
}
public partial class ZNetScene
{
    public static ZNetScene instance { get; set; }
    public GameObject GetPrefab(string name) => null;
}
public partial class ItemDrop
{
    public ItemData m_itemData = new ItemData();
    public partial class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public partial class SharedData { public string m_name = ""; public string m_description = ""; public float m_weight = 1f; }
    }
}
public partial class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
public partial class Piece { public partial class Requirement { public ItemDrop m_resItem; public int m_amount = 1; public bool m_recover = true; } }
public partial class Localization
{
    private static Localization _instance;
    public static Localization instance => _instance ??= new Localization();
    public void AddWord(string key, string value) { }
}
public partial class Humanoid { public ItemDrop.ItemData m_shoulderItem; }
public partial class Inventory { public Inventory(string name, Sprite bkg, int w, int h) { } }
