/*
 * Stand-in for the game's world: its name and seed, a height and biome function made from the
 * seed (land, water, mountains and the biome rings), the placed locations, the global keys, the
 * time of day and the world level. The game can't be had here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public sealed class World
{
    /// <summary>Folder of the world save files; the host sets it.</summary>
    public static string SaveFolder = "worlds";

    public string m_name;
    public int m_seed;

    public World(string name, int seed)
    {
        m_name = name;
        m_seed = seed;
    }

    public string GetDBPath() => Path.GetFullPath(Path.Combine(SaveFolder, m_name + ".db"));
}

public static class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }
}

public sealed class WorldGenerator
{
    public static WorldGenerator instance;
    public World m_world;
    private readonly float m_offsetX;
    private readonly float m_offsetZ;

    public WorldGenerator(World world)
    {
        m_world = world;
        var random = new System.Random(world.m_seed);
        m_offsetX = random.Next(-100000, 100000);
        m_offsetZ = random.Next(-100000, 100000);
        instance = this;
    }

    /// <summary>Ground height in metres; the sea lies at 30, and the land sinks towards the world's edge.</summary>
    public float GetHeight(float wx, float wz)
    {
        float edge = (float)Math.Sqrt(wx * wx + wz * wz) / 10000f;
        float noise = Noise((wx + m_offsetX) / 1800f, (wz + m_offsetZ) / 1800f);
        return 40f + noise * 110f - edge * edge * 60f;
    }

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        float height = GetHeight(point.x, point.z);
        if (height < WaterLevel)
            return Heightmap.Biome.Ocean;
        if (height > 120f)
            return Heightmap.Biome.Mountain;
        float ring = (float)Math.Sqrt(point.x * point.x + point.z * point.z) / 10000f;
        bool wet = Noise((point.x - m_offsetZ) / 900f, (point.z + m_offsetX) / 900f) > 0.15f;
        if (ring < 0.2f)
            return Heightmap.Biome.Meadows;
        if (ring < 0.45f)
            return wet ? Heightmap.Biome.Swamp : Heightmap.Biome.BlackForest;
        if (ring < 0.65f)
            return Heightmap.Biome.Plains;
        if (ring < 0.85f)
            return Heightmap.Biome.Mistlands;
        return point.z > 0f ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
    }

    /// <summary>Sea level in metres, which ZoneSystem reports too.</summary>
    public const float WaterLevel = 30f;

    /// <summary>Smooth value noise of three octaves, between about -1 and 1.</summary>
    private float Noise(float x, float z)
    {
        float sum = 0f, scale = 1f, total = 0f;
        for (int octave = 0; octave < 3; octave++)
        {
            sum += Smooth(x, z, octave) * scale;
            total += scale;
            x *= 2.03f;
            z *= 2.03f;
            scale *= 0.5f;
        }
        return sum / total;
    }

    private float Smooth(float x, float z, int octave)
    {
        int ix = (int)Math.Floor(x), iz = (int)Math.Floor(z);
        float fx = x - ix, fz = z - iz;
        fx = fx * fx * (3f - 2f * fx);
        fz = fz * fz * (3f - 2f * fz);
        float top = Lerp(Corner(ix, iz, octave), Corner(ix + 1, iz, octave), fx);
        float bottom = Lerp(Corner(ix, iz + 1, octave), Corner(ix + 1, iz + 1, octave), fx);
        return Lerp(top, bottom, fz);
    }

    private float Corner(int x, int z, int octave)
    {
        unchecked
        {
            uint hash = (uint)(x * 73856093 ^ z * 19349663 ^ octave * 83492791 ^ m_world.m_seed);
            hash ^= hash >> 13;
            hash *= 0x5bd1e995;
            hash ^= hash >> 15;
            return (hash & 0xFFFF) / 32767.5f - 1f;
        }
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;
}

public sealed class ZoneSystem
{
    public static ZoneSystem instance;
    public float m_waterLevel = WorldGenerator.WaterLevel;
    private readonly List<LocationInstance> m_locationInstances = new List<LocationInstance>();
    private readonly List<string> m_globalKeys = new List<string>();

    public ZoneSystem()
    {
        instance = this;
    }

    public sealed class ZoneLocation
    {
        public string m_prefabName;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public void AddLocation(string prefabName, Vector3 position) =>
        m_locationInstances.Add(new LocationInstance { m_location = new ZoneLocation { m_prefabName = prefabName }, m_position = position });

    public ICollection<LocationInstance> GetLocationList() => m_locationInstances;

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());

    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);

    /// <summary>Keys are kept in lower case, so the defeat keys match whatever case they are set in.</summary>
    public void SetGlobalKey(string name)
    {
        if (!GetGlobalKey(name))
            m_globalKeys.Add(name.ToLowerInvariant());
    }

    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());
}

/// <summary>The time of day: a day lasts 30 minutes and morning begins at a quarter of it.</summary>
public sealed class EnvMan
{
    public static EnvMan instance;
    private double m_startSeconds = 900.0;

    public EnvMan()
    {
        instance = this;
    }

    public int GetDay() => (int)((m_startSeconds + Time.unscaledTime) / 1800.0);

    public void SkipToMorning()
    {
        m_startSeconds = (GetDay() + 1) * 1800.0 + 450.0 - Time.unscaledTime;
        Console.WriteLine("Skipped to the morning of day " + GetDay() + ".");
    }
}

public static class Game
{
    public static int m_worldLevel;
}
