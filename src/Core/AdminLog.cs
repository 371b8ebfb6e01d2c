/*
 * Keeps at most 200 admin log lines, oldest first in memory, and returns them newest first from
 * Recent. Save writes them newest first, and Load reads them in reverse so Add rebuilds the
 * in-memory order.
 */
using System;
using System.Collections.Generic;

namespace RuneChart.Core;

/// <summary>
/// The most recent admin log lines with their times, handed out newest first.
/// </summary>
internal sealed class AdminLog
{
    public const int MaxEntries = 200;
    private readonly List<(long Unix, string Text)> _entries = new();

    public void Add(long unixTime, string text)
    {
        // Text longer than 500 characters is cut to 500.
        _entries.Add((unixTime, text.Length > 500 ? text.Substring(0, 500) : text));
        // Drops the oldest entries once the count passes 200.
        if (_entries.Count > MaxEntries)
            _entries.RemoveRange(0, _entries.Count - MaxEntries);
    }

    public List<object?> Recent()
    {
        var result = new List<object?>(_entries.Count);
        for (var i = _entries.Count - 1; i >= 0; i--) // newest first
            result.Add(new Dictionary<string, object?> { ["time"] = _entries[i].Unix, ["text"] = _entries[i].Text });
        return result;
    }

    public string Save() => Json.Write(new Dictionary<string, object?>
    {
        ["version"] = 1,
        ["entries"] = Recent(),
    });

    public void Load(string json)
    {
        _entries.Clear();
        if (Json.Parse(json) is not Dictionary<string, object?> root || !root.TryGetValue("entries", out var list) ||
            list is not List<object?> items)
            return;
        // Reads at most the first 200 items of the file, which are the newest, from the end
        // backwards, so the newest entry is added last and the order matches the one before
        // saving.
        for (var i = Math.Min(items.Count, MaxEntries) - 1; i >= 0; i--) // the file is newest first
        {
            // Items without a numeric time or a text string are skipped, and the time is truncated
            // to whole seconds.
            if (items[i] is Dictionary<string, object?> entry && entry.TryGetValue("time", out var time) &&
                time is double seconds && entry.TryGetValue("text", out var text) && text is string textValue)
                Add((long)seconds, textValue);
        }
    }
}
