/*
 * Hands items to online players on request from the web map, and lists the items that can be
 * given. Both Items and Give do their game work through MainThread, and the item list is built
 * once and cached in _items. Give reads the request fields, Execute checks count, player, item,
 * quality and stack split in that order and then sends RpcName to the chosen peer, and a failure
 * becomes a 400 reply with its message.
 */
using System;
using System.Collections.Generic;
using RuneChart.Core;
using UnityEngine;

namespace RuneChart.Server
{
    internal sealed class GiveService
    {
        public const string RpcName = "RuneChart_Give";

        private readonly MainThread _main;
        private List<ItemEntry> _items;

        // Invoked on Unity's game thread with the admin console line to record.
        public Action<string> OnGave { get; set; }

        public GiveService(MainThread main)
        {
            _main = main;
        }

        /// <summary>
        /// Converts each entry to a plain dictionary keyed prefab, name, maxStack and maxQuality.
        /// </summary>
        public List<object> Items()
        {
            var items = _main.Run(GetItems);
            var result = new List<object>(items.Count);
            foreach (var item in items)
            {
                result.Add(new Dictionary<string, object>
                {
                    ["prefab"] = item.Prefab,
                    ["name"] = item.Name,
                    ["maxStack"] = item.MaxStack,
                    ["maxQuality"] = item.MaxQuality,
                });
            }
            return result;
        }

        public (int, Dictionary<string, object>) Give(Dictionary<string, object> request)
        {
            string player = Text(request, "player");
            string item = Text(request, "item");
            // A missing or null count or quality defaults to 1; any other value that is not a
            // usable whole number becomes 0, which Execute refuses.
            int count = Whole(request, "count", 1);
            int quality = Whole(request, "quality", 1);
            string failure = _main.Run(() => Execute(player, item, count, quality, out string message) ? null : message);
            // The lambda returns null on success and the message on failure, so a non-null result
            // selects the 400 reply.
            return failure != null ? (400, Reply(false, failure)) : (200, Reply(true, "Sent to " + player + "."));
        }

        private List<ItemEntry> GetItems()
        {
            return _items ?? (_items = ItemList.Build());
        }

        private bool Execute(string playerName, string query, int count, int quality, out string message)
        {
            if (count < 1)
            {
                message = "Count must be at least 1.";
                return false;
            }

            var peers = new List<ZNetPeer>();
            var names = new List<string>();
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer.IsReady() && !string.IsNullOrEmpty(peer.m_playerName))
                {
                    peers.Add(peer);
                    names.Add(peer.m_playerName);
                }
            }

            // Only names are matched here, since the host list is empty, unlike the console's
            // lookup. A result of -2 marks more than one player with that name.
            int targetFound = GiveLogic.FindExactTarget(names, new string[0], playerName);
            if (targetFound == -2)
            {
                message = "More than one online player is called " + playerName + ".";
                return false;
            }
            if (targetFound < 0)
            {
                message = playerName + " is not online.";
                return false;
            }

            var items = GetItems();
            // A negative result with suggestions means the query fits several items; with none,
            // nothing matched.
            int found = ItemMatch.Resolve(items, query, out List<string> suggestions);
            if (found < 0)
            {
                message = suggestions.Count > 0
                    ? "Pick one item: " + string.Join(", ", suggestions) + "."
                    : "No item called " + query + ".";
                return false;
            }

            var entry = items[found];
            // Quality must lie between 1 and the resolved item's MaxQuality: asking for quality 4
            // of an item whose MaxQuality is 3 fails with its name and that range.
            if (quality < 1 || quality > entry.MaxQuality)
            {
                message = $"{entry.Name} has quality 1 to {entry.MaxQuality}.";
                return false;
            }

            int[] stacks;
            string error;
            // A count that TrySplitStacks rejects for this MaxStack ends the give with its error,
            // before anything is sent.
            if (!GiveLogic.TrySplitStacks(count, entry.MaxStack, out stacks, out error))
            {
                message = error;
                return false;
            }

            var target = peers[targetFound];
            // Sent only to the target's uid, with the prefab name, total count, quality and the
            // current world level.
            ZRoutedRpc.instance.InvokeRoutedRPC(
                target.m_uid, RpcName, entry.Prefab, count, quality, Game.m_worldLevel);

            Plugin.Log.LogInfo($"Gave {count} x {entry.Prefab} (quality {quality}) to {target.m_playerName} from the web map.");
            OnGave?.Invoke($"give {count} x {entry.Name} (quality {quality}) to {target.m_playerName}");
            message = string.Empty;
            return true;
        }

        private static Dictionary<string, object> Reply(bool ok, string message)
        {
            return new Dictionary<string, object>
            {
                ["ok"] = ok,
                ["message"] = message,
            };
        }

        private static string Text(Dictionary<string, object> body, string key)
        {
            return body.TryGetValue(key, out object value) && value is string text ? text.Trim() : string.Empty;
        }

        // A whole number of at most thirty-two bits, or zero when the value is not one: a
        // fifteen-digit "count" must not wrap into a give of 26 of something.
        private static int Whole(Dictionary<string, object> body, string key, int fallback)
        {
            if (!body.TryGetValue(key, out object value) || value == null)
            {
                return fallback;
            }
            // Anything not stored as a double, such as the string "5", counts as 0 here; 2.5 also
            // gives 0 because it is not whole.
            double number = value as double? ?? 0;
            if (number < int.MinValue || number > int.MaxValue || Math.Floor(number) != number)
            {
                return 0;
            }
            return (int)number;
        }
    }
}
