/*
 * Runs a combat soldier's per-frame update and its reactions to hits, stuns, noises, explosions,
 * death and conversion by a Masked. UpdateSpawned does the presentation work that every peer runs:
 * components, weapon, pose, lights, animation and equipment. It then hands its LOD frame to
 * UpdateServerAuthority, which drives the soldier's behaviour only on the server. The damage and
 * stimulus hooks keep the vanilla base behaviour on every peer. On the server they change a local
 * copy of the replicated _spawnState, write it back, and then interrupt the soldier and tell its
 * squad. The _deadHandled flag is shared by KillEnemy, ConvertToMaskedServer and
 * ApplyConvertedState, so only one end-of-life path runs per soldier.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using DunGen;
using GameNetcodeStuff;
using LethalLib.Modules;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Animations;
using UnityEngine.Events;
using TelviVia.Bootstrap;
using TelviVia.Escalations._Shared;
using TelviVia.Contracts._Shared;
using ZENRIRIXCore.Diagnostics;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
public sealed partial class BlacksiteSoldierAI : EnemyAI, IVisibleThreat, TelviVia.Escalations._Shared.ISwitchOperator
{
    /// <summary>
    /// Readable within the assembly but only assignable by this class.
    /// </summary>
    internal Vector3 LastCombatSightPoint { get; private set; }

    /// <summary>
    /// True only when a round manager exists and this peer is the server. Every server-only branch
    /// below checks it, so on clients the same hooks run just the vanilla base behaviour.
    /// </summary>
    private static bool IsServerAuthority()
    {
        return RoundManager.Instance != null && RoundManager.Instance.IsServer;
    }

    /// <summary>
    /// Distance in the XZ plane, ignoring height; for example (0,5,0) and (3,0,4) give 5, while
    /// their 3D distance is about 7.07.
    /// </summary>
    private static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Per-frame entry point. Each step sits in a hitch-tracer scope so its time is booked to a
    /// category; the scopes nest inside the outer SoldierUpdate scope and are closed by
    /// using-disposal, even on the early corpse return.
    /// </summary>
    private void UpdateSpawned()
    {
        using BlacksiteHitchScopeHandle hitch =
            BlacksiteHitchTracer.Scope(
                BlacksiteHitchScope.SoldierUpdate);
        // Swim state is cleared both before and after base.Update, so the vanilla update neither
        // starts with nor leaves behind a swimming flag or timer.
        enemySwimTimer = 0f;
        swimming = false;
        BlacksiteSoldierLodFrame lodFrame;
        using (BlacksiteHitchScopeHandle nested =
            BlacksiteHitchTracer.Scope(
                BlacksiteHitchScope.SoldierDiagnostics))
            MeasureActualMovement();
        using (BlacksiteHitchScopeHandle nested =
            BlacksiteHitchTracer.Scope(
                BlacksiteHitchScope.SoldierVanillaUpdate))
            base.Update();
        enemySwimTimer = 0f;
        swimming = false;
        // Components are bound lazily whenever the ready flag is off or a core reference is
        // missing. A soldier whose rig failed to bind therefore retries here on later frames,
        // limited by EnsureRuntimeComponents' own throttle and hard-fail flag.
        if (
            !_runtimeComponentsReady ||
            _agent == null ||
            _animator == null ||
            _audioSource == null
        )
            EnsureRuntimeComponents();
        // A settled corpse only keeps its captured pose and returns, skipping weapon, audio,
        // lights, animation and all server logic.
        if (IsSettledCorpse())
        {
            using BlacksiteHitchScopeHandle nested =
                BlacksiteHitchTracer.Scope(
                    BlacksiteHitchScope.SoldierPresentation);
            BlacksiteVanillaMonsters.PoseCapture(this);
            ReapplyPredatorPose();
            return;
        }
        using (BlacksiteHitchScopeHandle nested =
            BlacksiteHitchTracer.Scope(
                BlacksiteHitchScope.SoldierPresentation))
        {
        // The hosted weapon is reattached and its audio reconfigured on each frame until the
        // weapon visual reports settled, and never once the soldier is dead.
        if (
            !isEnemyDead &&
            (_weaponVisual == null || !_weaponVisual.IsSettled)
        )
        {
            TryAttachHostedWeapon();
            ConfigureWeaponAudio();
        }
        }
        using (BlacksiteHitchScopeHandle nested =
            BlacksiteHitchTracer.Scope(
                BlacksiteHitchScope.SoldierAudio))
            _weaponPropagation?.Tick();
        using (BlacksiteHitchScopeHandle nested =
            BlacksiteHitchTracer.Scope(
                BlacksiteHitchScope.SoldierPresentation))
        {
            // Pose capture runs before the predator pose is reapplied, and both run every frame,
            // before the LOD tick and animation.
            BlacksiteVanillaMonsters.PoseCapture(this);
            ReapplyPredatorPose();
        }
        using (BlacksiteHitchScopeHandle nested =
            BlacksiteHitchTracer.Scope(
                BlacksiteHitchScope.SoldierPresentation))
            lodFrame = TickPresentationLod();
        using (BlacksiteHitchScopeHandle nested =
            BlacksiteHitchTracer.Scope(
                BlacksiteHitchScope.SoldierLights))
        {
            UpdateMuzzleLight();
            if (lodFrame.HelmetPose)
                UpdateHelmetLightPose();
        }
        using (BlacksiteHitchScopeHandle nested =
            BlacksiteHitchTracer.Scope(
                BlacksiteHitchScope.SoldierAnimation))
            UpdateAnimation();
        using (BlacksiteHitchScopeHandle nested =
            BlacksiteHitchTracer.Scope(
                BlacksiteHitchScope.SoldierPresentation))
        {
            // Equipment presentation also runs on frames the LOD would skip while a baton cue is
            // still waiting to be shown.
            if (lodFrame.Equipment || BatonCueUnpresented)
                UpdateEquipmentPresentation();
            ApplyLifecyclePresentation(LifecycleFrameReason);
        }
        // Server logic runs last, after all presentation for this frame, using the same LOD frame.
        UpdateServerAuthority(in lodFrame);
    }

    /// <summary>
    /// Server brain, checked in priority order; each branch that handles the frame returns. The
    /// order is: uninitialized, dead, client or LOD-skipped, monster capture, world ladder, jump,
    /// monster reaction, stun, elevator ride, and finally Brain.Frame as the default. Most
    /// returning branches tick combat with disabled set to true and pick one exclusive behaviour,
    /// so one behaviour is selected per frame.
    /// </summary>
    private void UpdateServerAuthority(in BlacksiteSoldierLodFrame lodFrame)
    {
        bool authority = IsServerAuthority();
        // Role cues update on the server even before initialization and on frames the LOD does not
        // grant a host tick.
        if (authority)
            UpdateRoleCues();
        if (authority && !_initialized)
        {
            PublishIntent(BlacksiteBehaviour.None, "initializing");
            return;
        }
        // The dead path runs on every peer. For a normal corpse the server release block runs
        // once, guarded by _deadServerReleased. For a converted soldier it runs every frame and
        // keeps ticking combat as disabled. Only unconverted corpses go through HandleDeadState.
        if (isEnemyDead)
        {
            if (authority && (IsConverted || !_deadServerReleased))
            {
                _deadServerReleased = true;
                PublishIntent(BlacksiteBehaviour.None, "dead");
                _navigator?.ReleaseJump("dead");
                _navigator?.ReleaseWorldLadder();
                RestoreGuardTraversalController();
                if (IsConverted)
                {
                    using BlacksiteHitchScopeHandle hitch =
                        BlacksiteHitchTracer.Scope(
                            BlacksiteHitchScope.SoldierCombat);
                    _combatController?.TickServer(true);
                }
                UpdatePoseFlagsServer(true);
            }
            if (!IsConverted)
                HandleDeadState();
            return;
        }
        // Clients and frames without a host authority tick stop here; nothing below runs for them.
        if (!authority || !lodFrame.HostAuthorityTick)
            return;
        // While captured by a monster, the soldier ends its patrol alert, releases ladder and
        // jump, ticks combat as disabled and holds.
        if (_monsterCaptured)
        {
            _navigator?.EndPatrolAlert();
            _navigator?.ReleaseWorldLadder();
            _navigator?.ReleaseJump("captured");
            using BlacksiteHitchScopeHandle hitch =
                BlacksiteHitchTracer.Scope(
                    BlacksiteHitchScope.SoldierCombat);
            _combatController?.TickServer(true);
            UpdatePoseFlagsServer(true);
            SelectExclusiveBehaviour(
                BlacksiteBehaviour.Hold,
                "monster-capture");
            return;
        }
        RefreshStunStateServer();
        RefreshTransportLifecycleServer();
        using (BlacksiteHitchScopeHandle hitch =
            BlacksiteHitchTracer.Scope(
                BlacksiteHitchScope.SoldierNavigator))
        {
            Navigator.TickMaintenance();
            // An active world ladder or jump counts as committed traversal: combat is ticked as
            // disabled and the frame ends before stun handling, the monster reaction and the
            // brain.
            if (Navigator.TickWorldLadder())
            {
                using (BlacksiteHitchScopeHandle nested =
                    BlacksiteHitchTracer.Scope(
                        BlacksiteHitchScope.SoldierCombat))
                    _combatController?.TickServer(true);
                UpdatePoseFlagsServer(true);
                SelectExclusiveBehaviour(
                    BlacksiteBehaviour.CommittedTraversal,
                    "world-ladder");
                return;
            }
            if (Navigator.TickJump())
            {
                using (BlacksiteHitchScopeHandle nested =
                    BlacksiteHitchTracer.Scope(
                        BlacksiteHitchScope.SoldierCombat))
                    _combatController?.TickServer(true);
                UpdatePoseFlagsServer(true);
                SelectExclusiveBehaviour(
                    BlacksiteBehaviour.CommittedTraversal,
                    "jump");
                return;
            }
        }
        using (BlacksiteHitchScopeHandle hitch =
            BlacksiteHitchTracer.Scope(
                BlacksiteHitchScope.SoldierDiagnostics))
            BlacksitePerceptionDiagnostics.Tick();
        EnsureCombatController();
        // Either the replicated stun or the vanilla stun timer ends any patrol alert.
        if (_spawnState.Value.IsStunned || stunNormalizedTimer > 0f)
            _navigator?.EndPatrolAlert();
        UpdateRaidWithdrawal();
        TickCargoThreatServer();
        // A true result means a monster reaction took this frame, so rotation, combat and the
        // brain are skipped.
        if (TickMonsterReaction())
            return;
        // Here combat ticks normally, and ResolveCombatDisabledServer decides whether it is
        // disabled.
        Navigator.SetAutomaticRotation(AgentOwnsRotation);
        using (BlacksiteHitchScopeHandle hitch =
            BlacksiteHitchTracer.Scope(
                BlacksiteHitchScope.SoldierCombat))
            _combatController.TickServer(
                ResolveCombatDisabledServer());
        UpdatePoseFlagsServer(false);
        // A stunned soldier in a committed interaction keeps ticking that ride. Otherwise the
        // interaction is interrupted and the navigator dwells for the rest of the stun before the
        // soldier holds.
        if (!_initialized || _spawnState.Value.IsStunned)
        {
            if (
                _spawnState.Value.IsStunned &&
                _interactionCoordinator != null &&
                _interactionCoordinator.IsCommittedTraversal
            )
            {
                _interactionCoordinator.TickActiveInteraction();
                SelectExclusiveBehaviour(
                    BlacksiteBehaviour.CommittedTraversal,
                    "stunned-elevator-ride");
                return;
            }
            if (_spawnState.Value.IsStunned)
                _interactionCoordinator?.Interrupt(
                    "replicated stun");
            if (_spawnState.Value.IsStunned)
            {
                // The remaining stun is the end time minus server time; for example an end of
                // 105.0 at 102.5 gives a 2.5 s dwell. An end time that is zero or already past
                // gives an infinite dwell instead.
                float stunDuration =
                    (float)(
                        _spawnState.Value.StunEndServerTime -
                        GetServerTime());
                Navigator.Dwell(
                    stunDuration > 0f
                        ? stunDuration
                        : float.PositiveInfinity,
                    "stunned");
            }
            SelectExclusiveBehaviour(
                BlacksiteBehaviour.Hold,
                "stunned-or-uninitialized");
            return;
        }
        MaybeLogEntranceSettleComplete();
        UpdateFacing();
        // An active elevator ride is ticked before the brain. While it stays a committed traversal
        // the brain is skipped, and otherwise the brain runs in the same frame.
        if (
            _interactionCoordinator != null &&
            _interactionCoordinator.IsElevatorRideActive &&
            _agent != null &&
            _agent.enabled
        )
        {
            _interactionCoordinator.TickActiveInteraction();
            if (_interactionCoordinator.IsCommittedTraversal)
            {
                SelectExclusiveBehaviour(
                    BlacksiteBehaviour.CommittedTraversal,
                    "elevator-ride");
                return;
            }
        }
        using (BlacksiteHitchScopeHandle hitch =
            BlacksiteHitchTracer.Scope(
                BlacksiteHitchScope.SoldierBrain))
            Brain.Frame();
    }

    /// <summary>
    /// Only defers to the base interval; this class makes its decisions in UpdateServerAuthority
    /// each frame.
    /// </summary>
    public override void DoAIInterval()
    {
        base.DoAIInterval();
    }

    public override void OnCollideWithPlayer(Collider other)
    {
        // These guards consume collision without changing shared targeting or discovery.
    }

    /// <summary>
    /// Server-only reaction to touching another living enemy that is not a soldier. The vanilla
    /// monster contact handler goes first, then hazards, which are ignored except that a slime gets
    /// its own contact call. Next come eligibility and a cooldown keyed by the enemy's instance id
    /// with an argument of 1. Last, the soldier records the attack and calls ForceAggro with 7.
    /// </summary>
    public override void OnCollideWithEnemy(
        Collider other,
        EnemyAI collidedEnemy = null
    )
    {
        base.OnCollideWithEnemy(other, collidedEnemy);
        // Falls back to searching the collider's parents when the caller passes no enemy.
        EnemyAI enemy =
            collidedEnemy ??
                (other != null
                    ? other.GetComponentInParent<EnemyAI>()
                    : null);
        if (
            !IsServerAuthority() ||
            enemy == null ||
            enemy == this ||
            enemy is BlacksiteSoldierAI ||
            enemy.isEnemyDead
        )
            return;
        if (BlacksiteVanillaMonsters.Contact(enemy, this))
            return;
        if (BlacksiteHazardAwareness.IsHazard(enemy))
        {
            if (enemy is BlobAI slime)
                BlacksiteVanillaMonsters.SlimeContact(slime, this);
            return;
        }
        if (!CanConsiderEnemy(enemy) ||
            !_contactCooldown.TryAccept(
                enemy.GetInstanceID(),
                0,
                Time.time,
                1f))
            return;
        NotifyAttackedByEnemy(enemy);
        BlacksiteMonsterTargeting.ForceAggro(enemy, this, 7f);
    }

    /// <summary>
    /// On the server, releases a carried drive and the squad slot. Exceptions there are caught so
    /// destruction still finishes, and only the first failure in the session is logged. Every peer
    /// then disposes the navigator and clears references before base teardown.
    /// </summary>
    public override void OnDestroy()
    {
        if (IsServerAuthority())
        {
            try
            {
                DropCarriedDriveServer(
                    BlacksiteReleaseCause.HolderLost,
                    "carrier destroyed");
                if (TryGetSquadDirector(out var director))
                    director.UnregisterMember(this);
            }
            catch (Exception exception)
            {
                if (LogGate.Once(
                    "Contracted.Blacksite.soldierTeardown",
                    LogScope.Session
                ))
                    ContractsBootstrap.Log?.LogWarning(
                        $"[MoonContracts.Blacksite] Soldier {_index} teardown cleanup failed ({exception.GetType().Name}: {exception.Message}); a carried drive or its squad slot may not have been released; later failures this round are not logged.");
            }
        }
        _squadDirector = null;
        _navigator?.Dispose();
        _navigator = null;
        base.OnDestroy();
    }

    /// <summary>
    /// The rig must bind before anything else is wired; on failure the method returns with the
    /// soldier not ready. Retries are spaced by RigBindRetryInterval. A hard failure stops all
    /// further attempts, and the error is logged only for the first failure.
    /// </summary>
    private void EnsureRuntimeComponents()
    {
        using var timing =
            new MoonContractTimingScope("Soldier.RuntimeComponents");
        if (_rigBinding == null || !_rigBinding.IsValid)
        {
            if (
                _rigContractFailedHard ||
                Time.time < _nextRigBindAttemptTime
            )
            {
                _runtimeComponentsReady = false;
                return;
            }
            _nextRigBindAttemptTime = Time.time + RigBindRetryInterval;
            if (!BlacksiteSoldierRigBinding.TryBind(
                    gameObject,
                    out BlacksiteSoldierRigBinding binding,
                    out string bindFailure))
            {
                // A duplicate-part failure is treated as permanent at once, without using up the
                // retry count.
                if (
                    bindFailure is not null &&
                    bindFailure.Contains(
                        "appears more than once")
                )
                    _rigContractFailedHard = true;
                else if (++_rigBindFailureCount >= MaximumRigBindAttempts)
                    _rigContractFailedHard = true;
                if (!_rigFailureLogged)
                {
                    _rigFailureLogged = true;
                    ContractsBootstrap.Log?.LogError(
                        $"[MoonContracts.Blacksite] Soldier {_index} disabled because its rig contract is invalid: {bindFailure}.");
                }
                _runtimeComponentsReady = false;
                return;
            }
            ApplyRigBinding(binding);
        }
        using (
            MoonContractTimingScope weaponTiming =
                new("Soldier.RuntimeComponents.Weapon")
        )
            TryAttachHostedWeapon();
        using (
            MoonContractTimingScope agentTiming =
                new("Soldier.RuntimeComponents.Agent")
        )
            Navigator.Bind(
                agent != null ? agent : GetComponent<NavMeshAgent>()
            );

        // Vanilla fields are filled from the soldier's own sources only when they are empty, so
        // values already assigned are kept.
        if (creatureAnimator == null && _animator != null)
            creatureAnimator = _animator;
        if (creatureSFX == null)
            creatureSFX = _audioSource;
        if (creatureVoice == null)
            creatureVoice = _voiceSource;
        if (!_sceneComponentsDisabled)
            DisableImportedSceneComponents();
        openDoorSpeedMultiplier = VanillaDoorOpenSpeedMultiplier;
        syncMovementSpeed = AgentSyncMovementSpeed;
        updatePositionThreshold = AgentUpdatePositionThreshold;
        ResolveAttachmentAnchors();
        AttachMuzzleEffects();
        EnsureScanNode();
        using (
            MoonContractTimingScope agentTiming =
                new("Soldier.RuntimeComponents.Agent")
        )
            Navigator.ConfigureAgent();
        // Converted soldiers keep the animator that ApplyConvertedState turned off. With root
        // motion off, animation clips do not move the transform, leaving movement to the agent.
        if (_animator != null && !IsConverted)
        {
            using var animatorTiming =
                new MoonContractTimingScope(
                    "Soldier.RuntimeComponents.Animator");
            _animator.enabled = true;
            _animator.applyRootMotion = false;
            _animator.cullingMode =
                AnimatorCullingMode.CullUpdateTransforms;
            LogAnimatorStateOnce();
            // Exceptions from animator setup are swallowed, so the readiness result below depends
            // only on references and the rig binding, not on this block succeeding.
            try
            {
                // Rebind runs only for an uninitialized animator, and any cached parameter lookups
                // are invalidated after it.
                if (!_animator.isInitialized)
                {
                    using (
                        MoonContractTimingScope rebindTiming =
                            new("Soldier.Animator.Rebind")
                    )
                        _animator.Rebind();
                    InvalidateAnimatorParameterCache();
                }
                EnsureAnimationEventFootsteps();
                EnsureAimPoseHelper();
                KickstartAnimator();
            }
            catch
            { }
        }
        using (
            MoonContractTimingScope interactionTiming =
                new("Soldier.RuntimeComponents.Interactions")
        )
            Navigator.EnsureInteractions();
        using (
            MoonContractTimingScope hitTiming =
                new("Soldier.RuntimeComponents.HitDetection")
        )
            EnsureHitDetectionWired();
        // Ready only when every listed source, the agent, the animator and a valid rig binding
        // exist. While false, UpdateSpawned calls this method again on later frames.
        _runtimeComponentsReady =
            _agent != null &&
            _animator != null &&
            _audioSource != null &&
            _voiceSource != null &&
            _footstepSource != null &&
            _rigBinding != null &&
            _rigBinding.IsValid;
    }

    /// <summary>
    /// Lighter server setup for a soldier that is not active yet: rig, scene components, anchors,
    /// muzzle effects and scan node, with no weapon, agent or animator work. A bind failure returns
    /// silently, without logging or counting toward the retry limit.
    /// </summary>
    internal void PrepareDormantServer()
    {
        using MoonContractTimingScope timing =
            new("Soldier.Dormant.Prepare");
        if (_rigBinding == null || !_rigBinding.IsValid)
        {
            if (
                !BlacksiteSoldierRigBinding.TryBind(
                    gameObject,
                    out BlacksiteSoldierRigBinding binding,
                    out _)
            )
                return;
            ApplyRigBinding(binding);
        }
        if (!_sceneComponentsDisabled)
            DisableImportedSceneComponents();

        ResolveAttachmentAnchors();
        AttachMuzzleEffects();
        EnsureScanNode();
    }

    public override void HitEnemy(
        int force = 1,
        PlayerControllerB playerWhoHit = null,
        bool playHitSFX = false,
        int hitID = -1
    )
    {
        // A dead soldier ignores hits. Otherwise the vanilla hit runs on every peer, and damage is
        // applied to replicated state only on the server.
        if (isEnemyDead) return;
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (!IsServerAuthority()) return;
        ApplyDamageServer(force, playerWhoHit);
    }

    public override void SetEnemyStunned(
        bool setToStunned,
        float setToStunTime = 1f,
        PlayerControllerB setStunnedByPlayer = null
    )
    {
        // The base stun runs on every peer. The server then mirrors it into replicated state, but
        // only for a configured, living soldier.
        base.SetEnemyStunned(
            setToStunned,
            setToStunTime,
            setStunnedByPlayer
        );
        if (!IsServerAuthority() || isEnemyDead || !_spawnState.Value.IsConfigured)
            return;
        BlacksiteSoldierSpawnState state = _spawnState.Value;
        state.IsStunned = setToStunned;
        // End time is now + max(AimPointSyncInterval, stun time) × max(AimPointSyncInterval, stun
        // multiplier). For example, a stun time of 2 and a multiplier of 1.5, both above that
        // floor, give now + 3. Clearing the stun stores 0.
        state.StunEndServerTime = setToStunned
            ? GetServerTime()
                + Mathf.Max(AimPointSyncInterval, setToStunTime)
                    * Mathf.Max(AimPointSyncInterval, enemyType.stunTimeMultiplier)
            : 0.0;
        if (setToStunned)
        {
            // Without a stunning player, the stimulus source is 2 units behind the soldier and the
            // attacker id is ulong.MaxValue.
            Vector3 source = setStunnedByPlayer != null
                ? setStunnedByPlayer.transform.position
                : transform.position - transform.forward * 2f;
            StampReaction(
                ref state,
                BlacksiteSoldierReactionKind.Stun,
                source,
                setStunnedByPlayer != null
                    ? setStunnedByPlayer.playerClientId
                    : ulong.MaxValue
            );
        }
        // All changes are made on the local copy and published by this one assignment, before
        // combat reads the stun.
        _spawnState.Value = state;
        EnsureCombatController();
        _combatController.TickServer(setToStunned);
        if (setToStunned)
        {
            // A committed job traversal keeps running through a stun; other interactions are
            // interrupted.
            if (!HasCommittedJobTraversal)
                _interactionCoordinator?.Interrupt("stunned");
            // Only stuns of at least ProximitySenseRange make the soldier drop a carried drive.
            if (setToStunTime >= ProximitySenseRange)
                DropCarriedDriveServer(
                    BlacksiteReleaseCause.Stunned,
                    "qualifying heavy stun");
            InterruptForStimulusServer(state.StimulusPosition);
            BroadcastSquadStimulusServer(
                BlacksiteSoldierReactionKind.Stun,
                state.StimulusPosition,
                this);
        }
    }

    public override void DetectNoise(
        Vector3 noisePosition,
        float noiseLoudness,
        int timesPlayedInOneSpot = 0,
        int noiseID = 0
    )
    {
        base.DetectNoise(
            noisePosition,
            noiseLoudness,
            timesPlayedInOneSpot,
            noiseID
        );
        // Server-only, and ignored while _squadNoiseInFlight is set or when loudness is at or
        // below AimPointSyncDistance.
        if (_squadNoiseInFlight != null || !IsServerAuthority() || noiseLoudness <= AimPointSyncDistance)
            return;
        // Hearing range is a lerp from 6 to MaxStimulusOffset by loudness clamped to 0..1.
        // Loudness 0.5 gives the midpoint; loudness 1 or more gives the full MaxStimulusOffset.
        float audibleRange = Mathf.Lerp(6f, MaxStimulusOffset, Mathf.Clamp01(noiseLoudness));
        if (Vector3.Distance(transform.position, noisePosition) > audibleRange)
            return;
        ReactToStimulusServer(
            BlacksiteSoldierReactionKind.Noise,
            noisePosition,
            ulong.MaxValue,
            true);
    }

    public override void ReceiveLoudNoiseBlast(Vector3 position, float angle)
    {
        // Blasts more than 60 units away are ignored; nearer ones are handled as a loud-noise
        // stimulus shared with the squad.
        if (!IsServerAuthority() || Vector3.Distance(transform.position, position) > 60f)
            return;
        ReactToStimulusServer(
            BlacksiteSoldierReactionKind.LoudNoise,
            position,
            ulong.MaxValue,
            true);
    }

    public override void HitFromExplosion(float distance)
    {
        base.HitFromExplosion(distance);
        if (!IsServerAuthority())
            return;
        // The stimulus point is the combat controller's current aim point when that is non-zero.
        // Otherwise it lies behind the soldier at the blast distance clamped to
        // 1..MaxStimulusOffset, so a distance of 0.3 gives 1 unit behind.
        Vector3 aimPoint = _combatController != null
            ? _combatController.GetCurrentAimPoint()
            : Vector3.zero;
        Vector3 position = aimPoint != Vector3.zero
            ? aimPoint
            : transform.position - transform.forward * Mathf.Clamp(distance, 1f, MaxStimulusOffset);
        ReactToStimulusServer(
            BlacksiteSoldierReactionKind.Explosion,
            position,
            ulong.MaxValue,
            true);
    }

    public override void KillEnemy(bool destroy = false)
    {
        // Runs once per soldier. ConvertToMaskedServer and ApplyConvertedState also set this flag,
        // so a converted soldier never takes the kill path.
        if (_deadHandled)
            return;
        _deadHandled = true;
        if (IsServerAuthority() &&
            TryGetMission(out var deathMission))
            deathMission.Objectives.RequestGuardBackup(
                this,
                casualty: true);
        _interactionCoordinator?.Interrupt("soldier died");
        // The server does its steps in order: backup request as a casualty, combat disabled, drive
        // dropped, baton or weapon drop spawned, then dead replicated state written.
        if (IsServerAuthority())
        {
            EnsureCombatController();
            _combatController.DisableForDeath();
            UpdatePoseFlagsServer(true);
        }
        if (IsServerAuthority())
            DropCarriedDriveServer(
                BlacksiteReleaseCause.HolderLost,
                "carrier death");
        if (IsServerAuthority())
        {
            if (UsesBaton)
                BlacksiteEquipmentAssets.DropServer(this);
            else if (_weaponVisual != null && _weaponVisual.HasModel)
                BlacksiteSoldierWeaponVisual
                    .TrySpawnDeathDropServer(this);
        }
        // The dead state is written only if still configured and not already marked dead, for
        // example by ApplyDamageServer.
        if (IsServerAuthority() && _spawnState.Value.IsConfigured &&
            !_spawnState.Value.IsDead)
        {
            BlacksiteSoldierSpawnState state = _spawnState.Value;
            state.Health = 0;
            state.IsDead = true;
            state.IsStunned = false;
            state.StunEndServerTime = 0d;
            _spawnState.Value = state;
        }
        // Voice pitch is reset before the base kill, which runs on every peer. isEnemyDead is then
        // forced true whatever the base did.
        if (_voiceSource != null)
            _voiceSource.pitch = 1f;
        base.KillEnemy(destroy);
        isEnemyDead = true;
        BlacksiteMonsterTargeting.NotifySoldierUnavailable(this);
        HandleDeadState();
        // Only after death is recorded does the server remove the soldier from the mission
        // decision queue and report the casualty to its squad.
        if (IsServerAuthority())
        {
            if (TryGetMission(out var mission))
            {
                mission.DecisionQueue?.Remove(NetworkObjectId);
            }
            if (TryGetSquadDirector(out var director))
                director.ReportCasualty(this);
        }
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.Blacksite] Soldier {_index} killed.");
    }

    /// <summary>
    /// Server-only alternative to death for a soldier turned by a Masked. It returns false when
    /// this is not the server, the soldier is already handled, or it is unconfigured. It mirrors
    /// the kill path, but ticks combat as disabled instead of DisableForDeath and stores
    /// IsConverted and the Masked id in replicated state.
    /// </summary>
    internal bool ConvertToMaskedServer(ulong maskedId)
    {
        if (!IsServerAuthority() || _deadHandled || !_spawnState.Value.IsConfigured)
            return false;

        _deadHandled = true;
        if (IsServerAuthority() &&
            TryGetMission(out var conversionMission))
            conversionMission.Objectives.RequestGuardBackup(
                this,
                casualty: true);
        _interactionCoordinator?.Interrupt("soldier converted");
        EnsureCombatController();
        _combatController.TickServer(true);
        UpdatePoseFlagsServer(true);
        DropCarriedDriveServer(
            BlacksiteReleaseCause.HolderLost,
            "carrier converted");
        if (UsesBaton)
            BlacksiteEquipmentAssets.DropServer(this);
        else if (_weaponVisual != null && _weaponVisual.HasModel)
            BlacksiteSoldierWeaponVisual
                .TrySpawnDeathDropServer(this);

        BlacksiteSoldierSpawnState state = _spawnState.Value;
        state.Health = 0;
        state.IsDead = true;
        state.IsConverted = true;
        state.ConvertedIntoId = maskedId;
        state.IsStunned = false;
        state.StunEndServerTime = 0d;
        _spawnState.Value = state;

        // Converted presentation is applied on the server right after the state is published; the
        // vanilla KillEnemy and HandleDeadState are not called here.
        ApplyConvertedState();
        if (TryGetMission(out var mission))
        {
            mission.DecisionQueue?.Remove(NetworkObjectId);
        }
        if (TryGetSquadDirector(out var director))
            director.ReportCasualty(this);

        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.Blacksite] Soldier {_index} turned by a Masked (id {maskedId}).");
        return true;
    }

    /// <summary>
    /// Idempotent through _convertedApplied and not limited to the server. It disables the
    /// animator, the agent and every child collider, including inactive ones. It also destroys the
    /// weapon visual and seats the navigator, and requests the Masked look only for a non-zero id.
    /// </summary>
    internal void ApplyConvertedState()
    {
        if (_convertedApplied)
            return;
        _convertedApplied = true;
        _deadHandled = true;
        if (_voiceSource != null)
        {
            _voiceSource.Stop();
            _voiceSource.pitch = 1f;
        }
        isEnemyDead = true;
        if (_animator != null)
            _animator.enabled = false;
        CancelSpecialAnimationWithPlayer();
        if (agent != null)
            agent.enabled = false;
        BlacksiteMonsterTargeting.NotifySoldierUnavailable(this);
        Navigator.BeginSeat("converted");
        foreach (Collider collider in GetComponentsInChildren<Collider>(true))
            if (collider != null)
                collider.enabled = false;
        _weaponVisual?.Destroy();
        ApplyLifecyclePresentation("converted");
        if (ConvertedIntoId != 0)
            MaskedSoldierLook.Request(this, ConvertedIntoId);
    }

    /// <summary>
    /// Each hit removes at least 1 health, floored at 0: health 3 with force 0 becomes 2, and with
    /// force 5 it becomes 0 and the soldier is dead. Only positive force records the damage time,
    /// arms the cargo threat and requests non-casualty backup.
    /// </summary>
    private void ApplyDamageServer(int force, PlayerControllerB attacker)
    {
        if (!_spawnState.Value.IsConfigured || _spawnState.Value.IsDead)
            return;
        BlacksiteSoldierSpawnState state = _spawnState.Value;
        int previousHealth = state.Health;
        if (force > 0)
            _lastDamageTakenAt = Time.time;
        if (force > 0)
            ArmCargoThreatServer(
                Time.time,
                "direct damage; freeing hands for defence");
        if (
            force > 0 &&
            TryGetMission(out var incomingDamageMission)
        )
            incomingDamageMission.Objectives
                .RequestGuardBackup(this, false);
        state.Health = Mathf.Max(
            0,
            state.Health - Mathf.Max(1, force));
        // When a native shotgun shot is current, the hit is also attributed to that shot's enemy
        // and logged.
        BlacksiteNativeShotgun.Shot nativeShot =
            BlacksiteNativeShotgun.Current;
        if (nativeShot != null)
        {
            NotifyAttackedByEnemy(nativeShot.Enemy);
            BlacksiteDiagnostics.Log(
                "NativeShot",
                $"shot={nativeShot.Id}, enemy={nativeShot.Enemy.GetInstanceID()}, member={MemberIndex}, " +
                $"hp={previousHealth}->{state.Health}, force={force}, " +
                "source=native-shotgun.");
        }
        // Death clears any stun so that no stun end time is left in the replicated state.
        state.IsDead = state.Health <= 0;
        if (state.IsDead)
        {
            state.IsStunned = false;
            state.StunEndServerTime = 0d;
        }
        Vector3 attackerAimPoint = attacker == null && _combatController != null
            ? _combatController.GetCurrentAimPoint()
            : Vector3.zero;
        // The source falls back in order: attacker position, then a non-zero aim point, then 2
        // units behind the soldier.
        Vector3 source = attacker != null
                ? attacker.transform.position
                : attackerAimPoint != Vector3.zero
                    ? attackerAimPoint
                    : transform.position - transform.forward * 2f;
        StampReaction(
            ref state,
            BlacksiteSoldierReactionKind.DirectDamage,
            source,
            attacker != null
                ? attacker.playerClientId
                : ulong.MaxValue);
        _spawnState.Value = state;
        // An attacker the soldier may consider is noted as heard and passed to combat as the
        // immediate attacker.
        if (attacker != null && CanConsiderPlayer(attacker))
        {
            NoteHeardServer(
                attacker.NetworkObjectId,
                attacker,
                BlacksiteWorldClass.Player,
                attacker.transform.position,
                !attacker.isInsideFactory);
            EnsureCombatController();
            _combatController.NotifyImmediateAttacker(attacker);
        }
        // Damage from an attacker that is not combat-eligible stops here, before the interrupt and
        // squad broadcast. Damage without an attacker always goes on.
        if (attacker != null &&
            !IsPlayerCombatEligible(attacker))
            return;
        InterruptForStimulusServer(state.StimulusPosition);
        BroadcastSquadStimulusServer(
            BlacksiteSoldierReactionKind.DirectDamage,
            state.StimulusPosition,
            this);
    }

    private void ReactToStimulusServer(
        BlacksiteSoldierReactionKind reaction,
        Vector3 stimulusPosition,
        ulong attackerClientId,
        bool broadcastToSquad)
    {
        // Shared server path for noise, loud noise and explosion stimuli, skipped for unconfigured
        // or dead soldiers.
        if (!IsServerAuthority() || !_spawnState.Value.IsConfigured ||
            _spawnState.Value.IsDead || isEnemyDead)
            return;
        Vector3 clamped = ClampStimulusPosition(stimulusPosition);
        // A per-reaction-kind cooldown keyed by the reaction byte rejects repeats. Noise passes
        // VanillaDoorOpenSpeedMultiplier as the last argument and every other kind passes 1.
        if (!_reactionCooldown.TryAccept(
            (byte)reaction,
            0,
            Time.time,
            reaction == BlacksiteSoldierReactionKind.Noise
                ? VanillaDoorOpenSpeedMultiplier
                : 1f
        ))
            return;
        _lastStimulusKind = reaction;
        _lastStimulusTime = Time.time;
        BlacksiteSoldierSpawnState state = _spawnState.Value;
        StampReaction(ref state, reaction, clamped, attackerClientId);
        _spawnState.Value = state;
        if (BlacksiteDiagnostics.Enabled)
            BlacksiteDiagnostics.Log(
                "Reaction",
                $"member={_index}, role={_tacticalRole}, reaction={reaction}, " +
                $"sequence={state.ReactionSequence}, point={state.StimulusPosition}, " +
                $"attacker={attackerClientId}.");
        // Noise only updates state and optionally the squad; every other kind also interrupts the
        // soldier's current action.
        if (reaction != BlacksiteSoldierReactionKind.Noise)
            InterruptForStimulusServer(state.StimulusPosition);
        if (broadcastToSquad)
            BroadcastSquadStimulusServer(reaction, state.StimulusPosition, this);
    }
}
}
