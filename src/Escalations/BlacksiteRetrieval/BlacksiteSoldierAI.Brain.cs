/*
 * Runs each soldier's decision loop. A per-frame pass notices when the last decision has gone
 * stale, waits for the mission's shared decision queue to admit the soldier, then picks a
 * behaviour and either hands the soldier to it or holds in place. A decision goes stale through
 * explicit invalidation, a change in threat or world interaction, an arriving outcome, or a wake
 * deadline worked out from the chosen action. Between decisions the last action is continued
 * rather than decided again. Decide asks a selector for goals in a loop, masking out each goal
 * whose execution fails, and falls back to a timed idle stand when all of them fail.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    public sealed partial class BlacksiteSoldierAI : EnemyAI, IVisibleThreat, _Shared.ISwitchOperator
    {
        private enum OrderFacing : byte
        {
            None,
            Dwell,
            Response,
            Arrival
        }

        private struct BatonCandidate
        {
            internal Collider Collider;
            internal EnemyAI Victim;
            internal PlayerControllerB Player;
            internal bool Preferred;
            internal float Distance;
        }

        internal readonly partial struct BlacksiteBrainAction
        {
            /// <summary>
            /// Builds a delegate action from only a behaviour and a reason. Its positions are zero,
            /// its flag is false, its end time is 0 and its two trailing references are null, so a
            /// delegate's until always prints as 0.00. WakeFor reads Until only for stands.
            /// </summary>
            internal static BlacksiteBrainAction Delegate(BlacksiteBehaviour behaviour, string reason) =>
                new BlacksiteBrainAction(BlacksiteBrainActionKind.Delegate, behaviour, reason, Vector3.zero, Vector3.zero, false, 0f, null, null);
        }

        /// <summary>
        /// A Stand holds through the idle action until its Until time. A Delegate hands the soldier
        /// to the behaviour named in the action.
        /// </summary>
        internal enum BlacksiteBrainActionKind { Stand, Delegate }

        // The soldier's single decision brain. It takes a decision when one is owed and
        // otherwise continues the last one.
        internal sealed class BlacksiteSoldierBrain
        {
            private readonly BlacksiteSoldierAI _soldier;
            /// <summary>
            /// Length of every fallback stand and every navigation-unavailable hold. Its end
            /// becomes the wake time, so a stand committed at now=40 asks for a new decision at 55.
            /// </summary>
            private const float FallbackHoldSeconds = 15f;
            private const string FallbackHoldReason = "no-order-hold";

            private BlacksiteBehaviour _lastGoal;
            private BlacksiteBrainAction _lastAction;
            /// <summary>
            /// Which behaviour Continue drives between decisions. It is None for stands and for
            /// delegates that have no per-frame work.
            /// </summary>
            private DelegateTarget _lastTarget;
            private float _lastTickAt;
            /// <summary>
            /// The assignment passed back to the idle action on each frame while a stand with a
            /// hold cause is being continued.
            /// </summary>
            private BlacksiteSquadAssignment _standAssignment;

            // The moment the last decision wants work again (0 when it does not).
            private float _wakeAt;
            /// <summary>
            /// Set once a combat continuation has raised its outcome. After that, Continue stops
            /// driving it until the next Tick clears the flag.
            /// </summary>
            private bool _continuationEnded;
            // What the last decision saw, so a change in it reopens the question.
            private BlacksiteThreatProximity _decidedThreat;
            /// <summary>
            /// Compared with HasActiveWorldInteraction on each frame. A mismatch raises an Outcome
            /// decision.
            /// </summary>
            private bool _decidedTask;
            // The soldier is in an engagement the last decision entered, and it has not ended yet.
            private bool _combatEngaged;
            /// <summary>
            /// True only while Decide runs. Invalidate returns early while it is set.
            /// </summary>
            private bool _inTick;

            internal BlacksiteBehaviour LastGoal => _lastGoal;
            internal BlacksiteBrainAction LastAction => _lastAction;
            internal float LastTickAt => _lastTickAt;
            // True while this soldier is owed its next decision.
            internal bool Dirty => _dirty;
            internal BlacksiteDecisionCause LastCause => _cause;
            internal int Decisions => _decisions;

            // A soldier's brain is owed a decision the moment it exists.
            private bool _dirty = true;
            /// <summary>
            /// The first decision owed reports Spawned as its cause. Reset restores both this and
            /// the dirty flag.
            /// </summary>
            private BlacksiteDecisionCause _cause = BlacksiteDecisionCause.Spawned;
            /// <summary>
            /// Number of Ticks taken. Frame's threat and task checks wait until this is above zero.
            /// </summary>
            private int _decisions;
            /// <summary>
            /// Counts every Invalidate call that is not ignored, including calls that arrive while
            /// a decision is already owed.
            /// </summary>
            private int _invalidations;
            // A report that only repeats the last answer prints at most once per this window;
            // the decision and its counter are unaffected.
            private const float BrainRepeatSeconds = 5f;
            /// <summary>
            /// Both gates are static, so every brain shares them and they tell soldiers apart by
            /// BrainKey.
            /// </summary>
            private static readonly BlacksiteChangeGate BrainGate = new BlacksiteChangeGate();
            private static readonly BlacksiteWindowGate BrainWindow = new BlacksiteWindowGate(BrainRepeatSeconds);

            // What the last report said, so that one that only repeats it does not print again.
            private BlacksiteBehaviour _lastReportedGoal;
            private BlacksiteBrainActionKind _lastReportedKind;
            /// <summary>
            /// False until the first report, so the first report always counts as a change.
            /// </summary>
            private bool _reportedKnown;

            internal BlacksiteSoldierBrain(BlacksiteSoldierAI soldier)
            {
                _soldier = soldier;
            }

            /// <summary>
            /// Returns the brain to its spawn state with a decision owed. The decision and
            /// invalidation counters, the last reported goal and kind, and the static gates are
            /// left as they are.
            /// </summary>
            internal void Reset()
            {
                _lastGoal = BlacksiteBehaviour.None;
                _lastAction = default;
                _lastTarget = DelegateTarget.None;
                _lastTickAt = 0f;
                _standAssignment = default;
                _wakeAt = 0f;
                _continuationEnded = false;
                _dirty = true;
                _cause = BlacksiteDecisionCause.Spawned;
                _decidedThreat = BlacksiteThreatProximity.None;
                _decidedTask = false;
                _combatEngaged = false;
                _reportedKnown = false;
            }

            // Marks that a decision is owed. Ignored while a decision is under way, so a
            // cause raised inside it does not start a second one.
            internal void Invalidate(BlacksiteDecisionCause cause)
            {
                if (_inTick) return;

                _invalidations++;

                // Only the first cause since the last decision is kept. Later causes that arrive
                // while the brain is still dirty are counted but do not replace it.
                if (!_dirty)
                {
                    _dirty = true;
                    _cause = cause;
                }

                BlacksiteDecisionQueue queue;
                // The queue is marked on every accepted call, even when the brain was already
                // dirty.
                if (TryGetQueue(out queue)) queue.Mark(_soldier.NetworkObjectId);
            }

            internal int Invalidations => _invalidations;

            // Runs once per frame: raises the causes that owe a decision, takes it when the
            // queue admits this soldier, and otherwise continues the last decision.
            internal void Frame()
            {
                BlacksiteSoldierAI s = _soldier;

                // An agent running under a settled hold, or an agent off under anything else,
                // means the last decision's outcome has arrived.
                bool agentOff = s._agent == null || !s._agent.enabled;
                // A settled hold is a Hold stand with no hold cause, such as the one Decide
                // commits when navigation is unavailable.
                bool settled = _lastAction.Kind == BlacksiteBrainActionKind.Stand
                    && _lastAction.Behaviour == BlacksiteBehaviour.Hold
                    && _lastAction.HoldCause == null;
                // The two flags disagree when the agent is off under anything other than that
                // hold, or back on while that hold stands. For example, a navigation-unavailable
                // hold with the agent re-enabled gives agentOff=false and settled=true, so an
                // Outcome decision is raised.
                if (!_dirty && agentOff != settled)
                {
                    // While no decision has been taken, an agent that is merely off raises
                    // nothing.
                    if (settled || _decisions > 0) Raise(BlacksiteDecisionCause.Outcome);
                }

                // What this soldier sees changed since it last decided: a threat arriving or
                // going, or a world interaction starting or stopping.
                if (!_dirty && _decisions > 0)
                {
                    BlacksiteThreatProximity threat = s.ThreatProximity();
                    if (threat != _decidedThreat) Raise(BlacksiteDecisionCause.World);
                }

                if (!_dirty && _decisions > 0)
                {
                    bool task = s.HasActiveWorldInteraction;
                    if (task != _decidedTask) Raise(BlacksiteDecisionCause.Outcome);
                }

                // A wake time of 0 means there is none. It is cleared before raising, so each wake
                // fires once.
                if (_wakeAt > 0f && Time.time >= _wakeAt)
                {
                    _wakeAt = 0f;
                    Raise(BlacksiteDecisionCause.Wake);
                }

                // A dirty brain that the queue does not admit this frame falls through and keeps
                // continuing its last decision.
                if (_dirty && Admitted())
                {
                    Tick();
                    return;
                }

                // With no usable agent nothing is continued; the outcome check above notices when
                // the agent returns.
                if (agentOff) return;

                s.ApplyAgentMoveSpeed();
                Continue();
            }

            // Continues the last decision between decisions: a stand repeats its idle action,
            // combat keeps its engagement and ends the decision once that engagement ends,
            // and a squad order keeps its facing.
            private void Continue()
            {
                BlacksiteSoldierAI s = _soldier;

                // An active world interaction is ticked on every frame, even for a stand or after
                // the continuation has ended.
                s._interactionCoordinator?.TickActiveInteraction();

                if (_continuationEnded)
                {
                    return;
                }

                if (_lastAction.Kind == BlacksiteBrainActionKind.Stand)
                {
                    // Only stands that carry a hold cause repeat their idle action. The
                    // navigation-unavailable hold has none, so it does nothing until it is woken
                    // or invalidated.
                    if (_lastAction.HoldCause != null)
                    {
                        s.ExecuteIdleAction(_standAssignment, _lastAction.HoldCause, out _, out _, out _, out _);
                    }
                    return;
                }

                switch (_lastTarget)
                {
                    case DelegateTarget.Combat:
                        if (s.UsesBaton) s.ContinueBatonCombat();
                        // Engagement is latched only once intent appears, so a combat decision
                        // that starts without intent does not end at once. It ends on the first
                        // frame intent is gone after it had been present, and it raises Outcome
                        // exactly once.
                        if (s._combatController != null && s._combatController.HasCombatIntent)
                        {
                            _combatEngaged = true;
                        }
                        else if (_combatEngaged)
                        {
                            _continuationEnded = true;
                            Raise(BlacksiteDecisionCause.Outcome);
                        }
                        break;
                    case DelegateTarget.SquadOrder:
                        s.ContinueOrderFacing();
                        break;
                }
            }

            // Whether the shared decision queue lets this soldier decide this frame.
            private bool Admitted()
            {
                BlacksiteDecisionQueue queue;
                // With no mission queue, every frame admits the soldier.
                return !TryGetQueue(out queue) || queue.Admit(_soldier.NetworkObjectId, Time.frameCount);
            }

            // Asks for this soldier's next decision and tells the planner why.
            private void Raise(BlacksiteDecisionCause cause)
            {
                Invalidate(cause);
                _soldier.MarkPlannerFor(cause);
            }

            private bool TryGetQueue(out BlacksiteDecisionQueue queue)
            {
                BlacksiteRetrievalMissionController mission;
                // A missing mission and a mission without a queue both report false.
                queue = _soldier.TryGetMission(out mission) ? mission.DecisionQueue : null;
                return queue != null;
            }

            // When this decision wants work again: a stand at its end, a delegate at the
            // earliest deadline it depends on, and an action with no target never.
            private float WakeFor(in BlacksiteBrainAction action, DelegateTarget target, float now)
            {
                if (action.Kind == BlacksiteBrainActionKind.Stand)
                {
                    return action.Until;
                }

                // Delegates that have no target, such as committed traversal, never wake on their
                // own.
                if (target == DelegateTarget.None) return 0f;

                BlacksiteSoldierAI s = _soldier;
                // Every targeted delegate starts from the navigator's dwell deadline.
                float wake = Earliest(0f, s.Navigator.DwellUntil, now);
                switch (target)
                {
                    case DelegateTarget.Withdrawal:
                        wake = Earliest(wake, s._raidRegroupUntil, now);
                        wake = Earliest(wake, s._defendUntil, now);
                        // The stranded-exit time is a static on the soldier class, so all soldiers
                        // share it. It counts only once this soldier's transport is lost.
                        if (s._transportLost) wake = Earliest(wake, BlacksiteSoldierAI._nextStrandedExitAt, now);
                        break;
                    case DelegateTarget.Combat:
                        if (s._combatController != null)
                            wake = Earliest(wake, s._combatController.NextDeadline(now), now);
                        break;
                }
                return wake;
            }

            /// <summary>
            /// Keeps the earlier of the current wake and a deadline that is still in the future; a
            /// wake of 0 means none is set yet. With now=10, Earliest(0,12,10) gives 12, then
            /// Earliest(12,11,10) gives 11, while a past deadline of 9 leaves 11.
            /// </summary>
            private static float Earliest(float wake, float deadline, float now)
            {
                return deadline > now && (wake <= 0f || deadline < wake) ? deadline : wake;
            }

            internal void Tick()
            {
                // A Tick called while the brain is not dirty records the cause as None.
                BlacksiteDecisionCause cause = _dirty ? _cause : BlacksiteDecisionCause.None;
                _dirty = false;
                _cause = cause;
                _decisions++;
                _wakeAt = 0f;
                _continuationEnded = false;

                // Gives the turn back.
                BlacksiteDecisionQueue queue;
                // The soldier leaves the queue before deciding, so the next Invalidate after this
                // decision queues it again.
                if (TryGetQueue(out queue)) queue.Remove(_soldier.NetworkObjectId);

                // One read of the clock for the whole decision.
                float now = Time.time;

                // The finally block clears the guard even if Decide throws; otherwise every later
                // Invalidate would be dropped.
                _inTick = true;
                try { Decide(now, cause); }
                finally { _inTick = false; }

                // Both values are derived from what Commit stored, so they follow whichever branch
                // of Decide committed.
                _wakeAt = WakeFor(_lastAction, _lastTarget, now);
                // Starting as engaged only when intent already exists lets Continue end this
                // combat decision as soon as that intent lapses.
                _combatEngaged = _lastTarget == DelegateTarget.Combat
                    && _soldier._combatController != null
                    && _soldier._combatController.HasCombatIntent;
            }

            // The soldier's one decision: which behaviour owns it, and what that asks for.
            private void Decide(float now, BlacksiteDecisionCause cause)
            {
                BlacksiteSoldierAI s = _soldier;
                _lastTickAt = now;

                // Without a usable agent no behaviour is tried. The soldier holds where it stands
                // for 15 seconds with no hold cause, and Frame treats this as the settled state.
                if (s._agent == null || !s._agent.enabled)
                {
                    _decidedThreat = s.ThreatProximity();
                    _decidedTask = s.HasActiveWorldInteraction;
                    BlacksiteBrainAction unusable = BlacksiteBrainAction.Stand(
                        BlacksiteBehaviour.Hold,
                        s.transform.position,
                        Vector3.zero,
                        false,
                        "navigation-unavailable",
                        null,
                        now + FallbackHoldSeconds,
                        null);
                    Commit(BlacksiteBehaviour.Hold, unusable, DelegateTarget.None, default);
                    s.CommitBehaviour(BlacksiteBehaviour.Hold, "navigation-unavailable", s.transform.position);
                    Report(now, BlacksiteBehaviour.Hold, unusable, "navigation-unavailable", cause);
                    return;
                }

                s.ApplyAgentMoveSpeed();

                BlacksiteSense sense = Sense(now);
                _decidedThreat = sense.Threat;
                _decidedTask = s.HasActiveWorldInteraction;

                // perception is false while either traversal owns the soldier. The carrier and
                // withdrawing flags count only when perception is true.
                uint availability = Available(in sense, out bool perception);
                bool protectedCarrier = sense.ProtectedCarrier && perception;
                bool withdrawing = sense.Withdrawing && perception;
                bool inBand = BlacksiteBehaviourSelector.InBand(sense.Intent, sense.Threat, protectedCarrier);
                bool attacker = BlacksiteBehaviourSelector.Attacker(
                    inBand, sense.Intent,
                    s._combatController != null
                        ? s._combatController.ImmediatePlayerAttackerProximity
                        : BlacksiteThreatProximity.None,
                    protectedCarrier);
                bool fighting = BlacksiteBehaviourSelector.Fighting(sense.Intent);

                uint failed = 0u;
                bool orderResolved = false;
                // At most nine passes. A pass that only adds the order bit uses one of them up,
                // and each goal whose execution fails is masked out of later passes, so the
                // selector cannot return it again.
                for (int pass = 0; pass < 9; pass++)
                {
                    BlacksiteBehaviour goal = BlacksiteBehaviourSelector.Decide(
                        availability & ~failed, inBand, attacker, protectedCarrier, fighting);

                    // The duty is resolved lazily and only once, the first time idle or an order
                    // goal is picked. When idle is picked and an order exists, the order's class
                    // becomes available and the selector is asked again instead of idling.
                    if (goal == BlacksiteBehaviour.IdleWithGoal && !orderResolved)
                    {
                        orderResolved = true;
                        ResolveDuty(ref sense);
                        if (sense.HasOrder)
                        {
                            availability |= BlacksiteBehaviourSelector.Bit(
                                BlacksiteSoldierAI.ClassifyOrder(sense.Order, protectedCarrier));
                            continue;
                        }
                    }

                    if (!orderResolved && IsOrderBehaviour(goal))
                    {
                        orderResolved = true;
                        ResolveDuty(ref sense);
                    }

                    BlacksiteBrainAction plan = Plan(in sense, goal, protectedCarrier);
                    // An invalid plan becomes a fallback stand, which Execute always accepts. The
                    // selector's goal is still committed, paired with that stand.
                    if (!plan.IsValid) plan = Fallback(in sense, "plan-invalid", "plan-invalid");

                    if (Execute(in sense, plan, withdrawing,
                            out string actualReason, out Vector3? actualGoal))
                    {
                        // Commit runs before CommitBehaviour and Report. The target comes from the
                        // executed plan, so a stand always records None.
                        Commit(goal, plan, TargetFor(plan), sense.Assignment);
                        s.CommitBehaviour(goal, actualReason, actualGoal);
                        Report(now, goal, plan, actualReason, cause);
                        return;
                    }

                    // Only a failed execution masks a goal; the pass that adds the order bit never
                    // does.
                    failed |= BlacksiteBehaviourSelector.Bit(goal);
                }

                // All passes are spent. The idle action runs to find its stand goal, and a
                // 15-second fallback stand is committed there.
                s.ExecuteIdleAction(
                    sense.Assignment,
                    "behaviour candidates exhausted",
                    out _,
                    out _,
                    out Vector3 standGoal,
                    out _);
                BlacksiteBrainAction stand = BlacksiteBrainAction.Stand(
                    BlacksiteBehaviour.IdleWithGoal,
                    standGoal,
                    Vector3.zero,
                    false,
                    "fallback-hold",
                    FallbackHoldReason,
                    now + FallbackHoldSeconds,
                    "behaviour candidates exhausted");
                Commit(BlacksiteBehaviour.IdleWithGoal, stand, DelegateTarget.None, sense.Assignment);
                s.CommitBehaviour(BlacksiteBehaviour.IdleWithGoal, "fallback-hold", standGoal);
                Report(now, BlacksiteBehaviour.IdleWithGoal, stand, "fallback-hold", cause);
            }

            private void Commit(
                BlacksiteBehaviour goal,
                BlacksiteBrainAction action,
                DelegateTarget target,
                BlacksiteSquadAssignment assignment)
            {
                // The last chosen goal and action.
                _lastGoal = goal;
                _lastAction = action;
                _lastTarget = target;
                _standAssignment = assignment;
            }

            // Used when a member leaves the normal brain and owns one non-navigation job.
            internal void CommitExclusive(BlacksiteBehaviour behaviour, string reason)
            {
                // The exclusive job counts as the last decision time but does not increase the
                // decision counter.
                float now = _lastTickAt = Time.time;
                BlacksiteBrainAction action = BlacksiteBrainAction.Delegate(behaviour, reason);
                Commit(behaviour, action, DelegateTarget.None, default);
                // An exclusive job has no wake, and Continue has nothing to drive for it because
                // its target is None.
                _wakeAt = 0f;
                _continuationEnded = false;
                // Marks a decision as owed only when none is owed yet, which keeps any pending
                // cause. Inside a Tick the call is ignored.
                if (!_dirty) Invalidate(BlacksiteDecisionCause.Exclusive);
                _soldier.CommitBehaviour(behaviour, reason, null);
                Report(now, behaviour, action, reason, BlacksiteDecisionCause.Exclusive);
            }

            private static bool IsOrderBehaviour(BlacksiteBehaviour behaviour)
            {
                return behaviour == BlacksiteBehaviour.ObjectiveJob
                    || behaviour == BlacksiteBehaviour.SquadOrder;
            }

            // What the decision sees right now.
            private BlacksiteSense Sense(float now)
            {
                return new BlacksiteSense(_soldier, now);
            }

            // The soldier's duty: its squad order, replaced by the planner's assignment when
            // it has one.
            private void ResolveDuty(ref BlacksiteSense sense)
            {
                // HasOrder comes from the squad order alone. A planner assignment replaces the
                // order's content but does not set HasOrder on its own.
                bool hasOrder = _soldier.TryResolveBehaviourOrder(out BlacksiteSquadDirector director, out BlacksiteMemberOrder order);
                BlacksiteSquadAssignment assignment = default;
                bool hasAssignment = _soldier.TryGetMission(out BlacksiteRetrievalMissionController mission)
                    && mission.Objectives != null
                    && mission.Objectives.Planner.TryGetAssignment(_soldier.NetworkObjectId, out assignment);
                if (hasAssignment) order = assignment.ToMemberOrder();
                sense.HasOrder = hasOrder;
                sense.Director = director;
                sense.Order = order;
                sense.HasAssignment = hasAssignment;
                sense.Assignment = assignment;
                sense.AssignmentSequence = hasAssignment ? assignment.Sequence : 0;
            }

            // A goal is available only when its inputs admit it. While a traversal owns the
            // soldier, perception is off: withdrawal and the carrier job are no candidates, and
            // combat is one only while a threat is near.
            private uint Available(in BlacksiteSense sense, out bool perception)
            {
                BlacksiteSoldierAI s = _soldier;
                // IdleWithGoal is always available, so the selector always has a candidate on the
                // first pass.
                uint availability = BlacksiteBehaviourSelector.Bit(BlacksiteBehaviour.IdleWithGoal);
                if (sense.CommittedTraversal || sense.Jumping)
                    availability |= BlacksiteBehaviourSelector.Bit(BlacksiteBehaviour.CommittedTraversal);
                if (sense.EntranceTraversalActive)
                    availability |= BlacksiteBehaviourSelector.Bit(BlacksiteBehaviour.EntranceTraversal);
                // For example, a jumping soldier sets only CommittedTraversal, so perception is
                // false and combat joins only if a threat is present.
                perception =
                    (availability
                        & (BlacksiteBehaviourSelector.Bit(BlacksiteBehaviour.CommittedTraversal)
                            | BlacksiteBehaviourSelector.Bit(BlacksiteBehaviour.EntranceTraversal))) == 0;

                if (perception)
                {
                    // While withdrawing, combat is still made available below, so a threat met
                    // during withdrawal can be fought.
                    if (sense.Withdrawing)
                    {
                        availability |= BlacksiteBehaviourSelector.Bit(BlacksiteBehaviour.Withdrawal);
                    }
                    else if (s._combatController != null
                             && (s._combatController.DefendingDuringWithdrawal
                                 || s._combatController.CombatSuspendedForThreat))
                    {
                        // The withdrawal has ended, so its combat holds end with it.
                        s._combatController.DefendingDuringWithdrawal = false;
                        s._combatController.CombatSuspendedForThreat = false;
                    }

                    // Combat is a candidate whenever perception is on, threat or not; the selector
                    // decides whether it wins.
                    availability |= BlacksiteBehaviourSelector.Bit(BlacksiteBehaviour.Combat);
                    if (sense.ProtectedCarrier)
                        availability |= BlacksiteBehaviourSelector.Bit(BlacksiteBehaviour.ObjectiveJob);
                }
                else if (sense.Threat != BlacksiteThreatProximity.None)
                {
                    availability |= BlacksiteBehaviourSelector.Bit(BlacksiteBehaviour.Combat);
                }

                return availability;
            }

            // Each chosen goal becomes the action that achieves it.
            private BlacksiteBrainAction Plan(in BlacksiteSense sense, BlacksiteBehaviour goal, bool carrier)
            {
                switch (goal)
                {
                    case BlacksiteBehaviour.CommittedTraversal:
                        return BlacksiteBrainAction.Delegate(goal, "committed-traversal");
                    case BlacksiteBehaviour.EntranceTraversal:
                        return BlacksiteBrainAction.Delegate(goal, "entrance-traversal");
                    case BlacksiteBehaviour.Withdrawal:
                        return BlacksiteBrainAction.Delegate(goal, "withdrawal-or-survivor");
                    case BlacksiteBehaviour.Combat:
                        return BlacksiteBrainAction.Delegate(goal, "combat-contact");
                    case BlacksiteBehaviour.SquadOrder:
                    case BlacksiteBehaviour.ObjectiveJob:
                        // Both order goals share the squad-order target. Only the reason tells a
                        // carrier apart from an ordinary order.
                        return BlacksiteBrainAction.Delegate(goal, carrier ? "carrier" : "squad-order");
                    default:
                        // Any other goal, including IdleWithGoal, becomes a fallback stand.
                        return Fallback(in sense, "fallback-hold", "no actionable behaviour");
                }
            }

            private BlacksiteBrainAction Fallback(in BlacksiteSense sense, string reason, string cause)
            {
                return BlacksiteBrainAction.Stand(
                    BlacksiteBehaviour.IdleWithGoal,
                    _soldier.HasIdleGoal ? _soldier.IdleGoal : sense.Position,
                    sense.Order.PreferredFacing,
                    sense.HasOrder,
                    reason,
                    FallbackHoldReason,
                    sense.Now + FallbackHoldSeconds,
                    cause);
            }

            // Carries the action out: a delegate runs its behaviour, a stand runs the idle action.
            private bool Execute(
                in BlacksiteSense sense,
                in BlacksiteBrainAction action,
                bool withdrawing,
                out string reason,
                out Vector3? goal)
            {
                if (action.Kind == BlacksiteBrainActionKind.Delegate)
                {
                    return ExecuteDelegate(in sense, action, withdrawing, out reason, out goal);
                }

                // A stand never fails. Its reason is kept, the idle action runs under its hold
                // cause or a generic one, and the idle action's stand point becomes the goal.
                reason = action.Reason;
                string cause = action.HoldCause;
                _soldier.ExecuteIdleAction(
                    sense.Assignment,
                    cause ?? "no actionable behaviour",
                    out _,
                    out _,
                    out Vector3 standGoal,
                    out _);
                goal = standGoal;
                return true;
            }

            private bool ExecuteDelegate(
                in BlacksiteSense sense,
                in BlacksiteBrainAction action,
                bool withdrawing,
                out string reason,
                out Vector3? goal)
            {
                BlacksiteSoldierAI s = _soldier;
                reason = action.Reason;
                goal = null;

                // The patrol alert ends for every target except a guard duty's squad order.
                DelegateTarget target = TargetFor(action.Behaviour);
                // Guard duty keeps its alert, and so does a squad order when no order was
                // resolved. Combat ends the alert only after it executes successfully, further
                // below.
                if (target == DelegateTarget.None
                    || target == DelegateTarget.Interaction
                    || target == DelegateTarget.Withdrawal
                    || (target == DelegateTarget.SquadOrder
                        && sense.HasOrder
                        && (!sense.Order.HasDutyKind || sense.Order.DutyKind != BlacksiteJobKind.Guard)))
                {
                    s.Navigator.EndPatrolAlert();
                }

                // Delegates without a target, such as committed traversal, succeed here without
                // doing anything.
                if (target == DelegateTarget.None) return true;

                bool executed;
                switch (target)
                {
                    case DelegateTarget.Interaction:
                        s._interactionCoordinator.TickActiveInteraction();
                        executed = true;
                        break;
                    case DelegateTarget.Withdrawal:
                        // Starting a withdrawal clears any threat suspension that combat left set.
                        if (s._combatController != null) s._combatController.CombatSuspendedForThreat = false;
                        executed = s.TryExecuteRaidWithdrawal();
                        break;
                    case DelegateTarget.Combat:
                        // A threat met while withdrawing suspends combat for it.
                        if (withdrawing
                            && sense.Threat != BlacksiteThreatProximity.None
                            && s._combatController != null)
                        {
                            s._combatController.CombatSuspendedForThreat = true;
                        }

                        // Combat replaces the plan's reason with its own, even when it fails.
                        executed = s.TryExecuteSelectedCombat(out string combatReason);
                        reason = combatReason;
                        if (executed) goal = s.CombatGoal;
                        break;
                    default:
                        // Without a resolved order the order goal fails, and the loop in Decide
                        // masks it.
                        if (!sense.HasOrder) return false;
                        executed = s.ExecuteSquadOrder(sense.Director, sense.Order);
                        if (executed) goal = sense.Order.Destination;
                        break;
                }

                // A successful combat therefore also ends the alert, while a failed combat leaves
                // it.
                if (executed && target != DelegateTarget.SquadOrder) s.Navigator.EndPatrolAlert();

                return executed;
            }

            private static DelegateTarget TargetFor(in BlacksiteBrainAction action)
            {
                // Stands map to None, so Continue and WakeFor treat them as stands rather than
                // behaviours.
                return action.Kind == BlacksiteBrainActionKind.Delegate
                    ? TargetFor(action.Behaviour)
                    : DelegateTarget.None;
            }

            private static DelegateTarget TargetFor(BlacksiteBehaviour behaviour)
            {
                switch (behaviour)
                {
                    case BlacksiteBehaviour.EntranceTraversal:
                        return DelegateTarget.Interaction;
                    case BlacksiteBehaviour.Withdrawal:
                        return DelegateTarget.Withdrawal;
                    case BlacksiteBehaviour.Combat:
                        return DelegateTarget.Combat;
                    case BlacksiteBehaviour.SquadOrder:
                    case BlacksiteBehaviour.ObjectiveJob:
                        return DelegateTarget.SquadOrder;
                    // CommittedTraversal, IdleWithGoal and every other behaviour have no
                    // continuation target.
                    default:
                        return DelegateTarget.None;
                }
            }

            private void Report(
                float now,
                BlacksiteBehaviour goal,
                in BlacksiteBrainAction action,
                string reason,
                BlacksiteDecisionCause cause)
            {
                if (!BlacksiteDiagnostics.Enabled) return;

                // A changed goal or action kind prints at once through the change gate; a
                // repeated one prints only when the window gate lets it.
                int key = BrainKey;
                // The window gate is asked first on every report, whether or not the goal changed.
                bool repeat = BrainWindow.ShouldReport(key, now, out int suppressed);
                var changed = false;
                // Only a new goal or a new action kind asks the change gate. A new reason or cause
                // on its own does not.
                if (!_reportedKnown || goal != _lastReportedGoal || action.Kind != _lastReportedKind)
                {
                    _reportedKnown = true;
                    _lastReportedGoal = goal;
                    _lastReportedKind = action.Kind;
                    changed = BrainGate.ShouldReport(key, "brain", goal + "|" + Token(action.Kind), out suppressed);
                }

                // A report is printed when either gate allows it.
                if (!changed && !repeat) return;

                string kind = Token(action.Kind);
                BlacksiteDiagnostics.Log(
                    "Brain",
                    $"member={_soldier.MemberIndex}, goal={goal}, action={kind}, reason={reason}" +
                    $", until={action.Until:0.00}" +
                    $", outcome={BlacksiteMotionVerdict.Token(_soldier.Navigator.Motion.LastOutcome)}" +
                    $", cause={cause}");
            }

            /// <summary>
            /// The gates are static, so this clears the report history of every soldier at once.
            /// </summary>
            internal static void ResetGates()
            {
                BrainGate.Reset();
                BrainWindow.Reset();
            }

            /// <summary>
            /// Uses the network id once the soldier is spawned, cast to int. Otherwise it uses the
            /// Unity instance id, and 0 when there is no soldier.
            /// </summary>
            private int BrainKey => _soldier != null && _soldier.NetworkObject != null && _soldier.NetworkObject.IsSpawned
                ? (int)_soldier.NetworkObject.NetworkObjectId
                : _soldier != null ? _soldier.GetInstanceID() : 0;

            private static string Token(BlacksiteBrainActionKind kind)
                => kind == BlacksiteBrainActionKind.Stand ? "stand" : "delegate";

            /// <summary>
            /// The values that Continue, WakeFor and the patrol-alert rule branch on after an
            /// action is committed.
            /// </summary>
            private enum DelegateTarget
            {
                None = 0,
                Interaction = 1,
                Withdrawal = 3,
                Combat = 4,
                SquadOrder = 5
            }
        }
    }
}
