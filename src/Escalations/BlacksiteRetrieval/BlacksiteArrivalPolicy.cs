/*
 * Resolves per-target arrival thresholds. Resolve takes a stop distance, an optional reach profile
 * and an order tolerance, and builds a BlacksiteArrivalContract whose stop distance, arrival floor
 * and tolerance it raises so they never decrease. The contract then derives an advance radius from
 * them. The remaining helpers size substitute goals and claim offsets from the same settle
 * distance. WithinArrival tests the horizontal distance, and adds a height check for the
 * entrance-handoff case.
 */
using System;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>
/// One route target's resolved arrival thresholds.
/// </summary>
internal readonly struct BlacksiteArrivalContract
{
    internal float StopDistance { get; }
    internal float ArrivalFloor { get; }
    internal float ArrivalTolerance { get; }
    internal string StopOwner { get; }
    internal float ReachRadius { get; }

    internal bool HasReach => ReachRadius > 0f;

    internal BlacksiteArrivalContract(float stopDistance, float arrivalFloor, float arrivalTolerance, string stopOwner, float reachRadius)
    {
        StopDistance = stopDistance;
        ArrivalFloor = arrivalFloor;
        ArrivalTolerance = arrivalTolerance;
        // A null or blank owner becomes "default", so StopOwner is never empty.
        StopOwner = string.IsNullOrWhiteSpace(stopOwner) ? "default" : stopOwner;
        ReachRadius = reachRadius;
    }

    /// <summary>
    /// Resolve raises floor to stop and tolerance to floor, so its contracts satisfy this for
    /// finite inputs.
    /// </summary>
    internal bool Ordered => StopDistance <= ArrivalFloor && ArrivalFloor <= ArrivalTolerance;

    /// <summary>
    /// This takes the largest of floor plus 0.2, tolerance and 0.6. For example, floor 0.9 and
    /// tolerance 0.9 give 1.1.
    /// </summary>
    internal float AdvanceRadius
    {
        get
        {
            float radius = ArrivalFloor + BlacksiteArrivalPolicy.SettleSlack;
            if (radius < ArrivalTolerance)
                radius = ArrivalTolerance;
            return radius < BlacksiteArrivalPolicy.LegacyAdvanceRadius ? BlacksiteArrivalPolicy.LegacyAdvanceRadius : radius;
        }
    }

    /// <summary>
    /// AdvanceRadius is never below ArrivalTolerance, so this holds whenever Ordered does.
    /// </summary>
    internal bool OrderedForFollowing => Ordered && ArrivalTolerance <= AdvanceRadius;
}

/// <summary>
/// The arrival verdict's thresholds, resolved once per route target.
///
/// <para>
/// This split is the lifecycle's arrival contract: stop distance owns where the
/// agent parks, the arrival tolerance owns whether the lifecycle trusts it.
/// </para>
/// </summary>
internal static class BlacksiteArrivalPolicy
{
    internal const float DefaultStoppingDistance = 1.1f;

    internal const float GroundRouteStoppingDistance = 0.25f;

    internal const float SettleSlack = 0.2f;

    internal const float ProfileReachMargin = 0.1f;

    internal const float LegacyAdvanceRadius = 0.6f;

    internal const float LegacyArrivalFloorMinimum = 0.9f;

    internal const float LegacyArrivalSlack = 0.35f;

    internal const float ArrivalMargin = 0.3f;

    internal const float AgentRadius = 0.45f;

    internal const float ReissueHysteresis = 1f;

    internal const float MinDestinationChange = 1.45f;

    internal const float EntranceHandoffDistance = 3f;

    internal const float ClaimSeparationBase = 0.9f;

    internal const float ClaimSeparationStep = 0.45f;

    internal const float MaxClaimOffset = 1.3499999f;

    private const int ClaimFitsHandoff = 1;

    internal const float SubstituteEpsilon = 0.01f;

    internal static int TableProofs => 1;

    /// <summary>
    /// The stop distance is floored at 0.1 before the 0.3 margin is added: a stop of 0.25 gives
    /// 0.55, and a stop of 0 gives 0.4.
    /// </summary>
    internal static float LegSettle(float stopDistance)
    {
        return Math.Max(ProfileReachMargin, stopDistance) + ArrivalMargin;
    }

    /// <summary>
    /// A goal radius of 2 with a stop of 0.25 accepts a substitute up to 1.46 from the goal, with
    /// 0.01 of slack.
    /// </summary>
    internal static bool SubstituteSatisfies(float substituteToGoal, float goalRadius, float stopDistance)
    {
        return substituteToGoal + LegSettle(stopDistance) <= goalRadius + SubstituteEpsilon;
    }

    /// <summary>
    /// The result is capped at MaxClaimOffset but has no lower bound, so a long leg can make it
    /// negative.
    /// </summary>
    internal static float ClaimAllowance(float goalRadius, float stopDistance, float legToGoal)
    {
        return Math.Min(MaxClaimOffset, goalRadius - LegSettle(stopDistance) - legToGoal);
    }

    /// <summary>
    /// Stop 0.25 with no reach gives floor max(0.9, 0.6) = 0.9. The tolerance of 0.55 is raised to
    /// 0.9, so the radius is 1.1.
    /// </summary>
    internal static float GroundRouteAdvanceRadius =>
        Resolve(GroundRouteStoppingDistance, "ground-route", false, 0f, 0f, 0f).AdvanceRadius;

    /// <summary>
    /// A corridor zeroes the tolerance, so Resolve falls back to the stop distance plus
    /// ArrivalMargin.
    /// </summary>
    internal static float OrderToleranceFor(bool corridor, float orderTolerance)
    {
        return corridor ? 0f : orderTolerance;
    }

    /// <summary>
    /// The height check applies only while the goal is in force and the order tolerance exactly
    /// equals EntranceHandoffDistance.
    /// </summary>
    internal static bool WithinArrival(float horizontal, float vertical, float tolerance, bool goalInForce, float orderTolerance, float handoffHeight)
    {
        return horizontal <= tolerance
            && (!goalInForce || orderTolerance != EntranceHandoffDistance || Math.Abs(vertical) <= handoffHeight);
    }

    /// <summary>
    /// With a reach stop of 0.5, a radius of 1.0 and a stop of 0.25, the floor is min(0.7, 0.9) =
    /// 0.7. The tolerance of 0.55 is then raised to 0.7. A negative reach radius is stored as 0, so
    /// HasReach reads false.
    /// </summary>
    internal static BlacksiteArrivalContract Resolve(float stopDistance, string stopOwner, bool hasReach, float reachStopDistance, float reachRadius, float orderTolerance)
    {
        float stop = Math.Max(ProfileReachMargin, stopDistance);
        float floor = hasReach
            ? Math.Min(reachStopDistance + SettleSlack, reachRadius - ProfileReachMargin)
            : Math.Max(LegacyArrivalFloorMinimum, stop + LegacyArrivalSlack);
        if (floor < stop)
            floor = stop;
        float tolerance = orderTolerance > 0f ? orderTolerance : stop + ArrivalMargin;
        if (tolerance < floor)
            tolerance = floor;
        return new BlacksiteArrivalContract(stop, floor, tolerance, stopOwner, hasReach ? Math.Max(0f, reachRadius) : 0f);
    }
}
