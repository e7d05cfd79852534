/*
 * Registers the mod's settings through the base class's SyncedConfig and UnsyncedConfig helpers,
 * which hand each created entry back through a ref argument into a static field or a local. The
 * constructor creates the Waiter and then runs InitializeConfigurationSettings. That method
 * registers the general and progression entries, then calls RegisterRuneConfig once for each of
 * the eight runes. Each call builds a RuneConfigDefinition that holds that rune's entries, expands
 * its feature flags into ParsedFeatures, and re-expands them whenever the flags setting changes.
 * All results live in static members, so they can be read anywhere once a ConfigRegistry has been
 * constructed.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using WardMeBruh.Models;
using Belriro.Common.Abstractions;
using Belriro.Common.Managers.Configuration;

namespace WardMeBruh.Configuration
{
    /// <summary>
    /// Centralized class for handling all configuration registry for Ward Me Bruh.
    /// </summary>
    public class ConfigRegistry : ConfigSyncBase
    {
        // --- Local & General Server Settings ---
        internal static ConfigEntry<bool>? Enabled;
        /// <summary>
        /// These static entries stay null until InitializeConfigurationSettings runs with a
        /// non-null _config, so callers must null-check them before reading Value.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut>? OpenWardHubKey;
        internal static ConfigEntry<WardFontSizeMode>? GuiFontSize;
        /// <summary>
        /// Server-wide radius limit, kept to 10–100 metres by its AcceptableValueRange.
        /// </summary>
        internal static ConfigEntry<float>? MaxWardRadius;
        internal static ConfigEntry<float>? WardSeparationDistance;
        /// <summary>
        /// Stored as a fraction of full health: 1.0 is 100% and the minimum is 0.01.
        /// </summary>
        internal static ConfigEntry<float>? AutoRepairThresholdDefault;
        internal static ConfigEntry<float>? AutoCloseDelayDefault;
        internal static ConfigEntry<bool>? FreeAreaRepair;
        internal static ConfigEntry<bool>? AllowOreFastTravel;
        /// <summary>
        /// Measured in seconds, from 0 to 60, with a default of 10.
        /// </summary>
        internal static ConfigEntry<float>? FastTravelCombatCooldown;

        // --- Progression System Configs ---
        internal static ConfigEntry<bool>? EnableProgressionSystem;
        internal static ConfigEntry<ProgressionMode>? ActiveProgressionMode;
        internal static ConfigEntry<bool>? EnforceWardPlacementClearance;
        internal static ConfigEntry<bool>? ShowPhysicalAttunementStones;
        /// <summary>
        /// Default of 200, within an allowed range of 1–1000.
        /// </summary>
        internal static ConfigEntry<float>? KeystoneWeight;

        /// <summary>
        /// Dictionary mapping Ward Rune attributes against configuration definitions (parameters, recipe, features).
        /// </summary>
        public static Dictionary<WardRune, RuneConfigDefinition> RuneConfigurations = new Dictionary<WardRune, RuneConfigDefinition>();

        /// <summary>
        /// Handles Configuration Syncing
        /// </summary>
        public static Waiting Waiter = null!;

        /// <summary>
        /// Each construction replaces the static Waiter and re-runs registration, so the most
        /// recently built instance determines the shared static state.
        /// </summary>
        public ConfigRegistry(IPluginInfo mod, bool enableLockedConfigs = false) : base(mod, enableLockedConfigs)
        {
            // The Waiter is assigned before registration, so it already exists even if
            // InitializeConfigurationSettings returns early.
            Waiter = new Waiting();
            // The method is sealed, so calling it from the constructor always runs this body and
            // never an override from a further subclass.
            InitializeConfigurationSettings();
        }

        /// <summary>
        /// Register all configuration entries inside the shared configuration file.
        /// </summary>
        public override sealed void InitializeConfigurationSettings()
        {
            // Without a backing config file nothing is registered; the entry fields and
            // RuneConfigurations keep whatever values they already had.
            if (_config is null)
                return;

            // --- General Config (Synced) ---
            SyncedConfig("Server Settings", "Enable Ward Me Bruh", true,
                new ConfigDescription("If enabled, enables WardMeBruh features.", null, new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 1 }), ref Enabled);

            // --- Local Config ---
            UnsyncedConfig("Local Config", "Open Ward Hub Keybind", new KeyboardShortcut(KeyCode.E),
                new ConfigDescription("Key shortcut used to open the Ward Hub GUI when looking at a ward.", null, new ConfigurationManagerAttributes { Order = 2 }), ref OpenWardHubKey);

            // --- UI Preferences ---
            UnsyncedConfig("Local Config", "UI Font Size", WardFontSizeMode.Small,
                new ConfigDescription("Font size mode for the Ward Hub GUI (Small, Medium, Large).", null, new ConfigurationManagerAttributes { Order = 6 }), ref GuiFontSize);

            // --- Server Settings ---
            SyncedConfig("Server Settings", "Max Ward Radius", 100.0f,
                new ConfigDescription("Maximum radius in meters that any ward can be expanded to.", new AcceptableValueRange<float>(10.0f, 100.0f), new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 10 }), ref MaxWardRadius);

            // Default is 50 metres, with an allowed range of 0–500; at 0 the entry demands no gap
            // at all.
            SyncedConfig("Server Settings", "Ward Separation Distance", 50.0f,
                new ConfigDescription("Minimum distance required between perimeters of wards owned by different players.", new AcceptableValueRange<float>(0.0f, 500.0f), new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 11 }), ref WardSeparationDistance);

            // A default of 1.0 means a piece counts as below the threshold as soon as it takes any
            // damage.
            SyncedConfig("Server Settings", "Default Repair Threshold", 1.0f,
                new ConfigDescription("Default health threshold (1.0 = 100% health) before area repair triggers.", new AcceptableValueRange<float>(0.01f, 1.0f), new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 12 }), ref AutoRepairThresholdDefault);

            // The default delay is 5 seconds, clamped to a range of 1–60.
            SyncedConfig("Server Settings", "Default Auto-Close Delay", 5.0f,
                new ConfigDescription("Default delay in seconds before an open door automatically closes.", new AcceptableValueRange<float>(1.0f, 60.0f), new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 13 }), ref AutoCloseDelayDefault);

            // --- Feature Toggles & Cost Rules ---
            SyncedConfig("Server Settings", "Free Area Repair", true,
                new ConfigDescription("If enabled, automated area repair requires zero resources.", null, new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 14 }), ref FreeAreaRepair);

            // --- Fast Travel Pin Settings ---
            SyncedConfig("Server Settings", "Allow Ore Fast-Travel", false,
                new ConfigDescription("If enabled, ward pin fast-travel permits transporting raw ore and metals.", null, new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 15 }), ref AllowOreFastTravel);

            // The entry is named Combat Lockout but is stored in the FastTravelCombatCooldown
            // field.
            SyncedConfig("Server Settings", "Fast-Travel Combat Lockout", 10.0f,
                new ConfigDescription("Seconds out of combat required before ward fast-travel is permitted.", new AcceptableValueRange<float>(0.0f, 60.0f), new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 16 }), ref FastTravelCombatCooldown);

            // --- Progression System Toggle ---
            SyncedConfig("Progression System", "Enable Runic Attunement Progression", true,
                new ConfigDescription("Enables or disables the Runic Attunement progression system. When disabled, wards have full features unlocked according to server settings.", null, new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 20 }), ref EnableProgressionSystem);

            // The default is Hybrid, which according to its description needs both keystone
            // attunement and the boss key.
            SyncedConfig("Progression System", "Progression Mode", ProgressionMode.Hybrid,
                new ConfigDescription("Mode governing how runes are unlocked (RunicKeystones = physical craftable keystones; WorldBossKeys = defeated boss keys; Hybrid = requires both keystone attunement and defeated boss keys).", null, new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 21 }), ref ActiveProgressionMode);

            // The 15 metres in this description is fixed text; it is separate from the
            // configurable Ward Separation Distance.
            SyncedConfig("Progression System", "Enforce Ward Placement Clearance", true,
                new ConfigDescription("If enabled, prevents placing a new ward within 15 meters of another player's existing ward perimeter.", null, new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 23 }), ref EnforceWardPlacementClearance);

            // This entry is unsynced and filed under Local Config, but its Order of 24 places it
            // among the progression entries.
            UnsyncedConfig("Local Config", "Show Physical Attunement Stones", true,
                new ConfigDescription("If enabled, renders physical glowing pedestal runestones around attuned ward monuments.", null, new ConfigurationManagerAttributes { Order = 24 }), ref ShowPhysicalAttunementStones);

            // This is the last general entry, at Order 25; the rune blocks that follow start at
            // 31, so the two groups never share an Order value.
            SyncedConfig("Progression System", "Keystone Weight", 200.0f,
                new ConfigDescription("Inventory weight in units for Runic Keystones.", new AcceptableValueRange<float>(1.0f, 1000.0f), new ConfigurationManagerAttributes { IsAdminOnly = true, Order = 25 }), ref KeystoneWeight);

            // --- Rune 1: Fehu ---
            RegisterRuneConfig(WardRune.Fehu, "Progression - 1. Fehu", 25.0f, "defeated_eikthyr", "TrophyEikthyr:1,Flint:20,FineWood:40",
                ItemManager.CraftingTable.Workbench, 2, WardFeature.AutoCloseDoors | WardFeature.ProtectTames, 30);

            // --- Rune 2: Uruz ---
            RegisterRuneConfig(WardRune.Uruz, "Progression - 2. Uruz", 40.0f, "defeated_gdking", "TrophyTheElder:1,Bronze:20,SurtlingCore:10",
                ItemManager.CraftingTable.Forge, 1, WardFeature.PortalAccess | WardFeature.ProtectCrops | WardFeature.WeatherRoof | WardFeature.AutoFuel, 40);

            // --- Rune 3: Thurisaz ---
            RegisterRuneConfig(WardRune.Thurisaz, "Progression - 3. Thurisaz", 55.0f, "defeated_bonemass", "TrophyBonemass:1,Iron:20,Guck:10",
                ItemManager.CraftingTable.Forge, 3, WardFeature.VehicleLocking | WardFeature.AreaRepair | WardFeature.PushbackForce | WardFeature.CreatureShock, 50);

            // --- Rune 4: Isa ---
            RegisterRuneConfig(WardRune.Isa, "Progression - 4. Isa", 70.0f, "defeated_dragon", "TrophyDragonQueen:1,Silver:20,FreezeGland:10",
                ItemManager.CraftingTable.Forge, 4, WardFeature.MaxComfort | WardFeature.SnowShield | WardFeature.FoodFreeze, 60);

            // --- Rune 5: Sowilo ---
            RegisterRuneConfig(WardRune.Sowilo, "Progression - 5. Sowilo", 80.0f, "defeated_goblinking", "TrophyGoblinKing:1,BlackMetal:20,Tar:20",
                ItemManager.CraftingTable.Forge, 6, WardFeature.GhostBase | WardFeature.RaidSuppression | WardFeature.SpawnSuppression | WardFeature.PlayerShock, 70);

            // --- Rune 6: Laguz ---
            RegisterRuneConfig(WardRune.Laguz, "Progression - 6. Laguz", 90.0f, "defeated_queen", "TrophySeekerQueen:1,Eitr:20,BlackMarble:20",
                ItemManager.CraftingTable.MageTable, 1, WardFeature.WaterDrain | WardFeature.DeathSkillShield | WardFeature.RegenBoost, 80);

            // --- Rune 7: Dagaz ---
            RegisterRuneConfig(WardRune.Dagaz, "Progression - 7. Dagaz", 100.0f, "defeated_fader", "TrophyFader:1,FlametalNew:20,Blackwood:20",
                ItemManager.CraftingTable.BlackForge, 2, WardFeature.AshShield | WardFeature.LavaShield, 90);

            // --- Rune 8: Hagalaz ---
            RegisterRuneConfig(WardRune.Hagalaz, "Progression - 8. Hagalaz", 120.0f, "defeated_frozenking", "FrozenKingDrop:1,FrostCore:10,Frostwood:20,GoldOre:20",
                ItemManager.CraftingTable.BlackForge, 3, WardFeature.FastTravel | WardFeature.ProtectTerrain | WardFeature.ArcticHearth | WardFeature.PackIceShield, 100);
        }

        /// <summary>
        /// Helper function to configure and register an individual ward rune definition mapping.
        /// </summary>
        private void RegisterRuneConfig(WardRune rune, string section, float defaultMaxRadius, string defaultBossKey, string defaultRecipe, ItemManager.CraftingTable defaultStation, int defaultStationLevel, WardFeature defaultFeatures, int baseOrder)
        {
            // These locals start as null and are filled through ref by the SyncedConfig calls
            // below; they are then moved into the definition.
            ConfigEntry<float>? maxRadiusConfig = null;
            ConfigEntry<string>? bossKeyConfig = null;
            ConfigEntry<string>? recipeConfig = null;
            ConfigEntry<ItemManager.CraftingTable>? stationConfig = null;
            ConfigEntry<int>? stationLevelConfig = null;
            ConfigEntry<WardFeature>? featuresConfig = null;

            // The Order values are baseOrder plus 1 to 6. For example, Fehu's baseOrder of 30
            // gives 31–36, and Hagalaz's 100 gives 101–106. The per-rune radius range is 15–250,
            // which differs from the 10–100 range of the server-wide Max Ward Radius.
            SyncedConfig(section, "Max Ward Radius", defaultMaxRadius,
                new ConfigDescription("Maximum ward radius unlocked by attuning this rune.", new AcceptableValueRange<float>(15f, 250f), new ConfigurationManagerAttributes { IsAdminOnly = true, Order = baseOrder + 1 }), ref maxRadiusConfig);

            // The value is stored as a plain string; this method does not check it against any
            // list of keys.
            SyncedConfig(section, "Required Boss Key", defaultBossKey,
                new ConfigDescription("Global boss key required for this rune in WorldBossKeys or Hybrid mode.", null, new ConfigurationManagerAttributes { IsAdminOnly = true, Order = baseOrder + 2 }), ref bossKeyConfig);

            // The format is comma-separated Name:Amount pairs. For example, Fehu's default
            // "TrophyEikthyr:1,Flint:20,FineWood:40" has three pairs. It is kept as raw text here
            // and is not parsed.
            SyncedConfig(section, "Crafting Recipe", defaultRecipe,
                new ConfigDescription("Item costs to craft this rune keystone in ItemName:Amount format, separated by commas.", null, new ConfigurationManagerAttributes { IsAdminOnly = true, Order = baseOrder + 3 }), ref recipeConfig);

            SyncedConfig(section, "Crafting Station", defaultStation,
                new ConfigDescription("Crafting station required to craft this rune keystone.", null, new ConfigurationManagerAttributes { IsAdminOnly = true, Order = baseOrder + 4 }), ref stationConfig);

            // The station level is clamped to 1–10 by its AcceptableValueRange.
            SyncedConfig(section, "Min Station Level", defaultStationLevel,
                new ConfigDescription("Minimum station level required to craft this rune keystone.", new AcceptableValueRange<int>(1, 10), new ConfigurationManagerAttributes { IsAdminOnly = true, Order = baseOrder + 5 }), ref stationLevelConfig);

            // WardFeature values are combined with bitwise OR, so a single entry holds the whole
            // set of features for this rune.
            SyncedConfig(section, "Unlocked Features", defaultFeatures,
                new ConfigDescription("Ward features unlocked when this rune is attuned.", null, new ConfigurationManagerAttributes { IsAdminOnly = true, Order = baseOrder + 6 }), ref featuresConfig);

            // The definition stores the ConfigEntry objects, not their current values, so readers
            // that go through it see later changes to the settings.
            var def = new RuneConfigDefinition
            {
                Rune = rune,
                SectionName = section,
                MaxRadiusConfig = maxRadiusConfig,
                BossKeyConfig = bossKeyConfig,
                RecipeConfig = recipeConfig,
                StationConfig = stationConfig,
                StationLevelConfig = stationLevelConfig,
                FeaturesConfig = featuresConfig
            };

            // This fills ParsedFeatures right away, so the list is ready before any setting
            // changes.
            ParseFeatures(def);
            // The lambda captures this specific def, so a change to one rune's features rebuilds
            // only that rune's list.
            featuresConfig.SettingChanged += (sender, args) => ParseFeatures(def);

            // Assigning through the indexer replaces any earlier entry for the rune, so running
            // registration again leaves exactly one definition per rune.
            RuneConfigurations[rune] = def;
        }

        /// <summary>
        /// Expands the configured feature flags into the list of individual unlocked features.
        /// </summary>
        public static void ParseFeatures(RuneConfigDefinition def)
        {
            // Returns without doing anything if there is no definition or no features entry;
            // ParsedFeatures is left unchanged in that case.
            if (def is null || def.FeaturesConfig is null) return;
            // The list is cleared first so that parsing again after a SettingChanged event does
            // not add duplicates.
            def.ParsedFeatures.Clear();
            // The value is read once, so a single snapshot of the flags is used for the whole
            // loop.
            var enabledFeatures = def.FeaturesConfig.Value;

            // Enum.GetValues returns every named member, including a zero member or any combined
            // members if the enum defines them.
            foreach (WardFeature f in Enum.GetValues(typeof(WardFeature)))
            {
                // Zero is skipped because (x & 0) == 0 for every x, so it would always match. A
                // multi-bit member passes only if all of its bits are set. For example, Fehu's
                // AutoCloseDoors | ProtectTames adds both members and nothing else, provided they
                // are distinct single bits.
                if (f != 0 && (enabledFeatures & f) == f)
                {
                    // Members are added in the order that Enum.GetValues returns them, not in the
                    // order they were written in the configuration.
                    def.ParsedFeatures.Add(f);
                }
            }
        }
    }
}
