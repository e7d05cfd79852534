/*
 * Rune attunement is exercised through the ward hub and the network. ProgressionWorld adds helpers
 * that set plugin settings for one test and undo them in reverse order on Dispose, that give and
 * count keystones, and that read a ward's attuned-rune bit mask and level from its ZDO. It also
 * finds the hub's rune cards, channel bars, footer and radius slider by label or object name.
 * Tests press Attune, advance time with StandInEngine until the channel ends, and check the ward,
 * its extension, the inventory and the message shown. Network cases invoke the WMB_AttuneKeystone
 * and WMB_RegisterWard routed RPCs from connected peers to check what is accepted and relayed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using WardMeBruh.API;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Services;
using WardMeBruh.UI;

namespace WardMeBruh.Tests
{
    /// <summary>A world for the rune progression tests, with their helpers; settings a test
    /// changes are restored when it ends.</summary>
    public abstract class ProgressionWorld : WorldTest, IDisposable
    {
        /// <summary>
        /// This holds one undo action per Set call, run in reverse by Dispose.
        /// </summary>
        private readonly List<Action> _restore = new List<Action>();

        /// <summary>
        /// The flag is passed to WorldTest; ProgressionClientTests passes false to run as a client.
        /// </summary>
        protected ProgressionWorld(bool server = true) : base(server) { }

        public new void Dispose()
        {
            // Undo runs newest first, so a setting changed twice ends on its original value. For
            // example, Mode(RunicKeystones) then Mode(WorldBossKeys) undoes back to RunicKeystones
            // and then to the starting mode.
            for (int i = _restore.Count - 1; i >= 0; i--) _restore[i]();
            base.Dispose();
        }

        /// <summary>Sets a plugin setting for this test only, as the config manager would.</summary>
        protected void Set<T>(string section, string key, T value)
        {
            var entry = Setting(section, key, value);
            // The old value is captured before it is overwritten, so the undo restores what the
            // test started with.
            T old = entry.Value;
            _restore.Add(() => entry.Value = old);
            entry.Value = value;
        }

        protected void Mode(ProgressionMode mode) => Set("Progression System", "Progression Mode", mode);
        /// <summary>
        /// This hides WorldTest's Progression member, so inside these tests Progression is this
        /// method and its change is undone on Dispose.
        /// </summary>
        protected new void Progression(bool on) => Set("Progression System", "Enable Runic Attunement Progression", on);

        /// <summary>
        /// The item prefab is named after the rune's enum name, for example "WMB_Keystone_Fehu".
        /// </summary>
        protected static void GiveKeystone(WardRune rune, Inventory inventory) =>
            inventory.AddItem(ObjectDB.instance.GetItemPrefab("WMB_Keystone_" + rune), 1);

        /// <summary>
        /// Stacks are summed across slots, and items with no drop prefab are skipped.
        /// </summary>
        protected static int Keystones(Inventory inventory, WardRune rune) =>
            inventory.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "WMB_Keystone_" + rune).Sum(i => i.m_stack);

        /// <summary>
        /// Bit n is set when the rune with value n is attuned. Fehu alone gives 1, and Fehu with
        /// Uruz gives 3.
        /// </summary>
        protected static int Mask(PrivateArea ward) => ward.m_nview.GetZDO().GetInt(WardZdoKeys.AttunedRunes);
        protected static int Level(PrivateArea ward) => ward.m_nview.GetZDO().GetInt(WardZdoKeys.ProgressionLevel);

        /// <summary>
        /// All lookups below pass true, so they also find inactive cards, bars and footer parts.
        /// </summary>
        protected static Transform Hub => WardMainWindow.Instance.transform;
        protected static Button ButtonLabelled(string label) => Hub.GetComponentsInChildren<Button>(true).First(b => Label(b) == label);
        protected static Button FooterButton => ButtonLabelled("Ward Attunement");
        protected static TextMeshProUGUI FooterStatus => Hub.GetComponentsInChildren<TextMeshProUGUI>(true).First(t => t.name == "FooterStatusText");

        /// <summary>A rune card's channel bar; the card's Attune button is the last button before it.</summary>
        protected static Transform Bar(WardRune rune) => Find(Hub, "Tab_Attunement").GetComponentsInChildren<Transform>(true).Where(t => t.name == "ChannelBar").ElementAt((int)rune);
        /// <summary>
        /// The Attune button is the last button found under the bar's card.
        /// </summary>
        protected static Button Attune(WardRune rune) => Bar(rune).parent.GetComponentsInChildren<Button>(true).Last();

        /// <summary>The player stands next to the ward and presses E.</summary>
        protected void OpenHub(PrivateArea ward)
        {
            // An already open hub is closed through its X button first, so the E press below opens
            // it for the ward given.
            if (WardMainWindow.HasInstanceAndOpen) ButtonLabelled("X").onClick.Invoke();
            // The player is moved one unit from the ward so it is in range when E is pressed.
            Player.transform.position = ward.transform.position + new Vector3(-1, 0, 0);
            Press(KeyCode.E);
            Assert.True(WardMainWindow.HasInstanceAndOpen);
        }

        /// <summary>Opens the hub's attunement view through the footer button.</summary>
        protected void OpenAttunement(PrivateArea ward)
        {
            OpenHub(ward);
            FooterButton.onClick.Invoke();
        }

        /// <summary>
        /// This is the global key the tests set to meet Fehu's boss requirement.
        /// </summary>
        protected const string Fehu = "defeated_eikthyr";

        /// <summary>Attunes the rune at the ward through the hub with a keystone in the inventory.</summary>
        protected void AttuneViaHub(PrivateArea ward, WardRune rune)
        {
            GiveKeystone(rune, Player.GetInventory());
            OpenAttunement(ward);
            Attune(rune).onClick.Invoke();
            // 5.5 s covers the full channel: two seconds in, the bar reads "3.0s" left, so the
            // channel lasts 5 s.
            StandInEngine.RunSeconds(5.5f);
            Assert.NotEqual(0, Mask(ward) & (1 << (int)rune));
        }

        /// <summary>The hub's Defenses tab radius slider, on a freshly opened hub.</summary>
        protected Slider RadiusSlider(PrivateArea ward)
        {
            OpenHub(ward);
            ButtonLabelled("Defenses").onClick.Invoke();
            // The radius slider is the first slider on the Defenses tab.
            return Find(Hub, "Tab_Defenses").GetComponentsInChildren<Slider>(true).First();
        }

        /// <summary>Another player (a remote client) builds a ward and has the server register it.</summary>
        protected static PrivateArea OthersWard(StandInNetwork.RemotePeer remote, Vector3 position, float radius)
        {
            // The ZDO id carries the remote peer's uid, so the ward counts as created on that
            // client, and its creator fields name the remote player.
            var zdo = ZDOMan.instance.CreateNewZDO(new ZDOID(remote.Uid, 50u), position, "guard_stone".GetStableHashCode());
            zdo.Set(ZDOVars.s_creator, remote.PlayerID);
            zdo.Set(ZDOVars.s_creatorName, remote.PlayerName);
            zdo.Set(ZDOVars.s_enabled, true);
            zdo.Set(WardZdoKeys.Radius, radius);
            // The ward object is spawned from the prepared ZDO, so it starts with the remote
            // creator and radius.
            var ward = ZNetScene.instance.CreateObject(zdo).GetComponent<PrivateArea>();
            var pkg = new ZPackage();
            pkg.Write(zdo.m_uid);
            // The registration RPC is sent to this peer's uid as if from the remote; the frame
            // that follows lets it be handled.
            remote.InvokeRoutedRPC(ZNet.GetUID(), "WMB_RegisterWard", pkg);
            StandInEngine.RunFrame();
            return ward;
        }
    }

    /// <summary>Rune progression: attunement in the hub, unlock modes, radius limits, footer,
    /// keystone refunds and the public API.</summary>
    public class ProgressionTests : ProgressionWorld
    {
        [Fact]
        public void AttuningFehuTakesTheKeystoneAndWritesTheRuneToTheWardAndItsExtension()
        {
            var ward = PlaceWard(new Vector3(2, 0, 0));
            // The extension sits 12 units away and must receive the same runes as its parent.
            var ext = PlaceChild(new Vector3(2, 0, 12), extension: true);
            GiveKeystone(WardRune.Fehu, Player.GetInventory());
            // Setting the Fehu key meets the boss requirement, while the keystone meets the item
            // requirement.
            ZoneSystem.instance.SetGlobalKey(Fehu);
            OpenAttunement(ward);

            Attune(WardRune.Fehu).onClick.Invoke();
            StandInEngine.RunSeconds(2f);
            Assert.True(Bar(WardRune.Fehu).gameObject.activeInHierarchy);
            // After 2 s of a 5 s channel, 3.0 s are left and the fill is 2/5 = 0.4, compared to
            // one decimal place.
            Assert.Contains("3.0s", Bar(WardRune.Fehu).GetComponentInChildren<TextMeshProUGUI>().text);
            Assert.Equal(0.4f, Bar(WardRune.Fehu).GetComponentsInChildren<RectTransform>().First(t => t.name == "Fill").anchorMax.x, 1);
            // Nothing is written until the channel ends.
            Assert.Equal(0, Mask(ward));

            // 2 + 3.5 = 5.5 s passes the channel's end. The keystone is consumed, and the mask and
            // level are written to both ward and extension.
            StandInEngine.RunSeconds(3.5f);
            Assert.Equal(0, Keystones(Player.GetInventory(), WardRune.Fehu));
            Assert.Equal((1, 1), (Mask(ward), Level(ward)));
            Assert.Equal((1, 1), (Mask(ext), Level(ext)));
            Assert.False(WardMainWindow.HasInstanceAndOpen);
            Assert.Equal("Fehu Keystone attuned to this ward", LastMessage);
            Assert.Contains(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == "lightningAOE(Clone)");
        }

        [Fact]
        public void TheAttuneButtonRefusesAndSaysWhy()
        {
            var ward = PlaceWard(new Vector3(2, 0, 0));
            GiveKeystone(WardRune.Uruz, Player.GetInventory());
            // Only the gdking key is set, so Uruz is blocked by order and Fehu by its boss
            // requirement.
            ZoneSystem.instance.SetGlobalKey("defeated_gdking");
            OpenAttunement(ward);

            Attune(WardRune.Uruz).onClick.Invoke();
            // Refusals are checked in a fixed order: rune order, then the boss key, then the
            // keystone.
            Assert.Equal("The previous rune must be attuned first", LastMessage);
            Assert.Equal("REQUIRES RANK I: FEHU KEYSTONE", Label(Attune(WardRune.Uruz)));
            Attune(WardRune.Fehu).onClick.Invoke();
            Assert.Equal("The required boss has not been defeated", LastMessage);
            ZoneSystem.instance.SetGlobalKey(Fehu);
            Attune(WardRune.Fehu).onClick.Invoke();
            // The keystone held is Uruz's, so Fehu's keystone is missing.
            Assert.Equal("The rune's keystone is not in your inventory", LastMessage);
            // After a refusal the button is drawn non-interactable, and no channel bar is shown.
            Assert.False(Attune(WardRune.Fehu).interactable);
            Assert.False(Bar(WardRune.Fehu).gameObject.activeSelf);

            // WorldBossKeys needs no keystone and takes none.
            Mode(ProgressionMode.WorldBossKeys);
            OpenAttunement(ward);
            Attune(WardRune.Fehu).onClick.Invoke();
            StandInEngine.RunSeconds(5.5f);
            Assert.Equal(1, Mask(ward));
            // The only keystone held, Uruz's, is still there after Fehu attunes in this mode.
            Assert.Equal(1, Keystones(Player.GetInventory(), WardRune.Uruz));
        }

        [Fact]
        public void TheKeystoneComesFromTheEquippedBackpackWhenTheInventoryHasNone()
        {
            Mode(ProgressionMode.RunicKeystones);
            var ward = PlaceWard(new Vector3(2, 0, 0));
            var backpack = new ItemDrop.ItemData();
            // The shared name and Shoulder type are what the backpack lookup uses to treat this
            // item as an equipped backpack.
            backpack.m_shared.m_name = "$item_backpack_meadows";
            backpack.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shoulder;
            Player.EquipItem(backpack);
            // The keystone goes into the backpack's inventory, so the player's own inventory holds
            // none.
            AdventureBackpacks.API.Client.ABAPIClient.TryGetEquippedBackpackInventory(Player, out var pack);
            GiveKeystone(WardRune.Fehu, pack);
            OpenAttunement(ward);

            Attune(WardRune.Fehu).onClick.Invoke();
            StandInEngine.RunSeconds(5.5f);
            Assert.Equal(1, Mask(ward));
            Assert.Equal(0, Keystones(pack, WardRune.Fehu));
        }

        [Fact]
        public void AChannelCutShortAttunesNothing()
        {
            Mode(ProgressionMode.RunicKeystones);
            var ward = PlaceWard(new Vector3(2, 0, 0));
            GiveKeystone(WardRune.Fehu, Player.GetInventory());
            OpenAttunement(ward);
            Attune(WardRune.Fehu).onClick.Invoke();
            StandInEngine.RunSeconds(2f);
            // Closing the hub two seconds into the channel cancels it. The later 4 s pass the
            // original end time and still attune nothing or take the keystone.
            ButtonLabelled("X").onClick.Invoke();
            StandInEngine.RunSeconds(4f);
            Assert.Equal((0, 1), (Mask(ward), Keystones(Player.GetInventory(), WardRune.Fehu)));

            // The keystone leaves the inventory during the channel: its end attunes nothing.
            OpenAttunement(ward);
            Attune(WardRune.Fehu).onClick.Invoke();
            StandInEngine.RunSeconds(2f);
            // The keystone is the only item, so removing the first item removes it partway through
            // the channel.
            Player.GetInventory().RemoveItem(Player.GetInventory().GetAllItems().First().m_shared.m_name, 1);
            Assert.Equal(0, Keystones(Player.GetInventory(), WardRune.Fehu));
            StandInEngine.RunSeconds(4f);
            Assert.Equal(0, Mask(ward));
        }

        [Fact]
        public void WithoutTheAttunePermissionTheButtonRefuses()
        {
            var remote = StandInNetwork.ConnectClient(2, "Other", 2002, new Vector3(40, 0, 0));
            var ward = OthersWard(remote, new Vector3(2, 0, 0), 20f);
            // As a Resident the player can open the hub but lacks the attune right.
            SetRole(ward.m_nview.GetZDO(), Player.GetPlayerID(), "Tester", (int)WardRole.Resident);
            GiveKeystone(WardRune.Fehu, Player.GetInventory());
            ZoneSystem.instance.SetGlobalKey(Fehu);
            OpenAttunement(ward);

            Assert.False(Attune(WardRune.Fehu).interactable);
            // Even though the button is non-interactable, invoking it directly still refuses with
            // a message.
            Attune(WardRune.Fehu).onClick.Invoke();
            Assert.Equal("You do not have permission to attune this ward", LastMessage);
            Assert.False(Bar(WardRune.Fehu).gameObject.activeSelf);
        }

        [Fact]
        public void TheServerAppliesAClientsAttunementAndPassesItOn()
        {
            var ward = PlaceWard(new Vector3(2, 0, 0));
            var ext = PlaceChild(new Vector3(2, 0, 12), extension: true);
            var a = StandInNetwork.ConnectClient(2, "A", 2002, new Vector3(5, 0, 0));
            var b = StandInNetwork.ConnectClient(3, "B", 3003, new Vector3(6, 0, 0));
            void Send(StandInNetwork.RemotePeer peer, int rune)
            {
                var pkg = new ZPackage();
                // The package carries the extension's id; the rune lands on the parent ward too,
                // as the asserts show.
                pkg.Write(ext.m_nview.GetZDO().m_uid);
                pkg.Write(rune);
                peer.InvokeRoutedRPC(ZNet.GetUID(), "WMB_AttuneKeystone", pkg);
            }

            // Neither a player without the attune right nor a rune past the last one changes the ward.
            Send(a, (int)WardRune.Fehu);
            SetRole(ward, 2002, WardRole.Owner);
            // A is now Owner, but rune 40 lies past the last rune, so this send is refused too.
            Send(a, 40);
            Assert.Equal((0, 0), (Mask(ward), Level(ward)));
            // Refused requests are not relayed to other peers.
            Assert.Empty(b.ReceivedOf("WMB_AttuneKeystone"));

            // Now A holds the right and the rune is valid, so both the ward and its extension get
            // mask 1 and level 1.
            Send(a, (int)WardRune.Fehu);
            Assert.Equal((1, 1), (Mask(ward), Level(ward)));
            Assert.Equal((1, 1), (Mask(ext), Level(ext)));
            var passed = b.ReceivedOf("WMB_AttuneKeystone").Single().Parameters.ReadPackage();
            // The relayed package names the parent ward's id, not the extension's id that was
            // sent.
            Assert.Equal(ward.m_nview.GetZDO().m_uid, passed.ReadZDOID());
            // The sender gets no copy of its own request.
            Assert.Empty(a.ReceivedOf("WMB_AttuneKeystone"));
        }

        [Fact]
        public void UnlockModesDecideFeaturesAndTheRadiusLimit()
        {
            Mode(ProgressionMode.RunicKeystones);
            var ward = PlaceWard(new Vector3(2, 0, 0));
            var zdo = ward.m_nview.GetZDO();
            // With no rune, the radius limit is 15; attuning Fehu raises it to 25.
            Assert.Equal(15f, RadiusSlider(ward).maxValue);
            AttuneViaHub(ward, WardRune.Fehu);
            // This checks feature unlocks through the public API, straight from the ward's ZDO.
            bool Unlocked(WardFeature f) => WardMeBruhAPI.IsFeatureUnlocked(zdo, f);

            Assert.True(Unlocked(WardFeature.AutoCloseDoors));
            Assert.False(Unlocked(WardFeature.PortalAccess));
            Assert.Equal(25f, RadiusSlider(ward).maxValue);

            // WorldBossKeys ignores the attuned rune: AutoCloseDoors locks again until its boss
            // key, and the limit drops back to 15.
            Mode(ProgressionMode.WorldBossKeys);
            Assert.False(Unlocked(WardFeature.AutoCloseDoors));
            Assert.Equal(15f, RadiusSlider(ward).maxValue);
            ZoneSystem.instance.SetGlobalKey("defeated_gdking");
            // The gdking key unlocks PortalAccess and raises the limit to 40 in this mode.
            Assert.True(Unlocked(WardFeature.PortalAccess));
            Assert.Equal(40f, RadiusSlider(ward).maxValue);

            Mode(ProgressionMode.Hybrid);
            // Hybrid wants both rune and key. The gdking key alone no longer opens PortalAccess,
            // and AutoCloseDoors waits for the Fehu key although Fehu is attuned.
            Assert.False(Unlocked(WardFeature.PortalAccess));
            Assert.False(Unlocked(WardFeature.AutoCloseDoors));
            ZoneSystem.instance.SetGlobalKey(Fehu);
            Assert.True(Unlocked(WardFeature.AutoCloseDoors));
            Assert.Equal(25f, RadiusSlider(ward).maxValue);
            Set("Server Settings", "Max Ward Radius", 20f);
            // The server's Max Ward Radius caps the rune limit: 25 becomes 20.
            Assert.Equal(20f, RadiusSlider(ward).maxValue);

            Progression(false);
            // With progression off, every feature is unlocked and the server maximum alone sets
            // the limit.
            Assert.True(Unlocked(WardFeature.FastTravel));
            Set("Server Settings", "Max Ward Radius", 60f);
            Assert.Equal(60f, RadiusSlider(ward).maxValue);
        }

        [Fact]
        public void TheRadiusSliderKeepsTheSpacingToOtherPlayersWards()
        {
            Progression(false);
            Set("Server Settings", "Ward Separation Distance", 30f);
            var remote = StandInNetwork.ConnectClient(2, "Other", 2002, new Vector3(80, 0, 0));
            // The other ward's centre is 80 from this ward's centre, its radius is 10, and the
            // separation is 30. The slider's limit comes out at 40, and 40 is accepted as sent.
            OthersWard(remote, new Vector3(82, 0, 0), 10f);
            var ward = PlaceWard(new Vector3(2, 0, 0));

            var slider = RadiusSlider(ward);
            Assert.Equal(40f, slider.maxValue);
            slider.value = 40f;
            Assert.Equal(40f, ward.m_nview.GetZDO().GetFloat(WardZdoKeys.Radius));
        }

        [Fact]
        public void TheFooterShowsTheRankAndGlowsWhenTheNextRuneIsReady()
        {
            Mode(ProgressionMode.RunicKeystones);
            var ward = PlaceWard(new Vector3(2, 0, 0));
            var ext = PlaceChild(new Vector3(2, 0, 12), extension: true);
            OpenHub(ward);
            Assert.Contains("None", FooterStatus.text);
            var footerText = FooterButton.GetComponentInChildren<TextMeshProUGUI>();
            // With no rune ready, the footer text keeps its plain beige.
            Assert.Equal(WardColorPalette.ValheimBeige, footerText.color);

            AttuneViaHub(ward, WardRune.Fehu);
            // Holding the next rune's keystone after Fehu turns the footer gold.
            GiveKeystone(WardRune.Uruz, Player.GetInventory());
            OpenHub(ward);
            Assert.Contains("Rank I (Fehu Keystone)", FooterStatus.text);
            Assert.Equal(WardColorPalette.GoldAmber, footerText.color);

            Progression(false);
            // The footer status is redrawn live when progression is switched off, without
            // reopening.
            Assert.False(FooterStatus.gameObject.activeInHierarchy);
            Progression(true);
            OpenHub(ext);
            // The extension shows its parent's rank, but its footer button text is hidden.
            Assert.Contains("Rank I (Fehu Keystone)", FooterStatus.text);
            Assert.False(footerText.gameObject.activeInHierarchy);
        }

        [Fact]
        public void DestroyingAnAttunedWardDropsItsKeystonesAndClearsItsRunes()
        {
            Mode(ProgressionMode.RunicKeystones);
            var ward = PlaceWard(new Vector3(2, 0, 0));
            // The ZDO is held before removal, so the cleared keys can still be read afterwards.
            var zdo = ward.m_nview.GetZDO();
            AttuneViaHub(ward, WardRune.Fehu);
            AttuneViaHub(ward, WardRune.Uruz);

            // Removal drops one keystone per attuned rune, named after each keystone prefab.
            ward.GetComponent<WearNTear>().Remove();
            StandInEngine.RunFrame();
            var drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Select(d => d.name).ToList();
            Assert.Contains("WMB_Keystone_Fehu(Clone)", drops);
            Assert.Contains("WMB_Keystone_Uruz(Clone)", drops);
            Assert.Equal((0, 0), (zdo.GetInt(WardZdoKeys.AttunedRunes), zdo.GetInt(WardZdoKeys.ProgressionLevel)));
        }

        [Fact]
        public void AnExtensionDropsNoKeystonesOfItsParent()
        {
            Mode(ProgressionMode.RunicKeystones);
            var ward = PlaceWard(new Vector3(2, 0, 0));
            var ext = PlaceChild(new Vector3(2, 0, 12), extension: true);
            AttuneViaHub(ward, WardRune.Fehu);
            // Removing an extension drops no keystones and leaves the parent's runes untouched.
            ext.GetComponent<WearNTear>().Remove();
            StandInEngine.RunFrame();
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.name.StartsWith("WMB_Keystone"));
            Assert.Equal(1, Mask(ward));
        }

        [Fact]
        public void ThePublicApiAnswersFromTheWard()
        {
            Mode(ProgressionMode.RunicKeystones);
            var ward = PlaceWard(new Vector3(2, 0, 0));
            AttuneViaHub(ward, WardRune.Fehu);
            // (5, 0, 5) falls within the ward's radius, while a point 300 away is covered by no
            // ward and reads as nothing attuned.
            var inside = new Vector3(5, 0, 5);
            var outside = new Vector3(300, 0, 0);

            Assert.True(WardMeBruhAPI.IsProgressionEnabled());
            Assert.True(WardMeBruhAPI.IsRuneAttuned(inside, WardRune.Fehu));
            Assert.False(WardMeBruhAPI.IsRuneAttuned(inside, WardRune.Uruz));
            Assert.False(WardMeBruhAPI.IsRuneAttuned(outside, WardRune.Fehu));
            Assert.Equal(1, WardMeBruhAPI.GetAttunedMask(inside));
            Assert.Equal(0, WardMeBruhAPI.GetAttunedMask(outside));
            Assert.True(WardMeBruhAPI.IsFeatureUnlocked(inside, WardFeature.AutoCloseDoors));
            Assert.False(WardMeBruhAPI.IsFeatureUnlocked(inside, WardFeature.PortalAccess));

            Progression(false);
            Assert.False(WardMeBruhAPI.IsProgressionEnabled());
            // With progression off, every feature counts as unlocked, whatever runes are attuned.
            Assert.True(WardMeBruhAPI.IsFeatureUnlocked(inside, WardFeature.PortalAccess));
        }
    }

    public class ProgressionClientTests : ProgressionWorld
    {
        /// <summary>
        /// The world runs as a client, so attunement is sent to the server and not only applied
        /// locally.
        /// </summary>
        public ProgressionClientTests() : base(server: false) { }

        [Fact]
        public void AClientSendsItsAttunementToTheServer()
        {
            Mode(ProgressionMode.RunicKeystones);
            // The single server peer records what this client sends.
            var server = StandInNetwork.Peers.Single(p => p.IsServer);
            var ward = PlaceWard(new Vector3(2, 0, 0));
            AttuneViaHub(ward, WardRune.Fehu);

            // The sent package holds the ward's id followed by the rune's value.
            var sent = server.ReceivedOf("WMB_AttuneKeystone").Single().Parameters.ReadPackage();
            Assert.Equal((ward.m_nview.GetZDO().m_uid, (int)WardRune.Fehu), (sent.ReadZDOID(), sent.ReadInt()));

            // The client takes an attunement the server passes on, and none from another peer.
            void Attune(StandInNetwork.RemotePeer peer, WardRune rune)
            {
                var pkg = new ZPackage();
                pkg.Write(ward.m_nview.GetZDO().m_uid);
                pkg.Write((int)rune);
                peer.InvokeRoutedRPC(ZNet.GetUID(), "WMB_AttuneKeystone", pkg);
            }
            // An attunement from another client is ignored, so the mask stays 1.
            Attune(StandInNetwork.ConnectClient(5, "Other", 5005, new Vector3(40, 0, 0)), WardRune.Uruz);
            Assert.Equal(1, Mask(ward));
            // The same request from the server is applied: Fehu and Uruz give 1 | 2 = 3.
            Attune(server, WardRune.Uruz);
            Assert.Equal(3, Mask(ward));
        }
    }
}
