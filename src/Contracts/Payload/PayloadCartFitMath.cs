/*
 * Chooses where a payload cart's footprint fits on a grid of clear cells, and ranks candidate
 * tiles for placing it. FindBestFit goes through the tiers in preference order. For each tier it
 * tries four orientations of a rectangle made of lane, body and pusher cells at every grid origin,
 * and rejects any rectangle with a blocked cell or within the doorway or drop margins. It scores
 * the rest by centring, doorway facing, border clearance, runway ahead and tier, and it stops at
 * the first tier that yields any fit. Clear-cell counts come from a summed table held in one
 * static buffer that each call rebuilds. The comparison methods order rank keys for use as sort
 * comparers, where a negative result puts the first key first.
 */
using System.Collections.Generic;
using TelviVia.Facility.Interior.Placement;

namespace TelviVia.Contracts.Payload;

internal static class PayloadCartFitMath
{
    /// <summary>
    /// Weights for the terms that ScoreCandidate adds up; centring is scaled per metre and runway
    /// per clear strip ahead.
    /// </summary>
    internal const float CenteringWeightPerMeter = 6.5f;
    internal const float DoorwayFacingWeight = 1.5f;
    internal const float BorderClearWeight = 1.0f;
    internal const float RunwayWeightPerCell = 0.25f;
    /// <summary>
    /// Runway counting stops after this many strips, so RunwayScore is at most 8 × 0.25 = 2.
    /// </summary>
    internal const int MaxRunwayCells = 8;
    /// <summary>
    /// Multiplied by the tier index, so tier 0 gets 0, tier 1 gets -6 and tier 2 gets -12.
    /// </summary>
    internal const float TierPenalty = 6.0f;

    /// <summary>
    /// A doorway within one cell of a rectangle, or a drop cell within two cells of it, rejects
    /// that placement.
    /// </summary>
    internal const float DoorwayExclusionCells = 1.0f;
    internal const int DropExclusionCells = 2;
    /// <summary>
    /// In CompareReachThenDepth, entrance walks at or beyond this distance count as deep enough and
    /// sort ahead of shorter ones.
    /// </summary>
    internal const float MinEntranceWalkMeters = 25.0f;
    /// <summary>
    /// Walks below 60 m fall in band 2, walks above 120 m in band 1, and walks from 60 to 120 m
    /// inclusive in band 0.
    /// </summary>
    internal const float SpawnBandNearMeters = 60.0f;
    internal const float SpawnBandFarMeters = 120.0f;
    private const float SpawnBandCentreMeters = 90.0f;    // (60 + 120) / 2

    internal static PayloadCartFitCandidate FindBestFit(
        bool[] clear,
        int cellsX,
        int cellsZ,
        int widthCells,
        int bodyLengthCells,
        IReadOnlyList<PayloadCartFitTier> tiersPreferredFirst,
        float cellSizeMeters,
        IReadOnlyList<PayloadCartDoorwayCell> doorways,
        bool[]? drop = null)
    {
        PayloadCartFitCandidate best = default;
        // Bad input returns the default candidate, whose HasFit is false. Grids are row-major:
        // cell (i, j) is at j * cellsX + i.
        if (clear == null || cellsX <= 0 || cellsZ <= 0 || clear.Length < cellsX * cellsZ)
        {
            return best;
        }

        if (widthCells <= 0 || bodyLengthCells <= 0 || tiersPreferredFirst == null || tiersPreferredFirst.Count == 0)
        {
            return best;
        }

        int[] sums = BuildClearSums(clear, cellsX, cellsZ);

        // A drop mask that is too short or has no set cell becomes null, so the per-rectangle
        // TouchesDrop check returns at once.
        if (drop != null && (drop.Length < cellsX * cellsZ || !HasAnyDrop(drop, cellsX * cellsZ)))
        {
            drop = null;
        }

        // Grid centre in cell units; for example, a 10 by 6 grid gives (5, 3).
        float tileCenterI = cellsX * 0.5f;
        float tileCenterJ = cellsZ * 0.5f;

        for (int t = 0; t < tiersPreferredFirst.Count; t++)
        {
            PayloadCartFitTier tier = tiersPreferredFirst[t];
            // Footprint length along the lane-body-pusher run; lane 2, body 3 and pusher 1 give 6
            // cells.
            int crossCells = tier.LaneCells + bodyLengthCells + tier.PusherCells;
            float tierBonus = -TierPenalty * t;

            for (int q = 0; q < 4; q++)
            {
                // TryQuadrantRect gives the rectangle size for this orientation; a false result
                // skips the orientation.
                if (!PlacementGridMath.TryQuadrantRect(q, widthCells, crossCells, cellsX, cellsZ, out int rectW, out int rectH))
                {
                    continue;
                }

                for (int j0 = 0; j0 + rectH <= cellsZ; j0++)
                {
                    for (int i0 = 0; i0 + rectW <= cellsX; i0++)
                    {
                        // The clear count must equal the area, so a single blocked cell rejects
                        // the origin.
                        if (PlacementGridMath.CountClear(sums, cellsX, i0, j0, rectW, rectH) != rectW * rectH)
                        {
                            continue;
                        }

                        if (TouchesDoorway(doorways, i0, j0, rectW, rectH))
                        {
                            continue;
                        }

                        if (TouchesDrop(drop, cellsX, cellsZ, i0, j0, rectW, rectH))
                        {
                            continue;
                        }

                        PayloadCartFitCandidate candidate = DescribeCandidate(q, t, i0, j0, widthCells, bodyLengthCells, tier);
                        ScoreCandidate(ref candidate, clear, sums, cellsX, cellsZ, i0, j0, rectW, rectH, widthCells, tileCenterI, tileCenterJ, cellSizeMeters, doorways, tierBonus);

                        // The strict comparison keeps the first candidate found on ties, in scan
                        // order of quadrant, then row j0, then column i0.
                        if (!best.HasFit || candidate.Score > best.Score)
                        {
                            best = candidate;
                        }
                    }
                }
            }

            // Later tiers are searched only when every quadrant and origin of this tier failed, so
            // candidates compete only within one tier.
            if (best.HasFit)
            {
                break;
            }
        }

        return best;
    }

