using System.Collections.Generic;

namespace RuneChart.Core
{
    /// <summary>
    /// A named map position. What Flag means depends on the list the point sits in.
    /// </summary>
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

        // Bosses: whether the defeat key was set.
        public bool Flag { get; }
    }

    internal sealed class WorldState
    {
        /// <summary>
        /// A shared instance whose lists are empty arrays.
        /// </summary>
        public static readonly WorldState Empty = new WorldState(
            new MapPoint[0], new MapPoint[0], new MapPoint[0]);

        public WorldState(
            IReadOnlyList<MapPoint> players,
            IReadOnlyList<MapPoint> traders,
            IReadOnlyList<MapPoint> bosses)
        {
            Players = players;
            Traders = traders;
            Bosses = bosses;
        }

        public IReadOnlyList<MapPoint> Players { get; }
        public IReadOnlyList<MapPoint> Traders { get; }
        public IReadOnlyList<MapPoint> Bosses { get; }
    }
}
