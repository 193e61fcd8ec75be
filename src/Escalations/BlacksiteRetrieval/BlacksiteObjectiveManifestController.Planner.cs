/*
 * Plans each living squad member's order, one time-bounded pass at a time. Tick releases members
 * that are gone, gives every new member a Duty and marks it dirty, collects each member's due
 * time, lets the dirty set choose which are due, and then calls PlanMember on the candidates,
 * starting from a rotating cursor until the slice runs out. PlanMember resolves the member's
 * intent, decides whether a replan is called for, and then issues a fresh order, refreshes a held
 * follow in place, or leaves the order as it is, before it proves the idle options. All per-member
 * dictionaries are keyed by the soldier's NetworkObjectId, and TryGetAssignment, TryGetOrder and
 * AdmitsWorldCrossing read the same duty state.
 */
using System.Collections.Generic;
using TelviVia.Contracts._Shared;
using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal sealed partial class BlacksiteObjectiveManifestController
    {
        internal sealed partial class BlacksiteSquadPlanner
        {
            // Per-member planning state.
            private readonly Dictionary<ulong, Duty> _duties = new Dictionary<ulong, Duty>();
            /// <summary>
            /// TryGetAssignment reports an entry here only while its IsValid holds.
            /// </summary>
            private readonly Dictionary<ulong, BlacksiteSquadAssignment> _assignments =
                new Dictionary<ulong, BlacksiteSquadAssignment>();
            private readonly Dictionary<ulong, int> _sequence = new Dictionary<ulong, int>();
            /// <summary>
            /// A member with no entry has zero crossings, as CrossingCount reads it.
            /// </summary>
            private readonly Dictionary<ulong, int> _crossings = new Dictionary<ulong, int>();
            private readonly Dictionary<ulong, (BlacksiteJobKind Kind, int Sequence)> _reported =
                new Dictionary<ulong, (BlacksiteJobKind Kind, int Sequence)>();
            private readonly BlacksitePlannerDirtySet _dirty = new BlacksitePlannerDirtySet();

            // Planner log gates: a changed assignment is logged once, and every assignment again
            // at most every five seconds.
            private readonly BlacksiteChangeGate _plannerGate = new BlacksiteChangeGate();
            private readonly BlacksiteWindowGate _plannerWindow = new BlacksiteWindowGate(PlannerRepeatSeconds);

            // Idle facing sweep scratch, handed to one body at a time.
            private readonly List<Vector3> _idleSweepPoints = new List<Vector3>();
            private readonly List<byte> _idleSweepKinds = new List<byte>();

            // Ship-guard patrol loop and its search scratch.
            private readonly List<Vector3> _patrolLoop = new List<Vector3>();
            private string _patrolLoopSource = "none";
            private readonly List<float> _patrolDeadUntil = new List<float>();
            private readonly List<(Vector3 Point, float Until)> _patrolDeadPoints = new List<(Vector3 Point, float Until)>();
            private readonly Dictionary<ulong, Vector3> _patrolExchangePoints = new Dictionary<ulong, Vector3>();
            private readonly Dictionary<ulong, float> _patrolTickAt = new Dictionary<ulong, float>();
            private readonly List<float> _patrolStartRanges = new List<float>();
            private readonly List<BlacksitePatrolCandidate> _patrolCandidates = new List<BlacksitePatrolCandidate>();
            private readonly List<Vector3> _patrolCandidatePoints = new List<Vector3>();
            private readonly List<int> _patrolPick = new List<int>();
            private readonly NavMeshPath _patrolPath = new NavMeshPath();
            private Vector3[] _patrolCorners = new Vector3[32];

            // Pass scratch: every member's due time, and the indices selected for this pass.
            private readonly List<(ulong MemberSteamId, float Now)> _passCandidates = new List<(ulong MemberSteamId, float Now)>();
            private readonly List<int> _passDue = new List<int>();
            private readonly List<ulong> _passGone = new List<ulong>();
            /// <summary>
            /// The offset into the candidate list where the next pass starts planning. It is stored
            /// when a pass is deferred and reset to 0 after a full pass.
            /// </summary>
            private int _passCursor;

            /// <summary>
            /// The manifest supplies the members, records, ship and mission that the planner reads.
            /// </summary>
            internal BlacksiteSquadPlanner(BlacksiteObjectiveManifestController manifest)
            {
                _manifest = manifest;
            }

            /// <summary>
            /// True when the last pass ran out of its slice before every due member was planned;
            /// the rest are planned first on the next pass.
            /// </summary>
            internal bool PassDeferred { get; private set; }

            /// <summary>
            /// One planner pass over the living members, bounded by the evaluation slice. Members
            /// that are gone are released first; then every marked or due member whose intent,
            /// room, arrival, goal row or retry calls for it gets a fresh order, a follow is
            /// refreshed in place, and each idle member's published options are proved again.
            /// </summary>
            internal void Tick(float now)
            {
                // The timestamp is taken before release and collection, so the slice covers the
                // whole pass and not just planning.
                long started = System.Diagnostics.Stopwatch.GetTimestamp();
                // Read once per pass; ResolveIntent and AdmitsWorldCrossing both depend on it.
                _squadLeaving = _manifest.Returning;
                PassDeferred = false;

                // Gone members are gathered first, so no Release call runs while _duties is being
                // enumerated.
                _passGone.Clear();
                foreach (var entry in _duties)
                {
                    if (!LivingMember(entry.Key)) _passGone.Add(entry.Key);
                }
                for (int i = 0; i < _passGone.Count; i++) Release(_passGone[i], "member gone");

                var members = _manifest._members;
                _passCandidates.Clear();
                for (int i = 0; i < members.Count; i++)
                {
                    var soldier = members[i];
                    if (soldier == null || soldier.isEnemyDead) continue;
                    ulong id = soldier.NetworkObjectId;
                    if (!_duties.TryGetValue(id, out var duty))
                    {
                        // A first-seen member is due at once (NextPlan = now) and is marked dirty.
                        // PlanMember then sees an invalid assignment and treats it as a new duty.
                        duty = new Duty
                        {
                            MemberIndex = soldier.MemberIndex,
                            ObservedPosition = soldier.transform.position,
                            IdleSince = now,
                            NextPlan = now
                        };
                        _duties[id] = duty;
                        _dirty.Mark(id);
                    }
                    // The due time is the earlier of NextPlan and ReviseAt. ReviseAt is infinity
                    // after each plan, so only NextPlan counts unless something lowers ReviseAt.
                    _passCandidates.Add((id, Mathf.Min(duty.NextPlan, duty.ReviseAt)));
                }
                // Fills _passDue with indices into _passCandidates. Members not selected still go
                // through PlanMember, which refreshes held follows and proves successors.
                _dirty.SelectPass(_passCandidates, now, _passDue);

                // A deferred pass resumes where it stopped, so the same members are not always the
                // ones left for later.
                int count = _passCandidates.Count;
                // Walks the candidates from the cursor with wraparound; with count 5 and cursor 3,
                // the order is 3, 4, 0, 1, 2.
                for (int step = 0; step < count; step++)
                {
                    // The budget is checked before each member, so a pass that has already spent
                    // its slice plans nobody.
                    if (ContractRuntimeFrameBudget.ElapsedMilliseconds(started) >= EvaluateSliceMilliseconds)
                    {
                        PassDeferred = true;
                        // Example: count 5, cursor 3, stopping at step 2 (indices 3 and 4 done).
                        // The new cursor is (3+2)%5 = 0, and the loop below marks indices 0, 1 and
                        // 2, the ones not reached.
                        _passCursor = (_passCursor + step) % Mathf.Max(1, count);
                        for (int rest = step; rest < count; rest++)
                            _dirty.Mark(_passCandidates[(_passCursor + rest - step) % count].MemberSteamId);
                        return;
                    }
                    int index = (_passCursor + step) % count;
                    var soldier = _manifest.Soldier(_passCandidates[index].MemberSteamId);
                    if (soldier == null || !_duties.TryGetValue(soldier.NetworkObjectId, out var duty)) continue;
                    // Due only if SelectPass chose this index; the index is into _passCandidates,
                    // not into the members list.
                    PlanMember(soldier, duty, _passDue.Contains(index), now);
                }
                // Only a pass that completes resets the cursor.
                _passCursor = 0;
            }

            private void PlanMember(BlacksiteSoldierAI soldier, Duty duty, bool due, float now)
            {
                var intent = ResolveIntent(soldier);
                bool newDuty = !duty.Assignment.IsValid;
                bool changed = intent != duty.Intent;
                // Travelling means a destination was issued but the duty's goal has not been
                // reached.
                bool travelling = soldier.Navigator.HasIssuedDestination && !soldier.Navigator.HasArrived(duty.TaskGoal);
                bool interrupted = soldier.IsObjectiveCombatActive || soldier.ReplicatedStunned;
                bool arrived = duty.HasTaskGoal && soldier.Navigator.HasArrived(duty.TaskGoal);
                // Rising edge only: duty.Arrived stays true until a replan clears it, so one
                // arrival triggers one replan.
                bool arrivalRose = arrived && !duty.Arrived;
                if (arrivalRose)
                {
                    duty.Arrived = true;
                    duty.ArrivedGoal = duty.TaskGoal;
                }
                // ulong.MaxValue means the duty has no goal row; otherwise a revision differing
                // from the recorded one means the tracked row moved.
                bool goalRevised = duty.GoalRow != ulong.MaxValue
                    && TryGetGoalRow(duty.GoalRow, out BlacksiteWorldRow row) && row.Revision != duty.GoalRowRevision;
                bool roomAdvance = duty.RoomAdvance.HasValue;
                bool retry = duty.Retry;

                // Nothing replans unless the member was selected as due. A new duty then always
                // replans; otherwise BlacksiteSquadPlannerRules decides from the flags.
                if (due && (newDuty || BlacksiteSquadPlannerRules.ShouldReplan(changed, roomAdvance, travelling,
                        now >= duty.NextPlan || now >= duty.ReviseAt, interrupted, arrivalRose, goalRevised, retry)))
                {
                    // The cause is the first trigger that holds, in this order: new, intent, room
                    // advance, arrival, goal row, retry, and otherwise "beat" for a timed replan.
                    string cause = newDuty ? "new" : changed ? "intent"
                        : roomAdvance ? BlacksiteSquadPlannerRules.RoomAdvanceCause(arrivalRose, duty.RoomAdvance.Value)
                        : arrivalRose ? "arrival" : goalRevised ? "goalRow" : retry ? "retry" : "beat";
                    // The budget restarts only for a new duty or a changed intent, so replanning
                    // the same job keeps its attempt and progress clock.
                    if (changed || newDuty) BeginDutyAttempt(soldier, duty, now, intent.Kind);
                    duty.Intent = intent;
                    // The one-shot triggers are cleared before planning, so they cannot fire again
                    // next pass.
                    duty.RoomAdvance = null;
                    duty.Retry = false;
                    duty.Arrived = false;
                    var order = PlanDutyOrder(soldier, out var follow);
                    // An existing duty with an unchanged intent may keep its follow and just
                    // refresh it, if the rules allow. Every other case issues the freshly planned
                    // order.
                    if (!newDuty && !changed && BlacksiteSquadPlannerRules.RefreshesFollowInPlace(
                            FollowHeld(duty), follow.SameAs(in duty.Follow), changed, newDuty, retry))
                    {
                        RefreshInPlace(soldier, duty, now, cause);
                    }
                    else
                    {
                        Issue(soldier, duty, order, intent, now, "planner", cause, follow, cause);
                    }
                    // Discretionary jobs wait IdleReviewSeconds before the next timed replan,
                    // others PlannerRepeatSeconds; clearing ReviseAt leaves NextPlan as the only
                    // due time.
                    duty.NextPlan = now + (BlacksiteSquadPlannerRules.Discretionary(intent.Kind) ? IdleReviewSeconds : PlannerRepeatSeconds);
                    duty.ReviseAt = float.PositiveInfinity;
                }
                else if (FollowHeld(duty))
                {
                    // A held follow is refreshed on every pass that does not replan, whether or
                    // not the member was due.
                    RefreshInPlace(soldier, duty, now, "follow");
                }

                // Runs for every member reached in the pass, whatever branch was taken above.
                ProveSuccessors(soldier, duty, now);
            }

            private bool LivingMember(ulong member)
            {
                var members = _manifest._members;
                for (int i = 0; i < members.Count; i++)
                {
                    // The first entry with the id decides; a dead or absent member counts as gone.
                    if (members[i] != null && members[i].NetworkObjectId == member) return !members[i].isEnemyDead;
                }
                return false;
            }

            /// <summary>
            /// The member's job, in priority order: withdrawal and boarding once the squad leaves,
            /// then a record it holds, a backup call, a player response, the ship's lever, the
            /// guard post of an outside ship guard, the way in while the objective lies inside,
            /// and otherwise a sweep.
            /// </summary>
            private (BlacksiteJobKind Kind, ulong Holder, BlacksiteObjectivePhase Phase, bool FinalApproach) ResolveIntent(
                BlacksiteSoldierAI soldier)
            {
                ulong id = soldier.NetworkObjectId;
                var records = _manifest.Records;
                // A record this member has reserved or carries outranks everything below, egress
                // included, so a carrier keeps its objective while the squad leaves.
                if (records != null)
                {
                    for (int i = 0; i < records.Count; i++)
                    {
                        var record = records[i];
                        if (record.CarrierId != id
                            || record.Phase is not (BlacksiteObjectivePhase.Reserved or BlacksiteObjectivePhase.Carried))
                            continue;
                        // Only a carried witness becomes escort work; a reserved witness and any
                        // other kind stay Objective.
                        var kind = record.Kind == BlacksiteObjectiveKind.Witness && record.Phase == BlacksiteObjectivePhase.Carried
                            ? BlacksiteJobKind.Escort
                            : BlacksiteJobKind.Objective;
                        // Final approach requires a reserved record, the member being in the
                        // record's world, and being within 6 units of it.
                        bool finalApproach = record.Phase == BlacksiteObjectivePhase.Reserved
                            && soldier.isOutside == _manifest.ObjectiveWorld(in record)
                            && Vector3.Distance(soldier.transform.position, record.Position) <= 6f;
                        return (kind, record.ObjectId, record.Phase, finalApproach);
                    }
                }

                if (_squadLeaving || soldier.IsRaidWithdrawing)
                    return (BlacksiteJobKind.Egress, 0UL, default(BlacksiteObjectivePhase), false);
                if (_manifest.GuardCalledIn(id))
                    return (BlacksiteJobKind.Backup, 0UL, default(BlacksiteObjectivePhase), false);
                if (_manifest.HasPlayerResponse(soldier))
                    return (BlacksiteJobKind.PlayerResponse, 0UL, default(BlacksiteObjectivePhase), false);
                var ship = _manifest.Ship;
                // The lever goes only to the soldier LeverPuller names, and only while the ship
                // hovers.
                if (ship != null && ship.IsHovering && LeverPuller() == soldier)
                    return (BlacksiteJobKind.PullLever, ship.NetworkObjectId, default(BlacksiteObjectivePhase), false);
                if (soldier.IsShipGuard && soldier.isOutside)
                    return (BlacksiteJobKind.Guard, 0UL, default(BlacksiteObjectivePhase), false);
                if (soldier.isOutside && _manifest.RequiresInterior(soldier))
                    return (BlacksiteJobKind.Infiltrate, 0UL, default(BlacksiteObjectivePhase), false);
                return (BlacksiteJobKind.Sweep, 0UL, default(BlacksiteObjectivePhase), false);
            }

            /// <summary>
            /// Opens a fresh attempt on the duty's budget for this kind of job, so progress is
            /// judged from now.
            /// </summary>
            private void BeginDutyAttempt(BlacksiteSoldierAI soldier, Duty duty, float now, BlacksiteJobKind kind)
            {
                duty.Budget.BeginAttempt(soldier.NetworkObjectId, now, kind);
                duty.IdleSince = now;
                duty.ObservedPosition = soldier.transform.position;
            }

            /// <summary>
            /// The world row whose movement revises the goal: the held object for objective and
            /// escort work, none otherwise.
            /// </summary>
            private ulong GoalRowOf(ulong member, BlacksiteJobKind kind, ulong source)
            {
                // Example: Objective or Escort with source 42 gives 42; Sweep, or source 0, gives
                // ulong.MaxValue, the no-row value that PlanMember skips.
                return kind is BlacksiteJobKind.Objective or BlacksiteJobKind.Escort && source != 0UL
                    ? source
                    : ulong.MaxValue;
            }

            private bool TryGetGoalRow(ulong key, out BlacksiteWorldRow row)
            {
                // row is null on every false return; the no-row key and a missing director or
                // world never reach the lookup.
                row = null;
                var world = _manifest._mission.SquadDirector?.World;
                return key != ulong.MaxValue && world != null && world.TryGet(key, out row);
            }

            /// <summary>Marks every member that follows this one, so they re-plan with it.</summary>
            private void MarkFollowersOf(ulong member)
            {
                foreach (var entry in _duties)
                {
                    // The member's own entry is skipped, and only duties whose follow is held and
                    // anchored on this member are marked.
                    if (entry.Key != member && FollowHeld(entry.Value) && entry.Value.Follow.AnchorId == member)
                        _dirty.Mark(entry.Key);
                }
            }

            internal bool TryGetAssignment(ulong member, out BlacksiteSquadAssignment assignment)
            {
                return _assignments.TryGetValue(member, out assignment) && assignment.IsValid;
            }

            internal bool TryGetOrder(BlacksiteSoldierAI soldier, out BlacksiteMemberOrder order)
            {
                order = default;
                // An order is reported only when the duty holds a valid assignment, so default is
                // never handed out as a real order.
                if (soldier == null || !_duties.TryGetValue(soldier.NetworkObjectId, out var duty)
                    || !duty.Assignment.IsValid) return false;
                order = duty.Order;
                return true;
            }

            internal void MarkDirty(ulong member) => _dirty.Mark(member);

            internal void MarkAllDirty() => _dirty.MarkAll();

            internal int CrossingCount(ulong member) => _crossings.TryGetValue(member, out int count) ? count : 0;

            /// <summary>
            /// A crossing into the other world is admitted when the member's order lies there or
            /// its side is not known, and the way out is always admitted once the squad leaves.
            /// </summary>
            internal bool AdmitsWorldCrossing(BlacksiteSoldierAI soldier, bool toOutside)
            {
                // An unknown member, or one without a valid assignment, is never blocked from
                // crossing.
                if (soldier == null || !_duties.TryGetValue(soldier.NetworkObjectId, out var duty)
                    || !duty.Assignment.IsValid) return true;
                if (toOutside && _squadLeaving) return true;
                // When the goal's side is unknown, either direction is admitted; otherwise only
                // the crossing toward the goal's side.
                bool goalOutside = GoalOutside(duty.Order, out bool known);
                return !known || goalOutside == toOutside;
            }
        }
    }
}
