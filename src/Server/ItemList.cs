/*
 * Builds the list of givable items from the game's item database, one entry per prefab name,
 * sorted by display name. Returns an empty list when ObjectDB is not loaded yet.
 */
using System;
using System.Collections.Generic;
using RuneChart.Core;
using UnityEngine;

namespace RuneChart.Server
{
    internal static class ItemList
    {
        public static List<ItemEntry> Build()
        {
            var result = new List<ItemEntry>();
            var objectDb = ObjectDB.instance;
            if (objectDb == null)
            {
                return result;
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var prefab in objectDb.m_items)
            {
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Prefabs without an ItemDrop or shared item data are skipped, and seen keeps only
                // the first prefab of each name, ignoring case.
                if (drop == null || drop.m_itemData?.m_shared == null || !seen.Add(prefab.name))
                {
                    continue;
                }
                var shared = drop.m_itemData.m_shared;
                string raw = shared.m_name ?? string.Empty;
                string name = Localization.instance != null ? Localization.instance.Localize(raw) : raw;
                // When localization is missing or leaves a $ token unresolved, the prefab name is
                // shown instead.
                if (string.IsNullOrWhiteSpace(name) || name.StartsWith("$", StringComparison.Ordinal))
                {
                    name = prefab.name;
                }
                result.Add(new ItemEntry(prefab.name, name, shared.m_maxStackSize, shared.m_maxQuality));
            }

            result.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return result;
        }
    }
}
