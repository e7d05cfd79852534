using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using WardMeBruh.Configuration;
using WardMeBruh.Services;

namespace WardMeBruh.Patches
{
    /// <summary>
    /// Harmony patches for the Valheim random event system to enforce raid suppression
    /// and Ghost Base functionality inside active wards.
    /// </summary>
    [HarmonyPatch(typeof(RandEventSystem))]
    internal static class Patch_RandEventSystem
    {
        /// <summary>
        /// Returning false with __result false tells vanilla the player is not at a base, so
        /// base-only raids never pick them.
        /// </summary>
        [HarmonyPatch("CheckBase", new[] { typeof(RandomEvent), typeof(RandEventSystem.PlayerEventData) })]
        [HarmonyPrefix]
        private static bool Prefix_CheckBase(RandomEvent ev, RandEventSystem.PlayerEventData player, ref bool __result)
        {
            // Ghost Base: prevents base raids if within a Ward that has 'Ghost Base' enabled.
            if (ev != null && ev.m_nearBaseOnly)
            {
                // Player id 0 asks whether the feature is on for the ward itself, not for a
                // specific player.
                if (!WardQueryService.HasFeatureEnabled(player.position, WardZdoKeys.GhostBase, 0u))
                {
                    return true; // GhostBase OFF — normal Valheim base raid behavior
                }
                
                __result = false;
                return false; // prevent base raids inside Ward with GhostBase ON
            }

            return true; // Allow passthrough for other event types
        }

        [HarmonyPatch("GetValidEventPoints", new[] { typeof(RandomEvent), typeof(List<RandEventSystem.PlayerEventData>) })]
        [HarmonyPostfix]
        private static void Postfix_GetValidEventPoints(List<Vector3> __result)
        {
            // Empty or null lists are left to vanilla unchanged.
            if (__result == null || __result.Count == 0)
                return;

            // Remove all event spawning points that sit inside Wards with 'Raid Suppression' enabled.
            for (int i = __result.Count - 1; i >= 0; i--)
            {
                // If every point is removed, vanilla sees no valid location for the event.
                if (WardQueryService.HasFeatureEnabled(__result[i], WardZdoKeys.RaidSuppress, 0u))
                {
                    __result.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Last gate before an event starts, catching events whose position was not filtered
        /// earlier.
        /// </summary>
        [HarmonyPatch("SetRandomEvent")]
        [HarmonyPrefix]
        private static bool Prefix_SetRandomEvent(RandomEvent ev, Vector3 pos)
        {
            if (ev == null)
                return true;

            // Global raid suppression in ward
            if (WardQueryService.HasFeatureEnabled(pos, WardZdoKeys.RaidSuppress, 0u))
            {
                WardMeBruh.Log.Info($"[Raid Event] Raid '{ev.m_name}' suppressed by active ward at {pos}");
                return false;
            }

            // Ghost Base: direct base raid prevention in ward
            if (ev.m_nearBaseOnly && WardQueryService.HasFeatureEnabled(pos, WardZdoKeys.GhostBase, 0u))
            {
                WardMeBruh.Log.Info($"[Raid Event] Base raid '{ev.m_name}' suppressed by Ghost Base at {pos}");
                return false;
            }

            return true;
        }
    }
}
