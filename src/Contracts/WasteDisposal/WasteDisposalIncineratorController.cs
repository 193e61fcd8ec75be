/*
 * Runs one incinerator whose cycle lives in network variables that only the server writes and
 * every peer reads. Players act through the rig's triggers. The rig raises events that BuildRig
 * routes to server RPCs, and each RPC calls a matching server method that first checks the current
 * state, so a request made in the wrong state is dropped. The server's Update runs the burn
 * countdown and the malfunction timer, and on completion it records the burn and spawns the ingot.
 * A change to the state, door, staged value or required value re-poses the rig, and every peer
 * also ticks the rig each frame with the timers.
 */
using GameNetcodeStuff;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.ContractList;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Contracts.WasteDisposal;

/// <summary>
/// The Waste Disposal incinerator. The server owns the cycle: scrap is placed through the open
/// feed door and its value staged; with the door shut and the requirement met a burn starts,
/// lasting the staged value times the configured rate; periodic malfunctions stop it until a
/// player holds the repair; the finished burn fuses everything into one slag ingot worth the
/// burned value. Every peer builds the visual model and poses it from the replicated state
/// through the rig, whose inputs come back here as server requests.
/// </summary>
internal sealed class WasteDisposalIncineratorController : NetworkBehaviour
{
    /// <summary>
    /// Stored as a byte in _state. Loading goes to Burning on start. Burning and Paused swap
    /// through stop and start. Burning goes to Malfunctioned on the timer and back on repair, and
    /// to Complete when the time runs out. Empty is only the value before ServerInitialize. No
    /// method in this class leaves Complete.
    /// </summary>
    internal enum IncineratorState : byte
    {
        Empty,
        Loading,
        Burning,
        Paused,
        Malfunctioned,
        Complete
    }

    /// <summary>
    /// Used when no balance config is loaded, both for RepairHoldSeconds and for the repair
    /// trigger's hold time.
    /// </summary>
    private const float DefaultRepairHoldSeconds = 4f;

    /// <summary>
    /// The server writes all of these and clients only read them, which is the default write
    /// permission of a NetworkVariable.
    /// </summary>
    private readonly NetworkVariable<byte> _state = new NetworkVariable<byte>((byte)IncineratorState.Empty);
    private readonly NetworkVariable<bool> _doorOpen = new NetworkVariable<bool>(false);
    /// <summary>
    /// The running total of the values of the scrap placed. It only grows, and only while Loading.
    /// </summary>
    private readonly NetworkVariable<int> _stagedValue = new NetworkVariable<int>(0);
    /// <summary>
    /// Set once in ServerInitialize and, after that, at least 1.
    /// </summary>
    private readonly NetworkVariable<int> _requiredValue = new NetworkVariable<int>(0);
    private readonly NetworkVariable<int> _moonScrapValue = new NetworkVariable<int>(0);
    private readonly NetworkVariable<int> _burnedValue = new NetworkVariable<int>(0);
    private readonly NetworkVariable<float> _targetPercent = new NetworkVariable<float>(0f);
    /// <summary>
    /// Recomputed on each placement and again when a burn starts.
    /// </summary>
    private readonly NetworkVariable<float> _cycleDuration = new NetworkVariable<float>(0f);
    /// <summary>
    /// Counts down only while Burning, because TickServer returns early in any other state. It
    /// therefore holds its value through Paused and Malfunctioned.
    /// </summary>
    private readonly NetworkVariable<float> _remainingSeconds = new NetworkVariable<float>(0f);

