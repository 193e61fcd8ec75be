/*
 * Reacts to hits, stuns, heard noises, spike-trap slams and pest-control capture. Hits drain a
 * regenerating stagger bar, and the bar decides between a flinch only, a small stagger, or a
 * knockdown. A knockdown pins the root transform, rigidbody and navmesh agent in place until it
 * ends. Authority is split: the server gates stuns and the owner decides interrupts, stun holds
 * and suppression. RPCs carry stuns, forced knockdowns and the owner's reaction-suppression mask
 * to every peer, so all peers check the same flags. Maintenance methods re-apply the stun hold,
 * suppression mirror and root pin on each call, and release them once their condition ends.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;
using TelviVia.Escalations.Bundy.HitReactions;

namespace TelviVia.Escalations.Bundy.AI;

/*
 * Bundy's enemy controller.
 */
public abstract partial class BundyAIBase : EnemyAI
{
    /// <summary>
    /// Runs the base damage first, so the reactions below see this hit's enemyHP and isEnemyDead. A
    /// killing hit gets no reaction. TriggerStaggerFromDamage returns true only for a knockdown, so
    /// a small stagger or a plain flinch still plays the server's hurt vocal, while a knockdown or
    /// an ongoing knockdown does not.
    /// </summary>
    public override void HitEnemy(
        int force = 1,
        PlayerControllerB? playerWhoHit = null,
        bool playHitSFX = false,
        int hitID = -1)
    {
        // Captured before the base call so the log can show the HP change and whether this hit was
        // the one that killed.
        var hpBefore = enemyHP;
        var wasDead = isEnemyDead;
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (DebugLogs)
        {
            LogInfo(
                $"[BundyHit] force={force} player={PlayerLabel(playerWhoHit)} playHitSFX={playHitSFX} hitID={hitID} " +
                $"IsOwner={IsOwner} IsServer={IsServer} actionKind={_actionKind} behaviourState={currentBehaviourStateIndex} " +
                $"enemyHP={hpBefore}->{enemyHP} wasDead={wasDead} isDead={isEnemyDead} " +
                $"killedByHit={!wasDead && isEnemyDead}");
        }

        if (!isEnemyDead)
        {
            if (IsOwner)
            {
                TryEnterNonTargetInterruptFromAttack(playerWhoHit);
            }

            PlayProceduralFlinch(force, playerWhoHit);

            var staggered = TriggerStaggerFromDamage(force, playerWhoHit);
            if (IsServer && !staggered && !_staggerKnockdownActive)
            {
                PlayRandomVocal(BundyAudioCue.Hurt);
            }
        }
    }

    /// <summary>
    /// Clearing a stun goes straight to the base. While the rig is captured, the dead, server,
    /// enemyType, canBeStunned and post-stun-invincibility gates are skipped, and the stun is
    /// applied on this peer directly. Otherwise only the server gets past the gate, and it
    /// broadcasts BeginStunHoldClientRpc so every client applies the stun, drains the bar and
    /// starts the hold itself.
    /// </summary>
    public override void SetEnemyStunned(
        bool setToStunned,
        float setToStunTime = 1f,
        PlayerControllerB? setStunnedByPlayer = null)
    {
        if (!setToStunned)
        {
            base.SetEnemyStunned(setToStunned, setToStunTime, setStunnedByPlayer);
            return;
        }

        var stunPipelineCapture = _rigCaptured;
        if (!stunPipelineCapture
            && (isEnemyDead || !IsServer || enemyType == null || !enemyType.canBeStunned || postStunInvincibilityTimer >= 0f))
        {
            return;
        }

        // The immunity window counts only outside a knockdown. For example, with
        // _knockdownImmunityUntil at 40, a time of 35 and no knockdown active, this is true.
        var knockdownImmune = !_staggerKnockdownActive
                              && Time.time < _knockdownImmunityUntil;
        var pairedActionActive =
            IsReactionSuppressed(ReactionSuppression.PairedAction);
        var sprintArrivalAttackActive =
            IsReactionSuppressed(ReactionSuppression.SprintArrivalAttack);
        if (!BundyStalkerPolicy.AcceptStun(
            stunPipelineCapture,
            knockdownImmune,
            pairedActionActive,
            _staggerKnockdownActive,
            sprintArrivalAttackActive))
        {
            LogInfo(
                BundyLogCategory.Combat,
                1,
                $"[BundyStun] refused seconds={setToStunTime:F2} source={PlayerLabel(setStunnedByPlayer)} " +
                $"immunity={knockdownImmune} paired={pairedActionActive} knockdown={_staggerKnockdownActive} " +
                $"sprintArrival={sprintArrivalAttackActive}");
            return;
        }

        if (stunPipelineCapture)
        {
            base.SetEnemyStunned(true, setToStunTime, setStunnedByPlayer);
            return;
        }

        BeginStunHoldClientRpc(setToStunTime, GetPlayerIndex(setStunnedByPlayer));
    }

