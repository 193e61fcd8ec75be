/*
 * Pure decision helpers for a door-sawing behaviour; they hold no state, and the caller passes in
 * timestamps, flags and a BundyDoorSawMemory. The Idle phase asks for a locked-door verdict, and
 * MayStart turns it into permission to begin. Approach and then Saw or HingeSaw map elapsed time
 * and action state to the next step. Choose and ClassifyLeaf decide from a survey whether the
 * hinge saw or the swing saw applies. RetrySeconds, AfterInterrupt and AfterUnlockFailed rewrite
 * the memory so that MayStart blocks the next attempt for a while, or for good.
 */
using System;

namespace TelviVia.Escalations.Bundy.AI
{
    internal static class BundyDoorSawRules
    {
        /// <summary>
        /// Approach uses the shorter limit while the door is out of reach. Once in reach, it waits
        /// up to the longer limit for the body to become free.
        /// </summary>
        internal const float ApproachTimeoutSeconds = 3f;
        internal const float ApproachMaxSeconds = 6.5f;
        internal const float RetryCooldownSeconds = 5.5f;
        internal const float UnreachableRetrySeconds = 15f;
        internal const float ActionFallbackMarginSeconds = 1f;

        internal const float HingeSawStandOffMetres = 1.9f;
        internal const float HingeSawStandInsetMetres = 0.15f;
        internal const float HingeSawContactHeightMetres = 1.54f;
        internal const float HingeSawStandSampleMetres = 0.25f;
        internal const float HingeSawStartToleranceMetres = 0.15f;
        internal const float HingeSawFlightClearMetres = 1.5f;
        /// <summary>
        /// Times are measured from the start of the hinge saw. Contact ends at 3.67 s, HingeSaw
        /// asks for Release at 4.2 s, and once released the action reports Complete no later than
        /// 4.675 s.
        /// </summary>
        internal const float HingeSawContactEndSeconds = 3.67f;
        internal const float HingeSawReleaseSeconds = 4.2f;
        internal const float HingeSawActionEndSeconds = 4.675f;
        internal const float LeafLaunchForwardMetresPerSecond = 4.2f;
        internal const float LeafLaunchUpMetresPerSecond = 1.0f;
        internal const float LeafLaunchTipRadiansPerSecond = 2.5f;
        internal const float LeafLaunchYawRadiansPerSecond = 0.6f;
        internal const float LeafPoseToleranceDegrees = 1f;
        internal const float LeafPoseToleranceMetres = 0.01f;

        // The animated root of a hinged door turns about its hinge through the leaf's
        // thickness and does not translate.
        internal const float LeafMinTurnDegrees = 20f;
        /// <summary>
        /// ClassifyLeaf accepts a turn between 20 and 180 degrees, inclusive at both ends.
        /// </summary>
        internal const float LeafMaxTurnDegrees = 180f;
        internal const float LeafMaxAxisTiltDegrees = 10f;
        internal const float LeafMaxSlideMetres = 0.25f;
        /// <summary>
        /// The pivot may lie no farther from a width face than the smaller of these two limits. A
        /// 0.8 m leaf allows 0.08 m, while a 1.5 m leaf is capped at 0.1 m.
        /// </summary>
        internal const float PivotEdgeMaxMetres = 0.1f;
        internal const float PivotEdgeMaxWidthFraction = 0.1f;

        /// <summary>
        /// All four conditions must hold. Neither AfterInterrupt nor AfterUnlockFailed clears
        /// UnlockFailed, so once it is set, no later start passes here.
        /// </summary>
        internal static bool MayStart(BundyLockedDoorVerdict verdict, BundyDoorSawMemory memory, bool bodyFree, float now)
        {
            return verdict == BundyLockedDoorVerdict.Unlock
                && !memory.UnlockFailed
                && now >= memory.RetryAt
                && bodyFree;
        }

        internal static bool AsksVerdict(BundyDoorSawPhase phase)
        {
            return phase == BundyDoorSawPhase.Idle;
        }

        /// <summary>
        /// Being in reach with a free body wins at once. Otherwise the limit depends on reach: in
        /// reach but blocked at 4 s after the start gives KeepApproaching (the limit is 6.5 s),
        /// while out of reach at 3 s gives ApproachTimedOut.
        /// </summary>
        internal static BundyDoorSawStep Approach(float now, float approachStartedAt, bool inReach, bool bodyFree)
        {
            if (inReach && bodyFree)
            {
                return BundyDoorSawStep.StartSaw;
            }
            return now - approachStartedAt >= (inReach ? ApproachMaxSeconds : ApproachTimeoutSeconds)
                ? BundyDoorSawStep.ApproachTimedOut
                : BundyDoorSawStep.KeepApproaching;
        }

