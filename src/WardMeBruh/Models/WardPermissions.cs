using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using WardMeBruh.Configuration;
using WardMeBruh.Networking;
using WardMeBruh.Services;

namespace WardMeBruh.Models
{
    /// <summary>
    /// Handles the authorization logic for ward access.
    /// </summary>
    public static class WardPermissions
    {
        /// <summary>
        /// Zero means "no role key" in GetFeatureRoleKey and is also Guest's value when a stored
        /// role is missing.
        /// </summary>
        private const int DefaultFeatureRoleValue = 0;

        /// <summary>
        /// True when this process is a dedicated or headless server, or when the client is
        /// connected to a dedicated server. It is false before ZNet exists.
        /// </summary>
        public static bool IsDedicatedServerSession()
        {
            if (ZNet.instance == null)
            {
                return false;
            }

            if (ZNet.instance.IsDedicated() || Jotunn.Managers.GUIManager.IsHeadless())
            {
                return true;
            }

            return ZNet.instance.IsCurrentServerDedicated();
        }

        /// <summary>
        /// Retrieves the player's role for the given ward ZDO.
        /// Resolves numeric role IDs against the ward's role definition list.
        /// Core ranks (Owner=3, Manager=2, Resident=1, Guest=0) take precedence
        /// over custom IDs. For extensions linked to a parent ward, Owner status on the parent
        /// grants Owner status on the child extension.
        /// </summary>
        public static WardRole GetPlayerRole(ZDO wardZdo, long playerId)
        {
            // Player ID 0 is always Guest.
            if (wardZdo == null || playerId == 0)
            {
                return WardRole.Guest;
            }

            // Roles are read from the effective ward ZDO, which may differ from the one passed in.
            ZDO effectiveZdo = WardQueryService.GetEffectiveWardZdo(wardZdo);
            if (effectiveZdo == null)
            {
                return WardRole.Guest;
            }

            int currentRoleId = WardRoleManager.GetPlayerRoleId(effectiveZdo, playerId);

            // Owner is checked first, so a direct owner skips the parent lookup.
            if (currentRoleId == (int)WardRole.Owner) return WardRole.Owner;

            int wardType = effectiveZdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main);
            if (wardType == (int)WardType.Extension)
            {
                // Only Owner on the parent carries over to the extension; lower parent roles do
                // not. An unset, unloaded or invalid parent falls through to the extension's own
                // role.
                ZDOID parentId = effectiveZdo.GetZDOID(WardZdoKeys.ParentWard);
                if (parentId != ZDOID.None)
                {
                    ZDO parentZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(parentId) : null;
                    if (parentZdo != null && parentZdo.IsValid())
                    {
                        if (WardRoleManager.GetPlayerRoleId(parentZdo, playerId) == (int)WardRole.Owner)
                        {
                            return WardRole.Owner;
                        }
                    }
                }
            }

            // Core ranks match by ID directly. A custom definition whose ID is 0 to 3 is therefore
            // treated as that core rank here, whatever its Level.
            if (currentRoleId == (int)WardRole.Manager) return WardRole.Manager;
            if (currentRoleId == (int)WardRole.Resident) return WardRole.Resident;
            if (currentRoleId == (int)WardRole.Guest) return WardRole.Guest;

            // A custom ID maps by its definition's Level. At or above Owner becomes Owner, and
            // exactly Manager or Resident maps to those. Any other level is Guest: Level 5 gives
            // Owner, Level -1 gives Guest.
            var definitions = WardRoleManager.GetRoleDefinitions(effectiveZdo);
            for (int i = 0; i < definitions.Count; i++)
            {
                if (definitions[i].Id == currentRoleId)
                {
                    if (definitions[i].Level >= (int)WardRole.Owner) return WardRole.Owner;
                    if (definitions[i].Level == (int)WardRole.Manager) return WardRole.Manager;
                    if (definitions[i].Level == (int)WardRole.Resident) return WardRole.Resident;
                    return WardRole.Guest;
                }
            }

