/*
 * Opens the ward management GUI from a configurable hotkey while the local player hovers over a
 * ward. It also blocks player input while the ward hub, rename dialog or placement modal is open.
 * The TakeInput prefix forces a false result and skips the original method. The Update postfix
 * goes through a chain of early exits, then checks the key, the hovered PrivateArea and the
 * core.view_gui permission before calling Patch_PrivateArea.RequestOpenWardGui.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using WardMeBruh.UI;
using WardMeBruh.Configuration;
using WardMeBruh.Services;

namespace WardMeBruh.Patches
{
    /// <summary>
    /// Listens for player key presses to open the Ward GUI when hovering over a Ward.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class Patch_PlayerInput
    {
        [HarmonyPatch("TakeInput")]
        [HarmonyPrefix]
        private static bool TakeInputPrefix(ref bool __result)
        {
            // Setting __result to false and returning false makes TakeInput report no input
            // without running the original method.
            if (WardMainWindow.Instance != null && WardMainWindow.Instance.IsOpen)
            {
                __result = false;
                return false;
            }

            if (EntityRenameDialog.Instance != null && EntityRenameDialog.Instance.IsOpen)
            {
                __result = false;
                return false;
            }

            if (WardPlacementChoiceModal.Instance != null && WardPlacementChoiceModal.Instance.IsOpen)
            {
                __result = false;
                return false;
            }

            return true;
        }

        [HarmonyPostfix]
        private static void UpdatePostfix(Player __instance)
        {
            if (ConfigRegistry.Enabled != null && !ConfigRegistry.Enabled.Value)
            {
                return;
            }

            // Only the living local player's Update reacts; other Player instances on this client
            // are ignored.
            if (__instance == null || __instance != Player.m_localPlayer || __instance.IsDead())
            {
                return;
            }

            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return;
            }

            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || Minimap.IsOpen())
            {
                return;
            }

            if (WardMainWindow.Instance != null && WardMainWindow.Instance.IsOpen)
            {
                return;
            }

            if (EntityRenameDialog.Instance != null && EntityRenameDialog.Instance.IsOpen)
            {
                return;
            }

            // A focused InputField means the player is typing, so the hotkey would otherwise fire
            // while text is being entered.
            if (EventSystem.current != null &&
                EventSystem.current.currentSelectedGameObject != null &&
                EventSystem.current.currentSelectedGameObject.GetComponent<InputField>() != null)
            {
                return;
            }

            if (ConfigRegistry.OpenWardHubKey == null)
            {
                return;
            }

            // An unbound key, or a binding of E, leaves this hotkey inactive.
            if (ConfigRegistry.OpenWardHubKey.Value.MainKey == KeyCode.None ||
                ConfigRegistry.OpenWardHubKey.Value.MainKey == KeyCode.E)
            {
                return;
            }

            if (!ConfigRegistry.OpenWardHubKey.Value.IsDown())
            {
                return;
            }

            GameObject hoverObj = __instance.GetHoverObject();
            if (hoverObj == null)
            {
                return;
            }

            // GetComponentInParent lets a hover on a child collider of the ward still find its
            // PrivateArea.
            PrivateArea area = hoverObj.GetComponentInParent<PrivateArea>();
            if (area == null || area.m_nview == null || !area.m_nview.IsValid())
            {
                return;
            }

            // Permission is checked against the ZDO that WardQueryService.GetEffectiveWardZdo
            // returns for the hovered ward, not directly against the ward's own ZDO.
            ZDO effectiveZdo = WardQueryService.GetEffectiveWardZdo(area.m_nview.GetZDO());
            long myId = __instance.GetPlayerID();

            if (WardRoleManager.CanPerform(effectiveZdo, myId, "core.view_gui"))
            {
                Patch_PrivateArea.RequestOpenWardGui(area);
            }
        }
    }
}