    /// <summary>
    /// Built on every peer at spawn. It is null before OnNetworkSpawn and after OnDestroy, which is
    /// why every use goes through ?.
    /// </summary>
    private WasteDisposalIncineratorRig _rig;
    /// <summary>
    /// Both come from the model bindings and stay null for the plain block. MarkerPosition and
    /// CompleteServer then fall back to offsets from this transform.
    /// </summary>
    private Transform _cctvMarker;
    private Transform _ashDoor;
    /// <summary>
    /// A server-side countdown to the next malfunction. It is re-armed when a burn starts and after
    /// each repair, but not on resume from Paused, so a pause keeps whatever time was left.
    /// </summary>
    private float _malfunctionIn;
    private int _repairs;
    /// <summary>
    /// Only its parity is sent, so the placement cue alternates between two variants.
    /// </summary>
    private int _placedCount;
    /// <summary>
    /// Set by a successful start and by each accepted placement. The completion event credits this
    /// client.
    /// </summary>
    private ulong _lastOperatorClientId;
    /// <summary>
    /// OnNetworkDespawn and OnDestroy both call Unregister, and this flag makes the second call do
    /// nothing.
    /// </summary>
    private bool _registered;

    internal IncineratorState State => (IncineratorState)_state.Value;
    internal bool IsComplete => State == IncineratorState.Complete;
    internal int StagedValue => _stagedValue.Value;
    internal int RequiredValue => _requiredValue.Value;
    internal int MoonScrapValue => _moonScrapValue.Value;
    internal int BurnedValue => _burnedValue.Value;
    internal float TargetPercent => _targetPercent.Value;

    /// <summary>Where the CCTV marker sits: the model's marker socket, else above the chamber.</summary>
    internal Vector3 MarkerPosition => _cctvMarker != null ? _cctvMarker.position : transform.position + Vector3.up * 1.5f;

