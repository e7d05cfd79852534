/*
 * Drives gamepad control of a ward dialog: it builds bumper glyph labels and a button legend,
 * keeps a focus reticle on one selected control, and turns button, d-pad, trigger and stick input
 * into tab switches, focus moves, section jumps, shortcuts, submits and scrolling.
 * InitializeElements must run first to create the reticle and hint objects. OnWindowOpened and
 * OnTabChanged reset the shared focus state (_currentSelected and _lastFocusedIndex).
 * UpdateNavigation reads button-down input and scales scrolling by the frame's delta time, so it
 * works only when called once per frame. Focus changes go through SetFocus, which keeps the
 * reticle, EventSystem selection, remembered index, scroll position and management tooltip in
 * step.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using WardMeBruh.UI.Elements;
using WardMeBruh.Configuration;

namespace WardMeBruh.UI
{
    public class WardDialogGamepadController
    {
        /// <summary>
        /// Source of the tab buttons, the active tab root, the footer attunement button and the
        /// callbacks that shortcuts and tab switching invoke.
        /// </summary>
        private readonly WardMainWindow _window;
        /// <summary>
        /// Parent for the reticle and legend, and the starting point for finding the canvas that
        /// may hold an open dropdown list.
        /// </summary>
        private readonly GameObject _panel;

        private GameObject _tabBumperLeft;
        private GameObject _tabBumperRight;
        private GameObject _gamepadLegend;
        private TextMeshProUGUI _legendText;
        /// <summary>
        /// Created once in InitializeElements; it is passed null whenever no control should be
        /// marked, and the selected control otherwise.
        /// </summary>
        private GameObject _focusReticle;
        /// <summary>
        /// The control the reticle follows. It is reset to null on window open and tab change, then
        /// refilled by FocusFirstElement or RestoreFocusOrSelectFirst.
        /// </summary>
        private Selectable _currentSelected;
        /// <summary>
        /// Last mode passed to UpdateKeyhints; UpdateNavigation compares against it so hints are
        /// rebuilt only when the input mode flips.
        /// </summary>
        private bool _wasGamepadActive = false;
        /// <summary>
        /// Position of the last focused control in the GetContentSelectables list, used by
        /// RestoreFocusOrSelectFirst after focus is lost.
        /// </summary>
        private int _lastFocusedIndex = 0;
        /// <summary>
        /// Frame and unscaled time of the last accepted submit, used together to drop repeated A
        /// presses.
        /// </summary>
        private int _lastSubmitFrame;
        private float _lastSubmitTime;

        /// <summary>
        /// Only stores references; no UI objects exist until InitializeElements runs.
        /// </summary>
        public WardDialogGamepadController(WardMainWindow window, GameObject panel)
        {
            _window = window;
            _panel = panel;
        }

        /// <summary>
        /// Builds the reticle, the two bumper labels at the ends of the tab bar and the legend,
        /// removes Unity navigation from the tab buttons, then sets their visibility for the
        /// current input mode.
        /// </summary>
        public void InitializeElements(GameObject tabBar, RectTransform panelRt, TextMeshProUGUI otherWardsText, TextMeshProUGUI closeText)
        {
            _focusReticle = WardGamepadNavHelper.CreateFocusReticle(_panel.transform);

            // 1. Tab Bumpers (Elegant, minimal item wrapping tab bar safely)
            if (tabBar != null)
            {
                // The LayoutElement fixes the label at 36 by 36 with zero flexible width, so
                // whatever layout the tab bar uses cannot stretch it; sibling index 0 places it
                // before every tab.
                _tabBumperLeft = new GameObject("TabBumperLeft", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
                _tabBumperLeft.transform.SetParent(tabBar.transform, false);
                _tabBumperLeft.transform.SetSiblingIndex(0);
                var bleLayout = _tabBumperLeft.GetComponent<LayoutElement>();
                bleLayout.minWidth = 36f; bleLayout.preferredWidth = 36f; bleLayout.minHeight = 36f; bleLayout.preferredHeight = 36f; bleLayout.flexibleWidth = 0f;
                var blText = _tabBumperLeft.GetComponent<TextMeshProUGUI>();
                blText.font = UI.UIFonts.GetPrimaryFont();
                blText.fontSize = 18f;
                blText.alignment = TextAlignmentOptions.Center;
                blText.overflowMode = TextOverflowModes.Overflow;
                blText.textWrappingMode = TextWrappingModes.NoWrap;
                // The label is display only, so it does not intercept pointer events aimed at the
                // tab bar.
                blText.raycastTarget = false;

                _tabBumperRight = new GameObject("TabBumperRight", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
                _tabBumperRight.transform.SetParent(tabBar.transform, false);
                // Created after the left label, so making it the last sibling puts it after every
                // tab while the left label stays at index 0.
                _tabBumperRight.transform.SetAsLastSibling();
                var breLayout = _tabBumperRight.GetComponent<LayoutElement>();
                breLayout.minWidth = 36f; breLayout.preferredWidth = 36f; breLayout.minHeight = 36f; breLayout.preferredHeight = 36f; breLayout.flexibleWidth = 0f;
                var brText = _tabBumperRight.GetComponent<TextMeshProUGUI>();
                brText.font = UI.UIFonts.GetPrimaryFont();
                brText.fontSize = 18f;
                brText.alignment = TextAlignmentOptions.Center;
                brText.overflowMode = TextOverflowModes.Overflow;
                brText.textWrappingMode = TextWrappingModes.NoWrap;
                brText.raycastTarget = false;
            }

            // Disable explicit horizontal navigation mapping on tabs to isolate focus to the active content card
            if (_window.TabButtons != null)
            {
                // With navigation mode None, Unity's built-in directional navigation cannot move
                // selection onto a tab; tabs change only through LB and RB in HandleTabSwitching.
                for (int i = 0; i < _window.TabButtons.Length; i++)
                {
                    var btn = _window.TabButtons[i];
                    if (btn != null)
                    {
                        var nav = btn.navigation;
                        nav.mode = Navigation.Mode.None;
                        btn.navigation = nav;
                    }
                }
            }

            // 2. Gamepad Footer/Legend inside panel at the bottom just above footer
            _gamepadLegend = new GameObject("GamepadLegend", typeof(RectTransform), typeof(TextMeshProUGUI));
            _gamepadLegend.transform.SetParent(_panel.transform, false);
            RectTransform legendRt = _gamepadLegend.GetComponent<RectTransform>();
            // Anchors stretch the legend across the panel's lower edge with a 30-unit inset on
            // each side; the vertical offsets place a 22-unit strip from 6 to 28 units below that
            // edge.
            legendRt.anchorMin = new Vector2(0, 0f);
            legendRt.anchorMax = new Vector2(1, 0f);
            legendRt.pivot = new Vector2(0.5f, 1f);
            legendRt.offsetMin = new Vector2(30f, -28f);
            legendRt.offsetMax = new Vector2(-30f, -6f);
            _legendText = _gamepadLegend.GetComponent<TextMeshProUGUI>();
            _legendText.font = UI.UIFonts.GetPrimaryFont();
            _legendText.fontSize = 12f;
            _legendText.alignment = TextAlignmentOptions.Center;
            _legendText.color = WardColorPalette.ValheimBeige;

            // Seeds _wasGamepadActive and shows or hides the objects just built so they match the
            // current input mode from the start.
            UpdateKeyhints(WardGamepadNavHelper.IsGamepadActive());
        }

        /// <summary>
        /// Clears focus state; with a gamepad active it focuses the first suitable control,
        /// otherwise it detaches the reticle.
        /// </summary>
        public void OnWindowOpened()
        {
            _currentSelected = null;
            _lastFocusedIndex = 0;
            bool isGamepad = WardGamepadNavHelper.IsGamepadActive();
            UpdateKeyhints(isGamepad);
            if (isGamepad)
            {
                FocusFirstElement();
            }
            else
            {
                WardGamepadNavHelper.AttachFocusReticle(_focusReticle, null);
            }
        }

        /// <summary>
        /// Same reset as OnWindowOpened, but first hides the management hover tooltip so it does
        /// not stay over the tab being left.
        /// </summary>
        public void OnTabChanged()
        {
            _currentSelected = null;
            _lastFocusedIndex = 0;
            if (_window != null && _window.TabManagement != null)
            {
                _window.TabManagement.HideHoverTooltip();
            }
            if (WardGamepadNavHelper.IsGamepadActive()) FocusFirstElement();
            else WardGamepadNavHelper.AttachFocusReticle(_focusReticle, null);
        }

        /// <summary>
        /// Shows or hides the bumpers and legend together. Glyph text is fetched only when they
        /// become visible, and the window re-measures its tab buttons afterwards because the
        /// bumpers change what sits in the tab bar.
        /// </summary>
        public void UpdateKeyhints(bool isGamepad)
        {
            _wasGamepadActive = isGamepad;

            if (_tabBumperLeft != null)
            {
                _tabBumperLeft.SetActive(isGamepad);
                if (isGamepad)
                {
                    var tmp = _tabBumperLeft.GetComponent<TextMeshProUGUI>();
                    if (tmp != null) tmp.text = WardGamepadNavHelper.GetGamepadGlyph("LB");
                }
            }

            if (_tabBumperRight != null)
            {
                _tabBumperRight.SetActive(isGamepad);
                if (isGamepad)
                {
                    var tmp = _tabBumperRight.GetComponent<TextMeshProUGUI>();
                    if (tmp != null) tmp.text = WardGamepadNavHelper.GetGamepadGlyph("RB");
                }
            }


            if (_gamepadLegend != null)
            {
                _gamepadLegend.SetActive(isGamepad);
                if (isGamepad && _legendText != null)
                {
                    string dpad = WardGamepadNavHelper.GetGamepadGlyph("DPad");
                    string lt = WardGamepadNavHelper.GetGamepadGlyph("LT");
                    string rt = WardGamepadNavHelper.GetGamepadGlyph("RT");
                    string btnA = WardGamepadNavHelper.GetGamepadGlyph("A");
                    string rstick = WardGamepadNavHelper.GetGamepadGlyph("RStick");
                    string btnB = WardGamepadNavHelper.GetGamepadGlyph("B");
                    // The legend is rebuilt on every switch into gamepad mode, so it uses whatever
                    // glyphs the helper returns at that moment.
                    _legendText.text = $"<color=#e2d6b5>{dpad} Navigate   {lt}{rt} Sections   {btnA} Select/Toggle   {rstick} Scroll   {btnB} Close</color>";
                }
            }

            _window.UpdateTabButtonDimensions();
        }

        /// <summary>
        /// Runs guards in a fixed order: input mode change, then non-gamepad, remote selector and
        /// open dropdown, each of which returns early. After them, the main path reparents the
        /// reticle, adopts outside selection changes, restores lost focus, runs the input handlers,
        /// then reattaches the reticle.
        /// </summary>
        public void UpdateNavigation()
        {
            bool isGamepad = WardGamepadNavHelper.IsGamepadActive();
            if (isGamepad != _wasGamepadActive)
            {
                UpdateKeyhints(isGamepad);
                // The window's own hints are refreshed after this controller's, once per mode
                // change rather than every frame.
                _window.RefreshCurrentKeyhints();
            }

            if (!isGamepad)
            {
                WardGamepadNavHelper.AttachFocusReticle(_focusReticle, null);
                return;
            }

            // While the remote selector is open it receives navigation instead, and none of this
            // dialog's handlers run that frame.
            if (_window.IsRemoteSelectorOpen)
            {
                WardGamepadNavHelper.AttachFocusReticle(_focusReticle, null);
                if (_window.RemoteSelector != null)
                {
                    _window.RemoteSelector.UpdateNavigation();
                }
                return;
            }

            // Dropdown guard block
            if (IsDropdownOpen(out GameObject openDropdownList))
            {
                // While a dropdown list is open, the reticle is detached and only the list's own
                // scrolling is handled; the dialog handlers are skipped so d-pad input is left to
                // the list.
                WardGamepadNavHelper.AttachFocusReticle(_focusReticle, null);

                if (UnityEngine.EventSystems.EventSystem.current != null && UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject != null)
                {
                    GameObject current = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;
                    Selectable sel = current.GetComponent<Selectable>();
                    // Acts only when the EventSystem selection is an item inside the open list,
                    // not some other control.
                    if (sel != null && openDropdownList != null && sel.transform.IsChildOf(openDropdownList.transform))
                    {
                        // Auto-scroll the dropdown list to follow the selected item
                        ScrollRect listScroll = openDropdownList.GetComponentInChildren<ScrollRect>(true);
                        RectTransform selectedItemRt = sel.transform as RectTransform;
                        if (listScroll != null && selectedItemRt != null)
                        {
                            WardGamepadNavHelper.EnsureVisible(listScroll, selectedItemRt);

                            // Right stick scroll while dropdown is open
                            float rightStickY = WardGamepadNavHelper.GetRightStickScrollDelta();
                            // Dead zone of 0.15. Example: full stick (1.0) at 2.5 units per second
                            // and 60 fps moves about 0.042 per frame, so the whole normalized
                            // range is covered in about 0.4 s; the clamp keeps it within 0..1.
                            if (Mathf.Abs(rightStickY) > 0.15f)
                            {
                                float scrollSpeed = 2.5f;
                                float delta = rightStickY * scrollSpeed * Time.unscaledDeltaTime;
                                listScroll.verticalNormalizedPosition = Mathf.Clamp01(listScroll.verticalNormalizedPosition + delta);
                            }
                        }
                    }
                }

                return;
            }

            // Ensure reticle is parented to _panel for maximum visibility and correct, non-regressing scale
            if (_focusReticle != null && _panel != null && _focusReticle.transform.parent != _panel.transform)
            {
                // Reparenting with worldPositionStays false keeps the reticle's local values
                // rather than converting them to the new parent's space.
                _focusReticle.transform.SetParent(_panel.transform, false);
            }

            // Sync keyboard/mouse selection to gamepad focus visual bounding box
            if (UnityEngine.EventSystems.EventSystem.current != null && UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject != null)
            {
                // Adopts a selection made by mouse or keyboard, but only when it differs from the
                // tracked control, is not a Scrollbar, is active, and lies inside the active tab.
                Selectable eventSysSelected = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.GetComponent<Selectable>();
                GameObject activeTab = _window.GetActiveTabRoot();
                if (eventSysSelected != null && eventSysSelected != _currentSelected && !(eventSysSelected is Scrollbar) && eventSysSelected.gameObject.activeInHierarchy)
                {
                    if (activeTab != null && eventSysSelected.transform.IsChildOf(activeTab.transform))
                    {
                        _currentSelected = eventSysSelected;
                        WardGamepadNavHelper.AttachFocusReticle(_focusReticle, _currentSelected);
                    }
                }
            }

            // Covers the first frame after open or tab change, and a focused control that has been
            // deactivated.
            if (_currentSelected == null || !_currentSelected.gameObject.activeInHierarchy)
            {
                RestoreFocusOrSelectFirst();
            }

            // All handlers run in this order each frame; each reads its own buttons, so separate
            // inputs pressed in the same frame can all act.
            HandleTabSwitching();
            HandleSectionJumping();
            HandleDirectShortcuts();
            HandleDirectionalNavigation();
            HandleRightStickScrolling();

            // Runs after every handler so the reticle reflects any focus change they made this
            // frame.
            if (_currentSelected != null && _currentSelected.gameObject.activeInHierarchy)
            {
                WardGamepadNavHelper.AttachFocusReticle(_focusReticle, _currentSelected);
            }
            else
            {
                WardGamepadNavHelper.AttachFocusReticle(_focusReticle, null);
            }
        }

        private void HandleTabSwitching()
        {
            // LB wins if both bumpers go down in the same frame.
            if (WardGamepadNavHelper.IsButtonDownLB())
            {
                _window.NavigateTabPrevious();
            }
            else if (WardGamepadNavHelper.IsButtonDownRB())
            {
                _window.NavigateTabNext();
            }
        }

        private void HandleDirectShortcuts()
        {
            // Y does nothing unless the progression setting exists and is on; Y is checked before
            // X, and X before LS, so only one shortcut fires per frame.
            if (WardGamepadNavHelper.IsButtonDownY())
            {
                if (Configuration.ConfigRegistry.EnableProgressionSystem != null && Configuration.ConfigRegistry.EnableProgressionSystem.Value)
                {
                    _window.OnFooterAttunementClicked();
                }
            }
            else if (WardGamepadNavHelper.IsButtonDownX())
            {
                _window.OnOtherWardsClicked();
            }
            else if (WardGamepadNavHelper.IsButtonDownLS())
            {
                _window.OnCycleFontSizeClicked();
            }
        }

        private void HandleSectionJumping()
        {
            // Returns unless a trigger produced input this frame.
            if (!WardGamepadNavHelper.GetTriggerInput(out bool lt, out bool rt)) return;

            GameObject activeTab = _window.GetActiveTabRoot();
            if (activeTab == null) return;

            ScrollRect scroll = activeTab.GetComponentInChildren<ScrollRect>(true);
            // Cards are searched under the first ScrollRect's content in the active tab, inactive
            // ones included, or under the tab root when no usable ScrollRect exists.
            List<Transform> cards = WardGamepadNavHelper.FindCards(scroll != null && scroll.content != null ? scroll.content : activeTab.transform);

            if (cards.Count == 0) return;

            // When focus is not inside any card the index stays at -1. RT then lands on card 0 and
            // LT lands on the last card.
            int currentCardIndex = -1;
            // The first card that contains the focused control wins.
            if (_currentSelected != null)
            {
                for (int i = 0; i < cards.Count; i++)
                {
                    if (_currentSelected.transform.IsChildOf(cards[i]))
                    {
                        currentCardIndex = i;
                        break;
                    }
                }
            }

            int nextCardIndex = currentCardIndex;
            // Example with 4 cards: from card 3, RT gives 0; from card 0, LT gives 3; from -1, RT
            // gives (-1 + 1) % 4 = 0.
            if (rt) nextCardIndex = (currentCardIndex + 1) % cards.Count;
            else if (lt) nextCardIndex = currentCardIndex < 0 ? cards.Count - 1 : (currentCardIndex - 1 + cards.Count) % cards.Count;

            // Tries each card at most once, moving in the trigger's direction past cards with no
            // selectables; if none has any, focus stays where it was.
            for (int i = 0; i < cards.Count; i++)
            {
                Transform card = cards[nextCardIndex];
                List<Selectable> children = WardGamepadNavHelper.FindSelectables(card.gameObject);
                if (children.Count > 0)
                {
                    // The tab's ScrollRect is passed so SetFocus scrolls that one. The card is
                    // then made visible too, so its top rather than only its first control comes
                    // into view.
                    SetFocus(children[0], scroll);
                    var cardRect = card as RectTransform;
                    if (cardRect != null && scroll != null)
                    {
                        WardGamepadNavHelper.EnsureVisible(scroll, cardRect);
                    }
                    break;
                }
                nextCardIndex = rt ? (nextCardIndex + 1) % cards.Count : (nextCardIndex - 1 + cards.Count) % cards.Count;
            }
        }

        /// <summary>
        /// Builds a fresh list on each call: the active tab's selectables in helper order, then the
        /// footer attunement button last when it is active and interactable. Each call also clears
        /// that button's Unity navigation and reapplies its gamepad colors.
        /// </summary>
        public List<Selectable> GetContentSelectables()
        {
            List<Selectable> combined = new List<Selectable>();
            GameObject activeTab = _window.GetActiveTabRoot();
            if (activeTab != null)
            {
                List<Selectable> contentSelectables = WardGamepadNavHelper.FindSelectables(activeTab);
                combined.AddRange(contentSelectables);
            }

            if (_window.FooterAttunementBtn != null && _window.FooterAttunementBtn.gameObject.activeInHierarchy && _window.FooterAttunementBtn.interactable)
            {
                var nav = _window.FooterAttunementBtn.navigation;
                nav.mode = Navigation.Mode.None;
                _window.FooterAttunementBtn.navigation = nav;

                combined.Add(_window.FooterAttunementBtn);
                WardGamepadNavHelper.ApplyGamepadColorBlock(_window.FooterAttunementBtn);
            }

            return combined;
        }

        private void HandleDirectionalNavigation()
        {
            // A is handled first and ends the method, so a direction pressed in the same frame is
            // ignored.
            if (WardGamepadNavHelper.IsButtonDownA())
            {
                SubmitCurrent();
                return;
            }

            if (!WardGamepadNavHelper.GetDirectionInput(out bool up, out bool down, out bool left, out bool right)) return;

            List<Selectable> selectables = GetContentSelectables();
            if (selectables.Count == 0) return;

            GameObject activeTab = _window.GetActiveTabRoot();
            if (activeTab == null) return;

            // Transform.Find with a plain name looks only at direct children, so a tab counts as
            // split only when both panels sit directly under its root.
            Transform leftPanel = activeTab.transform.Find("LeftPanel");
            Transform rightPanel = activeTab.transform.Find("RightPanel");

            // Column-Aware Navigation for split tabs
            if (leftPanel != null && rightPanel != null)
            {
                var leftSelectables = WardGamepadNavHelper.FindSelectables(leftPanel.gameObject);
                var rightSelectables = WardGamepadNavHelper.FindSelectables(rightPanel.gameObject);

                // If focus is in neither column, for example on the footer button, the generic
                // navigation below is used instead.
                bool isLeft = _currentSelected != null && _currentSelected.transform.IsChildOf(leftPanel);
                bool isRight = _currentSelected != null && _currentSelected.transform.IsChildOf(rightPanel);

                if (isLeft)
                {
                    // Right jumps to the first control of the right column. Left, or no matching
                    // input, reaches the final return and leaves focus unchanged.
                    if (right && rightSelectables.Count > 0)
                    {
                        SetFocus(rightSelectables[0]);
                        return;
                    }
                    else if (down && leftSelectables.Count > 0)
                    {
                        // Wraps within the column. Example with 3 items: from index 2, down gives
                        // 0; from a control not in the list (-1), down gives 0 and up gives 2.
                        int idx = leftSelectables.IndexOf(_currentSelected);
                        int nextIdx = idx < 0 ? 0 : (idx + 1) % leftSelectables.Count;
                        SetFocus(leftSelectables[nextIdx]);
                        return;
                    }
                    else if (up && leftSelectables.Count > 0)
                    {
                        int idx = leftSelectables.IndexOf(_currentSelected);
                        int prevIdx = idx < 0 ? leftSelectables.Count - 1 : (idx - 1 + leftSelectables.Count) % leftSelectables.Count;
                        SetFocus(leftSelectables[prevIdx]);
                        return;
                    }
                    return;
                }
                else if (isRight)
                {
                    // Left returns to the first left-column item whose Image color equals
                    // ValheimOrange, or to item 0 when none matches.
                    if (left && leftSelectables.Count > 0)
                    {
                        int idx = 0;
                        for (int i = 0; i < leftSelectables.Count; i++)
                        {
                            Image img = leftSelectables[i] != null ? leftSelectables[i].GetComponent<Image>() : null;
                            if (img != null && img.color == WardColorPalette.ValheimOrange)
                            {
                                idx = i;
                                break;
                            }
                        }
                        SetFocus(leftSelectables[idx]);
                        return;
                    }
                    else if (down && rightSelectables.Count > 0)
                    {
                        int idx = rightSelectables.IndexOf(_currentSelected);
                        int nextIdx = idx < 0 ? 0 : (idx + 1) % rightSelectables.Count;
                        SetFocus(rightSelectables[nextIdx]);
                        return;
                    }
                    else if (up && rightSelectables.Count > 0)
                    {
                        int idx = rightSelectables.IndexOf(_currentSelected);
                        int prevIdx = idx < 0 ? rightSelectables.Count - 1 : (idx - 1 + rightSelectables.Count) % rightSelectables.Count;
                        SetFocus(rightSelectables[prevIdx]);
                        return;
                    }
                    // Right within the right column does nothing.
                    return;
                }
            }

            // Fallback generic navigation for standard tabs
            int currentIndex = _currentSelected != null ? selectables.IndexOf(_currentSelected) : -1;

            if (left || right)
            {
                int nextIndex;
                if (_currentSelected != null)
                {
                    // On a slider, left and right change its value and do not move focus. The step
                    // is 1 for whole-number sliders over a range of 50 or less and 5 otherwise (the
                    // step WardUIFactory snaps a wider slider to), clamped to the slider's range;
                    // a slider from 0 to 1 jumps straight to an end.
                    if (_currentSelected is Slider slider && slider.interactable)
                    {
                        // Example: whole-number slider 0..20 steps by 1; 0..100 steps by 5, so at
                        // 98 a right press gives 103, clamped to 100.
                        float step = slider.wholeNumbers && slider.maxValue - slider.minValue <= 50f ? 1f : 5f;
                        float newVal = right ? slider.value + step : slider.value - step;
                        slider.value = Mathf.Clamp(newVal, slider.minValue, slider.maxValue);
                        return;
                    }

                    Transform parent = _currentSelected.transform.parent;
                    if (parent != null)
                    {
                        // Left and right first cycle among the selectables under the focused
                        // control's parent, such as a row of buttons. They fall back to the whole
                        // list when there is only one, or when the focused control is not among
                        // them.
                        List<Selectable> siblings = WardGamepadNavHelper.FindSelectables(parent.gameObject);
                        if (siblings.Count > 1)
                        {
                            int siblingIdx = siblings.IndexOf(_currentSelected);
                            if (siblingIdx >= 0)
                            {
                                int nextSiblingIdx = right ? (siblingIdx + 1) % siblings.Count : (siblingIdx - 1 + siblings.Count) % siblings.Count;
                                SetFocus(siblings[nextSiblingIdx]);
                                return;
                            }
                        }
                    }
                }

                nextIndex = currentIndex;
                // Example with 5 items: right from 4 gives 0; left from 0 gives 4; with no current
                // index, right gives 0 and left gives 4.
                if (right) nextIndex = currentIndex < 0 ? 0 : (currentIndex + 1) % selectables.Count;
                else if (left) nextIndex = currentIndex < 0 ? selectables.Count - 1 : (currentIndex - 1 + selectables.Count) % selectables.Count;

                SetFocus(selectables[nextIndex]);
                return;
            }

            // Up and down step through the combined list in order, wrapping at both ends, so the
            // footer button follows the last tab control.
            if (down)
            {
                int nextIndex = currentIndex < 0 ? 0 : (currentIndex + 1) % selectables.Count;
                SetFocus(selectables[nextIndex]);
            }
            else if (up)
            {
                int nextIndex = currentIndex < 0 ? selectables.Count - 1 : (currentIndex - 1 + selectables.Count) % selectables.Count;
                SetFocus(selectables[nextIndex]);
            }
        }

        private void HandleRightStickScrolling()
        {
            // Picks one ScrollRect to move. It starts with the one holding the focused control. A
            // right-panel ScrollRect replaces it when there is none, when they are the same, or
            // when only the right panel's content overflows. As a last resort it uses the first
            // ScrollRect in the tab.
            float rightStickY = WardGamepadNavHelper.GetRightStickScrollDelta();
            if (Mathf.Abs(rightStickY) > 0.15f)
            {
                GameObject activeTab = _window.GetActiveTabRoot();
                if (activeTab == null) return;

                ScrollRect targetScroll = null;
                if (_currentSelected != null)
                {
                    targetScroll = _currentSelected.GetComponentInParent<ScrollRect>();
                }

                Transform rightPanel = activeTab.transform.Find("RightPanel");
                if (rightPanel != null)
                {
                    ScrollRect rightPanelScroll = rightPanel.GetComponentInChildren<ScrollRect>(true);
                    if (rightPanelScroll != null && rightPanelScroll.content != null)
                    {
                        RectTransform viewportRt = rightPanelScroll.viewport != null ? rightPanelScroll.viewport : (RectTransform)rightPanelScroll.transform;
                        // A ScrollRect counts as overflowing when its content is taller than its
                        // viewport; the viewport falls back to the ScrollRect's own rect.
                        bool rightNeeds = rightPanelScroll.content.rect.height > viewportRt.rect.height;

                        if (targetScroll == null || targetScroll == rightPanelScroll)
                        {
                            targetScroll = rightPanelScroll;
                        }
                        else
                        {
                            RectTransform targetViewport = targetScroll.viewport != null ? targetScroll.viewport : (RectTransform)targetScroll.transform;
                            bool targetNeeds = targetScroll.content != null && targetScroll.content.rect.height > targetViewport.rect.height;
                            if (!targetNeeds && rightNeeds)
                            {
                                targetScroll = rightPanelScroll;
                            }
                        }
                    }
                }

                if (targetScroll == null)
                {
                    targetScroll = activeTab.GetComponentInChildren<ScrollRect>(true);
                }

                if (targetScroll != null)
                {
                    float scrollSpeed = 2.5f; // normalized units per second
                    float delta = rightStickY * scrollSpeed * Time.unscaledDeltaTime;
                    targetScroll.verticalNormalizedPosition = Mathf.Clamp01(targetScroll.verticalNormalizedPosition + delta);

                    // When the current tab index is 5, the hover tooltip position is updated after
                    // scrolling, because the rows have moved under it.
                    if (_window != null && _window.CurrentTabIndex == 5 && _window.TabManagement != null)
                    {
                        _window.TabManagement.UpdateHoverTooltipPosition(null);
                    }
                }
            }
        }

        /// <summary>
        /// Checks three places in order: a direct child named "Dropdown List" of the panel's
        /// nearest Canvas, the same name directly under the panel, then the ancestors of the
        /// EventSystem selection. The list must be active in the hierarchy for the first two checks
        /// to count.
        /// </summary>
        public bool IsDropdownOpen(out GameObject dropdownList)
        {
            dropdownList = null;
            if (_panel != null)
            {
                Canvas parentCanvas = _panel.GetComponentInParent<Canvas>();
                if (parentCanvas != null)
                {
                    Transform dropList = parentCanvas.transform.Find("Dropdown List");
                    if (dropList != null && dropList.gameObject.activeInHierarchy)
                    {
                        dropdownList = dropList.gameObject;
                        return true;
                    }
                }

                // Also check as a direct child of _panel
                Transform directList = _panel.transform.Find("Dropdown List");
                if (directList != null && directList.gameObject.activeInHierarchy)
                {
                    dropdownList = directList.gameObject;
                    return true;
                }
            }

            // Finds the list wherever it is parented, provided the current selection sits inside
            // it.
            if (UnityEngine.EventSystems.EventSystem.current != null && UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject != null)
            {
                Transform current = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.transform;
                while (current != null)
                {
                    if (current.name == "Dropdown List")
                    {
                        dropdownList = current.gameObject;
                        return true;
                    }
                    current = current.parent;
                }
            }
            return false;
        }

        public bool IsDropdownOpen()
        {
            return IsDropdownOpen(out _);
        }

        private void SubmitCurrent()
        {
            // Only a live, interactable control can be submitted.
            if (_currentSelected == null || !_currentSelected.interactable || !_currentSelected.gameObject.activeInHierarchy) return;

            // Deduplication to prevent multiple disptaches in the same frame
            if (Time.frameCount == _lastSubmitFrame || (Time.unscaledTime - _lastSubmitTime) < 0.25f)
            {
                return;
            }
            _lastSubmitFrame = Time.frameCount;
            _lastSubmitTime = Time.unscaledTime;

            // Text fields are selected and put into edit mode rather than sent a submit event.
            if (_currentSelected is InputField inputField)
            {
                if (UnityEngine.EventSystems.EventSystem.current != null)
                {
                    UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(inputField.gameObject);
                }
                inputField.ActivateInputField();
                return;
            }

            if (_currentSelected is TMP_InputField tmpInputField)
            {
                if (UnityEngine.EventSystems.EventSystem.current != null)
                {
                    UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(tmpInputField.gameObject);
                }
                tmpInputField.ActivateInputField();
                return;
            }

            // For buttons, toggles, dropdowns, sliders, scrollbars, and dispatch ISubmitHandler.
            // Guard against calling ExecuteEvents.Execute twice in the same Unity tick (which double-dispatches and toggles twice).
            if (UnityEngine.EventSystems.EventSystem.current != null)
            {
                if (UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject == _currentSelected.gameObject)
                {
                    // Unity's EventSystem may have already natively dispatched ISubmitHandler for this frame!
                    // Doing a second native execution double-toggles (toggling back on). Return early.
                    return;
                }

                // Otherwise the control is selected and sent a submit event, the same event
                // Unity's submit input would send.
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(_currentSelected.gameObject);
                UnityEngine.EventSystems.BaseEventData dataSubmit = new UnityEngine.EventSystems.BaseEventData(UnityEngine.EventSystems.EventSystem.current);
                UnityEngine.EventSystems.ExecuteEvents.Execute(_currentSelected.gameObject, dataSubmit, UnityEngine.EventSystems.ExecuteEvents.submitHandler);
                return;
            }

            // Manual fallbacks if EventSystem is not available
            if (_currentSelected is Button btn)
            {
                btn.onClick?.Invoke();
            }
            else if (_currentSelected is Toggle toggle)
            {
                toggle.isOn = !toggle.isOn;
            }
            else if (_currentSelected is Dropdown dropdown)
            {
                dropdown.Show();
            }
        }

        /// <summary>
        /// Prefers the first interactable, active control that is not a text field, so opening with
        /// a gamepad does not land in edit-capable input. When none qualifies it uses item 0
        /// anyway.
        /// </summary>
        public void FocusFirstElement()
        {
            List<Selectable> selectables = GetContentSelectables();
            if (selectables.Count == 0)
            {
                WardGamepadNavHelper.AttachFocusReticle(_focusReticle, null);
                return;
            }

            Selectable target = null;
            for (int i = 0; i < selectables.Count; i++)
            {
                Selectable s = selectables[i];
                if (s != null && s.interactable && s.gameObject.activeInHierarchy && !(s is InputField) && !(s is TMP_InputField))
                {
                    target = s;
                    break;
                }
            }

            if (target == null) target = selectables[0];
            SetFocus(target);
        }

        /// <summary>
        /// Unlike FocusFirstElement, this skips nothing and goes straight to the remembered index.
        /// Example: last index 7 with only 4 controls now gives 3.
        /// </summary>
        public void RestoreFocusOrSelectFirst()
        {
            List<Selectable> selectables = GetContentSelectables();
            if (selectables.Count == 0)
            {
                WardGamepadNavHelper.AttachFocusReticle(_focusReticle, null);
                return;
            }

            int restoreIdx = Mathf.Clamp(_lastFocusedIndex, 0, selectables.Count - 1);
            SetFocus(selectables[restoreIdx]);
        }

        /// <summary>
        /// Central focus setter. With null it only detaches the reticle and updates the tooltip.
        /// Otherwise it tracks the control, records its index, selects it in Unity and the
        /// EventSystem, recolors it, moves the reticle, updates the tooltip and scrolls it into
        /// view.
        /// </summary>
        private void SetFocus(Selectable selectable, ScrollRect scrollRect = null)
        {
            if (selectable == null)
            {
                WardGamepadNavHelper.AttachFocusReticle(_focusReticle, null);
                UpdateManagementTooltip();
                return;
            }

            _currentSelected = selectable;

            // Track the index so we can restore focus smoothly when returning from trigger-tabs or other parents
            int idx = GetContentSelectables().IndexOf(selectable);
            if (idx >= 0) _lastFocusedIndex = idx;

            selectable.Select();

            if (UnityEngine.EventSystems.EventSystem.current != null)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(selectable.gameObject);
            }

            // Apply gamepad color overrides to the selectable
            WardGamepadNavHelper.ApplyGamepadColorBlock(selectable);

            WardGamepadNavHelper.AttachFocusReticle(_focusReticle, selectable);
            UpdateManagementTooltip();

            // An explicit ScrollRect overrides the nearest parent ScrollRect of the control.
            ScrollRect scroll = scrollRect != null ? scrollRect : selectable.GetComponentInParent<ScrollRect>();
            RectTransform rt = selectable.transform as RectTransform;
            if (rt != null && scroll != null)
            {
                WardGamepadNavHelper.EnsureVisible(scroll, rt);
            }
        }

        /// <summary>
        /// Shows the management tooltip only when the current tab index is 5 and the focused
        /// control, or an ancestor, has a RowHoverTooltipTrigger with a Permission. The tooltip is
        /// anchored to that trigger's RectTransform; every other case hides it.
        /// </summary>
        private void UpdateManagementTooltip()
        {
            if (_window == null || _window.TabManagement == null) return;
            if (_window.CurrentTabIndex != 5)
            {
                _window.TabManagement.HideHoverTooltip();
                return;
            }

            if (_currentSelected != null && _currentSelected.gameObject.activeInHierarchy)
            {
                var trigger = _currentSelected.GetComponentInParent<UI.Elements.RowHoverTooltipTrigger>();
                if (trigger != null && trigger.Permission != null)
                {
                    _window.TabManagement.ShowHoverTooltip(trigger.Permission, trigger.GetComponent<RectTransform>());
                    return;
                }
            }

            _window.TabManagement.HideHoverTooltip();
        }
    }
}
