/*
 * Stand-in for the game's network layer; the game can't be had here. A dedicated server listens on
 * a loopback TCP port and each player's game connects to it. One text line is one message: hello
 * (a player's name), welcome (both peer IDs), refused, pos (a player's position), kick and rpc
 * (a routed call with its typed arguments). Network threads only queue what arrives; Update hands
 * it to the game on its main thread, as the game does each frame.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

/// <summary>
/// ZNet keeps the peer list, which changes only inside actions queued for Update, and forwards
/// routed calls between peers, while ZRoutedRpc maps call names to handlers; the server gives both
/// its own ID and the player's ID in the welcome line, checks names and host names against the
/// SyncedList ban file, and moves each player's ZDO from their pos lines.
/// </summary>
public interface ISocket
{
    string GetHostName();
}

public sealed class ZSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly StreamWriter m_writer;

    public ZSocket(TcpClient client)
    {
        m_client = client;
        m_writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
        Reader = new StreamReader(client.GetStream(), Encoding.UTF8);
    }

    internal StreamReader Reader { get; }

    public string GetHostName() => m_client.Client.RemoteEndPoint?.ToString() ?? "?";

    internal void Send(string line)
    {
        try
        {
            lock (m_writer)
                m_writer.WriteLine(line);
        }
        catch (Exception)
        {
            // The other side went away; its reader reports the disconnect.
        }
    }

    internal void Close() => m_client.Close();
}

public sealed class ZNetPeer
{
    public long m_uid;
    public string m_playerName = string.Empty;
    public Vector3 m_refPos;
    public ZDOID m_characterID = ZDOID.None;
    public ISocket m_socket;
    internal bool m_ready;

    public bool IsReady() => m_ready;
}

public sealed class ZNet
{
    public static ZNet instance;

    private readonly bool m_dedicated;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly ConcurrentQueue<Action> m_incoming = new ConcurrentQueue<Action>();
    private readonly SyncedList m_bannedList;
    private TcpListener m_listener;
    private Vector3 m_sentPos = new Vector3(float.NaN, 0f, 0f);

    private ZNet(bool dedicated, string banListPath)
    {
        m_dedicated = dedicated;
        m_bannedList = new SyncedList(banListPath);
        instance = this;
    }

    /// <summary>A dedicated server that accepts players on 127.0.0.1:port.</summary>
    public static ZNet StartServer(int port, string banListPath)
    {
        var net = new ZNet(true, banListPath);
        new ZRoutedRpc(true);
        net.m_listener = new TcpListener(IPAddress.Loopback, port);
        net.m_listener.Start();
        new Thread(net.AcceptLoop) { IsBackground = true, Name = "ZNet accept" }.Start();
        return net;
    }

    /// <summary>A player's game joined to the server on 127.0.0.1:port; throws when refused.</summary>
    public static ZNet Connect(int port, string playerName)
    {
        var net = new ZNet(false, null);
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        var socket = new ZSocket(client);
        socket.Send("hello " + Encode(playerName));
        string[] reply = (socket.Reader.ReadLine() ?? "refused").Split(' ');
        if (reply[0] != "welcome")
        {
            client.Close();
            throw new InvalidOperationException(reply.Length > 1 ? Decode(reply[1]) : "The server closed the connection.");
        }
        var server = new ZNetPeer { m_uid = long.Parse(reply[1], CultureInfo.InvariantCulture), m_socket = socket, m_ready = true, m_playerName = "server" };
        net.m_peers.Add(server);
        var rpc = new ZRoutedRpc(false) { m_id = long.Parse(reply[2], CultureInfo.InvariantCulture), m_serverId = server.m_uid };
        new Thread(() => net.ReadLoop(server)) { IsBackground = true, Name = "ZNet reader" }.Start();
        return net;
    }

    public bool IsDedicated() => m_dedicated;
    /// <summary>
    /// IsServer is true here only for the dedicated server, unlike the game, where a player who
    /// hosts a world is its server too.
    /// </summary>
    public bool IsServer() => m_dedicated;
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);

    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);

    /// <summary>Runs on the main thread each frame: handles what arrived and reports the local player's position.</summary>
    public void Update()
    {
        while (m_incoming.TryDequeue(out Action action))
            action();
        var player = Player.m_localPlayer;
        if (!m_dedicated && player != null && m_peers.Count > 0 && !player.transform.position.Equals(m_sentPos))
        {
            m_sentPos = player.transform.position;
            Send(m_peers[0], FormattableString.Invariant($"pos {m_sentPos.x} {m_sentPos.y} {m_sentPos.z}"));
        }
    }

    public void Kick(string user)
    {
        foreach (var peer in GetPeers())
        {
            if (peer.m_playerName == user || peer.m_socket.GetHostName() == user)
            {
                Send(peer, "kick");
                Disconnect(peer);
            }
        }
    }

    public void Ban(string user)
    {
        m_bannedList.Add(user);
        Kick(user);
    }

    public void Unban(string user) => m_bannedList.Remove(user);

    /// <summary>Writes the world's global keys to its save file.</summary>
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        // sync, saveOtherPlayerProfiles and waitForNextFrame are ignored here, and the save file
        // gets only the global keys, one per line; the game's save also holds the world's objects.
        var world = WorldGenerator.instance?.m_world;
        if (world == null || ZoneSystem.instance == null)
            return;
        Directory.CreateDirectory(Path.GetDirectoryName(world.GetDBPath()));
        File.WriteAllLines(world.GetDBPath(), ZoneSystem.instance.GetGlobalKeys());
        Console.WriteLine("World saved to " + world.GetDBPath());
    }

    /// <summary>Sends a routed call to the peer it names, to every peer (0), or to the server from a client.</summary>
    internal void SendRpc(long sender, long target, string method, object[] args)
    {
        var line = new StringBuilder(FormattableString.Invariant($"rpc {sender} {target} {method}"));
        foreach (object arg in args)
            line.Append(' ').Append(EncodeArg(arg));
        foreach (var peer in m_peers)
            if (!m_dedicated || target == ZRoutedRpc.Everybody || target == peer.m_uid)
                if (peer.m_uid != sender)
                    Send(peer, line.ToString());
    }

    private void AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = m_listener.AcceptTcpClient();
            }
            catch (Exception)
            {
                return;
            }
            var peer = new ZNetPeer { m_uid = NewId(), m_socket = new ZSocket(client) };
            m_incoming.Enqueue(() => m_peers.Add(peer));
            new Thread(() => ReadLoop(peer)) { IsBackground = true, Name = "ZNet reader" }.Start();
        }
    }

    private void ReadLoop(ZNetPeer peer)
    {
        var reader = ((ZSocket)peer.m_socket).Reader;
        try
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string received = line;
                m_incoming.Enqueue(() => Handle(peer, received));
            }
        }
        catch (Exception)
        {
            // A closed connection ends the loop like the end of the stream.
        }
        m_incoming.Enqueue(() => Disconnect(peer));
    }

    private void Handle(ZNetPeer peer, string line)
    {
        if (!m_peers.Contains(peer))
            return;
        string[] parts = line.Split(' ');
        switch (parts[0])
        {
            case "hello" when m_dedicated && parts.Length == 2:
                string name = Decode(parts[1]);
                var banned = m_bannedList.GetList();
                if (banned.Contains(name) || banned.Contains(peer.m_socket.GetHostName()))
                {
                    Send(peer, "refused " + Encode("You are banned from this server."));
                    Disconnect(peer);
                    return;
                }
                peer.m_playerName = name;
                peer.m_characterID = new ZDOID(peer.m_uid, 1);
                peer.m_ready = true;
                Send(peer, FormattableString.Invariant($"welcome {ZRoutedRpc.instance.m_id} {peer.m_uid}"));
                Console.WriteLine("Player joined: " + name);
                break;
            case "pos" when m_dedicated && parts.Length == 4:
                peer.m_refPos = new Vector3(Float(parts[1]), Float(parts[2]), Float(parts[3]));
                var zdo = ZDOMan.instance?.GetZDO(peer.m_characterID) ?? ZDOMan.instance?.CreateNewZDO(peer.m_characterID, peer.m_refPos);
                zdo?.SetPosition(peer.m_refPos);
                break;
            case "kick":
                Console.WriteLine("You were kicked from the server.");
                Disconnect(peer);
                break;
            case "rpc" when parts.Length >= 4:
                long target = long.Parse(parts[2], CultureInfo.InvariantCulture);
                var args = new object[parts.Length - 4];
                for (int i = 0; i < args.Length; i++)
                    args[i] = DecodeArg(parts[i + 4]);
                // A server knows who sent a call by its connection, whatever the line says.
                long sender = m_dedicated ? peer.m_uid : long.Parse(parts[1], CultureInfo.InvariantCulture);
                if (m_dedicated && target != ZRoutedRpc.instance.m_id)
                    SendRpc(sender, target, parts[3], args);
                if (!m_dedicated || target == ZRoutedRpc.instance.m_id || target == ZRoutedRpc.Everybody)
                    ZRoutedRpc.instance.HandleRoutedRPC(sender, parts[3], args);
                break;
        }
    }

    private void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer))
            return;
        ((ZSocket)peer.m_socket).Close();
        Console.WriteLine(m_dedicated ? "Player left: " + peer.m_playerName : "Disconnected from the server.");
    }

    private static void Send(ZNetPeer peer, string line) => ((ZSocket)peer.m_socket).Send(line);

    internal static long NewId() => (long)(new System.Random().NextDouble() * long.MaxValue) | 1L;

    private static float Float(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static string Encode(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    private static string Decode(string text) => Encoding.UTF8.GetString(Convert.FromBase64String(text));

    private static string EncodeArg(object arg)
    {
        switch (arg)
        {
            case string s: return "s" + Encode(s);
            case int i: return "i" + i.ToString(CultureInfo.InvariantCulture);
            case long l: return "l" + l.ToString(CultureInfo.InvariantCulture);
            case float f: return "f" + f.ToString("R", CultureInfo.InvariantCulture);
            case bool b: return b ? "b1" : "b0";
            default: throw new ArgumentException("A routed call cannot carry " + arg?.GetType());
        }
    }

    private static object DecodeArg(string text)
    {
        string value = text.Substring(1);
        switch (text[0])
        {
            case 's': return Decode(value);
            case 'i': return int.Parse(value, CultureInfo.InvariantCulture);
            case 'l': return long.Parse(value, CultureInfo.InvariantCulture);
            case 'f': return Float(value);
            default: return value == "1";
        }
    }
}

/// <summary>Routed calls by name between the server and the players' games.</summary>
public sealed class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();
    internal long m_id;
    internal long m_serverId;

    internal ZRoutedRpc(bool server)
    {
        instance = this;
        if (server)
        {
            m_id = ZNet.NewId();
            m_serverId = m_id;
        }
    }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0]);

    public void Register<T1, T2, T3, T4>(string name, Action<long, T1, T2, T3, T4> f) =>
        m_functions[name] = (sender, args) => f(sender, (T1)args[0], (T2)args[1], (T3)args[2], (T4)args[3]);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != m_id)
            ZNet.instance.SendRpc(m_id, targetPeerID, methodName, parameters);
        if (targetPeerID == m_id || targetPeerID == Everybody)
            HandleRoutedRPC(m_id, methodName, parameters);
    }

    internal void HandleRoutedRPC(long sender, string methodName, object[] parameters)
    {
        if (!m_functions.TryGetValue(methodName, out var function))
            return;
        try
        {
            function(sender, parameters);
        }
        catch (Exception exception) when (exception is InvalidCastException || exception is IndexOutOfRangeException)
        {
            Console.WriteLine("Routed call " + methodName + " had the wrong arguments.");
        }
    }

    private long GetServerPeerID() => m_serverId;
}

/// <summary>A list of names kept in a text file, one per line (the ban list).</summary>
public sealed class SyncedList
{
    private readonly string m_path;
    private readonly List<string> m_list = new List<string>();

    public SyncedList(string path)
    {
        m_path = path;
        if (path != null && File.Exists(path))
            m_list.AddRange(File.ReadAllLines(path));
    }

    public List<string> GetList() => new List<string>(m_list);

    public void Add(string name)
    {
        if (!m_list.Contains(name))
            m_list.Add(name);
        Write();
    }

    public void Remove(string name)
    {
        m_list.Remove(name);
        Write();
    }

    private void Write()
    {
        if (m_path != null)
            File.WriteAllLines(m_path, m_list);
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
}

/// <summary>A networked object's data; here only its position.</summary>
public sealed class ZDO
{
    private Vector3 m_position;

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();

    public ZDOMan()
    {
        instance = this;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public ZDO CreateNewZDO(ZDOID id, Vector3 position)
    {
        var zdo = new ZDO();
        zdo.SetPosition(position);
        m_objects[id] = zdo;
        return zdo;
    }
}
