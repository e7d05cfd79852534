// Small working replacement of Jotunn's prefab and item managers, custom items and their configs:
// clones a registered prefab, builds the item's Recipe from its ItemConfig and puts both into the
// game's ObjectDB. Not Jotunn itself.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Jotunn.Managers
{
    public partial class PrefabManager
    {
        private static PrefabManager _instance;
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _container;

        public static PrefabManager Instance => _instance ??= new PrefabManager();

        /// <summary>Raised each time the game's prefabs are loaded (at every main menu).</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Stand-in control surface (not Jotunn API): the host calls this at each main
        /// menu, once the game's prefabs (ObjectDB/ZNetScene) exist.</summary>
        public static void StandInVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>A prefab by name: the ones added here first, then the game's ZNetScene, then ObjectDB,
        /// then any loaded object of that name (Jotunn's cache of loaded assets, there without a world).</summary>
        public GameObject GetPrefab(string name)
        {
            if (_prefabs.TryGetValue(name, out var prefab) && prefab) return prefab;
            var scenePrefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (scenePrefab) return scenePrefab;
            var item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            return item ? item : Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.name == name);
        }

        /// <summary>A copy of the prefab <paramref name="baseName"/> named <paramref name="name"/>, kept
        /// under an inactive container so none of its Awake methods run.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var basePrefab = GetPrefab(baseName);
            if (!basePrefab)
            {
                Logger.LogWarning($"Failed to clone prefab {baseName} as {name}: no such prefab");
                return null;
            }
            if (!_container)
            {
                _container = new GameObject("PrefabContainer");
                _container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_container);
            }
            var clone = UnityEngine.Object.Instantiate(basePrefab, _container.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            if (_prefabs.ContainsKey(prefab.name)) Logger.LogWarning($"Prefab {prefab.name} already exists");
            else _prefabs.Add(prefab.name, prefab);
        }
    }

    public partial class ItemManager
    {
        private static ItemManager _instance;
        private readonly List<CustomItem> _items = new List<CustomItem>();

        public static ItemManager Instance => _instance ??= new ItemManager();

        /// <summary>Registers the item (and its prefab); refuses an item whose name is taken.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null)
            {
                Logger.LogWarning("Custom item has no prefab and was not added");
                return false;
            }
            var name = customItem.ItemPrefab.name;
            if (_items.Exists(i => i.ItemPrefab.name == name))
            {
                Logger.LogWarning($"Custom item {name} already exists");
                return false;
            }
            _items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            return true;
        }

        /// <summary>Stand-in control surface (not Jotunn API): puts every custom item and its recipe
        /// into <paramref name="objectDB"/>, resolving the recipe's station and requirements by name.
        /// The host calls it for each ObjectDB, best while its GameObject is still inactive, so the
        /// items are there when ObjectDB.Awake (and its patches) run, as Jotunn's own hook does.</summary>
        public static void StandInRegisterInObjectDB(ObjectDB objectDB)
        {
            foreach (var item in Instance._items)
            {
                if (FindItem(objectDB, item.ItemPrefab.name) == null) objectDB.m_items.Add(item.ItemPrefab);
                if (item.Recipe == null) continue;
                item.Recipe.ResolveReferences(objectDB);
                if (!objectDB.m_recipes.Contains(item.Recipe.Recipe)) objectDB.m_recipes.Add(item.Recipe.Recipe);
            }
            objectDB.UpdateRegisters();
        }

        internal static GameObject FindItem(ObjectDB objectDB, string name) => objectDB.m_items.Find(p => p && p.name == name);
    }
}

namespace Jotunn.Entities
{
    public partial class CustomItem
    {
        /// <summary>Clones <paramref name="basePrefabName"/> as <paramref name="name"/> and applies the config.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (!ItemDrop) return;
            itemConfig.Apply(ItemDrop);
            Recipe = itemConfig.GetRecipe(ItemDrop);
        }
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; set; }
    }

    /// <summary>A recipe whose station and requirement items are named until an ObjectDB resolves them.</summary>
    public partial class CustomRecipe
    {
        private string _station;
        private RequirementConfig[] _requirements;

        internal CustomRecipe(Recipe recipe, string station, RequirementConfig[] requirements)
        {
            Recipe = recipe; _station = station; _requirements = requirements;
        }
        public Recipe Recipe { get; }

        /// <summary>Fills in what resolves; each part is resolved once, so later edits of the recipe stay.</summary>
        internal void ResolveReferences(ObjectDB objectDB)
        {
            if (_station != null)
            {
                var prefab = PrefabManager.Instance.GetPrefab(_station);
                var station = prefab ? prefab.GetComponent<CraftingStation>() : null;
                if (station) { Recipe.m_craftingStation = station; _station = null; }
            }
            if (_requirements == null) return;
            var resources = new List<Piece.Requirement>();
            foreach (var req in _requirements)
            {
                var prefab = Managers.ItemManager.FindItem(objectDB, req.Item) ?? PrefabManager.Instance.GetPrefab(req.Item);
                var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (drop) resources.Add(new Piece.Requirement { m_resItem = drop, m_amount = req.Amount, m_recover = req.Recover });
                else Logger.LogWarning($"Recipe {Recipe.name}: no item {req.Item} yet");
            }
            Recipe.m_resources = resources.ToArray();
            if (resources.Count == _requirements.Length) _requirements = null;
        }
    }
}

namespace Jotunn.Configs
{
    public partial class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public float? Weight { get; set; }
        /// <summary>The station prefab's name; null, "" or "none" for none.</summary>
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();

        internal void Apply(ItemDrop drop)
        {
            drop.m_itemData.m_dropPrefab = drop.gameObject;
            var shared = drop.m_itemData.m_shared;
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
            if (Weight.HasValue) shared.m_weight = Weight.Value;
        }

        /// <summary>The item's recipe, or null when it has no requirements.</summary>
        internal CustomRecipe GetRecipe(ItemDrop drop)
        {
            if (Requirements == null || Requirements.Length == 0) return null;
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + drop.gameObject.name;
            recipe.m_item = drop;
            recipe.m_amount = 1;
            recipe.m_enabled = Enabled;
            recipe.m_minStationLevel = MinStationLevel;
            bool noStation = string.IsNullOrEmpty(CraftingStation) || CraftingStation.Equals("none", StringComparison.OrdinalIgnoreCase);
            return new CustomRecipe(recipe, noStation ? null : CraftingStation, Requirements);
        }
    }

    public partial class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public bool Recover { get; set; } = true;
    }
}
