/*
 * Shows a modal dialog when a new ward is placed inside an existing ward's area, and turns the new
 * ward into either an extension of that ward's base or a sub-ward nested inside it. The static
 * Instance creates the hosting object on first use, and Awake builds the hidden panel right away.
 * Open stores the pending and covering wards, shows the panel and blocks game input. Update then
 * reads keyboard and gamepad input each frame until a choice runs one of the two static Configure
 * methods, and Close clears the stored wards and releases input.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WardMeBruh.Components;
using WardMeBruh.Models;
using WardMeBruh.Configuration;

namespace WardMeBruh.UI
{
    public class WardPlacementChoiceModal : MonoBehaviour
    {
        private static WardPlacementChoiceModal _instance;
        /// <summary>
        /// Creates the host lazily under Jotunn's front GUI canvas. Returns null while headless or
        /// before that canvas exists, so callers must handle null. Adding the component runs Awake,
        /// so the panel is built before the getter returns.
        /// </summary>
        public static WardPlacementChoiceModal Instance
        {
            get
            {
                if (_instance == null && !Jotunn.Managers.GUIManager.IsHeadless())
                {
                    if (Jotunn.Managers.GUIManager.CustomGUIFront != null)
                    {
                        var go = new GameObject("WardPlacementChoiceModal_Host");
                        go.transform.SetParent(Jotunn.Managers.GUIManager.CustomGUIFront.transform, false);
                        _instance = go.AddComponent<WardPlacementChoiceModal>();
                    }
                }
                return _instance;
            }
        }

        private GameObject _panel;
        private TextMeshProUGUI _titleText;
        private TextMeshProUGUI _descText;

        private PrivateArea _pendingWard;
        private PrivateArea _coveringWard;

        private Button _extendBtn;
        private Button _subwardBtn;
        private TextMeshProUGUI _extendBtnText;
        private TextMeshProUGUI _subwardBtnText;

        private GameObject _gamepadLegend;
        private TextMeshProUGUI _legendText;
        /// <summary>
        /// Last input mode shown in the key hints, so Update only rewrites the labels when the mode
        /// actually changes.
        /// </summary>
        private bool _wasGamepadActive;
        /// <summary>
        /// Records whether this modal has asked Jotunn to block input, so repeated Open calls block
        /// only once.
        /// </summary>
        private bool _isInputBlocked = false;
        private GameObject _focusReticle;

        /// <summary>
        /// Visible state is the panel's active flag, so a host whose Build never produced a panel
        /// always reads as closed.
        /// </summary>
        public bool IsOpen => _panel != null && _panel.activeSelf;

        /// <summary>
        /// Reads the static field instead of Instance, so the check never creates a host as a side
        /// effect.
        /// </summary>
        public static bool HasInstanceAndOpen => _instance != null && _instance.IsOpen;

        private void Awake()
        {
            Build();
        }

        /// <summary>
        /// Releases input first, so destroying the host while the dialog is open does not leave the
        /// game's input blocked. The static field is cleared only if it still points at this
        /// object.
        /// </summary>
        private void OnDestroy()
        {
            SetInputBlocked(false);
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// Blocking is guarded by the flag, but unblocking always calls the helper's forced
        /// release, even when this modal never blocked input.
        /// </summary>
        private void SetInputBlocked(bool block)
        {
            if (block)
            {
                if (!_isInputBlocked)
                {
                    _isInputBlocked = true;
                    Jotunn.Managers.GUIManager.BlockInput(true);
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

            // Polled every open frame, so switching between keyboard and gamepad mid-dialog swaps
            // the button labels and the legend at once.
            bool isGamepad = WardGamepadNavHelper.IsGamepadActive();
            if (isGamepad != _wasGamepadActive)
            {
                UpdateKeyhints(isGamepad);
            }

            // Checks Escape through legacy Input, ZInput and the new Input System keyboard, plus
            // gamepad B and the menu or radial-close buttons, so cancel works whichever input path
            // reports the press.
            bool closePressed = Input.GetKeyDown(KeyCode.Escape) ||
                                ZInput.GetKeyDown(KeyCode.Escape, true) ||
                                (UnityEngine.InputSystem.Keyboard.current != null && UnityEngine.InputSystem.Keyboard.current.escapeKey.wasPressedThisFrame) ||
                                WardGamepadNavHelper.IsButtonDownB() ||
                                (ZInput.instance != null && (ZInput.GetButtonDown("JoyMenu") || ZInput.GetButtonDown("JoyRadialClose")));
            if (closePressed)
            {
                // Cancel is treated as choosing sub-ward, or extend where the sub-ward button is
                // disabled, so closing the dialog never leaves the new ward unconfigured.
                if (_subwardBtn != null && !_subwardBtn.interactable) OnExtendClicked();
                else OnSubWardClicked();
                // Returns so the same frame cannot also treat a gamepad A or Y press as a second
                // choice after the panel has closed.
                return;
            }

            if (isGamepad)
            {
                // Y is a direct shortcut for sub-ward that bypasses selection. It is ignored when
                // the button was disabled in Open.
                if (WardGamepadNavHelper.IsButtonDownY() && _subwardBtn != null && _subwardBtn.interactable)
                {
                    OnSubWardClicked();
                    return;
                }

                // Only horizontal direction matters: left always focuses Extend, right focuses
                // Sub-Ward only if it is enabled, and the reticle follows the focused button.
                if (WardGamepadNavHelper.GetDirectionInput(out int dirX, out int dirY))
                {
                    if (dirX < 0 && _extendBtn != null)
                    {
                        _extendBtn.Select();
                        WardGamepadNavHelper.AttachFocusReticle(_focusReticle, _extendBtn);
                    }
                    else if (dirX > 0 && _subwardBtn != null && _subwardBtn.interactable)
                    {
                        _subwardBtn.Select();
                        WardGamepadNavHelper.AttachFocusReticle(_focusReticle, _subwardBtn);
                    }
                }

                // _lastSubmitFrame limits A to one submit per frame. The selected button's onClick
                // runs its handler, which closes the dialog.
                if (WardGamepadNavHelper.IsButtonDownA() && Time.frameCount != _lastSubmitFrame)
                {
                    _lastSubmitFrame = Time.frameCount;
                    var selected = UnityEngine.EventSystems.EventSystem.current != null ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
                    if (selected != null)
                    {
                        var btn = selected.GetComponent<Button>();
                        if (btn != null && btn.interactable)
                        {
                            btn.onClick.Invoke();
                            return;
                        }
                    }
                    // Reached when nothing is selected, or when the selection is not an enabled
                    // Button, so A falls back to Extend.
                    OnExtendClicked();
                }
            }
        }

        /// <summary>
        /// Called from Open and from Update on a mode change. On gamepad it prefixes each button
        /// label with its glyph, for example the A glyph before the Extend text, and on keyboard it
        /// shows the plain localized text.
        /// </summary>
        public void UpdateKeyhints(bool isGamepad)
        {
            _wasGamepadActive = isGamepad;

            if (_extendBtnText != null)
            {
                string aGlyph = WardGamepadNavHelper.GetGamepadGlyph("A");
                _extendBtnText.text = isGamepad ? $"{aGlyph} {"$wmb_placement_btn_extend".Localize()}" : "$wmb_placement_btn_extend".Localize();
            }

            if (_subwardBtnText != null)
            {
                string yGlyph = WardGamepadNavHelper.GetGamepadGlyph("Y");
                _subwardBtnText.text = isGamepad ? $"{yGlyph} {"$wmb_placement_btn_subward".Localize()}" : "$wmb_placement_btn_subward".Localize();
            }

            if (_gamepadLegend != null)
            {
                // The legend is only visible on gamepad. Its build-time placeholder text is
                // replaced here with glyph-based text.
                _gamepadLegend.SetActive(isGamepad);
                if (isGamepad)
                {
                    var legend = _gamepadLegend.GetComponent<TextMeshProUGUI>();
                    if (legend != null)
                    {
                        string a = WardGamepadNavHelper.GetGamepadGlyph("A");
                        string y = WardGamepadNavHelper.GetGamepadGlyph("Y");
                        string b = WardGamepadNavHelper.GetGamepadGlyph("B");
                        legend.text = $"<color=#e2d6b5>{a} Extend   {y} Sub-Ward   {b} Cancel</color>";
                    }
                }
            }
        }

        /// <summary>
        /// Builds every element once, under a fixed 520 by 250 draggable panel centred on screen.
        /// The panel is left inactive, so IsOpen stays false until Open.
        /// </summary>
        private void Build()
        {
            var font = UIFonts.GetPrimaryFont();

            _panel = Jotunn.Managers.GUIManager.Instance.CreateWoodpanel(
                parent: transform,
                anchorMin: new Vector2(0.5f, 0.5f),
                anchorMax: new Vector2(0.5f, 0.5f),
                position: new Vector2(0.0f, 0.0f),
                width: 520f,
                height: 250f,
                draggable: true
            );
            _panel.name = "WardPlacementChoiceModal";

            var titleGo = new GameObject("TitleText", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(WardTextElement));
            titleGo.transform.SetParent(_panel.transform, false);
            var titleRT = titleGo.GetComponent<RectTransform>();
            titleRT.anchorMin = new Vector2(0.0f, 1.0f);
            titleRT.anchorMax = new Vector2(1.0f, 1.0f);
            titleRT.pivot = new Vector2(0.5f, 1.0f);
            titleRT.anchoredPosition = new Vector2(0f, -22f);
            titleRT.sizeDelta = new Vector2(460f, 32f);

            _titleText = titleGo.GetComponent<TextMeshProUGUI>();
            _titleText.text = "$wmb_placement_modal_title".Localize();
            _titleText.font = font;
            _titleText.fontSize = 20f;
            _titleText.color = WardColorPalette.ValheimOrange;
            _titleText.alignment = TextAlignmentOptions.Center;
            // WardTextElement stores the unscaled size, so ApplyFontSizeToHierarchy in Open can
            // rescale this text from 20 without compounding earlier scaling.
            titleGo.GetComponent<WardTextElement>().baseFontSize = 20;

            var descGo = new GameObject("DescText", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(WardTextElement));
            descGo.transform.SetParent(_panel.transform, false);
            var descRT = descGo.GetComponent<RectTransform>();
            descRT.anchorMin = new Vector2(0.0f, 1.0f);
            descRT.anchorMax = new Vector2(1.0f, 1.0f);
            descRT.pivot = new Vector2(0.5f, 1.0f);
            descRT.anchoredPosition = new Vector2(0f, -65f);
            descRT.sizeDelta = new Vector2(460f, 55f);

            _descText = descGo.GetComponent<TextMeshProUGUI>();
            _descText.text = "$wmb_placement_modal_desc".Localize();
            _descText.font = font;
            _descText.fontSize = 15f;
            _descText.color = WardColorPalette.TextNormal;
            _descText.alignment = TextAlignmentOptions.Center;
            descGo.GetComponent<WardTextElement>().baseFontSize = 15;

            var extendBtnGo = Jotunn.Managers.GUIManager.Instance.CreateButton(
                text: "$wmb_placement_btn_extend".Localize(),
                parent: _panel.transform,
                anchorMin: new Vector2(0.5f, 0.0f),
                anchorMax: new Vector2(0.5f, 0.0f),
                position: new Vector2(-110f, 48f),
                width: 200f,
                height: 44f
            );
            // The size is set again after CreateButton, so both buttons are exactly 200 by 44.
            // Their centres at x -110 and +110 leave a 20 unit gap between them.
            var extendBtnRT = extendBtnGo.GetComponent<RectTransform>();
            extendBtnRT.sizeDelta = new Vector2(200f, 44f);
            WardUIFactory.SetupButtonText(extendBtnGo, "$wmb_placement_btn_extend".Localize(), 15f, WardColorPalette.GoldAmber, TextAlignmentOptions.Center, true);

            _extendBtn = extendBtnGo.GetComponent<Button>();
            _extendBtnText = extendBtnGo.GetComponentInChildren<TextMeshProUGUI>();
            // Gives the button a colour block meant for gamepad focus.
            WardGamepadNavHelper.ApplyGamepadColorBlock(_extendBtn);

            _extendBtn.onClick.AddListener(OnExtendClicked);

            var subwardBtnGo = Jotunn.Managers.GUIManager.Instance.CreateButton(
                text: "$wmb_placement_btn_subward".Localize(),
                parent: _panel.transform,
                anchorMin: new Vector2(0.5f, 0.0f),
                anchorMax: new Vector2(0.5f, 0.0f),
                position: new Vector2(110f, 48f),
                width: 200f,
                height: 44f
            );
            var subwardBtnRT = subwardBtnGo.GetComponent<RectTransform>();
            subwardBtnRT.sizeDelta = new Vector2(200f, 44f);
            WardUIFactory.SetupButtonText(subwardBtnGo, "$wmb_placement_btn_subward".Localize(), 15f, WardColorPalette.IceBlue, TextAlignmentOptions.Center, true);

            _subwardBtn = subwardBtnGo.GetComponent<Button>();
            _subwardBtnText = subwardBtnGo.GetComponentInChildren<TextMeshProUGUI>();
            WardGamepadNavHelper.ApplyGamepadColorBlock(_subwardBtn);

            _subwardBtn.onClick.AddListener(OnSubWardClicked);

            // Gamepad control legend at bottom
            _gamepadLegend = new GameObject("GamepadLegend", typeof(RectTransform), typeof(TextMeshProUGUI));
            _gamepadLegend.transform.SetParent(_panel.transform, false);
            var legendRT = _gamepadLegend.GetComponent<RectTransform>();
            legendRT.anchorMin = new Vector2(0.0f, 0.0f);
            legendRT.anchorMax = new Vector2(1.0f, 0.0f);
            legendRT.pivot = new Vector2(0.5f, 1.0f);
            // With both anchors on the bottom edge, these offsets place the legend in a strip 6 to
            // 26 units below the panel, inset 20 units on each side.
            legendRT.offsetMin = new Vector2(20f, -26f);
            legendRT.offsetMax = new Vector2(-20f, -6f);

            _legendText = _gamepadLegend.GetComponent<TextMeshProUGUI>();
            _legendText.font = font;
            _legendText.text = "<color=#e2d6b5><b>[D-Pad]</b> Navigate   <b>[A]</b> Extend   <b>[Y]</b> Sub-Ward   <b>[B]</b> Cancel</color>";
            _legendText.fontSize = 12f;
            _legendText.alignment = TextAlignmentOptions.Center;
            _legendText.color = WardColorPalette.ValheimBeige;

            // One reticle is shared by both buttons and moved between them by AttachFocusReticle.
            // Passing null hides it.
            _focusReticle = WardGamepadNavHelper.CreateFocusReticle(_panel.transform);
            _panel.SetActive(false);
        }

        private int _lastSubmitFrame = -1;

        public void Open(PrivateArea pendingWard, PrivateArea coveringWard)
        {
            if (_panel == null) return;

            _pendingWard = pendingWard;
            _coveringWard = coveringWard;

            // Font size comes from the main window's current mode if that window exists, then from
            // the config entry, then defaults to Small.
            var mode = WardMainWindow.Instance != null ? WardMainWindow.Instance.CurrentFontSizeMode : (ConfigRegistry.GuiFontSize != null ? ConfigRegistry.GuiFontSize.Value : WardFontSizeMode.Small);
            WardMainWindow.ApplyFontSizeToHierarchy(_panel, mode);

            // Sub-Ward is enabled only when at least one whole metre of radius fits at the pending
            // ward's position. If the pending ward's network view is not valid, the button keeps
            // whatever state it had before.
            if (_subwardBtn != null && pendingWard != null && pendingWard.m_nview != null && pendingWard.m_nview.IsValid())
            {
                var coveringZdo = coveringWard != null && coveringWard.m_nview != null && coveringWard.m_nview.IsValid() ? coveringWard.m_nview.GetZDO() : null;
                float maxAllowed = global::WardMeBruh.Services.WardQueryService.GetMaxAllowedSubWardRadius(pendingWard.m_nview.GetZDO(), pendingWard.transform.position, coveringZdo);
                _subwardBtn.interactable = maxAllowed >= 1f;
            }

            bool isGamepad = WardGamepadNavHelper.IsGamepadActive();
            UpdateKeyhints(isGamepad);

            // With a gamepad, Extend gets initial focus so A works at once. With a keyboard, the
            // reticle is hidden.
            if (isGamepad && _extendBtn != null)
            {
                _extendBtn.Select();
                WardGamepadNavHelper.AttachFocusReticle(_focusReticle, _extendBtn);
            }
            else
            {
                WardGamepadNavHelper.AttachFocusReticle(_focusReticle, null);
            }

            _panel.SetActive(true);
            // Input is blocked only after the panel is shown, matching Close, which hides the
            // panel and then unblocks.
            SetInputBlocked(true);
        }

        /// <summary>
        /// Safe to call when already closed. The stored wards are dropped, so a later click without
        /// a new Open only closes the dialog.
        /// </summary>
        public void Close()
        {
            WardGamepadNavHelper.AttachFocusReticle(_focusReticle, null);
            if (_panel != null)
            {
                _panel.SetActive(false);
            }
            SetInputBlocked(false);

            _pendingWard = null;
            _coveringWard = null;
        }

        /// <summary>
        /// Without both wards stored, nothing is configured and the dialog just closes. Close
        /// always runs after configuring, so the choice is applied at most once per Open.
        /// </summary>
        private void OnExtendClicked()
        {
            if (_pendingWard == null || _coveringWard == null)
            {
                Close();
                return;
            }
            ConfigureAsExtension(_pendingWard, _coveringWard);
            Close();
        }

        private void OnSubWardClicked()
        {
            if (_pendingWard == null || _coveringWard == null)
            {
                Close();
                return;
            }
            ConfigureAsSubWard(_pendingWard, _coveringWard);
            Close();
        }

        /// <summary>
        /// Both network views must be valid, or the method returns without writing. Ownership is
        /// claimed before any ZDO write on the pending ward.
        /// </summary>
        public static void ConfigureAsExtension(PrivateArea pendingWard, PrivateArea coveringWard)
        {
            if (pendingWard == null || pendingWard.m_nview == null || !pendingWard.m_nview.IsValid()) return;
            if (coveringWard == null || coveringWard.m_nview == null || !coveringWard.m_nview.IsValid()) return;

            pendingWard.m_nview.ClaimOwnership();

            var zdo = pendingWard.m_nview.GetZDO();
            var parentZdo = coveringWard.m_nview.GetZDO();

            // Links to the covering ward's effective ward ZDO when the query service returns one,
            // otherwise to the covering ward's own ZDO.
            var effectiveParent = global::WardMeBruh.Services.WardQueryService.GetEffectiveWardZdo(parentZdo);
            if (effectiveParent == null) effectiveParent = parentZdo;

            zdo.Set(WardZdoKeys.ParentWard, effectiveParent.m_uid);
            zdo.Set(WardZdoKeys.WardType, (int)WardType.Extension, false);

            // The name is the parent's custom name, or the covering ward's m_name when none is
            // set, followed by the localized extension label.
            string parentName = effectiveParent.GetString(WardZdoKeys.CustomName, coveringWard.m_name);
            string extName = parentName + " " + "$wmb_ward_type_extension".Localize();
            zdo.Set(WardZdoKeys.CustomName, extName);

            // The parent's effective radius, the one its own marker and the access checks use.
            float parentRadius = global::WardMeBruh.Services.WardQueryService.GetWardRadius(global::WardMeBruh.Services.WardQueryService.GetEffectiveWard(coveringWard));
            zdo.Set(WardZdoKeys.Radius, parentRadius);
            if (pendingWard.m_areaMarker != null)
            {
                pendingWard.m_areaMarker.m_radius = parentRadius;
            }

            // The enabled state comes from the covering ward's component, not from the effective
            // parent ZDO.
            bool isEnabled = coveringWard.IsEnabled();
            zdo.Set(ZDOVars.s_enabled, isEnabled);

            // Rune count and progression level are copied from the effective parent, with 0 when
            // unset. The stone visuals are refreshed to the copied rune count when the component
            // exists.
            int runes = effectiveParent.GetInt(WardZdoKeys.AttunedRunes, 0);
            int lvl = effectiveParent.GetInt(WardZdoKeys.ProgressionLevel, 0);
            zdo.Set(WardZdoKeys.AttunedRunes, runes, false);
            zdo.Set(WardZdoKeys.ProgressionLevel, lvl, false);

            var stones = pendingWard.GetComponent<WardAttunementStones>();
            if (stones != null)
            {
                stones.UpdateStones(runes);
            }

            // Registered locally first. A client then also sends the ZDO id so the server can
            // register the ward, while the server only keeps its local registration.
            global::WardMeBruh.Services.WardRegistryManager.Instance.RegisterOrUpdate(zdo);

            WardMeBruh.Log.Info($"[Extension Ward] Linked Ward {zdo.m_uid} to Base {effectiveParent.m_uid} ('{parentName}')");

            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                global::WardMeBruh.Networking.WardNetworkRouter.SendRegisterWard(zdo.m_uid);
            }
        }

        /// <summary>
        /// Uses the same validation, ownership claim and parent resolution as ConfigureAsExtension.
        /// It differs in the type, the name, the computed radius, and in not copying runes or
        /// progression level.
        /// </summary>
        public static void ConfigureAsSubWard(PrivateArea pendingWard, PrivateArea coveringWard)
        {
            if (pendingWard == null || pendingWard.m_nview == null || !pendingWard.m_nview.IsValid()) return;
            if (coveringWard == null || coveringWard.m_nview == null || !coveringWard.m_nview.IsValid()) return;

            pendingWard.m_nview.ClaimOwnership();

            var zdo = pendingWard.m_nview.GetZDO();
            var parentZdo = coveringWard.m_nview.GetZDO();

            var effectiveParent = global::WardMeBruh.Services.WardQueryService.GetEffectiveWardZdo(parentZdo);
            if (effectiveParent == null) effectiveParent = parentZdo;

            zdo.Set(WardZdoKeys.ParentWard, effectiveParent.m_uid);
            zdo.Set(WardZdoKeys.WardType, (int)WardType.SubWard, false);

            // Capacity is measured against the effective parent here, while Open measures against
            // the covering ward's ZDO.
            float maxAllowed = global::WardMeBruh.Services.WardQueryService.GetMaxAllowedSubWardRadius(zdo, pendingWard.transform.position, effectiveParent);
            // Floors to whole metres with a minimum of 1, so a capacity of 0.3 still yields 1.
            float availableRadius = Mathf.Max(1f, Mathf.Floor(maxAllowed));
            float minRadius = availableRadius > 10f ? 5f : 1f;
            // The default radius is 15 below 50 metres of capacity and 20 from 50 upward, capped
            // by capacity. For example, 37.6 floors to 37 and gives 15. 8.4 gives 8, with minimum
            // 1. 120 gives 20.
            float subWardRadius = Mathf.Clamp(availableRadius < 50f ? Mathf.Min(15f, availableRadius) : Mathf.Min(20f, availableRadius), minRadius, availableRadius);

            zdo.Set(WardZdoKeys.Radius, subWardRadius);
            // The name is only the localized sub-ward label and does not include the parent's
            // name.
            zdo.Set(WardZdoKeys.CustomName, "$wmb_ward_type_subward".Localize());
            bool isEnabled = coveringWard.IsEnabled();
            zdo.Set(ZDOVars.s_enabled, isEnabled);
            // Updates the local marker so the placed ward immediately shows the computed radius
            // instead of its default.
            if (pendingWard.m_areaMarker != null)
            {
                pendingWard.m_areaMarker.m_radius = subWardRadius;
            }

            global::WardMeBruh.Services.WardRegistryManager.Instance.RegisterOrUpdate(zdo);

            WardMeBruh.Log.Info($"[Sub-Ward] Created Sub-Ward {zdo.m_uid} inside Base {effectiveParent.m_uid} with radius {subWardRadius}m");

            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                global::WardMeBruh.Networking.WardNetworkRouter.SendRegisterWard(zdo.m_uid);
            }
        }
    }
}
