/*
 * Holds the fields that the other BundyAIBase pieces share: animator state hashes computed once
 * from state names, a class-level config snapshot, reusable NavMesh paths and hit buffers, and
 * grouped timers, latches and audio state. Static members are shared by every instance, so a
 * static scratch buffer belongs to no single creature and its contents last only until the next
 * caller reuses it. Instance members start at sentinel values and are updated elsewhere in the
 * class. Apart from the field initializers, the only behaviour here is the paired-root callback,
 * which defers to MaintainPairedActionRootLock.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Escalations.Bundy.AI;

/// <summary>
/// Per-instance state and shared scratch buffers that the other BundyAIBase pieces read and write.
/// Index fields use -1 for "none"; time stamps use negative infinity for "never".
/// </summary>
public abstract partial class BundyAIBase : EnemyAI
{
    #region Animator states and parameters
    /// <summary>
    /// Animator.StringToHash runs once per name when the class is first used. The short-name hashes
    /// compare against a state's short name hash, and the "Base Layer." ones compare against its
    /// full path hash.
    /// </summary>
    private static readonly int IdleStateHash = Animator.StringToHash("Chainsaw_Idle");
    private static readonly int BaseLayerIdleStateHash = Animator.StringToHash("Base Layer.Chainsaw_Idle");
    private static readonly int WalkForwardStateHash = Animator.StringToHash("Chainsaw_WalkForward");
    private static readonly int RunForwardStateHash = Animator.StringToHash("Chainsaw_RunForward");
    private static readonly int PullStartStateHash = Animator.StringToHash("Chainsaw_PullStart");
    private static readonly int ChainAttackFullSpinStateHash = Animator.StringToHash("Chainsaw_Attack_FullSpin");
    /// <summary>
    /// Same state as the hash above, hashed by full path, so it can be matched where only a full
    /// path hash is available.
    /// </summary>
    private static readonly int ChainAttackFullSpinFullPathHash = Animator.StringToHash("Base Layer.Chainsaw_Attack_FullSpin");
    private static readonly int ChainAttackLeftSwingStateHash = Animator.StringToHash("Chainsaw_Attack_LeftSwing");
    private static readonly int ChainAttackRightSwingStateHash = Animator.StringToHash("Chainsaw_Attack_RightSwing");
    private static readonly int StaggerLargeStateHash = Animator.StringToHash("Chainsaw_Stagger_Large");
    private static readonly int StaggerLargeFromBehindStateHash = Animator.StringToHash("Chainsaw_Stagger_Large_FromBehind");

    /// <summary>The vanilla player animator's limp bool, set on a victim held by a finisher.</summary>
    private const string VanillaLimpHash = "Limp";

    // Footstep event times as fractions of each locomotion clip (see GetMissingFootstepEventFractions).
    private static readonly float[] WalkForwardFootstepFractions = { 0f, 0.5f };
    private static readonly float[] RunForwardFootstepFractions = { 0f, 0.5f };
    private static readonly float[] SprintLoopFootstepFractions = { 0f, 0.5f };
    private static readonly float[] SprintIntroFootstepFractions = { 0.35f, 0.75f };
    /// <summary>
    /// Static, so one set of clip ids is shared by every instance for as long as the class is
    /// loaded.
    /// </summary>
    private static readonly HashSet<int> FootstepEventPreparedClipIds = new HashSet<int>();

    /// <summary>
    /// Stays -1 until a motion state is recorded; ApplyVisualYawCorrection uses the run yaw and
    /// roll only when this equals BundyAnimatorParams.MotionRun.
    /// </summary>
    private int _lastMotionState = -1;
    private int _pendingObservedVelocityMotionState = -1;
    private float _observedStationarySince = -1f;
    private int _lungeLayerIndex = -1;
    /// <summary>
    /// These fields cache whether an animator parameter exists. -1 means not looked up yet, and
    /// HasAnimatorBoolParameter receives the field by ref, as SetSprintingAnimator does with
    /// _hasSprintingParameter.
    /// </summary>
    private int _hasSpeedParameter = -1;
    private int _hasMoveXParameter = -1;
    private int _hasMoveYParameter = -1;
    private int _hasFallingParameter = -1;
    private int _hasSprintingParameter = -1;
    private int _baseLayerClipFrame = -1;
    private string _baseLayerClipName = string.Empty;
    private Quaternion _turnClipRootStartRotation = Quaternion.identity;
    private Quaternion _turnClipRootTargetRotation = Quaternion.identity;
    #endregion

    #region Config snapshot
    /// <summary>
    /// Static, so every instance reads the same cached snapshot, and the version is shared with it.
    /// </summary>
    private static CachedConfigSnapshot _cachedConfig;
    private static int _cachedConfigVersion = -1;

    private partial struct CachedConfigSnapshot
    {
        internal float RunThreshold;
        internal bool FarSprintEnabled;
        internal float StopDistance;
        internal float BasicAttackRange;
        internal float StaggerBarMax;
        internal float StaggerBarRegenDelaySeconds;
        internal float StaggerBarRegenPerSecond;
        internal bool StaggerMovementLockEnabled;
        internal bool ContactSwellOverridesSpeechDuck;
        internal bool BladeProximityModulationEnabled;
        internal float BladeProximityNearGain;
        internal float MovementLoopAudioVolume;
        internal bool DistanceAirAbsorptionEnabled;
        internal bool RangeExtensionEnabled;
        internal float ContactMaxDistance;
        internal float NearFieldMaxDistance;
        internal float VoiceMaxDistance;
    }
    #endregion

    #region Runtime references and navigation
    /// <summary>
    /// Feet follow the ground only while the body moves on its own: a paired action or a knockdown
    /// drives the whole pose.
    /// </summary>
    internal bool AllowsChainsawFootGrounding => !_pairedActionRootLockActive && _knockdownPhase == KnockdownPhase.None;

    /// <summary>
    /// Called by the attacker playable after each evaluation. Root motion is off while the
    /// playable runs, so the body is held on the paired root instead.
    /// </summary>
    internal void ApplyPairedPlayableRootCorrection(string actionId, Transform attackerAnchor, float elapsed, float clipSequenceLength)
    {
        // The method's arguments are not read here. Reapplying the lock after every playable
        // evaluation keeps the body on the paired root on each frame, not only when the action
        // begins.
        MaintainPairedActionRootLock();
    }

    private readonly BundyRuntimeReferenceGate _referenceGate = new BundyRuntimeReferenceGate();

    /// <summary>
    /// Falls back to NavMesh.AllAreas when there is no agent, so NavMesh queries still get a mask
    /// instead of touching a null agent.
    /// </summary>
    private int agentMask => agent != null ? agent.areaMask : NavMesh.AllAreas;

    /// <summary>
    /// Centres the body hitbox at half its height, so the box reaches from the pivot up to the full
    /// height. For example, a height of 2 would put the centre at y = 1.
    /// </summary>
    private static readonly Vector3 RuntimeBodyHitboxCenter = new Vector3(0f, RuntimeBodyHitboxHeight * 0.5f, 0f);

    /// <summary>Ring radii of the fallback searches; 0 samples the centre once.</summary>
    private static readonly float[] PursuitFallbackSearchRadii = { 0f, 1.5f, 3f, 5f, 8f };
    /// <summary>
    /// One static path shared by every instance. Its corners are valid only until the next query
    /// that uses it.
    /// </summary>
    private static readonly NavMeshPath CompletePathScratch = new NavMeshPath();
    /// <summary>
    /// Fixed-size buffers for non-allocating raycasts, which return at most the array length in
    /// hits and drop any further ones: 16 for world line checks, 8 for each of the others.
    /// </summary>
    private static readonly RaycastHit[] WorldLineHitBuffer = new RaycastHit[16];
    private static readonly RaycastHit[] PairedGroundHitBuffer = new RaycastHit[8];
    private static readonly RaycastHit[] SawSweepHits = new RaycastHit[8];
    private static readonly RaycastHit[] ChainsawWallImpactHits = new RaycastHit[8];
    /// <summary>
    /// Static and keyed by player, so an entry is shared by every instance and stays after the
    /// creature is gone.
    /// </summary>
    private static readonly Dictionary<PlayerControllerB, Collider[]> s_attackContactColliderCache =
        new Dictionary<PlayerControllerB, Collider[]>();

    /// <summary>
    /// Each search gets its own NavMeshPath, so one search cannot overwrite a path another is still
    /// reading.
    /// </summary>
    private readonly NavMeshPath _blockedPursuitWarpPath = new NavMeshPath();
    /// <summary>
    /// The candidate and distance arrays are parallel and have the same length: the distance at
    /// index i belongs to the candidate at index i.
    /// </summary>
    private readonly Vector3[] _blockedPursuitWarpCandidates = new Vector3[BlockedPursuitWarpMaxCandidates];
    private readonly float[] _blockedPursuitWarpCandidateDistanceSq = new float[BlockedPursuitWarpMaxCandidates];
    private readonly NavMeshPath _pursuitFallbackSearchPath = new NavMeshPath();
    private readonly NavMeshPath _reachableNavPointSearchPath = new NavMeshPath();
    private readonly NavMeshPath _stuckRecoverySearchPath = new NavMeshPath();
    private readonly AISearchRoutine _pursuitSearch = new AISearchRoutine();

    private int _navSearchBudgetFrame = -1;
    private int _aiNodeRecoveryLatchFrame = -1;
    private string _aiNodeRecoveryLatchMode = "none";
    private int _stuckRecoverySearchAdvancedFrame = -1;
    /// <summary>
    /// Best costs start at positive infinity so that the first finite candidate always counts as
    /// the best so far, and the matching mode stays "none" until that happens.
    /// </summary>
    private float _stuckRecoverySearchBestCost = float.PositiveInfinity;
    private string _stuckRecoverySearchBestMode = "none";
    private float _pursuitFallbackSearchStartedAt = float.NegativeInfinity;
    private float _pursuitFallbackSearchBestCost = float.PositiveInfinity;
    private string _pursuitFallbackSearchBestMode = "none";
    private float _reachableNavPointSearchBestCost = float.PositiveInfinity;
    private string _reachableNavPointSearchBestMode = "none";
    private float _smartPathHoldStartedAt = float.NegativeInfinity;
    private float _lastPursuitResolutionAt = float.NegativeInfinity;
    private float _lastMovementClampHitAt = float.NegativeInfinity;
    private float _movementClampDoorHoldStartedAt = float.NegativeInfinity;
    private float _lastLateralManeuverAt = float.NegativeInfinity;
    private float _lastTrackedTargetSampleAt = float.NegativeInfinity;
    private float _searchRoamWatchdogTickAt = float.NegativeInfinity;
    /// <summary>
    /// Starting at positive infinity means the first measured entrance distance always counts as
    /// progress.
    /// </summary>
    private float _boundaryEntryBestEntranceDistance = float.PositiveInfinity;
    private float _boundaryEntryLastProgressAt = float.NegativeInfinity;
    /// <summary>
    /// Static, so the entrance teleport cache, its level id and its timestamp are shared by every
    /// instance.
    /// </summary>
    private static int _entranceTeleportCacheLevelId = -1;
    private static float _entranceTeleportCacheResolvedAt = float.NegativeInfinity;
    private float _elevatorSuspensionTickAt = float.NegativeInfinity;
    #endregion

    #region Pursuit and stranger perception
    private PursuitMode _pursuitMode;
    private StrangerPerceptionState _strangerPerceptionState;
    private float _pursuitZeroAttackAttentionUntil = float.NegativeInfinity;
    private string _strangerDestinationOverrideKind = "none";
    private float _strangerHuntStartedAt = float.NegativeInfinity;
    private float _strangerHuntHoldUntil = float.NegativeInfinity;
    private float _strangerTrackStartedAt = float.NegativeInfinity;
    private float _strangerTrackBestDistance = float.PositiveInfinity;
    private float _strangerTrackBestDistanceAt = float.NegativeInfinity;
    private float _strangerTrackMetricSwitchSince = float.NegativeInfinity;
    private float _strangerSearchStartedAt = float.NegativeInfinity;
    private float _strangerLastKnownAt = float.NegativeInfinity;
    private float _strangerLiveTargetUntil = float.NegativeInfinity;
    private float _strangerRecentMemoryUntil = float.NegativeInfinity;
    private float _strangerPredictedPursuitAt = float.NegativeInfinity;
    /// <summary>
    /// Positive infinity leaves no ping scheduled: a check that the current time has reached it
    /// never passes until a real time is set.
    /// </summary>
    private float _nextStrangerPingAt = float.PositiveInfinity;
    /// <summary>
    /// Defaults to 0, unlike its neighbours, so its time is already in the past when play begins.
    /// </summary>
    private float _nextStrangerSightRefreshAt;
    private float _strangerExitLurkAllowedAt = float.NegativeInfinity;
    private float _strangerExitLurkCommittedUntil = float.NegativeInfinity;
    private int _strangerExitLurkEntranceId = -1;
    /// <summary>
    /// One slot for each declared BundyWorldNoise member; the array length follows the enum if
    /// members are added.
    /// </summary>
    private readonly float[] _worldNoiseNextAcceptAt = new float[Enum.GetValues(typeof(BundyWorldNoise)).Length];
    #endregion

    #region Ship siege
    private string _shipSiegeAnchorMode = "none";
    private float _nextShipSiegeAnchorRevalidateAt = float.NegativeInfinity;
    private int _shipSiegeOrbitDirection = 1;
    private float _nextShipSiegeOrbitFlipAt;
    private float _nextShipSiegePoundAt;
    private float _shipSiegePoundDueSince = -1f;
    private float _shipSiegePoundHoldUntil = float.NegativeInfinity;
    private float _shipSiegeFallbackLastTickAt = float.NegativeInfinity;
    private float _nextShipSiegeProwlLogAt;
    /// <summary>
    /// -1 until a battery siege swing has chosen an attack index.
    /// </summary>
    private int _lastBatterySiegeSwingAttackIndex = -1;
    #endregion

    #region Combat, stagger and knockdown
    private int _activeAttackIndex = -1;
    private int _lastAttackIndex = -1;
    private string _chainAttackLabel = "BundyChainAttack";
    private float _chainAttackRepImpactDelayOverride = -1f;
    /// <summary>
    /// A one-element buffer that can be reused for a spin loop pattern without allocating a new
    /// array.
    /// </summary>
    private readonly int[] _spinLoopPatternScratch = new int[1];
    private float _latchedBasicAttackContactAt = float.NegativeInfinity;
    private float _lastActionExitAt = float.NegativeInfinity;
    private float _nextFarSprintEvaluationAt;
    private float _lastChainsawWallImpactAt = float.NegativeInfinity;
    private float _lastSpikeTrapSlamAt = float.NegativeInfinity;
    private float _lastConvertedKillAt = float.NegativeInfinity;
    private float _doorKickAt = float.NegativeInfinity;
    /// <summary>
    /// NaN marks a stagger bar that has not been filled yet. Every comparison with NaN is false, so
    /// this state can only be detected with float.IsNaN.
    /// </summary>
    private float _staggerBar = float.NaN;
    private float _lastStaggerBarDamageAt = float.NegativeInfinity;
    private int _lastSmallStaggerType = -1;
    private float _knockdownDownEnteredAt = float.NegativeInfinity;
    private float _knockdownHoldOverrideSeconds = -1f;
    private float _knockdownImmunityUntil = float.NegativeInfinity;
    private Quaternion _knockdownRootPinRotation = Quaternion.identity;
    private Quaternion _pairedActionRootRotation = Quaternion.identity;
    private float _lastDamageBloodLocalAt = float.NegativeInfinity;
    private float _nextDamageBloodServerAt = float.NegativeInfinity;
    private string _skinDecalVerdict = string.Empty;

    /// <summary>Bones on the creature that take blood decals from its own finisher.</summary>
    private static readonly string[] FinisherSelfBloodBones = { "spine_03", "spine_02", "neck_01" };
    #endregion

    #region Finisher
    /// <summary>
    /// A NetworkVariable created with default permissions, so the server writes the finisher
    /// snapshot and every peer reads it.
    /// </summary>
    private readonly NetworkVariable<BundyFinisherSnapshot> _finisherSnapshot = new NetworkVariable<BundyFinisherSnapshot>();
    private readonly BundyFinisherGenerationGate _finisherGate = new BundyFinisherGenerationGate();
    private readonly BundyFinisherKillCueGate _finisherKillCue = new BundyFinisherKillCueGate();
    protected int _activeFinisherBodyIndex = -1;
    private int _activeFinisherEntryIndex = -1;
    private int _lastFinisherBodyIndex = -1;
    private int _forcedCriticalPlayerIndex = -1;
    /// <summary>
    /// Forced-critical and finisher deadlines are doubles, with negative infinity meaning none is
    /// set.
    /// </summary>
    private double _forcedCriticalExpiresAt = double.NegativeInfinity;
    private int _localForcedCriticalPlayerIndex = -1;
    private double _localForcedCriticalExpiresAt = double.NegativeInfinity;
    /// <summary>
    /// Static, so a single backstop deadline is shared by every instance.
    /// </summary>
    private static double _localForcedCriticalBackstopDeadline = double.NegativeInfinity;
    private int _dummyFinisherFallbackPlayerIndex = -1;
    private double _finisherAttackerSampleUntil = double.NegativeInfinity;
    private int _finisherClearancePlayerIndex = -1;
    private int _finisherClearanceGeneration = -1;
    private int _finisherClearanceSkippedGeneration = -1;
    private float _finisherClearanceCheckedAt = float.NegativeInfinity;
    /// <summary>
    /// The four clearance arrays are parallel, with three slots each, so slot i of every array
    /// describes the same clearance check.
    /// </summary>
    private readonly bool[] _finisherClearanceFits = new bool[3];
    private readonly string[] _finisherClearanceFailures = new string[3];
    private readonly Collider[] _finisherClearanceBlockers = new Collider[3];
    private readonly float[] _finisherClearanceBlockerDistances = new float[3];
    /// <summary>
    /// A one-slot overlap buffer: a non-allocating overlap query can report through it only whether
    /// something overlaps, not how many colliders do.
    /// </summary>
    private readonly Collider[] _finisherClearanceOverlap = new Collider[1];
    private static readonly Vector3 FinisherGoreEmitterFallbackLocal = new Vector3(0f, 1.2f, 0f);
    private int _finisherGoreRemoveIndex = -1;
    /// <summary>
    /// Positive infinity means no gore bed fade-out has started.
    /// </summary>
    private double _finisherGoreBedFadeOutFrom = double.PositiveInfinity;
    private float _finisherGoreBedFadeSeconds = FinisherGoreBedFadeOutSeconds;
    #endregion

    #region Audio
    /// <summary>
    /// Static readonly fields are initialized before any instance is constructed, so the per-cue
    /// arrays below can safely be sized by this count.
    /// </summary>
    private static readonly int AudioCueSlotCount = GetAudioCueSlotCount();
    private readonly int[] _lastVocalClipIndex = CreateUnsetIndexArray();
    /// <summary>
    /// Holds one next-allowed time per cue slot; each starts at 0, which is already in the past
    /// when play begins.
    /// </summary>
    private readonly float[] _nextAudioCueAllowedAt = new float[AudioCueSlotCount];
    private int _lastKnockdownScreamIndex = -1;
    private BundyAudioCue _queuedVocalCue;
    /// <summary>
    /// Positive infinity means no dialogue is queued.
    /// </summary>
    private float _queuedDialogueAt = float.PositiveInfinity;
    private float _nextDialogueAt;
    private readonly List<BundyAudioCue> _searchChatterCueBag = new List<BundyAudioCue>();
    private float _movementLoopAudioReadyUntil = float.NegativeInfinity;
    private float _pullStartLoopEntryAt = float.NegativeInfinity;
    private float _loopStartRampBeginAt = float.NegativeInfinity;
    private float _loopEntryFadeBeginAt = float.NegativeInfinity;
    /// <summary>
    /// A gain multiplier: 1 leaves the loop at full volume, and lower values duck it.
    /// </summary>
    private float _loopDuckGainCurrent = 1f;
    private float _tauntLoopStompBlipAt = float.NegativeInfinity;
    /// <summary>
    /// -1 until inside or outside has first been resolved for the voice.
    /// </summary>
    private int _voiceEnvironmentIsInside = -1;
    /// <summary>
    /// NaN until a voice anchor height is latched; this state can only be detected with
    /// float.IsNaN.
    /// </summary>
    private float _latchedVoiceAnchorHeight = float.NaN;
    /// <summary>
    /// Two AudioSource slots for saw cut sounds.
    /// </summary>
    private readonly AudioSource[] _sawCutVoices = new AudioSource[2];
    /// <summary>
    /// The saw cutting and bog pulse end times are doubles, with negative infinity meaning the
    /// effect is not running.
    /// </summary>
    private double _sawCuttingUntil = double.NegativeInfinity;
    private double _sawBogPulseUntil = double.NegativeInfinity;
    /// <summary>
    /// Puts the door emitter 1.2 up and 0.9 along z from its reference point.
    /// </summary>
    private static readonly Vector3 DoorEmitterOffset = new Vector3(0f, 1.2f, 0.9f);
    #endregion
}
