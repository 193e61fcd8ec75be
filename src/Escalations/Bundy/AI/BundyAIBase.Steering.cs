/*
 * Turns the creature's movement into animator parameters and keeps its pursuit and wall handling
 * consistent with the nav agent. Velocity comes either from the position change since the last
 * sample or from the agent, and it drives the Speed multiplier, the walk/run/idle motion state,
 * the MoveX/MoveY blend and the lunge layer weight. A stationary-idle demotion can hold a walk or
 * run state aside and restore it once motion resumes. Pursuit resolution picks a destination in a
 * fixed order: boundary entrance routes, smart paths, holds while async work is pending, then a
 * reachability fallback with an obstacle-aware detour. Each frame the wall clamp compares the new
 * position with the last accepted one and slides or holds the creature against blocking geometry,
 * writing the result to both the transform and agent.nextPosition.
 */
#nullable disable
using System;
using GameNetcodeStuff;
using TelviVia.Facility.Elevators;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Core;
using Random = UnityEngine.Random;

namespace TelviVia.Escalations.Bundy.AI
{
    public abstract partial class BundyAIBase : EnemyAI
    {
        /// <summary>
        /// Works out planar velocity from how far the transform moved since the last sample, then
        /// sets the speed multiplier, motion state and directional blend from that velocity alone,
        /// with no desired-velocity fallback. It shares _lastDirectionalPos with
        /// UpdateDirectionalLocomotion, so if both run in the same frame with no movement between
        /// them, the second one sees zero velocity.
        /// </summary>
        private void UpdateObservedLocomotionVisuals()
        {
            if (creatureAnimator == null)
            {
                return;
            }

            var currentPosition = transform.position;
            var observedWorldVelocity = Vector3.zero;
            // The first sample, or a near-zero deltaTime, leaves velocity at zero instead of
            // dividing by almost nothing.
            if (_hasLastDirectionalPos && Time.deltaTime > 0.0001f)
            {
                observedWorldVelocity = (currentPosition - _lastDirectionalPos) / Time.deltaTime;
            }

            _lastDirectionalPos = currentPosition;
            _hasLastDirectionalPos = true;

            // Vertical motion is dropped so that climbing a slope or stairs does not count toward
            // walk/run speed.
            observedWorldVelocity.y = 0f;
            var observedSpeed = observedWorldVelocity.magnitude;
            var moving = observedSpeed > DirectionalMoveDeadband;
            // The run threshold is the larger of walk speed plus 0.25 and 65% of run speed. For
            // example, WalkSpeed 2 and RunSpeed 6 give max(2.25, 3.9) = 3.9.
            var running = observedSpeed >= Mathf.Max(WalkSpeed + 0.25f, RunSpeed * 0.65f);

            UpdateLocomotionSpeedMultiplierFromSpeed(moving, running, observedSpeed);
            SetMotionStateIfChanged(moving ? (running ? BundyAnimatorParams.MotionRun : BundyAnimatorParams.MotionWalk) : BundyAnimatorParams.MotionIdle);
            UpdateDirectionalLocomotionFromWorldVelocity(observedWorldVelocity, false);
        }

        /// <summary>
        /// Agent-driven version of the speed multiplier. It uses the agent's planar velocity, and
        /// when the caller says the creature is moving but that speed is still within the deadband
        /// (such as on the first frame of a path), it uses desiredVelocity instead if that is
        /// larger, so the clip does not play at the minimum rate.
        /// </summary>
        private void UpdateLocomotionSpeedMultiplier(bool moving, bool running)
        {
            if (!UsesLocomotionSpeedMultiplier)
            {
                return;
            }

            Vector3 velocity = agent != null ? agent.velocity : Vector3.zero;
            float speed = new Vector3(velocity.x, 0f, velocity.z).magnitude;
            if (moving && agent != null && speed <= DirectionalMoveDeadband)
            {
                var desiredVelocity = agent.desiredVelocity;
                desiredVelocity.y = 0f;
                if (desiredVelocity.sqrMagnitude > velocity.sqrMagnitude)
                {
                    speed = desiredVelocity.magnitude;
                }
            }

            UpdateLocomotionSpeedMultiplierFromSpeed(moving, running, speed);
        }

        /// <summary>
        /// The multiplier is planar speed divided by the cadence of the active clip (sprint, run or
        /// walk), clamped to the configured range. For example, speed 3 with a walk cadence of 2
        /// gives 1.5 before clamping. When the creature is idle, or source-pack playback is on and
        /// no lunge is active, it stays at 1.
        /// </summary>
        private void UpdateLocomotionSpeedMultiplierFromSpeed(bool moving, bool running, float planarSpeed)
        {
            if (!UsesLocomotionSpeedMultiplier || !HasAnimatorFloatParameter("Speed", ref _hasSpeedParameter))
            {
                return;
            }

            var multiplier = 1f;
            var bypassLocomotionCadence = UsesSourcePackNormalLocomotionPlayback && !_lungeActive && !_finisherLungeActive;
            if (moving && !bypassLocomotionCadence)
            {
                float denominator = IsSprintDrivingGroundSpeed() ? LocomotionSprintClipCadence : running ? LocomotionRunClipCadence : LocomotionWalkClipCadence;
                multiplier = denominator > 0.01f ? planarSpeed / denominator : 1f;
                multiplier = Mathf.Clamp(multiplier, LocomotionSpeedMultiplierMin, LocomotionSpeedMultiplierMax);
            }

            SetAnimatorFloat(BundyAnimatorParams.SpeedHash, "Speed", multiplier);
        }

