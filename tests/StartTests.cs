/*
 * Checks the plugin's start-up from end to end. It covers the Harmony patches and the log that
 * Awake sets up, every setting written to the BepInEx config file with its section and admin-only
 * tag, file edits reaching entries after clamping, English text for every $wmb_ token, a single
 * module initialization, the splash on clients only, and another mod's compile-time copy of the
 * API being answered by the plugin. StartWorldTests runs inside a WorldTest world and checks
 * keystone items, their recipes, the territory effect and cache clearing. The static helpers
 * (Field, Unregister, Entries, Setting, Reset) are shared with other test classes. Every test puts
 * back what it changed, because the config and the registries belong to the whole process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Belriro.Common.Managers.Configuration;
using Belriro.Common.Managers.Splash;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WardMeBruh.API;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Services;
using Xunit;
using Plugin = global::WardMeBruh.WardMeBruh;

namespace WardMeBruh.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Reading Boot.Plugin before each test means every test runs after whatever that property
        /// does on its first access. The value itself is discarded.
        /// </summary>
        public StartTests() => _ = Boot.Plugin;

        [Fact]
        public void PluginAwakeAppliesEveryPatch()
        {
            var plugin = Boot.Plugin;
            Assert.Empty(Boot.Exceptions);
            // At least one method that Harmony patched must list the plugin's id among its owners.
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(plugin.PluginId));
            // Its log: the plugin's own BepInEx source, a debug line repeated within 50 ms collapsed.
            System.Threading.Thread.Sleep(60);
            // The first of these two identical lines is logged with the plugin id as its source.
            // The second falls inside the collapse window, so exactly one matching line reaches
            // Boot.Log.
            Plugin.Log.Debug("start check");
            Plugin.Log.Debug("start check");
            Assert.Single(Boot.Log, l => l == "[Debug  :belriro.mods.wardmebruh] start check");
            // The built-in core building permission must already be in the API's catalogue once
            // start-up is done.
            Assert.Contains(WardPermissionIds.CoreBuilding, WardMeBruhAPI.GetAllPermissionIds());
        }

        [Fact]
        public void SettingsAreBoundInThePluginsConfigFile()
        {
            var config = Boot.Plugin.Config;
            // The file is named after the plugin id and lives under BepInEx's config path.
            Assert.Equal(Path.Combine(BepInEx.Paths.ConfigPath, "belriro.mods.wardmebruh.cfg"), config.ConfigFilePath);
            var text = File.ReadAllText(config.ConfigFilePath);
            // Compares one entry's whole written block verbatim (description, type, default, range
            // and key line), looking only inside the Server Settings section.
            Assert.Contains("## Maximum radius in meters that any ward can be expanded to.\n# Setting type: Single\n# Default value: 100\n" +
                "# Acceptable value range: From 10 to 100\nMax Ward Radius = 100\n", Section(text, "Server Settings"));
            var entries = Entries().ToList();
            // The count is 16 registry entries plus six for each of the eight runes, which makes
            // 64. Distinct also catches two fields that share one entry.
            Assert.Equal(16 + 8 * 6, entries.Distinct().Count());
            foreach (var entry in entries)
            {
                Assert.Same(config, entry.ConfigFile);
                // Each entry's description and its "key = serialized value" line must appear in
                // the entry's own section, as Section cuts it out, and not just somewhere in the
                // file.
                Assert.Contains($"## {entry.Description.Description}\n", Section(text, entry.Definition.Section));
                Assert.Contains($"\n{entry.Definition.Key} = {entry.GetSerializedValue()}\n", Section(text, entry.Definition.Section));
                // Synced (every section but the local one) means admin-only: the server's value rules.
                bool adminOnly = entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true);
                Assert.Equal(entry.Definition.Section != "Local Config", adminOnly);
            }
            // The rune keys must be exactly the enum values 0 through 7, each with its own
            // configuration.
            Assert.Equal(Enumerable.Range(0, 8).Select(i => (WardRune)i), ConfigRegistry.RuneConfigurations.Keys.OrderBy(r => r));
            Assert.Equal("Progression - 4. Isa", ConfigRegistry.RuneConfigurations[WardRune.Isa].SectionName);
        }

        [Fact]
        public void AConfigFileEditReachesItsEntryClampedAndFeaturesReparse()
        {
            var config = Boot.Plugin.Config;
            var weight = Setting<float>("Keystone Weight");
            int changed = 0;
            weight.SettingChanged += (s, e) => changed++;
            // Editing the file text and calling Reload acts like a hand edit. The value 5000 is
            // above the entry's range, so it reads back as the top value 1000, and SettingChanged
            // fires exactly once.
            File.WriteAllText(config.ConfigFilePath, File.ReadAllText(config.ConfigFilePath).Replace("Keystone Weight = 200\n", "Keystone Weight = 5000\n"));
            config.Reload();
            Assert.Equal(1000f, weight.Value);
            Assert.Equal(1, changed);
            // A value set in code is clamped as well: 0.5 becomes the bottom of the range, 1.
            weight.Value = 0.5f;
            Assert.Equal(1f, weight.Value);

            var fehu = ConfigRegistry.RuneConfigurations[WardRune.Fehu];
            // Fehu's default feature flags parse to AutoCloseDoors and ProtectTames.
            // ParsedFeatures follows FeaturesConfig as soon as it is set.
            Assert.Equal(new[] { WardFeature.AutoCloseDoors, WardFeature.ProtectTames }, fehu.ParsedFeatures.OrderBy(f => f));
            fehu.FeaturesConfig.Value = WardFeature.AutoFuel | WardFeature.FastTravel;
            Assert.Equal(new[] { WardFeature.AutoFuel, WardFeature.FastTravel }, fehu.ParsedFeatures.OrderBy(f => f));
            Reset(weight, fehu.FeaturesConfig);
            // After the reset the file again holds the default weight, so the hand edit does not
            // carry over into other tests.
            Assert.Contains("\nKeystone Weight = 200\n", File.ReadAllText(config.ConfigFilePath));
        }

        [Fact]
        public void EveryTokenThePluginUsesShowsInEnglish()
        {
            // The token must resolve to English text, not come back as the token itself.
            Assert.Equal("Owner", Localization.instance.Localize("$wmb_role_owner"));
            // Every $wmb_ token written in the plugin's code (its string literals).
            using var pe = new PEReader(File.OpenRead(typeof(Plugin).Assembly.Location));
            var metadata = pe.GetMetadataReader();
            var tokens = new HashSet<string>();
            // Walks the heap from handle 0 until GetNextHandle returns a nil handle. One literal
            // may hold several tokens, and the regex collects them all.
            for (var h = metadata.GetNextHandle(MetadataTokens.UserStringHandle(0)); !h.IsNil; h = metadata.GetNextHandle(h))
                tokens.UnionWith(Regex.Matches(metadata.GetUserString(h), @"\$wmb_\w+").Select(m => m.Value));
            // Requiring more than 200 tokens guards against a scan that finds nothing, which would
            // make the next check pass with nothing checked.
            Assert.True(tokens.Count > 200);
            // Localize returns a token unchanged when it has no translation, so any token equal to
            // its own result has no English text.
            Assert.DoesNotContain(tokens, t => Localization.instance.Localize(t) == t);
        }

        [Fact]
        public void ModuleInitializesOnceAtTheMainMenu()
        {
            Assert.True(Plugin.ValheimAwake);
            int raised = 0;
            EventHandler count = (s, e) => raised++;
            // After ValheimAwake is cleared, two round trips through a world must raise
            // StatusChanged exactly once and must set ValheimAwake again. Initialization happens
            // at the first main menu only.
            ConfigRegistry.Waiter.StatusChanged += count;
            Plugin.ValheimAwake = false; // as before the game's first main menu
            ToWorldAndBack();
            ToWorldAndBack();
            ConfigRegistry.Waiter.StatusChanged -= count;
            Assert.Equal(1, raised);
            Assert.True(Plugin.ValheimAwake);
        }

        [Fact]
        public void SplashShowsAtTheMainMenuOnAClientOnly()
        {
            // The splash that appeared at boot is seen through its log line, which names the mod
            // and its version.
            Assert.Contains(Boot.Log, l => l.EndsWith("] Showing the splash of WardMeBruh 1.0.0"));
            // Closing any open splash first means each null check below reflects only the
            // GameStart just before it.
            CloseSplashes();
            // Three cases follow. Batch mode with the setting on shows nothing. A client with the
            // setting off shows nothing. Only a client with the setting on shows the splash.
            GameStart(dedicated: true, show: true);
            Assert.Null(Splash());
            GameStart(dedicated: false, show: false);
            Assert.Null(Splash());
            GameStart(dedicated: false, show: true);
            var texts = Splash().GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToList();
            Assert.Contains("WardMeBruh 1.0.0", texts);
            Assert.Contains("A quality-of-life mod for ward interaction and protection in Valheim.", texts);
            CloseSplashes();
            Assert.Null(Splash());
        }

        [Fact]
        public void AnotherModsCopyOfTheApiAnswersThroughThePlugin()
        {
            // The copy's own IsLoaded body returns false, so a true here can only come from the
            // plugin answering for it.
            var copy = LoadApiCopy();
            var api = copy.GetType("WardMeBruh.API.WardMeBruhAPI");
            var role = copy.GetType("WardMeBruh.Models.WardRole");
            try
            {
                Assert.True((bool)api.GetMethod("IsLoaded").Invoke(null, null));
                // The arguments are the id, a name, the category "upkeep", a description, the
                // value 2 of the copy's own enum, and 5. The next asserts show the value 2
                // arriving as WardRole.Manager and "upkeep" as Upkeep.
                api.GetMethod("RegisterRoleFeature").Invoke(null, new object[] { "othermod.forge", "Forge", "upkeep", "Use the forge", Enum.ToObject(role, 2), 5 });
                Assert.Contains("othermod.forge", (IEnumerable<string>)api.GetMethod("GetAllPermissionIds").Invoke(null, null));
                var feature = WardRoleManager.GetAllPermissions().Single(p => p.Id == "othermod.forge");
                Assert.Equal((WardRole.Manager, WardCapabilityCategory.Upkeep), (feature.DefaultRole, feature.Category));
                // The permission id is passed with spaces around it. The assert below shows that
                // the template still holds "othermod.forge", so the id is trimmed.
                api.GetMethod("RegisterRoleTemplate").Invoke(null, new object[] { "Blacksmith", 2, "#ff8800", new[] { " othermod.forge " } });
                var template = WardRoleManager.CreateDefaultRoleDefinitions().Single(r => r.Name == "Blacksmith");
                Assert.True(template.HasExplicitPermission("othermod.forge"));
            }
            finally { Unregister("Blacksmith", "othermod.forge"); }
        }

        /// <summary>
        /// Reads a private static field by name. If the name does not exist, GetField returns null
        /// and the call throws, so a renamed field makes the test fail at once.
        /// </summary>
        internal static T Field<T>(Type type, string name) => (T)type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        /// <summary>Takes what a test registered out of the plugin's registries again: the catalogue
        /// is process-wide, and the other tests see the built-in ranks and permissions only.</summary>
        internal static void Unregister(string template, string permission)
        {
            // All three stores are cleaned, so the permission leaves both the lookup dictionary
            // and the ordered id list, and the template leaves the template list.
            Field<List<WardRoleDefinition>>(typeof(WardRoleManager), "_registeredRoleTemplates").RemoveAll(r => r.Name == template);
            Field<IDictionary>(typeof(WardRoleManager), "_registeredPermissions").Remove(permission);
            Field<List<string>>(typeof(WardRoleManager), "_orderedPermissionIds").Remove(permission);
        }

        /// <summary>Every setting of the plugin: the registry's entries and the eight runes' six each.</summary>
        internal static IEnumerable<ConfigEntryBase> Entries() =>
            typeof(ConfigRegistry).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy)
                .Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType)).Select(f => (ConfigEntryBase)f.GetValue(null))
                .Concat(ConfigRegistry.RuneConfigurations.Values.SelectMany(d => new ConfigEntryBase[]
                    { d.MaxRadiusConfig, d.BossKeyConfig, d.RecipeConfig, d.StationConfig, d.StationLevelConfig, d.FeaturesConfig }));

        /// <summary>
        /// First throws when no entry with that key has exactly this value type, so the type
        /// argument must match the entry: float for Keystone Weight.
        /// </summary>
        internal static ConfigEntry<T> Setting<T>(string key) => Entries().OfType<ConfigEntry<T>>().First(e => e.Definition.Key == key);

        internal static void Reset(params ConfigEntryBase[] entries)
        {
            // Assigning BoxedValue raises SettingChanged like any other set. Whatever follows an
            // entry, such as a keystone recipe, therefore follows the reset too.
            foreach (var entry in entries) entry.BoxedValue = entry.DefaultValue;
        }

        private static string Section(string text, string name)
        {
            // Needs a header line "[name]" ending in "\n". If it is missing, the assert fails with
            // the section name as its message.
            int start = text.IndexOf($"[{name}]\n", StringComparison.Ordinal);
            Assert.True(start >= 0, name);
            // The section runs up to the next line that begins with "[". Adding 1 keeps the
            // newline before that header, so a key line at the end of the section still matches a
            // "\n...\n" pattern. The last section takes the rest of the text.
            int end = text.IndexOf("\n[", start + 1, StringComparison.Ordinal);
            return end < 0 ? text.Substring(start) : text.Substring(start, end - start + 1);
        }

        private static void ToWorldAndBack()
        {
            // One visit to a world and back to the main menu, using the same world name and player
            // id every time.
            HostBoot.StartWorld("Readiness", "Tester", 1001);
            HostBoot.LeaveWorld();
        }

        /// <summary>
        /// Null when Jotunn's front canvas is missing or has no child named "ModSplash".
        /// </summary>
        private static GameObject Splash() => GUIManager.CustomGUIFront?.transform.Find("ModSplash")?.gameObject;

        /// <summary>The player closes every splash showing with its OK button.</summary>
        private static void CloseSplashes()
        {
            // Clicks OK, then runs a frame so the close takes effect before the next lookup. The
            // loop ends once no splash is found, which also clears splashes stacked on top of each
            // other.
            for (GameObject splash; (splash = Splash()) != null; StandInEngine.RunFrame())
                splash.GetComponentInChildren<Button>().onClick.Invoke();
        }

        /// <summary>The game starts again at the main menu, with the runner the plugin's start adds.</summary>
        private static void GameStart(bool dedicated, bool show)
        {
            // Batch mode stands for a dedicated server. It is turned off again below whatever the
            // runner did.
            Application.isBatchMode = dedicated;
            ConfigSyncBase.ShowSplashOnStartup.Value = show;
            // Finds the runner type by name in the common library's assembly and gives it one
            // second of frames to act. It is destroyed afterwards so it cannot show a splash in
            // later tests.
            var runner = Boot.Plugin.gameObject.AddComponent(typeof(ModSplashManager).Assembly.GetType("Belriro.Common.Managers.Splash.SplashStartupRunner"));
            StandInEngine.RunSeconds(1f);
            UnityEngine.Object.Destroy(runner);
            Application.isBatchMode = false;
            Reset(ConfigSyncBase.ShowSplashOnStartup);
        }

        /// <summary>Another mod's own copy of the plugin's API, as it would ship one to compile
        /// against: the same type names, with bodies that answer nothing (false, null).</summary>
        private static Assembly LoadApiCopy()
        {
            // Builds the assembly in memory against the core library. It is saved to bytes and
            // loaded back below like any assembly file.
            var builder = new PersistedAssemblyBuilder(new AssemblyName("OtherMod"), typeof(object).Assembly);
            var module = builder.DefineDynamicModule("OtherMod");
            // The enum has only its int underlying type and no members, yet Enum.ToObject can
            // still make the value 2 of it.
            var role = module.DefineEnum("WardMeBruh.Models.WardRole", TypeAttributes.Public, typeof(int));
            role.CreateType();
            var api = module.DefineType("WardMeBruh.API.WardMeBruhAPI", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            // The emitted body loads 0 (false) for a bool result and null for any other result
            // type, and loads nothing for void. The copy therefore never answers anything by
            // itself.
            void Method(string name, Type result, params Type[] parameters)
            {
                var il = api.DefineMethod(name, MethodAttributes.Public | MethodAttributes.Static, result, parameters).GetILGenerator();
                if (result != typeof(void)) il.Emit(result == typeof(bool) ? OpCodes.Ldc_I4_0 : OpCodes.Ldnull);
                il.Emit(OpCodes.Ret);
            }
            Method("IsLoaded", typeof(bool));
            Method("GetAllPermissionIds", typeof(IEnumerable<string>));
            // These parameter types must match the argument arrays the test passes to Invoke, or
            // the calls fail on their count or types.
            Method("RegisterRoleFeature", typeof(void), typeof(string), typeof(string), typeof(string), typeof(string), role, typeof(int));
            Method("RegisterRoleTemplate", typeof(void), typeof(string), typeof(int), typeof(string), typeof(IEnumerable<string>));
            api.CreateType();
            using var image = new MemoryStream();
            builder.Save(image);
            return Assembly.Load(image.ToArray());
        }
    }

    public class StartWorldTests : WorldTest
    {
        /// <summary>
        /// The prefab name is "WMB_Keystone_" plus the rune name. If the prefab is absent,
        /// GetComponent throws.
        /// </summary>
        private static ItemDrop Keystone(string rune) => ObjectDB.instance.GetItemPrefab("WMB_Keystone_" + rune).GetComponent<ItemDrop>();
        /// <summary>
        /// Single also fails when the keystone has been given two recipes, so it catches a double
        /// registration.
        /// </summary>
        private static Recipe RecipeOf(ItemDrop item) => ObjectDB.instance.m_recipes.Single(r => r.m_item == item);
        /// <summary>
        /// Formats each resource as "name:amount" in recipe order, for example
        /// "TrophyEikthyr:1,Flint:20,FineWood:40".
        /// </summary>
        private static string Costs(Recipe recipe) => string.Join(",", recipe.m_resources.Select(r => $"{r.m_resItem.name}:{r.m_amount}"));

        [Fact]
        public void KeystonesAreCraftableFromTheRuneSettings()
        {
            // Count's predicate relies on UnityEngine.Object's conversion to bool, so it counts
            // only runes whose prefab exists and has not been destroyed.
            Assert.Equal(8, ConfigRegistry.RuneConfigurations.Keys.Count(r => ObjectDB.instance.GetItemPrefab(WardProgressionService.GetRunePrefabName(r))));
            var fehu = Keystone("Fehu");
            var recipe = RecipeOf(fehu);
            // Fehu's default recipe is built at a workbench of level 2 and is enabled.
            Assert.Equal(("TrophyEikthyr:1,Flint:20,FineWood:40", "piece_workbench", 2, true), (Costs(recipe), recipe.m_craftingStation?.name, recipe.m_minStationLevel, recipe.m_enabled));
            Assert.Equal(200f, fehu.m_itemData.m_shared.m_weight);
            // A Thunderstone clone with its own item data: the Thunderstone itself keeps its own.
            var thunderstone = ObjectDB.instance.GetItemPrefab("Thunderstone").GetComponent<ItemDrop>().m_itemData.m_shared;
            // The stack size compared here is the Thunderstone's, still 50, while a keystone
            // stacks to 1. Changing the clone did not write through to shared data.
            Assert.Equal((thunderstone.m_itemType, 50), (fehu.m_itemData.m_shared.m_itemType, thunderstone.m_maxStackSize));

            var def = ConfigRegistry.RuneConfigurations[WardRune.Fehu];
            var weight = StartTests.Setting<float>("Keystone Weight");
            var mode = StartTests.Setting<ProgressionMode>("Progression Mode");
            // The recipe object fetched earlier is checked again after these sets, so the settings
            // update the existing recipe and item data in place rather than replacing them.
            def.RecipeConfig.Value = "Wood:3";
            def.StationConfig.Value = global::ItemManager.CraftingTable.Forge;
            def.StationLevelConfig.Value = 4;
            weight.Value = 50f;
            Assert.Equal(("Wood:3", "forge", 4, true), (Costs(recipe), recipe.m_craftingStation?.name, recipe.m_minStationLevel, recipe.m_enabled));
            Assert.Equal(50f, fehu.m_itemData.m_shared.m_weight);
            // In WorldBossKeys mode the keystone can no longer be crafted.
            mode.Value = ProgressionMode.WorldBossKeys;
            Assert.False(recipe.m_enabled);
            StartTests.Reset(def.RecipeConfig, def.StationConfig, def.StationLevelConfig, weight, mode);
            Assert.Equal(("TrophyEikthyr:1,Flint:20,FineWood:40", 2, true), (Costs(recipe), recipe.m_minStationLevel, recipe.m_enabled));
        }

        [Fact]
        public void KeystonesRegisterOnceAcrossMainMenus()
        {
            // Leaves WorldTest's world and enters another, which passes through the main menu
            // again. The keystones must not be registered a second time.
            HostBoot.LeaveWorld();
            HostBoot.StartWorld("NextWorld", "Tester", 1001);
            HostBoot.SpawnLocalPlayer(Vector3.zero);
            Assert.DoesNotContain(Boot.Log, l => l.Contains("WMB_Keystone_Fehu already exists"));
            var def = ConfigRegistry.RuneConfigurations[WardRune.Fehu];
            def.RecipeConfig.Value = "Wood:3";
            // Through RecipeOf's Single, this also proves the keystone still has one recipe after
            // the second start, and that the recipe still follows its setting.
            Assert.Equal("Wood:3", Costs(RecipeOf(Keystone("Fehu"))));
            StartTests.Reset(def.RecipeConfig);
        }

        [Fact]
        public void ObjectDBHoldsTheTerritoryEffectOnceAndTheKeystoneRules()
        {
            Assert.Single(ObjectDB.instance.m_StatusEffects, s => s is SE_WardTerritory);
            var isa = Keystone("Isa").m_itemData.m_shared;
            // Isa's keystone stacks to 1, weighs the default Keystone Weight of 200, cannot be
            // teleported, and has one icon named after its rune.
            Assert.Equal((1, 200f, false), (isa.m_maxStackSize, isa.m_weight, isa.m_teleportable));
            Assert.Equal("Icon_Keystone_Isa", isa.m_icons.Single().name);
        }

        [Fact]
        public void LeavingAWorldClearsItsCaches()
        {
            var progression = StartTests.Setting<bool>("Enable Runic Attunement Progression");
            progression.Value = false;
            var ward = PlaceWard(new Vector3(3, 0, 0));
            // Setting WaterDrain on the ward's ZDO makes HasAnyActiveWaterDrain true. That state
            // must not survive into the next world.
            ward.m_nview.GetZDO().Set(WardZdoKeys.WaterDrain, true);
            Assert.True(WardQueryService.HasAnyActiveWaterDrain());
            // A ward far out of the player's area: its ZDO is known, it has no instance to unregister.
            var far = ZDOMan.instance.CreateNewZDO(new Vector3(5000, 0, 0), "guard_stone".GetStableHashCode());
            // These two calls fill WardRoleManager's definition cache and WardComfortService's
            // cache. Both private dictionaries must be empty after the world change.
            WardRoleManager.GetRoleDefinitions(far);
            WardComfortService.GetWardComfort(ward);

            HostBoot.LeaveWorld();
            HostBoot.StartWorld("NextWorld", "Tester", 1001);
            HostBoot.SpawnLocalPlayer(Vector3.zero);
            Assert.False(WardQueryService.HasAnyActiveWaterDrain());
            Assert.Empty(StartTests.Field<IDictionary>(typeof(WardRoleManager), "_cachedDefinitions"));
            Assert.Empty(StartTests.Field<IDictionary>(typeof(WardComfortService), "_cache"));
            StartTests.Reset(progression);
        }
    }
}
