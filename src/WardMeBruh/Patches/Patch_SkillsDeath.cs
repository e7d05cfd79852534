/*
 * Skips the game's skill loss on death when the dying player stands inside a ward that has
 * DeathSkillShield enabled for their ID, and logs and shows a centered message instead.
 */
using HarmonyLib;
using WardMeBruh.Configuration;
using WardMeBruh.Services;
using WardMeBruh.UI;
using static WardMeBruh.WardMeBruh;

namespace WardMeBruh.Patches
{
    [HarmonyPatch(typeof(Skills), "OnDeath")]
    internal static class Patch_SkillsDeath
    {
        /// <summary>
        /// Reads the private m_player field of Skills; if that is null, the prefix falls back to a
        /// Player component on the same object, and if neither is found the original runs.
        /// </summary>
        private static readonly AccessTools.FieldRef<Skills, Player> s_playerRef =
            AccessTools.FieldRefAccess<Skills, Player>("m_player");

        [HarmonyPrefix]
        private static bool Prefix(Skills __instance)
        {
            var owner = s_playerRef.Invoke(__instance);
            if (owner == null)
                owner = __instance.GetComponent<Player>();

            if (owner == null)
                return true;

            if (WardQueryService.HasFeatureEnabled(owner.transform.position, WardZdoKeys.DeathSkillShield, owner.GetPlayerID()))
            {
                Log.Debug($"[Skill Protection] Ward shielded player '{owner.GetPlayerName()}' ({owner.GetPlayerID()}) skills from death loss at {owner.transform.position}");
                owner.Message(MessageHud.MessageType.Center, "$wmb_msg_death_skill_shield".Localize());
                // Returning false skips Skills.OnDeath entirely, so no skill is reduced.
                return false;
            }

            return true;
        }
    }
}
