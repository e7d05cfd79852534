using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using WardMeBruh.UI;

namespace WardMeBruh.Patches
{
    /// <summary>
    /// Prevents Valheim's native pause menu (Menu.Update) from overriding Escape handling,
    /// clearing pause states, or unlocking the cursor when our custom Ward Hub or rename dialog is open.
    /// </summary>
    [HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
    internal static class Patch_Menu
    {
        /// <summary>
        /// Bypasses Valheim's base pause menu if the native menu is not explicitly opened,
        /// AND yields Escape handling to WardMainWindow or EntityRenameDialog if open.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(Menu __instance)
        {
            if (__instance == null)
            {
                return true;
            }

            // If native menu is currently open, let base run so it can handle its internal close state properly
            if (__instance.m_root != null && __instance.m_root.gameObject.activeSelf)
            {
                // The native menu owns Escape while it is visible; skipping its Update would leave
                // it unable to close.
                return true;
            }

            if (WardMainWindow.Instance != null && WardMainWindow.Instance.IsOpen)
            {
                // Keyboard Escape is checked through three input paths plus two gamepad buttons so
                // any one of them closes the hub.
                if (Input.GetKeyDown(KeyCode.Escape) ||
                    ZInput.GetKeyDown(KeyCode.Escape, true) ||
                    Keyboard.current?.escapeKey.wasPressedThisFrame == true ||
                    ZInput.instance != null && (ZInput.GetButtonDown("JoyMenu") || ZInput.GetButtonDown("JoyButtonB")))
                {
                    WardMainWindow.Instance.HandleEscapeKey();
                }
                // Returning false even without a key press stops the native menu from opening over
                // the hub.
                return false;
            }

            // On the frame the hub closed, the same Escape press would otherwise open the pause
            // menu straight away.
            if (WardMainWindow.LastClosedFrame == UnityEngine.Time.frameCount)
            {
                return false;
            }

            if (EntityRenameDialog.Instance != null && EntityRenameDialog.Instance.IsOpen)
            {
                if (Input.GetKeyDown(KeyCode.Escape) ||
                    ZInput.GetKeyDown(KeyCode.Escape, true) ||
                    Keyboard.current?.escapeKey.wasPressedThisFrame == true ||
                    ZInput.instance != null && (ZInput.GetButtonDown("JoyMenu") || ZInput.GetButtonDown("JoyButtonB")))
                {
                    EntityRenameDialog.Instance.Close();
                }
                return false;
            }

            // Same guard for the rename dialog, so one Escape press never both closes it and opens
            // the pause menu.
            if (EntityRenameDialog.LastClosedFrame == UnityEngine.Time.frameCount)
            {
                return false;
            }

            return true;
        }
    }
}
