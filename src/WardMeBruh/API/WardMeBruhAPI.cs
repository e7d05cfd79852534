using System.Collections.Generic;
using UnityEngine;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Services;

namespace WardMeBruh.API
{
    /// <summary>
    /// Public API for external mods to integrate with WardMeBruh.
    /// Provides safe, reflection-free methods to check access and retrieve ward data.
    /// </summary>
    public static class WardMeBruhAPI
    {
        /// <summary>
        /// Checks if WardMeBruh is properly loaded and initialized.
        /// </summary>
        public static bool IsLoaded() => true;

        /// <summary>
        /// Returns all currently registered permission keys (core and dynamically registered).
        /// </summary>
        public static IEnumerable<string> GetAllPermissionIds() => WardRoleManager.GetAllPermissionIds();

        /// <summary>
        /// Registers a new assignable feature/permission in the ward role system.
        /// </summary>
        /// <param name="id">Unique internal identifier (e.g. "myExternalModFeature").</param>
        /// <param name="displayName">Display label shown in the role configuration panel.</param>
        /// <param name="category">Category of the feature.</param>
        /// <param name="description">A brief description of what this feature/permission does.</param>
        /// <param name="defaultRole">Minimum role requirement by default.</param>
        /// <param name="sortOrder">Display sort order (defaults to 100).</param>
        public static void RegisterRoleFeature(string id, string displayName, WardCapabilityCategory category, string description, WardRole defaultRole = WardRole.Resident, int sortOrder = 100)
        {
            // Empty id or display name is silently ignored with nothing logged.
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(displayName))
            {
                return;
            }

            // This overload never ties the permission to a rune.
            var perm = new FeaturePermission(
                id,
                displayName,
                category,
                description ?? string.Empty,
                defaultRole,
                sortOrder,
                WardRune.None
            );

            WardRoleManager.RegisterPermission(perm);
            WardMeBruh.Log.Info($"[API] Registered external role feature '{displayName}' ({id}) under {category} category (Default: {defaultRole})");
        }

