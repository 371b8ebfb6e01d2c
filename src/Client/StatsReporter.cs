/*
 * Reports deaths, kills and boss kills for the leaderboard when a character dies in this game: the
 * local player's own death, a creature whose last hit came from a player, and a boss with where it
 * fell. A process that is itself the server hands the event to its Stats; a client sends it to the
 * server.
 */
using HarmonyLib;
using RuneChart.Core;
using RuneChart.Server;

namespace RuneChart.Client
{
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class StatsReporter
    {
        private static void Postfix(Character __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                Send(StatsEvent.Death());
                return;
            }
            if (__instance.IsPlayer())
                return;
            if (GameAccess.LastHit(__instance)?.GetAttacker() is Player killer)
                Send(StatsEvent.Kill(killer.GetPlayerName()));
            if (__instance.IsBoss())
            {
                var position = __instance.transform.position;
                Send(StatsEvent.Boss(__instance.m_name, position.x, position.z));
            }
        }

        private static void Send(string payload)
        {
            var zrpc = ZRoutedRpc.instance;
            if (ZNet.instance != null && ZNet.instance.IsServer())
                Stats.Local?.HandleLocal(payload);
            else if (zrpc != null)
                zrpc.InvokeRoutedRPC(GameAccess.GetServerPeerId(zrpc), Stats.RpcName, payload);
        }
    }
}
