/*
 * Computes, for each breaker zone, hop distances over the current dungeon's tile graph and answers
 * distance queries from those tables. TryBuild resolves each zone's position to a tile once and
 * stores the HopsFrom table under the zone's index. HopsFromZone then resolves the queried
 * position through a per-position cache and reads the stored distance, returning 100000 whenever
 * any lookup fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using TelviVia.Contracts._Shared;

namespace TelviVia.Contracts.BlackoutAudit;

internal sealed class BlackoutBreakerZone
{
    internal int Index;

    internal BreakerBox Breaker;

    internal Vector3 Position;

    internal bool Restored;

    internal bool Found;

    internal bool SpawnedByBlackout;

    internal BlackoutBreakerDistressEffect DistressEffect;

    internal readonly List<BlackoutPoweredFixture> Fixtures = new List<BlackoutPoweredFixture>();
}

/// <summary>
/// Hop distances over the current dungeon's tile graph from each breaker zone. Positions that cannot be
/// resolved or are not connected count as far away.
/// </summary>
internal sealed class BlackoutTileGraph
{
    private readonly FacilityTileGraph _graph;

    internal int TileCount { get { return _graph.TileCount; } }

    internal string Method { get { return "tile-graph"; } }

    /// <summary>
    /// Keyed by zone Index; if two zones share an index, the later table overwrites the earlier
    /// one.
    /// </summary>
    private readonly Dictionary<int, int[]> _hopsByZone = new Dictionary<int, int[]>();

    /// <summary>
    /// Keys are exact Vector3 values, so repeating the same position reuses the cached tile,
    /// including a failed result.
    /// </summary>
    private readonly Dictionary<Vector3, int> _tileForPosition = new Dictionary<Vector3, int>();

    private BlackoutTileGraph(FacilityTileGraph graph)
    {
        _graph = graph;
    }

    internal static BlackoutTileGraph TryBuild(List<BlackoutBreakerZone> zones)
    {
        DunGen.Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
        // Returns null when there is no dungeon, it has no tiles, or there are no zones.
        if (dungeon?.AllTiles == null || dungeon.AllTiles.Count == 0 || zones == null || zones.Count == 0)
        {
            return null;
        }

        FacilityTileGraph graph = FacilityTileGraph.TryBuild(dungeon.AllTiles);
        if (graph == null)
        {
            return null;
        }

        BlackoutTileGraph result = new BlackoutTileGraph(graph);
        foreach (BlackoutBreakerZone zone in zones)
        {
            int tile = result.FindTile(zone.Position);
            result._hopsByZone[zone.Index] = graph.HopsFrom(tile);
        }

        return result;
    }

    /// <summary>Distance in graph hops from a zone's tile to a position's tile; 100000 = not connected.</summary>
    internal int HopsFromZone(int zoneIndex, Vector3 position)
    {
        int[] distances;
        if (!_hopsByZone.TryGetValue(zoneIndex, out distances))
        {
            return 100000;
        }

        int tile = FindTile(position);
        if (tile < 0 || tile >= distances.Length)
        {
            return 100000;
        }

        int hops = distances[tile];
        // A negative entry means the tile is unreachable and becomes 100000, so callers that
        // compare distances treat it as the farthest.
        return hops >= 0 ? hops : 100000;
    }


    private int FindTile(Vector3 position)
    {
        int cached;
        if (_tileForPosition.TryGetValue(position, out cached))
        {
            return cached;
        }

        int result = _graph.FindTile(position);
        _tileForPosition[position] = result;
        return result;
    }
}
