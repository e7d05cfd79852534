// Stand-in for the game's items (global namespace): ItemDrop with its item data, Inventory, ObjectDB
// (item prefabs, recipes, status effects) and Recipe. Not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>An item lying in the world; its item data names the shared data all such items have.</summary>
public partial class ItemDrop : MonoBehaviour
{
    [Serializable]
    public partial class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Trophy = 13, Shoulder = 17, Utility = 18, Tool = 19 }
        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public PieceTable m_buildPieces;
        }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
    }

    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(name.Replace("(Clone)", "").Trim());
        if (m_nview != null && m_nview.IsValid()) m_itemData.m_stack = m_nview.GetZDO().GetInt("stack", m_itemData.m_stack);
    }

    public void Save() { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("stack", m_itemData.m_stack); }

    /// <summary>Drops a stack of the item at a place, as an instance of its drop prefab.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item?.m_dropPrefab == null) return null;
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }
}

public partial class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public string GetName() => m_name;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;

    /// <summary>Adds to stacks of the same item first, then to free slots; false when it doesn't all fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (var stack in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality))
        {
            int add = Mathf.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += add;
            left -= add;
        }
        while (left > 0 && m_inventory.Count < m_width * m_height)
        {
            var copy = item.Clone();
            copy.m_stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
            m_inventory.Add(copy);
            left -= copy.m_stack;
        }
        Changed();
        return left == 0;
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = prefab;
        data.m_stack = amount;
        return AddItem(data) ? data : null;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name) > 0;

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
            if (amount <= 0) break;
        }
        Changed();
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void Changed() => m_onChanged?.Invoke();

    /// <summary>Each item as its prefab's name, stack, quality and variant.</summary>
    public void Save(ZPackage pkg)
    {
        // Only the count and, per item, the prefab name, stack, quality and variant are written.
        // The game's Inventory.Save first writes a version number and also writes each item's
        // durability, grid position, equipped flag and crafter. The two formats therefore can't
        // read each other, and Load here reads only this stub's own layout.
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
        }
    }

    /// <summary>Replaces the items with those saved; an item whose prefab is unknown is left out.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var prefab = ObjectDB.instance?.GetItemPrefab(pkg.ReadString());
            int stack = pkg.ReadInt(), quality = pkg.ReadInt(), variant = pkg.ReadInt();
            if (prefab == null) continue;
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_quality = quality;
            item.m_variant = variant;
            m_inventory.Add(item);
        }
        Changed();
    }

    public bool IsTeleportable() => m_inventory.All(i => i.m_shared.m_teleportable);
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

/// <summary>The game's item, recipe and status-effect database, filled at the main menu.</summary>
public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items) if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out var item) && item) return item;
        item = m_items.FirstOrDefault(i => i && i.name.GetStableHashCode() == hash);
        if (item) m_itemByHash[hash] = item;
        return item;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s && s.NameHash() == nameHash);
}
