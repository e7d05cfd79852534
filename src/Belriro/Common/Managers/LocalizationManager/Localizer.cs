using System;
using HarmonyLib;

namespace Belriro.Common.Managers.LocalizationManager;

/// <summary>
/// Reports the plugin's translations ready at the game's main menu. Its patch on FejdStartup.Awake
/// runs under its own Harmony id, so other patches can order themselves after it.
/// </summary>
public static class Localizer
{
    public const string HarmonyId = "belriro.common.LocalizationManager";

    /// <summary>
    /// Raises StatusChanged at each main menu, once the translations are in the game's localization.
    /// </summary>
    public static readonly Waiting Waiter = new Waiting();

    private static Harmony? _harmony;

    /// <summary>
    /// Patches FejdStartup.Awake once; the translations were handed to Jotunn before this.
    /// </summary>
    internal static void Init()
    {
        if (_harmony != null)
            return;

        _harmony = new Harmony(HarmonyId);
        _harmony.Patch(AccessTools.Method(typeof(FejdStartup), "Awake"), prefix: new HarmonyMethod(typeof(Localizer), nameof(FejdStartupAwakePrefix)));
    }

    private static void FejdStartupAwakePrefix()
    {
        Waiter.TranslationsLoaded();
    }

    public class Waiting
    {
        public event EventHandler? StatusChanged;

        internal void TranslationsLoaded()
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
