/*
 * Runs this enemy's timed actions: pulling the chainsaw's starter, sawing through a door or hinge,
 * stalling and recovering the saw, and ending actions. Every action starts through
 * BeginTimedAction, which clears the previous action's state and sets its impact and recover
 * deadlines. Per-frame updates then fire those deadlines or watch the animator:
 * UpdateActionFallbacks, UpdatePullStartCompletion and MaybeRecoverStalledSaw. CompleteAction does
 * the teardown, and its state resets sit in a finally block, so the action kind returns to None
 * even when cleanup throws. The saw may only cut while its movement-loop audio window is open, and
 * a stall closes that window until a pull start completes.
 */
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.Bundy.AI;

public abstract partial class BundyAIBase : EnemyAI
{
    /// <summary>
    /// Starts the pull-start action and returns true when it started. It refuses while any action
    /// holds Bundy. Its deadline begins at the fixed fallback length, and UpdatePullStartCompletion
    /// may later retime it to the real clip.
    /// </summary>
    private bool BeginPullStart(PlayerControllerB target)
    {
        if (IsActionLocked())
        {
            return false;
        }

        // A recorded saw stall holds Bundy in the passive idle hold until its dwell elapses.
        if (_sawStalled && Time.time < _sawStallRecoverAt)
        {
            return false;
        }

        // Recover and hard-end both get the fallback length. Clearing the two flags below lets
        // this pull start be retimed once, and only after its clip is seen.
        float pullStartAnimSeconds = PullStartFallbackSeconds;
        BeginTimedAction(ActionKind.PullStart, target, 0f, pullStartAnimSeconds, pullStartAnimSeconds);
        _pullStartClipSeen = false;
        _pullStartRetimed = false;
        PlayPullStartAnimation();
        SetChainsawPropSpinActive(true, "pull start");
        if (PullStartAudioCue is { } pullStartCue)
        {
            PlayRandomBundyAudio(pullStartCue, 1f, 0.98f, 1.02f);
        }

        // The window opens only when the feature is enabled, because the && skips the call
        // otherwise. The result only feeds the log line.
        bool startedLoopAudio = StartsMovementLoopAudioOnPullStart
            && TryStartMovementLoopAudioWindow("pull start");

        if (IsServer)
        {
            PlayRandomVocal(BundyAudioCue.Grunt);
        }

        // readyFor is clamped at zero, so an expired window logs 0.00s instead of a negative time.
        LogInfo($"PullStart: target={PlayerLabel(target)}, movementLoopWindow={startedLoopAudio}, readyFor={Mathf.Max(0f, _movementLoopAudioReadyUntil - Time.time):F2}s.");

        return true;
    }

    /// <summary>
    /// The hinge kind has its own attack index, and every other kind uses the door attack index.
    /// </summary>
    private static int DoorSawAttack(BundyDoorSawKind kind) => kind == BundyDoorSawKind.Hinge ? HingeSawAttackIndex : DoorSawAttackIndex;

    /// <summary>
    /// A door cut lasts as long as the matching basic attack's recover delay, so changing that
    /// attack's timing also changes the cut.
    /// </summary>
    internal float DoorSawSeconds(BundyDoorSawKind kind) =>
        GetBasicAttackRecoverDelay(DoorSawAttack(kind));

    /// <summary>
    /// Contact starts at the matching attack's impact delay.
    /// </summary>
    internal float DoorSawContactStartSeconds(BundyDoorSawKind kind) =>
        GetBasicAttackImpactDelay(DoorSawAttack(kind));

    /// <summary>
    /// Reach is the forward offset plus half the contact radius. With offset 1.0 and radius 0.6,
    /// the reach is 1.3 m.
    /// </summary>
    internal float DoorSawReachMetres => BasicAttackContactForwardOffset + BasicAttackContactRadius * 0.5f;

    /// <summary>
    /// The same point ResolvePhysicalBasicAttackContactTarget starts from before it switches to the
    /// prop's position.
    /// </summary>
    internal Vector3 DoorSawContactCenter =>
        transform.position
        + Vector3.up * BasicAttackContactVerticalOffset
        + transform.forward * BasicAttackContactForwardOffset;

    internal bool IsDoorSawRunning => _actionKind == ActionKind.DoorSaw && !isEnemyDead;

    /// <summary>
    /// Names why a door saw stopped, checked in this order: death, rig capture, stun hold,
    /// knockdown. Otherwise it names the action kind that replaced the saw, or the fallback-end
    /// text when no action remains.
    /// </summary>
    internal string DoorSawInterruption
    {
        get
        {
            if (isEnemyDead)
            {
                return "death";
            }

            if (_rigCaptured)
            {
                return "rig capture";
            }

            if (_stunHoldActive)
            {
                return "stun hold";
            }

            if (_staggerKnockdownActive)
            {
                return "knockdown";
            }

            return _actionKind == ActionKind.None ? "the action's fallback end" : _actionKind.ToString();
        }
    }

