/*
 * Draws a top-down colour map of the whole world and keeps it as PNG bytes, reusing a cached file
 * when it was made for the same seed, render version and size. A fresh render runs on a
 * low-priority background thread, writes the cache, stores the bytes in _png and then calls
 * onReady from that thread. On a cache hit onReady runs at once on the caller's thread. Start
 * needs WorldGenerator.instance and its world.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using RuneChart.Core;
using UnityEngine;

namespace RuneChart.Server
{
    internal sealed class MapRenderer
    {
        public const float WorldRadius = 10500f;
        private const int RenderVersion = 1;

        /// <summary>
        /// Volatile so a thread reading Png sees the array assigned by the render thread.
        /// </summary>
        private volatile byte[] _png;

        public byte[] Png => _png;

        public void Start(string cachePath, int size, Action<byte[]> onReady)
        {
            var generator = WorldGenerator.instance;
            int worldSeed = generator.m_world.m_seed;
            float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

            // Written into the PNG and compared on load, so a change in seed, RenderVersion or
            // size forces a new render.
            string key = $"seed={worldSeed};v={RenderVersion};size={size}";
            try
            {
                if (File.Exists(cachePath))
                {
                    byte[] cached = File.ReadAllBytes(cachePath);
                    if (PngWriter.ReadText(cached) == key)
                    {
                        _png = cached;
                        Plugin.Log.LogInfo($"Map loaded from cache ({size}x{size}).");
                        onReady(cached);
                        return;
                    }
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Map cache could not be read, rendering again: " + exception.Message);
            }

            // The generator and water level are captured on the calling thread and handed to the
            // worker.
            new Thread(() => Render(generator, waterLevel, size, key, cachePath, onReady))
            {
                IsBackground = true,
                Name = "RuneChart map render",
                Priority = System.Threading.ThreadPriority.BelowNormal,
            }.Start();
        }

        private void Render(WorldGenerator generator, float waterLevel, int size, string key, string cachePath, Action<byte[]> onReady)
        {
            try
            {
                Plugin.Log.LogInfo($"Rendering the world map ({size}x{size}) in the background...");
                var timer = Stopwatch.StartNew();

                var rgb = new byte[size * size * 3];
                // Two row buffers hold the heights of the previous and current image rows; they
                // are swapped after each row.
                var above = new float[size + 1];
                var row = new float[size + 1];
                // Each pixel covers 21000 / size metres: at size 2048 that is about 10.25 m, and
                // pixel 0 is centred at x = -10494.9.
                float metresPerCell = (WorldRadius * 2) / size;

                for (int tz = 0; tz < size; tz++)
                {
                    // Row 0 holds the largest z, since z falls as tz grows.
                    float z = WorldRadius - (tz + 0.5f) * metresPerCell;
                    for (int tx = 0; tx < size; tx++)
                    {
                        float x = -WorldRadius + (tx + 0.5f) * metresPerCell;
                        byte red, green, blue;
                        float height;

                        if (x * x + z * z > WorldRadius * WorldRadius)
                        {
                            // The corners of the world square lie past the playable disc.
                            height = waterLevel - 100f;
                            (red, green, blue) = MapColors.Shade((int)Heightmap.Biome.Ocean, height, waterLevel, 0f);
                        }
                        else
                        {
                            height = generator.GetHeight(x, z);
                            var biome = generator.GetBiome(new Vector3(x, 0f, z));
                            // Compares with the cell one row up and one column left; on the first
                            // row or column the difference is 0.
                            float left = tz > 0 && tx > 0 ? above[tx - 1] : height;
                            (red, green, blue) = MapColors.Shade((int)biome, height, waterLevel, height - left);
                        }

                        row[tx] = height;
                        int at = (tz * size + tx) * 3;
                        rgb[at] = red;
                        rgb[at + 1] = green;
                        rgb[at + 2] = blue;
                    }

                    var swap = row;
                    row = above;
                    above = swap;
                }

                byte[] png = PngWriter.Encode(size, size, rgb, key);
                try
                {
                    File.WriteAllBytes(cachePath, png);
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning("Map cache could not be written: " + exception.Message);
                }

                _png = png;
                Plugin.Log.LogInfo($"World map ready in {timer.Elapsed.TotalSeconds:0.0} s ({png.Length / 1024} KB).");
                onReady(png);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError("World map render failed: " + exception);
            }
        }
    }
}
