/*
 * Defines the ward enums: progression modes, capability categories, font sizes, member roles,
 * runes, ward kinds and a 64-bit flags set of ward features. Every member has an explicit value,
 * so stored numbers keep their meaning even if members are reordered.
 */
namespace WardMeBruh.Models
{
    public enum ProgressionMode
    {
        WorldBossKeys = 0,
        RunicKeystones = 1,
        Hybrid = 2,
    }

    public enum WardCapabilityCategory
    {
        Core = 0,
        Access = 1,
        Defenses = 2,
        Upkeep = 3,
        Personnel = 4,
        External = 5,
    }

    public enum WardFontSizeMode
    {
        Small = 0,
        Medium = 1,
        Large = 2,
    }

    public enum WardRole
    {
        /// <summary>
        /// Roles rise from Guest at 0 to Owner at 3, so a numeric comparison orders them by that
        /// rank.
        /// </summary>
        Guest = 0,
        Resident = 1,
        Manager = 2,
        Owner = 3,
    }

    public enum WardRune
    {
        /// <summary>
        /// None sits at -1, leaving the eight runes at 0 through 7.
        /// </summary>
        None = -1,
        Fehu = 0,
        Uruz = 1,
        Thurisaz = 2,
        Isa = 3,
        Sowilo = 4,
        Laguz = 5,
        Dagaz = 6,
        Hagalaz = 7,
    }

    public enum WardType
    {
        Main = 0,
        Extension = 1,
        SubWard = 2,
    }

    /// <summary>
    /// Each feature owns one bit of a ulong, so for example AutoFuel | AreaRepair is 32 + 128 =
    /// 160. Bits 0 to 30 are in use, the last being WardExtensions at 1073741824.
    /// </summary>
    [System.Flags]
    public enum WardFeature : ulong
    {
        None = 0,
        AutoCloseDoors = 1UL << 0,
        ProtectTames = 1UL << 1,
        PortalAccess = 1UL << 2,
        ProtectCrops = 1UL << 3,
        WeatherRoof = 1UL << 4,
        AutoFuel = 1UL << 5,
        VehicleLocking = 1UL << 6,
        AreaRepair = 1UL << 7,
        PushbackForce = 1UL << 8,
        CreatureShock = 1UL << 9,
        MaxComfort = 1UL << 10,
        SnowShield = 1UL << 11,
        FoodFreeze = 1UL << 12,
        GhostBase = 1UL << 13,
        RaidSuppression = 1UL << 14,
        SpawnSuppression = 1UL << 15,
        PlayerShock = 1UL << 16,
        WaterDrain = 1UL << 17,
        DeathSkillShield = 1UL << 18,
        RegenBoost = 1UL << 19,
        StaminaRegenBoost = 1UL << 20,
        EitrRegenBoost = 1UL << 21,
        AshShield = 1UL << 22,
        LavaShield = 1UL << 23,
        FastTravel = 1UL << 24,
        ProtectTerrain = 1UL << 25,
        ArcticHearth = 1UL << 26,
        PackIceShield = 1UL << 27,
        PassiveBubble = 1UL << 28,
        PickableHarvestProtection = 1UL << 29,
        WardExtensions = 1UL << 30,
    }
}
