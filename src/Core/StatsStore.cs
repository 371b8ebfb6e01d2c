/*
 * Keeps per-name totals of play time, travelled distance, deaths, kills and bosses defeated.
 * Periodic position samples and single events feed these totals, which are serialized to JSON for
 * saving and for the board. _players holds the totals, and new names stop being added at
 * MaxPlayers. _lastPosition holds only the previous position of names present in the latest Sample
 * and is never saved, so after a load or a return, distance resumes from the second sample. Every
 * write goes through Get, which applies the name rules and the cap.
 */
using System;
using System.Collections.Generic;

namespace RuneChart.Core
{
    // The stats of every player that ever played (persistently): online time, distance, deaths, kills, bosses.
    internal sealed class StatsStore
    {
        public const float MaxStep = 400f;      // single sample gap larger than that counts as a teleport and is skipped
        /// <summary>
        /// Names beyond this count are not tracked; names already stored keep counting.
        /// </summary>
        private const int MaxPlayers = 500;
        /// <summary>
        /// Limits distinct boss names per player; BossKills keeps counting past it.
        /// </summary>
        private const int MaxBossNames = 32;

        private sealed class PlayerStats
        {
            public long PlaySeconds;
            public double Distance;
            public long Deaths;
            public long Kills;
            public long BossKills;
            /// <summary>
            /// Ordinal sorted set, so the saved and shown list is alphabetical and free of
            /// duplicates.
            /// </summary>
            public readonly SortedSet<string> Bosses = new SortedSet<string>(StringComparer.Ordinal);
            public long LastSeen;

            /// <summary>
            /// name is null when saving, since the name is then the key of the saved map.
            /// </summary>
            public Dictionary<string, object> ToJson(string name)
            {
                var map = new Dictionary<string, object>();
                if (name != null)
                    map["name"] = name;
                map["playSeconds"] = PlaySeconds;
                // Rounded to whole units, so Load reads back that whole number.
                map["distance"] = (long)Math.Round(Distance);
                map["deaths"] = Deaths;
                map["kills"] = Kills;
                map["bossKills"] = BossKills;
                map["bosses"] = new List<object>(Bosses);
                map["lastSeen"] = LastSeen;
                return map;
            }
        }

        private readonly Dictionary<string, PlayerStats> _players = new Dictionary<string, PlayerStats>(StringComparer.Ordinal);
        private readonly Dictionary<string, (float X, float Z)> _lastPosition = new Dictionary<string, (float X, float Z)>(StringComparer.Ordinal);

        /// <summary>
        /// seconds is credited to every name in online. Empty or duplicate names and NaN positions
        /// are skipped. Example: going from (0,0) to (30,40) adds 50; going from (0,0) to (500,0)
        /// adds nothing, but it still becomes the new last position.
        /// </summary>
        public void Sample(IEnumerable<(string Name, float X, float Z)> online, int seconds, long unixNow)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var player in online)
            {
                string name = player.Name;
                float x = player.X;
                float z = player.Z;
                if (string.IsNullOrEmpty(name) || float.IsNaN(x) || float.IsNaN(z) || !seen.Add(name))
                    continue;
                var stats = Get(name);
                if (stats == null)
                    continue;
                stats.PlaySeconds += seconds;
                stats.LastSeen = unixNow;
                if (_lastPosition.TryGetValue(name, out var previous))
                {
                    double step = Math.Sqrt((x - previous.X) * (x - previous.X) + (z - previous.Z) * (z - previous.Z));
                    if (step <= MaxStep)
                        stats.Distance += step;
                }
                _lastPosition[name] = (x, z);
            }
            // Iterates over a copy of the keys because removing while enumerating a Dictionary
            // throws. Absent players lose their last position, so leaving and reappearing
            // elsewhere adds no distance.
            foreach (var name in new List<string>(_lastPosition.Keys))
                if (!seen.Contains(name))
                    _lastPosition.Remove(name);
        }

        public void AddDeath(string name)
        {
            var stats = Get(name);
            if (stats != null)
                stats.Deaths++;
        }

        public void AddKill(string name)
        {
            var stats = Get(name);
            if (stats != null)
                stats.Kills++;
        }

        public void AddBossKill(string name, string boss)
        {
            var stats = Get(name);
            if (stats == null || string.IsNullOrEmpty(boss))
                return;
            stats.BossKills++;
            // At the cap a new boss name is not kept, although the kill still counts.
            if (stats.Bosses.Count < MaxBossNames || stats.Bosses.Contains(boss))
                stats.Bosses.Add(boss);
        }

        /// <summary>
        /// Entries come in Dictionary enumeration order; no ranking happens here.
        /// </summary>
        public List<object> Board()
        {
            var list = new List<object>(_players.Count);
            foreach (var pair in _players)
                list.Add(pair.Value.ToJson(pair.Key));
            return list;
        }

        public string Save()
        {
            var map = new Dictionary<string, object>();
            foreach (var pair in _players)
                map[pair.Key] = pair.Value.ToJson(null);
            return Json.Write(
                new Dictionary<string, object> { ["version"] = 1, ["players"] = map });
        }

        /// <summary>
        /// Clears all state first, so unreadable JSON or a missing players key leaves the store
        /// empty.
        /// </summary>
        public void Load(string json)
        {
            _players.Clear();
            _lastPosition.Clear();
            if (!(Json.Parse(json) is Dictionary<string, object> root) || !root.TryGetValue("players", out var raw) || !(raw is Dictionary<string, object> map))
                return;
            foreach (var pair in map)
            {
                // Applies the same 60-character rule and player cap as Get; once MaxPlayers
                // entries are loaded, the rest are skipped.
                if (pair.Key.Length == 0 || pair.Key.Length > 60 || _players.Count >= MaxPlayers)
                    continue;
                if (!(pair.Value is Dictionary<string, object> entry))
                    continue;
                var stats = new PlayerStats
                {
                    PlaySeconds = Long(entry, "playSeconds"),
                    Distance = Long(entry, "distance"),
                    Deaths = Long(entry, "deaths"),
                    Kills = Long(entry, "kills"),
                    BossKills = Long(entry, "bossKills"),
                    LastSeen = Long(entry, "lastSeen")
                };
                if (entry.TryGetValue("bosses", out var bosses) && bosses is List<object> list)
                    foreach (var item in list)
                        if (item is string text && text.Length > 0 && text.Length <= 60 && stats.Bosses.Count < MaxBossNames)
                            stats.Bosses.Add(text);
                _players[pair.Key] = stats;
            }
        }

        private PlayerStats Get(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 60)
                return null;
            if (!_players.TryGetValue(name, out var stats))
            {
                if (_players.Count >= MaxPlayers)
                    return null;
                stats = new PlayerStats();
                _players[name] = stats;
            }
            return stats;
        }

        private static long Long(Dictionary<string, object> map, string key)
        {
            // Expects parsed numbers as double. A missing, non-numeric, zero or negative value
            // becomes 0, as does one of at least 9e15. Example: 12.7 becomes 12.
            return map.TryGetValue(key, out var value) && value is double d && d > 0 && d < 9.0e15 ? (long)d : 0L;
        }
    }
}
