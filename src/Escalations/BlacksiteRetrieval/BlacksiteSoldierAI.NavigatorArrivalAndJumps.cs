/*
 * Decides how close counts as arrived, steers the soldier's NavMeshAgent on and off the NavMesh,
 * and drives off-mesh link crossings, with read-outs of the route for diagnostics. The stopping
 * distance has one owner at a time, picked in a fixed order: ground route, then a
 * world-interaction override, then a combat profile, then an order profile, then the default.
 * Every profile change re-applies that distance through the motion helper. Arrival tests pass
 * horizontal distance, height difference and tolerance to BlacksiteArrivalPolicy, and a path that
 * stops short vetoes arrival only at the live issued goal. TickJump runs each frame: it starts a
 * crossing when the agent sits on an off-mesh link, moves the body itself, then hands position and
 * rotation back to the agent.
 */
using System;
using System.IO;
using DunGen;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    public sealed partial class BlacksiteSoldierAI : EnemyAI, IVisibleThreat, global::TelviVia.Escalations._Shared.ISwitchOperator
    {
        internal sealed partial class BlacksiteNavigator : IDisposable
        {
            #region Path diagnostics

            /// <summary>
            /// Steps the turn by this frame's Time.deltaTime; FaceCombatPointAtStep takes the step
            /// length from callers that tick on their own clock.
            /// </summary>
            internal void FaceCombatPoint(Vector3 point, float degreesPerSecond)
            {
                FaceCombatPointAtStep(point, degreesPerSecond, Time.deltaTime);
            }

            /// <summary>
            /// Turns the body about the vertical axis only, since the height difference is zeroed
            /// before building the look rotation, so the soldier never pitches towards a raised
            /// point.
            /// </summary>
            internal void FaceCombatPointAtStep(Vector3 point, float degreesPerSecond, float deltaSeconds)
            {
                Vector3 toPoint = point - _soldier.transform.position;
                toPoint.y = 0f;
                // A squared distance of 0.01 means the point is within 0.1 m horizontally, where
                // the direction is too small to aim by, so the rotation is left unchanged.
                if (toPoint.sqrMagnitude <= 0.01f)
                {
                    return;
                }

                Quaternion target = Quaternion.LookRotation(toPoint.normalized, Vector3.up);
                // The turn rate has a floor of 30 degrees per second: asking for 10 degrees per
                // second with a 0.02 s step still turns max(30, 10) * 0.02 = 0.6 degrees.
                _soldier.transform.rotation = Quaternion.RotateTowards(
                    _soldier.transform.rotation,
                    target,
                    Mathf.Max(30f, degreesPerSecond) * deltaSeconds);
            }

            /// <summary>
            /// The first matching branch wins, so a ground route hides any override or profile, and
            /// a combat profile hides an order profile. With nothing set, the default distance
            /// applies.
            /// </summary>
            internal float EffectiveStoppingDistance
            {
                get
                {
                    if (_followingGroundRoute)
                    {
                        return GroundRouteStoppingDistance;
                    }

                    if (_worldInteractionStoppingDistanceOverridden)
                    {
                        return _worldInteractionStoppingDistance;
                    }

                    return _combatApproach.HasValue ? _combatApproach.StopDistance
                        : _approach.HasValue ? _approach.StopDistance
                        : DefaultStoppingDistance;
                }
            }

            /// <summary>
            /// Mirrors the branch order of EffectiveStoppingDistance so the label always names the
            /// source of the distance in use; change both together or the diagnostics will disagree
            /// with the agent.
            /// </summary>
            internal string StoppingDistanceOwner
            {
                get
                {
                    if (_followingGroundRoute)
                    {
                        return "ground-route";
                    }

                    return _worldInteractionStoppingDistanceOverridden
                        ? "world-interaction"
                        : _combatApproach.HasValue ? "combat"
                        : _approach.HasValue ? "order"
                        : "default";
                }
            }

            /// <summary>
            /// Names whichever mechanism is moving the body, checked in priority order: a passage
            /// crossing first, then a world ladder, a jump, a committed interaction and payload
            /// coupling. Only when none of these hold does it report hold or agent.
            /// </summary>
            internal string MovementOwner
            {
                get
                {
                    if (IsCrossingShipLink)
                    {
                        return "passage";
                    }

                    if (IsWorldClimbing)
                    {
                        return "world-ladder";
                    }

                    if (IsJumping)
                    {
                        return "jump";
                    }

                    if (_interactionCoordinator?.IsCommittedTraversal == true)
                    {
                        return "interaction";
                    }

                    if (_payloadCoupled)
                    {
                        return "payload";
                    }

                    return MotionHeld ? "hold" : "agent";
                }
            }

            /// <summary>
            /// Reads -1 while no combat destination time is recorded; ReleaseCombatApproachProfile
            /// resets the timestamp to negative infinity.
            /// </summary>
            internal float CombatDestinationAge =>
                float.IsNegativeInfinity(_combatDestinationAt)
                    ? -1f
                    : Time.time - _combatDestinationAt;

            /// <summary>
            /// Judges against whichever stop distance currently owns the agent, with non-corridor
            /// order tolerance. GroundRouteArrivalContract always uses the ground-route distance
            /// and corridor tolerance, whoever owns the agent.
            /// </summary>
            internal BlacksiteArrivalContract ArrivalContract =>
                ResolveArrivalContract(
                    EffectiveStoppingDistance,
                    StoppingDistanceOwner,
                    corridor: false);

            internal BlacksiteArrivalContract GroundRouteArrivalContract =>
                ResolveArrivalContract(
                    GroundRouteStoppingDistance,
                    "ground-route",
                    corridor: true);

            /// <summary>
            /// The combat flag is set by either profile, including a plain order profile; the
            /// combat profile's values take precedence. With no profile, zeros are passed for the
            /// profile's stop distance and reach radius.
            /// </summary>
            private BlacksiteArrivalContract ResolveArrivalContract(
                float stopDistance,
                string stopOwner,
                bool corridor)
            {
                bool combat = _combatApproach.HasValue || _approach.HasValue;
                BlacksiteApproachProfile profile = _combatApproach.HasValue ? _combatApproach : _approach;
                return BlacksiteArrivalPolicy.Resolve(
                    stopDistance,
                    stopOwner,
                    combat,
                    combat ? profile.StopDistance : 0f,
                    combat ? profile.ReachRadius : 0f,
                    BlacksiteArrivalPolicy.OrderToleranceFor(
                        corridor,
                        _orderArrivalTolerance));
            }

            internal float StopDistance
            {
                get { return EffectiveStoppingDistance; }
            }

            /// <summary>
            /// ArrivalFloor and ArrivalTolerance rebuild the contract on every read, so they follow
            /// profile changes without caching.
            /// </summary>
            internal float ArrivalFloor
            {
                get { return ArrivalContract.ArrivalFloor; }
            }

            internal float ArrivalTolerance
            {
                get { return ArrivalContract.ArrivalTolerance; }
            }

            /// <summary>
            /// The single arrival test for the soldier's own body: within the
            /// arrival tolerance of the point, and, where the point is the live
            /// issued goal, not on a path that stops short of it.
            /// </summary>
            internal bool HasArrived(Vector3 point)
            {
                // Horizontal distance is measured flat; height is passed separately as body height
                // minus point height, so a body above the point gives a positive value.
                Vector3 toPoint = point - _soldier.transform.position;
                toPoint.y = 0f;
                // The second clause only applies to the live issued goal: a path that stops short
                // then blocks arrival even when the body is close. Any other point is judged on
                // distance alone.
                return BlacksiteArrivalPolicy.WithinArrival(
                           toPoint.magnitude,
                           _soldier.transform.position.y - point.y,
                           ArrivalTolerance,
                           GoalInForce(point),
                           _orderArrivalTolerance,
                           ProximitySenseRange)
                    && (!GoalInForce(point) || !PathStopsShort);
            }

            /// <summary>
            /// The arrival test generalised to any body position and tolerance,
            /// judged by the same rules as <see cref="HasArrived"/>.
            /// </summary>
            private bool ArrivedOn(
                Vector3 point,
                Vector3 body,
                float tolerance,
                bool pathStopsShort)
            {
                // Same rules as HasArrived, with the body position, tolerance and short-path flag
                // supplied by the caller, so a position other than the current one can be tested.
                Vector3 toPoint = point - body;
                toPoint.y = 0f;
                return BlacksiteArrivalPolicy.WithinArrival(
                           toPoint.magnitude,
                           body.y - point.y,
                           tolerance,
                           GoalInForce(point),
                           _orderArrivalTolerance,
                           ProximitySenseRange)
                    && (!GoalInForce(point) || !pathStopsShort);
            }

            /// <summary>
            /// Whether an arrival point is the goal the last issued destination
            /// was heading for, while a destination is issued.
            /// </summary>
            private bool GoalInForce(Vector3 point)
            {
                // A point counts as the issued goal within 1.45 m: a point 1.0 m from the goal
                // matches, one 2.0 m away does not. Without an issued destination nothing matches.
                return _hasIssuedDestination
                    && Vector3.Distance(point, _issuedGoal) <= 1.45f;
            }

            /// <summary>
            /// Records the current order's own tolerance so every arrival test
            /// judges against the issuer's; a non-positive tolerance counts as none.
            /// </summary>
            internal void RecordOrderArrivalTolerance(float tolerance)
            {
                // Stored as zero for a negative or zero value, so -1 and 0 both mean the order set
                // no tolerance of its own.
                _orderArrivalTolerance = tolerance > 0f ? tolerance : 0f;
            }

            private void ApplyNavigationSettings()
            {
                // Called after every profile or override change so the agent's stop distance
                // always matches EffectiveStoppingDistance.
                _motion.ApplyStop(EffectiveStoppingDistance);
            }

            internal void ApplyApproachProfile(BlacksiteApproachProfile profile)
            {
                // Replaces any earlier order profile; a combat profile still outranks it in the
                // stopping distance.
                _approach = profile;
                ApplyNavigationSettings();
            }

            internal void ReleaseApproachProfile()
            {
                // Nothing is held, so the stop distance is not re-applied.
                if (!_approach.HasValue)
                {
                    return;
                }

                // Resetting to the default value is how the order profile is marked absent before
                // the distance is re-applied.
                _approach = default(BlacksiteApproachProfile);
                ApplyNavigationSettings();
            }

            internal bool HasCombatApproach => _combatApproach.HasValue;

            internal void ApplyCombatApproachProfile(BlacksiteApproachProfile profile)
            {
                _combatApproach = profile;
                ApplyNavigationSettings();
            }

            internal void ReleaseCombatApproachProfile()
            {
                if (!_combatApproach.HasValue)
                {
                    return;
                }
                _combatApproach = default(BlacksiteApproachProfile);
                // Also clears the combat destination time, so CombatDestinationAge reads -1 after
                // release.
                _combatDestinationAt = float.NegativeInfinity;
                ApplyNavigationSettings();
            }

            internal void OverrideWorldInteractionStoppingDistance(float distance)
            {
                // The override is never smaller than AimPointSyncInterval, however small the
                // requested distance.
                _worldInteractionStoppingDistance = Mathf.Max(
                    AimPointSyncInterval,
                    distance);
                _worldInteractionStoppingDistanceOverridden = true;
                ApplyNavigationSettings();
            }

            internal void RestoreWorldInteractionNavigation()
            {
                // Clearing the flag hands the stop distance back to the combat profile, order
                // profile or default.
                _worldInteractionStoppingDistanceOverridden = false;
                ApplyNavigationSettings();
            }

            internal void RequestImmediateDestinationRefresh()
            {
                // Drops the remembered last destination and the motion's held request, so nothing
                // from the previous issue is left to compare the next one against.
                _hasLastDestination = false;
                _motion.ForgetHeldRequest();
                _lastDestination = Vector3.zero;
            }

            /// <summary>
            /// Succeeds only with an enabled agent on the NavMesh and a successful warp by the
            /// motion helper. An exception is logged at debug level and treated as a failure, and
            /// the body is left untouched in that case.
            /// </summary>
            internal bool TryTransferTo(Vector3 target)
            {
                try
                {
                    if (_agent == null
                        || !_agent.enabled
                        || !_agent.isOnNavMesh
                        || !_motion.WarpResetAndMove(target))
                    {
                        return false;
                    }
                }
                catch (Exception exception)
                {
                    ContractsBootstrap.Log?.LogDebug(
                        "[MoonContracts.Blacksite] Soldier transfer skipped: "
                        + exception.Message);
                    return false;
                }

                // After a successful warp the transform is set to the target too, then synced to
                // clients and reported as a teleport.
                _soldier.transform.position = target;
                _soldier.SyncPositionToClients();
                _soldier.NotifyTeleported();
                return true;
            }

            /// <summary>
            /// Returns at once without an enabled agent. Ground within 0.6 m of the origin that
            /// belongs to the ship binds the deployment agent there instead of warping.
            /// </summary>
            internal void SnapToNavMesh(Vector3 origin, float maxDistance)
            {
                if (_agent == null || !_agent.enabled)
                {
                    return;
                }

                // Without a StartOfRound instance the mask is -1, which tests every layer.
                int floorMask = StartOfRound.Instance != null
                    ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                    : -1;
                if (BlacksiteLandingGeometry.Ground(
                        origin,
                        0.6f,
                        floorMask,
                        null,
                        out RaycastHit hit)
                    && BlacksiteShipNavigation.IsShipFloor(hit.collider))
                {
                    BlacksiteShipNavigation.TryBindDeploymentAgent(_agent, origin, floorMask);
                    _hasLastDestination = false;
                    _motion.ForgetHeldRequest();
                    return;
                }

                // Off the ship, the soldier moves to the NavMesh position resolved within
                // maxDistance of the origin. Any payload cart is released before the warp.
                Vector3 target = ResolveNavMeshPosition(origin, maxDistance);
                global::TelviVia.Contracts.Payload.PayloadCartController
                    .ReleaseForWarpServer(_soldier);
                try
                {
                    _agent.Warp(target);
                }
                catch
                {
                    // If Warp throws, the transform is moved directly so the body still ends at
                    // the target.
                    _soldier.transform.position = target;
                }

                // Both branches forget the last destination, so the next issue starts from the new
                // position.
                _hasLastDestination = false;
                _motion.ForgetHeldRequest();
            }

            /// <summary>
            /// An agent already on the NavMesh clears any stranded note. A soldier on a boarded
            /// ship is left alone, and only otherwise is the agent rebound where it stands.
            /// </summary>
            internal void EnsureOnNavMesh()
            {
                if (_agent == null || !_agent.enabled)
                {
                    return;
                }
                if (_agent.isOnNavMesh)
                {
                    NoteStranded(false, "bound", _soldier.transform.position);
                    return;
                }
                if (_soldier._boardedShip)
                {
                    return;
                }

                BindInPlace("agent off navmesh");
            }

            internal void ApplyAgentMoveSpeed()
            {
                _motion.ApplySpeed();
            }

            /// <summary>
            /// True when the current goal is a point to pass through rather than stop at: a ground
            /// route must have a further waypoint, and no override or profile may be set. On the
            /// final waypoint of a ground route it is false.
            /// </summary>
            internal bool IsTransitGoal
            {
                get
                {
                    return (!_followingGroundRoute || _groundRouteHasFurtherWaypoint)
                        && !_worldInteractionStoppingDistanceOverridden
                        && !_combatApproach.HasValue
                        && !_approach.HasValue;
                }
            }

            /// <summary>
            /// Re-applies speed, acceleration and stop distance in one place after spawn; does
            /// nothing without an agent.
            /// </summary>
            internal void ApplySpawnMovement()
            {
                if (_agent == null)
                {
                    return;
                }

                ApplyAgentMoveSpeed();
                _motion.ApplyAcceleration(_soldier._movementAcceleration);
                ApplyNavigationSettings();
            }

            internal void SetAutomaticRotation(bool enabled)
            {
                if (_agent != null)
                {
                    _agent.updateRotation = enabled;
                }
            }

            internal void ClearPath()
            {
                _motion.ClearPath();
            }

            internal void SetRotation(Quaternion rotation)
            {
                _soldier.transform.rotation = rotation;
            }

            /// <summary>
            /// Fails when the body is seated, or when no NavMesh lies within radius, or when the
            /// sampled height differs by more than maxHeight. A hit 0.4 m above the body with
            /// maxHeight 0.32 fails. The agent warps to the body position itself, not to the
            /// sampled hit.
            /// </summary>
            internal bool TryRestoreAtCurrentPosition(
                float radius,
                float maxHeight,
                bool updatePosition,
                bool preservePosition)
            {
                if (_agent == null || !_agent.enabled || _bodyWriter == BlacksiteBodyWriter.Seated)
                {
                    return false;
                }

                Vector3 current = _soldier.transform.position;
                if (!NavMesh.SamplePosition(current, out NavMeshHit hit, radius, NavMesh.AllAreas)
                    || Mathf.Abs(hit.position.y - current.y) > maxHeight
                    || !_agent.Warp(current))
                {
                    return false;
                }

                if (preservePosition)
                {
                    // Writes the body position back after the warp when the caller asks to keep it
                    // exactly.
                    _soldier.transform.position = current;
                }
                // On success the agent takes the caller's position-writing choice, the crossing
                // ends at the body and clients are synced.
                _agent.updatePosition = updatePosition;
                EndCrossing(current);
                _soldier.SyncPositionToClients();
                return true;
            }

            /// <summary>
            /// Returns the agent's previous updatePosition so the caller can restore it later
            /// through ReleaseManualMovementInPlace. If the ride crossing cannot begin, nothing
            /// changes. Otherwise the ground route and path are dropped and the agent stops writing
            /// the body position.
            /// </summary>
            internal bool BeginManualMovement()
            {
                bool previousPositionWriter = _agent.updatePosition;
                if (!BeginCrossing("ride"))
                {
                    return previousPositionWriter;
                }
                UpdateGroundRoute(false, false);
                _motion.ClearPath();
                _agent.updatePosition = false;
                return previousPositionWriter;
            }

            /// <summary>
            /// Moves the body by the platform's displacement first, then lets the motion helper
            /// follow the carried body within bindRadius.
            /// </summary>
            internal void CarryWithPlatform(Vector3 delta, float bindRadius)
            {
                _soldier.transform.position += delta;
                _motion.FollowCarriedBody(bindRadius);
            }

            internal void FollowCarriedBody(float bindRadius)
            {
                _motion.FollowCarriedBody(bindRadius);
            }

            /// <summary>
            /// Tries the landing point with a tight 0.32 m search radius and height limit. On
            /// failure the previous position is put back, so a refused landing never leaves the
            /// body moved. A captured soldier always fails.
            /// </summary>
            internal bool TryRestoreOnLanding(Vector3 landing, bool updatePosition)
            {
                if (_soldier._monsterCaptured)
                {
                    return false;
                }

                Vector3 current = _soldier.transform.position;
                _soldier.transform.position = landing;
                if (TryRestoreAtCurrentPosition(0.32f, 0.32f, updatePosition, true))
                {
                    return true;
                }

                _soldier.transform.position = current;
                return false;
            }

            internal void ReleaseManualMovementInPlace(bool updatePosition)
            {
                if (_agent == null || !_agent.enabled)
                {
                    return;
                }

                Vector3 current = _soldier.transform.position;
                // Reads the body before changing the agent's writer, so the position set below is
                // the one the body had.
                _agent.updatePosition = updatePosition;

                // Releasing the agent drops its internal position to wherever
                // it last updated itself, so hand the body back explicitly.
                _soldier.transform.position = current;
                EndCrossing(current);
            }

            /// <summary>
            /// Walks at a fixed 3.6 m/s, so at 60 frames per second each step is about 0.06 m. When
            /// TryStep fails, this method writes no position and returns the step failure to the
            /// caller.
            /// </summary>
            internal bool WalkPhysicalThreshold(
                Vector3 target,
                Predicate<Collider> ignore,
                out BlacksiteStepFailure failure)
            {
                Vector3 from = _soldier.transform.position;
                float speed = 3.6f;
                if (!BlacksitePhysicalStep.TryStep(
                        _soldier.transform,
                        target,
                        speed * Time.deltaTime,
                        PhysicalMask,
                        ignore,
                        out Vector3 remaining,
                        out failure))
                {
                    return false;
                }

                // Takes the stepped position, then syncs it, because the agent is not writing the
                // body during this walk.
                _soldier.transform.position = remaining;
                _soldier.SyncPositionToClients();

                // Faces along the horizontal movement; a squared length of 0.00001 (about 3 mm) is
                // too small to aim by, so the facing stays put.
                Vector3 movement = Vector3.ProjectOnPlane(
                    remaining - from,
                    Vector3.up);
                if (movement.sqrMagnitude > 0.00001f)
                {
                    _soldier.transform.rotation = Quaternion.RotateTowards(
                        _soldier.transform.rotation,
                        Quaternion.LookRotation(movement),
                        FacingTurnDegreesPerSecond * Time.deltaTime);
                }

                return true;
            }

            /// <summary>
            /// Fixes the agent's shape, turn rate and avoidance. Off-mesh links are not
            /// auto-traversed, so TickJump handles every link. Avoidance priority is 35 plus the
            /// soldier index, clamped to 0..99: index 3 gives 38, index 70 gives 99. In Unity a
            /// lower number is the more important agent.
            /// </summary>
            internal void ConfigureAgent()
            {
                if (_agent != null)
                {
                    _agent.angularSpeed = 270f;
                    _agent.acceleration = _soldier._movementAcceleration;
                    _agent.radius = 0.45f;
                    _agent.height = 2.65f;
                    _agent.updateRotation = true;
                    ApplyAgentMoveSpeed();
                    _agent.obstacleAvoidanceType =
                        ObstacleAvoidanceType.HighQualityObstacleAvoidance;
                    _agent.autoTraverseOffMeshLink = false;
                    _agent.avoidancePriority = Mathf.Clamp(35 + _soldier._index, 0, 99);
                    ApplyNavigationSettings();
                    // Removes area 25 from the areas the agent may path over, whatever else the
                    // mask holds.
                    _agent.areaMask &= ~(1 << 25);
                    LogAgentAreaMaskOnce();
                }
            }

            /// <summary>
            /// A teleport ends every body-moving state tied to the old position: world ladder,
            /// jump, ground route, ship queue timer, direct boarding target and dwell.
            /// </summary>
            internal void NotifyTeleported()
            {
                ReleaseWorldLadder();
                ReleaseJump("teleport");
                UpdateGroundRoute(false, false);
                _shipQueueSince = 0f;
                _directBoardShip = null;
                EndDwell();
            }

            /// <summary>
            /// Discards motion goals and advances the route generation tagged "world", then forgets
            /// the issued destination, so no route planned against the old world survives.
            /// </summary>
            internal void NoteWorldChanged()
            {
                _motion.DiscardGoals();
                _motion.AdvanceRouteGeneration("world");
                ForgetIssuedDestination();
            }

            internal bool IsJumping => _jump != null;

            internal bool IsRunningJump => false;

            /// <summary>
            /// Zero when no crossing is in progress.
            /// </summary>
            internal float CrossingSeconds => _jump?.PlannedAirtime ?? 0f;

            /// <summary>
            /// Logs at most once per navigator, and only while diagnostics are enabled; the flag is
            /// set only when the line is written.
            /// </summary>
            private void LogAgentAreaMaskOnce()
            {
                if (_areaMaskLogged || _agent == null || !BlacksiteDiagnostics.Enabled)
                {
                    return;
                }

                _areaMaskLogged = true;
                BlacksiteDiagnostics.Log(
                    "Navigation",
                    $"member={_soldier.MemberIndex}, event=agentMask, areaMask=0x{_agent.areaMask:X8}"
                    + $", agentTypeID={_agent.agentTypeID}, radius={_agent.radius:0.00}, height={_agent.height:0.00}"
                    + $", autoTraverseOffMeshLink={_agent.autoTraverseOffMeshLink}.");
            }

            /// <summary>
            /// Elevator-owned links are skipped and backed away from, and ship-owned links go to
            /// the ship crossing. Any other link becomes a jump whose speed is the larger of the
            /// agent's speed and the role's move speed.
            /// </summary>
            private void BeginLinkCrossing(OffMeshLinkData link)
            {
                if (BlacksiteElevatorInteraction.OwnsOffMeshLink(link, _agent.navMeshOwner))
                {
                    SkipLink(link, "elevator");
                    return;
                }

                BlacksiteShipController ship = ShipOwningLink(link);
                if (ship != null)
                {
                    TryBeginShipCrossing(ship, link.startPos, link.endPos);
                    return;
                }

                Vector3 body = _soldier.transform.position;
                // Link ends lie on the NavMesh floor, while the transform sits baseOffset above
                // it, so both ends are lifted to body height.
                Vector3 start = link.startPos + Vector3.up * _agent.baseOffset;
                Vector3 end = link.endPos + Vector3.up * _agent.baseOffset;
                _jump = new BlacksiteLinkCrossing(
                    body,
                    start,
                    end,
                    _agent.speed,
                    Mathf.Max(_agent.speed, _soldier.GetRoleMoveSpeed()));
                BeginCrossing("jump");
                // From here the crossing moves and turns the transform; the agent writes neither
                // until the crossing lands or is released.
                _agent.updatePosition = false;
                _agent.updateRotation = false;
                if (BlacksiteDiagnostics.Enabled)
                {
                    BlacksiteDiagnostics.Log(
                        RifleJumpState,
                        $"event=begin, member={_soldier.MemberIndex}, "
                        + "start=" + BlacksiteDiagnosticFormat.V(start)
                        + ", end=" + BlacksiteDiagnosticFormat.V(end) + ", "
                        + $"distance={Vector3.ProjectOnPlane(end - start, Vector3.up).magnitude:0.00}, rise={end.y - start.y:0.00}, "
                        + $"duration={_jump.PlannedAirtime:0.00}, speed={_agent.speed:0.00}, apex={_jump.Apex:0.00}, "
                        + "animator=" + DescribeAnimatorState()
                        + ", authority=host");
                }
            }

            /// <summary>
            /// Backs the soldier off the link, then logs at most every 3 seconds for each owner and
            /// soldier pair.
            /// </summary>
            private void SkipLink(OffMeshLinkData link, string owner)
            {
                bool backedOff = BackOffLink(link);
                if (BlacksiteDiagnostics.Enabled)
                {
                    BlacksiteDiagnostics.LogRateLimited(
                        $"{owner}Link.{_soldier.NetworkObjectId}",
                        3f,
                        RifleJumpState,
                        $"event=skipped, member={_soldier.MemberIndex}, owner={owner}, "
                        + "start=" + BlacksiteDiagnosticFormat.V(link.startPos)
                        + ", end=" + BlacksiteDiagnosticFormat.V(link.endPos)
                        + ", recovery=" + (backedOff ? "backOff" : "none")
                        + ", authority=host");
                }
            }

            /// <summary>
            /// Only a bound agent can back off; otherwise the soldier stays where it is.
            /// </summary>
            private bool BackOffLink(OffMeshLinkData link)
            {
                if (_agent == null || !_agent.enabled || !_agent.isOnNavMesh)
                {
                    return false;
                }

                return TryBackOffPoint(link, _soldier.transform.position, out Vector3 nav)
                    && WarpOffLink(nav);
            }

            /// <summary>
            /// Uses the link start, or the body when the link is invalid, and falls back to that
            /// point when no nav point is found nearby. The result is accepted only within 1 m of
            /// the body: 0.8 m gives 0.64 and passes, 1.2 m gives 1.44 and fails.
            /// </summary>
            internal static bool TryBackOffPoint(OffMeshLinkData link, Vector3 body, out Vector3 nav)
            {
                Vector3 start = link.valid ? link.startPos : body;
                if (!BlacksiteLandingGeometry.TryNavPoint(start, PhysicalMask, out nav, 0.6f, 0.6f))
                {
                    nav = start;
                }

                return (nav - body).sqrMagnitude <= 1f;
            }

            private bool WarpOffLink(Vector3 nav)
            {
                bool warped = false;
                try
                {
                    if (_agent.hasPath)
                    {
                        // Any path is cleared before warping, so the agent does not resume the
                        // route that led onto the link.
                        _motion.ClearPath();
                    }
                    warped = _agent.Warp(nav);
                }
                catch (Exception exception)
                {
                    ContractsBootstrap.Log?.LogDebug(
                        "[MoonContracts.Blacksite] Jump link back-off skipped: "
                        + exception.Message);
                }

                if (!warped)
                {
                    return false;
                }

                // On success the server position is taken from the new body position, clients are
                // synced and the next destination issue is forced through.
                _soldier.serverPosition = _soldier.transform.position;
                _soldier.SyncPositionToClients();
                RequestImmediateDestinationRefresh();
                return true;
            }

            /// <summary>
            /// Returns true on every frame the crossing owns the body, including the landing frame,
            /// and false when the agent should steer normally.
            /// </summary>
            internal bool TickJump()
            {
                if (_jump == null)
                {
                    // No crossing starts while the agent is unbound, on a world ladder, on a
                    // boarded ship, captured, dead, or while another body writer is active.
                    if (!AgentBound
                        || IsWorldClimbing
                        || _soldier._boardedShip
                        || _soldier._monsterCaptured
                        || _soldier.isEnemyDead
                        || _bodyWriter != default(BlacksiteBodyWriter))
                    {
                        return false;
                    }

                    if (_agent.isOnOffMeshLink)
                    {
                        OffMeshLinkData link;
                        try
                        {
                            // Reading the link data can throw, so that case simply starts no
                            // crossing this frame.
                            link = _agent.currentOffMeshLinkData;
                        }
                        catch
                        {
                            return false;
                        }

                        if (!link.valid)
                        {
                            return false;
                        }

                        BeginLinkCrossing(link);
                    }
                    else if (WaitingToBoardDirectly)
                    {
                        TryBeginDirectBoard();
                    }
                    else
                    {
                        // The ship queue timer resets whenever the soldier is neither on a link
                        // nor waiting to board.
                        _shipQueueSince = 0f;
                        return false;
                    }

                    // Starting can still produce no crossing, for example when an elevator link is
                    // skipped, so there is nothing to tick.
                    if (_jump == null)
                    {
                        return false;
                    }
                }

                // Death, capture or a lost agent mid-crossing aborts the jump with the matching
                // reason.
                if (_soldier.isEnemyDead || _soldier._monsterCaptured || !AgentBound)
                {
                    ReleaseJump(_soldier.isEnemyDead ? "dead" : _soldier._monsterCaptured ? "captured" : "noAgent");
                    return false;
                }

                // The ladder state is read before Tick, so leaving a ship ladder on this frame can
                // be detected below.
                bool wasOnLadder = _jump.OnLadder;
                bool finished = _jump.Tick(_soldier.transform, Time.deltaTime);
                Vector3? facing = _jump.FacingHint;
                if (facing.HasValue)
                {
                    FaceCombatPoint(_soldier.transform.position + facing.Value, FacingTurnDegreesPerSecond);
                }

                bool shipLink = IsCrossingShipLink;
                // While on a ship link's ladder, the ladder request is renewed every frame with
                // the current time. The frame the crossing leaves the ladder, the ship link is let
                // go.
                if (shipLink && _jump.OnLadder)
                {
                    if (_crossingShip != null)
                    {
                        _crossingShip.Ladder.Request(_soldier.NetworkObjectId, Time.time);
                    }
                }
                else if (shipLink && wasOnLadder)
                {
                    LeaveShipLink();
                }

                _soldier.SyncPositionToClients();
                if (!finished)
                {
                    return true;
                }

                // Elapsed is read before the crossing is cleared, because the ship crossing end
                // needs it.
                float elapsed = _jump.Elapsed;
                _jump = null;
                try
                {
                    // Still on the link, the agent completes it. A ship link without a link is
                    // instead warped to the crossing's NavMesh end.
                    if (_agent.isOnOffMeshLink)
                    {
                        _agent.CompleteOffMeshLink();
                    }
                    else if (shipLink)
                    {
                        _agent.Warp(_crossingNavEnd);
                    }
                }
                catch (Exception exception)
                {
                    ContractsBootstrap.Log?.LogDebug(
                        "[MoonContracts.Blacksite] Jump link completion skipped: "
                        + exception.Message);
                }

                // Position and rotation go back to the agent, then the payload cart is released,
                // the crossing ends at the body and the landing milestone is noted.
                _agent.updatePosition = true;
                _agent.updateRotation = true;
                global::TelviVia.Contracts.Payload.PayloadCartController
                    .ReleaseForWarpServer(_soldier);
                EndCrossing(_soldier.transform.position);
                _soldier.NoteTraversalMilestone("jump:landed");
                if (shipLink)
                {
                    EndShipCrossing(elapsed, null);
                }
                else if (BlacksiteDiagnostics.Enabled)
                {
                    BlacksiteDiagnostics.Log(
                        RifleJumpState,
                        $"event=land, member={_soldier.MemberIndex}, at={BlacksiteDiagnosticFormat.V(_soldier.transform.position)}, "
                        + $"elapsed={elapsed:0.00}, authority=host");
                }

                return true;
            }

            /// <summary>
            /// Aborts a crossing from any state. A crossing not on a ladder counts as airborne, and
            /// its agent is rebound at the body's floor point, because the body may be mid-air away
            /// from the link.
            /// </summary>
            internal void ReleaseJump(string reason)
            {
                if (_jump == null)
                {
                    return;
                }

                bool shipLink = IsCrossingShipLink;
                bool airborne = !_jump.OnLadder;
                _jump = null;
                if (_agent != null && _agent.enabled)
                {
                    try
                    {
                        if (_agent.isOnNavMesh && _agent.isOnOffMeshLink)
                        {
                            _agent.CompleteOffMeshLink();
                        }
                    }
                    catch (Exception exception)
                    {
                        ContractsBootstrap.Log?.LogDebug(
                            "[MoonContracts.Blacksite] Jump link completion skipped: "
                            + exception.Message);
                    }

                    if (airborne)
                    {
                        BindDetachedAgent(BodyFloor);
                    }
                    _agent.updateRotation = true;
                    _agent.updatePosition = true;
                }

                EndCrossing(_soldier.transform.position);
                if (shipLink)
                {
                    EndShipCrossing(0f, reason);
                    return;
                }

                if (BlacksiteDiagnostics.Enabled)
                {
                    BlacksiteDiagnostics.Log(
                        RifleJumpState,
                        $"event=abort, member={_soldier.MemberIndex}, reason={reason}, authority=host");
                }
            }

            internal int DroppedIssues => _droppedIssues;

            internal void NoteRoomAdvance()
            {
                // Cleared again by RecordIssuedDestination when the next issuer is a gated one.
                _roomAdvancePending = true;
            }

            internal bool HasIssuedDestination => _hasIssuedDestination;

            internal Vector3 IssuedDestination => _issuedDestination;

            internal Vector3 IssuedGoal => _issuedGoal;

            /// <summary>
            /// A goal test centre, when one is set, replaces the issued goal as the point the
            /// soldier is committed to.
            /// </summary>
            internal Vector3 CommitmentGoal => _hasGoalTest ? _goalTestCentre : _issuedGoal;

            internal string Issuer => _issuer;

            /// <summary>
            /// Reads -1 until a destination has been issued.
            /// </summary>
            internal float IssuedAge =>
                float.IsNegativeInfinity(_issuedAt)
                    ? -1f
                    : Time.time - _issuedAt;

            /// <summary>
            /// The agent's path end while it is bound and has a path; otherwise the raw issued
            /// destination.
            /// </summary>
            internal Vector3 RouteEnd =>
                AgentBound && _agent.hasPath
                    ? _agent.pathEndPosition
                    : _issuedDestination;

            internal float LegReach => ArrivalContract.AdvanceRadius;

            private bool AgentBound =>
                _agent != null && _agent.enabled && _agent.isOnNavMesh;

            /// <summary>Pace the agent currently aims at; zero without an agent.</summary>
            internal float DesiredSpeed => _agent != null ? _agent.speed : 0f;

            /// <summary>
            /// Measured ground speed. <see cref="ApplyAgentMoveSpeed"/> sets the
            /// pace the agent accelerates towards at its finite acceleration, so this
            /// and <see cref="DesiredSpeed"/> differ whenever a route is started or
            /// turned out of step.
            /// </summary>
            internal float AgentVelocity => AgentBound ? _agent.velocity.magnitude : 0f;

            /// <summary>
            /// Distance remaining along the planned route: the agent's own
            /// <see cref="NavMeshAgent.remainingDistance"/> where it is finite,
            /// otherwise summed over the path corners.
            /// </summary>
            internal float RemainingDistance
            {
                get
                {
                    // Reads -1 without a bound agent and a path, so callers can tell an absent
                    // route from one of zero length.
                    if (!AgentBound || !_agent.hasPath)
                    {
                        return -1f;
                    }

                    // The agent's figure is used when finite; NaN or infinity falls back to the
                    // corner sum.
                    float remaining = _agent.remainingDistance;
                    return !float.IsNaN(remaining) && !float.IsInfinity(remaining)
                        ? remaining
                        : CornerRemaining();
                }
            }

            /// <summary>
            /// Copies the path's corners into the reusable buffer, growing it until
            /// the whole path fits, and stamps them with the issue and path end
            /// they belong to.
            /// </summary>
            private int ReadRouteCorners()
            {
                // GetCornersNonAlloc fills at most the buffer's length, so a full buffer may hide
                // more corners: eight corners in an eight-slot buffer grows it to sixteen and
                // reads again. The buffer must start with at least one slot for doubling to grow
                // it.
                NavMeshPath path = _agent.path;
                _routeCornerCount = path.GetCornersNonAlloc(_routeCorners);
                while (_routeCornerCount >= _routeCorners.Length)
                {
                    _routeCorners = new Vector3[_routeCorners.Length * 2];
                    _routeCornerCount = path.GetCornersNonAlloc(_routeCorners);
                }

                // The issue time and path end stamped here are what RouteCornersStale compares
                // against.
                _routeCornersIssuedAt = _issuedAt;
                _routeCornersEnd = _agent.pathEndPosition;
                return _routeCornerCount;
            }

            /// <summary>
            /// Distance remaining along the route, measured through every corner at
            /// or ahead of the one the agent is steering towards.
            /// </summary>
            private float CornerRemaining()
            {
                // While a fresh route is still pending, the cached corners belong to the old route
                // and would mislead.
                if (RouteCornersStale && _agent.pathPending)
                {
                    // No path to measure yet; the straight line is the best
                    // estimate until the agent delivers one.
                    return Vector3.Distance(BodyFloor, _agent.pathEndPosition);
                }

                // Index 0 means fewer than two corners, so the straight line to the path end is
                // used.
                int steered = SteeredCorner();
                if (steered == 0)
                {
                    return Vector3.Distance(BodyFloor, _agent.pathEndPosition);
                }

                // From the floor point to the steered corner, then through each later corner. With
                // corners A, B, C, D and steering at C (index 2), this sums dist(body, C) and
                // dist(C, D).
                float total = Vector3.Distance(BodyFloor, _routeCorners[steered]);
                for (int i = steered + 1; i < _routeCornerCount; i++)
                {
                    total += Vector3.Distance(_routeCorners[i - 1], _routeCorners[i]);
                }

                return total;
            }

            /// <summary>
            /// Whether the cached corners no longer belong to the destination the
            /// agent has been given: a fresh re-aim, or a path end that moved under them.
            /// </summary>
            private bool RouteCornersStale =>
                _routeCornersIssuedAt != _issuedAt
                    || Vector3.Distance(_agent.pathEndPosition, _routeCornersEnd) > 1.45f;

            /// <summary>
            /// The corner the agent is driving across, located by position against
            /// the copied path: <see cref="NavMeshAgent.steeringTarget"/> is always present on
            /// that path, so the nearest corner to it is the index the agent is at,
            /// however far along the path it is.
            /// </summary>
            private int SteeredCorner()
            {
                // Rereads before searching, so the index always refers to the current route.
                if (RouteCornersStale)
                {
                    ReadRouteCorners();
                }

                if (_routeCornerCount < 2)
                {
                    return 0;
                }

                Vector3 target = _agent.steeringTarget;
                // The search starts at 1, since corner 0 is where the path began and the agent
                // steers towards a later corner.
                int nearest = 1;
                for (int i = 2; i < _routeCornerCount; i++)
                {
                    if ((_routeCorners[i] - target).sqrMagnitude
                        < (_routeCorners[nearest] - target).sqrMagnitude)
                    {
                        nearest = i;
                    }
                }

                return nearest;
            }

            /// <summary>
            /// Where the body stands on its own floor, the measuring point for
            /// every distance that must agree with the NavMesh's: the agent's
            /// steering, path end and remaining distance are all measured to it,
            /// never to the torso-centre body pose.
            /// </summary>
            private Vector3 BodyFloor =>
                _soldier.transform.position
                - _soldier.transform.up * (_agent != null ? _agent.baseOffset : 0f);

            /// <summary>
            /// What the NavMesh made of the destination: Complete reaches the
            /// point, Partial stops at its end and says how far short (see
            /// <see cref="PathEndGap"/>). None and Invalid carried no path at all.
            /// </summary>
            internal BlacksitePathState PathState
            {
                get
                {
                    // Pending is checked before hasPath, so a route being computed reads Pending
                    // rather than None.
                    if (!AgentBound)
                    {
                        return BlacksitePathState.None;
                    }
                    if (_agent.pathPending)
                    {
                        return BlacksitePathState.Pending;
                    }
                    if (!_agent.hasPath)
                    {
                        return BlacksitePathState.None;
                    }

                    switch (_agent.pathStatus)
                    {
                        case NavMeshPathStatus.PathComplete:
                            return BlacksitePathState.Complete;
                        case NavMeshPathStatus.PathPartial:
                            return BlacksitePathState.Partial;
                        default:
                            return BlacksitePathState.Invalid;
                    }
                }
            }

            /// <summary>
            /// How far the route ends from the destination the soldier was asked to
            /// reach: for a Partial path from its end to the issued point, for no or
            /// an invalid path from the body to the last goal issued; otherwise -1.
            /// </summary>
            internal float PathEndGap
            {
                get
                {
                    if (!_hasIssuedDestination)
                    {
                        return -1f;
                    }

                    return PathEndGapOf(PathState);
                }
            }

            /// <summary>
            /// A Partial path measures from its end to the issued destination; no path or an
            /// invalid one measures from the floor point to the issued goal. Complete and Pending
            /// paths read -1.
            /// </summary>
            private float PathEndGapOf(BlacksitePathState path)
            {
                if (!_hasIssuedDestination)
                {
                    return -1f;
                }

                switch (path)
                {
                    case BlacksitePathState.Partial:
                        return Vector3.Distance(_agent.pathEndPosition, _issuedDestination);
                    case BlacksitePathState.None:
                    case BlacksitePathState.Invalid:
                        return Vector3.Distance(BodyFloor, _issuedGoal);
                    default:
                        return -1f;
                }
            }

            /// <summary>
            /// Whether the last issued destination is a goal the route did not meet,
            /// judged from the path state, its end gap and the arrival tolerance.
            /// </summary>
            internal bool PathStopsShort =>
                BlacksiteMotionPolicy.PathStopsShort(
                    PathState,
                    PathEndGap,
                    ArrivalTolerance);

            /// <summary>
            /// Whether the soldier stands at the end of its route, judged from the
            /// path state, its end gap, the remaining distance, the stop distance
            /// and the arrival tolerance.
            /// </summary>
            internal bool StandsAtRouteEnd =>
                BlacksiteMotionPolicy.StandsAtRouteEnd(
                    PathState,
                    PathEndGap,
                    RemainingDistance,
                    StopDistance,
                    ArrivalTolerance);

            /// <summary>
            /// Records the point a raw SetDestination call was just steered to, so
            /// the later path sample can report how far the NavMesh retargeted it.
            /// </summary>
            private void RecordIssuedDestination(Vector3 issued, string issuer)
            {
                // A blank issuer is recorded as "raw", and the issue time restamps the route
                // corners as stale.
                _issuedDestination = issued;
                _hasIssuedDestination = true;
                _issuer = string.IsNullOrWhiteSpace(issuer) ? "raw" : issuer;
                _issuedAt = Time.time;
                // A gated issuer consumes any pending room advance, so NoteRoomAdvance must come
                // before that issue to be seen by it.
                if (IsGatedIssuer(_issuer))
                {
                    _roomAdvancePending = false;
                }
                // The speed is applied again at every issue.
                ApplyAgentMoveSpeed();
            }

            /// <summary>
            /// Records what the issued point is heading for and which leg of a
            /// declared route it belongs to.
            /// </summary>
            internal void NoteIssuedGoal(Vector3 goal, string leg)
            {
                _issuedGoal = goal;
                // An empty leg is stored as null, so no leg and an empty leg read the same.
                _issuedLeg = string.IsNullOrEmpty(leg) ? null : leg;
            }
            #endregion
        }
    }
}
