/*
 * Carries every ward, door, container, portal, role and player-name change between clients and the
 * server through named routed RPCs. Each public Send method first writes the change into the local
 * ZDO where one is loaded, then packs a ZPackage in a fixed field order and sends it to the
 * server, or to peer 0 when running as the server. Each private RPC_ handler reads the same fields
 * in the same order, checks that it runs on the server, finds the target ZDO and asks SenderMay
 * whether the sending player may make the change. Only then does it write the value. Registry and
 * player-name updates travel back out from the server, and clients accept them only when the
 * sender is the server peer.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Services;

namespace WardMeBruh.Networking
{
    /// <summary>
    /// Manages client-server synchronization via routed RPC calls.
    /// Maintains a strict authority model where the server is the single source of truth.
    /// </summary>
    public static class WardNetworkRouter
    {
        /// <summary>
        /// Every peer registers and invokes handlers by these exact strings, so a name changed here
        /// must change on every peer that runs this code, or the calls between them stop matching.
        /// </summary>
        private const string RpcSyncRegistry = "WMB_SyncRegistry";
        private const string RpcRequestSync = "WMB_RequestSync";
        private const string RpcTransferOwnership = "WMB_TransferOwnership";
        private const string RpcSetEntityName = "WMB_SetEntityName";
        private const string RpcSetDoorRole = "WMB_SetDoorRole";
        private const string RpcSetContainerRole = "WMB_SetContainerRole";
        private const string RpcSetContainerFuel = "WMB_SetContainerFuel";
        private const string RpcSetPortalRole = "WMB_SetPortalRole";
        private const string RpcSetWardRole = "WMB_SetWardRole";
        private const string RpcSetFeatureRole = "WMB_SetFeatureRole";
        private const string RpcSetWardBool = "WMB_SetWardBool";
        private const string RpcSetWardFloat = "WMB_SetWardFloat";
        private const string RpcRegisterWard = "WMB_RegisterWard";
        private const string RpcSetRoleDefinitions = "WMB_SetRoleDefinitions";
        private const string RpcSetRoleAssignments = "WMB_SetRoleAssignments";
        private const string RpcSyncAllPlayers = "WMB_SyncAllPlayers";
        private const string RpcSyncSinglePlayer = "WMB_SyncSinglePlayer";
        private const string RpcRegisterPlayer = "WMB_RegisterPlayer";
        private const string RpcUnregisterWard = "WMB_UnregisterWard";
        private const string RpcAttuneKeystone = "WMB_AttuneKeystone";

        /// <summary>
        /// Registers all custom RPC handlers with Valheim's RPC system.
        /// </summary>
        public static void Register()
        {
            // Without a routed RPC instance nothing can be registered, so this returns quietly and
            // every later Send here reaches no handler; call it again once the instance exists.
            if (ZRoutedRpc.instance == null) return;

            // Each payload-carrying handler is registered with the ZPackage overload, and its
            // handler must read fields in the order the matching Send method wrote them.
            ZRoutedRpc.instance.Register<ZPackage>(RpcSyncRegistry, RPC_SyncRegistry);
            // The sync request has no payload, so it uses the parameterless overload, and its
            // handler takes only the sender.
            ZRoutedRpc.instance.Register(RpcRequestSync, RPC_RequestSync);
            ZRoutedRpc.instance.Register<ZPackage>(RpcTransferOwnership, RPC_TransferOwnership);
            ZRoutedRpc.instance.Register<ZPackage>(RpcSetEntityName, RPC_SetEntityName);
            ZRoutedRpc.instance.Register<ZPackage>(RpcSetDoorRole, RPC_SetDoorRole);
            ZRoutedRpc.instance.Register<ZPackage>(RpcSetContainerRole, RPC_SetContainerRole);
            ZRoutedRpc.instance.Register<ZPackage>(RpcSetContainerFuel, RPC_SetContainerFuel);
            ZRoutedRpc.instance.Register<ZPackage>(RpcSetPortalRole, RPC_SetPortalRole);
            ZRoutedRpc.instance.Register<ZPackage>(RpcSetWardRole, RPC_SetWardRole);
            ZRoutedRpc.instance.Register<ZPackage>(RpcSetFeatureRole, RPC_SetFeatureRole);
            ZRoutedRpc.instance.Register<ZPackage>(RpcSetWardBool, RPC_SetWardBool);
            ZRoutedRpc.instance.Register<ZPackage>(RpcSetWardFloat, RPC_SetWardFloat);
            ZRoutedRpc.instance.Register<ZPackage>(RpcRegisterWard, RPC_RegisterWard);
            ZRoutedRpc.instance.Register<ZPackage>(RpcSetRoleDefinitions, RPC_SetRoleDefinitions);
            ZRoutedRpc.instance.Register<ZPackage>(RpcSetRoleAssignments, RPC_SetRoleAssignments);
            ZRoutedRpc.instance.Register<ZPackage>(RpcSyncAllPlayers, RPC_SyncAllPlayers);
            ZRoutedRpc.instance.Register<ZPackage>(RpcSyncSinglePlayer, RPC_SyncSinglePlayer);
            ZRoutedRpc.instance.Register<ZPackage>(RpcRegisterPlayer, RPC_RegisterPlayer);
            ZRoutedRpc.instance.Register<ZPackage>(RpcUnregisterWard, RPC_UnregisterWard);
            ZRoutedRpc.instance.Register<ZPackage>(RpcAttuneKeystone, RPC_AttuneKeystone);
        }

        /// <summary>
        /// Requests the active ward registry from the server.
        /// Sent by clients after joining or upon manual UI refresh.
        /// </summary>
        public static void RequestRegistrySync()
        {
            if (ZRoutedRpc.instance == null) return;

            // On the server the registry is already the authoritative copy, so a request would
            // only answer itself.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // Server doesn't need to request its own registry
                return;
            }

            WardMeBruh.Log.Debug("[Network] Transmitting ward registry sync request to server");
            // Target 0 sends the request to every peer. RPC_RequestSync drops it everywhere except
            // on the server, which replies to the requester alone.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcRequestSync);
        }

        /// <summary>
        /// Broadcasts the entire ward registry to all peers.
        /// Must only be executed on the server.
        /// </summary>
        public static void BroadcastRegistry()
        {
            // Only the server owns the authoritative registry, so clients and calls made before
            // networking starts do nothing here.
            if (ZRoutedRpc.instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            WardMeBruh.Log.Debug($"[Network] Broadcasting ward registry to all peers ({WardRegistryManager.Instance.Count} wards)");
            // The whole registry is packed each time rather than sent as a diff, so a client that
            // missed an earlier broadcast is fully corrected by the next one.
            ZPackage pkg = WardRegistryManager.Instance.Pack();
            // Peer 0 reaches every peer. RPC_SyncRegistry accepts the package only from the server
            // peer, which covers the server's own delivery as well.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcSyncRegistry, pkg);
        }

        /// <summary>
        /// Sends a request to the server to securely transfer ownership of a ward to another player.
        /// </summary>
        public static void SendTransferOwnership(ZDOID wardId, long newOwnerId, string newOwnerName)
        {
            // Unlike the setters below, no local write happens here: the creator fields change
            // only on the server, after RPC_TransferOwnership checks authority.
            if (ZRoutedRpc.instance == null) return;

            WardMeBruh.Log.Debug($"[Network] Transmitting ownership transfer: Ward {wardId} -> New Owner: {newOwnerName} ({newOwnerId})");
            ZPackage pkg = new ZPackage();
            pkg.Write(wardId);
            pkg.Write(newOwnerId);
            pkg.Write(newOwnerName ?? string.Empty);

            // This targeting expression recurs in every Send method. A client addresses the server
            // peer directly. The server addresses peer 0, so its own handler runs and applies the
            // same checks, while client handlers return because they are not the server.
            long targetPeer = (ZNet.instance != null && ZNet.instance.IsServer()) ? 0L : ZRoutedRpc.instance.GetServerPeerID();
            ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, RpcTransferOwnership, pkg);
        }

        /// <summary>
        /// Sends a request to the server or server registry to unregister a ward.
        /// </summary>
        public static void SendUnregisterWard(ZDOID wardId)
        {
            if (ZRoutedRpc.instance == null) return;

            // The server edits its registry directly and rebroadcasts. No permission check is made
            // on this path, because the caller is the server itself.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                WardRegistryManager.Instance.Unregister(wardId);
                BroadcastRegistry();
                return;
            }

            WardMeBruh.Log.Debug($"[Network] Transmitting unregister ward request: Ward {wardId}");
            ZPackage pkg = new ZPackage();
            pkg.Write(wardId);
            // The request goes to every peer, and RPC_UnregisterWard decides whether to honour it
            // based on who sent it.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcUnregisterWard, pkg);
        }

        /// <summary>
        /// Sends a request to the server to securely rename an entity.
        /// </summary>
        public static void SendEntityName(ZDOID entityId, int keyHash, string newName)
        {
            // The local ZDO is written before sending, so the UI shows the new name at once. A
            // rejected request leaves this local value until the ZDO is next synchronised.
            if (ZDOMan.instance != null)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(entityId);
                if (zdo != null)
                {
                    zdo.Set(keyHash, newName ?? string.Empty);
                }
            }

            // The local write above still happens when routed RPCs are unavailable; only the
            // network step is skipped.
            if (ZRoutedRpc.instance == null) return;

            WardMeBruh.Log.Debug($"[Network] Transmitting entity rename: {entityId}, KeyHash: {keyHash}, NewName: '{newName}'");
            ZPackage pkg = new ZPackage();
            pkg.Write(entityId);
            pkg.Write(keyHash);
            // A null name is sent as an empty string, so the handler's ReadString always gets a
            // value.
            pkg.Write(newName ?? string.Empty);

            long targetPeer = (ZNet.instance != null && ZNet.instance.IsServer()) ? 0L : ZRoutedRpc.instance.GetServerPeerID();
            ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, RpcSetEntityName, pkg);
        }

        /// <summary>
        /// Sends a request to the server to securely change a door's clearance role.
        /// </summary>
        public static void SendDoorRole(ZDOID doorId, int minRole)
        {
            // Same pattern as SendEntityName: write locally first, then ask the server, which
            // checks clearance on the ward covering the door.
            if (ZDOMan.instance != null)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(doorId);
                if (zdo != null)
                {
                    zdo.Set(WardZdoKeys.DoorMinRole, minRole);
                }
            }

            if (ZRoutedRpc.instance == null) return;

            WardMeBruh.Log.Debug($"[Network] Transmitting door clearance role: {doorId} -> MinRole: {(WardRole)minRole}");
            ZPackage pkg = new ZPackage();
            pkg.Write(doorId);
            pkg.Write(minRole);

            long targetPeer = (ZNet.instance != null && ZNet.instance.IsServer()) ? 0L : ZRoutedRpc.instance.GetServerPeerID();
            ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, RpcSetDoorRole, pkg);
        }

        /// <summary>
        /// Sends a request to the server to securely change a container/chest's clearance role.
        /// </summary>
        public static void SendContainerRole(ZDOID containerId, int minRole)
        {
            // The container's clearance role is written locally first; RPC_SetContainerRole checks
            // it against the covering ward's access.chests permission.
            if (ZDOMan.instance != null)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(containerId);
                if (zdo != null)
                {
                    zdo.Set(WardZdoKeys.ContainerMinRole, minRole);
                }
            }

            if (ZRoutedRpc.instance == null) return;

            WardMeBruh.Log.Debug($"[Network] Transmitting container clearance role: {containerId} -> MinRole: {(WardRole)minRole}");
            ZPackage pkg = new ZPackage();
            pkg.Write(containerId);
            pkg.Write(minRole);

            long targetPeer = (ZNet.instance != null && ZNet.instance.IsServer()) ? 0L : ZRoutedRpc.instance.GetServerPeerID();
            ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, RpcSetContainerRole, pkg);
        }

        /// <summary>
        /// Sends a request to the server to securely set/unset a container as a ward fuel depot.
        /// </summary>
        public static void SendContainerFuel(ZDOID containerId, bool isFuelDepot)
        {
            // The fuel-depot flag shares its permission check with the container role, using
            // access.chests on the covering ward.
            if (ZDOMan.instance != null)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(containerId);
                if (zdo != null)
                {
                    zdo.Set(WardZdoKeys.ContainerIsFuel, isFuelDepot);
                }
            }

            if (ZRoutedRpc.instance == null) return;

            WardMeBruh.Log.Debug($"[Network] Transmitting container fuel depot setting: {containerId} -> IsFuelDepot: {isFuelDepot}");
            ZPackage pkg = new ZPackage();
            pkg.Write(containerId);
            pkg.Write(isFuelDepot);

            long targetPeer = (ZNet.instance != null && ZNet.instance.IsServer()) ? 0L : ZRoutedRpc.instance.GetServerPeerID();
            ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, RpcSetContainerFuel, pkg);
        }

        /// <summary>
        /// Sends a request to the server to securely change a portal's clearance role.
        /// </summary>
        public static void SendPortalRole(ZDOID portalId, int minRole)
        {
            if (ZDOMan.instance != null)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(portalId);
                if (zdo != null)
                {
                    zdo.Set(WardZdoKeys.PortalMinRole, minRole);
                    // Portal clearance is also kept in the portal list, so it is marked dirty here
                    // and again on the server after the change is accepted.
                    ZDOMan.instance.SetDirtyPortals();
                }
            }

            if (ZRoutedRpc.instance == null) return;

            WardMeBruh.Log.Debug($"[Network] Transmitting portal clearance role: {portalId} -> MinRole: {(WardRole)minRole}");
            ZPackage pkg = new ZPackage();
            pkg.Write(portalId);
            pkg.Write(minRole);

            long targetPeer = (ZNet.instance != null && ZNet.instance.IsServer()) ? 0L : ZRoutedRpc.instance.GetServerPeerID();
            ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, RpcSetPortalRole, pkg);
        }

        /// <summary>
        /// Sends a request to the server to securely change a ward panel's clearance role.
        /// </summary>
        public static void SendWardRole(ZDOID wardId, int minRole)
        {
            // Here the request is sent before the local write, and the early return means the
            // local ZDO is left unchanged when routed RPCs are unavailable.
            if (ZRoutedRpc.instance == null) return;

            WardMeBruh.Log.Debug($"[Network] Transmitting ward clearance role: {wardId} -> MinRole: {(WardRole)minRole}");
            ZPackage pkg = new ZPackage();
            pkg.Write(wardId);
            pkg.Write(minRole);

            long targetPeer = (ZNet.instance != null && ZNet.instance.IsServer()) ? 0L : ZRoutedRpc.instance.GetServerPeerID();
            ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, RpcSetWardRole, pkg);

            // Optimistically update local ZDO
            if (ZDOMan.instance != null)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(wardId);
                if (zdo != null)
                {
                    zdo.Set(WardZdoKeys.WardMinRole, minRole);
                }
            }
        }

        /// <summary>
        /// Sends a request to the server to securely change an individual ward feature's clearance role.
        /// </summary>
        public static void SendFeatureRole(ZDOID wardId, int featureRoleKey, int minRole)
        {
            // featureRoleKey is itself the ZDO key that stores the feature's minimum role, so the
            // handler writes minRole straight under that key.
            if (ZRoutedRpc.instance == null) return;

            WardMeBruh.Log.Debug($"[Network] Transmitting feature clearance role: {wardId}, Key: {featureRoleKey} -> MinRole: {(WardRole)minRole}");
            ZPackage pkg = new ZPackage();
            pkg.Write(wardId);
            pkg.Write(featureRoleKey);
            pkg.Write(minRole);

            long targetPeer = (ZNet.instance != null && ZNet.instance.IsServer()) ? 0L : ZRoutedRpc.instance.GetServerPeerID();
            ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, RpcSetFeatureRole, pkg);

            // Optimistically update local ZDO
            if (ZDOMan.instance != null)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(wardId);
                if (zdo != null)
                {
                    zdo.Set(featureRoleKey, minRole);
                }
            }
        }

        /// <summary>
        /// Sends a request to the server to securely change a ward boolean setting.
        /// </summary>
        public static void SendWardBool(ZDOID wardId, int keyHash, bool value)
        {
            // keyHash names the ward setting. On the server, s_settingPermissions maps it to the
            // tab permission that RPC_SetWardBool accepts in place of the Manager role.
            if (ZDOMan.instance != null)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(wardId);
                if (zdo != null)
                {
                    zdo.Set(keyHash, value);
                }
            }

            if (ZRoutedRpc.instance == null) return;

            WardMeBruh.Log.Debug($"[Network] Transmitting ward bool setting: Ward {wardId}, Key: {keyHash} -> Value: {value}");
            ZPackage pkg = new ZPackage();
            pkg.Write(wardId);
            pkg.Write(keyHash);
            pkg.Write(value);

            long targetPeer = (ZNet.instance != null && ZNet.instance.IsServer()) ? 0L : ZRoutedRpc.instance.GetServerPeerID();
            ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, RpcSetWardBool, pkg);
        }

        /// <summary>
        /// Sends a request to the server to securely change a ward float setting.
        /// </summary>
        public static void SendWardFloat(ZDOID wardId, int keyHash, float value)
        {
            // Float settings follow the bool path. A change under WardZdoKeys.Radius also makes
            // the server refresh and broadcast the registry.
            if (ZDOMan.instance != null)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(wardId);
                if (zdo != null)
                {
                    zdo.Set(keyHash, value);
                }
            }

            if (ZRoutedRpc.instance == null) return;

            WardMeBruh.Log.Debug($"[Network] Transmitting ward float setting: Ward {wardId}, Key: {keyHash} -> Value: {value}");
            ZPackage pkg = new ZPackage();
            pkg.Write(wardId);
            pkg.Write(keyHash);
            pkg.Write(value);

            long targetPeer = (ZNet.instance != null && ZNet.instance.IsServer()) ? 0L : ZRoutedRpc.instance.GetServerPeerID();
            ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, RpcSetWardFloat, pkg);
        }

        /// <summary>
        /// Sends a request to the server to attune a ward to the next keystone rune (turret).
        /// </summary>
        public static void SendAttuneKeystone(ZDOID wardId, WardRune rune)
        {
            // Optimistically update local ZDO on client
            if (ZDOMan.instance != null)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(wardId);
                if (zdo != null)
                {
                    // Attunement state lives on the effective ward ZDO rather than on the ZDO the
                    // caller passed in, so both the mask and the level are written there.
                    ZDO effectiveZdo = WardQueryService.GetEffectiveWardZdo(zdo);
                    if (effectiveZdo != null)
                    {
                        int currentFlags = effectiveZdo.GetInt(WardZdoKeys.AttunedRunes, 0);
                        // Each rune sets one bit and earlier bits are kept. For example, with a
                        // mask of 1 and a rune whose value is 2: 1 | (1 << 2) gives 5.
                        int newFlags = currentFlags | (1 << (int)rune);
                        effectiveZdo.Set(WardZdoKeys.AttunedRunes, newFlags);

                        // The level follows the rune just attuned rather than the number of bits
                        // set, so a rune value of 2 gives level 3.
                        int newLevel = (int)rune + 1;
                        effectiveZdo.Set(WardZdoKeys.ProgressionLevel, newLevel);

                        // Exact synchronization of extensions ZDO values
                        WardProgressionService.SyncAttunementToExtensions(effectiveZdo, newFlags, newLevel);

                        // Initialize default access roles dynamically on the primary ward ZDO
                        List<WardRoleDefinition> definitions = WardRoleManager.GetRoleDefinitions(effectiveZdo);
                        // Definitions are saved back only when the defaults call reports true, so
                        // an attunement that unlocks nothing new rewrites nothing.
                        if (WardRoleManager.EnsureRoleDefaultsForUnlockedFeatures(effectiveZdo, definitions))
                        {
                            WardRoleManager.SaveRoleDefinitions(effectiveZdo, definitions);
                        }
                    }
                }
            }

            // The local attunement above has already run, so even without routed RPCs this peer
            // shows the new rune.
            if (ZRoutedRpc.instance == null) return;

            WardMeBruh.Log.Debug($"[Network] Transmitting keystone attunement: Ward {wardId}, Rune {(int)rune} ({rune})");
            ZPackage pkg = new ZPackage();
            pkg.Write(wardId);
            pkg.Write((int)rune);

            long targetPeer = (ZNet.instance != null && ZNet.instance.IsServer()) ? 0L : ZRoutedRpc.instance.GetServerPeerID();
            ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, RpcAttuneKeystone, pkg);
        }

        /// <summary>
        /// Sends a request to the server or server registry to register/update a ward.
        /// </summary>
        public static void SendRegisterWard(ZDOID wardId)
        {
            if (ZRoutedRpc.instance == null) return;

            // The server registers the ward straight from its own ZDO. When the ZDO is not loaded
            // here, nothing is registered and nothing is broadcast.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                if (ZDOMan.instance != null)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(wardId);
                    if (zdo != null)
                    {
                        WardRegistryManager.Instance.RegisterOrUpdate(zdo);
                        BroadcastRegistry();
                    }
                }
                return;
            }

            WardMeBruh.Log.Debug($"[Network] Transmitting register ward: Ward {wardId}");
            ZPackage pkg = new ZPackage();
            pkg.Write(wardId);
            // A client always targets the server peer here, since only RPC_RegisterWard on the
            // server acts on the request.
            long targetPeer = ZRoutedRpc.instance.GetServerPeerID();
            ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, RpcRegisterWard, pkg);
        }

        public static void SendRenameWard(ZDOID wardId, string newName)
        {
            // A ward's display name is stored under CustomName, the one name key for which the
            // server handler also refreshes the registry.
            SendEntityName(wardId, WardZdoKeys.CustomName, newName);
        }

        public static void SendRenameDoor(ZDOID doorId, string newName)
        {
            SendEntityName(doorId, WardZdoKeys.DoorName, newName);
        }

        public static void SendRenameContainer(ZDOID containerId, string newName)
        {
            SendEntityName(containerId, WardZdoKeys.ContainerName, newName);
        }

        /// <summary>
        /// Any entity that is not a door is renamed through the container name key, so wards must
        /// use SendRenameWard instead.
        /// </summary>
        public static void SendRenameEntity(ZDOID entityId, string newName, bool isDoor = false)
        {
            int keyHash = isDoor ? WardZdoKeys.DoorName : WardZdoKeys.ContainerName;
            SendEntityName(entityId, keyHash, newName);
        }

        /// <summary>
        /// Doors and containers keep their clearance under different keys and permissions, so this
        /// picks the matching Send method.
        /// </summary>
        public static void SendSetRoleLock(ZDOID entityId, WardRole role, bool isDoor)
        {
            if (isDoor)
            {
                SendDoorRole(entityId, (int)role);
            }
            else
            {
                SendContainerRole(entityId, (int)role);
            }
        }

        /// <summary>
        /// The depot flag is written locally and on the server exactly as SendContainerFuel does.
        /// </summary>
        public static void SendToggleFuelDepot(ZDOID containerId, bool isFuel)
        {
            SendContainerFuel(containerId, isFuel);
        }

        #region RPC Handlers

        /// <summary>
        /// True when the player behind the sending peer holds at least the given rank in the ward,
        /// or the given permission there, as the hub and dialogs ask of a local player before they
        /// send. The host's own peer maps to the local player; a null ward (a piece outside every
        /// ward) asks for nothing.
        /// </summary>
        private static bool SenderMay(long sender, ZDO wardZdo, WardRole minimumRole, string permissionId = null)
        {
            // The sending peer is resolved to a player id first, because roles and permissions are
            // kept per player rather than per peer. The role check runs first; the named
            // permission is a second route that is tried only when one is given.
            long playerId = NetPeerUtility.GetPeerPlayerId(sender);
            return WardPermissions.HasRequiredRole(wardZdo, playerId, minimumRole)
                || (permissionId != null && WardRoleManager.CanPerform(wardZdo, playerId, permissionId));
        }

        /// <summary>
        /// The permission the Defenses and Upkeep tabs ask of a player before they send each ward
        /// setting.
        /// </summary>
        private static readonly Dictionary<int, string> s_settingPermissions = new Dictionary<int, string>
        {
            { WardZdoKeys.PushbackForce, "defenses.combat" }, { WardZdoKeys.ShockCreatureDmg, "defenses.combat" }, { WardZdoKeys.ShockPlayerDmg, "defenses.combat" },
            { WardZdoKeys.ShowShieldDome, "defenses.combat" }, { WardZdoKeys.ShowPerimeterRing, "defenses.combat" }, { WardZdoKeys.Radius, "defenses.dome_size" },
            { WardZdoKeys.GhostBase, "defenses.camouflage" }, { WardZdoKeys.RaidSuppress, "defenses.camouflage" }, { WardZdoKeys.SpawnSuppress, "defenses.camouflage" },
            { WardZdoKeys.WeatherRoof, "defenses.biome" }, { WardZdoKeys.AshShield, "defenses.biome" }, { WardZdoKeys.LavaShield, "defenses.biome" }, { WardZdoKeys.SnowShield, "defenses.biome" },
            { WardZdoKeys.WaterDrain, "upkeep.waterdrain" }, { WardZdoKeys.MaxComfort, "upkeep.perks" }, { WardZdoKeys.RegenBoost, "upkeep.perks" },
            { WardZdoKeys.DeathSkillShield, "upkeep.perks" }, { WardZdoKeys.FoodFreeze, "upkeep.perks" }, { WardZdoKeys.RepairEnabled, "upkeep.repair" },
            { WardZdoKeys.RepairThreshold, "upkeep.repair" }, { WardZdoKeys.AutoFuelEnabled, "upkeep.autofuel" }, { WardZdoKeys.AutoCloseDoors, "upkeep.autodoors" },
            { WardZdoKeys.AutoCloseDelay, "upkeep.autodoors" },
        };

        /// <summary>
        /// Applying another peer's registry would let any client overwrite everyone's copy, so only
        /// the server peer's package is unpacked.
        /// </summary>
        private static void RPC_SyncRegistry(long sender, ZPackage pkg)
        {
            // Only the server's registry is taken (its own broadcast included).
            if (sender != ZRoutedRpc.instance.GetServerPeerID())
                return;

            WardMeBruh.Log.Debug($"[Network] Received ward registry sync package from peer {sender}");
            // Unpack replaces this peer's view with the server's registry as the server sent it.
            WardRegistryManager.Instance.Unpack(pkg);
        }

        private static void RPC_RequestSync(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            WardMeBruh.Log.Debug($"[Network] Received ward registry sync request from peer {sender}");
            ZPackage pkg = WardRegistryManager.Instance.Pack();
            // The reply goes only to the requester, so peers that are already in sync are not sent
            // the registry again.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcSyncRegistry, pkg);

            // Also send the player registry to sync names to the joining client
            SendKnownPlayers(sender);
        }

        private static void RPC_UnregisterWard(long sender, ZPackage pkg)
        {
            // This handler does not check for the server role, so every peer that receives the
            // request applies the removal to its own registry; only the server then rebroadcasts.
            if (pkg == null) return;

            ZDOID wardId = pkg.ReadZDOID();
            WardMeBruh.Log.Debug($"[Network] Received unregister ward request for Ward {wardId} from peer {sender}");

            // A ward still standing is dropped only at the request of the peer holding its object,
            // the one that destroys it, or of its owner; once its ZDO is gone, whoever reports it.
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(wardId) : null;
            // When ZDOMan is unavailable the ZDO is treated as gone, so the request is honoured
            // whoever sent it.
            if (zdo != null && zdo.GetOwner() != sender && !SenderMay(sender, zdo, WardRole.Owner))
                return;

            WardRegistryManager.Instance.Unregister(wardId);

            // Trigger broadcast if running as server
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // The broadcast replaces each client's registry, so a client that missed the
                // original request still drops the ward.
                BroadcastRegistry();
            }
        }

        private static void RPC_TransferOwnership(long sender, ZPackage pkg)
        {
            // Ownership is written only on the server. Clients that receive this call through
            // peer-0 routing return here.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return;

            ZDOID wardId = pkg.ReadZDOID();
            long newOwnerId = pkg.ReadLong();
            string newOwnerName = pkg.ReadString();

            WardMeBruh.Log.Debug($"[Network] Received ownership transfer request for Ward {wardId} -> New Owner: {newOwnerName} ({newOwnerId}) from sender {sender}");

            ZDO zdo = ZDOMan.instance.GetZDO(wardId);
            if (zdo == null)
            {
                WardMeBruh.Log.Debug($"[Network] Ownership transfer failed: Ward ZDO {wardId} not found");
                return;
            }

            // Security validation: Verify the sender is the original creator or a Global Admin
            long senderPlayerId = NetPeerUtility.GetPeerPlayerId(sender);
            // A creator of 0 marks a ward with no recorded creator, and then only a global admin
            // may transfer it.
            long currentCreator = zdo.GetLong(ZDOVars.s_creator, 0L);
            bool isAuthorized = WardPermissions.IsAdmin(senderPlayerId) || (currentCreator != 0L && currentCreator == senderPlayerId);

            if (!isAuthorized)
            {
                WardMeBruh.Log.Debug($"[Network] Ownership transfer rejected: Sender {senderPlayerId} is not authorized for Ward {wardId}");
                return;
            }

            // Transfer the owner fields on the server
            string oldOwnerName = zdo.GetString(ZDOVars.s_creatorName, "Previous Owner");
            // Both the creator id and the display name change, so checks by id and the name shown
            // in the UI stay in agreement.
            zdo.Set(ZDOVars.s_creator, newOwnerId);
            zdo.Set(ZDOVars.s_creatorName, newOwnerName);

            // Set the old owner as a Manager on the ward if not already an owner/admin
            WardRoleAssignments assignments = WardRoleManager.GetRoleAssignments(zdo);
            // The previous creator keeps access as a Manager. If the creator was 0, the assignment
            // is made under id 0.
            assignments.SetRole(currentCreator, oldOwnerName, (int)WardRole.Manager);
            // The new owner is removed from the assignments, so they do not also hold a lower
            // assigned role on the ward they now own.
            assignments.Remove(newOwnerId);
            WardRoleManager.SaveRoleAssignments(zdo, assignments);

            WardMeBruh.Log.Debug($"[ZDO] Updated Ward {wardId} ownership: OldOwner {currentCreator} -> NewOwner {newOwnerId} ({newOwnerName})");

            // Update registry and broadcast
            WardRegistryManager.Instance.RegisterOrUpdate(zdo);
            // The registry entry is refreshed before broadcasting, so clients receive the new
            // owner's name with the updated registry.
            BroadcastRegistry();
        }

        private static void RPC_SetEntityName(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return;

            ZDOID entityId = pkg.ReadZDOID();
            int keyHash = pkg.ReadInt();
            string newName = pkg.ReadString();

            WardMeBruh.Log.Debug($"[Network] Received entity rename: Entity {entityId}, KeyHash {keyHash}, NewName '{newName}' from sender {sender}");

            ZDO zdo = ZDOMan.instance.GetZDO(entityId);
            if (zdo == null)
            {
                WardMeBruh.Log.Debug($"[Network] Entity rename failed: Entity ZDO {entityId} not found");
                return;
            }

            // A door or chest name answers to the ward covering it, as in the dialog that renames
            // them; any other key (the ward's name, its dome colour) to the ward itself.
            bool isPieceName = keyHash == WardZdoKeys.DoorName || keyHash == WardZdoKeys.ContainerName;
            // For a door or chest outside every ward, wardZdo is null, and SenderMay then asks for
            // nothing.
            ZDO wardZdo = isPieceName ? WardQueryService.GetCoveringWardZdo(zdo.GetPosition()) : zdo;
            // Door and chest names need only Resident on the covering ward. Ward names and colours
            // need Manager, or else the core.rename permission, or defenses.combat when the key is
            // the dome colour.
            if (!SenderMay(sender, wardZdo, isPieceName ? WardRole.Resident : WardRole.Manager, keyHash == WardZdoKeys.DomeColor ? "defenses.combat" : "core.rename"))
                return;

            // The name is stored as sent; RPC_SetEntityName applies no length or content limits of
            // its own.
            zdo.Set(keyHash, newName ?? string.Empty);
            WardMeBruh.Log.Debug($"[ZDO] Set entity {entityId} name key {keyHash} to '{newName}'");

            // If it's a Ward panel, update the registry and broadcast changes
            if (keyHash == WardZdoKeys.CustomName)
            {
                // Only a ward's own name appears in the registry, so door and chest renames skip
                // the broadcast.
                WardRegistryManager.Instance.RegisterOrUpdate(zdo);
                BroadcastRegistry();
            }
        }

        private static void RPC_SetDoorRole(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return;

            ZDOID doorId = pkg.ReadZDOID();
            int minRole = pkg.ReadInt();

            WardMeBruh.Log.Debug($"[Network] Received door role change: Door {doorId} -> MinRole {(WardRole)minRole} from sender {sender}");

            ZDO zdo = ZDOMan.instance.GetZDO(doorId);
            if (zdo == null)
            {
                WardMeBruh.Log.Debug($"[Network] Door role change failed: Door ZDO {doorId} not found");
                return;
            }

            // Door clearance is checked against the ward covering the door, taking either the
            // Manager role or access.doors there.
            if (!SenderMay(sender, WardQueryService.GetCoveringWardZdo(zdo.GetPosition()), WardRole.Manager, "access.doors"))
                return;

            // The ZDO change reaches other peers through normal ZDO synchronisation, so no
            // registry broadcast follows.
            zdo.Set(WardZdoKeys.DoorMinRole, minRole);
            WardMeBruh.Log.Debug($"[ZDO] Set door {doorId} MinRole to {(WardRole)minRole}");
        }

        private static void RPC_SetContainerRole(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return;

            ZDOID containerId = pkg.ReadZDOID();
            int minRole = pkg.ReadInt();

            WardMeBruh.Log.Debug($"[Network] Received container role change: Container {containerId} -> MinRole {(WardRole)minRole} from sender {sender}");

            ZDO zdo = ZDOMan.instance.GetZDO(containerId);
            if (zdo == null)
            {
                WardMeBruh.Log.Debug($"[Network] Container role change failed: Container ZDO {containerId} not found");
                return;
            }

            // The container must be inside a ward whose rules let the sender manage chests; a
            // container outside every ward needs no role.
            if (!SenderMay(sender, WardQueryService.GetCoveringWardZdo(zdo.GetPosition()), WardRole.Manager, "access.chests"))
                return;

            zdo.Set(WardZdoKeys.ContainerMinRole, minRole);
            WardMeBruh.Log.Debug($"[ZDO] Set container {containerId} MinRole to {(WardRole)minRole}");
        }

        private static void RPC_SetContainerFuel(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return;

            ZDOID containerId = pkg.ReadZDOID();
            bool isFuelDepot = pkg.ReadBool();

            WardMeBruh.Log.Debug($"[Network] Received container fuel depot setting: Container {containerId} -> IsFuelDepot {isFuelDepot} from sender {sender}");

            ZDO zdo = ZDOMan.instance.GetZDO(containerId);
            if (zdo == null)
            {
                WardMeBruh.Log.Debug($"[Network] Container fuel setting failed: Container ZDO {containerId} not found");
                return;
            }

            // The fuel flag uses the same check as the container role, so anyone who may lock a
            // chest may also make it a depot.
            if (!SenderMay(sender, WardQueryService.GetCoveringWardZdo(zdo.GetPosition()), WardRole.Manager, "access.chests"))
                return;

            zdo.Set(WardZdoKeys.ContainerIsFuel, isFuelDepot);
            WardMeBruh.Log.Debug($"[ZDO] Set container {containerId} IsFuelDepot to {isFuelDepot}");
        }

        private static void RPC_SetPortalRole(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return;

            ZDOID portalId = pkg.ReadZDOID();
            int minRole = pkg.ReadInt();

            WardMeBruh.Log.Debug($"[Network] Received portal role change: Portal {portalId} -> MinRole {(WardRole)minRole} from sender {sender}");

            ZDO zdo = ZDOMan.instance.GetZDO(portalId);
            if (zdo == null)
            {
                WardMeBruh.Log.Debug($"[Network] Portal role change failed: Portal ZDO {portalId} not found");
                return;
            }

            // Portals need only Resident or access.portals, a lower bar than doors and chests.
            if (!SenderMay(sender, WardQueryService.GetCoveringWardZdo(zdo.GetPosition()), WardRole.Resident, "access.portals"))
                return;

            zdo.Set(WardZdoKeys.PortalMinRole, minRole);
            // The portal list is marked dirty after the write, so it picks up the new clearance.
            ZDOMan.instance.SetDirtyPortals();
            WardMeBruh.Log.Debug($"[ZDO] Set portal {portalId} MinRole to {(WardRole)minRole}");
        }

        private static void RPC_SetWardRole(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return;

            ZDOID wardId = pkg.ReadZDOID();
            int minRole = pkg.ReadInt();

            WardMeBruh.Log.Debug($"[Network] Received ward role change: Ward {wardId} -> MinRole {(WardRole)minRole} from sender {sender}");

            ZDO zdo = ZDOMan.instance.GetZDO(wardId);
            if (zdo == null)
            {
                WardMeBruh.Log.Debug($"[Network] Ward role change failed: Ward ZDO {wardId} not found");
                return;
            }

            // Ward-wide clearance has no permission alternative, so only Manager or above may
            // change it.
            if (!SenderMay(sender, zdo, WardRole.Manager))
                return;

            zdo.Set(WardZdoKeys.WardMinRole, minRole);
            WardMeBruh.Log.Debug($"[ZDO] Set ward {wardId} MinRole to {(WardRole)minRole}");
        }

        private static void RPC_SetFeatureRole(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return;

            ZDOID wardId = pkg.ReadZDOID();
            int featureRoleKey = pkg.ReadInt();
            int minRole = pkg.ReadInt();

            WardMeBruh.Log.Debug($"[Network] Received feature role change: Ward {wardId}, Key {featureRoleKey} -> MinRole {(WardRole)minRole} from sender {sender}");

            ZDO zdo = ZDOMan.instance.GetZDO(wardId);
            if (zdo == null)
            {
                WardMeBruh.Log.Debug($"[Network] Feature role change failed: Ward ZDO {wardId} not found");
                return;
            }

            // As with the ward role, a feature's minimum role can be changed only by Manager or
            // above, with no permission alternative.
            if (!SenderMay(sender, zdo, WardRole.Manager))
                return;

            // featureRoleKey comes from the client and is written as given, under whatever key the
            // client sent.
            zdo.Set(featureRoleKey, minRole);
            WardMeBruh.Log.Debug($"[ZDO] Set ward {wardId} Key {featureRoleKey} MinRole to {(WardRole)minRole}");
        }

        private static void RPC_SetWardBool(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || pkg == null)
                return;

            ZDOID wardId = pkg.ReadZDOID();
            int keyHash = pkg.ReadInt();
            bool value = pkg.ReadBool();

            WardMeBruh.Log.Debug($"[Network] Received ward bool update: Ward {wardId}, Key {keyHash} -> {value} from sender {sender}");

            ZDO zdo = ZDOMan.instance.GetZDO(wardId);
            if (zdo == null)
            {
                WardMeBruh.Log.Debug($"[Network] Ward bool update failed: Ward ZDO {wardId} not found");
                return;
            }

            // Keys missing from s_settingPermissions give null, which leaves only the Manager
            // check.
            if (!SenderMay(sender, zdo, WardRole.Manager, s_settingPermissions.GetValueOrDefault(keyHash)))
                return;

            zdo.Set(keyHash, value);
            WardMeBruh.Log.Debug($"[ZDO] Set ward {wardId} key {keyHash} to {value}");
        }

        private static void RPC_SetWardFloat(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || pkg == null)
                return;

            ZDOID wardId = pkg.ReadZDOID();
            int keyHash = pkg.ReadInt();
            float value = pkg.ReadSingle();

            WardMeBruh.Log.Debug($"[Network] Received ward float update: Ward {wardId}, Key {keyHash} -> {value} from sender {sender}");

            ZDO zdo = ZDOMan.instance.GetZDO(wardId);
            if (zdo == null)
            {
                WardMeBruh.Log.Debug($"[Network] Ward float update failed: Ward ZDO {wardId} not found");
                return;
            }

            // Float settings use the same key-to-permission map as bool settings.
            if (!SenderMay(sender, zdo, WardRole.Manager, s_settingPermissions.GetValueOrDefault(keyHash)))
                return;

            zdo.Set(keyHash, value);
            WardMeBruh.Log.Debug($"[ZDO] Set ward {wardId} key {keyHash} to {value}");

            // If the radius was updated, update the registry and broadcast changes
            if (keyHash == WardZdoKeys.Radius)
            {
                // The radius is part of the registry entry, so the registry is refreshed and
                // broadcast after a radius change; other float keys change only the ZDO.
                WardRegistryManager.Instance.RegisterOrUpdate(zdo);
                BroadcastRegistry();
            }
        }

        private static void RPC_AttuneKeystone(long sender, ZPackage pkg)
        {
            // This handler runs on clients as well as the server, so it does not stop here when
            // the peer is not the server.
            if (pkg == null || ZDOMan.instance == null)
                return;

            ZDOID wardId = pkg.ReadZDOID();
            int runeInt = pkg.ReadInt();
            WardRune rune = (WardRune)runeInt;

            WardMeBruh.Log.Debug($"[Network] Received keystone attunement: Ward {wardId}, Rune {rune} from sender {sender}");

            // Only the eight runes have a bit in the attunement mask.
            if (rune < WardRune.Fehu || rune > WardRune.Hagalaz)
                return;

            // Rune bounds are checked before the lookup, so an out-of-range value never reaches
            // the bit shift below.
            ZDO zdo = ZDOMan.instance.GetZDO(wardId);
            if (zdo == null)
                return;

            // The ward id may point at a ZDO other than the one holding attunement, so both the
            // server and the clients resolve it the same way before writing.
            ZDO effectiveZdo = WardQueryService.GetEffectiveWardZdo(zdo);
            if (effectiveZdo == null)
                return;

            // The server applies a request from a player allowed to attune the ward; a client
            // takes an attunement only as the server passes it on.
            bool isServer = ZNet.instance != null && ZNet.instance.IsServer();
            // The server requires Owner or core.attune_ward. A client accepts the change only when
            // the server forwards it, so other clients cannot attune a ward on one another.
            if (isServer ? !SenderMay(sender, effectiveZdo, WardRole.Owner, "core.attune_ward") : sender != ZRoutedRpc.instance.GetServerPeerID())
                return;

            // The mask and level are written as in SendAttuneKeystone, so the sender's optimistic
            // state matches what the server and the other clients record.
            int attunedRunes = effectiveZdo.GetInt(WardZdoKeys.AttunedRunes, 0);
            int newAttunedRunes = attunedRunes | (1 << (int)rune);
            effectiveZdo.Set(WardZdoKeys.AttunedRunes, newAttunedRunes);

            int newProgressionLevel = (int)rune + 1;
            effectiveZdo.Set(WardZdoKeys.ProgressionLevel, newProgressionLevel);

            // Exact synchronization of extensions ZDO values
            WardProgressionService.SyncAttunementToExtensions(effectiveZdo, newAttunedRunes, newProgressionLevel);

            // Initialize default access roles dynamically on the primary ward ZDO
            List<WardRoleDefinition> definitions = WardRoleManager.GetRoleDefinitions(effectiveZdo);
            // Role defaults for newly unlocked features are added on every peer that applies the
            // attunement, and saved only when something was added.
            if (WardRoleManager.EnsureRoleDefaultsForUnlockedFeatures(effectiveZdo, definitions))
            {
                WardRoleManager.SaveRoleDefinitions(effectiveZdo, definitions);
            }

            // Forwarding happens only for a request that came from a remote client. The server's
            // own call has already reached peers through peer-0 routing.
            if (ZNet.instance != null && ZNet.instance.IsServer() && sender != 0L && sender != ZRoutedRpc.instance.GetServerPeerID())
            {
                // Re-broadcast to all other peers
                var newPkg = new ZPackage();
                // The forwarded package carries the effective ward's id, and the raw rune value
                // read earlier rather than a re-cast one.
                newPkg.Write(effectiveZdo.m_uid);
                newPkg.Write(runeInt);

                // The original sender is skipped because it already applied the change
                // optimistically in SendAttuneKeystone.
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    if (peer.m_uid != sender)
                    {
                        ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcAttuneKeystone, newPkg);
                    }
                }
            }

            // Trigger celebratory flashes and fanfare in the UI for all clients
            if (!GUIManager.IsHeadless())
            {
                // A headless server has no UI, so the ceremony plays only where a GUI exists.
                global::WardMeBruh.UI.Tabs.TabAttunement.TriggerAttunementCeremony(effectiveZdo, rune);
            }
        }

        private static void RPC_RegisterWard(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || pkg == null)
                return;

            ZDOID wardId = pkg.ReadZDOID();
            WardMeBruh.Log.Debug($"[Server] Authoritative registration for Ward {wardId} from peer {sender}");

            ZDO zdo = ZDOMan.instance.GetZDO(wardId);
            // The registry is broadcast only when RegisterOrUpdate reports true, so re-registering
            // an unchanged ward sends nothing.
            if (zdo != null && WardRegistryManager.Instance.RegisterOrUpdate(zdo))
            {
                BroadcastRegistry();
            }
        }

        public static void SendRoleDefinitions(ZDOID wardId, string serializedRoles)
        {
            if (ZRoutedRpc.instance == null) return;

            WardMeBruh.Log.Debug($"[Network] Transmitting role definitions: Ward {wardId}");
            ZPackage pkg = new ZPackage();
            pkg.Write(wardId);
            pkg.Write(serializedRoles ?? string.Empty);

            // Role definitions travel as one serialized string, and the server replaces the stored
            // value whole.
            long targetPeer = (ZNet.instance != null && ZNet.instance.IsServer()) ? 0L : ZRoutedRpc.instance.GetServerPeerID();
            ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, RpcSetRoleDefinitions, pkg);

            // The local write follows the send, so it is skipped along with it when routed RPCs
            // are unavailable.
            if (ZDOMan.instance != null)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(wardId);
                if (zdo != null)
                {
                    zdo.Set(WardZdoKeys.RoleDefinitions, serializedRoles ?? string.Empty);
                }
            }
        }

        private static void RPC_SetRoleDefinitions(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return;

            // A null package is rejected after the server check, before any field is read.
            if (pkg == null) return;

            ZDOID wardId = pkg.ReadZDOID();
            string serializedRoles = pkg.ReadString();

            WardMeBruh.Log.Debug($"[Network] Received role definitions update for Ward {wardId} from sender {sender}");

            ZDO zdo = ZDOMan.instance.GetZDO(wardId);
            if (zdo == null)
            {
                WardMeBruh.Log.Debug($"[Network] Role definitions update failed: Ward ZDO {wardId} not found");
                return;
            }

            // Redefining roles needs Owner or personnel.governance, a higher bar than assigning
            // players to roles.
            if (!SenderMay(sender, zdo, WardRole.Owner, "personnel.governance"))
                return;

            // The string is stored without parsing, so definitions this server cannot read are
            // still kept as sent.
            zdo.Set(WardZdoKeys.RoleDefinitions, serializedRoles);
            WardMeBruh.Log.Debug($"[ZDO] Updated Ward {wardId} RoleDefinitions");
        }

        public static void SendRoleAssignments(ZDOID wardId, string serializedAssignments)
        {
            if (ZRoutedRpc.instance == null) return;

            WardMeBruh.Log.Debug($"[Network] Transmitting role assignments: Ward {wardId}");
            ZPackage pkg = new ZPackage();
            pkg.Write(wardId);
            pkg.Write(serializedAssignments ?? string.Empty);

            long targetPeer = (ZNet.instance != null && ZNet.instance.IsServer()) ? 0L : ZRoutedRpc.instance.GetServerPeerID();
            ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, RpcSetRoleAssignments, pkg);

            // Also update locally
            if (ZDOMan.instance != null)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(wardId);
                if (zdo != null)
                {
                    zdo.Set(WardZdoKeys.RoleAssignments, serializedAssignments ?? string.Empty);
                    // The legacy manager and resident rosters are rebuilt from the new assignments
                    // locally, matching what RPC_SetRoleAssignments does on the server, so both
                    // views agree before the server replies.
                    WardRoleAssignments.Deserialize(serializedAssignments ?? string.Empty).SyncToLegacy(out WardRoster managers, out WardRoster residents);
                    zdo.Set(WardZdoKeys.RolesManagers, managers.Serialize());
                    zdo.Set(WardZdoKeys.RolesResidents, residents.Serialize());
                }
            }
        }

        private static void RPC_SetRoleAssignments(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return;

            if (pkg == null) return;

            ZDOID wardId = pkg.ReadZDOID();
            string serializedAssignments = pkg.ReadString();

            WardMeBruh.Log.Debug($"[Network] Received role assignments update for Ward {wardId} from sender {sender}");

            ZDO zdo = ZDOMan.instance.GetZDO(wardId);
            if (zdo == null)
            {
                WardMeBruh.Log.Debug($"[Network] Role assignments update failed: Ward ZDO {wardId} not found");
                return;
            }

            // Assigning players needs Manager or personnel.roster; definitions need Owner in
            // RPC_SetRoleDefinitions.
            if (!SenderMay(sender, zdo, WardRole.Manager, "personnel.roster"))
                return;

            // The new assignments are stored first and then expanded into the legacy rosters, so
            // both keys describe the same roster.
            zdo.Set(WardZdoKeys.RoleAssignments, serializedAssignments);

            // Keep legacy roles synced
            WardRoleAssignments assignments = WardRoleAssignments.Deserialize(serializedAssignments);
            // Deserialize parses the same string that was just stored, so the legacy rosters are
            // built from exactly the stored assignments.
            assignments.SyncToLegacy(out WardRoster managers, out WardRoster residents);
            zdo.Set(WardZdoKeys.RolesManagers, managers.Serialize());
            zdo.Set(WardZdoKeys.RolesResidents, residents.Serialize());

            WardMeBruh.Log.Debug($"[ZDO] Updated Ward {wardId} RoleAssignments and legacy rosters");
        }

        public static void SendKnownPlayers(long targetPeerId)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            var players = PlayerRegistryService.GetAllRegisteredPlayers();
            ZPackage pkg = new ZPackage();
            // The count goes first, followed by one id and name pair per player;
            // RPC_SyncAllPlayers reads them back in that order.
            pkg.Write(players.Count);
            foreach (var kvp in players)
            {
                pkg.Write(kvp.Key);
                pkg.Write(kvp.Value ?? string.Empty);
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(targetPeerId, RpcSyncAllPlayers, pkg);
        }

        public static void BroadcastPlayer(long playerId, string playerName)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            ZPackage pkg = new ZPackage();
            pkg.Write(playerId);
            pkg.Write(playerName ?? string.Empty);

            // Target 0 sends the name to every peer, and each peer applies it only because the
            // sender is the server.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcSyncSinglePlayer, pkg);
        }

        private static void RPC_SyncAllPlayers(long sender, ZPackage pkg)
        {
            // Only the server's list is trusted, so no client can push names into other clients'
            // player registries.
            if (pkg == null || sender != ZRoutedRpc.instance.GetServerPeerID()) return;

            // The count drives the reads, so each pair must be read in full, even a skipped one,
            // to keep the following pairs aligned.
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                long playerId = pkg.ReadLong();
                string playerName = pkg.ReadString();

                // A zero id or an empty name is skipped. broadcast is false, so applying the
                // server's list does not send it back out.
                if (playerId != 0 && !string.IsNullOrEmpty(playerName))
                {
                    PlayerRegistryService.RegisterAndPersistPlayer(playerId, playerName, broadcast: false);
                }
            }

            WardMeBruh.Log.Info($"[Network] Received authoritative player registry sync from server ({count} players)");
        }

        private static void RPC_SyncSinglePlayer(long sender, ZPackage pkg)
        {
            // As with the full list, single-name updates are taken only from the server peer.
            if (pkg == null || sender != ZRoutedRpc.instance.GetServerPeerID()) return;

            long playerId = pkg.ReadLong();
            string playerName = pkg.ReadString();

            if (playerId != 0 && !string.IsNullOrEmpty(playerName))
            {
                PlayerRegistryService.RegisterAndPersistPlayer(playerId, playerName, broadcast: false);
                WardMeBruh.Log.Info($"[Network] Received player update from server: '{playerName}' (ID: {playerId})");
            }
        }

        public static void RegisterPlayerWithServer(long playerId, string playerName)
        {
            // A zero id or empty name is never sent, matching the filter on the server side.
            if (ZRoutedRpc.instance == null || playerId == 0 || string.IsNullOrEmpty(playerName))
                return;

            // If we are the server calling this locally, apply directly
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // The server records the player with broadcast set to true, the same as it does
                // for a client's registration.
                PlayerRegistryService.RegisterAndPersistPlayer(playerId, playerName, true);
                return;
            }

            WardMeBruh.Log.Info($"[Network] Transmitting character registration to server: '{playerName}' (ID: {playerId})");
            ZPackage pkg = new ZPackage();
            pkg.Write(playerId);
            pkg.Write(playerName);

            // The registration goes to the server peer alone, since only RPC_RegisterPlayer there
            // records it.
            long targetPeer = ZRoutedRpc.instance.GetServerPeerID();
            ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, RpcRegisterPlayer, pkg);
        }

        private static void RPC_RegisterPlayer(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null)
                return;

            long playerId = pkg.ReadLong();
            string playerName = pkg.ReadString();

            // Invalid entries are dropped silently, and in that case the sender is not sent the
            // player list either.
            if (playerId != 0 && !string.IsNullOrEmpty(playerName))
            {
                WardMeBruh.Log.Info($"[Server] Authoritative registration for player '{playerName}' (ID: {playerId}) from peer {sender}");
                PlayerRegistryService.RegisterAndPersistPlayer(playerId, playerName, true);
                // After registering, the server sends the full list back to the newly registered
                // peer, so that peer learns every name already known.
                SendKnownPlayers(sender);
            }
        }

        #endregion
    }
}
