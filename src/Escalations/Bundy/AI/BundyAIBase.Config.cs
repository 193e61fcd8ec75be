/*
 * Advances chained attacks one rep at a time and exposes the tuning values that the rest of the
 * Bundy AI reads. BeginNextChainAttackRep steps a cursor through the active pattern of attack
 * indices. It takes each rep's entry, blend, impact and recover timings from clip-length fractions
 * for lunge chains, or from BundySpinSchedule for spin chains. It then resets the per-action
 * impact, contact and hitbox state and re-enters windup. The server broadcasts the crossfade by
 * ClientRpc; a non-server instance applies it locally. Most config properties read
 * BundyPlugin.ModConfig on each access with a hardcoded fallback, some read the _cachedConfig
 * snapshot that RefreshCachedConfigIfChanged rebuilds, and the virtual defaults are overridden by
 * variants.
 */
using System;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ZENRIRIXCore;
using TelviVia.Bootstrap;
using Random = System.Random;

namespace TelviVia.Escalations.Bundy.AI
{
    public abstract partial class BundyAIBase : EnemyAI
    {
        #region Chained attacks (two-attack actions)
        /// <summary>
        /// Called for each rep after the first in a chain. It turns relative timings into absolute
        /// Time.time deadlines, so it must run on the frame the rep starts. The victim is
        /// dereferenced without a null check on both the lunge path and the log line.
        /// </summary>
        private void BeginNextChainAttackRep(PlayerControllerB victim)
        {
            var pattern = _chainAttackActivePattern;
            // A missing or empty pattern cannot supply an attack index, so the whole chain is torn
            // down instead of starting a rep.
            if (pattern == null || pattern.Length == 0)
            {
                ClearChainAttack();
                return;
            }

            // Per-rep attack: advance the cursor through the pattern.
            _chainAttackPatternCursor = (_chainAttackPatternCursor + 1) % pattern.Length;
            // The cursor was already advanced and wrapped, so the read stays in range. For
            // example, a pattern [2, 5] with the cursor at 1 wraps to 0 and this rep plays attack
            // 2.
            var attackIndex = pattern[_chainAttackPatternCursor];
            // The remaining-reps count is decremented here but not checked. The caller decides
            // whether a next rep is due.
            _chainAttackRepsRemaining--;
            // The rep number counts up from the chain start. It feeds the spin schedule and the
            // "rep n/total" labels.
            _chainAttackRepNumber++;
            // Both the active and the last attack index take this rep's attack, so code that reads
            // either one sees the rep that is playing now.
            _activeAttackIndex = attackIndex;
            _lastAttackIndex = attackIndex;
            float repEntryOffsetSeconds;
            float repBlendSeconds;
            float repImpactSeconds;
            float repRecoverSeconds;
            // The lunge flag is fixed for the whole chain and picks both the timing source here
            // and the lunge handling further down.
            if (_chainAttackRepsLunge)
            {
                // Lunge actions keep the fixed handoff: split-clip entry fraction,
                // an offset that scales with the clip length, rep gap floored at 0.2 s.
                var repClipDuration = GetBasicAttackClipLengthSeconds(attackIndex);
                // The rep starts partway into its clip. With an entry fraction of 0.3 and a 1.0 s
                // clip, the entry offset is 0.3 s.
                repEntryOffsetSeconds = Mathf.Max(0f, ResolvedChainAttackEntryOffsetFraction * repClipDuration);
                repBlendSeconds = Mathf.Max(0.01f, ChainAttackCrossFadeSeconds);
                // The clip's impact delay is shortened by the skipped entry, then floored. With a
                // 0.5 s impact and a 0.3 s entry, the result is 0.2 s unless the minimum is
                // larger.
                repImpactSeconds = Mathf.Max(ChainAttackMinRepImpactSeconds, GetBasicAttackImpactDelay(attackIndex) - repEntryOffsetSeconds);
                // Recover is shortened by the same entry offset but always lands at least 0.1 s
                // after impact, so recover can never come before impact.
                repRecoverSeconds = Mathf.Max(repImpactSeconds + 0.1f, GetBasicAttackRecoverDelay(attackIndex) - repEntryOffsetSeconds);
                // The active window opens AttackActiveLeadSeconds before impact, clamped to no
                // earlier than now. With the defaults and a 0.2 s impact, it opens at +0.12 s.
                _attackActiveWindowStartAt = Time.time + Mathf.Max(0f, repImpactSeconds - AttackActiveLeadSeconds);
                // The window closes AttackActiveTrailSeconds after impact. The defaults give +0.32
                // s for a 0.2 s impact.
                _attackActiveWindowEndAt = Time.time + repImpactSeconds + AttackActiveTrailSeconds;
                // The next rep is handed off at the handoff fraction measured from the entry
                // point. A handoff of 0.8 and an entry of 0.3 on a 1.0 s clip gives 0.5 s.
                var repStep = (ResolvedChainAttackHandoffFraction - ResolvedChainAttackEntryOffsetFraction) * repClipDuration;
                _chainAttackNextRepAt = Time.time + Mathf.Max(ChainAttackMinHandoffSeconds, repStep);
            }
            else
            {
                // Spin actions take every rep timing from the spin schedule.
                var revolution = BundySpinSchedule.Revolution(
                    _chainAttackRepNumber,
                    _chainAttackTotalReps,
                    AttackActiveLeadSeconds,
                    AttackActiveTrailSeconds);
                // Spin timings come back as offsets from now. Each one, including the window
                // bounds and the next-rep time, is added to Time.time below.
                repEntryOffsetSeconds = revolution.EntryOffsetSeconds;
                repBlendSeconds = revolution.BlendSeconds;
                repImpactSeconds = revolution.ImpactSeconds;
                repRecoverSeconds = revolution.RecoverSeconds;
                _attackActiveWindowStartAt = Time.time + revolution.WindowStartSeconds;
                _attackActiveWindowEndAt = Time.time + revolution.WindowEndSeconds;
                _chainAttackNextRepAt = Time.time + revolution.EndSeconds;
            }
            // Stores this rep's shortened impact delay so impact timing uses it instead of the
            // clip's full delay.
            _chainAttackRepImpactDelayOverride = repImpactSeconds;
            // Restarting the action clock and clearing the hit, contact and resolved flags makes
            // each rep count as a fresh action. Without this, a hit from the last rep would carry
            // into this one.
            _actionStartedAt = Time.time;
            _attackHitConfirmed = false;
            _hasLastAttackContactPoint = false;
            _actionImpactResolved = false;
            _actionRecoverResolved = false;
            // These deadlines are the absolute form of the impact and recover delays computed
            // above for this rep.
            _actionImpactFallbackAt = Time.time + repImpactSeconds;
            _actionRecoverFallbackAt = Time.time + repRecoverSeconds;
            _chainsawWallImpactResolved = false;
            // Clears the contact latch and the cached contact colliders so contact state from the
            // previous rep does not carry over.
            ClearBasicAttackContactLatch();
            InvalidateAttackContactColliderCache();
            // Close the previous rep's blade hitbox so the new rep opens a fresh
            // sweep at its own impact window.
            ClearChainsawBladeHitboxWindow("sequence rep handoff");

            if (_chainAttackRepsLunge)
            {
                // A lunge needs both variant support and a clear path to the victim's current
                // position. Otherwise the rep swings in place.
                var clearLungePath = HasClearLungePathTo(victim.transform.position, victim);
                _lungeActive = UsesAttackLunge && clearLungePath;
                if (_lungeActive)
                    CommitLungeAim(victim.transform.position);
            }
            else
            {
                // Spin reps don't lunge.
                _lungeActive = false;
                // Clearing the aim stops a lunge aim left over from a lunge action from steering a
                // spin rep.
                ClearLungeAim();
            }

            // Windup is re-entered for each rep, and the label and rep count are passed for the
            // phase change.
            EnterAttackPhase(AttackPhase.Windup, $"{_chainAttackLabel} rep {_chainAttackRepNumber}/{_chainAttackTotalReps}");
            // Rep handoffs pulse the chainsaw swell.
            if (IsServer && UsesMovementLoopSwingModulation && !_sawStalled)
                PulseChainsawSwellClientRpc(repImpactSeconds + 0.3f);
            // The attack index is written to the animator before the crossfade is played.
            SetAnimatorInteger("AttackIndex", attackIndex);
            // Only the server sends the RPC. A non-server instance applies the crossfade directly
            // with the same index, blend and entry offset.
            if (IsServer)
                PlayChainAttackSwingCrossFadeClientRpc(attackIndex, repBlendSeconds, repEntryOffsetSeconds);
            else
                ApplyChainAttackSwingCrossFade(attackIndex, repBlendSeconds, repEntryOffsetSeconds);
            // The log records the rep's resolved index, target, distance, lunge decision, entry
            // and blend for combat tracing.
            LogInfo(BundyLogCategory.Combat, 0,
                $"{_chainAttackLabel} rep {_chainAttackRepNumber}/{_chainAttackTotalReps}: attackIndex={attackIndex}, " +
                $"target={PlayerLabel(victim)}, dist={Vector3.Distance(transform.position, victim.transform.position):F2}m, " +
                $"lunge={_lungeActive}, entry={repEntryOffsetSeconds:F2}s, blend={repBlendSeconds:F2}s.");
        }
        #endregion

