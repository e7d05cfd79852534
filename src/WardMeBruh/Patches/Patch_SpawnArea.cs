using HarmonyLib;
using UnityEngine;
using WardMeBruh.Configuration;
using WardMeBruh.Services;

namespace WardMeBruh.Patches
{
    /// <summary>
    /// Harmony patches for Valheim's native SpawnArea.
    /// Prevents creature spawns inside wards with the Spawn Suppression toggle enabled.
    /// </summary>
    [HarmonyPatch(typeof(SpawnArea))]
    internal static class Patch_SpawnArea
    {
        [HarmonyPatch("SpawnOne")]
        [HarmonyPrefix]
        private static bool Prefix_SpawnOne(SpawnArea __instance)
        {
            // Checked at the spawner's position, not at each spawn point.
            if (__instance != null && WardQueryService.HasFeatureEnabled(__instance.transform.position, WardZdoKeys.SpawnSuppress, 0u))
                return false; // Prevent the spawn entirely

            return true;
        }

        [HarmonyPatch("FindSpawnPoint", new[] { typeof(GameObject), typeof(Vector3) }, new[] { ArgumentType.Normal, ArgumentType.Out })]
        [HarmonyPostfix]
        private static void Postfix_FindSpawnPoint(ref Vector3 point, ref bool __result)
        {
            // Only successful lookups are revisited; the point is zeroed so no caller uses a
            // rejected position.
            if (__result && WardQueryService.HasFeatureEnabled(point, WardZdoKeys.SpawnSuppress, 0u))
            {
                __result = false;
                point = Vector3.zero;
            }
        }
    }
}
