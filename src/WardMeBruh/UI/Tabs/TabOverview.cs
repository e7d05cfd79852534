/*
 * Builds and updates the Overview tab of the ward window, which shows one ward's identity, power
 * state, the local player's granted permissions and its unlocked protections. Build creates a
 * scroll area with three cards and keeps the setter delegates and row objects that WardUIFactory
 * hands back. Bind stores the ward and calls Refresh, which reads the ward's ZDO together with the
 * local player's ID and pushes text and colours through those setters. The save and power buttons
 * check permissions first and then send a rename message or a ToggleEnabled RPC. Build must run
 * before Bind, because until then every setter and row field is null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Networking;
using WardMeBruh.Services;

namespace WardMeBruh.UI.Tabs
{
    /// <summary>
    /// Not a MonoBehaviour, so the delayed refresh after a power toggle borrows
    /// WardMainWindow.Instance to run its coroutine.
    /// </summary>
    public class TabOverview
    {
        /// <summary>
        /// Rows created during one Refresh for granted permissions; the next Refresh destroys and
        /// clears them so rows never pile up.
        /// </summary>
        private readonly List<GameObject> _grantedRows = new List<GameObject>();
        private GameObject _root;
        private PrivateArea _ward;
        /// <summary>
        /// Takes the name text and whether the input may be edited.
        /// </summary>
        private Action<string, bool> _setNameInput;
        private Action<string, Color> _setOwnerBadge;
        private Action<string, Color> _setRoleBadge;
        /// <summary>
        /// Takes the status text, its colour, the button label and whether the button is usable.
        /// </summary>
        private Action<string, Color, string, bool> _setPowerRow;
        private string _currentEnteredName = string.Empty;
        private Transform _grantedContainer;
        /// <summary>
        /// The object two levels above the granted card's content transform, treated as the whole
        /// card so it can be hidden in one call.
        /// </summary>
        private GameObject _grantedCardRoot;
        private Action<string, Color> _setWeatherRoofBadge;
        private Action<string, Color> _setRegenBadge;
        private Action<string, Color> _setDeathSkillBadge;
        private Action<string, Color> _setFoodFreezeBadge;
        private Action<string, Color> _setGhostBaseBadge;
        private Action<string, Color> _setRaidBadge;
        private Action<string, Color> _setSpawnBadge;
        private Action<string, Color> _setTamesBadge;
        private Action<string, Color> _setRepairBadge;
        private Action<string, Color> _setFuelBadge;
        private Action<string, Color> _setDoorBadge;
        private Action<string, Color> _setComfortBadge;
        private Action<string, Color> _setPortalBadge;
        private GameObject _protectionsCardRoot;
        private GameObject _weatherRoofRow;
        private GameObject _regenRow;
        private GameObject _deathSkillRow;
        private GameObject _foodFreezeRow;
        private GameObject _ghostBaseRow;
        private GameObject _raidRow;
        private GameObject _spawnRow;
        private GameObject _tamesRow;
        private GameObject _repairRow;
        private GameObject _fuelRow;
        private GameObject _doorRow;
        private GameObject _comfortRow;
        private GameObject _portalRow;
        /// <summary>
        /// Placeholder row that is shown only while no protection row is unlocked.
        /// </summary>
        private GameObject _noProtectionsRow;
        public GameObject Root => _root;

        public void Build(Transform parent)
        {
            // Stretches across the whole parent with zero offsets.
            _root = new GameObject("Tab_Overview", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            var rootRect = _root.GetComponent<RectTransform>();
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;

            // Cards go into the scroll content in creation order: identity, granted, protections.
            WardUIFactory.CreateScrollArea(_root.transform, out Transform scrollContent);
            
            var identityCard = WardUIFactory.CreateCard(scrollContent, "$wmb_overview_card_identity");
            // The save button passes the typed text to OnSaveNameClicked.
            WardUIFactory.CreateInputRow(identityCard, "$wmb_overview_designation", "$wmb_default_ward_name".Localize(), "$wmb_save".Localize(), OnSaveNameClicked, out _setNameInput);
            WardUIFactory.CreateBadgeRow(identityCard, "$wmb_overview_owner", "-", WardColorPalette.ValheimBeige, out _setOwnerBadge);
            WardUIFactory.CreateBadgeRow(identityCard, "$wmb_overview_clearance", "-", WardColorPalette.GoldAmber, out _setRoleBadge);
            WardUIFactory.CreatePowerRow(identityCard, "$wmb_overview_power", "...", WardColorPalette.RunicGreen, "$wmb_toggle".Localize(), OnTogglePowerClicked, out _setPowerRow);

            Transform cardGranted = WardUIFactory.CreateCard(scrollContent, "$wmb_overview_card_granted");
            _grantedContainer = cardGranted;
            // CreateCard returns the content transform, so parent.parent reaches the card object
            // that also holds its title.
            _grantedCardRoot = cardGranted.parent.parent.gameObject;

            Transform cardProtections = WardUIFactory.CreateCard(scrollContent, "$wmb_overview_card_protections");
            _protectionsCardRoot = cardProtections.parent.parent.gameObject;
            // Every protection row starts as a muted "..." until Refresh runs; the row objects are
            // kept so Refresh can hide locked features.
            _weatherRoofRow = WardUIFactory.CreateBadgeRow(cardProtections, "$wmb_upkeep_weather_roof", "...", WardColorPalette.TextMuted, out _setWeatherRoofBadge);
            _regenRow = WardUIFactory.CreateBadgeRow(cardProtections, "$wmb_defenses_regen_boost", "...", WardColorPalette.TextMuted, out _setRegenBadge);
            _deathSkillRow = WardUIFactory.CreateBadgeRow(cardProtections, "$wmb_defenses_death_skill", "...", WardColorPalette.TextMuted, out _setDeathSkillBadge);
            _foodFreezeRow = WardUIFactory.CreateBadgeRow(cardProtections, "$wmb_defenses_food_freeze", "...", WardColorPalette.TextMuted, out _setFoodFreezeBadge);
            _ghostBaseRow = WardUIFactory.CreateBadgeRow(cardProtections, "$wmb_defenses_ghost_base", "...", WardColorPalette.TextMuted, out _setGhostBaseBadge);
            _raidRow = WardUIFactory.CreateBadgeRow(cardProtections, "$wmb_defenses_raid_suppression", "...", WardColorPalette.TextMuted, out _setRaidBadge);
            _spawnRow = WardUIFactory.CreateBadgeRow(cardProtections, "$wmb_defenses_spawn_suppression", "...", WardColorPalette.TextMuted, out _setSpawnBadge);
            _tamesRow = WardUIFactory.CreateBadgeRow(cardProtections, "$wmb_perm_defenses_tames_name", "...", WardColorPalette.TextMuted, out _setTamesBadge);
            _repairRow = WardUIFactory.CreateBadgeRow(cardProtections, "$wmb_upkeep_repair", "...", WardColorPalette.TextMuted, out _setRepairBadge);
            _fuelRow = WardUIFactory.CreateBadgeRow(cardProtections, "$wmb_upkeep_card_fuel", "...", WardColorPalette.TextMuted, out _setFuelBadge);
            _doorRow = WardUIFactory.CreateBadgeRow(cardProtections, "$wmb_perm_upkeep_autodoors_name", "...", WardColorPalette.TextMuted, out _setDoorBadge);
            _comfortRow = WardUIFactory.CreateBadgeRow(cardProtections, "$wmb_defenses_max_comfort", "...", WardColorPalette.TextMuted, out _setComfortBadge);
            _portalRow = WardUIFactory.CreateBadgeRow(cardProtections, "$wmb_overview_badge_portal", "...", WardColorPalette.TextMuted, out _setPortalBadge);
            
            // Its setter is discarded because the badge keeps "-"; only the row's visibility
            // changes later.
            _noProtectionsRow = WardUIFactory.CreateBadgeRow(cardProtections, "$wmb_overview_no_attunements".Localize(), "-", WardColorPalette.TextMuted, out Action<string, Color> _);
        }

        /// <summary>
        /// Replaces any ward bound earlier and redraws at once.
        /// </summary>
        public void Bind(PrivateArea ward)
        {
            _ward = ward;
            Refresh();
        }

        public void Refresh()
        {
            // With no ward or no valid network view, the tab keeps whatever it showed last.
            if (_ward == null || _ward.m_nview == null || !_ward.m_nview.IsValid()) return;

            var zdo = _ward.m_nview.GetZDO();
            // Without a local player, ID 0 is used for every permission and unlock check below.
            long playerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

            WardRole role = WardPermissions.GetPlayerRole(zdo, playerId);

            // A ward with no custom name shows the localized default name.
            string customName = zdo.GetString(WardZdoKeys.CustomName, "$wmb_default_ward_name".Localize());
            _currentEnteredName = customName;
            bool canRename = WardRoleManager.CanPerform(zdo, playerId, "core.rename");
            _setNameInput?.Invoke(customName, canRename);

            long ownerUid = zdo.GetLong(ZDOVars.s_creator, 0L);
            // Fallback chain: a stored creator name wins; if there is none, creator ID 12345 shows
            // "ID: 12345" and creator ID 0 shows "Unknown".
            string ownerNamePlaceholder = ownerUid != 0L ? $"ID: {ownerUid}" : "Unknown";
            string ownerName = zdo.GetString(ZDOVars.s_creatorName, ownerNamePlaceholder);
            
            // A missing type reads as Main, which adds no tag; only SubWard and Extension get a
            // coloured suffix.
            WardType type = (WardType)zdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main);
            string ownerDisplay = ownerName;
            if (type == WardType.SubWard)
            {
                ownerDisplay += " <color=#93c5fd>(" + "$wmb_ward_type_subward".Localize() + ")</color>";
            }
            else if (type == WardType.Extension)
            {
                ownerDisplay += " <color=#fcd34d>(" + "$wmb_ward_type_extension".Localize() + ")</color>";
            }
            
            _setOwnerBadge?.Invoke(ownerDisplay, WardColorPalette.ValheimBeige);

            bool isAdmin = WardPermissions.IsAdmin(playerId);
            // Manager and every role ranked above it are shown in amber. Lower roles are shown
            // in ice blue. This relies on the enum order of WardRole.
            Color clearanceColor = role >= WardRole.Manager 
                ? WardColorPalette.GoldAmber 
                : WardColorPalette.IceBlue;

            // The role name goes in brackets; for a server admin a smaller red second line is
            // added, and the colour still depends only on role.
            string roleString = $"[ {WardRoleManager.GetRoleName(role).Localize()} ]";
            if (isAdmin)
            {
                roleString += $"\n<size=80%><color=#f87171>[Server Admin]</color></size>";
            }

            _setRoleBadge?.Invoke(roleString, clearanceColor);

            // The power state feeds the power row, the tames badge and the comfort badge.
            bool isEnabled = _ward.IsEnabled();
            string powerText = isEnabled ? $"● {"$wmb_active".Localize()}" : $"○ {"$wmb_inactive".Localize()}";
            Color powerColor = isEnabled ? WardColorPalette.RunicGreen : WardColorPalette.DangerRed;
            string powerBtn = isEnabled ? "$wmb_deactivate".Localize() : "$wmb_activate".Localize();

            bool canToggle = WardRoleManager.CanPerform(zdo, playerId, "core.power");
            _setPowerRow?.Invoke(powerText, powerColor, powerBtn, canToggle);

            // Removes the previous rows first; the null check skips rows that Unity has already
            // destroyed.
            for (int i = 0; i < _grantedRows.Count; i++)
            {
                if (_grantedRows[i] != null) UnityEngine.Object.Destroy(_grantedRows[i]);
            }
            _grantedRows.Clear();

            List<FeaturePermission> granted = WardRoleManager.GetGrantedPermissions(zdo, playerId);
            // With zero granted permissions the whole card is hidden, not left empty.
            if (_grantedCardRoot != null)
            {
                _grantedCardRoot.SetActive(granted.Count > 0);
            }

            for (int i = 0; i < granted.Count; i++)
            {
                var perm = granted[i];
                var row = WardUIFactory.CreateBadgeRow(_grantedContainer, perm.DisplayName.Localize(), "✔  " + WardRoleManager.GetCategoryDisplayName(perm.Category).Localize(), WardColorPalette.RunicGreen, out _);
                _grantedRows.Add(row);
            }

            // Counts the protection rows that end up visible, comfort included, so the placeholder
            // can be shown when none are.
            int unlockedProtectionsCount = 0;

            // Captures zdo, playerId and the counter; a locked feature has its row hidden and its
            // badge left untouched.
            void UpdateGatedPerk(GameObject row, WardFeature feature, Action<string, Color> badgeSetter, bool isActive)
            {
                bool unlocked = WardProgressionService.IsFeatureUnlocked(zdo, feature, playerId);
                if (row != null) row.SetActive(unlocked);

                if (unlocked)
                {
                    unlockedProtectionsCount++;
                    UpdatePerkBadge(badgeSetter, isActive);
                }
            }

            // Keys that are missing default differently: regen, death-skill shield and food freeze
            // count as active, and the rest count as inactive.
            UpdateGatedPerk(_weatherRoofRow, WardFeature.WeatherRoof, _setWeatherRoofBadge, zdo.GetBool(WardZdoKeys.WeatherRoof, false));
            UpdateGatedPerk(_regenRow, WardFeature.RegenBoost, _setRegenBadge, zdo.GetBool(WardZdoKeys.RegenBoost, true));
            UpdateGatedPerk(_deathSkillRow, WardFeature.DeathSkillShield, _setDeathSkillBadge, zdo.GetBool(WardZdoKeys.DeathSkillShield, true));
            UpdateGatedPerk(_foodFreezeRow, WardFeature.FoodFreeze, _setFoodFreezeBadge, zdo.GetBool(WardZdoKeys.FoodFreeze, true));
            UpdateGatedPerk(_ghostBaseRow, WardFeature.GhostBase, _setGhostBaseBadge, zdo.GetBool(WardZdoKeys.GhostBase, false));
            UpdateGatedPerk(_raidRow, WardFeature.RaidSuppression, _setRaidBadge, zdo.GetBool(WardZdoKeys.RaidSuppress, false));
            UpdateGatedPerk(_spawnRow, WardFeature.SpawnSuppression, _setSpawnBadge, zdo.GetBool(WardZdoKeys.SpawnSuppress, false));
            // No stored toggle is read for tames; the badge simply follows whether the ward is
            // powered.
            UpdateGatedPerk(_tamesRow, WardFeature.ProtectTames, _setTamesBadge, isEnabled);
            UpdateGatedPerk(_repairRow, WardFeature.AreaRepair, _setRepairBadge, zdo.GetBool(WardZdoKeys.RepairEnabled, false));
            UpdateGatedPerk(_fuelRow, WardFeature.AutoFuel, _setFuelBadge, zdo.GetBool(WardZdoKeys.AutoFuelEnabled, false));
            UpdateGatedPerk(_doorRow, WardFeature.AutoCloseDoors, _setDoorBadge, zdo.GetBool(WardZdoKeys.AutoCloseDoors, false));

            // Handled inline because an active comfort badge shows the ward's comfort level
            // instead of the plain active text.
            bool comfortUnlocked = WardProgressionService.IsFeatureUnlocked(zdo, WardFeature.MaxComfort, playerId);
            if (_comfortRow != null) _comfortRow.SetActive(comfortUnlocked);
            if (comfortUnlocked)
            {
                unlockedProtectionsCount++;
                // Needs both the stored toggle and a powered ward; with the toggle on but the ward
                // off, the badge shows the disabled cross.
                bool isComfortActive = zdo.GetBool(WardZdoKeys.MaxComfort, false) && isEnabled;
                if (isComfortActive)
                {
                    int level = WardComfortService.GetWardComfort(_ward);
                    _setComfortBadge?.Invoke($"✔  {"$wmb_overview_lvl".Localize()} {level}", WardColorPalette.RunicGreen);
                }
                else
                {
                    UpdatePerkBadge(_setComfortBadge, false);
                }
            }
            
            // The portal row is placed last, so it is counted before the placeholder check.
            UpdateGatedPerk(_portalRow, WardFeature.PortalAccess, _setPortalBadge, zdo.GetBool(WardZdoKeys.PortalAccess, false));
            
            if (_noProtectionsRow != null)
            {
                // For example, if all thirteen features are locked the count stays 0 and only the
                // placeholder is shown.
                _noProtectionsRow.SetActive(unlockedProtectionsCount == 0);
            }
        }

        /// <summary>
        /// Checks the power permission again when clicked instead of relying on how the button
        /// looked at the last Refresh.
        /// </summary>
        private void OnTogglePowerClicked()
        {
            if (_ward == null || _ward.m_nview == null || !_ward.m_nview.IsValid()) return;
            
            long playerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            
            bool canToggle = WardRoleManager.CanPerform(_ward.m_nview.GetZDO(), playerId, "core.power");
            if (!canToggle) return;

            // Sends the request with the player's ID; the new state is not read straight away.
            _ward.m_nview.InvokeRPC("ToggleEnabled", playerId);
            
            // Needs a live window to host the coroutine; without one the tab stays as it was until
            // the next Refresh.
            if (WardMainWindow.Instance != null)
            {
                WardMainWindow.Instance.StartCoroutine(DelayedRefresh());
            }
        }

        private IEnumerator DelayedRefresh()
        {
            // Waits 0.15 seconds so the reread happens after the RPC has had a moment to take
            // effect.
            yield return new WaitForSeconds(0.15f);
            Refresh();
        }

        /// <summary>
        /// Shows a green check for active and a muted cross for disabled; a null setter, from an
        /// unbuilt row, is ignored.
        /// </summary>
        private static void UpdatePerkBadge(Action<string, Color> badgeSetter, bool isActive)
        {
            if (badgeSetter == null) return;
            if (isActive)
            {
                badgeSetter("✔  " + "$wmb_active".Localize(), WardColorPalette.RunicGreen);
            }
            else
            {
                badgeSetter("✖  " + "$wmb_disabled".Localize(), WardColorPalette.TextMuted);
            }
        }

        /// <summary>
        /// Called by the identity card's save button with the raw input text.
        /// </summary>
        private void OnSaveNameClicked(string newName)
        {
            if (_ward == null || _ward.m_nview == null || !_ward.m_nview.IsValid()) return;

            long playerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            var zdo = _ward.m_nview.GetZDO();

            // Checks the rename permission again, so a click without the right does nothing.
            if (!WardRoleManager.CanPerform(zdo, playerId, "core.rename")) return;

            // Null counts as empty and surrounding whitespace is removed, so "  Hall " becomes
            // "Hall" and "   " becomes the default name.
            string trimmedName = (newName ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(trimmedName)) trimmedName = "$wmb_default_ward_name".Localize();
            _currentEnteredName = trimmedName;

            // Sends the rename by the ZDO's ID through the network router; the tab is not
            // refreshed here.
            WardNetworkRouter.SendRenameWard(zdo.m_uid, trimmedName);
        }
    }
}
