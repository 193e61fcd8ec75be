/*
 * Keeps a pursuing Bundy moving and picks where it steps in melee. When the owner's stranger
 * target is on the other side of the inside/outside boundary and no entrance gets closer for long
 * enough, it teleports Bundy through an entrance. A movement watchdog treats a parked or desynced
 * agent by unlocking it and re-driving it. A stalled agent instead gets a sidestep, an AI-node
 * reroute or warp, or a path refresh. Progress clocks, retry timestamps and a two-second log
 * throttle shared by three loggers carry state between ticks. Every warp first passes the same
 * unseen-by-living-players gate.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Escalations.Bundy.AI
{
    public abstract partial class BundyAIBase : EnemyAI
    {
        /// <summary>
        /// Tracks the best planar distance to the entrance from the strict fallback picker. Any
        /// drop of more than BoundaryEntryFailsafeProgressMeters refreshes the progress time. For
        /// example, with best=20 and a margin of 1, the distance must fall below 19 to count. Once
        /// nothing improves for BoundaryEntryFailsafeSeconds, and the retry time has passed, it
        /// teleports through the loosely picked entrance, if nobody is watching.
        /// </summary>
        private void UpdateBoundaryEntryFailsafe()
        {
            // Any break in the preconditions resets all tracking, so a new pursuit episode never
            // inherits a stale best distance or stuck time.
            if (!IsOwner || isEnemyDead || !_strangerTargetingActive || !IsLivingPlayer(_strangerTarget))
            {
                ResetBoundaryEntryFailsafe();
                return;
            }

            PlayerControllerB target = _strangerTarget;
            // isOutside equal to !isInsideFactory means both are on the same side. For example,
            // Bundy outside (true) with the target outside (isInsideFactory false) gives true !=
            // false, which is a reset. Bundy outside with the target inside gives true != true,
            // which is false, so tracking continues.
            if (isOutside != target.isInsideFactory)
            {
                // Same side as the target: there is no boundary to cross.
                ResetBoundaryEntryFailsafe();
                return;
            }

            if (IsActionLocked() ||
                IsDropJumpActive() ||
                IsStrangerTargetShelteredInClosedShip())
            {
                // Inactionable states are not stall progress — never let them burn down the
                // stuck window, and never warp over them.
                _boundaryEntryLastProgressAt = Time.time;
                return;
            }

            // This stricter picker only supplies the point that progress is measured against. The
            // entrance used for the warp comes from the looser picker further down, so the two can
            // differ.
            if (!TryPickBlockedEntranceFallbackEntrance(isOutside, out _, out Vector3 entrancePoint))
            {
                ResetBoundaryEntryFailsafe(); // no reachable entrance — a dead end, not a stall
                return;
            }

            float distance = PlanarDistance(transform.position, entrancePoint);
            // After a reset, _boundaryEntryLastProgressAt is negative infinity, so the first tick
            // always lands here and seeds the clock. With best at positive infinity, Mathf.Min
            // turns a first distance of 30 into best=30.
            if (distance < _boundaryEntryBestEntranceDistance - BoundaryEntryFailsafeProgressMeters ||
                float.IsNegativeInfinity(_boundaryEntryLastProgressAt))
            {
                _boundaryEntryBestEntranceDistance =
                    Mathf.Min(_boundaryEntryBestEntranceDistance, distance);
                _boundaryEntryLastProgressAt = Time.time;
                return;
            }

            // Within the minimum entrance distance the clock keeps refreshing, so the failsafe can
            // never fire while Bundy is already that close to the entrance.
            if (distance <= BoundaryEntryFailsafeMinEntranceDistance)
            {
                _boundaryEntryLastProgressAt = Time.time;
                return;
            }

            // The retry time is 0 after a reset, so the first firing waits only on stuckFor. Later
            // attempts also wait out each failed try's retry delay.
            float stuckFor = Time.time - _boundaryEntryLastProgressAt;
            if (stuckFor < BoundaryEntryFailsafeSeconds || Time.time < _nextBoundaryEntryFailsafeRetryAt)
            {
                return;
            }

            // Pick from any wall-open exit with a resolvable exit point, not the strict
            // reachable-landing predicate.
            if (!TryPickBoundaryEntryFailsafeEntrance(isOutside, out EntranceTeleport entrance))
            {
                // If no entrance qualifies, it waits a retry interval rather than searching every
                // tick.
                _nextBoundaryEntryFailsafeRetryAt = Time.time + BoundaryEntryFailsafeRetrySeconds;
                return;
            }

            // Resolve the landing onto walkable ground near the exit point instead of using the
            // raw marker.
            if (!TryResolveSmartEntranceLanding(entrance, "boundary-entry failsafe (#317)",
                    out Vector3 landing))
            {
                // If the landing can't be resolved, the same retry cadence applies, and the stuck
                // clock is left running.
                _nextBoundaryEntryFailsafeRetryAt = Time.time + BoundaryEntryFailsafeRetrySeconds;
                return;
            }

            // Unseen-only boundary warp: the warp only happens when neither the origin nor the
            // landing is observed by a living player.
            bool seenOrigin = IsPositionObservedByAnyLivingPlayer(transform.position);
            // The landing is only sampled when the origin is unseen. So the log's "observed" field
            // reports the origin whenever the origin was seen, and the landing otherwise.
            bool seenLanding = !seenOrigin && IsPositionObservedByAnyLivingPlayer(landing);
            if (!BundyUnseenWarpPolicy.MayWarp(seenOrigin, seenLanding))
            {
                _nextBoundaryEntryFailsafeRetryAt = Time.time + BoundaryEntryFailsafeRetrySeconds;
                // The warning has its own throttle, separate from the retry delay, so a long
                // observed wait logs at most once per BlockedEntranceFallbackLogIntervalSeconds.
                if (Time.time >= _nextBoundaryEntryFailsafeLogAt)
                {
                    _nextBoundaryEntryFailsafeLogAt =
                        Time.time + BlockedEntranceFallbackLogIntervalSeconds;
                    LogWarning("[BundyPursuitStall] boundary-entry failsafe due but deferred (observed): " +
                               $"heldFor={stuckFor:F0}s, entranceId={entrance.entranceId}, " +
                               $"observed={(seenOrigin ? "origin" : "landing")}, landing={FormatVector(landing)}, " +
                               "retrying every 2s until unseen.");
                }

                return;
            }

            LogWarning("[BundyPursuitStall] boundary-entry failsafe FIRING: no progress toward any "
                + $"entrance for {stuckFor:F0}s (best={_boundaryEntryBestEntranceDistance:F1}m, "
                + $"now={distance:F1}m), state={_strangerPerceptionState.ToString().ToUpperInvariant()}, "
                + $"direction={(isOutside ? "outside-to-inside" : "inside-to-outside")}, "
                + $"entranceId={entrance.entranceId}, arrival={FormatVector(landing)}, "
                + $"agent={DescribeAgentDriveState()}, entranceRoute={DescribeEntranceRouteRejections()}.");
            // The failsafe uses the same landing commit as every other entrance teleport.
            if (CommitSmartEntranceTeleport(entrance, landing, "boundary-entry failsafe (#317)"))
            {
                // A committed teleport ends the stall episode. Both this failsafe's tracking and
                // the blocked-entrance fallback state start over from the new side.
                ResetBoundaryEntryFailsafe();
                ClearBlockedEntranceFallback();
            }
            else
            {
                // Landing not committed this try — keep trying on the cadence rather than
                // leaving the failsafe wedged.
                _nextBoundaryEntryFailsafeRetryAt = Time.time + BoundaryEntryFailsafeRetrySeconds;
            }
        }

        /// <summary>
        /// Sentinels: positive infinity makes any first distance an improvement. Negative infinity
        /// marks the clock as unseeded, which is tested at the progress check. A retry time of 0
        /// imposes no wait.
        /// </summary>
        private void ResetBoundaryEntryFailsafe()
        {
            _boundaryEntryBestEntranceDistance = float.PositiveInfinity;
            _boundaryEntryLastProgressAt = float.NegativeInfinity;
            _nextBoundaryEntryFailsafeRetryAt = 0f;
        }

        /// <summary>
        /// Nearest entrance on the WANTED side of the boundary that has (or can resolve) an exit
        /// point. Deliberately NOT the strict reachable-landing rule; the landing itself is
        /// resolved separately afterwards.
        /// </summary>
        private bool TryPickBoundaryEntryFailsafeEntrance(bool wantEnter, out EntranceTeleport entrance)
        {
            entrance = null;
            // Callers pass isOutside as wantEnter, so an outside Bundy looks only at entrances
            // into the building, and an inside one only at the way out.
            EntranceTeleport[] teleports = GetCachedEntranceTeleports();
            if (teleports == null || teleports.Length == 0)
            {
                return false;
            }

            float best = float.PositiveInfinity;
            for (int i = 0; i < teleports.Length; i++)
            {
                EntranceTeleport candidate = teleports[i];
                if (candidate == null || candidate.isEntranceToBuilding != wantEnter)
                {
                    continue;
                }

                // Unwired candidates get FindExitPoint called first; candidates that still have
                // no exit script are skipped outright.
                try
                {
                    // FindExitPoint runs only for candidates with no exitScript. An exception from
                    // it skips just that candidate, not the whole pick.
                    if (candidate.exitScript == null && !candidate.FindExitPoint())
                    {
                        continue;
                    }
                }
                catch
                {
                    // entrance script threw mid-resolve — not a usable fallback this tick
                    continue;
                }

                // FindExitPoint can report success yet leave exitScript null, so this is checked
                // again before the candidate is scored.
                if (candidate.exitScript == null)
                {
                    continue;
                }

                float distance = PlanarDistance(transform.position, GetEntrancePoint(candidate));
                // Example: main entrance at 10 m and another at 12 m. The main entrance scores 10
                // plus the penalty, so the other one wins whenever the penalty exceeds 2.
                if (candidate.entranceId == 0)
                {
                    // Main entrance is the least preferred fallback: prefer a non-main target at
                    // similar distance, but still take it if nothing else exists.
                    distance += BlockedEntranceFallbackNonMainPenalty;
                }

                // Equal scores keep the earlier candidate in array order.
                if (distance >= best)
                {
                    continue;
                }

                best = distance;
                entrance = candidate;
            }

            return entrance != null;
        }

        /// <summary>
        /// "Seen" test for the warp gate: any living player with line of sight (cone + raycast)
        /// to the position, sampled just above the ground and at head height.
        /// </summary>
        private bool IsPositionObservedByAnyLivingPlayer(Vector3 groundPosition)
        {
            // With no round instance or player array, the position counts as unobserved.
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null)
            {
                return false;
            }

            // Two heights are sampled, so a player who can see only the feet or only the head
            // level still counts as observing.
            Vector3 footSample = groundPosition + Vector3.up * BundyUnseenWarpPolicy.ObserverLowSampleHeight;
            Vector3 headSample = groundPosition + Vector3.up * StrangerSightHeadFallbackHeight;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (!IsLivingPlayer(player))
                {
                    continue;
                }

                if (IsObserverSampleSeenBy(player, footSample) || IsObserverSampleSeenBy(player, headSample))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsObserverSampleSeenBy(PlayerControllerB player, Vector3 sample)
        {
            // The range passed is the rounded-up distance plus 5, e.g. 12.3 m gives 18. Range
            // therefore never rules out a sample, and only the cone and the line of sight decide.
            float distance = Vector3.Distance(sample, player.transform.position);
            return player.HasLineOfSightToPosition(
                sample,
                BoundaryEntryFailsafeObserverConeDegrees,
                Mathf.CeilToInt(distance + 5f),
                -1f,
                -1);
        }

        private bool HasSearchNodeCandidateNear(Vector3 searchStart, float radius)
        {
            if (allAINodes == null || allAINodes.Length == 0)
            {
                return false;
            }

            // The radius is floored at 1 before squaring, so a radius of 0.5 still searches 1 m.
            // Inactive nodes are ignored.
            float radiusSq = Mathf.Max(1f, radius) * Mathf.Max(1f, radius);
            for (int i = 0; i < allAINodes.Length; i++)
            {
                GameObject node = allAINodes[i];
                if (node == null || !node.activeInHierarchy)
                {
                    continue;
                }

                if ((node.transform.position - searchStart).sqrMagnitude <= radiusSq)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stop the pursuit search session if one is running.
        /// </summary>
        private void StopPursuitSearchIfActive()
        {
            if (_pursuitSearch.inProgress)
            {
                StopSearch(_pursuitSearch);
            }
        }

        private void ResetPursuitSearchRoutine()
        {
            // Only per-search bookkeeping is cleared, so the next search starts with no
            // carried-over node choices. A running search is not stopped here.
            _pursuitSearch.unsearchedNodes.Clear();
            _pursuitSearch.currentTargetNode = null;
            _pursuitSearch.nextTargetNode = null;
            _pursuitSearch.waitingForTargetNode = false;
            _pursuitSearch.choseTargetNode = false;
            _pursuitSearch.timesFinishingSearch = 0;
            _pursuitSearch.nodesEliminatedInCurrentSearch = 0;
            _pursuitSearch.calculatingNodeInSearch = false;
            _pursuitSearch.startedSearchAtSelf = false;
        }

        private void TrackBlockedPursuitTarget(PlayerControllerB target)
        {
            // Repeat calls for the same target keep the episode's start time and escalation, so
            // ticking this every frame doesn't restart the blocked timer.
            if (_blockedPursuitTarget == target)
            {
                return;
            }

            _blockedPursuitTarget = target;
            _blockedPursuitStartedAt = Time.time;
            _blockedPursuitLastTickAt = Time.time;
            // Classify once at episode start: same side or across the boundary.
            _blockedPursuitEpisodeSameSide = IsBlockedPursuitTargetSameSide(target);
            ResetBlockedPursuitEscalation();
        }

        private void ClearBlockedPursuitTarget(PlayerControllerB target)
        {
            // A dead tracked target is cleared by a call for any player, not only the matching
            // one.
            if (_blockedPursuitTarget != null &&
                (_blockedPursuitTarget == target || !IsLivingPlayer(_blockedPursuitTarget)))
            {
                _blockedPursuitTarget = null;
                ResetBlockedPursuitEscalation();
            }
        }

        private bool HasClearWorldLine(Vector3 from, Vector3 to, PlayerControllerB ignoredPlayer)
        {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            // Endpoints within 5 cm count as a clear line without casting.
            if (distance <= 0.05f)
            {
                return true;
            }

            // RaycastNonAlloc with the shared scratch buffer (no RaycastAll allocation churn).
            int hitCount = Physics.RaycastNonAlloc(from, delta / distance, WorldLineHitBuffer, distance, GetWorldCollisionMask(), QueryTriggerInteraction.Ignore);
            if (hitCount <= 0)
            {
                return true;
            }

            if (hitCount >= WorldLineHitBuffer.Length)
            {
                // Buffer full — hits past the cap were dropped and a blocker could be among
                // them. Fail closed as "blocked" and log once.
                if (!s_worldLineOverflowLogged)
                {
                    s_worldLineOverflowLogged = true;
                    TelviVia.Bootstrap.BundyPlugin.Log?.LogDebug(
                        $"[{VariantName}] World-line raycast filled its {WorldLineHitBuffer.Length}-hit buffer; treating the line as blocked.");
                }

                return false;
            }

            // Hits only block when IsNavigationBlockingCollider says so for the ignored player.
            // Other colliders along the line are passed over.
            for (int i = 0; i < hitCount; i++)
            {
                Collider c = WorldLineHitBuffer[i].collider;
                if (c != null && IsNavigationBlockingCollider(c, ignoredPlayer))
                {
                    return false;
                }
            }

            return true;
        }

        private void ResumeMovementAfterAction()
        {
            // Final action-exit backstop: whatever action route this came from, the agent
            // becomes driveable toward whatever pursuit currently wants.
            UnlockAgentForMovement("action resume");
            // Unlocking comes first so the agent is released even when there is no target to
            // resume toward.
            PlayerControllerB target = GetCurrentHuntTarget();
            if (!IsReachableHuntTarget(target))
            {
                StopMovement();
                return;
            }

            // If the agent isn't ready for a path yet, only the motion state is applied instead of
            // setting a destination.
            if (!AgentReadyForMovement())
            {
                ApplyDesiredMotionState(target);
                return;
            }

            UpdateMovementDestination(target);
        }

        private void RecoverMovementIfNeeded()
        {
            // Saw stall recovery runs before every guard, so it still runs during action locks and
            // before the round is ready.
            MaybeRecoverStalledSaw();

            if (IsActionLocked() || !RoundReady())
            {
                CancelStuckRecoverySearch();
                return;
            }

            // During an interaction hold the clock is suspended, not reset, so stuck time gathered
            // before the hold still counts afterwards.
            if (Time.time < _smartInteractionHoldUntil)
            {
                SuspendMovementProgressClock();
                return;
            }

            // Turn-clip root lock: nothing is wrong with the agent, so suspend the stall clock
            // and recheck after the release.
            if (IsTurnClipRootLockActive())
            {
                SuspendMovementProgressClock();
                return;
            }

            // A drop jump fully resets tracking, so no stuck time carries across the jump.
            if (IsDropJumpActive())
            {
                ResetMovementProgressTracker();
                return;
            }

            PlayerControllerB huntTarget = GetCurrentHuntTarget();
            if (!IsReachableHuntTarget(huntTarget) || !AgentReadyForMovement())
            {
                CancelStuckRecoverySearch();
                return;
            }

            float huntTargetDistance = GetCurrentHuntDistance(huntTarget);
            // Within StopDistance plus 0.25 m the target counts as reached, so standing still is
            // expected.
            if (huntTargetDistance <= StopDistance + 0.25f)
            {
                ResetMovementProgressTracker();
                return;
            }

            // Far from every player, the long walk toward the target is not a stall; near
            // players the normal stall logic below runs unchanged.
            if (ShouldDeferMovementRecovery(huntTargetDistance))
            {
                // The next recovery is pushed at least MovementRecoveryFarPlayerCooldownSeconds
                // out, so stall checks don't start the moment a player comes near.
                ResetMovementProgressTracker();
                _nextStuckRecoveryAt = Mathf.Max(
                    _nextStuckRecoveryAt,
                    Time.time + MovementRecoveryFarPlayerCooldownSeconds);
                return;
            }

            // Rotation counts as desynced only when the agent doesn't rotate and manual pursuit
            // isn't the one steering rotation.
            bool positionDesynced = !agent.updateRotation && !ManualPursuitControlsAgentRotation;
            bool agentMovementDisabled = agent.isStopped || !agent.updatePosition || positionDesynced;
            // Comparing the squared magnitude to 1 means more than 1 m between the agent's
            // simulated and actual position.
            bool nextPositionDiverged = (agent.nextPosition - transform.position).sqrMagnitude >
                                        1f;

            // A deliberate pursuit park looks identical to a wedge from here; leave it alone.
            bool deliberatePark = BundyBlockedPursuitPolicy.IsDeliberatePursuitPark(
                IsPursuitHoldResolution(_lastPursuitResolution),
                Time.time - _lastPursuitResolutionAt,
                Mathf.Max(1f, AIIntervalTime * 3f),
                agent.isStopped,
                agent.updatePosition,
                positionDesynced,
                nextPositionDiverged);
            if (deliberatePark)
            {
                ResetMovementProgressTracker();
                return;
            }

            // Disabled or diverged agents skip stall scoring and fall through to the forced unlock
            // below. Otherwise stall recovery runs, and since those two flags are false the block
            // below does nothing after it.
            if (agentMovementDisabled || nextPositionDiverged)
            {
                CancelStuckRecoverySearch();
            }
            else if (!TryRecoverStuckMovement(huntTarget))
            {
                return;
            }

            if (agentMovementDisabled || nextPositionDiverged)
            {
                // When the agent is found parked shortly after an action exit, the action-exit
                // backstop failed to release it; log which case this was.
                float sinceActionExit = Time.time - _lastActionExitAt;
                // An action exit within PostActionSeamWindowSeconds picks the warning log.
                // Otherwise the info log for an unknown parking path is used. Both share the
                // recovery log throttle.
                bool postActionExit = _lastActionExitKind != ActionKind.None &&
                                      sinceActionExit <= PostActionSeamWindowSeconds;
                string detail = $"isStopped={agent.isStopped}, updatePosition={agent.updatePosition}, " +
                                $"updateRotation={agent.updateRotation}, desynced={nextPositionDiverged}, " +
                                $"lastAction={_lastActionExitKind}, sinceActionExit={sinceActionExit:F2}s.";
                if (postActionExit)
                {
                    LogPostActionMovementRecoveryBugSignal(
                        "BUG SIGNAL: movement watchdog had to recover Bundy after an action — an " +
                        "action-exit path left the agent held instead of releasing it " +
                        "(ResumeMovementAfterAction). " + detail);
                }
                else
                {
                    LogAgentParkedByUnknownPath(
                        "Movement watchdog recovered an agent parked by unknown path (no recent " +
                        "action exit). " + detail);
                }

                // The destination is re-applied after the unlock, because the unlock clears the
                // agent's path.
                UnlockAgentForMovement("movement watchdog");
                UpdateMovementDestination(huntTarget);
            }
        }

        // Re-read per call so a config edit takes effect without a restart; falls back to the
        // default when the config is not bound.
        private static float PostActionSeamWindowSeconds
            => TelviVia.Bootstrap.BundyPlugin.ModConfig?.PostActionSeamWindowSeconds?.Value ?? 0.5f;

        /// <summary>
        /// Rate-limited info breadcrumb for watchdog recoveries with no recent action exit.
        /// Shares the recovery log throttle (_nextMovementRecoveryLogAt).
        /// </summary>
        private void LogAgentParkedByUnknownPath(string message)
        {
            if (Time.time < _nextMovementRecoveryLogAt)
            {
                return;
            }

            _nextMovementRecoveryLogAt = Time.time + 2f;
            LogInfo(message);
        }

        private bool ShouldDeferMovementRecovery(float huntTargetDistance)
        {
            // Deferral needs both conditions: the target is beyond
            // MovementRecoveryActivePlayerRange, and no living player is within that range of
            // Bundy.
            if (huntTargetDistance <= MovementRecoveryActivePlayerRange)
            {
                return false;
            }

            return CountLivingPlayersNear(transform.position, MovementRecoveryActivePlayerRange) <= 0;
        }

        /// <summary>
        /// Returns true when it issued a recovery (a sidestep, a reroute, a warp or a path refresh)
        /// and false when it only observed or waited.
        /// </summary>
        private bool TryRecoverStuckMovement(PlayerControllerB huntTarget)
        {
            // Crossing an off-mesh link is slow by nature, so the clocks are held instead of
            // scoring it as a stall.
            if (agent.isOnOffMeshLink)
            {
                _movementVelocityStallSince = 0f;
                SuspendMovementProgressClock();
                return false;
            }

            // While a sidestep hold runs, nothing is judged. When it expires, pursuit is re-aimed
            // at the target once and tracking restarts from scratch.
            if (_movementSidestepHoldUntil > 0f)
            {
                if (Time.time < _movementSidestepHoldUntil)
                {
                    return false;
                }

                _movementSidestepHoldUntil = 0f;
                UpdateMovementDestination(huntTarget);
                ResetMovementProgressTracker();
                return true;
            }

            // Any sign of intended motion counts. Desired speed above about 0.22 m/s (a squared
            // value of 0.05) is enough without a path.
            bool wantsToMove = moveTowardsDestination ||
                               movingTowardsTargetPlayer ||
                               agent.hasPath ||
                               agent.pathPending ||
                               agent.desiredVelocity.sqrMagnitude > 0.05f;
            if (!wantsToMove)
            {
                ResetMovementProgressTracker();
                return false;
            }

            Vector3 position = transform.position;
            // The first sample after a reset only records a baseline, so a stall can never be
            // declared on the first tick.
            if (!_hasLastMovementProgress)
            {
                _lastMovementProgressPosition = position;
                _lastMovementProgressAt = Time.time;
                _hasLastMovementProgress = true;
                return false;
            }

            bool velocityStalled = UpdateMovementVelocityStall();
            // Progress needs three things: no velocity stall, planar travel of at least
            // MovementStuckMinProgress from the baseline, and, if a recovery search is running,
            // that it has escaped. Progress moves the baseline.
            if (!velocityStalled &&
                PlanarDistance(position, _lastMovementProgressPosition) >= MovementStuckMinProgress &&
                (!_stuckRecoverySearchActive || StuckRecoverySearchEscaped()))
            {
                CancelStuckRecoverySearch();
                _lastMovementProgressPosition = position;
                _lastMovementProgressAt = Time.time;
                return false;
            }

            float stuckFor = Time.time - _lastMovementProgressAt;
            // A velocity stall, where the agent wants to move but barely does, uses its own
            // threshold instead of the plain distance-based one.
            float stuckThreshold = velocityStalled ? MovementVelocityStallCheckSeconds : MovementStuckCheckSeconds;
            if (stuckFor < stuckThreshold ||
                (!_stuckRecoverySearchActive && Time.time < _nextStuckRecoveryAt))
            {
                return false;
            }

            // The cheap sidestep is tried only before a node search starts, never in the middle of
            // one.
            if (!_stuckRecoverySearchActive && TryLocalSidestepRecovery(huntTarget, stuckFor))
            {
                return true;
            }

            PlayerControllerB liveTarget = CanUseLiveHuntTarget(huntTarget) ? huntTarget : null;
            // A search built for a different live target (or none) is restarted for the current
            // one.
            if (!StuckRecoverySearchMatches(liveTarget))
            {
                BeginStuckRecoverySearch(huntTarget, liveTarget, GetPursuitDestination(huntTarget), stuckFor);
            }

            StuckRecoverySearchOutcome outcome =
                AdvanceStuckRecoverySearch(out Vector3 recoveryPosition, out string searchMode);
            // Pending means the search spans several ticks, and the clocks keep running until it
            // resolves.
            if (outcome == StuckRecoverySearchOutcome.Pending)
            {
                return false;
            }

            CancelStuckRecoverySearch();
            // Every resolved outcome starts the recovery cooldown, including a deferred warp, so a
            // deferred warp is retried only after MovementStuckRecoveryCooldownSeconds.
            _nextStuckRecoveryAt = Time.time + MovementStuckRecoveryCooldownSeconds;
            if (outcome == StuckRecoverySearchOutcome.Rerouted)
            {
                // The old path is cleared before detouring to the node. The locomotion hold keeps
                // the brief detour from being overridden at once.
                agent.ResetPath();
                agent.isStopped = false;
                movingTowardsTargetPlayer = false;
                moveTowardsDestination = true;
                SetDestinationToPosition(recoveryPosition);
                HoldLocomotionIntent(0.45f);
                ResetMovementProgressTracker();
                LogMovementRecoveryWarning(
                    "Movement watchdog rerouted Bundy through AI node; target=" + PlayerLabel(huntTarget) + ", " +
                    $"stuckFor={stuckFor:F1}s, mode={searchMode}, destination={FormatVector(recoveryPosition)}.");
                return true;
            }

            // A warp is deferred only when the search chose to warp and the landing check finds
            // someone watching.
            bool warpDeferred = outcome == StuckRecoverySearchOutcome.Warped &&
                                !IsStuckAiNodeWarpUnseen(huntTarget, recoveryPosition, stuckFor, searchMode);
            if (outcome == StuckRecoverySearchOutcome.Warped &&
                !warpDeferred &&
                TryWarpAgentToNavPosition(recoveryPosition, "stuck AI-node recovery/" + searchMode))
            {
                if (IsLivingPlayer(huntTarget))
                {
                    ClearBlockedPursuitTarget(huntTarget);
                }

                UpdateMovementDestination(huntTarget);
                return true;
            }

            // Every other outcome comes here: a deferred warp, a failed warp, or a search that
            // found nothing. In each case the path is just rebuilt toward the target.
            agent.ResetPath();
            agent.isStopped = false;
            UpdateMovementDestination(huntTarget);
            // When a warp was deferred, _lastMovementProgressAt is left alone, so stuckFor keeps
            // growing. Only the baseline position moves to where Bundy now stands.
            if (warpDeferred)
            {
                // Keep the stall clock running so the warp is retried once unobserved.
                _lastMovementProgressPosition = transform.position;
            }
            else
            {
                ResetMovementProgressTracker();
            }

            LogMovementRecoveryWarning(
                "Movement watchdog refreshed Bundy's path after stalled movement; " +
                $"target={PlayerLabel(huntTarget)}, stuckFor={stuckFor:F1}s.");
            return true;
        }

        /// <summary>
        /// The same unseen gate as the boundary failsafe. It has its own log throttle and also
        /// reports the search mode and target.
        /// </summary>
        private bool IsStuckAiNodeWarpUnseen(
            PlayerControllerB huntTarget,
            Vector3 landing,
            float stuckFor,
            string searchMode)
        {
            bool seenOrigin = IsPositionObservedByAnyLivingPlayer(transform.position);
            bool seenLanding = !seenOrigin && IsPositionObservedByAnyLivingPlayer(landing);
            if (BundyUnseenWarpPolicy.MayWarp(seenOrigin, seenLanding))
            {
                return true;
            }

            if (Time.time >= _nextStuckAiNodeWarpDeferredLogAt)
            {
                _nextStuckAiNodeWarpDeferredLogAt = Time.time + BlockedEntranceFallbackLogIntervalSeconds;
                LogWarning("[BundyPursuitStall] stuck AI-node warp deferred (observed): " +
                           $"stuckFor={stuckFor:F1}s, mode={searchMode}, target={PlayerLabel(huntTarget)}, " +
                           $"observed={(seenOrigin ? "origin" : "landing")}, landing={FormatVector(landing)}.");
            }

            return false;
        }

        private bool UpdateMovementVelocityStall()
        {
            // A squared desired speed above 0.25 means more than 0.5 m/s is wanted. A squared
            // actual speed below 0.0225 means less than 0.15 m/s is achieved. Anything else, or an
            // agent that can't be queried, clears the timer.
            if (agent == null ||
                !agent.enabled ||
                !agent.isOnNavMesh ||
                agent.isOnOffMeshLink ||
                agent.desiredVelocity.sqrMagnitude <= 0.25f ||
                agent.velocity.sqrMagnitude >= 0.0225f)
            {
                _movementVelocityStallSince = 0f;
                return false;
            }

            // The value 0 means no stall is being timed. The first stalled tick starts the timer
            // and reports false.
            if (_movementVelocityStallSince <= 0f)
            {
                _movementVelocityStallSince = Time.time;
                return false;
            }

            return Time.time - _movementVelocityStallSince >= MovementVelocityStallSeconds;
        }

        private bool TryLocalSidestepRecovery(PlayerControllerB huntTarget, float stuckFor)
        {
            if (Time.time < _nextMovementSidestepAt ||
                agent == null ||
                !agent.enabled ||
                !agent.isOnNavMesh ||
                agent.isOnOffMeshLink)
            {
                return false;
            }

            // A recent clamp hit's normal gives the direction of the blocker. Otherwise facing is
            // used, and a vertical or zero normal also falls back to facing.
            Vector3 blockNormal = Time.time - _lastMovementClampHitAt <= MovementClampHitMemorySeconds
                ? _lastMovementClampHitNormal
                : transform.forward;
            blockNormal.y = 0f;
            if (blockNormal.sqrMagnitude < 0.001f)
            {
                blockNormal = transform.forward;
                blockNormal.y = 0f;
                if (blockNormal.sqrMagnitude < 0.001f)
                {
                    return false;
                }
            }

            // For a normal of (0,0,1), Cross(up, normal) is (1,0,0), a horizontal direction at
            // right angles to the blocker.
            Vector3 side = Vector3.Cross(Vector3.up, blockNormal.normalized);
            Vector3 origin = transform.position;
            // With no living target, the goal is one step to the positive side. That makes the
            // scoring prefer positive-side probes.
            Vector3 goal = IsLivingPlayer(huntTarget) ? GetPursuitDestination(huntTarget) : origin + side;
            int areaMask = agent.areaMask;
            bool found = false;
            Vector3 bestPosition = origin;
            float bestDistance = float.PositiveInfinity;
            for (int i = 0; i < MovementSidestepSampleCount; i++)
            {
                // Alternate sides, reaching a little further every pair of probes.
                float sign = i % 2 == 0 ? 1f : -1f;
                // Integer division pairs the probes: i=0,1 give t=0, which is the minimum reach.
                // i=2,3 give t=0.5, midway. i=4,5 give t=1, the maximum, and Lerp clamps anything
                // larger.
                float reach = Mathf.Lerp(MovementSidestepMinDistance, MovementSidestepMaxDistance, (i / 2) / 2f);
                // A probe is rejected if it finds no NavMesh within the sample radius, or if a
                // straight NavMesh ray from Bundy to it hits an edge.
                if (!NavMesh.SamplePosition(origin + side * (sign * reach), out NavMeshHit hit, MovementSidestepSampleRadius, areaMask) ||
                    NavMesh.Raycast(origin, hit.position, out _, areaMask))
                {
                    continue;
                }

                float distance = PlanarDistance(hit.position, goal);
                if (distance >= bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                bestPosition = hit.position;
                found = true;
            }

            // The cooldown is set even when nothing is found, so a failed sidestep isn't retried
            // every tick.
            _nextMovementSidestepAt = Time.time + MovementSidestepCooldownSeconds;
            if (!found)
            {
                return false;
            }

            agent.isStopped = false;
            movingTowardsTargetPlayer = false;
            moveTowardsDestination = true;
            SetDestinationToPosition(bestPosition);
            HoldLocomotionIntent(MovementSidestepHoldSeconds);
            // This hold is what stops TryRecoverStuckMovement from judging stalls until the
            // sidestep has had time to play out.
            _movementSidestepHoldUntil = Time.time + MovementSidestepHoldSeconds;
            _movementVelocityStallSince = 0f;
            ResetMovementProgressTracker();
            LogMovementRecoveryWarning(
                "Movement watchdog sidestepped Bundy out of a local stall; target=" + PlayerLabel(huntTarget) + ", " +
                $"stuckFor={stuckFor:F1}s, destination={FormatVector(bestPosition)}.");
            return true;
        }

        /// <summary>
        /// Rate-limited warning for watchdog recoveries that follow shortly after an action exit:
        /// the action-exit backstop left the agent held. Passive — nothing here mutates movement
        /// state. Shares the recovery log throttle (_nextMovementRecoveryLogAt).
        /// </summary>
        private void LogPostActionMovementRecoveryBugSignal(string message)
        {
            if (Time.time < _nextMovementRecoveryLogAt)
            {
                return;
            }

            _nextMovementRecoveryLogAt = Time.time + 2f;
            LogWarning(message);
        }

        private void LogMovementRecoveryWarning(string message)
        {
            // Without DebugLogs nothing is logged and the throttle isn't consumed. With it, any
            // one of the three recovery loggers silences the others for 2 s.
            if (!DebugLogs || Time.time < _nextMovementRecoveryLogAt)
            {
                return;
            }

            _nextMovementRecoveryLogAt = Time.time + 2f;
            LogWarning(message);
        }

        private void ResetMovementProgressTracker()
        {
            CancelStuckRecoverySearch();
            _lastMovementProgressPosition = transform.position;
            _lastMovementProgressAt = Time.time;
            // Clearing the flag makes the next TryRecoverStuckMovement tick re-seed the baseline
            // and return false.
            _hasLastMovementProgress = false;
        }

        /// <summary>
        /// Keeps the movement-stall clock neutral while Bundy is deliberately doing something else,
        /// so an action doesn't get scored as wedged movement when it resumes.
        /// </summary>
        private void SuspendMovementProgressClock()
        {
            if (!_hasLastMovementProgress)
            {
                _lastMovementProgressPosition = transform.position;
                _lastMovementProgressAt = Time.time;
                _hasLastMovementProgress = true;
                return;
            }

            // Each call adds the last frame's duration. When it runs every frame, the measured
            // stuck time stays where it was before the suspension.
            _lastMovementProgressAt += Time.deltaTime;
            _movementVelocityStallSince = 0f;
        }

        private void UnlockAgentForMovement(string reason)
        {
            // Root motion and special-animation flags are cleared even when the agent is disabled,
            // so those states don't outlive an action.
            if (creatureAnimator != null)
            {
                creatureAnimator.applyRootMotion = false;
            }

            inSpecialAnimation = false;
            inSpecialAnimationWithPlayer = null;

            if (agent == null || !agent.enabled)
            {
                return;
            }

            agent.updatePosition = true;
            if (!UsesManualTargetFacing)
            {
                agent.updateRotation = !ManualPursuitControlsAgentRotation;
            }
            agent.stoppingDistance = StopDistance;
            agent.angularSpeed = AgentAngularSpeedDegrees;
            // Acceleration is only ever raised here, never lowered below AgentAcceleration.
            agent.acceleration = Mathf.Max(agent.acceleration, AgentAcceleration);

            if (!agent.isOnNavMesh)
            {
                return;
            }

            // If the simulated position has drifted more than 0.5 m (a squared value of 0.25) from
            // the transform, the agent is warped back onto the body. Otherwise the new path would
            // start from the stale spot.
            if ((agent.nextPosition - transform.position).sqrMagnitude > 0.25f)
            {
                agent.Warp(transform.position);
            }

            agent.ResetPath();
            agent.isStopped = false;
            LogInfo($"Agent unlocked for movement; reason={reason}.");
        }

        private Vector3 GetPursuitDestination(PlayerControllerB target)
        {
            // Uses the stranger snapshot point instead of the live position whenever
            // ShouldUseStrangerSnapshotDestination says so.
            if (ShouldUseStrangerSnapshotDestination(target))
            {
                return GetStrangerSnapshotDestination();
            }

            return target.transform.position;
        }

        private Vector3 ApplyCombatManeuver(PlayerControllerB target, Vector3 directDestination)
        {
            // Steps in order: select a behavior, build its destination (falling back to a direct
            // chase if that fails), then snap it to the NavMesh.
            Vector3 away = transform.position - target.transform.position; // from player to Bundy
            away.y = 0f;
            float distance = away.magnitude;
            float engageRange = Mathf.Max(BasicAttackRange, GetBasicAttackStartRange(BasicAttackRange));
            // When Bundy and the player are within 0.1 m, facing stands in for the direction from
            // the player.
            Vector3 dirFromPlayer = distance > 0.1f
                ? away / distance
                : transform.forward;

            CombatBehavior behavior = SelectCombatBehavior(target, distance, engageRange);
            if (!TryBuildManeuverDestination(
                    target, ref behavior, distance, engageRange, dirFromPlayer,
                    directDestination, out Vector3 desired))
            {
                behavior = CombatBehavior.DirectChase;
                desired = directDestination;
            }
            _currentCombatBehavior = behavior;

            // If the snap fails, _currentCombatBehavior still holds the chosen behavior, but the
            // lateral timestamp is not updated.
            if (!TryResolveNavigableDestination(desired, out Vector3 navigable))
            { // can't get to that spot — just close in directly
                return directDestination;
            }

            if (behavior == CombatBehavior.CircleLeft ||
                behavior == CombatBehavior.CircleRight ||
                behavior == CombatBehavior.Backstep)
            {
                _lastLateralManeuverAt = Time.time;
            }

            return navigable;
        }

        /// <summary>
        /// Example with engageRange 2: close-in is needed beyond 3.6 m, engage range is above 2.2 m
        /// up to 3.6 m, and a player behind within 2.7 m triggers Reorient. The Reorient and
        /// attack-ready branches bypass the behavior hold.
        /// </summary>
        private CombatBehavior SelectCombatBehavior(
            PlayerControllerB target,
            float distance,
            float engageRange)
        {
            bool playerBehind = IsPlayerBehindBundy(target);
            bool losBlocked = UsesAttackLunge && !HasClearLungePathTo(target.transform.position);
            bool needsCloseIn = distance > engageRange * 1.8f;
            bool atEngageRange = !needsCloseIn &&
                                 distance > engageRange * 1.1f;
            float untilAttack = Mathf.Max(0f, _nextAttackAllowedAt - Time.time);
            bool playerMoving = _trackedTargetVelocity.sqrMagnitude > 0.25f;

            if (playerBehind && distance <= engageRange * 1.35f)
            {
                return CommitCombatBehavior(CombatBehavior.Reorient, 0.45f);
            }

            // Attack off cooldown: stop orbiting and strike.
            if (untilAttack <= 0f)
            {
                if (!losBlocked && distance <= engageRange)
                {
                    // Attack-ready branches commit with duration 0, so the next tick can
                    // re-evaluate at once.
                    return CommitCombatBehavior(CombatBehavior.DirectChase, 0f);
                }

                return CommitCombatBehavior(needsCloseIn && playerMoving
                    ? CombatBehavior.Intercept
                    : CombatBehavior.DirectChase, 0f);
            }

            // Only the later branches respect the committed hold. A player behind, or an attack
            // coming off cooldown, always pre-empts it.
            if (Time.time < _nextCombatBehaviorChangeAt)
            {
                return _currentCombatBehavior;
            }

            // Attack dwell guard: keep a maneuver from running into the next attack window.
            // When the remaining window is too short, close in directly and re-evaluate.
            float guard = CombatManeuverAttackGuardEnabled
                ? Mathf.Max(0f, CombatManeuverAttackDwellSeconds)
                : 0f;
            // Example: 2 s until the attack with a 0.5 s guard gives a 1.5 s window. The maneuver
            // lasts the lesser of the base duration and 1.5 s.
            float maneuverWindow = untilAttack - guard;
            if (maneuverWindow < Mathf.Max(0.1f, CombatManeuverMinWindowSeconds))
            {
                return CommitCombatBehavior(CombatBehavior.DirectChase, 0f);
            }

            float baseDuration = Mathf.Max(0.55f, CombatManeuverDuration);
            float maneuverDuration = Mathf.Min(baseDuration, maneuverWindow);

            if (needsCloseIn)
            {
                // Too far to strike — a longer chase beats a floating circle.
                return CommitCombatBehavior(playerMoving
                    ? CombatBehavior.Intercept
                    : CombatBehavior.DirectChase, maneuverDuration);
            }

            // Two or more consecutive misses at engage range switch Bundy from circling to backing
            // off.
            if (atEngageRange && !losBlocked && _consecutiveAttackMisses >= 2)
            {
                return CommitCombatBehavior(CombatBehavior.Backstep, maneuverDuration);
            }

            if (atEngageRange || losBlocked)
            {
                return CommitCombatBehavior(NextCircleBehavior(), maneuverDuration);
            }

            // Within 1.1 times engageRange with a clear lunge line, Bundy backsteps.
            return CommitCombatBehavior(CombatBehavior.Backstep, maneuverDuration);
        }

        private CombatBehavior NextCircleBehavior()
        {
            // The flag flips on every call, so consecutive circle choices alternate direction.
            _nextCombatCircleLeft = !_nextCombatCircleLeft;
            return _nextCombatCircleLeft ? CombatBehavior.CircleLeft : CombatBehavior.CircleRight;
        }

        private bool TryBuildManeuverDestination(
            PlayerControllerB target,
            ref CombatBehavior behavior,
            float distance,
            float engageRange,
            Vector3 dirFromPlayer,
            Vector3 directDestination,
            out Vector3 destination)
        {
            switch (behavior)
            {
                // Intercept aims at a position predicted 0.55 s ahead, scaled by engageRange times
                // FinisherGoreBedVolume.
                case CombatBehavior.Intercept:
                    destination = PredictTargetPosition(
                        target,
                        0.55f,
                        engageRange * FinisherGoreBedVolume);
                    return true;

                case CombatBehavior.CircleLeft:
                case CombatBehavior.CircleRight:
                    return TryBuildCircleArcWaypoint(target,
                        behavior == CombatBehavior.CircleLeft,
                        distance, engageRange, dirFromPlayer, out destination);

                case CombatBehavior.Backstep:
                    if (TryBuildBackstepDestination(distance, engageRange, dirFromPlayer, out destination))
                    {
                        return true;
                    }

                    // The ref parameter lets the caller record the substituted circle behavior
                    // instead of Backstep.
                    behavior = NextCircleBehavior(); // blocked backstep falls back to a circle arc
                    return TryBuildCircleArcWaypoint(target,
                        behavior == CombatBehavior.CircleLeft,
                        distance, engageRange, dirFromPlayer, out destination);

                case CombatBehavior.Reorient:
                    destination = transform.position; // hold ground and rotate toward the player
                    return true;

                default:
                    destination = directDestination;
                    return true;
            }
        }

        private bool TryBuildCircleArcWaypoint(
            PlayerControllerB target,
            bool circleLeft,
            float distance,
            float engageRange,
            Vector3 dirFromPlayer,
            out Vector3 destination)
        {
            // The orbit radius stays between engageRange times FinisherGoreBedVolume and 1.25
            // times engageRange, and is never below 0.5 m.
            float radius = Mathf.Clamp(
                distance,
                engageRange * FinisherGoreBedVolume,
                engageRange * 1.25f);
            radius = Mathf.Max(0.5f, radius);

            // Orbit in small arc steps: choose the angle whose chord on the orbit circle is at
            // least the needed clearance, then clamp it to the configured step range.
            float chordNeeded = Mathf.Max(StopDistance + 0.75f, 1.25f);
            // A chord equals 2r·sin(θ/2). For r=2 and a 1.25 chord, asin(0.3125) is about 18.2°,
            // so θ is about 36.4°. Clamp01 keeps asin defined when the chord exceeds the diameter,
            // which gives 180°.
            float stepDegrees = 2f * Mathf.Asin(Mathf.Clamp01(chordNeeded / (2f * radius))) * Mathf.Rad2Deg;
            // The configured step, clamped to 10 to 120, is only a cap. With a setting of 45, the
            // 36.4° from the example stands.
            float step = Mathf.Min(
                Mathf.Clamp(CombatManeuverArcStepDegrees, 10f, 120f),
                Mathf.Max(10f, stepDegrees));
            // The direction from the player is rotated about the vertical axis, with the sign set
            // by circleLeft. The waypoint therefore lies on the orbit circle, one step away from
            // Bundy's current bearing.
            Vector3 arcDir = Quaternion.Euler(0f, circleLeft ? step : -step, 0f) * dirFromPlayer;
            destination = target.transform.position + arcDir * radius;
            return true;
        }
    }
}
