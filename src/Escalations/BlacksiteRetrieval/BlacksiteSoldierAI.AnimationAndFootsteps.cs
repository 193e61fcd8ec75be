/*
 * Drives the soldier's Animator and local audio from its combat, traversal and network state.
 * ApplyStance, DriveAimPose and the ladder and jump resolvers turn weapon, hand and traversal
 * state into Animator parameters, state cross-fades and an aim-pose helper. On the server, the
 * turn angle and aim point are published to replicated values that other peers read back. Animator
 * parameter types and state existence are cached per controller; static memos record which
 * controllers and clips have already been probed or had animation events injected. Footsteps come
 * from injected clip events, from crossings of the locomotion cycle, or from a speed-based timer,
 * and each step emits noise, plays occlusion-filtered audio and alternates feet.
 */
using GameNetcodeStuff;
using System;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations._Shared;
namespace TelviVia.Escalations.BlacksiteRetrieval;
public sealed partial class BlacksiteSoldierAI : EnemyAI, IVisibleThreat, ISwitchOperator
{
    /// <summary>
    /// Resolves the stance for this frame, writes Aiming and HandsUnavailable every call, and
    /// records the result (logging it on the server) only when it differs from the last recorded
    /// stance.
    /// </summary>
    private BlacksiteStance ApplyStance(bool targetIntent, bool traversalHoldsBody)
    {
        var weapon = WeaponSnapshot.State;
        // Only these four weapon states count as the weapon holding the hands; every other state
        // passes false to the policy.
        var holdsWeapon = weapon == BlacksiteWeaponState.FiringBurst || weapon == BlacksiteWeaponState.Recovering ||
                          weapon == BlacksiteWeaponState.Reloading || weapon == BlacksiteWeaponState.GrenadeCommitted;
        var owner = CurrentHandOwner;
        // The policy takes the inverse flag: true means traversal leaves the body free.
        var stance = BlacksiteStancePolicy.Resolve(targetIntent, holdsWeapon, owner, !traversalHoldsBody, ReplicatedStunned);
        TrySetBool(AimingHash, stance.Aiming);
        TrySetBool(HandsUnavailableHash, stance.HandsUnavailable);
        // On the first call _hasStance is false, so the stance is always recorded. After that, a
        // change in Aiming, HandsUnavailable or Reason triggers a new record.
        if (!_hasStance || stance.Aiming != _stance.Aiming ||
            stance.HandsUnavailable != _stance.HandsUnavailable || stance.Reason != _stance.Reason)
        {
            _hasStance = true;
            _stance = stance;
            if (BlacksiteDiagnostics.Enabled && IsServerAuthority())
                BlacksiteDiagnostics.Log(
                    StanceParameter,
                    $"member={MemberIndex}, aiming={stance.Aiming}, handsUnavailable={stance.HandsUnavailable}, " +
                    $"reason={stance.Reason}, owner={owner}, intent={targetIntent}, weapon={weapon}, " +
                    $"restStates={(_restStanceAuthored ? "present" : "absent")}");
        }
        return stance;
    }
    // Binds the rest-stance states against the running controller. Missing states are reported once
    // per controller; Aiming and HandsUnavailable are still written.
    private void BindRestStanceStates()
    {
        var controller = _animator.runtimeAnimatorController;
        // Runs once per controller instance and waits until the animator is initialized, so a
        // controller swap rebinds on the next call.
        if (controller == null || ReferenceEquals(controller, _restStanceController) || !_animator.isInitialized) return;
        _restStanceController = controller;
        _strollCapability = BlacksiteStrollCapabilityProbe.Resolve(controller);
        // Stroll input accumulators restart at zero for the new controller.
        _strollRawMoveX = _strollRawMoveZ = 0f;
        string missing = null;
        // RestStanceStateHashes and RestStanceStateNames are index-aligned, so the names of
        // missing states are joined in order, e.g. two missing states give "A, B".
        for (int i = 0; i < RestStanceStateHashes.Length; i++)
            if (!HasAnimatorState(RestStanceStateHashes[i])) missing = missing == null ? BlacksiteStancePolicy.RestStanceStateNames[i] : missing + ", " + BlacksiteStancePolicy.RestStanceStateNames[i];
        // _restStanceAuthored is recomputed for every new controller, even when the warning below
        // is suppressed.
        _restStanceAuthored = missing == null;
        if (missing == null || ReferenceEquals(_restStanceReportedController, controller)) return;
        _restStanceReportedController = controller;
        TelviVia.Bootstrap.ContractsBootstrap.Log?.LogWarning(
            $"[MoonContracts.Blacksite] Soldier controller '{controller.name}' has no rest-stance state(s) {missing}; Aiming and " +
            "HandsUnavailable are still written, but the rifle raise, lower, stow, draw and rest turns are not presented. Rebuild " +
            "the contracts bundle that carries the #874 Q7 controller.");
    }
    // Authoritative turn-angle writer. The facing error counts as fresh only when it was measured
    // this frame or the previous one.
    private void PublishTurnAngleServer(in BlacksiteStance stance, bool crouched, float normalizedSpeed)
    {
        if (!IsServerAuthority()) return;
        // With Time.frameCount at 100, a yaw measured on frame 99 or 100 is fresh and one from
        // frame 98 is stale.
        bool fresh = _facingYawFrame >= Time.frameCount - 1;
        // The rest-clip flag needs both the authored rest states and a stance/crouch combination
        // that the policy maps to a rest clip.
        float target = BlacksiteStancePolicy.TurnAngle(_turnAngle.Value, _facingYawError, fresh,
            _restStanceAuthored && BlacksiteStancePolicy.IsRestClipSet(stance, crouched), stance.HandsUnavailable, normalizedSpeed);
        // The value is assigned only when it changes, so an unchanged angle is not written again.
        if (_turnAngle.Value != target) _turnAngle.Value = target;
    }
    // True while layer 0 is in, or blending into, a state owned by the stance resolver.
    private bool InStanceOwnedState()
    {
        // The current state must be stance-owned. During a transition, the destination must be
        // stance-owned as well, so blending out of a stance state into a ladder state returns
        // false.
        if (!ContainsHash(StanceOwnedStateHashes, _animator.GetCurrentAnimatorStateInfo(0).shortNameHash)) return false;
        return !_animator.IsInTransition(0) || ContainsHash(StanceOwnedStateHashes, _animator.GetNextAnimatorStateInfo(0).shortNameHash);
    }
    private static bool ContainsHash(int[] hashes, int hash)
    {
        // Linear scan; returns false for an empty array.
        for (int i = 0; i < hashes.Length; i++) if (hashes[i] == hash) return true;
        return false;
    }
    // Animator.StringToHash yields the same value that
    // Animator.GetCurrentAnimatorStateInfo(0).shortNameHash reports for a state.
    private static int[] HashStates(string[] names)
    {
        // The result is index-aligned with names.
        var hashes = new int[names.Length];
        for (var i = 0; i < names.Length; i++) hashes[i] = Animator.StringToHash(names[i]);
        return hashes;
    }
    private void DriveAimPose(bool aiming, float delta)
    {
        // With no helper attached, the aim pose is not driven at all.
        if (_aimPose == null) return;
        // Climb/jump poses own the body.
        bool bodyBusy = _climbingPose || _jumpingPose;
        // The pose is held only when aiming, the body is free and the combat lifecycle allows it.
        bool held = aiming && !bodyBusy && AllowsCombatLifecycle;
        bool hasPoint = false;
        Vector3 point = Vector3.zero;
        if (held)
        {
            // The server computes the point directly; other peers read the replicated point, where
            // Vector3.zero means no point because PublishAimPointServer writes zero when not
            // aiming.
            if (IsServerAuthority() && _combatController != null && TryGetServerAimPoint(out point))
                hasPoint = true;
            else
            {
                point = _aimPoint.Value;
                hasPoint = point != Vector3.zero;
            }
        }
        // The rifle is rebound every call while a model and rig binding exist.
        if (_weaponVisual != null && _weaponVisual.HasModel && _rigBinding != null)
            _aimPose.BindRifle(_rigBinding.WeaponRoot, _weaponVisual.Model.transform);
        var owner = CurrentHandOwner;
        var weaponState = WeaponSnapshot.State;
        // The first flag is true whenever something other than the weapon owns the hands.
        _aimPose.SetHandState(owner != BlacksiteHandOwner.Weapon, CarryClipHeld);
        // The rifle aim runs only for a non-baton soldier whose weapon owns the hands. The fifth
        // argument is true while reloading or committing a grenade, and the LOD frame's Snap is
        // passed through.
        _aimPose.Drive(held && !UsesBaton && owner == BlacksiteHandOwner.Weapon, hasPoint, point,
            delta, weaponState == BlacksiteWeaponState.Reloading || weaponState == BlacksiteWeaponState.GrenadeCommitted,
            _lodFrame.Snap);
    }
    // Attaches (or reuses) the aim-pose helper on the animator's object and re-probes stride calibration.
    private void EnsureAimPoseHelper()
    {
        if (_animator == null || _animator.runtimeAnimatorController == null) return;
        // An existing helper is reused, so repeated calls never stack components.
        var helper = _animator.GetComponent<BlacksiteSoldierAimPose>();
        if (helper == null) helper = _animator.gameObject.AddComponent<BlacksiteSoldierAimPose>();
        helper.Configure(_animator, transform, _headAnchor);
        _aimPose = helper;
        // Re-probed here because the controller may have changed since the last call.
        _strideCalibrated = ControllerDeclaresStrideCalibration(_animator);
    }
    // The answer is memoized per controller.
    private static bool ControllerDeclaresStrideCalibration(Animator animator)
    {
        var runtimeController = animator.runtimeAnimatorController;
        // The memo is static and holds one controller at a time, shared by all soldiers. A
        // different controller forces a rescan and replaces the cached entry.
        if (ReferenceEquals(runtimeController, _strideProbeController)) return _strideProbeAnswer;
        bool found = false;
        foreach (var parameter in animator.parameters)
            if (parameter.name == "StrideCalibrated") { found = true; break; }
        // Never memoize an unresolved read: a transient empty poll must not pin a live controller de-armed.
        if (animator.parameterCount > 0) { _strideProbeController = runtimeController; _strideProbeAnswer = found; }
        return found;
    }
    private void PublishAimPointServer(bool aiming)
    {
        // When not aiming, the replicated point is cleared to zero once and the throttle is
        // ignored.
        if (!aiming) { if (_aimPoint.Value != Vector3.zero) _aimPoint.Value = Vector3.zero; return; }
        // A throttled tick, a missing combat controller or no aim point leaves the value and the
        // timer untouched.
        if (Time.time < _nextAimPointSyncTime || _combatController == null || !TryGetServerAimPoint(out var point)) return;
        // The deadband is 0.05 units (squared 0.0025). A 0.04-unit move gives 0.0016 and is
        // skipped, and because the timer is not advanced, the next frame checks again.
        if ((point - _aimPoint.Value).sqrMagnitude < 0.0025000002f) return;
        // The sync interval starts only after a value is actually written.
        _nextAimPointSyncTime = Time.time + AimPointSyncInterval;
        _aimPoint.Value = point;
    }
    private bool TryGetServerAimPoint(out Vector3 point)
    {
        // A watch target overrides combat aiming and succeeds without the combat controller. The
        // other path reads _combatController, which both callers check for null first.
        if (WatchFaces) { point = WatchPoint; return true; }
        return _combatController.TryGetAimPoint(out point);
    }
    private BlacksiteLadderPose ResolveLadderState(string mountState, string climbState, string descendState)
    {
        // Without the climb state, every phase maps to climbState and the pose reports that it
        // does not present the ladder.
        if (!HasAnimatorState(Animator.StringToHash(climbState)))
        {
            ReportLadderPresentation(false, climbState);
            return BlacksiteTraversalPresentation.LadderPoseForPhase(LadderPhase, TraversalKind,
                climbState, climbState, descendState, climbState, false);
        }
        ReportLadderPresentation(true, climbState);
        // The rise state falls back to climbState when missing, and the mount state then falls
        // back to the rise state.
        string riseState = BlacksiteTraversalPresentation.LadderRiseState(TraversalKind, climbState, descendState);
        if (riseState != climbState && !HasAnimatorState(Animator.StringToHash(riseState))) riseState = climbState;
        if (!HasAnimatorState(Animator.StringToHash(mountState))) mountState = riseState;
        // LadderTopOut is not checked for existence here; DriveRifleLadderState returns false if
        // the resolved state is absent.
        string topState = _ladderTopsOut ? "LadderTopOut" : riseState;
        // In the authored path, the rise state fills both the climb and descend slots of the phase
        // mapping.
        return BlacksiteTraversalPresentation.LadderPoseForPhase(LadderPhase, TraversalKind,
            mountState, riseState, riseState, topState, true);
    }
    private string ResolveJumpState(string standingState, string runningState)
    {
        // The fallback chain is the kind-specific state, then standingState, then
        // "StandingPatrol", which is used unchecked and reported as not presented.
        string state = BlacksiteTraversalPresentation.JumpState(TraversalKind, standingState, runningState);
        if (HasAnimatorState(Animator.StringToHash(state)))
        {
            ReportJumpPresentation(state, true);
            return state;
        }
        // Fall back to the standing jump state, then to the standing patrol pose.
        if (state != standingState && HasAnimatorState(Animator.StringToHash(standingState)))
        {
            ReportJumpPresentation(standingState, true);
            return standingState;
        }
        ReportJumpPresentation(state, false);
        return "StandingPatrol";
    }
    // Drives the soldier's own ladder states (LadderMount/LadderClimb/LadderDescend) from the ladder
    // phase. Returns whether the resolved pose presents the ladder; false when the state is missing.
    private bool DriveRifleLadderState()
    {
        BlacksiteLadderPose pose = ResolveLadderState("LadderMount", "LadderClimb", "LadderDescend");
        // The pose state is checked again because fallbacks can still name an absent state.
        int stateHash = Animator.StringToHash(pose.State);
        if (!HasAnimatorState(stateHash)) return false;
        // The cross-fade is not restarted when the animator is already in, or blending into, the
        // target state.
        if (_animator.GetCurrentAnimatorStateInfo(0).shortNameHash == stateHash) return pose.PresentsLadder;
        if (_animator.IsInTransition(0) && _animator.GetNextAnimatorStateInfo(0).shortNameHash == stateHash) return pose.PresentsLadder;
        // Off-ladder, states owned by the stance resolver are left alone.
        if (!pose.PresentsLadder && InStanceOwnedState()) return false;
        // Cross-fades on layer 0 over AimPointSyncInterval seconds of fixed time.
        _animator.CrossFadeInFixedTime(stateHash, AimPointSyncInterval, 0);
        return pose.PresentsLadder;
    }
    /// <summary>
    /// Wraps the offset into [0, 1), e.g. 1.3 gives 0.3 and -0.2 gives 0.8.
    /// </summary>
    private float GetAnimationStartOffset() { return Mathf.Repeat(_animationPhaseOffset, 1f); }
    private void UpdateCalibratedAnimationSpeed()
    {
        if (_animator == null || !_animator.isActiveAndEnabled) return;
        // On these early returns, the animator speed is left at whatever value it last had.
        if (!_strideCalibrated || UsesBaton || _guardTraversalActive) return;
        // During a transition, the destination state decides, so the speed already matches where
        // the blend is heading.
        AnimatorStateInfo state = _animator.IsInTransition(0) ? _animator.GetNextAnimatorStateInfo(0) : _animator.GetCurrentAnimatorStateInfo(0);
        int nameHash = state.shortNameHash;
        bool locomotion = nameHash == StandingPatrolStateHash || nameHash == CrouchedLocomotionStateHash || nameHash == StandingAimedStateHash;
        // Locomotion states get the table speed for the role's move speed; every other state runs
        // at 1.
        _animator.speed = locomotion ? BlacksiteLocomotionSpeedTable.AnimatorSpeed(AnimationRoleMoveSpeed) : 1f;
    }
    // Per-soldier speed spread from the phase offset so squad members do not step in unison.
    private float GetAnimationSpeedMultiplier()
    {
        // An offset fraction of 0.5 gives 0.97 + 0.04 = 1.01. The range is [0.97, 1.05), and the
        // clamp bounds it.
        return Mathf.Clamp(0.97f + Mathf.Repeat(_animationPhaseOffset, 1f) * 0.08f, 0.97f, 1.05f);
    }
    private void EnsureAnimationEventFootsteps()
    {
        if (_animator == null || _animator.runtimeAnimatorController == null) return;
        var forwarder = _animator.GetComponent<BlacksiteAnimationEventForwarder>();
        // An existing forwarder is reused and re-initialized to point at this soldier.
        if (forwarder == null) forwarder = _animator.gameObject.AddComponent<BlacksiteAnimationEventForwarder>();
        forwarder.Init(this);
        // Event footsteps count as enabled when at least one locomotion clip carries or received
        // footstep events.
        _footstepEventsEnabled = PrepareControllerAnimationEvents(_animator.runtimeAnimatorController) > 0;
    }
    // Adds the fire, reload and action-complete events to each combat clip, once per clip instance.
    private static void EnsureCombatAnimationEvents(AnimationClip[] clips)
    {
        foreach (var clip in clips)
        {
            // CombatEventClipIds is static, so each clip instance is examined once across all
            // soldiers.
            if (clip == null || CombatEventClipIds.Contains(clip.GetInstanceID())) continue;
            string name = clip.name ?? string.Empty;
            // Fire names are tested first, so a name containing both fire and reload markers gets
            // only the fire events.
            if (name.IndexOf(FireParameter, StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Shoot", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                TryAddAnimationEvent(clip, "OnBlacksiteFire", 0.32f);
                TryAddAnimationEvent(clip, "OnBlacksiteActionComplete", 0.9f);
            }
            else if (name.IndexOf(ReloadParameter, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                TryAddAnimationEvent(clip, "OnBlacksiteMagazineRelease", 0.28f);
                TryAddAnimationEvent(clip, "OnBlacksiteMagazineInsert", 0.72f);
                TryAddAnimationEvent(clip, "OnBlacksiteActionComplete", 0.94f);
            }
            // The id is recorded even when the name matched neither branch or an event failed to
            // add, so the clip is never examined again.
            CombatEventClipIds.Add(clip.GetInstanceID());
        }
    }
    // No-op on clips that already carry the event.
    private static void TryAddAnimationEvent(AnimationClip clip, string eventName, float normalizedTime)
    {
        if (clip == null || ClipHasAnimationEvent(clip, eventName)) return;
        try
        {
            float length = Mathf.Max(clip.length, AimPointSyncInterval);
            // The time is clamped inside the clip: for an effective length of 0.1 s, 0.94 gives
            // 0.094, which is clamped to 0.09.
            clip.AddEvent(new AnimationEvent { functionName = eventName, time = Mathf.Clamp(length * normalizedTime, 0.01f, Mathf.Max(0.01f, length - 0.01f)) });
        }
        catch (Exception exception)
        {
            // LogGate.Once keys on the clip and event name, so each pair warns once in World
            // scope.
            if (ZENRIRIXCore.Diagnostics.LogGate.Once("Contracted.Blacksite.animationEvent." + clip.name + "." + eventName, ZENRIRIXCore.Diagnostics.LogScope.World))
                TelviVia.Bootstrap.ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Blacksite] Could not add AnimationEvent '{eventName}' to clip '{clip.name}' ({exception.GetType().Name}: {exception.Message}); that clip plays without it, so the matching weapon cue is missing; check the soldier animation clips are readable.");
        }
    }
    // Adds left/right footstep events to locomotion clips; the footstep clip count is cached per controller.
    internal static int PrepareControllerAnimationEvents(RuntimeAnimatorController controller)
    {
        if (controller == null) return 0;
        // Only the most recently prepared controller is memoized; alternating controllers
        // reprocess their clips, though clip ids still prevent duplicate events.
        if (ReferenceEquals(controller, _eventsPreparedController)) return _eventsPreparedFootstepClips;
        using var _timing = new MoonContractTimingScope("Soldier.Animator.Events");
        var clips = controller.animationClips;
        int footstepClips = 0;
        foreach (var clip in clips)
        {
            if (!IsLocomotionFootstepClip(clip)) continue;
            // Clips that already carry events are counted but left unchanged.
            if (FootstepEventClipIds.Contains(clip.GetInstanceID()) || ClipHasFootstepEvent(clip)) { footstepClips++; continue; }
            try
            {
                float length = Mathf.Max(clip.length, AimPointSyncInterval);
                // The left step sits at the FootstepCyclePointA fraction and the right step at
                // FootstepCyclePointB, clamped like combat events.
                clip.AddEvent(new AnimationEvent { functionName = "OnBlacksiteLeftStep", time = Mathf.Clamp(length * FootstepCyclePointA, 0.01f, Mathf.Max(0.01f, length - 0.01f)) });
                clip.AddEvent(new AnimationEvent { functionName = "OnBlacksiteRightStep", time = Mathf.Clamp(length * FootstepCyclePointB, 0.01f, Mathf.Max(0.01f, length - 0.01f)) });
                // A clip whose AddEvent throws is neither counted nor recorded, so a later
                // preparation tries it again.
                FootstepEventClipIds.Add(clip.GetInstanceID());
                footstepClips++;
            }
            catch (Exception exception)
            {
                if (ZENRIRIXCore.Diagnostics.LogGate.Once("Contracted.Blacksite.footstepEvent." + clip.name, ZENRIRIXCore.Diagnostics.LogScope.World))
                    TelviVia.Bootstrap.ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Blacksite] Could not add footstep AnimationEvents to clip '{clip.name}' ({exception.GetType().Name}: {exception.Message}); soldiers play that clip without footstep sounds; check the soldier animation clips are readable.");
            }
        }
        // Combat events are added to every clip of the controller, not only locomotion clips.
        EnsureCombatAnimationEvents(clips);
        _eventsPreparedController = controller;
        _eventsPreparedFootstepClips = footstepClips;
        return footstepClips;
    }
    private static bool IsLocomotionFootstepClip(AnimationClip clip)
    {
        if (clip == null) return false;
        string name = clip.name ?? string.Empty;
        // Case-insensitive substring match, so a name such as "Soldier_run_01" counts as
        // locomotion.
        return name.IndexOf("CombatWalk", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Locomotion", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Walk", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Run", StringComparison.OrdinalIgnoreCase) >= 0;
    }
    private static bool ClipHasFootstepEvent(AnimationClip clip)
    {
        var events = clip.events;
        if (events == null) return false;
        for (int i = 0; i < events.Length; i++)
        {
            if (events[i] == null) continue;
            // Any one of the three names counts, so a clip with only the single
            // OnBlacksiteFootstep event gets no left/right pair.
            if (events[i].functionName == "OnBlacksiteFootstep" || events[i].functionName == "OnBlacksiteLeftStep" || events[i].functionName == "OnBlacksiteRightStep")
                return true;
        }
        return false;
    }
    private static bool ClipHasAnimationEvent(AnimationClip clip, string functionName)
    {
        var events = clip.events;
        if (events == null) return false;
        for (int i = 0; i < events.Length; i++) if (events[i] != null && events[i].functionName == functionName) return true;
        return false;
    }
    private void TryTrigger(int parameterHash)
    {
        // HeldStill drops triggers outright rather than deferring them.
        if (HeldStill) return;
        if (!HasParameter(parameterHash, AnimatorControllerParameterType.Trigger)) return;
        // Clears any pending trigger before setting it again.
        _animator.ResetTrigger(parameterHash);
        _animator.SetTrigger(parameterHash);
    }
    private void TryResetTrigger(int parameterHash)
    {
        if (HasParameter(parameterHash, AnimatorControllerParameterType.Trigger)) _animator.ResetTrigger(parameterHash);
    }
    // Only the signal and radio gestures are gated.
    private bool IsGestureParameter(string parameter) => parameter == SignalParameter || parameter == RadioParameter;
    private bool AllowsGesture(string parameter)
    {
        bool signal = parameter == SignalParameter;
        if (!IsGestureParameter(parameter)) return true;
        // Combat intent comes from the replicated aiming flag or the local combat controller; a
        // null controller counts as no intent.
        bool hasCombatIntent = (_poseFlags.Value & AimingPoseFlag) != 0 || _combatController?.HasCombatIntent == true;
        return BlacksiteStancePolicy.AllowsGesture(signal, UsesBaton, CurrentHandOwner, hasCombatIntent, _normalizedMoveSpeed);
    }
    // Gestures raised while disallowed are dropped rather than queued, identical on every peer.
    private void TriggerAnimationNetworked(string parameter)
    {
        // The calling peer triggers locally first; only the server then broadcasts to the clients.
        if (string.IsNullOrWhiteSpace(parameter) || !AllowsGesture(parameter)) return;
        TryTrigger(Animator.StringToHash(parameter));
        if (NetworkObject == null || !NetworkObject.IsSpawned || !IsServerAuthority()) return;
        TriggerAnimationClientRpc(parameter);
    }
    [ClientRpc]
    private void TriggerAnimationClientRpc(string parameter)
    {
        // The server skips its own broadcast, having already triggered, and each client re-checks
        // AllowsGesture against its own state.
        if (IsServerAuthority() || string.IsNullOrWhiteSpace(parameter) || !AllowsGesture(parameter)) return;
        TryTrigger(Animator.StringToHash(parameter));
    }
    private void TrySetFloat(int parameterHash, float value)
    {
        // A missing parameter, or one of the wrong type, is skipped silently.
        if (HasParameter(parameterHash, AnimatorControllerParameterType.Float)) _animator.SetFloat(parameterHash, value);
    }
    private void TrySetFloatDamped(int parameterHash, float value, float dampTime, float deltaTime)
    {
        // A negative damp time becomes 0 and the delta is floored at 0.001 s, so a zero frame
        // delta still reaches the animator.
        if (HasParameter(parameterHash, AnimatorControllerParameterType.Float))
            _animator.SetFloat(parameterHash, value, Mathf.Max(0f, dampTime), Mathf.Max(0.001f, deltaTime));
    }
    private void TrySetPresentedFloat(int parameterHash, float value, float presentedDelta, bool snap)
    {
        // Snap writes the value directly, bypassing damping.
        if (snap) TrySetFloat(parameterHash, value);
        else TrySetFloatDamped(parameterHash, value, AnimationFloatDampTime, presentedDelta);
    }
    private void TrySetBool(int parameterHash, bool value)
    {
        if (HasParameter(parameterHash, AnimatorControllerParameterType.Bool)) _animator.SetBool(parameterHash, value);
    }
    private void TrySetInteger(int parameterHash, int value)
    {
        if (HasParameter(parameterHash, AnimatorControllerParameterType.Int)) _animator.SetInteger(parameterHash, value);
    }
    private bool HasParameter(int parameterHash, AnimatorControllerParameterType type)
    {
        if (_animator == null) return false;
        RefreshAnimatorParameterCache();
        // The parameter must exist and its type must match exactly.
        return _animatorParameters.TryGetValue(parameterHash, out var actualType) && actualType == type;
    }
    private void RefreshAnimatorParameterCache()
    {
        var controller = _animator.runtimeAnimatorController;
        // Rebuilt only after a controller change or invalidation. _animatorStates is cleared by
        // InvalidateAnimatorParameterCache, not here.
        if (ReferenceEquals(controller, _cachedParameterController) && _parameterCacheValid) return;
        _cachedParameterController = controller;
        _parameterCacheValid = true;
        _animatorParameters.Clear();
        // A null controller leaves an empty but valid map, so every parameter lookup fails until
        // the controller reference changes.
        if (controller == null) return;
        var parameters = _animator.parameters;
        foreach (var parameter in parameters)
            if (parameter != null) _animatorParameters[parameter.nameHash] = parameter.type;
    }
    private void InvalidateAnimatorParameterCache()
    {
        _cachedParameterController = null;
        _parameterCacheValid = false;
        _animatorParameters.Clear();
        _animatorStates.Clear();
    }
    internal bool HasAnimatorState(int stateHash)
    {
        if (_animator == null || _animator.runtimeAnimatorController == null) return false;
        RefreshAnimatorParameterCache();
        // Both true and false results are cached per state hash.
        if (_animatorStates.TryGetValue(stateHash, out var cached)) return cached;
        bool exists;
        try
        {
            exists = _animator.HasState(0, stateHash);
        }
        catch
        {
            // A throwing probe returns false without caching, so the next call probes again.
            return false;
        }
        _animatorStates[stateHash] = exists;
        return exists;
    }
    // Single footstep event without a foot; alternates feet.
    internal void OnBlacksiteFootstep()
    {
        // Shares _nextLegacyStepIsLeft with the timer and cycle paths in TickFootstepAudio.
        PlayAnimationStep(_nextLegacyStepIsLeft);
        _nextLegacyStepIsLeft = !_nextLegacyStepIsLeft;
    }
    internal void OnBlacksiteLeftStep() { PlayAnimationStep(true); }
    internal void OnBlacksiteRightStep() { PlayAnimationStep(false); }
    private void PlayAnimationStep(bool leftFoot)
    {
        if (isEnemyDead) return;
        // Skipped only when the soldier is neither actively moving nor at 0.35 speed or above; a
        // speed of 0.5 plays even when not flagged as moving.
        if (!IsActivelyMoving(_currentMoveSpeed)) { if (_currentMoveSpeed < 0.35f) return; }
        PlayFootstepAudio(leftFoot);
    }
    private void TickFootstepAudio(float speed)
    {
        // Below the travel threshold the soldier is stopped/aiming: no step sounds.
        if (speed < 0.35f || isEnemyDead) { _lastFootstepCycle = -1f; return; }
        // With animation-event footsteps, the fallback cadence below yields while an event step
        // played recently.
        if (_footstepEventsEnabled && Time.time - _lastFootstepAudioAt < SupportBurstFireChance) return;
        if (_animator != null && _animator.isActiveAndEnabled)
        {
            AnimatorStateInfo current = _animator.GetCurrentAnimatorStateInfo(0);
            // In the locomotion state, steps follow the clip's normalized cycle; otherwise the
            // timer below paces them.
            if (current.shortNameHash == LocomotionStateHash)
            {
                float cycle = Mathf.Repeat(current.normalizedTime, 1f);
                // If both cycle points are crossed in one sample, only one step plays.
                bool crossed = (CrossedAnimationCyclePoint(_lastFootstepCycle, cycle, FootstepCyclePointA)
                             || CrossedAnimationCyclePoint(_lastFootstepCycle, cycle, FootstepCyclePointB));
                _lastFootstepCycle = cycle;
                if (!crossed) return;
                PlayFootstepAudio(_nextLegacyStepIsLeft);
                _nextLegacyStepIsLeft = !_nextLegacyStepIsLeft;
                return;
            }
        }
        if (Time.time < _nextFootstepTime) return;
        // The interval shortens with speed: 0.5 gives 0.46 s, 2.0 gives 0.36 s, and 3.5 or above
        // gives 0.26 s.
        _nextFootstepTime = Time.time + Mathf.Lerp(0.46f, 0.26f, Mathf.InverseLerp(0.5f, 3.5f, speed));
        PlayFootstepAudio(_nextLegacyStepIsLeft);
        _nextLegacyStepIsLeft = !_nextLegacyStepIsLeft;
    }
    private static bool CrossedAnimationCyclePoint(float previous, float current, float point)
    {
        if (previous < 0f) return false;
        // Across a wrap the test splits: with previous 0.9 and current 0.1, point 0.95 counts (0.9
        // < 0.95) and point 0.5 does not.
        return current >= previous ? previous < point && current >= point : previous < point || current >= point;
    }
    // Emits the footstep noise, then plays a non-repeating step clip and gear foley locally.
    private void PlayFootstepAudio(bool leftFoot)
    {
        // Noise is emitted even when no clip plays because of missing assets, a missing source or
        // the throttle.
        EmitFootstepNoise();
        int count = TelviVia.Contracts._Shared.ContractAssetLoader.BlacksiteFootstepClips.Length;
        if (count <= 0 || _footstepSource == null) return;
        // Throttles overlapping step sources.
        if (Time.time < _lastFootstepAudioAt + FootstepAudioMinInterval) return;
        int clipIndex = Random.Range(0, count);
        // Adding 1 to count-1 and wrapping never lands on the same index; e.g. count 4, index 2
        // repeated, +3 gives 5 % 4 = 1.
        if (count > 1 && clipIndex == _lastFootstepClipIndex) clipIndex = (clipIndex + Random.Range(1, count)) % count;
        _lastFootstepClipIndex = clipIndex;
        _lastFootstepAudioAt = Time.time;
        UpdateFootstepOcclusion();
        // A random pitch plus a slight offset, lower for the left foot and higher for the right.
        _footstepSource.pitch = Random.Range(0.94f, 1.07f) + (leftFoot ? -0.008f : 0.008f);
        _footstepSource.PlayOneShot(TelviVia.Contracts._Shared.ContractAssetLoader.BlacksiteFootstepClips[clipIndex], Random.Range(0.32f, 0.42f));
        var gear = ContractAssetLoader.BlacksiteGearFoleyClips;
        if (gear == null || gear.Length == 0) return;
        int gearIndex = Random.Range(0, gear.Length);
        if (gear.Length > 1 && gearIndex == _lastGearClipIndex) gearIndex = (gearIndex + Random.Range(1, gear.Length)) % gear.Length;
        _lastGearClipIndex = gearIndex;
        // Gear foley rides the same source and repeat-avoidance rule, at a random volume up to
        // 0.16.
        _footstepSource.PlayOneShot(gear[gearIndex], Random.Range(AimPointSyncInterval, 0.16f));
    }
    private void UpdateFootstepOcclusion()
    {
        if (_footstepLowPass == null || _footstepSource == null) return;
        var player = GameNetworkManager.Instance?.localPlayerController;
        // With no local player, filtering is switched off.
        if (player == null) { _footstepLowPass.enabled = false; return; }
        Vector3 source = _footstepSource.transform.position + Vector3.up * FootstepCyclePointA;
        // The ear position is the gameplay camera when present, else the player's position raised
        // by VanillaDoorOpenSpeedMultiplier.
        Vector3 ears = (player.gameplayCamera != null ? player.gameplayCamera.transform.position : player.transform.position + Vector3.up * VanillaDoorOpenSpeedMultiplier) - source;
        bool occluded = false;
        // Within 0.2 units (squared 0.04) no ray is cast and the step stays unfiltered.
        if (ears.sqrMagnitude > 0.04f)
        {
            // Falls back to all layers when there is no round instance.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            BlacksiteHitchTracer.CountPhysicsQuery();
            var hits = Physics.RaycastAll(source, ears.normalized, ears.magnitude, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                var collider = hits[i].collider;
                // Hits on the soldier itself or on the local player are ignored; any other hit
                // counts as occlusion, whatever order RaycastAll returns.
                if (collider == null || collider.transform.IsChildOf(transform) || collider.GetComponentInParent<PlayerControllerB>() == player) continue;
                occluded = true; break;
            }
        }
        // Occluded steps are low-passed at 1800 Hz; otherwise the filter is disabled and its
        // cutoff reset.
        _footstepLowPass.cutoffFrequency = occluded ? 1800f : 22000f;
        _footstepLowPass.enabled = occluded;
    }
    private void RequestSquadVoice(BlacksiteVoiceEvent voiceEvent, bool critical = false,
        bool transition = false, int transitionToken = 0, float volume = 0.76f, bool ambient = false,
        bool immediate = false)
    {
        // Only the server with a squad director requests voice lines; other peers do nothing here.
        if (!IsServerAuthority() || !TryGetSquadDirector(out var director)) return;
        director.RequestVoice(voiceEvent, this, critical, transition, transitionToken, volume, ambient, immediate);
    }
}
