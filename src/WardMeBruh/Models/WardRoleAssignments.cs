using System;
using System.Collections.Generic;
using System.Text;

namespace WardMeBruh.Models
{
    /// <summary>
    /// Represents unified role assignments for ward members.
    /// Replaces the two-list system (Managers + Residents) with a single source of truth.
    /// </summary>
    public class WardRoleAssignments
    {
        /// <summary>
        /// Names are cleaned of both delimiters before storage, so the text written by Serialize
        /// splits back into the same entries and fields.
        /// </summary>
        private const char EntryDelimiter = ';';
        private const char FieldDelimiter = ':';

        /// <summary>
        /// Holds at most one entry per player id, in insertion order; only SetRole adds to it.
        /// </summary>
        private readonly List<PlayerRoleAssignment> _entries = new List<PlayerRoleAssignment>();

        /// <summary>
        /// Gets all role assignments.
        /// </summary>
        public IReadOnlyList<PlayerRoleAssignment> Entries => _entries;

        /// <summary>
        /// Checks if a player exists in the role assignments.
        /// </summary>
        public bool Contains(long playerId)
        {
            for (int index = 0; index < _entries.Count; index++)
            {
                if (_entries[index].PlayerId == playerId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the role ID for a player.
        /// Returns the default if not found.
        /// </summary>
        public int GetRoleId(long playerId, int defaultRoleId = 0)
        {
            for (int index = 0; index < _entries.Count; index++)
            {
                if (_entries[index].PlayerId == playerId)
                {
                    return _entries[index].RoleId;
                }
            }

            return defaultRoleId;
        }

        /// <summary>
        /// Sets or updates the role for a player.
        /// </summary>
        public void SetRole(long playerId, string playerName, int roleId)
        {
            // Player id 0 is never stored; such calls are ignored.
            if (playerId == 0L)
            {
                return;
            }

            // Null or empty names become "Unknown", and both delimiters become '_', e.g. "Ann:b;c"
            // is stored as "Ann_b_c".
            string safeName = string.IsNullOrEmpty(playerName) ? "Unknown" : playerName.Replace(EntryDelimiter, '_').Replace(FieldDelimiter, '_');

            for (int index = 0; index < _entries.Count; index++)
            {
                if (_entries[index].PlayerId == playerId)
                {
                    // Replacing in place keeps the player's position, so serialized order stays
                    // stable across updates.
                    _entries[index] = new PlayerRoleAssignment(playerId, roleId, safeName);
                    return;
                }
            }

            _entries.Add(new PlayerRoleAssignment(playerId, roleId, safeName));
        }

        /// <summary>
        /// Removes a player from role assignments.
        /// </summary>
        public bool Remove(long playerId)
        {
            for (int index = 0; index < _entries.Count; index++)
            {
                if (_entries[index].PlayerId == playerId)
                {
                    _entries.RemoveAt(index);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Serializes role assignments to a string format.
        /// Format: "PlayerId1:RoleId1:PlayerName1;PlayerId2:RoleId2:PlayerName2"
        /// </summary>
        public string Serialize()
        {
            // An empty list gives an empty string, which Deserialize reads back as an empty set.
            if (_entries.Count == 0)
            {
                return string.Empty;
            }

            // Each entry is written as "id:role:name", e.g. id 42, role 2, name "Bob" gives
            // "42:2:Bob".
            StringBuilder builder = new StringBuilder();
            for (int index = 0; index < _entries.Count; index++)
            {
                if (index > 0)
                {
                    builder.Append(EntryDelimiter);
                }

                builder.Append(_entries[index].PlayerId);
                builder.Append(FieldDelimiter);
                builder.Append(_entries[index].RoleId);
                builder.Append(FieldDelimiter);
                builder.Append(_entries[index].PlayerName);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Deserializes role assignments from string format.
        /// </summary>
        public static WardRoleAssignments Deserialize(string serializedData)
        {
            WardRoleAssignments assignments = new WardRoleAssignments();
            if (string.IsNullOrWhiteSpace(serializedData))
            {
                return assignments;
            }

            // Blank pieces, such as after a trailing ';', are dropped.
            string[] entries = serializedData.Split(new[] { EntryDelimiter }, StringSplitOptions.RemoveEmptyEntries);
            for (int index = 0; index < entries.Length; index++)
            {
                string[] fields = entries[index].Split(new[] { FieldDelimiter });
                // Entries with fewer than three fields or non-numeric id or role are skipped. Any
                // fields after the third are ignored.
                if (fields.Length >= 3 &&
                    long.TryParse(fields[0], out long playerId) &&
                    int.TryParse(fields[1], out int roleId))
                {
                    string playerName = fields[2];
                    // Going through SetRole means a repeated id keeps the first position but the
                    // last entry's role and name, and id 0 is dropped.
                    assignments.SetRole(playerId, playerName, roleId);
                }
            }

            return assignments;
        }

        /// <summary>
        /// Syncs from legacy WardRoster format (Managers and Residents).
        /// Used for migration from old format.
        /// </summary>
        public void SyncFromLegacy(WardRoster managers, WardRoster residents)
        {
            // Merges into the existing entries without clearing them. Managers are applied first
            // with role 2 and overwrite any earlier role.
            if (managers != null)
            {
                for (int index = 0; index < managers.Entries.Count; index++)
                {
                    RosterEntry entry = managers.Entries[index];
                    SetRole(entry.PlayerId, entry.PlayerName, (int)WardRole.Manager);
                }
            }

            if (residents != null)
            {
                for (int index = 0; index < residents.Entries.Count; index++)
                {
                    RosterEntry entry = residents.Entries[index];
                    // Only add as resident if not already a manager
                    if (!Contains(entry.PlayerId))
                    {
                        SetRole(entry.PlayerId, entry.PlayerName, (int)WardRole.Resident);
                    }
                }
            }
        }

        /// <summary>
        /// Converts to legacy WardRoster format.
        /// </summary>
        public void SyncToLegacy(out WardRoster managers, out WardRoster residents)
        {
            // Only roles 2 and 1 map to the legacy lists, so entries with any other role are left
            // out of both.
            managers = new WardRoster();
            residents = new WardRoster();

            for (int index = 0; index < _entries.Count; index++)
            {
                PlayerRoleAssignment assignment = _entries[index];
                if (assignment.RoleId == (int)WardRole.Manager)
                {
                    managers.AddOrUpdate(assignment.PlayerId, assignment.PlayerName);
                }
                else if (assignment.RoleId == (int)WardRole.Resident)
                {
                    residents.AddOrUpdate(assignment.PlayerId, assignment.PlayerName);
                }
            }
        }
    }
}