        /// <summary>
        /// A stopped action counts as Interrupted even after sawSeconds have passed. With
        /// sawSeconds 4, an elapsed time of 3.9 s gives Sawing and 4.0 s gives Complete.
        /// </summary>
        internal static BundyDoorSawStep Saw(float now, float sawStartedAt, float sawSeconds, bool actionRunning)
        {
            if (!actionRunning)
            {
                return BundyDoorSawStep.Interrupted;
            }
            if (now - sawStartedAt < sawSeconds)
            {
                return BundyDoorSawStep.Sawing;
            }
            return BundyDoorSawStep.Complete;
        }

        /// <summary>
        /// Before release, a stopped action is Interrupted, and 4.2 s asks for Release. After
        /// release, both a stopped action and reaching 4.675 s end as Complete, never as
        /// Interrupted. For example, released and running at 4.3 s gives Sawing, and at 4.7 s gives
        /// Complete.
        /// </summary>
        internal static BundyDoorSawStep HingeSaw(float now, float sawStartedAt, bool actionRunning, bool released)
        {
            float elapsed = now - sawStartedAt;
            if (released)
            {
                return actionRunning && elapsed < HingeSawActionEndSeconds ? BundyDoorSawStep.Sawing : BundyDoorSawStep.Complete;
            }
            if (!actionRunning)
            {
                return BundyDoorSawStep.Interrupted;
            }
            return elapsed < HingeSawReleaseSeconds ? BundyDoorSawStep.Sawing : BundyDoorSawStep.Release;
        }

        /// <summary>
        /// The window is half-open. With start 1 and end 3.67, an elapsed time of 1.0 s is inside
        /// and 3.67 s is outside.
        /// </summary>
        internal static bool ContactActive(float now, float sawStartedAt, float contactStartSeconds, float contactEndSeconds)
        {
            float elapsed = now - sawStartedAt;
            return elapsed >= contactStartSeconds && elapsed < contactEndSeconds;
        }

