/*
 * Patches the game at load and, each frame, decides whether the web map service should run. The
 * service runs only on a dedicated host with a loaded world, zone system and world generator;
 * otherwise any running service is disposed. A start that throws sets _failed so it is not retried
 * every frame, and stopping clears that flag.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RuneChart.Client;
using RuneChart.Config;
using RuneChart.Server;
using UnityEngine;

namespace RuneChart
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "runechart.valheim";
        public const string Name = "RuneChart";
        public const string Version = "0.5.0";

        internal static ManualLogSource Log { get; private set; }

        private RuneChartConfig _config;
        private RuneChartService _service;
        private bool _failed;

        private void Awake()
        {
            Log = base.Logger;
            _config = new RuneChartConfig(base.Config);
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo($"{Name} {Version} loaded.");
        }

        private void Update()
        {
            // These three calls run every frame on any host, dedicated or not, before the
            // dedicated check below.
            GiveReceiver.EnsureRegistered();
            MessageReceiver.EnsureRegistered();
            PinSync.Tick();

            var server = ZNet.instance;
            bool dedicated = server != null && server.IsDedicated()
                && GameAccess.CurrentWorld() != null
                && ZoneSystem.instance != null && WorldGenerator.instance != null;
            if (!dedicated)
            {
                StopService();
                return;
            }

            if (_service == null && !_failed && _config.Enabled.Value)
            {
                StartService();
            }

            _service?.Tick();
        }

        private void StartService()
        {
            try
            {
                // EnsureTokens reports true when it had to create tokens, and only then is the
                // config file written.
                if (_config.EnsureTokens())
                {
                    base.Config.Save();
                    Log.LogInfo("Web map tokens were generated; find AdminToken and PlayerToken in BepInEx/config/" + Guid + ".cfg.");
                }
                _service = new RuneChartService(_config);
            }
            catch (Exception exception)
            {
                _failed = true;
                Log.LogError("Web map could not start: " + exception);
            }
        }

        private void StopService()
        {
            _service?.Dispose();
            _service = null;
            // Clearing _failed here lets a later return to a dedicated world try the start again.
            _failed = false;
        }

        private void OnDestroy()
        {
            StopService();
        }
    }
}
