/*
 * Harmony patches on the game's ward class that replace its enabled, inside, local-access,
 * access-check, interaction and hover-text logic with role rules read from ward ZDOs. Nearly every
 * patch first reads the master Enabled config entry and, when it is off, lets the game's own
 * method run. The Awake and Setup postfixes register wards with the registry manager, and Setup
 * also decides whether a ward placed inside another enabled ward becomes an extension or a
 * sub-ward, or is removed. CheckAccess loops over every ward and calls the patched IsEnabled,
 * IsInside and HaveLocalAccess, and HaveLocalAccess uses a per-frame cache to tell farming from
 * building. Interact turns key presses into either a power-toggle RPC, which the owner checks
 * before flipping the ward and its sub-wards, or the GUI-open event.
 */
using System;
using System.Text;
using HarmonyLib;
using UnityEngine;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Services;

namespace WardMeBruh.Patches
{
    /// <summary>
    /// Central Harmony patch targeting PrivateArea to enforce access rights
    /// and track lifecycle events.
    /// </summary>
    [HarmonyPatch(typeof(PrivateArea))]
    internal static class Patch_PrivateArea
    {
        /// <summary>
        /// Starts at -1, which never equals Unity's frame count, so the first call always computes
        /// a fresh result.
        /// </summary>
        private static int _lastFarmingCheckFrame = -1;
        /// <summary>
        /// Valid only for the frame stored in _lastFarmingCheckFrame. It is shared by all players
        /// passed in during that frame.
        /// </summary>
        private static bool _lastFarmingResult;

        /// <summary>
        /// Set while the game's guard-stone check runs for a door or chest that its own minimum
        /// role grants inside an enabled ward, so that role decides instead of build rights.
        /// </summary>
        internal static bool s_pieceAccessGranted;

        /// <summary>
        /// Whether the piece's own rule (piece ZDO, ward ZDO, player id) grants the local player
        /// inside the enabled ward that covers the piece.
        /// </summary>
        internal static bool LocalPlayerGrantedInEnabledWard(Component piece, ZNetView nview, Func<ZDO, ZDO, long, bool> rule)
        {
            // Looks for a covering ward with no extra margin, so the piece's position must lie
            // within the ward's own radius.
            PrivateArea ward = WardQueryService.GetCoveringWard(piece.transform.position, 0f);
            // False when no ward covers the piece, that ward is off (the patched IsEnabled, so a
            // sub-ward also needs its parent on), or the piece's view is gone. With no local
            // player the rule receives player id 0.
            return ward != null && ward.IsEnabled() && nview != null && nview.IsValid() &&
                rule(nview.GetZDO(), ward.m_nview.GetZDO(), Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0);
        }

        /// <summary>
        /// Triggered when the client requests the Ward GUI to be opened (e.g. pressing Open Key).
        /// </summary>
        public static event Action<PrivateArea> OnOpenWardGuiRequested;

        /// <summary>
        /// Postfix patch on PrivateArea.Awake to track Ward spawn.
        /// </summary>
        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        private static void AwakePostfix(PrivateArea __instance)
        {
            // When the config entry is missing the patch stays active; only an explicit false
            // turns it off. The same test opens most patches below.
            if (global::WardMeBruh.Configuration.ConfigRegistry.Enabled != null &&
                !global::WardMeBruh.Configuration.ConfigRegistry.Enabled.Value)
            {
                return;
            }

            // A ward without a valid network view has no ZDO to register or read a radius from.
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                return;
            }

            var zdo = __instance.m_nview.GetZDO();

            // The returned flag decides below whether a client must tell the server about this
            // ward.
            bool registered = WardRegistryManager.Instance.RegisterOrUpdate(zdo);

            // Initialize and dynamically expand radius based on IncreaseRadius ZDO
            float radius = WardQueryService.GetWardRadius(__instance);
            if (__instance.m_areaMarker != null)
            {
                // Overwrites the marker radius so the visible ring matches the radius that the
                // IsInside patch uses.
                __instance.m_areaMarker.m_radius = radius;
            }

            // Falls back to the prefab's m_name when no custom name is stored.
            string wardName = zdo.GetString(WardZdoKeys.CustomName, __instance.m_name);

            WardMeBruh.Log.Debug($"[Ward Lifecycle] Registered Ward {zdo.m_uid} ('{wardName}') at {__instance.transform.position}, Radius: {radius}m");

            // Only clients send the register message; the server has already registered the ward
            // locally above.
            if (registered && ZNet.instance != null && !ZNet.instance.IsServer())
            {
                global::WardMeBruh.Networking.WardNetworkRouter.SendRegisterWard(zdo.m_uid);
            }

