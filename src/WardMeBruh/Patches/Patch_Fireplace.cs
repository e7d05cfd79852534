/*
 * Keeps a static list of Fireplace components, adding each instance once from a Harmony postfix on
 * Fireplace.Awake, so other code can go over loaded fireplaces without searching the scene.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace WardMeBruh.Patches
{
    /// <summary>
    /// Caches every loaded Fireplace instance in a registry.
    /// </summary>
    [HarmonyPatch(typeof(Fireplace))]
    internal static class Patch_Fireplace
    {
        public static readonly List<Fireplace> AllFireplaces = new List<Fireplace>();

        [HarmonyPatch(nameof(Fireplace.Awake))]
        [HarmonyPostfix]
        private static void AwakePostfix(Fireplace __instance)
        {
            if (__instance != null && !AllFireplaces.Contains(__instance))
            {
                AllFireplaces.Add(__instance);
            }
        }
    }
}
