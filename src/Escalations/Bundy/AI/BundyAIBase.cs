/*
 * Holds the shared state and fixed tuning values for an abstract EnemyAI-derived chainsaw enemy,
 * covering locomotion, navigation recovery, entrance crossing, attacks, finishers, knockdowns,
 * audio layering and door handling. The class is partial, and every member here is either a
 * constant, an instance field or a static field, so behaviour lives in methods that read and write
 * these values. Instance fields start at their language defaults: false, zero, null or the world
 * origin for vectors. Static fields are shared by every instance in the process, so the
 * reflection, renderer, material, entrance and config caches kept there outlive any single enemy.
 * Concrete subclasses must supply attack choice and finisher playback through the two abstract
 * methods at the end.
 */
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using TelviVia.Escalations.Bundy.HitReactions;

namespace TelviVia.Escalations.Bundy.AI;

public abstract partial class BundyAIBase : EnemyAI
{
    /// <summary>
    /// Fixed attack indices for the two door-sawing variants. As consts they are copied into each
    /// use at compile time, so changing them means rebuilding everything that refers to them.
    /// </summary>
    private const int DoorSawAttackIndex = 3;
    private const int HingeSawAttackIndex = 4;
    /// <summary>
    /// Door-saw approach stops at 0.1 m, far tighter than the 1.15 m ActionApproachStopDistance
    /// used for ordinary actions.
    /// </summary>
    private const float DoorSawApproachStopMetres = 0.1f;
    /// <summary>
    /// World point the saw is turned toward while cutting a door. It reads as the world origin
    /// until something assigns it.
    /// </summary>
    private Vector3 _doorSawFacePoint;

    /// <summary>
    /// Expressed in normalized clip time, where 1 is one full play-through: 0.96 on a 2.5 s clip
    /// lands at 2.4 s, leaving 0.1 s of clip.
    /// </summary>
    private const float PullStartClipCompleteNormalizedTime = 0.96f;
    private const float PullStartClipEndTailSeconds = 0.15f;
    /// <summary>
    /// Upper bound, in seconds, on how far the pull-start can be retimed. It is well above the 3.25
    /// s PullStartFallbackSeconds.
    /// </summary>
    private const float PullStartMaxRetimedSeconds = 6f;
    /// <summary>
    /// Per-pull-start flags: one notes that the clip was observed playing, the other that its
    /// timing was already adjusted.
    /// </summary>
    private bool _pullStartClipSeen;
    private bool _pullStartRetimed;

    /// <summary>
    /// Time the saw entered a stall, and the earliest time the next stall-hold log line may be
    /// written.
    /// </summary>
    private float _sawStalledAt;
    private float _nextSawStallHoldLogAt;

    /// <summary>
    /// Cached prop transform and its renderer array. They are kept as a pair, so replacing one
    /// without the other leaves them describing different objects.
    /// </summary>
    private Transform _runtimeChainsawPropCache;
    private Renderer[] _runtimeChainsawRendererCache;

    /// <summary>
    /// Lift applied to finisher blood, 0.35 units upward.
    /// </summary>
    private const float FinisherBloodUpwardLift = 0.35f;
    /// <summary>
    /// Static, so one renderer cache is shared by all instances. The player field records whose
    /// renderers the array holds, so the array only applies to that player.
    /// </summary>
    private static PlayerControllerB s_bloodRendererCachePlayer;
    private static Renderer[] s_bloodRendererCache;
    /// <summary>
    /// Reflected field handle, which is why System.Reflection is imported. The resolved flag lets a
    /// lookup that found nothing (a null handle) be told apart from one never tried.
    /// </summary>
    private static FieldInfo _networkAnimatorTransitionHashField;
    private static bool _networkAnimatorTransitionHashResolved;
    /// <summary>
    /// Static warning latch, so a warning guarded by it is shared across every instance rather than
    /// repeated per enemy.
    /// </summary>
    private static bool _spinCrossFadeMarkWarned;
    /// <summary>
    /// Lazily found NetworkAnimator on the root. The companion flag separates "not looked up yet"
    /// from "looked up and absent".
    /// </summary>
    private NetworkAnimator _rootNetworkAnimator;
    private bool _rootNetworkAnimatorResolved;
    /// <summary>
    /// Knockdown root pin. It keeps the pinned position and the agent's updatePosition and
    /// updateRotation settings plus the rigidbody's kinematic flag as they were before pinning, so
    /// those settings can be put back afterwards.
    /// </summary>
    private bool _knockdownRootPinActive;
    private Vector3 _knockdownRootPinPosition;
    private bool _knockdownPinSavedAgentUpdatePosition;
    private bool _knockdownPinSavedAgentUpdateRotation;
    private Rigidbody _knockdownPinRigidbody;
    private bool _knockdownPinSavedRigidbodyKinematic;
    /// <summary>
    /// Get-up is treated as complete at 0.99 normalized time, just short of the clip's end.
    /// </summary>
    private const float KnockdownGetUpCompleteNormalizedTime = 0.99f;
    /// <summary>
    /// The hold lasts between 8 and 10 s inside an 18 s overall cap. A 10 s hold leaves at least 8
    /// s of the cap for everything else in the knockdown.
    /// </summary>
    private const float KnockdownHoldMinSeconds = 8f;
    private const float KnockdownHoldMaxSeconds = 10f;
    private const float KnockdownMaxTotalSeconds = 18f;
    /// <summary>
    /// Lead times before an action window. A knockdown opens its window 0.75 s early, a stun hold
    /// only 0.1 s early.
    /// </summary>
    private const float KnockdownActionWindowLeadSeconds = 0.75f;
    private const float StunHoldActionWindowLeadSeconds = 0.1f;
    /// <summary>
    /// Minimum 8 s between recovery taunts. The armed flag and next-allowed time below track that
    /// cooldown.
    /// </summary>
    private const float KnockdownRecoveryTauntCooldownSeconds = 8f;
    private KnockdownPhase _knockdownPhase;
    private int _knockdownStateHash;
    private bool _knockdownRecoveryTauntArmed;
    private float _nextKnockdownRecoveryTauntAt;

    /// <summary>
    /// Search chatter is jittered by 0.3, and knowledge counts as recent for 45 s.
    /// </summary>
    private const float SearchChatterJitter = 0.3f;
    private const float SearchChatterRecentKnowledgeSeconds = 45f;
    private const float PostEventVocalChatterGapSeconds = 4f;
    private const float HuntExitChatterGraceSeconds = 5f;
    /// <summary>
    /// A masked-enemy scan every 1 s within 14 m, with a 45 s cooldown between reactions, allows up
    /// to about 45 scans between two reactions.
    /// </summary>
    private const float MaskedReactionScanIntervalSeconds = 1f;
    private const float MaskedReactionRangeMeters = 14f;
    private const float MaskedReactionCooldownSeconds = 45f;
    /// <summary>
    /// Dedicated door audio source and the point where the last kick landed.
    /// </summary>
    private AudioSource _doorAudioSource;
    private Vector3 _doorKickPoint;
    private const float DoorKickVolume = 1f;
    private const float DoorBreakawayVolume = 0.7f;
    private const float DoorLandVolume = 0.9f;
    /// <summary>
    /// A door landing within 1.5 m of the kick point counts as near it.
    /// </summary>
    private const float DoorLandKickRadiusMetres = 1.5f;
    /// <summary>
    /// The loop start ramps over 0.6 s, starting at 0.6 pitch and 0.4 volume.
    /// </summary>
    private const float LoopStartRampSeconds = 0.6f;
    private const float LoopStartRampPitchStart = 0.6f;
    private const float LoopStartRampVolumeStart = 0.4f;
    /// <summary>
    /// Unity Coroutine handle for a delayed loop start. Keeping the handle is what allows it to be
    /// passed to StopCoroutine before it runs.
    /// </summary>
    private Coroutine _pendingLoopStartRoutine;
    /// <summary>
    /// Set when the loop begins while the pull-start tail is still sounding. The entry fade then
    /// lasts 0.3 s from 0.45 volume.
    /// </summary>
    private bool _loopEntryUnderPullStartTail;
    private const float LoopEntryFadeSeconds = 0.3f;
    private const float LoopEntryFadeVolumeStart = 0.45f;
    /// <summary>
    /// Grace period, in seconds, granted to the pull-start tail.
    /// </summary>
    private const float PullStartTailGraceSeconds = 1.5f;
    /// <summary>
    /// Extra audio sources for the layered chain, high and near loops. The active flag and smoothed
    /// throttle describe their shared state.
    /// </summary>
    private AudioSource _loopChainLayerSource;
    private AudioSource _loopHighLayerSource;
    private AudioSource _nearChainLayerSource;
    private bool _loopLayeredActive;
    private float _loopThrottleSmoothed;
    /// <summary>
    /// Throttle never goes below 0.3, is smoothed over 0.12 s, and names 6 m/s as full speed. 3 m/s
    /// is half of that figure.
    /// </summary>
    private const float LoopThrottleFloor = 0.3f;
    private const float LoopThrottleSmoothingSeconds = 0.12f;
    private const float LoopThrottleSpeedFullMetersPerSecond = 6f;
    private const float LoopThrottleProximityDrive = 0.6f;
    /// <summary>
    /// Minimum mix levels: 0.45 for the chain layer and 0.1 for the high layer.
    /// </summary>
    private const float LayerChainMixFloor = 0.45f;
    private const float LayerHighMixFloor = 0.1f;
    /// <summary>
    /// Current bog amount applied to the saw while cutting, plus the source for the cut-resistance
    /// sound.
    /// </summary>
    private float _sawBogCurrent;
    private AudioSource _cutResistanceSource;
    /// <summary>
    /// Cutting is capped at 12 s.
    /// </summary>
    private const float SawCuttingMaxSeconds = 12f;
    /// <summary>
    /// Bog envelope values. The 0.06 s attack is much shorter than the 0.4 s release, so bog rises
    /// quickly and eases off slowly.
    /// </summary>
    private const float SawBogBaseline = 0.55f;
    private const float SawBogPulseSeconds = 0.6f;
    private const float SawBogAttackSeconds = 0.06f;
    private const float SawBogReleaseSeconds = 0.4f;
    private const float SawBogPitchDrop = 0.16f;
    /// <summary>
    /// The cutting throttle ceiling of 0.3 equals LoopThrottleFloor.
    /// </summary>
    private const float CuttingThrottleCeiling = 0.3f;
    private const float CutResistanceVolume = 0.9f;
    /// <summary>
    /// Last raw loop speed and the next time a swing whoosh may play.
    /// </summary>
    private float _lastLoopRawSpeed;
    private float _nextSwingWhooshAllowedAt;
    /// <summary>
    /// Swing whoosh triggers from 4.5 speed, 0.12 s before the apex. Repeats are suppressed for
    /// 0.55 s, and proximity is floored at 0.35.
    /// </summary>
    private const float SwingWhooshSpeedThreshold = 4.5f;
    private const float SwingWhooshApexLeadSeconds = 0.12f;
    private const float SwingWhooshDedupSeconds = 0.55f;
    private const float SwingWhooshProximityFloor = 0.35f;

