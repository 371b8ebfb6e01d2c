using System;
using System.Security.Cryptography;
using BepInEx.Configuration;

namespace RuneChart.Config
{
    /// <summary>
    /// Typed access to the BepInEx config entries. Each entry is bound once and read live, so
    /// values edited in the file show up through the same objects.
    /// </summary>
    internal sealed class RuneChartConfig
    {
        public ConfigEntry<bool> Enabled { get; }
        public ConfigEntry<string> BindIp { get; }
        public ConfigEntry<int> Port { get; }
        public ConfigEntry<string> AdminToken { get; }
        public ConfigEntry<string> PlayerToken { get; }
        public ConfigEntry<int> MapSize { get; }
        public ConfigEntry<string> ExtraLocations { get; }

        public RuneChartConfig(ConfigFile file)
        {
            Enabled = file.Bind("Web", nameof(Enabled), true, "Run the web map on a dedicated server.");
            BindIp = file.Bind("Web", nameof(BindIp), "0.0.0.0", "Address the web map listens on. 0.0.0.0 = every network interface.");
            Port = file.Bind("Web", nameof(Port), 8791, "TCP port of the web map.");
            // Tokens are compared after trimming, so a blank or whitespace-only value disables
            // that role until EnsureTokens fills it.
            AdminToken = file.Bind("Web", nameof(AdminToken), string.Empty,
                "Secret for the admin view (open http://<server>:<port>/?token=<AdminToken>). Generated on first start if empty. Never share it with players.");
            PlayerToken = file.Bind("Web", nameof(PlayerToken), string.Empty,
                "Secret for the shared player view (open http://<server>:<port>/?token=<PlayerToken>). Generated on first start if empty.");
            // BepInEx rejects any size other than 1024, 2048 or 4096.
            MapSize = file.Bind("Map", "ImageSize", 2048, new ConfigDescription(
                "Width and height of the rendered world map in pixels.",
                new AcceptableValueList<int>(1024, 2048, 4096)));
            ExtraLocations = file.Bind("Map", nameof(ExtraLocations), string.Empty,
                "More locations to show, comma separated: Prefab=Trader:Label or Prefab=Boss:Label:defeat_key");
        }

        // Fills in missing tokens; existing tokens stay untouched.
        public bool EnsureTokens()
        {
            // Whitespace-only counts as missing. A true result tells the caller the config file
            // needs saving.
            bool changed = false;
            if (string.IsNullOrWhiteSpace(AdminToken.Value)) { AdminToken.Value = NewToken(); changed = true; }
            if (string.IsNullOrWhiteSpace(PlayerToken.Value)) { PlayerToken.Value = NewToken(); changed = true; }
            return changed;
        }

        private static string NewToken()
        {
            // 18 bytes is a multiple of 3, so Base64 yields exactly 24 characters and no '='
            // padding.
            byte[] raw = new byte[18];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(raw);
            // '+' and '/' are swapped out so the token can sit in a ?token= query string without
            // escaping.
            return Convert.ToBase64String(raw).Replace('+', 'x').Replace('/', 'y');
        }
    }
}
