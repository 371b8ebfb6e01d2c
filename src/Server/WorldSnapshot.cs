/*
 * Splits the world's catalogued locations once, at construction, into trader and boss entries kept
 * with their positions and a fixed list of other points, then builds a fresh WorldState on each
 * Capture call. A capture lists ready, named peers at their character position, traders unchanged,
 * and bosses with a defeated flag read from the world's global keys. The constructor reads
 * ZoneSystem.instance and Capture reads ZNet.instance and ZoneSystem.instance, so both need to
 * exist when these run. Locations whose prefab the catalog does not know never appear on the map.
 */
using System.Collections.Generic;
using RuneChart.Core;
using UnityEngine;

namespace RuneChart.Server;

// Everything the dedicated server offers the map about the world. Locations are enumerated once when the
// snapshot is built: traders and bosses are kept for every capture, everything else becomes a fixed list
// of points.
internal sealed class WorldSnapshot
{
    /// <summary>
    /// Trader and boss entries from the catalog with their world positions; Capture rereads them on
    /// every call.
    /// </summary>
    private readonly List<(LocationInfo Info, Vector3 Position)> _locations = new();

    public WorldSnapshot(LocationCatalog catalog)
    {
        var staticPoints = new List<LocationPoint>();
        foreach (var instance in ZoneSystem.instance.GetLocationList())
        {
            // A location without a location object gets an empty prefab name and is then looked up
            // under that name like any other.
            var prefabName = instance.m_location?.m_prefabName ?? string.Empty;
            if (!catalog.TryGet(prefabName, out var info))
                continue;
            // Only trader and boss kinds are kept for Capture; every other catalogued kind becomes
            // a fixed point using its x and z, because the map is flat.
            if (info.Kind == LocationKind.Trader || info.Kind == LocationKind.Boss)
                _locations.Add((info, instance.m_position));
            else
                staticPoints.Add(new LocationPoint(info.Kind, info.Label, instance.m_position.x, instance.m_position.z));
        }

        StaticPoints = staticPoints;
        Plugin.Log.LogInfo($"Map shows {_locations.Count} trader and boss locations and {staticPoints.Count} other locations.");
    }

    /// <summary>Points that never change while a world runs; they are identical for every player.</summary>
    public IReadOnlyList<LocationPoint> StaticPoints { get; }

    public WorldState Capture()
    {
        // Offline peers linger in the list until they drop, so keep only ready peers with a name.
        var players = new List<MapPoint>();
        foreach (var peer in ZNet.instance.GetPeers())
        {
            if (!peer.IsReady() || string.IsNullOrEmpty(peer.m_playerName))
                continue;
            // The character's own position wins over the peer's reference position when it is known.
            var position = peer.m_refPos;
            // When ZDOMan.instance is null or the character has no ZDO, the peer's reference
            // position stays in use.
            var zdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
            if (zdo != null)
                position = zdo.GetPosition();
            players.Add(new MapPoint(peer.m_playerName, position.x, position.z, false));
        }

        var merchants = new List<MapPoint>();
        var bosses = new List<MapPoint>();
        var worldKeys = ZoneSystem.instance;
        foreach (var (info, position) in _locations)
        {
            if (info.Kind == LocationKind.Trader)
            {
                merchants.Add(new MapPoint(info.Label, position.x, position.z, false));
                continue;
            }

            // An empty DefeatKey means the boss is never shown as defeated, and the global key
            // lookup is then skipped.
            var defeated = info.DefeatKey.Length > 0 && worldKeys.GetGlobalKey(info.DefeatKey);
            bosses.Add(new MapPoint(info.Label, position.x, position.z, defeated));
        }

        return new WorldState(players, merchants, bosses);
    }
}