    /// <summary>
    /// Chained attack state. The cursor walks the active pattern array, the rep number counts up
    /// toward the total, reps remaining counts down, and the next rep starts at the stored time.
    /// </summary>
    private int _chainAttackRepsRemaining;
    private int _chainAttackPatternCursor;
    private int _chainAttackRepNumber;
    private int _chainAttackTotalReps;
    private float _chainAttackNextRepAt;
    private int[] _chainAttackActivePattern;
    private bool _chainAttackRepsLunge;
    /// <summary>
    /// Minimum spacing inside a chain: 0.1 s before a rep's impact and 0.2 s for the handoff to the
    /// next rep.
    /// </summary>
    private const float ChainAttackMinRepImpactSeconds = 0.1f;
    private const float ChainAttackMinHandoffSeconds = 0.2f;

    /// <summary>
    /// Behaviour state numbers. As internal consts they are visible to the whole assembly.
    /// </summary>
    internal const int BehaviourStateIdle = 0;
    internal const int BehaviourStateTracking = 1;
    /// <summary>
    /// Fallback deadlines. Impact at 3.5 s and recovery at 5.25 s leave 1.75 s between them. A
    /// finisher's 10 s impact and 14 s end leave 4 s.
    /// </summary>
    private const float AttackImpactFallbackSeconds = 3.5f;
    private const float AttackRecoverFallbackSeconds = 5.25f;
    private const float FinisherImpactFallbackSeconds = 10f;
    private const float FinisherEndFallbackSeconds = 14f;
    private const float PullStartFallbackSeconds = 3.25f;
    /// <summary>
    /// Actions stop approaching at 1.15 m, move at 0.75 of normal speed, and turn at 720 degrees
    /// per second.
    /// </summary>
    private const float ActionApproachStopDistance = 1.15f;
    private const float ActionApproachSpeedMultiplier = 0.75f;
    private const float ActionTurnSpeedDegrees = 720f;
    /// <summary>
    /// Manual facing applies within 12 m. The agent defaults are 720 degrees per second of angular
    /// speed and 18 acceleration.
    /// </summary>
    private const float ManualFacingCloseRange = 12f;
    private const float DefaultAgentAngularSpeedDegrees = 720f;
    private const float DefaultAgentAcceleration = 18f;
    /// <summary>
    /// A paired finisher backs the root off by 0.35 m and will not snap it more than 4 m.
    /// </summary>
    private const float PairedFinisherRootBackoff = 0.35f;
    private const float PairedFinisherMaxRootSnapDistance = 4f;
    /// <summary>
    /// Backstep limits: 1.2 times the leash, at least 1 m, keeping a 0.75 m clearance margin.
    /// </summary>
    private const float CombatManeuverBackstepLeashScale = 1.20f;
    private const float CombatManeuverMinBackstepMeters = 1.0f;
    private const float CombatManeuverBackstepClearanceMargin = 0.75f;
    /// <summary>
    /// Paired ground probe starts 2.5 m up with a 7 m reach.
    /// </summary>
    private const float PairedGroundProbeHeight = 2.5f;
    private const float PairedGroundProbeDistance = 7f;
    /// <summary>
    /// Knockback guard runs for 0.7 s, using a 0.34 m sphere and 0.18 m of wall padding.
    /// </summary>
    private const float KnockbackGuardSeconds = 0.7f;
    private const float KnockbackGuardSphereRadius = 0.34f;
    private const float KnockbackGuardWallPadding = 0.18f;
    /// <summary>
    /// Audio pacing values. Footsteps are at least 0.18 s apart, and voice lines are suppressed for
    /// 1.25 s. Attack vocals repeat no sooner than 11 s and wait 0.45 s into the windup. Hurt
    /// vocals are suppressed for 2.5 s, short sounds for 0.08 s and chainsaw revs for 0.5 s.
    /// </summary>
    private const float DialogueAfterEventDelaySeconds = 1f;
    private const float FootstepAudioMinInterval = 0.18f;
    private const float VoiceAudioDedupSeconds = 1.25f;
    private const float AttackVocalDedupSeconds = 11f;
    private const float AttackVocalWindupDelaySeconds = 0.45f;
    private const float HurtVocalDedupSeconds = 2.5f;
    private const float ShortAudioDedupSeconds = 0.08f;
    private const float ChainsawRevDedupSeconds = 0.5f;
    /// <summary>
    /// Obstacle probing happens at 0.75 m height, with 1.5 m detour steps and samples up to 5 m
    /// away.
    /// </summary>
    private const float NavigationObstacleProbeHeight = 0.75f;
    private const float NavigationObstacleDetourForwardStep = 1.5f;
    private const float NavigationObstacleMaxSampleDistance = 5f;
    private const float NavigationDirectSampleDistance = 3.25f;
    /// <summary>
    /// Approach points are sampled up to 12 m from the target at 4 m sample distance. Each must
    /// gain at least 1.25 m.
    /// </summary>
    private const float NavigationTargetApproachMaxRadius = 12f;
    private const float NavigationTargetApproachSampleDistance = 4f;
    private const float NavigationTargetApproachMinProgress = 1.25f;
    /// <summary>
    /// The agent radius used indoors is at most 0.32, with avoidance priority 35.
    /// </summary>
    private const float NavigationAgentMaxInteriorRadius = 0.32f;
    private const int NavigationAgentAvoidancePriority = 35;
    private const float NavigationNodeRouteSampleDistance = 8f;
    /// <summary>
    /// Stuck check: less than 0.18 m of progress over 1.5 s counts as stuck. Recovery waits 1.25 s
    /// between tries, and a warp is allowed after 3.25 s stuck.
    /// </summary>
    private const float MovementStuckCheckSeconds = 1.5f;
    private const float MovementStuckMinProgress = 0.18f;
    private const float MovementStuckRecoveryCooldownSeconds = 1.25f;
    private const float MovementStuckWarpAfterSeconds = 3.25f;
    /// <summary>
    /// Velocity stall: asking for at least 0.5 m/s while moving under 0.15 m/s for 0.5 s, checked
    /// every 0.75 s.
    /// </summary>
    private const float MovementVelocityStallDesiredSpeed = 0.5f;
    private const float MovementVelocityStallActualSpeed = 0.15f;
    private const float MovementVelocityStallSeconds = 0.5f;
    private const float MovementVelocityStallCheckSeconds = 0.75f;
    /// <summary>
    /// Sidestep targets lie 1 to 1.5 m away, from 6 samples of 0.6 radius. Each sidestep is held
    /// 0.4 s, with 2.5 s between sidesteps.
    /// </summary>
    private const float MovementSidestepMinDistance = 1f;
    private const float MovementSidestepMaxDistance = 1.5f;
    private const int MovementSidestepSampleCount = 6;
    private const float MovementSidestepHoldSeconds = 0.4f;
    private const float MovementSidestepCooldownSeconds = 2.5f;
    private const float MovementSidestepSampleRadius = 0.6f;
    /// <summary>
    /// Wall-clamp hits are remembered for 1.5 s. Recovery treats players within 65 m as active and
    /// uses an 8 s cooldown otherwise.
    /// </summary>
    private const float MovementClampHitMemorySeconds = 1.5f;
    private const float MovementRecoveryActivePlayerRange = 65f;
    private const float MovementRecoveryFarPlayerCooldownSeconds = 8f;
    private const float AttackGateDiagnosticIntervalSeconds = 1f;
    /// <summary>
    /// The combat overlay applies up to 8.5 m of path, and search restarts after a 6 m change.
    /// </summary>
    private const float NavigationCombatOverlayMaxPathDistance = 8.5f;
    private const float NavigationSearchRestartDistance = 6f;
    /// <summary>
    /// A complete-path result is reused for 0.35 s when near and 1.25 s when far. A fallback is
    /// reused for 0.75 s on success and 1.5 s on failure.
    /// </summary>
    private const float NavigationCompletePathCacheNearSeconds = 0.35f;
    private const float NavigationCompletePathCacheFarSeconds = 1.25f;
    private const float NavigationFallbackSuccessCacheSeconds = 0.75f;
    private const float NavigationFallbackFailureCacheSeconds = 1.5f;
    /// <summary>
    /// A cached path stays valid while the target moves less than 1.25 m and the enemy less than
    /// 2.5 m, the enemy being allowed twice as much drift.
    /// </summary>
    private const float NavigationPathCacheTargetMoveTolerance = 1.25f;
    private const float NavigationPathCacheSelfMoveTolerance = 2.5f;
    /// <summary>
    /// Pursuit search spans 55 with precision 5, and waits 4 s after a failed search.
    /// </summary>
    private const float PursuitSearchWidth = 55f;
    private const float PursuitSearchPrecision = 5f;
    private const float PursuitSearchFailureCooldownSeconds = 4f;
    /// <summary>
    /// A node route may move up to 8 m farther from the target and still be accepted.
    /// </summary>
    private const float NavigationNodeRouteMaxTargetRegression = 8f;
    /// <summary>
    /// Player noise counts from 0.55 loudness and is matched to a player within 3 m. A destination
    /// counts as reached within 0.75 m of padding.
    /// </summary>
    private const float StrangerPlayerNoiseMinLoudness = 0.55f;
    private const float StrangerNoisePlayerMatchRadius = 3f;
    private const float StrangerDestinationReachedPadding = 0.75f;
    /// <summary>
    /// Local obstacle detours are limited to a 25 m range and must gain at least 2 m.
    /// </summary>
    private const float NavigationObstacleLocalDetourRange = 25f;
    private const float NavigationObstacleDetourMinProgress = 2f;
    /// <summary>
    /// A stranger track is dropped after 12 s with less than 1.5 m of progress, or after 45 s in
    /// total. Switching metrics needs 2 s of hold.
    /// </summary>
    private const float StrangerTrackNoProgressSeconds = 12f;
    private const float StrangerTrackProgressEpsilon = 1.5f;
    private const float StrangerTrackMaxSeconds = 45f;
    private const float StrangerTrackMetricSwitchHoldSeconds = 2f;
    /// <summary>
    /// Far-sprint checks run every 0.4 s, with 12 m of distance hysteresis and a 68 degree observer
    /// cone.
    /// </summary>
    private const float FarSprintEvaluationIntervalSeconds = 0.4f;
    private const float FarSprintDistanceHysteresisMeters = 12f;
    private const float FarSprintObserverConeDegrees = 68f;
    private const float StrangerShipSiegeLogIntervalSeconds = 5f;
    /// <summary>
    /// Ship siege: the anchor is rechecked every 4 s or when the target moves 3 m. The orbit flips
    /// every 4.5 s in 55 degree steps, with 1.25 m arrival padding. Each pound recovers for 0.55 s,
    /// and a pound approach gives up after 6 s.
    /// </summary>
    private const float ShipSiegeAnchorRevalidateSeconds = 4f;
    private const float ShipSiegeAnchorTargetMoveTolerance = 3f;
    private const float ShipSiegeOrbitFlipSeconds = 4.5f;
    private const float ShipSiegeOrbitStepDegrees = 55f;
    private const float ShipSiegeArrivePaddingMeters = 1.25f;
    private const float ShipSiegePoundRecoverSeconds = 0.55f;
    private const float ShipSiegePoundApproachTimeoutSeconds = 6f;
    private const float ShipSiegeProwlLogIntervalSeconds = 3f;
    private const float ShipSiegeFallbackStaleSeconds = 0.75f;
    private const float StrangerBoundaryRouteLogIntervalSeconds = 1.5f;
    /// <summary>
    /// Assigned entrance distances rise from 5.5 m (forced use) to 9 m (use once reached) to 30 m
    /// (use when stalled). Stalled means moving under 0.2 m/s.
    /// </summary>
    private const float AssignedStrangerEntranceRouteSampleDistance = 8f;
    private const float AssignedStrangerEntranceApproachSearchRadius = 28f;
    private const float AssignedStrangerEntranceForceUseDistance = 5.5f;
    private const float AssignedStrangerEntranceReachedUseDistance = 9f;
    private const float AssignedStrangerEntranceReachedDestinationDistance = 3f;
    private const float AssignedStrangerEntranceStalledUseDistance = 30f;
    private const float AssignedStrangerEntranceStalledVelocity = 0.2f;
    /// <summary>
    /// At an entrance threshold the enemy pauses 0.7 s, falls back after 2.5 s, treats 3 m as
    /// close, refreshes the approach every 0.25 s, and settles for 0.75 s after teleporting.
    /// </summary>
    private const float SmartEntranceThresholdPauseSeconds = 0.7f;
    private const float SmartEntranceThresholdFallbackSeconds = 2.5f;
    private const float SmartEntranceThresholdCloseDistance = 3f;
    private const float SmartEntranceThresholdApproachRefreshSeconds = 0.25f;
    private const float SmartEntrancePostTeleportSettleSeconds = 0.75f;
    /// <summary>
    /// Blocked entrance fallback adds a 10000 penalty to non-main entrances. It reissues every 1 s,
    /// retries every 3 s and logs at most every 15 s.
    /// </summary>
    private const float BlockedEntranceFallbackNonMainPenalty = 10000f;
    private const float BlockedEntranceFallbackReissueSeconds = 1f;
    private const float BlockedEntranceFallbackRetrySeconds = 3f;
    private const float BlockedEntranceFallbackLogIntervalSeconds = 15f;
    /// <summary>
    /// Boundary entry failsafe acts after 30 s with under 2 m of progress. It retries every 2 s,
    /// uses a 70 degree observer cone, and keeps entrances at least 6 m away.
    /// </summary>
    private const float BoundaryEntryFailsafeSeconds = 30f;
    private const float BoundaryEntryFailsafeProgressMeters = 2f;
    private const float BoundaryEntryFailsafeRetrySeconds = 2f;
    private const float BoundaryEntryFailsafeObserverConeDegrees = 70f;
    private const float BoundaryEntryFailsafeMinEntranceDistance = 6f;
    /// <summary>
    /// Doors open at 1.5 times their normal speed.
    /// </summary>
    private const float VanillaDoorOpenSpeedMultiplier = 1.5f;
    /// <summary>
    /// Outside AI-node selection uses a 6 m confidence margin and 85 m of range. The boundary
    /// smart-link result is cached for 1 s or 6 m of movement.
    /// </summary>
    private const float OutsideStateAINodeConfidenceMargin = 6f;
    private const float OutsideStateAINodeMaxDistance = 85f;
    private const float BoundarySmartLinkCacheSeconds = 1f;
    private const float BoundarySmartLinkCacheMoveTolerance = 6f;
    private const float BatterySabotageDiagnosticIntervalSeconds = 5f;
    private const float ObstacleDetourDiagnosticIntervalSeconds = 2f;
    /// <summary>
    /// Fixed volumes: punch 0.95, sprint footsteps 0.9, walk footsteps 0.6 and chainsaw 1. Footstep
    /// noise reaches 8 m at 0.4 loudness.
    /// </summary>
    private const float PunchAudioVolume = 0.95f;
    private const float SprintFootstepVolume = 0.9f;
    private const float WalkFootstepVolume = 0.6f;
    private const float FootstepNoiseRange = 8f;
    private const float FootstepNoiseLoudness = 0.4f;
    /// <summary>
    /// Voice pitch is randomly offset by up to 0.03.
    /// </summary>
    private const float VoicePitchJitter = 0.03f;
    private const float ChainsawAudioVolume = 1f;
    /// <summary>
    /// Object name for the chainsaw prop created at runtime.
    /// </summary>
    private const string RuntimeChainsawPropName = "BundyProp_Chainsaw";
    /// <summary>
    /// Wall impact probe: a 0.38 sphere reaching 1.25. A facing dot of at least 0.15 is an angle
    /// under about 81 degrees between unit vectors. Impacts are at least 0.45 s apart.
    /// </summary>
    private const float ChainsawWallImpactProbeRadius = 0.38f;
    private const float ChainsawWallImpactProbeDistance = 1.25f;
    private const float ChainsawWallImpactMaxVerticalNormal = 0.62f;
    private const float ChainsawWallImpactMinFacingDot = 0.15f;
    private const float ChainsawWallImpactCooldownSeconds = 0.45f;
    /// <summary>
    /// A stall lasts 0.8 s.
    /// </summary>
    private const float SawStallDwellSeconds = 0.8f;
    /// <summary>
    /// Loop modulation is smoothed over 0.07 s. At 0.06 per unit of speed, the 0.30 volume boost
    /// cap is reached at a speed of 5.
    /// </summary>
    private const float LoopModulationSmoothingSeconds = 0.07f;
    private const float LoopModulationPitchPerSpeed = 0.06f;
    private const float LoopModulationMaxPitch = 1.30f;
    private const float LoopModulationVolumePerSpeed = 0.06f;
    private const float LoopModulationMaxVolumeBoost = 0.30f;
    /// <summary>
    /// A swell adds 0.16 pitch and 0.25 volume, blended over 0.12 s. The absolute pitch cap of 1.40
    /// sits 0.10 above LoopModulationMaxPitch.
    /// </summary>
    private const float LoopSwellPitchBoost = 0.16f;
    private const float LoopSwellVolumeBoost = 0.25f;
    private const float LoopSwellLerpSeconds = 0.12f;
    private const float LoopModulationAbsoluteMaxPitch = 1.40f;
    /// <summary>
    /// Loop wobble uses 0.018 depth at a 1.1 rate. Ducking blends over 0.05 s, and a contact swell
    /// lasts 0.55 s.
    /// </summary>
    private const float LoopWobbleDepth = 0.018f;
    private const float LoopWobbleRate = 1.1f;
    private const float LoopDuckLerpSeconds = 0.05f;
    private const float ContactSwellSeconds = 0.55f;
    /// <summary>
    /// Blade proximity is full inside 1.2 m and zero beyond 7 m, a 5.8 m band, smoothed over 0.035
    /// s.
    /// </summary>
    private const float BladeProximityFullMeters = 1.2f;
    private const float BladeProximityZeroMeters = 7.0f;
    private const float BladeProximitySmoothingSeconds = 0.035f;
    private const float BladeProximityPitchBoost = 0.05f;
    private const float BladeProximityCarryVolumeBoost = 0.4f;
    private const float SwingSwellProximityFloor = 0.3f;
    /// <summary>
    /// While taunting, the loop oscillates at 0.55 Hz by 0.05 pitch and 0.07 volume. Each stomp
    /// adds a 0.42 s blip of 0.12 pitch and 0.16 volume.
    /// </summary>
    private const float TauntLoopIdleOscillationHz = 0.55f;
    private const float TauntLoopIdleOscillationPitch = 0.05f;
    private const float TauntLoopIdleOscillationVolume = 0.07f;
    private const float TauntLoopStompBlipSeconds = 0.42f;
    private const float TauntLoopStompBlipPitch = 0.12f;
    private const float TauntLoopStompBlipVolume = 0.16f;
    /// <summary>
    /// Foot plant detection uses a 0.35 descend speed and a 0.32 height limit. Stomps play at 0.88
    /// pitch.
    /// </summary>
    private const float TauntFootDescendSpeed = 0.35f;
    private const float TauntFootPlantMaxHeight = 0.32f;
    private const float TauntStompPitchScale = 0.88f;
    /// <summary>
    /// Interrupted vocals fade out over 0.07 s.
    /// </summary>
    private const float VocalInterruptFadeSeconds = 0.07f;
    /// <summary>
    /// Wall clamp probes at 0.9 m height with 0.18 padding. Steps are limited to 3.5, and moves
    /// under 0.04 are ignored.
    /// </summary>
    private const float MovementWallClampProbeHeight = 0.9f;
    private const float MovementWallClampPadding = 0.18f;
    private const float MovementWallClampMaxStep = 3.5f;
    private const float MovementWallClampMinDistance = 0.04f;
    private const float MovementWallClampDiagnosticIntervalSeconds = 2f;
    /// <summary>
    /// A door hold during wall clamping lasts up to 1 s with a 0.25 s pause, and rearms after 3 s.
    /// </summary>
    private const float MovementWallClampDoorHoldMaxSeconds = 1f;
    private const float MovementWallClampDoorHoldRearmSeconds = 3f;
    private const float MovementWallClampDoorHoldPauseSeconds = 0.25f;

