/*
 * Runs the soldier's reactions to the game's own monsters and feeds its movement controls. A
 * replicated predator hold flows through ApplyPredatorHold into RefreshMonsterCapturePresentation,
 * which calls BeginMonsterCapture or EndMonsterCapture on every peer; capture pauses navigation,
 * drops a carried drive on the server and freezes the animator into a still pose. On the server,
 * ObserveMonsterReactionServer records the nearby monster and whether it is only being watched,
 * and TickMonsterReaction then either faces it or plans and re-plans a retreat, with a special
 * exit route for a popped jester indoors. Mission-dependent calls (broker, squad director,
 * objectives) all go through TryGetMission, which fails while transport is lost or the spawn state
 * is unconfigured. Speed is built in GetAgentMoveSpeed from the order pace, a payload push cap, a
 * witness-chase sprint and BlacksiteMotionPolicy.CommandedSpeed; most other movement calls forward
 * to Navigator.
 */
#nullable enable

using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using DunGen.Graph;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using TelviVia.Bootstrap;
using TelviVia.Contracts.Whistleblower;
using TelviVia.Escalations._Shared;
using UnityEngine;
using UnityEngine.AI;
#nullable disable

namespace TelviVia.Escalations.BlacksiteRetrieval;

public sealed partial class BlacksiteSoldierAI : EnemyAI, IVisibleThreat, ISwitchOperator
{
/// <summary>
/// Searches inactive children too, because of the true argument. Each camera, listener and light is
/// disabled at both the component and the GameObject level, so re-enabling only one of the two does
/// not bring it back.
/// </summary>
private void DisableImportedSceneComponents()
{
    // The flag is raised before anything is touched, so it records that the pass ran even when no
    // component is found.
    _sceneComponentsDisabled = true;

    // Source prefabs may include authoring cameras, lights, and listeners.
    // None may take over the player's view or audio; only the muzzle and
    // helmet lights stay live.
    foreach (var camera in GetComponentsInChildren<Camera>(true))
    {
        // Unity's overloaded equality treats destroyed components as null, so such entries are
        // skipped rather than throwing.
        if (camera == null)
            continue;
        camera.enabled = false;
        camera.gameObject.SetActive(false);
        ContractsBootstrap.Log?.LogWarning(
            $"[MoonContracts.Blacksite] Disabled imported soldier camera '{camera.name}' to keep the player view active.");
    }

    foreach (var listener in GetComponentsInChildren<AudioListener>(true))
    {
        if (listener == null) continue;
        listener.enabled = false;
        listener.gameObject.SetActive(false);
    }

    foreach (var light in GetComponentsInChildren<Light>(true))
    {
        // A light is kept if it is the bound muzzle or helmet light, or if its name matches theirs
        // exactly (ordinal). The name test keeps those lights working even before the fields are
        // assigned.
        if (light == null ||
            light == _muzzleLight ||
            light == _helmetLight ||
            string.Equals(light.name, "BlacksiteMuzzleLight", StringComparison.Ordinal) ||
            string.Equals(light.name, "BlacksiteHelmetLight", StringComparison.Ordinal))
            continue;

        light.enabled = false;
        light.gameObject.SetActive(false);
    }
}

        /// <summary>
        /// False whenever no interaction coordinator exists.
        /// </summary>
        internal bool IsRequestingWorldInteraction(
            BlacksiteInteractionTask task) =>
            _interactionCoordinator != null &&
            _interactionCoordinator.IsRequesting(task);

        /// <summary>
        /// A claim holds only for a live soldier whose token is a non-terminal
        /// BlacksiteInteractionTask that this soldier's coordinator still requests. Any other
        /// token, a finished task or death releases it.
        /// </summary>
        public bool HoldsSwitchClaim(object token)
        {
            if (isEnemyDead ||
                token is not BlacksiteInteractionTask task ||
                task.IsTerminal)
                return false;

            return IsRequestingWorldInteraction(task);
        }

        /// <summary>
        /// Non-null only on the server and only while a mission resolves. Clients always see null.
        /// </summary>
        internal BlacksiteResourceBroker? ResourceBroker =>
            TryGetMission(out var mission) && mission.IsServer
                ? mission.Blackboard.Broker
                : null;

        /// <summary>
        /// The default overload treats a lost transport as "no mission".
        /// </summary>
        internal bool TryGetMission(out BlacksiteRetrievalMissionController? mission)
        {
            return TryGetMission(out mission, false);
        }

        internal bool TryGetMission(
            out BlacksiteRetrievalMissionController? mission,
            bool ignoreTransportLoss)
        {
            mission = null;
            // Because && binds tighter than ||, transport loss blocks the lookup only when
            // ignoreTransportLoss is false. No manager, an unspawned object or an unconfigured
            // spawn state block it in every case.
            if (_transportLost && !ignoreTransportLoss ||
                NetworkManager.Singleton == null ||
                NetworkObject == null ||
                !NetworkObject.IsSpawned ||
                !_spawnState.Value.IsConfigured)
                return false;
            var spawn = _spawnState.Value;
            // The replicated mission reference is resolved against the singleton manager. A
            // reference whose object is gone or despawned fails the lookup.
            if (!spawn.MissionReference.TryGet(
                    out NetworkObject? reference,
                    NetworkManager.Singleton) ||
                reference == null ||
                !reference.IsSpawned)
                return false;
            mission = reference.GetComponent<BlacksiteRetrievalMissionController>();
            return mission != null;
        }