    /// <summary>
    /// A door saw may start only on an instance that is both owner and server, with no action,
    /// sprint, root lock, lunge, drop jump or siege pose active.
    /// </summary>
    internal bool IsFreeForDoorSaw()
    {
        return IsOwner
            && IsServer
            && !isEnemyDead
            && !_rigCaptured
            && !IsActionLocked()
            && _sprintPhase == SprintPhase.None
            && !_stunHoldActive
            && !_knockdownRootPinActive
            && !_pairedActionRootLockActive
            && !IsTurnClipRootLockActive()
            && !IsDropJumpActive()
            && !_lungeActive
            && !_finisherLungeActive
            && !_batterySiegeSwingPoseActive;
    }

    /// <summary>
    /// The tip is whichever blade endpoint lies farther from Bundy's root, and a tie picks end1.
    /// With no hitbox or no segment, this returns false and the tip stays at zero.
    /// </summary>
    internal bool TryGetDoorSawBladeTip(out Vector3 tip)
    {
        tip = Vector3.zero;
        if (_chainsawBladeHitbox == null || !_chainsawBladeHitbox.TryGetBladeSegment(out Vector3 end0, out Vector3 end1, out _))
        {
            return false;
        }

        Vector3 origin = transform.position;
        tip = (end1 - origin).sqrMagnitude >= (end0 - origin).sqrMagnitude ? end1 : end0;
        return true;
    }

    /// <summary>
    /// Does nothing while an action holds Bundy or the agent is off, so the approach cannot steer
    /// him mid-action. The door stopping distance stays set until RestoreStopDistance puts
    /// StopDistance back.
    /// </summary>
    internal void DriveStandApproach(Vector3 standPoint)
    {
        if (IsActionLocked() || agent == null || !agent.enabled)
        {
            return;
        }

        agent.stoppingDistance = DoorSawApproachStopMetres;
        IssueRawAgentDestination(standPoint);
    }

    /// <summary>
    /// Returns false without acting when Bundy is busy or the saw is not running. In that case it
    /// may kick off a pull start, and the door saw must be requested again later.
    /// </summary>
    internal bool TryBeginDoorSaw(BundyDoorSawKind kind, Vector3 facePoint, Vector3 stand)
    {
        if (!IsFreeForDoorSaw())
        {
            return false;
        }

        // The saw must be running before it can cut; otherwise start it and try again later.
        if (!IsMovementLoopAudioWindowReady())
        {
            // The pull start's own result is ignored: this call still returns false so the cut
            // waits for the new window.
            if (UsesPullStart)
            {
                BeginPullStart(GetCurrentHuntTarget());
            }

            return false;
        }

        float sawSeconds = DoorSawSeconds(kind);
        // The margin keeps the action's fallback end later than the cut itself.
        float actionSeconds = sawSeconds + BundyDoorSawRules.ActionFallbackMarginSeconds;
        if (kind == BundyDoorSawKind.Hinge)
        {
            // Only a hinge cut snaps the agent to the stand point first. A door cut is made from
            // wherever Bundy stands.
            WarpAgentTo(stand);
        }

        // An impact delay of 0 marks impact as resolved at once, so only the recover deadline can
        // end this action. There is no player target.
        BeginTimedAction(ActionKind.DoorSaw, null, 0f, actionSeconds, actionSeconds);
        _doorSawFacePoint = facePoint;
        StopMovement();
        SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
        FaceActionPoint(facePoint);
        PlayAttack(DoorSawAttack(kind));
        // The loop window is stretched to cover the whole action so it cannot lapse mid-cut. Max
        // never shortens a longer window that is already open.
        _movementLoopAudioReadyUntil = Mathf.Max(_movementLoopAudioReadyUntil, Time.time + actionSeconds);
        if (UsesMovementLoopSwingModulation)
        {
            // A hinge cut uses a fixed swell length, and a door cut uses its saw duration.
            PulseChainsawSwellClientRpc(kind == BundyDoorSawKind.Hinge ? 3.67f : sawSeconds);
        }

        PlayRandomVocal(BundyAudioCue.AttackVocal);
        return true;
    }

    /// <summary>
    /// If the door saw still owns Bundy, CompleteAction runs the full teardown. Otherwise only the
    /// stopping distance from DriveStandApproach is restored.
    /// </summary>
    internal void EndDoorSaw(string reason)
    {
        if (IsDoorSawRunning)
        {
            CompleteAction(reason);
            return;
        }

        RestoreStopDistance();
    }

    internal void RestoreStopDistance()
    {
        if (agent != null && agent.enabled)
        {
            agent.stoppingDistance = StopDistance;
        }
    }