    /// <summary>
    /// Lunge state. The missing-layer flag records that an absent lunge layer has already been
    /// reported, and the layer weight tracks how strongly the lunge layer is applied.
    /// </summary>
    private bool _lungeActive;
    private bool _lungeLayerMissingLogged;
    private float _lungeLayerWeight;

    /// <summary>
    /// Directional blend inputs, with the last sampled position used to derive them. The last
    /// non-zero blend is kept so a zero sample does not lose the previous direction.
    /// </summary>
    private float _moveX;
    private float _moveY;
    private float _moveMag;
    private Vector3 _lastDirectionalPos;
    private bool _hasLastDirectionalPos;
    private Vector2 _lastNonZeroDirectionalBlend;
    private bool _hasLastNonZeroDirectionalBlend;
    private bool _observedVelocityIdleDemotionActive;
    /// <summary>
    /// Animator whose parameters were cached. Comparing it against the current animator shows
    /// whether the cached parameter data belongs to a different controller.
    /// </summary>
    private Animator _parameterCacheAnimator;

    /// <summary>
    /// Animator layer name for the lunge lower body. Looking it up by name finds nothing when a
    /// controller lacks a layer of this name.
    /// </summary>
    private const string LungeLowerBodyLayer = "LungeLowerBody";

    /// <summary>
    /// Finisher lunge state, the point and direction being lunged toward, and the next time a
    /// facing log may be written.
    /// </summary>
    private bool _finisherLungeActive;
    private float _finisherLungeUntil;
    private Vector3 _lungeTargetPoint;
    private Vector3 _lungeAttackDirection;
    private bool _hasLungeAttackDirection;
    private float _nextLungeFacingLogAt;
    /// <summary>
    /// Side used for the next combat circle.
    /// </summary>
    private bool _nextCombatCircleLeft;