        private bool TryGetEscortedWitness(
            out WhistleblowerEnemyAI? witness)
        {
            // Results are cached per frame. Only the first call in a frame scans the spawned
            // enemies, and later calls in that frame reuse the answer, including a miss.
            if (_escortedWitnessFrame == Time.frameCount)
            {
                witness = _escortedWitness;
                return witness != null;
            }

            // The frame is stamped before the early exits, so a disabled escort setting or a dead
            // soldier is also cached as a miss for the rest of the frame.
            _escortedWitnessFrame = Time.frameCount;
            _escortedWitness = null;
            witness = null;
            if (!BlacksiteCustodySettings.EscortEnabled || isEnemyDead)
                return false;
            var spawned = RoundManager.Instance != null
                ? RoundManager.Instance.SpawnedEnemies
                : null;
            if (spawned == null) return false;
            // The first whistleblower that reports IsEscortedBy(this) is taken, and the scan stops
            // there.
            for (int index = 0; index < spawned.Count; index++)
            {
                if (spawned[index] is not WhistleblowerEnemyAI whistleblower ||
                    !whistleblower.IsEscortedBy(this))
                    continue;
                _escortedWitness = whistleblower;
                witness = whistleblower;
                return true;
            }
            return false;
        }

        internal bool TryGetSquadDirector(out BlacksiteSquadDirector? director)
        {
            // The cached binding is returned directly once set, but the transport and mission
            // checks below run on every call first.
            director = _squadDirector;
            if (_transportLost ||
                !TryGetMission(out var mission) ||
                mission!.IsTerminal)
            {
                // Forget only this soldier's deterministic binding. Do not
                // dispose shared coordinators from a local dependency probe.
                _squadDirector = null;
                director = null;
                return false;
            }

            if (director != null)
                return true;
            if (!TryGetMission(out var currentMission))
                return false;
            // The director comes from the live mission and is cached, so later calls skip this
            // lookup until the mission ends or transport is lost.
            director = currentMission!.SquadDirector;
            _squadDirector = director;
            return director != null;
        }

        internal void CancelExtractionToRecoverDrive()
        {
            // Both local flags are cleared on every peer. Only the server rewrites the replicated
            // pose byte.
            _extractingToShip = false;
            _boardedShip = false;
            if (IsServerAuthority())
                _poseFlags.Value = (byte)(_poseFlags.Value & ~BoardedPoseFlag);
            ApplyBoardedVisualState(false);
            // The destination is refreshed at once so the soldier stops heading for the ship on
            // this tick.
            RequestImmediateDestinationRefresh();
        }

        internal void DropCarriedDriveServer(
            BlacksiteReleaseCause cause,
            string reason)
        {
            // The carrier is created on first use. The mission's objectives are told about the
            // drop before the carrier itself drops; with no mission, only the carrier drop
            // happens.
            _driveCarrier ??= new BlacksiteDriveCarrier(this);
            if (TryGetMission(out var mission))
                mission!.Objectives.DropCarrier(this, cause, reason);
            _driveCarrier.DropServer(reason);
        }

        /// <summary>
        /// Vision is blocked while a monster holds the soldier or while the replicated spawn state
        /// reports a stun.
        /// </summary>
        internal bool MonsterVisionBlocked => _monsterCaptured || _spawnState.Value.IsStunned;
        internal bool PredatorHeld =>
            _predatorHold.Value.Stage == BlacksitePredatorHoldStage.Held;
        /// <summary>
        /// True only while the hold is at the Held stage and the replicated captor id matches.
        /// </summary>
        internal bool PredatorHeldBy(ulong captorId) =>
            PredatorHeld && _predatorHold.Value.CaptorId == captorId;

        /// <summary>
        /// The retained monster must still be alive and active; otherwise a leftover watch flag is
        /// ignored.
        /// </summary>
        internal bool IsWatchingMonster =>
            _watchingMonster &&
            _monsterReaction != null &&
            !_monsterReaction.isEnemyDead &&
            _monsterReaction.isActiveAndEnabled;

        /// <summary>
        /// Watching is refused while this soldier carries the objective, or while its combat
        /// contact is a player.
        /// </summary>
        internal bool CanWatch(EnemyAI coil, float range)
        {
            // 180 degrees on both sides plus real line of sight.
            return BlacksiteVanillaMonsters.SoldierSees(this, coil, range, 181f) &&
                !IsObjectiveCarrier &&
                _combatController?.CurrentContact is not PlayerControllerB;
        }

        // Watching a monster only turns the body; it is not a behaviour mode.
        internal bool WatchFaces =>
            (IsWatchingMonster || Navigator.Motion.HazardBlock.HasValue) &&
            !Navigator.HasCommittedMotion &&
            (_combatController == null || !_combatController.FacesAimPoint);
        /// <summary>
        /// Only meaningful while WatchFaces is true. It takes the watched monster when there is
        /// one, otherwise the hazard centre, raised 1.8 units, about head height.
        /// </summary>
        private Vector3 WatchPoint =>
            (IsWatchingMonster ? _monsterReaction!.transform.position : Navigator.Motion.HazardBlock.CurrentCentre) +
            Vector3.up * 1.8f;

