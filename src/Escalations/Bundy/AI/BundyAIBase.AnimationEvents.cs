/*
 * Runs the knockdown stagger as a phase machine (None, Fall, Down, GetUp) driven by the animator's
 * normalized time. It also holds the animation-event handlers for basic attacks, finishers and
 * footsteps. During a knockdown the server rolls a random hold length and sends it to clients by
 * RPC. Exiting clears all phase state, grants immunity, resets the stagger bar and may queue a
 * recovery taunt. Attack and finisher events check _actionKind and per-action resolved flags so
 * each event settles at most once per action. The server confirms a finisher kill with a coroutine
 * that re-sends the kill RPC and, if needed, applies damage directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Escalations.Bundy.AI;

public abstract partial class BundyAIBase : EnemyAI
{
    /// <summary>
    /// Each call moves the knockdown forward from the current state's normalized time. The first
    /// call with phase None switches to Fall, so no separate entry call is needed. Fall hands over
    /// to Down, Down to GetUp after the hold time, and GetUp ends the knockdown.
    /// </summary>
    private void UpdateKnockdownPhases(AnimatorStateInfo state)
    {
        float animationProgress = state.normalizedTime;
        if (_knockdownPhase == KnockdownPhase.None)
            _knockdownPhase = KnockdownPhase.Fall;

        switch (_knockdownPhase)
        {
            case KnockdownPhase.Fall:
                // The ground-pose check comes before the slowdown check. A frame whose progress
                // jumps past both thresholds therefore goes straight to Down and skips the impact
                // slowdown.
                if (animationProgress >= KnockdownDownPoseNormalizedTime)
                {
                    // The fall animation reaches the ground before it finishes; hold the
                    // down pose from there.
                    BeginKnockdownDownPhase("fall reached ground pose");
                }
                else if (animationProgress >= StaggerKnockdownSlowdownStartFraction)
                {
                    SetStaggerAnimatorSpeed(StaggerKnockdownImpactSlowdown);
                }

                break;

            case KnockdownPhase.Down:
                // Once the authored pose is on its final frame, freeze it.
                SetStaggerAnimatorSpeed(animationProgress >= KnockdownDownPoseNormalizedTime + KnockdownHoldMaxCreepNormalizedTime ? 0.0f : KnockdownHoldAnimatorSpeed);
                // While the rig is captured the hold never times out. Otherwise the deadline
                // counts from the Down entry time: entering at t=10 with a 3 s hold starts GetUp
                // on the first call at or after t=13.
                if (!_rigCaptured && Time.time >= _knockdownDownEnteredAt + CurrentKnockdownHoldSeconds())
                    BeginKnockdownGetUpPhase();
                break;

            case KnockdownPhase.GetUp:
                // A captured rig freezes the get-up at speed 0, and the exit check also needs the
                // rig released, so a capture during GetUp pauses it until release.
                SetStaggerAnimatorSpeed(_rigCaptured ? 0.0f : KnockdownGetUpAnimatorSpeed);
                if (!_rigCaptured && animationProgress >= KnockdownGetUpCompleteNormalizedTime)
                    ExitStaggerKnockdown("get-up complete");
                break;
        }
    }

    /// <summary>
    /// Stamps the Down entry time that the hold deadline and the held-for logs measure from. Only
    /// the server, and only when the rig is not captured, plays the scream, rolls a hold and sends
    /// it to clients. Other peers use their current override, or the minimum hold, until that RPC
    /// arrives.
    /// </summary>
    private void BeginKnockdownDownPhase(string reason)
    {
        _knockdownPhase = KnockdownPhase.Down;
        _knockdownDownEnteredAt = Time.time;
        SetStaggerAnimatorSpeed(KnockdownHoldAnimatorSpeed);
        if (IsServer && !_rigCaptured)
        {
            PlayKnockdownScream();
            // The roll is stored locally before the RPC, so the server's own hold and the log line
            // below already use the new value.
            _knockdownHoldOverrideSeconds = UnityEngine.Random.Range(KnockdownHoldMinSeconds, KnockdownHoldMaxSeconds);
            SetKnockdownHoldClientRpc(_knockdownHoldOverrideSeconds);
        }

        LogInfo(BundyLogCategory.Combat, 1, $"[BundyKnockdown] hold-begin holdSeconds={CurrentKnockdownHoldSeconds():F2} " +
                  $"captured={_rigCaptured} " +
                  $"reason={reason} sinceKnockdown={Time.time - _staggerKnockdownStartedAt:F2}s");
    }

    private void PlayKnockdownScream()
    {
        // The previous scream index is passed to the picker and replaced only when a clip is
        // found. A negative result means there is no clip, so nothing plays and the stored index
        // is kept.
        int audioIndex = BundyAudioCatalog.PickIndex(BundyAudioCue.KnockdownScream, _lastKnockdownScreamIndex);
        if (audioIndex < 0)
            return;

        _lastKnockdownScreamIndex = audioIndex;
        PlayBundyAudio(
            BundyAudioCue.KnockdownScream,
            audioIndex,
            VoiceAudioVolume * UnityEngine.Random.Range(PunchAudioVolume, 1.05f),
            1f);
    }

    /// <summary>
    /// heldSeconds is read before the phase changes so the log reports the real time spent in Down.
    /// Only the server plays the recover cue; -1 passes no previous index to the picker.
    /// </summary>
    private void BeginKnockdownGetUpPhase()
    {
        float heldSeconds = Time.time - _knockdownDownEnteredAt;
        _knockdownPhase = KnockdownPhase.GetUp;
        SetStaggerAnimatorSpeed(KnockdownGetUpAnimatorSpeed);
        if (IsServer)
        {
            int recoverIndex = BundyAudioCatalog.PickIndex(BundyAudioCue.KnockdownRecover, -1);
            if (recoverIndex >= 0)
            {
                PlayBundyAudio(
                    BundyAudioCue.KnockdownRecover,
                    recoverIndex,
                    VoiceAudioVolume * UnityEngine.Random.Range(PunchAudioVolume, 1.05f),
                    1f);
            }
        }
        LogInfo(BundyLogCategory.Combat, 1, $"[BundyKnockdown] getup-begin heldFor={heldSeconds:F2}s " +
                  $"target={CurrentKnockdownHoldSeconds():F2}s " +
                  $"getUpSpeed={KnockdownGetUpAnimatorSpeed:F2}");
    }

    /// <summary>
    /// Handles a new knockdown hit that lands while a knockdown is already running. The cooldown,
    /// start time, state-seen flag and recovery-taunt arming are refreshed in every uncaptured
    /// case, even when the hit is absorbed in None or Fall. Down and GetUp both restart the hold.
    /// </summary>
    private void RestartKnockdownHold(int force)
    {
        if (_rigCaptured)
            return;

        _nextStaggerAllowedAt = Time.time + StaggerCooldownSeconds;
        _staggerKnockdownStartedAt = Time.time;
        _staggerKnockdownStateSeen = true;
        _knockdownRecoveryTauntArmed = true;
        switch (_knockdownPhase)
        {
            case KnockdownPhase.Down:
                // Clearing the override to -1 drops the hold back to the minimum until a new value
                // is rolled. The server rolls it at once; other peers get it through the RPC.
                _knockdownHoldOverrideSeconds = -1.0f;
                BeginKnockdownDownPhase($"knockdown restart during hold (force={force})");
                break;

            case KnockdownPhase.GetUp:
                // A state hash of 0 counts as unknown, so the animator is not rewound to the
                // ground pose. The phase still switches to Down.
                if (creatureAnimator != null && _knockdownStateHash != 0)
                    creatureAnimator.Play(_knockdownStateHash, 0, KnockdownDownPoseNormalizedTime);
                _knockdownHoldOverrideSeconds = -1.0f;
                BeginKnockdownDownPhase($"knockdown restart during get-up (force={force})");
                break;

            default:
                if (DebugLogs)
                    LogInfo($"[BundyStagger] decision=knockdown-restart-absorbed phase={_knockdownPhase} force={force}");
                break;
        }

        // Only the owner wipes its stranger knowledge. It does this after every uncaptured
        // restart, including an absorbed one.
        if (IsOwner)
            WipeStrangerKnowledgeAfterKnockdown();
    }

    /// <summary>
    /// Owner-only, during a stagger action. It keeps the fallback recovery time at least the lead
    /// time ahead of now, so that fallback cannot end the action mid-knockdown. It only ever pushes
    /// the time later: with the fallback at 5.0, now at 4.8 and a 0.5 lead, it becomes 5.3, while a
    /// fallback already at 6.0 stays unchanged.
    /// </summary>
    private void MaintainKnockdownActionWindow()
    {
        if (!IsOwner || _actionKind != ActionKind.Stagger)
            return;

        float candidateRecoverAt = Time.time + KnockdownActionWindowLeadSeconds;
        if (_actionRecoverFallbackAt < candidateRecoverAt)
            _actionRecoverFallbackAt = candidateRecoverAt;
    }

    /// <summary>
    /// Any override that is not positive, such as the -1 used after a reset or a 0, falls back to
    /// the minimum hold.
    /// </summary>
    private float CurrentKnockdownHoldSeconds() =>
        _knockdownHoldOverrideSeconds > 0.0f
            ? _knockdownHoldOverrideSeconds
            : KnockdownHoldMinSeconds;

    /// <summary>
    /// Runs on clients, including a host. The received value is clamped to the minimum-to-maximum
    /// hold range before it is stored.
    /// </summary>
    [ClientRpc]
    private void SetKnockdownHoldClientRpc(float holdSeconds)
    {
        _knockdownHoldOverrideSeconds = Mathf.Clamp(holdSeconds, KnockdownHoldMinSeconds, KnockdownHoldMaxSeconds);
    }

    private void ExitStaggerKnockdown(string reason)
    {
        // Whether the knockdown was active is read before the flag is cleared, because the
        // fallback pull-in below depends on it.
        bool wasActive = _staggerKnockdownActive;
        RestoreStaggerAnimatorSpeed();
        _staggerKnockdownActive = false;
        FinishKnockdownExit(reason);

        // When an active knockdown ends during the owner's stagger action, a still-pending
        // fallback recovery time is pulled in to now so the action can end at once instead of
        // waiting.
        if (wasActive && IsOwner && _actionKind == ActionKind.Stagger && _actionRecoverFallbackAt > Time.time)
            _actionRecoverFallbackAt = Time.time;
    }

    /// <summary>
    /// Resets every phase field even when no phase was active, so a repeated call is mostly
    /// harmless. In that case the held time is 0 and no immunity or stagger-bar reset happens. The
    /// root pin always ends, and a recovery taunt is queued at most once per arming, and only while
    /// the enemy is alive.
    /// </summary>
    private void FinishKnockdownExit(string reason)
    {
        // NegativeInfinity marks that Down was never entered, and the held time falls back to 0 in
        // that case.
        float heldSeconds = (_knockdownPhase == KnockdownPhase.Down ||
                             _knockdownPhase == KnockdownPhase.GetUp) &&
                            !float.IsNegativeInfinity(_knockdownDownEnteredAt)
            ? Time.time - _knockdownDownEnteredAt
            : 0.0f;
        KnockdownPhase releasedPhase = _knockdownPhase;
        _knockdownPhase = KnockdownPhase.None;
        _knockdownHoldOverrideSeconds = -1.0f;
        _knockdownDownEnteredAt = float.NegativeInfinity;
        EndKnockdownRootPin(reason);

        if (releasedPhase != KnockdownPhase.None)
        {
            _knockdownImmunityUntil = Time.time + KnockdownImmunitySeconds;
            ResetStaggerBar();
            LogInfo(BundyLogCategory.Combat, 1, $"[BundyKnockdown] release reason={reason} " +
                      $"endedPhase={releasedPhase} " +
                      $"downFor={heldSeconds:F2}s total={Time.time - _staggerKnockdownStartedAt:F2}s " +
                      $"immuneFor={KnockdownImmunitySeconds:F0}s staggerBar={_staggerBar:F0}");
        }

        if (_knockdownRecoveryTauntArmed)
        {
            _knockdownRecoveryTauntArmed = false;
            if (!isEnemyDead)
                QueueKnockdownRecoveryTaunt();
        }
    }

    private void SetStaggerAnimatorSpeed(float speed)
    {
        if (creatureAnimator == null)
            return;

        creatureAnimator.speed = speed;
        // The flag is set for any speed not approximately 1, including a full freeze at 0. This
        // lets RestoreStaggerAnimatorSpeed skip animators it never slowed.
        _staggerAnimatorSlowdownActive = !Mathf.Approximately(speed, 1.0f);
    }

    /// <summary>
    /// Owner-only. It needs a knockdown state to have been seen and taunts plus basic actions
    /// enabled, and it is rate-limited by its own cooldown. It sets the pending-taunt flag that
    /// TryPlayPendingTaunt consumes, and can also arm a sprint to follow the taunt.
    /// </summary>
    private void QueueKnockdownRecoveryTaunt()
    {
        if (!IsOwner || !_staggerKnockdownStateSeen ||
            !TauntsEnabled || !BasicActionsEnabled)
            return;

        if (Time.time < _nextKnockdownRecoveryTauntAt)
            return;

        // The cooldown is set only when a taunt is actually queued, so refused attempts do not
        // push it back.
        _nextKnockdownRecoveryTauntAt = Time.time + KnockdownRecoveryTauntCooldownSeconds;
        _tauntPending = true;
        _sprintPendingFromTaunt = UsesOverheadSprint && SprintAfterKnockdownTauntEnabled;
        LogInfo($"Taunt queued: knockdown recovery.{(_sprintPendingFromTaunt ? " Sprint armed." : string.Empty)}");
    }

    private void RestoreStaggerAnimatorSpeed()
    {
        if (creatureAnimator != null && _staggerAnimatorSlowdownActive)
        {
            creatureAnimator.speed = 1.0f;
        }
        // The flag is cleared even when the animator is null, so a stale slowdown flag cannot
        // survive.
        _staggerAnimatorSlowdownActive = false;
    }

    private bool TryPlayPendingTaunt()
    {
        // When this refuses, the pending flag stays set, so the taunt can still play once taunts
        // are enabled and an animator exists.
        if (!_tauntPending || !TauntsEnabled || !BasicActionsEnabled || creatureAnimator == null)
        {
            return false;
        }

        // The flag is cleared before the emote plays, so one queued taunt plays once.
        _tauntPending = false;
        PlayEmote(TauntEmoteIndex);
        LogInfo("Taunt: playing Taunt_Stomp (first attack / kill).");
        return true;
    }

    /// <summary>
    /// Pairs an Int parameter set with a one-shot trigger fire.
    /// </summary>
    protected void SetAnimatorIntegerThenTrigger(string integerParameterName, int value, string triggerParameterName)
    {
        SetAnimatorInteger(integerParameterName, value);
        SetAnimatorTrigger(triggerParameterName);
    }

    /// <summary>
    /// Fires a one-shot trigger without touching any Int parameter alongside it.
    /// </summary>
    protected void SetAnimatorTriggerOnly(string triggerParameterName)
    {
        SetAnimatorTrigger(triggerParameterName);
    }

    /// <summary>
    /// Default no-repeat random pick across <see cref="FinisherBodyCount"/> bodies.
    /// </summary>
    protected virtual int SelectFinisherBodyIndex(int lastBodyIndex)
    {
        // Raising the count to at least 1 gives the picker a non-empty range even when
        // FinisherBodyCount is 0 or negative.
        int bodyCount = Mathf.Max(1, FinisherBodyCount);
        return PickNoRepeatIndex(bodyCount, lastBodyIndex);
    }

    /// <summary>Paired-animation entry index within the chosen body. Plain bodies
    /// return 0.</summary>
    protected virtual int SelectFinisherEntryIndex(int bodyIndex) => 0;

    /// <summary>
    /// Start the victim-body half of a two-body finisher. Returns whether this
    /// finisher claimed the victim for its paired animation.
    /// </summary>
    protected virtual bool TryBeginPairedFinisher(
        GameNetcodeStuff.PlayerControllerB victim,
        int entryIndex,
        int bodyIndex) => false;

    /// <summary>
    /// Readiness condition for this exact victim, selected body and paired entry.
    /// </summary>
    protected virtual bool IsPairedFinisherVictimReady(
        GameNetcodeStuff.PlayerControllerB victim,
        int entryIndex,
        int bodyIndex) => true;

    /// <summary>
    /// Release a paired body's victim claim once the victim half of that finisher is over.
    /// </summary>
    protected virtual void ReleasePairedFinisher(GameNetcodeStuff.PlayerControllerB victim, int entryIndex, int bodyIndex, string reason) { }

    /// <summary>
    /// Whether the resolved victim's paired presentation is running on this peer.
    /// The base returns the paired flag.
    /// </summary>
    protected virtual bool IsPairedFinisherVictimActive(GameNetcodeStuff.PlayerControllerB victim) =>
        _activeFinisherVictimPaired;

    /// <summary>
    /// Overridable tuning hooks. The base versions return the given range, or the fallback impact
    /// and recover delays whatever the attack index.
    /// </summary>
    protected virtual float GetBasicAttackStartRange(float baseRange) => baseRange;

    protected virtual float GetBasicAttackImpactDelay(int attackIndex) => AttackImpactFallbackSeconds;

    protected virtual float GetBasicAttackRecoverDelay(int attackIndex) => AttackRecoverFallbackSeconds;

    /// <summary>
    /// The base does nothing; subclasses that have a pull-start animation play it here.
    /// </summary>
    protected virtual void PlayPullStartAnimation()
    {
    }

    /// <summary>
    /// Animation event hook for the basic attack impact. Opens the active window and
    /// resolves the hit or miss.
    /// </summary>
    public void OnAttackImpact()
    {
        // Ignored once the attack has hit or its impact has been resolved, so the animation event
        // and the fallback timer cannot both land the same attack.
        if (_actionKind != ActionKind.Attack || _attackHitConfirmed || _actionImpactResolved)
            return;

        // The fallback timer calls this same handler; the flag only chooses the label used in
        // damage logs and miss reasons.
        string damageSource = _dispatchingAttackImpactFallback ? "fallback timer" : "AnimationEvent";
        // A physical-contact attack whose event arrives after its active window closed, with no
        // latched contact, misses at once. The active window is not reopened in that case.
        if (RequiresPhysicalBasicAttackContact &&
            !_activeAttackCountsAsGrab &&
            Time.time > _attackActiveWindowEndAt &&
            !TryGetLatchedBasicAttackContactTarget(out _))
        {
            FinalizeAttackMiss(damageSource + ": late impact event", Time.time - _actionStartedAt);
            return;
        }

        EnterAttackPhase(AttackPhase.Active, damageSource);
        UpdateChainsawBladeHitboxWindow();

        // Grabs and attacks that do not need physical contact resolve right now, and a miss is
        // final immediately.
        if (_activeAttackCountsAsGrab || !RequiresPhysicalBasicAttackContact)
        {
            ResolveBasicAttackImpact(damageSource, finalizeMissImmediately: true);
            return;
        }

        // For physical-contact attacks, no contact yet is not a miss. The active window stays open
        // and the miss is not finalized here.
        if (ResolveBasicAttackImpact(damageSource, finalizeMissImmediately: false))
            return;

        if (DebugLogs)
            LogAnimEvent(nameof(OnAttackImpact), $"active window opened without contact; phase={_attackPhase}, remaining={Mathf.Max(0.0f, _attackActiveWindowEndAt - Time.time):F2}s");
    }

    /// <summary>
    /// Returns true only when a hit lands. Most failures finalize a miss only when
    /// finalizeMissImmediately is set. The movement-loop-audio check is the exception: it finalizes
    /// a miss either way.
    /// </summary>
    private bool ResolveBasicAttackImpact(string damageSource, bool finalizeMissImmediately)
    {
        if (_actionKind != ActionKind.Attack || _attackHitConfirmed || _actionImpactResolved)
            return false;

        float impactElapsed = Time.time - _actionStartedAt;
        if (RequiresActiveMovementLoopAudioForAttacks && !IsMovementLoopAudioWindowReady())
        {
            FinalizeAttackMiss(damageSource + ": movement-loop audio expired", impactElapsed);
            return false;
        }

        // Once the damage collider has closed, a blade that remains overlapping
        // enabled collider space is stale. Never promote it into a latched hit.
        if (RequiresPhysicalBasicAttackContact &&
            !_activeAttackCountsAsGrab &&
            Time.time > _attackActiveWindowEndAt &&
            !TryGetLatchedBasicAttackContactTarget(out _))
        {
            if (finalizeMissImmediately)
                FinalizeAttackMiss(damageSource + ": late physical impact", impactElapsed);
            return false;
        }

        PlayerControllerB victim = ResolveBasicAttackImpactTarget();
        bool latchedContactImpact = IsLatchedBasicAttackContactTarget(victim);
        // Reach checks measure root to root and apply only to physical-contact attacks that are
        // not grabs.
        if (victim != null && RequiresPhysicalBasicAttackContact && !_activeAttackCountsAsGrab)
        {
            float maximumPhysicalReach = MaxPhysicalBasicAttackRootReach;
            // A latched blade contact gets the wider latched reach; anything beyond it
            // is still rejected.
            float acceptanceReach = latchedContactImpact ? MaxLatchedPhysicalBasicAttackRootReach : maximumPhysicalReach;
            float victimDistance = Vector3.Distance(transform.position, victim.transform.position);
            // Example: with a root reach of 2 m and a latched reach of 3 m, a victim at 2.5 m is
            // rejected unless the contact was latched, and one at 3.5 m is always rejected.
            if (victimDistance > acceptanceReach)
            {
                LogAnimEvent(
                    nameof(OnAttackImpact),
                    $"rejected far victim {PlayerLabel(victim)}: {victimDistance:F2}m > reach {acceptanceReach:F2}m; " +
                    $"latchedBladeContact={latchedContactImpact}");
                victim = null;
            }
            else if (latchedContactImpact && victimDistance > maximumPhysicalReach)
            {
                LogAnimEvent(
                    nameof(OnAttackImpact),
                    $"accepted latched blade contact beyond root reach {PlayerLabel(victim)}: " +
                    $"{victimDistance:F2}m > rootReach {maximumPhysicalReach:F2}m <= latchedReach {acceptanceReach:F2}m; " +
                    "runtime-saw-contact=true");
            }
        }

        if (victim == null)
        {
            if (finalizeMissImmediately)
                FinalizeAttackMiss(damageSource, impactElapsed);
            return false;
        }

        // Both flags are set before any effect runs, so a re-entrant impact event returns early
        // instead of landing twice.
        _attackHitConfirmed = true;
        _actionImpactResolved = true;
        ClearChainsawBladeHitboxWindow($"impact resolved: {damageSource}");
        // A latched blade reports its stored contact distance rather than the
        // current one.
        float victimDistanceForFallback = latchedContactImpact
            ? _latchedBasicAttackRootDistance
            : Vector3.Distance(transform.position, victim.transform.position);
        // The impact position is taken before damage and knockback move the victim.
        Vector3 impactPosition = victim.transform.position;

        // Direction is flattened to the horizontal plane. If the victim stands on the enemy's
        // position it falls back to the enemy's forward, and then to world forward, so Normalize
        // never gets a zero vector.
        Vector3 directionToVictim = victim.transform.position - transform.position;
        directionToVictim.y = 0.0f;
        if (directionToVictim.sqrMagnitude < 0.001f)
            directionToVictim = transform.forward;
        directionToVictim.y = 0.0f;
        if (directionToVictim.sqrMagnitude < 0.001f)
            directionToVictim = Vector3.forward;
        directionToVictim.Normalize();

        // The forced-critical generation is saved before damage. If applying damage changes it,
        // saw flesh contact is skipped below.
        int confirmedCriticalGeneration = _forcedCriticalGeneration;
        // Lethality is predicted from health before damage: a victim with 30 health hit for 30
        // counts as a killing blow.
        bool killingBlow = victim.health <= BasicAttackDamage;

        ApplyBundyBasicAttackDamage(victim, BasicAttackDamage);

        StartCoroutine(GuardPlayerKnockback(
            victim,
            impactPosition,
            directionToVictim,
            KnockbackGuardSeconds,
            wallImpactDamage: 0));
        // The predicted kill is only confirmed once the player is actually seen dead.
        if (killingBlow)
            StartCoroutine(ConfirmBasicAttackKill(victim));

        ApplyBasicAttackBlood(victim);
        // The movement loop is stopped at impact only when it is configured to last until impact
        // and has no finite window of its own.
        if (KeepMovementLoopAudioUntilBasicAttackImpact && !UsesFiniteMovementLoopAudioWindow)
            SetMovementLoopAudioRequested(shouldPlay: false);

        int impactAudioIndex = PlayRandomBundyAudio(
            BasicAttackDamageAudioCue,
            BasicAttackDamageAudioVolume,
            PullStartClipCompleteNormalizedTime,
            1.05f);
        // The picked audio index is passed on so the blood layer can match the damage clip that
        // played.
        PlayBloodLayerForImpact(BasicAttackDamageAudioCue, impactAudioIndex);

        if (_forcedCriticalGeneration == confirmedCriticalGeneration)
            BeginSawFleshContact(victim);

        // Only a latched blade has a contact time to measure against; other hits
        // report none.
        float contactToDamage = latchedContactImpact && !float.IsNegativeInfinity(_latchedBasicAttackContactAt)
            ? Mathf.Max(0.0f, Time.time - _latchedBasicAttackContactAt)
            : -1f;

        LogInfo(BundyLogCategory.Combat, 0, $"BundyBasicAttackDamage attackIndex={_activeAttackIndex}, " +
                  $"source={damageSource}, elapsed={impactElapsed:F3}s, victim={PlayerLabel(victim)}, " +
                  $"victimDistance={victimDistanceForFallback:F2}m, damage={BasicAttackDamage}, " +
                  $"contactToDamage={(contactToDamage >= 0.0f ? contactToDamage.ToString("F3") + "s" : "<non-latched>")}.");
        // A landed hit resets the consecutive-miss count that FinalizeAttackMiss increases.
        _consecutiveAttackMisses = 0;
        NoteLandedHitOnPlayer();
        EnterAttackPhase(AttackPhase.Recovery, damageSource);
        return true;
    }

    /// <summary>
    /// Checks every frame for up to 1.5 s. A destroyed victim ends it quietly. A death queues the
    /// victory taunt and hands the kill to HandleKilledTarget. A survivor is logged and kept as the
    /// target.
    /// </summary>
    private IEnumerator ConfirmBasicAttackKill(PlayerControllerB victim)
    {
        float deadline = Time.time + 1.5f;

        while (Time.time < deadline)
        {
            if (victim == null)
                yield break;

            if (victim.isPlayerDead)
            {
                // A confirmed kill queues the victory taunt.
                _tauntPending = true;
                HandleKilledTarget(victim, "basic attack");
                yield break;
            }

            yield return null;
        }

        LogInfo("Basic attack was predicted lethal but " + PlayerLabel(victim) + " survived (crit-save); keeping target.");
    }

    /// <summary>
    /// Does nothing once a hit is confirmed. Otherwise it resolves the impact, closes the blade
    /// hitbox, counts the miss and moves to Recovery, naming the reason by whether the attack
    /// needed physical contact.
    /// </summary>
    private void FinalizeAttackMiss(string damageSource, float elapsed)
    {
        if (_actionKind != ActionKind.Attack || _attackHitConfirmed)
            return;

        _actionImpactResolved = true;
        ClearChainsawBladeHitboxWindow($"miss: {damageSource}");
        // Miss path: bump the miss count.
        _consecutiveAttackMisses++;
        EnterAttackPhase(AttackPhase.Recovery, damageSource);
        string missReason = RequiresPhysicalBasicAttackContact && !_activeAttackCountsAsGrab
            ? "no physical contact"
            : "no valid target in range";
        LogAnimEvent(nameof(OnAttackImpact), $"missed; source={damageSource}, elapsed={elapsed:F3}s, {missReason}, missCount={_consecutiveAttackMisses}");
    }

    /// <summary>
    /// Animation event hook for the basic attack recovery. Ends the attack action.
    /// </summary>
    public void OnAttackRecover()
    {
        // The recovered flag makes the animation event end the attack action once per action.
        if (_actionKind != ActionKind.Attack || _actionRecoverResolved)
            return;

        _actionRecoverResolved = true;
        CompleteAction("attack recover");
    }

    /// <summary>
    /// Animation event hook for the finisher grab. Resolves the locked victim and
    /// marks the grab when it is this finisher's own victim.
    /// </summary>
    public void OnFinisherGrab()
    {
        // Resolves once per finisher and uses 0.75 m of leeway beyond the finisher range. The grab
        // connects only when the gate matches the resolved player to the finisher's own victim.
        // Otherwise the paired flag is cleared, so the later impact and end events treat the
        // finisher as unpaired.
        if (_actionKind != ActionKind.Finisher || _actionGrabResolved)
            return;

        _actionGrabResolved = true;

        PlayerControllerB victim = ResolveLockedActionTarget(FinisherAttackRange + 0.75f);
        if (BundyFinisherGenerationGate.IsFinisherOwnVictim(GetPlayerIndex(victim), GetPlayerIndex(_activeFinisherVictim)))
        {
            _actionTarget = victim;
            _grabbedTarget = victim;
            MarkGrabConnected(victim);
            string victimAnimationStatus = _activeFinisherVictimPaired
                ? "paired victim animation active"
                : "paired victim animation unavailable";
            LogAnimEvent(nameof(OnFinisherGrab), $"grabbed {PlayerLabel(victim)}; {victimAnimationStatus}");
        }
        else
        {
            _activeFinisherVictimPaired = false;
            LogAnimEvent(nameof(OnFinisherGrab), victim == null
                ? "no valid victim; paired victim animation unavailable"
                : $"resolved {PlayerLabel(victim)} is not this finisher's victim {PlayerLabel(_activeFinisherVictim)}; no grab, paired victim animation unavailable");
        }
    }

    /// <summary>
    /// Animation event hook for the finisher impact. Lands the finisher kill when the
    /// generation gate allows it; the server issues the kill RPC and confirms it.
    /// </summary>
    public void OnFinisherImpact()
    {
        // The resolved flag is set only after the deferral check, so an early paired impact can be
        // deferred and a later event can still land the kill. Target resolution uses 1 m of leeway
        // beyond the finisher range.
        if (_actionKind != ActionKind.Finisher || _actionImpactResolved)
            return;

        PlayerControllerB victim = ResolveLockedActionTarget(FinisherAttackRange + 1f);
        int impactPlayerIndex = GetPlayerIndex(victim);
        int impactVictimIndex = GetPlayerIndex(_activeFinisherVictim);
        bool impactTargetsFinisherVictim = BundyFinisherGenerationGate.IsFinisherOwnVictim(
            impactPlayerIndex,
            impactVictimIndex);

        if (_activeFinisherVictimPaired &&
            _finisherTimeline.ShouldDeferEvent(
                FinisherClockNow(),
                BundyFinisherMilestone.Kill,
                out double earlyKillAuthoredSeconds))
        {
            // A deferred impact still starts blood early when it hits the finisher's own victim.
            if (impactTargetsFinisherVictim)
                TryStartFinisherBlood(victim);
            LogAnimEvent(
                nameof(OnFinisherImpact),
                $"early paired impact deferred for {earlyKillAuthoredSeconds:F2}s");
            return;
        }
        _actionImpactResolved = true;

        // Only the server checks whether a chainsaw finisher was already released in the snapshot.
        // On other peers this is always false.
        bool canceledChainsawFinisher = base.IsServer &&
            IsChainsawFinisherActionId(_activePairedActionId) &&
            _finisherSnapshot.Value.Phase == BundyFinisherSnapshot.PhaseReleased;

        bool pairedVictimPresentationActive = victim != null &&
            _activeFinisherVictimPaired &&
            IsPairedFinisherVictimActive(victim);
        // The generation gate decides from the player indices, cancellation and paired
        // presentation whether the kill lands. The log picks a reason: no victim, wrong victim, or
        // a released generation.
        if (!BundyFinisherGenerationGate.ShouldLandFinisherKill(
            impactPlayerIndex,
            impactVictimIndex,
            canceledChainsawFinisher,
            pairedVictimPresentationActive))
        {
            LogAnimEvent(nameof(OnFinisherImpact), victim == null
                ? "missed; no valid victim in range"
                : !impactTargetsFinisherVictim
                    ? $"resolved {PlayerLabel(victim)} is not this finisher's victim {PlayerLabel(_activeFinisherVictim)}; miss"
                : $"lethal impact suppressed for {PlayerLabel(victim)}; finisher generation released");
            return;
        }
        // A lethal impact still lands as a plain hit when the paired victim animation is not
        // running on this peer.
        if (!pairedVictimPresentationActive)
        {
            LogAnimEvent(
                nameof(OnFinisherImpact),
                $"lethal impact for {PlayerLabel(victim)} as a plain hit; paired victim animation inactive on this peer");
        }
        TryStartFinisherBlood(victim);
        ApplyFinisherBlood(victim);

        Vector3 directionToVictim = victim.transform.position - transform.position;
        directionToVictim.y = 0.0f;
        if (directionToVictim.sqrMagnitude < 0.0001f)
        {
            directionToVictim = transform.forward;
            directionToVictim.y = 0.0f;
            if (directionToVictim.sqrMagnitude < 0.0001f)
            {
                directionToVictim = Vector3.forward;
            }
        }
        directionToVictim.Normalize();
        // Horizontal push of 5 plus an upward 2.3: a victim due east of the enemy gets a force of
        // (5, 2.3, 0).
        Vector3 finisherKnockbackForce = directionToVictim * 5f
            + Vector3.up * 2.3f;

        // Skip the normal finisher SFX when the kill cue or gore audio already covers it.
        if (FinisherDamageAudioCue.HasValue &&
            !TryPlayOwnerFinisherKillCueLocal() &&
            !_finisherGoreAudioActive)
        {
            PlayRandomBundyAudio(FinisherDamageAudioCue.Value, 1f, 0.98f, 1.02f);
        }

        // The server marks the snapshot killed, which yields the kill generation. It then sends
        // the kill RPC with the chosen body index and starts a coroutine that confirms the death.
        if (base.IsServer)
        {
            uint generation =
                MarkFinisherSnapshotKilledServer();
            // Carry the already-negotiated body to every remote peer so they do not
            // recompute a different one.
            BundyFinisherSnapshot snapshot = _finisherSnapshot.Value;
            byte bodyIndex = (byte)BundyFinisherGenerationGate.KillBodyIndex(
                generation,
                snapshot.Generation,
                snapshot.BodyIndex,
                ResolveLocalFinisherBodyIndex());
            KillFinisherVictimClientRpc(
                impactPlayerIndex, finisherKnockbackForce, generation, bodyIndex);
            StartCoroutine(ConfirmFinisherKill(victim, impactPlayerIndex, finisherKnockbackForce, generation, bodyIndex));
        }
        else
        {
            // Non-server peer: apply locally.
            KillLocalVictim(
                impactPlayerIndex, finisherKnockbackForce, false, 0,
                ResolveLocalFinisherBodyIndex());
            // Non-server peers hand the kill to HandleKilledTarget at once, without waiting to see
            // the player dead.
            HandleKilledTarget(victim, "finisher");
        }

        LogAnimEvent(nameof(OnFinisherImpact), $"kill issued for {PlayerLabel(victim)}");
    }

    /// <summary>
    /// Two confirmation windows of 1.5 s each. Either window ends early if the victim is destroyed
    /// or the generation is no longer current. After the first window the kill RPC is sent again.
    /// After the second, a living victim takes damage of at least 100, or its full health if higher
    /// (health 150 takes 150, health 40 takes 100). The kill is then handled in any case.
    /// </summary>
    private IEnumerator ConfirmFinisherKill(PlayerControllerB victim, int playerIndex, Vector3 force, uint generation, byte bodyIndex)
    {
        float deadline = Time.time + 1.5f;

        while (Time.time < deadline)
        {
            if (victim == null || !IsFinisherGenerationCurrentServer(generation))
                yield break;

            if (victim.isPlayerDead)
            {
                HandleKilledTarget(victim, "finisher");
                yield break;
            }

            yield return null;
        }

        if (!IsFinisherGenerationCurrentServer(generation))
            yield break;

        LogWarning($"Finisher kill unconfirmed for {PlayerLabel(victim)} after 1.5s; " +
                   $"re-issuing kill RPC (generation={generation}).");
        KillFinisherVictimClientRpc(playerIndex, force, generation, bodyIndex);

        deadline = Time.time + 1.5f;

        while (Time.time < deadline)
        {
            if (victim == null || !IsFinisherGenerationCurrentServer(generation))
                yield break;

            if (victim.isPlayerDead)
            {
                HandleKilledTarget(victim, "finisher");
                yield break;
            }

            yield return null;
        }

        if (!IsFinisherGenerationCurrentServer(generation))
            yield break;

        // Last-resort server-visible damage so the target is settled before retargeting.
        LogWarning("Finisher kill still unconfirmed for " + PlayerLabel(victim) + "; falling back to server-visible lethal damage before retargeting.");
        if (IsLivingPlayer(victim))
        {
            int fallbackDamage = Mathf.Max(100, victim.health);
            ApplyBundyBasicAttackDamage(victim, fallbackDamage);
        }

        HandleKilledTarget(victim, "finisher kill fallback");
    }

    /// <summary>
    /// Animation event hook for the finisher end. Ends the finisher action unless a
    /// paired timeline defers it.
    /// </summary>
    public void OnFinisherEnd()
    {
        // Like the impact, an early end during a paired finisher is deferred until the timeline
        // reaches its Recover milestone. The resolved flag is set only when the action really
        // completes.
        if (_actionKind != ActionKind.Finisher || _actionRecoverResolved)
            return;

        if (_activeFinisherVictimPaired &&
            _finisherTimeline.ShouldDeferEvent(
                FinisherClockNow(),
                BundyFinisherMilestone.Recover,
                out double earlyEndAuthoredSeconds))
        {
            LogAnimEvent(
                nameof(OnFinisherEnd),
                $"early paired end deferred for {earlyEndAuthoredSeconds:F2}s");
            return;
        }

        _actionRecoverResolved = true;
        CompleteAction("finisher end");
    }

    /// <summary>
    /// Animation event hook for footsteps. Deliberately not an RPC and not gated on
    /// owner or server: animation events fire on every peer, so each peer plays its
    /// own step.
    /// </summary>
    public void OnFootstep()
    {
        // Dead enemies play no footsteps.
        if (isEnemyDead)
            return;
        PlayVanillaFootstepLocal(false);
    }

    /// <summary>
    /// Plays one vanilla per-surface footstep locally on this peer (no RPC), with
    /// volume 0.9 when sprinting and 0.6 when walking, and emits footstep noise.
    /// </summary>
    private void PlayVanillaFootstepLocal(bool tauntStomp)
    {
        // The interval check comes first, but the next allowed time is set only after a clip is
        // found, so failed attempts do not use up the interval.
        if (Time.time < _nextFootstepAudioAt)
            return;

        StartOfRound round = StartOfRound.Instance;
        FootstepSurface[] surfaces = round != null ? round.footstepSurfaces : null;
        if (surfaces == null || surfaces.Length == 0)
            return;

        EnsureFootstepAudioSource();
        AudioSource source = _footstepAudioSource;
        if (source == null || !TryApplyVanillaMovementAudioProfile())
            return;

        int surfaceIndex = ResolveVanillaFootstepSurfaceIndex(round, surfaces);
        AudioClip[] clips = surfaces[surfaceIndex].clips;
        if (clips == null || clips.Length == 0)
            return;

        // Rotate away from the last clip and skip null slots.
        int startIndex = UnityEngine.Random.Range(0, clips.Length);
        // A random start that equals the last clip moves one slot on. With a single clip, (0 + 1)
        // % 1 = 0, so the same clip repeats.
        if (startIndex == _lastFootstepClipIndex)
            startIndex = (startIndex + 1) % clips.Length;

        AudioClip clip = null;
        // Scans every slot once, wrapping from the start index. With 4 clips and a start of 3
        // where slot 3 is null, slot 0 is tried next.
        for (int offset = 0; offset < clips.Length && clip == null; offset++)
        {
            int candidateIndex = (startIndex + offset) % clips.Length;
            if (clips[candidateIndex] != null)
            {
                clip = clips[candidateIndex];
                startIndex = candidateIndex;
            }
        }

        if (clip == null)
            return;

        _nextFootstepAudioAt = Time.time + FootstepAudioMinInterval;
        _lastFootstepClipIndex = startIndex;

        // Vanilla's volumes: 0.9 while sprinting, 0.6 while walking.
        float volume = tauntStomp
            ? Mathf.Clamp01(0.9f * TauntStompVolumeScale)
            : IsFootstepSprinting() ? SprintFootstepVolume : WalkFootstepVolume;
        // Slight random pitch so footsteps aren't identical repeats.
        float pitch = UnityEngine.Random.Range(0.93f, 1.07f) * (tauntStomp ? TauntStompPitchScale : 1f);
        source.pitch = pitch;
        source.PlayOneShot(clip, volume);
        // The same clip and volume also go to WalkieTalkie.TransmitOneShotAudio.
        WalkieTalkie.TransmitOneShotAudio(source, clip, volume);
        // The noise source is the actual foot contact, played on this peer.
        EmitFootstepNoise(source.transform.position);

        // Only the first footstep played on this instance is logged.
        if (_loggedFirstLocalFootstep)
            return;

        _loggedFirstLocalFootstep = true;
        WriteFootstepLine("first footstep played locally (" + (tauntStomp ? "taunt foot-plant" : "animation event") + ", no RPC): " +
                          $"surface '{surfaces[surfaceIndex].surfaceTag}' clip '{clip.name}' volume {volume:F2} pitch {pitch:F2} " +
                          $"mixer='{(source.outputAudioMixerGroup != null ? source.outputAudioMixerGroup.name : "<none>")}' " +
                          $"isServer={base.IsServer}");
    }

    /// <summary>
    /// Whether the footstep should use the sprint volume: the MotionState int equals 2,
    /// or the Sprinting bool parameter is present and set.
    /// </summary>
    private bool IsFootstepSprinting()
    {
        // Without an animator or controller it never reports sprinting. A MotionState equal to
        // MotionRun counts as sprinting before the Sprinting bool is read, and that bool is read
        // only after HasAnimatorBoolParameter confirms the parameter exists.
        if (creatureAnimator == null || creatureAnimator.runtimeAnimatorController == null)
            return false;
        if (creatureAnimator.GetInteger("MotionState") == BundyAnimatorParams.MotionRun)
            return true;
        return HasAnimatorBoolParameter("Sprinting", ref _hasSprintingParameter)
            && creatureAnimator.GetBool("Sprinting");
    }

}
