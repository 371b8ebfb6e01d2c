/*
 * Reads a player's world-map pins whose labels begin with "#" and turns them into cleaned, bounded
 * pins. Encodes and decodes pins as a JSON array of objects with l, x and z fields. Keeps one pin
 * set per player in a store capped at 64 players. Select and Decode both pass labels through
 * CleanLabel and coordinates through Clamp, so pins from the game and pins from a saved file obey
 * the same limits. The store lists pins for the map with near-duplicates merged and saves to a
 * JSON object keyed by player name, which Load feeds back through Decode.
 */
using System;
using System.Collections.Generic;

namespace RuneChart.Core;

/// <summary>A pin from a player's world map: its label and position.</summary>
internal sealed class GamePin
{
    public GamePin(string label, float x, float z)
    {
        Label = label;
        X = x;
        Z = z;
    }

    public string Label { get; }
    public float X { get; }
    public float Z { get; }
}

/// <summary>A pin together with the name of the player that placed it.</summary>
internal sealed class GamePinEntry
{
    public GamePinEntry(string owner, GamePin pin)
    {
        Owner = owner;
        Pin = pin;
    }

    public string Owner { get; }
    public GamePin Pin { get; }
    public string Label => Pin.Label;
}

internal static class GamePinCodec
{
    /// <summary>A player needs far fewer; this only keeps a corrupt file from filling memory.</summary>
    public const int MaxPins = 200;
    /// <summary>
    /// Applied after trimming and removing control characters; longer labels are cut, not refused.
    /// </summary>
    public const int MaxLabelLength = 60;
    private const float MaxCoordinate = 20000f;

    /// <summary>
    /// Keeps the pins of a parsed pins list whose labels start with "#", without that mark.
    /// </summary>
    public static List<GamePin> Select(IEnumerable<(string? Name, float X, float Z)> mapPins)
    {
        var result = new List<GamePin>();
        foreach (var (name, x, z) in mapPins)
        {
            // The cap counts pins kept, not pins scanned, so pins without the mark do not use it
            // up.
            if (result.Count >= MaxPins) break;
            if (name is null || !name.StartsWith("#", StringComparison.Ordinal)) continue;
            // The mark is removed before cleaning, so "# Camp " becomes Camp; a bare "#" gives an
            // empty label.
            result.Add(new GamePin(CleanLabel(name.Substring(1)), Clamp(x), Clamp(z)));
        }

        return result;
    }

    public static string Encode(IReadOnlyList<GamePin> pins)
    {
        var list = new List<object>(pins.Count);
        foreach (var pin in pins)
            list.Add(new Dictionary<string, object?> { ["l"] = pin.Label, ["x"] = pin.X, ["z"] = pin.Z });
        return Json.Write(list);
    }

    public static List<GamePin> Decode(string? json)
    {
        var result = new List<GamePin>();
        object root;
        // When Json.Parse throws a FormatException, the result is an empty list instead of an
        // error.
        try { root = Json.Parse(json); }
        catch (FormatException) { return result; }
        if (root is not List<object> list) return result;
        foreach (var entry in list)
        {
            if (result.Count >= MaxPins) break;
            if (entry is not Dictionary<string, object?> pin) continue;
            // Numbers are expected to arrive as double. An entry that is missing a field or has
            // the wrong type is skipped without an error.
            if (pin.TryGetValue("l", out var l) && l is string label &&
                pin.TryGetValue("x", out var rx) && rx is double x &&
                pin.TryGetValue("z", out var rz) && rz is double z)
                result.Add(new GamePin(CleanLabel(label), Clamp((float)x), Clamp((float)z)));
        }

        return result;
    }

    /// <summary>
    /// The comparison follows order, so the same pins in a different order count as different;
    /// coordinates may differ by up to 0.1 on each axis.
    /// </summary>
    public static bool SameAs(IReadOnlyList<GamePin> left, IReadOnlyList<GamePin> right)
    {
        if (left.Count != right.Count) return false;
        for (var i = 0; i < left.Count; i++)
            if (left[i].Label != right[i].Label ||
                Math.Abs(left[i].X - right[i].X) > 0.1f ||
                Math.Abs(left[i].Z - right[i].Z) > 0.1f)
                return false;
        return true;
    }

    private static string CleanLabel(string label)
    {
        var sb = new System.Text.StringBuilder();
        // Trims first, then drops control characters such as newlines and tabs; inner spaces stay.
        foreach (var c in label.Trim())
            if (!char.IsControl(c)) sb.Append(c);
        var text = sb.ToString();
        return text.Length <= MaxLabelLength ? text : text.Substring(0, MaxLabelLength);
    }

    // Pin positions are world coordinates of at most a few thousand metres; this only keeps a corrupt
    // value from pushing the serializer past its format.
    private static float Clamp(float value) => float.IsNaN(value)
        ? 0f
        : Math.Max(-MaxCoordinate, Math.Min(MaxCoordinate, value));
}

/// <summary>Pins per player: a player's new set replaces theirs, another player's is untouched.</summary>
internal sealed class GamePinStore
{
    /// <summary>
    /// When a player that is not yet stored arrives and 64 are already stored, the player who first
    /// pinned earliest is evicted.
    /// </summary>
    private const int MaxPlayers = 64;
    private readonly Dictionary<string, List<GamePin>> _byPlayer = new(StringComparer.Ordinal);
    private readonly List<string> _order = new(); // players in the order they first pinned

    public void Set(string player, List<GamePin> pins)
    {
        if (!_byPlayer.ContainsKey(player))
        {
            // Updating a player who is already stored keeps their place in the order, so only new
            // players can cause an eviction.
            if (_order.Count >= MaxPlayers)
            {
                _byPlayer.Remove(_order[0]);
                _order.RemoveAt(0);
            }

            _order.Add(player);
        }

        // Stores the caller's list object itself, not a copy.
        _byPlayer[player] = pins;
    }

    /// <summary>Every player's pins; the same spot pinned by several players shows once.</summary>
    public List<GamePinEntry> All()
    {
        // Players earlier in _order win. A pin is dropped when an already listed pin has the same
        // label and lies less than 2 away on both axes. For example, Camp at (100, 50) from the
        // first player hides Camp at (101.5, 50) from a later one. Each check scans the whole
        // result, so the cost grows with the square of the pin count.
        var result = new List<GamePinEntry>();
        foreach (var player in _order)
            foreach (var pin in _byPlayer[player])
            {
                var duplicate = false;
                foreach (var entry in result)
                    if (entry.Label == pin.Label && Math.Abs(entry.Pin.X - pin.X) < 2f && Math.Abs(entry.Pin.Z - pin.Z) < 2f)
                    {
                        duplicate = true;
                        break;
                    }

                if (!duplicate) result.Add(new GamePinEntry(player, pin));
            }

        return result;
    }

    public string Save()
    {
        var all = new Dictionary<string, object?>();
        foreach (var player in _order)
            // Round-trip through the parser, so each player's pins are stored as JSON values
            // rather than as strings.
            all[player] = Json.Parse(GamePinCodec.Encode(_byPlayer[player]));
        return Json.Write(all);
    }

    public void Load(string json)
    {
        // Clears first, so a file whose root is not a JSON object leaves the store empty.
        _byPlayer.Clear();
        _order.Clear();
        if (Json.Parse(json) is not Dictionary<string, object?> all) return;
        foreach (var entry in all)
            Set(entry.Key, GamePinCodec.Decode(Json.Write(entry.Value)));
    }
}
