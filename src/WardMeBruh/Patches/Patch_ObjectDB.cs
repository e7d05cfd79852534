using HarmonyLib;
using WardMeBruh.Models;
using WardMeBruh.Items;

namespace WardMeBruh.Patches
{
    /// <summary>
    /// Injects our custom status effect template into Valheim's global ObjectDB registry.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class Patch_ObjectDB
    {
        [HarmonyPostfix]
        private static void AwakePostfix(ObjectDB __instance)
        {
            if (__instance == null || __instance.m_StatusEffects == null)
            {
                return;
            }

            // Adding the same template only once keeps repeated ObjectDB Awake calls from
            // duplicating the status effect.
            SE_WardTerritory template = Patch_WardStatusEffect.GetOrCreateTemplate();
            if (!__instance.m_StatusEffects.Contains(template))
            {
                __instance.m_StatusEffects.Add(template);
            }

            // Sync keystone items into the local ObjectDB
            KeystoneItemFactory.SyncObjectDbItems(__instance);
        }
    }
}
