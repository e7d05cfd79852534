/*
 * Builds and runs the defenses tab of a ward panel. It is one scrolling column of cards: the dome
 * radius, a notice for delegated wards, four groups of feature rows (repulsion, camouflage, biome
 * shielding, sanctuary perks) and dome visuals with a collapsible color picker. Build must run
 * once to create every control and keep the setter delegates and row objects that later code
 * needs. Bind then attaches a PrivateArea and calls Refresh, which reads the ward's ZDO and pushes
 * values, ranges, permissions and unlock states into those controls. User edits flow back through
 * SetZdoBool, SetZdoFloat, OnRadiusChanged or SaveColorToZdo, each checking the local player's
 * permission before sending through the ward network router. While Refresh fills the controls, the
 * shared _isRefreshing flag makes every one of those write paths return at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Jotunn.Managers;
using WardMeBruh.Models;
using WardMeBruh.Configuration;
using WardMeBruh.Services;
using WardMeBruh.Components;
using WardMeBruh.UI.Elements;

namespace WardMeBruh.UI.Tabs
{
    public class TabDefenses
    {
        /// <summary>
        /// Full-stretch container for the whole tab. Build creates it and Root exposes it
        /// read-only.
        /// </summary>
        private GameObject _root;
        /// <summary>
        /// Ward currently shown. It is null until Bind, and every read or write path returns early
        /// while it is null or its network view is invalid.
        /// </summary>
        private PrivateArea _ward;

        /// <summary>
        /// Setters that WardUIFactory.CreateSliderRow hands back for the radius row: its value,
        /// whether it can be dragged, and its (min, max, step) range. Refresh calls all three each
        /// time, because the allowed maximum depends on ward type and progression.
        /// </summary>
        private Action<float> _setRadiusSlider;
        private Action<bool> _setRadiusSliderInteractable;
        private Action<float, float, float> _setRadiusSliderRange;
        /// <summary>
        /// Updates the land-coverage badge text and color. Refresh and OnRadiusChanged both feed it
        /// the π·r² area.
        /// </summary>
        private Action<string, Color> _setAreaBadge;

        /// <summary>
        /// Value setters for the three repulsion sliders. Only Refresh calls them, to show the
        /// stored ZDO values.
        /// </summary>
        private Action<float> _setPushbackSlider;
        private Action<float> _setShockCreatureSlider;
        private Action<float> _setShockPlayerSlider;

        /// <summary>
        /// Value setters for the feature toggles, one per ZDO bool key. Refresh calls them to
        /// mirror the stored state.
        /// </summary>
        private Action<bool> _setGhostBase;
        private Action<bool> _setRaidSuppress;
        private Action<bool> _setSpawnSuppress;
        private Action<bool> _setWeatherRoof;
        private Action<bool> _setAshShield;
        private Action<bool> _setLavaShield;
        private Action<bool> _setSnowShield;
        private Action<bool> _setWaterDrain;
        private Action<bool> _setMaxComfort;
        private Action<bool> _setRegenBoost;
        private Action<bool> _setDeathSkill;
        private Action<bool> _setFoodFreeze;

        /// <summary>
        /// Setters for the dome and ring visibility toggles. These rows have no unlock gate and
        /// stay visible for every ward type.
        /// </summary>
        private Action<bool> _setShowDomeToggle;
        private Action<bool> _setShowRingToggle;

        public GameObject Root => _root;

        /// <summary>
        /// Outer card objects that Refresh shows or hides as a whole. The delegated card appears
        /// only for sub-wards and extensions.
        /// </summary>
        private GameObject _delegatedCard;
        private GameObject _visualsCard;

        /// <summary>
        /// The four feature cards that Build adds: repulsion, camouflage, biome and sanctuary.
        /// </summary>
        private readonly List<GameObject> _standardDefenseCards = new List<GameObject>();
        /// <summary>
        /// Each card object below is paired with its row objects. Refresh shows a row when its
        /// feature is unlocked. It shows a card when the ward is not delegated and at least one of
        /// the card's rows is unlocked.
        /// </summary>
        private GameObject _cardRepulsionObj;
        private GameObject _pushbackRowObj;
        private GameObject _shockCreatureRowObj;
        private GameObject _shockPlayerRowObj;
        private GameObject _cardCamouflageObj;
        private GameObject _ghostBaseRowObj;
        private GameObject _raidSuppressRowObj;
        private GameObject _spawnSuppressRowObj;
        private GameObject _cardBiomeObj;
        private GameObject _weatherRoofRowObj;
        private GameObject _ashShieldRowObj;
        private GameObject _lavaShieldRowObj;
        private GameObject _snowShieldRowObj;
        private GameObject _waterDrainRowObj;
        private GameObject _cardSanctuaryObj;
        private GameObject _maxComfortRowObj;
        private GameObject _regenBoostRowObj;
        private GameObject _deathSkillRowObj;
        private GameObject _foodFreezeRowObj;

        /// <summary>
        /// Writes the message naming the parent ward, either "defenses delegated" or "managed by".
        /// </summary>
        private Action<string, Color> _setDelegatedBadge;

        /// <summary>
        /// Dome color widgets. One row holds the swatch, hex label and expand button; a separate
        /// panel holds the wheel, brightness slider, presets and reset button.
        /// </summary>
        private GameObject _domeColorRowObj;
        private GameObject _colorWheelPanelObj;
        private Image _colorSwatchImg;
        private TextMeshProUGUI _colorHexTmp;
        private WardColorWheelPicker _colorPicker;
        private Slider _brightnessSlider;
        private TextMeshProUGUI _brightnessValTmp;
        private TextMeshProUGUI _expandBtnText;
        /// <summary>
        /// Whether the color panel is expanded. Bind never resets it, so if a sub-ward is opened
        /// after the panel was left open, the panel shows open again.
        /// </summary>
        private bool _isColorWheelExpanded = false;
        private Color _currentColor = WardColorPalette.AetherIce;
        /// <summary>
        /// True only while Refresh runs. All four write paths return immediately while it is set.
        /// </summary>
        private bool _isRefreshing = false;

        /// <summary>
        /// Creates every control once under parent, in the order the cards appear from top to
        /// bottom. Each row's callback is wired here, and its setters and row objects are kept in
        /// fields for Refresh. Calling Build again would build a second set of controls and
        /// overwrite the stored references.
        /// </summary>
        public void Build(Transform parent)
        {
            _root = new GameObject("Tab_Defenses", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            RectTransform rootRect = _root.GetComponent<RectTransform>();
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;

            Transform scrollTransform;
            // Every card is placed under the transform the factory returns as scrollTransform.
            WardUIFactory.CreateScrollArea(_root.transform, out scrollTransform);

            // --- Card 1: Domain (full width) ---
            float maxCap = 100f;
            // Slider ceiling from config, capped at 100 and ignored when the entry is missing or
            // is 10 or less. For example, 60 gives 60, 150 gives 100, and 8 leaves 100. Refresh
            // and OnRadiusChanged repeat this same rule.
            if (ConfigRegistry.MaxWardRadius != null && ConfigRegistry.MaxWardRadius.Value > 10f)
            {
                maxCap = Mathf.Min(100f, ConfigRegistry.MaxWardRadius.Value);
            }

            Transform domainCard = WardUIFactory.CreateCard(scrollTransform, "$wmb_defenses_card_domain");
            
            // The step is 1 m for ceilings up to 50 and 5 m above that, so a cap of 60 snaps in 5
            // m steps. Refresh later replaces the range and step with the values for the bound
            // ward.
            WardUIFactory.CreateSliderRow(domainCard, "$wmb_defenses_radius", 0f, maxCap, 25f, true, "$wmb_meters".Localize() ?? "", 
                OnRadiusChanged, out _setRadiusSlider, out _setRadiusSliderInteractable, out _setRadiusSliderRange, maxCap <= 50f ? 1f : 5f);

            // The starting text is the area of a 30 m radius (π × 900 ≈ 2,827). That is the
            // default Refresh reads when the ZDO has no radius.
            WardUIFactory.CreateBadgeRow(domainCard, "$wmb_defenses_land_coverage", "~2,827 m²", WardColorPalette.ValheimBeige, out _setAreaBadge);

            // --- Card 2: Delegated Territory Limits (shown only for delegated wards) ---
            Transform delegatedCard = WardUIFactory.CreateCard(scrollTransform, "$wmb_tab_defenses");
            // CreateCard returns the card's content transform. Two parents up is the object that
            // gets toggled to show or hide the whole card.
            _delegatedCard = delegatedCard.parent.parent.gameObject;

            WardUIFactory.CreateBadgeRow(delegatedCard, "$wmb_territory_label", "...", WardColorPalette.GoldAmber, out _setDelegatedBadge);
            // Stays hidden until Refresh finds a delegated ward type.
            _delegatedCard.SetActive(false);

            // --- Card 3: Repulsion Matrix (conditional) ---
            Transform repulsionCard = WardUIFactory.CreateCard(scrollTransform, "$wmb_defenses_card_repulsion");
            _cardRepulsionObj = repulsionCard.parent.parent.gameObject;
            _standardDefenseCards.Add(_cardRepulsionObj);
            
            // Each repulsion slider writes through SetZdoFloat under the defenses.combat
            // permission. Pushback runs from 0 to 50 N and snaps in steps of 5.
            WardUIFactory.CreateSliderRow(repulsionCard, "$wmb_defenses_pushback", 0f, 50f, 0f, true, " N", v => SetZdoFloat(WardZdoKeys.PushbackForce, v, "defenses.combat"), out _setPushbackSlider, 5f);
            // The row just created is the card's last child. Keeping it lets Refresh hide that row
            // alone when its feature is locked. This depends on each Create…Row call adding
            // exactly one child to the card.
            _pushbackRowObj = repulsionCard.GetChild(repulsionCard.childCount - 1).gameObject;

            WardUIFactory.CreateSliderRow(repulsionCard, "$wmb_defenses_shock_creatures", 0f, 100f, 0f, true, " dmg", v => SetZdoFloat(WardZdoKeys.ShockCreatureDmg, v, "defenses.combat"), out _setShockCreatureSlider, 5f);
            _shockCreatureRowObj = repulsionCard.GetChild(repulsionCard.childCount - 1).gameObject;

            WardUIFactory.CreateSliderRow(repulsionCard, "$wmb_defenses_shock_players", 0f, 100f, 0f, true, " dmg", v => SetZdoFloat(WardZdoKeys.ShockPlayerDmg, v, "defenses.combat"), out _setShockPlayerSlider, 5f);
            _shockPlayerRowObj = repulsionCard.GetChild(repulsionCard.childCount - 1).gameObject;

            // --- Card 4: Camouflage & Stealth (conditional) ---
            Transform stealthCard = WardUIFactory.CreateCard(scrollTransform, "$wmb_defenses_card_camouflage");
            _cardCamouflageObj = stealthCard.parent.parent.gameObject;
            _standardDefenseCards.Add(_cardCamouflageObj);

            // Each toggle row passes its ZDO key and permission id to SetZdoBool. The starting
            // value given here is replaced by the stored one on the first Refresh.
            WardUIFactory.CreateToggleRow(stealthCard, "$wmb_defenses_ghost_base", false, v => SetZdoBool(WardZdoKeys.GhostBase, v, "defenses.camouflage"), out _setGhostBase);
            _ghostBaseRowObj = stealthCard.GetChild(stealthCard.childCount - 1).gameObject;

            WardUIFactory.CreateToggleRow(stealthCard, "$wmb_defenses_raid_suppression", false, v => SetZdoBool(WardZdoKeys.RaidSuppress, v, "defenses.camouflage"), out _setRaidSuppress);
            _raidSuppressRowObj = stealthCard.GetChild(stealthCard.childCount - 1).gameObject;

            WardUIFactory.CreateToggleRow(stealthCard, "$wmb_defenses_spawn_suppression", false, v => SetZdoBool(WardZdoKeys.SpawnSuppress, v, "defenses.camouflage"), out _setSpawnSuppress);
            _spawnSuppressRowObj = stealthCard.GetChild(stealthCard.childCount - 1).gameObject;

            // --- Card 5: Biome Shielding & Roof (conditional) ---
            Transform biomeCard = WardUIFactory.CreateCard(scrollTransform, "$wmb_upkeep_card_biome");
            _cardBiomeObj = biomeCard.parent.parent.gameObject;
            _standardDefenseCards.Add(_cardBiomeObj);

            WardUIFactory.CreateToggleRow(biomeCard, "$wmb_upkeep_weather_roof", false, v => SetZdoBool(WardZdoKeys.WeatherRoof, v, "defenses.biome"), out _setWeatherRoof);
            _weatherRoofRowObj = biomeCard.GetChild(biomeCard.childCount - 1).gameObject;

            WardUIFactory.CreateToggleRow(biomeCard, "$wmb_upkeep_ash_shield", false, v => SetZdoBool(WardZdoKeys.AshShield, v, "defenses.biome"), out _setAshShield);
            _ashShieldRowObj = biomeCard.GetChild(biomeCard.childCount - 1).gameObject;

            WardUIFactory.CreateToggleRow(biomeCard, "$wmb_upkeep_lava_shield", false, v => SetZdoBool(WardZdoKeys.LavaShield, v, "defenses.biome"), out _setLavaShield);
            _lavaShieldRowObj = biomeCard.GetChild(biomeCard.childCount - 1).gameObject;

            WardUIFactory.CreateToggleRow(biomeCard, "$wmb_upkeep_snow_shield", false, v => SetZdoBool(WardZdoKeys.SnowShield, v, "defenses.biome"), out _setSnowShield);
            _snowShieldRowObj = biomeCard.GetChild(biomeCard.childCount - 1).gameObject;

            // Water drain is checked against the upkeep.waterdrain permission, unlike the other
            // rows in this card, which use defenses.biome.
            WardUIFactory.CreateToggleRow(biomeCard, "$wmb_upkeep_water_drain", false, v => SetZdoBool(WardZdoKeys.WaterDrain, v, "upkeep.waterdrain"), out _setWaterDrain);
            _waterDrainRowObj = biomeCard.GetChild(biomeCard.childCount - 1).gameObject;

            // --- Card 6: Sanctuary Regeneration & Perks (conditional) ---
            Transform sanctuaryCard = WardUIFactory.CreateCard(scrollTransform, "$wmb_defenses_card_sanctuary");
            _cardSanctuaryObj = sanctuaryCard.parent.parent.gameObject;
            _standardDefenseCards.Add(_cardSanctuaryObj);

            WardUIFactory.CreateToggleRow(sanctuaryCard, "$wmb_defenses_max_comfort", false, v => SetZdoBool(WardZdoKeys.MaxComfort, v, "upkeep.perks"), out _setMaxComfort);
            _maxComfortRowObj = sanctuaryCard.GetChild(sanctuaryCard.childCount - 1).gameObject;

            // These last three perks start switched on. That matches the true default Refresh uses
            // when the ZDO lacks their keys.
            WardUIFactory.CreateToggleRow(sanctuaryCard, "$wmb_defenses_regen_boost", true, v => SetZdoBool(WardZdoKeys.RegenBoost, v, "upkeep.perks"), out _setRegenBoost);
            _regenBoostRowObj = sanctuaryCard.GetChild(sanctuaryCard.childCount - 1).gameObject;

            WardUIFactory.CreateToggleRow(sanctuaryCard, "$wmb_defenses_death_skill", true, v => SetZdoBool(WardZdoKeys.DeathSkillShield, v, "upkeep.perks"), out _setDeathSkill);
            _deathSkillRowObj = sanctuaryCard.GetChild(sanctuaryCard.childCount - 1).gameObject;

            WardUIFactory.CreateToggleRow(sanctuaryCard, "$wmb_defenses_food_freeze", true, v => SetZdoBool(WardZdoKeys.FoodFreeze, v, "upkeep.perks"), out _setFoodFreeze);
            _foodFreezeRowObj = sanctuaryCard.GetChild(sanctuaryCard.childCount - 1).gameObject;

            // --- Card 7: Dome Visual Toggles ---
            Transform visualsCard = WardUIFactory.CreateCard(scrollTransform, "$wmb_defenses_card_visuals");
            _visualsCard = visualsCard.parent.parent.gameObject;

            // The visibility toggles also go through SetZdoBool. GetFeatureForKey has no mapping
            // for these keys, so only the permission check applies to them.
            WardUIFactory.CreateToggleRow(visualsCard, "$wmb_defenses_show_dome", true, v => SetZdoBool(WardZdoKeys.ShowShieldDome, v, "defenses.combat"), out _setShowDomeToggle);
            WardUIFactory.CreateToggleRow(visualsCard, "$wmb_defenses_show_ring", true, v => SetZdoBool(WardZdoKeys.ShowPerimeterRing, v, "defenses.combat"), out _setShowRingToggle);

            // Dome Color Row with Expand button
            _domeColorRowObj = WardUIFactory.CreateSettingRow(visualsCard, "$wmb_defenses_dome_color".Localize(), out Transform colorCtrlParent, 34f);

            // The swatch is drawn as a bordered frame: an outer image in the CardBorder color,
            // with the color image inset 2 px on each side.
            GameObject borderObj = new GameObject("SwatchBorder", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            borderObj.transform.SetParent(colorCtrlParent, false);
            borderObj.GetComponent<RectTransform>().sizeDelta = new Vector2(32f, 24f);
            borderObj.SetLayoutDimensions(32f, 24f);
            borderObj.GetComponent<Image>().color = WardColorPalette.CardBorder;

            GameObject swatchObj = new GameObject("Swatch", typeof(RectTransform), typeof(Image));
            swatchObj.transform.SetParent(borderObj.transform, false);
            RectTransform swatchRt = swatchObj.GetComponent<RectTransform>();
            swatchRt.anchorMin = Vector2.zero;
            swatchRt.anchorMax = Vector2.one;
            swatchRt.offsetMin = new Vector2(2f, 2f);
            swatchRt.offsetMax = new Vector2(-2f, -2f);
            _colorSwatchImg = swatchObj.GetComponent<Image>();
            _colorSwatchImg.color = WardColorPalette.AetherIce;

            GameObject hexTextObj = new GameObject("HexText", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement), typeof(WardTextElement));
            hexTextObj.transform.SetParent(colorCtrlParent, false);
            hexTextObj.GetComponent<RectTransform>().sizeDelta = new Vector2(80f, 24f);
            hexTextObj.SetLayoutDimensions(80f, 24f);
            _colorHexTmp = hexTextObj.GetComponent<TextMeshProUGUI>();
            // Placeholder text. UpdateColorDisplay rewrites it as # followed by the RGB hex of the
            // current color.
            _colorHexTmp.text = "#38BDF8";
            _colorHexTmp.font = UIFonts.GetPrimaryFont();
            _colorHexTmp.fontSize = 12f;
            _colorHexTmp.color = WardColorPalette.ValheimBeige;
            _colorHexTmp.alignment = TextAlignmentOptions.Center;
            hexTextObj.GetComponent<WardTextElement>().baseFontSize = 12;

            // A Jotunn button placed by the row's layout group. Its anchors and position are zero,
            // and its size is set again on both the rect and the layout element.
            GameObject expandBtnObj = GUIManager.Instance.CreateButton(
                "▼",
                colorCtrlParent,
                Vector2.zero,
                Vector2.zero,
                Vector2.zero,
                36f,
                24f
            );
            expandBtnObj.GetComponent<RectTransform>().sizeDelta = new Vector2(36f, 24f);
            expandBtnObj.SetLayoutDimensions(36f, 24f);
            _expandBtnText = WardUIFactory.SetupButtonText(expandBtnObj, "▼", 12f, WardColorPalette.ValheimBeige);

            Button expandBtn = expandBtnObj.GetComponent<Button>();
            // Flips the expanded flag, shows or hides the color panel to match, and swaps the
            // arrow between ▼ and ▲. Refresh also reads this flag, so the panel's open state
            // survives a refresh.
            expandBtn.onClick.AddListener(() =>
            {
                _isColorWheelExpanded = !_isColorWheelExpanded;
                _colorWheelPanelObj?.SetActive(_isColorWheelExpanded);
                if (_expandBtnText != null)
                {
                    _expandBtnText.text = _isColorWheelExpanded ? "▲" : "▼";
                }
            });

            // Collapsible Color Wheel Content Panel (inside Visuals Card)
            _colorWheelPanelObj = new GameObject("ColorWheelPanel", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter), typeof(LayoutElement));
            _colorWheelPanelObj.transform.SetParent(visualsCard, false);
            _colorWheelPanelObj.SetLayoutDimensions(-1f, -1f);
            _colorWheelPanelObj.GetComponent<Image>().color = new Color(0.04f, 0.03f, 0.02f, 0.92f); // Nearly opaque premium dark charcoal/ash
            VerticalLayoutGroup panelVlg = _colorWheelPanelObj.GetComponent<VerticalLayoutGroup>();
            panelVlg.padding = new RectOffset(16, 16, 12, 12);
            panelVlg.spacing = 10f;
            panelVlg.childControlWidth = true;
            panelVlg.childControlHeight = true;
            panelVlg.childForceExpandWidth = true;
            panelVlg.childForceExpandHeight = false;
            _colorWheelPanelObj.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Horizontal Layout for Wheel + Controls
            GameObject wheelRowObj = new GameObject("ContentRow", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            wheelRowObj.transform.SetParent(_colorWheelPanelObj.transform, false);
            wheelRowObj.SetLayoutDimensions(-1f, 160f);
            HorizontalLayoutGroup hlgMain = wheelRowObj.GetComponent<HorizontalLayoutGroup>();
            hlgMain.spacing = 16f;
            hlgMain.childAlignment = TextAnchor.MiddleCenter;
            hlgMain.childControlWidth = false;
            hlgMain.childControlHeight = false;
            hlgMain.childForceExpandWidth = false;
            hlgMain.childForceExpandHeight = false;

            // Color Wheel Picker (on Left)
            WardColorWheelPicker.Create(wheelRowObj.transform, 150f, OnWheelColorChanged, out _colorPicker);

            // Right Control Column
            GameObject controlsColObj = new GameObject("ControlsCol", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            controlsColObj.transform.SetParent(wheelRowObj.transform, false);
            controlsColObj.SetLayoutDimensions(270f, 150f);
            VerticalLayoutGroup colVlg = controlsColObj.GetComponent<VerticalLayoutGroup>();
            colVlg.spacing = 8f;
            colVlg.childAlignment = TextAnchor.UpperLeft;
            colVlg.childControlWidth = true;
            colVlg.childControlHeight = false;
            colVlg.childForceExpandWidth = true;
            colVlg.childForceExpandHeight = false;

            // Brightness Slider Row
            GameObject brightRowObj = new GameObject("BrightnessRow", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            brightRowObj.transform.SetParent(controlsColObj.transform, false);
            brightRowObj.SetLayoutDimensions(270f, 24f);
            HorizontalLayoutGroup brightHlg = brightRowObj.GetComponent<HorizontalLayoutGroup>();
            brightHlg.spacing = 8f;
            brightHlg.childAlignment = TextAnchor.MiddleLeft;
            brightHlg.childControlWidth = false;
            brightHlg.childControlHeight = true;

            GameObject brightLbl = new GameObject("BrightLbl", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
            brightLbl.transform.SetParent(brightRowObj.transform, false);
            brightLbl.SetLayoutDimensions(80f, 24f);
            TextMeshProUGUI brightLblTmp = brightLbl.GetComponent<TextMeshProUGUI>();
            brightLblTmp.text = "Brightness:";
            brightLblTmp.font = UIFonts.GetPrimaryFont();
            brightLblTmp.fontSize = 11f;
            brightLblTmp.color = WardColorPalette.ValheimBeige;
            brightLblTmp.alignment = TextAlignmentOptions.MidlineLeft;

            // Brightness runs from 0.2 to 1 and starts at 1. OnBrightnessChanged passes each new
            // value to the wheel.
            GameObject brightSlidObj = WardUIExtensions.CreateValheimSlider(brightRowObj.transform, 0.2f, 1f, 1f, false, 120f, 18f);
            brightSlidObj.SetLayoutDimensions(120f, 18f);
            _brightnessSlider = brightSlidObj.GetComponent<Slider>();
            _brightnessSlider.onValueChanged.AddListener(OnBrightnessChanged);

            GameObject brightValObj = new GameObject("BrightVal", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
            brightValObj.transform.SetParent(brightRowObj.transform, false);
            brightValObj.SetLayoutDimensions(40f, 24f);
            _brightnessValTmp = brightValObj.GetComponent<TextMeshProUGUI>();
            _brightnessValTmp.text = "100%";
            _brightnessValTmp.font = UIFonts.GetPrimaryFont();
            _brightnessValTmp.fontSize = 11f;
            _brightnessValTmp.color = WardColorPalette.ValheimBeige;
            _brightnessValTmp.alignment = TextAlignmentOptions.MidlineRight;

            // Preset Swatches Row
            GameObject presetsRowObj = new GameObject("PresetsRow", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            presetsRowObj.transform.SetParent(controlsColObj.transform, false);
            presetsRowObj.SetLayoutDimensions(270f, 26f);
            HorizontalLayoutGroup presetsHlg = presetsRowObj.GetComponent<HorizontalLayoutGroup>();
            presetsHlg.spacing = 6f;
            presetsHlg.childAlignment = TextAnchor.MiddleLeft;
            presetsHlg.childControlWidth = false;
            presetsHlg.childControlHeight = false;

            Color[] presets = new Color[]
            {
                new Color(0.22f, 0.74f, 0.97f), // Aether Ice
                new Color(0.06f, 0.72f, 0.51f), // Emerald
                new Color(0.95f, 0.25f, 0.25f), // Crimson
                new Color(0.65f, 0.35f, 0.95f), // Violet
                new Color(0.98f, 0.75f, 0.14f), // Gold
                new Color(0.95f, 0.25f, 0.55f), // Hematite
                new Color(0.10f, 0.80f, 0.75f), // Frostfoil
                new Color(0.95f, 0.95f, 0.95f)  // Bonemass White
            };

            // One button per preset. presetCol is a fresh local in each iteration, so each click
            // handler applies its own color and not the loop's last one.
            for (int i = 0; i < presets.Length; i++)
            {
                Color presetCol = presets[i];
                GameObject swatchBtnObj = new GameObject($"Preset_{i}", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
                swatchBtnObj.transform.SetParent(presetsRowObj.transform, false);
                swatchBtnObj.SetLayoutDimensions(26f, 24f);
                swatchBtnObj.GetComponent<RectTransform>().sizeDelta = new Vector2(26f, 24f);
                swatchBtnObj.GetComponent<Image>().color = presetCol;
                Button swatchBtn = swatchBtnObj.GetComponent<Button>();
                swatchBtn.onClick.AddListener(() => ApplyNewColor(presetCol));
            }

            // Reset Action Row
            GameObject actionsRowObj = new GameObject("ActionRow", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            actionsRowObj.transform.SetParent(controlsColObj.transform, false);
            actionsRowObj.SetLayoutDimensions(270f, 28f);
            HorizontalLayoutGroup actionsHlg = actionsRowObj.GetComponent<HorizontalLayoutGroup>();
            actionsHlg.spacing = 10f;
            actionsHlg.childAlignment = TextAnchor.MiddleLeft;
            actionsHlg.childControlWidth = false;
            actionsHlg.childControlHeight = true;

            GameObject resetColorBtnObj = GUIManager.Instance.CreateButton(
                "$wmb_defenses_color_reset".Localize(),
                actionsRowObj.transform,
                Vector2.zero,
                Vector2.zero,
                Vector2.zero,
                130f,
                26f
            );
            resetColorBtnObj.SetLayoutDimensions(130f, 26f);
            WardUIFactory.SetupButtonText(resetColorBtnObj, "$wmb_defenses_color_reset".Localize(), 11f, WardColorPalette.ValheimBeige);
            Button resetColorBtn = resetColorBtnObj.GetComponent<Button>();
            // Reset applies the palette default, the same color Refresh falls back to when a
            // sub-ward has no stored color.
            resetColorBtn.onClick.AddListener(() => ApplyNewColor(WardColorPalette.AetherIce));

            // Both color parts start hidden. Refresh decides their visibility for each ward.
            _colorWheelPanelObj.SetActive(false);
            _domeColorRowObj.SetActive(false);
        }

        /// <summary>
        /// Attaches the ward and fills every control from its ZDO. Build must have run for anything
        /// to show. Refresh null-checks each control reference, so the missing controls alone do
        /// not make an earlier call throw.
        /// </summary>
        public void Bind(PrivateArea ward)
        {
            _ward = ward;
            Refresh();
        }

        /// <summary>
        /// Re-reads the ward's ZDO and brings the whole tab in line with it. That covers the radius
        /// range and permission, the delegation notice, row and card visibility from unlocks, every
        /// stored value and, for sub-wards, the dome color. It returns with nothing changed when no
        /// valid ward is bound. The write paths call it again to snap a control back after a
        /// rejected change.
        /// </summary>
        public void Refresh()
        {
            if (_ward == null || _ward.m_nview == null || !_ward.m_nview.IsValid())
            {
                return;
            }

            _isRefreshing = true;
            try
            {
                ZDO zdo = _ward.m_nview.GetZDO();
                // With no local player the id is 0, and the permission and unlock checks below run
                // against that id.
                long localUserId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
                // This permission only controls whether the radius can be dragged. The slider
                // still shows the current value to players who lack it.
                bool canResizeDome = WardRoleManager.CanPerform(zdo, localUserId, "defenses.dome_size");

                float maxRadius = 100f;
                if (ConfigRegistry.MaxWardRadius != null && ConfigRegistry.MaxWardRadius.Value > 10f)
                {
                    maxRadius = Mathf.Min(100f, ConfigRegistry.MaxWardRadius.Value);
                }

                // A missing ward type reads as Main.
                WardType type = (WardType)zdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main);
                float minRadius = 0f;
                float sliderMaxRadius = maxRadius;
                float stepSize = 1f;

                // A sub-ward is bounded by the space allowed under its parent, floored to whole
                // meters with a minimum of 1: 37.8 gives 37, and 0.4 gives 1. Every other ward
                // type takes the smaller of the config cap and the progression maximum.
                if (type == WardType.SubWard)
                {
                    float maxAreaRadius = WardQueryService.GetMaxAllowedSubWardRadius(zdo, _ward.transform.position);
                    sliderMaxRadius = Mathf.Max(1f, Mathf.Floor(maxAreaRadius));
                }
                else
                {
                    float maxProgressRadius = WardProgressionService.GetEffectiveSliderMaxRadius(zdo, localUserId);
                    sliderMaxRadius = Mathf.Min(sliderMaxRadius, maxProgressRadius);
                }

                minRadius = 0f;
                // The step follows the width of the range: a 37 m range steps by 1, and an 80 m
                // range steps by 5.
                stepSize = (sliderMaxRadius - minRadius) <= 50f ? 1f : 5f;

                // The parent name is looked up in up to three sources, each tried only while the
                // name still equals the default text. In order: the parent ZDO's custom name, the
                // known-ward registry entry, then a scan of loaded wards for one whose ZDO id
                // matches. A parent whose custom name is literally the default text therefore also
                // falls through to the later sources.
                ZDOID parentWardId = zdo.GetZDOID(WardZdoKeys.ParentWard);
                string parentName = "Parent Ward";
                if (parentWardId != ZDOID.None)
                {
                    if (ZDOMan.instance != null)
                    {
                        ZDO parentZdo = ZDOMan.instance.GetZDO(parentWardId);
                        if (parentZdo != null)
                        {
                            parentName = parentZdo.GetString(WardZdoKeys.CustomName, "Parent Ward");
                        }
                    }

                    if (parentName == "Parent Ward")
                    {
                        KnownWard known = WardRegistryManager.Instance.GetKnownWard(parentWardId);
                        if (known != null && !string.IsNullOrEmpty(known.CustomName))
                        {
                            parentName = known.CustomName;
                        }
                    }

                    if (parentName == "Parent Ward" && PrivateArea.m_allAreas != null)
                    {
                        for (int i = 0; i < PrivateArea.m_allAreas.Count; i++)
                        {
                            PrivateArea area = PrivateArea.m_allAreas[i];
                            if (area != null && area.m_nview != null && area.m_nview.IsValid() && area.m_nview.GetZDO().m_uid == parentWardId)
                            {
                                parentName = area.m_nview.GetZDO().GetString(WardZdoKeys.CustomName, area.m_name);
                                break;
                            }
                        }
                    }
                }

                // Sub-wards and extensions count as delegated. They show the notice naming the
                // parent, and all four feature cards stay hidden for them whatever is unlocked.
                bool isDelegated = (type == WardType.SubWard || type == WardType.Extension);
                if (_delegatedCard != null)
                {
                    _delegatedCard.SetActive(isDelegated);
                    if (isDelegated)
                    {
                        // Each localized format string receives parentName as its first format
                        // argument.
                        string directive = type == WardType.SubWard ? 
                            string.Format("$wmb_subward_defenses_delegated".Localize(), parentName) :
                            string.Format("$wmb_extension_managed_by".Localize(), parentName);
                        _setDelegatedBadge?.Invoke(directive, WardColorPalette.GoldAmber);
                    }
                }

                bool pushUnlocked = WardProgressionService.IsFeatureUnlocked(zdo, WardFeature.PushbackForce, localUserId);
                bool shockCreUnlocked = WardProgressionService.IsFeatureUnlocked(zdo, WardFeature.CreatureShock, localUserId);
                bool shockPlyUnlocked = WardProgressionService.IsFeatureUnlocked(zdo, WardFeature.PlayerShock, localUserId);

                // Each row follows its own unlock. A card shows only for a non-delegated ward with
                // at least one unlocked row, so a visible card always has a visible row.
                if (_pushbackRowObj != null) _pushbackRowObj.SetActive(pushUnlocked);
                if (_shockCreatureRowObj != null) _shockCreatureRowObj.SetActive(shockCreUnlocked);
                if (_shockPlayerRowObj != null) _shockPlayerRowObj.SetActive(shockPlyUnlocked);
                if (_cardRepulsionObj != null) _cardRepulsionObj.SetActive(!isDelegated && (pushUnlocked || shockCreUnlocked || shockPlyUnlocked));

                bool ghostUnlocked = WardProgressionService.IsFeatureUnlocked(zdo, WardFeature.GhostBase, localUserId);
                bool raidUnlocked = WardProgressionService.IsFeatureUnlocked(zdo, WardFeature.RaidSuppression, localUserId);
                bool spawnUnlocked = WardProgressionService.IsFeatureUnlocked(zdo, WardFeature.SpawnSuppression, localUserId);

                if (_ghostBaseRowObj != null) _ghostBaseRowObj.SetActive(ghostUnlocked);
                if (_raidSuppressRowObj != null) _raidSuppressRowObj.SetActive(raidUnlocked);
                if (_spawnSuppressRowObj != null) _spawnSuppressRowObj.SetActive(spawnUnlocked);
                if (_cardCamouflageObj != null) _cardCamouflageObj.SetActive(!isDelegated && (ghostUnlocked || raidUnlocked || spawnUnlocked));

                bool roofUnlocked = WardProgressionService.IsFeatureUnlocked(zdo, WardFeature.WeatherRoof, localUserId);
                bool ashUnlocked = WardProgressionService.IsFeatureUnlocked(zdo, WardFeature.AshShield, localUserId);
                bool lavaUnlocked = WardProgressionService.IsFeatureUnlocked(zdo, WardFeature.LavaShield, localUserId);
                bool snowUnlocked = WardProgressionService.IsFeatureUnlocked(zdo, WardFeature.SnowShield, localUserId);
                bool drainUnlocked = WardProgressionService.IsFeatureUnlocked(zdo, WardFeature.WaterDrain, localUserId);

                if (_weatherRoofRowObj != null) _weatherRoofRowObj.SetActive(roofUnlocked);
                if (_ashShieldRowObj != null) _ashShieldRowObj.SetActive(ashUnlocked);
                if (_lavaShieldRowObj != null) _lavaShieldRowObj.SetActive(lavaUnlocked);
                if (_snowShieldRowObj != null) _snowShieldRowObj.SetActive(snowUnlocked);
                if (_waterDrainRowObj != null) _waterDrainRowObj.SetActive(drainUnlocked);
                if (_cardBiomeObj != null) _cardBiomeObj.SetActive(!isDelegated && (roofUnlocked || ashUnlocked || lavaUnlocked || snowUnlocked || drainUnlocked));

                bool comfortUnlocked = WardProgressionService.IsFeatureUnlocked(zdo, WardFeature.MaxComfort, localUserId);
                // The regen row shows when any one of the three regen-boost features is unlocked.
                bool regenUnlocked = WardProgressionService.IsFeatureUnlocked(zdo, WardFeature.RegenBoost, localUserId) || 
                                     WardProgressionService.IsFeatureUnlocked(zdo, WardFeature.StaminaRegenBoost, localUserId) || 
                                     WardProgressionService.IsFeatureUnlocked(zdo, WardFeature.EitrRegenBoost, localUserId);
                bool deathUnlocked = WardProgressionService.IsFeatureUnlocked(zdo, WardFeature.DeathSkillShield, localUserId);
                bool freezeUnlocked = WardProgressionService.IsFeatureUnlocked(zdo, WardFeature.FoodFreeze, localUserId);

                if (_maxComfortRowObj != null) _maxComfortRowObj.SetActive(comfortUnlocked);
                if (_regenBoostRowObj != null) _regenBoostRowObj.SetActive(regenUnlocked);
                if (_deathSkillRowObj != null) _deathSkillRowObj.SetActive(deathUnlocked);
                if (_foodFreezeRowObj != null) _foodFreezeRowObj.SetActive(freezeUnlocked);
                if (_cardSanctuaryObj != null) _cardSanctuaryObj.SetActive(!isDelegated && (comfortUnlocked || regenUnlocked || deathUnlocked || freezeUnlocked));

                // Visuals card (Show Dome / Show Ring) is always available and visible!
                if (_visualsCard != null) _visualsCard.SetActive(true);

                // The radius defaults to 30 when unset.
                float currentRadius = zdo.GetFloat(WardZdoKeys.Radius, 30f);

                // Auto-clamp radius if it exceeds effective maximum due to dynamic rune decay or removal
                if (currentRadius > sliderMaxRadius)
                {
                    // Writes the clamped value to the local ZDO, sends it through the router and
                    // resizes the area marker, so the stored radius, the sent value and the marker
                    // agree. With minRadius at 0, the lower branch below only catches negative
                    // values.
                    currentRadius = sliderMaxRadius;
                    zdo.Set(WardZdoKeys.Radius, currentRadius);
                    Networking.WardNetworkRouter.SendWardFloat(zdo.m_uid, WardZdoKeys.Radius, currentRadius);
                    if (_ward.m_areaMarker != null)
                    {
                        _ward.m_areaMarker.m_radius = currentRadius;
                    }
                }
                else if (currentRadius < minRadius)
                {
                    currentRadius = minRadius;
                    zdo.Set(WardZdoKeys.Radius, currentRadius);
                    Networking.WardNetworkRouter.SendWardFloat(zdo.m_uid, WardZdoKeys.Radius, currentRadius);
                    if (_ward.m_areaMarker != null)
                    {
                        _ward.m_areaMarker.m_radius = currentRadius;
                    }
                }

                // The range goes in before the value, so the value is applied against this ward's
                // bounds. Whether the slider can be dragged follows the dome_size permission.
                _setRadiusSliderRange?.Invoke(minRadius, sliderMaxRadius, stepSize);
                _setRadiusSlider?.Invoke(currentRadius);
                _setRadiusSliderInteractable?.Invoke(canResizeDome);

                // Area badge example: a radius of 30 gives π × 900 ≈ 2,827.4. That rounds to 2,827
                // and, with the N0 format's group separators, shows as ~2,827 m².
                float areaSize = Mathf.PI * currentRadius * currentRadius;
                _setAreaBadge?.Invoke($"~{Mathf.RoundToInt(areaSize):N0} m²", WardColorPalette.ValheimBeige);

                float currentPush = zdo.GetFloat(WardZdoKeys.PushbackForce, 0f);
                _setPushbackSlider?.Invoke(currentPush);

                float currentShockCre = zdo.GetFloat(WardZdoKeys.ShockCreatureDmg, 0f);
                _setShockCreatureSlider?.Invoke(currentShockCre);

                float currentShockPly = zdo.GetFloat(WardZdoKeys.ShockPlayerDmg, 0f);
                _setShockPlayerSlider?.Invoke(currentShockPly);

                _setGhostBase?.Invoke(zdo.GetBool(WardZdoKeys.GhostBase, false));
                _setRaidSuppress?.Invoke(zdo.GetBool(WardZdoKeys.RaidSuppress, false));
                _setSpawnSuppress?.Invoke(zdo.GetBool(WardZdoKeys.SpawnSuppress, false));
                _setWeatherRoof?.Invoke(zdo.GetBool(WardZdoKeys.WeatherRoof, false));
                _setAshShield?.Invoke(zdo.GetBool(WardZdoKeys.AshShield, false));
                _setLavaShield?.Invoke(zdo.GetBool(WardZdoKeys.LavaShield, false));
                _setSnowShield?.Invoke(zdo.GetBool(WardZdoKeys.SnowShield, false));
                _setWaterDrain?.Invoke(zdo.GetBool(WardZdoKeys.WaterDrain, false));
                _setMaxComfort?.Invoke(zdo.GetBool(WardZdoKeys.MaxComfort, false));
                // These three perks default to true when unset, matching the starting state of
                // their rows in Build.
                _setRegenBoost?.Invoke(zdo.GetBool(WardZdoKeys.RegenBoost, true));
                _setDeathSkill?.Invoke(zdo.GetBool(WardZdoKeys.DeathSkillShield, true));
                _setFoodFreeze?.Invoke(zdo.GetBool(WardZdoKeys.FoodFreeze, true));

                bool showDomeVal = zdo.GetBool(WardZdoKeys.ShowShieldDome, true);
                bool showRingVal = zdo.GetBool(WardZdoKeys.ShowPerimeterRing, true);
                _setShowDomeToggle?.Invoke(showDomeVal);
                _setShowRingToggle?.Invoke(showRingVal);

                // The color controls apply only to sub-wards. The panel shows only if the user
                // also left it expanded.
                bool isSubWard = (type == WardType.SubWard);
                if (_domeColorRowObj != null) _domeColorRowObj.SetActive(isSubWard);
                if (_colorWheelPanelObj != null) _colorWheelPanelObj.SetActive(isSubWard && _isColorWheelExpanded);

                if (isSubWard)
                {
                    // The color is stored as an HTML hex string. A missing, empty or unparsable
                    // value falls back to the palette default.
                    string hex = zdo.GetString(WardZdoKeys.DomeColor, null);
                    Color c = WardColorPalette.AetherIce;
                    if (!string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex, out Color parsed))
                    {
                        c = parsed;
                    }
                    _currentColor = c;
                    UpdateColorDisplay(c);
                    
                    // The wheel is set first. The brightness slider and its label then read back
                    // the brightness the wheel holds for that color, so a value of 0.856 shows
                    // 86%.
                    if (_colorPicker != null)
                    {
                        _colorPicker.SetColor(c);
                        if (_brightnessSlider != null)
                        {
                            _brightnessSlider.value = _colorPicker.CurrentBrightness;
                            if (_brightnessValTmp != null)
                            {
                                _brightnessValTmp.text = $"{Mathf.RoundToInt(_colorPicker.CurrentBrightness * 100f)}%";
                            }
                        }
                    }
                }

            }
            finally
            {
                // Cleared in finally, so an exception during a refresh cannot leave every write
                // path disabled.
                _isRefreshing = false;
            }
        }

        /// <summary>
        /// Wheel callback. Shows the color in the swatch and hex label, then saves it; the save
        /// does nothing during Refresh.
        /// </summary>
        private void OnWheelColorChanged(Color newColor)
        {
            _currentColor = newColor;
            UpdateColorDisplay(newColor);
            SaveColorToZdo(newColor);
        }

        /// <summary>
        /// Sets the wheel's brightness and updates the percent label, so 0.2 shows 20%. This method
        /// writes nothing to the ZDO itself.
        /// </summary>
        private void OnBrightnessChanged(float val)
        {
            if (_colorPicker != null)
            {
                _colorPicker.SetBrightness(val);
            }
            if (_brightnessValTmp != null)
            {
                _brightnessValTmp.text = $"{Mathf.RoundToInt(val * 100f)}%";
            }
        }

        /// <summary>
        /// Used by the preset and reset buttons. Sets the wheel, syncs the brightness slider and
        /// label to it, then displays and saves the color.
        /// </summary>
        private void ApplyNewColor(Color newColor)
        {
            _currentColor = newColor;
            if (_colorPicker != null)
            {
                _colorPicker.SetColor(newColor);
                if (_brightnessSlider != null)
                {
                    _brightnessSlider.value = _colorPicker.CurrentBrightness;
                    if (_brightnessValTmp != null)
                    {
                        _brightnessValTmp.text = $"{Mathf.RoundToInt(_colorPicker.CurrentBrightness * 100f)}%";
                    }
                }
            }
            UpdateColorDisplay(newColor);
            SaveColorToZdo(newColor);
        }

        /// <summary>
        /// Shows # followed by six RGB hex digits. ToHtmlStringRGB leaves out alpha.
        /// </summary>
        private void UpdateColorDisplay(Color color)
        {
            if (_colorSwatchImg != null)
            {
                _colorSwatchImg.color = color;
            }
            if (_colorHexTmp != null)
            {
                _colorHexTmp.text = "#" + ColorUtility.ToHtmlStringRGB(color);
            }
        }

        /// <summary>
        /// Saves the dome color. It is skipped during Refresh or without a valid ward, and it needs
        /// the defenses.combat permission but no feature unlock. It sets the string on the local
        /// ZDO and sends it with the router's entity-name message. If the ward has a dome
        /// component, it then asks that component to redraw straight away.
        /// </summary>
        private void SaveColorToZdo(Color color)
        {
            if (_isRefreshing) return;
            if (_ward == null || _ward.m_nview == null || !_ward.m_nview.IsValid()) return;
            
            long localUserId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            ZDO zdo = _ward.m_nview.GetZDO();
            if (!WardRoleManager.CanPerform(zdo, localUserId, "defenses.combat"))
            {
                return;
            }

            string hex = "#" + ColorUtility.ToHtmlStringRGB(color);
            zdo.Set(WardZdoKeys.DomeColor, hex);
            Networking.WardNetworkRouter.SendEntityName(zdo.m_uid, WardZdoKeys.DomeColor, hex);

            WardForcefieldDome dome = _ward.GetComponent<WardForcefieldDome>();
            if (dome != null)
            {
                dome.ForceUpdateVisuals();
            }
        }

        /// <summary>
        /// Maps a ZDO key to the feature that gates it. Keys with no mapping, such as the dome and
        /// ring visibility keys, return null and skip the unlock check. The RegenBoost key maps to
        /// WardFeature.RegenBoost alone.
        /// </summary>
        private static WardFeature? GetFeatureForKey(int key)
        {
            if (key == WardZdoKeys.PushbackForce) return WardFeature.PushbackForce;
            if (key == WardZdoKeys.ShockCreatureDmg) return WardFeature.CreatureShock;
            if (key == WardZdoKeys.ShockPlayerDmg) return WardFeature.PlayerShock;
            if (key == WardZdoKeys.GhostBase) return WardFeature.GhostBase;
            if (key == WardZdoKeys.RaidSuppress) return WardFeature.RaidSuppression;
            if (key == WardZdoKeys.SpawnSuppress) return WardFeature.SpawnSuppression;
            if (key == WardZdoKeys.WeatherRoof) return WardFeature.WeatherRoof;
            if (key == WardZdoKeys.AshShield) return WardFeature.AshShield;
            if (key == WardZdoKeys.LavaShield) return WardFeature.LavaShield;
            if (key == WardZdoKeys.SnowShield) return WardFeature.SnowShield;
            if (key == WardZdoKeys.WaterDrain) return WardFeature.WaterDrain;
            if (key == WardZdoKeys.MaxComfort) return WardFeature.MaxComfort;
            if (key == WardZdoKeys.RegenBoost) return WardFeature.RegenBoost;
            if (key == WardZdoKeys.DeathSkillShield) return WardFeature.DeathSkillShield;
            if (key == WardZdoKeys.FoodFreeze) return WardFeature.FoodFreeze;
            return null;
        }

        /// <summary>
        /// Write path for toggles. It returns during Refresh and when no valid ward is bound.
        /// Otherwise it checks the permission, then the unlock for gated keys. A denied or locked
        /// change is not sent, and Refresh puts the toggle back to its stored value; a locked one
        /// also shows a center-screen message. An accepted change is sent through the router and
        /// followed by Refresh, so values and visibility are read again from the ZDO.
        /// </summary>
        private void SetZdoBool(int key, bool val, string permissionId)
        {
            if (_isRefreshing) return;
            if (_ward != null && _ward.m_nview != null && _ward.m_nview.IsValid())
            {
                long localUserId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
                ZDO zdo = _ward.m_nview.GetZDO();
                if (WardRoleManager.CanPerform(zdo, localUserId, permissionId))
                {
                    WardFeature? feature = GetFeatureForKey(key);
                    if (feature.HasValue && !WardProgressionService.IsFeatureUnlocked(zdo, feature.Value, localUserId))
                    {
                        if (Player.m_localPlayer != null)
                        {
                            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$wmb_feature_locked_by_rune".Localize());
                        }
                        Refresh();
                        return;
                    }

                    Networking.WardNetworkRouter.SendWardBool(zdo.m_uid, key, val);
                    Refresh();
                }
                else
                {
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Same checks as SetZdoBool, for slider values. An accepted change is sent without a
        /// Refresh afterwards, so the slider keeps the value it was dragged to. Denied or locked
        /// changes are reset by Refresh.
        /// </summary>
        private void SetZdoFloat(int key, float val, string permissionId)
        {
            if (_isRefreshing) return;
            if (_ward != null && _ward.m_nview != null && _ward.m_nview.IsValid())
            {
                long localUserId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
                ZDO zdo = _ward.m_nview.GetZDO();
                if (WardRoleManager.CanPerform(zdo, localUserId, permissionId))
                {
                    WardFeature? feature = GetFeatureForKey(key);
                    if (feature.HasValue && !WardProgressionService.IsFeatureUnlocked(zdo, feature.Value, localUserId))
                    {
                        if (Player.m_localPlayer != null)
                        {
                            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$wmb_feature_locked_by_rune".Localize());
                        }
                        Refresh();
                        return;
                    }

                    Networking.WardNetworkRouter.SendWardFloat(zdo.m_uid, key, val);
                }
                else
                {
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Radius slider callback. It returns silently during Refresh, without a valid ward, or
        /// without the defenses.dome_size permission. It works out the upper bound again, clamps
        /// the value between 0 and that bound, sends the result and resizes the area marker. It
        /// then redraws the area badge directly, without a full Refresh.
        /// </summary>
        private void OnRadiusChanged(float value)
        {
            if (_isRefreshing) return;
            if (_ward == null || _ward.m_nview == null || !_ward.m_nview.IsValid()) return;
            
            long localUserId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            ZDO zdo = _ward.m_nview.GetZDO();
            if (!WardRoleManager.CanPerform(zdo, localUserId, "defenses.dome_size"))
            {
                return;
            }

            float maxRadius = 100f;
            if (ConfigRegistry.MaxWardRadius != null && ConfigRegistry.MaxWardRadius.Value > 10f)
            {
                maxRadius = Mathf.Min(100f, ConfigRegistry.MaxWardRadius.Value);
            }

            float minRadius = 0f;
            WardType type = (WardType)zdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main);
            
            // A sub-ward's bound is worked out the same way as in Refresh; other ward types use
            // the progression maximum here. Example: dragging to 42 against a bound of 37 sends 37
            // and shows ~4,301 m².
            if (type == WardType.SubWard)
            {
                float maxAreaRadius = WardQueryService.GetMaxAllowedSubWardRadius(zdo, _ward.transform.position);
                maxRadius = Mathf.Max(1f, Mathf.Floor(maxAreaRadius));
            }
            else
            {
                maxRadius = WardProgressionService.GetEffectiveSliderMaxRadius(zdo, localUserId);
            }

            float clamped = Mathf.Clamp(value, minRadius, maxRadius);

            Networking.WardNetworkRouter.SendWardFloat(zdo.m_uid, WardZdoKeys.Radius, clamped);
            if (_ward.m_areaMarker != null)
            {
                _ward.m_areaMarker.m_radius = clamped;
            }

            float area = Mathf.PI * clamped * clamped;
            _setAreaBadge?.Invoke($"~{Mathf.RoundToInt(area):N0} m²", WardColorPalette.ValheimBeige);
        }
    }
}
