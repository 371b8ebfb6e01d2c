/*
 * Runs on a client and sends the local player's "#" minimap pins to the server whenever they
 * change. The server drops a sender's updates that come under two seconds apart, so a send waits
 * out a slightly longer gap; a change made meanwhile is compared again and sent once allowed, not
 * lost. Nothing runs on a dedicated server.
 */
using System.Collections.Generic;
using RuneChart.Core;
using RuneChart.Server;
using UnityEngine;

namespace RuneChart.Client
{
    internal static class PinSync
    {
        // Above the server's two seconds, so network delay cannot bring two sends under its limit.
        private const float MinSecondsBetweenSends = 2.5f;

        private static List<GamePin> _lastSent;
        private static float _nextSend;

        public static void Tick()
        {
            var zrpc = ZRoutedRpc.instance;
            var minimap = Minimap.instance;
            if (zrpc == null || minimap == null || Player.m_localPlayer == null
                || (ZNet.instance != null && ZNet.instance.IsDedicated()) || Time.unscaledTime < _nextSend)
                return;
            var pins = GamePinCodec.Select(GameAccess.Pins(minimap).ConvertAll(pin => ((string?)pin.m_name, pin.m_pos.x, pin.m_pos.z)));
            if (_lastSent != null && GamePinCodec.SameAs(pins, _lastSent))
                return;
            zrpc.InvokeRoutedRPC(GameAccess.GetServerPeerId(zrpc), GamePins.RpcName, GamePinCodec.Encode(pins));
            _lastSent = pins;
            _nextSend = Time.unscaledTime + MinSecondsBetweenSends;
        }
    }
}
