using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval;

internal readonly struct BlacksiteLadderPose
{
    internal readonly string State;
    internal readonly bool ClimbAuthored;
    internal readonly bool PresentsLadder;

    internal BlacksiteLadderPose(string state, bool climbAuthored, bool presentsLadder)
    {
        State = state;
        ClimbAuthored = climbAuthored;
        PresentsLadder = presentsLadder;
    }
}

internal static class BlacksiteTraversalPresentation
{
    internal const string BatonRope = "BatonRope";
    internal const string BatonJump = "BatonJump";
    internal const string BatonJumpRunning = "BatonJumpRunning";
    internal const string RifleLadderMount = "LadderMount";
    // Speed 1 is the only un-extracted value — the clips were sampled at 1.
    internal const float LadderClimbRate = 1f;
    internal const string RifleLadderClimb = "LadderClimb";
    internal const string RifleLadderDescend = "LadderDescend";
    internal const string RifleLadderTopOut = "LadderTopOut";
    internal const string Fallback = "StandingPatrol";
    internal const float LadderPlaybackSpeed = 1f;
    // Measured: the two proven Sprinting-backed crossings span 1.3765-
    // 2.1438 s, and the fallback no longer skates — it matches their feel.
    internal const float CrossingSpeedMin = 0.7f;
    internal const float CrossingSpeedMax = 1.6f;

    internal static bool IsRope(BlacksiteTraversalKind kind)
        => kind is BlacksiteTraversalKind.RopeDescend or BlacksiteTraversalKind.RopeAscend;

    /// <summary>
    /// The blend is capped at 1: role speed 2.4 gives 0.5, and any speed up to 1.2 gives 1.
    /// </summary>
    internal static float LadderFallbackBlend(float roleMoveSpeed)
        => Mathf.Clamp01(1.2f / Mathf.Max(0.1f, roleMoveSpeed));

    /// <summary>
    /// The same ratio without the cap. The 0.1 floor bounds it at 12 when speed is zero.
    /// </summary>
    internal static float LadderFallbackSpeed(float roleMoveSpeed)
        => 1.2f / Mathf.Max(0.1f, roleMoveSpeed);

    // A descending ladder plays the descend state; every other kind climbs.
    internal static string LadderRiseState(
        BlacksiteTraversalKind kind,
        string climbState,
        string descendState)
        => kind == BlacksiteTraversalKind.LadderDown ? descendState : climbState;

    internal static bool TopsOut(BlacksiteTraversalKind kind, bool topOutAuthored)
        => kind != BlacksiteTraversalKind.LadderDown && topOutAuthored;

    internal static bool OnLadder(BlacksiteLadderPhase phase)
        => phase is BlacksiteLadderPhase.Mounting
            or BlacksiteLadderPhase.Climbing
            or BlacksiteLadderPhase.Dismounting;

    internal static BlacksiteLadderPose LadderPoseForPhase(
        BlacksiteLadderPhase phase,
        BlacksiteTraversalKind kind,
        string mountState,
        string climbState,
        string descendState,
        string topOutState,
        bool climbAuthored)
    {
        // When the phase is off the ladder or the climb is unauthored, the pose falls back to
        // patrol and does not present the ladder.
        if (!OnLadder(phase) || !climbAuthored)
            return new BlacksiteLadderPose(Fallback, climbAuthored, false);
        var state = phase switch
        {
            BlacksiteLadderPhase.Mounting => mountState,
            BlacksiteLadderPhase.Dismounting => topOutState,
            _ => LadderRiseState(kind, climbState, descendState),
        };
        return new(state, true, true);
    }

    internal static bool IsJump(BlacksiteTraversalKind kind)
        => kind is BlacksiteTraversalKind.Jump or BlacksiteTraversalKind.JumpRunning;

    internal static string JumpState(
        BlacksiteTraversalKind kind,
        string standingState,
        string runningState)
        => kind == BlacksiteTraversalKind.JumpRunning ? runningState : standingState;

    // The catalogue crossings are Sprinting-backed (measured 1.3765-2.1438 s);
    // drive each to the arc crossing time so the clip reads as the clip shape
    // the knob was baked for, clamped only to the proven per-second range.
    internal static float CrossingAnimatorSpeed(float clipSeconds, float crossingSeconds)
        => Mathf.Clamp(
            clipSeconds / Mathf.Max(0.01f, crossingSeconds),
            CrossingSpeedMin,
            CrossingSpeedMax);

    // The anchored jump's body-axis clearance sweep crosses JumpRate 0.67 x
    // arc * 0.6 into the jump curve's 0.67 end, so the animator must drive
    // at 0.67/crossing: a 2.7 m / 0.88 s gap plays at 0.761.
    internal static float JumpAnimatorSpeed(float crossingSeconds)
        => 0.67f / Mathf.Max(0.01f, crossingSeconds);

    /// <summary>
    /// The clip shows only while 0.6 of the jump rate stays within the curve's 0.67 end, which
    /// allows rates up to about 1.117.
    /// </summary>
    internal static bool ShowsJumpClip(float jumpRate)
        => jumpRate * 0.6f <= 0.67f;
}
