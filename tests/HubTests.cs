/*
 * The ward hub is driven the way a player would use it. HubTest opens the hub by placing a ward
 * and pressing E, and it switches tabs by clicking the tab button with a matching label. It finds
 * setting rows by the text of their "Label" child, and takes badges, sliders and toggles from
 * those rows. HubTests then exercises each tab with clicks, slider values, key presses and gamepad
 * buttons, and checks both what the UI shows and what is written to the ward's ZDO. The hub and
 * rename dialog are singletons shared across tests, so Dispose must shut them.
 */
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Services;
using WardMeBruh.UI;

namespace WardMeBruh.Tests
{
    /// <summary>A world test driving the ward hub and its dialogs as a player does; its helpers find
    /// controls by their labels.</summary>
    public abstract class HubTest : WorldTest, System.IDisposable
    {
        /// <summary>The hub and dialog outlive the world, so a test leaves them shut.</summary>
        public new void Dispose()
        {
            // This is cleared first so that a gamepad flag left set by a failed assertion does not
            // change how the next test's key presses are read.
            StandInEngine.GamepadConnected = false;
            // Both windows are shut before base.Dispose tears the world down, so they close while
            // the ward they show still exists.
            CloseHub();
            // Many tests never create the rename dialog, so Close is called only when an instance
            // exists and is open.
            if (EntityRenameDialog.HasInstanceAndOpen) EntityRenameDialog.Instance.Close();
            // Because this class re-implements IDisposable, a call through the interface reaches
            // this method rather than WorldTest's, and it then chains to the base.
            base.Dispose();
        }

        /// <summary>
        /// This is re-read on every access, so helpers always see the current singleton rather than
        /// a stale reference.
        /// </summary>
        protected static WardMainWindow Hub => WardMainWindow.Instance;
        /// <summary>
        /// This is the local font-size entry, looked up by section and key with Small as the
        /// default; the font test reads its Value after each click to follow the cycle.
        /// </summary>
        protected static ConfigEntry<WardFontSizeMode> FontSize => Setting("Local Config", "UI Font Size", WardFontSizeMode.Small);

        /// <summary>
        /// The ward sits two units along x so the player is in range when E is pressed. Overview is
        /// selected explicitly, so a test starts there whatever tab the hub last showed.
        /// </summary>
        protected PrivateArea OpenHub()
        {
            var ward = PlaceWard(new Vector3(2, 0, 0));
            Press(KeyCode.E);
            Tab("Overview");
            return ward;
        }

        /// <summary>
        /// The label must match exactly, and the button's onClick is invoked as a mouse click
        /// would. First throws if no tab carries that label.
        /// </summary>
        protected static void Tab(string name) => Hub.TabButtons.First(b => Label(b) == name).onClick.Invoke();

        /// <summary>The ward is another player's; the local player holds the role there.</summary>
        protected void GiveRole(PrivateArea ward, WardRole role)
        {
            // Overwriting the creator takes ownership away from the local player, so the role
            // written next is the only right that player has on this ward.
            var zdo = ward.m_nview.GetZDO();
            zdo.Set(ZDOVars.s_creator, 555L);
            SetRole(zdo, Player.GetPlayerID(), "Tester", (int)role);
        }

        /// <summary>A visible button in the hub whose label contains the text.</summary>
        protected static Button Btn(string label, GameObject root = null) =>
            (root ?? Hub.Panel).GetComponentsInChildren<Button>().First(b => Label(b).Contains(label));
        /// <summary>The visible setting row labelled so.</summary>
        protected static GameObject Row(string label) =>
            Hub.GetActiveTabRoot().GetComponentsInChildren<TextMeshProUGUI>().First(t => t.name == "Label" && t.text == label).transform.parent.gameObject;
        /// <summary>
        /// This is the value text of a row: the first TMP_Text under its "Controls" child. A row
        /// with no such child makes Find return null and the call throw.
        /// </summary>
        protected static string Badge(string label) => Row(label).transform.Find("Controls").GetComponentsInChildren<TMP_Text>().First().text;

