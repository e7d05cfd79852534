/*
 * Blocks natural creature spawns at any point covered by a ward with SpawnSuppress enabled, using
 * two separate gates. IsSpawnPointGood reports such a point as unusable, and Spawn itself is
 * skipped there.
 */
using HarmonyLib;
using UnityEngine;
using WardMeBruh.Configuration;
using WardMeBruh.Services;
using static WardMeBruh.WardMeBruh;

namespace WardMeBruh.Patches
{
    /// <summary>
    /// Harmony patches for Valheim's native SpawnSystem.
    /// Prevents creatures from spawning inside wards with the Spawn Suppression toggle enabled.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem))]
    internal static class Patch_SpawnSystem
    {
        [HarmonyPatch("IsSpawnPointGood", new System.Type[] { typeof(SpawnSystem.SpawnData), typeof(Vector3) }, new HarmonyLib.ArgumentType[] { HarmonyLib.ArgumentType.Normal, HarmonyLib.ArgumentType.Ref })]
        [HarmonyPrefix]
        private static bool Prefix_IsSpawnPointGood(SpawnSystem.SpawnData spawn, ref Vector3 spawnPoint, ref bool __result)
        {
            // Setting __result to false and returning false makes the caller treat the point as
            // bad without running the game's own test.
            if (WardQueryService.HasFeatureEnabled(spawnPoint, WardZdoKeys.SpawnSuppress, 0u))
            {
                // The name is used only for the log line; "Creature" is shown when the spawn data
                // or its prefab is null.
                string prefabName = spawn != null && spawn.m_prefab != null ? spawn.m_prefab.name : "Creature";
                Log.Debug($"[Spawn] Suppressed spawn of '{prefabName}' at {spawnPoint} by active ward");
                __result = false;
                return false; // Skip original spawn check
            }

            return true;
        }

        /// <summary>
        /// This second gate is at the actual spawn call, so a point that reaches Spawn without
        /// passing through IsSpawnPointGood is still refused. The bool argument of Spawn is not
        /// inspected.
        /// </summary>
        [HarmonyPatch("Spawn", new System.Type[] { typeof(SpawnSystem.SpawnData), typeof(Vector3), typeof(bool) })]
        [HarmonyPrefix]
        private static bool Prefix_Spawn(SpawnSystem.SpawnData critter, Vector3 spawnPoint)
        {
            if (WardQueryService.HasFeatureEnabled(spawnPoint, WardZdoKeys.SpawnSuppress, 0u))
            {
                string prefabName = critter != null && critter.m_prefab != null ? critter.m_prefab.name : "Creature";
                Log.Debug($"[Spawn] Suppressed Spawn of '{prefabName}' at {spawnPoint} by active ward");
                return false; // Prevent the creature from spawning entirely
            }

            return true;
        }
    }
}
