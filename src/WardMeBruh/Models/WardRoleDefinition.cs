/*
 * Holds one role's id, name, level and display colour, plus a set of explicitly granted permission
 * ids that match regardless of case.
 */
using System;
using System.Collections.Generic;

namespace WardMeBruh.Models
{
    public class WardRoleDefinition
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Level { get; set; }
        public string ColorHex { get; set; }
        /// <summary>
        /// The set is case-insensitive, so "Build" and "build" count as one permission. Only the
        /// property is read-only; the set itself can still be changed directly.
        /// </summary>
        public HashSet<string> ExplicitPermissions { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public WardRoleDefinition(int id, string name, int level, string colorHex)
        {
            this.Id = id;
            this.Name = name;
            this.Level = level;
            this.ColorHex = colorHex;
        }

        public bool HasExplicitPermission(string permissionId)
        {
            // Null or empty ids are never reported as granted.
            if (string.IsNullOrEmpty(permissionId))
            {
                return false;
            }
            return this.ExplicitPermissions.Contains(permissionId);
        }

        public void AddPermission(string permissionId)
        {
            // Null or empty ids are ignored, and adding an id already present leaves the set
            // unchanged.
            if (!string.IsNullOrEmpty(permissionId))
            {
                this.ExplicitPermissions.Add(permissionId);
            }
        }

        public void RemovePermission(string permissionId)
        {
            if (!string.IsNullOrEmpty(permissionId))
            {
                this.ExplicitPermissions.Remove(permissionId);
            }
        }
    }
}
