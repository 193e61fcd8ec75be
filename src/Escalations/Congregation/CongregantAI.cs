/*
 * Runs one cult NPC in a networked ritual. On the server it walks the cultist to its ritual spot,
 * settles drummers onto theirs, and holds ritual poses, stares, chases and stabs players, or
 * flees. It replicates role, phase, target, drumming and glance to clients through client RPCs and
 * a server-written run flag. On every peer, Update turns agent velocity or sampled replicated
 * motion into animator parameters, footsteps and knife-impact sounds. A static linked list of
 * enabled cultists lets ceremony code schedule shared chants and cap how many footsteps are heard.
 * InitializeServer is expected before the server walk begins; without it, Start treats the spawn
 * position as the ritual spot.
 */
namespace TelviVia.Escalations.Congregation;

using System;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using Random = UnityEngine.Random;

/// <summary>
/// Builds on the game's EnemyAI base. The server alone advances travel, chase, flee, the stuck
/// watchdog and damage, and clients hold copies of role, phase, target, drumming and glance step
/// received from the sync RPCs. Animation, footsteps, impact audio and the dead pose are driven on
/// every peer.
/// </summary>
public sealed class CongregantAI : EnemyAI
{
    /// <summary>
    /// Walking speed for travel and the ritual phases. UpdateRunIntent also uses it as the walking
    /// baseline of the run blend and as the speed cap during a knife swing.
    /// </summary>
    private const float TravelMoveSpeed = 1.65f;
    /// <summary>
    /// Smoothed world speed at which the MoveSpeed parameter reaches 1. For example 0.675 m/s gives
    /// 0.5, which the 0.78 floor in UpdateAnimationMoveSpeed then raises to 0.78.
    /// </summary>
    private const float VisualWalkFullBlendSpeed = 1.35f;
    /// <summary>
    /// Upper clamp for the configured chase speed. The same value is used as the minimum distance
    /// of the local SFX source.
    /// </summary>
    private const float MaxAnimationMatchedAggroMoveSpeed = 2.25f;

    /// <summary>
    /// Flee speed. It is also the clamp on the speed sampled from replicated positions in every
    /// phase except fleeing.
    /// </summary>
    private const float SeraphimFleeMoveSpeed = 4.6f;
    /// <summary>
    /// Footsteps are counted only while the MoveSpeed value sent to the animator is at least this
    /// high.
    /// </summary>
    private const float FootstepMoveThreshold = 0.45f;

    private const float AttackImpactVolume = 0.82f;

    // A cancelled authored attack does not snap to NONE; it fades out so the
    // follow-through of the clip does not keep playing after the hit phase.
    private const float AttackCancelFadeSeconds = 0.12f;

    // The drumming clip plays at speed 1; the drum tempo scales the AttackSpeed
    // parameter while the cultist is drumming.
    private const float DrumAttackSpeed = 1f;

    // One drum cycle lasts two seconds of audio time.
    private const double DrumBeatSeconds = 2d;
    /// <summary>
    /// Added to the fraction of the current two-second audio cycle so that the strike frame of the
    /// drum clip lands on the beat.
    /// </summary>
    private const float DrumBeatNormalizedTime = 0.6f;
    /// <summary>
    /// Allowed drift, as a fraction of the clip. With the two-second cycle this is 0.04 s of audio
    /// time.
    /// </summary>
    private const float DrumPhaseTolerance = 0.02f;

    /// <summary>
    /// Radius used to find NavMesh near the body when re-enabling the agent, or near the drum spot
    /// for the settle warp.
    /// </summary>
    private const float AgentEnableSampleRadius = 2f;
    /// <summary>
    /// Wider second try used when the agent is re-enabled for a flee and also when it must be
    /// snapped back onto the NavMesh.
    /// </summary>
    private const float AgentRecoverSampleRadius = 14f;
    /// <summary>
    /// An animator whose VisualRevision default is below this value produces a warning, logged once
    /// per process.
    /// </summary>
    private const int ExpectedVisualRevision = 13;
    private const string HeadBoneName = "CC_Base_Head";
    /// <summary>
    /// Height above the feet used as the perception head point when no bone named by HeadBoneName
    /// is found.
    /// </summary>
    private const float HeadFallbackHeight = 2.3f;
    private const float ChestHeight = 1.5f;
    private const float WalkFootstepNoiseRange = 17f;
    private const float WalkFootstepNoiseLoudness = 0.4f;
    private const float RunFootstepNoiseRange = 22f;
    private const float RunFootstepNoiseLoudness = 0.6f;
    private const float WalkFootstepVolume = 0.6f;
    private const float RunFootstepVolume = 0.9f;
    /// <summary>
    /// A run blend at or above this value makes a footstep count as running, for both its noise and
    /// its volume.
    /// </summary>
    private const float RunFootstepBlendThreshold = 0.5f;
    /// <summary>
    /// A stepping cultist plays its footstep sound only while fewer than this many other stepping
    /// cultists are nearer to the listener.
    /// </summary>
    private const int MaxAudibleFootstepEmitters = 4;
    /// <summary>
    /// Height of the chant and SFX child sources above the cultist's root.
    /// </summary>
    private const float LocalAudioSourceHeight = 0.98f;

    private const int FootstepNoiseId = 6;
    /// <summary>
    /// Size of the ring of replicated position samples. PickFleeDestination also uses it as its
    /// number of attempts, which is 10.
    /// </summary>
    private const int ReplicatedMoveSampleCount = 10;
    private const float TravelFallbackSampleRadius = 4f;
    /// <summary>
    /// A cultist within 1.45 m of its spot counts as arrived. Presence at the ritual uses the wider
    /// 2 m of RitualPresenceRadius, so small drift after arriving does not drop it from the
    /// ceremony.
    /// </summary>
    private const float RitualArrivalRadius = 1.45f;
    private const float RitualPresenceRadius = 2f;
    /// <summary>
    /// Reported by TryGetArrivalShortfall while the cultist walks to a fallback point instead of
    /// the spot itself.
    /// </summary>
    private const string NoCompletePathReason = "no complete path to its ritual spot";

    // A drummer walks right onto its spot before it starts drumming; a short
    // warp is only the fallback once the settle times out close to the spot.
    private const float DrummerSettleStoppingDistance = 0.05f;
    /// <summary>
    /// Distance that counts as standing on the drum spot. It is much tighter than the 1.45 m
    /// arrival radius used by every other cultist.
    /// </summary>
    private const float DrummerSettledDistance = 0.12f;
    private const float DrummerSettleTimeoutSeconds = 3f;
    /// <summary>
    /// After the settle timeout, a warp is tried only from within this distance of the spot.
    /// </summary>
    private const float DrummerSettleMaxWarpMeters = 2f;

    // A walker that has asked for a destination for several seconds and still has
    // not covered any ground is recovered.
    private const float StuckWindowSeconds = 4f;
    /// <summary>
    /// Minimum horizontal ground that must be covered within one StuckWindowSeconds window for the
    /// walker not to count as stuck.
    /// </summary>
    private const float StuckMinTravelMeters = 0.5f;

    /// <summary>
    /// How often the chase target is chosen again with NavMesh path queries. Between checks, the
    /// last choice is kept while it stays valid.
    /// </summary>
    private const float AggroPathCheckInterval = 0.5f;
    private const float AggroPathEndTolerance = 3f;
    /// <summary>
    /// How long a chaser may go without any reachable target before it walks back to the ritual.
    /// </summary>
    private const float AggroTargetLostGraceSeconds = 3f;
    private const string AttackLayerName = "Attack";

    /// <summary>
    /// Static, so the VisualRevision message is written once for all cultists in the process, not
    /// once per cultist.
    /// </summary>
    private static bool _visualRevisionLogged;

    /// <summary>
    /// Shared by every instance. CanPathToPlayer fills it and reads it within a single call, so no
    /// state is carried between cultists.
    /// </summary>
    private static readonly Vector3[] PathCornerBuffer = new Vector3[64];
    /// <summary>
    /// Parameter and state hashes are computed once. Each parameter has a matching _has flag, set
    /// by ResolveAnimatorParameters, that gates its setter.
    /// </summary>
    private static readonly int MoveSpeedHash = Animator.StringToHash("MoveSpeed");
    private static readonly int GaitRateHash = Animator.StringToHash("GaitRate");
    private static readonly int RunBlendHash = Animator.StringToHash("RunBlend");
    private static readonly int PrayingHash = Animator.StringToHash("Praying");
    private static readonly int DeadHash = Animator.StringToHash("Dead");
    private static readonly int FleeingHash = Animator.StringToHash("Fleeing");
    private static readonly int AttackHash = Animator.StringToHash("Attack");
    private static readonly int AttackIndexHash = Animator.StringToHash("AttackIndex");
    private static readonly int AttackSpeedHash = Animator.StringToHash("AttackSpeed");
    private static readonly int DrummingHash = Animator.StringToHash("Drumming");
    private static readonly int HitHash = Animator.StringToHash("Hit");
    private static readonly int VisualRevisionHash = Animator.StringToHash("VisualRevision");
    private static readonly int GlanceYawHash = Animator.StringToHash("GlanceYaw");
    /// <summary>
    /// The base locomotion state. ApplyLocomotionCycleOffset starts the walk cycle in it, footsteps
    /// are counted in it, and AlignDrumPhase may start drumming from it.
    /// </summary>
    private static readonly int IdleStateHash = Animator.StringToHash("Idle");
    private static readonly int FleeStateHash = Animator.StringToHash("Flee");
    private static readonly int PrayEnterStateHash = Animator.StringToHash("PrayEnter");
    private static readonly int PrayExitStateHash = Animator.StringToHash("PrayExit");
    private static readonly int DrummingStateHash = Animator.StringToHash("Drumming");
    private static readonly int KnifeInwardStateHash = Animator.StringToHash("KnifeInward");
    private static readonly int KnifeOutwardStateHash = Animator.StringToHash("KnifeOutward");
    private static readonly int AttackNoneStateHash = Animator.StringToHash("None");

    /// <summary>
    /// Only the server writes this value. Clients read it in UpdateAnimationMoveSpeed so that their
    /// run blend follows the server's choice of walking or running.
    /// </summary>
    private readonly NetworkVariable<bool> _runRequested = new(writePerm: NetworkVariableWritePermission.Server);
    /// <summary>
    /// Server-side timing of one knife swing: when it started, when contact happens and whom it
    /// targets.
    /// </summary>
    private readonly CongregantAttackWindow _attackWindow = new();
    /// <summary>
    /// Frame number of the cached result in _aggroTargetThisFrame, or -1 before the first lookup.
    /// </summary>
    private int _aggroTargetFrame = -1;
    /// <summary>
    /// Attack index whose impact sound is still waiting for the contact frame, or -1 when none is
    /// pending.
    /// </summary>
    private int _pendingImpactIndex = -1;
    private readonly Vector3[] _replicatedMoveSamplePositions = new Vector3[ReplicatedMoveSampleCount];
    private readonly float[] _replicatedMoveSampleTimes = new float[ReplicatedMoveSampleCount];
    private float _drumTempo = 1f;
    /// <summary>
    /// Time the current drummer settle began, or -1 when no settle is running.
    /// </summary>
    private float _drummerSettleStart = -1f;
    /// <summary>
    /// One reused path object for every path query in this class. Each query clears it before using
    /// it.
    /// </summary>
    private readonly NavMeshPath _navPath = new();
    /// <summary>
    /// Shuffle bag of indices into the bundled footstep bank. It is emptied and refilled by
    /// RefillFootstepBag.
    /// </summary>
    private int[] _footstepBag = System.Array.Empty<int>();
    private int _lastFootstepClipIndex = -1;
    private int _lastSurfaceFootstepClip = -1;
    /// <summary>
    /// Index of the animator layer named by AttackLayerName, or -1 when the controller has no such
    /// layer.
    /// </summary>
    private int _attackLayer = -1;
    /// <summary>
    /// Time the chase first found no reachable target, or -1 while a target is held.
    /// </summary>
    private float _aggroTargetLostSince = -1f;
    private NavMeshAgent _agent;
    private Animator _animator;
    private AudioSource _audioSource;
    private AudioSource _sfxAudioSource;
    private float _lastGlanceSendTime = float.NegativeInfinity;
    /// <summary>
    /// -1 means no volume has been applied yet, so the next SetChantVolume call always takes
    /// effect.
    /// </summary>
    private float _chantVolume = -1f;

    // Every enabled cultist sits in a linked list, so the ceremony can walk all
    // local chanters and footstep emitters without searching the scene.
    private bool _chantRegistered;
    private AudioSource _chantSource;
    /// <summary>
    /// True from PlayScheduled until StopChantIfIneligible or DestroyLocalChant ends the chant.
    /// </summary>
    private bool _chantScheduled;
    /// <summary>
    /// Head of the doubly linked list. Each registered cultist links to the next through
    /// NextLocalChantActor and to the previous through _previousLocalChantActor.
    /// </summary>
    internal static CongregantAI LocalChantActors { get; private set; }
    internal CongregantAI NextLocalChantActor { get; private set; }
    private CongregantAI _previousLocalChantActor;

    private ScanNodeProperties _scanNode;
    private CapsuleCollider _bodyCollider;
    private CultistRole _role;
    private CultistRitualPhase _phase = CultistRitualPhase.Traveling;
    /// <summary>
    /// Centre of the ceremony. It is the default flee origin and the point an executed cultist
    /// turns toward.
    /// </summary>
    private Vector3 _ritualPoint;
    /// <summary>
    /// The spot this cultist stands on. AssignDrummerServer replaces it with the drum spot.
    /// </summary>
    private Vector3 _ritualSpot;
    /// <summary>
    /// Seeds the walk-cycle offset, the first attack index and the agent's avoidance priority.
    /// </summary>
    private int _index;
    private bool _initialized;
    private bool _runtimeReady;
    private bool _aggroed;
    private bool _deadHandled;
    private PlayerControllerB _targetPlayer;
    /// <summary>
    /// Kept alongside the player reference so the target can be found again by client id after the
    /// reference is lost.
    /// </summary>
    private ulong _targetClientId;
    private Vector3 _fleeFromPoint;
    private Vector3 _forcedFleeDirection;
    private float _nextDestinationTime;
    private float _nextAttackTime;
    /// <summary>
    /// The server raises this counter for each damage RPC, and _lastAppliedPlayerDamageSerial lets
    /// each client apply a serial only once.
    /// </summary>
    private int _playerDamageSerial;
    private int _lastAppliedPlayerDamageSerial;
    private float _nextFleeDestinationTime;
    private float _nextVisualTickTime;
    /// <summary>
    /// Snapshot of the values last sent. SyncStateIfChanged compares against it to decide whether
    /// to send again.
    /// </summary>
    private bool _hasSentSyncState;
    private bool _syncStateResendRequested;
    private CultistRole _sentRole;
    private CultistRitualPhase _sentPhase = CultistRitualPhase.Traveling;
    private Vector3 _sentRitualPoint;
    private Vector3 _sentRitualSpot;
    private int _sentIndex;
    private bool _sentAggroed;
    private ulong _sentTargetClientId;
    private PlayerControllerB _aggroTargetThisFrame;
    /// <summary>
    /// Next slot to write in the position ring. Once the ring is full, this slot also holds the
    /// oldest sample.
    /// </summary>
    private int _replicatedMoveSampleHead;
    private int _replicatedMoveSampleCount;

