/*
 * Builds and refreshes the ward window's access tab, which lists the containers, doors and portals
 * inside the bound ward's coverage and lets a permitted player change who may use each one. Build
 * must run first: it creates the root and the scroll area whose content transform receives every
 * card. Bind stores the ward and calls Refresh, which destroys the previous cards and rebuilds
 * them from a fresh scan. Each row's buttons write a new value to the entity's ZDO, send it
 * through the network router, then call Refresh so the list shows the stored state. The fields
 * _ward, _listContainer and _cardRoots are shared by all of these steps.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using WardMeBruh.Models;
using WardMeBruh.Services;
using WardMeBruh.Configuration;
using TMPro;
using UnityEngine.Events;
using Jotunn.Managers;

namespace WardMeBruh.UI.Tabs
{
    public class TabAccess
    {
        /// <summary>
        /// Created by Build and null before it; Refresh uses it as the root when applying font
        /// sizes.
        /// </summary>
        private GameObject _root;
        /// <summary>
        /// Set only by Bind; while it is null or its view is invalid, Refresh just clears the old
        /// cards and shows nothing.
        /// </summary>
        private PrivateArea _ward;

        public GameObject Root => _root;
        /// <summary>
        /// Content transform from the scroll area, filled in by Build; every card is created under
        /// it, so Refresh needs Build to have run first.
        /// </summary>
        private Transform _listContainer;

        /// <summary>
        /// Stretches the root over the whole parent (anchors 0..1, zero offsets). It adds no cards;
        /// call Bind or Refresh afterwards.
        /// </summary>
        public void Build(Transform parent)
        {
            _root = new GameObject("Tab_Access", typeof(RectTransform));
            _root.transform.SetParent(parent, false);
            RectTransform rt = _root.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            WardUIFactory.CreateScrollArea(_root.transform, out _listContainer);
        }

        /// <summary>
        /// Replaces the ward being shown and rebuilds at once, so switching wards leaves no cards
        /// from the previous one.
        /// </summary>
        public void Bind(PrivateArea ward)
        {
            _ward = ward;
            Refresh();
        }

        /// <summary>
        /// Outer object of each card built by the last Refresh, taken two parents above the
        /// transform that CreateCard returns, so destroying it removes the whole card.
        /// </summary>
        private readonly List<GameObject> _cardRoots = new List<GameObject>();

        /// <summary>
        /// Tears down and rebuilds every card; it is called by Bind and again after each button or
        /// toggle click. Unity defers Destroy until the end of the frame, so the old cards can
        /// briefly coexist with the new ones.
        /// </summary>
        public void Refresh()
        {
            for (int i = 0; i < _cardRoots.Count; i++)
            {
                if (_cardRoots[i] != null)
                {
                    GameObject.Destroy(_cardRoots[i]);
                }
            }
            _cardRoots.Clear();

            // The list is cleared before this check, so an invalid ward leaves an empty tab rather
            // than stale cards.
            if (_ward == null || _ward.m_nview == null || !_ward.m_nview.IsValid())
            {
                return;
            }

            float radius = WardQueryService.GetWardRadius(_ward);
            // With no local player the permission checks below run for id 0.
            long playerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;

            ZDO zdo = _ward.m_nview.GetZDO();
            // These three permissions are read once per Refresh; the rows' interactable flags and
            // the portal toggle callback use the captured values.
            bool canManageChests = WardRoleManager.CanPerform(zdo, playerId, "access.chests");
            bool canManageDoors = WardRoleManager.CanPerform(zdo, playerId, "access.doors");
            bool canManagePortals = WardRoleManager.CanPerform(zdo, playerId, "access.portals");

            // A missing key reads as false, which hides the portal rows behind the disabled
            // explanation.
            bool enforcePortals = zdo.GetBool(WardZdoKeys.PortalAccess, false);

            // Gather covered containers
            var allContainers = Patches.Patch_Container.AllContainers;
            // Containers come from the list kept by the container patch, whereas doors and portals
            // below are found by scanning the scene on each Refresh. Entries with a null or
            // invalid view are skipped because their ZDO is read later.
            var coveredContainers = new List<Container>();
            for (int i = 0; i < allContainers.Count; i++)
            {
                Container c = allContainers[i];
                if (c == null || c.m_nview == null || !c.m_nview.IsValid()) continue;
                // Coverage counts the ward's extensions too, so an entity under an extension
                // appears even when it lies outside the main radius.
                if (WardQueryService.IsCoveredByWardOrExtensions(zdo, c.transform.position))
                {
                    coveredContainers.Add(c);
                }
            }

            // Gather covered doors
            Door[] allDoors = GameObject.FindObjectsByType<Door>(FindObjectsSortMode.None);
            // FindObjectsSortMode.None returns objects in no fixed order, so the order of door
            // rows may change between refreshes.
            var coveredDoors = new List<Door>();
            for (int i = 0; i < allDoors.Length; i++)
            {
                Door d = allDoors[i];
                if (d == null || d.m_nview == null || !d.m_nview.IsValid()) continue;
                if (WardQueryService.IsCoveredByWardOrExtensions(zdo, d.transform.position))
                {
                    coveredDoors.Add(d);
                }
            }

            // Gather covered portals
            TeleportWorld[] allPortals = GameObject.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None);
            var coveredPortals = new List<TeleportWorld>();
            for (int i = 0; i < allPortals.Length; i++)
            {
                TeleportWorld p = allPortals[i];
                if (p == null || p.m_nview == null || !p.m_nview.IsValid()) continue;
                if (WardQueryService.IsCoveredByWardOrExtensions(zdo, p.transform.position))
                {
                    coveredPortals.Add(p);
                }
            }

            // Check if portals tab is unlocked to conditionally hide portal sections
            bool portalsUnlocked = WardProgressionService.IsFeatureUnlocked(zdo, WardFeature.PortalAccess, playerId);

            // 1. Ward Radar Scanner Card
            Transform scannerCard = WardUIFactory.CreateCard(_listContainer, "$wmb_access_card_scanner");
            // Each card is recorded right after creation so the next Refresh can destroy it.
            _cardRoots.Add(scannerCard.parent.parent.gameObject);

            // Radius is rounded to whole meters, for example 19.6 shows as 20 followed by the
            // localized meters unit.
            WardUIFactory.CreateBadgeRow(scannerCard, "$wmb_access_scanned_radius", Mathf.RoundToInt(radius) + WardLocalizationExtensions.Localize("$wmb_meters"), WardColorPalette.ValheimOrange, out _);
            WardUIFactory.CreateBadgeRow(scannerCard, "$wmb_access_containers_detected", coveredContainers.Count + " " + WardLocalizationExtensions.Localize("$wmb_access_chests_unit"), WardColorPalette.ValheimBeige, out _);
            WardUIFactory.CreateBadgeRow(scannerCard, "$wmb_access_doors_detected", coveredDoors.Count + " " + WardLocalizationExtensions.Localize("$wmb_access_doors_unit"), WardColorPalette.ValheimBeige, out _);
            
            if (portalsUnlocked)
            {
                WardUIFactory.CreateBadgeRow(scannerCard, "$wmb_access_portals_detected", coveredPortals.Count + " " + WardLocalizationExtensions.Localize("$wmb_access_portals_unit"), WardColorPalette.ValheimBeige, out _);
            }

            // 2. Chests & Containers Card
            Transform chestsCard = WardUIFactory.CreateCard(_listContainer, WardLocalizationExtensions.Localize("$wmb_access_card_containers") + " (" + coveredContainers.Count + ")");
            _cardRoots.Add(chestsCard.parent.parent.gameObject);

            // An empty list still gets one muted placeholder row so the card is not blank.
            if (coveredContainers.Count == 0)
            {
                WardUIFactory.CreateBadgeRow(chestsCard, WardLocalizationExtensions.Localize("$wmb_access_no_containers"), "-", WardColorPalette.TextMuted, out _);
            }
            else
            {
                for (int i = 0; i < coveredContainers.Count; i++)
                {
                    CreateContainerRow(chestsCard, coveredContainers[i], canManageChests, zdo);
                }
            }

            // 3. Doors & Locks Card
            Transform doorsCard = WardUIFactory.CreateCard(_listContainer, WardLocalizationExtensions.Localize("$wmb_access_card_doors") + " (" + coveredDoors.Count + ")");
            _cardRoots.Add(doorsCard.parent.parent.gameObject);

            if (coveredDoors.Count == 0)
            {
                WardUIFactory.CreateBadgeRow(doorsCard, WardLocalizationExtensions.Localize("$wmb_access_no_doors"), "-", WardColorPalette.TextMuted, out _);
            }
            else
            {
                for (int i = 0; i < coveredDoors.Count; i++)
                {
                    CreateDoorRow(doorsCard, coveredDoors[i], canManageDoors, zdo);
                }
            }

            // 4. Portals & Gateways Card
            if (portalsUnlocked)
            {
                Transform portalsCard = WardUIFactory.CreateCard(_listContainer, WardLocalizationExtensions.Localize("$wmb_access_card_portals") + " (" + coveredPortals.Count + ")");
                _cardRoots.Add(portalsCard.parent.parent.gameObject);

                // Global portal enforcement toggle inside Portals card
                WardUIFactory.CreateToggleRow(portalsCard, "$wmb_access_enforce_portal", enforcePortals, (bool val) =>
                {
                    if (canManagePortals && _ward != null && _ward.m_nview != null && _ward.m_nview.IsValid())
                    {
                        _ward.m_nview.ClaimOwnership();
                        _ward.m_nview.GetZDO().Set(WardZdoKeys.PortalAccess, val);
                        Refresh();
                    }
                }, out _);

                // Portal rows are only listed while enforcement is on; otherwise a single row
                // explains that it is off.
                if (enforcePortals)
                {
                    if (coveredPortals.Count == 0)
                    {
                        WardUIFactory.CreateBadgeRow(portalsCard, WardLocalizationExtensions.Localize("$wmb_access_no_portals"), "-", WardColorPalette.TextMuted, out _);
                    }
                    else
                    {
                        for (int i = 0; i < coveredPortals.Count; i++)
                        {
                            CreatePortalRow(portalsCard, coveredPortals[i], canManagePortals, zdo);
                        }
                    }
                }
                else
                {
                    WardUIFactory.CreateBadgeRow(portalsCard, "$wmb_access_portal_disabled", WardLocalizationExtensions.Localize("$wmb_access_portal_disabled_desc"), WardColorPalette.TextMuted, out _);
                }
            }

            // Apply dynamic font sizes
            if (WardMainWindow.Instance != null)
            {
                WardMainWindow.ApplyFontSizeToHierarchy(_root, WardMainWindow.Instance.CurrentFontSizeMode);
            }
        }

        /// <summary>
        /// Returns baseName unchanged when the ward is invalid. Otherwise, for a non-sub-ward, the
        /// name gets a colored TextMeshPro rich-text prefix, for example "[Forge] Chest", when the
        /// point lies inside some other sub-ward.
        /// </summary>
        private string FormatEntityDisplayName(Vector3 pos, string baseName)
        {
            if (_ward == null || _ward.m_nview == null || !_ward.m_nview.IsValid())
            {
                return baseName;
            }

            ZDO wardZdo = _ward.m_nview.GetZDO();
            // A ward with no stored type is treated as Main.
            int type = wardZdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main);
            // A sub-ward skips the sub-ward prefix; for any other type, an entity sitting inside
            // a different sub-ward gets that sub-ward's name in front, so entities from nested
            // wards can be told apart in one list.
            if (type != (int)WardType.SubWard)
            {
                KnownWard sub = WardRegistryManager.Instance.GetWardCoveringPoint(pos, false);
                // Comparing against the bound ward's uid keeps a ward from prefixing its own
                // entities.
                if (sub != null && sub.Type == WardType.SubWard && sub.Id != wardZdo.m_uid)
                {
                    return $"<color=#93c5fd>[{sub.CustomName}]</color> " + baseName;
                }
            }

            return baseName;
        }

        /// <summary>
        /// Adds one container row with a role button and a fuel depot button. The name is the ZDO's
        /// custom name unless it is empty or equals "Container" in any casing. Otherwise it is the
        /// container's localized name, then its Piece's name, and finally the chest fallback, which
        /// also replaces an empty localization result.
        /// </summary>
        private void CreateContainerRow(Transform parent, Container container, bool canManage, ZDO wardZdo)
        {
            ZDO zdo = container.m_nview.GetZDO();
            string name = zdo.GetString(WardZdoKeys.ContainerName, string.Empty);

            string localizedPrefab = !string.IsNullOrEmpty(container.m_name) ? Localization.instance.Localize(container.m_name) :
                                    (container.GetComponent<Piece>() != null ? Localization.instance.Localize(container.GetComponent<Piece>().m_name) : WardLocalizationExtensions.Localize("$wmb_chest"));
            if (localizedPrefab == null || localizedPrefab == "") localizedPrefab = WardLocalizationExtensions.Localize("$wmb_chest");

            string displayName = !string.IsNullOrEmpty(name) && !name.Equals("Container", System.StringComparison.OrdinalIgnoreCase) ? name : localizedPrefab;
            displayName = FormatEntityDisplayName(container.transform.position, displayName);

            // Role names and colors come from the ward that registry lookup finds covering the
            // container's position. The bound ward is used when no ward is found, ZDOMan is
            // missing, or the found ZDO is null or invalid.
            ZDO governingWardZdo = wardZdo;
            KnownWard governingWard = WardRegistryManager.Instance.GetWardCoveringPoint(container.transform.position, false);
            if (governingWard != null && ZDOMan.instance != null)
            {
                ZDO gov = ZDOMan.instance.GetZDO(governingWard.Id);
                if (gov != null && gov.IsValid()) governingWardZdo = gov;
            }

            // Containers with no stored minimum role default to Resident.
            int roleId = zdo.GetInt(WardZdoKeys.ContainerMinRole, (int)WardRole.Resident);
            string roleName = WardRoleManager.GetRoleDisplayName(governingWardZdo, roleId);
            Color roleColor = WardRoleManager.GetRoleColor(governingWardZdo, roleId);

            bool isFuel = zdo.GetBool(WardZdoKeys.ContainerIsFuel, false);

            WardUIFactory.CreateSettingRow(parent, displayName, out Transform row, 34f);

            // Role Button
            GameObject roleBtnObj = GUIManager.Instance.CreateButton(roleName, row, Vector2.zero, Vector2.zero, Vector2.zero, 110f, 28f);
            RectTransform roleBtnRt = roleBtnObj.GetComponent<RectTransform>();
            roleBtnRt.sizeDelta = new Vector2(110f, 28f);
            roleBtnObj.SetLayoutDimensions(110f, 28f);
            WardUIFactory.SetupButtonText(roleBtnObj, roleName, 12f, roleColor, TextAlignmentOptions.Center, removeOverlay: true);

            Button roleBtn = roleBtnObj.GetComponent<Button>();
            // Without chest permission the button still shows the role but cannot be clicked.
            roleBtn.interactable = canManage;
            // The next role is computed from roleId as captured when this row was built. Refresh
            // rebuilds the row afterwards, so each click moves exactly one step from the role last
            // shown. Ownership is claimed only when the container's view is still valid; the ZDO
            // write and the network send happen either way.
            roleBtn.onClick.AddListener(() =>
            {
                int next = WardRoleManager.GetNextRoleId(governingWardZdo, roleId);
                if (container != null && container.m_nview != null && container.m_nview.IsValid())
                {
                    container.m_nview.ClaimOwnership();
                }
                zdo.Set(WardZdoKeys.ContainerMinRole, next, false);
                global::WardMeBruh.Networking.WardNetworkRouter.SendContainerRole(zdo.m_uid, next);
                Refresh();
            });

            // Fuel Depot Button
            GameObject fuelBtnObj = GUIManager.Instance.CreateButton(isFuel ? "✔ " + WardLocalizationExtensions.Localize("$wmb_access_fuel_depot") : "✖ " + WardLocalizationExtensions.Localize("$wmb_access_no_depot"), row, Vector2.zero, Vector2.zero, Vector2.zero, 120f, 28f);
            RectTransform fuelBtnRt = fuelBtnObj.GetComponent<RectTransform>();
            fuelBtnRt.sizeDelta = new Vector2(120f, 28f);
            fuelBtnObj.SetLayoutDimensions(120f, 28f);
            
            // Depot containers are shown in gold amber and others in muted text.
            Color fColor = isFuel ? WardColorPalette.GoldAmber : WardColorPalette.TextMuted;
            WardUIFactory.SetupButtonText(fuelBtnObj, isFuel ? "✔ " + WardLocalizationExtensions.Localize("$wmb_access_fuel_depot") : "✖ " + WardLocalizationExtensions.Localize("$wmb_access_no_depot"), 12f, fColor, TextAlignmentOptions.Center, removeOverlay: true);

            Button fuelBtn = fuelBtnObj.GetComponent<Button>();
            fuelBtn.interactable = canManage;
            // Writes the inverse of the captured isFuel, meaning the inverse of what the button
            // showed. The row is rebuilt afterwards, so the next click toggles back.
            fuelBtn.onClick.AddListener(() =>
            {
                if (container != null && container.m_nview != null && container.m_nview.IsValid())
                {
                    container.m_nview.ClaimOwnership();
                }
                zdo.Set(WardZdoKeys.ContainerIsFuel, !isFuel);
                global::WardMeBruh.Networking.WardNetworkRouter.SendContainerFuel(zdo.m_uid, !isFuel);
                Refresh();
            });
        }

        /// <summary>
        /// Works like the container row, but reads the custom name from the door name key, treats
        /// "Door" in any casing as no custom name, falls back to the door fallback name, and has no
        /// fuel button.
        /// </summary>
        private void CreateDoorRow(Transform parent, Door door, bool canManage, ZDO wardZdo)
        {
            ZDO zdo = door.m_nview.GetZDO();
            string name = zdo.GetString(WardZdoKeys.DoorName, string.Empty);

            string localizedPrefab = !string.IsNullOrEmpty(door.m_name) ? Localization.instance.Localize(door.m_name) :
                                    (door.GetComponent<Piece>() != null ? Localization.instance.Localize(door.GetComponent<Piece>().m_name) : WardLocalizationExtensions.Localize("$wmb_door"));
            if (localizedPrefab == null || localizedPrefab == "") localizedPrefab = WardLocalizationExtensions.Localize("$wmb_door");

            string displayName = !string.IsNullOrEmpty(name) && !name.Equals("Door", System.StringComparison.OrdinalIgnoreCase) ? name : localizedPrefab;
            displayName = FormatEntityDisplayName(door.transform.position, displayName);

            ZDO governingWardZdo = wardZdo;
            KnownWard governingWard = WardRegistryManager.Instance.GetWardCoveringPoint(door.transform.position, false);
            if (governingWard != null && ZDOMan.instance != null)
            {
                ZDO gov = ZDOMan.instance.GetZDO(governingWard.Id);
                if (gov != null && gov.IsValid()) governingWardZdo = gov;
            }

            // Doors with no stored minimum role default to Guest, while containers and portals
            // default to Resident.
            int roleId = zdo.GetInt(WardZdoKeys.DoorMinRole, (int)WardRole.Guest);
            string roleName = WardRoleManager.GetRoleDisplayName(governingWardZdo, roleId);
            Color roleColor = WardRoleManager.GetRoleColor(governingWardZdo, roleId);

            WardUIFactory.CreateSettingRow(parent, displayName, out Transform row, 34f);

            // Role Button
            GameObject roleBtnObj = GUIManager.Instance.CreateButton(roleName, row, Vector2.zero, Vector2.zero, Vector2.zero, 110f, 28f);
            RectTransform roleBtnRt = roleBtnObj.GetComponent<RectTransform>();
            roleBtnRt.sizeDelta = new Vector2(110f, 28f);
            roleBtnObj.SetLayoutDimensions(110f, 28f);
            WardUIFactory.SetupButtonText(roleBtnObj, roleName, 12f, roleColor, TextAlignmentOptions.Center, removeOverlay: true);

            Button roleBtn = roleBtnObj.GetComponent<Button>();
            roleBtn.interactable = canManage;
            // Same click sequence as the container role button: step from the captured role, claim
            // ownership if the view is valid, write, send, rebuild.
            roleBtn.onClick.AddListener(() =>
            {
                int next = WardRoleManager.GetNextRoleId(governingWardZdo, roleId);
                if (door != null && door.m_nview != null && door.m_nview.IsValid())
                {
                    door.m_nview.ClaimOwnership();
                }
                zdo.Set(global::WardMeBruh.Configuration.WardZdoKeys.DoorMinRole, next, false);
                global::WardMeBruh.Networking.WardNetworkRouter.SendDoorRole(zdo.m_uid, next);
                Refresh();
            });
        }

        /// <summary>
        /// Portals have no stored custom name; the label uses the portal's tag, for example tag
        /// "home" gives the portal unit followed by: "home". An empty tag gives the portal unit
        /// with the untagged text in parentheses.
        /// </summary>
        private void CreatePortalRow(Transform parent, TeleportWorld portal, bool canManage, ZDO wardZdo)
        {
            ZDO zdo = portal.m_nview.GetZDO();
            string tag = portal.GetText();
            string displayName = !string.IsNullOrEmpty(tag) ? WardLocalizationExtensions.Localize("$wmb_access_portals_unit") + ": \"" + tag + "\"" : WardLocalizationExtensions.Localize("$wmb_access_portals_unit") + " (" + WardLocalizationExtensions.Localize("$wmb_untagged") + ")";
            displayName = FormatEntityDisplayName(portal.transform.position, displayName);

            ZDO governingWardZdo = wardZdo;
            KnownWard governingWard = WardRegistryManager.Instance.GetWardCoveringPoint(portal.transform.position, false);
            if (governingWard != null && ZDOMan.instance != null)
            {
                ZDO gov = ZDOMan.instance.GetZDO(governingWard.Id);
                if (gov != null && gov.IsValid()) governingWardZdo = gov;
            }

            // Portals with no stored minimum role default to Resident.
            int roleId = zdo.GetInt(WardZdoKeys.PortalMinRole, (int)WardRole.Resident);
            string roleName = WardRoleManager.GetRoleDisplayName(governingWardZdo, roleId);
            Color roleColor = WardRoleManager.GetRoleColor(governingWardZdo, roleId);

            WardUIFactory.CreateSettingRow(parent, displayName, out Transform row, 34f);

            // Role Button
            GameObject roleBtnObj = GUIManager.Instance.CreateButton(roleName, row, Vector2.zero, Vector2.zero, Vector2.zero, 110f, 28f);
            RectTransform roleBtnRt = roleBtnObj.GetComponent<RectTransform>();
            roleBtnRt.sizeDelta = new Vector2(110f, 28f);
            roleBtnObj.SetLayoutDimensions(110f, 28f);
            WardUIFactory.SetupButtonText(roleBtnObj, roleName, 12f, roleColor, TextAlignmentOptions.Center, removeOverlay: true);

            Button roleBtn = roleBtnObj.GetComponent<Button>();
            roleBtn.interactable = canManage;
            roleBtn.onClick.AddListener(() =>
            {
                // Unlike the door and container buttons, this one also calls ZDOMan's
                // SetDirtyPortals after writing the new role and before sending it.
                int next = WardRoleManager.GetNextRoleId(governingWardZdo, roleId);
                if (portal != null && portal.m_nview != null && portal.m_nview.IsValid())
                {
                    portal.m_nview.ClaimOwnership();
                }
                zdo.Set(WardZdoKeys.PortalMinRole, next, false);
                if (ZDOMan.instance != null)
                {
                    ZDOMan.instance.SetDirtyPortals();
                }
                global::WardMeBruh.Networking.WardNetworkRouter.SendPortalRole(zdo.m_uid, next);
                Refresh();
            });
        }
    }
}
