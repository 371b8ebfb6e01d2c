/*
 * Tokenizes a command line on whitespace, with double quotes grouping words, and records for each
 * token the offset just past it so a caller can take the raw rest of the line.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RuneChart.Core;

internal static class CommandLine
{
    /// <summary>
    /// Splits a command line, accepting double quotes for multi-word values.
    /// </summary>
    public static List<string> Split(string line) => Tokens(line).ConvertAll(token => token.Item1);

    // Each token carries the offset just past it, which lets a command take the rest of the line.
    internal static List<(string, int)> Tokens(string line)
    {
        var result = new List<(string, int)>();
        var i = 0;
        // A null line yields no tokens.
        line ??= string.Empty;
        while (i < line.Length)
        {
            while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
            if (i >= line.Length) break;
            var token = new StringBuilder();
            // A quoted token runs to the next quote or to the end of the line when the quote is
            // never closed; "" yields an empty token.
            if (line[i] == '"')
            {
                i++;
                while (i < line.Length && line[i] != '"') token.Append(line[i++]);
                // Steps past the closing quote without going beyond the end. For "a b"c the token
                // a b ends at offset 5, and c then begins a new token.
                i = Math.Min(line.Length, i + 1);
            }
            else
            {
                while (i < line.Length && !char.IsWhiteSpace(line[i])) token.Append(line[i++]);
            }

            result.Add((token.ToString(), i));
        }

        return result;
    }
}
