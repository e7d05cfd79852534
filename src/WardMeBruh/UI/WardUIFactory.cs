/*
 * Builds the mod's themed Unity UI out of code: a scrolling list, bordered cards, and labelled
 * setting rows with toggle, role, slider, power, badge and input controls. Each row builder calls
 * CreateSettingRow to get a right-hand controls container, adds Jotunn GUIManager buttons or plain
 * TextMeshPro objects to it, and passes any button through SetupButtonText so its label becomes
 * TextMeshPro text. Row builders return closures through out parameters; these share captured
 * local state (current toggle, role, slider bounds) with the click and change listeners. The
 * update closures only change visuals and that local state; none of them invoke the caller's
 * callbacks. A typical screen calls CreateScrollArea, puts cards into its list with CreateCard,
 * then fills each card body with rows.
 */
using BepInEx.Configuration;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WardMeBruh.Models;
using WardMeBruh.Services;

namespace WardMeBruh.UI
{
    /// <summary>
    /// Premium Valheim runistone-themed UI factory helpers to reduce UI code duplication.
    /// </summary>
    public static class WardUIFactory
    {
        /// <summary>
        /// Rows belong under listContainer, not under the returned root. The hierarchy is
        /// ScrollArea → Viewport (masked) → List, plus ScrollArea → Scrollbar → SlidingArea →
        /// Handle. The ScrollRect is wired up only at the end, once content, viewport and scrollbar
        /// all exist.
        /// </summary>
        public static GameObject CreateScrollArea(Transform parent, out Transform listContainer)
        {
            GameObject scrollAreaObj = new GameObject("ScrollArea", typeof(RectTransform), typeof(ScrollRect));
            scrollAreaObj.transform.SetParent(parent, false);
            RectTransform srt = scrollAreaObj.GetComponent<RectTransform>();
            // Zero anchors-to-one with zero offsets stretch the area to fill the parent exactly.
            srt.anchorMin = Vector2.zero;
            srt.anchorMax = Vector2.one;
            srt.offsetMin = Vector2.zero;
            srt.offsetMax = Vector2.zero;

            // RectMask2D clips rows to the viewport rect. The Image, although fully transparent,
            // still receives raycasts, so dragging over empty space between rows reaches the
            // ScrollRect.
            GameObject viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D), typeof(Image));
            viewport.transform.SetParent(scrollAreaObj.transform, false);
            viewport.GetComponent<Image>().color = Color.clear; // transparent masking
            RectTransform vrt = viewport.GetComponent<RectTransform>();
            vrt.anchorMin = Vector2.zero;
            vrt.anchorMax = Vector2.one;
            vrt.offsetMin = Vector2.zero;
            // The 12 px right inset holds the 8 px scrollbar with a 4 px gap.
            vrt.offsetMax = new Vector2(-12f, 0); // Leave space for scrollbar

            GameObject listObj = new GameObject("List", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            listObj.transform.SetParent(viewport.transform, false);
            RectTransform lrt = listObj.GetComponent<RectTransform>();
            // The list is anchored across the top edge with a top pivot. As the ContentSizeFitter
            // grows its height to the preferred size, the list extends downward, and scrolling
            // starts at the first row.
            lrt.anchorMin = new Vector2(0, 1);
            lrt.anchorMax = new Vector2(1, 1);
            lrt.pivot = new Vector2(0.5f, 1);
            lrt.offsetMin = Vector2.zero;
            lrt.offsetMax = Vector2.zero;
            VerticalLayoutGroup vlg = listObj.GetComponent<VerticalLayoutGroup>();
            vlg.spacing = 8f;
            // The 12 px bottom padding leaves a gap below the last row so it is not flush with the
            // viewport edge when scrolled to the bottom.
            vlg.padding = new RectOffset(4, 4, 4, 12);
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            // Children are stretched to the list width, but each keeps its own preferred height
            // because height expansion is off.
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            ContentSizeFitter csf = listObj.GetComponent<ContentSizeFitter>();
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            GameObject scrollbarObj = new GameObject("Scrollbar", typeof(RectTransform), typeof(Scrollbar), typeof(Image));
            scrollbarObj.transform.SetParent(scrollAreaObj.transform, false);
            RectTransform sbrt = scrollbarObj.GetComponent<RectTransform>();
            // The scrollbar is anchored to the right edge over the full height. Only its 8 px
            // width comes from sizeDelta.
            sbrt.anchorMin = new Vector2(1, 0);
            sbrt.anchorMax = new Vector2(1, 1);
            sbrt.pivot = new Vector2(1, 0.5f);
            sbrt.sizeDelta = new Vector2(8, 0);
            sbrt.anchoredPosition = Vector2.zero;
            
            Image sbBg = scrollbarObj.GetComponent<Image>();
            sbBg.color = new Color(0.04f, 0.03f, 0.02f, 0.45f); // Dark oak track
            sbBg.raycastTarget = true;

            GameObject slidingArea = new GameObject("SlidingArea", typeof(RectTransform));
            slidingArea.transform.SetParent(scrollbarObj.transform, false);
            RectTransform sarr = slidingArea.GetComponent<RectTransform>();
            sarr.anchorMin = Vector2.zero;
            sarr.anchorMax = Vector2.one;
            // The sliding area is inset 6 px at top and bottom, so the handle never touches the
            // ends of the track.
            sarr.offsetMin = new Vector2(0, 6);
            sarr.offsetMax = new Vector2(0, -6);

            GameObject handleObj = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handleObj.transform.SetParent(slidingArea.transform, false);
            RectTransform hrt = handleObj.GetComponent<RectTransform>();
            hrt.anchorMin = Vector2.zero;
            hrt.anchorMax = Vector2.one;
            hrt.offsetMin = Vector2.zero;
            hrt.offsetMax = Vector2.zero;
            Image handleImg = handleObj.GetComponent<Image>();
            handleImg.color = new Color(0.85f, 0.65f, 0.25f, 0.45f); // Valheim amber/gold handle idle
            handleImg.raycastTarget = true;

            Scrollbar sb = scrollbarObj.GetComponent<Scrollbar>();
            sb.handleRect = hrt;
            sb.targetGraphic = handleImg;
            // BottomToTop matches the ScrollRect's vertical normalized position, where 1 is the
            // top of the content.
            sb.direction = Scrollbar.Direction.BottomToTop;

            ScrollRect sr = scrollAreaObj.GetComponent<ScrollRect>();
            sr.content = lrt;
            sr.viewport = vrt;
            sr.horizontal = false;
            sr.vertical = true;
            // The high sensitivity moves the list far on each wheel step. Clamped movement stops
            // overscroll bounce. AutoHide hides the bar whenever the content fits in the viewport.
            sr.scrollSensitivity = 380f;
            sr.inertia = true;
            sr.decelerationRate = 0.5f;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.verticalScrollbar = sb;
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            listContainer = listObj.transform;
            return scrollAreaObj;
        }