    /// <summary>
    /// Stagger variants numbered 0 to 3.
    /// </summary>
    private const int StaggerSmall01Type = 0;
    private const int StaggerSmall02Type = 1;
    private const int StaggerLargeType = 2;
    private const int StaggerLargeFromBehindType = 3;
    /// <summary>
    /// A spike trap slam or converted kill is ignored if it repeats within 1.5 s.
    /// </summary>
    private const float SpikeTrapSlamDedupSeconds = 1.5f;
    private const float ConvertedKillDedupSeconds = 1.5f;
    /// <summary>
    /// Runtime body hitbox placed on layer 19. With radius 0.58, the 3.45 height exceeds the 1.16
    /// needed for two end caps, so a capsule with these values keeps a straight middle section.
    /// </summary>
    private const string RuntimeBodyHitboxName = "BundyBodyHitbox";
    private const int EnemyHitboxLayer = 19;
    private const float RuntimeBodyHitboxRadius = 0.58f;
    private const float RuntimeBodyHitboxHeight = 3.45f;
    private const int TauntEmoteIndex = 0;
    /// <summary>
    /// Earliest time another stagger may start.
    /// </summary>
    private float _nextStaggerAllowedAt;
    private bool _sprintArrivalAttackActive;
    /// <summary>
    /// Reaction suppression value and whether it has been published.
    /// </summary>
    private ReactionSuppression _reactionSuppression;
    private bool _reactionSuppressionPublished;
    private int _lastSpikeTrapSlamTrapId;
    /// <summary>
    /// Stagger knockdown flags, with the time the knockdown began.
    /// </summary>
    private bool _staggerKnockdownActive;
    private bool _staggerKnockdownStateSeen;
    private float _staggerKnockdownStartedAt;
    private bool _staggerAnimatorSlowdownActive;
    private bool _staggerAgentStopApplied;
    private bool _rigCaptured;
    private bool _stunHoldActive;
    private bool _hasActedOnce;
    private bool _tauntPending;
    /// <summary>
    /// One-time warning latches for a missing agent, an agent off the NavMesh, and a missing
    /// animator.
    /// </summary>
    private bool _warnedMissingAgent;
    private bool _warnedAgentNotOnNavMesh;
    private bool _warnedMissingAnimator;

    private AudioSource _footstepAudioSource;

    /// <summary>
    /// Current primary target. Pursuit-zero target is held separately.
    /// </summary>
    private PlayerControllerB _primaryTarget;
    private PlayerControllerB _pursuitZeroTarget;

    /// <summary>
    /// Stranger hunt state: the target, the last known position and velocity, and the predicted
    /// pursuit position. The paired has-flag tells whether the last known position is set, because
    /// a Vector3 field cannot be null.
    /// </summary>
    private bool _strangerTargetingActive;
    private PlayerControllerB _strangerTarget;
    private Vector3 _strangerLastKnownPosition;
    private bool _hasStrangerLastKnownPosition;
    private Vector3 _strangerLastKnownVelocity;
    private Vector3 _strangerPredictedPursuitPosition;
    private bool _strangerSearchRoamBiasPending;

    /// <summary>
    /// Destination override with its presence flag, and the quality of the current hunt contact.
    /// </summary>
    private Vector3 _strangerDestinationOverride;
    private bool _hasStrangerDestinationOverride;
    private StrangerContactQuality _strangerHuntContactQuality;

    /// <summary>
    /// Stranger perception state: the search centre, seconds held at elevators, far-sprint flags,
    /// roam points left, how long roaming has gone without a path, and log pacing times.
    /// </summary>
    private bool _strangerPerceptionInitialized;
    private Vector3 _strangerSearchCenter;
    private bool _strangerTrackBestFromPath;
    private float _strangerTrackElevatorHeldSeconds;
    private float _strangerSearchElevatorHeldSeconds;
    private bool _farSprintActive;
    private bool _loggedFarSprintActive;
    private int _strangerSearchRoamPointsRemaining;
    private float _searchRoamPathlessSeconds;
    private float _strangerEscalationElapsedSeconds;
    private float _nextStrangerShipSiegeLogAt;
    private float _nextStrangerBoundaryRouteLogAt;
    private float _nextAssignedStrangerEntranceLogAt;

    /// <summary>
    /// Counters from the last entrance route resolve, breaking down why candidates were rejected.
    /// The ran flag shows whether they reflect a resolve at all.
    /// </summary>
    private int _entranceRouteCandidates;
    private int _entranceRouteDirectionMatched;
    private int _entranceRouteNoExitScript;
    private int _entranceRouteNoApproach;
    private int _entranceRouteNoCompletePath;
    private bool _entranceRouteResolveRan;