    /// <summary>The value to burn: targetPercent of the moon's scrap, at least 1.</summary>
    internal static int CalculateRequiredValue(int moonScrapValue, float targetPercent)
    {
        // Both inputs are clamped at zero before multiplying, and the result is rounded up.
        // Example: 1200 scrap at 25% gives 300. 1001 at 10% gives 100.1, which rounds up to 101. A
        // moon with no scrap gives 0, which the outer Max lifts to 1.
        return Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(0, moonScrapValue) * Mathf.Max(0f, targetPercent) / 100f));
    }

    /// <summary>
    /// Held scrap with a value can be burned; protected items (the slag ingot) cannot.
    /// </summary>
    internal static bool IsEligibleHeldScrap(GrabbableObject item)
    {
        // The same test runs on the client in OnPlaceRequested before sending, and again on the
        // server in PlaceServer.
        return item != null
            && item.itemProperties != null
            && item.itemProperties.isScrap
            && item.scrapValue > 0
            && item.GetComponent<WasteDisposalItemProtection>() == null;
    }

    /// <summary>Server: sizes the cycle for this moon and opens for loading.</summary>
    internal void ServerInitialize(int moonScrapValue, float targetPercent)
    {
        // Only the server may write the variables, so a client call does nothing.
        if (!IsServer)
        {
            return;
        }

        _moonScrapValue.Value = Mathf.Max(0, moonScrapValue);
        _targetPercent.Value = targetPercent;
        // The raw value is passed on, and CalculateRequiredValue does its own clamping.
        _requiredValue.Value = CalculateRequiredValue(moonScrapValue, targetPercent);
        _state.Value = (byte)IncineratorState.Loading;
        // Nothing is staged yet, so the first estimate is sized from the requirement alone.
        UpdateEstimate();
    }

    public override void OnNetworkSpawn()
    {
        // Built before the handlers are subscribed and before ApplyRigState runs, so the first
        // pose has a rig to land on.
        BuildRig();
        // _cycleDuration and _remainingSeconds get no handler. The per-frame rig Tick in Update
        // carries them instead.
        _state.OnValueChanged += HandleByteChanged;
        _doorOpen.OnValueChanged += HandleBoolChanged;
        _stagedValue.OnValueChanged += HandleIntChanged;
        _requiredValue.OnValueChanged += HandleIntChanged;
        // Registration happens on every peer, not only the server.
        WasteDisposalContract.RegisterIncinerator(this);
        _registered = true;
        // Poses the rig once from the values already present at spawn, instead of waiting for the
        // first change.
        ApplyRigState();
    }

    public override void OnNetworkDespawn()
    {
        _state.OnValueChanged -= HandleByteChanged;
        _doorOpen.OnValueChanged -= HandleBoolChanged;
        _stagedValue.OnValueChanged -= HandleIntChanged;
        _requiredValue.OnValueChanged -= HandleIntChanged;
        Unregister();
    }

    public override void OnDestroy()
    {
        Unregister();
        // Disposing the rig here, after Unregister, covers a destroy that comes without a despawn.
        _rig?.Dispose();
        _rig = null;
        base.OnDestroy();
    }

    private void Update()
    {
        // Only the server advances the cycle. Clients see it through the replicated timers.
        if (IsServer)
        {
            TickServer(Time.deltaTime);
        }

        // Unlike ApplyRigState, this call also passes TargetPercent and runs every frame, so the
        // timers animate smoothly between state changes.
        _rig?.Tick(State, _doorOpen.Value, StagedValue, RequiredValue, TargetPercent,
            _cycleDuration.Value, _remainingSeconds.Value, RepairHoldSeconds);
    }

    /// <summary>
    /// Read on every use, so a change to the config applies to the next frame and the next trigger.
    /// </summary>
    private static float RepairHoldSeconds =>
        ContractsBootstrap.WasteDisposalBalance?.RepairHoldSeconds.Value ?? DefaultRepairHoldSeconds;

    // ---------------------------------------------------------------------
    // Server cycle.
    // ---------------------------------------------------------------------

    private void TickServer(float dt)
    {
        if (State != IncineratorState.Burning)
        {
            return;
        }

        // Clamped at zero. Example: with 0.3 s left and a 0.5 s frame, remaining becomes 0 and the
        // burn completes on this frame.
        float remaining = Mathf.Max(0f, _remainingSeconds.Value - dt);
        _remainingSeconds.Value = remaining;
        // Completion is checked before the malfunction timer, so a burn that ends on this frame
        // never malfunctions on it.
        if (remaining <= 0f)
        {
            CompleteServer();
            return;
        }

        _malfunctionIn -= dt;
        if (_malfunctionIn <= 0f)
        {
            // The remaining time stays where it is. Only RepairServer leads back to Burning,
            // because StartServer ignores this state.
            _state.Value = (byte)IncineratorState.Malfunctioned;
            // Random.Range with ints excludes the upper bound, so the burst index is 0 or 1.
            EmberBurstClientRpc(Random.Range(0, 2), 1f);
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.WasteDisposal] Incinerator malfunctioned with {remaining:0.0}s left.");
        }
    }

    private void StartServer(ulong clientId)
    {
        switch (State)
        {
            // A resume keeps both the remaining time and the malfunction countdown.
            case IncineratorState.Paused:
                _state.Value = (byte)IncineratorState.Burning;
                break;
            case IncineratorState.Loading:
                // The door must be shut and the requirement met. RequiredValue is 0 only before
                // ServerInitialize has run.
                if (_doorOpen.Value || StagedValue < RequiredValue || RequiredValue <= 0)
                {
                    return;
                }

                // Without the ingot a burn would consume the scrap for nothing, so it never starts.
                if (!ContractSlagIngotItemRegistry.EnsureRegistered())
                {
                    ContractsBootstrap.Log?.LogWarning("[MoonContracts.WasteDisposal] Burn refused: the slag ingot is unavailable.");
                    return;
                }

                // Re-sized at start, from the larger of the staged and required values, so scrap
                // placed beyond the requirement lengthens the burn.
                UpdateEstimate();
                _remainingSeconds.Value = _cycleDuration.Value;
                ScheduleMalfunction();
                _state.Value = (byte)IncineratorState.Burning;
                break;
            default:
                return;
        }

        // Reached only by a resume or a fresh start, so a refused request neither credits the
        // operator nor pulses the button.
        _lastOperatorClientId = clientId;
        PulseButtonClientRpc(true);
    }

    private void StopServer()
    {
        if (State != IncineratorState.Burning)
        {
            return;
        }

        // Stopping keeps both timers where they are, and a later start resumes from them.
        _state.Value = (byte)IncineratorState.Paused;
        PulseButtonClientRpc(false);
    }

    private void ToggleDoorServer()
    {
        // The feed door only moves while Loading.
        if (State == IncineratorState.Loading)
        {
            _doorOpen.Value = !_doorOpen.Value;
        }
    }

    private void RepairServer(ulong clientId)
    {
        if (State != IncineratorState.Malfunctioned)
        {
            return;
        }

        _repairs++;
        // Re-arms the next malfunction but adds no burn time.
        ScheduleMalfunction();
        _state.Value = (byte)IncineratorState.Burning;
        ContractProgressionEvents.PublishWasteDisposalRepaired(_repairs, "incinerator", clientId);
    }

    private void PlaceServer(GrabbableObject item, ulong clientId)
    {
        // Only the sender's own held scrap counts.
        if (State != IncineratorState.Loading || !_doorOpen.Value || !IsEligibleHeldScrap(item)
            || item.playerHeldBy == null || item.playerHeldBy.actualClientId != clientId)
        {
            return;
        }

        // Example: with 200 staged, placing a piece worth 85 makes the total 285 and lengthens the
        // estimate.
        _stagedValue.Value += item.scrapValue;
        _lastOperatorClientId = clientId;
        UpdateEstimate();
        // Post-increment, so the indices sent are 0, 1, 0, 1 and so on.
        ItemPlacedClientRpc(_placedCount++ % 2);
    }

    private void CompleteServer()
    {
        // The burned value is everything staged, which can be more than the requirement.
        _burnedValue.Value = StagedValue;
        _remainingSeconds.Value = 0f;
        _doorOpen.Value = false;
        _state.Value = (byte)IncineratorState.Complete;
        // The drop point is the ash door, or 1.1 m in front of the chamber when the model has
        // none, lifted 0.2 m in either case.
        Vector3 drop = (_ashDoor != null ? _ashDoor.position : transform.position + transform.forward * 1.1f) + Vector3.up * 0.2f;
        ContractSlagIngotItemRegistry.TrySpawnServer(drop, BurnedValue);
        WasteDisposalContract.RecordSuccessfulBurn(BurnedValue);
        // Credits the client who last started the burn or placed scrap.
        ContractProgressionEvents.PublishWasteDisposalCompleted(1, "incinerator", _lastOperatorClientId);
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.WasteDisposal] Burn complete: ${BurnedValue} fused into slag.");
    }

    private void UpdateEstimate()
    {
        float rate = ContractsBootstrap.WasteDisposalBalance?.BurnSecondsPerScrapValue.Value
            ?? WasteDisposalIncineratorRules.DefaultBurnSecondsPerScrapValue;
        // Example: with 0 staged and a requirement of 300, the estimate is sized for 300. After
        // 350 is staged it is sized for 350.
        _cycleDuration.Value = WasteDisposalIncineratorRules.CalculateBurnDurationSeconds(Mathf.Max(StagedValue, RequiredValue), rate);
    }

    private void ScheduleMalfunction()
    {
        float min = ContractsBootstrap.WasteDisposalBalance?.MalfunctionIntervalMinSeconds.Value ?? 24f;
        float max = ContractsBootstrap.WasteDisposalBalance?.MalfunctionIntervalMaxSeconds.Value ?? 48f;
        // Min and Max make swapped config values work. A configured minimum of 48 and maximum of
        // 24 still draws between 24 and 48 seconds.
        _malfunctionIn = Random.Range(Mathf.Min(min, max), Mathf.Max(min, max));
    }

    // ---------------------------------------------------------------------
    // Requests from the rig, and presentation cues.
    // ---------------------------------------------------------------------

    [ServerRpc(RequireOwnership = false)]
    private void RequestStartServerRpc(ServerRpcParams rpcParams = default) => StartServer(rpcParams.Receive.SenderClientId);

    /// <summary>
    /// RequireOwnership is off so any player can press the controls. Start, repair and place take
    /// the sender from rpcParams, while stop and door do not use it.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void RequestStopServerRpc() => StopServer();

    [ServerRpc(RequireOwnership = false)]
    private void RequestDoorServerRpc() => ToggleDoorServer();

    [ServerRpc(RequireOwnership = false)]
    private void RequestRepairServerRpc(ServerRpcParams rpcParams = default) => RepairServer(rpcParams.Receive.SenderClientId);

    [ServerRpc(RequireOwnership = false)]
    private void RequestPlaceServerRpc(NetworkObjectReference itemReference, ServerRpcParams rpcParams = default)
    {
        // A reference that no longer resolves, for example because the object has despawned, drops
        // the request.
        if (itemReference.TryGet(out NetworkObject itemObject))
        {
            // GetComponent may return null, and IsEligibleHeldScrap rejects null.
            PlaceServer(itemObject.GetComponent<GrabbableObject>(), rpcParams.Receive.SenderClientId);
        }
    }

    /// <summary>
    /// Runs on every client, including the host, so each rig plays the button cue.
    /// </summary>
    [ClientRpc]
    private void PulseButtonClientRpc(bool start)
    {
        if (start)
        {
            _rig?.PulseStartButton();
        }
        else
        {
            _rig?.PulseStopButton();
        }
    }

    [ClientRpc]
    private void ItemPlacedClientRpc(int index) => _rig?.PlayItemPlaced(index);

    [ClientRpc]
    private void EmberBurstClientRpc(int index, float intensity) => _rig?.PlayEmberBurst(index, intensity);

    /// <summary>
    /// The local player hands the held scrap to the server and lets go of it; the server stages
    /// its value while the item is still there.
    /// </summary>
    private void OnPlaceRequested(PlayerControllerB player)
    {
        GrabbableObject held = player != null ? player.currentlyHeldObjectServer : null;
        // The same eligibility check as the server's, so ineligible items are never sent and never
        // removed from the slot.
        if (!IsEligibleHeldScrap(held) || held.NetworkObject == null)
        {
            return;
        }

        RequestPlaceServerRpc(held.NetworkObject);
        player.DestroyItemInSlotAndSync(player.currentItemSlot);
    }

    private void HandleByteChanged(byte previous, byte current) => ApplyRigState();

    private void HandleBoolChanged(bool previous, bool current) => ApplyRigState();

    /// <summary>
    /// One handler per value type. Each of them ignores the values it is given and re-poses the rig
    /// from all the current state.
    /// </summary>
    private void HandleIntChanged(int previous, int current) => ApplyRigState();

    private void ApplyRigState()
    {
        _rig?.ApplyState(State, _doorOpen.Value, StagedValue, RequiredValue,
            _cycleDuration.Value, _remainingSeconds.Value, RepairHoldSeconds);
    }

    private void Unregister()
    {
        if (!_registered)
        {
            return;
        }

        _registered = false;
        WasteDisposalContract.UnregisterIncinerator(this);
    }

    // ---------------------------------------------------------------------
    // Visual model and rig.
    // ---------------------------------------------------------------------

    private void BuildRig()
    {
        // Guards against building a second rig if spawn runs again.
        if (_rig != null)
        {
            return;
        }

        GameObject visual = WasteDisposalIncineratorVisualAdapter.BuildVisual(transform, out WasteDisposalIncineratorBindings bindings);
        // The model's authored motions, or the default profile for the plain block.
        WasteDisposalIncineratorMotionProfile motion = bindings != null
            ? new WasteDisposalIncineratorMotionProfile(
                bindings.FeedDoorOpenEuler,
                bindings.FeedDoorTravelSeconds,
                bindings.ButtonPressedLocalOffset,
                bindings.BurnLeverActivatedEuler,
                bindings.GaugeColdEuler,
                bindings.GaugeHotEuler,
                bindings.StackDamperOpenEuler,
                bindings.AshDoorCompleteEuler)
            : WasteDisposalIncineratorMotionProfile.Default;

        _cctvMarker = bindings?.CctvMarkerSocket;
        _ashDoor = bindings?.AshDoor;
        Transform feedDoor = bindings?.FeedDoor;
        // Used only for fallback trigger positions on the front face. With the fallback sizes, the
        // start trigger sits at (0.72, 1.28, 0.875).
        float width = WasteDisposalIncineratorVisualAdapter.Width;
        float height = WasteDisposalIncineratorVisualAdapter.Height;
        float front = WasteDisposalIncineratorVisualAdapter.Depth * 0.5f;

        InteractTrigger startTrigger = CreateTrigger(bindings?.StartButton, "StartTrigger", new Vector3(width * 0.3f, height * 0.45f, front), false);
        InteractTrigger stopTrigger = CreateTrigger(bindings?.StopButton, "StopTrigger", new Vector3(width * 0.38f, height * 0.45f, front), false);
        InteractTrigger doorTrigger = CreateTrigger(feedDoor, "DoorTrigger", new Vector3(0f, height * 0.55f, front), false);
        // Repair is the only hold trigger, and it never sits on a model part.
        InteractTrigger repairTrigger = CreateTrigger(null, "RepairTrigger", new Vector3(-width * 0.3f, height * 0.35f, front), true);
        InteractTrigger placeTrigger = CreateTrigger(null, "PlaceTrigger", new Vector3(0f, height * 0.35f, front), false);

        // Any missing effect socket falls back to this transform.
        var effects = new WasteDisposalIncineratorEffects(
            bindings?.FireFxSocket ?? transform,
            bindings?.SmokeFxSocket ?? transform,
            bindings?.PassiveLightSocket ?? transform,
            bindings?.BurnLightSocket ?? transform,
            bindings?.EmberRenderer);
        var audio = gameObject.AddComponent<WasteDisposalIncineratorAudio>();
        audio.Initialize(bindings?.AudioSocket);

        _rig = new WasteDisposalIncineratorRig(
            visual != null ? visual.transform : null,
            feedDoor,
            bindings?.BurnLever,
            bindings?.StartButton,
            bindings?.StopButton,
            bindings?.GaugeNeedle,
            bindings?.FanRotor,
            bindings?.StackDamper,
            _ashDoor,
            _cctvMarker,
            startTrigger,
            stopTrigger,
            doorTrigger,
            repairTrigger,
            placeTrigger,
            bindings?.ScreenRenderer,
            bindings?.EmberRenderer,
            effects,
            audio,
            motion);
        // The rig's events carry no sender, and netcode fills in rpcParams on the server.
        _rig.StartRequested += () => RequestStartServerRpc();
        _rig.StopRequested += () => RequestStopServerRpc();
        _rig.DoorRequested += () => RequestDoorServerRpc();
        _rig.RepairRequested += () => RequestRepairServerRpc();
        // Placement goes through OnPlaceRequested first, so the local client checks the item and
        // gives it up before the server acts.
        _rig.PlaceRequested += OnPlaceRequested;
        // Wired after all the handlers are attached, so no input is raised without a listener.
        _rig.WireInteraction();
    }

    /// <summary>
    /// An interact trigger on the model's part, or on a small box at the given local point of the
    /// chamber's front when the model has no such part.
    /// </summary>
    private InteractTrigger CreateTrigger(Transform part, string name, Vector3 fallbackLocal, bool hold)
    {
        GameObject host = new GameObject(name);
        // Parented without keeping the world position. On a model part the trigger sits at that
        // part's origin, and otherwise at the fallback local point.
        host.transform.SetParent(part != null ? part : transform, false);
        if (part == null)
        {
            host.transform.localPosition = fallbackLocal;
        }

        BoxCollider box = host.AddComponent<BoxCollider>();
        box.isTrigger = true;
        // A fixed 0.3 × 0.3 × 0.2 m box, whatever the size of the part.
        box.size = new Vector3(0.3f, 0.3f, 0.2f);
        host.layer = LayerMask.NameToLayer("InteractableObject");
        host.tag = "InteractTrigger";
        InteractTrigger trigger = host.AddComponent<InteractTrigger>();
        // The hold trigger uses the configured repair time, and the others use the vanilla hold
        // time.
        InteractTriggerSetup.ConfigureCommonTrigger(trigger, hold, hold ? RepairHoldSeconds : InteractTriggerSetup.VanillaHoldSeconds);
        return trigger;
    }
}
