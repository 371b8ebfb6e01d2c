/*
 * Keeps the map pins each player sends to the server, stored by player name and written to a file
 * after every accepted update. The constructor loads earlier pins and registers OnPins for
 * RpcName, so ZRoutedRpc.instance must exist by then. Updates are dropped from unknown or nameless
 * peers, for payloads over 65536 characters, and when the same sender's last accepted one came
 * under two seconds before.
 */
using System;
using System.Collections.Generic;
using RuneChart.Core;
using UnityEngine;

namespace RuneChart.Server
{
    internal sealed class GamePins
    {
        public const string RpcName = "RuneChart_Pins";

        private const float MinSecondsBetweenUpdates = 2f;

        private readonly RuneChartService _app;
        private readonly string _path;
        private readonly GamePinStore _store = new GamePinStore();
        private readonly Dictionary<long, float> _lastUpdate = new Dictionary<long, float>();

        public GamePins(RuneChartService app, string path)
        {
            _app = app;
            _path = path;
            try
            {
                if (System.IO.File.Exists(path))
                {
                    _store.Load(System.IO.File.ReadAllText(path));
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Game pins could not be loaded (" + exception.Message + "); starting with none.");
            }
            ZRoutedRpc.instance.Register<string>(RpcName, OnPins);
        }

        public List<GamePinEntry> All()
        {
            return _store.All();
        }

        private void OnPins(long sender, string payload)
        {
            var peer = ZNet.instance?.GetPeer(sender);
            if (peer == null || string.IsNullOrEmpty(peer.m_playerName) || payload == null || payload.Length > 65536)
            {
                return;
            }
            // Unscaled time ignores game speed. An update at 10.0 s sets the mark; one at 11.5 s
            // is dropped without moving it, and one at 12.1 s is accepted.
            float now = Time.unscaledTime;
            if (_lastUpdate.TryGetValue(sender, out float last) && now - last < MinSecondsBetweenUpdates)
            {
                return;
            }
            _lastUpdate[sender] = now;

            var pins = GamePinCodec.Decode(payload);
            string content;
            lock (_app.Sync)
            {
                // The store changes and is turned into text inside the lock; the slower file write
                // happens outside it, so other users of Sync do not wait on the disk.
                _store.Set(peer.m_playerName, pins);
                content = _store.Save();
            }

            try
            {
                System.IO.File.WriteAllText(_path, content);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Game pins could not be saved: " + exception.Message);
            }
        }
    }
}
