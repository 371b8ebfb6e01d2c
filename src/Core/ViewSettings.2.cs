using System.Collections.Generic;

namespace RuneChart.Core
{
    // What a regular player may see. Editable from the admin panel; these are global
    // for all players.
    internal sealed class ViewSettings
    {
        public bool Players { get; set; } = true;
        public bool Traders { get; set; } = true;
        public bool Bosses { get; set; } = true;
        public bool Pins { get; set; } = true;

        public static ViewSettings Load(string json)
        {
            // Everything starts shared, so missing or unparsable JSON means all categories are
            // visible.
            var settings = new ViewSettings();
            try
            {
                if (Json.Parse(json) is Dictionary<string, object> map)
                    settings.Apply(map);
            }
            catch (System.FormatException) { }
            return settings;
        }

        /// <summary>
        /// A partial update: missing or non-boolean values keep their current setting.
        /// </summary>
        public void Apply(IDictionary<string, object> map)
        {
            if (map.TryGetValue("players", out object players) && players is bool p)
                Players = p;
            if (map.TryGetValue("traders", out object traders) && traders is bool t)
                Traders = t;
            if (map.TryGetValue("bosses", out object bosses) && bosses is bool b)
                Bosses = b;
            if (map.TryGetValue("pins", out object pins) && pins is bool pin)
                Pins = pin;
        }

        public Dictionary<string, object> ToJson()
        {
            return new Dictionary<string, object>
            {
                ["players"] = Players,
                ["traders"] = Traders,
                ["bosses"] = Bosses,
                ["pins"] = Pins,
            };
        }

        public string Save()
        {
            return Json.Write(ToJson());
        }
    }
}
