/*
 * Builds the roles tab of a ward window, with a scrolled list of cards for enrolling players and
 * for showing the roster, each member row with a role button and a remove button. Build must run
 * first because it creates the list container. Bind stores the ward and calls Refresh, which
 * destroys the previous cards and rebuilds everything from the role data on the effective ward
 * ZDO. Button clicks go through SetPlayerRole or RemovePlayerFromRoster, which change the
 * assignments, save them on the ZDO, send them over the network and call Refresh again. Refresh
 * also records which members the caller may not change, and SetPlayerRole checks that record
 * before writing.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using WardMeBruh.Models;
using WardMeBruh.Services;
using TMPro;
using static WardMeBruh.WardMeBruh;

namespace WardMeBruh.UI.Tabs
{
    public class TabRoles
    {
        /// <summary>
        /// Tab root, stretched over its parent by Build; Refresh applies the window's font size to
        /// everything under it.
        /// </summary>
        private GameObject _root;
        /// <summary>
        /// Ward being shown; null until Bind, and every action returns early while it or its
        /// network view is missing or invalid.
        /// </summary>
        private PrivateArea _ward;
        /// <summary>
        /// Content object of the scroll area and parent of every card Refresh creates.
        /// </summary>
        private Transform _listContainer;

        /// <summary>
        /// Recreated on each Refresh for roster managers; option 0 is a placeholder, so option i
        /// maps to _dropdownPlayers[i - 1].
        /// </summary>
        private Dropdown _knownPlayerDropdown;
        private InputField _addPlayerInput;
        /// <summary>
        /// Id and name pairs behind the dropdown, one place behind its options: option 3 reads
        /// entry 2.
        /// </summary>
        private readonly List<KeyValuePair<long, string>> _dropdownPlayers = new List<KeyValuePair<long, string>>();
        /// <summary>
        /// Top-level card objects from the last Refresh, destroyed at the start of the next one so
        /// cards do not pile up in the list.
        /// </summary>
        private readonly List<GameObject> _rosterCards = new List<GameObject>();
        // Roster members whose row the caller may not change, as the last Refresh found them.
        private readonly HashSet<long> _lockedRosterIds = new HashSet<long>();

        public GameObject Root => _root;

        /// <summary>
        /// Must run before Bind or Refresh, since both add cards under the container made here.
        /// </summary>
        public void Build(Transform parent)
        {
            _root = new GameObject("Tab_Roles", typeof(RectTransform));
            _root.transform.SetParent(parent, false);

            RectTransform root = _root.GetComponent<RectTransform>();
            // Anchors at zero and one with zero offsets make the root fill its parent exactly.
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;

            // Create Scroll Area
            WardUIFactory.CreateScrollArea(_root.transform, out _listContainer);
        }

        /// <summary>
        /// Binding a different ward discards the old cards and lock set through Refresh.
        /// </summary>
        public void Bind(PrivateArea ward)
        {
            _ward = ward;
            Refresh();
        }

        /// <summary>
        /// Rebuilds the whole tab from scratch; the enroll card appears only for callers with the
        /// roster permission, the roster card for every caller with a valid ward view.
        /// </summary>
        public void Refresh()
        {
            // Clear old rows
            for (int i = 0; i < _rosterCards.Count; i++)
            {
                if (_rosterCards[i] != null)
                {
                    // Unity destroys objects at the end of the frame, so the old cards still exist
                    // while the new ones are added after them.
                    Object.Destroy(_rosterCards[i]);
                }
            }
            _rosterCards.Clear();
            // Cleared before the validity check so a stale lock never outlives the rows it came
            // from; CreateRosterRow fills it again.
            _lockedRosterIds.Clear();

            // With no valid network view the tab stays empty and nothing is locked.
            if (_ward == null || _ward.m_nview == null || !_ward.m_nview.IsValid())
            {
                return;
            }

            ZDO wardZdo = _ward.m_nview.GetZDO();
            // When no effective ZDO is found the ward's own ZDO is used; every role read and write
            // in this class goes through the same choice.
            ZDO effectiveZdo = WardQueryService.GetEffectiveWardZdo(wardZdo) ?? wardZdo;
            // With no local player the caller id is 0, which then gets whatever role and
            // permission checks yield for id 0.
            long localId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

            bool canManageRoster = WardRoleManager.CanPerform(effectiveZdo, localId, "personnel.roster");
            int localPlayerRole = WardRoleManager.GetPlayerRoleId(effectiveZdo, localId);
            // Admins count as owners here, which lifts every level limit below.
            bool isOwner = localPlayerRole == (int)WardRole.Owner || WardPermissions.IsAdmin(localId);

            WardRoleAssignments roster = WardRoleManager.GetRoleAssignments(effectiveZdo);
            List<WardRoleDefinition> allRoles = WardRoleManager.GetRoleDefinitions(effectiveZdo);

            WardRoleDefinition callerRoleDef = null;
            for (int i = 0; i < allRoles.Count; i++)
            {
                if (allRoles[i].Id == localPlayerRole)
                {
                    callerRoleDef = allRoles[i];
                    break;
                }
            }
            // Owners and admins get int.MaxValue so any level comparison passes; a caller whose
            // role id has no definition gets level 0.
            int callerLevel = isOwner ? int.MaxValue : (callerRoleDef != null ? callerRoleDef.Level : 0);

            // Filter assignable roles: every role but Guest and Owner
            List<WardRoleDefinition> rosterRoles = new List<WardRoleDefinition>();
            for (int i = 0; i < allRoles.Count; i++)
            {
                var r = allRoles[i];
                // Guest and Owner never appear in the role cycle, so the button cannot hand out
                // ownership or demote to Guest.
                if (r.Id != (int)WardRole.Guest && r.Id != (int)WardRole.Owner) // Filter out Guest and Owner
                {
                    rosterRoles.Add(r);
                }
            }

            // Sort rosterRoles by level ascending so they cycle from the lowest rank up
            rosterRoles.Sort((a, b) => {
                // Ties on level fall back to id so the cycle order is fixed: levels 1, 1, 2 with
                // ids 5, 3, 4 sort as 3, 5, 4.
                int cmp = a.Level.CompareTo(b.Level);
                if (cmp == 0) return a.Id.CompareTo(b.Id);
                return cmp;
            });

            // Find actual creator/owner ID (Ward Owner)
            long ownerId = effectiveZdo.GetLong(ZDOVars.s_creator, 0);
            // A ZDO creator of 0 falls back to the piece's creator, the same lookup SetPlayerRole
            // makes.
            if (ownerId == 0 && _ward.m_piece != null)
            {
                ownerId = _ward.m_piece.GetCreator();
            }

            // ==============================================================
            // SECTION 1: ADD/SETUP PLAYER PANEL (ROSTER MANAGERS ONLY)
            // ==============================================================
            if (canManageRoster)
            {
                Transform enrollCard = WardUIFactory.CreateCard(_listContainer, "$wmb_roles_card_enroll");
                // The card transform returned by the factory sits two levels below the card's top
                // object, and that top object is what gets tracked and destroyed.
                _rosterCards.Add(enrollCard.parent.parent.gameObject);

                var knownPlayers = PlayerRegistryService.GetKnownPlayers();
                var filteredKnown = new List<KeyValuePair<long, string>>();
                for (int i = 0; i < knownPlayers.Count; i++)
                {
                    var kp = knownPlayers[i];
                    // The owner and existing members are left out, so the dropdown offers only
                    // players not yet on the roster.
                    if (kp.Key == ownerId) continue; // Exclude Ward Owner
                    if (roster.Contains(kp.Key)) continue; // Exclude players already in the roster

                    filteredKnown.Add(kp);
                }

                Log.Info($"[TabRoles] Refresh. allKnown={knownPlayers.Count}, knownPlayers={filteredKnown.Count}, ownerId={ownerId}");

                // Emptied before refilling so option indices line up with the freshly filtered
                // players.
                _dropdownPlayers.Clear();

                // Dropdown Row
                WardUIFactory.CreateSettingRow(enrollCard, "$wmb_roles_known_characters", out Transform dropdownRow, 34f);

                GameObject dropObj = WardUIExtensions.CreateValheimDropdown(dropdownRow, 210f, 28f);
                dropObj.GetComponent<RectTransform>().sizeDelta = new Vector2(210f, 28f);
                WardUIExtensions.SetLayoutDimensions(dropObj, preferredWidth: 210f, preferredHeight: 28f);

                _knownPlayerDropdown = dropObj.GetComponent<Dropdown>();
                _knownPlayerDropdown.ClearOptions();

                GameObject dropAddBtn = GUIManager.Instance.CreateButton(
                    "$wmb_roles_add".Localize(),
                    dropdownRow,
                    new Vector2(0f, 0f),
                    Vector2.zero, Vector2.zero,
                    85f, 28f
                );
                dropAddBtn.GetComponent<RectTransform>().sizeDelta = new Vector2(85f, 28f);
                WardUIExtensions.SetLayoutDimensions(dropAddBtn, preferredWidth: 85f, preferredHeight: 28f);

                TextMeshProUGUI dropAddTxt = WardUIFactory.SetupButtonText(dropAddBtn, "$wmb_roles_add".Localize(), 11f, null, TextAlignmentOptions.Center);

                // Enrollment from the dropdown always assigns the Resident role; promotion happens
                // later through the role button.
                dropAddBtn.GetComponent<Button>().onClick.AddListener(() => AddDropdownPlayerToRole((int)WardRole.Resident));

                // With no candidates the dropdown shows one disabled option and the add button
                // stays disabled and muted.
                if (filteredKnown.Count == 0)
                {
                    _knownPlayerDropdown.interactable = false;
                    _knownPlayerDropdown.AddOptions(new List<Dropdown.OptionData> { new Dropdown.OptionData("$wmb_roles_no_characters".Localize()) });
                    _knownPlayerDropdown.value = 0;
                    _knownPlayerDropdown.RefreshShownValue();
                    dropAddBtn.GetComponent<Button>().interactable = false;
                    if (dropAddTxt != null)
                    {
                        dropAddTxt.color = WardColorPalette.TextMuted;
                    }
                }
                else
                {
                    _knownPlayerDropdown.interactable = true;
                    var dropOptions = new List<Dropdown.OptionData>();
                    // Placeholder at index 0 keeps the add button disabled until a real player is
                    // chosen.
                    dropOptions.Add(new Dropdown.OptionData("$wmb_roles_select_character".Localize()));

                    for (int i = 0; i < filteredKnown.Count; i++)
                    {
                        _dropdownPlayers.Add(filteredKnown[i]);
                        dropOptions.Add(new Dropdown.OptionData(filteredKnown[i].Value));
                    }

                    _knownPlayerDropdown.AddOptions(dropOptions);
                    _knownPlayerDropdown.value = 0;
                    _knownPlayerDropdown.RefreshShownValue();
                    dropAddBtn.GetComponent<Button>().interactable = false;

                    if (dropAddTxt != null)
                    {
                        dropAddTxt.color = WardColorPalette.TextMuted;
                    }

                    _knownPlayerDropdown.onValueChanged.AddListener((index) =>
                    {
                        // Index 0 is the placeholder; with two players, index 2 selects entry 1
                        // and enables the add button.
                        bool selected = index > 0 && (index - 1) < _dropdownPlayers.Count;
                        dropAddBtn.GetComponent<Button>().interactable = selected;
                        if (dropAddTxt != null)
                        {
                            dropAddTxt.color = selected ? WardColorPalette.ValheimOrange : WardColorPalette.TextMuted;
                        }

                        if (selected && _addPlayerInput != null)
                        {
                            // Copies the chosen name into the manual field, which is created
                            // further down in this same Refresh before any selection can happen.
                            _addPlayerInput.text = _dropdownPlayers[index - 1].Value;
                        }
                    });
                }

                // Manual Row
                WardUIFactory.CreateSettingRow(enrollCard, "$wmb_roles_manual_entry", out Transform manualRow, 34f);

                GameObject inputObj = GUIManager.Instance.CreateInputField(
                    manualRow,
                    new Vector2(0f, 0f),
                    Vector2.zero, Vector2.zero,
                    InputField.ContentType.Standard,
                    "$wmb_roles_enter_name_placeholder".Localize(),
                    14,
                    210f, 28f
                );
                inputObj.GetComponent<RectTransform>().sizeDelta = new Vector2(210f, 28f);
                WardUIExtensions.SetLayoutDimensions(inputObj, preferredWidth: 210f, preferredHeight: 28f);

                // Kept in a field so the manual add action and the dropdown listener can reach the
                // current input.
                _addPlayerInput = inputObj.GetComponent<InputField>();

                GameObject manualAddBtn = GUIManager.Instance.CreateButton(
                    "$wmb_roles_add".Localize(),
                    manualRow,
                    new Vector2(0f, 0f),
                    Vector2.zero, Vector2.zero,
                    85f, 28f
                );
                manualAddBtn.GetComponent<RectTransform>().sizeDelta = new Vector2(85f, 28f);
                WardUIExtensions.SetLayoutDimensions(manualAddBtn, preferredWidth: 85f, preferredHeight: 28f);
                WardUIFactory.SetupButtonText(manualAddBtn, "$wmb_roles_add".Localize(), 11f, null, TextAlignmentOptions.Center);
                // Manual entries are also enrolled as Resident.
                manualAddBtn.GetComponent<Button>().onClick.AddListener(() => AddManualPlayerToRole((int)WardRole.Resident));
            }

            // ==============================================================
            // SECTION 2: PRIVILEGED MEMBERS LIST
            // ==============================================================
            int rosterCount = roster.Entries.Count;
            // Card title shows the member count, for example three entries give "(3 ...)" with the
            // localized unit.
            Transform rosterCard = WardUIFactory.CreateCard(_listContainer, $"{"$wmb_roles_card_roster".Localize()} ({rosterCount} {"$wmb_roles_members_unit".Localize()})");
            _rosterCards.Add(rosterCard.parent.parent.gameObject);

            if (rosterCount == 0)
            {
                // An empty roster shows one muted badge row instead of member rows.
                WardUIFactory.CreateBadgeRow(rosterCard, "$wmb_roles_no_players".Localize(), "-", WardColorPalette.TextMuted, out _);
            }
            else
            {
                for (int i = 0; i < roster.Entries.Count; i++)
                {
                    var entry = roster.Entries[i];
                    // Each row receives the same caller rank data, so permission checks are made
                    // per target role.
                    CreateRosterRow(rosterCard, entry, rosterRoles, allRoles, canManageRoster, isOwner, callerLevel);
                }
            }

            // Apply Themed Font from center Singleton
            if (WardMainWindow.Instance != null)
            {
                // Font size is applied after all rows exist so the new rows pick it up too.
                WardMainWindow.ApplyFontSizeToHierarchy(_root, WardMainWindow.Instance.CurrentFontSizeMode);
            }
        }

        /// <summary>
        /// Builds one member row and decides, from the caller's rank against the member's role
        /// level, whether the role button cycles and whether a remove button is shown.
        /// </summary>
        private void CreateRosterRow(Transform parent, PlayerRoleAssignment entry, List<WardRoleDefinition> rosterRoles, List<WardRoleDefinition> allRoles, bool canManageRoster, bool isOwner, int callerLevel)
        {
            string characterNameLabel = $"{entry.PlayerName} (ID: {entry.PlayerId})";
            WardUIFactory.CreateSettingRow(parent, characterNameLabel, out Transform row, 34f);

            // Find the actor's current role
            WardRoleDefinition currentRole = null;
            for (int i = 0; i < allRoles.Count; i++)
            {
                if (allRoles[i].Id == entry.RoleId)
                {
                    currentRole = allRoles[i];
                    break;
                }
            }

            // A role id with no definition gets a placeholder at level 1, for example "Role 9", so
            // the level checks below still have a value.
            if (currentRole == null)
            {
                currentRole = new WardRoleDefinition(entry.RoleId, $"Role {entry.RoleId}", 1, WardColorPalette.ColorHex(WardColorPalette.IceBlue));
            }

            // Filter roles this caller can assign to this target
            List<WardRoleDefinition> assignableRoles = new List<WardRoleDefinition>();
            for (int j = 0; j < rosterRoles.Count; j++)
            {
                var r = rosterRoles[j];
                // Non-owners may hand out only roles strictly below their own level: a caller at
                // level 3 can assign levels 1 and 2, not 3.
                if (isOwner || (canManageRoster && callerLevel > r.Level))
                {
                    assignableRoles.Add(r);
                }
            }

            // Determine if actor's role can be swapped by the caller
            bool canChange = canManageRoster && (isOwner || callerLevel > currentRole.Level);
            // Cycling needs at least two assignable roles; with fewer the button stays disabled.
            bool canCycle = canChange && assignableRoles.Count > 1;
            bool canRemove = canChange;
            // Locked ids are what SetPlayerRole refuses, which also stops typed names or ids from
            // reaching a locked member.
            if (!canChange) _lockedRosterIds.Add(entry.PlayerId);

            // Interactive button displays actual role name translated from static catalog
            string roleCaption = "$wmb_role".Localize();
            string roleNameLoc = currentRole.Name.Localize();
            string roleLabel = $"[ {roleCaption}: {roleNameLoc} ]";

            // Width grows about 8 units per character: 15 characters give 145, while 25 characters
            // give 225, clamped to 200.
            float roleBtnWidth = Mathf.Clamp(roleLabel.Length * 8f + 25f, 135f, 200f);
            GameObject roleBtn = GUIManager.Instance.CreateButton(roleLabel, row, new Vector2(0f, 0f), Vector2.zero, Vector2.zero, roleBtnWidth, 28f);
            roleBtn.GetComponent<RectTransform>().sizeDelta = new Vector2(roleBtnWidth, 28f);
            WardUIExtensions.SetLayoutDimensions(roleBtn, preferredWidth: roleBtnWidth, preferredHeight: 28f);

            Color btnColor;
            // A parsable role color wins; otherwise level 2 and above show gold and lower levels
            // ice blue.
            if (!string.IsNullOrEmpty(currentRole.ColorHex) && ColorUtility.TryParseHtmlString(currentRole.ColorHex, out Color parsedColor))
            {
                btnColor = parsedColor;
            }
            else
            {
                btnColor = (currentRole.Level >= 2) ? WardColorPalette.GoldAmber : WardColorPalette.IceBlue;
            }

            TextMeshProUGUI roleBtnText = WardUIFactory.SetupButtonText(roleBtn, roleLabel, 12f, btnColor, TextAlignmentOptions.Center);

            Button roleButtonComp = roleBtn.GetComponent<Button>();
            roleButtonComp.interactable = canCycle;
            // Text is dimmed only when the row cannot be changed at all, so a changeable row with
            // one assignable role keeps its color while its button is disabled.
            if (!canCycle && roleBtnText != null && !canChange)
            {
                roleBtnText.color = WardColorPalette.TextMuted;
            }

            // The listener is attached in every case, but it runs only while the button is
            // interactable.
            roleButtonComp.onClick.AddListener(() =>
            {
                // Cycle through the assignable roles using local list
                int currentIndex = -1;
                for (int j = 0; j < assignableRoles.Count; j++)
                {
                    if (assignableRoles[j].Id == entry.RoleId)
                    {
                        currentIndex = j;
                        break;
                    }
                }

                // When the current role is not assignable, the first assignable role at the same
                // level is used as the starting point.
                if (currentIndex == -1)
                {
                    for (int j = 0; j < assignableRoles.Count; j++)
                    {
                        if (assignableRoles[j].Level == currentRole.Level)
                        {
                            currentIndex = j;
                            break;
                        }
                    }
                }

                // Moves to the next role and wraps: with three roles and current index 2 the next
                // is 0; if no starting point was found the first role is chosen.
                int nextIndex = currentIndex >= 0 ? (currentIndex + 1) % assignableRoles.Count : 0;
                WardRoleDefinition nextRole = assignableRoles[nextIndex];
                // Entry data was captured when the row was built; the refresh after SetPlayerRole
                // rebuilds the row with the new role.
                SetPlayerRole(entry.PlayerId, entry.PlayerName, nextRole.Id);
            });

            // Removal needs the same rank as changing the role.
            if (canRemove)
            {
                GameObject removeBtn = GUIManager.Instance.CreateButton("$wmb_roles_remove".Localize(), row, new Vector2(0f, 0f), Vector2.zero, Vector2.zero, 75f, 28f);
                removeBtn.GetComponent<RectTransform>().sizeDelta = new Vector2(75f, 28f);
                WardUIExtensions.SetLayoutDimensions(removeBtn, preferredWidth: 75f, preferredHeight: 28f);
                WardUIFactory.SetupButtonText(removeBtn, "$wmb_roles_remove".Localize(), 11f, WardColorPalette.DangerRed, TextAlignmentOptions.Center);

                // Removes the member in one click, with no confirmation step.
                removeBtn.GetComponent<Button>().onClick.AddListener(() => RemovePlayerFromRoster(entry.PlayerId));
            }
        }

        // Dropdown-based enroll action
        private void AddDropdownPlayerToRole(int targetRoleId)
        {
            if (_ward == null || _ward.m_nview == null || !_ward.m_nview.IsValid()) return;
            if (_knownPlayerDropdown == null) return;

            // Placeholder or out-of-range selections do nothing; otherwise the option index is
            // shifted by one to reach the matching player.
            int index = _knownPlayerDropdown.value;
            if (index <= 0 || (index - 1) >= _dropdownPlayers.Count)
            {
                return;
            }

            var selectedPair = _dropdownPlayers[index - 1];
            SetPlayerRole(selectedPair.Key, selectedPair.Value, targetRoleId);
        }

        // Manual typed action
        private void AddManualPlayerToRole(int targetRoleId)
        {
            if (_ward == null || _ward.m_nview == null || !_ward.m_nview.IsValid()) return;
            if (_addPlayerInput == null) return;

            // Surrounding spaces are dropped; empty input returns without clearing the field.
            string input = _addPlayerInput.text.Trim();
            if (string.IsNullOrEmpty(input))
            {
                return;
            }

            long playerId = 0L;
            string playerName = input;

            // 1. Search local registry
            var knownPair = PlayerRegistryService.GetKnownPlayers().FirstOrDefault(p => p.Value.Equals(input, System.StringComparison.OrdinalIgnoreCase));
            // Resolution order is a case-insensitive known name, then a numeric id, then the local
            // player's own name; a default pair has key 0, so 0 means no name matched.
            if (knownPair.Key != 0)
            {
                playerId = knownPair.Key;
                playerName = knownPair.Value;
            }
            else
            {
                // 2. Check parse of ID string
                if (long.TryParse(input, out long parsedId))
                {
                    playerId = parsedId;
                    // A bare number such as "12345" is enrolled under the placeholder name
                    // "Player_12345".
                    playerName = $"Player_{parsedId}";
                }
                else if (Player.m_localPlayer != null && input.Equals(Player.m_localPlayer.GetPlayerName(), System.StringComparison.OrdinalIgnoreCase))
                {
                    playerId = Player.m_localPlayer.GetPlayerID();
                    playerName = Player.m_localPlayer.GetPlayerName();
                }
            }

            // The field is cleared even when nothing resolved; an unresolved name leaves id 0,
            // which SetPlayerRole ignores.
            _addPlayerInput.text = string.Empty;

            SetPlayerRole(playerId, playerName, targetRoleId);
        }

        // Assignment logic and network sync
        private void SetPlayerRole(long playerId, string playerName, int targetRoleId)
        {
            // Shared write path for enrollment and role cycling; every guard below returns without
            // saving, sending or refreshing.
            if (_ward == null || _ward.m_nview == null || !_ward.m_nview.IsValid()) return;
            if (playerId == 0L)
            {
                return;
            }

            ZDO rawZdo = _ward.m_nview.GetZDO();
            ZDO ownerZdo = WardQueryService.GetEffectiveWardZdo(rawZdo) ?? rawZdo;

            // Security block: Do not change Ward owner's role
            long wardOwnerId = ownerZdo.GetLong(ZDOVars.s_creator, 0);
            if (wardOwnerId == 0 && _ward.m_piece != null)
            {
                wardOwnerId = _ward.m_piece.GetCreator();
            }

            // The owner is refused even when reached by typed name or id, since the dropdown
            // filter does not cover manual entry.
            if (playerId == wardOwnerId)
            {
                Log.Warning($"[TabRoles] Cannot change role for ward owner {playerName} ({playerId}).");
                return;
            }
            // A typed name or ID can also name a member whose row is locked to this caller.
            if (_lockedRosterIds.Contains(playerId)) return;

            // Assignments are read fresh from the ZDO so changes stored since the last Refresh are
            // kept.
            WardRoleAssignments roleAssignments = WardRoleManager.GetRoleAssignments(ownerZdo);
            roleAssignments.SetRole(playerId, playerName, targetRoleId);
            // Saved locally first, then the same serialized state is sent so other peers receive
            // the full assignment list.
            WardRoleManager.SaveRoleAssignments(ownerZdo, roleAssignments);

            string serializedRoles = roleAssignments.Serialize();
            Networking.WardNetworkRouter.SendRoleAssignments(ownerZdo.m_uid, serializedRoles);

            Log.Info($"[TabRoles] Set player {playerName} (ID: {playerId}) to role {targetRoleId}");

            // The refresh rebuilds the rows, dropdown contents and lock set from the saved data.
            Refresh();
        }

        // Enroll removal logic
        private void RemovePlayerFromRoster(long playerId)
        {
            // Removal reads, changes, saves and sends the assignments in the same order as
            // SetPlayerRole.
            if (_ward == null || _ward.m_nview == null || !_ward.m_nview.IsValid()) return;

            ZDO rawZdo = _ward.m_nview.GetZDO();
            ZDO ownerZdo = WardQueryService.GetEffectiveWardZdo(rawZdo) ?? rawZdo;

            WardRoleAssignments roleAssignments = WardRoleManager.GetRoleAssignments(ownerZdo);
            roleAssignments.Remove(playerId);
            WardRoleManager.SaveRoleAssignments(ownerZdo, roleAssignments);

            string serializedRoles = roleAssignments.Serialize();
            Networking.WardNetworkRouter.SendRoleAssignments(ownerZdo.m_uid, serializedRoles);

            Log.Info($"[TabRoles] Removed player ID: {playerId} from roster");

            // Refreshing drops the removed member's row and offers that player in the dropdown
            // again.
            Refresh();
        }
    }
}
