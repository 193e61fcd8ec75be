/*
 * Drives the Bundy enemy through its Unity and network lifecycle and reports damage blood. Start
 * does one-time setup, Update runs every frame on all peers, and DoAIInterval makes the owner's
 * movement and attack decisions through a priority chain where the first branch that acts returns.
 * The network spawn, despawn, kill and destroy overrides keep the finisher snapshot subscription
 * and the finisher, saw and blood teardown in step. Damage blood moves from a local report,
 * through a server RPC that filters and throttles it, to a client RPC that places a decal on each
 * peer.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using Random = UnityEngine.Random;


namespace TelviVia.Escalations.Bundy.AI;

public abstract partial class BundyAIBase : EnemyAI
{
    /// <summary>
    /// Uses the configured value, or 25 when the config or its entry is null, but never less than
    /// StaggerBarDamageMin. For example, config 10 with a minimum of 15 gives 15.
    /// </summary>
    private float StaggerBarDamageMax
    {
        get => Mathf.Max(StaggerBarDamageMin, BundyPlugin.ModConfig?.StaggerBarDamageMax?.Value ?? 25f);
    }

    private float StaggerBarStunThreshold
    {
        // The configured percent is divided by 100 and clamped to 0..1 before scaling
        // StaggerBarMax. So 50 gives half the bar, 150 gives the full bar, and a negative value
        // gives 0.
        get => StaggerBarMax * Mathf.Clamp01((BundyPlugin.ModConfig?.StaggerBarStunThresholdPercent?.Value ?? 50f) / 100f);
    }

    /// <summary>
    /// Reads _cachedConfig rather than ModConfig directly; Start and Update both call
    /// RefreshCachedConfigIfChanged before doing anything else.
    /// </summary>
    private float StaggerBarRegenDelaySeconds => _cachedConfig.StaggerBarRegenDelaySeconds;

    private float StaggerBarRegenPerSecond => _cachedConfig.StaggerBarRegenPerSecond;

    /// <summary>
    /// Each of these ModConfig-backed properties is read again on every access and falls back to
    /// its literal default when ModConfig or the entry is null.
    /// </summary>
    private float StaggerBarStunDeviceCost => BundyPlugin.ModConfig?.StaggerBarStunDeviceCost?.Value ?? 30f;

    private float StaggerCooldownSeconds => BundyPlugin.ModConfig?.StaggerCooldownSeconds?.Value ?? 1.6f;

    private bool ProceduralFlinchEnabled => BundyPlugin.ModConfig?.ProceduralFlinchEnabled?.Value ?? true;

    private float ProceduralFlinchIntensityScale => BundyPlugin.ModConfig?.ProceduralFlinchIntensityScale?.Value ?? 1f;

    private float StaggerKnockdownImpactSlowdown => BundyPlugin.ModConfig?.StaggerKnockdownImpactSlowdown?.Value ?? 0.65f;

    private float StaggerKnockdownSlowdownStartFraction => BundyPlugin.ModConfig?.StaggerKnockdownSlowdownStartFraction?.Value ?? 0.5f;

    private bool StaggerMovementLockEnabled => _cachedConfig.StaggerMovementLockEnabled;

    /// <summary>
    /// A negative configured force becomes 0 here; ReportDamageBlood later raises it to at least 1.
    /// </summary>
    private int SpikeTrapHitForce => Mathf.Max(0, BundyPlugin.ModConfig?.SpikeTrapHitForce?.Value ?? 5);

    /// <summary>
    /// The property and config entry names differ here and for the cooldown below: the min height
    /// reads DropDownFollowMinDropMeters and the cooldown reads DropDownFollowMinIntervalSeconds.
    /// </summary>
    private float DropDownFollowMinHeightMeters => BundyPlugin.ModConfig?.DropDownFollowMinDropMeters?.Value ?? 2f;

    private float DropDownFollowMaxHeightMeters => BundyPlugin.ModConfig?.DropDownFollowMaxHeightMeters?.Value ?? 12f;

    private float DropDownFollowCooldownSeconds => BundyPlugin.ModConfig?.DropDownFollowMinIntervalSeconds?.Value ?? 3f;

    private float DropDownFollowGravity => BundyPlugin.ModConfig?.DropDownFollowGravity?.Value ?? 22f;

    private float DropDownFollowLaunchUpSpeed => BundyPlugin.ModConfig?.DropDownFollowLaunchUpSpeed?.Value ?? 1.5f;

    private float DropDownFollowMaxHorizontalSpeed => BundyPlugin.ModConfig?.DropDownFollowMaxHorizontalSpeed?.Value ?? 9f;

    private float DropDownFollowMaxTraversalSeconds => BundyPlugin.ModConfig?.DropDownFollowMaxTraversalSeconds?.Value ?? 3.5f;

    /// <summary>
    /// The sprint properties read the ChainsawSprint* entries.
    /// </summary>
    private float SprintMinDistanceMeters => BundyPlugin.ModConfig?.ChainsawSprintMinDistance?.Value ?? 18f;

    private float SprintNoContactSeconds => BundyPlugin.ModConfig?.ChainsawSprintNoContactSeconds?.Value ?? 25f;

    private float SprintChance => BundyPlugin.ModConfig?.ChainsawSprintChance?.Value ?? 0.35f;

    private float SprintRollIntervalSeconds => BundyPlugin.ModConfig?.ChainsawSprintRollIntervalSeconds?.Value ?? 8f;

    private float SprintCooldownSeconds => BundyPlugin.ModConfig?.ChainsawSprintCooldownSeconds?.Value ?? 20f;

    private float SprintMaxSeconds => BundyPlugin.ModConfig?.ChainsawSprintMaxSeconds?.Value ?? 12f;

    private bool SprintAfterKnockdownTauntEnabled => BundyPlugin.ModConfig?.ChainsawSprintAfterKnockdownTaunt?.Value ?? true;

    private bool SprintIntroSpeedRampEnabled => BundyPlugin.ModConfig?.ChainsawSprintIntroSpeedRamp?.Value ?? true;

    private bool ForceSprintEnabled => BundyPlugin.ModConfig?.ChainsawForceSprint?.Value ?? false;

    /// <summary>
    /// Builds a new two-entry array, Idle then Tracking, on each call, so no two callers share the
    /// same array.
    /// </summary>
    internal static EnemyBehaviourState[] CreateSafeBehaviourStates()
    {
        return new[]
        {
            new EnemyBehaviourState { name = "Idle" },
            new EnemyBehaviourState { name = "Tracking" }
        };
    }

    /// <summary>
    /// Refreshes config first so that setup reads current values. base.Start has its own try, so a
    /// failure there still lets the Bundy setup run, and BundyFinisherCodeWarm.Begin sits outside
    /// both tries so it runs even if setup throws.
    /// </summary>
    public override void Start()
    {
        RefreshCachedConfigIfChanged();

        try
        {
            base.Start();
        }
        catch (Exception ex)
        {
            LogError($"base.Start exception: {ex}");
        }

        try
        {
            EnsureInstanceBehaviourStates();
            ResolveRuntimeReferences();
            // The returned presentation is kept in _presentation for later use by this instance.
            _presentation = BundyStrangerSack.ApplyToInstance(this);

            // The skin tint is applied only when the original body is visible.
            if (OriginalBodyVisible)
            {
                ApplyBodySkinTintForInstance();
            }

            ConfigureAgent();
            ApplyVisualYawCorrection();
            SetLocalBehaviourState(BehaviourStateIdle);
            SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
            ResetDialogueTimer();
            // Logs the spawn state, including whether the agent is enabled and on the NavMesh, to
            // help diagnose spawns that cannot move.
            LogInfo(
                $"Spawn audit: pos={transform.position}, IsServer={IsServer}, IsHost={IsHost}, IsOwner={IsOwner}, " +
                $"agent={agent != null}, onNavMesh={agent != null && agent.enabled && agent.isOnNavMesh}, animator={creatureAnimator != null}");

            // Only the owner, and only once the round is ready, prepares the stranger target at
            // spawn; DoAIInterval retries this on every interval.
            if (IsOwner && RoundReady())
            {
                TryPrepareStrangerSnapshotTarget();
            }
        }
        catch (Exception ex)
        {
            LogError($"Start setup exception: {ex}");
        }

        BundyFinisherCodeWarm.Begin();
    }

    /// <summary>
    /// The visibility caches are refreshed both before and after the base call, so they hold both
    /// the old and the new mesh state around the toggle.
    /// </summary>
    public override void EnableEnemyMesh(bool enable, bool overrideDoNotSet = false, bool tamperWithMeshes = false)
    {
        BundyStrangerEmployee.RefreshVisibilityCaches(this);
        base.EnableEnemyMesh(enable, overrideDoNotSet, tamperWithMeshes);
        BundyStrangerEmployee.RefreshVisibilityCaches(this);
    }

    /// <summary>
    /// The whole frame sits in one try: an exception is logged and the remaining steps for that
    /// frame are skipped.
    /// </summary>
    public override void Update()
    {
        try
        {
            RefreshCachedConfigIfChanged();
            base.Update();
            // These four steps run every frame, before the death check, even on a dead Bundy.
            UpdateForcedCriticalFinisherState();
            EnsureAgentOnNavMesh();
            ReportEscalationAudioSignal();

            // On death, each frame clears the saw contact, the stagger speed and pin, and the
            // finisher alignment, stops the loop audio, and returns before any live logic.
            if (isEnemyDead)
            {
                UpdateFinisherGoreAudio();
                TearDownSawContactLocal();
                RestoreStaggerAnimatorSpeed();
                _staggerKnockdownActive = false;
                EndKnockdownRootPin("enemy died");
                EndPairedFinisherAlignment("enemy died");

                // Only the owner releases the stagger agent stop.
                if (IsOwner)
                {
                    ReleaseStaggerAgentStop();
                }

                // NegativeInfinity makes any loop-audio readiness window count as already expired.
                _movementLoopAudioReadyUntil = float.NegativeInfinity;

                // The server sets the requested loop-audio state, while other peers silence the
                // loop locally.
                if (IsServer)
                {
                    SetMovementLoopAudioRequested(false, false);
                }
                else
                {
                    SetMovementLoopAudioLocal(false, BundyAudioCue.ChainsawIdle, 0f, false);
                }

                return;
            }

            // These visual, audio, stagger-regen and timeline updates run on every live peer,
            // owner or not.
            ResolveRuntimeReferences();
            ApplyVisualYawCorrection();
            UpdateTauntStompFootsteps();
            UpdateMovementLoopAudioModulation();
            UpdateFinisherGoreAudio();
            UpdateSawCutLoop(UnityEngine.Time.deltaTime);
            UpdateSawFx();
            UpdateFinisherLocalTimeline();
            UpdateAudioAirAbsorption();
            UpdateStaggerBarRegen();
            UpdateStaggerImpactSlowdown();

            // Non-owners only keep paired locks and alignment and animate the observed locomotion;
            // every movement and attack decision stays with the owner.
            if (!IsOwner)
            {
                MaintainPairedActionRootLock();
                MaintainPairedFinisherAlignment();
                UpdateObservedLocomotionVisuals();
                return;
            }

            MaintainReactionSuppressionMirror();
            UpdatePullStartCompletion();
            UpdateChainAttack();
            MaintainStunHold();
            UpdateActionFallbacks();
            UpdateSawContactServer();

            // When the movement lock is enabled, the agent is held still for as long as a stagger
            // action is active.
            if (_actionKind == ActionKind.Stagger && StaggerMovementLockEnabled)
            {
                HoldAgentForStagger();
            }

            // The owner maintains the paired root lock and alignment after its own action updates
            // so they can override movement set earlier in the frame.
            MaintainPairedActionRootLock();
            MaintainPairedFinisherAlignment();

            // While a drop jump is in progress this returns true and the frame skips the tracking,
            // facing and navigation steps, keeping only dialogue and loop audio.
            if (UpdateActiveDropJump())
            {
                UpdateDialoguePlayback();
                UpdateMovementLoopAudioState();
                return;
            }

            UpdateTrackedTargetMotion();
            UpdateActiveTurnClipRootSync();
            UpdateManualTargetFacing();
            CheckPursuitZeroRelease();
            UpdateStrangerSightRefresh();
            ApplyMotionStateFromMovement();
            UpdateLungeLayerWeight();
            UpdateAttackPhase();
            ClampMovementAgainstWorldGeometry();
            RecoverMovementIfNeeded();

            // The reachable-point search is skipped in any frame where stuck recovery already
            // tried to move the agent.
            if (!StuckRecoveryAttemptedThisFrame)
            {
                AdvancePendingReachableNavPointSearch();
            }

            UpdateDirectionalLocomotion();
            UpdateDialoguePlayback();
            UpdateMaskedReaction();
            UpdateMovementLoopAudioState();
        }
        catch (Exception ex)
        {
            LogError($"Update exception: {ex}");
        }
    }

    /// <summary>
    /// Bundy-side forced-critical window state. Active only when the forced-critical gate is used
    /// AND <see cref="TryGetForcedCriticalFinisherTarget"/> matched this tick.
    /// </summary>
    internal bool IsForcedCriticalFinisherWindowActive { get; private set; }

    /// <summary>
    /// The forced-critical flag is cleared at the top of every interval, so it is true only during
    /// an interval where it is set again below. Each guard further down stops movement or acts,
    /// then returns.
    /// </summary>
    public override void DoAIInterval()
    {
        try
        {
            IsForcedCriticalFinisherWindowActive = false;

            // Non-owners and a dead Bundy leave with the flag cleared and do nothing else.
            if (!IsOwner || isEnemyDead)
            {
                return;
            }

            ResolveRuntimeReferences();

            // During a drop jump only the base interval runs, leaving the jump in control.
            if (IsDropJumpActive())
            {
                RunBaseAIIntervalIfSafe();
                return;
            }

            // Until the round is ready Bundy stands idle.
            if (!RoundReady())
            {
                StopMovement();
                SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
                RunBaseAIIntervalIfSafe();
                return;
            }

            ReconcileOutsideStateWithPhysicalPosition();
            MaybeLogSmartEntranceSettleComplete();

            // Unlike the other idle exits, this one does not run the base interval.
            if (!AgentReadyForMovement())
            {
                StopMovement();
                SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
                return;
            }

            PlayerControllerB forcedTarget = null;
            // Sets the property and the local in one step. forcedTarget is only assigned when the
            // gate is used and a target matches.
            bool forcedWindow = IsForcedCriticalFinisherWindowActive =
                UsesForcedCriticalFinisherGate && TryGetForcedCriticalFinisherTarget(out forcedTarget);

            // A forced window targets the matched player at once. It also bypasses the smart hold,
            // taunts, stranger preparation, battery sabotage, interrupts, ship siege, door work,
            // drop-down and sprint steps below.
            if (!IsActionLocked() && forcedWindow)
            {
                targetPlayer = forcedTarget;

                if (TryBeginAttackOpportunity(forcedTarget))
                {
                    return;
                }
            }

            // During a smart-interaction hold the agent stays in place without resetting its path.
            if (!IsActionLocked() && !forcedWindow && UnityEngine.Time.time < _smartInteractionHoldUntil)
            {
                HoldAgentWithoutReset();
                SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
                return;
            }

            if (!IsActionLocked() && !forcedWindow && TryPlayPendingTaunt())
            {
                return;
            }

            // With no stranger target prepared, Bundy idles and runs only the base interval.
            if (!forcedWindow && !TryPrepareStrangerSnapshotTarget())
            {
                StopMovement();
                SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
                RunBaseAIIntervalIfSafe();
                return;
            }

            UpdateStrangerPerception();
            UpdateBoundaryEntryFailsafe();
            MaybeExpireStrangerShipSiegeFallback();

            if (!forcedWindow && TryRunBatterySabotageRoute())
            {
                return;
            }

            // A pursuit mode other than the default lets a non-target interrupt or a ship siege
            // take over.
            if (!forcedWindow && _pursuitMode != default(PursuitMode))
            {
                TryEnterNonTargetInterrupt();
            }

            if (!forcedWindow && _pursuitMode != default(PursuitMode) && TryHandleStrangerShipSiege())
            {
                RunBaseAIIntervalIfSafe();
                return;
            }

            PlayerControllerB huntTarget = forcedWindow ? forcedTarget : GetCurrentHuntTarget();

            // In the default pursuit mode an unreachable target ends that mode and a new hunt
            // target is fetched.
            if (!IsReachableHuntTarget(huntTarget) && _pursuitMode == default(PursuitMode))
            {
                ExitPursuitZero("non-target lost");
                huntTarget = GetCurrentHuntTarget();
            }

            // If the target is still unreachable after that, Bundy idles.
            if (!IsReachableHuntTarget(huntTarget))
            {
                StopMovement();
                SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
                RunBaseAIIntervalIfSafe();
                return;
            }

            targetPlayer = huntTarget;
            TryRefreshStrangerLiveTargetKnowledge(huntTarget);

            // While a turn clip locks the root, the agent holds, speed scaling is reset and
            // locomotion only turns; the base interval does not run.
            if (IsTurnClipRootLockActive())
            {
                HoldAgentWithoutReset();
                UpdateLocomotionSpeedMultiplier(false, false);
                SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
                UpdateDirectionalLocomotion();
                return;
            }

            // A locked action keeps its own movement, and no new decisions are made.
            if (IsActionLocked())
            {
                MaintainActionMovement();
                RunBaseAIIntervalIfSafe();
                return;
            }

            // An attack is tried only against a target that CanUseLiveHuntTarget accepts.
            if (CanUseLiveHuntTarget(huntTarget) && TryBeginAttackOpportunity(huntTarget))
            {
                return;
            }

            // While the door opener approaches a door saw or works a switch, pathing is left to
            // it.
            if (!forcedWindow && _doorOpener != null && (_doorOpener.IsApproachingDoorSaw || _doorOpener.IsWorkingSwitch))
            {
                RunBaseAIIntervalIfSafe();
                return;
            }

            if (!forcedWindow && TryBeginDropDownFollow(huntTarget))
            {
                return;
            }

            if (!forcedWindow)
            {
                UpdateSprintState(huntTarget);
            }

            // During a sidestep hold the destination is not updated, so the sidestep is not
            // overwritten.
            if (UnityEngine.Time.time < _movementSidestepHoldUntil)
            {
                UpdateDirectionalLocomotion();
                RunBaseAIIntervalIfSafe();
                return;
            }

            // The default path: move toward the hunt target, then update locomotion and the base
            // interval.
            UpdateMovementDestination(huntTarget);
            UpdateDirectionalLocomotion();
            RunBaseAIIntervalIfSafe();
        }
        catch (Exception ex)
        {
            LogError($"DoAIInterval exception: {ex}");
        }
    }

    /// <summary>
    /// The flag keeps repeated spawns from adding the handler twice. The current value is then
    /// applied directly, so the local state matches without waiting for a change.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        if (!_finisherSnapshotSubscribed)
        {
            _finisherSnapshot.OnValueChanged += OnFinisherSnapshotChanged;
            _finisherSnapshotSubscribed = true;
        }

        ApplyFinisherSnapshot(_finisherSnapshot.Value, "network spawn");
    }

    /// <summary>
    /// The finisher snapshot is released only when its Phase is 1, while the victim locks and local
    /// teardown always run before the base cancel.
    /// </summary>
    public override void CancelSpecialAnimationWithPlayer()
    {
        BundyVictimInteractionsBridge.EndForBundy(this, "Bundy special animation cancelled");
        BundyVictimInteractionsBridge.ClearLocksHeldBy(this);

        if (_finisherSnapshot.Value.Phase == 1)
        {
            ReleaseFinisherSnapshotServer("special animation cancelled");
        }

        RunFinisherLocalTeardown("Bundy special animation cancelled", false);
        base.CancelSpecialAnimationWithPlayer();
    }

    /// <summary>
    /// BundyStalkerPolicy picks the outcome from rig capture, the paired-action suppression and the
    /// dead flag. Only Die reaches base.KillEnemy; the other outcomes leave Bundy alive.
    /// </summary>
    public override void KillEnemy(bool destroy = false)
    {
        switch (BundyStalkerPolicy.DecideKill(_rigCaptured, IsReactionSuppressed(ReactionSuppression.PairedAction), isEnemyDead))
        {
            case BundyKillOutcome.Die:
                ClearForcedCriticalFinisherStateOnTeardown("Bundy killed");
                ReleaseFinisherSnapshotServer("Bundy killed");
                RunFinisherLocalTeardown("Bundy killed", false);

                if (IsServer)
                {
                    EndSawContact("Bundy killed");
                }

                base.KillEnemy(destroy);
                return;

            // A knockdown is sent only by a spawned server. Kill calls within
            // ConvertedKillDedupSeconds of the last converted one are dropped, so two calls in the
            // same moment give one knockdown.
            case BundyKillOutcome.KnockDown:
                if (!IsServer || !IsSpawned || UnityEngine.Time.time - _lastConvertedKillAt < ConvertedKillDedupSeconds)
                {
                    return;
                }

                _lastConvertedKillAt = UnityEngine.Time.time;
                LogInfo(BundyLogCategory.Combat, 1, $"[BundyStalker] kill -> knockdown destroy={destroy} knockdownActive={_staggerKnockdownActive}");
                ForceKnockdownClientRpc(2);
                return;

            // Any other outcome ignores the kill, and a live server logs it as blocked by a paired
            // finisher.
            default:
                if (IsServer && !isEnemyDead)
                {
                    LogInfo(BundyLogCategory.Combat, 1, $"[BundyStalker] kill ignored (paired finisher) destroy={destroy}");
                }

                return;
        }
    }

    /// <summary>
    /// Teardown runs before the handler is removed and before base.OnNetworkDespawn.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        ClearForcedCriticalFinisherStateOnTeardown("Bundy network despawn");
        ReleaseFinisherSnapshotServer("Bundy network despawn");
        RunFinisherLocalTeardown("Bundy network despawn", true);
        ClearDamageBloodOnTeardown();
        TearDownSawContactLocal();

        if (_finisherSnapshotSubscribed)
        {
            _finisherSnapshot.OnValueChanged -= OnFinisherSnapshotChanged;
            _finisherSnapshotSubscribed = false;
        }

        base.OnNetworkDespawn();
    }

    /// <summary>
    /// Same local teardown as despawn, plus disposing the smart pathing; the finisher snapshot is
    /// not released here.
    /// </summary>
    public override void OnDestroy()
    {
        ClearForcedCriticalFinisherStateOnTeardown("Bundy destroyed");
        RunFinisherLocalTeardown("Bundy destroyed", true);
        ClearDamageBloodOnTeardown();
        TearDownSawContactLocal();
        _smartPathing?.Dispose();
        _smartPathing = null;
        base.OnDestroy();
    }

    /// <summary>
    /// Null when there is no runtime body hitbox or it has no Collider.
    /// </summary>
    internal Collider DamageBloodFallbackCollider
    {
        get => _runtimeBodyHitbox != null ? _runtimeBodyHitbox.GetComponent<Collider>() : null;
    }

    /// <summary>
    /// The point is the closest spot on the body collider to the trap, or to 4 m above the root
    /// when there is no trap. With no collider it falls back to 1 m above the root, and the
    /// direction is always down.
    /// </summary>
    private void ReportSpikeTrapDamageBlood(SpikeRoofTrap trap)
    {
        Collider fallback = DamageBloodFallbackCollider;
        Vector3 source = trap != null ? trap.transform.position : transform.position + Vector3.up * 4f;
        Vector3 point = fallback != null ? fallback.ClosestPoint(source) : transform.position + Vector3.up;
        ReportDamageBlood(point, Vector3.down, SpikeTrapHitForce);
    }

    /// <summary>
    /// Nothing happens when damage blood is disabled or the object is not spawned.
    /// </summary>
    internal void ReportDamageBlood(Vector3 point, Vector3 direction, int force)
    {
        if (!DamageBloodEnabled || !IsSpawned)
        {
            return;
        }

        // Clamping fits the force into a byte that is never 0: 0 becomes 1 and 300 becomes 255.
        byte clampedForce = (byte)Mathf.Clamp(force, 1, 255);

        if (IsServer)
        {
            PublishDamageBlood(point, direction, clampedForce);
            return;
        }

        ReportDamageBloodServerRpc(point, direction, clampedForce);
    }

    /// <summary>
    /// RequireOwnership is false, so any client can report a hit to the server.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void ReportDamageBloodServerRpc(Vector3 point, Vector3 direction, byte force)
    {
        PublishDamageBlood(point, direction, force);
    }

    /// <summary>
    /// Server gate: non-finite vectors are rejected, then reports more than 8 m from the body
    /// center (64 is 8 squared), then reports inside the throttle window.
    /// </summary>
    private void PublishDamageBlood(Vector3 point, Vector3 direction, byte force)
    {
        if (!IsServer || !DamageBloodEnabled)
        {
            return;
        }

        if (!IsFiniteDamageBloodVector(point) || !IsFiniteDamageBloodVector(direction))
        {
            BundyBloodFXBridge.Trace($"creature body decal REJECTED owner='{name}' reason=non-finite-report.");
            return;
        }

        Collider fallback = DamageBloodFallbackCollider;
        Vector3 center = fallback != null ? fallback.bounds.center : transform.position + Vector3.up;

        if ((point - center).sqrMagnitude > 64f)
        {
            BundyBloodFXBridge.Trace(
                $"creature body decal REJECTED owner='{name}' reason=report-outside-body " +
                $"point={BundyBloodFXBridge.Format(point)} center={BundyBloodFXBridge.Format(center)}.");
            return;
        }

        float now = UnityEngine.Time.time;

        if (now < _nextDamageBloodServerAt)
        {
            return;
        }

        // Throttle per instance: reports at 10.00 and 10.05 give one decal, and 10.13 passes
        // again.
        _nextDamageBloodServerAt = now + 0.12f;
        ApplyDamageBloodClientRpc(point, direction, force);

        // The host also applies the decal directly. A repeat of the same point and force inside
        // the duplicate window is dropped by ApplyDamageBloodLocal.
        if (IsHost)
        {
            ApplyDamageBloodLocal(point, direction, force);
        }
    }

    [ClientRpc]
    private void ApplyDamageBloodClientRpc(Vector3 point, Vector3 direction, byte force)
    {
        ApplyDamageBloodLocal(point, direction, force);
    }

    /// <summary>
    /// Runs on every peer that receives the client RPC. It needs both damage blood enabled and body
    /// decal prefabs available.
    /// </summary>
    private void ApplyDamageBloodLocal(Vector3 point, Vector3 direction, byte force)
    {
        if (!DamageBloodEnabled || !BundyBloodFXBridge.BodyPrefabsAvailable)
        {
            return;
        }

        float now = UnityEngine.Time.time;

        // A report counts as a duplicate only if all three match: it falls inside the suppression
        // window, has the same force, and lies within 1 cm (0.0001 is 0.01 squared) of the last
        // point.
        if (now - _lastDamageBloodLocalAt < BundyBloodFXBridge.DuplicateSuppressionSeconds && force == _lastDamageBloodLocalForce &&
            (point - _lastDamageBloodLocalPoint).sqrMagnitude <= 0.0001f)
        {
            return;
        }

        _lastDamageBloodLocalAt = now;
        _lastDamageBloodLocalPoint = point;
        _lastDamageBloodLocalForce = force;

        // The skeleton is created on first use and discarded in ClearDamageBloodOnTeardown.
        if (_damageBloodSkeleton == null)
        {
            _damageBloodSkeleton = new BundyBloodSkeleton();
        }

        // With no matching blood bone for this animator and point, no decal is placed.
        if (!_damageBloodSkeleton.TryResolve(creatureAnimator, point, out BundyBloodSkeleton.Match match))
        {
            BundyBloodFXBridge.Trace(
                $"creature body decal ABORTED owner='{name}' reason=no-blood-bones " +
                $"animator={(creatureAnimator != null ? creatureAnimator.name : "<null>")}.");
            return;
        }

        // A negative cap counts as 0, and a cap of 0 turns creature body decals off.
        int cap = Mathf.Max(0, BundyBloodFXBridge.CreatureBodyDecalCap);

        if (cap == 0)
        {
            return;
        }

        long channel = BundyBloodFXBridge.CreatureChannelFor(GetInstanceID());
        // Near cap means one slot or fewer is left: with a cap of 8, seven existing decals already
        // count.
        bool nearCap = BundyBloodFXBridge.BodyCount(channel) >= cap - 1;
        // Heavy scale is used when near the cap or when force reaches HeavyDamageBloodForce;
        // otherwise the scale is 1.
        float scale = nearCap || force >= HeavyDamageBloodForce ? match.Profile.HeavyScale : 1f;
        // Copies the matched bone profile and replaces only its scale.
        BundyBloodProfile profile = new(
            match.Profile.Radius,
            match.Profile.MinWidth,
            match.Profile.MaxWidth,
            match.Profile.Depth,
            match.Profile.FrontMargin,
            scale);
        BundyBloodFXBridge.PlaceBodyDecalAt(
            channel,
            match.Anchor,
            point,
            direction,
            in profile,
            nearCap,
            cap,
            $"creature='{name}' source=damage segment='{match.BoneName}' force={force}");
    }

    private static bool DamageBloodEnabled => BundyBloodFXBridge.DamageBloodEnabled;

    /// <summary>
    /// True only when all three components are neither NaN nor infinite.
    /// </summary>
    private static bool IsFiniteDamageBloodVector(Vector3 value)
    {
        return !float.IsNaN(value.x) && !float.IsInfinity(value.x)
            && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
            && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
    }

    /// <summary>
    /// Removes this instance's decal channel and resets the throttle and duplicate fields, so a
    /// later report is not treated as a repeat.
    /// </summary>
    private void ClearDamageBloodOnTeardown()
    {
        BundyBloodFXBridge.ClearBodyChannel(BundyBloodFXBridge.CreatureChannelFor(GetInstanceID()));
        _damageBloodSkeleton?.Invalidate();
        _damageBloodSkeleton = null;
        _nextDamageBloodServerAt = float.NegativeInfinity;
        _lastDamageBloodLocalAt = float.NegativeInfinity;
        _lastDamageBloodLocalPoint = Vector3.zero;
        _lastDamageBloodLocalForce = 0;
    }

    /// <summary>
    /// Returns 0 when count is 0 or 1. Otherwise a roll equal to lastValue moves to the next index,
    /// wrapping around: with count 3, last 2 and a roll of 2, it returns 0. That next index comes
    /// up twice as often.
    /// </summary>
    private static int PickNoRepeatIndex(int count, int lastValue)
    {
        if (count <= 1)
        {
            return 0;
        }

        int index = Random.Range(0, count);

        if (index == lastValue)
        {
            index = (index + 1) % count;
        }

        return index;
    }

    /// <summary>
    /// Builds a one-line log description of the animator and its controller, with "&lt;null&gt;"
    /// for missing parts.
    /// </summary>
    private static string FormatAnimatorIdentity(Animator animator)
    {
        if (animator == null)
        {
            return "<null>";
        }

        string controllerName = animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.name : "<null>";
        return $"'{animator.name}', controller='{controllerName}', controllerNull={animator.runtimeAnimatorController == null}, " +
               $"enabled={animator.enabled}, layers={animator.layerCount}, speed={animator.speed:F2}, " +
               $"updateMode={animator.updateMode}, cullingMode={animator.cullingMode}, applyRootMotion={animator.applyRootMotion}";
    }

    /// <summary>
    /// Describes layer 0 as clip name, state hash and normalized time. It returns
    /// "&lt;no-animator&gt;" when there is nothing to read and "&lt;error&gt;" if reading throws.
    /// </summary>
    private string GetCurrentAnimatorStateName()
    {
        if (creatureAnimator == null || creatureAnimator.runtimeAnimatorController == null || creatureAnimator.layerCount <= 0)
        {
            return "<no-animator>";
        }

        try
        {
            AnimatorStateInfo stateInfo = creatureAnimator.GetCurrentAnimatorStateInfo(0);
            AnimatorClipInfo[] clips = creatureAnimator.GetCurrentAnimatorClipInfo(0);
            string clipName = clips != null && clips.Length != 0 && clips[0].clip != null ? clips[0].clip.name : "<no-clip>";
            string hash = stateInfo.shortNameHash.ToString();
            float normalizedTime = stateInfo.normalizedTime;
            return $"{clipName} hash={hash} t={normalizedTime:F2}";
        }
        catch
        {
            return "<error>";
        }
    }

    /// <summary>
    /// Unrecognised motion values map to "Unknown".
    /// </summary>
    private static string MotionStateName(int motionState)
    {
        switch (motionState)
        {
            case BundyAnimatorParams.MotionIdle:
                return "Idle";
            case BundyAnimatorParams.MotionWalk:
                return "Walk";
            case BundyAnimatorParams.MotionRun:
                return "Run";
            default:
                return "Unknown";
        }
    }

    /// <summary>
    /// True when the first clip on layer 0 has "Turn" in its name, ignoring case. A missing
    /// animator or an exception gives false.
    /// </summary>
    private bool IsAnimatorInTurnState()
    {
        if (creatureAnimator == null || creatureAnimator.runtimeAnimatorController == null || creatureAnimator.layerCount <= 0)
        {
            return false;
        }

        try
        {
            AnimatorClipInfo[] clips = creatureAnimator.GetCurrentAnimatorClipInfo(0);

            if (clips != null && clips.Length != 0 && clips[0].clip != null &&
                clips[0].clip.name.IndexOf("Turn", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        catch
        {
        }

        return false;
    }
}
