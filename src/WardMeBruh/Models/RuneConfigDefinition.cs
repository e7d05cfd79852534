/*
 * Groups one rune's config entries (recipe text, crafting station and level, max radius, boss key
 * and features) with collections that hold the values parsed from them.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Configs;

namespace WardMeBruh.Models
{
    public class RuneConfigDefinition
    {
        public WardRune Rune { get; set; }
        public string SectionName { get; set; }
        public ConfigEntry<string> RecipeConfig { get; set; }
        public ConfigEntry<ItemManager.CraftingTable> StationConfig { get; set; }
        public ConfigEntry<int> StationLevelConfig { get; set; }
        public ConfigEntry<float> MaxRadiusConfig { get; set; }
        public ConfigEntry<string> BossKeyConfig { get; set; }
        public ConfigEntry<WardFeature> FeaturesConfig { get; set; }
        /// <summary>
        /// The parsed collections are get-only and start empty, so they are filled in place and
        /// never replaced.
        /// </summary>
        public List<Piece.Requirement> ParsedRequirements { get; } = new List<Piece.Requirement>();
        public HashSet<WardFeature> ParsedFeatures { get; } = new HashSet<WardFeature>();
        public HashSet<string> ParsedExternalFeatureIds { get; } = new HashSet<string>();
    }
}