        #region Config-driven runtime values
        // Volume multiplier for the Bundy voice one-shots. A null BundyPlugin.ModConfig
        // falls back to 0.75 rather than full volume.
        private float VoiceAudioVolume
        {
            // Unlike the clamped reads below, this value is passed through without a range check.
            get => BundyPlugin.ModConfig?.BundyVoiceVolume?.Value ?? 0.75f;
        }

        private static float HeavyGaitFootstepNoiseScale
        {
            // The footstep noise scale is clamped to 1–4. A config value of 5 reads as 4, and 0.5
            // reads as 1.
            get => Mathf.Clamp(BundyPlugin.ModConfig?.BundyHeavyGaitFootstepNoiseScale?.Value ?? 1.75f, 1f, 4f);
        }

        // The soft blood layer under body-impact sounds. Read per play so config
        // changes apply live.
        private static bool BloodLayerEnabled =>
            BundyPlugin.ModConfig?.BundyBloodLayer?.Value ?? true;

        /// <summary>
        /// The blood layer volume is clamped to 0–1, so it can never boost the layer above its clip
        /// level.
        /// </summary>
        private static float BloodLayerVolumeScale =>
            Mathf.Clamp01(BundyPlugin.ModConfig?.BundyBloodLayerVolume?.Value
                ?? 0.45f);

