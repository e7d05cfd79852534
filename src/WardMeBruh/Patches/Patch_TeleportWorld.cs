/*
 * Harmony patches on TeleportWorld that add ward-based portal rules. Interact opens a
 * configuration dialog when the use button is pressed with a modifier held and the player has
 * clearance, raising OnConfigurePortalRequested first. GetHoverText inserts a colored clearance
 * line and a configure hint, and reuses a single cached result while the portal, the vanilla text
 * and the minimum role stay the same. Teleport cancels travel when the ward around the origin or
 * destination portal has portal access enabled and the player lacks that portal's minimum role.
 * Blocked messages share one throttle timestamp across all portals.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using WardMeBruh.Models;
using WardMeBruh.Services;
using WardMeBruh.Configuration;
using WardMeBruh.UI;
using UnityEngine.InputSystem;
using static WardMeBruh.WardMeBruh;

namespace WardMeBruh.Patches
{
    [HarmonyPatch(typeof(TeleportWorld))]
    internal static class Patch_TeleportWorld
    {
        /// <summary>
        /// Raised with the portal just before the rename dialog opens, and only after the clearance
        /// check in InteractPrefix passes.
        /// </summary>
        public static event Action<TeleportWorld> OnConfigurePortalRequested;

        [HarmonyPatch(nameof(TeleportWorld.Interact))]
        [HarmonyPrefix]
        private static bool InteractPrefix(TeleportWorld __instance, Humanoid human, bool hold, bool alt)
        {
            // Returning false from a Harmony prefix skips the original, so every held interaction
            // on a portal is swallowed here before any other check.
            if (hold) return false;

            // Without a valid network view there is no ZDO to read, so the vanilla interaction
            // runs unchanged.
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
                return true;

            // While the ward window or the rename dialog is open, the press belongs to the UI and
            // must not also reach the portal.
            if (WardMainWindow.Instance != null && WardMainWindow.Instance.IsOpen)
                return false;

            if (EntityRenameDialog.Instance != null && EntityRenameDialog.Instance.IsOpen)
                return false;

            // A focused InputField means the key came from typing, so swallowing it keeps a typed
            // letter from acting on the portal.
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null)
            {
                InputField inputField = EventSystem.current.currentSelectedGameObject.GetComponent<InputField>();
                if (inputField != null)
                    return false;
            }

            Player player = human as Player;
            // Non-player humanoids get the vanilla behaviour.
            if (player == null) return true;

            PrivateArea ward = WardQueryService.GetCoveringWard(__instance.transform.position);
            long localPlayerId = player.GetPlayerID();

            // Either a held or a just-pressed state counts as the use press, from keyboard
            // bindings, joystick bindings or the gamepad south button.
            bool isUseButton = ZInput.GetButton("Use") || ZInput.GetButtonDown("Use") ||
                               ZInput.GetButton("JoyUse") || ZInput.GetButtonDown("JoyUse") ||
                               Gamepad.current != null && Gamepad.current.buttonSouth.wasPressedThisFrame;

            // The modifier counts as active from the alt argument, the gamepad alt bindings, the
            // left trigger or shoulder, or any Alt, Control or Shift key, so Shift plus use also
            // opens the dialog.
            bool isAltActive = alt ||
                               ZInput.GetButton("JoyAltKeys") || ZInput.GetButton("JoyLTrigger") || ZInput.GetButton("JoyAltPlace") ||
                               Gamepad.current != null && (Gamepad.current.leftTrigger.isPressed || Gamepad.current.leftShoulder.isPressed) ||
                               Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) ||
                               Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ||
                               Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            if (isUseButton && isAltActive)
            {
                // Inside a valid ward, clearance means holding at least the Resident role in that
                // ward; outside one, the portal piece must have been placed by this player or have
                // no recorded creator (creator 0).
                bool hasProperClearance = false;
                if (ward != null && ward.m_nview != null && ward.m_nview.IsValid())
                {
                    hasProperClearance = WardPermissions.HasRequiredRole(
                        ward.m_nview.GetZDO(),
                        localPlayerId,
                        WardRole.Resident
                    );
                }
                else
                {
                    // Exterior locality check for loose portals
                    Piece piece = __instance.GetComponent<Piece>();
                    hasProperClearance = piece != null &&
                        (piece.IsCreator() || piece.GetCreator() == localPlayerId || piece.GetCreator() == 0L);
                }

                if (hasProperClearance)
                {
                    // The ZDO read here exists because the network view was checked as valid
                    // above.
                    Log.Debug($"[UI] Player '{player.GetPlayerName()}' ({localPlayerId}) opening config dialog for Portal '{__instance.GetText()}' ({__instance.m_nview.GetZDO().m_uid})");
                    
                    // Dispatch invocation event
                    OnConfigurePortalRequested?.Invoke(__instance);
                    
                    EntityRenameDialog.Instance?.OpenForPortal(__instance);
                    
                    // Reached only with clearance; otherwise control falls to the final return
                    // true and vanilla Interact runs.
                    return false; // Suppress vanilla interaction
                }
            }

            return true;
        }

        /// <summary>
        /// Single-entry hover cache. Its key holds only the portal ZDO id, the vanilla text and the
        /// minimum role.
        /// </summary>
        private static ZDOID _cachedPortalId = ZDOID.None;
        private static string _cachedPortalBaseText = string.Empty;
        private static string _cachedPortalFinalText = string.Empty;
        /// <summary>
        /// Together with ZDOID.None, these starting values make the first hover a cache miss.
        /// </summary>
        private static int _cachedPortalMinRole = -1;

        [HarmonyPatch(nameof(TeleportWorld.GetHoverText))]
        [HarmonyPostfix]
        private static void GetHoverTextPostfix(TeleportWorld __instance, ref string __result)
        {
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;

            ZDO portalZdo = __instance.m_nview.GetZDO();
            // A portal without the key is treated as requiring Resident, the same default the
            // teleport check uses.
            int currentMinRole = portalZdo.GetInt(WardZdoKeys.PortalMinRole, (int)WardRole.Resident);

            // Cache hit check
            if (portalZdo.m_uid == _cachedPortalId &&
                string.Equals(__result, _cachedPortalBaseText, StringComparison.Ordinal) &&
                currentMinRole == _cachedPortalMinRole)
            {
                // The cached text already contains the clearance line and the hint, so it replaces
                // the vanilla result whole.
                __result = _cachedPortalFinalText;
                return;
            }

            // Saved before any edits, so the cache compares against what vanilla produced and not
            // against the decorated text.
            string vanillaText = __result;

            // 1. Find if covered by a Ward
            PrivateArea ward = WardQueryService.GetCoveringWard(__instance.transform.position);
            bool hasProperClearance = false;
            // Without a local player, the ID 0 is used for the role and feature checks.
            long localPlayerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;

            string clearanceText = string.Empty;
            if (ward != null && ward.m_nview != null && ward.m_nview.IsValid())
            {
                ZDO wardZdo = ward.m_nview.GetZDO();
                if (wardZdo is not null)
                {
                    // The label is green when portal access is off for this ward, as
                    // HasFeatureEnabled reports for the player, or when the player meets the
                    // portal's minimum role; otherwise it is red.
                    bool canTeleport = !WardQueryService.HasFeatureEnabled(wardZdo, WardZdoKeys.PortalAccess, localPlayerId) ||
                        WardPermissions.HasRequiredRole(wardZdo, localPlayerId, (WardRole)currentMinRole);

                    string color = canTeleport ? "#a3e635" : "#f87171"; // green or red
                    string roleName = WardRoleManager.GetRoleDisplayName(wardZdo, currentMinRole);
                    clearanceText = $"<color={color}>[{roleName} {"$wmb_clearance".Localize()}]</color>";

                    // The configure hint follows the same clearance rule as InteractPrefix:
                    // Resident in the ward, or the creator check outside one.
                    hasProperClearance = WardPermissions.HasRequiredRole(wardZdo, localPlayerId, WardRole.Resident);
                }
            }
            else
            {
                // Exterior locality check for loose portals
                Piece piece = __instance.GetComponent<Piece>();
                // Outside any ward no clearance line is added; only the hint can appear, and only
                // if the creator check passes.
                hasProperClearance = piece != null && (piece.IsCreator() || piece.GetCreator() == localPlayerId || piece.GetCreator() == 0L);
            }

            // 2. Cleanly inject clearance text right after first line
            clearanceText = clearanceText.TrimEnd([]);
            // Example: vanilla "Portal\n[E] Use" becomes "Portal\n<clearance>\n[E] Use"; text
            // without a newline gets the line appended at its end.
            if (!string.IsNullOrEmpty(clearanceText))
            {
                int firstNewline = __result.IndexOf('\n');
                if (firstNewline >= 0)
                {
                    __result = __result.Substring(0, firstNewline) + "\n" + clearanceText + __result.Substring(firstNewline);
                }
                else
                {
                    __result = __result + "\n" + clearanceText;
                }
            }

            // 3. Add configuration action hotkey
            if (hasProperClearance)
            {
                // Gamepad glyphs replace the key tokens while a gamepad is active; the $KEY_
                // tokens are resolved by Localization.Localize together with the rest of the line.
                string configAltHint = ZInput.IsGamepadActive() ? WardGamepadNavHelper.GetGamepadGlyph("LT") : "$KEY_AltPlace";
                string configHint = ZInput.IsGamepadActive() ? WardGamepadNavHelper.GetGamepadGlyph("A") : "$KEY_Use";
                string configureAction = Localization.instance.Localize($"\n[<color=yellow><b>{configAltHint} + {configHint}</b></color>] " + "$wmb_configure_portal".Localize());

                __result = __result + configureAction;
            }

            // Cache updated values
            _cachedPortalId = portalZdo.m_uid;
            // The undecorated text is stored as the key and the decorated text as the value.
            _cachedPortalBaseText = vanillaText;
            _cachedPortalFinalText = __result;
            _cachedPortalMinRole = currentMinRole;
        }

        /// <summary>
        /// Returns false to cancel the teleport when a ward with portal access enabled guards
        /// either end and the player lacks the required role; in every other case vanilla teleport
        /// runs.
        /// </summary>
        [HarmonyPatch(nameof(TeleportWorld.Teleport))]
        [HarmonyPrefix]
        private static bool TeleportPrefix(TeleportWorld __instance, Player player)
        {
            // A null Enabled entry counts as enabled.
            if (ConfigRegistry.Enabled is not null && !ConfigRegistry.Enabled.Value) return true;

            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return true;
            if (player == null) return true;

            long playerId = player.GetPlayerID();
            // A player ID of 0 skips all checks and lets the teleport through.
            if (playerId == 0) return true;

            // 1. Check Origin portal cover
            PrivateArea originWard = WardQueryService.GetCoveringWard(__instance.transform.position);
            if (originWard != null && originWard.m_nview != null && originWard.m_nview.IsValid())
            {
                ZDO wardZdo = originWard.m_nview.GetZDO();
                // The origin check compares the player's role in the covering ward with the
                // minimum role stored on this origin portal.
                if (wardZdo != null && WardQueryService.HasFeatureEnabled(wardZdo, WardZdoKeys.PortalAccess, playerId))
                {
                    // Here, as in the hover text, a missing minimum role defaults to Resident.
                    WardRole minRole = (WardRole)__instance.m_nview.GetZDO().GetInt(WardZdoKeys.PortalMinRole, (int)WardRole.Resident);
                    if (!WardPermissions.HasRequiredRole(wardZdo, playerId, minRole))
                    {
                        NotifyBlocked(player, "$wmb_msg_portal_blocked_local".Localize());
                        return false;
                    }
                }
            }

            // 2. Check Destination portal cover
            ZDOID destPortalId = __instance.m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            // An unlinked portal has no destination to check.
            if (destPortalId != ZDOID.None)
            {
                // The destination position is read from the ZDO, so the check works even when the
                // destination portal is not instantiated.
                ZDO destPortalZdo = ZDOMan.instance?.GetZDO(destPortalId);
                if (destPortalZdo != null)
                {
                    Vector3 destPos = destPortalZdo.GetPosition();
                    PrivateArea destWard = WardQueryService.GetCoveringWard(destPos);
                    if (destWard != null && destWard.m_nview != null && destWard.m_nview.IsValid())
                    {
                        ZDO destWardZdo = destWard.m_nview.GetZDO();
                        if (destWardZdo != null && WardQueryService.HasFeatureEnabled(destWardZdo, WardZdoKeys.PortalAccess, playerId))
                        {
                            // The destination check uses the destination portal's own minimum
                            // role, not the origin's.
                            WardRole minRole = (WardRole)destPortalZdo.GetInt(WardZdoKeys.PortalMinRole, (int)WardRole.Resident);
                            if (!WardPermissions.HasRequiredRole(destWardZdo, playerId, minRole))
                            {
                                NotifyBlocked(player, "$wmb_msg_portal_blocked_dest".Localize());
                                return false; // Block teleport
                            }
                        }
                    }
                    else
                    {
                        // Fallback registry check for unloaded ZDO corner case
                        KnownWard knownDest = WardRegistryManager.Instance.GetWardCoveringPoint(destPos);
                        // When no loaded ward covers the destination, the registry's covering
                        // entry is used instead; if no entry is found or its ZDO is unavailable,
                        // the teleport proceeds.
                        if (knownDest != null)
                        {
                            ZDO knownWardZdo = ZDOMan.instance.GetZDO(knownDest.Id);
                            if (knownWardZdo != null && WardQueryService.HasFeatureEnabled(knownWardZdo, WardZdoKeys.PortalAccess, playerId))
                            {
                                WardRole minRole = (WardRole)destPortalZdo.GetInt(WardZdoKeys.PortalMinRole, (int)WardRole.Resident);
                                if (!WardPermissions.HasRequiredRole(knownWardZdo, playerId, minRole))
                                {
                                    NotifyBlocked(player, "$wmb_msg_portal_blocked_dest".Localize());
                                    return false;
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// A single timestamp shared by all portals and both blocked messages.
        /// </summary>
        private static float _lastNotifyTime = 0f;

        private static void NotifyBlocked(Player player, string message)
        {
            // Shows at most one message every 2 seconds: a block at time 10.0 shows, one at 11.5
            // is suppressed (1.5 is not over 2), and one at 12.1 shows.
            if (Time.time - _lastNotifyTime > 2f)
            {
                _lastNotifyTime = Time.time;
                player.Message(MessageHud.MessageType.Center, message);
            }
        }
    }
}
