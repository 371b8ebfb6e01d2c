/*
 * Binds the add-on's settings to the BepInEx config file and creates the two access tokens when
 * they are blank. The constructor must run before any entry is read, and EnsureTokens after it.
 * EnsureTokens returns whether it wrote new values, so the file can be saved once. MapSize is
 * restricted to 1024, 2048 or 4096 and HeatmapKeepDays to 1 through 60 by BepInEx acceptable-value
 * rules.
 */
using BepInEx.Configuration;
using System;
using System.Security.Cryptography;

namespace RuneChart.Config
{
    internal sealed class RuneChartConfig
    {
        public RuneChartConfig(ConfigFile file)
        {
            Enabled = file.Bind("Web", "Enabled", true, "Run the web map on a dedicated server.");
            BindIp = file.Bind("Web", "BindIp", "0.0.0.0", "Address the web map listens on. 0.0.0.0 = every network interface.");
            Port = file.Bind("Web", "Port", 8791, "TCP port of the web map.");
            AdminToken = file.Bind("Web", "AdminToken", string.Empty, "Secret for the admin view (open http://<server>:<port>/?token=<AdminToken>). Generated on first start if empty. Never share it with players.");
            PlayerToken = file.Bind("Web", "PlayerToken", string.Empty, "Secret for the shared player view (open http://<server>:<port>/?token=<PlayerToken>). Generated on first start if empty.");
            MapSize = file.Bind("Map", "ImageSize", 2048, new ConfigDescription("Width and height of the rendered world map in pixels.", new AcceptableValueList<int>(1024, 2048, 4096)));
            ExtraLocations = file.Bind("Map", "ExtraLocations", string.Empty, "More locations to show, comma separated: Prefab=Trader:Label, Prefab=Boss:Label:defeat_key, or Prefab=Dungeon:Label (also Village, Runestone, Resource)");
            HeatmapEnabled = file.Bind("Heatmap", "Enabled", true, "Record where players move (every 10 s, per 64 m square) for the heatmap.");
            HeatmapKeepDays = file.Bind("Heatmap", "KeepDays", 7, new ConfigDescription("How many days of movement to keep.", new AcceptableValueRange<int>(1, 60)));
        }

        /// <summary>Generate the tokens on the first start. True when anything was written (so it can be saved once).</summary>
        public bool EnsureTokens()
        {
            bool changed = false;
            // Whitespace-only counts as blank, which matches TokenAuth, where trimmed empty text
            // disables a role.
            if (string.IsNullOrWhiteSpace(AdminToken.Value))
            {
                AdminToken.Value = NewToken();
                changed = true;
            }
            if (string.IsNullOrWhiteSpace(PlayerToken.Value))
            {
                PlayerToken.Value = NewToken();
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// 18 random bytes encode to exactly 24 Base64 characters with no padding. Swapping '+' and
        /// '/' for 'x' and 'y' leaves only letters and digits, which sit in a URL query without
        /// escaping.
        /// </summary>
        private static string NewToken()
        {
            var bytes = new byte[18];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return Convert.ToBase64String(bytes).Replace('+', 'x').Replace('/', 'y');
        }

        public ConfigEntry<bool> Enabled { get; }
        public ConfigEntry<string> BindIp { get; }
        public ConfigEntry<int> Port { get; }
        public ConfigEntry<string> AdminToken { get; }
        public ConfigEntry<string> PlayerToken { get; }
        public ConfigEntry<int> MapSize { get; }
        public ConfigEntry<string> ExtraLocations { get; }

        public ConfigEntry<bool> HeatmapEnabled { get; }
        public ConfigEntry<int> HeatmapKeepDays { get; }
    }
}
