namespace WardMeBruh.Models
{
    /// <summary>
    /// Represents a granular, customizable ward feature permission entry.
    /// </summary>
    public class FeaturePermission
    {
        public string Id { get; }
        public string DisplayName { get; }
        public WardCapabilityCategory Category { get; }
        public string Description { get; }
        public WardRole DefaultRole { get; }
        public int SortOrder { get; }
        /// <summary>
        /// Rune this feature is tied to; WardRune.None if it is not tied to a rune.
        /// </summary>
        public WardRune RequiredRune { get; }

        /// <summary>
        /// Every property is get-only and set only here, so an entry cannot change after it is
        /// built. sortOrder defaults to 0 and requiredRune to WardRune.None, so a feature with no
        /// rune needs neither argument.
        /// </summary>
        public FeaturePermission(
            string id,
            string displayName,
            WardCapabilityCategory category,
            string description,
            WardRole defaultRole,
            int sortOrder = 0,
            WardRune requiredRune = WardRune.None)
        {
            Id = id;
            DisplayName = displayName;
            Category = category;
            Description = description;
            DefaultRole = defaultRole;
            SortOrder = sortOrder;
            RequiredRune = requiredRune;
        }
    }
}
