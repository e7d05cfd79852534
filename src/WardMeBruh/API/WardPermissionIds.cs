/*
 * Collects ward permission ids as string constants, each written as a lowercase group prefix, a
 * dot and a name. The groups core, access, defenses, upkeep and personnel match the first five
 * WardCapabilityCategory members, and External has no constants here. Because these are const
 * fields, their text is copied into referencing code at build time, so a changed value reaches
 * that code only after it is rebuilt.
 */
namespace WardMeBruh.API
{
    /// <summary>
    /// Stable permission identifier constants.
    /// </summary>
    public static class WardPermissionIds
    {
        // Core
        public const string CoreDomeAccess = "core.dome_access";
        public const string CoreBenefits = "core.benefits";
        public const string CoreBuilding = "core.building";
        public const string CoreFarming = "core.farming";
        public const string CoreHarvest = "core.harvest";
        public const string CoreViewGui = "core.view_gui";
        public const string CorePower = "core.power";
        public const string CoreRename = "core.rename";
        public const string CoreExtendWard = "core.extend_ward";
        public const string CoreSubWard = "core.sub_ward";
        public const string CoreAttuneWard = "core.attune_ward";

        // Access
        public const string AccessDoors = "access.doors";
        public const string AccessChests = "access.chests";
        public const string AccessPortals = "access.portals";

        // Defenses
        public const string DefensesDomeSize = "defenses.dome_size";
        public const string DefensesCombat = "defenses.combat";
        public const string DefensesCamouflage = "defenses.camouflage";
        public const string DefensesBiome = "defenses.biome";
        public const string DefensesTames = "defenses.tames";

        // Upkeep
        public const string UpkeepRepair = "upkeep.repair";
        /// <summary>
        /// Upkeep names join their words with no underscore, while core and defenses names use one,
        /// so ids must be written exactly as declared.
        /// </summary>
        public const string UpkeepAutoFuel = "upkeep.autofuel";
        public const string UpkeepAutoDoors = "upkeep.autodoors";
        public const string UpkeepPerks = "upkeep.perks";
        public const string UpkeepWaterDrain = "upkeep.waterdrain";
        public const string UpkeepSecurity = "upkeep.security";

        // Personnel
        public const string PersonnelRoster = "personnel.roster";
        public const string PersonnelGovernance = "personnel.governance";
    }
}