        /// <summary>
        /// The gap is clamped to 0–0.5 s. A config value of 0.8 reads as 0.5.
        /// </summary>
        private static float BloodLayerGapSeconds =>
            Mathf.Clamp(BundyPlugin.ModConfig?.BundyBloodLayerGapSeconds?.Value
                ?? 0.06f, 0f, 0.5f);

        /// <summary>
        /// The duck gain depends only on RangeExtensionEnabled: 0.35 when it is on, 0.55 when it is
        /// off.
        /// </summary>
        private static float LoopSpeechDuckGain =>
            RangeExtensionEnabled ? 0.35f : 0.55f;

        /// <summary>
        /// This and the next two properties read the snapshot, so they only pick up config edits
        /// after RefreshCachedConfigIfChanged has rebuilt it.
        /// </summary>
        private static bool ContactSwellOverridesSpeechDuck =>
            _cachedConfig.ContactSwellOverridesSpeechDuck;

        private static bool BladeProximityModulationEnabled =>
            _cachedConfig.BladeProximityModulationEnabled;

        private static float BladeProximityNearGain =>
            _cachedConfig.BladeProximityNearGain;

        private static bool TauntLoopOscillationEnabled =>
            BundyPlugin.ModConfig?.ChainsawTauntLoopOscillation?.Value
                ?? true;

        private static bool TauntStompFootstepsEnabled =>
            BundyPlugin.ModConfig?.BundyTauntStompFootsteps?.Value
                ?? true;

        /// <summary>
        /// The stomp volume scale is clamped to 1–2, so it can only raise the stomp volume.
        /// </summary>
        private static float TauntStompVolumeScale =>
            Mathf.Clamp(BundyPlugin.ModConfig?.BundyTauntStompVolumeScale?.Value
                ?? 1.35f, 1f, 2f);

        private static bool VoiceDistanceReverbEnabled =>
            BundyPlugin.ModConfig?.BundyVoiceDistanceReverb?.Value
                ?? true;

