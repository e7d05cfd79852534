/*
 * Builds a two-column ward management tab and keeps it in step with the ward's stored role
 * definitions. The left column lists roles from highest to lowest level, with add, move, rename
 * and delete actions. The right column shows every unlocked permission for the selected role,
 * grouped by category. Build creates the layout once, Bind attaches a ward, and Refresh tears down
 * and rebuilds both columns from the ward's ZDO. Every edit changes the shared role objects,
 * writes them through SaveAndBroadcast, then calls Refresh again. One hover tooltip is created on
 * first use and reused. It is positioned beside the main panel whenever a row is hovered or the
 * right column scrolls.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using WardMeBruh.Models;
using WardMeBruh.Services;
using WardMeBruh.UI.Elements;

namespace WardMeBruh.UI.Tabs
{
    /// <summary>
    /// Build must run before Bind, because Refresh places its cards into the containers and root
    /// that Build creates.
    /// </summary>
    public class TabManagement
    {
        private GameObject _root;
        /// <summary>
        /// Null until Build has run.
        /// </summary>
        public GameObject Root => _root;

        /// <summary>
        /// Set by Bind. Refresh, the permission view and SaveAndBroadcast each stop early when this
        /// ward or its network view is missing or invalid.
        /// </summary>
        private PrivateArea _ward;

        private Transform _leftContainer;
        private Transform _rightContainer;
        /// <summary>
        /// Survives refreshes and starts at Manager. Refresh swaps it for the last stored role when
        /// the id no longer exists. The move, rename and delete handlers all act on whichever role
        /// this id names at click time.
        /// </summary>
        private int _selectedRoleId = (int)WardRole.Manager;

        /// <summary>
        /// Holds the top-level card objects created for each column, so ClearLeft and ClearRight
        /// can destroy exactly those on every refresh. The tooltip is not tracked here.
        /// </summary>
        private readonly List<GameObject> _leftPanelCards = new List<GameObject>();
        private readonly List<GameObject> _rightPanelCards = new List<GameObject>();
        /// <summary>
        /// Built lazily by EnsureHoverTooltip and kept for the life of the tab.
        /// </summary>
        private GameObject _hoverTooltip;
        private TextMeshProUGUI _tooltipTitle;
        private TextMeshProUGUI _tooltipDesc;
        private RectTransform _tooltipRt;
        /// <summary>
        /// The row the tooltip currently belongs to. The scroll listener uses it to reposition the
        /// tooltip, and HideHoverTooltip clears it.
        /// </summary>
        private RectTransform _lastTargetRow;

        public void Build(Transform parent)
        {
            // The root stretches over its parent with zero offsets, so the tab fills whatever area
            // it is given.
            _root = new GameObject("Tab_Management", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            RectTransform rootRT = _root.GetComponent<RectTransform>();
            rootRT.anchorMin = Vector2.zero;
            rootRT.anchorMax = Vector2.one;
            rootRT.offsetMin = Vector2.zero;
            rootRT.offsetMax = Vector2.zero;

            // Left panel: roles list
            GameObject leftPanel = new GameObject("LeftPanel", typeof(RectTransform));
            leftPanel.transform.SetParent(_root.transform, false);
            RectTransform lpRt = leftPanel.GetComponent<RectTransform>();
            // Anchored to the left edge at full height. With a zero left offset and a right offset
            // of 230, the column is a fixed 230 units wide.
            lpRt.anchorMin = new Vector2(0f, 0f);
            lpRt.anchorMax = new Vector2(0f, 1f);
            lpRt.pivot = new Vector2(0f, 0.5f);
            lpRt.offsetMin = new Vector2(0f, 0f);
            lpRt.offsetMax = new Vector2(230f, 0f);
            WardUIFactory.CreateScrollArea(leftPanel.transform, out _leftContainer);

            // Right panel: permission view
            GameObject rightPanel = new GameObject("RightPanel", typeof(RectTransform));
            rightPanel.transform.SetParent(_root.transform, false);
            RectTransform rpRt = rightPanel.GetComponent<RectTransform>();
            // Stretches across the parent but starts 240 units from the left, which leaves a
            // 10-unit gap after the 230-wide left column.
            rpRt.anchorMin = new Vector2(0f, 0f);
            rpRt.anchorMax = new Vector2(1f, 1f);
            rpRt.pivot = new Vector2(1f, 0.5f);
            rpRt.offsetMin = new Vector2(240f, 0f);
            rpRt.offsetMax = new Vector2(0f, 0f);
            WardUIFactory.CreateScrollArea(rightPanel.transform, out _rightContainer);

            // The search includes inactive children. The listener only repositions while the
            // tooltip is visible and attached to a row, so the tooltip follows its row as the list
            // scrolls and hides once the row leaves the viewport.
            ScrollRect rightScrollRect = rightPanel.GetComponentInChildren<ScrollRect>(true);
            if (rightScrollRect != null)
            {
                rightScrollRect.onValueChanged.AddListener((pos) => {
                    if (_hoverTooltip != null && _hoverTooltip.activeSelf && _lastTargetRow != null)
                    {
                        UpdateHoverTooltipPosition(_lastTargetRow);
                    }
                });
            }
        }

        public void Bind(PrivateArea ward)
        {
            // Replacing the ward rebuilds both columns immediately.
            _ward = ward;
            Refresh();
        }

        public void Refresh()
        {
            // The tooltip may point at a row that is about to be destroyed, so it is hidden first.
            HideHoverTooltip();

            // The vertical position is captured before the cards are destroyed and rebuilt,
            // because rebuilding changes the content height. The value 1 means the top of the
            // list.
            ScrollRect rightScrollRect = _rightContainer != null ? _rightContainer.GetComponentInParent<ScrollRect>() : null;
            float savedPos = rightScrollRect != null ? rightScrollRect.verticalNormalizedPosition : 1f;

            ClearLeft();
            ClearRight();
            // Both columns have already been cleared, so an invalid ward leaves the tab empty
            // instead of showing stale roles.
            if (_ward == null || _ward.m_nview == null || !_ward.m_nview.IsValid()) return;

            ZDO zdo = _ward.m_nview.GetZDO();
            // Falls back to 0 when there is no local player.
            long playerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

            // Governance rights come either from a role permission on this ward or from admin
            // status. This flag gates the action card and the permission toggles.
            bool canManageGovernance = WardRoleManager.CanPerform(zdo, playerId, "personnel.governance") || WardPermissions.IsAdmin(playerId);

            // Load roles from ZDO
            List<WardRoleDefinition> roles = WardRoleManager.GetRoleDefinitions(zdo);
            // The selected role may have vanished, for example after a delete or an update from
            // another player. If so, the last role in stored order is selected. With an empty list
            // the id is left as it is and nothing is shown as selected.
            bool activeRoleExists = false;
            for (int i = 0; i < roles.Count; i++)
            {
                if (roles[i].Id == _selectedRoleId)
                {
                    activeRoleExists = true;
                    break;
                }
            }
            if (!activeRoleExists && roles.Count > 0)
                _selectedRoleId = roles[roles.Count - 1].Id;

            // Build left panel
            BuildRoleList(roles, canManageGovernance);

            // Build right panel
            BuildPermissionsView(roles, canManageGovernance);

            // Applied after both columns are rebuilt so that newly created text follows the
            // window's current font size mode.
            if (WardMainWindow.Instance != null)
                WardMainWindow.ApplyFontSizeToHierarchy(_root, WardMainWindow.Instance.CurrentFontSizeMode);

            // The coroutine is started on the main window, because this class is not a
            // MonoBehaviour and cannot run one itself.
            if (rightScrollRect != null && WardMainWindow.Instance != null)
                WardMainWindow.Instance.StartCoroutine(RestoreScroll(rightScrollRect, savedPos));
        }

        private static System.Collections.IEnumerator RestoreScroll(ScrollRect sr, float pos)
        {
            // Waits one frame because Unity defers Destroy to the end of the frame and layout
            // groups recalculate later. A position set straight away would be measured against the
            // old content height.
            yield return null;
            if (sr != null)
                sr.verticalNormalizedPosition = pos;
        }

        // ========================================================
        //  LEFT PANEL: Hierarchy List & Actions
        // ========================================================

        private void BuildRoleList(List<WardRoleDefinition> roles, bool canManageGovernance)
        {
            Transform rolesCard = WardUIFactory.CreateCard(_leftContainer, "$wmb_mgmt_card_hierarchy");
            // The returned transform is the card's inner content. Its grandparent is the object
            // that gets tracked and destroyed on clear.
            _leftPanelCards.Add(rolesCard.parent.parent.gameObject);
            VerticalLayoutGroup rolesVLG = rolesCard.GetComponent<VerticalLayoutGroup>();
            if (rolesVLG != null)
            {
                rolesVLG.spacing = 4f;
                rolesVLG.padding = new RectOffset(4, 4, 4, 4);
            }

            // Sort roles by level (descending, Owner top)
            List<WardRoleDefinition> sortedRoles = new List<WardRoleDefinition>(roles);
            // Sorts a copy from highest level to lowest, so the caller's list keeps its stored
            // order.
            sortedRoles.Sort((a, b) => b.Level.CompareTo(a.Level));

            for (int i = 0; i < sortedRoles.Count; i++)
            {
                WardRoleDefinition role = sortedRoles[i];
                // The id is copied into a local declared inside the loop, so each button's click
                // handler keeps its own role's id.
                int roleId = role.Id;
                bool isSelected = role.Id == _selectedRoleId;

                string dispName = role.Name.Localize();
                GameObject btnRole = GUIManager.Instance.CreateButton(
                    text: dispName,
                    parent: rolesCard,
                    anchorMin: Vector2.zero,
                    anchorMax: Vector2.zero,
                    position: Vector2.zero,
                    width: 200f,
                    height: 32f);

                LayoutElement lElem = btnRole.AddComponent<LayoutElement>();
                lElem.minHeight = 32f;
                lElem.preferredHeight = 32f;
                lElem.flexibleWidth = 1f;

                Button btn = btnRole.GetComponent<Button>();
                Image img = btnRole.GetComponent<Image>();

                // The selected role gets orange text on an orange background. All other roles use
                // normal text on the card border colour.
                WardUIFactory.SetupButtonText(btnRole, dispName, 13f, 
                    isSelected ? WardColorPalette.ValheimOrange : WardColorPalette.TextNormal, 
                    TextAlignmentOptions.Center, true);

                if (isSelected)
                {
                    img.color = WardColorPalette.ValheimOrange;
                }
                else
                {
                    img.color = WardColorPalette.CardBorder;
                }

                // A click only changes the selection and rebuilds both columns. Nothing is saved.
                btn.onClick.AddListener(() =>
                {
                    _selectedRoleId = roleId;
                    Refresh();
                });
            }

            // Role actions (add, delete, move) if player can manage
            if (canManageGovernance)
            {
                Transform actionsCard = WardUIFactory.CreateCard(_leftContainer, "$wmb_mgmt_card_actions");
                _leftPanelCards.Add(actionsCard.parent.parent.gameObject);
                VerticalLayoutGroup actVLG = actionsCard.GetComponent<VerticalLayoutGroup>();
                if (actVLG != null)
                {
                    actVLG.spacing = 6f;
                    actVLG.padding = new RectOffset(4, 4, 4, 4);
                }

                // Add Custom Role Button
                GameObject btnAdd = GUIManager.Instance.CreateButton(
                    text: "$wmb_mgmt_add_role".Localize(),
                    parent: actionsCard,
                    anchorMin: Vector2.zero,
                    anchorMax: Vector2.zero,
                    position: Vector2.zero,
                    width: 200f,
                    height: 30f);

                LayoutElement aLe = btnAdd.AddComponent<LayoutElement>();
                aLe.minHeight = 30f;
                aLe.preferredHeight = 30f;
                aLe.flexibleWidth = 1f;
                WardUIFactory.SetupButtonText(btnAdd, "$wmb_mgmt_add_role".Localize(), 12f, null, TextAlignmentOptions.Center, true);
                // The handler receives the same list the view was built from, and it is changed in
                // place.
                btnAdd.GetComponent<Button>().onClick.AddListener(() => OnAddCustomRole(roles));

                // Reorder controls for roles between the top and bottom ranks
                int selectedIndex = -1;
                // The index is -1 when the selected role is not in the list, and then neither move
                // button is shown.
                for (int i = 0; i < sortedRoles.Count; i++)
                {
                    if (sortedRoles[i].Id == _selectedRoleId)
                    {
                        selectedIndex = i;
                        break;
                    }
                }

                // With n roles, Move Up appears for indexes 2 to n-2 and Move Down for indexes 1
                // to n-3. The top and bottom ranks never move, and nothing can be moved into their
                // slots. With six roles, index 1 can only move down, index 4 can only move up, and
                // indexes 2 and 3 can do both.
                bool canMoveUp = selectedIndex > 0 && selectedIndex < sortedRoles.Count - 1 && selectedIndex > 1;
                bool canMoveDown = selectedIndex > 0 && selectedIndex < sortedRoles.Count - 1 && selectedIndex < sortedRoles.Count - 2;

                if (canMoveUp)
                {
                    GameObject btnMoveUp = GUIManager.Instance.CreateButton(
                        text: "$wmb_mgmt_move_up".Localize(),
                        parent: actionsCard,
                        anchorMin: Vector2.zero,
                        anchorMax: Vector2.zero,
                        position: Vector2.zero,
                        width: 200f,
                        height: 28f);
                    LayoutElement muLe = btnMoveUp.AddComponent<LayoutElement>();
                    muLe.minHeight = 28f;
                    muLe.preferredHeight = 28f;
                    muLe.flexibleWidth = 1f;
                    WardUIFactory.SetupButtonText(btnMoveUp, "$wmb_mgmt_move_up".Localize(), 11f, null, TextAlignmentOptions.Center, true);
                    // A delta of 1 moves the role one place toward the top (a higher level). A
                    // delta of -1 moves it one place toward the bottom.
                    btnMoveUp.GetComponent<Button>().onClick.AddListener(() => OnMoveRole(roles, 1));
                }

                if (canMoveDown)
                {
                    GameObject btnMoveDown = GUIManager.Instance.CreateButton(
                        text: "$wmb_mgmt_move_down".Localize(),
                        parent: actionsCard,
                        anchorMin: Vector2.zero,
                        anchorMax: Vector2.zero,
                        position: Vector2.zero,
                        width: 200f,
                        height: 28f);
                    LayoutElement mdLe = btnMoveDown.AddComponent<LayoutElement>();
                    mdLe.minHeight = 28f;
                    mdLe.preferredHeight = 28f;
                    mdLe.flexibleWidth = 1f;
                    WardUIFactory.SetupButtonText(btnMoveDown, "$wmb_mgmt_move_down".Localize(), 11f, null, TextAlignmentOptions.Center, true);
                    btnMoveDown.GetComponent<Button>().onClick.AddListener(() => OnMoveRole(roles, -1));
                }

                // Rename & Delete buttons for custom ranks (ID >= 100)
                if (_selectedRoleId >= 100)
                {
                    GameObject btnRename = GUIManager.Instance.CreateButton(
                        text: "$wmb_mgmt_rename_role".Localize(),
                        parent: actionsCard,
                        anchorMin: Vector2.zero,
                        anchorMax: Vector2.zero,
                        position: Vector2.zero,
                        width: 200f,
                        height: 28f);
                    LayoutElement reLe = btnRename.AddComponent<LayoutElement>();
                    reLe.minHeight = 28f;
                    reLe.preferredHeight = 28f;
                    reLe.flexibleWidth = 1f;
                    WardUIFactory.SetupButtonText(btnRename, "$wmb_mgmt_rename_role".Localize(), 11f, null, TextAlignmentOptions.Center, true);
                    btnRename.GetComponent<Button>().onClick.AddListener(() => OnRenameCustomRole(roles));

                    GameObject btnDelete = GUIManager.Instance.CreateButton(
                        text: "$wmb_mgmt_delete_role".Localize(),
                        parent: actionsCard,
                        anchorMin: Vector2.zero,
                        anchorMax: Vector2.zero,
                        position: Vector2.zero,
                        width: 200f,
                        height: 28f);
                    LayoutElement deLe = btnDelete.AddComponent<LayoutElement>();
                    deLe.minHeight = 28f;
                    deLe.preferredHeight = 28f;
                    deLe.flexibleWidth = 1f;
                    WardUIFactory.SetupButtonText(btnDelete, "$wmb_mgmt_delete_role".Localize(), 11f, WardColorPalette.DangerRed, TextAlignmentOptions.Center, true);
                    Button delBtn = btnDelete.GetComponent<Button>();
                    Image delImg = btnDelete.GetComponent<Image>();
                    // The dark red fill marks this as the destructive action.
                    if (delImg != null) delImg.color = new Color(0.5f, 0.15f, 0.15f);
                    delBtn.onClick.AddListener(() => OnDeleteCustomRole(roles));
                }
            }
        }

        // ========================================================
        //  RIGHT PANEL: Feature Permission Escalation List
        // ========================================================

        private void BuildPermissionsView(List<WardRoleDefinition> roles, bool canManageGovernance)
        {
            if (_ward == null || _ward.m_nview == null || !_ward.m_nview.IsValid()) return;
            // Unlock checks read the effective ward's ZDO, while the role definitions come from
            // this ward's own ZDO.
            ZDO parentZdo = WardQueryService.GetEffectiveWardZdo(_ward.m_nview.GetZDO());
            if (parentZdo == null || !parentZdo.IsValid()) return;

            long playerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

            WardRoleDefinition selectedRole = null;
            for (int i = 0; i < roles.Count; i++)
            {
                if (roles[i].Id == _selectedRoleId)
                {
                    selectedRole = roles[i];
                    break;
                }
            }

            // Nothing is drawn when the selected id matches no role, for example when the role
            // list is empty.
            if (selectedRole == null) return;

            // Group permissions by category order
            WardCapabilityCategory[] cats =
            {
                WardCapabilityCategory.Core,
                WardCapabilityCategory.Access,
                WardCapabilityCategory.Defenses,
                WardCapabilityCategory.Upkeep,
                WardCapabilityCategory.Personnel,
                WardCapabilityCategory.External
            };

            string[] catTitles =
            {
                "$wmb_cat_core",
                "$wmb_cat_access",
                "$wmb_cat_defenses",
                "$wmb_cat_upkeep",
                "$wmb_cat_personnel",
                "$wmb_cat_external"
            };

            for (int c = 0; c < cats.Length; c++)
            {
                List<FeaturePermission> perms = WardRoleManager.GetPermissionsByCategory(cats[c]);
                // Categories with no permissions, or with none unlocked on the effective ward, are
                // skipped so no empty card appears.
                if (perms.Count == 0) continue;

                List<FeaturePermission> unlockedPerms = new List<FeaturePermission>();
                for (int p = 0; p < perms.Count; p++)
                {
                    FeaturePermission perm = perms[p];
                    if (WardRoleManager.IsPermissionFeatureUnlocked(parentZdo, perm.Id, playerId))
                    {
                        unlockedPerms.Add(perm);
                    }
                }

                if (unlockedPerms.Count == 0) continue;

                Transform card = WardUIFactory.CreateCard(_rightContainer, catTitles[c]);
                _rightPanelCards.Add(card.parent.parent.gameObject);

                for (int i = 0; i < unlockedPerms.Count; i++)
                {
                    FeaturePermission perm = unlockedPerms[i];
                    CreatePermissionRow(card, roles, selectedRole, perm, canManageGovernance);
                }
            }
        }

        private void CreatePermissionRow(Transform parent, List<WardRoleDefinition> roles, WardRoleDefinition selectedRole, FeaturePermission perm, bool canManageGovernance)
        {
            // Inheritance is worked out from the whole role list, and inheritedFrom names the
            // source role. An explicit grant is read from the selected role alone.
            bool isInherited = WardRoleManager.IsPermissionInherited(roles, selectedRole.Id, perm.Id, out string inheritedFrom);
            bool isGranted = selectedRole.HasExplicitPermission(perm.Id);

            // Owner (ID 3) is treated as superadmin and has total autonomy.
            bool isOwner = selectedRole.Id == (int)WardRole.Owner;

            // Parent Row Container
            GameObject row = new GameObject("Perm_" + perm.Id, typeof(RectTransform), typeof(Image), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            row.transform.SetParent(parent, false);
            LayoutElement rowLE = row.GetComponent<LayoutElement>();
            rowLE.minHeight = 36f;
            rowLE.preferredHeight = 36f;
            rowLE.flexibleWidth = 1f;
            // After SetParent, childCount includes this row. Its parity therefore flips with each
            // added row, which gives alternating stripe colours.
            row.GetComponent<Image>().color = parent.childCount % 2 == 1 ? WardColorPalette.RowOdd : WardColorPalette.RowEven;

            HorizontalLayoutGroup hlg = row.GetComponent<HorizontalLayoutGroup>();
            hlg.padding = new RectOffset(10, 10, 4, 4);
            hlg.spacing = 8f;
            hlg.childControlWidth = true;
            hlg.childControlHeight = true;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;
            hlg.childAlignment = TextAnchor.MiddleLeft;

            // 1. Permission name label (expandable)
            GameObject labelObj = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement), typeof(WardTextElement));
            labelObj.transform.SetParent(row.transform, false);
            LayoutElement lblLE = labelObj.GetComponent<LayoutElement>();
            // The label takes the remaining width with a floor of 280 units, while the status
            // button stays fixed at 175.
            lblLE.minWidth = 280f;
            lblLE.preferredWidth = 360f;
            lblLE.flexibleWidth = 1f;
            lblLE.minHeight = 28f;
            lblLE.preferredHeight = 28f;

            TextMeshProUGUI txt = labelObj.GetComponent<TextMeshProUGUI>();
            txt.text = perm.DisplayName.Localize();
            txt.font = UIFonts.GetPrimaryFont();
            txt.fontSize = 13f;
            txt.color = WardColorPalette.ValheimBeige;
            txt.alignment = TextAlignmentOptions.MidlineLeft;
            // Long names are cut with an ellipsis, and the full text can be read in the hover
            // tooltip.
            txt.overflowMode = TextOverflowModes.Ellipsis;
            txt.textWrappingMode = TextWrappingModes.Normal;
            labelObj.GetComponent<WardTextElement>().baseFontSize = 13;

            // The trigger is attached to the whole row and is handed the permission and this tab.
            RowHoverTooltipTrigger trigger = row.AddComponent<RowHoverTooltipTrigger>();
            trigger.Permission = perm;
            trigger.Tab = this;

            // 2. Toggle / Status button (fixed-width)
            GameObject btnObj = GUIManager.Instance.CreateButton(
                text: "...",
                parent: row.transform,
                anchorMin: Vector2.zero,
                anchorMax: Vector2.zero,
                position: Vector2.zero,
                width: 175f,
                height: 28f);

            LayoutElement toggleLE = btnObj.AddComponent<LayoutElement>();
            toggleLE.minWidth = 175f;
            toggleLE.preferredWidth = 175f;
            toggleLE.minHeight = 28f;
            toggleLE.preferredHeight = 28f;
            toggleLE.flexibleWidth = 0f;

            Button btn = btnObj.GetComponent<Button>();
            Image btnImg = btnObj.GetComponent<Image>();
            
            TextMeshProUGUI btnTmp = WardUIFactory.SetupButtonText(btnObj, "...", 10f, null, TextAlignmentOptions.Center, true);

            // Status is decided by the first matching case: owner, then inherited, then explicit
            // grant, then not granted. An inherited permission shows as inherited even if it is
            // also granted explicitly, and it cannot be toggled from this row.
            if (isOwner)
            {
                // Owner is active regardless of role configuration
                if (btnTmp != null)
                {
                    btnTmp.text = "✔ " + WardLocalizationExtensions.Localize("$wmb_mgmt_owner_authority");
                    btnTmp.color = new Color(0.85f, 0.75f, 0.45f);
                }
                btnImg.color = new Color(0.20f, 0.18f, 0.14f);
                // Owner and inherited buttons stay clickable only to show a centre-screen message.
                // They change nothing.
                btn.interactable = true;
                btn.onClick.AddListener(() => {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, WardLocalizationExtensions.Localize("$wmb_mgmt_owner_authority"), 0, null);
                });
            }
            else if (isInherited)
            {
                // Highlighted inherited from parent rank
                if (btnTmp != null)
                {
                    btnTmp.text = $"✔ {WardLocalizationExtensions.Localize("$wmb_mgmt_inherited")} ({WardLocalizationExtensions.Localize(inheritedFrom)})";
                    btnTmp.color = new Color(0.65f, 0.72f, 0.8f);
                }
                btnImg.color = new Color(0.18f, 0.22f, 0.28f);
                btn.interactable = true;
                btn.onClick.AddListener(() => {
                    string msgStr = string.Format(WardLocalizationExtensions.Localize("$wmb_mgmt_inherited") + " ({0})", WardLocalizationExtensions.Localize(inheritedFrom));
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, msgStr, 0, null);
                });
            }
            else if (isGranted)
            {
                // Explicitly granted on this role
                if (btnTmp != null)
                {
                    btnTmp.text = "✔ " + WardLocalizationExtensions.Localize("$wmb_mgmt_granted");
                    btnTmp.color = new Color(0.9f, 1f, 0.9f);
                }
                btnImg.color = new Color(0.1f, 0.4f, 0.2f);
                // The grant and revoke toggles are clickable only with governance rights.
                btn.interactable = canManageGovernance;
                btn.onClick.AddListener(() => {
                    // This changes the role object shared with the roles list, saves the whole
                    // list and rebuilds. The row then shows whatever status the new data gives,
                    // which can be inherited.
                    selectedRole.RemovePermission(perm.Id);
                    SaveAndBroadcast(roles);
                    Refresh();
                });
            }
            else
            {
                // Not granted
                if (btnTmp != null)
                {
                    btnTmp.text = "✖ " + WardLocalizationExtensions.Localize("$wmb_mgmt_not_granted");
                    btnTmp.color = WardColorPalette.TextMuted;
                }
                btnImg.color = new Color(0.14f, 0.14f, 0.14f);
                btn.interactable = canManageGovernance;
                btn.onClick.AddListener(() => {
                    selectedRole.AddPermission(perm.Id);
                    SaveAndBroadcast(roles);
                    Refresh();
                });
            }
        }

        public void ShowHoverTooltip(FeaturePermission perm, RectTransform rowRt)
        {
            // Does nothing if either argument is null.
            if (perm == null || rowRt == null) return;
            EnsureHoverTooltip();

            // Remembered so that scrolling can reposition the tooltip against this row.
            _lastTargetRow = rowRt;

            _tooltipTitle.text = perm.DisplayName.Localize();
            _tooltipDesc.text = perm.Description.Localize();
            if (WardMainWindow.Instance != null)
                WardMainWindow.ApplyFontSizeToHierarchy(_hoverTooltip, WardMainWindow.Instance.CurrentFontSizeMode);

            // The tooltip is positioned before it is activated, so it does not appear for a frame
            // at its old spot.
            UpdateHoverTooltipPosition(rowRt);

            _hoverTooltip.SetActive(true);
            // Moving it to the last sibling draws it above every other child of its parent.
            _hoverTooltip.transform.SetAsLastSibling();
        }

        public void UpdateHoverTooltipPosition(RectTransform rowRt = null)
        {
            // With no argument, the row from the last ShowHoverTooltip is used.
            if (rowRt == null) rowRt = _lastTargetRow;
            if (_hoverTooltip == null || _tooltipRt == null || rowRt == null) return;

            ScrollRect scroll = _rightContainer != null ? _rightContainer.GetComponentInParent<ScrollRect>() : null;
            if (scroll != null && scroll.viewport != null)
            {
                Vector3[] viewportCorners = new Vector3[4];
                scroll.viewport.GetWorldCorners(viewportCorners);
                Vector3[] rowCorners = new Vector3[4];
                rowRt.GetWorldCorners(rowCorners);
                // The tooltip is hidden when the row's top is below the viewport's bottom, or the
                // row's bottom is above the viewport's top. A row that is only partly visible
                // keeps its tooltip.
                if (rowCorners[1].y < viewportCorners[0].y || rowCorners[0].y > viewportCorners[1].y)
                {
                    _hoverTooltip.SetActive(false);
                    return;
                }
            }

            RectTransform panelRt = null;
            if (WardMainWindow.Instance != null && WardMainWindow.Instance.Panel != null)
                panelRt = WardMainWindow.Instance.Panel.GetComponent<RectTransform>();

            Vector3[] rowWorldCorners = new Vector3[4];
            rowRt.GetWorldCorners(rowWorldCorners);
            // World corners: [0]=bottom-left, [1]=top-left, [2]=top-right, [3]=bottom-right
            float targetTopY = rowWorldCorners[1].y;

            // Uses the tooltip's own width, or 320 when that width is zero.
            float tooltipWidth = _tooltipRt.sizeDelta.x > 0f ? _tooltipRt.sizeDelta.x : 320f;
            float targetX;

            // The tooltip goes beside the main panel, not beside the row, with a 12-unit gap and
            // an 8-unit screen margin. World x values are compared directly with Screen.width.
            // Example with a screen width of 1920 and a tooltip width of 320: if the panel's right
            // edge is at 1500, then 1500+12+320=1832, which is at most 1912, so it goes on the
            // right. If the right edge is at 1700 but the left edge is at 400, then 400-12-320=68,
            // which is at least 8, so it goes on the left with a top-right pivot.
            if (panelRt != null)
            {
                Vector3[] pCorners = new Vector3[4];
                panelRt.GetWorldCorners(pCorners);
                float panelRightX = pCorners[2].x;
                float panelLeftX = pCorners[0].x;

                // 1. Try to place to the RIGHT of the main panel (anchored TopLeft)
                if (panelRightX + 12f + tooltipWidth <= Screen.width - 8f)
                {
                    _tooltipRt.pivot = new Vector2(0f, 1f);
                    targetX = panelRightX + 12f;
                }
                // 2. Try to place to the LEFT of the main panel (anchored TopRight)
                else if (panelLeftX - 12f - tooltipWidth >= 8f)
                {
                    _tooltipRt.pivot = new Vector2(1f, 1f);
                    targetX = panelLeftX - 12f;
                }
                // 3. Fallback: right of the panel, clamped at screen edge (TopLeft)
                else
                {
                    _tooltipRt.pivot = new Vector2(0f, 1f);
                    targetX = panelRightX + 12f;
                }
            }
            else
            {
                // Fallback if no panel instance: default to right of row
                _tooltipRt.pivot = new Vector2(0f, 1f);
                targetX = rowWorldCorners[2].x + 12f;
            }

            // The tooltip's top edge is aligned with the row's top edge.
            _hoverTooltip.transform.position = new Vector3(targetX, targetTopY, 0f);
            // Runs for every placement. The final fallback relies on it to pull the tooltip back
            // inside the screen.
            Utils.ClampUIToScreen(_tooltipRt);
        }

        public void HideHoverTooltip()
        {
            // Clearing the row also stops the scroll listener from repositioning the tooltip.
            _lastTargetRow = null;
            if (_hoverTooltip != null)
                _hoverTooltip.SetActive(false);
        }

        private void EnsureHoverTooltip()
        {
            // Built once and reused. ClearRight only hides it, because it is not tracked in the
            // card lists.
            if (_hoverTooltip != null) return;

            // The tooltip is parented to the enclosing canvas when there is one, so it sits
            // outside the scroll areas and the cards destroyed on each refresh. Otherwise it goes
            // under the tab root.
            Transform tooltipParent = null;
            if (_root != null && _root.GetComponentInParent<Canvas>() != null)
                tooltipParent = _root.GetComponentInParent<Canvas>().transform;
            else if (_root != null)
                tooltipParent = _root.transform;

            if (tooltipParent == null) return;

            _hoverTooltip = new GameObject("PermHoverTooltip", typeof(RectTransform), typeof(CanvasGroup));
            _hoverTooltip.transform.SetParent(tooltipParent, false);
            CanvasGroup cg = _hoverTooltip.GetComponent<CanvasGroup>();
            // Raycasts are off so the tooltip never takes pointer events from the rows beneath it.
            cg.blocksRaycasts = false;
            cg.interactable = false;

            _tooltipRt = _hoverTooltip.GetComponent<RectTransform>();
            _tooltipRt.anchorMin = new Vector2(0f, 1f);
            _tooltipRt.anchorMax = new Vector2(0f, 1f);
            _tooltipRt.pivot = new Vector2(0f, 1f);
            // The 320 width set here is the width UpdateHoverTooltipPosition reads when choosing a
            // side.
            _tooltipRt.sizeDelta = new Vector2(320f, 0f);

            // Border / Frame Container
            GameObject borderObj = new GameObject("Border", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            borderObj.transform.SetParent(_hoverTooltip.transform, false);
            RectTransform borderRt = borderObj.GetComponent<RectTransform>();
            borderRt.anchorMin = Vector2.zero;
            borderRt.anchorMax = Vector2.one;
            borderRt.offsetMin = Vector2.zero;
            borderRt.offsetMax = Vector2.zero;
            borderObj.GetComponent<Image>().color = WardColorPalette.IceBlue;

            VerticalLayoutGroup borderVLG = borderObj.GetComponent<VerticalLayoutGroup>();
            // The one-unit padding around the inner box lets the ice-blue border image show as a
            // one-unit frame.
            borderVLG.padding = new RectOffset(1, 1, 1, 1);
            borderVLG.childControlWidth = true;
            borderVLG.childControlHeight = true;
            borderVLG.childForceExpandWidth = true;
            borderVLG.childForceExpandHeight = false;
            ContentSizeFitter borderCSF = borderObj.GetComponent<ContentSizeFitter>();
            borderCSF.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Inner Background & Padding
            GameObject bgObj = new GameObject("Box", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            bgObj.transform.SetParent(borderObj.transform, false);
            RectTransform bgRt = bgObj.GetComponent<RectTransform>();
            bgRt.anchorMin = new Vector2(0f, 1f);
            bgRt.anchorMax = new Vector2(0f, 1f);
            bgRt.pivot = new Vector2(0f, 1f);
            bgRt.anchoredPosition = Vector2.zero;
            // 318 is the 320-unit tooltip width minus the two one-unit paddings.
            bgRt.sizeDelta = new Vector2(318f, 0f);
            bgObj.GetComponent<Image>().color = new Color(0.06f, 0.08f, 0.12f, 0.98f);

            VerticalLayoutGroup bgVLG = bgObj.GetComponent<VerticalLayoutGroup>();
            bgVLG.padding = new RectOffset(10, 10, 8, 8);
            bgVLG.spacing = 3f;
            bgVLG.childControlWidth = true;
            bgVLG.childControlHeight = true;
            bgVLG.childForceExpandWidth = true;
            bgVLG.childForceExpandHeight = false;
            ContentSizeFitter bgCSF = bgObj.GetComponent<ContentSizeFitter>();
            bgCSF.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Title Text
            GameObject titleObj = new GameObject("Title", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(WardTextElement));
            titleObj.transform.SetParent(bgObj.transform, false);
            _tooltipTitle = titleObj.GetComponent<TextMeshProUGUI>();
            _tooltipTitle.font = UIFonts.GetPrimaryFont();
            _tooltipTitle.fontSize = 13f;
            _tooltipTitle.color = WardColorPalette.ValheimOrange;
            _tooltipTitle.alignment = TextAlignmentOptions.TopLeft;
            titleObj.GetComponent<WardTextElement>().baseFontSize = 13;

            // Description Text
            GameObject descObj = new GameObject("Desc", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(WardTextElement));
            descObj.transform.SetParent(bgObj.transform, false);
            _tooltipDesc = descObj.GetComponent<TextMeshProUGUI>();
            _tooltipDesc.font = UIFonts.GetPrimaryFont();
            _tooltipDesc.fontSize = 13f;
            _tooltipDesc.color = WardColorPalette.ValheimBeige;
            _tooltipDesc.alignment = TextAlignmentOptions.TopLeft;
            // The description wraps and overflows instead of being cut off, and the size fitters
            // let the box grow to fit it.
            _tooltipDesc.overflowMode = TextOverflowModes.Overflow;
            _tooltipDesc.textWrappingMode = TextWrappingModes.Normal;
            descObj.GetComponent<WardTextElement>().baseFontSize = 13;

            // Starts hidden until ShowHoverTooltip activates it.
            _hoverTooltip.SetActive(false);
        }

        // ========================================================
        //  ROLE ACTIONS & SYNC
        // ========================================================

        private void OnAddCustomRole(List<WardRoleDefinition> roles)
        {
            // New ids start at 100 and step past any id already taken. For example, with 100 and
            // 101 in use, the new role gets 102.
            int newId = 100;
            HashSet<int> existingIds = new HashSet<int>();
            for (int i = 0; i < roles.Count; i++)
            {
                existingIds.Add(roles[i].Id);
            }
            while (existingIds.Contains(newId)) newId++;

            // The default name numbers the new role after the existing custom roles. With two
            // custom roles present, the new one is named as number 3.
            int customCount = 0;
            for (int i = 0; i < roles.Count; i++)
            {
                if (roles[i].Id >= 100) customCount++;
            }
            string name = $"{"$wmb_mgmt_custom_rank".Localize()} {customCount + 1}";

            // The new role first gets level 2, which places it among the existing ranks before
            // every level is renumbered.
            WardRoleDefinition newRole = new WardRoleDefinition(newId, name, 2, "#93c5fd");
            roles.Add(newRole);

            // Re-calculate levels
            List<WardRoleDefinition> sorted = new List<WardRoleDefinition>(roles);
            sorted.Sort((a, b) => b.Level.CompareTo(a.Level));
            for (int i = 0; i < sorted.Count; i++)
            {
                // Levels are rewritten as consecutive numbers from Count-1 down to 0 in sorted
                // order, so five roles become 4, 3, 2, 1, 0. The sorted copy holds the same
                // objects as roles, so the list being saved is updated too.
                sorted[i].Level = sorted.Count - 1 - i;
            }

            SaveAndBroadcast(roles);
            // The new role is selected only after saving, so the refresh shows it highlighted with
            // its actions.
            _selectedRoleId = newId;
            Refresh();
        }

        private void OnRenameCustomRole(List<WardRoleDefinition> roles)
        {
            WardRoleDefinition selected = null;
            for (int i = 0; i < roles.Count; i++)
            {
                if (roles[i].Id == _selectedRoleId)
                {
                    selected = roles[i];
                    break;
                }
            }
            if (selected == null) return;

            // Nothing happens when no text input dialog exists.
            if (TextInput.instance != null)
            {
                EnsureTextInputOnTop();
                // The listener holds the role and the list so it can save after the dialog closes.
                // The final argument is the dialog's maximum text length.
                TextInput.instance.RequestText(new RoleNameListener(selected, roles, this), "$wmb_mgmt_rename_prompt".Localize(), 24);
            }
        }

        private static void EnsureTextInputOnTop()
        {
            if (TextInput.instance == null || TextInput.instance.m_panel == null) return;
            // The dialog's panel gets its own canvas with override sorting at order 30000 so it
            // draws above the ward window. A raycaster is added because a separately sorted canvas
            // needs its own to receive clicks.
            Canvas tc = TextInput.instance.m_panel.GetComponent<Canvas>();
            if (tc == null) tc = TextInput.instance.m_panel.AddComponent<Canvas>();
            tc.overrideSorting = true;
            tc.sortingOrder = 30000;
            if (TextInput.instance.m_panel.GetComponent<GraphicRaycaster>() == null)
                TextInput.instance.m_panel.AddComponent<GraphicRaycaster>();
            TextInput.instance.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Receives the text dialog's result for one role and saves it back through the tab.
        /// </summary>
        private class RoleNameListener : TextReceiver
        {
            private readonly WardRoleDefinition _role;
            private readonly List<WardRoleDefinition> _roles;
            private readonly TabManagement _tab;

            public RoleNameListener(WardRoleDefinition role, List<WardRoleDefinition> roles, TabManagement tab)
            {
                _role = role;
                _roles = roles;
                _tab = tab;
            }

            /// <summary>
            /// Gives the dialog the role's current name as its starting text.
            /// </summary>
            public string GetText() => _role.Name;

            public void SetText(string text)
            {
                // Empty or blank input, such as cancelling, leaves the name unchanged and saves
                // nothing.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // The name is stored trimmed, and the whole list is then saved and redrawn.
                    _role.Name = text.Trim();
                    _tab.SaveAndBroadcast(_roles);
                    _tab.Refresh();
                }
            }
        }

        private void OnMoveRole(List<WardRoleDefinition> roles, int delta)
        {
            // Works on a sorted copy whose elements are the same objects as in roles. Only their
            // Level values change, and that is what gets saved.
            List<WardRoleDefinition> sorted = new List<WardRoleDefinition>(roles);
            sorted.Sort((a, b) => b.Level.CompareTo(a.Level));

            int currentIndex = -1;
            for (int i = 0; i < sorted.Count; i++)
            {
                if (sorted[i].Id == _selectedRoleId)
                {
                    currentIndex = i;
                    break;
                }
            }

            // The top rank and the bottom rank cannot be moved
            if (currentIndex <= 0 || currentIndex >= sorted.Count - 1) return;

            // Index 0 is the highest level, so a delta of 1 targets the index above. Example with
            // five roles and the selection at index 2: a delta of 1 swaps it with index 1, and
            // after renumbering it holds level 3 instead of 2.
            int targetIndex = currentIndex - delta;
            // Keeps the target between 1 and Count-2, so neither the top nor the bottom rank can
            // be displaced.
            if (targetIndex < 1 || targetIndex > sorted.Count - 2) return;

            WardRoleDefinition temp = sorted[currentIndex];
            sorted[currentIndex] = sorted[targetIndex];
            sorted[targetIndex] = temp;

            for (int i = 0; i < sorted.Count; i++)
            {
                sorted[i].Level = sorted.Count - 1 - i;
            }

            SaveAndBroadcast(roles);
            Refresh();
        }

        private void OnDeleteCustomRole(List<WardRoleDefinition> roles)
        {
            // Only the first role with the selected id is removed. If none matches, nothing is
            // removed, but the levels are still renumbered and saved.
            for (int i = 0; i < roles.Count; i++)
            {
                if (roles[i].Id == _selectedRoleId)
                {
                    roles.RemoveAt(i);
                    break;
                }
            }

            // Renumbering closes the gap left by the removed role, so the levels stay consecutive
            // from Count-1 down to 0.
            List<WardRoleDefinition> sorted = new List<WardRoleDefinition>(roles);
            sorted.Sort((a, b) => b.Level.CompareTo(a.Level));
            for (int i = 0; i < sorted.Count; i++)
            {
                sorted[i].Level = sorted.Count - 1 - i;
            }

            SaveAndBroadcast(roles);
            // Falls back to the Resident role. If that role is absent, Refresh picks the last
            // stored role instead.
            _selectedRoleId = (int)WardRole.Resident;
            Refresh();
        }

        public void SaveAndBroadcast(List<WardRoleDefinition> roles)
        {
            // Nothing is saved or sent when the ward or its network view is invalid.
            if (_ward == null || _ward.m_nview == null || !_ward.m_nview.IsValid()) return;
            ZDO zdo = _ward.m_nview.GetZDO();
            // The local ZDO is written first, then the same list is serialized and sent by the id
            // of the ward it was saved on (the effective ward) for other players to apply.
            WardRoleManager.SaveRoleDefinitions(zdo, roles);

            string serial = WardRoleManager.SerializeRoles(roles);
            // When no effective ward ZDO is found, the message is addressed with this ward's own
            // id.
            Networking.WardNetworkRouter.SendRoleDefinitions((WardQueryService.GetEffectiveWardZdo(zdo) ?? zdo).m_uid, serial);
        }

        private void ClearLeft()
        {
            for (int i = 0; i < _leftPanelCards.Count; i++)
            {
                // Unity's null check skips objects that are already destroyed. The actual
                // destruction is deferred until the end of the frame.
                if (_leftPanelCards[i] != null) UnityEngine.Object.Destroy(_leftPanelCards[i]);
            }
            _leftPanelCards.Clear();
        }

        private void ClearRight()
        {
            // The tooltip is hidden, not destroyed, because it lives outside the tracked cards.
            HideHoverTooltip();
            for (int i = 0; i < _rightPanelCards.Count; i++)
            {
                if (_rightPanelCards[i] != null) UnityEngine.Object.Destroy(_rightPanelCards[i]);
            }
            _rightPanelCards.Clear();
        }
    }
}
