using System.Collections.Generic;
using DunGen;
using TelviVia.Facility.Interior.Placement;
using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Facility.Interior
{
    /// <summary>
    /// Entrance, floor and reachability queries shared by the interior placers. Path results are
    /// cached per round; ResetRunState clears them together with the query counters.
    /// </summary>
    internal static class InteriorAnchorService
    {
        private const float FloorProbeAbove = 0.5f;
        private const float FloorProbeDepth = 6f;
        private const float NavSampleRadius = 2f;
        /// <summary>
        /// A proximity-guarded tile must sit at least this far (horizontally) from every entrance.
        /// </summary>
        private const float ProximityGuardMeters = 20f;

        private static readonly Dictionary<Tile, bool> ReachableTiles = new Dictionary<Tile, bool>();
        private static readonly NavMeshPath ScratchPath = new NavMeshPath();
        private static List<Vector3> _entrances;
        private static int _physicsQueries;
        private static int _pathCalculations;
        private static int _reachabilityEvaluated;
        private static int _reachabilityReachable;

        /// <summary>
        /// True once this round's interior entrances have been found and at least one of them
        /// sits on the navmesh, so path answers are meaningful.
        /// </summary>
        internal static bool AreEntranceAnchorsValidated { get; private set; }

        internal static void RecordPhysicsQuery(int count = 1) => _physicsQueries += count;

        internal static void RecordNavMeshPathCalculation() => _pathCalculations++;

        internal static void ResetRunState()
        {
            ReachableTiles.Clear();
            TileRoomClassifierRuntime.ResetRunState();
            _entrances = null;
            AreEntranceAnchorsValidated = false;
            _physicsQueries = 0;
            _pathCalculations = 0;
            _reachabilityEvaluated = 0;
            _reachabilityReachable = 0;
        }

        internal static void GetEntranceReachabilityTally(out int evaluated, out int reachable)
        {
            evaluated = _reachabilityEvaluated;
            reachable = _reachabilityReachable;
        }

        /// <summary>
        /// Floor points of the interior side of every entrance, cached for the round. A fresh copy
        /// is returned, so callers may keep or change it.
        /// </summary>
        internal static List<Vector3> GetInteriorEntrancePositions()
        {
            if (_entrances == null || _entrances.Count == 0)
            {
                var found = new List<Vector3>();
                bool anyOnNavMesh = false;
                foreach (EntranceTeleport entrance in Object.FindObjectsOfType<EntranceTeleport>())
                {
                    // The interior teleport is the one that does not lead into the building.
                    if (entrance == null || entrance.isEntranceToBuilding)
                    {
                        continue;
                    }

                    Vector3 floor = ResolveFloorPosition(entrance.transform.position);
                    found.Add(floor);
                    anyOnNavMesh |= NavMesh.SamplePosition(floor, out _, NavSampleRadius, NavMesh.AllAreas);
                }

                _entrances = found;
                AreEntranceAnchorsValidated = anyOnNavMesh;
            }

            return new List<Vector3>(_entrances);
        }

        internal static Vector3 ResolveFloorPosition(Vector3 position)
        {
            return TryResolveFloorPosition(position, out Vector3 floor) ? floor : position;
        }

        /// <summary>
        /// Casts down from just above the point; without a hit it falls back to the nearest
        /// navmesh point. On failure floor is the point itself.
        /// </summary>
        internal static bool TryResolveFloorPosition(Vector3 position, out Vector3 floor)
        {
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            RecordPhysicsQuery();
            if (Physics.Raycast(position + Vector3.up * FloorProbeAbove, Vector3.down, out RaycastHit hit, FloorProbeDepth, mask, QueryTriggerInteraction.Ignore))
            {
                floor = hit.point;
                return true;
            }

            if (NavMesh.SamplePosition(position, out NavMeshHit navHit, NavSampleRadius, NavMesh.AllAreas))
            {
                floor = navHit.position;
                return true;
            }

            floor = position;
            return false;
        }

        /// <summary>
        /// Shortest complete navmesh path from any interior entrance to the point.
        /// </summary>
        internal static bool TryGetEntrancePathDistance(Vector3 position, out float distance)
        {
            distance = float.PositiveInfinity;
            return TryGetEntrancePathDistance(position, ref distance, GetInteriorEntrancePositions());
        }

        /// <summary>
        /// Shortest complete navmesh path from any of the given origins; distance is left as it
        /// was when no origin has a complete path.
        /// </summary>
        internal static bool TryGetEntrancePathDistance(Vector3 position, ref float distance, IReadOnlyList<Vector3> from)
        {
            bool found = false;
            float best = float.PositiveInfinity;
            if (from != null)
            {
                for (int i = 0; i < from.Count; i++)
                {
                    if (TryPathLength(from[i], position, out float length) && length < best)
                    {
                        best = length;
                        found = true;
                    }
                }
            }

            _reachabilityEvaluated++;
            if (found)
            {
                _reachabilityReachable++;
                distance = best;
            }

            return found;
        }

        internal static float EstimateNearestPathDistance(IReadOnlyList<Vector3> entrances, Vector3 position)
        {
            float distance = float.PositiveInfinity;
            // Without a complete path the straight-line distance is the estimate.
            return TryGetEntrancePathDistance(position, ref distance, entrances)
                ? distance
                : EstimateNearestHorizontalDistance(entrances, position);
        }

        internal static float EstimateNearestHorizontalDistance(IReadOnlyList<Vector3> entrances, Vector3 position)
        {
            float best = float.PositiveInfinity;
            if (entrances == null)
            {
                return best;
            }

            for (int i = 0; i < entrances.Count; i++)
            {
                Vector3 delta = entrances[i] - position;
                delta.y = 0f;
                best = Mathf.Min(best, delta.magnitude);
            }

            return best;
        }

        /// <summary>
        /// The closest entrance to the point, or the point itself when there are none.
        /// </summary>
        internal static Vector3 GetNearestEntrancePoint(IReadOnlyList<Vector3> entrances, Vector3 position)
        {
            Vector3 nearest = position;
            float best = float.PositiveInfinity;
            if (entrances == null)
            {
                return nearest;
            }

            for (int i = 0; i < entrances.Count; i++)
            {
                float distance = (entrances[i] - position).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    nearest = entrances[i];
                }
            }

            return nearest;
        }

        internal static float EstimateTileEntrancePathDistance(Tile tile, IReadOnlyList<Vector3> entrances)
        {
            return tile == null
                ? float.PositiveInfinity
                : EstimateNearestPathDistance(entrances, ResolveFloorPosition(tile.Bounds.center));
        }

        internal static bool IsTileReachableFromEntrance(Tile tile, IReadOnlyList<Vector3> entrances)
        {
            if (tile == null)
            {
                return false;
            }

            if (!ReachableTiles.TryGetValue(tile, out bool reachable))
            {
                float distance = float.PositiveInfinity;
                reachable = TryGetEntrancePathDistance(ResolveFloorPosition(tile.Bounds.center), ref distance, entrances);
                ReachableTiles[tile] = reachable;
            }

            return reachable;
        }

        /// <summary>
        /// Lifts are not part of the navmesh, so a complete walking path from an entrance is a
        /// route that needs no lift ride.
        /// </summary>
        internal static bool IsTileReachableWithoutLift(Tile tile, IReadOnlyList<Vector3> entrances)
        {
            return IsTileReachableFromEntrance(tile, entrances);
        }

        internal static float GetTileArea(Tile tile)
        {
            if (tile == null)
            {
                return 0f;
            }

            Vector3 size = tile.Bounds.size;
            return size.x * size.z;
        }

        /// <summary>
        /// How far the tile lies from the interior entrances, by path where one exists.
        /// </summary>
        internal static float GetTileDepth(Tile tile)
        {
            float distance = EstimateTileEntrancePathDistance(tile, GetInteriorEntrancePositions());
            return float.IsInfinity(distance) ? 0f : distance;
        }

        internal static bool IsTileExcludedFromPlacement(Tile tile)
        {
            return InteriorPlacementService.IsTileExcludedFromPlacement(tile);
        }

        /// <summary>
        /// Picks the deepest reachable, placeable tile of the current dungeon that suits the
        /// profile. The selection is left unchanged when none qualifies.
        /// </summary>
        internal static bool TryGetInteriorTile(InteriorSelectionProfile profile, ref InteriorTileSelection selection)
        {
            Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            if (dungeon == null || dungeon.AllTiles == null)
            {
                return false;
            }

            List<Vector3> entrances = GetInteriorEntrancePositions();
            Tile best = null;
            float bestDepth = float.NegativeInfinity;
            foreach (Tile tile in dungeon.AllTiles)
            {
                if (tile == null || IsTileExcludedFromPlacement(tile) || !IsTileReachableFromEntrance(tile, entrances))
                {
                    continue;
                }

                Vector3 floor = ResolveFloorPosition(tile.Bounds.center);
                if (profile == InteriorSelectionProfile.ProximityGuarded
                    && EstimateNearestHorizontalDistance(entrances, floor) < ProximityGuardMeters)
                {
                    continue;
                }

                float depth = EstimateTileEntrancePathDistance(tile, entrances);
                if (depth > bestDepth)
                {
                    bestDepth = depth;
                    best = tile;
                }
            }

            if (best == null)
            {
                return false;
            }

            selection = new InteriorTileSelection(best, ResolveFloorPosition(best.Bounds.center));
            return true;
        }

        private static bool TryPathLength(Vector3 from, Vector3 to, out float length)
        {
            length = 0f;
            RecordNavMeshPathCalculation();
            if (!NavMesh.SamplePosition(from, out NavMeshHit start, NavSampleRadius, NavMesh.AllAreas)
                || !NavMesh.SamplePosition(to, out NavMeshHit end, NavSampleRadius, NavMesh.AllAreas)
                || !NavMesh.CalculatePath(start.position, end.position, NavMesh.AllAreas, ScratchPath)
                || ScratchPath.status != NavMeshPathStatus.PathComplete)
            {
                return false;
            }

            Vector3[] corners = ScratchPath.corners;
            for (int i = 1; i < corners.Length; i++)
            {
                length += Vector3.Distance(corners[i - 1], corners[i]);
            }

            return true;
        }
    }

    /// <summary>
    /// How TryGetInteriorTile chooses: ProximityGuarded keeps away from the entrances.
    /// </summary>
    internal enum InteriorSelectionProfile
    {
        ProximityGuarded
    }

    /// <summary>
    /// A chosen interior tile with its resolved floor point and orientation.
    /// </summary>
    internal readonly struct InteriorTileSelection
    {
        internal readonly Tile Tile;
        internal readonly Vector3 FloorPosition;

        internal InteriorTileSelection(Tile tile, Vector3 floorPosition)
        {
            Tile = tile;
            FloorPosition = floorPosition;
        }

        internal string TileName => Tile != null ? Tile.name : "<null>";
        internal Bounds Bounds => Tile != null ? Tile.Bounds : default;
        internal Quaternion Rotation => Tile != null ? Tile.transform.rotation : Quaternion.identity;
    }
}
