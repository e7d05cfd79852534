using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Services;
using WardMeBruh.UI;

namespace WardMeBruh.Tests
{
    public class HubTests : WorldTest, System.IDisposable
    {
        private readonly ITestOutputHelper _out;
        public HubTests(ITestOutputHelper o) { _out = o; }

        /// <summary>The hub and dialog outlive the world, so a test leaves them shut.</summary>
        public new void Dispose()
        {
            StandInEngine.GamepadConnected = false;
            if (WardMainWindow.HasInstanceAndOpen) Hub.Close();
            if (EntityRenameDialog.HasInstanceAndOpen) EntityRenameDialog.Instance.Close();
            base.Dispose();
        }

        private static WardMainWindow Hub => WardMainWindow.Instance;
        private static ConfigEntry<bool> Progression => Boot.Plugin.Config.Bind("Progression System", "Enable Runic Attunement Progression", true);
        private static ConfigEntry<WardFontSizeMode> FontSize => Boot.Plugin.Config.Bind("Local Config", "UI Font Size", WardFontSizeMode.Small);

        private PrivateArea OpenHub(Vector3? at = null)
        {
            var ward = PlaceWard(at ?? new Vector3(2, 0, 0));
            Press(KeyCode.E);
            Tab("Overview");
            return ward;
        }

        private static void Tab(string name) => Hub.TabButtons.First(b => Text(b) == name).onClick.Invoke();

        /// <summary>The ward is another player's; the local player holds the role there.</summary>
        private void GiveRole(PrivateArea ward, WardRole role)
        {
            var zdo = ward.m_nview.GetZDO();
            zdo.Set(ZDOVars.s_creator, 555L);
            var assignments = WardRoleManager.GetRoleAssignments(zdo);
            assignments.SetRole(Player.GetPlayerID(), "Tester", (int)role);
            WardRoleManager.SaveRoleAssignments(zdo, assignments);
        }

        private static void WithGamepad(System.Action act)
        {
            StandInEngine.GamepadConnected = true;
            try { act(); } finally { StandInEngine.GamepadConnected = false; }
        }

        private static string Text(Component c) => c.GetComponentInChildren<TMP_Text>(true)?.text ?? "";
        /// <summary>A visible button in the hub whose label contains the text.</summary>
        private static Button Btn(string label, GameObject root = null) =>
            (root ?? Hub.Panel).GetComponentsInChildren<Button>().First(b => Text(b).Contains(label));
        /// <summary>The visible setting row labelled so.</summary>
        private static GameObject Row(string label) =>
            Hub.GetActiveTabRoot().GetComponentsInChildren<TextMeshProUGUI>().First(t => t.name == "Label" && t.text == label).transform.parent.gameObject;
        private static string Badge(string label) => Row(label).transform.Find("Controls").GetComponentsInChildren<TMP_Text>().First().text;
        private static string LastMessage => MessageHud.instance.m_messageLog.LastOrDefault().Value;

        [Fact]
        public void HubOpensTitledWithTheWardsNameAndItsTabsSwitch()
        {
            var ward = OpenHub();
            Assert.True(Hub.IsOpen);
            Assert.Equal("MY WARD", Text(Hub.Panel.transform.Find("TitleText")));
            Btn("Access").onClick.Invoke();
            Assert.Equal(3, Hub.CurrentTabIndex);
            Assert.Equal("Tab_Access", Hub.GetActiveTabRoot().name);

            StandInEngine.GamepadConnected = true;
            try
            {
                Press(KeyCode.JoystickButton5); // RB: Roster
                Assert.Equal(4, Hub.CurrentTabIndex);
                Press(KeyCode.JoystickButton4); // LB
                Press(KeyCode.JoystickButton4); // LB: Upkeep is hidden, so Defenses
                Assert.Equal(1, Hub.CurrentTabIndex);
            }
            finally { StandInEngine.GamepadConnected = false; }
        }

