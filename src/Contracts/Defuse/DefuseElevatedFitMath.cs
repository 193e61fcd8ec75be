using System.Collections.Generic;
using System;
using UnityEngine;
using TelviVia.Facility.Interior.Placement;

namespace TelviVia.Contracts.Defuse
{
    /// <summary>
    /// Pure geometry for selecting an intentionally elevated bomb surface.
    /// No Unity colliders, layers, scene transforms, or IL2CPP objects live here.
    /// </summary>
    internal static class DefuseElevatedFitMath
    {
        /// <summary>
        /// 0.7 is roughly cos 45 degrees, so a surface tilted more than about 45 degrees from
        /// horizontal fails the level check.
        /// </summary>
        internal const float SurfaceNormalMinDotUp = 0.7f; // ~45 deg
        internal const float CornerAgreementToleranceMeters = 0.08f;

        internal static bool IsWithinHeightBand(float heightAboveFloor, float minMeters, float maxMeters)
        {
            // Both band ends are inclusive.
            return heightAboveFloor >= minMeters && heightAboveFloor <= maxMeters;
        }

        internal static bool IsLevelEnough(float normalDotUp)
        {
            // Strict comparison: a normal exactly at the threshold is rejected.
            return normalDotUp > SurfaceNormalMinDotUp;
        }

        /// <summary>
        /// Fails when fewer than four corner heights are given. The center counts toward the
        /// spread, so heights 0.90 with corners 0.88..0.95 give 0.07 and pass a 0.08 tolerance.
        /// </summary>
        internal static bool CornersAgree(float centerHeightMeters, float[] cornerHeights, float toleranceMeters)
        {
            if (cornerHeights == null || cornerHeights.Length < 4)
            {
                return false;
            }

            float min = centerHeightMeters;
            float max = centerHeightMeters;
            for (int i = 0; i < 4; i++)
            {
                if (cornerHeights[i] < min) min = cornerHeights[i];
                if (cornerHeights[i] > max) max = cornerHeights[i];
            }

            return (max - min) <= toleranceMeters;
        }

        /// <summary>
        /// A sample must pass all three checks: height band, levelness and corner agreement.
        /// </summary>
        internal static bool IsSurfaceAcceptable(in DefuseElevatedSurfaceSample sample, float minMeters, float maxMeters)
        {
            return IsWithinHeightBand(sample.HeightAboveFloor, minMeters, maxMeters)
                && IsLevelEnough(sample.NormalDotUp)
                && CornersAgree(sample.HeightAboveFloor, sample.CornerHeights, CornerAgreementToleranceMeters);
        }

        /// <summary>
        /// Selects the height-in-band, normal-accepted sample closest in XZ to tile center.
        /// Returns -1 when no sample qualifies.
        /// </summary>
        internal static int SelectBest(
            IReadOnlyList<DefuseElevatedSurfaceSample> samples,
            float minMeters,
            float maxMeters,
            float tileCenterI,
            float tileCenterJ,
            float cellSizeMeters)
        {
            if (samples == null)
            {
                return -1;
            }

            int best = -1;
            // Starting at negative infinity lets the first acceptable sample always win. Later
            // samples replace it only when strictly closer, so on equal distance the earlier index
            // is kept.
            float bestDist = float.NegativeInfinity; // score = -dist, maximize score

            for (int n = 0; n < samples.Count; n++)
            {
                DefuseElevatedSurfaceSample s = samples[n];
                if (!IsSurfaceAcceptable(s, minMeters, maxMeters))
                {
                    continue;
                }

                // The +0.5 measures from the cell's center. Cell 3 against a tile center of 5.0
                // with 0.5 m cells gives (3.5 - 5.0) * 0.5 = -0.75 m.
                float di = (s.CellI + 0.5f - tileCenterI) * cellSizeMeters;
                float dj = (s.CellJ + 0.5f - tileCenterJ) * cellSizeMeters;
                float score = -(float)Math.Sqrt(di * di + dj * dj);
                if (score > bestDist)
                {
                    bestDist = score;
                    best = n;
                }
            }

            return best;
        }

        /// <summary>
        /// Picks one of four grid directions: 0=+X, 1=-X, 2=+Z, 3=-Z.
        /// Rejects any direction whose entrance check failed (openX/openZ false).
        /// Prefers the largest dot with the surface-to-tile-center vector.
        /// Returns -1 when no direction is open or the best scores tie.
        /// </summary>
        internal static int SelectFacingDirection(
            bool openPosI,
            bool openNegI,
            bool openPosJ,
            bool openNegJ,
            float toCenterI,
            float toCenterJ)
        {
            var open = new[] { openPosI, openNegI, openPosJ, openNegJ };
            // Each direction scores by its component of the to-center vector, so a direction
            // pointing away from the center scores negative.
            var score = new[] { toCenterI, -toCenterI, toCenterJ, -toCenterJ };

            int best = -1;
            float bestScore = float.NegativeInfinity;
            bool tie = false;

            for (int i = 0; i < 4; i++)
            {
                if (!open[i])
                {
                    continue;
                }

                // The 0.0001 margin treats near-equal scores as equal. A later direction must beat
                // the leader by more than that to take over, and doing so clears any earlier tie.
                if (score[i] > bestScore + 0.0001f)
                {
                    bestScore = score[i];
                    best = i;
                    tie = false;
                }
                else if (score[i] > bestScore - 0.0001f && best >= 0)
                {
                    tie = true;
                }
            }

            return tie ? -1 : best;
        }
    }
}