        /// <summary>
        /// The first failing check in this order names the reason. Only a survey that passes every
        /// check gets the Hinge kind; any failure falls back to Swing and keeps the reason.
        /// </summary>
        internal static BundyDoorSawChoice Choose(BundyDoorSawSurvey survey)
        {
            BundyDoorSawReason reason = survey.Leaf != BundyDoorLeafVerdict.Hinged ? BundyDoorSawReason.LeafNotHinged
                : !survey.PartsFound ? BundyDoorSawReason.PartsMissing
                : !survey.StandOnNavMesh ? BundyDoorSawReason.StandOffNavMesh
                : !survey.BodyRoom ? BundyDoorSawReason.NoBodyRoom
                : !survey.FlightRoom ? BundyDoorSawReason.NoFlightRoom
                : BundyDoorSawReason.Hinged;
            return new BundyDoorSawChoice
            {
                Kind = reason == BundyDoorSawReason.Hinged ? BundyDoorSawKind.Hinge : BundyDoorSawKind.Swing,
                Reason = reason,
                Leaf = survey.Leaf,
            };
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure decides. A verdict therefore says
        /// nothing about the checks after it.
        /// </summary>
        internal static BundyDoorLeafVerdict ClassifyLeaf(BundyDoorLeafShape shape)
        {
            // A twin pair is two doors that move together; which one the lock
            // targets is unknown, so neither is taken.
            if (shape.HasTwinDoor || !shape.HasDoorTrigger || shape.HasDoorTriggerB)
            {
                return BundyDoorLeafVerdict.SecondLeaf;
            }
            if (shape.LeafClipCount <= 0)
            {
                return BundyDoorLeafVerdict.NoAnimatedLeaf;
            }
            if (shape.HasSecondAnimator)
            {
                return BundyDoorLeafVerdict.SecondLeaf;
            }
            if (!shape.LockHasSolid || !shape.LockHasInteractTrigger || !shape.LockHasObstacle)
            {
                return BundyDoorLeafVerdict.LockObjectIncomplete;
            }
            if (shape.OpenPoseCount <= 0)
            {
                return BundyDoorLeafVerdict.NoOpenPose;
            }
            // Exactly one open pose and exactly one moving root are required.
            if (shape.OpenPoseCount > 1)
            {
                return BundyDoorLeafVerdict.SeveralOpenPoses;
            }
            if (shape.MoverCount != 1)
            {
                return BundyDoorLeafVerdict.SeveralMovers;
            }
            if (!shape.LockOnLeaf)
            {
                return BundyDoorLeafVerdict.LockNotOnLeaf;
            }
            // Sliding is tested before turning, so a leaf that both slides and turns reports
            // Slides.
            if (shape.TranslationMetres > LeafMaxSlideMetres)
            {
                return BundyDoorLeafVerdict.Slides;
            }
            if (shape.RotationDegrees < LeafMinTurnDegrees || shape.RotationDegrees > LeafMaxTurnDegrees)
            {
                return BundyDoorLeafVerdict.NotRotating;
            }
            if (shape.AxisTiltDegrees > LeafMaxAxisTiltDegrees)
            {
                return BundyDoorLeafVerdict.AxisNotVertical;
            }
            // A hinge outside the thickness fails whatever the distance to the width face.
            if (!shape.HingeThroughThickness || shape.PivotToWidthFace > Math.Min(PivotEdgeMaxMetres, PivotEdgeMaxWidthFraction * shape.LeafWidth))
            {
                return BundyDoorLeafVerdict.PivotNotOnEdge;
            }
            return BundyDoorLeafVerdict.Hinged;
        }

        /// <summary>
        /// Invariant formatting keeps "." as the decimal point under any culture. For example, the
        /// result can be "PivotNotOnEdge: pivot 0.12 m from the nearer width face, width 0.90 m".
        /// Verdicts that carry no measurement print only their name.
        /// </summary>
        internal static string LeafVerdictText(BundyDoorSawSurvey survey)
        {
            BundyDoorLeafVerdict verdict = survey.Leaf;
            BundyDoorLeafShape shape = survey.Shape;
            switch (verdict)
            {
                case BundyDoorLeafVerdict.SeveralOpenPoses:
                    return FormattableString.Invariant($"{verdict}: {shape.OpenPoseCount} open poses");
                case BundyDoorLeafVerdict.SeveralMovers:
                    return FormattableString.Invariant($"{verdict}: {shape.MoverCount} moving roots");
                case BundyDoorLeafVerdict.Slides:
                    return FormattableString.Invariant($"{verdict}: moves {shape.TranslationMetres:F2} m");
                case BundyDoorLeafVerdict.NotRotating:
                    return FormattableString.Invariant($"{verdict}: turns {shape.RotationDegrees:F1} deg");
                case BundyDoorLeafVerdict.AxisNotVertical:
                    return FormattableString.Invariant($"{verdict}: hinge axis {shape.AxisTiltDegrees:F1} deg off vertical");
                case BundyDoorLeafVerdict.PivotNotOnEdge:
                    return FormattableString.Invariant($"{verdict}: pivot {shape.PivotToWidthFace:F2} m from the nearer width face, width {shape.LeafWidth:F2} m")
                        + (shape.HingeThroughThickness ? string.Empty : ", outside the thickness");
                default:
                    return verdict.ToString();
            }
        }

        /// <summary>
        /// The longer wait applies only when the door was never reached before the approach timed
        /// out. Every other case uses the shorter cooldown.
        /// </summary>
        internal static float RetrySeconds(bool approachTimedOut, bool reachedDoor)
        {
            return approachTimedOut && !reachedDoor ? UnreachableRetrySeconds : RetryCooldownSeconds;
        }

        /// <summary>
        /// Only UnlockFailed is carried into the new memory. With now 100 and retrySeconds 5.5,
        /// RetryAt becomes 105.5, and MayStart refuses until then.
        /// </summary>
        internal static BundyDoorSawMemory AfterInterrupt(BundyDoorSawMemory memory, float now, float retrySeconds)
        {
            return new BundyDoorSawMemory { UnlockFailed = memory.UnlockFailed, RetryAt = now + retrySeconds };
        }

        /// <summary>
        /// RetryAt is left as it was; only the failure flag is set before the value is returned.
        /// </summary>
        internal static BundyDoorSawMemory AfterUnlockFailed(BundyDoorSawMemory memory)
        {
            memory.UnlockFailed = true;
            return memory;
        }

        /// <summary>
        /// The match is a plain substring test against lowercase words, so the caller must pass a
        /// lowercased chain. "door_woodframe" matches "wood" and gives Wood, while a null chain or
        /// no match gives Metal.
        /// </summary>
        internal static BundySawContactMaterial MaterialForDoor(string lowerCaseNameChain)
        {
            if (lowerCaseNameChain != null)
            {
                for (int i = 0; i < WoodDoorNameWords.Length; i++)
                {
                    if (lowerCaseNameChain.Contains(WoodDoorNameWords[i]))
                    {
                        return BundySawContactMaterial.Wood;
                    }
                }
            }
            return BundySawContactMaterial.Metal;
        }

        private static readonly string[] WoodDoorNameWords = { "fancy", "wood", "plank", "timber" };
    }
}
