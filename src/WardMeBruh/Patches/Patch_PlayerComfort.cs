/*
 * Gives shelter, comfort and campfire-style buffs to players standing in wards that have the
 * WeatherRoof or MaxComfort feature. Postfixes on InShelter and GetComfortLevel raise their
 * results. A prefix on UpdateEnvStatusEffects writes the private m_underRoof field and calls
 * OnNearFire before the native update. A postfix after that update adds shelter, campfire and
 * resting status effects. Each method returns early when the mod is disabled.
 */
using HarmonyLib;
using UnityEngine;
using WardMeBruh.Models;
using WardMeBruh.Services;
using WardMeBruh.Configuration;

namespace WardMeBruh.Patches
{
    /// <summary>
    /// Grants shelter and comfort benefits inside wards with the weather roof or max comfort feature enabled.
    /// </summary>
    [HarmonyPatch(typeof(Player))]
    internal static class Patch_PlayerComfort
    {
        /// <summary>
        /// Harmony field reference to Player's private m_underRoof, written by the
        /// UpdateEnvStatusEffects prefix.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> s_underRoofRef =
            AccessTools.FieldRefAccess<Player, bool>("m_underRoof");

        [HarmonyPatch(nameof(Player.InShelter))]
        [HarmonyPostfix]
        private static void InShelterPostfix(Player __instance, ref bool __result)
        {
            // A player who is already sheltered keeps that result, and the ward lookups are
            // skipped.
            if (__result)
            {
                return;
            }

            if (ConfigRegistry.Enabled != null && !ConfigRegistry.Enabled.Value)
            {
                return;
            }

            if (__instance == null)
            {
                return;
            }

            // Either feature counts as shelter for this player.
            if (WardQueryService.HasFeatureEnabled(__instance.transform.position, WardZdoKeys.WeatherRoof, __instance.GetPlayerID()) ||
                WardQueryService.HasFeatureEnabled(__instance.transform.position, WardZdoKeys.MaxComfort, __instance.GetPlayerID()))
            {
                __result = true;
            }
        }

        [HarmonyPatch("GetComfortLevel")]
        [HarmonyPostfix]
        private static void GetComfortLevelPostfix(Player __instance, ref int __result)
        {
            if (ConfigRegistry.Enabled != null && !ConfigRegistry.Enabled.Value)
            {
                return;
            }

            if (__instance == null)
            {
                return;
            }

            PrivateArea ward = WardQueryService.GetCoveringWard(__instance.transform.position);
            // Comfort is raised only for a player with benefactor access on an enabled covering
            // ward that has MaxComfort turned on.
            if (ward == null || !ward.IsEnabled() || !WardPermissions.HasBenefactorAccess(ward, __instance.GetPlayerID()))
            {
                return;
            }

            // The ward's ZDO is needed for the feature check; an invalid network view ends the
            // postfix with no change.
            ZDO wardZdo = ward.m_nview != null && ward.m_nview.IsValid() ? ward.m_nview.GetZDO() : null;
            if (wardZdo == null || !WardQueryService.HasFeatureEnabled(wardZdo, WardZdoKeys.MaxComfort, __instance.GetPlayerID()))
            {
                return;
            }

            int wardComfort = WardComfortService.GetWardComfort(ward);

            // The ward value can only raise comfort. With native comfort 5 and ward comfort 3 the
            // result stays 5; with ward comfort 8 it becomes 8.
            if (wardComfort > __result)
            {
                __result = wardComfort;
            }
        }

        [HarmonyPatch(nameof(Player.UpdateEnvStatusEffects))]
        [HarmonyPrefix]
        private static void UpdateEnvStatusEffectsPrefix(Player __instance)
        {
            if (ConfigRegistry.Enabled != null && !ConfigRegistry.Enabled.Value)
            {
                return;
            }

            if (__instance == null)
            {
                return;
            }

            bool hasRoof = WardQueryService.HasFeatureEnabled(__instance.transform.position, WardZdoKeys.WeatherRoof, 0L);
            bool hasComfort = WardQueryService.HasFeatureEnabled(__instance.transform.position, WardZdoKeys.MaxComfort, __instance.GetPlayerID());

            // The flag is written on every call: it is set to true under a WeatherRoof ward, and
            // otherwise to Cover.IsUnderRoof at the player's center point.
            if (hasRoof)
            {
                s_underRoofRef(__instance) = true;
            } else
            {
                s_underRoofRef(__instance) = Cover.IsUnderRoof(__instance.GetCenterPoint());
            }

            if (hasComfort)
            {
                // This runs in the prefix, so the native update in the same call already sees the
                // OnNearFire report.
                __instance.OnNearFire(__instance.transform.position);
            }
        }

        [HarmonyPatch(nameof(Player.UpdateEnvStatusEffects))]
        [HarmonyPostfix]
        private static void UpdateEnvStatusEffectsPostfix(Player __instance)
        {
            if (ConfigRegistry.Enabled != null && !ConfigRegistry.Enabled.Value)
            {
                return;
            }

            if (__instance == null || __instance.GetSEMan() == null)
            {
                return;
            }

            bool hasRoofSync = WardQueryService.HasFeatureEnabled(__instance.transform.position, WardZdoKeys.WeatherRoof, __instance.GetPlayerID());
            bool hasComfortSync = WardQueryService.HasFeatureEnabled(__instance.transform.position, WardZdoKeys.MaxComfort, __instance.GetPlayerID());

            // Either feature adds the shelter effect, after the native update has run.
            if (hasRoofSync || hasComfortSync)
            {
                __instance.GetSEMan().AddStatusEffect(SEMan.s_statusEffectShelter, false, 0, 0f, -1);
            }

            if (hasComfortSync)
            {
                // Simulate a nearby campfire when the player is not sensed and not already burning
                if (!__instance.IsSensed() && !__instance.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning))
                {
                    __instance.GetSEMan().AddStatusEffect(SEMan.s_statusEffectCampFire, false, 0, 0f, -1);
                    // Resting applies only when dry and sheltered
                    if (!__instance.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet) && __instance.InShelter())
                    {
                        // Inside a MaxComfort ward, InShelter already returns true through the
                        // postfix above, so here only the Wet effect decides whether the player is
                        // resting.
                        __instance.GetSEMan().AddStatusEffect(SEMan.s_statusEffectResting, false, 0, 0f, -1);
                    }
                }
            }
        }
    }
}
