using UnityEngine;

namespace WardMeBruh.Models
{
    /// <summary>
    /// Network snapshot of an extension ward for synchronization.
    /// </summary>
    public class KnownExtensionWard
    {
        public ZDOID Id { get; set; }
        public ZDOID ParentId { get; set; }
        public Vector3 Position { get; set; }
        public float Radius { get; set; }
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Values are stored as given, with no range check on radius, and all properties stay
        /// settable afterwards.
        /// </summary>
        public KnownExtensionWard(ZDOID id, ZDOID parentId, Vector3 position, float radius, bool isEnabled)
        {
            Id = id;
            ParentId = parentId;
            Position = position;
            Radius = radius;
            IsEnabled = isEnabled;
        }

        /// <summary>
        /// The layout is fixed and has no version field. Adding or reordering a field here breaks
        /// Unpack on any peer still using the old layout, because every read is positional.
        /// </summary>
        public void Pack(ZPackage pkg)
        {
            // Write strongly-typed to match the Unpack reader.
            pkg.Write(Id);        // ZDOID
            pkg.Write(ParentId);  // ZDOID
            pkg.Write(Position);  // Vector3
            pkg.Write(Radius);    // float
            pkg.Write(IsEnabled); // bool
        }

        public static KnownExtensionWard Unpack(ZPackage pkg)
        {
            // CRITICAL: Must read in THE EXACT SAME ORDER as Pack() writes.
            // Order: Id -> ParentId -> Position -> Radius -> IsEnabled
            ZDOID id = pkg.ReadZDOID();
            ZDOID parentId = pkg.ReadZDOID();
            Vector3 position = pkg.ReadVector3();
            float radius = pkg.ReadSingle();
            bool isEnabled = pkg.ReadBool();

            return new KnownExtensionWard(id, parentId, position, radius, isEnabled);
        }
    }
}
