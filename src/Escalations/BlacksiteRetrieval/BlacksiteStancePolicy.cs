using System;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal readonly struct BlacksiteStance
    {
        internal readonly bool Aiming;
        internal readonly bool HandsUnavailable;
        internal readonly BlacksiteStanceReason Reason;

        internal BlacksiteStance(bool aiming, bool handsUnavailable, BlacksiteStanceReason reason)
        {
            Aiming = aiming;
            HandsUnavailable = handsUnavailable;
            Reason = reason;
        }
    }

    // The single resolver from hand ownership and engagement intent to the
    // soldier's stance, turning, and idle presentation. Pure statics.
    internal static class BlacksiteStancePolicy
    {
        // Turn ramp thresholds and rates.
        internal const float TurnDeadZoneDegrees = 10.0f;
        /// <summary>
        /// Normalized turn magnitudes, as fractions of 180 degrees, at which the 90 and 180 degree
        /// rest turns are chosen.
        /// </summary>
        internal const float RestTurn90Threshold = 0.44f;
        internal const float RestTurn180Threshold = 0.78f;
        /// <summary>
        /// About 0.444 to enter an aimed turn and about 0.111 to leave it, giving hysteresis.
        /// </summary>
        internal const float AimedTurnThreshold = 40.0f / 90.0f;
        internal const float AimedTurnExitThreshold = 10.0f / 90.0f;
        internal const float FacingTurnDegreesPerSecond = 240.0f;
        internal const float RestTurnDegreesPerSecond = 68.0f;
        internal const float AnimationFloatDampSeconds = 0.12f;
        internal const float IdleTurnSettleSeconds = 0.24f;
        internal const float FacingHoldMarginSeconds = 0.1f;
        /// <summary>
        /// Negative patrol looks smaller than this in magnitude are widened to it.
        /// </summary>
        internal const float PatrolLookMinimumDegrees = 84.2f;

        /// <summary>
        /// A subset of StanceOwnedStateNames; the two lists must be kept in step.
        /// </summary>
        internal static readonly string[] RestStanceStateNames =
        {
            "RestToAim",
            "AimToRest",
            "RestToSlung",
            "SlungToRest",
            "RestTurn90",
            "RestTurn180",
            "RestIdleVariant",
        };

        internal static readonly string[] StanceOwnedStateNames =
        {
            "StandingPatrol",
            "StandingAimed",
            "RestToAim",
            "AimToRest",
            "RestToSlung",
            "SlungToRest",
            "RestTurn90",
            "RestTurn180",
            "RestIdleVariant",
        };

        // The hand owner decides first; with weapon hands, target intent
        // outranks a weapon action, which outranks rest.
        internal static BlacksiteStance Resolve(
            bool targetIntent,
            bool weaponAction,
            BlacksiteHandOwner owner,
            bool traversalOnLocomotion,
            bool stunned)
        {
            switch (owner)
            {
                case BlacksiteHandOwner.Weapon:
                    if (targetIntent)
                    {
                        return new BlacksiteStance(true, false, BlacksiteStanceReason.Engaging);
                    }
                    if (weaponAction)
                    {
                        return new BlacksiteStance(true, false, BlacksiteStanceReason.WeaponAction);
                    }
                    return new BlacksiteStance(false, false, BlacksiteStanceReason.Rest);
                case BlacksiteHandOwner.Cargo:
                    return new BlacksiteStance(false, false, BlacksiteStanceReason.Cargo);
                case BlacksiteHandOwner.Releasing:
                    return new BlacksiteStance(false, false, BlacksiteStanceReason.Releasing);
                case BlacksiteHandOwner.Traversal:
                    return traversalOnLocomotion
                        ? new BlacksiteStance(false, false, BlacksiteStanceReason.TraversalWalk)
                        : new BlacksiteStance(false, true, BlacksiteStanceReason.TraversalState);
                // Any other owner is treated as incapacitated; hands are unavailable only when
                // stunned.
                default:
                    return new BlacksiteStance(false, stunned, BlacksiteStanceReason.Incapacitated);
            }
        }

        // Outside its dead zone the stance turns toward the error only when
        // faced in place, below walk speed and not slung. A latched turn is kept
        // while it points the same way and is at least as large as the request.
        // The resting turn clips are authored with opposite yaw signs, so the
        // shared magnitude is negated on the rest set only.
        internal static float TurnAngle(
            float latched,
            float yawErrorDegrees,
            bool facedInPlace,
            bool restClipSet,
            bool slung,
            float normalizedSpeed)
        {
            // NaN is checked explicitly because Abs of NaN compares false with the dead zone and
            // would pass through.
            if (!facedInPlace
                || slung
                || float.IsNaN(yawErrorDegrees)
                || normalizedSpeed >= 0.05f
                || System.Math.Abs(yawErrorDegrees) <= TurnDeadZoneDegrees)
            {
                return 0f;
            }
            // Error is normalized to [-1, 1]; for example 90 degrees gives 0.5, and anything
            // beyond 180 clamps to 1.
            var requested = System.Math.Max(-1f, System.Math.Min(1f, yawErrorDegrees / 180f));
            if (restClipSet)
            {
                requested = -requested;
            }
            // Keeping a larger latched turn stops a shrinking error from restarting the turn clip
            // mid-turn.
            return latched != 0f
                && System.Math.Sign(latched) == System.Math.Sign(requested)
                && System.Math.Abs(latched) >= System.Math.Abs(requested)
                    ? latched
                    : requested;
        }

        // The rest clip set plays while neither aiming nor crouched.
        internal static bool IsRestClipSet(in BlacksiteStance stance, bool crouched)
        {
            return !stance.Aiming && !crouched;
        }

        internal static float IdleTurnRate(bool restClipSet)
        {
            return restClipSet ? RestTurnDegreesPerSecond : FacingTurnDegreesPerSecond;
        }

        // A still soldier settles for IdleTurnSettleSeconds before turning in
        // place; a moving soldier turns at once at the facing rate.
        internal static BlacksiteIdleFacingMode IdleFacingMode(
            bool moving,
            float stillSeconds,
            bool restClipSet,
            out float degreesPerSecond)
        {
            degreesPerSecond = moving ? FacingTurnDegreesPerSecond : IdleTurnRate(restClipSet);
            // Written with !(>=) so a NaN stillSeconds settles rather than turning.
            return !moving && !(stillSeconds >= IdleTurnSettleSeconds)
                ? BlacksiteIdleFacingMode.Settle
                : BlacksiteIdleFacingMode.TurnNow;
        }

        internal static float FacingHoldFor(
            float remainingSettleSeconds,
            float absYawDegrees,
            float degreesPerSecond)
        {
            // Settle time plus travel time plus margin; for example 0.1 s left, 90 degrees at 68
            // deg/s and 0.1 s margin holds about 1.52 s. The rate floor of 1 avoids division by
            // zero.
            return System.Math.Max(0f, remainingSettleSeconds)
                + System.Math.Abs(absYawDegrees) / System.Math.Max(1f, degreesPerSecond)
                + FacingHoldMarginSeconds;
        }

        // A negative patrol look turns at least PatrolLookMinimumDegrees;
        // a positive one is used as given.
        internal static float PatrolLookYaw(float outwardYaw)
        {
            if (float.IsNaN(outwardYaw))
            {
                return 0f;
            }
            return outwardYaw >= 0f
                ? outwardYaw
                : System.Math.Min(outwardYaw, -PatrolLookMinimumDegrees);
        }

        // Each seed waits between 4 and 7 seconds of stillness.
        internal static float IdleVariantAfterSeconds(int seed)
        {
            // The uint cast keeps negative seeds non-negative; the result is always 4, 5, 6 or 7.
            return 4.0f + ((uint)seed % 4u);
        }

        internal static bool IdleVariantDue(
            float stillSeconds,
            int seed,
            bool inPatrolState,
            bool rest,
            bool handsUnavailable)
        {
            return inPatrolState
                && rest
                && !handsUnavailable
                && stillSeconds >= IdleVariantAfterSeconds(seed);
        }

        // Movement, turning, or leaving rest cancels the alternate rest clip
        // unless it is already on its authored exit.
        internal static bool IdleVariantCancel(
            bool inVariantState,
            bool moving,
            bool turning,
            bool rest,
            bool authoredExit)
        {
            return inVariantState && !authoredExit && (moving || turning || !rest);
        }

        // Gestures need weapon hands, no baton, and a soldier below walk speed;
        // a signal gesture is also suppressed while engaged.
        internal static bool AllowsGesture(
            bool signal,
            bool usesBaton,
            BlacksiteHandOwner owner,
            bool engaged,
            float normalizedSpeed)
        {
            return !usesBaton
                && owner == BlacksiteHandOwner.Weapon
                && normalizedSpeed < 0.05f
                && (!signal || !engaged);
        }
    }
}
