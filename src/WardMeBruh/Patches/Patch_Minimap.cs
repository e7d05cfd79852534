/*
 * Shows the local player's registered wards as Icon3 pins on the minimap, and lets a left click on
 * one of those pins fast-travel there. A postfix on UpdatePins compares a ZDOID-to-pin cache with
 * WardRegistryManager on each call and adds, moves, renames and removes pins to match. The click
 * prefix looks pins up in that same cache and hands the ward to TryFastTravel, which checks
 * carried items before teleporting.
 */
using HarmonyLib;
using WardMeBruh.Models;
using WardMeBruh.Services;
using System.Collections.Generic;
using UnityEngine;
using WardMeBruh.Configuration;
using WardMeBruh.UI;

namespace WardMeBruh.Patches
{
    /// <summary>
    /// Integrates Spirit Ward markers directly into the Valheim Minimap's native Map Pins list.
    /// </summary>
    [HarmonyPatch(typeof(Minimap))]
    internal static class Patch_Minimap
    {
        /// <summary>
        /// Holds the pins this patch created, keyed by ward ZDOID; the click prefix only recognizes
        /// pins found here.
        /// </summary>
        private static readonly Dictionary<ZDOID, Minimap.PinData> s_wardPins = new Dictionary<ZDOID, Minimap.PinData>();

        /// <summary>
        /// The minimap the cached pins are on; the minimap of a new session starts with none cached.
        /// </summary>
        private static Minimap s_pinsMinimap;

        [HarmonyPatch("UpdatePins")]
        [HarmonyPostfix]
        private static void Postfix_UpdatePins(Minimap __instance)
        {
            // A different Minimap instance means the cached pins belong to an older map, so the
            // cache is dropped without calling RemovePin on the new map.
            if (s_pinsMinimap != __instance)
            {
                s_wardPins.Clear();
                s_pinsMinimap = __instance;
            }

            if (ConfigRegistry.Enabled != null && !ConfigRegistry.Enabled.Value)
            {
                // When the mod is disabled, every pin this patch added is removed, and the map has
                // none of them until the mod is enabled again.
                if (s_wardPins.Count > 0)
                {
                    foreach (KeyValuePair<ZDOID, Minimap.PinData> kvp in s_wardPins)
                    {
                        __instance.RemovePin(kvp.Value);
                    }
                    s_wardPins.Clear();
                }
                return;
            }

            if (Player.m_localPlayer == null)
            {
                return;
            }

            long localPlayerId = Player.m_localPlayer.GetPlayerID();

            var playerWards = WardRegistryManager.Instance.GetPlayerWards(localPlayerId);
            // This set is filled during the pass below, so that cached pins whose ward is no
            // longer registered can be found afterwards.
            var registeredWardIds = new HashSet<ZDOID>();

            for (int i = 0; i < playerWards.Count; i++)
            {
                KnownWard ward = playerWards[i];
                registeredWardIds.Add(ward.Id);

                if (!s_wardPins.TryGetValue(ward.Id, out Minimap.PinData pin))
                {
                    string displayLabel = string.IsNullOrEmpty(ward.Name) ? "$wmb_ward".Localize() : ward.Name;
                    pin = __instance.AddPin(ward.Position, Minimap.PinType.Icon3, displayLabel, false, false);
                    s_wardPins[ward.Id] = pin;
                }
                else
                {
                    pin.m_pos = ward.Position;
                    pin.m_name = string.IsNullOrEmpty(ward.Name) ? "$wmb_ward".Localize() : ward.Name;
                }
            }

            // Orphans are collected first and removed after the loop, because removing from
            // s_wardPins while enumerating it would throw. Example: the cache holds A and C and
            // the registry returns A and B; A is updated, B gets a new pin, and C's pin is
            // removed.
            var orphanIds = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, Minimap.PinData> kvp in s_wardPins)
            {
                if (!registeredWardIds.Contains(kvp.Key))
                {
                    __instance.RemovePin(kvp.Value);
                    orphanIds.Add(kvp.Key);
                }
            }

            for (int j = 0; j < orphanIds.Count; j++)
            {
                s_wardPins.Remove(orphanIds[j]);
            }
        }

        /// <summary>
        /// A left click on one of this patch's ward pins on the open map fast-travels there when
        /// the ward has the FastTravel feature (Hagalaz); any other click stays vanilla.
        /// </summary>
        [HarmonyPatch("OnMapLeftClick")]
        [HarmonyPrefix]
        private static bool Prefix_OnMapLeftClick(Minimap __instance)
        {
            // Takes the pin nearest the clicked world point, within m_removeRadius scaled by
            // m_largeZoom.
            Minimap.PinData pin = __instance.GetClosestPin(__instance.ScreenToWorldPoint(Input.mousePosition), __instance.m_removeRadius * __instance.m_largeZoom);
            foreach (KeyValuePair<ZDOID, Minimap.PinData> kvp in s_wardPins)
            {
                // A matching pin whose ward lacks the FastTravel unlock for this player does not
                // match here, so the click ends in vanilla handling.
                if (kvp.Value == pin && Player.m_localPlayer != null &&
                    WardProgressionService.IsFeatureUnlocked(ZDOMan.instance?.GetZDO(kvp.Key), WardFeature.FastTravel, Player.m_localPlayer.GetPlayerID()))
                {
                    // Vanilla click handling is skipped only when the teleport started; a missing
                    // KnownWard or a blocked teleport lets vanilla run.
                    return !TryFastTravel(WardRegistryManager.Instance.GetKnownWard(kvp.Key));
                }
            }
            return true;
        }

        public static bool TryFastTravel(KnownWard targetWard)
        {
            if (ConfigRegistry.Enabled != null && !ConfigRegistry.Enabled.Value)
            {
                return false;
            }

            if (Player.m_localPlayer == null || targetWard == null)
            {
                return false;
            }

            Player player = Player.m_localPlayer;

            // Respect the native Humanoid IsTeleportable check for carried items
            if (!player.IsTeleportable(ConfigRegistry.AllowOreFastTravel.Value))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                return false;
            }

            // Lands the player one unit above the ward's stored position rather than exactly on
            // it.
            Vector3 destination = targetWard.Position + (Vector3.up * 1.0f);
            player.TeleportTo(destination, Quaternion.identity, true);
            return true;
        }
    }
}