        [Fact]
        public void TabsShowOnlyToAPlayerHoldingOneOfTheirPermissions()
        {
            var ward = PlaceWard(new Vector3(2, 0, 0));
            string Shown() => string.Join(",", Hub.TabButtons.Where(b => b.gameObject.activeSelf).Select(Text));
            Press(KeyCode.E);
            Assert.Equal("Overview,Defenses,Access,Roster,Management", Shown());
            Progression.Value = false;
            try { Assert.Equal("Overview,Defenses,Upkeep,Access,Roster,Management", Shown()); }
            finally { Progression.Value = true; }
            Tab("Management");
            Hub.Close();

            GiveRole(ward, WardRole.Manager);
            Press(KeyCode.E);
            Assert.Equal("Overview,Access,Roster", Shown());
            Assert.Equal(0, Hub.CurrentTabIndex);
            Hub.Close();
            GiveRole(ward, WardRole.Resident);
            Press(KeyCode.E);
            Assert.Equal("Overview", Shown());
        }

        [Fact]
        public void FontSizeButtonCyclesSavesAndScalesText()
        {
            OpenHub();
            var label = Row("Owner").transform.Find("Label").GetComponent<TextMeshProUGUI>();
            float small = label.fontSize;
            Btn("Small").onClick.Invoke();
            Assert.Equal(WardFontSizeMode.Medium, FontSize.Value);
            Assert.Equal(small + 2, label.fontSize);
            StandInEngine.GamepadConnected = true;
            try { Press(KeyCode.JoystickButton8); }
            finally { StandInEngine.GamepadConnected = false; }
            Assert.Equal(WardFontSizeMode.Large, FontSize.Value);
            Assert.Equal(small + 4, label.fontSize);
            Btn("Large").onClick.Invoke();
            Assert.Equal(WardFontSizeMode.Small, FontSize.Value);
            Assert.Equal(small, label.fontSize);
        }

        [Fact]
        public void EscapeBMenuAndHubKeyCloseTheHubAndReleaseInput()
        {
            var ward = OpenHub();
            var controller = Player.GetComponent<PlayerController>();
            foreach (var key in new[] { KeyCode.Escape, KeyCode.JoystickButton1, KeyCode.JoystickButton7, KeyCode.E })
            {
                if (!Hub.IsOpen) Press(KeyCode.E);
                Assert.True(Hub.IsOpen);
                Assert.False(Player.TakeInput());
                Assert.False(controller.TakeInput());
                StandInEngine.GamepadConnected = key != KeyCode.Escape && key != KeyCode.E;
                try
                {
                    StandInEngine.PressKey(key);
                    StandInEngine.RunFrame();
                    Assert.False(Hub.IsOpen, key.ToString());
                    Assert.False(Menu.IsVisible(), key.ToString());
                    StandInEngine.ReleaseKey(key);
                    StandInEngine.RunSeconds(0.3f);
                }
                finally { StandInEngine.GamepadConnected = false; }
                Assert.True(Player.TakeInput());
                Assert.True(controller.TakeInput());
                Assert.False(Jotunn.Managers.GUIManager.InputBlocked);
            }
        }

        [Fact]
        public void OverviewRenamesTheWardWithSaveOrEnter()
        {
            var ward = OpenHub();
            var field = Row("Designation").GetComponentInChildren<InputField>();
            field.text = "  Keep  ";
            Btn("Save", Row("Designation")).onClick.Invoke();
            StandInEngine.RunFrame();
            Assert.Equal("Keep", ward.m_nview.GetZDO().GetString(WardZdoKeys.CustomName));

            Hub.Close();
            Press(KeyCode.E);
            Assert.Equal("KEEP", Text(Hub.Panel.transform.Find("TitleText")));

            field = Row("Designation").GetComponentInChildren<InputField>();
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(field.gameObject);
            field.text = "Hall";
            Press(KeyCode.Return);
            Assert.Equal("Hall", ward.m_nview.GetZDO().GetString(WardZdoKeys.CustomName));
        }

