/*
 * Shows a draggable wood-panel modal listing the local player's registered wards, and hands the
 * picked ward to a callback. Build must run once to create the hidden panel; Open then records the
 * active and physical wards, shows the panel and calls Refresh. Refresh rebuilds every row: child
 * wards are grouped under their main ward, children with no owned parent are promoted to the top
 * level, and the active or physical ward sorts first, then the rest by distance. A Manage button
 * is added only for wards the player may manage and that are not already active; pressing it
 * closes the modal before invoking the callback. UpdateNavigation reads per-frame input state, so
 * the owner must call it every frame for gamepad navigation, close, submit and scrolling to work.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WardMeBruh.Models;
using WardMeBruh.Services;

namespace WardMeBruh.UI
{
    /// <summary>
    /// Holds no input loop of its own; keyboard and gamepad handling happens only through
    /// UpdateNavigation.
    /// </summary>
    public class RemoteWardSelectorModal
    {
        /// <summary>
        /// Shared by all instances: Close stores Time.frameCount here, and it stays -1 until the
        /// first Close.
        /// </summary>
        public static int LastClosedFrame { get; private set; } = -1;

        private GameObject _panel;
        private Transform _listContainer;
        /// <summary>
        /// Top-level objects destroyed on each Refresh; only the header card's ancestor is stored,
        /// because rows are created with the header card as their parent.
        /// </summary>
        private readonly List<GameObject> _itemCards = new List<GameObject>();

        /// <summary>
        /// Set by Build and invoked by a Manage button after the modal has closed itself.
        /// </summary>
        private Action<KnownWard> _onWardSelected;
        /// <summary>
        /// Optional override passed to Open; when it has a valid network view, its ZDO id is
        /// preferred over the main window's ActiveWardId.
        /// </summary>
        private PrivateArea _activeWard;
        /// <summary>
        /// Optional override passed to Open; it is used first when resolving which ward the player
        /// is standing in.
        /// </summary>
        private PrivateArea _physicalWard;

        private ScrollRect _scrollRect;
        private GameObject _closeBtn;
        private TextMeshProUGUI _closeBtnText;

        // Gamepad state
        private readonly List<Selectable> _selectableButtons = new List<Selectable>();
        /// <summary>
        /// Must be an entry of _selectableButtons or null; StepSelection treats null as no
        /// selection and jumps to either end of the list.
        /// </summary>
        private Selectable _currentSelected;
        private GameObject _focusReticle;
        /// <summary>
        /// Frame of the last A-button submit, so one press can't fire onClick twice in the same
        /// frame.
        /// </summary>
        private int _lastSubmitFrame = -1;
        private GameObject _gamepadLegend;

        /// <summary>
        /// False before Build as well as while the panel is hidden.
        /// </summary>
        public bool IsOpen => _panel != null && _panel.activeSelf;

        /// <summary>
        /// Creates the whole panel tree once and leaves it hidden; calling it again would create a
        /// second panel and drop the reference to the first.
        /// </summary>
        public void Build(Transform parent, Action<KnownWard> onWardSelected)
        {
            TMP_FontAsset primaryFont = UIFonts.GetPrimaryFont();
            _onWardSelected = onWardSelected;

            // Panel is 680 by 500 and centred on the parent, since both anchors sit at the middle
            // and the offset is zero.
            _panel = GUIManager.Instance.CreateWoodpanel(
                parent: parent,
                anchorMin: new Vector2(0.5f, 0.5f),
                anchorMax: new Vector2(0.5f, 0.5f),
                position: Vector2.zero,
                width: 680f,
                height: 500f,
                draggable: true
            );
            _panel.name = "RemoteWardSelectorModal";

            // 1. Titlebar
            var titleObj = new GameObject("TitleText", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(WardTextElement));
            titleObj.transform.SetParent(_panel.transform, false);
            var titleRect = titleObj.GetComponent<RectTransform>();
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = new Vector2(0f, 1f);
            titleRect.pivot = new Vector2(0f, 1f);
            // Pivot and anchor sit at the top-left corner, so the title is inset 30 from the left
            // and 20 down from the top edge.
            titleRect.anchoredPosition = new Vector2(30f, -20f);
            titleRect.sizeDelta = new Vector2(450f, 32f);

            var titleTmp = titleObj.GetComponent<TextMeshProUGUI>();
            titleTmp.text = "$wmb_modal_territory_registry".Localize();
            titleTmp.font = primaryFont;
            titleTmp.fontSize = 18f;
            titleTmp.color = WardColorPalette.ValheimOrange;
            titleTmp.alignment = TextAlignmentOptions.MidlineLeft;
            // Base size stored alongside the text so the font-size scaling pass has an unscaled
            // value to scale from.
            titleObj.GetComponent<WardTextElement>().baseFontSize = 18;

            // 2. Toplight X Close Button
            _closeBtn = GUIManager.Instance.CreateButton(
                text: "X",
                parent: _panel.transform,
                anchorMin: new Vector2(1f, 1f),
                anchorMax: new Vector2(1f, 1f),
                position: new Vector2(-48f, -34f),
                width: 38f,
                height: 32f
            );
            var closeBtnRect = _closeBtn.GetComponent<RectTransform>();
            closeBtnRect.sizeDelta = new Vector2(38f, 32f);

            WardUIFactory.SetupButtonText(_closeBtn, "X", 14f, WardColorPalette.DangerRed, TextAlignmentOptions.Center, true);
            _closeBtnText = _closeBtn.GetComponentInChildren<TextMeshProUGUI>();
            // Same Close as the gamepad and Escape path, so LastClosedFrame and the reticle are
            // handled the same way.
            _closeBtn.GetComponent<Button>().onClick.AddListener(() => Close());

            // 3. Scroll Area
            var scrollObj = WardUIFactory.CreateScrollArea(_panel.transform, out _listContainer);
            _scrollRect = scrollObj.GetComponent<ScrollRect>();
            var scrollAreaRect = scrollObj.GetComponent<RectTransform>();
            // Insets the list 25 on the left, right and bottom and 60 from the top, leaving the
            // top band free for the title and close button.
            scrollAreaRect.offsetMin = new Vector2(25f, 25f);
            scrollAreaRect.offsetMax = new Vector2(-25f, -60f);

            // 4. Gamepad Legend
            _gamepadLegend = new GameObject("GamepadLegend", typeof(RectTransform), typeof(TextMeshProUGUI));
            _gamepadLegend.transform.SetParent(_panel.transform, false);
            var legendRect = _gamepadLegend.GetComponent<RectTransform>();
            legendRect.anchorMin = new Vector2(0f, 0f);
            legendRect.anchorMax = new Vector2(1f, 0f);
            legendRect.pivot = new Vector2(0.5f, 1f);
            // Both offsets are negative from a bottom anchor, so the legend strip sits 6 to 26
            // units below the panel's bottom edge.
            legendRect.offsetMin = new Vector2(30f, -26f);
            legendRect.offsetMax = new Vector2(-30f, -6f);

            var legendText = _gamepadLegend.GetComponent<TextMeshProUGUI>();
            legendText.font = primaryFont;
            // Initial text only; UpdateKeyhints replaces it with glyph-based text whenever it runs
            // in gamepad mode.
            legendText.text = "<color=#e2d6b5><b>[D-Pad]</b> Navigate   <b>[A]</b> Select Ward   <b>[B]</b> Back   <b>[R-Stick]</b> Scroll</color>";
            legendText.fontSize = 11f;
            legendText.alignment = TextAlignmentOptions.Center;
            legendText.color = WardColorPalette.ValheimBeige;

            // 5. Focus Reticle
            _focusReticle = WardGamepadNavHelper.CreateFocusReticle(_panel.transform);

            // Hidden until Open, so IsOpen is false right after Build.
            _panel.SetActive(false);
        }

        /// <summary>
        /// Returns silently when Build has not run; otherwise the panel is shown before Refresh so
        /// the new rows are built into an active hierarchy.
        /// </summary>
        public void Open(PrivateArea activeWard = null, PrivateArea physicalWard = null)
        {
            if (_panel == null) return;
            _activeWard = activeWard;
            _physicalWard = physicalWard;
            _panel.SetActive(true);
            Refresh();
            UpdateKeyhints(WardGamepadNavHelper.IsGamepadActive());
        }

        /// <summary>
        /// Records the frame even when the panel is missing, and detaches the focus reticle so no
        /// highlight remains on a hidden button.
        /// </summary>
        public void Close()
        {
            LastClosedFrame = Time.frameCount;
            WardGamepadNavHelper.AttachFocusReticle(_focusReticle, null);
            if (_panel != null) _panel.SetActive(false);
        }

        /// <summary>
        /// Tears down and rebuilds every row, which also empties the gamepad button list, so a
        /// previous selection never survives a Refresh.
        /// </summary>
        public void Refresh()
        {
            for (int idx = 0; idx < _itemCards.Count; idx++)
            {
                if (_itemCards[idx] != null) UnityEngine.Object.Destroy(_itemCards[idx]);
            }
            // Cleared even if some entries were already destroyed, since Unity objects compare
            // equal to null after destruction and are skipped above.
            _itemCards.Clear();
            _selectableButtons.Clear();
            _currentSelected = null;

            if (_listContainer != null)
            {
                // Puts the list content back at anchoredPosition zero, undoing any earlier scroll
                // offset before new rows are added.
                RectTransform listRect = _listContainer.GetComponent<RectTransform>();
                if (listRect != null) listRect.anchoredPosition = Vector2.zero;
            }

            // With no local player the id is 0, which also makes CanPlayerManageWard return false
            // for every ward.
            long playerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
            var allOwnedWards = WardRegistryManager.Instance.GetPlayerOwnedWards(playerId);

            // Section Header Card
            Transform headerCard = WardUIFactory.CreateCard(_listContainer, $"{"$wmb_modal_registered_territories".Localize()} ({allOwnedWards.Count})");
            // The card is built two levels below the object kept here; destroying that ancestor
            // removes the header and every row beneath it.
            _itemCards.Add(headerCard.parent.parent.gameObject);

            // Dynamic scaling parameters
            int currentScaleOffset = 0;
            if (WardMainWindow.Instance != null)
            {
                switch (WardMainWindow.Instance.CurrentFontSizeMode)
                {
                    case WardFontSizeMode.Medium: currentScaleOffset = 2; break;
                    case WardFontSizeMode.Large: currentScaleOffset = 4; break;
                    default: currentScaleOffset = 0; break;
                }
            }

            // Offsets follow the font-size mode: Small 0, Medium 2, Large 4; for Large the owner
            // line is size 15 and rows are 44 + 4 × 3 = 56 high.
            int smallSz = 11 + currentScaleOffset;
            float rowHeight = 44f + (currentScaleOffset * 3f);

            // With no wards the card shows a count of 0 and one placeholder row, font scaling
            // still runs, and gamepad selection is skipped.
            if (allOwnedWards.Count == 0)
            {
                WardUIFactory.CreateBadgeRow(headerCard, "$wmb_modal_no_owned_wards".Localize(), "-", WardColorPalette.TextMuted, out _);

                if (WardMainWindow.Instance != null && _panel != null)
                {
                    WardMainWindow.ApplyFontSizeToHierarchy(_panel, WardMainWindow.Instance.CurrentFontSizeMode);
                }
                return;
            }

            Vector3 playerPos = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;

            // Resolves the active ward id from the ward given to Open if its network view is
            // valid, else from the main window, else ZDOID.None.
            ZDOID activeWardId = (_activeWard != null && _activeWard.m_nview != null && _activeWard.m_nview.IsValid())
                ? _activeWard.m_nview.GetZDO().m_uid
                : (WardMainWindow.Instance != null ? WardMainWindow.Instance.ActiveWardId : ZDOID.None);

            // Physical ward lookup order: the ward given to Open, then the main window's
            // PhysicalWardId, then a registry search for a ward covering the player's position.
            ZDOID physicalWardId = ZDOID.None;
            if (_physicalWard != null && _physicalWard.m_nview != null && _physicalWard.m_nview.IsValid())
            {
                physicalWardId = _physicalWard.m_nview.GetZDO().m_uid;
            }
            else if (WardMainWindow.Instance != null && WardMainWindow.Instance.PhysicalWardId != ZDOID.None)
            {
                physicalWardId = WardMainWindow.Instance.PhysicalWardId;
            }
            else if (Player.m_localPlayer != null)
            {
                // The second argument is passed as false here; its meaning lies in the registry
                // and is not relied on by this method.
                var currentWard = WardRegistryManager.Instance.GetWardCoveringPoint(playerPos, false);
                if (currentWard != null) physicalWardId = currentWard.Id;
            }

            var mainWards = new List<KnownWard>();
            var childrenMap = new Dictionary<ZDOID, List<KnownWard>>();
            var mainWardIds = new HashSet<ZDOID>();

            for (int idx = 0; idx < allOwnedWards.Count; idx++)
            {
                var w = allOwnedWards[idx];
                // A ward counts as top-level if its type is Main, it has no parent, or it names
                // itself as parent; every other ward is filed under its ParentId.
                if (w.Type == WardType.Main || w.ParentId == ZDOID.None || w.ParentId == w.Id)
                {
                    mainWards.Add(w);
                    mainWardIds.Add(w.Id);
                }
                else
                {
                    if (!childrenMap.TryGetValue(w.ParentId, out var childList))
                    {
                        childList = new List<KnownWard>();
                        childrenMap[w.ParentId] = childList;
                    }
                    childList.Add(w);
                }
            }

            // A child is orphaned when its ParentId is not a top-level ward in this list; for
            // example a grandchild whose parent is itself a sub-ward is promoted, while that
            // sub-ward stays nested under its main ward.
            List<KnownWard> orphans = null;
            foreach (var kvp in childrenMap)
            {
                if (!mainWardIds.Contains(kvp.Key))
                {
                    if (orphans == null) orphans = new List<KnownWard>();
                    orphans.AddRange(kvp.Value);
                }
            }

            if (orphans != null)
            {
                for (int idx = 0; idx < orphans.Count; idx++)
                {
                    var orphan = orphans[idx];
                    mainWards.Add(orphan);
                    mainWardIds.Add(orphan.Id);
                    // Removes the promoted ward from its old group so it is not also listed as a
                    // child; that group may end up empty, which the Count check below skips.
                    if (childrenMap.TryGetValue(orphan.ParentId, out var orphanList))
                    {
                        orphanList.Remove(orphan);
                    }
                }
            }

            // The active or physical ward sorts to the front, and the rest by horizontal distance
            // from the player; a ward 50 away comes before one 300 away.
            mainWards.Sort((a, b) => {
                bool aActive = (a.Id == physicalWardId || a.Id == activeWardId);
                bool bActive = (b.Id == physicalWardId || b.Id == activeWardId);
                if (aActive && !bActive) return -1;
                if (!aActive && bActive) return 1;

                float distA = Utils.DistanceXZ(playerPos, a.Position);
                float distB = Utils.DistanceXZ(playerPos, b.Position);
                return distA.CompareTo(distB);
            });

            // Flattened display order: each top-level ward followed directly by its sorted
            // children, with a flag marking the last child of each group.
            var sortedList = new List<(KnownWard ward, bool isChild, bool isLastChild)>();
            for (int idx = 0; idx < mainWards.Count; idx++)
            {
                var main = mainWards[idx];
                sortedList.Add((main, false, false));

                if (childrenMap.TryGetValue(main.Id, out var children) && children.Count > 0)
                {
                    // Children order by the numeric order of their WardType first, then by name
                    // ignoring case.
                    children.Sort((a, b) => {
                        int typeCmp = a.Type.CompareTo(b.Type);
                        if (typeCmp != 0) return typeCmp;
                        return string.Compare(a.CustomName, b.CustomName, StringComparison.OrdinalIgnoreCase);
                    });

                    for (int cIdx = 0; cIdx < children.Count; cIdx++)
                    {
                        bool isLast = (cIdx == children.Count - 1);
                        sortedList.Add((children[cIdx], true, isLast));
                    }
                }
            }

            for (int idx = 0; idx < sortedList.Count; idx++)
            {
                var item = sortedList[idx];
                var ward = item.ward;
                bool isChild = item.isChild;

                bool isCurrentActive = (ward.Id == activeWardId);
                bool isCurrentPhysical = (ward.Id == physicalWardId);
                bool canManage = CanPlayerManageWard(ward, playerId);

                float dist = Utils.DistanceXZ(playerPos, ward.Position);
                // Under 1000 the distance shows as whole meters, otherwise as kilometers with one
                // decimal; 1234.5 becomes 1.2, and 999.6 rounds to 1000 in the meter form.
                string distStr = dist < 1000f ? (Mathf.RoundToInt(dist) + "$wmb_meters_away".Localize()) : ((dist / 1000.0f).ToString("F1") + "$wmb_km_away".Localize());
                if (isCurrentPhysical)
                {
                    distStr = "$wmb_modal_current_location".Localize();
                }

                string typeLabel = (ward.Type == WardType.SubWard) ? "<color=#93c5fd><b>[Sub-Ward]</b></color> " : ((ward.Type == WardType.Extension) ? "<color=#fcd34d><b>[Extension]</b></color> " : string.Empty);
                string rowLeft = $"{typeLabel}<b>{ward.CustomName}</b>  <color=#fcd34d>[r: {Mathf.RoundToInt(ward.Radius)}{"$wmb_meters".Localize()}]</color>\n<size={smallSz}><color=#9ca3af>{"$wmb_owner_label".Localize()} {ward.CreatorName}  •  {distStr}</color></size>";

                GameObject row = WardUIFactory.CreateSettingRow(headerCard, rowLeft, out Transform rightContainer, rowHeight);
                // Children are indented by a 36-unit left padding on the row layout; top-level
                // rows keep the factory default.
                if (isChild)
                {
                    HorizontalLayoutGroup hlg = row.GetComponent<HorizontalLayoutGroup>();
                    if (hlg != null)
                    {
                        hlg.padding = new RectOffset(36, 10, 2, 2);
                    }
                }

                Transform labelTransform = row.transform.Find("Label");
                if (labelTransform != null)
                {
                    LayoutElement labelLe = labelTransform.GetComponent<LayoutElement>();
                    if (labelLe != null)
                    {
                        labelLe.minWidth = 340f;
                        labelLe.preferredWidth = 390f;
                        labelLe.flexibleWidth = 1f;
                    }
                    TextMeshProUGUI labelTmp = labelTransform.GetComponent<TextMeshProUGUI>();
                    if (labelTmp != null)
                    {
                        labelTmp.textWrappingMode = TextWrappingModes.NoWrap;
                        labelTmp.overflowMode = TextOverflowModes.Ellipsis;
                    }
                }

                // Right side is fixed at 210 wide and does not stretch, holding the 100-wide badge
                // and a 100-wide button or spacer.
                LayoutElement rightLe = rightContainer.GetComponent<LayoutElement>();
                if (rightLe != null)
                {
                    rightLe.minWidth = 210f;
                    rightLe.preferredWidth = 210f;
                    rightLe.flexibleWidth = 0f;
                }

                // STATUS PILL - Fixed on the left side of the right container
                var badgeObj = new GameObject("StatusBadge", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement), typeof(WardTextElement));
                badgeObj.transform.SetParent(rightContainer, false);
                var badgeRect = badgeObj.GetComponent<RectTransform>();
                badgeRect.sizeDelta = new Vector2(100f, 28f);
                badgeObj.SetLayoutDimensions(100f, 28f);

                var badgeTmp = badgeObj.GetComponent<TextMeshProUGUI>();
                // Status shows a filled dot when the ward is enabled and a hollow dot otherwise,
                // coloured green or muted to match.
                badgeTmp.text = ward.IsEnabled ? ("● " + "$wmb_active".Localize()) : ("○ " + "$wmb_inactive".Localize());
                badgeTmp.font = UIFonts.GetPrimaryFont();
                badgeTmp.fontSize = 12f;
                badgeTmp.color = ward.IsEnabled ? WardColorPalette.RunicGreen : WardColorPalette.TextMuted;
                badgeTmp.alignment = TextAlignmentOptions.MidlineRight;
                badgeTmp.overflowMode = TextOverflowModes.Overflow;
                badgeTmp.textWrappingMode = TextWrappingModes.NoWrap;
                badgeObj.GetComponent<WardTextElement>().baseFontSize = 12;

                // Active or unmanageable wards get an empty spacer the same size as the button, so
                // their badges line up with rows that have a button.
                if (isCurrentActive || !canManage)
                {
                    // Placeholder spacer on the right
                    var spacerObj = new GameObject("Spacer", typeof(RectTransform), typeof(LayoutElement));
                    spacerObj.transform.SetParent(rightContainer, false);
                    var spacerRect = spacerObj.GetComponent<RectTransform>();
                    spacerRect.sizeDelta = new Vector2(100f, 28f);
                    spacerObj.SetLayoutDimensions(100f, 28f);
                }
                else
                {
                    GameObject manageBtn = GUIManager.Instance.CreateButton(
                        text: "$wmb_modal_manage_btn".Localize(),
                        parent: rightContainer,
                        anchorMin: Vector2.zero,
                        anchorMax: Vector2.zero,
                        position: Vector2.zero,
                        width: 100f,
                        height: 28f
                    );
                    var manageBtnRect = manageBtn.GetComponent<RectTransform>();
                    manageBtnRect.sizeDelta = new Vector2(100f, 28f);
                    manageBtn.SetLayoutDimensions(100f, 28f);

                    WardUIFactory.SetupButtonText(manageBtn, "$wmb_modal_manage_btn".Localize(), 12f, WardColorPalette.ValheimBeige, TextAlignmentOptions.Center, true);

                    Button btnComp = manageBtn.GetComponent<Button>();
                    WardGamepadNavHelper.ApplyGamepadColorBlock(btnComp);
                    _selectableButtons.Add(btnComp);

                    // Closes first so LastClosedFrame and the reticle are updated before the
                    // callback runs; the closure captures this iteration's ward.
                    btnComp.onClick.AddListener(() =>
                    {
                        Close();
                        _onWardSelected?.Invoke(ward);
                    });
                }
            }

            // Applied after all rows exist so the newly created text is scaled to the current
            // font-size mode too.
            if (WardMainWindow.Instance != null && _panel != null)
            {
                WardMainWindow.ApplyFontSizeToHierarchy(_panel, WardMainWindow.Instance.CurrentFontSizeMode);
            }

            // With a gamepad the first Manage button is selected; with none, or with no buttons,
            // the reticle is detached.
            if (WardGamepadNavHelper.IsGamepadActive() && _selectableButtons.Count > 0)
            {
                _currentSelected = _selectableButtons[0];
                _currentSelected.Select();
                WardGamepadNavHelper.AttachFocusReticle(_focusReticle, _currentSelected);
            }
            else
            {
                WardGamepadNavHelper.AttachFocusReticle(_focusReticle, null);
            }
        }

        /// <summary>
        /// Close button shows the platform glyph for X on gamepad and the letter X otherwise; the
        /// legend is shown only on gamepad.
        /// </summary>
        public void UpdateKeyhints(bool isGamepad)
        {
            if (_closeBtnText != null)
            {
                string closeGlyph = WardGamepadNavHelper.GetGamepadGlyph("X");
                _closeBtnText.text = isGamepad ? closeGlyph : "X";
            }

            if (_gamepadLegend != null)
            {
                _gamepadLegend.SetActive(isGamepad);
                if (isGamepad)
                {
                    var legendText = _gamepadLegend.GetComponent<TextMeshProUGUI>();
                    if (legendText != null)
                    {
                        string dpadG = WardGamepadNavHelper.GetGamepadGlyph("DPad");
                        string aG = WardGamepadNavHelper.GetGamepadGlyph("A");
                        string xG = WardGamepadNavHelper.GetGamepadGlyph("X");
                        string rsG = WardGamepadNavHelper.GetGamepadGlyph("RStick");
                        // Replaces the text set in Build with glyphs for the active controller.
                        legendText.text = $"<color=#e2d6b5>{dpadG} Navigate   {aG} Select Ward   {xG} Close   {rsG} Scroll</color>";
                    }
                }
            }
        }

        /// <summary>
        /// Per-frame input handler; it refreshes key hints every call, then does nothing but hide
        /// the reticle unless a gamepad is active and the panel is open.
        /// </summary>
        public void UpdateNavigation()
        {
            bool isGamepad = WardGamepadNavHelper.IsGamepadActive();
            UpdateKeyhints(isGamepad);

            if (!isGamepad || !IsOpen)
            {
                WardGamepadNavHelper.AttachFocusReticle(_focusReticle, null);
                return;
            }

            // Check back / close
            if (WardGamepadNavHelper.IsButtonDownB() || WardGamepadNavHelper.IsButtonDownX() || Input.GetKeyDown(KeyCode.Escape))
            {
                // B, X or Escape closes the modal and hands focus back to the main window's
                // gamepad controller; returning here skips the remaining input this frame.
                Close();
                // Restore focus in parent window
                if (WardMainWindow.Instance != null && WardMainWindow.Instance.GamepadController != null)
                {
                    WardMainWindow.Instance.GamepadController.RestoreFocusOrSelectFirst();
                }
                return;
            }

            // D-Pad vertical stepping
            if (WardGamepadNavHelper.GetDirectionInput(out _, out int dy))
            {
                // dy is negated before stepping, so a positive dy moves toward earlier buttons in
                // the list.
                if (dy != 0 && _selectableButtons.Count > 0)
                {
                    StepSelection(-dy);
                }
            }

            // Submit with A
            if (WardGamepadNavHelper.IsButtonDownA() && _currentSelected != null && Time.frameCount != _lastSubmitFrame)
            {
                // Only interactable Buttons are submitted, and the frame is stored so the same
                // press cannot invoke it again this frame.
                if (_currentSelected is Button btn && btn.interactable)
                {
                    _lastSubmitFrame = Time.frameCount;
                    btn.onClick.Invoke();
                }
            }

            // Right Stick vertical scroll
            float rsY = WardGamepadNavHelper.GetRightStickScrollDelta();
            // Stick values within 0.15 are ignored; at full tilt the position moves 2.5 normalized
            // units per second, about 0.042 per frame at 60 fps, clamped to 0 to 1.
            if (Mathf.Abs(rsY) > 0.15f && _scrollRect != null)
            {
                // Unscaled delta time keeps scroll speed independent of the game's time scale.
                float scrollMul = 2.5f * Time.unscaledDeltaTime;
                float adjustment = rsY * scrollMul;
                _scrollRect.verticalNormalizedPosition = Mathf.Clamp01(_scrollRect.verticalNormalizedPosition + adjustment);
            }

            // Re-apply reticle to ensure active position is tracked dynamically
            if (_currentSelected != null && _currentSelected.gameObject.activeInHierarchy)
            {
                // Reattached each frame so the reticle follows the button while the list scrolls
                // or the layout changes.
                WardGamepadNavHelper.AttachFocusReticle(_focusReticle, _currentSelected);
            }
            else
            {
                WardGamepadNavHelper.AttachFocusReticle(_focusReticle, null);
            }
        }

        /// <summary>
        /// Moves the selection one step through _selectableButtons without wrapping, then scrolls
        /// the scroll area to keep it in view.
        /// </summary>
        private void StepSelection(int direction)
        {
            if (_selectableButtons.Count == 0) return;
            // IndexOf gives -1 when nothing is selected or the selection is no longer in the list.
            int currentIndex = _selectableButtons.IndexOf(_currentSelected);
            int nextIndex = currentIndex + direction;

            // With no current selection, a positive direction picks the first button and a
            // negative one the last.
            if (currentIndex < 0)
            {
                nextIndex = direction > 0 ? 0 : (_selectableButtons.Count - 1);
            }
            else
            {
                // Clamped at both ends: with 3 buttons and the current at index 2, a step of +1
                // stays at 2.
                nextIndex = Mathf.Clamp(nextIndex, 0, _selectableButtons.Count - 1);
            }

            Selectable nextSel = _selectableButtons[nextIndex];
            // A non-interactable target leaves the selection where it was.
            if (nextSel != null && nextSel.interactable)
            {
                _currentSelected = nextSel;
                _currentSelected.Select();
                WardGamepadNavHelper.AttachFocusReticle(_focusReticle, _currentSelected);

                RectTransform rt = nextSel.transform as RectTransform;
                if (rt != null && _scrollRect != null)
                {
                    WardGamepadNavHelper.EnsureVisible(_scrollRect, rt);
                }
            }
        }

        /// <summary>
        /// A ward can be managed by any player with a nonzero id who is an admin or the stored
        /// creator, or who is the creator in, or holds the core.view_gui role on, the ward's ZDO or
        /// its parent's ZDO.
        /// </summary>
        private static bool CanPlayerManageWard(KnownWard ward, long playerId)
        {
            // A null ward or a player id of 0 is always refused before any permission lookup.
            if (ward == null || playerId == 0L) return false;
            if (WardPermissions.IsAdmin(playerId)) return true;
            if (ward.CreatorId == playerId) return true;

            if (ZDOMan.instance != null)
            {
                ZDO wardZdo = ZDOMan.instance.GetZDO(ward.Id);
                if (wardZdo != null)
                {
                    // The ZDO's creator field is read with the ward's CreatorId as default, so it
                    // matters only when the field is present and differs.
                    if (wardZdo.GetLong(ZDOVars.s_creator, ward.CreatorId) == playerId) return true;
                    if (WardRoleManager.CanPerform(wardZdo, playerId, "core.view_gui")) return true;
                }

                // Parent rights extend to the child: owning the parent ward or holding the role
                // there is enough.
                if (ward.ParentId != ZDOID.None)
                {
                    ZDO parentZdo = ZDOMan.instance.GetZDO(ward.ParentId);
                    if (parentZdo != null)
                    {
                        if (parentZdo.GetLong(ZDOVars.s_creator, 0L) == playerId) return true;
                        if (WardRoleManager.CanPerform(parentZdo, playerId, "core.view_gui")) return true;
                    }
                }
            }

            return false;
        }
    }
}