    /// <summary>
    /// Blocked entrance fallback: the chosen entrance, when it engaged, the next reissue, retry and
    /// log times, and a reusable NavMeshPath.
    /// </summary>
    private bool _blockedEntranceFallbackActive;
    private EntranceTeleport _blockedEntranceFallbackEntrance;
    private float _blockedEntranceFallbackEngagedAt;
    private float _nextBlockedEntranceFallbackIssueAt;
    private float _nextBlockedEntranceFallbackRetryAt;
    private float _nextBlockedEntranceFallbackLogAt;
    private NavMeshPath _blockedEntranceFallbackPath;
    private float _nextBoundaryEntryFailsafeRetryAt;
    private float _nextBoundaryEntryFailsafeLogAt;

    /// <summary>
    /// Battery sabotage route target and swing pose flag.
    /// </summary>
    private bool _batterySabotageRouteActive;
    private Vector3 _batterySabotageDestination;
    private bool _batterySiegeSwingPoseActive;

    /// <summary>
    /// Ship siege fallback: the anchor with its has-flag, the target position the anchor was chosen
    /// for, and the pound count.
    /// </summary>
    private bool _shipSiegeFallbackActive;
    private bool _hasShipSiegeAnchor;
    private Vector3 _shipSiegeAnchor;
    private Vector3 _shipSiegeAnchorTargetPosition;
    private int _shipSiegePoundCount;

    /// <summary>
    /// Smart pathing bridge, plus whether its last request was pending or found no route.
    /// </summary>
    private BundySmartPathingBridge _smartPathing;
    private bool _lastSmartPathPending;
    private bool _lastSmartPathNoRoute;

    private BundyDoorOpener _doorOpener;

    /// <summary>
    /// Runtime body hitbox component, and the time until which smart interactions are held.
    /// </summary>
    private EnemyAICollisionDetect _runtimeBodyHitbox;
    private float _smartInteractionHoldUntil;
    /// <summary>
    /// Pending smart entrance: its point, approach and reason, when it started, its pause and
    /// deadline times, and the next approach refresh. The holding flag marks waiting at the
    /// threshold.
    /// </summary>
    private EntranceTeleport _pendingSmartEntrance;
    private Vector3 _pendingSmartEntrancePoint;
    private Vector3 _pendingSmartEntranceApproach;
    private string _pendingSmartEntranceReason;
    private float _pendingSmartEntranceStartedAt;
    private float _pendingSmartEntrancePauseUntil;
    private float _pendingSmartEntranceDeadline;
    private float _nextPendingSmartEntranceApproachAt;
    private bool _pendingSmartEntranceHoldingAtThreshold;
    /// <summary>
    /// Post-teleport settle window, and whether a settle log is still owed.
    /// </summary>
    private float _smartEntranceSettleUntil;
    private bool _smartEntranceSettleLogPending;

    /// <summary>
    /// Current action, the kind of the last action that ended, and the targets involved. The three
    /// resolved flags record which action stages have already run, and the fallback times give the
    /// deadlines for impact and recovery.
    /// </summary>
    private ActionKind _actionKind;
    private ActionKind _lastActionExitKind;
    private PlayerControllerB _actionTarget;
    private PlayerControllerB _grabbedTarget;
    private bool _actionGrabResolved;
    private bool _actionImpactResolved;
    private bool _actionRecoverResolved;
    private float _actionImpactFallbackAt;
    private float _actionRecoverFallbackAt;
    private float _actionStartedAt;
    /// <summary>
    /// Set while an impact fallback is being dispatched.
    /// </summary>
    private bool _dispatchingAttackImpactFallback;
    /// <summary>
    /// Attack cooldown, and how long walking continues after a basic attack.
    /// </summary>
    private float _nextAttackAllowedAt;
    private float _postBasicAttackWalkUntil;
    /// <summary>
    /// Attack phase and active window, whether a hit was confirmed, and the last contact point with
    /// its has-flag.
    /// </summary>
    private AttackPhase _attackPhase;
    private float _attackActiveWindowStartAt;
    private float _attackActiveWindowEndAt;
    private bool _attackHitConfirmed;
    private Vector3 _lastAttackContactPoint;
    private bool _hasLastAttackContactPoint;
    /// <summary>
    /// Basic attack target latched at contact, with the root distance at that moment.
    /// </summary>
    private PlayerControllerB _latchedBasicAttackContactTarget;
    private float _latchedBasicAttackRootDistance;
    /// <summary>
    /// Wall impact and stall state for the saw, and when it recovers from a stall.
    /// </summary>
    private bool _chainsawWallImpactResolved;
    private bool _sawStalled;
    private float _sawStallRecoverAt;

    /// <summary>
    /// The movement loop is ducked for speech until this time.
    /// </summary>
    private float _movementLoopSpeechDuckUntil;

    /// <summary>
    /// Footstep surface index, the vocal interrupt fade coroutine, and loop modulation sampling:
    /// the last position, speed and swell.
    /// </summary>
    private int _vanillaFootstepSurfaceIndex;
    private Coroutine _vocalInterruptFadeRoutine;
    private Vector3 _loopModLastPosition;
    private bool _loopModHasLastPosition;
    private float _loopModSmoothedSpeed;
    private float _loopSwellUntil;
    private float _loopSwellCurrent;
    /// <summary>
    /// Audio mixer routing. The applied flag, next attempt time and attempt count allow routing to
    /// be retried, and the resolved group is stored once found.
    /// </summary>
    private bool _audioMixerRoutingApplied;
    private float _nextAudioMixerRoutingAttemptAt;
    private int _audioMixerRoutingAttempts;
    private AudioMixerGroup _resolvedAudioMixerGroup;
    /// <summary>
    /// Seed for the loop wobble.
    /// </summary>
    private float _loopWobbleSeed;
    /// <summary>
    /// Occlusion components for each audio source. The near-loop and contact sources also keep
    /// local offsets.
    /// </summary>
    private OccludeAudio _voiceOcclude;
    private OccludeAudio _sfxOcclude;
    private OccludeAudio _loopOcclude;
    private OccludeAudio _nearLoopOcclude;
    private AudioSource _movementLoopNearAudioSource;
    private Vector3 _nearLoopLocalOffset;
    private OccludeAudio _contactOcclude;
    private AudioSource _chainsawContactAudioSource;
    private Vector3 _chainsawContactLocalOffset;
    /// <summary>
    /// Next air absorption and occlusion check times, and the last occlusion result.
    /// </summary>
    private float _nextAirAbsorptionResolveAt;
    private float _nextAudioOcclusionCheckAt;
    private bool _audioPathOccluded;
    /// <summary>
    /// Voice reverb filter, late audio tick, and blade proximity in the range 0 to 1.
    /// </summary>
    private AudioReverbFilter _voiceReverb;
    private BundyAudioLateTick _audioLateTick;
    private float _bladeProximity01;
    /// <summary>
    /// Foot bones and the animator they were found on, with each foot's last height and descent
    /// flag. The sample flag is false until a first height has been recorded.
    /// </summary>
    private Transform _leftFootBone;
    private Transform _rightFootBone;
    private Animator _footBoneSearchAnimator;
    private float _leftFootLastHeight;
    private float _rightFootLastHeight;
    private bool _leftFootDescending;
    private bool _rightFootDescending;
    private bool _hasFootHeightSample;
    /// <summary>
    /// Current saw audio range, and when the range escalation is next updated.
    /// </summary>
    private float _currentSawAudioMaxDistance;
    private float _nextAudioRangeEscalationUpdateAt;
    private float _nextWallImpactSuppressedLogAt;
    /// <summary>
    /// Blade hitbox, prop spin and blade window flag.
    /// </summary>
    private BundyChainsawBladeHitbox _chainsawBladeHitbox;
    private BundyChainsawPropSpin _chainsawPropSpin;
    private bool _chainsawBladeWindowActive;
    /// <summary>
    /// Saw cut loop plays at 0.5 volume.
    /// </summary>
    private const float SawCutLoopVolume = 0.5f;
    /// <summary>
    /// Wall clamp memory: the last position with its has-flag, the log time, the last hit normal,
    /// and the door being held.
    /// </summary>
    private Vector3 _lastMovementWallClampPosition;
    private bool _hasLastMovementWallClampPosition;
    private float _nextMovementWallClampLogAt;
    private Vector3 _lastMovementClampHitNormal;
    private int _movementClampDoorHoldDoorId;
    /// <summary>
    /// Active attack victims. The finisher victim has a paired flag and blood visual flags.
    /// </summary>
    private bool _activeAttackCountsAsGrab;
    private PlayerControllerB _activeBasicVictim;
    private PlayerControllerB _activeFinisherVictim;
    private bool _activeFinisherVictimPaired;
    private bool _finisherBloodVisualStarted;
    private bool _finisherBloodVisualPlayedLocal;
    /// <summary>
    /// Server-side finisher timeline and generation counter. The local presentation keeps its own
    /// snapshot and timeline, with a pending reconcile flag.
    /// </summary>
    private BundyFinisherTimeline _finisherTimeline;
    private bool _finisherSnapshotSubscribed;
    private uint _finisherGenerationCounter;
    private bool _finisherLocalPresentationActive;
    private BundyFinisherSnapshot _finisherLocalSnapshot;
    private BundyFinisherTimeline _finisherLocalTimeline;
    private bool _finisherReconcilePending;
    private BundyFinisherPlaybackSync _finisherAttackerSampler;
    /// <summary>
    /// Paired action root lock, the active paired action id, and whether the chainsaw finisher uses
    /// interactions.
    /// </summary>
    private bool _pairedActionRootLockActive;
    private Vector3 _pairedActionRootPosition;
    private string _activePairedActionId;
    private bool _activeChainsawFinisherUsesInteractions;

