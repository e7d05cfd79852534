/*
 * Multiplies health, stamina and eitr regeneration by 1.5 for a Player standing where the
 * RegenBoost ward feature is enabled for them. Three SEMan postfixes get the owning character
 * through a private field reference and scale the multiplier that the native method passes by ref.
 */
using HarmonyLib;
using UnityEngine;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Services;

namespace WardMeBruh.Patches
{
    /// <summary>
    /// Dynamically scales regeneration rates when inside a Regen Boost ward.
    /// </summary>
    [HarmonyPatch(typeof(SEMan))]
    internal static class Patch_PlayerRegen
    {
        /// <summary>
        /// Applied on top of the current multiplier: 1.2 becomes 1.8, and 1.0 becomes 1.5.
        /// </summary>
        private const float RegenMultiplier = 1.5f;

        private static readonly AccessTools.FieldRef<SEMan, Character> s_characterRef =
            AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        [HarmonyPatch("ModifyHealthRegen")]
        [HarmonyPostfix]
        private static void Postfix_ModifyHealthRegen(SEMan __instance, ref float regenMultiplier)
        {
            // The as-cast gives null for characters that are not players, so monsters and other
            // creatures keep their normal regeneration.
            Player player = s_characterRef(__instance) as Player;
            if (player != null && WardQueryService.HasFeatureEnabled(player.transform.position, WardZdoKeys.RegenBoost, player.GetPlayerID()))
            {
                regenMultiplier *= RegenMultiplier;
            }
        }

        [HarmonyPatch("ModifyStaminaRegen")]
        [HarmonyPostfix]
        private static void Postfix_ModifyStaminaRegen(SEMan __instance, ref float staminaMultiplier)
        {
            Player player = s_characterRef(__instance) as Player;
            if (player != null && WardQueryService.HasFeatureEnabled(player.transform.position, WardZdoKeys.RegenBoost, player.GetPlayerID()))
            {
                staminaMultiplier *= RegenMultiplier;
            }
        }

        [HarmonyPatch("ModifyEitrRegen")]
        [HarmonyPostfix]
        private static void Postfix_ModifyEitrRegen(SEMan __instance, ref float eitrMultiplier)
        {
            Player player = s_characterRef(__instance) as Player;
            // Eitr uses the same position and player-ID check as health and stamina.
            if (player != null && WardQueryService.HasFeatureEnabled(player.transform.position, WardZdoKeys.RegenBoost, player.GetPlayerID()))
            {
                eitrMultiplier *= RegenMultiplier;
            }
        }
    }
}