        /// <summary>
        /// Fades the lower-body lunge layer in or out. It only reaches full weight during a regular
        /// lunge (not a finisher lunge) with planar agent speed above 1.5.
        /// </summary>
        private void UpdateLungeLayerWeight()
        {
            if (!UsesAttackLunge || creatureAnimator == null)
            {
                return;
            }

            // A negative index means the layer has not been resolved yet. The value -2 marks it as
            // missing, so the lookup and warning happen only once.
            if (_lungeLayerIndex < 0)
            {
                if (_lungeLayerIndex == -2)
                {
                    return;
                }

                _lungeLayerIndex = creatureAnimator.GetLayerIndex(LungeLowerBodyLayer);
                if (_lungeLayerIndex < 0)
                {
                    _lungeLayerIndex = -2;
                    WarnOnce(ref _lungeLayerMissingLogged, $"Animator layer '{LungeLowerBodyLayer}' missing; lunge lower-body override disabled.");
                    return;
                }
            }

            float speed = agent != null ? new Vector3(agent.velocity.x, 0f, agent.velocity.z).magnitude : 0f;
            float targetWeight = _lungeActive && !_finisherLungeActive && speed > 1.5f ? 1f : 0f;
            // The rate of 1/0.12 per second means a full fade from 0 to 1 takes about 0.12
            // seconds.
            _lungeLayerWeight = Mathf.MoveTowards(_lungeLayerWeight, targetWeight, Time.deltaTime / 0.12f);
            creatureAnimator.SetLayerWeight(_lungeLayerIndex, _lungeLayerWeight);
        }

        /// <summary>
        /// Agent-path version of the directional update. It computes the same position-delta
        /// velocity as UpdateObservedLocomotionVisuals but allows the desired-velocity fallback.
        /// </summary>
        private void UpdateDirectionalLocomotion()
        {
            if (!UsesDirectionalLocomotion || creatureAnimator == null)
            {
                return;
            }

            Vector3 currentPosition = transform.position;
            Vector3 directionalWorldVelocity = Vector3.zero;
            if (_hasLastDirectionalPos && Time.deltaTime > 0.0001f)
            {
                directionalWorldVelocity = (currentPosition - _lastDirectionalPos) / Time.deltaTime;
            }

            _lastDirectionalPos = currentPosition;
            _hasLastDirectionalPos = true;
            directionalWorldVelocity.y = 0f;
            UpdateDirectionalLocomotionFromWorldVelocity(directionalWorldVelocity, true);
        }

        private void UpdateDirectionalLocomotionFromWorldVelocity(Vector3 worldVelocity, bool allowDesiredVelocityFallback)
        {
            if (!UsesDirectionalLocomotion || creatureAnimator == null)
            {
                return;
            }

            // Both MoveX and MoveY must exist in the controller, otherwise no blend values are
            // written.
            if (!HasAnimatorFloatParameter("MoveX", ref _hasMoveXParameter) || !HasAnimatorFloatParameter("MoveY", ref _hasMoveYParameter))
            {
                return;
            }

            float directionalSpeed = worldVelocity.magnitude;
            // Demotion is checked before the blend is computed, so a demotion or restore in this
            // frame already changes _lastMotionState, and with it the axis yaw chosen below.
            UpdateObservedVelocityIdleDemotion(directionalSpeed, allowDesiredVelocityFallback);

            var directionalWorldVelocity = worldVelocity;
            // Observed speed within the deadband, for example while the agent is accelerating, is
            // replaced by desiredVelocity when that is larger.
            if (allowDesiredVelocityFallback && directionalSpeed <= DirectionalMoveDeadband && agent != null)
            {
                var desiredVelocity = agent.desiredVelocity;
                desiredVelocity.y = 0f;
                if (desiredVelocity.sqrMagnitude > directionalSpeed * directionalSpeed)
                {
                    directionalWorldVelocity = desiredVelocity;
                }
            }

            // Real observed motion takes priority. The desired-velocity fallback is used only when
            // observed speed is within the deadband.
            var directionalSourceVelocity = directionalSpeed > DirectionalMoveDeadband ? worldVelocity : directionalWorldVelocity;
            var localVelocity = transform.InverseTransformDirection(directionalSourceVelocity);
            Vector2 targetBlend = new Vector2(localVelocity.x, localVelocity.z);
            if (LockDirectionalLocomotionToForward)
            {
                // With the lock on, every direction becomes pure forward at the same magnitude, so
                // strafing or backing up plays the forward clip.
                targetBlend = new Vector2(0f, targetBlend.magnitude);
            }
            // Run and walk can use different yaw offsets to line the velocity up with how the
            // blend tree's axes are laid out.
            float axisYawDegrees = _lastMotionState == BundyAnimatorParams.MotionRun ? DirectionalRunLocomotionAxisYawDegrees : DirectionalLocomotionAxisYawDegrees;
            if (Mathf.Abs(axisYawDegrees) > 0.001f)
            {
                targetBlend = RotatePlanarBlend(targetBlend, axisYawDegrees);
            }

            // Anything within the deadband targets the origin, but KeepDirectionalBlendOffOrigin
            // swaps that for a remembered direction while the state is walk or run.
            var resolvedTargetBlend = directionalSourceVelocity.magnitude <= DirectionalMoveDeadband ? Vector2.zero : targetBlend;
            resolvedTargetBlend = KeepDirectionalBlendOffOrigin(resolvedTargetBlend, axisYawDegrees);
            // The blend moves at no more than Response units per second, with a floor of 0.01. For
            // example, a response of 4 at dt 0.02 allows 0.08 per frame on each axis.
            var step = Mathf.Max(0.01f, DirectionalLocomotionResponse) * Time.deltaTime;
            _moveX = Mathf.MoveTowards(_moveX, resolvedTargetBlend.x, step);
            _moveY = Mathf.MoveTowards(_moveY, resolvedTargetBlend.y, step);
            _moveMag = new Vector2(_moveX, _moveY).magnitude;
            SetAnimatorFloat(BundyAnimatorParams.MoveXHash, "MoveX", _moveX);
            SetAnimatorFloat(BundyAnimatorParams.MoveYHash, "MoveY", _moveY);
        }

