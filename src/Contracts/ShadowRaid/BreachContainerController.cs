/*
 * Builds and drives a networked shipping-container obstacle in three lengths, with swinging front
 * doors, a collider shell that carves the navmesh, an embedded cargo crate and replicated drill
 * progress. The server writes size, open and drill state into NetworkVariables, and peers react
 * through change callbacks: EnsureRuntimeParts rebuilds the local visual and shell, and Update
 * animates the doors. The visual comes from a bundled prefab, from a warm pool of pre-stripped
 * clones, or from procedural cubes when no prefab is loaded. A static list of containers, each
 * stamped with the round it was created in, backs the lookup helpers. Host spawns can be wrapped
 * in BeginHostSpawn/EndHostSpawn to fix the size and push navmesh carving to a later frame.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations;
using TelviVia.Escalations._Shared;
using TelviVia.Escalations.BlacksiteRetrieval;
using TelviVia.Bootstrap;
using ZENRIRIXCore.Diagnostics;

namespace TelviVia.Contracts.ShadowRaid;

/// <summary>Shipping container with hinged front doors in three sizes, with networked open and drill state.</summary>
internal sealed class BreachContainerController : NetworkBehaviour
{
    private const string RuntimePrefabKey = "BreachContainerVault";
    private const string RuntimeVisualName = "ShippingContainerVisual";
    /// <summary>
    /// Geometry in metres. The shell puts the door face at local z = 0 and the back wall at z =
    /// -length, so only the length differs between sizes: 3.05, 6.1 or 12.2. Width and height are
    /// shared by all three.
    /// </summary>
    private const float BaseWidth = 2.6f;
    private const float BaseHeight = 2.84f;
    private const float CarveSink = 0.5f;
    private const float AuthoredVisualHeight = 2.58f;
    private const float TenFootLength = 3.05f;
    private const float TwentyFootLength = 6.1f;
    private const float FortyFootLength = 12.2f;
    /// <summary>
    /// Thickness of every shell box: side walls, back wall, floor, roof and the door blocker.
    /// </summary>
    private const float ShellThickness = 0.18f;
    /// <summary>
    /// Seconds the door animation takes to move its progress from 0 to 1.
    /// </summary>
    private const float DoorOpenDuration = 1.15f;
    private const string EmbeddedCacheName = "EmbeddedBlacksiteCargoCrate";
    /// <summary>
    /// Placement rules for the embedded crate, all worked through in GetEmbeddedCacheLocalPosition.
    /// It sits 1.02 m forward of the back wall but never nearer than 0.58 m to the door, 0.14 m
    /// above the floor, and is pushed toward the -X wall (sign -1) until its approximate half-width
    /// plus 0.18 m of clearance meets that wall.
    /// </summary>
    private const float EmbeddedCacheBackClearance = 1.02f;
    private const float EmbeddedCacheMinimumDoorClearance = 0.58f;
    private const float EmbeddedCacheFloorClearance = 0.14f;
    private const float EmbeddedCacheApproximateHalfWidth = 0.64f;
    private const float EmbeddedCacheSideWallClearance = 0.18f;
    private const float EmbeddedCacheSideSign = -1f;
    private const float DrillLockAnchorHorizontalOffset = 0f;
    /// <summary>
    /// Every instance is registered here from Awake until OnDestroy. The list is shared by all
    /// containers, and the lookups below filter out stale entries with IsLiveRuntimeContainer.
    /// </summary>
    private static readonly List<BreachContainerController> ActiveContainers = new();

    /// <summary>
    /// Door, wall and back colliders whose NavMeshObstacle carve is postponed. The list is filled
    /// only while _collectDeferredCarves is true and is drained by CompleteDeferredRuntimeParts.
    /// </summary>
    private readonly List<BoxCollider> _deferredCarveBoxes = new(4);
    /// <summary>
    /// Every NetworkVariable here is written only by the server and read by everyone, so a late
    /// joiner sees the current value without any event replay.
    /// </summary>
    private readonly NetworkVariable<bool> _openState = new(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// Size as an index: 0 small, 1 medium (the default), 2 large. See SizeNameToIndex and
    /// IndexToSizeName.
    /// </summary>
    private readonly NetworkVariable<int> _sizeIndexState = new(1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// Zero means no drill is attached.
    /// </summary>
    private readonly NetworkVariable<ulong> _attachedDrillNetworkId = new(0UL, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<float> _attachedDrillFinishServerTime = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<ulong> _completedDrillNetworkId = new(0UL, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<Vector3> _completedDrillDropPosition = new(Vector3.zero, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<Vector3> _completedDrillFloorPosition = new(Vector3.zero, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<float> _completedDrillDropYaw = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<float> _completedDrillServerTime = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// Counts published completions. A value above zero means at least one completion exists. This
    /// is the only completion value with a change callback, so incrementing it is what tells
    /// clients to re-read the rest.
    /// </summary>
    private readonly NetworkVariable<int> _completedDrillSequence = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// Process-wide prefab state, created once by GetOrCreateRuntimeContainerPrefab and shared by
    /// every container.
    /// </summary>
    private static GameObject _runtimePrefab;
    private static bool _runtimePrefabRegistered;
    private static bool _loggedContainerChoice;
    private static Material _generatedContainerMaterial;
    private static Material _generatedContainerDoorMaterial;
    /// <summary>
    /// Maps each source material to its converted runtime copy, so a material used by many
    /// renderers or containers is converted only once.
    /// </summary>
    private static readonly Dictionary<Material, Material> RuntimeContainerMaterials = new();
    /// <summary>
    /// An inactive holder for the warm clones, which keeps them hidden and lets them survive scene
    /// loads.
    /// </summary>
    private static Transform _visualPoolHolder;
    /// <summary>
    /// At most one warm clone per normalized size name. A size that failed to warm is recorded in
    /// UnpoolableVisualSizes and is never retried.
    /// </summary>
    private static readonly Dictionary<string, GameObject> PooledVisuals = new(StringComparer.Ordinal);
    private static readonly HashSet<string> UnpoolableVisualSizes = new(StringComparer.Ordinal);
    /// <summary>
    /// Static host-spawn scope set by BeginHostSpawn and cleared by EndHostSpawn. Any container
    /// spawning on the server in between reads it.
    /// </summary>
    private static string _hostSpawnSizeName;
    private static bool _hostSpawnDefersRuntimeParts;

    private string _sizeName = "medium";
    /// <summary>
    /// The size the current visual was built for. When it differs from _sizeName, the visual is
    /// destroyed and rebuilt.
    /// </summary>
    private string _visualSizeName = string.Empty;
    /// <summary>
    /// True while shell carves wait for CompleteDeferredRuntimeParts. The frame number records when
    /// the deferral began, for the fallback in Update.
    /// </summary>
    private bool _runtimePartsDeferred;
    private int _runtimePartsDeferredFrame;
    private bool _collectDeferredCarves;
    private NetworkObject _networkObject;
    private Rigidbody _kinematicBody;
    /// <summary>
    /// Null until the first build. EnsureRuntimeParts compares it with _sizeName to skip rebuilds.
    /// </summary>
    private string _runtimePartsBuiltForSize;

    private Transform _visualRoot;
    private Transform _lockAnchor;
    private Transform _lootAnchor;
    private ShadowRaidCargoCrate _embeddedCache;
    private NetworkObject _embeddedCacheNetworkObject;
    private Transform _leftHinge;
    private Transform _rightHinge;
    private Transform _shellRoot;
    private readonly List<Collider> _doorColliders = new();
    private readonly List<Renderer> _fallbackDoorRenderers = new();
    private BoxCollider _doorBlocker;
    private NavMeshObstacle _doorBlockerObstacle;

    /// <summary>
    /// Hinge poses filled by CaptureDoorPivots. The closed poses are always identity, and Update
    /// slerps between each closed and open pair.
    /// </summary>
    private Quaternion _leftClosedRotation;
    private Quaternion _rightClosedRotation;
    private Quaternion _leftOpenRotation;
    private Quaternion _rightOpenRotation;
    /// <summary>
    /// _opening is true only while the doors swing. _openLocal latches at the first
    /// StartOpenAnimationLocal. _openingProgress runs from 0 to 1.
    /// </summary>
    private bool _opening;
    private bool _openLocal;
    private float _openingProgress;
    private AudioSource _doorAudioSource;
    private bool _playedOpenSound;
    /// <summary>
    /// The round number read in Awake. IsLiveRuntimeContainer rejects containers whose token no
    /// longer matches the current round, and PurgeRound compares against it.
    /// </summary>
    private int _roundToken;
    private bool _loggedEmbeddedCacheDiagnostics;
    private bool _loggedEmbeddedCacheDiagnosticsWithCache;

    internal ulong NetworkId => _networkObject != null ? _networkObject.NetworkObjectId : 0UL;
    /// <summary>
    /// True as soon as the local animation starts, even on a client, before any server state
    /// arrives, or once the replicated flag is set.
    /// </summary>
    internal bool IsOpen => _openLocal || _openState.Value;
    /// <summary>
    /// Both anchors fall back to the container's own transform before EnsureRuntimeParts has
    /// created them.
    /// </summary>
    internal Transform LockAnchor => _lockAnchor != null ? _lockAnchor : transform;
    internal Transform LootAnchor => _lootAnchor != null ? _lootAnchor : transform;
    internal string SizeName => _sizeName;
    internal ShadowRaidCargoCrate EmbeddedCache => _embeddedCache;

    /// <summary>
    /// Succeeds when the cache is live this round and either resolves a contained drive or carries
    /// no item id at all. In that last case it returns true with drive null. A missing or dead
    /// cache, or an item id that does not resolve, gives false.
    /// </summary>
    internal bool TryGetEmbeddedHardDriveTarget(out ShadowRaidCargoCrate cache, out BreachHardDriveItem drive)
    {
        cache = _embeddedCache;
        drive = null;
        if (cache == null || !cache.IsLiveThisRound)
        {
            return false;
        }

        return cache.TryGetContainedHardDrive(out drive) || cache.ContainedItemNetworkId == 0UL;
    }

    /// <summary>
    /// Tests the point in container-local space with small margins. For medium, with width 2.6 and
    /// length 6.1, the point must have x in (-1.237, 1.237), y in (-0.35, 3.19) and z in (-6.25,
    /// 0.35), so a point just outside the door face still counts.
    /// </summary>
    internal bool ContainsWorldPointInsideContainer(Vector3 worldPoint)
    {
        ResolveContainerDimensions(_sizeName, out float width, out float height, out float length);
        Vector3 local = transform.InverseTransformPoint(worldPoint);
        const float FloorClearance = 0.063f;
        return local.x > -width * 0.5f + FloorClearance
            && local.x < width * 0.5f - FloorClearance
            && local.y > -0.35f
            && local.y < height + 0.35f
            && local.z < 0.35f
            && local.z > -length - 0.15f;
    }

    private void Awake()
    {
        // Captured before any lookup, so this container is tied to the round that was current when
        // it was created.
        _roundToken = ShadowRaidRoundRegistry.CurrentRound;
        ResolveRuntimeReferences();
        if (!ActiveContainers.Contains(this))
        {
            ActiveContainers.Add(this);
        }
    }

    private void Start()
    {
        if (_runtimePartsDeferred)
        {
            // The shell was already built at spawn; only its deferred navmesh carves remain,
            // and CompleteDeferredRuntimeParts applies them.
            return;
        }

        // Builds the visual and shell for the default size. OnNetworkSpawn may replace it with the
        // replicated size.
        EnsureRuntimeParts();
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        _openState.OnValueChanged += OnOpenStateChanged;
        _sizeIndexState.OnValueChanged += OnSizeStateChanged;
        _attachedDrillNetworkId.OnValueChanged += OnAttachedDrillStateChanged;
        _completedDrillSequence.OnValueChanged += OnCompletedDrillStateChanged;
        // On the server inside a host-spawn scope, the scope's size wins. Everywhere else the
        // replicated index decides, which on a late-joining client is already the server's value.
        string initialSize = IsServer && _hostSpawnSizeName != null
            ? _hostSpawnSizeName
            : IndexToSizeName(_sizeIndexState.Value);
        // updateNetwork is false, so spawning never writes the size variable. ConfigureRuntime is
        // the path that does.
        ApplyContainerSize(initialSize, updateNetwork: false);
        // Covers clients spawning a container that is already open: no change callback fires for a
        // value that was set before they joined.
        if (_openState.Value)
        {
            StartOpenAnimationLocal();
        }

        // A client can spawn this container after a drill already attached or finished
        // (and networked that state), so tell the drills right away.
        if (!IsServer && (_attachedDrillNetworkId.Value != 0UL || _completedDrillSequence.Value > 0))
        {
            BreachDrillItem.NotifyReplicatedContainerStateChanged();
        }
    }

    public override void OnNetworkDespawn()
    {
        // Unhooks the same four callbacks added in OnNetworkSpawn, so a despawned instance no
        // longer reacts to variable changes.
        _openState.OnValueChanged -= OnOpenStateChanged;
        _sizeIndexState.OnValueChanged -= OnSizeStateChanged;
        _attachedDrillNetworkId.OnValueChanged -= OnAttachedDrillStateChanged;
        _completedDrillSequence.OnValueChanged -= OnCompletedDrillStateChanged;
        base.OnNetworkDespawn();
    }

    public override void OnDestroy()
    {
        // Keeps the static registry from holding destroyed instances.
        ActiveContainers.Remove(this);
        base.OnDestroy();
    }

    private void Update()
    {
        // Example: carves deferred at frame 100 while the scope is still open. If EndHostSpawn
        // runs and no one calls CompleteDeferredRuntimeParts, this fires at frame 102 or later.
        if (_runtimePartsDeferred && !_hostSpawnDefersRuntimeParts
            && Time.frameCount - _runtimePartsDeferredFrame >= 2)
        {
            // Fallback once the host-spawn scope has ended without completing the deferred parts.
            CompleteDeferredRuntimeParts();
        }

        if (!_opening)
        {
            return;
        }

        // Progress advances by deltaTime / 1.15 each frame. At 60 fps that is about 0.0145 per
        // frame, so the swing takes about 69 frames whatever the frame rate.
        _openingProgress = Mathf.MoveTowards(_openingProgress, 1f, Time.deltaTime / DoorOpenDuration);
        if (_leftHinge != null)
        {
            _leftHinge.localRotation = Quaternion.Slerp(_leftClosedRotation, _leftOpenRotation, _openingProgress);
        }

        if (_rightHinge != null)
        {
            _rightHinge.localRotation = Quaternion.Slerp(_rightClosedRotation, _rightOpenRotation, _openingProgress);
        }

        // Stops at 0.999 instead of exactly 1 to avoid float stalls. Fallback door renderers are
        // hidden only once the swing ends.
        if (_openingProgress >= 0.999f)
        {
            _opening = false;
            SetFallbackDoorRenderersVisible(false);
        }
    }

    /// <summary>Legacy float shim: maps a generic scale value to a size name.</summary>
    internal void ConfigureRuntime(float requestedScale, float _)
    {
        // Example: 0.5 gives "small", 0.75 gives "medium", and 0.9 or more gives "large". The
        // second argument is ignored.
        string sizeName = requestedScale <= 0.60f ? "small" : requestedScale >= 0.90f ? "large" : "medium";
        ConfigureRuntime(sizeName);
    }

    internal void ConfigureRuntime(string sizeName)
    {
        ApplyContainerSize(sizeName, updateNetwork: true);
    }

    internal void OpenContainerLocal()
    {
        // Only the server writes the flag, and only once, so the contract is notified a single
        // time. A client call just animates its own view.
        if (IsServer && !_openState.Value)
        {
            _openState.Value = true;
            ShadowRaidContract.NotifyContainerOpenedServer(this);
        }

        StartOpenAnimationLocal();
    }

    internal bool TryOpenFromBlacksiteOverrideServer(BlacksiteRetrievalMissionController mission)
    {
        // Rejects calls off the server, before spawn, or for a mission that is missing,
        // non-server, terminal or for another contract.
        if (!IsServer
            || !IsSpawned
            || mission == null
            || !mission.IsServer
            || mission.IsTerminal
            || mission.Contract != MoonContractType.ShadowRaid)
        {
            return false;
        }

        ResolveRuntimeReferences();
        // The mission must name this exact container. A zero id, from an unresolved NetworkObject,
        // never matches.
        if (NetworkId == 0UL || mission.ExpectedTargetNetworkId != NetworkId)
        {
            return false;
        }

        OpenContainerLocal();
        ContractsBootstrap.Log?.LogInfo(
            "[MoonContracts.Blacksite] Shipping-container override accepted: " +
            $"containerNetId={NetworkId}, missionNetId={mission.MissionNetworkId}.");
        // Reports IsOpen, which is true after OpenContainerLocal because _openLocal latches.
        return IsOpen;
    }

    private void OnOpenStateChanged(bool _, bool isOpen)
    {
        if (isOpen)
        {
            StartOpenAnimationLocal();
        }
    }

    private void OnSizeStateChanged(int _, int newValue)
    {
        // Replicated size changes rebuild the local visual and shell through ApplyContainerSize.
        ApplyContainerSize(IndexToSizeName(newValue), updateNetwork: false);
    }

    private void ApplyContainerSize(string sizeName, bool updateNetwork)
    {
        // Any alias or garbage is folded to small, medium or large first, so the stored size
        // always matches one of the three names the switches expect.
        _sizeName = NormalizeContainerSizeName(sizeName);
        if (updateNetwork && IsServer && IsSpawned)
        {
            int sizeIndex = SizeNameToIndex(_sizeName);
            // Writes only when the index differs, so clients see no redundant change callbacks.
            if (_sizeIndexState.Value != sizeIndex)
            {
                _sizeIndexState.Value = sizeIndex;
            }
        }

        // EnsureRuntimeParts rebuilds only when the size differs from the last build, so repeating
        // the same size is cheap.
        EnsureRuntimeParts();
    }

    private void StartOpenAnimationLocal()
    {
        // Repeated calls from OpenContainerLocal, the change callback and OnNetworkSpawn all
        // collapse into one animation.
        if (_openLocal)
        {
            return;
        }

        EnsureRuntimeParts();
        // Resets the hinges to closed before progress restarts at 0, so the slerp in Update starts
        // from the closed pose.
        ApplyDoorClosedPose();
        _openLocal = true;
        PlayOpenSoundLocal();
        // These are the door colliders collected by CollectDoorColliders. Turning them off lets
        // players walk in, and disabling the obstacle lets enemies path in.
        for (int i = 0; i < _doorColliders.Count; i++)
        {
            Collider collider = _doorColliders[i];
            if (collider != null)
            {
                collider.enabled = false;
            }
        }

        if (_doorBlockerObstacle != null)
        {
            _doorBlockerObstacle.enabled = false;
        }

        _opening = true;
        _openingProgress = 0f;
        // A visual without hinges has nothing to rotate, so its door renderers vanish at once.
        if (_leftHinge == null && _rightHinge == null)
        {
            SetFallbackDoorRenderersVisible(false);
        }
    }

    private void PlayOpenSoundLocal()
    {
        if (_playedOpenSound)
        {
            return;
        }

        // The flag is set before the clip check, so each container plays the sound at most once.
        _playedOpenSound = true;
        AudioClip clip = ContractAssetLoader.BreachContainerDoorOpenClip;
        if (clip == null)
        {
            return;
        }

        if (_doorAudioSource == null)
        {
            _doorAudioSource = GetComponent<AudioSource>();
            if (_doorAudioSource == null)
            {
                _doorAudioSource = gameObject.AddComponent<AudioSource>();
            }

            // Configured once for a 3D sound that fades linearly between 2 m and 30 m.
            _doorAudioSource.playOnAwake = false;
            _doorAudioSource.spatialBlend = 1f;
            _doorAudioSource.rolloffMode = AudioRolloffMode.Linear;
            _doorAudioSource.minDistance = 2f;
            _doorAudioSource.maxDistance = 30f;
            _doorAudioSource.volume = 0.82f;
            _doorAudioSource.loop = false;
        }

        _doorAudioSource.pitch = 1f;
        // PlayOneShot layers the clip without stopping anything else this source is playing.
        _doorAudioSource.PlayOneShot(clip, 0.92f);
    }

    private void EnsureRuntimeParts(bool force = false)
    {
        // The visual and anchors are ensured on every call. The shell rebuild below runs only when
        // needed.
        ResolveRuntimeReferences();
        EnsureVisualForCurrentSize();

        if (_lockAnchor == null)
        {
            _lockAnchor = EnsureChildTransform("LockAnchor");
        }

        if (_lootAnchor == null)
        {
            _lootAnchor = EnsureChildTransform("LootAnchor");
        }

        // A kinematic, gravity-free body keeps the shell colliders static under physics.
        if (_kinematicBody == null)
        {
            _kinematicBody = GetComponent<Rigidbody>();
            if (_kinematicBody == null)
            {
                _kinematicBody = gameObject.AddComponent<Rigidbody>();
            }

            _kinematicBody.isKinematic = true;
            _kinematicBody.useGravity = false;
        }

        // Skips the shell rebuild when it was already built for this size and the shell still
        // exists, unless force is set.
        bool sizeChanged = !string.Equals(_runtimePartsBuiltForSize, _sizeName, StringComparison.Ordinal);
        if (!force && !sizeChanged && _runtimePartsBuiltForSize != null && _shellRoot != null)
        {
            return;
        }

        // Host-spawn path: collect the navmesh carves and apply them on a later frame.
        // Every other caller rebuilds synchronously.
        _collectDeferredCarves = !force && _hostSpawnDefersRuntimeParts && IsServer;
        _deferredCarveBoxes.Clear();
        _runtimePartsBuiltForSize = _sizeName;
        try
        {
            using (new MoonContractTimingScope("ShadowRaid.Container.Visual.Shell"))
            {
                RebuildAnchorsAndColliders();
                CaptureDoorPivots();
            }
        }
        finally
        {
            // Reset in finally, so a throwing build cannot leave later CreateShellBox calls
            // collecting carves.
            _collectDeferredCarves = false;
        }

        // Deferral is reported only if at least one carve was actually collected.
        _runtimePartsDeferred = _deferredCarveBoxes.Count > 0;
        if (_runtimePartsDeferred)
        {
            _runtimePartsDeferredFrame = Time.frameCount;
        }
    }

    internal bool HasDeferredRuntimeParts => _runtimePartsDeferred;

    /// <summary>
    /// Finish a deferred host-spawn: apply the collected carves and refresh the door
    /// blocker's obstacle. The door pivots are already captured, so this step does not
    /// touch the hinge pose.
    /// </summary>
    internal void CompleteDeferredRuntimeParts()
    {
        if (!_runtimePartsDeferred)
        {
            return;
        }

        // Cleared first, so a second call, such as the Update fallback after an explicit call,
        // does nothing.
        _runtimePartsDeferred = false;
        for (int i = 0; i < _deferredCarveBoxes.Count; i++)
        {
            BoxCollider box = _deferredCarveBoxes[i];
            if (box == null)
            {
                continue; // container despawned before the deferred frame — nothing to carve
            }

            using (new MoonContractTimingScope("ShadowRaid.Container.Visual.Carve"))
            {
                ApplyShellCarve(box.gameObject, box.size, carve: true);
            }
        }

        _deferredCarveBoxes.Clear();
        // Re-fetches the obstacle because during a deferred build ApplyShellCarve had not run yet,
        // so RebuildShellColliders found none on the door blocker. It is enabled only if the doors
        // stayed closed meanwhile.
        if (_doorBlocker != null)
        {
            _doorBlockerObstacle = _doorBlocker.GetComponent<NavMeshObstacle>();
            if (_doorBlockerObstacle != null)
            {
                _doorBlockerObstacle.enabled = !IsOpen;
            }
        }
    }

    /// <summary>
    /// Host-spawn scope: pick the size and carve timing for the container created
    /// inside the scope.
    /// </summary>
    internal static void BeginHostSpawn(string sizeName, bool deferRuntimeParts)
    {
        // Static state applies to every container spawned on the server until EndHostSpawn, so
        // calls must be paired around one spawn.
        _hostSpawnSizeName = NormalizeContainerSizeName(sizeName);
        _hostSpawnDefersRuntimeParts = deferRuntimeParts;
    }

    internal static void EndHostSpawn()
    {
        _hostSpawnSizeName = null;
        _hostSpawnDefersRuntimeParts = false;
    }

    /// <summary>
    /// Clone the size's visual prefab into a hidden pooled copy so the first spawn of that
    /// size skips the instantiate and the material fixup. False means nothing new was
    /// pooled and the spawn of that size builds its own copy.
    /// </summary>
    internal static bool WarmPooledVisual(string sizeName)
    {
        // Returns false when a live clone for the size is already pooled, when the size previously
        // failed, or when no prefab source exists.
        string size = NormalizeContainerSizeName(sizeName);
        if (PooledVisuals.TryGetValue(size, out GameObject pooled) && pooled != null)
        {
            return false;
        }

        if (UnpoolableVisualSizes.Contains(size))
        {
            return false;
        }

        GameObject source = ResolveVisualSource(size);
        if (source == null)
        {
            return false;
        }

        GameObject visual = null;
        try
        {
            // The holder is created inactive and kept across scene loads, so pooled clones stay
            // hidden and persist between rounds.
            if (_visualPoolHolder == null)
            {
                GameObject holder = new GameObject("ShadowRaidContainerVisualPool");
                holder.SetActive(false);
                DontDestroyOnLoad(holder);
                _visualPoolHolder = holder.transform;
            }

            visual = InstantiateVisual(source, size, _visualPoolHolder);
            // Surfaces are skipped here. EnsureVisualForCurrentSize applies them when a container
            // adopts the clone.
            PrepareInstantiatedVisual(visual, applySurfaces: false);
            PooledVisuals[size] = visual;
            return true;
        }
        catch (Exception ex)
        {
            // On any failure the partial clone is destroyed and the size is marked unpoolable for
            // the rest of the process.
            if (visual != null)
            {
                DestroyUnityObject(visual);
            }

            PooledVisuals.Remove(size);
            UnpoolableVisualSizes.Add(size);
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.ShadowRaid] Could not prepare a pooled '{size}' container visual; spawns of that size build their own: {ex.Message}");
            return false;
        }
    }

    private static GameObject TakePooledVisual(string sizeName)
    {
        // Removes the entry even if the clone was destroyed. Such an object compares equal to
        // null, and the caller then treats it as a miss.
        if (!PooledVisuals.TryGetValue(sizeName, out GameObject pooled))
        {
            return null;
        }

        PooledVisuals.Remove(sizeName);
        return pooled;
    }

    private static GameObject ResolveVisualSource(string sizeName)
    {
        // A size-specific prefab wins, with the generic container prefab as fallback.
        GameObject sized = ContractAssetLoader.GetBreachContainerVisualPrefab(sizeName);
        return sized != null ? sized : ContractAssetLoader.BreachContainerVisualPrefab;
    }

    private static GameObject InstantiateVisual(GameObject source, string sizeName, Transform parent)
    {
        using (new MoonContractTimingScope("ShadowRaid.Container.Visual.Instantiate"))
        {
            // Parented with local coordinates kept, then renamed so ResolveRuntimeReferences can
            // find it by name.
            GameObject visual = Instantiate(source, parent, false);
            visual.name = RuntimeVisualName;
            PoseVisual(visual, sizeName);
            return visual;
        }
    }

    private static void PoseVisual(GameObject visual, string sizeName)
    {
        visual.transform.localPosition = Vector3.zero;
        // Source mesh has long axis local Z (front = -Z after rotation), door at +X.
        visual.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
        ResolveContainerDimensions(sizeName, out float width, out float height, out float length);
        // Only height is stretched. For example, 2.84 / 2.58 ≈ 1.10 on Y, while X and Z keep the
        // authored scale.
        visual.transform.localScale = new Vector3(1f, height / AuthoredVisualHeight, 1f);
    }

    /// <summary>
    /// The visual fixup: strip every nested network and physics component and build the
    /// runtime materials. <c>applySurfaces</c> stays false for the pool clone, which gets
    /// its container surface when a container adopts it.
    /// </summary>
    private static void PrepareInstantiatedVisual(GameObject visual, bool applySurfaces)
    {
        using (new MoonContractTimingScope("ShadowRaid.Container.Visual.Strip"))
        {
            // Strip runs before the material pass, so pooled and adopted clones carry no nested
            // network, physics, audio or collider components.
            StripNestedRuntimeComponents(visual);
        }

        using (new MoonContractTimingScope("ShadowRaid.Container.Visual.Materials"))
        {
            PrepareVisualForRuntime(visual, applySurfaces);
        }
    }

    private void EnsureVisualForCurrentSize()
    {
        // With no prefab loaded at all, the procedural cube visual is built instead.
        GameObject source = ResolveVisualSource(_sizeName);

        if (source == null)
        {
            CreateGeneratedContainerVisual();
            return;
        }

        // A visual built for another size is destroyed. Hinge references are cleared so
        // CaptureDoorPivots searches the new visual.
        if (_visualRoot != null && !string.Equals(_visualSizeName, _sizeName, StringComparison.OrdinalIgnoreCase))
        {
            DestroyUnityObject(_visualRoot.gameObject);
            _visualRoot = null;
            _visualSizeName = string.Empty;
            _leftHinge = null;
            _rightHinge = null;
        }

        if (_visualRoot != null)
        {
            return;
        }

        GameObject visual = TakePooledVisual(_sizeName);
        // Uses Unity's null check, so a pooled clone destroyed in a scene change falls through to
        // a fresh instantiate.
        bool pooledHit = visual != null;
        if (pooledHit)
        {
            // Adopt the warm clone: the instantiate and the strip/material fixup were paid at
            // warm time; only the container surface is applied here.
            using (new MoonContractTimingScope("ShadowRaid.Container.Visual.Adopt"))
            {
                visual.transform.SetParent(transform, false);
                PoseVisual(visual, _sizeName);
            }

            using (new MoonContractTimingScope("ShadowRaid.Container.Visual.Materials"))
            {
                ShadowRaidSurfaceAssets.ApplyContainer(visual);
            }
        }
        else
        {
            visual = InstantiateVisual(source, _sizeName, transform);
            PrepareInstantiatedVisual(visual, applySurfaces: true);
        }

        _visualRoot = visual.transform;
        _visualSizeName = _sizeName;
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.ShadowRaid] Shadow Raid container visual {(pooledHit ? "adopted from the warm pool" : "instantiated")}: size={_sizeName}, prefab='{source.name}'.");
    }

    private void CreateGeneratedContainerVisual()
    {
        // Same replace rule as the prefab path, so a size change also rebuilds the procedural
        // visual.
        if (_visualRoot != null && !string.Equals(_visualSizeName, _sizeName, StringComparison.OrdinalIgnoreCase))
        {
            DestroyUnityObject(_visualRoot.gameObject);
            _visualRoot = null;
            _visualSizeName = string.Empty;
            _leftHinge = null;
            _rightHinge = null;
        }

        if (_visualRoot != null)
        {
            return;
        }

        // The body spans z from 0 to -length. The door slab, seam and lock plate sit just in front
        // of the door face, between z 0.03 and 0.12.
        ResolveContainerDimensions(_sizeName, out float width, out float height, out float length);
        GameObject visual = new GameObject(RuntimeVisualName);
        visual.transform.SetParent(transform, false);
        visual.transform.localPosition = Vector3.zero;
        visual.transform.localRotation = Quaternion.identity;
        visual.transform.localScale = Vector3.one;

        float backZ = -length;
        CreateGeneratedVisualPart(visual.transform, "ContainerBody", new Vector3(0f, height * 0.5f, backZ * 0.5f), new Vector3(width, height, length), GeneratedContainerMaterial);
        CreateGeneratedVisualPart(visual.transform, "FrontDoors", new Vector3(0f, height * 0.5f, 0.03f), new Vector3(width * 0.98f, height * 0.96f, 0.09f), GeneratedContainerDoorMaterial);
        CreateGeneratedVisualPart(visual.transform, "DoorSeam", new Vector3(0f, height * 0.5f, 0.09f), new Vector3(0.04f, height * 0.88f, 0.06f), GeneratedContainerMaterial);
        CreateGeneratedVisualPart(visual.transform, "LockPlate", new Vector3(0.23f, height * 0.53f, 0.12f), new Vector3(0.26f, 0.38f, 0.08f), GeneratedContainerMaterial);
        // Seven ribs per side at eighths of the span. For medium they go from -0.35 to -5.75, so i
        // = 0 lands at z ≈ -1.03 and i = 6 at z ≈ -5.08.
        for (int i = 0; i < 7; i++)
        {
            float alpha = (i + 1f) / 8f;
            float z = Mathf.Lerp(-0.35f, backZ + 0.35f, alpha);
            CreateGeneratedVisualPart(visual.transform, "RibL_" + i, new Vector3(-width * 0.505f, height * 0.5f, z), new Vector3(0.055f, height * 0.92f, 0.08f), GeneratedContainerDoorMaterial);
            CreateGeneratedVisualPart(visual.transform, "RibR_" + i, new Vector3(width * 0.505f, height * 0.5f, z), new Vector3(0.055f, height * 0.92f, 0.08f), GeneratedContainerDoorMaterial);
        }

        _visualRoot = visual.transform;
        _visualSizeName = _sizeName;
        ContractsBootstrap.Log?.LogWarning($"[MoonContracts.ShadowRaid] Bundled shipping container visual missing; generated procedural {_sizeName} container visual length={length:0.00}m.");
    }

    /// <summary>
    /// Each reference is looked up only while null, by fixed child names, so repeated calls find
    /// the objects that earlier builds created.
    /// </summary>
    private void ResolveRuntimeReferences()
    {
        if (_networkObject == null)
        {
            _networkObject = GetComponent<NetworkObject>();
        }

        if (_visualRoot == null)
        {
            _visualRoot = transform.Find(RuntimeVisualName);
        }

        if (_lockAnchor == null)
        {
            _lockAnchor = transform.Find("LockAnchor");
        }

        if (_lootAnchor == null)
        {
            _lootAnchor = transform.Find("LootAnchor");
        }

        if (_embeddedCache == null)
        {
            // Includes inactive children. The NetworkObject is reset so the next check re-reads it
            // from the crate just found.
            _embeddedCache = GetComponentInChildren<ShadowRaidCargoCrate>(true);
            _embeddedCacheNetworkObject = null;
        }

        if (_embeddedCacheNetworkObject == null && _embeddedCache != null)
        {
            _embeddedCacheNetworkObject = _embeddedCache.GetComponent<NetworkObject>();
        }

        if (_shellRoot == null)
        {
            _shellRoot = transform.Find("RuntimeShell");
        }

        if (_doorBlocker == null)
        {
            // Accepts a door blocker under RuntimeShell or directly under the container.
            _doorBlocker = transform.Find("RuntimeShell/DoorBlocker")?.GetComponent<BoxCollider>()
                ?? transform.Find("DoorBlocker")?.GetComponent<BoxCollider>();
        }

        if (_doorBlockerObstacle == null && _doorBlocker != null)
        {
            _doorBlockerObstacle = _doorBlocker.GetComponent<NavMeshObstacle>();
        }
    }

    /// <summary>
    /// Reuses an existing child of that name, so repeated builds never duplicate anchors.
    /// </summary>
    private Transform EnsureChildTransform(string name)
    {
        Transform existing = transform.Find(name);
        if (existing != null)
        {
            return existing;
        }

        GameObject child = new GameObject(name);
        child.transform.SetParent(transform, false);
        child.transform.localPosition = Vector3.zero;
        child.transform.localRotation = Quaternion.identity;
        return child.transform;
    }

    /// <summary>
    /// Places the lock and loot anchors, seats the embedded cache and rebuilds the runtime
    /// shell: side walls, back wall, floor, roof and the front door blocker.
    /// </summary>
    private void RebuildAnchorsAndColliders()
    {
        // Anchors are placed first. Then the crate is adopted by position and seated, and only
        // after that is the shell rebuilt.
        ResolveContainerDimensions(_sizeName, out float width, out float height, out float length);
        const float frontZ = 0f;
        float backZ = -length;
        float centerZ = (frontZ + backZ) * 0.5f;

        if (_lockAnchor != null)
        {
            // For any size this is y = 2.84 × 0.52 ≈ 1.48, 0.13 m in front of the door face.
            _lockAnchor.localPosition = new Vector3(0f, height * 0.52f, frontZ + 0.13f);
            _lockAnchor.localRotation = Quaternion.identity;
        }

        if (_lootAnchor != null)
        {
            _lootAnchor.localPosition = GetEmbeddedCacheLocalPosition(width, length);
            _lootAnchor.localRotation = Quaternion.identity;
        }

        // Adopts a nearby unowned crate only when no crate is already linked.
        ResolveEmbeddedCacheByPosition(width, length);
        PositionEmbeddedCache(width, length);

        RebuildShellColliders(width, height, length, centerZ, backZ, frontZ);

        LogEmbeddedCacheDiagnostics(width, height, length);
    }

    internal ShadowRaidCargoCrate EnsureEmbeddedCacheServer(out NetworkObject cacheNetworkObject)
    {
        // Forces a synchronous rebuild, which also tries to adopt a crate already near the target
        // point.
        EnsureRuntimeParts(force: true);
        cacheNetworkObject = _embeddedCacheNetworkObject;
        if (_embeddedCache != null)
        {
            return _embeddedCache;
        }

        GameObject prefab = ContractAssetLoader.BlacksiteCratePrefab;
        if (prefab == null)
        {
            ContractsBootstrap.Log?.LogWarning(
                "[MoonContracts.ShadowRaid] Cannot embed military cache because BlacksiteCargoCrate prefab is missing.");
            return null;
        }

        ResolveContainerDimensions(_sizeName, out float width, out _, out float length);
        // Spawns the crate directly at the computed slot, in world space, with the container's
        // orientation.
        Vector3 position = transform.TransformPoint(GetEmbeddedCacheLocalPosition(width, length));
        Quaternion rotation = GetEmbeddedCacheWorldRotation();
        GameObject cacheObject = Instantiate(prefab, position, rotation);
        if (cacheObject == null)
        {
            return null;
        }

        cacheObject.name = EmbeddedCacheName;
        cacheObject.SetActive(true);
        _embeddedCache = cacheObject.GetComponent<ShadowRaidCargoCrate>();
        _embeddedCacheNetworkObject = cacheObject.GetComponent<NetworkObject>();
        // Spawned only on the server and only if not yet spawned. destroyWithScene is false, so a
        // scene unload does not destroy it.
        if (_embeddedCacheNetworkObject != null && !_embeddedCacheNetworkObject.IsSpawned && IsServer)
        {
            _embeddedCacheNetworkObject.Spawn(destroyWithScene: false);
        }

        PositionEmbeddedCache(width, length);
        cacheNetworkObject = _embeddedCacheNetworkObject;
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.ShadowRaid] Embedded military cache into shipping container {NetworkId}.");
        return _embeddedCache;
    }

    private static Vector3 GetEmbeddedCacheLocalPosition(float width, float length)
    {
        // Medium: depth = max(0.58, 6.1 - 1.02) = 5.08 and x = max(0, 1.3 - 0.64 - 0.18) × -1 =
        // -0.48, giving (-0.48, 0.14, -5.08). Small gives depth 2.03 and large 11.18.
        float desiredDepth = Mathf.Max(EmbeddedCacheMinimumDoorClearance, length - EmbeddedCacheBackClearance);
        return new Vector3(
            Mathf.Max(0f, width * 0.5f - EmbeddedCacheApproximateHalfWidth - EmbeddedCacheSideWallClearance) * EmbeddedCacheSideSign,
            EmbeddedCacheFloorClearance,
            -desiredDepth);
    }

    private void PositionEmbeddedCache(float width, float length)
    {
        if (_embeddedCache == null)
        {
            return;
        }

        Transform cacheTransform = _embeddedCache.transform;
        // Re-seats the crate each build, resetting its scale, so a size change moves it to the new
        // back wall.
        cacheTransform.position = transform.TransformPoint(GetEmbeddedCacheLocalPosition(width, length));
        cacheTransform.rotation = GetEmbeddedCacheWorldRotation();
        cacheTransform.localScale = Vector3.one;
        SetEmbeddedCacheNetworkVisualVisible(true);
        ResolveContainerDimensions(_sizeName, out _, out float height, out _);
        LogEmbeddedCacheDiagnostics(width, height, length);
    }

    private Quaternion GetEmbeddedCacheWorldRotation()
    {
        // The cache shares the container's orientation.
        return transform.rotation;
    }

    private void ResolveEmbeddedCacheByPosition(float width, float length)
    {
        if (_embeddedCache != null)
        {
            return;
        }

        Vector3 target = transform.TransformPoint(GetEmbeddedCacheLocalPosition(width, length));
        ShadowRaidCargoCrate best = null;
        // A crate must lie within 1.25 m of the slot (squared 1.5625). The nearest one wins.
        float bestDist = 1.25f * 1.25f;
        // Scans every active crate in the scene. Inactive ones are skipped again in the loop.
        ShadowRaidCargoCrate[] crates = FindObjectsOfType<ShadowRaidCargoCrate>();
        foreach (ShadowRaidCargoCrate crate in crates)
        {
            if (crate == null || !crate.gameObject.activeInHierarchy)
            {
                continue;
            }

            float dist = (crate.transform.position - target).sqrMagnitude;
            if (dist < bestDist)
            {
                bestDist = dist;
                best = crate;
            }
        }

        if (best == null)
        {
            return;
        }

        _embeddedCache = best;
        _embeddedCacheNetworkObject = best.GetComponent<NetworkObject>();
    }

    private void SetEmbeddedCacheNetworkVisualVisible(bool visible)
    {
        if (_embeddedCache == null)
        {
            return;
        }

        // Sets the crate's own suppression flag and every child renderer, including inactive ones,
        // to the same visibility.
        _embeddedCache.SuppressVisualRenderers = !visible;
        Renderer[] renderers = _embeddedCache.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null)
            {
                continue;
            }

            renderer.enabled = visible;
            renderer.forceRenderingOff = !visible;
        }
    }

    private void LogEmbeddedCacheDiagnostics(float width, float height, float length)
    {
        // Logs at most twice per container: once before a crate is linked and once after.
        if (!BlacksiteDiagnostics.Enabled)
        {
            return;
        }

        if (_embeddedCache != null)
        {
            if (_loggedEmbeddedCacheDiagnosticsWithCache)
            {
                return;
            }

            _loggedEmbeddedCacheDiagnosticsWithCache = true;
        }
        else
        {
            if (_loggedEmbeddedCacheDiagnostics)
            {
                return;
            }

            _loggedEmbeddedCacheDiagnostics = true;
        }

        int rendererCount = 0;
        int enabledRendererCount = 0;
        Bounds combined = new Bounds();
        bool hasBounds = false;
        if (_embeddedCache != null)
        {
            Renderer[] renderers = _embeddedCache.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                // Renderers under a scan node are left out of the counts and bounds.
                if (renderer == null || renderer.GetComponentInParent<ScanNodeProperties>() != null)
                {
                    continue;
                }

                rendererCount++;
                if (renderer.enabled && !renderer.forceRenderingOff)
                {
                    enabledRendererCount++;
                }

                if (!hasBounds)
                {
                    combined = renderer.bounds;
                    hasBounds = true;
                }
                else
                {
                    combined.Encapsulate(renderer.bounds);
                }
            }
        }

        // The target, the door point and the back point are all derived from the same local slot
        // and length, so the logged delta measures how far the crate drifted.
        Vector3 targetLocal = GetEmbeddedCacheLocalPosition(width, length);
        Vector3 targetWorld = transform.TransformPoint(targetLocal);
        Vector3 cacheWorld = _embeddedCache != null ? _embeddedCache.transform.position : Vector3.zero;
        Vector3 cacheLocal = _embeddedCache != null ? transform.InverseTransformPoint(cacheWorld) : Vector3.zero;
        float targetDelta = _embeddedCache != null ? Vector3.Distance(cacheWorld, targetWorld) : 0f;
        string cacheSummary = _embeddedCache != null
            ? $"cache='{_embeddedCache.name}', cacheLocal={FormatVector(cacheLocal)}, cacheWorld={FormatVector(cacheWorld)}, targetDelta={targetDelta:0.000}m"
            : "cache=none";

        string boundsSummary = hasBounds
            ? $"boundsCenter={FormatVector(combined.center)}, boundsSize={FormatVector(combined.size)}"
            : "bounds=none";
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.ShadowRaid] Embedded cache placement diagnostic: container={NetworkId}, size={_sizeName}, " +
            $"dimensions={width:0.00}x{height:0.00}x{length:0.00}, backClearance={EmbeddedCacheBackClearance:0.00}, " +
            $"clampedDepth={-targetLocal.z:0.00}, floorClearance={targetLocal.y:0.00}, targetLocal={FormatVector(targetLocal)}, " +
            "targetWorld=" + FormatVector(targetWorld) + ", doorWorld=" + FormatVector(transform.TransformPoint(Vector3.zero)) +
            ", backWorld=" + FormatVector(transform.TransformPoint(new Vector3(0f, 0f, -length))) + ", " +
            cacheSummary + ", " +
            $"renderers={enabledRendererCount}/{rendererCount}, {boundsSummary}.");
    }

    private void RebuildShellColliders(float width, float height, float length, float centerZ, float backZ, float frontZ)
    {
        // The shell root is created once and reused across rebuilds.
        if (_shellRoot == null)
        {
            GameObject shell = new GameObject("RuntimeShell");
            shell.transform.SetParent(transform, false);
            shell.transform.localPosition = Vector3.zero;
            shell.transform.localRotation = Quaternion.identity;
            _shellRoot = shell.transform;
        }

        float halfWidth = width * 0.5f;
        float halfHeight = height * 0.5f;
        // Walls get at least 0.2 m of height and are centred at half height, so they span from the
        // floor to the roof.
        float wallHeight = Mathf.Max(0.2f, height);
        float colliderCenterY = halfHeight;
        // Medium: side walls at x = ±1.3, centred at z = -3.05, sized 0.18 × 2.84 × 6.1. The back
        // wall sits at z = -6.1.
        CreateShellBox("LeftWall", new Vector3(-halfWidth, colliderCenterY, centerZ), new Vector3(ShellThickness, wallHeight, length), carve: true);
        CreateShellBox("RightWall", new Vector3(halfWidth, colliderCenterY, centerZ), new Vector3(ShellThickness, wallHeight, length), carve: true);
        CreateShellBox("BackWall", new Vector3(0f, colliderCenterY, backZ), new Vector3(width, wallHeight, ShellThickness), carve: true);
        // The floor is centred at y = -0.09 with thickness 0.18, so its top is at y = 0. Floor and
        // roof never carve.
        CreateShellBox("Floor", new Vector3(0f, -0.09f, centerZ), new Vector3(width, ShellThickness, length), carve: false);
        CreateShellBox("Roof", new Vector3(0f, height, centerZ), new Vector3(width, ShellThickness, length), carve: false);
        // The door blocker closes the front face and is disabled, together with its obstacle, once
        // open.
        _doorBlocker = CreateShellBox("DoorBlocker", new Vector3(0f, colliderCenterY, frontZ), new Vector3(width, wallHeight, ShellThickness), carve: true);
        _doorBlocker.enabled = !IsOpen;
        _doorBlockerObstacle = _doorBlocker.GetComponent<NavMeshObstacle>();
        if (_doorBlockerObstacle != null)
        {
            _doorBlockerObstacle.enabled = !IsOpen;
        }

        CollectDoorColliders();
    }

    private BoxCollider CreateShellBox(string name, Vector3 localPosition, Vector3 size, bool carve)
    {
        // Boxes are found by name and resized in place, so a size change reuses them.
        Transform existing = _shellRoot.Find(name);
        if (existing == null)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(_shellRoot, false);
            existing = child.transform;
        }

        existing.localPosition = localPosition;
        existing.localRotation = Quaternion.identity;
        BoxCollider collider = existing.GetComponent<BoxCollider>();
        if (collider == null)
        {
            collider = existing.gameObject.AddComponent<BoxCollider>();
        }

        collider.isTrigger = false;
        collider.center = Vector3.zero;
        collider.size = size;
        // The collider is final now. The box joins the list and ApplyShellCarve is skipped until
        // CompleteDeferredRuntimeParts.
        if (carve && _collectDeferredCarves)
        {
            // Host-spawn path: the collider is complete at spawn; only the NavMeshObstacle
            // carve waits for CompleteDeferredRuntimeParts.
            _deferredCarveBoxes.Add(collider);
            return collider;
        }

        using (new MoonContractTimingScope("ShadowRaid.Container.Visual.Carve"))
        {
            ApplyShellCarve(existing.gameObject, size, carve);
        }

        return collider;
    }

    /// <summary>
    /// Adds a carving box NavMeshObstacle to a shell wall so enemies path around the
    /// container, or removes it from boxes that must not carve.
    /// </summary>
    private static void ApplyShellCarve(GameObject box, Vector3 size, bool carve)
    {
        try
        {
            // Boxes that must not carve lose any obstacle they already had.
            NavMeshObstacle obstacle = box.GetComponent<NavMeshObstacle>();
            if (!carve)
            {
                if (obstacle != null)
                {
                    DestroyUnityObject(obstacle);
                }

                return;
            }

            if (obstacle == null)
            {
                obstacle = box.AddComponent<NavMeshObstacle>();
            }

            obstacle.shape = NavMeshObstacleShape.Box;
            // The obstacle is 0.5 m taller and shifted down 0.25 m. For a 2.84 m wall it spans
            // from -1.92 to +1.42 around the box centre: the top matches and the bottom reaches
            // 0.5 m lower.
            obstacle.center = new Vector3(0f, -0.25f, 0f);
            obstacle.size = new Vector3(size.x, size.y + CarveSink, size.z);
            obstacle.carving = true;
            // Carve only once the wall has stopped moving.
            obstacle.carveOnlyStationary = true;
        }
        catch (Exception ex)
        {
            // The box collider stays even when the obstacle cannot be added; warn once.
            if (LogGate.Once("Contracted.ShadowRaid.carveObstacle"))
            {
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.ShadowRaid] Container shell '{box.name}' could not carry a NavMeshObstacle: {ex.Message}; the navmesh is not cut around that wall this round and enemies may path into it; check the container prefab.");
            }
        }
    }

    private void CaptureDoorPivots()
    {
        if (_visualRoot == null)
        {
            return;
        }

        // Named "Hinge L/R" pivots are preferred. Otherwise the search falls back to door-named
        // transforms.
        _leftHinge = FindChildByName(_visualRoot, "Hinge L");
        _rightHinge = FindChildByName(_visualRoot, "Hinge R");
        if (_leftHinge == null)
        {
            _leftHinge = FindDoorTransform(_visualRoot, left: true);
        }

        if (_rightHinge == null)
        {
            _rightHinge = FindDoorTransform(_visualRoot, left: false);
        }

        // When both searches return the same transform, only the left door animates.
        if (_rightHinge == _leftHinge)
        {
            _rightHinge = null;
        }

        if (_leftHinge != null)
        {
            // The hinge's local rotation at capture time counts as the open pose if it is more
            // than 8 degrees from identity. Otherwise a 105-degree yaw, negative on the left and
            // positive on the right, is used.
            Quaternion authoredOpen = _leftHinge.localRotation;
            _leftClosedRotation = Quaternion.identity;
            _leftOpenRotation = LooksLikeAuthoredOpenRotation(authoredOpen)
                ? authoredOpen
                : _leftClosedRotation * Quaternion.Euler(0f, -105f, 0f);
        }

        if (_rightHinge != null)
        {
            Quaternion authoredOpen = _rightHinge.localRotation;
            _rightClosedRotation = Quaternion.identity;
            _rightOpenRotation = LooksLikeAuthoredOpenRotation(authoredOpen)
                ? authoredOpen
                : _rightClosedRotation * Quaternion.Euler(0f, 105f, 0f);
        }

        // The closed pose is forced only when the doors are neither open nor opening, so a rebuild
        // mid-swing keeps the current rotation.
        if (!IsOpen && !_opening)
        {
            ApplyDoorClosedPose();
            SetFallbackDoorRenderersVisible(true);
        }

        CollectDoorColliders();
        CollectFallbackDoorRenderers();
    }

    private void ApplyDoorClosedPose()
    {
        if (_leftHinge != null)
        {
            _leftHinge.localRotation = _leftClosedRotation;
        }

        if (_rightHinge != null)
        {
            _rightHinge.localRotation = _rightClosedRotation;
        }
    }

    private static bool LooksLikeAuthoredOpenRotation(Quaternion rotation)
    {
        // 8 degrees separates an authored open pose from a closed pose with small authoring noise.
        return Quaternion.Angle(Quaternion.identity, rotation) > 8f;
    }

    private void CollectDoorColliders()
    {
        // Only the door blocker is collected. StartOpenAnimationLocal disables whatever this list
        // holds.
        _doorColliders.Clear();
        if (_doorBlocker != null)
        {
            _doorColliders.Add(_doorBlocker);
        }
    }

    private void CollectFallbackDoorRenderers()
    {
        _fallbackDoorRenderers.Clear();
        if (_visualRoot == null)
        {
            return;
        }

        // Includes inactive renderers. A renderer qualifies by its name or by its size and
        // position near the front.
        Renderer[] renderers = _visualRoot.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer == null)
            {
                continue;
            }

            if (RendererNameLooksLikeDoorPart(renderer.transform.name) || RendererLooksLikeFrontDoor(renderer))
            {
                _fallbackDoorRenderers.Add(renderer);
            }
        }
    }

    private bool RendererLooksLikeFrontDoor(Renderer renderer)
    {
        if (renderer == null)
        {
            return false;
        }

        ResolveContainerDimensions(_sizeName, out float width, out float height, out float length);
        // Structural names are rejected before any geometry test.
        if (RendererNameLooksStructural(renderer.transform.name))
        {
            return false;
        }

        // Medium example: a renderer is near the front if its centre z > -0.976 (max of 0.35 and
        // 6.1 × 0.16), wide if x > 0.572 and y > 0.71, and shallow if its depth is under 2.562.
        Vector3 localCenter = transform.InverseTransformPoint(renderer.bounds.center);
        Vector3 localSize = transform.InverseTransformVector(renderer.bounds.size);
        localSize = new Vector3(Mathf.Abs(localSize.x), Mathf.Abs(localSize.y), Mathf.Abs(localSize.z));
        bool nearFrontWall = localCenter.z > -Mathf.Max(0.35f, length * 0.16f);
        bool wideDoorPanel = localSize.x > width * 0.22f && localSize.y > height * 0.25f;
        bool shallowDoorPanel = localSize.z < length * 0.42f;
        return nearFrontWall && wideDoorPanel && shallowDoorPanel;
    }

    private static bool RendererNameLooksLikeDoorPart(string name)
    {
        // Case-insensitive substring match, checked after the structural exclusion. A name
        // containing both "door" and "frame" is not a door part.
        if (string.IsNullOrWhiteSpace(name) || RendererNameLooksStructural(name))
        {
            return false;
        }

        return name.IndexOf("door", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("hinge", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("handle", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("lock", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("rod", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool RendererNameLooksStructural(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        // Any name containing "wall" already matches, so the "sidewall" variants add nothing
        // beyond that case.
        return name.IndexOf("roof", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("sidewall", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("side wall", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("wall", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("frame", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void SetFallbackDoorRenderersVisible(bool visible)
    {
        for (int i = 0; i < _fallbackDoorRenderers.Count; i++)
        {
            Renderer renderer = _fallbackDoorRenderers[i];
            if (renderer != null)
            {
                renderer.enabled = visible;
            }
        }
    }

    internal static bool PrepareNetworkPrefab()
    {
        try
        {
            // Failures are logged and reported as false, so setup code keeps running.
            GameObject prefab = GetOrCreateRuntimeContainerPrefab(ContractsBootstrap.ShadowRaidContainerPrefabName.Value);
            ContractAssetLoader.LogRegisteredPrefab("[MoonContracts.ShadowRaid]", prefab, _runtimePrefabRegistered);
            return prefab != null;
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogError($"[MoonContracts.ShadowRaid] Failed to prepare the Shadow Raid container network prefab at init: {ex}");
            return false;
        }
    }

    internal static bool TryGetContainerPrefab(string preferredAssetName, out GameObject prefab)
    {
        prefab = null;
        // The choice is logged once per process. The asset name is only used in the prefab
        // warning.
        if (!_loggedContainerChoice)
        {
            _loggedContainerChoice = true;
            ContractsBootstrap.Log?.LogInfo(
                "[MoonContracts.ShadowRaid] Using bundled modular shipping container visuals for Shadow Raid containers.");
        }

        prefab = GetOrCreateRuntimeContainerPrefab(preferredAssetName);
        return prefab != null;
    }

    internal static BreachContainerController FindNearestClosedContainer(Vector3 position, float maxDistance)
    {
        return FindNearestContainer(position, maxDistance, includeOpen: false);
    }

    internal static BreachContainerController FindNearestContainer(Vector3 position, float maxDistance, bool includeOpen)
    {
        BreachContainerController best = null;
        // Starts at maxDistance squared with a strict comparison, so a container exactly at
        // maxDistance is excluded. On ties the earlier entry in the list is kept.
        float bestDist = maxDistance * maxDistance;
        for (int i = 0; i < ActiveContainers.Count; i++)
        {
            BreachContainerController candidate = ActiveContainers[i];
            if (!IsLiveRuntimeContainer(candidate) || !includeOpen && candidate.IsOpen)
            {
                continue;
            }

            // Distance is measured to the lock anchor, which LockAnchor guarantees exists.
            float dist = ((candidate.LockAnchor != null ? candidate.LockAnchor.position : candidate.transform.position) - position).sqrMagnitude;
            if (dist >= bestDist)
            {
                continue;
            }

            bestDist = dist;
            best = candidate;
        }

        return best;
    }

    // ---------------------------------------------------------------------
    // Drill state. Same overwrite-latest reasoning as open state: a client that
    // joins mid-drill reads these NetworkVariables without any event replay.
    // ---------------------------------------------------------------------
    internal ulong AttachedDrillNetworkId => _attachedDrillNetworkId.Value;
    internal float AttachedDrillFinishServerTime => _attachedDrillFinishServerTime.Value;

    internal void SetAttachedDrillServer(ulong drillNetworkId, float finishServerTime)
    {
        // Off the server or before spawn this does nothing.
        if (!IsServer || !IsSpawned)
        {
            return;
        }

        // Only write values that changed.
        if (_attachedDrillNetworkId.Value != drillNetworkId)
        {
            _attachedDrillNetworkId.Value = drillNetworkId;
        }

        if (!Mathf.Approximately(_attachedDrillFinishServerTime.Value, finishServerTime))
        {
            _attachedDrillFinishServerTime.Value = finishServerTime;
        }
    }

    internal void ClearAttachedDrillServer()
    {
        // Id 0 with time 0 is the "no drill attached" state.
        SetAttachedDrillServer(0UL, 0f);
    }

    internal ulong CompletedDrillNetworkId => _completedDrillNetworkId.Value;
    internal int CompletedDrillSequence => _completedDrillSequence.Value;
    internal Vector3 CompletedDrillDropPosition => _completedDrillDropPosition.Value;
    internal Vector3 CompletedDrillFloorPosition => _completedDrillFloorPosition.Value;
    internal float CompletedDrillDropYaw => _completedDrillDropYaw.Value;
    internal float CompletedDrillServerTime => _completedDrillServerTime.Value;

    internal void PublishDrillCompletionServer(
        ulong drillNetworkId,
        Vector3 dropPosition,
        Vector3 floorPosition,
        float dropYaw)
    {
        if (!IsServer || !IsSpawned)
        {
            return;
        }

        _completedDrillNetworkId.Value = drillNetworkId;
        _completedDrillDropPosition.Value = dropPosition;
        _completedDrillFloorPosition.Value = floorPosition;
        _completedDrillDropYaw.Value = dropYaw;
        // Stamped with the network server time when a NetworkManager exists, otherwise with local
        // time.
        _completedDrillServerTime.Value = (float)(NetworkManager.Singleton != null
            ? NetworkManager.Singleton.ServerTime.Time
            : Time.timeAsDouble);
        // Incremented rather than set, so the same drill completing again still produces a change
        // that clients observe.
        _completedDrillSequence.Value = _completedDrillSequence.Value + 1;
        // Clears the attachment in the same pass, so a drill is never both attached and completed.
        ClearAttachedDrillServer();
    }

    internal static BreachContainerController FindContainerThatCompletedDrill(ulong drillNetworkId)
    {
        if (drillNetworkId == 0UL)
        {
            return null;
        }

        for (int i = 0; i < ActiveContainers.Count; i++)
        {
            BreachContainerController candidate = ActiveContainers[i];
            // Requires a published completion, so the default id of an untouched container never
            // matches.
            if (candidate != null
                && candidate.CompletedDrillSequence > 0
                && candidate.CompletedDrillNetworkId == drillNetworkId)
            {
                return candidate;
            }
        }

        return null;
    }

    private void OnAttachedDrillStateChanged(ulong _, ulong __)
    {
        NotifyDrillsOfReplicatedState();
    }

    private void OnCompletedDrillStateChanged(int _, int __)
    {
        NotifyDrillsOfReplicatedState();
    }

    private void NotifyDrillsOfReplicatedState()
    {
        // The server's drill already transitions itself in place; only clients need
        // to apply the replicated state.
        if (IsServer)
        {
            return;
        }

        BreachDrillItem.NotifyReplicatedContainerStateChanged();
    }

    internal static BreachContainerController FindContainerDrilledBy(ulong drillNetworkId)
    {
        if (drillNetworkId == 0UL)
        {
            return null;
        }

        for (int i = 0; i < ActiveContainers.Count; i++)
        {
            BreachContainerController candidate = ActiveContainers[i];
            // Returns the first match in registration order, without the liveness check.
            if (candidate != null && candidate.AttachedDrillNetworkId == drillNetworkId)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>Finds a tracked container by its network object id.</summary>
    internal static BreachContainerController FindByNetworkId(ulong networkObjectId)
    {
        // Also searches stale entries, because no liveness filter is applied here.
        if (networkObjectId == 0UL)
        {
            return null;
        }

        for (int i = 0; i < ActiveContainers.Count; i++)
        {
            BreachContainerController candidate = ActiveContainers[i];
            if (candidate != null && candidate.NetworkId == networkObjectId)
            {
                return candidate;
            }
        }

        return null;
    }

    internal static bool HasCompletedDrill()
    {
        for (int i = 0; i < ActiveContainers.Count; i++)
        {
            BreachContainerController candidate = ActiveContainers[i];
            // Only live containers from the current round count.
            if (IsLiveRuntimeContainer(candidate) && candidate.CompletedDrillSequence > 0)
            {
                return true;
            }
        }

        return false;
    }

    internal static List<BreachContainerController> GetActiveContainersSnapshot()
    {
        // Returns a fresh list, so callers can iterate while containers register or unregister.
        List<BreachContainerController> result = new();
        for (int i = 0; i < ActiveContainers.Count; i++)
        {
            BreachContainerController candidate = ActiveContainers[i];
            if (IsLiveRuntimeContainer(candidate))
            {
                result.Add(candidate);
            }
        }

        return result;
    }

    private static bool IsLiveRuntimeContainer(BreachContainerController container)
    {
        if (container == null || !container.gameObject.activeInHierarchy)
        {
            return false;
        }

        // Containers are destroyed with the round scene. This is a defensive cleanup path
        // if one escapes a scene transition before Awake/OnDestroy bookkeeping catches up.
        if (container._roundToken != ShadowRaidRoundRegistry.CurrentRound)
        {
            return false;
        }

        // Fills _networkObject if needed before the spawn check.
        container.ResolveRuntimeReferences();
        return container._networkObject != null && container._networkObject.IsSpawned;
    }

    internal static int PurgeRound()
    {
        int removed = 0;
        // Iterates backwards so RemoveAt keeps indices valid. It removes nulls and every entry
        // whose token is not above the current round, and returns how many were removed.
        for (int i = ActiveContainers.Count - 1; i >= 0; i--)
        {
            BreachContainerController candidate = ActiveContainers[i];
            if (candidate == null || candidate._roundToken <= ShadowRaidRoundRegistry.CurrentRound)
            {
                ActiveContainers.RemoveAt(i);
                removed++;
            }
        }

        return removed;
    }

    internal static string NormalizeContainerSizeName(string sizeName)
    {
        if (string.IsNullOrWhiteSpace(sizeName))
        {
            return "medium";
        }

        // Example: " L " and "100" become "large", "10" and "s" become "small", and "20", "xl" or
        // empty become "medium".
        switch (sizeName.Trim().ToLowerInvariant())
        {
            case "small":
            case "50":
            case "10":
            case "0.5":
            case "s":
                return "small";
            case "large":
            case "40":
            case "100":
            case "1":
            case "l":
                return "large";
            default:
                return "medium";
        }
    }

    internal static void ResolveContainerDimensions(string sizeName, out float width, out float height, out float length)
    {
        // Width and height are the same for every size; only length changes.
        width = BaseWidth;
        height = BaseHeight;
        switch (NormalizeContainerSizeName(sizeName))
        {
            case "small":
                length = TenFootLength;
                break;
            case "large":
                length = FortyFootLength;
                break;
            default:
                length = TwentyFootLength;
                break;
        }
    }

    private static GameObject GetOrCreateRuntimeContainerPrefab(string preferredAssetName)
    {
        // Built once per process and reused for every later request.
        if (_runtimePrefab != null)
        {
            return _runtimePrefab;
        }

        // Only warns here. EnsureVisualForCurrentSize later builds the procedural visual when no
        // source is found.
        if ((ContractAssetLoader.GetBreachContainerVisualPrefab("medium")
            ?? ContractAssetLoader.BreachContainerVisualPrefab) == null)
        {
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.ShadowRaid] Shipping container prefab '{preferredAssetName}' was not found in lgucontracts.bundle. Runtime will use a generated procedural container visual.");
        }

        // A hidden root carrying a synced NetworkObject, a NetworkTransform, a kinematic body and
        // this controller. Visual and shell are built per instance at runtime.
        GameObject prefab = ContractAssetLoader.CreateHiddenPrefabRoot("LGU_BreachContainerVaultPrefab");
        NetworkObject network = prefab.AddComponent<NetworkObject>();
        network.SynchronizeTransform = true;
        prefab.AddComponent<NetworkTransform>();
        Rigidbody rigidbody = prefab.AddComponent<Rigidbody>();
        rigidbody.isKinematic = true;
        rigidbody.useGravity = false;
        prefab.AddComponent<BreachContainerController>();
        // The registration result is kept only for logging in PrepareNetworkPrefab.
        _runtimePrefabRegistered = ContractAssetLoader.PrepareRuntimeInteriorSupportPrefab(prefab, RuntimePrefabKey);
        _runtimePrefab = prefab;
        return _runtimePrefab;
    }

    private static void CreateGeneratedVisualPart(Transform parent, string name, Vector3 localPosition, Vector3 localScale, Material material)
    {
        GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        part.name = name;
        part.transform.SetParent(parent, false);
        part.transform.localPosition = localPosition;
        part.transform.localRotation = Quaternion.identity;
        part.transform.localScale = localScale;
        // Disabled first because Destroy is deferred to the end of the frame in play mode. The
        // shell boxes, not the cubes, give collision.
        Collider collider = part.GetComponent<Collider>();
        if (collider != null)
        {
            collider.enabled = false;
            DestroyUnityObject(collider);
        }

        Renderer renderer = part.GetComponent<Renderer>();
        if (renderer != null)
        {
            renderer.sharedMaterial = material;
        }
    }

    private static void PrepareVisualForRuntime(GameObject root, bool applySurfaces)
    {
        if (root == null)
        {
            return;
        }

        // Every child, not only renderers, is moved to layer 0.
        SetLayerRecursive(root, 0);
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        int materialCount = 0;
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer == null)
            {
                continue;
            }

            // Forces every renderer on with shadows, undoing any hidden state in the prefab.
            renderer.enabled = true;
            renderer.forceRenderingOff = false;
            renderer.gameObject.layer = 0;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;

            Material[] materials = renderer.sharedMaterials;
            // A renderer with no materials gets a freshly built fallback material.
            if (materials == null || materials.Length == 0)
            {
                renderer.sharedMaterial = GetRuntimeContainerMaterial(null, renderer.name, 0);
                materialCount++;
                continue;
            }

            // Each slot is replaced by its cached runtime copy and written back as a whole array.
            for (int j = 0; j < materials.Length; j++)
            {
                materials[j] = GetRuntimeContainerMaterial(materials[j], renderer.name, j);
                materialCount++;
            }

            renderer.sharedMaterials = materials;
        }

        // False only for pool clones, which receive surfaces at adoption.
        if (applySurfaces)
        {
            ShadowRaidSurfaceAssets.ApplyContainer(root);
        }

        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.ShadowRaid] Prepared shipping container runtime visual with {renderers.Length} renderer(s) and {materialCount} material slot(s).");
    }

    private static void SetLayerRecursive(GameObject root, int layer)
    {
        if (root == null)
        {
            return;
        }

        Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < transforms.Length; i++)
        {
            if (transforms[i] != null)
            {
                transforms[i].gameObject.layer = layer;
            }
        }
    }

    private static Material GeneratedContainerMaterial
    {
        get
        {
            // Created lazily on first use and shared by all procedural visuals.
            if (_generatedContainerMaterial == null)
            {
                _generatedContainerMaterial = CreateGeneratedMaterial("LGU_BreachGeneratedContainer_Mat", new Color(0.06f, 0.17f, 0.18f, 1f));
            }

            return _generatedContainerMaterial;
        }
    }

    private static Material GeneratedContainerDoorMaterial
    {
        get
        {
            if (_generatedContainerDoorMaterial == null)
            {
                _generatedContainerDoorMaterial = CreateGeneratedMaterial("LGU_BreachGeneratedContainerDoor_Mat", new Color(0.10f, 0.26f, 0.28f, 1f));
            }

            return _generatedContainerDoorMaterial;
        }
    }

    private static Material CreateGeneratedMaterial(string name, Color color)
    {
        // Colour is set under both the HDRP and the legacy property names, whichever the found
        // shader has.
        Shader shader = ResolveRuntimeVisualShader();
        Material material = new Material(shader)
        {
            name = name,
            hideFlags = HideFlags.HideAndDontSave
        };

        if (material.HasProperty("_BaseColor"))
        {
            material.SetColor("_BaseColor", color);
        }

        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", color);
        }

        ForceOpaque(material);
        return material;
    }

    private static Material GetRuntimeContainerMaterial(Material source, string rendererName, int slot)
    {
        // Sources already converted return their copy at once.
        if (source != null && RuntimeContainerMaterials.TryGetValue(source, out Material cachedMaterial))
        {
            return cachedMaterial;
        }

        Shader shader = ResolveRuntimeVisualShader();
        // Without any usable shader the original material is kept, or the procedural one for a
        // null source.
        if (shader == null)
        {
            return source != null ? source : GeneratedContainerMaterial;
        }

        string sourceName = source != null ? source.name : "Fallback";
        Material runtimeMaterial = new Material(shader)
        {
            name = "LGU_BreachContainerRuntime_" + sourceName,
            hideFlags = HideFlags.HideAndDontSave
        };

        // The first albedo texture found, in this order, is copied to all three property names.
        // The tint goes white so the texture shows unchanged.
        Texture mainTexture = GetTextureIfPresent(source, "_BaseColorMap")
            ?? GetTextureIfPresent(source, "_MainTex")
            ?? GetTextureIfPresent(source, "_BaseMap");

        if (mainTexture != null)
        {
            SetTextureIfPresent(runtimeMaterial, "_BaseColorMap", mainTexture);
            SetTextureIfPresent(runtimeMaterial, "_MainTex", mainTexture);
            SetTextureIfPresent(runtimeMaterial, "_BaseMap", mainTexture);
            SetColorIfPresent(runtimeMaterial, "_BaseColor", Color.white);
            SetColorIfPresent(runtimeMaterial, "_Color", Color.white);
        }
        else
        {
            // Without a texture the colour is inferred from the material and renderer names.
            Color fallback = InferContainerColor(sourceName, rendererName, slot);
            SetColorIfPresent(runtimeMaterial, "_BaseColor", fallback);
            SetColorIfPresent(runtimeMaterial, "_Color", fallback);
        }

        // Normal maps are copied under both names, and the tangent-space keywords are switched on.
        Texture normalMap = GetTextureIfPresent(source, "_NormalMap") ?? GetTextureIfPresent(source, "_BumpMap");
        if (normalMap != null)
        {
            SetTextureIfPresent(runtimeMaterial, "_NormalMap", normalMap);
            SetTextureIfPresent(runtimeMaterial, "_BumpMap", normalMap);
            runtimeMaterial.EnableKeyword("_NORMALMAP");
            runtimeMaterial.EnableKeyword("_NORMALMAP_TANGENT_SPACE");
        }

        Texture metallicMap = GetTextureIfPresent(source, "_MetallicGlossMap") ?? GetTextureIfPresent(source, "_MaskMap");
        if (metallicMap != null)
        {
            SetTextureIfPresent(runtimeMaterial, "_MetallicGlossMap", metallicMap);
            SetTextureIfPresent(runtimeMaterial, "_MaskMap", metallicMap);
        }

        Texture occlusionMap = GetTextureIfPresent(source, "_OcclusionMap");
        if (occlusionMap != null)
        {
            SetTextureIfPresent(runtimeMaterial, "_OcclusionMap", occlusionMap);
        }

        // Every runtime copy gets the same non-metallic 0.34 smoothness and no emission, whatever
        // the source had.
        SetFloatIfPresent(runtimeMaterial, "_Metallic", 0f);
        SetFloatIfPresent(runtimeMaterial, "_Smoothness", 0.34f);
        SetFloatIfPresent(runtimeMaterial, "_SmoothnessRemapMax", 0.34f);
        SetFloatIfPresent(runtimeMaterial, "_Glossiness", 0.34f);
        SetColorIfPresent(runtimeMaterial, "_EmissionColor", Color.black);
        SetColorIfPresent(runtimeMaterial, "_EmissiveColor", Color.black);
        ForceOpaque(runtimeMaterial);

        // Only non-null sources are cached. The fallback for an empty renderer is rebuilt on each
        // call.
        if (source != null)
        {
            RuntimeContainerMaterials[source] = runtimeMaterial;
        }

        return runtimeMaterial;
    }

    private static Shader ResolveRuntimeVisualShader()
    {
        // The first shader found wins. The result is null only if none of these exist.
        return Shader.Find("HDRP/Lit")
            ?? Shader.Find("High Definition Render Pipeline/Lit")
            ?? Shader.Find("HDRenderPipeline/Lit")
            ?? Shader.Find("Universal Render Pipeline/Lit")
            ?? Shader.Find("Standard")
            ?? Shader.Find("Unlit/Color");
    }

    private static Color InferContainerColor(string materialName, string rendererName, int slot)
    {
        // The first keyword found, in this order, decides. Names are lower-cased, so matching
        // ignores case.
        string combined = ((materialName ?? string.Empty) + " " + (rendererName ?? string.Empty)).ToLowerInvariant();
        if (combined.Contains("rust"))
        {
            return new Color(0.42f, 0.18f, 0.09f, 1f);
        }

        if (combined.Contains("orange"))
        {
            return new Color(0.63f, 0.28f, 0.08f, 1f);
        }

        if (combined.Contains("red"))
        {
            return new Color(0.45f, 0.08f, 0.06f, 1f);
        }

        if (combined.Contains("blue"))
        {
            return new Color(0.48f, 0.07f, 0.035f, 1f);
        }

        // Floor, roof and any secondary material slot get the dark neutral colour.
        if (combined.Contains("floor") || combined.Contains("roof") || slot > 0)
        {
            return new Color(0.13f, 0.15f, 0.14f, 1f);
        }

        return new Color(0.42f, 0.08f, 0.045f, 1f);
    }

    private static Transform FindDoorTransform(Transform root, bool left)
    {
        if (root == null)
        {
            return null;
        }

        // Walks every descendant, inactive ones included, and considers only names containing
        // "door".
        Transform fallback = null;
        Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < transforms.Length; i++)
        {
            Transform candidate = transforms[i];
            if (candidate == null || candidate == root)
            {
                continue;
            }

            string lowerName = candidate.name.ToLowerInvariant();
            if (lowerName.IndexOf("door") < 0)
            {
                continue;
            }

            // Side markers are loose substrings. A name ending in "l" or containing "_l" counts as
            // left, so one name can match both sides.
            bool isLeft = lowerName.Contains("left") || lowerName.Contains("_l") || lowerName.Contains(" l") || lowerName.EndsWith("l");
            bool isRight = lowerName.Contains("right") || lowerName.Contains("_r") || lowerName.Contains(" r") || lowerName.EndsWith("r");
            if (left && isLeft)
            {
                return candidate;
            }

            if (!left && isRight)
            {
                return candidate;
            }

            // Keeps the first door name seen, so a side with no marked match still gets some door.
            fallback = fallback != null ? fallback : candidate;
        }

        return fallback;
    }

    private static string BuildTransformPath(Transform transform)
    {
        if (transform == null)
        {
            return string.Empty;
        }

        string path = transform.name;
        Transform parent = transform.parent;
        while (parent != null)
        {
            path = parent.name + "/" + path;
            parent = parent.parent;
        }

        return path;
    }

    private static string FormatVector(Vector3 value)
    {
        // Two decimals per component, used by the diagnostic log.
        return $"{value.x:0.00},{value.y:0.00},{value.z:0.00}";
    }

    private static Texture GetTextureIfPresent(Material material, string property)
    {
        // Returns null for a null material or a missing property, so the ?? chains above fall
        // through to the next name.
        return material != null && material.HasProperty(property) ? material.GetTexture(property) : null;
    }

    private static void SetTextureIfPresent(Material material, string property, Texture texture)
    {
        if (material != null && texture != null && material.HasProperty(property))
        {
            material.SetTexture(property, texture);
        }
    }

    private static void SetColorIfPresent(Material material, string property, Color color)
    {
        if (material != null && material.HasProperty(property))
        {
            material.SetColor(property, color);
        }
    }

    private static void SetFloatIfPresent(Material material, string property, float value)
    {
        if (material != null && material.HasProperty(property))
        {
            material.SetFloat(property, value);
        }
    }

    private static void ForceOpaque(Material material)
    {
        if (material == null)
        {
            return;
        }

        // Forces the geometry queue, the opaque tag, no alpha keywords and one/zero blending with
        // depth writes, whatever the source surface was.
        material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
        material.SetOverrideTag("RenderType", "Opaque");
        material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHABLEND_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        SetFloatIfPresent(material, "_SurfaceType", 0f);
        SetFloatIfPresent(material, "_BlendMode", 0f);
        SetFloatIfPresent(material, "_AlphaCutoffEnable", 0f);
        SetFloatIfPresent(material, "_ZWrite", 1f);
        SetFloatIfPresent(material, "_SrcBlend", 1f);
        SetFloatIfPresent(material, "_DstBlend", 0f);
        SetFloatIfPresent(material, "_AlphaSrcBlend", 1f);
        SetFloatIfPresent(material, "_AlphaDstBlend", 0f);
    }

    private static int SizeNameToIndex(string sizeName)
    {
        // Matches the replicated index layout: 0 small, 1 medium, 2 large.
        switch (NormalizeContainerSizeName(sizeName))
        {
            case "small":
                return 0;
            case "large":
                return 2;
            default:
                return 1;
        }
    }

    private static string IndexToSizeName(int index)
    {
        // Any index outside 0 and 2 reads as medium, the variable's default.
        switch (index)
        {
            case 0:
                return "small";
            case 2:
                return "large";
            default:
                return "medium";
        }
    }

    private static Transform FindChildByName(Transform root, string name)
    {
        // Depth-first and case-insensitive, including the root itself. The first match in child
        // order wins.
        if (root == null || string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        if (string.Equals(root.name, name, StringComparison.OrdinalIgnoreCase))
        {
            return root;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform result = FindChildByName(root.GetChild(i), name);
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }

    private static void StripNestedRuntimeComponents(GameObject root)
    {
        if (root == null)
        {
            return;
        }

        // Walks backwards, so components listed later on an object are removed before earlier
        // ones.
        Component[] components = root.GetComponentsInChildren<Component>(true);
        for (int i = components.Length - 1; i >= 0; i--)
        {
            Component component = components[i];
            if (component == null || component is Transform)
            {
                continue;
            }

            // DestroyImmediate removes these at once, before the clone is pooled or adopted.
            if (component is NetworkObject
                || component is NetworkBehaviour
                || component is NetworkTransform
                || component is Rigidbody
                || component is AudioSource
                || component is Collider)
            {
                UnityEngine.Object.DestroyImmediate(component);
            }
        }
    }

    private static void DestroyUnityObject(UnityEngine.Object obj)
    {
        if (obj == null)
        {
            return;
        }

        // In play mode Destroy takes effect at the end of the frame. Outside play mode the object
        // is destroyed immediately.
        if (Application.isPlaying)
        {
            UnityEngine.Object.Destroy(obj);
        }
        else
        {
            UnityEngine.Object.DestroyImmediate(obj);
        }
    }
}
