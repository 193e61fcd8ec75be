using System;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>
///     Pure aim policy constants and helpers with no Unity runtime dependency.
/// </summary>
internal static class BlacksiteAimPosePolicy
{
    /// <summary>
    ///     The overlay Animator states: the patrol and aimed rifle poses.
    /// </summary>
    internal static readonly string[] OverlayStateNames =
    {
        "StandingPatrol",
        "StandingAimed",
    };

    /// <summary>
    /// Every Animator state in which a shot may be considered; states missing from this table
    /// classify as Unsupported and never accept a shot.
    /// </summary>
    internal static readonly System.ValueTuple<string, BlacksiteFirePoseKind>[] FirePoseStates =
    {
        ("StandingAimed", BlacksiteFirePoseKind.Aimed),
        ("StandingFire", BlacksiteFirePoseKind.Aimed),
        ("WalkingFire", BlacksiteFirePoseKind.Aimed),
        ("RunningFire", BlacksiteFirePoseKind.Aimed),
        ("CrouchedLocomotion", BlacksiteFirePoseKind.Aimed),
        ("CrouchFire", BlacksiteFirePoseKind.Aimed),
        ("RestToAim", BlacksiteFirePoseKind.Raise),
        ("StandingPatrol", BlacksiteFirePoseKind.PatrolOverlay),
    };

    internal const string AimLayerName = "Aim";

    internal const string CarryLayerName = "Carry";
    internal const float CarryBlendSeconds = 0.12f;
    internal const float SupportBlendSeconds = 0.16f;
    internal const float SupportTwistLimitDegrees = 25f;
    internal const float SupportFlexLimitDegrees = 70f;
    internal const float SupportDeviationLimitDegrees = 30f;
    internal const float SupportWrapLimitDegrees = 45f;
    internal const float SupportSwivelLimitDegrees = 35f;

    /// <summary>
    ///     Looks up the fire pose kind of an Animator state; unknown states
    ///     are unsupported.
    /// </summary>
    internal static BlacksiteFirePoseKind ClassifyFirePose(string stateName)
    {
        // Linear scan with ordinal string equality; the first match wins, so a duplicate name
        // would take the earlier kind.
        for (int i = 0; i < FirePoseStates.Length; i++)
            if (FirePoseStates[i].Item1 == stateName)
                return FirePoseStates[i].Item2;
        return BlacksiteFirePoseKind.Unsupported;
    }

    /// <summary>
    ///     Aimed poses always accept a shot; the raise accepts once it has
    ///     left its transition and reached its ready point; the patrol
    ///     overlay accepts only while the aim overlay is raised.
    /// </summary>
    internal static bool AcceptsFirePose(BlacksiteFirePoseKind kind, float normalizedTime, bool inTransition, bool aimOverlayRaised)
    {
        switch (kind)
        {
            case BlacksiteFirePoseKind.Aimed:
                return true;
            case BlacksiteFirePoseKind.Raise:
                // 0.9 of the raise clip; a raise still blending in never fires, even past that
                // point.
                return !inTransition && normalizedTime >= RaiseReadyNormalizedTime;
            case BlacksiteFirePoseKind.PatrolOverlay:
                return aimOverlayRaised;
            default:
                return false;
        }
    }

    internal const float RaiseReadyNormalizedTime = 0.9f;

    /// <summary>
    ///     Signed pitch clamps to <see cref="MaxPitchUpDegrees"/> above and
    ///     <see cref="MaxPitchDownDegrees"/> below.
    /// </summary>
    internal const float MaxPitchUpDegrees = 30f;

    internal const float MaxPitchDownDegrees = 22f;
    internal const float LayerBlendInSeconds = 0.18f;
    internal const float LayerBlendOutSeconds = 0.28f;
    internal const float PitchSmoothingSeconds = 0.12f;
    /// <summary>
    /// The spine, chest and upper-chest shares add up to 1.0, so the whole clamped pitch spreads
    /// across the three bones.
    /// </summary>
    internal const float SpinePitchShare = 0.30f;
    internal const float ChestPitchShare = 0.45f;
    internal const float UpperChestPitchShare = 0.25f;
    internal const float LookHeadWeight = 0.8f;
    internal const float LookBodyWeight = 0f;

    internal const float LookEyesWeight = 0f;

    internal const float LookClampWeight = 0.55f;

    internal static float ClampPitch(float pitchDegrees)
    {
        // NaN would pass through Min and Max unchanged, so it is pinned to level instead.
        if (float.IsNaN(pitchDegrees)) return 0f;
        // Range is -22 to +30 degrees; for example, 40 becomes 30 and -40 becomes -22.
        return Math.Max(-MaxPitchDownDegrees, Math.Min(MaxPitchUpDegrees, pitchDegrees));
    }

    /// <summary>
    ///     Head-relative pitch: positive when the target stands above the
    ///     chest, negative when it stands below, clamped to the reliable
    ///     range. Horizontal distance floors at a small epsilon so a target
    ///     directly above or below reads as vertical rather than singular.
    /// </summary>
    internal static float ComputePitchDegrees(float verticalOffset, float horizontalDistance)
    {
        // The 0.35 floor keeps Atan2 away from a zero horizontal: an offset of 1 straight up gives
        // atan2(1, 0.35) ≈ 70.7°, which clamps to 30.
        float horizontal = Math.Max(0.35f, horizontalDistance);
        double radians = Math.Atan2(verticalOffset, horizontal);
        return ClampPitch((float)(radians * 180.0 / Math.PI));
    }

    /// <summary>
    ///     Advances the override layer weight toward its target without ever
    ///     overshooting.
    /// </summary>
    internal static float StepWeight(float current, bool engaged, float deltaSeconds)
    {
        float target = engaged ? 1f : 0f;
        float seconds = engaged ? LayerBlendInSeconds : LayerBlendOutSeconds;
        // A negative delta counts as zero, so the weight never moves backwards; a non-positive
        // duration snaps straight to the target.
        float step = seconds <= 0f ? 1f : Math.Max(0f, deltaSeconds) / seconds;
        // For example, blending in at delta 0.06 steps by 0.06/0.18 ≈ 0.33 per call, capped at 1.
        if (current < target) return Math.Min(target, current + step);
        return Math.Max(target, current - step);
    }

    internal static float StepCarryWeight(float current, bool carrying, float deltaSeconds)
    {
        return StepSymmetric(current, carrying, CarryBlendSeconds, deltaSeconds);
    }

    /// <summary>
    /// Same stepping rule as StepWeight, but with one duration in both directions.
    /// </summary>
    private static float StepSymmetric(float current, bool raised, float seconds, float deltaSeconds)
    {
        float target = raised ? 1f : 0f;
        float step = seconds <= 0f ? 1f : Math.Max(0f, deltaSeconds) / seconds;
        if (current < target) return Math.Min(target, current + step);
        return Math.Max(target, current - step);
    }

    /// <summary>
    ///     Eases the applied pitch toward the latest target so sudden target
    ///     jumps do not flick the aim line.
    /// </summary>
    internal static float SmoothPitch(float current, float target, float deltaSeconds)
    {
        // A zero or negative delta jumps straight to the target rather than dividing into a stale
        // value.
        if (deltaSeconds <= 0f) return target;
        // Frame-rate independent exponential ease: at delta 0.12 the pitch covers 1 - e^-1 ≈ 63%
        // of the gap.
        float alpha = 1f - (float)Math.Exp(-deltaSeconds / PitchSmoothingSeconds);
        return current + (target - current) * alpha;
    }
}
