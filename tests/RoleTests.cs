/*
 * Tests the ward's rank system through the hub UI, the permission checks and the server's handling
 * of role and ownership RPCs. xUnit builds a fresh instance for each test, so every test starts
 * with Bob connected and a new ward whose ZDO the helpers read and write by default. Assignments
 * are stored as "id:rank:name" entries joined by ";", with mirror lists of "id:name" for residents
 * and managers. Each change the host makes is broadcast, and Sent reads the latest broadcast Bob
 * received so a test can compare it with what was stored. Role checks go through
 * WardRoleManager.CanPerform and WardPermissions, with ranks compared by level.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using WardMeBruh.API;
using WardMeBruh.Models;
using WardMeBruh.Networking;
using WardMeBruh.Services;
using WardMeBruh.Configuration;
using WardMeBruh.UI;
using Xunit;

namespace WardMeBruh.Tests
{
    /// <summary>Roles and ranks: the hub's Roster and Management tabs, the role checks, ownership
    /// transfer and what other mods register. The local player (1001, "Tester") builds the ward;
    /// Bob (2002) joins as a remote peer.</summary>
    public class RoleTests : WorldTest
    {
        private const long Me = 1001, BobId = 2002;
        private readonly PrivateArea _ward;
        /// <summary>
        /// The ward's ZDO, which every helper falls back to when no zdo argument is given.
        /// </summary>
        private readonly ZDO _zdo;
        /// <summary>
        /// Bob's connection, used both to send RPCs as Bob and to inspect what the host broadcast
        /// to him.
        /// </summary>
        private readonly StandInNetwork.RemotePeer _bob;

        public RoleTests()
        {
            // Bob joins before the ward exists, and one frame runs between his join and the
            // placement.
            _bob = Join(2, "Bob", BobId);
            StandInEngine.RunFrame();
            _ward = PlaceWard(new Vector3(2, 0, 0));
            _zdo = _ward.m_nview.GetZDO();
        }

        // ── helpers ──────────────────────────────────────────────────────────

        /// <summary>Opens one of the hub's tabs (see <see cref="WorldTest.OpenTab(string)"/>); the tab's root.</summary>
        private static Transform OpenTab(string tab, string root)
        {
            // Resolves to the inherited one-argument overload, so the tab opens in the hovered
            // ward's hub before its root is looked up by name.
            OpenTab(tab);
            return Find(WardMainWindow.Instance.transform, root);
        }

        /// <summary>
        /// Returns the raw assignment string, such as "3003:1:Carl;4004:1:Player_4004". An empty
        /// string means nobody holds a rank.
        /// </summary>
        private string Assignments(ZDO zdo = null) => (zdo ?? _zdo).GetString(WardZdoKeys.RoleAssignments);

        /// <summary>
        /// Parses the stored definitions on every call, so each call reflects the ZDO as it is now
        /// rather than an earlier copy.
        /// </summary>
        private List<WardRoleDefinition> Ranks(ZDO zdo = null) => WardRoleManager.DeserializeRoles((zdo ?? _zdo).GetString(WardZdoKeys.RoleDefinitions));

        /// <summary>The ward id and text of the last call of <paramref name="rpc"/> a peer received.</summary>
        private static (ZDOID ward, string text) Sent(StandInNetwork.RemotePeer peer, string rpc)
        {
            // The routed parameters wrap a nested package, so the inner package is read first and
            // then the ZDOID and string in the order they were written. Last() throws if the peer
            // never received the RPC, which fails the test.
            var pkg = new ZPackage(peer.ReceivedOf(rpc).Last().Parameters.GetArray()).ReadPackage();
            return (pkg.ReadZDOID(), pkg.ReadString());
        }

        /// <summary>
        /// Writes the rank through the base SetRole with no UI and no RPC. Rank ids: 1 Resident, 2
        /// Manager, 3 Owner, 100 the first custom rank.
        /// </summary>
        private void Assign(long id, string name, int role, ZDO zdo = null) => SetRole(zdo ?? _zdo, id, name, role);

        private bool Can(long player, string permission, ZDO zdo = null) => WardRoleManager.CanPerform(zdo ?? _zdo, player, permission);

        /// <summary>A remote peer joins at the far edge, out of reach of the hub.</summary>
        private static StandInNetwork.RemotePeer Join(long uid, string name, long id) =>
            StandInNetwork.ConnectClient(uid, name, id, new Vector3(0, 0, 30));

        /// <summary>A peer asks the server to hand a ward to a new owner.</summary>
        private static void TransferFrom(StandInNetwork.RemotePeer peer, ZDOID ward, long newOwner, string name)
        {
            // The fields are written in the order ward, new owner id, new owner name; the server's
            // reader expects this order.
            var pkg = new ZPackage();
            pkg.Write(ward);
            pkg.Write(newOwner);
            pkg.Write(name);
            // Routed to the server peer, so it arrives as a client request and goes through the
            // server's checks.
            peer.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "WMB_TransferOwnership", pkg);
        }

        // ── Roster tab ───────────────────────────────────────────────────────

        [Fact]
        public void RosterTabAddsAKnownPlayerFromTheDropdown()
        {
            var tab = OpenTab("Roster", "Tab_Roles");
            var dropdown = tab.GetComponentInChildren<Dropdown>();
            // The local player is already the owner, so the dropdown does not offer him.
            Assert.DoesNotContain(dropdown.options, o => o.text == "Tester");
            dropdown.value = dropdown.options.FindIndex(o => o.text == "Bob");
            Click(dropdown.transform.parent, "Add");

            // Adding from the dropdown gives rank 1 (Resident). The mirror lists follow, and the
            // empty managers list is an empty string, not null.
            Assert.Equal("2002:1:Bob", Assignments());
            Assert.Equal("2002:Bob", _zdo.GetString(WardZdoKeys.RolesResidents));
            Assert.Equal("", _zdo.GetString(WardZdoKeys.RolesManagers));
            Assert.NotNull(Find(tab, "Row_Bob (ID: 2002)"));
            // The host broadcasts the new assignment string together with the ward's id.
            Assert.Equal((_zdo.m_uid, "2002:1:Bob"), Sent(_bob, "WMB_SetRoleAssignments"));
        }

        [Fact]
        public void RosterTabAddsByNameOrIdCyclesAndRemoves()
        {
            // Carl has to be connected so that his name can be resolved in lowercase below.
            Join(3, "Carl", 3003);
            var tab = OpenTab("Roster", "Tab_Roles");
            void Enter(string text)
            {
                var field = tab.GetComponentInChildren<InputField>();
                field.text = text;
                Click(field.transform.parent, "Add");
            }

            // Name lookup ignores case. An unknown numeric id is added with the placeholder name
            // "Player_4004".
            Enter("carl");
            Enter("4004");
            Assert.Equal("3003:1:Carl;4004:1:Player_4004", Assignments());
            // Neither an unknown name nor the owner's own name adds an entry. The field is cleared
            // either way.
            Enter("Nobody");
            Enter("Tester");
            Assert.Equal("3003:1:Carl;4004:1:Player_4004", Assignments());
            Assert.Equal("", tab.GetComponentInChildren<InputField>().text);

            // The role button cycles Resident (1) to Manager (2), moving Carl from the residents
            // mirror to the managers mirror. The next click returns him to 1.
            Click(Find(tab, "Row_Carl (ID: 3003)"), "[ Role: Resident ]");
            Assert.Equal("3003:2:Carl;4004:1:Player_4004", Assignments());
            Assert.Equal("3003:Carl", _zdo.GetString(WardZdoKeys.RolesManagers));
            Assert.Equal("4004:Player_4004", _zdo.GetString(WardZdoKeys.RolesResidents));
            Click(Find(tab, "Row_Carl (ID: 3003)"), "[ Role: Manager ]");
            Assert.Equal("3003:1:Carl;4004:1:Player_4004", Assignments());

            // Remove drops the entry, and the shortened string is broadcast again.
            Click(Find(tab, "Row_Player_4004 (ID: 4004)"), "Remove");
            Assert.Equal("3003:1:Carl", Assignments());
            Assert.Equal((_zdo.m_uid, "3003:1:Carl"), Sent(_bob, "WMB_SetRoleAssignments"));
        }

        [Fact]
        public void AManagerChangesOnlyRanksBelowTheirOwn()
        {
            var mgmt = OpenTab("Management", "Tab_Management");
            // The new rank gets id 100 and sits at level 2. Manager moves to level 3 and Owner to
            // 4.
            Click(mgmt, "Add role"); // "Custom rank 1", between Resident and Manager
            WardMainWindow.Instance.Close();
            Assign(3003, "Carl", 1);
            Assign(4004, "Dave", 2);
            // After the transfer Bob is the creator and the tester remains as rank 2, so the rest
            // of the test runs with Manager rights.
            WardNetworkRouter.SendTransferOwnership(_zdo.m_uid, BobId, "Bob"); // the tester stays as a Manager

            var tab = OpenTab("Roster", "Tab_Roles");
            // A Manager gets no Management tab.
            Assert.Null(Button(Find(WardMainWindow.Instance.transform, "TabBar"), "Management"));
            // Cycling offers only ranks below the tester's own level 3: Resident (1) goes to
            // custom (100), and the next click wraps back to 1 instead of reaching Manager.
            Click(Find(tab, "Row_Carl (ID: 3003)"), "[ Role: Resident ]");
            Assert.Contains("3003:100:Carl", Assignments());
            Click(Find(tab, "Row_Carl (ID: 3003)"), "[ Role: Custom rank 1 ]");
            Assert.Contains("3003:1:Carl", Assignments());
            var dave = Find(tab, "Row_Dave (ID: 4004)");
            // Dave holds the same rank as the tester, so his role button is disabled and he has no
            // Remove button.
            Assert.False(Button(dave, "[ Role: Manager ]").interactable);
            Assert.Null(Button(dave, "Remove"));
            var field = tab.GetComponentInChildren<InputField>();
            // Re-adding an existing Manager by id leaves his rank at 2 rather than resetting it to
            // Resident.
            field.text = "4004"; // Dave by his ID, through the Add button
            Click(field.transform.parent, "Add");
            Assert.Contains("4004:2:Dave", Assignments());
        }

        [Fact]
        public void RoleChangesFromAPeerAreWrittenOnTheServer()
        {
            void Send(string rpc, string text)
            {
                var pkg = new ZPackage();
                pkg.Write(_zdo.m_uid);
                pkg.Write(text);
                _bob.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), rpc, pkg);
            }

            // Bob, holding no rank, cannot make himself an owner.
            Send("WMB_SetRoleAssignments", "2002:3:Bob");
            // The server rejects Bob's attempt to give himself rank 3 while he holds no rank, and
            // nothing is stored.
            Assert.Equal("", Assignments());

            Assign(BobId, "Bob", 2);
            // As a Manager, Bob's assignment list is stored as sent and the mirror lists are
            // rebuilt from it on the server.
            Send("WMB_SetRoleAssignments", "2002:2:Bob;3003:1:Carl");
            Assert.Equal("2002:2:Bob;3003:1:Carl", Assignments());
            Assert.Equal("2002:Bob", _zdo.GetString(WardZdoKeys.RolesManagers));
            Assert.Equal("3003:Carl", _zdo.GetString(WardZdoKeys.RolesResidents));
            Assert.True(Can(BobId, "access.doors"));

            // A local copy of the definitions is edited and re-serialized. The edits accumulate,
            // so the second send carries both core.rename and access.doors.
            var ranks = Ranks();
            Assert.False(Can(3003, "core.rename"));
            ranks.Single(r => r.Id == 1).AddPermission("core.rename");
            Send("WMB_SetRoleDefinitions", WardRoleManager.SerializeRoles(ranks)); // a Manager holds no governance
            // The definitions sent while Bob is a Manager are dropped, so Carl still cannot
            // rename.
            Assert.False(Can(3003, "core.rename"));
            // Rank id 3 is the owner rank, which holds governance, so the next set of definitions
            // is accepted.
            Assign(BobId, "Bob", 3);
            ranks.Single(r => r.Id == 1).AddPermission("access.doors");
            Send("WMB_SetRoleDefinitions", WardRoleManager.SerializeRoles(ranks));
            Assert.Contains("core.rename", Ranks().Single(r => r.Id == 1).ExplicitPermissions);
            Assert.True(Can(3003, "core.rename"));
            Assert.True(Can(3003, "access.doors"));
            Assert.Contains("access.doors", Ranks().Single(r => r.Id == 1).ExplicitPermissions);
        }

        // ── Management tab ───────────────────────────────────────────────────

        [Fact]
        public void ManagementTabAddsACustomRank()
        {
            // Opening the hub on the owner's ward shows the Management tab, because the owner
            // holds every rank permission.
            var tab = OpenTab("Management", "Tab_Management");
            Click(tab, "Add role");

            var ranks = Ranks();
            // Adding a rank inserts it just above Resident and shifts every higher rank up by one.
            // The built-in ranks keep their localization tokens as names.
            Assert.Equal(new[] { "$wmb_role_guest:0", "$wmb_role_resident:1", "Custom rank 1:2", "$wmb_role_manager:3", "$wmb_role_owner:4" },
                ranks.OrderBy(r => r.Level).Select(r => r.Name + ":" + r.Level));
            Assert.Equal(100, ranks.Single(r => r.Name == "Custom rank 1").Id);
            Assert.NotNull(Button(Find(tab, "LeftPanel"), "Custom rank 1"));
            // The full stored definition string is broadcast unchanged.
            Assert.Equal((_zdo.m_uid, _zdo.GetString(WardZdoKeys.RoleDefinitions)), Sent(_bob, "WMB_SetRoleDefinitions"));
        }

        [Fact]
        public void ManagementTabGrantsMovesRenamesAndDeletesARank()
        {
            var tab = OpenTab("Management", "Tab_Management");
            Click(tab, "Add role");
            WardRoleDefinition Custom() => Ranks().SingleOrDefault(r => r.Id == 100);

            // Each permission row's button toggles an explicit grant. Its label switches between
            // "✖ Not granted" and "✔ Granted".
            Click(Find(tab, "Perm_access.doors"), "✖ Not granted");
            Assert.Contains("access.doors", Custom().ExplicitPermissions);
            Click(Find(tab, "Perm_access.doors"), "✔ Granted");
            Assert.DoesNotContain("access.doors", Custom().ExplicitPermissions);
            // The custom rank sits above Resident, so it shows Resident's building permission as
            // inherited rather than explicit.
            Assert.Equal("✔ Inherited (Resident)", Label(Button(Find(tab, "Perm_core.building"), "✔ Inherited (Resident)")));

            // Moving up swaps levels with the rank above: custom 2→3 and Manager 3→2. Owner is
            // directly above at level 4, so Move up disappears.
            Click(tab, "Move up");
            Assert.Equal(3, Custom().Level);
            Assert.Equal(2, Ranks().Single(r => r.Id == 2).Level);
            Assert.Null(Button(tab, "Move up"));
            // Two steps down take custom from 3 to 1. Guest is below at 0, so Move down
            // disappears.
            Click(tab, "Move down");
            Click(tab, "Move down");
            Assert.Equal(1, Custom().Level);
            Assert.Null(Button(tab, "Move down"));
            // Guest has no Move up button.
            Click(Find(tab, "LeftPanel"), "Guest");
            Assert.Null(Button(tab, "Move up"));
            Click(Find(tab, "LeftPanel"), "Custom rank 1");

            Click(tab, "Rename role");
            Assert.True(TextInput.IsVisible());
            // The entered name is trimmed, so " Smith " becomes "Smith".
            TextInput.instance.m_inputField.text = " Smith ";
            Press(KeyCode.Return);
            Assert.Equal("Smith", Custom().Name);
            Assert.NotNull(Button(Find(tab, "LeftPanel"), "Smith"));

            Click(tab, "Delete role");
            Assert.Null(Custom());
            // After deletion the remaining levels close up to 0–3, ordered by id from Guest (0) to
            // Owner (3).
            Assert.Equal(new[] { 0, 1, 2, 3 }, Ranks().OrderBy(r => r.Id).Select(r => r.Level));
            Assert.Equal((_zdo.m_uid, _zdo.GetString(WardZdoKeys.RoleDefinitions)), Sent(_bob, "WMB_SetRoleDefinitions"));
        }

        [Fact]
        public void TabsOnAnExtensionEditTheParentWard()
        {
            // The player moves close to the existing ward, so the new ward's placement offers the
            // extension choice.
            Player.transform.position = new Vector3(-6, 0, 0);
            var extension = PlaceWard(new Vector3(-5, 0, 0));
            Click(WardPlacementChoiceModal.Instance.transform, "Extend ward");
            var ext = extension.m_nview.GetZDO();
            // An extension records its parent's ZDOID.
            Assert.Equal(_zdo.m_uid, ext.GetZDOID(WardZdoKeys.ParentWard));

            var tab = OpenTab("Management", "Tab_Management");
            Click(tab, "Add role");
            // Hub edits made from the extension are written to the parent's ZDO and broadcast with
            // the parent's id. The extension's own definitions stay empty.
            Assert.Contains(Ranks(), r => r.Id == 100);
            Assert.Equal(_zdo.m_uid, Sent(_bob, "WMB_SetRoleDefinitions").ward);
            Assert.Equal("", ext.GetString(WardZdoKeys.RoleDefinitions));

            var roster = OpenTab("Roster", "Tab_Roles");
            var dropdown = roster.GetComponentInChildren<Dropdown>();
            dropdown.value = dropdown.options.FindIndex(o => o.text == "Bob");
            Click(dropdown.transform.parent, "Add");
            Assert.Equal("2002:1:Bob", Assignments());
            Assert.Equal(_zdo.m_uid, Sent(_bob, "WMB_SetRoleAssignments").ward);
            // Checks made on the extension resolve Bob's Resident rank from the parent's
            // assignments.
            Assert.True(Can(BobId, "core.building", ext));
        }

        // ── Role checks ──────────────────────────────────────────────────────

        [Fact]
        public void PlayersPerformWhatTheirRankHolds()
        {
            Assert.Equal(WardRole.Owner, WardPermissions.GetPlayerRole(_zdo, Me));
            // Only permissions whose feature is unlocked are checked for the owner, because locked
            // ones fail for every rank.
            Assert.All(WardRoleManager.GetAllPermissionIds().Where(id => WardRoleManager.IsPermissionFeatureUnlocked(_zdo, id)), id => Assert.True(Can(Me, id)));
            // With no rank, Bob is treated as a Guest, which has dome access by default but cannot
            // build.
            Assert.True(Can(BobId, "core.dome_access"));
            Assert.False(Can(BobId, "core.building"));

            Assign(BobId, "Bob", 1);
            Assert.Equal(WardRole.Resident, WardPermissions.GetPlayerRole(_zdo, BobId));
            Assert.True(Can(BobId, "core.building"));
            Assert.True(Can(BobId, "core.dome_access"));
            Assert.False(Can(BobId, "access.doors"));

            Assign(BobId, "Bob", 2);
            Assert.True(Can(BobId, "access.doors"));
            Assert.True(Can(BobId, "personnel.roster"));
            Assert.False(Can(BobId, "personnel.governance"));
            Assert.False(Can(BobId, "core.farming")); // locked until its rune is attuned
        }

        [Fact]
        public void ServerAdminsCountAsOwnerOnADedicatedServer()
        {
            // Bob's id is in the admin list, but admins count only on a dedicated server.
            ZNet.instance.m_adminList.Add(BobId.ToString());
            Assert.False(Can(BobId, "personnel.governance")); // a listen server has no admins
            // isBatchMode marks a dedicated server here. It is static, so the finally block resets
            // it for later tests.
            Application.isBatchMode = true;
            try
            {
                Assert.True(Can(BobId, "personnel.governance"));
                Assert.False(Can(3003, "core.building"));
                // An admin entry can also match a peer's host name, not only a player id.
                Join(3, "Carl", 3003).HostName = "Steam_admin";
                ZNet.instance.m_adminList.Add("Steam_admin");
                Assert.True(Can(3003, "core.building"));
            }
            finally { Application.isBatchMode = false; }
        }

        [Fact]
        public void CustomRanksActByTheirLevel()
        {
            var tab = OpenTab("Management", "Tab_Management");
            Click(tab, "Add role");
            // The custom rank at level 2 acts like Resident: it can build, cannot open doors, and
            // does not meet the Manager requirement.
            Assign(BobId, "Bob", 100);
            Assert.True(Can(BobId, "core.building"));
            Assert.False(Can(BobId, "access.doors"));
            Assert.False(WardPermissions.HasRequiredRole(_zdo, BobId, WardRole.Manager));

            // After the move, the custom rank is at level 3, above Manager at 2. It passes the
            // Manager checks but still lacks the owner's governance.
            Click(tab, "Move up");
            Assert.True(Can(BobId, "access.doors"));
            Assert.True(WardPermissions.HasRequiredRole(_zdo, BobId, WardRole.Manager));
            Assert.False(Can(BobId, "personnel.governance"));
        }

        [Fact]
        public void DefaultGrantsFollowTheUnlockedFeatures()
        {
            Assign(BobId, "Bob", 2);
            // Runes are on in this fixture, so upkeep.repair is locked for Bob and for the owner.
            Assert.True(Progression.Value);
            Assert.False(Can(BobId, "upkeep.repair"));
            Assert.False(Can(Me, "upkeep.repair"));
            Unlocked(() =>
            {
                Assert.True(Can(BobId, "upkeep.repair"));
                // While the feature is unlocked, the stored definition of rank 2 (Manager) holds
                // upkeep.repair explicitly.
                Assert.Contains("upkeep.repair", Ranks().Single(r => r.Id == 2).ExplicitPermissions);
            });
            Assert.False(Can(BobId, "upkeep.repair"));
            // Once locked again, the definitions from GetRoleDefinitions no longer list the grant
            // and the check fails.
            Assert.DoesNotContain("upkeep.repair", WardRoleManager.GetRoleDefinitions(_zdo).Single(r => r.Id == 2).ExplicitPermissions);
        }

        // ── Ownership transfer ───────────────────────────────────────────────

        [Fact]
        public void TheOwnerTransfersTheWard()
        {
            WardNetworkRouter.SendTransferOwnership(_zdo.m_uid, BobId, "Bob");

            Assert.Equal(BobId, _zdo.GetLong(ZDOVars.s_creator));
            Assert.Equal("Bob", _zdo.GetString(ZDOVars.s_creatorName));
            // The previous owner stays on as a Manager, "1001:2:Tester". The registry's creator
            // name changes and the registry is synced to peers.
            Assert.Equal("1001:2:Tester", Assignments());
            Assert.Equal("1001:Tester", _zdo.GetString(WardZdoKeys.RolesManagers));
            Assert.Equal("Bob", WardRegistryManager.Instance.GetKnownWard(_zdo.m_uid).CreatorName);
            Assert.NotEmpty(_bob.ReceivedOf("WMB_SyncRegistry"));
            Assert.True(Can(BobId, "personnel.governance"));
            Assert.False(Can(Me, "personnel.governance"));
        }

        [Fact]
        public void OnlyTheCreatorOrAnAdminTransfersAWard()
        {
            var carl = Join(3, "Carl", 3003);
            // Neither Bob nor Carl is the creator, so both requests are ignored and no assignment
            // appears.
            TransferFrom(_bob, _zdo.m_uid, BobId, "Bob");
            TransferFrom(carl, _zdo.m_uid, 3003, "Carl");
            Assert.Equal(Me, _zdo.GetLong(ZDOVars.s_creator));
            Assert.Equal("", Assignments());

            WardNetworkRouter.SendTransferOwnership(_zdo.m_uid, BobId, "Bob");
            // Bob, now the creator, can hand the ward back. The tester's own entry goes away and
            // Bob stays as rank 2.
            TransferFrom(_bob, _zdo.m_uid, Me, "Tester");
            Assert.Equal(Me, _zdo.GetLong(ZDOVars.s_creator));
            Assert.Equal("2002:2:Bob", Assignments());

            // Carl is not the creator but is an admin on a dedicated server, so his transfer to
            // himself goes through.
            ZNet.instance.m_adminList.Add("3003");
            Application.isBatchMode = true;
            try { TransferFrom(carl, _zdo.m_uid, 3003, "Carl"); }
            finally { Application.isBatchMode = false; }
            Assert.Equal(3003, _zdo.GetLong(ZDOVars.s_creator));
        }

        // ── What other mods register ─────────────────────────────────────────

        [Fact]
        public void RanksAndFeaturesFromOtherModsAppearOnAWard()
        {
            // The template's permission ids are trimmed, so " access.doors " is stored as
            // "access.doors". The feature is granted to Resident by default.
            WardMeBruhAPI.RegisterRoleTemplate("Blacksmith", 1, "#ff8800", new[] { " access.doors " });
            WardMeBruhAPI.RegisterRoleFeature("smith.forge", "Use the forge", "Lets a rank use the forge", WardRole.Resident);
            try
            {
                // A new ward far from the shared one is placed after the registrations so that it
                // is built with the new template.
                Player.transform.position = new Vector3(0, 0, 100);
                var ward = PlaceWard(new Vector3(0, 0, 102));
                var zdo = ward.m_nview.GetZDO();
                var tab = OpenTab("Management", "Tab_Management");

                Assert.NotNull(Button(Find(tab, "LeftPanel"), "Blacksmith"));
                Click(Find(tab, "LeftPanel"), "Resident");
                Assert.NotNull(Button(Find(tab, "Perm_smith.forge"), "✔ Granted"));
                var smith = Ranks(zdo).Single(r => r.Name == "Blacksmith");
                Assert.Equal(1, smith.Level);
                Assert.Contains("access.doors", smith.ExplicitPermissions);
                Assert.Contains("smith.forge", WardMeBruhAPI.GetAllPermissionIds());

                Assign(BobId, "Bob", 1, zdo);
                Assert.True(Can(BobId, "smith.forge", zdo));
            }
            finally { StartTests.Unregister("Blacksmith", "smith.forge"); }
        }
    }
}