    private bool _locomotionOffsetApplied;
    private float _walkCycleOffset;
    /// <summary>
    /// Position in the footfall cycle. It starts at the walk-cycle offset so footsteps line up with
    /// the offset walk pose.
    /// </summary>
    private float _footfallPhase;
    /// <summary>
    /// Set each visual tick while this cultist is stepping. Other cultists read it when they count
    /// nearer footstep emitters.
    /// </summary>
    private bool _footstepEmitting;
    private int _footstepBagCursor;
    private bool _hasForcedFleeDirection;
    private bool _seraphimExecutionLocked;
    /// <summary>
    /// Set before KillEnemy so that a kill by the Seraphim drops no loot.
    /// </summary>
    private bool _killedBySeraphim;
    private bool _agentConfigured;
    private bool _animatorParametersResolved;
    private bool _hasMoveSpeed;
    private bool _hasGaitRate;
    private bool _hasRunBlend;
    private bool _hasPraying;
    private bool _hasDead;
    private bool _hasFleeing;
    private bool _hasAttack;
    private bool _hasAttackIndex;
    private bool _hasAttackSpeed;
    private bool _hasDrumming;
    private bool _hasDrummingState;
    private bool _hasAttackNoneState;
    private bool _hasHit;
    private bool _hasGlanceYaw;
    private bool _serverRunRequested;
    /// <summary>
    /// Run progress is advanced from the run request over time, and the run blend is derived from
    /// it. The blend drives RunBlend, gait and agent speed.
    /// </summary>
    private float _runProgress;
    private float _runBlend;
    private float _smoothedMoveSpeed;
    private float _lastVisualUpdateTime;
    /// <summary>
    /// Until this time a hit reaction holds the chaser in place and no run is requested.
    /// </summary>
    private float _hitRecoveryUntil;
    private int _nextAttackIndex;
    /// <summary>
    /// Target and deadline of the pending impact. The armed flag records that the swing was seen
    /// before its contact frame.
    /// </summary>
    private ulong _pendingImpactTarget;
    private bool _pendingImpactArmed;
    private float _pendingImpactUntil;
    private bool _drumming;
    private bool _sentDrumming;
    /// <summary>
    /// Marks a cultist chosen as drummer. Drumming itself starts only once it has settled on its
    /// spot.
    /// </summary>
    private bool _isDrummer;
    private Vector3 _ritualFacePoint;
    private CongregantHandProp _handProp;

    private static readonly int PrayLoopStateHash = Animator.StringToHash("PrayLoop");
    private bool _hasPrayLoopState;

    /// <summary>
    /// Set once arrival is confirmed. For a drummer this is the only way to count as arrived.
    /// </summary>
    private bool _travelArrived;

    /// <summary>
    /// Index of the last footstep surface matched. It is kept when a raycast hits nothing.
    /// </summary>
    private int _footstepSurfaceIndex;

    // Where the cultist is actually walkable: either the spot itself, or, when the
    // spot is off the NavMesh, a reachable point beside it. The spot itself never moves.
    private Vector3 _travelTarget;
    private bool _hasTravelTarget;
    private string _travelBlockReason;
    private bool _drummerSettleRetryLogged;

    // Only logged on first use, so a spot off the NavMesh does not spam the log.
    private bool _travelFallbackLogged;
    /// <summary>
    /// Earliest time UpdateTravel may try to resolve the travel target again after a failure.
    /// </summary>
    private float _nextTravelResolveTime;

    /// <summary>
    /// Set during the frame by whichever update branch is walking. UpdateStuckWatchdog reads it at
    /// the end of the server Update.
    /// </summary>
    private bool _wantsMovement;
    private Vector3 _stuckAnchor;
    private float _stuckWindowStart;
    private int _stuckStrikes;
    /// <summary>
    /// Chase target chosen at the last path check. _nextAggroPathCheckTime is when the next check
    /// is due.
    /// </summary>
    private PlayerControllerB _aggroPathTarget;
    private float _nextAggroPathCheckTime;

    // Glance state: the step chosen by the director, and the smoothed yaw fed to the animator.
    private int _glanceStep;
    /// <summary>
    /// Glance step included in the last sync that was sent.
    /// </summary>
    private int _sentGlanceStep;
    private float _glanceYaw;
    private PlayerControllerB _glancePlayer;

    // Who most recently hit this cultist.
    private PlayerControllerB _lastHitterServer;

    private Transform _headBone;
    private bool _headBoneResolved;

    internal CultistRole Role => _role;
    internal bool IsWhiteCultist => _role == CultistRole.White;
    internal bool IsAggroed => _aggroed;
    internal bool IsFleeingFromSeraphim => _phase == CultistRitualPhase.Fleeing;
    internal bool IsSeraphimExecutionLocked => _seraphimExecutionLocked;

    /// <summary>
    /// For a drummer that is not yet drumming only _travelArrived counts. Any other cultist also
    /// counts as arrived when it stands within 1.45 m of its spot.
    /// </summary>
    internal bool HasReachedRitualSpot => _travelArrived || (!AwaitsDrummerSettle && IsNearRitualSpot);
    private bool AwaitsDrummerSettle => _isDrummer && !_drumming;
    private bool IsNearRitualSpot => HorizontalDistance(transform.position, _ritualSpot) <= RitualArrivalRadius;

    internal bool IsDrummer => _isDrummer;
    internal bool IsDrummingServer => _drumming && !isEnemyDead;
    /// <summary>
    /// True only while in the Traveling phase and not yet arrived. A drummer stays walking until
    /// its settle completes.
    /// </summary>
    internal bool IsWalkingToRitualSpot => _phase == CultistRitualPhase.Traveling && !HasReachedRitualSpot;

    // Standing near its spot in one of the ritual phases.
    internal bool IsPresentAtRitual
    {
        get
        {
            if (isEnemyDead || _aggroed || _seraphimExecutionLocked)
            {
                return false;
            }

            if (_phase != CultistRitualPhase.Phase1Idle
                && _phase != CultistRitualPhase.Phase2RedPray
                && _phase != CultistRitualPhase.Phase3AllPray)
            {
                return false;
            }

            // Horizontal distance only. A cultist 1.8 m from its spot is present, even though it
            // would not count as arrived at that distance.
            return HorizontalDistance(transform.position, _ritualSpot) <= RitualPresenceRadius;
        }
    }

    internal bool IsPrayingForProgress
    {
        get
        {
            if (!IsPresentAtRitual || !ShouldPrayInCurrentPhase())
            {
                return false;
            }

            // Without a PrayLoop state, a cultist that should pray counts as praying.
            if (!_hasPrayLoopState)
            {
                return true;
            }

            // Reads the current state of layer 0. During PrayEnter or the blend into the loop this
            // is false, so prayer progress counts only once PrayLoop is playing.
            return _animator != null && _animator.GetCurrentAnimatorStateInfo(0).shortNameHash == PrayLoopStateHash;
        }
    }

    internal bool IsInDrummingState
    {
        get
        {
            // False when the controller has no Drumming state, or while layer 0 plays any other
            // state.
            return _animator != null && _hasDrummingState
                   && _animator.GetCurrentAnimatorStateInfo(0).shortNameHash == DrummingStateHash;
        }
    }

    // Head and chest for the player's vision cone; the head falls back to a fixed height.
    internal Vector3 PerceptionHeadPoint =>
        _headBone != null ? _headBone.position : transform.position + Vector3.up * HeadFallbackHeight;

    /// <summary>
    /// Fixed 1.5 m above the root. No bone is used for the chest.
    /// </summary>
    internal Vector3 PerceptionChestPoint => transform.position + Vector3.up * ChestHeight;

    internal Vector3 PerceptionForward => transform.forward;

    /// <summary>
    /// A glance is allowed only while alive, not chasing, not in an execution, and in a phase that
    /// the escalation state counts as ritual.
    /// </summary>
    internal bool CanGlanceServer =>
        !isEnemyDead && !_aggroed && !_seraphimExecutionLocked && CongregationEscalationState.IsRitualPhase(_phase);

    internal int GlanceStepServer => _glanceStep;

    internal PlayerControllerB GlancePlayerServer => _glancePlayer;

    internal PlayerControllerB LastHitterServer => _lastHitterServer;

    // A ritual cultist is meant to be on its spot. This names the gap so a caller can
    // say so in its own terms, rather than this class inventing a wording for it.
    internal bool TryGetArrivalShortfall(out int index, out float spotDistance, out string reason)
    {
        // The index and the distance are always filled in. The reason is null once the cultist has
        // arrived, and the method returns true only when it reports a shortfall.
        index = _index;
        spotDistance = HorizontalDistance(transform.position, _ritualSpot);

        if (isEnemyDead)
        {
            reason = "dead";
        }
        else if (HasReachedRitualSpot)
        {
            reason = null;
        }
        else
        {
            // A chase is reported before any travel block reason. A cultist with no block reason
            // is described as still walking.
            reason = _aggroed ? "aggro"
                : (_travelBlockReason ?? "still walking");
        }

        return reason != null;
    }

    private bool IsStunned => stunNormalizedTimer > 0f;

    /// <summary>
    /// The configured chase speed is clamped to 1 to 2.25. For example, a setting of 3 gives 2.25
    /// and a setting of 0.5 gives 1.
    /// </summary>
    private static float AnimationMatchedAggroMoveSpeed =>
        Mathf.Clamp(ContractsBootstrap.CultistAggroMoveSpeed.Value, 1f, MaxAnimationMatchedAggroMoveSpeed);

