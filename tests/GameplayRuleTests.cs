/*
 * Tests the ward rules that gameplay depends on: the chest hover line, how portal access is gated,
 * perks gated by role, when a tame counts as protected, the shield dome, and fast travel carrying
 * ore. Every test places a ward at WardPos with the local player as its owner. It then changes a
 * setting through WardNetworkRouter or the GameplayTest helpers and runs StandInEngine frames so
 * the change takes effect. Results are checked through what the player sees or what happens in the
 * world: the HUD hover text, the player's position, food timers, health and the dome table.
 */
using System.Linq;
using UnityEngine;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Networking;
using Xunit;

namespace WardMeBruh.Tests
{
    /// <summary>The rules the gameplay patches rest on: caches, progression and role gates, the ward's power.</summary>
    public class GameplayRuleTests : GameplayTest
    {
        /// <summary>
        /// The chest starts with no flag, lock or name, so no clearance line shows. Each router
        /// call then adds one part, and the last block removes the flag and the Manager lock while
        /// keeping the name. A Resident lock shows no clearance line, just like the untouched
        /// chest.
        /// </summary>
        [Fact]
        public void ChestHoverFollowsItsNameRoleAndFuelFlag()
        {
            PlaceWard(WardPos);
            var chest = Place<Container>("piece_chest_wood", new Vector3(0, 0, 3));
            var id = Zdo(chest).m_uid;
            // One frame runs before the HUD is read, so the hover line reflects the router calls
            // made just before it.
            string Hover() { StandInEngine.RunFrame(); return Hud.instance.m_hoverName.text; }
            Assert.DoesNotContain(Loc("$wmb_clearance"), Hover());

            WardNetworkRouter.SendToggleFuelDepot(id, true);
            Assert.Contains("🔥", Hover());
            WardNetworkRouter.SendSetRoleLock(id, WardRole.Manager, false);
            Assert.Contains(Loc("$wmb_clearance"), Hover());
            WardNetworkRouter.SendRenameContainer(id, "Loot");
            Assert.Contains("<b>Loot</b>", Hover());
            WardNetworkRouter.SendToggleFuelDepot(id, false);
            WardNetworkRouter.SendSetRoleLock(id, WardRole.Resident, false);
            string hover = Hover();
            Assert.DoesNotContain("🔥", hover);
            Assert.DoesNotContain(Loc("$wmb_clearance"), hover);
            Assert.Contains("<b>Loot</b>", hover);
        }

        /// <summary>
        /// Switching PortalAccess on does nothing until Uruz is attuned: the first trip passes.
        /// After Uruz a Guest is stopped. Switching the feature off lets the Guest through again.
        /// Switching it back on with the home portal's role lowered to Guest also lets them
        /// through.
        /// </summary>
        [Fact]
        public void PortalAccessBindsOnlyWhenUnlockedSwitchedOnAndAboveTheMinimum()
        {
            var ward = PlaceWard(WardPos);
            var (home, away) = PlacePortals();
            GiveAway(ward, WardRole.Guest);
            // The player is placed on the home portal and one frame runs. Ending up within 2 m of
            // the away portal counts as teleported.
            bool Teleports()
            {
                Player.transform.position = home.transform.position;
                StandInEngine.RunFrame();
                return Vector3.Distance(Player.transform.position, away.transform.position) < 2f;
            }

            SetFeature(ward, WardZdoKeys.PortalAccess, true);
            Assert.True(Teleports());
            Attune(ward, WardRune.Uruz);
            Assert.False(Teleports());
            SetFeature(ward, WardZdoKeys.PortalAccess, false);
            Assert.True(Teleports());
            SetFeature(ward, WardZdoKeys.PortalAccess, true);
            WardNetworkRouter.SendPortalRole(Zdo(home).m_uid, (int)WardRole.Guest);
            StandInEngine.RunFrame();
            Assert.True(Teleports());
        }

