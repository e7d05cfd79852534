/*
 * Harmony patches that let ward features change building wear and keep the ward registries in step
 * with the game. The roof checks report true under a ward with weather roof or ash shield, and the
 * UpdateWear prefix resets a piece's immunities to its prefab values before applying the covering
 * ward's features. Destroying a ward piece unregisters it, first tearing down a main ward's
 * extensions, while s_destroyingWards stops re-entry for the same ward during that cascade. Other
 * patches unregister wards whose ZDO is destroyed, record player name and ID pairs from connection
 * RPCs, and save the player registry with the world.
 */
using HarmonyLib;
using UnityEngine;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Services;
using static WardMeBruh.WardMeBruh;

namespace WardMeBruh.Patches
{
    /// <summary>
    /// Harmony patch for structural protections (Roofs, Ash, Heat, Cold).
    /// </summary>
    [HarmonyPatch(typeof(WearNTear))]
    internal static class Patch_WearNTear
    {
        [HarmonyPatch(nameof(WearNTear.HaveRoof))]
        [HarmonyPostfix]
        private static void Postfix_HaveRoof(WearNTear __instance, ref bool __result)
        {
            // A roof found by vanilla is kept, so the ward can only turn false into true.
            if (__result) return;

            // Check custom 'Structural Protection' (Weather Roof) feature
            if (WardQueryService.HasFeatureEnabled(__instance.transform.position, WardZdoKeys.WeatherRoof))
            {
                __result = true;
            }
        }

        [HarmonyPatch(nameof(WearNTear.HaveAshRoof))]
        [HarmonyPostfix]
        private static void Postfix_HaveAshRoof(WearNTear __instance, ref bool __result)
        {
            // Same rule for ash: only a false result is upgraded.
            if (__result) return;

            // Check combined Ash Damage Protection (Ash Shield) feature
            if (WardQueryService.HasFeatureEnabled(__instance.transform.position, WardZdoKeys.AshShield))
            {
                __result = true;
            }
        }

        [HarmonyPatch(nameof(WearNTear.UpdateWear))]
        [HarmonyPrefix]
        private static void Prefix_UpdateWear(WearNTear __instance)
        {
            // With the mod disabled this returns before the reset, so the instance keeps whatever
            // immunity values it already has.
            if (ConfigRegistry.Enabled is not null && !ConfigRegistry.Enabled.Value) return;

            // Immunities start from the piece's own prefab values each time, so what a ward gave
            // lasts only while a ward still shields the piece.
            WearNTear own = __instance.m_nview != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(__instance.m_nview.GetPrefabName())?.GetComponent<WearNTear>() : null;
            if (own != null)
            {
                __instance.m_ashDamageImmune = own.m_ashDamageImmune;
                __instance.m_snowDamageImmune = own.m_snowDamageImmune;
            }

            ZDO coveringWardZdo = WardQueryService.GetCoveringWardZdo(__instance.transform.position);
            // A covering ward whose ZDO has s_enabled set to false (a missing key counts as true)
            // grants nothing, so the piece keeps only its prefab immunities.
            if (coveringWardZdo == null || !coveringWardZdo.GetBool(ZDOVars.s_enabled, true))
                return;

            // 1. Weather Roof - set private fields for inside_roof vanilla calc
            if (WardQueryService.HasFeatureEnabled(coveringWardZdo, WardZdoKeys.WeatherRoof))
            {
                // These private fields are written through the FieldRef accessors below before the
                // original UpdateWear runs, marking the piece as roofed and not rain-wet.
                _haveRoofRef(__instance) = true;
                _rainWetRef(__instance) = false;
            }

            // 2. Ash Shield
            if (WardQueryService.HasFeatureEnabled(coveringWardZdo, WardZdoKeys.AshShield))
            {
                // Ash Shield sets both the ash-roof flag and ash damage immunity.
                _haveAshRoofRef(__instance) = true;
                __instance.m_ashDamageImmune = true;
            }

            // 3. Lava Shield
            if (WardQueryService.HasFeatureEnabled(coveringWardZdo, WardZdoKeys.LavaShield))
            {
                // Lava Shield grants the same ash damage immunity without the ash-roof flag, so
                // either feature alone makes the piece immune.
                __instance.m_ashDamageImmune = true;
            }

            // 4. Snow Shield
            if (WardQueryService.HasFeatureEnabled(coveringWardZdo, WardZdoKeys.SnowShield))
            {
                // Only snow immunity is set; the roof flags are left as they are.
                __instance.m_snowDamageImmune = true;
            }
        }

