/*
 * Turns a biome flag, a terrain height, the water level and a slope into one RGB colour for a map
 * pixel. Shade first splits water from land. Water blends between two blues by depth. Land scales
 * a per-biome base colour by a light factor built from slope and elevation. Each channel goes
 * through ToByte, so results stay in 0..255, and Clamp turns NaN inputs into the lower bound.
 */
using System;

namespace RuneChart.Core
{
    // Palette for the map image. The constants are the game's biome bit flags.
    internal static class MapColors
    {
        private const int Meadows = 1 << 0;
        private const int Swamp = 1 << 1;
        private const int Mountain = 1 << 2;
        private const int BlackForest = 1 << 3;
        private const int Plains = 1 << 4;
        private const int AshLands = 1 << 5;
        private const int DeepNorth = 1 << 6;
        private const int Ocean = 1 << 8;
        private const int Mistlands = 1 << 9;

        // Muted real-world hues. Height breaks up the otherwise flat biome areas so the
        // mountains and the coast stay readable.
        public static (byte R, byte G, byte B) Shade(int biome, float height, float waterLevel, float slope)
        {
            // Depth reaches full strength 60 units below water. At 30 below, depth is 0.5 and Mix
            // gives (76, 109, 126).
            if (height < waterLevel || biome == Ocean)
            {
                float depth = Clamp01((waterLevel - height) / 60f);
                return Mix((122, 160, 170), (30, 58, 82), depth);
            }
            (int r, int g, int b) baseColor;
            // Cases match exact values, so a value with several flags set gets the default grey.
            switch (biome)
            {
                case Meadows: baseColor = (141, 166, 92); break;
                case Swamp: baseColor = (110, 98, 72); break;
                case Mountain: baseColor = (218, 222, 226); break;
                case BlackForest: baseColor = (72, 96, 64); break;
                case Plains: baseColor = (205, 184, 112); break;
                case AshLands: baseColor = (138, 70, 56); break;
                case DeepNorth: baseColor = (196, 214, 226); break;
                case Mistlands: baseColor = (96, 92, 112); break;
                default: baseColor = (150, 150, 140); break;
            }
            float up = Clamp01((height - waterLevel) / 220f);
            // The slope term is capped at ±0.35, and elevation adds up to 0.12 at 220 units above
            // water, so light runs from 0.65 to 1.47. For Meadows at 110 above water with zero
            // slope, up is 0.5 and light is 1.06, which gives (149, 176, 98).
            float light = 1f + Clamp(slope * 0.06f, -0.35f, 0.35f) + up * 0.12f;
            return (ToByte(baseColor.r * light), ToByte(baseColor.g * light), ToByte(baseColor.b * light));
        }

        private static (byte R, byte G, byte B) Mix((int r, int g, int b) from, (int r, int g, int b) to, float t)
        {
            return (ToByte(from.r + ((to.r - from.r) * t)),
                ToByte(from.g + ((to.g - from.g) * t)),
                ToByte(from.b + ((to.b - from.b) * t)));
        }

        private static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        private static float Clamp(float value, float min, float max)
        {
            // Math.Max and Math.Min would pass NaN through, so NaN is mapped to min explicitly.
            if (float.IsNaN(value))
                return min;
            return Math.Max(min, Math.Min(max, value));
        }

        private static byte ToByte(float value)
        {
            // Math.Round uses banker's rounding by default, so 2.5 becomes 2. The value is clamped
            // after rounding.
            return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(value)));
        }
    }
}