        /// <summary>
        /// The agent steers rotation only when neither the combat controller nor watch-facing has
        /// claimed the body's facing.
        /// </summary>
        internal bool AgentOwnsRotation =>
            (_combatController == null || !_combatController.OwnsFacing) &&
            !WatchFaces;

        // Clients replay the host's monster events on this soldier.
        [ClientRpc]
        internal void SyncVanillaMonsterClientRpc(
            NetworkObjectReference reference,
            byte action)
        {
            // The host already applied the event when it sent it, so only clients run it. The byte
            // is cast back to the event enum, and an event whose reference no longer resolves is
            // dropped.
            if (IsServerAuthority()) return;
            if (reference.TryGet(out NetworkObject obj))
                BlacksiteVanillaMonsters.ApplyEvent(
                    obj.GetComponent<EnemyAI>(), this, (BlacksiteVanillaMonsters.Event)action);
        }

        /// <summary>
        /// Runs on the server for a living soldier that has not boarded, and only for positive
        /// damage. Guard backup is requested and the attacker noted on every qualifying hit, even
        /// one too small to cost health.
        /// </summary>
        internal void ApplyVanillaMonsterDamage(
            EnemyAI? attacker,
            int rawDamage)
        {
            if (!IsServerAuthority() || isEnemyDead ||
                HasBoardedShip || rawDamage <= 0) return;
            if (TryGetMission(out var mission))
                mission!.Objectives.RequestGuardBackup(this, false);
            NotifyAttackedByEnemy(attacker);
            // Raw monster damage is banked and converted at 25 per point of HitEnemy force, with
            // the remainder kept. For example, a bank of 10 plus a 40 hit gives 50, force 2,
            // remainder 0; a 30 hit from 0 gives force 1 and keeps 5.
            _monsterDamageRemainder += rawDamage;
            int force = _monsterDamageRemainder / 25;
            _monsterDamageRemainder %= 25;
            if (BlacksiteDiagnostics.Enabled)
                BlacksiteDiagnostics.Log(HitParameter,
                    $"source={(attacker != null ? attacker.GetType().Name : "none")}, member={MemberIndex}, raw={rawDamage}, force={force}.");
            if (force > 0) HitEnemy(force, null, true);
        }

        /// <summary>
        /// Runs on every peer. Only the server interrupts world interactions, forces a combat tick
        /// and drops the drive, so those effects happen once and replicate.
        /// </summary>
        internal void BeginMonsterCapture()
        {
            _monsterCaptured = true;
            inSpecialAnimation = true;
            if (IsServerAuthority())
            {
                _interactionCoordinator?.Interrupt("monster capture");
                // Stop any firing sequence inside this same host frame, before
                // the agent pauses.
                _combatController?.TickServer(true);
                DropCarriedDriveServer(
                    BlacksiteReleaseCause.HolderLost, "monster capture");
            }
            Navigator.BeginMonsterCapture();
            ApplyLifecyclePresentation("monster capture");
        }

        internal void EndMonsterCapture()
        {
            // The guard makes a repeated end harmless. A consumed soldier's navigator is left in
            // capture, because that soldier is hidden and not coming back.
            if (!_monsterCaptured) return;
            ReleaseHeldStill("capture-end");
            _monsterCaptured = false;
            inSpecialAnimation = false;
            if (!_monsterConsumed) Navigator.EndMonsterCapture();
            ApplyLifecyclePresentation("monster capture released");
        }

        /// <summary>
        /// Held stillness counts only during a capture, for a soldier that is alive on both the
        /// local and replicated flags and not converted.
        /// </summary>
        internal bool HeldStill =>
            _heldStill && _monsterCaptured &&
            !isEnemyDead && !ReplicatedDead && !IsConverted;

        internal void PresentHeldStill()
        {
            // Entered once per capture. Later calls return early until ReleaseHeldStill clears the
            // flag.
            if (_heldStill || !_monsterCaptured || isEnemyDead ||
                ReplicatedDead || IsConverted) return;
            _heldStill = true;
            // Without an animator the hold is still recorded; only the pose settling is skipped.
            if (_animator != null) SettleHeldStill();
            if (BlacksiteDiagnostics.AllowLine())
                BlacksiteDiagnostics.Log("Masked",
                    "event=hold-still member=" + MemberIndex +
                    " weapon=" + (UsesBaton ? "baton" : "rifle") +
                    " state=StandingPatrol host=" + IsServerAuthority());
        }

        internal void ReleaseHeldStill(string reason)
        {
            if (!_heldStill) return;
            _heldStill = false;
            _heldStillResume = true;
            if (BlacksiteDiagnostics.AllowLine())
                BlacksiteDiagnostics.Log("Masked",
                    "event=hold-end member=" + MemberIndex + " reason=" + reason);
        }

