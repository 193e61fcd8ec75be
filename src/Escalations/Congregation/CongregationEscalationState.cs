/*
 * Runs a server-driven outdoor ritual event from its random scheduling to its teardown. The server
 * rolls a delay, then searches for a ritual site in time-sliced steps and plans spawns and paths
 * for it across frames. It spawns congregants one per frame and advances prayer progress through
 * three ritual phases, ending in a Seraphim summon or a ruined ceremony. Every piece of state
 * lives in static fields shared by the server loop, the named-message handlers and the client-side
 * fire, drum and chant code. UpdateRuntime is the per-frame entry point. The server writes a fixed
 * field sequence in WriteState, which clients read back in OnReceiveState to rebuild the local
 * presentation against server time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Core.Compat;
using TelviVia.Escalations.BlacksiteRetrieval;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.Congregation;

/// <summary>
/// Static holder for one ritual per run. ResetRunState returns every field to its idle value, so
/// nothing carries over between runs unless it is cached on purpose (the flame material, the voice
/// accessors and the reflected voice field).
/// </summary>
internal static class CongregationEscalationState
{
    /// <summary>
    /// Named-message channel used both to register the client handler and to send state, so the
    /// server and the clients must use the same string.
    /// </summary>
    private const string MsgState = "lgu.contracts.escalation.cult.state";
    /// <summary>
    /// The detection cue plays at 0.78 volume for 6 s and then fades to silence over 1.35 s, so it
    /// ends 7.35 s after the alarm.
    /// </summary>
    private const float DetectionSuspenseHoldSeconds = 6f;
    private const float DetectionSuspenseFadeSeconds = 1.35f;
    private const float DetectionSuspenseVolume = 0.78f;
    /// <summary>
    /// The drum sits 5.2 m behind the ritual point along the ritual facing and is snapped onto the
    /// NavMesh within 2 m. The drummer spot gets only a 1 m sample radius, so the strike stays
    /// close to the drum.
    /// </summary>
    private const float DrumBehindFireMeters = 5.2f;
    private const float DrumSampleRadius = 2f;
    private const float DrummerSpotSampleRadius = 1f;
    // A drummer spot snapped further than this from its ideal point is reported in the log,
    // because the drum strike then lands off the drum by that much.
    private const float DrummerSpotAlignmentToleranceMeters = 0.1f;
    /// <summary>
    /// Offset measured in the drum's rotated frame. The drum faces away from the fire, so +0.9 m z
    /// puts the drummer 0.9 m past the drum on the side away from the fire, shifted 0.26 m
    /// sideways, where it looks back over the drum at the fire.
    /// </summary>
    private static readonly Vector3 DrummerOffsetInDrumFrame = new(0.26f, 0f, 0.9f);
    /// <summary>
    /// Capsule NavMeshObstacle dimensions for the local drum. Carving is switched off, so the
    /// obstacle is not cut into the NavMesh.
    /// </summary>
    private const float DrumObstacleRadius = 0.34f;
    private const float DrumObstacleHeight = 0.6f;
    /// <summary>
    /// Box blocker that replaces the drum prefab's own colliders. Its centre is raised by half its
    /// height, so it rests on the ground.
    /// </summary>
    private static readonly Vector3 DrumBlockerSize = new(0.62f, 0.56f, 0.62f);

    /// <summary>
    /// Approach tiers: far spawns are 60–150 m from the site and near spawns 30–60 m. A spawn
    /// counts as seen when a player's camera is within 90 m of a point 2.07 m above it and has a
    /// clear line to it.
    /// </summary>
    private const float FarSpawnMinDistance = 60f;
    private const float FarSpawnMaxDistance = 150f;
    private const float NearSpawnMinDistance = 30f;
    private const float SpawnVisibilityRange = 90f;
    private const float SpawnHeadHeight = 2.07f;
    /// <summary>
    /// Each tier tries at most 10 approach nodes that pass its filters before planning moves on to
    /// the next tier.
    /// </summary>
    private const int SpawnApproachNodesPerTier = 10;

    /// <summary>
    /// Every GameObject the server instantiates for the event, congregants and the Seraphim alike.
    /// DespawnSpawnedObjects walks this list to remove them.
    /// </summary>
    private static readonly List<GameObject> SpawnedObjects = new();
    /// <summary>
    /// Live congregant AIs in spawn order. PruneCultists drops null and dead entries, and the list
    /// order decides drummer promotion, flee slices and cleanup targets.
    /// </summary>
    private static readonly List<CongregantAI> Cultists = new();
    /// <summary>
    /// Last seen positions keyed by actualClientId. They are used only for players without a
    /// character controller, to estimate speed from movement between queries.
    /// </summary>
    private static readonly Dictionary<ulong, Vector3> LastPlayerPositions = new();
    /// <summary>
    /// Replays the current ritual state to clients that join mid-ceremony, through
    /// SendStateToClient.
    /// </summary>
    private static readonly EscalationLateJoinResync _lateJoinResync = new("[MoonContracts.Cult]", SendStateToClient);
    /// <summary>
    /// Default of 45 s. SpawnCultists replaces it with a value scaled to the longest planned walk,
    /// and ResetCeremonyProgressState puts the default back.
    /// </summary>
    private static float _arrivalTimeoutSeconds = 45f;

    /// <summary>
    /// The messaging manager the handler was registered on. When NetworkManager hands out a
    /// different instance, the handler is registered again on the new one.
    /// </summary>
    private static CustomMessagingManager _registeredMessaging;
    private static bool _networkHandlersRegistered;

    /// <summary>
    /// Frame stamp that lets only the first UpdateRuntime call of a frame do the per-frame client
    /// and server work.
    /// </summary>
    private static int _lastRuntimeFrame = -1;
    /// <summary>
    /// Stays true after a successful completion, so the HUD objective keeps showing. A ruined
    /// ceremony drops it.
    /// </summary>
    internal static bool IsActive => _active || _complete && !_ruined;
    internal static bool IsActiveOrScheduled => _active || _scheduled;
    /// <summary>
    /// True once this run's roll has any result, including a failed roll.
    /// </summary>
    internal static bool HasRolledOrActive => _scheduled || _rollFailed || _active || _complete || _ruined;
    internal static string ActiveTitle => IsActive ? "THE CONGREGATION" : string.Empty;
    /// <summary>
    /// Checks isEnemyDead on the summoned Seraphim, so a dead summon reads as absent.
    /// </summary>
    internal static bool HasSpawnedSeraphim => _spawnedSeraphim != null && !_spawnedSeraphim.isEnemyDead;
    /// <summary>
    /// Yaw of the ritual layout. GetRitualRotation points it from the site toward the main
    /// entrance.
    /// </summary>
    private static Quaternion _ritualRotation = Quaternion.identity;

    /// <summary>
    /// The phase is Stare only while the detection stare lasts. _pausedRitualPhase then holds the
    /// phase the ritual resumes when the stare ends.
    /// </summary>
    private static CultistRitualPhase _phase = CultistRitualPhase.Traveling;
    private static CultistRitualPhase _pausedRitualPhase = CultistRitualPhase.Phase1Idle;
    /// <summary>
    /// Server-time anchors. A value of -1 means not yet set, and every check tests for it being at
    /// least 0 before use.
    /// </summary>
    private static double _ceremonyStartServerTime = -1d;
    private static double _drumLoopStartServerTime = -1d;
    private static double _tempoRampStartServerTime = -1d;
    /// <summary>
    /// These hold the server anchor that the local chant and drum loops were scheduled from. When
    /// the anchor changes, the loops are stopped or scheduled again.
    /// </summary>
    private static double _localChantRun = -1d;
    private static double _localDrumRun = -1d;

    // Accessor resolution is cached per concrete voice state type.
    private static readonly Dictionary<Type, Func<object, bool>> VoiceSpeakingAccessors = new();
    /// <summary>
    /// Tried in this order on the voice state's type. The first bool property without indexer
    /// parameters, or else the first bool field, becomes the accessor.
    /// </summary>
    private static readonly string[] VoiceSpeakingMemberNames = { "IsSpeaking", "isSpeaking", "Speaking", "speaking" };

    /// <summary>
    /// Spawns planned by the site plan and released one per frame by DrainPendingCultistSpawn, with
    /// the frame stamp below guarding the rate.
    /// </summary>
    private static readonly Queue<PendingCultistSpawn> PendingCultistSpawns = new();
    private static int _lastCultistDrainFrame = -1;

    // The Seraphim is prewarmed across several frames during Phase 3, one stage per frame.
    private static readonly SeraphimSummonPrewarm SeraphimPrewarm = new();

    /// <summary>
    /// Prewarm leaves an inactive Seraphim here. SpawnSeraphimSpectacle takes it over, and
    /// DiscardSeraphimPrewarm destroys it if it is never used.
    /// </summary>
    private const string SeraphimObjectName = "TheCongregation_Seraphim_Ophanim";
    private static GameObject _dormantSeraphimObject;
    private static SeraphimEnemyAI _dormantSeraphim;

    /// <summary>
    /// Non-white congregants waiting to start their flee, drained at FleeReleasePerFrame per frame.
    /// </summary>
    private static readonly List<CongregantAI> PendingFleeReleases = new();
    private static int _lastFleeDrainFrame = -1;

    // Surviving congregants are released to flee a few per frame, not all at once.
    private const int FleeReleasePerFrame = 2;
    /// <summary>
    /// _fleeReleaseCursor indexes PendingFleeReleases. _fleeReleaseCount is the queue size at
    /// release time and divides the circle into flee slices. _fleeRetryCursor walks Cultists
    /// round-robin for retries.
    /// </summary>
    private static int _fleeReleaseCursor;
    private static int _fleeReleaseCount;
    private static int _fleeRetryCursor;

    // Per-scan player snapshot: roster, camera points and held beams are resolved once and
    // reused against every congregant.
    private static int _perceptionPlayerCount;
    /// <summary>
    /// These arrays only grow, to the roster length. Only the first _perceptionPlayerCount entries
    /// hold valid data after a refresh.
    /// </summary>
    private static PlayerControllerB[] _perceptionPlayers = Array.Empty<PlayerControllerB>();
    private static Vector3[] _perceptionCameraPoints = Array.Empty<Vector3>();
    private static HeldFlashlightBeam[] _perceptionBeams = Array.Empty<HeldFlashlightBeam>();
    private static bool[] _perceptionHasBeam = Array.Empty<bool>();
    /// <summary>
    /// Per-congregant scratch. UpdateGlancesServer overwrites it for each congregant before
    /// building that congregant's GlanceProbe.
    /// </summary>
    private static float[] _glanceDistances = Array.Empty<float>();
    private static float[] _glanceYaws = Array.Empty<float>();
    private static bool[] _glanceCandidates = Array.Empty<bool>();

    // The ritual placement is a phased sweep: each frame spends at most a 2 ms slice.
    private const double RitualPlacementSliceBudgetMilliseconds = 2d;
    /// <summary>
    /// Candidates are deduplicated on an 8 m grid. The radial sweep probes 14 spokes on each of 4
    /// rings, 56 points in all.
    /// </summary>
    private const float RitualCandidateCellSize = 8f;
    private const int RitualRadialSteps = 14;
    private static readonly float[] RitualRadialRadii = { 42f, 55f, 68f, 82f };

    /// <summary>
    /// Keeps the overlap-buffer warning to one log line per run.
    /// </summary>
    private static bool _ritualClearanceOverflowLogged;

    /// <summary>
    /// Cursor state for the three-stage placement sweep, so work can stop on any frame and resume
    /// where it left off.
    /// </summary>
    private static bool _placementJobActive;
    private static int _placementStage;
    private static GameObject[] _placementNodes;
    private static int _placementNodeCursor;
    private static int _placementRadialCursor;
    private static int _placementScoreCursor;
    private static readonly List<Vector3> PlacementCandidates = new();
    private static readonly Dictionary<long, List<int>> PlacementGrid = new();
    private static int _placementRejections;
    /// <summary>
    /// One shared buffer for the clearance overlap. A full buffer means the result cannot be
    /// trusted, and the candidate is rejected.
    /// </summary>
    private static readonly Collider[] RitualClearanceBuffer = new Collider[512];
    private static string _placementLastBlocker = "none";
    /// <summary>
    /// Ship and main-entrance anchors, raw and snapped onto the NavMesh. The snapped points are
    /// where reachability paths start.
    /// </summary>
    private static Vector3 _placementShip;
    private static Vector3 _placementMain;
    private static Vector3 _placementShipNav;
    private static Vector3 _placementMainNav;
    private const float NavAnchorSampleRadius = 6f;

    // Up to three ranked sites, at least 12 m apart, are kept for planning.
    private const int RitualRankedSiteCount = 3;
    /// <summary>
    /// At most 3 ranked sites are planned, and never more than were actually ranked.
    /// </summary>
    private const int RitualMaxSiteAttempts = 3;
    private const float RitualRankedSiteSpacing = 12f;
    private static readonly Vector3[] RankedSites = new Vector3[RitualRankedSiteCount];
    private static readonly float[] RankedSiteScores = new float[RitualRankedSiteCount];
    private static readonly List<CultistRole> PendingRoles = new();
    private static int _rankedSiteCount;
    private static int _siteAttempts;
    /// <summary>
    /// Failure reasons from the site plans tried so far, joined with semicolons for the final skip
    /// message.
    /// </summary>
    private static string _sitePlanFailures;
    private static SitePlan _sitePlan;
    /// <summary>
    /// Iterator running BuildSitePlan. Each AdvanceSitePlan call resumes it until its next yield.
    /// </summary>
    private static IEnumerator _sitePlanJob;
    /// <summary>
    /// Start timestamp of the current planning slice, reset on every AdvanceSitePlan call.
    /// </summary>
    private static long _planSliceStart;
    /// <summary>
    /// Angle in radians of the main-to-ship axis in the XZ plane, so spoke 0 of the radial sweep
    /// points from the main entrance toward the ship.
    /// </summary>
    private static float _placementBaseAngle;

    // A site projected to sit below the flood plane this far ahead is rejected.
    private const float FloodProjectionSeconds = 450f;
    /// <summary>
    /// Negative infinity when the weather is not flooded, so every candidate passes the height
    /// test.
    /// </summary>
    private static float _placementFloodPlane = float.NegativeInfinity;

    /// <summary>
    /// One NavMeshPath reused for every path check, so planning does not allocate a path per query.
    /// </summary>
    private static NavMeshPath _spawnPath;
    /// <summary>
    /// Order matters: far hidden, far visible, near hidden, near visible. BuildSitePlan takes the
    /// first tier that yields a workable node, so hidden far approaches are preferred.
    /// </summary>
    private static readonly SpawnTier[] SpawnTiers =
    {
        new(FarSpawnMinDistance, FarSpawnMaxDistance, true),
        new(FarSpawnMinDistance, FarSpawnMaxDistance, false),
        new(NearSpawnMinDistance, FarSpawnMinDistance, true),
        new(NearSpawnMinDistance, FarSpawnMinDistance, false)
    };
    /// <summary>
    /// Corner buffer for path length. Paths with 64 or more corners fall back to the allocating
    /// corners property.
    /// </summary>
    private static readonly Vector3[] SpawnPathCorners = new Vector3[64];
    /// <summary>
    /// Frame stamp for the path-check counter. PathChecksLeftThisFrame resets the counter lazily
    /// when the frame changes.
    /// </summary>
    private static int _pathCheckFrame = -1;
    // Full NavMesh path checks are budgeted per frame.
    private const int CongregationPathChecksPerFrame = 8;
    /// <summary>
    /// Ring spots may snap up to 6 m onto the NavMesh. TrySnapRitualSpot then checks the result
    /// against the ideal point and the site height.
    /// </summary>
    private const float RingSpotSampleRadius = 6f;

    /// <summary>
    /// The spawn circle radius is at least 2.5 m and grows so neighbours sit about 1.6 m apart
    /// along it. With 10 congregants, 10 × 1.6 / 2π ≈ 2.55 m.
    /// </summary>
    private const float GroupSpawnRadius = 2.5f;
    private const float GroupSpawnSpacing = 1.6f;
    /// <summary>
    /// Two spawn slots closer than 1 m horizontally are rejected. Each slot gets 3 attempts,
    /// sampled within 1.5 m.
    /// </summary>
    private const float GroupSpawnMinSeparation = 1f;
    private const float GroupSpawnSampleRadius = 1.5f;
    private const int GroupSpawnSlotAttempts = 3;

    private static int _pathChecksThisFrame;
    /// <summary>
    /// Cached main-entrance position, cleared by ResetRunState. The entrance lookup searches every
    /// EntranceTeleport in the scene.
    /// </summary>
    private static bool _cachedOutsideMainValid;
    private static Vector3 _cachedOutsideMain;

    /// <summary>
    /// Adapts one congregant-player pair to the perception interface. Line checks pass the
    /// congregant's root transform along, and hearing uses the shared sound heuristic with the
    /// scan's sound radius.
    /// </summary>
    private readonly struct CongregantProbe : ICongregantPerceptionProbe
    {
        private readonly Transform _root;
        private readonly PlayerControllerB _player;
        private readonly float _soundRadius;

        internal CongregantProbe(Transform root, PlayerControllerB player, float soundRadius)
        {
            _root = root;
            _player = player;
            _soundRadius = soundRadius;
        }

        public bool IsLineClear(PerceptionVector from, PerceptionVector to) =>
            FlashlightBeamAwareness.IsLineClear(FlashlightBeamAwareness.ToVector3(from), FlashlightBeamAwareness.ToVector3(to), _root);

        public bool Hears(float rootDistance) =>
            PlayerIsMakingDetectableSound(_player, rootDistance, _soundRadius);
    }

    /// <summary>
    /// Glance candidates for one congregant, backed by the per-scan player snapshot.
    /// </summary>
    private readonly struct GlanceProbe : ICongregantGlanceProbe
    {
        /// <summary>
        /// Reads the shared scratch arrays directly. It holds valid values only inside
        /// UpdateGlancesServer, right after that congregant's values have been written.
        /// </summary>
        private readonly Vector3 _head;
        private readonly Transform _root;
        private readonly PlayerControllerB _current;

        internal GlanceProbe(Vector3 head, Transform root, PlayerControllerB current)
        {
            _head = head;
            _root = root;
            _current = current;
        }

        public int Count => _perceptionPlayerCount;
        public bool IsCandidate(int index) => _glanceCandidates[index];
        public float Distance(int index) => _glanceDistances[index];
        public ulong ClientId(int index) => _perceptionPlayers[index].playerClientId;
        /// <summary>
        /// Lets the selector tell which candidate is the congregant's current glance target. A null
        /// current target never matches.
        /// </summary>
        public bool IsCurrent(int index) => _current != null && _perceptionPlayers[index] == _current;
        public bool IsLineClear(int index) => FlashlightBeamAwareness.IsLineClear(_head, _perceptionCameraPoints[index], _root);
    }

    /// <summary>
    /// Per-client root for the pit, flames and light. A non-null value also marks the fire as
    /// already built.
    /// </summary>
    private static GameObject _localFireObject;
    // The vanilla flame material is looked up once, not per ceremony.
    private static Material _ritualFlameMaterial;
    /// <summary>
    /// Set even when the lookup finds nothing, so a missing material is searched for only once per
    /// process.
    /// </summary>
    private static bool _ritualFlameMaterialResolved;

    /// <summary>
    /// With the flicker, the light ranges roughly from 9.5 − 0.45 to 9.5 + 2.8 + 0.45, that is
    /// about 9.05 to 12.75.
    /// </summary>
    private const float RitualFireLightBaseIntensity = 9.5f;
    private const float RitualFireLightFlickerIntensity = 2.8f;
    private const float RitualFireLightRange = 29f;

    /// <summary>
    /// Exists on the server only and is created when a ceremony starts. TickProgress does nothing
    /// while it is null.
    /// </summary>
    private static CongregationProgress _progress;

    // The drum stays fixed at the pit for the whole ceremony. One black congregant walks to a
    // spot behind it and beats it; the rest chant, sway or pray, depending on the phase.
    private static CongregantAI _drummer;
    /// <summary>
    /// Planned drum spot and the point the drummer faces, 2 m from the spot toward the fire. They
    /// are reused when a new drummer is promoted.
    /// </summary>
    private static Vector3 _drumSpot;
    private static Vector3 _drummerFacePoint;
    /// <summary>
    /// Beats already credited to progress, so each beat of the tempo template counts only once.
    /// </summary>
    private static int _drumBeatsCounted;

    /// <summary>
    /// Mirror fields written by the server and sent in every state message. Clients read them to
    /// place the drum and to time the loops.
    /// </summary>
    private static int _progressPercent;
    private static Vector3 _drumPosition;
    private static float _drumYaw;
    private static bool _drumActive;
    /// <summary>
    /// Drummer identity by NetworkObjectId. Clients have no server-side reference and look the
    /// drummer up in the spawn manager.
    /// </summary>
    private static bool _hasDrummer;
    private static ulong _drummerNetworkObjectId;
    private static GameObject _localDrumObject;
    private static AudioSource _blowsSource;
    private static AudioSource _drumSource;
    /// <summary>
    /// Unity audio priority runs from 0 (highest) to 256, with a default of 128, so 64 keeps
    /// ceremony sources from being culled before ordinary sounds.
    /// </summary>
    private const int CeremonySourcePriority = 64;
    /// <summary>
    /// Loops are scheduled at least 0.1 s ahead, giving PlayScheduled a future DSP start time.
    /// </summary>
    private const double LoopScheduleLeadSeconds = 0.1;
    // The loops only launch once within this far of their intended start.
    private const double LoopScheduleWindowSeconds = 0.5;
    /// <summary>
    /// Client-local playback bookkeeping, reset whenever the local drum is rebuilt or destroyed.
    /// </summary>
    private static bool _localBlowsHandled;
    private static double _localChantDspOrigin;
    private static double _localDrumAudibleAt;
    private static CongregantAI _localDrummer;
    private static ulong _localDrummerId;
    private static bool _localDrummerInDrumState;
    /// <summary>
    /// Next Time.time at which the drummer animation may be realigned with the drum audio.
    /// </summary>
    private static float _nextDrumPhaseResyncTime;
    private const float DrumPhaseResyncSeconds = 4f;

    /// <summary>
    /// One 2D source kept across scene loads, created on the first detection.
    /// </summary>
    private static AudioSource _detectionSuspenseSource;
    private static float _detectionSuspenseFadeStartTime;
    private static float _detectionSuspenseStopTime;

    /// <summary>
    /// Reflected voicePlayerState field, looked up once. The resolved flag also remembers a failed
    /// lookup.
    /// </summary>
    private static FieldInfo _voicePlayerStateField;
    private static bool _voicePlayerStateFieldResolved;
    /// <summary>
    /// True only while this client knows of a started, running ceremony with a known server start
    /// and a landed round.
    /// </summary>
    internal static bool CanPlayLocalChants =>
        _active &&
        !_complete &&
        !_ruined &&
        _ceremonyStarted &&
        _ceremonyStartServerTime >= 0d &&
        IsRoundRuntimeActive();

    /// <summary>
    /// Compares network ids rather than references, so clients can tell which congregant is the
    /// drummer.
    /// </summary>
    internal static bool IsLocalChantDrummer(CongregantAI actor) =>
        _hasDrummer && actor.NetworkObject != null && actor.NetworkObject.NetworkObjectId == _drummerNetworkObjectId;
    /// <summary>
    /// Local Time.time stamps, unlike the server-time doubles above, so they are only meaningful on
    /// the server that set them.
    /// </summary>
    private static float _triggerTime;
    private static float _travelStartTime;
    private static float _stareEndTime;
    private static float _nextThinkTime;
    private static float _lastProgressTickTime;

    /// <summary>
    /// Lifecycle: scheduled, then active, then complete or ruined. _rollFailed blocks any new
    /// schedule until ResetRunState or ScheduleDebugForce clears it.
    /// </summary>
    private static bool _scheduled;
    private static bool _rollFailed;
    private static bool _active;
    private static bool _complete;
    private static bool _ruined;
    private static bool _ceremonyStarted;
    private static bool _detectionTriggered;
    private static bool _aggroReleased;
    private static int _cultistsTotal;
    private static int _cultistsKilled;

    /// <summary>
    /// Host-owned: after the summon the Seraphim picks off the remaining congregants one by one.
    /// </summary>
    private static bool _seraphimCultistCleanupActive;

    /// <summary>
    /// Set when a run reset defers the entity teardown until CompleteDeferredTeardown runs.
    /// </summary>
    private static bool _departureTeardownPending;
    /// <summary>
    /// The ritual point is the planned site raised 5 cm. Vector3.zero means no ceremony on clients,
    /// since UpdateLocalCeremonyAudio treats zero as unset.
    /// </summary>
    private static Vector3 _ritualPoint;
    private static bool _seraphimWhiteCultistsCleared;
    private static bool _seraphimFleeReleased;
    private static PlayerControllerB _detectedPlayer;
    private static ulong _detectedClientId;
    private static SeraphimEnemyAI _spawnedSeraphim;

    /// <summary>
    /// Returns true while a ceremony is scheduled or running and false once the run has an outcome.
    /// When the escalation is disabled and not debug forced, the roll is marked failed, so later
    /// calls return false without checking the config again.
    /// </summary>
    internal static bool ScheduleRuntimeSelection()
    {
        if (_scheduled || _active)
        {
            return true;
        }

        if (_complete || _ruined || _rollFailed)
        {
            return false;
        }

        if (!ContractsBootstrap.CultEscalationEnabled.Value && !MoonEscalationState.IsDebugForced(RuntimeEscalationKind.Congregation))
        {
            _rollFailed = true;
            return false;
        }

        ScheduleCultEscalation();
        return _scheduled;
    }

    /// <summary>
    /// With deferEntityTeardown the spawned congregants, the fire and the Cultists list stay alive
    /// and only their glances are cleared. CompleteDeferredTeardown then removes them. Every other
    /// field is reset in both cases.
    /// </summary>
    internal static void ResetRunState(bool deferEntityTeardown = false)
    {
        // Runs first in both branches, so an inactive prewarmed Seraphim never outlives a reset.
        DiscardSeraphimPrewarm("run reset");
        if (deferEntityTeardown)
        {
            _departureTeardownPending = true;
            // This runs before Cultists is cleared in the other branch, so the glances of the
            // still-listed congregants can be reset.
            ClearGlancesServer();
        }
        else
        {
            _departureTeardownPending = false;
            DespawnSpawnedObjects();
            DestroyLocalFire();
            Cultists.Clear();
        }

        StopDetectionSuspense();
        LastPlayerPositions.Clear();
        PendingCultistSpawns.Clear();
        ResetPerceptionScratch();
        _lastCultistDrainFrame = -1;
        _ritualClearanceOverflowLogged = false;
        ResetRitualPlacementJob();
        ResetFleeReleaseQueue();
        _cachedOutsideMainValid = false;

        _scheduled = false;
        _rollFailed = false;
        _active = false;
        _complete = false;
        _ruined = false;
        _ceremonyStarted = false;
        _detectionTriggered = false;
        _aggroReleased = false;
        _triggerTime = 0f;
        _travelStartTime = 0f;
        _stareEndTime = 0f;
        _nextThinkTime = 0f;
        // Also drops the progress tracker and the drummer, and restores the 45 s arrival default.
        ResetCeremonyProgressState();
        _lastRuntimeFrame = -1;
        _cultistsTotal = 0;
        _cultistsKilled = 0;
        _seraphimCultistCleanupActive = false;
        _seraphimWhiteCultistsCleared = false;
        _seraphimFleeReleased = false;
        _spawnedSeraphim = null;
        _ritualPoint = Vector3.zero;
        _ritualRotation = Quaternion.identity;
        _phase = CultistRitualPhase.Traveling;
        _pausedRitualPhase = CultistRitualPhase.Phase1Idle;
        _detectedPlayer = null;
        _detectedClientId = 0UL;
    }

    /// <summary>
    /// The drum and arrival-timeout state belongs to the previous ceremony. Resetting it on a
    /// new ritual keeps a client from playing the previous ceremony's drum.
    /// </summary>
    private static void ResetCeremonyProgressState()
    {
        // Chants stop here because their run anchor is about to become -1.
        StopLocalChants();
        _progress = null;
        _drummer = null;
        _drumSpot = Vector3.zero;
        _drummerFacePoint = Vector3.zero;
        _drumBeatsCounted = 0;
        _progressPercent = 0;
        _drumPosition = Vector3.zero;
        _drumYaw = 0f;
        _ceremonyStartServerTime = -1d;
        _drumActive = false;
        _drumLoopStartServerTime = -1d;
        _tempoRampStartServerTime = -1d;
        _hasDrummer = false;
        _drummerNetworkObjectId = 0UL;
        _lastProgressTickTime = 0f;
        _arrivalTimeoutSeconds = 45f;
    }

    /// <summary>
    /// During a stare this reports the paused phase, the one the ritual resumes, and not Stare. It
    /// returns false unless a started ceremony is still running.
    /// </summary>
    internal static bool TryGetArrivalRitualPhase(out CultistRitualPhase phase)
    {
        phase = _phase == CultistRitualPhase.Stare ? _pausedRitualPhase : _phase;
        return _active && _ceremonyStarted && !_complete && !_ruined && IsRitualPhase(phase);
    }

    /// <summary>
    /// Runs the deferred teardown once, if one is pending.
    /// </summary>
    internal static void CompleteDeferredTeardown(string reason)
    {
        // The pending flag is cleared before teardown, so a repeated call is a no-op.
        if (!_departureTeardownPending)
        {
            return;
        }

        _departureTeardownPending = false;
        DespawnSpawnedObjects();
        DestroyLocalFire();
        Cultists.Clear();
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Cult] Deferred departure teardown ran ({reason}).");
    }

    /// <summary>
    /// canSchedule only gates starting a scheduled ceremony. The per-frame client and server work
    /// runs whenever the round is active.
    /// </summary>
    internal static void UpdateRuntime(bool canSchedule)
    {
        // Only the first call in a frame does the per-frame work. Later calls in the same frame go
        // straight to the scheduling checks, and only on an inactive server.
        if (_lastRuntimeFrame != Time.frameCount)
        {
            _lastRuntimeFrame = Time.frameCount;
            // Cheap when the handler is already registered on the current messaging manager. It
            // also drives the late-join resync.
            EnsureNetworkHandlers();

            if (!IsRoundRuntimeActive())
            {
                // Leaving the landed round stops the chants, loops and suspense cue on every
                // client.
                StopLocalCeremonyAudio();
                return;
            }

            // The chants, the ritual fire and the drum phase lock run on every client.
            UpdateLocalCeremonyAudio();

            // Everything below belongs to the server: flee draining, prewarm, spawning and the
            // ceremony tick.
            if (!IsServer())
            {
                return;
            }

            // The flee queue and the prewarm run even after the ceremony stops being active, since
            // both happen around or after completion.
            DrainFleeReleases();
            PumpSeraphimPrewarm();
            if (_active)
            {
                DrainPendingCultistSpawn();
                UpdateActiveCeremony();
                return;
            }
        }
        else if (_active || !IsRoundRuntimeActive() || !IsServer())
        {
            return;
        }

        // A ceremony that completed, was ruined or failed its roll is never scheduled again in
        // this run.
        if (!canSchedule || _complete || _ruined || _rollFailed)
        {
            return;
        }

        if (!ContractsBootstrap.CultEscalationEnabled.Value && !MoonEscalationState.IsDebugForced(RuntimeEscalationKind.Congregation))
        {
            return;
        }

        // _scheduled stays true while placement and planning run, so TryStartCultEscalation is
        // re-entered every frame until it starts the ceremony or skips it.
        if (_scheduled && Time.time >= _triggerTime)
        {
            TryStartCultEscalation();
        }
    }

    /// <summary>
    /// Returns one status objective, or an empty list when nothing is active.
    /// </summary>
    internal static List<MoonContractObjective> GetActiveObjectives()
    {
        if (!IsActive)
        {
            return new List<MoonContractObjective>();
        }

        // After completion the text is scrambled and changes four times a second. At unscaled time
        // 2.6 s the scramble index is 10.
        bool complete = _complete && !_ruined;
        string prayerText = _ceremonyStarted ? $"KILL THE CONGREGANTS · RITUAL {_progressPercent}%" : "FIGURES GATHERING OUTSIDE";
        return new List<MoonContractObjective>
        {
            new(
                complete ? ContractHudScramble.GetText((int)(Time.unscaledTime * 4f)) : prayerText,
                0,
                1,
                false,
                MoonContractObjectiveKind.Status,
                complete ? "cult.broadcast.ascension" : "cult.broadcast.ceremony",
                complete,
                false)
        };
    }

    /// <summary>
    /// Counts a kill, decides whether the ceremony is ruined, replaces a fallen drummer and may
    /// raise the alarm. Kills after completion are ignored because _active is then false.
    /// </summary>
    internal static void NotifyCultistKilled(CongregantAI cultist)
    {
        if (!_active || cultist == null || !IsServer())
        {
            return;
        }

        // Clamped to at least 1 as the upper bound, so with 0 total the count tops out at 1 and
        // not 0.
        _cultistsKilled = Mathf.Clamp(_cultistsKilled + 1, 0, Mathf.Max(1, _cultistsTotal));
        // Pruning first makes Cultists.Count reflect only survivors when the kill outcome is
        // resolved.
        PruneCultists();

        switch (CongregantPerception.ResolveKill(_complete, cultist.IsWhiteCultist, Cultists.Count > 0, PendingCultistSpawns.Count > 0))
        {
            case CongregationKillOutcome.RuinWhiteLeader:
                RuinCeremony("white ritual leader killed before ritual completion");
                return;
            case CongregationKillOutcome.RuinAllDead:
                RuinCeremony("all cultists killed before ritual completion");
                return;
        }

        // The next living black congregant walks over and restarts the beat.
        if (cultist == _drummer)
        {
            // Cleared before promotion, so PromoteNextDrummer can assign a new drummer from the
            // survivors.
            _drummer = null;
            PromoteNextDrummer();
            // Its change flag is not needed here, because a state send follows either way.
            RefreshDrumActive(ServerNow());
        }

        // A raised alarm already sends state through BeginDetectedStare, so the extra send is
        // skipped.
        if (TryRaiseAlarmServer(cultist, cultist.LastHitterServer, CongregationAlarmCause.NeighbourDeath))
        {
            return;
        }

        SendStateToAll();
    }

    /// <summary>
    /// A congregant struck before its death alarms the camp.
    /// </summary>
    internal static void NotifyCultistDamagedServer(CongregantAI cultist, PlayerControllerB hitter)
    {
        // Damage can raise the alarm even before any congregant dies.
        if (cultist == null || !IsServer())
        {
            return;
        }

        TryRaiseAlarmServer(cultist, hitter, CongregationAlarmCause.Damage);
    }

    /// <summary>
    /// Starts the stare when the ceremony is exposed. The cause is targeted if it can be;
    /// otherwise the nearest eligible player to the source is.
    /// </summary>
    private static bool TryRaiseAlarmServer(CongregantAI source, PlayerControllerB cause, CongregationAlarmCause reason)
    {
        // The gate gets the server role, the active flag, whether the phase is a ritual phase, and
        // whether an alarm already fired.
        if (!CongregantPerception.CanRaiseAlarm(IsServer(), _active, IsRitualPhase(_phase), _detectionTriggered))
        {
            return false;
        }

        // The cause is targeted only if it is a detectable player outside. Otherwise the stare
        // goes to the nearest detectable player.
        bool causeTargetable = IsDetectablePlayer(cause);
        PlayerControllerB target = causeTargetable ? cause : ResolveNearestDetectablePlayer(source);
        if (target == null)
        {
            return false;
        }

        // The source may be null, for example when the kill path passes no congregant, and the log
        // then uses a fixed label.
        string sourceName = source != null ? source.name : "unknown congregant";
        string fallbackNote = causeTargetable ? string.Empty : " (nearest eligible player; the cause is not targetable)";
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Cult] Alarm raised by {reason} at {sourceName}; target {target.playerUsername}{fallbackNote}.");
        BeginDetectedStare(target);
        return true;
    }

    /// <summary>
    /// Nearest detectable player to the source, or to the ritual point when the source is null. It
    /// returns null when no roster exists or no player qualifies.
    /// </summary>
    private static PlayerControllerB ResolveNearestDetectablePlayer(CongregantAI source)
    {
        StartOfRound round = StartOfRound.Instance;
        PlayerControllerB[] players = round != null ? round.allPlayerScripts : null;
        if (players == null)
        {
            return null;
        }

        Vector3 origin = source != null ? source.transform.position : _ritualPoint;
        PlayerControllerB nearest = null;
        float nearestDistance = 0f;
        ulong nearestClientId = 0UL;
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB player = players[i];
            if (!IsDetectablePlayer(player))
            {
                continue;
            }

            float distance = Vector3.Distance(origin, player.transform.position);
            // The comparison gets the client ids as well as the distances, so two players at the
            // same distance still produce one chosen nearest player.
            if (CongregantPerception.IsNearerCandidate(distance, player.playerClientId, nearest != null, nearestDistance, nearestClientId))
            {
                nearest = player;
                nearestDistance = distance;
                nearestClientId = player.playerClientId;
            }
        }

        return nearest;
    }

    /// <summary>
    /// Players are the outer loop and congregants the inner one. The first pair that yields a cause
    /// wins, so earlier roster slots and earlier congregants take precedence. It needs a
    /// RefreshPerceptionPlayers(beams: true) pass first.
    /// </summary>
    private static bool TryDetectPlayer(out CongregantAI source, out PlayerControllerB detected, out CongregationAlarmCause cause)
    {
        source = null;
        detected = null;
        cause = CongregationAlarmCause.None;
        if (_perceptionPlayerCount == 0)
        {
            return false;
        }

        // The close radius is at least 0.5 m and the sound radius never below it. With close 3 and
        // sound 2, sound becomes 3.
        float closeRadius = Mathf.Max(0.5f, ContractsBootstrap.CultEscalationCloseDetectionRadius.Value);
        float soundRadius = Mathf.Max(closeRadius, ContractsBootstrap.CultEscalationSoundDetectionRadius.Value);

        for (int p = 0; p < _perceptionPlayerCount; p++)
        {
            PlayerControllerB player = _perceptionPlayers[p];
            PerceptionVector cameraPoint = FlashlightBeamAwareness.ToPerception(_perceptionCameraPoints[p]);

            bool hasBeam = _perceptionHasBeam[p];
            // The beam slot is read even when hasBeam is false, and the pair carries the flag
            // alongside the beam values.
            HeldFlashlightBeam beam = _perceptionBeams[p];
            PerceptionVector beamOrigin = FlashlightBeamAwareness.ToPerception(beam.Origin);
            PerceptionVector beamDirection = FlashlightBeamAwareness.ToPerception(beam.Direction);

            // Dead and destroyed congregants are skipped here without being pruned.
            for (int c = 0; c < Cultists.Count; c++)
            {
                CongregantAI candidate = Cultists[c];
                if (candidate == null || candidate.isEnemyDead)
                {
                    continue;
                }

                Transform root = candidate.transform;
                CongregantPerceptionPair pair = new(
                    FlashlightBeamAwareness.ToPerception(candidate.PerceptionHeadPoint),
                    FlashlightBeamAwareness.ToPerception(candidate.PerceptionChestPoint),
                    FlashlightBeamAwareness.ToPerception(candidate.PerceptionForward),
                    cameraPoint,
                    Vector3.Distance(root.position, player.transform.position),
                    closeRadius,
                    soundRadius,
                    hasBeam,
                    beamOrigin,
                    beamDirection,
                    beam.Range,
                    beam.HalfAngleDegrees);
                CongregantProbe probe = new(root, player, soundRadius);
                CongregationAlarmCause found = CongregantPerception.EvaluatePair(pair, ref probe);
                if (found != CongregationAlarmCause.None)
                {
                    source = candidate;
                    detected = player;
                    cause = found;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// One pass per congregant: the yaw of every candidate is computed once from the congregant's
    /// own forward and reused both for the glance encoding and the target choice.
    /// </summary>
    private static void UpdateGlancesServer()
    {
        // For each congregant, fills the scratch arrays for every snapshot player, then picks and
        // quantizes one glance target.
        for (int c = 0; c < Cultists.Count; c++)
        {
            CongregantAI cultist = Cultists[c];
            if (cultist == null || cultist.isEnemyDead)
            {
                continue;
            }

            // A congregant that cannot glance has its glance cleared, so a stale target never
            // lingers.
            if (!cultist.CanGlanceServer)
            {
                cultist.SetGlanceServer(null, 0);
                continue;
            }

            Vector3 origin = cultist.transform.position;
            PerceptionVector forward = FlashlightBeamAwareness.ToPerception(cultist.PerceptionForward);

            for (int p = 0; p < _perceptionPlayerCount; p++)
            {
                Vector3 cameraPoint = _perceptionCameraPoints[p];
                Vector3 toPlayer = cameraPoint - origin;
                // Distance ignores height: a player 10 m away and 3 m above counts as 10 m.
                float distance = Mathf.Sqrt((toPlayer.x * toPlayer.x) + (toPlayer.z * toPlayer.z));
                float yaw = CongregantPerception.SignedYawDegrees(forward, FlashlightBeamAwareness.ToPerception(toPlayer));

                _glanceDistances[p] = distance;
                _glanceYaws[p] = yaw;
                _glanceCandidates[p] = CongregantPerception.IsGlanceCandidate(distance, yaw);
            }

            GlanceProbe probe = new(
                cultist.PerceptionHeadPoint,
                cultist.transform,
                cultist.GlancePlayerServer);
            // A negative index means no candidate passed, and the glance is cleared.
            int best = CongregantPerception.SelectGlanceTarget(ref probe);
            if (best < 0)
            {
                cultist.SetGlanceServer(null, 0);
            }
            else
            {
                // Quantization uses each congregant's own step, so congregants may encode the same
                // yaw differently.
                cultist.SetGlanceServer(
                    _perceptionPlayers[best],
                    CongregantPerception.QuantizeGlance(_glanceYaws[best], cultist.GlanceStepServer));
            }
        }
    }

    /// <summary>
    /// Server-only, since only the server writes glance state.
    /// </summary>
    private static void ClearGlancesServer()
    {
        if (!IsServer())
        {
            return;
        }

        for (int c = 0; c < Cultists.Count; c++)
        {
            CongregantAI cultist = Cultists[c];
            if (cultist != null && !cultist.isEnemyDead)
            {
                cultist.SetGlanceServer(null, 0);
            }
        }
    }

    /// <summary>
    /// Decides whether a player is audible. Speaking counts at any distance. Under 0.55 m/s the
    /// player is silent. Crouching counts only within 45% of the sound radius and above 1.25 m/s,
    /// so radius 20 gives 9 m. Sprinting or moving over 4.8 m/s always counts, and otherwise
    /// anything above 1 m/s does.
    /// </summary>
    private static bool PlayerIsMakingDetectableSound(PlayerControllerB player, float distance, float soundRadius)
    {
        if (player == null)
        {
            return false;
        }

        if (PlayerIsSpeaking(player))
        {
            return true;
        }

        float horizontalSpeed = GetPlayerHorizontalSpeed(player);
        if (horizontalSpeed < 0.55f)
        {
            return false;
        }

        if (player.isCrouching)
        {
            // Distance is tested only in this crouching branch. The other branches ignore it.
            return distance <= Mathf.Min(soundRadius, soundRadius * 0.45f) && horizontalSpeed > 1.25f;
        }

        if (player.isSprinting || horizontalSpeed > 4.8f)
        {
            return true;
        }

        return horizontalSpeed > 1f;
    }

    /// <summary>
    /// Horizontal speed from the character controller when there is one. Vertical motion is
    /// removed, so falling makes no noise.
    /// </summary>
    private static float GetPlayerHorizontalSpeed(PlayerControllerB player)
    {
        if (player == null)
        {
            return 0f;
        }

        if (player.thisController != null)
        {
            Vector3 velocity = player.thisController.velocity;
            velocity.y = 0f;
            return velocity.magnitude;
        }

        // Without a controller the speed falls back to the position delta since the last query.
        ulong playerId = player.actualClientId;
        // The delta is taken since the previous query for this client and divided by this frame's
        // deltaTime, floored at 1 ms. The first query for a client returns 0.
        Vector3 position = player.transform.position;
        if (!LastPlayerPositions.TryGetValue(playerId, out Vector3 previousPosition))
        {
            LastPlayerPositions[playerId] = position;
            return 0f;
        }

        LastPlayerPositions[playerId] = position;
        Vector3 delta = position - previousPosition;
        delta.y = 0f;
        return delta.magnitude / Mathf.Max(Time.deltaTime, 0.001f);
    }

    /// <summary>
    /// Reads the speaking flag of the player's voice state through reflection. Any exception counts
    /// as not speaking.
    /// </summary>
    private static bool PlayerIsSpeaking(PlayerControllerB player)
    {
        if (player == null)
        {
            return false;
        }

        try
        {
            if (!_voicePlayerStateFieldResolved)
            {
                _voicePlayerStateField = typeof(PlayerControllerB).GetField("voicePlayerState", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _voicePlayerStateFieldResolved = true;
            }

            object voiceState = _voicePlayerStateField?.GetValue(player);
            if (voiceState == null)
            {
                return false;
            }

            Type stateType = voiceState.GetType();
            // Accessors are cached per runtime type, including a null result, so a type without a
            // speaking member is scanned only once.
            if (!VoiceSpeakingAccessors.TryGetValue(stateType, out Func<object, bool> accessor))
            {
                accessor = ResolveVoiceSpeakingAccessor(stateType);
                VoiceSpeakingAccessors[stateType] = accessor;
            }

            return accessor != null && accessor(voiceState);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds a compiled getter for the first bool speaking member found. It returns null when no
    /// name matches.
    /// </summary>
    private static Func<object, bool> ResolveVoiceSpeakingAccessor(Type stateType)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        PropertyInfo property = null;
        FieldInfo field = null;
        for (int i = 0; i < VoiceSpeakingMemberNames.Length; i++)
        {
            string memberName = VoiceSpeakingMemberNames[i];
            property = stateType.GetProperty(memberName, flags);
            if (property != null && property.PropertyType == typeof(bool) && property.GetIndexParameters().Length == 0)
            {
                break;
            }

            // The property and field are nulled on a miss, so after the loop at most one of them
            // is set.
            property = null;
            field = stateType.GetField(memberName, flags);
            if (field != null && field.FieldType == typeof(bool))
            {
                break;
            }

            field = null;
        }

        if (property == null && field == null)
        {
            return null;
        }

        try
        {
            // The compiled lambda casts the object parameter to the concrete state type and reads
            // the member without per-call reflection.
            ParameterExpression state = Expression.Parameter(typeof(object), "state");
            UnaryExpression typedState = Expression.Convert(state, stateType);
            Expression member = property != null ? Expression.Property(typedState, property) : Expression.Field(typedState, field);
            return Expression.Lambda<Func<object, bool>>(member, state).Compile();
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Cult] Voice speaking accessor compile failed for {stateType.FullName}, using reflection: {ex.Message}");
            // If compilation fails, reflection closures give the same result, only slower.
            if (property != null)
            {
                return s => (bool)property.GetValue(s);
            }

            return s => (bool)field.GetValue(s);
        }
    }

    /// <summary>
    /// Prefers the stored player if still detectable, then the roster entry with the stored
    /// actualClientId, then the first detectable player. It returns null when nobody qualifies.
    /// </summary>
    private static PlayerControllerB ResolveDetectedPlayer()
    {
        if (IsDetectablePlayer(_detectedPlayer))
        {
            return _detectedPlayer;
        }

        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null)
        {
            return null;
        }

        foreach (PlayerControllerB player in players)
        {
            if (player != null && player.actualClientId == _detectedClientId && IsDetectablePlayer(player))
            {
                return player;
            }
        }

        foreach (PlayerControllerB player in players)
        {
            if (IsDetectablePlayer(player))
            {
                return player;
            }
        }

        return null;
    }

    /// <summary>
    /// A player is a target only while controlled, alive, outside the facility, outside the ship
    /// room, not held in an enemy animation and not ignored by the mob-ignore bridge.
    /// </summary>
    private static bool IsDetectablePlayer(PlayerControllerB player)
    {
        return player != null
               && player.isPlayerControlled
               && !player.isPlayerDead
               && !player.isInsideFactory
               && !player.isInHangarShipRoom
               && player.inAnimationWithEnemy == null
               && !MobIgnoreBridge.IsIgnored(player);
    }

    /// <summary>
    /// Picks the trigger time. The minimum delay is floored at 10 s and the maximum never falls
    /// below the minimum. The force setting clamps the minimum into 20–45 s, so 10 gives 20 and 60
    /// gives 45. Otherwise the delay is random within the range, and levels that cannot receive
    /// escalations fail the roll.
    /// </summary>
    private static void ScheduleCultEscalation()
    {
        bool debugForced = MoonEscalationState.IsDebugForced(RuntimeEscalationKind.Congregation);
        if (!MoonEscalationState.CanCurrentLevelReceiveEscalation(debugForced))
        {
            _rollFailed = true;
            return;
        }

        bool forced = ContractsBootstrap.CultEscalationForce.Value;
        float minDelay = Mathf.Max(10f, ContractsBootstrap.CultEscalationMinDelaySeconds.Value);
        float maxDelay = Mathf.Max(minDelay, ContractsBootstrap.CultEscalationMaxDelaySeconds.Value);
        float delay = debugForced
            ? MoonEscalationState.DebugForcedDelay(minDelay, maxDelay)
            : forced ? Mathf.Clamp(minDelay, 20f, 45f) : UnityEngine.Random.Range(minDelay, maxDelay);
        _triggerTime = Time.time + delay;
        _scheduled = true;
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Cult] The Congregation scheduled in {Mathf.Max(0f, _triggerTime - Time.time):0}s.");
    }

    /// <summary>
    /// A multi-frame state machine. With no job running it checks weather, assets and roles, then
    /// starts the placement sweep. Later calls advance the sweep, then plan ranked sites one at a
    /// time. Failed sites fall through to the next, and a successful plan commits the ceremony.
    /// </summary>
    private static void TryStartCultEscalation()
    {
        // The gates run only when no job exists, that is once per start attempt and not on every
        // frame of the search.
        if (!_placementJobActive && _sitePlanJob == null)
        {
            // Weather gate before any asset, pick, or search work. Debug force bypasses it.
            if (!MoonEscalationState.IsDebugForced(RuntimeEscalationKind.Congregation) &&
                CongregationWeatherGate.IsCurrentWeatherBanned(out string bannedWeather))
            {
                // The weather check comes before any asset or search work, and debug forcing
                // bypasses it.
                SkipCongregationThisRound($"weather '{bannedWeather}' is in Congregation Banned Weathers");
                return;
            }

            if (!ContractAssetLoader.CultistAssetsReady)
            {
                SkipCongregationThisRound("missing one or more cultist prefabs");
                return;
            }

            PendingRoles.Clear();
            // The role list is built once per attempt. The plan, the spawns and the shortfall log
            // all index into it.
            PendingRoles.AddRange(BuildRoleList());
            if (PendingRoles.Count == 0)
            {
                SkipCongregationThisRound("no cultists configured");
                return;
            }

            if (!BeginRitualPlacementJob(out string jobFailure))
            {
                SkipCongregationThisRound(jobFailure);
                return;
            }
        }

        // The sweep and the site plans are advanced a bounded step per tick.
        if (_placementJobActive)
        {
            // A false return means the sweep ran out of its slice and resumes next frame.
            if (!AdvanceRitualPlacementJob())
            {
                return;
            }

            if (_rankedSiteCount == 0)
            {
                SkipCongregationThisRound("no flat open ritual site that both the ship and the main entrance reach");
                return;
            }

            // Only the ranked sites survive the finished sweep, and planning starts with the best
            // one.
            BeginNextSitePlan();
            return;
        }

        // Returns false while the plan iterator is still yielding.
        if (!AdvanceSitePlan(out SitePlan plan))
        {
            return;
        }

        if (!plan.Succeeded)
        {
            string failure = $"site {_siteAttempts} at {plan.Site}: {plan.Failure}";
            _sitePlanFailures = _sitePlanFailures == null ? failure : $"{_sitePlanFailures}; {failure}";
            // With 2 ranked sites, the second failure leaves _siteAttempts at 2, which is not
            // below 2, so the event is skipped.
            if (_siteAttempts < RitualMaxSiteAttempts && _siteAttempts < _rankedSiteCount)
            {
                BeginNextSitePlan();
                return;
            }

            SkipCongregationThisRound($"no ritual site passed planning ({_sitePlanFailures})");
            return;
        }

        // Saved before the reset below nulls the failure log.
        string priorAttempts = _sitePlanFailures;
        ResetRitualPlacementJob();

        _scheduled = false;
        _ritualPoint = plan.RitualPoint;
        _ritualRotation = plan.RitualRotation;
        // An alias of PendingRoles, not a copy. PendingRoles must stay unchanged until the
        // shortfall log has run.
        List<CultistRole> roles = PendingRoles;
        // These lists are only emptied here, without any despawn.
        Cultists.Clear();
        SpawnedObjects.Clear();
        // Clears the previous ceremony's drum and timeout state before this ceremony's values are
        // written.
        ResetCeremonyProgressState();
        _active = true;
        _complete = false;
        _ruined = false;
        _ceremonyStarted = false;
        _detectionTriggered = false;
        _aggroReleased = false;
        _phase = CultistRitualPhase.Traveling;
        _pausedRitualPhase = CultistRitualPhase.Phase1Idle;
        // Prayer progress and the arrival timeout only start once the ceremony begins.
        _travelStartTime = Time.time;
        _cultistsTotal = roles.Count;
        _cultistsKilled = 0;
        _detectedPlayer = null;
        _detectedClientId = 0UL;
        ResetPerceptionScratch();
        // The settings are read from config now, so later config edits do not reach this tracker.
        _progress = new CongregationProgress(BuildProgressSettings());
        _drumYaw = plan.DrumYaw;
        _drumPosition = plan.DrumPosition;
        _drumSpot = plan.DrumSpot;
        _drummerFacePoint = plan.DrummerFacePoint;
        // Spawning comes before the first state send, so the first congregant already exists when
        // clients learn the ceremony is active.
        SpawnCultists(plan, roles);
        SendStateToAll();
        string priorAttemptSummary = priorAttempts != null ? $" Earlier site(s) failed: {priorAttempts}." : string.Empty;
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Cult] The Congregation started. Ritual={_ritualPoint}, cultists={roles.Count}.{priorAttemptSummary}");
    }

    /// <summary>
    /// Marks the roll failed, which blocks any reschedule this run, and drops queued spawns and
    /// placement work.
    /// </summary>
    private static void SkipCongregationThisRound(string reason)
    {
        _scheduled = false;
        _rollFailed = true;
        PendingCultistSpawns.Clear();
        ResetRitualPlacementJob();
        ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Cult] The Congregation is skipped this round: {reason}.");
    }

    /// <summary>
    /// Roles in a fixed order: red (0–8), then black (0–8), then white (0–3). With 3 red, 2 black
    /// and 1 white, indices 0–2 are red, 3–4 black and 5 white, and index 3, the first black,
    /// becomes the planned drummer.
    /// </summary>
    private static List<CultistRole> BuildRoleList()
    {
        List<CultistRole> roles = new();

        int red = Mathf.Clamp(ContractsBootstrap.CultEscalationRedCount.Value, 0, 8);
        for (int i = 0; i < red; i++)
        {
            roles.Add(CultistRole.Red);
        }

        int black = Mathf.Clamp(ContractsBootstrap.CultEscalationBlackCount.Value, 0, 8);
        for (int i = 0; i < black; i++)
        {
            roles.Add(CultistRole.Black);
        }

        int white = Mathf.Clamp(ContractsBootstrap.CultEscalationWhiteCount.Value, 0, 3);
        for (int i = 0; i < white; i++)
        {
            roles.Add(CultistRole.White);
        }

        return roles;
    }

    /// <summary>
    /// Pending means nothing is running or finished, and the event is either scheduled or selected
    /// with no failed roll.
    /// </summary>
    internal static EscalationKindStatus DebugForceStatus(bool selected)
    {
        bool runtimeActive = IsActive || _placementJobActive || _sitePlanJob != null;
        return new EscalationKindStatus
        {
            Pending = !runtimeActive && !_complete && !_ruined && (_scheduled || selected && !_rollFailed),
            Running = runtimeActive,
            Finished = _complete || _ruined
        };
    }

    /// <summary>
    /// Returns null when debug forcing can proceed, otherwise the first missing requirement.
    /// </summary>
    internal static string MissingDebugForceAssets()
    {
        if (!ContractAssetLoader.CultistAssetsReady)
        {
            return "one or more cultist prefabs are missing";
        }

        return BuildRoleList().Count == 0 ? "no cultists are configured" : null;
    }

    /// <summary>
    /// Drops any schedule and placement work without touching the failed-roll flag.
    /// </summary>
    internal static void UnscheduleForDebugForce()
    {
        _scheduled = false;
        ResetRitualPlacementJob();
    }

    /// <summary>
    /// Clears a failed roll, so a debug force can reschedule after a skip.
    /// </summary>
    internal static void ScheduleDebugForce()
    {
        UnscheduleForDebugForce();
        _rollFailed = false;
        ScheduleCultEscalation();
    }

    /// <summary>
    /// Checked in order: ruined, complete, failed, active, starting, then scheduled. The countdown
    /// is filled in only for the host, since only it holds a meaningful trigger time.
    /// </summary>
    internal static string DescribeDebugStage(bool host, out float? startsInSeconds)
    {
        startsInSeconds = null;
        if (_ruined)
        {
            return "ruined";
        }

        if (_complete)
        {
            return "complete";
        }

        if (_rollFailed)
        {
            return "failed";
        }

        if (_active)
        {
            return "active";
        }

        if (_placementJobActive || _sitePlanJob != null)
        {
            return "starting";
        }

        if (host && _scheduled)
        {
            startsInSeconds = Mathf.Max(0f, _triggerTime - Time.time);
        }

        return "scheduled";
    }

    /// <summary>
    /// Snapshot of the ceremony tuning values at start time.
    /// </summary>
    private static CongregationProgressSettings BuildProgressSettings() => new()
    {
        RedPrayThreshold = ContractsBootstrap.CultCeremonyRedPrayProgress.Value,
        AllPrayThreshold = ContractsBootstrap.CultCeremonyAllPrayProgress.Value,
        BeatProgress = ContractsBootstrap.CultCeremonyBeatProgress.Value,
        PrayLoopProgress = ContractsBootstrap.CultCeremonyPrayLoopProgress.Value,
        AllPresentProgressPerSecond = ContractsBootstrap.CultCeremonyAllPresentProgressPerSecond.Value,
        StallRuinSeconds = ContractsBootstrap.CultCeremonyStallRuinSeconds.Value,
        SpeedUpEtaSeconds = ContractsBootstrap.CultCeremonySpeedUpEtaSeconds.Value,
        SpeedUpProgress = ContractsBootstrap.CultCeremonySpeedUpProgress.Value
    };

    /// <summary>
    /// Queues the whole group spawn of one planned site; one congregant is spawned per frame.
    /// </summary>
    private static void SpawnCultists(SitePlan plan, List<CultistRole> roles)
    {
        // Clears leftovers, so only this plan's congregants are queued.
        PendingCultistSpawns.Clear();

        // The arrival timeout scales with the longest spawn-to-spot path.
        _arrivalTimeoutSeconds = CongregationProgress.ArrivalTimeoutSeconds(plan.LongestPath);

        // The plan's approach tier is logged by its distance band and whether it was hidden.
        SpawnTier tier = SpawnTiers[plan.ApproachTier];
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.Cult] Spawn placement: {roles.Count} congregant(s) around one {tier.Min:0}-{tier.Max:0} m{(tier.Hidden ? " hidden" : string.Empty)} " +
            $"approach node {plan.ApproachNode} of {plan.CandidateNodes}; longest spawn-to-spot path {plan.LongestPath:0.0} m; " +
            $"arrival timeout {_arrivalTimeoutSeconds:0} s; drum={_drumPosition}, drummerSpot={_drumSpot}.");

        // Only logged. The snapped spot is still used.
        if (plan.DrumSpotError > DrummerSpotAlignmentToleranceMeters)
        {
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Cult] Drummer spot snapped {plan.DrumSpotError:0.00} m horizontally onto the NavMesh; the drum strike is off by that much.");
        }

        // Each entry's spawn and spot come from the plan arrays at the same role index, and the
        // planned drummer is flagged by index.
        for (int i = 0; i < roles.Count; i++)
        {
            PendingCultistSpawns.Enqueue(new PendingCultistSpawn
            {
                Role = roles[i],
                Spawn = plan.Spawns[i],
                RitualSpot = plan.Spots[i],
                IsDrummer = i == plan.DrummerIndex,
                Index = i,
                Total = roles.Count
            });
        }

        // The first congregant appears the moment the ceremony starts.
        DrainPendingCultistSpawn();
    }

    /// <summary>
    /// Spawns at most one queued congregant per frame, and only while active. The frame stamp stops
    /// a second call in the same frame from spawning another.
    /// </summary>
    private static void DrainPendingCultistSpawn()
    {
        if (PendingCultistSpawns.Count == 0 || !_active)
        {
            return;
        }

        if (_lastCultistDrainFrame == Time.frameCount)
        {
            return;
        }

        _lastCultistDrainFrame = Time.frameCount;

        PendingCultistSpawn pending = PendingCultistSpawns.Dequeue();
        // Every congregant walks from its spawn to its own spot around the fire.
        Vector3 ritualSlot = pending.RitualSpot;
        // Each congregant spawns facing the ritual point.
        Quaternion spawnRotation = LookRotationToward(pending.Spawn, _ritualPoint);
        GameObject prefab = ContractAssetLoader.GetCultistPrefab(pending.Role);
        GameObject obj = UnityEngine.Object.Instantiate(prefab, pending.Spawn, spawnRotation);
        // Names are 1-based, matching the spawn log.
        obj.name = $"TheCongregation_{pending.Role}_Cultist_{pending.Index + 1}";

        // Tries to place the agent onto the NavMesh within 6 m before initialization.
        ContractAssetLoader.TryActivateAgentOnNavMesh(obj, 6f);

        CongregantAI ai = obj.GetComponent<CongregantAI>();
        if (ai != null)
        {
            ai.InitializeServer(pending.Role, _ritualPoint, ritualSlot, pending.Index);
            Cultists.Add(ai);
            RegisterSpawnedEnemy(ai);
            // The first black congregant spawned becomes the drummer.
            if (pending.Role == CultistRole.Black && _drummer == null)
            {
                // IsDrummer is decided by the site plan, so the ring exclusion and the drum
                // stroll always name the same congregant.
                if (pending.IsDrummer)
                {
                    // The planned drummer was already routed to the drum spot as its ritual spot,
                    // so it only needs marking. A later black congregant spawned after the drum
                    // slot emptied is sent to the drum instead.
                    ai.MarkDrummerServer(_drummerFacePoint);
                }
                else
                {
                    ai.AssignDrummerServer(_drumSpot, _drummerFacePoint);
                }

                _drummer = ai;
            }
        }

        // Registered before the network spawn, so teardown tracks it even if the spawn throws.
        RegisterSpawnedObject(obj);
        SpawnNetworkObject(obj);
        // Resend the role and initial facing now that the NetworkObject exists.
        ai?.SyncInitialState();

        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Cult] Spawned {pending.Role} cultist {pending.Index + 1}/{pending.Total} at {pending.Spawn}; ritualSpot={ritualSlot}.");
    }

    /// <summary>
    /// Server ceremony tick, throttled to 5 Hz. It prunes, checks for ruin, keeps a drummer,
    /// refreshes the drum state, then handles travel, stare or ritual progress depending on the
    /// phase.
    /// </summary>
    private static void UpdateActiveCeremony()
    {
        if (Time.time < _nextThinkTime)
        {
            return;
        }

        _nextThinkTime = Time.time + 0.2f;

        PruneCultists();
        // Ruin requires the spawn queue to be empty as well, so an early death while others are
        // still queued does not end the ceremony.
        if (!_complete && Cultists.Count == 0 && PendingCultistSpawns.Count == 0)
        {
            RuinCeremony("all cultists killed before ritual completion");
            return;
        }

        // The C# null test catches a reference that was set. Unity's == null then also catches a
        // destroyed object, and isEnemyDead a dead one.
        if (_drummer is not null)
        {
            if (_drummer == null || _drummer.isEnemyDead)
            {
                _drummer = null;
                PromoteNextDrummer();
            }
        }

        double now = ServerNow();
        bool drumStateChanged = RefreshDrumActive(now);

        if (_phase == CultistRitualPhase.Traveling)
        {
            // The ceremony starts when all congregants are in place or the arrival timeout runs
            // out, so a straggler can never stall it forever.
            bool arrivalTimeout = PendingCultistSpawns.Count == 0 && Time.time - _travelStartTime >= _arrivalTimeoutSeconds;
            // With a drummer the ceremony opens once the beat begins.
            bool ready = _drummer != null
                ? _drummer.IsDrummingServer
                : PendingCultistSpawns.Count == 0 && Cultists.Count > 0 && AllCultistsArrived();
            // Arrival timeout counts from the travel start, but only once every queued spawn has
            // appeared.
            if (ready || arrivalTimeout)
            {
                if (!ready)
                {
                    // A start forced by timeout logs which congregants were still away.
                    LogArrivalShortfall();
                }

                StartCeremony();
                return;
            }

            if (drumStateChanged)
            {
                SendStateToAll();
            }

            return;
        }

        if (_phase == CultistRitualPhase.Stare)
        {
            // The alarmed congregation still advances prayer.
            if (TickProgress(now, staring: true, drumStateChanged))
            {
                return;
            }

            // Progress still advances during the stare. The release happens once, when the stare
            // time runs out.
            if (Time.time >= _stareEndTime)
            {
                ReleaseAggroAfterStare();
            }

            return;
        }

        // Phases other than ritual phases only relay drum changes to clients.
        if (_phase is not (CultistRitualPhase.Phase1Idle or CultistRitualPhase.Phase2RedPray or CultistRitualPhase.Phase3AllPray))
        {
            if (drumStateChanged)
            {
                SendStateToAll();
            }

            return;
        }

        // Detection runs only until the first alarm. After that, only the roster and aim points
        // are refreshed for glances, and beams are skipped.
        bool peekActive = !_detectionTriggered;
        RefreshPerceptionPlayers(beams: peekActive);
        // An alarm ends this tick. Glances and progress resume on the next one.
        if (peekActive && TryDetectPlayer(out CongregantAI source, out PlayerControllerB detected, out CongregationAlarmCause alarmCause) &&
            TryRaiseAlarmServer(source, detected, alarmCause))
        {
            return;
        }

        UpdateGlancesServer();
        TickProgress(now, staring: false, drumStateChanged);
    }

    /// <summary>
    /// Advances ritual progress from the drum beats, the praying congregants and the present
    /// congregation, and advances the ritual phase for every threshold crossed. Returns true when
    /// the ceremony ended during this tick.
    /// </summary>
    private static bool TickProgress(double now, bool staring, bool forceSend)
    {
        // No tracker means no ceremony started on this server.
        if (_progress == null)
        {
            return false;
        }

        // The first tick after a reset gets 0. StartCeremony stamps the time, so a tick at 100.2
        // after a start at 100.0 gets 0.2 s.
        float dt = _lastProgressTickTime > 0f ? Time.time - _lastProgressTickTime : 0f;
        _lastProgressTickTime = Time.time;

        // Beats are a fixed tempo template anchored to the server's loop start. The counter tops
        // up to the beats due by now rather than counting hits.
        int beatsDue = 0;
        // If 12 beats are due and 9 are counted, 3 are credited and the count becomes 12. The max
        // guard stops a smaller due count from crediting negative beats.
        if (_drumActive && _drumLoopStartServerTime >= 0d)
        {
            int dueNow = CongregationProgress.BeatsDue(
                _drumLoopStartServerTime,
                now,
                _tempoRampStartServerTime,
                ContractsBootstrap.CultCeremonyDrumSpeedUpTempo.Value,
                ContractsBootstrap.CultCeremonyDrumSpeedUpRampSeconds.Value);
            beatsDue = Mathf.Max(0, dueNow - _drumBeatsCounted);
            _drumBeatsCounted = Mathf.Max(dueNow, _drumBeatsCounted);
        }

        int praying = 0;
        // Presence is false while spawns are pending or nobody is listed. One living congregant
        // away from its spot also makes it false.
        bool allPresent = PendingCultistSpawns.Count == 0 && Cultists.Count > 0;
        for (int i = 0; i < Cultists.Count; i++)
        {
            CongregantAI cultist = Cultists[i];
            if (cultist == null || cultist.isEnemyDead)
            {
                continue;
            }

            if (cultist.IsPrayingForProgress)
            {
                praying++;
            }

            if (!cultist.IsPresentAtRitual)
            {
                allPresent = false;
            }
        }

        // Returns how many phase thresholds were crossed. One tick can cross more than one.
        int thresholdsCrossed = _progress.Advance(dt, beatsDue, praying, allPresent, staring);

        bool force = forceSend;
        // The tempo ramp starts once, anchored in server time, so every client ramps the drum from
        // the same moment.
        if (_progress.SpeedUp && _tempoRampStartServerTime < 0d)
        {
            _tempoRampStartServerTime = now;
            force = true;
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Cult] Drum speed-up at progress {_progress.Progress:0.0} (ETA {_progress.EtaSeconds:0.0} s).");
        }

        int percent = _progress.Percent;
        if (percent != _progressPercent)
        {
            _progressPercent = percent;
            force = true;
        }

        // Stall is checked before any phase advance, so a stalled tick never advances.
        if (_progress.Stalled)
        {
            RuinCeremony($"no ritual progress for {_progress.SecondsWithoutProgress:0} s");
            return true;
        }

        // The loop stops if a phase advance ended the ceremony. force is cleared because each
        // phase change already sent state.
        for (int i = 0; i < thresholdsCrossed && _active; i++)
        {
            AdvanceRitualPhase();
            force = false;
        }

        if (!_active)
        {
            return true;
        }

        if (force)
        {
            SendStateToAll();
        }

        return false;
    }

    /// <summary>
    /// Reports whether the networked drum state changed: the beat starts only once the drummer
    /// reaches its spot, and the clients must follow.
    /// </summary>
    private static bool RefreshDrumActive(double now)
    {
        // Tracks which networked drummer exists and whether it is drumming. It returns true when
        // either changed.
        bool changed = false;

        // A dead or destroyed drummer counts as none.
        CongregantAI drummerReference = _drummer != null && !_drummer.isEnemyDead ? _drummer : null;
        NetworkObject drummerNetworkReference = drummerReference != null ? drummerReference.NetworkObject : null;
        // A drummer not yet network-spawned has no usable id, so clients are told there is none
        // until it spawns.
        bool hasDrummerReference = drummerNetworkReference != null && drummerNetworkReference.IsSpawned;
        ulong reference = hasDrummerReference ? drummerNetworkReference.NetworkObjectId : 0UL;
        if (hasDrummerReference != _hasDrummer || reference != _drummerNetworkObjectId)
        {
            _hasDrummer = hasDrummerReference;
            _drummerNetworkObjectId = reference;
            changed = true;
        }

        bool drumming = drummerReference != null && drummerReference.IsDrummingServer;
        if (drumming != _drumActive)
        {
            _drumActive = drumming;
            if (drumming && _ceremonyStarted)
            {
                // The loop never starts earlier than 11.6 s after the ceremony start. A start at
                // 500 with drumming resuming at 520 gives 520, and drumming at 505 gives 511.6.
                // Before the ceremony starts, StartCeremony sets this time.
                _drumLoopStartServerTime = Math.Max(now, _ceremonyStartServerTime + 11.6);
                _drumBeatsCounted = 0;
            }

            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// The next living black congregant that is neither fleeing nor locked walks over to the
    /// drum. With none left the drum is silent.
    /// </summary>
    private static void PromoteNextDrummer()
    {
        // The first black congregant in list order that is free becomes the drummer. It is sent to
        // the planned drum spot and face point.
        for (int i = 0; i < Cultists.Count; i++)
        {
            CongregantAI candidate = Cultists[i];
            if (candidate == null ||
                candidate.isEnemyDead ||
                candidate.Role != CultistRole.Black ||
                candidate.IsFleeingFromSeraphim ||
                candidate.IsSeraphimExecutionLocked)
            {
                continue;
            }

            candidate.AssignDrummerServer(_drumSpot, _drummerFacePoint);
            _drummer = candidate;
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Cult] The drummer fell; {candidate.name} walks to the drum.");
            return;
        }

        ContractsBootstrap.Log?.LogInfo("[MoonContracts.Cult] The drummer fell and no black congregant is left; the drum is silent.");
    }

    /// <summary>
    /// Silences the drum at its source and resets the tempo, so no later beats are counted.
    /// </summary>
    private static void StopDrummerServer()
    {
        if (_drummer != null && !_drummer.isEnemyDead)
        {
            _drummer.SetDrummingServer(false);
            _drummer.SetDrumTempo(1f);
        }

        _drumActive = false;
        _tempoRampStartServerTime = -1d;
    }

    /// <summary>
    /// Order matters. Start time and drum state are set before SetRitualPhase, whose state send
    /// carries them to clients.
    /// </summary>
    private static void StartCeremony()
    {
        _ceremonyStarted = true;

        double now = ServerNow();
        _ceremonyStartServerTime = now;
        _lastProgressTickTime = Time.time;

        RefreshDrumActive(now);
        // A drummer already drumming during travel gets its loop start set here, 11.6 s after the
        // ceremony start.
        if (_drumActive)
        {
            _drumLoopStartServerTime = now + 11.6;
            _drumBeatsCounted = 0;
        }

        CreateLocalFire(_ritualPoint);
        SetRitualPhase(CultistRitualPhase.Phase1Idle);
        UpdateLocalCeremonyAudio();
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Cult] Ceremony started ({(_drumActive ? "drummer at the drum" : "no drummer at the drum")}); drumming phase.");
    }

    /// <summary>
    /// Phase 1 goes to 2, 2 goes to 3 (which begins the Seraphim prewarm), and 3 completes the
    /// ceremony.
    /// </summary>
    private static void AdvanceRitualPhase()
    {
        switch (_phase)
        {
            case CultistRitualPhase.Phase1Idle:
                SetRitualPhase(CultistRitualPhase.Phase2RedPray);
                ContractsBootstrap.Log?.LogInfo("[MoonContracts.Cult] Progress 33: red prayer started.");
                break;
            case CultistRitualPhase.Phase2RedPray:
                SetRitualPhase(CultistRitualPhase.Phase3AllPray);
                // The Seraphim is prewarmed during Phase 3 so the summon is cheap.
                SeraphimPrewarm.Begin();
                ContractsBootstrap.Log?.LogInfo("[MoonContracts.Cult] Progress 66: all prayer started.");
                break;
            case CultistRitualPhase.Phase3AllPray:
                CompleteCeremony();
                break;
        }
    }

    /// <summary>
    /// Sets the phase and pushes it to every idle congregant, then sends state. Chasing or
    /// still-walking congregants are skipped and keep their current behaviour.
    /// </summary>
    private static void SetRitualPhase(CultistRitualPhase phase)
    {
        _phase = phase;
        for (int i = 0; i < Cultists.Count; i++)
        {
            CongregantAI cultist = Cultists[i];
            // A chasing congregant keeps pursuing, and one still walking keeps its route.
            if (cultist != null && !cultist.isEnemyDead && !cultist.IsAggroed && !cultist.IsWalkingToRitualSpot)
            {
                cultist.SetRitualPhaseServer(phase);
            }
        }

        SendStateToAll();
    }

    /// <summary>
    /// Pauses the ritual phase and points every congregant except the drummer at the detected
    /// player, so the beat and its progress continue.
    /// </summary>
    private static void BeginDetectedStare(PlayerControllerB detected)
    {
        _detectionTriggered = true;
        _aggroReleased = false;
        _pausedRitualPhase = _phase;
        _phase = CultistRitualPhase.Stare;
        // The stare lasts at least 0.1 s, whatever the config says.
        _stareEndTime = Time.time + Mathf.Max(0.1f, ContractsBootstrap.CultEscalationStareSeconds.Value);
        _detectedPlayer = detected;
        _detectedClientId = detected != null ? detected.actualClientId : 0UL;
        PlayDetectionSuspense();

        for (int i = 0; i < Cultists.Count; i++)
        {
            CongregantAI cultist = Cultists[i];
            if (cultist != null && !cultist.isEnemyDead && cultist != _drummer)
            {
                cultist.BeginStareServer(detected);
            }
        }

        SendStateToAll();
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Cult] Player detected by ritual cultists: {(detected is not null ? detected.playerUsername : null) ?? _detectedClientId.ToString()}.");
    }

    /// <summary>
    /// Ends the stare: red and black congregants start chasing; a white congregant resumes the
    /// ritual pose.
    /// </summary>
    private static void ReleaseAggroAfterStare()
    {
        // The guard makes the release happen only once per alarm.
        if (_aggroReleased)
        {
            return;
        }

        _aggroReleased = true;
        // After the stare, detection is never run again in this ceremony, because
        // _detectionTriggered stays set until the next start or reset.
        _phase = _pausedRitualPhase;

        // The player is resolved again, since the original target may have died or gone inside
        // during the stare.
        PlayerControllerB detected = ResolveDetectedPlayer();
        for (int i = 0; i < Cultists.Count; i++)
        {
            CongregantAI cultist = Cultists[i];
            if (cultist == null || cultist.isEnemyDead || cultist == _drummer)
            {
                continue;
            }

            if (cultist.IsWhiteCultist)
            {
                cultist.ResumeCeremonyServer(_phase);
                continue;
            }

            cultist.BeginAggroServer(detected);
        }

        SendStateToAll();
        UpdateLocalCeremonyAudio();
        ContractsBootstrap.Log?.LogInfo("[MoonContracts.Cult] Red and black cultists released into aggro; white cultist resumed ritual.");
    }

    /// <summary>
    /// Clears _active first, so TickProgress's phase loop stops. Then it puts idle congregants into
    /// the final phase and summons the Seraphim, timing the summon and warning when it takes 10 ms
    /// or more.
    /// </summary>
    private static void CompleteCeremony()
    {
        _complete = true;
        _active = false;
        _phase = CultistRitualPhase.Phase4Demon;
        _progressPercent = 100;
        StopDrummerServer();

        for (int i = 0; i < Cultists.Count; i++)
        {
            CongregantAI cultist = Cultists[i];
            if (cultist != null && !cultist.isEnemyDead && !cultist.IsAggroed)
            {
                cultist.SetRitualPhaseServer(CultistRitualPhase.Phase4Demon);
            }
        }

        long summonStart = Stopwatch.GetTimestamp();
        SpawnSeraphimSpectacle(out SeraphimSummonTiming summonTiming);
        MoonEscalationState.RecordRuntimeStep("Congregation.SeraphimSummon", summonStart, subStep: true);
        double summonMilliseconds = (Stopwatch.GetTimestamp() - summonStart) * 1000d / Stopwatch.Frequency;
        if (summonMilliseconds >= 10d)
        {
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.Timing] Seraphim summon instantiate took {summonMilliseconds:0.00}ms in one frame " +
                $"({(summonTiming.UsedDormant ? "activate" : "instantiate")} {summonTiming.CreateMilliseconds:0.00} init {summonTiming.InitMilliseconds:0.00} spawn {summonTiming.SpawnMilliseconds:0.00} sync {summonTiming.SyncMilliseconds:0.00}).");
        }

        // Clears any leftover prewarm state. A consumed dormant object was already taken over by
        // the summon.
        DiscardSeraphimPrewarm("summon did not use it");
        BeginSeraphimCultistCleanup();
        SendStateToAll();
        // The fire and drum are removed on the server here. Clients remove theirs when a state
        // message arrives with _active false.
        StopLocalCeremonyAudio();
        DestroyLocalFire();
        ContractsBootstrap.Log?.LogInfo("[MoonContracts.Cult] Phase 4 reached. Seraphim enemy summoned.");
    }

    internal static bool IsRitualPhase(CultistRitualPhase phase)
    {
        return phase is CultistRitualPhase.Phase1Idle or CultistRitualPhase.Phase2RedPray or CultistRitualPhase.Phase3AllPray;
    }

    /// <summary>
    /// Summons the Seraphim at the ritual point: the prewarmed dormant copy is activated when it
    /// exists, otherwise the prefab is instantiated.
    /// </summary>
    private static void SpawnSeraphimSpectacle(out SeraphimSummonTiming timing)
    {
        // Timing stays default when the assets are missing, so the slow-summon check sees zero.
        timing = default;

        if (!ContractAssetLoader.SeraphimAssetsReady)
        {
            ContractsBootstrap.Log?.LogWarning("[MoonContracts.Cult] Seraphim assets missing; ceremony completed without the enemy summon.");
            return;
        }

        GameObject seraphimPrefab = ContractAssetLoader.SeraphimPrefab;
        if (seraphimPrefab == null)
        {
            return;
        }

        float visualScale = SeraphimEnemyAI.ResolveVisualScale();
        // The body starts below the site and rises out of the floor.
        Vector3 riseStart = ResolveSeraphimRiseStart(visualScale);
        // Consume reports the prewarm stage reached, which only goes into the log.
        SeraphimPrewarmStage prewarm = SeraphimPrewarm.Consume();

        // Taking the dormant object and nulling the fields means a later DiscardSeraphimPrewarm
        // cannot destroy the summoned body.
        GameObject obj = _dormantSeraphimObject;
        _dormantSeraphimObject = null;
        _dormantSeraphim = null;
        timing.UsedDormant = obj != null;
        try
        {
            long stepStart = Stopwatch.GetTimestamp();
            if (timing.UsedDormant)
            {
                obj.transform.SetPositionAndRotation(riseStart, _ritualRotation);
            }
            else
            {
                obj = UnityEngine.Object.Instantiate(seraphimPrefab, riseStart, _ritualRotation);
            }

            obj.name = SeraphimObjectName;
            // The scale is set before activation, so the body wakes at its final size.
            obj.transform.localScale = Vector3.one * visualScale;
            if (timing.UsedDormant)
            {
                obj.SetActive(true);
            }

            SeraphimEnemyAI seraphim = obj.GetComponent<SeraphimEnemyAI>();
            if (seraphim == null)
            {
                seraphim = obj.AddComponent<SeraphimEnemyAI>();
            }

            // References missing on the prefab are filled in before InitializeServer uses them.
            if (seraphim.enemyType == null && ContractAssetLoader.SeraphimEnemyType != null)
            {
                seraphim.enemyType = ContractAssetLoader.SeraphimEnemyType;
            }

            if (seraphim.agent == null)
            {
                seraphim.agent = obj.GetComponent<NavMeshAgent>();
            }

            if (seraphim.creatureAnimator == null)
            {
                seraphim.creatureAnimator = obj.GetComponentInChildren<Animator>(true);
            }

            // Each timing step restarts the stopwatch, so the four parts add up to the summon
            // time.
            timing.CreateMilliseconds = TakeSummonStepMilliseconds(ref stepStart);
            seraphim.InitializeServer(_ritualPoint, _ritualRotation);
            _spawnedSeraphim = seraphim;
            timing.InitMilliseconds = TakeSummonStepMilliseconds(ref stepStart);

            RegisterSpawnedObject(obj);
            NetworkObject spawned = obj.GetComponent<NetworkObject>();
            if (IsServer() && spawned != null && !spawned.IsSpawned)
            {
                // Unlike congregants, the Seraphim is spawned with destroyWithScene set to true.
                spawned.Spawn(true);
            }
            RegisterSpawnedEnemy(seraphim);
            timing.SpawnMilliseconds = TakeSummonStepMilliseconds(ref stepStart);
            seraphim.SyncInitialState();
            timing.SyncMilliseconds = TakeSummonStepMilliseconds(ref stepStart);
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Cult] Spawned Seraphim enemy at {riseStart}; ritualPoint={_ritualPoint}; scale={visualScale}; prewarm={prewarm}.");
        }
        catch (Exception ex)
        {
            // The ceremony result stands even when the summon fails.
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Cult] Seraphim summon failed after ceremony completion: {ex}");
            // A failed summon removes its partly built object. The completed ceremony stands.
            if (obj != null)
            {
                try
                {
                    UnityEngine.Object.Destroy(obj);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// How far below the ritual point the body starts.
    /// </summary>
    private static Vector3 ResolveSeraphimRiseStart(float scale)
    {
        // The body starts at least 7 m below the ritual point, and deeper for large scales: scale
        // 10 starts 10.5 m down.
        return _ritualPoint - (Vector3.up * Mathf.Max(7f, scale * 1.05f));
    }

    /// <summary>
    /// Returns the elapsed milliseconds since stepStart and restarts it at the current timestamp.
    /// </summary>
    private static double TakeSummonStepMilliseconds(ref long stepStart)
    {
        // Reports elapsed ms and moves the start forward, so consecutive calls measure consecutive
        // steps.
        long current = Stopwatch.GetTimestamp();
        double milliseconds = (current - stepStart) * 1000d / Stopwatch.Frequency;
        stepStart = current;
        return milliseconds;
    }

    /// <summary>
    /// Runs one prewarm stage per frame, only inside Phase 3.
    /// </summary>
    private static void PumpSeraphimPrewarm()
    {
        // Runs one prewarm stage per frame on the server, and only while the ritual is in Phase 3.
        if (!SeraphimPrewarm.IsBegun)
        {
            return;
        }

        // Leaving Phase 3 any other way, such as a ruin, discards the partial prewarm.
        if (!IsSeraphimPrewarmPhase())
        {
            DiscardSeraphimPrewarm("ceremony left Phase 3 without a summon");
            return;
        }

        if (!SeraphimPrewarm.IsPending)
        {
            return;
        }

        long stepStart = Stopwatch.GetTimestamp();
        SeraphimPrewarmStage stage = SeraphimPrewarm.NextStage();
        bool succeeded;
        try
        {
            // A throwing stage counts as failed, and the summon then instantiates the prefab.
            succeeded = RunSeraphimPrewarmStage(stage);
        }
        catch (Exception ex)
        {
            // The summon still instantiates normally when the prewarm fails.
            succeeded = false;
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Cult] Seraphim prewarm stage {stage} failed; the summon instantiates instead: {ex}");
        }

        MoonEscalationState.RecordRuntimeStep("Congregation.SeraphimPrewarm", stepStart, subStep: true);
        double stageMilliseconds = TakeSummonStepMilliseconds(ref stepStart);
        if (stageMilliseconds >= 10d)
        {
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Timing] Seraphim prewarm stage {stage} took {stageMilliseconds:0.00}ms");
        }

        if (!succeeded)
        {
            DiscardSeraphimPrewarm("prewarm stage failed");
        }
    }

    /// <summary>
    /// Phase 3, directly or paused in the detection stare.
    /// </summary>
    private static bool IsSeraphimPrewarmPhase()
    {
        // Reads through a stare to the paused phase, so an alarm during Phase 3 does not discard
        // the prewarm.
        CultistRitualPhase currentPhase = _phase == CultistRitualPhase.Stare ? _pausedRitualPhase : _phase;
        return _active && !_complete && !_ruined && currentPhase == CultistRitualPhase.Phase3AllPray;
    }

    /// <summary>
    /// Stages: instantiate an inactive body below the site (skipped if one exists), build its
    /// dormant state, then prewarm the rise effects. Unknown stages succeed.
    /// </summary>
    private static bool RunSeraphimPrewarmStage(SeraphimPrewarmStage stage)
    {
        switch (stage)
        {
            case SeraphimPrewarmStage.Instantiate:
                if (_dormantSeraphimObject != null)
                {
                    return true;
                }

                GameObject prefab = ContractAssetLoader.SeraphimPrefab;
                if (prefab == null)
                {
                    return false;
                }

                Vector3 riseStart = ResolveSeraphimRiseStart(SeraphimEnemyAI.ResolveVisualScale());
                _dormantSeraphimObject = SeraphimEnemyAI.InstantiateInactive(prefab, riseStart, _ritualRotation);
                _dormantSeraphimObject.name = SeraphimObjectName;
                _dormantSeraphim = _dormantSeraphimObject.GetComponent<SeraphimEnemyAI>();
                if (_dormantSeraphim == null)
                {
                    _dormantSeraphim = _dormantSeraphimObject.AddComponent<SeraphimEnemyAI>();
                }

                return true;

            case SeraphimPrewarmStage.Build:
                if (_dormantSeraphim == null)
                {
                    return false;
                }

                _dormantSeraphim.PrepareDormantServer();
                return true;

            case SeraphimPrewarmStage.Effects:
                SeraphimEnemyAI.PrewarmRiseEffects(_ritualPoint, SeraphimEnemyAI.ResolveVisualScale(), SeraphimEnemyAI.ResolveRiseDuration());
                return true;
        }

        return true;
    }

    /// <summary>
    /// Safe to call repeatedly. It aborts the prewarm, destroys any dormant body, clears the
    /// effects and logs only when something was in progress.
    /// </summary>
    private static void DiscardSeraphimPrewarm(string reason)
    {
        bool active = SeraphimPrewarm.IsBegun || _dormantSeraphimObject != null;
        SeraphimPrewarm.Abort();
        if (_dormantSeraphimObject != null)
        {
            UnityEngine.Object.Destroy(_dormantSeraphimObject);
        }

        _dormantSeraphimObject = null;
        _dormantSeraphim = null;
        SeraphimEnemyAI.DiscardPrewarmedRiseEffects();
        if (active)
        {
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Cult] Seraphim prewarm discarded ({reason}).");
        }
    }

    /// <summary>
    /// Turns on the Seraphim's cull of congregants, but only when enabled in config and at least
    /// one congregant is alive.
    /// </summary>
    private static void BeginSeraphimCultistCleanup()
    {
        _seraphimCultistCleanupActive = false;
        _seraphimWhiteCultistsCleared = false;
        _seraphimFleeReleased = false;

        if (!ContractsBootstrap.CultSeraphimCullCultistsOnSpawn.Value)
        {
            return;
        }

        bool hasCultist = false;
        for (int i = 0; i < Cultists.Count; i++)
        {
            CongregantAI cultist = Cultists[i];
            if (cultist != null && !cultist.isEnemyDead)
            {
                hasCultist = true;
                break;
            }
        }

        if (!hasCultist)
        {
            return;
        }

        _seraphimCultistCleanupActive = true;
    }

    // The white leader is targeted first; once it is gone the others are released to flee.
    // Returns false once no living congregant is left.
    internal static bool TryGetNextSeraphimCultistTarget(out CongregantAI cultist)
    {
        // The white leader is returned first. Once none is left, the flee is released once, and
        // later calls drain the flee queue or retry stragglers. The returned target is then the
        // first living congregant in list order.
        cultist = null;

        if (!_seraphimCultistCleanupActive || !ContractsBootstrap.CultSeraphimCullCultistsOnSpawn.Value)
        {
            return false;
        }

        PruneCultists();

        CongregantAI whiteCultist = FindLivingWhiteCultist();
        if (!_seraphimWhiteCultistsCleared)
        {
            if (whiteCultist != null)
            {
                cultist = whiteCultist;
                return true;
            }

            // Marked cleared before releasing, so this branch runs only once.
            _seraphimWhiteCultistsCleared = true;
            ReleaseSeraphimFleeingCultists();
        }

        if (!_seraphimFleeReleased)
        {
            ReleaseSeraphimFleeingCultists();
        }
        else if (_fleeReleaseCursor < PendingFleeReleases.Count)
        {
            // Keep spreading the flee starts across frames.
            DrainFleeReleases();
        }
        else
        {
            RetrySeraphimFleeingCultists();
        }

        for (int i = 0; i < Cultists.Count; i++)
        {
            CongregantAI candidate = Cultists[i];
            if (candidate != null && !candidate.isEnemyDead)
            {
                cultist = candidate;
                return true;
            }
        }

        // With no living congregant, cleanup switches off and later calls return false straight
        // away.
        _seraphimCultistCleanupActive = false;
        return false;
    }

    private static CongregantAI FindLivingWhiteCultist()
    {
        for (int i = 0; i < Cultists.Count; i++)
        {
            CongregantAI candidate = Cultists[i];
            if (candidate != null && !candidate.isEnemyDead && candidate.IsWhiteCultist)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// The retry cursor resets along with the queue, so retries start from the list head.
    /// </summary>
    private static void ResetFleeReleaseQueue()
    {
        PendingFleeReleases.Clear();
        _fleeReleaseCursor = 0;
        _fleeReleaseCount = 0;
        _lastFleeDrainFrame = -1;
        _fleeRetryCursor = 0;
    }

    /// <summary>
    /// Queues every living non-white congregant for a flee; the queue is drained a few per frame.
    /// </summary>
    private static void ReleaseSeraphimFleeingCultists()
    {
        if (_seraphimFleeReleased)
        {
            return;
        }

        // Set before queueing, so the release happens once even when nobody is eligible.
        _seraphimFleeReleased = true;
        ResetFleeReleaseQueue();

        for (int i = 0; i < Cultists.Count; i++)
        {
            CongregantAI cultist = Cultists[i];
            if (cultist != null && !cultist.isEnemyDead && !cultist.IsWhiteCultist)
            {
                PendingFleeReleases.Add(cultist);
            }
        }

        if (PendingFleeReleases.Count == 0)
        {
            return;
        }

        // The queue size at release sets the slice width: 5 fleeing congregants get 72° slices.
        _fleeReleaseCount = PendingFleeReleases.Count;

        DrainFleeReleases();

        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Cult] Seraphim killed the white cultist; releasing {_fleeReleaseCount} cultists to flee in separate directions, {FleeReleasePerFrame} per frame.");
    }

    /// <summary>
    /// Starts at most two flees per frame. Dead entries are skipped without counting toward the
    /// two, and the list is cleared once the cursor passes its end.
    /// </summary>
    private static void DrainFleeReleases()
    {
        if (_fleeReleaseCursor >= PendingFleeReleases.Count)
        {
            return;
        }

        if (_lastFleeDrainFrame == Time.frameCount)
        {
            return;
        }

        _lastFleeDrainFrame = Time.frameCount;

        long stepStart = MoonEscalationState.RuntimeStepTimestamp();
        int started = 0;
        while (_fleeReleaseCursor < PendingFleeReleases.Count && started < FleeReleasePerFrame)
        {
            int index = _fleeReleaseCursor++;
            CongregantAI cultist = PendingFleeReleases[index];
            if (cultist != null && !cultist.isEnemyDead)
            {
                // Each body gets its own direction so the flee walks do not form a line.
                Vector3 fleeDirection = ResolveSeraphimFleeDirection(cultist, index, Mathf.Max(1, _fleeReleaseCount));
                // The flee starts from the ritual point with this congregant's own direction.
                cultist.BeginFleeServer(_ritualPoint, fleeDirection);
                started++;
            }
        }

        if (started > 0)
        {
            MoonEscalationState.RecordRuntimeStep("Congregation.CultistFleeRelease", stepStart, subStep: true);
        }

        if (_fleeReleaseCursor >= PendingFleeReleases.Count)
        {
            // The cursor keeps its value after the clear, so later cleanup calls go to the retry
            // branch.
            PendingFleeReleases.Clear();
        }
    }

    /// <summary>
    /// Retries the flee for congregants that are not yet fleeing, a small slice per call.
    /// </summary>
    private static void RetrySeraphimFleeingCultists()
    {
        // The cursor resets when the list is empty, so it never indexes past a shrunken list.
        if (Cultists.Count == 0)
        {
            _fleeRetryCursor = 0;
            return;
        }

        int retriesThisTick = 0;
        int scanned = 0;
        // Each call starts at most two flees and scans each listed congregant at most once. The
        // cursor wraps to 0 at the end.
        while (retriesThisTick < 2 && scanned < Cultists.Count)
        {
            if (_fleeRetryCursor >= Cultists.Count)
            {
                _fleeRetryCursor = 0;
            }

            int index = _fleeRetryCursor++;
            scanned++;

            CongregantAI cultist = Cultists[index];
            if (cultist == null
                || cultist.isEnemyDead
                || cultist.IsWhiteCultist
                || cultist.IsSeraphimExecutionLocked
                || cultist.IsFleeingFromSeraphim)
            {
                continue;
            }

            // Retries slice the circle by the current list size and list index, not by the
            // original queue.
            Vector3 fleeDirection = ResolveSeraphimFleeDirection(cultist, index, Mathf.Max(1, Cultists.Count));
            cultist.BeginFleeServer(_ritualPoint, fleeDirection);
            retriesThisTick++;
        }
    }

    /// <summary>
    /// The fleeing cultist leaves the ritual point along its own radial slice, jittered by up to
    /// 18 degrees and mixed with the direction from the ritual point to its body.
    /// </summary>
    private static Vector3 ResolveSeraphimFleeDirection(CongregantAI cultist, int index, int count)
    {
        // The slice angle is measured from the ritual facing. With count 4 and index 1, the angle
        // is 90° ± 18°.
        float slice = count > 0 ? 360f / count : 360f;
        float jitter = UnityEngine.Random.Range(-18f, 18f);
        float angle = (index * slice) + jitter;

        Vector3 radial = _ritualRotation * (Quaternion.Euler(0f, angle, 0f) * Vector3.forward);
        radial.y = 0f;

        Vector3 bodyRadial = cultist != null ? (cultist.transform.position - _ritualPoint).WithCultY(0f) : Vector3.zero;
        // A body within 0.5 m of the ritual point gives no usable radial, so the slice direction
        // stands in for it.
        if (bodyRadial.sqrMagnitude < 0.25f)
        {
            bodyRadial = radial;
        }

        if (radial.sqrMagnitude < 0.25f)
        {
            radial = UnityEngine.Random.insideUnitSphere.WithCultY(0f);
        }

        // The result leans 80% toward the slice direction and 20% toward the body's own radial.
        Vector3 mixed = Vector3.Slerp(bodyRadial.normalized, radial.normalized, 0.8f).WithCultY(0f);
        if (mixed.sqrMagnitude < 0.25f)
        {
            mixed = radial.WithCultY(0f);
        }

        // World forward is the last fallback, so the result is never a zero vector.
        return mixed.sqrMagnitude > 0.25f ? mixed.normalized : Vector3.forward;
    }

    /// <summary>
    /// Null and dead congregants are ignored. An empty list counts as arrived, and the caller
    /// checks the count itself.
    /// </summary>
    private static bool AllCultistsArrived()
    {
        for (int i = 0; i < Cultists.Count; i++)
        {
            CongregantAI cultist = Cultists[i];
            if (cultist != null && !cultist.isEnemyDead && !cultist.HasReachedRitualSpot)
            {
                return false;
            }
        }

        return true;
    }

    private static void LogArrivalShortfall()
    {
        // Indexed by role index. Any index no listed congregant reports is shown as dead, since
        // dead entries have already been pruned.
        bool[] seen = new bool[PendingRoles.Count];
        StringBuilder shortfall = new();
        for (int i = 0; i < Cultists.Count; i++)
        {
            CongregantAI cultist = Cultists[i];
            if (cultist == null)
            {
                continue;
            }

            bool away = cultist.TryGetArrivalShortfall(out int index, out float distance, out string state);
            // Indexes outside the role list are not marked, so a bad report cannot throw.
            if (index >= 0 && index < seen.Length)
            {
                seen[index] = true;
            }

            if (away)
            {
                shortfall.Append(shortfall.Length > 0 ? ", " : string.Empty)
                    .Append('#').Append(index).Append(' ').Append(cultist.Role)
                    .Append(" (").Append(distance.ToString("0.0")).Append(" m, ").Append(state).Append(')');
            }
        }

        for (int i = 0; i < seen.Length; i++)
        {
            if (!seen[i])
            {
                shortfall.Append(shortfall.Length > 0 ? ", " : string.Empty)
                    .Append('#').Append(i).Append(' ').Append(PendingRoles[i]).Append(" (dead)");
            }
        }

        if (shortfall.Length > 0)
        {
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Cult] Arrival timeout ({_arrivalTimeoutSeconds:0} s) started the ceremony with congregant(s) away from their spots: {shortfall}.");
        }
    }

    /// <summary>
    /// Ends the ceremony as ruined. It stops the beat, clears glances, tells clients, removes the
    /// local fire and drum, and discards any prewarm. The congregants are not despawned here.
    /// </summary>
    private static void RuinCeremony(string reason)
    {
        _ruined = true;
        _active = false;
        // Still-queued spawns would otherwise add fresh congregants after ruin.
        PendingCultistSpawns.Clear();
        // The phase becomes Ruined, so the ceremony tick no longer treats it as a ritual phase.
        _phase = CultistRitualPhase.Ruined;
        StopDrummerServer();
        ClearGlancesServer();
        SendStateToAll();
        StopLocalCeremonyAudio();
        DestroyLocalFire();
        DiscardSeraphimPrewarm("ceremony ruined");
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Cult] Ceremony ruined: {reason}.");
    }

    /// <summary>
    /// Drops player references and the count. The other arrays keep stale values, which are only
    /// read below the count.
    /// </summary>
    private static void ResetPerceptionScratch()
    {
        Array.Clear(_perceptionPlayers, 0, _perceptionPlayers.Length);
        Array.Clear(_perceptionHasBeam, 0, _perceptionHasBeam.Length);
        _perceptionPlayerCount = 0;
    }

    /// <summary>
    /// Snapshots every detectable player once: roster, aim point and - only when a detection
    /// pass will read them - the held beam.
    /// </summary>
    private static void RefreshPerceptionPlayers(bool beams)
    {
        // Rebuilds the snapshot of detectable players. It is left empty when no roster exists.
        _perceptionPlayerCount = 0;
        StartOfRound round = StartOfRound.Instance;
        PlayerControllerB[] roster = round != null ? round.allPlayerScripts : null;
        if (roster == null)
        {
            return;
        }

        // All seven arrays grow together to the roster length and never shrink.
        if (_perceptionPlayers.Length < roster.Length)
        {
            _perceptionPlayers = new PlayerControllerB[roster.Length];
            _perceptionCameraPoints = new Vector3[roster.Length];
            _perceptionBeams = new HeldFlashlightBeam[roster.Length];
            _perceptionHasBeam = new bool[roster.Length];
            _glanceDistances = new float[roster.Length];
            _glanceYaws = new float[roster.Length];
            _glanceCandidates = new bool[roster.Length];
        }

        for (int index = 0; index < roster.Length; index++)
        {
            PlayerControllerB candidate = roster[index];
            if (!IsDetectablePlayer(candidate))
            {
                continue;
            }

            int slot = _perceptionPlayerCount++;
            _perceptionPlayers[slot] = candidate;
            _perceptionCameraPoints[slot] = CongregantAI.GetPlayerAimPoint(candidate);
            // Without a beam request, every player reads as having no beam.
            _perceptionHasBeam[slot] = beams && FlashlightBeamAwareness.TryGetActiveHeldBeam(candidate, out _perceptionBeams[slot]);
        }
    }

    /// <summary>
    /// Ends placement and planning completely. It clears the search and the ranked sites, and
    /// disposes the plan iterator, which ends its enumeration.
    /// </summary>
    private static void ResetRitualPlacementJob()
    {
        ClearPlacementSearch();
        _rankedSiteCount = 0;
        _siteAttempts = 0;
        _sitePlanFailures = null;
        (_sitePlanJob as IDisposable)?.Dispose();
        _sitePlanJob = null;
        _sitePlan = null;
    }

    /// <summary>
    /// Clears only the sweep. The ranked sites are kept, because planning reads them after the
    /// sweep ends.
    /// </summary>
    private static void ClearPlacementSearch()
    {
        _placementJobActive = false;
        _placementStage = 0;
        _placementNodes = null;
        _placementNodeCursor = 0;
        _placementRadialCursor = 0;
        _placementScoreCursor = 0;
        _placementRejections = 0;
        _placementLastBlocker = "none";
        PlacementCandidates.Clear();
        PlacementGrid.Clear();
    }

    /// <summary>
    /// Sets up the sweep: ship and main-entrance anchors (both must snap onto the NavMesh within 6
    /// m), the projected flood height, the node list and the base angle of the radial spokes.
    /// </summary>
    private static bool BeginRitualPlacementJob(out string failure)
    {
        ResetRitualPlacementJob();
        _spawnPath ??= new NavMeshPath();

        _placementShip = StartOfRound.Instance?.elevatorTransform != null ? StartOfRound.Instance.elevatorTransform.position : Vector3.zero;
        _placementMain = FindOutsideMainEntrancePosition();
        if (!TryResolveShipNavAnchor(out _placementShipNav))
        {
            failure = $"no NavMesh within {NavAnchorSampleRadius:0} m of the ship's outside door";
            return false;
        }

        if (!TrySampleNavMesh(_placementMain, NavAnchorSampleRadius, out _placementMainNav))
        {
            failure = $"no NavMesh within {NavAnchorSampleRadius:0} m of the main entrance at {_placementMain}";
            return false;
        }

        _placementFloodPlane = ProjectedFloodPlane();
        _placementJobActive = true;
        _placementNodes = RoundManager.Instance?.outsideAINodes;
        if (_placementNodes == null || _placementNodes.Length == 0)
        {
            // Falls back to scene nodes tagged OutsideAINode when the round manager has none.
            _placementNodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
        }

        Vector3 axis = (_placementShip - _placementMain).WithCultY(0f);
        // When ship and entrance are under 2 m apart horizontally, world forward becomes the axis.
        if (axis.sqrMagnitude < 4f)
        {
            axis = Vector3.forward;
        }

        axis.Normalize();
        _placementBaseAngle = Mathf.Atan2(axis.z, axis.x);
        failure = null;
        return true;
    }

    /// <summary>
    /// Uses the outside door, then the ship spawn position, then the elevator. It succeeds only
    /// when that point snaps onto the NavMesh within 6 m.
    /// </summary>
    private static bool TryResolveShipNavAnchor(out Vector3 anchor)
    {
        anchor = Vector3.zero;
        StartOfRound round = StartOfRound.Instance;
        if (round == null)
        {
            return false;
        }

        Transform door = round.outsideDoorPosition != null
            ? round.outsideDoorPosition
            : round.outsideShipSpawnPosition != null ? round.outsideShipSpawnPosition : round.elevatorTransform;
        return door != null && TrySampleNavMesh(door.position, NavAnchorSampleRadius, out anchor);
    }

    /// <summary>
    /// Flood height projected 450 game-seconds ahead, scaled by the time-speed multiplier, so sites
    /// about to go under are rejected now.
    /// </summary>
    private static float ProjectedFloodPlane()
    {
        TimeOfDay timeOfDay = TimeOfDay.Instance;
        if (timeOfDay == null || timeOfDay.currentLevelWeather != LevelWeatherType.Flooded)
        {
            return float.NegativeInfinity;
        }

        return BlacksiteHazardPolicy.FloodPlaneHeight(
            timeOfDay.currentWeatherVariable,
            timeOfDay.currentWeatherVariable2,
            timeOfDay.globalTime + (FloodProjectionSeconds * timeOfDay.globalTimeSpeedMultiplier));
    }

    // Stage 0: outside AI nodes snapped to the NavMesh. Stage 1: a radial sweep around the main
    // entrance. Stage 2: every candidate scored and ranked. Each stage yields when the slice runs out.
    private static bool AdvanceRitualPlacementJob()
    {
        // One slice timer covers all stages, so the 2 ms budget spans stage changes within the
        // same call.
        long sliceStart = Stopwatch.GetTimestamp();
        int radialTotal = RitualRadialRadii.Length * RitualRadialSteps;
        while (_placementStage < 3)
        {
            if (_placementStage == 0)
            {
                int nodeCount = _placementNodes != null ? _placementNodes.Length : 0;
                while (_placementNodeCursor < nodeCount)
                {
                    GameObject node = _placementNodes[_placementNodeCursor++];
                    // Outside nodes snap within 16 m and are deduplicated at 6 m.
                    if (node != null && TrySampleNavMesh(node.transform.position, 16f, out Vector3 sampled))
                    {
                        TryAddPlacementCandidate(sampled, 6f);
                    }

                    if (RitualSliceExhausted(sliceStart))
                    {
                        return false;
                    }
                }

                _placementStage = 1;
            }
            else if (_placementStage == 1)
            {
                while (_placementRadialCursor < radialTotal)
                {
                    int step = _placementRadialCursor++;
                    // Step 17 is ring 17 / 14 = 1 (55 m) and spoke 17 % 14 = 3, at the base angle
                    // plus 77.1°.
                    float radius = RitualRadialRadii[step / RitualRadialSteps];
                    int spoke = step % RitualRadialSteps;
                    float angle = _placementBaseAngle + (spoke * (360f / RitualRadialSteps) * Mathf.Deg2Rad);
                    Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                    // Radial probes snap within 28 m and are deduplicated at 7 m.
                    if (TrySampleNavMesh(_placementMain + offset, 28f, out Vector3 sampled))
                    {
                        TryAddPlacementCandidate(sampled, 7f);
                    }

                    if (RitualSliceExhausted(sliceStart))
                    {
                        return false;
                    }
                }

                _placementStage = 2;
            }
            else
            {
                while (_placementScoreCursor < PlacementCandidates.Count)
                {
                    // Scoring can spend two path checks (ship and main), so it waits for a frame
                    // with at least two left.
                    if (PathChecksLeftThisFrame() < 2)
                    {
                        return false;
                    }

                    ScoreRitualCandidate(PlacementCandidates[_placementScoreCursor++]);
                    if (RitualSliceExhausted(sliceStart))
                    {
                        return false;
                    }
                }

                _placementStage = 3;
            }
        }

        if (_placementRejections > 0)
        {
            ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Cult] Ritual placement rejected {_placementRejections} of {PlacementCandidates.Count} candidate(s); last blocker={_placementLastBlocker}; {_rankedSiteCount} reachable site(s) ranked.");
        }

        // Ends the sweep but keeps the ranked sites for planning.
        ClearPlacementSearch();
        return true;
    }

    /// <summary>
    /// True once 2 ms have passed since the slice start.
    /// </summary>
    private static bool RitualSliceExhausted(long sliceStart)
    {
        return (Stopwatch.GetTimestamp() - sliceStart) * 1000d / Stopwatch.Frequency >= RitualPlacementSliceBudgetMilliseconds;
    }

    /// <summary>
    /// Filters and scores one candidate. It must be at least 28 m from the ship and 35–120 m from
    /// the main entrance. Out-of-range spots are not counted as rejections.
    /// </summary>
    private static void ScoreRitualCandidate(Vector3 candidate)
    {
        float shipDistance = HorizontalDistance(candidate, _placementShip);
        float mainDistance = HorizontalDistance(candidate, _placementMain);
        if (shipDistance < 28f || mainDistance < 35f || mainDistance > 120f)
        {
            return;
        }

        if (candidate.y < _placementFloodPlane)
        {
            _placementRejections++;
            _placementLastBlocker = "projected flood";
            return;
        }

        // Clearance is checked with the same rotation the site would use.
        Quaternion rotation = GetRitualRotation(candidate, _placementMain, _placementShip);
        if (!HasRitualClearance(candidate, rotation, out string blocker))
        {
            _placementRejections++;
            _placementLastBlocker = blocker;
            return;
        }

        // The score peaks at 62 m from the main entrance and rewards ship distance up to 90 m,
        // plus up to 12 random points. Main 62 m, ship 90 m and random 6 give 100 + 16.2 + 6 =
        // 122.2. Main 80 m and ship 40 m give 80.2 plus the random part.
        float score = 100f - (Mathf.Abs(mainDistance - 62f) * 1.5f) + (Mathf.Min(shipDistance, 90f) * 0.18f) + UnityEngine.Random.Range(0f, 12f);
        // The cheap ranking test runs before the two path checks, so sites that could not enter
        // the top three cost no path work.
        if (!CanRankSite(candidate, score))
        {
            return;
        }

        if (!TryMeasureBudgetedPath(_placementShipNav, candidate, out _))
        {
            _placementRejections++;
            _placementLastBlocker = "no complete path from the ship";
            return;
        }

        if (!TryMeasureBudgetedPath(_placementMainNav, candidate, out _))
        {
            _placementRejections++;
            _placementLastBlocker = "no complete path from the main entrance";
            return;
        }

        RankSite(candidate, score);
    }

    /// <summary>
    /// Rejects a candidate when a ranked site within 12 m scores at least as high. Otherwise it
    /// accepts while fewer than three are ranked, or when it beats the lowest.
    /// </summary>
    private static bool CanRankSite(Vector3 candidate, float score)
    {
        for (int i = 0; i < _rankedSiteCount; i++)
        {
            if (RankedSiteScores[i] >= score && HorizontalDistance(RankedSites[i], candidate) < RitualRankedSiteSpacing)
            {
                return false;
            }
        }

        return _rankedSiteCount < RitualRankedSiteCount || score > RankedSiteScores[_rankedSiteCount - 1];
    }

    /// <summary>
    /// Removes ranked sites within 12 m of the new one (CanRankSite already showed they score
    /// lower), then inserts it in descending order, capped at three. Ranked [120, 110, 100] plus a
    /// distant 105 become [120, 110, 105]. A 115 within 12 m of the 110 site gives [120, 115, 100].
    /// </summary>
    private static void RankSite(Vector3 site, float score)
    {
        int kept = 0;
        for (int i = 0; i < _rankedSiteCount; i++)
        {
            if (HorizontalDistance(RankedSites[i], site) >= RitualRankedSiteSpacing)
            {
                RankedSites[kept] = RankedSites[i];
                RankedSiteScores[kept] = RankedSiteScores[i];
                kept++;
            }
        }

        int slot = Mathf.Min(kept, RitualRankedSiteCount - 1);
        for (; slot > 0 && RankedSiteScores[slot - 1] < score; slot--)
        {
            RankedSites[slot] = RankedSites[slot - 1];
            RankedSiteScores[slot] = RankedSiteScores[slot - 1];
        }

        RankedSites[slot] = site;
        RankedSiteScores[slot] = score;
        _rankedSiteCount = Mathf.Min(kept + 1, RitualRankedSiteCount);
    }

    /// <summary>
    /// Spatial hash on 8 m cells. Checking the 3×3 neighbourhood is enough, because the 6–7 m
    /// minimum distance is below the cell size. It returns false for a near-duplicate.
    /// </summary>
    private static bool TryAddPlacementCandidate(Vector3 candidate, float minDistance)
    {
        int cellX = Mathf.FloorToInt(candidate.x / RitualCandidateCellSize);
        int cellZ = Mathf.FloorToInt(candidate.z / RitualCandidateCellSize);
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dz = -1; dz <= 1; dz++)
            {
                if (!PlacementGrid.TryGetValue(PlacementCellKey(cellX + dx, cellZ + dz), out List<int> neighbours))
                {
                    continue;
                }

                for (int i = 0; i < neighbours.Count; i++)
                {
                    if (HorizontalDistance(PlacementCandidates[neighbours[i]], candidate) <= minDistance)
                    {
                        return false;
                    }
                }
            }
        }

        long key = PlacementCellKey(cellX, cellZ);
        if (!PlacementGrid.TryGetValue(key, out List<int> cell))
        {
            cell = new List<int>(4);
            PlacementGrid[key] = cell;
        }

        cell.Add(PlacementCandidates.Count);
        PlacementCandidates.Add(candidate);
        return true;
    }

    private static long PlacementCellKey(int cellX, int cellZ)
    {
        // X fills the high 32 bits and z the low 32. The uint cast stops a negative z from
        // sign-extending into x, so (1, -1) becomes 0x1_FFFFFFFF.
        return ((long)cellX << 32) ^ (uint)cellZ;
    }

    /// <summary>
    /// A site passes only if its footprint sits on the NavMesh and a 6.2 m sphere centred 1.75 m up
    /// holds no blocking collider.
    /// </summary>
    private static bool HasRitualClearance(Vector3 position, Quaternion rotation, out string blocker)
    {
        blocker = "navmesh";
        if (!HasStableRitualFootprint(position, rotation))
        {
            return false;
        }

        // Every layer is queried and triggers are ignored, using the shared 512-collider buffer.
        int hits = Physics.OverlapSphereNonAlloc(position + (Vector3.up * 1.75f), 6.2f, RitualClearanceBuffer, ~0, QueryTriggerInteraction.Ignore);
        if (hits >= RitualClearanceBuffer.Length)
        {
            if (!_ritualClearanceOverflowLogged)
            {
                _ritualClearanceOverflowLogged = true;
                ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts.Cult] The Congregation ritual clearance overlap filled its " +
                    $"{RitualClearanceBuffer.Length}-collider buffer at {position}; the candidate is " +
                    "rejected as unverifiable. If the escalation fails to place on this moon, this is why.");
            }

            blocker = "overlap buffer full";
            return false;
        }

        for (int i = 0; i < hits; i++)
        {
            Collider collider = RitualClearanceBuffer[i];
            if (collider == null || collider.isTrigger || collider is TerrainCollider)
            {
                continue;
            }

            Bounds bounds = collider.bounds;
            // Colliders whose top stays below 1.15 m above the site, or whose own or parent name
            // says terrain, ground or floor, count as walkable clutter.
            if (bounds.max.y <= position.y + 1.15f || ColliderNameContains(collider, "terrain", "ground", "floor"))
            {
                continue;
            }

            // Name tokens are case-insensitive substrings of the collider's or its parent's name.
            if (ColliderNameContains(collider, "tree", "branch", "rock", "wall", "house", "facility", "entrance", "building", "fence", "pipe", "stair", "catwalk"))
            {
                blocker = FormatColliderName(collider);
                return false;
            }

            // Anything unnamed still blocks if taller than 2.5 m or wider than 4.2 m on x or z.
            if (bounds.size.y > 2.5f || bounds.size.x > 4.2f || bounds.size.z > 4.2f)
            {
                blocker = FormatColliderName(collider);
                return false;
            }
        }

        blocker = "none";
        return true;
    }

    /// <summary>
    /// Samples 9 points in the site's frame: the centre, four at 4 m and four corners at (±6, ±5).
    /// A point is stable when the NavMesh lies within 4.5 m and within 1.8 m of the site height,
    /// and at least 7 must be stable.
    /// </summary>
    private static bool HasStableRitualFootprint(Vector3 position, Quaternion rotation)
    {
        Vector3[] offsets =
        {
            Vector3.zero,
            new(4f, 0f, 0f),
            new(-4f, 0f, 0f),
            new(0f, 0f, 4f),
            new(0f, 0f, -4f),
            new(6f, 0f, 5f),
            new(-6f, 0f, 5f),
            new(6f, 0f, -5f),
            new(-6f, 0f, -5f)
        };
        int stable = 0;
        foreach (Vector3 offset in offsets)
        {
            if (NavMesh.SamplePosition(position + (rotation * offset), out NavMeshHit hit, 4.5f, NavMesh.AllAreas) &&
                Mathf.Abs(hit.position.y - position.y) <= 1.8f)
            {
                stable++;
            }
        }

        return stable >= 7;
    }

    private static void BeginNextSitePlan()
    {
        // Sites are tried in ranked order, best score first.
        Vector3 site = RankedSites[_siteAttempts++];
        _sitePlan = new SitePlan(site, GetRitualRotation(site, _placementMain, _placementShip), PendingRoles.Count);
        _sitePlanJob = BuildSitePlan(_sitePlan, PendingRoles);
    }

    /// <summary>
    /// Resumes the plan for one slice. It returns true with the finished plan, which carries either
    /// Succeeded or a Failure, once the iterator ends.
    /// </summary>
    private static bool AdvanceSitePlan(out SitePlan plan)
    {
        plan = _sitePlan;
        _planSliceStart = Stopwatch.GetTimestamp();
        if (_sitePlanJob.MoveNext())
        {
            return false;
        }

        _sitePlanJob = null;
        _sitePlan = null;
        return true;
    }

    /// <summary>
    /// Plans one site across frames: the drum, the drummer spot, a ring spot per congregant and
    /// one approach node from which every congregant has a complete path to its spot.
    /// </summary>
    private static IEnumerator BuildSitePlan(SitePlan plan, List<CultistRole> roles)
    {
        // Plans the drum first, then the drummer spot, then the ring spots, each with a path to
        // the site. It then searches approach nodes tier by tier for spawns that reach every spot.
        // Any failure ends the plan with a reason.
        int count = roles.Count;
        float siteHeight = plan.Site.y;
        string failure;
        float length;
        // Only the yaw of the ritual rotation is used, so the layout stays level.
        Quaternion facing = Quaternion.Euler(0f, plan.RitualRotation.eulerAngles.y, 0f);
        // The drum faces opposite the ritual facing, toward the drummer standing behind it.
        Quaternion drumRotation = facing * Quaternion.Euler(0f, 180f, 0f);
        plan.DrumYaw = drumRotation.eulerAngles.y;
        // The drum sits 5.2 m behind the ritual point along the facing.
        if (!TrySnapRitualSpot(plan.RitualPoint + (facing * new Vector3(0f, 0f, -DrumBehindFireMeters)), DrumSampleRadius, siteHeight, out plan.DrumPosition, out failure))
        {
            plan.Failure = "the drum " + failure;
            yield break;
        }

        // Path checks wait for both budget and slice time. Yielding here resumes on a later call.
        while (PlanMustYield())
        {
            yield return null;
        }

        if (!TryMeasureBudgetedPath(plan.DrumPosition, plan.Site, out length))
        {
            plan.Failure = "the drum has no complete path to the site";
            yield break;
        }

        // The first black role is the planned drummer. With no black roles it stays -1 and no drum
        // spot is planned.
        plan.DrummerIndex = roles.IndexOf(CultistRole.Black);
        if (plan.DrummerIndex >= 0)
        {
            Vector3 idealSpot = plan.DrumPosition + (drumRotation * DrummerOffsetInDrumFrame);
            if (!TrySnapRitualSpot(idealSpot, DrummerSpotSampleRadius, siteHeight, out plan.DrumSpot, out failure))
            {
                plan.Failure = "the drummer spot " + failure;
                yield break;
            }

            plan.DrumSpotError = HorizontalDistance(plan.DrumSpot, idealSpot);
            while (PlanMustYield())
            {
                yield return null;
            }

            if (!TryMeasureBudgetedPath(plan.DrumSpot, plan.Site, out length))
            {
                plan.Failure = "the drummer spot has no complete path to the site";
                yield break;
            }

            // The face point lies 2 m from the drum spot toward the fire.
            plan.DrummerFacePoint = plan.DrumSpot + (drumRotation * new Vector3(0f, 0f, -2f));
        }

        // The drummer takes the drum spot, so the ring divides among the others.
        int ringTotal = plan.DrummerIndex >= 0 ? count - 1 : count;
        int ringIndex = 0;
        for (int i = 0; i < count; i++)
        {
            if (i == plan.DrummerIndex)
            {
                // The drummer's ritual spot is the drum spot, so its route ends at the drum.
                plan.Spots[i] = plan.DrumSpot;
                continue;
            }

            Vector3 offset = GetRitualSpotOffset(plan.RitualRotation, ringIndex++, ringTotal, roles[i]);
            if (!TrySnapRitualSpot(plan.RitualPoint + offset, RingSpotSampleRadius, siteHeight, out plan.Spots[i], out failure))
            {
                plan.Failure = $"ring spot {i} {failure}";
                yield break;
            }

            while (PlanMustYield())
            {
                yield return null;
            }

            if (!TryMeasureBudgetedPath(plan.Spots[i], plan.Site, out length))
            {
                plan.Failure = $"ring spot {i} has no complete path to the site";
                yield break;
            }
        }

        List<Vector3> nodes = new();
        GameObject[] aiNodes = RoundManager.Instance != null ? RoundManager.Instance.outsideAINodes : null;
        for (int i = 0; aiNodes != null && i < aiNodes.Length; i++)
        {
            if (RitualSliceExhausted(_planSliceStart))
            {
                yield return null;
            }

            GameObject aiNode = aiNodes[i];
            if (aiNode == null)
            {
                continue;
            }

            float distance = HorizontalDistance(aiNode.transform.position, plan.Site);
            // Nodes 26–154 m from the site, snapped within 4 m, cover the 30–150 m tier bands with
            // slack for snapping.
            if (distance >= 26f && distance <= 154f && TrySampleNavMesh(aiNode.transform.position, 4f, out Vector3 sampled))
            {
                nodes.Add(sampled);
            }
        }

        // Fisher–Yates shuffle, so each plan tries approach nodes in a random order.
        for (int i = nodes.Count - 1; i > 0; i--)
        {
            int swap = UnityEngine.Random.Range(0, i + 1);
            Vector3 held = nodes[i];
            nodes[i] = nodes[swap];
            nodes[swap] = held;
        }

        plan.CandidateNodes = nodes.Count;
        // 0 = not yet checked, 1 = hidden, 2 = visible to a player.
        sbyte[] visibility = new sbyte[nodes.Count];
        bool[] pathFailed = new bool[nodes.Count];
        // Visibility and path failures are cached per node across tiers, so a node rejected by
        // path in one tier is not checked again later.
        for (int tierIndex = 0; tierIndex < SpawnTiers.Length; tierIndex++)
        {
            SpawnTier tier = SpawnTiers[tierIndex];
            int tried = 0;
            for (int n = 0; n < nodes.Count && tried < SpawnApproachNodesPerTier; n++)
            {
                Vector3 node = nodes[n];
                float distance = HorizontalDistance(node, plan.Site);
                if (pathFailed[n] || distance < tier.Min || distance > tier.Max)
                {
                    continue;
                }

                if (RitualSliceExhausted(_planSliceStart))
                {
                    yield return null;
                }

                if (tier.Hidden)
                {
                    if (visibility[n] == 0)
                    {
                        // Visibility is computed lazily and only for hidden tiers, since it casts
                        // a line per player.
                        visibility[n] = IsSpawnVisibleToAnyPlayer(node) ? (sbyte)2 : (sbyte)1;
                    }

                    if (visibility[n] == 2)
                    {
                        continue;
                    }
                }

                // The tier's node count rises only after the distance and visibility filters, so
                // seen nodes do not use up the 10 tries.
                tried++;
                while (PlanMustYield())
                {
                    yield return null;
                }

                if (!TryMeasureBudgetedPath(node, plan.Site, out length))
                {
                    pathFailed[n] = true;
                    continue;
                }

                // A failed group placement does not mark the node, so a later tier without the
                // hidden rule can try it again.
                if (!TryPlaceGroupSpawns(node, tier.Hidden, plan.Spawns))
                {
                    continue;
                }

                float longest = 0f;
                bool reachable = true;
                // Every congregant needs a complete path from its own spawn slot to its own spot.
                // The longest one sets the arrival timeout.
                for (int slot = 0; slot < count && reachable; slot++)
                {
                    while (PlanMustYield())
                    {
                        yield return null;
                    }

                    reachable = TryMeasureBudgetedPath(plan.Spawns[slot], plan.Spots[slot], out float spawnLength);
                    longest = Mathf.Max(longest, spawnLength);
                }

                if (!reachable)
                {
                    pathFailed[n] = true;
                    continue;
                }

                plan.ApproachTier = tierIndex;
                plan.ApproachNode = node;
                plan.LongestPath = longest;
                plan.Succeeded = true;
                yield break;
            }
        }

        // The reason separates "no nodes in range" from "no node worked".
        plan.Failure = nodes.Count == 0
            ? $"no outside AI node {NearSpawnMinDistance:0}-{FarSpawnMaxDistance:0} m from the site"
            : $"no approach node among {nodes.Count} gives every congregant a complete path to its spot";
    }

    /// <summary>
    /// Snaps an ideal point onto the NavMesh, then rejects it if it drifted too far from the ideal
    /// or from the site height, returning a reason phrase.
    /// </summary>
    private static bool TrySnapRitualSpot(Vector3 ideal, float sampleRadius, float siteHeight, out Vector3 snapped, out string failure)
    {
        if (!TrySampleNavMesh(ideal, sampleRadius, out snapped))
        {
            failure = $"has no NavMesh within {sampleRadius:0.0} m";
            return false;
        }

        switch (CongregationPlacementRules.EvaluateSpot(ideal, snapped, siteHeight))
        {
            case RitualSpotVerdict.TooFarFromIdeal:
                failure = $"snapped {Vector3.Distance(ideal, snapped):0.00} m from its ideal point";
                return false;
            case RitualSpotVerdict.TooFarFromSiteHeight:
                failure = $"stands {Mathf.Abs(snapped.y - siteHeight):0.00} m off the site height";
                return false;
            default:
                failure = null;
                return true;
        }
    }

    /// <summary>
    /// Places one spawn per congregant on a ring around the node. Each retry shifts by half a slot
    /// and widens the radius 50%, so attempts use r, 1.5r and 2r. Six congregants get 60° steps at
    /// max(2.5, 9.6/2π) = 2.5 m. The call fails as soon as one slot cannot be placed.
    /// </summary>
    private static bool TryPlaceGroupSpawns(Vector3 node, bool hidden, Vector3[] slots)
    {
        int count = slots.Length;
        float step = 360f / Mathf.Max(1, count);
        float radius = Mathf.Max(GroupSpawnRadius, count * GroupSpawnSpacing / (2f * Mathf.PI));
        float baseAngle = UnityEngine.Random.Range(0f, 360f);
        for (int slot = 0; slot < count; slot++)
        {
            bool placed = false;
            for (int attempt = 0; attempt < GroupSpawnSlotAttempts && !placed; attempt++)
            {
                float angle = (baseAngle + ((slot + (attempt * 0.5f)) * step)) * Mathf.Deg2Rad;
                Vector3 probe = node + (new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (radius * (1f + (0.5f * attempt))));
                if (TrySampleNavMesh(probe, GroupSpawnSampleRadius, out Vector3 sampled) &&
                    !IsNearPlacedSlot(slots, slot, sampled) &&
                    (!hidden || !IsSpawnVisibleToAnyPlayer(sampled)))
                {
                    slots[slot] = sampled;
                    placed = true;
                }
            }

            if (!placed)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Only slots already placed in this call are compared.
    /// </summary>
    private static bool IsNearPlacedSlot(Vector3[] slots, int placed, Vector3 position)
    {
        for (int i = 0; i < placed; i++)
        {
            if (HorizontalDistance(slots[i], position) < GroupSpawnMinSeparation)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Yield when no path check is left this frame or the slice has run out.
    /// </summary>
    private static bool PlanMustYield()
    {
        return PathChecksLeftThisFrame() < 1 || RitualSliceExhausted(_planSliceStart);
    }

    /// <summary>
    /// The counter resets lazily on the first query of a new frame, so the budget is 8 checks per
    /// frame.
    /// </summary>
    private static int PathChecksLeftThisFrame()
    {
        if (_pathCheckFrame != Time.frameCount)
        {
            _pathCheckFrame = Time.frameCount;
            _pathChecksThisFrame = 0;
        }

        return CongregationPathChecksPerFrame - _pathChecksThisFrame;
    }

    private static bool TryMeasureBudgetedPath(Vector3 from, Vector3 to, out float length)
    {
        // Counted before the query, so failed checks use budget too.
        _pathChecksThisFrame++;
        return TryMeasureCompletePath(from, to, out length);
    }

    /// <summary>
    /// Only complete paths pass, and partial paths count as failures. The length is the sum of the
    /// corner-to-corner segments.
    /// </summary>
    private static bool TryMeasureCompletePath(Vector3 from, Vector3 to, out float length)
    {
        length = 0f;
        _spawnPath.ClearCorners();
        if (!NavMesh.CalculatePath(from, to, NavMesh.AllAreas, _spawnPath) || _spawnPath.status != NavMeshPathStatus.PathComplete)
        {
            return false;
        }

        int cornerCount = _spawnPath.GetCornersNonAlloc(SpawnPathCorners);
        Vector3[] corners = SpawnPathCorners;
        // A result that fills all 64 slots may be cut off, so the full corner array is fetched
        // instead.
        if (cornerCount >= SpawnPathCorners.Length)
        {
            corners = _spawnPath.corners;
            cornerCount = corners.Length;
        }

        for (int i = 1; i < cornerCount; i++)
        {
            length += Vector3.Distance(corners[i - 1], corners[i]);
        }

        return true;
    }

    /// <summary>
    /// A spawn counts as seen when any controlled, living player outside the facility with a camera
    /// is within 90 m of the point 2.07 m above it and the line is clear. Players in the ship room
    /// still count here.
    /// </summary>
    private static bool IsSpawnVisibleToAnyPlayer(Vector3 candidate)
    {
        StartOfRound round = StartOfRound.Instance;
        PlayerControllerB[] players = round != null ? round.allPlayerScripts : null;
        if (players == null)
        {
            return false;
        }

        Vector3 head = candidate + (Vector3.up * SpawnHeadHeight);
        int mask = round.collidersAndRoomMaskAndDefault;
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB player = players[i];
            if (player == null || !player.isPlayerControlled || player.isPlayerDead || player.isInsideFactory || player.gameplayCamera == null)
            {
                continue;
            }

            Vector3 eye = player.gameplayCamera.transform.position;
            if (Vector3.Distance(eye, head) <= SpawnVisibilityRange && !Physics.Linecast(eye, head, mask, QueryTriggerInteraction.Ignore))
            {
                return true;
            }
        }

        return false;
    }

    private static Vector3 GetRitualSpotOffset(Quaternion rotation, int index, int total, CultistRole role)
    {
        // The white congregant stands on a 2.35 m ring and others on a 3.65 m ring offset by 18°.
        // Total 5, index 2, red gives 144° + 18° = 162°.
        float radius = role == CultistRole.White ? 2.35f : 3.65f;
        float angle = total <= 0 ? 0f : (index * 360f / total) + (role == CultistRole.White ? 0f : 18f);
        Vector3 offset = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * radius;
        return rotation * offset;
    }

    /// <summary>
    /// Faces the main entrance, or the ship when the entrance is within 1 m, or identity when both
    /// are degenerate.
    /// </summary>
    private static Quaternion GetRitualRotation(Vector3 position, Vector3 main, Vector3 ship)
    {
        Vector3 direction = (main - position).WithCultY(0f);
        if (direction.sqrMagnitude < 1f)
        {
            direction = (ship - position).WithCultY(0f);
        }

        return direction.sqrMagnitude > 0.01f ? Quaternion.LookRotation(direction.normalized, Vector3.up) : Quaternion.identity;
    }

    private static Quaternion LookRotationToward(Vector3 from, Vector3 to)
    {
        Vector3 direction = (to - from).WithCultY(0f);
        return direction.sqrMagnitude > 0.01f ? Quaternion.LookRotation(direction.normalized, Vector3.up) : Quaternion.identity;
    }

    /// <summary>
    /// Builds the client's fire once: optional pit, flames if the material exists, and a flickering
    /// light.
    /// </summary>
    private static void CreateLocalFire(Vector3 position)
    {
        if (_localFireObject != null)
        {
            return;
        }

        _localFireObject = new GameObject("TheCongregation_RitualFire_Local");
        _localFireObject.transform.position = position;
        GameObject pitPrefab = CongregationPropsAssets.RitualFirePit;
        if (pitPrefab != null)
        {
            GameObject pit = UnityEngine.Object.Instantiate(pitPrefab, _localFireObject.transform);
            pit.name = "CongregationRitualFirePit";
            pit.transform.localPosition = Vector3.zero;
            pit.transform.localRotation = Quaternion.identity;
            pit.transform.localScale = Vector3.one;
        }

        CreateRitualFlames(_localFireObject.transform);
        Light fireLight = EnsureRitualFireLight(_localFireObject.transform);
        _localFireObject.AddComponent<CultRitualFireFlicker>().Initialize(fireLight);
        // Re-entry is harmless, because _localFireObject is already set when
        // UpdateLocalCeremonyAudio calls back in.
        UpdateLocalCeremonyAudio();
    }

    private static void CreateRitualFlames(Transform parent)
    {
        Material flameMaterial = ResolveRitualFlameMaterial();
        if (flameMaterial == null)
        {
            return;
        }

        // The object stays inactive while the particle system is configured, so it does not start
        // with default settings.
        GameObject flames = new("RitualFlames");
        flames.SetActive(false);
        flames.transform.SetParent(parent, false);
        flames.transform.localPosition = new Vector3(0f, 0.6f, 0f);
        ParticleSystem particles = flames.AddComponent<ParticleSystem>();

        ParticleSystem.MainModule main = particles.main;
        main.playOnAwake = false;
        main.loop = true;
        main.prewarm = true;
        main.duration = 2f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.45f, 1.65f);
        main.startSpeed = 0f;
        main.startSize3D = true;
        main.startSizeX = new ParticleSystem.MinMaxCurve(0.55f, 0.75f);
        main.startSizeY = new ParticleSystem.MinMaxCurve(0.8f, 1.2f);
        main.startSizeZ = 1f;
        main.startRotation = 0f;
        main.startColor = Color.white;
        main.gravityModifier = 0f;
        // Emitting two per second with lifetimes of 1.45–1.65 s keeps about three flames alive,
        // matching the cap of three.
        main.maxParticles = 3;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;

        ParticleSystem.EmissionModule emission = particles.emission;
        emission.rateOverTime = 2f;

        ParticleSystem.ShapeModule shape = particles.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = 0.22f;
        shape.rotation = new Vector3(-90f, 0f, 0f);

        ParticleSystem.TextureSheetAnimationModule sheet = particles.textureSheetAnimation;
        sheet.enabled = true;
        sheet.mode = ParticleSystemAnimationMode.Grid;
        // 16 × 5 = 80 frames at 50 fps play in 1.6 s, about one pass of the sheet per particle
        // lifetime.
        sheet.numTilesX = 16;
        sheet.numTilesY = 5;
        sheet.animation = ParticleSystemAnimationType.WholeSheet;
        sheet.timeMode = ParticleSystemAnimationTimeMode.FPS;
        sheet.fps = 50f;

        ParticleSystemRenderer flameRenderer = flames.GetComponent<ParticleSystemRenderer>();
        flameRenderer.renderMode = ParticleSystemRenderMode.VerticalBillboard;
        flameRenderer.allowRoll = false;
        flameRenderer.maxParticleSize = 1f;
        flameRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        flameRenderer.receiveShadows = false;
        flameRenderer.sharedMaterial = flameMaterial;

        flames.SetActive(true);
        particles.Play(false);
    }

    /// <summary>
    /// Looks in the explosion prefab first, then in every level's spawnable map objects that carry
    /// a Landmine. The result is cached even when null.
    /// </summary>
    private static Material ResolveRitualFlameMaterial()
    {
        if (_ritualFlameMaterialResolved)
        {
            return _ritualFlameMaterial;
        }

        _ritualFlameMaterialResolved = true;
        StartOfRound round = StartOfRound.Instance;
        _ritualFlameMaterial = FindRitualFlameMaterial(round != null ? round.explosionPrefab : null);
        if (_ritualFlameMaterial == null && round != null && round.levels != null)
        {
            for (int i = 0; i < round.levels.Length && _ritualFlameMaterial == null; i++)
            {
                SelectableLevel level = round.levels[i];
                if (level == null || level.spawnableMapObjects == null)
                {
                    continue;
                }

                for (int j = 0; j < level.spawnableMapObjects.Length && _ritualFlameMaterial == null; j++)
                {
                    GameObject prefab = level.spawnableMapObjects[j]?.prefabToSpawn;
                    if (prefab != null && prefab.GetComponentInChildren<Landmine>(true) != null)
                    {
                        _ritualFlameMaterial = FindRitualFlameMaterial(prefab);
                    }
                }
            }
        }

        if (_ritualFlameMaterial == null)
        {
            ContractsBootstrap.Log?.LogWarning("[MoonContracts.Cult] Vanilla LingeringFire FlameMaterial is unavailable; ritual flames are skipped, keeping the optional pit and light.");
        }

        return _ritualFlameMaterial;
    }

    /// <summary>
    /// Requires exact, case-sensitive names on both the renderer's object and the material.
    /// </summary>
    private static Material FindRitualFlameMaterial(GameObject prefab)
    {
        if (prefab == null)
        {
            return null;
        }

        foreach (ParticleSystemRenderer particleRenderer in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
        {
            if (particleRenderer == null || !string.Equals(particleRenderer.gameObject.name, "LingeringFire", StringComparison.Ordinal))
            {
                continue;
            }

            Material material = particleRenderer.sharedMaterial;
            if (material != null && string.Equals(material.name, "FlameMaterial", StringComparison.Ordinal))
            {
                return material;
            }
        }

        return null;
    }

    /// <summary>
    /// Reuses an existing child light if present and sets it up as an unshadowed orange point light
    /// 1.1 m above the pit.
    /// </summary>
    private static Light EnsureRitualFireLight(Transform parent)
    {
        Transform existing = parent != null ? parent.Find("RitualFireLight") : null;
        GameObject lightObject = existing != null ? existing.gameObject : new GameObject("RitualFireLight");
        if (parent != null && lightObject.transform.parent != parent)
        {
            lightObject.transform.SetParent(parent, false);
        }

        lightObject.transform.localPosition = new Vector3(0f, 1.1f, 0f);
        lightObject.transform.localRotation = Quaternion.identity;
        lightObject.transform.localScale = Vector3.one;
        Light fireLight = lightObject.GetComponent<Light>();
        if (fireLight == null)
        {
            fireLight = lightObject.AddComponent<Light>();
        }

        fireLight.enabled = true;
        fireLight.type = LightType.Point;
        fireLight.range = RitualFireLightRange;
        fireLight.intensity = RitualFireLightBaseIntensity;
        fireLight.color = new Color(1f, 0.42f, 0.12f, 1f);
        fireLight.shadows = LightShadows.None;
        fireLight.renderMode = LightRenderMode.ForcePixel;
        return fireLight;
    }

    /// <summary>
    /// The drum goes with the fire, so one call clears all local ceremony visuals.
    /// </summary>
    private static void DestroyLocalFire()
    {
        DestroyLocalDrum();
        if (_localFireObject == null)
        {
            return;
        }

        UnityEngine.Object.Destroy(_localFireObject);
        _localFireObject = null;
    }

    /// <summary>
    /// Runs on every client every frame. The drum appears as soon as a ceremony is known, the fire
    /// once it has started, and the loops once its server start time is known.
    /// </summary>
    private static void UpdateLocalCeremonyAudio()
    {
        UpdateDetectionSuspenseFade();
        if (!CanPlayLocalChants)
        {
            StopLocalChants();
        }

        // A zero ritual point means no state has arrived yet.
        bool ceremonyPresent = _active && !_complete && !_ruined && _ritualPoint != Vector3.zero;
        if (ceremonyPresent && _localDrumObject == null)
        {
            CreateLocalDrum();
        }

        if (ceremonyPresent && _ceremonyStarted && _localFireObject == null)
        {
            long stepStart = MoonEscalationState.RuntimeStepTimestamp();
            CreateLocalFire(_ritualPoint);
            MoonEscalationState.RecordRuntimeStep("Congregation.CreateLocalFire", stepStart, subStep: true);
        }

        // Loop scheduling needs a started ceremony with a known start time and the drum object
        // that owns the sources.
        if (!ceremonyPresent || !_ceremonyStarted || _ceremonyStartServerTime < 0d || _localDrumObject == null)
        {
            return;
        }

        double now = ServerNow();
        UpdateCeremonyLoops(now);
        UpdateDrummerPhaseLock(now);
    }

    private static void StopLocalCeremonyAudio()
    {
        StopCeremonySources();
        StopDetectionSuspense();
    }

    /// <summary>
    /// Builds the client's drum from the prefab with its colliders removed, adds its own obstacle
    /// and box blocker, and attaches the horn and drum sources.
    /// </summary>
    private static void CreateLocalDrum()
    {
        _localDrumObject = new GameObject("CongregationDrum");
        _localDrumObject.transform.SetPositionAndRotation(_drumPosition, Quaternion.Euler(0f, _drumYaw, 0f));

        GameObject visual = new("Visual");
        visual.transform.SetParent(_localDrumObject.transform, false);
        GameObject drumPrefab = CongregationPropsAssets.Drum;
        if (drumPrefab != null)
        {
            GameObject drum = UnityEngine.Object.Instantiate(drumPrefab, visual.transform, false);
            drum.transform.localPosition = Vector3.zero;
            drum.transform.localRotation = Quaternion.identity;
            drum.transform.localScale = Vector3.one;
            // Prefab colliders are destroyed, so only the sized box below blocks movement.
            foreach (Collider collider in drum.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.Destroy(collider);
            }
        }

        NavMeshObstacle obstacle = _localDrumObject.AddComponent<NavMeshObstacle>();
        obstacle.shape = NavMeshObstacleShape.Capsule;
        obstacle.radius = DrumObstacleRadius;
        obstacle.height = DrumObstacleHeight;
        obstacle.center = new Vector3(0f, 0.3f, 0f);
        obstacle.carving = false;

        GameObject collision = new("Collision");
        int collidersLayer = LayerMask.NameToLayer("Colliders");
        // Falls back to layer 11 when no layer is named Colliders.
        collision.layer = collidersLayer >= 0 ? collidersLayer : 11;
        collision.transform.SetParent(_localDrumObject.transform, false);
        BoxCollider blocker = collision.AddComponent<BoxCollider>();
        blocker.size = DrumBlockerSize;
        blocker.center = new Vector3(0f, DrumBlockerSize.y * 0.5f, 0f);

        _blowsSource = AddCeremonySource(CongregationPropsAssets.Blows, false, CongregationAudioMix.Horn);
        _drumSource = AddCeremonySource(CongregationPropsAssets.DrumLoop, true, CongregationAudioMix.Drum);
        _localDrumObject.AddComponent<OccludeAudio>().useReverb = true;
        _localBlowsHandled = false;
        _localDrumRun = -1d;
        _localDrumAudibleAt = 0d;
        _localDrummerInDrumState = false;
        _nextDrumPhaseResyncTime = 0f;
    }

    private static AudioSource AddCeremonySource(AudioClip clip, bool loop, CongregationAudioProfile profile)
    {
        AudioSource source = _localDrumObject.AddComponent<AudioSource>();
        ConfigureCeremonySource(source, clip, loop, profile);
        return source;
    }

    /// <summary>
    /// Shared setup for ceremony sources: fully 3D, custom rolloff from the profile, no doppler,
    /// and the resolved mixer group when one exists.
    /// </summary>
    internal static void ConfigureCeremonySource(AudioSource source, AudioClip clip, bool loop, CongregationAudioProfile profile)
    {
        source.clip = clip;
        source.playOnAwake = false;
        source.loop = loop;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Custom;
        source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, BuildRolloffCurve(profile));
        source.maxDistance = profile.MaxDistance;
        source.volume = profile.Volume;
        source.priority = CeremonySourcePriority;
        source.dopplerLevel = 0f;
        AudioMixerGroup mixerGroup = ContractSpatialAudio.ResolveMixerGroup();
        if (mixerGroup != null)
        {
            source.outputAudioMixerGroup = mixerGroup;
        }
    }

    /// <summary>
    /// Builds the rolloff curve key by key from the profile's times, values and tangents.
    /// </summary>
    private static AnimationCurve BuildRolloffCurve(CongregationAudioProfile profile)
    {
        Keyframe[] keys = new Keyframe[profile.KeyCount];
        for (int i = 0; i < keys.Length; i++)
        {
            keys[i] = new Keyframe(profile.KeyTime(i), profile.KeyValue(i), profile.InTangent(i), profile.OutTangent(i));
        }

        return new AnimationCurve(keys);
    }

    /// <summary>
    /// Also stops the chants and forgets the cached drummer, so a rebuilt drum starts from a clean
    /// state.
    /// </summary>
    private static void DestroyLocalDrum()
    {
        StopLocalChants();
        if (_localDrumObject != null)
        {
            UnityEngine.Object.Destroy(_localDrumObject);
        }

        _localDrumObject = null;
        _blowsSource = null;
        _drumSource = null;
        _localBlowsHandled = false;
        _localDrumRun = -1d;
        _localDrummer = null;
        _localDrummerId = 0UL;
        _localDrummerInDrumState = false;
    }

    private static void StopCeremonySources()
    {
        if (_blowsSource != null)
        {
            _blowsSource.Stop();
        }

        if (_drumSource != null)
        {
            _drumSource.Stop();
        }

        StopLocalChants();
    }

    /// <summary>
    /// Walks the chant actors' linked list, destroys each actor's chant, and clears the chant
    /// anchor.
    /// </summary>
    private static void StopLocalChants()
    {
        for (CongregantAI actor = CongregantAI.LocalChantActors; actor != null; actor = actor.NextLocalChantActor)
        {
            actor.DestroyLocalChant();
        }

        _localChantRun = -1d;
        _localChantDspOrigin = 0d;
    }

    /// <summary>
    /// Plays the horn blows once, then schedules the chant and drum loops on the DSP clock so
    /// every client hears them aligned to the server's ceremony start.
    /// </summary>
    private static void UpdateCeremonyLoops(double now)
    {
        // Config is read every frame, so tempo edits reach the running drum.
        float speedUpTempo = ContractsBootstrap.CultCeremonyDrumSpeedUpTempo.Value;
        float rampSeconds = ContractsBootstrap.CultCeremonyDrumSpeedUpRampSeconds.Value;
        double sinceStart = now - _ceremonyStartServerTime;
        // The horn plays once per drum object, only if the client is still within the blows
        // window. It is offset by the time already elapsed, so a late joiner hears the rest of it.
        if (!_localBlowsHandled && sinceStart >= 0d)
        {
            _localBlowsHandled = true;
            if (sinceStart < CongregationProgress.BlowsSeconds && _blowsSource != null && _blowsSource.clip != null)
            {
                _blowsSource.timeSamples = ClipOffsetSamples(_blowsSource.clip, sinceStart);
                _blowsSource.Play();
            }
        }

        // A new ceremony start time invalidates the old chant run.
        if (_localChantRun >= 0d && _localChantRun != _ceremonyStartServerTime)
        {
            StopLocalChants();
        }

        // Chants start 11.6 s after the ceremony, the same anchor the drum uses.
        double chantStart = _ceremonyStartServerTime + 11.6;
        bool scheduleChant = false;
        for (CongregantAI actor = CongregantAI.LocalChantActors; actor != null; actor = actor.NextLocalChantActor)
        {
            actor.StopChantIfIneligible();
            scheduleChant |= actor.NeedsLocalChant;
        }

        // The chant is scheduled when some actor needs one and either this run is already active
        // or the start is at most 0.5 s away.
        scheduleChant &= _localChantRun == _ceremonyStartServerTime || now >= chantStart - LoopScheduleWindowSeconds;
        // The drum is scheduled once per loop anchor, within 0.5 s of it.
        bool scheduleDrum = _drumActive &&
                            _drumLoopStartServerTime >= 0d &&
                            _localDrumRun != _drumLoopStartServerTime &&
                            now >= _drumLoopStartServerTime - LoopScheduleWindowSeconds;
        if (scheduleChant || scheduleDrum)
        {
            // The start is at least 0.1 s ahead and never before the loop's intended start.
            double startAt = now + LoopScheduleLeadSeconds;
            if (scheduleChant && _localChantRun != _ceremonyStartServerTime)
            {
                startAt = Math.Max(startAt, chantStart);
            }

            if (scheduleDrum)
            {
                startAt = Math.Max(startAt, _drumLoopStartServerTime);
            }

            // Converts the server-time start into the DSP clock by keeping the same lead.
            double dspStart = AudioSettings.dspTime + (startAt - now);
            if (scheduleChant)
            {
                AudioClip chant = CongregationPropsAssets.TribalLoop;
                if (chant != null && chant.samples > 0)
                {
                    double chantDsp = dspStart;
                    long offsetSamples;
                    if (_localChantRun != _ceremonyStartServerTime)
                    {
                        _localChantRun = _ceremonyStartServerTime;
                        // First schedule: the sample offset is the time past the chant start.
                        // Ceremony 100, chant start 111.6 and startAt 120.1 give 8.5 s, which is
                        // 374,850 samples at 44.1 kHz. The origin is the DSP time of sample 0.
                        offsetSamples = (long)Math.Round((startAt - chantStart) * chant.frequency);
                        _localChantDspOrigin = dspStart - ((double)offsetSamples / chant.frequency);
                    }
                    else
                    {
                        // Later joiners round up onto the shared sample grid, so every actor's
                        // chant stays in phase.
                        offsetSamples = (long)Math.Ceiling(Math.Max(0d, dspStart - _localChantDspOrigin) * chant.frequency);
                        chantDsp = _localChantDspOrigin + ((double)offsetSamples / chant.frequency);
                    }

                    // The offset wraps to the clip length for looping playback.
                    int startSample = (int)(offsetSamples % chant.samples);
                    for (CongregantAI actor = CongregantAI.LocalChantActors; actor != null; actor = actor.NextLocalChantActor)
                    {
                        actor.ScheduleLocalChant(chant, chantDsp, startSample);
                    }
                }
            }

            if (scheduleDrum)
            {
                _localDrumRun = _drumLoopStartServerTime;
                _localDrumAudibleAt = startAt;
                _localDrummerInDrumState = false;
                _nextDrumPhaseResyncTime = 0f;
                if (_drumSource != null && _drumSource.clip != null)
                {
                    // The drum offset comes from beat content elapsed under the tempo ramp, not
                    // from wall time, and the pitch matches the tempo at the start.
                    double contentSeconds = CongregationProgress.DrumContentSeconds(_drumLoopStartServerTime, startAt, _tempoRampStartServerTime, speedUpTempo, rampSeconds);
                    _drumSource.pitch = CongregationProgress.DrumTempoAt(startAt, _tempoRampStartServerTime, speedUpTempo, rampSeconds);
                    _drumSource.timeSamples = ClipOffsetSamples(_drumSource.clip, contentSeconds);
                    _drumSource.PlayScheduled(dspStart);
                }
            }
        }

        int scheduledChants = 0;
        for (CongregantAI actor = CongregantAI.LocalChantActors; actor != null; actor = actor.NextLocalChantActor)
        {
            if (actor.IsChantScheduled)
            {
                scheduledChants++;
            }
        }

        // Volume depends on how many chants are scheduled.
        float chantVolume = CongregationAudioMix.ChantVolumeFor(scheduledChants);
        for (CongregantAI actor = CongregantAI.LocalChantActors; actor != null; actor = actor.NextLocalChantActor)
        {
            if (actor.IsChantScheduled)
            {
                actor.SetChantVolume(chantVolume);
            }
        }

        // The drum stops locally as soon as the server reports it inactive.
        if (!_drumActive && _localDrumRun >= 0d)
        {
            _localDrumRun = -1d;
            if (_drumSource != null)
            {
                _drumSource.Stop();
            }
        }

        // The pitch follows the ramp every frame while the drum plays.
        if (_drumSource != null && _localDrumRun >= 0d)
        {
            _drumSource.pitch = CongregationProgress.DrumTempoAt(now, _tempoRampStartServerTime, speedUpTempo, rampSeconds);
        }
    }

    /// <summary>
    /// Keeps the drummer animation on the drum audio. The tempo is updated every frame, and the
    /// animation phase is realigned on entering the drumming state, or every 4 s after a successful
    /// alignment, but only once the drum is audible.
    /// </summary>
    private static void UpdateDrummerPhaseLock(double now)
    {
        CongregantAI drummer = ResolveLocalDrummer();
        if (drummer == null)
        {
            return;
        }

        drummer.SetDrumTempo(CongregationProgress.DrumTempoAt(
            now,
            _tempoRampStartServerTime,
            ContractsBootstrap.CultCeremonyDrumSpeedUpTempo.Value,
            ContractsBootstrap.CultCeremonyDrumSpeedUpRampSeconds.Value));
        bool inDrumState = drummer.IsInDrummingState;
        bool enteredDrumState = inDrumState && !_localDrummerInDrumState;
        _localDrummerInDrumState = inDrumState;

        bool drumAudible = _localDrumRun >= 0d &&
                           now >= _localDrumAudibleAt &&
                           _drumSource != null &&
                           _drumSource.clip != null &&
                           _drumSource.isPlaying;
        if (!drumAudible || !enteredDrumState && Time.time < _nextDrumPhaseResyncTime)
        {
            return;
        }

        // Playback position in seconds within the clip.
        double drumPhase = (double)_drumSource.timeSamples / _drumSource.clip.frequency;
        if (drummer.AlignDrumPhase(drumPhase))
        {
            _nextDrumPhaseResyncTime = Time.time + DrumPhaseResyncSeconds;
        }
    }

    /// <summary>
    /// Finds the drummer by network id and caches it until the id changes. A failed lookup is
    /// retried on the next call, and a dead drummer returns null.
    /// </summary>
    private static CongregantAI ResolveLocalDrummer()
    {
        if (!_hasDrummer)
        {
            _localDrummer = null;
            return null;
        }

        if (_localDrummer != null && _localDrummerId == _drummerNetworkObjectId)
        {
            return _localDrummer.isEnemyDead ? null : _localDrummer;
        }

        _localDrummer = null;
        _localDrummerId = _drummerNetworkObjectId;
        _localDrummerInDrumState = false;
        NetworkManager networkManager = NetworkManager.Singleton;
        if (networkManager != null &&
            networkManager.SpawnManager != null &&
            networkManager.SpawnManager.SpawnedObjects.TryGetValue(_drummerNetworkObjectId, out NetworkObject networkObject) &&
            networkObject != null)
        {
            _localDrummer = networkObject.GetComponent<CongregantAI>();
        }

        return _localDrummer;
    }

    /// <summary>
    /// Seconds to a looping sample offset. 3.2 s in an 88,200-sample clip at 44.1 kHz gives 141,120
    /// % 88,200 = 52,920. Non-positive times give 0.
    /// </summary>
    private static int ClipOffsetSamples(AudioClip clip, double seconds)
    {
        if (clip.samples <= 0 || seconds <= 0d)
        {
            return 0;
        }

        return (int)((long)Math.Round(seconds * clip.frequency) % clip.samples);
    }

    /// <summary>
    /// Netcode's server time when the network is listening, otherwise local time, so single-player
    /// timing still works.
    /// </summary>
    private static double ServerNow()
    {
        NetworkManager networkManager = NetworkManager.Singleton;
        if (networkManager == null || !networkManager.IsListening)
        {
            return Time.timeAsDouble;
        }

        return networkManager.ServerTime.Time;
    }

    /// <summary>
    /// Plays the detection cue from the start each time, on a 2D source kept across scenes. It
    /// loops only when the clip is shorter than the 6 s hold.
    /// </summary>
    private static void PlayDetectionSuspense()
    {
        AudioClip clip = ContractAssetLoader.CultistDetectionSuspenseClip;
        if (clip == null)
        {
            return;
        }

        if (_detectionSuspenseSource == null)
        {
            GameObject sourceObject = new("TheCongregation_DetectionSuspense_Local");
            UnityEngine.Object.DontDestroyOnLoad(sourceObject);
            _detectionSuspenseSource = sourceObject.AddComponent<AudioSource>();
            _detectionSuspenseSource.playOnAwake = false;
            _detectionSuspenseSource.spatialBlend = 0f;
            _detectionSuspenseSource.rolloffMode = AudioRolloffMode.Linear;
            _detectionSuspenseSource.priority = CeremonySourcePriority;
        }

        _detectionSuspenseSource.Stop();
        _detectionSuspenseSource.clip = clip;
        _detectionSuspenseSource.loop = clip.length < DetectionSuspenseHoldSeconds;
        _detectionSuspenseSource.volume = DetectionSuspenseVolume;
        _detectionSuspenseSource.Play();
        _detectionSuspenseFadeStartTime = Time.time + DetectionSuspenseHoldSeconds;
        _detectionSuspenseStopTime = _detectionSuspenseFadeStartTime + DetectionSuspenseFadeSeconds;
    }

    /// <summary>
    /// Fades linearly from 0.78 to 0 over the fade window. Halfway through, 0.675 s in, the volume
    /// is 0.39. It stops at the end.
    /// </summary>
    private static void UpdateDetectionSuspenseFade()
    {
        if (_detectionSuspenseSource == null || !_detectionSuspenseSource.isPlaying || _detectionSuspenseStopTime <= 0f)
        {
            return;
        }

        if (Time.time < _detectionSuspenseFadeStartTime)
        {
            return;
        }

        float fade = Mathf.InverseLerp(_detectionSuspenseFadeStartTime, _detectionSuspenseStopTime, Time.time);
        _detectionSuspenseSource.volume = Mathf.Lerp(DetectionSuspenseVolume, 0f, fade);
        if (Time.time >= _detectionSuspenseStopTime)
        {
            StopDetectionSuspense();
        }
    }

    /// <summary>
    /// Zeroing the stop time keeps the fade update idle until the next cue.
    /// </summary>
    private static void StopDetectionSuspense()
    {
        if (_detectionSuspenseSource != null)
        {
            _detectionSuspenseSource.Stop();
            _detectionSuspenseSource.clip = null;
            _detectionSuspenseSource.volume = 0f;
        }

        _detectionSuspenseFadeStartTime = 0f;
        _detectionSuspenseStopTime = 0f;
    }

    /// <summary>
    /// Server only. Already spawned objects are skipped. A failed spawn is logged and the object
    /// stays local to the server.
    /// </summary>
    private static void SpawnNetworkObject(GameObject obj)
    {
        if (obj == null || !IsServer())
        {
            return;
        }

        NetworkObject networkObject = obj.GetComponent<NetworkObject>();
        if (networkObject == null || networkObject.IsSpawned)
        {
            return;
        }

        try
        {
            networkObject.Spawn(false);
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Cult] Network spawn failed for {obj.name}: {ex.Message}");
        }
    }

    /// <summary>
    /// No duplicates, so repeated registration is harmless.
    /// </summary>
    private static void RegisterSpawnedObject(GameObject obj)
    {
        if (obj != null && !SpawnedObjects.Contains(obj))
        {
            SpawnedObjects.Add(obj);
        }
    }

    /// <summary>
    /// Adds the enemy to the round's SpawnedEnemies list once.
    /// </summary>
    private static void RegisterSpawnedEnemy(EnemyAI enemy)
    {
        if (enemy == null || RoundManager.Instance == null || RoundManager.Instance.SpawnedEnemies == null)
        {
            return;
        }

        if (!RoundManager.Instance.SpawnedEnemies.Contains(enemy))
        {
            RoundManager.Instance.SpawnedEnemies.Add(enemy);
        }
    }

    /// <summary>
    /// A networked object is despawned with destroy by the server only, and clients leave it alone.
    /// A local object is destroyed, and a failed despawn falls back to destroy.
    /// </summary>
    private static void RetireSpawnedObject(GameObject obj)
    {
        if (obj == null)
        {
            return;
        }

        NetworkObject networkObject = obj.GetComponent<NetworkObject>();
        bool spawned = networkObject != null && networkObject.IsSpawned;
        if (spawned && !IsServer())
        {
            return;
        }

        try
        {
            if (spawned)
            {
                networkObject.Despawn(true);
            }
            else
            {
                UnityEngine.Object.Destroy(obj);
            }
        }
        catch
        {
            UnityEngine.Object.Destroy(obj);
        }
    }

    /// <summary>
    /// Unregisters and retires every tracked object, then empties the list.
    /// </summary>
    private static void DespawnSpawnedObjects()
    {
        for (int i = SpawnedObjects.Count - 1; i >= 0; i--)
        {
            GameObject obj = SpawnedObjects[i];
            if (obj == null)
            {
                continue;
            }

            UnregisterSpawnedEnemy(obj);
            RetireSpawnedObject(obj);
        }

        SpawnedObjects.Clear();
    }

    private static void UnregisterSpawnedEnemy(GameObject obj)
    {
        if (obj == null || RoundManager.Instance == null || RoundManager.Instance.SpawnedEnemies == null)
        {
            return;
        }

        // Checks the root first, then the children.
        EnemyAI enemy = obj.GetComponent<EnemyAI>() ?? obj.GetComponentInChildren<EnemyAI>();
        if (enemy != null)
        {
            RoundManager.Instance.SpawnedEnemies.Remove(enemy);
        }
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not skip entries.
    /// </summary>
    private static void PruneCultists()
    {
        for (int i = Cultists.Count - 1; i >= 0; i--)
        {
            CongregantAI cultist = Cultists[i];
            if (cultist == null || cultist.isEnemyDead)
            {
                Cultists.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Keeps the state handler registered on the current messaging manager. The late-join resync
    /// runs first, even when the network is not listening.
    /// </summary>
    private static void EnsureNetworkHandlers()
    {
        NetworkManager networkManager = NetworkManager.Singleton;
        _lateJoinResync.Sync(networkManager);
        if (networkManager == null || networkManager.CustomMessagingManager == null || !networkManager.IsListening)
        {
            return;
        }

        CustomMessagingManager messaging = networkManager.CustomMessagingManager;
        if (_networkHandlersRegistered && ReferenceEquals(_registeredMessaging, messaging))
        {
            return;
        }

        // Errors while unregistering from the old manager are ignored, since it may already be
        // shut down.
        if (_networkHandlersRegistered && _registeredMessaging != null)
        {
            try
            {
                _registeredMessaging.UnregisterNamedMessageHandler(MsgState);
            }
            catch
            {
            }
        }

        try
        {
            messaging.RegisterNamedMessageHandler(MsgState, OnReceiveState);
            _registeredMessaging = messaging;
            _networkHandlersRegistered = true;
            ContractsBootstrap.Log?.LogDebug("[MoonContracts.Cult] Network message handlers registered.");
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Cult] Network handler registration skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// Broadcasts the full state with reliable sequenced delivery, so clients apply messages in
    /// order. The fixed fields take 83 bytes, within the 128-byte buffer.
    /// </summary>
    private static void SendStateToAll()
    {
        NetworkManager networkManager = NetworkManager.Singleton;
        if (networkManager?.CustomMessagingManager == null || !networkManager.IsServer)
        {
            return;
        }

        FastBufferWriter writer = new(128, Allocator.Temp);
        try
        {
            WriteState(ref writer);
            networkManager.CustomMessagingManager.SendNamedMessageToAll(MsgState, writer, NetworkDelivery.ReliableSequenced);
        }
        finally
        {
            writer.Dispose();
        }
    }

    /// <summary>
    /// Brings one client up to date. Every congregant and the Seraphim resend their own state
    /// first, then the ritual state is sent to that client only.
    /// </summary>
    private static void SendStateToClient(ulong clientId)
    {
        NetworkManager networkManager = NetworkManager.Singleton;
        if (networkManager?.CustomMessagingManager == null || !networkManager.IsServer)
        {
            return;
        }

        for (int i = 0; i < SpawnedObjects.Count; i++)
        {
            GameObject obj = SpawnedObjects[i];
            CongregantAI cultist = obj != null ? obj.GetComponent<CongregantAI>() : null;
            if (cultist != null)
            {
                cultist.RequestStateResend();
            }
        }

        if (_spawnedSeraphim != null)
        {
            _spawnedSeraphim.ResendStateToClient(clientId);
        }

        FastBufferWriter writer = new(128, Allocator.Temp);
        try
        {
            WriteState(ref writer);
            networkManager.CustomMessagingManager.SendNamedMessage(MsgState, clientId, writer, NetworkDelivery.ReliableSequenced);
        }
        finally
        {
            writer.Dispose();
        }
    }

    /// <summary>
    /// The field order here must match OnReceiveState exactly. Adding a field means adding it to
    /// both methods.
    /// </summary>
    private static void WriteState(ref FastBufferWriter writer)
    {
        writer.WriteValueSafe(_active);
        writer.WriteValueSafe(_complete);
        writer.WriteValueSafe(_ruined);
        writer.WriteValueSafe(_ceremonyStarted);
        writer.WriteValueSafe(_detectionTriggered);
        writer.WriteValueSafe((int)_phase);
        writer.WriteValueSafe(_cultistsKilled);
        writer.WriteValueSafe(_cultistsTotal);
        writer.WriteValueSafe(_ritualPoint);
        writer.WriteValueSafe(_progressPercent);
        writer.WriteValueSafe(_drumPosition);
        writer.WriteValueSafe(_drumYaw);
        writer.WriteValueSafe(_ceremonyStartServerTime);
        writer.WriteValueSafe(_drumActive);
        writer.WriteValueSafe(_drumLoopStartServerTime);
        writer.WriteValueSafe(_tempoRampStartServerTime);
        writer.WriteValueSafe(_hasDrummer);
        writer.WriteValueSafe(_drummerNetworkObjectId);
    }

    /// <summary>
    /// Applies server state on a client and reacts to changes: the fire appears when the ceremony
    /// starts, the cue plays when a stare begins, and the fire goes when the ceremony stops.
    /// </summary>
    private static void OnReceiveState(ulong senderClientId, FastBufferReader reader)
    {
        // Netcode's server always has client id 0.
        if (!IsServerMessage(senderClientId))
        {
            return;
        }

        try
        {
            bool wasCeremonyStarted = _ceremonyStarted;
            CultistRitualPhase previousPhase = _phase;
            reader.ReadValueSafe(out _active);
            reader.ReadValueSafe(out _complete);
            reader.ReadValueSafe(out _ruined);
            reader.ReadValueSafe(out _ceremonyStarted);
            reader.ReadValueSafe(out _detectionTriggered);
            reader.ReadValueSafe(out int phase);
            reader.ReadValueSafe(out _cultistsKilled);
            reader.ReadValueSafe(out _cultistsTotal);
            reader.ReadValueSafe(out _ritualPoint);
            reader.ReadValueSafe(out _progressPercent);
            reader.ReadValueSafe(out _drumPosition);
            reader.ReadValueSafe(out _drumYaw);
            reader.ReadValueSafe(out _ceremonyStartServerTime);
            reader.ReadValueSafe(out _drumActive);
            reader.ReadValueSafe(out _drumLoopStartServerTime);
            reader.ReadValueSafe(out _tempoRampStartServerTime);
            reader.ReadValueSafe(out _hasDrummer);
            reader.ReadValueSafe(out _drummerNetworkObjectId);
            // Fields read before an exception keep their new values.
            _phase = (CultistRitualPhase)phase;

            if (_active && _ceremonyStarted && !wasCeremonyStarted)
            {
                CreateLocalFire(_ritualPoint);
            }

            if (_active && _phase == CultistRitualPhase.Stare && previousPhase != CultistRitualPhase.Stare)
            {
                PlayDetectionSuspense();
            }

            if (!_active)
            {
                DestroyLocalFire();
            }

            UpdateLocalCeremonyAudio();
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Cult] Failed reading state message: {ex.Message}");
        }
    }

    /// <summary>
    /// Samples every NavMesh area. On failure the position is default.
    /// </summary>
    private static bool TrySampleNavMesh(Vector3 origin, float maxDistance, out Vector3 position)
    {
        if (NavMesh.SamplePosition(origin, out NavMeshHit hit, maxDistance, NavMesh.AllAreas))
        {
            position = hit.position;
            return true;
        }

        position = default;
        return false;
    }

    /// <summary>
    /// Cached until the run resets.
    /// </summary>
    private static Vector3 FindOutsideMainEntrancePosition()
    {
        if (_cachedOutsideMainValid)
        {
            return _cachedOutsideMain;
        }

        Vector3 position = ResolveOutsideMainEntrancePosition();
        _cachedOutsideMain = position;
        _cachedOutsideMainValid = true;
        return position;
    }

    /// <summary>
    /// Uses the first building entrance with id 0 (its entrance point if set), then the round
    /// manager's main-entrance lookup, then the elevator position, and finally zero.
    /// </summary>
    private static Vector3 ResolveOutsideMainEntrancePosition()
    {
        EntranceTeleport mainEntrance = null;
        foreach (EntranceTeleport entrance in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
        {
            if (entrance != null && entrance.entranceId == 0 && entrance.isEntranceToBuilding)
            {
                mainEntrance = entrance;
                break;
            }
        }

        if (mainEntrance != null)
        {
            return mainEntrance.entrancePoint != null ? mainEntrance.entrancePoint.position : mainEntrance.transform.position;
        }

        try
        {
            return RoundManager.FindMainEntrancePosition(false, false);
        }
        catch
        {
            return StartOfRound.Instance?.elevatorTransform != null ? StartOfRound.Instance.elevatorTransform.position : Vector3.zero;
        }
    }

    /// <summary>
    /// True only while the ship is landed and not leaving or in orbit.
    /// </summary>
    private static bool IsRoundRuntimeActive()
    {
        StartOfRound round = StartOfRound.Instance;
        return round != null && !round.inShipPhase && !round.shipIsLeaving && round.shipHasLanded;
    }

    private static bool IsServer()
    {
        return RoundManager.Instance != null && RoundManager.Instance.IsServer;
    }

    private static bool IsServerMessage(ulong senderClientId)
    {
        return senderClientId == 0UL;
    }

    /// <summary>
    /// Height is ignored: (0,0,0) and (3,10,4) are 5 apart.
    /// </summary>
    private static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return Mathf.Sqrt((dx * dx) + (dz * dz));
    }

    /// <summary>
    /// Case-insensitive substring match on the collider's own or parent name. "Firewall" matches
    /// "wall".
    /// </summary>
    private static bool ColliderNameContains(Collider collider, params string[] tokens)
    {
        if (collider == null)
        {
            return false;
        }

        GameObject colliderObject = collider.gameObject;
        string name = colliderObject != null ? colliderObject.name : collider.name;
        Transform parent = collider.transform != null ? collider.transform.parent : null;
        string parentName = parent != null ? parent.name : null;
        for (int i = 0; i < tokens.Length; i++)
        {
            string token = tokens[i];
            if (name != null && name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (parentName != null && parentName.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Shows "parent/name", or just the name when there is no parent.
    /// </summary>
    private static string FormatColliderName(Collider collider)
    {
        if (collider == null)
        {
            return "unknown";
        }

        string name = collider.gameObject != null ? collider.gameObject.name : collider.name;
        string parentName = collider.transform != null && collider.transform.parent != null ? collider.transform.parent.name : string.Empty;
        return !string.IsNullOrWhiteSpace(parentName) ? parentName + "/" + name : name;
    }

    /// <summary>
    /// One approach band: the distance range from the site and whether spawns must be out of sight.
    /// </summary>
    private struct SpawnTier
    {
        internal float Min;
        internal float Max;
        internal bool Hidden;

        internal SpawnTier(float min, float max, bool hidden)
        {
            Min = min;
            Max = max;
            Hidden = hidden;
        }
    }

    /// <summary>
    /// The outcome of one planned site: the ritual point, the drum with its drummer spot, every
    /// congregant's ring spot and spawn point, and the approach node that reaches them all.
    /// Nothing is spawned until TryStartCultEscalation accepts it.
    /// </summary>
    private sealed class SitePlan
    {
        /// <summary>
        /// Site is the sampled NavMesh point. RitualPoint is that point raised 5 cm.
        /// </summary>
        internal readonly Vector3 Site;
        internal readonly Vector3 RitualPoint;
        internal readonly Quaternion RitualRotation;
        /// <summary>
        /// Spots and Spawns are indexed by role index. The drummer's entry in Spots holds the drum
        /// spot.
        /// </summary>
        internal readonly Vector3[] Spots;
        internal readonly Vector3[] Spawns;
        internal Vector3 DrumPosition;
        internal float DrumYaw;
        internal Vector3 DrumSpot;
        internal float DrumSpotError;
        internal Vector3 DrummerFacePoint;
        /// <summary>
        /// -1 when no black role exists. ApproachTier stays -1 until an approach succeeds.
        /// </summary>
        internal int DrummerIndex = -1;
        internal int ApproachTier = -1;
        internal Vector3 ApproachNode;
        internal int CandidateNodes;
        internal float LongestPath;
        internal bool Succeeded;
        internal string Failure;

        internal SitePlan(Vector3 site, Quaternion ritualRotation, int count)
        {
            Site = site;
            RitualPoint = site + (Vector3.up * 0.05f);
            RitualRotation = ritualRotation;
            Spots = new Vector3[count];
            Spawns = new Vector3[count];
        }
    }

    /// <summary>
    /// Flickers the ritual fire light around its base intensity.
    /// </summary>
    private sealed class CultRitualFireFlicker : MonoBehaviour
    {
        /// <summary>
        /// The random seed offsets both the noise and the sine, so two fires do not flicker in
        /// step.
        /// </summary>
        private Light _light;

        private float _seed;

        internal void Initialize(Light light)
        {
            _light = light;
            _seed = UnityEngine.Random.Range(0f, 100f);
        }

        private void Update()
        {
            float time = Time.time + _seed;
            if (_light != null)
            {
                float perlin = Mathf.PerlinNoise(_seed, Time.time * 4.25f);
                _light.intensity = RitualFireLightBaseIntensity
                    + (perlin * RitualFireLightFlickerIntensity)
                    + (Mathf.Sin(time * 8.5f) * 0.45f);
            }
        }
    }

    /// <summary>
    /// Per-step timings of one Seraphim summon, for the slow-frame warning.
    /// </summary>
    private struct SeraphimSummonTiming
    {
        /// <summary>
        /// UsedDormant tells the log whether the prewarmed body was activated or a new one was
        /// instantiated.
        /// </summary>
        internal bool UsedDormant;
        internal double CreateMilliseconds;
        internal double InitMilliseconds;
        internal double SpawnMilliseconds;
        internal double SyncMilliseconds;
    }

    /// <summary>
    /// One queued spawn. Index is the role index into the plan arrays, and Total is used only for
    /// logging.
    /// </summary>
    private struct PendingCultistSpawn
    {
        internal CultistRole Role;
        internal Vector3 Spawn;
        // The congregant's own ring slot, so its route ends at its spot.
        internal Vector3 RitualSpot;
        internal bool IsDrummer;
        internal int Index;
        internal int Total;
    }
}