        private static bool VoiceDistanceSpreadEnabled =>
            BundyPlugin.ModConfig?.BundyVoiceDistanceSpread?.Value
                ?? true;

        /// <summary>
        /// When the config is absent, the fallback is LoopModulationMaxPitch. The value is then
        /// clamped to 1–2 like the read config value.
        /// </summary>
        private static float VoiceOutdoorVolumeScale =>
            Mathf.Clamp(BundyPlugin.ModConfig?.BundyVoiceOutdoorVolumeScale?.Value
                ?? LoopModulationMaxPitch, 1f, 2f);

        /// <summary>
        /// This mirrors the lunge flag that BeginNextChainAttackRep sets for each rep.
        /// </summary>
        private bool LungeAimActive => _lungeActive;

        protected virtual string VariantName => "Bundy";

        protected virtual float WalkSpeed => 3.5f;

        protected virtual float RunSpeed => 5f;

        /// <summary>
        /// Sprint defaults to run speed, so a variant sprints faster only if it overrides this.
        /// </summary>
        protected virtual float SprintSpeed => RunSpeed;

        protected virtual bool UsesOverheadSprint => false;

        protected virtual int BasicAttackDamage => 30;

        protected virtual int FinisherBodyCount => 1;

        protected virtual bool UsesPullStart => false;

        protected virtual bool BasicActionsEnabled => true;

        protected virtual bool FinishersEnabled => false;

        protected virtual bool UsesForcedCriticalFinisherGate => false;

        protected virtual BundyAudioCue BasicAttackDamageAudioCue => BundyAudioCue.Punch;

        protected virtual float BasicAttackDamageAudioVolume => PunchAudioVolume;

        protected virtual BundyAudioCue? FinisherDamageAudioCue => null;

        protected virtual BundyAudioCue? PullStartAudioCue => null;

        protected virtual BundyAudioCue? MovementLoopAudioCue => null;

        protected virtual float MovementLoopAudioVolume => _cachedConfig.MovementLoopAudioVolume;

        protected virtual bool KeepMovementLoopAudioUntilBasicAttackImpact => false;

        protected virtual bool UsesFiniteMovementLoopAudioWindow => false;

        protected virtual bool MovementLoopAudioClipLoops => false;

        protected virtual bool StartsMovementLoopAudioOnPullStart => false;

        protected virtual bool RequiresActiveMovementLoopAudioForAttacks => false;

        protected virtual float MovementLoopAudioWindowFallbackSeconds => 45f;

        protected virtual bool UsesSawStallCycle => false;

        protected virtual bool UsesMovementLoopSwingModulation => false;

        protected bool IsSawStalled => _sawStalled;

        protected virtual float PostBasicAttackWalkSeconds => 0f;

        protected virtual bool UsesManualTargetFacing => false;

        protected virtual bool ManualPursuitControlsAgentRotation => false;

        protected virtual bool ManualPursuitFacingWhileMoving => true;

        /// <summary>
        /// The facing distance is the smaller of the close range and the stop distance plus 0.75. A
        /// 1.5 m stop distance gives 2.25 m when the close range is larger.
        /// </summary>
        protected virtual float ManualPursuitFacingDistance => Mathf.Min(ManualFacingCloseRange, StopDistance + 0.75f);

        protected virtual float ManualPursuitTurnSpeedDegrees => AgentAngularSpeedDegrees;

        protected virtual float ManualActionTurnSpeedDegrees => ActionTurnSpeedDegrees;

        protected virtual float AgentAngularSpeedDegrees => DefaultAgentAngularSpeedDegrees;

        protected virtual float AgentAcceleration => DefaultAgentAcceleration;

        protected virtual bool TurnClipsEnabled => false;

        protected virtual float TurnClipMinYawDegrees => BoundaryEntryFailsafeObserverConeDegrees;

        protected virtual float VisualYawCorrectionDegrees => 0f;

        protected virtual float RunVisualYawCorrectionDegrees => VisualYawCorrectionDegrees;

        protected virtual float RunVisualRollCorrectionDegrees => 0f;

        protected virtual bool UsesAttackLunge => false;

        /// <summary>
        /// The lunge runs at least 8 m/s. With the default 5 m/s run speed, it lunges at 8.
        /// </summary>
        protected virtual float AttackLungeSpeed => Mathf.Max(RunSpeed, 8f);

