using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations.Bundy.AI;

namespace TelviVia.Contracts.PestControl;

/// <summary>
/// Server-authoritative state for one Pest-Control trap, networked so every player sees
/// the same cage, the same raised green platform, and the same capture light.
///
/// <para>The trap is a toggle, not a one-shot: a future visitor can pull the lever again to
/// drop the cage and release whatever it has contained. A released specimen is left where
/// it lands — it is not destroyed, lured, or counted — so the bounty stays a single
/// "capture N" goal rather than a farming loop.</para>
/// </summary>
internal sealed class PestControlTrapController : NetworkBehaviour
{
    private static readonly List<PestControlTrapController> Active = new List<PestControlTrapController>();

    // "Not posed" is NaN rather than zero, which is a perfectly valid lever position.
    private static readonly Vector3 UnsetLeverPosition = new Vector3(float.NaN, float.NaN, float.NaN);

    // Bound once to avoid per-call delegate allocations on the hot paths.
    private static readonly System.Func<ContainedSpecimen, EnemyAI> ContainedEnemy = entry => entry.Enemy;
    private static readonly System.Func<EnemyAI, bool> ZapTargetGone = IsZapTargetGone;
    private static readonly System.Func<EnemyAI, bool> CreditedEnemy = IsCreditedEnemy;

