/*
 * Serves as the BepInEx plugin entry point. On Awake it sets up logging, the shared managers, ward
 * roles, configuration and keystone items, then applies Harmony patches and registers a splash
 * screen. Module initialization starts when the localizer's waiter or this plugin's Waiter raises
 * StatusChanged, or directly on a headless server. InitializeModule runs its body once, guarded by
 * the static ValheimAwake flag, and signals configuration completion.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using JetBrains.Annotations;
using Belriro.Common.Abstractions;
using Belriro.Common.Managers;
using Belriro.Common.Managers.Configuration;
using Belriro.Common.Managers.Splash;
using Belriro.Common.Tools;
using WardMeBruh.Configuration;
using WardMeBruh.Logging;

namespace WardMeBruh;

[BepInPlugin(_pluginId, _displayName, _version)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.ValheimModding.YamlDotNetDetector", BepInDependency.DependencyFlags.SoftDependency)]
[BepInIncompatibility("examplemodder.WardIsLove")]
[BepInIncompatibility("samplemodder.ProtectiveWards")]
public class WardMeBruh : BaseUnityPlugin, IPluginInfo
{
    private const string _pluginId = "belriro.mods.wardmebruh";
    private const string _displayName = "WardMeBruh";
    private const string _version = "1.0.0";
    public const int NexusId = 4434;

    public static bool ValheimAwake;
    private static WardMeBruh _instance = null!;
    private static ConfigSyncBase _config = null!;
    private static ILogIt _log = null!;
    private Harmony _harmony = null!;

    public static ILogIt Log => _log;

    [UsedImplicitly]
    private void Awake()
    {
        _instance = this;
        Waiter = new Waiting();
        var localization = Jotunn.Managers.LocalizationManager.Instance.GetLocalization();
        LogManager.Init(PluginId, out var baseLog);
        // Every later use of Log goes through this deduplicating wrapper around the base logger.
        _log = new DeduplicatingLog(baseLog);
        Initializer.LoadManagers(localization);
        Services.WardRoleManager.Initialize();
        _config = new ConfigRegistry(_instance);

        Items.KeystoneItemFactory.Initialize();

        // Both waiters feed the same handler, so whichever fires first completes initialization
        // and later events return early.
        Belriro.Common.Managers.LocalizationManager.Localizer.Waiter.StatusChanged += InitializeModule;
        Waiter.StatusChanged += InitializeModule;

        _harmony = new Harmony(Info.Metadata.GUID);
        // Patches every Harmony-annotated type in this assembly under the plugin's GUID.
        _harmony.PatchAll(Assembly.GetExecutingAssembly());

        APIManager.Patcher.Patch(new[] { "WardMeBruh.API" });

        ModSplashManager.Register(new ModSplashDossier(_instance)
        {
            Tagline = "A quality-of-life mod for ward interaction and protection in Valheim.",
            ShowOnStartup = ConfigSyncBase.ShowSplashOnStartup
        });

        // when running headless we need to ensure that we load our piece infos
        if (GUIManager.IsHeadless())
            InitializeModule(this, EventArgs.Empty);
    }


    private void OnDestroy()
    {
        // Only the instance reference is cleared; ValheimAwake, Waiter, _config and _log keep
        // their static values.
        _instance = null!;
    }

    public string PluginId => _pluginId;
    public string DisplayName => _displayName;
    public string Version => _version;
    public BaseUnityPlugin Instance => _instance;

    public static Waiting Waiter = null!;

    public class Waiting
    {
        public event EventHandler StatusChanged = null!;

        /// <summary>
        /// A false flag is ignored, so subscribers are notified only on a true value.
        /// </summary>
        public void ValheimIsAwake(bool awakeFlag)
        {
            if (awakeFlag)
                StatusChanged?.Invoke(this, EventArgs.Empty);
        }

    }

    public void InitializeModule(object sender, EventArgs args)
    {
        if (ValheimAwake) return;
        // ValheimAwake is set only after this call returns, so if it throws, the flag stays false
        // and a later event retries.
        ConfigRegistry.Waiter.ConfigurationComplete(true);
        ValheimAwake = true;
    }
}
