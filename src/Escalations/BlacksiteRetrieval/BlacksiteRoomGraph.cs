using System;
using System.Collections.Generic;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>
/// Tile-indexed walk graph with undirected doorway links, plus the navigator's record of which
/// tiles it has explored. Whether a single hop may be taken is decided by a caller-supplied test.
/// </summary>
internal sealed class BlacksiteRoomGraph
{
    /// <summary>
    /// Shared empty result so Neighbours never returns null and never allocates for a linkless
    /// tile.
    /// </summary>
    private static readonly int[] NoNeighbours = new int[0];

    // Null slot = a tile with no doorway links. Lists stay sorted and duplicate-free. The hop
    // test lives in the caller's closure, never here, so this class knows nothing about doors or locks.
    private readonly List<int>[] _neighbours;
    private readonly bool[] _explored;
    private int _exploredCount;

    /// <summary>
    /// Negative counts are clamped to zero, giving an empty graph in which every tile query reports
    /// out of range.
    /// </summary>
    internal BlacksiteRoomGraph(int count)
    {
        count = Math.Max(0, count);
        _neighbours = new List<int>[count];
        _explored = new bool[count];
    }

    internal int Count => _neighbours.Length;
    internal int ExploredCount => _exploredCount;

    internal bool Contains(int tile) => tile >= 0 && tile < _neighbours.Length;

    /// <summary>Undirected edge; both directions. Self-links and duplicates are dropped.</summary>
    internal void AddEdge(int a, int b)
    {
        if (a == b || !Contains(a) || !Contains(b)) return;
        Link(a, b);
        Link(b, a);
    }

    internal void MarkExplored(int tile)
    {
        // Repeat marks are ignored so ExploredCount stays equal to the number of true slots.
        if (!Contains(tile) || _explored[tile]) return;
        _explored[tile] = true;
        _exploredCount++;
    }

    internal bool IsExplored(int tile) => Contains(tile) && _explored[tile];

    internal int Degree(int tile)
    {
        var list = Contains(tile) ? _neighbours[tile] : null;
        return list == null ? 0 : list.Count;
    }

    internal IReadOnlyList<int> Neighbours(int tile)
    {
        IReadOnlyList<int> list = Contains(tile) ? _neighbours[tile] : null;
        return list ?? NoNeighbours;
    }

    /// <summary>True when the tile is a dead end as far as this graph knows: no doorway links
    /// at all, or every link leads to an already-explored tile.</summary>
    internal bool IsDeadEnd(int tile)
    {
        // Unknown tiles are not dead ends, so a bad index never looks like a finished branch.
        if (!Contains(tile)) return false;
        var list = _neighbours[tile];
        if (list == null) return true;
        for (int i = 0; i < list.Count; i++)
            if (!_explored[list[i]])
                return false;
        return true;
    }

    /// <summary>Shortest walk <paramref name="from"/>..<paramref name="to"/> that
    /// <paramref name="hopProven"/> approves hop by hop. The caller captures its own knowledge of
    /// doors and prior failures in that closure. False = no known walk, not "no path exists".</summary>
    internal bool PlanRoute(int from, int to, Func<int, int, bool> hopProven, out List<int> route)
    {
        route = new List<int>();
        if (!Contains(from) || !Contains(to)) return false;
        if (from == to)
        {
            route.Add(from);
            return true;
        }

        // Breadth-first distances only cover hops the test approves, so an unreachable target
        // means no approved walk.
        var distance = Distances(from, hopProven);
        if (distance[to] < 0) return false;
        return TryWalkBack(distance, from, to, hopProven, route);
    }

    /// <summary>Exploration mode: the nearest reachable tile not yet explored. Ties go to the
    /// lowest tile index. False = everything reachable is covered.</summary>
    internal bool PlanFrontier(int from, Func<int, int, bool> hopProven, out List<int> route, out int frontier)
    {
        route = new List<int>();
        frontier = -1;
        if (!Contains(from)) return false;

        var distance = Distances(from, hopProven);
        int best = int.MaxValue;
        // Scanning upward with a strict less-than keeps the lowest index on equal distances; e.g.
        // tiles 7 and 3 both at distance 2 yield 3.
        for (int tile = 0; tile < distance.Length; tile++)
        {
            if (distance[tile] < 0 || _explored[tile]) continue;
            if (distance[tile] >= best) continue;
            best = distance[tile];
            frontier = tile;
        }
        if (frontier < 0) return false;

        // The start tile itself can be the frontier when it is still unexplored; the route is then
        // just that tile.
        if (frontier == from)
        {
            route.Add(from);
            return true;
        }
        if (TryWalkBack(distance, from, frontier, hopProven, route)) return true;

        // A frontier the distance map counted in but the reconstruction could not honour means the
        // two disagree about a hop. Refusing to route is safer than handing back a broken chain.
        frontier = -1;
        return false;
    }