        [HarmonyPatch(nameof(WearNTear.Destroy))]
        [HarmonyPrefix]
        private static void Prefix_Destroy(WearNTear __instance)
        {
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
                return;

            // Only pieces that also carry a PrivateArea are treated as wards; other pieces pass
            // through untouched.
            PrivateArea ward = __instance.GetComponent<PrivateArea>();
            if (ward != null)
            {
                ZDO zdo = __instance.m_nview.GetZDO();
                ZDOID wardId = zdo.m_uid;

                // HashSet.Add returns false when the ID is already present, so a nested Destroy
                // for a ward that is already being processed returns at once.
                if (!s_destroyingWards.Add(wardId))
                    return;

                try
                {
                    // A missing type key is read as Main, so untyped wards also cascade to their
                    // extensions.
                    if (zdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main) == (int)WardType.Main)
                    {
                        DestroyConnectedExtensionWards(wardId);
                    }

                    string name = zdo.GetString(WardZdoKeys.CustomName, ward.m_name);
                    Log.Debug($"[Ward Lifecycle] Unregistering Ward {wardId} ('{name}') on WearNTear.Destroy");

                    // This runs after the cascade, so the extensions are removed before their
                    // parent's entry.
                    WardRegistryManager.Instance.Unregister(wardId);

                    // A server pushes the whole registry to clients; a client sends an unregister
                    // for this single ward.
                    if (ZNet.instance != null && ZNet.instance.IsServer())
                    {
                        Networking.WardNetworkRouter.BroadcastRegistry();
                    }
                    else
                    {
                        Networking.WardNetworkRouter.SendUnregisterWard(wardId);
                    }
                }
                finally
                {
                    // Runs even if unregistering throws, so a failure does not leave the ward in
                    // the set and ignored on later destroys.
                    s_destroyingWards.Remove(wardId);
                }
            }
        }

        /// <summary>
        /// Gathers a main ward's extensions from two sources, the loaded PrivateArea instances and
        /// the registry entries, then removes the gathered pieces at the end; the Contains checks
        /// stop a piece found by both passes from being added twice.
        /// </summary>
        private static void DestroyConnectedExtensionWards(ZDOID mainWardId)
        {
            var toDestroy = new System.Collections.Generic.List<WearNTear>();

            if (PrivateArea.m_allAreas != null)
            {
                for (int i = 0; i < PrivateArea.m_allAreas.Count; i++)
                {
                    var area = PrivateArea.m_allAreas[i];
                    if (area == null || area.m_nview == null || !area.m_nview.IsValid())
                        continue;

                    ZDO zdo = area.m_nview.GetZDO();
                    WardType type = (WardType)zdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main);
                    ZDOID parentId = zdo.GetZDOID(WardZdoKeys.ParentWard);

                    // Matches only wards typed Extension whose ParentWard ZDOID equals the main
                    // ward's ID.
                    if (type == WardType.Extension && parentId == mainWardId)
                    {
                        WearNTear wnt = area.GetComponent<WearNTear>();
                        if (wnt != null && !toDestroy.Contains(wnt))
                        {
                            toDestroy.Add(wnt);
                        }
                    }
                }
            }

            // The registry pass also reaches extensions that have no instance in
            // PrivateArea.m_allAreas.
            if (WardRegistryManager.Instance != null)
            {
                var extensions = WardRegistryManager.Instance.GetExtensionsForParent(mainWardId);
                for (int i = 0; i < extensions.Count; i++)
                {
                    var ext = extensions[i];
                    if (ZDOMan.instance != null)
                    {
                        ZDO zdo = ZDOMan.instance.GetZDO(ext.Id);
                        if (zdo != null && zdo.IsValid())
                        {
                            ZNetView nview = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                            if (nview != null)
                            {
                                WearNTear wnt = nview.GetComponent<WearNTear>();
                                if (wnt != null)
                                {
                                    if (!toDestroy.Contains(wnt)) toDestroy.Add(wnt);
                                    // The continue also skips the registry Unregister below for
                                    // this entry.
                                    continue; // WearNTear.Remove handles drops and deletion
                                }
                            }
                            
                            // Instance not in memory, drop materials and delete ZDO directly
                            DropExtensionVanillaResources(zdo.GetPosition());
                            // Only the ZDO owner deletes it; a non-owner still drops the materials
                            // and unregisters the entry.
                            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
                        }
                    }

                    // Clean up from registry
                    WardRegistryManager.Instance.Unregister(ext.Id);
                }
            }

