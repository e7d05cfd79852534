/*
 * Raises the rested-comfort level the game computes for a position to the covering ward's
 * configured comfort. It only acts when the mod's Enabled setting is on or absent, a covering ward
 * exists and is enabled, and its ZDO reports the MaxComfort feature for the local player.
 */
using HarmonyLib;
using UnityEngine;
using WardMeBruh.Configuration;
using WardMeBruh.Components;
using WardMeBruh.Services;

namespace WardMeBruh.Patches
{
    [HarmonyPatch(typeof(SE_Rested))]
    internal static class Patch_RestedComfort
    {
        [HarmonyPatch("CalculateComfortLevel", new System.Type[] { typeof(bool), typeof(Vector3) })]
        [HarmonyPostfix]
        private static void CalculateComfortLevelPostfix(bool inShelter, Vector3 position, ref int __result)
        {
            // Read-only: Only checks if position is inside an active ward
            if (ConfigRegistry.Enabled != null && !ConfigRegistry.Enabled.Value) return;

            var area = WardQueryService.GetCoveringWard(position);
            if (area == null || !area.IsEnabled()) return;

            ZDO zdo = (area.m_nview != null && area.m_nview.IsValid()) ? area.m_nview.GetZDO() : null;
            // With no local player the ID falls back to 0, and that value is passed to the feature
            // check as is.
            long playerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

            if (zdo == null || !WardQueryService.HasFeatureEnabled(zdo, WardZdoKeys.MaxComfort, playerId)) return;

            // Raise comfort to the level configured for this ward
            int comfortLevel = WardComfortService.GetWardComfort(area);
            // Only raises the result: if the game computed 5 and the ward gives 3, the result
            // stays 5.
            if (comfortLevel > __result) __result = comfortLevel;
        }
    }
}