        /// <summary>
        /// Registers a new assignable feature/permission that requires a specific ward rune attunement to activate.
        /// </summary>
        public static void RegisterRoleFeature(string id, string displayName, WardCapabilityCategory category, string description, WardRune requiredRune, WardRole defaultRole = WardRole.Resident, int sortOrder = 100)
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(displayName))
            {
                return;
            }

            var perm = new FeaturePermission(
                id,
                displayName,
                category,
                description ?? string.Empty,
                defaultRole,
                sortOrder,
                requiredRune
            );

            WardRoleManager.RegisterPermission(perm);
            WardMeBruh.Log.Info($"[API] Registered external role feature '{displayName}' ({id}) under {category} category (Required Rune: {requiredRune}, Default: {defaultRole})");
        }

        /// <summary>
        /// Registers a new assignable feature/permission by passing the category name as a string.
        /// </summary>
        /// <param name="categoryName">Category name; unknown or empty names fall back to "External".</param>
        public static void RegisterRoleFeature(string id, string displayName, string categoryName, string description, WardRole defaultRole = WardRole.Resident, int sortOrder = 100)
        {
            WardCapabilityCategory cat = WardCapabilityCategory.External;
            // Parsing ignores case, so "building" and "Building" give the same category; unknown
            // names fall back to External.
            if (!string.IsNullOrEmpty(categoryName) && System.Enum.TryParse(categoryName, ignoreCase: true, out WardCapabilityCategory parsedCat))
            {
                cat = parsedCat;
            }
            RegisterRoleFeature(id, displayName, cat, description, defaultRole, sortOrder);
        }

        /// <summary>
        /// Registers a new assignable feature/permission under the default "External" category.
        /// </summary>
        public static void RegisterRoleFeature(string id, string displayName, string description, WardRole defaultRole = WardRole.Resident, int sortOrder = 100)
        {
            RegisterRoleFeature(id, displayName, WardCapabilityCategory.External, description, defaultRole, sortOrder);
        }

        /// <summary>
        /// Registers a new custom role template with a specific name, level, and color.
        /// </summary>
        /// <param name="name">Role name (e.g. "Blacksmith").</param>
        /// <param name="level">Role level, clamped to 0-3.</param>
        /// <param name="colorHex">Hex color code (e.g. "#38bdf8").</param>
        /// <param name="defaultPermissions">Optional array of automatic permission assignments for this role.</param>
        public static void RegisterRoleTemplate(string name, int level, string colorHex, IEnumerable<string> defaultPermissions = null)
        {
            if (string.IsNullOrEmpty(name)) return;
            // Template id is stable per name and lies in 100..999: hash modulo 900 is in
            // -899..899, its absolute value 0..899, plus 100. Different names can share an id.
            int id = 100 + System.Math.Abs(name.GetStableHashCode() % 900);
            // Empty colour falls back to the same hex used as the doc example.
            string safeColor = string.IsNullOrEmpty(colorHex) ? "#38bdf8" : colorHex;

            // Level is clamped to 0..3 but the log below prints the unclamped value.
            var template = new Models.WardRoleDefinition(id, name, Mathf.Clamp(level, 0, 3), safeColor);
            if (defaultPermissions != null)
            {
                foreach (var perm in defaultPermissions)
                {
                    if (!string.IsNullOrEmpty(perm))
                    {
                        // Permission ids are trimmed; entries that are empty before trimming are
                        // skipped.
                        template.AddPermission(perm.Trim());
                    }
                }
            }
            WardRoleManager.RegisterRoleTemplate(template);
            WardMeBruh.Log.Info($"[API] Registered external role template '{name}' (Level {level}, Color {safeColor})");
        }

        /// <summary>
        /// Checks if the player has access to a specific WardMeBruh feature/permission at the given position.
        /// </summary>
        /// <param name="point">World position to query (e.g. ward stone position).</param>
        /// <param name="featureId">The permission ID to check (e.g. "manageFuel").</param>
        /// <param name="playerId">Player ID to check (defaults to local player if 0).</param>
        /// <returns>True if the player has access; false if no ward covers the point.</returns>
        public static bool HasFeatureAccess(Vector3 point, string featureId, long playerId = 0)
        {
            if (string.IsNullOrEmpty(featureId)) return false;
            // Only live wards covering the point with zero margin are considered.
            ZDO zdo = WardQueryService.GetCoveringWardZdo(point, 0f);
            if (zdo == null)
            {
                return false;
            }

            // A player id of 0 means the local player; on a headless server with no local player
            // it stays 0.
            if (playerId == 0 && Player.m_localPlayer != null)
            {
                playerId = Player.m_localPlayer.GetPlayerID();
            }

            return WardRoleManager.CanPerform(zdo, playerId, featureId);
        }

        /// <summary>
        /// Checks if the player has access to a specific WardMeBruh feature/permission in the given ward.
        /// </summary>
        public static bool HasFeatureAccess(PrivateArea ward, string featureId, long playerId = 0)
        {
            if (ward == null || ward.m_nview == null || !ward.m_nview.IsValid())
            {
                return false;
            }
            
            if (string.IsNullOrEmpty(featureId)) return false;
            if (playerId == 0 && Player.m_localPlayer != null)
            {
                playerId = Player.m_localPlayer.GetPlayerID();
            }

            // The network view is checked as valid before its ZDO is passed on.
            return WardRoleManager.CanPerform(ward.m_nview.GetZDO(), playerId, featureId);
        }

        /// <summary>
        /// Checks if the player has access to a specific WardMeBruh feature/permission at their current location.
        /// </summary>
        public static bool HasFeatureAccess(Player player, string featureId)
        {
            if (player == null) return false;
            return HasFeatureAccess(player.transform.position, featureId, player.GetPlayerID());
        }

        /// <summary>
        /// Gets the specific player's hierarchical role within the ward at the given position.
        /// </summary>
        /// <param name="point">World position to query.</param>
        /// <param name="playerId">Player ID to check (defaults to local player if 0).</param>
        /// <returns>The player's WardRole, or Guest if no ward covers the point.</returns>
        public static WardRole GetPlayerRole(Vector3 point, long playerId = 0)
        {
            ZDO zdo = WardQueryService.GetCoveringWardZdo(point, 0f);
            if (zdo == null)
            {
                return WardRole.Guest;
            }

            if (playerId == 0 && Player.m_localPlayer != null)
            {
                playerId = Player.m_localPlayer.GetPlayerID();
            }

            return WardPermissions.GetPlayerRole(zdo, playerId);
        }

        /// <summary>
        /// Gets the specific player's hierarchical role within the ward.
        /// </summary>
        public static WardRole GetPlayerRole(PrivateArea ward, long playerId = 0)
        {
            if (ward == null || ward.m_nview == null || !ward.m_nview.IsValid())
            {
                return WardRole.Guest;
            }

            if (playerId == 0 && Player.m_localPlayer != null)
            {
                playerId = Player.m_localPlayer.GetPlayerID();
            }

            return WardPermissions.GetPlayerRole(ward.m_nview.GetZDO(), playerId);
        }

        /// <summary>
        /// Gets the specific player's role name (e.g. "Resident", "Official", "Custom Role Name") within the ward at the given position.
        /// </summary>
        public static string GetPlayerRoleName(Vector3 point, long playerId = 0)
        {
            ZDO zdo = WardQueryService.GetCoveringWardZdo(point, 0f);
            if (zdo == null)
            {
                return "None";
            }

            if (playerId == 0 && Player.m_localPlayer != null)
            {
                playerId = Player.m_localPlayer.GetPlayerID();
            }

            int roleId = WardRoleManager.GetPlayerRoleId(zdo, playerId);
            var roles = WardRoleManager.GetRoleDefinitions(zdo);
            foreach (var r in roles)
            {
                if (r.Id == roleId) return r.Name;
            }

            return WardPermissions.GetPlayerRole(zdo, playerId).ToString();
        }

        /// <summary>
        /// Gets the specific player's role name within the given ward.
        /// </summary>
        public static string GetPlayerRoleName(PrivateArea ward, long playerId = 0)
        {
            if (ward == null || ward.m_nview == null || !ward.m_nview.IsValid())
            {
                return "None";
            }

            if (playerId == 0 && Player.m_localPlayer != null)
            {
                playerId = Player.m_localPlayer.GetPlayerID();
            }

            ZDO zdo = ward.m_nview.GetZDO();
            int roleId = WardRoleManager.GetPlayerRoleId(zdo, playerId);
            var roles = WardRoleManager.GetRoleDefinitions(zdo);
            foreach (var r in roles)
            {
                if (r.Id == roleId) return r.Name;
            }

            return WardPermissions.GetPlayerRole(zdo, playerId).ToString();
        }

        /// <summary>
        /// Checks if the given position is currently inside a ward's coverage radius.
        /// </summary>
        public static bool IsInsideWard(Vector3 point)
        {
            // Falls back to the registry of known wards, so points covered by wards that aren't
            // loaded still count as inside.
            return WardQueryService.GetCoveringWard(point, 0f) != null || WardRegistryManager.Instance.GetWardCoveringPoint(point, false) != null;
        }

        /// <summary>
        /// Checks if the ward covering the given point is currently enabled.
        /// </summary>
        public static bool IsWardShieldActive(Vector3 point)
        {
            var ward = WardQueryService.GetCoveringWard(point, 0f);
            if (ward != null) return ward.IsEnabled();
            var known = WardRegistryManager.Instance.GetWardCoveringPoint(point, false);
            return known != null && known.IsEnabled;
        }

        /// <summary>
        /// Retrieves the effective radius of the ward covering the given point.
        /// </summary>
        public static float GetWardRadius(Vector3 point)
        {
            var ward = WardQueryService.GetCoveringWard(point, 0f);
            if (ward != null) return WardQueryService.GetWardRadius(ward);
            var known = WardRegistryManager.Instance.GetWardCoveringPoint(point, false);
            // With no covering ward, 32 is returned rather than 0, so callers can't use the result
            // to detect coverage.
            return known != null ? known.Radius : 32f;
        }

        /// <summary>
        /// Retrieves the custom name of the ward covering the given point.
        /// </summary>
        public static string GetWardName(Vector3 point)
        {
            ZDO zdo = WardQueryService.GetCoveringWardZdo(point, 0f);
            if (zdo != null)
            {
                // A ward without a custom name reports "Ward Stone"; an uncovered point returns
                // empty.
                return zdo.GetString(WardZdoKeys.CustomName, "Ward Stone");
            }
            return string.Empty;
        }

        /// <summary>
        /// Gets the PrivateArea of the ward covering the given point.
        /// </summary>
        public static PrivateArea GetCoveringWard(Vector3 point)
        {
            return WardQueryService.GetCoveringWard(point, 0f);
        }

        // --- PROGRESSION & RUNE ATTUNEMENT API ---

        /// <summary>
        /// Returns true if the progression system is enabled in the configuration.
        /// </summary>
        public static bool IsProgressionEnabled()
        {
            // A missing config entry counts as disabled.
            return ConfigRegistry.EnableProgressionSystem != null && ConfigRegistry.EnableProgressionSystem.Value;
        }

        /// <summary>
        /// Checks if the specified rune is currently attuned for the ward positioned at the given point.
        /// </summary>
        public static bool IsRuneAttuned(Vector3 point, WardRune rune)
        {
            ZDO zdo = WardQueryService.GetCoveringWardZdo(point, 0f);
            return zdo != null && WardProgressionService.IsRuneAttuned(zdo, rune);
        }

        /// <summary>
        /// Checks if the specified rune is currently attuned for the given ward's ZDO structure.
        /// </summary>
        public static bool IsRuneAttuned(ZDO wardZdo, WardRune rune)
        {
            return wardZdo != null && WardProgressionService.IsRuneAttuned(wardZdo, rune);
        }

        /// <summary>
        /// Checks if a specific ward feature is unlocked for the player in the ward at the given point.
        /// </summary>
        public static bool IsFeatureUnlocked(Vector3 point, WardFeature feature, long playerId = 0)
        {
            ZDO zdo = WardQueryService.GetCoveringWardZdo(point, 0f);
            return zdo != null && WardProgressionService.IsFeatureUnlocked(zdo, feature, playerId);
        }

        /// <summary>
        /// Checks if a specific ward feature is unlocked for the given ward's ZDO and player.
        /// </summary>
        public static bool IsFeatureUnlocked(ZDO wardZdo, WardFeature feature, long playerId = 0)
        {
            return wardZdo != null && WardProgressionService.IsFeatureUnlocked(wardZdo, feature, playerId);
        }

        /// <summary>
        /// Checks if an external ward feature is unlocked for the player in the ward at the given point.
        /// </summary>
        public static bool IsExternalFeatureUnlocked(Vector3 point, string externalFeatureId, long playerId = 0)
        {
            ZDO zdo = WardQueryService.GetCoveringWardZdo(point, 0f);
            return zdo != null && WardProgressionService.IsExternalFeatureUnlocked(zdo, externalFeatureId, playerId);
        }

        /// <summary>
        /// Checks if an external ward feature is unlocked for the given ward's ZDO and player.
        /// </summary>
        public static bool IsExternalFeatureUnlocked(ZDO wardZdo, string externalFeatureId, long playerId = 0)
        {
            return wardZdo != null && WardProgressionService.IsExternalFeatureUnlocked(wardZdo, externalFeatureId, playerId);
        }

        /// <summary>
        /// Retrieves the attuned rune bitmask for the ward at the given point.
        /// </summary>
        public static int GetAttunedMask(Vector3 point)
        {
            ZDO zdo = WardQueryService.GetCoveringWardZdo(point, 0f);
            if (zdo == null)
            {
                // No covering ward reads as no runes attuned.
                return 0;
            }
            return WardProgressionService.GetAttunedMask(zdo);
        }

        /// <summary>
        /// Retrieves the attuned rune bitmask from the given ward's ZDO structure.
        /// </summary>
        public static int GetAttunedMask(ZDO wardZdo)
        {
            if (wardZdo == null)
            {
                return 0;
            }
            return WardProgressionService.GetAttunedMask(wardZdo);
        }
    }
}
