/*
 * Keeps a static list of Smelter instances, adding each one as its Awake runs.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace WardMeBruh.Patches
{
    /// <summary>
    /// Tracks the vanilla Smelter class instances.
    /// </summary>
    [HarmonyPatch(typeof(Smelter))]
    internal static class Patch_Smelter
    {
        public static readonly List<Smelter> AllSmelters = new List<Smelter>();

        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        private static void AwakePostfix(Smelter __instance)
        {
            // The Contains check stops a duplicate entry if Awake runs twice on the same instance.
            if (__instance != null && !AllSmelters.Contains(__instance))
            {
                AllSmelters.Add(__instance);
            }
        }
    }
}
