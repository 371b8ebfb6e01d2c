/*
 * Maps prefab names to a kind, a display label and a defeat key, starting from a fixed built-in
 * table that a config string can extend. Default holds the built-in table; WithExtra copies it,
 * merges the parsed config items into the copy and returns a new catalog, so an existing catalog
 * never changes. Lookups go through TryGet, and Prefabs exposes the key set. Keys compare
 * ordinally, so prefab names are case-sensitive.
 */
using System;
using System.Collections.Generic;

namespace RuneChart.Core
{
    /// <summary>
    /// WithExtra matches these names case-insensitively and accepts only defined values.
    /// Enum.TryParse also takes numeric strings, so "1" parses to Boss, while "7" parses but is
    /// then rejected by the IsDefined check.
    /// </summary>
    internal enum LocationKind
    {
        Trader,
        Boss,
        Dungeon,
        Village,
        Runestone,
        Resource,
    }

    /// <summary>
    /// Immutable value. DefeatKey is the empty string when an entry has none, as for the traders
    /// here and for config items given only two parts.
    /// </summary>
    internal readonly struct LocationInfo
    {
        public LocationInfo(LocationKind kind, string label, string defeatKey)
        {
            Kind = kind;
            Label = label;
            DefeatKey = defeatKey;
        }

        public LocationKind Kind { get; }
        public string Label { get; }
        public string DefeatKey { get; }
    }

    // Which prefabs count as traders or bosses on the map. New bosses or merchants can
    // be added via ExtraLocations without a rebuild.
    internal sealed class LocationCatalog
    {
        /// <summary>
        /// Every built-in entry is a Trader or a Boss; trader entries and one boss entry carry an
        /// empty defeat key.
        /// </summary>
        public static readonly LocationCatalog Default = new LocationCatalog(
            new Dictionary<string, LocationInfo>(StringComparer.Ordinal)
            {
                ["Vendor_BlackForest"] = new LocationInfo(LocationKind.Trader, "Haldor", string.Empty),
                ["Hildir_camp"] = new LocationInfo(LocationKind.Trader, "Hildir", string.Empty),
                ["BogWitch_Camp"] = new LocationInfo(LocationKind.Trader, "Bog Witch", string.Empty),
                ["Eikthyrnir"] = new LocationInfo(LocationKind.Boss, "Eikthyr", "defeated_eikthyr"),
                ["GDKing"] = new LocationInfo(LocationKind.Boss, "The Elder", "defeated_gdking"),
                ["Bonemass"] = new LocationInfo(LocationKind.Boss, "Bonemass", "defeated_bonemass"),
                ["Dragonqueen"] = new LocationInfo(LocationKind.Boss, "Moder", "defeated_dragon"),
                ["GoblinKing"] = new LocationInfo(LocationKind.Boss, "Yagluth", "defeated_goblinking"),
                ["Mistlands_DvergrBossEntrance1"] = new LocationInfo(LocationKind.Boss, "The Queen", "defeated_queen"),
                ["FaderLocation"] = new LocationInfo(LocationKind.Boss, "Fader", "defeated_fader"),
                ["DN_Bossroom"] = new LocationInfo(LocationKind.Boss, "Deep North", string.Empty),
            });

        private readonly Dictionary<string, LocationInfo> _entries;

        private LocationCatalog(Dictionary<string, LocationInfo> entries)
        {
            _entries = entries;
        }

        public IEnumerable<string> Prefabs { get { return _entries.Keys; } }

        /// <summary>
        /// A null prefab is looked up as the empty string instead of throwing. No entry has an
        /// empty key, so a null prefab returns false.
        /// </summary>
        public bool TryGet(string prefab, out LocationInfo info)
        {
            return _entries.TryGetValue(prefab ?? string.Empty, out info);
        }

        // Extra entries as "Prefab=Kind:Label:defeatKey,...". Malformed entries are skipped.
        public LocationCatalog WithExtra(string configList)
        {
            // Copying with the ordinal comparer means a config item with an existing prefab name
            // replaces the built-in entry. A later item replaces an earlier one with the same
            // name.
            var entries = new Dictionary<string, LocationInfo>(_entries, StringComparer.Ordinal);
            string[] items = (configList ?? string.Empty).Split(',');
            for (int index = 0; index < items.Length; index++)
            {
                string item = items[index].Trim();
                int split = item.IndexOf('=');
                // Skips items with no '=' (IndexOf gives -1) and items that begin with '=' (0), so
                // blank items from trailing commas are ignored too.
                if (split <= 0)
                    continue;
                // Parts after the third are ignored.
                string[] value = item.Substring(split + 1).Split(':');
                string prefab = item.Substring(0, split).Trim();
                LocationKind kind;
                // For example, "Foo=boss:Troll:killed_troll" gives Boss, "Troll" and
                // "killed_troll". "Foo=Trader:Merchant" gives an empty key. "Foo=Boss" is dropped
                // because it has fewer than two parts.
                if (prefab.Length == 0 || value.Length < 2
                    || !Enum.TryParse(value[0].Trim(), ignoreCase: true, out kind)
                    || !Enum.IsDefined(typeof(LocationKind), kind))
                    continue;
                string label = value[1].Trim();
                string key = value.Length > 2 ? value[2].Trim() : string.Empty;
                // An item whose label trims to empty is skipped silently, just like a malformed
                // one.
                if (label.Length > 0)
                    entries[prefab] = new LocationInfo(kind, label, key);
            }
            return new LocationCatalog(entries);
        }
    }
}