        /// <summary>
        /// When observed speed stays within the deadband for the hold time while the state is walk
        /// or run, it saves that state and forces idle. Once motion exceeds the deadband it
        /// restores the saved state. The feature being off, or the post-attack calm window, wipes
        /// all demotion state.
        /// </summary>
        private void UpdateObservedVelocityIdleDemotion(float observedSpeed, bool allowDemotion)
        {
            if (!UsesObservedVelocityIdleDemotion || IsPostBasicAttackCalmWindowActive())
            {
                ClearObservedVelocityIdleDemotionState();
                return;
            }

            if (observedSpeed > DirectionalMoveDeadband)
            {
                // Motion resets the stationary clock. A restore happens only if a demotion is
                // currently active.
                _observedStationarySince = -1f;
                if (!_observedVelocityIdleDemotionActive)
                {
                    return;
                }

                _observedVelocityIdleDemotionActive = false;
                // The pending value is the latest walk/run request that SetMotionStateIfChanged
                // redirected while demoted. Any value other than walk or run, such as -1, restores
                // nothing.
                int restoredMotionState = _pendingObservedVelocityMotionState;
                _pendingObservedVelocityMotionState = -1;
                if (IsDirectionalLocomotionMotionState(restoredMotionState))
                {
                    SetMotionStateIfChanged(restoredMotionState);
                }
                return;
            }

            // Callers that disallow demotion, like the observed-velocity path, can restore a state
            // but never start the stationary clock or a new demotion.
            if (!allowDemotion)
            {
                return;
            }

            if (_observedStationarySince < 0f)
            {
                _observedStationarySince = Time.time;
            }

            if (_observedVelocityIdleDemotionActive)
            {
                // While demoted, the Speed multiplier is kept at the non-moving value of 1.
                UpdateLocomotionSpeedMultiplier(false, false);
                return;
            }

            // Demotion needs the full hold time to pass. For example, with a 0.3 s hold,
            // stationary since t=10.0 and now t=10.2, nothing happens yet. It also needs the
            // current state to be walk or run.
            if (Time.time - _observedStationarySince < Mathf.Max(0f, ObservedVelocityIdleDemotionHoldSeconds) || !IsDirectionalLocomotionMotionState(_lastMotionState))
            {
                return;
            }

            _pendingObservedVelocityMotionState = _lastMotionState;
            _observedVelocityIdleDemotionActive = true;
            UpdateLocomotionSpeedMultiplier(false, false);
            SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
        }

        private void ClearObservedVelocityIdleDemotionState()
        {
            _observedStationarySince = -1f;
            _observedVelocityIdleDemotionActive = false;
            _pendingObservedVelocityMotionState = -1;
        }

