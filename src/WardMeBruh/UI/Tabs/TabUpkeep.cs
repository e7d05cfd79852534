/*
 * Builds and refreshes the upkeep tab for one ward. It has three cards, for auto-repair, auto-fuel
 * and auto-close of doors, plus a notice card shown in their place when the ward is a sub-ward or
 * extension. Build runs before Bind; Bind stores the ward and calls Refresh, which reads the
 * ward's ZDO to choose the visible cards and pushes stored values into the controls through setter
 * delegates captured at build time. Edits flow the other way: control callbacks pass through
 * SetZdoBool or SetZdoFloat, which check the local player's role, and for toggles the feature
 * unlock, before sending the change over the network, calling Refresh to snap rejected edits back.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Networking;
using WardMeBruh.Services;
using WardMeBruh.UI.Elements;

namespace WardMeBruh.UI.Tabs
{
    /// <summary>
    /// Integrated maintenance panel.
    /// Consolidates Auto-Repair, Auto-Fuel, Auto-Close with responsive state logic.
    /// </summary>
    public class TabUpkeep
    {
        private GameObject _root;
        private PrivateArea _ward;

        public GameObject Root => _root;

        // UI element references
        private Action<bool> _setRepair;
        /// <summary>
        /// Setters returned by the row factories. Refresh drives the controls only through them,
        /// and they stay null until Build has run, hence the null-conditional calls.
        /// </summary>
        private Action<float> _setRepairThresholdSlider;
        private Action<bool> _setAutoFuel;
        private Action<bool> _setAutoClose;
        private Action<float> _setAutoCloseSlider;
        private readonly List<GameObject> _standardUpkeepCards = new List<GameObject>();

        // Delegated Upkeep card elements
        private GameObject _delegatedCard;
        private Action<string, Color> _setDelegatedBadge;

        // Standard Card GameObjects for activation/deactivation
        private GameObject _cardRepairObj;
        private GameObject _cardFuelObj;
        private GameObject _cardDoorsObj;

        public void Build(Transform parent)
        {
            _root = new GameObject("Tab_Upkeep", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            var rootRt = _root.GetComponent<RectTransform>();
            rootRt.anchorMin = Vector2.zero; rootRt.anchorMax = Vector2.one;
            rootRt.offsetMin = Vector2.zero; rootRt.offsetMax = Vector2.zero;

            WardUIFactory.CreateScrollArea(_root.transform, out var scrollContent);

            // ---------------------------------------------------------
            // SUB-WARD / RUNECLIP INHERITANCE NOTICE CARD
            // ---------------------------------------------------------
            var delTable = WardUIFactory.CreateCard(scrollContent, "$wmb_tab_upkeep");
            // The card's root object is taken as the grandparent of the table that CreateCard
            // returns, and that object is what gets shown or hidden.
            _delegatedCard = delTable.parent.parent.gameObject;
            WardUIFactory.CreateBadgeRow(delTable, "$wmb_territory_label", "...", WardColorPalette.GoldAmber, out _setDelegatedBadge);
            // Stays hidden until Refresh finds a delegated ward type.
            _delegatedCard.SetActive(false);

            // ---------------------------------------------------------
            // STANDARD UPKEEP CARD: 1. Auto-Repair
            // ---------------------------------------------------------
            var repairTable = WardUIFactory.CreateCard(scrollContent, "$wmb_upkeep_card_repair");
            _cardRepairObj = repairTable.parent.parent.gameObject;
            _standardUpkeepCards.Add(_cardRepairObj);

            // Each toggle writes its own ZDO key, and the key decides which unlock check
            // SetZdoBool applies.
            WardUIFactory.CreateToggleRow(repairTable, "$wmb_upkeep_repair", false, v => SetZdoBool(WardZdoKeys.RepairEnabled, v, "upkeep.repair"), out _setRepair);
            // The slider shows whole percent from 20 to 100, and the callback stores a fraction,
            // so 75 on the slider is saved as 0.75. It shares the upkeep.repair permission with
            // the repair toggle.
            WardUIFactory.CreateSliderRow(repairTable, "$wmb_upkeep_repair_threshold", 20, 100, 100, true, "%", v => SetZdoFloat(WardZdoKeys.RepairThreshold, v / 100f, "upkeep.repair"), out _setRepairThresholdSlider, 5f, true);
            WardUIFactory.CreateBadgeRow(repairTable, "$wmb_upkeep_repair_cost", "$wmb_upkeep_repair_cost_val".Localize(), WardColorPalette.ValheimBeige, out _);

            // ---------------------------------------------------------
            // STANDARD UPKEEP CARD: 2. Auto-Fuel
            // ---------------------------------------------------------
            var fuelTable = WardUIFactory.CreateCard(scrollContent, "$wmb_upkeep_card_fuel");
            _cardFuelObj = fuelTable.parent.parent.gameObject;
            _standardUpkeepCards.Add(_cardFuelObj);

            WardUIFactory.CreateToggleRow(fuelTable, "$wmb_upkeep_fuel", false, v => SetZdoBool(WardZdoKeys.AutoFuelEnabled, v, "upkeep.autofuel"), out _setAutoFuel);
            WardUIFactory.CreateBadgeRow(fuelTable, "$wmb_upkeep_fuel_source", "$wmb_upkeep_fuel_source_val".Localize(), WardColorPalette.GoldAmber, out _);
            WardUIFactory.CreateBadgeRow(fuelTable, "$wmb_upkeep_appliances", "$wmb_upkeep_appliances_val".Localize(), WardColorPalette.ValheimBeige, out _);

            // ---------------------------------------------------------
            // STANDARD UPKEEP CARD: 3. Auto-Close
            // ---------------------------------------------------------
            var doorsTable = WardUIFactory.CreateCard(scrollContent, "$wmb_upkeep_card_doors");
            _cardDoorsObj = doorsTable.parent.parent.gameObject;
            _standardUpkeepCards.Add(_cardDoorsObj);

            WardUIFactory.CreateToggleRow(doorsTable, "$wmb_upkeep_auto_close_doors", false, v => SetZdoBool(WardZdoKeys.AutoCloseDoors, v, "upkeep.autodoors"), out _setAutoClose);
            // The delay is stored in seconds exactly as shown, with no scaling.
            WardUIFactory.CreateSliderRow(doorsTable, "$wmb_upkeep_auto_close_delay", 5, 30, 5, true, "s", v => SetZdoFloat(WardZdoKeys.AutoCloseDelay, v, "upkeep.autodoors"), out _setAutoCloseSlider, 5f, true);
        }

        public void Bind(PrivateArea ward)
        {
            _ward = ward;
            Refresh();
        }

        public void Refresh()
        {
            // Without a valid network view nothing is updated, so the controls keep showing
            // whatever they showed before.
            if (_ward == null || _ward.m_nview == null || !_ward.m_nview.IsValid()) return;

            var zdo = _ward.m_nview.GetZDO();
            // With no local player, ID 0 is used for the unlock checks.
            long localPlayerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

            // Read Ward Hierarchy Status
            var wardType = (WardType)zdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main);
            var parentWardId = zdo.GetZDOID(WardZdoKeys.ParentWard);
            string parentName = "Parent Ward";
            if (parentWardId != ZDOID.None && ZDOMan.instance != null)
            {
                var pZdo = ZDOMan.instance.GetZDO(parentWardId);
                if (pZdo != null) parentName = pZdo.GetString(WardZdoKeys.CustomName, "Parent Ward");
            }

            // Toggle panels on delegation
            bool isDelegated = wardType == WardType.SubWard || wardType == WardType.Extension;
            if (_delegatedCard != null)
            {
                _delegatedCard.SetActive(isDelegated);
                if (isDelegated)
                {
                    string note = wardType == WardType.SubWard
                        ? string.Format("$wmb_subward_upkeep_delegated".Localize(), parentName)
                        : string.Format("$wmb_extension_managed_by".Localize(), parentName);
                    _setDelegatedBadge?.Invoke(note, WardColorPalette.GoldAmber);
                }
            }

            // A standard card is visible only for a non-delegated ward whose feature is unlocked
            // for the local player. Hidden cards still receive values further down.
            bool repairUnlocked = WardProgressionService.IsFeatureUnlocked(zdo, WardFeature.AreaRepair, localPlayerId);
            bool fuelUnlocked = WardProgressionService.IsFeatureUnlocked(zdo, WardFeature.AutoFuel, localPlayerId);
            bool doorsUnlocked = WardProgressionService.IsFeatureUnlocked(zdo, WardFeature.AutoCloseDoors, localPlayerId);

            // Hide/Show standard cards
            if (_cardRepairObj != null) _cardRepairObj.SetActive(!isDelegated && repairUnlocked);
            if (_cardFuelObj != null) _cardFuelObj.SetActive(!isDelegated && fuelUnlocked);
            if (_cardDoorsObj != null) _cardDoorsObj.SetActive(!isDelegated && doorsUnlocked);

            // ---------------------------------------------------------
            // REFRESH STANDARD FIELDS
            // ---------------------------------------------------------
            _setRepair?.Invoke(zdo.GetBool(WardZdoKeys.RepairEnabled, false));
            // Uses the same rule as the repair loop, treating a stored value above 1 as a
            // percentage: a stored 0.75 shows as 75, and a stored 80 also shows as 80.
            float repairThreshold = zdo.GetFloat(WardZdoKeys.RepairThreshold, ConfigRegistry.AutoRepairThresholdDefault.Value);
            if (repairThreshold > 1f) repairThreshold /= 100f;
            _setRepairThresholdSlider?.Invoke(Mathf.Round(repairThreshold * 100f));

            _setAutoFuel?.Invoke(zdo.GetBool(WardZdoKeys.AutoFuelEnabled, false));

            _setAutoClose?.Invoke(zdo.GetBool(WardZdoKeys.AutoCloseDoors, false));
            // The delay falls back to the configured default when the ward has none stored.
            _setAutoCloseSlider?.Invoke(zdo.GetFloat(WardZdoKeys.AutoCloseDelay, ConfigRegistry.AutoCloseDelayDefault.Value));
        }

        /// <summary>
        /// Maps the three toggle keys to their progression features; any other key returns null and
        /// skips the unlock check.
        /// </summary>
        private static WardFeature? GetFeatureForKey(int key)
        {
            if (key == WardZdoKeys.RepairEnabled) return WardFeature.AreaRepair;
            if (key == WardZdoKeys.AutoFuelEnabled) return WardFeature.AutoFuel;
            if (key == WardZdoKeys.AutoCloseDoors) return WardFeature.AutoCloseDoors;
            return null;
        }

        private void SetZdoBool(int key, bool val, string permissionId)
        {
            if (_ward != null && _ward.m_nview != null && _ward.m_nview.IsValid())
            {
                long localPlayerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
                var zdo = _ward.m_nview.GetZDO();
                // Without permission the edit is not sent, and Refresh resets the toggle to the
                // stored value.
                if (WardRoleManager.CanPerform(zdo, localPlayerId, permissionId))
                {
                    var feature = GetFeatureForKey(key);
                    // Even a permitted player is stopped when the feature is not unlocked: a
                    // centre message is shown and Refresh flips the toggle back.
                    if (feature != null && !WardProgressionService.IsFeatureUnlocked(zdo, feature.Value, localPlayerId))
                    {
                        if (Player.m_localPlayer != null)
                            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$wmb_feature_locked_by_rune".Localize());
                        Refresh();
                        return;
                    }
                    // The change is sent through the network router, keyed by the ward's ZDO ID,
                    // and Refresh then re-reads the ZDO as it currently stands locally.
                    WardNetworkRouter.SendWardBool(zdo.m_uid, key, val);
                    Refresh();
                }
                else
                {
                    Refresh();
                }
            }
        }

        private void SetZdoFloat(int key, float val, string permissionId)
        {
            if (_ward != null && _ward.m_nview != null && _ward.m_nview.IsValid())
            {
                long localPlayerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
                var zdo = _ward.m_nview.GetZDO();
                if (WardRoleManager.CanPerform(zdo, localPlayerId, permissionId))
                {
                    // Float edits get only the role check, with no unlock check and no refresh
                    // after sending, so the slider keeps the value the user set.
                    WardNetworkRouter.SendWardFloat(zdo.m_uid, key, val);
                }
                else
                {
                    Refresh();
                }
            }
        }
    }
}
