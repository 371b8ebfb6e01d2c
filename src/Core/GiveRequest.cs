using System;
using System.Collections.Generic;
using System.Globalization;

namespace RuneChart.Core;

/// <summary>Parsed arguments of the map's give command.</summary>
internal sealed class GiveRequest
{
    public GiveRequest(string playerTarget, string itemQuery, int count, int quality)
    {
        PlayerTarget = playerTarget;
        ItemQuery = itemQuery;
        Count = count;
        Quality = quality;
    }

    public string PlayerTarget { get; }
    public string ItemQuery { get; }
    public int Count { get; }
    public int Quality { get; }
}

internal static class GiveLogic
{
    public const int MaxItemsPerCommand = 1000;
    public const int MaxStacksPerCommand = 50;

    /// <summary>
    /// Parses "player whole item string count quality". The item may be several words, so
    /// trailing numbers are quantity and quality, and the longest beginning of the remaining
    /// words that names a player exactly is the target.
    /// </summary>
    public static bool TryParse(
        IReadOnlyList<string?> tokens,
        Func<string, bool> isExactPlayer,
        out GiveRequest? request,
        out string error)
    {
        request = null;
        error = string.Empty;

        var words = new List<string>();
        foreach (var token in tokens)
        {
            var value = (token ?? string.Empty).Trim();
            if (value.Length > 0) words.Add(value);
        }

        var trailing = new List<int>(2);
        while (trailing.Count < 2 && words.Count > 1 && TryParseInteger(words[words.Count - 1], out var number))
        {
            trailing.Insert(0, number);
            words.RemoveAt(words.Count - 1);
        }

        if (words.Count < 2)
        {
            error = "Usage: give <player> <item> [count] [quality]";
            return false;
        }

        // Longest exact player-name beginning; when no name fits, the first word is the target.
        var targetCount = 1;
        for (var take = words.Count - 1; take >= 1; take--)
        {
            if (isExactPlayer(string.Join(" ", words.GetRange(0, take))))
            {
                targetCount = take;
                break;
            }
        }

        var count = trailing.Count > 0 ? trailing[0] : 1;
        var quality = trailing.Count > 1 ? trailing[1] : 1;
        if (count < 1)
        {
            error = "Count must be at least 1.";
            return false;
        }

        if (quality < 1)
        {
            error = "Quality must be at least 1.";
            return false;
        }

        request = new GiveRequest(
            string.Join(" ", words.GetRange(0, targetCount)),
            string.Join(" ", words.GetRange(targetCount, words.Count - targetCount)),
            count,
            quality);
        return true;
    }

    /// <summary>
    /// Finds the player a case-insensitive query names: an exact name, or an exact platform
    /// host id, which wins at once. Returns the list index, -1 when nobody matches and -2
    /// when the query is ambiguous.
    /// </summary>
    public static int FindExactTarget(IReadOnlyList<string> playerNames, IReadOnlyList<string> hostIds, string target)
    {
        var query = (target ?? string.Empty).Trim();
        var matches = -1;
        for (var i = 0; i < playerNames.Count; i++)
        {
            var byName = string.Equals(playerNames[i], query, StringComparison.OrdinalIgnoreCase);
            var byHostId = i < hostIds.Count && string.Equals(hostIds[i], query, StringComparison.OrdinalIgnoreCase);
            if (!byName && !byHostId) continue;
            if (byHostId) return i;
            if (matches >= 0) return -2;
            matches = i;
        }

        return matches;
    }

    /// <summary>
    /// Splits count into stacks: as few drops as possible, each at most maxStack.
    /// Refuses anything that would drop more than MaxStacksPerCommand piles or hand out
    /// more than MaxItemsPerCommand items at once.
    /// </summary>
    public static bool TrySplitStacks(int count, int maxStack, out int[] stacks, out string error)
    {
        stacks = Array.Empty<int>();
        error = string.Empty;
        if (count < 1)
        {
            error = "Count must be at least 1.";
            return false;
        }

        if (count > MaxItemsPerCommand)
        {
            error = $"At most {MaxItemsPerCommand} items can be given at once.";
            return false;
        }

        var limit = Math.Max(1, maxStack);
        var drops = (count + limit - 1) / limit;
        if (drops > MaxStacksPerCommand)
        {
            error = $"That would drop {drops} piles; the limit is {MaxStacksPerCommand}. " +
                    $"Give at most {MaxStacksPerCommand * limit} of this item at once.";
            return false;
        }

        stacks = new int[drops];
        var remaining = count;
        for (var i = 0; i < drops; i++)
        {
            stacks[i] = Math.Min(limit, remaining);
            remaining -= stacks[i];
        }

        return true;
    }

    private static bool TryParseInteger(string value, out int number) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
}
