/*
 * Runs the ward's gameplay features through the world the tests build: door and chest role locks,
 * rename dialogs, portal gates, harvesting, vehicles, tame protection, spawn and raid suppression,
 * weather shields, perks, water drain, the territory effect, map pins, fast travel, the shield
 * dome and the attunement stones. GameplayTest holds the shared helpers. They make changes through
 * the same WardNetworkRouter calls the hub uses, then run a StandInEngine frame so the patched
 * game code sees the new values before the test checks anything. Each test places a ward owned by
 * the local player. It usually hands the ward to someone else with GiveAway so the player is a
 * Guest, raises the player with SetRole, and checks messages, ZDO values, health and positions.
 */
using System.Linq;
using UnityEngine;
using WardMeBruh.Components;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Networking;
using WardMeBruh.Services;
using WardMeBruh.UI;
using Xunit;

namespace WardMeBruh.Tests
{
    /// <summary>Helpers shared by the gameplay tests: a ward's runes and settings set the way the hub sets them.</summary>
    public abstract class GameplayTest : WorldTest
    {
        /// <summary>
        /// Ward position shared by most tests. Places at (0, 0, ±3) are 8 m or more from it, and
        /// (60, 0, 0) or (-40, 0, 0) are used as outside spots.
        /// </summary>
        protected static readonly Vector3 WardPos = new Vector3(8, 0, 0);

        /// <summary>Attunes a rune's keystone to the ward (the hub's RPC) in a world whose boss for it has fallen.</summary>
        protected static void Attune(PrivateArea ward, WardRune rune)
        {
            WardNetworkRouter.SendAttuneKeystone(Zdo(ward).m_uid, rune);
            // The boss key is set as well as the keystone RPC sent: the rune is treated as attuned
            // only in a world where that boss has fallen. Both happen before the frame runs, so
            // that frame sees both.
            ZoneSystem.instance.SetGlobalKey(ConfigRegistry.RuneConfigurations[rune].BossKeyConfig.Value);
            StandInEngine.RunFrame();
        }

        /// <summary>Switches a ward setting, as the hub's toggles do.</summary>
        protected static void SetFeature(PrivateArea ward, int key, bool on)
        {
            WardNetworkRouter.SendWardBool(Zdo(ward).m_uid, key, on);
            StandInEngine.RunFrame();
        }

        /// <summary>A networked object built here (it goes with the world), carrying the given component.</summary>
        protected static T Build<T>(Vector3 position) where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            go.transform.position = position;
            // ZNetView is added before T, so the object's network view already exists when T is
            // attached. Zdo() on the result and the destroy checks in the dome test depend on that
            // network object.
            go.AddComponent<ZNetView>();
            return go.AddComponent<T>();
        }

        /// <summary>Two portals tagged alike, so connected: one by the ward, one far outside it.</summary>
        protected (TeleportWorld home, TeleportWorld away) PlacePortals()
        {
            var home = Place<TeleportWorld>("portal_wood", new Vector3(0, 0, 3));
            var away = Place<TeleportWorld>("portal_wood", new Vector3(60, 0, 0));
            // Both portals get the same tag, "home", which is what connects them. Home sits 3 m
            // from the origin near the ward; away sits at (60, 0, 0).
            home.SetText("home");
            away.SetText("home");
            return (home, away);
        }

