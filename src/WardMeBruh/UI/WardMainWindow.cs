/*
 * Runs the tabbed ward management window. A single lazily created instance builds the whole panel
 * once: title, header buttons, a six-button tab bar, a shared content area holding every tab root,
 * and an attunement footer. The panel then stays hidden until a ward GUI request calls Open, which
 * checks the viewing permission, binds every tab to that ward, hides tabs the player has no
 * abilities for and blocks game input. Close reverses this and records its frame so the same key
 * press cannot reopen the window. Update sends escape, gamepad B and the hub key to closing, but
 * lets text inputs, the remote selector and open dropdowns take input first. Font size changes
 * re-scale every text from a recorded base size.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using TMPro;
using Jotunn.Managers;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Services;
using WardMeBruh.Patches;
using WardMeBruh.UI.Tabs;

namespace WardMeBruh.UI
{
    /// <summary>
    /// Central Tabbed UI Control Hub for Private Ward GUI.
    /// Acts as Orchestrator delegating component render logic to Tabs.
    /// </summary>
    public class WardMainWindow : MonoBehaviour
    {
        /// <summary>
        /// The one hub instance, created on demand by Instance and reused from then on.
        /// </summary>
        private static WardMainWindow _instance;
        private GameObject _panel;
        private TextMeshProUGUI _titleText;
        private TextMeshProUGUI _fontSizeBtnText;
        private WardFontSizeMode _currentFontSizeMode;
        private TabOverview _tabOverview;
        private TabAttunement _tabAttunement;
        private TabDefenses _tabDefenses;
        private TabUpkeep _tabUpkeep;
        private TabAccess _tabAccess;
        private TabRoles _tabRoles;
        private global::WardMeBruh.UI.Tabs.TabManagement _tabManagement;
        private bool _isInputBlocked;
        private RemoteWardSelectorModal _remoteSelector;
        /// <summary>
        /// The ward whose data the tabs currently show. It can be a ward picked remotely in the
        /// selector.
        /// </summary>
        private PrivateArea _activeWard;
        /// <summary>
        /// The ward the window was first opened on in this session. It is kept while other wards
        /// are viewed remotely, until Close clears it.
        /// </summary>
        private PrivateArea _physicalWard;
        /// <summary>
        /// Index into _tabButtons in tab order: 0 Overview, 1 Defenses, 2 Upkeep, 3 Access, 4
        /// Roster, 5 Management. The attunement view is tracked by _isAttunementViewOpen and leaves
        /// this index unchanged, so leaving that view restores the same tab.
        /// </summary>
        private int _currentTabIndex;
        private GameObject _tabBar;
        private RectTransform _contentRt;
        private GameObject _footerBar;
        private TextMeshProUGUI _footerStatusText;
        private Button _footerAttunementBtn;
        private TextMeshProUGUI _footerAttunementBtnText;
        private bool _isAttunementViewOpen;
        private TextMeshProUGUI _otherWardsBtnText;
        private TextMeshProUGUI _closeBtnText;
        private WardDialogGamepadController _gamepadController;
        /// <summary>
        /// Frame on which Open last ran. Update ignores the hub key on that frame so the press that
        /// opened the window does not also close it. It starts at -1 so no frame matches before the
        /// first open.
        /// </summary>
        private int _openedFrame = -1;
        /// <summary>
        /// One slot per tab name built in BuildWindow, in the same order as the tab indices.
        /// </summary>
        private readonly Button[] _tabButtons = new Button[6];

        public static WardMainWindow Instance
        {
            get
            {
                // Creates the host under Jotunn's front GUI canvas on first access. On a headless
                // instance, or before that canvas exists, nothing is created and the property
                // returns null, so callers must check for null.
                if (_instance == null && !GUIManager.IsHeadless() && GUIManager.CustomGUIFront != null)
                {
                    GameObject hostObj = new GameObject("WardMainWindow_Host");
                    hostObj.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
                    _instance = hostObj.AddComponent<WardMainWindow>();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Open state is read from the panel's own active flag rather than a separate boolean.
        /// </summary>
        public bool IsOpen => _panel != null && _panel.activeSelf;
        /// <summary>
        /// Reads the stored field rather than Instance, so checking never creates the window as a
        /// side effect.
        /// </summary>
        public static bool HasInstanceAndOpen => _instance != null && _instance.IsOpen;
        public WardFontSizeMode CurrentFontSizeMode => _currentFontSizeMode;
        /// <summary>
        /// Resolves to ZDOID.None when no ward is shown or its network view is missing or invalid,
        /// so callers can compare ids without null checks.
        /// </summary>
        public ZDOID ActiveWardId => (_activeWard != null && _activeWard.m_nview != null && _activeWard.m_nview.IsValid()) ? _activeWard.m_nview.GetZDO().m_uid : ZDOID.None;
        public ZDOID PhysicalWardId => (_physicalWard != null && _physicalWard.m_nview != null && _physicalWard.m_nview.IsValid()) ? _physicalWard.m_nview.GetZDO().m_uid : ZDOID.None;

        private void Awake()
        {
            // Every ward GUI request raised by the PrivateArea patch calls Open on this instance.
            Patch_PrivateArea.OnOpenWardGuiRequested += Open;

            if (ConfigRegistry.EnableProgressionSystem != null)
                ConfigRegistry.EnableProgressionSystem.SettingChanged += OnProgressionSystemToggled;

            // The whole hierarchy is built once here and left hidden. Later opens only rebind and
            // refresh it.
            BuildWindow();
        }

        private void OnDestroy()
        {
            // Mirrors the subscriptions made in Awake so a destroyed host no longer receives these
            // events.
            Patch_PrivateArea.OnOpenWardGuiRequested -= Open;
            if (ConfigRegistry.EnableProgressionSystem != null)
                ConfigRegistry.EnableProgressionSystem.SettingChanged -= OnProgressionSystemToggled;
            // Releases any input block so that destroying the window while it is open does not
            // leave game input blocked.
            SetInputBlocked(false);
        }

        /// <summary>
        /// Shows or hides the footer when the progression setting changes at runtime. The current
        /// tab is redrawn only while the window is visible.
        /// </summary>
        private void OnProgressionSystemToggled(object sender, EventArgs e)
        {
            UpdateFooterVisibility();
            if (IsOpen) RefreshCurrentTab();
        }

        /// <summary>
        /// Blocking happens once: repeated block requests call GUIManager.BlockInput only the first
        /// time. Unblocking always clears the flag and calls the helper, even if nothing was
        /// blocked here.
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

        /// <summary>
        /// Returns true when the hub consumed the press and false when the hub is closed, so the
        /// caller can pass the press on. An open selector is closed first and the hub stays open.
        /// </summary>
        public bool HandleEscapeKey()
        {
            if (!IsOpen) return false;
            if (_remoteSelector != null && _remoteSelector.IsOpen)
            {
                _remoteSelector.Close();
                return true;
            }
            // The press that closed the selector earlier this frame (its own B/X handling) must
            // not close the hub as well.
            if (RemoteWardSelectorModal.LastClosedFrame == Time.frameCount) return true;
            // No inner layer claimed the press, so the whole hub closes.
            Close();
            return true;
        }

        /// <summary>
        /// Input is handled in a fixed order of priority. Each stage returns early, so a single
        /// press is acted on by only one layer.
        /// </summary>
        private void Update()
        {
            if (!IsOpen) return;

            // 1. Focused TextInput owns keyboard when active
            if (TextInput.instance != null && TextInput.instance.m_panel != null && TextInput.instance.m_panel.activeSelf)
            {
                return;
            }

            // 2. Remote Selector Modal Active
            if (_remoteSelector != null && _remoteSelector.IsOpen)
            {
                // While the selector is open only its navigation runs. Hub-level closing and tab
                // keys are skipped.
                _gamepadController?.UpdateNavigation();
                return;
            }

            // 3. Frame Collision Protection (prevents ward from closing on the frame right after the selector closed)
            if (Time.frameCount - RemoteWardSelectorModal.LastClosedFrame <= 1)
            {
                // A difference of 0 or 1 skips both the closing frame and the one after it. For
                // example, if the selector closed on frame 500, frames 500 and 501 ignore hub
                // input.
                return;
            }

            // 4. Component Dropdown Open Check
            if (_gamepadController != null && _gamepadController.IsDropdownOpen())
            {
                // An expanded dropdown gets navigation only, so B or escape can collapse it
                // without closing the hub.
                _gamepadController.UpdateNavigation();
                return;
            }

            // 5. Input processing
            bool isTypingInTextInput = EventSystem.current != null &&
                                       EventSystem.current.currentSelectedGameObject != null &&
                                       (EventSystem.current.currentSelectedGameObject.GetComponent<InputField>() != null ||
                                        EventSystem.current.currentSelectedGameObject.GetComponent<TMP_InputField>() != null);

            // Escape is collected from legacy input, the game's ZInput, the Input System keyboard,
            // the gamepad B helper and the game's menu and radial-close joystick buttons, so any
            // one of them counts. The ZInput.instance check guards the joystick button lookups.
            bool escapePressed = Input.GetKeyDown(KeyCode.Escape) ||
                                 ZInput.GetKeyDown(KeyCode.Escape) ||
                                 (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) ||
                                 WardGamepadNavHelper.IsButtonDownB() ||
                                 (ZInput.instance != null && (ZInput.GetButtonDown("JoyMenu") || ZInput.GetButtonDown("JoyRadialClose")));

            // When a legacy or TMP input field has focus, escape only drops that focus and the
            // window stays open. A second press then closes it.
            if (isTypingInTextInput && escapePressed)
            {
                EventSystem.current.SetSelectedGameObject(null);
                return;
            }

            bool shouldClose = escapePressed;

            // The hub key also closes the window, except while typing, where the key is text, and
            // on the frame Open ran.
            if (!shouldClose && !isTypingInTextInput && Time.frameCount != _openedFrame && ConfigRegistry.OpenWardHubKey != null)
            {
                if (ConfigRegistry.OpenWardHubKey.Value.IsDown())
                {
                    shouldClose = true;
                }
            }

            if (shouldClose)
            {
                // Goes through HandleEscapeKey so its same-frame selector check also applies here.
                HandleEscapeKey();
            }
            else
            {
                // With no close request, the gamepad controller gets its normal per-frame
                // navigation.
                _gamepadController?.UpdateNavigation();
            }
        }

        /// <summary>
        /// Builds in a fixed order: header, tab bar, content area with every tab root, footer,
        /// selector, then gamepad controller. The controller is initialized with the tab bar and
        /// header texts, so those must exist before it. The font mode is applied last, over every
        /// text created above.
        /// </summary>
        private void BuildWindow()
        {
            UIFonts.GetPrimaryFont();

            // 1. Root Panel (880x640 Centered Wooden Panel)
            _panel = GUIManager.Instance.CreateWoodpanel(
                transform,
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                880f,
                640f,
                true
            );
            // The panel is renamed after creation, so it can be told apart from other Jotunn wood
            // panels in the scene.
            _panel.name = "WardMainWindow";

            // Title Text
            GameObject titleObj = new GameObject("TitleText", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(WardTextElement));
            titleObj.transform.SetParent(_panel.transform, false);
            RectTransform titleRt = titleObj.GetComponent<RectTransform>();
            titleRt.anchorMin = new Vector2(0f, 1f);
            titleRt.anchorMax = new Vector2(0f, 1f);
            titleRt.pivot = new Vector2(0f, 1f);
            titleRt.anchoredPosition = new Vector2(30f, -20f);
            titleRt.sizeDelta = new Vector2(520f, 32f);
            _titleText = titleObj.GetComponent<TextMeshProUGUI>();
            _titleText.text = "$wmb_window_title".Localize();
            _titleText.font = UIFonts.GetPrimaryFont();
            _titleText.fontSize = 20f;
            _titleText.color = WardColorPalette.ValheimOrange;
            _titleText.alignment = TextAlignmentOptions.Left;
            // Sets the base size to 20 so ApplyFontSizeToHierarchy scales from it. Large mode, for
            // example, gives 24.
            titleObj.GetComponent<WardTextElement>().baseFontSize = 20;

            // Font Size Cycle Button
            GameObject fontSizeBtnObj = GUIManager.Instance.CreateButton(
                "$wmb_font_small".Localize(),
                _panel.transform,
                new Vector2(1f, 1f),
                new Vector2(1f, 1f),
                new Vector2(-316f, -36f),
                125f,
                34f
            );
            // The size is set again on the RectTransform after creation, so the button is exactly
            // 125 by 34.
            fontSizeBtnObj.GetComponent<RectTransform>().sizeDelta = new Vector2(125f, 34f);
            _fontSizeBtnText = WardUIFactory.SetupButtonText(fontSizeBtnObj, "$wmb_font_small".Localize(), 13f, null, TextAlignmentOptions.Center, true);
            var fsBtn = fontSizeBtnObj.GetComponent<Button>();
            var fsNav = fsBtn.navigation;
            // Navigation mode None keeps Unity's automatic selectable navigation from moving focus
            // onto this button. When a gamepad is active, its label carries a gamepad glyph
            // instead.
            fsNav.mode = Navigation.Mode.None;
            fsBtn.navigation = fsNav;
            fsBtn.onClick.AddListener(OnCycleFontSizeClicked);

            // Remote Wards Selector Button
            GameObject wardsBtnObj = GUIManager.Instance.CreateButton(
                "$wmb_other_wards".Localize(),
                _panel.transform,
                new Vector2(1f, 1f),
                new Vector2(1f, 1f),
                new Vector2(-156f, -36f),
                175f,
                34f
            );
            wardsBtnObj.GetComponent<RectTransform>().sizeDelta = new Vector2(175f, 34f);
            _otherWardsBtnText = WardUIFactory.SetupButtonText(wardsBtnObj, "$wmb_other_wards".Localize(), 13f, null, TextAlignmentOptions.Center, true);
            var wrBtn = wardsBtnObj.GetComponent<Button>();
            var wrNav = wrBtn.navigation;
            // Kept out of automatic navigation, like the font button.
            wrNav.mode = Navigation.Mode.None;
            wrBtn.navigation = wrNav;
            wrBtn.onClick.AddListener(OnOtherWardsClicked);

            // Red Close X Button (Right Corner)
            GameObject closeBtnObj = GUIManager.Instance.CreateButton(
                "X",
                _panel.transform,
                new Vector2(1f, 1f),
                new Vector2(1f, 1f),
                new Vector2(-36f, -36f),
                36f,
                34f
            );
            closeBtnObj.GetComponent<RectTransform>().sizeDelta = new Vector2(36f, 34f);
            _closeBtnText = WardUIFactory.SetupButtonText(closeBtnObj, "X", 14f, WardColorPalette.DangerRed, TextAlignmentOptions.Center, true);
            var closeBtn = closeBtnObj.GetComponent<Button>();
            var closeNav = closeBtn.navigation;
            closeNav.mode = Navigation.Mode.None;
            closeBtn.navigation = closeNav;
            // Wired straight to Close, which also closes an open selector itself.
            closeBtn.onClick.AddListener(Close);

            // 2. Dynamic Tab Bar (6 Horizontal Tabs)
            _tabBar = new GameObject("TabBar");
            _tabBar.transform.SetParent(_panel.transform, false);
            RectTransform tbRt = _tabBar.AddComponent<RectTransform>();
            tbRt.anchorMin = new Vector2(0f, 1f);
            tbRt.anchorMax = new Vector2(1f, 1f);
            tbRt.pivot = new Vector2(0.5f, 1f);
            tbRt.offsetMin = new Vector2(30f, -96f);
            tbRt.offsetMax = new Vector2(-30f, -60f);

            // The layout group sizes each child from its LayoutElement. Forced width expansion is
            // off, so widths come from the preferred and flexible values set in
            // UpdateTabButtonDimensions.
            var tabLayout = _tabBar.AddComponent<HorizontalLayoutGroup>();
            tabLayout.childControlWidth = true;
            tabLayout.childControlHeight = true;
            tabLayout.childForceExpandWidth = false;
            tabLayout.childForceExpandHeight = true;
            tabLayout.spacing = 8f;

            // The order of these keys defines tab indices 0 to 5. It must match the Root toggles
            // in SwitchTab, the switch in GetActiveTabRoot and the index checks in
            // UpdateTabButtonVisibility.
            string[] tabNames = { "$wmb_tab_overview", "$wmb_tab_defenses", "$wmb_tab_upkeep", "$wmb_tab_access", "$wmb_tab_roster", "$wmb_tab_management" };
            for (int i = 0; i < tabNames.Length; i++)
            {
                int index = i; // closure capture
                GameObject tabBtnObj = GUIManager.Instance.CreateButton(
                    tabNames[i].Localize(),
                    _tabBar.transform,
                    Vector2.zero,
                    Vector2.zero,
                    Vector2.zero,
                    130f,
                    36f
                );
                WardUIFactory.SetupButtonText(tabBtnObj, tabNames[i].Localize(), 13f, null, TextAlignmentOptions.Center, false);
                var layout = tabBtnObj.AddComponent<LayoutElement>();
                layout.minHeight = 36f;
                layout.preferredHeight = 36f;
                layout.flexibleWidth = 1f; // Fill evenly within 880px tab bar
                
                var btn = tabBtnObj.GetComponent<Button>();
                btn.onClick.AddListener(() => SwitchTab(index));
                _tabButtons[i] = btn;
            }
            
            // Size tab buttons to their labels
            UpdateTabButtonDimensions();

            // 3. Content Area Container (Between Y=-106f and Y=+56f, taking remaining space)
            GameObject contentObj = new GameObject("ContentArea");
            contentObj.transform.SetParent(_panel.transform, false);
            _contentRt = contentObj.AddComponent<RectTransform>();
            _contentRt.anchorMin = Vector2.zero;
            _contentRt.anchorMax = Vector2.one;
            _contentRt.offsetMin = new Vector2(30f, 56f);
            _contentRt.offsetMax = new Vector2(-30f, -106f);

            // Build separate Tab instances
            _tabOverview = new TabOverview();
            // Each tab builds its own root under the shared content area. SwitchTab and
            // OpenAttunementView keep just one root active.
            _tabOverview.Build(contentObj.transform);

            _tabDefenses = new TabDefenses();
            _tabDefenses.Build(contentObj.transform);

            _tabUpkeep = new TabUpkeep();
            _tabUpkeep.Build(contentObj.transform);

            _tabAccess = new TabAccess();
            _tabAccess.Build(contentObj.transform);

            _tabRoles = new TabRoles();
            _tabRoles.Build(contentObj.transform);

            _tabManagement = new global::WardMeBruh.UI.Tabs.TabManagement();
            _tabManagement.Build(contentObj.transform);

            _tabAttunement = new TabAttunement();
            // The attunement root shares the content area but has no tab button. It is shown only
            // through OpenAttunementView.
            _tabAttunement.Build(contentObj.transform);

            // 4. Attunement Footer Bar (adjacent to bottom border)
            _footerBar = new GameObject("AttunementFooterBar");
            _footerBar.transform.SetParent(_panel.transform, false);
            RectTransform fbRt = _footerBar.AddComponent<RectTransform>();
            fbRt.anchorMin = new Vector2(0f, 0f);
            fbRt.anchorMax = new Vector2(1f, 0f);
            fbRt.pivot = new Vector2(0.5f, 0f);
            fbRt.offsetMin = new Vector2(30f, 14f);
            fbRt.offsetMax = new Vector2(-30f, 50f);

            // Attunement Status Text
            GameObject statsTextObj = new GameObject("FooterStatusText", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(WardTextElement));
            statsTextObj.transform.SetParent(_footerBar.transform, false);
            RectTransform stRt = statsTextObj.GetComponent<RectTransform>();
            stRt.anchorMin = new Vector2(0f, 0f);
            // The status text takes the left 68 percent of the footer. The attunement button is
            // pinned to the right part.
            stRt.anchorMax = new Vector2(0.68f, 1f);
            stRt.pivot = new Vector2(0f, 0.5f);
            stRt.offsetMin = Vector2.zero;
            stRt.offsetMax = Vector2.zero;
            _footerStatusText = statsTextObj.GetComponent<TextMeshProUGUI>();
            _footerStatusText.font = UIFonts.GetPrimaryFont();
            _footerStatusText.fontSize = 13f;
            _footerStatusText.color = WardColorPalette.ValheimBeige;
            _footerStatusText.alignment = TextAlignmentOptions.Left;
            statsTextObj.GetComponent<WardTextElement>().baseFontSize = 13;

            // Ward Attunement Toggle Button (Right aligned inside footer)
            GameObject attuneBtnObj = GUIManager.Instance.CreateButton(
                "$wmb_btn_ward_attunement".Localize(),
                _footerBar.transform,
                new Vector2(1f, 0.5f),
                new Vector2(1f, 0.5f),
                Vector2.zero,
                240f,
                34f
            );
            RectTransform atRt = attuneBtnObj.GetComponent<RectTransform>();
            // With the pivot on the right edge, an anchored position of zero puts the button's
            // right side flush with the footer's right edge.
            atRt.pivot = new Vector2(1f, 0.5f);
            atRt.anchoredPosition = Vector2.zero;
            atRt.sizeDelta = new Vector2(240f, 34f);
            _footerAttunementBtnText = WardUIFactory.SetupButtonText(attuneBtnObj, "$wmb_btn_ward_attunement".Localize(), 12f, WardColorPalette.GoldAmber, TextAlignmentOptions.Center, true);
            _footerAttunementBtn = attuneBtnObj.GetComponent<Button>();
            _footerAttunementBtn.onClick.AddListener(OnFooterAttunementClicked);

            // Initialize Remote Wards Selector
            _remoteSelector = new RemoteWardSelectorModal();
            // The selector lives under the panel and reports the chosen ward through
            // OnRemoteWardSelected.
            _remoteSelector.Build(_panel.transform, OnRemoteWardSelected);

            // Initialize Controller
            _gamepadController = new WardDialogGamepadController(this, _panel);
            // The controller receives the tab bar, panel and header texts it navigates between.
            _gamepadController.InitializeElements(_tabBar, _panel.GetComponent<RectTransform>(), _otherWardsBtnText, _closeBtnText);

            // Default Tab View
            SwitchTab(0);

            // Apply default saved GUI Font Size Mode
            _currentFontSizeMode = ConfigRegistry.GuiFontSize != null ? ConfigRegistry.GuiFontSize.Value : WardFontSizeMode.Small;
            // Uses the saved mode, or Small when the config entry is absent. ApplyFontSize writes
            // the mode back and sets the button label.
            ApplyFontSize(_currentFontSizeMode);

            // Left inactive, so the hub appears only when Open activates it.
            _panel.SetActive(false);
        }

        public void Open(PrivateArea ward)
        {
            // A ward without a valid network view has no ZDO to read, so the request is ignored.
            if (ward == null || ward.m_nview == null || !ward.m_nview.IsValid()) return;
            // The hub key that closed the window this frame must not reopen it through the
            // player's interact or hub-key handling later in the same frame.
            if (LastClosedFrame == Time.frameCount) return;

            ZDO zdo = ward.m_nview.GetZDO();
            // With no local player, the permission check runs against id 0.
            long playerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

            // Verify the player may view the GUI before opening it
            if (!WardRoleManager.CanPerform(zdo, playerId, "core.view_gui"))
            {
                // On refusal nothing changes: a closed window stays closed, and an open one keeps
                // showing its previous ward.
                return;
            }

            // When the window is already open, for example after a remote selection, the original
            // physical ward is kept and only _activeWard changes.
            if (!IsOpen || _physicalWard == null)
            {
                _physicalWard = ward;
            }
            // Recorded so Update skips the hub key on this same frame.
            _openedFrame = Time.frameCount;

            _activeWard = ward;
            _panel.SetActive(true);
            
            // Immediate layout query and cache forcing to eliminate visual leaps on first open
            Canvas.ForceUpdateCanvases();
            if (_panel != null)
            {
                RectTransform panelRt = _panel.GetComponent<RectTransform>();
                if (panelRt != null)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(panelRt);
                }
            }
            
            // Game input stays blocked until Close or OnDestroy releases it.
            SetInputBlocked(true);

            WardPermissions.GetPlayerRole(zdo, playerId);
            // The name falls back to the localized default and the type falls back to Main when
            // the ZDO has no values.
            string wardName = zdo.GetString(WardZdoKeys.CustomName, "$wmb_default_ward_name".Localize());
            var type = (WardType)zdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main);
            string suffix = string.Empty;
            // A suffix is added only when the name contains neither the localization key nor the
            // English word. An extension named "North Gate" gets the localized type in
            // parentheses, while "Gate Extension" gets none.
            if (type == WardType.Extension && !wardName.Contains("$wmb_ward_type_extension") && !wardName.Contains("Extension"))
            {
                suffix = " (" + "$wmb_ward_type_extension".Localize() + ")";
            }
            else if (type == WardType.SubWard && !wardName.Contains("$wmb_ward_type_subward") && !wardName.Contains("Sub-Ward"))
            {
                suffix = " (" + "$wmb_ward_type_subward".Localize() + ")";
            }
            // The title is upper-cased after localization, so the case of the stored name doesn't
            // matter.
            _titleText.text = ((wardName.Localize()) + suffix).ToUpperInvariant();
            // Show/hide tab buttons based on player role authorizations
            UpdateTabButtonVisibility(zdo, playerId);

            // Bind Tabs to Ward target
            _tabOverview.Bind(_activeWard);
            // Every tab is rebound before SwitchTab, so the refresh it triggers reads the new
            // ward.
            _tabDefenses.Bind(_activeWard);
            _tabUpkeep.Bind(_activeWard);
            _tabAccess.Bind(_activeWard);
            _tabRoles.Bind(_activeWard);
            _tabManagement.Bind(_activeWard);
            _tabAttunement.Bind(_activeWard);

            UpdateFooterVisibility();
            // Opening always starts in the tab view. It restores the last tab index unless the
            // visibility check reset it to Overview.
            _isAttunementViewOpen = false;
            SwitchTab(_currentTabIndex);

            // Apply font scaling
            ApplyFontSizeToHierarchy(_panel, _currentFontSizeMode);

            // Lets the controller reset its focus state for the newly opened window.
            _gamepadController?.OnWindowOpened();
            UpdateTabButtonDimensions();
            RefreshCurrentKeyhints();
            // Runs the width measurement once more on the next frame.
            StartCoroutine(DeferredTabRebuild());
        }

        /// <summary>
        /// yield return null resumes on the next frame, after the panel has been active for one
        /// render. The button widths are then measured again from the text meshes of that frame.
        /// </summary>
        private System.Collections.IEnumerator DeferredTabRebuild()
        {
            yield return null;
            UpdateTabButtonDimensions();
        }

        /// <summary>
        /// The Overview button at index 0 is never hidden. Each other tab stays visible if the
        /// player may perform at least one of the abilities checked for it.
        /// </summary>
        private void UpdateTabButtonVisibility(ZDO zdo, long playerId)
        {
            // Hide a tab when the player holds none of its abilities.
            bool canSeeDefenses = WardRoleManager.CanPerform(zdo, playerId, "defenses.dome_size") ||
                                 WardRoleManager.CanPerform(zdo, playerId, "defenses.combat") ||
                                 WardRoleManager.CanPerform(zdo, playerId, "defenses.camouflage") ||
                                 WardRoleManager.CanPerform(zdo, playerId, "defenses.biome") ||
                                 WardRoleManager.CanPerform(zdo, playerId, "defenses.tames");

            bool canSeeUpkeep = WardRoleManager.CanPerform(zdo, playerId, "upkeep.repair") ||
                               WardRoleManager.CanPerform(zdo, playerId, "upkeep.autofuel") ||
                               WardRoleManager.CanPerform(zdo, playerId, "upkeep.autodoors") ||
                               WardRoleManager.CanPerform(zdo, playerId, "upkeep.perks") ||
                               WardRoleManager.CanPerform(zdo, playerId, "upkeep.waterdrain") ||
                               WardRoleManager.CanPerform(zdo, playerId, "upkeep.security");

            bool canSeeAccess = WardRoleManager.CanPerform(zdo, playerId, "access.doors") ||
                               WardRoleManager.CanPerform(zdo, playerId, "access.chests") ||
                               WardRoleManager.CanPerform(zdo, playerId, "access.portals");

            // Roster and Management each depend on a single ability.
            bool canSeeRoster = WardRoleManager.CanPerform(zdo, playerId, "personnel.roster");
            bool canSeeManagement = WardRoleManager.CanPerform(zdo, playerId, "personnel.governance");

            // The null checks cover calls made before BuildWindow has filled the array.
            if (_tabButtons[1] != null) _tabButtons[1].gameObject.SetActive(canSeeDefenses);
            if (_tabButtons[2] != null) _tabButtons[2].gameObject.SetActive(canSeeUpkeep);
            if (_tabButtons[3] != null) _tabButtons[3].gameObject.SetActive(canSeeAccess);
            if (_tabButtons[4] != null) _tabButtons[4].gameObject.SetActive(canSeeRoster);
            if (_tabButtons[5] != null) _tabButtons[5].gameObject.SetActive(canSeeManagement);

            // If current active tab is now hidden, force switch back to Overview
            if ((_currentTabIndex == 1 && !canSeeDefenses) ||
                (_currentTabIndex == 2 && !canSeeUpkeep) ||
                (_currentTabIndex == 3 && !canSeeAccess) ||
                (_currentTabIndex == 4 && !canSeeRoster) ||
                (_currentTabIndex == 5 && !canSeeManagement))
            {
                // Only the index is reset here. Open and RefreshCurrentTab then call SwitchTab
                // with it, which shows Overview.
                _currentTabIndex = 0;
            }
            // Hidden buttons leave the layout, so the widths of the remaining tabs are
            // recalculated.
            UpdateTabButtonDimensions();
        }

        /// <summary>
        /// Static, so Open and the per-frame checks can compare against the current frame.
        /// </summary>
        public static int LastClosedFrame { get; private set; } = -1;

        public void Close()
        {
            // Recorded first, so a hub key press later in this frame cannot reopen the window
            // through Open.
            LastClosedFrame = Time.frameCount;
            if (_tabAttunement != null)
            {
                // Stops any attunement channel in progress so it does not continue after the
                // window is gone.
                _tabAttunement.CancelChannel();
            }
            if (_remoteSelector != null && _remoteSelector.IsOpen)
            {
                _remoteSelector.Close();
            }
            if (_panel != null)
            {
                _panel.SetActive(false);
            }
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
            // Clearing both means the next Open treats its ward as the physical ward.
            _physicalWard = null;
            _activeWard = null;
            SetInputBlocked(false);
            // Holds off player-controller input for 0.1 seconds, so the closing press is not also
            // taken by the character.
            PlayerController.SetTakeInputDelay(0.1f);
        }

        /// <summary>
        /// Used after live changes such as role edits. It rechecks tab visibility, rebuilds the
        /// footer and then redraws whichever view is showing.
        /// </summary>
        public void RefreshCurrentTab()
        {
            if (!IsOpen || _activeWard == null) return;
            
            // Re-evaluate button visibility in case role was changed live via Personnel tab
            if (_activeWard.m_nview != null && _activeWard.m_nview.IsValid())
            {
                ZDO z = _activeWard.m_nview.GetZDO();
                long pId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
                UpdateTabButtonVisibility(z, pId);
            }

            UpdateAttunementFooter();
            
            if (_isAttunementViewOpen)
            {
                if (_tabBar != null) _tabBar.SetActive(false);
                // The tab bar is hidden, so the content area extends up to 60 px from the top
                // instead of 106.
                if (_contentRt != null) _contentRt.offsetMax = new Vector2(-30f, -60f);
                _tabAttunement.Refresh();
            }
            else
            {
                if (_tabBar != null) _tabBar.SetActive(true);
                if (_contentRt != null) _contentRt.offsetMax = new Vector2(-30f, -106f);
                SwitchTab(_currentTabIndex);
            }
        }

        /// <summary>
        /// The footer button toggles between the attunement view and the last selected tab.
        /// </summary>
        public void OnFooterAttunementClicked()
        {
            if (_isAttunementViewOpen)
            {
                SwitchTab(_currentTabIndex);
            }
            else
            {
                OpenAttunementView();
            }
        }

        /// <summary>
        /// Shows the attunement root in place of the tabs. _currentTabIndex is left untouched so
        /// SwitchTab can return to the same tab.
        /// </summary>
        public void OpenAttunementView()
        {
            _isAttunementViewOpen = true;
            
            if (_tabBar != null) _tabBar.SetActive(false);
            if (_contentRt != null) _contentRt.offsetMax = new Vector2(-30f, -60f);

            // No tab label is highlighted while the attunement view is shown.
            for (int i = 0; i < _tabButtons.Length; i++)
            {
                if (_tabButtons[i] != null)
                {
                    var btnText = _tabButtons[i].GetComponentInChildren<TextMeshProUGUI>();
                    if (btnText != null) btnText.color = WardColorPalette.ValheimBeige;
                }
            }

            _tabOverview.Root.SetActive(false);
            _tabDefenses.Root.SetActive(false);
            _tabUpkeep.Root.SetActive(false);
            _tabAccess.Root.SetActive(false);
            _tabRoles.Root.SetActive(false);
            _tabManagement.Root.SetActive(false);
            _tabAttunement.Root.SetActive(true);

            // Refreshed before the footer, so the footer label switches to the return text now
            // that the view flag is set.
            _tabAttunement.Refresh();
            UpdateAttunementFooter();
            
            // Re-applied because the attunement root may have created texts without a recorded
            // base size.
            ApplyFontSizeToHierarchy(_panel, _currentFontSizeMode);
            _gamepadController?.OnTabChanged();
        }

        /// <summary>
        /// Always leaves the attunement view. An index outside 0 to 5 hides every root and
        /// refreshes none.
        /// </summary>
        public void SwitchTab(int tabIndex)
        {
            _isAttunementViewOpen = false;
            _currentTabIndex = tabIndex;

            if (_tabBar != null) _tabBar.SetActive(true);
            // Restores the 106 px top inset that leaves room under the visible tab bar.
            if (_contentRt != null) _contentRt.offsetMax = new Vector2(-30f, -106f);

            // Highlight current tab button
            for (int i = 0; i < _tabButtons.Length; i++)
            {
                if (_tabButtons[i] != null)
                {
                    var btnText = _tabButtons[i].GetComponentInChildren<TextMeshProUGUI>();
                    if (btnText != null)
                    {
                        btnText.color = (i == tabIndex) ? WardColorPalette.ValheimOrange : WardColorPalette.ValheimBeige;
                    }
                }
            }

            // Show only the selected tab's root content container
            _tabOverview.Root.SetActive(tabIndex == 0);
            _tabDefenses.Root.SetActive(tabIndex == 1);
            _tabUpkeep.Root.SetActive(tabIndex == 2);
            _tabAccess.Root.SetActive(tabIndex == 3);
            _tabRoles.Root.SetActive(tabIndex == 4);
            _tabManagement.Root.SetActive(tabIndex == 5);
            _tabAttunement.Root.SetActive(false);

            // Invoke respective refresh cycle
            if (tabIndex == 0) _tabOverview.Refresh();
            else if (tabIndex == 1) _tabDefenses.Refresh();
            else if (tabIndex == 2) _tabUpkeep.Refresh();
            else if (tabIndex == 3) _tabAccess.Refresh();
            else if (tabIndex == 4) _tabRoles.Refresh();
            else if (tabIndex == 5) _tabManagement.Refresh();

            // Updated after the refresh, so the footer reflects any state the tab just loaded.
            UpdateAttunementFooter();

            // Re-apply font scaling dynamically in case new components showed up
            ApplyFontSizeToHierarchy(_panel, _currentFontSizeMode);
            // Tells the controller that the visible elements changed, so it can rebuild its
            // navigation targets.
            _gamepadController?.OnTabChanged();
        }

        /// <summary>
        /// Indexed by rank. The footer adds 1 to the attuned rune index, so rune 0 shows "I" and
        /// rune 7 shows "VIII".
        /// </summary>
        private static readonly string[] RomanRanks = { "0", "I", "II", "III", "IV", "V", "VI", "VII", "VIII" };

        /// <summary>
        /// Returns early when no valid ward is active, which is the case during BuildWindow's first
        /// SwitchTab.
        /// </summary>
        private void UpdateAttunementFooter()
        {
            if (_activeWard == null || _activeWard.m_nview == null || !_activeWard.m_nview.IsValid()) return;

            ZDO zdo = _activeWard.m_nview.GetZDO();
            bool isExtension = zdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main) == (int)WardType.Extension;
            // Progression is read from the effective ward's ZDO, so an extension shows the
            // attunement of the ward it resolves to.
            ZDO parentZdo = WardQueryService.GetEffectiveWardZdo(zdo);

            // Ends as the highest attuned rune index from 0 to 7, or -1 when none is attuned. If
            // runes 0, 1 and 2 are attuned it ends at 2 and the footer shows "Rank III".
            int attunedIdx = -1;
            for (int i = 0; i <= 7; i++)
            {
                var rune = (WardRune)i;
                if (WardProgressionService.IsRuneAttuned(parentZdo, rune)) attunedIdx = i;
            }

            // Update footer status
            if (_footerStatusText != null)
            {
                // The colors are turned into hex strings for TMP rich-text color tags.
                string hexOrange = UnityEngine.ColorUtility.ToHtmlStringRGB(WardColorPalette.ValheimOrange);
                string hexGreen = UnityEngine.ColorUtility.ToHtmlStringRGB(WardColorPalette.ValheimGreen);
                string hexMuted = UnityEngine.ColorUtility.ToHtmlStringRGB(WardColorPalette.TextMuted);
                string localizedRuneName = attunedIdx >= 0 ? WardProgressionService.GetRuneNameLocalizationKey((WardRune)attunedIdx).Localize() : string.Empty;
                // With attunedIdx -1, RomanRanks is not indexed and the muted status is shown
                // instead.
                string statusStr = attunedIdx < 0 ? "<color=#" + hexMuted + ">None</color>" : "<color=#" + hexGreen + ">Rank " + RomanRanks[attunedIdx + 1] + " (" + localizedRuneName + ")</color>";
                _footerStatusText.text = "<color=#" + hexOrange + ">⚡ ATTUNEMENT:</color> " + statusStr;
            }

            // Footer button visibility: hidden for extensions, visible for parents
            if (_footerAttunementBtn != null)
            {
                // Extensions have no attunement view of their own, so the button is hidden.
                if (isExtension)
                {
                    _footerAttunementBtn.gameObject.SetActive(false);
                    // SwitchTab calls this method again, but with the view flag already cleared,
                    // so this branch is not reached twice.
                    if (_isAttunementViewOpen) SwitchTab(_currentTabIndex);
                }
                else
                {
                    _footerAttunementBtn.gameObject.SetActive(true);
                    if (_footerAttunementBtnText != null)
                    {
                        bool gamepadActive = ZInput.IsGamepadActive();
                        // The Y glyph prefix is shown only while a gamepad is active.
                        string yGlyph = WardGamepadNavHelper.GetGamepadGlyph("Y");
                        if (_isAttunementViewOpen)
                        {
                            string backText = "$wmb_btn_return_to_base_settings".Localize();
                            _footerAttunementBtnText.text = gamepadActive ? yGlyph + " " + backText : backText;
                            _footerAttunementBtnText.color = WardColorPalette.ValheimBeige;
                        }
                        else
                        {
                            // The next rune to attune. Once all eight are attuned, nextIdx is 8
                            // and the button never turns gold.
                            int nextIdx = attunedIdx + 1;
                            bool availableNow = false;
                            if (nextIdx <= 7)
                            {
                                WardRune nextRune = (WardRune)nextIdx;
                                availableNow = WardProgressionService.CanAttuneRune(parentZdo, nextRune, Player.m_localPlayer, out _);
                            }
                            string labelText = "$wmb_btn_ward_attunement".Localize();
                            _footerAttunementBtnText.text = gamepadActive ? yGlyph + " " + labelText : labelText;
                            // Gold when the player can attune the next rune right now, beige
                            // otherwise.
                            _footerAttunementBtnText.color = availableNow ? WardColorPalette.GoldAmber : WardColorPalette.ValheimBeige;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Without the footer, the content area's bottom inset drops from 56 to 25 px to use the
        /// freed space.
        /// </summary>
        private void UpdateFooterVisibility()
        {
            bool progressionEnabled = ConfigRegistry.EnableProgressionSystem != null && ConfigRegistry.EnableProgressionSystem.Value;
            if (_footerBar != null) _footerBar.SetActive(progressionEnabled);
            if (_contentRt != null) _contentRt.offsetMin = new Vector2(30f, progressionEnabled ? 56f : 25f);
        }

        public void OnOtherWardsClicked()
        {
            // Open remote modal passing both current viewed ward and physical interacted ward
            _remoteSelector.Open(_activeWard, _physicalWard);
        }

        /// <summary>
        /// Redraws the selector only while it is visible; otherwise it is a no-op.
        /// </summary>
        public void RefreshRemoteSelector()
        {
            if (_remoteSelector != null && _remoteSelector.IsOpen)
            {
                _remoteSelector.Refresh();
            }
        }

        /// <summary>
        /// Only wards in PrivateArea.m_allAreas are searched, so a ward must be loaded locally to
        /// be opened remotely.
        /// </summary>
        private void OnRemoteWardSelected(KnownWard known)
        {
            if (known == null) return;

            // Search loaded wards for the selected ZDOID
            if (PrivateArea.m_allAreas != null)
            {
                for (int i = 0; i < PrivateArea.m_allAreas.Count; i++)
                {
                    PrivateArea area = PrivateArea.m_allAreas[i];
                    if (area != null && area.m_nview != null && area.m_nview.IsValid() && area.m_nview.GetZDO().m_uid == known.ZdoId)
                    {
                        // Calling Open while the window is open keeps _physicalWard and switches
                        // only the viewed ward.
                        Open(area);
                        return;
                    }
                }
            }

            Player p = Player.m_localPlayer;
            // No loaded ward matches the id, so the player gets a center-screen message and the
            // current view stays.
            if (p != null) p.Message(MessageHud.MessageType.Center, "$wmb_modal_ward_out_of_range".Localize());
        }

        public void OnCycleFontSizeClicked()
        {
            // Cycles Small to Medium to Large and back to Small. Any other value also goes to
            // Small.
            WardFontSizeMode next = _currentFontSizeMode switch
            {
                WardFontSizeMode.Small => WardFontSizeMode.Medium,
                WardFontSizeMode.Medium => WardFontSizeMode.Large,
                _ => WardFontSizeMode.Small,
            };
            ApplyFontSize(next);
        }

        /// <summary>
        /// Stores the mode, writes it to config so it persists, relabels the button, re-scales the
        /// panel, and updates the selector and rename dialog when they are open.
        /// </summary>
        public void ApplyFontSize(WardFontSizeMode mode)
        {
            _currentFontSizeMode = mode;
            if (ConfigRegistry.GuiFontSize != null)
            {
                ConfigRegistry.GuiFontSize.Value = mode;
            }

            // Update button label
            if (_fontSizeBtnText != null)
            {
                bool gamepadActive = ZInput.IsGamepadActive();
                string labelText = mode switch
                {
                    WardFontSizeMode.Medium => "$wmb_font_medium".Localize(),
                    WardFontSizeMode.Large => "$wmb_font_large".Localize(),
                    _ => "$wmb_font_small".Localize(),
                };
                // The LS glyph prefix is shown only while a gamepad is active.
                string glyph = WardGamepadNavHelper.GetGamepadGlyph("LS");
                _fontSizeBtnText.text = gamepadActive ? glyph + " " + labelText : labelText;
            }

            ApplyFontSizeToHierarchy(_panel, mode);
            // Larger text changes label widths, so the tab buttons are measured again.
            UpdateTabButtonDimensions();
            if (_remoteSelector != null && _remoteSelector.IsOpen)
            {
                _remoteSelector.Refresh();
            }

            if (EntityRenameDialog.Instance != null && EntityRenameDialog.Instance.IsOpen)
            {
                // The rename dialog is scaled separately because it is not part of this panel's
                // hierarchy.
                EntityRenameDialog.Instance.ApplyFontSize(mode);
            }
        }

        public bool IsAttunementViewOpen => _isAttunementViewOpen;
        public bool IsRemoteSelectorOpen => _remoteSelector != null && _remoteSelector.IsOpen;
        public global::WardMeBruh.UI.Tabs.TabManagement TabManagement => _tabManagement;
        public RemoteWardSelectorModal RemoteSelector => _remoteSelector;
        public WardDialogGamepadController GamepadController => _gamepadController;
        public GameObject TabBar => _tabBar;
        /// <summary>
        /// Returns the live array, so changes made by callers affect the hub's own buttons.
        /// </summary>
        public Button[] TabButtons => _tabButtons;
        public Button FooterAttunementBtn => _footerAttunementBtn;
        public int CurrentTabIndex => _currentTabIndex;
        public GameObject Panel => _panel;

        /// <summary>
        /// Returns null for an index outside 0 to 5 or for a tab that is not built.
        /// </summary>
        public GameObject GetActiveTabRoot()
        {
            if (_isAttunementViewOpen) return _tabAttunement?.Root;
            return _currentTabIndex switch
            {
                0 => _tabOverview?.Root,
                1 => _tabDefenses?.Root,
                2 => _tabUpkeep?.Root,
                3 => _tabAccess?.Root,
                4 => _tabRoles?.Root,
                5 => _tabManagement?.Root,
                _ => null,
            };
        }

        /// <summary>
        /// In the attunement view this returns to the current tab. Otherwise it steps forward,
        /// wrapping, to the next visible button.
        /// </summary>
        public void NavigateTabNext()
        {
            if (_isAttunementViewOpen)
            {
                SwitchTab(_currentTabIndex);
                return;
            }
            for (int step = 1; step <= 5; step++)
            {
                // Tries up to five following indices. From tab 2 with tabs 3 and 4 hidden it lands
                // on 5, and from 5 it wraps to 0. If no other tab is visible, nothing changes.
                int nextIdx = (_currentTabIndex + step) % 6;
                if (_tabButtons[nextIdx] != null && _tabButtons[nextIdx].gameObject.activeSelf)
                {
                    SwitchTab(nextIdx);
                    return;
                }
            }
        }

        public void NavigateTabPrevious()
        {
            if (_isAttunementViewOpen)
            {
                SwitchTab(_currentTabIndex);
                return;
            }
            for (int step = 1; step <= 5; step++)
            {
                // Adding 6 keeps the value non-negative before the modulo. From tab 0 the first
                // candidate is (0 - 1 + 6) % 6 = 5.
                int prevIdx = (_currentTabIndex - step + 6) % 6;
                if (_tabButtons[prevIdx] != null && _tabButtons[prevIdx].gameObject.activeSelf)
                {
                    SwitchTab(prevIdx);
                    return;
                }
            }
        }

        /// <summary>
        /// Rebuilds the header labels with or without gamepad glyphs, then the footer label, for
        /// the current input device.
        /// </summary>
        public void RefreshCurrentKeyhints()
        {
            bool gamepadActive = ZInput.IsGamepadActive();

            if (_otherWardsBtnText != null)
            {
                string baseText = "$wmb_other_wards".Localize();
                string glyph = WardGamepadNavHelper.GetGamepadGlyph("X");
                _otherWardsBtnText.text = gamepadActive ? glyph + " " + baseText : baseText;
            }

            if (_closeBtnText != null)
            {
                string glyph = WardGamepadNavHelper.GetGamepadGlyph("B");
                // The close label keeps the literal X and adds the B glyph in front of it.
                _closeBtnText.text = gamepadActive ? glyph + " X" : "X";
            }

            if (_fontSizeBtnText != null)
            {
                string labelText = _currentFontSizeMode switch
                {
                    WardFontSizeMode.Medium => "$wmb_font_medium".Localize(),
                    WardFontSizeMode.Large => "$wmb_font_large".Localize(),
                    _ => "$wmb_font_small".Localize(),
                };
                string glyph = WardGamepadNavHelper.GetGamepadGlyph("LS");
                _fontSizeBtnText.text = gamepadActive ? glyph + " " + labelText : labelText;
            }

            UpdateAttunementFooter();
        }

        /// <summary>
        /// Adjusts tab button cell widths to fit their labels without clipping,
        /// then rebuilds the panel and tab bar layouts.
        /// </summary>
        public void UpdateTabButtonDimensions()
        {
            if (_tabBar == null) return;

            // 1. Strip auto-resizers and calculate optimized preferred width per button cell
            for (int i = 0; i < _tabButtons.Length; i++)
            {
                // Slots left empty in the array are skipped.
                var btn = _tabButtons[i];
                if (btn == null) continue;

                // Remove legacy auto-resizer components
                var legacyResizer = btn.GetComponent<WardButtonAutoResizer>();
                if (legacyResizer != null)
                {
                    // Destroy takes effect later in the frame. Removing the component stops it
                    // from also setting this button's size.
                    UnityEngine.Object.Destroy(legacyResizer);
                }

                var layout = btn.GetComponent<LayoutElement>();
                if (layout == null)
                {
                    layout = btn.gameObject.AddComponent<LayoutElement>();
                }

                var txt = btn.GetComponentInChildren<TextMeshProUGUI>();
                if (txt != null)
                {
                    // Forces the text mesh to regenerate, so preferredWidth reflects the current
                    // label and font size.
                    txt.ForceMeshUpdate();
                    float requiredWidth = txt.preferredWidth;
                    // The minimum width is capped at 105 while the preferred width is not. A 90 px
                    // label gives a min of 105 and a preferred of 114, and a 60 px label gives 76
                    // and 84.
                    layout.minWidth = Mathf.Min(requiredWidth + 16f, 105f);
                    layout.preferredWidth = requiredWidth + 24f;
                    layout.minHeight = 36f;
                    layout.preferredHeight = 36f;
                    layout.flexibleWidth = 1f; // Distributes excess as expansion slots, never exceeding parent bounds

                    var rt = btn.GetComponent<RectTransform>();
                    if (rt != null)
                    {
                        // The size is also set directly, so the button has a sensible size before
                        // the layout group runs.
                        rt.sizeDelta = new Vector2(layout.preferredWidth, 36f);
                    }
                }
            }

            // 2. Force layout build to map preferredWidths
            if (_panel != null)
            {
                RectTransform panelRt = _panel.GetComponent<RectTransform>();
                if (panelRt != null)
                {
                    // The panel is rebuilt first and then the tab bar itself, so the bar's
                    // children receive their widths in this same call.
                    LayoutRebuilder.ForceRebuildLayoutImmediate(panelRt);
                }
            }

            RectTransform barRt = _tabBar.GetComponent<RectTransform>();
            if (barRt != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(barRt);
            }
        }

        /// <summary>
        /// Static, so other windows can scale their own hierarchies. Inactive children are
        /// included, so hidden tabs are already scaled when they are shown.
        /// </summary>
        public static void ApplyFontSizeToHierarchy(GameObject root, WardFontSizeMode mode)
        {
            if (root == null) return;

            // The offset is added to each text's base size rather than to its current size.
            int addSize = mode switch
            {
                WardFontSizeMode.Medium => 2,
                WardFontSizeMode.Large => 4,
                _ => 0,
            };

            // Scale all TextMeshProUGUI components
            var tmpTexts = root.GetComponentsInChildren<TextMeshProUGUI>(true);
            foreach (var txt in tmpTexts)
            {
                if (txt == null) continue;
                var elem = txt.GetComponent<WardTextElement>();
                // On the first pass the current size is recorded as the base. Repeated calls then
                // apply the offset to that base instead of compounding it.
                if (elem == null)
                {
                    elem = txt.gameObject.AddComponent<WardTextElement>();
                    elem.baseFontSize = Mathf.RoundToInt(txt.fontSize);
                }
                // A 13 pt text with a recorded base of 13 becomes 17 in Large and returns to 13 in
                // Small.
                txt.fontSize = elem.baseFontSize + addSize;
            }

            // Scale all legacy UnityEngine.UI.Text components
            var legacyTexts = root.GetComponentsInChildren<UnityEngine.UI.Text>(true);
            foreach (var txt in legacyTexts)
            {
                if (txt == null) continue;
                var elem = txt.GetComponent<WardTextElement>();
                if (elem == null)
                {
                    elem = txt.gameObject.AddComponent<WardTextElement>();
                    // The legacy Text font size is already an integer, so it is stored without
                    // rounding.
                    elem.baseFontSize = txt.fontSize;
                }
                txt.fontSize = elem.baseFontSize + addSize;
            }
        }
    }
}