    /// <summary>
    /// Runs on each client, and is skipped if the enemy is dead or the rig is captured. The stun
    /// still applies its bar cost and flinch when a knockdown is already running. Only the small
    /// stagger is skipped then.
    /// </summary>
    [ClientRpc]
    private void BeginStunHoldClientRpc(float stunSeconds, int stunnerPlayerIndex)
    {
        if (isEnemyDead || _rigCaptured)
        {
            return;
        }

        var stunner = ResolvePlayerByIndex(stunnerPlayerIndex);

        base.SetEnemyStunned(true, stunSeconds, stunner);
        if (IsOwner)
        {
            TryEnterNonTargetInterruptFromAttack(stunner);
        }
        // Regen is brought up to date first, so the cost is taken from the bar's current value.
        UpdateStaggerBarRegen();
        // Floored at 1, so a stun device alone can never break the bar into a knockdown. For
        // example, a bar of 30 and a cost of 50 give max(1, -20) = 1.
        _staggerBar = Mathf.Max(1f, _staggerBar - Mathf.Max(0f, StaggerBarStunDeviceCost));
        // Stamping the damage time restarts the regen delay.
        _lastStaggerBarDamageAt = Time.time;
        PlayProceduralFlinch(1, stunner);

        if (!StaggersEnabled || creatureAnimator == null || _staggerKnockdownActive)
        {
            return;
        }

        // Alternate the two small-stagger clips for reaction variety.
        var staggerType = _lastSmallStaggerType == StaggerSmall01Type ? StaggerSmall02Type : StaggerSmall01Type;
        _lastSmallStaggerType = staggerType;
        BeginStaggerInternal(staggerType, false);

        if (!IsOwner)
        {
            return;
        }

        // The hold flag is set only on the owner, so MaintainStunHold does its work only there.
        _stunHoldActive = true;
        SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
        LogInfo(
            BundyLogCategory.Combat,
            1,
            $"[BundyStun] hold begin seconds={stunSeconds:F2} source={PlayerLabel(stunner)} " +
            $"staggerBar={_staggerBar:F0}");
    }

    // Keeps the root motionless for the stun's whole duration.
    private void MaintainStunHold()
    {
        // The hold ends when another action replaces the stagger, when a knockdown takes over, or
        // when the stun timer has reached zero and stunnedIndefinitely is not above zero.
        if (!_stunHoldActive)
        {
            return;
        }

        if (_actionKind != ActionKind.Stagger || _staggerKnockdownActive)
        {
            EndStunHold(_staggerKnockdownActive ? "knockdown" : "action replaced");
            return;
        }

        if (stunNormalizedTimer <= 0f && stunnedIndefinitely <= 0)
        {
            EndStunHold("stun over");
            return;
        }

        HoldAgentForStagger();
        SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);