        /// <summary>
        /// Reached only with an animator present. It zeroes every locomotion parameter and clears
        /// pending hit, fire, reload and radio triggers, so none of them fire during the hold.
        /// </summary>
        private void SettleHeldStill()
        {
            TrySetFloat(SpeedHash, 0f);
            TrySetFloat(MoveXHash, 0f);
            TrySetFloat(MoveZHash, 0f);
            TrySetFloat(MoveSpeedHash, 0f);
            TrySetFloat(PlanarVelocityXHash, 0f);
            TrySetFloat(PlanarVelocityYHash, 0f);
            TrySetFloat(TurnRateHash, 0f);
            TrySetFloat(TurnAngleHash, 0f);
            TrySetBool(AimingHash, false);
            TrySetBool(HandsUnavailableHash, false);
            TrySetBool(CrouchedHash, false);
            TrySetBool(ClimbingHash, false);
            TrySetInteger(StanceHash, (int)BlacksiteLocomotion.Stance.Standing);
            TryResetTrigger(HitHash);
            TryResetTrigger(FireHash);
            TryResetTrigger(ReloadHash);
            TryResetTrigger(RadioHash);
            // Role signals were already raised server-side before the capture
            // that produced this hold. Clear pending replays instead of
            // performing them while held.
            TryResetTrigger(SignalHash);
            // The carry layer is refreshed before the aim pose rebinds hands, so the hand state
            // reflects the current carry clip.
            UpdateCarryAnimation();
            if (_aimPose != null)
            {
                // Bind/reset hands first so no stale constraint weight survives
                // capture, then release write ownership for the set-piece.
                _aimPose.SetHandState(
                    CurrentHandOwner != default(BlacksiteHandOwner),
                    CarryClipHeld);
                _aimPose.Drive(false, false, default, 0f, false, true);
            }
            // Rifle carriers settle into the standing patrol state.
            if (!UsesBaton && _animator.isInitialized &&
                HasAnimatorState(StandingPatrolStateHash) &&
                (_animator.GetCurrentAnimatorStateInfo(0).shortNameHash != StandingPatrolStateHash ||
                 _animator.IsInTransition(0)))
                _animator.CrossFadeInFixedTime(
                    StandingPatrolStateHash, 0.2f);
            ReseatAnimationClock();
            // The soldier may not yaw while held still.
            if (IsServerAuthority())
            {
                // Only the server writes the replicated turn angle, and it writes it only when the
                // value is not already zero. The facing-error tracking is reset along with it.
                if (_turnAngle.Value != 0f) _turnAngle.Value = 0f;
                _facingYawFrame = int.MinValue;
                _facingYawError = 0f;
            }
        }

        private void ReseatAnimationClock()
        {
            // Coming off a still capture, do not feed one displacement frame
            // into thousands of degrees/second of render-only motion.
            _lastPosition = transform.position;
            _lastAnimationSampleTime = Time.time;
            _lastAnimationYaw = transform.eulerAngles.y;
            _smoothedPlanarVelocity = Vector3.zero;
            _strollRawMoveX = _strollRawMoveZ = 0f;
            _currentMoveSpeed = _normalizedMoveSpeed = 0f;
            _unpresentedAnimationSeconds = 0f;
            _stationarySince = Time.time;
            _idleVariantStillSince = -1f;
        }

        internal void HideConsumedSoldier()
        {
            // Hides the mesh and records consumption, which later keeps EndMonsterCapture from
            // resuming navigation.
            _monsterConsumed = true;
            EnableEnemyMesh(false, true, true);
            ApplyLifecyclePresentation("consumed");
        }

        internal void RefreshMonsterCapturePresentation()
        {
            // Capture state is derived from the replicated hold and the
            // capture record, without depending on event arrival order.
            bool capture = _presentedPredatorHold.Stage == BlacksitePredatorHoldStage.Held ||
                BlacksiteVanillaMonsters.HasCaptureRecord(this);
            // Begin and end run only on a real change, so repeated refreshes with the same state
            // do nothing.
            if (capture && !_monsterCaptured) BeginMonsterCapture();
            else if (!capture && _monsterCaptured) EndMonsterCapture();
        }

        internal void SetPredatorHoldServer(
            ulong captorId,
            BlacksitePredatorHoldStage stage)
        {
            // Only the spawned server instance writes the hold.
            if (!IsServerAuthority() || NetworkObject == null ||
                !NetworkObject.IsSpawned) return;
            _predatorHold.Value = new BlacksitePredatorHold(captorId, stage);
            // The hold is applied directly as well. ApplyPredatorHold ignores a hold equal to the
            // one already presented, so a second delivery through the change callback does
            // nothing.
            ApplyPredatorHold(_predatorHold.Value);
        }

        private void OnPredatorHoldChanged(
            BlacksitePredatorHold previous,
            BlacksitePredatorHold current)
        {
            ApplyPredatorHold(current);
        }

