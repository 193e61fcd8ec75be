/*
 * Runs the host side of a soldier's movement in three situations. The first is world ladders:
 * waiting at the foot, then climbing while a climb object writes the body instead of the
 * NavMeshAgent. The second is monster captures: the agent is switched off while the body is posed
 * from outside, then dropped back to a floor. The third is follow orders: a motion owner samples
 * an anchor soldier at an interval and derives a slot behind him along the walk between them.
 * Ladder queue and column entries are keyed by the soldier's network id and must be released
 * through ReleaseWorldLadder. A capture must open with BeginMonsterCapture and close with
 * EndMonsterCapture so the agent's saved flags are restored.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval;

public sealed partial class BlacksiteSoldierAI : EnemyAI, IVisibleThreat, ISwitchOperator
{
    /// <summary>
    /// Stage-local navigation owner. Every destination request comes from the
    /// server brain. Follow is a position held behind an anchor soldier and is
    /// advanced as the anchor moves.
    /// </summary>
    internal sealed partial class BlacksiteNavigator : IDisposable
    {
        /// <summary>A climb owns the body: while it runs, the climb writes the position, not the agent.</summary>
        internal bool TickWorldLadder()
        {
            // With no climb running, only the wait at the ladder foot is ticked, and false tells
            // the caller the agent still owns the body.
            if (_worldClimb == null)
            {
                TickWorldLadderWait();
                return false;
            }

            // The queue and the column are keyed by the member's network id.
            _worldLadder.Queue.Request(_soldier.NetworkObjectId, Time.time);
            // The current height is reported every tick so the column can judge headway and free
            // space between members on the same ladder.
            _worldLadder.Column.Report(_soldier.NetworkObjectId, _soldier.transform.position.y, Time.time);
            // Both delegates are built once per navigator with ??= and read _worldLadder when they
            // are called, so they keep working across climbs and answer true once the ladder is
            // released.
            _worldLadderCanRetreat ??= () => _worldLadder == null || _worldLadder.Column.CanRetreat(_soldier.NetworkObjectId);
            _worldLadderSpaceFree ??= (Vector3 next) => _worldLadder == null || _worldLadder.Column.SpaceFree(_soldier.NetworkObjectId, next.y);
            // Either the replicated stun flag or a running local stun timer counts as stunned for
            // the climb.
            var result = _worldClimb.Tick(_soldier.transform, Time.deltaTime, PhysicalMask,
                _soldier.ReplicatedStunned || _soldier.stunNormalizedTimer > 0f, _worldLadderSpaceFree,
                _worldLadderCanRetreat);
            FaceCombatPoint(_soldier.transform.position + _worldClimb.Facing, FacingTurnDegreesPerSecond);
            // The climb moved the transform directly on the host, so clients receive the new
            // position every tick rather than from the agent.
            _soldier.SyncPositionToClients();
            if (result == BlacksitePassageResult.Moving) return true;

            // Every value the end-of-climb log needs is copied here, because ReleaseWorldLadder
            // clears _worldClimb and _worldLadder.
            var ended = result == BlacksitePassageResult.Complete;
            var returned = _worldClimb.Returning;
            var aborted = _worldClimb.Aborted;
            var abortReason = _worldClimb.Reason;
            var paused = _worldClimb.PausedSeconds;
            var blocked = _worldClimb.BlockedSeconds;
            var endPosition = _soldier.transform.position;
            var climbSeconds = Time.time - _worldLadderClimbStartedAt;
            var endedColumn = _worldLadder;
            // Releasing first hands position and rotation back to the agent before the body is
            // bound to the navmesh.
            ReleaseWorldLadder();
            // If the exit point has no navmesh within GroundRouteStoppingDistance, the body is
            // bound where it stands instead.
            if (!TryBindAtClimbExit(endPosition)) BindInPlace("world ladder ended off the navmesh");
            RequestImmediateDestinationRefresh();
            // A climb that ended without Complete blocks another attempt for 5 seconds; only a
            // finished climb records the dismount milestone.
            if (!ended) _worldLadderRetry = Time.time + 5f; else _soldier.NoteTraversalMilestone("ladder:dismounted");
            if (BlacksiteDiagnostics.Enabled)
                BlacksiteDiagnostics.Log("WorldLadder", $"event=end, member={_soldier.MemberIndex}, " +
                    $"direction={(_worldLadderUp ? "up" : "down")}, " +
                    $"climbSeconds={climbSeconds:0.00}, position={BlacksiteDiagnosticFormat.V(endPosition)}, " +
                    $"occupants={endedColumn?.Column.Occupants ?? 0}, " +
                    $"pausedSeconds={paused:0.00}, blockedSeconds={blocked:0.00}, " +
                    $"result={(ended ? "dismounted" : aborted ? "aborted" : returned ? "retreated" : "aborted")}, reason={abortReason ?? "none"}, " +
                    $"animator={DescribeAnimatorState()}, ropeDirection={_soldier._ropeDirection.Value}, authority=host");
            // Returns true on the ending frame too, since the climb still wrote the body this
            // frame.
            return true;
        }

        /// <summary>
        /// Ticks while a ladder is reserved but no climb has started, and wakes the brain only on
        /// state changes.
        /// </summary>
        private void TickWorldLadderWait()
        {
            if (_worldLadder == null)
                return;
            // The reservation lives for at most one further brain decision; for example, asked at
            // decision 10, it survives decision 11 and is released at decision 12.
            if (_soldier.Brain.Decisions - _worldLadderAskedDecision > 1)
            {
                ReleaseWorldLadder();
                return;
            }

            // The short-circuit means the queue is only refreshed once this member has actually
            // queued.
            var queued = _worldLadderQueued && _worldLadder.Queue.Request(_soldier.NetworkObjectId, Time.time);
            var atFoot = _worldLadderFootAdmitted &&
                Vector3.Distance(_soldier.transform.position, _worldLadderFoot) <= WorldLadderMountRadius;
            var retryExpired = _worldLadderRetryHeld && Time.time >= _worldLadderRetry;
            // Each trigger is an edge: a decision is requested when queue admission or arrival at
            // the foot first becomes true, or when the retry time passes.
            if ((queued && !_worldLadderQueueAdmitted) || (atFoot && !_worldLadderAtFoot) || retryExpired)
                _soldier.RequestDecision(BlacksiteDecisionCause.Outcome);
            // The current flags are stored so next tick's comparison only fires on a change.
            _worldLadderQueueAdmitted = queued;
            _worldLadderAtFoot = atFoot;
            if (retryExpired)
                _worldLadderRetryHeld = false;
        }

        /// <summary>
        /// A running climb is left alone; only a pending wait is dropped.
        /// </summary>
        internal void ReleaseWorldLadderWait()
        {
            if (_worldClimb == null)
                ReleaseWorldLadder();
        }

        /// <summary>
        /// Needs an enabled agent and navmesh within GroundRouteStoppingDistance both across and
        /// vertically; it then warps to the body's own position, not the sampled point, and returns
        /// Warp's answer.
        /// </summary>
        private bool TryBindAtClimbExit(Vector3 current)
        {
            return _agent != null && _agent.enabled &&
                NavMesh.SamplePosition(current, out var hit, GroundRouteStoppingDistance, NavMesh.AllAreas) &&
                Mathf.Abs(hit.position.y - current.y) < GroundRouteStoppingDistance && _agent.Warp(current);
        }

        /// <summary>
        /// Frees the queue and column slots and resets all wait state; agent control and
        /// EndCrossing are handled only if a climb was actually running.
        /// </summary>
        internal void ReleaseWorldLadder()
        {
            // Captured before the fields are nulled, since it decides whether agent control must
            // be handed back.
            var wasClimbing = _worldClimb != null;
            _worldLadder?.Queue.Release(_soldier.NetworkObjectId);
            _worldLadder?.Column.Release(_soldier.NetworkObjectId);
            EndLadderQueueDwell();
            _worldLadder = null;
            _worldClimb = null;
            _worldLadderWaitSince = 0f;
            _worldLadderNextWaitLogAt = 0f;
            _worldLadderQueued = _worldLadderQueueAdmitted = _worldLadderFootAdmitted = _worldLadderAtFoot = _worldLadderRetryHeld = false;
            if (!wasClimbing)
                return;
            if (_agent != null && _agent.enabled)
            {
                // During a climb the agent neither moves nor turns the body; both updates are
                // switched back on here.
                _agent.updateRotation = true;
                _agent.updatePosition = true;
            }
            // No Warp follows: the body stays where the climb left it.
            EndCrossing(_soldier.transform.position);
        }

        /// <summary>
        /// Writes a wait line that includes the column's leader and headway.
        /// </summary>
        private void LogWorldLadderWait(BlacksiteWorldLadder ladder, Vector3[] points, bool up, bool held, string refusal)
        {
            if (!BlacksiteDiagnostics.Enabled)
                return;

            // The first wait always logs; later lines need held to be true and the one-second
            // interval to have passed.
            if (_worldLadderNextWaitLogAt > 0f && (!held || Time.time < _worldLadderNextWaitLogAt))
                return;
            // At most one wait line per second.
            _worldLadderNextWaitLogAt = Time.time + 1f;
            // Asks the column for the member leading this one in the chosen direction, measured
            // from the ladder's first point.
            var headway = ladder.Column.TryLeadAhead(_soldier.NetworkObjectId, up,
                points[0].y, out var leadToken, out var headwayToLead);
            BlacksiteDiagnostics.Log("WorldLadder",
                $"event=wait, member={_soldier.MemberIndex}, held={held}, " +
                $"ladder={BlacksiteDiagnosticFormat.V(points[0])}, occupants={ladder.Column.Occupants}, " +
                $"waiting={ladder.Queue.WaitingCount}, lead={(headway ? DescribeMemberToken(leadToken) : "none")}, " +
                $"headwayToLead={(headway ? headwayToLead.ToString("0.00") : "none")}, " +
                $"requiredHeadway={ladder.Column.RequiredHeadway:0.00}, " +
                $"waitedFor={WorldLadderWaitedFor:0.00}, refusal={refusal ?? "none"}");
        }

        /// <summary>
        /// Formats headway to the leader with two decimals, or "none" when there is no ladder or no
        /// leader.
        /// </summary>
        private string DescribeHeadwayToLead(BlacksiteWorldLadder ladder, bool up, float footY)
        {
            if (ladder == null || !ladder.Column.TryLeadAhead(_soldier.NetworkObjectId, up, footY, out var token, out var headway))
                return "none";
            return headway.ToString("0.00");
        }

        /// <summary>
        /// Token 0 means no member; a token with no live soldier is shown raw as "token:N".
        /// </summary>
        private string DescribeMemberToken(ulong token)
        {
            if (token == 0)
                return "none";
            var member = ResolveMemberToken(token);
            return member != null ? member.MemberIndex.ToString() : $"token:{token}";
        }

        /// <summary>
        /// Reused by every navigator so that resolving a token allocates no new list;
        /// ResolveMemberToken clears it on each call.
        /// </summary>
        private static readonly List<BlacksiteSoldierAI> WorldLadderScratch = new();

        /// <summary>Find the live member whose network id is the token.</summary>
        private static BlacksiteSoldierAI ResolveMemberToken(ulong token)
        {
            // Fills the list with currently active soldiers, then scans linearly for a matching
            // network id; null when none matches.
            WorldLadderScratch.Clear();
            MoonEscalationState.CollectActiveBlacksiteSoldiers(WorldLadderScratch);
            for (var i = 0; i < WorldLadderScratch.Count; i++)
                if (WorldLadderScratch[i] != null && WorldLadderScratch[i].NetworkObjectId == token)
                    return WorldLadderScratch[i];
            return null;
        }

        /// <summary>
        /// Reports the layer-0 state's short name hash as a number, or "none" when there is no
        /// animator, controller or layer.
        /// </summary>
        private string DescribeAnimatorState()
        {
            var animator = _soldier._animator;
            if (animator == null || animator.runtimeAnimatorController == null || animator.layerCount == 0)
                return "none";
            return animator.GetCurrentAnimatorStateInfo(0).shortNameHash.ToString();
        }

        /// <summary>
        /// These gates and buffers are static, so a single instance is shared by every soldier's
        /// navigator.
        /// </summary>
        private static readonly BlacksiteChangeGate MotionRequestGate = new BlacksiteChangeGate();
        private static readonly BlacksiteWindowGate MotionRequestWindow = new BlacksiteWindowGate(MotionRequestRepeatSeconds);

        private static readonly BlacksiteChangeGate FootprintGate = new BlacksiteChangeGate();

        private static readonly Vector3[] AdmitCorners = new Vector3[32];
        private static readonly BlacksiteChangeGate SubstitutionGate = new BlacksiteChangeGate();

        /// <summary>The body is a monster's for the whole capture: the agent is switched off.</summary>
        internal void BeginMonsterCapture()
        {
            // Any jump in progress is released before the monster takes the body.
            ReleaseJump("captured");
            // Kept as the fallback floor if no ground is found when the capture ends.
            _captureFloor = _soldier.transform.position;
            // The agent's enabled state and updatePosition are saved so EndMonsterCapture can put
            // them back as they were.
            _captureAgentEnabled = _agent != null && _agent.enabled;
            BeginSeat("capture");
            if (_agent == null) return;
            _captureUpdatePosition = _agent.updatePosition;
            // The path is only cleared while the agent is enabled and on the navmesh, which path
            // calls require.
            if (_agent.enabled && _agent.isOnNavMesh) _motion.ClearPath();
            _agent.updatePosition = false;
            _agent.enabled = false;
        }

        /// <summary>Set the pose from the capture plan's latest sample: rotation exact, head on the spot.</summary>
        internal void PoseMonsterCapture(Vector3 position, Quaternion rotation, bool alignHead = false)
        {
            // Rotation is set first so the head offset below is measured with the new rotation;
            // for example, a head 1.6 m above the root lowers the root by 1.6 m and puts the head
            // on the sample.
            _soldier.transform.rotation = rotation;
            if (alignHead) position -= _soldier.GetThreatLookTransform().position - _soldier.transform.position;
            _soldier.transform.position = position;
        }

        internal void EndMonsterCapture()
        {
            // Drop the body back to whatever floor is under it now, or to where the capture began.
            if (Physics.Raycast(_soldier.transform.position + Vector3.up * AimPointSyncInterval, Vector3.down, out var hit, 12f,
                    BlacksiteVanillaMonsters.WorldMask, QueryTriggerInteraction.Ignore))
                _soldier.transform.position = hit.point;
            else
                _soldier.transform.position = _captureFloor;

            if (_agent != null)
            {
                // updatePosition is restored even when the agent stays disabled.
                _agent.updatePosition = _captureUpdatePosition;
                // The agent is re-enabled only if it was enabled before the capture and the
                // soldier is still alive.
                if (_captureAgentEnabled && !_soldier.isEnemyDead)
                {
                    _agent.enabled = true;
                    // Snaps onto the navmesh only when a point is found within a vertical metre;
                    // otherwise the agent is enabled where the body lies.
                    if (NavMesh.SamplePosition(_soldier.transform.position, out var onMesh, VanillaDoorOpenSpeedMultiplier, _agent.areaMask)
                        && Mathf.Abs(onMesh.position.y - _soldier.transform.position.y) < 1f)
                        _agent.Warp(onMesh.position);
                }
            }
            // The seat ends at the final dropped position, after any navmesh snap.
            EndSeat(_soldier.transform.position);
            // Only the server pushes the new position to clients.
            if (BlacksiteSoldierAI.IsServerAuthority())
                _soldier.SyncPositionToClients();
        }

        /// <summary>
        /// An immutable destination request: position, issuer string, whether to validate the path,
        /// an optional ground-route direction, an optional follow and the goal-across flag.
        /// </summary>
        internal readonly struct BlacksiteGoal
        {
            internal readonly Vector3 Position;
            internal readonly string Issuer;
            internal readonly bool ValidatePath;
            internal readonly bool? GroundRouteOutbound;
            internal readonly BlacksiteFollow Follow;
            internal readonly bool GoalAcross;

            internal BlacksiteGoal(Vector3 position, bool validatePath, bool? groundRouteOutbound, string issuer,
                BlacksiteFollow follow = default, bool goalAcross = false)
            {
                Position = position;
                ValidatePath = validatePath;
                GroundRouteOutbound = groundRouteOutbound;
                Issuer = issuer;
                Follow = follow;
                GoalAcross = goalAcross;
            }
        }

        // --- follow ------------------------------------------------------

        /// <summary>What an order asks of its goal, described as itself rather than named after a number.</summary>
        internal readonly struct BlacksiteFollow
        {
            /// <summary>The soldier the goal sits in relation to.</summary>
            internal readonly BlacksiteSoldierAI Anchor;
            /// <summary>Rank behind <see cref="Anchor"/>: sets the trailing distance.</summary>
            internal readonly int Rank;
            /// <summary>Carried with the order; nothing in the follow reads it.</summary>
            internal readonly float Band;
            /// <summary>What wanted this, so a verdict can be traced to its duty.</summary>
            internal readonly string Source;
            /// <summary>Whether the follow holds only while the anchor carries the objective.</summary>
            internal readonly bool CarriesObjective;

            internal BlacksiteFollow(BlacksiteSoldierAI anchor, int rank, float band,
                string source, bool carriesObjective)
            {
                Anchor = anchor;
                Rank = rank;
                Band = band;
                Source = source;
                CarriesObjective = carriesObjective;
            }

            /// <summary>
            /// A default follow has no anchor, so it reads as no order.
            /// </summary>
            internal bool HasValue => Anchor != null;

            /// <summary>
            /// Band and Source are left out of the comparison, so changing only those keeps the
            /// anchor samples a follow has taken.
            /// </summary>
            internal bool SameAs(in BlacksiteFollow other) =>
                ReferenceEquals(Anchor, other.Anchor) && Rank == other.Rank
                && CarriesObjective == other.CarriesObjective;

            /// <summary>
            /// Flattens a direction onto the ground; one shorter than 0.01 horizontally falls back
            /// to world forward.
            /// </summary>
            internal static Vector3 Heading(Vector3 forward)
            {
                forward.y = 0f;
                return forward.sqrMagnitude < 1e-4f ? Vector3.forward : forward.normalized;
            }

        }

        // ----- BlacksiteMotionOwner ------------------------------------------

        internal sealed partial class BlacksiteMotionOwner
        {
            private readonly BlacksiteSoldierAI _soldier;
            private readonly BlacksiteNavigator _nav;

            /// <summary>
            /// Read through the navigator every time, so it always reflects the navigator's current
            /// agent.
            /// </summary>
            private NavMeshAgent Agent => _nav._agent;

            private long _routeGeneration;
            /// <summary>
            /// Until the agent first answers, the last verdict reads as blocked and dropped.
            /// </summary>
            private BlacksiteMotionVerdict _lastVerdict = new BlacksiteMotionVerdict(
                BlacksiteMotionOutcome.Blocked, BlacksiteMotionResult.Dropped, "none");
            private long _verdictSeq;

            /// <summary>What the agent last answered.</summary>
            internal BlacksiteMotionVerdict LastVerdict => _lastVerdict;
            internal long VerdictSeq => _verdictSeq;
            internal BlacksiteMotionOutcome LastOutcome => LastVerdict.Outcome;

            internal long RouteGeneration => _routeGeneration;
            private string _routeOwner;
            private int _dutyAttempt, _routeDutyAttempt;
            private long _heldSeq;
            /// <summary>
            /// int.MinValue marks that no value has been recorded yet.
            /// </summary>
            private int _heldFloodStep = int.MinValue;
            private BlacksiteGoal _held;
            private bool _hasHeld;
            private BlacksitePathState _routeEndAskedPath;
            private Vector3 _routeEndAskedAt, _routeEndAskedGoal;
            private int _routeEndAskedDecision = int.MinValue;

            internal BlacksiteHazardFootprint HazardBlock => _hazardBlock;
            private BlacksiteHazardFootprint _hazardBlock;

            /// <summary>The order this member is following, if any.</summary>
            private BlacksiteFollow _follow;
            private BlacksiteGoal _followRequest;
            private Vector3 _followDerivedAnchorAt;
            private Vector3 _followAnchorAt;
            private float _followSampledAt;
            private float _followAnchorSpeed;
            private bool _followAnchorWasMoving;
            private Vector3 _followHeading = Vector3.forward;
            private Vector3 _followGoal;
            private Vector3 _followLeg;
            // What the agent was actually admitted toward. Kept apart from
            // _followLeg.
            private Vector3 _followIssuedLeg;
            private bool _hasFollowLeg, _hasFollowIssuedLeg;
            private Vector3 _groundRouteLeg;

            private Vector3 _refusedGoal;
            private long _refusedVerdictSeq = -1;

            internal BlacksiteMotionOwner(BlacksiteSoldierAI soldier, BlacksiteNavigator navigator)
            {
                _soldier = soldier;
                _nav = navigator;
            }

            /// <summary>
            /// Owed payload positions are restored before the follow anchor is sampled, so a
            /// refresh issued by sampling meets an agent that is already updating the body.
            /// </summary>
            internal void Tick()
            {
                RestoreOwedCoupledPosition();
                SampleFollowAnchor();
            }

            private void RestoreOwedCoupledPosition()
            {
                // Acts only when a payload position is owed, the agent writes the body, no motion
                // is committed and no payload is coupled.
                if (!_nav.PayloadPositionOwed || _nav.BodyWriter != BlacksiteBodyWriter.Agent
                    || _nav.HasCommittedMotion || _nav.IsPayloadCoupled)
                    return;
                var agent = Agent;
                if (agent == null || !agent.enabled || !agent.isOnNavMesh) return;
                // If the agent stopped driving the body, it is warped to where the body stands
                // before taking over again, so it does not pull the body back to its old spot.
                if (!agent.updatePosition)
                {
                    agent.Warp(_soldier.transform.position);
                    agent.updatePosition = true;
                }
                _nav.NotePayloadPositionRestored();
            }

            /// <summary>
            /// Does nothing when the agent is off the navmesh; isStopped is only written when it
            /// changes.
            /// </summary>
            internal void StopAgent()
            {
                var agent = Agent;
                if (agent == null || !agent.enabled || !agent.isOnNavMesh) return;
                if (!agent.isStopped) agent.isStopped = true;
            }

            internal const string InteractionLeg = "interaction";
            internal const string DetourLeg = "detour";
            internal const string HazardEscapeIssuer = "order:HazardEscape";

            internal bool HoldsExactReach => _nav._approach.HasValue || _nav._combatApproach.HasValue;
            internal bool HoldsObjectiveReach => _nav._approach.HasValue;

            /// <summary>The corner before the end of the agent's path, or the body's position when there is none.</summary>
            internal Vector3 LastRouteCorner()
            {
                var position = _soldier.transform.position;
                var agent = Agent;
                if (agent == null || !agent.enabled || !agent.isOnNavMesh || !agent.hasPath || agent.pathPending)
                    return position;
                var count = agent.path.GetCornersNonAlloc(RouteCorners);
                return count >= 2 && count < RouteCorners.Length ? RouteCorners[count - 2] : position;
            }

            private const float FollowWarpSpeed = 20f;

            // ----- admission ---------------------------------------

            /// <summary>Starts a new duty attempt; the next goal re-admits its route owner.</summary>
            internal void NoteDutyAttempt()
            {
                // NoteRouteOwner compares this counter with the attempt the route was admitted
                // under.
                _dutyAttempt++;
            }

            /// <summary>Whether an issuer claims the route as its own: raw and interaction legs do not.</summary>
            private static bool OwnsRoute(string issuer)
            {
                // Null or empty issuers, "interaction" and "raw" never own a route.
                return !string.IsNullOrEmpty(issuer)
                    && issuer != InteractionLeg
                    && issuer != "raw";
            }

            /// <summary>
            /// A route changes hands when the duty attempt has moved on, or when a
            /// different owning issuer asks.
            /// </summary>
            private bool IsNewRouteOwner(string issuer)
                => _dutyAttempt != _routeDutyAttempt
                    || (OwnsRoute(issuer) && !string.Equals(issuer, _routeOwner, System.StringComparison.Ordinal));

            /// <summary>Record a new route owner and advance the route generation.</summary>
            private void NoteRouteOwner(in BlacksiteGoal goal)
            {
                // A non-owning issuer can still advance the generation when the attempt moved on;
                // for example, attempt 3 against route attempt 2 with issuer "raw" bumps the
                // generation but keeps the previous owner.
                if (!IsNewRouteOwner(goal.Issuer)) return;
                if (OwnsRoute(goal.Issuer)) _routeOwner = goal.Issuer;
                _routeDutyAttempt = _dutyAttempt;
                _routeGeneration++;
            }

            /// <summary>Advance the route generation for a new expectation.</summary>
            internal void AdvanceRouteGeneration(string evt)
            {
                // The generation is advanced whatever event is passed.
                _routeGeneration++;
            }

            internal bool IsFollowing => _follow.HasValue;
            internal BlacksiteFollow ActiveFollow => _follow;
            /// <summary>
            /// Reads the smoothed anchor speed, so a single fast sample does not make the anchor
            /// count as moving.
            /// </summary>
            internal bool FollowAnchorMoving => _follow.HasValue && BlacksiteMotionPolicy.AnchorMoving(_followAnchorSpeed);
            /// <summary>Where the held position is now, without disturbing it.</summary>
            internal bool TryGetFollowGoal(out Vector3 goal)
            {
                // Returns the cached slot without re-deriving it; the goal is false once the
                // anchor is gone, dead or on the other side of outside/inside, though the out
                // value is still written.
                goal = _followGoal;
                var anchor = _follow.Anchor;
                return anchor != null && !anchor.isEnemyDead && anchor.isOutside == _soldier.isOutside;
            }

            /// <summary>How far off the held position this member stands (the gate reads it).</summary>
            internal float FollowGap
            {
                get
                {
                    // -1 marks that no valid follow goal exists.
                    if (!TryGetFollowGoal(out var goal)) return -1f;
                    var position = _soldier.transform.position;
                    var gap = Horizontal(goal - position);
                    // Standing at the leg point counts as standing at the goal.
                    if (_hasFollowLeg) gap = Mathf.Min(gap, Horizontal(_followLeg - position));
                    // Measured on the ground plane only; for example, 2 m from the goal but 0.5 m
                    // from the leg gives 0.5.
                    return gap;
                }
            }

            /// <summary>Whether the member stands off the anchor's walk ahead.</summary>
            internal bool FollowOffPath
            {
                get
                {
                    var anchor = _follow.Anchor;
                    return anchor != null && BlacksiteMotionPolicy.OffAnchorPath(
                        AnchorPathClearance(anchor, _soldier.transform.position));
                }
            }

            private static float Horizontal(Vector3 offset)
            {
                offset.y = 0f;
                return offset.magnitude;
            }

            /// <summary>
            /// Horizontal distance from the point to the anchor's next 3 m of walking. With the
            /// steering target 5 m away, the segment is cut to 3 m toward it; with it 1 m away, the
            /// first leg runs to it and up to 2 m more runs straight toward the destination.
            /// </summary>
            private static float AnchorPathClearance(BlacksiteSoldierAI anchor, Vector3 point)
            {
                var span = 3.0f;
                var position = anchor.transform.position;
                var agent = anchor.Navigator != null ? anchor.Navigator._agent : null;
                // With no settled path, or 0.45 m or less remaining, the anchor's flattened facing
                // stands in for his route.
                if (agent != null && agent.enabled && agent.isOnNavMesh && agent.hasPath && !agent.pathPending &&
                    anchor.Navigator.RemainingDistance > 0.45f)
                {
                    var steering = agent.steeringTarget;
                    var step = steering - position;
                    step.y = 0f;
                    var stepLength = step.magnitude;
                    if (stepLength >= span)
                        return Clearance(position, position + step / stepLength * span, point);
                    var firstLeg = Clearance(position, steering, point);
                    var toward = agent.destination - steering;
                    toward.y = 0f;
                    var towardLength = toward.magnitude;
                    // A destination sitting on the steering target leaves only the first leg.
                    if (towardLength < 0.01f) return firstLeg;
                    var secondEnd = steering + toward / towardLength *
                        Mathf.Min(span - stepLength, towardLength);
                    return Mathf.Min(firstLeg, Clearance(steering, secondEnd, point));
                }
                return Clearance(position, position + BlacksiteFollow.Heading(anchor.transform.forward) * span, point);
            }

            /// <summary>
            /// Height is ignored: both segment and point are compared in X and Z.
            /// </summary>
            private static float Clearance(Vector3 a, Vector3 b, Vector3 point) =>
                BlacksiteMotionPolicy.SegmentDistance(a.x, a.z, b.x, b.z, point.x, point.z);

            /// <summary>
            /// The request is always stored for later refreshes; only a different anchor, rank or
            /// objective condition reseeds the samples and slot. A new follow must carry an anchor,
            /// since its transform is read at once.
            /// </summary>
            private void BeginFollow(in BlacksiteGoal request)
            {
                var split = request.Follow;
                _followRequest = request;
                if (_follow.SameAs(in split))
                    // The goal changed, not the object of the order: keep the
                    // anchor samples already taken.
                {
                    _follow = split;
                    return;
                }
                _follow = split;
                var anchor = split.Anchor;
                _followAnchorAt = _followDerivedAnchorAt = anchor.transform.position;
                _followSampledAt = Time.time;
                _followHeading = BlacksiteFollow.Heading(anchor.transform.forward);
                // Seeding speed from the anchor's agent lets the moving state be right before the
                // first interval sample.
                _followAnchorSpeed = anchor.Navigator != null ? anchor.Navigator.AgentVelocity : 0f;
                _followAnchorWasMoving = BlacksiteMotionPolicy.AnchorMoving(_followAnchorSpeed);
                // Legs from a previous follow are dropped so FollowGap cannot use them.
                _hasFollowLeg = _hasFollowIssuedLeg = false;
                _followGoal = FollowSlot(anchor, _soldier, split.Rank, out _);
            }

            private void EndFollow()
            {
                // Resets speed and legs; the last _followGoal value is left in place.
                if (!_follow.HasValue) return;
                _follow = default;
                _followAnchorSpeed = 0;
                _followAnchorWasMoving = false;
                _hasFollowLeg = _hasFollowIssuedLeg = false;
            }

            /// <summary>Why a follow cannot continue, or null while it can: the anchor is
            /// gone, dead, on another floor, boarding, or no longer carrying the objective.</summary>
            private string FollowEnd(in BlacksiteFollow follow)
            {
                // A missing anchor is passed to the policy with every condition false.
                var anchor = follow.Anchor;
                if (anchor == null) return BlacksiteMotionPolicy.FollowEndReason(false, false, false, false, false, false, false);
                return BlacksiteMotionPolicy.FollowEndReason(
                    true, anchor.isEnemyDead, anchor.isOutside == _soldier.isOutside,
                    AnchorBoarding(anchor), anchor.HasBoardedShip, follow.CarriesObjective,
                    !follow.CarriesObjective || anchor.IsObjectiveCarrier);
            }

            /// <summary>Whether the anchor is crossing onto the ship.</summary>
            internal static bool AnchorBoarding(BlacksiteSoldierAI anchor)
                => anchor != null && anchor.Navigator != null && anchor.Navigator.IsCrossingShipLink;

            /// <summary>
            /// The held position rides on whatever the anchor is doing now,
            /// sampled at a fixed interval rather than every frame.
            /// </summary>
            private void SampleFollowAnchor()
            {
                if (!_follow.HasValue) return;
                var anchor = _follow.Anchor;
                var now = Time.time;
                var elapsed = now - _followSampledAt;
                if (anchor != null && elapsed < AimPointSyncInterval) return;
                var ended = FollowEnd(in _follow);
                if (ended != null)
                {
                    // Reported before EndFollow so the log can still name the anchor and source.
                    ReportFollowEnded(ended);
                    EndFollow();
                    return;
                }
                var computed = anchor.transform.position;
                var drift = computed - _followAnchorAt;
                drift.y = 0f;
                _followAnchorAt = computed;
                _followSampledAt = now;
                // Horizontal speed over the interval; for example, 0.9 m in 0.3 s is 3 m/s, while
                // 9 m in 0.3 s is 30 m/s, above FollowWarpSpeed, and counts as a warp.
                var instant = drift.magnitude / elapsed;
                // A jump is a warp: through a door between floors, by rope, or a
                // body handed across a crossing. It says nothing about walking speed.
                if (instant > FollowWarpSpeed)
                {
                    _followAnchorSpeed = 0f;
                }
                else
                {
                    _followAnchorSpeed = BlacksiteMotionPolicy.SmoothAnchorSpeed(_followAnchorSpeed, instant, elapsed);
                    // Only while actually moving does the heading turn.
                    if (BlacksiteMotionPolicy.AnchorMoving(instant))
                        _followHeading = BlacksiteFollow.Heading(Vector3.Lerp(_followHeading, drift / (instant * elapsed),
                            elapsed / (elapsed + 0.5f)));
                }
                var moving = BlacksiteMotionPolicy.AnchorMoving(_followAnchorSpeed);
                var startedOrStopped = moving != _followAnchorWasMoving;
                // Only a change between moving and still re-applies the agent speed.
                if (startedOrStopped)
                {
                    _followAnchorWasMoving = moving;
                    ApplySpeed();
                }
                // The slot is re-derived once the anchor has moved 0.45 m horizontally since the
                // last derivation, or when it starts or stops.
                if (startedOrStopped || Horizontal(computed - _followDerivedAnchorAt) >= 0.45f)
                    RefreshFollow(computed);
            }

            /// <summary>Issue the leg toward a slot re-derived at the anchor's current position,
            /// while the motion owner writes the body.</summary>
            private void RefreshFollow(Vector3 anchorAt)
            {
                // The anchor position is recorded even when nothing is issued, so the next refresh
                // waits for another 0.45 m of movement.
                _followDerivedAnchorAt = anchorAt;
                if (_nav.BodyWriter != BlacksiteBodyWriter.Agent) return;
                // Re-issues the stored follow request through Hold only while the agent writes the
                // body.
                Hold(in _followRequest, Ladder(in _followRequest));
            }

            /// <summary>
            /// The formation's position for one member, found along the walk from
            /// the anchor back to him at the distance his rank trails.
            /// </summary>
            private static Vector3 FollowSlot(BlacksiteSoldierAI anchor, BlacksiteSoldierAI member, int rank, out float trailed)
            {
                // The path is planned from the anchor to the member, so the trail point lies back
                // along the route toward the member; a failed plan holds on the anchor.
                var anchorPosition = anchor.transform.position;
                trailed = 0f;
                // Indoors, a member following an anchor across an elevator waits at the landing.
                if (!member.isOutside
                    && BlacksiteElevatorInteraction.TryGetCrossingLanding(anchor, member.transform.position, out var landing))
                    return landing;
                var traveller = BlacksiteTraveller.Soldier(member);
                if (!BlacksiteReachability.Walk(in traveller, anchorPosition, member.transform.position, FollowPath).Planned)
                    return anchorPosition;
                var corners = FollowPath.GetCornersNonAlloc(RouteCorners);
                // Reinterprets the shared corner buffer as packed x, y, z floats for the policy,
                // since Vector3 is three consecutive floats.
                var anchored = BlacksiteMotionPolicy.TrailPoint(
                    MemoryMarshal.Cast<Vector3, float>(RouteCorners.AsSpan(0, corners)),
                    BlacksiteMotionPolicy.FollowTrailMetres(rank),
                    out var x, out var y, out var z);
                trailed = anchored;
                if (anchored < 0f)
                {
                    // A path with no usable span has no trail to follow, so hold on him.
                    trailed = 0f;
                    return anchorPosition;
                }
                var slot = new Vector3(x, y, z);
                // Snaps to the navmesh within 0.45 m; otherwise the raw trail point is used.
                return NavMesh.SamplePosition(slot, out var onMesh, 0.45f, NavMesh.AllAreas)
                    ? onMesh.position : slot;
            }

            /// <summary>Where this man should be standing for the given anchor.</summary>
            internal Vector3 FollowGoalFor(BlacksiteSoldierAI anchor, int rank)
                => _follow.Anchor == anchor && _follow.Rank == rank && TryGetFollowGoal(out var goal)
                    ? goal : FollowSlot(anchor, _soldier, rank, out _);

            private void ReportFollowEnded(string reason)
            {
                if (BlacksiteDiagnostics.Enabled)
                    BlacksiteDiagnostics.Log("Motion", $"followEnded member={_soldier.MemberIndex}, " +
                        $"anchor={(_follow.Anchor != null ? _follow.Anchor.MemberIndex.ToString() : "none")}, " +
                        $"source={_follow.Source ?? "none"}, reason={reason}");
            }

            /// <summary>The slot re-derived at this frame, and the leg it is best walked as.</summary>
            private bool TryDeriveFollow(out Vector3 goal, out Vector3 leg)
            {
                // On failure the leg stays default and the goal keeps the cached slot.
                leg = default;
                if (!TryGetFollowGoal(out goal)) return false;
                goal = _followGoal = FollowSlot(_follow.Anchor, _soldier, _follow.Rank, out var trailed);
                _followDerivedAnchorAt = _follow.Anchor.transform.position;
                // The leg is pushed ahead along the smoothed heading by a lead that depends on
                // anchor motion, stop distance and how far the slot trailed; for example, a lead
                // of 1.2 with heading (0,0,1) turns goal (4,0,2) into leg (4,0,3.2).
                var lead = BlacksiteMotionPolicy.FollowLead(
                    FollowAnchorMoving, _followAnchorSpeed, _nav.ArrivalContract.StopDistance, trailed);
                leg = goal + _followHeading * lead;
                _followLeg = leg;
                _hasFollowLeg = true;
                return true;
            }
        }
    }
}
