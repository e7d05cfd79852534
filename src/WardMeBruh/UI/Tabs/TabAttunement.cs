/*
 * Builds and drives the attunement tab of the ward window: one status banner plus eight rune
 * cards, each with a status badge, a radius badge, a collapsible feature list, boss and keystone
 * requirement blocks, an attune button and a channel progress bar. Build creates every card once
 * and keeps its widget references in a RuneCardUi. Bind and Refresh then rewrite those widgets
 * from the bound ward's ZDO, the central config registry and the local player. A click on an
 * attune button re-checks permission and requirements and starts a five-second coroutine on the
 * main window; only when it finishes is the rune attuned, sent over the network and marked by
 * lightning and thunder effects. The _channelingRune field is shared by Refresh, CancelChannel,
 * the click handler and the coroutine, so only one rune channels at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using WardMeBruh.Components;
using WardMeBruh.Configuration;
using WardMeBruh.Items;
using WardMeBruh.Models;
using WardMeBruh.Networking;
using WardMeBruh.Services;
using static WardMeBruh.WardMeBruh;

namespace WardMeBruh.UI.Tabs
{
    public class TabAttunement
    {
        /// <summary>
        /// Root of the whole tab; Refresh and the feature toggle pass it to the window's font-size
        /// pass, and both skip that pass while it is null.
        /// </summary>
        private GameObject _root = null!;
        /// <summary>
        /// Ward the tab currently shows, set only by Bind; Refresh and OnAttuneClicked do nothing
        /// while it is null or its network view is not valid.
        /// </summary>
        private PrivateArea _ward = null!;

        /// <summary>
        /// Card root of the banner; it stays hidden after Build and Refresh shows it only for
        /// disabled progression or an extension ward.
        /// </summary>
        private GameObject _bannerCardObj = null!;
        /// <summary>
        /// Setter handed out by CreateBadgeRow for the banner's status badge, called with a text
        /// and a colour.
        /// </summary>
        private Action<string, Color> _setBannerBadge = null!;


        /// <summary>
        /// True only while Refresh runs; OnAttuneClicked returns at once while it is set, so a
        /// click cannot start a channel in the middle of a redraw.
        /// </summary>
        private bool _isRefreshing;
        /// <summary>
        /// Coroutine handle hosted on the main window; CancelChannel needs it to stop the channel,
        /// and the coroutine sets it back to null when it ends.
        /// </summary>
        private Coroutine? _channelCoroutine;
        /// <summary>
        /// Rune being channelled, or null when idle. A value disables every other card's attune
        /// button and keeps this card's channel bar visible through refreshes.
        /// </summary>
        private global::WardMeBruh.Models.WardRune? _channelingRune;

        public bool IsChanneling => _channelingRune != null;

        public GameObject Root => _root;

        public void Build(Transform parent)
        {
            // Stretches the tab root over the whole parent: anchors at 0 and 1 with zero offsets
            // make it fill the parent rect.
            _root = new GameObject("Tab_Attunement", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            var rootRt = _root.GetComponent<RectTransform>();
            rootRt.anchorMin = Vector2.zero;
            rootRt.anchorMax = Vector2.one;
            rootRt.offsetMin = Vector2.zero;
            rootRt.offsetMax = Vector2.zero;

            // Every card below is parented to the scroll content, so all eight cards scroll as one
            // list.
            WardUIFactory.CreateScrollArea(_root.transform, out Transform scrollContent);



            // Banner card
            var bannerContainer = WardUIFactory.CreateCard(scrollContent, "$wmb_attunement_card_title");
            // The container CreateCard returns sits two levels below the card's root object, so
            // the root is reached through parent.parent and hidden here until Refresh decides
            // whether to show it.
            _bannerCardObj = bannerContainer.parent.parent.gameObject; // Card Root

            WardUIFactory.CreateBadgeRow(bannerContainer, "$wmb_status_label", "...", WardColorPalette.GoldAmber, out _setBannerBadge);
            _bannerCardObj.SetActive(false);


            // Builds cards for the rune values 0 through 7 in order; _runeCards therefore holds
            // them in the same order, and Refresh and the coroutine find them by their Rune field.
            for (int i = 0; i <= 7; i++)
            {
                var rune = (WardRune)i;
                BuildRuneCard(scrollContent, rune);
            }
        }

        private void BuildRuneCard(Transform container, WardRune rune)
        {
            // Each card is titled with a Roman numeral taken from the rune's integer value and the
            // rune's localized name, and gets its own RuneCardUi that later updates read instead
            // of searching the hierarchy.
            string runeNameKey = WardProgressionService.GetRuneNameLocalizationKey(rune);
            string[] romanNumerals = { "I", "II", "III", "IV", "V", "VI", "VII", "VIII" };
            // The clamp keeps the index inside the eight numerals: a rune value of 9 gives index 7
            // and "VIII", and a negative value gives "I".
            int idx = Mathf.Clamp((int)rune, 0, 7);
            string cardTitle = $"Rank {romanNumerals[idx]}: {runeNameKey.Localize()}";

            // CreateCard returns the inner container that all of this card's rows are added to;
            // the card root two levels up is stored for the card.
            var innerContainer = WardUIFactory.CreateCard(container, cardTitle);
            var cardRoot = innerContainer.parent.parent.gameObject;

            var ui = new RuneCardUi
            {
                Rune = rune,
                CardRoot = cardRoot
            };

            // Status badge
            WardUIFactory.CreateBadgeRow(innerContainer, "$wmb_attunement_status", "...", WardColorPalette.TextMuted, out ui.SetStatusBadge);

            // Radius badge
            WardUIFactory.CreateBadgeRow(innerContainer, "$wmb_attunement_max_radius", "...", WardColorPalette.ValheimBeige, out ui.SetRadiusBadge);


            // Features drop-down header row
            WardUIFactory.CreateSettingRow(innerContainer, "$wmb_attunement_role_features", out Transform featuresHeaderRow, rowHeight: 34f);


            // Toggle button that opens or closes this card's feature list; its label starts as
            // "..." and is set by RebuildFeaturesList once the feature count is known.
            var toggleGo = GUIManager.Instance.CreateButton(
                "...",
                featuresHeaderRow,
                Vector2.zero,
                Vector2.zero,
                Vector2.zero,
                120f,
                26f
            );
            // The 120 by 26 size is set both on the RectTransform and through SetLayoutDimensions,
            // so the button keeps that size inside the header row's layout.
            var toggleRt = toggleGo.GetComponent<RectTransform>();
            toggleRt.sizeDelta = new Vector2(120f, 26f);
            toggleGo.SetLayoutDimensions(120f, 26f);

            ui.ToggleButtonText = WardUIFactory.SetupButtonText(toggleGo, "...", 13f, WardColorPalette.ValheimBeige,
                TextAlignmentOptions.Center, bold: true);

            // Features List Panel
            var featuresPanel = new GameObject("FeaturesPanel", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter), typeof(LayoutElement));
            // Feature list panel: the vertical layout group sizes each item to full width at its
            // preferred height, and the ContentSizeFitter makes the panel as tall as its items, so
            // its height follows the number of features.
            featuresPanel.transform.SetParent(innerContainer, false);
            var panelLayout = featuresPanel.GetComponent<LayoutElement>();
            panelLayout.flexibleWidth = 1f;
            var panelImg = featuresPanel.GetComponent<Image>();
            panelImg.color = new Color(0.04f, 0.03f, 0.02f, 0.75f);
            var vlg = featuresPanel.GetComponent<VerticalLayoutGroup>();
            vlg.padding = new RectOffset(16, 16, 6, 8);
            vlg.spacing = 3f;
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            var csf = featuresPanel.GetComponent<ContentSizeFitter>();
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // The list starts collapsed; IsFeaturesExpanded mirrors that so the first label shows
            // the count rather than the hide text.
            featuresPanel.SetActive(false);
            ui.FeaturesPanelObj = featuresPanel;
            ui.IsFeaturesExpanded = false;

            // The listener captures this card's ui object, so each toggle button opens and closes
            // only its own card's panel.
            toggleGo.GetComponent<Button>().onClick.AddListener(() =>
            {
                // Flips the expanded flag and shows or hides the panel to match, then sets the
                // label: the hide text when open, otherwise the view text with the feature count
                // filled into its format slot.
                ui.IsFeaturesExpanded = !ui.IsFeaturesExpanded;
                ui.FeaturesPanelObj.SetActive(ui.IsFeaturesExpanded);
                if (ui.ToggleButtonText != null)
                {
                    ui.ToggleButtonText.text = ui.IsFeaturesExpanded
                        ? "$wmb_attunement_hide_features".Localize()
                        : string.Format("$wmb_attunement_view_features".Localize(), ui.FeatureCount);
                }
                // Reapplies the window's current font size mode to the whole tab after the panel
                // changes, the same pass Refresh runs at its end.
                if (WardMainWindow.Instance != null && _root != null)
                {
                    WardMainWindow.ApplyFontSizeToHierarchy(_root, WardMainWindow.Instance.CurrentFontSizeMode);
                }
            });

            // Fills the list once at build time; Refresh rebuilds it again on every update for
            // cards with a rune configuration.
            RebuildFeaturesList(ui);

            // Requirements row (boss and keystone blocks side by side)
            var reqsRow = new GameObject("RequirementsRow", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            // Requirement row of fixed 44 height; the layout group does not size its children, so
            // the boss and keystone blocks keep the sizes their own fitters give them and sit
            // centered 32 apart.
            reqsRow.transform.SetParent(innerContainer, false);
            var rowLayout = reqsRow.GetComponent<LayoutElement>();
            rowLayout.minHeight = 44f;
            rowLayout.preferredHeight = 44f;
            rowLayout.flexibleWidth = 1f;
            var hlg = reqsRow.GetComponent<HorizontalLayoutGroup>();
            hlg.spacing = 32f;
            hlg.childControlWidth = false;
            hlg.childControlHeight = false;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;
            hlg.childAlignment = TextAnchor.MiddleCenter;

            // Boss Block
            var bossBlock = new GameObject("BossReqBlock", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter), typeof(LayoutElement));
            // Boss block: an icon and a text laid out left to right, sized by its
            // ContentSizeFitter to their preferred size.
            bossBlock.transform.SetParent(reqsRow.transform, false);
            var bossSizer = bossBlock.GetComponent<ContentSizeFitter>();
            bossSizer.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            bossSizer.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var bossLayout = bossBlock.GetComponent<LayoutElement>();
            bossLayout.minHeight = 40f;
            bossLayout.preferredHeight = 40f;
            var bossHlg = bossBlock.GetComponent<HorizontalLayoutGroup>();
            bossHlg.spacing = 10f;
            bossHlg.childControlWidth = false;
            bossHlg.childControlHeight = false;
            bossHlg.childForceExpandWidth = false;
            bossHlg.childForceExpandHeight = false;
            bossHlg.childAlignment = TextAnchor.MiddleLeft;

            var bossIconGo = new GameObject("BossIcon", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            // The icon is held at 40 by 40 by both its rect size and its layout element, with no
            // flexible growth, and keeps its sprite's aspect ratio.
            bossIconGo.transform.SetParent(bossBlock.transform, false);
            var bossIconRt = bossIconGo.GetComponent<RectTransform>();
            bossIconRt.sizeDelta = new Vector2(40f, 40f);
            var bossIconLe = bossIconGo.GetComponent<LayoutElement>();
            bossIconLe.minWidth = 40f;
            bossIconLe.preferredWidth = 40f;
            bossIconLe.minHeight = 40f;
            bossIconLe.preferredHeight = 40f;
            bossIconLe.flexibleWidth = 0f;
            bossIconLe.flexibleHeight = 0f;
            var bossIcon = bossIconGo.GetComponent<Image>();
            bossIcon.preserveAspect = true;

            var bossTextGo = new GameObject("BossText", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(ContentSizeFitter), typeof(LayoutElement), typeof(WardTextElement));
            // Boss text neither wraps nor clips, so a long boss name widens the block instead of
            // breaking onto a second line.
            bossTextGo.transform.SetParent(bossBlock.transform, false);
            var bossCsf = bossTextGo.GetComponent<ContentSizeFitter>();
            bossCsf.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            bossCsf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var bossLe = bossTextGo.GetComponent<LayoutElement>();
            bossLe.minHeight = 40f;
            bossLe.preferredHeight = 40f;
            var bossTxt = bossTextGo.GetComponent<TextMeshProUGUI>();
            bossTxt.font = UIFonts.GetPrimaryFont();
            bossTxt.fontSize = 13f;
            bossTxt.alignment = TextAlignmentOptions.Left;
            bossTxt.overflowMode = TextOverflowModes.Overflow;
            bossTxt.textWrappingMode = TextWrappingModes.NoWrap;
            // The WardTextElement records 13 as the base size, matching the fontSize set above.
            bossTextGo.GetComponent<WardTextElement>().baseFontSize = 13;

            // Refresh toggles the block, swaps the icon sprite and rewrites the text through these
            // references.
            ui.BossRowObj = bossBlock;
            ui.BossIcon = bossIcon;
            ui.BossText = bossTxt;

            // Keystone Block
            var ksBlock = new GameObject("KeystoneReqBlock", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter), typeof(LayoutElement));
            // Keystone block built the same way as the boss block: a fixed 40 by 40 icon and a
            // non-wrapping 13pt text sized to fit.
            ksBlock.transform.SetParent(reqsRow.transform, false);
            var ksSizer = ksBlock.GetComponent<ContentSizeFitter>();
            ksSizer.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            ksSizer.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var ksLayout = ksBlock.GetComponent<LayoutElement>();
            ksLayout.minHeight = 40f;
            ksLayout.preferredHeight = 40f;
            var ksHlg = ksBlock.GetComponent<HorizontalLayoutGroup>();
            ksHlg.spacing = 10f;
            ksHlg.childControlWidth = false;
            ksHlg.childControlHeight = false;
            ksHlg.childForceExpandWidth = false;
            ksHlg.childForceExpandHeight = false;
            ksHlg.childAlignment = TextAnchor.MiddleLeft;

            var ksIconGo = new GameObject("KeystoneIcon", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            ksIconGo.transform.SetParent(ksBlock.transform, false);
            var ksIconRt = ksIconGo.GetComponent<RectTransform>();
            ksIconRt.sizeDelta = new Vector2(40f, 40f);
            var ksIconLe = ksIconGo.GetComponent<LayoutElement>();
            ksIconLe.minWidth = 40f;
            ksIconLe.preferredWidth = 40f;
            ksIconLe.minHeight = 40f;
            ksIconLe.preferredHeight = 40f;
            ksIconLe.flexibleWidth = 0f;
            ksIconLe.flexibleHeight = 0f;
            var ksIcon = ksIconGo.GetComponent<Image>();
            ksIcon.preserveAspect = true;

            var ksTextGo = new GameObject("KeystoneText", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(ContentSizeFitter), typeof(LayoutElement), typeof(WardTextElement));
            ksTextGo.transform.SetParent(ksBlock.transform, false);
            var ksCsf = ksTextGo.GetComponent<ContentSizeFitter>();
            ksCsf.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            ksCsf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var ksLe = ksTextGo.GetComponent<LayoutElement>();
            ksLe.minHeight = 40f;
            ksLe.preferredHeight = 40f;
            var ksTxt = ksTextGo.GetComponent<TextMeshProUGUI>();
            ksTxt.font = UIFonts.GetPrimaryFont();
            ksTxt.fontSize = 13f;
            ksTxt.alignment = TextAlignmentOptions.Left;
            ksTxt.overflowMode = TextOverflowModes.Overflow;
            ksTxt.textWrappingMode = TextWrappingModes.NoWrap;
            ksTextGo.GetComponent<WardTextElement>().baseFontSize = 13;

            // The whole requirement row is stored as well, so Refresh can hide both blocks at once
            // for an attuned rune or when no unlock mode needs them.
            ui.ReqsRowObj = reqsRow;
            ui.KeystoneRowObj = ksBlock;
            ui.KeystoneIcon = ksIcon;
            ui.KeystoneText = ksTxt;

            // Attune button
            var btnGo = GUIManager.Instance.CreateButton(
                "$wmb_btn_attune_keystone".Localize(),
                innerContainer,
                Vector2.zero,
                Vector2.zero,
                Vector2.zero,
                200f,
                32f
            );
            // The attune button object, its Button and its label are stored separately: Refresh
            // hides the object, disables the Button and recolours or rewords the label
            // independently.
            ui.AttuneButtonObj = btnGo;
            ui.AttuneButton = btnGo.GetComponent<Button>();
            ui.AttuneButtonText = WardUIFactory.SetupButtonText(btnGo, "$wmb_btn_attune_keystone".Localize(), 13f, WardColorPalette.ValheimGreen, TextAlignmentOptions.Center, bold: true);
            // The added layout element holds the button at 32 high with no flexible width, so the
            // card layout does not stretch it across the card.
            var btnLayout = btnGo.AddComponent<LayoutElement>();
            btnLayout.minHeight = 32f;
            btnLayout.preferredHeight = 32f;
            btnLayout.flexibleWidth = 0f;

            // Each listener captures its own card's rune, so a click always names the rune of the
            // card it sits on.
            ui.AttuneButton.onClick.AddListener(() => OnAttuneClicked(rune));

            // Channel Bar
            var barGo = new GameObject("ChannelBar", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            // Channel bar spanning the card width at a fixed 32 height, with a dark background
            // behind the fill.
            barGo.transform.SetParent(innerContainer, false);
            var barLayout = barGo.GetComponent<LayoutElement>();
            barLayout.minHeight = 32f;
            barLayout.preferredHeight = 32f;
            barLayout.flexibleWidth = 1f;
            var barBg = barGo.GetComponent<Image>();
            barBg.color = new Color(0.06f, 0.05f, 0.04f, 0.95f);

            var fillGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fillGo.transform.SetParent(barGo.transform, false);
            var fillRt = fillGo.GetComponent<RectTransform>();
            // The fill is anchored to the left edge with its right anchor also at x 0, so it
            // starts with zero width; the channel coroutine moves anchorMax.x to the progress
            // fraction, and 0.4 fills 40 percent of the bar.
            fillRt.anchorMin = new Vector2(0f, 0f);
            fillRt.anchorMax = new Vector2(0f, 1f);
            fillRt.pivot = new Vector2(0f, 0.5f);
            fillRt.offsetMin = Vector2.zero;
            fillRt.offsetMax = Vector2.zero;
            var fillImg = fillGo.GetComponent<Image>();
            fillImg.color = WardColorPalette.GoldAmber;

            var barTextGo = new GameObject("ChannelText", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(WardTextElement));
            barTextGo.transform.SetParent(barGo.transform, false);
            // The countdown text is stretched over the whole bar and centered above the fill.
            var barTextRt = barTextGo.GetComponent<RectTransform>();
            barTextRt.anchorMin = Vector2.zero;
            barTextRt.anchorMax = Vector2.one;
            barTextRt.offsetMin = Vector2.zero;
            barTextRt.offsetMax = Vector2.zero;
            var barTextTxt = barTextGo.GetComponent<TextMeshProUGUI>();
            barTextTxt.font = UIFonts.GetPrimaryFont();
            barTextTxt.fontSize = 12f;
            barTextTxt.alignment = TextAlignmentOptions.Center;
            barTextTxt.color = WardColorPalette.ValheimBeige;
            barTextGo.GetComponent<WardTextElement>().baseFontSize = 12;

            // The bar stays hidden until a channel starts on this card.
            barGo.SetActive(false);
            ui.ChannelBarObj = barGo;
            ui.ChannelBarFill = fillImg;
            ui.ChannelBarFillRt = fillRt;
            ui.ChannelBarText = barTextTxt;

            // Registers the finished card so Refresh and the channel coroutine can reach its
            // widgets.
            _runeCards.Add(ui);
        }

        /// <summary>
        /// Fixed colour per rune, used to tint the channel fill and the keystone icon when the
        /// keystone is held; any value not listed gives white. All colours are fully opaque.
        /// </summary>
        public static Color GetRuneColor(WardRune rune)
        {
            const float alpha = 1.0f;
            return rune switch
            {
                WardRune.Fehu      => new Color(1.0f, 0.15f, 0.15f, alpha), // Red - Bright & Vibrant
                WardRune.Uruz      => new Color(1.0f, 0.52f, 0.05f, alpha), // Orange - Super Bright Tangerine
                WardRune.Thurisaz  => new Color(1.0f, 0.85f, 0.10f, alpha), // Golden Yellow
                WardRune.Isa       => new Color(0.20f, 0.95f, 0.25f, alpha), // Emerald Green - Neon
                WardRune.Sowilo    => new Color(0.10f, 0.85f, 1.0f, alpha), // Cyan / Bright Sky Blue - Neon
                WardRune.Laguz     => new Color(0.25f, 0.48f, 1.0f, alpha), // Ocean Blue - Vivid Royal Blue
                WardRune.Dagaz     => new Color(0.68f, 0.25f, 1.0f, alpha), // Indigo - Neon Violet Purple
                WardRune.Hagalaz   => new Color(1.0f, 0.22f, 0.75f, alpha), // Electric Pink - True Vibrant Fuchsia
                _                  => Color.white
            };
        }

        /// <summary>
        /// Returns a deduplicated (case-insensitive) list of display names for each distinct
        /// feature (and raw external feature ID) unlocked at a given Rune tier, resolved
        /// directly from the already-parsed feature sets in the central config registry.
        /// </summary>
        private static List<string> GetRuneFeatureNames(WardRune rune)
        {
            // Parsed features come first and external feature IDs second, so when an ID matches a
            // feature's display name, ignoring case, only the display name remains. A rune with no
            // configuration returns an empty list.
            var names = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (ConfigRegistry.RuneConfigurations.TryGetValue(rune, out var def))
            {
                foreach (var feature in def.ParsedFeatures)
                {
                    // Empty display names are skipped, and seen.Add returns false for a repeat, so
                    // two features with the same localized name appear once.
                    string name = GetFeatureDisplayName(feature);
                    if (!string.IsNullOrEmpty(name) && seen.Add(name))
                        names.Add(name);
                }
                foreach (var externalId in def.ParsedExternalFeatureIds)
                {
                    if (!string.IsNullOrEmpty(externalId) && seen.Add(externalId))
                        names.Add(externalId);
                }
            }
            return names;
        }

        private static void RebuildFeaturesList(RuneCardUi ui)
        {
            // Returns without change when the card or its panel is missing, leaving the old
            // feature count in place.
            if (ui == null || ui.FeaturesPanelObj == null) return;
            var names = GetRuneFeatureNames(ui.Rune);
            // The count is stored before the items are rebuilt; the toggle listener reads it for
            // its view label.
            ui.FeatureCount = names.Count;

            // Destroy existing children
            var panelTransform = ui.FeaturesPanelObj.transform;
            // Every existing item is destroyed before new ones are added, so repeated refreshes do
            // not pile up duplicate lines.
            for (int i = panelTransform.childCount - 1; i >= 0; i--)
            {
                var child = panelTransform.GetChild(i);
                if (child != null && child.gameObject != null)
                    UnityEngine.Object.Destroy(child.gameObject);
            }

            // The amber colour is turned into a hex string once and reused in each item's
            // rich-text bullet.
            string goldHex = ColorUtility.ToHtmlStringRGB(WardColorPalette.GoldAmber);

            // Build new items
            for (int i = 0; i < names.Count; i++)
            {
                // Each feature becomes one non-wrapping 13pt line named by its index, with an
                // amber bullet before the name; for example "Feature_0" holds the first name in
                // the list.
                string nameStr = names[i];
                var itemGo = new GameObject($"Feature_{i}", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement), typeof(WardTextElement));
                itemGo.transform.SetParent(panelTransform, false);

                var itemLe = itemGo.GetComponent<LayoutElement>();
                itemLe.minHeight = 22f;
                itemLe.preferredHeight = 24f;
                itemLe.flexibleWidth = 1f;

                var txt = itemGo.GetComponent<TextMeshProUGUI>();
                txt.font = UIFonts.GetPrimaryFont();
                txt.fontSize = 13f;
                txt.color = WardColorPalette.ValheimBeige;
                txt.alignment = TextAlignmentOptions.Left;
                txt.overflowMode = TextOverflowModes.Overflow;
                txt.textWrappingMode = TextWrappingModes.NoWrap;
                txt.text = $"<color=#{goldHex}>•</color>  {nameStr}";

                itemGo.GetComponent<WardTextElement>().baseFontSize = 13;
            }

            // Keeps the toggle label in step with the new count; with five features and the panel
            // collapsed, the view text is formatted with 5.
            if (ui.ToggleButtonText != null)
            {
                ui.ToggleButtonText.text = ui.IsFeaturesExpanded
                    ? "$wmb_attunement_hide_features".Localize()
                    : string.Format("$wmb_attunement_view_features".Localize(), ui.FeatureCount);
            }
        }

        /// <summary>
        /// Returns a localized display name for each WardFeature flag.
        /// </summary>
        private static string GetFeatureDisplayName(WardFeature feature)
        {
            // Features without an entry here fall through to the enum name from ToString, so an
            // unmapped feature shows its raw identifier rather than nothing.
            return feature switch
            {
                WardFeature.ProtectCrops                  => "$wmb_feature_protect_crops".Localize(),
                WardFeature.PickableHarvestProtection     => "$wmb_perm_core_harvest_name".Localize(),
                WardFeature.ProtectTames                => "$wmb_perm_defenses_tames_name".Localize(),
                WardFeature.PortalAccess                  => "$wmb_perm_access_portals_name".Localize(),
                WardFeature.PushbackForce                 => "$wmb_defenses_pushback".Localize(),
                WardFeature.CreatureShock                 => "$wmb_defenses_shock_creatures".Localize(),
                WardFeature.PlayerShock                   => "$wmb_defenses_shock_players".Localize(),
                WardFeature.GhostBase                     => "$wmb_perm_defenses_camouflage_name".Localize(),
                WardFeature.WaterDrain                    => "$wmb_perm_upkeep_waterdrain_name".Localize(),
                WardFeature.AreaRepair                    => "$wmb_perm_upkeep_repair_name".Localize(),
                WardFeature.FoodFreeze                    => "$wmb_defenses_food_freeze".Localize(),
                WardFeature.AutoCloseDoors                     => "$wmb_perm_upkeep_autodoors_name".Localize(),
                WardFeature.SnowShield                    => "$wmb_feature_snow_shield".Localize(),
                WardFeature.PassiveBubble                 => "$wmb_feature_passive_bubble".Localize(),
                WardFeature.WeatherRoof                   => "$wmb_feature_weather_roof".Localize(),
                WardFeature.AutoFuel                      => "$wmb_perm_upkeep_autofuel_name".Localize(),
                WardFeature.RegenBoost                    => "$wmb_defenses_regen_boost".Localize(),
                WardFeature.WardExtensions                => "$wmb_perm_core_extend_ward_name".Localize(),
                WardFeature.RaidSuppression               => "$wmb_defenses_raid_suppression".Localize(),
                WardFeature.StaminaRegenBoost             => "$wmb_feature_stamina_regen".Localize(),
                WardFeature.SpawnSuppression              => "$wmb_defenses_spawn_suppression".Localize(),
                WardFeature.MaxComfort                    => "$wmb_defenses_max_comfort".Localize(),
                WardFeature.EitrRegenBoost                => "$wmb_feature_eitr_regen".Localize(),
                WardFeature.AshShield                     => "$wmb_feature_ash_shield".Localize(),
                WardFeature.LavaShield                    => "$wmb_feature_lava_shield".Localize(),
                WardFeature.DeathSkillShield              => "$wmb_defenses_death_skill".Localize(),
                WardFeature.ArcticHearth                  => "$wmb_feature_deep_north_shield".Localize(),
                WardFeature.PackIceShield                 => "$wmb_feature_pack_ice_shield".Localize(),
                WardFeature.VehicleLocking                => "$wmb_feature_vehicle_locking".Localize(),
                WardFeature.FastTravel                    => "$wmb_feature_fast_travel".Localize(),
                WardFeature.ProtectTerrain               => "$wmb_feature_protect_terrain".Localize(),
                _                                         => feature.ToString()
            };
        }


        /// <summary>
        /// Cancels any running channel when a different ward is bound, so a channel started on one
        /// ward does not finish while another is shown. CancelChannel may refresh against the old
        /// ward before the new ward is stored and refreshed again.
        /// </summary>
        public void Bind(PrivateArea ward)
        {
            if (_ward != ward)
            {
                CancelChannel();
            }
            _ward = ward;
            Refresh();
        }

        public void Refresh()
        {
            // With no ward or no valid network view the tab is left exactly as it was.
            if (_ward == null || _ward.m_nview == null || !_ward.m_nview.IsValid())
                return;

            // The try and finally make sure the refresh flag is cleared even if an update throws,
            // so attune clicks are not blocked for good.
            _isRefreshing = true;
            try
            {
                var zdo = _ward.m_nview.GetZDO();
                // With no local player the ID is 0, which is then passed to the role and admin
                // checks below.
                long localPlayerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

                // A ZDO without the ward type key counts as a main ward.
                WardType type = (WardType)zdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main);
                // Requirement, attunement and banner name checks read the effective ZDO from the
                // query service, while the ward type and the attune permission below are read from
                // the bound ward's own ZDO.
                var effectiveZdo = WardQueryService.GetEffectiveWardZdo(zdo);
                bool isExtension = type == WardType.Extension;

                // ----- Update Ward Banner -----
                if (_bannerCardObj != null)
                {
                    // Disabled progression wins over every other case: even an extension ward then
                    // shows the disabled message rather than its parent's name.
                    if (!ConfigRegistry.EnableProgressionSystem.Value)
                    {
                        _bannerCardObj.SetActive(true);
                        _setBannerBadge?.Invoke("$wmb_progression_disabled".Localize(), WardColorPalette.TextMuted);
                    }
                    else if (isExtension)
                    {
                        _bannerCardObj.SetActive(true);
                        // The default ward name is the fallback both when there is no effective
                        // ZDO and when that ZDO has no custom name stored.
                        string parentName = "$wmb_default_ward_name".Localize();
                        if (effectiveZdo != null)
                            parentName = effectiveZdo.GetString(WardZdoKeys.CustomName, parentName);
                        string msg = string.Format("$wmb_attunement_managed_by".Localize(), parentName);
                        _setBannerBadge?.Invoke(msg, WardColorPalette.GoldAmber);
                    }
                    else
                    {
                        _bannerCardObj.SetActive(false);
                    }
                }

                // The local player may attune with the role action or as an admin; this only
                // affects whether the buttons are enabled.
                bool canAttune = WardRoleManager.CanPerform(zdo, localPlayerId, "core.attune_ward") || WardPermissions.IsAdmin(localPlayerId);

                for (int i = 0; i < _runeCards.Count; i++)
                {
                    var cardUi = _runeCards[i];
                    var rune = cardUi.Rune;

                    // Cards whose rune has no configuration are skipped and keep whatever they
                    // last showed, which after Build is the "..." placeholders.
                    if (!ConfigRegistry.RuneConfigurations.TryGetValue(rune, out var runeDef)) continue;

                    // Update Max Radius badge
                    float maxRad = runeDef.MaxRadiusConfig.Value;
                    // The radius is shown rounded to whole metres: a configured 32.6 reads "33m".
                    cardUi.SetRadiusBadge?.Invoke($"{maxRad:F0}m", WardColorPalette.ValheimBeige);

                    // Rebuild features list on refresh
                    RebuildFeaturesList(cardUi);

                    bool isAttuned = WardProgressionService.IsRuneAttuned(effectiveZdo, rune);

                    // An attuned rune shows only its status and lists; requirements, button and
                    // channel bar are hidden.
                    if (isAttuned)
                    {
                        cardUi.SetStatusBadge?.Invoke("$wmb_status_attuned".Localize(), WardColorPalette.ValheimGreen);
                        // Hide attune requirements row
                        if (cardUi.ReqsRowObj != null) cardUi.ReqsRowObj.SetActive(false);
                        if (cardUi.AttuneButtonObj != null) cardUi.AttuneButtonObj.SetActive(false);
                        if (cardUi.ChannelBarObj != null) cardUi.ChannelBarObj.SetActive(false);
                    }
                    else
                    {
                        // The requirement check drives the badge text and colour and, together
                        // with permission and channel state, whether the button can be pressed.
                        bool meetsReqs = WardProgressionService.CanAttuneRune(effectiveZdo, rune, Player.m_localPlayer, out string failMsgKey);

                        Color badgeColor = meetsReqs ? WardColorPalette.GoldAmber : WardColorPalette.TextMuted;
                        string statusText = meetsReqs ? "$wmb_status_ready_to_attune".Localize() : "$wmb_status_locked".Localize();
                        cardUi.SetStatusBadge?.Invoke(statusText, badgeColor);

                        // Boss requirements show in boss-key and hybrid modes, keystones in
                        // keystone and hybrid modes; any other mode shows neither and hides the
                        // whole requirement row.
                        var unlockMode = ConfigRegistry.ActiveProgressionMode.Value;
                        bool showBoss = unlockMode == ProgressionMode.WorldBossKeys || unlockMode == ProgressionMode.Hybrid;
                        bool showKeystone = unlockMode == ProgressionMode.RunicKeystones || unlockMode == ProgressionMode.Hybrid;

                        // Hex colours for the rich-text status lines below, computed once per
                        // unattuned card.
                        string colorGreen = ColorUtility.ToHtmlStringRGB(WardColorPalette.ValheimGreen);
                        string colorRed = ColorUtility.ToHtmlStringRGB(WardColorPalette.DangerRed);
                        string colorGold = ColorUtility.ToHtmlStringRGB(WardColorPalette.GoldAmber);

                        bool rankConditionMet = true;
                        string? requiredRankMessage = null;
                        // The rune with Fehu's value has no previous rank; every other rune
                        // requires the rune one value lower to be attuned first.
                        if (rune != WardRune.Fehu)
                        {
                            var prevRune = (WardRune)((int)rune - 1);
                            rankConditionMet = WardProgressionService.IsRuneAttuned(effectiveZdo, prevRune);
                            if (!rankConditionMet)
                            {
                                // Roman numeral and name of the previous rank for the button
                                // message; for a card with rune value 3, the previous value 2
                                // picks "III".
                                string[] romans = { "I", "II", "III", "IV", "V", "VI", "VII", "VIII" };
                                string prevRoman = romans[(int)prevRune];
                                string prevNameKey = WardProgressionService.GetRuneNameLocalizationKey(prevRune);
                                string prevLocName = prevNameKey.Localize();
                                requiredRankMessage = string.Format("$wmb_attunement_requires_rank".Localize(), prevRoman, prevLocName);
                            }
                        }

                        if (cardUi.ReqsRowObj != null)
                        {
                            // The requirement row is visible when at least one of the two blocks
                            // will be shown.
                            cardUi.ReqsRowObj.SetActive(showBoss || showKeystone);

                            if (cardUi.BossRowObj != null)
                            {
                                if (showBoss)
                                {
                                    cardUi.BossRowObj.SetActive(true);
                                    // The boss check uses the boss key from this rune's
                                    // configuration and the local player.
                                    bool bossDefeated = WardProgressionService.IsBossDefeated(runeDef.BossKeyConfig.Value, Player.m_localPlayer);
                                    string bossName = WardProgressionService.GetBossDisplayName(rune);
                                    Sprite? trophySprite = WardProgressionService.GetBossTrophyIcon(rune);

                                    // Without a trophy sprite the icon is turned off rather than
                                    // drawn empty.
                                    if (trophySprite != null)
                                    {
                                        cardUi.BossIcon.sprite = trophySprite;
                                        cardUi.BossIcon.enabled = true;
                                    }
                                    else
                                    {
                                        cardUi.BossIcon.enabled = false;
                                    }

                                    // A defeated boss gets a full white icon and green text;
                                    // otherwise the icon is dimmed to grey at 0.45 alpha and the
                                    // text is red.
                                    if (bossDefeated)
                                    {
                                        cardUi.BossIcon.color = Color.white;
                                        cardUi.BossText.text = $"<color=#{colorGreen}>✓ {bossName} Defeated</color>";
                                    }
                                    else
                                    {
                                        cardUi.BossIcon.color = new Color(0.35f, 0.35f, 0.35f, 0.45f);
                                        cardUi.BossText.text = $"<color=#{colorRed}>✖ Defeat {bossName}</color>";
                                    }
                                }
                                else
                                {
                                    cardUi.BossRowObj.SetActive(false);
                                }
                            }

                            if (cardUi.KeystoneRowObj != null)
                            {
                                if (showKeystone)
                                {
                                    cardUi.KeystoneRowObj.SetActive(true);
                                    // The keystone check is against the local player for this
                                    // rune; the icon, when present, is tinted with the rune colour
                                    // if held and dimmed grey if not.
                                    bool hasKeystone = WardProgressionService.HasKeystoneItem(Player.m_localPlayer, rune);
                                    Sprite? ksIcon = KeystoneItemFactory.GetKeystoneIcon(rune);

                                    if (ksIcon != null)
                                    {
                                        cardUi.KeystoneIcon.sprite = ksIcon;
                                        cardUi.KeystoneIcon.enabled = true;
                                    }
                                    else
                                    {
                                        cardUi.KeystoneIcon.enabled = false;
                                    }

                                    if (hasKeystone)
                                    {
                                        cardUi.KeystoneIcon.color = GetRuneColor(rune);
                                        cardUi.KeystoneText.text = $"<color=#{colorGreen}>✓ {"$wmb_keystone_detected".Localize()}</color>";
                                    }
                                    else
                                    {
                                        cardUi.KeystoneIcon.color = new Color(0.35f, 0.35f, 0.35f, 0.45f);
                                        cardUi.KeystoneText.text = $"<color=#{colorGold}>✖ {"$wmb_keystone_not_detected".Localize()}</color>";
                                    }
                                }
                                else
                                {
                                    cardUi.KeystoneRowObj.SetActive(false);
                                }
                            }
                        }

                        // The card being channelled keeps the bar and hides the button, so a
                        // refresh in the middle of a channel does not bring the button back.
                        if (_channelingRune.HasValue && _channelingRune.Value == rune)
                        {
                            // Locked in channel state
                            if (cardUi.AttuneButtonObj != null) cardUi.AttuneButtonObj.SetActive(false);
                            if (cardUi.ChannelBarObj != null) cardUi.ChannelBarObj.SetActive(true);
                        }
                        else
                        {
                            if (cardUi.ChannelBarObj != null) cardUi.ChannelBarObj.SetActive(false);
                            if (cardUi.AttuneButtonObj != null)
                            {
                                // The button is shown only on a main ward with progression
                                // enabled; extensions never show it.
                                bool showBtn = !isExtension && ConfigRegistry.EnableProgressionSystem.Value;
                                cardUi.AttuneButtonObj.SetActive(showBtn);
                                if (cardUi.AttuneButton != null)
                                {
                                    // Any running channel, even on another card, disables every
                                    // other attune button, so only one rune can channel at a time.
                                    cardUi.AttuneButton.interactable = meetsReqs && canAttune && !_channelingRune.HasValue;
                                }
                                if (cardUi.AttuneButtonText != null)
                                {
                                    // A missing previous rank overrides the normal label: the
                                    // message is upper-cased and shown in red whatever the other
                                    // checks say.
                                    if (!rankConditionMet && requiredRankMessage != null)
                                    {
                                        cardUi.AttuneButtonText.text = requiredRankMessage.ToUpperInvariant();
                                        cardUi.AttuneButtonText.color = WardColorPalette.DangerRed;
                                    }
                                    else
                                    {
                                        cardUi.AttuneButtonText.text = "$wmb_btn_attune_keystone".Localize();
                                        // The label colour follows the same three conditions as
                                        // interactable: green when it can be pressed, muted
                                        // otherwise.
                                        cardUi.AttuneButtonText.color = (meetsReqs && canAttune && !_channelingRune.HasValue) ? WardColorPalette.ValheimGreen : WardColorPalette.TextMuted;
                                    }
                                }
                            }
                        }
                    }
                }

                // Font sizes are reapplied after all texts and visibility have changed, so new
                // items and rewritten labels match the chosen size mode.
                if (WardMainWindow.Instance != null && _root != null)
                {
                    WardMainWindow.ApplyFontSizeToHierarchy(_root, WardMainWindow.Instance.CurrentFontSizeMode);
                }
            }
            finally
            {
                _isRefreshing = false;
            }
        }

        public void CancelChannel()
        {
            // The coroutine can only be stopped through the window that hosts it; without a window
            // instance the handle is left as it is.
            if (_channelCoroutine != null && WardMainWindow.Instance != null)
            {
                WardMainWindow.Instance.StopCoroutine(_channelCoroutine);
                _channelCoroutine = null;
            }
            // Clearing the rune and refreshing puts the card back into its button state; when
            // nothing was channelling, no refresh happens.
            if (_channelingRune.HasValue)
            {
                _channelingRune = null;
                Refresh();
            }
        }

        private void OnAttuneClicked(WardRune rune)
        {
            // Clicks are ignored while a refresh is running or any channel is active.
            if (_isRefreshing || _channelingRune.HasValue) return;

            if (_ward == null || _ward.m_nview == null || !_ward.m_nview.IsValid()) return;

            // The channel works on the effective ZDO, and an invalid or missing one ends the click
            // with no message.
            var effectiveZdo = WardQueryService.GetEffectiveWardZdo(_ward.m_nview.GetZDO());
            if (effectiveZdo == null || !effectiveZdo.IsValid()) return;

            long localPlayerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

            // Permission and requirements are checked again here against the effective ZDO rather
            // than trusting the button's enabled state, and each failure shows a centre-screen
            // message to the local player.
            if (!WardRoleManager.CanPerform(effectiveZdo, localPlayerId, "core.attune_ward") && !WardPermissions.IsAdmin(localPlayerId))
            {
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$wmb_missing_attune_permission".Localize());
                return;
            }

            // The fail key from the requirement check is localized and shown as given.
            if (!WardProgressionService.CanAttuneRune(effectiveZdo, rune, Player.m_localPlayer, out string failMsgKey))
            {
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, failMsgKey.Localize());
                return;
            }

            // The coroutine needs the window to host it; without one the click does nothing. The
            // rune is set before the start so the first frame and the following Refresh both see
            // the channel as active.
            if (WardMainWindow.Instance != null)
            {
                _channelingRune = rune;
                _channelCoroutine = WardMainWindow.Instance.StartCoroutine(AttuneChannelRoutine(effectiveZdo, rune));
                Refresh();
            }
        }

        private IEnumerator AttuneChannelRoutine(ZDO effectiveZdo, WardRune rune)
        {
            // Looks up the card for this rune; if none is found the channel still runs and
            // attunes, just without any bar updates.
            RuneCardUi? card = null;
            for (int i = 0; i < _runeCards.Count; i++)
            {
                if (_runeCards[i].Rune == rune)
                {
                    card = _runeCards[i];
                    break;
                }
            }

            if (card != null)
            {
                // Switches the card to channel view at once, tints the fill with the rune's colour
                // and resets the fill to zero width.
                if (card.AttuneButtonObj != null) card.AttuneButtonObj.SetActive(false);
                if (card.ChannelBarObj != null) card.ChannelBarObj.SetActive(true);
                if (card.ChannelBarFill != null) card.ChannelBarFill.color = GetRuneColor(rune);

                // Reset FillRt width to 0 to start fresh fill animation
                if (card.ChannelBarFillRt != null)
                {
                    card.ChannelBarFillRt.anchorMax = new Vector2(0f, 1f);
                    card.ChannelBarFillRt.offsetMin = Vector2.zero;
                    card.ChannelBarFillRt.offsetMax = Vector2.zero;
                }
            }

            // Spawn spell cast channel effect
            var wardPos = effectiveZdo.GetPosition();
            // The cast sound plays at the effective ward's position when the channel begins.
            SpawnPrefab("sfx_staffthunderblood_cast", wardPos);

            // The channel lasts five seconds of frame time; localized strings are built once
            // before the loop rather than every frame.
            float duration = 5.0f;
            float elapsed = 0f;

            string runeNameKey = WardProgressionService.GetRuneNameLocalizationKey(rune);
            string runeName = runeNameKey.Localize();
            string attuningPrefix = "$wmb_attuning_keystone".Localize();

            while (elapsed < duration)
            {
                // Checked every frame: if the window is gone or closed, or no ward is bound, the
                // channel state is cleared and the routine ends without attuning and without a
                // refresh.
                if (WardMainWindow.Instance == null || !WardMainWindow.Instance.IsOpen || _ward == null)
                {
                    _channelingRune = null;
                    _channelCoroutine = null;
                    yield break;
                }

                // Progress is elapsed over duration clamped to 0..1; after 2 seconds it is 0.4 and
                // 3.0 seconds remain, so the text ends in "3.0s".
                elapsed += Time.deltaTime;
                float progress = Mathf.Clamp01(elapsed / duration);
                float remaining = Mathf.Max(0f, duration - elapsed);

                // Update UI progress fill
                if (card != null && card.ChannelBarFillRt != null)
                {
                    // Moving the right anchor to the progress fraction widens the fill; the zero
                    // offsets keep it exactly on its anchors.
                    card.ChannelBarFillRt.anchorMax = new Vector2(progress, 1f);
                    card.ChannelBarFillRt.offsetMin = Vector2.zero;
                    card.ChannelBarFillRt.offsetMax = Vector2.zero;
                }

                // Update channel timer text
                if (card != null && card.ChannelBarText != null)
                {
                    card.ChannelBarText.text = $"{attuningPrefix} {runeName}... {remaining:F1}s";
                }
                // Yields one frame per step, so the bar and countdown update every frame until the
                // duration is reached.
                yield return null;
            }

            // The channel state is cleared before attuning, so the Refresh on the failure path
            // shows the card's button again. On success the rune is sent over the network with the
            // effective ward's ID, the window closes, and the ceremony and a success message
            // follow.
            _channelingRune = null;
            _channelCoroutine = null;

            // Apply the attunement; without the keystone (or boss key) at the channel's end nothing
            // is attuned or sent.
            if (!WardProgressionService.AttuneRune(effectiveZdo, rune, Player.m_localPlayer))
            {
                // Refresh redraws every card with the channel now cleared.
                Refresh();
                yield break;
            }

            // Trigger network update via router
            WardNetworkRouter.SendAttuneKeystone(effectiveZdo.m_uid, rune);

            // Close add-on window to view the attunement ceremony!
            if (WardMainWindow.Instance != null)
            {
                // The window is closed before the ceremony so its effects are seen in the world.
                WardMainWindow.Instance.Close();
            }

            // Trigger attunement lightning ceremony
            TriggerAttunementCeremony(effectiveZdo, rune);

            if (Player.m_localPlayer != null)
            {
                // The success message fills the rune's localized name into its format.
                string successMsg = string.Format("$wmb_attunement_success".Localize(), runeName);
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, successMsg);
            }
        }


        #region Attunement Ceremony FX

        /// <summary>
        /// Triggers the lightning strike effect and thunder sounds at the Main Ward and all attached Extensions.
        /// </summary>
        public static void TriggerAttunementCeremony(ZDO wardZdo, WardRune rune)
        {
            // Nothing happens for a missing or invalid ward ZDO.
            if (wardZdo == null || !wardZdo.IsValid()) return;

            // Guard against duplicate ceremony when both attunement paths call this
            if (_lastCeremonyWard == wardZdo.m_uid && Time.time - _lastCeremonyTime < 3.0f)
                return;
            // A second call for the same ward within 3 seconds returns early. The starting time of
            // -10 lets the first call through even at Time.time 0, since 0 minus -10 is 10.
            _lastCeremonyWard = wardZdo.m_uid;
            _lastCeremonyTime = Time.time;

            // Play FX & SFX at the Main Ward
            Vector3 wardPos = wardZdo.GetPosition();
            // Lightning spawns 1.5 units above each ward while the thunder sound plays at the ward
            // itself; the main ward's effects come first.
            Vector3 wardEffectPos = wardPos + Vector3.up * 1.5f;
            SpawnPrefab("lightningAOE", wardEffectPos);
            SpawnPrefab("sfx_staffthunderblood_thunder", wardPos);

            // Run visuals locally (stone model update)
            int attunedMask = wardZdo.GetInt(WardZdoKeys.AttunedRunes, 0);

            // ZDO-first: use all known extensions, not just loaded PrivateArea components
            var processedIds = new HashSet<ZDOID>();
            // Every extension the registry knows for this ward gets effects, loaded or not, and
            // its ID is recorded so the loaded-area pass below does not repeat its effects.
            if (WardRegistryManager.Instance != null)
            {
                var knownExts = WardRegistryManager.Instance.GetExtensionsForParent(wardZdo.m_uid);
                for (int i = 0; i < knownExts.Count; i++)
                {
                    var ext = knownExts[i];
                    processedIds.Add(ext.Id);
                    Vector3 extPos = ext.Position;
                    Vector3 extEffectPos = extPos + Vector3.up * 1.5f;
                    SpawnPrefab("lightningAOE", extEffectPos);
                    SpawnPrefab("sfx_staffthunderblood_thunder", extPos);
                }
            }

            // Also update already-loaded PrivateArea components for immediate visual feedback
            if (PrivateArea.m_allAreas != null)
            {
                // Loaded ward components are scanned to update their stone models at once with the
                // attuned mask read above.
                for (int i = 0; i < PrivateArea.m_allAreas.Count; i++)
                {
                    var area = PrivateArea.m_allAreas[i];
                    if (area == null || area.m_nview == null || !area.m_nview.IsValid()) continue;

                    var zdo = area.m_nview.GetZDO();
                    // The main ward is matched by its ZDO object; it only needs its stones
                    // updated, since its effects already ran.
                    if (zdo == wardZdo)
                    {
                        var stonesBehavior = area.GetComponent<WardAttunementStones>();
                        if (stonesBehavior != null)
                        {
                            stonesBehavior.UpdateStones(attunedMask);
                        }
                        continue;
                    }

                    int type = zdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main);
                    var parentId = zdo.GetZDOID(WardZdoKeys.ParentWard);
                    // An extension is a loaded area whose type is Extension and whose stored
                    // parent is this ward's ID.
                    if (type == (int)WardType.Extension && parentId == wardZdo.m_uid)
                    {
                        // Loaded extension not yet known to the registry gets its own effects
                        if (processedIds.Add(zdo.m_uid))
                        {
                            // Effects here only for an extension the registry did not list; the
                            // HashSet add returns false for one already handled.
                            Vector3 extPos = zdo.GetPosition();
                            Vector3 extEffectPos = extPos + Vector3.up * 1.5f;
                            SpawnPrefab("lightningAOE", extEffectPos);
                            SpawnPrefab("sfx_staffthunderblood_thunder", extPos);
                        }

                        // Stones on every loaded extension are updated, whether or not its effects
                        // were spawned in this pass.
                        var stonesBehavior = area.GetComponent<WardAttunementStones>();
                        if (stonesBehavior != null)
                        {
                            stonesBehavior.UpdateStones(attunedMask);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shared by all instances: last ward and time the ceremony ran, used by the 3-second
        /// repeat check.
        /// </summary>
        private static ZDOID _lastCeremonyWard = ZDOID.None;
        private static float _lastCeremonyTime = -10f;

        /// <summary>
        /// Looks the prefab up in the game's network scene first and then through the Jotunn prefab
        /// manager; if neither has it nothing spawns, and any exception is logged as a warning
        /// instead of being thrown.
        /// </summary>
        private static void SpawnPrefab(string prefabName, Vector3 position)
        {
            if (string.IsNullOrEmpty(prefabName)) return;
            try
            {
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
                if (prefab == null && PrefabManager.Instance != null)
                    prefab = PrefabManager.Instance.GetPrefab(prefabName);
                if (prefab != null)
                    UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            }
            catch (Exception ex)
            {
                Log.Warning($"Failed to spawn effect prefab '{prefabName}': {ex.Message}");
            }
        }

        #endregion

        /// <summary>
        /// One entry per card in build order, filled by BuildRuneCard.
        /// </summary>
        private readonly List<RuneCardUi> _runeCards = new List<RuneCardUi>();

        /// <summary>
        /// Widget references and view state for one rune card, filled in BuildRuneCard and read by
        /// Refresh, the feature toggle and the channel coroutine.
        /// </summary>
        private class RuneCardUi
        {
            public WardRune Rune;
            public GameObject CardRoot = null!;

            public Action<string, Color> SetStatusBadge = null!;
            public Action<string, Color> SetRadiusBadge = null!;

            // Features drop-down
            public GameObject FeaturesPanelObj = null!;
            public TextMeshProUGUI ToggleButtonText = null!;
            /// <summary>
            /// Kept across refreshes, so a rebuilt list still shows the hide or view label matching
            /// whether the panel is open.
            /// </summary>
            public bool IsFeaturesExpanded;
            /// <summary>
            /// Number of feature names last built for the card, written by RebuildFeaturesList and
            /// shown in the view label.
            /// </summary>
            public int FeatureCount;

            // Requirements
            public GameObject ReqsRowObj = null!;
            public GameObject BossRowObj = null!;
            public Image BossIcon = null!;
            public TextMeshProUGUI BossText = null!;
            public GameObject KeystoneRowObj = null!;
            public Image KeystoneIcon = null!;
            public TextMeshProUGUI KeystoneText = null!;

            // Button
            public GameObject AttuneButtonObj = null!;
            public Button AttuneButton = null!;
            public TextMeshProUGUI AttuneButtonText = null!;

            // Channel
            public GameObject ChannelBarObj = null!;
            /// <summary>
            /// ChannelBarFill is recoloured per rune while ChannelBarFillRt is the rect whose right
            /// anchor grows with progress.
            /// </summary>
            public Image ChannelBarFill = null!;
            public RectTransform ChannelBarFillRt = null!;
            public TextMeshProUGUI ChannelBarText = null!;
        }
    }
}
