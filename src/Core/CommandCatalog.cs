/*
 * Matches an admin console line against a fixed table of commands and either builds a
 * ParsedCommand with the command name lowercased or returns a user-facing error. TryParse splits
 * the line with CommandLine.Tokens. A command with plain arguments must have exactly its number of
 * arguments. A command that takes text first takes its fixed arguments and then the raw remainder
 * of the line. Help prints the same table, so a new command needs only a new row.
 */
using System;
using System.Collections.Generic;

namespace RuneChart.Core;

internal sealed class ParsedCommand
{
    public ParsedCommand(string name, List<string> args) { Name = name; Args = args; }
    public string Name { get; }
    public List<string> Args { get; }
}

internal static class AdminCommands
{
    /// <summary>
    /// Applies only to the free text of say and msg, not to names or keys.
    /// </summary>
    public const int MaxTextLength = 200;

    // Name, fixed argument count, whether the final argument is the rest of the line, usage, help.
    private static readonly (string Name, int Args, bool Text, string Usage, string Help)[] Commands =
    {
        ("help", 0, false, "help", "Show this list."),
        ("players", 0, false, "players", "Online players with their platform IDs."),
        ("kick", 1, false, "kick <player>", "Disconnect a player."),
        ("ban", 1, false, "ban <player|id>", "Ban a player by name or platform ID and disconnect them."),
        ("unban", 1, false, "unban <name|id>", "Remove an entry from the ban list."),
        ("bans", 0, false, "bans", "Show the ban list."),
        ("say", 0, true, "say <text>", "Show a message in the middle of everyone's screen."),
        ("msg", 1, true, "msg <player> <text>", "Show a message to one player."),
        ("save", 0, false, "save", "Save the world now."),
        ("morning", 0, false, "morning", "Skip to the next morning."),
        ("keys", 0, false, "keys", "Show the world's global keys (defeated bosses, world modifiers)."),
        ("addkey", 1, false, "addkey <key>", "Add a global key."),
        ("removekey", 1, false, "removekey <key>", "Remove a global key."),
    };

    public static bool TryParse(string line, out ParsedCommand? command, out string error)
    {
        command = null;
        error = string.Empty;
        var tokens = CommandLine.Tokens(line ?? string.Empty);
        if (tokens.Count == 0)
        {
            error = "Type a command, or help for the list.";
            return false;
        }

        var name = tokens[0].Item1.ToLowerInvariant();
        var index = Array.FindIndex(Commands, entry => entry.Name == name);
        if (index < 0)
        {
            error = $"Unknown command '{tokens[0].Item1}'. Type help for the list.";
            return false;
        }

        var spec = Commands[index];
        var arguments = new List<string>();
        // Takes at most the fixed argument count, even when more tokens follow.
        for (var i = 1; i <= spec.Args && i < tokens.Count; i++)
            arguments.Add(tokens[i].Item1);

        bool hasEnough;
        if (spec.Text)
        {
            // The message is everything after the fixed arguments, so quoting is optional.
            var rest = spec.Args < tokens.Count ? tokens[spec.Args].Item2 : line.Length;
            // The text is a raw substring, so any quotes the admin typed stay in the message.
            var text = line.Substring(rest).Trim();
            // The length limit is checked only once the text is known to be present and the fixed
            // arguments are complete.
            hasEnough = arguments.Count == spec.Args && text.Length > 0;
            if (hasEnough && text.Length > MaxTextLength)
            {
                error = $"The message is too long (at most {MaxTextLength} characters).";
                return false;
            }

            arguments.Add(text);
        }
        else
        {
            // Extra tokens fail as well as missing ones, and an empty quoted argument such as ""
            // counts as missing.
            hasEnough = tokens.Count == spec.Args + 1 && arguments.TrueForAll(arg => arg.Length > 0);
        }

        if (!hasEnough)
        {
            error = $"Usage: {spec.Usage}";
            return false;
        }

        command = new ParsedCommand(name, arguments);
        return true;
    }

    public static string Help()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var (_, _, _, usage, help) in Commands)
            sb.Append(usage.PadRight(22)).Append(help).Append('\n');
        sb.Append("Put a name with spaces in \"double quotes\".");
        return sb.ToString();
    }
}
