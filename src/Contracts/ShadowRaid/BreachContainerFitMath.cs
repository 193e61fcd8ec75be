using System;
using System.Collections.Generic;
using TelviVia.Facility.Interior.Placement;

namespace TelviVia.Contracts.ShadowRaid
{
    /// <summary>
    /// Doorway position in cell units; fractional values are allowed, and NearestTraversableAnchor
    /// centres a route footprint on this point. The explicit interface members expose the same
    /// values, and At builds a new cell from coordinates.
    /// </summary>
    internal readonly struct BreachContainerDoorwayCell :
        IPlacementDoorwayCell<BreachContainerDoorwayCell>
    {
        internal readonly float I;
        internal readonly float J;

        internal BreachContainerDoorwayCell(float i, float j)
        {
            I = i;
            J = j;
        }

        float IPlacementDoorwayCell<BreachContainerDoorwayCell>.I => I;
        float IPlacementDoorwayCell<BreachContainerDoorwayCell>.J => J;
        BreachContainerDoorwayCell IPlacementDoorwayCell<BreachContainerDoorwayCell>.At(float i, float j)
            => new BreachContainerDoorwayCell(i, j);
    }

    /// <summary>
    /// Pure, deterministic tile-interior math for Breach Container placement. It
    /// reasons only in tile cell coordinates.
    ///
    /// The container is a body plus, at one end, an open door strip. Together they
    /// occupy one axis-aligned rectangle, which must be entirely clear.
    ///
    /// Connectivity invariant. Every doorway anchor that was connected before
    /// placement must still be connected after placement, and the door strip must
    /// stay reachable from the doorways.
    /// </summary>
    internal static class BreachContainerFitMath
    {
        /// <summary>
        /// Weights summed by ScoreCandidate. The centering weight goes to
        /// PlacementGridMath.CenteringScore together with cellSizeMeters; PreferredSizeBonus is
        /// added only for the first entry of the body length list.
        /// </summary>
        internal const float CenteringWeightPerMeter = 1f;
        internal const float DoorwayFacingWeight = 1.5f;
        internal const float BorderClearWeight = 3f;
        internal const float PreferredSizeBonus = 1.5f;

