/*
 * Extends the Bundy enemy AI with per-frame helpers for footstep surfaces, attack timing, vocal
 * chatter, and door and movement-loop audio. Footstep surface lookup raycasts down from the body
 * and caches its pick in _vanillaFootstepSurfaceIndex, while EnsureLocomotionFootstepEvents adds
 * OnFootstep animation events to known locomotion clips that lack them, tracking prepared clips in
 * FootstepEventPreparedClipIds. UpdateAttackPhase moves an attack through Windup, Active and
 * Recovery by opening the blade hitbox window, testing lunge contact, probing for a chainsaw wall
 * hit and finalizing a miss once the active window expires. Vocals flow through one queued cue
 * slot plus a search-chatter timer, and loop and door audio are gated on IsServer, with loop state
 * forwarded to clients by RPC.
 */
using System;
using System.Text;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.Bundy.AI
{
    public abstract partial class BundyAIBase
    {
        /// <summary>
        /// Returns the cached index, updated only when the downward ray hits something: on terrain
        /// outside ship phase the dominant alphamap layer chooses index 5 or 4, and elsewhere the
        /// surfaces are searched by tag only if the collider no longer matches the cached entry. A
        /// miss or an unmatched tag keeps the previous index. Expects a non-empty surfaces array,
        /// because the result and the tag lookup clamp into its bounds; a cached 7 with 5 surfaces
        /// returns 4.
        /// </summary>
        private int ResolveVanillaFootstepSurfaceIndex(StartOfRound round, FootstepSurface[] surfaces)
        {
            // Starting 1 m above the root lets the 6 m downward ray still find the floor when the
            // root sits at or slightly inside it.
            if (Physics.Raycast(
                    new Ray(transform.position + (Vector3.up * 1f), -Vector3.up),
                    out RaycastHit hit,
                    6f,
                    round.walkableSurfacesMask,
                    QueryTriggerInteraction.Ignore))
            {
                // During ship phase a terrain hit skips this branch and falls through to the tag
                // comparison below instead.
                if (hit.collider.GetComponent<Terrain>() != null && !round.inShipPhase)
                {
                    // When the alphamaps are unavailable or the point is off the map, the cached
                    // index is left unchanged.
                    if (TryGetDominantTerrainLayer(round, hit.point, out int dominantLayer))
                    {
                        // The expected layer is 2 on level id 2 and 1 otherwise; for example
                        // dominant layer 1 on any other level gives index 5, while layer 0 there
                        // gives 4.
                        int expectedLayer = round.currentLevel != null && round.currentLevel.levelID == 2 ? 2 : 1;
                        _vanillaFootstepSurfaceIndex = dominantLayer == expectedLayer ? 5 : 4;
                    }
                }
                else if (!hit.collider.CompareTag(surfaces[Mathf.Clamp(_vanillaFootstepSurfaceIndex, 0, surfaces.Length - 1)].surfaceTag))
                {
                    // Takes the first surface whose tag matches; if none matches, the cached index
                    // stays as it was.
                    for (int j = 0; j < surfaces.Length; j++)
                    {
                        if (hit.collider.CompareTag(surfaces[j].surfaceTag))
                        {
                            _vanillaFootstepSurfaceIndex = j;
                            break;
                        }
                    }
                }
            }

            return Mathf.Clamp(_vanillaFootstepSurfaceIndex, 0, surfaces.Length - 1);
        }

        /// <summary>
        /// Reads Terrain.activeTerrain rather than the collider that was hit, converts the world
        /// point to an alphamap cell and returns the layer with the largest weight there. Alphamaps
        /// are fetched once and cached on StartOfRound, so later calls in the same round share one
        /// array. Returns false with layer 0 when there is no terrain data, no cached map or the
        /// point falls outside the map.
        /// </summary>
        private static bool TryGetDominantTerrainLayer(
            StartOfRound round,
            Vector3 worldPoint,
            out int dominantLayer)
        {
            dominantLayer = 0;
            Terrain terrain = Terrain.activeTerrain;
            TerrainData terrainData = terrain != null ? terrain.terrainData : null;
            if (terrainData == null)
            {
                return false;
            }

            if (!round.gotCurrentTerrainAlphamaps)
            {
                // The flag is raised before fetching, so the cached array is what every later call
                // reads until something else clears the flag.
                round.gotCurrentTerrainAlphamaps = true;
                round.currentTerrainAlphaMaps = terrainData.GetAlphamaps(
                    0,
                    0,
                    terrainData.alphamapWidth,
                    terrainData.alphamapHeight);
            }

            float[,,] alphaMaps = round.currentTerrainAlphaMaps;
            if (alphaMaps == null)
            {
                return false;
            }

            Vector3 terrainPosition = terrain.transform.position;
            // Normalizes the offset into the terrain and scales to cells: terrain at x=-100 with
            // size 200 and width 512 maps world x 0 to (100/200)*512 = 256. The int cast truncates
            // toward zero, so a point a fraction of a cell before the terrain edge still lands in
            // cell 0.
            int mapX = (int)((worldPoint.x - terrainPosition.x) / terrainData.size.x * terrainData.alphamapWidth);
            int mapZ = (int)((worldPoint.z - terrainPosition.z) / terrainData.size.z * terrainData.alphamapHeight);
            // GetAlphamaps returns [z, x, layer], so dimension 0 bounds mapZ and dimension 1
            // bounds mapX.
            if (mapZ < 0 || mapZ >= alphaMaps.GetLength(0) ||
                mapX < 0 || mapX >= alphaMaps.GetLength(1))
            {
                return false;
            }

            int layerCount = alphaMaps.GetLength(2);
            float maxValue = 0f;
            for (int i = 0; i < layerCount; i++)
            {
                // Only a strictly larger weight replaces the current best, so ties keep the lower
                // layer and an all-zero cell reports layer 0 with true.
                if (maxValue >= alphaMaps[mapZ, mapX, i])
                {
                    continue;
                }

                maxValue = alphaMaps[mapZ, mapX, i];
                dominantLayer = i;
            }

            return true;
        }

        /// <summary>
        /// Unknown clip names return null, which makes EnsureLocomotionFootstepEvents skip that
        /// clip; each array holds fractions of the clip length at which a footstep event is placed.
        /// </summary>
        private static float[] GetMissingFootstepEventFractions(string clipName)
        {
            switch (clipName)
            {
                case "Chainsaw_WalkForward":
                    return WalkForwardFootstepFractions;
                case "Chainsaw_RunForward":
                    return RunForwardFootstepFractions;
                case "Chainsaw_Sprint_Overhead_Loop":
                    return SprintLoopFootstepFractions;
                case "Chainsaw_Sprint_Overhead_Intro":
                    return SprintIntroFootstepFractions;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Does its work only when the animator's controller reference changes, then walks that
        /// controller's clips, injecting OnFootstep events into recognized clips that have none and
        /// logging one summary line of what was added.
        /// </summary>
        private void EnsureLocomotionFootstepEvents()
        {
            RuntimeAnimatorController controller = creatureAnimator != null
                ? creatureAnimator.runtimeAnimatorController
                : null;
            if (controller == null || ReferenceEquals(controller, _footstepEventsController))
            {
                return;
            }

            _footstepEventsController = controller;
            StringBuilder repairedClipLog = null;
            int repairedEventCount = 0;
            foreach (AnimationClip clip in controller.animationClips)
            {
                float[] eventFractions = clip != null
                    ? GetMissingFootstepEventFractions(clip.name)
                    : null;
                // Order matters: the fractions test runs first so a null clip never reaches
                // GetInstanceID, and the id is recorded before the existing-event check so a clip
                // that already had an event is not examined again.
                if (eventFractions == null ||
                    !FootstepEventPreparedClipIds.Add(clip.GetInstanceID()) ||
                    ClipHasFootstepEvent(clip))
                {
                    continue;
                }

                int clipEventCount = 0;
                try
                {
                    // The 0.1 s floor keeps event times positive on zero-length clips. For a 1.2 s
                    // clip a fraction of 0.5 gives 0.6 s, 0 clamps to 0.01 s and 1 clamps to 1.19
                    // s; a 0 s clip becomes 0.1 s with an upper bound of 0.09 s.
                    float animationLength = Mathf.Max(clip.length, 0.1f);
                    for (int eventIndex = 0; eventIndex < eventFractions.Length; eventIndex++)
                    {
                        clip.AddEvent(new AnimationEvent
                        {
                            functionName = "OnFootstep",
                            time = Mathf.Clamp(
                                animationLength * eventFractions[eventIndex],
                                0.01f,
                                Mathf.Max(0.01f, animationLength - 0.01f))
                        });
                        clipEventCount++;
                    }
                }
                catch (Exception ex)
                {
                    // Events added before the exception stay on the clip and are still counted, so
                    // a partial injection is reported as such.
                    LogWarning($"[BundyFootsteps] OnFootstep event injection failed on '{clip.name}' after {clipEventCount} event(s): {ex.Message}");
                }

                // Its id is already recorded in the prepared set, so a clip that received no
                // events is not retried and is left out of the summary.
                if (clipEventCount == 0)
                {
                    continue;
                }

                if (repairedClipLog == null)
                {
                    repairedClipLog = new StringBuilder();
                }

                if (repairedClipLog.Length > 0)
                {
                    repairedClipLog.Append(", ");
                }

                // Produces entries such as "Chainsaw_WalkForward x2, Chainsaw_RunForward x2"
                // separated by commas.
                repairedClipLog.Append(clip.name).Append(" x").Append(clipEventCount);
                repairedEventCount += clipEventCount;
            }

            if (repairedClipLog != null)
            {
                WriteFootstepLine(
                    "OnFootstep AnimationEvents added at runtime (once per session): " +
                    repairedClipLog.ToString() + " (" + repairedEventCount + " events).");
            }
        }

        /// <summary>
        /// Uses an exact ordinal match on the function name and skips null entries; a null events
        /// array counts as having none.
        /// </summary>
        private static bool ClipHasFootstepEvent(AnimationClip clip)
        {
            AnimationEvent[] events = clip.events;
            if (events == null)
            {
                return false;
            }

            for (int i = 0; i < events.Length; i++)
            {
                if (events[i] != null && string.Equals(events[i].functionName, "OnFootstep", StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Prefers the plugin logger when it exists and otherwise falls back to Unity's Debug.Log
        /// with this component as the context object.
        /// </summary>
        private void WriteFootstepLine(string message)
        {
            if (global::TelviVia.Bootstrap.BundyPlugin.Log != null)
            {
                global::TelviVia.Bootstrap.BundyPlugin.Log.LogInfo("[" + VariantName + "] [BundyFootsteps] " + message);
                return;
            }

            Debug.Log("[" + VariantName + "] [BundyFootsteps] " + message, this);
        }

        /// <summary>
        /// Animation event callback that is ignored unless the current action is PullStart, so a
        /// late event from an earlier clip cannot complete a different action.
        /// </summary>
        public void OnPullStartDone()
        {
            if (_actionKind != ActionKind.PullStart)
            {
                return;
            }

            CompleteAction("pull start done");
        }

        /// <summary>
        /// Ignored while the rig is captured or a stun hold is active; otherwise the knockdown is
        /// always exited, but the action completes only when it is a Stagger.
        /// </summary>
        public void OnStaggerEnd()
        {
            if (_rigCaptured || _stunHoldActive)
            {
                return;
            }

            ExitStaggerKnockdown("stagger end anim event");
            if (_actionKind != ActionKind.Stagger)
            {
                return;
            }

            CompleteAction("stagger end");
        }

        /// <summary>
        /// Emits only when Anim logging is at level 2 or higher, and writes through LogWarning.
        /// </summary>
        protected void LogAnimEvent(string eventName, string message)
        {
            if (!ShouldLog(BundyLogCategory.Anim, 2))
            {
                return;
            }

            LogWarning("AnimationEvent " + eventName + ": " + message);
        }

        /// <summary>
        /// Reads the plugin flag on every access, so toggling it takes effect at the next check.
        /// </summary>
        private bool DebugLogs => global::TelviVia.Bootstrap.BundyPlugin.DebugLogsEnabled;

        /// <summary>
        /// Runs each frame during an Attack action. Phase logic applies only to unconfirmed,
        /// non-grab attacks that need physical contact; the final check moves any attack whose
        /// impact has resolved, by whatever path, into Recovery.
        /// </summary>
        private void UpdateAttackPhase()
        {
            if (_actionKind != ActionKind.Attack)
            {
                return;
            }

            // The blade window and sweep probe update first so the hitbox matches this frame's
            // time before contact is tested.
            UpdateChainsawBladeHitboxWindow();
            UpdateSawSweepProbe();

            // Read once so every window comparison in this frame uses the same time.
            float now = UnityEngine.Time.time;
            if (!_attackHitConfirmed &&
                RequiresPhysicalBasicAttackContact &&
                !_activeAttackCountsAsGrab)
            {
                // A latched lunge contact jumps straight to Active, even from Windup, and resolves
                // the hit immediately.
                if (TryLatchPhysicalBasicAttackContact("lunge-contact"))
                {
                    EnterAttackPhase(AttackPhase.Active, "lunge-contact");
                    ResolveBasicAttackImpact("lunge-contact", false);
                    return;
                }

                // A wall impact has already entered Recovery inside ResolveChainsawWallImpact, so
                // nothing else runs this frame.
                if (TryResolveChainsawWallImpact())
                {
                    return;
                }

                if (_attackPhase == AttackPhase.Windup && now >= _attackActiveWindowStartAt)
                {
                    EnterAttackPhase(AttackPhase.Active, "window start");
                }

                if (_attackPhase == AttackPhase.Active)
                {
                    // After the window closes, a latched contact still gets one chance to land
                    // before the attack is finalized as a miss.
                    if (now > _attackActiveWindowEndAt)
                    {
                        if (TryGetLatchedBasicAttackContactTarget(out _))
                        {
                            ResolveBasicAttackImpact("latched-window-contact", false);
                        }

                        if (!_attackHitConfirmed)
                        {
                            FinalizeAttackMiss("active-window-expired", now - _actionStartedAt);
                        }
                    }
                    else
                    {
                        // Inside the window, impact resolution is attempted on every frame.
                        ResolveBasicAttackImpact("active-window", false);
                    }

                    if (!_attackHitConfirmed)
                    {
                        // When now equals _attackActiveWindowEndAt exactly, the strict check above
                        // falls into the in-window branch, so this check finalizes the miss on
                        // that frame unless an impact resolved.
                        if (now >= _attackActiveWindowEndAt && !_actionImpactResolved)
                        {
                            FinalizeAttackMiss("active-window-expired", now - _actionStartedAt);
                        }
                    }
                }
            }

            // EnterAttackPhase ignores a repeated phase, so the recovery hold starts only once per
            // attack.
            if (_actionImpactResolved && _attackPhase != AttackPhase.Recovery)
            {
                EnterAttackPhase(AttackPhase.Recovery, "impact resolved");
            }
        }

        /// <summary>
        /// Opens the blade hitbox window on the first frame all conditions hold and closes it on
        /// the first frame any fails. The window is given until _attackActiveWindowEndAt plus
        /// BasicAttackContactLatchSeconds, and the stored blade victim is cleared each time it
        /// opens.
        /// </summary>
        private void UpdateChainsawBladeHitboxWindow()
        {
            if (_chainsawBladeHitbox == null)
            {
                return;
            }

            bool shouldUseBladeWindow = _actionKind == ActionKind.Attack &&
                                        !_attackHitConfirmed &&
                                        !_activeAttackCountsAsGrab &&
                                        RequiresPhysicalBasicAttackContact &&
                                        UnityEngine.Time.time >= _attackActiveWindowStartAt &&
                                        UnityEngine.Time.time <= _attackActiveWindowEndAt;
            if (shouldUseBladeWindow)
            {
                if (!_chainsawBladeWindowActive)
                {
                    _chainsawBladeWindowActive = true;
                    _sawBladeContactVictim = null;
                    _chainsawBladeHitbox.BeginWindow(_activeAttackIndex, _attackActiveWindowEndAt + BasicAttackContactLatchSeconds);
                }
                return;
            }

            if (_chainsawBladeWindowActive)
            {
                ClearChainsawBladeHitboxWindow("window closed");
            }
        }

        /// <summary>
        /// The flag is cleared even when no hitbox exists, so the next attack can open a fresh
        /// window.
        /// </summary>
        private void ClearChainsawBladeHitboxWindow(string reason)
        {
            if (_chainsawBladeHitbox != null)
            {
                _chainsawBladeHitbox.EndWindow(reason);
            }

            _chainsawBladeWindowActive = false;
        }

        /// <summary>
        /// Before the active window starts the probe is skipped, with a debug line throttled to one
        /// every 0.25 s; otherwise a qualifying hit is resolved and true returned.
        /// </summary>
        private bool TryResolveChainsawWallImpact()
        {
            if (!CanResolveChainsawWallImpact())
            {
                return false;
            }

            if (UnityEngine.Time.time < _attackActiveWindowStartAt)
            {
                if (DebugLogs && UnityEngine.Time.time >= _nextWallImpactSuppressedLogAt)
                {
                    _nextWallImpactSuppressedLogAt = UnityEngine.Time.time + 0.25f;
                    LogAnimEvent(
                        "OnAttackImpact",
                        "wall impact probe suppressed before active window; remaining=" +
                        (_attackActiveWindowStartAt - UnityEngine.Time.time).ToString("F2") + "s");
                }

                return false;
            }

            if (!TryGetChainsawWallImpact(out Vector3 hitPoint, out Vector3 hitNormal, out Collider hitCollider, out bool surfaceFound))
            {
                return false;
            }

            ResolveChainsawWallImpact(hitPoint, hitNormal, hitCollider, "chainsaw wall probe", surfaceFound);
            return true;
        }

        /// <summary>
        /// A wall impact is allowed at most once per attack via _chainsawWallImpactResolved, only
        /// while lunging, no sooner than 0.08 s after the action began and only after the cooldown
        /// since the last wall impact.
        /// </summary>
        private bool CanResolveChainsawWallImpact()
        {
            return !_chainsawWallImpactResolved &&
                   _actionKind == ActionKind.Attack &&
                   !_attackHitConfirmed &&
                   !_actionImpactResolved &&
                   !_activeAttackCountsAsGrab &&
                   RequiresPhysicalBasicAttackContact &&
                   _lungeActive &&
                   UnityEngine.Time.time >= _actionStartedAt + 0.08f &&
                   UnityEngine.Time.time >= _lastChainsawWallImpactAt + ChainsawWallImpactCooldownSeconds;
        }

        /// <summary>
        /// Commits the attack as a wall hit: stops the lunge, closes the blade window, clears the
        /// contact latch, holds the agent in place, starts the saw stall, sends a saw-contact event
        /// and enters Recovery. BeginSawStall runs before the flags are built because the flags and
        /// hold time read _sawStalled.
        /// </summary>
        private void ResolveChainsawWallImpact(
            Vector3 hitPoint,
            Vector3 hitNormal,
            Collider hitCollider,
            string source,
            bool surfaceFound)
        {
            float now = UnityEngine.Time.time;
            _chainsawWallImpactResolved = true;
            _lastChainsawWallImpactAt = now;
            _lungeActive = false;
            _actionImpactResolved = true;
            _actionRecoverResolved = false;
            ClearChainsawBladeHitboxWindow("chainsaw wall impact: " + source);
            // Max keeps any later fallback already set; with fallback 10.0, now 9.0 and a 0.5 s
            // dwell, it stays 10.0.
            _actionRecoverFallbackAt = Mathf.Max(_actionRecoverFallbackAt, now + SawStallDwellSeconds);
            ClearBasicAttackContactLatch();
            HoldAgentWithoutReset();
            BeginSawStall(source);

            BundySawContactMaterial material = ClassifySawSurface(hitCollider);
            // Every wall contact carries Impact; Stalled is added when the stall took hold and
            // NoMark when no surface point could be found.
            BundySawContactFlags flags = BundySawContactFlags.Impact;
            if (_sawStalled)
            {
                flags |= BundySawContactFlags.Stalled;
            }
            if (!surfaceFound)
            {
                flags |= BundySawContactFlags.NoMark;
            }

            // The hold time is zero while stalled and WallHoldSecondsWithoutStall otherwise.
            SetSawContactServer(
                SawContactSource.WallImpact,
                material,
                hitPoint,
                hitNormal,
                _sawStalled ? 0f : BundySawContactSender.WallHoldSecondsWithoutStall,
                flags);
            EnterAttackPhase(AttackPhase.Recovery, "chainsaw wall impact");
            LogAnimEvent(
                "OnAttackImpact",
                "chainsaw wall impact miss; source=" + source +
                ", collider=" + ColliderLabel(hitCollider) +
                ", material=" + material +
                ", point=" + FormatVector(hitPoint) +
                ", normal=" + FormatVector(hitNormal));
        }

        /// <summary>
        /// Sphere-casts along the committed attack direction and reports the nearest hit that
        /// passes the wall filter. Outputs are given defaults first so every false return leaves
        /// them defined.
        /// </summary>
        private bool TryGetChainsawWallImpact(
            out Vector3 hitPoint,
            out Vector3 hitNormal,
            out Collider hitCollider,
            out bool surfaceFound)
        {
            hitPoint = Vector3.zero;
            hitNormal = -transform.forward;
            hitCollider = null;
            surfaceFound = false;

            Vector3 attackDirection = GetCommittedAttackDirection();
            if (attackDirection.sqrMagnitude < 0.001f)
            {
                return false;
            }

            Vector3 origin = transform.position +
                             (Vector3.up * BasicAttackContactVerticalOffset) +
                             (attackDirection * BasicAttackContactForwardOffset);
            float probeRadius = ChainsawWallImpactProbeRadius;
            // With runtime chainsaw bounds, the origin moves to the bounds point nearest a point
            // MaxPhysicalBasicAttackRootReach ahead, and the radius is the smallest extent times
            // FinisherGoreBedVolume clamped to [0.16, ChainsawWallImpactProbeRadius]; a product of
            // 0.1 becomes 0.16.
            if (TryGetRuntimeChainsawBounds(out Bounds chainsawBounds))
            {
                Vector3 bladeProbePoint = transform.position +
                                          (Vector3.up * BasicAttackContactVerticalOffset) +
                                          (attackDirection * MaxPhysicalBasicAttackRootReach);
                origin = chainsawBounds.ClosestPoint(bladeProbePoint);
                probeRadius = Mathf.Clamp(
                    Mathf.Min(
                        chainsawBounds.extents.x,
                        Mathf.Min(chainsawBounds.extents.y, chainsawBounds.extents.z)) *
                    FinisherGoreBedVolume,
                    0.16f,
                    ChainsawWallImpactProbeRadius);
            }

            int worldMask = GetWorldCollisionMask();
            // Backing the start off 0.12 m lets a surface the blade already reaches lie along the
            // sweep instead of at its starting point.
            Vector3 castOrigin = origin - (attackDirection * 0.12f);
            float castDistance = 1.37f;
            // Results land in the shared ChainsawWallImpactHits buffer, so hits beyond its length
            // are lost and the order is unsorted, which is why the loop below searches for the
            // nearest.
            int hitCount = Physics.SphereCastNonAlloc(
                castOrigin,
                probeRadius,
                attackDirection,
                ChainsawWallImpactHits,
                castDistance,
                worldMask,
                QueryTriggerInteraction.Ignore);

            int bestIndex = -1;
            float bestDistance = float.PositiveInfinity;
            RaycastHit bestHit = default(RaycastHit);
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit candidate = ChainsawWallImpactHits[i];
                // Each slot is reset after reading so the shared buffer keeps no collider
                // references between casts.
                ChainsawWallImpactHits[i] = default(RaycastHit);
                if (!IsChainsawWallImpactSurface(candidate.collider, candidate.normal, attackDirection))
                {
                    continue;
                }

                // Equal distances keep the earlier hit.
                if (candidate.distance >= bestDistance)
                {
                    continue;
                }

                bestDistance = candidate.distance;
                bestIndex = i;
                bestHit = candidate;
            }

            if (bestIndex < 0)
            {
                return false;
            }

            // When the surface can't be refined, the point falls back to the cast origin and the
            // normal to the reverse attack direction.
            surfaceFound = TryGetCastHitSurface(bestHit, castOrigin, attackDirection, castDistance, out hitPoint, out hitNormal);
            hitPoint = surfaceFound ? hitPoint : castOrigin;
            hitNormal = surfaceFound && hitNormal.sqrMagnitude > 0.001f ? hitNormal.normalized : -attackDirection;
            hitCollider = bestHit.collider;
            return true;
        }

        /// <summary>
        /// Prefers the stored lunge direction, then the direction toward the lunge target, then the
        /// body's forward. The result is flattened and falls back to forward, then world forward,
        /// so it is always a unit horizontal vector.
        /// </summary>
        private Vector3 GetCommittedAttackDirection()
        {
            Vector3 direction = LungeAimActive && _hasLungeAttackDirection
                ? _lungeAttackDirection
                : LungeAimActive
                    ? _lungeTargetPoint - transform.position
                    : transform.forward;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f)
            {
                direction = transform.forward;
            }

            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f)
            {
                direction = Vector3.forward;
            }

            return direction.normalized;
        }

        /// <summary>
        /// Accepts only movement-blocking colliders whose normal is near horizontal and faces back
        /// against the attack. A wall facing the attack head-on gives a dot of 1, while a side wall
        /// parallel to the swing gives about 0 and fails the ChainsawWallImpactMinFacingDot test.
        /// </summary>
        private bool IsChainsawWallImpactSurface(Collider collider, Vector3 hitNormal, Vector3 attackDirection)
        {
            if (!IsBundyMovementBlockingCollider(collider))
            {
                return false;
            }

            Vector3 normal = hitNormal.sqrMagnitude > 0.001f ? hitNormal.normalized : -attackDirection;
            if (Mathf.Abs(normal.y) > ChainsawWallImpactMaxVerticalNormal)
            {
                return false;
            }

            Vector3 horizontalNormal = normal;
            horizontalNormal.y = 0f;
            Vector3 horizontalDirection = attackDirection;
            horizontalDirection.y = 0f;
            if (horizontalNormal.sqrMagnitude < 0.001f || horizontalDirection.sqrMagnitude < 0.001f)
            {
                return false;
            }

            float facing = Vector3.Dot(
                horizontalNormal.normalized,
                -horizontalDirection.normalized);
            if (facing < ChainsawWallImpactMinFacingDot)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A repeated phase is a no-op, so the side effects below run once per transition: Active
        /// resets the stored contact point and Recovery starts the recovery hold.
        /// </summary>
        private void EnterAttackPhase(AttackPhase phase, string source)
        {
            if (_attackPhase == phase)
            {
                return;
            }

            _attackPhase = phase;
            if (phase == AttackPhase.Active)
            {
                _hasLastAttackContactPoint = false;
            }
            else if (phase == AttackPhase.Recovery)
            {
                BeginAttackRecoveryHold(source);
            }

            if (DebugLogs)
            {
                LogDiagnostic(
                    $"BundyAttackPhase phase={phase}, source={source}, " +
                    $"activeWindow=({(_attackActiveWindowStartAt - UnityEngine.Time.time):F2},{(_attackActiveWindowEndAt - UnityEngine.Time.time):F2}), " +
                    $"lunge={_lungeActive}, finisherLunge={_finisherLungeActive}");
            }
        }

        /// <summary>
        /// Only attacks get the hold: both lunges and the lunge aim stop, and the agent is halted
        /// unless a spin advance is active. In that case speed is capped at max(1, WalkSpeed)
        /// instead; speed 6 with WalkSpeed 0.5 becomes 1.
        /// </summary>
        private void BeginAttackRecoveryHold(string source)
        {
            if (_actionKind != ActionKind.Attack)
            {
                return;
            }

            bool wasLunging = _lungeActive || _finisherLungeActive;
            _lungeActive = false;
            _finisherLungeActive = false;
            ClearLungeAim();

            if (IsSpinAdvanceActive())
            {
                if (agent != null && agent.enabled && agent.isOnNavMesh)
                {
                    agent.speed = Mathf.Min(agent.speed, Mathf.Max(1f, WalkSpeed));
                }
            }
            else
            {
                HoldAgentWithoutReset();
            }
            UpdateLocomotionSpeedMultiplier(false, false);
            SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);

            if (DebugLogs)
            {
                LogDiagnostic(
                    $"BundyAttackRecoveryHold source={source}, wasLunging={wasLunging}, " +
                    "agentStopped=" + (agent != null && agent.enabled && agent.isOnNavMesh ? agent.isStopped.ToString() : "<n/a>"));
            }
        }

        /// <summary>
        /// Also cancels any queued vocal by pushing its time to infinity.
        /// </summary>
        private void ResetDialogueTimer()
        {
            _nextDialogueAt = UnityEngine.Time.time + NextSearchChatterIntervalSeconds();
            _queuedDialogueAt = float.PositiveInfinity;
        }

        /// <summary>
        /// Uses the active interval while searching or tracking with a recent last-known position,
        /// and the idle interval otherwise, defaulting to 13.5 s and 27.5 s when config is missing.
        /// The base is scaled by a random factor from 0.7 to LoopModulationMaxPitch and floored at
        /// 3 s; 13.5 at 0.7 gives 9.45 s.
        /// </summary>
        private float NextSearchChatterIntervalSeconds()
        {
            float interval;
            if ((_strangerPerceptionState == StrangerPerceptionState.Search
                 || _strangerPerceptionState == StrangerPerceptionState.Track)
                && _hasStrangerLastKnownPosition
                && UnityEngine.Time.time - _strangerLastKnownAt <= SearchChatterRecentKnowledgeSeconds)
            {
                interval = BundyPlugin.ModConfig?.SearchChatterActiveIntervalSeconds?.Value ?? 13.5f;
            }
            else
            {
                interval = BundyPlugin.ModConfig?.SearchChatterIdleIntervalSeconds?.Value ?? 27.5f;
            }

            return Mathf.Max(3f, interval * UnityEngine.Random.Range(0.7f, LoopModulationMaxPitch));
        }

        /// <summary>
        /// When only one category has clips, that category is returned. With both, a two-entry bag
        /// is refilled in random order and popped from the end, so each Search and Rant pair plays
        /// both before either repeats.
        /// </summary>
        private BundyAudioCue PickSearchChatterCue()
        {
            bool hasSearch = BundyAudioCatalog.HasAny(BundyAudioCue.Search);
            bool hasRant = BundyAudioCatalog.HasAny(BundyAudioCue.Rant);
            if (!hasRant)
            {
                return BundyAudioCue.Search;
            }

            if (!hasSearch)
            {
                return BundyAudioCue.Rant;
            }

            if (_searchChatterCueBag.Count == 0)
            {
                _searchChatterCueBag.Add(BundyAudioCue.Search);
                _searchChatterCueBag.Add(BundyAudioCue.Rant);
                if (UnityEngine.Random.value < 0.5f)
                {
                    _searchChatterCueBag.Reverse();
                }
            }

            BundyAudioCue cue = _searchChatterCueBag[_searchChatterCueBag.Count - 1];
            _searchChatterCueBag.RemoveAt(_searchChatterCueBag.Count - 1);
            return cue;
        }

        /// <summary>
        /// Sizes arrays by the highest enum value plus one, so cues can be used directly as indices
        /// even when values are sparse; values 0, 1 and 5 give 6 slots.
        /// </summary>
        private static int GetAudioCueSlotCount()
        {
            int maxValue = -1;
            Array values = Enum.GetValues(typeof(BundyAudioCue));
            for (int i = 0; i < values.Length; i++)
            {
                maxValue = Mathf.Max(maxValue, (int)(BundyAudioCue)values.GetValue(i));
            }

            return maxValue + 1;
        }

        /// <summary>
        /// Every slot starts at -1, meaning no previous clip, so the first pick per cue avoids
        /// nothing.
        /// </summary>
        private static int[] CreateUnsetIndexArray()
        {
            int[] values = new int[AudioCueSlotCount];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = -1;
            }

            return values;
        }

        /// <summary>
        /// A single slot holds the pending vocal. A new cue replaces it when the slot is empty,
        /// when it would play no later, or when it has higher priority; for example a cue due at
        /// 4.0 s replaces one due at 5.0 s regardless of priority. Negative delays are treated as
        /// zero, and cues with no clips are ignored.
        /// </summary>
        private void QueueVocal(BundyAudioCue cue, float delay, string reason)
        {
            if (!BundyAudioCatalog.HasAny(cue))
            {
                return;
            }

            float playAt = UnityEngine.Time.time + Mathf.Max(0f, delay);
            bool replace = float.IsPositiveInfinity(_queuedDialogueAt)
                           || playAt <= _queuedDialogueAt
                           || GetVocalPriority(cue) > GetVocalPriority(_queuedVocalCue);
            if (replace)
            {
                _queuedDialogueAt = playAt;
                _queuedVocalCue = cue;
            }

            LogAnimEvent("QueueVocal",
                (replace ? "queued" : "dropped (lower priority than queued " + _queuedVocalCue + ")")
                + " " + cue + " after " + delay.ToString("F2") + "s; reason=" + reason);
        }

        /// <summary>
        /// Per-frame vocal driver: a due queued cue plays first and pushes chatter back by at least
        /// PostEventVocalChatterGapSeconds; otherwise timed search chatter plays when its time
        /// arrives.
        /// </summary>
        private void UpdateDialoguePlayback()
        {
            float now = UnityEngine.Time.time;
            if (now >= _queuedDialogueAt)
            {
                _queuedDialogueAt = float.PositiveInfinity;
                PlayRandomVocal(_queuedVocalCue);
                _nextDialogueAt = Mathf.Max(_nextDialogueAt, now + PostEventVocalChatterGapSeconds);
                return;
            }

            if (_strangerTargetingActive
                && _pursuitMode != PursuitMode.None
                && _strangerPerceptionState == StrangerPerceptionState.None)
            {
                // Because this runs every frame, the chatter time keeps sliding forward, so no
                // chatter plays while this hunt state lasts.
                _nextDialogueAt = Mathf.Max(_nextDialogueAt, now + HuntExitChatterGraceSeconds);
                return;
            }

            if (now >= _nextDialogueAt)
            {
                PlayRandomVocal(PickSearchChatterCue());
                _nextDialogueAt = now + NextSearchChatterIntervalSeconds();
            }
        }

        /// <summary>
        /// Remembers the last clip per cue so PickIndex can avoid an immediate repeat; a cue
        /// outside the slot array gets no avoidance and is not recorded. Volume and pitch are each
        /// given small random variation.
        /// </summary>
        private void PlayRandomVocal(BundyAudioCue cue)
        {
            int cueSlot = (int)cue;
            bool hasSlot = cueSlot >= 0 && cueSlot < _lastVocalClipIndex.Length;
            int lastIndex = hasSlot ? _lastVocalClipIndex[cueSlot] : -1;
            int clipIndex = BundyAudioCatalog.PickIndex(cue, lastIndex);
            if (clipIndex < 0)
            {
                return;
            }

            if (hasSlot)
            {
                _lastVocalClipIndex[cueSlot] = clipIndex;
            }

            if (ShouldLog(BundyLogCategory.Audio, 1))
            {
                AudioClip clip = BundyAudioCatalog.GetClip(cue, clipIndex);
                LogInfo(BundyLogCategory.Audio, 1, $"BundyVocal cue={cue} index={clipIndex} avoid={lastIndex} clip={(clip != null ? clip.name : "<null>")}");
            }

            float volume = VoiceAudioVolume * UnityEngine.Random.Range(TauntStompPitchScale, 1.05f);
            PlayBundyAudio(cue, clipIndex, volume, UnityEngine.Random.Range(0.97f, 1.03f));
        }

        /// <summary>
        /// Server-only scan, throttled by a scan interval and a reaction cooldown, that plays one
        /// Reaction vocal for the first living masked enemy in range and in sight, then stops for
        /// that pass.
        /// </summary>
        private void UpdateMaskedReaction()
        {
            if (!IsServer || isEnemyDead)
            {
                return;
            }

            float now = UnityEngine.Time.time;
            if (now < _nextMaskedScanAt || now < _nextMaskedReactionAt)
            {
                return;
            }

            // The scan time is set before the manager checks, so a missing RoundManager still
            // throttles scanning.
            _nextMaskedScanAt = now + MaskedReactionScanIntervalSeconds;
            if (RoundManager.Instance == null || RoundManager.Instance.SpawnedEnemies == null)
            {
                return;
            }

            foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies)
            {
                if (enemy == null || enemy.isEnemyDead || !(enemy is MaskedPlayerEnemy))
                {
                    continue;
                }

                if (Vector3.Distance(transform.position, enemy.transform.position) > MaskedReactionRangeMeters)
                {
                    continue;
                }

                // Aims the sight check at head height above the enemy's root rather than at its
                // feet.
                Vector3 maskTarget = enemy.transform.position + (Vector3.up * StrangerSightHeadFallbackHeight);
                if (CheckLineOfSightForPosition(maskTarget, BoundaryEntryFailsafeObserverConeDegrees, 14, -1f, null))
                {
                    _nextMaskedReactionAt = now + MaskedReactionCooldownSeconds;
                    PlayRandomVocal(BundyAudioCue.Reaction);
                    LogAnimEvent("UpdateMaskedReaction", "reacted to masked '" + enemy.name + "'");
                    break;
                }
            }
        }

        /// <summary>
        /// Passes -1 so no earlier clip is avoided; returns the played index, or -1 when nothing
        /// could be picked.
        /// </summary>
        private int PlayRandomBundyAudio(BundyAudioCue cue, float volume, float minPitch, float maxPitch)
        {
            int clipIndex = BundyAudioCatalog.PickIndex(cue, -1);
            if (clipIndex < 0)
            {
                return -1;
            }

            PlayBundyAudio(cue, clipIndex, volume, UnityEngine.Random.Range(minPitch, maxPitch));
            return clipIndex;
        }

        /// <summary>
        /// The kick and breakaway cues are picked and played independently, so either can play
        /// without the other.
        /// </summary>
        internal void PlayDoorReleaseSounds(string doorName, float secondsSinceSawStart)
        {
            PlayDoorSound(BundyAudioCue.DoorKick, DoorKickVolume, doorName, secondsSinceSawStart);
            PlayDoorSound(BundyAudioCue.DoorBreakaway, DoorBreakawayVolume, doorName, secondsSinceSawStart);
        }

        internal void PlayDoorLandSound(string doorName, float secondsSinceRelease)
        {
            PlayDoorSound(BundyAudioCue.DoorLand, DoorLandVolume, doorName, secondsSinceRelease);
        }

        /// <summary>
        /// Only a spawned server instance plays door sounds, and the log line is written only when
        /// a clip was actually picked.
        /// </summary>
        private void PlayDoorSound(BundyAudioCue cue, float volume, string doorName, float seconds)
        {
            if (!IsServer || !IsSpawned)
            {
                return;
            }

            if (PlayRandomBundyAudio(cue, volume, 1f, 1f) < 0)
            {
                return;
            }

            global::TelviVia.Bootstrap.BundyPlugin.Log?.LogInfo(
                $"[Bundy] Door sound {cue} on '{doorName}' at {seconds:F2}s");
        }

        /// <summary>
        /// Lazily creates one child audio source and reuses it, moving it to DoorEmitterOffset
        /// rotated by the body on every call. A kick also records the emitter position and time,
        /// which ResolveDoorLandAudioSource later reads.
        /// </summary>
        private AudioSource ResolveDoorAudioSource(bool kick)
        {
            if (_doorAudioSource == null)
            {
                var audioHost = new GameObject("BundyDoorAudio");
                audioHost.transform.SetParent(transform, false);
                _doorAudioSource = audioHost.AddComponent<AudioSource>();
                _doorAudioSource.playOnAwake = false;
                _doorAudioSource.loop = false;
                ApplyMixerRoutingToSource(_doorAudioSource, BundyAudioProfile.SawContact, true);
            }

            _doorAudioSource.transform.position = transform.position + (transform.rotation * DoorEmitterOffset);
            if (kick)
            {
                _doorKickPoint = _doorAudioSource.transform.position;
                _doorKickAt = UnityEngine.Time.time;
            }

            return _doorAudioSource;
        }

        /// <summary>
        /// Returns a source on the door leaf copy nearest the last kick, but only within 8 s of
        /// that kick. An existing AudioSource under the leaf is reused; otherwise one is created at
        /// the leaf's box center.
        /// </summary>
        private AudioSource ResolveDoorLandAudioSource()
        {
            // After a kick is consumed its time is negative infinity, so the elapsed time is
            // infinite and this returns null until the next kick.
            if (UnityEngine.Time.time - _doorKickAt > 8f)
            {
                return null;
            }

            BundyDoorLeafCopy leaf;
            if (!BundyDoorBreakaway.TryGetCopyNear(_doorKickPoint, DoorLandKickRadiusMetres, out leaf))
            {
                return null;
            }

            _doorKickAt = float.NegativeInfinity; // one Land per kick, even across several leaves

            AudioSource source = leaf.GetComponentInChildren<AudioSource>();
            if (source != null)
            {
                return source;
            }

            var audioHost = new GameObject("StrangerDoorLeafAudio");
            audioHost.transform.SetParent(leaf.transform, false);
            BoxCollider box = leaf.GetComponent<BoxCollider>();
            if (box != null)
            {
                audioHost.transform.localPosition = box.center;
            }

            source = audioHost.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            ApplyMixerRoutingToSource(source, BundyAudioProfile.SawContact, true);
            return source;
        }

        /// <summary>
        /// Server-side decision. Variants with a finite loop window play while stalled or until
        /// _movementLoopAudioReadyUntil; others play while walking or running and not
        /// action-locked, apart from the attack exception below.
        /// </summary>
        private void UpdateMovementLoopAudioState()
        {
            if (!IsServer)
            {
                return;
            }

            if (!MovementLoopAudioCue.HasValue)
            {
                return;
            }

            if (UsesFiniteMovementLoopAudioWindow)
            {
                bool finiteLoopWindowOpen = !isEnemyDead
                    && (_sawStalled || UnityEngine.Time.time < _movementLoopAudioReadyUntil);
                SetMovementLoopAudioRequested(finiteLoopWindowOpen);
                return;
            }

            bool movementWantsLoopAudio = _lastMotionState == BundyAnimatorParams.MotionWalk
                || _lastMotionState == BundyAnimatorParams.MotionRun;
            // Requires the loop to be requested already, so during an attack it can keep a running
            // loop alive but never start one.
            bool keepLoopUntilImpact = KeepMovementLoopAudioUntilBasicAttackImpact
                && _actionKind == ActionKind.Attack
                && _movementLoopAudioRequested;
            bool shouldPlayLoop = !isEnemyDead
                && movementWantsLoopAudio
                && (!IsActionLocked() || keepLoopUntilImpact);

            SetMovementLoopAudioRequested(shouldPlayLoop);
        }

        /// <summary>
        /// Sends the RPC only when the requested state changes, unless forceUpdate resends it; the
        /// cue id and volume travel with it each time.
        /// </summary>
        private void SetMovementLoopAudioRequested(bool shouldPlay, bool forceUpdate = false)
        {
            if (!MovementLoopAudioCue.HasValue)
            {
                return;
            }

            if (!forceUpdate && _movementLoopAudioRequested == shouldPlay)
            {
                return;
            }

            _movementLoopAudioRequested = shouldPlay;
            SetMovementLoopAudioClientRpc(
                shouldPlay,
                (int)MovementLoopAudioCue.Value,
                MovementLoopAudioVolume,
                forceUpdate);
        }
    }
}
