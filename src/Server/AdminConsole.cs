/*
 * Runs admin console commands typed on the web map against the live server, and keeps a log of the
 * ones that change something. Run parses a line with AdminCommands, executes it on the game thread
 * through the service's MainThread, and records state-changing commands in an AdminLog. The log is
 * loaded from a file at construction, and Record and Save take the service's Sync lock. Player
 * lookups keep only ready peers with a name, and ambiguous names are refused rather than guessed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RuneChart.Core;
using UnityEngine;

namespace RuneChart.Server
{
    internal sealed class AdminConsole
    {
        public const string MessageRpc = "RuneChart_Message";

        /// <summary>
        /// Commands that change the world or its players; only these reach the log, so read-only
        /// ones such as players, bans and keys leave no entry.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>(StringComparer.Ordinal)
        {
            "kick", "ban", "unban", "say", "msg", "save", "morning", "addkey", "removekey",
        };

        private readonly RuneChartService _app;
        private readonly string _path;
        private readonly AdminLog _log = new AdminLog();

        public AdminConsole(RuneChartService app, string path)
        {
            _app = app;
            _path = path;
            // A missing or unreadable log file leaves the log empty instead of failing the
            // console.
            try
            {
                if (System.IO.File.Exists(path))
                {
                    _log.Load(System.IO.File.ReadAllText(path));
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Admin log could not be loaded (" + exception.Message + "); starting empty.");
            }
        }

        public string Path => _path;

        public List<object> Recent()
        {
            return _log.Recent();
        }

        public string Save()
        {
            lock (_app.Sync)
            {
                return _log.Save();
            }
        }

        public void Record(string text)
        {
            lock (_app.Sync)
            {
                _log.Add(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), text);
            }
        }

        public (bool, string) Run(string line)
        {
            ParsedCommand command;
            string error;
            if (!AdminCommands.TryParse(line, out command, out error))
            {
                return (false, error);
            }

            // Execute reads and changes game objects, so it runs through _app.Main and this call
            // returns its result. Logging happens afterwards, for failed and successful runs
            // alike.
            var result = _app.Main.Run(() => Execute(command));
            if (Logged.Contains(command.Name))
            {
                // Only the first line of the reply is kept, so a multi-line answer does not fill
                // the log.
                Record(line.Trim() + "  →  " + FirstLine(result.Item2));
                Plugin.Log.LogInfo("Web console: " + line.Trim() + " (" + FirstLine(result.Item2) + ")");
            }

            return result;
        }

        private static (bool, string) Execute(ParsedCommand command)
        {
            var net = ZNet.instance;
            if (net == null)
            {
                return (false, "The world is not running.");
            }

            // Arguments are indexed without a count check, so the parsed command must already
            // carry each argument its case reads.
            var args = command.Args;
            switch (command.Name)
            {
                case "help":
                    return (true, AdminCommands.Help());

                case "players":
                    return (true, Players(net));

                case "kick":
                {
                    string error;
                    var peer = FindPlayer(net, args[0], out error);
                    if (peer == null)
                    {
                        return (false, error);
                    }

                    // Kicks by the matched peer's own name, not by the text that was typed.
                    net.Kick(peer.m_playerName);
                    return (true, "Kicked " + peer.m_playerName + ".");
                }

                case "ban":
                    // Ban and unban pass the argument as typed, so no online lookup is made.
                    net.Ban(args[0]);
                    return (true, "Banned " + args[0] + ". Type bans to check the list.");

                case "unban":
                    net.Unban(args[0]);
                    return (true, "Removed " + args[0] + " from the ban list.");

                case "bans":
                {
                    var list = GameAccess.BannedList(net);
                    return (true, list.Count == 0 ? "Nobody is banned." : "Banned: " + string.Join(", ", list));
                }

                case "say":
                    // Target 0 addresses every peer with MessageRpc.
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, MessageRpc, args[0]);
                    return (true, "Message shown to everyone online.");

                case "msg":
                {
                    string error;
                    var peer = FindPlayer(net, args[0], out error);
                    if (peer == null)
                    {
                        return (false, error);
                    }

                    // Routed to this one peer's uid only.
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, MessageRpc, args[1]);
                    return (true, "Message shown to " + peer.m_playerName + ".");
                }

                case "save":
                    net.Save(false, true, true);
                    return (true, "Saving the world.");

                case "morning":
                    if (EnvMan.instance == null)
                    {
                        return (false, "Time cannot be changed right now.");
                    }

                    EnvMan.instance.SkipToMorning();
                    return (true, "Skipping to the morning.");

                case "keys":
                {
                    var keys = ZoneSystem.instance != null ? ZoneSystem.instance.GetGlobalKeys() : new List<string>();
                    // Sorted without regard to case, so Alpha and beta are listed in that order.
                    keys.Sort(StringComparer.OrdinalIgnoreCase);
                    return (true, keys.Count == 0 ? "No global keys are set." : string.Join(", ", keys));
                }

                case "addkey":
                case "removekey":
                    if (ZoneSystem.instance == null)
                    {
                        return (false, "The world is not running.");
                    }
                    // The key is checked before either action, so addkey and removekey refuse the
                    // same inputs.
                    if (!ValidKey(args[0]))
                    {
                        return (false, "A key uses letters, digits, _ and spaces only, at most 64 characters.");
                    }
                    if (command.Name == "addkey")
                    {
                        ZoneSystem.instance.SetGlobalKey(args[0]);
                        return (true, "Added the global key " + args[0] + ".");
                    }
                    ZoneSystem.instance.RemoveGlobalKey(args[0]);
                    return (true, "Removed the global key " + args[0] + ".");

                default:
                    return (false, "Unknown command.");
            }
        }

        private static string Players(ZNet net)
        {
            var text = new StringBuilder();
            foreach (var peer in net.GetPeers())
            {
                // Peers still joining or without a name yet are left out; a peer with no socket
                // shows ? as its host.
                if (peer.IsReady() && !string.IsNullOrEmpty(peer.m_playerName))
                {
                    string host = peer.m_socket != null ? peer.m_socket.GetHostName() : "?";
                    text.Append(peer.m_playerName).Append("  (").Append(host).Append(")\n");
                }
            }
            // The final newline is trimmed so the reply ends on the last player.
            return text.Length == 0 ? "Nobody is online." : text.ToString().TrimEnd('\n');
        }

        private static ZNetPeer FindPlayer(ZNet net, string name, out string message)
        {
            var peers = new List<ZNetPeer>();
            var names = new List<string>();
            var hosts = new List<string>();
            foreach (var peer in net.GetPeers())
            {
                if (peer.IsReady() && !string.IsNullOrEmpty(peer.m_playerName))
                {
                    peers.Add(peer);
                    names.Add(peer.m_playerName);
                    hosts.Add(peer.m_socket != null ? peer.m_socket.GetHostName() : string.Empty);
                }
            }

            // The three lists stay index-aligned, so the returned index picks the peer. A result
            // of -2 means more than one match; any other negative value means no match.
            int at = GiveLogic.FindExactTarget(names, hosts, name);
            // The message is filled on every path, but callers read it only when null is returned.
            message = at == -2
                ? "More than one player matches '" + name + "'. Use their ID from players."
                : name + " is not online.";
            return at < 0 ? null : peers[at];
        }

        private static bool ValidKey(string key)
        {
            // Accepts 1 to 64 characters of letters, digits, underscore or space: defeated_boss
            // passes, while an empty key, a-b or a 65-character key fails.
            if (key.Length == 0 || key.Length > 64)
            {
                return false;
            }
            foreach (char c in key)
            {
                if (!char.IsLetterOrDigit(c) && c != '_' && c != ' ')
                {
                    return false;
                }
            }
            return true;
        }

        private static string FirstLine(string text)
        {
            // For A followed by a newline and B the result is A, and text without a newline comes
            // back whole.
            int at = text.IndexOf('\n');
            return at >= 0 ? text.Substring(0, at) : text;
        }
    }
}