        [Fact]
        public void OverviewShowsOwnerClearanceAndSwitchesPower()
        {
            var ward = OpenHub();
            Assert.Equal("Tester", Badge("Owner"));
            Assert.Equal("[ Owner ]", Badge("Clearance"));
            Btn("Deactivate").onClick.Invoke();
            StandInEngine.RunSeconds(0.3f);
            Assert.False(ward.IsEnabled());
            Assert.Contains("Inactive", Badge("Power"));
            Btn("Activate").onClick.Invoke();
            StandInEngine.RunSeconds(0.3f);
            Assert.True(ward.IsEnabled());
        }
    
        private static ZDO Zdo(PrivateArea ward) => ward.m_nview.GetZDO();
        private static Slider SliderOf(string label) => Row(label).GetComponentInChildren<Slider>();
        private static Button ToggleOf(string label) => Row(label).GetComponentInChildren<Button>();

        /// <summary>Progression switched off for the body (all features unlocked), restored after.</summary>
        private static void Unlocked(System.Action act)
        {
            Progression.Value = false;
            try { act(); } finally { Progression.Value = true; }
        }

        [Fact]
        public void OverviewCardsListGrantedPermissionsAndUnlockedProtections()
        {
            var ward = OpenHub();
            StandInEngine.RunFrame();
            Assert.Equal("✔  Personnel", Badge("Governance"));
            Assert.Equal("-", Badge("No attunements yet"));
            Unlocked(() =>
            {
                StandInEngine.RunFrame();
                Assert.Equal("✖  Disabled", Badge("Weather roof"));
                Assert.False(Hub.GetActiveTabRoot().GetComponentsInChildren<TextMeshProUGUI>().Any(t => t.text == "No attunements yet"));
                Tab("Defenses");
                ToggleOf("Weather roof").onClick.Invoke();
                Tab("Overview");
                StandInEngine.RunFrame();
                Assert.Equal("✔  Active", Badge("Weather roof"));
            });
            Hub.Close();
            GiveRole(ward, WardRole.Resident);
            Press(KeyCode.E);
            StandInEngine.RunFrame();
            var labels = Hub.GetActiveTabRoot().GetComponentsInChildren<TextMeshProUGUI>().Where(t => t.name == "Label").Select(t => t.text).ToList();
            Assert.Contains("View Ward Hub", labels);
            Assert.DoesNotContain("Governance", labels);
            Assert.Equal("[ Resident ]", Badge("Clearance"));
            Assert.False(Row("Designation").GetComponentInChildren<InputField>(true).gameObject.activeSelf);
        }

        [Fact]
        public void DefensesRadiusSliderSendsTheRadiusAndUpdatesMarkerAndArea()
        {
            var ward = OpenHub();
            Tab("Defenses");
            var slider = SliderOf("Ward radius");
            Assert.Equal(15f, slider.maxValue); // no rune attuned yet
            slider.value = 10f;
            StandInEngine.RunFrame();
            Assert.Equal(10f, Zdo(ward).GetFloat(WardZdoKeys.Radius));
            Assert.Equal(10f, ward.m_areaMarker.m_radius);
            Assert.Equal("~314 m²", Badge("Land coverage"));
            slider.value = 40f;
            Assert.Equal(15f, Zdo(ward).GetFloat(WardZdoKeys.Radius));
        }