        /// <summary>
        /// The food freeze needs a Resident or higher and Isa attuned. As a Guest the food still
        /// loses one second of time per second (100 to 99). As a Manager it stays at 99. Turning
        /// the ward off with a modifier use ends the freeze (99 to 98) and also ends tame
        /// protection: the Greydwarf's slash of 10 takes the boar to 90.
        /// </summary>
        [Fact]
        public void PerksFollowTheirMinimumRoleAndTheWardsPower()
        {
            var ward = PlaceWard(WardPos);
            Attune(ward, WardRune.Isa);
            var tame = Spawn<Character>("Boar", WardPos + new Vector3(2, 0, 0));
            var greydwarf = Spawn<Character>("Greydwarf", WardPos + new Vector3(0, 0, 2));
            tame.SetTamed(true);
            var food = new Player.Food { m_name = "Raspberry", m_time = 100f };
            Player.m_foods.Add(food);
            WardNetworkRouter.SendFeatureRole(Zdo(ward).m_uid, WardZdoKeys.FoodFreezeMinRole, (int)WardRole.Resident);
            GiveAway(ward, WardRole.Guest);
            Player.transform.position = WardPos + new Vector3(0, 0, -2);
            StandInEngine.RunSeconds(1f);
            Assert.Equal(99f, food.m_time);

            SetRole(ward, Player.GetPlayerID(), WardRole.Manager);
            StandInEngine.RunSeconds(1f);
            Assert.Equal(99f, food.m_time);

            Use(ward, modifier: true);
            Assert.False(ward.IsEnabled());
            StandInEngine.RunSeconds(1f);
            Assert.Equal(98f, food.m_time);
            Hit(tame, greydwarf);
            Assert.Equal(90f, tame.GetHealth());
        }

        /// <summary>
        /// A boar still being tamed counts as tame only once enough taming has passed. With 1790 s
        /// left it takes the full slash (100 to 90). With 1700 s left the Greydwarf's hit does
        /// nothing.
        /// </summary>
        [Fact]
        public void AnimalsCountAsTamingFromOnePercent()
        {
            PlaceWard(WardPos);
            var greydwarf = Spawn<Character>("Greydwarf", WardPos);
            foreach (var (left, protectedFromHit) in new[] { (1790f, false), (1700f, true) })
            {
                var boar = Spawn<Character>("Boar", WardPos + new Vector3(2, 0, 0));
                Zdo(boar).Set(ZDOVars.s_tameTimeLeft, left);
                Hit(boar, greydwarf);
                Assert.Equal(protectedFromHit ? 100f : 90f, boar.GetHealth());
            }
        }

        /// <summary>
        /// Showing the dome is tied to its entry in the image effect's table. Hiding the dome
        /// removes the entry and showing it adds it back. Turning the ward off removes the entry
        /// even though ShowShieldDome stays on.
        /// </summary>
        [Fact]
        public void TheDomeGoesWhileHiddenOrWhileTheWardIsOff()
        {
            var ward = PlaceWard(WardPos);
            // The wait runs past two seconds before the dome table is read, the same wait the dome
            // test in GameplayTests uses.
            StandInEngine.RunSeconds(2.1f);
            var domes = Object.FindFirstObjectByType<ShieldDomeImageEffect>().m_shieldDomeData;
            var generator = ward.GetComponent<ShieldGenerator>();
            SetFeature(ward, WardZdoKeys.ShowShieldDome, false);
            Assert.False(domes.ContainsKey(generator));
            SetFeature(ward, WardZdoKeys.ShowShieldDome, true);
            Assert.True(domes.ContainsKey(generator));

            Use(ward, modifier: true);
            StandInEngine.RunFrame();
            Assert.False(domes.ContainsKey(generator));
            // With the ward off, a Greydwarf shot flying toward the ward from outside is still
            // there a second later. The check uses Unity's overloaded ==, so a destroyed object
            // compares equal to null.
            var greydwarf = Spawn<Character>("Greydwarf", new Vector3(8, 0, -40));
            var projectile = Build<Projectile>(new Vector3(8, 0, -30));
            projectile.Setup(greydwarf, new Vector3(0, 0, 20), 0f, null, null, null);
            StandInEngine.RunSeconds(1f);
            Assert.False(projectile == null);
        }

        /// <summary>
        /// Hagalaz allows fast travel, but iron in the inventory blocks it with the game's
        /// no-teleport message and the player stays at the origin. Allowing ore on the server then
        /// lets the same click go through to (80, 1, 0).
        /// </summary>
        [Fact]
        public void FastTravelRefusesUnteleportableItemsUnlessOreIsAllowed()
        {
            var ward = PlaceWard(new Vector3(80, 0, 0));
            Attune(ward, WardRune.Hagalaz);
            Player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Iron"), 1);
            ClickTheMapAt80East();
            Assert.Equal(Vector3.zero, Player.transform.position);
            Assert.Equal(Loc("$msg_noteleport"), LastMessage);

            var allowOre = Setting<bool>("Server Settings", "Allow Ore Fast-Travel");
            try
            {
                allowOre.Value = true;
                // The map is still open from the first attempt, so a second left click on the same
                // pin is enough.
                Press(KeyCode.Mouse0);
                Assert.Equal(new Vector3(80, 1, 0), Player.transform.position);
            }
            finally { allowOre.Value = false; }
        }
    }
}
