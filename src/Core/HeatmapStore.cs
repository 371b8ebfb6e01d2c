/*
 * Accumulates heatmap data as nested dictionaries from player to hour to packed cell key to report
 * count; each Record call adds one to the count for the cell under the player's position. Prune
 * drops hours before a cutoff. Query sums an inclusive hour range for one player or for all
 * players. Save and Load write and read a JSON object in which hour keys are strings and cells are
 * [cx, cz, count] triples. Cell keys hold two signed 32-bit cell indices in one long, and Query,
 * Save and Load unpack them in the same way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RuneChart.Core;

/// <summary>
/// Time per world square per player, recorded while players are online. The world is cut into 64
/// metre squares; who spent time on which square in which hour is counted, so the map can show
/// where a player has been and when. Density is time on a square, not pin count.
/// </summary>
internal sealed class HeatmapStore
{
    public const int CellSize = 64;
    private const int MaxPlayers = 200;
    /// <summary>
    /// A report whose x or z lies farther than 11000 from the origin is dropped.
    /// </summary>
    private const float WorldLimit = 11000f;

    /// <summary>
    /// Player names compare ordinally here, so Bob and bob are stored separately.
    /// </summary>
    private readonly Dictionary<string, Dictionary<long, Dictionary<long, int>>> _players =
        new(StringComparer.Ordinal);

    /// <summary>Hour the time was recorded in, as UNIX hours.</summary>
    public static long HourOf(DateTimeOffset time) => time.ToUnixTimeSeconds() / 3600L;

    /// <summary>One report of where a player is; refused unless the position is inside the world.</summary>
    public void Record(string player, float x, float z, long hour)
    {
        if (string.IsNullOrEmpty(player) || float.IsNaN(x) || float.IsNaN(z)) return;
        if (Math.Abs(x) > WorldLimit || Math.Abs(z) > WorldLimit) return;

        if (!_players.TryGetValue(player, out var hours))
        {
            // Once 200 players are stored, new names are ignored, while players already stored
            // keep recording.
            if (_players.Count >= MaxPlayers) return;
            hours = new Dictionary<long, Dictionary<long, int>>();
            _players[player] = hours;
        }

        if (!hours.TryGetValue(hour, out var squares))
        {
            squares = new Dictionary<long, int>();
            hours[hour] = squares;
        }

        // Cell floors the coordinate, so x = 130 is cell 2 and x = -1 is cell -1, not 0.
        var key = Key(Cell(x), Cell(z));
        // A square not yet seen reads as 0.
        squares.TryGetValue(key, out var seconds);
        squares[key] = seconds + 1; // one more report on the square
    }

    /// <summary>Drops the history before the first hour that stays.</summary>
    public void Prune(long firstKeptHour)
    {
        // Expired keys are collected first, because a dictionary cannot be changed while it is
        // being enumerated. A player with no hours left is removed, which frees a slot under
        // MaxPlayers.
        var emptyPlayers = new List<string>();
        foreach (var entry in _players)
        {
            var expired = new List<long>();
            foreach (var hour in entry.Value.Keys)
                if (hour < firstKeptHour) expired.Add(hour);
            foreach (var hour in expired) entry.Value.Remove(hour);
            if (entry.Value.Count == 0) emptyPlayers.Add(entry.Key);
        }

        foreach (var player in emptyPlayers) _players.Remove(player);
    }

    /// <summary>
    /// Cells as [x, z, seconds] triples plus the players with recorded time, for hours in the
    /// inclusive range; player null sums every recorded player.
    /// </summary>
    public Dictionary<string, object?> Query(string? player, long fromHour, long toHour)
    {
        var sums = new Dictionary<long, int>();
        foreach (var entry in _players)
        {
            // The filter ignores case, so a query for bob sums both Bob and bob.
            if (player != null && !string.Equals(entry.Key, player, StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var hourEntry in entry.Value)
            {
                // Both ends of the range are included, so fromHour equal to toHour selects one
                // hour.
                if (hourEntry.Key < fromHour || hourEntry.Key > toHour) continue;
                foreach (var square in hourEntry.Value)
                {
                    sums.TryGetValue(square.Key, out var existing);
                    sums[square.Key] = existing + square.Value;
                }
            }
        }

        var max = 0;
        var cells = new List<object>(sums.Count);
        foreach (var sum in sums)
        {
            max = Math.Max(max, sum.Value);
            // The high 32 bits give cx and the low 32 bits give cz. For cell (2, -1), the low word
            // 0xFFFFFFFF casts back to -1.
            cells.Add(new List<object> { (int)(sum.Key >> 32), (int)(sum.Key & 0xFFFFFFFFL), sum.Value });
        }

        // The names list holds every stored player, regardless of the player filter or the hour
        // range.
        var names = new List<string>(_players.Keys);
        names.Sort(StringComparer.OrdinalIgnoreCase);
        // max is the largest summed cell, or 0 when nothing matched.
        return new Dictionary<string, object?>
        {
            ["cell"] = CellSize,
            ["max"] = max,
            ["cells"] = cells,
            ["players"] = names.ConvertAll<object?>(name => name),
        };
    }

    // Survives a restart, so a long walk does not lose everything recorded before it.
    public string Save()
    {
        var players = new Dictionary<string, object?>();
        foreach (var entry in _players)
        {
            var hoursText = new Dictionary<string, object?>();
            foreach (var hourEntry in entry.Value)
            {
                var list = new List<object>(hourEntry.Value.Count);
                foreach (var square in hourEntry.Value)
                    list.Add(new List<object> { (int)(square.Key >> 32), (int)(square.Key & 0xFFFFFFFFL), square.Value });
                // Hours become invariant-culture strings because JSON object keys are strings;
                // Load parses them back the same way.
                hoursText[hourEntry.Key.ToString(CultureInfo.InvariantCulture)] = list;
            }

            players[entry.Key] = hoursText;
        }

        return Json.Write(new Dictionary<string, object?>
        {
            ["version"] = 1,
            ["cell"] = CellSize,
            ["players"] = players,
        });
    }

    public void Load(string json)
    {
        // Clears first, and only the players object is read back; version and cell are written but
        // not checked.
        _players.Clear();
        if (Json.Parse(json) is not Dictionary<string, object?> root ||
            !root.TryGetValue("players", out var playersValue) ||
            playersValue is not Dictionary<string, object?> players)
            return;

        foreach (var entry in players)
        {
            // Skips empty names and values that are not objects, and stops adding players after
            // 200.
            if (entry.Value is not Dictionary<string, object?> hoursText || entry.Key.Length == 0 ||
                _players.Count >= MaxPlayers) continue;
            var hours = new Dictionary<long, Dictionary<long, int>>();
            foreach (var hourEntry in hoursText)
            {
                if (!long.TryParse(hourEntry.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hour) ||
                    hourEntry.Value is not List<object> squares) continue;
                var sums = new Dictionary<long, int>();
                foreach (var item in squares)
                {
                    // A triple needs three numbers and a positive count; NaN fails the !(seconds >
                    // 0) test.
                    if (item is not List<object> triple || triple.Count != 3 || triple[0] is not double cx ||
                        triple[1] is not double cz || triple[2] is not double seconds || !(seconds > 0)) continue;
                    // Coordinates are truncated to int and counts are capped at int.MaxValue. When
                    // a cell repeats within one hour, the later triple replaces the earlier one
                    // instead of adding to it.
                    sums[Key((int)cx, (int)cz)] = (int)Math.Min(seconds, int.MaxValue);
                }

                // Hours without a valid cell are not kept, and players without a kept hour are not
                // added.
                if (sums.Count > 0) hours[hour] = sums;
            }

            if (hours.Count > 0) _players[entry.Key] = hours;
        }
    }

    private static int Cell(float coordinate) => (int)Math.Floor(coordinate / CellSize);

    /// <summary>
    /// cz is cast to uint so a negative value does not sign-extend into cx's bits. For (-1, 3), the
    /// high word is 0xFFFFFFFF and the low word is 3.
    /// </summary>
    private static long Key(int cx, int cz) => ((long)cx << 32) | unchecked((uint)cz);
}
