/*
 * Holds the integer keys under which ward settings, roles, door and container options, nesting
 * links, colours and progression values are read from and written to a networked object's ZDO
 * data. Each key is derived from a fixed "wmb_" string. Every key is a static readonly field set
 * in its declaration, so all of them are computed together when the class is first used. No key
 * depends on another. Code elsewhere only looks the keys up and passes them to ZDO getters and
 * setters, and this class holds no other state.
 */
using System.Collections.Generic;
using WardMeBruh.Models;
using UnityEngine;

namespace WardMeBruh.Configuration
{
    /// <summary>
    /// Keys are stable string hashes, so the same name gives the same key on every client and
    /// across sessions. Renaming a string orphans values already stored under the old key.
    /// </summary>
    public static class WardZdoKeys
    {
        // Custom Properties
        public static readonly int CustomName = "wmb_custom_name".GetStableHashCode();
        /// <summary>
        /// Only the string literal decides a key. Renaming a field leaves stored data readable, but
        /// editing a literal does not.
        /// </summary>
        public static readonly int Radius = "wmb_radius".GetStableHashCode();

        // Toggle States
        public static readonly int RepairEnabled = "wmb_repair_enabled".GetStableHashCode();
        /// <summary>
        /// A key does not fix the value's type. The code that writes a value and the code that
        /// reads it must use the same ZDO getter and setter type for that key.
        /// </summary>
        public static readonly int RepairThreshold = "wmb_repair_threshold".GetStableHashCode();
        /// <summary>
        /// The stored string joins "autofuel" into one word, and the same joining is used for
        /// "autoclose" below. Match this spelling in any related key.
        /// </summary>
        public static readonly int AutoFuelEnabled = "wmb_autofuel_enabled".GetStableHashCode();
        public static readonly int PushbackForce = "wmb_pushback_force".GetStableHashCode();
        public static readonly int ShockCreatureDmg = "wmb_shock_creature_dmg".GetStableHashCode();
        public static readonly int ShockPlayerDmg = "wmb_shock_player_dmg".GetStableHashCode();
        public static readonly int GhostBase = "wmb_ghost_base".GetStableHashCode();
        public static readonly int RaidSuppress = "wmb_raid_suppress".GetStableHashCode();
        public static readonly int SpawnSuppress = "wmb_spawn_suppress".GetStableHashCode();
        public static readonly int FoodFreeze = "wmb_food_freeze".GetStableHashCode();
        public static readonly int DeathSkillShield = "wmb_death_skill_shield".GetStableHashCode();
        public static readonly int RegenBoost = "wmb_regen_boost".GetStableHashCode();
        public static readonly int WeatherRoof = "wmb_weather_roof".GetStableHashCode();
        public static readonly int AshShield = "wmb_ash_shield".GetStableHashCode();
        public static readonly int LavaShield = "wmb_lava_shield".GetStableHashCode();
        public static readonly int SnowShield = "wmb_snow_shield".GetStableHashCode();
        public static readonly int ProtectTames = "wmb_protect_tames".GetStableHashCode();
        public static readonly int ProtectCrops = "wmb_protect_crops".GetStableHashCode();
        public static readonly int ProtectTerrain = "wmb_protect_terrain".GetStableHashCode();
        public static readonly int LockVehicles = "wmb_lock_vehicles".GetStableHashCode();
        public static readonly int AutoCloseDoors = "wmb_autoclose_doors".GetStableHashCode();
        /// <summary>
        /// This key shares the "wmb_autoclose_" start with AutoCloseDoors, but the two strings
        /// differ, so they hash to unrelated keys.
        /// </summary>
        public static readonly int AutoCloseDelay = "wmb_autoclose_delay".GetStableHashCode();
        public static readonly int WaterDrain = "wmb_water_drain".GetStableHashCode();
        public static readonly int FastTravel = "wmb_fast_travel".GetStableHashCode();

        // Role Sharing
        public static readonly int RolesManagers = "wmb_roles_managers".GetStableHashCode();
        /// <summary>
        /// These keys use the plural "wmb_roles_" prefix, which is distinct from the "wmb_role_"
        /// prefix of the minimum-role keys below.
        /// </summary>
        public static readonly int RolesResidents = "wmb_roles_residents".GetStableHashCode();

        // Upgradeable Doors
        public static readonly int DoorName = "wmb_door_name".GetStableHashCode();
        public static readonly int DoorMinRole = "wmb_door_min_role".GetStableHashCode();

        // Upgradeable Containers & Fuel
        public static readonly int ContainerName = "wmb_container_name".GetStableHashCode();
        public static readonly int ContainerMinRole = "wmb_container_min_role".GetStableHashCode();
        /// <summary>
        /// The name is one flat string like its neighbours. Grouping it with the container keys is
        /// only a matter of layout.
        /// </summary>
        public static readonly int ContainerIsFuel = "wmb_container_is_fuel".GetStableHashCode();