    private readonly NetworkVariable<float> _footprint = new NetworkVariable<float>(
        0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    // Replicated so a late-joining client builds the cage the server validated, not a
    // hardcoded one.
    private readonly NetworkVariable<float> _ceilingClearance = new NetworkVariable<float>(
        4.33f, NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    /// <summary>
    /// Stored as a byte because TrapState is byte-backed; every read casts it back, so new states
    /// must fit that enum and keep their numeric values stable across peers.
    /// </summary>
    private readonly NetworkVariable<byte> _state = new NetworkVariable<byte>(
        (byte)TrapState.Armed, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// Only ever increases, from ServerResolveCapture; a release or raise never lowers it, so the
    /// bounty counts distinct capture beats rather than current occupants.
    /// </summary>
    private readonly NetworkVariable<int> _capturedTotal = new NetworkVariable<int>(
        0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    // Replicated so every peer reads the difficulty-scaled requirement the host picked,
    // not a hardcoded three.
    private readonly NetworkVariable<int> _capturesRequired = new NetworkVariable<int>(
        0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// Latches true once any live enemy is seen inside the capture volume and is never reset here,
    /// so the platform check stops scanning after the first sighting.
    /// </summary>
    private readonly NetworkVariable<bool> _specimenLured = new NetworkVariable<bool>(
        false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    // Replicated so every client assembles the same console — including ones that join after
    // it was placed — rather than rebuilding a default, body-racked lever.
    private readonly NetworkVariable<Vector3> _leverPosition = new NetworkVariable<Vector3>(
        UnsetLeverPosition, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// NaN means "no pose yet"; HasLeverPose tests this and the position's x, so a real yaw of zero
    /// still counts as set.
    /// </summary>
    private readonly NetworkVariable<float> _leverYaw = new NetworkVariable<float>(
        float.NaN, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// Server-only list; it is never replicated, so clients learn about contained enemies only
    /// through the zap and announce RPCs.
    /// </summary>
    private readonly List<ContainedSpecimen> _contained = new List<ContainedSpecimen>(4);

    private readonly PestControlZapLedger<EnemyAI> _zaps = new PestControlZapLedger<EnemyAI>();
    /// <summary>
    /// Reused scratch lists cleared before and after each use, so a tick allocates nothing; they
    /// must not be held across frames.
    /// </summary>
    private readonly List<EnemyAI> _zapTargets = new List<EnemyAI>(4);
    private readonly List<PestControlZapDue<EnemyAI>> _zapSteps = new List<PestControlZapDue<EnemyAI>>(4);

    private string _lastCaptureSummary = "none";
    private ulong _dropInitiatorClientId = ulong.MaxValue;
    /// <summary>
    /// Starts at 2 and advances only on non-completing captures, so the first partial capture
    /// publishes index 2, the next 3, and so on.
    /// </summary>
    private int _captureEventIndex = 2;

    internal static PestControlTrapController Instance
    {
        get
        {
            // Walks from the newest registration backwards and skips destroyed entries, so the
            // most recently spawned live trap wins; returns null when none remain.
            for (var index = Active.Count - 1; index >= 0; index--)
            {
                if (Active[index] != null)
                {
                    return Active[index];
                }
            }

            return null;
        }
    }

    internal TrapState State => (TrapState)_state.Value;
    internal float FootprintMeters => _footprint.Value;
    internal int CapturedTotal => _capturedTotal.Value;
    internal int CapturesRequired => _capturesRequired.Value;
    internal bool SpecimenLured => _specimenLured.Value;
    private const float PaceIntervalMinSeconds = 1.2f;
    private const float PaceIntervalMaxSeconds = 2.8f;
    private const float PaceSampleRadiusMeters = 1f;
    internal Vector3 MarkerPosition => transform.position + Vector3.up * 0.15f;
    internal string LastCaptureSummary => _lastCaptureSummary;
    internal PestControlTrapPreview Preview => _preview;

    /// <summary>The console's place, as the server computed it. Clients snap to this.</summary>
    internal Vector3 LeverPosition => _leverPosition.Value;

    internal float LeverYaw => _leverYaw.Value;
    internal bool HasLeverPose => !float.IsNaN(_leverYaw.Value) && !float.IsNaN(_leverPosition.Value.x);

    /// <summary>
    /// Called by the server right after <see cref="NetworkObject.Spawn"/>, before existence
    /// replicates, so the footprint and headroom reach clients in the spawn payload.
    /// </summary>
    internal void ServerPrepare(
        float footprintMeters,
        float ceilingClearanceMeters,
        int capturesRequired,
        Vector3 leverPosition,
        float leverYaw)
    {
        // Values are only staged here because network variables cannot be written before spawn;
        // OnNetworkSpawn copies them in.
        _hasPendingSpawn = true;
        // Footprint is kept within 1.5–6 m, e.g. a request of 8 becomes 6, so capture volume and
        // pen math never see a zero or huge cage.
        _pendingFootprint = Mathf.Clamp(footprintMeters, 1.5f, PestControlTrapPlacer.MaxFootprintMeters);
        // Headroom never drops below the 4.33 m default the variable was registered with, e.g. 3
        // becomes 4.33.
        _pendingCeilingClearance = Mathf.Max(4.33f, ceilingClearanceMeters);
        _pendingCapturesRequired = PestControlCaptureProgress.ClampRequired(capturesRequired);
        _pendingLeverPosition = leverPosition;
        _pendingLeverYaw = leverYaw;
    }

    private bool _hasPendingSpawn;
    private float _pendingFootprint;
    private float _pendingCeilingClearance;
    private int _pendingCapturesRequired;
    private Vector3 _pendingLeverPosition;
    private float _pendingLeverYaw;
    private bool _loggedZapSkipped;
    private PestControlTrapPreview _preview;
    private PestControlTrapSoundRig _sound;

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        // Variables must be written on the server — they start at their registered defaults
        // on a fresh spawn.
        if (IsServer && _hasPendingSpawn)
        {
            // Footprint is written last so a client whose footprint handler fires first already
            // has pose and clearance; EnsureAssembled still waits for both either way.
            _capturesRequired.Value = _pendingCapturesRequired;
            _ceilingClearance.Value = _pendingCeilingClearance;
            _leverPosition.Value = _pendingLeverPosition;
            _leverYaw.Value = _pendingLeverYaw;
            _footprint.Value = _pendingFootprint;
        }

        // Guards against a second spawn of the same object adding a duplicate that Instance would
        // return twice.
        if (!Active.Contains(this))
        {
            Active.Add(this);
        }

        PestControlContract.RegisterTrap(this);

        _footprint.OnValueChanged += OnFootprintChanged;
        _leverPosition.OnValueChanged += OnLeverPositionChanged;
        _leverYaw.OnValueChanged += OnLeverYawChanged;
        _state.OnValueChanged += OnStateChanged;

        // Covers late joiners whose variables already hold final values, where no OnValueChanged
        // fires.
        EnsureAssembled();
    }

    public override void OnNetworkDespawn()
    {
        PestControlContract.UnregisterTrap(this);

        if (IsServer)
        {
            // Drains pending zaps while the network is still up, so a trap despawning mid-beat
            // still kills or removes what it was shocking.
            ServerFinishZaps();
        }

        _contained.Clear();
        _footprint.OnValueChanged -= OnFootprintChanged;
        _leverPosition.OnValueChanged -= OnLeverPositionChanged;
        _leverYaw.OnValueChanged -= OnLeverYawChanged;
        _state.OnValueChanged -= OnStateChanged;
        base.OnNetworkDespawn();
    }

    public override void OnDestroy()
    {
        // Unregisters again because an object can be destroyed without a network despawn; Active
        // removal happens only here, so despawned-but-alive traps still count for Instance.
        PestControlContract.UnregisterTrap(this);
        Active.Remove(this);
        base.OnDestroy();
    }

    private void OnFootprintChanged(float previous, float current)
    {
        EnsureAssembled();
    }

    private void OnLeverPositionChanged(Vector3 previous, Vector3 current)
    {
        EnsureAssembled();
    }

    private void OnLeverYawChanged(float previous, float current)
    {
        EnsureAssembled();
    }

    /// <summary>Spawns the platform/cage/console hierarchy once footprint and pose are both known.</summary>
    private void EnsureAssembled()
    {
        // Footprint and pose replicate as separate values, so either may land first — build
        // only when both are known, and never twice.
        if (_preview != null || _footprint.Value <= 0f || !HasLeverPose)
        {
            return;
        }

        // Build as the spawned object's child and let the hierarchy carry placement: giving
        // the assembly its own position *and* relying on it being a child drifted it by one
        // nesting level per axis, which moved the cage ~5 m after mapping to the shop.
        _preview = PestControlTrapAssembler.Build(
            transform,
            "PestControlTrapAssembly",
            transform.position,
            transform.rotation.eulerAngles.y,
            _footprint.Value,
            _ceilingClearance.Value,
            true,
            _leverPosition.Value,
            _leverYaw.Value);

        // Build can return null; every later use of _preview is null-checked, so a failed build
        // leaves the trap working without visuals.
        if (_preview == null)
        {
            return;
        }

        _preview.LeverPulled = OnLocalLeverPulled;
        _preview.FenceLanded += OnLocalFenceLanded;
        _preview.FenceRaised += OnLocalFenceRaised;
        BuildAudio();
        // Snaps instead of animating so a peer that assembles mid-round shows the cage already
        // down or up without replaying the drop.
        _preview.SnapTo(StateToMotion((TrapState)_state.Value));
        ApplyLeverTip((TrapState)_state.Value);
    }

    /// <summary>Loads the shipped trap sounds the first time a preview exists.</summary>
    private void BuildAudio()
    {
        if (_sound != null)
        {
            return;
        }

        _sound = PestControlTrapSoundRig.Attach(_preview, AudioCarryMeters);
    }

    private const float CaptureBeatSeconds = 1.5f;
    private const float CaptureMarginMeters = 0.35f;
    private const float ContainmentInsetMeters = 0.35f;
    private const float CaptureHeightBelow = 1.5f;
    private const float CaptureHeightAbove = 3.5f;
    private const float SpecimenCheckIntervalSeconds = 0.15f;
    private const float SlamNoiseRange = 22f;
    private const float SlamNoiseLoudness = 0.95f;
    private const float AudioCarryMeters = 45f;
    internal const float RearmSeconds = 10f;

    private float _nextSpecimenCheckAt;

    private void Update()
    {
        if (!IsServer)
        {
            return;
        }

        ServerObserveSpecimenOnPlatform(false);
        ServerTickContainment();
        ServerTickZaps();
    }

    /// <summary>
    /// Runs on the pulling client. The local visitor sees an immediate downward wind-up, a
    /// pending release wind-up, and then the server's confirmed phase for every visitor.
    /// </summary>
    private void OnLocalLeverPulled(PlayerControllerB player)
    {
        var state = (TrapState)_state.Value;
        var pushingDown = state == TrapState.Armed;
        // Cleared first so a pull during a busy window never leaves a stale prediction for the
        // server echo to match.
        _localPullAwaitingEcho = false;
        // Idle and Dropped are the only moments the pre-gesture is physical. During the
        // busy windows _state already reads Dropping/Raising/Rearming, which the server
        // may act on, but _preview still shows the side it left — so animating here would
        // let a second pull borrow the lever's locked offset and jump the handle sideways.
        if (state == TrapState.Armed || state == TrapState.Dropped)
        {
            _preview?.BeginLeverVisual(pushingDown, 0f, PestControlTrapPreview.LeverThrowOrigin.LocalPrediction);
            PestControlLeverPlayerAnimation.Play(player, pushingDown, 0f, _preview);
            _localPullAwaitingEcho = true;
            _localPullDown = pushingDown;
        }

        PullLeverServerRpc();
    }

    private bool _localPullAwaitingEcho;
    private bool _localPullDown;

    [ServerRpc(RequireOwnership = false)]
    internal void PullLeverServerRpc(ServerRpcParams rpcParams = default)
    {
        // Read before ServerHandlePull changes the state, so the animation direction reflects the
        // side the lever was pulled from.
        var currentlyBodyRacked = _state.Value == (byte)TrapState.Armed;
        if (!ServerHandlePull(rpcParams.Receive.SenderClientId))
        {
            return;
        }

        // Server start time lets each client skip the part of the throw it missed: elapsed = now −
        // start, clamped at zero, so 0.2 s of latency starts the animation 0.2 s in.
        var serverStartedAt = NetworkManager != null ? NetworkManager.ServerTime.Time : 0d;
        PlayLeverAnimationClientRpc(rpcParams.Receive.SenderClientId, currentlyBodyRacked, serverStartedAt);
    }

    [ClientRpc]
    private void PlayLeverAnimationClientRpc(ulong playerClientId, bool pushingDown, double serverStartedAt)
    {
        EnsureAssembled();
        var serverNow = NetworkManager != null ? NetworkManager.ServerTime.Time : serverStartedAt;
        var elapsed = Mathf.Max(0f, (float)(serverNow - serverStartedAt));
        var isInitiator = NetworkManager != null && playerClientId == NetworkManager.LocalClientId;
        // Only the pulling client, with a matching direction, treats the RPC as an echo of its
        // prediction; everyone else plays it as a fresh server event.
        var echoesLocalPush = isInitiator && _localPullAwaitingEcho && _localPullDown == pushingDown;
        if (isInitiator)
        {
            _localPullAwaitingEcho = false;
        }

        _preview?.BeginLeverVisual(
            pushingDown,
            elapsed,
            echoesLocalPush
                ? PestControlTrapPreview.LeverThrowOrigin.LocalEcho
                : PestControlTrapPreview.LeverThrowOrigin.Remote);
        PestControlLeverPlayerAnimation.Play(playerClientId, pushingDown, elapsed, _preview);
    }

    /// <summary>
    /// Advances the trap's phase for one lever pull. Armed lowers the cage and records the
    /// winch visitor **at that moment**; Dropped releases whatever
    /// the cage holds and raises it.
    /// </summary>
    internal bool ServerHandlePull(ulong initiatorClientId)
    {
        if (!IsServer)
        {
            return false;
        }

        switch ((TrapState)_state.Value)
        {
            case TrapState.Armed:
                // Forced check so a specimen standing on the platform at the moment of the pull
                // sets the lure flag even if the throttled check has not run yet.
                ServerObserveSpecimenOnPlatform(true);
                // The initiator is fixed at the drop, not the landing, so credit goes to whoever
                // pulled even if they leave before the cage settles.
                _dropInitiatorClientId = initiatorClientId;
                _state.Value = (byte)TrapState.Dropping;
                return true;
            case TrapState.Dropped:
                // Releasing only forgets the contained list; the enemies stay where they are and
                // are neither destroyed nor recounted.
                ServerReleaseContained("lever winch");
                _state.Value = (byte)TrapState.Raising;
                return true;
            // Any pull while Dropping, Raising or Rearming is refused, so the client gets no lever
            // animation for it.
            default:
                return false;
        }
    }

    internal bool ServerRequestDrop()
    {
        if (!IsServer || _state.Value != (byte)TrapState.Armed)
        {
            return false;
        }

        ServerObserveSpecimenOnPlatform(true);
        // MaxValue marks a drop with no player behind it and is passed on as the initiator to the
        // progression events.
        _dropInitiatorClientId = ulong.MaxValue;
        _state.Value = (byte)TrapState.Dropping;
        return true;
    }

    internal bool ServerRequestRaise()
    {
        if (!IsServer || _state.Value != (byte)TrapState.Dropped)
        {
            return false;
        }

        ServerReleaseContained("debug raise");
        _state.Value = (byte)TrapState.Raising;
        return true;
    }

    private void OnStateChanged(byte previous, byte current)
    {
        var state = (TrapState)current;
        EnsureAssembled();
        ApplyLeverTip(state);
        if (_preview == null)
        {
            return;
        }

        switch (state)
        {
            case TrapState.Dropping:
                // Runs on every peer including the host; the host's landing callback then drives
                // the next state, so the server's visual motion is what times the trap.
                _preview.TryDrop(out _);
                break;
            case TrapState.Raising:
                _preview.TryRaise(out _);
                break;
            case TrapState.Dropped:
                if (_preview.State != PestControlTrapPreview.TrapMotionState.Dropped)
                {
                    _preview.SnapTo(PestControlTrapPreview.TrapMotionState.Dropped);
                }

                break;
            case TrapState.Armed:
            case TrapState.Rearming:
                // Raising is left alone so an in-progress raise animation finishes instead of
                // snapping to rest when Rearming arrives.
                if (_preview.State != PestControlTrapPreview.TrapMotionState.Rest
                    && _preview.State != PestControlTrapPreview.TrapMotionState.Raising)
                {
                    _preview.SnapTo(PestControlTrapPreview.TrapMotionState.Rest);
                }

                break;
        }
    }

    private void ApplyLeverTip(TrapState state)
    {
        if (_preview == null)
        {
            return;
        }

        switch (state)
        {
            case TrapState.Armed:
                _preview.SetLeverHoverTip("Drop cage");
                break;
            case TrapState.Dropped:
                _preview.SetLeverHoverTip("Raise cage");
                break;
            default:
                _preview.SetLeverHoverTip("[ Resetting winch... ]", available: false);
                break;
        }
    }

    private static PestControlTrapPreview.TrapMotionState StateToMotion(TrapState state)
    {
        // Dropping maps to Dropped so a late-assembling peer shows the cage already down rather
        // than replaying the fall.
        return state == TrapState.Dropped || state == TrapState.Dropping
            ? PestControlTrapPreview.TrapMotionState.Dropped
            : PestControlTrapPreview.TrapMotionState.Rest;
    }

    private void OnLocalFenceLanded()
    {
        if (!IsServer)
        {
            return;
        }

        // PlayAudibleNoise is NetworkBehaviour.IsServer-gated, so only the host may call it.
        RoundManager.Instance?.PlayAudibleNoise(transform.position, SlamNoiseRange, SlamNoiseLoudness);
        // Dropped is set before the capture coroutine starts so a lever pull can reach the release
        // branch during the capture beat.
        _state.Value = (byte)TrapState.Dropped;
        // Restarting the routine discards an earlier beat still waiting, so only one capture
        // resolution runs per landing.
        if (_captureRoutine != null)
        {
            StopCoroutine(_captureRoutine);
        }

        _captureRoutine = StartCoroutine(ServerResolveCapture());
    }

    private void OnLocalFenceRaised()
    {
        if (!IsServer)
        {
            return;
        }

        _state.Value = (byte)TrapState.Rearming;
        if (_rearmRoutine != null)
        {
            StopCoroutine(_rearmRoutine);
        }

        _rearmRoutine = StartCoroutine(ServerRearm());
    }

    private IEnumerator ServerRearm()
    {
        yield return new WaitForSeconds(RearmSeconds);
        // Only advances if nothing moved the state during the wait, so a stale timer cannot re-arm
        // a trap already in another phase.
        if (IsServer && _state.Value == (byte)TrapState.Rearming)
        {
            _state.Value = (byte)TrapState.Armed;
        }

        _rearmRoutine = null;
    }

    /// <summary>
    /// Holds the enemies inside the volume long enough for the cage, light, slam, and bell to
    /// read as one event — then credits them and hands them to the zap cycle.
    /// </summary>
    private IEnumerator ServerResolveCapture()
    {
        var captured = new List<EnemyAI>(4);
        CollectCapturedEnemies(captured);

        // An empty drop counts nothing and hands nothing to the zap cycle.
        if (captured.Count == 0)
        {
            _captureRoutine = null;
            yield break;
        }

        for (var index = 0; index < captured.Count; index++)
        {
            Contain(captured[index]);
            PlayEnemyThrash(captured[index]);
        }

        yield return new WaitForSeconds(CaptureBeatSeconds);

        // A specimen can die during the containment beat after being corralled. A dead
        // body is not a capture, so it is not counted.
        if (PestControlZapLedger<EnemyAI>.KeepCredited(captured, CreditedEnemy) == 0)
        {
            _captureRoutine = null;
            yield break;
        }

        var creditedNames = new List<string>(captured.Count);
        for (var index = 0; index < captured.Count; index++)
        {
            creditedNames.Add(ResolveEnemyName(captured[index]));
        }

        var previousTotal = _capturedTotal.Value;
        _capturedTotal.Value += creditedNames.Count;
        var nextTotal = _capturedTotal.Value;
        // Re-clamped at use so a requirement of zero from an unprepared spawn cannot make every
        // capture read as completion.
        var required = PestControlCaptureProgress.ClampRequired(_capturesRequired.Value);
        var summary = BuildCaptureSummary(creditedNames);
        // Classification compares before and after, e.g. required 3 going from 2 to 4 completes
        // once; later captures past the goal depend on Classify.
        var captureClass = PestControlCaptureProgress.Classify(previousTotal, nextTotal, required);
        if (captureClass == PestControlCaptureProgress.CaptureEvent.Completed)
        {
            ContractProgressionEvents.PublishPestControlCompleted(nextTotal, "containment cage", _dropInitiatorClientId);
        }
        else
        {
            ContractProgressionEvents.PublishPestControlCapture(_captureEventIndex, nextTotal, "containment cage", _dropInitiatorClientId);
            _captureEventIndex++;
        }

        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.PestControl] PEST_CAPTURE count={creditedNames.Count} total={nextTotal}/{required} "
            + $"event={captureClass} {summary} (contained, alive)");

        AnnounceCaptureClientRpc(summary);
        ServerBeginZaps(captured);
        _captureRoutine = null;
    }

    private Coroutine _rearmRoutine;
    private Coroutine _captureRoutine;

    private void Contain(EnemyAI enemy)
    {
        // Enemies already being zapped or already contained are skipped, so a second landing
        // cannot double-track one creature.
        if (enemy == null || _zaps.IsZapping(enemy) || IndexOfContained(enemy) >= 0)
        {
            return;
        }

        _contained.Add(new ContainedSpecimen { Enemy = enemy, NextPaceAt = 0f });
    }


    private int IndexOfContained(EnemyAI enemy)
    {
        for (var index = 0; index < _contained.Count; index++)
        {
            if (_contained[index].Enemy == enemy)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Keeps a captured enemy pacing a small pen inside the cage instead of leaving it
    /// standing still. The enemy is clamped inside a square inset from the
    /// cage footprint, so it cannot drift out of the cylinder. While it still has a live
    /// target it is not paced, so the cage never fights a chase in progress.
    /// </summary>
    private void ServerTickContainment()
    {
        if (_contained.Count == 0)
        {
            return;
        }

        // The 0.3 m trim and 0.35 m inset make the pen smaller than the footprint: a 3 m cage
        // gives half = 2.7 × 0.5 − 0.35 = 1.0 m, never under 0.1 m.
        var bounds = Mathf.Max(0f, _footprint.Value - 0.3f);
        var half = Mathf.Max(0.1f, bounds * 0.5f - ContainmentInsetMeters);

        // Iterates backwards because gone enemies are removed in place.
        for (var index = _contained.Count - 1; index >= 0; index--)
        {
            var entry = _contained[index];
            var enemy = entry.Enemy;
            if (enemy == null || enemy.isEnemyDead || enemy.NetworkObject == null || !enemy.NetworkObject.IsSpawned)
            {
                _contained.RemoveAt(index);
                continue;
            }

            var local = transform.InverseTransformPoint(enemy.transform.position);
            var x = Mathf.Clamp(local.x, -half, half);
            var z = Mathf.Clamp(local.z, -half, half);
            // Height is clamped to the floor and the 3.5 m top, so a creature cannot sink below
            // the platform or climb out.
            var y = Mathf.Clamp(local.y, 0f, CaptureHeightAbove);
            // Moves only when a clamp changed something, so an enemy already in the pen is not
            // warped every frame.
            if (!Mathf.Approximately(x, local.x) || !Mathf.Approximately(z, local.z) || !Mathf.Approximately(y, local.y))
            {
                MoveEnemyTo(enemy, transform.TransformPoint(new Vector3(x, y, z)));
            }

            ServerPaceSpecimen(entry, half);
        }
    }

    /// <summary>
    /// Gives one contained specimen its slow trapped loop: a small pick of a new point
    /// inside the pen, set directly as the agent's destination. Skipped when the enemy is
    /// busy or already chasing a live player, so capture never fights normal AI.
    /// </summary>
    private void ServerPaceSpecimen(ContainedSpecimen entry, float half)
    {
        var enemy = entry.Enemy;
        if (Time.time < entry.NextPaceAt)
        {
            return;
        }

        // The next pace time is set before the skip checks, so a stunned or chasing enemy retries
        // only after 1.2–2.8 s.
        entry.NextPaceAt = Time.time + Random.Range(PaceIntervalMinSeconds, PaceIntervalMaxSeconds);
        if (enemy.inSpecialAnimation || enemy.stunNormalizedTimer > 0f)
        {
            return;
        }

        if (enemy.movingTowardsTargetPlayer && enemy.targetPlayer != null && !enemy.targetPlayer.isPlayerDead)
        {
            return;
        }

        var agent = enemy.agent;
        if (agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return;
        }

        var destination = transform.TransformPoint(new Vector3(
            Random.Range(-half, half),
            0f,
            Random.Range(-half, half)));

        // Falls back to the raw point when no navmesh lies within 1 m; the clamp in
        // ServerTickContainment keeps it in the pen anyway.
        if (NavMesh.SamplePosition(destination, out var sampled, PaceSampleRadiusMeters, NavMesh.AllAreas))
        {
            destination = sampled.position;
        }

        enemy.movingTowardsTargetPlayer = false;
        enemy.moveTowardsDestination = true;
        enemy.destination = destination;
        agent.SetDestination(destination);
    }


    private static void MoveEnemyTo(EnemyAI enemy, Vector3 position)
    {
        var agent = enemy.agent;
        // Warp is preferred so the agent's internal position stays in sync; the raw transform
        // write is the fallback for off-mesh or disabled agents.
        if (agent != null && agent.enabled && agent.isOnNavMesh && agent.Warp(position))
        {
            return;
        }

        enemy.transform.position = position;
    }

    private void ServerReleaseContained(string reason)
    {
        if (_contained.Count == 0)
        {
            return;
        }

        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.PestControl] PEST_RELEASE count={_contained.Count} reason={reason}");
        _contained.Clear();
    }

    private void ServerBeginZaps(List<EnemyAI> credited)
    {
        _zapTargets.Clear();
        // Hand over only this beat's credited names. The trap's carry-over list also
        // holds companions co-captured on earlier beats.
        PestControlZapLedger<EnemyAI>.CollectZapTargets(_contained, ContainedEnemy, credited, _zapTargets);
        // Keeps zap targets separate from later beats, since _contained can still hold specimens
        // from earlier captures.
        var now = Time.time;
        for (var index = 0; index < _zapTargets.Count; index++)
        {
            var enemy = _zapTargets[index];
            var gone = IsZapTargetGone(enemy) || enemy.isEnemyDead;
            var canDie = !gone && enemy.enemyType != null && enemy.enemyType.canDie;
            // The 2.4 s duration recorded in the ledger is also what clients stun for, so server
            // removal and client effect end together.
            if (_zaps.TryBegin(enemy, gone, canDie, now, PestControlZapTimeline.ZapDurationSeconds, out var removal))
            {
                HaltNavigation(enemy);
                PlayZapClientRpc(
                    new NetworkObjectReference(enemy.NetworkObject),
                    PestControlZapTimeline.ZapDurationSeconds);
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.PestControl] PEST_ZAP begin enemy={ResolveEnemyName(enemy)} id={enemy.NetworkObjectId} "
                    + $"removal={removal} duration={2.4f:0.0#}");
            }
        }

        _zapTargets.Clear();
    }

    /// <summary>
    /// Cancels the specimen's path control for the zap beat. The slam or debug raise often
    /// lands the same tick as a third-party intent set, so both server motion flags are
    /// set to false and the agent is stopped — not left wherever the AI last pointed it.
    /// </summary>
    private static void HaltNavigation(EnemyAI enemy)
    {
        enemy.moveTowardsDestination = false;
        enemy.movingTowardsTargetPlayer = false;

        var agent = enemy.agent;
        if (agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return;
        }

        agent.ResetPath();
        agent.isStopped = true;
    }

    private void ServerTickZaps()
    {
        if (_zaps.Count == 0)
        {
            return;
        }

        _zapSteps.Clear();
        _zaps.CollectDue(Time.time, ZapTargetGone, _zapSteps);
        for (var index = 0; index < _zapSteps.Count; index++)
        {
            ServerApplyZapStep(_zapSteps[index]);
        }

        _zapSteps.Clear();
    }

    private void ServerFinishZaps()
    {
        if (_zaps.Count == 0)
        {
            return;
        }

        // Steps are applied only while the network is running; during shutdown the ledger is just
        // cleared, since despawns and kill RPCs would not go out.
        var manager = NetworkManager;
        if (manager != null && manager.IsListening && !manager.ShutdownInProgress)
        {
            _zapSteps.Clear();
            _zaps.DrainAll(ZapTargetGone, _zapSteps);
            for (var index = 0; index < _zapSteps.Count; index++)
            {
                ServerApplyZapStep(_zapSteps[index]);
            }

            _zapSteps.Clear();
        }

        _zaps.Clear();
    }

    private static void ServerApplyZapStep(PestControlZapDue<EnemyAI> step)
    {
        var enemy = step.Enemy;
        var action = step.Action;
        // Rechecked at apply time because the enemy may have despawned after the ledger decided
        // the step.
        if (action != PestControlZapAction.Gone && IsZapTargetGone(enemy))
        {
            action = PestControlZapAction.Gone;
        }

        var name = ResolveEnemyName(enemy);
        // A failure on one enemy is logged and skipped so the rest of the due steps in this tick
        // still run.
        try
        {
            switch (action)
            {
                case PestControlZapAction.Kill:
                    if (!enemy.isEnemyDead)
                    {
                        enemy.KillEnemyClientRpc(destroy: false);
                    }

                    break;
                case PestControlZapAction.Despawn:
                    if (step.Removal == PestControlZapRemoval.Kill)
                    {
                        enemy.NetworkObject.Despawn();
                    }
                    else
                    {
                        ServerDespawnUndying(enemy);
                    }

                    break;
            }
        }
        catch (System.Exception error)
        {
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.PestControl] PEST_ZAP {action} failed for {name}: {error.Message}");
            return;
        }

        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.PestControl] PEST_ZAP end enemy={name} action={action}");
    }

    /// <summary>
    /// Removes a scrap enemy without awarding player death score, bestiary kill credit,
    /// or an enemy-death sound. Third-party creatures whose vanilla despawn counts as a
    /// death reach this path instead of DespawnEnemyOnServer / KillEnemy.
    /// </summary>
    private static void ServerDespawnUndying(EnemyAI enemy)
    {
        // Same symmetry tag LethalSim uses for sim-owned scrap — keeps MonitorBodies out.
        enemy.removedPowerLevel = true;
        var roundManager = RoundManager.Instance;
        if (roundManager != null && enemy.enemyType != null)
        {
            roundManager.DespawnEnemyOnServer(enemy.NetworkObject);
        }
        else
        {
            enemy.NetworkObject.Despawn();
        }
    }

    private static bool IsZapTargetGone(EnemyAI enemy)
    {
        return enemy == null || enemy.NetworkObject == null || !enemy.NetworkObject.IsSpawned;
    }

    // A companion that fell mid containment beat is no longer this contract's to count.
    private static bool IsCreditedEnemy(EnemyAI enemy)
    {
        return enemy != null && !enemy.isEnemyDead;
    }

    /// <summary>
    /// Drives the local visual/audible zap beat from the server's recorded duration
    /// instead of the third-party mod owning a UnityEvent. Vanilla stun
    /// animator parameters are applied for every enemy; Bundy additionally drives its
    /// release-cancelable capture driver directly.
    /// </summary>
    [ClientRpc]
    private void PlayZapClientRpc(NetworkObjectReference enemyRef, float durationSeconds)
    {
        // NetworkObject cannot serialize enemy.stunNormalizedTimer, so stun the vanilla way:
        // vanilla zap audio, vanilla timer, vanilla creature audio release.
        EnsureAssembled();
        // The enemy may already be despawned on this peer by the time the RPC arrives; the zap is
        // then dropped quietly.
        if (!enemyRef.TryGet(out var networkObject) || networkObject == null)
        {
            return;
        }

        var enemy = networkObject.GetComponent<EnemyAI>();
        if (enemy == null)
        {
            return;
        }

        // Own the zap early: a lifecycle shift can land in the same beat
        // as capture, and only the capture claim may cancel or release this stun.
        if (enemy is BundyAIBase bundy)
        {
            bundy.BeginPestControlCapture();
        }

        // Stunning is skipped without an enemy type because the stun reads that data.
        if (enemy.enemyType != null)
        {
            enemy.SetEnemyStunned(true, durationSeconds);
        }

        if (_preview != null)
        {
            _preview.PlayZap(enemy.transform, durationSeconds);
        }
        else if (!_loggedZapSkipped)
        {
            // A client that never assembled gets the cage and the zap beat invisibly. Name
            // the prerequisite once, so this failure class cannot recur silently.
            _loggedZapSkipped = true;
            ContractsBootstrap.Log?.LogWarning(
                "[MoonContracts.PestControl] PEST_ZAP_FX skipped: trap not assembled on this peer "
                + $"(footprint={_footprint.Value:0.00} leverPose={(HasLeverPose ? "set" : "missing")})");
        }
    }

    private void CollectCapturedEnemies(List<EnemyAI> results)
    {
        var enemies = RoundManager.Instance?.SpawnedEnemies;
        if (enemies == null)
        {
            return;
        }

        for (var index = 0; index < enemies.Count; index++)
        {
            var enemy = enemies[index];
            // Enemies already in a zap are excluded so a second drop cannot count the same
            // creature twice.
            if (enemy == null || enemy.isEnemyDead || _zaps.IsZapping(enemy))
            {
                continue;
            }

            if (!IsEnemyInsideCaptureVolume(enemy))
            {
                continue;
            }

            results.Add(enemy);
        }

        // A capture also sets the lure flag, so it stays true even if the throttled platform check
        // never saw the enemy.
        if (results.Count > 0)
        {
            _specimenLured.Value = true;
        }
    }

    private void ServerObserveSpecimenOnPlatform(bool force)
    {
        if (!IsServer || _specimenLured.Value || _footprint.Value <= 0f)
        {
            return;
        }

        // Unscaled time so the 0.15 s throttle still runs while game time is slowed or paused.
        if (!force && Time.unscaledTime < _nextSpecimenCheckAt)
        {
            return;
        }

        _nextSpecimenCheckAt = Time.unscaledTime + SpecimenCheckIntervalSeconds;
        var enemies = RoundManager.Instance?.SpawnedEnemies;
        if (enemies == null)
        {
            return;
        }

        for (var index = 0; index < enemies.Count; index++)
        {
            var enemy = enemies[index];
            if (enemy == null || enemy.isEnemyDead)
            {
                continue;
            }

            if (!IsEnemyInsideCaptureVolume(enemy))
            {
                continue;
            }

            _specimenLured.Value = true;
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.PestControl] Specimen reached trap platform ({ResolveEnemyName(enemy)}).");
            return;
        }
    }

    private bool IsEnemyInsideCaptureVolume(EnemyAI enemy)
    {
        if (enemy == null)
        {
            return false;
        }

        // The capture volume is wider than the pen: a 3 m cage gives half = 1.35 + 0.35 = 1.7 m,
        // and height spans 1.5 m below to 3.5 m above.
        var half = Mathf.Max(0f, _footprint.Value - 0.3f) * 0.5f + CaptureMarginMeters;
        var local = transform.InverseTransformPoint(enemy.transform.position);
        return Mathf.Abs(local.x) <= half
            && Mathf.Abs(local.z) <= half
            && local.y >= -CaptureHeightBelow
            && local.y <= CaptureHeightAbove;
    }

    private static void PlayEnemyThrash(EnemyAI enemy)
    {
        if (enemy == null)
        {
            return;
        }

        var source = enemy.creatureVoice != null ? enemy.creatureVoice : enemy.creatureSFX;
        if (source == null || enemy.enemyType == null)
        {
            return;
        }

        var clips = enemy.enemyType.audioClips;
        if (clips == null || clips.Length == 0)
        {
            return;
        }

        var clip = clips[Random.Range(0, clips.Length)];
        if (clip != null)
        {
            source.PlayOneShot(clip);
        }
    }

    private static string ResolveEnemyName(EnemyAI enemy)
    {
        if (enemy == null)
        {
            return "unknown";
        }

        if (enemy.enemyType != null && !string.IsNullOrWhiteSpace(enemy.enemyType.enemyName))
        {
            return enemy.enemyType.enemyName;
        }

        return enemy.gameObject.name;
    }

    private static string BuildCaptureSummary(List<string> names)
    {
        var counts = new Dictionary<string, int>(names.Count);
        for (var index = 0; index < names.Count; index++)
        {
            counts.TryGetValue(names[index], out var existing);
            counts[names[index]] = existing + 1;
        }

        var builder = new System.Text.StringBuilder();
        foreach (var entry in counts)
        {
            if (builder.Length > 0)
            {
                builder.Append(", ");
            }

            // Grouped per name, e.g. two of one type and one of another read "A x2, B x1" in
            // first-seen order.
            builder.Append(entry.Key).Append(" x").Append(entry.Value);
        }

        return builder.ToString();
    }

    [ClientRpc]
    private void AnnounceCaptureClientRpc(string summary)
    {
        // Empty summaries show "none" so the last-capture text is never blank.
        _lastCaptureSummary = string.IsNullOrEmpty(summary) ? "none" : summary;
    }

    private sealed class ContainedSpecimen
    {
        public EnemyAI Enemy;
        public float NextPaceAt;
    }

    internal enum TrapState : byte
    {
        Armed = 0,
        Dropping = 1,
        Dropped = 2,
        Raising = 3,
        Rearming = 4,
    }
}