        [Fact]
        public void DefensesSlidersAndTogglesSendTheirValues()
        {
            var ward = OpenHub();
            Unlocked(() =>
            {
                Tab("Defenses");
                StandInEngine.RunFrame();
                SliderOf("Pushback force").value = 20f;
                SliderOf("Shock creatures").value = 30f;
                foreach (var label in new[] { "Ghost base", "Weather roof", "Water drain", "Max comfort", "Show shield dome", "Show perimeter ring" })
                    ToggleOf(label).onClick.Invoke();
                StandInEngine.RunFrame();
            });
            var zdo = Zdo(ward);
            Assert.Equal(20f, zdo.GetFloat(WardZdoKeys.PushbackForce));
            Assert.Equal(30f, zdo.GetFloat(WardZdoKeys.ShockCreatureDmg));
            Assert.True(zdo.GetBool(WardZdoKeys.GhostBase) && zdo.GetBool(WardZdoKeys.WeatherRoof) && zdo.GetBool(WardZdoKeys.WaterDrain) && zdo.GetBool(WardZdoKeys.MaxComfort));
            Assert.False(zdo.GetBool(WardZdoKeys.ShowShieldDome, true) || zdo.GetBool(WardZdoKeys.ShowPerimeterRing, true));
        }

        [Fact]
        public void DefensesRefuseAChangeWithoutPermissionOrUnlockAndSnapBack()
        {
            var ward = OpenHub();
            var mode = Boot.Plugin.Config.Bind("Progression System", "Progression Mode", ProgressionMode.Hybrid);
            mode.Value = ProgressionMode.RunicKeystones;
            try
            {
                Zdo(ward).Set(WardZdoKeys.AttunedRunes, (1 << (int)WardRune.Uruz) | (1 << (int)WardRune.Isa));
                Tab("Defenses");
                var snow = ToggleOf("Snow shield");
                Zdo(ward).Set(WardZdoKeys.AttunedRunes, 1 << (int)WardRune.Uruz); // Isa is lost while the tab is drawn
                snow.onClick.Invoke();
                Assert.False(Zdo(ward).GetBool(WardZdoKeys.SnowShield));
                Assert.False(snow.gameObject.activeInHierarchy);
                Assert.Equal("✖  Disabled", Text(snow));
                Assert.Equal("This feature is locked until its rune is attuned", LastMessage);
            }
            finally { mode.Value = ProgressionMode.Hybrid; Zdo(ward).Set(WardZdoKeys.AttunedRunes, 0); }
            Button ghost = null;
            Unlocked(() => { Tab("Defenses"); ghost = ToggleOf("Ghost base"); });

            Hub.Close();
            GiveRole(ward, WardRole.Manager);
            Unlocked(() =>
            {
                Press(KeyCode.E);
                Tab("Defenses");
                var roles = WardRoleManager.GetRoleDefinitions(Zdo(ward));
                roles.First(r => r.Id == (int)WardRole.Manager).RemovePermission("defenses.camouflage");
                WardRoleManager.SaveRoleDefinitions(Zdo(ward), roles);
                Assert.False(SliderOf("Ward radius").interactable);
                ghost.onClick.Invoke();
                ToggleOf("Weather roof").onClick.Invoke();
            });
            Assert.False(Zdo(ward).GetBool(WardZdoKeys.GhostBase));
            Assert.Equal("✖  Disabled", Text(ghost));
            Assert.True(Zdo(ward).GetBool(WardZdoKeys.WeatherRoof));
        }

        [Fact]
        public void SubWardDomeColourFollowsWheelBrightnessPresetsAndReset()
        {
            Unlocked(() =>
            {
                PlaceWard(new Vector3(5, 0, 0));
                var sub = PlaceWard(new Vector3(1, 0, 0));
                Btn("Place sub-ward", WardPlacementChoiceModal.Instance.gameObject).onClick.Invoke();
                StandInEngine.RunFrame();
                Press(KeyCode.E);
                Tab("Defenses");
                Btn("▼").onClick.Invoke();
                string Hex() => Zdo(sub).GetString(WardZdoKeys.DomeColor);
                var wheel = Hub.GetActiveTabRoot().GetComponentInChildren<global::WardMeBruh.UI.Elements.WardColorWheelPicker>();
                wheel.transform.parent.GetComponentInChildren<Slider>().value = 0.5f;
                Assert.Equal("#255680", Hex()); // the stored #47A6F5 at half brightness
                var press = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { position = wheel.transform.position + new Vector3(75f, 0f, 0f) };
                UnityEngine.EventSystems.ExecuteEvents.Execute(wheel.gameObject, press, UnityEngine.EventSystems.ExecuteEvents.pointerDownHandler);
                Assert.Equal("#008080", Hex());
                Hub.GetActiveTabRoot().GetComponentsInChildren<Button>().First(b => b.name == "Preset_2").onClick.Invoke();
                Assert.Equal("#" + ColorUtility.ToHtmlStringRGB(new Color(0.95f, 0.25f, 0.25f)), Hex());
                Btn("Reset color").onClick.Invoke();
                Assert.Equal("#" + ColorUtility.ToHtmlStringRGB(WardColorPalette.AetherIce), Hex());
            });
        }

