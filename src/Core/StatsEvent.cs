/*
 * Encodes stats events as short pipe-separated strings and parses them back with strict shape
 * checks. Death, Kill and Boss produce death, kill|name and boss|name|x|z. They strip pipes from
 * names and write coordinates in invariant culture. TryParse accepts only those shapes, with names
 * of 1 to 60 characters and coordinates within WorldLimit. PlayersNear lists the labels of points
 * within a radius.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RuneChart.Core
{
    // Stats events carried as text payloads so the webmap can count deaths, kills and boss wins.
    internal sealed class StatsEvent
    {
        private const float WorldLimit = 11000f;

        private StatsEvent(string kind, string name, float x, float z)
        {
            Kind = kind;
            Name = name;
            X = x;
            Z = z;
        }

        public string Kind { get; }
        public string Name { get; }
        public float X { get; }
        public float Z { get; }

        public static string Death()
        {
            return "death";
        }

        /// <summary>
        /// Clean turns null into empty, so Kill(null) yields kill| and TryParse refuses it.
        /// </summary>
        public static string Kill(string killer)
        {
            return "kill|" + Clean(killer);
        }

        public static string Boss(string boss, float x, float z)
        {
            // At most one decimal, in invariant culture, so 12.34 becomes 12.3 and a comma-decimal
            // locale cannot disturb the split.
            return "boss|" + Clean(boss) + "|" + x.ToString("0.#", CultureInfo.InvariantCulture) + "|" + z.ToString("0.#", CultureInfo.InvariantCulture);
        }

        public static bool TryParse(string payload, out StatsEvent result)
        {
            result = null;
            if (string.IsNullOrEmpty(payload) || payload.Length > 200)
                return false;
            // Split keeps empty parts, so an extra pipe changes the part count and the event is
            // refused.
            string[] parts = payload.Split('|');
            switch (parts[0])
            {
                case "death":
                    if (parts.Length == 1)
                    {
                        // A death carries no name or position; both stay empty or zero.
                        result = new StatsEvent("death", string.Empty, 0f, 0f);
                        return true;
                    }
                    break;
                case "kill":
                    if (parts.Length == 2 && ValidName(parts[1]))
                    {
                        result = new StatsEvent("kill", parts[1], 0f, 0f);
                        return true;
                    }
                    break;
                case "boss":
                    // Example: boss|X|120.5|-300 parses, while an x of 12000 exceeds WorldLimit
                    // and fails.
                    if (parts.Length == 4 && ValidName(parts[1]) && TryCoordinate(parts[2], out float bx) && TryCoordinate(parts[3], out float bz))
                    {
                        result = new StatsEvent("boss", parts[1], bx, bz);
                        return true;
                    }
                    break;
            }
            return false;
        }

        // The player labels standing within radius meters of (x, z).
        public static List<string> PlayersNear(IEnumerable<MapPoint> players, float x, float z, float radius)
        {
            var list = new List<string>();
            foreach (MapPoint point in players)
            {
                float dx = point.X - x;
                float dz = point.Z - z;
                // Compares squared distances; a point exactly on the radius counts.
                if (dx * dx + dz * dz <= radius * radius)
                    list.Add(point.Label);
            }
            return list;
        }

        private static string Clean(string value)
        {
            return (value ?? string.Empty).Replace("|", string.Empty);
        }

        private static bool ValidName(string value)
        {
            return value.Length > 0 && value.Length <= 60;
        }

        private static bool TryCoordinate(string text, out float value)
        {
            // Infinity fails the limit check, and NaN fails its own test.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && Math.Abs(value) <= WorldLimit;
        }
    }
}