        /// <summary>
        /// Keeps the blend off (0,0) while the state is walk or run. It tries, in order: the given
        /// non-zero blend, the last remembered non-zero blend, the current _moveX/_moveY, and
        /// finally a forward vector whose length is the walk or run cadence (at least the
        /// deadband), rotated by the axis yaw. Outside walk/run it returns zero as given.
        /// </summary>
        private Vector2 KeepDirectionalBlendOffOrigin(Vector2 targetBlend, float axisYaw)
        {
            if (targetBlend.sqrMagnitude > 0.000001f)
            {
                // The remembered blend is only ever overwritten here, never cleared, so it can
                // carry across separate stops.
                _lastNonZeroDirectionalBlend = targetBlend;
                _hasLastNonZeroDirectionalBlend = true;
                return targetBlend;
            }

            if (!IsDirectionalLocomotionMotionState(_lastMotionState))
            {
                return Vector2.zero;
            }

            if (_hasLastNonZeroDirectionalBlend)
            {
                return _lastNonZeroDirectionalBlend;
            }

            var currentPlanarBlend = new Vector2(_moveX, _moveY);
            if (currentPlanarBlend.sqrMagnitude > 0.000001f)
            {
                _lastNonZeroDirectionalBlend = currentPlanarBlend;
                _hasLastNonZeroDirectionalBlend = true;
                return currentPlanarBlend;
            }

            float fallbackCadence = _lastMotionState == BundyAnimatorParams.MotionRun
                ? LocomotionRunClipCadence
                : LocomotionWalkClipCadence;
            var fallbackForward = new Vector2(0f, Mathf.Max(DirectionalMoveDeadband, fallbackCadence));
            if (Mathf.Abs(axisYaw) > 0.001f)
            {
                fallbackForward = RotatePlanarBlend(fallbackForward, axisYaw);
            }

            _lastNonZeroDirectionalBlend = fallbackForward;
            _hasLastNonZeroDirectionalBlend = true;
            return fallbackForward;
        }

        private static bool IsDirectionalLocomotionMotionState(int motionState)
        {
            return motionState == BundyAnimatorParams.MotionWalk || motionState == BundyAnimatorParams.MotionRun;
        }

        /// <summary>
        /// Rotates a 2D blend vector by the given degrees. With y as forward, (0,1) at 90 degrees
        /// becomes (1,0).
        /// </summary>
        private static Vector2 RotatePlanarBlend(Vector2 value, float degrees)
        {
            float radians = degrees * Mathf.Deg2Rad;
            float sin = Mathf.Sin(radians);
            float cos = Mathf.Cos(radians);
            return new Vector2(
                (value.x * cos) + (value.y * sin),
                (-value.x * sin) + (value.y * cos));
        }
        /// <summary>
        /// The hold clock is unstarted when it equals negative infinity. The first call starts it
        /// and returns false, and later calls return true once elapsed time exceeds the max hold.
        /// ClearSmartPathHoldClock re-arms it.
        /// </summary>
        private bool HasSmartPathHoldExpired()
        {
            if (_smartPathHoldStartedAt == float.NegativeInfinity)
            {
                _smartPathHoldStartedAt = Time.time;
                return false;
            }

            return Time.time - _smartPathHoldStartedAt > SmartPathPendingHoldMaxSeconds;
        }

        private void ClearSmartPathHoldClock()
        {
            _smartPathHoldStartedAt = float.NegativeInfinity;
        }

