/*
 * The givable items and the lookup of the one that a typed query names. The query matches a prefab
 * or a display name without regard to case; an exact match wins over partial ones, and a query that
 * fits several items names none but returns them as suggestions.
 */
using System;
using System.Collections.Generic;

namespace RuneChart.Core;

internal sealed class ItemEntry
{
    public ItemEntry(string prefab, string name, int maxStack, int maxQuality)
    {
        Prefab = prefab;
        Name = name;
        MaxStack = maxStack;
        MaxQuality = maxQuality;
    }

    public string Prefab { get; }
    public string Name { get; }
    public int MaxStack { get; }
    public int MaxQuality { get; }
}

internal static class ItemMatch
{
    /// <summary>Suggestions list at most this many names.</summary>
    public const int MaxSuggestions = 10;

    /// <summary>The index of the item the query names, or -1; suggestions hold the names when several fit.</summary>
    public static int Resolve(IReadOnlyList<ItemEntry> items, string query, out List<string> suggestions)
    {
        suggestions = new List<string>();
        var text = (query ?? string.Empty).Trim();
        if (text.Length == 0)
            return -1;
        var exact = Find(items, entry => Same(entry.Prefab, text) || Same(entry.Name, text));
        if (exact.Count == 0)
            exact = Find(items, entry => Contains(entry.Prefab, text) || Contains(entry.Name, text));
        if (exact.Count == 1)
            return exact[0];
        for (var i = 0; i < exact.Count && i < MaxSuggestions; i++)
            suggestions.Add(items[exact[i]].Name + " (" + items[exact[i]].Prefab + ")");
        return -1;
    }

    private static List<int> Find(IReadOnlyList<ItemEntry> items, Func<ItemEntry, bool> fits)
    {
        var found = new List<int>();
        for (var i = 0; i < items.Count; i++)
            if (fits(items[i]))
                found.Add(i);
        return found;
    }

    private static bool Same(string value, string query) => string.Equals(value, query, StringComparison.OrdinalIgnoreCase);

    private static bool Contains(string value, string query) => value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
}