            // An ID with no matching definition is Guest.
            return WardRole.Guest;
        }

        public static bool HasRequiredRole(ZDO wardZdo, long playerId, WardRole minimumRequiredRole)
        {
            // No ward means no restriction. Unlike GetPlayerRole, this overload works on the ZDO
            // as passed, not on the effective ward.
            if (wardZdo == null)
            {
                return true;
            }

            // Admins pass every role check, but only in dedicated server sessions (see IsAdmin).
            if (IsAdmin(playerId))
            {
                return true;
            }

            int currentRoleId = WardRoleManager.GetPlayerRoleId(wardZdo, playerId);
            if (currentRoleId == (int)WardRole.Owner)
            {
                return true;
            }

            int wardType = wardZdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main);
            if (wardType == (int)WardType.Extension)
            {
                ZDOID parentId = wardZdo.GetZDOID(WardZdoKeys.ParentWard);
                if (parentId != ZDOID.None)
                {
                    ZDO parentZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(parentId) : null;
                    if (parentZdo != null && parentZdo.IsValid())
                    {
                        if (WardRoleManager.GetPlayerRoleId(parentZdo, playerId) == (int)WardRole.Owner)
                        {
                            return true;
                        }
                    }
                }
            }

            // Both the player's role and the required role are resolved through the ward's
            // definitions, so a definition whose ID equals a core rank changes that rank's level.
            // If definition 2 has Level 1, requiring Manager needs only level 1.
            var definitions = WardRoleManager.GetRoleDefinitions(wardZdo);
            WardRoleDefinition playerDef = null;
            WardRoleDefinition requiredDef = null;

            for (int i = 0; i < definitions.Count; i++)
            {
                if (definitions[i].Id == currentRoleId)
                {
                    playerDef = definitions[i];
                }
                if (definitions[i].Id == (int)minimumRequiredRole)
                {
                    requiredDef = definitions[i];
                }
            }

            // Without a matching definition, the player's level comes from GetPlayerRole, which
            // reads the effective ward instead.
            WardRole playerLevel = playerDef != null ? (WardRole)playerDef.Level : GetPlayerRole(wardZdo, playerId);
            int requiredLevel = requiredDef != null ? requiredDef.Level : (int)minimumRequiredRole;