        /// <summary>
        /// Chooses where pursuit should go and whether to move at all. Boundary handling comes
        /// first, for a target on the other side of the inside/outside boundary when no complete
        /// path exists: the assigned entrance route, then a smart path, then a bounded hold or a
        /// snapshot. After that comes a general smart-path rewrite, a hold while an async path is
        /// pending, and finally the reachability search with an obstacle-aware detour.
        /// pursuitDestination is only written when the snapshot is used.
        /// </summary>
        private PursuitResolutionKind ResolvePursuitDestination(
            PlayerControllerB target,
            PlayerControllerB navigationTarget,
            ref Vector3 pursuitDestination,
            Vector3 navigationTargetPosition,
            bool pursuingAssignedStrangerTarget,
            bool hasCompleteTargetPath,
            bool deferredToAsyncPath,
            Vector3 initialDestination,
            out Vector3 destination,
            out string source,
            out string reason)
        {
            destination = initialDestination;
            source = "direct";
            reason = "pursuit destination walkable";
            var usedBoundaryDestination = false;
            // The target is on the opposite side when the creature's outside flag equals the
            // target's inside flag. For example, outside=true and target inside=true is
            // cross-boundary.
            bool crossBoundaryTargetState = IsLivingPlayer(target) && isOutside == target.isInsideFactory;
            bool boundaryTransitionCandidate = pursuingAssignedStrangerTarget && !hasCompleteTargetPath && crossBoundaryTargetState;
            // Without an async deferral, a missing complete path to a cross-boundary target is
            // assumed to be caused by the boundary itself.
            bool missingCompletePathProbablyBoundary = boundaryTransitionCandidate && !deferredToAsyncPath;

            // A pending entrance threshold is kept only while the boundary case still applies or
            // the blocked-entrance fallback is running.
            if (!missingCompletePathProbablyBoundary && !_blockedEntranceFallbackActive)
            {
                ClearPendingSmartEntranceThreshold();
            }
            if (!crossBoundaryTargetState)
            {
                ClearBlockedEntranceFallback();
            }

            if (boundaryTransitionCandidate &&
                TryRouteAssignedStrangerBoundaryEntrance(target, out Vector3 strangerEntrance))
            {
                destination = strangerEntrance;
                source = "assigned-stranger-entrance";
                reason = "target cross-boundary";
                usedBoundaryDestination = true;
                ClearBlockedEntranceFallback();
                ClearBlockedPursuitTarget(target);
                LogStrangerBoundaryRoute(target, source, destination);
                // The entrance destination is already set when returning HoldThreshold, so the
                // caller has it even while holding.
                if (IsSmartEntranceTransitionHolding())
                {
                    return PursuitResolutionKind.HoldThreshold;
                }
            }
            else if (boundaryTransitionCandidate && TryGetSmartDestination(navigationTargetPosition, out Vector3 assignedBoundarySmartDestination))
            {
                destination = assignedBoundarySmartDestination;
                source = "smart-assigned";
                reason = "cross-boundary via smart path";
                usedBoundaryDestination = true;
                ClearBlockedPursuitTarget(target);
                LogStrangerBoundaryRoute(target, source, destination);
            }
            else if (missingCompletePathProbablyBoundary)
            {
                // Waiting on a pending smart path is limited by the hold clock. After
                // SmartPathPendingHoldMaxSeconds the code falls through instead of holding.
                bool smartPendingNow = _lastSmartPathPending;
                if (smartPendingNow && !HasSmartPathHoldExpired())
                {
                    return PursuitResolutionKind.HoldSmartPending;
                }

                // The snapshot is used only when the smart path reported no route. Otherwise
                // destination stays at initialDestination and the case is only logged.
                if (_lastSmartPathNoRoute && HasStrangerSnapshotDestination(target))
                {
                    pursuitDestination = GetStrangerSnapshotDestination();
                    destination = pursuitDestination;
                    source = "stranger-snapshot";
                    reason = "smart path found no route";
                    LogStrangerBoundaryRoute(target, source, destination);
                }
                else
                {
                    LogStrangerBoundaryRoute(target, "smart-unavailable", target.transform.position);
                }

            }

            // missingCompletePathProbablyBoundary implies boundaryTransitionCandidate, so any
            // boundary candidate skips the general smart rewrite and the async hold, and goes to
            // the reachability fallback unless a boundary destination was used.
            var suppressCrossBoundaryForFallback = boundaryTransitionCandidate || missingCompletePathProbablyBoundary;
            if (!usedBoundaryDestination && !suppressCrossBoundaryForFallback && TryGetSmartDestination(destination, out Vector3 smartDestination))
            {
                destination = smartDestination;
                source = "smart";
                reason = "smart path rewrote destination";
                ClearBlockedPursuitTarget(target);
            }
            else if (!usedBoundaryDestination && !missingCompletePathProbablyBoundary && deferredToAsyncPath && _lastSmartPathPending && !HasSmartPathHoldExpired())
            {
                return PursuitResolutionKind.HoldSmartPending;
            }
            else if (!usedBoundaryDestination)
            {
                // The reachability search overwrites source with its own label, which can carry a
                // ':' suffix.
                PursuitReachabilityStatus reachabilityStatus = TryResolveReachablePursuitDestination(navigationTarget, destination, out Vector3 reachableDestination, out source);
                if (reachabilityStatus == PursuitReachabilityStatus.Pending)
                {
                    reason = "incremental reachability search pending";
                    return PursuitResolutionKind.HoldFallbackPending;
                }

                if (reachabilityStatus == PursuitReachabilityStatus.Blocked)
                {
                    source = "blocked";
                    reason = missingCompletePathProbablyBoundary ? "blocked assigned Stranger boundary pursuit" : "blocked direct pursuit";
                    return PursuitResolutionKind.Blocked;
                }

                // PendingWithContinuation keeps the last valid destination from the incremental
                // search. It skips the obstacle-aware pass and leaves the blocked target in place.
                bool keepPreviousMoveCall = reachabilityStatus == PursuitReachabilityStatus.PendingWithContinuation;
                destination = keepPreviousMoveCall ? reachableDestination : ResolveObstacleAwareDestination(reachableDestination, target, true, false);
                if (!keepPreviousMoveCall)
                {
                    // A shift of more than 0.1 m (squared 0.01) from the obstacle-aware pass is
                    // tagged as a detour.
                    if ((destination - reachableDestination).sqrMagnitude > 0.01f)
                    {
                        source = source + ":detour";
                    }

                    ClearBlockedPursuitTarget(target);
                }

                // Suffixes are stripped before the comparison, so "direct:detour" still counts as
                // walkable direct pursuit.
                reason = keepPreviousMoveCall
                    ? "incremental reachability search pending; continuing last valid destination"
                    : GetPursuitSourceBase(source) == "direct" ? "pursuit destination walkable" : "reachability fallback";
            }

            return PursuitResolutionKind.Destination;
        }

        /// <summary>
        /// Returns the part of the source label before the first ':'. For example, "direct:detour"
        /// gives "direct". A colon at index 0 returns the whole string, and null or empty gives
        /// "none".
        /// </summary>
        private static string GetPursuitSourceBase(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return "none";
            }

            var suffixIndex = source.IndexOf(':');
            return suffixIndex > 0 ? source.Substring(0, suffixIndex) : source;
        }

        /// <summary>
        /// True only when suppression is enabled and a living target is on the other side of the
        /// boundary, where a normal path check is expected to fail.
        /// </summary>
        private bool ShouldSuppressCrossBoundaryTargetPathCheck(PlayerControllerB target)
        {
            if (!CrossBoundaryPathSuppressionEnabled || !IsLivingPlayer(target))
            {
                return false;
            }

            return isOutside == target.isInsideFactory;
        }

