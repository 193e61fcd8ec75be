using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>
    /// An immutable squad-wide order; the constructor normalizes forward, clamps confidence to 0..1
    /// and keeps the uncertainty radius at zero or above.
    /// </summary>
    internal readonly struct BlacksiteSquadOrder
    {
        internal int Sequence { get; }

        internal BlacksiteSquadOrderKind Kind { get; }

        internal BlacksiteFormationKind Formation { get; }

        internal Vector3 Anchor { get; }

        internal Vector3 Forward { get; }

        internal float Confidence { get; }

        internal float UncertaintyRadius { get; }

        internal bool ExactContact { get; }

        internal bool HasAssignedSweepPoint { get; }

        internal Vector3 AssignedSweepPoint { get; }

        internal BlacksiteSquadOrder(
            int sequence,
            BlacksiteSquadOrderKind kind,
            BlacksiteFormationKind formation,
            Vector3 anchor,
            Vector3 forward,
            float confidence = 0f,
            float uncertaintyRadius = 0f,
            bool exactContact = false,
            bool hasAssignedSweepPoint = false,
            Vector3 assignedSweepPoint = default(Vector3))
        {
            Sequence = sequence;
            Kind = kind;
            Formation = formation;
            Anchor = anchor;
            // Vectors too short to normalize safely fall back to world forward, so Forward is
            // always unit length.
            Forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
            Confidence = Mathf.Clamp01(confidence);
            UncertaintyRadius = Mathf.Max(0f, uncertaintyRadius);
            ExactContact = exactContact;
            HasAssignedSweepPoint = hasAssignedSweepPoint;
            AssignedSweepPoint = assignedSweepPoint;
        }
    }

    /// <summary>
    /// The geometric profile an approach is solved for: how close the bodies settle, and how near
    /// still counts as arrived.
    /// </summary>
    internal readonly struct BlacksiteApproachProfile
    {
        /// <summary>
        /// Slack added to the stop distance to give the settled distance; also the smallest
        /// reach radius a profile may have.
        /// </summary>
        internal const float SettleSlack = 0.2f;

        internal bool HasValue { get; }

        internal float StopDistance { get; }

        internal float ReachRadius { get; }

        /// <summary>
        /// The point a body faces once arrived, when <see cref="RequiresFacing"/> is set.
        /// </summary>
        internal Vector3 FacingPoint { get; }

        internal bool RequiresFacing { get; }

        /// <summary>
        /// Whether a body must take the operator's lane, not merely settle at the stand point.
        /// </summary>
        internal bool OperatorLane { get; }

        internal BlacksiteApproachProfile(
            float stopDistance,
            float reachRadius,
            Vector3 facingPoint,
            bool requiresFacing = true,
            bool operatorLane = true)
        {
            // The stop distance never drops below 0.15, so SettledDistance is at least 0.35.
            StopDistance = Mathf.Max(0.15f, stopDistance);
            // Because the reach floor equals the slack, a profile with the smallest stop (0.35
            // settled) against the smallest reach (0.2) does not settle inside reach.
            ReachRadius = Mathf.Max(SettleSlack, reachRadius);
            FacingPoint = facingPoint;
            RequiresFacing = requiresFacing;
            OperatorLane = operatorLane;
            // HasValue is set only here, so default(BlacksiteApproachProfile) reads as no profile,
            // with zero distances that the derived properties guard against.
            HasValue = true;
        }

        /// <summary>
        /// The horizontal distance a body settles at: the stop distance plus the settle slack.
        /// </summary>
        internal float SettledDistance => StopDistance + SettleSlack;

        /// <summary>
        /// Whether the settled distance lies strictly inside the reach radius.
        /// </summary>
        internal bool SettlesInsideReach => HasValue && SettledDistance < ReachRadius;

        /// <summary>
        /// How much reach remains beyond the settled distance. Zero for a profile with no value.
        /// </summary>
        internal float RelocationBudget => HasValue ? Mathf.Max(0f, ReachRadius - SettledDistance) : 0f;
    }

    /// <summary>
    /// An immutable per-member order. The With methods rebuild it through the full constructor, so
    /// fields derived there are recomputed, not copied.
    /// </summary>
    internal readonly struct BlacksiteMemberOrder
    {
        internal BlacksiteSquadOrder SquadOrder { get; }

        internal Vector3 Destination { get; }

        internal Vector3 PreferredFacing { get; }

        internal float SeparationRadius { get; }

        internal float ArrivalTolerance { get; }

        internal bool IsInteractionOperator { get; }

        internal bool IsPlayerResponse { get; }

        internal bool TargetOutside { get; }

        /// <summary>
        /// Whether the squad order carries an assigned sweep point for this member.
        /// </summary>
        internal bool HasAssignedSweepPoint { get; }

        /// <summary>The committed sweep destination when HasAssignedSweepPoint.</summary>
        internal Vector3 AssignedSweepPoint { get; }

        /// <summary>The geometric profile the approach is certified from: stop and arrival
        /// distances, and the point the operator orients toward once arrived.</summary>
        internal BlacksiteApproachProfile Approach { get; }

        /// <summary>
        /// Whether <see cref="DutyKind"/> names this order's job; otherwise the squad order kind does.
        /// </summary>
        internal bool HasDutyKind { get; }

        internal BlacksiteJobKind DutyKind { get; }

        /// <summary>The pace the order is carried out at.</summary>
        internal BlacksiteOrderPace Pace { get; }

        /// <summary>The order's source tag: the duty kind when stated, else the squad order kind.</summary>
        internal string IssuerTag => HasDutyKind ? "duty:" + DutyKind.ToString() : "order:" + SquadOrder.Kind.ToString();

        /// <summary>
        /// Short form: no player response, not outside, no duty kind, normal pace.
        /// </summary>
        internal BlacksiteMemberOrder(
            BlacksiteSquadOrder squadOrder,
            Vector3 destination,
            Vector3 preferredFacing,
            float separationRadius,
            float arrivalTolerance,
            bool isInteractionOperator,
            BlacksiteApproachProfile approach = default(BlacksiteApproachProfile))
            : this(squadOrder, destination, preferredFacing, separationRadius, arrivalTolerance,
                   isInteractionOperator, false, false, approach, false, BlacksiteJobKind.Objective,
                   BlacksiteOrderPace.Normal)
        {
        }

        internal BlacksiteMemberOrder(
            BlacksiteSquadOrder squadOrder,
            Vector3 destination,
            Vector3 preferredFacing,
            float separationRadius,
            float arrivalTolerance,
            bool isInteractionOperator,
            bool isPlayerResponse,
            bool targetOutside,
            BlacksiteApproachProfile approach = default(BlacksiteApproachProfile),
            bool hasDutyKind = false,
            BlacksiteJobKind dutyKind = BlacksiteJobKind.Objective,
            BlacksiteOrderPace pace = BlacksiteOrderPace.Normal)
        {
            Approach = approach;
            SquadOrder = squadOrder;
            Destination = destination;
            PreferredFacing = preferredFacing;
            SeparationRadius = separationRadius;
            // Infiltrate orders always get a 3-unit tolerance, whatever the caller passes. Because
            // WithDutyKind and WithPace pass ArrivalTolerance back through this constructor, the
            // override holds on copies too.
            ArrivalTolerance = squadOrder.Kind == BlacksiteSquadOrderKind.Infiltrate
                ? 3f
                : arrivalTolerance;
            IsInteractionOperator = isInteractionOperator;
            IsPlayerResponse = isPlayerResponse;
            TargetOutside = targetOutside;
            // The sweep point comes only from the squad order; a member order has no way to set
            // its own.
            HasAssignedSweepPoint = squadOrder.HasAssignedSweepPoint;
            AssignedSweepPoint = squadOrder.AssignedSweepPoint;
            HasDutyKind = hasDutyKind;
            DutyKind = dutyKind;
            Pace = pace;
        }

        /// <summary>
        /// The record with a duty kind set; every other field copies unchanged.
        /// HasDutyKind is true afterwards.
        /// </summary>
        internal BlacksiteMemberOrder WithDutyKind(BlacksiteJobKind kind)
        {
            // The approach profile passes through unchanged, so a default (valueless) profile
            // stays valueless.
            return new BlacksiteMemberOrder(
                SquadOrder, Destination, PreferredFacing, SeparationRadius, ArrivalTolerance,
                IsInteractionOperator, IsPlayerResponse, TargetOutside, Approach, true, kind, Pace);
        }

        /// <summary>The record with a pace applied; every other field copies unchanged.</summary>
        internal BlacksiteMemberOrder WithPace(BlacksiteOrderPace pace)
        {
            return new BlacksiteMemberOrder(
                SquadOrder, Destination, PreferredFacing, SeparationRadius, ArrivalTolerance,
                IsInteractionOperator, IsPlayerResponse, TargetOutside, Approach,
                HasDutyKind, DutyKind, pace);
        }
    }

}
