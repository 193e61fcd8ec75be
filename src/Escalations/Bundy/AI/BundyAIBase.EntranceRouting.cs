/*
 * Decides where the Bundy AI's NavMeshAgent goes while it pursues a player, and routes it through
 * a building entrance when an assigned Stranger target is on the other side of the facility
 * boundary. UpdateMovementDestination measures the pursuit, then chooses one of three paths: the
 * vanilla chase, a combat-maneuver point, or a destination from ResolvePursuitDestination. It
 * answers hold, pending and blocked results with searching, roaming, warping or the unrecoverable
 * handler. The entrance chain picks the best entrance, trying main entrances first, and keeps the
 * result for CrossingRouteCacheSeconds. It then walks to a NavMesh point near the door, pauses at
 * the threshold and fires the teleport. Threshold progress lives in the _pendingSmartEntrance
 * fields, and the scene's entrance objects sit in a static cache shared by every instance.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using TelviVia;
using Random = UnityEngine.Random;

namespace TelviVia.Escalations.Bundy.AI
{
    public abstract partial class BundyAIBase : EnemyAI
    {
        /// <summary>
        /// Runs one pursuit step for the given target. Early returns cover the vanilla chase, a
        /// successful warp, every hold, pending or blocked result, and arrival within StopDistance.
        /// Only a normal resolution reaches the gait and destination code at the end.
        /// </summary>
        private void UpdateMovementDestination(PlayerControllerB target)
        {
            // Runs before any query below that reads the target or the pursuit destination.
            TryRefreshStrangerLiveTargetKnowledge(target);
            Vector3 pursuitDestination = GetPursuitDestination(target);
            bool hasRawLiveTarget = CanUseLiveHuntTarget(target);
            bool pursuingAssignedStranger = IsAssignedStrangerPursuitTarget(target);
            bool usingMeasuredLiveTarget = hasRawLiveTarget;
            // The live player position is the path target when the player can be hunted directly.
            // Otherwise the path target is the computed pursuit destination.
            Vector3 pathTarget = usingMeasuredLiveTarget ? target.transform.position : pursuitDestination;
            // Straight-line default. TryGetPursuitPathDistance overwrites it through its out
            // parameter whenever that call runs.
            float pursuitDistance = Vector3.Distance(transform.position, pursuitDestination);
            bool hasPath = false;
            bool livingPlayer = IsLivingPlayer(target);
            // The && short-circuits. For a target that is not a living player, no path query runs,
            // hasPath stays false and pursuitDistance keeps the straight-line value.
            bool hasMeasuredPath = livingPlayer && TryGetPursuitPathDistance(target, pathTarget, out pursuitDistance, out hasPath);
            bool hasDirectEngagementLine = hasRawLiveTarget && HasClearLungePathTo(target.transform.position);
            // The last known position follows the live player while it can be seen, or the
            // Stranger snapshot destination. If neither applies, the previous value is kept.
            if (usingMeasuredLiveTarget)
            {
                _lastKnownPursuitPosition = target.transform.position;
                _hasLastKnownPursuitPosition = true;
            }
            else if (ShouldUseStrangerSnapshotDestination(target))
            {
                _lastKnownPursuitPosition = pursuitDestination;
                _hasLastKnownPursuitPosition = true;
            }
            bool forcingCalmWalk = ShouldForcePostBasicAttackWalk(target);
            if (forcingCalmWalk)
            {
                EnforcePostBasicAttackCalmWindow();
            }
            // ShouldUseVanillaTargetChase returns true when maneuvers are off, when the path is
            // longer than the maneuver range, or when there is no clear lunge line. A close target
            // with a clear line therefore falls through to the maneuver logic.
            if (usingMeasuredLiveTarget && hasMeasuredPath
                && ShouldUseVanillaTargetChase(target, pursuitDistance, hasDirectEngagementLine))
            {
                MoveTowardTargetPlayerViaVanillaChase(target, pursuitDistance);
                return;
            }

            Vector3 destination = pursuitDestination;
            // The range matches the one in ShouldUseVanillaTargetChase. For example, an overlay
            // distance of 6 and an attack start range of 2.5 give max(6, 4.5) = 6. A start range
            // of 5 gives 7. A measured path beyond that range never maneuvers.
            bool useCombatManeuver = UsesCombatManeuvers
                && usingMeasuredLiveTarget
                && !IsActionLocked()
                && !forcingCalmWalk
                && hasMeasuredPath
                && hasDirectEngagementLine
                && pursuitDistance <= Mathf.Max(
                    NavigationCombatOverlayMaxPathDistance,
                    GetBasicAttackStartRange(BasicAttackRange) + 2f);
            if (useCombatManeuver)
            {
                destination = ApplyCombatManeuver(target, destination);
            }
            // Passed as null when the target is not being hunted live, so the resolver gets no
            // engaged player.
            PlayerControllerB engagedLiveTarget = usingMeasuredLiveTarget ? target : null;
            // The by-value destination argument is read before the out parameter writes to the
            // same variable. The resolver may also rewrite pursuitDestination through ref, and
            // later steps use that rewritten value.
            PursuitResolutionKind kind = ResolvePursuitDestination(
                target,
                engagedLiveTarget,
                ref pursuitDestination,
                pathTarget,
                pursuingAssignedStranger,
                hasMeasuredPath,
                hasPath,
                destination,
                out destination,
                out string pathStatus,
                out string pendingReason);
            _lastPursuitResolution = kind;
            _lastPursuitResolutionAt = Time.time;
            // The smart-path hold clock is reset on any other result, so it only measures
            // consecutive HoldSmartPending results.
            if (kind != PursuitResolutionKind.HoldSmartPending)
            {
                ClearSmartPathHoldClock();
            }
            // stalledSeconds reports how long pursuit has been blocked for this target and
            // resolution kind. The later policy checks compare against it.
            bool stalled = TryGetBlockedPursuitSeconds(target, kind, out float stalledSeconds);
            // True when Bundy and the target are on the same side of the building boundary. For
            // example, Bundy outside (isOutside true) with the target not in the factory (false)
            // gives true. Bundy outside with the target inside gives false.
            bool humanLivingTarget = livingPlayer && isOutside != target.isInsideFactory;
            bool strangerSearchActive = _strangerTargetingActive
                && _strangerPerceptionState == StrangerPerceptionState.Search;
            // This is checked before the switch, so a due warp takes priority over every
            // resolution kind. After a successful warp the method calls itself to re-plan from the
            // new position, then returns.
            if (stalled
                && BundyBlockedPursuitPolicy.WarpDue(stalledSeconds, humanLivingTarget, IsPlayerShelteredInClosedShip(target))
                && TryBlockedPursuitWarp(target, pursuitDestination, stalledSeconds))
            {
                UpdateMovementDestination(target);
                return;
            }
            // Only the hold, pending and blocked kinds are handled here. Every other kind falls
            // through to normal movement below.
            switch (kind)
            {
                // The agent stops without clearing its path, and the animator shows idle.
                case PursuitResolutionKind.HoldThreshold:
                    HoldAgentWithoutReset();
                    SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
                    return;
                case PursuitResolutionKind.HoldSmartPending:
                    HoldAssignedStrangerSmartPathPending(target);
                    return;
                // Roaming starts only when the pursuit is stalled, the policy's roam window is
                // open and a search actually starts. Otherwise the agent just holds.
                case PursuitResolutionKind.HoldFallbackPending:
                    if (stalled
                        && BundyBlockedPursuitPolicy.RoamArmOpen(stalledSeconds, strangerSearchActive, humanLivingTarget)
                        && StartOrContinuePursuitSearch(target, pursuitDestination, pendingReason))
                    {
                        LogBlockedPursuitRoaming(target, stalledSeconds);
                        return;
                    }
                    HoldAgentWithoutReset();
                    return;
                case PursuitResolutionKind.Blocked:
                    // For a live target the search is tried first. Its negated result tells
                    // LiveTargetStep that the search could not open.
                    if (usingMeasuredLiveTarget)
                    {
                        bool searchOpen = StartOrContinuePursuitSearch(target, pursuitDestination, pendingReason);
                        switch (BundyBlockedPursuitPolicy.LiveTargetStep(
                            stalledSeconds,
                            strangerSearchActive,
                            humanLivingTarget,
                            IsPlayerShelteredInClosedShip(target),
                            !searchOpen))
                        {
                            case BlockedLiveTargetStep.Search:
                                return;
                            case BlockedLiveTargetStep.Roam:
                            case BlockedLiveTargetStep.Warp:
                                LogBlockedPursuitRoaming(target, stalledSeconds);
                                return;
                            // Any step other than Search, Roam or Warp ends in the unrecoverable
                            // handler with both trailing flags set.
                            default:
                                HandleUnrecoverableBlockedPursuit(
                                    target,
                                    pursuitDestination,
                                    pendingReason,
                                    stalledSeconds,
                                    humanLivingTarget,
                                    true,
                                    true);
                                return;
                        }
                    }
                    // An assigned Stranger in Track perception may search again even without a
                    // stall. Any other target needs a stall and an open roam window.
                    bool canRecoverBlockedPursuit = _strangerTargetingActive
                        && IsAssignedStrangerPursuitTarget(target)
                        && _strangerPerceptionState == StrangerPerceptionState.Track;
                    bool roamOpen = !canRecoverBlockedPursuit && stalled
                        && BundyBlockedPursuitPolicy.RoamArmOpen(stalledSeconds, strangerSearchActive, humanLivingTarget);
                    bool allowRecovery = canRecoverBlockedPursuit || roamOpen;
                    if (allowRecovery && StartOrContinuePursuitSearch(target, pursuitDestination, pendingReason))
                    {
                        // The roaming log is written only when roaming, not Stranger tracking,
                        // opened the search.
                        if (roamOpen)
                        {
                            LogBlockedPursuitRoaming(target, stalledSeconds);
                        }
                        return;
                    }
                    // This call passes allowRecovery and false as the trailing flags, where the
                    // live-target branch passes true twice.
                    HandleUnrecoverableBlockedPursuit(target, pursuitDestination, pendingReason, stalledSeconds, humanLivingTarget, allowRecovery, false);
                    return;
            }

            // Without a measured path this is the straight-line distance to pursuitDestination,
            // which may have been rewritten by ResolvePursuitDestination.
            float playerPathDistance = hasMeasuredPath ? pursuitDistance : Vector3.Distance(transform.position, pursuitDestination);
            float destinationDistance = Vector3.Distance(transform.position, destination);
            bool maneuvering = useCombatManeuver;
            // While maneuvering, or with a target that is not live, arrival is measured to the
            // destination point. During a plain live chase it is measured along the path to the
            // player. For example, with StopDistance 1.5 and a path of 1.2, Bundy stops even if
            // the destination is 3 m away.
            if ((maneuvering ? destinationDistance : (usingMeasuredLiveTarget ? playerPathDistance : destinationDistance)) <= StopDistance)
            {
                // Some maneuvers keep moving on arrival: the destination is issued again and the
                // intent is held. Any other case stops the agent and idles.
                if (maneuvering && CombatManeuverHoldsMotionOnArrival(_currentCombatBehavior))
                {
                    // Agent calls are guarded because they need an enabled agent on the NavMesh.
                    // The locomotion hold below runs even when the agent is not ready.
                    if (agent != null && agent.enabled && agent.isOnNavMesh)
                    {
                        agent.isStopped = false;
                        movingTowardsTargetPlayer = false;
                        moveTowardsDestination = true;
                        SetDestinationToPosition(destination, checkForPath: false);
                        SetLocalBehaviourState(BehaviourStateTracking);
                    }

                    HoldLocomotionIntent(CombatManeuverArrivalHoldSeconds);
                }
                else
                {
                    StopMovement();
                    SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
                }
                return;
            }

            bool shouldRun = ShouldRun(target);
            ApplyGaitSpeed(shouldRun);
            agent.angularSpeed = AgentAngularSpeedDegrees;
            // Max only ever raises the acceleration, so a higher value set elsewhere is kept.
            agent.acceleration = Mathf.Max(agent.acceleration, AgentAcceleration);
            // When manual target facing is in use, updateRotation is left as it is.
            if (!UsesManualTargetFacing)
            {
                agent.updateRotation = !ManualPursuitControlsAgentRotation;
            }
            if (agent.isOnNavMesh)
            {
                agent.isStopped = false;
            }
            // Any active search is stopped because a direct destination is now being followed.
            StopPursuitSearchIfActive();
            movingTowardsTargetPlayer = false;
            moveTowardsDestination = true;
            // The path check is skipped because the destination was already resolved above.
            SetDestinationToPosition(destination, checkForPath: false);
            HoldLocomotionIntent(0.4f);
            SetLocalBehaviourState(BehaviourStateTracking);
            SetMotionStateIfChanged(shouldRun ? BundyAnimatorParams.MotionRun : BundyAnimatorParams.MotionWalk);
            if (usingMeasuredLiveTarget)
            {
                TryPlayPursuitTurnClip(target, playerPathDistance, !UsesManualTargetFacing);
            }

            // Diagnostics are throttled to once per second through _nextCombatDebugAt. They draw a
            // cyan line to the destination and log the combat timers.
            if (DebugLogs && Time.time >= _nextCombatDebugAt)
            {
                _nextCombatDebugAt = Time.time + 1f;
                Debug.DrawLine(transform.position + Vector3.up * 0.15f, destination + Vector3.up * 0.15f, Color.cyan, 0.3f, false);
                LogDiagnostic(
                    BundyLogCategory.Movement,
                    2,
                    $"BundyCombatDest behavior={_currentCombatBehavior}, prev={_lastCombatBehavior}, " +
                    $"atkCd={Mathf.Max(0f, _nextAttackAllowedAt - Time.time):F2}s, " +
                    $"mvrWin={Mathf.Max(0f, _nextCombatBehaviorChangeAt - Time.time):F2}s, target={PlayerLabel(target)}, " +
                    $"dest={FormatVector(destination)}, nav={pathStatus}, distTarget={playerPathDistance:F2}, distDest={destinationDistance:F2}");
            }
        }

        /// <summary>
        /// While the smart path is still pending, Bundy keeps following any path the agent already
        /// has or is computing, without issuing a new destination. With no path it stops in place,
        /// faces a living target and idles.
        /// </summary>
        private void HoldAssignedStrangerSmartPathPending(PlayerControllerB target)
        {
            // The log uses the target's position, or Bundy's own position when the target is null.
            LogStrangerBoundaryRoute(
                target,
                "smart-pending",
                target != null ? target.transform.position : transform.position);
            if (!AgentReadyForMovement())
            {
                return;
            }
            if (agent.hasPath || agent.pathPending)
            {
                bool shouldRun = ShouldRun(target);
                ApplyGaitSpeed(shouldRun);
                agent.angularSpeed = AgentAngularSpeedDegrees;
                agent.acceleration = Mathf.Max(agent.acceleration, AgentAcceleration);
                if (!UsesManualTargetFacing)
                {
                    agent.updateRotation = !ManualPursuitControlsAgentRotation;
                }
                if (agent.isOnNavMesh)
                {
                    agent.isStopped = false;
                }
                movingTowardsTargetPlayer = false;
                moveTowardsDestination = true;
                // The intent hold is shorter than the 0.4 s used in normal pursuit.
                HoldLocomotionIntent(0.25f);
                SetLocalBehaviourState(BehaviourStateTracking);
                SetMotionStateIfChanged(shouldRun ? BundyAnimatorParams.MotionRun : BundyAnimatorParams.MotionWalk);
                return;
            }

            HoldAgentWithoutReset();
            if (IsLivingPlayer(target))
            {
                FaceActionPoint(target.transform.position);
            }
            SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
        }

        /// <summary>
        /// Writes at most one line per StrangerBoundaryRouteLogIntervalSeconds. Calls inside that
        /// interval are dropped.
        /// </summary>
        private void LogStrangerBoundaryRoute(PlayerControllerB target, string mode, Vector3 destination)
        {
            if (Time.time < _nextStrangerBoundaryRouteLogAt)
            {
                return;
            }
            _nextStrangerBoundaryRouteLogAt = Time.time + StrangerBoundaryRouteLogIntervalSeconds;
            LogInfo(
                $"Stranger boundary pursuit: target={PlayerLabel(target)}, bundyOutside={isOutside}, " +
                $"targetInside={target != null && target.isInsideFactory}, mode={mode}, " +
                $"destination={FormatVector(destination)}.");
        }

        /// <summary>
        /// Returns true when it has taken over movement toward an entrance. The destination is the
        /// approach point, or Bundy's current position once the teleport has fired. It returns
        /// false when there is no assigned Stranger, no route, or a threshold attempt that did not
        /// fire.
        /// </summary>
        private bool TryRouteAssignedStrangerBoundaryEntrance(PlayerControllerB target, out Vector3 destination)
        {
            destination = Vector3.zero;
            if (!IsAssignedStrangerPursuitTarget(target) || !AgentReadyForMovement())
            {
                return false;
            }

            if (!TryFindAssignedStrangerBoundaryEntrance(
                    target,
                    out EntranceTeleport entrance,
                    out Vector3 routeDestination,
                    out Vector3 exitPosition,
                    out string direction,
                    out string approachMode))
            {
                return false;
            }

            destination = routeDestination;
            Vector3 entrancePoint = GetEntrancePoint(entrance);
            float entranceDistance = PlanarDistance(transform.position, entrancePoint);
            float approachDistance = PlanarDistance(transform.position, routeDestination);
            // An approach counts as reached by planar distance or by the agent's remaining path. A
            // stall needs Bundy close to the door and no longer moving.
            bool reachedApproach = IsAssignedStrangerEntranceApproachReached(routeDestination);
            bool stalledNearEntrance = IsAssignedStrangerEntranceApproachStalled(entrancePoint, routeDestination, reachedApproach);
            // The route log is throttled to one line every 1.5 s.
            if (Time.time >= _nextAssignedStrangerEntranceLogAt)
            {
                _nextAssignedStrangerEntranceLogAt = Time.time + 1.5f;
                LogInfo(
                    $"Assigned Stranger crossing route: direction={direction}, entranceId={entrance.entranceId}, " +
                    $"entrance={FormatVector(entrancePoint)}, approach={FormatVector(routeDestination)}, " +
                    $"approachMode={approachMode}, exit={FormatVector(exitPosition)}, " +
                    $"entranceDistance={entranceDistance:F1}m, approachDistance={approachDistance:F1}m, " +
                    $"reachedApproach={reachedApproach}, stalledNearEntrance={stalledNearEntrance}, " +
                    $"resolve={(_lastCrossingRouteFromCache ? "cached" : "fresh")}, target={PlayerLabel(target)}.");
            }

            if (ShouldUseAssignedStrangerEntrance(entranceDistance, reachedApproach, stalledNearEntrance))
            {
                if (TryHandleAssignedStrangerEntranceThreshold(
                        entrance,
                        entrancePoint,
                        routeDestination,
                        entranceDistance,
                        reachedApproach,
                        stalledNearEntrance,
                        out bool fired))
                {
                    // After a teleport fires, the destination becomes the current position so no
                    // old approach point is walked toward.
                    destination = fired ? transform.position : routeDestination;
                    return true;
                }
                // Reached when the entrance is null or the teleport failed.
                return false;
            }

            // Still too far from the door: any pending threshold is dropped and Bundy walks
            // straight to the approach point.
            ClearPendingSmartEntranceThreshold();
            IssueRawAgentDestination(routeDestination);
            return true;
        }

        /// <summary>
        /// Works in three phases over repeated calls. First it closes on the door, then holds at
        /// the threshold for the pause, then fires the teleport. Reaching
        /// _pendingSmartEntranceDeadline skips the remaining phases and fires at once.
        /// </summary>
        private bool TryHandleAssignedStrangerEntranceThreshold(
            EntranceTeleport entrance,
            Vector3 entrancePoint,
            Vector3 entranceDestination,
            float initialEntranceDistance,
            bool reachedApproach,
            bool stalledNearEntrance,
            out bool fired)
        {
            fired = false;
            if (entrance == null)
            {
                return false;
            }
            // A different entrance restarts the state and the deadline. Calls for the same
            // entrance keep the timers from the first call.
            if (_pendingSmartEntrance != entrance)
            {
                _pendingSmartEntrance = entrance;
                _pendingSmartEntrancePoint = entrancePoint;
                _pendingSmartEntranceApproach = entranceDestination;
                _pendingSmartEntranceReason = "assigned stranger crossing";
                _pendingSmartEntranceStartedAt = Time.time;
                _pendingSmartEntrancePauseUntil = 0f;
                _pendingSmartEntranceDeadline = Time.time + SmartEntranceThresholdFallbackSeconds;
                _nextPendingSmartEntranceApproachAt = 0f;
                _pendingSmartEntranceHoldingAtThreshold = false;
                LogInfo(
                    $"Assigned Stranger crossing threshold-pause start: entranceId={entrance.entranceId}, " +
                    $"entranceDistance={initialEntranceDistance:F1}m, reachedApproach={reachedApproach}, " +
                    $"stalledNearEntrance={stalledNearEntrance}, approach={FormatVector(entranceDestination)}, " +
                    $"fallback={2.5f:F1}s.");
            }

            // The distance is measured to the point stored on the first call for this entrance,
            // not to the argument.
            float distance = PlanarDistance(transform.position, _pendingSmartEntrancePoint);
            bool deadlineReached = Time.time >= _pendingSmartEntranceDeadline;
            // Closing phase. A new approach is resolved at most once per
            // SmartEntranceThresholdApproachRefreshSeconds. Between refreshes the method returns
            // true and leaves the earlier destination in place.
            if (!_pendingSmartEntranceHoldingAtThreshold && !deadlineReached)
            {
                if (distance > SmartEntranceThresholdCloseDistance)
                {
                    if (Time.time >= _nextPendingSmartEntranceApproachAt)
                    {
                        _nextPendingSmartEntranceApproachAt = Time.time + SmartEntranceThresholdApproachRefreshSeconds;
                        if (TryResolveSmartEntranceThresholdApproach(_pendingSmartEntrancePoint, entranceDestination, out Vector3 thresholdStrikeApproach))
                        {
                            _pendingSmartEntranceApproach = thresholdStrikeApproach;
                            IssueRawAgentDestination(thresholdStrikeApproach);
                            LogInfo(
                                $"Assigned Stranger crossing closing to threshold: entranceId={entrance.entranceId}, " +
                                $"distance={distance:F1}m, approach={FormatVector(thresholdStrikeApproach)}.");
                            return true;
                        }
                        // With no complete path near the door, Bundy holds where it is instead of
                        // closing further.
                        BeginSmartEntranceThresholdHold(distance, "no reachable close approach");
                        return true;
                    }
                    return true;
                }

                BeginSmartEntranceThresholdHold(distance, "threshold reached");
                return true;
            }

            // Holding phase: Bundy stays stopped facing the door until the pause ends or the
            // deadline passes.
            if (_pendingSmartEntranceHoldingAtThreshold && !deadlineReached && Time.time < _pendingSmartEntrancePauseUntil)
            {
                HoldAgentWithoutReset();
                FaceActionPoint(_pendingSmartEntrancePoint);
                return true;
            }

            // The values are copied because ClearPendingSmartEntranceThreshold nulls and zeroes
            // these fields.
            EntranceTeleport pendingEntrance = _pendingSmartEntrance;
            string pendingReason = _pendingSmartEntranceReason ?? "assigned stranger crossing";
            Vector3 pendingApproach = _pendingSmartEntranceApproach;
            float pendingElapsed = Time.time - _pendingSmartEntranceStartedAt;
            ClearPendingSmartEntranceThreshold();
            LogInfo(
                $"Assigned Stranger crossing teleport fire: entranceId={(pendingEntrance != null ? pendingEntrance.entranceId : -1)}, " +
                $"elapsed={pendingElapsed:F2}s, deadlineReached={deadlineReached}, approach={FormatVector(pendingApproach)}.");
            // If the teleport fails, the pending state is already cleared, so the next call starts
            // a fresh threshold for the entrance.
            fired = TryUseSmartEntranceTeleport(pendingEntrance, pendingReason);
            return fired;
        }

        /// <summary>
        /// Prefers a NavMesh point within 8 m of the door that has a complete path. Failing that,
        /// it uses the fallback approach if that has a complete path. On failure approachPoint
        /// stays the fallback.
        /// </summary>
        private bool TryResolveSmartEntranceThresholdApproach(Vector3 entrancePoint, Vector3 fallbackApproach, out Vector3 approachPoint)
        {
            approachPoint = fallbackApproach;
            if (!AgentReadyForMovement())
            {
                return false;
            }

            if (NavMesh.SamplePosition(entrancePoint, out NavMeshHit doorMeshHit, 8f, NavMesh.AllAreas)
                && TryCalculateCompletePath(doorMeshHit.position, out _))
            {
                approachPoint = doorMeshHit.position;
                return true;
            }

            if (TryCalculateCompletePath(fallbackApproach, out _))
            {
                approachPoint = fallbackApproach;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets only the pause end. The deadline is left alone, so a deadline that falls inside the
        /// pause cuts the hold short.
        /// </summary>
        private void BeginSmartEntranceThresholdHold(float distance, string mode)
        {
            _pendingSmartEntranceHoldingAtThreshold = true;
            _pendingSmartEntrancePauseUntil = Time.time + SmartEntranceThresholdPauseSeconds;
            HoldAgentWithoutReset();
            FaceActionPoint(_pendingSmartEntrancePoint);
            PauseForSmartInteraction(SmartEntranceThresholdPauseSeconds);
            LogInfo(
                $"Assigned Stranger crossing holding threshold: entranceId={(_pendingSmartEntrance != null ? _pendingSmartEntrance.entranceId : -1)}, " +
                $"mode={mode}, distance={distance:F1}m, hold={0.7f:F2}s.");
        }

        /// <summary>
        /// True during the threshold pause or during the settle window after a transition.
        /// </summary>
        private bool IsSmartEntranceTransitionHolding()
        {
            return (_pendingSmartEntranceHoldingAtThreshold && Time.time < _pendingSmartEntrancePauseUntil)
                || (_smartEntranceSettleLogPending && Time.time < _smartEntranceSettleUntil);
        }

        /// <summary>
        /// With _pendingSmartEntrance null, the next TryHandleAssignedStrangerEntranceThreshold
        /// call treats any entrance as new.
        /// </summary>
        private void ClearPendingSmartEntranceThreshold()
        {
            _pendingSmartEntrance = null;
            _pendingSmartEntrancePoint = Vector3.zero;
            _pendingSmartEntranceApproach = Vector3.zero;
            _pendingSmartEntranceReason = null;
            _pendingSmartEntranceStartedAt = 0f;
            _pendingSmartEntrancePauseUntil = 0f;
            _pendingSmartEntranceDeadline = 0f;
            _nextPendingSmartEntranceApproachAt = 0f;
            _pendingSmartEntranceHoldingAtThreshold = false;
        }

        /// <summary>
        /// Bundy goes in when it is outside and the target is inside, and goes out when it is
        /// inside and the target is outside. When both are on the same side it returns false.
        /// </summary>
        private bool TryFindAssignedStrangerBoundaryEntrance(
            PlayerControllerB target,
            out EntranceTeleport entrance,
            out Vector3 routeDestination,
            out Vector3 exitPosition,
            out string direction,
            out string approachMode)
        {
            entrance = null;
            routeDestination = Vector3.zero;
            exitPosition = Vector3.zero;
            direction = "none";
            approachMode = "none";
            _lastCrossingRouteFromCache = false;
            if (!IsLivingPlayer(target))
            {
                return false;
            }

            bool wantEnterBuilding = isOutside && target.isInsideFactory;
            bool wantExitBuilding = !isOutside && !target.isInsideFactory;
            if (!wantEnterBuilding && !wantExitBuilding)
            {
                return false;
            }

            direction = wantEnterBuilding ? "outside-to-inside" : "inside-to-outside";

            // A CrossingRouteCacheSeconds of zero or less disables the cache. Every call then
            // resolves fresh.
            bool useCache = CrossingRouteCacheSeconds > 0f;
            if (useCache
                && _crossingRouteCacheValid
                && Time.time <= _crossingRouteCacheUntil
                && _crossingRouteCacheWantEnter == wantEnterBuilding)
            {
                // A cached failure is returned as well, so a failed lookup is not retried until
                // the cache expires. A cached success whose entrance was destroyed compares equal
                // to null under Unity and falls through to a fresh lookup.
                if (!_crossingRouteCacheSucceeded || _crossingRouteCacheEntrance != null)
                {
                    _lastCrossingRouteFromCache = true;
                    if (!_crossingRouteCacheSucceeded)
                    {
                        return false;
                    }

                    entrance = _crossingRouteCacheEntrance;
                    routeDestination = _crossingRouteCacheDestination;
                    exitPosition = _crossingRouteCacheExit;
                    approachMode = _crossingRouteCacheApproachMode;
                    return true;
                }
            }

            bool resolved = TryResolveAssignedStrangerBoundaryEntranceFresh(
                target,
                wantEnterBuilding,
                out entrance,
                out routeDestination,
                out exitPosition,
                out approachMode);
            // The cache is rewritten after every fresh lookup, failures included. It is only
            // marked valid when caching is enabled.
            _crossingRouteCacheValid = useCache;
            _crossingRouteCacheSucceeded = resolved;
            _crossingRouteCacheWantEnter = wantEnterBuilding;
            _crossingRouteCacheUntil = Time.time + CrossingRouteCacheSeconds;
            _crossingRouteCacheEntrance = resolved ? entrance : null;
            _crossingRouteCacheDestination = routeDestination;
            _crossingRouteCacheExit = exitPosition;
            _crossingRouteCacheApproachMode = approachMode;
            return resolved;
        }

        // Re-resolved on level change, every 10s, or when a cached entrance object went away.
        private static EntranceTeleport[] GetCachedEntranceTeleports()
        {
            // int.MinValue stands in for the level id when StartOfRound is absent, so the cache
            // still keys on a fixed value.
            int levelId = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevelID : int.MinValue;
            float now = Time.time;
            // A stored time later than Time.time fails the now >= check and forces a rescan.
            if (_cachedEntranceTeleports != null
                && _entranceTeleportCacheLevelId == levelId
                && now >= _entranceTeleportCacheResolvedAt
                && now - _entranceTeleportCacheResolvedAt < EntranceTeleportCacheSeconds
                && !CachedEntranceTeleportsStale())
            {
                return _cachedEntranceTeleports;
            }

            // This scene-wide search is what the cache avoids repeating on every call.
            _cachedEntranceTeleports = Object.FindObjectsOfType<EntranceTeleport>();
            _entranceTeleportCacheLevelId = levelId;
            _entranceTeleportCacheResolvedAt = now;
            return _cachedEntranceTeleports;
        }

        /// <summary>
        /// Unity's overloaded == reports destroyed objects as null, so one destroyed entrance
        /// invalidates the whole array.
        /// </summary>
        private static bool CachedEntranceTeleportsStale()
        {
            EntranceTeleport[] cached = _cachedEntranceTeleports;
            for (int i = 0; i < cached.Length; i++)
            {
                if (cached[i] == null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Resets the diagnostic counters, then scores each entrance that matches the direction.
        /// The lowest score wins. Main entrances are tried first, and the other entrances only when
        /// no main entrance scores.
        /// </summary>
        private bool TryResolveAssignedStrangerBoundaryEntranceFresh(
            PlayerControllerB target,
            bool wantEnterBuilding,
            out EntranceTeleport entrance,
            out Vector3 routeDestination,
            out Vector3 exitPosition,
            out string approachMode)
        {
            entrance = null;
            routeDestination = Vector3.zero;
            exitPosition = Vector3.zero;
            approachMode = "none";
            _entranceRouteResolveRan = true;
            _entranceRouteCandidates = 0;
            _entranceRouteDirectionMatched = 0;
            _entranceRouteNoExitScript = 0;
            _entranceRouteNoApproach = 0;
            _entranceRouteNoCompletePath = 0;
            EntranceTeleport[] all = GetCachedEntranceTeleports();
            if (all == null || all.Length == 0)
            {
                return false;
            }

            _entranceRouteCandidates = all.Length;
            // Prefer main entrances (entranceId == 0): the first pass only considers
            // them, the second pass falls back to the other entrances.
            for (int pass = 0; pass < 2; pass++)
            {
                bool mainOnlyPass = pass == 0;
                // Best-candidate tracking restarts on each pass. The second pass runs only when
                // the first found nothing.
                float bestScore = float.PositiveInfinity;
                EntranceTeleport bestEntrance = null;
                Vector3 bestRoute = Vector3.zero;
                Vector3 bestExit = Vector3.zero;
                string bestApproachMode = "none";

                for (int i = 0; i < all.Length; i++)
                {
                    EntranceTeleport candidate = all[i];
                    if (candidate == null || candidate.isEntranceToBuilding != wantEnterBuilding)
                    {
                        continue;
                    }
                    if (mainOnlyPass && candidate.entranceId != 0)
                    {
                        continue;
                    }
                    if (!mainOnlyPass && candidate.entranceId == 0)
                    {
                        continue;
                    }

                    if (!TryScoreAssignedStrangerEntrance(
                            candidate,
                            target,
                            wantEnterBuilding,
                            out Vector3 candidateRoute,
                            out Vector3 candidateExit,
                            out float score,
                            out string candidateMode)
                        || score >= bestScore)
                    {
                        continue;
                    }

                    bestScore = score;
                    bestEntrance = candidate;
                    bestRoute = candidateRoute;
                    bestExit = candidateExit;
                    bestApproachMode = candidateMode;
                }

                if (bestEntrance != null)
                {
                    entrance = bestEntrance;
                    routeDestination = bestRoute;
                    exitPosition = bestExit;
                    approachMode = bestApproachMode;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lower scores are better. Going in, only the exit-to-player distance and a small path
        /// term count: exit 10 m and path 50 m give 10 + 4 = 14. Going out, Bundy's distance to the
        /// approach also counts: approach 20, exit 10 and path 50 give 15 + 3.5 + 4 = 22.5.
        /// </summary>
        private bool TryScoreAssignedStrangerEntrance(
            EntranceTeleport entrance,
            PlayerControllerB target,
            bool wantEnterBuilding,
            out Vector3 routeDestination,
            out Vector3 exitPosition,
            out float score,
            out string approachMode)
        {
            routeDestination = Vector3.zero;
            exitPosition = Vector3.zero;
            score = float.PositiveInfinity;
            approachMode = "none";
            if (entrance == null || !IsLivingPlayer(target))
            {
                return false;
            }

            if (entrance.isEntranceToBuilding != wantEnterBuilding)
            {
                return false;
            }
            // The counter goes up only for entrances that pass the direction check.
            _entranceRouteDirectionMatched++;

            // Resolve the exit lazily when it has not been assigned yet.
            if (entrance.exitScript == null && !entrance.FindExitPoint())
            {
                _entranceRouteNoExitScript++;
                return false;
            }

            // exitScript is read again after the lookup. If it is still null, the entrance counts
            // as having no exit.
            EntranceTeleport exitScript = entrance.exitScript;
            if (exitScript == null)
            {
                _entranceRouteNoExitScript++;
                return false;
            }

            Vector3 entrancePoint = GetEntrancePoint(entrance);
            if (!TryResolveAssignedStrangerEntranceApproach(entrancePoint, target, out routeDestination, out approachMode))
            {
                _entranceRouteNoApproach++;
                return false;
            }

            // The path from Bundy to the approach point must be complete, or the entrance is
            // dropped.
            if (!TryCalculateCompletePath(routeDestination, out NavMeshPath path))
            {
                _entranceRouteNoCompletePath++;
                return false;
            }

            exitPosition = GetEntrancePoint(exitScript);
            float pathLength = EstimatePathLength(path);
            float approachDistance = PlanarDistance(transform.position, routeDestination);
            float playerExitDistance = PlanarDistance(exitPosition, target.transform.position);
            score = wantEnterBuilding
                ? playerExitDistance + pathLength * 0.08f
                : approachDistance * 0.75f + playerExitDistance * 0.35f + pathLength * 0.08f;
            return true;
        }

        /// <summary>
        /// Sweeps rings around the door: 1 + 8 + 12 + 16 + 16 + 20 + 24 + 28 = 125 candidates at
        /// most. Each is snapped to the NavMesh and scored, and the lowest score wins. The sweep
        /// stops early when EntranceApproachMillisecondsPerSweep runs out.
        /// </summary>
        private bool TryResolveAssignedStrangerEntranceApproach(
            Vector3 entrancePoint,
            PlayerControllerB target,
            out Vector3 routeDestination,
            out string approachMode)
        {
            routeDestination = Vector3.zero;
            approachMode = "none";
            if (!AgentReadyForMovement())
            {
                return false;
            }

            float[] rings = new[] { 0f, 2.5f, 5f, 8f, 12f, 16f, 22f, 28f };
            int[] ringAngleCounts = new[] { 1, 8, 12, 16, 16, 20, 24, 28 };
            float bestScore = float.PositiveInfinity;
            bool found = false;
            long sweepStarted = System.Diagnostics.Stopwatch.GetTimestamp();
            bool budgetCut = false;
            for (int ringIndex = 0; ringIndex < rings.Length && !budgetCut; ringIndex++)
            {
                float radius = rings[ringIndex];
                // Mathf.Min keeps the index in range if the ring list ever outgrows the count
                // list.
                int angleCount = ringAngleCounts[Mathf.Min(ringIndex, ringAngleCounts.Length - 1)];
                for (int angleIndex = 0; angleIndex < angleCount; angleIndex++)
                {
                    if (EntranceApproachBudgetExpired(sweepStarted)) { budgetCut = true; break; }
                    // The points on a ring are evenly spaced. An 8-point ring puts them 45° apart,
                    // starting at 0°.
                    float angle = angleCount <= 1 ? 0f : 360f / angleCount * angleIndex;
                    Vector3 candidatePoint = angleCount <= 1
                        ? Vector3.zero
                        : Quaternion.Euler(0f, angle, 0f) * Vector3.forward * radius;
                    Vector3 rawCandidatePoint = entrancePoint + candidatePoint;
                    // The sample radius is never below 8 m. A 28 m ring samples within max(8, 9.8)
                    // = 9.8 m.
                    float candidateSampleRadius = Mathf.Max(
                        8f, radius <= 0.01f ? 4f : radius * 0.35f);
                    if (!NavMesh.SamplePosition(rawCandidatePoint, out NavMeshHit hit, candidateSampleRadius, NavMesh.AllAreas))
                    {
                        continue;
                    }
                    Vector3 candidate = hit.position;
                    float candidateDoorDistance = PlanarDistance(candidate, entrancePoint);
                    // Snapped points more than 30 m from the door, or without a complete path from
                    // Bundy, are skipped.
                    if (candidateDoorDistance > 30f || !TryCalculateCompletePath(candidate, out NavMeshPath doorPath))
                    {
                        continue;
                    }
                    float doorPathLength = EstimatePathLength(doorPath);
                    float approachAgentDistance = PlanarDistance(transform.position, candidate);
                    float targetVerticalPenalty = target != null
                        ? Mathf.Abs(candidate.y - target.transform.position.y) * 0.05f
                        : 0f;
                    float doorVerticalPenalty = Mathf.Abs(candidate.y - entrancePoint.y) * 0.25f;
                    // Distance from the door weighs most. For example, 2.5 m from the door, a 40 m
                    // path, 35 m from Bundy, 0.4 m above the door and 2 m off the target's height
                    // give 5.25 + 4.8 + 1.05 + 0.1 + 0.1 = 11.3.
                    float candidateScore = candidateDoorDistance * 2.1f
                        + doorPathLength * 0.12f
                        + approachAgentDistance * 0.03f
                        + doorVerticalPenalty
                        + targetVerticalPenalty;
                    // The strict comparison keeps the first candidate on a tie. Inner rings are
                    // swept first, so they win ties.
                    if (candidateScore >= bestScore) continue;
                    bestScore = candidateScore;
                    routeDestination = candidate;
                    approachMode = $"r{radius:F1}/a{angle:F0}/door{candidateDoorDistance:F1}/path{doorPathLength:F1}";
                    found = true;
                }
            }
            // The suffix marks a result picked from a partial sweep.
            if (budgetCut && found) approachMode += "/budgeted";
            return found;
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds as ticks × 1000 / Frequency. For example,
        /// 25,000 ticks at a frequency of 10,000,000 is 2.5 ms.
        /// </summary>
        private static bool EntranceApproachBudgetExpired(long started)
        {
            return (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0
                / System.Diagnostics.Stopwatch.Frequency >= EntranceApproachMillisecondsPerSweep;
        }

        /// <summary>
        /// The entrance is used in three cases: inside the force distance, inside the reached-use
        /// distance once the approach is reached, or when stalled near the door.
        /// </summary>
        private bool ShouldUseAssignedStrangerEntrance(float entranceDistance, bool reachedApproach, bool stalledNearEntrance)
        {
            if (entranceDistance <= AssignedStrangerEntranceForceUseDistance)
            {
                return true;
            }
            if (entranceDistance <= AssignedStrangerEntranceReachedUseDistance && reachedApproach)
            {
                return true;
            }
            return stalledNearEntrance;
        }

        private bool IsAssignedStrangerEntranceApproachReached(Vector3 routeDestination)
        {
            if (PlanarDistance(transform.position, routeDestination) <= AssignedStrangerEntranceReachedDestinationDistance)
            {
                return true;
            }
            // Returns false while a path is pending or the agent is unusable, instead of reading
            // remainingDistance.
            if (agent == null || !agent.enabled || !agent.isOnNavMesh || agent.pathPending)
            {
                return false;
            }
            return agent.remainingDistance <= AssignedStrangerEntranceReachedDestinationDistance;
        }

        /// <summary>
        /// A stall needs Bundy within the stalled-use distance of the door and its speed at or
        /// below the stall velocity. It also needs one more sign: the approach reached, Bundy
        /// within max(3, StopDistance + 0.75) of it, a partial or invalid path, or 1.5 s without
        /// progress. With StopDistance 1.5 that limit is 3 m.
        /// </summary>
        private bool IsAssignedStrangerEntranceApproachStalled(
            Vector3 entrancePoint,
            Vector3 routeDestination,
            bool reachedApproach)
        {
            if (agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return false;
            }
            if (PlanarDistance(transform.position, entrancePoint) > AssignedStrangerEntranceStalledUseDistance)
            {
                return false;
            }
            bool notMovingLocally = agent.velocity.magnitude <= AssignedStrangerEntranceStalledVelocity;
            bool terminalPath = !agent.pathPending
                && (agent.pathStatus == NavMeshPathStatus.PathPartial || agent.pathStatus == NavMeshPathStatus.PathInvalid);
            bool withinDestinationStop = PlanarDistance(transform.position, routeDestination) <= Mathf.Max(3f, StopDistance + 0.75f);
            bool hasNoRecentProgress = _hasLastMovementProgress && Time.time - _lastMovementProgressAt >= 1.5f;
            return notMovingLocally && (reachedApproach || withinDestinationStop || terminalPath || hasNoRecentProgress);
        }

        /// <summary>
        /// Returns false for a dead target or a locked action. Otherwise the vanilla chase is used
        /// when maneuvers are off, when the path is beyond the maneuver range, or when there is no
        /// clear lunge line.
        /// </summary>
        private bool ShouldUseVanillaTargetChase(PlayerControllerB target, float pathDistance, bool hasDirectEngagementLine)
        {
            if (!IsLivingPlayer(target) || IsActionLocked())
            {
                return false;
            }

            if (!UsesCombatManeuvers)
            {
                return true;
            }

            float maneuverRange = Mathf.Max(NavigationCombatOverlayMaxPathDistance, GetBasicAttackStartRange(BasicAttackRange) + 2f);
            return pathDistance > maneuverRange || !hasDirectEngagementLine;
        }

    }
}