        /// <summary>
        /// A row is expected to hold a single slider, so the first one found is the row's control.
        /// </summary>
        protected static Slider SliderOf(string label) => Row(label).GetComponentInChildren<Slider>();
        /// <summary>
        /// A toggle row's state button is its first button; its label reads like "✔  Enabled" or "✖
        /// Disabled".
        /// </summary>
        protected static Button ToggleOf(string label) => Row(label).GetComponentInChildren<Button>();

        /// <summary>
        /// Value texts are included as well as labels, so tests can assert that a text such as "No
        /// attunements yet" has gone.
        /// </summary>
        protected static TMP_Text[] Texts() => Hub.GetActiveTabRoot().GetComponentsInChildren<TMP_Text>();
        /// <summary>The buttons of the setting row labelled so, in order.</summary>
        protected static Button[] RowButtons(string label) => Row(label).GetComponentsInChildren<Button>();

        protected static EntityRenameDialog Dialog => EntityRenameDialog.Instance;
        /// <summary>
        /// Passing true finds the field even while the dialog or field is inactive.
        /// </summary>
        protected static InputField NameField => Dialog.GetComponentInChildren<InputField>(true);

        /// <summary>
        /// The `&amp;&amp; g` check uses Unity's object truth test, so a destroyed selected object
        /// yields null rather than a label.
        /// </summary>
        protected static string Focused => EventSystem.current.currentSelectedGameObject is GameObject g && g ? Label(g.transform) : null;

    }

    /// <summary>
    /// Each test opens its own hub, and HubTest.Dispose closes it afterwards, so results do not
    /// depend on test order.
    /// </summary>
    public class HubTests : HubTest
    {
        [Fact]
        public void HubOpensTitledWithTheWardsNameAndItsTabsSwitch()
        {
            var ward = OpenHub();
            Assert.True(Hub.IsOpen);
            // A ward with no custom name is titled "MY WARD"; the title is shown in upper case.
            Assert.Equal("MY WARD", Label(Hub.Panel.transform.Find("TitleText")));
            Btn("Access").onClick.Invoke();
            // Tab indices count every tab, hidden or not: Overview 0, Defenses 1, Upkeep 2, Access
            // 3, Roster 4. Access is therefore 3.
            Assert.Equal(3, Hub.CurrentTabIndex);
            Assert.Equal("Tab_Access", Hub.GetActiveTabRoot().name);

            WithGamepad(() =>
            {
                Press(KeyCode.JoystickButton5); // RB: Roster
                Assert.Equal(4, Hub.CurrentTabIndex);
                Press(KeyCode.JoystickButton4); // LB
                // Starting from Roster (4), the first LB reaches Access (3). The second LB skips
                // the hidden Upkeep (2) and lands on Defenses (1).
                Press(KeyCode.JoystickButton4); // LB: Upkeep is hidden, so Defenses
                Assert.Equal(1, Hub.CurrentTabIndex);
            });
        }

        [Fact]
        public void TabsShowOnlyToAPlayerHoldingOneOfTheirPermissions()
        {
            var ward = PlaceWard(new Vector3(2, 0, 0));
            // This joins the labels of the active tab buttons in order, so the string compares
            // both which tabs are visible and where they sit.
            string Shown() => string.Join(",", Hub.TabButtons.Where(b => b.gameObject.activeSelf).Select(Label));
            Press(KeyCode.E);
            // With progression on, Upkeep stays hidden for this owner.
            Assert.Equal("Overview,Defenses,Access,Roster,Management", Shown());
            // The finally block puts progression back even if the assertion fails, since later
            // steps in this test expect Upkeep to be hidden.
            Progression.Value = false;
            try { Assert.Equal("Overview,Defenses,Upkeep,Access,Roster,Management", Shown()); }
            finally { Progression.Value = true; }
            // Management is left selected on purpose. Reopening for a Manager, who cannot see it,
            // must then fall back to index 0.
            Tab("Management");
            Hub.Close();

            GiveRole(ward, WardRole.Manager);
            Press(KeyCode.E);
            Assert.Equal("Overview,Access,Roster", Shown());
            Assert.Equal(0, Hub.CurrentTabIndex);
            Hub.Close();
            // GiveRole overwrites the local player's role, so the Manager tabs disappear and only
            // Overview remains for a Resident.
            GiveRole(ward, WardRole.Resident);
            Press(KeyCode.E);
            Assert.Equal("Overview", Shown());
        }

