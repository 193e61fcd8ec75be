/*
 * Drives Bundy's pursuit when it cannot simply walk to its target. It uses a direct chase through
 * the agent's target-player navigation, a node search around the last known or desired position,
 * and, when the path stays blocked, an escalation to an entrance crossing or a warp to an unseen
 * node with a complete path to the destination. TryGetBlockedPursuitSeconds times one blocked
 * episode per target, and that duration feeds DescribeBlockedPursuitNextTier and
 * TryBlockedPursuitWarp. A warp sweep gathers and sorts candidates once, then tests a few per
 * call, keeping its cursor in fields across calls. The entrance fallback keeps its entrance and
 * timers in fields until a crossing or ClearBlockedEntranceFallback ends it, and no warp fires
 * while it is active.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using GameNetcodeStuff;

namespace TelviVia.Escalations.Bundy.AI;

public abstract partial class BundyAIBase : EnemyAI
{
    /// <summary>
    /// Chases the target through the agent's own target-player navigation and records the chase as
    /// Tracking with a walk or run motion. A dead target or an agent not ready for movement leaves
    /// every state untouched.
    /// </summary>
    private void MoveTowardTargetPlayerViaVanillaChase(PlayerControllerB target, float pathDistance)
    {
        if (!IsLivingPlayer(target) || !AgentReadyForMovement())
        {
            return;
        }

        // A direct chase supersedes any node search and any blocked-pursuit record for this
        // target, so the stall timer does not keep running while the path works.
        StopPursuitSearchIfActive();
        ClearBlockedPursuitTarget(target);

        // The forced post-attack walk overrides the distance rule, so Bundy runs only when that
        // walk is not forced and ShouldRunAtDistance agrees for the given path distance.
        bool run = !ShouldForcePostBasicAttackWalk(target) && ShouldRunAtDistance(target, pathDistance);
        ApplyGaitSpeed(run);
        agent.stoppingDistance = StopDistance;
        agent.angularSpeed = AgentAngularSpeedDegrees;
        // Max keeps any acceleration that is already higher than AgentAcceleration instead of
        // lowering it.
        agent.acceleration = Mathf.Max(agent.acceleration, AgentAcceleration);
        agent.isStopped = false;
        // The agent turns itself only when neither manual target facing nor manual pursuit
        // rotation is in use; otherwise rotation is left to other code.
        if (!UsesManualTargetFacing)
        {
            agent.updateRotation = !ManualPursuitControlsAgentRotation;
        }
        else
        {
            agent.updateRotation = false;
        }
        targetPlayer = target;
        moveTowardsDestination = true;
        SetMovingTowardsTargetPlayer(target);
        NavigateTowardsTargetPlayer();
        // Holds the locomotion intent for 0.4 s, so movement that was just issued is not read as
        // idle right away.
        HoldLocomotionIntent(0.4f);
        SetLocalBehaviourState(BehaviourStateTracking);
        SetMotionStateIfChanged(run ? BundyAnimatorParams.MotionRun : BundyAnimatorParams.MotionWalk);
        // The last argument is true only when manual target facing is off.
        TryPlayPursuitTurnClip(target, pathDistance, !UsesManualTargetFacing);

        // Throttled to one diagnostic per second through _nextCombatDebugAt, and only when
        // DebugLogs is on.
        if (DebugLogs && Time.time >= _nextCombatDebugAt)
        {
            _nextCombatDebugAt = Time.time + 1f;
            LogDiagnostic(
                BundyLogCategory.Movement,
                2,
                $"BundyCombatDest behavior={_currentCombatBehavior}, prev={_lastCombatBehavior}, " +
                $"atkCd={Mathf.Max(0f, _nextAttackAllowedAt - Time.time):F2}s, " +
                $"mvrWin={Mathf.Max(0f, _nextCombatBehaviorChangeAt - Time.time):F2}s, target={PlayerLabel(target)}, " +
                $"dest={FormatVector(destination)}, nav=vanilla-target-chase, distTarget={pathDistance:F2}, " +
                $"distDest={Vector3.Distance(transform.position, destination):F2}");
        }
    }

    /// <summary>
    /// Starts a node search around the pursuit estimate, or keeps one running, and sets up walk or
    /// run movement for it. Returns true only when a search is running or was just started. It
    /// returns false on a dead target, an agent not ready, the search cooldown, no nodes, or no
    /// node candidate near the start.
    /// </summary>
    private bool StartOrContinuePursuitSearch(PlayerControllerB target, Vector3 desiredStart, string reason)
    {
        if (!IsLivingPlayer(target) || !AgentReadyForMovement())
        {
            return false;
        }

        // The failure cooldown set below blocks every retry until it expires.
        if (Time.time < _nextPursuitSearchAllowedAt)
        {
            return false;
        }

        // The return value is ignored here; allAINodes is checked right after this call.
        GetNavigationNodesForTarget(target);
        if (allAINodes is null || allAINodes.Length == 0)
        {
            return false;
        }

        // A remembered last known pursuit position takes priority over the caller's desired start.
        Vector3 searchStart = _hasLastKnownPursuitPosition ? _lastKnownPursuitPosition : desiredStart;
        if (!HasSearchNodeCandidateNear(searchStart, PursuitSearchWidth))
        {
            // With no node near the start, the search would have nothing to visit, so further
            // attempts are blocked for PursuitSearchFailureCooldownSeconds and any running search
            // is stopped.
            _nextPursuitSearchAllowedAt = Time.time + PursuitSearchFailureCooldownSeconds;
            StopPursuitSearchIfActive();
            LogWarning(
                $"Pursuit search skipped: no AI nodes within {55f:F0}m of start; " +
                $"target={PlayerLabel(target)}, reason={reason}, start={FormatVector(searchStart)}.");
            return false;
        }

        // A running search is kept unless its start has drifted more than
        // NavigationSearchRestartDistance from the new start. In that case it is stopped so the
        // block below starts it again at the new position.
        if (_pursuitSearch.inProgress &&
            Vector3.Distance(_pursuitSearch.currentSearchStartPosition, searchStart) > NavigationSearchRestartDistance)
        {
            StopSearch(_pursuitSearch);
        }

        if (!_pursuitSearch.inProgress)
        {
            // A fresh search gets randomized node order and may visit nodes outside line of sight,
            // with the pursuit width and precision.
            ResetPursuitSearchRoutine();
            _pursuitSearch.searchWidth = PursuitSearchWidth;
            _pursuitSearch.searchPrecision = PursuitSearchPrecision;
            _pursuitSearch.randomized = true;
            _pursuitSearch.onlySearchNodesInLOS = false;
            StartSearch(searchStart, _pursuitSearch);
            LogInfo($"Pursuit search started: target={PlayerLabel(target)}, reason={reason}, start={FormatVector(searchStart)}.");
        }

        // The run decision uses the straight-line distance to the search start, not to the player,
        // and the forced post-attack walk still overrides it.
        bool run = !ShouldForcePostBasicAttackWalk(target) && Vector3.Distance(transform.position, searchStart) > RunThreshold;
        ApplyGaitSpeed(run);
        agent.stoppingDistance = StopDistance;
        agent.angularSpeed = AgentAngularSpeedDegrees;
        agent.acceleration = Mathf.Max(agent.acceleration, AgentAcceleration);
        if (!UsesManualTargetFacing)
        {
            agent.updateRotation = !ManualPursuitControlsAgentRotation;
        }
        else
        {
            agent.updateRotation = false;
        }
        // isStopped is only written while the agent is on the NavMesh.
        if (agent.isOnNavMesh)
        {
            agent.isStopped = false;
        }
        targetPlayer = target;
        // movingTowardsTargetPlayer is cleared and moveTowardsDestination is set, so the agent
        // follows the search destination rather than the player.
        movingTowardsTargetPlayer = false;
        moveTowardsDestination = true;
        HoldLocomotionIntent(0.4f);
        SetLocalBehaviourState(BehaviourStateTracking);
        SetMotionStateIfChanged(run ? BundyAnimatorParams.MotionRun : BundyAnimatorParams.MotionWalk);
        return true;
    }

    /// <summary>
    /// Final step when a blocked pursuit has no recovery. A target on the other side hands over to
    /// the entrance fallback, which keeps the agent moving. Otherwise Bundy stops, goes idle, may
    /// restart stranger pings, and logs a throttled stall report.
    /// </summary>
    private void HandleUnrecoverableBlockedPursuit(
        PlayerControllerB? target,
        Vector3 pursuitDestination,
        string navigationReason,
        float blockedFor,
        bool targetSameSide,
        bool searchArmEligible,
        bool liveTarget)
    {
        // A living target across the boundary engages the entrance fallback;
        // otherwise any active fallback is cancelled.
        if (!IsLivingPlayer(target) || isOutside != target.isInsideFactory)
        {
            ClearBlockedEntranceFallback();
        }
        else if (TryEngageBlockedEntranceFallback(target))
        {
            // An engaged fallback now owns movement, so the stop and idle steps below must not
            // run.
            return;
        }

        StopMovement();
        // Without a live target, Bundy faces the pursuit destination instead.
        if (!liveTarget)
        {
            FaceActionPoint(pursuitDestination);
        }

        SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
        // A blocked Track on the assigned stranger target restarts the pings,
        // gated by its own re-ping cooldown rather than the log cooldown.
        bool restartedPings = false;
        if (_strangerTargetingActive
            && IsAssignedStrangerPursuitTarget(target)
            && _strangerPerceptionState == StrangerPerceptionState.Track
            && Time.time >= _nextBlockedPursuitRecoveryPingAt)
        {
            _nextBlockedPursuitRecoveryPingAt = Time.time + BlockedPursuitRecoveryPingIntervalSeconds;
            BeginStrangerPings("blocked pursuit destination -- re-anchoring on a fresh ping");
            restartedPings = true;
        }

        // Throttles the report to one per BlockedPursuitRecoveryLogIntervalSeconds, but a ping
        // restart always logs so each re-anchor is recorded.
        if (!restartedPings && Time.time < _nextBlockedPursuitRecoveryLogAt)
        {
            return;
        }

        _nextBlockedPursuitRecoveryLogAt = Time.time + BlockedPursuitRecoveryLogIntervalSeconds;
        LogWarning(
            $"[BundyPursuitStall] blocked pursuit destination with no recovery available: " +
            $"target={PlayerLabel(target)}, state={_strangerPerceptionState.ToString().ToUpperInvariant()}, " +
            $"dest={FormatVector(pursuitDestination)} ({Vector3.Distance(transform.position, pursuitDestination):F1}m), " +
            $"reason={navigationReason}, live={CanUseLiveHuntTarget(target)}, blockedFor={blockedFor:F0}s, " +
            $"next={DescribeBlockedPursuitNextTier(target, blockedFor, targetSameSide, searchArmEligible)}, " +
            $"searchCooldown={Mathf.Max(0f, _nextPursuitSearchAllowedAt - Time.time):F1}s, " +
            $"recovery={(restartedPings ? "re-pinged" : "none")}, " +
            $"entranceRoute={DescribeEntranceRouteRejections()}.");
    }

    /// <summary>
    /// Summarises the counters from the most recent entrance-route resolve: total candidates,
    /// direction matches, and the rejections for no exit script, no approach, and no complete path,
    /// plus whether the route came from cache. Before any resolve it reports not-attempted.
    /// </summary>
    private string DescribeEntranceRouteRejections()
    {
        if (!_entranceRouteResolveRan)
        {
            return "[not-attempted]";
        }

        return $"[total={_entranceRouteCandidates} enter={_entranceRouteDirectionMatched} " +
            $"noExit={_entranceRouteNoExitScript} noApproach={_entranceRouteNoApproach} " +
            $"noPath={_entranceRouteNoCompletePath} (cache={(_lastCrossingRouteFromCache ? "hit" : "miss")})]";
    }

    /// <summary>
    /// Names the tier a blocked pursuit will reach once its current gate
    /// elapses. The time math mirrors
    /// <see cref="BundyBlockedPursuitPolicy.RoamArmOpen"/> /
    /// <see cref="BundyBlockedPursuitPolicy.WarpDue"/>.
    /// </summary>
    private string DescribeBlockedPursuitNextTier(
        PlayerControllerB target,
        float blockedFor,
        bool targetSameSide,
        bool searchArmEligible)
    {
        // A target on the other side of the boundary is reported as handled by the boundary
        // failsafe, before any time gate is checked.
        if (!targetSameSide)
        {
            return "boundary failsafe (#317)";
        }

        bool searchPhase = _strangerTargetingActive
            && _strangerPerceptionState == StrangerPerceptionState.Search;

        // The roam gate applies only when the search arm is not eligible and the stranger state is
        // not Search. At blockedFor 4, for example, the text reads "roam in 6.0s".
        if (!searchArmEligible && !searchPhase
            && !BundyBlockedPursuitPolicy.RoamArmOpen(blockedFor, false, true))
        {
            return $"roam in {(10f - blockedFor):F1}s";
        }

        // A target at the ship with the hangar doors closed gets no warp tier at all.
        if (IsPlayerShelteredInClosedShip(target))
        {
            return "none (target sheltered in the closed ship)";
        }

        // At blockedFor 12, for example, the text reads "warp in 18.0s".
        if (!BundyBlockedPursuitPolicy.WarpDue(blockedFor, true, false))
        {
            return $"warp in {(30f - blockedFor):F1}s";
        }

        return "warp due";
    }

    /// <summary>
    /// Produces how long the current blocked episode for this target has lasted. Returns false,
    /// with zero, when the target is dead or is not the tracked blocked target. Calls that are not
    /// Blocked still advance an episode that is already running, so hold results keep the timer
    /// going.
    /// </summary>
    private bool TryGetBlockedPursuitSeconds(
        PlayerControllerB target,
        PursuitResolutionKind resolution,
        out float blockedFor)
    {
        blockedFor = 0f;
        if (!IsLivingPlayer(target))
        {
            return false;
        }

        float now = Time.time;
        // A gap longer than BlockedPursuitEpisodeGapSeconds since the last tick starts a new
        // episode. Without this, a stale start time would make a new stall look old enough to warp
        // at once.
        if (_blockedPursuitTarget == target
            && now - _blockedPursuitLastTickAt > BlockedPursuitEpisodeGapSeconds)
        {
            _blockedPursuitStartedAt = now;
            _blockedPursuitEpisodeSameSide = IsBlockedPursuitTargetSameSide(target);
            ResetBlockedPursuitEscalation();
        }

        // Only a Blocked resolution can begin tracking a target. The check below then rejects
        // every other target.
        if (resolution == PursuitResolutionKind.Blocked)
        {
            TrackBlockedPursuitTarget(target);
        }

        if (_blockedPursuitTarget != target)
        {
            return false;
        }

        // When the target changes between the same side and the other side, the episode restarts.
        // The two tiers are chosen differently, so time blocked on one side must not count toward
        // the other.
        bool sameSide = IsBlockedPursuitTargetSameSide(target);
        if (sameSide != _blockedPursuitEpisodeSameSide)
        {
            _blockedPursuitEpisodeSameSide = sameSide;
            _blockedPursuitStartedAt = now;
            ResetBlockedPursuitEscalation();
        }

        _blockedPursuitLastTickAt = now;
        blockedFor = BundyBlockedPursuitPolicy.BlockedSeconds(now, _blockedPursuitStartedAt, _lastActionExitAt);
        return true;
    }

    /// <summary>
    /// Same side means Bundy's outside flag differs from the target's inside flag: both outside
    /// (true vs false) or both inside (false vs true). A dead or null target is never on the same
    /// side.
    /// </summary>
    private bool IsBlockedPursuitTargetSameSide(PlayerControllerB target)
    {
        return IsLivingPlayer(target) && isOutside != target.isInsideFactory;
    }

    /// <summary>
    /// True when <paramref name="player"/> is at the ship and the hangar
    /// doors are closed.
    /// </summary>
    private bool IsPlayerShelteredInClosedShip(PlayerControllerB player)
    {
        // StartOfRound.Instance is null-checked before the door flag is read.
        return PlayerIsAtShip(player)
            && StartOfRound.Instance != null
            && StartOfRound.Instance.hangarDoorsClosed;
    }

    /// <summary>
    /// The three Hold kinds and Blocked all count as hold resolutions.
    /// </summary>
    private static bool IsPursuitHoldResolution(PursuitResolutionKind resolution)
    {
        return resolution == PursuitResolutionKind.HoldThreshold
            || resolution == PursuitResolutionKind.HoldSmartPending
            || resolution == PursuitResolutionKind.HoldFallbackPending
            || resolution == PursuitResolutionKind.Blocked;
    }

    private void LogBlockedPursuitRoaming(PlayerControllerB target, float blockedFor)
    {
        // At most one roaming report per 10 seconds.
        if (Time.time < _nextBlockedPursuitRoamLogAt)
        {
            return;
        }

        _nextBlockedPursuitRoamLogAt = Time.time + 10f;
        LogWarning(
            $"[BundyPursuitStall] blocked pursuit roaming: no path to target for {blockedFor:F0}s; " +
            $"searching reachable nodes around the estimate " +
            $"(state={_strangerPerceptionState.ToString().ToUpperInvariant()}, target={PlayerLabel(target)}).");
    }

    /// <summary>
    /// Tries to move Bundy instantly to a navigation node unseen by players, from which a complete
    /// path reaches the pursuit destination. Returns true only after a warp lands. The work of one
    /// sweep is spread over calls: each call tests up to BlockedPursuitWarpCandidatesPerTick
    /// candidates from the sorted list.
    /// </summary>
    private bool TryBlockedPursuitWarp(PlayerControllerB target, Vector3 pursuitDestination, float blockedFor)
    {
        // Any busy or transitional state, an active entrance fallback, or the retry gate
        // suppresses the attempt without touching the sweep.
        if (IsActionLocked()
            || IsDropJumpActive()
            || !AgentReadyForMovement()
            || agent.isOnOffMeshLink
            || IsSmartEntranceTransitionHolding()
            || _blockedEntranceFallbackActive
            || Time.time < _nextBlockedPursuitWarpAttemptAt)
        {
            return false;
        }

        // Bundy must not vanish in view: if any living player observes the current position, the
        // warp is deferred.
        if (IsPositionObservedByAnyLivingPlayer(transform.position))
        {
            DeferBlockedPursuitWarp(target, blockedFor, "origin");
            return false;
        }

        // A new sweep is built on the first attempt, for a different target, or when the raw
        // destination has moved more than 4 m (16 is the squared threshold).
        if (!_blockedPursuitWarpSweepActive
            || _blockedPursuitWarpSweepTarget != target
            || (pursuitDestination - _blockedPursuitWarpSweepRawDestination).sqrMagnitude > 16f)
        {
            BeginBlockedPursuitWarpSweep(target, pursuitDestination);
        }

        int teleportsThisTick = 0;
        // The counter counts candidates examined in this call, whether or not they are warped to.
        // The cursor keeps its value so the next call resumes at the next candidate.
        while (teleportsThisTick < BlockedPursuitWarpCandidatesPerTick
            && _blockedPursuitWarpCursor < _blockedPursuitWarpCandidateCount)
        {
            teleportsThisTick++;
            Vector3 candidate = _blockedPursuitWarpCandidates[_blockedPursuitWarpCursor++];
            if (!TryResolveBlockedPursuitWarpLanding(candidate, out Vector3 warpPosition))
            {
                continue;
            }

            // Records that at least one candidate connects to the destination, even if it is then
            // rejected for players. This decides between the short and the long retry once the
            // sweep is exhausted.
            _blockedPursuitWarpAnyPathValid = true;

            if (CountLivingPlayersNear(warpPosition, BlockedPursuitWarpMinPlayerDistance) > 0
                || IsPositionObservedByAnyLivingPlayer(warpPosition))
            {
                continue;
            }

            // Origin, destination and cursor are captured before the warp, so the log reports the
            // pre-warp distance and how many candidates were used.
            Vector3 origin = transform.position;
            Vector3 destination = _blockedPursuitWarpSweepDestination;
            int candidatesTried = _blockedPursuitWarpCursor;
            if (!TryWarpAgentToNavPosition(warpPosition, "blocked-pursuit warp (#1746)"))
            {
                continue;
            }

            LogWarning(
                $"[BundyPursuitStall] blocked-pursuit warp FIRING: no path to target for " +
                $"{blockedFor:F0}s, target={PlayerLabel(target)}, " +
                $"state={_strangerPerceptionState.ToString().ToUpperInvariant()}, " +
                $"from={FormatVector(origin)}, to={FormatVector(warpPosition)}, " +
                $"destDistance={Vector3.Distance(warpPosition, destination):F1}m " +
                $"(was {Vector3.Distance(origin, destination):F1}m), candidatesTried={candidatesTried}.");
            // After a successful warp, the blocked episode, both searches and both path caches
            // describe the old position, so all are dropped.
            ClearBlockedPursuitTarget(target);
            StopPursuitSearchIfActive();
            CancelPursuitFallbackSearch();
            _hasPursuitFallbackCache = false;
            _hasCompletePathCache = false;
            return true;
        }

        // Candidates remain, so the sweep continues on a later call.
        if (_blockedPursuitWarpCursor < _blockedPursuitWarpCandidateCount)
        {
            return false;
        }

        // Exhausted this sweep without placing Bundy.
        bool anyPathValid = _blockedPursuitWarpAnyPathValid;
        int candidateCount = _blockedPursuitWarpCandidateCount;
        Vector3 sweptDestination = _blockedPursuitWarpSweepDestination;
        ResetBlockedPursuitWarpSweep();

        if (anyPathValid)
        {
            // A connected landing exists but was occupied or observed:
            // retry shortly with a fresh sweep.
            DeferBlockedPursuitWarp(target, blockedFor, "landing");
            return false;
        }

        // No landing connects to the destination: back off before sweeping again.
        _nextBlockedPursuitWarpAttemptAt = Time.time + BlockedPursuitWarpNoLandingRetrySeconds;
        if (Time.time >= _nextBlockedPursuitWarpLogAt)
        {
            _nextBlockedPursuitWarpLogAt =
                Time.time + BlockedEntranceFallbackLogIntervalSeconds;
            LogWarning(
                $"[BundyPursuitStall] blocked-pursuit warp due but no landing connects to the destination: " +
                $"blockedFor={blockedFor:F0}s, target={PlayerLabel(target)}, dest={FormatVector(sweptDestination)}, " +
                $"candidates={candidateCount}, retrying in {5f:F0}s.");
        }

        return false;
    }

    /// <summary>
    /// Builds the sorted candidate list for a warp sweep. It keeps only the nearest nodes to the
    /// NavMesh-snapped destination that are active, not too close to Bundy, and free of nearby
    /// players. If the destination cannot be snapped within 3.25 m, or there are no nodes, the
    /// sweep stays active with no candidates. The next TryBlockedPursuitWarp call then finds it
    /// exhausted with no valid path and backs off.
    /// </summary>
    private void BeginBlockedPursuitWarpSweep(PlayerControllerB target, Vector3 pursuitDestination)
    {
        ResetBlockedPursuitWarpSweep();

        _blockedPursuitWarpSweepActive = true;
        _blockedPursuitWarpSweepTarget = target;
        _blockedPursuitWarpSweepRawDestination = pursuitDestination;
        // The raw destination is kept for change detection; the working destination is replaced by
        // the snapped point below when sampling succeeds.
        _blockedPursuitWarpSweepDestination = pursuitDestination;

        if (!NavMesh.SamplePosition(pursuitDestination, out NavMeshHit destinationHit, 3.25f, NavMesh.AllAreas))
        {
            return;
        }

        _blockedPursuitWarpSweepDestination = destinationHit.position;

        GameObject[]? nodes = GetNavigationNodesForTarget(target);
        if (nodes == null)
        {
            return;
        }

        Vector3 currentPosition = transform.position;
        // Squared distances throughout avoid square roots; the self-distance limit is squared to
        // match.
        float minimumDistanceSq = BlockedPursuitWarpMinSelfDistance * BlockedPursuitWarpMinSelfDistance;
        for (int i = 0; i < nodes.Length; i++)
        {
            GameObject node = nodes[i];
            if (node == null || !node.activeInHierarchy)
            {
                continue;
            }

            Vector3 candidatePosition = node.transform.position;
            if ((candidatePosition - currentPosition).sqrMagnitude < minimumDistanceSq)
            {
                continue;
            }

            float distanceSq = (candidatePosition - _blockedPursuitWarpSweepDestination).sqrMagnitude;
            // Once the list is full, a node no closer than the entry at index 31 cannot enter it,
            // so it is dropped before the player-proximity check.
            if (_blockedPursuitWarpCandidateCount == BlockedPursuitWarpMaxCandidates
                && distanceSq >= _blockedPursuitWarpCandidateDistanceSq[31])
            {
                continue;
            }

            if (CountLivingPlayersNear(candidatePosition, BlockedPursuitWarpMinPlayerDistance) > 0)
            {
                continue;
            }

            // Insertion-sort by distance to the destination, ascending. Only
            // the nearest candidates survive, so the cost stays bounded.
            int index = _blockedPursuitWarpCandidateCount < BlockedPursuitWarpMaxCandidates
                ? _blockedPursuitWarpCandidateCount
                : 31;
            // Example: stored squared distances 4, 9, 25 with count 3, new value 16. The index
            // starts at 3; 25 shifts to slot 3, the shift stops at 9, and 16 lands in slot 2,
            // giving 4, 9, 16, 25. When full, the shift starts at 31, so the old farthest entry is
            // overwritten.
            while (index > 0 && _blockedPursuitWarpCandidateDistanceSq[index - 1] > distanceSq)
            {
                _blockedPursuitWarpCandidates[index] = _blockedPursuitWarpCandidates[index - 1];
                _blockedPursuitWarpCandidateDistanceSq[index] = _blockedPursuitWarpCandidateDistanceSq[index - 1];
                index--;
            }

            _blockedPursuitWarpCandidates[index] = candidatePosition;
            _blockedPursuitWarpCandidateDistanceSq[index] = distanceSq;
            if (_blockedPursuitWarpCandidateCount < BlockedPursuitWarpMaxCandidates)
            {
                _blockedPursuitWarpCandidateCount++;
            }
        }
    }

    /// <summary>
    /// Snaps a node to the NavMesh within 8 m and accepts it only if it is at least 4 m from Bundy.
    /// A complete path, using the agent's type and area mask, must also run from the landing to the
    /// sweep's snapped destination. Partial or invalid paths are rejected. The path object is
    /// reused across candidates.
    /// </summary>
    private bool TryResolveBlockedPursuitWarpLanding(Vector3 node, out Vector3 landing)
    {
        landing = node;
        if (!NavMesh.SamplePosition(node, out NavMeshHit landingHit, 8f, NavMesh.AllAreas))
        {
            return false;
        }

        landing = landingHit.position;
        if (Vector3.Distance(landing, transform.position) < 4f)
        {
            return false;
        }

        var filter = new NavMeshQueryFilter
        {
            agentTypeID = agent.agentTypeID,
            areaMask = agent.areaMask
        };

        try
        {
            return NavMesh.CalculatePath(landing, _blockedPursuitWarpSweepDestination, filter, _blockedPursuitWarpPath)
                && _blockedPursuitWarpPath.status == NavMeshPathStatus.PathComplete;
        }
        catch
        {
            // Landed off any NavMesh surface: reject the candidate, not the sweep.
            return false;
        }
    }

    /// <summary>
    /// Sets the short retry gate used when a warp was blocked by being seen or by player presence.
    /// The observed argument names the check that blocked it: "origin" or "landing". This gate and
    /// the no-landing back-off share one log throttle.
    /// </summary>
    private void DeferBlockedPursuitWarp(PlayerControllerB target, float blockedFor, string observed)
    {
        _nextBlockedPursuitWarpAttemptAt = Time.time + BlockedPursuitWarpObservedRetrySeconds;
        if (Time.time >= _nextBlockedPursuitWarpLogAt)
        {
            _nextBlockedPursuitWarpLogAt =
                Time.time + BlockedEntranceFallbackLogIntervalSeconds;
            LogWarning(
                $"[BundyPursuitStall] blocked-pursuit warp due but deferred (observed): " +
                $"blockedFor={blockedFor:F0}s, target={PlayerLabel(target)}, " +
                $"state={_strangerPerceptionState.ToString().ToUpperInvariant()}, observed={observed}, " +
                $"retrying every {2f:F0}s until unseen.");
        }
    }

    /// <summary>
    /// Zeroing these times lets a new episode attempt a warp and log at once instead of waiting out
    /// the previous episode's gates.
    /// </summary>
    private void ResetBlockedPursuitEscalation()
    {
        ResetBlockedPursuitWarpSweep();
        _nextBlockedPursuitWarpAttemptAt = 0f;
        _nextBlockedPursuitWarpLogAt = 0f;
        _nextBlockedPursuitRoamLogAt = 0f;
    }

    /// <summary>
    /// The candidate arrays and snapped destination are left as they are; a count and cursor of
    /// zero make their old contents unreachable.
    /// </summary>
    private void ResetBlockedPursuitWarpSweep()
    {
        _blockedPursuitWarpSweepActive = false;
        _blockedPursuitWarpSweepTarget = null;
        _blockedPursuitWarpSweepRawDestination = Vector3.zero;
        _blockedPursuitWarpCandidateCount = 0;
        _blockedPursuitWarpCursor = 0;
        _blockedPursuitWarpAnyPathValid = false;
    }

    /// <summary>
    /// Pursuit-stall recovery: when the target is across the boundary, walk
    /// Bundy to the nearest entrance leading its way and cross there.
    /// </summary>
    private bool TryEngageBlockedEntranceFallback(PlayerControllerB target)
    {
        // Starts or continues the entrance fallback. Returns true while it is driving the approach
        // or the crossing, and false when the target is dead, Bundy cannot move, or no suitable
        // entrance exists. Returning false sends HandleUnrecoverableBlockedPursuit on to stop and
        // idle.
        if (!IsLivingPlayer(target) || !AgentReadyForMovement() || IsActionLocked())
        {
            return false;
        }

        // No cross-boundary demand -> nothing to fall back for.
        if (isOutside != target.isInsideFactory)
        {
            return false;
        }

        // Bundy outside wants an entrance into the building; Bundy inside wants one leading out.
        bool wantEnter = isOutside;
        if (!TryPickBlockedEntranceFallbackEntrance(
                wantEnter,
                out EntranceTeleport entrance,
                out Vector3 entrancePoint))
        {
            return false;
        }

        float entranceDistance = PlanarDistance(transform.position, entrancePoint);
        // A new engagement, or a switch to a different entrance, resets the timers so the approach
        // destination is issued at once and no retry hold carries over. The first progress log
        // waits a full interval after the engagement log.
        if (!_blockedEntranceFallbackActive || _blockedEntranceFallbackEntrance != entrance)
        {
            _blockedEntranceFallbackActive = true;
            _blockedEntranceFallbackEntrance = entrance;
            _blockedEntranceFallbackEngagedAt = Time.time;
            _nextBlockedEntranceFallbackIssueAt = 0f;
            _nextBlockedEntranceFallbackRetryAt = 0f;
            _nextBlockedEntranceFallbackLogAt =
                Time.time + BlockedEntranceFallbackLogIntervalSeconds;
            LogWarning(
                $"[BundyPursuitStall] entrance fallback engaged: target={PlayerLabel(target)}, " +
                $"state={_strangerPerceptionState.ToString().ToUpperInvariant()}, " +
                $"direction={(wantEnter ? "outside-to-inside" : "inside-to-outside")}, " +
                $"entranceId={entrance.entranceId}, entrance={FormatVector(entrancePoint)} ({entranceDistance:F1}m), " +
                $"pathStatus={DescribeAgentPathStatus()}, entranceRoute={DescribeEntranceRouteRejections()}.");
        }

        // Within 3 m planar distance counts as having reached the entrance;
        // ShouldUseAssignedStrangerEntrance decides whether to hand over to the crossing step.
        bool reachedEntrance = entranceDistance <= 3f;
        if (ShouldUseAssignedStrangerEntrance(entranceDistance, reachedEntrance, false))
        {
            return DriveBlockedEntranceFallbackCrossing(
                target,
                entrance,
                entrancePoint,
                entranceDistance,
                reachedEntrance);
        }

        MaybeLogBlockedEntranceFallbackProgress(target, entrance, entranceDistance, "approaching");
        DriveBlockedEntranceFallbackApproach(target, entrancePoint);
        return true;
    }

    /// <summary>
    /// Reached-entrance half of the fallback: attempt the crossing, holding
    /// for a short retry cooldown when it is declined, and end the fallback
    /// once the crossing happens.
    /// </summary>
    private bool DriveBlockedEntranceFallbackCrossing(
        PlayerControllerB target,
        EntranceTeleport entrance,
        Vector3 entrancePoint,
        float entranceDistance,
        bool reachedEntrance)
    {
        // After a declined crossing, Bundy stays in place, facing the entrance and idle, until the
        // retry time passes, and reports this as still driving.
        if (Time.time < _nextBlockedEntranceFallbackRetryAt)
        {
            MaybeLogBlockedEntranceFallbackProgress(target, entrance, entranceDistance, "retry-hold");
            HoldAgentWithoutReset();
            FaceActionPoint(entrancePoint);
            SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
            return true;
        }

        if (TryHandleAssignedStrangerEntranceThreshold(
                entrance,
                entrancePoint,
                entrancePoint,
                entranceDistance,
                reachedEntrance,
                false,
                out bool crossed))
        {
            // Only a real crossing ends the fallback; a handled attempt without a crossing keeps
            // it engaged for the next call.
            if (crossed)
            {
                LogWarning(
                    $"[BundyPursuitStall] entrance fallback crossed: entranceId={entrance.entranceId}, " +
                    $"held={Time.time - _blockedEntranceFallbackEngagedAt:F1}s, outside={isOutside}.");
                ClearBlockedEntranceFallback();
            }

            return true;
        }

        // A declined crossing starts the retry hold, so the threshold handler is not asked again
        // on every call.
        _nextBlockedEntranceFallbackRetryAt = Time.time + BlockedEntranceFallbackRetrySeconds;
        MaybeLogBlockedEntranceFallbackProgress(target, entrance, entranceDistance, "crossing-declined");
        HoldAgentWithoutReset();
        FaceActionPoint(entrancePoint);
        SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
        return true;
    }

    /// <summary>
    /// Approach half of the fallback: steer Bundy at the entrance, sampled
    /// onto the NavMesh with the agent's own area mask. When the agent ends
    /// up without a path, a calculated route is installed directly.
    /// </summary>
    private void DriveBlockedEntranceFallbackApproach(PlayerControllerB target, Vector3 entrancePoint)
    {
        // The destination is reissued at most once per BlockedEntranceFallbackReissueSeconds; the
        // gait and agent settings below apply on every call.
        if (Time.time >= _nextBlockedEntranceFallbackIssueAt)
        {
            _nextBlockedEntranceFallbackIssueAt = Time.time + BlockedEntranceFallbackReissueSeconds;
            Vector3 sampled = entrancePoint;
            // With no enabled agent, the sample uses all areas instead of the agent's mask.
            int areaMask = agent != null && agent.enabled ? agent.areaMask : NavMesh.AllAreas;
            if (NavMesh.SamplePosition(entrancePoint, out NavMeshHit quadSample, 8f, areaMask))
            {
                sampled = quadSample.position;
            }
            StopPursuitSearchIfActive();
            IssueRawAgentDestination(sampled);
            // If the agent still has no path and none is pending after the raw destination, a path
            // is calculated and installed directly. It needs at least two corners, so a start-only
            // result is not set. The NavMeshPath is created once and reused.
            if (agent != null && agent.enabled && agent.isOnNavMesh && !agent.pathPending && !agent.hasPath)
            {
                if (_blockedEntranceFallbackPath == null)
                {
                    _blockedEntranceFallbackPath = new NavMeshPath();
                }

                if (agent.CalculatePath(sampled, _blockedEntranceFallbackPath) && _blockedEntranceFallbackPath.corners.Length >= 2)
                {
                    agent.SetPath(_blockedEntranceFallbackPath);
                }
                else if (Time.time >= _nextBlockedEntranceFallbackLogAt)
                {
                    _nextBlockedEntranceFallbackLogAt =
                        Time.time + BlockedEntranceFallbackLogIntervalSeconds;
                    LogWarning(
                        $"[BundyPursuitStall] entrance fallback cannot path at all: " +
                        $"destination={FormatVector(sampled)}, areaMask={areaMask}, " +
                        $"agent={DescribeAgentDriveState()} -- exterior mesh likely disconnected here; " +
                        $"the boundary-entry failsafe is the remaining recovery.");
                }
            }
        }

        // Run or walk here follows ShouldRun on the target, not the distance to the entrance.
        bool run = ShouldRun(target);
        ApplyGaitSpeed(run);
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
        HoldLocomotionIntent(0.4f);
        SetLocalBehaviourState(BehaviourStateTracking);
        SetMotionStateIfChanged(run ? BundyAnimatorParams.MotionRun : BundyAnimatorParams.MotionWalk);
    }

    /// <summary>
    /// Picks the planar-nearest entrance leading in the wanted direction,
    /// penalising every entrance but the main one.
    /// </summary>
    private bool TryPickBlockedEntranceFallbackEntrance(
        bool wantEnter,
        out EntranceTeleport entrance,
        out Vector3 entrancePoint)
    {
        entrance = null;
        entrancePoint = Vector3.zero;
        EntranceTeleport[] entrances = GetCachedEntranceTeleports();
        if (entrances == null || entrances.Length == 0)
        {
            return false;
        }

        float bestScore = float.PositiveInfinity;
        for (int i = 0; i < entrances.Length; i++)
        {
            EntranceTeleport candidate = entrances[i];
            if (candidate == null || candidate.isEntranceToBuilding != wantEnter)
            {
                continue;
            }

            Vector3 candidatePoint = GetEntrancePoint(candidate);
            float score = PlanarDistance(transform.position, candidatePoint)
                + (candidate.entranceId == 0 ? 0f : BlockedEntranceFallbackNonMainPenalty);
            if (score >= bestScore)
            {
                continue;
            }

            bestScore = score;
            entrance = candidate;
            entrancePoint = candidatePoint;
        }

        return entrance != null;
    }

    private void MaybeLogBlockedEntranceFallbackProgress(
        PlayerControllerB target,
        EntranceTeleport entrance,
        float entranceDistance,
        string phase)
    {
        // Shares _nextBlockedEntranceFallbackLogAt with the engagement and no-path logs, so each
        // fallback message type is throttled by the same interval.
        if (Time.time < _nextBlockedEntranceFallbackLogAt)
        {
            return;
        }

        _nextBlockedEntranceFallbackLogAt =
            Time.time + BlockedEntranceFallbackLogIntervalSeconds;
        LogWarning(
            $"[BundyPursuitStall] entrance fallback holding: target={PlayerLabel(target)}, " +
            $"phase={phase}, entranceId={(entrance != null ? entrance.entranceId : -1)}, " +
            $"distance={entranceDistance:F1}m, engagedFor={Time.time - _blockedEntranceFallbackEngagedAt:F0}s, " +
            $"pathStatus={DescribeAgentPathStatus()}, agent={DescribeAgentDriveState()}.");
    }

    private string DescribeAgentPathStatus()
    {
        // The path fields are read only for an enabled agent on the mesh. "pending" is reported
        // before hasPath, and "none(last=…)" shows the last path status when no current path
        // exists.
        if (agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return "off-mesh";
        }

        if (agent.pathPending)
        {
            return "pending";
        }

        return agent.hasPath ? agent.pathStatus.ToString() : $"none(last={agent.pathStatus})";
    }

    private string DescribeAgentDriveState()
    {
        if (agent == null || !agent.enabled)
        {
            return "(disabled)";
        }

        // Only horizontal speed is reported; the vertical component is zeroed first.
        Vector3 velocity = agent.velocity;
        velocity.y = 0f;

        string holds = _pairedActionRootLockActive || _knockdownRootPinActive || _turnClipRootLockActive
            ? $"{(_pairedActionRootLockActive ? "pairedLock " : string.Empty)}{(_knockdownRootPinActive ? "knockdownPin " : string.Empty)}{(_turnClipRootLockActive ? "turnClip" : string.Empty).TrimEnd()}"
            : "none";

        // isStopped is read only while on the NavMesh, since Unity reports an error when it is
        // read on an agent that is off the mesh.
        return
            $"(onMesh={agent.isOnNavMesh}, stopped={agent.isOnNavMesh && agent.isStopped}, " +
            $"hasPath={agent.hasPath}, pending={agent.pathPending}, speed={agent.speed:F1}, " +
            $"vel={velocity.magnitude:F2}, updatePos={agent.updatePosition}, " +
            $"mvDest={moveTowardsDestination}, holds={holds})";
    }

    private void ClearBlockedEntranceFallback()
    {
        // Returns early when no fallback is active. Otherwise every fallback field is reset, so
        // the next engagement is treated as new and logs its engagement again.
        if (!_blockedEntranceFallbackActive)
        {
            return;
        }

        _blockedEntranceFallbackActive = false;
        _blockedEntranceFallbackEntrance = null;
        _blockedEntranceFallbackEngagedAt = 0f;
        _nextBlockedEntranceFallbackIssueAt = 0f;
        _nextBlockedEntranceFallbackRetryAt = 0f;
        _nextBlockedEntranceFallbackLogAt = 0f;
    }
}
