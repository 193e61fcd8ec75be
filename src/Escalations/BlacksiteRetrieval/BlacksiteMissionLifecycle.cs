/*
 * Immutable value records carry each squad member's order and its optional idle follow-up goals,
 * and a blackboard exposes the mission's objective and route state and logs resource-broker
 * activity. A successor set holds up to four optional goals, each a point, a facing and a
 * duration, and its With methods return copies with one slot filled. An assignment bundles one
 * member's order; Refreshed and WithSuccessors copy it with a few fields swapped, and
 * ToMemberOrder rebuilds the order objects from the stored fields. The blackboard reads everything
 * through the mission controller and returns empty or default values when the controller or its
 * route planner is missing. Broker events and wait summaries are drained or throttled per call and
 * labelled with member indices rebuilt from the squad director's living members.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>
/// Each Has flag says whether its slot's point, facing and seconds mean anything; a default
/// instance has every flag false and every vector zero, so it stands for "no successors".
/// </summary>
internal readonly struct BlacksiteSuccessorSet
{
    internal readonly bool HasCover;
    internal readonly bool HasFrontier;
    internal readonly bool HasRegroup;
    internal readonly bool HasPost;
    /// <summary>
    /// Set only through the constructor or WithCover; the other With methods copy the current value
    /// through unchanged.
    /// </summary>
    internal readonly bool CoverIsLane;
    internal readonly Vector3 Cover;
    internal readonly Vector3 Frontier;
    internal readonly Vector3 Regroup;
    internal readonly Vector3 Post;
    internal readonly Vector3 CoverFacing;
    internal readonly Vector3 FrontierFacing;
    internal readonly Vector3 RegroupFacing;
    internal readonly Vector3 PostFacing;
    internal readonly float CoverSeconds;
    internal readonly float FrontierSeconds;
    internal readonly float RegroupSeconds;
    internal readonly float PostSeconds;

    internal BlacksiteSuccessorSet(
        bool hasCover, Vector3 cover, Vector3 coverFacing, float coverSeconds,
        bool hasFrontier, Vector3 frontier, Vector3 frontierFacing, float frontierSeconds,
        bool hasRegroup, Vector3 regroup, Vector3 regroupFacing, float regroupSeconds,
        bool hasPost, Vector3 post, Vector3 postFacing, float postSeconds,
        bool coverIsLane = false)
    {
        CoverIsLane = coverIsLane;
        HasCover = hasCover;
        Cover = cover;
        CoverFacing = coverFacing;
        CoverSeconds = coverSeconds;
        HasFrontier = hasFrontier;
        Frontier = frontier;
        FrontierFacing = frontierFacing;
        FrontierSeconds = frontierSeconds;
        HasRegroup = hasRegroup;
        Regroup = regroup;
        RegroupFacing = regroupFacing;
        RegroupSeconds = regroupSeconds;
        HasPost = hasPost;
        Post = post;
        PostFacing = postFacing;
        PostSeconds = postSeconds;
    }

    /// <summary>
    /// False for a default instance, true once any With method has filled a slot.
    /// </summary>
    internal bool Any => HasCover || HasFrontier || HasRegroup || HasPost;

    /// <summary>
    /// Enum values outside the four handled cases fall to default and report false.
    /// </summary>
    internal bool Has(BlacksiteIdleSuccessor successor)
    {
        switch (successor)
        {
            case BlacksiteIdleSuccessor.CoverStep: return HasCover;
            case BlacksiteIdleSuccessor.FrontierTile: return HasFrontier;
            case BlacksiteIdleSuccessor.Regroup: return HasRegroup;
            case BlacksiteIdleSuccessor.GuardPost: return HasPost;
            default: return false;
        }
    }

    /// <summary>
    /// All three out values are written on every path, including when the slot is empty, so callers
    /// must check the return before using goal. For example, on a set built by
    /// default(...).WithCover(...), TryGet(Regroup) returns false with a zero goal.
    /// </summary>
    internal bool TryGet(BlacksiteIdleSuccessor successor,
        out Vector3 goal, out Vector3 facing, out float seconds)
    {
        switch (successor)
        {
            case BlacksiteIdleSuccessor.CoverStep:
                goal = Cover; facing = CoverFacing; seconds = CoverSeconds; return HasCover;
            case BlacksiteIdleSuccessor.FrontierTile:
                goal = Frontier; facing = FrontierFacing; seconds = FrontierSeconds; return HasFrontier;
            case BlacksiteIdleSuccessor.Regroup:
                goal = Regroup; facing = RegroupFacing; seconds = RegroupSeconds; return HasRegroup;
            case BlacksiteIdleSuccessor.GuardPost:
                goal = Post; facing = PostFacing; seconds = PostSeconds; return HasPost;
            default:
                goal = Vector3.zero; facing = Vector3.zero; seconds = 0f; return false;
        }
    }

    /// <summary>
    /// The lane flag is replaced together with the cover slot, so calling WithCover without
    /// coverIsLane resets the flag to false even if the previous set had it true.
    /// </summary>
    internal BlacksiteSuccessorSet WithCover(Vector3 point, Vector3 facing, float seconds, bool coverIsLane = false)
        => new BlacksiteSuccessorSet(true, point, facing, seconds,
            HasFrontier, Frontier, FrontierFacing, FrontierSeconds,
            HasRegroup, Regroup, RegroupFacing, RegroupSeconds,
            HasPost, Post, PostFacing, PostSeconds,
            coverIsLane);

    /// <summary>
    /// Overwrites any earlier frontier goal while copying the other three slots; no method empties
    /// a slot once filled, so clearing needs a new set.
    /// </summary>
    internal BlacksiteSuccessorSet WithFrontier(Vector3 point, Vector3 facing, float seconds)
        => new BlacksiteSuccessorSet(HasCover, Cover, CoverFacing, CoverSeconds,
            true, point, facing, seconds,
            HasRegroup, Regroup, RegroupFacing, RegroupSeconds,
            HasPost, Post, PostFacing, PostSeconds,
            CoverIsLane);

    internal BlacksiteSuccessorSet WithRegroup(Vector3 point, Vector3 facing, float seconds)
        => new BlacksiteSuccessorSet(HasCover, Cover, CoverFacing, CoverSeconds,
            HasFrontier, Frontier, FrontierFacing, FrontierSeconds,
            true, point, facing, seconds,
            HasPost, Post, PostFacing, PostSeconds,
            CoverIsLane);

    internal BlacksiteSuccessorSet WithPost(Vector3 point, Vector3 facing, float seconds)
        => new BlacksiteSuccessorSet(HasCover, Cover, CoverFacing, CoverSeconds,
            HasFrontier, Frontier, FrontierFacing, FrontierSeconds,
            HasRegroup, Regroup, RegroupFacing, RegroupSeconds,
            true, point, facing, seconds,
            CoverIsLane);
}

/// <summary>
/// Changes go through Refreshed and WithSuccessors, which build new copies instead of mutating the
/// record.
/// </summary>
internal readonly struct BlacksiteSquadAssignment
{
    internal readonly ulong Member;
    /// <summary>
    /// IsValid tests this, so a default assignment with sequence 0 counts as invalid.
    /// </summary>
    internal readonly int Sequence;
    internal readonly float IssuedAt;
    internal readonly string Source;
    internal readonly BlacksiteJobKind Kind;
    internal readonly ulong ObjectId;
    internal readonly BlacksiteSquadOrderKind OrderKind;
    internal readonly BlacksiteFormationKind Formation;
    internal readonly int OrderSequence;
    internal readonly Vector3 Anchor;
    internal readonly Vector3 Forward;
    internal readonly float Confidence;
    internal readonly float UncertaintyRadius;
    internal readonly bool ExactContact;
    internal readonly BlacksiteAssignmentGoalKind GoalKind;
    internal readonly Vector3 Destination;
    internal readonly Vector3 Facing;
    internal readonly float ArrivalTolerance;
    internal readonly float SeparationRadius;
    internal readonly bool IsInteractionOperator;
    internal readonly bool IsPlayerResponse;
    internal readonly bool TargetOutside;
    internal readonly bool HasAssignedSweepPoint;
    internal readonly Vector3 AssignedSweepPoint;
    internal readonly BlacksiteApproachProfile Approach;
    internal readonly BlacksiteBlockedCause Blocked;
    internal readonly BlacksiteOrderPace Pace;
    internal readonly BlacksiteSuccessorSet Successors;

    internal BlacksiteSquadAssignment(
        ulong member,
        int sequence,
        float issuedAt,
        string? source,
        BlacksiteJobKind kind,
        ulong objectId,
        BlacksiteSquadOrderKind orderKind,
        BlacksiteFormationKind formation,
        int orderSequence,
        Vector3 anchor,
        Vector3 forward,
        float confidence,
        float uncertaintyRadius,
        bool exactContact,
        BlacksiteAssignmentGoalKind goalKind,
        Vector3 destination,
        Vector3 facing,
        float arrivalTolerance,
        float separationRadius,
        bool isInteractionOperator,
        bool isPlayerResponse,
        bool targetOutside,
        bool hasAssignedSweepPoint,
        Vector3 assignedSweepPoint,
        BlacksiteApproachProfile approach = default,
        BlacksiteBlockedCause blocked = BlacksiteBlockedCause.None,
        BlacksiteSuccessorSet successors = default,
        BlacksiteOrderPace pace = BlacksiteOrderPace.Normal)
    {
        Member = member;
        Sequence = sequence;
        IssuedAt = issuedAt;
        // The null-forgiving operator only affects the compiler's nullable analysis; a null source
        // is stored as null.
        Source = source!;
        Kind = kind;
        ObjectId = objectId;
        OrderKind = orderKind;
        Formation = formation;
        OrderSequence = orderSequence;
        Anchor = anchor;
        Forward = forward;
        Confidence = confidence;
        UncertaintyRadius = uncertaintyRadius;
        ExactContact = exactContact;
        GoalKind = goalKind;
        Destination = destination;
        Facing = facing;
        ArrivalTolerance = arrivalTolerance;
        SeparationRadius = separationRadius;
        IsInteractionOperator = isInteractionOperator;
        IsPlayerResponse = isPlayerResponse;
        TargetOutside = targetOutside;
        HasAssignedSweepPoint = hasAssignedSweepPoint;
        AssignedSweepPoint = assignedSweepPoint;
        Approach = approach;
        Blocked = blocked;
        Successors = successors;
        Pace = pace;
    }

    internal bool IsValid => Sequence > 0;
    /// <summary>
    /// Both the Hold and the Post goal kinds count as holding.
    /// </summary>
    internal bool IsHold => GoalKind == BlacksiteAssignmentGoalKind.Hold || GoalKind == BlacksiteAssignmentGoalKind.Post;

    /// <summary>
    /// Anchor, forward, destination and facing come from goal, and goal kind and blocked cause come
    /// from the arguments; identity, sequence, confidence, tolerances, flags, approach, successors
    /// and pace are kept, so the copy stays valid when this one was.
    /// </summary>
    internal BlacksiteSquadAssignment Refreshed(
        BlacksiteBlockedCause blocked,
        BlacksiteAssignmentGoalKind goalKind,
        in BlacksiteMemberOrder goal)
    {
        return new BlacksiteSquadAssignment(
            Member, Sequence, IssuedAt, Source, Kind, ObjectId,
            OrderKind, Formation, OrderSequence,
            goal.SquadOrder.Anchor, goal.SquadOrder.Forward,
            Confidence, UncertaintyRadius, ExactContact,
            goalKind,
            goal.Destination, goal.PreferredFacing,
            ArrivalTolerance, SeparationRadius,
            IsInteractionOperator, IsPlayerResponse, TargetOutside,
            HasAssignedSweepPoint, AssignedSweepPoint,
            Approach, blocked, Successors, Pace);
    }

    /// <summary>
    /// Only the successor set is replaced; every other field, including the blocked cause, is
    /// copied as is.
    /// </summary>
    internal BlacksiteSquadAssignment WithSuccessors(in BlacksiteSuccessorSet successors)
    {
        return new BlacksiteSquadAssignment(
            Member, Sequence, IssuedAt, Source, Kind, ObjectId,
            OrderKind, Formation, OrderSequence,
            Anchor, Forward,
            Confidence, UncertaintyRadius, ExactContact,
            GoalKind,
            Destination, Facing,
            ArrivalTolerance, SeparationRadius,
            IsInteractionOperator, IsPlayerResponse, TargetOutside,
            HasAssignedSweepPoint, AssignedSweepPoint,
            Approach, Blocked, successors, Pace);
    }

    /// <summary>
    /// Successors, goal kind, blocked cause, member, sequence, issue time, source and object id are
    /// not part of the result. hasDutyKind is always true here, so the stored Kind is always passed
    /// on.
    /// </summary>
    internal BlacksiteMemberOrder ToMemberOrder()
    {
        BlacksiteSquadOrder order = new BlacksiteSquadOrder(
            OrderSequence,
            OrderKind,
            Formation,
            Anchor,
            Forward,
            Confidence,
            UncertaintyRadius,
            ExactContact,
            HasAssignedSweepPoint,
            AssignedSweepPoint);

        return new BlacksiteMemberOrder(
            order,
            Destination,
            Facing,
            SeparationRadius,
            ArrivalTolerance,
            IsInteractionOperator,
            IsPlayerResponse,
            TargetOutside,
            Approach,
            hasDutyKind: true,
            Kind,
            Pace);
    }
}

/// <summary>
/// Holds one broker instance per mission and throttles its diagnostics; it owns no squad or route
/// data and reads those through the mission controller on every access.
/// </summary>
internal sealed class BlacksiteSquadBlackboard
{
    /// <summary>
    /// Interval given to the broker window gate, which can trigger a log line for a member even
    /// when its resource and action have not changed.
    /// </summary>
    private const float BrokerRepeatSeconds = 5f;
    /// <summary>
    /// Interval given to the gate that throttles wait summaries; ReportWaits checks it under the
    /// single key 0.
    /// </summary>
    private const float WaitsIntervalSeconds = 1f;

    private readonly BlacksiteRetrievalMissionController _mission;
    private readonly BlacksiteResourceBroker _broker = new BlacksiteResourceBroker();
    private readonly BlacksiteChangeGate _brokerGate = new BlacksiteChangeGate();
    private readonly BlacksiteWindowGate _brokerWindow = new BlacksiteWindowGate(BrokerRepeatSeconds);
    private readonly BlacksiteWindowGate _waitsWindow = new BlacksiteWindowGate(WaitsIntervalSeconds);
    /// <summary>
    /// Reused buffer for collecting living members; it is cleared after each refresh so it keeps no
    /// soldier references between calls.
    /// </summary>
    private readonly List<BlacksiteSoldierAI> _memberScratch = new List<BlacksiteSoldierAI>();
    /// <summary>
    /// Maps network object id to member index for log labels; it is rebuilt from scratch before
    /// each report that prints labels.
    /// </summary>
    private readonly Dictionary<ulong, int> _memberIndices = new Dictionary<ulong, int>();
    /// <summary>
    /// Cached delegate for Label, created on the first ReportWaits call so later calls do not
    /// allocate a new one.
    /// </summary>
    private Func<ulong, string>? _label;

    internal BlacksiteSquadBlackboard(BlacksiteRetrievalMissionController mission)
    {
        _mission = mission;
    }

    internal BlacksiteResourceBroker Broker => _broker;

    /// <summary>
    /// Loot snapshots are skipped. The first Reserved or Carried entry returns at once; otherwise
    /// the first non-loot entry seen is returned, and with none the result is false and a default
    /// record. For [Loot, X in another phase, Y Carried] this yields Y; without Y it yields X.
    /// </summary>
    internal bool TryGetPrimaryObjective(out BlacksiteObjectiveSnapshot record)
    {
        record = default;
        // The comparison uses Unity's overloaded equality, so a destroyed mission controller
        // counts as null here and not just a null reference.
        NetworkList<BlacksiteObjectiveSnapshot>? snapshots = _mission != null ? _mission.ObjectiveSnapshots : null;
        if (snapshots == null) return false;
        bool haveFallback = false;
        // NetworkList has no enumerator used here, so indexing by count walks it in list order;
        // that order decides which entry wins a tie.
        for (int index = 0; index < snapshots.Count; index++)
        {
            BlacksiteObjectiveSnapshot candidate = snapshots[index];
            if (candidate.Kind == BlacksiteObjectiveKind.Loot) continue;
            if (candidate.Phase == BlacksiteObjectivePhase.Reserved || candidate.Phase == BlacksiteObjectivePhase.Carried)
            {
                record = candidate;
                return true;
            }
            if (!haveFallback)
            {
                record = candidate;
                haveFallback = true;
            }
        }

        return haveFallback;
    }

    private BlacksiteSquadRoutePlanner? Planner =>
        _mission != null ? _mission.RoutePlanner : null;

    internal IReadOnlyList<int> CommittedRoute =>
        Planner?.CommittedRoute ?? Array.Empty<int>();

    /// <summary>
    /// -1 stands for no current tile when the planner is missing.
    /// </summary>
    internal int CurrentTile =>
        Planner?.CurrentTile ?? -1;

    internal Vector3 LeadWaypoint =>
        Planner?.LeadWaypoint ?? Vector3.zero;

    /// <summary>
    /// With no planner the lifted comparison on a null count is false, so this never throws.
    /// </summary>
    internal bool HasLeadWaypoint => Planner?.CommittedRoute.Count > 0;

    internal int RouteVersion =>
        Planner?.RouteVersion ?? 0;

    /// <summary>
    /// With diagnostics off the events are dropped without logging so the broker's list does not
    /// keep growing. Both gates are called for every event before the results are combined, so each
    /// gate's state advances even when the other already decided to log.
    /// </summary>
    internal void ReportBrokerEvents()
    {
        IReadOnlyList<BlacksiteBrokerEvent> events = _broker.Events;
        if (events.Count == 0) return;
        if (!BlacksiteDiagnostics.Enabled)
        {
            _broker.ClearEvents();
            return;
        }

        RefreshMemberIndices();
        for (int index = 0; index < events.Count; index++)
        {
            BlacksiteBrokerEvent ev = events[index];
            string resource = ev.Resource.Token;
            string action = BlacksiteResourceLeasePolicy.Token(ev.Action);
            // The member id becomes an int key for the change gate, which compares resource and
            // action against the last report for that key.
            int member = (int)ev.Member;
            bool changed = _brokerGate.ShouldReport(member, resource, action, out _);
            bool repeat = _brokerWindow.ShouldReport(member, Time.time, out _);
            if (changed || repeat)
            {
                BlacksiteDiagnostics.Log("Broker",
                    "member=" + Label(ev.Member) +
                    ", resource=" + resource +
                    ", action=" + action +
                    string.Format(", place={0}, waiting={1}, capacity={2}", ev.Place, ev.Waiting, ev.Capacity) +
                    string.Format(", holder={0}, heldFor={1:0.00}, expiresIn={2:0.00}", Label(ev.Holder), ev.HeldFor, ev.ExpiresIn) +
                    string.Format(", waitFor={0:0.00}", ev.WaitedFor) +
                    ", reason=" + (string.IsNullOrWhiteSpace(ev.Reason) ? "none" : ev.Reason));
            }
        }

        // Clearing after the loop means the next call sees only events raised since this one.
        _broker.ClearEvents();
    }

    /// <summary>
    /// The window gate is checked before outstanding work, so a call with nothing outstanding still
    /// uses up the current window.
    /// </summary>
    internal void ReportWaits(float now)
    {
        if (!BlacksiteDiagnostics.Enabled) return;
        if (!_waitsWindow.ShouldReport(0, now, out _)) return;
        if (_broker.OutstandingLeases == 0 && _broker.OutstandingWaiters == 0) return;
        RefreshMemberIndices();
        string text = _broker.DescribeWaits(now, _label ??= Label);
        // An empty description logs nothing, even though the window was already used.
        if (string.IsNullOrEmpty(text)) return;
        BlacksiteDiagnostics.Log("BrokerWaits", text);
    }

    /// <summary>
    /// Resets throttling state and label data only; broker events, leases and waiters are left
    /// untouched.
    /// </summary>
    internal void ResetDiagnostics()
    {
        _brokerGate.Reset();
        _brokerWindow.Reset();
        _waitsWindow.Reset();
        _memberIndices.Clear();
        _memberScratch.Clear();
    }

    /// <summary>
    /// Null soldiers and soldiers whose network object is missing or not spawned are skipped.
    /// Without a director the map stays empty and labels fall back to raw ids; if two soldiers
    /// share an id, the later one wins.
    /// </summary>
    private void RefreshMemberIndices()
    {
        _memberIndices.Clear();
        BlacksiteSquadDirector? director = _mission != null ? _mission.SquadDirector : null;
        if (director == null) return;
        _memberScratch.Clear();
        director.CollectLivingMembers(_memberScratch);
        for (int index = 0; index < _memberScratch.Count; index++)
        {
            BlacksiteSoldierAI candidate = _memberScratch[index];
            if (candidate == null)
                continue;
            if (candidate.NetworkObject == null)
                continue;
            if (!candidate.NetworkObject.IsSpawned)
                continue;
            _memberIndices[candidate.NetworkObject.NetworkObjectId] = candidate.MemberIndex;
        }

        _memberScratch.Clear();
    }

    /// <summary>
    /// Zero prints "none", a mapped id prints its member index, and an unmapped id prints itself;
    /// for example, id 4711 mapped to index 2 prints "2", and unmapped prints "4711".
    /// </summary>
    private string Label(ulong token)
    {
        if (token == 0UL) return "none";
        return _memberIndices.TryGetValue(token, out int index) ? index.ToString() : token.ToString();
    }
}
