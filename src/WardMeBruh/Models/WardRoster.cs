/*
 * Keeps an ordered list of player id and name pairs, at most one per id, and converts it to and
 * from a single line of the form "id:name;id:name". AddOrUpdate is the one write path: it ignores
 * id 0 and sanitises names, and Deserialize sends every parsed entry back through it, so loaded
 * data obeys the same rules as live edits.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace WardMeBruh.Models
{
    public class WardRoster
    {
        private const char EntryDelimiter = ';';
        private const char FieldDelimiter = ':';

        private readonly List<RosterEntry> _entries = new List<RosterEntry>();

        public IReadOnlyList<RosterEntry> Entries
        {
            get { return _entries; }
        }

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

        public void AddOrUpdate(long playerId, string playerName)
        {
            if (playerId == 0L)
            {
                return;
            }

            // A null or empty name becomes "Unknown", and both delimiters become '_', so "a:b;c"
            // is stored as "a_b_c" and Serialize output always splits back into the same fields.
            string safeName = string.IsNullOrEmpty(playerName) ? "Unknown" : playerName.Replace(EntryDelimiter, '_').Replace(FieldDelimiter, '_');

            for (int index = 0; index < _entries.Count; index++)
            {
                if (_entries[index].PlayerId == playerId)
                {
                    // Replacing the entry at its index keeps the player's original position in the
                    // list.
                    _entries[index] = new RosterEntry(playerId, safeName);
                    return;
                }
            }

            _entries.Add(new RosterEntry(playerId, safeName));
        }

        public void Add(long playerId, string playerName)
        {
            AddOrUpdate(playerId, playerName);
        }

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

        public string Serialize()
        {
            // An empty roster yields an empty string, which Deserialize reads back as an empty
            // roster.
            if (_entries.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder();
            for (int index = 0; index < _entries.Count; index++)
            {
                if (index > 0)
                {
                    builder.Append(EntryDelimiter);
                }

                builder.Append(_entries[index].PlayerId);
                builder.Append(FieldDelimiter);
                builder.Append(_entries[index].PlayerName);
            }

            return builder.ToString();
        }

        public static WardRoster Deserialize(string serializedData)
        {
            WardRoster roster = new WardRoster();
            if (string.IsNullOrWhiteSpace(serializedData))
            {
                return roster;
            }

            // RemoveEmptyEntries skips doubled or trailing ';' instead of producing blank entries.
            string[] entries = serializedData.Split(new[] { EntryDelimiter }, StringSplitOptions.RemoveEmptyEntries);
            for (int index = 0; index < entries.Length; index++)
            {
                string entry = entries[index];
                // Only the first ':' separates id from name; because names are sanitised on write,
                // the rest of the entry is the whole name.
                int separatorIndex = entry.IndexOf(FieldDelimiter);
                // A result of -1 means no ':', and 0 means an empty id as in ":Bob"; both entries
                // are skipped.
                if (separatorIndex <= 0)
                {
                    continue;
                }

                string idText = entry.Substring(0, separatorIndex);
                string playerName = entry.Substring(separatorIndex + 1);

                // Text that is not a valid long is dropped silently, and id 0 parses but is then
                // discarded by AddOrUpdate. When an id repeats, the last name wins and the entry
                // keeps its first position.
                if (long.TryParse(idText, out long playerId))
                {
                    roster.AddOrUpdate(playerId, playerName);
                }
            }

            return roster;
        }
    }
}
