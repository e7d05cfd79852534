using HarmonyLib;
using UnityEngine;
using WardMeBruh.UI;

namespace WardMeBruh.Patches
{
    /// <summary>
    /// Blocks character locomotion and action key inputs when the Spirit Ward Hub or rename dialog is open.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class Patch_PlayerController
    {
        [HarmonyPrefix]
        private static bool Prefix(ref bool __result)
        {
            if (WardMainWindow.Instance != null && WardMainWindow.Instance.IsOpen)
            {
                __result = false;
                // Reporting no input with the hub or rename dialog open keeps keys typed into them
                // from moving the character.
                return false;
            }

            if (EntityRenameDialog.Instance != null && EntityRenameDialog.Instance.IsOpen)
            {
                __result = false;
                return false;
            }

            return true;
        }
    }
}
