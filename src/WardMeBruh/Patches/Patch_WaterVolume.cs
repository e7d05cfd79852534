using HarmonyLib;
using UnityEngine;
using WardMeBruh.Configuration;
using WardMeBruh.Services;

namespace WardMeBruh.Patches
{
    /// <summary>
    /// Harmony patch to drain water within ward boundaries.
    /// Spoofs the water level to an extremely deep altitude (-1000f),
    /// so the game treats the area as having no water surface.
    /// </summary>
    [HarmonyPatch(typeof(WaterVolume))]
    internal static class Patch_WaterVolume
    {
        /// <summary>
        /// Far below any terrain, so everything in a draining ward counts as above water.
        /// </summary>
        private const float DrainedSurfaceLevel = -1000f;

        [HarmonyPatch(nameof(WaterVolume.GetWaterSurface))]
        [HarmonyPostfix]
        private static void Postfix_GetWaterSurface(Vector3 point, ref float __result)
        {
            // Only run when at least one ward has enabled the Water Drain feature
            if (!WardQueryService.HasAnyActiveWaterDrain()) return;

            if (WardQueryService.HasFeatureEnabled(point, WardZdoKeys.WaterDrain))
            {
                __result = DrainedSurfaceLevel;
            }
        }
    }
}
