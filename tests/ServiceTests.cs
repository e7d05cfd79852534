/*
 * Tests the ward's upkeep, defense and comfort services, and the player-name registry, by setting
 * them through hub controls and advancing simulated time. Rows are found by name among active
 * objects, then clicked or slid, and StandInEngine runs frames until the effect shows in health,
 * fuel, door state, comfort or sent RPCs. The runes setting is static: the constructor saves it
 * and turns it off, and Dispose restores it and closes the hub, so one test's settings don't carry
 * into the next. ServiceClientTests runs the game as a client to check that names go to the server
 * and return from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Networking;
using WardMeBruh.Services;
using WardMeBruh.UI;
using Object = UnityEngine.Object;

namespace WardMeBruh.Tests
{
    /// <summary>The ward services (repair, fuel, doors, repulsion, comfort) and the player names, run
    /// by frames passing after the owner sets them in the hub. Runes are off unless a test turns them on.</summary>
    public class ServiceTests : WorldTest, IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this saves the value before the
        /// constructor clears it.
        /// </summary>
        private readonly bool _progression = Progression.Value;

        public ServiceTests() { Progression.Value = false; CloseHub(); }
        /// <summary>
        /// Hides the base Dispose. Because this class lists IDisposable itself, xUnit's disposal
        /// calls this version, which then runs the base cleanup.
        /// </summary>
        public new void Dispose() { Progression.Value = _progression; CloseHub(); base.Dispose(); }

        /// <summary>
        /// Only objects active in the hierarchy count, so rows on hidden tabs are skipped. First
        /// throws when nothing matches.
        /// </summary>
        private static Transform Named(string name) => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).First(t => t.name == name && t.gameObject.activeInHierarchy);
        private static void Toggle(string row) => Named("Row_" + row).GetComponentInChildren<Button>().onClick.Invoke();
        /// <summary>
        /// Setting Slider.value fires its onValueChanged callback, so the ward setting changes just
        /// as if the player had dragged the slider.
        /// </summary>
        private static void Slide(string row, float value) => Named("Row_" + row).GetComponentInChildren<Slider>().value = value;
        private static float Fuel(Component c) => Zdo(c).GetFloat(ZDOVars.s_fuel);
        /// <summary>
        /// The tests read 0 as closed and any other value as open.
        /// </summary>
        private static int DoorState(Door d) => d.m_nview.GetZDO().GetInt(ZDOVars.s_state);
        private static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

        /// <summary>Opens one of the hovered ward's hub tabs by its token.</summary>
        private static void Hub(string tab) => OpenTab(Loc(tab));

        /// <summary>Switches area repair on in the Upkeep tab, mending below the threshold (percent).</summary>
        private static void RepairBelow(float threshold)
        {
            Hub("$wmb_tab_upkeep");
            // The toggle flips the setting, so this expects repair to start off. The threshold is
            // set after repair is switched on.
            Toggle("$wmb_upkeep_repair");
            Slide("$wmb_upkeep_repair_threshold", threshold);
        }

        /// <summary>Switches auto-close on in the Upkeep tab, closing doors after the delay (seconds).</summary>
        private static void AutoCloseAfter(float delay)
        {
            Hub("$wmb_tab_upkeep");
            Toggle("$wmb_upkeep_auto_close_doors");
            Slide("$wmb_upkeep_auto_close_delay", delay);
        }

        [Fact]
        public void AreaRepairMendsDamagedPieceOnceSwitchedOn()
        {
            PlaceWard(new Vector3(2, 0, 0));
            var piece = Place<WearNTear>("wood_door", new Vector3(8, 0, 0));
            piece.ApplyDamage(50f);
            RepairBelow(80);
            // Just over three seconds is enough for a pass to run; piece 50% damaged is below the
            // 80% threshold.
            StandInEngine.RunSeconds(3.1f);
            Assert.Equal(100f, piece.GetHealth());
        }

        [Fact]
        public void AreaRepairKeepsThresholdRadiusAndTenPerPass()
        {
            PlaceWard(new Vector3(2, 0, 0));
            // Threshold 50: the twelve doors at 30 health are below it, the scratched door at 60
            // is not, and the door at x=40 is outside the ward.
            RepairBelow(50);
            WardMainWindow.Instance.Close();
            var fx = new GameObject("vfx_place");
            var damaged = Enumerable.Range(0, 12).Select(i => Place<WearNTear>("wood_door", new Vector3(6 + i, 0, 6))).ToList();
            var scratched = Place<WearNTear>("wood_door", new Vector3(6, 0, 10));
            var outside = Place<WearNTear>("wood_door", new Vector3(40, 0, 0));
            foreach (var w in damaged)
            {
                w.ApplyDamage(70f);
                // Each damaged piece gets a placement effect, so every repair spawns a
                // "vfx_place(Clone)" that can be counted.
                w.m_piece.m_placeEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = fx } };
            }
            scratched.ApplyDamage(40f);
            outside.ApplyDamage(70f);

            int Repaired() => damaged.Count(w => w.GetHealth() == 100f);
            // Frames of 0.1 s run until the first repair, for at most 4 s. Exactly ten pieces are
            // then mended with ten effects, the cap for one pass. The other two follow in the next
            // pass.
            for (int i = 0; i < 40 && Repaired() == 0; i++) StandInEngine.RunFrame(0.1f);
            Assert.Equal(10, Repaired());
            Assert.Equal(10, Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == "vfx_place(Clone)"));
            StandInEngine.RunSeconds(3.1f);
            Assert.Equal(12, Repaired());
            Assert.Equal(60f, scratched.GetHealth());
            Assert.Equal(30f, outside.GetHealth());
        }

        [Fact]
        public void AreaRepairWaitsForItsRune()
        {
            Progression.Value = true;
            var zdo = PlaceWard(new Vector3(2, 0, 0)).m_nview.GetZDO();
            var piece = Place<WearNTear>("wood_door", new Vector3(8, 0, 0));
            piece.ApplyDamage(50f);
            // With runes on, switching repair on through the RPC does nothing until the repair
            // feature is unlocked.
            WardNetworkRouter.SendWardBool(zdo.m_uid, WardZdoKeys.RepairEnabled, true);
            StandInEngine.RunSeconds(3.1f);
            Assert.Equal(50f, piece.GetHealth());

            foreach (var boss in new[] { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass" }) ZoneSystem.instance.SetGlobalKey(boss);
            // Defeating the three bosses allows the three runes to be attuned, after which the
            // same enabled setting repairs the piece.
            foreach (var rune in new[] { WardRune.Fehu, WardRune.Uruz, WardRune.Thurisaz }) Assert.True(WardProgressionService.AttuneRune(zdo, rune, null));
            StandInEngine.RunSeconds(3.1f);
            Assert.Equal(100f, piece.GetHealth());
        }

        [Fact]
        public void SubWardTakesItsParentsRepairThresholdAndDoorDelay()
        {
            PlaceWard(new Vector3(2, 0, 0));
            RepairBelow(50);
            AutoCloseAfter(10);
            CloseHub();
            PlaceWard(new Vector3(10, 0, 0));
            Click(WardPlacementChoiceModal.Instance, Loc("$wmb_placement_btn_subward"));
            var piece = Place<WearNTear>("wood_door", new Vector3(14, 0, 3));
            // The piece near the sub-ward is left at 60, above the parent's threshold of 50, so it
            // is not mended.
            piece.ApplyDamage(40f);
            var door = Place<Door>("wood_door", new Vector3(-1.5f, 0, 0));
            Press(KeyCode.E);
            // The player walks away so that nearby presence does not hold the door open. It is
            // still open at 6 s and shut by 11 s, which matches the 10 s delay.
            Player.transform.position = new Vector3(-12, 0, 0);
            StandInEngine.RunSeconds(6f);
            Assert.Equal(60f, piece.GetHealth());
            Assert.NotEqual(0, DoorState(door));
            StandInEngine.RunSeconds(5f);
            Assert.Equal(0, DoorState(door));
        }

        [Fact]
        public void AutoFuelFeedsAppliancesFromDepotChest()
        {
            PlaceWard(new Vector3(2, 0, 0));
            var chest = Place<Container>("piece_chest_wood", new Vector3(8, 0, 0));
            var fire = Place<Fireplace>("fire_pit", new Vector3(8, 0, 3));
            var smelter = Place<Smelter>("smelter", new Vector3(8, 0, 6));
            var cooking = Place<CookingStation>("piece_cookingstation_iron", new Vector3(8, 0, 9));
            chest.GetInventory().AddItem(Prefab("Wood"), 5);
            chest.GetInventory().AddItem(Prefab("Coal"), 5);
            Hub("$wmb_tab_access");
            // Clicking the "no depot" button in the Access tab turns depot status on. The chest is
            // the depot source for the fuel pass.
            Click(WardMainWindow.Instance, "✖ " + Loc("$wmb_access_no_depot"));
            Hub("$wmb_tab_upkeep");
            Toggle("$wmb_upkeep_fuel");
            StandInEngine.RunSeconds(10.1f);
            // One pass raises each appliance by one unit: two wood and one coal leave the chest.
            Assert.Equal(new[] { 4f, 1f, 1f }, new[] { Fuel(fire), Fuel(smelter), Fuel(cooking) });
            Assert.Equal(3, chest.GetInventory().CountItems("$item_wood"));
            Assert.Equal(4, chest.GetInventory().CountItems("$item_coal"));

            // Astrid opens the depot, so her machine owns it during the next pass; then she leaves,
            // and the player walks off and back: the chest holds what the world kept.
            CloseHub();
            var astrid = StandInNetwork.ConnectClient(77, "Astrid", 7100, new Vector3(8, 0, 1));
            // Astrid's request to open the chest makes her machine the depot's owner while the
            // next pass runs.
            astrid.InvokeRoutedRPC(ZNet.GetUID(), Zdo(chest).m_uid, "RequestOpen", 7100L);
            StandInEngine.RunSeconds(10f);
            Assert.Equal(new[] { 5f, 2f, 2f }, new[] { Fuel(fire), Fuel(smelter), Fuel(cooking) });
            StandInNetwork.Disconnect(astrid);
            // Walking 500 units away unloads the area and walking back reloads it, so the
            // container found afterwards is a new instance built from the stored world data.
            Player.transform.position = new Vector3(500, 0, 0);
            StandInEngine.RunFrame();
            Player.transform.position = Vector3.zero;
            StandInEngine.RunFrame();
            var reloaded = Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => c.transform.position == new Vector3(8, 0, 0));
            // The second pass took two more wood and one more coal, and the reloaded chest shows
            // those counts.
            Assert.Equal(1, reloaded.GetInventory().CountItems("$item_wood"));
            Assert.Equal(3, reloaded.GetInventory().CountItems("$item_coal"));
        }

        [Fact]
        public void AutoFuelTakesOnlyDepotFuelUpToTheMaximum()
        {
            PlaceWard(new Vector3(2, 0, 0));
            Hub("$wmb_tab_upkeep");
            Toggle("$wmb_upkeep_fuel");
            WardMainWindow.Instance.Close();
            var depot = Place<Container>("piece_chest_wood", new Vector3(0, 0, 1.5f));
            var plain = Place<Container>("piece_chest_wood", new Vector3(8, 0, 0));
            var fire = Place<Fireplace>("fire_pit", new Vector3(8, 0, 3));
            var smelter = Place<Smelter>("smelter", new Vector3(8, 0, 6));
            smelter.m_nview.GetZDO().Set(ZDOVars.s_fuel, 2f);
            depot.GetInventory().AddItem(Prefab("Coal"), 5);
            plain.GetInventory().AddItem(Prefab("Wood"), 5);
            // No chest is a depot yet, so the smelter keeps its preset 2 and nothing is taken from
            // the plain chest.
            StandInEngine.RunSeconds(10.1f);
            Assert.Equal(2f, Fuel(smelter));

            // Shift+E on the chest opens its dialog, whose depot button marks it.
            Use(KeyCode.LeftShift);
            // Shift+E on the chest at the player's feet opens the rename dialog. Its depot button
            // marks that chest.
            Click(EntityRenameDialog.Instance, Loc("$wmb_depot_no"));
            EntityRenameDialog.Instance.Close();
            StandInEngine.RunSeconds(20.1f);
            Assert.Equal(3f, Fuel(smelter));
            Assert.Equal(4, depot.GetInventory().CountItems("$item_coal"));
            Assert.Equal(3f, Fuel(fire));
            // Only depot fuel is used: one coal goes to the smelter (2→3), the fire ends at 3 and
            // the plain chest keeps all its wood.
            Assert.Equal(5, plain.GetInventory().CountItems("$item_wood"));
        }

        [Fact]
        public void FuelAndShockRunOnlyOnTheWardsOwner()
        {
            var ward = PlaceWard(new Vector3(2, 0, 0));
            Hub("$wmb_tab_upkeep");
            Toggle("$wmb_upkeep_fuel");
            Hub("$wmb_tab_defenses");
            Slide("$wmb_defenses_shock_creatures", 5);
            CloseHub();
            StandInNetwork.ConnectClient(77, "Astrid", 7100, new Vector3(20, 0, 0));
            // The ward's ZDO now belongs to peer 77, so the host, which is not the owner, must not
            // run fuel or shock.
            ward.m_nview.GetZDO().SetOwner(77);
            var chest = Place<Container>("piece_chest_wood", new Vector3(8, 0, 0));
            chest.m_nview.GetZDO().Set(WardZdoKeys.ContainerIsFuel, true);
            chest.GetInventory().AddItem(Prefab("Wood"), 5);
            var fire = Place<Fireplace>("fire_pit", new Vector3(8, 0, 3));
            var greydwarf = Spawn<Character>("Greydwarf", new Vector3(10, 0, 0));
            StandInEngine.RunSeconds(10.1f);
            // The fire stays at 3, the same value it shows unfed in the test above, and the
            // greydwarf takes no damage.
            Assert.Equal(3f, Fuel(fire));
            Assert.Equal(100f, greydwarf.GetHealth());
        }

        [Fact]
        public void AutoCloseShutsOpenedDoorAfterTheDelay()
        {
            PlaceWard(new Vector3(2, 0, 0));
            AutoCloseAfter(8);
            WardMainWindow.Instance.Close();
            var door = Place<Door>("wood_door", new Vector3(-3, 0, 0));
            // The player stands within reach of the door to press E, then walks off so the timer
            // alone decides. The door is open at 7.5 s and closed by 8.5 s, matching the delay of
            // 8.
            Player.transform.position = new Vector3(-7, 0, 0);
            Press(KeyCode.E);
            Assert.NotEqual(0, DoorState(door));
            Player.transform.position = new Vector3(-12, 0, 0);
            StandInEngine.RunSeconds(7.5f);
            Assert.NotEqual(0, DoorState(door));
            StandInEngine.RunSeconds(1f);
            Assert.Equal(0, DoorState(door));
        }

        [Fact]
        public void AutoCloseWaitsWhileALivePlayerStandsNear()
        {
            PlaceWard(new Vector3(2, 0, 0));
            AutoCloseAfter(5);
            WardMainWindow.Instance.Close();
            var door = Place<Door>("wood_door", new Vector3(-1.5f, 0, 0));
            Press(KeyCode.E);
            // With the living player next to the door, it stays open well past the 5 s delay.
            StandInEngine.RunSeconds(8f);
            Assert.NotEqual(0, DoorState(door));
            // A dead player no longer holds the door, so it shuts within the next 1.6 s.
            Player.SetHealth(0f);
            StandInEngine.RunSeconds(1.6f);
            Assert.Equal(0, DoorState(door));
        }

        [Fact]
        public void RepulsionPushesAndShocksCreaturesButNotTames()
        {
            PlaceWard(new Vector3(2, 0, 0));
            Hub("$wmb_tab_defenses");
            Slide("$wmb_defenses_pushback", 20);
            Slide("$wmb_defenses_shock_creatures", 5);
            Hub("$wmb_tab_management");
            Click(WardMainWindow.Instance, Loc("$wmb_role_guest"));
            // Guests lose dome access, so the intruder, who holds no rank, counts as an intruder.
            Named("Perm_core.dome_access").GetComponentInChildren<Button>().onClick.Invoke();
            WardMainWindow.Instance.Close();
            float start = Time.time;
            var greydwarf = Spawn<Character>("Greydwarf", new Vector3(10, 0, 0));
            var boar = Spawn<Character>("Boar", new Vector3(10, 0, 4));
            boar.SetTamed(true);
            // A client's player and a creature that client owns are pushed by their owner, through the hit.
            var intruder = StandInNetwork.ConnectClient(77, "Intruder", 7007, new Vector3(10, 0, -4));
            var remoteGreydwarf = Spawn<Character>("Greydwarf", new Vector3(10, 0, -8));
            Zdo(remoteGreydwarf).SetOwner(77);
            StandInEngine.RunSeconds(2.5f);
            Assert.True(greydwarf.transform.position.x > 12f);
            var hits = intruder.ReceivedOf("RPC_Damage").Select(p => (p.TargetZDO, HitData.Deserialize(new ZPackage(p.Parameters.GetArray())))).ToList();
            var playerHit = hits.First(h => h.TargetZDO == intruder.CharacterID).Item2;
            // The player hit carries a push of 20 and no lightning, because only the creature
            // shock is set. It points along +x, away from the ward.
            Assert.Equal((20f, 0f), (playerHit.m_pushForce, playerHit.m_damage.m_lightning));
            Assert.True(playerHit.m_dir.x > 0f);
            var creatureHit = hits.First(h => h.TargetZDO == Zdo(remoteGreydwarf).m_uid).Item2;
            Assert.Equal((20f, 5f), (creatureHit.m_pushForce, creatureHit.m_damage.m_lightning));
            // The local greydwarf is pushed past x=12 and shocked but still alive. The tamed boar
            // is neither moved nor hurt.
            Assert.InRange(greydwarf.GetHealth(), 1f, 95f);
            Assert.Equal(new Vector3(10, 0, 4), boar.transform.position);
            Assert.Equal(100f, boar.GetHealth());
            // The repulsion also records a hit on the dome effect after the test's start time.
            Assert.True(Object.FindFirstObjectByType<ShieldDomeImageEffect>().m_shieldDomeData.Values.Single().lastHitTime > start);
        }

        [Fact]
        public void ShockSparesPlayersWithDomeAccess()
        {
            PlaceWard(new Vector3(2, 0, 0));
            Hub("$wmb_tab_defenses");
            Slide("$wmb_defenses_shock_players", 10);
            var intruder = StandInNetwork.ConnectClient(77, "Intruder", 7007, new Vector3(10, 0, 0));
            StandInEngine.RunSeconds(1f);
            // Guests have dome access by default, so the intruder is not shocked.
            Assert.Empty(intruder.ReceivedOf("RPC_Damage"));

            // Guests lose dome access in the Management tab.
            Hub("$wmb_tab_management");
            Click(WardMainWindow.Instance, Loc("$wmb_role_guest"));
            Named("Perm_core.dome_access").GetComponentInChildren<Button>().onClick.Invoke();
            StandInEngine.RunSeconds(0.5f);
            var hit = HitData.Deserialize(new ZPackage(intruder.ReceivedOf("RPC_Damage").First().Parameters.GetArray()));
            Assert.Equal(10f, hit.m_damage.m_lightning);
            // The shock reaches only the intruder, with 10 lightning. The owner keeps full health.
            Assert.Equal(100f, Player.GetHealth());
        }

        [Fact]
        public void MaxComfortGivesWardComfortShelterAndRest()
        {
            PlaceWard(new Vector3(2, 0, 0));
            Place<Piece>("fire_pit", new Vector3(14, 0, 0));
            Place<Piece>("bed", new Vector3(14, 0, 4));
            Place<Piece>("piece_bed02", new Vector3(14, 0, 8));
            Hub("$wmb_tab_defenses");
            Toggle("$wmb_defenses_max_comfort");
            StandInEngine.RunSeconds(1f);
            // The max comfort setting turns the nearby fire and two beds into comfort level 5,
            // shelter and resting status.
            Assert.Equal(5, Player.GetComfortLevel());
            Assert.True(Player.InShelter());
            Assert.True(Player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectResting));
        }

        [Fact]
        public void WardComfortCountsOnlyInsideTheWard()
        {
            PlaceWard(new Vector3(2, 0, 0));
            Place<Piece>("fire_pit", new Vector3(14, 0, 0));
            Place<Piece>("piece_bed02", new Vector3(35, 0, 0));
            Hub("$wmb_tab_defenses");
            Toggle("$wmb_defenses_max_comfort");
            StandInEngine.RunSeconds(1f);
            // The bed at x=35 is outside the ward and does not count, so comfort is 3. Leaving the
            // ward drops it to 1 and ends resting.
            Assert.Equal(3, Player.GetComfortLevel());
            Player.transform.position = new Vector3(40, 0, 0);
            StandInEngine.RunSeconds(1f);
            Assert.Equal(1, Player.GetComfortLevel());
            Assert.False(Player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectResting));
        }

        [Fact]
        public void ServerRecordsJoiningPlayerAndListsItInTheRoster()
        {
            // The players file is named after the world, which here is the test class's name.
            var file = Path.Combine(BepInEx.Paths.ConfigPath, "WardMeBruh", "Players", nameof(ServiceTests) + ".json");
            var remote = StandInNetwork.ConnectClient(77, "Intruder", 7007, new Vector3(10, 0, 0));
            Assert.Contains("{ \"id\": 7007, \"name\": \"Intruder\" }", File.ReadAllText(file));
            Assert.Contains((7007L, "Intruder"), SyncedPlayers(remote.ReceivedOf("WMB_SyncAllPlayers").Last()));
            PlaceWard(new Vector3(2, 0, 0));
            // The intruder respawns: his new character's object has not reached the server yet.
            remote.SendToGame("CharacterID", new ZDOID(77, 2));
            Hub("$wmb_tab_roster");
            Assert.Single(WardMainWindow.Instance.GetComponentInChildren<Dropdown>().options, o => o.text == "Intruder");
            Assert.DoesNotContain("\"id\": 77,", File.ReadAllText(file));
        }

        [Fact]
        public void PlayerFileLoadsAtGameStartAndSavesWithTheWorld()
        {
            var dir = Path.Combine(BepInEx.Paths.ConfigPath, "WardMeBruh", "Players");
            Directory.CreateDirectory(dir);
            // The JSON escapes a quote and a backslash, which loading must turn back into
            // Ra"gn\ar.
            File.WriteAllText(Path.Combine(dir, "Saga.json"), "{\n  \"players\": [\n    { \"id\": 4242, \"name\": \"Ra\\\"gn\\\\ar\" }\n  ]\n}\n");
            HostBoot.LeaveWorld();
            // Leaving and starting the world again makes the registry load the file at game start.
            HostBoot.StartWorld("Saga", "Tester", 1001);
            Assert.Contains(new KeyValuePair<long, string>(4242, "Ra\"gn\\ar"), PlayerRegistryService.GetKnownPlayers());

            File.Delete(Path.Combine(dir, "Saga.json"));
            // The file is deleted first, so its reappearance shows that saving the world wrote it,
            // with the same escaping.
            ZNet.instance.SaveWorld(false);
            Assert.Contains("{ \"id\": 4242, \"name\": \"Ra\\\"gn\\\\ar\" }", File.ReadAllText(Path.Combine(dir, "Saga.json")));
        }

        [Fact]
        public void PeerRegistrationReachesTheOtherClients()
        {
            var a = StandInNetwork.ConnectClient(77, "Astrid", 7100, new Vector3(10, 0, 0));
            var b = StandInNetwork.ConnectClient(78, "Bjorn", 7200, new Vector3(12, 0, 0));
            var pkg = new ZPackage();
            pkg.Write(7101L);
            pkg.Write("Astrid the Bold");
            // Astrid registers with an id other than her connection's. Bjorn receives the single
            // entry as a nested package, and Astrid receives the full list with it.
            a.InvokeRoutedRPC(ZRoutedRpc.instance.m_id, "WMB_RegisterPlayer", pkg);
            var single = new ZPackage(b.ReceivedOf("WMB_SyncSinglePlayer").Last().Parameters.GetArray()).ReadPackage();
            Assert.Equal(7101L, single.ReadLong());
            Assert.Equal("Astrid the Bold", single.ReadString());
            Assert.Contains((7101L, "Astrid the Bold"), SyncedPlayers(a.ReceivedOf("WMB_SyncAllPlayers").Last()));
        }
    }

    /// <summary>The game as a client of a remote server: names go to the server and come back from it.</summary>
    public class ServiceClientTests : WorldTest
    {
        /// <summary>
        /// The base is started without a server, so the game is a client whose only peer is the
        /// server.
        /// </summary>
        public ServiceClientTests() : base(server: false) { }

        [Fact]
        public void ClientRegistersWithServerAndTakesItsRoster()
        {
            var server = StandInNetwork.Peers.Single();
            // On start the client registers its own id and name with the server.
            var sent = new ZPackage(server.ReceivedOf("WMB_RegisterPlayer").First().Parameters.GetArray()).ReadPackage();
            Assert.Equal(1001L, sent.ReadLong());
            Assert.Equal("Tester", sent.ReadString());

            var pkg = new ZPackage();
            // The full-sync layout is a count followed by id and name pairs.
            pkg.Write(1);
            pkg.Write(4343L);
            pkg.Write("Sigrid");
            server.InvokeRoutedRPC(ZRoutedRpc.instance.m_id, "WMB_SyncAllPlayers", pkg);
            Assert.Contains(new KeyValuePair<long, string>(4343, "Sigrid"), PlayerRegistryService.GetKnownPlayers());
            // A client keeps the names in memory only and writes no players file.
            Assert.False(File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "WardMeBruh", "Players", nameof(ServiceClientTests) + ".json")));
        }
    }
}