        private void ApplyPredatorHold(BlacksitePredatorHold hold)
        {
            var previous = _presentedPredatorHold;
            // Equal holds are skipped. A new hold clears the stored pose, so a pose from an
            // earlier stage is never reapplied.
            if (previous.Equals(hold)) return;
            _presentedPredatorHold = hold;
            _hasPredatorPose = false;
            // A Consumed hold hides the soldier before the capture refresh, so the capture
            // presentation already sees the consumed flag.
            if (hold.Stage == BlacksitePredatorHoldStage.Consumed)
                HideConsumedSoldier();
            RefreshMonsterCapturePresentation();
            if (BlacksiteDiagnostics.Enabled)
                BlacksiteDiagnostics.Log("Monster",
                    $"predator hold member={MemberIndex}, captor={hold.CaptorId}, stage={previous.Stage}->{hold.Stage}, dead={isEnemyDead || ReplicatedDead}.");
        }

        internal void PosePredatorHold(Vector3 position, Quaternion rotation)
        {
            // The pose is stored so ReapplyPredatorPose can restore it while the hold stays at the
            // Held stage.
            _predatorPosePosition = position;
            _predatorPoseRotation = rotation;
            _hasPredatorPose = true;
            Navigator.PoseMonsterCapture(position, rotation, false);
        }

        private void ReapplyPredatorPose()
        {
            if (!_hasPredatorPose || !PredatorHeld) return;
            Navigator.PoseMonsterCapture(
                _predatorPosePosition,
                _predatorPoseRotation,
                false);
        }

        /// <summary>
        /// Each call extends the slow to 0.3 s from now. GetAgentMoveSpeed checks this time for the
        /// web-slow input.
        /// </summary>
        internal void ApplySpiderWebSlow() =>
            _webSlowUntil = Time.time + 0.3f;

        private void EmitFootstepNoise()
        {
            // Footstep noise comes from the server only, for a live, uncaptured, identified
            // soldier that has not boarded, and at most once per 0.25 s.
            if (!IsServerAuthority() || isEnemyDead || _monsterCaptured ||
                !HasReplicatedIdentity ||
                EffectiveLifecycle == BlacksiteLifecycleState.Boarded ||
                Time.time < _nextFootstepNoiseAt) return;
            // The next allowed time is set before the RoundManager check, so a missing manager
            // still uses up the slot.
            _nextFootstepNoiseAt = Time.time + 0.25f;
            // The using declaration keeps the squad-noise announcement open until the method
            // returns, so it covers the PlayAudibleNoise call below.
            using var noise = AnnounceSquadNoise(this);
            var round = RoundManager.Instance;
            if (round == null) return;
            // A crouched soldier is heard over 5 units at loudness 0.25; standing, it is heard
            // over 12 units at 0.5.
            round.PlayAudibleNoise(
                transform.position,
                _serverCrouched ? 5f : 12f,
                _serverCrouched ? 0.25f : 0.5f,
                0,
                false);
        }

        internal void ObserveMonsterReactionServer()
        {
            var found = BlacksiteVanillaMonsters.SoldierReaction(
                this, out bool watching);
            // A new monster, or a switch between watching and evading, discards the old goal. A
            // re-plan is due only if the new state is evading.
            if (found != _monsterReaction || watching != _watchingMonster)
            {
                // A changed identity also means a new strategic situation;
                // do not carry forward stale evasion memory.
                _evadeDue = found != null && !watching;
                _hasEvadeGoal = false;
                _evadeGoal = Vector3.positiveInfinity;
            }
            else if (found != null && !watching)
            {
                // Re-evaluate on arrival, or once the monster has closed in
                // by more than the headroom.
                _evadeDue |= (_hasEvadeGoal && Navigator.HasArrived(_evadeGoal)) ||
                    HorizontalDistance(transform.position, found.transform.position) <
                    (_evadeFrom - 1.45f);
            }
            _monsterReaction = found;
            _watchingMonster = watching;
        }

        private bool TickMonsterReaction()
        {
            // A committed boundary transit is not interruptible by monster
            // detection.
            if (_interactionCoordinator != null &&
                _interactionCoordinator.IsCommittedTraversal)
                return false;

            // A stun outranks watching or evading.
            if (_spawnState.Value.IsStunned || stunNormalizedTimer > 0f)
                return false;

            // Evasion needs a live, active monster in the same world as this soldier. A watched
            // monster only turns the body, and the method returns false.
            bool watch = _monsterReaction != null &&
                !_monsterReaction.isEnemyDead &&
                _monsterReaction.isActiveAndEnabled &&
                BlacksiteWorld.Same(_monsterReaction, this);
            // Any live monster ends a patrol alert, whether it is watched or evaded.
            if (watch) Navigator.EndPatrolAlert();
            if (!watch || _watchingMonster)
            {
                // Face the retained monster while this soldier watches it.
                if (WatchFaces) FaceCombatPoint(WatchPoint, 300f);
                return false;
            }
            // Evading holds fire with free hands.
            _combatController?.HoldFireWithFreeHands();

            // Retreat goals are recomputed only when due, not every tick.
            if (_evadeDue)
            {
                _evadeDue = false;
                // A candidate is accepted only if the jester exit or a retreat point is found and
                // it lies more than 1.45 units from the current goal. The initial goal of positive
                // infinity makes the first candidate always pass; a near-duplicate leaves no
                // active goal.
                _hasEvadeGoal = (TryEvadeJester(
                        _monsterReaction, out var exit) ||
                    TryFindRetreatPoint(
                        _monsterReaction!.transform.position, out exit)) &&
                    ((exit - _evadeGoal).sqrMagnitude >
                        1.45f * 1.45f);
                if (_hasEvadeGoal) _evadeGoal = exit;
                // The distance is recorded at each re-plan; ObserveMonsterReactionServer measures
                // the 1.45-unit close-in against it.
                _evadeFrom = HorizontalDistance(
                    transform.position, _monsterReaction.transform.position);
            }
            // Only a Blocked outcome drops the goal. Other outcomes keep it for the next tick.
            if (_hasEvadeGoal &&
                SetDestinationThrottled(
                        _evadeGoal,
                        issuer: IsFleeingPoppedJester ?
                            "order:JesterEscape" : "order:MonsterRetreat")
                    .Outcome == BlacksiteMotionOutcome.Blocked)
            {
                // A refused goal is dropped and re-evaluated on the next tick
                // instead of being retried every tick.
                _hasEvadeGoal = false;
                _evadeDue = true;
            }
            // While fleeing a popped jester, the agent turns the body along its path; otherwise
            // the body keeps facing the monster.
            bool jesterOwnsFacing = IsFleeingPoppedJester;
            Navigator.SetAutomaticRotation(jesterOwnsFacing);
            if (!jesterOwnsFacing)
                FaceCombatPoint(
                    _monsterReaction.transform.position + Vector3.up * 1.8f,
                    300f);
            SelectExclusiveBehaviour(BlacksiteBehaviour.Evade, EvasionReason(_monsterReaction));
            return true;
        }