        /// <summary>
        /// Long-range checks are deferred only when the feature is on, the straight-line distance
        /// exceeds the threshold, and either smart pathing or an elevator could provide the route.
        /// </summary>
        private bool ShouldDeferLongRangePathCheckToAsync(float straightLineDistance)
        {
            return LongRangeAsyncReachabilityEnabled &&
                   straightLineDistance > LongRangeAsyncPathCheckMeters &&
                   (BundySmartPathingBridge.IsAvailable || AnimatedElevatorRideCoordinator.HasAvailableElevator());
        }

        /// <summary>
        /// pathDistance starts as the straight-line distance and stays that way whenever the method
        /// returns false early, either for cross-boundary suppression or for an async deferral
        /// (flagged in deferredToAsync). Otherwise it comes from the cached complete-path query.
        /// </summary>
        private bool TryGetPursuitPathDistance(PlayerControllerB target, Vector3 targetPosition, out float pathDistance, out bool deferredToAsync)
        {
            pathDistance = Vector3.Distance(transform.position, targetPosition);
            deferredToAsync = false;
            if (ShouldSuppressCrossBoundaryTargetPathCheck(target))
            {
                return false;
            }

            if (ShouldDeferLongRangePathCheckToAsync(pathDistance))
            {
                deferredToAsync = true;
                return false;
            }

            return TryGetCompleteNavigationPathDistanceCached(targetPosition, out pathDistance);
        }

        private bool TryGetPursuitPathDistance(PlayerControllerB target, Vector3 targetPosition, out float pathDistance)
        {
            return TryGetPursuitPathDistance(target, targetPosition, out pathDistance, out _);
        }