    /// <summary>Exploration toward an objective: the reachable unexplored tile closest to
    /// <paramref name="toward"/>, measured by <paramref name="worldDistanceToObjective"/> when given,
    /// otherwise by link count in the graph. Ties go to the tile nearer to <paramref name="from"/>.
    /// Falls back to <see cref="PlanFrontier"/> when the objective tile is unknown.</summary>
    internal bool PlanFrontierToward(int from, int toward, Func<int, int, bool> hopProven, out List<int> route, out int frontier, Func<int, float> worldDistanceToObjective = null)
    {
        route = new List<int>();
        frontier = -1;
        if (!Contains(from)) return false;
        if (!Contains(toward)) return PlanFrontier(from, hopProven, out route, out frontier);

        var distance = Distances(from, hopProven);
        // Without a world metric, objective closeness is link count from the objective over every
        // link, ignoring the hop test.
        var objectiveDistance = worldDistanceToObjective == null ? Distances(toward, null) : null;
        float bestScore = float.MaxValue;
        int bestDistance = int.MaxValue;
        for (int tile = 0; tile < distance.Length; tile++)
        {
            if (distance[tile] < 0 || _explored[tile]) continue;
            float score;
            if (worldDistanceToObjective != null)
            {
                score = worldDistanceToObjective(tile);
                // Bad or negative metric values rank as worst rather than poisoning the
                // comparison.
                if (float.IsNaN(score) || float.IsInfinity(score) || score < 0f) score = float.MaxValue;
            }
            else
            {
                // Tiles cut off from the objective score worst but can still be chosen if nothing
                // better is reachable.
                score = objectiveDistance[tile] < 0 ? float.MaxValue : objectiveDistance[tile];
            }
            if (score > bestScore) continue;
            // Equal scores fall back to the shorter walk from the start; full ties keep the lower
            // index.
            if (score == bestScore && distance[tile] >= bestDistance) continue;
            bestScore = score;
            bestDistance = distance[tile];
            frontier = tile;
        }
        if (frontier < 0) return false;

        if (frontier == from)
        {
            route.Add(from);
            return true;
        }
        if (TryWalkBack(distance, from, frontier, hopProven, route)) return true;

        frontier = -1;
        return false;
    }

    private void Link(int from, int to)
    {
        var list = _neighbours[from] ?? (_neighbours[from] = new List<int>(4));
        // BinarySearch returns the complement of the insert point when absent, keeping the list
        // sorted and duplicate-free.
        int at = list.BinarySearch(to);
        if (at < 0) list.Insert(~at, to);
    }

    private int[] Distances(int from, Func<int, int, bool> hopProven)
    {
        var distance = new int[_neighbours.Length];
        for (int i = 0; i < distance.Length; i++) distance[i] = -1;
        var open = new Queue<int>();
        distance[from] = 0;
        open.Enqueue(from);
        while (open.Count > 0)
        {
            int tile = open.Dequeue();
            var list = _neighbours[tile];
            if (list == null) continue;
            for (int i = 0; i < list.Count; i++)
            {
                int next = list[i];
                if (distance[next] >= 0) continue;
                // A null test approves every hop.
                if (hopProven != null && !hopProven(tile, next)) continue;
                distance[next] = distance[tile] + 1;
                open.Enqueue(next);
            }
        }

        return distance;
    }

    private bool TryWalkBack(int[] distance, int from, int target, Func<int, int, bool> hopProven, List<int> route)
    {
        var back = new List<int> { target };
        int tile = target;
        while (tile != from)
        {
            int previous = -1;
            var list = _neighbours[tile];
            if (list != null)
                for (int i = 0; i < list.Count; i++)
                {
                    int candidate = list[i];
                    // A predecessor must sit exactly one step closer, so each step back shortens
                    // the remaining distance by one.
                    if (distance[candidate] != distance[tile] - 1) continue;
                    // The hop is checked in walking direction, candidate to tile, matching how
                    // Distances tested it.
                    if (hopProven != null && !hopProven(candidate, tile)) continue;
                    previous = candidate;
                    break;
                }

            // A chain longer than the tile count can only be a broken walk.
            if (previous < 0 || back.Count > _neighbours.Length)
            {
                route.Clear();
                return false;
            }
            tile = previous;
            back.Add(tile);
        }

        // The chain was built target-first, so it is reversed into from..target order.
        for (int i = back.Count - 1; i >= 0; i--) route.Add(back[i]);
        return true;
    }
}