        [Fact]
        public void FontSizeButtonCyclesSavesAndScalesText()
        {
            OpenHub();
            // This is the Owner row's label text, a plain text whose size shows the scaling.
            var label = Row("Owner").transform.Find("Label").GetComponent<TextMeshProUGUI>();
            float small = label.fontSize;
            // The button's label names the current mode, so "Small" finds it before the first
            // click. Each step adds 2 to the base size: Medium is small + 2, Large is small + 4.
            Btn("Small").onClick.Invoke();
            Assert.Equal(WardFontSizeMode.Medium, FontSize.Value);
            Assert.Equal(small + 2, label.fontSize);
            // LS on a gamepad advances the same cycle as clicking the button.
            WithGamepad(() => Press(KeyCode.JoystickButton8)); // LS
            Assert.Equal(WardFontSizeMode.Large, FontSize.Value);
            Assert.Equal(small + 4, label.fontSize);
            // From Large the cycle wraps back to Small and the original size.
            Btn("Large").onClick.Invoke();
            Assert.Equal(WardFontSizeMode.Small, FontSize.Value);
            Assert.Equal(small, label.fontSize);
        }

        [Fact]
        public void EscapeBMenuAndHubKeyCloseTheHubAndReleaseInput()
        {
            var ward = OpenHub();
            var controller = Player.GetComponent<PlayerController>();
            var hubKey = Setting("Local Config", "Open Ward Hub Keybind", new KeyboardShortcut(KeyCode.E));
            // Each close key is tried in turn. F also checks that a rebound hub key closes the
            // hub.
            foreach (var key in new[] { KeyCode.Escape, KeyCode.JoystickButton1, KeyCode.JoystickButton7, KeyCode.E, KeyCode.F })
            {
                // The hub key is rebound to F only for the F pass, so that pass opens and closes
                // with F.
                hubKey.Value = new KeyboardShortcut(key == KeyCode.F ? KeyCode.F : KeyCode.E);
                if (!Hub.IsOpen) Press(hubKey.Value.MainKey); // E opens through Use, another key through the player's update
                Assert.True(Hub.IsOpen);
                // While the hub is open, both the player and its controller must refuse input.
                Assert.False(Player.TakeInput());
                Assert.False(controller.TakeInput());
                // Escape and E run with no gamepad flagged; the joystick buttons and F run with
                // one.
                StandInEngine.GamepadConnected = key != KeyCode.Escape && key != KeyCode.E;
                try
                {
                    StandInEngine.PressKey(key);
                    StandInEngine.RunFrame();
                    Assert.False(Hub.IsOpen, key.ToString());
                    // A close key must not also open the game menu behind the hub; this matters
                    // for Escape in particular.
                    Assert.False(Menu.IsVisible(), key.ToString());
                    StandInEngine.ReleaseKey(key);
                    // Time runs after the key is released before input is checked, so input is
                    // expected back by then, not on the frame the hub closes.
                    StandInEngine.RunSeconds(0.3f);
                }
                finally { StandInEngine.GamepadConnected = false; }
                Assert.True(Player.TakeInput());
                Assert.True(controller.TakeInput());
                Assert.False(Jotunn.Managers.GUIManager.InputBlocked);
            }
            // The keybind setting persists beyond this test, so it is set back to E.
            hubKey.Value = new KeyboardShortcut(KeyCode.E);
        }

