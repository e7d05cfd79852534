/*
 * Builds and styles uGUI pieces for the ward menu. Four fluent RectTransform setters return the
 * same transform so calls can be chained. SetLayoutDimensions fixes a LayoutElement's size and
 * then asks an attached WardButtonAutoResizer to recompute width. The two factory methods create
 * Unity default controls from Jotunn's Valheim control resources, parent and size them, and for
 * the dropdown recolor and realign the generated children found by their default names, skipping
 * any that are missing.
 */
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace WardMeBruh.UI
{
    /// <summary>Floating menu UI helpers (extension methods on RectTransform, etc.).</summary>
    public static class WardUIExtensions
    {
        /// <summary>
        /// sizeDelta equals the real size only when both anchors coincide; with stretched anchors
        /// it is the difference from the anchored area.
        /// </summary>
        public static RectTransform SetSize(this RectTransform rect, float width, float height)
        {
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        /// <summary>
        /// The position is measured from the anchors' reference point to this rect's pivot.
        /// </summary>
        public static RectTransform SetAnchoredPos(this RectTransform rect, float x, float y)
        {
            rect.anchoredPosition = new Vector2(x, y);
            return rect;
        }

        public static RectTransform SetAnchors(this RectTransform rect, Vector2 min, Vector2 max)
        {
            rect.anchorMin = min;
            rect.anchorMax = max;
            return rect;
        }

        public static RectTransform SetPivot(this RectTransform rect, Vector2 pivot)
        {
            rect.pivot = pivot;
            return rect;
        }

        /// <summary>
        /// Reuses an existing LayoutElement or adds one. A negative min leaves that minimum as it
        /// was, so SetLayoutDimensions(120, 30) keeps both minimums. Zero flexible sizes give the
        /// object no share of a layout group's leftover space.
        /// </summary>
        public static LayoutElement SetLayoutDimensions(this GameObject obj, float preferredWidth, float preferredHeight,
                                                        float minWidth = -1f, float minHeight = -1f)
        {
            var le = obj.GetComponent<LayoutElement>();
            if (le == null) le = obj.AddComponent<LayoutElement>();
            le.preferredWidth = preferredWidth;
            le.preferredHeight = preferredHeight;
            if (minWidth >= 0f) le.minWidth = minWidth;
            if (minHeight >= 0f) le.minHeight = minHeight;
            le.flexibleWidth = 0f;
            le.flexibleHeight = 0f;

            // Auto-resize for content-driven buttons
            var auto = obj.GetComponent<WardButtonAutoResizer>();
            // Called last, so any width change the resizer makes is not overwritten by this
            // method.
            if (auto != null) auto.RefreshWidth();
            
            return le;
        }

        public static GameObject CreateValheimSlider(Transform parent, float min, float max, float current, bool wholeNumbers, float width, float height)
        {
            var sliderObj = DefaultControls.CreateSlider(GUIManager.Instance.ValheimControlResources);
            // Passing false keeps the control's local position, scale and size instead of
            // preserving world values, which would distort it under a scaled canvas.
            sliderObj.transform.SetParent(parent, false);
            sliderObj.GetComponent<RectTransform>().sizeDelta = new Vector2(width, height);
            var slider = sliderObj.GetComponent<Slider>();
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = wholeNumbers;
            // The value is assigned after the range and wholeNumbers, so Unity clamps and rounds
            // it against the new settings; for example, min 0, max 10 and current 12.6 give 10.
            slider.value = current;
            return sliderObj;
        }

        public static GameObject CreateValheimDropdown(Transform parent, float width, float height)
        {
            var ddObj = DefaultControls.CreateDropdown(GUIManager.Instance.ValheimControlResources);
            ddObj.transform.SetParent(parent, false);
            ddObj.GetComponent<RectTransform>().sizeDelta = new Vector2(width, height);
            var dd = ddObj.GetComponent<Dropdown>();

            // Consistent themed colors
            var cb = dd.colors;
            cb.normalColor    = WardColorPalette.ButtonDark;
            cb.highlightedColor = WardColorPalette.RowHover;
            cb.pressedColor   = WardColorPalette.RowOdd;
            cb.disabledColor  = new Color(0.12f, 0.1f, 0.08f, 0.85f);
            dd.colors = cb;

            var bg = ddObj.GetComponent<Image>();
            if (bg != null) bg.color = WardColorPalette.ButtonDark;

            // Fix label alignment and padding
            var label = ddObj.transform.Find("Label");
            if (label != null)
            {
                var labelRT = label.GetComponent<RectTransform>();
                if (labelRT != null)
                {
                    // Stretches the caption over the whole control, inset 10 px on the left and 28
                    // px on the right, so a 200-wide dropdown gets a 162-wide label.
                    labelRT.anchorMin = Vector2.zero;
                    labelRT.anchorMax = Vector2.one;
                    labelRT.offsetMin = new Vector2(10, 0);
                    labelRT.offsetMax = new Vector2(-28, 0);
                }
                var txt = label.GetComponent<Text>();
                if (txt != null)
                {
                    txt.font = GUIManager.Instance.AveriaSerifBold;
                    txt.fontSize = 13;
                    txt.color = WardColorPalette.ValheimBeige;
                    txt.alignment = TextAnchor.MiddleLeft;
                    txt.verticalOverflow = VerticalWrapMode.Truncate;
                    txt.horizontalOverflow = HorizontalWrapMode.Overflow;
                    // Rebinding captionText makes the dropdown write the selected option's text
                    // into this restyled Text.
                    dd.captionText = txt;
                }
            }

            // Gold arrow indicator
            var arrow = ddObj.transform.Find("Arrow");
            if (arrow != null)
            {
                var arrowImg = arrow.GetComponent<Image>();
                if (arrowImg != null) arrowImg.color = WardColorPalette.GoldAmber;
            }

            // Fix Template — Valheim panel colors + proper item height
            var template = ddObj.transform.Find("Template");
            if (template != null)
            {
                var tRT = template.GetComponent<RectTransform>();
                // The template's width is kept and only its height changes; with 26-px items, 160
                // / 26 is just over six rows, ignoring padding.
                if (tRT != null) tRT.sizeDelta = new Vector2(tRT.sizeDelta.x, 160f); // ~6 visible rows

                var templateImg = template.GetComponent<Image>();
                if (templateImg != null) templateImg.color = WardColorPalette.WoodpanelDark;

                var viewport = template.Find("Viewport");
                if (viewport != null)
                {
                    var vImg = viewport.GetComponent<Image>();
                    if (vImg != null) vImg.color = WardColorPalette.WoodpanelDark;
                }

                // A slash path searches nested children, so Item is found under Viewport and
                // Content in one call.
                var item = template.Find("Viewport/Content/Item");
                if (item != null)
                {
                    var itemRT = item.GetComponent<RectTransform>();
                    if (itemRT != null) itemRT.sizeDelta = new Vector2(itemRT.sizeDelta.x, 26f); // real clickable target

                    // Toggle item Graphic (the colored rect) — restore proper colors
                    var toggle = item.GetComponent<Toggle>();
                    if (toggle != null)
                    {
                        var cbTgl = toggle.colors;
                        cbTgl.normalColor    = new Color(0.12f, 0.1f, 0.08f, 0.85f);
                        cbTgl.highlightedColor = new Color(0.22f, 0.18f, 0.12f, 0.9f);
                        cbTgl.pressedColor   = new Color(0.55f, 0.42f, 0.14f, 1f);
                        // selectedColor applies while the item holds selection focus in the event
                        // system, which is separate from the on state shown by the checkmark.
                        cbTgl.selectedColor  = new Color(0.45f, 0.34f, 0.12f, 0.95f);
                        toggle.colors = cbTgl;
                    }

                    var itemBG = item.Find("Item Background");
                    if (itemBG != null)
                    {
                        var bgImg = itemBG.GetComponent<Image>();
                        // Set plain white so ColorBlock states multiply cleanly
                        if (bgImg != null) bgImg.color = Color.white;
                    }

                    var itemCheck = item.Find("Item Checkmark");
                    if (itemCheck != null)
                    {
                        var checkImg = itemCheck.GetComponent<Image>();
                        if (checkImg != null) checkImg.color = WardColorPalette.GoldAmber;
                    }

                    var itemLabel = item.Find("Item Label");
                    if (itemLabel != null)
                    {
                        var lblRT = itemLabel.GetComponent<RectTransform>();
                        if (lblRT != null)
                        {
                            lblRT.anchorMin = Vector2.zero;
                            lblRT.anchorMax = Vector2.one;
                            // The offsets are relative to the stretched anchors, so the label
                            // keeps these margins however wide the list is.
                            lblRT.offsetMin = new Vector2(25, 0);  // leave room for checkmark
                            lblRT.offsetMax = new Vector2(-10, 0);
                        }
                        var txt = itemLabel.GetComponent<Text>();
                        if (txt != null)
                        {
                            txt.font = GUIManager.Instance.AveriaSerifBold;
                            txt.fontSize = 13;
                            txt.color = WardColorPalette.ValheimBeige;
                            txt.alignment = TextAnchor.MiddleLeft;
                            txt.verticalOverflow = VerticalWrapMode.Truncate;
                            txt.horizontalOverflow = HorizontalWrapMode.Overflow;
                            // The dropdown clones this template item for each option and writes
                            // the option text into each clone's copy of itemText, so every row
                            // inherits this styling.
                            dd.itemText = txt;
                        }
                    }
                }

                // Scrollbar (if dropdown list has many items)
                var scrollbar = template.Find("Scrollbar");
                if (scrollbar != null)
                {
                    var scrollBg = scrollbar.GetComponent<Image>();
                    // Background of the scrollbar track, which only shows once the options exceed
                    // the template height.
                    if (scrollBg != null) scrollBg.color = new Color(0.04f, 0.03f, 0.02f, 0.95f);

                    // The handle sits under Sliding Area in the default hierarchy; if either
                    // object is missing, the handle keeps its default color.
                    var handle = scrollbar.Find("Sliding Area/Handle");
                    if (handle != null)
                    {
                        var handleImg = handle.GetComponent<Image>();
                        if (handleImg != null) handleImg.color = WardColorPalette.GoldAmber;
                    }
                }
            }

            // Returns the root object; callers get the Dropdown component from it to add options
            // and listeners.
            return ddObj;
        }
    }
}