    private static PayloadCartFitCandidate DescribeCandidate(int quadrant, int tierIndex, int i0, int j0, int widthCells, int bodyLengthCells, PayloadCartFitTier tier)
    {
        bool longAlongI = quadrant == 0 || quadrant == 2;
        int crossCells = tier.LaneCells + bodyLengthCells + tier.PusherCells;

        PayloadCartFitCandidate c = new PayloadCartFitCandidate
        {
            HasFit = true,
            TierIndex = tierIndex,
            Quadrant = quadrant,
            RectOriginI = i0,
            RectOriginJ = j0,
            RectWidth = longAlongI ? widthCells : crossCells,
            RectHeight = longAlongI ? crossCells : widthCells,
        };

        float twCenter = widthCells * 0.5f;
        float tlCenter = bodyLengthCells * 0.5f;

        switch (quadrant)
        {
            case 0:
                c.HandleI = 0; c.HandleJ = 1;
                c.BodyCenterI = i0 + twCenter;
                c.BodyCenterJ = j0 + tier.LaneCells + tlCenter;
                break;
            case 1:
                c.HandleI = 1; c.HandleJ = 0;
                c.BodyCenterI = i0 + tier.LaneCells + tlCenter;
                c.BodyCenterJ = j0 + twCenter;
                break;
            case 2:
                c.HandleI = 0; c.HandleJ = -1;
                c.BodyCenterI = i0 + twCenter;
                c.BodyCenterJ = j0 + tier.PusherCells + tlCenter;
                break;
            default:
                c.HandleI = -1; c.HandleJ = 0;
                c.BodyCenterI = i0 + tier.PusherCells + tlCenter;
                c.BodyCenterJ = j0 + twCenter;
                break;
        }

        return c;
    }

    /// <summary>
    /// Fills in each score term and their total. Travel is the opposite of the handle direction, so
    /// the cart is taken to move toward the lane side. Doorway facing and runway are both measured
    /// along that direction.
    /// </summary>
    private static void ScoreCandidate(
        ref PayloadCartFitCandidate candidate,
        bool[] clear,
        int[] sums,
        int cellsX,
        int cellsZ,
        int i0,
        int j0,
        int rectW,
        int rectH,
        int widthCells,
        float tileCenterI,
        float tileCenterJ,
        float cellSizeMeters,
        IReadOnlyList<PayloadCartDoorwayCell> doorways,
        float tierBonus)
    {
        candidate.CenteringScore = PlacementGridMath.CenteringScore(
            CenteringWeightPerMeter,
            candidate.BodyCenterI, candidate.BodyCenterJ,
            tileCenterI, tileCenterJ,
            cellSizeMeters);

        float travelI = -candidate.HandleI;
        float travelJ = -candidate.HandleJ;
        float doorwaySum = PlacementGridMath.BestDoorwayFacing(doorways, candidate.BodyCenterI, candidate.BodyCenterJ, travelI, travelJ);
        candidate.DoorwayScore = DoorwayFacingWeight * doorwaySum;

        candidate.BorderScore = BorderClearWeight * MeasureBorderClearFraction(clear, cellsX, cellsZ, i0, j0, rectW, rectH);

        candidate.RunwayCells = MeasureRunway(sums, cellsX, cellsZ, i0, j0, rectW, rectH, widthCells, travelI, travelJ);
        candidate.RunwayScore = RunwayWeightPerCell * candidate.RunwayCells;

        candidate.TierBonus = tierBonus;

        candidate.Score = candidate.CenteringScore + candidate.DoorwayScore + candidate.BorderScore + candidate.RunwayScore + candidate.TierBonus;
    }