        [Fact]
        public void UpkeepSwitchesAndSlidersSendTheirValues()
        {
            var ward = OpenHub();
            Unlocked(() =>
            {
                Tab("Upkeep");
                foreach (var label in new[] { "Area repair", "Auto-fuel", "Auto-close doors" }) ToggleOf(label).onClick.Invoke();
                SliderOf("Repair threshold").value = 50f;
                SliderOf("Auto-close delay").value = 12f;
                Hub.Close();
                Press(KeyCode.E);
                Tab("Upkeep");
                Assert.Equal("✔  Enabled", Text(ToggleOf("Auto-fuel")));
                Assert.Equal("50%", Row("Repair threshold").GetComponentsInChildren<TMP_Text>().First(t => t.name == "Readout").text);
            });
            var zdo = Zdo(ward);
            Assert.True(zdo.GetBool(WardZdoKeys.RepairEnabled) && zdo.GetBool(WardZdoKeys.AutoFuelEnabled) && zdo.GetBool(WardZdoKeys.AutoCloseDoors));
            Assert.Equal(0.5f, zdo.GetFloat(WardZdoKeys.RepairThreshold));
            Assert.Equal(12f, zdo.GetFloat(WardZdoKeys.AutoCloseDelay));
        }
    
        private static TMP_Text[] Texts() => Hub.GetActiveTabRoot().GetComponentsInChildren<TMP_Text>();
        /// <summary>The buttons of the setting row labelled so, in order.</summary>
        private static Button[] RowButtons(string label) => Row(label).GetComponentsInChildren<Button>();

        [Fact]
        public void AccessCountsChestsDoorsAndCyclesTheirRolesAndDepot()
        {
            var chest = Place<Container>("piece_chest_wood", new Vector3(3, 0, 2));
            var door = Place<Door>("wood_door", new Vector3(3, 0, -2));
            var ward = OpenHub();
            Tab("Access");
            StandInEngine.RunFrame();
            Assert.Equal("1 chests", Badge("Containers detected"));
            Assert.Equal("1 doors", Badge("Doors detected"));
            Assert.DoesNotContain(Texts(), t => t.text == "Portals detected");
            var chestButtons = RowButtons("$piece_chestwood");
            Assert.Equal("Resident", Text(chestButtons[0]));
            chestButtons[0].onClick.Invoke();
            chestButtons[1].onClick.Invoke();
            RowButtons("$piece_wooddoor")[0].onClick.Invoke();
            StandInEngine.RunFrame();
            Assert.Equal((int)WardRole.Manager, chest.m_nview.GetZDO().GetInt(WardZdoKeys.ContainerMinRole));
            Assert.True(chest.m_nview.GetZDO().GetBool(WardZdoKeys.ContainerIsFuel));
            Assert.Equal((int)WardRole.Resident, door.m_nview.GetZDO().GetInt(WardZdoKeys.DoorMinRole));
            Assert.Equal(new[] { "Manager", "✔ Fuel depot" }, RowButtons("$piece_chestwood").Select(Text));
            Assert.Equal("Resident", Text(RowButtons("$piece_wooddoor")[0]));
        }