        /// <summary>
        /// Returns the body transform, not the card root, so callers add rows straight into the
        /// body. The nesting is Card (border colour) → CardInner (background) → CardHeader and
        /// CardBody. Every level that holds children has a VerticalLayoutGroup and a
        /// ContentSizeFitter, so a row's height propagates up and the whole card grows to fit its
        /// rows.
        /// </summary>
        public static Transform CreateCard(Transform parent, string title)
        {
            GameObject cardObj = new GameObject($"Card_{title}", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            cardObj.transform.SetParent(parent, false);
            Image cardBg = cardObj.GetComponent<Image>();
            cardBg.color = WardColorPalette.CardBorder;
            VerticalLayoutGroup vlg = cardObj.GetComponent<VerticalLayoutGroup>();
            // With 1 px padding, the outer Image's border colour shows as a 1 px frame around the
            // inner background.
            vlg.padding = new RectOffset(1, 1, 1, 1);
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            ContentSizeFitter csf = cardObj.GetComponent<ContentSizeFitter>();
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Inner card background
            GameObject inner = new GameObject("CardInner", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            inner.transform.SetParent(cardObj.transform, false);
            Image innerBg = inner.GetComponent<Image>();
            innerBg.color = WardColorPalette.CardBackground;
            VerticalLayoutGroup innerVlg = inner.GetComponent<VerticalLayoutGroup>();
            innerVlg.spacing = 0f;
            innerVlg.childControlWidth = true;
            innerVlg.childControlHeight = true;
            innerVlg.childForceExpandWidth = true;
            innerVlg.childForceExpandHeight = false;
            ContentSizeFitter innerCsf = inner.GetComponent<ContentSizeFitter>();
            innerCsf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Header Layout Element
            GameObject headerObj = new GameObject("CardHeader", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            headerObj.transform.SetParent(inner.transform, false);
            Image headerBg = headerObj.GetComponent<Image>();
            headerBg.color = WardColorPalette.CardHeader;
            // The header has a fixed preferred height of 28 while the body grows with its rows.
            headerObj.SetLayoutDimensions(preferredWidth: -1f, preferredHeight: 28f);

            // Header text
            GameObject titleObj = new GameObject("HeaderText", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(WardTextElement));
            titleObj.transform.SetParent(headerObj.transform, false);
            RectTransform titleRt = titleObj.GetComponent<RectTransform>();
            titleRt.anchorMin = Vector2.zero;
            titleRt.anchorMax = Vector2.one;
            // The title is inset 12 px on each side inside the header.
            titleRt.offsetMin = new Vector2(12, 0);
            titleRt.offsetMax = new Vector2(-12, 0);

            TextMeshProUGUI tmp = titleObj.GetComponent<TextMeshProUGUI>();
            // The title is localized first and then upper-cased with invariant culture, so the
            // casing does not depend on the player's current culture.
            tmp.text = title.Localize().ToUpperInvariant();
            tmp.font = UIFonts.GetPrimaryFont();
            tmp.fontSize = 13f;
            tmp.color = WardColorPalette.ValheimOrange;
            tmp.alignment = TextAlignmentOptions.Left;
            tmp.overflowMode = TextOverflowModes.Ellipsis;
            // The same size as fontSize is recorded on WardTextElement; keep both values in step
            // when changing either.
            titleObj.GetComponent<WardTextElement>().baseFontSize = 13;

            // Body Area Layout Element
            GameObject bodyObj = new GameObject("CardBody", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            bodyObj.transform.SetParent(inner.transform, false);
            VerticalLayoutGroup bodyVlg = bodyObj.GetComponent<VerticalLayoutGroup>();
            bodyVlg.spacing = 2f;
            // 6 px padding and 2 px spacing separate the rows inside the body.
            bodyVlg.padding = new RectOffset(6, 6, 6, 6);
            bodyVlg.childControlWidth = true;
            bodyVlg.childControlHeight = true;
            bodyVlg.childForceExpandWidth = true;
            bodyVlg.childForceExpandHeight = false;
            ContentSizeFitter bodyCsf = bodyObj.GetComponent<ContentSizeFitter>();
            bodyCsf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            return bodyObj.transform;
        }

        /// <summary>
        /// Creates a premium horizontal row with striped background, and two side-by-side containers.
        /// </summary>
        public static GameObject CreateSettingRow(Transform parent, string labelText, out Transform controlContainer, float rowHeight = 34f)
        {
            // Every other row builder begins here and then fills controlContainer. The row is a
            // fixed-height horizontal strip with a label on the left and a controls area on the
            // right.
            GameObject row = new GameObject($"Row_{labelText}", typeof(RectTransform), typeof(Image), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            row.transform.SetParent(parent, false);
            row.SetLayoutDimensions(preferredWidth: -1f, preferredHeight: rowHeight);

            Image bg = row.GetComponent<Image>();
            // childCount is read after SetParent, so it already counts this row. The first row in
            // an empty parent sees 1 and gets RowOdd; the second sees 2 and gets RowEven. Any
            // non-row sibling also shifts the stripe pattern.
            int index = parent.childCount;
            bg.color = index % 2 == 1 ? WardColorPalette.RowOdd : WardColorPalette.RowEven;

            HorizontalLayoutGroup hlg = row.GetComponent<HorizontalLayoutGroup>();
            hlg.padding = new RectOffset(10, 10, 2, 2);
            hlg.spacing = 10f;
            hlg.childControlWidth = true;
            hlg.childControlHeight = true;
            // Width expansion is off, so the label takes its 300 px preferred width and the
            // controls take 430 px plus all remaining space through flexibleWidth. When space is
            // short, both shrink toward their 200 px minimums.
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;
            hlg.childAlignment = TextAnchor.MiddleLeft;

            GameObject labelObj = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement), typeof(WardTextElement));
            labelObj.transform.SetParent(row.transform, false);
            // Give default RectTransform sizes to prevent invisible or zero-width layouts
            labelObj.GetComponent<RectTransform>().sizeDelta = new Vector2(300, rowHeight);
            labelObj.SetLayoutDimensions(preferredWidth: 300, preferredHeight: rowHeight, minWidth: 200, minHeight: rowHeight);

            TextMeshProUGUI tmp = labelObj.GetComponent<TextMeshProUGUI>();
            tmp.text = labelText.Localize();
            tmp.font = UIFonts.GetPrimaryFont();
            tmp.fontSize = 13f;
            tmp.color = WardColorPalette.ValheimBeige;
            tmp.alignment = TextAlignmentOptions.Left;
            tmp.overflowMode = TextOverflowModes.Ellipsis;
            // With Normal wrapping, a long label can break onto a second line before the ellipsis
            // truncates it.
            tmp.textWrappingMode = TextWrappingModes.Normal;
            labelObj.GetComponent<WardTextElement>().baseFontSize = 13;

            GameObject controlObj = new GameObject("Controls", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            controlObj.transform.SetParent(row.transform, false);
            controlObj.GetComponent<RectTransform>().sizeDelta = new Vector2(430, rowHeight);
            LayoutElement controlLe = controlObj.SetLayoutDimensions(preferredWidth: 430, preferredHeight: rowHeight, minWidth: 200, minHeight: rowHeight);
            controlLe.flexibleWidth = 1f; // Takes remaining space

            HorizontalLayoutGroup controlHlg = controlObj.GetComponent<HorizontalLayoutGroup>();
            controlHlg.spacing = 8f;
            // The container does not set its children's widths, so each control keeps the width of
            // its own RectTransform. This is why every row builder sets sizeDelta as well as the
            // layout dimensions on the controls it adds.
            controlHlg.childControlWidth = false;
            controlHlg.childControlHeight = true;
            controlHlg.childForceExpandWidth = false;
            controlHlg.childForceExpandHeight = false;
            // MiddleRight packs the controls against the row's right edge.
            controlHlg.childAlignment = TextAnchor.MiddleRight;

            controlContainer = controlObj.transform;
            return row;
        }

        /// <summary>
        /// Replaces legacy Text child with an anchor-filled TextMeshPro child for crisp premium text with auto dynamic button width.
        /// </summary>
        public static TextMeshProUGUI SetupButtonText(GameObject btnObj, string text, float fontSize = 13f, Color? color = null, TextAlignmentOptions alignment = TextAlignmentOptions.Center, bool autoResizeWidth = true, bool removeOverlay = false, bool bold = false)
        {
            // A null button yields null, and nothing is created. Otherwise there are three paths:
            // reuse a legacy Text child's object, update an existing TextMeshPro in place, or add
            // a new child that fills the button.
            if (btnObj == null) return null;
            UIFonts.GetPrimaryFont();
            // Passing true also finds a Text component on an inactive child.
            Text legacy = btnObj.GetComponentInChildren<Text>(true);
            GameObject textObj;
            if (legacy != null)
            {
                textObj = legacy.gameObject;
                // Unity allows only one Graphic per GameObject, and Destroy is deferred until the
                // end of the frame. DestroyImmediate frees the slot, so TextMeshProUGUI can be
                // added to the same object below.
                UnityEngine.Object.DestroyImmediate(legacy);
            }
            else
            {
                // In this path the existing text only has its text, size, alignment and, if given,
                // colour updated. Font, overflow and wrapping stay as they were, and the method
                // returns early.
                TextMeshProUGUI existing = btnObj.GetComponentInChildren<TextMeshProUGUI>(true);
                if (existing != null)
                {
                    existing.text = text;
                    existing.fontSize = fontSize;
                    if (color.HasValue) existing.color = color.Value;
                    existing.alignment = alignment;
                    WardTextElement existingElement = existing.GetComponent<WardTextElement>();
                    if (existingElement == null) existingElement = existing.gameObject.AddComponent<WardTextElement>();
                    // Mathf.RoundToInt rounds halves to even, so a font size of 12.5 is recorded
                    // as 12.
                    existingElement.baseFontSize = Mathf.RoundToInt(fontSize);
                    if (autoResizeWidth)
                    {
                        AttachOrUpdateAutoResizer(btnObj, existing);
                    }
                    ApplyTextOptions(btnObj, existing, removeOverlay, bold);
                    return existing;
                }
                // With no text child at all, a new "Text" child is created that stretches over the
                // whole button.
                textObj = new GameObject("Text", typeof(RectTransform));
                textObj.transform.SetParent(btnObj.transform, false);
                RectTransform rt = textObj.GetComponent<RectTransform>();
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
            }

            TextMeshProUGUI tmp = textObj.GetComponent<TextMeshProUGUI>();
            if (tmp == null) tmp = textObj.AddComponent<TextMeshProUGUI>();
            tmp.font = UIFonts.GetPrimaryFont();
            tmp.text = text;
            tmp.fontSize = fontSize;
            // With no colour given, the label defaults to beige.
            tmp.color = color ?? WardColorPalette.ValheimBeige;
            tmp.alignment = alignment;
            // Single-line text that overflows and does not wrap keeps its natural width, which the
            // auto resizer can then use to size the button.
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;

            WardTextElement element = textObj.GetComponent<WardTextElement>();
            if (element == null) element = textObj.AddComponent<WardTextElement>();
            element.baseFontSize = Mathf.RoundToInt(fontSize);

            if (autoResizeWidth)
            {
                AttachOrUpdateAutoResizer(btnObj, tmp);
            }

            ApplyTextOptions(btnObj, tmp, removeOverlay, bold);
            return tmp;
        }

        /// <summary>
        /// Bold sets the label bold. Remove overlay hides the child images drawn over the label;
        /// the button's own background stays.
        /// </summary>
        private static void ApplyTextOptions(GameObject btnObj, TextMeshProUGUI tmp, bool removeOverlay, bool bold)
        {
            // Bold is OR-ed into the existing style, so other style flags stay set.
            if (bold) tmp.fontStyle |= FontStyles.Bold;
            if (!removeOverlay) return;
            // GetComponentsInChildren also returns the button's own Image; the check below keeps
            // that background visible and disables only the descendants' images.
            foreach (Image overlay in btnObj.GetComponentsInChildren<Image>(true))
            {
                if (overlay.gameObject != btnObj) overlay.enabled = false;
            }
        }

        private static void AttachOrUpdateAutoResizer(GameObject btnObj, TextMeshProUGUI tmp)
        {
            RectTransform rt = btnObj.GetComponent<RectTransform>();
            // Buttons without a RectTransform get no resizer.
            if (rt == null) return;

            // Protect compact Toggle buttons (width == height and <= 36f) from being expanded by dynamic auto-resizer
            if (Mathf.Abs(rt.sizeDelta.x - rt.sizeDelta.y) < 1f && rt.sizeDelta.x <= 36.0f) return;

            WardButtonAutoResizer resizer = btnObj.GetComponent<WardButtonAutoResizer>();
            if (resizer == null)
            {
                resizer = btnObj.AddComponent<WardButtonAutoResizer>();
                // Initialize runs only when the resizer is first added. It starts from the current
                // width, or 100 when the width is zero or negative. Later calls on the same button
                // only ask the existing resizer to refresh its width.
                resizer.Initialize(rt, tmp, rt.sizeDelta.x > 0 ? rt.sizeDelta.x : 100f, 24f);
            }
            else
            {
                resizer.RefreshWidth();
            }
        }

        /// <summary>
        /// currentValue is captured by both the click listener and setValue. After setValue(true),
        /// the next click therefore flips the toggle to false. setValue does not call onToggle, so
        /// syncing from outside does not echo back to the caller.
        /// </summary>
        public static void CreateToggleRow(Transform parent, string labelText, bool initialValue, Action<bool> onToggle, out Action<bool> setValue)
        {
            Transform controlCont;
            CreateSettingRow(parent, labelText, out controlCont);

            GameObject btn = GUIManager.Instance.CreateButton(initialValue ? $"✔  {"$wmb_enabled".Localize()}" : $"✖  {"$wmb_disabled".Localize()}", controlCont, Vector2.zero, Vector2.zero, Vector2.zero, 130f, 28f);
            // Both sizeDelta and the layout size are set, because the controls container leaves
            // each child's width alone.
            btn.GetComponent<RectTransform>().sizeDelta = new Vector2(130, 28);
            btn.SetLayoutDimensions(preferredWidth: 130, preferredHeight: 28);

            // The label is swapped to TextMeshPro: a tick in green when on, a cross in muted
            // colour when off.
            TextMeshProUGUI btnText = SetupButtonText(btn, initialValue ? $"✔  {"$wmb_enabled".Localize()}" : $"✖  {"$wmb_disabled".Localize()}", 13f, initialValue ? WardColorPalette.RunicGreen : WardColorPalette.TextMuted);

            bool currentValue = initialValue;
            btn.GetComponent<Button>().onClick.AddListener(() =>
            {
                // The state is flipped before the label and callback are updated, so onToggle
                // receives the new value.
                currentValue = !currentValue;
                btnText.text = currentValue ? $"✔  {"$wmb_enabled".Localize()}" : $"✖  {"$wmb_disabled".Localize()}";
                btnText.color = currentValue ? WardColorPalette.RunicGreen : WardColorPalette.TextMuted;
                onToggle?.Invoke(currentValue);
            });

            setValue = (state) =>
            {
                currentValue = state;
                btnText.text = state ? $"✔  {"$wmb_enabled".Localize()}" : $"✖  {"$wmb_disabled".Localize()}";
                btnText.color = state ? WardColorPalette.RunicGreen : WardColorPalette.TextMuted;
            };
        }

        public static Color GetRoleColor(WardRole role)
        {
            // Any role without a case here, including unknown values, falls back to the muted text
            // colour.
            switch (role)
            {
                case WardRole.Owner: return WardColorPalette.ValheimOrange;
                case WardRole.Manager: return WardColorPalette.GoldAmber;
                case WardRole.Resident: return WardColorPalette.IceBlue;
                default: return WardColorPalette.TextMuted;
            }
        }

        /// <summary>
        /// This variant adds a role button next to the toggle. Both share captured state with
        /// updateVisual, which also enables or disables both buttons together.
        /// </summary>
        public static void CreateFeatureToggleRow(Transform parent, string labelText, bool initialToggle, WardRole initialRole, Action<bool> onToggle, Action<WardRole> onRoleChanged, out Action<bool, WardRole, bool> updateVisual)
        {
            Transform controlCont;
            CreateSettingRow(parent, labelText, out controlCont);

            // Toggle Button
            GameObject toggleBtn = GUIManager.Instance.CreateButton(initialToggle ? $"✔  {"$wmb_enabled".Localize()}" : $"✖  {"$wmb_disabled".Localize()}", controlCont, Vector2.zero, Vector2.zero, Vector2.zero, 120f, 28f);
            toggleBtn.GetComponent<RectTransform>().sizeDelta = new Vector2(120, 28);
            toggleBtn.SetLayoutDimensions(preferredWidth: 120, preferredHeight: 28);

            TextMeshProUGUI toggleBtnText = SetupButtonText(toggleBtn, initialToggle ? $"✔  {"$wmb_enabled".Localize()}" : $"✖  {"$wmb_disabled".Localize()}", 12f, initialToggle ? WardColorPalette.RunicGreen : WardColorPalette.TextMuted);
            Button toggleButton = toggleBtn.GetComponent<Button>();

            bool currentToggle = initialToggle;

            // Role Button
            GameObject roleBtn = GUIManager.Instance.CreateButton($"[ {"$wmb_role".Localize()}: {WardRoleManager.GetRoleName(initialRole).Localize()} ]", controlCont, Vector2.zero, Vector2.zero, Vector2.zero, 135f, 28f);
            roleBtn.GetComponent<RectTransform>().sizeDelta = new Vector2(135, 28);
            roleBtn.SetLayoutDimensions(preferredWidth: 135, preferredHeight: 28);

            TextMeshProUGUI roleBtnText = SetupButtonText(roleBtn, $"[ {"$wmb_role".Localize()}: {WardRoleManager.GetRoleName(initialRole).Localize()} ]", 12f, GetRoleColor(initialRole));
            Button roleButton = roleBtn.GetComponent<Button>();

            WardRole currentRole = initialRole;

            toggleButton.onClick.AddListener(() =>
            {
                currentToggle = !currentToggle;
                toggleBtnText.text = currentToggle ? $"✔  {"$wmb_enabled".Localize()}" : $"✖  {"$wmb_disabled".Localize()}";
                toggleBtnText.color = currentToggle ? WardColorPalette.RunicGreen : WardColorPalette.TextMuted;
                onToggle?.Invoke(currentToggle);
            });

            roleButton.onClick.AddListener(() =>
            {
                // Cycle through the four roles
                currentRole = (WardRole)(((int)currentRole + 1) % 4);
                roleBtnText.text = $"[ {"$wmb_role".Localize()}: {WardRoleManager.GetRoleName(currentRole).Localize()} ]";
                roleBtnText.color = GetRoleColor(currentRole);
                onRoleChanged?.Invoke(currentRole);
            });

            // updateVisual overwrites currentToggle and currentRole, so the next click continues
            // from the state set here rather than from the last clicked state.
            updateVisual = (state, role, interactable) =>
            {
                currentToggle = state;
                toggleBtnText.text = state ? $"✔  {"$wmb_enabled".Localize()}" : $"✖  {"$wmb_disabled".Localize()}";
                toggleBtnText.color = state ? WardColorPalette.RunicGreen : WardColorPalette.TextMuted;

                currentRole = role;
                roleBtnText.text = $"[ {"$wmb_role".Localize()}: {WardRoleManager.GetRoleName(role).Localize()} ]";
                roleBtnText.color = GetRoleColor(role);

                toggleButton.interactable = interactable;
                roleButton.interactable = interactable;
            };
        }

        public static void CreateSliderRow(Transform parent, string labelText, float min, float max, float initialValue, bool wholeNumbers, string unit, Action<float> onValueChanged, out Action<float> setValue, float step = 5f, bool showTicks = true)
        {
            // Convenience overload that discards the setInteractable and setRange delegates.
            CreateSliderRow(parent, labelText, min, max, initialValue, wholeNumbers, unit, onValueChanged, out setValue, out _, step, showTicks);
        }

        public static void CreateSliderRow(Transform parent, string labelText, float min, float max, float initialValue, bool wholeNumbers, string unit, Action<float> onValueChanged, out Action<float> setValue, out Action<bool> setInteractable, float step = 5f, bool showTicks = true)
        {
            // Convenience overload that discards only the setRange delegate.
            CreateSliderRow(parent, labelText, min, max, initialValue, wholeNumbers, unit, onValueChanged, out setValue, out setInteractable, out _, step, showTicks);
        }

        /// <summary>
        /// Builds a slider row: tick marks, a slider and a value readout. effectiveStep,
        /// currentMin, currentMax and suppressCallback are captured locals shared by the slider
        /// listener, setValue, setInteractable and setRange. setRange rewrites the bounds and step,
        /// and later snapping uses the new values.
        /// </summary>
        public static void CreateSliderRow(Transform parent, string labelText, float min, float max, float initialValue, bool wholeNumbers, string unit, Action<float> onValueChanged, out Action<float> setValue, out Action<bool> setInteractable, out Action<float, float, float> setRange, float step = 5f, bool showTicks = true)
        {
            // A span of 50 or less forces a step of 1 whatever step is passed: 0..30 with step 5
            // snaps to 1, while 0..200 keeps step 5.
            bool isIntegerRange = (max - min <= 50f);
            float effectiveStep = isIntegerRange ? 1f : step;

            // Tick marks and their labels need a 48 px row and a 38 px wrapper; without ticks the
            // row is 34 px and the wrapper 18 px.
            float rowHeight = showTicks ? 48f : 34f;
            CreateSettingRow(parent, labelText, out Transform controlCont, rowHeight);

            GameObject wrapper = new GameObject("SliderWrapper", typeof(RectTransform), typeof(LayoutElement));
            wrapper.transform.SetParent(controlCont, false);
            wrapper.GetComponent<RectTransform>().sizeDelta = new Vector2(250, showTicks ? 38 : 18);
            wrapper.SetLayoutDimensions(preferredWidth: 250, preferredHeight: showTicks ? 38 : 18);

            GameObject ticksObj = null;
            if (showTicks)
            {
                ticksObj = new GameObject("Ticks", typeof(RectTransform), typeof(CanvasGroup));
                ticksObj.transform.SetParent(wrapper.transform, false);
                RectTransform ticksRt = ticksObj.GetComponent<RectTransform>();
                ticksRt.anchorMin = Vector2.zero;
                ticksRt.anchorMax = Vector2.one;
                // The 10 px insets on both sides make the tick strip 230 px wide inside the 250 px
                // wrapper. That 230 is the width used for spacing below.
                ticksRt.offsetMin = new Vector2(10, 0);
                ticksRt.offsetMax = new Vector2(-10, 0);
            }

            // Rebuilds every tick from scratch. It runs once at creation and again from setRange.
            Action<float, float, float> updateMarks = (tMin, tMax, tStep) =>
            {
                if (ticksObj == null) return;
                // Clear existing ticks
                for (int i = ticksObj.transform.childCount - 1; i >= 0; i--)
                {
                    // Destroy is deferred until the end of the frame, so the old ticks disappear
                    // then while the new ones are added immediately.
                    UnityEngine.Object.Destroy(ticksObj.transform.GetChild(i).gameObject);
                }

                float range = tMax - tMin;
                // An empty or inverted range leaves the strip with no ticks.
                if (range <= 0) return;

                bool isTickInteger = (range <= 50f);
                float effTickStep = isTickInteger ? 1f : (tStep > 0 ? tStep : 5f);
                // This is the number of intervals, so there are count+1 ticks. For 0..100 with
                // step 5, count is 20. For 0..103 it is round(20.6) = 21, and the last tick is
                // pinned to 103 below.
                int count = Mathf.RoundToInt(range / effTickStep);
                if (count <= 0) return;

                // Spans up to 50 label every multiple of 5. Wider spans end up labelling every
                // multiple of 25.
                float labelEvery = isTickInteger ? 5f : (range <= 35 ? 10f : 25f);

                for (int i = 0; i <= count; i++)
                {
                    // The last tick always shows tMax exactly, even when the range is not a whole
                    // number of steps.
                    float currentVal = (i == count) ? tMax : (tMin + i * effTickStep);
                    float normPos = (float)i / count;
                    bool isMin = (i == 0 || Mathf.Approximately(currentVal, tMin));
                    bool isMax = (i == count || Mathf.Approximately(currentVal, tMax));

                    int roundedVal = Mathf.RoundToInt(currentVal);
                    int labelStep = Mathf.RoundToInt(labelEvery);
                    // A tick gets a label when its rounded value is a multiple of the label step.
                    // For 0..50, that is 0, 5, 10 and so on.
                    bool isLabelMajor = (labelStep > 0 && roundedVal % labelStep == 0);

                    // Dynamically calculate physical spacing between consecutive rendered ticks on screen
                    float leftPx = normPos * 230f;
                    float rightPx = (1f - normPos) * 230f;
                    // Ticks within 18 px of either end are demoted so their labels do not overlap
                    // the end labels. For 0..103, the tick for 100 sits at 20/21 × 230 ≈ 219 px,
                    // only about 11 px from the end, so it gets no label. For 0..50, the tick for
                    // 5 sits at 23 px and keeps its label.
                    bool isTooCloseLeft = (!isMin && leftPx < 18f);
                    bool isTooCloseRight = (!isMax && rightPx < 18f);

                    // Extremes and labelled ticks are major unless crowded against an extreme
                    bool isMajor = (isMin || isMax || isLabelMajor) && !isTooCloseLeft && !isTooCloseRight;

                    // Major ticks are 7 px tall, 2 px wide and gold; minor ticks are 3.5 px tall,
                    // 1 px wide and a faded tan.
                    float markHeight = isMajor ? 7.0f : 3.5f;
                    float markWidth = isMajor ? 2.0f : 1.0f;
                    Color markColor = isMajor ? WardColorPalette.GoldAmber : new Color(0.6f, 0.52f, 0.4f, 0.55f);

                    // Tick Mark GameObject
                    GameObject tickMark = new GameObject($"Tick_{currentVal}", typeof(RectTransform), typeof(Image));
                    tickMark.transform.SetParent(ticksObj.transform, false);
                    RectTransform tickRt = tickMark.GetComponent<RectTransform>();
                    tickRt.anchorMin = new Vector2(normPos, 0.5f);
                    tickRt.anchorMax = new Vector2(normPos, 0.5f);
                    tickRt.pivot = new Vector2(0.5f, 1f);
                    // With a top pivot raised 3.5 px, each mark hangs down from just above the
                    // strip's centre line. A 7 px major mark ends 3.5 px below the centre, and a
                    // minor mark ends at the centre.
                    tickRt.anchoredPosition = new Vector2(0, 3.5f);
                    tickRt.sizeDelta = new Vector2(markWidth, markHeight);
                    tickMark.GetComponent<Image>().color = markColor;

                    // Physical Tick Label below the mark
                    if (isMajor)
                    {
                        GameObject labelObj = new GameObject($"TickLabel_{currentVal}", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(WardTextElement));
                        labelObj.transform.SetParent(ticksObj.transform, false);
                        RectTransform lblRt = labelObj.GetComponent<RectTransform>();
                        lblRt.anchorMin = new Vector2(normPos, 0.5f);
                        lblRt.anchorMax = new Vector2(normPos, 0.5f);
                        lblRt.pivot = new Vector2(0.5f, 1f);
                        // The label is placed 5 px below the centre, under the marks, in a 28×12
                        // box that lets wider numbers overflow.
                        lblRt.anchoredPosition = new Vector2(0, -5f);
                        lblRt.sizeDelta = new Vector2(28, 12);

                        TextMeshProUGUI lblTmp = labelObj.GetComponent<TextMeshProUGUI>();
                        lblTmp.font = UIFonts.GetPrimaryFont();
                        lblTmp.fontSize = isTickInteger ? 8f : 9f;
                        lblTmp.color = WardColorPalette.ValheimBeige;
                        lblTmp.alignment = TextAlignmentOptions.Top;
                        lblTmp.overflowMode = TextOverflowModes.Overflow;
                        lblTmp.textWrappingMode = TextWrappingModes.NoWrap;
                        // Tick labels always show rounded integers, even for fractional tick
                        // values.
                        lblTmp.text = $"{Mathf.RoundToInt(currentVal)}";
                        labelObj.GetComponent<WardTextElement>().baseFontSize = isTickInteger ? 8 : 9;
                    }
                }
            };

            updateMarks(min, max, effectiveStep);

            // The slider is created at 250×18 and then re-anchored below so it stretches over the
            // wrapper's width.
            GameObject sliderObj = WardUIExtensions.CreateValheimSlider(wrapper.transform, min, max, initialValue, wholeNumbers, 250, 18);
            RectTransform sliderRt = sliderObj.GetComponent<RectTransform>();
            
            // Make slider span full wrapper width
            sliderRt.anchorMin = new Vector2(0, 0.5f);
            sliderRt.anchorMax = new Vector2(1f, 0.5f);
            sliderRt.pivot = new Vector2(0.5f, 0.5f);
            // With ticks shown, the slider is raised 8 px above the centre, leaving the lower part
            // of the wrapper to the tick strip.
            sliderRt.anchoredPosition = new Vector2(0, showTicks ? 8f : 0f);
            sliderRt.sizeDelta = new Vector2(0, 18); // 100% width

            Slider slider = sliderObj.GetComponent<Slider>();

            TextMeshProUGUI sliderReadout;
            // The readout goes in the controls container beside the wrapper, not inside it.
            GameObject readoutObj = new GameObject("Readout", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement), typeof(WardTextElement));
            readoutObj.transform.SetParent(controlCont, false);
            readoutObj.GetComponent<RectTransform>().sizeDelta = new Vector2(65, rowHeight);
            readoutObj.SetLayoutDimensions(preferredWidth: 65, preferredHeight: rowHeight);
            sliderReadout = readoutObj.GetComponent<TextMeshProUGUI>();
            sliderReadout.font = UIFonts.GetPrimaryFont();
            sliderReadout.fontSize = 14f;
            sliderReadout.color = WardColorPalette.GoldAmber;
            sliderReadout.alignment = TextAlignmentOptions.Right;
            sliderReadout.overflowMode = TextOverflowModes.Overflow;
            sliderReadout.textWrappingMode = TextWrappingModes.NoWrap;
            readoutObj.GetComponent<WardTextElement>().baseFontSize = 14;

            Func<float, string> formatValue = val =>
            {
                // Whole numbers show as a rounded integer plus the unit, for example 12.6 with
                // unit "m" shows "13m". Otherwise one decimal is shown, so 12.34 shows "12.3m".
                if (wholeNumbers) return $"{Mathf.RoundToInt(val)}{unit}";
                return $"{val:F1}{unit}";
            };

            // Snaps to a grid that starts at the minimum, then clamps. For 0..100 with step 5, 37
            // becomes 35 and 98 becomes 100. For 3..200 with step 5, 14 becomes 13, because the
            // grid is 3, 8, 13 and so on.
            Func<float, float, float, float> snapVal = (v, cMin, cMax) =>
            {
                bool cIsIntegerRange = (cMax - cMin <= 50f);
                // This reads the captured effectiveStep, so a step changed by setRange takes
                // effect on the next snap.
                float cEffectiveStep = cIsIntegerRange ? 1f : effectiveStep;
                if (cEffectiveStep > 0f)
                {
                    return Mathf.Clamp(Mathf.Round((v - cMin) / cEffectiveStep) * cEffectiveStep + cMin, cMin, cMax);
                }
                return Mathf.Clamp(v, cMin, cMax);
            };

            // The readout starts at the snapped initial value.
            float currentV = snapVal(initialValue, min, max);
            sliderReadout.text = formatValue(currentV);

            // State fields
            float currentMin = min;
            float currentMax = max;
            // suppressCallback is true while setValue or setRange rewrites the slider. Any change
            // event raised during that time is then ignored here and does not reach
            // onValueChanged.
            bool suppressCallback = false;

            // Register callback
            slider.onValueChanged.AddListener(v =>
            {
                if (suppressCallback) return;
                float snapped = snapVal(v, currentMin, currentMax);
                // A dragged value is pulled back onto the grid without firing the listener again.
                // The 0.001 tolerance skips rewriting values that already match.
                if (Mathf.Abs(slider.value - snapped) > 0.001f)
                    slider.SetValueWithoutNotify(snapped);
                sliderReadout.text = formatValue(snapped);
                // The caller's callback always receives the snapped value, never the raw slider
                // position.
                onValueChanged?.Invoke(snapped);
            });

            setValue = (v) =>
            {
                suppressCallback = true;
                // try/finally makes sure the flag is cleared even if snapping or formatting
                // throws. Otherwise the listener would ignore every later user change.
                try
                {
                    float snapped = snapVal(v, currentMin, currentMax);
                    slider.SetValueWithoutNotify(snapped);
                    sliderReadout.text = formatValue(snapped);
                }
                finally
                {
                    suppressCallback = false;
                }
            };

            setInteractable = (interactable) =>
            {
                // When the slider is disabled, the ticks fade to 40% opacity through their
                // CanvasGroup.
                slider.interactable = interactable;
                if (ticksObj != null)
                {
                    CanvasGroup cg = ticksObj.GetComponent<CanvasGroup>();
                    if (cg != null) cg.alpha = interactable ? 1.0f : 0.4f;
                }
            };

            // The bounds and step are stored first, so the snap and tick rebuild below use the new
            // values. The slider's limits are changed next, and its current value is re-snapped
            // last. newStep only applies when the new span exceeds 50; otherwise the step is 1.
            setRange = (newMin, newMax, newStep) =>
            {
                suppressCallback = true;
                try
                {
                    currentMin = newMin;
                    currentMax = newMax;
                    bool cIsIntegerRange = (newMax - newMin <= 50f);
                    effectiveStep = cIsIntegerRange ? 1f : newStep;
                    slider.minValue = newMin;
                    slider.maxValue = newMax;
                    updateMarks(newMin, newMax, effectiveStep);

                    // For example, a value of 37 moved into a new range of 0..200 with step 10
                    // re-snaps to 40, and the readout follows it.
                    float curVal = snapVal(slider.value, currentMin, currentMax);
                    slider.SetValueWithoutNotify(curVal);
                    sliderReadout.text = formatValue(curVal);
                }
                finally
                {
                    suppressCallback = false;
                }
            };
        }

        /// <summary>
        /// The row shows a status badge and an action button. A click only notifies the caller; the
        /// badge, button label and colour change only through updateVisual.
        /// </summary>
        public static void CreatePowerRow(Transform parent, string labelText, string initialBadge, Color initialBadgeColor, string initialButtonText, Action onButtonClicked, out Action<string, Color, string, bool> updateVisual)
        {
            Transform controlCont;
            CreateSettingRow(parent, labelText, out controlCont);

            GameObject badgeObj = new GameObject("PowerBadge", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement), typeof(WardTextElement));
            badgeObj.transform.SetParent(controlCont, false);
            badgeObj.GetComponent<RectTransform>().sizeDelta = new Vector2(130, 28);
            badgeObj.SetLayoutDimensions(preferredWidth: 130, preferredHeight: 28);

            TextMeshProUGUI badgeText = badgeObj.GetComponent<TextMeshProUGUI>();
            badgeText.text = initialBadge;
            badgeText.font = UIFonts.GetPrimaryFont();
            badgeText.fontSize = 13f;
            badgeText.color = initialBadgeColor;
            badgeText.alignment = TextAlignmentOptions.Right;
            badgeText.overflowMode = TextOverflowModes.Overflow;
            badgeText.textWrappingMode = TextWrappingModes.NoWrap;
            badgeObj.GetComponent<WardTextElement>().baseFontSize = 13;

            GameObject btn = GUIManager.Instance.CreateButton(initialButtonText, controlCont, Vector2.zero, Vector2.zero, Vector2.zero, 125f, 28f);
            btn.GetComponent<RectTransform>().sizeDelta = new Vector2(125, 28);
            btn.SetLayoutDimensions(preferredWidth: 125, preferredHeight: 28);

            TextMeshProUGUI btnText = SetupButtonText(btn, initialButtonText, 13f);

            btn.GetComponent<Button>().onClick.AddListener(() =>
            {
                onButtonClicked?.Invoke();
            });

            updateVisual = (text, color, buttonLabel, canPower) =>
            {
                badgeText.text = text;
                badgeText.color = color;
                btnText.text = buttonLabel;
                // The button turns red when its label equals the localized deactivate text or the
                // literal "DEACTIVATE", and green for any other label.
                btnText.color = buttonLabel == "$wmb_deactivate".Localize() || buttonLabel == "DEACTIVATE" ? WardColorPalette.DangerRed : WardColorPalette.RunicGreen;
                // When canPower is false, only the button is hidden; the badge stays visible.
                btn.SetActive(canPower);
            };
        }

        /// <summary>
        /// A click only notifies the caller, who owns the role state. The button's text and colour
        /// change only through updateVisual.
        /// </summary>
        public static void CreateRoleRow(Transform parent, string labelText, string initialRoleText, Color initialRoleColor, Action onRoleClicked, out Action<string, Color, bool> updateVisual)
        {
            Transform controlCont;
            CreateSettingRow(parent, labelText, out controlCont);

            GameObject roleBtn = GUIManager.Instance.CreateButton(initialRoleText, controlCont, Vector2.zero, Vector2.zero, Vector2.zero, 135f, 28f);
            roleBtn.GetComponent<RectTransform>().sizeDelta = new Vector2(135, 28);
            roleBtn.SetLayoutDimensions(preferredWidth: 135, preferredHeight: 28);

            TextMeshProUGUI roleBtnText = SetupButtonText(roleBtn, initialRoleText, 12f, initialRoleColor);
            Button roleButton = roleBtn.GetComponent<Button>();

            roleButton.onClick.AddListener(() =>
            {
                onRoleClicked?.Invoke();
            });

            updateVisual = (text, color, interactable) =>
            {
                // UnityEngine.Object overloads the null comparison, so these checks also skip a
                // button or text that has been destroyed since the row was built.
                if (roleBtnText != null)
                {
                    roleBtnText.text = text;
                    roleBtnText.color = color;
                }
                if (roleButton != null) roleButton.interactable = interactable;
            };
        }

        public static GameObject CreateBadgeRow(Transform parent, string labelText, string initialBadge, Color badgeColor, out Action<string, Color> setBadge)
        {
            // The row is returned so the caller can hide or remove the whole badge row later.
            var row = CreateSettingRow(parent, labelText, out Transform controlCont);

            GameObject badgeObj = new GameObject("Badge", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement), typeof(WardTextElement));
            badgeObj.transform.SetParent(controlCont, false);
            badgeObj.GetComponent<RectTransform>().sizeDelta = new Vector2(380, 28);
            badgeObj.SetLayoutDimensions(preferredWidth: 380, preferredHeight: 28);

            TextMeshProUGUI badgeText = badgeObj.GetComponent<TextMeshProUGUI>();
            badgeText.text = initialBadge;
            badgeText.font = UIFonts.GetPrimaryFont();
            badgeText.fontSize = 13f;
            badgeText.color = badgeColor;
            badgeText.alignment = TextAlignmentOptions.Right;
            badgeText.overflowMode = TextOverflowModes.Overflow;
            badgeText.textWrappingMode = TextWrappingModes.NoWrap;
            badgeObj.GetComponent<WardTextElement>().baseFontSize = 13;

            setBadge = (text, color) =>
            {
                badgeText.text = text;
                badgeText.color = color;
            };
            return row;
        }

        /// <summary>
        /// The row switches between a read-only badge and an editable input with a commit button,
        /// according to the canEdit flag passed to updateVisual.
        /// </summary>
        public static void CreateInputRow(Transform parent, string labelText, string initialValue, string buttonText, Action<string> onCommit, out Action<string, bool> updateVisual)
        {
            Transform controlCont;
            CreateSettingRow(parent, labelText, out controlCont);

            GameObject badgeObj = new GameObject("StaticBadge", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement), typeof(WardTextElement));
            badgeObj.transform.SetParent(controlCont, false);
            badgeObj.GetComponent<RectTransform>().sizeDelta = new Vector2(330, 28);
            badgeObj.SetLayoutDimensions(preferredWidth: 330, preferredHeight: 28);

            TextMeshProUGUI badgeText = badgeObj.GetComponent<TextMeshProUGUI>();
            badgeText.text = initialValue;
            badgeText.font = UIFonts.GetPrimaryFont();
            badgeText.fontSize = 13f;
            badgeText.color = WardColorPalette.ValheimBeige;
            badgeText.alignment = TextAlignmentOptions.Right;
            badgeText.overflowMode = TextOverflowModes.Overflow;
            badgeText.textWrappingMode = TextWrappingModes.NoWrap;
            badgeObj.GetComponent<WardTextElement>().baseFontSize = 13;

            GameObject inputObj = GUIManager.Instance.CreateInputField(controlCont, Vector2.zero, Vector2.zero, Vector2.zero, InputField.ContentType.Standard, "...", 14, 250f, 30f);
            inputObj.GetComponent<RectTransform>().sizeDelta = new Vector2(250, 30);
            inputObj.SetLayoutDimensions(preferredWidth: 250, preferredHeight: 30);

            InputField input = inputObj.GetComponent<InputField>();
            input.text = initialValue;

            input.onEndEdit.AddListener((string text) =>
            {
                // onEndEdit also fires when the field loses focus. This check commits only when
                // Return or keypad Enter went down in the same frame, so clicking away does not
                // commit.
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                {
                    onCommit?.Invoke(text);
                }
            });

            GameObject btn = GUIManager.Instance.CreateButton(buttonText, controlCont, Vector2.zero, Vector2.zero, Vector2.zero, 75f, 30f);
            btn.GetComponent<RectTransform>().sizeDelta = new Vector2(75, 30);
            btn.SetLayoutDimensions(preferredWidth: 75, preferredHeight: 30);
            SetupButtonText(btn, buttonText, 13f);

            btn.GetComponent<Button>().onClick.AddListener(() =>
            {
                // The button commits whatever text the field currently holds, with no key check.
                onCommit?.Invoke(input.text);
            });

            // canEdit true shows the input and button and hides the badge; false does the reverse.
            // The badge text is updated in both cases.
            updateVisual = (val, canEdit) =>
            {
                badgeText.text = val;
                badgeObj.SetActive(!canEdit);
                inputObj.SetActive(canEdit);
                btn.SetActive(canEdit);
                // The field is rewritten only in edit mode and only when its text differs, so an
                // equal value leaves the field untouched.
                if (canEdit && input.text != val)
                {
                    input.text = val;
                }
            };
        }
    }
}