        /// <summary>
        /// Checks each frame's displacement with a sphere cast from the last accepted position. On
        /// a blocking hit it either holds the creature at a closed, unlocked door for a limited
        /// time or slides it along the wall, snapped to navmesh on the near side. It then writes
        /// the result to agent.nextPosition and the transform so the two stay in agreement.
        /// </summary>
        private void ClampMovementAgainstWorldGeometry()
        {
            if (!IsOwner || isEnemyDead || _pairedActionRootLockActive || _knockdownRootPinActive)
            {
                ResetMovementWallClampTracker();
                return;
            }
            // While traversing an off-mesh link the agent moves itself, so clamping is skipped and
            // the tracker is reset.
            if (agent != null && agent.enabled && agent.isOnNavMesh && agent.isOnOffMeshLink)
            {
                ResetMovementWallClampTracker();
                return;
            }

            Vector3 currentPosition = transform.position;
            // The first call after a reset only records a baseline position.
            if (!_hasLastMovementWallClampPosition)
            {
                _lastMovementWallClampPosition = currentPosition;
                _hasLastMovementWallClampPosition = true;
                return;
            }

            Vector3 previousPosition = _lastMovementWallClampPosition;
            Vector3 attemptedMove = currentPosition - previousPosition;
            // Jumps larger than the max step, such as teleports, are accepted as they are without
            // casting.
            if (attemptedMove.sqrMagnitude > MovementWallClampMaxStep * MovementWallClampMaxStep)
            {
                _lastMovementWallClampPosition = currentPosition;
                return;
            }

            Vector3 horizontalMove = attemptedMove;
            horizontalMove.y = 0f;
            float horizontalDistance = horizontalMove.magnitude;
            if (horizontalDistance < MovementWallClampMinDistance)
            {
                _lastMovementWallClampPosition = currentPosition;
                return;
            }

            Vector3 moveDirection = horizontalMove / horizontalDistance;
            Vector3 castOrigin = previousPosition + (Vector3.up * MovementWallClampProbeHeight);
            // The probe radius is 90% of the agent radius, kept within 0.24 to 0.42. For example,
            // radius 0.5 gives 0.45, which clamps to 0.42.
            float radius = agent != null ? Mathf.Clamp(agent.radius * 0.9f, 0.24f, 0.42f) : 0.32f;
            float castDistance = horizontalDistance + MovementWallClampPadding;
            if (!Physics.SphereCast(castOrigin, radius, moveDirection, out RaycastHit movementHit, castDistance, GetWorldCollisionMask(), QueryTriggerInteraction.Ignore) || !IsBundyMovementBlockingSurface(movementHit))
            {
                _lastMovementWallClampPosition = currentPosition;
                return;
            }

            // A degenerate hit normal falls back to facing straight against the move direction.
            Vector3 normal = movementHit.normal.sqrMagnitude > 0.001f ? movementHit.normal.normalized : -moveDirection;
            _lastMovementClampHitNormal = normal;
            _lastMovementClampHitAt = Time.time;
            // The contact point is pulled back by the padding so the creature stops short of the
            // surface.
            Vector3 contactPosition = previousPosition + moveDirection * Mathf.Max(0f, movementHit.distance - MovementWallClampPadding);
            DoorLock directlyHitDoor = movementHit.collider.GetComponentInParent<DoorLock>();
            if (directlyHitDoor != null && !directlyHitDoor.isLocked && !BundyDoorOpener.DoorIsOpen(directlyHitDoor))
            {
                int hitDoorId = directlyHitDoor.GetInstanceID();
                // The hold timer restarts for a different door, or for the same door once the
                // rearm interval has passed since the last hold began. This lets a door that stays
                // shut eventually release the creature into the slide path.
                if (_movementClampDoorHoldDoorId != hitDoorId || Time.time - _movementClampDoorHoldStartedAt > MovementWallClampDoorHoldRearmSeconds)
                {
                    _movementClampDoorHoldDoorId = hitDoorId;
                    _movementClampDoorHoldStartedAt = Time.time;
                }

                if (Time.time - _movementClampDoorHoldStartedAt <= MovementWallClampDoorHoldMaxSeconds)
                {
                    Vector3 heldPosition = contactPosition;
                    // Height is kept from the current frame, so the hold only affects horizontal
                    // position.
                    heldPosition.y = currentPosition.y;
                    if (agent != null && agent.enabled && agent.isOnNavMesh)
                    {
                        // An assignment failure on nextPosition is caught and logged so the
                        // transform hold below still runs.
                        try
                        {
                            agent.nextPosition = heldPosition;
                        }
                        catch (Exception exception)
                        {
                            LogWarning("Movement wall clamp door hold skipped: " + exception.Message);
                        }
                    }

                    transform.position = heldPosition;
                    _lastMovementWallClampPosition = heldPosition;
                    PauseForSmartInteraction(MovementWallClampDoorHoldPauseSeconds);
                    if (Time.time >= _nextMovementWallClampLogAt && ShouldLog(BundyLogCategory.Movement, 1))
                    {
                        _nextMovementWallClampLogAt = Time.time + MovementWallClampDiagnosticIntervalSeconds;
                        LogDiagnostic(BundyLogCategory.Movement, 1,
                            "Movement wall clamp door hold: door=" + ColliderLabel(movementHit.collider) + ", " +
                            $"layer={movementHit.collider.gameObject.layer}, held={FormatVector(heldPosition)}.");
                    }
                    return;
                }
            }

            // The move is projected onto the wall plane. For example, a move of (1,0,1) against a
            // normal of (-1,0,0) slides as (0,0,1), while a head-on (1,0,0) gives zero.
            var slideDirection = Vector3.ProjectOnPlane(horizontalMove, normal);
            slideDirection.y = 0f;
            var acceptedPosition = contactPosition + slideDirection;
            acceptedPosition.y = currentPosition.y;

            int navAreaMask = agent != null ? agent.areaMask : NavMesh.AllAreas;
            // The navmesh snap is used only if the sample lies on the same side of the wall as the
            // contact point. If the sample is on the far side, the unsnapped slide position is
            // kept.
            if (NavMesh.SamplePosition(acceptedPosition, out NavMeshHit sampledNav, 1f, navAreaMask))
            {
                if (IsNearSideNavSample(contactPosition, sampledNav.position))
                {
                    acceptedPosition = sampledNav.position;
                }
            }
            else
            {
                // If there is no navmesh near the slide target, it falls back to the contact point
                // with a slightly wider 1.25 m sample.
                acceptedPosition = contactPosition;
                acceptedPosition.y = currentPosition.y;
                if (NavMesh.SamplePosition(acceptedPosition, out sampledNav, 1.25f, navAreaMask) && IsNearSideNavSample(contactPosition, sampledNav.position))
                {
                    acceptedPosition = sampledNav.position;
                }
            }

            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                try
                {
                    agent.nextPosition = acceptedPosition;
                }
                catch (Exception exception)
                {
                    LogWarning("Movement wall clamp slide skipped: " + exception.Message);
                }
            }

