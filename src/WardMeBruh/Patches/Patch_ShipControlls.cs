using HarmonyLib;
using WardMeBruh.Models;
using WardMeBruh.Configuration;
using WardMeBruh.Services;
using static WardMeBruh.WardMeBruh;

namespace WardMeBruh.Patches
{
    [HarmonyPatch(typeof(ShipControlls))]
    internal static class Patch_ShipControlls
    {
        [HarmonyPatch("Interact")]
        [HarmonyPrefix]
        private static bool InteractPrefix(ShipControlls __instance, Humanoid character, bool repeat, bool alt)
        {
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
                return true;

            // Only players are checked; other characters keep vanilla behaviour.
            if (!(character is Player player))
                return true;

            // Check if the ship/vehicle is inside an active ward
            PrivateArea area = WardQueryService.GetCoveringWard(__instance.transform.position);
            if (area == null)
                return true; // Not in a ward, allow interactions normally

            // Assumes the covering ward has a valid network view, as GetCoveringWard returned it.
            ZDO zdo = area.m_nview.GetZDO();
            if (!zdo.GetBool(WardZdoKeys.LockVehicles, false))
                return true; // Ward doesn't lock vehicles, allow normally

            // Lock vehicles is active! Check player permissions.
            // A player needs at least the Resident role.
            long playerId = player.GetPlayerID();
            WardRole playerRole = WardPermissions.GetPlayerRole(zdo, playerId);
            string wardName = zdo.GetString(WardZdoKeys.CustomName, "Ward");

            // Resident is the minimum role; lower roles see the vanilla private-zone message and
            // are blocked.
            if (!WardPermissions.HasRequiredRole(zdo, playerId, WardRole.Resident))
            {
                Log.Debug($"[Access DENIED] Player '{player.GetPlayerName()}' ({playerId}, Role: {playerRole}) denied access to ShipControlls ({__instance.m_nview.GetZDO().m_uid}) in Ward '{wardName}' ({zdo.m_uid}). Required Role: Resident");
                // Show standard message that player cannot access private zone
                player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                return false; // Block interaction
            }

            Log.Debug($"[Access GRANTED] Player '{player.GetPlayerName()}' ({playerId}, Role: {playerRole}) accessed ShipControlls ({__instance.m_nview.GetZDO().m_uid}) in Ward '{wardName}' ({zdo.m_uid})"); // allow access
            return true;
        }
    }
}