    /// <summary>
    /// Per-frame pull-start check on animator layer 0. Once a clip whose name contains "PullStart"
    /// (any case) has played, the action ends when the state's normalized time reaches the
    /// threshold or when the animator leaves that clip. If the clip never plays, the fallback
    /// deadline ends the action through UpdateActionFallbacks.
    /// </summary>
    private void UpdatePullStartCompletion()
    {
        if (_actionKind != ActionKind.PullStart)
        {
            return;
        }

        // With no controller or no layers, the fallback deadline is the only way out.
        if (creatureAnimator == null || creatureAnimator.runtimeAnimatorController == null || creatureAnimator.layerCount <= 0)
        {
            return;
        }

        AnimatorClipInfo[] clipInfo = creatureAnimator.GetCurrentAnimatorClipInfo(0);
        if (clipInfo != null && clipInfo.Length > 0 && clipInfo[0].clip != null && clipInfo[0].clip.name.IndexOf("PullStart", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            _pullStartClipSeen = true;
            float clipLength = clipInfo[0].clip.length;
            if (!_pullStartRetimed && clipLength > 0.2f)
            {
                // One-shot: the recover deadline rides the real clip instead of the
                // fixed fallback window, which only exists for clips that don't play.
                _pullStartRetimed = true;
                // The deadline counts from the action's start and is capped. A 2.0 s clip with a
                // 0.3 s tail and a 4 s cap ends 2.3 s after the start, and a 5 s clip ends at the
                // 4 s cap.
                float clipEnd = _actionStartedAt + Mathf.Min(clipLength + PullStartClipEndTailSeconds, PullStartMaxRetimedSeconds);
                LogInfo($"PullStart retimed to clip: length={clipLength:F2}s, "
                        + $"ends in {clipEnd - Time.time:F2}s (dead {3.25f:F2}s fallback window bypassed).");
                _actionRecoverFallbackAt = clipEnd;
            }

            // normalizedTime passes 1 once a clip finishes a loop, so a threshold below 1 ends the
            // action before the clip's last frame.
            if (creatureAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime >= PullStartClipCompleteNormalizedTime)
            {
                CompleteAction("pull start clip complete");
            }

            return;
        }

        // The clip was seen before and is gone now, so the animator has moved on, and the action
        // completes without waiting for the fallback.
        if (_pullStartClipSeen)
        {
            CompleteAction("pull start clip exited");
        }
    }

    /// <summary>
    /// The spin component is looked up lazily, inactive children included, and cached. If it is
    /// missing, the only effect is a warning under debug logs.
    /// </summary>
    private void SetChainsawPropSpinActive(bool active, string reason)
    {
        if (_chainsawPropSpin == null)
        {
            _chainsawPropSpin = GetComponentInChildren<BundyChainsawPropSpin>(true);
        }

        if (_chainsawPropSpin != null)
        {
            _chainsawPropSpin.SetSpinning(active, reason);
            return;
        }

        if (DebugLogs)
        {
            LogWarning($"Chainsaw prop spin component missing; active={active}, reason={reason}.");
        }
    }

    /// <summary>
    /// A stall overrides everything else. Without a finite window the saw counts as always ready.
    /// With one, it is ready only until _movementLoopAudioReadyUntil.
    /// </summary>
    private bool IsMovementLoopAudioWindowReady()
    {
        // A recorded saw stall keeps the window closed until a new pull start ends it.
        if (_sawStalled)
        {
            return false;
        }

        if (!UsesFiniteMovementLoopAudioWindow)
        {
            return true;
        }

        return Time.time < _movementLoopAudioReadyUntil;
    }

    /// <summary>
    /// Enters the stall only once, when both the stall cycle and pull start are enabled. A repeat
    /// call therefore cannot push the recovery time later. BeginPullStart refuses until now plus
    /// the dwell has passed.
    /// </summary>
    private void BeginSawStall(string reason)
    {
        if (!UsesSawStallCycle || !UsesPullStart || _sawStalled)
        {
            return;
        }

        _sawStalled = true;
        _sawStalledAt = Time.time;
        _sawStallRecoverAt = Time.time + SawStallDwellSeconds;

        SetChainsawPropSpinActive(false, "saw stalled: " + reason);

        if (IsServer)
        {
            SetMovementLoopAudioRequested(true, true);
        }

        LogInfo($"Saw stalled ({reason}); idle loop until pull start, dwell={SawStallDwellSeconds:F2}s.");
    }

    /// <summary>
    /// CompleteAction calls this whenever a pull start finishes. It does nothing when the saw is
    /// not stalled.
    /// </summary>
    private void EndSawStall(string reason)
    {
        if (!_sawStalled)
        {
            return;
        }

        _sawStalled = false;
        _sawStallRecoverAt = 0f;

        if (IsServer)
        {
            // The running cue restarts only if its audio window is still live.
            if (MovementLoopAudioCue != null && IsMovementLoopAudioWindowReady())
            {
                SetMovementLoopAudioRequested(true, true);
            }
        }

        LogInfo($"Saw stall ended ({reason}); running loop resumed.");
    }

    // The watchdog's tolerance past the dwell before it reclaims the recovery pull start.
    private static float SawStallRecoveryWatchdogGraceSeconds =>
        BundyPlugin.ModConfig?.SawStallRecoveryGraceSeconds?.Value ?? 1.5f;

    // While the stall is live past its dwell and no action owns Bundy, the owner
    // restarts the pull start outside the hunt loop.
    private void MaybeRecoverStalledSaw()
    {
        // The watchdog runs only on the owner, for a living Bundy, with a stall recorded and pull
        // start enabled.
        if (!_sawStalled || !UsesPullStart || !IsOwner || isEnemyDead)
        {
            return;
        }

        // It fires only after the dwell plus the grace have passed. Stalled at t=10 with a 2 s
        // dwell and the default 1.5 s grace, the earliest recovery is t=13.5.
        if (Time.time < _sawStallRecoverAt + SawStallRecoveryWatchdogGraceSeconds)
        {
            return;
        }

        // Root-moving states are waited out silently, without any log.
        if (_lungeActive || _finisherLungeActive || _pairedActionRootLockActive || IsTurnClipRootLockActive() || IsDropJumpActive())
        {
            return;
        }

        if (IsActionLocked())
        {
            // Limits the hold message to one line every 2 seconds.
            if (Time.time >= _nextSawStallHoldLogAt)
            {
                _nextSawStallHoldLogAt = Time.time + 2f;
                LogInfo($"Saw stall held: action={_actionKind} owns Bundy, "
                        + $"stalledFor={Time.time - _sawStalledAt:F1}s; pull start deferred until the action releases.");
            }

            return;
        }

        // BeginPullStart can still refuse, for instance during the dwell, so only a successful
        // restart is logged.
        if (BeginPullStart(GetCurrentHuntTarget()))
        {
            LogInfo($"Saw stall watchdog pull start: stalledFor={Time.time - _sawStalledAt:F1}s (recovered outside the hunt loop).");
        }
    }

    /// <summary>
    /// Opens a finite movement-loop audio window.
    /// Returns true when the window started, false when disabled.
    /// </summary>
    private bool TryStartMovementLoopAudioWindow(string reason)
    {
        if (!UsesFiniteMovementLoopAudioWindow)
        {
            return false;
        }

        BundyAudioCue? cue = MovementLoopAudioCue;
        if (cue == null)
        {
            return false;
        }

        // The window lasts as long as the cue's clip, or a fallback length (see
        // GetMovementLoopAudioWindowSeconds).
        float windowSeconds = GetMovementLoopAudioWindowSeconds(cue.Value);
        _movementLoopAudioReadyUntil = Time.time + windowSeconds;
        SetMovementLoopAudioRequested(true, true);
        LogInfo($"Movement loop audio window start: cue={cue.Value}, duration={windowSeconds:F2}s, reason={reason}.");
        return true;
    }

    /// <summary>
    /// A non-looping cue uses its first clip's real length when that is over 0.1 s. A looping cue,
    /// or a missing or tiny clip, uses the configured fallback, raised to at least 0.5 s (a
    /// fallback of 0.2 gives 0.5).
    /// </summary>
    private float GetMovementLoopAudioWindowSeconds(BundyAudioCue cue)
    {
        if (!MovementLoopAudioClipLoops)
        {
            AudioClip clip = BundyAudioCatalog.GetClip(cue, 0);
            if (clip != null && clip.length > 0.1f)
            {
                return clip.length;
            }
        }

        return Mathf.Max(0.5f, MovementLoopAudioWindowFallbackSeconds);
    }

    /// <summary>
    /// The single entry point for every action. It first tears down what the previous state left
    /// behind (saw contact, pursuit search, sprint, chain attack, stagger) and only then writes the
    /// new action's fields, so no stale flag survives into the new action.
    /// </summary>
    private void BeginTimedAction(ActionKind kind, PlayerControllerB target, float impactDelay, float recoverDelay, float hardEndDelay, double finisherGrabDelay = double.PositiveInfinity)
    {
        EndSawContact("new action");

        // Pursuit search owns Bundy only until a real action arrives.
        if (kind != ActionKind.None)
        {
            StopPursuitSearchIfActive();
        }

        // A running sprint is abandoned for the action that follows.
        if (kind != ActionKind.None && _sprintPhase != SprintPhase.None)
        {
            // A sprint that is still running and turns into an attack gets its own reason text.
            // Any other sprint is abandoned under the new action's name.
            AbandonSprint(kind == ActionKind.Attack && _sprintPhase == SprintPhase.Running
                ? "sprint arrival converted into the swing (#208)"
                : $"action started: {kind}");
        }

        ClearChainAttack();
        RestoreStaggerAnimatorSpeed();
        _staggerKnockdownActive = false;
        ReleaseStaggerAgentStop();
        _actionKind = kind;
        _actionTarget = target;
        _grabbedTarget = null;
        // Only a finisher has a grab step, so every other kind starts with grab already resolved.
        // An impact delay of zero or less starts impact resolved too.
        _actionGrabResolved = kind != ActionKind.Finisher;
        _actionImpactResolved = impactDelay <= 0f;
        _actionRecoverResolved = false;
        _actionStartedAt = Time.time;
        _dispatchingAttackImpactFallback = false;
        _chainsawWallImpactResolved = false;
        _finisherBloodVisualStarted = false;
        _finisherBloodVisualPlayedLocal = false;
        // A finisher's due dates run on its own monotonic clock (BundyFinisherTimeline).
        if (kind == ActionKind.Finisher)
        {
            // Finisher deadlines live on the timeline's own clock. A non-positive impact delay
            // never comes due, and recovery uses the recover delay, else the hard-end delay, but
            // at least 0.01 s. The float fallbacks are set to infinity so the non-finisher path
            // cannot fire.
            _finisherTimeline = BundyFinisherTimeline.Unpaired(
                FinisherClockNow(),
                impactDelay > 0f ? impactDelay : double.PositiveInfinity,
                Mathf.Max(0.01f, recoverDelay > 0f ? recoverDelay : hardEndDelay),
                finisherGrabDelay);
            _actionImpactFallbackAt = float.PositiveInfinity;
            _actionRecoverFallbackAt = float.PositiveInfinity;
        }
        else
        {
            // Started at t=5 with impact 0.4, recover 0 and hard end 1.2, the impact fallback
            // lands at 5.4 and the end at 6.2.
            _actionImpactFallbackAt = impactDelay > 0f ? Time.time + impactDelay : float.PositiveInfinity;
            _actionRecoverFallbackAt = recoverDelay > 0f ? Time.time + recoverDelay : Time.time + hardEndDelay;
        }
        // The movement loop stops when a real action starts, with two exceptions. A basic attack
        // keeps it until impact when that option is on and the loop is currently requested. In
        // finite-window mode the window decides instead.
        bool preserveBasicAttackMovementLoopAudio = kind == ActionKind.Attack
                                                    && KeepMovementLoopAudioUntilBasicAttackImpact
                                                    && _movementLoopAudioRequested;

        if (kind != ActionKind.None && !preserveBasicAttackMovementLoopAudio && !UsesFiniteMovementLoopAudioWindow)
        {
            SetMovementLoopAudioRequested(false, false);
        }
    }

    // ----- Finisher choreography (BundyFinisherTimeline) -----------------

    /// <summary>
    /// Recompute the finisher's due dates from an authored
    /// BundyPairedActionDefinition's duration.
    /// </summary>
    /// <param name="actionId">The paired action key; an unmapped key changes nothing.</param>
    /// <param name="bodyIndex">The victim's body index.</param>
    private void ConfigurePairedFinisherTiming(string actionId, int bodyIndex)
    {
        // An empty key, an unknown key or a null definition leaves the unpaired timeline in place.
        // The new timeline keeps the original start, so time that has already passed still counts
        // toward each milestone.
        if (string.IsNullOrEmpty(actionId) || !BundyPairedActionCatalog.TryGet(actionId, out BundyPairedActionDefinition definition) || definition == null)
        {
            return;
        }

        _finisherTimeline = BundyFinisherTimeline.FromCatalog(_finisherTimeline.Start, definition.duration, bodyIndex);
        LogDiagnostic($"Paired finisher timing '{actionId}': start={_finisherTimeline.Start:F3}, duration={_finisherTimeline.Duration:F2}s, "
            + $"bloodDelay={_finisherTimeline.BloodDelay:F2}s, killDelay={_finisherTimeline.KillDelay:F2}s, "
            + $"recoverDelay={_finisherTimeline.RecoverDelay:F2}s, grabDelay={_finisherTimeline.GrabDelay:F2}s.");
    }

    /// <summary>
    /// Per-frame deadline driver for every action except the finisher, which has its own path.
    /// </summary>
    private void UpdateActionFallbacks()
    {
        if (_actionKind == ActionKind.None)
        {
            return;
        }

        if (_actionKind == ActionKind.Finisher)
        {
            UpdateFinisherTimelineFallbacks();
            return;
        }

        if (!_actionImpactResolved && Time.time >= _actionImpactFallbackAt)
        {
            // An attack's late impact goes through the normal impact handler. The flag is raised
            // only for that call so the handler can tell it was reached by deadline. Other kinds
            // just mark impact resolved.
            if (_actionKind == ActionKind.Attack)
            {
                _dispatchingAttackImpactFallback = true;
                OnAttackImpact();
                _dispatchingAttackImpactFallback = false;
            }
            else
            {
                _actionImpactResolved = true;
            }
        }

        // Can run in the same frame as the impact fallback. An attack recovers through
        // OnAttackRecover, and any other kind completes outright.
        if (_actionRecoverResolved || Time.time < _actionRecoverFallbackAt)
        {
            return;
        }

        if (_actionKind == ActionKind.Attack)
        {
            OnAttackRecover();
        }
        else
        {
            CompleteAction("fallback end");
        }
    }

    /// <summary>
    /// The finisher-deadline driver (BundyFinisherTimeline): grab, blood, kill and
    /// recovery each come due from the timeline on its monotonic clock and resolve
    /// independently of one another.
    /// </summary>
    private void UpdateFinisherTimelineFallbacks()
    {
        double now = FinisherClockNow();

        // Grab is checked first. Each later check re-reads _actionKind because an earlier handler
        // may already have ended the finisher.
        if (!_actionGrabResolved && _finisherTimeline.IsDue(now, BundyFinisherMilestone.Grab))
        {
            OnFinisherGrab();
        }

        if (_actionKind == ActionKind.Finisher && !_finisherBloodVisualStarted
            && _finisherTimeline.IsDue(now, BundyFinisherMilestone.Blood))
        {
            // The blood victim falls back from the active finisher victim to the grabbed player,
            // then to the action target.
            PlayerControllerB victim = _activeFinisherVictim ?? _grabbedTarget ?? _actionTarget;
            TryStartFinisherBlood(victim);
        }

        if (_actionKind == ActionKind.Finisher && !_actionImpactResolved
            && _finisherTimeline.IsDue(now, BundyFinisherMilestone.Kill))
        {
            OnFinisherImpact();
        }

        if (_actionKind == ActionKind.Finisher && !_actionRecoverResolved
            && _finisherTimeline.IsDue(now, BundyFinisherMilestone.Recover))
        {
            OnFinisherEnd();
        }
    }

    private bool IsActionLocked()
    {
        return _actionKind != ActionKind.None;
    }

    /// <summary>
    /// The kind and the post-walk decision are captured before the finally block clears
    /// _actionKind, so the checks below still know what just ended.
    /// </summary>
    private void CompleteAction(string reason)
    {
        ActionKind completedKind = _actionKind;
        bool wasBasicAttack = completedKind == ActionKind.Attack;
        bool applyPostBasicAttackWalk = wasBasicAttack && PostBasicAttackWalkSeconds > 0f;
        LogInfo($"Action complete: {completedKind}; reason={reason}.");
        try
        {
        // Finisher-specific release runs before the generic victim cleanup below it.
        if (completedKind == ActionKind.Finisher)
        {
            ReleaseActivePairedFinisher(_activeFinisherVictim ?? _grabbedTarget ?? _actionTarget, reason);
            ReleaseFinisherSnapshotServer("action cleanup: " + reason);
        }

        BundyVictimInteractionsBridge.EndForBundy(this, "Bundy action cleanup: " + reason);

        // Every locally held victim lock is released when the owning action ends.
        BundyVictimInteractionsBridge.ClearLocksHeldBy(this);

        BundyFinisherCollisionSuppressor.RestoreAllForBundy(this, "Bundy action cleanup: " + reason);
        EndFinisherGoreBloodFX("Bundy action cleanup: " + reason);

        EndSawCuttingLocal($"Bundy action cleanup: {reason}", true);
        ResetActionPropVisibility();
        }
        catch (Exception ex)
        {
            // A cleanup throw must never strand the action half-torn-down;
            // the state resets below still run in finally.
            LogWarning($"Action cleanup exception during {reason}: {ex}");
        }
        finally
        {
        _actionKind = ActionKind.None;
        _attackPhase = AttackPhase.None;
        ClearChainAttack();
        _lungeActive = false;
        _finisherLungeActive = false;
        _hasForcedCriticalApproachForward = false;
        _forcedCriticalApproachForward = Vector3.zero;
        ClearLungeAim();
        _actionTarget = null;
        _grabbedTarget = null;
        _actionGrabResolved = false;
        _actionImpactResolved = false;
        _actionRecoverResolved = false;
        _activeAttackIndex = -1;
        _activeAttackCountsAsGrab = false;
        _activeBasicVictim = null;
        _sprintArrivalAttackActive = false;
        _dispatchingAttackImpactFallback = false;
        _attackActiveWindowStartAt = 0f;
        _attackActiveWindowEndAt = 0f;
        _attackHitConfirmed = false;
        _chainsawWallImpactResolved = false;
        _hasLastAttackContactPoint = false;
        ClearChainsawBladeHitboxWindow("action cleanup: " + reason);
        EndSawContact(reason);
        ClearBasicAttackContactLatch();
        _activeFinisherVictim = null;
        _activeFinisherEntryIndex = -1;
        _activeFinisherBodyIndex = -1;
        _activeFinisherVictimPaired = false;
        _activeChainsawFinisherUsesInteractions = false;
        _finisherBloodVisualStarted = false;
        _finisherBloodVisualPlayedLocal = false;
        _activePairedActionId = null;
        ClearPairedActionRootLock();
        // After a pull start Bundy may attack at once, and every other action waits the full
        // cooldown.
        _nextAttackAllowedAt = completedKind == ActionKind.PullStart
            ? Time.time
            : Time.time + AttackCooldown;

        if (completedKind == ActionKind.PullStart)
        {
            // A finished pull start ends any stall, whatever ended it, fallback included.
            EndSawStall(reason);
        }

        if (completedKind == ActionKind.DoorSaw)
        {
            // Only a door cut resets the movement-progress tracker.
            ResetMovementProgressTracker();
        }

        if (applyPostBasicAttackWalk)
        {
            _postBasicAttackWalkUntil = Time.time + PostBasicAttackWalkSeconds;

            EnforcePostBasicAttackCalmWindow();
            ClearObservedVelocityIdleDemotionState();
            LogInfo($"BundyPostAttackWalk started: duration={PostBasicAttackWalkSeconds:F2}s, reason={reason}.");
        }

        // The finisher vocal is skipped when the rig has captured Bundy.
        if (completedKind == ActionKind.Finisher && !_rigCaptured)
        {
            QueueVocal(BundyAudioCue.FinisherVocal, 1f, "finisher complete");
        }

        if (completedKind == ActionKind.Stagger)
        {
            RestoreStaggerAnimatorSpeed();
            _staggerKnockdownActive = false;
        }

        ReleaseStaggerAgentStop();

        EndStunHold(reason);

        MaintainReactionSuppressionMirror();

        // Records which action ended last and when.
        _lastActionExitKind = completedKind;
        _lastActionExitAt = Time.time;

        OnActionCompletedForSprint(completedKind);

        ResumeMovementAfterAction();
        }
    }

    /// <summary>
    /// Undoes only an agent stop that the stagger applied itself. The isActiveAndEnabled and
    /// isOnNavMesh checks keep it from setting isStopped on an agent that is not active on the
    /// NavMesh.
    /// </summary>
    private void ReleaseStaggerAgentStop()
    {
        if (!_staggerAgentStopApplied)
        {
            return;
        }

        _staggerAgentStopApplied = false;

        if (agent != null && agent.isActiveAndEnabled && agent.isOnNavMesh)
        {
            agent.isStopped = false;
        }
    }

    /// <summary>
    /// Applied locally first, then sent to clients when running as server.
    /// </summary>
    private void ShowFinisherProp(int bodyIndex)
    {
        SetFinisherPropVisibilityLocal(bodyIndex, true);
        if (IsServer)
        {
            SetFinisherPropVisibilityClientRpc(bodyIndex, true);
        }
    }

    /// <summary>
    /// Same pattern as ShowFinisherProp: reset locally, then tell clients when running as server.
    /// </summary>
    private void ResetActionPropVisibility()
    {
        ResetActionPropVisibilityLocal();
        if (IsServer)
        {
            ResetActionPropsClientRpc();
        }
    }

    [ClientRpc]
    public void SetFinisherPropVisibilityClientRpc(int bodyIndex, bool visible)
    {
        SetFinisherPropVisibilityLocal(bodyIndex, visible);
    }

    [ClientRpc]
    public void ResetActionPropsClientRpc()
    {
        ResetActionPropVisibilityLocal();
    }

    /// <summary>
    /// Picks the first candidate within range: the current action target, then the hunt target,
    /// then the closest living player. Either of the first two must also be a reachable hunt
    /// target.
    /// </summary>
    private PlayerControllerB ResolveActionTarget(float range)
    {
        if (IsReachableHuntTarget(_actionTarget) && Vector3.Distance(transform.position, _actionTarget.transform.position) <= range)
        {
            return _actionTarget;
        }

        PlayerControllerB huntTarget = GetCurrentHuntTarget();
        if (IsReachableHuntTarget(huntTarget) && Vector3.Distance(transform.position, huntTarget.transform.position) <= range)
        {
            return huntTarget;
        }

        return FindClosestLivingPlayer(range);
    }

    /// <summary>
    /// A grab attack searches the locked target out to range+1.5. Physical-contact mode uses blade
    /// geometry only. Otherwise any target within range+0.75 counts.
    /// </summary>
    private PlayerControllerB ResolveBasicAttackImpactTarget()
    {
        if (_activeAttackCountsAsGrab)
        {
            return ResolveLockedActionTarget(BasicAttackRange + 1.5f);
        }

        if (RequiresPhysicalBasicAttackContact)
        {
            return ResolvePhysicalBasicAttackContactTarget();
        }

        return ResolveActionTarget(BasicAttackRange + 0.75f);
    }

    /// <summary>
    /// Tries contact sources in order: a latched contact, the active blade hitbox, the runtime
    /// chainsaw bounds, then a swept sphere. The first source that applies decides the result, even
    /// when it finds nobody.
    /// </summary>
    private PlayerControllerB ResolvePhysicalBasicAttackContactTarget()
    {
        if (TryGetLatchedBasicAttackContactTarget(out PlayerControllerB latched))
        {
            return latched;
        }

        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null)
        {
            return null;
        }

        if (_chainsawBladeHitbox != null && _chainsawBladeHitbox.IsWindowActive)
        {
            // While the blade hitbox window is active, the swept blade segment is the only fence;
            // no broad fallback is used.
            if (_chainsawBladeHitbox.TryResolveContact(players, out PlayerControllerB bladeVictim, out Vector3 bladePoint, out float bladeDistance, out Bounds bladeBounds, out Vector3 bladeContactPoint, out Vector3 bladeContactTangent))
            {
                if (ShouldLog(BundyLogCategory.Combat, 2))
                {
                    LogDiagnostic(
                        BundyLogCategory.Combat,
                        2,
                        $"BundyBladeHitboxContact hit={(bladeVictim != null ? PlayerLabel(bladeVictim) : "<none>")}, "
                        + $"distance={bladeDistance:F2}, point={FormatVector(bladePoint)}, "
                        + $"boundsCenter={FormatVector(bladeBounds.center)}, boundsSize={FormatVector(bladeBounds.size)}.");
                }

                // The victim and point are kept in the saw-contact fields as well as returned.
                _sawBladeContactVictim = bladeVictim;
                _sawBladeContactPoint = bladePoint;
                return bladeVictim;
            }

            LogDiagnostic(BundyLogCategory.Combat, 2,
                $"BundyBladeHitboxContact hit=<none>, reason=active blade hitbox had no usable geometry; broad fallback suppressed.");
            return null;
        }

        Transform runtimeChainsawProp = GetRuntimeChainsawProp();
        Vector3 contactPoint = transform.position
                               + Vector3.up * BasicAttackContactVerticalOffset
                               + transform.forward * BasicAttackContactForwardOffset;
        float contactRadius = BasicAttackContactRadius;

        // Once the chainsaw bounds test applies, its result is final, even a miss with a null
        // victim. The sweep below then never runs. On a miss the bounds center is used only for
        // the debug output.
        if (TryFindClosestPlayerTouchingRuntimeChainsaw(players, contactRadius, out PlayerControllerB chainsawVictim, out float chainsawDistance, out Vector3 chainsawContactPoint, out Bounds chainsawBounds))
        {
            contactPoint = chainsawVictim != null ? chainsawContactPoint : chainsawBounds.center;
            if (DebugLogs)
            {
                string propForward = runtimeChainsawProp != null ? FormatVector(runtimeChainsawProp.forward) : "<n/a>";
                string propUp = runtimeChainsawProp != null ? FormatVector(runtimeChainsawProp.up) : "<n/a>";
                LogDiagnostic(
                    "BundyAttackChainsawProp "
                    + $"chainsawBoundsCenter={FormatVector(chainsawBounds.center)}, "
                    + $"chainsawBoundsExtents={FormatVector(chainsawBounds.extents)}, "
                    + $"rootFwd={FormatVector(transform.forward)}, "
                    + $"propFwd={propForward}, "
                    + $"propUp={propUp}, "
                    + $"attackForwardOffset={BasicAttackContactForwardOffset}, verticalOffset={BasicAttackContactVerticalOffset}, "
                    + $"contactPoint={FormatVector(contactPoint)}, contactRadius={contactRadius:F2}, "
                    + $"rendererContact={(chainsawVictim != null)}, contactDistance={chainsawDistance:F2}.");
                Debug.DrawRay(contactPoint, Vector3.up * 0.35f, chainsawVictim != null ? Color.red : Color.yellow, 0.2f, false);

                if (chainsawVictim == null)
                {
                    LogAnimEvent(
                        "OnAttackImpact",
                        $"physical chainsaw contact miss; runtimeSawBounds center={FormatVector(chainsawBounds.center)}, "
                        + $"size={FormatVector(chainsawBounds.size)}, radius={contactRadius:F2}");
                }
            }

            _sawBladeContactVictim = chainsawVictim;
            _sawBladeContactPoint = chainsawContactPoint;
            return chainsawVictim;
        }

        // Without bounds contact, the sweep centers on the prop's position pushed along the prop's
        // forward axis.
        if (runtimeChainsawProp != null)
        {
            contactPoint = runtimeChainsawProp.position + runtimeChainsawProp.forward * BasicAttackContactForwardOffset;
        }

        // Sweeps from the previous call's contact point to the current one, so a fast swing cannot
        // pass through a player between two checks. The first call sweeps zero length, and
        // CompleteAction clears the stored point.
        Vector3 sweepStart = _hasLastAttackContactPoint ? _lastAttackContactPoint : contactPoint;
        _lastAttackContactPoint = contactPoint;
        _hasLastAttackContactPoint = true;

        // The closest player touched anywhere along the segment wins, and null means a miss.
        PlayerControllerB victim = FindClosestPlayerAlongAttackSweep(players, sweepStart, contactPoint, contactRadius, out float contactDistance);
        if (DebugLogs)
        {
            Debug.DrawLine(sweepStart, contactPoint, victim != null ? Color.red : Color.yellow, 0.2f, false);
            Debug.DrawRay(contactPoint, Vector3.up * 0.35f, victim != null ? Color.red : Color.yellow, 0.2f, false);
        }

        if (victim == null && DebugLogs)
        {
            LogAnimEvent(
                "OnAttackImpact",
                $"physical chainsaw contact miss; center={FormatVector(contactPoint)}, radius={contactRadius:F2}, "
                + $"propBased={(runtimeChainsawProp != null)}");
        }

        return victim;
    }
}
