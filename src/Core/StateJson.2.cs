using System.Collections.Generic;

namespace RuneChart.Core
{
    internal static class StateJson
    {
        public static Dictionary<string, object> Build(
            Role role,
            ViewSettings settings,
            WorldState world,
            PinStore pins,
            string ownerSecret,
            IReadOnlyList<GamePinEntry> gamePins = null)
        {
            // regular players get only what the admin allows to share
            bool admin = role == Role.Admin;
            // Hidden categories are left out entirely rather than sent as empty lists.
            var result = new Dictionary<string, object> { ["role"] = admin ? "admin" : "player" };
            if (admin || settings.Players)
                result["players"] = Points(world.Players, null);
            if (admin || settings.Traders)
                result["traders"] = Points(world.Traders, null);
            if (admin || settings.Bosses)
                result["bosses"] = Points(world.Bosses, "defeated");
            if (admin || settings.Pins)
            {
                var pinList = new List<object>();
                foreach (Pin pin in pins.VisibleTo(role))
                {
                    pinList.Add(new Dictionary<string, object>
                    {
                        ["id"] = pin.Id,
                        ["x"] = pin.X,
                        ["z"] = pin.Z,
                        ["label"] = pin.Label,
                        ["icon"] = pin.Icon,
                        ["adminOnly"] = pin.AdminOnly,
                        ["mine"] = pins.IsOwner(pin, ownerSecret),
                    });
                }
                result["pins"] = pinList;

                // Game pins are sent only when browser pins are shared too.
                var gamePinList = new List<object>();
                // A null list is treated as empty.
                foreach (GamePinEntry gamePin in gamePins ?? new GamePinEntry[0])
                {
                    gamePinList.Add(new Dictionary<string, object>
                    {
                        ["label"] = gamePin.Label,
                        ["x"] = gamePin.Pin.X,
                        ["z"] = gamePin.Pin.Z,
                        ["owner"] = gamePin.Owner,
                    });
                }
                // In-game map pins, read-only; shown the same way for admins and players.
                result["gamePins"] = gamePinList;
            }
            // The sharing switches go only to admins.
            if (admin)
                result["settings"] = settings.ToJson();
            return result;
        }

        private static List<object> Points(IReadOnlyList<MapPoint> points, string flagName)
        {
            var list = new List<object>(points.Count);
            foreach (MapPoint point in points)
            {
                var entry = new Dictionary<string, object>
                {
                    ["label"] = point.Label,
                    ["x"] = point.X,
                    ["z"] = point.Z,
                };
                if (flagName != null)
                    entry[flagName] = point.Flag;
                list.Add(entry);
            }
            return list;
        }
    }
}