        // --- WardHub Settings Keys ---
        public static readonly int ShowShieldDome = "wmb_show_shield_dome".GetStableHashCode();
        /// <summary>
        /// Nothing in these strings marks them as hub settings. They share the same "wmb_"
        /// namespace as every other key here.
        /// </summary>
        public static readonly int ShowPerimeterRing = "wmb_show_perimeter_ring".GetStableHashCode();
        public static readonly int MaxComfort = "wmb_max_comfort".GetStableHashCode();
        public static readonly int PortalAccess = "wmb_portal_access".GetStableHashCode();
        public static readonly int PortalMinRole = "wmb_portal_min_role".GetStableHashCode();

        // --- Feature Minimum Roles ---
        public static readonly int WardMinRole = "wmb_ward_min_role".GetStableHashCode();
        /// <summary>
        /// Several role keys use the "wmb_role_" prefix, while WardMinRole, PortalMinRole,
        /// DoorMinRole and ContainerMinRole end in "_min_role". Copy the stored strings exactly and
        /// do not normalise them.
        /// </summary>
        public static readonly int RepairMinRole = "wmb_role_repair".GetStableHashCode();
        /// <summary>
        /// A minimum-role key is linked to its feature key only by naming. For example,
        /// RepairEnabled and RepairMinRole are separate hashes, and nothing ties one to the other.
        /// </summary>
        public static readonly int AutoFuelMinRole = "wmb_role_autofuel".GetStableHashCode();
        public static readonly int AutoCloseDoorsMinRole = "wmb_role_autoclose_doors".GetStableHashCode();
        public static readonly int WeatherRoofMinRole = "wmb_role_weather_roof".GetStableHashCode();
        public static readonly int AshShieldMinRole = "wmb_role_ash_shield".GetStableHashCode();
        public static readonly int LavaShieldMinRole = "wmb_role_lava_shield".GetStableHashCode();
        public static readonly int SnowShieldMinRole = "wmb_role_snow_shield".GetStableHashCode();
        public static readonly int WaterDrainMinRole = "wmb_role_water_drain".GetStableHashCode();
        public static readonly int GhostBaseMinRole = "wmb_role_ghost_base".GetStableHashCode();
        public static readonly int RaidSuppressMinRole = "wmb_role_raid_suppress".GetStableHashCode();
        public static readonly int SpawnSuppressMinRole = "wmb_role_spawn_suppress".GetStableHashCode();
        public static readonly int MaxComfortMinRole = "wmb_role_max_comfort".GetStableHashCode();
        public static readonly int RegenBoostMinRole = "wmb_role_regen_boost".GetStableHashCode();
        /// <summary>
        /// The stored name is shortened to "death_skill". Changing it to match the field name would
        /// change the hash.
        /// </summary>
        public static readonly int DeathSkillShieldMinRole = "wmb_role_death_skill".GetStableHashCode();
        public static readonly int FoodFreezeMinRole = "wmb_role_food_freeze".GetStableHashCode();

        // Custom Role Definitions & Assignments
        public static readonly int RoleDefinitions = "wmb_role_definitions".GetStableHashCode();
        /// <summary>
        /// RoleDefinitions also starts with "wmb_role_", like the minimum-role keys above, even
        /// though it sits in its own group.
        /// </summary>
        public static readonly int RoleAssignments = "wmb_role_assignments".GetStableHashCode();
        /// <summary>
        /// This string starts with the full RoleDefinitions string but still hashes independently.
        /// A shared prefix does not relate two keys.
        /// </summary>
        public static readonly int RoleDefinitionsMigrated = "wmb_role_definitions_migrated".GetStableHashCode();

        // --- Sub-Wards (Nesting) Keys ---
        public static readonly KeyValuePair<int, int> ParentWard = ZDO.GetHashZDOID("wmb_parent_ward");
        /// <summary>
        /// ZDO.GetHashZDOID returns a pair of int keys rather than one, so ParentWard only fits the
        /// ZDO overloads that take a KeyValuePair&lt;int, int&gt;.
        /// </summary>
        public static readonly int WardType = "wmb_ward_type".GetStableHashCode();

        // --- Per-Ward Color Keys ---
        public static readonly int DomeColor = "wmb_dome_color".GetStableHashCode();

        // --- Progression Keys ---
        public static readonly int AttunedRunes = "wmb_attuned_runes".GetStableHashCode();
        public static readonly int ProgressionLevel = "wmb_progression_level".GetStableHashCode();
        /// <summary>
        /// The stored string shortens "established" to "est", the same kind of shortening as
        /// "death_skill" above. It must be copied exactly.
        /// </summary>
        public static readonly int EstablishedRoleDefaults = "wmb_est_role_defaults".GetStableHashCode();
    }
}
