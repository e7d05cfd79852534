/*
 * Decides what a ward has unlocked and carries out rune attunement. Runes 0 to 7 are tracked as
 * bits of an integer stored on the ward's ZDO. Depending on the configured ProgressionMode, a rune
 * counts as unlocked through a boss key, through attunement, or through both. Feature checks and
 * the radius limit loop over all eight runes and combine the configuration of the ones that are
 * unlocked. Attunement runs CanAttuneRune and then AttuneRune, which consumes a keystone item,
 * writes the mask and level to the base ward and copies them to its extension wards;
 * GetAttunementRefundItems maps a mask back to keystone prefab names.
 */
using AdventureBackpacks.API.Client;
using System.Collections.Generic;
using UnityEngine;
using WardMeBruh;
using WardMeBruh.Configuration;
using WardMeBruh.Models;

namespace WardMeBruh.Services
{
    /// <summary>
    /// Handles ward upgrades, attunements, and advanced progression configurations.
    /// </summary>
    public static class WardProgressionService
    {
        /// <summary>
        /// Base radius value provided by the game (PrivateArea.m_radius). Matches both primary wards and extensions.
        /// </summary>
        public const float BaselineRadius = 15.0f;

        #region Rune Definitions
        /// <summary>
        /// Display glyph for a rune. Any value outside the eight cases gives an empty string.
        /// </summary>
        public static string GetRuneSymbol(WardRune rune)
        {
            switch (rune)
            {
                case WardRune.Fehu: return "ᚠ";
                case WardRune.Uruz: return "ᚢ";
                case WardRune.Thurisaz: return "ᚦ";
                case WardRune.Isa: return "ᛁ";
                case WardRune.Sowilo: return "ᛋ";
                case WardRune.Laguz: return "ᛚ";
                case WardRune.Dagaz: return "ᛞ";
                case WardRune.Hagalaz: return "ᚺ";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Prefab name of the keystone item for a rune. Keystone inventory matching and refund
        /// lists both use this name; unknown runes give an empty string.
        /// </summary>
        public static string GetRunePrefabName(WardRune rune)
        {
            switch (rune)
            {
                case WardRune.Fehu: return "WMB_Keystone_Fehu";
                case WardRune.Uruz: return "WMB_Keystone_Uruz";
                case WardRune.Thurisaz: return "WMB_Keystone_Thurisaz";
                case WardRune.Isa: return "WMB_Keystone_Isa";
                case WardRune.Sowilo: return "WMB_Keystone_Sowilo";
                case WardRune.Laguz: return "WMB_Keystone_Laguz";
                case WardRune.Dagaz: return "WMB_Keystone_Dagaz";
                case WardRune.Hagalaz: return "WMB_Keystone_Hagalaz";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Localization key of the rune's name. Keystone matching also compares item names against
        /// this key.
        /// </summary>
        public static string GetRuneNameLocalizationKey(WardRune rune)
        {
            switch (rune)
            {
                case WardRune.Fehu: return "$wmb_rune_fehu_name";
                case WardRune.Uruz: return "$wmb_rune_uruz_name";
                case WardRune.Thurisaz: return "$wmb_rune_thurisaz_name";
                case WardRune.Isa: return "$wmb_rune_isa_name";
                case WardRune.Sowilo: return "$wmb_rune_sowilo_name";
                case WardRune.Laguz: return "$wmb_rune_laguz_name";
                case WardRune.Dagaz: return "$wmb_rune_dagaz_name";
                case WardRune.Hagalaz: return "$wmb_rune_hagalaz_name";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Localization key of the rune's description. Unknown runes give an empty string.
        /// </summary>
        public static string GetRuneDescLocalizationKey(WardRune rune)
        {
            switch (rune)
            {
                case WardRune.Fehu: return "$wmb_rune_fehu_desc";
                case WardRune.Uruz: return "$wmb_rune_uruz_desc";
                case WardRune.Thurisaz: return "$wmb_rune_thurisaz_desc";
                case WardRune.Isa: return "$wmb_rune_isa_desc";
                case WardRune.Sowilo: return "$wmb_rune_sowilo_desc";
                case WardRune.Laguz: return "$wmb_rune_laguz_desc";
                case WardRune.Dagaz: return "$wmb_rune_dagaz_desc";
                case WardRune.Hagalaz: return "$wmb_rune_hagalaz_desc";
                default: return string.Empty;
            }
        }
        #endregion

        #region Attunement & Progression Tracking
        /// <summary>
        /// Reads the attunement bitmask, where bit n set means rune n is attuned. Attunement writes
        /// to the base ward, so that ward's mask is read first. The ward's own mask is used only
        /// when the base ward is missing, invalid or has a mask of 0.
        /// </summary>
        public static int GetAttunedMask(ZDO wardZdo)
        {
            if (wardZdo == null || !wardZdo.IsValid())
            {
                return 0;
            }

            ZDO baseWard = WardQueryService.GetEffectiveWardZdo(wardZdo);
            if (baseWard != null && baseWard.IsValid())
            {
                int mask = baseWard.GetInt(WardZdoKeys.AttunedRunes, 0);
                if (mask != 0)
                {
                    return mask;
                }
            }

            return wardZdo.GetInt(WardZdoKeys.AttunedRunes, 0);
        }

        public static bool IsRuneAttuned(ZDO wardZdo, WardRune rune)
        {
            // Values outside 0 to 7 have no bit in the mask and are rejected before shifting.
            if ((int)rune < 0 || (int)rune > 7)
            {
                return false;
            }

            int mask = GetAttunedMask(wardZdo);
            return (mask & (1 << (int)rune)) != 0;
        }

        /// <summary>
        /// An empty or null key counts as defeated. Otherwise the check passes on a world global
        /// key, a unique key on the given player, or a unique key on the local player, tried in
        /// that order.
        /// </summary>
        public static bool IsBossDefeated(string bossKey, Player player = null)
        {
            if (string.IsNullOrEmpty(bossKey))
            {
                return true;
            }

            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(bossKey))
            {
                return true;
            }

            if (player != null && player.HaveUniqueKey(bossKey))
            {
                return true;
            }

            if (Player.m_localPlayer != null && Player.m_localPlayer.HaveUniqueKey(bossKey))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// With progression disabled every rune counts as unlocked. A rune with no configuration
        /// entry stays locked.
        /// </summary>
        public static bool IsRuneUnlocked(ZDO wardZdo, WardRune rune, Player player = null)
        {
            if (!ConfigRegistry.EnableProgressionSystem.Value)
            {
                return true;
            }

            if ((int)rune < 0 || (int)rune > 7)
            {
                return false;
            }

            ProgressionMode mode = ConfigRegistry.ActiveProgressionMode.Value;
            if (!ConfigRegistry.RuneConfigurations.TryGetValue(rune, out RuneConfigDefinition config))
            {
                return false;
            }

            if (mode == ProgressionMode.WorldBossKeys)
            {
                return IsBossDefeated(config.BossKeyConfig.Value, player);
            }
            else if (mode == ProgressionMode.RunicKeystones)
            {
                return IsRuneAttuned(wardZdo, rune);
            }
            else // Hybrid
            {
                return IsRuneAttuned(wardZdo, rune) && IsBossDefeated(config.BossKeyConfig.Value, player);
            }
        }

        /// <summary>
        /// A feature is unlocked when any unlocked rune lists it among its parsed features. A
        /// playerId of 0 leaves the player null, so boss checks fall back to global keys and the
        /// local player.
        /// </summary>
        public static bool IsFeatureUnlocked(ZDO wardZdo, WardFeature feature, long playerId = 0)
        {
            if (!ConfigRegistry.EnableProgressionSystem.Value)
            {
                return true;
            }

            if (wardZdo == null || !wardZdo.IsValid())
            {
                return false;
            }

            Player player = null;
            if (playerId != 0)
            {
                player = Player.GetPlayer(playerId);
            }

            for (int i = 0; i <= 7; i++)
            {
                WardRune r = (WardRune)i;
                if (IsRuneUnlocked(wardZdo, r, player) &&
                    ConfigRegistry.RuneConfigurations.TryGetValue(r, out RuneConfigDefinition config))
                {
                    if (config.ParsedFeatures.Contains(feature))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Works like IsFeatureUnlocked but matches string ids from other modules. An empty id
        /// counts as unlocked, even before the ward is validated.
        /// </summary>
        public static bool IsExternalFeatureUnlocked(ZDO wardZdo, string externalFeatureId, long playerId = 0)
        {
            if (!ConfigRegistry.EnableProgressionSystem.Value)
            {
                return true;
            }

            if (string.IsNullOrEmpty(externalFeatureId))
            {
                return true;
            }

            if (wardZdo == null || !wardZdo.IsValid())
            {
                return false;
            }

            Player player = null;
            if (playerId != 0)
            {
                player = Player.GetPlayer(playerId);
            }

            for (int i = 0; i <= 7; i++)
            {
                WardRune r = (WardRune)i;
                if (IsRuneUnlocked(wardZdo, r, player) &&
                    ConfigRegistry.RuneConfigurations.TryGetValue(r, out RuneConfigDefinition config))
                {
                    if (config.ParsedExternalFeatureIds.Contains(externalFeatureId))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Starts from the baseline of 15 and raises it to the largest configured maximum among
        /// unlocked runes, then caps it at MaxWardRadius, or at 100 when that setting is absent.
        /// Example: unlocked runes allowing 30 and 50 with a cap of 40 give 40. An invalid ward
        /// gets the baseline.
        /// </summary>
        public static float GetMaxAllowedRadius(ZDO wardZdo, Player player = null)
        {
            if (!ConfigRegistry.EnableProgressionSystem.Value)
            {
                return ConfigRegistry.MaxWardRadius != null ? ConfigRegistry.MaxWardRadius.Value : 100f;
            }

            if (wardZdo == null || !wardZdo.IsValid())
            {
                return BaselineRadius;
            }

            float max = BaselineRadius;
            for (int i = 0; i <= 7; i++)
            {
                WardRune r = (WardRune)i;
                if (IsRuneUnlocked(wardZdo, r, player) &&
                    ConfigRegistry.RuneConfigurations.TryGetValue(r, out RuneConfigDefinition config))
                {
                    float runeMax = config.MaxRadiusConfig.Value;
                    if (runeMax > max)
                    {
                        max = runeMax;
                    }
                }
            }

            float absoluteMax = ConfigRegistry.MaxWardRadius != null ? ConfigRegistry.MaxWardRadius.Value : 100f;
            return Mathf.Min(max, absoluteMax);
        }

        /// <summary>
        /// Combines the progression limit with the spatial limit from the registry, which depends
        /// on the ward's position, id and player. The smaller value wins, with a floor of 10.
        /// Example: a progression limit of 40 and a spatial limit of 6 give 10.
        /// </summary>
        public static float GetEffectiveSliderMaxRadius(ZDO wardZdo, long playerId)
        {
            Player player = null;
            if (playerId != 0)
            {
                player = Player.GetPlayer(playerId);
            }

            float progressionMax = GetMaxAllowedRadius(wardZdo, player);
            // Without a ward or a registry, only the progression limit applies and the floor of 10
            // is not enforced.
            if (wardZdo == null || WardRegistryManager.Instance == null)
            {
                return progressionMax;
            }

            float spatialMax = WardRegistryManager.Instance.GetMaxAllowableSpatialRadius(wardZdo.GetPosition(), wardZdo.m_uid, playerId);
            float effectiveMax = Mathf.Min(progressionMax, spatialMax);
            return Mathf.Max(10.0f, effectiveMax);
        }

        /// <summary>
        /// Display name of the boss tied to a rune. Unknown runes give "Boss".
        /// </summary>
        public static string GetBossDisplayName(WardRune rune)
        {
            switch (rune)
            {
                case WardRune.Fehu: return "Eikthyr";
                case WardRune.Uruz: return "The Elder";
                case WardRune.Thurisaz: return "Bonemass";
                case WardRune.Isa: return "Moder";
                case WardRune.Sowilo: return "Yagluth";
                case WardRune.Laguz: return "The Queen";
                case WardRune.Dagaz: return "Fader";
                case WardRune.Hagalaz: return "Frozen King";
                default: return "Boss";
            }
        }

        /// <summary>
        /// ObjectDB item prefab whose icon represents the rune's boss. Unknown runes give null.
        /// </summary>
        public static string GetBossTrophyPrefabName(WardRune rune)
        {
            switch (rune)
            {
                case WardRune.Fehu: return "TrophyEikthyr";
                case WardRune.Uruz: return "TrophyTheElder";
                case WardRune.Thurisaz: return "TrophyBonemass";
                case WardRune.Isa: return "TrophyDragonQueen";
                case WardRune.Sowilo: return "TrophyGoblinKing";
                case WardRune.Laguz: return "TrophySeekerQueen";
                case WardRune.Dagaz: return "TrophyFader";
                case WardRune.Hagalaz: return "FrozenKingDrop";
                default: return null;
            }
        }

        /// <summary>
        /// Returns null when the rune has no trophy prefab, ObjectDB is not ready, or the prefab
        /// has no item data.
        /// </summary>
        public static Sprite GetBossTrophyIcon(WardRune rune)
        {
            string trophyPrefabName = GetBossTrophyPrefabName(rune);
            if (!string.IsNullOrEmpty(trophyPrefabName) && ObjectDB.instance != null)
            {
                GameObject trophyPrefab = ObjectDB.instance.GetItemPrefab(trophyPrefabName);
                if (trophyPrefab != null)
                {
                    ItemDrop drop = trophyPrefab.GetComponent<ItemDrop>();
                    if (drop != null && drop.m_itemData != null)
                    {
                        return drop.m_itemData.GetIcon();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Checks the main inventory first and then the equipped backpack inventory, if the
        /// backpack lookup finds one.
        /// </summary>
        public static bool HasKeystoneItem(Player player, WardRune rune)
        {
            if (player == null)
            {
                return false;
            }

            string prefabName = GetRunePrefabName(rune);
            string nameKey = GetRuneNameLocalizationKey(rune);

            Inventory primaryInventory = player.GetInventory();
            if (primaryInventory != null && ContainsKeystone(primaryInventory, nameKey, prefabName))
            {
                return true;
            }

            if (ABAPIClient.TryGetEquippedBackpackInventory(player, out Inventory backpackInventory) && backpackInventory != null)
            {
                if (ContainsKeystone(backpackInventory, nameKey, prefabName))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool ContainsKeystone(Inventory inventory, string nameKey, string prefabName)
        {
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null)
                {
                    continue;
                }

                // An item counts as a keystone if its shared name equals the localization key or
                // the prefab name, or if its drop prefab carries the prefab name.
                if (item.m_shared != null && (item.m_shared.m_name == nameKey || item.m_shared.m_name == prefabName))
                {
                    return true;
                }

                if (item.m_dropPrefab != null && item.m_dropPrefab.name == prefabName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes a single keystone, taking it from the main inventory before the backpack.
        /// Returns false if neither inventory holds a match.
        /// </summary>
        public static bool RemoveKeystoneItem(Player player, WardRune rune)
        {
            if (player == null)
            {
                return false;
            }

            string prefabName = GetRunePrefabName(rune);
            string nameKey = GetRuneNameLocalizationKey(rune);

            Inventory primaryInventory = player.GetInventory();
            if (primaryInventory != null && TryRemoveKeystone(primaryInventory, nameKey, prefabName))
            {
                return true;
            }

            if (ABAPIClient.TryGetEquippedBackpackInventory(player, out Inventory backpackInventory) && backpackInventory != null)
            {
                if (TryRemoveKeystone(backpackInventory, nameKey, prefabName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the same matching rule as ContainsKeystone and removes one unit of the first match
        /// only.
        /// </summary>
        private static bool TryRemoveKeystone(Inventory inventory, string nameKey, string prefabName)
        {
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null)
                {
                    continue;
                }

                bool match = (item.m_shared != null && (item.m_shared.m_name == nameKey || item.m_shared.m_name == prefabName)) ||
                             (item.m_dropPrefab != null && item.m_dropPrefab.name == prefabName);
                if (match)
                {
                    inventory.RemoveOneItem(item);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure sets reason to a localization key.
        /// The order is: ward valid, rune in range, rune not yet attuned, previous rune already
        /// attuned, configuration present, boss defeated, keystone held.
        /// </summary>
        public static bool CanAttuneRune(ZDO wardZdo, WardRune rune, Player player, out string reason)
        {
            reason = string.Empty;
            if (wardZdo == null || !wardZdo.IsValid())
            {
                reason = "$wmb_invalid_ward";
                return false;
            }

            if ((int)rune < 0 || (int)rune > 7)
            {
                reason = "$wmb_invalid_rune";
                return false;
            }

            if (IsRuneAttuned(wardZdo, rune))
            {
                reason = "$wmb_rune_already_attuned";
                return false;
            }

            // Runes must be attuned in sequence. For example, rune 3 is allowed only once bit 2 is
            // set.
            if ((int)rune > 0)
            {
                WardRune prevRune = (WardRune)((int)rune - 1);
                if (!IsRuneAttuned(wardZdo, prevRune))
                {
                    reason = "$wmb_previous_rune_required";
                    return false;
                }
            }

            if (!ConfigRegistry.RuneConfigurations.TryGetValue(rune, out RuneConfigDefinition config))
            {
                reason = "$wmb_invalid_rune_config";
                return false;
            }

            if (ConfigRegistry.ActiveProgressionMode.Value == ProgressionMode.Hybrid || ConfigRegistry.ActiveProgressionMode.Value == ProgressionMode.WorldBossKeys)
            {
                if (!IsBossDefeated(config.BossKeyConfig.Value, player))
                {
                    reason = "$wmb_boss_not_defeated";
                    return false;
                }
            }

            // With a null player the keystone requirement is skipped, although the boss check
            // above still runs.
            if (player != null)
            {
                if (ConfigRegistry.ActiveProgressionMode.Value == ProgressionMode.RunicKeystones || ConfigRegistry.ActiveProgressionMode.Value == ProgressionMode.Hybrid)
                {
                    if (!HasKeystoneItem(player, rune))
                    {
                        reason = "$wmb_missing_keystone";
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Repeats every CanAttuneRune check before writing anything. The keystone is consumed only
        /// after the checks pass and the base ward resolves, so a failure leaves inventories
        /// unchanged.
        /// </summary>
        public static bool AttuneRune(ZDO wardZdo, WardRune rune, Player player)
        {
            if (!CanAttuneRune(wardZdo, rune, player, out string reason))
            {
                return false;
            }

            ZDO baseWard = WardQueryService.GetEffectiveWardZdo(wardZdo);
            if (baseWard == null || !baseWard.IsValid())
            {
                return false;
            }

            if (player != null)
            {
                if (ConfigRegistry.ActiveProgressionMode.Value == ProgressionMode.RunicKeystones || ConfigRegistry.ActiveProgressionMode.Value == ProgressionMode.Hybrid)
                {
                    // The result of the removal is not checked here, since CanAttuneRune has
                    // already confirmed that a keystone is held.
                    RemoveKeystoneItem(player, rune);
                }
            }

            int mask = baseWard.GetInt(WardZdoKeys.AttunedRunes, 0);
            // Example: with mask 3 (runes 0 and 1), attuning rune 2 gives mask 7 and progression
            // level 3.
            mask |= (1 << (int)rune);
            baseWard.Set(WardZdoKeys.AttunedRunes, mask, false);
            baseWard.Set(WardZdoKeys.ProgressionLevel, (int)rune + 1, false);

            // Synchronize attunement mask and level to all physical extension wards
            SyncAttunementToExtensions(baseWard, mask, (int)rune + 1);

            // After new runes unlock features, missing role defaults are filled in. Definitions
            // are saved only when something changed.
            List<WardRoleDefinition> defs = WardRoleManager.GetRoleDefinitions(baseWard);
            if (WardRoleManager.EnsureRoleDefaultsForUnlockedFeatures(baseWard, defs))
            {
                WardRoleManager.SaveRoleDefinitions(baseWard, defs);
            }

            return true;
        }

        /// <summary>
        /// Copies the base ward's mask and level onto every registered extension that still
        /// resolves to a valid ZDO. Extensions the ZDO manager cannot find are skipped.
        /// </summary>
        public static void SyncAttunementToExtensions(ZDO baseWardZdo, int mask, int level)
        {
            if (baseWardZdo == null || !baseWardZdo.IsValid() || WardRegistryManager.Instance == null)
            {
                return;
            }

            List<KnownExtensionWard> extensions = WardRegistryManager.Instance.GetExtensionsForParent(baseWardZdo.m_uid);
            for (int i = 0; i < extensions.Count; i++)
            {
                if (ZDOMan.instance != null)
                {
                    ZDO extZdo = ZDOMan.instance.GetZDO(extensions[i].Id);
                    if (extZdo != null && extZdo.IsValid())
                    {
                        extZdo.Set(WardZdoKeys.AttunedRunes, mask, false);
                        extZdo.Set(WardZdoKeys.ProgressionLevel, level, false);
                    }
                }
            }
        }

        public static List<string> GetAttunementRefundItems(ZDO wardZdo)
        {
            List<string> refundItems = new List<string>();
            if (wardZdo == null || !wardZdo.IsValid())
            {
                return refundItems;
            }

            // Physical extension wards (Extension) drop zero runes.
            if (wardZdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main) == (int)WardType.Extension)
            {
                return refundItems;
            }

            // This reads the ward's own mask rather than the base ward's. Example: mask 5 has bits
            // 0 and 2 set and yields the keystone prefab names for runes 0 and 2, in ascending
            // rune order.
            int mask = wardZdo.GetInt(WardZdoKeys.AttunedRunes, 0);
            for (int i = 0; i <= 7; i++)
            {
                if ((mask & (1 << i)) != 0)
                {
                    refundItems.Add(GetRunePrefabName((WardRune)i));
                }
            }
            return refundItems;
        }
        #endregion
    }
}