        /// <summary>A slash of 10 from the attacker.</summary>
        protected static void Hit(Character target, Character attacker)
        {
            var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = 10f } };
            hit.SetAttacker(attacker);
            target.Damage(hit);
        }

        /// <summary>Opens the map (M) and left-clicks 80 m east of its centre, on the pin of a ward at (80, 0, 0).</summary>
        protected static void ClickTheMapAt80East()
        {
            Press(KeyCode.M);
            // The cursor is placed 80 pixels right of the screen centre. This only lands on the
            // ward pin at (80, 0, 0) because the opened map is centred on the player at the
            // origin.
            Input.mousePosition = new Vector3(Screen.width / 2f + 80f, Screen.height / 2f, 0);
            Press(KeyCode.Mouse0);
        }

        /// <summary>The local player walks up to the object and presses E (with Shift held for the modifier).</summary>
        protected void Use(Component target, bool modifier = false)
        {
            // The player stands 1.5 m east of the target before pressing. With no modifier
            // KeyCode.None is passed, so no extra key is held.
            Player.transform.position = target.transform.position + new Vector3(1.5f, 0, 0);
            Use(modifier ? KeyCode.LeftShift : KeyCode.None);
        }
    }

    /// <summary>Gameplay patches: doors, chests, portals, protections, perks, map pins, dome, stones.</summary>
    public class GameplayTests : GameplayTest
    {
        /// <summary>
        /// A chest with no stored role refuses a Guest, while a door with no stored role admits
        /// one. The Manager lock on the first door stops a Resident and only opens for a Manager.
        /// Door state 0 means closed; any other value means it opened.
        /// </summary>
        [Fact]
        public void DoorsAndChestsFollowTheirMinimumRole()
        {
            var ward = PlaceWard(WardPos);
            var door = Place<Door>("wood_door", new Vector3(0, 0, 3));
            var chest = Place<Container>("piece_chest_wood", new Vector3(0, 0, -3));
            var guestDoor = Place<Door>("wood_door", new Vector3(0, 0, 8));
            var guestChest = Place<Container>("piece_chest_wood", new Vector3(0, 0, -8));
            WardNetworkRouter.SendSetRoleLock(Zdo(door).m_uid, WardRole.Manager, true);
            WardNetworkRouter.SendSetRoleLock(Zdo(guestChest).m_uid, WardRole.Guest, false);
            GiveAway(ward, WardRole.Guest);

            Use(chest);
            Assert.Equal(Loc("$msg_privatezone"), LastMessage);
            Assert.False(InventoryGui.IsVisible());

            // A Guest may use a door with no stored role and a chest set to Guest, though not build.
            Assert.DoesNotContain(Loc("$piece_noaccess"), guestDoor.GetHoverText() + guestChest.GetHoverText());
            Use(guestDoor);
            Assert.NotEqual(0, Zdo(guestDoor).GetInt(ZDOVars.s_state));
            Use(guestChest);
            Assert.True(InventoryGui.IsVisible());
            InventoryGui.instance.Hide();

            SetRole(ward, Player.GetPlayerID(), WardRole.Resident);
            // The log is cleared so the next LastMessage check cannot pass on the private-zone
            // message left by the Guest's earlier chest attempt.
            MessageHud.instance.m_messageLog.Clear();
            Use(door);
            Assert.Equal(Loc("$msg_privatezone"), LastMessage);
            Assert.Equal(0, Zdo(door).GetInt(ZDOVars.s_state));
            Use(chest);
            Assert.True(InventoryGui.IsVisible());
            InventoryGui.instance.Hide();

            SetRole(ward, Player.GetPlayerID(), WardRole.Manager);
            Use(door);
            Assert.NotEqual(0, Zdo(door).GetInt(ZDOVars.s_state));
        }
        /// <summary>
        /// A custom name shows in bold in the hover and as the amber inventory header. A Manager
        /// lock shows its badge in green with the configure hint. A modifier use by a permitted
        /// player opens EntityRenameDialog instead of the inventory.
        /// </summary>
        [Fact]
        public void ModifierUseOpensTheDialogAndHoverAndHeaderShowTheCustomName()
        {
            var ward = PlaceWard(WardPos);
            var door = Place<Door>("wood_door", new Vector3(0, 0, 3));
            var chest = Place<Container>("piece_chest_wood", new Vector3(0, 0, -3));
            WardNetworkRouter.SendRenameContainer(Zdo(chest).m_uid, "Loot");
            WardNetworkRouter.SendRenameDoor(Zdo(door).m_uid, "Gate");
            WardNetworkRouter.SendSetRoleLock(Zdo(door).m_uid, WardRole.Manager, true);

            string doorHover = door.GetHoverText(), chestHover = chest.GetHoverText();
            Assert.Contains("<b>Gate</b>", doorHover);
            Assert.Contains("<color=#a3e635>[" + Loc("$wmb_role_manager"), doorHover);
            Assert.Contains(Loc("$wmb_configure_door"), doorHover);
            Assert.Contains("<b>Loot</b>", chestHover);
            Assert.Contains(Loc("$wmb_configure_chest"), chestHover);

            // The modifier use must leave the inventory closed, so the dialog replaces the normal
            // open rather than adding to it.
            Use(chest, modifier: true);
            Assert.True(EntityRenameDialog.Instance.IsOpen);
            Assert.False(InventoryGui.IsVisible());
            EntityRenameDialog.Instance.Close();

            Use(chest);
            Assert.Equal("<color=#fbbf24><b>Loot</b></color>", InventoryGui.instance.m_containerName.text);
            InventoryGui.instance.Hide();

            // A Guest gets neither the dialog nor the hint, and sees the badge in red.
            GiveAway(ward, WardRole.Guest);
            Use(door, modifier: true);
            Assert.False(EntityRenameDialog.Instance.IsOpen);
            Assert.Equal(Loc("$msg_privatezone"), LastMessage);
            doorHover = door.GetHoverText();
            Assert.Contains("<color=#f87171>[", doorHover);
            Assert.DoesNotContain(Loc("$wmb_configure_door"), doorHover);
        }

        /// <summary>
        /// Three quick uses: the first opens the door (state not 0), the second closes it, and the
        /// third comes within a second of that close and is dropped, leaving state 0. After 1.2 s
        /// the same use opens the door again.
        /// </summary>
        [Fact]
        public void ADoorOpenWithinASecondOfItsCloseIsDropped()
        {
            PlaceWard(WardPos);
            var door = Place<Door>("wood_door", new Vector3(0, 0, 3));
            Use(door);
            Assert.NotEqual(0, Zdo(door).GetInt(ZDOVars.s_state));
            Use(door);
            Use(door);
            Assert.Equal(0, Zdo(door).GetInt(ZDOVars.s_state));
            StandInEngine.RunSeconds(1.2f);
            Use(door);
            Assert.NotEqual(0, Zdo(door).GetInt(ZDOVars.s_state));
        }
        [Fact]
        public void PortalAccessStopsLowerRolesAtTheOriginOrDestination()
        {
            var ward = PlaceWard(WardPos);
            Attune(ward, WardRune.Uruz);
            SetFeature(ward, WardZdoKeys.PortalAccess, true);
            var (home, away) = PlacePortals();
            GiveAway(ward, WardRole.Guest);
            // Both portals are then checked: standing on the away portal gives the destination
            // message, because its pair sits in the ward.
            StandInEngine.RunSeconds(2f); // the blocked-message throttle counts from time 0

            Player.transform.position = away.transform.position;
            StandInEngine.RunFrame();
            Assert.Equal(Loc("$wmb_msg_portal_blocked_dest"), LastMessage);
            // Standing 1.5 m off the home portal shows its hover, where the Guest sees the role
            // badge in red.
            Player.transform.position = home.transform.position + new Vector3(1.5f, 0, 0);
            StandInEngine.RunSeconds(2f);
            Assert.Contains("<color=#f87171>[", Hud.instance.m_hoverName.text);
            Player.transform.position = home.transform.position;
            // One second spent on the home portal gives exactly one local-block message, not one
            // per frame, and leaves the player within 1 m of the portal.
            StandInEngine.RunSeconds(1f);
            Assert.Single(MessageHud.instance.m_messageLog, m => m.Value == Loc("$wmb_msg_portal_blocked_local"));
            Assert.True(Vector3.Distance(Player.transform.position, home.transform.position) < 1f);

            // As a Resident the player may configure the portal (the modifier use opens the rename
            // dialog) and passes through it to within 2 m of the away portal.
            SetRole(ward, Player.GetPlayerID(), WardRole.Resident);
            Use(home, modifier: true);
            Assert.True(EntityRenameDialog.Instance.IsOpen);
            EntityRenameDialog.Instance.Close();
            Player.transform.position = home.transform.position;
            StandInEngine.RunFrame();
            Assert.True(Vector3.Distance(Player.transform.position, away.transform.position) < 2f);
        }

        /// <summary>
        /// A Guest's pick is refused and the bush's picked flag stays false. A Resident picks it.
        /// </summary>
        [Fact]
        public void HarvestNeedsTheHarvestRightInAnEnabledWard()
        {
            var ward = PlaceWard(WardPos);
            var bush = Spawn<Pickable>("RaspberryBush", new Vector3(0, 0, 3));
            GiveAway(ward, WardRole.Guest);
            Use(bush);
            Assert.Equal(Loc("$msg_privatezone"), LastMessage);
            Assert.False(Zdo(bush).GetBool(ZDOVars.s_picked));

            SetRole(ward, Player.GetPlayerID(), WardRole.Resident);
            Use(bush);
            Assert.True(Zdo(bush).GetBool(ZDOVars.s_picked));
        }

        /// <summary>
        /// With LockVehicles on, a Guest's use of the Karve's helm is refused and the helm keeps
        /// user 0. A Resident becomes its user.
        /// </summary>
        [Fact]
        public void LockedVehiclesKeepGuestsOffTheHelm()
        {
            var ward = PlaceWard(WardPos);
            var helm = Spawn<ShipControlls>("Karve", new Vector3(0, 0, 3));
            SetFeature(ward, WardZdoKeys.LockVehicles, true);
            GiveAway(ward, WardRole.Guest);
            Use(helm);
            Assert.Equal(Loc("$msg_privatezone"), LastMessage);
            Assert.Equal(0L, helm.GetUser());

            SetRole(ward, Player.GetPlayerID(), WardRole.Resident);
            Use(helm);
            Assert.Equal(Player.GetPlayerID(), helm.GetUser());
        }

        /// <summary>
        /// Only the tame boar inside the ward is protected: it takes nothing from the Guest player
        /// or the Greydwarf. The wild boar inside and the tame boar at (60, 0, 0) both take the 10
        /// slash and drop to 90. Once the player is a Resident, their hit gets through.
        /// </summary>
        [Fact]
        public void TamesInAWardTakeDamageOnlyFromResidents()
        {
            var ward = PlaceWard(WardPos);
            var tame = Spawn<Character>("Boar", WardPos + new Vector3(2, 0, 0));
            var wild = Spawn<Character>("Boar", WardPos + new Vector3(-2, 0, 0));
            var outside = Spawn<Character>("Boar", new Vector3(60, 0, 0));
            var greydwarf = Spawn<Character>("Greydwarf", WardPos + new Vector3(0, 0, 2));
            tame.SetTamed(true);
            outside.SetTamed(true);
            GiveAway(ward, WardRole.Guest);
            Hit(tame, Player);
            Hit(tame, greydwarf);
            Hit(wild, Player);
            Hit(outside, greydwarf);
            Assert.Equal(100f, tame.GetHealth());
            Assert.Equal(90f, wild.GetHealth());
            Assert.Equal(90f, outside.GetHealth());

            SetRole(ward, Player.GetPlayerID(), WardRole.Resident);
            Hit(tame, Player);
            Assert.Equal(90f, tame.GetHealth());
        }
        /// <summary>
        /// Sowilo must be attuned for SpawnSuppress to count. Three sources of Greydwarfs are built
        /// at the ward: a SpawnSystem, a SpawnArea nest and a CreatureSpawner, each set to a short
        /// interval. With suppression on, 3 s give none. With it off, another 3 s give at least
        /// three.
        /// </summary>
        [Fact]
        public void NothingSpawnsInsideAWardWithSpawnSuppression()
        {
            var ward = PlaceWard(WardPos);
            Attune(ward, WardRune.Sowilo);
            SetFeature(ward, WardZdoKeys.SpawnSuppress, true);
            // The player is moved 48 m west of the ward, so the spawns are judged at the ward's
            // position and not next to the player.
            Player.transform.position = new Vector3(-40, 0, 0);
            var greydwarf = ZNetScene.instance.GetPrefab("Greydwarf");
            Build<SpawnSystem>(WardPos).m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = greydwarf, m_spawnInterval = 1f, m_spawnRadiusMax = 3f });
            var nest = Build<SpawnArea>(WardPos + new Vector3(0, 0, 3));
            nest.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = greydwarf });
            nest.m_spawnIntervalSec = 1f;
            var spawner = Build<CreatureSpawner>(WardPos + new Vector3(0, 0, -3));
            spawner.m_creaturePrefab = greydwarf;
            spawner.m_respawnTimeMinuts = 0.01f;
            // Counts Humanoids whose name starts with Greydwarf, so the clones made by every
            // spawner count toward the total.
            int Greydwarfs() => Object.FindObjectsByType<Humanoid>(FindObjectsSortMode.None).Count(h => h.name.StartsWith("Greydwarf"));

            StandInEngine.RunSeconds(3f);
            Assert.Equal(0, Greydwarfs());
            SetFeature(ward, WardZdoKeys.SpawnSuppress, false);
            StandInEngine.RunSeconds(3f);
            Assert.True(Greydwarfs() >= 3);
        }

        /// <summary>
        /// The raid settings make an event due almost at once and certain to fire. RaidSuppress
        /// alone stops it. GhostBase then stops both the base-only raid and the monster's targeting
        /// of the primary-target door. With both off the raid starts and the monster picks that
        /// door.
        /// </summary>
        [Fact]
        public void RaidSuppressionAndGhostBaseKeepRaidsAndMonstersAway()
        {
            var ward = PlaceWard(WardPos);
            Attune(ward, WardRune.Sowilo);
            var target = Place<Door>("wood_door", WardPos + new Vector3(0, 0, 3)).GetComponent<Piece>();
            Place<Door>("wood_door", WardPos + new Vector3(0, 0, -3));
            target.m_primaryTarget = true;
            var monster = Spawn<BaseAI>("Greydwarf", WardPos + new Vector3(0, 0, 30));
            Player.transform.position = WardPos + new Vector3(2, 0, 0);
            var raids = RandEventSystem.instance;
            raids.m_eventIntervalMin = 0.01f;
            raids.m_eventChance = 100f;
            raids.m_events.Add(new RandomEvent { m_name = "army_eikthyr", m_nearBaseOnly = false });

            SetFeature(ward, WardZdoKeys.RaidSuppress, true);
            StandInEngine.RunSeconds(2f);
            Assert.Null(raids.m_randomEvent);

            SetFeature(ward, WardZdoKeys.RaidSuppress, false);
            SetFeature(ward, WardZdoKeys.GhostBase, true);
            // The event is made base-only before the GhostBase check, so only hiding the base can
            // keep it away, not raid suppression.
            raids.m_events[0].m_nearBaseOnly = true;
            StandInEngine.RunSeconds(2f);
            Assert.Null(raids.m_randomEvent);
            Assert.Null(monster.FindClosestStaticPriorityTarget());

            SetFeature(ward, WardZdoKeys.GhostBase, false);
            StandInEngine.RunSeconds(2f);
            Assert.Equal("army_eikthyr", raids.m_randomEvent?.m_name);
            Assert.Same(target, monster.FindClosestStaticPriorityTarget());
        }

        /// <summary>
        /// Runes Uruz, Isa and Dagaz are attuned so all four shields can be switched on. A
        /// Heightmap 1000 wide at the origin supplies the biome and lava flag for both pieces.
        /// </summary>
        [Fact]
        public void WardRoofAndShieldsShelterPlayersAndKeepPiecesFromWear()
        {
            var ward = PlaceWard(WardPos);
            foreach (var rune in new[] { WardRune.Uruz, WardRune.Isa, WardRune.Dagaz }) Attune(ward, rune);
            var inside = Place<WearNTear>("wood_door", WardPos + new Vector3(0, 0, 3));
            var outside = Place<WearNTear>("wood_door", new Vector3(60, 0, 0));
            var land = Build<Heightmap>(Vector3.zero);
            land.m_width = 1000f;
            Player.transform.position = WardPos + new Vector3(2, 0, 0);
            var cases = new (int key, bool wet, bool freezing, Heightmap.Biome biome, bool lava)[]
            {
                (WardZdoKeys.WeatherRoof, true, false, Heightmap.Biome.Meadows, false),
                (WardZdoKeys.SnowShield, false, true, Heightmap.Biome.Meadows, false),
                (WardZdoKeys.LavaShield, false, false, Heightmap.Biome.Meadows, true),
                (WardZdoKeys.AshShield, false, false, Heightmap.Biome.AshLands, false),
            };
            foreach (var c in cases)
            {
                // Only the current case's feature is on. Each protection is therefore shown to
                // cover its own weather alone, and the loop ends with AshShield the only one on.
                foreach (var other in cases) SetFeature(ward, other.key, other.key == c.key);
                EnvMan.instance.m_currentEnv = new EnvSetup { m_isWet = c.wet, m_isFreezing = c.freezing };
                land.m_biome = c.biome;
                land.m_isLava = c.lava;
                // Both pieces are repaired to full health before each case, so wear from an
                // earlier case cannot affect this one's check of 100 inside and less outside.
                foreach (var piece in new[] { inside, outside }) piece.RPC_Repair(0L);
                StandInEngine.RunSeconds(2f);
                Assert.Equal(100f, inside.GetHealth());
                Assert.True(outside.GetHealth() < 100f, "outside piece wears under " + c.biome + (c.lava ? " lava" : ""));
            }
            // The snow shield switched off earlier, the piece inside wears in the cold again.
            EnvMan.instance.m_currentEnv = new EnvSetup { m_isFreezing = true };
            inside.RPC_Repair(0L);
            StandInEngine.RunSeconds(2f);
            Assert.True(inside.GetHealth() < 100f);

            // With WeatherRoof on, the ward position counts as under a roof and the player gets
            // the shelter effect. At (60, 0, 5), outside the ward, the effect is gone after one
            // frame.
            SetFeature(ward, WardZdoKeys.WeatherRoof, true);
            StandInEngine.RunFrame();
            Assert.True(Cover.IsUnderRoof(WardPos));
            Assert.True(Player.InShelter());
            Assert.True(Player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectShelter));
            Player.transform.position = new Vector3(60, 0, 5);
            StandInEngine.RunFrame();
            Assert.False(Player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectShelter));
        }

        /// <summary>
        /// Isa freezes food and Laguz boosts regeneration. Stamina starts at 0 and after one second
        /// reaches 9 inside the ward against 6 at (60, 0, 0).
        /// </summary>
        [Fact]
        public void WardPerksFreezeFoodBoostRegenAndShieldSkills()
        {
            var ward = PlaceWard(WardPos);
            Attune(ward, WardRune.Isa);
            Attune(ward, WardRune.Laguz);
            var food = new Player.Food { m_name = "Raspberry", m_time = 100f };
            Player.m_foods.Add(food);
            foreach (var at in new[] { WardPos, new Vector3(60, 0, 0) })
            {
                Player.transform.position = at;
                Player.m_stamina = 0f;
                StandInEngine.RunSeconds(1f);
                Assert.Equal(at == WardPos ? 9f : 6f, Player.m_stamina, 2);
            }
            // The food lost only the outside second: 100 to 99 over the two seconds of the loop.
            Assert.Equal(99f, food.m_time);

            Player.transform.position = WardPos;
            Player.m_skills.CheatRaiseSkill("Swords", 40f, false);
            // A 1000-damage hit kills the player inside the ward. Swords stays at 40 and the
            // skill-shield message is shown.
            Player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1000f } });
            Assert.Equal(40f, Player.m_skills.GetSkillLevel(Skills.SkillType.Swords));
            Assert.Equal(Loc("$wmb_msg_death_skill_shield"), LastMessage);
        }

        /// <summary>
        /// The lake's surface is at y 5. After just over a second with WaterDrain on, the surface
        /// reads -1000 at the ward and stays at 5 at (60, 0, 0).
        /// </summary>
        [Fact]
        public void WaterDrainsInsideTheWard()
        {
            var ward = PlaceWard(WardPos);
            Attune(ward, WardRune.Laguz);
            var lake = Build<WaterVolume>(new Vector3(0, 5, 0));
            SetFeature(ward, WardZdoKeys.WaterDrain, true);
            StandInEngine.RunSeconds(1.1f);
            Assert.Equal(-1000f, lake.GetWaterSurface(WardPos));
            Assert.Equal(5f, lake.GetWaterSurface(new Vector3(60, 0, 0)));
        }

        /// <summary>
        /// One second inside the ward gives the territory status effect, carrying the ward's name,
        /// the owner role as its icon text, and the name in the tooltip. One frame outside removes
        /// it.
        /// </summary>
        [Fact]
        public void TheTerritoryEffectShowsTheWardWhileThePlayerIsInside()
        {
            var ward = PlaceWard(WardPos);
            WardNetworkRouter.SendRenameWard(Zdo(ward).m_uid, "Holdfast");
            Player.transform.position = WardPos + new Vector3(2, 0, 0);
            StandInEngine.RunSeconds(1f);
            var effect = Player.GetSEMan().GetStatusEffect(SE_WardTerritory.EffectHash);
            Assert.Equal("Holdfast", effect.m_name);
            Assert.Equal(Loc("$wmb_role_owner"), effect.GetIconText());
            Assert.Contains("Holdfast", effect.GetTooltipString());

            Player.transform.position = new Vector3(60, 0, 0);
            StandInEngine.RunFrame();
            Assert.False(Player.GetSEMan().HaveStatusEffect(SE_WardTerritory.EffectHash));
        }
        /// <summary>
        /// Pins of type Icon3 are the ward pins. A ward where the player is only a Guest gets none.
        /// Becoming a Resident adds one, and renaming the own ward renames its pin. Removing the
        /// ward's piece drops its pin on the next frame.
        /// </summary>
        [Fact]
        public void EachWardThePlayerBelongsToHasOnePinThatFollowsIt()
        {
            var own = PlaceWard(WardPos);
            var other = PlaceWard(new Vector3(80, 0, 0));
            GiveAway(other, WardRole.Guest);
            Minimap.PinData[] WardPins() => Minimap.instance.m_pins.Where(p => p.m_type == Minimap.PinType.Icon3).ToArray();
            Assert.Equal(new[] { WardPos }, WardPins().Select(p => p.m_pos));

            SetRole(other, Player.GetPlayerID(), WardRole.Resident);
            WardNetworkRouter.SendRenameWard(Zdo(own).m_uid, "Holdfast");
            StandInEngine.RunFrame();
            Assert.Equal(2, WardPins().Length);
            Assert.Equal("Holdfast", WardPins().Single(p => p.m_pos == WardPos).m_name);

            own.GetComponent<WearNTear>().Remove();
            StandInEngine.RunFrame();
            Assert.Equal(new[] { other.transform.position }, WardPins().Select(p => p.m_pos));

            // Logging out and back in: the world's save brings the ward back, the new minimap shows its pin.
            var saved = Zdo(other);
            HostBoot.LeaveWorld();
            HostBoot.StartWorld(GetType().Name, "Tester", 1001);
            ZDOMan.instance.m_objectsByID[saved.m_uid] = saved;
            saved.SetOwner(ZDOMan.GetSessionID());
            HostBoot.SpawnLocalPlayer(Vector3.zero);
            Assert.Equal(new[] { saved.GetPosition() }, WardPins().Select(p => p.m_pos));
        }

        /// <summary>
        /// Without Hagalaz the pin click leaves the player at the origin. After attuning, a second
        /// click on the still-open map moves them to (80, 1, 0), 1 above the ward's own height.
        /// </summary>
        [Fact]
        public void ClickingAWardPinOnTheOpenMapFastTravelsThereWithHagalaz()
        {
            var ward = PlaceWard(new Vector3(80, 0, 0));
            ClickTheMapAt80East();
            Assert.Equal(Vector3.zero, Player.transform.position);

            Attune(ward, WardRune.Hagalaz);
            Press(KeyCode.Mouse0);
            Assert.Equal(new Vector3(80, 1, 0), Player.transform.position);
        }

        /// <summary>
        /// The ShieldGenerator component stays disabled, yet after a little over two seconds the
        /// dome image effect holds an entry for it at WardPos with the ward's radius.
        /// </summary>
        [Fact]
        public void TheWardDomeIsSubmittedAndStopsProjectilesFromOutside()
        {
            var ward = PlaceWard(WardPos);
            var greydwarf = Spawn<Character>("Greydwarf", new Vector3(8, 0, -40));
            StandInEngine.RunSeconds(2.1f);
            var effect = Object.FindFirstObjectByType<ShieldDomeImageEffect>();
            var generator = ward.GetComponent<ShieldGenerator>();
            Assert.False(generator.enabled);
            Assert.Equal(WardPos, effect.m_shieldDomeData[generator].position);
            Assert.Equal(WardQueryService.GetWardRadius(ward), effect.m_shieldDomeData[generator].radius);

            // Whether the shot is still in the world (its network object) a second later.
            bool Flies(Character owner, Vector3 from, Vector3 velocity)
            {
                var projectile = Build<Projectile>(from);
                var id = Zdo(projectile).m_uid;
                projectile.Setup(owner, velocity, 0f, new HitData { m_damage = new HitData.DamageTypes { m_pierce = 10f } }, null, null);
                StandInEngine.RunSeconds(1f);
                return ZDOMan.instance.GetZDO(id) != null;
            }
            Assert.False(Flies(greydwarf, new Vector3(8, 0, -30), new Vector3(0, 0, 20)));
            GiveAway(ward, WardRole.Guest);
            // A Guest still holds core.dome_access, so the player's shot passes. With that
            // permission removed from the Guest role and the roles saved back to the ward, the
            // same shot is stopped and the dome records a hit time above 0.
            Assert.True(Flies(Player, new Vector3(8, 0, -30), new Vector3(0, 0, 20)));
            var roles = WardRoleManager.GetRoleDefinitions(Zdo(ward));
            roles.Single(r => r.Id == (int)WardRole.Guest).RemovePermission("core.dome_access");
            WardRoleManager.SaveRoleDefinitions(Zdo(ward), roles);
            Assert.False(Flies(Player, new Vector3(8, 0, -30), new Vector3(0, 0, 20)));
            Assert.True(effect.m_shieldDomeData[generator].lastHitTime > 0f);

            // Fired inside the dome at the ward stone itself: the ward's own hit handler stops it.
            ward.gameObject.AddComponent<SphereCollider>();
            Assert.False(Flies(greydwarf, WardPos + new Vector3(0, 0, 5), new Vector3(0, 0, -20)));
            Assert.Equal(100f, ward.GetComponent<WearNTear>().GetHealth());
        }

        /// <summary>
        /// Once 0.6 s have passed after attuning Fehu, a stone named AttunementStone_0 appears. Its
        /// light has the rune's colour and its child FloatingRune_Fehu carries a glyph texture that
        /// is opaque at (90, 128) and clear near the corner.
        /// </summary>
        [Fact]
        public void AttunedRunesRaiseGlowingStonesWhileTheSettingIsOn()
        {
            var ward = PlaceWard(WardPos);
            var show = Setting<bool>("Local Config", "Show Physical Attunement Stones");
            Attune(ward, WardRune.Fehu);
            StandInEngine.RunSeconds(0.6f);
            var stone = ward.transform.Find("AttunementStone_0");
            Assert.Equal(WardAttunementStones.GetRuneColor(WardRune.Fehu), stone.GetComponent<Light>().color);
            var rune = stone.Find("FloatingRune_Fehu");
            Assert.NotNull(rune.GetComponent<FloatingRune>());
            var glyph = (Texture2D)rune.GetComponent<Renderer>().material.mainTexture;
            Assert.Equal(1f, glyph.GetPixel(90, 128).a);
            Assert.Equal(0f, glyph.GetPixel(2, 2).a);

            try
            {
                // The local setting is turned off inside try and back on in finally, so a failed
                // check cannot leave the stones hidden for other tests. With it off, the stone is
                // gone after one frame.
                show.Value = false;
                StandInEngine.RunFrame();
                Assert.Null(ward.transform.Find("AttunementStone_0"));
            }
            finally { show.Value = true; }
            StandInEngine.RunFrame();
            Assert.NotNull(ward.transform.Find("AttunementStone_0"));
            // Clearing the ward's AttunedRunes value to 0 removes the stone within 0.6 s, just as
            // attuning raised it.
            Zdo(ward).Set(WardZdoKeys.AttunedRunes, 0);
            StandInEngine.RunSeconds(0.6f);
            Assert.Null(ward.transform.Find("AttunementStone_0"));
        }
    }
}