    /// <summary>
    /// Log and diagnostic pacing, and the blocked pursuit target with the time its block started.
    /// </summary>
    private float _nextMovementRecoveryLogAt;
    private float _nextAttackGateDiagnosticAt;
    private PlayerControllerB _blockedPursuitTarget;
    private float _blockedPursuitStartedAt;
    /// <summary>
    /// Progress tracking for stuck detection: the last position and time, with a has-flag.
    /// </summary>
    private Vector3 _lastMovementProgressPosition;
    private float _lastMovementProgressAt;
    private bool _hasLastMovementProgress;
    /// <summary>
    /// Stuck recovery cooldown and velocity stall start. Sidestep hold and cooldown times are kept
    /// with them.
    /// </summary>
    private float _nextStuckRecoveryAt;
    private float _movementVelocityStallSince;
    private float _movementSidestepHoldUntil;
    private float _nextMovementSidestepAt;
    /// <summary>
    /// Last known pursuit position with its has-flag, pursuit search cooldown, and blocked pursuit
    /// log and ping times.
    /// </summary>
    private Vector3 _lastKnownPursuitPosition;
    private bool _hasLastKnownPursuitPosition;
    private float _nextPursuitSearchAllowedAt;
    private float _nextBlockedPursuitRecoveryLogAt;
    private float _nextBlockedPursuitRecoveryPingAt;

    /// <summary>
    /// Masked scan and reaction times, the lipsync used for vocals, and the footstep pacing time.
    /// </summary>
    private float _nextMaskedScanAt;
    private float _nextMaskedReactionAt;
    private BundyLipsync _lipsyncForVocals;
    private float _nextFootstepAudioAt;
    /// <summary>
    /// Footstep event controller and profile flags. The first-local-footstep and profile-match
    /// flags record one-time logs.
    /// </summary>
    private RuntimeAnimatorController _footstepEventsController;
    private bool _footstepVanillaProfileApplied;
    private bool _loggedFootstepProfileMatch;
    private bool _loggedFirstLocalFootstep;
    /// <summary>
    /// Vocal channel priority and when the current vocal ends.
    /// </summary>
    private int _vocalChannelPriority;
    private float _vocalChannelEndsAt;
    /// <summary>
    /// Audio anchor flag, the last footstep clip index, and the movement loop source with its
    /// request flag.
    /// </summary>
    private bool _audioAnchorsApplied;
    private int _lastFootstepClipIndex;
    private AudioSource _movementLoopAudioSource;
    private bool _movementLoopAudioRequested;

    /// <summary>
    /// Turn clip pacing and locomotion intent hold.
    /// </summary>
    private float _nextTurnClipAllowedAt;
    private float _locomotionIntentHoldUntil;

    /// <summary>
    /// Turn clip root lock: active flag, start time and end time.
    /// </summary>
    private bool _turnClipRootLockActive;
    private float _turnClipRootLockStartedAt;
    private float _turnClipRootLockUntil;

    /// <summary>
    /// Combat behaviour selection: current, last and next change time. Consecutive misses are
    /// counted alongside.
    /// </summary>
    private CombatBehavior _currentCombatBehavior;
    private CombatBehavior _lastCombatBehavior;
    private float _nextCombatBehaviorChangeAt;
    private int _consecutiveAttackMisses;
    /// <summary>
    /// Target velocity tracking from the last sampled position. The has-flag marks whether a
    /// previous sample exists to compare against.
    /// </summary>
    private Vector3 _lastTrackedTargetPosition;
    private Vector3 _trackedTargetVelocity;
    private bool _hasTrackedTargetSample;
    private float _nextCombatDebugAt;
    private float _nextBatterySabotageForcedLogAt;
    private float _nextObstacleDetourLogAt;

    /// <summary>
    /// Complete-path cache: the success result, origin, target position, length and expiry. Reuse
    /// is bounded by NavigationPathCacheSelfMoveTolerance and
    /// NavigationPathCacheTargetMoveTolerance.
    /// </summary>
    private bool _hasCompletePathCache;
    private bool _cachedCompletePathSucceeded;
    private Vector3 _cachedCompletePathOrigin;
    private Vector3 _cachedCompletePathTargetPosition;
    private float _cachedCompletePathLength;
    private float _completePathCacheUntil;
    /// <summary>
    /// Pursuit fallback cache: origin, target, desired and resolved points, mode, and expiry.
    /// </summary>
    private bool _hasPursuitFallbackCache;
    private bool _cachedPursuitFallbackSucceeded;
    private Vector3 _cachedPursuitFallbackOrigin;
    private Vector3 _cachedPursuitFallbackTargetPosition;
    private Vector3 _cachedPursuitFallbackDesired;
    private Vector3 _cachedPursuitFallbackResolved;
    private string _cachedPursuitFallbackMode;
    private float _pursuitFallbackCacheUntil;
    /// <summary>
    /// Boundary smart-link cache: whether a link was allowed, the side, the destination and expiry.
    /// </summary>
    private bool _hasBoundarySmartLinkCache;
    private bool _boundarySmartLinkCacheAllowed;
    private bool _boundarySmartLinkCacheOutside;
    private Vector3 _boundarySmartLinkCacheDestination;
    private float _boundarySmartLinkCacheUntil;
    /// <summary>
    /// A turn clip path heading needs at least 0.75 of reach.
    /// </summary>
    private const float TurnClipPathHeadingMinReach = 0.75f;

    /// <summary>
    /// Static, so one config source reference is shared across all instances.
    /// </summary>
    private static BundyConfig _cachedConfigSource;
    /// <summary>
    /// Byte force value 4 marks heavy damage blood. Reported blood beyond 8 m is out of range.
    /// </summary>
    private const byte HeavyDamageBloodForce = 4;
    private const float MaxReportedDamageBloodDistanceMeters = 8f;
    /// <summary>
    /// Blood skeleton, last local blood point and force.
    /// </summary>
    private BundyBloodSkeleton _damageBloodSkeleton;
    private Vector3 _lastDamageBloodLocalPoint;
    private byte _lastDamageBloodLocalForce;

    /// <summary>
    /// Static blood stream lookup. The searched flag lets a search that found nothing be remembered
    /// so it is not repeated by every instance.
    /// </summary>
    private static ParticleSystem _cachedMaskedBloodStream;
    private static bool _searchedMaskedBloodStream;

    /// <summary>
    /// Drop jump ledge probes reach 1.1 and 2.2 ahead across a 25 degree fan, with 0.6 floor
    /// tolerance.
    /// </summary>
    private const float DropJumpLedgeProbeForwardMeters = 1.1f;
    private const float DropJumpLedgeProbeFarMeters = 2.2f;
    private const float DropJumpLedgeProbeFanDegrees = 25f;
    private const float DropJumpLedgeProbeFloorTolerance = 0.6f;
    /// <summary>
    /// Landing search: a 0.5 upward offset, a 3 sample radius, at least 0.75 horizontal distance,
    /// and a 0.35 sweep radius.
    /// </summary>
    private const float DropJumpGroundProbeUpOffset = 0.5f;
    private const float DropJumpLandingSampleRadius = 3f;
    private const float DropJumpMinHorizontalMeters = 0.75f;
    private const float DropJumpSweepRadius = 0.35f;
    /// <summary>
    /// Turning during a drop jump runs at 540 degrees per second. A forced probe reaches up to 40,
    /// and a jump must gain at least 1 horizontally.
    /// </summary>
    private const float DropJumpFacingTurnDegreesPerSecond = 540f;
    private const float DropJumpForcedProbeMaxHeightMeters = 40f;
    private const float DropJumpMinHorizontalGainMeters = 1f;
    /// <summary>
    /// Active drop jump: start time and duration, gravity and upward speed, start, horizontal
    /// velocity, landing, and the previous position. The next-allowed time and falling-parameter
    /// flags follow.
    /// </summary>
    private bool _dropJumpActive;
    private float _dropJumpStartedAt;
    private float _dropJumpDuration;
    private float _dropJumpGravity;
    private float _dropJumpUpSpeed;
    private Vector3 _dropJumpStart;
    private Vector3 _dropJumpHorizontalVelocity;
    private Vector3 _dropJumpLanding;
    private Vector3 _dropJumpPreviousPosition;
    private float _nextDropJumpAllowedAt;
    private bool _warnedFallingParameterMissing;
    private bool _loggedFallingParameterPresent;

    /// <summary>
    /// Material address string plus static material state. The unavailable flag and bundle warning
    /// are shared by all instances, so a failed load is remembered process-wide.
    /// </summary>
    private const string BloodyChainsawMaterialAddress = "ChainsawMatAltBlood";
    private static Material _bloodyChainsawMaterial;
    private static bool _bloodyChainsawMaterialUnavailable;
    private static bool _bloodyChainsawBundleWarned;
    /// <summary>
    /// Whether the bloody material was applied to this instance.
    /// </summary>
    private bool _bloodyChainsawApplied;

