/*
 * Moves the creature and keeps its paired-finisher pose and inside/outside state consistent.
 * During a paired finisher it measures the flattened pelvis-to-pelvis spacing, records a baseline,
 * and nudges a shared pin pushed to the victim so that spacing is held. While hunting, it smooths
 * the target's planar velocity to lead destinations and routes through smart pathing, entrance
 * teleports or internal teleports, each followed by a short agent hold. When no complete path
 * reaches a pursuit point, a fallback search runs across calls under a candidate and time budget,
 * keeping its cursor and best result in shared fields. A confident inside/outside inference that
 * disagrees with the flag swaps the AI node set and clears pursuit caches.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Facility.Elevators;

namespace TelviVia.Escalations.Bundy.AI;

public abstract partial class BundyAIBase
{
    /// <summary>
    /// Each call measures the pelvis pair in the action's horizontal frame, captures a baseline
    /// after a delay, then shifts the pin toward that baseline at a capped speed and a capped total
    /// travel. The pin is handed to the victim through the bridge, and alignment ends when the
    /// lock, victim, self or bridge update is lost.
    /// </summary>
    private void MaintainPairedFinisherAlignment()
    {
        if (!_pairedFinisherAlignmentActive)
        {
            return;
        }

        PlayerControllerB? victim = _pairedFinisherAlignmentVictim;
        // Ending here keeps the pin from being pushed onto a victim who is dead or no longer
        // locked to this action.
        if (!_pairedActionRootLockActive || victim == null || victim.isPlayerDead || isEnemyDead)
        {
            EndPairedFinisherAlignment("lock or actor lost");
            return;
        }

        if (_pairedFinisherAttackerPelvis == null || _pairedFinisherVictimPelvis == null)
        {
            // The recursive bone search runs at most once per retry interval, and only for the
            // bone that is still missing.
            if (Time.time >= _pairedFinisherPelvisRetryAt)
            {
                _pairedFinisherPelvisRetryAt = Time.time + PairedFinisherPelvisRetryInterval;
                if (_pairedFinisherAttackerPelvis == null)
                {
                    _pairedFinisherAttackerPelvis = ResolveAttackerPelvis();
                }

                if (_pairedFinisherVictimPelvis == null)
                {
                    _pairedFinisherVictimPelvis = ResolveVictimPelvis(victim);
                }
            }
        }

        if (_pairedFinisherAttackerPelvis == null || _pairedFinisherVictimPelvis == null)
        {
            // The flag limits the warning to one per alignment. Nothing is pushed to the victim,
            // so the pair stays at whatever entry pin it already has.
            if (!_pairedFinisherAlignmentBonesWarned)
            {
                _pairedFinisherAlignmentBonesWarned = true;
                LogWarning(
                    "Paired finisher alignment disabled for this action: pelvis bones unresolved " +
                    $"(attacker={_pairedFinisherAttackerPelvis != null}, victim={_pairedFinisherVictimPelvis != null}), " +
                    $"victim={PlayerLabel(victim)}, action='{_pairedFinisherAlignmentActionId ?? "<none>"}'. " +
                    "The pair keeps the fixed entry pin.");
            }

            return;
        }

        // The frame comes from the root lock rotation flattened to the ground; a rotation facing
        // almost straight up or down leaves no usable horizontal forward, so this call does
        // nothing.
        Vector3 actionForward = _pairedActionRootRotation * Vector3.forward;
        actionForward.y = 0f;
        if (actionForward.sqrMagnitude < 0.0001f)
        {
            return;
        }

        actionForward.Normalize();
        // Cross(up, forward) gives the horizontal right axis; with forward +Z it is +X.
        Vector3 actionRight = Vector3.Cross(Vector3.up, actionForward);
        Vector3 attackerPelvis = FlattenPairedFinisherPoint(_pairedFinisherAttackerPelvis.position);
        Vector3 victimPelvis = FlattenPairedFinisherPoint(_pairedFinisherVictimPelvis.position);
        // Non-finite positions are skipped so NaN or Infinity never reaches the stored pin.
        if (!IsFinite(attackerPelvis) || !IsFinite(victimPelvis))
        {
            return;
        }

        Vector3 pairVector = victimPelvis - attackerPelvis;
        // The pair vector is split into along-action and sideways parts: attacker at (0,0,0),
        // victim at (0.3,0,1.2) and forward +Z give forward 1.2 and lateral 0.3.
        float measuredForwardSeparation = Vector3.Dot(pairVector, actionForward);
        float measuredLateral = Vector3.Dot(pairVector, actionRight);
        if (!_pairedFinisherAlignmentBaselineCaptured)
        {
            // Until the delay has passed, no baseline exists and the call returns before the
            // bridge update, so the animation settles before its spacing is recorded.
            if (Time.time - _pairedFinisherAlignmentStartedAt < PairedFinisherAlignmentBaselineDelay)
            {
                return;
            }

            _pairedFinisherAlignmentBaselineCaptured = true;
            // Forward spacing is raised to the floor value while lateral spacing is kept as
            // measured, so a pair that starts overlapping is pushed apart to the floor.
            _pairedFinisherAlignmentTargetForward = Mathf.Max(measuredForwardSeparation, PairedFinisherMinPairSeparation);
            _pairedFinisherAlignmentTargetLateral = measuredLateral;
            LogPairedFinisherSeparation("baseline", measuredForwardSeparation);
        }

        // The error is the world-space shift that would restore the baseline. For example, a
        // target of 1.0 with a measured 0.8 and matching lateral gives 0.2 along forward.
        Vector3 error =
            actionForward * (_pairedFinisherAlignmentTargetForward - measuredForwardSeparation) +
            actionRight * (_pairedFinisherAlignmentTargetLateral - measuredLateral);
        float errorMagnitude = error.magnitude;
        // Inside the dead zone the pin does not move, but it is still re-sent to the victim below.
        if (errorMagnitude > PairedFinisherAlignmentDeadZone)
        {
            // Move the shared fixed pin at 2.5 m/s. Do not scale by error size.
            float maxStep = PairedFinisherAlignmentMaxSpeed * Mathf.Max(0f, Time.deltaTime);
            // The step length is the smaller of the error and speed times deltaTime. With a 0.05 m
            // step and a 0.2 m error, the correction is the error scaled by 0.25; a 0.03 m error
            // is applied in full.
            Vector3 correction = errorMagnitude > maxStep ? error * (maxStep / errorMagnitude) : error;
            Vector3 desiredPin = _pairedFinisherAlignmentPin + correction;
            // Total horizontal travel from the entry origin is clamped to the maximum, so repeated
            // small corrections cannot walk the pair away. The pin's height always stays at the
            // origin's height.
            Vector3 travel = desiredPin - _pairedFinisherAlignmentOrigin;
            travel.y = 0f;
            if (travel.magnitude > PairedFinisherAlignmentMaxTotal)
            {
                travel = travel.normalized * PairedFinisherAlignmentMaxTotal;
            }

            _pairedFinisherAlignmentPin = new Vector3(
                _pairedFinisherAlignmentOrigin.x + travel.x,
                _pairedFinisherAlignmentOrigin.y,
                _pairedFinisherAlignmentOrigin.z + travel.z);
        }

        // A false result means the victim's paired lock is gone, so alignment stops instead of
        // pinning a free player.
        if (!BundyVictimInteractionsBridge.TryUpdateVictimPairedPose(victim, _pairedFinisherAlignmentPin))
        {
            EndPairedFinisherAlignment("victim lock gone");
            return;
        }

        UpdatePairedFinisherAlignmentDiagnostics(measuredForwardSeparation);
    }

    /// <summary>
    /// Logs separation once per quarter of the alignment duration. The stage is floor(elapsed /
    /// duration × 4) clamped to 0..3, so 2.1 s into a 4 s action gives stage 2 and logs "50%". Only
    /// stages above the last logged one are written, and durations of 0.01 s or less are skipped to
    /// avoid dividing by near zero.
    /// </summary>
    private void UpdatePairedFinisherAlignmentDiagnostics(float forwardSeparation)
    {
        if (_pairedFinisherAlignmentDuration <= 0.01f)
        {
            return;
        }

        int stage = Mathf.Clamp(
            Mathf.FloorToInt((Time.time - _pairedFinisherAlignmentStartedAt) /
                             _pairedFinisherAlignmentDuration * 4f),
            0,
            3);
        if (stage <= _pairedFinisherAlignmentStage)
        {
            return;
        }

        _pairedFinisherAlignmentStage = stage;
        LogPairedFinisherSeparation($"{stage * 25}%", forwardSeparation);
    }

    private void LogPairedFinisherSeparation(string phase, float measuredForwardSeparation)
    {
        PlayerControllerB? victim = _pairedFinisherAlignmentVictim;
        // -1 marks a distance that could not be measured because the victim or a bone is missing.
        float rootPlanar = victim == null
            ? -1f
            : Vector3.Distance(
                FlattenPairedFinisherPoint(transform.position),
                FlattenPairedFinisherPoint(victim.transform.position));
        float pelvisPlanar = _pairedFinisherAttackerPelvis != null &&
                             _pairedFinisherVictimPelvis != null
            ? Vector3.Distance(
                FlattenPairedFinisherPoint(_pairedFinisherAttackerPelvis.position),
                FlattenPairedFinisherPoint(_pairedFinisherVictimPelvis.position))
            : -1f;
        // Pin travel is measured horizontally from the entry origin, the same value the
        // total-travel clamp limits.
        Vector3 pinTravel = _pairedFinisherAlignmentPin - _pairedFinisherAlignmentOrigin;
        pinTravel.y = 0f;
        LogInfo(
            $"BundyFinisherSeparation {phase}: victim={PlayerLabel(victim)}, " +
            $"action='{_pairedFinisherAlignmentActionId ?? "<none>"}', " +
            $"target={_pairedFinisherAlignmentTargetForward:F3}m (floor={PairedFinisherMinPairSeparation:F2}m, " +
            $"baselined={_pairedFinisherAlignmentBaselineCaptured}), pelvisPlanar={pelvisPlanar:F3}m, " +
            $"forwardComponent={measuredForwardSeparation:F3}m, rootPlanar={rootPlanar:F3}m, " +
            $"pinTravel={pinTravel.magnitude:F3}m {FormatVector(pinTravel)}, " +
            $"enabled={PairedFinisherAlignmentEnabled}.");
    }

    /// <summary>
    /// Takes the duration from the given action id, or else from a per-body finisher id with the
    /// index clamped to 0..2, so 5 becomes body2. The fallback id is tried only when the first
    /// lookup fails, and a found duration of 0.1 s or less falls through to the 4 s default.
    /// </summary>
    private float ResolvePairedFinisherAlignmentDuration(int bodyIndex, string pairedActionId)
    {
        if (TryResolveFinisherGoreAction(pairedActionId, out BundyPairedActionDefinition action) ||
            TryResolveFinisherGoreAction($"chainsaw.finisher.body{Mathf.Clamp(bodyIndex, 0, 2)}", out action))
        {
            if (action.duration > 0.1f)
            {
                return action.duration;
            }
        }

        return 4f;
    }

    private Transform? ResolveAttackerPelvis()
    {
        // The animator's hierarchy is searched first, then the creature's own hierarchy if the
        // bone is not found there.
        Transform? modelRoot = creatureAnimator != null
            ? creatureAnimator.transform
            : transform;
        return FindChildRecursive(modelRoot, "pelvis") ??
               FindChildRecursive(transform, "pelvis");
    }

    /// <summary>
    /// Looks up a child named "spine" under the victim; a null victim yields null without
    /// searching.
    /// </summary>
    private static Transform? ResolveVictimPelvis(PlayerControllerB victim)
    {
        if (victim == null)
        {
            return null;
        }

        return FindChildRecursive(victim.transform, "spine");
    }

    private static Vector3 FlattenPairedFinisherPoint(Vector3 point)
    {
        point.y = 0f;
        return point;
    }

    /// <summary>
    /// Keeps a smoothed horizontal velocity of the current hunt target for prediction. An unusable
    /// target clears the sample, so the next valid target starts from zero velocity with no jump
    /// across the gap.
    /// </summary>
    private void UpdateTrackedTargetMotion()
    {
        PlayerControllerB? target = GetCurrentHuntTarget();
        if (!IsReachableHuntTarget(target) || !CanUseLiveHuntTarget(target))
        {
            _hasTrackedTargetSample = false;
            _trackedTargetVelocity = Vector3.zero;
            return;
        }

        float now = Time.time;
        Vector3 position = target.transform.position;
        // Samples less than 1 ms apart are not turned into a velocity, which avoids dividing by a
        // tiny interval, but the position is still stored.
        if (_hasTrackedTargetSample && now > _lastTrackedTargetSampleAt + 0.001f)
        {
            float deltaTime = now - _lastTrackedTargetSampleAt;
            Vector3 sampledVelocity = (position - _lastTrackedTargetPosition) / deltaTime;
            sampledVelocity.y = 0f;
            // Exponential smoothing: new = old + 0.35 × (sample − old), so old (0,0,0) and sample
            // (4,0,0) give (1.4,0,0).
            _trackedTargetVelocity = Vector3.Lerp(_trackedTargetVelocity, sampledVelocity, 0.35f);
        }

        _lastTrackedTargetPosition = position;
        _lastTrackedTargetSampleAt = now;
        _hasTrackedTargetSample = true;
    }

    /// <summary>
    /// Leads the target by velocity × leadTime, capped at maxLeadDistance but never below 0.5 m. At
    /// 5 m/s with 0.6 s of lead and a 2 m cap, a 3 m lead becomes 2 m. A slow target gets no lead,
    /// and an unreachable predicted point falls back to the target's current position.
    /// </summary>
    private Vector3 PredictTargetPosition(PlayerControllerB target, float leadTime, float maxLeadDistance)
    {
        Vector3 predicted = target.transform.position;
        Vector3 velocity = _trackedTargetVelocity;
        velocity.y = 0f;
        if (velocity.sqrMagnitude > MovementWallClampMinDistance)
        {
            predicted += Vector3.ClampMagnitude(velocity * Mathf.Max(0f, leadTime), Mathf.Max(0.5f, maxLeadDistance));
        }

        if (TryResolveNavigableDestination(predicted, out Vector3 navigable))
        {
            return navigable;
        }

        return target.transform.position;
    }

    /// <summary>
    /// The pending and no-route flags are reset first, so callers always see results from this
    /// call. With neither smart pathing nor an elevator available, or with the agent off the
    /// NavMesh, the call reports no route. The bridge is created once and then reused.
    /// </summary>
    private bool TryGetSmartDestination(Vector3 finalDestination, out Vector3 issuedDestination)
    {
        issuedDestination = Vector3.zero;
        _lastSmartPathPending = false;
        _lastSmartPathNoRoute = false;

        if ((!BundySmartPathingBridge.IsAvailable &&
             !AnimatedElevatorRideCoordinator.HasAvailableElevator()) ||
            agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            _lastSmartPathNoRoute = true;
            return false;
        }

        _smartPathing ??= new BundySmartPathingBridge();
        return _smartPathing.TrySetDestination(this, agent, finalDestination, ShouldAllowBoundarySmartLinks(finalDestination), out issuedDestination, out _lastSmartPathPending, out _lastSmartPathNoRoute);
    }

    /// <summary>
    /// Decides whether smart paths may use boundary links. The answer is cached and reused while
    /// the cache is fresh, the outside flag is unchanged and the destination has moved no more than
    /// the tolerance.
    /// </summary>
    private bool ShouldAllowBoundarySmartLinks(Vector3 finalDestination)
    {
        if (!SmartBoundaryLinkGateEnabled)
        {
            return true;
        }

        if (_hasBoundarySmartLinkCache &&
            Time.time <= _boundarySmartLinkCacheUntil &&
            _boundarySmartLinkCacheOutside == isOutside &&
            Vector3.Distance(finalDestination, _boundarySmartLinkCacheDestination) <= BoundarySmartLinkCacheMoveTolerance)
        {
            return _boundarySmartLinkCacheAllowed;
        }

        // The default is to allow, so a destination whose side cannot be inferred is not cut off.
        bool allowed = true;
        if (TryInferOutsideStateFromAINodes(
                finalDestination,
                out bool physicalOutside,
                out float _,
                out float _,
                out string _))
        {
            // Opposite side: boundary links are the legal route.
            allowed = physicalOutside != isOutside;
        }

        _hasBoundarySmartLinkCache = true;
        _boundarySmartLinkCacheAllowed = allowed;
        _boundarySmartLinkCacheOutside = isOutside;
        _boundarySmartLinkCacheDestination = finalDestination;
        _boundarySmartLinkCacheUntil = Time.time + BoundarySmartLinkCacheSeconds;
        return allowed;
    }

    /// <summary>
    /// Sends the agent straight to the point without a path check, sets tracking state and holds
    /// locomotion intent for 0.35 s. Nothing happens while the agent is missing, disabled or off
    /// the NavMesh.
    /// </summary>
    internal void IssueRawAgentDestination(Vector3 resolved)
    {
        if (agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return;
        }

        agent.isStopped = false;
        movingTowardsTargetPlayer = false;
        moveTowardsDestination = true;
        SetDestinationToPosition(resolved, checkForPath: false);
        HoldLocomotionIntent(0.35f);
        SetLocalBehaviourState(BehaviourStateTracking);
    }

    internal void PauseForSmartInteraction(float seconds)
    {
        // Max only extends an existing hold and never shortens it; negative durations count as
        // zero.
        _smartInteractionHoldUntil = Mathf.Max(_smartInteractionHoldUntil, Time.time + Mathf.Max(0f, seconds));
        HoldAgentWithoutReset();
    }

    /// <summary>
    /// The landing is resolved before anything is committed, so a failed exit lookup leaves the
    /// outside state and position untouched.
    /// </summary>
    internal bool TryUseSmartEntranceTeleport(EntranceTeleport entrance, string reason)
    {
        return TryResolveSmartEntranceLanding(entrance, reason, out Vector3 landing) &&
               CommitSmartEntranceTeleport(entrance, landing, reason);
    }

    private bool TryResolveSmartEntranceLanding(EntranceTeleport entrance, string reason, out Vector3 landing)
    {
        landing = Vector3.zero;
        if (entrance == null)
        {
            return false;
        }

        try
        {
            // The exit is looked up only when it is not already linked.
            if (entrance.exitScript == null && !entrance.FindExitPoint())
            {
                return false;
            }

            EntranceTeleport? exit = entrance.exitScript;
            if (exit == null)
            {
                return false;
            }

            Vector3 exitPoint = GetEntrancePoint(exit);
            // The landing is 0.75 m to the creature's right of the exit point, snapped to the
            // NavMesh within 10 m, or the raw point if nothing is found. Exceptions from the
            // entrance calls count as failure.
            Vector3 offset = transform.right * 0.75f;
            landing = ResolveNavMeshPosition(exitPoint + offset, 10f);
            return true;
        }
        catch (Exception ex)
        {
            LogWarning($"Smart entrance use skipped for {reason}: {ex.Message}");
            return false;
        }
    }

    private bool CommitSmartEntranceTeleport(EntranceTeleport entrance, Vector3 landing, string reason)
    {
        try
        {
            // Going through a building entrance means landing inside, so outside is false; the
            // other side lands outside.
            bool outside = !entrance.isEntranceToBuilding;

            // The door task ends, and the outside state and AI node set switch, before the warp,
            // so the creature arrives already using the new side's nodes.
            _doorOpener?.EndSwitchTaskForTeleport(reason);
            SetOutsideState(outside);
            WarpAgentTo(landing);
            BeginSmartEntranceSettlePause(reason);
            LogInfo($"Used smart entrance {entrance.entranceId} for {reason}; outside={outside}, target={FormatVector(landing)}.");
            return true;
        }
        catch (Exception ex)
        {
            LogWarning($"Smart entrance use skipped for {reason}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Snaps the target point to the NavMesh within 8 m, or uses it as is, then warps and holds for
    /// 0.25 s. Any non-null target returns true.
    /// </summary>
    internal bool TryUseSmartInternalTeleport(Transform target)
    {
        if (target == null)
        {
            return false;
        }

        Vector3 safePoint = ResolveNavMeshPosition(target.position, 8f);
        _doorOpener?.EndSwitchTaskForTeleport("internal smart teleport");
        WarpAgentTo(safePoint);
        PauseForSmartInteraction(0.25f);
        LogInfo($"Used smart internal teleport to {FormatVector(safePoint)}.");
        return true;
    }

    private void BeginSmartEntranceSettlePause(string reason)
    {
        PauseForSmartInteraction(SmartEntrancePostTeleportSettleSeconds);
        // The settle deadline is stored apart from the interaction hold, so the end log fires on
        // its own deadline even if the hold is later extended.
        _smartEntranceSettleUntil = Time.time + SmartEntrancePostTeleportSettleSeconds;
        _smartEntranceSettleLogPending = true;
        LogInfo($"Smart entrance settle start: reason={reason}, hold={0.75f:F2}s, position={FormatVector(transform.position)}.");
    }

    /// <summary>
    /// Writes the settle end log once, on the first call at or after the deadline.
    /// </summary>
    private void MaybeLogSmartEntranceSettleComplete()
    {
        if (!_smartEntranceSettleLogPending || Time.time < _smartEntranceSettleUntil)
        {
            return;
        }

        _smartEntranceSettleLogPending = false;
        LogInfo($"Smart entrance settle end: position={FormatVector(transform.position)}.");
    }

    private void WarpAgentTo(Vector3 target)
    {
        bool warped = false;
        if (agent != null && agent.enabled)
        {
            try
            {
                if (agent.isOnNavMesh)
                {
                    // The path is cleared before warping so the agent does not resume the route it
                    // had before the teleport.
                    agent.ResetPath();
                    agent.isStopped = false;
                    warped = agent.Warp(target);
                }
            }
            catch (Exception ex)
            {
                LogWarning($"Smart warp skipped: {ex.Message}");
            }
        }

        // The transform is set even when the warp failed or the agent is off the NavMesh, so the
        // model is always at the target; NavMesh recovery then runs only when no warp happened.
        transform.position = target;
        if (!warped)
        {
            TryRecoverAgentOntoNavMesh();
        }
    }

    private void SetOutsideState(bool outside)
    {
        try
        {
            // If SetEnemyOutside throws, the exception is swallowed; isOutside is assigned
            // afterward in every case, so the flag always matches the requested side.
            SetEnemyOutside(outside);
        }
        catch
        {
            isOutside = outside;
        }

        isOutside = outside;

        if (RoundManager.Instance == null)
        {
            return;
        }

        // The AI node set is replaced only with a non-empty filtered list; otherwise the current
        // nodes are kept.
        GameObject[] nodes = FilterValidNavigationNodes(outside
            ? RoundManager.Instance.outsideAINodes
            : RoundManager.Instance.insideAINodes);
        if (nodes != null && nodes.Length > 0)
        {
            allAINodes = nodes;
        }
    }

    /// <summary>
    /// Acts only on a confident inference that disagrees with the flag. It then stops any pursuit
    /// search, allows a new one at once and drops both path caches, since they were built for the
    /// other side.
    /// </summary>
    private void ReconcileOutsideStateWithPhysicalPosition()
    {
        if (!TryInferOutsideStateFromAINodes(
                transform.position,
                out bool physicalOutside,
                out float insideDistance,
                out float outsideDistance,
                out string source))
        {
            return;
        }

        if (physicalOutside == isOutside)
        {
            return;
        }

        bool oldOutside = isOutside;
        SetOutsideState(physicalOutside);
        StopPursuitSearchIfActive();
        _nextPursuitSearchAllowedAt = 0f;
        _hasCompletePathCache = false;
        _hasPursuitFallbackCache = false;

        LogInfo(
            $"Reconciled Bundy outside state from physical position: {oldOutside} -> {physicalOutside}; " +
            $"SetEnemyOutside({physicalOutside}); source={source}, insideNode={FormatMeters(insideDistance)}, " +
            $"outsideNode={FormatMeters(outsideDistance)}, position={FormatVector(transform.position)}.");
    }

    /// <summary>
    /// Guesses the side from the distance to the nearest inside and nearest outside AI nodes. If no
    /// guess is made, physicalOutside keeps the current flag.
    /// </summary>
    private bool TryInferOutsideStateFromAINodes(
        Vector3 position,
        out bool physicalOutside,
        out float insideDistance,
        out float outsideDistance,
        out string source)
    {
        physicalOutside = isOutside;
        source = "none";

        GameObject[] insideNodes = GetPhysicalStateAINodes(outside: false);
        GameObject[] outsideNodes = GetPhysicalStateAINodes(outside: true);
        bool hasInside = TryGetNearestAINodeDistance(insideNodes, position, out insideDistance);
        bool hasOutside = TryGetNearestAINodeDistance(outsideNodes, position, out outsideDistance);
        if (!hasInside && !hasOutside)
        {
            return false;
        }

        if (hasInside && hasOutside)
        {
            // With both sets present, the nearer node must be within the maximum distance and
            // closer by more than 6 m. For example, inside 3 and outside 12 means inside, while
            // inside 5 and outside 9 is ambiguous and returns false.
            if (Mathf.Min(insideDistance, outsideDistance) > OutsideStateAINodeMaxDistance)
            {
                return false;
            }

            if (insideDistance + 6f < outsideDistance)
            {
                physicalOutside = false;
                source = "nearest inside AINode";
                return true;
            }

            if (outsideDistance + 6f < insideDistance)
            {
                physicalOutside = true;
                source = "nearest outside AINode";
                return true;
            }

            return false;
        }

        // With only one set found, its nearest node must still be within the maximum distance.
        if (hasInside && insideDistance <= OutsideStateAINodeMaxDistance)
        {
            physicalOutside = false;
            source = "inside AINodes only";
            return true;
        }

        if (hasOutside && outsideDistance <= OutsideStateAINodeMaxDistance)
        {
            physicalOutside = true;
            source = "outside AINodes only";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Uses the round's node list for that side, or nodes found by tag when that list is missing or
    /// filters down to empty.
    /// </summary>
    private static GameObject[] GetPhysicalStateAINodes(bool outside)
    {
        GameObject[] nodes = Array.Empty<GameObject>();
        if (RoundManager.Instance != null)
        {
            nodes = FilterValidNavigationNodes(outside
                ? RoundManager.Instance.outsideAINodes
                : RoundManager.Instance.insideAINodes);
        }

        if (nodes == null || nodes.Length == 0)
        {
            nodes = FilterValidNavigationNodes(FindNavigationNodesByTag(outside));
        }

        return nodes;
    }

    /// <summary>
    /// Null entries are skipped; an array of nothing but nulls returns false with distance left at
    /// infinity.
    /// </summary>
    private static bool TryGetNearestAINodeDistance(GameObject[] nodes, Vector3 position, out float distance)
    {
        distance = float.PositiveInfinity;
        if (nodes == null || nodes.Length == 0)
        {
            return false;
        }

        for (int i = 0; i < nodes.Length; i++)
        {
            GameObject? node = nodes[i];
            if (node == null)
            {
                continue;
            }

            float nodeDistance = Vector3.Distance(position, node.transform.position);
            if (nodeDistance < distance)
            {
                distance = nodeDistance;
            }
        }

        return !float.IsPositiveInfinity(distance);
    }

    private static string FormatMeters(float distance)
    {
        return float.IsPositiveInfinity(distance) ? "none" : $"{distance:F1}m";
    }

    /// <summary>
    /// Returns the nearest NavMesh point within maxDistance, or the origin unchanged when sampling
    /// fails.
    /// </summary>
    private static Vector3 ResolveNavMeshPosition(Vector3 origin, float maxDistance)
    {
        if (NavMesh.SamplePosition(origin, out NavMeshHit hit, maxDistance, NavMesh.AllAreas))
        {
            return hit.position;
        }

        return origin;
    }

    private static Vector3 GetEntrancePoint(EntranceTeleport entrance)
    {
        if (entrance == null)
        {
            return Vector3.zero;
        }

        return entrance.entrancePoint != null ? entrance.entrancePoint.position : entrance.transform.position;
    }
    /// <summary>
    /// True when the living target lies more than about 101.5° from forward on the horizontal plane
    /// (dot &lt; -0.2). A target within about 3 cm horizontally never counts as behind.
    /// </summary>
    private bool IsPlayerBehindBundy(PlayerControllerB target)
    {
        if (!IsLivingPlayer(target))
        {
            return false;
        }

        Vector3 toTarget = target.transform.position - transform.position;
        toTarget.y = 0f;
        if (toTarget.sqrMagnitude < 0.001f)
        {
            return false;
        }

        return Vector3.Dot(transform.forward, toTarget.normalized) < -0.2f;
    }

    /// <summary>
    /// Snaps to the NavMesh within 3.25 m, keeping the raw point when no sample is found, then
    /// requires a complete path. Without an enabled agent the point is accepted unchanged.
    /// </summary>
    private bool TryResolveNavigableDestination(Vector3 desired, out Vector3 resolved)
    {
        resolved = desired;
        if (agent == null || !agent.enabled)
        {
            return true;
        }

        if (NavMesh.SamplePosition(desired, out NavMeshHit hit, 3.25f, NavMesh.AllAreas))
        {
            resolved = hit.position;
        }

        if (!TryCalculateCompletePath(resolved, out NavMeshPath path))
        {
            return false;
        }

        if (DebugLogs && path.corners != null && path.corners.Length > 1)
        {
            Vector3 next = path.corners[Mathf.Min(1, path.corners.Length - 1)];
            Debug.DrawLine(transform.position + Vector3.up * 0.1f, next + Vector3.up * 0.1f, Color.green, 0.3f, false);
        }

        return true;
    }

    /// <summary>
    /// Tries, in order, a direct complete path, a cached result, one budgeted slice of the fallback
    /// search, a continuation point and finally the raw point marked pending. A direct or cached
    /// success cancels any running search.
    /// </summary>
    private PursuitReachabilityStatus TryResolveReachablePursuitDestination(
        PlayerControllerB target,
        Vector3 desired,
        out Vector3 resolved,
        out string navigationMode)
    {
        navigationMode = "direct";
        if (TryResolveNavigableDestination(desired, out resolved))
        {
            CancelPursuitFallbackSearch();
            return PursuitReachabilityStatus.Resolved;
        }

        if (TryUseCachedReachablePursuitDestination(target, desired, out bool reachable, out resolved, out navigationMode))
        {
            CancelPursuitFallbackSearch();
            return reachable
                ? PursuitReachabilityStatus.Resolved
                : PursuitReachabilityStatus.Blocked;
        }

        // An unreachable desired/head point is a normal pursuit condition.
        EnsurePursuitFallbackSearch(target, desired);
        PursuitReachabilityStatus searchStatus = AdvancePursuitFallbackSearch(out resolved, out navigationMode);
        if (searchStatus == PursuitReachabilityStatus.Resolved ||
            searchStatus == PursuitReachabilityStatus.Blocked)
        {
            return searchStatus;
        }

        if (TryGetPursuitFallbackContinuation(out resolved, out navigationMode))
        {
            return PursuitReachabilityStatus.PendingWithContinuation;
        }

        resolved = desired;
        navigationMode = "direct:search-pending";
        return PursuitReachabilityStatus.Pending;
    }

    /// <summary>
    /// A search already running for the same target on the same side is kept and only re-aimed. Any
    /// other case restarts it, beginning near the target when the target is live and near the
    /// desired point otherwise.
    /// </summary>
    private void EnsurePursuitFallbackSearch(PlayerControllerB target, Vector3 desired)
    {
        Vector3 cacheTargetPosition = GetPursuitCacheTargetPosition(target, desired);
        if (_pursuitFallbackSearchActive &&
            _pursuitFallbackSearchOutside == isOutside &&
            _pursuitFallbackSearchTarget == target)
        {
            // Track the moving point without discarding work already spent on this search.
            _pursuitFallbackSearchTargetPosition = cacheTargetPosition;
            _pursuitFallbackSearchDesired = desired;
            return;
        }

        CancelPursuitFallbackSearch();
        _pursuitFallbackSearchStartedAt = Time.time;
        _pursuitFallbackSearchActive = true;
        _pursuitFallbackSearchOutside = isOutside;
        _pursuitFallbackSearchTarget = target;
        _pursuitFallbackSearchTargetPosition = cacheTargetPosition;
        _pursuitFallbackSearchDesired = desired;
        BeginPursuitFallbackSearchStage(
            target != null && CanUseLiveHuntTarget(target)
                ? PursuitFallbackSearchStage.TargetApproach
                : PursuitFallbackSearchStage.DesiredApproach);
    }

    /// <summary>
    /// Each stage starts with fresh cursors and no best candidate. Node lists are fetched only for
    /// the AI-node stage.
    /// </summary>
    private void BeginPursuitFallbackSearchStage(PursuitFallbackSearchStage stage)
    {
        _pursuitFallbackSearchStage = stage;
        _pursuitFallbackSearchRadiusIndex = 0;
        _pursuitFallbackSearchAngleIndex = 0;
        _pursuitFallbackSearchNodeIndex = 0;
        _pursuitFallbackSearchNodes = stage == PursuitFallbackSearchStage.AiNodes
            ? GetNavigationNodesForTarget(_pursuitFallbackSearchTarget)
            : null;
        _pursuitFallbackSearchBestCost = float.PositiveInfinity;
        _pursuitFallbackSearchBestPoint = _pursuitFallbackSearchDesired;
        _pursuitFallbackSearchBestMode = "none";
        _pursuitFallbackSearchFound = false;
    }

    /// <summary>
    /// Evaluates at most PursuitFallbackCandidatesPerInterval candidates per call and stops earlier
    /// when the stopwatch budget expires, then resumes from the saved cursor on the next call. The
    /// stages run TargetApproach, then DesiredApproach, then AiNodes. A ring stage that found any
    /// candidate finishes without trying later stages, and stage switches do not count toward the
    /// limit.
    /// </summary>
    private PursuitReachabilityStatus AdvancePursuitFallbackSearch(
        out Vector3 resolved,
        out string navigationMode)
    {
        resolved = _pursuitFallbackSearchDesired;
        navigationMode = "direct:search-pending";
        if (!_pursuitFallbackSearchActive)
        {
            return PursuitReachabilityStatus.Pending;
        }

        long startedAt = System.Diagnostics.Stopwatch.GetTimestamp();
        int evaluated = 0;
        while (evaluated < PursuitFallbackCandidatesPerInterval)
        {
            switch (_pursuitFallbackSearchStage)
            {
                case PursuitFallbackSearchStage.DesiredApproach:
                case PursuitFallbackSearchStage.TargetApproach:
                    if (_pursuitFallbackSearchRadiusIndex >= PursuitFallbackSearchRadii.Length)
                    {
                        if (_pursuitFallbackSearchFound)
                        {
                            string mode = _pursuitFallbackSearchStage == PursuitFallbackSearchStage.TargetApproach
                                ? "target-approach:"
                                : "desired-approach:";
                            return CompletePursuitFallbackSearch(
                                true,
                                _pursuitFallbackSearchBestPoint,
                                mode + _pursuitFallbackSearchBestMode,
                                out resolved,
                                out navigationMode);
                        }

                        BeginPursuitFallbackSearchStage(
                            _pursuitFallbackSearchStage == PursuitFallbackSearchStage.TargetApproach
                                ? PursuitFallbackSearchStage.DesiredApproach
                                : PursuitFallbackSearchStage.AiNodes);
                        continue;
                    }

                    EvaluateNextPursuitFallbackRingCandidate();
                    evaluated++;
                    break;

                case PursuitFallbackSearchStage.AiNodes:
                    // A missing node list ends the stage at once; if nothing was found anywhere,
                    // the search reports blocked at the desired point.
                    if (_pursuitFallbackSearchNodes == null ||
                        _pursuitFallbackSearchNodeIndex >= _pursuitFallbackSearchNodes.Length)
                    {
                        if (_pursuitFallbackSearchFound)
                        {
                            return CompletePursuitFallbackSearch(
                                true,
                                _pursuitFallbackSearchBestPoint,
                                "ai-node:" + _pursuitFallbackSearchBestMode,
                                out resolved,
                                out navigationMode);
                        }

                        return CompletePursuitFallbackSearch(
                            false,
                            _pursuitFallbackSearchDesired,
                            "blocked",
                            out resolved,
                            out navigationMode);
                    }

                    EvaluateNextPursuitFallbackNodeCandidate();
                    evaluated++;
                    break;

                default:
                    return PursuitReachabilityStatus.Pending;
            }

            if (PursuitFallbackBudgetExpired(startedAt))
            {
                break;
            }
        }

        return PursuitReachabilityStatus.Pending;
    }

    /// <summary>
    /// A zero radius takes one sample at the center; any other radius takes 16 samples 22.5° apart,
    /// so index 4 at radius 2 is 90° and gives offset (2,0,0). The cursor advances before any
    /// rejection, so early returns still make progress.
    /// </summary>
    private void EvaluateNextPursuitFallbackRingCandidate()
    {
        float radius = PursuitFallbackSearchRadii[_pursuitFallbackSearchRadiusIndex];
        int angleSteps = radius <= 0.01f ? 1 : 16;
        int currentAngleIndex = _pursuitFallbackSearchAngleIndex;
        AdvancePursuitFallbackRingCursor(angleSteps);

        float angle = angleSteps == 1 ? 0f : (360f / angleSteps) * currentAngleIndex;
        Vector3 offset = angleSteps == 1
            ? Vector3.zero
            : Quaternion.Euler(0f, angle, 0f) * Vector3.forward * radius;
        Vector3 center = _pursuitFallbackSearchStage == PursuitFallbackSearchStage.TargetApproach
            ? _pursuitFallbackSearchTargetPosition
            : _pursuitFallbackSearchDesired;
        Vector3 candidate = center + offset;
        float sampleRadius = radius <= 0.01f ? NavigationDirectSampleDistance : NavigationTargetApproachSampleDistance;
        if (!NavMesh.SamplePosition(candidate, out NavMeshHit sample, sampleRadius, NavMesh.AllAreas))
        {
            return;
        }

        // When the creature is still far from the center, a sample that would move it less than
        // the minimum progress is rejected.
        if (Vector3.Distance(transform.position, center) > StopDistance + NavigationTargetApproachMinProgress &&
            Vector3.Distance(transform.position, sample.position) < NavigationTargetApproachMinProgress)
        {
            return;
        }

        if (!TryCalculatePursuitFallbackPath(sample.position))
        {
            return;
        }

        float approachClearance = Vector3.Distance(sample.position, center);
        float pathLength = EstimatePathLength(_pursuitFallbackSearchPath);
        float verticalPenalty = _pursuitFallbackSearchTarget != null
            ? Mathf.Abs(sample.position.y - _pursuitFallbackSearchTarget.transform.position.y) * 0.4f
            : 0f;
        // Cost combines the sample's distance to the center weighted by
        // StrangerSightHeadFallbackHeight, a quarter of the path length, and 0.4 per metre of
        // height difference from the target. A strictly lower cost replaces the best, so ties keep
        // the earlier candidate.
        float cost =
            (approachClearance * StrangerSightHeadFallbackHeight) +
            (pathLength * 0.25f) +
            verticalPenalty;
        if (cost >= _pursuitFallbackSearchBestCost)
        {
            return;
        }

        _pursuitFallbackSearchBestCost = cost;
        _pursuitFallbackSearchBestPoint = sample.position;
        _pursuitFallbackSearchBestMode = $"r{radius:F1}/path{pathLength:F1}";
        _pursuitFallbackSearchFound = true;
    }

    /// <summary>
    /// Moves to the next angle, wrapping to angle 0 of the next radius after the last step; a
    /// radius index past the end tells the stage loop the ring stage is exhausted.
    /// </summary>
    private void AdvancePursuitFallbackRingCursor(int angleSteps)
    {
        _pursuitFallbackSearchAngleIndex++;
        if (_pursuitFallbackSearchAngleIndex < angleSteps)
        {
            return;
        }

        _pursuitFallbackSearchAngleIndex = 0;
        _pursuitFallbackSearchRadiusIndex++;
    }
}
