using BepInEx.Configuration;
using Belriro.Common.Abstractions;

namespace Belriro.Common.Managers.Splash;

/// <summary>
/// What a mod's splash shows: the plugin's name and version, and its tagline. ShowOnStartup is the
/// setting that decides whether the splash shows at the main menu when the game starts.
/// </summary>
public class ModSplashDossier
{
    public ModSplashDossier(IPluginInfo plugin)
    {
        Plugin = plugin;
    }

    public IPluginInfo Plugin { get; }
    public string Tagline { get; set; } = string.Empty;
    public ConfigEntry<bool>? ShowOnStartup { get; set; }
}
