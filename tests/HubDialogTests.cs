/*
 * Drives the ward hub's Access tab, its Other wards selector and the per-entity configuration
 * dialog with simulated clicks, key presses and gamepad input, then checks the values written to
 * the ZDOs of the placed chests, doors, portals and wards. Each test places pieces near the
 * player, opens the UI, and advances the simulated engine with RunFrame or RunSeconds before
 * asserting on ZDO values, button labels and focus. Role buttons move one step per click, so a
 * button that reads Resident writes Manager. Gamepad-only paths set StandInEngine.GamepadConnected
 * for a single press and clear it afterwards, so later input counts as keyboard again.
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
using WardMeBruh.Networking;
using WardMeBruh.Services;
using WardMeBruh.UI;

namespace WardMeBruh.Tests
{
    public class HubDialogTests : HubTest
    {
        [Fact]
        public void AccessCountsChestsDoorsAndCyclesTheirRolesAndDepot()
        {
            // One chest and one door are placed, so each Access badge should count exactly one.
            var chest = Place<Container>("piece_chest_wood", new Vector3(3, 0, 2));
            var door = Place<Door>("wood_door", new Vector3(3, 0, -2));
            var ward = OpenHub();
            Tab("Access");
            // The badges and rows are read only after one frame, which gives the newly selected
            // tab time to fill in.
            StandInEngine.RunFrame();
            Assert.Equal("1 chests", Badge("Containers detected"));
            Assert.Equal("1 doors", Badge("Doors detected"));
            // No portal was placed, so the portal badge is missing altogether instead of showing
            // zero.
            Assert.DoesNotContain(Texts(), t => t.text == "Portals detected");
            // A chest row has two buttons: the role at index 0 and the fuel depot toggle at index
            // 1.
            var chestButtons = RowButtons("$piece_chestwood");
            Assert.Equal("Resident", Label(chestButtons[0]));
            chestButtons[0].onClick.Invoke();
            chestButtons[1].onClick.Invoke();
            // The door's role starts at 0, so one click gives Resident, while the chest's one
            // click moves Resident to Manager.
            RowButtons("$piece_wooddoor")[0].onClick.Invoke();
            StandInEngine.RunFrame();
            Assert.Equal((int)WardRole.Manager, chest.m_nview.GetZDO().GetInt(WardZdoKeys.ContainerMinRole));
            Assert.True(chest.m_nview.GetZDO().GetBool(WardZdoKeys.ContainerIsFuel));
            Assert.Equal((int)WardRole.Resident, door.m_nview.GetZDO().GetInt(WardZdoKeys.DoorMinRole));
            // After the frame the rebuilt row shows the new role and a checked depot label.
            Assert.Equal(new[] { "Manager", "✔ Fuel depot" }, RowButtons("$piece_chestwood").Select(Label));
            Assert.Equal("Resident", Label(RowButtons("$piece_wooddoor")[0]));
        }

        [Fact]
        public void AccessPortalEnforcementAndRolesNeedPortalAccessUnlocked()
        {
            var portal = Place<TeleportWorld>("portal_wood", new Vector3(3, 0, 2));
            var ward = OpenHub();
            // Every portal control is used inside Unlocked, and the check after it shows that the
            // role written there is kept.
            Unlocked(() =>
            {
                Tab("Access");
                StandInEngine.RunFrame();
                Assert.Equal("1 portals", Badge("Portals detected"));
                // Enforcement is stored on the ward's own ZDO, not on the portal.
                ToggleOf("Enforce portal access").onClick.Invoke();
                StandInEngine.RunFrame();
                Assert.True(Zdo(ward).GetBool(WardZdoKeys.PortalAccess));
                // Only the start of the portals row label is matched, because the text goes on
                // past that word.
                var role = Row(Texts().First(t => t.name == "Label" && t.text.StartsWith("portals")).text).GetComponentInChildren<Button>();
                Assert.Equal("Resident", Label(role));
                role.onClick.Invoke();
                StandInEngine.RunFrame();
            });
            Assert.Equal((int)WardRole.Manager, portal.m_nview.GetZDO().GetInt(WardZdoKeys.PortalMinRole));
        }

        [Fact]
        public void OtherWardsListsOwnedWardsWithExtensionsAndManagesLoadedOnes()
        {
            // This ward stays within the loaded area.
            var far = PlaceWard(new Vector3(120, 0, 0));
            Player.PlacePiece(ZNetScene.instance.GetPrefab("guard_stone").GetComponent<Piece>(), new Vector3(400, 0, 0), Quaternion.identity);
            var gone = PrivateArea.m_allAreas.Last(); // beyond the loaded area: unloaded on the next frame
            // It is renamed before it unloads, so the selector can still list it by name.
            WardNetworkRouter.SendRenameWard(Zdo(gone).m_uid, "Gone");
            var home = PlaceWard(new Vector3(5, 0, 0));
            // The extension is placed near the home ward, which is the one the hub opens on.
            PlaceChild(new Vector3(1, 0, 0), extension: true);
            StandInEngine.RunFrame();
            WardNetworkRouter.SendRenameWard(Zdo(far).m_uid, "Far");
            // Unity's overloaded equality reports the unloaded, destroyed component as null.
            Assert.True(gone == null);
            Press(KeyCode.E);
            Btn("Other wards").onClick.Invoke();
            var modal = Hub.Panel.transform.Find("RemoteWardSelectorModal").gameObject;
            var rows = modal.GetComponentsInChildren<TMP_Text>().Where(t => t.name == "Label").Select(t => t.text).ToList();
            // Four rows are expected: the hub's ward, its extension, Far and Gone. The unloaded
            // ward's row still shows its distance.
            Assert.Equal(4, rows.Count);
            Assert.StartsWith("<b>Ward</b>", rows[0]); // the ward the hub is on, then its extension
            Assert.StartsWith("<color=#fcd34d><b>[Extension]</b></color>", rows[1]);
            Assert.Contains("400m away", rows[3]);
            // A Manage button belongs to the row whose label, two levels up, contains the given
            // name.
            Button Manage(string name) => modal.GetComponentsInChildren<Button>().FirstOrDefault(b => Label(b) == "Manage" && Label(b.transform.parent.parent).Contains(name));
            Assert.Null(Manage("[Extension]")); // the hub shows it already
            // Managing an unloaded ward closes the modal and shows a message instead of switching
            // wards.
            Manage("Gone").onClick.Invoke();
            Assert.False(modal.activeSelf);
            Assert.Equal("The ward is out of range", LastMessage);
            // The modal is opened again because the failed Manage closed it.
            Btn("Other wards").onClick.Invoke();
            Manage("Far").onClick.Invoke();
            Assert.Equal(Zdo(far).m_uid, Hub.ActiveWardId);
            // The title shows the managed ward's name in upper case.
            Assert.Equal("FAR", Label(Hub.Panel.transform.Find("TitleText")));
        }
    
        [Fact]
        public void OtherWardsClosesOnXBOrEscapeAndLeavesTheHubOpen()
        {
            OpenHub();
            // Each round reopens the selector with X and closes it with a different key, X
            // included.
            foreach (var key in new[] { KeyCode.JoystickButton2, KeyCode.JoystickButton1, KeyCode.Escape })
            {
                WithGamepad(() => Press(KeyCode.JoystickButton2)); // X opens it
                Assert.True(Hub.IsRemoteSelectorOpen);
                // Escape is pressed with no gamepad connected, X and B with one.
                StandInEngine.GamepadConnected = key != KeyCode.Escape;
                Press(key);
                StandInEngine.GamepadConnected = false;
                Assert.False(Hub.IsRemoteSelectorOpen, key.ToString());
                Assert.True(Hub.IsOpen, key.ToString());
                // Closing the selector must not also open the game menu.
                Assert.False(Menu.IsVisible());
            }
        }

        [Fact]
        public void EntityDialogRenamesAChestAndSetsItsRoleAndDepot()
        {
            PlaceWard(new Vector3(4, 0, 0));
            var chest = Place<Container>("piece_chest_wood", new Vector3(1, 0, 0));
            var zdo = chest.m_nview.GetZDO();
            Use(KeyCode.LeftShift);
            Assert.True(Dialog.IsOpen);
            Assert.Equal("CONFIGURE CHEST", Dialog.GetComponentsInChildren<TMP_Text>().First(t => t.name == "HeaderText").text);
            // Buttons are found by their current text, so these labels name the state before the
            // click.
            Btn("Resident", Dialog.gameObject).onClick.Invoke();
            StandInEngine.RunFrame();
            Btn("Not a fuel depot", Dialog.gameObject).onClick.Invoke();
            StandInEngine.RunFrame();
            Assert.Equal((int)WardRole.Manager, zdo.GetInt(WardZdoKeys.ContainerMinRole));
            Assert.True(zdo.GetBool(WardZdoKeys.ContainerIsFuel));
            // Once the depot is set, the button reads "Fuel depot".
            Assert.Equal("Fuel depot", Label(Btn("Fuel depot", Dialog.gameObject)));
            NameField.text = "Ore box";
            Btn("Save", Dialog.gameObject).onClick.Invoke();
            StandInEngine.RunFrame();
            Assert.False(Dialog.IsOpen);
            Assert.Equal("Ore box", zdo.GetString(WardZdoKeys.ContainerName));

            // Reopening the dialog fills the field with the saved name.
            Use(KeyCode.LeftShift);
            Assert.Equal("Ore box", NameField.text);
            NameField.text = "Wood box";
            WithGamepad(() => Press(KeyCode.JoystickButton2)); // X saves
            Assert.False(Dialog.IsOpen);
            Assert.Equal("Wood box", zdo.GetString(WardZdoKeys.ContainerName));

            // Half a second passes between a close and the next Use, as it does before every
            // reopen in these tests.
            StandInEngine.RunSeconds(0.5f);
            Use(KeyCode.LeftShift); // the name field has the focus: Enter saves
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
            Use(KeyCode.LeftShift);
            Assert.Equal("CONFIGURE DOOR", Dialog.GetComponentsInChildren<TMP_Text>().First(t => t.name == "HeaderText").text);
            // Both sides go through Loc, so a localized label and a token compare the same.
            Assert.Equal(Loc(WardRoleManager.GetRoleDisplayName(null, 0)), Loc(Label(Dialog.GetComponentsInChildren<Button>()[0])));
            Dialog.GetComponentsInChildren<Button>()[0].onClick.Invoke();
            StandInEngine.RunFrame();
            Assert.NotEqual(0, door.m_nview.GetZDO().GetInt(WardZdoKeys.DoorMinRole));
            NameField.text = "Gate";
            Btn("Cancel", Dialog.gameObject).onClick.Invoke();
            StandInEngine.RunFrame();
            Assert.False(Dialog.IsOpen);
            // Cancel drops the typed name, but the role clicked before it was already written.
            Assert.Equal("", door.m_nview.GetZDO().GetString(WardZdoKeys.DoorName));
            StandInEngine.RunSeconds(0.5f);
            // After the dialog closes and the delay passes, the player takes input again.
            Assert.True(Player.TakeInput());

            // The door is removed so that the next Use at the same spot reaches the portal.
            ZNetScene.instance.Destroy(door.gameObject);
            var portal = Place<TeleportWorld>("portal_wood", new Vector3(1, 0, 0));
            foreach (var key in new[] { KeyCode.Escape, KeyCode.JoystickButton1 })
            {
                StandInEngine.RunSeconds(0.5f);
                Use(KeyCode.LeftShift);
                Assert.True(Dialog.IsOpen, key.ToString());
                // The portal dialog hides the name field.
                Assert.False(NameField.gameObject.activeInHierarchy);
                // As in the selector test, Escape is pressed without a gamepad and B with one.
                StandInEngine.GamepadConnected = key != KeyCode.Escape;
                Press(key);
                StandInEngine.GamepadConnected = false;
                Assert.False(Dialog.IsOpen, key.ToString());
                Assert.False(Menu.IsVisible());
            }
            StandInEngine.RunSeconds(0.5f);
            Use(KeyCode.LeftShift);
            Btn("Resident", Dialog.gameObject).onClick.Invoke();
            // The portal's role starts at Resident, so one click writes Manager.
            Assert.Equal((int)WardRole.Manager, portal.m_nview.GetZDO().GetInt(WardZdoKeys.PortalMinRole));
        }
    
        [Fact]
        public void EntityDialogGamepadMovesFocusAndAPressesTheFocusedButton()
        {
            PlaceWard(new Vector3(4, 0, 0));
            var chest = Place<Container>("piece_chest_wood", new Vector3(1, 0, 0));
            var zdo = chest.m_nview.GetZDO();
            WithGamepad(() =>
            {
                Use(KeyCode.LeftShift);
                // With a gamepad, first focus lands on the role button.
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
                // Focus returns to the role button, whose label changed to Manager after the first
                // A press.
                Assert.Equal("Manager", Focused);
                // Pressing up from the top row of buttons reaches the name field.
                Press(KeyCode.JoystickButton12); // up to the name field
                Assert.NotNull(EventSystem.current.currentSelectedGameObject.GetComponent<InputField>());
                Press(KeyCode.JoystickButton1); // B
                Assert.False(Dialog.IsOpen);
            });
        }

        [Fact]
        public void HubGamepadMovesTheReticleThroughControlsSubmitsWithAAndYOpensAttunement()
        {
            var ward = OpenHub();
            // The hub is closed so that E reopens it while the gamepad is connected.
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
                // The deactivation is checked only after simulated time has passed.
                StandInEngine.RunSeconds(0.3f);
                Assert.False(ward.IsEnabled());
                Press(KeyCode.JoystickButton12); // d-pad up
                Assert.Equal("Save", Focused);
                // The stick is held for one frame and then released, so focus moves by one step.
                StandInEngine.GamepadLeftStick = new Vector2(0f, -1f); // the stick moves it too
                StandInEngine.RunFrame();
                StandInEngine.GamepadLeftStick = Vector2.zero;
                StandInEngine.RunFrame();
                // The button now reads Activate because the ward was disabled.
                Assert.Contains("Activate", Focused);
                StandInEngine.GamepadLeftStick = new Vector2(0f, 1f); // and back up
                StandInEngine.RunFrame();
                StandInEngine.GamepadLeftStick = Vector2.zero;
                StandInEngine.RunFrame();
                Assert.Equal("Save", Focused);
                Press(KeyCode.JoystickButton3); // Y
                Assert.True(Hub.IsAttunementViewOpen);
                // The tab bar is hidden while the attunement view is open.
                Assert.False(Hub.TabBar.activeSelf);
                Press(KeyCode.JoystickButton3);
                Assert.False(Hub.IsAttunementViewOpen);
                Unlocked(() =>
                {
                    Tab("Upkeep");
                    var threshold = SliderOf("Repair threshold");
                    threshold.value = 50f;
                    EventSystem.current.SetSelectedGameObject(threshold.gameObject);
                    Press(KeyCode.JoystickButton15); // d-pad right moves the 20-100 % slider by its step
                    // One step from 50 gives 55, so this slider's step is 5.
                    Assert.Equal(55f, threshold.value);
                });
            });
        }
    }
}
