/*
 * Runs the fixture search as a coroutine that the caller must step, reporting through onComplete
 * with (false, null) when the request or dungeon is missing or nothing fits, and with a plan on
 * the first success. TryBuildPlanBudgeted ranks tiles with RankCandidates, builds each tile's
 * clearance grid step by step, and asks TryFindPose for a pose. TryFindPose scans clear rectangles
 * through the prefix-sum helpers in PlacementGridMath. It hands the best-scoring rectangle to
 * TryBuildPose, which checks it against walls, floor, navmesh and existing fixture reservations.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using DunGen;
using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Facility.Interior.Placement
{
    /// <summary>
    /// Plans one fixture pose in the current facility. Tiles are ranked deepest first, each
    /// candidate is scanned with a TileClearanceGrid, and the best clear rectangle of the first tile
    /// that holds the footprint with its clearances wins. A strict pass (strict room size) runs before a relaxed
    /// one; fixture spacing applies to both unless the request turns it off. The search is a
    /// coroutine that hands back the frame whenever the caller's shouldYield says so.
    /// </summary>
    internal static class InteriorPlacementService
    {
        /// <summary>
        /// Added to the fixture's BackPlaneOffset to set how far behind the pivot the wall ray
        /// reaches; an offset of 0.25 gives a 1.0 m ray.
        /// </summary>
        private const float WallProbeMeters = 0.75f;
        /// <summary>
        /// Search radius for snapping the interaction point onto the navmesh.
        /// </summary>
        private const float InteractionNavRadiusMeters = 1f;

        /// <summary>
        /// Rejects null or inactive tiles and tiles whose bounds have no extent on x or z;
        /// RankCandidates applies this before any other filter.
        /// </summary>
        internal static bool IsTileExcludedFromPlacement(Tile tile)
        {
            if (tile == null || !tile.gameObject.activeInHierarchy)
            {
                return true;
            }

            Vector3 size = tile.Bounds.size;
            return size.x <= 0f || size.z <= 0f;
        }

        /// <summary>
        /// Smallest floor area, in square metres, a tile must have for the role.
        /// </summary>
        internal static float MinAreaForRole(InteriorPlacementRole role, bool useStrictMinimum)
        {
            float strict;
            switch (role)
            {
                case InteriorPlacementRole.LargeBackWall:
                    strict = 48f;
                    break;
                case InteriorPlacementRole.ShadowRaidContainer:
                    strict = 64f;
                    break;
                case InteriorPlacementRole.FloorStack:
                    strict = 40f;
                    break;
                case InteriorPlacementRole.DefuseContainer:
                    strict = 24f;
                    break;
                default:
                    strict = 16f;
                    break;
            }

            // The relaxed pass halves the strict minimum: LargeBackWall needs 48 m² strict and 24
            // m² relaxed, and OperationalInteractable falls to the default of 16 and then 8.
            return useStrictMinimum ? strict : strict * 0.5f;
        }

        /// <summary>
        /// With a null shouldYield the search never hands back the frame and finishes in one step.
        /// </summary>
        internal static IEnumerator TryBuildPlanBudgeted(
            InteriorPlacementRequest request,
            Action<bool, InteriorPlacementPlan> onComplete,
            Func<bool> shouldYield)
        {
            Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            if (request == null || dungeon == null || dungeon.AllTiles == null)
            {
                onComplete?.Invoke(false, null);
                yield break;
            }

            // Entrance positions are read once and serve both passes, for entrance-tile filtering,
            // reachability and depth.
            List<Vector3> entrances = InteriorAnchorService.GetInteriorEntrancePositions();
            // The grid needs headroom for the fixture plus its lift; a 2.0 m tall footprint raised
            // 0.1 m needs 2.1 m.
            var settings = new TileClearanceGridSettings
            {
                MinCeilingMeters = request.Footprint.Size.y + request.Footprint.VerticalOffset,
                FrameBudgetMilliseconds = 1d
            };

            // Pass 0 ranks tiles with the strict area and the important-room rule, and pass 1
            // re-ranks them with half the area and without that rule.
            for (int pass = 0; pass < 2; pass++)
            {
                bool strict = pass == 0;
                List<Tile> candidates = RankCandidates(dungeon, request, entrances, strict);
                for (int c = 0; c < candidates.Count; c++)
                {
                    Tile tile = candidates[c];
                    var grid = new TileClearanceGrid();
                    // A fresh stopwatch per tile is what Build measures its per-step budget
                    // against.
                    var frame = Stopwatch.StartNew();
                    IEnumerator build = TileClearanceGrid.Build(tile, settings, request.RequireWallContact, frame, grid);
                    // Build is stepped to the end here and its own yielded values are dropped;
                    // only the caller's shouldYield decides when the frame is handed back.
                    while (build.MoveNext())
                    {
                        if (shouldYield != null && shouldYield())
                        {
                            yield return null;
                        }
                    }

                    // The first tile in ranked order that yields a pose wins, so the ranking alone
                    // decides which tile is used; later tiles are never scanned.
                    if (TryFindPose(request, grid, strict, out PlacementPose pose))
                    {
                        onComplete?.Invoke(true, new InteriorPlacementPlan { Pose = pose, FallbackTier = strict ? "strict" : "relaxed" });
                        yield break;
                    }

                    // Also yields between tiles, so a long run of tiles with no fit does not pile
                    // into one frame.
                    if (shouldYield != null && shouldYield())
                    {
                        yield return null;
                    }
                }
            }

            // Reached only after both passes found no pose on any candidate.
            onComplete?.Invoke(false, null);
        }

        /// <summary>
        /// Filters the dungeon's tiles, scores survivors by entrance path depth, sorts highest
        /// first and rotates the order by VariantIndex.
        /// </summary>
        private static List<Tile> RankCandidates(Dungeon dungeon, InteriorPlacementRequest request, List<Vector3> entrances, bool strict)
        {
            float minArea = MinAreaForRole(request.Role, strict);
            var ranked = new List<KeyValuePair<Tile, float>>();
            foreach (Tile tile in dungeon.AllTiles)
            {
                // Entrance tiles are kept only when the request allows the entrance room.
                if (IsTileExcludedFromPlacement(tile)
                    || (request.ExcludedTiles != null && request.ExcludedTiles.Contains(tile))
                    || InteriorAnchorService.GetTileArea(tile) < minArea
                    || (!request.AllowEntranceRoom && PlacementValidator.IsEntranceTile(tile, entrances)))
                {
                    continue;
                }

                TileRoomVerdict verdict = TileRoomClassifierRuntime.Classify(tile, true);
                if (request.DisallowHallway && verdict.Kind == TileRoomKind.Hallway)
                {
                    continue;
                }

                // The important-room requirement holds only in the strict pass, so the relaxed
                // pass can fall back to non-room tiles.
                if (request.RequireImportantRoomWhenReviewed && strict && !verdict.IsRoom)
                {
                    continue;
                }

                // Unreachable tiles are dropped even when only reachability is judged.
                if (!InteriorAnchorService.IsTileReachableFromEntrance(tile, entrances))
                {
                    continue;
                }

                // With EntranceReachabilityOnly the depth stays 0 and MinEntranceDistance is never
                // checked, so every tile ties apart from the room bonus.
                float depth = 0f;
                if (!request.EntranceReachabilityOnly)
                {
                    depth = InteriorAnchorService.EstimateTileEntrancePathDistance(tile, entrances);
                    if (depth < request.MinEntranceDistance)
                    {
                        continue;
                    }
                }

                // Rooms rank ahead of other tiles when the request prefers them.
                float score = depth + (request.PreferImportantRoom && verdict.IsRoom ? 1000f : 0f);
                // For example, a room 30 m deep scores 1030 and outranks a non-room 80 m deep.
                ranked.Add(new KeyValuePair<Tile, float>(tile, score));
            }

            ranked.Sort((a, b) => b.Value.CompareTo(a.Value));
            var tiles = new List<Tile>(ranked.Count);
            // Rotates the ranked order; with 5 tiles and VariantIndex 7 the offset is 2, so the
            // third-best tile comes first and the list wraps round, and a negative index uses its
            // absolute value.
            int offset = ranked.Count > 0 ? Mathf.Abs(request.VariantIndex) % ranked.Count : 0;
            for (int i = 0; i < ranked.Count; i++)
            {
                tiles.Add(ranked[(i + offset) % ranked.Count].Key);
            }

            return tiles;
        }

        /// <summary>
        /// Looks for a clear rectangle holding the footprint, its front clearance and (when asked)
        /// its body clearance. Wall fixtures take rectangles along the grid's edge with their back
        /// to it; free-standing ones take the clear rectangle closest to the tile centre.
        /// </summary>
        private static bool TryFindPose(InteriorPlacementRequest request, TileClearanceGrid grid, bool strict, out PlacementPose pose)
        {
            pose = null;
            if (!PlacementGridScan.TryBuildClearMask(grid, out bool[] clear))
            {
                return false;
            }

            FixtureFootprint footprint = request.Footprint;
            float cell = TileClearanceGrid.CellSizeMeters;
            // Body clearance is split half per side; the rectangle widens by the margin on both
            // sides but deepens by it only once.
            float margin = request.RequireBodyClearance ? footprint.BodyClearance * 0.5f : 0f;
            int widthCells = Mathf.Max(1, Mathf.CeilToInt((footprint.Size.x + margin * 2f) / cell));
            // With 0.5 m cells, a 1.2 × 0.6 m footprint with 1.0 m front clearance and 0.4 m body
            // clearance needs (1.2+0.4)/0.5 → 4 cells wide and (0.6+1.0+0.2)/0.5 → 4 cells deep.
            int depthCells = Mathf.Max(1, Mathf.CeilToInt((footprint.Size.z + footprint.FrontClearance + margin) / cell));
            int cellsX = grid.CellsX;
            int cellsZ = grid.CellsZ;
            // One extra row and column, as FillClearSums expects, so a clear count needs no bounds
            // checks.
            var sums = new int[(cellsX + 1) * (cellsZ + 1)];
            PlacementGridMath.FillClearSums(clear, cellsX, cellsZ, sums);

            float bestScore = float.NegativeInfinity;
            for (int quadrant = 0; quadrant < 4; quadrant++)
            {
                if (!PlacementGridMath.TryQuadrantRect(quadrant, widthCells, depthCells, cellsX, cellsZ, out int rectW, out int rectH))
                {
                    continue;
                }

                // Quadrant q faces the fixture along +i, +j, -i or -j (0 to 3); its back is the
                // opposite side of the rectangle.
                int dirI = quadrant == 0 ? 1 : quadrant == 2 ? -1 : 0;
                int dirJ = quadrant == 1 ? 1 : quadrant == 3 ? -1 : 0;
                // Tries every origin at which the rectangle fits wholly inside the grid.
                for (int j0 = 0; j0 + rectH <= cellsZ; j0++)
                {
                    for (int i0 = 0; i0 + rectW <= cellsX; i0++)
                    {
                        // A wall fixture's back side must lie on the grid edge; a fixture facing
                        // +i needs i0 of 0.
                        if (request.RequireWallContact && !BacksOntoGridEdge(dirI, dirJ, i0, j0, rectW, rectH, cellsX, cellsZ))
                        {
                            continue;
                        }

                        // The rectangle is used only if every cell in it is clear.
                        if (PlacementGridMath.CountClear(sums, cellsX, i0, j0, rectW, rectH) != rectW * rectH)
                        {
                            continue;
                        }

                        float centerI = i0 + rectW * 0.5f;
                        float centerJ = j0 + rectH * 0.5f;
                        // Wall fixtures get weight 0, so only the clear fraction of the ring
                        // around them (0 to 1) counts; free-standing ones lose 1 per metre off
                        // centre, so 2 m off with a 0.75 ring scores -1.25.
                        float score = PlacementGridMath.CenteringScore(request.RequireWallContact ? 0f : 1f, centerI, centerJ, cellsX * 0.5f, cellsZ * 0.5f, cell)
                            + PlacementGridMath.MeasureBorderClearFraction(clear, cellsX, cellsZ, i0, j0, rectW, rectH);
                        // The score is compared before the physics and navmesh checks run, and an
                        // equal score keeps the earlier rectangle.
                        if (score <= bestScore)
                        {
                            continue;
                        }

                        // A rectangle that fails a world check is skipped and the scan goes on, so
                        // the result is the best rectangle that also passes them.
                        if (!TryBuildPose(request, grid, strict, quadrant, dirI, dirJ, i0, j0, rectW, rectH, out PlacementPose candidate))
                        {
                            continue;
                        }

                        bestScore = score;
                        pose = candidate;
                    }
                }
            }

            return pose != null;
        }

        /// <summary>
        /// The back is the side opposite the facing direction; the last line covers facing -j
        /// (quadrant 3).
        /// </summary>
        private static bool BacksOntoGridEdge(int dirI, int dirJ, int i0, int j0, int rectW, int rectH, int cellsX, int cellsZ)
        {
            if (dirI > 0) return i0 == 0;
            if (dirI < 0) return i0 + rectW == cellsX;
            if (dirJ > 0) return j0 == 0;
            return j0 + rectH == cellsZ;
        }

        private static bool TryBuildPose(
            InteriorPlacementRequest request,
            TileClearanceGrid grid,
            bool strict,
            int quadrant,
            int dirI,
            int dirJ,
            int i0,
            int j0,
            int rectW,
            int rectH,
            out PlacementPose pose)
        {
            pose = null;
            FixtureFootprint footprint = request.Footprint;
            float cell = TileClearanceGrid.CellSizeMeters;
            // Grid axes give the world facing; quadrant 2 faces -Right.
            Vector3 forward = (grid.Right * dirI + grid.Forward * dirJ).normalized;
            // The depth runs along the facing, which is i for quadrants 0 and 2.
            float rectDepth = (dirI != 0 ? rectW : rectH) * cell;

            // The body sits at the back of the rectangle; the front clearance lies ahead of it.
            Vector3 rectCenter = grid.GridPoint(i0 + rectW * 0.5f, j0 + rectH * 0.5f);
            Vector3 back = rectCenter - forward * (rectDepth * 0.5f);
            // A wall fixture's pivot sits BackPlaneOffset in front of the back edge, and a
            // free-standing one's sits half its depth in.
            Vector3 position = back + forward * (request.RequireWallContact ? footprint.BackPlaneOffset : footprint.Size.z * 0.5f);
            Quaternion rotation = Quaternion.LookRotation(forward, Vector3.up);
            Vector3 wallNormal = Vector3.zero;

            if (request.RequireWallContact)
            {
                // Falls back to every layer when there is no StartOfRound instance.
                int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
                // The ray starts at half the fixture's height but no lower than 0.5 m, so a 2.4 m
                // fixture probes at 1.2 m.
                Vector3 probe = position + Vector3.up * Mathf.Max(0.5f, footprint.Size.y * 0.5f);
                InteriorAnchorService.RecordPhysicsQuery();
                // The ray is cast backwards from the pivot, and a pose with no wall in reach is
                // rejected.
                if (!Physics.Raycast(probe, -forward, out RaycastHit wall, footprint.BackPlaneOffset + WallProbeMeters, mask, QueryTriggerInteraction.Ignore))
                {
                    return false;
                }

                wallNormal = wall.normal;
            }

            // Fails when no floor is found below a point half a metre above the pivot.
            if (request.RequireFloorContact && !InteriorAnchorService.TryResolveFloorPosition(position + Vector3.up * 0.5f, out Vector3 floor))
            {
                return false;
            }

            // The use point sits past the fixture's front face by half the front clearance, at
            // least 0.5 m; a 0.6 m deep body with 1.6 m clearance puts it 1.1 m ahead of the
            // pivot.
            Vector3 interaction = position + forward * (footprint.Size.z * 0.5f + Mathf.Max(0.5f, footprint.FrontClearance * 0.5f));
            if (request.RequireReachableInteractionPoint)
            {
                // Snapped onto the navmesh within 1 m, or the pose is rejected.
                if (!NavMesh.SamplePosition(interaction, out NavMeshHit navHit, InteractionNavRadiusMeters, NavMesh.AllAreas))
                {
                    return false;
                }

                interaction = navHit.position;
            }

            if (request.RequireFixtureSeparation && request.MinSeparationFromOtherFixturesMeters > 0f)
            {
                float nearest = FixtureReservationRegistry.GetNearestReservationCenterDistance(position);
                // A negative distance is taken as nothing reserved, so the spacing rule is
                // skipped.
                if (nearest >= 0f && nearest < request.MinSeparationFromOtherFixturesMeters)
                {
                    return false;
                }
            }

            // Overlapping an already reserved footprint rejects the pose whatever the spacing
            // settings.
            if (FixtureReservationRegistry.TryGetConflict(footprint, position, rotation, out _))
            {
                return false;
            }

            // Source records role and quadrant, as in "interior-planner:FloorStack:q1".
            pose = new PlacementPose
            {
                Tile = grid.Tile,
                Position = position,
                Rotation = rotation,
                Forward = forward,
                WallNormal = wallNormal,
                InteractionPoint = interaction,
                Source = "interior-planner:" + request.Role + ":q" + quadrant
            };
            return true;
        }
    }
}