        protected virtual float AttackLungeStopDistance => 1f;

        /// <summary>
        /// The defaults give 1.05 + 0.45 = 1.5 m standoff between the root and the target.
        /// </summary>
        protected virtual float AttackLungeBladeStandoff =>
            BasicAttackContactForwardOffset + BasicAttackContactRadius * 0.5f;

        /// <summary>
        /// The default reuses FinisherGoreBedVolume as its value.
        /// </summary>
        protected virtual float AttackLungeCommitFraction => FinisherGoreBedVolume;

        // No stop-and-wind prelude by default.
        protected virtual float AttackLungeWindupHoldSeconds => 0f;

        protected virtual float LungeArrivalToleranceMeters => 0.1f;

        protected virtual float TurnClipCooldownSeconds => 1.1f;

        protected virtual float TurnClipMaxDistance => 8f;

        protected virtual bool TurnClipsCanInterruptMovement => false;

        /// <summary>
        /// Turn180 holds root sync for 0.75 s. Every other turn index uses 0.55 s.
        /// </summary>
        protected virtual float GetTurnClipRootSyncSeconds(int turnIndex) =>
            turnIndex == BundyAnimatorParams.Turn180 ? 0.75f : 0.55f;

        protected virtual bool RequiresPhysicalBasicAttackContact => false;

        protected virtual float BasicAttackContactForwardOffset => 1.05f;

        protected virtual float BasicAttackContactVerticalOffset => 1.0f;

        protected virtual float BasicAttackContactRadius => 0.9f;

        protected virtual float BasicAttackContactLatchSeconds => 0.45f;

        /// <summary>
        /// The default reach is 1.05 + 0.9 + 1 = 2.95 m from the root.
        /// </summary>
        protected virtual float MaxPhysicalBasicAttackRootReach =>
            BasicAttackContactForwardOffset + BasicAttackContactRadius + 1f;

        /// <summary>
        /// A latched contact is allowed at least the unlatched reach, or more when the attack start
        /// range plus the radius and 1 m is larger.
        /// </summary>
        protected virtual float MaxLatchedPhysicalBasicAttackRootReach =>
            Mathf.Max(
                MaxPhysicalBasicAttackRootReach,
                GetBasicAttackStartRange(BasicAttackRange) + BasicAttackContactRadius + 1f);

        /// <summary>
        /// The lead and trail set how far the active window extends before and after impact in the
        /// lunge timing above.
        /// </summary>
        protected virtual float AttackActiveLeadSeconds => 0.08f;

        protected virtual float AttackActiveTrailSeconds => 0.12f;

        protected virtual float BasicAttackVisualExitBlendSeconds => 0.05f;


        // CommitLungeAim turn rate (deg/s) while a lunge is active. Infinity = snap.
        protected virtual float LungeCommitFacingTurnSpeedDegrees => float.PositiveInfinity;

        protected virtual bool UsesLocomotionSpeedMultiplier => false;

        protected virtual bool UsesSourcePackNormalLocomotionPlayback => false;

        protected virtual float LocomotionSpeedMultiplierMin => 0.2f;

        protected virtual float LocomotionSpeedMultiplierMax => 2.5f;

        /// <summary>
        /// Each clip cadence defaults to its matching move speed, so walk, run and sprint clips are
        /// scaled against WalkSpeed, RunSpeed and SprintSpeed unless overridden.
        /// </summary>
        protected virtual float LocomotionWalkClipCadence => WalkSpeed;

        protected virtual float LocomotionRunClipCadence => RunSpeed;

        protected virtual float LocomotionSprintClipCadence => SprintSpeed;

        protected virtual bool UsesDirectionalLocomotion => false;

        protected virtual float DirectionalLocomotionResponse => 10f;

        protected virtual float DirectionalLocomotionAxisYawDegrees => 0f;

        protected virtual float DirectionalRunLocomotionAxisYawDegrees => DirectionalLocomotionAxisYawDegrees;

        protected virtual bool UsesObservedVelocityIdleDemotion => false;

        protected virtual float ObservedVelocityIdleDemotionHoldSeconds => 0.35f;

        protected virtual bool LockDirectionalLocomotionToForward => false;

