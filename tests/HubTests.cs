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
        public void Explore()
        {
            var ward = OpenHub();
            foreach (var t in Hub.GetActiveTabRoot().GetComponentsInChildren<TextMeshProUGUI>()) _out.WriteLine(t.gameObject.name + ": [" + t.text+"]");
            var field = Row("Designation").GetComponentInChildren<InputField>();
            field.text = "Hall";
            Btn("Save", Row("Designation")).onClick.Invoke();
            StandInEngine.RunFrame();
            Hub.Close();
            Press(KeyCode.E);
            _out.WriteLine("open " + Hub.IsOpen + " " + ward.m_nview.GetZDO().GetString(WardZdoKeys.CustomName));
        }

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
    }
}
