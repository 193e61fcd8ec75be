/*
 * Holds the blacksite retrieval squad's decision rules and small state types. The squad planner
 * picks the member who should pull the ship's magnet lever and builds member orders, follow orders
 * and per-member duty records that hold timers, goals and sentinels. The objective policy turns
 * plain flags and numbers into reservation, extraction, return, withdrawal and release decisions.
 * DecideRelease chains several of these rules and updates the attempt history it is given. The
 * cable phase helpers classify a byte motion state, the passage queue puts one resource lane,
 * broker-provided or local, behind a simple request/advance/release interface, and the patrol
 * candidate carries one scored ground point.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Contracts.Payload;

namespace TelviVia.Escalations.BlacksiteRetrieval;

internal sealed partial class BlacksiteObjectiveManifestController
{
    internal sealed partial class BlacksiteSquadPlanner
    {
        /// <summary>
        /// Which member pulls the lever: one already holding that duty, or else
        /// the eligible member closest to the lever.
        /// </summary>
        internal BlacksiteSoldierAI LeverPuller()
        {
            BlacksiteShipController ship = _manifest.Ship;
            BlacksiteSoldierAI best = null;
            float bestDistance = float.PositiveInfinity;
            Vector3? stand = null;
            // Members are checked in list order. The first one who already holds a PullLever duty
            // for this ship is returned at once, even if a closer member came earlier in the loop.
            foreach (BlacksiteSoldierAI commando in _manifest._members)
            {
                // A member is skipped if it can never load, is inside, is stunned, is called in as
                // a guard, is answering a player, is fighting, holds any record or already has its
                // own job.
                if (!CouldEverLoad(commando)
                    || !commando.isOutside
                    || commando.ReplicatedStunned
                    || _manifest.GuardCalledIn(commando.NetworkObjectId)
                    || _manifest.HasPlayerResponse(commando)
                    || commando.IsObjectiveCombatActive
                    || _manifest.HoldsAnyRecord(commando.NetworkObjectId)
                    || _manifest.HasOwnJob(commando))
                {
                    continue;
                }

                // Members withdrawing from the raid are still eligible while the manifest is
                // returning. Otherwise they are skipped.
                if (!_manifest.Returning && commando.IsRaidWithdrawing)
                {
                    continue;
                }

                // Members with no duty entry yield null here and go straight to the distance test.
                var existing = _duties.TryGetValue(commando.NetworkObjectId, out Duty held) ? held : null;
                if (existing != null
                    && existing.Intent.Kind == BlacksiteJobKind.PullLever
                    && existing.Intent.Holder == ship.NetworkObjectId)
                {
                    return commando;
                }

                // The lever pose is read only once, and only after some member has passed every
                // filter.
                stand ??= ship.MagnetLeverPose.position;
                // Squared distance ranks the same as distance, so no square root is needed.
                // Because the test is strict, the earlier member wins a tie.
                float squared = (commando.transform.position - stand.Value).sqrMagnitude;
                if (squared < bestDistance)
                {
                    bestDistance = squared;
                    best = commando;
                }
            }

            // This is null when no member passes the filters.
            return best;
        }

        /// <summary>
        /// Wraps a single-member squad order with id 0 and spread-security formation, whose
        /// direction is facing minus point. With no approach profile the reach radius falls back to
        /// 0.65. With one, the profile's ReachRadius is used and the approach flag is set.
        /// </summary>
        internal static BlacksiteMemberOrder MakeOrder(
            BlacksiteSquadOrderKind kind,
            Vector3 point,
            Vector3 facing,
            BlacksiteApproachProfile approach = default)
        {
            return new BlacksiteMemberOrder(
                new BlacksiteSquadOrder(0, kind, BlacksiteFormationKind.SpreadSecurity, point, facing - point, 0f, 0f, false, false, default(Vector3)),
                point,
                facing,
                1.1f,
                approach.HasValue ? approach.ReachRadius : 0.65f,
                approach.HasValue,
                approach);
        }

        /// <summary>
        /// An immutable follow instruction. WithSequence changes only the sequence number, and
        /// SameAs ignores the sequence when comparing.
        /// </summary>
        internal readonly struct BlacksiteFollowOrder
        {
            internal readonly BlacksiteFollowTarget Target;
            internal readonly BlacksiteSoldierAI.BlacksiteNavigator.BlacksiteFollow Follow;
            internal readonly BlacksiteSoldierAI Anchor;
            internal readonly ulong AnchorId;
            internal readonly bool CarriesObjective;
            internal readonly int AnchorAttempt;
            internal readonly int Sequence;

            internal BlacksiteFollowOrder(
                BlacksiteFollowTarget target,
                BlacksiteSoldierAI.BlacksiteNavigator.BlacksiteFollow follow,
                BlacksiteSoldierAI anchor,
                bool carriesObjective,
                int anchorAttempt,
                int sequence = 0)
            {
                Target = target;
                Follow = follow;
                Anchor = anchor;
                // When there is no anchor, AnchorId is stored as 0, so two anchorless orders
                // compare equal on this field.
                AnchorId = anchor != null ? anchor.NetworkObjectId : 0UL;
                CarriesObjective = carriesObjective;
                AnchorAttempt = anchorAttempt;
                Sequence = sequence;
            }

            internal bool IsFollow => Target != BlacksiteFollowTarget.None;

            internal BlacksiteObjectiveManifestController.BlacksiteSquadPlanner.BlacksiteFollowOrder WithSequence(int sequence)
            {
                return new BlacksiteObjectiveManifestController.BlacksiteSquadPlanner.BlacksiteFollowOrder(
                    Target, Follow, Anchor, CarriesObjective, AnchorAttempt, sequence);
            }

            /// <summary>
            /// SameAs compares by AnchorId rather than the anchor reference, and ignores Follow and
            /// Sequence. A non-follow order never matches anything, not even another non-follow
            /// order.
            /// </summary>
            internal bool SameAs(in BlacksiteObjectiveManifestController.BlacksiteSquadPlanner.BlacksiteFollowOrder other)
            {
                return IsFollow
                    && Target == other.Target
                    && AnchorId == other.AnchorId
                    && CarriesObjective == other.CarriesObjective
                    && AnchorAttempt == other.AnchorAttempt;
            }
        }

        /// <summary>
        /// Mutable planning state kept for one member, looked up by network object id in the
        /// planner's duty table.
        /// </summary>
        private sealed class Duty
        {
            internal BlacksiteMemberOrder Order;
            internal BlacksiteSquadAssignment Assignment;
            internal (BlacksiteJobKind Kind, ulong Holder, BlacksiteObjectivePhase Phase, bool FinalApproach) Intent;
            /// <summary>
            /// Both timers start at positive infinity, a time the clock never reaches, until they
            /// are scheduled.
            /// </summary>
            internal float NextPlan = float.PositiveInfinity;
            internal float ReviseAt = float.PositiveInfinity;
            internal bool IssuedOutside;
            /// <summary>
            /// ulong.MaxValue marks that no goal row is set. Likewise, -1 marks the unset backup
            /// count, frontier room and member index below.
            /// </summary>
            internal ulong GoalRow = ulong.MaxValue;
            internal int GoalRowRevision;
            internal int BackupSeen = -1;
            internal bool Retry;
            internal int FrontierRoom = -1;
            /// <summary>
            /// Each duty owns its own swept-tile set and raid-job budget, created with the duty and
            /// never replaced.
            /// </summary>
            internal readonly HashSet<int> SweptTiles = new HashSet<int>();
            internal int MemberIndex = -1;
            internal Vector3 ObservedPosition;
            internal float IdleSince;
            internal BlacksiteBlockedCause Blocked;
            internal Vector3 TaskGoal;
            internal bool HasTaskGoal;
            internal BlacksiteIdleGoal IdleGoal;
            internal int IdleBlocked;
            internal bool IdleCovering;
            internal bool IdleHeld;
            internal int IdleHeldTile;
            internal Vector3 IdleHeldAt;
            internal bool Arrived;
            internal Vector3 ArrivedGoal;
            internal bool? RoomAdvance;
            internal BlacksiteMemberOrder Pending;
            internal bool HasPending;
            internal float PendingAt;
            internal string PendingCause;
            internal string IssuedCause;
            internal int Sequence;
            internal BlacksiteFollowOrder Follow;
            internal Vector3 FollowAnchorAt;
            internal bool HasCrossing;
            internal bool CrossedFromOutside;
            internal Vector3 CrossedFrom;
            internal int CrossedEntranceId;
            internal readonly BlacksiteRaidJob Budget = new BlacksiteRaidJob();
        }
    }

    internal enum HandleApproach
    {
        Pose,
        Pending,
        NoDeliverablePose,
        Blocked,
    }
}

internal static class BlacksiteInteriorReachability
{
    /// <summary>
    /// This is true when more than half of the evaluated tiles are unreachable. Counts that are out
    /// of range give false. For example, with 10 evaluated and 4 reachable, 6*2=12 is more than 10,
    /// so true. With 5 reachable, 10 is not more than 10, so false.
    /// </summary>
    internal static bool MostlyExcluded(int tilesEvaluated, int tilesReachable)
    {
        return tilesEvaluated > 0 && tilesReachable >= 0 && tilesReachable <= tilesEvaluated
            && (tilesEvaluated - tilesReachable) * 2 > tilesEvaluated;
    }
}

/// <summary>
/// The result of DecideRelease. RetryAt is NaN when a stuck-cart answer was given.
/// </summary>
internal readonly struct BlacksiteReleaseDecision
{
    internal readonly BlacksiteAttemptOutcome Outcome;
    internal readonly BlacksiteCartStuckAnswer Stuck;
    internal readonly BlacksiteObjectiveWithdrawal Withdrawal;
    internal readonly BlacksiteObjectiveCloseCause CloseCause;
    internal readonly float RetryAt;

    internal BlacksiteReleaseDecision(
        BlacksiteAttemptOutcome outcome,
        BlacksiteCartStuckAnswer stuck,
        BlacksiteObjectiveWithdrawal withdrawal,
        BlacksiteObjectiveCloseCause closeCause,
        float retryAt)
    {
        Outcome = outcome;
        Stuck = stuck;
        Withdrawal = withdrawal;
        CloseCause = closeCause;
        RetryAt = retryAt;
    }
}

/// <summary>Pure objective policies, separated from ship nets and NavMesh sampling.</summary>
internal static class BlacksiteObjectivePolicy
{
    internal const float ImmediateCargoThreatMetres = 5f;
    internal const float CargoThreatLatchSeconds = 2f;
    internal const float MissionWindowSeconds = 480f;
    internal const float UndiscoveredObjectiveSeconds = 180f;
    internal const int SquadMoveSamples = 3;
    internal const float SquadMoveSampleSeconds = 5f;
    /// <summary>
    /// With an unsupported holder route, this many failures turn the objective into a
    /// NoStandingPoint write-off.
    /// </summary>
    internal const int UnsupportedWriteOffFailures = 2;
    internal const float ReleaseRetrySeconds = 2f;
    internal const float HaulProgressMetres = 5f;
    /// <summary>
    /// Reservation needs every positive condition and no player hold, crew storage or player
    /// pushing.
    /// </summary>
    internal static bool CanReserve(bool available, bool exists, bool playerHeld, bool crewStored, bool playerPushing, bool retryReady)
    {
        return available && exists && !playerHeld && !crewStored && !playerPushing && retryReady;
    }

    internal static bool CarrierInterrupted(bool exists, bool dead, bool stunned, bool fighting, bool playerHeld)
    {
        return !exists || dead || stunned || fighting || playerHeld;
    }

    // A contact this close to a loaded cart arms it for itself whatever it was
    // shooting at before, and only for a few seconds afterwards.
    internal static bool RetainedThreatArmsCargo(float distance, float retainedUntil, float now)
    {
        // Both limits are inclusive. A contact at exactly 5 metres, at exactly the retain
        // deadline, still arms the cargo.
        return now <= retainedUntil && distance <= ImmediateCargoThreatMetres;
    }

    internal static bool CanExtract(bool loaded, bool exists, bool playerHeld, bool cartPlayerAttached, bool departureConfirmed)
    {
        return departureConfirmed && loaded && exists && !playerHeld && !cartPlayerAttached;
    }

    /// <summary>
    /// Unloaded carts always draw. Loaded container cargo draws only while its container is open,
    /// and loaded cargo never draws while riding a hidden hull.
    /// </summary>
    internal static bool CargoMeshDrawn(bool loaded, bool containerCargo, bool containerOpen, bool containerRidesHull, bool hullHidden)
    {
        return !loaded || ((!containerCargo || containerOpen) && !CargoRidesHiddenHull(loaded, containerCargo, containerRidesHull, hullHidden));
    }

    internal static bool CargoRidesHiddenHull(bool loaded, bool containerCargo, bool containerRidesHull, bool hullHidden)
    {
        // Cargo rides the hidden hull when it is loaded and the hull is hidden. Plain cargo always
        // counts, and container cargo counts only when its container rides the hull.
        return loaded && hullHidden && (!containerCargo || containerRidesHull);
    }

    internal static bool RecordOutstanding(bool mission, bool available, bool reserved, bool carried)
    {
        return mission && (available || reserved || carried);
    }

    /// <summary>
    /// Rules are checked in fixed precedence: committed withdrawal, no raiders, primary secured,
    /// primary staged, the 480-second clock, then the linger after objectives run out. A secured or
    /// staged primary therefore wins over an expired clock.
    /// </summary>
    internal static BlacksiteReturnRule ReturnRule(
        int raiders,
        bool outstanding,
        float elapsed,
        bool discoveredObjective,
        bool withdrawalCommitted,
        bool primarySecured = false,
        bool primaryStaged = false,
        bool deploymentPending = false,
        bool cargoAboard = false)
    {
        // A withdrawal already decided is not undone by anything that happens later.
        if (withdrawalCommitted)
        {
            return BlacksiteReturnRule.Withdrawal;
        }

        // With no raiders left, a pending deployment keeps the mission open instead of ending it.
        if (raiders == 0)
        {
            return deploymentPending ? BlacksiteReturnRule.None : BlacksiteReturnRule.RaidersGone;
        }

        if (primarySecured)
        {
            return BlacksiteReturnRule.PrimarySecured;
        }

        if (primaryStaged)
        {
            return BlacksiteReturnRule.PrimaryStaged;
        }

        if (elapsed >= MissionWindowSeconds)
        {
            return BlacksiteReturnRule.Clock;
        }

        // The linger applies only when nothing is outstanding. For example, at 40 seconds elapsed
        // a discovered objective has passed its 30-second stay and returns, while an undiscovered
        // one waits until 180. Cargo aboard decides between done and lost.
        if (!outstanding)
        {
            float stay = discoveredObjective ? 30f : UndiscoveredObjectiveSeconds;
            if (elapsed >= stay)
            {
                return cargoAboard ? BlacksiteReturnRule.ObjectivesDone : BlacksiteReturnRule.ObjectivesLost;
            }
        }

        return BlacksiteReturnRule.None;
    }

    internal static string ReturnRuleToken(BlacksiteReturnRule rule)
    {
        switch (rule)
        {
            case BlacksiteReturnRule.RaidersGone: return "raidersGone";
            case BlacksiteReturnRule.Clock: return "clock";
            case BlacksiteReturnRule.ObjectivesDone: return "objectivesDone";
            case BlacksiteReturnRule.ObjectivesLost: return "objectivesLost";
            case BlacksiteReturnRule.PrimarySecured: return "primarySecured";
            case BlacksiteReturnRule.PrimaryStaged: return "primaryStaged";
            case BlacksiteReturnRule.Withdrawal: return "withdrawal";
            default: return "none";
        }
    }

    internal static BlacksiteObjectiveAvailability AvailabilityAfter(BlacksiteObjectiveWithdrawal cause)
    {
        return cause == BlacksiteObjectiveWithdrawal.None
            ? BlacksiteObjectiveAvailability.Available
            : BlacksiteObjectiveAvailability.Unavailable;
    }

    /// <summary>
    /// Precedence is: an unsupported holder route after at least two failures, then an immovable
    /// cart, then the objective type. Mission objectives withdraw only when exhausted and never for
    /// local probes. Other objectives withdraw after three local probes, or when exhausted.
    /// </summary>
    internal static BlacksiteObjectiveWithdrawal WithdrawalCause(
        bool missionObjective,
        bool exhausted,
        int localAttempts,
        BlacksiteRouteReach holderRoute = BlacksiteRouteReach.Reachable,
        int failures = 0,
        bool cartImmovable = false)
    {
        if (holderRoute == BlacksiteRouteReach.Unsupported && failures >= UnsupportedWriteOffFailures)
        {
            return BlacksiteObjectiveWithdrawal.NoStandingPoint;
        }

        if (cartImmovable)
        {
            return BlacksiteObjectiveWithdrawal.CartImmovable;
        }

        if (missionObjective)
        {
            return exhausted
                ? BlacksiteObjectiveWithdrawal.MissionAttemptsExhausted
                : BlacksiteObjectiveWithdrawal.None;
        }

        if (localAttempts >= LocalProbeBudget)
        {
            return BlacksiteObjectiveWithdrawal.LocalProbes;
        }

        return exhausted ? BlacksiteObjectiveWithdrawal.AttemptsExhausted : BlacksiteObjectiveWithdrawal.None;
    }

    internal const int LocalProbeBudget = 3;

    /// <summary>
    /// A stuck verdict becomes a ship lift only when the cart is outside and the ship can lift.
    /// Otherwise the cart is written off.
    /// </summary>
    internal static BlacksiteCartStuckAnswer CartStuckAnswer(bool verdict, bool outside, bool shipCanLift)
    {
        if (!verdict)
        {
            return BlacksiteCartStuckAnswer.None;
        }

        if (outside && shipCanLift)
        {
            return BlacksiteCartStuckAnswer.ShipLift;
        }

        return BlacksiteCartStuckAnswer.WriteOff;
    }

    /// <summary>
    /// A ship-lift answer cancels any withdrawal. A write-off answer is passed on as an immovable
    /// cart, so it gives CartImmovable unless NoStandingPoint applies first.
    /// </summary>
    internal static BlacksiteObjectiveWithdrawal DropWithdrawal(
        bool missionObjective,
        bool exhausted,
        BlacksiteCartStuckAnswer stuck,
        int localAttempts = 0,
        BlacksiteRouteReach holderRoute = BlacksiteRouteReach.Reachable,
        int failures = 0)
    {
        return stuck == BlacksiteCartStuckAnswer.ShipLift
            ? BlacksiteObjectiveWithdrawal.None
            : WithdrawalCause(missionObjective, exhausted, localAttempts, holderRoute, failures, stuck == BlacksiteCartStuckAnswer.WriteOff);
    }

    /// <summary>
    /// Maps a cause to its attempt outcome, the close cause used when unreserved, and the one used
    /// when reserved. Only PlanRefused differs between the two. Unlisted causes, PortalRefused
    /// among them, fall to Interrupted.
    /// </summary>
    private static (BlacksiteAttemptOutcome Outcome, BlacksiteObjectiveCloseCause Close, BlacksiteObjectiveCloseCause Heading) ReleaseRule(BlacksiteReleaseCause cause)
    {
        switch (cause)
        {
            case BlacksiteReleaseCause.PlanRefused:
                return (BlacksiteAttemptOutcome.Failed, BlacksiteObjectiveCloseCause.NoCartRoute, BlacksiteObjectiveCloseCause.NoDeliverablePose);
            case BlacksiteReleaseCause.NoProgress:
            case BlacksiteReleaseCause.Separated:
                return (BlacksiteAttemptOutcome.Failed, BlacksiteObjectiveCloseCause.ProgressBudget, BlacksiteObjectiveCloseCause.ProgressBudget);
            case BlacksiteReleaseCause.Delivered:
                return (BlacksiteAttemptOutcome.Completed, BlacksiteObjectiveCloseCause.Completed, BlacksiteObjectiveCloseCause.Completed);
            case BlacksiteReleaseCause.ApproachRefused:
                return (BlacksiteAttemptOutcome.Interrupted, BlacksiteObjectiveCloseCause.ApproachUnreachable, BlacksiteObjectiveCloseCause.ApproachUnreachable);
            default:
                return (BlacksiteAttemptOutcome.Interrupted, BlacksiteObjectiveCloseCause.Interrupted, BlacksiteObjectiveCloseCause.Interrupted);
        }
    }

    internal static bool JudgesHolderReach(BlacksiteReleaseCause cause)
    {
        return cause == BlacksiteReleaseCause.NoProgress
            || cause == BlacksiteReleaseCause.ApproachRefused;
    }

    internal static bool IsMotorRefusal(PayloadCartBlockerKind kind)
    {
        return kind == PayloadCartBlockerKind.Physical;
    }

    /// <summary>
    /// Decides what releasing a cart means: the attempt outcome, any stuck answer, any withdrawal,
    /// the close cause and when to retry. It writes to history, and sometimes to probes, as it
    /// goes.
    /// </summary>
    internal static BlacksiteReleaseDecision DecideRelease(
        BlacksiteReleaseCause cause,
        BlacksiteObjectiveAttempts history,
        float now,
        bool reserved,
        bool attemptOpen,
        bool missionObjective,
        bool? routeProven,
        PayloadCartBlockerKind blocker,
        float x,
        float y,
        float z,
        float samePoseMetres,
        bool outside,
        bool shipCanLift,
        bool holderInWorld = true,
        BlacksiteRouteReach holderReach = BlacksiteRouteReach.Reachable,
        int localAttempts = 0,
        BlacksiteObjectiveAttempts probes = null)
    {
        // A release with no cause or for lack of progress counts as a release for replanning.
        bool releasedForPlan = cause == BlacksiteReleaseCause.None || cause == BlacksiteReleaseCause.NoProgress;
        // Only an unreserved plan release with a known route result touches the blocked memory. A
        // proven route disarms it, and a physical blocker records the blocked pose.
        if (!reserved && releasedForPlan && routeProven.HasValue)
        {
            if (routeProven.Value)
            {
                history.Disarm();
            }
            else if (IsMotorRefusal(blocker))
            {
                history.NoteBlocked(x, y, z, samePoseMetres, outside);
            }
        }

        // A non-physical blocker on a plan release is handled as a portal refusal, which gets the
        // default Interrupted rule.
        var rule = ReleaseRule(cause == BlacksiteReleaseCause.PortalRefused
            || (releasedForPlan && blocker != PayloadCartBlockerKind.None && !IsMotorRefusal(blocker))
                ? BlacksiteReleaseCause.PortalRefused
                : cause);
        // The caller's reach verdict counts only for a reserved holder still in the world whose
        // cause is NoProgress or ApproachRefused. Otherwise reach is treated as Reachable.
        if (!(reserved && holderInWorld && JudgesHolderReach(cause)))
        {
            holderReach = BlacksiteRouteReach.Reachable;
        }

        BlacksiteAttemptOutcome outcome = rule.Outcome;
        // A failure is not charged when the reserved holder has left the world.
        if (reserved && !holderInWorld && outcome == BlacksiteAttemptOutcome.Failed)
        {
            outcome = BlacksiteAttemptOutcome.Interrupted;
        }
        // An unsupported route forces Failed. This can only happen when the holder is in the
        // world, so it never clashes with the change above.
        if (holderReach == BlacksiteRouteReach.Unsupported)
        {
            outcome = BlacksiteAttemptOutcome.Failed;
        }
        BlacksiteCartStuckAnswer answer = cause == BlacksiteReleaseCause.Delivered
            ? BlacksiteCartStuckAnswer.None
            : CartStuckAnswer(history.Stuck, outside, shipCanLift);
        // Any stuck answer overrides the outcome to Interrupted, even after an unsupported-route
        // failure.
        if (answer != BlacksiteCartStuckAnswer.None)
        {
            outcome = BlacksiteAttemptOutcome.Interrupted;
        }
        // With no open attempt there is nothing to fail, so Failed becomes Interrupted.
        if (!attemptOpen && outcome == BlacksiteAttemptOutcome.Failed)
        {
            outcome = BlacksiteAttemptOutcome.Interrupted;
        }
        if (cause == BlacksiteReleaseCause.Delivered)
        {
            // Progress is credited before the close, so the closed attempt includes the delivery.
            history.CreditHaulProgress();
        }
        // This close happens before the withdrawal is computed, so the Exhausted and Failures
        // values read below include this attempt.
        history.Close(outcome);

        // A probe is spent only when a mission objective is refused an approach after its local
        // budget is used up. WithdrawalCause never withdraws mission objectives for local probes,
        // so the probe history is charged instead.
        bool consumeProbe = probes != null
            && cause == BlacksiteReleaseCause.ApproachRefused
            && DefersLocalProbeClose(missionObjective, localAttempts);
        if (consumeProbe)
        {
            probes.Fail();
        }

        var withdrawal = DropWithdrawal(missionObjective, history.Exhausted, answer, localAttempts, holderReach, history.Failures);
        // Close cause precedence: a stuck answer means Abandoned, any reach other than Reachable
        // means Unreachable, and otherwise the reserved or unreserved rule cause applies.
        var closeCause = answer != BlacksiteCartStuckAnswer.None
            ? BlacksiteObjectiveCloseCause.Abandoned
            : holderReach != BlacksiteRouteReach.Reachable
                ? BlacksiteObjectiveCloseCause.Unreachable
                : reserved ? rule.Heading : rule.Close;

        // With no stuck answer, the retry is at least 2 seconds out and is pushed later by the
        // history after a failure and by the probes after a consumed probe. For example, now 100
        // with history 110 gives 110. With a stuck answer it stays NaN.
        float retryAt = float.NaN;
        if (answer == BlacksiteCartStuckAnswer.None)
        {
            retryAt = now + ReleaseRetrySeconds;
            if (outcome == BlacksiteAttemptOutcome.Failed)
            {
                retryAt = System.Math.Max(retryAt, history.RetryAt(now));
            }
            if (consumeProbe)
            {
                retryAt = System.Math.Max(retryAt, probes.RetryAt(now));
            }
        }

        return new BlacksiteReleaseDecision(outcome, answer, withdrawal, closeCause, retryAt);
    }

    internal static string CartStuckAnswerToken(BlacksiteCartStuckAnswer answer)
    {
        switch (answer)
        {
            case BlacksiteCartStuckAnswer.WriteOff: return "writeOff";
            case BlacksiteCartStuckAnswer.ShipLift: return "shipLift";
            default: return "none";
        }
    }

    /// <summary>
    /// Only these three causes write the objective off. LocalProbes and AttemptsExhausted withdraw
    /// it without a write-off.
    /// </summary>
    internal static bool WritesOffObjective(BlacksiteObjectiveWithdrawal cause)
    {
        return cause == BlacksiteObjectiveWithdrawal.NoStandingPoint
            || cause == BlacksiteObjectiveWithdrawal.MissionAttemptsExhausted
            || cause == BlacksiteObjectiveWithdrawal.CartImmovable;
    }

    internal static string WithdrawalToken(BlacksiteObjectiveWithdrawal cause)
    {
        switch (cause)
        {
            case BlacksiteObjectiveWithdrawal.LocalProbes: return "localProbes";
            case BlacksiteObjectiveWithdrawal.AttemptsExhausted: return "attemptsExhausted";
            case BlacksiteObjectiveWithdrawal.NoStandingPoint: return "noStandingPoint";
            case BlacksiteObjectiveWithdrawal.MissionAttemptsExhausted: return "missionAttemptsExhausted";
            case BlacksiteObjectiveWithdrawal.CartImmovable: return "cartImmovable";
            default: return "none";
        }
    }

    internal static bool MayWorkRecord(bool operatorInTargetWorld, bool carried)
    {
        return operatorInTargetWorld || carried;
    }

    internal static bool DefersLocalProbeClose(bool missionObjective, int localAttempts)
    {
        return missionObjective && localAttempts >= LocalProbeBudget;
    }

    /// <summary>
    /// Returns null for a reachable route. Otherwise it returns a reason naming the reach value.
    /// </summary>
    internal static string StandRefusal(BlacksiteRouteReach reach)
    {
        return reach != BlacksiteRouteReach.Reachable
            ? "the route to it is " + reach
            : null;
    }

    internal static bool RefusalIsLocal(bool sameWorld, float operatorDistance)
    {
        // Same world and within 6 metres, inclusive, counts as local.
        return sameWorld && operatorDistance <= LocalRefusalMetres;
    }

    internal const float LocalRefusalMetres = 6f;

    /// <summary>
    /// A holder that is waiting, fighting or committed is kept. Otherwise it is released on the
    /// progress budget.
    /// </summary>
    internal static BlacksiteHolderRelease ShouldReleaseHolder(bool waiting, bool combat, bool committed)
    {
        return waiting || combat || committed
            ? BlacksiteHolderRelease.Keep
            : BlacksiteHolderRelease.ProgressBudget;
    }

    internal const float HolderNearApproachMetres = 5f;

    internal const float HolderImmobileMetres = 0.5f;

    internal const float HolderImmobileWindowSeconds = 15f;

    internal const float HolderClosingWindowSeconds = 10f;

    internal const float HolderClosingEpsilonMetres = 0.5f;

    /// <summary>The ranking penalty for a candidate outside the destination world.</summary>
    internal const float WrongWorldPenalty = 250f;

    internal const float RouteBudgetMetres = 10000f;

    internal const float RouteIncompleteBias = 10251f;

    /// <summary>Route-derived cost, lower is better.</summary>
    internal static float OperatorScore(bool routeComplete, float routeLength, bool sameWorld)
    {
        // A NaN length counts as the full 10000-metre budget, and other lengths are clamped to
        // 0..10000. The largest complete score in the wrong world is 10000+250=10250, which is
        // below the minimum incomplete score of 10251. So any incomplete route ranks behind every
        // complete one.
        float length = float.IsNaN(routeLength) ? RouteBudgetMetres : System.Math.Min(System.Math.Max(routeLength, 0f), RouteBudgetMetres);
        return length
            + (sameWorld ? 0f : WrongWorldPenalty)
            + (routeComplete ? 0f : RouteIncompleteBias);
    }
}

/// <summary>Pure vertical-cable state.</summary>
internal static class BlacksiteCablePhase
{
    /// <summary>
    /// The motion state is a plain byte, and these are its named values.
    /// </summary>
    internal const byte Ground = 0;
    internal const byte Lowering = 1;
    internal const byte Raising = 2;
    internal const byte Aboard = 3;
    internal const byte Parked = 4;

    internal static bool OnCable(byte motion)
    {
        return motion == Lowering || motion == Raising;
    }

    internal static bool AtCableFoot(byte motion)
    {
        return motion == Ground;
    }

    /// <summary>The body is down on the moon's ground.</summary>
    internal static bool OnMoon(byte motion)
    {
        return motion == Ground || motion == Parked;
    }

    internal static bool BlocksPersonnel(byte motion)
    {
        // Lowering, raising and standing at the cable foot block personnel. Aboard and Parked do
        // not.
        return OnCable(motion) || AtCableFoot(motion);
    }

    /// <summary>The endpoint where the body rests on the moon's ground.</summary>
    internal static byte Unhook(byte motion)
    {
        // Unhook and Rehook swap only Ground and Parked and leave the other states unchanged, so
        // each undoes the other.
        return motion == Ground ? Parked : motion;
    }

    /// <summary>The endpoint that puts the body back where the owner can use him.</summary>
    internal static byte Rehook(byte motion)
    {
        return motion == Parked ? Ground : motion;
    }

    /// <summary>
    ///     Only the body coming down from the ship has to choose a clear
    ///     footprint; the body already on the moon simply takes the footprint
    ///     under him.
    /// </summary>
    internal static bool OwesFootprintClearance(bool lowering)
    {
        return lowering;
    }
}

/// <summary>
///     A passage lane for bodies, with a short gap forced between successive
///     bodies.
/// </summary>
internal sealed class BlacksitePassageQueue
{
    /// <summary>
    /// The default gap, in seconds, the lane enforces between one body and the next.
    /// </summary>
    internal const float HeadwaySeconds = 0.6f;

    private readonly float _headwaySeconds;
    private BlacksiteResourceLane _lane;
    private BlacksiteResourceBroker _broker;
    private BlacksiteResourceKey _key;

    internal BlacksitePassageQueue(float headwaySeconds = HeadwaySeconds)
    {
        _headwaySeconds = headwaySeconds;
    }

    /// <summary>The ship's own ladder queue, with the headway turned off.</summary>
    internal static BlacksitePassageQueue ShipLadder()
    {
        return new BlacksitePassageQueue(0f);
    }

    internal void BindShipLadder(BlacksiteResourceBroker broker)
    {
        Bind(broker, BlacksiteResourceKey.ShipLadder());
    }

    /// <summary>
    /// Ignores a null broker or an invalid key. Rebinding to the same broker and key is a no-op
    /// while the broker still holds the lane. Switching is refused while the current lane is not
    /// idle. Otherwise the broker supplies a lane whose capacity depends on the key's kind.
    /// </summary>
    internal void Bind(BlacksiteResourceBroker broker, in BlacksiteResourceKey key)
    {
        if (broker == null || !key.IsValid)
        {
            return;
        }
        if (ReferenceEquals(_broker, broker) && _key == key && broker.Holds(_lane))
        {
            return;
        }
        if (_lane != null && !_lane.IsIdle(0f))
        {
            return;
        }
        _broker = broker;
        _key = key;
        _lane = broker.Lane(key, BlacksiteResourceLeasePolicy.Capacity(key.Kind), _headwaySeconds, null);
    }

    /// <summary>
    /// Asks the broker to forget the key, then clears the binding. The next use of Lane then builds
    /// a fresh local lane.
    /// </summary>
    internal void Unbind()
    {
        if (_broker != null && _key.IsValid)
        {
            _broker.Forget(_key, true);
        }
        _broker = null;
        _key = default;
        _lane = null;
    }

    /// <summary>
    /// When unbound, a private world-ladder lane with capacity 1 is created on first use, so the
    /// queue works without Bind.
    /// </summary>
    private BlacksiteResourceLane Lane => _lane ?? (_lane = new BlacksiteResourceLane(
        BlacksiteResourceKey.WorldLadder(null), 1, _headwaySeconds, null));

    internal BlacksiteResourceLane Resource => Lane;

    internal bool HasOccupant(float now)
    {
        // Expired occupants are swept first, so the count reflects the current time.
        Lane.Sweep(now);
        return Lane.Occupants > 0;
    }

    /// <summary>How many bodies the lane actually holds.</summary>
    internal int OccupantCount => Lane.Occupants;

    /// <summary>How many bodies are waiting for the lane.</summary>
    internal int WaitingCount => Lane.Waiting;

    /// <summary>Who holds the lane right now, if anyone.</summary>
    internal bool TryGetAdmittedHead(out ulong head)
    {
        // head is 0 when nobody holds the lane.
        head = 0UL;
        if (!Lane.TryGetHolder(out BlacksiteResourceLease lease))
        {
            return false;
        }
        head = lease.Holder;
        return true;
    }

    internal BlacksiteBrokerVerdict RequestVerdict(ulong member, float now)
    {
        return Lane.Request(member, now, "queue");
    }

    /// <summary>
    /// Reduces the broker verdict to whether the member was admitted. Callers needing the reason
    /// use RequestVerdict.
    /// </summary>
    internal bool Request(ulong member, float now)
    {
        BlacksiteBrokerVerdict verdict = RequestVerdict(member, now);
        return verdict.Admitted;
    }

    internal void Advance(ulong member, float now)
    {
        Lane.Advance(member, now);
    }

    internal void Release(ulong member)
    {
        Lane.Release(member);
    }
}

/// <summary>
/// One patrol point on the ground plane, with its route length in metres and whether it has a
/// sightline.
/// </summary>
internal readonly struct BlacksitePatrolCandidate
{
    internal readonly float X;
    internal readonly float Z;
    internal readonly float RouteMetres;
    internal readonly bool Sightline;

    internal BlacksitePatrolCandidate(float x, float z, float routeMetres, bool sightline)
    {
        X = x;
        Z = z;
        RouteMetres = routeMetres;
        Sightline = sightline;
    }
}
