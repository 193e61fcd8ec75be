/*
 * Spaces saw chop marks along the blade's path and sets the timing rules for marks once they are
 * placed. The spacing struct remembers the last mark it placed. When a new contact point is at
 * least half a metre away, it first tries up to four evenly spaced in-between points and then the
 * point itself. A mark counts only when the placer accepts it. The rules class gives the
 * ring-buffer slot for each placement and the fade curve over a mark's lifetime.
 */
using System;

namespace TelviVia.Escalations.Bundy
{
    /// <summary>
    /// Keeps one remembered mark position per saw; Reset clears it so the next contact places a
    /// mark right away with no gap filling.
    /// </summary>
    internal struct BundySawChopMarkSpacing
    {
        internal const float MarkSpacingMetres = 0.5F;
        internal const int MaxStepsPerMessage = 4;

        bool _hasMark;
        float _markX, _markY, _markZ;

        internal void Reset() => this = default;

        internal void Place<TPlacer>(BundySawContactMaterial material, BundySawContactFlags flags,
            float x, float y, float z, ref TPlacer placer)
            where TPlacer : struct, IBundySawChopMarkPlacer
        {
            // Flesh hits, empty material and contacts flagged NoMark leave the remembered mark
            // untouched.
            if (material == BundySawContactMaterial.None || material == BundySawContactMaterial.Flesh
                || (flags & BundySawContactFlags.NoMark) != 0)
                return;
            if (_hasMark)
            {
                float dx = x - _markX, dy = y - _markY, dz = z - _markZ;
                float distance = (float)Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
                if (distance < MarkSpacingMetres) return;
                float startX = _markX, startY = _markY, startZ = _markZ;
                float stepX = dx * MarkSpacingMetres / distance;
                float stepY = dy * MarkSpacingMetres / distance;
                float stepZ = dz * MarkSpacingMetres / distance;
                // Ceil minus one counts the points strictly between the old mark and the new
                // point. For a distance of 1.7, ceil(3.4) - 1 = 3 points, at 0.5, 1.0 and 1.5
                // metres. For a distance of exactly 0.5, ceil(1) - 1 = 0 points. Long jumps are
                // capped at four fill points.
                int steps = Math.Min((int)Math.Ceiling(distance / MarkSpacingMetres) - 1, MaxStepsPerMessage);
                for (int n = 1; n <= steps; n++)
                    TryAt(startX + (stepX * n), startY + (stepY * n), startZ + (stepZ * n), ref placer);
                // _markX/Y/Z have moved only if a fill point was accepted. The final point is
                // skipped when the last accepted mark lies within the spacing of it.
                if (BundySawContactSender.DistanceSquared(_markX, _markY, _markZ, x, y, z)
                    < MarkSpacingMetres * MarkSpacingMetres)
                    return;
            }
            TryAt(x, y, z, ref placer);
        }

        void TryAt<TPlacer>(float x, float y, float z, ref TPlacer placer)
            where TPlacer : struct, IBundySawChopMarkPlacer
        {
            // A rejected placement keeps the old mark, so the next call still measures from the
            // last real mark.
            if (!placer.TryPlace(x, y, z)) return;
            _hasMark = true;
            _markX = x; _markY = y; _markZ = z;
        }
    }

    internal static class BundySawChopMarkRules
    {
        internal const int Cap = 24;
        internal const float LifetimeSeconds = 15F;
        internal const float FadeSeconds = 2F;

        /// <summary>
        /// Reuses slots in a ring, so placement 25 lands in slot 1 and overwrites the mark placed
        /// there 24 placements earlier.
        /// </summary>
        internal static int Slot(int placedCount) => placedCount % Cap;

        internal static float Alpha(float ageSeconds)
        {
            // Full opacity until 13 s, then a linear fade. At 14 s the result is (15 - 14) / 2 =
            // 0.5, and from 15 s on it is 0.
            if (ageSeconds <= LifetimeSeconds - FadeSeconds) return 1F;
            if (ageSeconds >= LifetimeSeconds) return 0F;
            return (LifetimeSeconds - ageSeconds) / FadeSeconds;
        }
    }
}