    /// <summary>
    /// Finisher clearance is refreshed every 0.25 s around the pin.
    /// </summary>
    private const float FinisherClearanceRefreshSeconds = 0.25f;
    private Vector3 _finisherClearancePin;
    /// <summary>
    /// Gore audio: the schedule, fired-stage flags, bed source, emitter and gain. The local-victim
    /// flag notes when the local player is the victim.
    /// </summary>
    private bool _finisherGoreAudioActive;
    private BundyFinisherGoreSchedule _finisherGoreSchedule;
    private bool _finisherGoreImpactFired;
    private bool _finisherGoreBedStarted;
    private bool _finisherGoreRemoveFired;
    private AudioSource _finisherGoreBedSource;
    private GameObject _finisherGoreEmitter;
    private AudioSource _finisherGoreEmitterSource;
    private bool _finisherGoreLocalVictim;
    private float _finisherGoreBedGain;
    /// <summary>
    /// The gore bed fades in over 0.1 s and out over 0.25 s, or over 0.12 s on interrupt, at 0.85
    /// volume. A local victim uses 0.2 spatial blend, and gain is capped at 4.
    /// </summary>
    private const float FinisherGoreBedFadeInSeconds = 0.1f;
    private const float FinisherGoreBedFadeOutSeconds = 0.25f;
    private const float FinisherGoreBedInterruptFadeSeconds = 0.12f;
    private const float FinisherGoreBedVolume = 0.85f;
    private const float FinisherGoreLocalVictimSpatialBlend = 0.2f;
    private const float FinisherGoreMaxGain = 4f;
    /// <summary>
    /// Fit tolerance 0.6 for the gore bed.
    /// </summary>
    private const float FinisherGoreBedFitTolerance = 0.6f;

    /// <summary>
    /// Saw muffle level, and whether engaging it was logged. It uses a 1200 Hz cutoff, 0.15 s
    /// attack and 0.3 s release.
    /// </summary>
    private float _sawMuffleCurrent;
    private const float FinisherGoreMuffleCutoffHz = 1200f;
    private const float FinisherGoreMuffleAttackSeconds = 0.15f;
    private const float FinisherGoreMuffleReleaseSeconds = 0.3f;
    private bool _sawMuffleEngagedLogged;

    /// <summary>
    /// At most 4 finisher one-shot voices.
    /// </summary>
    private const int FinisherOneShotMaxVoices = 4;

    /// <summary>
    /// Forced critical finisher: 6 s long, 0.75 position tolerance and 40 degree yaw tolerance. A
    /// 0.25 minimum dot is under about 75.5 degrees off forward, roughly a 151 degree frontal arc.
    /// </summary>
    private const float ForcedCriticalFinisherDurationSeconds = 6f;
    private const float ForcedCriticalFinisherPositionTolerance = 0.75f;
    private const float ForcedCriticalFinisherYawToleranceDegrees = 40f;
    private const float ForcedCriticalFinisherFrontArcMinDot = 0.25f;
    /// <summary>
    /// Generation and damage serial counters, on the server side and as seen locally. Comparing a
    /// new value with the last one shows whether the event is new.
    /// </summary>
    private int _forcedCriticalGeneration;
    private int _bundyBasicDamageSerial;
    private bool _forcedCriticalWindowIsDummy;
    private int _localForcedCriticalGeneration;
    private int _lastBundyBasicDamageSerial;
    private bool _hasForcedCriticalApproachForward;
    /// <summary>
    /// Approach forward vector with its has-flag.
    /// </summary>
    private Vector3 _forcedCriticalApproachForward;
    /// <summary>
    /// Backstop grace of 2 s.
    /// </summary>
    private const float ForcedCriticalBackstopGraceSeconds = 2f;

    /// <summary>
    /// Static, so at most one backstop instance is held for the whole process.
    /// </summary>
    private static BundyAIBase _localForcedCriticalBackstopInstance;

    /// <summary>
    /// Pursuit beyond 40 m uses an async path check. A pending smart path is held for at most 0.75
    /// s.
    /// </summary>
    private const float LongRangeAsyncPathCheckMeters = 40f;
    private const float SmartPathPendingHoldMaxSeconds = 0.75f;
    private PursuitResolutionKind _lastPursuitResolution;

    /// <summary>
    /// Crossing route cache: the result, direction, expiry, entrance, destination, exit and
    /// approach mode. The from-cache flag records whether the last route came from it.
    /// </summary>
    private bool _crossingRouteCacheValid;
    private bool _crossingRouteCacheSucceeded;
    private bool _crossingRouteCacheWantEnter;
    private float _crossingRouteCacheUntil;
    private EntranceTeleport _crossingRouteCacheEntrance;
    private Vector3 _crossingRouteCacheDestination;
    private Vector3 _crossingRouteCacheExit;
    private string _crossingRouteCacheApproachMode;
    private bool _lastCrossingRouteFromCache;

    /// <summary>
    /// Static entrance list shared by all instances and reused for up to 10 s. Approach sweeps get
    /// a 2 ms budget.
    /// </summary>
    private const float EntranceTeleportCacheSeconds = 10f;
    private static EntranceTeleport[] _cachedEntranceTeleports;
    private const double EntranceApproachMillisecondsPerSweep = 2.0;
    /// <summary>
    /// Blocked pursuit pacing: log every 10 s, ping every 6 s, and a new episode after a 2 s gap.
    /// </summary>
    private const float BlockedPursuitRecoveryLogIntervalSeconds = 10f;
    private const float BlockedPursuitRecoveryPingIntervalSeconds = 6f;
    private const float BlockedPursuitEpisodeGapSeconds = 2f;
    /// <summary>
    /// Warp retries after 2 s when observed or 5 s without a landing. A warp keeps 12 m from
    /// players and 4 m from itself.
    /// </summary>
    private const float BlockedPursuitWarpObservedRetrySeconds = 2f;
    private const float BlockedPursuitWarpNoLandingRetrySeconds = 5f;
    private const float BlockedPursuitWarpMinPlayerDistance = 12f;
    private const float BlockedPursuitWarpMinSelfDistance = 4f;
    /// <summary>
    /// 32 warp candidates at 4 per tick take 8 ticks to work through. A sweep is redone after 4 m
    /// of drift.
    /// </summary>
    private const int BlockedPursuitWarpMaxCandidates = 32;
    private const int BlockedPursuitWarpCandidatesPerTick = 4;
    private const float BlockedPursuitWarpSweepDriftMeters = 4f;
    /// <summary>
    /// Blocked pursuit episode state: the same-side flag, last tick, warp and log times, and the
    /// warp sweep's target, destinations, candidate count, cursor and path-valid flag.
    /// </summary>
    private bool _blockedPursuitEpisodeSameSide;
    private float _blockedPursuitLastTickAt;
    private float _nextBlockedPursuitWarpAttemptAt;
    private float _nextBlockedPursuitWarpLogAt;
    private float _nextBlockedPursuitRoamLogAt;
    private bool _blockedPursuitWarpSweepActive;
    private PlayerControllerB _blockedPursuitWarpSweepTarget;
    private Vector3 _blockedPursuitWarpSweepDestination;
    private Vector3 _blockedPursuitWarpSweepRawDestination;
    private int _blockedPursuitWarpCandidateCount;
    private int _blockedPursuitWarpCursor;
    private bool _blockedPursuitWarpAnyPathValid;
    /// <summary>
    /// Static one-time latch for a world-line overflow log.
    /// </summary>
    private static bool s_worldLineOverflowLogged;
    private float _nextStuckAiNodeWarpDeferredLogAt;