        /// <summary>
        /// Applies only indoors, to an evaded (not watched) live jester that has popped.
        /// </summary>
        internal bool IsFleeingPoppedJester =>
            !_watchingMonster && !isOutside &&
            _monsterReaction is JesterAI && !_monsterReaction.isEnemyDead &&
            BlacksiteMonsterCapabilities.JesterPopped(_monsterReaction);

        /// <summary>
        /// Jester and old-bird contacts get their own reason labels; every other contact shares one
        /// label.
        /// </summary>
        private static string EvasionReason(EnemyAI contact) =>
            contact is JesterAI ? "escaping-popped-jester" :
            contact is RadMechAI ? "evading-old-bird" :
            "evading-unstoppable-monster";

        /// <summary>
        /// True only mid-burst with the given enemy as the combat controller's current target.
        /// </summary>
        internal bool IsFiringBurstAt(EnemyAI? enemy) =>
            _combatController != null &&
            enemy != null && WeaponSnapshot.State == BlacksiteWeaponState.FiringBurst &&
            _combatController.CurrentEnemyTarget == enemy;

        // Returns false unless a popped jester is met indoors; the caller then
        // falls back to a retreat point.
        private bool TryEvadeJester(EnemyAI contact, out Vector3 exit)
        {
            // The out value defaults to the soldier's position, which is used only when false is
            // returned.
            exit = transform.position;
            if (contact is not JesterAI ||
                !BlacksiteMonsterCapabilities.JesterPopped(contact) ||
                isOutside || !TryGetMission(out var mission))
                return false;
            // The mission's inside main entrance is the fallback exit. A found door replaces it
            // and passes its entranceId as the teleport preference.
            exit = mission!.SquadDirector.InsideMainEntrance;
            int preference = 0;
            if (TryFindNearestExitDoor(contact, out var door))
            {
                exit = GetEntrancePoint(door);
                preference = door.entranceId;
            }
            SetDestinationThrottled(exit, issuer: "order:JesterEscape");
            // The destination is set here already. An entrance teleport is tried only once the
            // policy accepts the horizontal distance and height difference, and true is returned
            // either way.
            if (BlacksiteCombatPolicy.CanBeginEntrance(
                    HorizontalDistance(transform.position, exit),
                    transform.position.y - exit.y))
                TryUseBestEntranceTeleport(exit, false, preference, "popped jester escape");
            return true;
        }

        // True when the route to the goal runs past the contact.
        private bool GoalLiesBeyondContact(Vector3 goal, Vector3 contact)
        {
            var toContact = Vector3.ProjectOnPlane(contact - transform.position, Vector3.up);
            var toGoal = Vector3.ProjectOnPlane(goal - transform.position, Vector3.up);
            // Both offsets are flattened. Either one shorter than 0.1 units (square 0.01) counts
            // as not beyond, which avoids undefined angles.
            if (toContact.sqrMagnitude < .01f || toGoal.sqrMagnitude < .01f) return false;
            return BlacksiteCombatPolicy.RetreatGoalBlockedByContact(
                toGoal.magnitude, toContact.magnitude,
                Vector3.Angle(toGoal, toContact));
        }