            transform.position = acceptedPosition;
            _lastMovementWallClampPosition = acceptedPosition;
            if (CanResolveChainsawWallImpact())
            {
                bool hasSnappedImpactPoint = TryGetCastHitSurface(movementHit, castOrigin, moveDirection, castDistance,
                    out Vector3 snappedImpactPoint, out Vector3 snappedImpactNormal);
                ResolveChainsawWallImpact(hasSnappedImpactPoint ? snappedImpactPoint : castOrigin,
                    hasSnappedImpactPoint && snappedImpactNormal.sqrMagnitude > 0.001f ? snappedImpactNormal : -moveDirection,
                    movementHit.collider, "movement wall clamp", hasSnappedImpactPoint);
            }
            // Slide diagnostics are limited to one per diagnostic interval.
            if (Time.time >= _nextMovementWallClampLogAt)
            {
                _nextMovementWallClampLogAt = Time.time + MovementWallClampDiagnosticIntervalSeconds;
                LogDiagnostic(
                    "Movement wall clamp slide: " +
                    $"collider={ColliderLabel(movementHit.collider)}, from={FormatVector(previousPosition)}, " +
                    $"attempted={FormatVector(currentPosition)}, slid={FormatVector(acceptedPosition)}.");
            }
        }

        /// <summary>
        /// Clearing the flag makes the next clamp call re-seed its baseline instead of comparing
        /// against an old position.
        /// </summary>
        private void ResetMovementWallClampTracker()
        {
            _hasLastMovementWallClampPosition = false;
            _lastMovementWallClampPosition = transform.position;
        }

        /// <summary>
        /// A linecast at chest height (0.9 m up) from the contact point to the navmesh sample. Any
        /// world hit between them means the sample is behind geometry.
        /// </summary>
        private bool IsNearSideNavSample(Vector3 contactPosition, Vector3 samplePosition)
        {
            Vector3 chestOffset = Vector3.up * 0.9f;
            return !Physics.Linecast(contactPosition + chestOffset, samplePosition + chestOffset, GetWorldCollisionMask(), QueryTriggerInteraction.Ignore);
        }

        private bool IsBundyMovementBlockingSurface(RaycastHit hit)
        {
            if (hit.collider == null)
            {
                return false;
            }

            // Treat floor-like hits as non-blocking movement surfaces.
            if (hit.normal.y > ChainsawWallImpactMaxVerticalNormal)
            {
                return false;
            }

            return IsBundyMovementBlockingCollider(hit.collider);
        }

        /// <summary>
        /// Triggers, scan-node helper objects, the creature's own children, players, enemies and
        /// grabbable items never block. Any other collider does.
        /// </summary>
        private bool IsBundyMovementBlockingCollider(Collider collider)
        {
            if (collider == null)
            {
                return false;
            }

            if (collider.isTrigger || IsNonBlockingUtilityCollider(collider))
            {
                return false;
            }

            Transform hitTransform = collider.transform;
            if (hitTransform == null || hitTransform.IsChildOf(transform))
            {
                return false;
            }

            return collider.GetComponentInParent<PlayerControllerB>() == null
                && collider.GetComponentInParent<EnemyAI>() == null
                && collider.GetComponentInParent<GrabbableObject>() == null;
        }

        /// <summary>
        /// Walks from the collider up through all its parents and matches any name containing
        /// "ScanNode", ignoring case.
        /// </summary>
        private static bool IsNonBlockingUtilityCollider(Collider collider)
        {
            if (collider == null)
            {
                return false;
            }

            for (Transform current = collider.transform; current != null; current = current.parent)
            {
                string name = current.name ?? string.Empty;
                if (name.IndexOf("ScanNode", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Clears all movement intent, switches to the idle behaviour state, and, if the agent is
        /// on the navmesh, stops it and discards its path.
        /// </summary>
        private void StopMovement()
        {
            StopPursuitSearchIfActive();
            moveTowardsDestination = false;
            movingTowardsTargetPlayer = false;
            _locomotionIntentHoldUntil = 0f;
            SetLocalBehaviourState(BehaviourStateIdle);
            if (agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return;
            }

            agent.isStopped = true;
            agent.ResetPath();
        }

        /// <summary>
        /// Stops the agent but keeps its path and the behaviour state, so movement can resume
        /// toward the same destination.
        /// </summary>
        private void HoldAgentWithoutReset()
        {
            moveTowardsDestination = false;
            movingTowardsTargetPlayer = false;
            if (agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return;
            }

            agent.isStopped = true;
        }

        private void RunBaseAIIntervalIfSafe()
        {
            if (agent == null)
            {
                return;
            }

            // The base interval is skipped while the creature wants to move but its enabled agent
            // is off the navmesh.
            if (moveTowardsDestination && agent.enabled && !agent.isOnNavMesh)
            {
                return;
            }

            base.DoAIInterval();
        }

        /// <summary>
        /// Changes the behaviour state locally only. Out-of-range indices are ignored, and
        /// re-selecting the current state with a non-null state object changes nothing, so
        /// previousBehaviourStateIndex stays unchanged.
        /// </summary>
        private void SetLocalBehaviourState(int stateIndex)
        {
            EnsureInstanceBehaviourStates();
            if (stateIndex < 0 || stateIndex >= enemyBehaviourStates.Length)
            {
                return;
            }

            if (currentBehaviourStateIndex == stateIndex && currentBehaviourState != null)
            {
                return;
            }

            previousBehaviourStateIndex = currentBehaviourStateIndex;
            currentBehaviourStateIndex = stateIndex;
            currentBehaviourState = enemyBehaviourStates[stateIndex];
        }

        private void SetMotionStateIfChanged(int motionState)
        {
            // While idle demotion is active, walk and run requests are saved as pending instead of
            // applied, and the demotion restores them later.
            if (UsesObservedVelocityIdleDemotion && _observedVelocityIdleDemotionActive && IsDirectionalLocomotionMotionState(motionState))
            {
                _pendingObservedVelocityMotionState = motionState;
                return;
            }

            if (_lastMotionState == motionState)
            {
                return;
            }

            // Without an animator, _lastMotionState is not updated, so the same state passes the
            // change check again on every call.
            if (creatureAnimator == null)
            {
                SetMotionState(motionState);
                return;
            }

            _lastMotionState = motionState;
            SetMotionState(motionState);
            LogInfo(BundyLogCategory.Anim, 2, $"MotionState={motionState} ({MotionStateName(motionState)}).");
        }
    }
}