            // Levels are compared as numbers, so a custom level above Owner passes every
            // requirement.
            return (int)playerLevel >= requiredLevel;
        }

        /// <summary>
        /// Convenience overload that extracts the ward ZDO from a <see cref="PrivateArea"/>.
        /// </summary>
        public static bool HasRequiredRole(PrivateArea ward, long playerId, WardRole minimumRequiredRole)
        {
            // A ward without a valid network view is denied here, while the feature checks below
            // allow it.
            if (ward == null || ward.m_nview == null || !ward.m_nview.IsValid())
            {
                return false;
            }

            return HasRequiredRole(ward.m_nview.GetZDO(), playerId, minimumRequiredRole);
        }

        /// <summary>
        /// Alias for <see cref="HasRequiredRole(PrivateArea, long, WardRole)"/>.
        /// </summary>
        public static bool HasAccess(PrivateArea ward, long playerId, WardRole minimumRequiredRole)
            => HasRequiredRole(ward, playerId, minimumRequiredRole);

        // ------------------------------------------------------------------
        // Min-role helpers and granular feature permission checks
        // for access, benefits, building, farming and harvest.
        // ------------------------------------------------------------------

        /// <summary>
        /// Returns the ward's minimum role for accessing the ward's territory (WardMinRole).
        /// Defaults to Guest (0) if not set.
        /// </summary>
        public static WardRole GetWardMinRole(ZDO wardZdo)
        {
            if (wardZdo == null) return WardRole.Guest;
            ZDO effective = WardQueryService.GetEffectiveWardZdo(wardZdo);
            if (effective == null) return WardRole.Guest;
            return (WardRole)effective.GetInt(
                WardZdoKeys.WardMinRole,
                (int)WardRole.Guest);
        }

        /// <summary>
        /// Checks whether the player can enter the ward's territory.
        /// Uses the custom permission model.
        /// </summary>
        public static bool HasWardAccess(ZDO wardZdo, long playerId)
        {
            if (wardZdo == null) return true;
            // Decided by the core.dome_access permission; WardMinRole is not consulted.
            return WardRoleManager.CanPerform(wardZdo, playerId, "core.dome_access");
        }

        /// <summary>
        /// Convenience overload for PrivateArea.
        /// </summary>
        public static bool HasWardAccess(PrivateArea ward, long playerId)
        {
            // An invalid ward allows access, the opposite of HasRequiredRole for a PrivateArea.
            if (ward == null || ward.m_nview == null || !ward.m_nview.IsValid()) return true;
            return HasWardAccess(ward.m_nview.GetZDO(), playerId);
        }

        /// <summary>
        /// Checks whether the player can gain passive benefits from the ward.
        /// Uses the custom permission model.
        /// </summary>
        public static bool HasBenefactorAccess(ZDO wardZdo, long playerId)
        {
            if (wardZdo == null) return true;
            // Passive benefits also gate every restricted feature in HasFeatureAccess.
            return WardRoleManager.CanPerform(wardZdo, playerId, "core.benefits");
        }

        /// <summary>
        /// Convenience overload for PrivateArea.
        /// </summary>
        public static bool HasBenefactorAccess(PrivateArea ward, long playerId)
        {
            if (ward == null || ward.m_nview == null || !ward.m_nview.IsValid()) return true;
            return HasBenefactorAccess(ward.m_nview.GetZDO(), playerId);
        }

        /// <summary>
        /// Checks whether the player can build in the ward territory.
        /// Uses the custom permission model.
        /// </summary>
        public static bool CanBuild(ZDO wardZdo, long playerId)
        {
            if (wardZdo == null) return true;
            return WardRoleManager.CanPerform(wardZdo, playerId, "core.building");
        }

        /// <summary>
        /// Convenience overload for PrivateArea.
        /// </summary>
        public static bool CanBuild(PrivateArea ward, long playerId)
        {
            if (ward == null || ward.m_nview == null || !ward.m_nview.IsValid()) return true;
            return CanBuild(ward.m_nview.GetZDO(), playerId);
        }

        /// <summary>
        /// Checks whether the player can farm in the ward territory.
        /// Falls back to the build permission when farming is not unlocked.
        /// </summary>
        public static bool CanFarm(ZDO wardZdo, long playerId)
        {
            if (wardZdo == null) return true;
            // While farming is locked for this ward and player, it follows build permission
            // exactly. Once unlocked, its own permission applies and may be looser or stricter.
            if (!WardRoleManager.IsPermissionFeatureUnlocked(wardZdo, "core.farming", playerId))
                return CanBuild(wardZdo, playerId);
            return WardRoleManager.CanPerform(wardZdo, playerId, "core.farming");
        }

        /// <summary>
        /// Convenience overload for PrivateArea.
        /// </summary>
        public static bool CanFarm(PrivateArea ward, long playerId)
        {
            if (ward == null || ward.m_nview == null || !ward.m_nview.IsValid()) return true;
            return CanFarm(ward.m_nview.GetZDO(), playerId);
        }

        /// <summary>
        /// Checks whether the player can harvest in the ward territory.
        /// Falls back to the build permission when harvesting is not unlocked.
        /// </summary>
        public static bool CanHarvest(ZDO wardZdo, long playerId)
        {
            if (wardZdo == null) return true;
            // Same fallback as CanFarm: a locked harvest feature defers to build permission.
            if (!WardRoleManager.IsPermissionFeatureUnlocked(wardZdo, "core.harvest", playerId))
                return CanBuild(wardZdo, playerId);
            return WardRoleManager.CanPerform(wardZdo, playerId, "core.harvest");
        }

        /// <summary>
        /// Convenience overload for PrivateArea.
        /// </summary>
        public static bool CanHarvest(PrivateArea ward, long playerId)
        {
            if (ward == null || ward.m_nview == null || !ward.m_nview.IsValid()) return true;
            return CanHarvest(ward.m_nview.GetZDO(), playerId);
        }

        /// <summary>
        /// Maps a feature's ZDO key to its role key.
        /// </summary>
        public static int GetFeatureRoleKey(int featureKey)
        {
            // Returns 0 for a feature with no role key, and callers treat 0 as unrestricted. A
            // feature's minimum role is only honoured once its key is mapped here.
            if (featureKey == WardZdoKeys.GhostBase) return WardZdoKeys.GhostBaseMinRole;
            if (featureKey == WardZdoKeys.RaidSuppress) return WardZdoKeys.RaidSuppressMinRole;
            if (featureKey == WardZdoKeys.SpawnSuppress) return WardZdoKeys.SpawnSuppressMinRole;
            if (featureKey == WardZdoKeys.MaxComfort) return WardZdoKeys.MaxComfortMinRole;
            if (featureKey == WardZdoKeys.PortalAccess) return WardZdoKeys.PortalMinRole;
            if (featureKey == WardZdoKeys.RepairEnabled) return WardZdoKeys.RepairMinRole;
            if (featureKey == WardZdoKeys.AutoFuelEnabled) return WardZdoKeys.AutoFuelMinRole;
            if (featureKey == WardZdoKeys.AutoCloseDoors) return WardZdoKeys.AutoCloseDoorsMinRole;
            if (featureKey == WardZdoKeys.WeatherRoof) return WardZdoKeys.WeatherRoofMinRole;
            if (featureKey == WardZdoKeys.AshShield) return WardZdoKeys.AshShieldMinRole;
            if (featureKey == WardZdoKeys.LavaShield) return WardZdoKeys.LavaShieldMinRole;
            if (featureKey == WardZdoKeys.SnowShield) return WardZdoKeys.SnowShieldMinRole;
            if (featureKey == WardZdoKeys.WaterDrain) return WardZdoKeys.WaterDrainMinRole;
            if (featureKey == WardZdoKeys.RegenBoost) return WardZdoKeys.RegenBoostMinRole;
            if (featureKey == WardZdoKeys.DeathSkillShield) return WardZdoKeys.DeathSkillShieldMinRole;
            if (featureKey == WardZdoKeys.FoodFreeze) return WardZdoKeys.FoodFreezeMinRole;
            return DefaultFeatureRoleValue;
        }

        /// <summary>
        /// Gets the per-feature minimum role for the given feature key.
        /// Returns Guest (0) if the feature has no role set (unrestricted).
        /// </summary>
        public static WardRole GetFeatureMinRole(ZDO wardZdo, int featureKey)
        {
            if (wardZdo == null) return WardRole.Guest;
            ZDO effective = WardQueryService.GetEffectiveWardZdo(wardZdo);
            if (effective == null) return WardRole.Guest;

            int roleKey = GetFeatureRoleKey(featureKey);
            // 0 is the "no role key" sentinel, so this relies on no real role key being 0.
            if (roleKey == DefaultFeatureRoleValue) return WardRole.Guest;

            // A stored role that was never set reads as Guest.
            return (WardRole)effective.GetInt(roleKey, DefaultFeatureRoleValue);
        }

        /// <summary>
        /// Checks whether a player meets the per-feature minimum role requirement.
        /// Returns true if the feature role is not set (Guest = unrestricted).
        /// </summary>
        public static bool HasFeatureAccess(ZDO wardZdo, int featureKey, long playerId)
        {
            if (wardZdo == null) return true;
            ZDO effective = WardQueryService.GetEffectiveWardZdo(wardZdo);
            if (effective == null) return true;
            // Player ID 0 skips the check entirely.
            if (playerId == 0L) return true;

            WardRole requiredRole = GetFeatureMinRole(effective, featureKey);
            // A Guest requirement is unrestricted, even for players who are denied benefits.
            if (requiredRole == WardRole.Guest) return true;

            // A restricted feature also needs benefits permission, so a Manager without
            // core.benefits is still denied.
            if (!HasBenefactorAccess(effective, playerId)) return false;

            return HasRequiredRole(effective, playerId, requiredRole);
        }

        /// <summary>
        /// Convenience overload for PrivateArea.
        /// </summary>
        public static bool HasFeatureAccess(PrivateArea ward, int featureKey, long playerId)
        {
            if (ward == null || ward.m_nview == null || !ward.m_nview.IsValid()) return true;
            return HasFeatureAccess(ward.m_nview.GetZDO(), featureKey, playerId);
        }

        /// <summary>
        /// Returns true if the player has at least the Manager role for the ward.
        /// </summary>
        public static bool CanManageWard(ZDO wardZdo, long playerId)
            => HasRequiredRole(wardZdo, playerId, WardRole.Manager);

        /// <summary>
        /// Checks door access based on the door ZDO's MinRole.
        /// </summary>
        public static bool CanOpenDoor(ZDO doorZdo, ZDO wardZdo, long playerId)
        {
            if (doorZdo == null) return true;
            if (wardZdo == null) return true;
            // The minimum role is read from the door's own ZDO, defaulting to Guest.
            WardRole minRole = (WardRole)doorZdo.GetInt(WardZdoKeys.DoorMinRole, (int)WardRole.Guest);
            return HasRequiredRole(wardZdo, playerId, minRole);
        }

        /// <summary>
        /// Checks container access based on the container ZDO's MinRole.
        /// </summary>
        public static bool CanAccessContainer(ZDO containerZdo, ZDO wardZdo, long playerId)
        {
            if (containerZdo == null) return true;
            if (wardZdo == null) return true;
            // Containers default to Resident, so a container with no stored role already excludes
            // plain guests who are not admins.
            WardRole minRole = (WardRole)containerZdo.GetInt(WardZdoKeys.ContainerMinRole, (int)WardRole.Resident);
            return HasRequiredRole(wardZdo, playerId, minRole);
        }

        /// <summary>
        /// Checks whether the given player ID has admin privileges.
        /// Only applies in dedicated server sessions.
        /// </summary>
        public static bool IsAdmin(long playerId)
        {
            // Outside dedicated server sessions nobody is admin, including a listen-server host.
            if (!IsDedicatedServerSession())
            {
                return false;
            }

            if (playerId == 0)
            {
                return false;
            }

            // On the server, the ID is matched against the admin list both as the player ID string
            // and through the connected peer's host name.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                if (ZNet.instance.m_adminList != null)
                {
                    string playerIdString = playerId.ToString();
                    if (ZNet.instance.ListContainsId(ZNet.instance.m_adminList, playerIdString))
                    {
                        return true;
                    }

                    // Some headless/client-authenticated sessions expose the EOS/admin user
                    // through the live peer rather than through Player.GetPlayerID() on the server.
                    var peers = ZNet.instance.GetPeers();
                    for (int i = 0; i < peers.Count; i++)
                    {
                        ZNetPeer peer = peers[i];
                        if (peer == null || !peer.IsReady())
                        {
                            continue;
                        }

                        // Only a ready peer whose mapped player ID equals this one is checked.
                        if (NetPeerUtility.GetPeerPlayerId(peer.m_uid) != playerId)
                        {
                            continue;
                        }

                        string hostName = peer.m_socket != null ? peer.m_socket.GetHostName() : string.Empty;
                        if (!string.IsNullOrEmpty(hostName) && ZNet.instance.ListContainsId(ZNet.instance.m_adminList, hostName))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            // Client path: the local player may be the host or a connected client.
            bool isLocalPlayer = Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerId;
            if (isLocalPlayer)
            {
                // Either ZNet's admin check for the local user or Jotunn's synchronized admin flag
                // is enough.
                if (ZNet.instance != null && ZNet.instance.PlayerIsAdmin(UserInfo.GetLocalUser().UserId)) return true;
                if (SynchronizationManager.Instance != null && SynchronizationManager.Instance.PlayerIsAdmin) return true;
            }
            return false;
        }
    }
}
