using UnityEngine;
using WardMeBruh.Models;
using WardMeBruh.Services;

namespace WardMeBruh.Networking
{
    /// <summary>
    /// Public utility for resolving network peer identities into player IDs synchronously.
    /// </summary>
    public static class NetPeerUtility
    {
        /// <summary>
        /// Resolves a network peer's UID directly into its player ID synchronously.
        /// Returns 0 if the peer hasn't fully loaded its character ZDO yet.
        /// </summary>
        public static long GetPeerPlayerId(long peerId)
        {
            // Returns 0 whenever anything is missing; callers must treat 0 as an unknown player.
            if (ZNet.instance == null || ZDOMan.instance == null) return 0L;
            ZNetPeer peer = ZNet.instance.GetPeer(peerId);
            if (peer == null)
            {
                // Fallback for joining player on dedicated server, who might be in handshake and not yet in peer list
                if (ZNet.instance.IsServer() && peerId == ZNet.GetUID())
                {
                    if (Player.m_localPlayer != null) return Player.m_localPlayer.GetPlayerID();
                    if (Game.instance != null && Game.instance.GetPlayerProfile() != null) return Game.instance.GetPlayerProfile().GetPlayerID();
                }
                return 0L;
            }
            // A connected peer with no character yet resolves to 0.
            if (peer.m_characterID.IsNone()) return 0L;

            var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (zdo == null) return 0L;

            return zdo.GetLong(ZDOVars.s_playerID, 0L);
        }
    }
}