        [Fact]
        public void OverviewRenamesTheWardWithSaveOrEnter()
        {
            var ward = OpenHub();
            var field = Row("Designation").GetComponentInChildren<InputField>();
            // The padding checks that Save trims the name: "  Keep  " is stored as "Keep".
            field.text = "  Keep  ";
            Btn("Save", Row("Designation")).onClick.Invoke();
            // The write is checked one frame after the click.
            StandInEngine.RunFrame();
            Assert.Equal("Keep", ward.m_nview.GetZDO().GetString(WardZdoKeys.CustomName));

            Hub.Close();
            Press(KeyCode.E);
            // The title reflects the stored name in upper case: "Keep" is shown as "KEEP".
            Assert.Equal("KEEP", Label(Hub.Panel.transform.Find("TitleText")));

            // The field is looked up again on the reopened hub.
            field = Row("Designation").GetComponentInChildren<InputField>();
            // The field is selected first so that Return is taken as submitting it.
            EventSystem.current.SetSelectedGameObject(field.gameObject);
            field.text = "Hall";
            Press(KeyCode.Return);
            Assert.Equal("Hall", ward.m_nview.GetZDO().GetString(WardZdoKeys.CustomName));
        }

        [Fact]
        public void OverviewShowsOwnerClearanceAndSwitchesPower()
        {
            var ward = OpenHub();
            // The Owner badge shows the creator's name, and Clearance shows the local player's
            // role in brackets.
            Assert.Equal("Tester", Badge("Owner"));
            Assert.Equal("[ Owner ]", Badge("Clearance"));
            Btn("Deactivate").onClick.Invoke();
            // Time runs before each check, because the power state is read from the ward
            // afterwards.
            StandInEngine.RunSeconds(0.3f);
            Assert.False(ward.IsEnabled());
            Assert.Contains("Inactive", Badge("Power"));
            Btn("Activate").onClick.Invoke();
            StandInEngine.RunSeconds(0.3f);
            Assert.True(ward.IsEnabled());
        }
    
        [Fact]
        public void OverviewCardsListGrantedPermissionsAndUnlockedProtections()
        {
            var ward = OpenHub();
            StandInEngine.RunFrame();
            // The owner's Governance card lists the Personnel permission as granted.
            Assert.Equal("✔  Personnel", Badge("Governance"));
            // Before any protection is unlocked, a placeholder row with "-" stands in the
            // protection list.
            Assert.Equal("-", Badge("No attunements yet"));
            Unlocked(() =>
            {
                StandInEngine.RunFrame();
                // Once unlocked, Weather roof is listed even while off, and the placeholder row
                // disappears.
                Assert.Equal("✖  Disabled", Badge("Weather roof"));
                Assert.DoesNotContain(Texts(), t => t.text == "No attunements yet");
                Tab("Defenses");
                // The toggle is switched on the Defenses tab, and the Overview card must follow
                // after a frame.
                ToggleOf("Weather roof").onClick.Invoke();
                Tab("Overview");
                StandInEngine.RunFrame();
                Assert.Equal("✔  Active", Badge("Weather roof"));
            });
            Hub.Close();
            GiveRole(ward, WardRole.Resident);
            Press(KeyCode.E);
            StandInEngine.RunFrame();
            // Only row labels are collected, so the asserts test which permission and card rows
            // exist, not their values.
            var labels = Hub.GetActiveTabRoot().GetComponentsInChildren<TextMeshProUGUI>().Where(t => t.name == "Label").Select(t => t.text).ToList();
            Assert.Contains("View Ward Hub", labels);
            Assert.DoesNotContain("Governance", labels);
            Assert.Equal("[ Resident ]", Badge("Clearance"));
            // A Resident sees the Power row without a switch.
            Assert.Empty(Row("Power").GetComponentsInChildren<Button>()); // no core.power: no switch
            // Passing true finds the rename field even though it is inactive; a Resident cannot
            // rename.
            Assert.False(Row("Designation").GetComponentInChildren<InputField>(true).gameObject.activeSelf);
        }