            // Attach forcefield dome component if running with GUI
            if (!Jotunn.Managers.GUIManager.IsHeadless())
            {
                // Visual components are skipped on a headless instance, and each is added only if
                // the object lacks it, so a ward never carries two of either.
                if (__instance.GetComponent<global::WardMeBruh.Components.WardForcefieldDome>() == null)
                {
                    __instance.gameObject.AddComponent<global::WardMeBruh.Components.WardForcefieldDome>();
                }

                // Attach attunement finder component to show magical beams
                if (__instance.GetComponent<global::WardMeBruh.Components.WardAttunementStones>() == null)
                {
                    __instance.gameObject.AddComponent<global::WardMeBruh.Components.WardAttunementStones>();
                }
            }
        }

        /// <summary>
        /// Postfix patch on PrivateArea.Setup to put ENFORCED BLOCK on Sub-Wards.
        /// </summary>
        [HarmonyPatch("Setup")]
        [HarmonyPostfix]
        private static void SetupPostfix(PrivateArea __instance)
        {
            if (global::WardMeBruh.Configuration.ConfigRegistry.Enabled != null &&
                !global::WardMeBruh.Configuration.ConfigRegistry.Enabled.Value)
            {
                return;
            }

            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                return;
            }

            // Non-owning clients leave placement handling to the owner. The server handles it even
            // when it is not the owner.
            if (!__instance.m_nview.IsOwner())
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    return;
                }
            }

            var zdo = __instance.m_nview.GetZDO();
            // A ward already linked to a parent skips the whole placement decision, including the
            // registration at the end.
            if (zdo.GetZDOID(WardZdoKeys.ParentWard) != ZDOID.None)
            {
                return; // Already a configured extension or subward
            }

            PrivateArea parentWard = null;
            if (PrivateArea.m_allAreas != null)
            {
                // The first enabled other ward whose area contains the new ward's position becomes
                // the parent. When wards overlap, their order in m_allAreas decides which one.
                for (int i = 0; i < PrivateArea.m_allAreas.Count; i++)
                {
                    var area = PrivateArea.m_allAreas[i];
                    if (area == null || area == __instance)
                    {
                        continue;
                    }

                    // Disabled wards never become parents, so a ward placed inside a switched-off
                    // ward stays a main ward and is registered as one.
                    if (!area.IsEnabled())
                    {
                        continue;
                    }

                    // Check if the new ward piece is inside this ward
                    if (WardQueryService.IsInsideWard(area, __instance.transform.position, 0.0f))
                    {
                        parentWard = area;
                        break;
                    }
                }
            }

            if (parentWard != null && parentWard.m_nview != null && parentWard.m_nview.IsValid())
            {
                var parentZdo = parentWard.m_nview.GetZDO();
                // Wards with no stored type count as main wards.
                int parentWardType = parentZdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main);

                // Max cascading depth check
                if (parentWardType == (int)WardType.SubWard)
                {
                    // Nesting under a sub-ward is refused: materials are dropped back and the new
                    // ward is removed, whatever roles the player holds.
                    var guardPiece = __instance.GetComponent<Piece>();
                    if (guardPiece != null)
                    {
                        guardPiece.DropResources();
                    }

                    if (Player.m_localPlayer != null)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, global::WardMeBruh.UI.WardLocalizationExtensions.Localize("$wmb_msg_subward_placement_denied"));
                    }

                    // Destroys through ZNetScene when it exists, otherwise with plain Unity
                    // Destroy.
                    if (ZNetScene.instance != null)
                    {
                        ZNetScene.instance.Destroy(__instance.gameObject);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(__instance.gameObject);
                    }
                    return;
                }

                // Roles are read from the ZDO that GetEffectiveWardZdo returns for the parent, not
                // from the parent's own ZDO.
                var effectiveParentZdo = WardQueryService.GetEffectiveWardZdo(parentZdo);

                // Skipped when the effective ward is the new ward itself; it then falls through to
                // plain registration.
                if (effectiveParentZdo != null && effectiveParentZdo.m_uid != zdo.m_uid)
                {
                    // With no local player, id 0 is checked against the roles.
                    long localPlayerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
                    // An admin passes both checks, so an admin always gets either the choice modal
                    // or one of the automatic paths.
                    bool hasExtend = global::WardMeBruh.Services.WardRoleManager.CanPerform(effectiveParentZdo, localPlayerId, "core.extend_ward") || global::WardMeBruh.Models.WardPermissions.IsAdmin(localPlayerId);
                    bool hasSubWard = global::WardMeBruh.Services.WardRoleManager.CanPerform(effectiveParentZdo, localPlayerId, "core.sub_ward") || global::WardMeBruh.Models.WardPermissions.IsAdmin(localPlayerId);

                    // With neither role the placement is undone the same way as under a sub-ward.
                    if (!hasExtend && !hasSubWard)
                    {
                        // Restricted from extending the ward via pieces, revert placement
                        var guardPiece = __instance.GetComponent<Piece>();
                        if (guardPiece != null)
                        {
                            guardPiece.DropResources();
                        }

                        if (Player.m_localPlayer != null)
                        {
                            Player.m_localPlayer.Message(MessageHud.MessageType.Center, global::WardMeBruh.UI.WardLocalizationExtensions.Localize("$wmb_msg_subward_placement_denied"));
                        }

                        if (ZNetScene.instance != null)
                        {
                            ZNetScene.instance.Destroy(__instance.gameObject);
                        }
                        else
                        {
                            UnityEngine.Object.Destroy(__instance.gameObject);
                        }
                        return;
                    }

                    // If the player has both permissions, present the interactive choice modal
                    if (hasExtend && hasSubWard)
                    {
                        // With both roles on a GUI client the modal decides, and registration
                        // waits for it. On a headless host or with no local player this falls
                        // through, and the branch below makes it a sub-ward, because hasSubWard is
                        // true.
                        if (!Jotunn.Managers.GUIManager.IsHeadless() && Player.m_localPlayer != null)
                        {
                            UI.WardPlacementChoiceModal.Instance?.Open(__instance, parentWard);
                            return; // Hold off registration until player chooses
                        }
                    }

                    // Single permission: Auto-configure
                    if (hasExtend && !hasSubWard)
                    {
                        // Only extend rights: the ward becomes an extension of the parent without
                        // asking.
                        UI.WardPlacementChoiceModal.ConfigureAsExtension(__instance, parentWard);
                        return; // ConfigureAsExtension handles registration
                    }
                    else if (hasSubWard)
                    {
                        // Reached with sub-ward rights only, or with both rights where no modal
                        // could be shown.
                        UI.WardPlacementChoiceModal.ConfigureAsSubWard(__instance, parentWard);
                        return; // ConfigureAsSubWard handles registration
                    }
                }
            }

            // Reached when there is no enabled parent, the parent's view is invalid, or the
            // effective parent is this ward.
            bool established = WardRegistryManager.Instance.RegisterOrUpdate(zdo);

            if (established && ZNet.instance != null && !ZNet.instance.IsServer())
            {
                global::WardMeBruh.Networking.WardNetworkRouter.SendRegisterWard(zdo.m_uid);
            }
        }

        /// <summary>
        /// Override native IsEnabled to return parent ward status for sub-wards.
        /// </summary>
        [HarmonyPatch("IsEnabled")]
        [HarmonyPrefix]
        private static bool IsEnabledPrefix(PrivateArea __instance, ref bool __result)
        {
            if (global::WardMeBruh.Configuration.ConfigRegistry.Enabled != null &&
                !global::WardMeBruh.Configuration.ConfigRegistry.Enabled.Value)
            {
                // Returning true lets the game's own IsEnabled run.
                return true;
            }

            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                return true;
            }

            var zdo = __instance.m_nview.GetZDO();
            var parentWardId = zdo.GetZDOID(WardZdoKeys.ParentWard);

            // Top-level wards keep the game's own enabled logic.
            if (parentWardId == ZDOID.None)
            {
                return true;
            }

            var parentZdo = parentWardId != ZDOID.None && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(parentWardId) : null;
            // A parent that is not loaded or not valid counts as on, so an unloaded parent does
            // not switch its sub-wards off. Only the parent's own flag is read here, not the
            // parent's patched IsEnabled.
            bool parentEnabled = parentZdo == null || !parentZdo.IsValid() || parentZdo.GetBool(ZDOVars.s_enabled, true);
            bool selfEnabled = zdo.GetBool(ZDOVars.s_enabled, true);

            // Ancestor AND operator
            __result = parentEnabled && selfEnabled;
            // Returning false skips the original method and keeps __result.
            return false;
        }

        /// <summary>
        /// Override native HaveLocalAccess to intersect Local Player Role Permissions
        /// explicitly checking context-aware farming or construction permissions.
        /// </summary>
        [HarmonyPatch("HaveLocalAccess")]
        [HarmonyPrefix]
        private static bool HaveLocalAccessPrefix(PrivateArea __instance, ref bool __result)
        {
            if (global::WardMeBruh.Configuration.ConfigRegistry.Enabled != null &&
                !global::WardMeBruh.Configuration.ConfigRegistry.Enabled.Value)
            {
                return true;
            }

            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                return true;
            }

            var player = Player.m_localPlayer;
            if (player == null)
            {
                // With no local player, for example on a dedicated server, the game's own check
                // runs.
                return true;
            }

            long playerId = player.GetPlayerID();
            // Permissions come from the effective ward's ZDO, so a sub-ward is judged by the roles
            // that GetEffectiveWardZdo resolves for it.
            var zdo = WardQueryService.GetEffectiveWardZdo(__instance.m_nview.GetZDO());
            bool isFarming = GetCachedIsFarmingAction(player);

            // Farming needs farm or harvest rights; any other action needs build rights. The same
            // ward can therefore allow planting and block building for one player.
            if (isFarming)
            {
                __result = global::WardMeBruh.Models.WardPermissions.CanFarm(zdo, playerId) ||
                           global::WardMeBruh.Models.WardPermissions.CanHarvest(zdo, playerId);
            }
            else
            {
                __result = global::WardMeBruh.Models.WardPermissions.CanBuild(zdo, playerId);
            }

            return false;
        }

        /// <summary>
        /// Cached per-frame resolver for cultivator auto-detection.
        /// Prevents redundant lookups (GetHoverObject, GetHoveringPiece) called multiple times per frame.
        /// </summary>
        private static bool GetCachedIsFarmingAction(Player player)
        {
            if (player == null)
            {
                return false;
            }
            // Within one frame, repeated calls reuse the first result, because HaveLocalAccess
            // runs once for each ward that CheckAccess visits.
            int frame = UnityEngine.Time.frameCount;
            if (frame == _lastFarmingCheckFrame)
            {
                return _lastFarmingResult;
            }
            _lastFarmingCheckFrame = frame;
            _lastFarmingResult = IsFarmingAction(player);
            return _lastFarmingResult;
        }

        /// <summary>
        /// Determines if the player is engaging in a context-aware farming/cultivator action
        /// using multiple Valheim data sources.
        /// </summary>
        private static bool IsFarmingAction(Player player)
        {
            // The checks run in order and the first match returns true. Any item, piece or object
            // not matched by any of them counts as building.
            if (player == null)
            {
                return false;
            }

            // 1. Equipped item is a cultivator
            var item = player.GetRightItem();
            if (item != null && item.m_shared != null)
            {
                // The cultivator is matched three ways: drop prefab name, shared item name, or the
                // name of its build-piece table. Each is case-insensitive, and the last two match
                // any name containing the word.
                if (item.m_dropPrefab != null && string.Equals(item.m_dropPrefab.name, "Cultivator", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                if (!string.IsNullOrEmpty(item.m_shared.m_name) && item.m_shared.m_name.IndexOf("cultivator", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
                if (item.m_shared.m_buildPieces != null && item.m_shared.m_buildPieces.name.IndexOf("cultivator", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            // 2. Player.m_placementGhost is any kind of cultivated ground or planting ghost
            if (player.m_placementGhost != null)
            {
                var ghostPiece = player.m_placementGhost.GetComponent<Piece>();
                if (ghostPiece != null)
                {
                    if (ghostPiece.m_cultivatedGroundOnly)
                    {
                        return true;
                    }
                    if (ghostPiece.GetComponent<Plant>() != null || ghostPiece.GetComponent<Pickable>() != null)
                    {
                        return true;
                    }
                }
            }

            // 3. Player.m_buildPieces.GetSelectedPiece() is cultivated ground or planting ghost
            var selectedPiece = player.m_buildPieces != null ? player.m_buildPieces.GetSelectedPiece() : null;
            if (selectedPiece != null)
            {
                if (selectedPiece.m_cultivatedGroundOnly)
                {
                    return true;
                }
                if (selectedPiece.GetComponent<Plant>() != null || selectedPiece.GetComponent<Pickable>() != null)
                {
                    return true;
                }
            }

            // 4. Player.GetHoveringPiece() is tilled soil, planted crop, or pickable world resource (berries, mushrooms, flax)
            var hoveringPiece = player.GetHoveringPiece();
            if (hoveringPiece != null)
            {
                if (hoveringPiece.m_cultivatedGroundOnly)
                {
                    return true;
                }
                if (hoveringPiece.GetComponent<Plant>() != null || hoveringPiece.GetComponent<Pickable>() != null)
                {
                    return true;
                }
            }

            // 5. Player.GetHoverObject() is a planted crop or pickable world resource (berries, mushrooms, flax)
            var hover = player.GetHoverObject();
            if (hover != null)
            {
                if (hover.GetComponent<Pickable>() != null || hover.GetComponent<Plant>() != null)
                {
                    return true;
                }
                // Parent lookups catch hovered colliders that sit on child objects of a plant or
                // pickable.
                if (hover.GetComponentInParent<Pickable>() != null || hover.GetComponentInParent<Plant>() != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Override native IsInside checks boundaries using authoritative ZDO IncreaseRadius values.
        /// </summary>
        [HarmonyPatch("IsInside")]
        [HarmonyPrefix]
        private static bool IsInsidePrefix(PrivateArea __instance, Vector3 point, float radius, ref bool __result)
        {
            if (global::WardMeBruh.Configuration.ConfigRegistry.Enabled != null &&
                !global::WardMeBruh.Configuration.ConfigRegistry.Enabled.Value)
            {
                return true;
            }

            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                return true;
            }

            // Uses the ZDO-based radius from GetWardRadius instead of the prefab's radius.
            float effectiveRadius = WardQueryService.GetWardRadius(__instance);
            float distance = Utils.DistanceXZ(__instance.transform.position, point);
            // Distance is horizontal only and the edge counts as inside. Example: ward radius 20,
            // extra radius 2, a point 22 m away is inside.
            __result = distance <= (effectiveRadius + radius);
            return false;
        }

        /// <summary>
        /// Override native CheckAccess to fully utilize expanded attunement forcefields and Sub-Wards.
        /// </summary>
        [HarmonyPatch("CheckAccess")]
        [HarmonyPrefix]
        private static bool CheckAccessPrefix(Vector3 point, float radius, bool flash, bool wardCheck, ref bool __result)
        {
            if (global::WardMeBruh.Configuration.ConfigRegistry.Enabled != null &&
                !global::WardMeBruh.Configuration.ConfigRegistry.Enabled.Value)
            {
                return true;
            }

            // While this flag is set every check passes, so a door or chest's own role decides
            // instead of build rights.
            if (s_pieceAccessGranted)
            {
                __result = true;
                return false;
            }

            var blockingAreas = new System.Collections.Generic.List<PrivateArea>();
            bool hasAccess = true;

            // wardCheck mode handles placing a ward: any single ward that blocks denies the
            // action, so all wards must allow it.
            if (wardCheck)
            {
                hasAccess = true;
                if (PrivateArea.m_allAreas != null)
                {
                    // Player id 0 is used when there is no local player.
                    long localPlayerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
                    for (int i = 0; i < PrivateArea.m_allAreas.Count; i++)
                    {
                        var area = PrivateArea.m_allAreas[i];
                        if (area == null || !area.IsEnabled())
                        {
                            continue;
                        }

                        var areaZdo = area.m_nview != null ? area.m_nview.GetZDO() : null;
                        if (areaZdo == null)
                        {
                            continue;
                        }

                        // Wards with no stored type count as main wards.
                        int type = areaZdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main);
                        float eRadius = WardQueryService.GetWardRadius(area);
                        float dist = Utils.DistanceXZ(point, area.transform.position);

                        // A sub-ward blocks ward placement inside its radius plus a 1 m margin,
                        // whatever the player's roles. Example: with a radius of 10, a point 10.5
                        // m away is blocked.
                        if (type == (int)WardType.SubWard)
                        {
                            if (dist < (eRadius + 1.0f))
                            {
                                hasAccess = false;
                                blockingAreas.Add(area);
                            }
                            continue;
                        }

                        // Inside a main ward's own radius, placing is allowed with extend or
                        // sub-ward rights, not build rights. The radius argument is not added
                        // here.
                        if (dist <= eRadius)
                        {
                            var effectiveZdo = WardQueryService.GetEffectiveWardZdo(areaZdo);
                            bool hasExtend = global::WardMeBruh.Services.WardRoleManager.CanPerform(effectiveZdo, localPlayerId, "core.extend_ward") || global::WardMeBruh.Models.WardPermissions.IsAdmin(localPlayerId);
                            bool hasSubWard = global::WardMeBruh.Services.WardRoleManager.CanPerform(effectiveZdo, localPlayerId, "core.sub_ward") || global::WardMeBruh.Models.WardPermissions.IsAdmin(localPlayerId);

                            if (!hasExtend && !hasSubWard)
                            {
                                hasAccess = false;
                                blockingAreas.Add(area);
                            }
                        }
                        else if (area.IsInside(point, radius))
                        {
                            if (!area.HaveLocalAccess())
                            {
                                hasAccess = false;
                                blockingAreas.Add(area);
                            }
                        }
                    }
                }
            }
            else
            {
                // Normal access: if the point is inside any enabled ward, one ward granting access
                // is enough, even when others deny it.
                hasAccess = false;
                // Tracks whether any enabled ward contains the point, to tell "inside but denied"
                // apart from "outside all wards".
                bool isInsideAny = false;
                if (PrivateArea.m_allAreas != null)
                {
                    for (int i = 0; i < PrivateArea.m_allAreas.Count; i++)
                    {
                        var area = PrivateArea.m_allAreas[i];
                        if (area != null && area.IsEnabled() && area.IsInside(point, radius))
                        {
                            isInsideAny = true;
                            if (area.HaveLocalAccess())
                            {
                                hasAccess = true;
                            }
                            else
                            {
                                blockingAreas.Add(area);
                            }
                        }
                    }
                }
                // A point that is inside no enabled ward at all stays open.
                if (!isInsideAny)
                {
                    hasAccess = true;
                }
            }

            // Denies only when some ward blocked. In both modes a false hasAccess always comes
            // with at least one blocking ward.
            if (!hasAccess && blockingAreas.Count > 0)
            {
                if (flash)
                {
                    // Only wards that actually blocked flash their shield.
                    for (int i = 0; i < blockingAreas.Count; i++)
                    {
                        var area = blockingAreas[i];
                        // Disabled wards are skipped when flashing.
                        if (area != null && area.IsEnabled())
                        {
                            area.FlashShield(false);
                        }
                    }
                }
                __result = false;
                return false;
            }

            __result = true;
            return false;
        }

        /// <summary>
        /// Raises the same event that Interact raises, for code that opens the GUI without going
        /// through Interact.
        /// </summary>
        public static void RequestOpenWardGui(PrivateArea ward)
        {
            OnOpenWardGuiRequested?.Invoke(ward);
        }

        /// <summary>
        /// Keeps the registry's enabled state in step with every SetEnabled call. This has no
        /// master-switch check, so it also runs when the mod is off.
        /// </summary>
        [HarmonyPatch("SetEnabled")]
        [HarmonyPostfix]
        private static void SetEnabledPostfix(PrivateArea __instance, bool enabled)
        {
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                return;
            }

            var zdo = __instance.m_nview.GetZDO();
            WardRegistryManager.Instance.UpdateWardEnabled(zdo.m_uid, enabled);
        }

        /// <summary>
        /// Looked up once by name with a single bool parameter. If it is not found, the
        /// null-conditional calls below do nothing.
        /// </summary>
        private static readonly System.Reflection.MethodInfo SetEnabledMethod = AccessTools.Method(typeof(PrivateArea), "SetEnabled", new[] { typeof(bool) });

        [HarmonyPatch("RPC_ToggleEnabled")]
        [HarmonyPrefix]
        private static bool RPC_ToggleEnabledPrefix(PrivateArea __instance, long uid, long playerID)
        {
            if (global::WardMeBruh.Configuration.ConfigRegistry.Enabled != null &&
                !global::WardMeBruh.Configuration.ConfigRegistry.Enabled.Value)
            {
                return true;
            }

            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                return true;
            }

            // Non-owners drop the RPC: returning false means the game's handler does not run
            // either.
            if (!__instance.m_nview.IsOwner())
            {
                return false;
            }

            var zdo = __instance.m_nview.GetZDO();
            // Rejects an RPC whose claimed player id does not belong to the sending peer.
            if (!IsSenderPlayer(uid, playerID))
            {
                WardMeBruh.Log.Debug($"[Ward Power] ToggleEnabled RPC for Ward {zdo.m_uid} from peer {uid} does not match Player {playerID}. Ignored.");
                return false;
            }

            // Here the owner checks CanManageWard, which is a different check from the core.power
            // role that Interact tests on the sender's side.
            bool authorized = global::WardMeBruh.Models.WardPermissions.CanManageWard(zdo, playerID);
            WardMeBruh.Log.Debug($"[Ward Power] ToggleEnabled RPC received for Ward {zdo.m_uid} from Player {playerID}. Authorized: {authorized}");

            if (authorized)
            {
                // Reads the raw flag, defaulting to off, and inverts it. An absent flag therefore
                // turns the ward on.
                bool newState = !zdo.GetBool(ZDOVars.s_enabled);
                WardMeBruh.Log.Debug($"[Ward Power] Ward {zdo.m_uid} toggled power state to {(newState ? "ENABLED" : "DISABLED")}");
                // The new state flips the ward's own flag, not the patched IsEnabled, which for a
                // sub-ward also holds its parent's state.
                SetEnabledMethod?.Invoke(__instance, new object[] { newState });

                // Actively propagate enable/disable reactive overrides to all active sub-wards
                if (PrivateArea.m_allAreas != null)
                {
                    // Only direct children whose ParentWard equals this ward's id, and which are
                    // loaded in m_allAreas, get the same state.
                    for (int i = 0; i < PrivateArea.m_allAreas.Count; i++)
                    {
                        var area = PrivateArea.m_allAreas[i];
                        if (area != null && area != __instance && area.m_nview != null && area.m_nview.IsValid())
                        {
                            var subZdo = area.m_nview.GetZDO();
                            if (subZdo.GetZDOID(WardZdoKeys.ParentWard) == zdo.m_uid)
                            {
                                SetEnabledMethod?.Invoke(area, new object[] { newState });
                            }
                        }
                    }
                }

                return false;
            }

            // When not authorized, returning true hands the RPC to the game's own
            // RPC_ToggleEnabled.
            return true;
        }

        /// <summary>
        /// Resolves the player owned by the RPC sender peer and compares its player ID.
        /// </summary>
        private static bool IsSenderPlayer(long uid, long playerID)
        {
            if (ZDOMan.instance == null)
            {
                // Without ZDOMan no player ZDO can be resolved, so the sender is rejected.
                return false;
            }

            // Finds the first loaded player whose ZDO is owned by the sending peer and compares
            // that player's id with the claimed one.
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null)
                {
                    continue;
                }

                var pZdo = ZDOMan.instance.GetZDO(p.GetZDOID());
                if (pZdo != null && pZdo.GetOwner() == uid)
                {
                    return p.GetPlayerID() == playerID;
                }
            }

            // No loaded player owned by the peer means no match.
            return false;
        }

        [HarmonyPatch("Interact")]
        [HarmonyPrefix]
        private static bool InteractPrefix(PrivateArea __instance, Humanoid human, bool hold, bool alt)
        {
            // Hold interactions are swallowed before the master-switch check, so they are blocked
            // even when the mod is off.
            if (hold)
            {
                return false;
            }

            if (global::WardMeBruh.Configuration.ConfigRegistry.Enabled != null &&
                !global::WardMeBruh.Configuration.ConfigRegistry.Enabled.Value)
            {
                return true;
            }

            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                return true;
            }

            // While the ward window, the rename dialog or a text field has focus, the key press is
            // ignored and the game's Interact does not run.
            if (UI.WardMainWindow.Instance != null && UI.WardMainWindow.Instance.IsOpen)
            {
                return false;
            }

            if (UI.EntityRenameDialog.Instance != null && UI.EntityRenameDialog.Instance.IsOpen)
            {
                return false;
            }

            if (UnityEngine.EventSystems.EventSystem.current != null &&
                UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject != null &&
                UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.GetComponent<UnityEngine.UI.InputField>() != null)
            {
                return false;
            }

            // Non-player humanoids get the game's own interaction.
            var player = human as Player;
            if (player == null)
            {
                return true;
            }

            long localPlayerId = player.GetPlayerID();
            var zdo = __instance.m_nview.GetZDO();
            var effectiveZdo = WardQueryService.GetEffectiveWardZdo(zdo);
            var effectiveArea = WardQueryService.GetEffectiveWard(__instance);

            // Both held and just-pressed states count, across keyboard, the joystick mapping and
            // the gamepad south button.
            bool usePressed = ZInput.GetButton("Use") || ZInput.GetButtonDown("Use") ||
                              ZInput.GetButton("JoyUse") || ZInput.GetButtonDown("JoyUse") ||
                              (UnityEngine.InputSystem.Gamepad.current != null && UnityEngine.InputSystem.Gamepad.current.buttonSouth.wasPressedThisFrame);

            bool altHeld = ZInput.GetButton("JoyAltKeys") || ZInput.GetButton("JoyLTrigger") || ZInput.GetButton("JoyAltPlace") ||
                           (UnityEngine.InputSystem.Gamepad.current != null && (UnityEngine.InputSystem.Gamepad.current.leftTrigger.isPressed || UnityEngine.InputSystem.Gamepad.current.leftShoulder.isPressed));
            // Any Shift, Ctrl or Alt key counts as the keyboard modifier.
            bool keyboardModifier = UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftShift) || UnityEngine.Input.GetKey(UnityEngine.KeyCode.RightShift) ||
                                    UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftControl) || UnityEngine.Input.GetKey(UnityEngine.KeyCode.RightControl) ||
                                    UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftAlt) || UnityEngine.Input.GetKey(UnityEngine.KeyCode.RightAlt);

            // Use together with the alt flag, a gamepad alt input or a keyboard modifier means a
            // power toggle, checked before the hub key.
            if (usePressed && (alt || altHeld || keyboardModifier))
            {
                if (global::WardMeBruh.Services.WardRoleManager.CanPerform(effectiveZdo, localPlayerId, "core.power"))
                {
                    WardMeBruh.Log.Debug($"[Ward Interact] Player '{player.GetPlayerName()}' ({localPlayerId}) triggering power toggle for Ward {zdo.m_uid}");
                    // Passes the local player's id as the RPC argument. The owner validates it in
                    // RPC_ToggleEnabledPrefix.
                    __instance.m_nview.InvokeRPC("ToggleEnabled", new object[] { localPlayerId });
                    return false;
                }
                else
                {
                    WardMeBruh.Log.Debug($"[Ward Interact] Player '{player.GetPlayerName()}' ({localPlayerId}) denied power toggle for Ward {zdo.m_uid} (core.power permission required)");
                    player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$piece_noaccess"));
                    return false;
                }
            }

            // Opening the hub here needs the configured hub key to be E, or no config at all.
            // Example: with the hub key set to F, a plain E press falls through to the game's own
            // Interact.
            bool isDirectE = false;
            if (global::WardMeBruh.Configuration.ConfigRegistry.OpenWardHubKey != null)
            {
                if (global::WardMeBruh.Configuration.ConfigRegistry.OpenWardHubKey.Value.MainKey == UnityEngine.KeyCode.E)
                {
                    isDirectE = true;
                }
            }
            else
            {
                isDirectE = true;
            }

            if (isDirectE)
            {
                if (global::WardMeBruh.Services.WardRoleManager.CanPerform(effectiveZdo, localPlayerId, "core.view_gui"))
                {
                    WardMeBruh.Log.Debug($"[Ward Interact] Player '{player.GetPlayerName()}' ({localPlayerId}) opening Ward Hub for Ward {zdo.m_uid}");
                    OnOpenWardGuiRequested?.Invoke(__instance);
                    return false;
                }
                else
                {
                    WardMeBruh.Log.Debug($"[Ward Interact] Player '{player.GetPlayerName()}' ({localPlayerId}) denied opening Ward Hub for Ward {zdo.m_uid} (core.view_gui permission required)");
                    player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$piece_noaccess"));
                    return false;
                }
            }

            // Returning true runs the game's own Interact.
            return true;
        }

        /// <summary>
        /// Prefix patch on PrivateArea.GetHoverText to override rendering with sub-ward context,
        /// dual-State header, color-coded roles, and vertical multi-line contract.
        /// </summary>
        [HarmonyPatch("GetHoverText")]
        [HarmonyPrefix]
        private static bool GetHoverTextPrefix(PrivateArea __instance, ref string __result)
        {
            if (global::WardMeBruh.Configuration.ConfigRegistry.Enabled != null &&
                !global::WardMeBruh.Configuration.ConfigRegistry.Enabled.Value)
            {
                return true;
            }

            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
            {
                return true;
            }

            if (Player.m_localPlayer == null)
            {
                return true;
            }

            // Wards of any faction other than players keep the game's hover text.
            if (__instance.m_ownerFaction != Character.Faction.Players)
            {
                return true;
            }

            // Shows the area ring while the ward is hovered, as part of building the text.
            __instance.ShowAreaMarker();
            var zdo = __instance.m_nview.GetZDO();
            var effectiveZdo = WardQueryService.GetEffectiveWardZdo(zdo);
            // A ward whose effective ZDO differs from its own is shown with the extension label
            // and with the effective ward's name, owner and roles.
            bool isSubWard = effectiveZdo.m_uid != zdo.m_uid;

            long localPlayerId = Player.m_localPlayer.GetPlayerID();
            string customName = effectiveZdo.GetString(WardZdoKeys.CustomName, string.Empty);
            string displayName = string.IsNullOrEmpty(customName) ? __instance.m_name : customName;

            var sb = new StringBuilder(256);

            // Uses the patched IsEnabled, so a sub-ward under a disabled parent shows inactive.
            bool enabled = __instance.IsEnabled();
            string stateStr = enabled ? "$piece_guardstone_active" : "$piece_guardstone_inactive";

            if (isSubWard)
            {
                sb.Append(displayName + " " + global::WardMeBruh.UI.WardLocalizationExtensions.Localize("$wmb_base_extension") + " ( " + stateStr + " )");
            }
            else
            {
                sb.Append(displayName + " ( " + stateStr + " )");
            }

            string wardOwnerName = effectiveZdo.GetString(ZDOVars.s_creatorName, string.Empty);
            if (!string.IsNullOrEmpty(wardOwnerName))
            {
                sb.Append("\n$piece_guardstone_owner: " + wardOwnerName);
            }

            int roleId = global::WardMeBruh.Services.WardRoleManager.GetPlayerRoleId(effectiveZdo, localPlayerId);
            var roleColor = global::WardMeBruh.Services.WardRoleManager.GetRoleColor(effectiveZdo, roleId);
            string roleName = global::WardMeBruh.Services.WardRoleManager.GetRoleDisplayName(effectiveZdo, roleId);
            sb.Append("\n" + global::WardMeBruh.UI.WardLocalizationExtensions.Localize("$wmb_clearance_label") + " <color=#" + ColorUtility.ToHtmlStringRGB(roleColor) + "><b>[" + roleName + "]</b></color>");

            if (global::WardMeBruh.Services.WardRoleManager.CanPerform(effectiveZdo, localPlayerId, "core.view_gui"))
            {
                string openBtnName;
                if (!ZInput.IsGamepadActive())
                {
                    // On keyboard this shows the configured hub key, or E when none is set or it
                    // is KeyCode.None.
                    if (global::WardMeBruh.Configuration.ConfigRegistry.OpenWardHubKey == null || global::WardMeBruh.Configuration.ConfigRegistry.OpenWardHubKey.Value.MainKey == KeyCode.None)
                    {
                        openBtnName = "E";
                    }
                    else
                    {
                        openBtnName = global::WardMeBruh.Configuration.ConfigRegistry.OpenWardHubKey.Value.ToString();
                    }
                }
                else
                {
                    // On a gamepad this shows a placeholder token that the final Localize call
                    // resolves.
                    openBtnName = "$KEY_Use";
                }
                sb.Append("\n[<color=yellow><b>" + openBtnName + "</b></color>] " + global::WardMeBruh.UI.WardLocalizationExtensions.Localize("$wmb_open_ward_hub"));
            }

            // The power hint appears only for players holding core.power, matching the check in
            // Interact.
            if (global::WardMeBruh.Services.WardRoleManager.CanPerform(effectiveZdo, localPlayerId, "core.power"))
            {
                string actionStr = enabled ? "$piece_guardstone_deactivate" : "$piece_guardstone_activate";
                string altBtn = ZInput.IsGamepadActive() ? global::WardMeBruh.UI.WardGamepadNavHelper.GetGamepadGlyph("LT") : "$KEY_AltPlace";
                string useBtn = ZInput.IsGamepadActive() ? global::WardMeBruh.UI.WardGamepadNavHelper.GetGamepadGlyph("A") : "$KEY_Use";
                sb.Append("\n[<color=yellow><b>" + altBtn + " + " + useBtn + "</b></color>] " + global::WardMeBruh.UI.WardLocalizationExtensions.Localize(actionStr));
            }

            // Localizes the whole string once, resolving every remaining $ token, including the
            // state and action strings.
            __result = Localization.instance.Localize(sb.ToString());
            return false;
        }
    }
}