        protected virtual float DirectionalMoveDeadband => 0.12f;

        protected virtual bool UsesCombatManeuvers => false;

        /// <summary>
        /// The default reuses the value of LoopModulationAbsoluteMaxPitch.
        /// </summary>
        protected virtual float CombatManeuverDuration => LoopModulationAbsoluteMaxPitch;

        protected virtual bool StaggersEnabled => false;

        protected virtual bool TauntsEnabled => false;

        protected virtual bool UsesPerceptionAcquireRev => false;

        /// <summary>
        /// The idle chainsaw loop is used only while stranger targeting is on, some pursuit mode is
        /// set, and perception has not reached Hunt.
        /// </summary>
        protected bool ShouldUseIdleChainsawLoop =>
            _strangerTargetingActive &&
            _pursuitMode != PursuitMode.None &&
            _strangerPerceptionState != StrangerPerceptionState.Hunt;
        #endregion

        #region Subclass hooks
        // Ship-sabotage siege entry: force a battery sabotage target, then run
        // the battery sabotage route.
        protected virtual bool TryEnterShipSiege(PlayerControllerB target)
        {
            // The target argument is not used. The hook forces a battery sabotage target and
            // returns whatever the battery route reports.
            BundyShipSystemsBridge.TryForceBatterySabotageTarget(this);
            return TryRunBatterySabotageRoute();
        }

        // Stagger hook: variants play their own stagger clips.
        protected virtual void PlayStaggerAnimation(int staggerType)
        {
        }
        #endregion

        #region Finisher prop hooks
        // Toggles the staged prop behind bodyIndex. Base no-op until a variant
        // overrides it.
        protected virtual void SetFinisherPropVisibilityLocal(int bodyIndex, bool visible)
        {
        }

        /// <summary>
        /// This is a no-op in the base class, so resetting props only does something in variants
        /// that stage props.
        /// </summary>
        protected virtual void ResetActionPropVisibilityLocal()
        {
        }
        # endregion

        #region Gameplay config reads (static, read-through)
        /// <summary>
        /// Rebuilds the snapshot only when the config object or its Version changes. For example,
        /// the same object going from version 3 to 4 triggers a re-read. A null config counts as
        /// version 0.
        /// </summary>
        private static void RefreshCachedConfigIfChanged()
        {
            var cfg = BundyPlugin.ModConfig;
            var version = cfg?.Version ?? 0;
            // Both the reference and the version must match to skip the rebuild, so replacing the
            // config object forces a re-read even if its Version is the same.
            if (ReferenceEquals(cfg, _cachedConfigSource) && version == _cachedConfigVersion) return;
            // The source and version are stored only after the snapshot is read, and they are what
            // the next call compares against.
            _cachedConfig = CachedConfigSnapshot.Read(cfg);
            _cachedConfigSource = cfg;
            _cachedConfigVersion = version;
        }

        /// <summary>
        /// Read from the snapshot, so it can lag a config edit until the next refresh.
        /// </summary>
        private float RunThreshold => _cachedConfig.RunThreshold;

        private bool FarSprintEnabled => _cachedConfig.FarSprintEnabled;