        [Fact]
        public void AccessPortalEnforcementAndRolesNeedPortalAccessUnlocked()
        {
            var portal = Place<TeleportWorld>("portal_wood", new Vector3(3, 0, 2));
            var ward = OpenHub();
            Unlocked(() =>
            {
                Tab("Access");
                StandInEngine.RunFrame();
                Assert.Equal("1 portals", Badge("Portals detected"));
                ToggleOf("Enforce portal access").onClick.Invoke();
                StandInEngine.RunFrame();
                Assert.True(Zdo(ward).GetBool(WardZdoKeys.PortalAccess));
                var role = Row(Texts().First(t => t.name == "Label" && t.text.StartsWith("portals")).text).GetComponentInChildren<Button>();
                Assert.Equal("Resident", Text(role));
                role.onClick.Invoke();
                StandInEngine.RunFrame();
            });
            Assert.Equal((int)WardRole.Manager, portal.m_nview.GetZDO().GetInt(WardZdoKeys.PortalMinRole));
        }

        [Fact]
        public void OtherWardsListsOwnedWardsWithExtensionsAndManagesLoadedOnes()
        {
            var far = PlaceWard(new Vector3(120, 0, 0));
            Player.PlacePiece(ZNetScene.instance.GetPrefab("guard_stone").GetComponent<Piece>(), new Vector3(400, 0, 0), Quaternion.identity);
            var gone = PrivateArea.m_allAreas.Last(); // beyond the loaded area: unloaded on the next frame
            global::WardMeBruh.Networking.WardNetworkRouter.SendRenameWard(Zdo(gone).m_uid, "Gone");
            var home = PlaceWard(new Vector3(5, 0, 0));
            PlaceWard(new Vector3(1, 0, 0));
            Btn("Extend ward", WardPlacementChoiceModal.Instance.gameObject).onClick.Invoke();
            StandInEngine.RunFrame();
            global::WardMeBruh.Networking.WardNetworkRouter.SendRenameWard(Zdo(far).m_uid, "Far");
            Assert.True(gone == null);
            Press(KeyCode.E);
            Btn("Other wards").onClick.Invoke();
            var modal = Hub.Panel.transform.Find("RemoteWardSelectorModal").gameObject;
            var rows = modal.GetComponentsInChildren<TMP_Text>().Where(t => t.name == "Label").Select(t => t.text).ToList();
            Assert.Equal(4, rows.Count);
            Assert.StartsWith("<b>Ward</b>", rows[0]); // the ward the hub is on, then its extension
            Assert.StartsWith("<color=#fcd34d><b>[Extension]</b></color>", rows[1]);
            Assert.Contains("400m away", rows[3]);
            Button Manage(string name) => modal.GetComponentsInChildren<Button>().FirstOrDefault(b => Text(b) == "Manage" && Text(b.transform.parent.parent).Contains(name));
            Assert.Null(Manage("[Extension]")); // the hub shows it already
            Manage("Gone").onClick.Invoke();
            Assert.False(modal.activeSelf);
            Assert.Equal("The ward is out of range", LastMessage);
            Btn("Other wards").onClick.Invoke();
            Manage("Far").onClick.Invoke();
            Assert.Equal(Zdo(far).m_uid, Hub.ActiveWardId);
            Assert.Equal("FAR", Text(Hub.Panel.transform.Find("TitleText")));
        }
    
        [Fact]
        public void OtherWardsClosesOnXBOrEscapeAndLeavesTheHubOpen()
        {
            OpenHub();
            foreach (var key in new[] { KeyCode.JoystickButton2, KeyCode.JoystickButton1, KeyCode.Escape })
            {
                WithGamepad(() => Press(KeyCode.JoystickButton2)); // X opens it
                Assert.True(Hub.IsRemoteSelectorOpen);
                StandInEngine.GamepadConnected = key != KeyCode.Escape;
                Press(key);
                StandInEngine.GamepadConnected = false;
                Assert.False(Hub.IsRemoteSelectorOpen, key.ToString());
                Assert.True(Hub.IsOpen, key.ToString());
                Assert.False(Menu.IsVisible());
            }
        }

