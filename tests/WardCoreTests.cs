/*
 * Tests the ward stone in a world this process hosts (WardCoreTests) and in one it joins as a
 * client (ClientWardCoreTests). Covered are placement with the extension or sub-ward choice,
 * building access by role, radius checks, power switching, hover text, opening the hub, destroying
 * a main ward with its extensions, the registry sync and setter RPCs, and the public query API.
 * Tests act through WorldTest helpers and through remote peers that invoke the plugin's routed
 * RPCs. They then read results back from the ward's ZDO, the WardRegistryManager, the HUD and the
 * message log. Me is the local player's id and 3003 a peer's.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using WardMeBruh.API;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Networking;
using WardMeBruh.Services;
using WardMeBruh.UI;
using Xunit;

namespace WardMeBruh.Tests
{
    /// <summary>The ward stone's own jobs, in a world this process hosts.</summary>
    public class WardCoreTests : WorldTest
    {
        /// <summary>
        /// Me is the player id the world is started with. Other is a second id that holds no rank
        /// in any ward.
        /// </summary>
        private const long Me = 1001, Other = 2002;

        /// <summary>
        /// The message log keeps every message of the test in order, so counts add up across steps.
        /// </summary>
        internal static List<string> Messages => MessageHud.instance.m_messageLog.Select(m => m.Value).ToList();
        private static Button[] ModalButtons => WardPlacementChoiceModal.Instance.GetComponentsInChildren<Button>();
        /// <summary>
        /// Sums the stacks of dropped items with that shared name lying within 2 m of the point
        /// horizontally. This is how the tests see a removed ward's cost come back.
        /// </summary>
        private static int Drops(string item, Vector3 near) => UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => d.m_itemData.m_shared.m_name == item && Utils.DistanceXZ(d.transform.position, near) < 2f).Sum(d => d.m_itemData.m_stack);

        private static void Grant(PrivateArea ward, WardRole role, string permission)
        {
            // Adds the permission to the role definition whose Id equals the role's int value,
            // then saves the edited list back for the ward's ZDO.
            var roles = WardRoleManager.GetRoleDefinitions(Zdo(ward));
            roles.First(r => r.Id == (int)role).AddPermission(permission);
            WardRoleManager.SaveRoleDefinitions(Zdo(ward), roles);
        }

        // ---- Place a ward ----

        [Fact]
        public void PlacingAWardRegistersItAndSizesItsMarker()
        {
            // The default radius is 15. The point at x 17 is 14 m from the centre at x 3 and lies
            // inside. The point at x 19 is 16 m away and lies outside.
            var ward = PlaceWard(new Vector3(3, 0, 0));
            Assert.NotNull(WardRegistryManager.Instance.GetKnownWard(Zdo(ward).m_uid));
            Assert.Equal(15f, ward.m_areaMarker.m_radius);
            Assert.True(WardMeBruhAPI.IsInsideWard(new Vector3(17, 0, 0)));
            Assert.False(WardMeBruhAPI.IsInsideWard(new Vector3(19, 0, 0)));
        }

        [Fact]
        public void AWardPlacedInsideOneTheOwnerHoldsAsksExtendOrSubWard()
        {
            var main = PlaceWard(new Vector3(3, 0, 0));
            // The second ward is 6 m from the first, inside a dome the local player owns, so the
            // choice modal opens. Button 0 picks Extension.
            var ext = PlaceWard(new Vector3(-3, 0, 0));
            Assert.True(WardPlacementChoiceModal.Instance.IsOpen);
            ModalButtons[0].onClick.Invoke();
            Assert.False(WardPlacementChoiceModal.Instance.IsOpen);
            Assert.Equal((int)WardType.Extension, Zdo(ext).GetInt(WardZdoKeys.WardType));
            Assert.Equal(Zdo(main).m_uid, Zdo(ext).GetZDOID(WardZdoKeys.ParentWard));
            Assert.Equal(15f, ext.m_areaMarker.m_radius);
            // The point at x -28 is 25 m from the extension and 31 m from the main ward. The
            // extension covers only its own 15 m, so the point is outside.
            Assert.False(WardMeBruhAPI.IsInsideWard(new Vector3(-28, 0, 0)));

            // A sub-ward placed inside the main dome is linked to the main ward.
            var sub = PlaceChild(new Vector3(3, 0, 3), extension: false);
            Assert.Equal((int)WardType.SubWard, Zdo(sub).GetInt(WardZdoKeys.WardType));
            Assert.Equal(Zdo(main).m_uid, Zdo(sub).GetZDOID(WardZdoKeys.ParentWard));

            // A base elsewhere: a sub-ward, then an extension, then a sub-ward in the extension
            // only. The last one loses its link and the first grows over its centre; its Defenses
            // tab links it to the base again, not to the other sub-ward.
            var far = PlaceWard(new Vector3(100, 0, 0));
            var first = PlaceChild(new Vector3(110, 0, 0), extension: false);
            PlaceChild(new Vector3(100, 0, 12), extension: true);
            var unlinked = PlaceChild(new Vector3(110, 0, 14), extension: false);
            Assert.Equal(Zdo(far).m_uid, Zdo(unlinked).GetZDOID(WardZdoKeys.ParentWard));
            // Clearing ParentWard by hand unlinks the last sub-ward. The first sub-ward, at radius
            // 15, then covers its centre 14 m away. Even so, opening the Defenses tab must link it
            // back to the far base.
            Zdo(unlinked).Set(WardZdoKeys.ParentWard, ZDOID.None);
            WardNetworkRouter.SendWardFloat(Zdo(first).m_uid, WardZdoKeys.Radius, 15f);
            Player.transform.position = new Vector3(110, 0, 15);
            OpenTab("Defenses");
            Assert.Equal(Zdo(far).m_uid, Zdo(unlinked).GetZDOID(WardZdoKeys.ParentWard));
        }

        [Fact]
        public void ThePlacementModalAnswersAGamepad()
        {
            WithGamepad(() =>
            {
                // Gamepad button 0 picks Extension, while buttons 3 and 1 both give a sub-ward.
                // Each pair sits 40 m further along z, past two 15 m radii, so earlier wards never
                // cover a new pair.
                var answers = new[] { (KeyCode.JoystickButton0, WardType.Extension), (KeyCode.JoystickButton3, WardType.SubWard), (KeyCode.JoystickButton1, WardType.SubWard) };
                for (int i = 0; i < answers.Length; i++)
                {
                    PlaceWard(new Vector3(3, 0, 40 * i));
                    var child = PlaceWard(new Vector3(-3, 0, 40 * i));
                    Press(answers[i].Item1);
                    Assert.False(WardPlacementChoiceModal.Instance.IsOpen);
                    Assert.Equal((int)answers[i].Item2, Zdo(child).GetInt(WardZdoKeys.WardType));
                }
            });
        }

        [Fact]
        public void WithOnePermissionTheChildIsSetUpAtOnceWithNoneOrInASubWardItIsRefused()
        {
            var main = PlaceWard(new Vector3(3, 0, 0));
            // With the local player left as Manager, the child becomes a sub-ward at once with no
            // modal. A further ward placed inside that sub-ward is refused and comes back null.
            GiveAway(main, WardRole.Manager);
            var sub = PlaceWard(new Vector3(-3, 0, 0));
            Assert.False(WardPlacementChoiceModal.Instance.IsOpen);
            Assert.Equal((int)WardType.SubWard, Zdo(sub).GetInt(WardZdoKeys.WardType));
            Assert.Null(PlaceWard(new Vector3(-4, 0, 1)));

            SetRole(main, Me, WardRole.Resident);
            // As a Resident without core.extend_ward the ward is refused, and this adds the second
            // $msg_privatezone. Once the permission is granted, the same spot becomes an extension
            // at once.
            Assert.Null(PlaceWard(new Vector3(12, 0, 0)));
            Assert.Equal(2, Messages.Count(m => m == "$msg_privatezone"));
            Grant(main, WardRole.Resident, "core.extend_ward");
            var ext = PlaceWard(new Vector3(12, 0, 0));
            Assert.False(WardPlacementChoiceModal.Instance.IsOpen);
            Assert.Equal((int)WardType.Extension, Zdo(ext).GetInt(WardZdoKeys.WardType));
        }

        [Fact]
        public void SetupDropsAndDestroysAWardItsPlacerMayNotNestThere()
        {
            // What PlacePiece does once the placement check passed: the piece, its creator, Setup.
            var main = PlaceWard(new Vector3(3, 0, 0));
            GiveAway(main, WardRole.Resident);
            var spot = new Vector3(-3, 0, 0);
            // Instantiates the prefab directly and calls Setup, the same way placement does. No
            // placement check runs on this path.
            var ward = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("guard_stone"), spot, Quaternion.identity).GetComponent<PrivateArea>();
            ward.GetComponent<Piece>().SetCreator(Me);
            ward.Setup("Tester");
            StandInEngine.RunFrame();
            // For a destroyed object Unity's == null is true, so this proves that Setup destroyed
            // the ward within the frame and dropped its cost at the spot.
            Assert.True(ward == null);
            Assert.Equal(5, Drops("$item_wood", spot));
            Assert.Contains(Loc("$wmb_msg_subward_placement_denied"), Messages);
        }

        // ---- Access ----

        [Fact]
        public void BuildingInAnotherPlayersWardNeedsCoreBuilding()
        {
            var peer = StandInNetwork.ConnectClient(77, "Peer", 3003, new Vector3(0, 0, 10));
            var ward = PlaceWard(new Vector3(3, 0, 0));
            GiveAway(ward, WardRole.Guest);
            Assert.Null(Place<Door>("wood_door", new Vector3(5, 0, 0)));
            Assert.Contains("$msg_privatezone", Messages);
            // The peer standing nearby receives a FlashShield RPC aimed at the ward that refused
            // the build.
            Assert.Contains(peer.ReceivedOf("FlashShield"), p => p.TargetZDO == Zdo(ward).m_uid);
            // At x 40 the door is outside the 15 m dome, so building there is allowed.
            Assert.NotNull(Place<Door>("wood_door", new Vector3(40, 0, 0)));

            // A manager on another machine switches the ward off: it protects nothing then.
            SetRole(ward, 3003, WardRole.Manager);
            // A Manager peer sends ToggleEnabled with its own id. The second toggle switches the
            // ward back on before the next check.
            peer.InvokeRoutedRPC(ZNet.GetUID(), Zdo(ward).m_uid, "ToggleEnabled", 3003L);
            Assert.False(ward.IsEnabled());
            Assert.NotNull(Place<Door>("wood_door", new Vector3(6, 0, 0)));
            peer.InvokeRoutedRPC(ZNet.GetUID(), Zdo(ward).m_uid, "ToggleEnabled", 3003L);

            SetRole(ward, Me, WardRole.Resident);
            Assert.NotNull(Place<Door>("wood_door", new Vector3(5, 0, 0)));
        }

        [Fact]
        public void InsideMeansWithinTheRadiusTheWardsZdoHolds()
        {
            var ward = PlaceWard(new Vector3(3, 0, 0));
            // The height does not count: (3, 50, 14) is 14 m from the centre horizontally and
            // inside. At 16 m the point is outside, and a 2 m margin brings it back inside.
            Assert.True(ward.IsInside(new Vector3(3, 50, 14), 0f));
            Assert.False(ward.IsInside(new Vector3(3, 0, 16), 0f));
            Assert.True(ward.IsInside(new Vector3(3, 0, 16), 2f));
            // The radius is read from the ZDO, so once it is set to 10 a point 14 m away falls
            // outside.
            WardNetworkRouter.SendWardFloat(Zdo(ward).m_uid, WardZdoKeys.Radius, 10f);
            Assert.False(ward.IsInside(new Vector3(3, 0, 14), 0f));
        }

        [Fact]
        public void FarmingWithACultivatorNeedsCanFarmOrCanHarvestInsteadOfBuilding()
        {
            Unlocked(() =>
            {
                var ward = PlaceWard(new Vector3(3, 0, 0));
                GiveAway(ward, WardRole.Guest);
                Grant(ward, WardRole.Guest, "core.harvest");
                // The Guest holds core.harvest only, so with no tool it still cannot build.
                Assert.Null(Place<Door>("wood_door", new Vector3(5, 0, 0)));

                // An item with only the cultivator's shared name is enough. Once it is equipped
                // and a frame has run, the harvest permission lets the piece be placed.
                var cultivator = new ItemDrop.ItemData();
                cultivator.m_shared.m_name = "$item_cultivator";
                Player.EquipItem(cultivator);
                StandInEngine.RunFrame();
                Assert.NotNull(Place<Door>("wood_door", new Vector3(5, 0, 0)));
            });
        }

        [Fact]
        public void ASubWardIsOnOnlyWhileItsParentIsOn()
        {
            var main = PlaceWard(new Vector3(3, 0, 0));
            var sub = PlaceChild(new Vector3(-3, 0, 0), extension: false);
            // Switching the main ward off leaves the sub-ward's own enabled flag true, yet the
            // sub-ward reports that it is off.
            WardNetworkRouter.SendWardBool(Zdo(main).m_uid, ZDOVars.s_enabled, false);
            Assert.True(Zdo(sub).GetBool(ZDOVars.s_enabled));
            Assert.False(sub.IsEnabled());
            WardNetworkRouter.SendWardBool(Zdo(main).m_uid, ZDOVars.s_enabled, true);
            Assert.True(sub.IsEnabled());
        }

        // ---- Power ----

        [Fact]
        public void UseWithAModifierSwitchesTheWardsPower()
        {
            var ward = PlaceWard(new Vector3(3, 0, 0));
            // Use with Shift switches the ward off and with Control switches it on again. Neither
            // opens the hub.
            Use(KeyCode.LeftShift);
            Assert.False(Zdo(ward).GetBool(ZDOVars.s_enabled));
            Use(KeyCode.LeftControl);
            Assert.True(Zdo(ward).GetBool(ZDOVars.s_enabled));
            Assert.False(WardMainWindow.Instance.IsOpen);
        }

        [Fact]
        public void ThePowerHandlerChecksTheSenderNeedsAManagerAndCarriesTheStateToChildren()
        {
            var main = PlaceWard(new Vector3(3, 0, 0));
            var sub = PlaceChild(new Vector3(-4, 0, 0), extension: false);
            var peer = StandInNetwork.ConnectClient(77, "Peer", 3003, new Vector3(0, 0, 10));
            StandInEngine.RunFrame();
            void Toggle(long playerID) => peer.InvokeRoutedRPC(ZNet.GetUID(), Zdo(main).m_uid, "ToggleEnabled", playerID);

            // The peer claims the owner's id. The ward stays on, so the id must match the sending
            // peer.
            Toggle(Me);
            Assert.True(main.IsEnabled());
            SetRole(main, 3003, WardRole.Resident);
            Toggle(3003);
            Assert.True(main.IsEnabled());
            SetRole(main, 3003, WardRole.Manager);
            // A Manager's toggle switches the ward off and also writes off into the sub-ward's
            // ZDO.
            Toggle(3003);
            Assert.False(main.IsEnabled());
            Assert.False(Zdo(sub).GetBool(ZDOVars.s_enabled));

            // Once the local player is only a Resident, a Shift use changes nothing and shows
            // $piece_noaccess.
            GiveAway(main, WardRole.Resident);
            Use(KeyCode.LeftShift);
            Assert.False(main.IsEnabled());
            Assert.Contains("$piece_noaccess", Messages);
        }

        // ---- Hover text ----

        [Fact]
        public void HoveringAWardShowsItsNameStateOwnerRoleAndKeys()
        {
            PlaceWard(new Vector3(3, 0, 0));
            StandInEngine.RunFrame();
            // The owner sees the name, the active state, the owner, a gold Owner clearance, and
            // both key lines.
            Assert.Equal("$piece_guardstone ( $piece_guardstone_active )\n$piece_guardstone_owner: Tester\nClearance: <color=#FABF24><b>[Owner]</b></color>"
                + "\n[<color=yellow><b>E</b></color>] Open Ward Hub\n[<color=yellow><b>LeftShift + E</b></color>] $piece_guardstone_deactivate", Hud.instance.m_hoverName.text);
        }

        [Fact]
        public void AnExtensionShowsItsBasesNameAndAGuestSeesNoKeys()
        {
            var main = PlaceWard(new Vector3(9, 0, 0));
            WardNetworkRouter.SendRenameWard(Zdo(main).m_uid, "Home");
            PlaceChild(new Vector3(2, 0, 0), extension: true);
            GiveAway(main, WardRole.Guest);
            StandInEngine.RunFrame();
            // The extension shows its base's name "Home" with the localized extension label. A
            // Guest gets the muted colour for the clearance and no key lines.
            Assert.Equal("Home " + Loc("$wmb_base_extension") + " ( $piece_guardstone_active )\n$piece_guardstone_owner: Other"
                + "\nClearance: <color=#" + ColorUtility.ToHtmlStringRGB(WardColorPalette.TextMuted) + "><b>[Guest]</b></color>", Hud.instance.m_hoverName.text);
        }

        // ---- Open the hub ----

        [Fact]
        public void UseOnAWardOpensTheHubForAViewerOnly()
        {
            var ward = PlaceWard(new Vector3(3, 0, 0));
            Use();
            Assert.True(WardMainWindow.Instance.IsOpen);
            Assert.Equal(Zdo(ward).m_uid, WardMainWindow.Instance.ActiveWardId);
            Press(KeyCode.Escape);
            Assert.False(WardMainWindow.Instance.IsOpen);

            GiveAway(ward, WardRole.Guest);
            Use();
            // A Guest cannot open the hub and gets $piece_noaccess instead.
            Assert.False(WardMainWindow.Instance.IsOpen);
            Assert.Contains("$piece_noaccess", Messages);
        }

        [Fact]
        public void AnotherHubKeyOpensTheHubOnlyWhileLookingAtAWard()
        {
            // Setting is WorldTest's lookup of an entry by section, key and default. The finally
            // block puts the keybind back to E for the other tests.
            var key = Setting("Local Config", "Open Ward Hub Keybind", new BepInEx.Configuration.KeyboardShortcut(KeyCode.E));
            key.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.G);
            try
            {
                var ward = PlaceWard(new Vector3(3, 0, 0));
                Use();
                Assert.False(WardMainWindow.Instance.IsOpen);
                // With the hub moved to G, a plain use switches the ward off and does not open the
                // hub.
                Assert.False(ward.IsEnabled());
                Press(KeyCode.G);
                Assert.True(WardMainWindow.Instance.IsOpen);
                Press(KeyCode.Escape);
                // At 30 m from the ward nothing is in view, so G opens nothing.
                Player.transform.position = new Vector3(30, 0, 0);
                Press(KeyCode.G);
                Assert.False(WardMainWindow.Instance.IsOpen);
            }
            finally { key.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.E); }
        }

        // ---- Destroy ----

        [Fact]
        public void DestroyingAMainWardTakesItsExtensionsWithIt()
        {
            var main = PlaceWard(new Vector3(3, 0, 0));
            var ext = PlaceChild(new Vector3(-3, 0, 0), extension: true);
            ZDOID mainId = Zdo(main).m_uid, extId = Zdo(ext).m_uid;
            // 1000 blunt damage breaks the main ward. After a frame both ZDOs are gone, both are
            // out of the registry, and the extension's cost lies at its spot.
            main.GetComponent<WearNTear>().Damage(new HitData { m_damage = { m_blunt = 1000f } });
            StandInEngine.RunFrame();
            Assert.Null(ZDOMan.instance.GetZDO(mainId));
            Assert.Null(ZDOMan.instance.GetZDO(extId));
            Assert.Null(WardRegistryManager.Instance.GetKnownWard(mainId));
            Assert.Empty(WardRegistryManager.Instance.GetExtensionsForParent(mainId));
            Assert.Equal(5, Drops("$item_wood", new Vector3(-3, 0, 0)));

            // The hammer's removal goes through the same destroy.
            main = PlaceWard(new Vector3(3, 0, 40));
            ext = PlaceChild(new Vector3(-3, 0, 40), extension: true);
            (mainId, extId) = (Zdo(main).m_uid, Zdo(ext).m_uid);
            // The hammer's Remove must also take the extension's ZDO and both registry entries.
            main.GetComponent<WearNTear>().Remove();
            StandInEngine.RunFrame();
            Assert.Null(ZDOMan.instance.GetZDO(extId));
            Assert.Null(WardRegistryManager.Instance.GetKnownWard(mainId));
            Assert.Null(WardRegistryManager.Instance.GetKnownWard(extId));
        }

        [Fact]
        public void AnUnloadedExtensionGoesWithItsMainWardAndAPeersDestroyUnregisters()
        {
            Unlocked(() =>
            {
                var main = PlaceWard(new Vector3(0, 0, 0));
                // Radius 100 lets the extension stand 95 m away. Moving the player to x -130 puts
                // it 225 m off, and two frames unload its instance.
                WardNetworkRouter.SendWardFloat(Zdo(main).m_uid, WardZdoKeys.Radius, 100f);
                var ext = PlaceChild(new Vector3(95, 0, 0), extension: true);
                ZDOID mainId = Zdo(main).m_uid, extId = Zdo(ext).m_uid;
                Player.transform.position = new Vector3(-130, 0, 0);
                StandInEngine.RunFrame();
                StandInEngine.RunFrame();
                Assert.True(ext == null);
                // The extension has no instance left, yet destroying the main ward must still
                // delete its ZDO, unregister it and drop its cost at x 95.
                main.GetComponent<WearNTear>().Destroy();
                Assert.Null(ZDOMan.instance.GetZDO(extId));
                Assert.Null(WardRegistryManager.Instance.GetKnownWard(extId));
                Assert.Equal(5, Drops("$item_wood", new Vector3(95, 0, 0)));

                var other = PlaceWard(new Vector3(-130, 0, 5));
                // A destroy reported for the ZDO, as from a peer, must remove that ward from the
                // registry so its point is no longer covered.
                ZDOMan.instance.HandleDestroyedZDO(Zdo(other).m_uid);
                StandInEngine.RunFrame();
                Assert.False(WardMeBruhAPI.IsInsideWard(new Vector3(-130, 0, 5)));
            });
        }

        // ---- Registry sync ----

        [Fact]
        public void AClientsSyncRequestIsAnsweredWithTheRegistryAndThePlayers()
        {
            var ward = PlaceWard(new Vector3(3, 0, 0));
            var peer = StandInNetwork.ConnectClient(77, "Peer", 3003, new Vector3(0, 0, 10));
            peer.Received.Clear();
            peer.InvokeRoutedRPC(ZNet.GetUID(), "WMB_RequestSync");
            var registry = peer.ReceivedOf("WMB_SyncRegistry").Single().Parameters.ReadPackage();
            // The registry package starts with the ward count, here 1, followed by the ward's id.
            Assert.Equal(1, registry.ReadInt());
            Assert.Equal(Zdo(ward).m_uid, registry.ReadZDOID());
            var names = SyncedPlayers(peer.ReceivedOf("WMB_SyncAllPlayers").Single());
            Assert.Contains((Me, "Tester"), names);
            Assert.Contains((3003L, "Peer"), names);

            // A registry from a client is not taken, not even by the server.
            var empty = new ZPackage();
            empty.Write(0);
            empty.Write(0);
            peer.InvokeRoutedRPC(0L, "WMB_SyncRegistry", empty);
            Assert.NotNull(WardRegistryManager.Instance.GetKnownWard(Zdo(ward).m_uid));
        }
        /// <summary>
        /// Serializes the values in order, the way routed RPC parameters are written, for the
        /// handlers to read back.
        /// </summary>
        private static ZPackage Pkg(params object[] values)
        {
            var pkg = new ZPackage();
            ZRpc.Serialize(values, ref pkg);
            return pkg;
        }

        private static List<ZDOID> Synced(StandInNetwork.RemotePeer peer)
        {
            // Reads the latest registry broadcast: a count, then that many KnownWard entries,
            // whose ids are collected.
            var pkg = peer.ReceivedOf("WMB_SyncRegistry").Last().Parameters.ReadPackage();
            return Enumerable.Range(0, pkg.ReadInt()).Select(_ => KnownWard.Unpack(pkg).Id).ToList();
        }

        [Fact]
        public void APeersRegisterAndUnregisterChangeTheServersRegistryAndAreBroadcast()
        {
            var peer = StandInNetwork.ConnectClient(77, "Peer", 3003, new Vector3(0, 0, 10));
            var spot = new Vector3(60, 0, 60);
            // A ZDO created under the peer's id (77) with creator 3003 acts as a ward the peer
            // built. Registering it makes its spot covered and puts it in the broadcast.
            var zdo = ZDOMan.instance.CreateNewZDO(new ZDOID(77, 5), spot, "guard_stone".GetStableHashCode());
            zdo.Set(ZDOVars.s_creator, 3003L);
            peer.InvokeRoutedRPC(ZNet.GetUID(), "WMB_RegisterWard", Pkg(zdo.m_uid));
            Assert.True(WardMeBruhAPI.IsInsideWard(spot));
            Assert.Contains(zdo.m_uid, Synced(peer));

            var stranger = StandInNetwork.ConnectClient(78, "Stranger", 4004, new Vector3(0, 0, 12));
            // A peer that did not create the ward cannot unregister it. Only the creator's peer
            // can.
            stranger.InvokeRoutedRPC(ZNet.GetUID(), "WMB_UnregisterWard", Pkg(zdo.m_uid));
            Assert.True(WardMeBruhAPI.IsInsideWard(spot));

            peer.InvokeRoutedRPC(ZNet.GetUID(), "WMB_UnregisterWard", Pkg(zdo.m_uid));
            Assert.False(WardMeBruhAPI.IsInsideWard(spot));
            Assert.DoesNotContain(zdo.m_uid, Synced(peer));
        }

        [Fact]
        public void APeersSettersWriteTheTargetsZdo()
        {
            var ward = PlaceWard(new Vector3(3, 0, 0));
            var door = Place<Door>("wood_door", new Vector3(5, 0, 0));
            var chest = Place<Container>("piece_chest_wood", new Vector3(5, 0, 2));
            var portal = Place<TeleportWorld>("portal_wood", new Vector3(5, 0, -2));
            var peer = StandInNetwork.ConnectClient(77, "Peer", 3003, new Vector3(0, 0, 10));
            ZDOID id = Zdo(ward).m_uid;
            void Send(string method, params object[] values) => peer.InvokeRoutedRPC(ZNet.GetUID(), method, Pkg(values));

            // A peer with no rank in the ward changes nothing in it.
            float radius = Zdo(ward).GetFloat(WardZdoKeys.Radius);
            Send("WMB_SetEntityName", id, WardZdoKeys.CustomName, "Home");
            Send("WMB_SetEntityName", Zdo(door).m_uid, WardZdoKeys.DoorName, "Gate");
            Send("WMB_SetWardBool", id, WardZdoKeys.WeatherRoof, true);
            Send("WMB_SetWardFloat", id, WardZdoKeys.Radius, 10f);
            Send("WMB_SetFeatureRole", id, WardZdoKeys.FoodFreezeMinRole, 3);
            Send("WMB_SetDoorRole", Zdo(door).m_uid, 2);
            Send("WMB_SetContainerRole", Zdo(chest).m_uid, 3);
            Send("WMB_SetPortalRole", Zdo(portal).m_uid, 1);
            // The unchanged default name shows that the peer's rename was ignored.
            Assert.Equal("Ward Stone", WardMeBruhAPI.GetWardName(new Vector3(4, 0, 0)));
            Assert.Equal("", Zdo(door).GetString(WardZdoKeys.DoorName));
            Assert.False(Zdo(ward).GetBool(WardZdoKeys.WeatherRoof));
            Assert.Equal(radius, Zdo(ward).GetFloat(WardZdoKeys.Radius));
            Assert.Equal(0, Zdo(ward).GetInt(WardZdoKeys.FoodFreezeMinRole));
            Assert.Equal(0, Zdo(door).GetInt(WardZdoKeys.DoorMinRole));
            Assert.Equal(0, Zdo(chest).GetInt(WardZdoKeys.ContainerMinRole));
            Assert.Equal(0, Zdo(portal).GetInt(WardZdoKeys.PortalMinRole));

            // A Resident the owner granted the setting's permission may change it.
            SetRole(ward, 3003, WardRole.Resident);
            // Holding defenses.dome_size lets a Resident set the radius, here to 12.
            Grant(ward, WardRole.Resident, "defenses.dome_size");
            Send("WMB_SetWardFloat", id, WardZdoKeys.Radius, 12f);
            Assert.Equal(12f, Zdo(ward).GetFloat(WardZdoKeys.Radius));

            SetRole(ward, 3003, WardRole.Manager);
            Send("WMB_SetEntityName", id, WardZdoKeys.CustomName, "Home");
            Assert.Equal("Home", WardMeBruhAPI.GetWardName(new Vector3(4, 0, 0)));
            Assert.Equal("Home", WardRegistryManager.Instance.GetKnownWard(id).Name);
            Send("WMB_SetWardBool", id, WardZdoKeys.WeatherRoof, true);
            Assert.True(Zdo(ward).GetBool(WardZdoKeys.WeatherRoof));
            // Clearing Received means Synced reads the broadcast caused by this radius change. The
            // change also updates the registry entry.
            peer.Received.Clear();
            Send("WMB_SetWardFloat", id, WardZdoKeys.Radius, 10f);
            Assert.Equal(10f, Zdo(ward).GetFloat(WardZdoKeys.Radius));
            Assert.Equal(10f, WardRegistryManager.Instance.GetKnownWard(id).Radius);
            Assert.Contains(id, Synced(peer));
            Send("WMB_SetDoorRole", Zdo(door).m_uid, 2);
            Send("WMB_SetContainerRole", Zdo(chest).m_uid, 3);
            Send("WMB_SetPortalRole", Zdo(portal).m_uid, 1);
            Assert.Equal(2, Zdo(door).GetInt(WardZdoKeys.DoorMinRole));
            Assert.Equal(3, Zdo(chest).GetInt(WardZdoKeys.ContainerMinRole));
            Assert.Equal(1, Zdo(portal).GetInt(WardZdoKeys.PortalMinRole));
            Send("WMB_SetEntityName", Zdo(door).m_uid, WardZdoKeys.DoorName, "Gate");
            Send("WMB_SetFeatureRole", id, WardZdoKeys.FoodFreezeMinRole, 3);
            Assert.Equal("Gate", Zdo(door).GetString(WardZdoKeys.DoorName));
            Assert.Equal(3, Zdo(ward).GetInt(WardZdoKeys.FoodFreezeMinRole));
        }

        // ---- Public API ----

        [Fact]
        public void ApiQueriesAnswerForAPlacedWardAndOutsideEveryWard()
        {
            var ward = PlaceWard(new Vector3(3, 0, 0));
            var at = new Vector3(6, 0, 0);
            Assert.True(WardMeBruhAPI.IsInsideWard(at));
            Assert.Equal(15f, WardMeBruhAPI.GetWardRadius(at));
            Assert.Equal("Ward Stone", WardMeBruhAPI.GetWardName(at));
            Assert.Same(ward, WardMeBruhAPI.GetCoveringWard(at));
            Assert.Equal(WardRole.Owner, WardMeBruhAPI.GetPlayerRole(at));
            Assert.Equal("Owner", Loc(WardMeBruhAPI.GetPlayerRoleName(at)));
            Assert.True(WardMeBruhAPI.HasFeatureAccess(at, "core.building"));
            // Given a player id, the check applies to that player. Other holds no rank, so
            // building is denied.
            Assert.False(WardMeBruhAPI.HasFeatureAccess(at, "core.building", Other));
            Assert.True(WardMeBruhAPI.IsWardShieldActive(at));
            // Switching the ward off turns its shield off while it still covers the point.
            Use(KeyCode.LeftShift);
            Assert.False(WardMeBruhAPI.IsWardShieldActive(at));

            var outside = new Vector3(300, 0, -300);
            Assert.False(WardMeBruhAPI.IsInsideWard(outside));
            // Outside every ward the queries return their fallback values, including a radius of
            // 32.
            Assert.Equal(32f, WardMeBruhAPI.GetWardRadius(outside));
            Assert.Equal("", WardMeBruhAPI.GetWardName(outside));
            Assert.Null(WardMeBruhAPI.GetCoveringWard(outside));
            Assert.Equal(WardRole.Guest, WardMeBruhAPI.GetPlayerRole(outside));
            Assert.Equal("None", WardMeBruhAPI.GetPlayerRoleName(outside));
            Assert.False(WardMeBruhAPI.HasFeatureAccess(outside, "core.building"));
            Assert.False(WardMeBruhAPI.IsWardShieldActive(outside));
        }
    }

    /// <summary>The ward's jobs in a world this process joins as a client.</summary>
    public class ClientWardCoreTests : WorldTest
    {
        /// <summary>
        /// server: false makes the class join as a client. The server is then the only peer in
        /// StandInNetwork.Peers.
        /// </summary>
        public ClientWardCoreTests() : base(server: false) { }

        [Fact]
        public void AClientTellsTheServerOfTheWardItPlaces()
        {
            var server = StandInNetwork.Peers.Single();
            // On joining, the client has already asked the server for a sync.
            Assert.NotEmpty(server.ReceivedOf("WMB_RequestSync"));
            var ward = PlaceWard(new Vector3(3, 0, 0));
            Assert.Contains(server.ReceivedOf("WMB_RegisterWard"), p => p.Parameters.ReadPackage().ReadZDOID() == Zdo(ward).m_uid);
        }

        [Fact]
        public void AClientTakesTheServersRegistry()
        {
            var server = StandInNetwork.Peers.Single();
            var spot = new Vector3(200, 0, 200);
            var pkg = new ZPackage();
            pkg.Write(1);
            // The package follows the server's layout: a count, each packed ward, then a final 0.
            // The radius of 20 puts a point 19 m from the centre inside.
            new KnownWard(new ZDOID(1, 9), "Far", spot, 4004, "Host", 20f, true).Pack(pkg);
            pkg.Write(0);
            server.InvokeRoutedRPC(ZNet.GetUID(), "WMB_SyncRegistry", pkg);
            Assert.True(WardMeBruhAPI.IsInsideWard(spot + new Vector3(19, 0, 0)));
            Assert.Equal(20f, WardMeBruhAPI.GetWardRadius(spot));

            // Another peer's registry (here an empty one) is not taken.
            var other = StandInNetwork.ConnectClient(5, "Other", 5005, spot);
            var empty = new ZPackage();
            empty.Write(0);
            empty.Write(0);
            // A registry from a peer other than the server, here an empty one, is ignored, and the
            // server's ward still covers the spot.
            other.InvokeRoutedRPC(ZNet.GetUID(), "WMB_SyncRegistry", empty);
            Assert.True(WardMeBruhAPI.IsInsideWard(spot));
        }
    }
}