        private float FarSprintMinDistanceMeters
        {
            // Read live from the config with a 60 m fallback, so an edit applies on the next
            // access.
            get => BundyPlugin.ModConfig?.FarSprintMinDistanceMeters?.Value ?? 60f;
        }
        private bool TeleporterRevealEnabled
        {
            get => BundyPlugin.ModConfig?.TeleporterRevealEnabled?.Value
                ?? true;
        }
        private bool ShipSiegeFallbackEnabled
        {
            get => BundyPlugin.ModConfig?.ShipSiegeFallbackEnabled?.Value
                ?? true;
        }
        private float ShipSiegeProwlRadiusMeters
        {
            get => BundyPlugin.ModConfig?.ShipSiegeProwlRadiusMeters?.Value
                ?? 3.5f;
        }
        private float ShipSiegePoundIntervalSeconds
        {
            get => BundyPlugin.ModConfig?.ShipSiegePoundIntervalSeconds?.Value
                ?? 3.5f;
        }
        /// <summary>
        /// Stop distance and basic attack range come from the snapshot, unlike the neighbouring
        /// live reads.
        /// </summary>
        private float StopDistance => _cachedConfig.StopDistance;
        private float BasicAttackRange => _cachedConfig.BasicAttackRange;
        private float FinisherAttackRange
        {
            get => BundyPlugin.ModConfig?.FinisherAttackRange?.Value ?? 2.75f;
        }
        private float AttackCooldown
        {
            get => BundyPlugin.ModConfig?.AttackCooldown?.Value ?? 2f;
        }
        // Combat-maneuver payoff guards.
        private bool CombatManeuverAttackGuardEnabled
        {
            get => BundyPlugin.ModConfig?.CombatManeuverAttackGuard?.Value
                ?? true;
        }
        private float CombatManeuverAttackDwellSeconds
        {
            get => BundyPlugin.ModConfig?.CombatManeuverAttackDwellSeconds?.Value
                ?? 0.45f;
        }
        private float CombatManeuverMinWindowSeconds
        {
            get => BundyPlugin.ModConfig?.CombatManeuverMinWindowSeconds?.Value
                ?? 0.55f;
        }
        private float CombatManeuverArcStepDegrees
        {
            get => BundyPlugin.ModConfig?.CombatManeuverArcStepDegrees?.Value
                ?? 65f;
        }
        private float CombatManeuverArrivalHoldSeconds
        {
            get => BundyPlugin.ModConfig?.CombatManeuverArrivalHoldSeconds?.Value
                ?? 0.35f;
        }
        /// <summary>
        /// The raw value is not clamped. A config value of -2 reaches the effective read as -2 and
        /// becomes 0 there.
        /// </summary>
        private float NonTargetInterruptRange =>
            BundyPlugin.ModConfig?.NonTargetInterruptRange?.Value ?? 8f;

        // Clamped read for interrupt decisions: negative values read as disabled.
        private float EffectiveNonTargetInterruptRange => Mathf.Max(0f, NonTargetInterruptRange);

        private float MultiAttackNearbyRange
        {
            get => BundyPlugin.ModConfig?.MultiAttackNearbyRange?.Value ?? 3.25f;
        }

        // Stranger acquisition tuning.
        private float StrangerPingIntervalSeconds =>
            BundyPlugin.ModConfig?.StrangerPingIntervalSeconds?.Value ?? 7f;

        private float PingPositionNoiseMeters =>
            BundyPlugin.ModConfig?.PingPositionNoiseMeters?.Value ?? 12f;

        private float SearchWindowSeconds =>
            BundyPlugin.ModConfig?.SearchWindowSeconds?.Value ?? 25f;

        private float HearingRadiusMeters =>
            BundyPlugin.ModConfig?.HearingRadiusMeters?.Value ?? 14f;

        private float SightMemoryGraceSeconds =>
            BundyPlugin.ModConfig?.SightMemoryGraceSeconds?.Value ?? 2.5f;

        private float StrangerSightProximityMeters
        {
            get => BundyPlugin.ModConfig?.StrangerSightProximityMeters?.Value
                ?? 3.5f;
        }

        private float PursuitMemorySeconds =>
            BundyPlugin.ModConfig?.PursuitMemorySeconds?.Value
                ?? 9f;

        // Post-arrival hunt dwell.
        private bool HuntDwellEnabled =>
            BundyPlugin.ModConfig?.HuntDwellEnabled?.Value
                ?? true;

        private float NoiseContactHuntDwellSeconds =>
            BundyPlugin.ModConfig?.NoiseContactHuntDwellSeconds?.Value
                ?? 8f;

        // World Noise Bus.
        private bool WorldNoiseBusEnabled
        {
            get => BundyPlugin.ModConfig?.WorldNoiseBusEnabled?.Value
                ?? true;
        }

        private float WorldNoiseRadiusScale =>
            BundyPlugin.ModConfig?.WorldNoiseRadiusScale?.Value
                ?? 1f;

        private float WorldNoiseLiveConfidenceThreshold =>
            BundyPlugin.ModConfig?.WorldNoiseLiveConfidenceThreshold?.Value
                ?? 0.9f;

        private float WorldNoisePositionNoiseMeters =>
            BundyPlugin.ModConfig?.WorldNoisePositionNoiseMeters?.Value
                ?? 8f;