        private static EntityRenameDialog Dialog => EntityRenameDialog.Instance;
        private static InputField NameField => Dialog.GetComponentInChildren<InputField>(true);

        /// <summary>Use with a modifier (Shift) on the hovered object.</summary>
        private static void ConfigureHovered()
        {
            StandInEngine.PressKey(KeyCode.LeftShift);
            StandInEngine.RunFrame();
            Press(KeyCode.E);
            StandInEngine.ReleaseKey(KeyCode.LeftShift);
            StandInEngine.RunFrame();
        }

        [Fact]
        public void EntityDialogRenamesAChestAndSetsItsRoleAndDepot()
        {
            PlaceWard(new Vector3(4, 0, 0));
            var chest = Place<Container>("piece_chest_wood", new Vector3(1, 0, 0));
            var zdo = chest.m_nview.GetZDO();
            ConfigureHovered();
            Assert.True(Dialog.IsOpen);
            Assert.Equal("CONFIGURE CHEST", Dialog.GetComponentsInChildren<TMP_Text>().First(t => t.name == "HeaderText").text);
            Btn("Resident", Dialog.gameObject).onClick.Invoke();
            StandInEngine.RunFrame();
            Btn("Not a fuel depot", Dialog.gameObject).onClick.Invoke();
            StandInEngine.RunFrame();
            Assert.Equal((int)WardRole.Manager, zdo.GetInt(WardZdoKeys.ContainerMinRole));
            Assert.True(zdo.GetBool(WardZdoKeys.ContainerIsFuel));
            Assert.Equal("Fuel depot", Text(Btn("Fuel depot", Dialog.gameObject)));
            NameField.text = "Ore box";
            Btn("Save", Dialog.gameObject).onClick.Invoke();
            StandInEngine.RunFrame();
            Assert.False(Dialog.IsOpen);
            Assert.Equal("Ore box", zdo.GetString(WardZdoKeys.ContainerName));

            ConfigureHovered();
            Assert.Equal("Ore box", NameField.text);
            NameField.text = "Wood box";
            WithGamepad(() => Press(KeyCode.JoystickButton2)); // X saves
            Assert.False(Dialog.IsOpen);
            Assert.Equal("Wood box", zdo.GetString(WardZdoKeys.ContainerName));

            StandInEngine.RunSeconds(0.5f);
            ConfigureHovered(); // the name field has the focus: Enter saves
            NameField.text = "Coal box";
            Press(KeyCode.Return);
            Assert.False(Dialog.IsOpen);
            Assert.Equal("Coal box", zdo.GetString(WardZdoKeys.ContainerName));
        }

        [Fact]
        public void EntityDialogSetsDoorAndPortalRolesAndCancelEscapeBClose()
        {
            PlaceWard(new Vector3(4, 0, 0));
            var door = Place<Door>("wood_door", new Vector3(1, 0, 0));
            ConfigureHovered();
            Assert.Equal("CONFIGURE DOOR", Dialog.GetComponentsInChildren<TMP_Text>().First(t => t.name == "HeaderText").text);
            Dialog.GetComponentsInChildren<Button>()[0].onClick.Invoke();
            StandInEngine.RunFrame();
            Assert.NotEqual(0, door.m_nview.GetZDO().GetInt(WardZdoKeys.DoorMinRole));
            NameField.text = "Gate";
            Btn("Cancel", Dialog.gameObject).onClick.Invoke();
            StandInEngine.RunFrame();
            Assert.False(Dialog.IsOpen);
            Assert.Equal("", door.m_nview.GetZDO().GetString(WardZdoKeys.DoorName));
            StandInEngine.RunSeconds(0.5f);
            Assert.True(Player.TakeInput());

            ZNetScene.instance.Destroy(door.gameObject);
            var portal = Place<TeleportWorld>("portal_wood", new Vector3(1, 0, 0));
            foreach (var key in new[] { KeyCode.Escape, KeyCode.JoystickButton1 })
            {
                StandInEngine.RunSeconds(0.5f);
                ConfigureHovered();
                Assert.True(Dialog.IsOpen, key.ToString());
                Assert.False(NameField.gameObject.activeInHierarchy);
                StandInEngine.GamepadConnected = key != KeyCode.Escape;
                Press(key);
                StandInEngine.GamepadConnected = false;
                Assert.False(Dialog.IsOpen, key.ToString());
                Assert.False(Menu.IsVisible());
            }
            StandInEngine.RunSeconds(0.5f);
            ConfigureHovered();
            Btn("Resident", Dialog.gameObject).onClick.Invoke();
            Assert.Equal((int)WardRole.Manager, portal.m_nview.GetZDO().GetInt(WardZdoKeys.PortalMinRole));
        }
    