    /// <summary>
    /// Server entry point, called once per spawned cultist. It resets all ritual, chase, flee,
    /// glance and drum state, finds its components, snaps to the NavMesh within 6 m, and then tries
    /// to send the walk. The snap comes before TryResolveTravelTarget because that method fails
    /// while the agent is off the NavMesh.
    /// </summary>
    internal void InitializeServer(CultistRole role, Vector3 ritualPoint, Vector3 ritualSpot, int index)
    {
        _role = role;
        _ritualPoint = ritualPoint;
        _ritualSpot = ritualSpot;
        _index = index;
        _phase = CultistRitualPhase.Traveling;
        _initialized = true;
        _aggroed = false;
        _targetPlayer = null;
        _targetClientId = 0UL;
        _fleeFromPoint = ritualPoint;
        _forcedFleeDirection = Vector3.zero;
        _hasForcedFleeDirection = false;
        _seraphimExecutionLocked = false;
        _killedBySeraphim = false;
        _nextFleeDestinationTime = 0f;
        // The attack index starts from the lowest bit of the index, so even-indexed cultists begin
        // with attack 0 and odd-indexed ones with attack 1.
        _nextAttackIndex = _index & 1;
        _drumming = false;
        _isDrummer = false;
        _ritualFacePoint = ritualPoint;
        _drumTempo = 1f;
        _glanceStep = 0;
        _glancePlayer = null;
        _lastHitterServer = null;
        ConfigureAnimationPhaseOffset();
        // The configured health is raised to at least 1 HP, so a setting of 0 still leaves a
        // cultist that can be killed.
        enemyHP = Mathf.Max(1, ContractsBootstrap.CultistHealth.Value);
        isEnemyDead = false;
        isOutside = true;
        ventAnimationFinished = true;
        EnsureRuntimeComponents();
        ApplyAgentPhaseSettings();
        SnapToNavMesh(transform.position, 6f);
        _hasTravelTarget = false;
        _travelArrived = false;
        _drummerSettleStart = -1f;
        _travelBlockReason = null;
        _travelFallbackLogged = false;
        _drummerSettleRetryLogged = false;
        ResetStuckWatchdog();
        // An interval of 0 lets SetDestinationThrottled send at once, and it then blocks further
        // sends for its 0.02 s minimum.
        if (TryResolveTravelTarget())
        {
            SetDestinationThrottled(_travelTarget, 0f);
        }

        ApplyAnimationState(false);
        ApplyLocomotionCycleOffset();
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Cult] Cultist {_index} initialized role={_role} spawn={transform.position}, ritualSpot={_ritualSpot}, ritual={_ritualPoint}.");
    }

    /// <summary>
    /// Sends the full state once after spawn. It does nothing on clients or before the network
    /// object is spawned.
    /// </summary>
    internal void SyncInitialState()
    {
        if (!IsServerAuthority() || NetworkObject == null || !NetworkObject.IsSpawned)
        {
            return;
        }

        SendSyncState();
    }

    // Forces the full state to be sent again on the next update.
    internal void RequestStateResend()
    {
        _syncStateResendRequested = true;
    }

    /// <summary>
    /// Called every server Update. It sends the full state only when a compared field differs from
    /// the last sent snapshot or when a resend was requested.
    /// </summary>
    private void SyncStateIfChanged()
    {
        if (NetworkObject == null || !NetworkObject.IsSpawned)
        {
            return;
        }

        if (_hasSentSyncState
            && !_syncStateResendRequested
            && _sentRole == _role
            && _sentPhase == _phase
            && _sentIndex == _index
            && _sentAggroed == _aggroed
            && _sentTargetClientId == _targetClientId
            && _sentRitualPoint == _ritualPoint
            && _sentRitualSpot == _ritualSpot
            && _sentDrumming == _drumming
            && _sentGlanceStep == _glanceStep)
        {
            return;
        }

        SendSyncState();
    }

    /// <summary>
    /// The glance is cleared before the snapshot is taken, so an ineligible cultist always sends
    /// glance step 0. The snapshot is recorded before the RPC so the next comparison matches it.
    /// </summary>
    private void SendSyncState()
    {
        ClearGlanceUnlessEligibleServer();
        _hasSentSyncState = true;
        _syncStateResendRequested = false;
        _sentRole = _role;
        _sentPhase = _phase;
        _sentIndex = _index;
        _sentAggroed = _aggroed;
        _sentTargetClientId = _targetClientId;
        _sentRitualPoint = _ritualPoint;
        _sentRitualSpot = _ritualSpot;
        _sentDrumming = _drumming;
        _sentGlanceStep = _glanceStep;
        SyncStateClientRpc((int)_role, (int)_phase, _ritualPoint, _ritualSpot, _index, _aggroed, _targetClientId, isEnemyDead, _drumming, _glanceStep);
    }

    /// <summary>
    /// Updates only the phase-related fields of the snapshot. Role, spot, index and drumming keep
    /// their last sent values, so a later change to any of them still triggers a full sync.
    /// </summary>
    private void SendPhaseSync()
    {
        // Phase changes can switch the body collider, for example entering Phase4Demon turns it
        // off, so collision is refreshed here on the server.
        ApplyBodyCollisionState();
        ClearGlanceUnlessEligibleServer();
        _sentPhase = _phase;
        _sentAggroed = _aggroed;
        _sentTargetClientId = _targetClientId;
        _sentGlanceStep = _glanceStep;
        SyncPhaseClientRpc((int)_phase, _aggroed, _targetClientId, _glanceStep);
    }

    // A cultist that may not glance carries no glance state.
    private void ClearGlanceUnlessEligibleServer()
    {
        if (CanGlanceServer)
        {
            return;
        }

        _glanceStep = 0;
        _glancePlayer = null;
    }

    // The director decides who this cultist is watching. A changed step is sent with
    // the phase sync, and sends are rate-limited so a flickering choice does not
    // show up as repeated steps in the head.
    internal void SetGlanceServer(PlayerControllerB player, int step)
    {
        // Only the server may set the glance. Clients receive the step through the phase sync.
        if (!IsServerAuthority())
        {
            return;
        }

        if (!CanGlanceServer)
        {
            player = null;
            step = 0;
        }

        // The player is stored even when the step is throttled, so GlancePlayerServer always
        // reflects the director's latest choice.
        _glancePlayer = player;
        // The step is clamped before the throttle compares it with the current step.
        step = CongregantPerception.ClampGlanceStep(step);

        if (!CongregantPerception.ShouldSendGlance(step, _glanceStep, Time.time, _lastGlanceSendTime))
        {
            // Throttled: the next tick that still wants this step sends it, because
            // the director re-applies its target every tick.
            return;
        }

        _glanceStep = step;
        _lastGlanceSendTime = Time.time;
        if (NetworkObject != null && NetworkObject.IsSpawned)
        {
            SendPhaseSync();
        }
    }

    /// <summary>
    /// Pushes this cultist onto the front of the list. The registered flag keeps a repeated enable
    /// from linking it twice.
    /// </summary>
    private void OnEnable()
    {
        if (_chantRegistered)
        {
            return;
        }

        _chantRegistered = true;
        NextLocalChantActor = LocalChantActors;
        if (LocalChantActors != null)
        {
            LocalChantActors._previousLocalChantActor = this;
        }

        LocalChantActors = this;
    }

    private void OnDisable()
    {
        UnregisterLocalChant();
    }

    public override void OnDestroy()
    {
        UnregisterLocalChant();
        base.OnDestroy();
    }

    /// <summary>
    /// The chant is destroyed even when the cultist is not registered. Unlinking fixes up both
    /// neighbours, or the list head when this cultist was first.
    /// </summary>
    private void UnregisterLocalChant()
    {
        DestroyLocalChant();

        if (!_chantRegistered)
        {
            return;
        }

        if (_previousLocalChantActor != null)
        {
            _previousLocalChantActor.NextLocalChantActor = NextLocalChantActor;
        }
        else
        {
            LocalChantActors = NextLocalChantActor;
        }

        if (NextLocalChantActor != null)
        {
            NextLocalChantActor._previousLocalChantActor = _previousLocalChantActor;
        }

        _previousLocalChantActor = null;
        NextLocalChantActor = null;
        _chantRegistered = false;
    }

    /// <summary>
    /// Runs every frame on every peer, after Update, so a chant stops in the same frame that its
    /// cultist becomes ineligible.
    /// </summary>
    private void LateUpdate()
    {
        StopChantIfIneligible();
    }

    /// <summary>
    /// A chanter must be alive, calm, not drumming and not the ceremony's drummer, the ceremony
    /// must allow local chants, and the phase must be one of the three ritual phases or Stare.
    /// </summary>
    internal bool CanChantLocally
    {
        get
        {
            return isActiveAndEnabled
                && !isEnemyDead
                && !_deadHandled
                && !_aggroed
                && !_seraphimExecutionLocked
                && !_isDrummer
                && !_drumming
                && !CongregationEscalationState.IsLocalChantDrummer(this)
                && CongregationEscalationState.CanPlayLocalChants
                && (_phase == CultistRitualPhase.Phase1Idle
                    || _phase == CultistRitualPhase.Phase2RedPray
                    || _phase == CultistRitualPhase.Phase3AllPray
                    || _phase == CultistRitualPhase.Stare);
        }
    }

    /// <summary>
    /// A cultist that is already scheduled is not scheduled again until its chant has been stopped.
    /// </summary>
    internal bool NeedsLocalChant => !_chantScheduled && CanChantLocally;

    internal bool IsChantScheduled => _chantScheduled;

    // A dead cultist loses its chant source; any other ineligible cultist only stops it.
    internal void StopChantIfIneligible()
    {
        if (CanChantLocally)
        {
            return;
        }

        if (isEnemyDead || _deadHandled)
        {
            DestroyLocalChant();
            return;
        }

        if (_chantScheduled)
        {
            // Stopped, not destroyed: the source keeps its setup and volume for the
            // next time the chant is scheduled.
            if (_chantSource != null)
            {
                _chantSource.Stop();
            }

            _chantScheduled = false;
        }
    }

    /// <summary>
    /// Called by ceremony code with one clip, a shared DSP start time and a sample offset. The
    /// audio source is created on first use as a child at head height, with occlusion and reverb.
    /// </summary>
    internal void ScheduleLocalChant(AudioClip clip, double dspStart, int sampleOffset)
    {
        if (!NeedsLocalChant || clip == null)
        {
            return;
        }

        if (_chantSource == null)
        {
            var sourceObject = new GameObject("CongregantChant");
            sourceObject.transform.SetParent(transform, false);
            sourceObject.transform.localPosition = new Vector3(0f, LocalAudioSourceHeight, 0f);

            _chantSource = sourceObject.AddComponent<AudioSource>();
            CongregationEscalationState.ConfigureCeremonySource(_chantSource, clip, true, CongregationAudioMix.Chant);
            _chantVolume = CongregationAudioMix.Chant.Volume;

            var occlusion = sourceObject.AddComponent<OccludeAudio>();
            occlusion.useReverb = true;
        }

        // The sample offset is set before PlayScheduled, so a cultist joining mid-chant starts at
        // the same point in the clip as the others at that DSP time.
        _chantSource.timeSamples = sampleOffset;
        _chantSource.PlayScheduled(dspStart);
        _chantScheduled = true;
    }

    /// <summary>
    /// Also resets the volume sentinel, so a newly created source gets its volume set on the next
    /// SetChantVolume call.
    /// </summary>
    internal void DestroyLocalChant()
    {
        if (_chantSource != null)
        {
            _chantSource.Stop();
            Destroy(_chantSource.gameObject);
            _chantSource = null;
        }

        _chantScheduled = false;
        _chantVolume = -1f;
    }

    // Distance-sorted background chant: the nearer the cultist, the more of the chant
    // the listener hears, so the liturgy swells as the group closes around the player.
    internal void SetChantVolume(float volume)
    {
        // The call is skipped when there is no source or the volume is unchanged, so repeated
        // calls with the same value do not touch the source.
        if (_chantSource == null || _chantVolume == volume)
        {
            return;
        }

        _chantSource.volume = volume;
        _chantVolume = volume;
    }

    public override void Start()
    {
        // The behaviour states are filled before base.Start, so the base class starts with a
        // non-empty array.
        EnsureBehaviourStates();
        base.Start();

        // On non-owners the base class's synced yaw fields are seeded with the spawned heading.
        if (!IsOwner)
        {
            previousYRotation = transform.eulerAngles.y;
            targetYRotation = transform.eulerAngles.y;
        }

        EnsureRuntimeComponents();
        // Keeps any higher HP already set by InitializeServer, and otherwise applies the
        // configured health of at least 1.
        enemyHP = Mathf.Max(enemyHP, Mathf.Max(1, ContractsBootstrap.CultistHealth.Value));
        ventAnimationFinished = true;
        isOutside = true;
        moveTowardsDestination = false;
        movingTowardsTargetPlayer = false;
        updatePositionThreshold = 0.35f;
        syncMovementSpeed = 0.13f;
        openDoorSpeedMultiplier = 1f;
        // A cultist never given a ritual spot treats its spawn point as spot, centre and face
        // point.
        if (!_initialized)
        {
            _ritualPoint = transform.position;
            _ritualSpot = transform.position;
            _ritualFacePoint = transform.position;
        }

        ConfigureAnimationPhaseOffset();
        ApplyAnimationState(false);
        ApplyLocomotionCycleOffset();
    }

    /// <summary>
    /// Order within each frame: base update, component lookup, server run intent, a visual tick
    /// limited to one every 0.04 s, impact audio, then either the dead state or, on the server
    /// only, sync, stun, pending damage, the phase update and the stuck watchdog.
    /// </summary>
    public override void Update()
    {
        base.Update();

        if (!_runtimeReady)
        {
            EnsureRuntimeComponents();
        }

        if (IsServerAuthority())
        {
            UpdateRunIntent();
        }

        // The visual tick runs at most 25 times a second. Its deltaTime is measured separately in
        // UpdateAnimationMoveSpeed.
        if (Time.time >= _nextVisualTickTime)
        {
            _nextVisualTickTime = Time.time + 0.04f;
            UpdateAnimationMoveSpeed();
        }

        // Runs on every peer, so each peer decides from its own animator whether a swing landed.
        UpdateAttackImpactAudio();

        // No authority gate here: every peer brings a dead cultist into its dead state.
        if (isEnemyDead)
        {
            HandleDeadState();
            if (IsServerAuthority())
            {
                SyncStateIfChanged();
            }

            return;
        }

        if (!IsServerAuthority())
        {
            return;
        }

        SyncStateIfChanged();

        // A stun cancels the pending swing, stops the agent and clears the watchdog, so a stunned
        // cultist is not later taken for stuck.
        if (IsStunned)
        {
            _attackWindow.Cancel();
            StopAgentMotion();
            ResetStuckWatchdog();
            return;
        }

        // Pending damage is settled before the agent check, so a swing resolves even when the
        // cultist has no agent.
        UpdatePendingAttack();

        if (_agent == null)
        {
            return;
        }

        if (!_agent.enabled)
        {
            // A Seraphim execution intentionally leaves the agent off while the authored body is posed.
            // Fleeing still drives locomotion through the agent, so it must re-enable and re-target every frame.
            if (_phase == CultistRitualPhase.Fleeing && !_seraphimExecutionLocked)
            {
                EnsureAgentReadyForFlee();
            }

            return;
        }

        // Snaps a displaced agent back within 8 m before any phase logic asks it for paths.
        EnsureOnNavMesh();

        // Set by whichever branch below is actually walking; reset here so a phase
        // change can never leave the watchdog armed.
        _wantsMovement = false;

        switch (_phase)
        {
            case CultistRitualPhase.Traveling:
                UpdateTravel();
                break;
            case CultistRitualPhase.Stare:
                UpdateStare();
                break;
            case CultistRitualPhase.Aggro:
                UpdateAggro();
                break;
            case CultistRitualPhase.Fleeing:
                UpdateFlee();
                break;
            case CultistRitualPhase.Phase1Idle:
            case CultistRitualPhase.Phase2RedPray:
            case CultistRitualPhase.Phase3AllPray:
            case CultistRitualPhase.Phase4Demon:
                UpdateRitualPose();
                break;
        }

        // Runs after the phase switch, so it sees the _wantsMovement value that this frame's
        // branch set.
        UpdateStuckWatchdog();
    }

    public override void DoAIInterval()
    {
        base.DoAIInterval();
    }

    // Contact does nothing; cultists deal damage only through their timed attack.
    public override void OnCollideWithPlayer(Collider other)
    {
    }

    /// <summary>
    /// Runs on whichever peer calls it. It cancels the swing, plays the flinch, and lets the base
    /// class run with any exception caught. HP falls by at least 1, so a force of 0 still costs 1
    /// HP. On the server, the hitter is recorded and the alarm may be raised.
    /// </summary>
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead)
        {
            return;
        }

        _attackWindow.Cancel();
        CancelAttackLocal();
        TriggerHitLocal();

        try
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Cult] Cultist base HitEnemy skipped: {ex.Message}");
        }

        // Example: with 3 HP and force 1, the third hit leaves 0 HP and counts as a death.
        enemyHP -= Mathf.Max(1, force);
        var died = enemyHP <= 0;

        if (IsServerAuthority())
        {
            _lastHitterServer = playerWhoHit;

            if (CongregantPerception.DamageRaisesAlarmImmediately(died))
            {
                CongregationEscalationState.NotifyCultistDamagedServer(this, playerWhoHit);
            }
        }

        // Only the owner or the server starts the kill, through the base class's owner-side kill
        // path.
        if (died && !isEnemyDead)
        {
            if (IsOwner || IsServerAuthority())
            {
                KillEnemyOnOwnerClient(false);
            }
        }
    }

    /// <summary>
    /// The flag is set before KillEnemy, so DropLootServer is skipped for this death.
    /// </summary>
    internal void KillBySeraphimServer()
    {
        _killedBySeraphim = true;
        KillEnemy(false);
    }

    /// <summary>
    /// Runs once. _deadHandled is set first, and together with isEnemyDead it turns any later call
    /// into a no-op, including a call after ApplyReplicatedDeath.
    /// </summary>
    public override void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead && _deadHandled)
        {
            return;
        }

        _deadHandled = true;
        // Behaviour state 4 is Dead; switch to it locally before the base kill.
        try
        {
            SwitchToBehaviourStateOnLocalClient(4);
        }
        catch
        {
            // The switch is best effort.
        }

        try
        {
            base.KillEnemy(destroy);
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Cult] Cultist base KillEnemy skipped: {ex.Message}");
        }

        // The dead flag is set before the steps below, so that IsDrumming reads false,
        // ApplyDrumState clears the Drumming bool and hides the hand prop, and HandleDeadState
        // poses the dead body.
        isEnemyDead = true;
        _seraphimExecutionLocked = false;
        ClearGlanceOnDeath();
        StopAgentMotion();
        HandleDeadState();
        CancelAttackLocal();
        ApplyDrumState();
        if (IsServerAuthority())
        {
            if (!_killedBySeraphim)
            {
                DropLootServer();
            }

            // The dead flag is not compared by SyncStateIfChanged, so the full state is sent again.
            RequestStateResend();
            CongregationEscalationState.NotifyCultistKilled(this);
        }

        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Cult] Cultist {_index} killed role={_role}.");
    }

    /// <summary>
    /// Ignored while dead or chasing. A chase therefore ends only through
    /// ResumeRitualAfterStareServer, BeginWalkToRitualSpotServer, BeginFleeServer or
    /// BeginSeraphimExecutionServer.
    /// </summary>
    internal void SetRitualPhaseServer(CultistRitualPhase phase)
    {
        if (isEnemyDead || _aggroed)
        {
            return;
        }

        _phase = phase;
        _targetPlayer = null;
        _targetClientId = 0UL;
        ApplyAgentPhaseSettings();
        StopAgentMotion();
        ApplyAnimationState(false);
        SendPhaseSync();
    }

    /// <summary>
    /// Overrides a chase or an execution lock. The agent is re-enabled if needed, a destination is
    /// picked at once, and the new phase is sent.
    /// </summary>
    internal void BeginFleeServer(Vector3 fleeFromPoint, Vector3 preferredDirection)
    {
        if (isEnemyDead)
        {
            return;
        }

        _phase = CultistRitualPhase.Fleeing;
        _aggroed = false;
        _seraphimExecutionLocked = false;
        _targetPlayer = null;
        _targetClientId = 0UL;
        _fleeFromPoint = fleeFromPoint;
        preferredDirection.y = 0f;
        // A preferred direction counts only when its horizontal length exceeds 0.5 m. For example
        // (0.3, 0, 0.3) has a squared length of 0.18, so the flee runs away from the flee point
        // instead.
        _hasForcedFleeDirection = preferredDirection.sqrMagnitude > 0.25f;
        _forcedFleeDirection = _hasForcedFleeDirection ? preferredDirection.normalized : Vector3.zero;
        ApplyAgentPhaseSettings();
        EnsureAgentReadyForFlee();

        ApplyAnimationState(false);
        ApplyLocomotionCycleOffset();
        _nextDestinationTime = 0f;
        PickFleeDestination(force: true);
        SendPhaseSync();
    }

    // Seraphim execution poses the cultist with the Phase4Demon clip and detaches the
    // body from the agent without killing it.
    internal void BeginSeraphimExecutionServer()
    {
        if (isEnemyDead)
        {
            return;
        }

        // The phase becomes Phase4Demon with the execution lock set, which also turns the body
        // collider off through ApplyBodyCollisionState.
        _phase = CultistRitualPhase.Phase4Demon;
        _aggroed = false;
        _seraphimExecutionLocked = true;
        _targetPlayer = null;
        _targetClientId = 0UL;
        _hasForcedFleeDirection = false;
        _forcedFleeDirection = Vector3.zero;
        StopAgentMotion();
        if (_agent != null)
        {
            _agent.enabled = false;
        }

        // Forces the idle pose so that no prayer plays and MoveSpeed is set to 0.
        ApplyAnimationState(true);
        SendPhaseSync();
    }

    /// <summary>
    /// Moves the transform directly while the agent is off, and turns the cultist toward the ritual
    /// centre at up to 360 degrees per second.
    /// </summary>
    internal void SetSeraphimExecutionPositionServer(Vector3 position)
    {
        if (isEnemyDead)
        {
            return;
        }

        if (_agent != null && _agent.enabled)
        {
            _agent.enabled = false;
        }

        transform.position = position;
        FacePosition(_ritualPoint, instant: false);
    }

    /// <summary>
    /// A drummer never stares. The turn toward the target is instant, and the pose is forced to
    /// idle.
    /// </summary>
    internal void BeginStareServer(PlayerControllerB target)
    {
        if (isEnemyDead || _isDrummer)
        {
            return;
        }

        _phase = CultistRitualPhase.Stare;
        _targetPlayer = target;
        _targetClientId = target != null ? target.actualClientId : 0UL;
        _hasForcedFleeDirection = false;
        ApplyAgentPhaseSettings();
        StopAgentMotion();
        FaceTargetInstant(target);
        ApplyAnimationState(true);
        SendPhaseSync();
    }

    /// <summary>
    /// White cultists and drummers never chase. The path cache and the lost-target timer are
    /// cleared, so the first chase update runs a full reachability check.
    /// </summary>
    internal void BeginAggroServer(PlayerControllerB target)
    {
        if (isEnemyDead || IsWhiteCultist || _isDrummer)
        {
            return;
        }

        _phase = CultistRitualPhase.Aggro;
        _aggroed = true;
        _targetPlayer = target;
        _targetClientId = target != null ? target.actualClientId : 0UL;
        _hasForcedFleeDirection = false;
        _aggroPathTarget = null;
        _nextAggroPathCheckTime = 0f;
        _aggroTargetLostSince = -1f;
        ApplyAgentPhaseSettings();
        ApplyAnimationState(false);
        ApplyLocomotionCycleOffset();
        SendPhaseSync();
    }

    /// <summary>
    /// Clears a chase as well as a stare. It stops the agent and replays the walk-cycle offset if
    /// the new phase is Traveling.
    /// </summary>
    internal void ResumeRitualAfterStareServer(CultistRitualPhase phase)
    {
        if (isEnemyDead)
        {
            return;
        }

        _aggroed = false;
        _phase = phase;
        _targetPlayer = null;
        _targetClientId = 0UL;
        _hasForcedFleeDirection = false;
        ApplyAgentPhaseSettings();
        StopAgentMotion();
        ApplyAnimationState(false);
        ApplyLocomotionCycleOffset();
        SendPhaseSync();
    }

    // Near its spot the cultist resumes the given phase at once; elsewhere it walks back first.
    internal void ResumeCeremonyServer(CultistRitualPhase phase)
    {
        if (isEnemyDead)
        {
            return;
        }

        if (IsNearRitualSpot)
        {
            ResumeRitualAfterStareServer(phase);
            return;
        }

        BeginWalkToRitualSpotServer();
    }

    /// <summary>
    /// The phase is first reset to Traveling, which clears any chase. Then the watchdog and travel
    /// state are reset and the path resolved. The destination is then re-sent at most every 0.4 s.
    /// </summary>
    private void BeginWalkToRitualSpotServer()
    {
        ResumeRitualAfterStareServer(CultistRitualPhase.Traveling);
        ResetStuckWatchdog();
        _hasTravelTarget = false;
        _travelArrived = false;
        _drummerSettleStart = -1f;
        if (TryResolveTravelTarget())
        {
            _nextDestinationTime = 0f;
            SetDestinationThrottled(_travelTarget, WalkFootstepNoiseLoudness);
        }
    }

    /// <summary>
    /// Only marks the cultist as a drummer and sets its face point. It does not move it.
    /// </summary>
    internal void MarkDrummerServer(Vector3 facePoint)
    {
        _isDrummer = true;
        _ritualFacePoint = facePoint;
    }

    // Sends a cultist to its drum spot. A fleeing or executed cultist stays put.
    internal void AssignDrummerServer(Vector3 drumSpot, Vector3 facePoint)
    {
        if (isEnemyDead || _phase == CultistRitualPhase.Fleeing || _seraphimExecutionLocked)
        {
            return;
        }

        MarkDrummerServer(facePoint);
        _ritualSpot = drumSpot;
        BeginWalkToRitualSpotServer();
    }

    /// <summary>
    /// Not gated on the server, so each peer can set it. The tempo is at least 0.1, and a change
    /// smaller than 0.0005 is ignored. Example: tempo 1.2 sets AttackSpeed to 1.2 while drumming,
    /// and back to 1 once drumming stops.
    /// </summary>
    internal void SetDrumTempo(float tempo)
    {
        tempo = Mathf.Max(0.1f, tempo);
        if (Mathf.Abs(_drumTempo - tempo) < 0.0005f)
        {
            return;
        }

        _drumTempo = tempo;
        ApplyDrumState();
    }

    // Starts or stops the drumming.
    internal void SetDrummingServer(bool drumming)
    {
        // Does nothing on clients or when the value is unchanged. Clients get the drumming flag
        // through the full sync.
        if (!IsServerAuthority() || _drumming == drumming)
        {
            return;
        }

        _drumming = drumming;
        ApplyDrumState();
    }

    // Pins the Drumming state to the audio clock: each two-second cycle of audio time
    // maps onto the clip, offset so that the strike lands on the beat. A drumming
    // cultist within tolerance is left alone; one drifting off is put back in place,
    // and an idle one is started at the right position.
    //
    // Returns false while the animator is in neither state, or mid-transition out of
    // Drumming, so the caller can try again later.
    internal bool AlignDrumPhase(double audioTimeSeconds)
    {
        if (_animator == null || !_hasDrummingState || !IsDrumming)
        {
            return false;
        }

        if (double.IsNaN(audioTimeSeconds) || double.IsInfinity(audioTimeSeconds))
        {
            return false;
        }

        // Example: at 5.3 s of audio time, wrapped is 1.3 s, so the cycle fraction is 0.65. Adding
        // 0.6 gives 1.25, which Repeat turns into a target of 0.25.
        double wrapped = audioTimeSeconds % DrumBeatSeconds;
        if (wrapped < 0d)
        {
            wrapped += DrumBeatSeconds;
        }

        float target = Mathf.Repeat((float)(wrapped / DrumBeatSeconds) + DrumBeatNormalizedTime, 1f);
        AnimatorStateInfo current = _animator.GetCurrentAnimatorStateInfo(0);

        // Measured against 0.5, not 1.0, so a wrap between updates still reads as close.
        if (current.shortNameHash == DrummingStateHash && !_animator.IsInTransition(0))
        {
            // Example with a target of 0.25: a normalizedTime of 1.24 gives Repeat(1.49) = 0.49,
            // and 0.49 - 0.5 = -0.01. An error of 0.01 is within the 0.02 tolerance, so the
            // cultist is left alone.
            if (Mathf.Abs(Mathf.Repeat(current.normalizedTime - target + 0.5f, 1f) - 0.5f) <= DrumPhaseTolerance)
            {
                return true;
            }
        }
        else if (current.shortNameHash != IdleStateHash)
        {
            return false;
        }

        _animator.Play(DrummingStateHash, 0, target);
        return true;
    }

    /// <summary>
    /// A drummer that is chasing, fleeing, executed or dead keeps its _drumming flag but does not
    /// play the drum state.
    /// </summary>
    private bool IsDrumming =>
        _drumming && !isEnemyDead && !_seraphimExecutionLocked
        && _phase != CultistRitualPhase.Aggro && _phase != CultistRitualPhase.Fleeing;

    /// <summary>
    /// The Drumming bool, the AttackSpeed parameter and the hand prop are all refreshed together
    /// from IsDrumming.
    /// </summary>
    private void ApplyDrumState()
    {
        bool drumming = IsDrumming;
        SetBool(DrummingHash, _hasDrumming, drumming);
        // While drumming the tempo scales the attack speed parameter.
        SetFloat(AttackSpeedHash, _hasAttackSpeed, drumming ? DrumAttackSpeed * _drumTempo : DrumAttackSpeed);
        RefreshHandProp();
    }

    /// <summary>
    /// White cultists hold nothing. Other roles hold a drumstick while _drumming is set, and a
    /// knife otherwise.
    /// </summary>
    private CongregationPropKind HeldPropKind
    {
        get
        {
            if (_role == CultistRole.White)
            {
                return CongregationPropKind.None;
            }

            return _drumming ? CongregationPropKind.Drumstick : CongregationPropKind.Knife;
        }
    }

    /// <summary>
    /// The prop is created on first use, attached to the animator's transform on the cultist's
    /// layer. A dead cultist shows nothing.
    /// </summary>
    private void RefreshHandProp()
    {
        if (_animator == null)
        {
            return;
        }

        if (_handProp == null)
        {
            _handProp = new CongregantHandProp(_animator.transform, gameObject.layer);
        }

        _handProp.Show(isEnemyDead ? CongregationPropKind.None : HeldPropKind);
    }

    /// <summary>
    /// A kill does not clear _drumming, so a drummer drops a drumstick and any other non-white
    /// cultist drops a knife, at its death position and yaw.
    /// </summary>
    private void DropLootServer()
    {
        CongregationPropKind kind = HeldPropKind;
        if (kind == CongregationPropKind.None)
        {
            return;
        }

        Vector3 deathPoint = transform.position;
        float deathYaw = transform.eulerAngles.y;
        bool outside = isOutside;
        CongregationLoot.DropServer(kind, deathPoint, deathYaw, outside);
    }

    private void UpdateTravel()
    {
        // A drummer not yet drumming enters the settle once it is within 1.45 m of the spot, or if
        // a settle is already running. While the settle returns false, travel goes no further this
        // frame.
        if (AwaitsDrummerSettle && !_travelArrived && (_drummerSettleStart >= 0f || IsNearRitualSpot)
            && !TrySettleDrummerOnSpot())
        {
            return;
        }

        // Once arrived, the cultist stops and turns toward its face point. A drummer then starts
        // drumming, and the phase may switch to the ceremony's current phase, which ends
        // Traveling.
        if (HasReachedRitualSpot)
        {
            _travelArrived = true;
            StopAgentMotion();
            FacePosition(_ritualFacePoint, instant: false);

            // A drummer starts drumming once it has arrived.
            if (_isDrummer && !_drumming)
            {
                SetDrummingServer(true);

                if (NetworkObject != null && NetworkObject.IsSpawned)
                {
                    // Sent at once, so clients see the drumming start without waiting for the next
                    // Update's comparison.
                    SendSyncState();
                }
            }

            // Take up the ritual phase the ceremony has reached, if it names one.
            if (CongregationEscalationState.TryGetArrivalRitualPhase(out CultistRitualPhase arrivalPhase))
            {
                SetRitualPhaseServer(arrivalPhase);
            }

            return;
        }

        // While no target is resolved, each retry after a failure is at least a second apart.
        if (!_hasTravelTarget)
        {
            // Retry resolving the travel target at most once a second.
            if (Time.time < _nextTravelResolveTime)
            {
                return;
            }

            _nextTravelResolveTime = Time.time + 1f;

            if (!TryResolveTravelTarget())
            {
                return;
            }

            // A freshly resolved target is sent right away.
            _nextDestinationTime = 0f;
        }

        // Marks this frame as walking for the watchdog. The destination is then re-sent at most
        // every 0.4 s.
        _wantsMovement = true;
        SetDestinationThrottled(_travelTarget, WalkFootstepNoiseLoudness);
    }

    // Walks a drummer right onto its spot before it may drum. After the timeout a
    // drummer close to the spot is warped onto it; one that still stands too far off
    // goes back to walking and does not drum yet.
    private bool TrySettleDrummerOnSpot()
    {
        // The first call sets a 0.05 m stopping distance and heads straight for the spot.
        // ApplyAgentPhaseSettings restores the normal agent values when the settle ends either
        // way.
        if (_drummerSettleStart < 0f)
        {
            _drummerSettleStart = Time.time;
            if (_agent.isOnNavMesh)
            {
                _agent.stoppingDistance = DrummerSettleStoppingDistance;
                _agent.autoBraking = true;
                _agent.isStopped = false;
                _agent.SetDestination(_ritualSpot);
            }
        }

        if (HorizontalDistance(transform.position, _ritualSpot) > DrummerSettledDistance)
        {
            if (Time.time - _drummerSettleStart < DrummerSettleTimeoutSeconds)
            {
                return false;
            }

            // Timed out short of the spot: warp onto it only when it is close.
            bool warped = HorizontalDistance(transform.position, _ritualSpot) <= DrummerSettleMaxWarpMeters
                          && TrySampleNavMesh(_ritualSpot, AgentEnableSampleRadius, out var stop)
                          && _agent.Warp(stop);

            // The sampled NavMesh point can still lie away from the spot, so the
            // distance is checked again after the warp.
            float settled = HorizontalDistance(transform.position, _ritualSpot);
            // Beyond 1.45 m even after any warp, the settle is abandoned. Normal agent values are
            // restored and the destination re-sent. UpdateTravel starts a fresh 3 s settle once
            // the drummer is back within range. The message is logged once per cultist.
            if (settled > RitualArrivalRadius)
            {
                _drummerSettleStart = -1f;
                ApplyAgentPhaseSettings();
                _nextDestinationTime = 0f;

                if (!_drummerSettleRetryLogged)
                {
                    _drummerSettleRetryLogged = true;
                    ContractsBootstrap.Log?.LogInfo(
                        $"[MoonContracts.Cult] Drummer {_index} did not settle on its spot {_ritualSpot} in {DrummerSettleTimeoutSeconds:0} s and stands {settled:0.0} m from it at {transform.position}; it keeps walking and does not drum yet.");
                }

                return false;
            }

            // Within 1.45 m the drummer is accepted, whether it was warped or not. The log says
            // which of the two happened.
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Cult] Drummer {_index} did not settle on its spot {_ritualSpot} in {DrummerSettleTimeoutSeconds:0} s" +
                $"; {(warped ? "warp placed it" : $"drumming {HorizontalDistance(transform.position, _ritualSpot):0.00} m from it")} at {transform.position}.");
        }

        // Success path, reached either inside 0.12 m or after the timeout. It marks arrival,
        // restores the agent and turns to the face point at once.
        _drummerSettleStart = -1f;
        _travelArrived = true;
        StopAgentMotion();
        ApplyAgentPhaseSettings();
        FacePosition(_ritualFacePoint, instant: true);

        if (NetworkObject != null && NetworkObject.IsSpawned)
        {
            // Every client gets the settled position at once.
            serverPosition = transform.position;
            UpdateEnemyPositionRpc(serverPosition);
        }

        return true;
    }

    // A cultist never walks onto a spot the NavMesh cannot reach: the spot stays where
    // it is, and the cultist travels to a reachable point beside it instead.
    private bool TryResolveTravelTarget()
    {
        // Tries three things in order: a complete path to the spot; a complete path to a NavMesh
        // point within 4 m of it; or a partial path toward it, in which case the spot is kept as
        // the target. If none works, no target is set.
        if (_agent == null || !_agent.enabled || !_agent.isOnNavMesh)
        {
            _travelBlockReason = "off the NavMesh";
            return false;
        }

        Vector3 walkTo = _ritualSpot;
        string fallback = null;
        if (!IsPathComplete(_ritualSpot))
        {
            if (TrySampleNavMesh(_ritualSpot, TravelFallbackSampleRadius, out var beside)
                && IsPathComplete(beside))
            {
                walkTo = beside;
                fallback = "NavMesh point near it";
            }
            else if (HasPartialPath(_ritualSpot))
            {
                fallback = "end of the partial path toward it";
            }
            else
            {
                _travelBlockReason = "no path toward its ritual spot";
                return false;
            }
        }

        _travelTarget = walkTo;
        _hasTravelTarget = true;
        _travelArrived = false;
        // While travelling to a fallback, the block reason stays set, so TryGetArrivalShortfall
        // keeps reporting that the cultist has no complete path.
        _travelBlockReason = fallback != null ? NoCompletePathReason : null;

        if (fallback != null && !_travelFallbackLogged)
        {
            _travelFallbackLogged = true;
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Cult] Cultist {_index} has no complete path to its ritual spot {_ritualSpot}; travelling to the {fallback} at {walkTo}, which does not count as arriving.");
        }

        return true;
    }

    /// <summary>
    /// IsPathComplete and HasPartialPath share _navPath. Each clears it first, so no stale corners
    /// remain from an earlier query.
    /// </summary>
    private bool IsPathComplete(Vector3 goal)
    {
        _navPath.ClearCorners();
        return _agent.CalculatePath(goal, _navPath) && _navPath.status == NavMeshPathStatus.PathComplete;
    }

    private bool HasPartialPath(Vector3 goal)
    {
        _navPath.ClearCorners();
        return _agent.CalculatePath(goal, _navPath) && _navPath.status == NavMeshPathStatus.PathPartial;
    }

    private void ReturnToRitualServer(string reason)
    {
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Cult] Cultist {_index} dropped its aggro target ({reason}); returning to the ritual.");
        BeginWalkToRitualSpotServer();
    }

    // A walker that keeps asking for a destination but covers no ground within the
    // window first gets a repath. If it stays put through that, a traveller resolves
    // its target again, a chaser returns to the ritual, and a fleer repaths again.
    private void UpdateStuckWatchdog()
    {
        // Example: a cultist standing still from t=0 gets a repath at t=4. If it has still not
        // moved 0.5 m by t=8, the phase-specific recovery runs. Any window in which it moves
        // resets the strike count.
        if (!_wantsMovement)
        {
            ResetStuckWatchdog();
            return;
        }

        float now = Time.time;
        if (now - _stuckWindowStart < StuckWindowSeconds)
        {
            return;
        }

        bool moved = HorizontalDistance(transform.position, _stuckAnchor) >= StuckMinTravelMeters;
        _stuckAnchor = transform.position;
        _stuckWindowStart = now;

        if (moved)
        {
            _stuckStrikes = 0;
            return;
        }

        _stuckStrikes++;
        if (_stuckStrikes == 1)
        {
            RepathCurrentGoal();
            return;
        }

        // Strikes go back to zero, so a walker that stays stuck alternates between a plain repath
        // and the phase-specific recovery.
        _stuckStrikes = 0;
        switch (_phase)
        {
            case CultistRitualPhase.Traveling:
                if (TryResolveTravelTarget())
                {
                    _nextDestinationTime = 0f;
                    SetDestinationThrottled(_travelTarget, WalkFootstepNoiseLoudness);
                }

                break;
            case CultistRitualPhase.Aggro:
                ReturnToRitualServer("stuck while chasing");
                break;
            case CultistRitualPhase.Fleeing:
                RepathCurrentGoal();
                break;
        }
    }

    private void ResetStuckWatchdog()
    {
        _stuckStrikes = 0;
        _stuckAnchor = transform.position;
        _stuckWindowStart = Time.time;
    }

    // Clears the agent's path and issues the current goal again.
    private void RepathCurrentGoal()
    {
        // Does nothing while the agent is off or off the NavMesh. Clearing the throttle makes the
        // reissued goal go out at once.
        if (_agent == null || !_agent.enabled || !_agent.isOnNavMesh)
        {
            return;
        }

        _agent.ResetPath();
        _nextDestinationTime = 0f;
        switch (_phase)
        {
            case CultistRitualPhase.Traveling:
            {
                if (_hasTravelTarget)
                {
                    SetDestinationThrottled(_travelTarget, WalkFootstepNoiseLoudness);
                }

                break;
            }
            case CultistRitualPhase.Aggro:
            {
                if (_targetPlayer != null)
                {
                    SetDestinationThrottled(_targetPlayer.transform.position, 0.16f);
                }

                break;
            }
            case CultistRitualPhase.Fleeing:
                PickFleeDestination(true);
                break;
        }
    }

    /// <summary>
    /// Each frame the agent is stopped and the cultist turns toward its face point at up to 360
    /// degrees per second.
    /// </summary>
    private void UpdateRitualPose()
    {
        StopAgentMotion();
        FacePosition(_ritualFacePoint, instant: false);
    }

    // A staring cultist holds still and faces its target.
    private void UpdateStare()
    {
        StopAgentMotion();
        if (_targetPlayer == null || _targetPlayer.isPlayerDead)
        {
            // A missing or dead target is looked up again by client id, which may yield null.
            // FaceTargetInstant then leaves the rotation alone.
            _targetPlayer = FindPlayerByClientId(_targetClientId);
        }

        FaceTargetInstant(_targetPlayer);
    }

    private void UpdateAggro()
    {
        // A white cultist found in the Aggro phase is sent straight back to praying.
        if (IsWhiteCultist)
        {
            ResumeRitualAfterStareServer(CultistRitualPhase.Phase3AllPray);
            return;
        }

        PlayerControllerB target = ResolveAggroTarget();
        if (target == null)
        {
            // Every candidate was unreachable. A target gone for a few seconds is a
            // target that is out of reach for good, and an aggressor with nothing in
            // reach has to come back to the ritual rather than idle where it stood.
            StopAgentMotion();
            // Example: if every target becomes unreachable at t=10, the chaser stands still and
            // walks back to the ritual on the first update at or after t=13. Finding a target
            // again clears the timer.
            if (_aggroTargetLostSince < 0f)
            {
                _aggroTargetLostSince = Time.time;
                return;
            }

            if (Time.time - _aggroTargetLostSince >= AggroTargetLostGraceSeconds)
            {
                ReturnToRitualServer("no reachable target");
            }

            return;
        }

        _aggroTargetLostSince = -1f;

        // While hit-reacting or playing its authored prayer the body stays planted.
        if (Time.time < _hitRecoveryUntil || IsAuthoredPrayerPlaying())
        {
            StopAgentMotion();
            return;
        }

        _targetPlayer = target;
        _targetClientId = target.actualClientId;
        // Measured in 3D between the two transform positions. The reach test for a strike uses the
        // same value.
        float chestDistance = Vector3.Distance(transform.position, target.transform.position);
        FacePosition(GetPlayerAimPoint(target), instant: false);
        SetDestinationThrottled(target.transform.position, 0.16f);

        float reach = AttackReach;

        // A body still closing the gap is mid-approach; a body already inside the
        // attack envelope is settling into its hold rather than walking.
        _wantsMovement = chestDistance > reach;

        // A strike starts only inside reach and after the cooldown. Turning and chasing go on
        // during the cooldown.
        if (chestDistance > reach || Time.time < _nextAttackTime)
        {
            return;
        }

        int attackIndex = _nextAttackIndex;
        _nextAttackIndex = CongregantAttackWindow.NextAttackIndex(attackIndex);
        float attackDuration = CongregantAttackWindow.DurationSeconds(attackIndex);
        // Example: a 1.1 s swing with a configured cooldown of 0.8 s gives 1.1 s before the next
        // swing. A configured 2 s gives 2 s.
        float nextAttackCooldown = Mathf.Max(
            attackDuration,
            ContractsBootstrap.CultistAttackCooldownSeconds.Value);
        _nextAttackTime = Time.time + nextAttackCooldown;
        // The animation and RPC go out first, and then the server window starts timing the contact
        // from the same Time.time.
        TriggerAttackNetworked(attackIndex, target.actualClientId);
        _attackWindow.Begin(
            target.actualClientId,
            Time.time,
            CongregantAttackWindow.ContactSeconds(attackIndex),
            attackDuration);
    }

    private bool IsAuthoredPrayerPlaying()
    {
        if (_animator == null)
        {
            return false;
        }

        // Checks layer 0 only, against the PrayEnter, PrayLoop and PrayExit states.
        int shortHash = _animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
        return shortHash == PrayEnterStateHash || shortHash == PrayLoopStateHash || shortHash == PrayExitStateHash;
    }

    /// <summary>
    /// Server-only damage path. A swing cut short by death, a phase change, a white role or an
    /// execution is cancelled. Otherwise, once the window reports its contact moment, the victim is
    /// checked again for reach before taking at least 1 damage.
    /// </summary>
    private void UpdatePendingAttack()
    {
        if (isEnemyDead || _phase != CultistRitualPhase.Aggro || IsWhiteCultist || _seraphimExecutionLocked)
        {
            _attackWindow.Cancel();
            return;
        }

        if (!_attackWindow.TryConsume(Time.time, out ulong targetClientId))
        {
            return;
        }

        PlayerControllerB victim = FindPlayerByClientId(targetClientId);
        if (!IsVictimInReach(victim))
        {
            return;
        }

        ApplyAuthoritativePlayerDamage(
            victim,
            Mathf.Max(1, ContractsBootstrap.CultistAttackDamage.Value),
            CauseOfDeath.Stabbing);
    }

    /// <summary>
    /// The configured range is never less than 0.5 m.
    /// </summary>
    private static float AttackReach =>
        Mathf.Max(0.5f, ContractsBootstrap.CultistAttackRange.Value);

    /// <summary>
    /// A null, dead or uncontrolled player is never in reach. Otherwise the offset and this
    /// cultist's horizontal forward are passed to CongregantAttackWindow.IsInReach.
    /// </summary>
    private bool IsVictimInReach(PlayerControllerB victim)
    {
        if (victim == null || victim.isPlayerDead || !victim.isPlayerControlled)
        {
            return false;
        }

        Vector3 toVictim = victim.transform.position - transform.position;
        Vector3 forward = transform.forward;
        return CongregantAttackWindow.IsInReach(
            toVictim.x, toVictim.y, toVictim.z,
            forward.x, forward.z, AttackReach);
    }

    private void UpdateFlee()
    {
        // When the agent cannot be readied the flee waits. Update keeps calling this each frame
        // until it succeeds.
        if (!EnsureAgentReadyForFlee())
        {
            return;
        }

        // A new flee point is picked when the timer runs out or when the agent is within 1.4 m of
        // its destination.
        if (Time.time >= _nextFleeDestinationTime || ReachedDestination(1.4f))
        {
            PickFleeDestination(force: false);
        }
    }

    // Puts a disabled or off-mesh agent back on the NavMesh so the flee can drive it.
    private bool EnsureAgentReadyForFlee()
    {
        if (_agent == null)
        {
            // The agent is looked up again here because a flee may begin before
            // EnsureRuntimeComponents has found it.
            _agent = agent != null ? agent : GetComponent<NavMeshAgent>();
        }

        if (_agent == null)
        {
            return false;
        }

        if (!_agent.enabled)
        {
            // Tries NavMesh within 2 m first, then 14 m. The body is moved onto the sample before
            // the agent is enabled.
            if (!TrySampleNavMesh(transform.position, AgentEnableSampleRadius, out Vector3 sampled)
                && !TrySampleNavMesh(transform.position, AgentRecoverSampleRadius, out sampled))
            {
                return false;
            }

            transform.position = sampled;
            _agent.enabled = true;
        }

        if (!_agent.isOnNavMesh)
        {
            SnapToNavMesh(transform.position, AgentRecoverSampleRadius);
        }

        if (!_agent.isOnNavMesh)
        {
            return false;
        }

        if (_agent.isStopped)
        {
            _agent.isStopped = false;
        }

        return true;
    }

    private void PickFleeDestination(bool force)
    {
        if (_agent == null || !_agent.enabled || !_agent.isOnNavMesh)
        {
            return;
        }

        // Runs along the forced direction if one was given, and otherwise straight away from the
        // flee point. A horizontal length under 0.5 m falls back to a random direction, and then
        // to the cultist's own forward.
        Vector3 outward = _hasForcedFleeDirection
            ? _forcedFleeDirection.WithCultY(0f)
            : (transform.position - _fleeFromPoint).WithCultY(0f);
        if (outward.sqrMagnitude < 0.25f)
        {
            outward = Random.insideUnitSphere.WithCultY(0f);
        }

        if (outward.sqrMagnitude < 0.25f)
        {
            outward = transform.forward.WithCultY(0f);
        }

        outward.Normalize();

        // A forced flee direction keeps the fan within +-28 deg of it at a longer
        // standoff. Without one, both the angle and the standoff widen so cultists
        // flee in varied directions.
        Vector3 best = Vector3.zero;
        bool found = false;
        // Up to 10 attempts. With a forced direction the angle varies within ±28 degrees at 42 to
        // 78 m; without one, within ±58 degrees at 22 to 46 m.
        for (int attempt = 0; attempt < ReplicatedMoveSampleCount; attempt++)
        {
            float angularJitter = _hasForcedFleeDirection
                ? Random.Range(-28f, 28f)
                : Random.Range(-58f, 58f);
            float standoff = _hasForcedFleeDirection
                ? Random.Range(42f, 78f)
                : Random.Range(RunFootstepNoiseRange, 46f);
            Vector3 rotated = Quaternion.Euler(0f, angularJitter, 0f) * outward;

            // Each candidate point must have NavMesh within 12 m of it.
            if (!NavMesh.SamplePosition(transform.position + rotated * standoff, out NavMeshHit hit, 12f, NavMesh.AllAreas))
            {
                continue;
            }

            // Only a sample with a valid path counts.
            _navPath.ClearCorners();
            // A partial path is accepted. Only a path that cannot be computed, or one marked
            // invalid, makes the attempt fail.
            if (!NavMesh.CalculatePath(transform.position, hit.position, NavMesh.AllAreas, _navPath)
                || _navPath.status == NavMeshPathStatus.PathInvalid)
            {
                continue;
            }

            best = hit.position;
            found = true;
            break;
        }

        if (!found)
        {
            // When all attempts fail, the cultist heads for a point 58 m out (forced) or 28 m out,
            // sampled within 22 m. If no NavMesh is found there, the raw point is used.
            best = ResolveNavMeshPosition(transform.position + outward * (_hasForcedFleeDirection ? 58f : 28f), RunFootstepNoiseRange);
        }

        if (force)
        {
            _nextDestinationTime = 0f;
        }

        // The flee destination is throttled at 0.05 s. A new point is picked 2.2 to 4.1 s later at
        // random, or sooner on arrival.
        SetDestinationThrottled(best, DrummerSettleStoppingDistance);
        _nextFleeDestinationTime = Time.time + Random.Range(2.2f, 4.1f);
    }

    /// <summary>
    /// UpdateRunIntent and UpdateAggro both ask for the target in the same server Update. The
    /// per-frame cache makes the second call return the first result without another path query.
    /// </summary>
    private PlayerControllerB ResolveAggroTarget()
    {
        int frame = Time.frameCount;
        if (_aggroTargetFrame == frame)
        {
            return _aggroTargetThisFrame;
        }

        _aggroTargetFrame = frame;
        _aggroTargetThisFrame = FindAggroTarget();
        return _aggroTargetThisFrame;
    }

    private PlayerControllerB FindAggroTarget()
    {
        // Between path checks the last chosen target is kept while it stays valid.
        if (Time.time < _nextAggroPathCheckTime)
        {
            return IsAggroTargetValid(_aggroPathTarget) ? _aggroPathTarget : null;
        }

        _nextAggroPathCheckTime = Time.time + AggroPathCheckInterval;
        _aggroPathTarget = SelectReachableAggroTarget();
        return _aggroPathTarget;
    }

    // A player whose only route runs behind a closed door or a wall is still valid:
    // a closed door is ordinary play, and a valid partial path is allowed because
    // navmesh bookkeeping can say partial while the walk lands beside the target and
    // the existing attack-envelope check decides whether there is something to hit.
    // A partial path that finishes more than a few meters from the target is the
    // wall case, and that player is skipped.
    private PlayerControllerB SelectReachableAggroTarget()
    {
        // The remembered player is tried first, by reference or else by client id. If it is valid
        // and reachable it is kept, which avoids switching between players at similar distances.
        PlayerControllerB remembered = IsAggroTargetValid(_targetPlayer) ? _targetPlayer : FindPlayerByClientId(_targetClientId);
        if (!IsAggroTargetValid(remembered))
        {
            remembered = null;
        }
        else if (CanPathToPlayer(remembered))
        {
            return remembered;
        }

        StartOfRound round = StartOfRound.Instance;
        PlayerControllerB[] players = round != null ? round.allPlayerScripts : null;
        if (players == null)
        {
            return null;
        }

        // Nearest first: each pass takes the nearest valid player beyond the last
        // unreachable one, until one can be reached.
        float tierFloor = -1f;
        for (int tier = 0; tier < players.Length; tier++)
        {
            PlayerControllerB tierPlayer = null;
            float tierDistance = float.MaxValue;
            foreach (PlayerControllerB candidate in players)
            {
                if (candidate == remembered || !IsAggroTargetValid(candidate))
                {
                    continue;
                }

                float distance = Vector3.Distance(transform.position, candidate.transform.position);
                if (distance <= tierFloor || distance >= tierDistance)
                {
                    continue;
                }

                tierPlayer = candidate;
                tierDistance = distance;
            }

            if (tierPlayer == null)
            {
                return null;
            }

            if (CanPathToPlayer(tierPlayer))
            {
                return tierPlayer;
            }

            tierFloor = tierDistance;
        }

        return null;
    }

    private bool IsAggroTargetValid(PlayerControllerB player)
    {
        // A player in the ship room, one ruled out by the base class's targetable check, or one
        // listed by MobIgnoreBridge is never chosen.
        return player != null
            && player.isPlayerControlled
            && !player.isPlayerDead
            && !player.isInHangarShipRoom
            && PlayerIsTargetable(player, false, false, true)
            && !global::TelviVia.Core.Compat.MobIgnoreBridge.IsIgnored(player);
    }

    private bool CanPathToPlayer(PlayerControllerB player)
    {
        // Without a usable agent, no path can be tested, so every player counts as reachable.
        if (_agent == null || !_agent.enabled || !_agent.isOnNavMesh)
        {
            return true;
        }

        Vector3 playerPosition = player.transform.position;
        // A player with no NavMesh within 3 m cannot be reached.
        if (!TrySampleNavMesh(playerPosition, AggroPathEndTolerance, out Vector3 playerOnNavMesh))
        {
            return false;
        }

        _navPath.ClearCorners();
        if (!_agent.CalculatePath(playerOnNavMesh, _navPath))
        {
            return false;
        }

        if (_navPath.status == NavMeshPathStatus.PathComplete)
        {
            return true;
        }

        if (_navPath.status != NavMeshPathStatus.PathPartial)
        {
            return false;
        }

        int cornerCount = _navPath.GetCornersNonAlloc(PathCornerBuffer);
        if (cornerCount <= 0)
        {
            return false;
        }

        // When the corners fill the 64-slot buffer the path may have more corners than were
        // copied, so the true last corner is read from the full corners array.
        Vector3 lastCorner = cornerCount < PathCornerBuffer.Length
            ? PathCornerBuffer[cornerCount - 1]
            : _navPath.corners[^1];

        return Vector3.Distance(lastCorner, playerPosition) <= AggroPathEndTolerance;
    }

    /// <summary>
    /// Safe to call repeatedly: every step checks before it acts. Update calls it each frame until
    /// the agent, the animator and the resolved parameters are all present.
    /// </summary>
    private void EnsureRuntimeComponents()
    {
        if (_agent == null)
        {
            _agent = agent != null ? agent : GetComponent<NavMeshAgent>();
        }

        // Share the agent and animator with the EnemyAI base fields.
        if (agent == null && _agent != null)
        {
            agent = _agent;
        }

        if (_animator == null)
        {
            _animator = creatureAnimator != null ? creatureAnimator : GetComponentInChildren<Animator>(true);
        }

        if (creatureAnimator == null && _animator != null)
        {
            creatureAnimator = _animator;
        }

        if (!_headBoneResolved && _animator != null)
        {
            _headBoneResolved = true;
            _headBone = FindDescendant(_animator.transform, HeadBoneName);
        }

        // The base creature SFX source is set up muted, at zero volume and with no clip. Footsteps
        // and impacts play through the separate child source from EnsureLocalSfxSource.
        if (_audioSource == null)
        {
            _audioSource = creatureSFX != null ? creatureSFX : GetComponent<AudioSource>();
            if (_audioSource == null)
            {
                _audioSource = gameObject.AddComponent<AudioSource>();
            }

            _audioSource.playOnAwake = false;
            _audioSource.spatialBlend = 1f;
            _audioSource.rolloffMode = AudioRolloffMode.Linear;
            _audioSource.minDistance = 3f;
            _audioSource.maxDistance = 35f;
            _audioSource.volume = 0f;
            _audioSource.mute = true;
            _audioSource.clip = null;
            _audioSource.Stop();
            _audioSource.priority = 78;
            if (creatureSFX == null)
            {
                creatureSFX = _audioSource;
            }
        }

        if (_sfxAudioSource == null)
        {
            _sfxAudioSource = EnsureLocalSfxSource();
        }

        ApplyBodyCollisionState();
        EnsureScanNode();

        // The agent is tuned once: fast turning, 0.42 m radius and 2.7 m height, followed by the
        // phase-dependent speed and stopping values.
        if (_agent != null && !_agentConfigured)
        {
            _agentConfigured = true;

            _agent.angularSpeed = 720f;
            _agent.acceleration = 12f;
            _agent.radius = 0.42f;
            _agent.height = 2.7f;
            _agent.baseOffset = 0f;
            _agent.updateRotation = true;
            _agent.obstacleAvoidanceType = ObstacleAvoidanceType.MedQualityObstacleAvoidance;
            _agent.autoTraverseOffMeshLink = true;
            ApplyAgentPhaseSettings();
        }

        if (_animator != null && !_animatorParametersResolved)
        {
            // Root motion is off and culling is disabled, so the agent alone moves the body and
            // the animation keeps running when off screen.
            _animator.applyRootMotion = false;
            _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            ResolveAnimatorParameters();
        }

        _runtimeReady = _agent != null && _animator != null && _animatorParametersResolved;
    }

    private void ApplyAgentPhaseSettings()
    {
        if (_agent == null)
        {
            return;
        }

        // Examples: while chasing with a configured range of 2 m, stopping distance is max(0.35,
        // 1.5) = 1.5. Fleeing runs at max(4.6, chase speed) = 4.6. Braking is off for both, so
        // chasing and fleeing do not slow down near the goal.
        bool attacking = _phase == CultistRitualPhase.Aggro;
        bool fleeing = _phase == CultistRitualPhase.Fleeing;
        _agent.speed = attacking
            ? AnimationMatchedAggroMoveSpeed
            : (fleeing ? Mathf.Max(SeraphimFleeMoveSpeed, AnimationMatchedAggroMoveSpeed) : TravelMoveSpeed);
        _agent.stoppingDistance = attacking
            ? Mathf.Max(0.35f, ContractsBootstrap.CultistAttackRange.Value * 0.75f)
            : (fleeing ? 0.55f : 0.8f);
        _agent.autoBraking = !attacking && !fleeing;
        // Index 10 gives priority 55. Any index of 54 or more is clamped to 99.
        _agent.avoidancePriority = Mathf.Clamp(45 + _index, 0, 99);
    }

    private void ResolveAnimatorParameters()
    {
        // Before the animator is initialized the flags stay false, and EnsureRuntimeComponents
        // tries again on a later frame.
        if (!_animator.isInitialized)
        {
            return;
        }

        _animatorParametersResolved = true;
        int visualRevision = 0;
        // A flag becomes true only when the parameter exists with the expected type. A parameter
        // of the same name but another type leaves its setter switched off.
        foreach (AnimatorControllerParameter parameter in _animator.parameters)
        {
            int nameHash = parameter.nameHash;
            AnimatorControllerParameterType parameterType = parameter.type;
            if (nameHash == MoveSpeedHash)
            {
                _hasMoveSpeed = parameterType == AnimatorControllerParameterType.Float;
            }
            else if (nameHash == GaitRateHash)
            {
                _hasGaitRate = parameterType == AnimatorControllerParameterType.Float;
            }
            else if (nameHash == RunBlendHash)
            {
                _hasRunBlend = parameterType == AnimatorControllerParameterType.Float;
            }
            else if (nameHash == PrayingHash)
            {
                _hasPraying = parameterType == AnimatorControllerParameterType.Bool;
            }
            else if (nameHash == DeadHash)
            {
                _hasDead = parameterType == AnimatorControllerParameterType.Bool;
            }
            else if (nameHash == FleeingHash)
            {
                _hasFleeing = parameterType == AnimatorControllerParameterType.Bool;
            }
            else if (nameHash == AttackHash)
            {
                _hasAttack = parameterType == AnimatorControllerParameterType.Trigger;
            }
            else if (nameHash == AttackIndexHash)
            {
                _hasAttackIndex = parameterType == AnimatorControllerParameterType.Int;
            }
            else if (nameHash == AttackSpeedHash)
            {
                _hasAttackSpeed = parameterType == AnimatorControllerParameterType.Float;
            }
            else if (nameHash == DrummingHash)
            {
                _hasDrumming = parameterType == AnimatorControllerParameterType.Bool;
            }
            else if (nameHash == HitHash)
            {
                _hasHit = parameterType == AnimatorControllerParameterType.Trigger;
            }
            else if (nameHash == GlanceYawHash)
            {
                _hasGlanceYaw = parameterType == AnimatorControllerParameterType.Float;
            }
            else if (nameHash == VisualRevisionHash && parameterType == AnimatorControllerParameterType.Int)
            {
                visualRevision = parameter.defaultInt;
            }
        }

        _hasDrummingState = _animator.HasState(0, DrummingStateHash);
        _hasPrayLoopState = _animator.HasState(0, PrayLoopStateHash);

        // The knife attacks play on their own layer; without it no attack is faded out.
        _attackLayer = _animator.GetLayerIndex(AttackLayerName);
        _hasAttackNoneState = _attackLayer >= 0 && _animator.HasState(_attackLayer, AttackNoneStateHash);

        // Applied once the flags are known, so the Drumming bool, AttackSpeed and the hand prop
        // take their current values.
        ApplyDrumState();

        if (_visualRevisionLogged)
        {
            return;
        }

        _visualRevisionLogged = true;
        string message = string.Format("[MoonContracts.Cult] Congregant animator VisualRevision={0} (expected {1}).", visualRevision, ExpectedVisualRevision);
        if (visualRevision < ExpectedVisualRevision)
        {
            ContractsBootstrap.Log?.LogWarning(message);
        }
        else
        {
            ContractsBootstrap.Log?.LogInfo(message);
        }
    }

    private void EnsureScanNode()
    {
        if (_scanNode != null)
        {
            ConfigureScanNode(_scanNode);
            return;
        }

        // An existing child named ScanNode or CultistScanNode is reused and renamed. Otherwise a
        // new one is created. Either way it is placed 1.38 m up with a 1.32 by 2.47 by 1.32 m
        // trigger box.
        var existing = transform.Find("ScanNode") ?? transform.Find("CultistScanNode");
        GameObject node = existing != null ? existing.gameObject : new GameObject("ScanNode");
        node.name = "ScanNode";
        node.transform.SetParent(transform, false);
        node.transform.localPosition = new Vector3(0f, 1.38f, 0f);
        node.transform.localRotation = Quaternion.identity;
        node.transform.localScale = Vector3.one;

        try
        {
            node.tag = "DoNotSet";
        }
        catch
        {
            // The tag may be undefined; the node works without it.
        }

        BoxCollider trigger = node.GetComponent<BoxCollider>();
        if (trigger == null)
        {
            trigger = node.AddComponent<BoxCollider>();
        }

        trigger.enabled = true;
        trigger.isTrigger = true;
        trigger.center = Vector3.zero;
        trigger.size = new Vector3(1.32f, 2.47f, 1.32f);
        _scanNode = node.GetComponent<ScanNodeProperties>();
        if (_scanNode == null)
        {
            _scanNode = node.AddComponent<ScanNodeProperties>();
        }

        ConfigureScanNode(_scanNode);
    }

    private void ConfigureScanNode(ScanNodeProperties scanNode)
    {
        if (scanNode == null)
        {
            return;
        }

        scanNode.gameObject.name = "ScanNode";
        // White cultists are labelled Cult Leader and the others Cultist, with no scrap value.
        TelviVia.Experience.Scan.ScanNodePolicy.Apply(
            scanNode,
            TelviVia.Experience.Scan.ScanNodeRole.WorldBehavior,
            1,
            _role == CultistRole.White ? "Cult Leader" : "Cultist",
            "The Congregation");
        scanNode.scrapValue = 0;
    }

    /// <summary>
    /// Reuses the CultistRuntimeSFX child if it exists and reapplies its settings. The source is
    /// fully 3D, with linear falloff from 2.25 m to 42 m.
    /// </summary>
    private AudioSource EnsureLocalSfxSource()
    {
        Transform existing = transform.Find("CultistRuntimeSFX");
        GameObject child = existing != null ? existing.gameObject : new GameObject("CultistRuntimeSFX");
        if (existing == null)
        {
            child.transform.SetParent(transform, false);
        }

        child.transform.localPosition = new Vector3(0f, LocalAudioSourceHeight, 0f);

        AudioSource source = child.GetComponent<AudioSource>();
        if (source == null)
        {
            source = child.AddComponent<AudioSource>();
        }

        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = MaxAnimationMatchedAggroMoveSpeed;
        source.maxDistance = 42f;
        source.priority = 72;
        source.volume = 1f;
        source.mute = false;
        return source;
    }

    // Each cultist gets its own offset into the walk cycle, from its index and role,
    // so a group does not step in unison. The footfall clock starts at the same offset.
    private void ConfigureAnimationPhaseOffset()
    {
        // Example: index 3 with a role value of 1 gives 0.519 + 0.131 = 0.65 of the way into the
        // cycle. Index 6 with the same role wraps 1.169 to 0.169.
        _walkCycleOffset = Mathf.Repeat((_index * 0.173f) + ((int)_role * 0.131f), 1f);
        _locomotionOffsetApplied = false;
        _footfallPhase = _walkCycleOffset;
    }

    [ClientRpc]
    private void SyncStateClientRpc(int role, int phase, Vector3 ritualPoint, Vector3 ritualSpot, int index, bool aggroed, ulong targetClientId, bool dead, bool drumming, int glanceStep)
    {
        // The server already holds these values. The RPC also runs on a host, so the server
        // returns here.
        if (IsServerAuthority())
        {
            return;
        }

        // Index and role are compared before they are overwritten, because only a change to them
        // requires a new walk-cycle offset.
        bool indexed = _index != index || _role != (CultistRole)role;
        _role = (CultistRole)role;
        _phase = (CultistRitualPhase)phase;
        _ritualPoint = ritualPoint;
        _ritualSpot = ritualSpot;
        _index = index;
        _aggroed = aggroed;
        _targetClientId = targetClientId;
        _targetPlayer = FindPlayerByClientId(targetClientId);
        _drumming = drumming;
        // A dead cultist, as reported or as known locally, keeps glance step 0.
        _glanceStep = dead || isEnemyDead ? 0 : CongregantPerception.ClampGlanceStep(glanceStep);
        if (indexed)
        {
            // The walk cycle offset depends on index and role.
            ConfigureAnimationPhaseOffset();
        }

        EnsureRuntimeComponents();
        // A cultist the server reports dead is brought into its dead state here.
        if (dead && !isEnemyDead)
        {
            ApplyReplicatedDeath();
        }

        // Clients apply the same speed settings as the server, and a cultist in the Stare phase is
        // forced into its idle pose.
        ApplyAgentPhaseSettings();
        ApplyAnimationState(_phase == CultistRitualPhase.Stare);
        ApplyLocomotionCycleOffset();
    }

    /// <summary>
    /// The lighter RPC sent by SendPhaseSync. It carries phase, chase flag, target and glance step,
    /// and applies them in the same way as the full sync.
    /// </summary>
    [ClientRpc]
    private void SyncPhaseClientRpc(int phase, bool aggroed, ulong targetClientId, int glanceStep)
    {
        if (IsServerAuthority())
        {
            return;
        }

        _phase = (CultistRitualPhase)phase;
        _aggroed = aggroed;
        _targetClientId = targetClientId;
        _targetPlayer = FindPlayerByClientId(targetClientId);
        _glanceStep = isEnemyDead ? 0 : CongregantPerception.ClampGlanceStep(glanceStep);
        EnsureRuntimeComponents();
        ApplyAgentPhaseSettings();
        ApplyAnimationState(_phase == CultistRitualPhase.Stare);
        ApplyLocomotionCycleOffset();
    }

    // Starts a traveling cultist's walk loop at its own cycle offset, once.
    private void ApplyLocomotionCycleOffset()
    {
        if (_animator == null || _locomotionOffsetApplied || _phase != CultistRitualPhase.Traveling || isEnemyDead)
        {
            return;
        }

        // Playing the Idle state at the offset and updating with a zero step applies the pose at
        // once. The flag makes this happen only on the first Traveling entry after the offset was
        // configured.
        _animator.Play(IdleStateHash, 0, _walkCycleOffset);
        _animator.Update(0f);
        _locomotionOffsetApplied = true;
    }

    /// <summary>
    /// Exactly five states. Index 4 is Dead, which is the index passed to
    /// SwitchToBehaviourStateOnLocalClient in KillEnemy and ApplyReplicatedDeath.
    /// </summary>
    private void EnsureBehaviourStates()
    {
        if (enemyBehaviourStates is { Length: > 0 })
        {
            return;
        }

        enemyBehaviourStates = new[]
        {
            new EnemyBehaviourState { name = "Traveling", IsAnimTrigger = false, parameterString = string.Empty },
            new EnemyBehaviourState { name = "Ritual", IsAnimTrigger = false, parameterString = string.Empty },
            new EnemyBehaviourState { name = "Stare", IsAnimTrigger = false, parameterString = string.Empty },
            new EnemyBehaviourState { name = "Aggro", IsAnimTrigger = false, parameterString = string.Empty },
            new EnemyBehaviourState { name = "Dead", IsAnimTrigger = false, parameterString = "Dead", boolValue = true }
        };
    }

    private void ApplyAnimationState(bool forceIdlePose)
    {
        // Before the animator check, so a phase change always stops an ineligible chant.
        StopChantIfIneligible();

        if (_animator == null)
        {
            return;
        }

        // Forcing the idle pose turns prayer off, as does a chase or death.
        bool shouldPray = ShouldPrayInCurrentPhase() && !_aggroed && !isEnemyDead && !forceIdlePose;
        // Any phase other than Aggro, or death, cancels the server swing window and fades out the
        // local attack.
        if (_phase != CultistRitualPhase.Aggro || isEnemyDead)
        {
            _attackWindow.Cancel();
            CancelAttackLocal();
        }

        ApplyDrumState();
        SetBool(FleeingHash, _hasFleeing, _phase == CultistRitualPhase.Fleeing && !isEnemyDead);
        SetBool(PrayingHash, _hasPraying, shouldPray);
        SetBool(DeadHash, _hasDead, isEnemyDead);
        if (isEnemyDead)
        {
            // Stale head-turn shouldn't fight the dead clip on the animator.
            _glanceYaw = 0f;
        }

        SetFloat(GlanceYawHash, _hasGlanceYaw, _glanceYaw);
        // A forced idle pose also zeroes MoveSpeed at once, instead of waiting for the next visual
        // tick.
        if (forceIdlePose)
        {
            SetFloat(MoveSpeedHash, _hasMoveSpeed, 0f);
        }
    }

    /// <summary>
    /// All roles pray in Phase3AllPray. In Phase2RedPray only red cultists pray. A drummer never
    /// prays.
    /// </summary>
    private bool ShouldPrayInCurrentPhase()
    {
        // A drumming cultist does not pray.
        if (_drumming)
        {
            return false;
        }

        if (_phase == CultistRitualPhase.Phase3AllPray)
        {
            return true;
        }

        return _phase == CultistRitualPhase.Phase2RedPray && _role == CultistRole.Red;
    }

    /// <summary>
    /// Server-only. It decides whether the cultist wants to run, publishes that choice through the
    /// network variable, and scales agent speed with the run blend while travelling or chasing.
    /// </summary>
    private void UpdateRunIntent()
    {
        // A swing, stun, hit reaction or prayer never requests a run.
        bool inSwing = _attackWindow.IsSwinging(Time.time);
        bool movingHandled = !isEnemyDead && !_seraphimExecutionLocked
            && !IsStunned && Time.time >= _hitRecoveryUntil && !inSwing && !IsAuthoredPrayerPlaying();

        bool hasTarget = false;
        float distance = 0f;
        // While chasing, the distance is measured to the current target. While travelling it is
        // measured to the spot, and a cultist that has arrived has no target.
        if (movingHandled && _phase == CultistRitualPhase.Aggro && !IsWhiteCultist)
        {
            PlayerControllerB target = ResolveAggroTarget();
            hasTarget = target != null;
            if (hasTarget)
            {
                distance = HorizontalDistance(transform.position, target.transform.position);
            }
        }
        else if (movingHandled && _phase == CultistRitualPhase.Traveling)
        {
            hasTarget = !HasReachedRitualSpot;
            distance = HorizontalDistance(transform.position, _ritualSpot);
        }

        // The previous request is passed back in, so CongregantLocomotion.WantsRun can take the
        // current running state into account. The attack range is passed only while chasing.
        _serverRunRequested = movingHandled
            && CongregantLocomotion.WantsRun(hasTarget, distance, _serverRunRequested, _phase == CultistRitualPhase.Aggro ? ContractsBootstrap.CultistAttackRange.Value : 0f);

        // The network variable is written only on a change, so an unchanged intent causes no
        // network traffic.
        if (NetworkObject != null && NetworkObject.IsSpawned && _runRequested.Value != _serverRunRequested)
        {
            _runRequested.Value = _serverRunRequested;
        }

        if (_agent != null && _agent.enabled
            && (_phase == CultistRitualPhase.Traveling || _phase == CultistRitualPhase.Aggro))
        {
            // The agent speed follows the run blend from the walking baseline up to the run speed.
            float baseline = _phase == CultistRitualPhase.Aggro ? AnimationMatchedAggroMoveSpeed : TravelMoveSpeed;
            // Example: travelling with a run blend of 0.5 gives lerp(1.65, 3.6, 0.5) = 2.625 m/s.
            // During a swing the speed is capped at 1.65 m/s.
            float gaitCeiling = Mathf.Lerp(baseline, Mathf.Max(baseline, 3.6f), _runBlend);
            _agent.speed = inSwing ? Mathf.Min(gaitCeiling, TravelMoveSpeed) : gaitCeiling;
        }
    }

    /// <summary>
    /// Runs on every peer at most every 0.04 s. It smooths world speed into MoveSpeed, advances the
    /// run blend, steps the head glance, sets the gait rate, and drives footsteps from the result.
    /// </summary>
    private void UpdateAnimationMoveSpeed()
    {
        if (_animator == null)
        {
            return;
        }

        float speed = 0f;
        bool locomotive = _phase == CultistRitualPhase.Traveling || _phase == CultistRitualPhase.Aggro || _phase == CultistRitualPhase.Fleeing;

        // Velocity is read only from an agent that is active and moving. On clients the agent may
        // not be active, and the replicated speed below covers that case.
        if (_agent != null && _agent.enabled && _agent.isOnNavMesh && !_agent.isStopped)
        {
            speed = _agent.velocity.WithCultY(0f).magnitude;
        }

        // The server already knows the true velocity. A client takes the larger of agent velocity
        // and the speed derived from replicated positions, but only in a moving phase.
        float replicatedSpeed = IsServerAuthority() ? 0f : SampleReplicatedMoveSpeed();
        if (locomotive)
        {
            speed = Mathf.Max(speed, replicatedSpeed);
        }

        // The step is clamped to 0.001 to 0.2 s, so a long pause makes the run blend and smoothing
        // jump by at most 0.2 s worth.
        float deltaTime = Mathf.Clamp(Time.time - _lastVisualUpdateTime, 0.001f, 0.2f);
        _lastVisualUpdateTime = Time.time;
        bool requestRun = locomotive && !isEnemyDead && !_seraphimExecutionLocked
            && (IsServerAuthority() ? _serverRunRequested : _runRequested.Value);
        _runProgress = CongregantLocomotion.Advance(_runProgress, requestRun, deltaTime);
        _runBlend = CongregantLocomotion.Blend(_runProgress);
        SetFloat(RunBlendHash, _hasRunBlend, _runBlend);

        // Smooth the head turn the same way the gait is smoothed.
        _glanceYaw = CongregantPerception.StepGlanceYaw(_glanceYaw, isEnemyDead ? 0 : _glanceStep, deltaTime);
        SetFloat(GlanceYawHash, _hasGlanceYaw, _glanceYaw);
        if (!locomotive || isEnemyDead)
        {
            speed = 0f;
        }

        // Low-pass filter, so brief velocity spikes do not twitch the walk blend.
        _smoothedMoveSpeed = Mathf.Lerp(_smoothedMoveSpeed, speed, 1f - Mathf.Exp(-deltaTime / 0.12f));
        speed = _smoothedMoveSpeed;

        float animatorSpeed = 0f;
        // Below 0.05 m/s the walk blend is 0. Above 0.25 m/s it is never less than 0.78, so a slow
        // walker still plays a clearly walking pose.
        if (speed > DrummerSettleStoppingDistance)
        {
            animatorSpeed = Mathf.Clamp01(speed / VisualWalkFullBlendSpeed);
            if (speed > 0.25f)
            {
                animatorSpeed = Mathf.Max(animatorSpeed, 0.78f);
            }
        }

        SetFloat(MoveSpeedHash, _hasMoveSpeed, animatorSpeed);
        SetBool(DeadHash, _hasDead, isEnemyDead);
        float gait = UpdateAnimatorPlaybackSpeed(speed, animatorSpeed);
        UpdateFootstepAudio(animatorSpeed, deltaTime, gait);
    }

    private float SampleReplicatedMoveSpeed()
    {
        // Horizontal speed over a short ring of recent positions.
        Vector3 currentPosition = transform.position;
        float now = Time.time;

        float rawSpeed = 0f;
        if (_replicatedMoveSampleCount > 0)
        {
            // While the ring is filling, the oldest sample is at slot 0. Once full, the slot about
            // to be overwritten is the oldest.
            int oldestIndex = _replicatedMoveSampleCount < ReplicatedMoveSampleCount
                ? 0
                : _replicatedMoveSampleHead;
            float elapsed = now - _replicatedMoveSampleTimes[oldestIndex];
            if (elapsed > 0.001f)
            {
                // Speed is measured over the span of the ring. With samples every 0.04 s, that is
                // about 0.4 s of recent motion.
                rawSpeed = HorizontalDistance(currentPosition, _replicatedMoveSamplePositions[oldestIndex]) / elapsed;
            }
        }

        _replicatedMoveSamplePositions[_replicatedMoveSampleHead] = currentPosition;
        _replicatedMoveSampleTimes[_replicatedMoveSampleHead] = now;
        _replicatedMoveSampleHead = (_replicatedMoveSampleHead + 1) % ReplicatedMoveSampleCount;
        if (_replicatedMoveSampleCount < ReplicatedMoveSampleCount)
        {
            _replicatedMoveSampleCount++;
        }

        // Fleeing allows a higher ceiling than the other phases.
        float ceiling = _phase == CultistRitualPhase.Fleeing ? 5.85f : SeraphimFleeMoveSpeed;
        return Mathf.Clamp(rawSpeed, 0f, ceiling);
    }

    private float UpdateAnimatorPlaybackSpeed(float worldSpeed, float normalizedMoveSpeed)
    {
        if (_animator == null)
        {
            return 1f;
        }

        // Per-role reference speed for the walk clip; the flee clip covers more ground.
        float baseSpeed = _role == CultistRole.Black ? CongregantLocomotion.BlackWalkStrideSpeed : CongregantLocomotion.WalkStrideSpeed;
        bool fleeing = _phase == CultistRitualPhase.Fleeing;
        if (fleeing)
        {
            // Fleeing multiplies the reference stride by 1.667, so a fleeing body needs more world
            // speed for the same gait rate.
            baseSpeed *= 1.667f;
        }

        // The run cycle comes from its own clip, which has a different stride.
        float runStrideSpeed = _role == CultistRole.Black ? CongregantLocomotion.BlackRunStrideSpeed : _role == CultistRole.White ? CongregantLocomotion.WhiteRunStrideSpeed : CongregantLocomotion.RedRunStrideSpeed;
        float walkClipSeconds = fleeing ? CongregantLocomotion.FleeClipSeconds : CongregantLocomotion.WalkClipSeconds;
        float referenceSpeed = CongregantLocomotion.GaitReferenceSpeed(

            baseSpeed,
            walkClipSeconds,
            runStrideSpeed,
            _runBlend);
        // Example: moving at 3 m/s against a 1.5 m/s reference gives a gait of 2. A standing or
        // dead cultist plays at gait 1. The gait is kept within 0.65 to 3.
        float gait = normalizedMoveSpeed > 0.01f && !isEnemyDead
            ? Mathf.Clamp(worldSpeed / referenceSpeed, 0.65f, 3f)
            : 1f;

        SetFloat(GaitRateHash, _hasGaitRate, gait);
        return gait;
    }

    // Footsteps follow locomotion: while a cultist walks, runs or flees in its walk or
    // flee state, its foot clock advances with the gait rate, and each step raises an
    // audible noise and plays a footstep sound.
    private void UpdateFootstepAudio(float normalizedMoveSpeed, float delta, float gait)
    {
        // No steps are counted while dead, below the footstep threshold, or outside Traveling,
        // Aggro and Fleeing. Clearing _footstepEmitting removes the cultist from other cultists'
        // audible count.
        if (_animator == null || _sfxAudioSource == null || isEnemyDead || normalizedMoveSpeed < FootstepMoveThreshold
            || (_phase != CultistRitualPhase.Traveling && _phase != CultistRitualPhase.Aggro && _phase != CultistRitualPhase.Fleeing))
        {
            _footstepEmitting = false;
            return;
        }

        // A swing, hit or prayer that takes over layer 0 stops the footsteps, even though the body
        // may still be sliding.
        AnimatorStateInfo controllerState = _animator.GetCurrentAnimatorStateInfo(0);
        if (controllerState.shortNameHash != IdleStateHash && controllerState.shortNameHash != FleeStateHash)
        {
            _footstepEmitting = false;
            return;
        }

        _footstepEmitting = true;

        float cycleSeconds = CongregantLocomotion.CycleSeconds(
            _phase == CultistRitualPhase.Fleeing ? CongregantLocomotion.FleeClipSeconds : CongregantLocomotion.WalkClipSeconds,
            _runBlend);
        if (CongregantLocomotion.AdvanceFootfall(ref _footfallPhase, delta, cycleSeconds, gait))
        {
            PlayFootstepLocal();
        }
    }

    private void PlayFootstepLocal()
    {
        // Fleeing always counts as running. Other phases count as running once the run blend
        // reaches 0.5.
        bool running = (_phase == CultistRitualPhase.Fleeing ? 1f : _runBlend) >= RunFootstepBlendThreshold;
        // The noise is raised before the audibility cap is checked, so every stepping cultist can
        // be heard by the game's AI even when its sound is not played.
        EmitFootstepNoise(running);
        if (!IsAudibleFootstepEmitter())
        {
            return;
        }

        if (TryPlaySurfaceFootstep(running))
        {
            return;
        }

        // The bundled bank is the fallback when no surface footstep could be played.
        AudioClip[] clips = ContractAssetLoader.CultistFootstepClips;
        if (clips == null || clips.Length == 0 || _sfxAudioSource == null)
        {
            return;
        }

        int clipIndex = NextFootstepClipIndex(clips.Length);
        AudioClip clip = clipIndex >= 0 && clipIndex < clips.Length ? clips[clipIndex] : null;
        if (clip == null)
        {
            return;
        }

        float volume = running ? RunFootstepVolume : WalkFootstepVolume;
        _sfxAudioSource.pitch = Random.Range(0.93f, 1.07f);
        _sfxAudioSource.PlayOneShot(clip, volume);
        WalkieTalkie.TransmitOneShotAudio(_sfxAudioSource, clip, volume);
        _sfxAudioSource.pitch = 1f;
    }

    // Only the few stepping cultists nearest the listener play their footsteps aloud.
    private bool IsAudibleFootstepEmitter()
    {
        // Without a listener every emitter plays. Otherwise it counts the stepping cultists nearer
        // to the listener and stops once four are found.
        var round = StartOfRound.Instance;
        AudioListener listener = round != null ? round.audioListener : null;
        if (listener == null)
        {
            return true;
        }

        Vector3 listenerPosition = listener.transform.position;
        float ownDistance = (transform.position - listenerPosition).sqrMagnitude;
        int ownId = GetInstanceID();
        int nearerEmitters = 0;

        for (CongregantAI other = LocalChantActors; other != null; other = other.NextLocalChantActor)
        {
            if (other == this || !other._footstepEmitting)
            {
                continue;
            }

            float distance = (other.transform.position - listenerPosition).sqrMagnitude;
            // A cultist at exactly the same distance counts as nearer only when its instance id is
            // lower. This gives a fixed order, so two tied cultists never both yield to each
            // other.
            if (distance >= ownDistance && (distance != ownDistance || other.GetInstanceID() >= ownId))
            {
                continue;
            }

            if (++nearerEmitters >= MaxAudibleFootstepEmitters)
            {
                return false;
            }
        }

        return true;
    }

    private void EmitFootstepNoise(bool running)
    {
        if (RoundManager.Instance == null)
        {
            return;
        }

        // The noise is marked as dampened only when this cultist is inside the ship and the hangar
        // doors are closed.
        bool environmentDampened = isInsidePlayerShip && StartOfRound.Instance != null
            && StartOfRound.Instance.hangarDoorsClosed;
        RoundManager.Instance.PlayAudibleNoise(
            transform.position,
            running ? RunFootstepNoiseRange : WalkFootstepNoiseRange,
            running ? RunFootstepNoiseLoudness : WalkFootstepNoiseLoudness,
            0,
            environmentDampened,
            FootstepNoiseId);
    }

    // Picks the footstep clips of the surface under the cultist, from a downward
    // raycast matched against the game's footstep surface tags. The last surface
    // found is kept when the raycast hits nothing, and a clip is not repeated twice
    // in a row when the surface has several.
    private bool TryPlaySurfaceFootstep(bool running)
    {
        StartOfRound round = StartOfRound.Instance;
        FootstepSurface[] surfaces = round != null ? round.footstepSurfaces : null;
        if (surfaces == null || surfaces.Length == 0 || _sfxAudioSource == null)
        {
            return false;
        }

        // Casts from 1 m above the root down to 6 m, ignoring triggers. A hit whose tag matches no
        // surface leaves the previous surface index in place.
        if (Physics.Raycast(
            transform.position + Vector3.up,
            Vector3.down,
            out RaycastHit hit,
            6f,
            round.walkableSurfacesMask,
            QueryTriggerInteraction.Ignore))
        {
            for (int i = 0; i < surfaces.Length; i++)
            {
                if (hit.collider.CompareTag(surfaces[i].surfaceTag))
                {
                    _footstepSurfaceIndex = i;
                    break;
                }
            }
        }

        // The index is clamped, so a surface list shorter than the stored index still yields a
        // valid entry.
        AudioClip[] clips = surfaces[Mathf.Clamp(_footstepSurfaceIndex, 0, surfaces.Length - 1)].clips;
        if (clips == null || clips.Length == 0)
        {
            return false;
        }

        // A random start that repeats the last clip moves on by one. The scan that follows skips
        // empty slots and plays the first clip it finds.
        int start = Random.Range(0, clips.Length);
        if (start == _lastSurfaceFootstepClip && clips.Length > 1)
        {
            start = (start + 1) % clips.Length;
        }

        AudioClip picked = null;
        for (int attempt = 0; attempt < clips.Length && picked == null; attempt++)
        {
            int idx = (start + attempt) % clips.Length;
            if (clips[idx] != null)
            {
                picked = clips[idx];
                start = idx;
            }
        }

        if (picked == null)
        {
            return false;
        }

        _lastSurfaceFootstepClip = start;
        float volume = running ? RunFootstepVolume : WalkFootstepVolume;
        _sfxAudioSource.pitch = Random.Range(0.93f, 1.07f);
        _sfxAudioSource.PlayOneShot(picked, volume);
        WalkieTalkie.TransmitOneShotAudio(_sfxAudioSource, picked, volume);
        _sfxAudioSource.pitch = 1f;
        return true;
    }

    // Fisher-Yates shuffle bag, so a small clip bank does not repeat back-to-back.
    private int NextFootstepClipIndex(int clipCount)
    {
        if (clipCount <= 0)
        {
            return -1;
        }

        // The bag is rebuilt when the clip count changes or every index has been used, so each
        // clip plays once per pass through the bank.
        if (_footstepBag == null || _footstepBag.Length != clipCount || _footstepBagCursor >= _footstepBag.Length)
        {
            RefillFootstepBag(clipCount);
        }

        int index = _footstepBag[Mathf.Clamp(_footstepBagCursor, 0, _footstepBag.Length - 1)];
        _footstepBagCursor++;
        _lastFootstepClipIndex = index;
        return index;
    }

    private void RefillFootstepBag(int clipCount)
    {
        // Each position takes a random index from the not yet shuffled remainder. This gives every
        // order an equal chance.
        _footstepBag = new int[clipCount];
        for (int i = 0; i < clipCount; i++)
        {
            _footstepBag[i] = i;
        }

        for (int i = 0; i < clipCount; i++)
        {
            int j = Random.Range(i, clipCount);
            int swap = _footstepBag[i];
            _footstepBag[i] = _footstepBag[j];
            _footstepBag[j] = swap;
        }

        // A new bag must not lead with the clip that was just played.
        if (clipCount > 1 && _footstepBag[0] == _lastFootstepClipIndex)
        {
            int swap = _footstepBag[0];
            _footstepBag[0] = _footstepBag[1];
            _footstepBag[1] = swap;
        }

        _footstepBagCursor = 0;
    }

    /// <summary>
    /// The attack is played locally first. The RPC is sent only from a spawned server, and the
    /// server ignores its own copy.
    /// </summary>
    private void TriggerAttackNetworked(int attackIndex, ulong targetClientId)
    {
        TriggerAttackLocal(attackIndex, targetClientId);
        if (NetworkObject != null && NetworkObject.IsSpawned && IsServerAuthority())
        {
            TriggerAttackClientRpc(attackIndex, targetClientId);
        }
    }

    /// <summary>
    /// A stunned cultist does not start the attack animation. The impact then stays pending until
    /// the swing duration plus 0.5 s has passed.
    /// </summary>
    private void TriggerAttackLocal(int attackIndex, ulong targetClientId)
    {
        if (_animator == null || IsStunned)
        {
            return;
        }

        SetInteger(AttackIndexHash, _hasAttackIndex, attackIndex);
        SetTrigger(AttackHash, _hasAttack);

        _pendingImpactIndex = attackIndex;
        _pendingImpactTarget = targetClientId;
        _pendingImpactArmed = false;
        _pendingImpactUntil = Time.time + CongregantAttackWindow.DurationSeconds(attackIndex) + 0.5f;
    }

    // Fade an interrupted strike into NONE: cutting only the trigger would leave the
    // rest of the clip playing.
    private void CancelAttackLocal()
    {
        // The pending impact is always cleared. The fade to the None state runs only while a knife
        // state is playing on the attack layer.
        _pendingImpactIndex = -1;
        if (_animator == null || !_hasAttack)
        {
            return;
        }

        _animator.ResetTrigger(AttackHash);
        if (!_hasAttackNoneState)
        {
            return;
        }

        int shortHash = _animator.GetCurrentAnimatorStateInfo(_attackLayer).shortNameHash;
        if (shortHash == KnifeInwardStateHash || shortHash == KnifeOutwardStateHash)
        {
            _animator.CrossFadeInFixedTime(AttackNoneStateHash, AttackCancelFadeSeconds, _attackLayer);
        }
    }

    /// <summary>
    /// Each peer checks its own attack layer. The impact is armed while the knife clip is before
    /// its contact point and plays once after that point, but only if the swing was armed, is still
    /// a chase, and the target is in reach.
    /// </summary>
    private void UpdateAttackImpactAudio()
    {
        if (_pendingImpactIndex < 0)
        {
            return;
        }

        if (_animator == null || _attackLayer < 0 || isEnemyDead || Time.time > _pendingImpactUntil)
        {
            _pendingImpactIndex = -1;
            return;
        }

        // The knife clips play on the Attack layer.
        int triggeredState = _pendingImpactIndex == 1 ? KnifeOutwardStateHash : KnifeInwardStateHash;
        AnimatorStateInfo layerState = _animator.GetCurrentAnimatorStateInfo(_attackLayer);
        // While the layer is blending into the knife clip, the next state is used, so the impact
        // can be armed from the first frames of the blend.
        if (layerState.shortNameHash != triggeredState && _animator.IsInTransition(_attackLayer))
        {
            layerState = _animator.GetNextAnimatorStateInfo(_attackLayer);
        }

        if (layerState.shortNameHash != triggeredState)
        {
            return;
        }

        // Before the contact point the impact is armed; past it, it resolves once.
        if (layerState.normalizedTime < CongregantAttackWindow.ContactNormalizedTime(_pendingImpactIndex))
        {
            _pendingImpactArmed = true;
            return;
        }

        bool landed = _pendingImpactArmed
            && !IsStunned
            && _phase == CultistRitualPhase.Aggro
            && IsVictimInReach(FindPlayerByClientId(_pendingImpactTarget));

        // The impact is resolved exactly once, played or not, and is then cleared.
        _pendingImpactIndex = -1;
        if (landed)
        {
            PlayAttackImpactLocal();
        }
    }

    // A random knife hit, played only for a swing that lands.
    private static AudioClip AttackImpactClip => CongregationPropsAssets.RandomHit();

    private void PlayAttackImpactLocal()
    {
        if (_sfxAudioSource == null)
        {
            _sfxAudioSource = EnsureLocalSfxSource();
        }

        AudioClip clip = AttackImpactClip;
        if (clip == null || _sfxAudioSource == null)
        {
            return;
        }

        _sfxAudioSource.pitch = Random.Range(0.97f, 1.04f);
        _sfxAudioSource.PlayOneShot(clip, AttackImpactVolume);
        _sfxAudioSource.pitch = 1f;
    }

    [ClientRpc]
    private void TriggerAttackClientRpc(int attackIndex, ulong targetClientId)
    {
        if (IsServerAuthority())
        {
            return;
        }

        // Clients start the same animation and the same pending impact that the server started.
        TriggerAttackLocal(attackIndex, targetClientId);
    }

    private void TriggerHitLocal()
    {
        if (_animator == null || IsStunned)
        {
            return;
        }

        // No hit flinch while praying or fleeing.
        if (ShouldPrayInCurrentPhase() || IsAuthoredPrayerPlaying() || _phase == CultistRitualPhase.Fleeing)
        {
            return;
        }

        // A hit only ever extends the hold. A second hit 0.3 s after the first pushes the end to
        // 0.8 s after the second.
        _hitRecoveryUntil = Mathf.Max(_hitRecoveryUntil, Time.time + 0.80f);
        SetTrigger(HitHash, _hasHit);
    }

    /// <summary>
    /// Runs every frame while dead on every peer, so the collider, chant, swing, agent and Dead
    /// bool stay in their dead state.
    /// </summary>
    private void HandleDeadState()
    {
        ApplyBodyCollisionState();
        StopChantIfIneligible();
        _attackWindow.Cancel();
        StopAgentMotion();
        SetBool(DeadHash, _hasDead, true);
    }

    private void ClearGlanceOnDeath()
    {
        _glanceStep = 0;
        _sentGlanceStep = 0;
        _glancePlayer = null;
        _glanceYaw = 0f;
        SetFloat(GlanceYawHash, _hasGlanceYaw, 0f);
    }

    /// <summary>
    /// Client-side death from the sync RPC. It sets both dead flags, so a later KillEnemy call does
    /// nothing. It also switches off the scan trigger and the agent.
    /// </summary>
    private void ApplyReplicatedDeath()
    {
        isEnemyDead = true;
        _deadHandled = true;
        _seraphimExecutionLocked = false;
        ClearGlanceOnDeath();

        // Behaviour state 4 is Dead, as in KillEnemy.
        SwitchToBehaviourStateOnLocalClient(4);
        if (_scanNode != null)
        {
            Collider collider = _scanNode.GetComponent<Collider>();
            if (collider != null)
            {
                collider.enabled = false;
            }
        }

        if (_agent != null)
        {
            _agent.enabled = false;
        }

        HandleDeadState();

        // Loot is dropped only by the server's own KillEnemy; here the prop is just hidden.
        RefreshHandProp();
    }

    /// <summary>
    /// The interval is the earliest time of the next send. For example, 0.16 s while chasing limits
    /// the re-targeting to about six times a second. The destination is first sampled onto NavMesh
    /// within 8 m.
    /// </summary>
    private void SetDestinationThrottled(Vector3 destination, float interval)
    {
        if (_agent == null || !_agent.enabled || !_agent.isOnNavMesh || Time.time < _nextDestinationTime)
        {
            return;
        }

        _nextDestinationTime = Time.time + Mathf.Max(0.02f, interval);
        _agent.isStopped = false;
        _agent.SetDestination(ResolveNavMeshPosition(destination));
    }

    private bool ReachedDestination(float distance)
    {
        if (_agent == null || !_agent.enabled || !_agent.isOnNavMesh)
        {
            return false;
        }

        // While a path is still being computed, the remaining distance does not count as reached.
        if (_agent.pathPending)
        {
            return false;
        }

        return _agent.remainingDistance <= distance;
    }

    private void StopAgentMotion()
    {
        if (_agent == null || !_agent.enabled || !_agent.isOnNavMesh)
        {
            return;
        }

        _agent.isStopped = true;
        // The path is cleared only when one exists or is pending, so a repeated stop does not
        // trigger needless agent calls.
        if (_agent.hasPath || _agent.pathPending)
        {
            _agent.ResetPath();
        }
    }

    private void EnsureOnNavMesh()
    {
        if (_agent == null || !_agent.enabled || _agent.isOnNavMesh)
        {
            return;
        }

        SnapToNavMesh(transform.position, 8f);
    }

    private void SnapToNavMesh(Vector3 origin, float maxDistance)
    {
        if (_agent == null || !_agent.enabled)
        {
            return;
        }

        if (TrySampleNavMesh(origin, maxDistance, out Vector3 position))
        {
            _agent.Warp(position);
        }
    }

    /// <summary>
    /// On failure the origin comes back unchanged, so callers that ignore the result still get a
    /// usable point.
    /// </summary>
    private static bool TrySampleNavMesh(Vector3 origin, float maxDistance, out Vector3 position)
    {
        if (NavMesh.SamplePosition(origin, out NavMeshHit hit, maxDistance, NavMesh.AllAreas))
        {
            position = hit.position;
            return true;
        }

        position = origin;
        return false;
    }

    private static Vector3 ResolveNavMeshPosition(Vector3 origin, float maxDistance = 8f)
    {
        TrySampleNavMesh(origin, maxDistance, out Vector3 position);
        return position;
    }

    private void FaceTargetInstant(PlayerControllerB target)
    {
        if (target == null)
        {
            return;
        }

        FacePosition(GetPlayerAimPoint(target), instant: true);
    }

    /// <summary>
    /// A target within 0.1 m horizontally is ignored, because its direction would be unreliable. A
    /// turn that is not instant is limited to 360 degrees per second.
    /// </summary>
    private void FacePosition(Vector3 target, bool instant)
    {
        Vector3 direction = (target - transform.position).WithCultY(0f);
        if (direction.sqrMagnitude < 0.01f)
        {
            return;
        }

        Quaternion rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
        transform.rotation = instant
            ? rotation
            : Quaternion.RotateTowards(transform.rotation, rotation, 360f * Time.deltaTime);
    }

    // The body collider is on unless the cultist is dead, in the Phase4Demon pose or
    // locked in a Seraphim execution.
    private void ApplyBodyCollisionState()
    {
        if (_bodyCollider == null)
        {
            _bodyCollider = CongregantCollision.Ensure(this);
        }

        if (_bodyCollider == null)
        {
            return;
        }

        // Collision is recomputed from the current state each call and written only on a change.
        bool collisionEnabled = !isEnemyDead
            && _phase != CultistRitualPhase.Phase4Demon
            && !_seraphimExecutionLocked;
        if (_bodyCollider.enabled != collisionEnabled)
        {
            _bodyCollider.enabled = collisionEnabled;
        }
    }

    /// <summary>
    /// The setters write nothing when the parameter is absent, so an animator without a given
    /// parameter receives no warnings from these calls.
    /// </summary>
    private void SetBool(int hash, bool present, bool value)
    {
        if (present && _animator != null)
        {
            _animator.SetBool(hash, value);
        }
    }

    private void SetFloat(int hash, bool present, float value)
    {
        if (present && _animator != null)
        {
            _animator.SetFloat(hash, value);
        }
    }

    private void SetInteger(int hash, bool present, int value)
    {
        if (present && _animator != null)
        {
            _animator.SetInteger(hash, value);
        }
    }

    private void SetTrigger(int hash, bool present)
    {
        if (!present || _animator == null)
        {
            return;
        }

        // Clearing the trigger first means a repeated call leaves exactly one pending trigger.
        _animator.ResetTrigger(hash);
        _animator.SetTrigger(hash);
    }

    private bool IsServerAuthority()
    {
        // With no network manager the game is treated as offline, and this instance acts as the
        // server.
        if (NetworkManager.Singleton == null)
        {
            return true;
        }

        return NetworkManager.Singleton.IsServer || IsServer;
    }

    // Only the server decides on damage; the victim's owning client applies it
    // through a client RPC, since DamagePlayer has to run on the owner.
    private void ApplyAuthoritativePlayerDamage(PlayerControllerB victim, int damage, CauseOfDeath causeOfDeath)
    {
        // The server decides every hit. The damage is sent with a new serial, and the victim's
        // owning client applies it on receipt.
        if (victim == null || damage <= 0 || victim.isPlayerDead || !victim.isPlayerControlled)
        {
            return;
        }

        if (!IsServerAuthority())
        {
            return;
        }

        // Before the object is spawned, no RPC can be sent, so damage is applied directly when the
        // victim is owned on this machine.
        if (NetworkObject == null || !NetworkObject.IsSpawned)
        {
            if (victim.IsOwner)
            {
                victim.DamagePlayer(damage, true, true, causeOfDeath, 0, false, default);
            }

            return;
        }

        ApplyAuthoritativePlayerDamageClientRpc(victim.actualClientId, damage, (int)causeOfDeath, ++_playerDamageSerial);
    }

    // Runs on every client; only the victim's owner applies the damage, once per serial.
    [ClientRpc]
    private void ApplyAuthoritativePlayerDamageClientRpc(ulong victimClientId, int damage, int causeOfDeath, int serial)
    {
        // Serials only rise, so a serial equal to or below the last one applied is ignored.
        if (serial <= _lastAppliedPlayerDamageSerial)
        {
            return;
        }

        _lastAppliedPlayerDamageSerial = serial;

        PlayerControllerB victim = FindPlayerByClientId(victimClientId);
        if (victim == null || victim.isPlayerDead || !victim.isPlayerControlled || !victim.IsOwner)
        {
            return;
        }

        victim.DamagePlayer(damage, true, true, (CauseOfDeath)causeOfDeath, 0, false, default);
    }

    /// <summary>
    /// A linear search of the round's player scripts. It returns null when no round is running or
    /// no player matches.
    /// </summary>
    private static PlayerControllerB FindPlayerByClientId(ulong clientId)
    {
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null)
        {
            return null;
        }

        foreach (PlayerControllerB player in players)
        {
            if (player != null && player.actualClientId == clientId)
            {
                return player;
            }
        }

        return null;
    }

    /// <summary>
    /// Aims at the player's camera when one exists, otherwise 1.5 m above the player's feet, and at
    /// the world origin for a null player.
    /// </summary>
    internal static Vector3 GetPlayerAimPoint(PlayerControllerB player)
    {
        if (player?.gameplayCamera != null)
        {
            return player.gameplayCamera.transform.position;
        }

        return player != null ? player.transform.position + (Vector3.up * ChestHeight) : Vector3.zero;
    }

    /// <summary>
    /// Depth-first search that includes the root itself. It returns the first match, or null.
    /// </summary>
    private static Transform FindDescendant(Transform root, string name)
    {
        if (root.name == name)
        {
            return root;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindDescendant(root.GetChild(i), name);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Ignores height, so slopes and stairs do not affect arrival, presence or the stuck checks.
    /// </summary>
    private static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return Mathf.Sqrt((dx * dx) + (dz * dz));
    }

}
