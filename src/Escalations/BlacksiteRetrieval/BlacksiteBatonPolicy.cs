/*
 * Holds timing and geometry rules for the baton. Clip times at 30 frames per second are divided by
 * the animator speed of 1.25; swings 1 and 0 have their own frames, and any other value uses the
 * default set. Hit windows, readiness and phase checks are pure functions of swing, phase and
 * elapsed time.
 */
using System;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal static class BlacksiteBatonPolicy
    {
        internal const float TurnDegreesPerSecond = 300f;
        internal const float DrawSeconds = 1.233333f;
        internal const float StowSeconds = 1.7f;
        internal const float BatonAnimatorSpeed = 1.25f;
        internal const float HeadOffset = 0.57f;
        internal const float HeadRadius = 0.18f;
        internal const float ShaftRadius = 0.03f;
        internal const int MaxShaftSweepSteps = 16;

        internal static bool DamageRequiresStow(bool hardStun, bool handsUnavailable)
        {
            return hardStun || handsUnavailable;
        }

        /// <summary>
        /// Clip lengths in seconds: swing 0 is 72 frames, 2.4 s, so Duration gives 1.92 s.
        /// </summary>
        internal static float ClipSeconds(int swing)
        {
            switch (swing)
            {
            case 1: return 2.266667f;
            case 0: return 72f / 30f;
            default: return 3.166667f;
            }
        }

        // Native upgrade semantics: the hosted state speed divides clip time.
        internal static float Duration(int swing)
        {
            return ClipSeconds(swing) / BatonAnimatorSpeed;
        }

        /// <summary>
        /// Swing 0 is ready at frame 62, which is 62/30/1.25 ≈ 1.653 s.
        /// </summary>
        internal static float ReadyAt(int swing)
        {
            int frame;
            switch (swing)
            {
            case 1: frame = 58; break;
            case 0: frame = 62; break;
            default: frame = 73; break;
            }
            return ClipFrame(frame);
        }

        private static float ClipFrame(int frame)
        {
            return frame / 30f / BatonAnimatorSpeed;
        }

        // Native supporting sweep for horizontal travel over the moving shaft.
        internal static int ShaftSweepSteps(float headTravel)
        {
            // Uses one step per shaft diameter (0.06) of head travel, kept between 1 and 16. A
            // travel of 0.25 gives 5, 1.2 gives 20 capped to 16, and zero or negative gives 1.
            return headTravel <= 0f ? 1 : Math.Min(
                MaxShaftSweepSteps,
                Math.Max(1, (int)Math.Ceiling(
                    headTravel / (double)(2f * ShaftRadius))));
        }

        internal static float ActiveFrom(int swing)
        {
            int frame;
            switch (swing)
            {
            case 1: frame = 24; break;
            case 0: frame = 27; break;
            default: frame = 29; break;
            }
            return ClipFrame(frame);
        }

        internal static float ActiveUntil(int swing)
        {
            int frame;
            switch (swing)
            {
            case 1: frame = 28; break;
            case 0: frame = 31; break;
            default: frame = 33; break;
            }
            return ClipFrame(frame);
        }

        /// <summary>
        /// True when the step from previous to now overlaps the active window without going
        /// backwards. Swing 1 is active from 0.64 to about 0.747 s, so a step from 0.6 to 0.7 hits
        /// and one from 0.75 to 0.8 misses.
        /// </summary>
        internal static bool CrossesHitWindow(
            int swing, float previous, float now)
        {
            return now >= ActiveFrom(swing) && previous <= ActiveUntil(swing) &&
                now >= previous;
        }

        /// <summary>
        /// The baton shows in hand from 0.5 s into Drawing until 0.6 s into Stowing. Powered uses
        /// 0.9 s and 0.266667 s, so power comes on after the baton appears and goes off before it
        /// leaves.
        /// </summary>
        internal static bool InHand(BlacksiteBatonPhase phase, float elapsed)
        {
            return phase == BlacksiteBatonPhase.Ready ||
                phase == BlacksiteBatonPhase.Swing ||
                (phase == BlacksiteBatonPhase.Drawing && elapsed >= 0.5f) ||
                (phase == BlacksiteBatonPhase.Stowing && elapsed < 0.6f);
        }

        internal static bool Powered(BlacksiteBatonPhase phase, float elapsed)
        {
            return phase == BlacksiteBatonPhase.Ready ||
                phase == BlacksiteBatonPhase.Swing ||
                (phase == BlacksiteBatonPhase.Drawing && elapsed >= 0.9f) ||
                (phase == BlacksiteBatonPhase.Stowing && elapsed < 0.266667f);
        }
    }
}
