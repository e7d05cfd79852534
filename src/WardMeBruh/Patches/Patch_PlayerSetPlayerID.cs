using HarmonyLib;
using WardMeBruh.Services;
using WardMeBruh.Networking;

namespace WardMeBruh.Patches
{
    /// <summary>
    /// Registers local player name into persistent disk registry and with the server
    /// as soon as the native Valheim player ID is set.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetPlayerID))]
    internal static class Patch_PlayerSetPlayerID
    {
        private static void Postfix(long playerID, string name)
        {
            // SetPlayerID can run before spawn, so the name is registered early; the spawn patch
            // repeats it and also requests a sync.
            if (playerID != 0 && !string.IsNullOrEmpty(name))
            {
                PlayerRegistryService.RegisterAndPersistPlayer(playerID, name, true);
                WardNetworkRouter.RegisterPlayerWithServer(playerID, name);
            }
        }
    }
}
