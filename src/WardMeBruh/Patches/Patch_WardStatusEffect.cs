using HarmonyLib;
using UnityEngine;
using WardMeBruh.Models;
using WardMeBruh.Services;
using WardMeBruh.Configuration;

namespace WardMeBruh.Patches
{
    /// <summary>
    /// Harmony patch to dynamically add or remove the Ward Territory status effect
    /// when the player walks in or out of a Ward's protective zone.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
    internal static class Patch_WardStatusEffect
    {
        /// <summary>
        /// One shared template is created lazily and passed to AddStatusEffect whenever the effect
        /// is needed.
        /// </summary>
        private static SE_WardTerritory _template;

        public static SE_WardTerritory GetOrCreateTemplate()
        {
            if (_template == null)
            {
                _template = ScriptableObject.CreateInstance<SE_WardTerritory>();
                _template.name = "SE_WardTerritory";
                _template.m_name = "Ward Territory";
                _template.m_icon = WardIconHelper.GetWardIcon();
            }
            return _template;
        }

        /// <summary>
        /// Runs after the game's own environment update, so the effect is added or removed each
        /// time that runs.
        /// </summary>
        [HarmonyPostfix]
        private static void UpdateEnvStatusEffectsPostfix(Player __instance)
        {
            // Check global switch
            if (ConfigRegistry.Enabled is not null && !ConfigRegistry.Enabled.Value) return;
            if (__instance == null || __instance.GetSEMan() is null) return;

            // Check if player is inside a Ward's perimeter
            PrivateArea ward = WardQueryService.GetCoveringWard(__instance.transform.position);

            if (ward != null && ward.m_nview != null && ward.m_nview.IsValid())
            {
                // Player is within Ward territory - Add effect if missing
                if (!__instance.GetSEMan().HaveStatusEffect(SE_WardTerritory.EffectHash))
                {
                    SE_WardTerritory template = GetOrCreateTemplate();
                    __instance.GetSEMan().AddStatusEffect(template);
                }
            }
            else
            {
                // Player is outside Ward territory - Remove effect if present
                if (__instance.GetSEMan().HaveStatusEffect(SE_WardTerritory.EffectHash))
                {
                    __instance.GetSEMan().RemoveStatusEffect(SE_WardTerritory.EffectHash);
                }
            }
        }
    }
}
