using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// Corridor geometry of the current facility, built from DunGen's tile list and the
/// doorway connections the generator established: breadth-first hops from any point
/// are then "how many connected tiles away", never a straight line through a wall.
/// </summary>
internal sealed class FacilityTileGraph
{
    private readonly List<Tile> _tiles;
    private readonly List<int>[] _adjacency;

    internal int TileCount => _tiles.Count;

    private FacilityTileGraph(List<Tile> tiles)
    {
        _tiles = tiles;
        // Maps each tile to its slot so doorway targets become list indices.
        var index = new Dictionary<Tile, int>(tiles.Count);
        for (int i = 0; i < tiles.Count; i++)
        {
            index[tiles[i]] = i;
        }

        _adjacency = new List<int>[tiles.Count];
        for (int i = 0; i < tiles.Count; i++)
        {
            var neighbours = new List<int>(4);
            // A tile with a null doorway list gets no neighbours instead of throwing.
            foreach (Doorway? doorway in tiles[i].UsedDoorways ?? (IEnumerable<Doorway?>)[])
            {
                Tile? target = doorway?.ConnectedDoorway?.Tile;
                // Doorways into tiles that were dropped for lacking placement data are ignored, as
                // are self-loops.
                if (target != null && index.TryGetValue(target, out int other) && other != i)
                {
                    neighbours.Add(other);
                }
            }

            _adjacency[i] = neighbours;
        }
    }

    /// <summary>Graph of the current dungeon, or null when no dungeon exists yet (or
    /// none of its tiles has placement data).</summary>
    internal static FacilityTileGraph? TryBuild()
    {
        Dungeon? dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
        if (dungeon?.AllTiles == null || dungeon.AllTiles.Count == 0)
        {
            return null;
        }

        return TryBuild(dungeon.AllTiles);
    }

    internal static FacilityTileGraph? TryBuild(IReadOnlyCollection<Tile> allTiles)
    {
        var tiles = new List<Tile>(allTiles.Count);
        foreach (Tile? tile in allTiles)
        {
            // Tiles without placement are skipped because FindTile reads their bounds.
            if (tile != null && tile.Placement != null)
            {
                tiles.Add(tile);
            }
        }

        return tiles.Count > 0 ? new FacilityTileGraph(tiles) : null;
    }

    /// <summary>Index of the tile containing the point, or the nearest tile by bounds
    /// distance when it falls between tiles; -1 only for an empty graph.</summary>
    internal int FindTile(Vector3 position)
    {
        int best = -1;
        float bestDistance = float.MaxValue;

        for (int i = 0; i < _tiles.Count; i++)
        {
            Bounds bounds = _tiles[i].Placement.Bounds;
            // A point inside several overlapping bounds goes to the lowest index.
            if (bounds.Contains(position))
            {
                return i;
            }

            // Squared distance is enough for comparing; outside points go to the nearest tile.
            float distance = bounds.SqrDistance(position);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }

        return best;
    }

    /// <summary>Hops from the start tile to every tile; -1 for tiles the graph cannot
    /// reach.</summary>
    internal int[] HopsFrom(int start)
    {
        var hops = new int[_tiles.Count];
        for (int i = 0; i < hops.Length; i++)
        {
            hops[i] = -1;
        }

        if (start < 0 || start >= hops.Length)
        {
            return hops;
        }

        var queue = new Queue<int>();
        hops[start] = 0;
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            int current = queue.Dequeue();
            List<int> neighbours = _adjacency[current];
            for (int i = 0; i < neighbours.Count; i++)
            {
                int next = neighbours[i];
                // Breadth-first order sets each tile once, at its fewest hops.
                if (hops[next] < 0)
                {
                    hops[next] = hops[current] + 1;
                    queue.Enqueue(next);
                }
            }
        }

        return hops;
    }

    /// <summary>Hops from the tile holding <paramref name="position"/> to the tile the
    /// hop table was computed from; -1 when either endpoint is unknown.</summary>
    internal int HopsTo(int[] hops, Vector3 position)
    {
        if (hops == null)
        {
            return -1;
        }

        int tile = FindTile(position);
        // The length check guards against a hop table from a graph of another size.
        return tile >= 0 && tile < hops.Length ? hops[tile] : -1;
    }
}