            // Removal starts only after both passes have finished gathering.
            for (int i = 0; i < toDestroy.Count; i++)
            {
                WearNTear wnt = toDestroy[i];
                if (wnt != null && wnt.gameObject != null)
                {
                    wnt.Remove(false);
                }
            }
        }

        /// <summary>
        /// Drops the recipe cost of the vanilla "guard_stone" prefab, since an unloaded extension
        /// has no instance to do it.
        /// </summary>
        private static void DropExtensionVanillaResources(Vector3 position)
        {
            // If the prefab or its piece data cannot be found, nothing is dropped.
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("guard_stone")
                : null;
            if (prefab == null)
            {
                return;
            }

            var piece = prefab.GetComponent<Piece>();
            if (piece == null || piece.m_resources == null)
            {
                return;
            }

            for (int i = 0; i < piece.m_resources.Length; i++)
            {
                var requirement = piece.m_resources[i];
                // Requirements without an item, or with an amount of zero or less, are skipped.
                if (requirement?.m_resItem == null || requirement.m_amount <= 0)
                {
                    continue;
                }

                // Each stack lands 0.5 above the ward position plus a random offset of up to 0.25
                // in any direction; for a ward at (10, 0, 5), drops fall within 0.25 of (10, 0.5,
                // 5).
                var dropPos = position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.25f;
                ItemDrop.DropItem(requirement.m_resItem.m_itemData, requirement.m_amount, dropPos, Quaternion.identity);
            }
        }

        /// <summary>
        /// Accessors for the WearNTear private fields that Prefix_UpdateWear writes.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<WearNTear, bool> _haveRoofRef =
            HarmonyLib.AccessTools.FieldRefAccess<WearNTear, bool>("m_haveRoof");
        private static readonly HarmonyLib.AccessTools.FieldRef<WearNTear, bool> _haveAshRoofRef =
            HarmonyLib.AccessTools.FieldRefAccess<WearNTear, bool>("m_haveAshRoof");
        private static readonly HarmonyLib.AccessTools.FieldRef<WearNTear, bool> _rainWetRef =
            HarmonyLib.AccessTools.FieldRefAccess<WearNTear, bool>("m_rainWet");

        /// <summary>
        /// IDs of wards whose destroy handling is in progress; Prefix_Destroy adds and removes the
        /// entries.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<ZDOID> s_destroyingWards = new System.Collections.Generic.HashSet<ZDOID>();
    }

    /// <summary>
    /// Harmony patch to robustly unregister wards from global registries
    /// when their ZDOs are deleted or unloaded directly by the game engine (e.g. chopping down preinstalled wards).
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan))]
    internal static class Patch_ZDOMan
    {
        [HarmonyPatch(nameof(ZDOMan.HandleDestroyedZDO))]
        [HarmonyPrefix]
        private static void HandleDestroyedZDOPrefix(ZDOID uid)
        {
            // Only IDs known to the ward registry are handled; other destroyed ZDOs pass through.
            if (WardRegistryManager.Instance.GetKnownWard(uid) != null)
            {
                Log.Debug($"[Ward Lifecycle] Unregistering Ward {uid} on ZDOMan.HandleDestroyedZDO");
                WardRegistryManager.Instance.Unregister(uid);

                // If server, broadcast to all clients
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    // Only the server broadcasts; a client just updates its own registry here.
                    Networking.WardNetworkRouter.BroadcastRegistry();
                }
            }
        }
    }

    /// <summary>
    /// Harmony patch to capture and cache character name -> player ID mappings synchronously
    /// during the official vanilla RPC_CharacterID handling on the server.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "RPC_CharacterID")]
    internal static class Patch_ZNetCharacterID
    {
        /// <summary>
        /// Runs after the vanilla handler; a None character ID has no ZDO to read.
        /// </summary>
        private static void Postfix(ZNet __instance, ZRpc rpc, ZDOID characterID)
        {
            if (characterID.IsNone()) return;

            // ZNet.GetPeer is safe on all platforms and avoids Mono JIT verification errors
            ZNetPeer peer = __instance.GetPeer(rpc);
            if (peer != null && !string.IsNullOrEmpty(peer.m_playerName) && ZDOMan.instance != null)
            {
                ZDO charZdo = ZDOMan.instance.GetZDO(characterID);
                if (charZdo != null)
                {
                    // The player ID comes from the character ZDO, and 0 means the key is absent,
                    // so nothing is recorded.
                    long playerId = charZdo.GetLong(ZDOVars.s_playerID, 0L);
                    if (playerId != 0L)
                    {
                        Services.PlayerRegistryService.RegisterAndPersistPlayer(playerId, peer.m_playerName, true);
                        // Sends the known player list to the peer that sent the RPC.
                        Networking.WardNetworkRouter.SendKnownPlayers(peer.m_uid);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Harmony patch to capture and cache character name -> player ID mappings synchronously
    /// during the official vanilla RPC_PlayerID handling on the server.
    /// Directly reads the player ID from the vanilla game packet.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "RPC_PlayerID")]
    internal static class Patch_ZNetPlayerID
    {
        private static void Postfix(ZNet __instance, ZRpc rpc, long playerID)
        {
            // Only the server records handshake IDs, and an ID of 0 is ignored.
            if (__instance == null || !__instance.IsServer()) return;
            if (playerID == 0L) return;

            // ZNet.GetPeer is safe on all platforms and avoids Mono JIT verification errors
            ZNetPeer peer = __instance.GetPeer(rpc);
            if (peer != null && !string.IsNullOrEmpty(peer.m_playerName))
            {
                Log.Info($"[Server] Recorded character from connection handshake: '{peer.m_playerName}' (ID: {playerID})");
                Services.PlayerRegistryService.RegisterAndPersistPlayer(playerID, peer.m_playerName, true);
                Networking.WardNetworkRouter.SendKnownPlayers(peer.m_uid);
            }
        }
    }

    /// <summary>
    /// Harmony patch to persist the global player registry immediately when the server saves the world.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "SaveWorld")]
    internal static class Patch_ZNetSaveWorld
    {
        private static void Postfix()
        {
            // Runs after every SaveWorld call, so the player registry is saved together with the
            // world.
            Services.PlayerRegistryService.SaveWorld();
        }
    }
}