    /// <summary>
    /// Chainsaw warning latches. Paired finisher alignment keeps the victim, origin, pin and both
    /// pelvis bones, retrying the bone search every 2 s.
    /// </summary>
    private bool _warnedChainsawInteractionsUnavailable;
    private bool _warnedChainsawVariantSubstituted;
    private bool _pairedFinisherAlignmentActive;
    private PlayerControllerB _pairedFinisherAlignmentVictim;
    private Vector3 _pairedFinisherAlignmentOrigin;
    private Vector3 _pairedFinisherAlignmentPin;
    private Transform _pairedFinisherAttackerPelvis;
    private Transform _pairedFinisherVictimPelvis;
    private float _pairedFinisherPelvisRetryAt;
    private const float PairedFinisherPelvisRetryInterval = 2f;
    /// <summary>
    /// Alignment timing and stage, bone warning, action id, baseline flag, and forward and lateral
    /// targets.
    /// </summary>
    private float _pairedFinisherAlignmentStartedAt;
    private float _pairedFinisherAlignmentDuration;
    private int _pairedFinisherAlignmentStage;
    private bool _pairedFinisherAlignmentBonesWarned;
    private string _pairedFinisherAlignmentActionId;
    private bool _pairedFinisherAlignmentBaselineCaptured;
    private float _pairedFinisherAlignmentTargetForward;
    private float _pairedFinisherAlignmentTargetLateral;
    /// <summary>
    /// Alignment baseline waits 0.15 s. It moves at most 2.5 per second, ignores 0.02, and corrects
    /// at most 1.25 overall.
    /// </summary>
    private const float PairedFinisherAlignmentBaselineDelay = 0.15f;
    private const float PairedFinisherAlignmentMaxSpeed = 2.5f;
    private const float PairedFinisherAlignmentDeadZone = 0.02f;
    private const float PairedFinisherAlignmentMaxTotal = 1.25f;
    /// <summary>
    /// Pursuit fallback search checks 8 candidates or 2 ms per interval, with a continuation ping
    /// every 2 intervals.
    /// </summary>
    private const int PursuitFallbackCandidatesPerInterval = 8;
    private const double PursuitFallbackMillisecondsPerInterval = 2.0;
    private const float PursuitFallbackContinuationPingIntervals = 2f;
    /// <summary>
    /// Incremental pursuit fallback search state: side, target, stage, radius, angle and node
    /// cursors, node list, and best point.
    /// </summary>
    private bool _pursuitFallbackSearchActive;
    private bool _pursuitFallbackSearchOutside;
    private PlayerControllerB _pursuitFallbackSearchTarget;
    private Vector3 _pursuitFallbackSearchTargetPosition;
    private Vector3 _pursuitFallbackSearchDesired;
    private PursuitFallbackSearchStage _pursuitFallbackSearchStage;
    private int _pursuitFallbackSearchRadiusIndex;
    private int _pursuitFallbackSearchAngleIndex;
    private int _pursuitFallbackSearchNodeIndex;
    private GameObject[] _pursuitFallbackSearchNodes;
    private Vector3 _pursuitFallbackSearchBestPoint;
    private bool _pursuitFallbackSearchFound;
    /// <summary>
    /// Reachable-point and stuck recovery searches each check 4 candidates or 2 ms per interval.
    /// </summary>
    private const int ReachableNavPointCandidatesPerInterval = 4;
    private const double ReachableNavPointMillisecondsPerInterval = 2.0;
    private const int StuckRecoveryCandidatesPerInterval = 4;
    private const double StuckRecoveryMillisecondsPerInterval = 2.0;
    /// <summary>
    /// Stuck recovery is cancelled after 0.75 of progress. A reachable-point search may take over
    /// after 3 s.
    /// </summary>
    private const float StuckRecoveryCancelProgressMeters = 0.75f;
    private const float ReachableNavPointSearchStealSeconds = 3f;
    /// <summary>
    /// Incremental reachable-point search state: side, centre, target, distance, radius and angle
    /// cursors, best point and start time.
    /// </summary>
    private bool _reachableNavPointSearchActive;
    private bool _reachableNavPointSearchOutside;
    private Vector3 _reachableNavPointSearchCenter;
    private PlayerControllerB _reachableNavPointSearchTarget;
    private float _reachableNavPointSearchCenterDistance;
    private int _reachableNavPointSearchRadiusIndex;
    private int _reachableNavPointSearchAngleIndex;
    private Vector3 _reachableNavPointSearchBestPoint;
    private bool _reachableNavPointSearchFound;
    private float _reachableNavPointSearchStartedAt;
    /// <summary>
    /// Two reachable-point cache entries, A and B.
    /// </summary>
    private ReachableNavPointCacheEntry _reachableNavPointCacheA;
    private ReachableNavPointCacheEntry _reachableNavPointCacheB;
    /// <summary>
    /// Incremental stuck recovery search state: start position, stuck time, stage, targets, desired
    /// and scoring points, node cursor and best point.
    /// </summary>
    private bool _stuckRecoverySearchActive;
    private Vector3 _stuckRecoverySearchStartPosition;
    private float _stuckRecoverySearchStartStuckFor;
    private StuckRecoverySearchStage _stuckRecoverySearchStage;
    private PlayerControllerB _stuckRecoverySearchTarget;
    private PlayerControllerB _stuckRecoverySearchHuntTarget;
    private Vector3 _stuckRecoverySearchDesired;
    private Vector3 _stuckRecoverySearchScoringTarget;
    private float _stuckRecoverySearchCurrentTargetDistance;
    private GameObject[] _stuckRecoverySearchNodes;
    private int _stuckRecoverySearchNodeIndex;
    private Vector3 _stuckRecoverySearchBestPoint;
    private bool _stuckRecoverySearchFound;
    /// <summary>
    /// Frame budget of 2.5 ms for nav searches. The spent total is kept in double precision to
    /// match.
    /// </summary>
    private const double NavSearchMillisecondsPerFrame = 2.5;
    private double _navSearchBudgetSpentMilliseconds;
    /// <summary>
    /// Last AI-node recovery result and the position it was computed at.
    /// </summary>
    private bool _aiNodeRecoveryLatchResult;
    private Vector3 _aiNodeRecoveryLatchPosition;
    /// <summary>
    /// Node tag searches retry after 2 s when empty. The next-search times are static, so all
    /// instances share one schedule per side.
    /// </summary>
    private const float NavigationNodeTagSearchEmptyRetrySeconds = 2f;
    private static float s_nextInsideNodeTagSearchAt;
    private static float s_nextOutsideNodeTagSearchAt;

    /// <summary>
    /// Elevator suspension: ticks count for up to 1 s each, held at most 90 s.
    /// </summary>
    private const float ElevatorSuspensionMaxTickSeconds = 1f;
    private const float ElevatorSuspensionMaxHeldSeconds = 90f;
    /// <summary>
    /// Stranger velocity samples must span 0.05 to 2 s, and speed is capped at 10.
    /// </summary>
    private const float StrangerVelocityMinSampleSeconds = 0.05f;
    private const float StrangerVelocityMaxSampleSeconds = 2f;
    private const float StrangerVelocityMaxSpeed = 10f;
    /// <summary>
    /// Prediction extrapolates at most 1.5 s and is cached for 0.1 s. Sight is refreshed every 0.1
    /// s.
    /// </summary>
    private const float PursuitPredictionMaxExtrapolationSeconds = 1.5f;
    private const float PursuitPredictionCacheSeconds = 0.1f;
    private const float StrangerSightRefreshIntervalSeconds = 0.1f;
    /// <summary>
    /// Search roam treats a point as unpathable after 2 s. Watchdog ticks count for up to 0.5 s.
    /// </summary>
    private const float SearchRoamUnpathableSeconds = 2f;
    private const float SearchRoamWatchdogMaxTickSeconds = 0.5f;

    /// <summary>
    /// Sight check heights: chest 1.0, head fallback 1.6 and hip 0.4.
    /// </summary>
    private const float StrangerSightChestHeight = 1.0f;
    private const float StrangerSightHeadFallbackHeight = 1.6f;
    private const float StrangerSightHipHeight = 0.4f;

    /// <summary>
    /// Static overflow latch, shared by all instances.
    /// </summary>
    private static bool s_pairedGroundOverflowLogged;
    /// <summary>
    /// Saw contact sender, source and hold time. A sweep probe uses 0.08 radius and backs off 0.25
    /// from a cast hit.
    /// </summary>
    private BundySawContactSender _sawContactSender;
    private SawContactSource _sawContactSource;
    private float _sawContactHoldUntil;
    private float _nextSawSweepProbeAt;
    private const float SawSweepProbeRadius = 0.08f;
    private const float CastHitBackOffMetres = 0.25f;
    /// <summary>
    /// Last swept collider and its material, the blade contact victim and point, and a log latch.
    /// </summary>
    private Collider _sawSweepCollider;
    private BundySawContactMaterial _sawSweepMaterial;
    private PlayerControllerB _sawBladeContactVictim;
    private Vector3 _sawBladeContactPoint;
    private bool _sawContactNonServerLogged;
    /// <summary>
    /// Saw cut envelope and FX presenter. The attempted flag prevents repeated creation tries.
    /// </summary>
    private BundySawCutLoopEnvelope _sawCutEnvelope;
    private BundySawFxPresenter _sawFx;
    private bool _sawFxCreateAttempted;
    private bool _sawStallSeen;
    private bool _sawFxInPullStart;
    /// <summary>
    /// Latched audio anchors: voice anchor and chainsaw prop.
    /// </summary>
    private bool _audioAnchorsLatched;
    private Transform _latchedVoiceAnchor;
    private Transform _latchedChainsawProp;
    /// <summary>
    /// Name of the footstep source.
    /// </summary>
    private const string FootstepSourceName = "Footsteps";
    /// <summary>
    /// Room mask 256 used by audio occlusion.
    /// </summary>
    private const int AudioOcclusionRoomMask = 256;
    /// <summary>
    /// Voice spread goes from 12 at 2 m to 65 inside or 45 outside at 25 m. Unity's
    /// AudioSource.spread is in degrees.
    /// </summary>
    private const float VoiceSpreadNearMeters = 2f;
    private const float VoiceSpreadFarMeters = 25f;
    private const float VoiceSpreadNear = 12f;
    private const float VoiceSpreadFarInside = 65f;
    private const float VoiceSpreadFarOutside = 45f;
    /// <summary>
    /// Voice reverb runs from fully dry at 3 m to fully wet at 28 m.
    /// </summary>
    private const float VoiceReverbDryMeters = 3f;
    private const float VoiceReverbWetMeters = 28f;
    /// <summary>
    /// Procedural flinch and whether creating it was tried. Also the presentation and the next
    /// NavMesh recovery time.
    /// </summary>
    private BundyProceduralFlinch _proceduralFlinch;
    private bool _proceduralFlinchAttempted;
    private BundyStrangerPresentation _presentation;
    private float _nextAgentNavMeshRecoveryAt;

    /// <summary>
    /// Sprint phase and timing. The pending and debug flags record why a sprint was requested.
    /// </summary>
    private SprintPhase _sprintPhase;
    private float _sprintStartedAt;
    private float _sprintWindDownStartedAt;
    private float _nextSprintAllowedAt;
    private float _nextSprintRollAt;
    private bool _sprintPendingFromTaunt;
    private bool _sprintForcedByDebug;
    private bool _warnedSprintingParameterMissing;
    /// <summary>
    /// Wind-down lasts at most 2 s. The intro lasts 14.5 / 15, about 0.967 s.
    /// </summary>
    private const float SprintWindDownMaxSeconds = 2f;
    private const float SprintIntroSeconds = 14.5f / 15f;
    /// <summary>
    /// Animator state names. Lookups by name must match the controller's states exactly.
    /// </summary>
    private const string SprintIntroStateName = "Sprint_Intro";
    private const string SprintLoopStateName = "Sprint_Loop";
    private const string SprintOutroStateName = "Sprint_Outro";

    /// <summary>
    /// Subclasses return the basic attack index to use, given the count of nearby living players
    /// and the previous index.
    /// </summary>
    protected abstract int SelectBasicAttackIndex(int nearbyLivingPlayerCount, int lastAttackIndex);
    /// <summary>
    /// Subclasses play the finisher for the given entry and body indices.
    /// </summary>
    protected abstract void PlayFinisherAnimation(int entryIndex, int bodyIndex);
}
