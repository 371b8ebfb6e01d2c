/*
 * Builds and owns the server-side services for the current world, wiring them together in the
 * constructor and starting the web listener last, after every property a request handler reads has
 * been assigned. Tick runs queued main-thread work and then refreshes the world snapshot every 2
 * seconds. It samples stats and the heatmap every 10 seconds and saves heatmap, stats and admin
 * log every 300. Request threads read State without locking and take Sync for everything else, and
 * all disk writes go through WriteAtomic, which logs failures and swallows them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RuneChart.Config;
using RuneChart.Core;

namespace RuneChart.Server;

/// <summary>Owns every server-side piece: configuration, pins, the world snapshot, the map and the web listener.</summary>
internal sealed class RuneChartService : IDisposable
{
    /// <summary>
    /// These intervals are in seconds of Time.unscaledTime, so the game's time scale does not
    /// stretch them.
    /// </summary>
    private const float SnapshotInterval = 2f;
    private const float HeatmapSampleInterval = 10f;
    private const float HeatmapSaveInterval = 300f;
    private readonly string _pinsPath;
    private readonly string _settingsPath;
    private readonly WorldSnapshot _snapshot;
    private readonly WebServer _web;
    private readonly string _heatmapPath;
    /// <summary>
    /// The timers start at zero, so the first Tick captures a snapshot and takes a sample at once.
    /// </summary>
    private float _nextSnapshot;
    private float _nextHeatmapSample;
    private float _nextHeatmapSave;
    /// <summary>
    /// The hour last pruned; pruning runs once each time the UTC hour changes.
    /// </summary>
    private long _lastPrunedHour;
    /// <summary>
    /// Volatile because Tick writes it while request threads read it without taking Sync.
    /// </summary>
    private volatile WorldState _state = WorldState.Empty;

    public RuneChartService(RuneChartConfig config)
    {
        this.Config = config;
        this.Auth = new TokenAuth(config.AdminToken.Value, config.PlayerToken.Value);
        this.Give = new GiveService(this.Main);
        // For example, a world database at "worlds/Home.db" gives "worlds/Home.runechart", and
        // each data file appends its own suffix, such as ".pins.json".
        string basePath = Path.ChangeExtension(GameAccess.CurrentWorld().GetDBPath(), null) + ".runechart";
        this._pinsPath = basePath + ".pins.json";
        this._settingsPath = basePath + ".settings.json";
        // Pins and settings are loaded before the web listener exists, so no request sees the
        // empty defaults that the files replace.
        this.LoadData();
        this.GamePins = new GamePins(this, basePath + ".gamepins.json");
        this._heatmapPath = basePath + ".heatmap.json";
        this.Stats = new Stats(this, basePath + ".stats.json");
        this.Console = new AdminConsole(this, basePath + ".adminlog.json");
        // Links the give service to the admin log through its OnGave callback.
        this.Give.OnGave = this.Console.Record;
        this.LoadHeatmap();
        this._snapshot = new WorldSnapshot(LocationCatalog.Default.WithExtra(config.ExtraLocations.Value));
        // The map is rendered into basePath + ".map.png" at the configured size, and the callback
        // passed here does nothing.
        this.Map.Start(basePath + ".map.png", config.MapSize.Value, _ => { });
        this._web = new WebServer(config.BindIp.Value, config.Port.Value, new Routes(this));
        // Started last, once every property that Routes reads has been set.
        this._web.Start();
    }

    public object Sync { get; } = new object();

    public RuneChartConfig Config { get; }

    public TokenAuth Auth { get; }

    public PinStore Pins { get; } = new PinStore();

    public ViewSettings Settings { get; private set; } = new ViewSettings();

    public MapRenderer Map { get; } = new MapRenderer();

    public MainThread Main { get; } = new MainThread();

    public GiveService Give { get; }

    public GamePins GamePins { get; }

    public Stats Stats { get; }

    public AdminConsole Console { get; }

    public HeatmapStore Heatmap { get; } = new HeatmapStore();

    /// <summary>Last captured world; replaced atomically, read by request handlers.</summary>
    public WorldState State => this._state;

    public IReadOnlyList<LocationPoint> Locations => this._snapshot.StaticPoints;

    /// <summary>Called from the game's Update: run queued main-thread work and refresh the state.</summary>
    public void Tick()
    {
        // Queued main-thread work runs before the snapshot is taken.
        this.Main.Drain();
        if (UnityEngine.Time.unscaledTime >= this._nextSnapshot)
        {
            this._nextSnapshot = UnityEngine.Time.unscaledTime + SnapshotInterval;
            try
            {
                // If capture fails, the previous state stays in place.
                this._state = this._snapshot.Capture();
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("World snapshot failed: " + exception.Message);
            }
        }
        if (UnityEngine.Time.unscaledTime >= this._nextHeatmapSample)
        {
            this._nextHeatmapSample = UnityEngine.Time.unscaledTime + HeatmapSampleInterval;
            // Each sample is credited with the full 10-second interval.
            this.Stats.Sample(this._state, (int)HeatmapSampleInterval);
            if (this.Config.HeatmapEnabled.Value)
            {
                this.SampleHeatmap();
            }
        }
        if (UnityEngine.Time.unscaledTime >= this._nextHeatmapSave)
        {
            // _nextHeatmapSave is zero before the first pass, which only seeds the timer.
            if (this._nextHeatmapSave > 0f)
            {
                this.SaveHeatmap();
                WriteAtomic(this.Stats.Path, this.Stats.Save());
                WriteAtomic(this.Console.Path, this.Console.Save());
            }
            this._nextHeatmapSave = UnityEngine.Time.unscaledTime + HeatmapSaveInterval;
        }
    }

    private void SampleHeatmap()
    {
        long hour = HeatmapStore.HourOf(DateTimeOffset.UtcNow);
        // Read once into a local, so every recorded position comes from one snapshot.
        WorldState state = this._state;
        lock (this.Sync)
        {
            foreach (MapPoint player in state.Players)
            {
                this.Heatmap.Record(player.Label, player.X, player.Z, hour);
            }
            if (hour != this._lastPrunedHour)
            {
                this._lastPrunedHour = hour;
                // Example: keeping 7 days at current hour H gives a cutoff of H-167, which leaves
                // 168 hourly buckets. The 24L keeps the multiplication in long.
                this.Heatmap.Prune(hour - (this.Config.HeatmapKeepDays.Value * 24L) + 1L);
            }
        }
    }

    private void LoadHeatmap()
    {
        try
        {
            if (File.Exists(this._heatmapPath))
            {
                this.Heatmap.Load(File.ReadAllText(this._heatmapPath));
            }
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("Heatmap could not be loaded (" + exception.Message + "); starting empty.");
        }
    }

    private void SaveHeatmap()
    {
        string content;
        lock (this.Sync)
        {
            // Serialized under the lock; the file write happens after the lock is released, so
            // disk I/O does not hold Sync.
            content = this.Heatmap.Save();
        }
        WriteAtomic(this._heatmapPath, content);
    }

    public void SavePins()
    {
        WriteAtomic(this._pinsPath, this.Pins.Save());
    }

    public void SaveSettings()
    {
        WriteAtomic(this._settingsPath, this.Settings.Save());
    }

    public void Dispose()
    {
        // The listener closes first, so no new requests are accepted before the final saves below.
        this._web.Dispose();
        this.SaveHeatmap();
        WriteAtomic(this.Stats.Path, this.Stats.Save());
        WriteAtomic(this.Console.Path, this.Console.Save());
        // Clears the static Stats.Local if it still points at this instance.
        this.Stats.Detach();
    }

    private void LoadData()
    {
        try
        {
            if (File.Exists(this._pinsPath))
            {
                this.Pins.Load(File.ReadAllText(this._pinsPath));
            }
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("Pins could not be loaded (" + exception.Message + "); starting with none.");
        }
        try
        {
            if (File.Exists(this._settingsPath))
            {
                // Settings is replaced as a whole here, and this happens only during construction.
                this.Settings = ViewSettings.Load(File.ReadAllText(this._settingsPath));
            }
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("View settings could not be loaded (" + exception.Message + "); using defaults.");
        }
    }

    private static void WriteAtomic(string path, string content)
    {
        try
        {
            string temp = path + ".tmp";
            // Content goes to a ".tmp" sibling first and then replaces the target. Any failure is
            // logged and swallowed, so callers such as Tick and Dispose carry on.
            File.WriteAllText(temp, content);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(temp, path);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("Could not save " + Path.GetFileName(path) + ": " + exception.Message);
        }
    }
}