        // Picks the nearer of two candidate entrances, switching to the other
        // one when the nearer lies beyond the contact and the other does not.
        private bool TryFindNearestExitDoor(
            EnemyAI contact, out EntranceTeleport door)
        {
            var inside = BlacksiteEntranceInteraction.FindBestEntrance(
                transform.position,
                false,
                0,
                true,
                int.MinValue);
            var outside = BlacksiteEntranceInteraction.FindBestEntrance(
                transform.position,
                false,
                -1,
                false,
                int.MinValue);
            // The nearer of the two by horizontal distance wins, and a tie goes to the inside
            // candidate. If only one exists, it is used.
            var nearest = inside == null ? outside :
                outside == null ? inside :
                HorizontalDistance(transform.position, GetEntrancePoint(outside)) <
                    HorizontalDistance(transform.position, GetEntrancePoint(inside)) ?
                outside : inside;
            var other = ReferenceEquals(nearest, inside) ? outside : inside;
            // The other candidate is chosen only when both exist, the nearer one lies past the
            // contact, and the other does not; otherwise the nearer one stays.
            door = nearest != null && other != null &&
                contact != null &&
                GoalLiesBeyondContact(GetEntrancePoint(nearest), contact.transform.position) &&
                !GoalLiesBeyondContact(GetEntrancePoint(other), contact.transform.position)
                    ? other : nearest;
            return door != null;
        }

        private float GetServerPlanarSpeed()
        {
            if (_agent != null && _agent.enabled && _agent.isOnNavMesh)
            {
                var planarVelocity = _agent.velocity;
                // Vertical velocity is dropped, so climbing or descending does not count as planar
                // speed.
                planarVelocity.y = 0f;
                return planarVelocity.magnitude;
            }
            // Without a navmesh (underwater / outside), the planar speed the
            // server last commanded is the displacement it is actually making —
            // NPCs are server-simulated, so the owner's Rigidbody velocity is
            // zero on the host and this is the only authoritative signal.
            return Mathf.Max(0f, _currentMoveSpeed);
        }

        private void ApplyAgentMoveSpeed()
        {
            Navigator.ApplyAgentMoveSpeed();
        }

        private bool IsActivelyMoving(float speed)
        {
            // NavMeshAgent.velocity is a filtered, interpolated estimate. Its
            // residual decays asymptotically through small positive values after
            // the agent has nominally stopped, which can hold the run clip at
            // foot-slide speed for seconds. A commanded agent that has neither a
            // pending path nor remaining distance beyond its arrival window is
            // standing still, regardless of the smoothed velocity trail.
            if (_agent != null && _agent.enabled && _agent.isOnNavMesh)
            {
                if (_agent.isStopped)
                    return false;
                // An agent still walking a resolved path beyond its arrival window counts as
                // moving. For example, a stopping distance of 0.5 gives a window of 0.75 units,
                // unless the constant is larger.
                if (!_agent.pathPending &&
                    _navigator != null &&
                    _navigator.RemainingDistance >
                        Mathf.Max(
                            _agent.stoppingDistance + 0.25f,
                            CrouchFastMoveExitDelaySeconds))
                    return true;
            }
            // Off the navmesh, or inside the arrival window, the speed is compared with the
            // footstep threshold instead.
            return speed > FootstepCyclePointA;
        }

        internal void PauseForDoorInteraction(float seconds)
        {
            Navigator.PauseForDoorInteraction(seconds);
        }

        internal void StopForWorldInteraction(float seconds)
        {
            // Stopping for a world interaction uses the same timed pause as a door.
            PauseForDoorInteraction(seconds);
        }

        internal void PlayWorldInteractionGesture()
        {
            // World interactions may own motion and path state; they do not
            // redefine a combat-ready weapon's hand contract.
        }

        internal void OverrideWorldInteractionStoppingDistance(
            float distance) =>
            Navigator.OverrideWorldInteractionStoppingDistance(distance);
        internal void ApplyApproachProfile(BlacksiteApproachProfile profile)
        {
            Navigator.ApplyApproachProfile(profile);
        }
        internal void ReleaseApproachProfile()
        {
            Navigator.ReleaseApproachProfile();
        }
        /// <summary>
        /// A soldier with no usable agent counts as settled. Otherwise its agent must be moving at
        /// 0.35 units per second or slower.
        /// </summary>
        internal bool IsSettledForInteraction =>
            _agent == null || !_agent.enabled || !_agent.isOnNavMesh ||
            _agent.velocity.magnitude <= 0.35f;

        internal bool IsWorldInteractionHoldActive =>
            Navigator.IsWorldInteractionHoldActive;

        internal void RestoreWorldInteractionNavigation() =>
            Navigator.RestoreWorldInteractionNavigation();

        internal void RequestImmediateDestinationRefresh() =>
            Navigator.RequestImmediateDestinationRefresh();

        /// <summary>
        /// The verdict is returned so callers such as TickMonsterReaction can react to a Blocked
        /// outcome.
        /// </summary>
        private BlacksiteMotionVerdict SetDestinationThrottled(
            Vector3 destination,
            bool validatePath = true,
            string issuer = "order")
        {
            return Navigator.SetDestinationThrottled(
                destination,
                validatePath,
                issuer: issuer);
        }

        internal void IssueRawAgentDestination(Vector3 resolved)
        {
            // The resolved point goes straight to the agent, tagged with the interaction issuer.
            Navigator.IssueAgentDestination(resolved, "interaction");
        }

        /// <summary>
        /// The delay is derived from role, index and animation seed, so the same inputs give the
        /// same stagger.
        /// </summary>
        private float GetDeploymentStaggerSeconds() =>
            BlacksiteRetrievalTuning.GetDeploymentDelay(
                _tacticalRole, _index, _animationSeed);

