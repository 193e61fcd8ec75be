using System;

namespace TelviVia.Escalations.Congregation
{
    /// <summary>
    /// The walk/run selection, the blend between the walk and run strips,
    /// and the footfall timing of the shared gait.
    /// </summary>
    internal static class CongregantLocomotion
    {
        internal const float RunSpeed = 3.6f;
        internal const float WalkDistance = 3.5f;
        internal const float DistanceBuffer = 3f;
        internal const float BlendSeconds = 1f;

        internal const float WalkClipSeconds = 1.3333334f;
        internal const float FleeClipSeconds = 0.8f;
        internal const float RunClipSeconds = 0.73333335f;

        internal const float FootfallMaxGaitRate = 1f;
        internal const float FootfallMaxSampleStep = 0.25f;

        internal const float WalkStrideSpeed = 1.08f;
        internal const float BlackWalkStrideSpeed = 1.172f;
        internal const float RedRunStrideSpeed = 3.108f;
        internal const float BlackRunStrideSpeed = 3.42f;
        internal const float WhiteRunStrideSpeed = 3.242f;

        internal static bool WantsRun(bool hasDestination, float distance, bool wasRunning, float attackRange)
        {
            // With no destination, or a distance that is not finite, the cultist walks.
            if (!hasDestination || float.IsNaN(distance) || float.IsInfinity(distance))
            {
                return false;
            }

            // Hysteresis: with an attack range of 1, the walk band is max(3.5, 2.5) = 3.5. Running
            // starts at 6.5 m or more, and stops at 3.5 m or less.
            float walkBand = Math.Max(WalkDistance, Math.Max(0f, attackRange) + 1.5f);
            return wasRunning ? distance > walkBand : distance >= walkBand + DistanceBuffer;
        }

        /// <summary>
        /// One blend state stepped toward walk (0) or run (1) at a fixed rate.
        /// </summary>
        internal static float Advance(float progress, bool run, float delta)
        {
            // A zero or negative delta leaves the blend where it is. A full change from walk to
            // run takes one second.
            float rate = Math.Max(0f, delta) / BlendSeconds;
            return run ? Math.Min(1f, progress + rate) : Math.Max(0f, progress - rate);
        }

        /// <summary>
        /// Smootherstep ease over the clamped blend progress.
        /// </summary>
        internal static float Blend(float progress)
        {
            float p = Math.Max(0f, Math.Min(1f, progress));
            // 6p⁵ − 15p⁴ + 10p³. Its first and second derivatives are zero at both ends, and p =
            // 0.5 gives 0.5.
            return p * p * p * (10f + (p * (-15f + (6f * p))));
        }

        /// <summary>
        /// The shared gait period. Both strips run at normalized time equal to
        /// elapsed time over this, so the run blend can never put one strip on
        /// its left foot while the other is on its right.
        /// </summary>
        internal static float CycleSeconds(float walkSeconds, float runBlend)
        {
            float blend = Math.Max(0f, Math.Min(1f, runBlend));
            // The period moves linearly from the walk clip's length to the run clip's length. With
            // walk 1.333 s and a blend of 0.5, it is about 1.033 s.
            return walkSeconds + ((RunClipSeconds - walkSeconds) * blend);
        }

        /// <summary>
        /// Steps the gait phase; a footfall lands at each half cycle. The gait
        /// rate is capped at one and the step at a quarter cycle, so one frame
        /// cannot fire more than one footfall. Returns whether one fell inside
        /// the step.
        /// </summary>
        internal static bool AdvanceFootfall(ref float phase, float delta, float cycleSeconds, float gaitRate)
        {
            // A zero, negative or NaN delta, cycle or rate leaves the phase untouched.
            if (!(delta > 0f) || !(cycleSeconds > 0f) || !(gaitRate > 0f))
            {
                return false;
            }

            float stride = Math.Min(FootfallMaxSampleStep, delta * Math.Min(FootfallMaxGaitRate, gaitRate) / cycleSeconds);
            float next = phase + stride;
            // A footfall fires when the phase crosses a multiple of 0.5. For example, going from
            // 0.45 to 0.55 fires once.
            bool fired = Math.Floor(next * 2d) > Math.Floor(phase * 2d);
            // The phase stays in [0, 1).
            phase = next - (float)Math.Floor(next);
            return fired;
        }

        // The distance both strips cover over one blended cycle, divided by
        // the cycle's length.
        internal static float GaitReferenceSpeed(float walkSpeed, float walkSeconds, float runSpeed, float runBlend)
        {
            float blend = Math.Max(0f, Math.Min(1f, runBlend));
            float course = CongregantLocomotion.CycleSeconds(walkSeconds, runBlend);
            // Distance is interpolated as walkSpeed × walkSeconds up to runSpeed × RunClipSeconds
            // and then divided by the blended period. At a blend of 0, this gives walkSpeed.
            return ((walkSpeed * walkSeconds) + (((runSpeed * RunClipSeconds) - (walkSpeed * walkSeconds)) * blend)) / course;
        }
    }
}