        [Fact]
        public void DefensesRadiusSliderSendsTheRadiusAndUpdatesMarkerAndArea()
        {
            var ward = OpenHub();
            Tab("Defenses");
            var slider = SliderOf("Ward radius");
            // With no rune attuned, the slider tops out at 15.
            Assert.Equal(15f, slider.maxValue); // no rune attuned yet
            slider.value = 10f;
            StandInEngine.RunFrame();
            Assert.Equal(10f, Zdo(ward).GetFloat(WardZdoKeys.Radius));
            Assert.Equal(10f, ward.m_areaMarker.m_radius);
            // The coverage is π·r² rounded: π·10² ≈ 314.16, shown as "~314 m²".
            Assert.Equal("~314 m²", Badge("Land coverage"));
            slider.value = 40f;
            // A Slider clamps a value above maxValue, so 40 becomes 15, and 15 is what reaches the
            // ZDO.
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
                // These slider values are written straight to the ward's ZDO keys.
                SliderOf("Pushback force").value = 20f;
                SliderOf("Shock creatures").value = 30f;
                // The first four toggles start off and the two display toggles start on, so one
                // click each flips them to the states asserted below.
                foreach (var label in new[] { "Ghost base", "Weather roof", "Water drain", "Max comfort", "Show shield dome", "Show perimeter ring" })
                    ToggleOf(label).onClick.Invoke();
                StandInEngine.RunFrame();
            });
            var zdo = Zdo(ward);
            Assert.Equal(20f, zdo.GetFloat(WardZdoKeys.PushbackForce));
            Assert.Equal(30f, zdo.GetFloat(WardZdoKeys.ShockCreatureDmg));
            Assert.True(zdo.GetBool(WardZdoKeys.GhostBase) && zdo.GetBool(WardZdoKeys.WeatherRoof) && zdo.GetBool(WardZdoKeys.WaterDrain) && zdo.GetBool(WardZdoKeys.MaxComfort));
            // A default of true is passed, so a missing key would read true and fail; only a
            // stored false passes.
            Assert.False(zdo.GetBool(WardZdoKeys.ShowShieldDome, true) || zdo.GetBool(WardZdoKeys.ShowPerimeterRing, true));
        }

        [Fact]
        public void DefensesRefuseAChangeWithoutPermissionOrUnlockAndSnapBack()
        {
            var ward = OpenHub();
            var mode = Setting("Progression System", "Progression Mode", ProgressionMode.Hybrid);
            // RunicKeystones makes Snow shield depend on the Isa rune. The finally block restores
            // Hybrid and clears the runes.
            mode.Value = ProgressionMode.RunicKeystones;
            try
            {
                // Each rune sets the bit at its enum value, so this mask holds Uruz and Isa.
                Zdo(ward).Set(WardZdoKeys.AttunedRunes, (1 << (int)WardRune.Uruz) | (1 << (int)WardRune.Isa));
                Tab("Defenses");
                var snow = ToggleOf("Snow shield");
                Zdo(ward).Set(WardZdoKeys.AttunedRunes, 1 << (int)WardRune.Uruz); // Isa is lost while the tab is drawn
                // This button was drawn while Isa was attuned, so clicking it tests the check made
                // at click time, not at draw time.
                snow.onClick.Invoke();
                Assert.False(Zdo(ward).GetBool(WardZdoKeys.SnowShield));
                // A refused toggle also hides itself and snaps its label back to Disabled.
                Assert.False(snow.gameObject.activeInHierarchy);
                Assert.Equal("✖  Disabled", Label(snow));
                Assert.Equal("This feature is locked until its rune is attuned", LastMessage);
            }
            finally { mode.Value = ProgressionMode.Hybrid; Zdo(ward).Set(WardZdoKeys.AttunedRunes, 0); }
            Button ghost = null;
            // This Ghost base button is captured under the owner and clicked later as a Manager,
            // so it is a button drawn before the permission changed.
            Unlocked(() => { Tab("Defenses"); ghost = ToggleOf("Ghost base"); });

            Hub.Close();
            GiveRole(ward, WardRole.Manager);
            Unlocked(() =>
            {
                Press(KeyCode.E);
                Tab("Defenses");
                var roles = WardRoleManager.GetRoleDefinitions(Zdo(ward));
                // The permission is removed after the tab is drawn, so the old button must still
                // be refused on click.
                roles.First(r => r.Id == (int)WardRole.Manager).RemovePermission("defenses.camouflage");
                WardRoleManager.SaveRoleDefinitions(Zdo(ward), roles);
                // The Manager cannot change the radius, so the slider is drawn non-interactable.
                Assert.False(SliderOf("Ward radius").interactable);
                ghost.onClick.Invoke();
                ToggleOf("Weather roof").onClick.Invoke();
            });
            Assert.False(Zdo(ward).GetBool(WardZdoKeys.GhostBase));
            Assert.Equal("✖  Disabled", Label(ghost));
            // Weather roof was not affected, so the Manager's change to it still goes through.
            Assert.True(Zdo(ward).GetBool(WardZdoKeys.WeatherRoof));
        }

        [Fact]
        public void SubWardDomeColourFollowsWheelBrightnessPresetsAndReset()
        {
            Unlocked(() =>
            {
                PlaceWard(new Vector3(5, 0, 0));
                // The child is placed with extension false, which gives it a dome colour of its
                // own under the Defenses tab.
                var sub = PlaceChild(new Vector3(1, 0, 0), extension: false);
                StandInEngine.RunFrame();
                Press(KeyCode.E);
                Tab("Defenses");
                // This button expands the colour section so the wheel and its brightness slider
                // exist to be found.
                Btn("▼").onClick.Invoke();
                string Hex() => Zdo(sub).GetString(WardZdoKeys.DomeColor);
                var wheel = Hub.GetActiveTabRoot().GetComponentInChildren<global::WardMeBruh.UI.Elements.WardColorWheelPicker>();
                // The slider next to the wheel controls brightness; each change writes the colour
                // to the sub-ward's ZDO at once.
                wheel.transform.parent.GetComponentInChildren<Slider>().value = 0.5f;
                Assert.Equal("#255680", Hex()); // the stored #47A6F5 at half brightness
                // A pointer-down 75 units to the right of the wheel's centre picks a hue while
                // keeping the brightness.
                var press = new PointerEventData(EventSystem.current) { position = wheel.transform.position + new Vector3(75f, 0f, 0f) };
                ExecuteEvents.Execute(wheel.gameObject, press, ExecuteEvents.pointerDownHandler);
                Assert.Equal("#008080", Hex());
                // Presets are found by object name, since they have no text label.
                Hub.GetActiveTabRoot().GetComponentsInChildren<Button>().First(b => b.name == "Preset_2").onClick.Invoke();
                Assert.Equal("#" + ColorUtility.ToHtmlStringRGB(new Color(0.95f, 0.25f, 0.25f)), Hex());
                Btn("Reset color").onClick.Invoke();
                // Reset writes the palette's AetherIce colour back.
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
                // These three toggles start off, so one click turns each on.
                foreach (var label in new[] { "Area repair", "Auto-fuel", "Auto-close doors" }) ToggleOf(label).onClick.Invoke();
                SliderOf("Repair threshold").value = 50f;
                SliderOf("Auto-close delay").value = 12f;
                // The hub is reopened so the asserts below read values drawn from stored state,
                // not the controls just changed.
                Hub.Close();
                Press(KeyCode.E);
                Tab("Upkeep");
                Assert.Equal("✔  Enabled", Label(ToggleOf("Auto-fuel")));
                // The readout shows the threshold as a percent, while the ZDO stores a fraction:
                // 50 becomes 0.5.
                Assert.Equal("50%", Row("Repair threshold").GetComponentsInChildren<TMP_Text>().First(t => t.name == "Readout").text);
            });
            var zdo = Zdo(ward);
            Assert.True(zdo.GetBool(WardZdoKeys.RepairEnabled) && zdo.GetBool(WardZdoKeys.AutoFuelEnabled) && zdo.GetBool(WardZdoKeys.AutoCloseDoors));
            Assert.Equal(0.5f, zdo.GetFloat(WardZdoKeys.RepairThreshold));
            Assert.Equal(12f, zdo.GetFloat(WardZdoKeys.AutoCloseDelay));
        }
    }
}
