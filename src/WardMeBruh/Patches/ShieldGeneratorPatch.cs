/*
 * Adapts the game's ShieldGenerator to the mod's ward domes. After the game checks a projectile,
 * each active WardForcefieldDome destroys the projectile if it crossed from outside the dome's
 * current radius to inside and its owner is not a Player with access to the dome's ward. The Start
 * and OnDestroy prefixes keep generators that carry a WardForcefieldDome out of the game's
 * registration and teardown. Start disables such generators and flags them as placement ghosts,
 * and OnDestroy checks for them as well.
 */
using WardMeBruh.Components;
using HarmonyLib;
using UnityEngine;

namespace WardMeBruh.Patches
{
    [HarmonyPatch(typeof(ShieldGenerator), "CheckProjectile")]
    internal static class Patch_ShieldGenerator
    {
        private static void Postfix(Projectile projectile)
        {
            if (projectile == null || projectile.gameObject == null) return;

            for (int i = 0; i < WardForcefieldDome.Instances.Count; i++)
            {
                var dome = WardForcefieldDome.Instances[i];
                if (dome == null || !dome.IsActive) continue;

                float radius = dome.CurrentRadius;
                Vector3 domePos = dome.transform.position;
                // Worked example: with radius 10, a start point 12 m away and a current position 8
                // m away, the projectile crossed inward and is handled; one fired from 5 m away is
                // ignored.
                float distStart = Vector3.Distance(domePos, projectile.m_startPoint);
                float distEnd = Vector3.Distance(domePos, projectile.transform.position);
                bool startOutside = distStart > radius;
                bool endInside = distEnd < radius;

                if (startOutside && endInside)
                {
                    Player owner = projectile.m_owner as Player;
                    if (owner != null && global::WardMeBruh.Models.WardPermissions.HasWardAccess(dome.Area, owner.GetPlayerID()))
                    {
                        // An authorized player's projectile passes this dome but is still tested
                        // against the remaining domes.
                        continue;
                    }
                    else
                    {
                        // Trigger visual shimmer and destroy the projectile.
                        dome.TriggerHit();
                        ZNetScene.instance.Destroy(projectile.gameObject);
                        // Returns right after destroying, so the destroyed projectile is not
                        // tested against further domes.
                        return;
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(ShieldGenerator), "OnDestroy")]
    internal static class Patch_ShieldGenerator_OnDestroy
    {
        private static bool Prefix(ShieldGenerator __instance)
        {
            if (__instance == null) return false;

            // Skip vanilla teardown for ward domes and placement ghosts.
            if (__instance.GetComponent<WardForcefieldDome>() != null || __instance.m_isPlacementGhost)
            {
                return false;
            }

            // Vanilla destroy steps
            if (ShieldGenerator.m_shieldDomeEffect != null)
            {
                // For every other generator, the prefix performs the removal steps itself and
                // returns false so the original does not run. It removes the shield from the dome
                // effect and the instance list, bumps the change ID and updates the low-shield
                // loop.
                ShieldGenerator.m_shieldDomeEffect.RemoveShield(__instance);
            }
            ShieldGenerator.m_instances.Remove(__instance);
            ShieldGenerator.m_instanceChangeID++;
            
            Character.SetupContinuousEffect(__instance.transform, 
                __instance.transform.position, 
                false, 
                __instance.m_shieldLowLoop, 
                ref __instance.m_lowLoopInstances, 
                default(ZDOID));

            return false;
        }
    }

    [HarmonyPatch(typeof(ShieldGenerator), "Start")]
    internal static class Patch_ShieldGenerator_Start
    {
        private static bool Prefix(ShieldGenerator __instance)
        {
            if (__instance == null) return false;

            // For ward domes, disable the vanilla generator and skip its registration and setup.
            if (__instance.GetComponent<WardForcefieldDome>() != null)
            {
                // Such a generator never registers with the game, so the OnDestroy prefix must not
                // try to remove it; the placement-ghost flag is one of the two conditions that
                // prefix checks.
                __instance.enabled = false;
                __instance.m_isPlacementGhost = true;
                return false;
            }

            return true;
        }
    }
}
