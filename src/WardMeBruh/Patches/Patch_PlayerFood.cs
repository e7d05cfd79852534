using HarmonyLib;
using UnityEngine;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Services;

namespace WardMeBruh.Patches
{
    /// <summary>
    /// Freezes player food timers when inside a food freeze ward territory via pre-evaluation loop increment.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateFood")]
    internal static class Patch_PlayerFood
    {
        private static readonly AccessTools.FieldRef<Player, System.Collections.Generic.List<Player.Food>> s_foodsRef =
            AccessTools.FieldRefAccess<Player, System.Collections.Generic.List<Player.Food>>("m_foods");

        private static readonly AccessTools.FieldRef<Player, float> s_foodTimerRef =
            AccessTools.FieldRefAccess<Player, float>("m_foodUpdateTimer");

        [HarmonyPrefix]
        private static void Prefix(Player __instance, float dt, bool forceUpdate)
        {
            if (forceUpdate)
            {
                return;
            }

            // Only apply if food update cycle will run on this frame
            if (s_foodTimerRef(__instance) + (dt * Game.m_foodRate) < 1f)
            {
                return;
            }

            // Feature checks are skipped on frames with no food tick, which avoids the ward lookup
            // on most frames.
            if (!WardQueryService.HasFeatureEnabled(__instance.transform.position, WardZdoKeys.FoodFreeze, __instance.GetPlayerID()))
            {
                return;
            }

            System.Collections.Generic.List<Player.Food> foodsList = s_foodsRef(__instance);
            if (foodsList == null)
            {
                return;
            }

            // Each food gets +1 second before the tick, so the native decrement leaves its
            // remaining time unchanged.
            for (int i = 0; i < foodsList.Count; i++)
            {
                Player.Food food = foodsList[i];
                if (food != null)
                {
                    food.m_time += 1; // +1 cancels out the -1 in UpdateFood loop
                }
            }
        }
    }
}
