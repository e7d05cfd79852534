/*
 * Harmony hooks tie the mod's startup and teardown to the game's lifecycle. A prefix on
 * FejdStartup.Awake tells the waiter that Valheim is awake. After Game.Start, the per-world player
 * registry is loaded, network routes are registered, service singletons are created, and the UI is
 * prewarmed when the game is not headless. Clients that are not the server then request a registry
 * sync. After Game.OnDestroy, role, comfort and feature caches are cleared so the next world
 * starts fresh.
 */
using WardMeBruh.UI;
using UnityEngine;
using HarmonyLib;
using WardMeBruh.Services;
using WardMeBruh.Configuration;

namespace WardMeBruh.Patches
{
    /// <summary>
    /// Harmony patches attached to FejdStartup class.
    /// </summary>
    internal class FejdStartupPatches
    {
        /// <summary>
        /// The ordering attributes make this prefix run after the listed localization-manager
        /// patches and before the listed item-manager patches on the same Awake method.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), "Awake")]
        [HarmonyBefore("belriro.common.ItemManager", "org.bepinex.helpers.ItemManager")]
        [HarmonyAfter("belriro.common.LocalizationManager", "org.bepinex.helpers.LocalizationManager")]
        internal static class FejdStartupAwakePatch
        {
            private static void Prefix()
            {
                WardMeBruh.Waiter.ValheimIsAwake(true);
            }
        }
    }
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class GameStartPatch
    {
        private static void Postfix()
        {
            // The registry is keyed by world name. It falls back to "default" when ZNet is absent
            // or reports an empty name.
            global::WardMeBruh.Services.PlayerRegistryService.LoadWorld(
                (ZNet.instance != null && !string.IsNullOrEmpty(ZNet.instance.GetWorldName())) 
                    ? ZNet.instance.GetWorldName() 
                    : "default");

            // Register RPC routes as early as possible.
            global::WardMeBruh.Networking.WardNetworkRouter.Register();

            // Eagerly initialize the service singletons
            _ = AreaRepairService.Instance;
            _ = AutoFuelService.Instance;
            _ = AutoDoorService.Instance;
            _ = WardRepulsionService.Instance;

            // Fonts and windows are only built when a GUI exists, because a headless server has
            // nothing to draw.
            if (!Jotunn.Managers.GUIManager.IsHeadless())
            {
                // Prewarm the custom fonts
                global::WardMeBruh.UI.UIFonts.GetPrimaryFont();

                // Pre-instantiate the main UI window and rename dialog to avoid
                // stutter when they are first opened.
                _ = WardMainWindow.Instance;
                _ = EntityRenameDialog.Instance;
            }

            // A sync is requested only when ZNet exists and this peer is not the server, so host
            // and single-player sessions skip it.
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                global::WardMeBruh.Networking.WardNetworkRouter.RequestRegistrySync();
            }
        }
    }

    [HarmonyPatch(typeof(Game), "OnDestroy")]
    internal static class GameOnDestroyPatch
    {
        private static void Postfix()
        {
            WardRoleManager.ClearCaches();
            WardComfortService.ClearCache();
            WardQueryService.InvalidateFeatureCaches();
        }
    }
}
