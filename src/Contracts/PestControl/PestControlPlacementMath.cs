using System;
using System.Collections.Generic;

namespace TelviVia.Contracts.PestControl;

// Pure rating logic for the trap placement engine: no Unity types, no tile or network state.
internal readonly struct PestControlTileFit
{
    internal readonly string TileName;
    // Side of the largest viable chosen square, metres (0 when none of MinFootprint fits).
    internal readonly float SquareSideMeters;
    // Ring strictly outside the chosen square: 1 = fully clear.
    internal readonly float BorderClearFraction;
    internal readonly bool PlugsOppositeWalls;
    internal readonly float MedianCeilingMeters;
    // Fraction of grid cells that passed full clearance.
    internal readonly float ClearFraction;
    // Longer/shorter side of the usable region; elongated regions score into the
    // aspect penalty even when a square fits.
    internal readonly float AspectRatio;
    internal readonly float EntranceDistanceMeters;
    // Distance to the nearest existing enclosure on the tile; infinity = none observed.
    internal readonly float NearestFixtureMeters;

    internal PestControlTileFit(string tileName, float squareSideMeters,
        float borderClearFraction = 0f, bool plugsOppositeWalls = false,
        float medianCeilingMeters = 0f, float clearFraction = 0f, float aspectRatio = 1f,
        float entranceDistanceMeters = 0f,
        float nearestFixtureMeters = float.PositiveInfinity)
    {
        TileName = tileName;
        SquareSideMeters = squareSideMeters;
        BorderClearFraction = borderClearFraction;
        PlugsOppositeWalls = plugsOppositeWalls;
        MedianCeilingMeters = medianCeilingMeters;
        ClearFraction = clearFraction;
        AspectRatio = aspectRatio;
        EntranceDistanceMeters = entranceDistanceMeters;
        NearestFixtureMeters = nearestFixtureMeters;
    }
}

internal readonly struct PestControlScanCandidate
{
    internal readonly string TileName;
    internal readonly float AreaSquareMeters;
    internal readonly float EntranceDistanceMeters;
    internal readonly int Key;

    internal PestControlScanCandidate(string tileName, float areaSquareMeters,
        float entranceDistanceMeters, int key)
    {
        TileName = tileName;
        AreaSquareMeters = areaSquareMeters;
        EntranceDistanceMeters = entranceDistanceMeters;
        Key = key;
    }
}

/// <summary>
/// Example: side 4, border 1, ceiling 3, clear 0.5, aspect 2.7, no plug or fixture gives
/// 40+12+6.6+7-8 = 57.6.
/// </summary>
internal static class PestControlPlacementMath
{
    // 3 m floor for the fixture's footprint; 6 m cap on the scored square side.
    internal const float MinFootprintMeters = 3f;
    internal const float MaxFootprintMeters = 6f;
    internal const int MaxTilesScanned = 24;
    internal const float GridCellMeters = 0.5f;
    internal const float FixtureSeparationMeters = 25f;
    internal const int MaxSiteCandidates = 8;

    // Weights. Square side is the lead driver; border clear space and the tall-ceiling bonus
    // are secondary, reinforced by the aspect penalty and the plug penalty.
    internal const float ScoreSquareSideWeight = 10f;
    internal const float ScoreBorderClearWeight = 12f;
    internal const float ScorePlugPenalty = 9f;
    internal const float ScoreCeilingWeight = 2.2f;
    internal const float ScoreOpennessWeight = 14f;
    internal const float ScoreAspectPenaltyWeight = 16f;
    internal const float EntranceDistanceWeightPerMeter = 0.05f;
    internal const float EntranceDistanceCapMeters = 80f;
    // Sites closer than the separation distance to an existing enclosure lose score.
    internal const float ScoreFixtureCrowdingWeight = 1.5f;
    // Elongated shapes past this aspect ratio cost score.
    internal const float HallwayAspectThreshold = 2.2f;

