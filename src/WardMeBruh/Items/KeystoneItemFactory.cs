/*
 * Creates one craftable keystone item for each rune value from 0 through 7 by cloning the
 * Thunderstone prefab through Jotunn. Each clone is tinted with its rune's colour across meshes,
 * lights and particles, and gets an icon loaded from an embedded PNG resource. Initialize must run
 * first: it hooks registration to the vanilla-prefabs event and wires config change handlers,
 * which later rewrite the live recipe or the weight of items kept in the _customKeystones map.
 * SyncObjectDbItems reapplies stack size, weight, teleport flag and icon to the matching prefabs
 * in an ObjectDB. GetKeystoneIcon serves icons from the _keystoneIcons cache with several
 * fallbacks. Recipe strings of the form "Item:Amount,Item:Amount" are parsed into either Jotunn
 * requirement configs or game requirements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using WardMeBruh.Components;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Services;

namespace WardMeBruh.Items
{
    public static class KeystoneItemFactory
    {
        /// <summary>
        /// Maps each rune to its registered item. It is filled only in RegisterKeystone, so the
        /// change handlers do nothing for a rune until registration has run.
        /// </summary>
        private static readonly Dictionary<WardRune, CustomItem> _customKeystones = new Dictionary<WardRune, CustomItem>();
        /// <summary>
        /// Icon cache shared by the visual setup, SyncObjectDbItems and GetKeystoneIcon; only
        /// non-null sprites are ever stored.
        /// </summary>
        private static readonly Dictionary<WardRune, Sprite> _keystoneIcons = new Dictionary<WardRune, Sprite>();
        /// <summary>
        /// Guards Initialize so that repeated calls do not add duplicate event subscriptions.
        /// </summary>
        private static bool _registered = false;

        public static void Initialize()
        {
            if (_registered)
            {
                return;
            }
            _registered = true;

            // Register with Jotunn
            PrefabManager.OnVanillaPrefabsAvailable += RegisterKeystoneItems;

            // Listen to dynamic config changes to keep Custom Item Requirements in sync
            ConfigRegistry.EnableProgressionSystem.SettingChanged += OnProgressionConfigChanged;
            ConfigRegistry.ActiveProgressionMode.SettingChanged += OnProgressionConfigChanged;
            // Weight changes only touch the items' shared data, not their recipes.
            ConfigRegistry.KeystoneWeight.SettingChanged += OnWeightConfigChanged;

            // Hook up individual rune configs
            foreach (var kvp in ConfigRegistry.RuneConfigurations)
            {
                var def = kvp.Value;
                // Each of the three settings of a rune rebuilds only that rune's recipe.
                def.RecipeConfig.SettingChanged += (s, e) => UpdateKeystoneRecipe(def.Rune);
                def.StationConfig.SettingChanged += (s, e) => UpdateKeystoneRecipe(def.Rune);
                def.StationLevelConfig.SettingChanged += (s, e) => UpdateKeystoneRecipe(def.Rune);
            }
        }

        private static void RegisterKeystoneItems()
        {
            // The event fires at every main menu; the items are registered at the first only.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterKeystoneItems;
            // Register a custom keystone item for each standard dimensional rune
            for (int i = 0; i <= 7; i++)
            {
                // Runes without an entry in RuneConfigurations are skipped inside
                // RegisterKeystone.
                var rune = (WardRune)i;
                RegisterKeystone(rune);
            }
        }

        private static void RegisterKeystone(WardRune rune)
        {
            // Without a configuration entry no item is created, so later recipe and weight updates
            // also skip this rune.
            if (!ConfigRegistry.RuneConfigurations.TryGetValue(rune, out var def))
            {
                return;
            }

            string prefabName = WardProgressionService.GetRunePrefabName(rune);
            string nameKey = WardProgressionService.GetRuneNameLocalizationKey(rune);
            string descKey = WardProgressionService.GetRuneDescLocalizationKey(rune);
            // Build initial requirement list from loaded file values
            var reqs = ParseToRequirementConfigs(def.RecipeConfig.Value);

            // Active initial state: enable if progression system is enabled AND mode uses keystones (not WorldBossKeys)
            bool isActive = ConfigRegistry.EnableProgressionSystem.Value && ConfigRegistry.ActiveProgressionMode.Value != ProgressionMode.WorldBossKeys;

            // A station value with no known prefab name gives null, which falls back to "none". An
            // empty recipe string gives an item with no ingredients.
            var itemConfig = new ItemConfig
            {
                Name = nameKey,
                Description = descKey,
                CraftingStation = GetStationPrefabName(def.StationConfig.Value) ?? "none",
                MinStationLevel = def.StationLevelConfig.Value,
                Requirements = reqs,
                Weight = ConfigRegistry.KeystoneWeight.Value,
                Enabled = isActive
            };

            // The item starts as a copy of the vanilla Thunderstone. ConfigureKeystoneVisuals then
            // overrides its data and looks before the item is handed to Jotunn's ItemManager.
            var customItem = new CustomItem(prefabName, "Thunderstone", itemConfig);
            ConfigureKeystoneVisuals(customItem, rune);
            Jotunn.Managers.ItemManager.Instance.AddItem(customItem);
            // Stored so later config changes can reach this item's recipe and shared data;
            // registering the same rune again replaces the entry.
            _customKeystones[rune] = customItem;
        }

        /// <summary>
        /// Changes the cloned prefab in a fixed order: shared item data first, then mesh materials,
        /// lights, particle start colours and particle materials, all in the rune's colour.
        /// </summary>
        private static void ConfigureKeystoneVisuals(CustomItem customItem, WardRune rune)
        {
            Color runeColor = WardAttunementStones.GetRuneColor(rune);
            var prefab = customItem.ItemPrefab;
            var itemDrop = customItem.ItemDrop;

            // 1. Configure ItemDrop SharedData for inventory icon, description, and stacking properties
            if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null)
            {
                // Deep clone SharedData to avoid mutating the parent Thunderstone's shared data
                var clonedJson = JsonUtility.ToJson(itemDrop.m_itemData.m_shared);
                var clonedShared = JsonUtility.FromJson<ItemDrop.ItemData.SharedData>(clonedJson);
                // When the JSON round trip returns null, the existing shared data object stays in
                // place.
                if (clonedShared != null)
                {
                    itemDrop.m_itemData.m_shared = clonedShared;
                }

                // Inventory stacking and weight configured dynamically by the user
                itemDrop.m_itemData.m_shared.m_weight = ConfigRegistry.KeystoneWeight.Value;
                // Stack size 1 and no teleporting hold for every keystone. SyncObjectDbItems
                // writes the same three values again on ObjectDB prefabs.
                itemDrop.m_itemData.m_shared.m_maxStackSize = 1;
                itemDrop.m_itemData.m_shared.m_teleportable = false;

                // The current icon is passed so that the replacement sprite copies its
                // pixels-per-unit and pivot.
                var baseIcon = itemDrop.m_itemData.GetIcon();
                var customIcon = LoadKeystoneIcon(rune, baseIcon);
                if (customIcon != null)
                {
                    // Replaces the whole icon array with a single sprite; if loading failed, the
                    // inherited icons stay.
                    itemDrop.m_itemData.m_shared.m_icons = new Sprite[] { customIcon };
                    _keystoneIcons[rune] = customIcon;
                }
            }

            // Without a prefab, only the data changes above apply.
            if (prefab == null)
            {
                return;
            }

            // 2. Configure 3D rendering Materials (Mesh Renderer emission and high emission intensity)
            var renderers = prefab.GetComponentsInChildren<Renderer>(true);
            foreach (var renderer in renderers)
            {
                // Particle renderers are tinted separately in step 4 through colour properties
                // instead of emission.
                if (renderer == null || renderer is ParticleSystemRenderer)
                {
                    continue;
                }

                var materials = renderer.sharedMaterials;
                // A null slot stays null in the new array, which keeps material indices aligned
                // with submeshes.
                var newMaterials = new Material[materials.Length];
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null)
                    {
                        continue;
                    }

                    // Working on a copy leaves the source material, which the base item still
                    // uses, unchanged.
                    var mat = new Material(materials[i]);
                    mat.name = $"{prefab.name}_Mat_{i}";

                    // Boost emission intensity and tint with the rune color
                    if (mat.HasProperty("_EmissionColor"))
                    {
                        // Multiplying by 3.5 pushes the emission into HDR. For example, RGB (0.2,
                        // 0.4, 1.0) becomes (0.7, 1.4, 3.5), which renders as a glow.
                        mat.SetColor("_EmissionColor", runeColor * 3.5f);
                        // The shader only uses the emission colour when this keyword is enabled.
                        mat.EnableKeyword("_EMISSION");
                    }

                    // White out the emission map texture if possible to avoid hot pink/blue channels
                    if (mat.HasProperty("_EmissionMap"))
                    {
                        var emissionTex = mat.GetTexture("_EmissionMap") as Texture2D;
                        if (emissionTex != null)
                        {
                            // If the conversion fails, the original emission map is kept.
                            Texture2D grayscaleTex = CreateGrayscaleTexture(emissionTex);
                            if (grayscaleTex != null)
                            {
                                mat.SetTexture("_EmissionMap", grayscaleTex);
                            }
                        }
                    }

                    newMaterials[i] = mat;
                }
                // Renderer.sharedMaterials returns a copy of the array, so the rebuilt array must
                // be assigned back for the renderer to use it.
                renderer.sharedMaterials = newMaterials;
            }

            // 3. Tint all child lights and particle systems
            var lights = prefab.GetComponentsInChildren<Light>(true);
            foreach (var light in lights)
            {
                light.color = runeColor;
            }

            var particles = prefab.GetComponentsInChildren<ParticleSystem>(true);
            foreach (var ps in particles)
            {
                // ParticleSystem.main returns a struct whose setters forward to the particle
                // system, so assigning through this local copy still takes effect.
                var main = ps.main;
                main.startColor = runeColor;
            }

            // 4. Tint particle system renderers (trails/meshes)
            var particleRenderers = prefab.GetComponentsInChildren<ParticleSystemRenderer>(true);
            foreach (var psr in particleRenderers)
            {
                if (psr.sharedMaterial != null)
                {
                    // Copied like the mesh materials. Both common tint property names are set
                    // because a particle shader may expose either one.
                    var mat = new Material(psr.sharedMaterial);
                    if (mat.HasProperty("_Color"))
                    {
                        mat.SetColor("_Color", runeColor);
                    }
                    if (mat.HasProperty("_TintColor"))
                    {
                        mat.SetColor("_TintColor", runeColor);
                    }
                    psr.sharedMaterial = mat;
                }
            }
        }

        /// <summary>
        /// Loads "keystone_" plus the lowercased rune name plus ".png" from the assembly's embedded
        /// resources. It returns null and logs a warning if the resource is missing, the image does
        /// not decode, or anything throws, so every caller must handle null.
        /// </summary>
        private static Sprite LoadKeystoneIcon(WardRune rune, Sprite baseIcon)
        {
            try
            {
                string filename = $"keystone_{rune.ToString().ToLowerInvariant()}.png";
                string resourceName = $"WardMeBruh.Resources.Icons.{filename}";

                using (var stream = typeof(KeystoneItemFactory).Assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        WardMeBruh.Log.Warning($"Embedded icon resource not found: {resourceName}");
                        return null;
                    }

                    byte[] textureData = new byte[stream.Length];
                    stream.Read(textureData, 0, textureData.Length);

                    Texture2D texture = Jotunn.Utils.AssetUtils.LoadImage(textureData);
                    if (texture == null)
                    {
                        WardMeBruh.Log.Warning($"Failed to load image data for {resourceName}");
                        return null;
                    }

                    // Without a base icon, the sprite uses 100 pixels per unit and a centred
                    // pivot.
                    float ppu = baseIcon != null ? baseIcon.pixelsPerUnit : 100f;
                    // Sprite.pivot is in pixels while Sprite.Create expects a normalised pivot, so
                    // it is divided by the rect size. For example, a pivot of (32, 32) on a 64x64
                    // icon becomes (0.5, 0.5). The size check avoids dividing by zero.
                    var pivot = (baseIcon != null && baseIcon.rect.width > 0 && baseIcon.rect.height > 0)
                        ? new Vector2(baseIcon.pivot.x / baseIcon.rect.width, baseIcon.pivot.y / baseIcon.rect.height)
                        : new Vector2(0.5f, 0.5f);

                    // The whole texture is used as the sprite rect.
                    var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), pivot, ppu);
                    sprite.name = $"Icon_Keystone_{rune}";
                    return sprite;
                }
            }
            catch (Exception ex)
            {
                WardMeBruh.Log.Warning($"Failed to load keystone icon for {rune}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Converts a source texture into a grayscale texture by calculating brightness,
        /// so any underlying color channel (e.g. red/pink in Thunderstone) is transformed to pure
        /// white, allowing the Unity diffuse _EmissionColor tint to render the true rune color.
        /// </summary>
        private static Texture2D CreateGrayscaleTexture(Texture2D source)
        {
            try
            {
                // The source may not be CPU-readable, so it is first blitted to a temporary render
                // texture and then read back into a new readable texture.
                var rt = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(source, rt);
                // ReadPixels reads from whichever render texture is active, so the previous one is
                // saved here and restored afterwards.
                var previous = RenderTexture.active;
                RenderTexture.active = rt;

                Texture2D readable = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
                readable.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
                readable.Apply();

                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);

                Color[] pixels = readable.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    var c = pixels[i];
                    // The brightest channel becomes the grey level, so a pure red pixel (1, 0, 0)
                    // turns white (1, 1, 1) while alpha is kept.
                    float brightness = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                    pixels[i] = new Color(brightness, brightness, brightness, c.a);
                }
                readable.SetPixels(pixels);
                // The second argument marks the texture non-readable, which frees its CPU-side
                // copy after the upload.
                readable.Apply(false, true);

                return readable;
            }
            catch (Exception ex)
            {
                WardMeBruh.Log.Warning("Failed to create grayscale emission texture: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Looks up each keystone prefab by name in the given ObjectDB and reapplies the per-item
        /// settings; names the ObjectDB lacks are skipped. On a cache miss, the icon is loaded and
        /// then cached.
        /// </summary>
        public static void SyncObjectDbItems(ObjectDB odb)
        {
            if (odb == null || odb.m_items == null)
            {
                return;
            }

            for (int i = 0; i <= 7; i++)
            {
                var rune = (WardRune)i;
                string prefabName = WardProgressionService.GetRunePrefabName(rune);
                var prefab = odb.GetItemPrefab(prefabName);
                if (prefab != null)
                {
                    var itemDrop = prefab.GetComponent<ItemDrop>();
                    if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null)
                    {
                        itemDrop.m_itemData.m_shared.m_maxStackSize = 1;
                        itemDrop.m_itemData.m_shared.m_weight = ConfigRegistry.KeystoneWeight.Value;
                        itemDrop.m_itemData.m_shared.m_teleportable = false;

                        // A missing or null cache entry triggers a load that uses the prefab's
                        // current icon for layout.
                        if (!_keystoneIcons.TryGetValue(rune, out var customIcon) || customIcon == null)
                        {
                            var baseIcon = itemDrop.m_itemData.GetIcon();
                            customIcon = LoadKeystoneIcon(rune, baseIcon);
                            if (customIcon != null)
                            {
                                _keystoneIcons[rune] = customIcon;
                            }
                        }
                        
                        // If no icon could be loaded, the prefab keeps its existing icons.
                        if (customIcon != null)
                        {
                            itemDrop.m_itemData.m_shared.m_icons = new Sprite[] { customIcon };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the themed rune keystone icon for inventory/HUD display.
        /// </summary>
        public static Sprite GetKeystoneIcon(WardRune rune)
        {
            // Lookups run in this order: cache, embedded resource, the registered item's icon, the
            // ObjectDB prefab's icon, then the Thunderstone icon. The result is null only when all
            // of these yield nothing.
            if (_keystoneIcons.TryGetValue(rune, out var cachedIcon) && cachedIcon != null)
            {
                return cachedIcon;
            }

            // Attempt on-demand load just in case it wasn't cached yet
            var fallbackIcon = LoadKeystoneIcon(rune, null);
            if (fallbackIcon != null)
            {
                _keystoneIcons[rune] = fallbackIcon;
                return fallbackIcon;
            }

            // Fallback to custom item icon
            if (_customKeystones.TryGetValue(rune, out var customItem) && customItem != null && customItem.ItemDrop != null && customItem.ItemDrop.m_itemData != null)
            {
                var customItemIcon = customItem.ItemDrop.m_itemData.GetIcon();
                if (customItemIcon != null)
                {
                    return customItemIcon;
                }
            }

            // Fallback to ObjectDB prefab if loaded
            if (ObjectDB.instance != null)
            {
                string prefabName = WardProgressionService.GetRunePrefabName(rune);
                var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
                if (prefab != null)
                {
                    var itemDrop = prefab.GetComponent<ItemDrop>();
                    if (itemDrop != null && itemDrop.m_itemData != null)
                    {
                        var prefabIcon = itemDrop.m_itemData.GetIcon();
                        if (prefabIcon != null)
                        {
                            return prefabIcon;
                        }
                    }
                }

                var baseThunderstone = ObjectDB.instance.GetItemPrefab("Thunderstone");
                if (baseThunderstone != null)
                {
                    var tsDrop = baseThunderstone.GetComponent<ItemDrop>();
                    if (tsDrop != null && tsDrop.m_itemData != null)
                    {
                        return tsDrop.m_itemData.GetIcon();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Enable and mode changes affect every rune's recipe, so all eight are rebuilt.
        /// </summary>
        private static void OnProgressionConfigChanged(object sender, EventArgs args)
        {
            for (int i = 0; i <= 7; i++)
            {
                UpdateKeystoneRecipe((WardRune)i);
            }
        }

        /// <summary>
        /// Only items in _customKeystones are updated here; SyncObjectDbItems is the path that
        /// writes weight into ObjectDB prefabs.
        /// </summary>
        private static void OnWeightConfigChanged(object sender, EventArgs args)
        {
            float weight = ConfigRegistry.KeystoneWeight.Value;
            foreach (var kvp in _customKeystones)
            {
                var itemDrop = kvp.Value.ItemDrop;
                if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null)
                {
                    itemDrop.m_itemData.m_shared.m_weight = weight;
                }
            }
        }

        /// <summary>
        /// Rewrites the existing recipe in place from the current config. It does nothing before
        /// registration, when the rune has no config, or when the item has no built recipe.
        /// </summary>
        private static void UpdateKeystoneRecipe(WardRune rune)
        {
            if (!_customKeystones.TryGetValue(rune, out var customItem))
            {
                return;
            }

            if (!ConfigRegistry.RuneConfigurations.TryGetValue(rune, out var def))
            {
                return;
            }

            // The recipe is enabled only when progression is on, the mode is not WorldBossKeys and
            // a crafting station is selected.
            bool isActive = ConfigRegistry.EnableProgressionSystem.Value && ConfigRegistry.ActiveProgressionMode.Value != ProgressionMode.WorldBossKeys && def.StationConfig.Value != ItemManager.CraftingTable.None;

            if (customItem.Recipe != null && customItem.Recipe.Recipe != null)
            {
                var recipe = customItem.Recipe.Recipe;
                recipe.m_enabled = isActive;
                recipe.m_minStationLevel = def.StationLevelConfig.Value;

                // A station with no known prefab name, or one not found in either prefab source,
                // yields null.
                recipe.m_craftingStation = ResolveCraftingStation(def.StationConfig.Value);

                // Parsed straight into game requirements because the recipe already exists;
                // ingredients that do not resolve to an ItemDrop prefab are left out.
                recipe.m_resources = ParseToPieceRequirements(def.RecipeConfig.Value);
            }
        }

        /// <summary>
        /// Parses comma-separated "Item:Amount" pairs, where a missing amount means 1 and a
        /// non-numeric or non-positive amount drops the entry. For example, "Wood:5, Stone,
        /// Flint:x" gives Wood x5 and Stone x1, while Flint is dropped because TryParse leaves 0.
        /// </summary>
        public static RequirementConfig[] ParseToRequirementConfigs(string costs)
        {
            if (string.IsNullOrWhiteSpace(costs))
            {
                return Array.Empty<RequirementConfig>();
            }

            var list = new List<RequirementConfig>();
            // RemoveEmptyEntries skips blanks left by stray commas, as in "Wood:5,,Stone".
            var pairs = costs.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var pair in pairs)
            {
                var parts = pair.Trim().Split(':');
                if (parts.Length == 0)
                {
                    continue;
                }
                string itemName = parts[0].Trim();
                int amount = 1;
                if (parts.Length > 1)
                {
                    // TryParse sets amount to 0 when it fails, which the check below rejects.
                    int.TryParse(parts[1].Trim(), out amount);
                }

                if (!string.IsNullOrEmpty(itemName) && amount > 0)
                {
                    list.Add(new RequirementConfig
                    {
                        Item = itemName,
                        Amount = amount,
                        Recover = true
                    });
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Uses the same parsing rules as ParseToRequirementConfigs, but each name must resolve to
        /// a prefab with an ItemDrop at call time. Names that are not loaded yet are dropped
        /// without a log.
        /// </summary>
        public static Piece.Requirement[] ParseToPieceRequirements(string costs)
        {
            if (string.IsNullOrWhiteSpace(costs))
            {
                return Array.Empty<Piece.Requirement>();
            }

            var list = new List<Piece.Requirement>();
            var pairs = costs.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var pair in pairs)
            {
                var parts = pair.Trim().Split(':');
                if (parts.Length == 0)
                {
                    continue;
                }
                string itemName = parts[0].Trim();
                int amount = 1;
                if (parts.Length > 1)
                {
                    int.TryParse(parts[1].Trim(), out amount);
                }

                if (!string.IsNullOrEmpty(itemName) && amount > 0)
                {
                    // Resolve item drop prefab from ObjectDB or PrefabManager
                    GameObject itemPrefab = null;
                    // ObjectDB is checked first; PrefabManager is the fallback when ObjectDB is
                    // absent or lacks the item.
                    if (ObjectDB.instance != null)
                    {
                        itemPrefab = ObjectDB.instance.GetItemPrefab(itemName);
                    }
                    if (itemPrefab == null && PrefabManager.Instance != null)
                    {
                        itemPrefab = PrefabManager.Instance.GetPrefab(itemName);
                    }

                    if (itemPrefab != null)
                    {
                        var itemDrop = itemPrefab.GetComponent<ItemDrop>();
                        if (itemDrop != null)
                        {
                            // The amount stays fixed regardless of upgrade level, since nothing is
                            // added per level.
                            list.Add(new Piece.Requirement
                            {
                                m_resItem = itemDrop,
                                m_amount = amount,
                                m_amountPerLevel = 0,
                                m_recover = true
                            });
                        }
                    }
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Maps a Jotunn crafting table to its game prefab name. Unlisted values, None included,
        /// give null, which RegisterKeystone turns into "none" and ResolveCraftingStation into no
        /// station.
        /// </summary>
        public static string GetStationPrefabName(ItemManager.CraftingTable table)
        {
            switch (table)
            {
                case ItemManager.CraftingTable.Workbench: return "piece_workbench";
                case ItemManager.CraftingTable.Cauldron: return "piece_cauldron";
                case ItemManager.CraftingTable.Forge: return "forge";
                case ItemManager.CraftingTable.ArtisanTable: return "piece_artisanstation";
                case ItemManager.CraftingTable.StoneCutter: return "piece_stonecutter";
                case ItemManager.CraftingTable.MageTable: return "piece_magetable";
                case ItemManager.CraftingTable.BlackForge: return "blackforge";
                case ItemManager.CraftingTable.FoodPreparationTable: return "piece_preptable";
                case ItemManager.CraftingTable.MeadKetill: return "piece_MeadCauldron";
                default: return null;
            }
        }

        /// <summary>
        /// Looks the station prefab up in PrefabManager first, then ZNetScene, and returns its
        /// CraftingStation component; null means no station was chosen or none was found.
        /// </summary>
        private static CraftingStation ResolveCraftingStation(ItemManager.CraftingTable table)
        {
            string prefabName = GetStationPrefabName(table);
            if (string.IsNullOrWhiteSpace(prefabName))
            {
                return null;
            }

            if (PrefabManager.Instance != null)
            {
                var prefab = PrefabManager.Instance.GetPrefab(prefabName);
                if (prefab != null)
                {
                    var station = prefab.GetComponent<CraftingStation>();
                    if (station != null)
                    {
                        return station;
                    }
                }
            }

            if (ZNetScene.instance != null)
            {
                var prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab != null)
                {
                    var station = prefab.GetComponent<CraftingStation>();
                    if (station != null)
                    {
                        return station;
                    }
                }
            }

            return null;
        }
    }
}
