/*
 * Turns a snapshot of world points, plus pins, into the dictionary tree sent to one viewer.
 * WorldState carries read-only lists of MapPoint. Build copies in only the layers that the role
 * and ViewSettings allow, so a missing key means the viewer may not see that layer. Admins get
 * every layer and the settings object itself.
 */
using System.Collections.Generic;

namespace RuneChart.Core
{
    // The state the server sends to a viewer.
    internal sealed class MapPoint
    {
        public MapPoint(string label, float x, float z, bool flag)
        {
            Label = label;
            X = x;
            Z = z;
            Flag = flag;
        }

        public string Label { get; }
        public float X { get; }
        public float Z { get; }
        /// <summary>
        /// Flag reaches the viewer only for bosses, as defeated; for players and traders it is
        /// dropped.
        /// </summary>
        public bool Flag { get; }
    }

    internal sealed class WorldState
    {
        public WorldState(IReadOnlyList<MapPoint> players, IReadOnlyList<MapPoint> traders, IReadOnlyList<MapPoint> bosses)
        {
            Players = players;
            Traders = traders;
            Bosses = bosses;
        }

        public IReadOnlyList<MapPoint> Players { get; }
        public IReadOnlyList<MapPoint> Traders { get; }
        public IReadOnlyList<MapPoint> Bosses { get; }

        /// <summary>
        /// A state with no points; Build on it yields empty lists for each visible layer.
        /// </summary>
        public static readonly WorldState Empty = new WorldState(new MapPoint[0], new MapPoint[0], new MapPoint[0]);
    }

    internal static class StateJson
    {
        /// <summary>
        /// ownerSecret goes to PinStore.IsOwner for each pin to set mine. A null gamePins gives an
        /// empty gamePins list.
        /// </summary>
        public static Dictionary<string, object> Build(Role role, ViewSettings settings, WorldState world, PinStore pins, string ownerSecret, IReadOnlyList<GamePinEntry> gamePins = null)
        {
            bool admin = role == Role.Admin;
            var document = new Dictionary<string, object> { ["role"] = admin ? "admin" : "player" };
            if (admin || settings.Players)
                document["players"] = Points(world.Players, null);
            if (admin || settings.Traders)
                document["traders"] = Points(world.Traders, null);
            if (admin || settings.Bosses)
                document["bosses"] = Points(world.Bosses, "defeated");
            // The pins switch governs both web pins and in-game pins; when it is off for a player,
            // neither key appears.
            if (admin || settings.Pins)
            {
                var pinList = new List<object>();
                foreach (var pin in pins.VisibleTo(role))
                    pinList.Add(new Dictionary<string, object>
                    {
                        ["id"] = pin.Id, ["x"] = pin.X, ["z"] = pin.Z, ["label"] = pin.Label,
                        ["icon"] = pin.Icon, ["adminOnly"] = pin.AdminOnly, ["mine"] = pins.IsOwner(pin, ownerSecret)
                    });
                document["pins"] = pinList;
                var gamePinList = new List<object>();
                foreach (var entry in gamePins ?? new GamePinEntry[0])
                    gamePinList.Add(new Dictionary<string, object>
                    {
                        ["label"] = entry.Label, ["x"] = entry.Pin.X, ["z"] = entry.Pin.Z, ["owner"] = entry.Owner
                    });
                document["gamePins"] = gamePinList;
            }
            // Unlike the layers above, these three keys are present for every role.
            document["heatmap"] = RouteAccess.HeatmapAllowed(role, settings);
            document["leaderboard"] = RouteAccess.LeaderboardAllowed(role, settings);
            document["locationLayers"] = new List<object>(LocationsJson.AllowedLayers(role, settings));
            if (admin)
                document["settings"] = settings.ToJson();
            return document;
        }

        /// <summary>
        /// A null flagName leaves the flag out of each entry.
        /// </summary>
        private static List<object> Points(IReadOnlyList<MapPoint> points, string flagName)
        {
            var list = new List<object>(points.Count);
            foreach (var point in points)
            {
                var entry = new Dictionary<string, object> { ["label"] = point.Label, ["x"] = point.X, ["z"] = point.Z };
                if (flagName != null)
                    entry[flagName] = point.Flag;
                list.Add(entry);
            }
            return list;
        }
    }
}
