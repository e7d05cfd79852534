/*
 * Runs a single configuration dialog for doors, chests and portals. The dialog is created on first
 * use under Jotunn's front GUI canvas, built once in Awake, and then kept hidden. Each OpenFor
 * method re-points the shared state at one entity: it reads that entity's network object, decides
 * from the covering ward or the piece creator whether the local player may change settings,
 * rearranges the buttons and blocks game input. While the dialog is open, Update freezes the
 * player, handles cancel and runs gamepad focus. The role and depot buttons write straight to the
 * entity's network object and send a network message, while Save only sends rename messages and
 * then closes. Close hides the panel, clears several buttons and unblocks input one frame later;
 * the click handlers share _lastSubmitFrame so that one press acts at most once per frame.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using TMPro;
using Jotunn.Managers;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Networking;
using WardMeBruh.Services;

namespace WardMeBruh.UI
{
    /// <summary>
    /// Configuration dialog for doors, chests and portals: custom name, minimum role and fuel depot flag.
    /// Built entirely in code on a wood panel.
    /// </summary>
    public class EntityRenameDialog : MonoBehaviour
    {
        /// <summary>
        /// Backing field for Instance. It is set in Awake and cleared in OnDestroy only while it
        /// still points at this component.
        /// </summary>
        private static EntityRenameDialog _instance;

        public static EntityRenameDialog Instance
        {
            get
            {
                // The dialog is created only when not headless and when the front canvas exists.
                // Otherwise this returns null, so callers must check the result. AddComponent on
                // the new, active host runs Awake at once, which stores the instance and builds
                // the panel.
                if (_instance == null && !GUIManager.IsHeadless() && GUIManager.CustomGUIFront != null)
                {
                    var host = new GameObject("EntityRenameDialog_Host");
                    host.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
                    _instance = host.AddComponent<EntityRenameDialog>();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Holds Time.frameCount from the latest Close call. It stays -1 until the dialog has been
        /// closed once.
        /// </summary>
        public static int LastClosedFrame { get; private set; } = -1;

        private GameObject _panel;
        private InputField _nameInput;
        private TextMeshProUGUI _headerText;
        private Button _roleBtn;
        private TextMeshProUGUI _roleTxt;
        private Button _depotBtn;
        private TextMeshProUGUI _depotTxt;
        private Button _saveBtn;
        private Button _cancelBtn;
        private TextMeshProUGUI _saveBtnTxt;
        private TextMeshProUGUI _cancelBtnTxt;
        private GameObject _gamepadLegend;
        private GameObject _focusReticle;
        private Selectable _focusedSelectable;

        /// <summary>
        /// Network id of the entity being edited. The click handlers use it to look the object up
        /// again instead of keeping a reference to it.
        /// </summary>
        private ZDOID _activeEntityId;
        private ConfigEntityType _entityType;
        /// <summary>
        /// Tracks whether this dialog has asked GUIManager to block input, so that repeated opens
        /// do not stack block requests.
        /// </summary>
        private bool _isInputBlocked;
        /// <summary>
        /// Ward found around the entity when it was opened, or null. It decides the permission
        /// rule, the role labels and whether the depot toggle is allowed.
        /// </summary>
        private PrivateArea _coveringWard;
        private bool _canManage;
        /// <summary>
        /// Frame in which a click handler last acted. OnRoleClicked, OnDepotClicked and
        /// OnSaveClicked compare against it and stamp it, so each of them acts at most once per
        /// frame.
        /// </summary>
        private int _lastSubmitFrame = -1;

        public bool IsOpen => _panel != null && _panel.activeSelf;
        /// <summary>
        /// Checks the dialog's state without creating it, unlike Instance.
        /// </summary>
        public static bool HasInstanceAndOpen => _instance != null && _instance.IsOpen;

        private void Awake()
        {
            _instance = this;
            Build();
        }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
            // Releases the input block if the host is destroyed while the dialog is open;
            // otherwise game input could stay blocked.
            SetInputBlocked(false);
        }

        /// <summary>
        /// Blocking calls GUIManager.BlockInput only on the first request. For example, opening for
        /// a door and then for a chest without closing blocks once. Unblocking always forces the
        /// release, even when the flag is already false.
        /// </summary>
        private void SetInputBlocked(bool block)
        {
            if (block)
            {
                if (!_isInputBlocked)
                {
                    _isInputBlocked = true;
                    GUIManager.BlockInput(true);
                }
            }
            else
            {
                _isInputBlocked = false;
                WardInputHelper.ForceUnblockInput();
            }
        }

        private void Update()
        {
            if (!IsOpen) return;

            // Lock player locomotion/actions while QoL dialog is active
            if (Player.m_localPlayer != null)
            {
                // Passes a zero movement vector with every action flag false, every frame, for as
                // long as the panel is shown.
                Player.m_localPlayer.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            }

            // Cancel / Escape / Back
            if (Input.GetKeyDown(KeyCode.Escape) ||
                ZInput.GetKeyDown(KeyCode.Escape, true) ||
                (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) ||
                WardGamepadNavHelper.IsButtonDownB() ||
                (ZInput.instance != null && (ZInput.GetButtonDown("JoyMenu") || ZInput.GetButtonDown("JoyRadialClose"))))
            {
                // Returns right after closing, so the gamepad branch does not act on the now
                // hidden panel in the same frame.
                Close();
                return;
            }

            if (WardGamepadNavHelper.IsGamepadActive())
            {
                // Focus falls back to the role button when nothing is focused or the focused
                // control was hidden, for example the name field on a portal.
                if (_focusedSelectable == null || !_focusedSelectable.gameObject.activeInHierarchy)
                {
                    SetFocus(_roleBtn);
                }

                // Handle Gamepad X button shortcut (Save)
                if (WardGamepadNavHelper.IsButtonDownX())
                {
                    OnSaveClicked();
                    // Returns so the X press is not also read as navigation in this frame.
                    return;
                }

                HandleGamepadNavigation();
            }
            else
            {
                // Outside gamepad mode the reticle is detached and hidden.
                WardGamepadNavHelper.AttachFocusReticle(_focusReticle, null);
            }
        }

        private void SetFocus(Selectable target)
        {
            // Null or inactive targets are ignored and the current focus is kept.
            if (target == null || !target.gameObject.activeInHierarchy) return;

            // If transitioning away from an active input field, make sure it deactivates properly
            if (_focusedSelectable != null && _focusedSelectable != target)
            {
                if (_focusedSelectable is InputField field)
                {
                    field.DeactivateInputField();
                }
            }

            // The focus is recorded before selection so that HandleGamepadNavigation's grid lookup
            // follows it. The control is selected in the EventSystem and through Select, and it
            // also gets the gamepad colours and the reticle.
            _focusedSelectable = target;

            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(target.gameObject);
            }

            target.Select();
            WardGamepadNavHelper.ApplyGamepadColorBlock(target);
            WardGamepadNavHelper.AttachFocusReticle(_focusReticle, target);
        }

        private void HandleGamepadNavigation()
        {
            // The frame check stops one A press from firing twice: the button's own onClick
            // handlers stamp _lastSubmitFrame, so a click already dispatched this frame (by the
            // event system's submit) is not dispatched again here, and one dispatched here is not
            // re-run by a later submit. Stamping here too would make those handlers refuse it.
            if (WardGamepadNavHelper.IsButtonDownA() && Time.frameCount != _lastSubmitFrame)
            {
                // If focused on Input Field, pressing A activates text editing
                if (_focusedSelectable is InputField field && field == _nameInput && _nameInput.interactable)
                {
                    // A on the name field only starts text editing; typing and leaving the field
                    // are handled by the field itself.
                    _nameInput.ActivateInputField();
                    return;
                }
                // If focused on a Button, dispatch click
                else if (_focusedSelectable is Button btn && btn.interactable)
                {
                    btn.onClick?.Invoke();
                    // If the focused button is not interactable, neither branch runs and the press
                    // falls through to the direction check.
                    return;
                }
            }

            if (!WardGamepadNavHelper.GetDirectionInput(out bool up, out bool down, out bool left, out bool right))
            {
                // With no direction pressed this frame, focus stays where it is.
                return;
            }

            bool hasNameInput = _nameInput != null && _nameInput.gameObject.activeInHierarchy;
            bool hasDepotBtn = _depotBtn != null && _depotBtn.gameObject.activeInHierarchy;

            // The controls form a fixed grid: the name field on top, role and depot in the middle,
            // save and cancel at the bottom. In each branch the checks run in order, so when
            // several directions are reported, up wins over down and down over left or right.
            Selectable next = _focusedSelectable;

            if (_focusedSelectable == _nameInput)
            {
                // From the name field only down moves; sideways presses are ignored.
                if (down)
                {
                    next = _roleBtn;
                }
            }
            else if (_focusedSelectable == _roleBtn)
            {
                if (up && hasNameInput) next = _nameInput;
                else if (down) next = _saveBtn;
                else if (right && hasDepotBtn) next = _depotBtn;
            }
            else if (_focusedSelectable == _depotBtn)
            {
                if (up && hasNameInput) next = _nameInput;
                else if (down) next = _cancelBtn;
                else if (left) next = _roleBtn;
            }
            else if (_focusedSelectable == _saveBtn)
            {
                if (up) next = _roleBtn;
                else if (right) next = _cancelBtn;
            }
            else if (_focusedSelectable == _cancelBtn)
            {
                // Up from cancel goes to depot when depot is shown, otherwise to role. For a door,
                // cancel plus up lands on role.
                if (up) next = hasDepotBtn ? _depotBtn : _roleBtn;
                else if (left) next = _saveBtn;
            }
            else
            {
                // Focus that is not one of the five controls is pulled back to the role button.
                next = _roleBtn;
            }

            // SetFocus runs only on a real change. It also rejects inactive targets, so moving
            // toward a hidden control leaves focus unchanged.
            if (next != null && next != _focusedSelectable)
            {
                SetFocus(next);
            }
        }

        /// <summary>
        /// Runs only from the OpenFor methods, so the labels show the input mode detected when the
        /// dialog was opened. It reads ZInput.IsGamepadActive, while Update uses
        /// WardGamepadNavHelper.IsGamepadActive.
        /// </summary>
        private void RefreshKeyhints()
        {
            bool gamepadActive = ZInput.IsGamepadActive();

            if (_saveBtnTxt != null)
            {
                string glyphX = WardGamepadNavHelper.GetGamepadGlyph("X");
                // In gamepad mode the X glyph is put before the localized Save label, and the B
                // glyph before Cancel.
                _saveBtnTxt.text = gamepadActive ? $"{glyphX} {"$wmb_save".Localize()}" : "$wmb_save".Localize();
            }
            if (_cancelBtnTxt != null)
            {
                string glyphB = WardGamepadNavHelper.GetGamepadGlyph("B");
                _cancelBtnTxt.text = gamepadActive ? $"{glyphB} {"$wmb_cancel".Localize()}" : "$wmb_cancel".Localize();
            }
            if (_gamepadLegend != null)
            {
                _gamepadLegend.SetActive(gamepadActive);
                if (gamepadActive)
                {
                    var txt = _gamepadLegend.GetComponent<TextMeshProUGUI>();
                    if (txt != null)
                    {
                        string glyphDpad = WardGamepadNavHelper.GetGamepadGlyph("DPad");
                        string glyphA = WardGamepadNavHelper.GetGamepadGlyph("A");
                        string glyphX = WardGamepadNavHelper.GetGamepadGlyph("X");
                        string glyphB = WardGamepadNavHelper.GetGamepadGlyph("B");
                        // Replaces the bracketed placeholder legend set in Build with the glyph
                        // version each time the dialog opens with a gamepad.
                        txt.text = $"<color=#e2d6b5>{glyphDpad} Navigate   {glyphA} Select/Toggle   {glyphX} Save   {glyphB} Cancel</color>";
                    }
                }
            }
        }

        /// <summary>
        /// Creates every child once, with positions given relative to the panel's centre or bottom
        /// edge. The OpenFor methods later move and resize the role and depot buttons. The panel
        /// ends hidden.
        /// </summary>
        private void Build()
        {
            var parchmentFont = UIFonts.GetPrimaryFont();

            // Create wood panel 480x260
            _panel = GUIManager.Instance.CreateWoodpanel(transform,
                                                         new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                                                         Vector2.zero, 480f, 260f, draggable: true);
            _panel.name = "EntityRenameDialog";

            // 1. Header text ($wmb_dialog_configure)
            var headerGo = new GameObject("HeaderText", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(global::WardMeBruh.UI.WardTextElement));
            headerGo.transform.SetParent(_panel.transform, false);
            var hRect = headerGo.GetComponent<RectTransform>();
            hRect.anchorMin = new Vector2(0.5f, 1f);
            hRect.anchorMax = new Vector2(0.5f, 1f);
            hRect.pivot = new Vector2(0.5f, 1f);
            hRect.anchoredPosition = new Vector2(0f, -22f);
            hRect.sizeDelta = new Vector2(420f, 28f);
            _headerText = headerGo.GetComponent<TextMeshProUGUI>();
            _headerText.font = parchmentFont;
            _headerText.text = "$wmb_dialog_configure".Localize();
            _headerText.fontSize = 18f;
            _headerText.color = WardColorPalette.ValheimOrange;
            _headerText.alignment = TextAlignmentOptions.Center;
            // The base size on WardTextElement is set to the same 18 used for the header text.
            headerGo.GetComponent<global::WardMeBruh.UI.WardTextElement>().baseFontSize = 18;

            // 2. Input field for the custom name ($wmb_enter_custom_name)
            var inputGo = GUIManager.Instance.CreateInputField(_panel.transform,
                                                               new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                                                               new Vector2(0f, 30f),
                                                               InputField.ContentType.Standard,
                                                               "$wmb_enter_custom_name".Localize(),
                                                               16, 400f, 36f);
            _nameInput = inputGo.GetComponent<InputField>();
            // Unity's automatic navigation is turned off on each control, so only
            // HandleGamepadNavigation moves focus between them.
            DisableNavigation(_nameInput);
            _nameInput.onEndEdit.AddListener((text) =>
            {
                // onEndEdit also fires when the field loses focus. Saving only when Return or
                // keypad Enter went down this frame means clicking away does not save. The Chat
                // button state is cleared so the same Enter press is not read as chat input.
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                {
                    ZInput.ResetButtonStatus("Chat");
                    OnSaveClicked();
                }
            });

            // 3. Button Row [Role] [ Fuel Depot ]
            var roleBtnGo = GUIManager.Instance.CreateButton("$wmb_role_resident".Localize(), _panel.transform,
                                                               new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                                                               new Vector2(-80f, -18f), 140f, 34f);
            _roleBtn = roleBtnGo.GetComponent<Button>();
            DisableNavigation(_roleBtn);
            _roleBtn.onClick.AddListener(OnRoleClicked);
            // The text component returned here is kept, so UpdateRoleButton can change the label
            // and colour later.
            _roleTxt = WardUIFactory.SetupButtonText(roleBtnGo, "$wmb_role_resident".Localize(), 12f, WardColorPalette.IceBlue);

            var depotBtnGo = GUIManager.Instance.CreateButton("$wmb_depot_no".Localize(), _panel.transform,
                                                                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                                                                new Vector2(80f, -18f), 140f, 34f);
            _depotBtn = depotBtnGo.GetComponent<Button>();
            DisableNavigation(_depotBtn);
            _depotBtn.onClick.AddListener(OnDepotClicked);
            // The depot label starts muted, which matches the off state that UpdateDepotButton
            // shows.
            _depotTxt = WardUIFactory.SetupButtonText(depotBtnGo, "$wmb_depot_no".Localize(), 12f, WardColorPalette.TextMuted);

            // 4. Dialog Button Row ([Save] [Cancel])
            var saveBtnGo = GUIManager.Instance.CreateButton("$wmb_save".Localize(), _panel.transform,
                                                               new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                                                               new Vector2(-80f, 32f), 130f, 36f);
            _saveBtn = saveBtnGo.GetComponent<Button>();
            DisableNavigation(_saveBtn);
            _saveBtnTxt = WardUIFactory.SetupButtonText(saveBtnGo, "$wmb_save".Localize(), 13f, WardColorPalette.ValheimOrange);
            _saveBtn.onClick.AddListener(OnSaveClicked);

            var cancelBtnGo = GUIManager.Instance.CreateButton("$wmb_cancel".Localize(), _panel.transform,
                                                                 new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                                                                 new Vector2(80f, 32f), 130f, 36f);
            _cancelBtn = cancelBtnGo.GetComponent<Button>();
            DisableNavigation(_cancelBtn);
            _cancelBtnTxt = WardUIFactory.SetupButtonText(cancelBtnGo, "$wmb_cancel".Localize(), 13f, WardColorPalette.TextMuted);
            // Cancel calls Close directly and does not stamp _lastSubmitFrame.
            _cancelBtn.onClick.AddListener(Close);

            // 5. Bottom anchored gamepad hints legend text
            _gamepadLegend = new GameObject("GamepadLegend", typeof(RectTransform), typeof(TextMeshProUGUI));
            _gamepadLegend.transform.SetParent(_panel.transform, false);
            var gRect = _gamepadLegend.GetComponent<RectTransform>();
            gRect.anchorMin = new Vector2(0f, 0f);
            gRect.anchorMax = new Vector2(1f, 0f);
            // With the pivot at its top, anchored to the bottom edge and offset by -6, the
            // legend's top sits 6 units below the panel.
            gRect.pivot = new Vector2(0.5f, 1f);
            gRect.anchoredPosition = new Vector2(0f, -6f);
            gRect.sizeDelta = new Vector2(440f, 20f);
            var gTxt = _gamepadLegend.GetComponent<TextMeshProUGUI>();
            gTxt.font = parchmentFont;
            gTxt.text = "<color=#e2d6b5><b>[D-Pad]</b> Navigate   <b>[A]</b> Toggle   <b>[X]</b> Save   <b>[B]</b> Cancel</color>";
            gTxt.fontSize = 11f;
            gTxt.alignment = TextAlignmentOptions.Center;
            gTxt.color = WardColorPalette.ValheimBeige;

            // The reticle is created last, so it is the panel's last child and draws over the
            // other controls.
            _focusReticle = WardGamepadNavHelper.CreateFocusReticle(_panel.transform);

            _panel.SetActive(false);
        }

        private static void DisableNavigation(Selectable selectable)
        {
            if (selectable == null) return;
            // Navigation is a struct, so the copy must be assigned back for the change to take
            // effect.
            var nav = selectable.navigation;
            nav.mode = Navigation.Mode.None;
            selectable.navigation = nav;
        }

        public void OpenForDoor(Door door)
        {
            // Returns without opening or blocking input when the door has no valid network view.
            if (door == null || door.m_nview == null || !door.m_nview.IsValid()) return;

            _activeEntityId = door.m_nview.GetZDO().m_uid;
            _entityType = ConfigEntityType.Door;
            _headerText.text = "$wmb_configure_door".Localize().ToUpperInvariant();

            // The player id falls back to 0 without a local player.
            long localPlayerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            _coveringWard = WardQueryService.GetCoveringWard(door.transform.position, 0f);
            // Inside a ward, CanManageWard on the ward's network object decides the permission.
            // Outside a ward, the piece's creator decides; a creator id of 0 also allows
            // management.
            if (_coveringWard != null && _coveringWard.m_nview != null && _coveringWard.m_nview.IsValid())
            {
                _canManage = WardPermissions.CanManageWard(_coveringWard.m_nview.GetZDO(), localPlayerId);
            }
            else
            {
                var piece = door.GetComponent<Piece>();
                _canManage = piece != null && (piece.IsCreator() || piece.GetCreator() == localPlayerId || piece.GetCreator() == 0L);
            }

            // The fallback name comes from the door's own name, then the piece name, then the
            // generic door label. The final check covers a localization that comes back empty.
            string prefabNameStr = !string.IsNullOrEmpty(door.m_name) ? Localization.instance.Localize(door.m_name) :
                                   (door.GetComponent<Piece>() != null ? Localization.instance.Localize(door.GetComponent<Piece>().m_name) : "$wmb_door".Localize());

            if (string.IsNullOrEmpty(prefabNameStr)) prefabNameStr = "$wmb_door".Localize();

            ZDO doorZdo = door.m_nview.GetZDO();
            string customNameOrig = doorZdo.GetString(WardZdoKeys.DoorName, string.Empty);

            _nameInput.gameObject.SetActive(true);
            // A stored custom name is shown unless it is empty or exactly "Door" in any letter
            // case. In those cases the localized prefab name is prefilled.
            _nameInput.text = !string.IsNullOrEmpty(customNameOrig) && !customNameOrig.Equals("Door", System.StringComparison.OrdinalIgnoreCase)
                               ? customNameOrig
                               : prefabNameStr;

            // The depot toggle applies to chests only. With it hidden, the role button is centred
            // and widened to 160.
            _depotBtn.gameObject.SetActive(false);

            // Center Role toggle perfectly at Y=-18
            var roleRect = _roleBtn.GetComponent<RectTransform>();
            roleRect.anchoredPosition = new Vector2(0f, -18f);
            roleRect.sizeDelta = new Vector2(160f, 34f);

            // Doors default to Guest when no role is stored. OnRoleClicked uses the same default.
            int currentRoleId = doorZdo.GetInt(WardZdoKeys.DoorMinRole, (int)WardRole.Guest);
            UpdateRoleButton(currentRoleId);

            // Font sizing is applied before the panel is shown, since the role and name texts were
            // just changed.
            ApplyCurrentFontSize();
            _panel.SetActive(true);
            RefreshKeyhints();

            if (WardGamepadNavHelper.IsGamepadActive())
            {
                SetFocus(_roleBtn);
            }
            else
            {
                WardGamepadNavHelper.AttachFocusReticle(_focusReticle, null);
                // Without a gamepad, the name field is activated so the player can type at once.
                _nameInput.ActivateInputField();
                _nameInput.Select();
            }
            // Input is blocked last, after the panel is set up and visible.
            SetInputBlocked(true);
        }

        public void OpenForPortal(TeleportWorld portal)
        {
            if (portal == null || portal.m_nview == null || !portal.m_nview.IsValid()) return;

            _activeEntityId = portal.m_nview.GetZDO().m_uid;
            _entityType = ConfigEntityType.Portal;

            var text = portal.GetText();
            // The portal's own text, when present, is quoted after the header. An empty text gives
            // just the header.
            _headerText.text = !string.IsNullOrEmpty(text) ? $"{"$wmb_configure_portal".Localize().ToUpperInvariant()}: \"{text}\"" : "$wmb_configure_portal".Localize().ToUpperInvariant();

            long localPlayerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            _coveringWard = WardQueryService.GetCoveringWard(portal.transform.position, 0f);
            if (_coveringWard != null && _coveringWard.m_nview != null && _coveringWard.m_nview.IsValid())
            {
                // Portals inside a ward need the Resident role in that ward, not CanManageWard.
                // Outside a ward, the same creator rule as doors applies.
                _canManage = WardPermissions.HasRequiredRole(_coveringWard.m_nview.GetZDO(), localPlayerId, WardRole.Resident);
            }
            else
            {
                var piece = portal.GetComponent<Piece>();
                _canManage = piece != null && (piece.IsCreator() || piece.GetCreator() == localPlayerId || piece.GetCreator() == 0L);
            }

            // Portals have no custom name here, so the name field is hidden. OnSaveClicked also
            // skips renaming portals.
            _nameInput.gameObject.SetActive(false);
            _depotBtn.gameObject.SetActive(false);

            // Center Role toggle slightly higher since Name Input is hidden
            var roleRect = _roleBtn.GetComponent<RectTransform>();
            // The role button moves up to y=15 and grows to 200 by 38, because the hidden name
            // field frees space.
            roleRect.anchoredPosition = new Vector2(0f, 15f);
            roleRect.sizeDelta = new Vector2(200f, 38f);

            // Portals default to Resident when no role is stored.
            int currentRoleId = portal.m_nview.GetZDO().GetInt(WardZdoKeys.PortalMinRole, (int)WardRole.Resident);
            UpdateRoleButton(currentRoleId);

            ApplyCurrentFontSize();
            _panel.SetActive(true);
            RefreshKeyhints();

            if (WardGamepadNavHelper.IsGamepadActive())
            {
                SetFocus(_roleBtn);
            }
            else
            {
                // No field is activated in keyboard mode, because the only editable control is the
                // role button.
                WardGamepadNavHelper.AttachFocusReticle(_focusReticle, null);
            }
            SetInputBlocked(true);
        }

        public void OpenForContainer(Container container)
        {
            if (container == null || container.m_nview == null || !container.m_nview.IsValid()) return;

            _activeEntityId = container.m_nview.GetZDO().m_uid;
            _entityType = ConfigEntityType.Container;
            _headerText.text = "$wmb_configure_chest".Localize().ToUpperInvariant();

            long localPlayerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            _coveringWard = WardQueryService.GetCoveringWard(container.transform.position, 0f);
            if (_coveringWard != null && _coveringWard.m_nview != null && _coveringWard.m_nview.IsValid())
            {
                _canManage = WardPermissions.CanManageWard(_coveringWard.m_nview.GetZDO(), localPlayerId);
            }
            else
            {
                var piece = container.GetComponent<Piece>();
                _canManage = piece != null && (piece.IsCreator() || piece.GetCreator() == localPlayerId || piece.GetCreator() == 0L);
            }

            // Same name fallback as doors, ending with the generic chest label. A stored name of
            // "Container" in any case counts as unset.
            string prefabNameStr = !string.IsNullOrEmpty(container.m_name) ? Localization.instance.Localize(container.m_name) :
                                   (container.GetComponent<Piece>() != null ? Localization.instance.Localize(container.GetComponent<Piece>().m_name) : "$wmb_chest".Localize());

            if (string.IsNullOrEmpty(prefabNameStr)) prefabNameStr = "$wmb_chest".Localize();

            ZDO zdo = container.m_nview.GetZDO();
            string customNameOrig = zdo.GetString(WardZdoKeys.ContainerName, string.Empty);

            _nameInput.gameObject.SetActive(true);
            _nameInput.text = !string.IsNullOrEmpty(customNameOrig) && !customNameOrig.Equals("Container", System.StringComparison.OrdinalIgnoreCase)
                               ? customNameOrig
                               : prefabNameStr;

            // The depot toggle is shown again and both buttons are set back to side by side, since
            // an earlier door or portal open may have moved the role button.
            _depotBtn.gameObject.SetActive(true);

            // Restore side-by-side layout for containers
            var roleRect = _roleBtn.GetComponent<RectTransform>();
            roleRect.anchoredPosition = new Vector2(-80f, -18f);
            roleRect.sizeDelta = new Vector2(140f, 34f);

            var depotRect = _depotBtn.GetComponent<RectTransform>();
            depotRect.anchoredPosition = new Vector2(80f, -18f);
            depotRect.sizeDelta = new Vector2(140f, 34f);

            int currentRoleId = zdo.GetInt(WardZdoKeys.ContainerMinRole, (int)WardRole.Resident);
            UpdateRoleButton(currentRoleId);

            // The fuel depot flag defaults to false when unset.
            bool isFuel = zdo.GetBool(WardZdoKeys.ContainerIsFuel, false);
            UpdateDepotButton(isFuel);

            ApplyCurrentFontSize();
            _panel.SetActive(true);
            RefreshKeyhints();

            if (WardGamepadNavHelper.IsGamepadActive())
            {
                SetFocus(_roleBtn);
            }
            else
            {
                WardGamepadNavHelper.AttachFocusReticle(_focusReticle, null);
                _nameInput.ActivateInputField();
                _nameInput.Select();
            }
            SetInputBlocked(true);
        }

        public void ApplyFontSize(WardFontSizeMode mode)
        {
            // Does nothing before Build has created the panel. Otherwise it hands the whole panel
            // hierarchy to WardMainWindow's sizing.
            if (_panel == null) return;
            WardMainWindow.ApplyFontSizeToHierarchy(_panel, mode);
        }

        private void ApplyCurrentFontSize()
        {
            // Without the config entry, the Small mode is used.
            var mode = ConfigRegistry.GuiFontSize != null ? ConfigRegistry.GuiFontSize.Value : WardFontSizeMode.Small;
            ApplyFontSize(mode);
        }

        private void UpdateRoleButton(int roleId)
        {
            // The button can be clicked only when the player may manage the entity, but it always
            // shows the current role.
            if (_roleBtn != null) _roleBtn.interactable = _canManage;
            if (_roleTxt != null)
            {
                // The role name and colour are looked up against the covering ward's network
                // object, or null when there is no valid ward.
                var ward = _coveringWard != null && _coveringWard.m_nview != null && _coveringWard.m_nview.IsValid() ? _coveringWard.m_nview.GetZDO() : null;
                string roleLabel = WardRoleManager.GetRoleDisplayName(ward, roleId);
                Color roleColor = WardRoleManager.GetRoleColor(ward, roleId);
                _roleTxt.text = roleLabel;
                _roleTxt.color = roleColor;
            }
        }

        private void UpdateDepotButton(bool isFuel)
        {
            // The depot toggle needs both the manage permission and a covering ward, so chests
            // outside any ward cannot become depots.
            if (_depotBtn != null) _depotBtn.interactable = _canManage && _coveringWard != null;
            if (_depotTxt != null)
            {
                _depotTxt.text = isFuel ? "$wmb_depot_yes".Localize() : "$wmb_depot_no".Localize();
                // The gold amber colour marks a depot that is on, and the muted colour one that is
                // off.
                _depotTxt.color = isFuel ? WardColorPalette.GoldAmber : WardColorPalette.TextMuted;
            }
        }

        private void OnRoleClicked()
        {
            if (!_canManage) return;
            // The frame is stamped before the object lookup, so a failed lookup still uses up this
            // frame's press.
            if (Time.frameCount == _lastSubmitFrame) return;
            _lastSubmitFrame = Time.frameCount;

            // The object is looked up again by id. If it is no longer loaded, the click does
            // nothing.
            var zdo = ZDOMan.instance?.GetZDO(_activeEntityId);
            if (zdo == null) return;

            var ward = _coveringWard != null && _coveringWard.m_nview != null && _coveringWard.m_nview.IsValid()
                        ? _coveringWard.m_nview.GetZDO() : null;

            // The stored role is read with the same defaults as the OpenFor methods. The fallback
            // to Resident covers any other type value.
            int currentRoleId = _entityType switch
            {
                ConfigEntityType.Door => zdo.GetInt(WardZdoKeys.DoorMinRole, (int)WardRole.Guest),
                ConfigEntityType.Container => zdo.GetInt(WardZdoKeys.ContainerMinRole, (int)WardRole.Resident),
                ConfigEntityType.Portal => zdo.GetInt(WardZdoKeys.PortalMinRole, (int)WardRole.Resident),
                _ => (int)WardRole.Resident
            };

            // The next role comes from WardRoleManager against the ward, or against null outside a
            // ward.
            int nextRoleId = WardRoleManager.GetNextRoleId(ward, currentRoleId);

            if (ZDOMan.instance != null)
            {
                // Ownership is taken for this session before the local writes below. The change is
                // then also sent through the network router.
                zdo.SetOwner(ZDOMan.GetSessionID());
            }

            if (_entityType == ConfigEntityType.Door)
            {
                zdo.Set(WardZdoKeys.DoorMinRole, nextRoleId);
                // The same role-lock message serves doors and chests; its boolean is true for
                // doors and false for chests.
                WardNetworkRouter.SendSetRoleLock(_activeEntityId, (WardRole)nextRoleId, true);
            }
            else if (_entityType == ConfigEntityType.Container)
            {
                zdo.Set(WardZdoKeys.ContainerMinRole, nextRoleId);
                WardNetworkRouter.SendSetRoleLock(_activeEntityId, (WardRole)nextRoleId, false);
            }
            else if (_entityType == ConfigEntityType.Portal)
            {
                zdo.Set(WardZdoKeys.PortalMinRole, nextRoleId);
                if (ZDOMan.instance != null)
                {
                    // For portals, the portal list is also marked dirty after the role changes.
                    ZDOMan.instance.SetDirtyPortals();
                }
                WardNetworkRouter.SendPortalRole(_activeEntityId, nextRoleId);
            }

            // The label is updated from the new id rather than read back from the object.
            UpdateRoleButton(nextRoleId);
            WardMeBruh.Log.Debug($"[Dialog] Set clearance role for {_entityType} {_activeEntityId} to {nextRoleId}");
        }

        private void OnDepotClicked()
        {
            // The same conditions as the button's interactable state are checked again here.
            if (!_canManage || _coveringWard == null) return;
            if (Time.frameCount == _lastSubmitFrame) return;
            _lastSubmitFrame = Time.frameCount;

            var zdo = ZDOMan.instance?.GetZDO(_activeEntityId);
            if (zdo == null) return;

            // The new value is the stored flag inverted, not the button text. An unset flag
            // becomes true.
            bool isFuel = !zdo.GetBool(WardZdoKeys.ContainerIsFuel, false);

            if (ZDOMan.instance != null)
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
            }

            zdo.Set(WardZdoKeys.ContainerIsFuel, isFuel);

            // The new value is written locally and also sent through the network router.
            WardNetworkRouter.SendToggleFuelDepot(_activeEntityId, isFuel);
            UpdateDepotButton(isFuel);
            WardMeBruh.Log.Debug($"[Dialog] Toggled Fuel Depot for Chest {_activeEntityId} to {isFuel}");
        }

        public void Close()
        {
            // Records the closing frame before anything else.
            LastClosedFrame = Time.frameCount;

            // Deactivate inputs to drop focus cleanly
            if (_focusedSelectable is InputField field)
            {
                // Ending text editing before hiding stops the field from keeping keyboard focus.
                field.DeactivateInputField();
            }

            _focusedSelectable = null;
            WardGamepadNavHelper.AttachFocusReticle(_focusReticle, null);

            if (_panel != null)
            {
                _panel.SetActive(false);
            }

            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }

            // These buttons are cleared now and again one frame later, so the press that closed
            // the dialog does not also reach the game.
            ZInput.ResetButtonStatus("Chat");
            ZInput.ResetButtonStatus("JoySit");
            ZInput.ResetButtonStatus("Sit");
            ZInput.ResetButtonStatus("JoyRadial");
            ZInput.ResetButtonStatus("JoyButtonX");

            // The coroutine runs on the host object, which stays active while the panel is hidden.
            // Every Close starts one, even if the dialog was already closed.
            StartCoroutine(DeferredUnblockInput());
        }

        private System.Collections.IEnumerator DeferredUnblockInput()
        {
            // Wait for 1 frame so the rest of the current frame cannot read the closing input
            yield return null;

            ZInput.ResetButtonStatus("Chat");
            ZInput.ResetButtonStatus("JoySit");
            ZInput.ResetButtonStatus("Sit");
            ZInput.ResetButtonStatus("JoyRadial");
            ZInput.ResetButtonStatus("JoyButtonX");

            // Input is released only after the second reset. PlayerController.SetTakeInputDelay is
            // then called with 0.25.
            SetInputBlocked(false);
            PlayerController.SetTakeInputDelay(0.25f);
        }

        private void OnSaveClicked()
        {
            // This guard stops a second save in the same frame, for example from the X shortcut
            // and an Enter end-edit together.
            if (Time.frameCount == _lastSubmitFrame) return;
            _lastSubmitFrame = Time.frameCount;

            if (_entityType != ConfigEntityType.Portal)
            {
                // The text is trimmed, so "  Gate " is sent as "Gate". An empty or all-space name
                // sends nothing, but the dialog still closes.
                var newName = _nameInput.text.Trim();
                if (!string.IsNullOrEmpty(newName))
                {
                    if (_entityType == ConfigEntityType.Door)
                    {
                        // Renames are only sent over the network, unlike role and depot changes,
                        // which are also written locally.
                        WardNetworkRouter.SendRenameDoor(_activeEntityId, newName);
                    }
                    else
                    {
                        WardNetworkRouter.SendRenameContainer(_activeEntityId, newName);
                    }
                }
            }

            Close();
        }

        /// <summary>
        /// Identifies which kind of entity the dialog is editing. It chooses the keys, defaults and
        /// messages used by the handlers.
        /// </summary>
        private enum ConfigEntityType
        {
            Door = 0,
            Container = 1,
            Portal = 2,
        }
    }
}
