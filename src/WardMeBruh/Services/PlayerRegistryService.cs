/*
 * Keeps a map from player id to name for the current world, and stores it in a JSON file per world
 * under the BepInEx config directory. LoadWorld empties the map and refills it from that file with
 * a line-based parser. SaveWorld writes the whole map back, one entry per line, which is the
 * layout that parser expects. RegisterAndPersistPlayer records a single name. It saves, and
 * broadcasts when on the server, only when there is no network instance or this peer is the
 * server. GetKnownPlayers first merges names from live players, the network player list, local
 * profiles and ward data. It saves if anything changed, on any peer, and returns a copy sorted by
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;
using WardMeBruh.Models;
using WardMeBruh.Networking;

namespace WardMeBruh.Services
{
    public static class PlayerRegistryService
    {
        /// <summary>
        /// Maps each id to the last name seen for it. Id 0 and empty names are never stored,
        /// because every insert checks for them.
        /// </summary>
        private static readonly Dictionary<long, string> _knownPlayers = new Dictionary<long, string>();
        /// <summary>
        /// Stays empty until LoadWorld runs or SaveWorld picks a fallback name.
        /// </summary>
        private static string _currentWorldName = string.Empty;

        /// <summary>
        /// The result is a copy, so sorting it or changing it leaves the map untouched. Names are
        /// compared without regard to case.
        /// </summary>
        public static List<KeyValuePair<long, string>> GetKnownPlayers()
        {
            UpdateRegistry();

            var list = new List<KeyValuePair<long, string>>(_knownPlayers);
            list.Sort((a, b) => string.Compare(a.Value, b.Value, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        /// <summary>
        /// Copies the map as it stands, without the refresh that GetKnownPlayers does.
        /// </summary>
        public static Dictionary<long, string> GetAllRegisteredPlayers()
        {
            return new Dictionary<long, string>(_knownPlayers);
        }

        public static void RegisterPlayer(long playerId, string playerName)
        {
            RegisterAndPersistPlayer(playerId, playerName, true);
        }

        /// <summary>
        /// Only a new id or a changed name counts as a change. Registering the same pair again
        /// neither saves nor broadcasts. On a client the name is kept in memory only.
        /// </summary>
        public static void RegisterAndPersistPlayer(long playerId, string playerName, bool broadcast = true)
        {
            if (playerId == 0L || string.IsNullOrEmpty(playerName))
            {
                return;
            }

            bool changed = false;
            if (!_knownPlayers.TryGetValue(playerId, out string? existingName) || existingName != playerName)
            {
                _knownPlayers[playerId] = playerName;
                changed = true;
            }

            if (changed)
            {
                // With no network instance the map is saved but not broadcast, because the
                // broadcast also requires the instance.
                if (ZNet.instance == null || ZNet.instance.IsServer())
                {
                    SaveWorld();
                    if (broadcast && ZNet.instance != null && ZNet.instance.IsServer())
                    {
                        WardNetworkRouter.BroadcastPlayer(playerId, playerName);
                    }
                }
            }
        }

        /// <summary>
        /// The map starts empty for each world, so entries from a previously loaded world do not
        /// remain.
        /// </summary>
        public static void LoadWorld(string worldName)
        {
            if (string.IsNullOrEmpty(worldName))
            {
                worldName = "default";
            }
            _currentWorldName = worldName;
            // The map is cleared before the file check, so a world with no file starts with an
            // empty registry.
            _knownPlayers.Clear();

            string filePath = GetStorageFilePath(worldName);
            if (!File.Exists(filePath))
            {
                return;
            }

            try
            {
                // Each line that holds both keys is parsed as one entry. Example: from the line {
                // "id": 42, "name": "A\"b" }, the id text between the colon and the next comma is
                // " 42", which gives 42. The name is the text between the first quote after its
                // colon and the last quote on the line, A\"b, which is unescaped to A"b.
                string[] lines = File.ReadAllLines(filePath);
                foreach (string line in lines)
                {
                    string trimmed = line.Trim();
                    if (trimmed.Contains("\"id\"") && trimmed.Contains("\"name\""))
                    {
                        long id = 0;
                        string name = string.Empty;

                        int idKeyIdx = trimmed.IndexOf("\"id\"", StringComparison.OrdinalIgnoreCase);
                        if (idKeyIdx >= 0)
                        {
                            int colonIdx = trimmed.IndexOf(':', idKeyIdx);
                            if (colonIdx >= 0)
                            {
                                int commaIdx = trimmed.IndexOf(',', colonIdx);
                                string idStr = commaIdx >= 0
                                    ? trimmed.Substring(colonIdx + 1, commaIdx - colonIdx - 1)
                                    : trimmed.Substring(colonIdx + 1);
                                // If the parse fails, id stays 0, so the check below drops that
                                // line.
                                long.TryParse(idStr.Trim(), out id);
                            }
                        }

                        int nameKeyIdx = trimmed.IndexOf("\"name\"", StringComparison.OrdinalIgnoreCase);
                        if (nameKeyIdx >= 0)
                        {
                            int colonIdx = trimmed.IndexOf(':', nameKeyIdx);
                            if (colonIdx >= 0)
                            {
                                int firstQuote = trimmed.IndexOf('"', colonIdx);
                                if (firstQuote >= 0)
                                {
                                    int lastQuote = trimmed.LastIndexOf('"');
                                    if (lastQuote > firstQuote)
                                    {
                                        string rawName = trimmed.Substring(firstQuote + 1, lastQuote - firstQuote - 1);
                                        // Reverses the escaping that SaveWorld applies to
                                        // backslashes and quotes.
                                        name = rawName.Replace("\\\"", "\"").Replace("\\\\", "\\");
                                    }
                                }
                            }
                        }

                        if (id != 0L && !string.IsNullOrEmpty(name))
                        {
                            _knownPlayers[id] = name;
                        }
                    }
                }

                WardMeBruh.Log.Debug($"[PlayerRegistry] Loaded {_knownPlayers.Count} known players for world '{worldName}'");
            }
            catch (Exception e)
            {
                // Entries already added before the error stay in the map.
                WardMeBruh.Log.Warning("[PlayerRegistry] Error loading saved players for world " + worldName + ": " + e.Message);
            }
        }

        public static void SaveWorld()
        {
            // An empty map is never written, so an existing file is not overwritten with an empty
            // list.
            if (_knownPlayers.Count == 0)
            {
                return;
            }

            // Without a loaded world name the network's world name is used, or "default" when that
            // is unavailable.
            if (string.IsNullOrEmpty(_currentWorldName))
            {
                if (ZNet.instance != null && !string.IsNullOrEmpty(ZNet.instance.GetWorldName()))
                {
                    _currentWorldName = ZNet.instance.GetWorldName();
                }
                else
                {
                    _currentWorldName = "default";
                }
            }

            try
            {
                string baseDir = Path.Combine(Paths.ConfigPath, "WardMeBruh", "Players");
                if (!Directory.Exists(baseDir))
                {
                    Directory.CreateDirectory(baseDir);
                }

                string filePath = GetStorageFilePath(_currentWorldName);
                var sb = new StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine("  \"players\": [");
                int index = 0;
                foreach (var kv in _knownPlayers)
                {
                    if (index > 0)
                    {
                        sb.AppendLine(",");
                    }
                    // Backslashes are escaped before quotes, so the backslash added for a quote is
                    // not doubled: a"b is written as a\"b.
                    string sanitizedName = kv.Value.Replace("\\", "\\\\").Replace("\"", "\\\"");
                    // Each entry goes on its own line, which the line-based parser in LoadWorld
                    // depends on.
                    sb.Append($"    {{ \"id\": {kv.Key}, \"name\": \"{sanitizedName}\" }}");
                    index++;
                }
                sb.AppendLine();
                sb.AppendLine("  ]");
                sb.AppendLine("}");
                // The file is rewritten whole on each save.
                File.WriteAllText(filePath, sb.ToString());
            }
            catch (Exception e)
            {
                WardMeBruh.Log.Warning("[PlayerRegistry] Error saving players for world " + _currentWorldName + ": " + e.Message);
            }
        }

        /// <summary>
        /// Builds the path as &lt;config&gt;/WardMeBruh/Players/&lt;world&gt;.json, using the same
        /// directory that SaveWorld creates.
        /// </summary>
        private static string GetStorageFilePath(string worldName)
        {
            string baseDir = Path.Combine(Paths.ConfigPath, "WardMeBruh", "Players");
            string sanitized = SanitizeFileName(worldName);
            return Path.Combine(baseDir, sanitized + ".json");
        }

        /// <summary>
        /// Replaces every character that is invalid in a file name with '_'. For example, my:world
        /// becomes my_world on a platform where ':' is invalid. An empty result becomes "default".
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();
            for (int i = 0; i < invalidChars.Length; i++)
            {
                name = name.Replace(invalidChars[i], '_');
            }
            return string.IsNullOrEmpty(name) ? "default" : name;
        }

        /// <summary>
        /// Merges the sources in a fixed order: local player, loaded players, network player list,
        /// local profiles, ward creators and ward role entries. When sources disagree on an id, the
        /// later source sets the stored name, so ward role names win.
        /// </summary>
        private static void UpdateRegistry()
        {
            bool changed = false;

            if (Player.m_localPlayer != null)
            {
                long id = Player.m_localPlayer.GetPlayerID();
                string name = Player.m_localPlayer.GetPlayerName();
                if (id != 0L && !string.IsNullOrEmpty(name))
                {
                    if (!_knownPlayers.TryGetValue(id, out string? existingName) || existingName != name)
                    {
                        _knownPlayers[id] = name;
                        changed = true;
                    }
                }
            }

            var activePlayers = Player.GetAllPlayers();
            for (int i = 0; i < activePlayers.Count; i++)
            {
                Player p = activePlayers[i];
                if (p != null)
                {
                    long id = p.GetPlayerID();
                    string name = p.GetPlayerName();
                    if (id != 0L && !string.IsNullOrEmpty(name))
                    {
                        if (!_knownPlayers.TryGetValue(id, out string? existingName) || existingName != name)
                        {
                            _knownPlayers[id] = name;
                            changed = true;
                        }
                    }
                }
            }

            if (ZNet.instance != null)
            {
                var playerList = ZNet.instance.GetPlayerList();
                for (int i = 0; i < playerList.Count; i++)
                {
                    ZNet.PlayerInfo info = playerList[i];
                    // Network entries with no character are skipped. The player id is read from
                    // the character's ZDO.
                    if (!info.m_characterID.IsNone())
                    {
                        long id = 0;
                        if (ZDOMan.instance != null)
                        {
                            ZDO? charZdo = ZDOMan.instance.GetZDO(info.m_characterID);
                            if (charZdo != null)
                            {
                                id = charZdo.GetLong(ZDOVars.s_playerID, 0L);
                            }
                        }

                        // If the character ZDO is not loaded, the player is skipped: the UserID in
                        // the character id is the session's id, not a player id.
                        if (id == 0L)
                        {
                            continue;
                        }

                        if (id != 0L && !string.IsNullOrEmpty(info.m_name))
                        {
                            if (!_knownPlayers.TryGetValue(id, out string? existingName) || existingName != info.m_name)
                            {
                                _knownPlayers[id] = info.m_name;
                                changed = true;
                            }
                        }
                    }
                }
            }

            // Local save profiles are read only on the server or with no network, and never in
            // headless mode. A failure is logged and the refresh goes on.
            if ((ZNet.instance == null || ZNet.instance.IsServer()) && !Jotunn.Managers.GUIManager.IsHeadless())
            {
                try
                {
                    var profiles = SaveSystem.GetAllPlayerProfiles();
                    if (profiles != null)
                    {
                        for (int i = 0; i < profiles.Count; i++)
                        {
                            PlayerProfile prof = profiles[i];
                            if (prof != null)
                            {
                                long id = prof.GetPlayerID();
                                string name = prof.GetName();
                                if (id != 0L && !string.IsNullOrEmpty(name))
                                {
                                    if (!_knownPlayers.TryGetValue(id, out string? existingName) || existingName != name)
                                    {
                                        _knownPlayers[id] = name;
                                        changed = true;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    WardMeBruh.Log.Warning("[PlayerRegistry] Error loading player profiles: " + e.Message);
                }
            }

            // For wards whose ZDO is not loaded, only the creator's name is added, because role
            // assignments are read from the ZDO.
            var wards = WardRegistryManager.Instance.GetAllWards();
            for (int i = 0; i < wards.Count; i++)
            {
                KnownWard w = wards[i];
                if (w.CreatorId != 0L && !string.IsNullOrEmpty(w.CreatorName))
                {
                    if (!_knownPlayers.TryGetValue(w.CreatorId, out string? existingName) || existingName != w.CreatorName)
                    {
                        _knownPlayers[w.CreatorId] = w.CreatorName;
                        changed = true;
                    }
                }

                if (ZDOMan.instance != null)
                {
                    ZDO? wardZdo = ZDOMan.instance.GetZDO(w.Id);
                    if (wardZdo != null)
                    {
                        WardRoleAssignments assignments = WardRoleManager.GetRoleAssignments(wardZdo);
                        for (int r = 0; r < assignments.Entries.Count; r++)
                        {
                            PlayerRoleAssignment entry = assignments.Entries[r];
                            if (entry.PlayerId != 0L && !string.IsNullOrEmpty(entry.PlayerName))
                            {
                                if (!_knownPlayers.TryGetValue(entry.PlayerId, out string? existingName) || existingName != entry.PlayerName)
                                {
                                    _knownPlayers[entry.PlayerId] = entry.PlayerName;
                                    changed = true;
                                }
                            }
                        }
                    }
                }
            }

            if (changed)
            {
                // Saves on any peer when a refresh changed the map, unlike
                // RegisterAndPersistPlayer, which saves only on the server or with no network
                // instance.
                SaveWorld();
            }
        }
    }
}