        private static string Focused => UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject is GameObject g && g ? Text(g.transform) : null;

        [Fact]
        public void EntityDialogGamepadMovesFocusAndAPressesTheFocusedButton()
        {
            PlaceWard(new Vector3(4, 0, 0));
            var chest = Place<Container>("piece_chest_wood", new Vector3(1, 0, 0));
            var zdo = chest.m_nview.GetZDO();
            WithGamepad(() =>
            {
                ConfigureHovered();
                Assert.Equal("Resident", Focused);
                Press(KeyCode.JoystickButton0); // A
                Assert.Equal((int)WardRole.Manager, zdo.GetInt(WardZdoKeys.ContainerMinRole));
                Press(KeyCode.JoystickButton15); // right
                Assert.Equal("Not a fuel depot", Focused);
                Press(KeyCode.JoystickButton0);
                Assert.True(zdo.GetBool(WardZdoKeys.ContainerIsFuel));
                Press(KeyCode.JoystickButton13); // down
                Assert.Contains("Cancel", Focused);
                Press(KeyCode.JoystickButton14); // left
                Assert.Contains("Save", Focused);
                Press(KeyCode.JoystickButton12); // up
                Assert.Equal("Manager", Focused);
                Press(KeyCode.JoystickButton12); // up to the name field
                Assert.NotNull(UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.GetComponent<InputField>());
                Press(KeyCode.JoystickButton1); // B
                Assert.False(Dialog.IsOpen);
            });
        }

        [Fact]
        public void HubGamepadMovesTheReticleThroughControlsSubmitsWithAAndYOpensAttunement()
        {
            var ward = OpenHub();
            Hub.Close();
            WithGamepad(() =>
            {
                Press(KeyCode.E);
                Assert.Equal("Save", Focused); // the field is skipped for first focus
                var reticle = Hub.Panel.transform.Find("FocusReticle").gameObject;
                Assert.True(reticle.activeSelf);
                Press(KeyCode.JoystickButton13); // d-pad down
                Assert.Contains("Deactivate", Focused);
                Press(KeyCode.JoystickButton0); // A
                StandInEngine.RunSeconds(0.3f);
                Assert.False(ward.IsEnabled());
                Press(KeyCode.JoystickButton12); // d-pad up
                Assert.Equal("Save", Focused);
                StandInEngine.GamepadLeftStick = new Vector2(0f, -1f); // the stick moves it too
                StandInEngine.RunFrame();
                StandInEngine.GamepadLeftStick = Vector2.zero;
                StandInEngine.RunFrame();
                Assert.Contains("Activate", Focused);
                Press(KeyCode.JoystickButton3); // Y
                Assert.True(Hub.IsAttunementViewOpen);
                Assert.False(Hub.TabBar.activeSelf);
                Press(KeyCode.JoystickButton3);
                Assert.False(Hub.IsAttunementViewOpen);
            });
        }
    }
}
