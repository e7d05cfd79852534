/*
 * Harmony patches apply ward features to vanilla game classes. Ghost wards hide static targets
 * from monsters, tamed animals are shielded from damage, weather-roof wards count as cover, and
 * spawn suppression cancels creature spawns. Containers and doors get role-gated interaction, a
 * modifier+Use rename dialog, and hover text that shows a custom name, a clearance badge and a
 * configure hint. That hover text is cached for the most recently hovered object. The shared flag
 * Patch_PrivateArea.s_pieceAccessGranted is set in Interact and GetHoverText prefixes and cleared
 * in the matching postfixes, so it holds only while the vanilla method runs. Doors also feed the
 * auto-close service and filter open requests that arrive just after a close.
 */
using System;
using System.Collections.Generic;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Services;
using WardMeBruh.Networking;
using WardMeBruh.UI;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace WardMeBruh.Patches
{
    /// <summary>
    /// Prevents monsters from seeing static targets inside an active Ghost Ward area.
    ///
    /// Implemented as a Harmony patch on BaseAI.CanSeeTarget(StaticTarget).
    /// </summary>
    [HarmonyPatch(typeof(BaseAI))]
    internal static class Patch_BaseAI
    {
        /// <summary>
        /// Setting __result to false and returning false makes the monster fail to see the target
        /// without running vanilla. A null target goes straight to vanilla.
        /// </summary>
        [HarmonyPatch("CanSeeTarget", typeof(StaticTarget))]
        [HarmonyPrefix]
        private static bool Prefix_CanSeeTarget(StaticTarget target, ref bool __result)
        {
            if (target == null) return true;

            // Cheap global early-out - if no Ghost Ward in the world is actively in
            // repulse mode, fall through to vanilla without doing any further work.
            // The vast majority of CanSeeTarget calls will hit this path.
            if (!WardQueryService.HasAnyActiveGhostBase()) return true;

            // Hide from monsters if the target is INSIDE the active Ghost Ward area
            Vector3 pos = target.GetCenter();
            // The GhostBase feature is checked at the target's center with player id 0L. A
            // covering ward that has it enabled answers "not visible".
            if (WardQueryService.HasFeatureEnabled(pos, WardZdoKeys.GhostBase, 0L))
            {
                __result = false;
                return false; // skip original
            }

            return true; // run original
        }
    }

    /// <summary>
    /// HARMONY PATCH: Character.RPC_Damage Combat Defense Layer
    /// Blocks damage to tamed or taming animals inside an enabled ward, unless it comes
    /// from a player with Resident clearance.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Patch_CharacterDamage
    {
        /// <summary>
        /// Returning false drops the hit entirely. Checks run cheapest first: taming state, then an
        /// enabled covering ward (radius 0), then the attacker type.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(Character __instance, HitData hit)
        {
            // Bypass if the target animal is not tamed or being tamed
            if (!WardQueryService.IsTamedOrTaming(__instance)) return true;

            PrivateArea ward = WardQueryService.GetCoveringWard(__instance.transform.position, 0f);
            // A ward that covers the animal but is disabled gives no protection, so vanilla damage
            // applies.
            if (ward == null || !ward.IsEnabled()) return true; // No covering ward, proceed

            string animalState = __instance.IsTamed() ? "tamed" : "taming";
            Character attacker = hit.GetAttacker();
            // For a player attacker, the result depends only on ward access at Resident level.
            // Other attackers fall through to the block below.
            if (attacker is Player player)
            {
                if (!WardPermissions.HasAccess(ward, player.GetPlayerID(), WardRole.Resident))
                {
                    WardMeBruh.Log.Debug($"[Damage Blocked] Prevented attack on {animalState} {__instance.name} by unauthorized player '{player.GetPlayerName()}' ({player.GetPlayerID()}) in Ward {ward.m_nview.GetZDO().m_uid}");
                    return false; // Block the original method, the animal takes no damage
                }
                return true; // Authorized players proceed to the normal damage logic
            }

            // A null attacker is logged as "environmental". It is blocked just like a creature
            // attacker.
            WardMeBruh.Log.Debug($"[Damage Blocked] Prevented {(attacker != null ? attacker.name : "environmental")} damage to {animalState} {__instance.name} in protected ward area");
            return false; // Non-player and environmental damage is blocked as well
        }
    }

    /// <summary>
    /// HARMONY PATCH: Container access control, renaming and hover text
    /// </summary>
    [HarmonyPatch(typeof(Container))]
    internal static class Patch_Container
    {
        /// <summary>
        /// This list holds each Container that ran Awake, once, guarded by a linear Contains check.
        /// Nothing here removes entries, so destroyed containers can remain in the list.
        /// </summary>
        public static readonly List<Container> AllContainers = new List<Container>();
        /// <summary>
        /// Subscribers hear a rename request just before the rename dialog opens.
        /// </summary>
        public static event System.Action<Container> OnRenameContainerRequested;

        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        private static void AwakePostfix(Container __instance)
        {
            if (__instance != null && !AllContainers.Contains(__instance))
            {
                AllContainers.Add(__instance);
            }
        }

        /// <summary>
        /// These fields form a single-entry hover-text cache for the last container shown. The key
        /// is the ZDO id, the vanilla text, the custom name, the min role and the fuel flag. The -1
        /// and None starting values keep the first lookup from matching.
        /// </summary>
        private static ZDOID _cachedContainerId = ZDOID.None;
        private static string _cachedBaseText = string.Empty;
        private static string _cachedFinalText = string.Empty;
        private static int _cachedMinRole = -1;
        private static string _cachedCustomName = string.Empty;

        [HarmonyPatch("Interact")]
        [HarmonyPrefix]
        private static bool InteractPrefix(Container __instance, Humanoid character, bool hold, bool alt)
        {
            // A held Use press does nothing on containers; vanilla is skipped.
            if (hold) return false;

            // Without a valid network view there is no ZDO to read, so vanilla handles the call.
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                return true;
            }

            // Suppress Container interactions when our map explorer or rename dialog is open.
            // Because the cursor unlocks during text entry/menu manipulation, external raycast 
            // interactions in Valheim's base code can fire erroneously and lock the crafting station.
            if (WardMainWindow.Instance != null && WardMainWindow.Instance.IsOpen)
            {
                // This guard, the dialog guard and the input-field guard below each skip vanilla,
                // so a stray interaction while typing or browsing menus cannot open the chest.
                return false;
            }

            if (EntityRenameDialog.Instance != null && EntityRenameDialog.Instance.IsOpen)
            {
                return false;
            }

            // Suppress hardware key presses if an InputField (e.g. chat, sign, or map markers) is focused
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null && 
                EventSystem.current.currentSelectedGameObject.GetComponent<InputField>() != null)
            {
                return false;
            }

            // Non-player characters bypass all ward rules and reach vanilla unchanged.
            if (!(character is Player player))
            {
                return true;
            }

            PrivateArea ward = WardQueryService.GetCoveringWard(__instance.transform.position, 0f);
            long playerId = player.GetPlayerID();

            // Evaluate multi-layer gamepad and keyboard modifier input states
            bool useKeyDown = ZInput.GetButton("Use") || ZInput.GetButtonDown("Use") || ZInput.GetButton("JoyUse") || ZInput.GetButtonDown("JoyUse") || 
                              (Gamepad.current != null && Gamepad.current.buttonSouth.wasPressedThisFrame);
                              
            // The alt modifier counts as held through any of three ZInput joystick bindings or a
            // raw gamepad left trigger or left shoulder.
            bool altKeyDown = ZInput.GetButton("JoyAltKeys") || ZInput.GetButton("JoyLTrigger") || ZInput.GetButton("JoyAltPlace") || 
                              (Gamepad.current != null && (Gamepad.current.leftTrigger.isPressed || Gamepad.current.leftShoulder.isPressed));
                              
            // Any Ctrl, Alt or Shift key on either side counts as the keyboard modifier, so
            // Shift+Use also asks for renaming.
            bool kbCtrlAltDown = UnityEngine.Input.GetKey(KeyCode.LeftControl) || UnityEngine.Input.GetKey(KeyCode.RightControl) || 
                                 UnityEngine.Input.GetKey(KeyCode.LeftAlt) || UnityEngine.Input.GetKey(KeyCode.RightAlt) || 
                                 UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift);

            // Fallback command interception in case Valheim swallows the modifier/key events
            if (useKeyDown && (alt || altKeyDown || kbCtrlAltDown))
            {
                // Outside a ward, rename rights go to the piece's creator, or to anyone when the
                // creator id is 0. Inside a ward, the player needs Resident on the ward's ZDO.
                bool hasResidentRole = false;
                if (ward != null)
                {
                    hasResidentRole = WardPermissions.HasRequiredRole(ward.m_nview.GetZDO(), playerId, WardRole.Resident);
                }
                else
                {
                    var piece = __instance.GetComponent<Piece>();
                    hasResidentRole = piece != null && (piece.IsCreator() || piece.GetCreator() == playerId || piece.GetCreator() == 0);
                }

                if (hasResidentRole)
                {
                    string customName = __instance.m_nview.GetZDO().GetString(WardZdoKeys.ContainerName, "Chest");
                    WardMeBruh.Log.Debug($"[UI] Player '{player.GetPlayerName()}' ({playerId}) opening rename dialog for Container '{customName}' ({__instance.m_nview.GetZDO().m_uid})");
                    // Returning false after opening the dialog keeps the chest itself from
                    // opening. Without Resident rights, the modifier press falls through to the
                    // normal access check.
                    OnRenameContainerRequested?.Invoke(__instance);
                    EntityRenameDialog.Instance?.OpenForContainer(__instance);
                    return false;
                }
            }

            if (ward != null)
            {
                ZDO wardZdo = ward.m_nview.GetZDO();
                ZDO containerZdo = __instance.m_nview.GetZDO();

                // An unset min role reads as Resident. This value and the player's role only feed
                // the log lines; CanAccessContainer makes the decision.
                WardRole minRole = (WardRole)containerZdo.GetInt(WardZdoKeys.ContainerMinRole, (int)WardRole.Resident);
                WardRole playerRole = WardPermissions.GetPlayerRole(wardZdo, playerId);
                string customName = containerZdo.GetString(WardZdoKeys.ContainerName, "Chest");
                string wardName = wardZdo.GetString(WardZdoKeys.CustomName, "Ward");

                if (!WardPermissions.CanAccessContainer(containerZdo, wardZdo, playerId))
                {
                    WardMeBruh.Log.Debug($"[Access DENIED] Player '{player.GetPlayerName()}' ({playerId}, Role: {playerRole}) denied access to Container '{customName}' ({containerZdo.m_uid}) in Ward '{wardName}' ({wardZdo.m_uid}). Required Role: {minRole}");
                    // "$msg_privatezone" is a localization token that the message HUD shows
                    // centered on screen.
                    character.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                    return false;
                }
                else
                {
                    // The granted result lasts for the vanilla Interact call so Patch_PrivateArea
                    // can honor it; the postfix clears it. It stays false when the ward is
                    // disabled.
                    Patch_PrivateArea.s_pieceAccessGranted = ward.IsEnabled();
                    WardMeBruh.Log.Debug($"[Access GRANTED] Player '{player.GetPlayerName()}' ({playerId}, Role: {playerRole}) opened Container '{customName}' ({containerZdo.m_uid}) in Ward '{wardName}' ({wardZdo.m_uid}). Required Role: {minRole}");
                }
            }

            return true;
        }

        /// <summary>
        /// Harmony runs this postfix even when the prefix skipped the original, so the flag cannot
        /// leak into a later call.
        /// </summary>
        [HarmonyPatch("Interact")]
        [HarmonyPostfix]
        private static void InteractPostfix() => Patch_PrivateArea.s_pieceAccessGranted = false;

        /// <summary>
        /// Inside an enabled ward, the chest's own minimum role answers the game's guard-stone
        /// check in its hover text.
        /// </summary>
        [HarmonyPatch("GetHoverText")]
        [HarmonyPrefix]
        private static void GetHoverTextPrefix(Container __instance) =>
            Patch_PrivateArea.s_pieceAccessGranted = Patch_PrivateArea.LocalPlayerGrantedInEnabledWard(__instance, __instance.m_nview, WardPermissions.CanAccessContainer);

        /// <summary>
        /// The flag is cleared first, whatever happens next, because the prefix set it only for the
        /// vanilla GetHoverText call.
        /// </summary>
        [HarmonyPatch("GetHoverText")]
        [HarmonyPostfix]
        private static void GetHoverTextPostfix(Container __instance, ref string __result)
        {
            Patch_PrivateArea.s_pieceAccessGranted = false;
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                return;
            }

            ZDO zdo = __instance.m_nview.GetZDO();
            string customName = zdo.GetString(WardZdoKeys.ContainerName, string.Empty);
            int minRole = zdo.GetInt(WardZdoKeys.ContainerMinRole, (int)WardRole.Resident);
            bool isFuel = zdo.GetBool(WardZdoKeys.ContainerIsFuel, false);

            string baseText = __result;
            // A cache hit returns the stored text without localization or ward lookups. The key
            // does not include the ward or the player's role.
            if (zdo.m_uid == _cachedContainerId &&
                string.Equals(baseText, _cachedBaseText, StringComparison.Ordinal) &&
                string.Equals(customName, _cachedCustomName, StringComparison.Ordinal) &&
                minRole == _cachedMinRole &&
                isFuel == _cachedIsFuel)
            {
                __result = _cachedFinalText;
                return;
            }

            // 2. Resolve base translated name for replacement targeting
            string baseNameTranslated = Localization.instance.Localize(__instance.m_name);
            // If the container's own name localizes to nothing, the Piece name is used as the text
            // to find and replace.
            if (string.IsNullOrEmpty(baseNameTranslated))
            {
                var piece = __instance.GetComponent<Piece>();
                if (piece != null)
                {
                    baseNameTranslated = Localization.instance.Localize(piece.m_name);
                }
            }

            // 3. Apply custom name tag and fuel marker
            bool hasCustomName = !string.IsNullOrEmpty(customName) && !customName.Equals("Container", StringComparison.OrdinalIgnoreCase);
            // A custom name equal to "Container" in any letter case counts as no custom name, so
            // the translated base name is kept as the token.
            string replacementToken = hasCustomName ? "<color=#fbbf24><b>" + customName + "</b></color>" : baseNameTranslated;
            if (isFuel)
            {
                // Fuel containers get a flame marker in front of the token, whether or not a
                // custom name is set.
                replacementToken = "[<color=#ea580c>🔥</color>] " + replacementToken;
            }

            // Only the first occurrence of the base name is replaced. For example, "Chest\n[E]
            // Open" with the custom name Loot becomes the colored "Loot" followed by "\n[E] Open".
            // If the base name is missing, the token is put on its own first line.
            if (hasCustomName || isFuel)
            {
                int baseNamePos = -1;
                if (!string.IsNullOrEmpty(baseNameTranslated))
                {
                    baseNamePos = __result.IndexOf(baseNameTranslated, StringComparison.Ordinal);
                }

                if (baseNamePos >= 0)
                {
                    __result = __result.Substring(0, baseNamePos) + replacementToken + __result.Substring(baseNamePos + baseNameTranslated.Length);
                }
                else
                {
                    __result = replacementToken + "\n" + __result;
                }
            }
            // 4. Check ward access and role requirements
            PrivateArea ward = WardQueryService.GetCoveringWard(__instance.transform.position, 0f);
            // With no local player, id 0 is used for every permission check below.
            long playerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
            bool hasResidentRole;
            string roleSuffix = string.Empty;

            if (ward != null)
            {
                ZDO wardZdo = ward.m_nview.GetZDO();

                // The clearance badge appears only when the rank differs from the default, Resident,
                // and it is green when the local player can open the container and red otherwise.
                if (minRole != (int)WardRole.Resident)
                {
                    // The badge color comes from CanAccessContainer for the local player: green
                    // when the player can open the container, red when not. The label is the
                    // ward's display name for the required rank.
                    string lockColorHex = WardPermissions.CanAccessContainer(zdo, wardZdo, playerId) ? "#a3e635" : "#f87171";
                    string lockText = WardRoleManager.GetRoleDisplayName(wardZdo, minRole);
                    roleSuffix += $"<color={lockColorHex}>[{lockText} {"$wmb_clearance".Localize()}]</color>";
                }

                hasResidentRole = WardPermissions.HasRequiredRole(wardZdo, playerId, WardRole.Resident);
            }
            else
            {
                var piece = __instance.GetComponent<Piece>();
                // Outside a ward, the configure hint uses the same creator rule as the rename
                // shortcut in Interact.
                hasResidentRole = piece != null && (piece.IsCreator() || piece.GetCreator() == playerId || piece.GetCreator() == 0);
            }

            roleSuffix = roleSuffix.TrimEnd();

            if (!string.IsNullOrEmpty(roleSuffix))
            {
                // The badge is inserted after the first line, so "Loot\n[E] Open" becomes
                // "Loot\n<badge>\n[E] Open". Single-line text gets the badge appended on a new
                // line.
                int firstLineBreak = __result.IndexOf('\n');
                if (firstLineBreak >= 0)
                {
                    __result = __result.Substring(0, firstLineBreak) + "\n" + roleSuffix + __result.Substring(firstLineBreak);
                }
                else
                {
                    __result += "\n" + roleSuffix;
                }
            }

            if (hasResidentRole)
            {
                // On a gamepad, glyphs for LT and A are shown. On keyboard, the $KEY_ tokens are
                // resolved by the Localize call that wraps the whole hint.
                string altStr = ZInput.IsGamepadActive() ? WardGamepadNavHelper.GetGamepadGlyph("LT") : "$KEY_AltPlace";
                string useStr = ZInput.IsGamepadActive() ? WardGamepadNavHelper.GetGamepadGlyph("A") : "$KEY_Use";
                string suffix = Localization.instance.Localize("\n[<color=yellow><b>" + altStr + " + " + useStr + "</b></color>] " + "$wmb_configure_chest".Localize());
                __result += suffix;
            }

            // The stored base text is the vanilla output from before any change, because the next
            // call compares that, not the decorated result.
            _cachedContainerId = zdo.m_uid;
            _cachedBaseText = baseText;
            _cachedFinalText = __result;
            _cachedMinRole = minRole;
            _cachedIsFuel = isFuel;
            _cachedCustomName = customName;
        }

        private static bool _cachedIsFuel;
    }

    /// <summary>
    /// HARMONY PATCH: CookingStation Tracker
    /// </summary>
    [HarmonyPatch(typeof(CookingStation))]
    internal static class Patch_CookingStation
    {
        /// <summary>
        /// Same tracking as the container list: each CookingStation is added once at Awake, and
        /// nothing here removes it.
        /// </summary>
        public static readonly List<CookingStation> AllCookingStations = new List<CookingStation>();

        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        private static void AwakePostfix(CookingStation __instance)
        {
            if (__instance != null && !AllCookingStations.Contains(__instance))
            {
                AllCookingStations.Add(__instance);
            }
        }
    }

    /// <summary>
    /// HARMONY PATCH: Cover.IsUnderRoof Weather Roof Protection
    /// </summary>
    [HarmonyPatch(typeof(Cover), "IsUnderRoof")]
    internal static class Patch_Cover
    {
        [HarmonyPostfix]
        private static void Postfix(Vector3 startPos, ref bool __result)
        {
            // This postfix only turns an uncovered result into covered; it never removes vanilla
            // cover.
            if (__result)
            {
                return;
            }

            // Guard against null under headless dedicated server mode
            if (ConfigRegistry.Enabled != null && !ConfigRegistry.Enabled.Value)
            {
                return;
            }

            // Evaluate if the position is inside an active Weather Roof Ward
            // for the local player.
            long pid = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
            // A missing Enabled entry does not stop this check. The WeatherRoof feature is checked
            // at the start position with the local player's id, or 0 when there is none.
            if (WardQueryService.HasFeatureEnabled(startPos, WardZdoKeys.WeatherRoof, pid))
            {
                __result = true;
            }
        }
    }

    /// <summary>
    /// HARMONY PATCH: CreatureSpawner.Spawn Spawn Suppress Layer
    /// </summary>
    [HarmonyPatch(typeof(CreatureSpawner))]
    internal static class Patch_CreatureSpawner
    {
        [HarmonyPatch("Spawn")]
        [HarmonyPrefix]
        private static bool Prefix_Spawn(CreatureSpawner __instance, ref ZNetView __result)
        {
            // Inside a ward with spawn suppression, the spawn is skipped and the caller receives a
            // null ZNetView.
            if (__instance != null && WardQueryService.HasFeatureEnabled(__instance.transform.position, WardZdoKeys.SpawnSuppress, 0L))
            {
                __result = null;
                return false; // Skip vanilla Spawn logic
            }
            return true; // Run vanilla Spawn logic
        }
    }

    /// <summary>
    /// HARMONY PATCH: Door access control, auto-close scheduling & per-door rename
    /// Cancels or queues auto-close when a door is toggled, and allows configuring
    /// custom individual door names (Alt + Use).
    /// </summary>
    [HarmonyPatch(typeof(Door))]
    internal static class Patch_Door
    {
        /// <summary>
        /// This maps each door's ZDO id to the Time.time of its last close. RPC_UseDoor reads it to
        /// drop open requests that arrive right after a close.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ZDOID, float> _doorCloseTimestamps = new System.Collections.Generic.Dictionary<ZDOID, float>();

        [HarmonyPatch("Interact")]
        [HarmonyPrefix]
        private static bool InteractPrefix(Door __instance, Humanoid character, bool hold, bool alt)
        {
            // As with containers, a held Use press is swallowed without running vanilla.
            if (hold) return false;

            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                return true;
            }

            // Suppress Door interactions when our map explorer or rename dialog is open.
            if (WardMainWindow.Instance != null && WardMainWindow.Instance.IsOpen)
            {
                return false;
            }

            if (EntityRenameDialog.Instance != null && EntityRenameDialog.Instance.IsOpen)
            {
                return false;
            }

            // Suppress hardware key presses if an InputField (e.g. chat, sign, or map markers) is focused
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null && 
                EventSystem.current.currentSelectedGameObject.GetComponent<InputField>() != null)
            {
                return false;
            }

            // Non-player users skip ward checks and get the vanilla door behavior.
            if (!(character is Player player))
            {
                return true;
            }

            PrivateArea ward = WardQueryService.GetCoveringWard(__instance.transform.position, 0f);
            long playerId = player.GetPlayerID();

            // Evaluate multi-layer gamepad and keyboard modifier input states
            bool useKeyDown = ZInput.GetButton("Use") || ZInput.GetButtonDown("Use") || ZInput.GetButton("JoyUse") || ZInput.GetButtonDown("JoyUse") || 
                              (Gamepad.current != null && Gamepad.current.buttonSouth.wasPressedThisFrame);
                              
            bool altKeyDown = ZInput.GetButton("JoyAltKeys") || ZInput.GetButton("JoyLTrigger") || ZInput.GetButton("JoyAltPlace") || 
                              (Gamepad.current != null && (Gamepad.current.leftTrigger.isPressed || Gamepad.current.leftShoulder.isPressed));
                              
            bool kbCtrlAltDown = UnityEngine.Input.GetKey(KeyCode.LeftControl) || UnityEngine.Input.GetKey(KeyCode.RightControl) || 
                                 UnityEngine.Input.GetKey(KeyCode.LeftAlt) || UnityEngine.Input.GetKey(KeyCode.RightAlt) || 
                                 UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift);

            // Fallback command interception in case Valheim swallows the modifier/key events
            if (useKeyDown && (alt || altKeyDown || kbCtrlAltDown))
            {
                // The rename rights follow the same rule as containers: Resident in a covering
                // ward, or creator or unowned piece outside one.
                bool hasResidentRole = false;
                if (ward != null)
                {
                    hasResidentRole = WardPermissions.HasRequiredRole(ward.m_nview.GetZDO(), playerId, WardRole.Resident);
                }
                else
                {
                    var piece = __instance.GetComponent<Piece>();
                    hasResidentRole = piece != null && (piece.IsCreator() || piece.GetCreator() == playerId || piece.GetCreator() == 0);
                }

                if (hasResidentRole)
                {
                    string customName = __instance.m_nview.GetZDO().GetString(WardZdoKeys.DoorName, "Door");
                    WardMeBruh.Log.Debug($"[UI] Player '{player.GetPlayerName()}' ({playerId}) opening rename dialog for Door '{customName}' ({__instance.m_nview.GetZDO().m_uid})");
                    OnRenameDoorRequested?.Invoke(__instance);
                    EntityRenameDialog.Instance?.OpenForDoor(__instance);
                    return false;
                }
            }

            if (ward != null)
            {
                ZDO wardZdo = ward.m_nview.GetZDO();
                ZDO doorZdo = __instance.m_nview.GetZDO();

                // Doors default to Guest rather than Resident when no min role is stored.
                // CanOpenDoor makes the real decision; this value is only logged.
                WardRole minRole = (WardRole)doorZdo.GetInt(WardZdoKeys.DoorMinRole, (int)WardRole.Guest);
                WardRole playerRole = WardPermissions.GetPlayerRole(wardZdo, playerId);
                string customName = doorZdo.GetString(WardZdoKeys.DoorName, "Door");
                string wardName = wardZdo.GetString(WardZdoKeys.CustomName, "Ward");

                if (!WardPermissions.CanOpenDoor(doorZdo, wardZdo, playerId))
                {
                    WardMeBruh.Log.Debug($"[Access DENIED] Player '{player.GetPlayerName()}' ({playerId}, Role: {playerRole}) denied access to Door '{customName}' ({doorZdo.m_uid}) in Ward '{wardName}' ({wardZdo.m_uid}). Required Role: {minRole}");
                    character.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                    return false;
                }
                else
                {
                    // The granted flag spans only the vanilla Interact call and is false for a
                    // disabled ward.
                    Patch_PrivateArea.s_pieceAccessGranted = ward.IsEnabled();
                    WardMeBruh.Log.Debug($"[Access GRANTED] Player '{player.GetPlayerName()}' ({playerId}, Role: {playerRole}) opened Door '{customName}' ({doorZdo.m_uid}) in Ward '{wardName}' ({wardZdo.m_uid}). Required Role: {minRole}");
                }
            }

            return true;
        }

        [HarmonyPatch("Interact")]
        [HarmonyPostfix]
        private static void InteractPostfix(Door __instance)
        {
            // After vanilla Interact, the door's ZDO state tells which way it moved. State 0 means
            // closed.
            Patch_PrivateArea.s_pieceAccessGranted = false;
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                return;
            }

            // A closed door cancels any pending auto-close.
            ZDO zdo = __instance.m_nview.GetZDO();
            if (zdo.GetInt(ZDOVars.s_state, 0) == 0)
            {
                // Closing a door by hand removes it from the auto-close queue, so no close is
                // attempted later.
                AutoDoorService.Instance.CancelDoorClose(__instance);
                return;
            }

            // An open door is queued for auto-close if its covering ward has the feature enabled.
            PrivateArea ward = WardQueryService.GetCoveringWard(__instance.transform.position, 0f);
            if (ward == null)
            {
                return;
            }

            ZDO wardZdo = ward.m_nview.GetZDO();
            long pid = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
            // The AutoCloseDoors feature is checked on the covering ward's ZDO for the local
            // player (id 0 when there is none) before queuing.
            if (!WardQueryService.HasFeatureEnabled(wardZdo, WardZdoKeys.AutoCloseDoors, pid))
            {
                return;
            }

            AutoDoorService.Instance.QueueDoorClose(__instance, ward);
        }

        [HarmonyPatch("RPC_UseDoor")]
        [HarmonyPrefix]
        private static bool RPC_UseDoorPrefix(Door __instance, long uid, bool forward)
        {
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                return true;
            }

            ZDO zdo = __instance.m_nview.GetZDO();
            // State 0 means the door is closed, so this RPC is an open request. Any other state
            // means it is a close request.
            if (zdo.GetInt(ZDOVars.s_state, 0) == 0)
            {
                // DOOR OPEN (state was CLOSED): suppress a toggle arriving right after a close.
                if (_doorCloseTimestamps.TryGetValue(zdo.m_uid, out float last))
                {
                    // For example, a close at Time.time 100.0 drops an open request at 100.8 (0.8
                    // < 1.2 s), but lets one at 101.5 through.
                    if (Time.time - last < 1.2f)
                    {
                        WardMeBruh.Log.Debug($"[Door] Suppressed race-condition toggle on recently closed Door '{zdo.GetString(WardZdoKeys.DoorName, "Door")}' ({zdo.m_uid})");
                        return false;
                    }
                }
            }
            else
            {
                // DOOR CLOSE (state was OPEN): remember the close time and cancel any pending auto-close.
                PruneOldTimestamps();
                // The close is stamped before vanilla runs, so an open request that follows within
                // 1.2 s is measured from this moment.
                _doorCloseTimestamps[zdo.m_uid] = Time.time;
                AutoDoorService.Instance.CancelDoorClose(__instance);
            }

            return true;
        }

        private static void PruneOldTimestamps()
        {
            // Pruning waits until there are at least 50 entries. Then it removes stamps older than
            // 10 s: with now at 200, a stamp at 185 goes, one at 195 stays.
            if (_doorCloseTimestamps.Count < 50)
            {
                return;
            }

            float now = Time.time;
            // Expired keys are collected first and removed afterwards, since removing from a
            // Dictionary during foreach breaks the enumeration.
            var expired = new List<ZDOID>();
            foreach (var kv in _doorCloseTimestamps)
            {
                if (now - kv.Value > 10f)
                {
                    expired.Add(kv.Key);
                }
            }
            for (int i = 0; i < expired.Count; i++)
            {
                _doorCloseTimestamps.Remove(expired[i]);
            }
        }

        /// <summary>
        /// Inside an enabled ward, the door's own minimum role answers the game's guard-stone
        /// check in its hover text.
        /// </summary>
        [HarmonyPatch("GetHoverText")]
        [HarmonyPrefix]
        private static void GetHoverTextPrefix(Door __instance) =>
            Patch_PrivateArea.s_pieceAccessGranted = Patch_PrivateArea.LocalPlayerGrantedInEnabledWard(__instance, __instance.m_nview, WardPermissions.CanOpenDoor);

        [HarmonyPatch("GetHoverText")]
        [HarmonyPostfix]
        private static void GetHoverTextPostfix(Door __instance, ref string __result)
        {
            // As with containers, the flag is cleared first because it was meant only for the
            // vanilla call.
            Patch_PrivateArea.s_pieceAccessGranted = false;
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                return;
            }

            ZDO zdo = __instance.m_nview.GetZDO();
            string customName = zdo.GetString(WardZdoKeys.DoorName, string.Empty);
            int minRole = zdo.GetInt(WardZdoKeys.DoorMinRole, (int)WardRole.Guest);
            // The door cache key has no fuel flag. Otherwise it matches the container cache: id,
            // vanilla text, custom name and min role.
            if (zdo.m_uid == _cachedDoorId && 
                string.Equals(__result, _cachedDoorBaseText, StringComparison.Ordinal) &&
                string.Equals(customName, _cachedDoorCustomName, StringComparison.Ordinal) &&
                minRole == _cachedDoorMinRole)
            {
                __result = _cachedDoorFinalText;
                return;
            }

            string baseText = __result;

            // 2. Resolve base translated name for replacement targeting
            string baseNameTranslated = Localization.instance.Localize(__instance.m_name);
            if (string.IsNullOrEmpty(baseNameTranslated))
            {
                var piece = __instance.GetComponent<Piece>();
                if (piece != null)
                {
                    baseNameTranslated = Localization.instance.Localize(piece.m_name);
                }
            }

            // 3. Apply custom name tag if user has set a custom name for this Door
            if (!string.IsNullOrEmpty(customName) && !customName.Equals("Door", StringComparison.OrdinalIgnoreCase))
            {
                // Custom door names are blue, and a name of "Door" in any case is ignored. If the
                // base name is not found, the name goes on its own first line.
                string replacementToken = "<color=#38bdf8><b>" + customName + "</b></color>";

                int baseNamePos = -1;
                if (!string.IsNullOrEmpty(baseNameTranslated))
                {
                    baseNamePos = __result.IndexOf(baseNameTranslated, StringComparison.Ordinal);
                }

                if (baseNamePos >= 0)
                {
                    __result = __result.Substring(0, baseNamePos) + replacementToken + __result.Substring(baseNamePos + baseNameTranslated.Length);
                }
                else
                {
                    __result = replacementToken + "\n" + __result;
                }
            }
            // 4. Check ward access and role requirements
            PrivateArea ward = WardQueryService.GetCoveringWard(__instance.transform.position, 0f);
            long playerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
            bool hasResidentRole;
            string roleSuffix = string.Empty;

            if (ward != null)
            {
                ZDO wardZdo = ward.m_nview.GetZDO();

                // The badge appears only for doors with a rank above Guest.
                if (minRole != (int)WardRole.Guest)
                {
                    string lockColorHex = WardPermissions.CanOpenDoor(zdo, wardZdo, playerId) ? "#a3e635" : "#f87171";
                    string lockText = WardRoleManager.GetRoleDisplayName(wardZdo, minRole);
                    roleSuffix += $"<color={lockColorHex}>[{lockText} {"$wmb_clearance".Localize()}]</color>";
                }

                hasResidentRole = WardPermissions.HasRequiredRole(wardZdo, playerId, WardRole.Resident);
            }
            else
            {
                var piece = __instance.GetComponent<Piece>();
                hasResidentRole = piece != null && (piece.IsCreator() || piece.GetCreator() == playerId || piece.GetCreator() == 0);
            }

            roleSuffix = roleSuffix.TrimEnd();

            if (!string.IsNullOrEmpty(roleSuffix))
            {
                int firstLineBreak = __result.IndexOf('\n');
                if (firstLineBreak >= 0)
                {
                    __result = __result.Substring(0, firstLineBreak) + "\n" + roleSuffix + __result.Substring(firstLineBreak);
                }
                else
                {
                    __result += "\n" + roleSuffix;
                }
            }

            if (hasResidentRole)
            {
                string altStr = ZInput.IsGamepadActive() ? WardGamepadNavHelper.GetGamepadGlyph("LT") : "$KEY_AltPlace";
                string useStr = ZInput.IsGamepadActive() ? WardGamepadNavHelper.GetGamepadGlyph("A") : "$KEY_Use";
                string suffix = Localization.instance.Localize("\n[<color=yellow><b>" + altStr + " + " + useStr + "</b></color>] " + "$wmb_configure_door".Localize());
                __result += suffix;
            }

            // The vanilla text captured before any change is stored, so the next hover compares
            // raw game output against it.
            _cachedDoorId = zdo.m_uid;
            _cachedDoorBaseText = baseText;
            _cachedDoorFinalText = __result;
            _cachedDoorMinRole = minRole;
            _cachedDoorCustomName = customName;
        }

        /// <summary>
        /// These single-entry door cache fields start as None and -1 so the first hover is always
        /// rebuilt.
        /// </summary>
        private static ZDOID _cachedDoorId = ZDOID.None;
        private static string _cachedDoorBaseText = string.Empty;
        private static string _cachedDoorFinalText = string.Empty;
        private static int _cachedDoorMinRole = -1;
        private static string _cachedDoorCustomName = string.Empty;

        /// <summary>
        /// Subscribers hear a door rename request just before EntityRenameDialog opens for that
        /// door.
        /// </summary>
        public static event System.Action<Door> OnRenameDoorRequested;
    }
}
