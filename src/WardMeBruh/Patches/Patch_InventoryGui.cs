/*
 * Replaces the title of the open container panel after InventoryGui.UpdateContainer runs, using
 * the container name stored in the container's ZDO. It shows that name in bold amber rich text.
 * The title is left alone when the mod is disabled, no container is open, or the container's
 * network view is missing or invalid.
 */
using HarmonyLib;
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using WardMeBruh.Configuration;
using WardMeBruh.Services;
using WardMeBruh.UI;
using Splatform;

namespace WardMeBruh.Patches
{
    /// <summary>
    /// Hooks the native container GUI (InventoryGui) to display custom container names in yellow
    /// reading directly from synchronized ZDO values.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui))]
    internal static class Patch_InventoryGui
    {
        [HarmonyPatch(nameof(InventoryGui.UpdateContainer))]
        [HarmonyPostfix]
        private static void UpdateContainerPostfix(InventoryGui __instance)
        {
            if (ConfigRegistry.Enabled != null && !ConfigRegistry.Enabled.Value)
            {
                return;
            }

            if (__instance == null || __instance.m_container == null || __instance.m_currentContainer == null)
            {
                return;
            }

            if (__instance.m_currentContainer.m_nview == null || !__instance.m_currentContainer.m_nview.IsValid())
            {
                return;
            }

            ZDO zdo = __instance.m_currentContainer.m_nview.GetZDO();
            string cName = zdo.GetString(WardZdoKeys.ContainerName, string.Empty);

            // An empty value, or the text Container in any letter case, leaves the title that
            // UpdateContainer set.
            if (!string.IsNullOrEmpty(cName) && !cName.Equals("Container", StringComparison.OrdinalIgnoreCase))
            {
                __instance.m_containerName.text = "<color=#fbbf24><b>" + cName + "</b></color>";
            }
        }
    }
}