        /// <summary>
        /// Returns the highest-scoring candidate; on equal scores the one found first is kept, so
        /// earlier lengths, lower quadrants and lower origins win ties. Invalid grid or size input
        /// returns the default candidate without searching. A null or empty doorway list turns
        /// route checks off and leaves RouteClearanceCells at 0.
        /// </summary>
        internal static BreachContainerFitCandidate FindBestFit(
            bool[] clear, int cellsX, int cellsZ, int widthCells,
            IReadOnlyList<int> bodyLengthCellsPreferredFirst, int stripCells,
            float cellSizeMeters, IReadOnlyList<BreachContainerDoorwayCell> doorways,
            int routeClearanceCells)
        {
            BreachContainerFitCandidate best = default;
            if (clear == null || cellsX <= 0 || cellsZ <= 0 || clear.Length < cellsX * cellsZ)
            {
                return best;
            }

            // stripCells may be 0, giving a body with no door strip; DrillFaceReachable then
            // passes the candidate without a reachability flood.
            if (widthCells <= 0 || stripCells < 0 || bodyLengthCellsPreferredFirst == null)
            {
                return best;
            }

            // One extra row and column for the table FillClearSums fills; it is built once and
            // read by every CountClear call for all candidates and floods.
            int[] sums = new int[(cellsX + 1) * (cellsZ + 1)];
            PlacementGridMath.FillClearSums(clear, cellsX, cellsZ, sums);
            float tileCenterI = cellsX * 0.5f;
            float tileCenterJ = cellsZ * 0.5f;

            int cellCount = cellsX * cellsZ;
            // Search buffers are allocated once per call and shared by every flood; they stay null
            // without doorways because only route checks read them.
            byte[] visited = null;
            int[] queue = null;
            int[] baseAnchors = null;
            int[] anchors = null;
            bool routeChecks = doorways != null && doorways.Count > 0;
            int clearance = 1;
            bool baseConnected = false;
            if (routeChecks)
            {
                visited = new byte[cellCount];
                queue = new int[cellCount];
                baseAnchors = new int[doorways.Count];
                anchors = new int[doorways.Count];
                // Chooses the largest workable clearance, stores each doorway's pre-placement
                // anchor in baseAnchors, and reports whether those anchors were already connected.
                clearance = ResolveRouteClearance(
                    sums, cellsX, cellsZ, routeClearanceCells, doorways,
                    visited, queue, baseAnchors, out baseConnected);
            }

            int rectW = 0;
            int rectH = 0;
            for (int sizeIndex = 0; sizeIndex < bodyLengthCellsPreferredFirst.Count; sizeIndex++)
            {
                int lengthCells = bodyLengthCellsPreferredFirst[sizeIndex];
                if (lengthCells <= 0)
                {
                    continue;
                }

                // The placement rectangle spans body plus strip along the facing axis; length 4
                // with strip 1 gives 5 cells.
                int lengthAlongAxis = lengthCells + stripCells;
                // Only list index 0 earns the bonus; if that entry is skipped as non-positive, no
                // candidate gets it.
                float sizeBonus = sizeIndex == 0 ? PreferredSizeBonus : 0f;
                for (int quadrant = 0; quadrant < 4; quadrant++)
                {
                    // rectW is the extent along X and rectH along Z for this facing; a false
                    // return skips the facing.
                    if (!PlacementGridMath.TryQuadrantRect(
                            quadrant, widthCells, lengthAlongAxis, cellsX, cellsZ,
                            out rectW, out rectH))
                    {
                        continue;
                    }

                    for (int i0 = 0; i0 + rectH <= cellsZ; i0++)
                    {
                        for (int j0 = 0; j0 + rectW <= cellsX; j0++)
                        {
                            if (PlacementGridMath.CountClear(sums, cellsX, j0, i0, rectW, rectH) != rectW * rectH)
                            {
                                continue;
                            }

                            BreachContainerFitCandidate c = DescribeCandidate(
                                quadrant, sizeIndex, j0, i0, widthCells, lengthCells, stripCells);
                            ScoreCandidate(
                                ref c, clear, cellsX, cellsZ, j0, i0, rectW, rectH,
                                tileCenterI, tileCenterJ, cellSizeMeters, doorways, sizeBonus);

                            // Cheap score test first, so the flood-based route checks run only for
                            // a candidate that would replace the current best; <= keeps the
                            // earlier candidate on a tie.
                            if (best.HasFit && c.Score <= best.Score)
                            {
                                continue;
                            }

                            // A candidate that wins on score but cuts a route is dropped and best
                            // keeps its previous value.
                            if (routeChecks
                                && !RoutesSurvive(
                                    sums, cellsX, cellsZ, clearance, baseConnected, in c, doorways,
                                    visited, queue, baseAnchors, anchors))
                            {
                                continue;
                            }

                            c.RouteClearanceCells = routeChecks ? clearance : 0;
                            best = c;
                        }
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Turns a rectangle origin and facing into body and strip rectangles, the forward
        /// direction, the body centre and the centre of the face between body and strip. Example,
        /// quadrant 0, origin (3, 5), width 2, length 4, strip 1: body at (3, 5) sized 2 by 4,
        /// strip at (3, 9) sized 2 by 1, face centre (4, 9), body centre (4, 7). Quadrants 0 and 2
        /// lay the length along J, 1 and 3 along I.
        /// </summary>
        private static BreachContainerFitCandidate DescribeCandidate(
            int quadrant, int sizeIndex, int i0, int j0,
            int widthCells, int lengthCells, int stripCells)
        {
            bool horizontal = quadrant == 0 || quadrant == 2;
            int lengthAlongAxis = lengthCells + stripCells;
            var c = new BreachContainerFitCandidate
            {
                HasFit = true,
                SizeIndex = sizeIndex,
                Quadrant = quadrant,
                RectOriginI = i0,
                RectOriginJ = j0,
                RectWidth = horizontal ? widthCells : lengthAlongAxis,
                RectHeight = horizontal ? lengthAlongAxis : widthCells
            };

            float crossC = widthCells * 0.5f;
            float alongBody = lengthCells * 0.5f;
            switch (quadrant)
            {
                case 0: // body along +J; door strip at the front
                    c.ForwardI = 0f;
                    c.ForwardJ = 1f;
                    c.FaceCenterI = i0 + crossC;
                    c.FaceCenterJ = j0 + lengthCells;
                    c.BodyCenterI = i0 + crossC;
                    c.BodyCenterJ = j0 + alongBody;
                    SetRects(ref c, i0, j0, widthCells, lengthCells, i0, j0 + lengthCells, widthCells, stripCells);
                    break;
                case 1: // body along +I; door strip at the front
                    c.ForwardI = 1f;
                    c.ForwardJ = 0f;
                    c.FaceCenterI = i0 + lengthCells;
                    c.FaceCenterJ = j0 + crossC;
                    c.BodyCenterI = i0 + alongBody;
                    c.BodyCenterJ = j0 + crossC;
                    SetRects(ref c, i0, j0, lengthCells, widthCells, i0 + lengthCells, j0, stripCells, widthCells);
                    break;
                // Facing -J puts the strip at the rectangle origin and the body after it, so the
                // face lies stripCells in from the origin.
                case 2: // body along -J; door strip at the front
                    c.ForwardI = 0f;
                    c.ForwardJ = -1f;
                    c.FaceCenterI = i0 + crossC;
                    c.FaceCenterJ = j0 + stripCells;
                    c.BodyCenterI = i0 + crossC;
                    c.BodyCenterJ = j0 + stripCells + alongBody;
                    SetRects(ref c, i0, j0 + stripCells, widthCells, lengthCells, i0, j0, widthCells, stripCells);
                    break;
                // Catches quadrant 3 and any other value: facing -I with the strip at the low-I
                // end.
                default: // body along -I; door strip at the front
                    c.ForwardI = -1f;
                    c.ForwardJ = 0f;
                    c.FaceCenterI = i0 + stripCells;
                    c.FaceCenterJ = j0 + crossC;
                    c.BodyCenterI = i0 + stripCells + alongBody;
                    c.BodyCenterJ = j0 + crossC;
                    SetRects(ref c, i0 + stripCells, j0, lengthCells, widthCells, i0, j0, stripCells, widthCells);
                    break;
            }

            return c;
        }

        private static void SetRects(
            ref BreachContainerFitCandidate candidate,
            int bodyI, int bodyJ, int bodyW, int bodyH,
            int stripI, int stripJ, int stripW, int stripH)
        {
            candidate.BodyOriginI = bodyI;
            candidate.BodyOriginJ = bodyJ;
            candidate.BodyWidthCells = bodyW;
            candidate.BodyHeightCells = bodyH;
            candidate.StripOriginI = stripI;
            candidate.StripOriginJ = stripJ;
            candidate.StripWidthCells = stripW;
            candidate.StripHeightCells = stripH;
        }

        /// <summary>
        /// Score is the sum of four terms also stored on the candidate: CenteringScore of the body
        /// centre against the tile centre, the best doorway facing times 1.5, the border clear
        /// fraction of the full rectangle times 3, and the size bonus. Example: a border fraction
        /// of 0.5 adds 1.5. No term depends on route checks.
        /// </summary>
        private static void ScoreCandidate(
            ref BreachContainerFitCandidate candidate, bool[] clear,
            int cellsX, int cellsZ, int i0, int j0, int rectW, int rectH,
            float tileCenterI, float tileCenterJ, float cellSizeMeters,
            IReadOnlyList<BreachContainerDoorwayCell> doorways, float sizeBonus)
        {
            candidate.CenteringScore = PlacementGridMath.CenteringScore(
                CenteringWeightPerMeter,
                candidate.BodyCenterI, candidate.BodyCenterJ,
                tileCenterI, tileCenterJ, cellSizeMeters);

            float forwardness = PlacementGridMath.BestDoorwayFacing(
                doorways, candidate.BodyCenterI, candidate.BodyCenterJ,
                candidate.ForwardI, candidate.ForwardJ);
            candidate.DoorwayScore = DoorwayFacingWeight * forwardness;

            candidate.BorderScore = BorderClearWeight
                * MeasureBorderClearFraction(clear, cellsX, cellsZ, i0, j0, rectW, rectH);
            candidate.SizeBonus = sizeBonus;
            candidate.Score = candidate.CenteringScore + candidate.DoorwayScore
                + candidate.BorderScore + candidate.SizeBonus;
        }

        /// <summary>
        /// Forwards unchanged to PlacementGridMath; ScoreCandidate multiplies the result by
        /// BorderClearWeight.
        /// </summary>
        internal static float MeasureBorderClearFraction(
            bool[] clear, int cellsX, int cellsZ, int i0, int j0, int rectW, int rectH)
            => PlacementGridMath.MeasureBorderClearFraction(
                clear, cellsX, cellsZ, i0, j0, rectW, rectH);

        /// <summary>
        /// Tries clearances from the largest allowed down to 1 and returns the first at which every
        /// doorway has a traversable footprint in the empty tile. Example: requestedCells 3 on a 10
        /// by 8 tile starts at 3; a request of 0 or less still tries 1. baseConnected is true for a
        /// single doorway, otherwise whether a flood from the first anchor reaches the rest.
        /// </summary>
        private static int ResolveRouteClearance(
            int[] sums, int cellsX, int cellsZ, int requestedCells,
            IReadOnlyList<BreachContainerDoorwayCell> doorways,
            byte[] visited, int[] queue, int[] baseAnchors, out bool baseConnected)
        {
            int maxClearance = Math.Max(1, Math.Min(requestedCells, Math.Min(cellsX, cellsZ)));
            for (int clearance = maxClearance; clearance >= 1; clearance--)
            {
                bool allAnchored = true;
                // Stops at the first doorway with no anchor, so later entries keep values from the
                // previous clearance.
                for (int d = 0; d < doorways.Count && allAnchored; d++)
                {
                    baseAnchors[d] = NearestTraversableAnchor(
                        sums, cellsX, cellsZ, clearance, doorways[d].I, doorways[d].J, 0, 0, 0, 0);
                    allAnchored = baseAnchors[d] >= 0;
                }

                if (!allAnchored)
                {
                    continue;
                }

                baseConnected = true;
                if (doorways.Count >= 2)
                {
                    baseConnected = AnchorsConnected(
                        sums, cellsX, cellsZ, clearance, 0, 0, 0, 0,
                        baseAnchors, doorways.Count, visited, queue);
                }

                return clearance;
            }

            // Reached only when some doorway had no anchor even at clearance 1; its baseAnchors
            // entry is -1, so RoutesSurvive rejects every candidate.
            baseConnected = false;
            return 1;
        }

        /// <summary>
        /// Three checks on footprints of the chosen clearance: each doorway must find an anchor
        /// within clearance rings of its base anchor with the whole rectangle blocked; doorways
        /// connected before placement must stay connected; and the door strip must stay reachable.
        /// Doorways that were not connected beforehand need not become connected.
        /// </summary>
        private static bool RoutesSurvive(
            int[] sums, int cellsX, int cellsZ, int clearance, bool preserveConnectivity,
            in BreachContainerFitCandidate candidate,
            IReadOnlyList<BreachContainerDoorwayCell> doorways,
            byte[] visited, int[] queue, int[] baseAnchors, int[] anchors)
        {
            int rectI0 = candidate.RectOriginI;
            int rectJ0 = candidate.RectOriginJ;
            int rectW = candidate.RectWidth;
            int rectH = candidate.RectHeight;

            int anchorCount = doorways.Count;
            for (int d = 0; d < anchorCount; d++)
            {
                anchors[d] = AnchorNear(
                    sums, cellsX, cellsZ, clearance, baseAnchors[d],
                    rectI0, rectJ0, rectW, rectH);
                if (anchors[d] < 0)
                {
                    return false;
                }
            }

            if (preserveConnectivity && anchorCount >= 2
                && !AnchorsConnected(
                    sums, cellsX, cellsZ, clearance, rectI0, rectJ0, rectW, rectH,
                    anchors, anchorCount, visited, queue))
            {
                return false;
            }

            return DrillFaceReachable(
                sums, cellsX, cellsZ, clearance, in candidate, anchorCount,
                visited, queue, baseAnchors, anchors);
        }

        /// <summary>
        /// Identical anchors count as connected without a flood; otherwise it floods from
        /// anchors[0] alone and requires every other anchor to be visited.
        /// </summary>
        private static bool AnchorsConnected(
            int[] sums, int cellsX, int cellsZ, int clearance,
            int rectI0, int rectJ0, int rectW, int rectH,
            int[] anchors, int count, byte[] visited, int[] queue)
        {
            bool allSame = true;
            for (int d = 1; d < count && allSame; d++)
            {
                allSame = anchors[d] == anchors[0];
            }

            if (allSame)
            {
                return true;
            }

            Flood(sums, cellsX, cellsZ, clearance, rectI0, rectJ0, rectW, rectH,
                anchors, 1, visited, queue);
            for (int d = 1; d < count; d++)
            {
                if (visited[anchors[d]] == 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The door strip must be reachable: flooding from the doorway anchors with
        /// only the body blocked must reach a traversable cell over the strip.
        /// </summary>
        private static bool DrillFaceReachable(
            int[] sums, int cellsX, int cellsZ, int clearance,
            in BreachContainerFitCandidate candidate, int doorwayCount,
            byte[] visited, int[] queue, int[] baseAnchors, int[] anchors)
        {
            int stripW = candidate.StripWidthCells;
            int stripH = candidate.StripHeightCells;
            // A zero-sized strip has nothing to reach, so the candidate passes.
            if (stripW <= 0 || stripH <= 0)
            {
                return true;
            }

            int bodyI0 = candidate.BodyOriginI;
            int bodyJ0 = candidate.BodyOriginJ;
            int bodyW = candidate.BodyWidthCells;
            int bodyH = candidate.BodyHeightCells;

            int seedCount = 0;
            // Anchors are re-found with only the body blocked, since the strip itself must be
            // walkable, and overwrite anchors from index 0. A doorway with no anchor here is
            // skipped instead of failing the candidate.
            for (int d = 0; d < doorwayCount; d++)
            {
                int anchor = AnchorNear(
                    sums, cellsX, cellsZ, clearance, baseAnchors[d],
                    bodyI0, bodyJ0, bodyW, bodyH);
                if (anchor >= 0)
                {
                    anchors[seedCount++] = anchor;
                }
            }

            if (seedCount == 0)
            {
                return false;
            }

            Flood(sums, cellsX, cellsZ, clearance, bodyI0, bodyJ0, bodyW, bodyH,
                anchors, seedCount, visited, queue);

            int faceI0 = candidate.StripOriginI - (clearance - 1);
            int faceI1 = candidate.StripOriginI + stripW - 1;
            int faceJ0 = candidate.StripOriginJ - (clearance - 1);
            int faceJ1 = candidate.StripOriginJ + stripH - 1;
            for (int j = Math.Max(0, faceJ0); j <= faceJ1 && j + clearance <= cellsZ; j++)
            {
                for (int i = Math.Max(0, faceI0); i <= faceI1 && i + clearance <= cellsX; i++)
                {
                    if (visited[j * cellsX + i] != 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Scans square rings of radius 0 to clearance around the base anchor, row by row within
        /// each ring, and returns the first traversable origin with the given rectangle blocked, or
        /// -1; off-grid positions fail in Traversable. Clearance 2 checks up to 25 origins.
        /// </summary>
        private static int AnchorNear(
            int[] sums, int cellsX, int cellsZ, int clearance,
            int baseAnchor, int rectI0, int rectJ0, int rectW, int rectH)
        {
            if (baseAnchor < 0)
            {
                return -1;
            }

            int bi = baseAnchor % cellsX;
            int bj = baseAnchor / cellsX;
            for (int ring = 0; ring <= clearance; ring++)
            {
                int i0 = bi - ring, i1 = bi + ring;
                int j0 = bj - ring, j1 = bj + ring;
                for (int j = j0; j <= j1; j++)
                {
                    for (int i = i0; i <= i1; i++)
                    {
                        // Interior positions of a ring were already tested in smaller rings.
                        if (ring > 0 && i > i0 && i < i1 && j > j0 && j < j1)
                        {
                            continue;
                        }

                        if (Traversable(sums, cellsX, cellsZ, clearance, i, j,
                                rectI0, rectJ0, rectW, rectH))
                        {
                            return j * cellsX + i;
                        }
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Breadth-first flood over footprint origins with 4-neighbour steps, marking visited on
        /// enqueue so each origin is queued once, which is why a queue of cellsX * cellsZ entries
        /// suffices. visited is cleared first, so each call replaces the last flood's result;
        /// duplicate seeds are queued once.
        /// </summary>
        private static void Flood(
            int[] sums, int cellsX, int cellsZ, int clearance,
            int rectI0, int rectJ0, int rectW, int rectH,
            int[] seeds, int seedCount, byte[] visited, int[] queue)
        {
            Array.Clear(visited, 0, cellsX * cellsZ);
            int head = 0, tail = 0;
            for (int d = 0; d < seedCount; d++)
            {
                int seed = seeds[d];
                if (visited[seed] != 0)
                {
                    continue;
                }

                visited[seed] = 1;
                queue[tail++] = seed;
            }

            while (head < tail)
            {
                int cell = queue[head++];
                int ci = cell % cellsX;
                int cj = cell / cellsX;
                Enqueue(sums, cellsX, cellsZ, clearance, rectI0, rectJ0, rectW, rectH,
                    ci - 1, cj, visited, queue, ref tail);
                Enqueue(sums, cellsX, cellsZ, clearance, rectI0, rectJ0, rectW, rectH,
                    ci + 1, cj, visited, queue, ref tail);
                Enqueue(sums, cellsX, cellsZ, clearance, rectI0, rectJ0, rectW, rectH,
                    ci, cj - 1, visited, queue, ref tail);
                Enqueue(sums, cellsX, cellsZ, clearance, rectI0, rectJ0, rectW, rectH,
                    ci, cj + 1, visited, queue, ref tail);
            }
        }

        private static void Enqueue(
            int[] sums, int cellsX, int cellsZ, int clearance,
            int rectI0, int rectJ0, int rectW, int rectH,
            int ci, int cj, byte[] visited, int[] queue, ref int tail)
        {
            if (!Traversable(sums, cellsX, cellsZ, clearance, ci, cj, rectI0, rectJ0, rectW, rectH))
            {
                return;
            }

            int idx = cj * cellsX + ci;
            if (visited[idx] != 0)
            {
                return;
            }

            visited[idx] = 1;
            queue[tail++] = idx;
        }

        /// <summary>
        /// An origin is traversable when its clearance-by-clearance footprint lies inside the grid,
        /// misses the blocked rectangle and is entirely clear. Example: clearance 2 at (3, 4) needs
        /// cells 3 to 4 by 4 to 5 clear.
        /// </summary>
        private static bool Traversable(
            int[] sums, int cellsX, int cellsZ, int clearance,
            int i, int j, int rectI0, int rectJ0, int rectW, int rectH)
        {
            if (i < 0 || j < 0 || i + clearance > cellsX || j + clearance > cellsZ)
            {
                return false;
            }

            if (Overlaps(i, j, clearance, clearance, rectI0, rectJ0, rectW, rectH))
            {
                return false;
            }

            return PlacementGridMath.CountClear(sums, cellsX, i, j, clearance, clearance)
                == clearance * clearance;
        }

        /// <summary>
        /// Half-open rectangle intersection. A rectangle of zero or negative size never overlaps,
        /// so callers pass 0, 0, 0, 0 to block nothing.
        /// </summary>
        private static bool Overlaps(
            int ai, int aj, int aw, int ah, int bi, int bj, int bw, int bh)
        {
            if (bw <= 0 || bh <= 0)
            {
                return false;
            }

            return ai < bi + bw && bi < ai + aw && aj < bj + bh && bj < aj + ah;
        }

        /// <summary>
        /// Centres a footprint on the doorway point, clamps it into the grid, then scans clipped
        /// square rings outward and returns the first traversable origin. Example: di 4.5 with
        /// clearance 2 gives floor(3.5) = 3, a footprint over cells 3 and 4. Rings reach the larger
        /// grid dimension, so -1 means no traversable origin anywhere.
        /// </summary>
        private static int NearestTraversableAnchor(
            int[] sums, int cellsX, int cellsZ, int clearance,
            float di, float dj, int rectI0, int rectJ0, int rectW, int rectH)
        {
            int cenI = (int)Math.Floor(di - clearance * 0.5f);
            int cenJ = (int)Math.Floor(dj - clearance * 0.5f);
            int maxI = cellsX - clearance;
            int maxJ = cellsZ - clearance;
            // The footprint is larger than the tile in at least one direction.
            if (maxI < 0 || maxJ < 0)
            {
                return -1;
            }

            if (cenI < 0) cenI = 0; else if (cenI > maxI) cenI = maxI;
            if (cenJ < 0) cenJ = 0; else if (cenJ > maxJ) cenJ = maxJ;

            int maxRing = Math.Max(cellsX, cellsZ);
            for (int r = 0; r <= maxRing; r++)
            {
                int i0 = Math.Max(0, cenI - r);
                int i1 = Math.Min(maxI, cenI + r);
                int j0 = Math.Max(0, cenJ - r);
                int j1 = Math.Min(maxJ, cenJ + r);
                for (int j = j0; j <= j1; j++)
                {
                    for (int i = i0; i <= i1; i++)
                    {
                        if (r > 0 && i > i0 && i < i1 && j > j0 && j < j1)
                        {
                            continue;
                        }

                        if (Traversable(sums, cellsX, cellsZ, clearance, i, j,
                                rectI0, rectJ0, rectW, rectH))
                        {
                            return j * cellsX + i;
                        }
                    }
                }
            }

            return -1;
        }
    }
}