    internal static bool MeetsMinimum(float squareSideMeters)
    {
        return squareSideMeters >= MinFootprintMeters;
    }

    internal static float EntranceScore(float entranceDistanceMeters)
    {
        // NaN, infinite or non-positive distances earn nothing.
        if (float.IsNaN(entranceDistanceMeters) || float.IsInfinity(entranceDistanceMeters) || entranceDistanceMeters <= 0f)
        {
            return 0f; // no route observed: bonus only, never a penalty
        }

        // 0.05 per metre capped at 80 m, so at most 4 points.
        return EntranceDistanceWeightPerMeter
            * Math.Min(entranceDistanceMeters, EntranceDistanceCapMeters);
    }

    internal static float FitScore(in PestControlTileFit fit)
    {
        // Squares larger than 6 m score as 6 m.
        float side = Math.Min(fit.SquareSideMeters, MaxFootprintMeters);
        float score =
            ScoreSquareSideWeight * side
            + ScoreBorderClearWeight * fit.BorderClearFraction
            + ScoreCeilingWeight * fit.MedianCeilingMeters
            + ScoreOpennessWeight * fit.ClearFraction;
        if (fit.PlugsOppositeWalls)
        {
            score -= ScorePlugPenalty;
        }

        if (fit.AspectRatio > HallwayAspectThreshold)
        {
            score -= ScoreAspectPenaltyWeight * (fit.AspectRatio - HallwayAspectThreshold);
        }

        float nearestFixture = fit.NearestFixtureMeters;
        // Each metre inside 25 m of another enclosure costs 1.5; an adjacent one costs 37.5.
        if (nearestFixture >= 0f && nearestFixture < FixtureSeparationMeters)
        {
            score -= ScoreFixtureCrowdingWeight * (FixtureSeparationMeters - nearestFixture);
        }

        return score;
    }

    // Fit score plus the entrance-distance bonus.
    internal static float Total(in PestControlTileFit fit)
    {
        return FitScore(in fit) + EntranceScore(fit.EntranceDistanceMeters);
    }

    // Highest total score among tiles reaching MinFootprint wins, ties broken by tile name
    // ordinal. -1 when no tile reaches MinFootprint.
    internal static int SelectWinner(IReadOnlyList<PestControlTileFit> fits)
    {
        int best = -1;
        // Unused until best is set; the first eligible tile always wins its comparison.
        float bestScore = 0f;
        if (fits == null)
        {
            return best;
        }

        for (int index = 0; index < fits.Count; index++)
        {
            PestControlTileFit fit = fits[index];
            if (!MeetsMinimum(fit.SquareSideMeters))
            {
                continue;
            }

            float score = Total(in fit);
            if (best < 0 || score > bestScore)
            {
                best = index;
                bestScore = score;
                continue;
            }

            if (score != bestScore)
            {
                continue;
            }

            if (string.CompareOrdinal(fit.TileName ?? string.Empty,
                    fits[best].TileName ?? string.Empty) < 0)
            {
                best = index;
            }
        }

        return best;
    }

    internal static void OrderForScan(List<PestControlScanCandidate> candidates)
    {
        candidates?.Sort(CompareForScan);
    }

    /// <summary>
    /// Largest area first, then nearest entrance, then tile name ordinal, so the scan order is
    /// deterministic.
    /// </summary>
    private static int CompareForScan(PestControlScanCandidate a, PestControlScanCandidate b)
    {
        int areaCompare = b.AreaSquareMeters.CompareTo(a.AreaSquareMeters);
        if (areaCompare != 0)
        {
            return areaCompare;
        }

        int entranceCompare = a.EntranceDistanceMeters.CompareTo(b.EntranceDistanceMeters);
        if (entranceCompare != 0)
        {
            return entranceCompare;
        }

        return string.CompareOrdinal(a.TileName ?? string.Empty, b.TileName ?? string.Empty);
    }
}
