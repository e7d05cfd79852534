/*
 * Carries one ward's list data (id, name, position, creator, radius, enabled flag, type and
 * parent) between peers. Pack writes the fields to a ZPackage, and Unpack reads them back in the
 * same order, then builds the object through the full constructor. Unpack reads type and parent
 * only if bytes remain after the enabled flag, so a shorter package still unpacks, as a main ward
 * with no parent. The two structs below pair a player id with a name, and one of them also carries
 * a role id.
 */
using System;
using UnityEngine;

namespace WardMeBruh.Models
{
    /// <summary>
    /// Represents a ward metadata snapshot for client-side display in lists.
    /// </summary>
    public class KnownWard
    {
        public ZDOID Id { get; set; }
        /// <summary>
        /// ZdoId and CustomName are read-only views of Id and Name, not separate state.
        /// </summary>
        public ZDOID ZdoId => Id; // alias
        public string Name { get; set; }
        public string CustomName => Name; // alias
        public Vector3 Position { get; set; }
        public long CreatorId { get; set; }
        public string CreatorName { get; set; }
        public float Radius { get; set; }
        public bool IsEnabled { get; set; }
        public ZDOID ParentId { get; set; } = ZDOID.None;
        public WardType Type { get; set; }

        public KnownWard()
        {
            Name = string.Empty;
            CreatorName = string.Empty;
            Radius = 32f;
            IsEnabled = true;
            Type = WardType.Main;
            ParentId = ZDOID.None;
        }

        public KnownWard(ZDOID id, string name, Vector3 position, long creatorId, string creatorName, float radius, bool isEnabled, WardType type = WardType.Main, ZDOID parentId = default)
        {
            Id = id;
            // Null or empty names are replaced here, so an empty Name sent through Pack comes back
            // from Unpack as "Unnamed Ward", and an empty creator name comes back as "Unknown".
            Name = string.IsNullOrEmpty(name) ? "Unnamed Ward" : name;
            Position = position;
            CreatorId = creatorId;
            CreatorName = string.IsNullOrEmpty(creatorName) ? "Unknown" : creatorName;
            Radius = radius;
            IsEnabled = isEnabled;
            Type = type;
            ParentId = parentId;
        }

        public void Pack(ZPackage pkg)
        {
            pkg.Write(Id);
            pkg.Write(Name ?? string.Empty);
            pkg.Write(Position);
            pkg.Write(CreatorId);
            pkg.Write(CreatorName ?? string.Empty);
            pkg.Write(Radius);
            pkg.Write(IsEnabled);
            // The enum goes over the wire as an int, and Unpack casts that int back to WardType.
            pkg.Write((int)Type);
            pkg.Write(ParentId);
        }

        public static KnownWard Unpack(ZPackage pkg)
        {
            ZDOID id = pkg.ReadZDOID();
            string name = pkg.ReadString();
            Vector3 pos = pkg.ReadVector3();
            long creatorId = pkg.ReadLong();
            string creatorName = pkg.ReadString();
            float radius = pkg.ReadSingle();
            bool isEnabled = pkg.ReadBool();
            
            WardType type = WardType.Main;
            ZDOID parentId = ZDOID.None;
            // If the sender wrote only the first seven fields, the read position after ReadBool
            // equals Size, so the Main and None defaults stay in place.
            if (pkg.GetArray() != null && pkg.Size() > pkg.GetPos())
            {
                type = (WardType)pkg.ReadInt();
                parentId = pkg.ReadZDOID();
            }

            return new KnownWard(id, name, pos, creatorId, creatorName, radius, isEnabled, type, parentId);
        }
    }

    /// <summary>
    /// Represents a single player's role assignment for a specific ward.
    /// </summary>
    public struct PlayerRoleAssignment
    {
        public long PlayerId { get; set; }
        /// <summary>
        /// This is an int rather than a WardRole because role ids can also name custom roles
        /// defined on the ward, not just the core ranks.
        /// </summary>
        public int RoleId { get; set; }
        public string PlayerName { get; set; }

        public PlayerRoleAssignment(long playerId, int roleId, string playerName)
        {
            PlayerId = playerId;
            RoleId = roleId;
            PlayerName = playerName;
        }
    }

    /// <summary>
    /// Represents a player entry in the role management roster.
    /// </summary>
    public struct RosterEntry
    {
        public long PlayerId { get; set; }
        public string PlayerName { get; set; }

        public RosterEntry(long playerId, string playerName)
        {
            PlayerId = playerId;
            PlayerName = playerName;
        }
    }
}
