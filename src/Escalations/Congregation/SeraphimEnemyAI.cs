/*
 * Drives a large flying enemy that rises out of the ground at a ritual point, hovers above it, and
 * executes either queued cultists or nearby players with a timed beam. The server owns movement,
 * target choice and the attack coroutines. It reaches other machines through client RPCs that
 * carry animation ids, beam targets and kill serials. Clients rebuild the rise from the shared
 * network start time, so every machine poses it at the same progress. Each frame, Update advances
 * the rise, aura, lights, scan header and locked animation, then LateUpdate applies the rise root
 * correction, eye aim and beam line on top of the animator pose. InitializeServer has to run
 * before SyncInitialState or ResendStateToClient send anything, because both return early until
 * _initialized is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Core.Compat;
using TelviVia.Experience.Scan;
using Random = UnityEngine.Random;

namespace TelviVia.Escalations.Congregation;

public sealed class SeraphimEnemyAI : EnemyAI
{
    /// <summary>
    /// Animation ids sent over the network instead of state names. GetAnimationState maps each id
    /// to a controller state. Ids 1, 2 and 4 are the looping ones, and 0 may only play during the
    /// rise.
    /// </summary>
    private const int AnimAwakening = 0;
    private const int AnimIdle = 1;
    private const int AnimIdleFast = 2;
    private const int AnimAttackStart = 3;
    private const int AnimAttackLoop = 4;
    private const int AnimAttackEnd = 5;
    /// <summary>
    /// Gap between the attack-start cue and the beam loop. The target is checked again once it has
    /// passed, and the attack is dropped if the target has moved out of range.
    /// </summary>
    private const float AttackStartLeadSeconds = 0.55f;
    /// <summary>
    /// Cross-fade length from the awakening pose into the first idle. It also sets the timing of
    /// the root-correction blend: that blend holds at zero for one handoff after the rise ends and
    /// fades in over the next one.
    /// </summary>
    private const float RiseHandoffSeconds = 0.30f;
    /// <summary>
    /// Pause after the attack-end animation before an idle is chosen. Multiplied by the scale, it
    /// also widens the player attack start range (see ResolvePlayerAttackStartRange).
    /// </summary>
    private const float AttackEndSettleSeconds = 0.85f;
    /// <summary>
    /// Time the beam holds its target before the impact. A cultist is lifted ExecutionLiftMeters
    /// over this span, and a player is lifted locally at 8 / 3, about 2.67 m/s.
    /// </summary>
    private const float ExecutionHoldSeconds = 3f;
    /// <summary>
    /// The impact sound is sent this long before the explosion and the kill. The target is checked
    /// once more after the wait.
    /// </summary>
    private const float ExecutionImpactLeadSeconds = 0.12f;
    // How long retargeting of a player under execution stays suppressed.
    private const float PendingExecutionSuppressSeconds = 4f;
    /// <summary>
    /// Length of each of the two confirmation windows in ConfirmExecutionKill. Both together take
    /// 3.5 s, which fits inside the 4 s suppression window.
    /// </summary>
    private const float ExecutionConfirmSeconds = 1.75f;
    /// <summary>
    /// Height a cultist is raised over the beam hold, measured from its position when the hold
    /// began.
    /// </summary>
    private const float ExecutionLiftMeters = 8f;
    /// <summary>
    /// Cooldown after a cultist execution. It is much shorter than the configured player cooldown,
    /// so queued cultists can be executed in quick succession.
    /// </summary>
    private const float CultistExecutionCooldownSeconds = 0.9f;
    /// <summary>
    /// Base beam width. UpdateBeamVisual adds a sine of amplitude BeamPulseWidth, so the width
    /// swings between 0.22 and 0.46.
    /// </summary>
    private const float BeamWidth = 0.34f;
    private const float BeamPulseWidth = 0.12f;
    /// <summary>
    /// Lifetimes handed to SeraphimEffectDriver for the execution explosion and the blood burst.
    /// The driver fades their lights and destroys them after this time.
    /// </summary>
    private const float HolyEffectLifetimeSeconds = 4.25f;
    private const float BloodEffectLifetimeSeconds = 5.5f;
    /// <summary>
    /// The configured scale is multiplied by this before clamping. A setting of 3 gives a visual
    /// scale of 12.
    /// </summary>
    private const float VisualScaleMultiplier = 4f;
    private const float HoverHeightMultiplier = 1.15f;
    /// <summary>
    /// Flight speeds in metres per second: a faster chase toward a target, and a slower return to
    /// the idle drift around the ritual point.
    /// </summary>
    private const float FlyingChaseSpeed = 9.5f;
    private const float FlyingReturnSpeed = 4.5f;
    /// <summary>
    /// Half-width of the idle drift pattern around the ritual point. Separate sine and cosine rates
    /// on X and Z keep the path from closing quickly.
    /// </summary>
    private const float IdleDriftRadius = 5.25f;
    private const float HoverBobMeters = 1.10f;
    /// <summary>
    /// Ground probes start 160 m above the sampled point and reach 360 m down, so they find ground
    /// up to 200 m below it.
    /// </summary>
    private const float FlightGroundProbeHeight = 160f;
    private const float FlightGroundProbeDistance = 360f;

    // Visibility-aura tuning: three thin LineRenderer rings spinning around the Seraphim.
    private const int AuraRingSegments = 96;
    /// <summary>
    /// Ring line width and the emission multiplier applied to the shared aura colour in its
    /// material.
    /// </summary>
    private const float AuraRingWidth = 0.04f;
    private const float AuraRingEmission = 1.1f;

    /// <summary>
    /// Age limit for a cached ground probe, and the horizontal distance within which a cached probe
    /// is reused instead of casting again.
    /// </summary>
    private const float FlightGroundProbeIntervalSeconds = 0.1f;
    private const float FlightGroundProbeReuseRadius = 2f;
    /// <summary>
    /// Top vertical speed when terrain clearance pushes the body upward during a move. This turns a
    /// sudden ridge into a climb rather than a jump.
    /// </summary>
    private const float FlightClearanceClimbSpeed = 12f;
    /// <summary>
    /// Distance bands for the rise-start shake: under 35 m small, 35 to 90 m long, 90 to 160 m big,
    /// and nothing beyond. RiseShakeLongMeters is also reused as the upper clamp in
    /// ResolveHoverHeight.
    /// </summary>
    private const float RiseShakeBigMeters = 35f;
    private const float RiseShakeLongMeters = 90f;
    private const float RiseShakeSmallMeters = 160f;
    /// <summary>
    /// Longest dust particle lifetime. It is added to the emit time when the dust object's destroy
    /// time is set.
    /// </summary>
    private const float RiseDustMaxLifetimeSeconds = 4.2f;
    /// <summary>
    /// Health restored by InitializeServer. Start keeps whichever value is larger.
    /// </summary>
    private const int SeraphimHealth = 18;
    /// <summary>
    /// Beam target kinds. For a player the id is the client id; for a cultist it is the network
    /// object id.
    /// </summary>
    private const int BeamTargetKindPlayer = 0;
    private const int BeamTargetKindCultist = 1;
    /// <summary>
    /// Number of characters in the scrambled scan header.
    /// </summary>
    private const int ScanHeaderLength = 12;

    private NavMeshAgent _agent;
    private Animator _animator;
    private AudioSource _voiceSource;
    private AudioSource _beamSource;
    private AudioSource _chantSource;
    private AudioSource _executionImpactSource;
    private LineRenderer _beamLine;
    /// <summary>
    /// Static materials, gradients and ring point arrays, built once and shared by every instance.
    /// The materials are created with DontUnloadUnusedAsset.
    /// </summary>
    private static Material _sharedBeamMaterial;
    private static Gradient _sharedBeamGradient;
    private static Material _sharedAuraMaterial;
    private static Gradient _sharedAuraGradient;
    private static Vector3[] _auraRingPointsXY;
    private static Vector3[] _auraRingPointsXZ;
    private static Vector3[] _auraRingPointsYZ;
    // Shared particle material for the rise-dust rings (null when no such asset is found).
    private static Material _riseDustMaterial;
    /// <summary>
    /// Root of the three spinning aura rings. Null until EnsureVisibilityAura builds it.
    /// </summary>
    private Transform _visibilityAuraRoot;
    /// <summary>
    /// Set by PlayAnimationLocal for the awakening and the first moments of the initial idle.
    /// Cleared by ApplyRiseRootCorrection once its handoff blend is finished.
    /// </summary>
    private bool _riseRootCorrectionActive;
    private ScanNodeProperties _scanNode;
    private Light _passiveLight;
    private Light _riseLight;
    private GameObject _riseEffectObject;
    private GameObject _riseDustObject;
    private GameObject _beamImpactEffect;
    private GameObject _lastExplosionEffect;
    private GameObject _lastBloodEffect;
    /// <summary>
    /// Current targets on the server. UpdateServerTargeting clears the player whenever it picks a
    /// cultist, so a cultist target takes precedence.
    /// </summary>
    private PlayerControllerB _targetPlayer;
    private CongregantAI _targetCultist;
    /// <summary>
    /// Non-null while an attack coroutine runs. While it is set, no new attack starts and movement
    /// only turns toward the target. Every exit path of both routines sets it back to null.
    /// </summary>
    private Coroutine _attackRoutine;
    /// <summary>
    /// Ritual anchor and rise timing. The same values are sent to clients so their rise curve
    /// matches the server's.
    /// </summary>
    private Vector3 _ritualPoint;
    private Quaternion _ritualRotation = Quaternion.identity;
    private Vector3 _riseStartPosition;
    private Vector3 _hoverBasePosition;
    private double _riseStartNetworkTime;
    /// <summary>
    /// Defaults, overwritten by InitializeServer on the server or by InitializeClientRpc on
    /// clients.
    /// </summary>
    private float _scale = 3f;
    private float _hoverHeight = 20f;
    private float _riseDuration = 4.5f;
    /// <summary>
    /// Time.time deadlines for the next target search, the next allowed attack and the next
    /// periodic voice line.
    /// </summary>
    private float _nextSearchTime;
    private float _nextAttackReadyTime;
    private float _nextVoiceTime;
    /// <summary>
    /// Random phase offset for the bob, the drift, the aura spin and the light pulse. It is
    /// assigned only in InitializeServer, so on other machines it stays 0.
    /// </summary>
    private float _hoverSeed;
    /// <summary>
    /// Last scan header tick that was applied. int.MinValue makes the first tick always count as
    /// new.
    /// </summary>
    private int _scanHeaderTick = int.MinValue;
    /// <summary>
    /// The animation the animator is forced to keep, cached as state name, id, name hashes, loop
    /// flag, the frame it was requested on and its start time in network time.
    /// </summary>
    private string _lockedAnimationState = string.Empty;
    private int _lockedAnimationId = -1;
    private int _lockedAnimationShortHash;
    private int _lockedAnimationFullHash;
    private bool _lockedAnimationLoops;
    private int _lockedAnimationRequestedFrame = -1;
    private double _lockedAnimationStartedAt;
    /// <summary>
    /// Clip lengths by clip name, cached per controller the first time a length is asked for.
    /// </summary>
    private readonly Dictionary<RuntimeAnimatorController, Dictionary<string, float>> _clipLengthsByController = new();
    /// <summary>
    /// One cached ground raycast: where and when it was cast, whether it hit, and the ground height
    /// it found.
    /// </summary>
    private struct GroundProbeSample
    {
        public bool Valid;
        public float Time;
        public float X;
        public float Z;
        public bool Hit;
        public float GroundY;
    }
    /// <summary>
    /// Two-slot ring buffer of recent probes. Each new probe overwrites the older slot.
    /// </summary>
    private readonly GroundProbeSample[] _groundProbeSamples = new GroundProbeSample[2];
    private int _groundProbeNextSlot;
    /// <summary>
    /// Raycast layer mask, resolved once and shared by all instances.
    /// </summary>
    private static int _groundProbeMask;
    private static bool _groundProbeMaskResolved;
    /// <summary>
    /// Set once a position sync from the server has arrived. Before that, clients take the landing
    /// point as serverPosition.
    /// </summary>
    private bool _serverPositionSynced;
    private bool _compositeVisualPrepared;
    private bool _visualMissingLogged;
    private bool _collisionPrepared;
    private float _scanNodeConfiguredScale = -1f;
    private bool _deadHandled;
    /// <summary>
    /// Makes sure a failure during component setup is logged only once per instance.
    /// </summary>
    private bool _runtimeComponentFailureLogged;
    /// <summary>
    /// Player target identity kept as a client id, so ResolveCurrentTarget can find the player
    /// object again.
    /// </summary>
    private ulong _targetClientId;
    private int _playerKillSerial;
    /// <summary>
    /// Kill serials. The server pre-increments _playerKillSerial for each kill RPC, and clients
    /// ignore any serial that is not above the last one they applied.
    /// </summary>
    private int _lastAppliedPlayerKillSerial;
    /// <summary>
    /// Suppression of retargeting for a player whose execution has been sent but not yet confirmed.
    /// It expires at _pendingExecutionExpiry.
    /// </summary>
    private ulong _pendingExecutionClientId;
    private bool _hasPendingExecution;
    private float _pendingExecutionExpiry;
    /// <summary>
    /// Beam target shared with clients. It uses the same kind and id convention as the aim target.
    /// </summary>
    private ulong _beamTargetId;
    private int _beamTargetKind;
    private bool _initialized;
    /// <summary>
    /// True from initialization until rise progress reaches 1. While it is set, flight, attacks and
    /// probe caching are held back.
    /// </summary>
    private bool _rising;
    private bool _beamActive;
    private bool _hasTargetClientId;

    // Rise-effect steps slower than this are reported in the log.
    private const double SummonStepWarnMilliseconds = 10d;

    // Rise-visual objects built ahead of the summon; adopted by the next Seraphim that rises.
    private static GameObject _pooledRiseEffect;
    private static GameObject _pooledRiseDust;
    /// <summary>
    /// Radius and emit time the pooled dust was built with. AdoptPrewarmedRiseEffects compares them
    /// before reusing the dust.
    /// </summary>
    private static float _pooledRiseDustRadius;
    private static float _pooledRiseDustEmitSeconds;
    // True once this instance has adopted a prewarmed object.
    private bool _riseEffectAdopted;
    /// <summary>
    /// Cleared by the matching Play*Local call once the adopted object has been shown, so a later
    /// call builds a fresh one.
    /// </summary>
    private bool _riseDustAdopted;
    // Set when the visual was prepared while inactive: the animators are rebound once on first show.
    private bool _visualAnimatorRebindPending;

    // Main eye bone under the visual's animator.
    private const string MainEyeBonePath = "Ophanim/Root/Ophaim_main_eye/Main_eye";

    /// <summary>
    /// Main eye bone. While it is null, eye aim is skipped, the root is not turned 180 degrees and
    /// the beam starts above the root.
    /// </summary>
    private Transform _eyeBone;
    // Target aim envelope.
    private int _aimTargetKind;
    private ulong _aimTargetId;
    private bool _hasAimTarget;
    // Eye channel runtime state.
    private SeraphimEyeAimMode _eyeAimMode;
    /// <summary>
    /// Current eye gaze as a world direction, kept from frame to frame so SeraphimEyeAim.Advance
    /// can move it smoothly.
    /// </summary>
    private Vector3 _eyeGaze;
    private bool _eyeGazeValid;
    /// <summary>
    /// Filtered velocity of the root, estimated from its position change each frame.
    /// </summary>
    private SeraphimEyeVector _eyeTravelVelocity;
    private Vector3 _eyeLastRootPosition;
    private bool _eyeHasRootPosition;
    // Writeback guard: the rotation the driver wrote last LateUpdate.
    private Quaternion _eyeAuthoredLocalRotation;
    private Quaternion _eyeWrittenLocalRotation;
    private bool _eyeRotationWritten;

    /// <summary>
    /// Total point count of the three rings, reported to the frame cost window on each aura tick.
    /// </summary>
    private int _auraSegmentCount;
    /// <summary>
    /// Set once the authored renderer bounds have been put back after the rise.
    /// </summary>
    private bool _rendererBoundsTightened;
    /// <summary>
    /// Cache for the last cultist lookup by network object id. The scanned flag allows only one
    /// scene-wide search per id.
    /// </summary>
    private ulong _beamCultistLookupId;
    private CongregantAI _beamCultistLookup;
    private bool _beamCultistScanned;
    /// <summary>
    /// Queue of rise effect stages. Each stage runs on its own frame, and any stages left when the
    /// rise finishes are flushed together.
    /// </summary>
    private readonly RiseEffectSchedule _riseEffectSchedule = new RiseEffectSchedule();
    private readonly SeraphimFrameCostWindow _frameCost = new SeraphimFrameCostWindow(System.Diagnostics.Stopwatch.Frequency);
    /// <summary>
    /// Scratch list reused by the light queries. It is cleared after every use, so no caller sees
    /// stale entries.
    /// </summary>
    private readonly List<Light> _lightScratch = new List<Light>();
    /// <summary>
    /// Lights created for effects outside this hierarchy that this instance is responsible for.
    /// Destroyed entries are pruned lazily.
    /// </summary>
    private readonly List<Light> _transientLights = new List<Light>();
    private readonly LineRenderer[] _auraRings = new LineRenderer[3];
    /// <summary>
    /// Parallel arrays: model renderers, their authored local bounds, and whether bounds were
    /// captured (skinned renderers only).
    /// </summary>
    private Renderer[] _modelRenderers = Array.Empty<Renderer>();
    private Bounds[] _authoredRendererBounds = Array.Empty<Bounds>();
    private bool[] _authoredRendererBoundsCaptured = Array.Empty<bool>();
    /// <summary>
    /// Time of the last aura tick. It is reset to negative infinity when the aura root is built.
    /// </summary>
    private float _auraTickTime = float.NegativeInfinity;
    private bool _auraVisible = true;
    private float _lightPulseTickTime = float.NegativeInfinity;

    private static readonly Color AuraRingColor = new Color(0.55f, 0.46f, 0.26f, 1f);
    /// <summary>
    /// Static buffer that FinishRise passes to FlushRemaining, which returns how many stages it
    /// wrote. It holds at most three stages.
    /// </summary>
    private static readonly SeraphimRiseEffectStage[] RiseEffectFlushBuffer = new SeraphimRiseEffectStage[3];
    /// <summary>
    /// The eye's authored forward axis in bone space, turned into a Unity vector once.
    /// </summary>
    private static readonly Vector3 MainEyeLocalGaze = new Vector3(
        SeraphimEyeAim.MainEyeLocalGazeAxis.X,
        SeraphimEyeAim.MainEyeLocalGazeAxis.Y,
        SeraphimEyeAim.MainEyeLocalGazeAxis.Z);

    internal static float ResolveVisualScale()
    {
        // Config value (default 3) clamped to 1..8, times 4, then clamped to 8..18. For example, 3
        // gives 12, 1 gives 4 which is raised to 8, and 5 gives 20 which is capped at 18.
        return Mathf.Clamp(Mathf.Clamp(ContractsBootstrap.CultSeraphimScale != null ? ContractsBootstrap.CultSeraphimScale.Value : 3f, 1f, 8f) * VisualScaleMultiplier, 8f, 18f);
    }

    internal static float ResolveHoverHeight()
    {
        // Config value (default 20) times 1.15, clamped to 9..90. The default gives 23 m.
        return Mathf.Clamp((ContractsBootstrap.CultSeraphimHoverHeight != null ? ContractsBootstrap.CultSeraphimHoverHeight.Value : 20f) * HoverHeightMultiplier, 9f, RiseShakeLongMeters);
    }

    private static float ResolveAcquisitionRange()
    {
        // Range for acquiring targets: the configured value (default 170), never below 20 m.
        return Mathf.Max(20f, ContractsBootstrap.CultSeraphimBeamRange != null ? ContractsBootstrap.CultSeraphimBeamRange.Value : 170f);
    }

    private static float ResolveAttackRange()
    {
        // Config value (default 42) clamped between 8 and the smaller of 42 and the acquisition
        // range. It can never exceed 42 m.
        return Mathf.Clamp(ContractsBootstrap.CultSeraphimAttackRange != null ? ContractsBootstrap.CultSeraphimAttackRange.Value : 42f, 8f, Mathf.Min(42f, ResolveAcquisitionRange()));
    }

    private float ResolvePlayerAttackStartRange()
    {
        // Start range is the attack range plus a band of scale × 0.85, with the band clamped to
        // 8..20, the sum capped at 64, and the result capped by the acquisition range. Scale 12
        // with range 42 gives a band of 10.2, so 52.2 m.
        float attackRange = ResolveAttackRange();
        float targetReadyBand = Mathf.Clamp(_scale * AttackEndSettleSeconds, 8f, 20f);
        return Mathf.Min(ResolveAcquisitionRange(), Mathf.Max(attackRange, Mathf.Min(64f, attackRange + targetReadyBand)));
    }

    private float ResolvePlayerAttackContinueRange()
    {
        // Slack of scale × 0.45 clamped to 6..14 is added to the start range, so a target already
        // being attacked can drift a little farther. Scale 12 gives 5.4, raised to 6, so 58.2 m.
        float rangeSlack = Mathf.Clamp(_scale * 0.45f, 6f, 14f);
        return Mathf.Min(ResolveAcquisitionRange(), ResolvePlayerAttackStartRange() + rangeSlack);
    }

    internal void InitializeServer(Vector3 ritualPoint, Quaternion ritualRotation)
    {
        // Resets every server-side field for a fresh summon. Position and scale are set before
        // EnsureRuntimeComponentsSafe so colliders and the scan node are sized for this scale.
        _ritualPoint = ritualPoint;
        _ritualRotation = ritualRotation;
        _scale = ResolveVisualScale();
        _hoverHeight = ResolveHoverHeight();
        _riseDuration = ResolveRiseDuration();
        // The body starts below the ritual point by max(7, scale × 1.05); scale 12 puts it 12.6 m
        // down. The rise lerps from there up to hover height above the ritual point.
        _riseStartPosition = ritualPoint - Vector3.up * Mathf.Max(7f, _scale * 1.05f);
        _hoverBasePosition = ritualPoint + Vector3.up * _hoverHeight;
        // The rise start in network time is the single clock every machine uses to compute rise
        // progress.
        _riseStartNetworkTime = GetNetworkTime();
        _hoverSeed = Random.Range(0f, 100f);
        _targetPlayer = null;
        _targetCultist = null;
        targetPlayer = null;
        _targetClientId = 0UL;
        _hasTargetClientId = false;
        _beamTargetId = 0UL;
        _beamTargetKind = BeamTargetKindPlayer;
        ClearAimTarget();
        _initialized = true;
        _rising = true;
        // Base enemy flag, kept true through the rise and cleared in FinishRise.
        inSpecialAnimation = true;
        _serverPositionSynced = false;
        _deadHandled = false;
        enemyHP = SeraphimHealth;
        isEnemyDead = false;
        isOutside = true;
        ventAnimationFinished = true;
        transform.position = _riseStartPosition;
        transform.localScale = Vector3.one * _scale;
        EnsureRuntimeComponentsSafe();
        // Rotation is applied after component setup, because ToRootRotation's 180-degree turn
        // depends on the eye bone that the visual setup finds.
        transform.rotation = ToRootRotation(ritualRotation);
        StopAgentMotion();
        // The awakening only plays while _rising is true, which was set just above.
        PlayAnimationLocal(AnimAwakening);
        PlayGlobalChantLocal();
        PlayRiseEffectsLocal();
        _nextSearchTime = Time.time + 0.15f;
        // No attack can start until 0.75 s after the rise ends.
        _nextAttackReadyTime = Time.time + _riseDuration + 0.75f;
        // The first voice line falls between 0.65 and 1.05 of the configured interval, with the
        // interval floored at 6 s.
        _nextVoiceTime = Time.time + Mathf.Max(6f, ContractsBootstrap.CultSeraphimPeriodicVoiceSeconds.Value) * Random.Range(0.65f, 1.05f);
    }

    internal static float ResolveRiseDuration()
    {
        // Configured rise duration clamped to 1..12 s. InitializeClientRpc clamps the received
        // value to the same range.
        return Mathf.Clamp(ContractsBootstrap.CultSeraphimRiseDurationSeconds.Value, 1f, 12f);
    }

    internal void PrepareDormantServer()
    {
        // Sets scale and hover height before building components, so the agent offset and collider
        // sizes match the later summon. Unlike the Safe variant, exceptions here reach the caller.
        _scale = ResolveVisualScale();
        _hoverHeight = ResolveHoverHeight();
        EnsureRuntimeComponents();
    }

    // Instantiates a clone that starts inactive, leaving the prefab's own active state untouched.
    internal static GameObject InstantiateInactive(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        // The prefab is switched off only for the duration of Instantiate, so the clone comes out
        // inactive. The finally block restores the prefab's flag even if Instantiate throws.
        bool previouslyActive = prefab.activeSelf;
        try
        {
            prefab.SetActive(false);
            return UnityEngine.Object.Instantiate(prefab, position, rotation);
        }
        finally
        {
            prefab.SetActive(previouslyActive);
        }
    }

    // Builds the rise holy effect and the rise dust ahead of the summon so the rising
    // frame can adopt them instead of instantiating them.
    internal static void PrewarmRiseEffects(Vector3 ritualPoint, float scale, float riseDuration)
    {
        // Destroys any earlier pooled pair first, so there is never more than one pooled holy
        // effect and one pooled dust object.
        DiscardPrewarmedRiseEffects();
        GameObject riseEffectPrefab = ResolveRiseEffectPrefab();
        if (riseEffectPrefab != null)
        {
            _pooledRiseEffect = InstantiateInactive(riseEffectPrefab, GetRiseEffectPosition(ritualPoint), Quaternion.identity);
            _pooledRiseEffect.name = "SeraphimRisingHolyEffect";
        }
        // May be null when no dust material can be found. PlayRiseDustLocal then tries to build
        // again on its own.
        _pooledRiseDust = BuildRiseDustObject(ritualPoint, scale, riseDuration);
        _pooledRiseDustRadius = ResolveRiseDustRadius(scale);
        _pooledRiseDustEmitSeconds = ResolveRiseDustEmitSeconds(riseDuration);

        // Warm the holy-chant audio data off the summon frame.
        AudioClip chant = ContractAssetLoader.SeraphimHolyChantClip;
        if (chant != null && chant.loadState != AudioDataLoadState.Loaded)
        {
            chant.LoadAudioData();
        }
    }

    internal static void DiscardPrewarmedRiseEffects()
    {
        // Destroys any pooled objects that were never adopted and clears the slots. The same call
        // runs at the end of every adoption.
        if (_pooledRiseEffect != null)
        {
            Destroy(_pooledRiseEffect);
        }
        _pooledRiseEffect = null;
        if (_pooledRiseDust != null)
        {
            Destroy(_pooledRiseDust);
        }
        _pooledRiseDust = null;
    }

    private static double SummonStepMilliseconds(long startTicks)
    {
        // Converts a Stopwatch tick difference to milliseconds. With a frequency of 10,000,000
        // ticks per second, 150,000 ticks gives 15 ms.
        return (System.Diagnostics.Stopwatch.GetTimestamp() - startTicks)
            * 1000d
            / System.Diagnostics.Stopwatch.Frequency;
    }

    internal void SyncInitialState()
    {
        // Only a spawned, initialized server instance broadcasts. Without these guards the RPC
        // would carry default rise values.
        if (!IsServerAuthority() || NetworkObject == null || !NetworkObject.IsSpawned || !_initialized)
        {
            return;
        }
        InitializeClientRpc(_ritualPoint, _ritualRotation, _scale, _hoverHeight, _riseDuration, _riseStartNetworkTime);
    }

    internal void ResendStateToClient(ulong clientId)
    {
        if (!IsServerAuthority() || NetworkObject == null || !NetworkObject.IsSpawned || !_initialized)
        {
            return;
        }
        // Sends only to the given client, for example one that joined after the summon.
        var target = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = new ulong[] { clientId } } };
        InitializeClientRpc(_ritualPoint, _ritualRotation, _scale, _hoverHeight, _riseDuration, _riseStartNetworkTime, target);
        // The follow-up resync is only sent when there is a locked animation, a death or an aim
        // target to share.
        if (_lockedAnimationId >= 0 || isEnemyDead || _hasAimTarget)
        {
            ResyncAnimationClientRpc(_lockedAnimationId, isEnemyDead, _aimTargetKind, _aimTargetId, _hasAimTarget, target);
        }
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // Components are built on spawn on every machine. Only non-server builds are timed and
        // logged when they pass the warning threshold.
        long buildStart = System.Diagnostics.Stopwatch.GetTimestamp();
        EnsureRuntimeComponentsSafe();
        if (IsServerAuthority())
        {
            return;
        }
        double elapsedMs = SummonStepMilliseconds(buildStart);
        if (elapsedMs >= SummonStepWarnMilliseconds)
        {
            ContractsBootstrap.Log?.LogWarning(string.Format("[MoonContracts.Timing] Seraphim client spawn build took {0:0.00}ms", elapsedMs));
        }
    }

    public override void Start()
    {
        // Builds the four behaviour states before the base start runs.
        EnsureBehaviourStates();
        base.Start();
        if (!IsOwner)
        {
            // Non-owners seed both yaw fields with the current yaw, so the first interpolation has
            // no turn to catch up on.
            previousYRotation = transform.eulerAngles.y;
            targetYRotation = transform.eulerAngles.y;
        }
        EnsureRuntimeComponentsSafe();
        // Keeps a higher HP already set, but raises anything lower back to the Seraphim health.
        enemyHP = Mathf.Max(enemyHP, SeraphimHealth);
        isOutside = true;
        ventAnimationFinished = true;
        updatePositionThreshold = 0.35f;
        syncMovementSpeed = 0.13f;
    }

    public override void OnNetworkDespawn()
    {
        // Writes out any pending frame cost report before the object goes away.
        if (_frameCost.IsFinalFlushDue(ContractsBootstrap.PerformanceTimingLogging?.Value == true))
        {
            FlushFrameCost();
        }
        // Stops the beam and chant, and destroys rise effects that are not parented to this
        // object, so they do not outlive the despawn.
        StopBeamLocal();
        if (_chantSource != null) _chantSource.Stop();
        if (_riseEffectObject != null)
        {
            Destroy(_riseEffectObject);
            _riseEffectObject = null;
        }
        if (_riseDustObject != null)
        {
            Destroy(_riseDustObject);
            _riseDustObject = null;
        }
        base.OnNetworkDespawn();
    }

    public override void Update()
    {
        // Cadence + cost sampling.
        bool sampling = _frameCost.BeginFrame(ContractsBootstrap.PerformanceTimingLogging?.Value == true);
        // Timestamps split the frame into base update, local visuals and server logic. They are
        // only taken on sampled frames.
        long t0 = sampling ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
        base.Update();
        long t1 = sampling ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
        // Local visual steps run on every machine. Server movement, targeting and voices run
        // afterwards only on the server and only once initialized.
        EnsureRuntimeComponentsSafe();
        UpdateRiseVisual();
        if (_beamActive)
        {
            ApplyLocalBeamLift();
        }
        UpdateVisibilityAura();
        UpdateSeraphimLights();
        UpdateScanNodeGlitch();
        MaintainLockedAnimationState();
        TightenRendererBoundsAfterRise();
        long t2 = sampling ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
        long tServer = 0L;
        // A dead Seraphim only keeps its agent stopped. None of the server logic runs for it.
        if (isEnemyDead)
        {
            StopAgentMotion();
        }
        else if (IsServerAuthority() && _initialized)
        {
            UpdateServerMovement();
            UpdateServerTargeting();
            UpdateServerVoices();
            if (sampling)
            {
                tServer = System.Diagnostics.Stopwatch.GetTimestamp() - t2;
            }
        }
        if (sampling)
        {
            long tEnd = System.Diagnostics.Stopwatch.GetTimestamp();
            _frameCost.AddFrame(tEnd - t0, t1 - t0, t2 - t1, tServer);
            if (_frameCost.IsDue(Time.unscaledTime))
            {
                FlushFrameCost();
            }
        }
    }

    private void LateUpdate()
    {
        // Runs after the animator has written the frame pose. Root correction and eye aim override
        // that pose, and the beam is drawn from the corrected eye position.
        bool sampling = _frameCost.Sampling;
        long tLate = sampling ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
        if (_riseRootCorrectionActive)
        {
            ApplyRiseRootCorrection();
        }
        // Drive the main eye after the animator writes the frame pose.
        UpdateEyeAim(Time.deltaTime);
        // The beam is updated after the eye aim so its start follows the eye's final position for
        // the frame.
        UpdateBeamVisual();
        if (sampling)
        {
            _frameCost.AddLateUpdate(System.Diagnostics.Stopwatch.GetTimestamp() - tLate);
        }
    }

    private void UpdateEyeAim(float deltaTime)
    {
        // Eye aim needs the bone and the initialization data, because the blend weight depends on
        // the rise start and rise duration.
        if (_eyeBone == null || !_initialized) return;

        // If the bone still holds our last write, nothing else animated it this frame:
        // restore the authored pose before aiming again.
        Quaternion current = _eyeBone.localRotation;
        if (_eyeRotationWritten && IsSameRotation(current, _eyeWrittenLocalRotation))
        {
            current = _eyeAuthoredLocalRotation;
            _eyeBone.localRotation = current;
        }
        // Whatever the bone holds now counts as this frame's authored pose, and the written flag
        // is cleared until a new rotation is written below.
        _eyeAuthoredLocalRotation = current;
        _eyeRotationWritten = false;

        // Travel velocity estimate of the root.
        Vector3 rootPosition = transform.position;
        // Velocity is only filtered once a previous root position exists. Otherwise the first
        // frame's jump from the origin would corrupt the estimate.
        if (_eyeHasRootPosition)
            _eyeTravelVelocity = SeraphimEyeAim.FilterVelocity(
                _eyeTravelVelocity, ToEyeVector(rootPosition - _eyeLastRootPosition), deltaTime);
        _eyeLastRootPosition = rootPosition;
        _eyeHasRootPosition = true;

        // Weight from 0 to 1 for how much the aim overrides the authored pose, based on rise
        // timing and death. At 0 the bone keeps its authored pose and the gaze state resets to
        // idle.
        float weight = SeraphimEyeAim.BlendWeight(
            GetNetworkTime(), _riseStartNetworkTime, _riseDuration, RiseHandoffSeconds, isEnemyDead);
        if (weight <= 0f)
        {
            _eyeGazeValid = false;
            _eyeAimMode = SeraphimEyeAimMode.Idle;
            return;
        }

        Quaternion currentBone = _eyeBone.rotation;
        Vector3 authoredWorld = currentBone * MainEyeLocalGaze;
        // A reset gaze starts from the authored direction, so the eye does not snap when aiming
        // resumes.
        if (!_eyeGazeValid)
        {
            _eyeGaze = authoredWorld;
            _eyeGazeValid = true;
        }
        Vector3 target = default;
        // The eye only tracks a target during the attack start and attack loop animations, and
        // only if the target can still be found on this machine.
        bool hasTarget = _hasAimTarget
            && (_lockedAnimationId == AnimAttackStart || _lockedAnimationId == AnimAttackLoop)
            && TryResolveTargetPoint(_aimTargetKind, _aimTargetId, out target);
        SeraphimEyeVector targetRelative = hasTarget
            ? ToEyeVector(target - _eyeBone.position)
            : default;
        var gaze = SeraphimEyeAim.Advance(
            ToEyeVector(_eyeGaze), _eyeAimMode, hasTarget, targetRelative, _eyeTravelVelocity,
            ToEyeVector(GetFacingForward()), deltaTime, out _eyeAimMode);
        _eyeGaze = new Vector3(gaze.X, gaze.Y, gaze.Z);
        // The world rotation from the authored direction to the new gaze is applied in front of
        // the bone rotation. Below full weight it is slerped partway from identity.
        Quaternion rotation = Quaternion.FromToRotation(authoredWorld, _eyeGaze);
        if (weight < 1f)
            rotation = Quaternion.Slerp(Quaternion.identity, rotation, weight);
        _eyeBone.rotation = rotation * currentBone;
        // Records the local rotation just written, so the check at the top of the next frame can
        // tell whether the animator overwrote it.
        _eyeWrittenLocalRotation = _eyeBone.localRotation;
        _eyeRotationWritten = true;
    }

    private static bool IsSameRotation(Quaternion a, Quaternion b)
    {
        // Exact component equality on purpose: any animator write gives different values, while an
        // untouched bone returns the same floats.
        return a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
    }

    private static SeraphimEyeVector ToEyeVector(Vector3 value)
    {
        return new SeraphimEyeVector(value.x, value.y, value.z);
    }

    private void SetAimTarget(int targetKind, ulong targetId)
    {
        // A dead Seraphim ignores new aim targets. The death paths clear the aim first.
        if (isEnemyDead) return;
        _aimTargetKind = targetKind;
        _aimTargetId = targetId;
        _hasAimTarget = true;
    }

    private void ClearAimTarget()
    {
        // Resets the aim to "none". The kind falls back to player with id 0.
        _hasAimTarget = false;
        _aimTargetId = 0UL;
        _aimTargetKind = BeamTargetKindPlayer;
    }

    private void ApplyRiseRootCorrection()
    {
        // While still rising on the awakening the weight stays 0, so the animation roots' local
        // offsets are zeroed every frame. That keeps the body on the scripted rise path.
        float correctionWeight = 0f;
        if (!_rising || _lockedAnimationId != AnimAwakening)
        {
            var riseEnd = _riseStartNetworkTime + _riseDuration;
            // Timeline after the rise ends, with a 0.3 s handoff: the weight stays 0 until +0.3 s,
            // reaches 0.5 at +0.45 s, and the correction switches off at +0.6 s, leaving the
            // animated offsets untouched.
            float handoff = (float)(GetNetworkTime() - riseEnd) / RiseHandoffSeconds - 1f;
            if (handoff >= 1f)
            {
                _riseRootCorrectionActive = false;
                return;
            }
            // Smoothstep blend of the correction through the handoff.
            float t = Mathf.Clamp01(handoff);
            correctionWeight = t * t * (3f - 2f * t);
        }
        for (int i = 0; i < _riseAnimationRoots.Length; i++)
        {
            Transform animationRoot = _riseAnimationRoots[i];
            if (animationRoot != null)
            {
                animationRoot.localPosition *= correctionWeight;
            }
        }
    }

    // Once the rise has settled, restores the authored renderer bounds.
    private void TightenRendererBoundsAfterRise()
    {
        // Runs once, when the frame budget decides the rise and its correction are over. Until
        // then the enlarged bounds keep the rising mesh from being culled.
        if (!_initialized || _modelRenderers.Length == 0
            || !SeraphimFrameBudget.ShouldTightenRendererBounds(_rising, _riseRootCorrectionActive, _rendererBoundsTightened))
        {
            return;
        }

        // The flag is set before the loop, so even a partial pass is not repeated.
        _rendererBoundsTightened = true;
        for (int i = 0; i < _modelRenderers.Length; i++)
        {
            if (_authoredRendererBoundsCaptured[i] && _modelRenderers[i] is SkinnedMeshRenderer skinnedRenderer && skinnedRenderer != null)
            {
                skinnedRenderer.localBounds = _authoredRendererBounds[i];
                // Puts back the authored bounds and stops updating bounds while off screen, so
                // culling uses the cheaper fixed bounds again.
                skinnedRenderer.updateWhenOffscreen = false;
            }
        }
    }

    // Caches the model renderers and their authored bounds for the prepared visual.
    private void SetModelRenderers(Renderer[] renderers)
    {
        // Only skinned renderers have bounds captured. Other renderers keep false in the parallel
        // array and are skipped when the bounds are restored.
        _modelRenderers = renderers;
        _authoredRendererBounds = new Bounds[renderers.Length];
        _authoredRendererBoundsCaptured = new bool[renderers.Length];
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] is SkinnedMeshRenderer skinnedRenderer && skinnedRenderer != null)
            {
                _authoredRendererBounds[i] = skinnedRenderer.localBounds;
                _authoredRendererBoundsCaptured[i] = true;
            }
        }
    }

    private void FlushFrameCost()
    {
        // Counts every light the Seraphim is responsible for and adds the totals to the frame cost
        // report, labelled host or client.
        CountSeraphimLights(out int lights, out int enabledLights, out int shadowedLights);
        ContractsBootstrap.Log?.LogInfo(_frameCost.BuildReport(IsServerAuthority() ? "host" : "client", lights, enabledLights, shadowedLights));
    }

    private void CountSeraphimLights(out int lights, out int enabledLights, out int shadowedLights)
    {
        // Counts lights in this hierarchy, including inactive ones, then adds the registered
        // transient lights that live outside it.
        lights = 0;
        enabledLights = 0;
        shadowedLights = 0;

        GetComponentsInChildren(true, _lightScratch);
        for (int i = 0; i < _lightScratch.Count; i++)
        {
            CountLight(_lightScratch[i], ref lights, ref enabledLights, ref shadowedLights);
        }
        _lightScratch.Clear();

        // Transient effect lights live outside this hierarchy; count the ones this instance owns.
        for (int i = _transientLights.Count - 1; i >= 0; i--)
        {
            // Walks backward so that destroyed lights can be removed without skipping the next
            // entry.
            Light light = _transientLights[i];
            if (light == null)
            {
                _transientLights.RemoveAt(i);
                continue;
            }
            if (light.transform.IsChildOf(transform))
            {
                continue; // already counted by the GetComponentsInChildren pass
            }
            CountLight(light, ref lights, ref enabledLights, ref shadowedLights);
        }
    }

    /// <summary>
    /// A light counts as enabled only if it is active and enabled in the hierarchy, and as shadowed
    /// for any shadow mode except none.
    /// </summary>
    private static void CountLight(Light light, ref int lights, ref int enabledLights, ref int shadowedLights)
    {
        if (light == null)
        {
            return;
        }
        lights++;
        if (light.isActiveAndEnabled)
        {
            enabledLights++;
        }
        if (light.shadows != LightShadows.None)
        {
            shadowedLights++;
        }
    }

    private void RegisterTransientLight(Light light)
    {
        // Prunes destroyed entries first, so the list cannot grow with dead lights. Duplicates are
        // not added.
        for (int i = _transientLights.Count - 1; i >= 0; i--)
        {
            if (_transientLights[i] == null)
            {
                _transientLights.RemoveAt(i);
            }
        }
        if (light != null && !_transientLights.Contains(light))
        {
            _transientLights.Add(light);
        }
    }

    public override void DoAIInterval()
    {
        // Keeps the base AI interval. The Seraphim's own logic runs per frame in Update.
        base.DoAIInterval();
    }

    public override void OnCollideWithPlayer(Collider other)
    {
        // Disabled. Only damage path to the players is the beam.
    }

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        // Hits on a dead Seraphim are ignored. The server answers each hit with a voice line sent
        // to all clients.
        if (isEnemyDead)
        {
            return;
        }
        if (IsServerAuthority())
        {
            PlayRandomVoiceNetworked();
        }
        try
        {
            // Errors from the base hit handling are logged at debug level, so the Seraphim's own
            // damage below still applies.
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogDebug("[MoonContracts.Cult] Seraphim base HitEnemy skipped: " + ex.Message);
        }
        // Each hit costs at least 1 HP, so a force of 0 still counts as 1. At force 1 the 18 HP
        // take 18 hits.
        enemyHP -= Mathf.Max(1, force);
        if (enemyHP <= 0 && !isEnemyDead)
        {
            // Only the owner or the server starts the kill, through the base owner-kill path.
            if (IsOwner || IsServerAuthority())
            {
                KillEnemyOnOwnerClient(false);
            }
        }
    }

    public override void KillEnemy(bool destroy = false)
    {
        // Returns only once both flags are set. _deadHandled is set right away to block re-entry
        // from the base kill or a replicated death.
        if (isEnemyDead && _deadHandled)
        {
            return;
        }
        _deadHandled = true;
        StopAgentMotion();
        StopBeamLocal();
        ClearAimTarget();
        if (_chantSource != null) _chantSource.Stop();
        // State index 3 is "Dead" in EnsureBehaviourStates. A failure there must not stop the
        // kill.
        try { SwitchToBehaviourStateOnLocalClient(3); } catch { }
        try
        {
            base.KillEnemy(destroy);
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogDebug("[MoonContracts.Cult] Seraphim base KillEnemy skipped: " + ex.Message);
        }
        isEnemyDead = true;
        if (_attackRoutine != null)
        {
            // Stops the running attack part-way.
            StopCoroutine(_attackRoutine);
            // A congregant held in the execution lift would otherwise stay locked in the air.
            if (IsServerAuthority() && _targetCultist != null && _targetCultist.IsSeraphimExecutionLocked)
            {
                // Releases a cultist held in the execution lock by sending it fleeing from the
                // Seraphim.
                _targetCultist.BeginFleeServer(transform.position, Vector3.zero);
            }
        }
        _attackRoutine = null;
        // A spawned server broadcasts the end animation to all clients. Otherwise it is played
        // only here.
        if (IsServerAuthority() && NetworkObject != null && NetworkObject.IsSpawned)
        {
            PlayAnimationClientRpc(AnimAttackEnd);
        }
        else
        {
            PlayAnimationLocal(AnimAttackEnd);
        }
        ContractsBootstrap.Log?.LogInfo("[MoonContracts.Cult] Seraphim enemy killed.");
    }

    private void ApplyReplicatedDeath()
    {
        // Mirrors the effects of a death received by resync without calling the base kill.
        isEnemyDead = true;
        _deadHandled = true;
        _attackRoutine = null;
        StopAgentMotion();
        StopBeamLocal();
        ClearAimTarget();
        if (_chantSource != null) _chantSource.Stop();
        SwitchToBehaviourStateOnLocalClient(3);
        // The dead Seraphim no longer answers scans.
        if (_scanNode != null)
        {
            var scanCollider = _scanNode.GetComponent<Collider>();
            if (scanCollider != null)
            {
                scanCollider.enabled = false;
            }
        }
        // Disabling the agent keeps it from moving the dead body on this client.
        if (_agent != null)
        {
            _agent.enabled = false;
        }
    }

    private void UpdateRiseVisual()
    {
        // Only an initialized Seraphim that is still rising gets its position driven here.
        if (!_initialized || !_rising)
        {
            return;
        }

        float progress = GetRiseProgress();
        // Smoothstep easing of the rise. Progress 0.25 gives 0.156 and 0.5 gives 0.5, so the rise
        // starts and ends slowly.
        float easedProgress = progress * progress * (3f - 2f * progress);
        transform.position = GetRisePosition(easedProgress);
        transform.rotation = ToRootRotation(_ritualRotation);

        // At most one queued effect stage runs per frame, which spreads the instantiation cost of
        // the rise.
        SeraphimRiseEffectStage stage = _riseEffectSchedule.TakeNext(Time.frameCount);
        if (stage != default(SeraphimRiseEffectStage))
        {
            RunRiseEffectStage(stage);
        }

        // The transform was just placed at the eased position, so FinishRise snaps to the exact
        // end without a visible jump.
        if (progress >= 1f)
        {
            FinishRise();
        }
    }

    private float GetRiseProgress()
    {
        // Network-time progress of the rise, clamped to 0..1. The divisor is at least 0.1 s. A 4.5
        // s rise at 1.8 s gives 0.4.
        return Mathf.Clamp01((float)(GetNetworkTime() - _riseStartNetworkTime) / Mathf.Max(0.1f, _riseDuration));
    }

    private void FinishRise()
    {
        // Rise state is cleared first, so the AnimIdle request below is not blocked by the
        // awakening-only rule.
        _rising = false;
        inSpecialAnimation = false;
        Vector3 landedPosition = GetRisePosition(1f);
        transform.position = landedPosition;
        // Clients only take the landing point as serverPosition if no server sync has arrived yet.
        // A real sync is never overwritten.
        if (IsServerAuthority() || !_serverPositionSynced)
        {
            serverPosition = landedPosition;
        }
        if (!IsServerAuthority())
        {
            // Clients align the base yaw target with the rise rotation.
            targetYRotation = transform.eulerAngles.y;
        }
        ShakeLocalCameraForRise(landedPosition, false);
        // Starts the idle with a start time of exactly the rise end. That value is what
        // IsInitialRiseIdle recognises for the cross-fade handoff.
        if (!isEnemyDead && _lockedAnimationId == AnimAwakening)
        {
            PlayAnimationLocal(AnimIdle, _riseStartNetworkTime + _riseDuration);
        }
        if (IsServerAuthority())
        {
            StopAgentMotion();
        }
        // Runs any stages the schedule has not reached yet, for example when a short rise ends
        // within its first frames.
        int remainingStages = _riseEffectSchedule.FlushRemaining(RiseEffectFlushBuffer);
        for (int i = 0; i < remainingStages; i++)
        {
            RunRiseEffectStage(RiseEffectFlushBuffer[i]);
        }
    }

    public override void OnSyncPositionFromServer(Vector3 newPos)
    {
        base.OnSyncPositionFromServer(newPos);
        // From now on, FinishRise and InitializeClientRpc leave serverPosition to the synced
        // value.
        _serverPositionSynced = true;
    }

    private Vector3 GetRisePosition(float easedProgress)
    {
        // Only the height changes during the rise. X and Z stay on the ritual point.
        float y = Mathf.Lerp(_riseStartPosition.y, _hoverBasePosition.y, Mathf.Clamp01(easedProgress));
        return new Vector3(_ritualPoint.x, y, _ritualPoint.z);
    }

    private void UpdateServerMovement()
    {
        // Movement stays with the rise until FinishRise clears _rising.
        if (_rising)
        {
            return;
        }

        // Stop any leftover NavMesh agent motion; the Seraphim flies.
        StopAgentMotion();

        // While attacking, the body only turns toward the target (120 deg/s). The attack routines
        // handle the rest.
        if (_attackRoutine != null)
        {
            Vector3 attackTargetAnchor;
            if (TryResolveCurrentTargetPoint(out attackTargetAnchor))
            {
                FacePosition(attackTargetAnchor, 120f);
            }
            return;
        }

        // Chases a cultist target first, then a player target, and drifts around the ritual point
        // when there is neither.
        CongregantAI cultistTarget = ResolveCurrentCultistTarget();
        if (cultistTarget != null)
        {
            MoveFlyingToward(BuildTargetHoverPosition(GetCultistGroundPosition(cultistTarget)), FlyingChaseSpeed);
            FacePosition(GetCultistAimPoint(cultistTarget), 105f);
            return;
        }

        PlayerControllerB target = ResolveCurrentTarget();
        if (target)
        {
            MoveFlyingToward(BuildTargetHoverPosition(GetPlayerGroundPosition(target)), FlyingChaseSpeed);
            FacePosition(GetPlayerAimPoint(target), 105f);
        }
        else
        {
            MoveFlyingToward(BuildIdleHoverPosition(), FlyingReturnSpeed);
            float yaw = Time.time + _hoverSeed;
            // Idle watch: the yaw sways ±18 degrees around the ritual rotation with a period of 2π
            // / 0.12, about 52 s, and turns toward it at up to 30 deg/s.
            Quaternion watch = _ritualRotation * Quaternion.Euler(0f, Mathf.Sin(yaw * 0.12f) * 18f, 0f);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, ToRootRotation(watch), 30f * Time.deltaTime);
        }
    }

    private void UpdateServerTargeting()
    {
        if (Time.time < _nextSearchTime)
        {
            return;
        }
        // Searches run at most every 0.35 s, not every frame.
        _nextSearchTime = Time.time + 0.35f;

        // Cultists queued for the Seraphim take priority over players.
        CongregantAI cultistTarget = FindBestCultistTarget();
        // The cultist field is assigned even when the search returns null.
        _targetCultist = cultistTarget;
        if (cultistTarget)
        {
            _targetPlayer = null;
            targetPlayer = null;
            _targetClientId = 0UL;
            _hasTargetClientId = false;
            // A cultist attack needs the rise to be over, no running attack, an expired cooldown
            // and the cultist within attack range.
            if (_rising || _attackRoutine != null || Time.time < _nextAttackReadyTime || !CanAttackCultist(cultistTarget))
            {
                return;
            }
            _attackRoutine = StartCoroutine(AttackCultistRoutine(cultistTarget));
            return;
        }

        PlayerControllerB best = FindBestTarget();
        ulong previousTargetClientId = _targetClientId;
        bool hadPreviousTargetClientId = _hasTargetClientId;
        _targetPlayer = best;
        targetPlayer = best;
        _targetClientId = best != null ? best.actualClientId : 0UL;
        _hasTargetClientId = best != null;
        // A voice line plays only when the chosen player differs from the previous client id, or
        // there was none before.
        if (best && (!hadPreviousTargetClientId || _targetClientId != previousTargetClientId))
        {
            PlayRandomVoiceNetworked();
        }

        // A player attack needs the same conditions as a cultist attack, plus the player within
        // the start range.
        if (_rising || _attackRoutine != null || Time.time < _nextAttackReadyTime || !best)
        {
            return;
        }

        if (!CanAttackTarget(best))
        {
            return;
        }

        _attackRoutine = StartCoroutine(AttackPlayerRoutine(best));
    }

    private void UpdateServerVoices()
    {
        if (Time.time < _nextVoiceTime)
        {
            return;
        }

        // After each voice line the next one is set at 0.85 to 1.25 of the interval. A setting of
        // 10 s gives 8.5 to 12.5 s.
        PlayRandomVoiceNetworked();
        float interval = Mathf.Max(6f, ContractsBootstrap.CultSeraphimPeriodicVoiceSeconds.Value);
        _nextVoiceTime = Time.time + Random.Range(interval * 0.85f, interval * 1.25f);
    }


    private IEnumerator AttackPlayerRoutine(PlayerControllerB target)
    {
        // Checked again because the target may have changed between the search and the coroutine's
        // first step.
        if (!CanAttackTarget(target))
        {
            _attackRoutine = null;
            yield break;
        }

        // Announces the attack: instant turn (1000 deg/s, about 16.7 degrees per frame at 60 fps),
        // a voice line, the start animation, and a cue that sets the aim target on every client.
        StopAgentMotion();
        _targetPlayer = target;
        _targetClientId = target.actualClientId;
        _hasTargetClientId = true;
        FacePosition(GetPlayerAimPoint(target), 1000f);
        PlayRandomVoiceNetworked();
        PlayAnimationClientRpc(AnimAttackStart);
        PlayBeamCueClientRpc(GetPlayerAimPoint(target), BeamTargetKindPlayer, target.actualClientId);
        yield return new WaitForSeconds(AttackStartLeadSeconds);

        // Gives up if the player left the continue range during the lead time. A failed attack
        // sets half the configured cooldown, with a 2 s floor.
        if (!CanContinueAttackTarget(target))
        {
            PlayAnimationClientRpc(AnimAttackEnd);
            _nextAttackReadyTime = Time.time + Mathf.Max(2f, ContractsBootstrap.CultSeraphimAttackCooldownSeconds.Value * 0.5f);
            _attackRoutine = null;
            yield break;
        }

        // The beam holds the target for a fixed time before the execution lands.
        float beamDuration = ExecutionHoldSeconds;
        // Starts the beam loop on every client. Clients stop the beam on their own after the
        // duration plus 0.35 s.
        PlayAnimationClientRpc(AnimAttackLoop);
        BeginBeamClientRpc(BeamTargetKindPlayer, target.actualClientId, beamDuration);
        float beamElapsed = 0f;
        // The target is checked every frame of the hold. Leaving the continue range or becoming
        // invalid ends the beam without a kill.
        while (beamElapsed < beamDuration)
        {
            if (!CanContinueAttackTarget(target))
            {
                EndBeamClientRpc();
                PlayAnimationClientRpc(AnimAttackEnd);
                _nextAttackReadyTime = Time.time + Mathf.Max(2f, ContractsBootstrap.CultSeraphimAttackCooldownSeconds.Value * 0.5f);
                _attackRoutine = null;
                yield break;
            }

            beamElapsed += Time.deltaTime;
            yield return null;
        }

        if (!CanContinueAttackTarget(target))
        {
            EndBeamClientRpc();
            PlayAnimationClientRpc(AnimAttackEnd);
            _nextAttackReadyTime = Time.time + Mathf.Max(2f, ContractsBootstrap.CultSeraphimAttackCooldownSeconds.Value * 0.5f);
            _attackRoutine = null;
            yield break;
        }

        // The impact point is taken once and used both for the impact sound and for the explosion,
        // so both land in the same place.
        Vector3 impact = GetPlayerAimPoint(target);
        PlayExecutionImpactClientRpc(impact);
        yield return new WaitForSeconds(ExecutionImpactLeadSeconds);
        if (!CanContinueAttackTarget(target))
        {
            EndBeamClientRpc();
            PlayAnimationClientRpc(AnimAttackEnd);
            _nextAttackReadyTime = Time.time + Mathf.Max(2f, ContractsBootstrap.CultSeraphimAttackCooldownSeconds.Value * 0.5f);
            _attackRoutine = null;
            yield break;
        }

        // Order on clients: the explosion (which stops the local beam), the beam end, then the
        // replicated kill.
        ExplodeBeamClientRpc(BeamTargetKindPlayer, target.actualClientId, impact);
        EndBeamClientRpc();
        KillTarget(target);

        PlayRandomVoiceNetworked();
        PlayAnimationClientRpc(AnimAttackEnd);
        yield return new WaitForSeconds(AttackEndSettleSeconds);
        // Picks the fast idle about 65% of the time.
        PlayAnimationClientRpc(Random.value > 0.35f ? AnimIdleFast : AnimIdle);
        // A finished kill sets the full configured cooldown, with a 2 s floor.
        _nextAttackReadyTime = Time.time + Mathf.Max(2f, ContractsBootstrap.CultSeraphimAttackCooldownSeconds.Value);
        _attackRoutine = null;
    }

    private IEnumerator AttackCultistRoutine(CongregantAI target)
    {
        // The cultist must still be valid and in attack range before it is locked for execution.
        if (!CanAttackCultist(target))
        {
            _attackRoutine = null;
            yield break;
        }

        StopAgentMotion();
        _targetCultist = target;
        // Locks the cultist into the execution before any cue is sent.
        target.BeginSeraphimExecutionServer();
        FacePosition(GetCultistAimPoint(target), 1000f);
        PlayRandomVoiceNetworked();
        PlayAnimationClientRpc(AnimAttackStart);
        ulong targetNetworkId = GetNetworkObjectId(target);
        PlayBeamCueClientRpc(GetCultistAimPoint(target), BeamTargetKindCultist, targetNetworkId);
        yield return new WaitForSeconds(AttackStartLeadSeconds);

        // After the lead time the range is checked as well as validity. During the hold only
        // validity is checked.
        if (!CanAttackCultist(target))
        {
            PlayAnimationClientRpc(AnimAttackEnd);
            _nextAttackReadyTime = Time.time + Mathf.Max(2f, ContractsBootstrap.CultSeraphimAttackCooldownSeconds.Value * 0.5f);
            _attackRoutine = null;
            yield break;
        }

        // The lift is measured from where the cultist stands once the lead time is over.
        Vector3 liftStart = target.transform.position;
        // The cultist is lifted over the beam hold before the execution lands.
        float beamDuration = ExecutionHoldSeconds;
        PlayAnimationClientRpc(AnimAttackLoop);
        BeginBeamClientRpc(BeamTargetKindCultist, targetNetworkId, beamDuration);
        float elapsed = 0f;
        while (elapsed < beamDuration)
        {
            if (!IsCultistTargetValid(target))
            {
                EndBeamClientRpc();
                PlayAnimationClientRpc(AnimAttackEnd);
                _nextAttackReadyTime = Time.time + Mathf.Max(2f, ContractsBootstrap.CultSeraphimAttackCooldownSeconds.Value * 0.5f);
                _attackRoutine = null;
                yield break;
            }

            // Linear lift: 1.5 s into the 3 s hold the cultist is 4 m up. The body keeps turning
            // toward it at 240 deg/s.
            float liftT = Mathf.Clamp01(elapsed / beamDuration);
            target.SetSeraphimExecutionPositionServer(liftStart + Vector3.up * (ExecutionLiftMeters * liftT));
            FacePosition(GetCultistAimPoint(target), 240f);
            elapsed += Time.deltaTime;
            yield return null;
        }

        if (!IsCultistTargetValid(target))
        {
            EndBeamClientRpc();
            PlayAnimationClientRpc(AnimAttackEnd);
            _nextAttackReadyTime = Time.time + Mathf.Max(2f, ContractsBootstrap.CultSeraphimAttackCooldownSeconds.Value * 0.5f);
            _attackRoutine = null;
            yield break;
        }

        // Puts the cultist at the full lift height, since the loop ends before reaching t = 1.
        target.SetSeraphimExecutionPositionServer(liftStart + Vector3.up * ExecutionLiftMeters);
        Vector3 impact = GetCultistAimPoint(target);
        PlayExecutionImpactClientRpc(impact);
        yield return new WaitForSeconds(ExecutionImpactLeadSeconds);
        if (!IsCultistTargetValid(target))
        {
            EndBeamClientRpc();
            PlayAnimationClientRpc(AnimAttackEnd);
            // A cultist attack that fails after the impact lead uses the short cultist cooldown,
            // not half the player cooldown.
            _nextAttackReadyTime = Time.time + Mathf.Max(0.5f, CultistExecutionCooldownSeconds);
            _attackRoutine = null;
            yield break;
        }

        ExplodeBeamClientRpc(BeamTargetKindCultist, targetNetworkId, impact);
        EndBeamClientRpc();
        KillCultistTarget(target);

        PlayRandomVoiceNetworked();
        PlayAnimationClientRpc(AnimAttackEnd);
        yield return new WaitForSeconds(AttackEndSettleSeconds);
        PlayAnimationClientRpc(Random.value > 0.35f ? AnimIdleFast : AnimIdle);
        _nextAttackReadyTime = Time.time + Mathf.Max(0.5f, CultistExecutionCooldownSeconds);
        // Clears the cultist target, so the next search takes the next queued cultist.
        _targetCultist = null;
        _attackRoutine = null;
    }


    // Nearest valid player by horizontal distance; players inside the ship rank 45m farther.
    private PlayerControllerB FindBestTarget()
    {
        // Returns null when the round or its player list is missing or empty.
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null || players.Length == 0)
        {
            return null;
        }

        PlayerControllerB best = null;
        float bestScore = float.MaxValue;
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB player = players[i];
            if (!IsTargetValid(player))
            {
                continue;
            }

            // Only horizontal distance counts, so height difference to the hovering body does not
            // matter.
            float score = HorizontalDistance(transform.position, player.transform.position);
            if (player.isInHangarShipRoom)
            {
                score += 45f;
            }
            if (score < bestScore)
            {
                bestScore = score;
                best = player;
            }
        }
        return best;
    }

    private CongregantAI FindBestCultistTarget()
    {
        // The next cultist comes from the shared escalation queue. It is used only if still alive
        // and present.
        CongregantAI cultist;
        if (!CongregationEscalationState.TryGetNextSeraphimCultistTarget(out cultist))
        {
            return null;
        }
        if (!IsCultistTargetValid(cultist))
        {
            return null;
        }
        return cultist;
    }

    private CongregantAI ResolveCurrentCultistTarget()
    {
        // Keeps the current cultist while it is valid, and otherwise takes the next one from the
        // queue.
        if (IsCultistTargetValid(_targetCultist))
        {
            return _targetCultist;
        }

        CongregantAI cultist = FindBestCultistTarget();
        _targetCultist = cultist;
        return cultist;
    }

    private bool IsCultistTargetValid(CongregantAI cultist)
    {
        // Alive and not destroyed. The queue order decides which cultist is used.
        return cultist != null && !cultist.isEnemyDead && cultist.gameObject != null;
    }

    private bool CanAttackCultist(CongregantAI cultist)
    {
        // Cultists use the plain attack range, not the wider player start range.
        return IsCultistTargetValid(cultist) && HorizontalDistance(transform.position, cultist.transform.position) <= ResolveAttackRange();
    }

    private bool TryResolveCurrentTargetPoint(out Vector3 point)
    {
        // Cultist first, then player, matching the priority used in targeting.
        CongregantAI cultist = ResolveCurrentCultistTarget();
        if (cultist != null)
        {
            point = GetCultistAimPoint(cultist);
            return true;
        }

        PlayerControllerB player = ResolveCurrentTarget();
        if (player != null)
        {
            point = GetPlayerAimPoint(player);
            return true;
        }

        point = Vector3.zero;
        return false;
    }


    private PlayerControllerB ResolveCurrentTarget()
    {
        // Uses the cached player while valid. Otherwise it looks up the stored client id again on
        // this machine.
        if (IsTargetValid(_targetPlayer))
        {
            return _targetPlayer;
        }
        // Re-resolve the last target client id to its local player object.
        if (!_hasTargetClientId)
        {
            // No stored id means there is no target.
            return null;
        }
        // Caches the found player only if it passes the validity checks.
        PlayerControllerB replicated = FindPlayerByClientId(_targetClientId);
        if (IsTargetValid(replicated))
        {
            _targetPlayer = replicated;
            return replicated;
        }
        return null;
    }

    private bool IsTargetValid(PlayerControllerB player)
    {
        // Excludes players who are uncontrolled, dead, pending execution, in the ship room,
        // untargetable by the base checks, or on the ignore list.
        if (player == null || !player.isPlayerControlled || player.isPlayerDead) return false;
        if (IsExecutionPending(player)) return false; // already being executed
        if (player.isInHangarShipRoom || !PlayerIsTargetable(player, false, false, true) || MobIgnoreBridge.IsIgnored(player)) return false;
        return true;
    }

    private bool IsExecutionPending(PlayerControllerB player)
    {
        // The pending flag clears itself once the suppression window has passed. No separate timer
        // is needed.
        if (!_hasPendingExecution || player == null)
        {
            return false;
        }
        if (Time.time >= _pendingExecutionExpiry)
        {
            _hasPendingExecution = false;
            return false;
        }
        return player.actualClientId == _pendingExecutionClientId;
    }

    private bool CanAttackTarget(PlayerControllerB player)
    {
        if (!IsTargetValid(player))
        {
            return false;
        }

        // Horizontal distance within the start range, for example 52.2 m at scale 12.
        return HorizontalDistance(transform.position, player.transform.position) <= ResolvePlayerAttackStartRange();
    }

    private bool CanContinueAttackTarget(PlayerControllerB player)
    {
        if (!IsTargetValid(player))
        {
            return false;
        }

        // Same checks, with the wider continue range (for example 58.2 m), so a target already
        // being attacked is not dropped at the start-range edge.
        return HorizontalDistance(transform.position, player.transform.position) <= ResolvePlayerAttackContinueRange();
    }

    private Vector3 BuildTargetHoverPosition(Vector3 targetGround)
    {
        // Keeps the approach side: the hover point is placed on the line from the target toward
        // the current body position.
        Vector3 toSeraphim = transform.position - targetGround;
        toSeraphim.y = 0f;
        // When standing almost straight above the target, the point behind the current facing is
        // used instead.
        if (toSeraphim.sqrMagnitude < 0.01f)
        {
            toSeraphim = -GetFacingForward();
            toSeraphim.y = 0f;
        }

        float attackRange = ResolveAttackRange();
        // Stand-off is 0.42 of the attack range, clamped between min(6, 0.35 × range) and max(6,
        // 0.6 × range). A 42 m range gives 17.64 m.
        float idealStandOff = Mathf.Clamp(attackRange * 0.42f, Mathf.Min(6f, attackRange * 0.35f), Mathf.Max(6f, attackRange * 0.6f));
        Vector3 desired = targetGround + toSeraphim.normalized * idealStandOff;
        // Height is the target's ground plus hover height plus bob, raised further by terrain
        // clearance if needed.
        desired.y = targetGround.y + _hoverHeight + GetHoverBob();
        return ApplyFlightClearance(desired);
    }

    private Vector3 BuildIdleHoverPosition()
    {
        float t = Time.time + _hoverSeed;
        // Drift around the ritual point uses different X and Z rates, so the path takes a long
        // time to repeat.
        Vector3 drift = new Vector3(Mathf.Sin(t * 0.18f) * IdleDriftRadius, 0f, Mathf.Cos(t * 0.16f) * IdleDriftRadius);
        Vector3 desired = _ritualPoint + drift;
        desired.y = _ritualPoint.y + _hoverHeight + GetHoverBob();
        return ApplyFlightClearance(desired);
    }

    private void MoveFlyingToward(Vector3 desired, float speed)
    {
        // Raises the goal first, so the straight move aims at a point that already clears the
        // terrain.
        desired = ApplyFlightClearance(desired);
        // Distance allowed this frame. At 60 fps and 9.5 m/s that is about 0.158 m.
        float maxMove = Mathf.Max(FlightGroundProbeIntervalSeconds, speed) * Time.deltaTime;
        Vector3 horizontalMove = Vector3.MoveTowards(transform.position, desired, maxMove);
        Vector3 movedPosition = ApplyFlightClearance(horizontalMove);

        // When the moved point would be under the clearance height, the body climbs toward it at
        // up to 12 m/s rather than jumping up.
        if (movedPosition.y > horizontalMove.y)
        {
            horizontalMove.y = Mathf.MoveTowards(horizontalMove.y, movedPosition.y, FlightClearanceClimbSpeed * Time.deltaTime);
        }

        transform.position = horizontalMove;
    }

    private Vector3 ApplyFlightClearance(Vector3 position)
    {
        float groundY;
        // Clearance only ever raises the height. With no ground hit the position is returned
        // unchanged.
        if (TrySampleGroundHeight(position, out groundY))
        {
            position.y = Mathf.Max(position.y, groundY + ResolveTerrainClearance());
        }

        return position;
    }

    private float ResolveTerrainClearance()
    {
        // Clearance is max(hover, scale × 2.05) clamped to 14..55, and never more than the hover
        // height. Hover 23 at scale 12 gives min(24.6, 23) = 23 m.
        return Mathf.Min(Mathf.Clamp(Mathf.Max(_hoverHeight, _scale * 2.05f), 14f, 55f), _hoverHeight);
    }

    private bool TrySampleGroundHeight(Vector3 position, out float groundY)
    {
        float now = Time.time;

        // Recent nearby samples are reused outside the rise; during the rise every call probes.
        if (!_rising)
        {
            // A cached sample counts if it is under 0.1 s old and within 2 m horizontally. It
            // returns the cached hit flag and height, a miss included.
            for (int i = 0; i < _groundProbeSamples.Length; i++)
            {
                GroundProbeSample cached = _groundProbeSamples[i];
                if (cached.Valid
                    && now - cached.Time < FlightGroundProbeIntervalSeconds)
                {
                    float sampleDeltaX = cached.X - position.x;
                    float sampleDeltaZ = cached.Z - position.z;
                    if (sampleDeltaX * sampleDeltaX + sampleDeltaZ * sampleDeltaZ <= FlightGroundProbeReuseRadius * FlightGroundProbeReuseRadius)
                    {
                        groundY = cached.GroundY;
                        return cached.Hit;
                    }
                }
            }
        }

        // Triggers are ignored. On a miss groundY is 0 and the caller leaves the height alone.
        bool terrainHit = Physics.Raycast(position + Vector3.up * FlightGroundProbeHeight, Vector3.down, out RaycastHit hit, FlightGroundProbeDistance, GetGroundProbeMask(), QueryTriggerInteraction.Ignore);
        groundY = terrainHit ? hit.point.y : 0f;
        _groundProbeSamples[_groundProbeNextSlot] = new GroundProbeSample
        {
            Valid = true,
            Time = now,
            X = position.x,
            Z = position.z,
            Hit = terrainHit,
            GroundY = groundY,
        };
        // Alternates between the two slots, so the older sample is always the one replaced.
        _groundProbeNextSlot = (_groundProbeNextSlot + 1) % _groundProbeSamples.Length;
        return terrainHit;
    }

    private static int GetGroundProbeMask()
    {
        // Resolved once and shared by all instances.
        if (_groundProbeMaskResolved)
        {
            return _groundProbeMask;
        }

        // Every layer except the enemy, player, scan node and ignore-raycast layers, so the probe
        // hits terrain instead of the body or the players.
        int mask = ~0;
        ExcludeLayer(ref mask, "Enemies");
        ExcludeLayer(ref mask, "Player");
        ExcludeLayer(ref mask, "ScanNode");
        ExcludeLayer(ref mask, "Ignore Raycast");
        _groundProbeMask = mask;
        _groundProbeMaskResolved = true;
        return _groundProbeMask;
    }

    private static void ExcludeLayer(ref int mask, string layerName)
    {
        // NameToLayer returns -1 for an unknown name, and such layers are left in the mask.
        int layer = LayerMask.NameToLayer(layerName);
        if (layer >= 0)
        {
            mask &= ~(1 << layer);
        }
    }

    private float GetHoverBob()
    {
        // Bob of ±1.1 m with a period of 2π / 0.31, about 20 s.
        return Mathf.Sin((Time.time + _hoverSeed) * 0.31f) * HoverBobMeters;
    }

    private void StopAgentMotion()
    {
        // Disables the agent outright, since flight moves the transform directly. Once it is
        // disabled, later calls return here.
        if (_agent == null || !_agent.enabled)
            return;
        // Only agent disables after the rise go into the frame cost report.
        if (_initialized && !_rising)
            _frameCost.AddAgentToggle();
        try
        {
            if (_agent.isOnNavMesh)
            {
                // ResetPath is only called on the navmesh. Any exception while stopping is
                // ignored.
                _agent.ResetPath();
            }
            _agent.isStopped = true;
            _agent.enabled = false;
        }
        catch
        {
        }
    }

    private static Vector3 GetPlayerGroundPosition(PlayerControllerB player)
    {
        // These helpers return Vector3.zero for a null argument. Cultists are aimed 1.55 m above
        // their feet.
        return player != null ? player.transform.position : Vector3.zero;
    }

    private static Vector3 GetCultistGroundPosition(CongregantAI cultist)
    {
        return cultist != null ? cultist.transform.position : Vector3.zero;
    }

    private static Vector3 GetCultistAimPoint(CongregantAI cultist)
    {
        return cultist != null ? cultist.transform.position + Vector3.up * 1.55f : Vector3.zero;
    }

    private static ulong GetNetworkObjectId(NetworkBehaviour behaviour)
    {
        // 0 stands for "no object". FindCultistByNetworkObjectId also treats id 0 as nothing.
        return behaviour != null && behaviour.NetworkObject != null ? behaviour.NetworkObject.NetworkObjectId : 0UL;
    }

    private static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        // Drops the heights and measures only the ground-plane distance.
        a.y = 0f;
        b.y = 0f;
        return Vector3.Distance(a, b);
    }

    private void KillTarget(PlayerControllerB target)
    {
        // A dead or missing player needs no kill.
        if (target == null || target.isPlayerDead)
        {
            return;
        }

        // The body is thrown 24 m/s upward plus up to 6 m/s in a random direction, and placed 1.2
        // m higher. Without a spawned network object, only the owning machine runs the kill,
        // directly.
        Vector3 bodyVelocity = Vector3.up * 24f + Random.insideUnitSphere * 6f;
        Vector3 positionOffset = Vector3.up * 1.2f;

        // Without a spawned network object, execute directly on the owning machine.
        if (NetworkObject == null || !NetworkObject.IsSpawned || !IsServerAuthority())
        {
            if (target.IsOwner)
            {
                ExecutePlayerLocal(target, bodyVelocity, positionOffset);
            }
            return;
        }

        // Replicate the kill to the victim's own client; retargeting stays suppressed until
        // the death is confirmed or the pending window expires.
        _pendingExecutionClientId = target.actualClientId;
        // The suppression window (4 s) is longer than both confirmation windows together (3.5 s).
        _hasPendingExecution = true;
        _pendingExecutionExpiry = Time.time + PendingExecutionSuppressSeconds;
        // Each send gets a new serial, so a later re-send is not dropped as a duplicate.
        ExecutePlayerClientRpc(target.actualClientId, bodyVelocity, positionOffset, ++_playerKillSerial);
        // Watches for confirmation of the death. It resends once, and as a last resort either
        // completes the kill locally or aborts it.
        StartCoroutine(ConfirmExecutionKill(target, target.actualClientId, bodyVelocity, positionOffset));
    }

    private IEnumerator ConfirmExecutionKill(PlayerControllerB victim, ulong victimClientId, Vector3 bodyVelocity, Vector3 positionOffset)
    {
        // Two windows of 1.75 s. Each stops early if the victim object is gone, the victim died,
        // or the victim's owner left.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            float deadline = Time.time + ExecutionConfirmSeconds;
            while (Time.time < deadline)
            {
                if (victim == null)
                {
                    ClearPendingExecution(victimClientId);
                    yield break;
                }
                if (victim.isPlayerDead)
                {
                    ClearPendingExecution(victimClientId);
                    yield break;
                }
                // Once the victim's owning client has left, the kill can no longer be confirmed.
                if (!IsExecutionOwnerPresent(victim, victimClientId))
                {
                    // The owner leaving counts as an abort: effects are cleared and the lock
                    // released.
                    AbortExecution(victimClientId, "victim owner left the session");
                    yield break;
                }
                yield return null;
            }
            // The kill is re-sent only after the first window runs out, with a new serial.
            if (attempt == 0)
            {
                ContractsBootstrap.Log?.LogWarning(string.Format(
                    "[MoonContracts.Cult] Seraphim execution unconfirmed for client {0} after {1:F2}s; re-issuing the kill.",
                    victimClientId, ExecutionConfirmSeconds));
                if (NetworkObject != null && NetworkObject.IsSpawned && IsServerAuthority())
                {
                    ExecutePlayerClientRpc(victimClientId, bodyVelocity, positionOffset, ++_playerKillSerial);
                }
            }
        }
        // Last resort: if this machine owns the victim, complete the execution locally.
        if (victim != null
            && !victim.isPlayerDead
            && victim.isPlayerControlled
            && victim.IsOwner)
        {
            // Reached only after both windows fail. The kill completes here only if this machine
            // owns the still-living victim.
            ContractsBootstrap.Log?.LogWarning(string.Format(
                "[MoonContracts.Cult] Seraphim execution still unconfirmed for client {0}; completing it locally as the current owner.", victimClientId));
            ExecutePlayerLocal(victim, bodyVelocity, positionOffset);
            ClearPendingExecution(victimClientId);
            yield break;
        }
        // Otherwise the execution is aborted, and the effects are cleared on every client.
        AbortExecution(victimClientId, "kill never confirmed");
    }

    private static bool IsExecutionOwnerPresent(PlayerControllerB victim, ulong victimClientId)
    {
        // A dead victim counts as present, since the kill is then confirmed.
        if (victim == null)
        {
            return false;
        }
        if (victim.isPlayerDead)
        {
            return true;
        }
        if (!victim.isPlayerControlled || victim.disconnectedMidGame)
        {
            return false;
        }
        NetworkManager manager = NetworkManager.Singleton;
        // Without a listening server there is no list of connected clients, so presence is
        // assumed.
        if (manager == null || !manager.IsListening || !manager.IsServer)
        {
            return true; // no server bookkeeping to consult
        }
        // On the server, the victim is present if it is the host itself or still in the connected
        // client list.
        return victimClientId == manager.LocalClientId || manager.ConnectedClients.ContainsKey(victimClientId);
    }

    // Clears the pending execution and the execution visuals on every client.
    private void AbortExecution(ulong victimClientId, string reason)
    {
        // Clears the pending entry for this victim only, then removes the beam and effects on all
        // clients if spawned, otherwise only here.
        ClearPendingExecution(victimClientId);
        if (NetworkObject != null && NetworkObject.IsSpawned && IsServerAuthority())
        {
            ClearExecutionEffectsClientRpc();
        }
        else
        {
            ClearExecutionEffectsLocal();
        }
        ContractsBootstrap.Log?.LogWarning(string.Format(
            "[MoonContracts.Cult] Seraphim execution aborted for client {0} ({1}); cleared execution effects and released the target lock.",
            victimClientId, reason));
    }

    private void ClearPendingExecution(ulong victimClientId)
    {
        // Only clears when the pending entry belongs to this victim. A newer pending execution for
        // another client is kept.
        if (_hasPendingExecution && _pendingExecutionClientId == victimClientId)
        {
            _hasPendingExecution = false;
        }
    }

    private void ClearExecutionEffectsLocal()
    {
        // Removes the beam and the last explosion and blood effects this machine created.
        StopBeamLocal();
        if (_lastExplosionEffect != null)
        {
            Destroy(_lastExplosionEffect);
            _lastExplosionEffect = null;
        }
        if (_lastBloodEffect != null)
        {
            Destroy(_lastBloodEffect);
            _lastBloodEffect = null;
        }
    }

    [ClientRpc]
    private void ExecutePlayerClientRpc(ulong victimClientId, Vector3 bodyVelocity, Vector3 positionOffset, int serial)
    {
        // Duplicates (including re-issued kills) must not execute again.
        if (serial <= _lastAppliedPlayerKillSerial)
        {
            return;
        }
        // The serial is recorded before the victim lookup, so clients that do not own the victim
        // move their counter forward too.
        _lastAppliedPlayerKillSerial = serial;
        PlayerControllerB victim = FindPlayerByClientId(victimClientId);
        // Only the owning client runs the kill of its player.
        if (victim == null || victim.isPlayerDead || !victim.IsOwner)
        {
            return;
        }

        // The owning client performs the kill of its own player.
        ExecutePlayerLocal(victim, bodyVelocity, positionOffset);
    }

    private static void ExecutePlayerLocal(PlayerControllerB victim, Vector3 bodyVelocity, Vector3 positionOffset)
    {
        try
        {
            // Kills with a blast and the given launch velocity and body offset. If that throws,
            // 500 blast damage is tried instead, and any second failure is only logged.
            victim.KillPlayer(bodyVelocity, true, CauseOfDeath.Blast, 0, positionOffset, false);
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogDebug("[MoonContracts.Cult] Seraphim KillPlayer skipped, falling back to blast damage: " + ex.Message);
            try
            {
                victim.DamagePlayer(500, true, true, CauseOfDeath.Blast, 0, false, default(Vector3));
            }
            catch (Exception ex2)
            {
                ContractsBootstrap.Log?.LogDebug("[MoonContracts.Cult] Seraphim blast damage skipped: " + ex2.Message);
            }
        }
    }

    private void KillCultistTarget(CongregantAI target)
    {
        if (target == null || target.isEnemyDead)
        {
            return;
        }
        // The network object and the game object are taken before the kill call, so both can still
        // be used after it.
        NetworkObject targetNetworkObject = target.NetworkObject;
        GameObject targetObject = target.gameObject;
        try
        {
            target.KillBySeraphimServer();
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogDebug("[MoonContracts.Cult] Seraphim cultist execution skipped: " + ex.Message);
        }
        // No remains are left behind: hide the cultist, then despawn or destroy it.
        HideExecutedCultist(targetObject);
        // Hides the cultist first, so nothing is seen in the moment before it is despawned or
        // destroyed.
        try
        {
            // A spawned object is despawned with destroy; an unspawned one is destroyed. If
            // despawning throws, the object is destroyed directly.
            if (targetNetworkObject != null && targetNetworkObject.IsSpawned)
            {
                targetNetworkObject.Despawn(true);
            }
            else if (targetObject != null)
            {
                Destroy(targetObject);
            }
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogDebug("[MoonContracts.Cult] Seraphim cultist despawn skipped: " + ex.Message);
            if (targetObject != null)
            {
                Destroy(targetObject);
            }
        }
    }

    private static void HideExecutedCultist(GameObject targetObject)
    {
        if (targetObject == null)
        {
            return;
        }
        // Disables every renderer and collider, inactive children included, so the hidden body can
        // no longer be seen or hit.
        Renderer[] renderers = targetObject.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer != null)
            {
                renderer.enabled = false;
            }
        }
        Collider[] colliders = targetObject.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            Collider collider = colliders[i];
            if (collider != null)
            {
                collider.enabled = false;
            }
        }
    }

    private void EnsureRuntimeComponentsSafe()
    {
        try
        {
            // Any setup exception is caught and logged once, so the AI keeps running even if a
            // visual part failed.
            EnsureRuntimeComponents();
        }
        catch (Exception ex)
        {
            if (_runtimeComponentFailureLogged)
            {
                return;
            }

            _runtimeComponentFailureLogged = true;
            ContractsBootstrap.Log?.LogWarning(string.Format("[MoonContracts.Cult] Seraphim runtime component setup failed; summon AI will continue without blocking on visuals: {0}", ex));
        }
    }

    private void EnsureRuntimeComponents()
    {
        // Every piece is created or looked up only while still missing, so this can be called
        // every frame at little cost.
        EnsureBehaviourStates();
        // Fills in the enemy type from the asset loader only when none is set yet.
        if (enemyType == null && ContractAssetLoader.SeraphimEnemyType != null)
        {
            enemyType = ContractAssetLoader.SeraphimEnemyType;
        }

        if (_agent == null)
        {
            _agent = GetComponent<NavMeshAgent>();
            if (_agent != null)
            {
                agent = _agent;
                _agent.updateRotation = false;
                // Agent rotation is handled here rather than by the agent, and its base offset is
                // set to the hover height.
                _agent.baseOffset = Mathf.Max(0f, _hoverHeight);
            }
        }

        // The composite visual is set up before the animator lookup, so _animator already points
        // at the first visual animator when one exists.
        EnsureCompositeVisual();

        if (_animator == null)
        {
            _animator = GetComponentInChildren<Animator>(true);
            if (_animator != null)
            {
                if (_animator.runtimeAnimatorController == null && ContractAssetLoader.SeraphimController != null)
                {
                    _animator.runtimeAnimatorController = ContractAssetLoader.SeraphimController;
                }
                _animator.applyRootMotion = false;
                _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Root of the rise animation whose local offset ApplyRiseRootCorrection scales.
                // ConfigureVisualAnimators replaces this with one entry per visual animator.
                _riseAnimationRoots = new[]
                {
                    _animator.transform.Find("Ophanim/Root"),
                };
            }
        }

        if (creatureAnimator == null)
        {
            creatureAnimator = _animator;
        }

        EnsureVisibilityAura();
        EnsureScanNode();
        EnsureFlightCollisionMode();
        EnsureSeraphimLights();

        if (_voiceSource == null)
        {
            // Arguments: child name, local position, spatial blend, volume, min and max distance,
            // priority. Voice and beam are 3D sources 2.5 m up.
            _voiceSource = EnsureAudioSource("SeraphimVoiceSource", new Vector3(0f, 2.5f, 0f), 1f, 0.92f, 18f, 170f, 68);
        }

        if (_beamSource == null)
        {
            _beamSource = EnsureAudioSource("SeraphimBeamSource", new Vector3(0f, 2.5f, 0f), 1f, 0.88f, 16f, 150f, 66);
        }

        if (_chantSource == null)
        {
            // The chant has spatial blend 0, so it plays at full level regardless of where the
            // listener stands.
            _chantSource = EnsureAudioSource("SeraphimGlobalChantSource", Vector3.zero, 0f, 0.92f, 1f, 500f, 42);
        }

        if (_executionImpactSource == null)
        {
            _executionImpactSource = EnsureAudioSource("SeraphimExecutionImpactSource", new Vector3(0f, 2.5f, 0f), 1f, 1f, 14f, 170f, 58);
        }

        // The base enemy's voice and effect sources are pointed at the Seraphim's own sources if
        // they are unset.
        if (creatureVoice == null)
        {
            creatureVoice = _voiceSource;
        }

        if (creatureSFX == null)
        {
            creatureSFX = _beamSource;
        }
    }

    private void EnsureCompositeVisual()
    {
        // Once prepared, the only remaining work is the delayed animator rebind, done the first
        // time the object is active.
        if (_compositeVisualPrepared)
        {
            // A visual prepared while inactive gets its animators rebound once it becomes active.
            if (_visualAnimatorRebindPending && gameObject.activeInHierarchy)
            {
                _visualAnimatorRebindPending = false;
                for (int i = 0; i < _visualAnimators.Length; i++)
                {
                    if (_visualAnimators[i] != null)
                    {
                        RebindVisualAnimator(_visualAnimators[i]);
                    }
                }
            }
            return;
        }

        // The search is repeated on every call until both animators and model renderers exist.
        Animator[] visualAnimators = GetComponentsInChildren<Animator>(true);
        Renderer[] visualRenderers = GetModelRenderers(transform);
        if (visualAnimators.Length > 0 && visualRenderers.Length > 0)
        {
            // Switches on every inactive parent of the found renderers and animators before they
            // are cached and configured.
            EnsureVisualHierarchyActive(visualRenderers, visualAnimators);
            _compositeVisualPrepared = true;
            _visualAnimators = visualAnimators;
            SetModelRenderers(visualRenderers);
            ConfigureVisualAnimators(_visualAnimators);
            // The first visual animator becomes the primary animator and the base enemy's
            // animator.
            _animator = _visualAnimators[0];
            creatureAnimator = _animator;
            ContractsBootstrap.Log?.LogInfo(string.Format(
                "[MoonContracts.Cult] Using animated Seraphim fullmesh visual; baseRenderers={0}, animators={1}.",
                visualRenderers.Length,
                _visualAnimators.Length));
        }
        else if (!_visualMissingLogged)
        {
            // The missing-visual warning is logged only once. Later calls keep retrying without
            // logging.
            _visualMissingLogged = true;
            ContractsBootstrap.Log?.LogWarning(string.Format(
                "[MoonContracts.Cult] Seraphim fullmesh visual has no animated renderers yet (animators={0}, renderers={1}); will retry before showing the enemy.",
                visualAnimators.Length,
                visualRenderers.Length));
        }
    }

    // Model renderers only: skips scan-node, line and particle renderers.
    private static Renderer[] GetModelRenderers(Transform root)
    {
        if (root == null)
        {
            return Array.Empty<Renderer>();
        }
        // Counts first, so the original array can be returned without a copy when nothing is
        // filtered out.
        Renderer[] all = root.GetComponentsInChildren<Renderer>(true);
        if (all == null || all.Length == 0)
        {
            return Array.Empty<Renderer>();
        }
        int count = 0;
        for (int i = 0; i < all.Length; i++)
        {
            Renderer r = all[i];
            // Skips renderers under a scan node, line renderers (aura and beam) and particle
            // renderers.
            if (r == null || r.GetComponentInParent<ScanNodeProperties>(true) != null
                || r is LineRenderer || r is ParticleSystemRenderer)
            {
                continue;
            }
            count++;
        }
        if (count == all.Length)
        {
            return all;
        }
        Renderer[] filtered = new Renderer[count];
        int index = 0;
        for (int i = 0; i < all.Length; i++)
        {
            Renderer r = all[i];
            if (r == null || r.GetComponentInParent<ScanNodeProperties>(true) != null
                || r is LineRenderer || r is ParticleSystemRenderer)
            {
                continue;
            }
            filtered[index++] = r;
        }
        return filtered;
    }

    private void ConfigureVisualAnimators(Animator[] animators)
    {
        if (animators == null)
        {
            return;
        }

        // Rise roots are replaced with one entry per animator, and the eye bone is searched again.
        _riseAnimationRoots = new Transform[animators.Length];
        _eyeBone = null;
        // A visual set up while inactive waits for its first activation to rebind. Rebinding an
        // inactive animator would not take.
        bool activeHierarchy = gameObject.activeInHierarchy;
        _visualAnimatorRebindPending = !activeHierarchy;
        for (int i = 0; i < animators.Length; i++)
        {
            Animator animator = animators[i];
            if (animator == null)
            {
                continue;
            }

            _riseAnimationRoots[i] = animator.transform.Find("Ophanim/Root");
            // The first animator whose hierarchy contains the eye path supplies the eye bone.
            if (_eyeBone == null)
            {
                _eyeBone = animator.transform.Find(MainEyeBonePath);
            }
            animator.enabled = true;
            if (animator.runtimeAnimatorController == null && ContractAssetLoader.SeraphimController != null)
            {
                animator.runtimeAnimatorController = ContractAssetLoader.SeraphimController;
            }
            // Forces the looping clips to WrapMode.Loop before any state is played.
            ConfigureLoopingSeraphimAnimationClips(animator.runtimeAnimatorController);
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Root motion off and always-animate culling, so the animators keep posing even off
            // screen.
            animator.updateMode = AnimatorUpdateMode.Normal;
            // Active visuals are rebound right away; inactive ones wait for their first show.
            if (activeHierarchy)
            {
                RebindVisualAnimator(animator);
            }
        }
    }

    private static void RebindVisualAnimator(Animator animator)
    {
        try
        {
            // Rebinds the animator to the current hierarchy, then evaluates it with zero time so
            // the pose is written at once.
            animator.Rebind();
            animator.Update(0f);
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogDebug("[MoonContracts.Cult] Seraphim animator rebind skipped: " + ex.Message);
        }
    }

    private void EnsureBehaviourStates()
    {
        // Four states are needed: index 3 ("Dead") is selected by both death paths.
        if (enemyBehaviourStates != null && enemyBehaviourStates.Length >= 4)
        {
            return;
        }

        enemyBehaviourStates = new EnemyBehaviourState[]
        {
            new EnemyBehaviourState { name = "Rising", IsAnimTrigger = false, parameterString = string.Empty },
            new EnemyBehaviourState { name = "Chasing", IsAnimTrigger = false, parameterString = string.Empty },
            new EnemyBehaviourState { name = "Attacking", IsAnimTrigger = false, parameterString = string.Empty },
            new EnemyBehaviourState { name = "Dead", IsAnimTrigger = false, parameterString = string.Empty },
        };
    }

    private AudioSource EnsureAudioSource(string childName, Vector3 localPosition, float spatialBlend, float volume, float minDistance, float maxDistance, int priority)
    {
        // Reuses a child with the given name if one exists. Local position is only set on a newly
        // created child.
        Transform existing = transform.Find(childName);
        GameObject go;
        if (existing == null)
        {
            go = new GameObject(childName);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = localPosition;
        }
        else
        {
            go = existing.gameObject;
        }

        AudioSource source = go.GetComponent<AudioSource>();
        if (source == null)
        {
            source = go.AddComponent<AudioSource>();
        }

        // Settings are applied every time, including to an existing source: linear rolloff, no
        // autoplay, no looping.
        source.playOnAwake = false;
        source.spatialBlend = spatialBlend;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.volume = volume;
        source.minDistance = minDistance;
        source.maxDistance = maxDistance;
        source.priority = priority;
        source.loop = false;
        return source;
    }

    private void EnsureSeraphimLights()
    {
        if (_passiveLight == null)
        {
            // The passive light is on whenever alive. The rise light starts at intensity 0 and
            // only shines during the rise.
            _passiveLight = EnsurePointLight("SeraphimPassiveLight", Vector3.zero, new Color(1f, 0.88f, 0.58f, 1f), 48f, 3.2f);
        }

        if (_riseLight == null)
        {
            _riseLight = EnsurePointLight("SeraphimRisingLight", Vector3.down * 0.15f, new Color(0.92f, 0.98f, 1f, 1f), 64f, 0f);
        }
    }

    private Light EnsurePointLight(string childName, Vector3 localPosition, Color color, float range, float intensity)
    {
        // Reuses a child with the given name if it exists, then forces a point light with no
        // shadows and the given colour, range and intensity.
        Transform existing = transform.Find(childName);
        GameObject go;
        if (existing == null)
        {
            go = new GameObject(childName);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = localPosition;
        }
        else
        {
            go = existing.gameObject;
        }

        Light light = go.GetComponent<Light>();
        if (light == null)
        {
            light = go.AddComponent<Light>();
        }

        light.type = LightType.Point;
        light.color = color;
        light.range = range;
        light.intensity = intensity;
        light.shadows = LightShadows.None;
        light.enabled = true;
        return light;
    }

    private void UpdateSeraphimLights()
    {
        if (_passiveLight == null && _riseLight == null)
        {
            return;
        }

        // Lights only show while the Seraphim is alive and active. Enabling and disabling writes
        // only when the state changes.
        bool liveLightActive = !isEnemyDead && gameObject.activeInHierarchy;
        float now = Time.time;
        // Intensity pulses update on the shared light pulse interval, and also right away on the
        // frame a light is switched on.
        bool tickPulse = SeraphimFrameBudget.IsTickDue(now, _lightPulseTickTime, SeraphimFrameBudget.LightPulseIntervalSeconds);
        if (tickPulse)
        {
            _lightPulseTickTime = now;
        }

        if (_passiveLight != null)
        {
            bool wasEnabled = _passiveLight.enabled;
            if (wasEnabled != liveLightActive)
            {
                _passiveLight.enabled = liveLightActive;
            }
            if (liveLightActive)
            {
                // Passive light: 58 m range while rising and 42 m after. Intensity is 5.4 rising,
                // 4.8 while the beam is active, and 2.7 otherwise, each ±0.35 pulse.
                SetLightRange(_passiveLight, _rising ? 58f : 42f);
                if (tickPulse || !wasEnabled)
                {
                    float passivePulse = Mathf.Sin((now + _hoverSeed) * 2.1f) * 0.35f;
                    SetLightIntensity(_passiveLight, (_rising ? 5.4f : (_beamActive ? 4.8f : 2.7f)) + passivePulse);
                }
            }
        }

        if (_riseLight != null)
        {
            bool livingRiseLight = liveLightActive && _rising;
            bool wasEnabled = _riseLight.enabled;
            if (wasEnabled != livingRiseLight)
            {
                _riseLight.enabled = livingRiseLight;
            }
            if (livingRiseLight)
            {
                if (tickPulse || !wasEnabled)
                {
                    // Rise light flickers between 8.5 and 12 in intensity and between 66 and 78 m
                    // in range.
                    SetLightIntensity(_riseLight, 8.5f + Mathf.Abs(Mathf.Sin((now + _hoverSeed) * 4.8f)) * 3.5f);
                    SetLightRange(_riseLight, 66f + Mathf.Abs(Mathf.Sin(now * 3.2f)) * 12f);
                }
            }
        }
    }

    // Value-guarded writes: only real changes reach the light.
    private static void SetLightRange(Light light, float range)
    {
        // These helpers write only when the value differs.
        if (light.range != range)
        {
            light.range = range;
        }
    }

    private static void SetLightIntensity(Light light, float intensity)
    {
        if (light.intensity != intensity)
        {
            light.intensity = intensity;
        }
    }

    private void EnsureVisualHierarchyActive(Renderer[] renderers, Animator[] animators)
    {
        // Activates the chain from each found renderer and animator up to, but not including, this
        // root.
        if (renderers != null)
        {
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                {
                    SetActiveUpToRoot(renderers[i].transform, transform);
                }
            }
        }

        if (animators != null)
        {
            for (int i = 0; i < animators.Length; i++)
            {
                if (animators[i] != null)
                {
                    SetActiveUpToRoot(animators[i].transform, transform);
                }
            }
        }
    }

    private static void SetActiveUpToRoot(Transform leaf, Transform root)
    {
        // Walks from the leaf up to the root and activates every object along the way. The root's
        // own state is left alone, and a leaf that is the root itself changes nothing.
        for (Transform cursor = leaf; cursor != null; cursor = cursor.parent)
        {
            if (cursor == root)
            {
                break;
            }

            cursor.gameObject.SetActive(true);
        }
    }

    private void EnsureFlightCollisionMode()
    {
        // Runs once per instance. It is logged with how many triggers were kept and how many model
        // colliders were disabled.
        if (_collisionPrepared)
        {
            return;
        }

        int triggerCount = 0;
        int disabledModelColliders = 0;
        Collider[] colliders = GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            Collider collider = colliders[i];
            if (collider == null)
            {
                continue;
            }

            // Scan node colliders become triggers so scanning still detects them.
            if (collider.GetComponentInParent<ScanNodeProperties>(true) != null)
            {
                collider.enabled = true;
                collider.isTrigger = true;
                triggerCount++;
                continue;
            }

            // Keep only the enemy hit colliders as triggers; all other model colliders are disabled.
            if (ShouldKeepFlightTrigger(collider))
            {
                ConfigureFlightTrigger(collider);
                triggerCount++;
            }
            else
            {
                collider.enabled = false;
                disabledModelColliders++;
            }
        }

        // A kinematic, gravity-free body lets the triggers register contacts while the flight code
        // moves the transform itself.
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb == null)
        {
            rb = gameObject.AddComponent<Rigidbody>();
        }
        rb.isKinematic = true;
        rb.useGravity = false;
        _collisionPrepared = true;
        ContractsBootstrap.Log?.LogInfo(string.Format("[MoonContracts.Cult] Seraphim flight collision prepared: triggers={0}, disabledModelColliders={1}.", triggerCount, disabledModelColliders));
    }

    private static bool ShouldKeepFlightTrigger(Collider collider)
    {
        if (collider == null)
        {
            return false;
        }
        // A collider is kept as a hit trigger if it carries the enemy collision component, or if
        // it or any parent is named SeraphimEnemyHitProxy.
        if (collider.GetComponent<EnemyAICollisionDetect>() != null)
        {
            return true;
        }
        for (Transform t = collider.transform; t != null; t = t.parent)
        {
            if (string.Equals(t.name, "SeraphimEnemyHitProxy", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private void ConfigureFlightTrigger(Collider collider)
    {
        // Reshapes the kept trigger around its own origin, sized from the scale.
        collider.enabled = true;
        collider.isTrigger = true;

        if (collider is CapsuleCollider capsule)
        {
            capsule.center = Vector3.zero;
            // At scale 12 the capsule radius is 1.44, capped at 1.35, and the height 3.84, capped
            // at 3.25. A sphere gets radius 1.65 and a box a side of 3.36.
            capsule.radius = Mathf.Clamp(0.12f * _scale, 0.35f, 1.35f);
            capsule.height = Mathf.Clamp(0.32f * _scale, 0.8f, 3.25f);
        }
        else if (collider is SphereCollider sphere)
        {
            sphere.center = Vector3.zero;
            sphere.radius = Mathf.Clamp(0.14f * _scale, 0.4f, 1.65f);
        }
        else if (collider is BoxCollider box)
        {
            box.center = Vector3.zero;
            float s = Mathf.Clamp(0.28f * _scale, 0.8f, 3.5f);
            box.size = Vector3.one * s;
        }

        // A body on the trigger itself is made kinematic and gravity-free as well.
        Rigidbody rb = collider.GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.isKinematic = true;
            rb.useGravity = false;
        }
    }

    // Builds the shared materials, gradients and ring points ahead of the first visible frame.
    internal static void PrewarmSharedVisuals()
    {
        // Each getter builds its object on first call and caches it, so later summons reuse them.
        GetSharedAuraMaterial();
        GetSharedBeamMaterial();
        GetSharedAuraGradient();
        GetSharedBeamGradient();
        GetAuraRingPoints(Vector3.forward);
        GetAuraRingPoints(Vector3.up);
        GetAuraRingPoints(Vector3.right);
    }

    private void EnsureVisibilityAura()
    {
        // Built once per instance. It is reset to visible, with a fresh tick time and segment
        // count.
        if (_visibilityAuraRoot != null)
        {
            return;
        }

        GameObject root = new GameObject("SeraphimVisibilityAura");
        root.transform.SetParent(transform, false);
        root.transform.localPosition = Vector3.zero;
        root.transform.localRotation = Quaternion.identity;
        root.transform.localScale = Vector3.one;
        _visibilityAuraRoot = root.transform;
        _auraVisible = true;
        _auraTickTime = float.NegativeInfinity;
        _auraSegmentCount = 0;

        // One ring per plane. The normal axis picks both the plane and the cached radius.
        _auraRings[0] = CreateAuraRing("AuraRingXY", Vector3.forward);
        _auraRings[1] = CreateAuraRing("AuraRingXZ", Vector3.up);
        _auraRings[2] = CreateAuraRing("AuraRingYZ", Vector3.right);
    }

    private LineRenderer CreateAuraRing(string name, Vector3 normalAxis)
    {
        // Without the aura root there is nothing to attach a ring to.
        if (_visibilityAuraRoot == null)
        {
            return null;
        }

        GameObject go = new GameObject(name);
        go.transform.SetParent(_visibilityAuraRoot, false);

        LineRenderer line = go.AddComponent<LineRenderer>();
        // Local space, so the rings follow the aura root's spin and the body's scale. loop=true
        // closes the circle.
        line.useWorldSpace = false;
        line.loop = true;
        line.numCapVertices = 4;
        line.numCornerVertices = 4;
        line.widthMultiplier = AuraRingWidth;
        line.alignment = LineAlignment.View;
        line.colorGradient = GetSharedAuraGradient();
        line.shadowCastingMode = ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.allowOcclusionWhenDynamic = false;

        Material material = GetSharedAuraMaterial();
        if (material != null)
        {
            line.sharedMaterial = material;
        }

        // The shared cached points are handed to this ring's positions, and the count is added to
        // the aura segment total.
        Vector3[] points = GetAuraRingPoints(normalAxis);
        line.positionCount = points.Length;
        line.SetPositions(points);
        _auraSegmentCount += points.Length;

        return line;
    }

    // Ring points are built once per axis and shared.
    private static Vector3[] GetAuraRingPoints(Vector3 normalAxis)
    {
        // Radii in local units: 1.02 for the horizontal ring, 0.88 for the ring around X, and 1.16
        // for every other axis.
        if (normalAxis == Vector3.up)
        {
            return _auraRingPointsXZ ?? (_auraRingPointsXZ = BuildAuraRingPoints(normalAxis, 1.02f));
        }
        if (normalAxis == Vector3.right)
        {
            return _auraRingPointsYZ ?? (_auraRingPointsYZ = BuildAuraRingPoints(normalAxis, 0.88f));
        }

        return _auraRingPointsXY ?? (_auraRingPointsXY = BuildAuraRingPoints(normalAxis, 1.16f));
    }

    private static Vector3[] BuildAuraRingPoints(Vector3 normalAxis, float radius)
    {
        // 96 evenly spaced points, 3.75 degrees apart. The closing segment comes from the line
        // renderer's loop flag.
        Vector3[] points = new Vector3[AuraRingSegments];
        for (int i = 0; i < points.Length; i++)
        {
            float angle = (i / (float)points.Length) * Mathf.PI * 2f;
            if (normalAxis == Vector3.up)
            {
                points[i] = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            }
            else if (normalAxis == Vector3.right)
            {
                points[i] = new Vector3(0f, Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
            }
            else
            {
                points[i] = new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0f);
            }
        }
        return points;
    }

    private static Material GetSharedAuraMaterial()
    {
        // Built once. The unlit colour is also set when the shader has that property.
        if (_sharedAuraMaterial == null)
        {
            _sharedAuraMaterial = CreateGlowLineMaterial("SeraphimVisibilityAuraMaterial", AuraRingColor, AuraRingEmission);
            if (_sharedAuraMaterial != null && _sharedAuraMaterial.HasProperty("_UnlitColor"))
            {
                _sharedAuraMaterial.SetColor("_UnlitColor", AuraRingColor);
            }
        }

        return _sharedAuraMaterial;
    }

    private static Material GetSharedBeamMaterial()
    {
        if (_sharedBeamMaterial == null)
        {
            // Beam colour at 0.94 alpha, with emission 2.4 times the colour.
            _sharedBeamMaterial = CreateGlowLineMaterial("SeraphimHolyBeamMaterial", new Color(1f, 0.94f, 0.42f, 0.94f), 2.4f);
        }

        return _sharedBeamMaterial;
    }

    private static Material CreateGlowLineMaterial(string name, Color color, float emission)
    {
        // Tries shaders in order and takes the first one found. With none found it returns null,
        // and callers keep the line's default material.
        Shader shader = Shader.Find("HDRP/Unlit")
            ?? Shader.Find("Universal Render Pipeline/Unlit")
            ?? Shader.Find("Unlit/Color")
            ?? Shader.Find("Sprites/Default")
            ?? Shader.Find("Standard");
        if (shader == null)
        {
            return null;
        }

        Material material = new Material(shader)
        {
            name = name,
            hideFlags = HideFlags.DontUnloadUnusedAsset,
        };
        // Colour and emission are written to whichever of the common property names the chosen
        // shader has.
        if (material.HasProperty("_BaseColor"))
        {
            material.SetColor("_BaseColor", color);
        }
        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", color);
        }
        if (material.HasProperty("_EmissionColor"))
        {
            material.SetColor("_EmissionColor", color * emission);
        }
        if (material.HasProperty("_EmissiveColor"))
        {
            material.SetColor("_EmissiveColor", color * emission);
        }
        material.EnableKeyword("_EMISSION");
        return material;
    }

    // Borrows the "Smoke" particle material of the game's explosion prefab for the rise dust.
    private static Material ResolveRiseDustMaterial()
    {
        // Cached once found. While no explosion prefab or smoke material is found, it returns null
        // and each call searches again.
        if (_riseDustMaterial != null)
        {
            return _riseDustMaterial;
        }
        _riseDustMaterial = FindParticleMaterial(StartOfRound.Instance != null ? StartOfRound.Instance.explosionPrefab : null, "Smoke");
        return _riseDustMaterial;
    }

    private static Material FindParticleMaterial(GameObject root, string objectName)
    {
        // Returns the first particle renderer material under the root whose object name matches
        // exactly. A null name accepts the first renderer that has a material.
        if (root == null)
        {
            return null;
        }
        foreach (ParticleSystemRenderer renderer in root.GetComponentsInChildren<ParticleSystemRenderer>(true))
        {
            if (renderer == null || renderer.sharedMaterial == null)
            {
                continue;
            }
            if (objectName == null || string.Equals(renderer.gameObject.name, objectName, StringComparison.Ordinal))
            {
                return renderer.sharedMaterial;
            }
        }
        return null;
    }

    private void EnsureScanNode()
    {
        // On a reconfigure, only the scan collider is resized, and only when the scale has changed
        // since the last setup.
        if (_scanNode != null)
        {
            if (_scanNodeConfiguredScale != _scale)
            {
                ConfigureSeraphimScanCollider(_scanNode.gameObject);
                _scanNodeConfiguredScale = _scale;
            }
            return;
        }

        // Reuses a child named either way and renames it ScanNode. Otherwise a new child is
        // created.
        Transform existing = transform.Find("ScanNode") ?? transform.Find("SeraphimScanNode");
        GameObject scanObject = existing != null ? existing.gameObject : new GameObject("ScanNode");
        scanObject.name = "ScanNode";
        scanObject.transform.SetParent(transform, false);
        scanObject.transform.localPosition = Vector3.up * Mathf.Clamp(_scale * 0.05f, 0.25f, 1.25f);
        scanObject.transform.localRotation = Quaternion.identity;
        scanObject.transform.localScale = Vector3.one;
        try
        {
            // Assigning an undefined tag throws in Unity, so a failure is ignored.
            scanObject.tag = "DoNotSet";
        }
        catch
        {
        }

        ConfigureSeraphimScanCollider(scanObject);
        _scanNodeConfiguredScale = _scale;

        // The scan component is added if missing, then configured with a fresh scrambled header.
        _scanNode = scanObject.GetComponent<ScanNodeProperties>();
        if (_scanNode == null)
        {
            _scanNode = scanObject.AddComponent<ScanNodeProperties>();
        }
        ConfigureSeraphimScanNode(_scanNode, false);
    }

    private void ConfigureSeraphimScanCollider(GameObject scanObject)
    {
        if (scanObject == null)
        {
            return;
        }

        // Height above the root is scale × 0.05 clamped to 0.25..1.25, so 0.6 at scale 12.
        scanObject.transform.localPosition = Vector3.up * Mathf.Clamp(_scale * 0.05f, 0.25f, 1.25f);
        // Any legacy box collider is disabled; a sphere trigger sized by the scale is the scan volume.
        BoxCollider legacyBox = scanObject.GetComponent<BoxCollider>();
        if (legacyBox != null)
        {
            legacyBox.enabled = false;
        }

        SphereCollider sphere = scanObject.GetComponent<SphereCollider>();
        if (sphere == null)
        {
            sphere = scanObject.AddComponent<SphereCollider>();
        }
        sphere.enabled = true;
        sphere.isTrigger = true;
        sphere.center = Vector3.zero;
        // Scan radius is scale × 0.36 clamped to 3.5..8, so 4.32 at scale 12.
        sphere.radius = Mathf.Clamp(_scale * 0.36f, 3.5f, 8f);
    }

    private static void ConfigureSeraphimScanNode(ScanNodeProperties scanNode, bool preserveHeader)
    {
        if (scanNode == null)
        {
            return;
        }

        scanNode.gameObject.name = "ScanNode";
        // A fresh scrambled header is built unless asked to keep the current one. An empty header
        // or one still reading "Ophanim" is always replaced.
        string header = !preserveHeader
            || string.IsNullOrWhiteSpace(scanNode.headerText)
            || string.Equals(scanNode.headerText, "Ophanim", StringComparison.OrdinalIgnoreCase)
            ? BuildGlitchScanHeader()
            : scanNode.headerText;
        ScanNodePolicy.Apply(
            scanNode,
            ScanNodeRole.SeraphimCorruptSignal,
            1,
            header,
            "SIGNAL CORRUPT",
            -1);
        // Scrap value is forced to 0 after the policy is applied.
        scanNode.scrapValue = 0;
    }

    private void UpdateScanNodeGlitch()
    {
        if (_scanNode == null)
        {
            return;
        }

        // Rewrites the header only when the tick changes, which is at most four times a second.
        int tick = ScanHeaderTick();
        if (tick == _scanHeaderTick)
        {
            return;
        }
        _scanHeaderTick = tick;
        // Re-applies the node settings while keeping the header, then replaces the header with the
        // scrambled text for this tick.
        ConfigureSeraphimScanNode(_scanNode, true);
        _scanNode.headerText = ContractHudScramble.GetText(tick, ScanHeaderLength);
    }

    // Four scramble rolls per second of unscaled time.
    private static int ScanHeaderTick()
    {
        // At 10.3 s of unscaled time, the tick is 41.
        return (int)(Time.unscaledTime * 4f);
    }

    private static string BuildGlitchScanHeader()
    {
        // Same tick as the per-frame scramble, so the first header matches what the next update
        // would write.
        return ContractHudScramble.GetText(ScanHeaderTick(), ScanHeaderLength);
    }

    private void EnsureBeamLine()
    {
        // Built once, on the first beam. It stays disabled until a beam starts.
        if (_beamLine != null)
        {
            return;
        }

        GameObject go = new GameObject("SeraphimBeamLine");
        go.transform.SetParent(transform, false);
        _beamLine = go.AddComponent<LineRenderer>();
        // World space with two points, eye and target, rewritten every LateUpdate.
        _beamLine.useWorldSpace = true;
        _beamLine.positionCount = 2;
        _beamLine.enabled = false;
        _beamLine.numCapVertices = 8;
        _beamLine.numCornerVertices = 4;
        _beamLine.textureMode = LineTextureMode.Tile;
        _beamLine.alignment = LineAlignment.View;
        _beamLine.widthMultiplier = BeamWidth;
        _beamLine.colorGradient = GetSharedBeamGradient();

        Material mat = GetSharedBeamMaterial();
        if (mat != null)
        {
            _beamLine.sharedMaterial = mat;
        }
    }


    private static Gradient GetSharedAuraGradient()
    {
        // Built once and shared: warm yellow fading to pale cyan, and more opaque in the middle of
        // the ring.
        if (_sharedAuraGradient != null)
        {
            return _sharedAuraGradient;
        }

        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(new Color(1f, 0.98f, 0.62f, 1f), 0f),
                new GradientColorKey(new Color(1f, 0.75f, 0.2f, 1f), 0.5f),
                new GradientColorKey(new Color(0.85f, 1f, 1f, 1f), 1f),
            },
            new[]
            {
                new GradientAlphaKey(0.42f, 0f),
                new GradientAlphaKey(0.86f, 0.48f),
                new GradientAlphaKey(0.42f, 1f),
            });
        _sharedAuraGradient = gradient;
        return gradient;
    }

    // Ticked aura update: resolves ring visibility from the local camera distance and spins the root.
    private void UpdateVisibilityAura()
    {
        // Checks visibility against the camera distance only on the aura tick interval, not every
        // frame.
        if (_visibilityAuraRoot == null)
        {
            return;
        }

        float now = Time.time;
        if (SeraphimFrameBudget.IsTickDue(now, _auraTickTime, SeraphimFrameBudget.AuraUpdateIntervalSeconds))
        {
            _auraTickTime = now;
            // With no camera available, the current visibility is kept.
            if (TryGetLocalCameraPosition(out Vector3 camPos))
            {
                bool visible = SeraphimFrameBudget.ResolveAuraVisible((camPos - _visibilityAuraRoot.position).sqrMagnitude, _auraVisible);
                if (visible != _auraVisible)
                {
                    SetAuraRingsEnabled(visible);
                }
            }
            // Hidden rings are disabled renderers, so their rotation is not updated.
            if (_auraVisible)
            {
                // Spin rates in degrees per second of phase: 10.5 on X, 16.5 on Y and 7.5 on Z,
                // offset by the hover seed.
                float phase = now + _hoverSeed;
                _visibilityAuraRoot.localRotation = Quaternion.Euler(phase * 10.5f, phase * 16.5f, phase * 7.5f);
                _frameCost.AddAuraUpdate(_auraSegmentCount);
            }
        }
        // Culled frames are counted every frame, not only on ticks.
        if (!_auraVisible)
        {
            _frameCost.AddAuraCulledFrame();
        }
    }

    private void SetAuraRingsEnabled(bool visible)
    {
        // Stores the flag and switches every ring's renderer to match it.
        _auraVisible = visible;
        for (int i = 0; i < _auraRings.Length; i++)
        {
            if (_auraRings[i] != null)
            {
                _auraRings[i].enabled = visible;
            }
        }
    }

    // The active camera, with the local player's camera as fallback.
    private static bool TryGetLocalCameraPosition(out Vector3 position)
    {
        // Falls back to the local player's gameplay camera when the round has no active camera.
        Camera camera = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : null;
        if (camera == null)
        {
            PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            camera = localPlayer != null ? localPlayer.gameplayCamera : null;
        }
        if (camera == null)
        {
            position = Vector3.zero;
            return false;
        }
        position = camera.transform.position;
        return true;
    }

    private static Gradient GetSharedBeamGradient()
    {
        // Built once and shared: bright in the middle of the beam, with alpha 0.82 to 1.
        if (_sharedBeamGradient != null)
        {
            return _sharedBeamGradient;
        }

        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(new Color(1f, 0.96f, 0.58f, 1f), 0f),
                new GradientColorKey(new Color(0.92f, 1f, 1f, 1f), 0.48f),
                new GradientColorKey(new Color(1f, 0.83f, 0.24f, 1f), 1f),
            },
            new[]
            {
                new GradientAlphaKey(0.82f, 0f),
                new GradientAlphaKey(1f, 0.5f),
                new GradientAlphaKey(0.86f, 1f),
            });
        _sharedBeamGradient = gradient;
        return gradient;
    }

    private void UpdateBeamVisual()
    {
        // Draws the beam from the eye to the current target and keeps the impact effect on it.
        if (!_beamActive)
        {
            // Nothing to draw unless a beam started on this machine.
            return;
        }

        EnsureBeamLine();
        // The origin is the eye bone after LateUpdate's eye aim. When the target cannot be found,
        // the endpoint falls back to the origin.
        Vector3 origin = GetBeamOrigin();
        Vector3 target = ResolveBeamTargetPoint(origin);

        if (_beamLine != null)
        {
            _beamLine.enabled = true;
            _beamLine.SetPosition(0, origin);
            _beamLine.SetPosition(1, target);
            // Width pulses at 22 rad/s around the base width.
            _beamLine.widthMultiplier = BeamWidth + Mathf.Sin(Time.time * 22f) * BeamPulseWidth;
        }

        if (_beamImpactEffect != null)
        {
            // The impact effect sits on the endpoint, facing back toward the eye.
            _beamImpactEffect.transform.position = target;
            Vector3 facing = (origin - target).normalized;
            if (facing.sqrMagnitude > 0.01f)
            {
                _beamImpactEffect.transform.rotation = Quaternion.LookRotation(facing, Vector3.up);
            }
        }
    }

    private void ApplyLocalBeamLift()
    {
        // Only a player beam lifts, and only on that player's own machine.
        if (_beamTargetKind != BeamTargetKindPlayer)
            return;

        PlayerControllerB targetPlayer = FindPlayerByClientId(_beamTargetId);
        PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController ?? StartOfRound.Instance?.localPlayerController;
        if (targetPlayer == null || localPlayer == null || targetPlayer != localPlayer || localPlayer.isPlayerDead)
            return;

        // Lift rate of 8 / 3 m/s. At 60 fps that is about 0.044 m per frame. It moves through the
        // character controller when enabled, and sets the transform directly otherwise.
        var lift = Vector3.up * (ExecutionLiftMeters / ExecutionHoldSeconds) * Time.deltaTime;
        try
        {
            if (localPlayer.thisController != null && localPlayer.thisController.enabled)
                localPlayer.thisController.Move(lift);
            else
                localPlayer.transform.position += lift;
        }
        catch
        {
            localPlayer.transform.position += lift;
        }
    }

    private void StartBeamLocal(int targetKind, ulong targetId, float duration)
    {
        // Starting the beam also sets the aim target, so the eye tracks the same target the beam
        // points at.
        _beamTargetKind = targetKind;
        _beamTargetId = targetId;
        _beamActive = true;
        SetAimTarget(targetKind, targetId);
        EnsureBeamLine();
        if (_beamLine != null) _beamLine.enabled = true;

        GameObject impactPrefab = ContractAssetLoader.SeraphimExecutionEffectPrefab ?? ContractAssetLoader.SeraphimHolyEffectPrefab;
        // One impact effect per beam. It is created only if none exists and a prefab is available.
        if (_beamImpactEffect == null && impactPrefab != null)
        {
            // With the target not yet resolvable, the effect starts 20 m ahead of the facing
            // direction.
            Vector3 point = ResolveBeamTargetPoint(transform.position + GetFacingForward() * 20f);
            _beamImpactEffect = UnityEngine.Object.Instantiate(impactPrefab, point, Quaternion.identity);
            _beamImpactEffect.name = "SeraphimHolyExecutionCross";
            _beamImpactEffect.transform.localScale = Vector3.one * 1.55f;
            DisableHeavyEffectLights(_beamImpactEffect, 0.45f, 0.45f);
            // A lifetime of 0 plays the effect's particles without scheduling a destroy.
            // StopBeamLocal removes it.
            SeraphimEffectDriver.Attach(_beamImpactEffect, 0f);
        }
        PlayBeamCueLocal(GetBeamOrigin());

        // Stops the beam locally 0.35 s after its duration, whether or not an end RPC arrives.
        StartCoroutine(StopBeamAfter(duration + 0.35f));
    }

    private IEnumerator StopBeamAfter(float seconds)
    {
        // Waits at least 0.1 s before stopping the beam.
        yield return new WaitForSeconds(Mathf.Max(0.1f, seconds));
        StopBeamLocal();
    }

    private void StopBeamLocal()
    {
        // Resets the beam target and stops the beam sound, the line and the impact effect. Safe to
        // call when no beam is running.
        _beamActive = false;
        _beamTargetId = 0UL;
        _beamTargetKind = BeamTargetKindPlayer;
        if (_beamLine != null) _beamLine.enabled = false;
        if (_beamSource != null && _beamSource.isPlaying) _beamSource.Stop();
        if (_beamImpactEffect != null)
        {
            UnityEngine.Object.Destroy(_beamImpactEffect);
            _beamImpactEffect = null;
        }
    }

    private Vector3 ResolveBeamTargetPoint(Vector3 fallback)
    {
        Vector3 point;
        // Returns the fallback when the target cannot be found on this machine.
        return TryResolveTargetPoint(_beamTargetKind, _beamTargetId, out point) ? point : fallback;
    }

    private bool TryResolveTargetPoint(int targetKind, ulong targetId, out Vector3 point)
    {
        // Cultists are looked up by network object id and players by client id, using the aim
        // points of each.
        if (targetKind == BeamTargetKindCultist)
        {
            CongregantAI cultist = FindCultistByNetworkObjectId(targetId);
            point = cultist != null ? GetCultistAimPoint(cultist) : Vector3.zero;
            return cultist != null;
        }

        PlayerControllerB player = FindPlayerByClientId(targetId);
        point = player != null ? GetPlayerAimPoint(player) : Vector3.zero;
        return player != null;
    }


    private void PlayGlobalChantLocal()
    {
        // Restarts the chant from the beginning on each call. It plays once, in 2D, at 0.92
        // volume.
        EnsureRuntimeComponentsSafe();
        AudioClip clip = ContractAssetLoader.SeraphimHolyChantClip;
        if (clip == null || _chantSource == null)
        {
            return;
        }

        _chantSource.Stop();
        _chantSource.clip = clip;
        _chantSource.spatialBlend = 0f;
        _chantSource.loop = false;
        _chantSource.volume = 0.92f;
        _chantSource.Play();
    }

    private void PlayVoiceLocal(int clipIndex)
    {
        EnsureRuntimeComponentsSafe();
        AudioClip[] clips = ContractAssetLoader.SeraphimVoiceClips;
        if (clips == null || clips.Length == 0 || _voiceSource == null)
        {
            return;
        }

        // The index is clamped, so an out-of-range index from the RPC plays the first or last clip
        // instead.
        int index = Mathf.Clamp(clipIndex, 0, clips.Length - 1);
        AudioClip clip = clips[index];
        if (clip == null)
        {
            return;
        }

        // Each line gets a random pitch of 0.96 to 1.04 and a volume scale of 0.78 to 0.96.
        _voiceSource.pitch = Random.Range(0.96f, 1.04f);
        _voiceSource.PlayOneShot(clip, Random.Range(0.78f, 0.96f));
        _voiceSource.pitch = 1f;
    }

    private void PlayBeamCueLocal(Vector3 worldPosition)
    {
        EnsureRuntimeComponentsSafe();
        AudioClip clip = ContractAssetLoader.SeraphimBeamCueClip;
        if (clip == null || _beamSource == null)
        {
            return;
        }

        // Moves the beam source to the given point before playing, so the cue is heard from there.
        _beamSource.transform.position = worldPosition;
        _beamSource.pitch = Random.Range(0.92f, 1.04f);
        _beamSource.PlayOneShot(clip, 0.82f);
        _beamSource.pitch = 1f;
    }

    private void PlayExecutionImpactLocal(Vector3 worldPosition)
    {
        EnsureRuntimeComponentsSafe();
        AudioClip clip = ContractAssetLoader.SeraphimExecutionImpactClip;
        // Falls back to the beam source when the impact source is missing.
        AudioSource source = _executionImpactSource != null ? _executionImpactSource : _beamSource;
        if (clip == null || source == null)
        {
            return;
        }

        source.transform.position = worldPosition;
        source.pitch = Random.Range(0.96f, 1.04f);
        source.PlayOneShot(clip, 1f);
        source.pitch = 1f;
    }

    private void PlayExplosionLocal(Vector3 impact)
    {
        // The beam is stopped before the explosion, so the line and impact effect do not remain.
        StopBeamLocal();

        GameObject impactPrefab = ContractAssetLoader.SeraphimExecutionEffectPrefab ?? ContractAssetLoader.SeraphimHolyEffectPrefab;
        if (impactPrefab != null)
        {
            // The holy explosion (scale 2.75) and the blood burst (1.85) are recorded, so an
            // aborted execution can remove them.
            _lastExplosionEffect = UnityEngine.Object.Instantiate(impactPrefab, impact, Quaternion.identity);
            _lastExplosionEffect.name = "SeraphimHolyExecutionExplosion";
            _lastExplosionEffect.transform.localScale = Vector3.one * 2.75f;
            DisableHeavyEffectLights(_lastExplosionEffect, 0.75f, 0.65f);
            SeraphimEffectDriver.Attach(_lastExplosionEffect, HolyEffectLifetimeSeconds);
        }

        if (ContractAssetLoader.SeraphimBloodEffectPrefab != null)
        {
            _lastBloodEffect = UnityEngine.Object.Instantiate(ContractAssetLoader.SeraphimBloodEffectPrefab, impact, Quaternion.identity);
            _lastBloodEffect.name = "SeraphimBloodExecutionBurst";
            _lastBloodEffect.transform.localScale = Vector3.one * 1.85f;
            DisableHeavyEffectLights(_lastBloodEffect, 0.45f, 0.35f);
            SeraphimEffectDriver.Attach(_lastBloodEffect, BloodEffectLifetimeSeconds);
        }

        PlayBeamCueLocal(impact);
        // A bright 28 m flash with no shadows, fading out over 1.25 s.
        CreateTimedPointLight("SeraphimExecutionBlastLight", impact + Vector3.up * 1.2f, new Color(1f, 0.86f, 0.48f, 1f), 28f, 10.5f, 1.25f);
    }

    // Adopts any prewarmed rise objects and queues the rise-effect stages, which run one per frame.
    private void PlayRiseEffectsLocal()
    {
        // Adopts first, so the queued stages find the pooled objects. The rise-start shake fires
        // right away.
        AdoptPrewarmedRiseEffects();
        _riseEffectSchedule.Queue(Time.frameCount);
        ShakeLocalCameraForRise(_ritualPoint, true);
    }

    private void AdoptPrewarmedRiseEffects()
    {
        // A pooled holy effect is always adopted, replacing any current one.
        if (_pooledRiseEffect != null)
        {
            if (_riseEffectObject != null)
            {
                Destroy(_riseEffectObject);
            }
            _riseEffectObject = _pooledRiseEffect;
            _riseEffectAdopted = true;
            _pooledRiseEffect = null;
        }
        // Prewarmed dust is only usable when it was built for the same radius and emission time.
        if (_pooledRiseDust != null
            && _pooledRiseDustRadius == ResolveRiseDustRadius(_scale)
            && _pooledRiseDustEmitSeconds == ResolveRiseDustEmitSeconds(_riseDuration))
        {
            if (_riseDustObject != null)
            {
                Destroy(_riseDustObject);
            }
            _riseDustObject = _pooledRiseDust;
            _riseDustAdopted = true;
            _pooledRiseDust = null;
        }
        // Anything left in the pool, such as dust built for different settings, is destroyed.
        DiscardPrewarmedRiseEffects();
    }

    private void RunRiseEffectStage(SeraphimRiseEffectStage stage)
    {
        // Runs one stage and logs its time when it passes the warning threshold. Unknown stages
        // return without timing.
        long stageStart = System.Diagnostics.Stopwatch.GetTimestamp();
        switch (stage)
        {
            case SeraphimRiseEffectStage.HolyEffect:
                PlayRiseHolyEffectLocal();
                break;
            case SeraphimRiseEffectStage.RiseDust:
                PlayRiseDustLocal();
                break;
            case SeraphimRiseEffectStage.BurstLight:
                // A burst light 2.5 m above the effect point, lasting the rise duration plus 0.9
                // s.
                CreateTimedPointLight("SeraphimRisingBurstLight", GetRiseEffectPosition(_ritualPoint) + Vector3.up * 2.5f, new Color(1f, 0.9f, 0.58f, 1f), 34f, 9.5f, _riseDuration + 0.9f);
                break;
            default:
                return;
        }
        double elapsedMs = SummonStepMilliseconds(stageStart);
        if (elapsedMs >= SummonStepWarnMilliseconds)
        {
            ContractsBootstrap.Log?.LogWarning(string.Format("[MoonContracts.Timing] Seraphim rise effect {0} took {1:0.00}ms", stage, elapsedMs));
        }
    }

    // Shows the adopted rise effect, or instantiates a fresh one when none was prewarmed.
    private void PlayRiseHolyEffectLocal()
    {
        // The adopted object is used once. The flag is cleared so a later call instantiates a new
        // one.
        Vector3 effectPosition = GetRiseEffectPosition(_ritualPoint);
        GameObject effectObject = _riseEffectAdopted ? _riseEffectObject : null;
        _riseEffectAdopted = false;
        if (effectObject != null)
        {
            effectObject.transform.SetPositionAndRotation(effectPosition, Quaternion.identity);
            effectObject.SetActive(true);
        }
        else
        {
            GameObject prefab = ResolveRiseEffectPrefab();
            if (prefab == null)
            {
                return;
            }
            if (_riseEffectObject != null)
            {
                Destroy(_riseEffectObject);
            }
            // Without an adopted object, any previous effect is destroyed and a fresh one is
            // instantiated.
            effectObject = UnityEngine.Object.Instantiate(prefab, effectPosition, Quaternion.identity);
        }
        _riseEffectObject = effectObject;
        effectObject.name = "SeraphimRisingHolyEffect";
        // Effect scale is scale × 0.38 clamped to 2.4..7.5, so 4.56 at scale 12.
        effectObject.transform.localScale = Vector3.one * Mathf.Clamp(_scale * 0.38f, 2.4f, 7.5f);
        DisableHeavyEffectLights(effectObject, 0.82f, 0.85f);
        // Lives 2.25 s past the rise duration, then the driver destroys it.
        SeraphimEffectDriver.Attach(effectObject, _riseDuration + 2.25f);
    }

    private static GameObject ResolveRiseEffectPrefab()
    {
        // Prefers the holy effect and falls back to the execution effect.
        return ContractAssetLoader.SeraphimHolyEffectPrefab
            ?? ContractAssetLoader.SeraphimExecutionEffectPrefab;
    }

    private static Vector3 GetRiseEffectPosition(Vector3 ritualPoint)
    {
        // Effects sit 1.35 m above the ritual point.
        return ritualPoint + Vector3.up * 1.35f;
    }

    private static void ShakeLocalCameraForRise(Vector3 source, bool riseStart)
    {
        // Needs the HUD and a living local player. The distance is measured from that player's
        // camera when it has one.
        HUDManager hud = HUDManager.Instance;
        PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (localPlayer == null && StartOfRound.Instance != null)
        {
            localPlayer = StartOfRound.Instance.localPlayerController;
        }

        if (hud == null || localPlayer == null || localPlayer.isPlayerDead)
        {
            return;
        }

        // No shake beyond the outer band.
        float distance = Vector3.Distance(localPlayer.gameplayCamera != null ? localPlayer.gameplayCamera.transform.position : localPlayer.transform.position, source);
        // Rise start: under 35 m gives a small shake, 35 to 90 m long, 90 to 160 m big. Landing
        // gives a big shake anywhere under 160 m.
        if (distance >= RiseShakeSmallMeters)
        {
            return;
        }

        if (!riseStart || distance >= RiseShakeLongMeters)
        {
            // Landing shake, and the far band of the rise start.
            hud.ShakeCamera(ScreenShakeType.Big);
            return;
        }

        if (distance >= RiseShakeBigMeters)
        {
            hud.ShakeCamera(ScreenShakeType.Long);
        }
        else
        {
            hud.ShakeCamera(ScreenShakeType.Small);
        }
    }

    private void PlayRiseDustLocal()
    {
        // The adopted dust is used once. Without it a new dust object is built, and nothing plays
        // if no material is available.
        GameObject particleObject = _riseDustAdopted ? _riseDustObject : null;
        _riseDustAdopted = false;
        if (particleObject == null)
        {
            particleObject = BuildRiseDustObject(_ritualPoint, _scale, _riseDuration);
            if (particleObject == null)
            {
                return;
            }
            if (_riseDustObject != null)
            {
                Destroy(_riseDustObject);
            }
        }
        particleObject.transform.position = _ritualPoint + Vector3.up * 0.25f;
        particleObject.SetActive(true);
        _riseDustObject = particleObject;
        // Lifetime covers the emit time plus the longest particle life and a 0.5 s margin. A 4.5 s
        // rise gives 3.6 + 4.2 + 0.5 = 8.3 s.
        SeraphimEffectDriver.Attach(particleObject, ResolveRiseDustEmitSeconds(_riseDuration) + RiseDustMaxLifetimeSeconds + 0.5f);
    }

    // Builds the rise dust: a ring that emits over the rise plus a one-shot debris burst at the start.
    private static GameObject BuildRiseDustObject(Vector3 ritualPoint, float scale, float riseDuration)
    {
        // Without a dust material, no dust object is created.
        Material material = ResolveRiseDustMaterial();
        if (material == null)
        {
            return null;
        }
        float radius = ResolveRiseDustRadius(scale);
        GameObject dustObject = new GameObject("SeraphimRiseDust");
        // Built inactive, so nothing renders until PlayRiseDustLocal activates it and the effect
        // driver starts its particle systems.
        dustObject.SetActive(false);
        dustObject.transform.position = ritualPoint + Vector3.up * 0.25f;
        BuildRiseDustRing(dustObject.transform, material, radius, ResolveRiseDustEmitSeconds(riseDuration));
        BuildRiseDebrisBurst(dustObject.transform, material, radius);
        return dustObject;
    }

    private static float ResolveRiseDustRadius(float scale)
    {
        // Radius is scale × 0.55 clamped to 4..10, so 6.6 at scale 12.
        return Mathf.Clamp(scale * 0.55f, 4f, 10f);
    }

    private static float ResolveRiseDustEmitSeconds(float riseDuration)
    {
        // Emits for 0.8 of the rise, at least 1 s. A 4.5 s rise gives 3.6 s.
        return Mathf.Max(1f, riseDuration * 0.8f);
    }

    private static void BuildRiseDustRing(Transform parent, Material material, float radius, float emitSeconds)
    {
        ParticleSystem system = CreateRiseParticleSystem(parent, "SeraphimRiseDustRing", material);
        // Emits for the emit time at 34 per second after an opening burst of 80. A 3.6 s emit
        // gives about 202 particles, under the 320 cap.
        var main = system.main;
        main.duration = emitSeconds;
        main.startLifetime = new ParticleSystem.MinMaxCurve(2.4f, RiseDustMaxLifetimeSeconds);
        main.startSpeed = new ParticleSystem.MinMaxCurve(4f, 9f);
        main.startSize = new ParticleSystem.MinMaxCurve(2.5f, 5.5f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.46f, 0.40f, 0.33f, 0.55f), new Color(0.32f, 0.29f, 0.25f, 0.42f));
        // A slight negative gravity makes the dust drift upward.
        main.gravityModifier = -0.03f;
        main.maxParticles = 320;
        var emission = system.emission;
        emission.rateOverTime = 34f;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)80) });
        var shape = system.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = radius;
        shape.radiusThickness = 0.2f;
        shape.arc = 360f;
        // Turns the circle shape to lie flat on the ground around the ritual point.
        shape.rotation = new Vector3(-90f, 0f, 0f);
        var limit = system.limitVelocityOverLifetime;
        limit.enabled = true;
        // Speed limit of 1.5 with damping, so the fast outward start slows into a drifting cloud.
        limit.limit = new ParticleSystem.MinMaxCurve(1.5f);
        limit.dampen = 0.08f;
        var size = system.sizeOverLifetime;
        size.enabled = true;
        // Particles grow from 0.6 to 1.9 of their start size over their life.
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 1.9f));
        SetFadeOverLifetime(system, 0.15f);
    }

    // A one-shot burst of larger, faster debris at the start.
    private static void BuildRiseDebrisBurst(Transform parent, Material material, float radius)
    {
        ParticleSystem system = CreateRiseParticleSystem(parent, "SeraphimRiseDebris", material);
        // Two bursts (90 at 0 s, 40 at 0.3 s), 130 particles in total, under the 140 cap. Gravity
        // 1.8 brings the debris back down.
        var main = system.main;
        main.duration = 1.0f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.6f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(9f, 18f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.2f, 0.65f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.20f, 0.16f, 0.12f, 1f), new Color(0.33f, 0.27f, 0.2f, 1f));
        main.gravityModifier = 1.8f;
        main.maxParticles = 140;
        var emission = system.emission;
        emission.rateOverTime = 0f;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)90), new ParticleSystem.Burst(0.3f, (short)40) });
        var shape = system.shape;
        shape.enabled = true;
        // Upward cone of 30 degrees, with a base radius of 0.6 of the ring radius.
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 30f;
        shape.radius = radius * 0.6f;
        shape.rotation = new Vector3(-90f, 0f, 0f);
        SetFadeOverLifetime(system, 0.01f);
    }

    private static ParticleSystem CreateRiseParticleSystem(Transform parent, string name, Material material)
    {
        // Shared setup for both systems. It does not play or loop on its own, and starts each
        // particle at a random rotation.
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        ParticleSystem system = go.AddComponent<ParticleSystem>();
        var main = system.main;
        main.playOnAwake = false;
        main.loop = false;
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        // World simulation, so particles stay where they were emitted.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.alignment = ParticleSystemRenderSpace.View;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.sharedMaterial = material;
        return system;
    }

    private static void SetFadeOverLifetime(ParticleSystem system, float peakAt)
    {
        // Alpha rises from 0 to 1 at peakAt, then fades back to 0. The peak is clamped to
        // 0.01..0.9.
        var fade = system.colorOverLifetime;
        fade.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, Mathf.Clamp(peakAt, 0.01f, 0.9f)),
                new GradientAlphaKey(0f, 1f),
            });
        fade.color = new ParticleSystem.MinMaxGradient(grad);
    }

    private void CreateTimedPointLight(string name, Vector3 position, Color color, float range, float intensity, float lifetime)
    {
        // The light is not parented to anything, so it is registered as transient for light
        // counting, then faded out and destroyed.
        GameObject go = new GameObject(name);
        go.transform.position = position;
        Light light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = color;
        // Range is at least 1 and intensity at least 0.
        light.range = Mathf.Max(1f, range);
        light.intensity = Mathf.Max(0f, intensity);
        light.shadows = LightShadows.None;
        RegisterTransientLight(light);
        StartCoroutine(FadeAndDestroyLight(light, Mathf.Max(0.1f, lifetime)));
    }

    private IEnumerator FadeAndDestroyLight(Light light, float lifetime)
    {
        if (light == null)
        {
            yield break;
        }
        // Quadratic fade: halfway through the lifetime the intensity is still 75%. If the light is
        // destroyed early, the loop ends.
        float start = light.intensity;
        float elapsed = 0f;
        while (elapsed < lifetime && light != null)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / lifetime);
            light.intensity = Mathf.Lerp(start, 0f, t * t);
            yield return null;
        }
        if (light != null)
        {
            // Destroys the whole light object once the fade completes.
            UnityEngine.Object.Destroy(light.gameObject);
        }
    }

    private void DisableHeavyEffectLights(GameObject root, float rangeMultiplier, float intensityMultiplier)
    {
        if (root == null)
        {
            return;
        }

        // Reuses the scratch list for every light under the effect, inactive ones included.
        root.GetComponentsInChildren(true, _lightScratch);
        for (int i = 0; i < _lightScratch.Count; i++)
        {
            Light light = _lightScratch[i];
            if (light == null)
            {
                continue;
            }

            // Turns shadows off and scales range and intensity by multipliers clamped to 0..1, so
            // these only ever reduce. Each light is then tracked as transient.
            light.shadows = LightShadows.None;
            light.range *= Mathf.Clamp01(rangeMultiplier);
            light.intensity *= Mathf.Clamp01(intensityMultiplier);
            RegisterTransientLight(light);
        }
        _lightScratch.Clear();
    }

    private void PlayAnimationLocal(int animationId, double? startedAt = null, bool reconstructRisePose = false)
    {
        // The awakening is refused unless still rising, alive and short of full progress, and not
        // already locked. That keeps a late request from restarting it.
        if (animationId == AnimAwakening && (!_rising || isEnemyDead || GetRiseProgress() >= 1f || _lockedAnimationId == AnimAwakening))
        {
            // The awakening only plays once, during the rise.
            return;
        }

        // Components are ensured first, so an animator exists on the first request.
        EnsureRuntimeComponentsSafe();
        string state = GetAnimationState(animationId);
        if (string.IsNullOrWhiteSpace(state))
        {
            return;
        }

        bool loops = IsLoopingSeraphimAnimation(animationId);
        // Re-requesting the same looping state keeps its start time, so the loop phase does not
        // jump. The awakening is always anchored to the rise start.
        if (!_lockedAnimationLoops || !string.Equals(_lockedAnimationState, state, StringComparison.Ordinal))
        {
            _lockedAnimationStartedAt = animationId == AnimAwakening ? _riseStartNetworkTime : (startedAt ?? GetNetworkTime());
        }
        // Hashes are computed only when the state name changes.
        if (!string.Equals(_lockedAnimationState, state, StringComparison.Ordinal))
        {
            _lockedAnimationShortHash = Animator.StringToHash(state);
            _lockedAnimationFullHash = Animator.StringToHash("Base Layer." + state);
        }
        _lockedAnimationState = state;
        _lockedAnimationId = animationId;
        // Only the attack start and loop animations keep an aim target. Any other animation clears
        // it.
        if (animationId != AnimAttackStart && animationId != AnimAttackLoop)
        {
            ClearAimTarget();
        }
        _lockedAnimationLoops = loops;
        // Root correction is turned on for the awakening, and for the first 0.6 s of the idle that
        // starts at the rise end.
        _riseRootCorrectionActive = animationId == AnimAwakening || (IsInitialRiseIdle() && GetNetworkTime() < _lockedAnimationStartedAt + 0.6f);
        // Recording the frame makes MaintainLockedAnimationState skip this frame, so the state is
        // not asserted twice.
        _lockedAnimationRequestedFrame = Time.frameCount;

        bool playedRenderableVisual = false;
        // Every visual animator plays the state. A failure in one is logged and does not stop the
        // others.
        if (_visualAnimators != null && _visualAnimators.Length > 0)
        {
            for (int animatorIndex = 0; animatorIndex < _visualAnimators.Length; animatorIndex++)
            {
                Animator animator = _visualAnimators[animatorIndex];
                if (animator == null)
                {
                    continue;
                }
                try
                {
                    PlayAnimatorState(animator, state, _lockedAnimationStartedAt, loops, reconstructRisePose);
                    playedRenderableVisual = true;
                }
                catch (Exception ex)
                {
                    ContractsBootstrap.Log?.LogDebug("[MoonContracts.Cult] Seraphim part animation '" + state + "' skipped: " + ex.Message);
                }
            }
        }

        // The primary animator is used only if no visual animator played the state.
        if (playedRenderableVisual || _animator == null)
        {
            return;
        }

        try
        {
            PlayAnimatorState(_animator, state, _lockedAnimationStartedAt, loops, reconstructRisePose);
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogDebug("[MoonContracts.Cult] Seraphim animation '" + state + "' skipped: " + ex.Message);
        }
    }

    // Re-asserts the locked animation state on frames where no new animation was requested.
    private void MaintainLockedAnimationState()
    {
        // Nothing to maintain without a locked state, or on the frame it was just requested.
        if (string.IsNullOrWhiteSpace(_lockedAnimationState) || _lockedAnimationRequestedFrame == Time.frameCount)
        {
            return;
        }

        // Checks every visual animator. The primary animator is used only when there are none.
        bool writerApplied = false;
        if (_visualAnimators != null && _visualAnimators.Length > 0)
        {
            for (int animatorIndex = 0; animatorIndex < _visualAnimators.Length; animatorIndex++)
            {
                Animator animator = _visualAnimators[animatorIndex];
                if (animator == null)
                {
                    continue;
                }

                EnsureAnimatorState(animator);
                writerApplied = true;
            }
        }

        if (!writerApplied && _animator != null)
        {
            EnsureAnimatorState(_animator);
        }
    }

    private void EnsureAnimatorState(Animator animator)
    {
        // Without a controller there is nothing to check.
        if (animator == null || animator.runtimeAnimatorController == null)
        {
            return;
        }

        AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(0);
        // The animator matches when its current state has the locked name and it is not in a
        // transition.
        bool matchingState = (current.shortNameHash == _lockedAnimationShortHash || current.fullPathHash == _lockedAnimationFullHash) && !animator.IsInTransition(0);
        if (_lockedAnimationLoops)
        {
            // During the initial idle a cross-fade into the locked state is left to finish.
            if (IsInitialRiseIdle() && animator.IsInTransition(0))
            {
                AnimatorStateInfo next = animator.GetNextAnimatorStateInfo(0);
                bool targetIsRisingDestination = next.shortNameHash == _lockedAnimationShortHash || next.fullPathHash == _lockedAnimationFullHash;
                if (targetIsRisingDestination)
                {
                    return;
                }
            }

            // A loop is left alone while it matches and either loops or has not reached its end.
            // Otherwise it is replayed at the position given by the clock.
            if (matchingState && (current.loop || current.normalizedTime < 1f))
            {
                return;
            }

            PlayAnimatorState(animator, _lockedAnimationState, _lockedAnimationStartedAt, true);
        }
        else if (!matchingState)
        {
            // A single-play that left its state is replayed at its elapsed position. A matching
            // one only gets its speed updated.
            PlayAnimatorState(animator, _lockedAnimationState, _lockedAnimationStartedAt, false);
        }
        else
        {
            SetSinglePlaySpeed(animator, _lockedAnimationState, current.normalizedTime);
        }
    }

    private void PlayAnimatorState(Animator animator, string state, double startedAt, bool loops, bool reconstructRisePose = false)
    {
        // Plays nothing without an animator, a state name or a controller.
        if (animator == null || string.IsNullOrWhiteSpace(state) || animator.runtimeAnimatorController == null)
        {
            return;
        }

        if (!animator.enabled)
        {
            animator.enabled = true;
        }
        // The awakening plays over the rise duration; other single-plays over their clip length.
        float clipLength = FindAnimatorClipLength(animator, state);
        // The awakening is stretched over the rise duration; other single-plays use their clip
        // length.
        float declaredDuration = _lockedAnimationId == AnimAwakening ? _riseDuration : clipLength;
        float elapsed = Mathf.Max(0f, (float)(GetNetworkTime() - startedAt));
        // In the first 0.3 s of the initial idle, a cross-fade is used instead of a direct play.
        if (IsInitialRiseIdle() && elapsed < RiseHandoffSeconds)
        {
            if (reconstructRisePose)
            {
                // Pose the end of the awakening first so the handoff fades from it.
                animator.Play(GetAnimationState(AnimAwakening), 0, 0.9999f);
                // Poses the last frame of the awakening first, so a client joining after the rise
                // fades from it instead of from the bind pose.
                animator.Update(0f);
            }
            animator.speed = 1f;
            // The cross-fade begins already part-way through: 0.15 s after the rise end it is half
            // done, matching machines that started at the rise end.
            animator.CrossFadeInFixedTime(state, RiseHandoffSeconds, 0, elapsed, elapsed / RiseHandoffSeconds);
            return;
        }

        // Loops are driven by the clock from the locked start time; single-plays by their progress.
        float normalizedTime = loops
            ? GetClockDrivenLoopNormalizedTime(animator, state, startedAt)
            : (declaredDuration > 0.01f ? Mathf.Min(elapsed / declaredDuration, 0.9999f) : 0f);
        // Single-play position is elapsed time over duration, capped at 0.9999 so the clip never
        // ends. For example, a 4.5 s awakening 2 s in is at 0.444.
        if (loops)
        {
            animator.speed = 1f;
        }
        else
        {
            SetSinglePlaySpeed(animator, state, normalizedTime);
        }
        // Layer 0 jumps straight to the computed normalized time.
        animator.Play(state, 0, normalizedTime);
    }

    private bool IsInitialRiseIdle()
    {
        // Exact comparison on purpose: only an idle started with a start time of exactly rise
        // start plus rise duration counts.
        return _initialized && _lockedAnimationId == AnimIdle && _lockedAnimationStartedAt == _riseStartNetworkTime + _riseDuration;
    }

    // Single-play speed: clip length over the declared duration, capped so the clip cannot pass its last frame this frame.
    private void SetSinglePlaySpeed(Animator animator, string state, float normalizedTime)
    {
        // Without a known clip length, speed is 1.
        float clipLength = FindAnimatorClipLength(animator, state);
        if (clipLength <= 0.01f)
        {
            animator.speed = 1f;
            return;
        }

        float declaredDuration = _lockedAnimationId == AnimAwakening ? _riseDuration : clipLength;
        // Speed is clip length over duration. A 3 s awakening clip over a 4.5 s rise plays at
        // 0.667.
        float speed = clipLength / Mathf.Max(0.1f, declaredDuration);

        if (Time.deltaTime > 0f)
        {
            // The cap is the clip time left before 0.9999, divided by this frame's delta, so one
            // frame cannot carry the clip past its last pose.
            float maxSpeedUnderFloor = Mathf.Max(0f, 0.9999f - normalizedTime) * clipLength / Time.deltaTime;
            speed = Mathf.Min(speed, maxSpeedUnderFloor);
        }

        animator.speed = speed;
    }

    // Forces the looping Seraphim clips to WrapMode.Loop.
    private static void ConfigureLoopingSeraphimAnimationClips(RuntimeAnimatorController controller)
    {
        if (controller == null)
        {
            return;
        }

        try
        {
            // Walks the controller's clips and sets the looping ones, matched by name, to
            // WrapMode.Loop. Any exception is only logged.
            AnimationClip[] clips = controller.animationClips;
            if (clips == null || clips.Length == 0)
            {
                return;
            }

            int forced = 0;
            for (int i = 0; i < clips.Length; i++)
            {
                AnimationClip clip = clips[i];
                if (clip != null && IsLoopingSeraphimAnimation(clip.name) && clip.wrapMode != WrapMode.Loop)
                {
                    clip.wrapMode = WrapMode.Loop;
                    forced++;
                }
            }
            if (forced > 0)
            {
                ContractsBootstrap.Log?.LogInfo(string.Format("[MoonContracts.Cult] Seraphim animation clips forced to loop: {0}.", forced));
            }
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogDebug("[MoonContracts.Cult] Seraphim loop clip configuration skipped: " + ex.Message);
        }
    }

    private float GetClockDrivenLoopNormalizedTime(Animator animator, string state, double loopStartedAt)
    {
        // Without a known clip length, the position is 0.
        float clipLength = FindAnimatorClipLength(animator, state);
        if (clipLength <= 0.01f)
        {
            return 0f;
        }

        float elapsed = Mathf.Max(0f, (float)(GetNetworkTime() - loopStartedAt));
        // Position wraps on elapsed network time. A 2 s clip 5.5 s after its start is at 0.75.
        return Mathf.Repeat(elapsed / clipLength, 1f);
    }

    // Clip lengths are cached per controller.
    private float FindAnimatorClipLength(Animator animator, string state)
    {
        // With no controller or state, the length is 0, which callers treat as unknown.
        RuntimeAnimatorController controller = animator != null ? animator.runtimeAnimatorController : null;
        if (controller == null || string.IsNullOrWhiteSpace(state))
        {
            return 0f;
        }

        if (!_clipLengthsByController.TryGetValue(controller, out Dictionary<string, float> lengths))
        {
            // Names are matched without case, and the first clip with a given name wins. Negative
            // lengths are stored as 0.
            lengths = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            AnimationClip[] clips = controller.animationClips;
            if (clips != null)
            {
                for (int i = 0; i < clips.Length; i++)
                {
                    AnimationClip clip = clips[i];
                    if (clip != null && !lengths.ContainsKey(clip.name))
                    {
                        lengths.Add(clip.name, Mathf.Max(0f, clip.length));
                    }
                }
            }
            _clipLengthsByController.Add(controller, lengths);
        }

        // An unknown state returns 0.
        return lengths.TryGetValue(state, out float length) ? length : 0f;
    }

    private static bool IsLoopingSeraphimAnimation(int animationId)
    {
        // The idle, fast idle and attack loop states loop. The awakening, attack start and attack
        // end play once.
        return animationId == AnimIdle || animationId == AnimIdleFast || animationId == AnimAttackLoop;
    }

    private static bool IsLoopingSeraphimAnimation(string state)
    {
        // Matches clip names against the same three looping states, ignoring case.
        return string.Equals(state, GetAnimationState(AnimIdle), StringComparison.OrdinalIgnoreCase)
            || string.Equals(state, GetAnimationState(AnimIdleFast), StringComparison.OrdinalIgnoreCase)
            || string.Equals(state, GetAnimationState(AnimAttackLoop), StringComparison.OrdinalIgnoreCase);
    }

    private static string GetAnimationState(int animationId)
    {
        // Any id not in this list maps to an empty string, which PlayAnimationLocal treats as
        // nothing to play.
        switch (animationId)
        {
            case AnimAwakening: return "Ophanim|awakening_2";
            case AnimIdle: return "Ophanim|idle_rotation_2";
            case AnimIdleFast: return "Ophanim|idle_fast_rotation_2";
            case AnimAttackStart: return "Ophanim|atack_wheel_start_2";
            case AnimAttackLoop: return "Ophanim|atack_wheel_2";
            case AnimAttackEnd: return "Ophanim|atack_wheel_end_2";
            default: return string.Empty;
        }
    }

    private void PlayRandomVoiceNetworked()
    {
        // The server picks the clip index, so every client plays the same line.
        AudioClip[] clips = ContractAssetLoader.SeraphimVoiceClips;
        if (clips == null || clips.Length == 0)
        {
            return;
        }

        // An index from 0 to count minus one, sent as a client RPC.
        int index = Random.Range(0, clips.Length);
        PlayVoiceClientRpc(index);
    }

    private void FacePosition(Vector3 target, float degreesPerSecond)
    {
        // Turns only around Y, at no less than 1 deg/s. Targets almost straight overhead are
        // ignored.
        Vector3 face = target - transform.position;
        face.y = 0f;
        if (face.sqrMagnitude < 0.0001f)
        {
            return;
        }

        // The look rotation passes through ToRootRotation, so the eye side faces the target once
        // the eye bone is found.
        Quaternion targetRotation = ToRootRotation(Quaternion.LookRotation(face, Vector3.up));
        transform.rotation = Quaternion.RotateTowards(transform.rotation, targetRotation, Mathf.Max(1f, degreesPerSecond) * Time.deltaTime);
    }

    // With the eye bone resolved, the visual faces -Z, so the root is turned 180 degrees.
    private Quaternion ToRootRotation(Quaternion facing)
    {
        // Without the eye bone, the facing is used unchanged.
        if (_eyeBone == null)
        {
            return facing;
        }

        return facing * Quaternion.Euler(0f, 180f, 0f);
    }

    private Vector3 GetFacingForward()
    {
        // Body forward before the eye bone resolves, -forward after.
        if (_eyeBone == null)
        {
            // Returns the body's forward before the eye bone is found.
            return transform.forward;
        }
        return -transform.forward;
    }

    private Vector3 GetBeamOrigin()
    {
        // The beam starts at the main eye, or above the root when the eye bone is missing.
        if (_eyeBone != null)
        {
            // With the eye bone present, the beam starts at its world position.
            return _eyeBone.position;
        }
        // Without the eye bone, the beam starts at scale × 0.28 above the root, clamped to 2..6;
        // at scale 12 that is 3.36 m.
        return transform.position + transform.up * Mathf.Clamp(_scale * 0.28f, 2.0f, 6.0f);
    }

    private static PlayerControllerB FindPlayerByClientId(ulong clientId)
    {
        // Linear search over the round's players. It returns the first player with a matching
        // client id, or null.
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null)
        {
            return null;
        }

        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB player = players[i];
            if (player != null && player.actualClientId == clientId)
            {
                return player;
            }
        }

        return null;
    }

    private CongregantAI FindCultistByNetworkObjectId(ulong networkObjectId)
    {
        // Id 0 means no cultist.
        if (networkObjectId == 0UL)
        {
            return null;
        }
        // A new id resets the cache. For the same id, a found cultist is returned straight away.
        if (networkObjectId != _beamCultistLookupId)
        {
            _beamCultistLookupId = networkObjectId;
            _beamCultistLookup = null;
            _beamCultistScanned = false;
        }
        else if (_beamCultistLookup != null)
        {
            return _beamCultistLookup;
        }

        CongregantAI found = null;
        try
        {
            // First tries the network spawn table. Any exception from it is ignored.
            NetworkManager manager = NetworkManager.Singleton;
            Dictionary<ulong, NetworkObject> spawned = manager != null && manager.SpawnManager != null
                ? manager.SpawnManager.SpawnedObjects
                : null;
            if (spawned != null && spawned.TryGetValue(networkObjectId, out NetworkObject networkObject) && networkObject != null)
            {
                found = networkObject.GetComponent<CongregantAI>();
            }
        }
        catch
        {
        }

        // The scene-wide search runs at most once per id, so a missing cultist does not cause
        // repeated searches.
        if (found == null && !_beamCultistScanned)
        {
            _beamCultistScanned = true;
            CongregantAI[] cultists = UnityEngine.Object.FindObjectsOfType<CongregantAI>();
            for (int i = 0; i < cultists.Length; i++)
            {
                if (cultists[i] != null && GetNetworkObjectId(cultists[i]) == networkObjectId)
                {
                    found = cultists[i];
                    break;
                }
            }
        }

        // Only a found cultist is cached for reuse. A null result means the next call tries the
        // spawn table again.
        _beamCultistLookup = found;
        return found;
    }

    private static Vector3 GetPlayerAimPoint(PlayerControllerB player)
    {
        if (player == null)
        {
            return Vector3.zero;
        }

        // The local player is aimed at their camera; everyone else at chest height.
        if (player.gameplayCamera != null && player == (GameNetworkManager.Instance?.localPlayerController ?? StartOfRound.Instance?.localPlayerController))
        {
            // The local player is aimed at their camera position. Everyone else is aimed 1.45 m
            // above their feet.
            return player.gameplayCamera.transform.position;
        }
        return player.transform.position + Vector3.up * 1.45f;
    }

    // Server time while networking is listening, local time otherwise.
    private static double GetNetworkTime()
    {
        NetworkManager manager = NetworkManager.Singleton;
        // Uses server time while networking listens, otherwise local Time.time. The rise and the
        // animation timing both rely on this clock.
        return manager != null && manager.IsListening ? manager.ServerTime.Time : Time.time;
    }

    private bool IsServerAuthority()
    {
        // With no network manager this machine counts as the server, for example in a local
        // session.
        if (NetworkManager.Singleton == null)
        {
            return true;
        }
        return NetworkManager.Singleton.IsServer || IsServer;
    }

    [ClientRpc]
    private void InitializeClientRpc(Vector3 ritualPoint, Quaternion ritualRotation, float scale, float hoverHeight, float riseDuration, double riseStartNetworkTime, ClientRpcParams clientRpcParams = default)
    {
        // The initialized server ignores its own broadcast.
        if (IsServerAuthority() && _initialized)
        {
            return;
        }

        // A repeat of the same rise (same start time) is ignored. A different start time resets
        // the client state.
        if (_initialized && _riseStartNetworkTime == riseStartNetworkTime)
        {
            return;
        }

        _ritualPoint = ritualPoint;
        _ritualRotation = ritualRotation;
        // The client clamps what it receives to its own ranges before using it.
        _scale = Mathf.Clamp(scale, 1f, 24f);
        _hoverHeight = Mathf.Clamp(hoverHeight, 6f, 90f);
        _riseDuration = Mathf.Clamp(riseDuration, 1f, 12f);
        _riseStartPosition = ritualPoint - Vector3.up * Mathf.Max(7f, _scale * 1.05f);
        _hoverBasePosition = ritualPoint + Vector3.up * _hoverHeight;
        _riseStartNetworkTime = riseStartNetworkTime;
        _initialized = true;
        transform.localScale = Vector3.one * _scale;
        EnsureRuntimeComponentsSafe();

        // A client joining late may find the rise already over, and skips straight to the idle.
        float progress = GetRiseProgress();
        if (progress >= 1f)
        {
            _rising = false;
            inSpecialAnimation = false;
            if (!_serverPositionSynced)
            {
                serverPosition = transform.position;
            }
            targetYRotation = transform.eulerAngles.y;
            if (!isEnemyDead && (_lockedAnimationId < 0 || _lockedAnimationId == AnimAwakening))
            {
                // Starts the idle at the rise end and rebuilds the awakening pose, so the handoff
                // fades in correctly. An animation that is already newer is not overwritten.
                PlayAnimationLocal(AnimIdle, _riseStartNetworkTime + _riseDuration, true);
            }
            return;
        }

        // Otherwise the rise is resumed at its current eased position, with the chant and the rise
        // effects.
        _rising = true;
        inSpecialAnimation = true;
        float easedProgress = progress * progress * (3f - 2f * progress);
        transform.position = GetRisePosition(easedProgress);
        transform.rotation = ToRootRotation(ritualRotation);
        PlayGlobalChantLocal();
        // The awakening is only started if no animation has been locked yet.
        if (!isEnemyDead && _lockedAnimationId < 0)
        {
            PlayAnimationLocal(AnimAwakening);
        }
        PlayRiseEffectsLocal();
    }

    [ClientRpc]
    private void PlayAnimationClientRpc(int animationId)
    {
        // Plays on every client; in a host session this includes the host's own machine.
        PlayAnimationLocal(animationId);
    }

    [ClientRpc]
    private void ResyncAnimationClientRpc(int animationId, bool dead, int aimTargetKind, ulong aimTargetId, bool hasAimTarget, ClientRpcParams clientRpcParams = default)
    {
        // The aim target is applied first. A dead Seraphim clears it.
        if (!dead && hasAimTarget)
        {
            SetAimTarget(aimTargetKind, aimTargetId);
        }
        else
        {
            ClearAimTarget();
        }
        // A death the client has not seen yet is applied before the animation is chosen.
        if (dead && !isEnemyDead)
        {
            ApplyReplicatedDeath();
        }
        // A still-rising awakening is not replaced by an idle resync.
        if (!dead && _rising && _lockedAnimationId == AnimAwakening && (animationId == AnimIdle || animationId == AnimIdleFast))
        {
            return;
        }
        // Nothing to do when the client is already on the sent animation.
        if (animationId == _lockedAnimationId)
        {
            return;
        }
        PlayAnimationLocal(animationId);
    }

    [ClientRpc]
    private void PlayVoiceClientRpc(int clipIndex)
    {
        PlayVoiceLocal(clipIndex);
    }

    [ClientRpc]
    private void PlayBeamCueClientRpc(Vector3 worldPosition, int targetKind, ulong targetId)
    {
        // Sets the aim target as soon as the cue arrives, so the eye starts turning before the
        // beam.
        SetAimTarget(targetKind, targetId);
        PlayBeamCueLocal(worldPosition);
    }

    [ClientRpc]
    private void PlayExecutionImpactClientRpc(Vector3 worldPosition)
    {
        PlayExecutionImpactLocal(worldPosition);
    }

    [ClientRpc]
    private void BeginBeamClientRpc(int targetKind, ulong targetId, float duration)
    {
        // Starts the beam and its local stop timer.
        StartBeamLocal(targetKind, targetId, duration);
    }

    [ClientRpc]
    private void EndBeamClientRpc()
    {
        // Stops the beam, its sound and impact effect on every client.
        StopBeamLocal();
    }

    [ClientRpc]
    private void ClearExecutionEffectsClientRpc()
    {
        // Removes the beam and the last explosion and blood effects on every client when an
        // execution is aborted.
        ClearExecutionEffectsLocal();
    }

    [ClientRpc]
    private void ExplodeBeamClientRpc(int targetKind, ulong targetId, Vector3 impact)
    {
        // The beam target is set before the explosion, so the impact position and aim refer to the
        // same target.
        _beamTargetKind = targetKind;
        _beamTargetId = targetId;
        SetAimTarget(targetKind, targetId);
        PlayExplosionLocal(impact);
    }

    /// <summary>
    /// Visual animators found by EnsureCompositeVisual, and the rise root of each one (matched by
    /// index). Both start empty.
    /// </summary>
    private UnityEngine.Animator[] _visualAnimators = Array.Empty<UnityEngine.Animator>();
    private Transform[] _riseAnimationRoots = Array.Empty<Transform>();

    // Plays an effect's particle systems and, with a lifetime, fades its lights and destroys it.
    private sealed class SeraphimEffectDriver : MonoBehaviour
    {
        /// <summary>
        /// Remaining lifetime, elapsed time, and the lights under the effect with their starting
        /// intensities.
        /// </summary>
        private float _lifetime;
        private float _elapsed;
        private Light[] _lights = Array.Empty<Light>();
        private float[] _startIntensities = Array.Empty<float>();

        internal static void Attach(GameObject effect, float lifetime)
        {
            // A null effect is ignored.
            if (effect == null)
            {
                return;
            }

            effect.AddComponent<SeraphimEffectDriver>().Begin(lifetime);
        }

        private void Begin(float lifetime)
        {
            _lifetime = lifetime;
            // Starts only particle systems that are not already playing, without also restarting
            // their children.
            foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>())
            {
                if (system != null && !system.isPlaying)
                {
                    system.Play(false);
                }
            }

            // With a lifetime of 0 or less, the effect plays but is never destroyed or faded here.
            // Its owner has to remove it.
            if (lifetime <= 0f)
            {
                enabled = false;
                return;
            }

            _lights = GetComponentsInChildren<Light>();
            _startIntensities = new float[_lights.Length];
            for (int i = 0; i < _lights.Length; i++)
            {
                _startIntensities[i] = _lights[i] != null ? _lights[i].intensity : 0f;
            }
            // Updates run only when there are lights to fade. The destroy is scheduled either way.
            enabled = _lights.Length != 0;
            Destroy(gameObject, lifetime);
        }

        private void Update()
        {
            // Quadratic fade of each light from its starting intensity: halfway through the
            // lifetime it is at 75%, and at the end at 0.
            _elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(_elapsed / _lifetime);
            float fade = 1f - t * t;
            for (int i = 0; i < _lights.Length; i++)
            {
                if (_lights[i] != null)
                {
                    _lights[i].intensity = _startIntensities[i] * fade;
                }
            }
        }
    }
}
