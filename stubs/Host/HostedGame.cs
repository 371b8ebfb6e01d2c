/*
 * Stand-in for what the game and BepInEx do around the plug-in; the real ones can't be had here.
 * A server is a dedicated world (name, seed, locations.txt, items.txt) that accepts players on a
 * loopback port; a client is one player's game joined to it. Either way the plug-in is loaded from
 * RuneChart.dll, put on a GameObject, woken once, and updated every frame.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

public sealed class HostedGame
{
    private readonly GameObject m_plugins = new GameObject("BepInEx_Manager");

    private HostedGame(string runFolder)
    {
        Paths.ConfigPath = Path.Combine(runFolder, "BepInEx", "config");
        var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "RuneChart.dll"));
        foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            m_plugins.AddComponent(type);
    }

    /// <summary>A dedicated world whose save files and plug-in config live under runFolder.</summary>
    public static HostedGame StartServer(string runFolder, string worldName, int seed, int gamePort)
    {
        World.SaveFolder = Path.Combine(runFolder, "worlds");
        Directory.CreateDirectory(World.SaveFolder);
        var world = new World(worldName, seed);
        new WorldGenerator(world);
        var zones = new ZoneSystem();
        if (File.Exists(world.GetDBPath()))
            foreach (string key in File.ReadAllLines(world.GetDBPath()))
                zones.SetGlobalKey(key);
        foreach (string[] row in Rows("locations.txt", ' '))
            zones.AddLocation(row[0], new Vector3(Number(row[1]), 0f, Number(row[2])));
        new ZDOMan();
        new EnvMan();
        LoadItems();
        ZNet.StartServer(gamePort, Path.Combine(World.SaveFolder, "bannedlist.txt"));

        // A new config listens on this machine only and shows the extra locations of locations.txt.
        string config = Path.Combine(runFolder, "BepInEx", "config", RuneChart.Plugin.Guid + ".cfg");
        if (!File.Exists(config))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(config, "[Web]\nBindIp = 127.0.0.1\n\n[Map]\nExtraLocations = Crypt2=Dungeon:Burial chambers,TrollCave02=Dungeon:Troll cave," +
                "WoodVillage1=Village:Draugr village,Runestone_Meadows=Runestone:Runestone,Runestone_BlackForest=Runestone:Runestone," +
                "MineRock_Copper=Resource:Copper,Leviathan=Resource:Leviathan\n");
        }
        return Wake(new HostedGame(runFolder));
    }

    /// <summary>The game of player name, joined to the server on gamePort.</summary>
    public static HostedGame StartClient(string runFolder, string name, int gamePort)
    {
        LoadItems();
        ZNet.Connect(gamePort, name);
        new Minimap();
        Spawn(name);
        return Wake(new HostedGame(runFolder));
    }

    public static Player Spawn(string name)
    {
        var player = new GameObject(name).AddComponent<Player>();
        player.m_name = name;
        if (Player.m_localPlayer != null)
            player.transform.position = Player.m_localPlayer.transform.position;
        Player.m_localPlayer = player;
        return player;
    }

    /// <summary>One frame: the network, then the plug-in's Update.</summary>
    public void Frame()
    {
        ZNet.instance.Update();
        m_plugins.SendMessage("Update");
    }

    public void Stop() => m_plugins.SendMessage("OnDestroy");

    private static HostedGame Wake(HostedGame game)
    {
        game.m_plugins.SendMessage("Awake");
        return game;
    }

    private static void LoadItems()
    {
        var items = new ObjectDB();
        var words = new Localization();
        foreach (string[] row in Rows("items.txt", ';'))
        {
            var prefab = new GameObject(row[0]);
            var shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = row[1];
            shared.m_maxStackSize = int.Parse(row[3], CultureInfo.InvariantCulture);
            shared.m_maxQuality = int.Parse(row[4], CultureInfo.InvariantCulture);
            items.m_items.Add(prefab);
            words.AddWord(row[1].TrimStart('$'), row[2]);
        }
    }

    private static string[][] Rows(string file, char separator) =>
        File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, file))
            .Where(line => line.Trim().Length > 0 && !line.StartsWith("#"))
            .Select(line => line.Split(separator, StringSplitOptions.RemoveEmptyEntries)).ToArray();

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
}
