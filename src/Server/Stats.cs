using System;
using System.Collections.Generic;
using RuneChart.Core;

namespace RuneChart.Server;

/// <summary>
/// Leaderboard events. A boss report carries where the boss was hit, and the players in range are credited.
/// </summary>
internal sealed class Stats
{
    public const string RpcName = "RuneChart_Stats";

    /// <summary>How far from a reported boss hit a player may be to be credited.</summary>
    private const float BossRadius = 150f;

    private const int MaxEventsPerWindow = 20;
    private const float WindowSeconds = 10f;

    /// <summary>Damage events arrive per hit; only the first counts until this long passes without a report.</summary>
    private const float SameBossSeconds = 30f;

    private readonly RuneChartService _app;
    private readonly string _path;
    private readonly StatsStore _store = new StatsStore();
    private readonly Dictionary<long, (float Window, int Count)> _rate = new Dictionary<long, (float, int)>();

    /// <summary>When each boss was last reported somewhere on the server.</summary>
    private readonly Dictionary<string, float> _lastBoss = new Dictionary<string, float>(StringComparer.Ordinal);

    public Stats(RuneChartService app, string path)
    {
        this._app = app;
        this._path = path;
        try
        {
            if (System.IO.File.Exists(path))
            {
                this._store.Load(System.IO.File.ReadAllText(path));
            }
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("Leaderboard could not be loaded (" + exception.Message + "); starting empty.");
        }
        ZRoutedRpc.instance.Register<string>(RpcName, this.OnEvent);
        Local = this;
    }

    /// <summary>The instance of the running service.</summary>
    public static Stats? Local { get; private set; }

    public List<object> Board()
    {
        return this._store.Board();
    }

    public void Sample(WorldState state, int seconds)
    {
        var players = new List<(string Name, float X, float Z)>();
        foreach (MapPoint player in state.Players)
        {
            players.Add((player.Label, player.X, player.Z));
        }
        lock (this._app.Sync)
        {
            this._store.Sample(players, seconds, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }
    }

    public string Save()
    {
        lock (this._app.Sync)
        {
            return this._store.Save();
        }
    }

    public string Path => this._path;

    public void Detach()
    {
        if (ReferenceEquals(Local, this))
        {
            Local = null;
        }
    }

    /// <summary>Used when this process is both client and server (a listen-server game); the sender is the local player.</summary>
    public void HandleLocal(string payload)
    {
        this.Handle(Player.m_localPlayer?.GetPlayerName(), payload);
    }

    private void OnEvent(long sender, string payload)
    {
        ZNetPeer? peer = ZNet.instance?.GetPeer(sender);
        if (peer == null || string.IsNullOrEmpty(peer.m_playerName) || !this.Allow(sender))
        {
            return;
        }
        this.Handle(peer.m_playerName, payload);
    }

    private bool Allow(long sender)
    {
        float now = UnityEngine.Time.unscaledTime;
        if (!this._rate.TryGetValue(sender, out (float Window, int Count) window) || now - window.Window > WindowSeconds)
        {
            window = (now, 0);
        }
        window.Count++;
        this._rate[sender] = window;
        return window.Count <= MaxEventsPerWindow;
    }

    private void Handle(string? senderName, string payload)
    {
        if (!StatsEvent.TryParse(payload, out StatsEvent evt))
        {
            return;
        }
        switch (evt.Kind)
        {
            case "death":
                // The sender is whoever reported it; the client never names itself.
                if (senderName != null)
                {
                    lock (this._app.Sync)
                    {
                        this._store.AddDeath(senderName);
                    }
                }
                break;

            case "kill":
                // The report names a player, so refuse anyone that is not online.
                if (IsOnline(evt.Name))
                {
                    lock (this._app.Sync)
                    {
                        this._store.AddKill(evt.Name);
                    }
                }
                break;

            case "boss":
                {
                    // Damage events fire per hit, so a fight yields many of these; count it once per fight.
                    // The window runs from the boss's last report, so a fight with hits throughout stays one fight.
                    float now = UnityEngine.Time.unscaledTime;
                    bool sameFight = this._lastBoss.TryGetValue(evt.Name, out float previous) && now - previous < SameBossSeconds;
                    this._lastBoss[evt.Name] = now;
                    if (sameFight)
                    {
                        return;
                    }
                    List<string> near = StatsEvent.PlayersNear(this._app.State.Players, evt.X, evt.Z, BossRadius);
                    lock (this._app.Sync)
                    {
                        foreach (string player in near)
                        {
                            this._store.AddBossKill(player, evt.Name);
                        }
                    }
                    Plugin.Log.LogInfo(evt.Name + " defeated; credited to " + (near.Count == 0 ? "nobody nearby" : string.Join(", ", near)) + ".");
                    break;
                }
        }
    }

    private static bool IsOnline(string name)
    {
        if (ZNet.instance == null)
        {
            return false;
        }
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (peer.IsReady() && peer.m_playerName == name)
            {
                return true;
            }
        }
        return false;
    }
}
