using HarmonyLib;
using WardMeBruh.Services;
using WardMeBruh.Networking;

namespace WardMeBruh.Patches
{
    /// <summary>
    /// Registers local player's PlayerID and custom name into our persistent disk dictionary
    /// immediately when they spawn in the world. Ensures offline users display correctly on other clients!
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class Patch_PlayerOnSpawned
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != null && __instance.m_nview != null && __instance.m_nview.IsValid())
            {
                // Id 0 or an empty name means the player is not yet identified, so nothing is
                // registered.
                long playerId = __instance.GetPlayerID();
                string playerName = __instance.GetPlayerName();

                if (playerId != 0 && !string.IsNullOrEmpty(playerName))
                {
                    // The name is overwritten so a renamed character replaces its stored name.
                    PlayerRegistryService.RegisterAndPersistPlayer(playerId, playerName, true);
                    WardNetworkRouter.RegisterPlayerWithServer(playerId, playerName);
                    // Requests a registry sync right after registering.
                    WardNetworkRouter.RequestRegistrySync();
                }
            }
        }
    }
}
