/*
 * Stops a player from harvesting a Pickable inside an enabled ward unless WardPermissions gives
 * that player harvest rights on the ward's ZDO. The prefix returns true, so Interact runs,
 * whenever the pickable or ward is missing or invalid, the character is not a Player, or the ward
 * is off. A refusal shows the private-zone message and writes a debug log line, and allowed picks
 * are logged as well.
 */
using HarmonyLib;
using UnityEngine;
using WardMeBruh.Models;
using WardMeBruh.Services;
using WardMeBruh.UI;
using WardMeBruh.Configuration;

namespace WardMeBruh.Patches
{
    [HarmonyPatch(typeof(Pickable))]
    internal static class Patch_Pickable
    {
        [HarmonyPatch(nameof(Pickable.Interact))]
        [HarmonyPrefix]
        private static bool InteractPrefix(Pickable __instance, Humanoid character, bool repeat, bool alt)
        {
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                return true;
            }

            Player localPlayer = character as Player;
            // Creatures and other non-player humanoids pass without any ward check.
            if (localPlayer == null)
            {
                return true;
            }

            // Enforcement pass: check if the pickable exists inside an active ward territory
            PrivateArea ward = WardQueryService.GetCoveringWard(__instance.transform.position);
            if (ward == null || ward.m_nview == null || !ward.m_nview.IsValid())
            {
                return true;
            }

            if (!ward.IsEnabled())
            {
                return true;
            }

            ZDO wardZdo = ward.m_nview.GetZDO();
            long playerId = localPlayer.GetPlayerID();

            WardRole playerRole = WardPermissions.GetPlayerRole(wardZdo, playerId);
            // The ward name (default Ward), the role and the hover name are read only for the log
            // lines.
            string wardName = wardZdo.GetString(WardZdoKeys.CustomName, "Ward");
            string pickName = __instance.GetHoverName();

            if (!WardPermissions.CanHarvest(wardZdo, playerId))
            {
                WardMeBruh.Log.Debug(
                    "[Access DENIED] Player '" + localPlayer.GetPlayerName() + "' (" + playerId + ", Role: " + playerRole + ") " +
                    "denied picking '" + pickName + "' (" + __instance.m_nview.GetZDO().m_uid + ") in Ward '" + wardName + "' (" + wardZdo.m_uid + "). Required Permission: core.harvest");
                localPlayer.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                // Returning false skips Pickable.Interact, so nothing is picked.
                return false;
            }

            WardMeBruh.Log.Debug(
                "[Access GRANTED] Player '" + localPlayer.GetPlayerName() + "' (" + playerId + ", Role: " + playerRole + ") " +
                "picked '" + pickName + "' (" + __instance.m_nview.GetZDO().m_uid + ") in Ward '" + wardName + "' (" + wardZdo.m_uid + ")");
            return true;
        }
    }
}
