/*
 * Drives one soldier's nav agent on the host: follow requests and the stored goal-reaching test,
 * bookkeeping for the issued destination, motion snapshots and diagnostic text, putting a stranded
 * agent back on the nav mesh, and the start and end of ship-link and world-ladder crossings. Ship
 * crossings and world ladders both go through resource-broker queues. An admitted soldier gets a
 * crossing or climb motor, and the agent stops writing the transform. A refused soldier waits in a
 * named dwell. A goal test stored by NoteGoalTest lasts until ForgetIssuedDestination clears it,
 * and ClaimAllowance, PassesGoalTest and ReportSubstitutionRefused all read it.
 */
using System;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    public sealed partial class BlacksiteSoldierAI
    {
        internal sealed partial class BlacksiteNavigator : IDisposable
        {
            /// <summary>
            /// Reads the anchor's position once, at request time, to build the goal, then passes it
            /// to the motion controller, whose verdict is returned as is.
            /// </summary>
            internal BlacksiteMotionVerdict RequestFollow(
                in BlacksiteFollow follow, string issuer)
            {
                BlacksiteGoal goal = new BlacksiteGoal(
                    follow.Anchor.transform.position, true, null, issuer, follow, false);
                return _motion.Request(in goal);
            }

            /// <summary>The goal-reaching test in force, stashed at command time.
            /// <see cref="ForgetIssuedDestination"/> clears it.</summary>
            internal void NoteGoalTest(Vector3 goal, float radius, float stopDistance)
            {
                _goalTestCentre = goal;
                _goalTestRadius = radius;
                _goalTestStop = stopDistance;
                // The flag tells readers whether the three stored values are current; until it is
                // set they fall back to fixed or caller-supplied figures.
                _hasGoalTest = true;
            }

            /// <summary>
            /// Horizontal distance: a is a struct copy, so giving it b's height changes only the
            /// local copy. For example, (0,5,0) and (3,0,4) give 5.
            /// </summary>
            private static float Flat(Vector3 a, Vector3 b)
            {
                a.y = b.y;
                return Vector3.Distance(a, b);
            }

            internal float ClaimAllowance(Vector3 leg)
            {
                // With no goal test stored, a fixed allowance is used instead of one derived from
                // radius and stop distance.
                if (!_hasGoalTest)
                    return 1.3499999f;
                // The policy is given the stored radius and stop distance, plus how far the leg
                // point lies from the goal centre on the horizontal plane.
                return BlacksiteArrivalPolicy.ClaimAllowance(
                    _goalTestRadius, _goalTestStop, Flat(leg, _goalTestCentre));
            }

            /// <summary>
            /// Passes only when a test is stored, the body is within the radius horizontally and
            /// the path does not stop short. For example, with radius 1.5 and the body 1.2 m away,
            /// it passes unless PathStopsShort is set.
            /// </summary>
            internal bool PassesGoalTest()
                => _hasGoalTest
                && Flat(_soldier.transform.position, _goalTestCentre) <= _goalTestRadius
                && !PathStopsShort;

            internal void ReportSubstitutionRefused(
                string kind, Vector3 requested, Vector3 substitute, float allowed)
            {
                // Nothing is built or checked unless diagnostics are on.
                if (!BlacksiteDiagnostics.Enabled)
                    return;
                // The stored goal centre is preferred, so refusals on different requested points
                // towards one goal share a report key.
                Vector3 goal = _hasGoalTest ? _goalTestCentre : requested;
                // The report key is the kind plus the goal rounded to whole units, so nearby goals
                // fall on the same key; when the gate declines, nothing is logged.
                if (!SubstitutionGate.ShouldReport(MotionRequestKey, "substitutionRefused",
                        $"{kind}|{goal.x:0}|{goal.y:0}|{goal.z:0}", out int _))
                    return;
                // Names whichever test the allowance came from: the stored goal test, or the
                // caller's allowance measured from the requested point.
                string test = _hasGoalTest
                    ? $"within {_goalTestRadius:0.00}m of goal, stop={_goalTestStop:0.00}"
                    : $"within {allowed:0.00}m of requested";
                BlacksiteDiagnostics.Log("Motion",
                    $"substitutionRefused member={_soldier.MemberIndex}, kind={kind}, goal={BlacksiteDiagnosticFormat.V(goal)}" +
                    ", requested=" + BlacksiteDiagnosticFormat.V(requested) +
                    ", substitute=" + BlacksiteDiagnosticFormat.V(substitute) +
                    $", distance={Flat(substitute, goal):0.00}, allowed={allowed:0.00}, test={test}");
            }

            /// <summary>
            /// Also drops the goal test, so ClaimAllowance goes back to its fixed allowance after
            /// this.
            /// </summary>
            private void ForgetIssuedDestination()
            {
                _hasIssuedDestination = false;
                _issuer = "none";
                _issuedAt = float.NegativeInfinity;
                _claimOffset = 0f;
                _issuedLeg = null;
                _hasGoalTest = false;
            }

            /// <summary>
            /// Gathers one frame's motion state into a sample; fields that read the agent are
            /// guarded so that a missing or unbound agent still yields a sample.
            /// </summary>
            internal BlacksiteMotionSample BuildMotionSample(float measuredSpeed)
            {
                BlacksiteArrivalContract contract = ArrivalContract;
                float remaining = RemainingDistance;
                // A leg is reported only while an issued destination exists.
                string leg = _hasIssuedDestination ? _issuedLeg : null;
                // With a known path distance and a leg in force, the straight gap from the leg end
                // to the goal is added: 4 m left on the path plus 3 m from the leg end gives 7.
                // With a negative (unknown) distance, the horizontal distance from body to goal is
                // used if a destination was issued, and otherwise the negative value is kept.
                float goalRemaining = remaining >= 0f
                    ? leg != null
                        ? remaining + Vector3.Distance(_issuedDestination, _issuedGoal)
                        : remaining
                    : _hasIssuedDestination
                        ? Flat(_soldier.transform.position, _issuedGoal)
                        : remaining;
                // When not following, the follow fields take fixed values: null source, gap -1 and
                // band 0.
                return new BlacksiteMotionSample
                {
                    ArrivalFloor = contract.ArrivalFloor,
                    ArrivalTolerance = contract.ArrivalTolerance,
                    Speed = measuredSpeed,
                    BodyWriter = _bodyWriter,
                    DwellUntil = DwellUntil,
                    Now = Time.time,
                    InCombat = _soldier.InCombat,
                    HasGoal = _hasLastDestination || _hasIssuedDestination,
                    Path = PathState,
                    Remaining = remaining,
                    Leg = leg,
                    GoalRemaining = goalRemaining,
                    PathEndGap = PathEndGap,
                    StoppingDistance = contract.StopDistance,
                    StoppingDistanceOwner = contract.StopOwner,
                    CommandedSpeed = DesiredSpeed,
                    SpeedOwner = _commandedSpeedOwner,
                    AgentVelocity = AgentVelocity,
                    Acceleration = _agent != null ? _agent.acceleration : 0f,
                    AutoBraking = _agent != null && _agent.autoBraking,
                    AgentStopped = AgentBound && _agent.isStopped,
                    AgentBound = AgentBound,
                    PathPending = !AgentBound || _agent.pathPending || !_agent.hasPath,
                    OffMeshLink = AgentBound && _agent.isOnOffMeshLink,
                    Follow = _motion.IsFollowing,
                    FollowSource = _motion.IsFollowing ? _motion.ActiveFollow.Source : null,
                    AnchorMoving = _motion.FollowAnchorMoving,
                    FollowGap = _motion.IsFollowing ? _motion.FollowGap : -1f,
                    FollowBand = _motion.IsFollowing ? _motion.ActiveFollow.Band : 0f,
                    FollowOffPath = _motion.IsFollowing && _motion.FollowOffPath
                };
            }

            /// <summary>
            /// A live follow goal takes the place of whatever goal the caller passed.
            /// </summary>
            internal string MotionDetails(BlacksiteMotionSample sample, Vector3? goal)
            {
                if (_motion.TryGetFollowGoal(out Vector3 followGoal))
                    goal = followGoal;
                // Returns one comma-separated key=value line; callers may append MotionLegDetails,
                // which starts with its own separator.
                return "movementOwner=" + MovementOwner
                    + ", issued=" + (_hasIssuedDestination ? _issuedDestination.ToString("0.00") : "none")
                    + ", issuer=" + _issuer
                    + $", issuedAge={IssuedAge:0.00}"
                    + ", goal=" + (goal.HasValue ? goal.Value.ToString("0.00") : "none")
                    + $", remaining={sample.GoalRemaining:0.00}"
                    + ", path=" + BlacksiteMotionPolicy.PathToken(sample.Path)
                    + $", stop={sample.StoppingDistance:0.00}"
                    + ", stopOwner=" + sample.StoppingDistanceOwner
                    + $", arrivalFloor={sample.ArrivalFloor:0.00}"
                    + $", tolerance={sample.ArrivalTolerance:0.00}"
                    + $", claimOffset={_claimOffset:0.00}";
            }

            /// <summary>
            /// The leg is printed only when the policy says it is in force; source and band appear
            /// only while following.
            /// </summary>
            internal static string MotionLegDetails(BlacksiteMotionSample sample)
            {
                return ", leg=" + (BlacksiteMotionPolicy.LegInForce(sample.Leg) ? sample.Leg : "none")
                    + $", legRemaining={sample.Remaining:0.00}"
                    + (sample.Follow
                        ? $", goalSource={sample.FollowSource ?? "none"}, band={sample.FollowBand:0.00}"
                        : string.Empty);
            }

            /// <summary>
            /// Returns true, and counts the drop, when a repeat issue from a gated issuer should be
            /// ignored because it matches the issue already in force.
            /// </summary>
            private bool DropIdenticalIssue(
                Vector3 goal, Vector3 resolved, string issuer, bool routeEnded)
            {
                // Issues from ungated issuers, or issues made when no destination is stored,
                // always go through.
                if (!_hasIssuedDestination || !IsGatedIssuer(issuer))
                    return false;
                // A pending approach, combat approach or room advance always lets the issue
                // through, even when it looks the same.
                if (_approach.HasValue || _combatApproach.HasValue)
                    return false;
                if (_roomAdvancePending)
                    return false;
                // The policy weighs how far the goal and the resolved point moved from the stored
                // pair, whether a leg is in force, whether the body has arrived at either point,
                // and whether the route ended.
                if (!BlacksiteMotionPolicy.IsIdenticalIssue(
                        Vector3.Distance(goal, _issuedGoal),
                        Vector3.Distance(resolved, _issuedDestination),
                        BlacksiteMotionPolicy.LegInForce(_issuedLeg),
                        HasArrived(_issuedDestination), HasArrived(goal), routeEnded))
                    return false;
                _droppedIssues++;
                return true;
            }

            /// <summary>
            /// Ordinal, case-sensitive match: "order", "interaction" and any "duty:..." name are
            /// gated, while "Order" and null are not.
            /// </summary>
            private static bool IsGatedIssuer(string issuer)
                => string.Equals(issuer, "order", StringComparison.Ordinal)
                || string.Equals(issuer, "interaction", StringComparison.Ordinal)
                || (issuer != null && issuer.StartsWith("duty:", StringComparison.Ordinal));

            /// <summary>The stock physical-cast mask; every layer before the round exists.</summary>
            internal static int PhysicalMask
                => StartOfRound.Instance != null
                    ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;

            /// <summary>Whether the agent was left unbound from the nav mesh.</summary>
            internal bool IsStranded => _stranded;

            /// <summary>Rebind the agent to the ground under the body's current position.</summary>
            internal bool BindInPlace(string reason) => BindAt(_soldier.transform.position, reason);

            /// <summary>
            /// Returns true when the agent is on the mesh at the body after this call; false leaves
            /// the body as it was.
            /// </summary>
            private bool BindAt(Vector3 body, string reason)
            {
                // A missing or disabled agent fails at once and leaves the stranded flag
                // unchanged.
                if (_agent == null || !_agent.enabled)
                    return false;
                // The agent is already on the mesh within stopping distance of the body, so only
                // the stranded flag is cleared.
                if (AgentBoundAt(body))
                {
                    NoteStranded(false, reason, body);
                    return true;
                }

                // Repair is attempted only while the agent writes the body and no committed
                // traversal is running.
                if (_bodyWriter != BlacksiteBodyWriter.Agent
                    || (_interactionCoordinator?.IsCommittedTraversal ?? false))
                    return false;
                // The search reaches radius plus stopping distance, but a hit is kept only if it
                // lies within one agent radius horizontally and less than the stopping distance
                // vertically, so the agent is not warped onto a different floor.
                float radius = _agent.radius;
                bool recovered = NavMesh.SamplePosition(
                    body, out NavMeshHit hit, radius + GroundRouteStoppingDistance,
                    RecoveryAreaMask()) && Flat(hit.position, body) <= radius
                    && Mathf.Abs(hit.position.y - body.y) < GroundRouteStoppingDistance;
                // A Warp that fails also counts as not recovered.
                recovered = recovered && _agent.Warp(hit.position);
                // Marked stranded only if recovery failed and the agent is still off the mesh.
                NoteStranded(!recovered && !_agent.isOnNavMesh, reason, body);
                if (!recovered)
                    return false;
                // After a warp the destination is refreshed; a soldier with no squad director also
                // runs an idle action tagged "recovery".
                RequestImmediateDestinationRefresh();
                if (!_soldier.TryGetSquadDirector(out _))
                    _soldier.ExecuteIdleAction(default, "recovery", out _, out _, out _, out _);
                return true;
            }

            private void NoteStranded(bool stranded, string reason, Vector3 at)
            {
                // Only changes are logged and acted on, so repeated calls with the same state do
                // not ask for a decision again.
                if (_stranded == stranded)
                    return;
                _stranded = stranded;
                BlacksiteDiagnostics.Log("Navigation",
                    $"member={_soldier.MemberIndex}, stranded={(stranded ? "true" : "false")}" +
                    ", reason=" + reason + ", at=" + BlacksiteDiagnosticFormat.V(at));
                _soldier.RequestDecision(BlacksiteDecisionCause.Outcome);
            }

            /// <summary>Only the deck structure's area while the soldier stands on a grounded
            /// ship's deck; any area everywhere else.</summary>
            private int RecoveryAreaMask()
            {
                // When the mission ship is grounded and the body is on its deck, the result is
                // area mask 8; -1 sets every bit, so all areas are searched.
                return _soldier.TryGetMission(out BlacksiteRetrievalMissionController mission)
                    && mission.Objectives.Ship != null && mission.Objectives.Ship.IsGrounded
                    && mission.Objectives.Ship.OnDeck(_soldier.transform.position)
                    ? 8 : -1;
            }

            /// <summary>
            /// On the mesh and with the agent's simulated position within stopping distance of the
            /// given point.
            /// </summary>
            private bool AgentBoundAt(Vector3 position)
                => _agent != null && _agent.enabled && _agent.isOnNavMesh
                && Vector3.Distance(_agent.nextPosition, position) <= GroundRouteStoppingDistance;

            /// <summary>Host-side: remembers where the agent last drove the body on the nav mesh.</summary>
            internal void LateTick() => LateTick(Time.deltaTime);

            /// <summary>
            /// Runs on the server only, and not for uninitialised, dead or ship-boarded soldiers.
            /// </summary>
            internal void LateTick(float deltaSeconds)
            {
                if (!IsServerAuthority() || !_soldier._initialized
                    || _soldier.isEnemyDead || _soldier._boardedShip)
                    return;
                // A position is recorded only when the agent itself places the body on the mesh,
                // never while another motor writes it or during a committed traversal.
                if (_bodyWriter == BlacksiteBodyWriter.Agent && _agent != null && _agent.enabled
                    && _agent.updatePosition && _agent.isOnNavMesh
                    && !(_interactionCoordinator?.IsCommittedTraversal ?? false))
                {
                    _lastGoodNavPosition = _soldier.transform.position;
                    _hasLastGoodNavPosition = true;
                }
            }

            /// <summary>
            /// Null when no crossing is active.
            /// </summary>
            internal System.Nullable<BlacksiteShipCrossingKind> ShipCrossingKind => _jump?.Kind;

            /// <summary>
            /// A crossing with no kind does not count as a ship-link crossing.
            /// </summary>
            internal bool IsCrossingShipLink => _jump != null && _jump.Kind != null;
            internal bool IsRappelling => ShipCrossingKind is BlacksiteShipCrossingKind.RopeDescend
                or BlacksiteShipCrossingKind.RopeAscend;
            internal bool IsAscendingRope => ShipCrossingKind == BlacksiteShipCrossingKind.RopeAscend;

            internal bool IsQueuedAtShipLink
            {
                get
                {
                    // A soldier already crossing is not queued.
                    if (_jump != null)
                        return false;
                    // A live direct boarding request counts as queued even before the agent
                    // reaches a link.
                    if (WaitingToBoardDirectly)
                        return true;
                    if (!AgentBound || !_agent.isOnOffMeshLink)
                        return false;
                    // Any exception while reading the link data or finding its ship is treated as
                    // not queued.
                    try
                    {
                        return ShipOwningLink(_agent.currentOffMeshLinkData) != null;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }

            /// <summary>Whether a link end sits on a live ship - its deck, or its
            /// passage.</summary>
            private BlacksiteShipController ShipOwningLink(OffMeshLinkData link)
            {
                // An invalid link belongs to no ship.
                if (!link.valid)
                    return null;
                // Without its own mission, the soldier falls back to the objective service's
                // active mission.
                if (!_soldier.TryGetMission(out BlacksiteRetrievalMissionController mission))
                    mission = BlacksiteHardDriveObjectiveService.ActiveMission;
                BlacksiteShipController ship = mission != null ? mission.Objectives.Ship : null;
                // The ship is returned if either link end is on its deck or in its passage.
                return ship != null && (ship.OnDeck(link.startPos) || ship.OnDeck(link.endPos)
                    || ship.WithinPassage(link.startPos) || ship.WithinPassage(link.endPos))
                    ? ship : null;
            }

            private bool TryBeginShipCrossing(
                BlacksiteShipController ship, Vector3 start, Vector3 end)
            {
                // One climber at a time on the ship ladder, the rest queued in order.
                ulong me = _soldier.NetworkObjectId;
                // The ladder is bound to this soldier's broker on each attempt before asking for a
                // verdict.
                BlacksiteResourceBroker broker = _soldier.ResourceBroker;
                ship.Ladder.Bind(broker, BlacksiteResourceKey.ShipLadder());
                BlacksiteBrokerVerdict verdict =
                    ship.Ladder.RequestVerdict(me, Time.time);
                // A link that ends higher than it starts is a boarding; anything else is an exit.
                bool boarding = end.y > start.y;
                bool hover = ship.Access.Hover;
                // Hovering ships take 1.3 s per 10 m of drop, so 20 m takes 2.6 s. Boardings of a
                // grounded ship take distance over the crouch speed threshold, and exits take a
                // flat 0.5 s.
                float duration = hover
                    ? 1.3f * ship.Access.DropHeight / 10f
                    : boarding
                        ? Vector3.Distance(start, end) / CrouchEnterSpeedThreshold
                        : 0.5f;
                // While refused, the soldier stays in the ship-queue dwell, and each call moves
                // the dwell's end time.
                if (!verdict.Admitted)
                {
                    // queue-order wait at the bay
                    if (_shipQueueSince <= 0f)
                        _shipQueueSince = Time.time;
                    // The wait lasts one crossing duration per place ahead, counted from when
                    // queueing began, with at least one duration. For example, a soldier queueing
                    // since t=10 at place 2 with 2.6 s crossings dwells until t=15.2.
                    Dwell(_shipQueueSince + Mathf.Max(1, verdict.Place) * duration
                        - Time.time, ShipQueueDwell);
                    // Rate-limited per soldier, at most once every 3 s.
                    if (BlacksiteDiagnostics.Enabled)
                        BlacksiteDiagnostics.LogRateLimited(
                            $"shipQueue.{me}", 3f, "ShipPassage",
                            $"member={_soldier.MemberIndex}, queue=waiting" +
                            $", resource={ship.Ladder.Resource.Key.Token}" +
                            $", ahead={verdict.Place}");
                    return false;
                }
                // The deck leg - the crossing's upper half.
                Vector3[] deckLeg = null;
                // A deck route is asked for only on non-hover boardings; a refusal is logged when
                // diagnostics are on.
                if (boarding && !hover
                    && !ship.TryDeckRoute(_soldier, end, out deckLeg, out string deckRefusal)
                    && BlacksiteDiagnostics.Enabled)
                    BlacksiteDiagnostics.Log("ShipPassage",
                        $"deckLeg=refused reason={deckRefusal}" +
                        $", member={_soldier.MemberIndex}");
                _jump = new BlacksiteLinkCrossing(ship.transform, ship.Access,
                    start, end, _soldier.transform.position, Vector3.up * _agent.baseOffset, duration,
                    deckLeg);
                _crossingShip = ship;
                _crossingBoards = boarding;
                // The agent later rejoins the mesh at the deck route's last point, or at the link
                // end when there is no deck route.
                _crossingNavEnd = deckLeg != null ? deckLeg[deckLeg.Length - 1] : end;
                BeginCrossing("ship");
                // Admission clears the queue timer and any direct boarding request; the dwell ends
                // only if it was the ship-queue dwell.
                _shipQueueSince = 0f;
                _directBoardShip = null;
                if (_dwellReason == ShipQueueDwell)
                    EndDwell();
                // The crossing motor moves the body from here on, so the agent stops writing
                // position and rotation.
                _agent.updatePosition = false;
                _agent.updateRotation = false;
                if (BlacksiteDiagnostics.Enabled)
                {
                    float deckMetres = 0f;
                    // Deck length runs from the link end through each deck point in turn.
                    for (int i = 0; deckLeg != null && i < deckLeg.Length; i++)
                        deckMetres += Vector3.Distance(
                            i > 0 ? deckLeg[i - 1] : end, deckLeg[i]);
                    BlacksiteDiagnostics.Log("ShipPassage",
                        $"member={_soldier.MemberIndex}, begin={(boarding ? "board" : "exit")}, " +
                        $"kind={_jump.Kind}, " +
                        $"duration={duration:0.00}, height={ship.Access.DropHeight:0.00}, " +
                        (deckLeg != null ? $"deck={deckLeg.Length}" +
                            $", deckMetres={deckMetres:0.00}, " : "") +
                        "authority=host");
                }
                return true;
            }

            /// <summary>A direct boarding request stays live until one decision after
            /// it was last asked for.</summary>
            private bool WaitingToBoardDirectly
                => _directBoardShip != null
                && _soldier.Brain.Decisions - _directBoardAskedDecision <= 1;

            /// <summary>
            /// Refused while the agent is not writing the body, a crossing is active, the agent is
            /// unbound, or it is already on a link.
            /// </summary>
            internal bool TryBoardShip(BlacksiteShipController ship)
            {
                if (ship == null || _bodyWriter != BlacksiteBodyWriter.Agent
                    || _jump != null || !AgentBound
                    || _agent.isOnOffMeshLink)
                    return false;
                // Link ends are looked up again only for a different ship or an expired request;
                // otherwise the cached ends are kept.
                if (ship != _directBoardShip || !WaitingToBoardDirectly)
                {
                    if (!ship.TryBoardingLinkEnds(out Vector3 start, out Vector3 end))
                        return false;
                    _directBoardShip = ship;
                    _directBoardStart = start;
                    _directBoardEnd = end;
                }
                // Refreshing the stamp keeps the request live: asked at decision 40, it stays live
                // through decision 41.
                _directBoardAskedDecision = _soldier.Brain.Decisions;
                return true;
            }

            /// <summary>
            /// Starts the direct boarding only when the soldier is at the foot; otherwise the
            /// request is dropped and must be asked for again.
            /// </summary>
            private bool TryBeginDirectBoard()
            {
                BlacksiteShipController ship = _directBoardShip;
                // Only once the soldier is AT the foot.
                Vector3 atFoot = _soldier.transform.position - _directBoardStart;
                // Horizontal distance to the foot is checked against the arrival tolerance and
                // height against the vertical rebound limit; a ship that is no longer grounded
                // also cancels the request.
                if (ship == null || !ship.IsGrounded
                    || new Vector2(atFoot.x, atFoot.z).magnitude > ArrivalTolerance
                    || Mathf.Abs(atFoot.y) > VerticalReboundMetres)
                {
                    _directBoardShip = null;
                    return false;
                }
                return TryBeginShipCrossing(ship, _directBoardStart, _directBoardEnd);
            }

            private void EndShipCrossing(float elapsed, string abortReason)
            {
                // The ladder is released whether the crossing finished or was aborted.
                BlacksiteShipController ship = _crossingShip;
                _crossingShip = null;
                if (ship != null)
                    ship.Ladder.Release(_soldier.NetworkObjectId);
                if (abortReason != null)
                {
                    // The boarding slot comes back whatever ended the crossing.
                    if (_crossingBoards && ship != null)
                        ship.ReleaseBoardingSlot(_soldier);
                    if (BlacksiteDiagnostics.Enabled)
                        BlacksiteDiagnostics.Log("ShipPassage",
                            $"member={_soldier.MemberIndex}, crossing=aborted" +
                            $", reason={abortReason}");
                    return;
                }
                // Only a completed crossing records a milestone, and only a completed boarding
                // calls the soldier's board completion.
                _soldier.NoteTraversalMilestone(_crossingBoards ? "passage:boarded" : "passage:exited");
                if (BlacksiteDiagnostics.Enabled)
                    BlacksiteDiagnostics.Log("ShipPassage",
                        $"member={_soldier.MemberIndex}, completed={(_crossingBoards ? "board" : "exit")}, " +
                        $"point={BlacksiteDiagnosticFormat.V(_soldier.transform.position)}, seconds={elapsed:0.00}");
                if (_crossingBoards)
                    _soldier.CompleteBoardCrossingServer();
            }

            /// <summary>Releases the ship ladder and hands the agent back to the nav mesh
            /// at the crossing's end.</summary>
            private void LeaveShipLink()
            {
                // Frees the ladder before the agent is handed back.
                if (_crossingShip != null)
                    _crossingShip.Ladder.Release(_soldier.NetworkObjectId);
                BindDetachedAgent(_crossingNavEnd);
            }

            /// <summary>Completes any current link and warps the agent to the nav point,
            /// leaving the body where it stands.</summary>
            private void BindDetachedAgent(Vector3 nav)
            {
                // The body position is saved so it can be restored after the warp.
                Vector3 body = _soldier.transform.position;
                try
                {
                    // The link is completed only while the agent is on the mesh; any exception
                    // from link completion or warp is logged at debug level and skipped.
                    if (_agent.isOnNavMesh && _agent.isOnOffMeshLink)
                        _agent.CompleteOffMeshLink();
                    _agent.Warp(nav);
                }
                catch (Exception ex)
                {
                    ContractsBootstrap.Log?.LogDebug(
                        "[MoonContracts.Blacksite] Ship link hand-off skipped: " + ex.Message);
                }
                // Restores the body, so a warp that moves the transform has no effect on it and
                // only the agent's position changes.
                _soldier.transform.position = body;
            }

            /// <summary>
            /// A returning climb runs opposite to the ladder's recorded direction.
            /// </summary>
            internal bool IsWorldClimbingUp => _worldClimb != null && (_worldClimb.Returning ? !_worldLadderUp : _worldLadderUp);
            internal bool IsWorldClimbing => _worldClimb != null;

            internal BlacksiteLadderPhase LadderPhase
            {
                get
                {
                    // The phase of a ship-link crossing comes before a world climb's phase, which
                    // is sampled at the body's position; with neither, the phase is None.
                    var links = _jump;
                    if (links == null)
                        return _worldClimb?.PhaseAt(_soldier.transform.position) ?? BlacksiteLadderPhase.None;
                    return links.LadderPhase;
                }
            }

            /// <summary>
            /// Seconds waited since queueing at the ladder foot began, or 0 when not waiting. For
            /// example, waiting since t=12 and now t=15.5 gives 3.5.
            /// </summary>
            private float WorldLadderWaitedFor => _worldLadderWaitSince > 0f ? Time.time - _worldLadderWaitSince : 0f;

            private void EndLadderQueueDwell()
            {
                // Other dwell reasons are left running.
                if (_dwellReason != LadderQueueDwell)
                    return;
                EndDwell();
                _soldier.RequestDecision(BlacksiteDecisionCause.Outcome);
            }

            /// <summary>
            /// Returns true only when a climb starts. Before that it may set destination to the
            /// ladder foot so the caller steers there, or leave the soldier dwelling in the ladder
            /// queue.
            /// </summary>
            private bool HandleWorldLadder(
                BlacksiteShipController ship, bool outbound, ref Vector3 destination)
            {
                // With no ladder ahead, any ladder held so far is released.
                if (!ship.TryUpcomingWorldLadder(
                        _soldier.transform.position, outbound, PhysicalMask, out BlacksiteWorldLadder ladder,
                        out Vector3[] points))
                {
                    ReleaseWorldLadder();
                    return false;
                }
                // Moving to a different ladder first releases the old one.
                if (!ReferenceEquals(_worldLadder, ladder))
                {
                    ReleaseWorldLadder();
                    _worldLadder = ladder;
                }
                _worldLadderAskedDecision = _soldier.Brain.Decisions;
                // Direction comes from the last point against the first.
                bool up = points[3].y > points[0].y;
                // After a failed validation, further attempts are held off until the retry time.
                if (Time.time < _worldLadderRetry)
                {
                    _worldLadderRetryHeld = true;
                    LogWorldLadderWait(
                        ladder, points, up, false,
                        $"retry held for {_worldLadderRetry - Time.time:0.00}s");
                    return false;
                }
                if (!TryAdmitToWorldLadder(ladder, points, up, out string refusal))
                {
                    _worldLadderFootAdmitted = false;
                    // Being within 3.5 m of the foot counts as waiting there; only then does the
                    // wait timer start and a 2 s queue dwell run.
                    bool atQueue = Vector3.Distance(_soldier.transform.position, points[0])
                        <= 3.5f;
                    if (atQueue && _worldLadderWaitSince <= 0f)
                        _worldLadderWaitSince = Time.time;
                    LogWorldLadderWait(ladder, points, up, atQueue, refusal);
                    if (atQueue)
                        Dwell(2f, LadderQueueDwell);
                    return false;
                }
                // Once admitted, the soldier is steered to the foot, and the climb does not start
                // until the body is inside the mount radius.
                destination = points[0];
                _worldLadderFoot = points[0];
                _worldLadderFootAdmitted = true;
                if (Vector3.Distance(_soldier.transform.position, points[0]) > WorldLadderMountRadius)
                    return false;
                // A failed validation releases the ladder and blocks retries for 5 s, dwelling for
                // that time.
                if (!ladder.Validate(PhysicalMask, out Vector3[] validated, out string invalid))
                {
                    BlacksiteDiagnostics.Log("WorldLadder", "climb refused: " + invalid);
                    ReleaseWorldLadder();
                    _worldLadderRetry = Time.time + 5f;
                    Dwell(_worldLadderRetry - Time.time, LadderQueueDwell);
                    return false;
                }
                // Descent is judged from the unvalidated points, and the validated array is
                // reversed in place to match.
                if (points[3].y < points[0].y)
                    Array.Reverse(validated);
                points = validated;
                // The validated foot may differ, so distance is checked again against it.
                if (Vector3.Distance(_soldier.transform.position, points[0]) > WorldLadderMountRadius)
                {
                    destination = points[0];
                    return false;
                }
                _worldLadderEntry = points[0];
                // The motor path starts at the body's actual position instead of the validated
                // foot, so the body is not moved at mount.
                Vector3[] local =
                {
                    _soldier.transform.position, points[1], points[2], points[3]
                };
                _worldClimb = new BlacksiteWorldLadderMotor(
                    local, ladder.RungFacing, CrouchEnterSpeedThreshold);
                EndLadderQueueDwell();
                BeginCrossing("ladder");
                _agent.updatePosition = false;
                _agent.updateRotation = false;
                // Direction is recomputed from the validated points, which now replace the
                // original ones.
                _worldLadderUp = points[3].y > points[0].y;
                _worldLadderClimbStartedAt = UnityEngine.Time.time;
                // The wait time is read before the timer is cleared on the next line; in the other
                // order it would always be 0.
                _worldLadderWaitedFor = WorldLadderWaitedFor;
                _worldLadderWaitSince = 0f;
                _worldLadderNextWaitLogAt = 0f;
                // Leaves the queue and reports the starting height, so the column can check
                // headway for climbers after this one.
                ladder.Queue.Advance(_soldier.NetworkObjectId, Time.time);
                ladder.Column.Report(_soldier.NetworkObjectId, _soldier.transform.position.y, Time.time);
                _soldier.NoteTraversalMilestone("ladder:mounted");
                if (BlacksiteDiagnostics.Enabled)
                    BlacksiteDiagnostics.Log("WorldLadder",
                        $"event=begin, member={_soldier.MemberIndex}, direction={(_worldLadderUp ? "up" : "down")}, " +
                        $"rise={Mathf.Abs(points[3].y - points[0].y):0.00}, begin={BlacksiteDiagnosticFormat.V(_worldLadderEntry)}, " +
                        $"end={BlacksiteDiagnosticFormat.V(points[3])}, occupants={ladder.Column.Occupants}, " +
                        $"waiting={ladder.Queue.WaitingCount}, headwayToLead={DescribeHeadwayToLead(ladder, _worldLadderUp, _soldier.transform.position.y)}, " +
                        $"requiredHeadway={ladder.Column.RequiredHeadway:0.00}, waitedFor={_worldLadderWaitedFor:0.00}, " +
                        $"animator={DescribeAnimatorState()}, ropeDirection={_soldier._ropeDirection.Value}, authority=host, facing={BlacksiteDiagnosticFormat.V(ladder.RungFacing)}");
                return true;
            }

            /// <summary>
            /// Three checks, in order: the ladder's occupant flag, the broker queue's order, and
            /// the column's headway for this direction and height.
            /// </summary>
            private bool TryAdmitToWorldLadder(
                BlacksiteWorldLadder ladder, Vector3[] points, bool up, out string refusal)
            {
                if (ladder.Occupied)
                {
                    refusal = "ladder reports an occupant";
                    return false;
                }
                ladder.Queue.Bind(_soldier.ResourceBroker, BlacksiteResourceKey.WorldLadder(ladder));
                BlacksiteBrokerVerdict orderVerdict =
                    ladder.Queue.RequestVerdict(_soldier.NetworkObjectId, Time.time);
                // Marked queued even when the verdict is refused; the admission result is kept on
                // its own.
                _worldLadderQueued = true;
                _worldLadderQueueAdmitted = orderVerdict.Admitted;
                if (!orderVerdict.Admitted)
                {
                    refusal = "queue admission refused";
                    return false;
                }
                // The column writes its own refusal text when headway is not met.
                return ladder.Column.TryAdmit(
                    _soldier.NetworkObjectId, up, points[0].y, Time.time, out refusal);
            }
        }
    }
}
