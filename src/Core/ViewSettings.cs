/*
 * Holds the switches that decide which layers and features a player-role viewer receives, and
 * round-trips them as a flat JSON object of booleans. Load starts from the defaults and overlays
 * what it can parse. Apply changes only keys that are present with a boolean value, so a partial
 * update leaves the other switches alone. ToJson writes the same keys Apply reads.
 */
using System;
using System.Collections.Generic;

namespace RuneChart.Core
{
    // What the viewers may see. Only the admin changes it. Defaults: everything on the map visible, heat map off.
    internal sealed class ViewSettings
    {
        public bool Players { get; set; } = true;
        public bool Traders { get; set; } = true;
        public bool Bosses { get; set; } = true;
        public bool Pins { get; set; } = true;
        public bool Dungeons { get; set; } = true;
        public bool Villages { get; set; } = true;
        public bool Runestones { get; set; } = true;
        public bool Resources { get; set; } = true;
        /// <summary>
        /// The only switch that starts off.
        /// </summary>
        public bool Heatmap { get; set; }
        public bool Leaderboard { get; set; } = true;

        /// <summary>
        /// Text that makes the parser throw FormatException, or JSON that is not an object, yields
        /// the defaults.
        /// </summary>
        public static ViewSettings Load(string json)
        {
            var settings = new ViewSettings();
            try
            {
                if (Json.Parse(json) is Dictionary<string, object> map)
                    settings.Apply(map);
            }
            catch (FormatException)
            {
            }
            return settings;
        }

        public void Apply(IDictionary<string, object> map)
        {
            Players = Read(map, "players", Players);
            Traders = Read(map, "traders", Traders);
            Bosses = Read(map, "bosses", Bosses);
            Pins = Read(map, "pins", Pins);
            Dungeons = Read(map, "dungeons", Dungeons);
            Villages = Read(map, "villages", Villages);
            Runestones = Read(map, "runestones", Runestones);
            Resources = Read(map, "resources", Resources);
            Heatmap = Read(map, "heatmap", Heatmap);
            Leaderboard = Read(map, "leaderboard", Leaderboard);
        }

        public Dictionary<string, object> ToJson()
        {
            return new Dictionary<string, object>
            {
                ["players"] = Players, ["traders"] = Traders, ["bosses"] = Bosses, ["pins"] = Pins,
                ["dungeons"] = Dungeons, ["villages"] = Villages, ["runestones"] = Runestones,
                ["resources"] = Resources, ["heatmap"] = Heatmap, ["leaderboard"] = Leaderboard
            };
        }

        public string Save()
        {
            return Json.Write(ToJson());
        }

        /// <summary>
        /// A key of the wrong type, such as the string "true" or a number, keeps the current value.
        /// </summary>
        private static bool Read(IDictionary<string, object> map, string key, bool current)
        {
            return map.TryGetValue(key, out object value) && value is bool b ? b : current;
        }
    }
}