        private float WorldNoiseAttributionRadiusMeters =>
            BundyPlugin.ModConfig?.WorldNoiseAttributionRadiusMeters?.Value
                ?? 4f;

        private float WorldNoiseEventCooldownSeconds =>
            BundyPlugin.ModConfig?.WorldNoiseEventCooldownSeconds?.Value
                ?? 3f;

        // Exit-lurk matcher.
        private bool ExitLurkEnabled =>
            BundyPlugin.ModConfig?.ExitLurkEnabled?.Value
                ?? true;

        private bool CrossBoundaryPathSuppressionEnabled =>
            BundyPlugin.ModConfig?.CrossBoundaryPathSuppressionEnabled?.Value
                ?? true;

        private float CrossingRouteCacheSeconds =>
            BundyPlugin.ModConfig?.CrossingRouteCacheSeconds?.Value
                ?? 5f;

        private bool LongRangeAsyncReachabilityEnabled =>
            BundyPlugin.ModConfig?.LongRangeAsyncReachabilityEnabled?.Value
                ?? true;

        private bool SmartBoundaryLinkGateEnabled =>
            BundyPlugin.ModConfig?.SmartBoundaryLinkGateEnabled?.Value
                ?? true;

        private float ExitLurkMaxPathMeters =>
            BundyPlugin.ModConfig?.ExitLurkMaxPathMeters?.Value
                ?? 60f;

        private float ExitLurkMaxTargetDistanceMeters =>
            BundyPlugin.ModConfig?.ExitLurkMaxTargetDistanceMeters?.Value
                ?? 40f;

        private float ExitLurkAbandonDistanceFactor =>
            BundyPlugin.ModConfig?.ExitLurkAbandonDistanceFactor?.Value
                ?? 1.5f;

        private float ExitLurkRaceMargin =>
            BundyPlugin.ModConfig?.ExitLurkRaceMargin?.Value
                ?? 1.35f;

        private float ExitLurkCommitSeconds =>
            BundyPlugin.ModConfig?.ExitLurkCommitSeconds?.Value
                ?? 20f;

        private float ExitLurkCooldownSeconds =>
            BundyPlugin.ModConfig?.ExitLurkCooldownSeconds?.Value
                ?? 45f;

        /// <summary>
        /// The roam point count is not clamped, so a zero or negative value passes through to
        /// callers as is.
        /// </summary>
        private int SearchRoamPointCount =>
            BundyPlugin.ModConfig?.SearchRoamPointCount?.Value ?? 3;

        private float SearchRoamRadiusMeters =>
            BundyPlugin.ModConfig?.SearchRoamRadiusMeters?.Value ?? 10f;

        // Calm-era escalation: the ping interval and position noise ramp from the
        // base pair to the escalated pair.
        private float StrangerEscalationStartSeconds =>
            BundyPlugin.ModConfig?.StrangerEscalationStartSeconds?.Value ?? 120f;
        /// <summary>
        /// The escalation duration sets how long the ramp from the base values to the escalated
        /// values takes once it has started.
        /// </summary>
        private float StrangerEscalationDurationSeconds =>
            BundyPlugin.ModConfig?.StrangerEscalationDurationSeconds?.Value ?? 300f;
        /// <summary>
        /// The escalated pair is tighter by default: pings every 3.5 s instead of 7, with 4 m of
        /// position noise instead of 12.
        /// </summary>
        private float EscalatedStrangerPingIntervalSeconds =>
            BundyPlugin.ModConfig?.EscalatedStrangerPingIntervalSeconds?.Value ?? 3.5f;
        private float EscalatedPingPositionNoiseMeters =>
            BundyPlugin.ModConfig?.EscalatedPingPositionNoiseMeters?.Value ?? 4f;

        // Stagger bar.
        private float StaggerBarMax => _cachedConfig.StaggerBarMax;

        private float StaggerBarDamagePerForce
        {
            // The fallback of 5 applies only when the config or this entry is missing, and the
            // value is not clamped.
            get => BundyPlugin.ModConfig?.StaggerBarDamagePerForce?.Value ?? 5f;
        }

        private float StaggerBarDamageMin
        {
            // The minimum stagger damage falls back to 4 and is not clamped here.
            get => BundyPlugin.ModConfig?.StaggerBarDamageMin?.Value ?? 4f;
        }
        #endregion
    }
}
