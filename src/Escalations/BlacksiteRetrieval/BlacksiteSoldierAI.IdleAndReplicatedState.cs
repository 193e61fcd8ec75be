/*
 * Drives a squad soldier's behaviour while it holds without an order, and keeps its visible,
 * audible and physical state in line with replicated network values. ExecuteIdleAction runs each
 * tick: it moves through a timed Hold, then a ranked successor action, then a Rally fallback.
 * Blocked routes mark successors as refused in a bitmask, and the rest are re-ranked. The rig,
 * spawn-state, weapon-state and pose-flag handlers copy replicated data into animator, light,
 * renderer and collider state. ApplyLifecyclePresentation hides or restores the body from a
 * snapshot of renderer and collider flags. That snapshot is taken once per hide and released when
 * the member is shown again.
 */
using System;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations._Shared;
using GameNetcodeStuff;
using Unity.Netcode;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace TelviVia.Escalations.BlacksiteRetrieval {
    public sealed partial class BlacksiteSoldierAI : EnemyAI,
        IVisibleThreat, TelviVia.Escalations._Shared.ISwitchOperator {

        /// <summary>
        /// Picks a look direction away from or beside a point. The horizontal offset to the point
        /// is turned into three candidate sides, and each side's clearance is cached in
        /// _roomSideClear. FirstClearLook then picks the first usable index, starting at 0 and
        /// stepping by 1. If it returns a negative index, no side is clear, the look falls back to
        /// the point itself, and the method returns false.
        /// </summary>
        private bool TryRoomSideLook(Vector3 point, out Vector3 look) {
            var flat = point - transform.position;
            flat.y = 0f;
            for (int side = 0; side < _roomSideClear.Length; side++) _roomSideClear[side] = LookClearance(RoomSide(flat, side));
            int chosen = BlacksiteIdlePolicy.FirstClearLook(_roomSideClear, _roomSideClear.Length, 0, 1);
            look = chosen >= 0 ? transform.position + RoomSide(flat, chosen) : point;
            return chosen >= 0;
        }

        /// <summary>
        /// Turns a flat offset into a side direction of the same length. Side 0 points away from
        /// the target. Side 1 rotates it a quarter turn right seen from above. Any other index
        /// rotates it a quarter turn left. For an offset of (0,0,1), side 1 gives (1,0,0) and side
        /// 2 gives (-1,0,0).
        /// </summary>
        private static Vector3 RoomSide(Vector3 flat, int side) => side switch {
            1 => new Vector3(flat.z, 0f, -flat.x),
            0 => -flat,
            _ => new Vector3(-flat.z, 0f, flat.x)
        };
        /// <summary>
        /// Records the signed yaw error and the frame it was measured on before handing the turn to
        /// Navigator. The error is only updated when the point is more than 0.1 m away horizontally
        /// (squared length above 0.01). Closer points keep the previous value.
        /// </summary>
        internal void FaceCombatPoint(Vector3 point, float degreesPerSecond) {
            Vector3 target = point - transform.position;
            target.y = 0f;
            if (target.sqrMagnitude > 0.01f) { _facingYawError = Vector3.SignedAngle(Vector3.ProjectOnPlane(transform.forward, Vector3.up), target, Vector3.up); _facingYawFrame = Time.frameCount; }
            Navigator.FaceCombatPoint(point, degreesPerSecond);
        }
        internal void FaceWorldInteraction(Vector3 point) => FacePoint(point);

        /// <summary>
        /// A point within 1 cm horizontally (squared length 0.0001) counts as faced, so a target
        /// straight overhead or underfoot never fails the angle test.
        /// </summary>
        internal bool IsFacing(Vector3 point, float degrees) {
            Vector3 target = point - transform.position;
            target.y = 0f;
            return target.sqrMagnitude <= 0.0001f || Vector3.Angle(Vector3.ProjectOnPlane(transform.forward, Vector3.up), target) <= degrees;
        }

        /// <summary>
        /// Maps a successor to the issuer label passed to SetDestinationThrottled. Values outside
        /// the IdleIssuers table use entry 0.
        /// </summary>
        private static string IdleIssuer(BlacksiteIdleSuccessor successor) {
            int index = (byte)successor;
            return index >= 0 && index < IdleIssuers.Length ? IdleIssuers[index] : IdleIssuers[0];
        }

        internal BlacksiteIdlePhase IdlePhase => _idlePhase;
        internal float IdleExpiresAt => _idleExpiresAt;
        internal BlacksiteIdleSuccessor IdleSuccessor => _idleSuccessor;
        internal Vector3 IdleGoal => _idleGoal;
        internal bool HasIdleGoal => _hasIdleGoal;
        internal string IdleRejectedToken => DescribeIdleRejected();

        /// <summary>
        /// Runs one idle tick and reports the resulting phase, successor, goal and expiry. It
        /// always returns true. The first call stamps _idleSince. A change in assignment sequence
        /// (0 when the assignment is invalid) restarts the cycle from None with an empty refusal
        /// mask. The phase advances when it is None or its expiry has passed, and then the current
        /// phase is ticked.
        /// </summary>
        internal bool ExecuteIdleAction(in BlacksiteSquadAssignment assignment, string cause,
            out BlacksiteIdlePhase phase, out BlacksiteIdleSuccessor successor, out Vector3 goal, out float until) {
            // A holder that may re-route (transport lost) can end up off the navmesh; the agent then never
            // moves, yet this clock drove successors and the 15 s redirect forever. Re-anchor in place.
            if (_agent != null && _agent.enabled && !_agent.isOnNavMesh) BindNavigationInPlace("holding without order off navmesh");
            float now = Time.time;
            if (_idleSince < 0f) _idleSince = now;
            int sequence = assignment.IsValid ? assignment.Sequence : 0;
            if (sequence != _idleSequence) {
                _idleSequence = sequence;
                _idleRejected = 0;
                _idlePhase = BlacksiteIdlePhase.None;
                _idleSuccessor = BlacksiteIdleSuccessor.None;
                _idleExpiresAt = 0f;
                _idleSweepArmed = false;
            }
            // Advance never leaves the phase at None, so the default branch handles Rally.
            if (_idlePhase == BlacksiteIdlePhase.None || now >= _idleExpiresAt) Advance(assignment, now);
            switch (_idlePhase) {
                case BlacksiteIdlePhase.Hold: TickIdleHold(now); break;
                case BlacksiteIdlePhase.Successor: TickIdleSuccessor(assignment, now); break;
                default: TickIdleRally(assignment, now); break;
            }
            phase = _idlePhase;
            successor = _idleSuccessor;
            goal = _idleGoal;
            until = _idleExpiresAt;
            return true;
        }

        /// <summary>
        /// Resets every idle field so the next ExecuteIdleAction starts a fresh Hold. It also ends
        /// any facing sweep that is running.
        /// </summary>
        internal void ClearIdleAction() {
            _idleSince = -1f;
            _hasIdleGoal = false;
            _idleAtGoal = false;
            _idlePhase = BlacksiteIdlePhase.None;
            _idleSuccessor = BlacksiteIdleSuccessor.None;
            _idleExpiresAt = 0f;
            _idleRejected = 0;
            _idleSequence = 0;
            _idleSweepArmed = false;
            if (_facingSweeping) EndFacingSweep();
        }

        /// <summary>
        /// Each phase change disarms the sweep, so a new phase can arm it again. From None it
        /// starts a Hold at the held destination, or at the current position when the assignment is
        /// not a hold. That Hold lasts until 6 s after the assignment was issued, and always at
        /// least 0.01 s. For example, issued at 100 and now 103 expires at 106; now 110 expires at
        /// 110.01, so the next tick moves on.
        /// </summary>
        private void Advance(in BlacksiteSquadAssignment assignment, float now) {
            _idleSweepArmed = false;
            if (_idlePhase == BlacksiteIdlePhase.None) {
                _idlePhase = BlacksiteIdlePhase.Hold;
                _idleSuccessor = BlacksiteIdleSuccessor.None;
                _idleGoal = assignment.IsValid && assignment.IsHold
                    ? assignment.Destination
                    : transform.position;
                _hasIdleGoal = true;
                _idleAtGoal = false;
                var issued = assignment.IsValid ? assignment.IssuedAt : now;
                _idleExpiresAt = Mathf.Max(now + 0.01f, issued + 6f);
                return;
            }
            // The refusal mask only carries over between successive successors. Leaving Hold or
            // Rally starts with every alternative allowed again.
            if (_idlePhase != BlacksiteIdlePhase.Successor) _idleRejected = 0;
            RankIdleSuccessor(assignment, now);
        }

        /// <summary>
        /// Asks the action policy for the next successor, using lane, regroup, committed-route and
        /// traversal facts plus the refusal mask. If the policy picks RallyHold, or the chosen
        /// successor has no goal in the assignment, the member falls back to Rally. Otherwise the
        /// member enters Successor with that goal and facing, for SecondsFor(next) seconds. Taking
        /// a frontier tile is reported to the planner under this member's network id.
        /// </summary>
        private void RankIdleSuccessor(in BlacksiteSquadAssignment assignment, float now) {
            var successors = assignment.IsValid ? assignment.Successors : default;
            var next = BlacksiteIdleActionPolicy.Rank(
                OnOperatorLaneForIdle(assignment), successors.HasRegroup, HasCommittedRouteForIdle(),
                IsWaitingForTraversal, successors, _idleRejected);
            if (next == BlacksiteIdleSuccessor.RallyHold
                || !successors.TryGet(next, out var goal, out var facing, out var duration)) {
                BeginIdleRally(assignment, now);
                return;
            }
            _idlePhase = BlacksiteIdlePhase.Successor;
            _idleSweepArmed = false;
            _idleSuccessor = next;
            _idleSuccessorGoal = goal;
            _idleSuccessorFacing = facing;
            _idleGoal = goal;
            _hasIdleGoal = true;
            _idleAtGoal = false;
            _idleExpiresAt = now + BlacksiteIdleActionPolicy.SecondsFor(next, successors);
            if (next == BlacksiteIdleSuccessor.FrontierTile && TryGetMission(out var frontierMission)
                && frontierMission.Objectives != null)
                frontierMission.Objectives.Planner.NoteFrontierTaken(NetworkObjectId);
            if (_facingSweeping) EndFacingSweep();
        }

        /// <summary>
        /// Enters or re-sites the Rally fallback. Goal precedence is: stranded landing when
        /// transport was lost, then last good navmesh position, then the navmesh point nearest the
        /// body within 4 m. A re-site keeps the existing 15 s expiry, so repeated re-anchoring
        /// cannot extend the fallback.
        /// </summary>
        private void BeginIdleRally(in BlacksiteSquadAssignment assignment, float now, bool resite = false) {
            bool entering = _idlePhase != BlacksiteIdlePhase.Rally;
            _idlePhase = BlacksiteIdlePhase.Rally;
            _idleSuccessor = BlacksiteIdleSuccessor.RallyHold;
            _idleAtGoal = false;
            _idleSweepArmed = false;
            // Off-graph positions are not a place to be held on. RouteRecovery may already have
            // chosen a stranded landing before Idle adopts the fallback; preserve that instead of
            // calling the old graph anchor and issuing an unroutable RallyHold assignment.
            var goal = _transportLost && _hasStrandedGoal
                ? _strandedGoal
                : _hasLastGoodNavPosition
                    ? _lastGoodNavPosition
                    : ResolveNavMeshPosition(transform.position, 4f);
            _idleGoal = goal;
            _hasIdleGoal = true;
            if (!resite) _idleExpiresAt = now + 15f;
            if (_facingSweeping) EndFacingSweep();
            // The fallback asks the planner, once on entering, for a move.
            if (!entering) return;
            if (!TryGetMission(out var mission) || mission.Objectives == null) return;
            mission.Objectives.Planner.NoteIdleExhausted(NetworkObjectId);
            mission.Objectives.Planner.RequestImmediateReplan(this);
        }

        /// <summary>
        /// A Hold only keeps the facing sweep armed. It issues no movement.
        /// </summary>
        private void TickIdleHold(float now) {
            if (!_facingSweeping) ArmIdleSweep();
        }

        /// <summary>
        /// Moves toward the successor goal with hysteresis. Arrival needs distance within
        /// StopDistance, and leaving needs more than StopDistance + 1.45. With a stop of 1 m, the
        /// member arrives at 1 m and only counts as away again beyond 2.45 m. A GuardPost that has
        /// been reached arms the facing sweep.
        /// </summary>
        private void TickIdleSuccessor(in BlacksiteSquadAssignment assignment, float now) {
            float distance = HorizontalDistance(transform.position, _idleSuccessorGoal);
            float stop = Navigator.StopDistance;
            _idleAtGoal = _idleAtGoal
                ? distance <= stop + 1.45f
                : distance <= stop;
            _idleGoal = _idleSuccessorGoal;
            if (_idleAtGoal) {
                if (_idleSuccessor == BlacksiteIdleSuccessor.GuardPost && !_facingSweeping) ArmIdleSweep();
                return;
            }
            if (_facingSweeping) EndFacingSweep();
            if (SetDestinationThrottled(_idleSuccessorGoal, true, IdleIssuer(_idleSuccessor)).Outcome
                != BlacksiteMotionOutcome.Blocked)
                return;
            // The order found no route: consider the refused alternatives before giving up to a departure.
            for (int tried = 0; tried < 5; tried++) {
                _idleRejected = BlacksiteIdleActionPolicy.Refuse(_idleRejected, _idleSuccessor);
                RankIdleSuccessor(assignment, now);
                if (_idlePhase != BlacksiteIdlePhase.Successor) return; // every alternative refused
                if (SetDestinationThrottled(_idleSuccessorGoal, true, IdleIssuer(_idleSuccessor)).Outcome
                    != BlacksiteMotionOutcome.Blocked)
                    return;
            }
            BeginIdleRally(assignment, now);
        }

        /// <summary>
        /// _idleSince doubles as the re-site timer here. It is reset on each re-site, so
        /// re-anchoring happens at most once every 4 s while the member is more than 8 m from the
        /// goal or has none.
        /// </summary>
        private void TickIdleRally(in BlacksiteSquadAssignment assignment, float now) {
            // Re-anchored rarely — within 8 m the goal is left alone.
            if (!_hasIdleGoal || HorizontalDistance(transform.position, _idleGoal) > 8f) {
                if (now - _idleSince >= 4f) { _idleSince = now; BeginIdleRally(assignment, now, true); return; }
            }
            // Uses the same arrive/leave hysteresis as the successor phase. A destination is only
            // re-issued while the member is away from the goal.
            var distance = HorizontalDistance(transform.position, _idleGoal);
            var stop = Navigator.StopDistance;
            _idleAtGoal = _idleAtGoal ? distance <= stop + 1.45f : distance <= stop;
            if (!_idleAtGoal) SetDestinationThrottled(_idleGoal, true, IdleIssuer(BlacksiteIdleSuccessor.RallyHold));
        }

        private static bool OnOperatorLaneForIdle(in BlacksiteSquadAssignment assignment) => assignment.IsValid && assignment.Successors.CoverIsLane;
        private bool HasCommittedRouteForIdle() => TryGetMission(out var mission) && mission.RoutePlanner != null && mission.RoutePlanner.CommittedRoute.Count > 0;

        /// <summary>
        /// The flag is set before the mission check, so a member without mission objectives does
        /// not retry until a phase change or ClearIdleAction disarms it.
        /// </summary>
        internal void ArmIdleSweep() {
            if (_idleSweepArmed) return;
            _idleSweepArmed = true;
            if (!TryGetMission(out var mission) || mission.Objectives == null) return;
            mission.Objectives.Planner.BeginIdleSweep(this);
        }

        /// <summary>
        /// Lists the refused successors for diagnostics by testing values 1 through 5 against the
        /// mask. The result is joined with '+', for example "GuardPost+FrontierTile", or "none"
        /// when nothing is refused.
        /// </summary>
        private string DescribeIdleRejected() {
            if (_idleRejected == 0) return "none";
            string result = null;
            for (int index = 1; index <= 5; index++) {
                var successor = (BlacksiteIdleSuccessor)(byte)index;
                if (!BlacksiteIdleActionPolicy.Refused(_idleRejected, successor)) continue;
                result = result == null ? successor.ToString() : result + "+" + successor;
            }
            return result ?? "none";
        }

        // Single identity/asset copy path shared with the retained-rig restoration scope.
        internal void ApplyRigBinding(BlacksiteSoldierRigBinding binding) {
            using var rigScope = new MoonContractTimingScope("Soldier.Rig.ApplyBinding");
            if (binding == null || !binding.IsValid) return;
            long t = MoonContractTimingScope.Timestamp();
            _strollRawMoveX = _strollRawMoveZ = 0f;
            _restStanceController = null;
            _strollCapability = BlacksiteStrollCapability.None;
            _rigBinding = binding;
            _animator = binding.Animator;
            if (IsConverted) _animator.enabled = false;
            InvalidateAnimatorParameterCache();
            _audioSource = binding.WeaponSource;
            _voiceSource = binding.VoiceSource;
            _footstepSource = binding.FootstepSource;
            _headAnchor = binding.Head;
            _muzzleAnchor = binding.Muzzle;
            _driveCarryAnchor = binding.CarryAnchor;
            _magazineVisual = binding.Magazine;
            _helmetLight = binding.HelmetLight;
            // Base intensity and shadows are captured before range and spot angle are scaled.
            // Scaling runs only when the bound light differs from the last one recorded, so
            // rebinding the same light does not compound the change. The spot angle is capped at
            // 100 degrees.
            if (_helmetLight != null && _helmetLightBaseSource != _helmetLight) {
                _helmetLightBaseSource = _helmetLight;
                _helmetLightBaseIntensity = _helmetLight.intensity;
                _helmetLightBaseShadows = _helmetLight.shadows;
                _helmetLightShadowsForcedOff = false;
                // Installed here (not in the configured-once Start path) so a retained-rig reassignment to a
                // different member cannot reuse a stale snapshot or double-scale the budget.
                _helmetLight.range *= VanillaDoorOpenSpeedMultiplier;
                _helmetLight.spotAngle = Mathf.Min(100f,
                    _helmetLight.spotAngle * CrouchEnterSpeedThreshold);
            }
            _muzzleLight = binding.MuzzleLight;
            _muzzleFlashRenderer = binding.MuzzleFlash;
            _footstepLowPass = _footstepSource != null ? _footstepSource.GetComponent<AudioLowPassFilter>() : null;
            // The base-class animator and audio fields point at the same components as the private
            // copies.
            creatureAnimator = _animator;
            creatureSFX = _audioSource;
            creatureVoice = _voiceSource;
            _attachmentsResolved = true;
            MoonContractTimingScope.Record("Soldier.Rig.CopyBinding", t);
            ConfigureWeaponAudio();
            long lodT = MoonContractTimingScope.Timestamp();
            _lodRenderers = binding.VisualRenderers;
            MoonContractTimingScope.Record("Soldier.Rig.LodRenderers", lodT);
            using var weaponScope = new MoonContractTimingScope("Soldier.Rig.HostedWeapon");
            TryAttachHostedWeapon();
        }
        /// <summary>
        /// Does nothing for dead, unconfigured or baton-armed members, or when a weapon model is
        /// already present. Attempts are spaced at least 1 s apart, and the visual object is
        /// created on the first attempt.
        /// </summary>
        private void TryAttachHostedWeapon() {
            if (_rigBinding == null || !_rigBinding.IsValid || isEnemyDead || _deadHandled
                || !_spawnState.Value.IsConfigured || UsesBaton) return;
            if (_weaponVisual != null && _weaponVisual.HasModel) return;
            if (Time.time < _nextHostedWeaponAttachTime) return;
            _nextHostedWeaponAttachTime = Time.time + 1f;
            using var scope = new MoonContractTimingScope("Soldier.Equipment.AttachHostedWeapon");
            _weaponVisual ??= new BlacksiteSoldierWeaponVisual(this);
            _weaponVisual.TryAttach(_rigBinding);
        }
        /// <summary>
        /// Reaction visuals replay only when the reaction sequence changed between the two
        /// replicated values. Other field changes re-apply identity and stun only.
        /// </summary>
        private void OnSpawnStateChanged(BlacksiteSoldierSpawnState previous, BlacksiteSoldierSpawnState current) => ApplySpawnState(current, current.ReactionSequence != previous.ReactionSequence);
        /// <summary>
        /// Reacts only to the transition into Disabled. Other weapon states are not handled by this
        /// callback.
        /// </summary>
        private void OnWeaponStateChanged(BlacksiteWeaponSnapshot previous, BlacksiteWeaponSnapshot current) { if (previous.State != current.State && current.State == BlacksiteWeaponState.Disabled) ApplyWeaponStateVisual(current); }
        /// <summary>
        /// Bit 16 (0x10) of the pose flags carries the boarded state.
        /// </summary>
        private void OnPoseFlagsChanged(byte previous, byte current) {
            ApplyBoardedVisualState((current & 16) != 0);
        }

        /// <summary>
        /// On the server, a boarded living member is held by the navigator and seated in its ship
        /// boarding slot. A dead or un-boarded member is released. Presentation is re-applied on
        /// every peer.
        /// </summary>
        private void ApplyBoardedVisualState(bool boarded) {
            _boardedVisualsApplied = boarded;
            if (IsServerAuthority()) {
                bool held = boarded && !isEnemyDead;
                Navigator.SetPassengerHold(held);
                if (TryGetMission(out var mission) && mission.Objectives.Ship != null) {
                    if (held) mission.Objectives.Ship.SeatPassengerServer(
                        NetworkObjectId, this, mission.Objectives.Ship.BoardingSlot(this));
                    else mission.Objectives.Ship.ReleasePassengerServer(NetworkObjectId);
                }
            }
            ApplyLifecyclePresentation(boarded ? "boarded" : "un-boarded");
        }

        /// <summary>
        /// Gives explicit labels for Consumed, Converted, Dead and Captured states. Dead also notes
        /// whether a monster capture caused it. Any other state keeps the caller's reason.
        /// </summary>
        private string DescribeLifecycleTransition(BlacksiteLifecycleState state, string reason)
            => state == BlacksiteLifecycleState.Consumed ? "consumed"
             : state == BlacksiteLifecycleState.Converted ? "masked conversion"
             : state == BlacksiteLifecycleState.Dead ? (_monsterCaptured ? "monster kill" : "dead")
             : state == BlacksiteLifecycleState.Captured ? "monster capture" : reason;

        /// <summary>
        /// Applies the effective lifecycle to renderers, colliders, lights, weapon, baton, hit
        /// capsule, scan node and body collision. A transition is logged only after the first
        /// application, so the initial state is recorded silently.
        /// </summary>
        private void ApplyLifecyclePresentation(string reason) {
            BlacksiteLifecycleState state = EffectiveLifecycle;
            bool entering = !_lifecycleApplied || state != _lifecycle;
            if (entering) {
                if (_lifecycleApplied)
                    BlacksiteDiagnostics.Log("Lifecycle", $"member={MemberIndex}, from={_lifecycle}, to={state}, reason={DescribeLifecycleTransition(state, reason)}");
                _lifecycle = state;
                _lifecycleApplied = true;
            }

            bool hidden = BlacksiteLifecycle.Hides(state);
            // A tick or rebind re-asserts what is already true — it must not turn one O(hierarchy) snapshot
            // walk, once per applied field, into one per tick per hidden member.
            if (hidden) {
                // A hide is re-captured on entering, on a reason other than the per-frame one, or
                // when the hierarchy count changed because objects were attached or removed. A
                // repeat frame tick with the same hierarchy does nothing.
                if (entering || reason != LifecycleFrameReason || transform.hierarchyCount != _lifecycleHierarchy)
                    CaptureAndHide();
            } else if (_lifecycleRenderers.Count > 0 || _lifecycleColliders.Count > 0) {
                ReleaseLifecycleSnapshot(BlacksiteLifecycle.Restores(state));
            }
            bool hasLight = BlacksiteLifecycle.HasLight(state);
            if (!hasLight) {
                if (_helmetLight != null) _helmetLight.enabled = false;
                if (_muzzleLight != null) _muzzleLight.intensity = 0f;
                if (_muzzleFlashRenderer != null) _muzzleFlashRenderer.enabled = false;
            }
            if (hidden) {
                if (_weaponVisual != null && _weaponVisual.Model != null) _weaponVisual.Model.SetActive(false);
                _batonEffects?.Power(false);
            }
            // The baton shows only when the member is visible and neither locally nor replicated
            // dead. The holster follows visibility alone.
            if (_batonModel != null) _batonModel.SetActive(!hidden && !isEnemyDead && !ReplicatedDead);
            if (_batonHolster != null) _batonHolster.SetActive(!hidden);
            if (_rigBinding != null && _rigBinding.HitCapsule != null) _rigBinding.HitCapsule.enabled = BlacksiteLifecycle.HasHitPresence(state);
            if (_scanNode != null) _scanNode.gameObject.SetActive(!hidden);
            SetBodyCollision(true, state.ToString());
        }

        /// <summary>
        /// Disables every renderer and every non-body collider under the member, including inactive
        /// ones. Weapon renderers are switched off without being recorded, so a release does not
        /// re-enable them. An object is only recorded the first time it is seen, so later hides
        /// cannot overwrite its pre-hide flag with false. Body colliders are skipped because
        /// SetBodyCollision governs them.
        /// </summary>
        private void CaptureAndHide() {
            using var scope = new MoonContractTimingScope("Soldier.CaptureAndHide");
            // Taken once per hide; the caller checks the hierarchy count.
            _lifecycleHierarchy = transform.hierarchyCount;
            _lifecycleWalks++;
            var weaponRoot = _rigBinding != null ? _rigBinding.WeaponRoot : null;
            foreach (var renderer in GetComponentsInChildren<Renderer>(true)) {
                if (renderer == null) continue;
                if (weaponRoot != null && renderer.transform.IsChildOf(weaponRoot)) {
                    renderer.enabled = false; continue;
                }
                if (!_lifecycleRenderers.ContainsKey(renderer)) _lifecycleRenderers[renderer] = renderer.enabled;
                renderer.enabled = false;
            }
            foreach (var collider in GetComponentsInChildren<Collider>(true)) {
                if (collider == null || BlacksiteBodyCollision.IsBody(collider)) continue;
                if (!_lifecycleColliders.ContainsKey(collider)) _lifecycleColliders[collider] = collider.enabled;
                collider.enabled = false;
            }
        }

        /// <summary>
        /// Resets the hierarchy count to -1, which the caller compares against, so the next hide
        /// always walks the hierarchy again.
        /// </summary>
        private void ReleaseLifecycleSnapshot(bool restore) {
            if (restore) {
                foreach (var item in _lifecycleRenderers) if (item.Key != null) item.Key.enabled = item.Value;
                foreach (var item in _lifecycleColliders) if (item.Key != null) item.Key.enabled = item.Value;
            }
            _lifecycleRenderers.Clear();
            _lifecycleColliders.Clear();
            _lifecycleHierarchy = -1;
        }

        /// <summary>
        /// Creates the body collider on first use and attaches the body marker to it. The collider
        /// is enabled only when both the caller asks for it and the effective lifecycle has body
        /// presence. A change is logged; a call that leaves the state unchanged does nothing.
        /// </summary>
        internal void SetBodyCollision(bool active, string reason) {
            if (_bodyCollider == null) { _bodyCollider = EnemyBodyCollision.Ensure(gameObject,
                    "BlacksiteBodyCollider",
                    0.38f,
                    1.8f,
                    1f, false);
                BlacksiteBodyCollision.AttachMarker(_bodyCollider);
            }
            if (_bodyCollider == null) return;
            bool effective = active && BlacksiteLifecycle.HasBodyPresence(EffectiveLifecycle);
            if (_bodyCollider.enabled == effective) return;
            _bodyCollider.enabled = effective;
            BlacksiteDiagnostics.Log("BodyCollision", $"member={MemberIndex}, active={effective}, reason={reason}");
        }

        private void ApplyWeaponStateVisual(BlacksiteWeaponSnapshot state) {
            // Returns early for baton members, members carrying cargo, and climbing members, which
            // drive their own arm animation. For the rest, firing and reloading fire their
            // triggers, and Disabled dims the muzzle light and flash.
            if (UsesBaton || HasOccupiedCargoHands || _climbingPose) return;   // baton / climb own the limbs
            switch (state.State) {
                case BlacksiteWeaponState.FiringBurst: TryTrigger(FireHash); break;
                case BlacksiteWeaponState.Reloading: TryTrigger(ReloadHash); break;
                case BlacksiteWeaponState.Disabled:
                    if (_muzzleLight != null) _muzzleLight.intensity = 0f;
                    if (_muzzleFlashRenderer != null) _muzzleFlashRenderer.enabled = false;
                    break;
            }
        }

        /// <summary>
        /// Ignored until the state is configured. Identity work (animator kick-start, equipment
        /// binding, identity log) runs only the first time, or when the member index or animation
        /// seed changes.
        /// </summary>
        private void ApplySpawnState(BlacksiteSoldierSpawnState state, bool applyReaction) {
            if (!state.IsConfigured) return;
            bool first = !_initialized || _index != state.MemberIndex || _animationSeed != state.AnimationSeed;
            _initialized = true;
            _index = state.MemberIndex;
            _tacticalRole = state.TacticalRole;
            _animationSeed = state.AnimationSeed;
            // _animationSeed just changed; this role's voice set may follow it.
            RefreshDeathSfx();
            _movementAcceleration = BlacksiteRetrievalTuning.GetMovementAcceleration(_animationSeed);
            _animationPhaseOffset = BlacksiteRetrievalTuning.GetAnimationPhase(_animationSeed);
            // Negative replicated health is clamped to 0. The object name uses a 1-based index, so
            // member 0 is named with _1.
            enemyHP = Mathf.Max(0, state.Health);
            gameObject.name = $"BlacksiteRetrieval_{_tacticalRole}_{_index + 1}";
            Navigator.ApplySpawnMovement();
            if (_scanNode != null) _scanNode.subText = GetScanSubText();
            if (!HeldStill) {
                // Masking with int.MaxValue keeps the identity seed non-negative. The death
                // variant is taken modulo 4 as unsigned, so a seed of -1 becomes 4294967295 and
                // gives variant 3.
                TrySetInteger(IdentitySeedHash, _animationSeed & int.MaxValue);
                TrySetFloat(AnimationPhaseHash, _animationPhaseOffset);
                TrySetInteger(DeathVariantHash, (int)((uint)_animationSeed % 4u));
            }
            ApplyReplicatedStun(state);
            if (first && _animator != null) { _animatorKickstarted = false; KickstartAnimator(); }
            if (first) { BindEquipment(); _diagnosticOrderInitialized = false;
                if (BlacksiteDiagnostics.Enabled)
                    BlacksiteDiagnostics.Log("Member", $"identity index={_index}, role={_tacticalRole}, slot={state.FormationSlot}, seed={_animationSeed}, health={enemyHP}, network={NetworkObjectId}.");
            }
            // The sequence is recorded even when the reaction is not applied, so a later update
            // does not replay an old one. A converted state wins over a dead one.
            if (applyReaction && state.ReactionSequence != _lastAppliedReactionSequence) ApplyReactionVisual(state);
            _lastAppliedReactionSequence = state.ReactionSequence;
            if (state.IsConverted) { if (!_convertedApplied) ApplyConvertedState(); }
            else if (state.IsDead && !_deadHandled) KillEnemy();
        }

        /// <summary>
        /// Clients only. When the state is not stunned, an active local stun is cleared. Otherwise
        /// the local stun lasts for the time left until the server's stun end, floored by
        /// AimPointSyncDistance. The timer never shortens a longer stun already running.
        /// </summary>
        private void ApplyReplicatedStun(BlacksiteSoldierSpawnState state) {
            // The host stunned the guard itself; restunning it from the state it just wrote would
            // stamp a new reaction and write the state again, without end.
            if (IsServerAuthority()) return;
            if (!state.IsStunned) {
                if (stunNormalizedTimer > 0f) SetEnemyStunned(false, 1f);
                return;
            }
            float remaining = Mathf.Max(AimPointSyncDistance, (float)(state.StunEndServerTime - GetServerTime()));
            SetEnemyStunned(true, remaining);
            stunNormalizedTimer = Mathf.Max(stunNormalizedTimer, remaining);
        }

        /// <summary>
        /// Damage, boarding flinch and stun play a hit on baton or rifle. Held-still baton members
        /// skip the hit animation window. The server also stows the baton when the policy requires
        /// it for the hit.
        /// </summary>
        private void ApplyReactionVisual(BlacksiteSoldierSpawnState state) {
            if (state.Reaction is BlacksiteSoldierReactionKind.DirectDamage or BlacksiteSoldierReactionKind.BoardingFlinch or BlacksiteSoldierReactionKind.Stun) {
                if (UsesBaton) {
                    if (!HeldStill) { _batonHitUntil = Time.time + 0.45f; _batonHitSequence++; }
                    if (IsServerAuthority() && BlacksiteBatonPolicy.DamageRequiresStow(
                        state.Reaction == BlacksiteSoldierReactionKind.Stun, HandsUnavailable))
                        SetBatonPhase(BlacksiteBatonPhase.Stowed);
                }
                else PresentRifleHit(state.Reaction == BlacksiteSoldierReactionKind.Stun, Time.time);
            }
            // Only direct damage plays a voice clip, limited by HitReactionCooldownSeconds. The
            // clip index uses unsigned modulo so overflow stays in range. For example, seed 7 plus
            // sequence 3 with 4 clips picks clip 2.
            if (state.Reaction != BlacksiteSoldierReactionKind.DirectDamage) return;
            if (Time.time < _nextHitReactionAt) return;
            var reactions = ContractAssetLoader.BlacksiteHitReactionClips;
            if (reactions == null || reactions.Length == 0) return;
            int index = (int)((uint)(_animationSeed + state.ReactionSequence) % (uint)reactions.Length);
            _nextHitReactionAt = Time.time + HitReactionCooldownSeconds;
            PlayReactionClipLocal(reactions[index], 0.62f, 1f);
        }

        /// <summary>
        /// Uses the network server clock while the manager is listening, and local game time
        /// otherwise.
        /// </summary>
        private double GetServerTime() => NetworkManager != null && NetworkManager.IsListening ? NetworkManager.ServerTime.Time : Time.timeAsDouble;

        /// <summary>
        /// Rebuilds the base-class behaviour state table when it is missing or has fewer than four
        /// entries. The fourth entry drives the dead parameter as a bool.
        /// </summary>
        private void EnsureBehaviourStates() {
            if (enemyBehaviourStates != null && enemyBehaviourStates.Length >= 4) return;
            enemyBehaviourStates = new[] {
                new EnemyBehaviourState { name = "Deploying", IsAnimTrigger = false, parameterString = string.Empty },
                new EnemyBehaviourState { name = "Moving", IsAnimTrigger = false, parameterString = string.Empty },
                new EnemyBehaviourState { name = "Contact", IsAnimTrigger = true, parameterString = FireParameter },
                new EnemyBehaviourState { name = DeadParameter, IsAnimTrigger = false, parameterString = DeadParameter, boolValue = true }
            };
        }
        /// <summary>
        /// Points the hit capsule's collision detector at this AI and lets it collide with enemies
        /// while airborne. A missing detector is reported once per member.
        /// </summary>
        private void EnsureHitDetectionWired() {
            var detector = GetComponentInChildren<EnemyAICollisionDetect>(true);
            if (detector != null) {
                detector.mainScript = this;
                detector.canCollideWithEnemies = true;
                detector.onlyCollideWhenGrounded = false;
                TrySetEnemyTag(detector.gameObject);
                return;
            }
            if (!_rigFailureLogged) {
                _rigFailureLogged = true;
                ContractsBootstrap.Log?.LogError(
                    $"[MoonContracts.Blacksite] Soldier {_index} has no authored EnemyAICollisionDetect on its hit capsule.");
            }
        }
        /// <summary>
        /// Setting an undefined tag throws UnityException. It is caught, and the warning is logged
        /// only once for the gate key, so the tag is simply left as it was.
        /// </summary>
        private static void TrySetEnemyTag(GameObject target) {
            if (target == null) return;
            try {
                target.tag = "Enemy";
            } catch (UnityException exception) {
                if (ZENRIRIXCore.Diagnostics.LogGate.Once("Contracted.Blacksite.enemyTag")) {
                    ContractsBootstrap.Log?.LogWarning(
                        "[MoonContracts.Blacksite] Tag 'Enemy' was not found; leaving '"
                        + target.name + "' tag unchanged; check the game defines an 'Enemy' tag; later failures this round are not logged. " + exception.Message);
                }
            }
        }
    }
}
