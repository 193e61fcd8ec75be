/*
 * Sorts dungeon tiles into rooms and hallways, and tests whether a tile holds an interior
 * entrance. Classify answers from the prefab name when the heuristic is allowed and the name
 * settles it. Otherwise it falls back to a test on the bounds and used doorways. Results are
 * cached in a static dictionary only in heuristic mode. PlacementValidator works on its own, using
 * only the tile bounds and the entrance points it is given.
 */
using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement
{
    internal enum TileRoomKind
    {
        Unknown,
        Room,
        Hallway
    }

    internal readonly struct TileRoomVerdict
    {
        internal readonly TileRoomKind Kind;

        internal TileRoomVerdict(TileRoomKind kind)
        {
            Kind = kind;
        }

        internal bool IsRoom => Kind == TileRoomKind.Room;
    }

    /// <summary>
    /// Tells rooms from hallways by the tile's shape: a hallway is narrow, or long and thin with
    /// doors at both ends. With the prefab heuristic, a tile whose prefab name says hall or
    /// corridor is a hallway and one that says room is a room. Verdicts are kept until the run
    /// state is reset.
    /// </summary>
    internal static class TileRoomClassifierRuntime
    {
        private const float HallwayMaxWidthMeters = 4f;
        private const float HallwayMinAspect = 2.5f;

        /// <summary>
        /// Only calls with allowPrefabHeuristic true read or fill this, so shape-only calls always
        /// recompute and never see a verdict cached under the heuristic.
        /// </summary>
        private static readonly Dictionary<Tile, TileRoomVerdict> Verdicts = new Dictionary<Tile, TileRoomVerdict>();

        internal static bool IsRoom(Tile tile, bool allowPrefabHeuristic) => Classify(tile, allowPrefabHeuristic).IsRoom;

        internal static TileRoomVerdict Classify(Tile tile, bool allowPrefabHeuristic)
        {
            // A missing tile gets Unknown, which IsRoom reports as not a room.
            if (tile == null)
            {
                return new TileRoomVerdict(TileRoomKind.Unknown);
            }

            if (allowPrefabHeuristic && Verdicts.TryGetValue(tile, out TileRoomVerdict known))
            {
                return known;
            }

            TileRoomKind kind = allowPrefabHeuristic ? KindFromName(tile.name) : TileRoomKind.Unknown;
            if (kind == TileRoomKind.Unknown)
            {
                // This shape test runs when the name gives no answer or the heuristic is off. A 3
                // x 12 m tile is a hallway because 3 < 4. A 6 x 16 m tile with two used doorways
                // is one too (16 / 6 ≈ 2.67 ≥ 2.5), but with one doorway it is a room.
                Vector3 size = tile.Bounds.size;
                float narrow = Mathf.Min(size.x, size.z);
                float wide = Mathf.Max(size.x, size.z);
                int doorways = tile.UsedDoorways != null ? tile.UsedDoorways.Count : 0;
                // The 0.01 floor keeps the aspect finite when the bounds are flat on one
                // horizontal axis.
                bool hallway = narrow < HallwayMaxWidthMeters
                    || (doorways >= 2 && wide / Mathf.Max(0.01f, narrow) >= HallwayMinAspect);
                kind = hallway ? TileRoomKind.Hallway : TileRoomKind.Room;
            }

            var verdict = new TileRoomVerdict(kind);
            if (allowPrefabHeuristic)
            {
                Verdicts[tile] = verdict;
            }

            return verdict;
        }

        internal static void ResetRunState()
        {
            Verdicts.Clear();
        }

        private static TileRoomKind KindFromName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return TileRoomKind.Unknown;
            }

            // Hallway words are checked first, so a name containing both hall and room counts as a
            // hallway.
            if (name.IndexOf("hall", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("corridor", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return TileRoomKind.Hallway;
            }

            return name.IndexOf("room", StringComparison.OrdinalIgnoreCase) >= 0 ? TileRoomKind.Room : TileRoomKind.Unknown;
        }
    }

    internal static class PlacementValidator
    {
        private const float EntranceBoundsMarginMeters = 1f;

        /// <summary>
        /// True when one of the interior entrances stands inside the tile.
        /// </summary>
        internal static bool IsEntranceTile(Tile tile, IReadOnlyList<Vector3> entrances)
        {
            if (tile == null || entrances == null)
            {
                return false;
            }

            Bounds bounds = tile.Bounds;
            // Expand grows the size by the amount, so each face moves out 0.5 m.
            bounds.Expand(EntranceBoundsMarginMeters);
            for (int i = 0; i < entrances.Count; i++)
            {
                if (bounds.Contains(entrances[i]))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
