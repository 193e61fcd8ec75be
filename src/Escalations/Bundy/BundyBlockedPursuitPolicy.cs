/*
 * Decides what a blocked pursuer should do, using only plain inputs and keeping no state of its
 * own. Callers first turn their timestamps into blocked seconds with BlockedSeconds. They then
 * pass that value to LiveTargetStep, which checks hold, warp, search and roam in a fixed order.
 * IsDeliberatePursuitPark separately tells a parked agent from one that is stuck.
 */
using System;

namespace TelviVia.Escalations.Bundy
{
    internal static class BundyBlockedPursuitPolicy
    {
        internal const float RoamAfterSeconds = 10f;
        internal const float WarpAfterSeconds = 30f;

        internal static bool IsDeliberatePursuitPark(
            bool pursuitHoldResolution,
            float secondsSinceResolution,
            float freshWindowSeconds,
            bool isStopped,
            bool updatePosition,
            bool rotationLocked,
            bool desynced)
        {
            // True only when the agent is stopped but still updating position, has rotation
            // unlocked, is in sync, and had its pursuit hold resolved within the fresh window,
            // inclusive.
            return isStopped &&
                updatePosition &&
                !rotationLocked &&
                !desynced &&
                pursuitHoldResolution &&
                secondsSinceResolution <= freshWindowSeconds;
        }

        internal static float BlockedSeconds(float now, float blockedSince, float lastActionExitAt)
        {
            // Counting starts from the later of the two times, so leaving an action restarts the
            // clock; for example now 50, blocked since 20 and action exit at 35 give 15 seconds.
            return now - Math.Max(blockedSince, lastActionExitAt);
        }

        internal static bool RoamArmOpen(float blockedSeconds, bool searchState, bool targetSameSide)
        {
            return targetSameSide && !searchState && blockedSeconds >= RoamAfterSeconds;
        }

        internal static bool WarpDue(float blockedSeconds, bool targetSameSide, bool targetSheltered)
        {
            return targetSameSide && !targetSheltered && blockedSeconds >= WarpAfterSeconds;
        }

        internal static BlockedLiveTargetStep LiveTargetStep(
            float blockedSeconds,
            bool searchState,
            bool targetSameSide,
            bool targetSheltered,
            bool searchDeclined)
        {
            // Order matters: a declined search holds even past 30 seconds, and warp is tested
            // before roam, so 30 or more seconds with a same-side, unsheltered target warps
            // instead of roaming.
            if (searchDeclined)
            {
                return BlockedLiveTargetStep.Hold;
            }
            if (WarpDue(blockedSeconds, targetSameSide, targetSheltered))
            {
                return BlockedLiveTargetStep.Warp;
            }
            if (!RoamArmOpen(blockedSeconds, searchState, targetSameSide))
            {
                // Under 10 seconds, in search state, or with the target on another side, the step
                // is Search.
                return BlockedLiveTargetStep.Search;
            }
            return BlockedLiveTargetStep.Roam;
        }
    }
}
