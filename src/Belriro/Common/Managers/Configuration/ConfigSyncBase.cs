using System;
using BepInEx.Configuration;
using Belriro.Common.Abstractions;

namespace Belriro.Common.Managers.Configuration;

/// <summary>
/// Binds a plugin's settings in its own config file. Synced entries are admin-only, so the server's
/// values rule on its clients; unsynced entries stay each player's own.
/// </summary>
public abstract class ConfigSyncBase
{
    /// <summary>
    /// Local setting: whether the registered splash shows at the main menu when the game starts.
    /// </summary>
    public static ConfigEntry<bool>? ShowSplashOnStartup;

    /// <summary>
    /// The plugin's config file; null when the plugin has no instance yet.
    /// </summary>
    protected readonly ConfigFile? _config;
    private readonly bool _enableLockedConfigs;

    /// <summary>
    /// With locked configs enabled, every synced entry is made admin-only here.
    /// </summary>
    protected ConfigSyncBase(IPluginInfo mod, bool enableLockedConfigs)
    {
        _config = mod.Instance?.Config;
        _enableLockedConfigs = enableLockedConfigs;
        if (_config is null)
            return;

        UnsyncedConfig("Local Config", "Show Splash On Startup", true,
            new ConfigDescription("If enabled, shows the mod's splash at the main menu when the game starts."), ref ShowSplashOnStartup);
    }

    /// <summary>
    /// Binds every setting of the plugin; the subclass calls it once its own state is ready.
    /// </summary>
    public abstract void InitializeConfigurationSettings();

    /// <summary>
    /// Binds an admin-only entry: the server's value rules on its clients. With locked configs
    /// enabled, the entry is made admin-only here.
    /// </summary>
    protected void SyncedConfig<T>(string section, string key, T defaultValue, ConfigDescription description, ref ConfigEntry<T>? entry)
    {
        if (_enableLockedConfigs && Array.Find(description.Tags, tag => tag is ConfigurationManagerAttributes) is ConfigurationManagerAttributes attributes)
            attributes.IsAdminOnly = true;

        entry = _config!.Bind(section, key, defaultValue, description);
    }

    /// <summary>
    /// Binds a local entry that each player sets for themselves.
    /// </summary>
    protected void UnsyncedConfig<T>(string section, string key, T defaultValue, ConfigDescription description, ref ConfigEntry<T>? entry)
    {
        entry = _config!.Bind(section, key, defaultValue, description);
    }
}
