/*
 * Keeps a process-wide registry of permission capabilities and custom role templates. It reads,
 * repairs, caches and writes the role definitions and player role assignments that each ward
 * stores as strings on its ZDO. Most ZDO-taking methods first resolve the ward through
 * WardQueryService.GetEffectiveWardZdo, so the data is read from and written to the ZDO that call
 * returns. GetRoleDefinitions parses the stored roles and runs migrations plus the unlock-driven
 * grants of EnsureRoleDefaultsForUnlockedFeatures, and it writes back only when something changed;
 * GetRoleAssignments falls back to the legacy manager and resident rosters. CanPerform and
 * GetGrantedPermissions combine feature unlocks, admin status, creator ownership, parent-ward
 * ownership and HasPermission's level inheritance. Both caches are keyed by ZDOID and are reused
 * only while the stored string still equals the cached one.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.UI;

namespace WardMeBruh.Services
{
    /// <summary>
    /// Unified role and capability permission system for Ward of the Allfather.
    /// Centralizes owner-defined role templates, per-player role assignments,
    /// and per-permission capability checks.
    /// </summary>
    public static class WardRoleManager
    {
        // Serialization format: rid:rN:lvlN:colorHex:c1,c2,c3|...
        private const char RoleDelimiter = '|';
        /// <summary>
        /// Role names have every ':' and '|' replaced with '_' when saved, so these delimiters
        /// cannot split a name. Permission ids and the colour string are written unchanged, so they
        /// must not contain ':', '|' or ','.
        /// </summary>
        private const char FieldDelimiter = ':';
        private const char PermDelimiter = ',';

        // Registered permission capabilities
        private static readonly Dictionary<string, FeaturePermission> _registeredPermissions =
            new Dictionary<string, FeaturePermission>(StringComparer.OrdinalIgnoreCase);

        // Ordered permission ID registry (fixed order for bitmask compatibility)
        private static readonly List<string> _orderedPermissionIds = new List<string>();

        // Cached parsed roles per ward
        private static readonly Dictionary<ZDOID, CachedRoleDefinitions> _cachedDefinitions =
            new Dictionary<ZDOID, CachedRoleDefinitions>();

        // Cached parsed player assignments per ward
        private static readonly Dictionary<ZDOID, CachedRoleAssignments> _cachedAssignments =
            new Dictionary<ZDOID, CachedRoleAssignments>();

        // Registered custom Role Templates
        private static readonly List<WardRoleDefinition> _registeredRoleTemplates = new List<WardRoleDefinition>();

        // Sync flag
        private static bool _initialized;

        /// <summary>
        /// Cached role definitions for a single ward.
        /// </summary>
        private class CachedRoleDefinitions
        {
            /// <summary>
            /// The exact string these roles were parsed from or serialized to. A lookup reuses
            /// Roles only when the ZDO still holds an ordinally equal string.
            /// </summary>
            public string RawString;
            /// <summary>
            /// This is the same list instance that GetRoleDefinitions hands back, so a caller that
            /// edits the returned list also edits this cached copy until the stored string changes.
            /// </summary>
            public List<WardRoleDefinition> Roles;
        }

        /// <summary>
        /// Cached player assignments for a single ward.
        /// </summary>
        private class CachedRoleAssignments
        {
            /// <summary>
            /// The stored assignments string at the time of caching, compared ordinally against the
            /// ZDO on every GetRoleAssignments call.
            /// </summary>
            public string RawString;
            /// <summary>
            /// Shared with every caller of GetRoleAssignments for this ward, so edits to it are
            /// seen by later calls even before they are saved.
            /// </summary>
            public WardRoleAssignments Assignments;
        }

        // ═══════════════════════════════════════════════════════════
        //  Permission Registration
        // ═══════════════════════════════════════════════════════════

        public static void Initialize()
        {
            // The guard makes default registration run once per process; later calls return at
            // once.
            if (_initialized) return;
            _initialized = true;
            // The flag is set before registration, so a second Initialize call made during
            // registration would not register the defaults twice.
            RegisterDefaultPermissions();
        }

        /// <summary>
        /// Adds or replaces a capability under its Id, with the dictionary matching ids
        /// case-insensitively. A null permission or one with an empty Id is ignored. Replacing
        /// keeps the entry's slot in the ordered list, so its bit index in the per-ward
        /// established-defaults mask does not move.
        /// </summary>
        public static void RegisterPermission(FeaturePermission permission)
        {
            if (permission == null || string.IsNullOrEmpty(permission.Id)) return;
            _registeredPermissions[permission.Id] = permission;
            // Ids are appended in first-registration order, and that index becomes the bit number
            // stored in EstablishedRoleDefaults. Reordering registrations would therefore make
            // stored bits refer to different permissions. The Contains check here is
            // case-sensitive, unlike the dictionary key.
            if (!_orderedPermissionIds.Contains(permission.Id))
            {
                _orderedPermissionIds.Add(permission.Id);
            }
        }

        public static IReadOnlyCollection<FeaturePermission> GetAllPermissions()
        {
            // Registration happens lazily here, so callers never see an empty registry just
            // because Initialize was not called yet.
            EnsureInitialized();
            // Returns the dictionary's live value view rather than a copy, so permissions
            // registered later appear in it.
            return _registeredPermissions.Values;
        }

        public static IReadOnlyCollection<string> GetAllPermissionIds()
        {
            EnsureInitialized();
            // Also a live view. The keys keep the casing of the first registration under each id.
            return _registeredPermissions.Keys;
        }

        /// <summary>
        /// Filters the registry by category, then orders the result ascending by SortOrder.
        /// List.Sort is not stable, so two permissions with equal SortOrder may come out in either
        /// order.
        /// </summary>
        public static List<FeaturePermission> GetPermissionsByCategory(WardCapabilityCategory category)
        {
            EnsureInitialized();
            List<FeaturePermission> result = new List<FeaturePermission>();
            foreach (KeyValuePair<string, FeaturePermission> entry in _registeredPermissions)
            {
                if (entry.Value.Category == category)
                {
                    result.Add(entry.Value);
                }
            }
            result.Sort((a, b) => a.SortOrder.CompareTo(b.SortOrder));
            return result;
        }

        // ═══════════════════════════════════════════════════════════
        //  Role Registration & Templates
        // ═══════════════════════════════════════════════════════════

        public static List<WardRoleDefinition> CreateDefaultRoleDefinitions()
        {
            // Builds a new set of the four built-in roles, each with Id equal to Level from 0 to
            // 3. Each role is seeded with the registered permissions whose DefaultRole matches it,
            // then clones of custom templates are appended. With only the default registrations,
            // Guest gets core.dome_access; Resident gets core.benefits, core.building,
            // core.farming, core.harvest and core.view_gui; Owner gets core.extend_ward,
            // core.attune_ward, defenses.dome_size and personnel.governance; Manager gets the
            // rest.
            EnsureInitialized();

            // Guest (Level 0)
            WardRoleDefinition guest = new WardRoleDefinition(0, "$wmb_role_guest", 0,
                WardColorPalette.ColorHex(WardColorPalette.TextMuted));
            
            // Resident (Level 1)
            WardRoleDefinition resident = new WardRoleDefinition(1, "$wmb_role_resident", 1,
                WardColorPalette.ColorHex(WardColorPalette.ValheimGreen));
            
            // Manager (Level 2)
            WardRoleDefinition manager = new WardRoleDefinition(2, "$wmb_role_manager", 2,
                WardColorPalette.ColorHex(WardColorPalette.IceBlue));
            
            // Owner / Bound Warden (Level 3)
            WardRoleDefinition owner = new WardRoleDefinition(3, "$wmb_role_owner", 3,
                WardColorPalette.ColorHex(WardColorPalette.GoldAmber));

            // Only DefaultRole values matching one of the four built-in roles are seeded. A
            // permission with any other DefaultRole starts ungranted in every role.
            foreach (KeyValuePair<string, FeaturePermission> entry in _registeredPermissions)
            {
                FeaturePermission perm = entry.Value;
                if (perm.DefaultRole == WardRole.Guest) guest.AddPermission(perm.Id);
                else if (perm.DefaultRole == WardRole.Resident) resident.AddPermission(perm.Id);
                else if (perm.DefaultRole == WardRole.Manager) manager.AddPermission(perm.Id);
                else if (perm.DefaultRole == WardRole.Owner) owner.AddPermission(perm.Id);
            }

            // The built-in roles are listed in level order first; the final sort places the
            // templates among them by Level.
            List<WardRoleDefinition> list = new List<WardRoleDefinition> { guest, resident, manager, owner };

            // Add any custom registered role templates
            for (int i = 0; i < _registeredRoleTemplates.Count; i++)
            {
                // Each template is copied into a new WardRoleDefinition, so per-ward edits work on
                // a separate object from the registered template.
                WardRoleDefinition customTemplate = _registeredRoleTemplates[i];
                // Clone custom role template with fresh assignment set
                WardRoleDefinition template = new WardRoleDefinition(customTemplate.Id, customTemplate.Name, customTemplate.Level, customTemplate.ColorHex);
                foreach (string permId in customTemplate.ExplicitPermissions)
                {
                    template.AddPermission(permId);
                }
                list.Add(template);
            }

            // Callers receive roles in ascending Level. A template that shares a Level with a
            // built-in role may land on either side of it, because List.Sort is unstable.
            list.Sort((a, b) => a.Level.CompareTo(b.Level));
            return list;
        }

        /// <summary>
        /// Adds a custom role template or replaces the first existing one with the same Id or the
        /// same case-insensitive name. Null or nameless templates are ignored. Templates are held
        /// by reference and are copied into wards by CreateDefaultRoleDefinitions and
        /// GetRoleDefinitions.
        /// </summary>
        public static void RegisterRoleTemplate(WardRoleDefinition roleDef)
        {
            if (roleDef == null || string.IsNullOrEmpty(roleDef.Name)) return;

            for (int i = 0; i < _registeredRoleTemplates.Count; i++)
            {
                // A match on either Id or name counts, so a new template can replace one that has
                // a different Id but the same name.
                if (_registeredRoleTemplates[i].Id == roleDef.Id || _registeredRoleTemplates[i].Name.Equals(roleDef.Name, StringComparison.OrdinalIgnoreCase))
                {
                    _registeredRoleTemplates[i] = roleDef;
                    return;
                }
            }
            _registeredRoleTemplates.Add(roleDef);
        }

        // ═══════════════════════════════════════════════════════════
        //  Serialization & Legacy Sync
        // ═══════════════════════════════════════════════════════════

        public static List<WardRoleDefinition> GetRoleDefinitions(ZDO wardZdo)
        {
            // Returns the ward's role list. It reuses the cache when the stored string has not
            // changed, and otherwise parses the string and applies the repairs below. The list is
            // saved back only if a repair changed it.
            EnsureInitialized();
            // A null ward gets freshly built defaults that are neither saved nor cached.
            if (wardZdo == null) return CreateDefaultRoleDefinitions();

            // Resolve root parent if this is a sub-ward
            wardZdo = WardQueryService.GetEffectiveWardZdo(wardZdo);
            // The same unsaved defaults are returned when the effective ward cannot be resolved.
            if (wardZdo == null) return CreateDefaultRoleDefinitions();

            // The string is read before the cache check, so any write that changes it on the ZDO
            // makes the cached entry stale on the next call.
            string raw = wardZdo.GetString(WardZdoKeys.RoleDefinitions, string.Empty);

            // Check cache
            CachedRoleDefinitions cachedEntry;
            if (_cachedDefinitions.TryGetValue(wardZdo.m_uid, out cachedEntry))
            {
                // The reference check catches the case where the string object is the one just
                // cached. Ordinal equality covers a new but identical string.
                if (object.ReferenceEquals(cachedEntry.RawString, raw) || string.Equals(cachedEntry.RawString, raw, StringComparison.Ordinal))
                {
                    // Unlock grants are re-applied even on a cache hit, because a feature can
                    // unlock without the role string changing. Any resulting grant is saved, which
                    // replaces the cache entry with the new string.
                    if (EnsureRoleDefaultsForUnlockedFeatures(wardZdo, cachedEntry.Roles))
                        SaveRoleDefinitions(wardZdo, cachedEntry.Roles);
                    // The cached list object itself is returned, so every caller for this ward
                    // shares it.
                    return cachedEntry.Roles;
                }
            }

            // An empty stored value means roles were never saved for this ward. Defaults are
            // built, unlock grants applied, and the result saved at once. That save also sets
            // RoleDefinitionsMigrated, so later loads skip the doors and chests move.
            if (string.IsNullOrEmpty(raw))
            {
                List<WardRoleDefinition> defaults = CreateDefaultRoleDefinitions();
                EnsureRoleDefaultsForUnlockedFeatures(wardZdo, defaults);
                SaveRoleDefinitions(wardZdo, defaults);
                return defaults;
            }

            // Records whether any repair below altered the list; only then is it written back to
            // the ZDO.
            bool changedDuringSync = false;
            List<WardRoleDefinition> deserialized = DeserializeRoles(raw);
            // A non-empty string with no parsable record, for example every record lacking a
            // numeric Id or Level, is replaced by defaults and saved.
            if (deserialized.Count == 0)
            {
                deserialized = CreateDefaultRoleDefinitions();
                changedDuringSync = true;
            }
            else
            {
                // Synchronize: ensure Bound Warden (Id 3) has all registered permissions
                for (int i = 0; i < deserialized.Count; i++)
                {
                    // Only the first role with the Owner Id is topped up. Any registered
                    // permission missing from its explicit list is added, so the saved string
                    // lists every capability on that role.
                    if (deserialized[i].Id == (int)WardRole.Owner)
                    {
                        foreach (string permId in _registeredPermissions.Keys)
                        {
                            if (!deserialized[i].HasExplicitPermission(permId))
                            {
                                // Each addition marks the list changed, so a permission registered
                                // since the last save causes exactly one rewrite.
                                deserialized[i].AddPermission(permId);
                                changedDuringSync = true;
                            }
                        }
                        break;
                    }
                }

                // One-time migration: update legacy Guest / Resident names to localization keys
                for (int i = 0; i < deserialized.Count; i++)
                {
                    // A Guest role still carrying the literal name "Guest" is renamed to its
                    // localization key. Any other name an owner chose is left as is.
                    if (deserialized[i].Id == (int)WardRole.Guest)
                    {
                        if (deserialized[i].Name == "Guest" || deserialized[i].Name == "$wmb_role_guest")
                        {
                            if (deserialized[i].Name != "$wmb_role_guest")
                            {
                                deserialized[i].Name = "$wmb_role_guest";
                                changedDuringSync = true;
                            }
                        }
                    }
                }

                // One-time migration: move doors and chests from Resident to Manager
                WardRoleDefinition residentRole = null;
                // Both roles are found by Id; if an Id appears more than once, the last occurrence
                // is used.
                WardRoleDefinition managerRole = null;
                for (int i = 0; i < deserialized.Count; i++)
                {
                    if (deserialized[i].Id == (int)WardRole.Resident) residentRole = deserialized[i];
                    else if (deserialized[i].Id == (int)WardRole.Manager) managerRole = deserialized[i];
                }

                // RoleDefinitionsMigrated is set by every SaveRoleDefinitions call. So once a ward
                // has been saved, a doors or chests grant that an owner later gives to Residents
                // is kept rather than moved.
                if (residentRole != null && managerRole != null && !wardZdo.GetBool(WardZdoKeys.RoleDefinitionsMigrated, false))
                {
                    // The move to Manager runs only when both Id 1 and Id 2 exist and no save has
                    // marked the roles migrated; otherwise the Resident grant is left untouched.
                    if (residentRole.HasExplicitPermission("access.doors"))
                    {
                        // The permission is taken off Resident and added to Manager unless Manager
                        // already has it. Either way the list counts as changed.
                        residentRole.RemovePermission("access.doors");
                        if (!managerRole.HasExplicitPermission("access.doors"))
                        {
                            managerRole.AddPermission("access.doors");
                        }
                        changedDuringSync = true;
                    }
                    if (residentRole.HasExplicitPermission("access.chests"))
                    {
                        residentRole.RemovePermission("access.chests");
                        if (!managerRole.HasExplicitPermission("access.chests"))
                        {
                            managerRole.AddPermission("access.chests");
                        }
                        changedDuringSync = true;
                    }
                }

                // One-time migration: strip redundant higher-tier permissions from lower-tier roles
                for (int i = 0; i < deserialized.Count; i++)
                {
                    // A permission this role holds explicitly is dropped when any role with a
                    // strictly lower Level also holds it, because HasPermission already inherits
                    // it upward. For example, if Guest at level 0 and Manager at level 2 both list
                    // access.doors, Manager's copy is removed. Roles at equal Level are not
                    // compared.
                    WardRoleDefinition role = deserialized[i];
                    if (role.Id == (int)WardRole.Owner) continue; // skip Bound Warden (absolute authority)

                    // Removals are collected first and applied after the loop, so
                    // ExplicitPermissions is not modified while it is being enumerated.
                    List<string> redundantPerms = null;
                    foreach (string permId in role.ExplicitPermissions)
                    {
                        for (int j = 0; j < deserialized.Count; j++)
                        {
                            if (deserialized[j].Level < role.Level && deserialized[j].HasExplicitPermission(permId))
                            {
                                if (redundantPerms == null) redundantPerms = new List<string>();
                                // The inner loop breaks after the first lower holder, so each
                                // redundant permission is recorded once.
                                redundantPerms.Add(permId);
                                break;
                            }
                        }
                    }

                    if (redundantPerms != null && redundantPerms.Count > 0)
                    {
                        for (int k = 0; k < redundantPerms.Count; k++)
                        {
                            role.RemovePermission(redundantPerms[k]);
                        }
                        changedDuringSync = true;
                    }
                }

                // Auto-populate newly registered custom Role Templates
                for (int i = 0; i < _registeredRoleTemplates.Count; i++)
                {
                    // A registered template is added to the ward only if no role matches it by Id
                    // or case-insensitive name. A role the owner renamed but whose Id still
                    // matches therefore counts as present and is not duplicated.
                    WardRoleDefinition customTemplate = _registeredRoleTemplates[i];
                    bool alreadyExists = false;
                    for (int j = 0; j < deserialized.Count; j++)
                    {
                        if (deserialized[j].Id == customTemplate.Id || deserialized[j].Name.Equals(customTemplate.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            alreadyExists = true;
                            break;
                        }
                    }

                    if (!alreadyExists)
                    {
                        WardRoleDefinition clone = new WardRoleDefinition(customTemplate.Id, customTemplate.Name, customTemplate.Level, customTemplate.ColorHex);
                        foreach (string permId in customTemplate.ExplicitPermissions)
                        {
                            clone.AddPermission(permId);
                        }
                        // The clone gets the template's own Level, and the sort further down
                        // places it among the existing roles.
                        deserialized.Add(clone);
                        changedDuringSync = true;
                    }
                }
            }

            // This runs on both the parsed list and the defaults fallback, so newly unlocked
            // features get their default grants before the list is sorted and saved.
            if (EnsureRoleDefaultsForUnlockedFeatures(wardZdo, deserialized))
                changedDuringSync = true;

            // Roles are kept in ascending Level, so any string written below also lists them in
            // level order.
            deserialized.Sort((a, b) => a.Level.CompareTo(b.Level));

            if (changedDuringSync)
            {
                // Saving stores the string, sets RoleDefinitionsMigrated and caches this list
                // under the new string.
                SaveRoleDefinitions(wardZdo, deserialized);
            }
            else
            {
                // Only cache if we didn't save (SaveRoleDefinitions caches the result)
                _cachedDefinitions[wardZdo.m_uid] = new CachedRoleDefinitions
                {
                    RawString = raw,
                    Roles = deserialized
                };
            }

            // The same instance that is now cached is returned.
            return deserialized;
        }

        /// <summary>
        /// Applies each permission's default grant once: the first time its feature is found
        /// unlocked on this ward. That fact is recorded in a 64-bit mask stored under
        /// EstablishedRoleDefaults, where bit n belongs to the nth id in registration order. It
        /// returns true only when the role list changed; the mask itself is written to the ZDO
        /// directly, even when no role changed.
        /// </summary>
        public static bool EnsureRoleDefaultsForUnlockedFeatures(ZDO wardZdo, List<WardRoleDefinition> roles)
        {
            // Null or empty input does nothing and reports no change.
            if (wardZdo == null || roles == null || roles.Count == 0)
                return false;

            // Resolving here too lets callers pass a sub-ward ZDO; the mask is kept on the
            // effective ward.
            wardZdo = WardQueryService.GetEffectiveWardZdo(wardZdo);
            if (wardZdo == null)
                return false;

            EnsureInitialized();

            // For example, with only the default registrations a stored value of 9 has bits 0 and
            // 3 set, meaning core.dome_access and core.farming have already been established.
            long established = wardZdo.GetLong(WardZdoKeys.EstablishedRoleDefaults, 0L);
            long original = established;
            bool changed = false;

            WardRoleDefinition guestRole = null;
            WardRoleDefinition residentRole = null;
            WardRoleDefinition managerRole = null;
            WardRoleDefinition ownerRole = null;
            // The built-in roles are found by Id. When one is missing its default grant is
            // skipped, but the bit is still set below, so the grant is not retried later.
            for (int i = 0; i < roles.Count; i++)
            {
                if (roles[i].Id == (int)WardRole.Guest) guestRole = roles[i];
                else if (roles[i].Id == (int)WardRole.Resident) residentRole = roles[i];
                else if (roles[i].Id == (int)WardRole.Manager) managerRole = roles[i];
                else if (roles[i].Id == (int)WardRole.Owner) ownerRole = roles[i];
            }

            // When progression is off, IsPermissionFeatureUnlocked reports every feature as
            // unlocked, so all defaults are established on the first pass.
            bool progressionEnabled = ConfigRegistry.EnableProgressionSystem.Value;

            foreach (KeyValuePair<string, FeaturePermission> entry in _registeredPermissions)
            {
                FeaturePermission perm = entry.Value;
                // A permission beyond the 64th registered id gets no bit. It is never marked
                // established and so never receives its default grant here, but it is still
                // stripped while locked.
                int idx = _orderedPermissionIds.IndexOf(perm.Id);
                // For index 5 the bit is 1L << 5, which is 32. Index 63 gives the sign bit, which
                // is nonzero and therefore still usable.
                long bit = (idx >= 0 && idx < 64) ? (1L << idx) : 0L;

                // No player id is passed, so the unlock is judged with playerId 0.
                if (IsPermissionFeatureUnlocked(wardZdo, perm.Id))
                {
                    // Only a feature that is unlocked and not yet established is granted. Once its
                    // bit is set, an owner who removes the permission from a role will not see it
                    // re-added on later loads.
                    if (bit != 0L && (established & bit) == 0L)
                    {
                        WardRoleDefinition targetRole;
                        switch (perm.DefaultRole)
                        {
                            case WardRole.Guest: targetRole = guestRole; break;
                            case WardRole.Resident: targetRole = residentRole; break;
                            case WardRole.Manager: targetRole = managerRole; break;
                            case WardRole.Owner: targetRole = ownerRole; break;
                            default: targetRole = null; break;
                        }

                        if (targetRole != null && !targetRole.HasExplicitPermission(perm.Id))
                        {
                            // The grant is skipped when a role with lower Level already holds the
                            // permission, since the target would inherit it anyway. The bit is
                            // still set, so this choice is final.
                            bool isRedundant = false;
                            for (int i = 0; i < roles.Count; i++)
                            {
                                if (roles[i].Level < targetRole.Level && roles[i].HasExplicitPermission(perm.Id))
                                {
                                    isRedundant = true;
                                    break;
                                }
                            }
                            if (!isRedundant)
                            {
                                targetRole.AddPermission(perm.Id);
                                changed = true;
                            }
                        }

                        // Also always ensure Bound Warden has administrative access
                        if (ownerRole != null && !ownerRole.HasExplicitPermission(perm.Id))
                        {
                            ownerRole.AddPermission(perm.Id);
                            changed = true;
                        }

                        // The permission is marked established whether or not any role actually
                        // changed.
                        established |= bit;
                    }
                }
                else
                {
                    // While progression is on and the feature is locked, every role except the one
                    // with the Owner Id loses the explicit permission and the bit is cleared. The
                    // default grant is then applied again when the feature unlocks.
                    if (progressionEnabled)
                    {
                        // Strip explicitly granted permissions from roles if feature becomes locked
                        for (int i = 0; i < roles.Count; i++)
                        {
                            if (roles[i].Id != (int)WardRole.Owner && roles[i].HasExplicitPermission(perm.Id))
                            {
                                roles[i].RemovePermission(perm.Id);
                                changed = true;
                            }
                        }
                        if (bit != 0L && (established & bit) != 0L)
                        {
                            established &= ~bit;
                        }
                    }
                }
            }

            // The mask is written only when it changed, so a pass with nothing new causes no ZDO
            // write.
            if (established != original)
                wardZdo.Set(WardZdoKeys.EstablishedRoleDefaults, established);

            return changed;
        }

        /// <summary>
        /// Serializes the list, stores it on the effective ward, sets RoleDefinitionsMigrated and
        /// caches the same list instance against the new string, so the next GetRoleDefinitions
        /// call hits the cache. Null input is ignored.
        /// </summary>
        public static void SaveRoleDefinitions(ZDO wardZdo, List<WardRoleDefinition> roles)
        {
            if (wardZdo == null || roles == null) return;

            // Resolve root parent if this is a sub-ward
            wardZdo = WardQueryService.GetEffectiveWardZdo(wardZdo);
            if (wardZdo == null) return;

            string serialized = SerializeRoles(roles);
            wardZdo.Set(WardZdoKeys.RoleDefinitions, serialized);
            // This flag is set on every save and so turns off the doors and chests move in
            // GetRoleDefinitions for this ward from then on.
            wardZdo.Set(WardZdoKeys.RoleDefinitionsMigrated, true);

            // Update cache
            _cachedDefinitions[wardZdo.m_uid] = new CachedRoleDefinitions
            {
                RawString = serialized,
                Roles = roles
            };
        }

        /// <summary>
        /// Returns the player-to-role assignments for the effective ward: from cache, from the
        /// stored string, or converted from the legacy manager and resident rosters. A null or
        /// unresolvable ward gets a new empty object that is neither cached nor saved.
        /// </summary>
        public static WardRoleAssignments GetRoleAssignments(ZDO wardZdo)
        {
            if (wardZdo == null) return new WardRoleAssignments();

            // Resolve root parent if this is a sub-ward
            wardZdo = WardQueryService.GetEffectiveWardZdo(wardZdo);
            if (wardZdo == null) return new WardRoleAssignments();

            string raw = wardZdo.GetString(WardZdoKeys.RoleAssignments, string.Empty);

            CachedRoleAssignments cachedEntry;
            if (_cachedAssignments.TryGetValue(wardZdo.m_uid, out cachedEntry))
            {
                if (object.ReferenceEquals(cachedEntry.RawString, raw) || string.Equals(cachedEntry.RawString, raw, StringComparison.Ordinal))
                {
                    // The cached object itself is returned, so edits to it are visible to later
                    // calls for this ward until the stored string changes.
                    return cachedEntry.Assignments;
                }
            }

            // A parsed string is cached under that exact string but not written back to the ZDO.
            if (!string.IsNullOrEmpty(raw))
            {
                WardRoleAssignments deserialized = WardRoleAssignments.Deserialize(raw);
                _cachedAssignments[wardZdo.m_uid] = new CachedRoleAssignments
                {
                    RawString = raw,
                    Assignments = deserialized
                };
                return deserialized;
            }

            // Perform lazy migration from Legacy Managers / Residents lists
            WardRoleAssignments migrated = new WardRoleAssignments();

            // The legacy rosters are read only when the RoleAssignments string is empty.
            string legacyManagersRaw = wardZdo.GetString(WardZdoKeys.RolesManagers, string.Empty);
            WardRoster legacyMgrRoster = !string.IsNullOrEmpty(legacyManagersRaw) ? WardRoster.Deserialize(legacyManagersRaw) : null;

            string legacyResidentsRaw = wardZdo.GetString(WardZdoKeys.RolesResidents, string.Empty);
            WardRoster legacyResRoster = !string.IsNullOrEmpty(legacyResidentsRaw) ? WardRoster.Deserialize(legacyResidentsRaw) : null;

            // If either roster has entries, the converted assignments are saved, which also
            // rewrites both rosters from them. Otherwise the empty result is cached against the
            // empty string, so later calls skip reading the rosters until InvalidateWard or
            // ClearCaches.
            if ((legacyMgrRoster != null && legacyMgrRoster.Entries.Count > 0) ||
                (legacyResRoster != null && legacyResRoster.Entries.Count > 0))
            {
                migrated.SyncFromLegacy(legacyMgrRoster, legacyResRoster);
                SaveRoleAssignments(wardZdo, migrated);
            }
            else
            {
                _cachedAssignments[wardZdo.m_uid] = new CachedRoleAssignments
                {
                    RawString = raw,
                    Assignments = migrated
                };
            }

            return migrated;
        }

        /// <summary>
        /// Writes the assignments string and then both legacy rosters derived from the same data,
        /// and caches this instance under the string just written. Because RawString matches what
        /// the ZDO now holds, the next GetRoleAssignments call hits the cache.
        /// </summary>
        public static void SaveRoleAssignments(ZDO wardZdo, WardRoleAssignments assignments)
        {
            if (wardZdo == null || assignments == null) return;

            wardZdo = WardQueryService.GetEffectiveWardZdo(wardZdo);
            if (wardZdo == null) return;

            string serialized = assignments.Serialize();
            wardZdo.Set(WardZdoKeys.RoleAssignments, serialized);

            // Synchronize to legacy properties for absolute backwards compatibility
            WardRoster compatMgrRoster;
            WardRoster compatResRoster;
            // SyncToLegacy produces both rosters as out values, and both are written on every
            // save, even when one of them is empty.
            assignments.SyncToLegacy(out compatMgrRoster, out compatResRoster);

            wardZdo.Set(WardZdoKeys.RolesManagers, compatMgrRoster.Serialize());
            wardZdo.Set(WardZdoKeys.RolesResidents, compatResRoster.Serialize());

            _cachedAssignments[wardZdo.m_uid] = new CachedRoleAssignments
            {
                RawString = serialized,
                Assignments = assignments
            };
        }

        /// <summary>
        /// Drops both cached entries for one ward id, forcing the next read to reparse the stored
        /// strings. Entries are cached under the effective ward's id, so the id passed in must be
        /// that one for this to take effect.
        /// </summary>
        public static void InvalidateWard(ZDOID wardId)
        {
            _cachedDefinitions.Remove(wardId);
            _cachedAssignments.Remove(wardId);
        }

        /// <summary>
        /// Empties both caches; registered permissions and role templates are kept.
        /// </summary>
        public static void ClearCaches()
        {
            _cachedDefinitions.Clear();
            _cachedAssignments.Clear();
        }

        /// <summary>
        /// Resolves a player's role id in this order. A null ward or player id 0 gives 0, the Id of
        /// the built-in Guest role. An admin gives Owner. The effective ward's creator gives Owner.
        /// Otherwise the stored assignment is used, with 0 when the player has none.
        /// </summary>
        public static int GetPlayerRoleId(ZDO wardZdo, long playerId)
        {
            if (wardZdo == null || playerId == 0L) return 0;

            // The admin check comes before ward resolution, so an admin gets Owner even when the
            // effective ward cannot be resolved.
            if (WardPermissions.IsAdmin(playerId)) return (int)WardRole.Owner;

            // Resolve root parent if this is a sub-ward
            wardZdo = WardQueryService.GetEffectiveWardZdo(wardZdo);
            if (wardZdo == null) return 0;

            // Creator logic
            long creatorId = wardZdo.GetLong(ZDOVars.s_creator, 0L);
            // The creator is read from the effective ward, so that ward's creator counts as Owner
            // on every ward that resolves to it.
            if (creatorId != 0L && creatorId == playerId)
            {
                return (int)WardRole.Owner;
            }

            WardRoleAssignments assignments = GetRoleAssignments(wardZdo);
            return assignments.GetRoleId(playerId, 0);
        }

        /// <summary>
        /// Decides from a role list alone. Empty input or an unknown role id denies. The Owner Id,
        /// or a Level of at least Count - 1, allows everything. Otherwise the role's own explicit
        /// grant or any grant on a role with strictly lower Level allows. With the four built-in
        /// roles, Count - 1 is 3; adding a Level 4 template makes it 4, so Level 3 no longer passes
        /// by level, though Id 3 still passes by Id.
        /// </summary>
        public static bool HasPermission(List<WardRoleDefinition> roles, int roleId, string permissionId)
        {
            if (roles == null || roles.Count == 0 || string.IsNullOrEmpty(permissionId))
                return false;

            WardRoleDefinition role = null;
            // The first role with a matching Id is used.
            for (int i = 0; i < roles.Count; i++)
            {
                if (roles[i].Id == roleId)
                {
                    role = roles[i];
                    break;
                }
            }

            if (role == null)
                return false;

            // 1. Bound Warden (Owner role e.g. Id 3, or highest level) has absolute authority
            if (role.Id == (int)WardRole.Owner || role.Level >= roles.Count - 1)
                return true;

            // 2. Direct permission check
            if (role.HasExplicitPermission(permissionId))
                return true;

            // 3. Inherited check: scan for explicit permission in any lower level role
            for (int i = 0; i < roles.Count; i++)
            {
                // Inheritance depends on Level, not list position; roles at the same Level do not
                // share permissions.
                if (roles[i].Level < role.Level && roles[i].HasExplicitPermission(permissionId))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reports whether the role gets the permission from somewhere other than its own explicit
        /// list. The source can be Owner authority, returned as a localization key, or the first
        /// lower-Level holder in list order. The role's own explicit grant is not examined, so a
        /// permission held both directly and from below still returns true.
        /// </summary>
        public static bool IsPermissionInherited(List<WardRoleDefinition> roles, int roleId, string permissionId, out string inheritedFromRoleName)
        {
            inheritedFromRoleName = string.Empty;
            if (roles == null || roles.Count == 0 || string.IsNullOrEmpty(permissionId))
                return false;

            WardRoleDefinition role = null;
            for (int i = 0; i < roles.Count; i++)
            {
                if (roles[i].Id == roleId)
                {
                    role = roles[i];
                    break;
                }
            }

            if (role == null)
                return false;

            // Bound Warden (Owner role) has absolute authority
            if (role.Id == (int)WardRole.Owner || role.Level >= roles.Count - 1)
            {
                inheritedFromRoleName = "$wmb_mgmt_owner_authority";
                return true;
            }

            // Scan for explicit permission in any lower level role
            for (int i = 0; i < roles.Count; i++)
            {
                // Lists from GetRoleDefinitions are in ascending Level, so the first match here
                // names the lowest-level holder.
                WardRoleDefinition lowerRole = roles[i];
                if (lowerRole.Level < role.Level && lowerRole.HasExplicitPermission(permissionId))
                {
                    inheritedFromRoleName = lowerRole.Name;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks in order: feature unlock for this player, admin status, Owner role on the
        /// effective ward, Owner role on the parent of an extension ward, and finally role
        /// inheritance through HasPermission.
        /// </summary>
        public static bool CanPerform(ZDO wardZdo, long playerId, string permissionId)
        {
            if (wardZdo == null) return false;

            // Resolve root parent if this is a sub-ward
            wardZdo = WardQueryService.GetEffectiveWardZdo(wardZdo);
            if (wardZdo == null) return false;

            // The unlock check comes first, so while progression is on a locked feature is refused
            // even to admins and owners.
            if (!IsPermissionFeatureUnlocked(wardZdo, permissionId, playerId))
                return false;

            if (WardPermissions.IsAdmin(playerId))
                return true;

            // Admins have already returned above, so an Owner result here comes from being the
            // creator or from an assigned Owner Id.
            int roleId = GetPlayerRoleId(wardZdo, playerId);
            if (roleId == (int)WardRole.Owner)
                return true;

            // Parent authority override
            int type = wardZdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main);
            // The ward type and parent link are read from the ZDO returned by GetEffectiveWardZdo.
            if (type == (int)WardType.Extension)
            {
                ZDOID parentId = wardZdo.GetZDOID(WardZdoKeys.ParentWard);
                if (parentId != ZDOID.None)
                {
                    // A parent that ZDOMan cannot find, or one that is no longer valid, grants
                    // nothing here, and the check falls through to the role lookup.
                    ZDO parentZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(parentId) : null;
                    if (parentZdo != null && parentZdo.IsValid())
                    {
                        int parentRoleId = GetPlayerRoleId(parentZdo, playerId);
                        if (parentRoleId == (int)WardRole.Owner)
                            return true;
                    }
                }
            }

            // The player's role id is looked up in this ward's definitions; an id with no matching
            // definition is denied.
            List<WardRoleDefinition> roles = GetRoleDefinitions(wardZdo);
            return HasPermission(roles, roleId, permissionId);
        }

        /// <summary>
        /// With progression off, every id is unlocked, even for a null ward. With it on, a null or
        /// invalid ward is locked. Known ids map to one or more WardFeature checks joined by OR,
        /// while the listed always-on ids and any unrecognized id return true.
        /// </summary>
        public static bool IsPermissionFeatureUnlocked(ZDO wardZdo, string permissionId, long playerId = 0L)
        {
            if (!ConfigRegistry.EnableProgressionSystem.Value)
                return true;

            if (wardZdo == null || !wardZdo.IsValid())
                return false;

            switch (permissionId)
            {
                // Always unlocked features
                case "core.dome_access":
                case "core.extend_ward":
                case "core.attune_ward":
                case "personnel.roster":
                case "core.building":
                case "core.view_gui":
                case "access.chests":
                case "core.sub_ward":
                case "core.power":
                case "core.rename":
                case "access.doors":
                case "personnel.governance":
                    return true;

                // Benefits: unlocked if ANY perk is unlocked
                case "core.benefits":
                    // Benefits unlock as soon as any perk tracked by HasAnyPerkUnlocked is
                    // unlocked.
                    return HasAnyPerkUnlocked(wardZdo, playerId);

                // Gated Core features
                case "core.farming":
                    return WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.ProtectCrops, playerId);
                case "core.harvest":
                    return WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.PickableHarvestProtection, playerId);

                // Gated Access features
                case "access.portals":
                    return WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.PortalAccess, playerId);

                // Gated Defenses features
                case "defenses.dome_size":
                    return true; // always unlocked; actual control is the visual dome size lever
                case "defenses.combat":
                    // Either feature alone unlocks the combat capability.
                    return WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.PushbackForce, playerId) ||
                           WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.CreatureShock, playerId);
                case "defenses.camouflage":
                    return WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.GhostBase, playerId);
                case "defenses.biome":
                    return WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.WeatherRoof, playerId) ||
                           WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.SnowShield, playerId) ||
                           WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.AshShield, playerId) ||
                           WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.ArcticHearth, playerId);
                case "defenses.tames":
                    return WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.ProtectTames, playerId);

                // Gated Upkeep features
                case "upkeep.repair":
                    return WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.AreaRepair, playerId);
                case "upkeep.autofuel":
                    return WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.AutoFuel, playerId);
                case "upkeep.autodoors":
                    return WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.AutoCloseDoors, playerId);
                case "upkeep.perks":
                    return WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.FoodFreeze, playerId) ||
                           WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.MaxComfort, playerId) ||
                           WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.RegenBoost, playerId) ||
                           WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.DeathSkillShield, playerId);
                case "upkeep.waterdrain":
                    return WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.WaterDrain, playerId);
                case "upkeep.security":
                    return WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.PackIceShield, playerId) ||
                           WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.ProtectTerrain, playerId) ||
                           WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.VehicleLocking, playerId);

                // Unrecognized ids, including permissions registered from elsewhere, are gated
                // only by roles.
                default:
                    return true;
            }
        }

        /// <summary>
        /// Returns true as soon as any of the twelve listed features is unlocked; the OR
        /// short-circuits, so later features are not queried once one passes.
        /// </summary>
        private static bool HasAnyPerkUnlocked(ZDO wardZdo, long playerId)
        {
            return WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.WeatherRoof, playerId) ||
                   WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.RegenBoost, playerId) ||
                   WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.DeathSkillShield, playerId) ||
                   WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.FoodFreeze, playerId) ||
                   WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.GhostBase, playerId) ||
                   WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.RaidSuppression, playerId) ||
                   WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.SpawnSuppression, playerId) ||
                   WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.ProtectTames, playerId) ||
                   WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.AreaRepair, playerId) ||
                   WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.AutoFuel, playerId) ||
                   WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.AutoCloseDoors, playerId) ||
                   WardProgressionService.IsFeatureUnlocked(wardZdo, WardFeature.MaxComfort, playerId);
        }

        /// <summary>
        /// Lists every registered permission the player may use on this ward, using the same
        /// unlock, admin, owner and parent-owner rules as CanPerform. The player's role and
        /// authority are worked out once rather than per permission. The ward type and parent link
        /// are read from the ZDO passed in.
        /// </summary>
        public static List<FeaturePermission> GetGrantedPermissions(ZDO wardZdo, long playerId)
        {
            EnsureInitialized();
            List<FeaturePermission> granted = new List<FeaturePermission>();
            // A null ward yields an empty list.
            if (wardZdo == null) return granted;

            bool admin = WardPermissions.IsAdmin(playerId);
            int roleId = GetPlayerRoleId(wardZdo, playerId);

            bool ownerAuthority = roleId == (int)WardRole.Owner;
            if (!ownerAuthority)
            {
                int type = wardZdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main);
                if (type == (int)WardType.Extension)
                {
                    ZDOID parentId = wardZdo.GetZDOID(WardZdoKeys.ParentWard);
                    if (parentId != ZDOID.None)
                    {
                        ZDO parentZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(parentId) : null;
                        if (parentZdo != null && parentZdo.IsValid())
                        {
                            ownerAuthority = GetPlayerRoleId(parentZdo, playerId) == (int)WardRole.Owner;
                        }
                    }
                }
            }

            List<WardRoleDefinition> roles = GetRoleDefinitions(wardZdo);

            foreach (KeyValuePair<string, FeaturePermission> entry in _registeredPermissions)
            {
                FeaturePermission perm = entry.Value;
                // A locked feature is left out even for admins and owners.
                if (IsPermissionFeatureUnlocked(wardZdo, perm.Id, playerId))
                {
                    // Admins and owners of this ward or of an extension's parent get every
                    // unlocked permission without consulting the role list.
                    if (admin || ownerAuthority || HasPermission(roles, roleId, perm.Id))
                    {
                        granted.Add(perm);
                    }
                }
            }

            // The list is sorted by the Category enum's underlying value, then by SortOrder within
            // a category. Equal SortOrder values in different categories never compete.
            granted.Sort((a, b) =>
            {
                int catCompare = a.Category.CompareTo(b.Category);
                if (catCompare == 0)
                {
                    return a.SortOrder.CompareTo(b.SortOrder);
                }
                return catCompare;
            });
            return granted;
        }

        /// <summary>
        /// Overload for a ward component: a missing or invalid network view denies, and otherwise
        /// the check runs on its ZDO.
        /// </summary>
        public static bool CanPerform(PrivateArea ward, long playerId, string permissionId)
        {
            if (ward == null || ward.m_nview == null || !ward.m_nview.IsValid())
                return false;
                
            return CanPerform(ward.m_nview.GetZDO(), playerId, permissionId);
        }

        // ═══════════════════════════════════════════════════════════
        //  Serialization
        // ═══════════════════════════════════════════════════════════

        public static string SerializeRoles(List<WardRoleDefinition> roles)
        {
            // Writes each role as Id:Name:Level:Colour:permissions, joins roles with '|' and
            // permission ids with ','. For example, a role with Id 1, name $wmb_role_resident,
            // Level 1 and permissions core.building and core.farming becomes
            // 1:$wmb_role_resident:1: followed by its colour string and
            // :core.building,core.farming. A role without permissions still ends in ':'.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < roles.Count; i++)
            {
                WardRoleDefinition role = roles[i];
                if (i > 0) sb.Append(RoleDelimiter);

                // Only the name is sanitized, so a user-chosen name containing ':' or '|' cannot
                // split the record; a ',' in a name is harmless because the name is its own field.
                string safeName = role.Name.Replace(RoleDelimiter, '_').Replace(FieldDelimiter, '_');

                sb.Append(role.Id).Append(FieldDelimiter);
                sb.Append(safeName).Append(FieldDelimiter);
                sb.Append(role.Level).Append(FieldDelimiter);
                sb.Append(role.ColorHex).Append(FieldDelimiter);

                int pCount = 0;
                foreach (string pId in role.ExplicitPermissions)
                {
                    if (pCount > 0) sb.Append(PermDelimiter);
                    sb.Append(pId);
                    pCount++;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parses the SerializeRoles format. It skips empty records, records with fewer than four
        /// fields, and records whose Id or Level is not an integer. For example, "0:Guest:0:red"
        /// gives a role with no permissions, while "x:Bad:1:red:a" is skipped. Fields after the
        /// fifth are ignored.
        /// </summary>
        public static List<WardRoleDefinition> DeserializeRoles(string data)
        {
            List<WardRoleDefinition> roles = new List<WardRoleDefinition>();
            if (string.IsNullOrEmpty(data)) return roles;

            string[] tokens = data.Split(RoleDelimiter);
            for (int i = 0; i < tokens.Length; i++)
            {
                if (string.IsNullOrEmpty(tokens[i])) continue;

                string[] segments = tokens[i].Split(FieldDelimiter);
                if (segments.Length < 4) continue;

                int id;
                if (!int.TryParse(segments[0], out id)) continue;

                string name = segments[1];

                int level;
                if (!int.TryParse(segments[2], out level)) continue;

                string colorHex = segments[3];

                WardRoleDefinition role = new WardRoleDefinition(id, name, level, colorHex);

                // A record with only four fields, or an empty fifth field, gets no permissions;
                // each id is trimmed and blank ones dropped.
                if (segments.Length >= 5 && !string.IsNullOrEmpty(segments[4]))
                {
                    string[] perms = segments[4].Split(PermDelimiter);
                    for (int j = 0; j < perms.Length; j++)
                    {
                        string trimmed = perms[j].Trim();
                        if (!string.IsNullOrEmpty(trimmed))
                        {
                            role.AddPermission(trimmed);
                        }
                    }
                }

                roles.Add(role);
            }

            return roles;
        }

        /// <summary>
        /// Lazily registers the default permissions on the first query.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (!_initialized)
            {
                Initialize();
            }
        }

        /// <summary>
        /// Maps the built-in roles to their localization keys. Any other enum value falls back to
        /// ToString, which for an unnamed value is its number.
        /// </summary>
        public static string GetRoleName(WardRole role)
        {
            switch (role)
            {
                case WardRole.Guest: return "$wmb_role_guest";
                case WardRole.Resident: return "$wmb_role_resident";
                case WardRole.Manager: return "$wmb_role_manager";
                case WardRole.Owner: return "$wmb_role_owner";
                default: return role.ToString();
            }
        }

        /// <summary>
        /// Prefers the ward's own role name, run through Localize. When the ward is null or has no
        /// role with that id, it falls back to GetRoleName for the id cast to WardRole. Reading the
        /// list can trigger GetRoleDefinitions' repairs and a save.
        /// </summary>
        public static string GetRoleDisplayName(ZDO wardZdo, int roleId)
        {
            if (wardZdo != null)
            {
                List<WardRoleDefinition> roles = GetRoleDefinitions(wardZdo);
                for (int i = 0; i < roles.Count; i++)
                {
                    if (roles[i].Id == roleId)
                    {
                        return roles[i].Name.Localize();
                    }
                }
            }

            return GetRoleName((WardRole)roleId).Localize();
        }

        /// <summary>
        /// Uses the ward role's colour string when ColorUtility can parse it. A role that is found
        /// but cannot be parsed breaks out to the id fallback. In that fallback, id 1 gives
        /// IceBlue, any other id below 2 gives TextMuted, and 2 or more gives GoldAmber.
        /// </summary>
        public static Color GetRoleColor(ZDO wardZdo, int roleId)
        {
            if (wardZdo != null)
            {
                List<WardRoleDefinition> roles = GetRoleDefinitions(wardZdo);
                for (int i = 0; i < roles.Count; i++)
                {
                    if (roles[i].Id == roleId)
                    {
                        Color c;
                        if (!string.IsNullOrEmpty(roles[i].ColorHex) && ColorUtility.TryParseHtmlString(roles[i].ColorHex, out c))
                        {
                            return c;
                        }
                        break;
                    }
                }
            }

            if (roleId < 2)
            {
                if (roleId != 1) return WardColorPalette.TextMuted;
                return WardColorPalette.IceBlue;
            }
            return WardColorPalette.GoldAmber;
        }

        /// <summary>
        /// Cycles through the ward's roles in list order, which is ascending Level, and wraps from
        /// the last to the first. An id not in the list restarts at the first role. With Ids 0 to
        /// 3, current 3 is at index 3, so (3 + 1) % 4 gives index 0 and the result is Id 0.
        /// </summary>
        public static int GetNextRoleId(ZDO wardZdo, int currentRoleId)
        {
            List<WardRoleDefinition> roles = GetRoleDefinitions(wardZdo);
            if (roles == null || roles.Count == 0)
            {
                // The modulo-4 fallback applies only if GetRoleDefinitions returned no roles.
                return (currentRoleId + 1) % 4;
            }

            int index = -1;
            for (int i = 0; i < roles.Count; i++)
            {
                if (roles[i].Id == currentRoleId)
                {
                    index = i;
                    break;
                }
            }

            if (index == -1)
            {
                return roles[0].Id;
            }

            int nextIndex = (index + 1) % roles.Count;
            return roles[nextIndex].Id;
        }

        /// <summary>
        /// Maps each category to its localization key; any other value falls back to ToString.
        /// </summary>
        public static string GetCategoryDisplayName(WardCapabilityCategory category)
        {
            switch (category)
            {
                case WardCapabilityCategory.Core: return "$wmb_cat_core";
                case WardCapabilityCategory.Access: return "$wmb_cat_access";
                case WardCapabilityCategory.Defenses: return "$wmb_cat_defenses";
                case WardCapabilityCategory.Upkeep: return "$wmb_cat_upkeep";
                case WardCapabilityCategory.Personnel: return "$wmb_cat_personnel";
                case WardCapabilityCategory.External: return "$wmb_cat_external";
                default: return category.ToString();
            }
        }

        /// <summary>
        /// Registers the built-in capabilities in a fixed sequence. That sequence sets each id's
        /// bit index in the EstablishedRoleDefaults mask (core.dome_access is bit 0 and
        /// personnel.governance bit 26 when nothing else registered first), so new ones belong at
        /// the end. SortOrder only orders entries for display within a category, which is why
        /// values such as 10 repeat across categories.
        /// </summary>
        private static void RegisterDefaultPermissions()
        {
            // Core
            RegisterPermission(new FeaturePermission("core.dome_access", "$wmb_perm_core_dome_access_name",
                WardCapabilityCategory.Core, "$wmb_perm_core_dome_access_desc", WardRole.Guest, sortOrder: 0));
            // The requiredRune value is stored on the permission; within this class, unlocking is
            // decided by IsPermissionFeatureUnlocked's id switch rather than by this value.
            RegisterPermission(new FeaturePermission("core.benefits", "$wmb_perm_core_benefits_name",
                WardCapabilityCategory.Core, "$wmb_perm_core_benefits_desc", WardRole.Resident, sortOrder: 1, requiredRune: WardRune.Isa));
            RegisterPermission(new FeaturePermission("core.building", "$wmb_perm_core_building_name",
                WardCapabilityCategory.Core, "$wmb_perm_core_building_desc", WardRole.Resident, sortOrder: 2));
            RegisterPermission(new FeaturePermission("core.farming", "$wmb_perm_core_farming_name",
                WardCapabilityCategory.Core, "$wmb_perm_core_farming_desc", WardRole.Resident, sortOrder: 3, requiredRune: WardRune.Uruz));
            RegisterPermission(new FeaturePermission("core.harvest", "$wmb_perm_core_harvest_name",
                WardCapabilityCategory.Core, "$wmb_perm_core_harvest_desc", WardRole.Resident, sortOrder: 4, requiredRune: WardRune.Uruz));
            RegisterPermission(new FeaturePermission("core.view_gui", "$wmb_perm_core_view_gui_name",
                WardCapabilityCategory.Core, "$wmb_perm_core_view_gui_desc", WardRole.Resident, sortOrder: 5));
            RegisterPermission(new FeaturePermission("core.power", "$wmb_perm_core_power_name",
                WardCapabilityCategory.Core, "$wmb_perm_core_power_desc", WardRole.Manager, sortOrder: 6));
            RegisterPermission(new FeaturePermission("core.rename", "$wmb_perm_core_rename_name",
                WardCapabilityCategory.Core, "$wmb_perm_core_rename_desc", WardRole.Manager, sortOrder: 7));
            // Defaulting to Owner means no lower role is granted this capability unless someone
            // adds it to that role.
            RegisterPermission(new FeaturePermission("core.extend_ward", "$wmb_perm_core_extend_ward_name",
                WardCapabilityCategory.Core, "$wmb_perm_core_extend_ward_desc", WardRole.Owner, sortOrder: 8));
            RegisterPermission(new FeaturePermission("core.sub_ward", "$wmb_perm_core_sub_ward_name",
                WardCapabilityCategory.Core, "$wmb_perm_core_sub_ward_desc", WardRole.Manager, sortOrder: 9));
            RegisterPermission(new FeaturePermission("core.attune_ward", "$wmb_perm_core_attune_ward_name",
                WardCapabilityCategory.Core, "$wmb_perm_core_attune_ward_desc", WardRole.Owner, sortOrder: 10));

            // Access
            RegisterPermission(new FeaturePermission("access.doors", "$wmb_perm_access_doors_name",
                WardCapabilityCategory.Access, "$wmb_perm_access_doors_desc", WardRole.Manager, sortOrder: 10));
            RegisterPermission(new FeaturePermission("access.chests", "$wmb_perm_access_chests_name",
                WardCapabilityCategory.Access, "$wmb_perm_access_chests_desc", WardRole.Manager, sortOrder: 11));
            RegisterPermission(new FeaturePermission("access.portals", "$wmb_perm_access_portals_name",
                WardCapabilityCategory.Access, "$wmb_perm_access_portals_desc", WardRole.Manager, sortOrder: 12, requiredRune: WardRune.Uruz));

            // Defenses
            RegisterPermission(new FeaturePermission("defenses.dome_size", "$wmb_perm_defenses_dome_size_name",
                WardCapabilityCategory.Defenses, "$wmb_perm_defenses_dome_size_desc", WardRole.Owner, sortOrder: 19));
            RegisterPermission(new FeaturePermission("defenses.combat", "$wmb_perm_defenses_combat_name",
                WardCapabilityCategory.Defenses, "$wmb_perm_defenses_combat_desc", WardRole.Manager, sortOrder: 20, requiredRune: WardRune.Thurisaz));
            RegisterPermission(new FeaturePermission("defenses.camouflage", "$wmb_perm_defenses_camouflage_name",
                WardCapabilityCategory.Defenses, "$wmb_perm_defenses_camouflage_desc", WardRole.Manager, sortOrder: 21, requiredRune: WardRune.Sowilo));
            RegisterPermission(new FeaturePermission("defenses.biome", "$wmb_perm_defenses_biome_name",
                WardCapabilityCategory.Defenses, "$wmb_perm_defenses_biome_desc", WardRole.Manager, sortOrder: 22, requiredRune: WardRune.Uruz));
            RegisterPermission(new FeaturePermission("defenses.tames", "$wmb_perm_defenses_tames_name",
                WardCapabilityCategory.Defenses, "$wmb_perm_defenses_tames_desc", WardRole.Manager, sortOrder: 23, requiredRune: WardRune.Fehu));

            // Upkeep
            RegisterPermission(new FeaturePermission("upkeep.repair", "$wmb_perm_upkeep_repair_name",
                WardCapabilityCategory.Upkeep, "$wmb_perm_upkeep_repair_desc", WardRole.Manager, sortOrder: 30, requiredRune: WardRune.Thurisaz));
            RegisterPermission(new FeaturePermission("upkeep.autofuel", "$wmb_perm_upkeep_autofuel_name",
                WardCapabilityCategory.Upkeep, "$wmb_perm_upkeep_autofuel_desc", WardRole.Manager, sortOrder: 31, requiredRune: WardRune.Uruz));
            RegisterPermission(new FeaturePermission("upkeep.autodoors", "$wmb_perm_upkeep_autodoors_name",
                WardCapabilityCategory.Upkeep, "$wmb_perm_upkeep_autodoors_desc", WardRole.Manager, sortOrder: 32, requiredRune: WardRune.Fehu));
            RegisterPermission(new FeaturePermission("upkeep.perks", "$wmb_perm_upkeep_perks_name",
                WardCapabilityCategory.Upkeep, "$wmb_perm_upkeep_perks_desc", WardRole.Manager, sortOrder: 33, requiredRune: WardRune.Isa));
            RegisterPermission(new FeaturePermission("upkeep.waterdrain", "$wmb_perm_upkeep_waterdrain_name",
                WardCapabilityCategory.Upkeep, "$wmb_perm_upkeep_waterdrain_desc", WardRole.Manager, sortOrder: 34, requiredRune: WardRune.Laguz));
            RegisterPermission(new FeaturePermission("upkeep.security", "$wmb_perm_upkeep_security_name",
                WardCapabilityCategory.Upkeep, "$wmb_perm_upkeep_security_desc", WardRole.Manager, sortOrder: 35, requiredRune: WardRune.Hagalaz));

            // Personnel
            RegisterPermission(new FeaturePermission("personnel.roster", "$wmb_perm_personnel_roster_name",
                WardCapabilityCategory.Personnel, "$wmb_perm_personnel_roster_desc", WardRole.Manager, sortOrder: 40));
            // Governance defaults to Owner, so only the Owner role and the level-based authority
            // in HasPermission cover it by default.
            RegisterPermission(new FeaturePermission("personnel.governance", "$wmb_perm_personnel_governance_name",
                WardCapabilityCategory.Personnel, "$wmb_perm_personnel_governance_desc", WardRole.Owner, sortOrder: 41));
        }
    }
}