        private float GetRoleMoveSpeed()
        {
            return BlacksitePatrolPolicy.RoleSpeed(CurrentPace);
        }

        /// <summary>
        /// The order pace counts as active only while transport holds and the behaviour is a squad
        /// order or idle-with-goal. Urgency is passed separately.
        /// </summary>
        internal BlacksiteOrderPace CurrentPace =>
            BlacksitePatrolPolicy.ResolvePace(
                _orderPace,
                !_transportLost &&
                (SelectedBehaviour == BlacksiteBehaviour.SquadOrder ||
                 SelectedBehaviour == BlacksiteBehaviour.IdleWithGoal),
                UrgentEscalation);

        /// <summary>
        /// Objective combat, a raid withdrawal, fleeing a popped jester, or any known cranking
        /// jester counts as urgent.
        /// </summary>
        private bool UrgentEscalation =>
            IsObjectiveCombatActive ||
            IsRaidWithdrawing ||
            IsFleeingPoppedJester ||
            BlacksiteVanillaMonsters.CrankingJesterKnown;

        private void UpdateRoleCues()
        {
            // The timer runs for every living, initialized soldier on the server, re-armed to a
            // random 28–45 s, but only the point man speaks.
            if (!IsServerAuthority() || !_initialized || isEnemyDead ||
                Time.time < _nextRoleCueTime) return;
            _nextRoleCueTime = Time.time + UnityEngine.Random.Range(
                28f, 45f);
            // Only the point man calls out tactical actions.
            if (_tacticalRole == BlacksiteSoldierTacticalRole.Pointman)
                RequestSquadVoice(
                    BlacksiteVoiceEvent.TacticalAction,
                    false, false, 0, 0.58f, true, false);
        }

        private void PlayDeployCue()
        {
            if (_deployCuePlayed) return;
            // The flag is set before the role and director checks, so a soldier that cannot report
            // never retries.
            _deployCuePlayed = true;
            if (_tacticalRole == BlacksiteSoldierTacticalRole.Pointman &&
                TryGetSquadDirector(out var director))
                director!.ReportInitialEntry(this);
        }

        float GetAgentMoveSpeed() =>
            GetAgentMoveSpeed(out _, out _);
        float GetAgentMoveSpeed(
            out float roleSpeed,
            out BlacksiteSpeedOwner owner)
        {
            // The pace gives the base speed. Pushing the payload caps it at
            // the cart's push speed on the current slope; chasing a witness
            // in sight raises it to a sprint. Each flag reports whether it
            // actually changed the speed.
            roleSpeed = BlacksitePatrolPolicy.AgentSpeed(CurrentPace);
            bool marching = IsPushingPayload;
            if (marching)
            {
                // The push speed is the cart's NPC speed scaled by the active cart's slope factor,
                // or by 1 with no cart. For example, pace 4 with push 2.5 × 0.8 = 2.0 gives 2 and
                // marks marching; a push of 5 leaves 4 and clears the flag.
                float pushSpeed =
                    TelviVia.Contracts.Payload.PayloadCartController
                        .NpcPushSpeed *
                    (TelviVia.Contracts.Payload.PayloadContract.ActiveCart?
                        .NpcSlopeSpeedScale ?? 1f);
                marching = pushSpeed < roleSpeed;
                roleSpeed = Mathf.Min(roleSpeed, pushSpeed);
            }
            // The sprint needs a witness in sight and neither payload pushing nor escorting. The
            // flag is cleared when the pace already reaches 7.1.
            bool chasing = !IsPushingPayload && !IsEscortingWitness &&
                IsPursuingWitnessInSight;
            if (chasing)
            {
                chasing = 7.1f > roleSpeed;
                roleSpeed = Mathf.Max(roleSpeed, 7.1f);
            }
            // A remaining distance of -1 is passed when no navigator exists. The approach slowdown
            // is requested only on the server.
            return BlacksiteMotionPolicy.CommandedSpeed(
                roleSpeed,
                _navigator != null ? _navigator.RemainingDistance : -1f,
                IsServerAuthority() && ShouldUseApproachSlowdown(),
                _serverCrouched,
                Time.time < _webSlowUntil,
                marching,
                out owner,
                chasing);
        }

        private bool ShouldUseApproachSlowdown()
        {
            // There is no approach when the agent has no path.
            if (_agent == null || !_agent.enabled || !_agent.isOnNavMesh ||
                !_agent.hasPath || _agent.pathPending ||
                Navigator.RemainingDistance >= ApproachSlowdownDistance ||
                _extractingToShip)
                return false;
            // Transit goals are passed through at full speed.
            if (Navigator.IsTransitGoal)
                return false;
            // With no squad director the slowdown applies by default.
            if (!TryGetSquadDirector(out var director))
                return true;
            // Contact, extraction and the boarding ramp are committed, not
            // "approaching a point".
            switch (director!.CurrentOrderKind)
            {
                case BlacksiteSquadOrderKind.Contact:
                case BlacksiteSquadOrderKind.Extract:
                case BlacksiteSquadOrderKind.Board:
                    return false;
                default:
                    return true;
            }
        }
}
