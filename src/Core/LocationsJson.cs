/*
 * The fixed location layers of the map (dungeons, villages, runestones, resources) as sent to a
 * viewer. A layer is allowed for the admin always, for a player when its ViewSettings switch is on,
 * and never for Role.None; Build lists the allowed layers and the points that lie on them.
 */
using System.Collections.Generic;

namespace RuneChart.Core
{
    // A catalogued location that never moves, at its world x and z.
    internal sealed class LocationPoint
    {
        public LocationPoint(LocationKind kind, string label, float x, float z)
        {
            Kind = kind;
            Label = label;
            X = x;
            Z = z;
        }

        public LocationKind Kind { get; }
        public string Label { get; }
        public float X { get; }
        public float Z { get; }
    }

    internal static class LocationsJson
    {
        public static List<string> AllowedLayers(Role role, ViewSettings settings)
        {
            var layers = new List<string>();
            if (role == Role.None)
                return layers;
            bool admin = role == Role.Admin;
            if (admin || settings.Dungeons) layers.Add("dungeons");
            if (admin || settings.Villages) layers.Add("villages");
            if (admin || settings.Runestones) layers.Add("runestones");
            if (admin || settings.Resources) layers.Add("resources");
            return layers;
        }

        public static Dictionary<string, object> Build(Role role, ViewSettings settings, IReadOnlyList<LocationPoint> locations)
        {
            List<string> layers = AllowedLayers(role, settings);
            var points = new List<object>();
            foreach (LocationPoint point in locations)
            {
                string layer = LayerOf(point.Kind);
                if (layer != null && layers.Contains(layer))
                    points.Add(new Dictionary<string, object> { ["layer"] = layer, ["label"] = point.Label, ["x"] = point.X, ["z"] = point.Z });
            }
            return new Dictionary<string, object> { ["layers"] = new List<object>(layers), ["points"] = points };
        }

        // Traders and bosses are live layers of the state, not fixed ones.
        private static string LayerOf(LocationKind kind)
        {
            switch (kind)
            {
                case LocationKind.Dungeon: return "dungeons";
                case LocationKind.Village: return "villages";
                case LocationKind.Runestone: return "runestones";
                case LocationKind.Resource: return "resources";
                default: return null;
            }
        }
    }
}
