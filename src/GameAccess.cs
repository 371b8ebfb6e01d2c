/*
 * Reaches game members that are not public through Harmony's AccessTools, so the rest of the
 * add-on can read the ban list, a character's last hit, the minimap pins, the server peer ID and
 * the current world. Each accessor is bound once in a static field, and the wrappers turn missing
 * lists into empty ones.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace RuneChart
{
    internal static class GameAccess
    {
        private static readonly System.Func<ZRoutedRpc, long> ServerPeerId =
            AccessTools.MethodDelegate<System.Func<ZRoutedRpc, long>>(
                AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID"));

        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> MinimapPins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        private static readonly AccessTools.FieldRef<Character, HitData> CharacterLastHit =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        private static readonly AccessTools.FieldRef<ZNet, SyncedList> ZNetBannedList =
            AccessTools.FieldRefAccess<ZNet, SyncedList>("m_bannedList");

        public static List<string> BannedList(ZNet net)
        {
            // Copies the synced list, so callers may sort or change the result without touching
            // the server's own ban list.
            return new List<string>(ZNetBannedList(net)?.GetList() ?? new List<string>());
        }

        public static HitData LastHit(Character character)
        {
            return CharacterLastHit(character);
        }

        public static long GetServerPeerId(ZRoutedRpc rpc)
        {
            return ServerPeerId(rpc);
        }

        public static List<Minimap.PinData> Pins(Minimap minimap)
        {
            return MinimapPins(minimap) ?? new List<Minimap.PinData>();
        }

        public static World CurrentWorld()
        {
            return WorldGenerator.instance?.m_world;
        }
    }
}
