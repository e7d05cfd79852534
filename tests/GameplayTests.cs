using System.Linq;
using UnityEngine;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Networking;
using WardMeBruh.Services;
using WardMeBruh.UI;
using Xunit;

namespace WardMeBruh.Tests
{
    /// <summary>Gameplay patches: doors, chests, portals, protections, perks, map pins, dome, stones.</summary>
    public class GameplayTests : WorldTest
    {
        private static readonly Vector3 WardPos = new Vector3(8, 0, 0);

        private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
        private static string Loc(string s) => Localization.instance.Localize(s);
        private string LastMessage => MessageHud.instance.m_messageLog.Select(m => m.Value).LastOrDefault();

        /// <summary>Gives a player a role in the ward, as the hub's roster does.</summary>
        private static void SetRole(PrivateArea ward, long playerId, WardRole role)
        {
            var assignments = WardRoleManager.GetRoleAssignments(Zdo(ward));
            assignments.SetRole(playerId, "P" + playerId, (int)role);
            WardRoleManager.SaveRoleAssignments(Zdo(ward), assignments);
        }

        /// <summary>The local player hands the ward to player 2002 and keeps the given role.</summary>
        private void GiveAway(PrivateArea ward, WardRole keep)
        {
            WardNetworkRouter.SendTransferOwnership(Zdo(ward).m_uid, 2002, "Other");
            StandInEngine.RunFrame();
            SetRole(ward, Player.GetPlayerID(), keep);
        }

        /// <summary>Attunes a rune's keystone to the ward (the hub's RPC) in a world whose boss for it has fallen.</summary>
        private static void Attune(PrivateArea ward, WardRune rune)
        {
            WardNetworkRouter.SendAttuneKeystone(Zdo(ward).m_uid, rune);
            ZoneSystem.instance.SetGlobalKey(ConfigRegistry.RuneConfigurations[rune].BossKeyConfig.Value);
            StandInEngine.RunFrame();
        }

        /// <summary>Switches a ward setting, as the hub's toggles do.</summary>
        private static void SetFeature(PrivateArea ward, int key, bool on)
        {
            WardNetworkRouter.SendWardBool(Zdo(ward).m_uid, key, on);
            StandInEngine.RunFrame();
        }

        private static BepInEx.Configuration.ConfigEntry<T> Setting<T>(string section, string key) => Boot.Plugin.Config.Bind(section, key, default(T));

        private static T Spawn<T>(string prefab, Vector3 position) where T : Component =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity).GetComponentInChildren<T>();

        /// <summary>The local player walks up to the object and presses E (with Shift held for the modifier).</summary>
        private void Use(Component target, bool modifier = false)
        {
            Player.transform.position = target.transform.position + new Vector3(1.5f, 0, 0);
            if (modifier) StandInEngine.PressKey(KeyCode.LeftShift);
            Press(KeyCode.E);
            if (modifier) { StandInEngine.ReleaseKey(KeyCode.LeftShift); StandInEngine.RunFrame(); }
        }

        [Fact]
        public void DoorsAndChestsFollowTheirMinimumRole()
        {
            var ward = PlaceWard(WardPos);
            var door = Place<Door>("wood_door", new Vector3(0, 0, 3));
            var chest = Place<Container>("piece_chest_wood", new Vector3(0, 0, -3));
            WardNetworkRouter.SendSetRoleLock(Zdo(door).m_uid, WardRole.Manager, true);
            GiveAway(ward, WardRole.Guest);

            Use(chest);
            Assert.Equal(Loc("$msg_privatezone"), LastMessage);
            Assert.False(InventoryGui.IsVisible());

            SetRole(ward, Player.GetPlayerID(), WardRole.Resident);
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
            var home = Place<TeleportWorld>("portal_wood", new Vector3(0, 0, 3));
            var away = Place<TeleportWorld>("portal_wood", new Vector3(60, 0, 0));
            home.SetText("home");
            away.SetText("home");
            GiveAway(ward, WardRole.Guest);

            Player.transform.position = away.transform.position;
            StandInEngine.RunFrame();
            Assert.Equal(Loc("$wmb_msg_portal_blocked_dest"), LastMessage);
            StandInEngine.RunSeconds(2f);
            Use(home);
            Assert.Contains("<color=#f87171>[", Hud.instance.m_hoverName.text);
            Player.transform.position = home.transform.position;
            StandInEngine.RunSeconds(1f);
            Assert.Single(MessageHud.instance.m_messageLog, m => m.Value == Loc("$wmb_msg_portal_blocked_local"));
            Assert.True(Vector3.Distance(Player.transform.position, home.transform.position) < 1f);

            SetRole(ward, Player.GetPlayerID(), WardRole.Resident);
            Use(home, modifier: true);
            Assert.True(EntityRenameDialog.Instance.IsOpen);
            EntityRenameDialog.Instance.Close();
            Player.transform.position = home.transform.position;
            StandInEngine.RunFrame();
            Assert.True(Vector3.Distance(Player.transform.position, away.transform.position) < 2f);
        }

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
            void Hit(Character target, Character attacker)
            {
                var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = 10f } };
                hit.SetAttacker(attacker);
                target.Damage(hit);
            }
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
    }
}