        // While held, the fallback completion clock must not be able to fire.
        _actionRecoverFallbackAt = Mathf.Max(
            _actionRecoverFallbackAt,
            Time.time + 0.1f);
    }

    /// <summary>
    /// Does nothing when no hold is active, so several paths can call it without double logging.
    /// </summary>
    private void EndStunHold(string reason)
    {
        if (!_stunHoldActive)
        {
            return;
        }

        _stunHoldActive = false;
        LogInfo(
            BundyLogCategory.Combat,
            1,
            $"[BundyStun] hold end reason={reason} stunTimer={stunNormalizedTimer:F2} zapped={stunnedIndefinitely}");
    }

    /// <summary>
    /// Only the owner reacts. The noise must come while a stranger is being pursued and the enemy
    /// is not staggering. It must be loud enough and within the hearing radius, and the target must
    /// be alive. It is then used only if the living player found near the noise position is the
    /// current stranger target. Any other source is ignored.
    /// </summary>
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
        if (!IsOwner || !_strangerTargetingActive || _pursuitMode == PursuitMode.None ||
            _actionKind == ActionKind.Stagger || noiseLoudness < StrangerPlayerNoiseMinLoudness ||
            !IsLivingPlayer(_strangerTarget) ||
            Vector3.Distance(transform.position, noisePosition) > HearingRadiusMeters)
        {
            return;
        }

        var nearTarget = FindLivingPlayerNearPosition(noisePosition, StrangerNoisePlayerMatchRadius);
        if (nearTarget != _strangerTarget)
        {
            return;
        }
        // Uncertainty scales with hearing distance relative to the hearing
        // radius, so close sounds create little error and far sounds the most.
        var distance = Vector3.Distance(transform.position, noisePosition);
        // For example, with WorldNoisePositionNoiseMeters of 4, a distance of 10 and a radius of
        // 20, the error is 4 × 0.5 = 2 m. The radius is floored at 1 so the division stays finite,
        // and the clamp caps the factor at 1 beyond the radius.
        var noiseError = Mathf.Max(0f, WorldNoisePositionNoiseMeters) *
                         Mathf.Clamp01(distance / Mathf.Max(1f, HearingRadiusMeters));
        // The jitter is applied around the target's real position, not the noise position, and the
        // contact is recorded as an inferred one.
        var inferredPos = ApplyInferredPositionJitter(
            nearTarget.transform.position,
            noiseError);
        AcquireStrangerContact(
            inferredPos,
            $"heard target noise id={noiseID} loudness={noiseLoudness:F2}",
            StrangerContactQuality.Inferred, false);
    }

    /// <summary>
    /// Builds the mask from the owner's current action. A finisher sets PairedAction. An attack
    /// with the sprint-arrival flag sets SprintArrivalAttack. Anything else gives None.
    /// </summary>
    private ReactionSuppression ComputeLocalReactionSuppression()
    {
        var suppression = ReactionSuppression.None;
        if (_actionKind == ActionKind.Finisher)
        {
            suppression |= ReactionSuppression.PairedAction;
        }

        if (_sprintArrivalAttackActive && _actionKind == ActionKind.Attack)
        {
            suppression |= ReactionSuppression.SprintArrivalAttack;
        }

        return suppression;
    }

    /// <summary>
    /// Publishes only on a change, or on the first call even when the mask is None. A server owner
    /// sends the ClientRpc directly. A client owner relays it through the ServerRpc. Every peer
    /// then reads the owner's last published mask, which arrives after network delay.
    /// </summary>
    private void MaintainReactionSuppressionMirror()
    {
        if (!IsOwner)
        {
            return;
        }

        var suppression = ComputeLocalReactionSuppression();
        if (_reactionSuppressionPublished && suppression == _reactionSuppression)
        {
            return;
        }

        _reactionSuppression = suppression;
        _reactionSuppressionPublished = true;
        if (IsServer)
        {
            SetReactionSuppressionClientRpc((byte)suppression);
        }
        else
        {
            SetReactionSuppressionServerRpc((byte)suppression);
        }
    }

    [ServerRpc]
    private void SetReactionSuppressionServerRpc(byte mask)
    {
        SetReactionSuppressionClientRpc(mask);
    }

    [ClientRpc]
    private void SetReactionSuppressionClientRpc(byte mask)
    {
        _reactionSuppression = (ReactionSuppression)mask;
        _reactionSuppressionPublished = true;
    }

    /// <summary>
    /// True if any bit of the given flag is set in the mirrored mask.
    /// </summary>
    private bool IsReactionSuppressed(ReactionSuppression flag)
    {
        return (_reactionSuppression & flag) != 0;
    }

    /// <summary>
    /// Returns true only when a knockdown starts or restarts. The cost is force times
    /// StaggerBarDamagePerForce, clamped to the min and max, and a negative force counts as 0, so
    /// it still costs the minimum. For example, with force 2, a per-force value of 20, a min of 10
    /// and a max of 60, the cost is 40, and a bar of 50 drops to 10.
    /// </summary>
    private bool TriggerStaggerFromDamage(int force, PlayerControllerB? source)
    {
        if (!StaggersEnabled || creatureAnimator == null)
        {
            return false;
        }

        UpdateStaggerBarRegen();
        var barBefore = _staggerBar;
        var cost = Mathf.Clamp(
            Mathf.Max(0, force) * StaggerBarDamagePerForce,
            StaggerBarDamageMin,
            StaggerBarDamageMax);
        _staggerBar = Mathf.Max(0f, _staggerBar - cost);
        _lastStaggerBarDamageAt = Time.time;

        var knockdownImmune = !_staggerKnockdownActive
                              && Time.time < _knockdownImmunityUntil;
        // During immunity the bar is held at 1 instead of 0, so it cannot break.
        if (knockdownImmune && _staggerBar <= 0f)
        {
            _staggerBar = 1f;
        }

        var broken = _staggerBar <= 0f;
        var barAfter = _staggerBar;

        // Inside a knockdown, hits that do not break the bar are absorbed. A breaking hit refills
        // the bar and restarts the down hold instead of starting a new stagger.
        if (_staggerKnockdownActive)
        {
            if (!broken)
            {
                if (DebugLogs)
                {
                    LogInfo(
                        $"[BundyStagger] bar={barBefore:F0}->{barAfter:F0}/{StaggerBarMax:F0} force={force} " +
                        $"decision=absorbed-during-knockdown phase={_knockdownPhase}");
                }

                return false;
            }

            ResetStaggerBar();
            RestartKnockdownHold(force);
            return true;
        }

        // A break outside a knockdown refills the bar and skips the threshold, cooldown, immunity
        // and sprint checks below. A non-breaking hit staggers only when the bar is at or below
        // the stun threshold and all of those checks pass.
        if (broken)
        {
            ResetStaggerBar();
        }
        else
        {
            if (_staggerBar > StaggerBarStunThreshold)
            {
                if (DebugLogs)
                {
                    LogInfo(
                        $"[BundyStagger] bar={barBefore:F0}->{barAfter:F0}/{StaggerBarMax:F0} force={force} " +
                        $"decision=flinch-only threshold={StaggerBarStunThreshold:F0}");
                }

                return false;
            }

            if (Time.time < _nextStaggerAllowedAt)
            {
                return false;
            }

            if (knockdownImmune)
            {
                if (DebugLogs)
                {
                    LogInfo(
                        $"[BundyStagger] bar={barBefore:F0}->{barAfter:F0}/{StaggerBarMax:F0} force={force} " +
                        $"decision=flinch-only-knockdown-immune remaining={_knockdownImmunityUntil - Time.time:F1}s");
                }

                return false;
            }

            if (IsReactionSuppressed(ReactionSuppression.SprintArrivalAttack))
            {
                if (DebugLogs)
                {
                    LogInfo(
                        $"[BundyStagger] bar={barBefore:F0}->{barAfter:F0}/{StaggerBarMax:F0} force={force} " +
                        "decision=flinch-only-sprint-attack");
                }

                return false;
            }
        }

        // A paired action blocks both small and large staggers. The bar change above stays in
        // effect.
        if (IsReactionSuppressed(ReactionSuppression.PairedAction))
        {
            return false;
        }

        // A dot below -0.2 means the attacker is more than about 101.5 degrees from facing. A null
        // source counts as a hit from the front.
        var fromBehind = source != null &&
                         Vector3.Dot(
                             transform.forward,
                             (source.transform.position - transform.position).normalized) < -0.2f;
        int staggerType;
        if (broken)
        {
            staggerType = fromBehind ? StaggerLargeFromBehindType : StaggerLargeType;
        }
        else
        {
            // Alternates the two small clips. Any value other than StaggerSmall01Type picks 01.
            staggerType = _lastSmallStaggerType == StaggerSmall01Type ? StaggerSmall02Type : StaggerSmall01Type;
            _lastSmallStaggerType = staggerType;
        }

        BeginStaggerInternal(staggerType, broken);

        if (DebugLogs)
        {
            var slowdownApplied = broken
                                  && StaggerKnockdownImpactSlowdown < 1f
                                  && StaggerKnockdownSlowdownStartFraction < 1f;
            LogInfo(
                $"[BundyStagger] bar={barBefore:F0}->{barAfter:F0}/{StaggerBarMax:F0} force={force} cost={cost:F0} " +
                $"decision={(broken ? "knockdown" : "stun")} type={staggerType} " +
                $"fromBehind={fromBehind} slowdownApplied={slowdownApplied} lock={StaggerMovementLockEnabled}");
        }

        return broken;
    }

    /// <summary>
    /// Setting the cooldown and ending any running knockdown first lets a new stagger replace an
    /// old one. Only the owner cancels lunges, starts the timed Stagger action and wipes stranger
    /// knowledge. Every peer resets the knockdown state and starts the root pin for a large
    /// stagger.
    /// </summary>
    private void BeginStaggerInternal(int staggerType, bool large)
    {
        _nextStaggerAllowedAt = Time.time + StaggerCooldownSeconds;
        ExitStaggerKnockdown("preempted by new stagger");

        if (IsOwner)
        {
            _lungeActive = false;
            _finisherLungeActive = false;

            // Large staggers take a base length of 1.6 seconds; small ones last 1 second.
            var staggerSeconds = large ? 1.6f : 1f;
            var slowdown = StaggerKnockdownImpactSlowdown;
            if (large && slowdown < 1f && slowdown > 0f)
            {
                // The stretch applies only when the slowdown is between 0 and 1, exclusive. For
                // example, a slowdown of 0.5 and a start fraction of 0.4 give 1.6 × (1 + 0.6 × 1)
                // = 2.56 s.
                staggerSeconds *= 1f + (1f - StaggerKnockdownSlowdownStartFraction) * (1f / slowdown - 1f);
            }

            BeginTimedAction(
                ActionKind.Stagger,
                _actionTarget,
                0f,
                staggerSeconds,
                staggerSeconds,
                double.PositiveInfinity);

            if (StaggerMovementLockEnabled)
            {
                HoldAgentForStagger();
            }

            if (large)
            {
                WipeStrangerKnowledgeAfterKnockdown();
            }
        }

        if (large)
        {
            _staggerKnockdownActive = true;
            _staggerKnockdownStateSeen = false;
            _staggerKnockdownStartedAt = Time.time;
            _knockdownPhase = KnockdownPhase.None;
            _knockdownStateHash = 0;
            _knockdownHoldOverrideSeconds = -1f;
            _knockdownDownEnteredAt = float.NegativeInfinity;
            _knockdownRecoveryTauntArmed = true;
            BeginKnockdownRootPin();
        }

        PlayStaggerAnimation(staggerType);
    }

    /// <summary>
    /// Only the owner handles a slam. A repeat from the same trap instance within
    /// SpikeTrapSlamDedupSeconds is dropped, and a null trap uses id 0. The hit is applied first.
    /// Then, unless staggers are off or a paired action is running, a knockdown of type 2 is forced
    /// on all peers through the server.
    /// </summary>
    internal void OnSpikeTrapSlam(SpikeRoofTrap? trap)
    {
        if (!IsOwner || isEnemyDead)
        {
            return;
        }

        var trapId = trap != null ? trap.GetInstanceID() : 0;
        if (trapId == _lastSpikeTrapSlamTrapId && Time.time - _lastSpikeTrapSlamAt < SpikeTrapSlamDedupSeconds)
        {
            return;
        }

        _lastSpikeTrapSlamTrapId = trapId;
        _lastSpikeTrapSlamAt = Time.time;
        ReportSpikeTrapDamageBlood(trap);
        HitEnemyOnLocalClient(SpikeTrapHitForce, Vector3.down, null, true, -1);

        if (!StaggersEnabled || IsReactionSuppressed(ReactionSuppression.PairedAction))
        {
            LogInfo(
                BundyLogCategory.Combat,
                1,
                $"[BundySpikeTrap] slam trap={trapId} force={SpikeTrapHitForce} knockdown=skipped " +
                $"staggersEnabled={StaggersEnabled} paired={IsReactionSuppressed(ReactionSuppression.PairedAction)}");
            return;
        }

        LogInfo(
            BundyLogCategory.Combat,
            1,
            $"[BundySpikeTrap] slam trap={trapId} force={SpikeTrapHitForce} knockdown=forced " +
            $"IsServer={IsServer} knockdownActive={_staggerKnockdownActive}");

        if (IsServer)
        {
            ForceKnockdownClientRpc(2);
            return;
        }

        ForceKnockdownServerRpc(2);
    }

    [ServerRpc]
    private void ForceKnockdownServerRpc(int staggerType)
    {
        ForceKnockdownClientRpc(staggerType);
    }

    /// <summary>
    /// Runs on each peer and bypasses the stagger bar, cooldown and immunity. It refills the bar,
    /// then restarts the down hold if the enemy is already down, or starts a large stagger of the
    /// given type.
    /// </summary>
    [ClientRpc]
    private void ForceKnockdownClientRpc(int staggerType)
    {
        if (!StaggersEnabled || creatureAnimator == null || isEnemyDead || _rigCaptured)
        {
            return;
        }

        ResetStaggerBar();
        if (_staggerKnockdownActive)
        {
            RestartKnockdownHold(SpikeTrapHitForce);
            return;
        }

        BeginStaggerInternal(staggerType, true);
    }

    /// <summary>
    /// _rigCaptured is set before any teardown. From then on the guard here and the guards in the
    /// stun and forced-knockdown RPCs ignore further requests, stun requests skip their gates, and
    /// the knockdown watchdog is skipped. The method tears down finishers, victim interactions and
    /// the stun hold, refills the bar, and starts knockdown type 2 unless the enemy is already
    /// down.
    /// </summary>
    internal void BeginPestControlCapture()
    {
        if (isEnemyDead || _rigCaptured)
        {
            return;
        }

        _rigCaptured = true;
        if (IsServer)
        {
            EndSawContact("pest control capture");
        }

        if (IsOwner && _actionKind == ActionKind.Finisher)
        {
            CompleteAction("interrupted by pest control capture");
        }

        ClearForcedCriticalFinisherStateOnTeardown("interrupted by pest control capture");
        ReleaseFinisherSnapshotServer("interrupted by pest control capture");
        RunFinisherLocalTeardown("interrupted by pest control capture", false);
        BundyVictimInteractionsBridge.EndForBundy(this, "interrupted by pest control capture");
        BundyVictimInteractionsBridge.ClearLocksHeldBy(this);
        EndStunHold("interrupted by pest control capture");
        ResetStaggerBar();

        var alreadyDown = _staggerKnockdownActive;
        if (!alreadyDown && StaggersEnabled && creatureAnimator != null)
        {
            BeginStaggerInternal(2, true);
        }

        if (IsServer)
        {
            PlayKnockdownScream();
        }

        LogInfo(
            BundyLogCategory.Combat,
            1,
            $"[BundyStalker] pest control capture alreadyDown={alreadyDown} phase={_knockdownPhase} IsServer={IsServer}");
    }

    /// <summary>
    /// Skipped during a knockdown or a paired action. The push points away from the attacker, or
    /// backward when there is none. The vector is passed unnormalized.
    /// </summary>
    private void PlayProceduralFlinch(int force, PlayerControllerB? source)
    {
        if (!ProceduralFlinchEnabled || creatureAnimator == null)
        {
            return;
        }

        if (_staggerKnockdownActive || IsReactionSuppressed(ReactionSuppression.PairedAction))
        {
            return;
        }

        BundyProceduralFlinch flinch = EnsureProceduralFlinch();
        if (flinch == null)
        {
            return;
        }

        var direction = source != null
            ? transform.position - source.transform.position
            : -transform.forward;
        flinch.Flinch(force, direction, ProceduralFlinchIntensityScale);

        if (DebugLogs)
        {
            LogInfo(
                $"[BundyFlinch] force={force} scale={ProceduralFlinchIntensityScale:F2} source={PlayerLabel(source)}");
        }
    }

    /// <summary>
    /// A NaN bar is reset to max, and a bar above max is clamped. Regen starts only after
    /// StaggerBarRegenDelaySeconds without damage. Each call then adds rate × Time.deltaTime, so a
    /// rate of 10 and a delta of 0.02 add 0.2.
    /// </summary>
    private void UpdateStaggerBarRegen()
    {
        var max = StaggerBarMax;
        if (float.IsNaN(_staggerBar))
        {
            _staggerBar = max;
            return;
        }

        if (_staggerBar >= max)
        {
            if (_staggerBar > max)
            {
                _staggerBar = max;
            }

            return;
        }

        if (Time.time - _lastStaggerBarDamageAt < StaggerBarRegenDelaySeconds)
        {
            return;
        }

        _staggerBar = Mathf.Min(
            max,
            _staggerBar + Mathf.Max(0f, StaggerBarRegenPerSecond) * Time.deltaTime);
    }

    private void ResetStaggerBar()
    {
        _staggerBar = StaggerBarMax;
        // Negative infinity means the regen delay can never hold back the next regen.
        _lastStaggerBarDamageAt = float.NegativeInfinity;
    }

    /// <summary>
    /// Does nothing while the root pin is active, because the pin controls the agent itself.
    /// Otherwise it needs an active agent on the navmesh, and it records that the stop was applied.
    /// </summary>
    private void HoldAgentForStagger()
    {
        if (_knockdownRootPinActive)
        {
            return;
        }

        if (agent == null || !agent.isActiveAndEnabled || !agent.isOnNavMesh)
        {
            return;
        }

        agent.isStopped = true;
        agent.velocity = Vector3.zero;
        _staggerAgentStopApplied = true;
    }

    /// <summary>
    /// Stays enabled when the config or its entry is absent.
    /// </summary>
    private static bool KnockdownRootPinEnabled =>
        BundyPlugin.ModConfig?.KnockdownRootPin?.Value ?? true;

    /// <summary>
    /// Snaps the pin point to the navmesh within 1.5 m when an enabled agent allows it. It saves
    /// the agent update flags, or defaults when the agent is disabled, and the rigidbody's
    /// kinematic state so release can restore them. It forces the rigidbody kinematic and applies
    /// the pin once right away.
    /// </summary>
    private void BeginKnockdownRootPin()
    {
        if (_knockdownRootPinActive || !KnockdownRootPinEnabled)
        {
            return;
        }

        var pinPosition = transform.position;
        if (agent != null && agent.enabled &&
            NavMesh.SamplePosition(pinPosition, out var hit, 1.5f, agent.areaMask))
        {
            pinPosition = hit.position;
        }

        _knockdownRootPinActive = true;
        _knockdownRootPinPosition = pinPosition;
        _knockdownRootPinRotation = transform.rotation;

        if (agent != null && agent.enabled)
        {
            _knockdownPinSavedAgentUpdatePosition = agent.updatePosition;
            _knockdownPinSavedAgentUpdateRotation = agent.updateRotation;
        }
        else
        {
            _knockdownPinSavedAgentUpdatePosition = true;
            _knockdownPinSavedAgentUpdateRotation = !ManualPursuitControlsAgentRotation;
        }

        _knockdownPinRigidbody = GetComponent<Rigidbody>();
        if (_knockdownPinRigidbody != null)
        {
            _knockdownPinSavedRigidbodyKinematic = _knockdownPinRigidbody.isKinematic;
            _knockdownPinRigidbody.isKinematic = true;
        }

        var sampledDistance = Vector3.Distance(transform.position, _knockdownRootPinPosition);
        MaintainKnockdownRootPin();
        LogInfo(
            BundyLogCategory.Combat,
            1,
            "[BundyKnockdown] root pinned at " + FormatVector(_knockdownRootPinPosition) + " " +
            $"(sampled {sampledDistance:F2}m), " +
            "rigidbody=" +
            (_knockdownPinRigidbody != null
                ? _knockdownPinSavedRigidbodyKinematic ? "already-kinematic" : "forced-kinematic"
                : "<none>") +
            ".");
    }

    /// <summary>
    /// Re-places the transform on every call. Turning off agent position and rotation updates keeps
    /// the agent from moving the transform, and nextPosition keeps the agent's own position on the
    /// pin.
    /// </summary>
    private void MaintainKnockdownRootPin()
    {
        if (!_knockdownRootPinActive)
        {
            return;
        }

        transform.SetPositionAndRotation(_knockdownRootPinPosition, _knockdownRootPinRotation);
        if (agent == null || !agent.enabled)
        {
            return;
        }

        agent.updatePosition = false;
        agent.updateRotation = false;
        if (!agent.isOnNavMesh)
        {
            return;
        }

        agent.isStopped = true;
        agent.velocity = Vector3.zero;
        agent.nextPosition = _knockdownRootPinPosition;
    }

    /// <summary>
    /// Restores the rigidbody, places the transform at the pin, and restores the saved agent flags.
    /// The agent is resynced through nextPosition, or Warp when it is off the mesh. The release log
    /// is written only when an enabled agent exists.
    /// </summary>
    private void EndKnockdownRootPin(string reason)
    {
        if (!_knockdownRootPinActive)
        {
            return;
        }

        _knockdownRootPinActive = false;
        if (_knockdownPinRigidbody != null)
        {
            _knockdownPinRigidbody.isKinematic = _knockdownPinSavedRigidbodyKinematic;
            _knockdownPinRigidbody = null;
        }

        transform.position = _knockdownRootPinPosition;
        if (agent == null || !agent.enabled)
        {
            return;
        }

        agent.updatePosition = _knockdownPinSavedAgentUpdatePosition;
        agent.updateRotation = _knockdownPinSavedAgentUpdateRotation;
        if (agent.isOnNavMesh)
        {
            agent.nextPosition = _knockdownRootPinPosition;
        }
        else
        {
            agent.Warp(_knockdownRootPinPosition);
        }

        LogInfo(
            BundyLogCategory.Combat,
            1,
            "[BundyKnockdown] root released at " + FormatVector(_knockdownRootPinPosition) +
            "; agentDesync=" +
            (agent.isOnNavMesh
                ? Vector3.Distance(agent.nextPosition, transform.position).ToString("F2") + "m"
                : "<off-mesh>") +
            ", reason=" + reason + ".");
    }

    private static float KnockdownDownPoseNormalizedTime =>
        Mathf.Clamp(
            BundyPlugin.ModConfig?.KnockdownDownPoseFraction?.Value ?? 0.6f,
            0.05f,
            PunchAudioVolume);

    /// <summary>
    /// Config values fall back to the shown defaults and are clamped into fixed ranges. A hold
    /// speed of 0 is allowed.
    /// </summary>
    private static float KnockdownHoldAnimatorSpeed =>
        Mathf.Clamp(BundyPlugin.ModConfig?.KnockdownHoldAnimatorSpeed?.Value ?? 0.06f, 0f, 0.5f);

    private static float KnockdownHoldMaxCreepNormalizedTime =>
        Mathf.Clamp(BundyPlugin.ModConfig?.KnockdownHoldMaxCreepFraction?.Value ?? 0.12f, 0.01f, 0.35f);

    private static float KnockdownGetUpAnimatorSpeed =>
        Mathf.Clamp(BundyPlugin.ModConfig?.KnockdownGetUpSlowdown?.Value ?? 0.55f, 0.1f, 1f);

    /// <summary>
    /// Unclamped, with a default of 30 seconds.
    /// </summary>
    private static float KnockdownImmunitySeconds =>
        BundyPlugin.ModConfig?.KnockdownImmunitySeconds?.Value ?? 30f;

    /// <summary>
    /// Outside a knockdown, this clears leftover phase or taunt state, releases the pin and
    /// restores the animator speed. Inside one, it keeps the pin in force. The knockdown exits when
    /// there is no animator, or on the watchdog timeout unless the rig is captured. While the
    /// animator is in either large stagger state, it drives the phases and the action window.
    /// </summary>
    private void UpdateStaggerImpactSlowdown()
    {
        if (!_staggerKnockdownActive)
        {
            if (_knockdownPhase != KnockdownPhase.None || _knockdownRecoveryTauntArmed)
            {
                FinishKnockdownExit("external clear");
            }

            EndKnockdownRootPin("knockdown no longer active");
            if (_staggerAnimatorSlowdownActive)
            {
                RestoreStaggerAnimatorSpeed();
            }

            return;
        }

        MaintainKnockdownRootPin();

        if (creatureAnimator == null)
        {
            ExitStaggerKnockdown("no animator");
            return;
        }

        if (!_rigCaptured && Time.time - _staggerKnockdownStartedAt > KnockdownMaxTotalSeconds)
        {
            ExitStaggerKnockdown("watchdog timeout");
            return;
        }

        var stateInfo = creatureAnimator.GetCurrentAnimatorStateInfo(0);
        if (stateInfo.shortNameHash == StaggerLargeStateHash ||
            stateInfo.shortNameHash == StaggerLargeFromBehindStateHash)
        {
            _staggerKnockdownStateSeen = true;
            _knockdownStateHash = stateInfo.shortNameHash;
            UpdateKnockdownPhases(stateInfo);
            MaintainKnockdownActionWindow();
            return;
        }

        // Ends once the animator leaves the knockdown state after entering it, or when the state
        // has not appeared within a 2.5 s grace period.
        if (_staggerKnockdownStateSeen || Time.time - _staggerKnockdownStartedAt > 2.5f)
        {
            ExitStaggerKnockdown(_staggerKnockdownStateSeen ? "left knockdown state" : "state never entered");
        }
    }
}