    internal static bool TouchesDoorway(IReadOnlyList<PayloadCartDoorwayCell> doorways, int i0, int j0, int rectW, int rectH)
    {
        if (doorways == null)
        {
            return false;
        }

        float rectMinI = i0 - DoorwayExclusionCells;
        float rectMaxI = i0 + rectW + DoorwayExclusionCells;
        float rectMinJ = j0 - DoorwayExclusionCells;
        float rectMaxJ = j0 + rectH + DoorwayExclusionCells;

        for (int d = 0; d < doorways.Count; d++)
        {
            PayloadCartDoorwayCell dw = doorways[d];
            if (dw.I >= rectMinI && dw.I <= rectMaxI && dw.J >= rectMinJ && dw.J <= rectMaxJ)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Scans the rectangle grown by two cells and clipped to the grid, and returns true at the
    /// first drop cell. For example, i0 0 and rectW 3 scan columns 0 to 4. A null or short mask
    /// counts as no drop.
    /// </summary>
    internal static bool TouchesDrop(bool[] drop, int cellsX, int cellsZ, int i0, int j0, int rectW, int rectH)
    {
        if (drop == null || cellsX <= 0 || cellsZ <= 0 || drop.Length < cellsX * cellsZ)
        {
            return false;
        }

        int minI = System.Math.Max(0, i0 - DropExclusionCells);
        int maxI = System.Math.Min(cellsX - 1, i0 + rectW - 1 + DropExclusionCells);
        int minJ = System.Math.Max(0, j0 - DropExclusionCells);
        int maxJ = System.Math.Min(cellsZ - 1, j0 + rectH - 1 + DropExclusionCells);

        for (int j = minJ; j <= maxJ; j++)
        {
            int row = j * cellsX;
            for (int i = minI; i <= maxI; i++)
            {
                if (drop[row + i])
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Linear scan of the first cellCount entries, returning true at the first set cell.
    /// </summary>
    private static bool HasAnyDrop(bool[] drop, int cellCount)
    {
        for (int i = 0; i < cellCount; i++)
        {
            if (drop[i])
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Counts the one-cell-thick strips just past the rectangle edge in the travel direction. It
    /// stops at the first strip that leaves the grid or holds a blocked cell, or after
    /// MaxRunwayCells strips. Each strip is widthCells wide and starts at i0 or j0. Travel
    /// components are compared with 0.5, and a direction that matches none of the first three cases
    /// is handled as negative I.
    /// </summary>
    internal static int MeasureRunway(
        int[] sums,
        int cellsX,
        int cellsZ,
        int i0,
        int j0,
        int rectW,
        int rectH,
        int widthCells,
        float travelI,
        float travelJ)
    {
        int runway = 0;

        for (int step = 1; step <= MaxRunwayCells; step++)
        {
            int aheadI;
            int aheadJ;
            int aheadW;
            int aheadH;

            if (travelJ > 0.5f)
            {
                aheadI = i0;
                aheadJ = j0 + rectH - 1 + step;
                aheadW = widthCells;
                aheadH = 1;
            }
            else if (travelJ < -0.5f)
            {
                aheadI = i0;
                aheadJ = j0 - step;
                aheadW = widthCells;
                aheadH = 1;
            }
            else if (travelI > 0.5f)
            {
                aheadI = i0 + rectW - 1 + step;
                aheadJ = j0;
                aheadW = 1;
                aheadH = widthCells;
            }
            else
            {
                aheadI = i0 - step;
                aheadJ = j0;
                aheadW = 1;
                aheadH = widthCells;
            }

            // A strip that would leave the grid ends the runway.
            if (aheadI < 0 || aheadJ < 0 || aheadI + aheadW > cellsX || aheadJ + aheadH > cellsZ)
            {
                break;
            }

            int aheadClear = PlacementGridMath.CountClear(sums, cellsX, aheadI, aheadJ, aheadW, aheadH);
            if (aheadClear != aheadW * aheadH)
            {
                break;
            }

            runway++;
        }

        return runway;
    }

    internal static float MeasureBorderClearFraction(
        bool[] clear,
        int cellsX,
        int cellsZ,
        int i0,
        int j0,
        int rectW,
        int rectH)
    {
        return PlacementGridMath.MeasureBorderClearFraction(clear, cellsX, cellsZ, i0, j0, rectW, rectH);
    }

    /// <summary>
    /// One buffer shared by every call; it only grows, and the next call overwrites the array that
    /// FindBestFit is using.
    /// </summary>
    private static int[] _clearSums = new int[0];

    /// <summary>
    /// Sizes the table at (cellsX + 1) × (cellsZ + 1) entries and zeroes that span. FillClearSums
    /// then writes the sums into it.
    /// </summary>
    private static int[] BuildClearSums(bool[] clear, int cellsX, int cellsZ)
    {
        int n = (cellsX + 1) * (cellsZ + 1);
        if (_clearSums.Length < n)
        {
            _clearSums = new int[n];
        }

        int[] sums = _clearSums;
        System.Array.Clear(sums, 0, n);
        PlacementGridMath.FillClearSums(clear, cellsX, cellsZ, sums);
        return sums;
    }

    /// <summary>
    /// Because walks from 60 to 120 m map to 0, ranking puts in-band tiles first, then deep ones,
    /// then shallow ones.
    /// </summary>
    internal static int SpawnBand(float walk)
    {
        if (walk < SpawnBandNearMeters)
        {
            return 2;
        }

        return walk > SpawnBandFarMeters ? 1 : 0;
    }

    internal static string SpawnBandName(float walk) => SpawnBand(walk) switch
    {
        1 => "deep",
        0 => "in",
        _ => "shallow",
    };

    /// <summary>
    /// Raid ordering puts reachable, deep-enough keys first, then compares spawn band, then puts
    /// rooms before other tiles. After that, the walk nearest 90 m wins, then the ordinal tile name
    /// decides.
    /// </summary>
    internal static int CompareRaidRank(in PayloadCartRankKey a, in PayloadCartRankKey b)
    {
        int reach = CompareReachThenDepth(in a, in b);
        if (reach != 0)
        {
            return reach;
        }

        int band = SpawnBand(a.EntranceDistance).CompareTo(SpawnBand(b.EntranceDistance));
        if (band != 0)
        {
            return band;
        }

        if (a.IsRoom != b.IsRoom)
        {
            return a.IsRoom ? -1 : 1;
        }

        return CompareBandCentreThenName(in a, in b);
    }

    /// <summary>
    /// Same as CompareRaidRank, except rooms are preferred before the spawn band is compared, and a
    /// higher FitScore wins before the distance and name tie-breaks.
    /// </summary>
    internal static int CompareFreeRank(in PayloadCartRankKey a, in PayloadCartRankKey b)
    {
        int reach = CompareReachThenDepth(in a, in b);
        if (reach != 0)
        {
            return reach;
        }

        if (a.IsRoom != b.IsRoom)
        {
            return a.IsRoom ? -1 : 1;
        }

        int band = SpawnBand(a.EntranceDistance).CompareTo(SpawnBand(b.EntranceDistance));
        if (band != 0)
        {
            return band;
        }

        // The arguments are swapped so that higher fit scores sort first.
        int fit = b.FitScore.CompareTo(a.FitScore);
        if (fit != 0)
        {
            return fit;
        }

        return CompareBandCentreThenName(in a, in b);
    }

    /// <summary>
    /// Walkable keys beat unwalkable ones; then an entrance distance of at least 25 m beats a
    /// shorter one. Keys equal on both return 0.
    /// </summary>
    private static int CompareReachThenDepth(in PayloadCartRankKey a, in PayloadCartRankKey b)
    {
        if (a.Walkable != b.Walkable)
        {
            return a.Walkable ? -1 : 1;
        }

        bool aDeep = a.EntranceDistance >= MinEntranceWalkMeters;
        bool bDeep = b.EntranceDistance >= MinEntranceWalkMeters;
        if (aDeep != bDeep)
        {
            return aDeep ? -1 : 1;
        }

        return 0;
    }

    private static int CompareBandCentreThenName(in PayloadCartRankKey a, in PayloadCartRankKey b)
    {
        // The smaller distance from the 90 m band centre wins; for example, 80 m (10 off) beats
        // 105 m (15 off). Identical distances fall back to an ordinal comparison of tile names.
        int prox = System.Math.Abs(a.EntranceDistance - SpawnBandCentreMeters).CompareTo(System.Math.Abs(b.EntranceDistance - SpawnBandCentreMeters));
        return prox != 0 ? prox : string.CompareOrdinal(a.TileName, b.TileName);
    }
}
