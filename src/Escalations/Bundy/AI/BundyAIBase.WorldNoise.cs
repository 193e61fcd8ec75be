/*
 * Turns world noises and periodic sight checks into one last-known-position snapshot of the hunted
 * player, and drives a perception state machine through Hunt, Track, Search and Ping.
 * OnWorldNoiseEvent filters each noise by attribution, range, per-kind cooldown and confidence,
 * then hands it to AcquireStrangerContact. That method pins the contact to the NavMesh, derives a
 * velocity from consecutive live contacts and extends the hunt hold. BeginStrangerSearch picks
 * roam points around a seed, and MaybeSkipUnpathableSearchRoamPoint advances past points that
 * never get a path, falling through to BeginStrangerPings. Pings re-estimate the target's position
 * with noise that shrinks as escalation grows, and may commit to lurking at an entrance near that
 * estimate; shared snapshot, window and lurk fields tie these paths together.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Escalations.Bundy.AI
{
    public abstract partial class BundyAIBase : EnemyAI
    {
        // ------------------------------------------------------------------ //
        // World-noise ingress.
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Handles a world noise event. Only noises attributed to the hunted
        /// player, within range and past the per-kind cooldown, become contacts.
        /// </summary>
        internal void OnWorldNoiseEvent(Vector3 position, BundyWorldNoise meaning,
            PlayerControllerB causedBy = null, float confidenceOverride = -1f)
        {
            // Only the owning instance processes noise, and only while the noise bus setting is
            // on.
            if (!IsOwner || !WorldNoiseBusEnabled) return;
            // A noise is dropped when no stranger target is being hunted, during a non-target
            // interrupt or a stagger, or once the target is no longer a living player.
            if (!_strangerTargetingActive || _pursuitMode == PursuitMode.NonTargetInterrupt ||
                _actionKind == ActionKind.Stagger || !IsLivingPlayer(_strangerTarget))
                return;

            string label = BundyWorldNoiseCatalog.GetLabel(meaning);
            // A living explicit causer wins; otherwise credit goes to the nearest living player
            // within the attribution radius of the noise. If nobody is found, attributedTo is
            // null, which can never equal a living _strangerTarget, so the noise is ignored below.
            PlayerControllerB attributedTo = IsLivingPlayer(causedBy)
                ? causedBy
                : FindLivingPlayerNearPosition(position, WorldNoiseAttributionRadiusMeters);

            if (attributedTo != _strangerTarget)
            {
                if (DebugLogs)
                    LogInfo(BundyLogCategory.Perception, 1,
                        $"[BundyWorldNoise] {label} ignored; causer={PlayerLabel(attributedTo)} is not the hunted player.");
                return;
            }

            // An infinite catalog radius means the noise is audible at any distance, so the range
            // check is skipped.
            float radius = BundyWorldNoiseCatalog.GetAudibleRadius(meaning);
            if (!float.IsPositiveInfinity(radius))
            {
                // The catalog radius is scaled and floored at zero. For example, a 20 m radius
                // with scale 1.5 accepts noises up to 30 m from this enemy.
                radius = Mathf.Max(0f, radius * WorldNoiseRadiusScale);
                float dist = Vector3.Distance(transform.position, position);
                if (dist > radius)
                {
                    if (DebugLogs)
                        LogInfo(BundyLogCategory.Perception, 1,
                            $"[BundyWorldNoise] {label} out of range distance={dist:F1}m radius={radius:F1}m.");
                    return;
                }
            }

            // The enum value indexes the cooldown array, and kinds outside its bounds bypass the
            // cooldown entirely. The cooldown is armed only after the attribution and range
            // checks, so rejected noises do not consume it.
            int codeIndex = (int)meaning;
            if (codeIndex >= 0 && codeIndex < _worldNoiseNextAcceptAt.Length)
            {
                if (Time.time < _worldNoiseNextAcceptAt[codeIndex])
                    return;
                // Cooldowns are tracked per kind, so a different kind heard in the same instant is
                // still accepted. The cooldown is armed even if the confidence check below then
                // skips the noise.
                _worldNoiseNextAcceptAt[codeIndex] = Time.time
                                                   + Mathf.Max(0f, WorldNoiseEventCooldownSeconds);
            }

            // Any non-negative override replaces the catalog confidence, and the default of -1
            // selects the catalog value; both are clamped to [0,1].
            float confidence = confidenceOverride >= 0f
                ? Mathf.Clamp01(confidenceOverride)
                : Mathf.Clamp01(BundyWorldNoiseCatalog.GetConfidence(meaning));
            bool liveQuality = confidence >= Mathf.Clamp01(WorldNoiseLiveConfidenceThreshold);
            // A noise below the live threshold is discarded while the sight grace window is still
            // open, so a vague noise cannot overwrite a fresher live snapshot.
            if (!liveQuality && Time.time <= _strangerLiveTargetUntil)
            {
                if (DebugLogs)
                    LogInfo(BundyLogCategory.Perception, 1,
                        $"[BundyWorldNoise] {label} skipped; live tracking is better than confidence={confidence:F2}.");
                return;
            }

            // Jitter grows as confidence falls. With a 4 m setting and confidence 0.75, jitter is
            // 4 × 0.25 = 1 m; confidence 1 gives no jitter.
            float jitter = Mathf.Max(0f, WorldNoisePositionNoiseMeters) * (1f - confidence);
            Vector3 contactPosition = ApplyInferredPositionJitter(position, jitter);
            var quality = liveQuality
                ? StrangerContactQuality.Live
                : StrangerContactQuality.Inferred;
            AcquireStrangerContact(contactPosition,
                $"world noise {label} confidence={confidence:F2}",
                quality);

            if (DebugLogs)
            {
                LogInfo(BundyLogCategory.Perception, 0,
                    $"[BundyWorldNoise] {label} accepted confidence={confidence:F2} quality={(liveQuality ? "live" : "inferred")} " +
                    $"jitter={jitter:F1}m source={FormatVector(position)} pinned={FormatVector(_strangerLastKnownPosition)}");
            }
        }

        /// <summary>
        /// Offsets the position horizontally by a uniform random point inside a disc of radius
        /// jitterMeters and keeps its height; 0.01 m or less returns the position unchanged.
        /// </summary>
        private static Vector3 ApplyInferredPositionJitter(Vector3 position, float jitterMeters)
        {
            if (jitterMeters <= 0.01f) return position;
            // The circle's y component is applied to world z, so the offset stays in the
            // horizontal plane.
            Vector2 r = UnityEngine.Random.insideUnitCircle * jitterMeters;
            return new Vector3(position.x + r.x, position.y, position.z + r.y);
        }
        // ------------------------------------------------------------------ //
        // Acquisition, motion smoothing, memory refresh, and ping scheduling.
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Retains one stranger contact snapshot. Periodic sight refreshes it;
        /// noise and other one-shot cues call this same path.
        /// </summary>
        private void AcquireStrangerContact(Vector3 contactPosition,
            string reason,
            StrangerContactQuality quality = StrangerContactQuality.Live,
            bool routineSightRefresh = false)
        {
            // Contacts are ignored unless a living stranger target is actively being hunted.
            if (!_strangerTargetingActive || !IsLivingPlayer(_strangerTarget))
                return;

            // Velocity must be computed before the snapshot fields are overwritten, because it
            // differences the new pinned position against the previous snapshot position and time.
            Vector3 pinned = ResolveSnapshotToNavMesh(contactPosition);
            UpdateStrangerLastKnownVelocity(pinned, quality);
            _strangerLastKnownPosition = pinned;
            _strangerLastKnownAt = Time.time;
            _hasStrangerLastKnownPosition = true;
            // A fresh contact supersedes any earlier destination override:
            // go back to chasing the (now current) snapshot directly.
            _strangerPredictedPursuitAt = float.NegativeInfinity;
            _lastKnownPursuitPosition = _strangerLastKnownPosition;
            _hasLastKnownPursuitPosition = true;
            ClearStrangerDestinationOverride();
            // A contact while on the way to an exit ends that exit lurk.
            EndStrangerExitLurk();
            // Every contact reopens both windows from now: the short live-sight grace and the
            // longer pursuit memory.
            _strangerLiveTargetUntil = Time.time + Mathf.Max(0f, SightMemoryGraceSeconds);
            _strangerRecentMemoryUntil = Time.time + Mathf.Max(0f, PursuitMemorySeconds);

            // Inferred contacts hold the hunt for the noise dwell time when hunt dwell is enabled;
            // live contacts, or all contacts with dwell disabled, use the sight grace time.
            bool inferredHuntDwell = quality == StrangerContactQuality.Inferred
                                     && HuntDwellEnabled;
            float candidateHoldUntil = Time.time + Mathf.Max(0f,
                inferredHuntDwell
                    ? NoiseContactHuntDwellSeconds
                    : SightMemoryGraceSeconds);
            // Entering Hunt from another state, or on first initialization, restarts the hold and
            // the hunt start time. Inside Hunt the hold can only be extended.
            if (_strangerPerceptionState != StrangerPerceptionState.Hunt
                || !_strangerPerceptionInitialized)
            {
                _strangerHuntHoldUntil = candidateHoldUntil;
                _strangerHuntStartedAt = Time.time;
                _strangerHuntContactQuality = quality;
            }
            else
            {
                float previousUntil = _strangerHuntHoldUntil;
                // Quality is replaced only when this contact reaches at least as far as the
                // current hold. Example: a live hold ends at t=20 and an inferred contact at t=12
                // offers t=18, so the hold stays at 20 and remains live.
                if (candidateHoldUntil >= _strangerHuntHoldUntil)
                    _strangerHuntContactQuality = quality;
                _strangerHuntHoldUntil = Mathf.Max(_strangerHuntHoldUntil, candidateHoldUntil);
                if (!routineSightRefresh && DebugLogs)
                {
                    // Mid-HUNT witness: still the same manhunt, but every one of
                    // these moves _strangerHuntHoldUntil forward. Capturing the
                    // timeline here is what separates "extended by repeated cheap
                    // contacts" from "hunt survived for its full duration".
                    LogInfo(BundyLogCategory.Perception, 0,
                        "[BundyPerception] state=HUNT reason=" + reason +
                        " (mid-hunt contact=" + (quality == StrangerContactQuality.Inferred ? "inferred" : "live") + " " +
                        $"heldFor={Mathf.Max(0f, Time.time - _strangerHuntStartedAt):F1}s " +
                        $"extendedBy={Mathf.Max(0f, _strangerHuntHoldUntil - previousUntil):F1}s " +
                        $"holdRemaining={Mathf.Max(0f, _strangerHuntHoldUntil - Time.time):F1}s)");
                }
            }

            // Called after all fields are set. When already in Hunt this only confirms the state,
            // because TransitionStrangerPerception acts on real changes only.
            TransitionStrangerPerception(StrangerPerceptionState.Hunt, reason);
        }

        /// <summary>
        /// Velocity is taken only from two consecutive live contacts whose time gap lies in (min,
        /// max]; any other case stores zero, so no prediction is made.
        /// </summary>
        private void UpdateStrangerLastKnownVelocity(Vector3 newPosition,
            StrangerContactQuality quality)
        {
            if (quality != StrangerContactQuality.Live || !_hasStrangerLastKnownPosition)
            {
                _strangerLastKnownVelocity = Vector3.zero;
                return;
            }

            float elapsed = Time.time - _strangerLastKnownAt;
            if (elapsed <= StrangerVelocityMinSampleSeconds || elapsed > StrangerVelocityMaxSampleSeconds)
            {
                _strangerLastKnownVelocity = Vector3.zero;
                return;
            }

            // Example: 3 m moved in 0.5 s gives 6 m/s, which is kept; 6 m in 0.5 s gives 12 m/s,
            // which is above the 10 m/s cap and is zeroed.
            Vector3 raw = (newPosition - _strangerLastKnownPosition) / elapsed;
            const float maxSpeedMetersPerSecond = 10f;
            _strangerLastKnownVelocity = raw.sqrMagnitude
                > maxSpeedMetersPerSecond * maxSpeedMetersPerSecond
                ? Vector3.zero
                : raw;
        }

        /// <summary>
        /// Returns false only when there is no snapshot or the pursuit memory has expired;
        /// predicted still holds the raw snapshot in that case.
        /// </summary>
        private bool TryGetPredictedPursuitPosition(out Vector3 predicted)
        {
            predicted = _strangerLastKnownPosition;
            if (!_hasStrangerLastKnownPosition || Time.time > _strangerRecentMemoryUntil)
                return false;
            // With negligible velocity the snapshot itself is the prediction, and the cache is not
            // touched.
            if (_strangerLastKnownVelocity.sqrMagnitude <= 0.01f)
                return true;
            // Reuses the last extrapolation for a short time, which saves repeated NavMesh
            // sampling. New contacts and pings reset the cache timestamp to negative infinity.
            if (Time.time - _strangerPredictedPursuitAt <= PursuitPredictionCacheSeconds)
            {
                predicted = _strangerPredictedPursuitPosition;
                return true;
            }

            // The extrapolation horizon is the snapshot's age, clamped. Example: 4 m/s, a snapshot
            // 1.5 s old and a 1 s cap project 4 m ahead, and that point is then pinned to the
            // NavMesh.
            float aheadSeconds = Mathf.Clamp(Time.time - _strangerLastKnownAt,
                0f, PursuitPredictionMaxExtrapolationSeconds);
            predicted = ResolveSnapshotToNavMesh(
                _strangerLastKnownPosition + _strangerLastKnownVelocity * aheadSeconds);
            _strangerPredictedPursuitPosition = predicted;
            _strangerPredictedPursuitAt = Time.time;
            return true;
        }

        /// <summary>
        /// Periodic sight rechecks run only in Hunt or Track, with a living target and no stagger.
        /// </summary>
        private void UpdateStrangerSightRefresh()
        {
            if (isEnemyDead || !_strangerTargetingActive || !_strangerPerceptionInitialized ||
                _actionKind == ActionKind.Stagger ||
                (_strangerPerceptionState != StrangerPerceptionState.Hunt &&
                 _strangerPerceptionState != StrangerPerceptionState.Track) ||
                !IsLivingPlayer(_strangerTarget))
                return;

            if (Time.time < _nextStrangerSightRefreshAt) return;
            // The next refresh is scheduled before the attempt, so a failed check still waits a
            // full interval.
            _nextStrangerSightRefreshAt = Time.time + StrangerSightRefreshIntervalSeconds;

            TryRefreshStrangerLiveTargetKnowledge(_strangerTarget);
        }

        /// <summary>
        /// The hold is released only after the live grace window has passed, and then only when the
        /// enemy has reached the last-known spot or the target is sheltered in the closed ship;
        /// reason is set only when true is returned.
        /// </summary>
        private bool TryReleaseStrangerHuntHold(out string reason)
        {
            reason = null;
            if (Time.time <= _strangerLiveTargetUntil) return false;

            // Arrival tolerance is StopDistance plus 0.75 m.
            if (_hasStrangerLastKnownPosition &&
                Vector3.Distance(transform.position, _strangerLastKnownPosition) <= StopDistance + 0.75f)
            {
                reason = "hunt dwell reached last-known position";
                return true;
            }

            // Once the target is sheltered inside the closed ship, the ship
            // siege owns further pressure: release the hunt hold.
            if (IsStrangerTargetShelteredInClosedShip())
            {
                reason = "hunt dwell yielded to ship siege";
                return true;
            }

            return false;
        }

        private void TransitionStrangerPerception(StrangerPerceptionState state, string reason)
        {
            // The first call always counts as a change, because the stored state is meaningless
            // before initialization.
            bool changed = !_strangerPerceptionInitialized || _strangerPerceptionState != state;
            StrangerPerceptionState previous = _strangerPerceptionState;
            _strangerPerceptionState = state;
            _strangerPerceptionInitialized = true;
            if (!changed) return;

            // A pursuit search survives only the Hunt to Track step; every other real change stops
            // it.
            if (!(previous == StrangerPerceptionState.Hunt &&
                  state == StrangerPerceptionState.Track))
            {
                StopPursuitSearchIfActive();
            }
            if (DebugLogs)
            {
                LogInfo(BundyLogCategory.Perception, 0,
                    $"[BundyPerception] state={state.ToString().ToUpperInvariant()} reason={reason} previous={previous.ToString().ToUpperInvariant()}");
            }
            // This log is written regardless of DebugLogs.
            if (_sawStalled)
            {
                LogInfo(
                    $"Saw stall held across perception change {previous.ToString().ToUpperInvariant()}->{state.ToString().ToUpperInvariant()}; " +
                    $"stalledFor={Time.time - _sawStalledAt:F1}s (pull-start watchdog armed).");
            }
            if (state == StrangerPerceptionState.Track)
            {
                // Track progress metrics restart here. The best distance starts at infinity, so
                // the first measurement always counts as an improvement.
                _strangerTrackStartedAt = Time.time;
                _strangerTrackBestDistance = float.PositiveInfinity;
                _strangerTrackBestFromPath = false;
                _strangerTrackMetricSwitchSince = float.NegativeInfinity;
                _strangerTrackElevatorHeldSeconds = 0f;
                _strangerTrackBestDistanceAt = Time.time;
            }

            if (state == StrangerPerceptionState.Hunt)
            {
                // The spot vocal is queued on every real entry into Hunt, on any instance that
                // reaches this point; the audio below is server-only.
                QueueVocal(BundyAudioCue.Spot, 1f, "perception acquire: " + reason);

                // HUNT (re)acquisition: start the movement loop audio window and,
                // where the subclass opts in, play the pull-start cue.
                if (IsServer)
                {
                    TryStartMovementLoopAudioWindow("Stranger HUNT acquire");
                    if (UsesPerceptionAcquireRev && PullStartAudioCue.HasValue)
                        PlayRandomBundyAudio(PullStartAudioCue.Value,
                            1.0f, 0.98f, 1.02f);
                }
            }
            else if (previous == StrangerPerceptionState.Hunt && IsServer &&
                     _movementLoopAudioRequested)
            {
                // On leaving Hunt, a movement loop audio request that is still active is re-issued
                // from the server.
                SetMovementLoopAudioRequested(true, true);
            }
        }

        /// <summary>
        /// Falls back to the enemy's own position when no snapshot exists.
        /// </summary>
        private Vector3 GetStrangerSearchSeedPosition()
        {
            if (!_hasStrangerLastKnownPosition)
                return transform.position;
            return _strangerLastKnownPosition;
        }

        private void BeginStrangerSearch(Vector3 center, string reason)
        {
            // The center is pinned to the NavMesh and set as the destination first; a successful
            // roam pick below replaces it, and otherwise the agent heads to the center.
            _strangerSearchCenter = ResolveSnapshotToNavMesh(center);
            _strangerSearchStartedAt = Time.time;
            _strangerSearchElevatorHeldSeconds = 0f;
            // The roam count is clamped to 2 to 4, whatever the setting.
            _strangerSearchRoamPointsRemaining = Mathf.Clamp(SearchRoamPointCount, 2, 4);
            // A fresh search always re-arms the motion-biased first roam point.
            _strangerSearchRoamBiasPending = true;
            _searchRoamPathlessSeconds = 0f;
            // Positive infinity suspends pings until BeginStrangerPings schedules one for now. The
            // live and hunt windows are closed so stale sight cannot keep the hunt alive.
            _nextStrangerPingAt = float.PositiveInfinity;
            _strangerLiveTargetUntil = float.NegativeInfinity;
            _strangerHuntHoldUntil = float.NegativeInfinity;
            SetStrangerDestinationOverride(_strangerSearchCenter, "search-center");
            EndStrangerExitLurk();

            TransitionStrangerPerception(StrangerPerceptionState.Search, reason);
            TrySetNextStrangerSearchRoamPoint();
        }

        private bool TrySetNextStrangerSearchRoamPoint()
        {
            if (_strangerSearchRoamPointsRemaining <= 0 || !AgentReadyForMovement())
                return false;

            // The roam radius is floored at 2 m.
            float radius = Mathf.Max(2f, SearchRoamRadiusMeters);

            // Widen the stretch of the roam to refind a target, the longer they stay away from their last known position
            float lostFraction = Mathf.Clamp01(Mathf.Max(0f, Time.time - _strangerLastKnownAt)
                                               / Mathf.Max(1f, SearchWindowSeconds));
            // Example: a 8 m radius, 10 s since the last contact and a 20 s window give fraction
            // 0.5 and an outer radius of 14 m; at a full window it reaches 20 m.
            float outerRadius = radius * Mathf.Lerp(1f, 2.5f, lostFraction);

            // The heading bias applies only to the first roam point of a search, while memory is
            // valid and a real velocity is known.
            bool biased = _strangerSearchRoamBiasPending &&
                          Time.time <= _strangerRecentMemoryUntil &&
                          _strangerLastKnownVelocity.sqrMagnitude > 0.01f;
            float headingYaw = 0f;
            if (biased)
            {
                Vector3 dir = _strangerLastKnownVelocity;
                dir.y = 0f;
                if (dir.sqrMagnitude > 0.0001f)
                    headingYaw = Quaternion.LookRotation(dir).eulerAngles.y;
                else
                    biased = false;
            }

            // At most one re-centering pass: if the whole annulus around the
            // seeded search center fails to path, the remaining roam points
            // re-center around the current position instead.
            for (int pass = 0; pass < 2; pass++)
            {
                // Pass 0 snaps samples within 4 m of points around the search center. Pass 1
                // re-centers on the enemy with a wider snap radius and a smaller inner ring.
                Vector3 sampleCenter = pass == 0 ? _strangerSearchCenter : transform.position;
                float minFraction = pass == 0 ? 0.35f : 0.15f;
                float sampleRadius = pass == 0 ? 4f : Mathf.Max(6f, outerRadius * 0.75f);

                for (int attempt = 0; attempt < 12; attempt++)
                {
                    // The first six attempts of the first pass sample a
                    // motion-biased heading cone; the rest use the full ring.
                    bool useBias = biased && pass == 0 && attempt < 6;
                    float angle = useBias
                        ? headingYaw + UnityEngine.Random.Range(-45f, 45f)
                        : UnityEngine.Random.Range(0f, 360f);
                    // Example with a 14 m outer radius: biased picks fall between 7 and 14 m, pass
                    // 0 unbiased picks between 4.9 and 14 m, and pass 1 picks between 2.1 and 14
                    // m.
                    float distance = UnityEngine.Random.Range(
                        outerRadius * (useBias ? 0.5f : minFraction), outerRadius);
                    Vector3 offset = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * distance;
                    if (!NavMesh.SamplePosition(sampleCenter + offset, out NavMeshHit hit, sampleRadius, NavMesh.AllAreas))
                        continue;
                    // Only points reachable by a complete path are accepted; partial paths count
                    // as failures.
                    if (!TryCalculateCompletePath(hit.position, out _))
                        continue;

                    _strangerSearchRoamPointsRemaining--;
                    // Any pathable pick satisfies the "first roam point"
                    // contract, so the bias is cleared here.
                    _strangerSearchRoamBiasPending = false;
                    SetStrangerDestinationOverride(hit.position,
                        pass == 0 ? "search-roam" : "search-roam-recentered");
                    if (pass == 1 && DebugLogs)
                    {
                        LogInfo(BundyLogCategory.Perception, 0,
                            $"[BundyPerception] state=SEARCH reason=roam re-centered after failed annulus " +
                            $"(center={FormatVector(_strangerSearchCenter)} recenteredOn={FormatVector(transform.position)} " +
                            $"point={FormatVector(hit.position)} radius={outerRadius:F1}m remaining={_strangerSearchRoamPointsRemaining})");
                    }
                    return true;
                }
            }

            // Exhausting both passes zeroes the remaining count, so later calls return false at
            // once.
            _strangerSearchRoamPointsRemaining = 0;
            _strangerSearchRoamBiasPending = false;
            if (DebugLogs)
            {
                LogInfo(BundyLogCategory.Perception, 0,
                    $"[BundyPerception] state=SEARCH reason=roam sampling failed both passes " +
                    $"(center={FormatVector(_strangerSearchCenter)} radius={outerRadius:F1}m roam ended early)");
            }
            return false;
        }

        /// <summary>
        /// A committed roam point that cannot be reached must not strand the
        /// stranger. After two seconds without a path the roam point is
        /// treated as unpathable and the next one is chosen; if none can be
        /// sampled, the search ends early and pings begin.
        /// </summary>
        private bool MaybeSkipUnpathableSearchRoamPoint()
        {
            float now = Time.time;
            // The first tick counts as zero, and any gap between ticks is clamped, so one long
            // pause cannot trip the watchdog alone.
            float deltaTime = float.IsNegativeInfinity(_searchRoamWatchdogTickAt)
                ? 0f
                : Mathf.Clamp(now - _searchRoamWatchdogTickAt, 0f, SearchRoamWatchdogMaxTickSeconds);
            _searchRoamWatchdogTickAt = now;

            // The watchdog only applies while the destination is a roam point, whether centered or
            // re-centered.
            bool onRoamOverride = _hasStrangerDestinationOverride
                && (_strangerDestinationOverrideKind == "search-roam"
                    || _strangerDestinationOverrideKind == "search-roam-recentered");
            bool pointsRemaining = _strangerSearchRoamPointsRemaining > 0;
            bool arrived = onRoamOverride && Vector3.Distance(transform.position,
                GetStrangerSnapshotDestination()) <= StopDistance + StrangerDestinationReachedPadding;
            // A hold-pending pursuit resolution within max(1, 3 × AIIntervalTime) seconds counts
            // as an intentional wait; for example, with a 0.2 s interval the window is 1 s.
            bool deferring = now - _lastPursuitResolutionAt <=
                Mathf.Max(1f, AIIntervalTime * 3f) &&
                (_lastPursuitResolution == PursuitResolutionKind.HoldSmartPending ||
                 _lastPursuitResolution == PursuitResolutionKind.HoldFallbackPending);

            // Any situation where a missing path is expected resets the counter, so only
            // continuous pathless time on a roam point accumulates.
            if (!onRoamOverride || !pointsRemaining || arrived ||
                deferring ||
                (_smartPathing != null && _smartPathing.ElevatorRideInProgress) ||
                IsActionLocked() || !AgentReadyForMovement() ||
                agent.pathPending || agent.hasPath)
            {
                _searchRoamPathlessSeconds = 0f;
                return false;
            }

            _searchRoamPathlessSeconds += deltaTime;
            float pathlessSeconds = _searchRoamPathlessSeconds;
            // The counter resets once the threshold is met, so a replacement point gets its own
            // full allowance.
            if (pathlessSeconds < SearchRoamUnpathableSeconds)
                return false;
            _searchRoamPathlessSeconds = 0f;

            // The old point's kind and distance are captured before
            // TrySetNextStrangerSearchRoamPoint replaces the override, so the warning describes
            // the point being abandoned.
            string unpathableKind = _strangerDestinationOverrideKind;
            float distanceAway = Vector3.Distance(transform.position,
                GetStrangerSnapshotDestination());
            if (TrySetNextStrangerSearchRoamPoint())
            {
                LogWarning($"[BundySearch] roam point ({unpathableKind}, {distanceAway:F1}m away) had no path for " +
                           $"{pathlessSeconds:F1}s -- treating it as unpathable and advancing " +
                           $"(remaining={_strangerSearchRoamPointsRemaining}).");
                return true;
            }

            LogWarning($"[BundySearch] roam point ({unpathableKind}, {distanceAway:F1}m away) had no path for " +
                       $"{pathlessSeconds:F1}s and no replacement roam point could be sampled -- exhausting the search " +
                       "early so pings resume.");
            // With no replacement the search ends at once and Ping takes over, which returns true
            // just like a successful advance.
            BeginStrangerPings("search roam point unpathable and no replacement could be sampled");
            return true;
        }

        /// <summary>
        /// PING's fixed interval must keep running while an interrupt owns pose.
        /// A due ping only refreshes knowledge during the interrupt.
        /// </summary>
        private void UpdateStrangerPingSchedulerDuringInterrupt()
        {
            // Runs only in Ping when a ping is due.
            if (!_strangerPerceptionInitialized || _strangerPerceptionState != StrangerPerceptionState.Ping ||
                Time.time < _nextStrangerPingAt)
                return;

            // While the target is sheltered in the closed ship, the timer is pushed forward
            // without touching knowledge.
            if (IsStrangerTargetShelteredInClosedShip())
            {
                _nextStrangerPingAt = Time.time + GetEffectiveStrangerPingInterval();
                return;
            }

            // A knowledge-only ping updates the estimate but leaves the destination alone.
            IssueStrangerPing(true);
        }

        private void BeginStrangerPings(string reason)
        {
            TransitionStrangerPerception(StrangerPerceptionState.Ping, reason);
            // The first ping is due immediately; while the target is sheltered it is not issued
            // here.
            _nextStrangerPingAt = Time.time;
            if (!IsStrangerTargetShelteredInClosedShip())
                IssueStrangerPing();
        }

        private void IssueStrangerPing(bool knowledgeOnly = false)
        {
            if (!IsLivingPlayer(_strangerTarget)) return;

            float noise = GetEffectiveStrangerPingNoise();
            float angle = UnityEngine.Random.Range(0f, 360f);
            // The square root spreads samples uniformly over the disc area rather than clustering
            // them near the center. For example, noise 10 m with a random value of 0.25 gives 5 m.
            float distance = Mathf.Sqrt(UnityEngine.Random.value) * noise;
            Vector3 offset = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * distance;
            // The estimate is built from the target's actual position, blurred by the escalating
            // noise.
            Vector3 estimate = _strangerTarget.transform.position + offset;
            _strangerLastKnownPosition = ResolveSnapshotToNavMesh(estimate);
            _strangerLastKnownAt = Time.time;
            _hasStrangerLastKnownPosition = true;
            // A ping carries no velocity, so prediction returns the estimate itself, and the
            // prediction cache is invalidated.
            _strangerLastKnownVelocity = Vector3.zero;
            _strangerPredictedPursuitAt = float.NegativeInfinity;
            _lastKnownPursuitPosition = _strangerLastKnownPosition;
            _hasLastKnownPursuitPosition = true;

            float interval = GetEffectiveStrangerPingInterval();
            _nextStrangerPingAt = Time.time + interval;

            // A freshly-pinged estimate that is too far from the committed
            // exit lurk voids that commitment.
            if (ShouldAbandonCommittedExitLurk())
            {
                if (DebugLogs)
                {
                    LogInfo(BundyLogCategory.Perception, 0,
                        $"[BundyPerception] state=PING reason=exit lurk abandoned "
                        + $"(target no longer heading here) "
                        + $"lurk={FormatVector(_strangerDestinationOverride)} "
                        + $"estimate={FormatVector(_strangerLastKnownPosition)} "
                        + $"estimateToLurk="
                        + $"{PlanarDistance(_strangerDestinationOverride, _strangerLastKnownPosition):F1}m "
                        + $"entranceId={_strangerExitLurkEntranceId}");
                }
                _strangerExitLurkCommittedUntil = float.NegativeInfinity;
                _strangerExitLurkAllowedAt = Mathf.Min(_strangerExitLurkAllowedAt,
                    Time.time + Mathf.Max(0f, ExitLurkCooldownSeconds));
                _strangerExitLurkEntranceId = -1;
            }

            // While a lurk commitment is live, pursuit targets the lurk point, not the fresh
            // estimate.
            if (Time.time < _strangerExitLurkCommittedUntil &&
                _hasStrangerDestinationOverride &&
                _strangerDestinationOverrideKind == "exit-lurk")
            {
                _lastKnownPursuitPosition = _strangerDestinationOverride;
                _hasLastKnownPursuitPosition = true;
                if (DebugLogs)
                {
                    LogInfo(BundyLogCategory.Perception, 0,
                        $"[BundyPerception] state=PING reason=area ping (holding exit lurk) " +
                        $"destination={FormatVector(GetStrangerSnapshotDestination())} " +
                        $"estimate={FormatVector(_strangerLastKnownPosition)} noise={noise:F1}m " +
                        $"entranceId={_strangerExitLurkEntranceId} " +
                        $"commitLeft={Mathf.Max(0f, _strangerExitLurkCommittedUntil - Time.time):F1}s");
                }
                return;
            }

            // A knowledge-only ping returns before the destination override is cleared, so the
            // interrupt keeps control of movement.
            if (knowledgeOnly)
            {
                if (DebugLogs)
                {
                    LogInfo(BundyLogCategory.Perception, 1,
                        $"[BundyPerception] state=PING reason=area ping (knowledge only; non-target interrupt) " +
                        $"estimate={FormatVector(_strangerLastKnownPosition)} noise={noise:F1}m " +
                        $"interval={interval:F1}s");
                }
                return;
            }

            // Any earlier override is cleared first. If no lurk is taken up, pursuit heads for
            // _lastKnownPursuitPosition, which was set to the estimate above.
            ClearStrangerDestinationOverride();
            if (TryTakeUpStrangerExitLurk(_strangerLastKnownPosition))
                return;

            if (DebugLogs)
            {
                LogInfo(BundyLogCategory.Perception, 0,
                    $"[BundyPerception] state=PING reason=area ping " +
                    $"destination={FormatVector(_strangerLastKnownPosition)} noise={noise:F1}m " +
                    $"interval={interval:F1}s escalation={GetStrangerEscalationProgress():P0}");
            }
        }

        private bool ShouldAbandonCommittedExitLurk()
        {
            // Returns true only when an exit lurk is committed and active and a snapshot exists.
            if (Time.time >= _strangerExitLurkCommittedUntil ||
                !_hasStrangerDestinationOverride ||
                _strangerDestinationOverrideKind != "exit-lurk" ||
                !_hasStrangerLastKnownPosition)
                return false;

            // Example: a 12 m target distance and a factor of 2 abandon the lurk once the estimate
            // is more than 24 m, planar, from the lurk point.
            float abandonRadius = Mathf.Max(5f, ExitLurkMaxTargetDistanceMeters)
                                * Mathf.Max(1f, ExitLurkAbandonDistanceFactor);
            return PlanarDistance(_strangerDestinationOverride, _strangerLastKnownPosition)
                > abandonRadius;
        }
        private bool TryTakeUpStrangerExitLurk(Vector3 estimatedTargetPosition)
        {
            if (!ExitLurkEnabled || !IsLivingPlayer(_strangerTarget))
                return false;
            if (Time.time < _strangerExitLurkAllowedAt)
                return false;

            // Only lurk when the stranger and the target are on the same side
            // of the entrances.
            if (isOutside != !_strangerTarget.isInsideFactory)
                return false;

            EntranceTeleport[] entrances = GetCachedEntranceTeleports();
            if (entrances == null || entrances.Length == 0)
                return false;

            // Given the side check above, the enemy's own flag also describes the target's side.
            bool targetOutside = isOutside;
            float raceMargin = Mathf.Max(0.5f, ExitLurkRaceMargin);
            float maxPath = Mathf.Max(5f, ExitLurkMaxPathMeters);
            float maxTargetDistance = Mathf.Max(5f, ExitLurkMaxTargetDistanceMeters);

            EntranceTeleport bestEntrance = null;
            float bestScore = float.PositiveInfinity;
            foreach (EntranceTeleport candidate in entrances)
            {
                // Only entrances whose isEntranceToBuilding flag matches the shared side are
                // considered.
                if (candidate == null || candidate.isEntranceToBuilding != targetOutside)
                    continue;

                Vector3 exitPoint = GetEntrancePoint(candidate);
                float targetToExit = PlanarDistance(exitPoint, estimatedTargetPosition);
                if (targetToExit > maxTargetDistance)
                    continue;

                // Planar distance, so height differences do not count.
                float selfToExit = PlanarDistance(transform.position, exitPoint);
                // The enemy must be within maxPath and no farther than raceMargin times the
                // target's distance. Example: a target 10 m from the exit with a margin of 1.2
                // allows the enemy up to 12 m away.
                if (selfToExit > maxPath || selfToExit > targetToExit * raceMargin)
                    continue;

                // The enemy's distance counts half. Example: target 10 m and self 8 m score 14;
                // the lowest score wins.
                float score = targetToExit + selfToExit * 0.5f;
                if (score < bestScore)
                {
                    bestEntrance = candidate;
                    bestScore = score;
                }
            }

            // When no candidate qualifies, bestEntrance is null and the commit returns false.
            return TryCommitStrangerExitLurk(bestEntrance, estimatedTargetPosition,
                maxPath, raceMargin);
        }

        /// <summary>
        /// Commit to an already-chosen egress: walk to a resolved approach
        /// point (<see cref="TryResolveAssignedStrangerEntranceApproach"/>)
        /// and linger there, provided the routed path to it fits the budget.
        /// </summary>
        private bool TryCommitStrangerExitLurk(EntranceTeleport entrance,
            Vector3 estimatedTargetPosition, float maxPath, float raceMargin)
        {
            if (entrance == null)
                return false;

            Vector3 terminus = GetEntrancePoint(entrance);
            // Fails if no approach point can be resolved for this entrance and target.
            if (!TryResolveAssignedStrangerEntranceApproach(terminus, _strangerTarget,
                    out Vector3 sentinel, out string approachKind))
            {
                return false;
            }

            if (!TryCalculateCompletePath(sentinel, out NavMeshPath sentinelPath))
                return false;

            // Measure the budget against the routed path length.
            float pathLength = EstimatePathLength(sentinelPath);
            // The planar prefilter in TryTakeUpStrangerExitLurk used a straight line; here the
            // routed path length is checked against the same maxPath and race budgets.
            float targetToTerminus = PlanarDistance(terminus, estimatedTargetPosition);
            if (pathLength > maxPath || pathLength > targetToTerminus * raceMargin)
                return false;

            SetStrangerDestinationOverride(sentinel, "exit-lurk");
            _strangerExitLurkCommittedUntil = Time.time
                                             + Mathf.Max(0f, ExitLurkCommitSeconds);
            // The next lurk is allowed after the commit plus the cooldown. Example: 15 s commit
            // and 20 s cooldown allow a new lurk 35 s from now, unless it is abandoned early.
            _strangerExitLurkAllowedAt = _strangerExitLurkCommittedUntil
                                        + Mathf.Max(0f, ExitLurkCooldownSeconds);
            _strangerExitLurkEntranceId = entrance.entranceId;

            if (DebugLogs)
            {
                LogInfo(BundyLogCategory.Perception, 0,
                    $"[BundyPerception] state=PING reason=exit lurk destination={FormatVector(sentinel)} "
                    + $"estimate={FormatVector(estimatedTargetPosition)} "
                    + $"entranceId={entrance.entranceId} "
                    + $"main={(entrance.entranceId == 0 ? "yes" : "no")} "
                    + $"selfPath={pathLength:F1}m "
                    + $"targetToExit={targetToTerminus:F1}m "
                    + $"approach={approachKind} "
                    + $"commit={Mathf.Max(0f, ExitLurkCommitSeconds):F0}s");
            }
            return true;
        }

        private float GetStrangerEscalationProgress()
        {
            float start = Mathf.Max(0f, StrangerEscalationStartSeconds);
            float duration = Mathf.Max(1f, StrangerEscalationDurationSeconds);
            // Example: start 60 s, duration 120 s and 120 s elapsed give 0.5; before start the
            // value is 0, and after start plus duration it is 1.
            return Mathf.Clamp01((_strangerEscalationElapsedSeconds - start) / duration);
        }

        private float GetEffectiveStrangerPingInterval()
        {
            float baseline = Mathf.Max(1f, StrangerPingIntervalSeconds);
            // The escalated value is clamped to the baseline, so escalation can shorten the
            // interval but never lengthen it. Example: 20 s baseline, 8 s escalated and progress
            // 0.5 give 14 s.
            float escalated = Mathf.Clamp(EscalatedStrangerPingIntervalSeconds, 1f, baseline);
            return Mathf.Lerp(baseline, escalated, GetStrangerEscalationProgress());
        }

        private float GetEffectiveStrangerPingNoise()
        {
            float baseline = Mathf.Max(0f, PingPositionNoiseMeters);
            // Same blend for ping noise: the escalated radius never exceeds the baseline, so
            // estimates only tighten as progress grows.
            float escalated = Mathf.Clamp(EscalatedPingPositionNoiseMeters, 0f, baseline);
            return Mathf.Lerp(baseline, escalated, GetStrangerEscalationProgress());
        }

        /// <summary>
        /// Server-owned knockdown consequence: forgets everything known about
        /// the target and starts a fresh search from the current position.
        /// </summary>
        private void WipeStrangerKnowledgeAfterKnockdown()
        {
            if (!_strangerTargetingActive || !IsLivingPlayer(_strangerTarget))
                return;

            // A knockdown during a non-target interrupt drops the interrupt and returns to
            // stalking the primary target.
            if (_pursuitMode == PursuitMode.NonTargetInterrupt)
            {
                _pursuitZeroTarget = null;
                _pursuitZeroAttackAttentionUntil = float.NegativeInfinity;
                _pursuitMode = PursuitMode.PrimaryStalk;
                targetPlayer = _primaryTarget;
            }

            // Read before BeginStrangerSearch sets Search. A Search to Search transition is not a
            // change and logs nothing, so this flag adds the missing log.
            bool wasSearching = _strangerPerceptionState
                                == StrangerPerceptionState.Search;
            _hasStrangerLastKnownPosition = false;
            _strangerLastKnownPosition = Vector3.zero;
            // Negative infinity here makes the roam lost fraction 1, so the new search starts at
            // the widest roam radius. The expired memory also disables the heading bias.
            _strangerLastKnownAt = float.NegativeInfinity;
            _strangerLastKnownVelocity = Vector3.zero;
            _strangerRecentMemoryUntil = float.NegativeInfinity;
            _strangerPredictedPursuitAt = float.NegativeInfinity;

            // Seed the search on the current position.
            BeginStrangerSearch(transform.position, "knockdown stagger wiped knowledge");
            if (wasSearching && DebugLogs)
            {
                LogInfo(BundyLogCategory.Perception, 0,
                    "[BundyPerception] state=SEARCH reason=knockdown stagger wiped knowledge");
            }
        }
        /// <summary>
        /// Returns the nearest living player within range, counting an exact distance of range as
        /// inside; on equal distances the later player in the array wins, and null is returned when
        /// none is close enough.
        /// </summary>
        private PlayerControllerB FindLivingPlayerNearPosition(Vector3 position, float range)
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null) return null;

            PlayerControllerB found = null;
            float bestDistance = Mathf.Max(0f, range);
            foreach (PlayerControllerB player in players)
            {
                if (!IsLivingPlayer(player)) continue;
                float distance = Vector3.Distance(position, player.transform.position);
                if (distance <= bestDistance)
                {
                    found = player;
                    bestDistance = distance;
                }
            }
            return found;
        }

        private bool IsStrangerTargetShelteredInClosedShip()
        {
            // True only while the living stranger target is at the ship and the hangar doors are
            // closed.
            return _strangerTargetingActive
                   && IsLivingPlayer(_strangerTarget)
                   && PlayerIsAtShip(_strangerTarget)
                   && StartOfRound.Instance != null
                   && StartOfRound.Instance.hangarDoorsClosed;
        }
    }
}
