/*
 * Drives one soldier's animation from its movement, pose flags and traversal state, and gives
 * named wrappers for its squad voice requests. Each frame UpdateAnimation works out velocity from
 * the change in position since the last sample, smooths it on clients, and turns it into blend
 * values and stance. It writes animator parameters only when the current LOD frame allows it. Time
 * from skipped frames is stored and then spent on the next write or aim-pose pass. The traversal,
 * rest-idle and fire-clip helpers run from inside that update, in a fixed order after the stance
 * is applied.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using GameNetcodeStuff;
using Unity.Netcode;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.Whistleblower;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval;

public sealed partial class BlacksiteSoldierAI : EnemyAI, IVisibleThreat, ISwitchOperator
{
    /// <summary>
    /// These four caches are static, so every soldier instance shares them rather than holding its
    /// own copy.
    /// </summary>
    private static RuntimeAnimatorController _strideProbeController;
    private static bool _strideProbeAnswer;
    private static RuntimeAnimatorController _eventsPreparedController;
    private static int _eventsPreparedFootstepClips;

    private Vector3? _behaviourGoal;
    private PlayerControllerB _acquiredPlayer;
    private EnemyAI _acquiredEnemy;
    private const float VisionDotThreshold = 0.64f;
    private const float AlertedVisionDotThreshold = 0.35f;
    private const float ProximitySenseRange = 2.5f;
    private const float MaxAggroRange = 22f;
    private const float SprintNoiseRange = 15f;
    private const float WalkNoiseRange = 8f;
    private const float CrouchNoiseRange = 5f;
    private const float VoiceNoiseRange = 15f;
    private const float EnemyVisionRange = 15f;
    private const float MaxStimulusOffset = 24f;
    private const float StimulusDebounceSeconds = 1f;
    private const float BurstFireChance = 0.45f;
    private const float SupportBurstFireChance = 0.7f;
    private const int SoldierHealth = 20;
    private const float EntrancePostTeleportSettleSeconds = 0.75f;
    private const float VanillaDoorOpenSpeedMultiplier = 1.5f;
    private const float FootstepAudioMinInterval = 0.14f;
    private const float HitReactionCooldownSeconds = 0.65f;
    private const float FootstepCyclePointA = 0.18f;
    private const float FootstepCyclePointB = 0.68f;
    private const float AnimationFloatDampTime = 0.12f;
    private const float CrouchEnterSpeedThreshold = 1.2f;
    private const float CrouchMinimumHoldSeconds = 4.5f;
    private const float CrouchExitSpeedThreshold = 2f;
    private const float CrouchFastMoveExitDelaySeconds = 0.8f;
    private const float CrouchReentryCooldownSeconds = 2f;
    private const float CrouchedMoveSpeedMultiplier = 0.55f;
    private const float ApproachSlowdownDistance = 1.4f;
    private const float ApproachWalkDistance = 0.45f;
    private const float WalkApproachSpeed = 2.2f;
    /// <summary>
    /// Bit layout of the replicated pose byte: bit 0 is aiming, bit 1 is crouched, bits 2 and 3
    /// hold the stance, bit 4 is boarded, bit 6 is climbing and bit 7 is jumping. Bit 5 has no flag
    /// here.
    /// </summary>
    private const byte AimingPoseFlag = 1 << 0;
    private const byte CrouchedPoseFlag = 1 << 1;
    /// <summary>
    /// CrouchedPoseFlag equals 2, so this is 3 &lt;&lt; 2 = 12 (binary 1100). It matches the
    /// two-bit field that StancePoseShift reads from bit 2.
    /// </summary>
    private const byte StancePoseMask = 3 << CrouchedPoseFlag;
    private const int StancePoseShift = 2;
    private const byte BoardedPoseFlag = 1 << 4;
    private const byte ClimbingPoseFlag = 1 << 6;
    private const byte JumpingPoseFlag = 1 << 7;
    private const float FacingTurnDegreesPerSecond = 240f;
    private const float FacingRequestHoldSeconds = 0.5f;
    private const float RigBindRetryInterval = 1f;
    private const int MaximumRigBindAttempts = 5;
    private float _facingYawError;
    private BlacksiteStance _stance;
    private bool _hasStance;
    private float _normalizedMoveSpeed;
    /// <summary>
    /// A negative value means the body is moving. UpdateAnimation stamps the time of the first
    /// still frame and sets the value back to -1 once the normalized speed reaches 0.05.
    /// </summary>
    private float _stationarySince = -1f;
    private RuntimeAnimatorController _restStanceController;
    private bool _restStanceAuthored;
    private static RuntimeAnimatorController _restStanceReportedController;
    private float _strollRawMoveX;
    private float _strollRawMoveZ;
    /// <summary>
    /// UpdateAnimation also uses this 0.1 as the lowest move speed passed to traversal blending and
    /// gait sampling.
    /// </summary>
    private const float AimPointSyncInterval = 0.1f;
    /// <summary>
    /// UpdateAnimation and the rest-idle and fire-clip helpers also use this 0.05 as the normalized
    /// speed at or above which the body counts as moving.
    /// </summary>
    private const float AimPointSyncDistance = 0.05f;
    private const float HostedImpactProbeBack = 0.4f;
    /// <summary>
    /// Time constant for client velocity smoothing: alpha = 1 - exp(-dt / 0.2). At dt = 0.0167 s
    /// alpha is about 0.08, so each frame moves about 8% of the way to the new sample.
    /// </summary>
    private const float ClientVelocitySmoothingSeconds = 0.2f;
    private const float AgentSyncMovementSpeed = 0.13f;
    private const float AgentUpdatePositionThreshold = 0.35f;
    private const string MoveSpeedParameter = "MoveSpeed";
    private const string PlanarVelocityXParameter = "PlanarVelocityX";
    private const string PlanarVelocityYParameter = "PlanarVelocityY";
    private const string TurnRateParameter = "TurnRate";
    private const string GroundedParameter = "Grounded";
    private const string StanceParameter = "Stance";
    private const string IdentitySeedParameter = "IdentitySeed";
    private const string AnimationPhaseParameter = "AnimationPhase";
    private const string FireParameter = "Fire";
    private const string HitParameter = "Hit";
    private const string ReloadParameter = "Reload";
    private const string RadioParameter = "Radio";
    private const string SignalParameter = "Signal";
    private const string DeadParameter = "Dead";
    private const string MoveXParameter = "MoveX";
    private const string MoveZParameter = "MoveZ";
    private const string SpeedParameter = "Speed";
    private const string AimingParameter = "Aiming";
    private const string CrouchedParameter = "Crouched";
    private const string TurnAngleParameter = "TurnAngle";
    private const string DeathVariantParameter = "DeathVariant";
    private const string ClimbingParameter = "Climbing";
    private float _nextAimPointSyncTime;
    private BlacksiteSoldierAimPose _aimPose;
    private bool _strideCalibrated;
    private BlacksiteNavigator _navigator;
    private BlacksiteSoldierBrain _brain;
    private Animator _animator;
    private AudioSource _audioSource;
    private AudioSource _voiceSource;
    private AudioSource _footstepSource;
    private AudioLowPassFilter _footstepLowPass;
    private BlacksiteSoldierRigBinding _rigBinding;
    private BlacksiteDriveCarrier _driveCarrier;
    private BlacksiteCombatController _combatController;
    private BlacksiteSquadDirector _squadDirector;
    private BlacksiteSoldierWeaponVisual _weaponVisual;
    private float _nextHostedWeaponAttachTime;
    private Light _muzzleLight;
    private Light _helmetLight;
    private Light _helmetLightBaseSource;
    private float _helmetLightBaseIntensity;
    private LightShadows _helmetLightBaseShadows;
    private bool _helmetLightShadowsForcedOff;
    private Renderer _muzzleFlashRenderer;
    private Transform _muzzleAnchor;
    private Transform _headAnchor;
    private Transform _driveCarryAnchor;
    private Transform _magazineVisual;
    private ScanNodeProperties _scanNode;
    private Vector3 _shipPosition;
    private Vector3 _outsideMainEntrance;
    private Vector3 _insideMainEntrance;
    private Vector3 _outsideFireExit;
    private Vector3 _lastPosition;
    private int _index;
    private float _nextFootstepTime;
    private float _nextRoleCueTime;
    private int _entranceGeneration;
    private int _chosenEntranceId;
    private float _entranceSettleUntil;
    private bool _entranceSettleLogPending;
    private float _muzzleLightOffTime = -1f;
    private float _muzzleVisualOffTime = -1f;
    /// <summary>
    /// Starts far in the past, so no earlier footstep is ever recent when the soldier first spawns.
    /// </summary>
    private float _lastFootstepAudioAt = -999f;
    private float _nextHitReactionAt;
    private bool _initialized;
    private bool _sceneComponentsDisabled;
    private bool _runtimeComponentsReady;
    private bool _attachmentsResolved;
    private bool _rigFailureLogged;
    private int _rigBindFailureCount;
    private bool _animationLogged;
    private bool _animatorKickstarted;
    private bool _footstepEventsEnabled;
    private bool _serverCrouched;
    private bool _extractingToShip;
    private bool _boardedShip;
    private string _boardingRefusal;
    private string _boardingRefusalReported;
    private float _nextBoardingRefusalLog;
    private int _boardingRefusalDecision;
    private bool _boardedVisualsApplied;
    private bool _deployCuePlayed;
    private bool _deadHandled;
    private bool _deadStateApplied;
    private bool _deadServerReleased;
    private bool _corpseSettled;
    private bool _convertedApplied;
    private bool _networkStateSubscribed;
    private bool _weaponStateSubscribed;
    private bool _poseFlagsSubscribed;
    private int _playerDamageSerial;
    private int _lastAppliedPlayerDamageSerial;
    private float _currentMoveSpeed;
    /// <summary>
    /// Starts at -1, so the first sample's delta is Time.time + 1, which is always at least one
    /// second.
    /// </summary>
    private float _lastAnimationSampleTime = -1f;
    private float _lastAnimationYaw;
    /// <summary>
    /// Seconds that passed on frames where neither animator writes nor the aim pose ran. They are
    /// added to the next presented delta so that damped values catch up.
    /// </summary>
    private float _unpresentedAnimationSeconds;
    private BlacksiteSoldierLodState _lod;
    private Renderer[] _lodRenderers = Array.Empty<Renderer>();
    private Vector3 _smoothedPlanarVelocity;
    private Vector3 _facingTarget;
    private bool _hasFacingTarget;
    private float _facingTargetExpiry;
    private bool _facingHoldExtended;
    private float _nextRigBindAttemptTime;
    private bool _rigContractFailedHard;
    private RuntimeAnimatorController _cachedParameterController;
    private bool _parameterCacheValid;
    private bool _ladderPresentationReported;
    private float _crouchEnteredAt;
    private float _crouchReentryAllowedAt;
    private float _animationPhaseOffset;
    private int _animationSeed;
    private ushort _lastAppliedReactionSequence;
    private static BlacksiteSoldierAI _squadNoiseInFlight;
    private BlacksiteSoldierReactionKind _lastStimulusKind;
    private bool _burstCadenceCommitment;
    private bool _diagnosticOrderInitialized;
    private BlacksiteSquadOrderKind _lastDiagnosticOrderKind;
    private BlacksiteFormationKind _lastDiagnosticFormation;
    private bool _lastDiagnosticInteractionOperator;
    private static AudioClip _shotClip;
    private ContractAudioPropagation _weaponPropagation;
    private AudioSource _weaponAudioRouted;
    private static FieldInfo _voicePlayerStateField;
    private static bool _voicePlayerStateFieldResolved;
    private static Type _voiceSpeakingStateType;
    private static Func<object, bool> _voiceSpeakingAccessor;
    private static PropertyInfo _voiceSpeakingProperty;
    private static FieldInfo _voiceSpeakingField;
    private bool _climbingPose;
    private bool _jumpingPose;
    private bool _jumpPresentationReported;
    private bool _traversalSpeedHeld;
    private bool _ladderTopsOut;
    private bool _playerResponseInterrupt;
    private bool _hasPatrolLook;
    private Vector3 _patrolLookPoint;
    private Vector3 _patrolLookFor;
    private Vector3 _patrolLookFrom;
    /// <summary>
    /// Byte codes for facing sweep kinds: doorway 0, corner 1, entrance 2.
    /// </summary>
    internal const byte FacingSweepDoorwayKind = 0;
    internal const byte FacingSweepCornerKind = 1;
    internal const byte FacingSweepEntranceKind = 2;
    private int _facingSweepCount;
    private int _facingSweepIndex;
    private int _facingSweepStride;
    private bool _facingSweeping;
    private Vector3 _facingSweepIssue;
    private bool _facingSweepHadIssue;
    private EnemyAI _monsterOrderEnemy;
    private float _monsterOrderUntil;
    private EnemyAI _yieldedMonsterOrder;
    internal const float EnemyTorsoSampleHeight = 1.1f;
    private BlacksiteOrderPace _orderPace;
    private const float CorpseSettleMinimumSeconds = 0.5f;
    private Vector3 _diagnosticPrevious;
    private float _diagnosticMetres;
    private float _diagnosticNextSample;
    private float _movedMetresLast5s;
    private bool _diagnosticPositionSet;
    private float _speedLast1s;
    private float _lastMotionAt;
    private bool _lastMotionAtSet;
    private string _lastStallOwner;
    private BlacksiteStallOwner _lastStallOwnerKind;
    private string _lastStallDetail;
    private BlacksiteSpeedOwner _lastSpeedOwner;
    private bool _stallOwnerKnown;
    private float _nextMotionTraceAt;
    private float _lastBodyAimAngle;
    private float _lastRifleAimAngle;
    private BlacksiteMemberIntent _intent;
    internal const float GaitSampleIntervalSeconds = 0.2f;
    private float _nextGaitSampleAt;
    private float _lastGaitSampleAt;
    private int _gaitSampleIndex;
    private int _lastGaitStateHash;
    private float _lastGaitStateTime;
    private bool _hasGaitStateTime;
    private Transform _nativeCarryHolder;
    private Avatar _equipmentAvatar;
    private Avatar _originalAvatar;
    private RuntimeAnimatorController _guardOriginalController;
    private bool _guardTraversalActive;
    private int _guardTraversalStateHash;
    private int _guardTraversalMissingKinds;
    private Transform _ropeLeftHand;
    private Transform _ropeRightHand;
    private Vector3 _ropeVisualOffset;
    private GameObject _rifleRendererModel;
    private GameObject _batonModel;
    private GameObject _batonHolster;
    private Transform _batonHand;
    private Transform _batonHip;
    private BlacksiteBatonEffects _batonEffects;
    private RuntimeAnimatorController _rifleAnimator;
    private RuntimeAnimatorController _batonAnimator;
    private Avatar _rifleAvatar;
    private string _batonAnimation;
    private uint _presentedBatonSequence;
    private float _batonLastContactAt;
    private float _batonLastElapsed;
    private int _nextSwing;
    private Vector3 _previousBatonHead;
    private Vector3 _previousBatonGrip;
    private bool _hasBatonHead;
    private bool _batonMissingReported;
    private float _cargoThreatUntil;
    private float _batonHitUntil;
    private uint _batonHitSequence;
    private uint _presentedBatonHitSequence;
    internal const float CargoHandoverSeconds = 3.4f;
    private float _cargoHandoverUntil;
    internal const float CarryLayerLeaveSeconds = 0.12f;
    internal const float SupportBlendSeconds = 0.16f;
    internal const float CarryHandbackSeconds = 0.12f;
    internal const float TraversalHandbackSeconds = 0.16f;
    private float _carryReleaseUntil;
    private float _carryHoldUntil;
    private BlacksiteHandOwner _lastHandOwner;
    private bool _lastCarryTwoHanded;
    private RuntimeAnimatorController _carryLayerController;
    private bool _carryLayerRaised;
    private BlacksiteBodyProfile _batonContactProfile;
    private Collider _batonContactBody;
    private float _batonLaneFloor;
    private object _batonBoundsContact;
    private Collider _batonBoundsCollider;
    private int _batonSweepCandidates;
    private bool _batonSweepWindowOpen;
    private byte _batonSweepWindowSwing;
    private Vector3 _batonApproachGoal;
    private bool _hasBatonApproachGoal;
    private int _batonLaneRotation;
    private Vector3 _batonContactVelocity;
    private object _batonVelocityContact;
    private Vector3 _batonEngagedOffset;
    private uint _batonEngagedSequence;
    private BlacksiteBodyProfile _batonTrackedProfile;
    private float _batonRadialSpeed;
    private float _batonLead;
    private bool _batonCloseQuarters;
    private const float MeleeContactFreshSeconds = 1f;
    private const float BatonReissueMetres = 0.2f;
    private const int RopeKindBits = 6;
    private const string RifleJumpState = "Jump";
    private Vector3 _sweepGripFrom;
    private Vector3 _sweepGripTo;
    private float _sweepFloorPlane;
    private float _sweepGripReach;
    private Vector3 _idleGoal;
    private bool _hasIdleGoal;
    private bool _idleAtGoal;
    private BlacksiteIdlePhase _idlePhase;
    private BlacksiteIdleSuccessor _idleSuccessor;
    private float _idleExpiresAt;
    private byte _idleRejected;
    private int _idleSequence;
    private Vector3 _idleSuccessorGoal;
    private Vector3 _idleSuccessorFacing;
    private bool _idleSweepArmed;
    private BlacksiteLifecycleState _lifecycle;
    private bool _lifecycleApplied;
    private int _lifecycleWalks;
    private const string LifecycleFrameReason = "frame";
    private CapsuleCollider _bodyCollider;
    private WhistleblowerEnemyAI _escortedWitness;
    private bool _monsterCaptured;
    private bool _monsterConsumed;
    private int _monsterDamageRemainder;
    private float _webSlowUntil;
    private float _nextFootstepNoiseAt;
    private EnemyAI _monsterReaction;
    private bool _watchingMonster;
    private bool _evadeDue;
    private bool _hasEvadeGoal;
    private Vector3 _evadeGoal;
    private float _evadeFrom;
    private bool _predatorHoldSubscribed;
    private BlacksitePredatorHold _presentedPredatorHold;
    private bool _hasPredatorPose;
    private Vector3 _predatorPosePosition;
    private bool _heldStill;
    private bool _heldStillResume;
    private OrderFacing _orderFacing;
    private BlacksiteMemberOrder _orderFacingOrder;
    private bool _holdLookClear;
    private Vector3 _holdLookFrom;
    private Vector3 _holdLook;
    private BlacksiteSquadDirector _perceptionDirector;
    private bool _passCombatTarget;
    private bool _droneAttackMarked;
    private bool _raidExtracting;
    private float _nextRaidAssessment;
    private float _raidRegroupUntil;
    private float _raidReconsiderAt;
    private Vector3 _raidRegroupPoint;
    private static int _hostedImpactProbeMask;
    private static float _nextStrandedExitAt;
    private float _nextStrandedExitLog;
    private bool _transportLost;
    private bool _defensiveWindow;
    private float _strandedSince;
    private float _defendUntil;
    private Vector3 _groundRally;
    private Vector3 _strandedGoal;
    private bool _hasStrandedGoal;
    private bool _strandedHoldLogged;
    private const float GroundRallySetback = 6f;
    private const float ReattachDelaySeconds = 5f;
    private BlacksiteThreatDescriptionCache _threatDescriptionCache;

    /// <summary>
    /// Every Announce method forwards one voice event to RequestSquadVoice, and they differ only in
    /// the event and the last two arguments. CargoDeposited passes 0.6 as the last argument.
    /// </summary>
    internal void AnnounceCargo()
    {
        RequestSquadVoice(BlacksiteVoiceEvent.CargoDeposited, false, true, 0, 0.6f);
    }

    internal void AnnounceObjectiveSighted()
    {
        // SupportBurstFireChance is used here only for its value, 0.7.
        RequestSquadVoice(BlacksiteVoiceEvent.ObjectiveSighted, false, true, 0, SupportBurstFireChance);
    }

    internal void AnnounceWitnessSighted()
    {
        RequestSquadVoice(BlacksiteVoiceEvent.WitnessSighted, false, true, 0, 0.8f);
    }

    internal void AnnounceWitnessTaken()
    {
        RequestSquadVoice(BlacksiteVoiceEvent.WitnessTaken, false, true, 0, 0.78f);
    }

    internal void AnnounceObjectiveTaken()
    {
        RequestSquadVoice(BlacksiteVoiceEvent.ObjectiveTaken, false, true, 0, SupportBurstFireChance);
    }

    internal void AnnounceObjectiveLost()
    {
        // EntrancePostTeleportSettleSeconds provides the value 0.75 for the last argument here.
        RequestSquadVoice(BlacksiteVoiceEvent.ObjectiveLost, false, true, 0, EntrancePostTeleportSettleSeconds);
    }

    internal void AnnounceBoarded()
    {
        // Boarded, Search and Backup pass false as the third argument, while the cargo, witness
        // and objective announcements pass true. HitReactionCooldownSeconds gives 0.65 here.
        RequestSquadVoice(BlacksiteVoiceEvent.MemberBoarded, false, false, 0, HitReactionCooldownSeconds);
    }

    internal void AnnounceSearch(bool reacquired)
    {
        // A reacquired target voices Reacquired; otherwise the call voices Searching.
        RequestSquadVoice(reacquired ? BlacksiteVoiceEvent.Reacquired : BlacksiteVoiceEvent.Searching, false, false, 0, SupportBurstFireChance);
    }

    internal void AnnounceBackup(bool acknowledgement)
    {
        RequestSquadVoice(acknowledgement ? BlacksiteVoiceEvent.BackupAcknowledged : BlacksiteVoiceEvent.BackupRequested, false, false, 0, EntrancePostTeleportSettleSeconds);
    }

    /// <summary>
    /// Runs once per presented frame. It samples movement, publishes or reads networked values,
    /// writes animator parameters when the LOD frame allows it, and then hands off to the
    /// traversal, stance, aim, footstep, idle and fire-clip helpers in that order.
    /// </summary>
    private void UpdateAnimation()
    {
        // A converted body or one with no animator gets no animation updates at all.
        if (IsConverted || _animator == null)
        {
            return;
        }
        // While held still, nothing below runs, so the sample time and last position are not
        // updated here. Only ReseatAnimationClock runs.
        if (HeldStill)
        {
            ReseatAnimationClock();
            return;
        }
        // On the first frame after a hold ends, the flag is cleared and the clock is reseated once
        // more before normal sampling starts again.
        if (_heldStillResume)
        {
            _heldStillResume = false;
            ReseatAnimationClock();
        }
        // The LOD frame decides three things: whether animator parameters are written, whether the
        // aim pose is driven, and whether damped floats snap.
        BlacksiteSoldierLodFrame frame = _lodFrame;
        bool writeAnimator = frame.AnimatorWrites;

        if (IsServerAuthority())
        {
            // Only the server authority publishes the role speed. Checking for a change first
            // means the networked value is written only when it actually differs.
            float roleSpeed = GetRoleMoveSpeed();
            if (_animationRoleSpeed.Value != roleSpeed)
            {
                _animationRoleSpeed.Value = roleSpeed;
            }
        }

        float now = Time.time;
        // The 1 ms floor prevents a divide-by-zero when two calls fall on the same Time.time.
        float sampleDelta = Mathf.Max(now - _lastAnimationSampleTime, 0.001f);
        // Velocity comes from how far the transform moved since the last sample, so the same
        // calculation works for bodies that are placed by replication.
        Vector3 velocity = (transform.position - _lastPosition) / sampleDelta;

        // Before identity is replicated, or once the body is boarded, movement is treated as zero
        // so a teleport or load does not show up as a huge speed.
        bool loadedThisFrame = !HasReplicatedIdentity || EffectiveLifecycle == BlacksiteLifecycleState.Boarded;
        Vector3 planarVelocity = loadedThisFrame
            ? Vector3.zero
            : Vector3.ProjectOnPlane(velocity, Vector3.up);
        // The server and the zeroed case take the raw value and overwrite the smoothed state.
        // Clients low-pass it, so replication jitter does not twitch the blend tree.
        if (loadedThisFrame || IsServerAuthority())
        {
            _smoothedPlanarVelocity = planarVelocity;
        }
        else
        {
            float alpha = 1f - Mathf.Exp(-sampleDelta / ClientVelocitySmoothingSeconds);
            _smoothedPlanarVelocity = Vector3.Lerp(_smoothedPlanarVelocity, planarVelocity, alpha);
            planarVelocity = _smoothedPlanarVelocity;
        }

        // On clients this is the smoothed magnitude. It is stored as the current move speed and
        // also drives footstep audio.
        float rawMagnitude = planarVelocity.magnitude;
        if (writeAnimator)
        {
            UpdateCalibratedAnimationSpeed();
        }
        _currentMoveSpeed = rawMagnitude;
        _lastPosition = transform.position;
        _lastAnimationSampleTime = now;
        // Example: two skipped frames of 0.016 s followed by a written one of 0.016 s gives 0.048
        // s. The store goes back to zero when this frame writes or drives the aim pose.
        float animatorDelta = _unpresentedAnimationSeconds + sampleDelta;
        _unpresentedAnimationSeconds = writeAnimator || frame.AimPose ? 0f : animatorDelta;
        // The networked role speed, with a floor of 0.1.
        float syncedMoveSpeed = Mathf.Max(AimPointSyncInterval, AnimationRoleMoveSpeed);

        Vector3 localVelocity = transform.InverseTransformDirection(planarVelocity);
        // The blend table turns local sideways and forward speed into raw MoveX and MoveZ plus a
        // normalized locomotion speed, based on the role speed.
        BlacksiteLocomotionSpeedTable.Blend(localVelocity.x, localVelocity.z, AnimationRoleMoveSpeed,
            out float rawMoveX, out float rawMoveZ, out float locomotionSpeed);
        _normalizedMoveSpeed = locomotionSpeed;
        // The stationary timestamp is kept only from the first still frame. Later still frames
        // leave it as it is.
        if (locomotionSpeed >= AimPointSyncDistance)
        {
            _stationarySince = -1f;
        }
        else if (_stationarySince < 0f)
        {
            _stationarySince = now;
        }

        float yaw = transform.eulerAngles.y;
        // Yaw change is converted to turns per second and clamped to ±1. Example: 18° in 0.1 s is
        // 180°/s, which gives 0.5. Anything from 360°/s upward gives 1.
        float turnRate = Mathf.Clamp(Mathf.DeltaAngle(_lastAnimationYaw, yaw) / sampleDelta / 360f, -1f, 1f);
        _lastAnimationYaw = yaw;
        // Counts as grounded only when an agent exists, is enabled and sits on the NavMesh.
        bool grounded = _agent != null && _agent.enabled && _agent.isOnNavMesh;

        if (writeAnimator)
        {
            TrySetPresentedFloat(MoveSpeedHash, locomotionSpeed, animatorDelta, frame.Snap);
            TrySetPresentedFloat(PlanarVelocityXHash, rawMoveX, animatorDelta, frame.Snap);
            TrySetPresentedFloat(PlanarVelocityYHash, rawMoveZ, animatorDelta, frame.Snap);
            TrySetPresentedFloat(TurnRateHash, turnRate, animatorDelta, frame.Snap);
        }

        // The pose byte is the replicated source for aiming, crouch, climbing and jumping, so
        // server and clients read the same flags.
        byte poseFlags = _poseFlags.Value;
        bool aiming = (poseFlags & AimingPoseFlag) != 0;
        bool crouched = (poseFlags & CrouchedPoseFlag) != 0;
        bool traversing = (poseFlags & ClimbingPoseFlag) != 0;
        _jumpingPose = (poseFlags & JumpingPoseFlag) != 0;
        // A rope direction is set but no rope state exists. In that case a traversal uses a
        // fallback blend instead; NaN means no fallback applies.
        bool ladderMissing = _ropeDirection.Value != 0 && RopeStateMissing;
        float ladderFallbackBlend = traversing && ladderMissing
            ? BlacksiteTraversalPresentation.LadderFallbackBlend(syncedMoveSpeed)
            : float.NaN;
        if (writeAnimator)
        {
            TrySetBool(GroundedHash, grounded);
            TrySetInteger(StanceHash, ResolveAnimationStance());
            // Masking with int.MaxValue clears the sign bit, so the animator always gets a
            // non-negative seed.
            TrySetInteger(IdentitySeedHash, _animationSeed & int.MaxValue);
            // The phase goes forward 0.01 per second and wraps in [0, 1). The per-body offset
            // keeps squad members out of step with each other.
            TrySetFloat(AnimationPhaseHash, Mathf.Repeat(_animationPhaseOffset + now * 0.01f, 1f));
        }
        float presentedMoveX = rawMoveX;
        float presentedMoveZ = rawMoveZ;

        // Stroll smoothing applies only to a rifle member who is not aiming, crouched, climbing or
        // jumping, who has a valid stroll capability, and whose animator is running the
        // rest-stance controller.
        if (!UsesBaton && !aiming && !crouched && !traversing && !_jumpingPose
            && _strollCapability.IsValid && _animator.runtimeAnimatorController == _restStanceController)
        {
            // The damping constant is 0.12 s, so about 13% of the gap closes at 60 fps.
            float smoothing = 1f - Mathf.Exp(-sampleDelta / AnimationFloatDampTime);
            _strollRawMoveX = Mathf.Lerp(_strollRawMoveX, rawMoveX, smoothing);
            _strollRawMoveZ = Mathf.Lerp(_strollRawMoveZ, rawMoveZ, smoothing);
            presentedMoveX = _strollRawMoveX;
            presentedMoveZ = _strollRawMoveZ;
            BlacksiteLocomotionSpeedTable.StrollBlend(_strollCapability, ref presentedMoveX, ref presentedMoveZ);
            if (writeAnimator)
            {
                TrySetFloat(MoveXHash, presentedMoveX);
                TrySetFloat(MoveZHash, presentedMoveZ);
            }
        }
        else
        {
            // Outside stroll, the stroll state tracks the raw values, so entering stroll later
            // starts from the current blend rather than a stale one.
            _strollRawMoveX = rawMoveX;
            _strollRawMoveZ = rawMoveZ;
            if (writeAnimator)
            {
                TrySetPresentedFloat(MoveXHash, rawMoveX, animatorDelta, frame.Snap);
                // During the ladder fallback, the fallback blend replaces the forward axis and the
                // Speed parameter, while MoveX keeps its raw value.
                TrySetPresentedFloat(MoveZHash, float.IsNaN(ladderFallbackBlend) ? rawMoveZ : ladderFallbackBlend, animatorDelta, frame.Snap);
            }
        }
        if (writeAnimator)
        {
            TrySetPresentedFloat(SpeedHash, float.IsNaN(ladderFallbackBlend) ? locomotionSpeed : ladderFallbackBlend, animatorDelta, frame.Snap);
            TrySetBool(CrouchedHash, crouched);
            TrySetBool(ClimbingHash, traversing);
        }
        // Called whether or not this frame writes the animator, so the top-out flag and climb rate
        // stay current.
        WriteLadderClimbRate();
        if (writeAnimator)
        {
            // Casting to uint before the modulo keeps the variant in 0 to 3 for any seed. Example:
            // a seed of -1 becomes 4294967295, and 4294967295 % 4 = 3.
            TrySetInteger(DeathVariantHash, (int)((uint)_animationSeed % 4u));
            TrySetBool(DeadHash, isEnemyDead);
        }
        _climbingPose = traversing;

        // For baton members, guard traversal simply means climbing or jumping. For rifle members,
        // the presentation helper decides, and it may change animator speed as a side effect.
        bool guardTraversal = UsesBaton
            ? traversing || _jumpingPose
            : DriveRifleTraversalPresentation(traversing, syncedMoveSpeed);

        // Rest-stance states are bound for rifle members only while no guard traversal
        // presentation is active.
        if (!UsesBaton && !_guardTraversalActive)
        {
            BindRestStanceStates();
        }
        // The stance is resolved after traversal presentation, so it can take the guard traversal
        // into account. The turn angle is then published from it and read back from the networked
        // value on every peer.
        BlacksiteStance stance = ApplyStance(aiming, guardTraversal);
        PublishTurnAngleServer(stance, crouched, locomotionSpeed);
        float turnAngle = _turnAngle.Value;
        if (writeAnimator)
        {
            TrySetFloat(TurnAngleHash, turnAngle);
        }
        if (frame.AimPose)
        {
            // The aim pose uses the accumulated delta, so frames skipped by LOD still count toward
            // its smoothing.
            DriveAimPose(stance.Aiming, animatorDelta);
        }
        using (BlacksiteHitchTracer.Scope(BlacksiteHitchScope.SoldierAudio))
        {
            // Footstep audio runs every frame regardless of LOD writes, fed by the planar speed
            // from this sample.
            TickFootstepAudio(rawMagnitude);
        }
        if (writeAnimator)
        {
            DriveRestIdleVariant(stance, crouched, now);
        }

        if (writeAnimator)
        {
            ReleasePlantedFireClip(stance.Aiming, crouched);
        }
        // Gait samples run only when diagnostics are enabled, detail is open for this body, and
        // the gait sample interval allows a sample.
        if (BlacksiteDiagnostics.Enabled && BlacksiteDiagnostics.IsDetailOpen(DiagnosticIdentity) && AllowGaitSample())
        {
            using var diagnostics = BlacksiteHitchTracer.Scope(BlacksiteHitchScope.SoldierDiagnostics);
            SampleGait(sampleDelta, velocity, planarVelocity, localVelocity,
                presentedMoveX, presentedMoveZ, locomotionSpeed, syncedMoveSpeed,
                ladderFallbackBlend, turnRate, turnAngle, grounded);
        }
    }

    /// <summary>Crossfades into the rest-idle variant once the body has stood still long enough in the default patrol
    /// stance, and back to the patrol state when it moves, turns or takes up combat.</summary>
    private void DriveRestIdleVariant(in BlacksiteStance stance, bool crouched, float now)
    {
        // Any disqualifying condition clears the stillness timer, so the idle wait starts again
        // from zero afterwards.
        if (UsesBaton || !_restStanceAuthored || !_animator.isInitialized || _animator.IsInTransition(0))
        {
            _idleVariantStillSince = -1f;
            return;
        }
        // The default stance is rest, not crouched, not dead locally or by replication, and not
        // stunned.
        bool defaultStance = stance.Reason == BlacksiteStanceReason.Rest && !crouched && !isEnemyDead && !ReplicatedDead && !ReplicatedStunned;
        int stateHash = _animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
        // If the controller has no Speed float, the speed reads as 0, which counts as not moving.
        float moveSpeed = HasParameter(SpeedHash, AnimatorControllerParameterType.Float) ? _animator.GetFloat(SpeedHash) : 0f;
        if (stateHash == RestIdleVariantStateHash)
        {
            // While the variant plays, the stance policy decides whether movement, turning or
            // leaving rest should cancel it. A cancel crossfades back to patrol over 0.2 s.
            if (BlacksiteStancePolicy.IdleVariantCancel(
                inVariantState: true,
                moving: moveSpeed >= AimPointSyncDistance,
                turning: _turnAngle.Value != 0f,
                rest: defaultStance && !(stance.Aiming || stance.HandsUnavailable),
                authoredExit: false))
            {
                _animator.CrossFadeInFixedTime(StandingPatrolStateHash, 0.2f, 0);
            }
            // The timer clears whether or not the variant is cancelled, so a fresh wait is needed
            // before the next variant.
            _idleVariantStillSince = -1f;
            return;
        }
        // Stillness is counted only in the standing patrol state with no turn angle and a readable
        // Speed below 0.05.
        if (defaultStance && _turnAngle.Value == 0f && stateHash == StandingPatrolStateHash
            && HasParameter(SpeedHash, AnimatorControllerParameterType.Float) && moveSpeed < AimPointSyncDistance)
        {
            // The first qualifying frame only records the start time. The due check begins on the
            // frames after it.
            if (_idleVariantStillSince < 0f)
            {
                _idleVariantStillSince = now;
                return;
            }
            // The policy uses elapsed stillness and the member index to decide whether the variant
            // is due yet.
            if (!BlacksiteStancePolicy.IdleVariantDue(now - _idleVariantStillSince, MemberIndex, true, defaultStance, stance.HandsUnavailable))
            {
                return;
            }
            // Enters the variant with a 0.25 s crossfade and clears the timer for the next cycle.
            _animator.CrossFadeInFixedTime(RestIdleVariantStateHash, 0.25f, 0);
            _idleVariantStillSince = -1f;
            return;
        }
        // Any other state, such as moving, turning or a different clip, clears the timer.
        _idleVariantStillSince = -1f;
    }

    /// <summary>Lets a moving body out of a standing or crouched fire clip into the locomotion state that matches its
    /// current stance.</summary>
    private void ReleasePlantedFireClip(bool aiming, bool crouched)
    {
        // Acts only for rifle members outside guard traversal, with an initialized animator that
        // is not mid-transition and a Speed of at least 0.05.
        if (UsesBaton || _guardTraversalActive || !_animator.isInitialized || _animator.IsInTransition(0)
            || !HasParameter(SpeedHash, AnimatorControllerParameterType.Float)
            || _animator.GetFloat(SpeedHash) < AimPointSyncDistance)
        {
            return;
        }
        int stateHash = _animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
        // Only the standing or crouched fire clip is released; every other state is left alone.
        if (stateHash != StandingFireStateHash && stateHash != CrouchFireStateHash)
        {
            return;
        }
        // Crouch takes priority over aiming. For example, aiming while crouched goes to crouched
        // locomotion, and only an uncrouched member chooses between aimed and patrol.
        int releaseState = crouched ? CrouchedLocomotionStateHash : aiming ? StandingAimedStateHash : StandingPatrolStateHash;
        // Crossfading into a state the controller lacks would fail, so the release is skipped when
        // the target state is missing.
        if (HasAnimatorState(releaseState))
        {
            _animator.CrossFadeInFixedTime(releaseState, 0.15f, 0);
        }
    }

    /// <summary>Records whether the ladder traversal can top out and holds the climb rate at zero while dismounting
    /// without a top-out state.</summary>
    private void WriteLadderClimbRate()
    {
        // Stored so that other traversal code can tell whether this traversal kind has a rifle
        // ladder top-out state.
        _ladderTopsOut = BlacksiteTraversalPresentation.TopsOut(TraversalKind, HasAnimatorState(RifleLadderTopOutStateHash));
        // The climb rate is 0 only while dismounting without a top-out state; every other phase
        // plays at 1.
        TrySetFloat(ClimbRateHash, LadderPhase == BlacksiteLadderPhase.Dismounting && !_ladderTopsOut ? 0f : 1f);
    }

    /// <summary>Presents a rifle member's rope, jump or ladder traversal and restores the animator speed once the
    /// traversal ends. Returns whether a guard traversal presentation is active.</summary>
    private bool DriveRifleTraversalPresentation(bool climbing, float roleMoveSpeed)
    {
        if (_animator == null)
        {
            // No animator means no presentation, and it reports that no guard traversal is active.
            return false;
        }
        bool onRope = climbing && BlacksiteTraversalPresentation.IsRope(TraversalKind);
        // A rope climb, or a jump pose during a jump traversal, uses the guard traversal
        // animation.
        if (onRope || (_jumpingPose && BlacksiteTraversalPresentation.IsJump(TraversalKind)))
        {
            ApplyGuardTraversalAnimation();
            if (onRope && RopeStateMissing)
            {
                // When the rope state is missing, animator speed comes from the fallback for the
                // given move speed instead of the clip's own pace.
                _animator.speed = BlacksiteTraversalPresentation.LadderFallbackSpeed(roleMoveSpeed);
            }
            // The held flag makes sure animator speed is restored once, after the traversal ends.
            _traversalSpeedHeld = true;
            return _guardTraversalActive;
        }
        // A non-rope climb plays the rifle ladder state at normal speed. When that state is
        // driven, it counts as guard traversal.
        if (climbing && !BlacksiteTraversalPresentation.IsRope(TraversalKind) && DriveRifleLadderState())
        {
            _animator.speed = 1f;
            _traversalSpeedHeld = true;
            return true;
        }
        // On the first frame after a traversal, animator speed goes back to the calibrated stride
        // speed, or to 1 if the stride was never calibrated.
        if (_traversalSpeedHeld)
        {
            _traversalSpeedHeld = false;
            if (_strideCalibrated)
            {
                UpdateCalibratedAnimationSpeed();
            }
            else
            {
                _animator.speed = 1f;
            }
        }
        // With no traversal in progress, returns the current guard traversal flag as
        // ApplyGuardTraversalAnimation or other code left it.
        return _guardTraversalActive;
    }
}
