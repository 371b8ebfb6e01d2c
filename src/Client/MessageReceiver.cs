/*
 * Shows text from the server as a centered on-screen message for the local player. Registration is
 * skipped on a dedicated server and repeated only when the routed RPC instance changes. OnMessage
 * ignores empty text and calls from any peer but the server, and cuts text to 200 characters.
 */
using RuneChart.Core;
using RuneChart.Server;
using UnityEngine;

namespace RuneChart.Client
{
    internal static class MessageReceiver
    {
        private static ZRoutedRpc _registeredOn;

        public static void EnsureRegistered()
        {
            var zrpc = ZRoutedRpc.instance;
            if (zrpc == null || zrpc == _registeredOn || (ZNet.instance != null && ZNet.instance.IsDedicated()))
                return;
            zrpc.Register<string>(AdminConsole.MessageRpc, OnMessage);
            _registeredOn = zrpc;
        }

        private static void OnMessage(long sender, string text)
        {
            var zrpc = ZRoutedRpc.instance;
            Player player = Player.m_localPlayer;
            if (zrpc == null || player == null || sender != GameAccess.GetServerPeerId(zrpc) || string.IsNullOrEmpty(text))
                return;
            player.Message(MessageHud.MessageType.Center, text.Length > AdminCommands.MaxTextLength ? text.Substring(0, AdminCommands.MaxTextLength) : text);
        }
    }
}
