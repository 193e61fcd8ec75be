/*
 * Runs a networked retrieval mission in which only the server writes state and every peer reads
 * the replicated values. On the server, Update runs squad perception every frame and, at most
 * every 0.25 s, starts a staged tick that spreads work over frames under the shared frame budget:
 * an objectives update, then an optional planner continuation, then the squad director and the
 * activity status. Clients use the same refresh cadence only to raise witness alerts. Drive state
 * reports from SetDriveStateServer move the mission state until ResolveServer fixes an outcome,
 * after which the state setters that check IsTerminal stop changing it. Spawn registers the
 * mission with the objective service, and despawn tears down the helpers and unregisters it.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Netcode;
using Unity.Collections;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.ShadowRaid;
using TelviVia.Contracts.Whistleblower;
using TelviVia.Facility.Interior;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>
/// Unity's execution order attribute makes this Update and LateUpdate run after scripts with a
/// lower order value.
/// </summary>
[DefaultExecutionOrder(300)]
internal sealed class BlacksiteRetrievalMissionController : NetworkBehaviour
{
    /// <summary>
    /// A new refresh starts only when this interval has passed and the previous staged tick has
    /// fully drained, so the real cadence can be slower than four per second.
    /// </summary>
    private const float RefreshInterval = 0.25f;

    /// <summary>
    /// Set only by InitializeServer. Until it is true, server Update returns early. IsInitialized
    /// also requires the contract to be eligible.
    /// </summary>
    private readonly NetworkVariable<bool> _initialized = new(
        false,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    /// <summary>
    /// Stays at 6 until ConfigureSquadServer writes the expected squad size.
    /// </summary>
    private readonly NetworkVariable<int> _memberCount = new(
        6,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    /// <summary>
    /// Server-side set of apparatus ids already broadcast. HashSet.Add returns false on a repeat,
    /// so each id sends the RPC at most once.
    /// </summary>
    private readonly HashSet<ulong> _apparatusDisconnected = new();
    /// <summary>
    /// Per-peer set, so each machine, the host included, applies the disconnect effects for an id
    /// only once.
    /// </summary>
    private readonly HashSet<ulong> _apparatusEffectsApplied = new();

    /// <summary>
    /// Enum values are stored as ints and read back through the casting properties further down.
    /// </summary>
    private readonly NetworkVariable<int> _contract = new(
        0,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    private readonly NetworkVariable<int> _missionState = new(
        0,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    /// <summary>
    /// The drive starts Missing. The Mark… methods for approaching, overriding and inspecting act
    /// only while it is still Missing.
    /// </summary>
    private readonly NetworkVariable<int> _driveState = new(
        (int)BlacksiteHardDriveState.Missing,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    private readonly NetworkVariable<int> _outcome = new(
        0,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    /// <summary>
    /// Zero means no target. HasTarget is true when either this id or the secondary id is nonzero.
    /// </summary>
    private readonly NetworkVariable<ulong> _expectedTargetId = new(
        0UL,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    private readonly NetworkVariable<ulong> _secondaryTargetId = new(
        0UL,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    /// <summary>
    /// SetTargetServer writes this only when the pose carries a drive. SetDriveServer can set it
    /// back to zero.
    /// </summary>
    private readonly NetworkVariable<ulong> _driveId = new(
        0UL,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    /// <summary>
    /// Written by SetDriveStateServer. A nonzero carrier counts as escorting in the activity
    /// status.
    /// </summary>
    private readonly NetworkVariable<ulong> _carrierId = new(
        0UL,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    private readonly NetworkVariable<Vector3> _targetPosition = new(
        Vector3.zero,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    /// <summary>
    /// Only yaw is replicated. TargetRotation rebuilds a rotation about the Y axis alone, so any
    /// pitch or roll in the pose is dropped.
    /// </summary>
    private readonly NetworkVariable<float> _targetYaw = new(
        0f,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    /// <summary>
    /// Written only when the activity debounce lets a new status through.
    /// </summary>
    private readonly NetworkVariable<byte> _activityStatus = new(
        0,
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server);

    /// <summary>
    /// Constructed in Awake, so the list already exists before the object spawns on the network.
    /// </summary>
    internal NetworkList<BlacksiteObjectiveSnapshot> ObjectiveSnapshots;
    private BlacksiteObjectiveManifestController _objectives;
    private BlacksiteSquadRoutePlanner _routePlanner;
    private BlacksiteSquadBlackboard _blackboard;
    /// <summary>
    /// Each helper is created on first access on any peer and holds a reference to this controller.
    /// </summary>
    internal BlacksiteObjectiveManifestController Objectives =>
        _objectives ??= new BlacksiteObjectiveManifestController(this);
    internal BlacksiteSquadRoutePlanner RoutePlanner =>
        _routePlanner ??= new BlacksiteSquadRoutePlanner(this);
    internal BlacksiteSquadBlackboard Blackboard =>
        _blackboard ??= new BlacksiteSquadBlackboard(this);
    internal int MemberCount => _memberCount.Value;

    /// <summary>
    /// Always false on clients, because the server check comes first.
    /// </summary>
    internal bool SoldierDeploymentPending =>
        IsServer && MoonEscalationState.BlacksiteSoldierDeploymentPending;

    private void Awake() => ObjectiveSnapshots = new();

    // The host's own replica can render after the host's Update. Keep it settled after vanilla's
    // door motion, independent of the mission's low-rate mutation tick.
    private void LateUpdate()
    {
        // The check skips the replica step before spawn and after despawn.
        if (IsSpawned) Objectives.LateUpdateReplica();
    }

    /// <summary>
    /// Server entry point that maps an object id to its LungProp. Only an apparatus that is still
    /// docked, and only the first request for each id, leads to a broadcast.
    /// </summary>
    internal void DisconnectApparatusServer(ulong id)
    {
        var lung = BlacksiteObjectiveManifestController.Resolve(id)?.GetComponent<LungProp>();
        if (IsServer && lung != null && lung.isLungDocked && _apparatusDisconnected.Add(id))
            DisconnectApparatusClientRpc(id);
    }

    [ClientRpc]
    private void DisconnectApparatusClientRpc(ulong id)
    {
        // Returns when the network manager is missing or not listening, so no effects run during
        // shutdown.
        if (NetworkManager is not { IsListening: true }) return;
        var lung = BlacksiteObjectiveManifestController.Resolve(id)?.GetComponent<LungProp>();
        // If the id no longer resolves to a LungProp, nothing is recorded, and a later call for
        // the same id can still apply the effects.
        if (lung == null || !_apparatusEffectsApplied.Add(id)) return;

        // The docked flag is cleared first. Then the LungProp method DisconnectFromMachinery is
        // found by name through Harmony's AccessTools and invoked. Its result is started as a
        // coroutine on the apparatus only when it is an IEnumerator, so if the lookup fails, only
        // the flag changes.
        lung.isLungDocked = false;
        if (AccessTools.Method(typeof(LungProp), "DisconnectFromMachinery")?.Invoke(lung, null) is IEnumerator routine)
            lung.StartCoroutine(routine);
    }

    internal MoonContractType Contract => (MoonContractType)_contract.Value;
    internal BlacksiteRetrievalMissionState MissionState => (BlacksiteRetrievalMissionState)_missionState.Value;
    internal BlacksiteHardDriveState DriveState => (BlacksiteHardDriveState)_driveState.Value;
    internal BlacksiteRetrievalOutcome Outcome => (BlacksiteRetrievalOutcome)_outcome.Value;
    internal BlacksiteActivityStatus ActivityStatus => (BlacksiteActivityStatus)_activityStatus.Value;

    /// <summary>
    /// Returns zero before spawn or when the NetworkObject is missing, which keeps the log lines
    /// readable during teardown.
    /// </summary>
    internal ulong MissionNetworkId =>
        NetworkObject != null && NetworkObject.IsSpawned ? NetworkObject.NetworkObjectId : 0UL;

    internal ulong ExpectedTargetNetworkId => _expectedTargetId.Value;
    internal ulong SecondaryTargetNetworkId => _secondaryTargetId.Value;
    internal ulong DriveNetworkId => _driveId.Value;
    internal ulong CarrierNetworkId => _carrierId.Value;
    internal Vector3 TargetPosition => _targetPosition.Value;
    internal Quaternion TargetRotation => Quaternion.Euler(0.0f, _targetYaw.Value, 0.0f);
    internal bool HasTarget => _expectedTargetId.Value != 0UL || _secondaryTargetId.Value != 0UL;
    /// <summary>
    /// Both conditions are needed. An initialized mission whose contract is not eligible reads as
    /// uninitialized to status refresh and witness alerts.
    /// </summary>
    internal bool IsInitialized => _initialized.Value
        && BlacksiteRetrievalRules.IsContractEligible(Contract);
    /// <summary>
    /// Any outcome other than Pending is final. ResolveServer ignores further outcomes, and
    /// SetDriveStateServer and SetMissionStateServer make no changes after it.
    /// </summary>
    internal bool IsTerminal => Outcome != BlacksiteRetrievalOutcome.Pending;
    /// <summary>
    /// Null on clients. On the server it is created lazily, replaced by InitializeServer and
    /// dropped on despawn. RefreshActivityStatusServer dereferences it without a null check, which
    /// relies on it running only on the server.
    /// </summary>
    internal BlacksiteSquadDirector SquadDirector => IsServer ? _squadDirector ??= new BlacksiteSquadDirector(this) : null;
    private BlacksiteSquadDirector _squadDirector;
    /// <summary>
    /// The queue always exists, but only the server sees it through this property. Despawn and
    /// InitializeServer clear it.
    /// </summary>
    internal BlacksiteDecisionQueue DecisionQueue => IsServer ? _decisionQueue : null;
    private readonly BlacksiteDecisionQueue _decisionQueue = new();

    public override void OnNetworkSpawn()
    {
        using var scope = new MoonContractTimingScope("Mission.OnNetworkSpawn");
        base.OnNetworkSpawn();

        // Registration happens on every peer at spawn and is undone in OnNetworkDespawn.
        BlacksiteHardDriveObjectiveService.RegisterMission(this);
    }

    /// <summary>
    /// Teardown order: the server cleans up its objectives; every peer restores hidden radar icons,
    /// drops any half-done staged tick, releases and forgets the director, retires the blackboard
    /// broker and unregisters from the objective service.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        if (BlacksiteDiagnostics.Enabled)
            BlacksiteDiagnostics.Log("Mission",
                $"despawn mission={MissionNetworkId}, state={MissionState}, drive={DriveState}, outcome={Outcome}.");

        // Only the server owns the objective cleanup. The radar restore on the next line runs on
        // every peer.
        if (IsServer) _objectives?.CleanupServer();
        _objectives?.ShowHiddenRadarIcons();
        ClearHostTick();
        _squadDirector?.ReleaseMission();
        _decisionQueue.Clear();
        _squadDirector = null;
        _blackboard?.Broker.Retire();
        BlacksiteHardDriveObjectiveService.UnregisterMission(this);

        base.OnNetworkDespawn();
    }

    /// <summary>
    /// Repeats the broker retirement, the radar icon restore and the tick reset from despawn. Each
    /// call here runs through a null-conditional or only resets fields.
    /// </summary>
    public override void OnDestroy()
    {
        _blackboard?.Broker.Retire();
        _objectives?.ShowHiddenRadarIcons();
        ClearHostTick();
        base.OnDestroy();
    }

    private void Update()
    {
        if (!IsSpawned) return;
        // Clients skip this gate. Their refresh work, the witness alerts, checks IsInitialized
        // itself.
        if (IsServer && !_initialized.Value) return;
        using var hitch = BlacksiteHitchTracer.Scope(BlacksiteHitchScope.MissionUpdate);
        using var scope = new MoonEscalationState.UpdateTiming("BlacksiteRetrievalMissionController.Update");

        if (IsServer)
        {
            using var perceptionHitch = BlacksiteHitchTracer.Scope(BlacksiteHitchScope.SquadPerception);
            using var perception = new MoonContractTimingScope("Blacksite.Mission.Perception");
            // Perception is outside the refresh cadence and the frame budget, so it runs every
            // server frame.
            _squadDirector?.UpdatePerceptionServer();
        }

        // Both pending flags must be clear. Example: a refresh starts at t=10.00, the objectives
        // stage is deferred to 10.30 and the director to 10.35, so the next refresh starts on the
        // first frame after 10.35 rather than at 10.25.
        if (Time.time >= _nextRefreshAt && !_objectivesTickPending && !_directorTickPending)
        {
            _nextRefreshAt = Time.time + RefreshInterval;
            RefreshWitnessAlerts();
            // Clients never set the pending flags, so on a client this block only refreshes
            // witness alerts.
            _objectivesTickPending = IsServer;
        }

        // Runs every server frame so deferred stages get a chance once the budget frees up.
        if (IsServer) ContinueHostTickServer();
    }

    /// <summary>
    /// Each call advances a staged tick by at most one objectives step or one planner continuation,
    /// plus possibly the director step. Each step first asks its own deferral whether it fits this
    /// frame's shared budget. Then it charges its measured milliseconds to that budget, so later
    /// work in the same frame sees less room.
    /// </summary>
    private void ContinueHostTickServer()
    {
        var budget = ContractRuntimeFrameBudget.Shared;
        int frame = Time.frameCount;

        if (_objectivesTickPending)
        {
            // Returning here also holds back the director, so it never runs ahead of the
            // objectives step of the same tick.
            if (!_objectivesTickDeferral.TryRun(budget, frame)) return;

            _objectivesTickPending = false;
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            using (var timing = new MoonContractTimingScope("Blacksite.Mission.Objectives"))
                Objectives.UpdateServer();
            // Charges the measured cost to this frame, so the director check below can defer
            // itself when little budget is left.
            budget.Charge(frame, ContractRuntimeFrameBudget.ElapsedMilliseconds(started));
            _directorTickPending = true;
            // The objectives pass can leave its planner work unfinished. In that case a
            // continuation is queued with a fresh deferral. Because of the else-if, the
            // continuation never runs in the same frame as the objectives step.
            _plannerContinuationPending = Objectives.PlannerPassDeferred;
            _plannerContinuationDeferral.Reset();
        }
        else if (_plannerContinuationPending &&
                 _plannerContinuationDeferral.TryRun(budget, frame))
        {
            // Update does not wait on this flag. A new refresh can start while a continuation is
            // pending, and its objectives step then overwrites the flag.
            _plannerContinuationPending = false;
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            bool complete;
            using (var timing = new MoonContractTimingScope("Blacksite.Mission.Objectives.PlannerContinuation"))
                complete = Objectives.ContinuePlannerServer();
            budget.Charge(frame, ContractRuntimeFrameBudget.ElapsedMilliseconds(started));
            // Continuation repeats on later frames until ContinuePlannerServer reports completion
            // or the planner stops deferring.
            _plannerContinuationPending = !complete && Objectives.PlannerPassDeferred;
        }

        // The director stage waits only for the objectives stage, not for a pending planner
        // continuation.
        if (!_directorTickPending || !_directorTickDeferral.TryRun(budget, frame)) return;
        _directorTickPending = false;
        long squadStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        using (var timing = new MoonContractTimingScope("Blacksite.Mission.Director"))
            SquadDirector?.UpdateServer();
        // The status is resolved right after the director runs, so it sees the order kind the
        // director just chose.
        using (var timing = new MoonContractTimingScope("Blacksite.Mission.Status"))
            RefreshActivityStatusServer();
        budget.Charge(frame, ContractRuntimeFrameBudget.ElapsedMilliseconds(squadStarted));
    }

    /// <summary>
    /// One deferral per stage keeps each stage's waiting state separate. Every reset path resets
    /// all three.
    /// </summary>
    private readonly ContractFrameDeferral _objectivesTickDeferral = new();
    private readonly ContractFrameDeferral _directorTickDeferral = new();
    private readonly ContractFrameDeferral _plannerContinuationDeferral = new();

    /// <summary>
    /// Abandons any staged tick in progress. Used by InitializeServer, despawn and destroy, so a
    /// stale stage never runs against new or dead mission state.
    /// </summary>
    private void ClearHostTick()
    {
        _objectivesTickPending = false;
        _directorTickPending = false;
        _plannerContinuationPending = false;
        _objectivesTickDeferral.Reset();
        _directorTickDeferral.Reset();
        _plannerContinuationDeferral.Reset();
    }

    private void RefreshActivityStatusServer()
    {
        // Because of IsInitialized, the status stays untouched while the contract is ineligible.
        if (!IsServer || !IsInitialized) return;

        // Prefer the primary objective; loot never decides the status.
        BlacksiteObjectiveKind kind = BlacksiteObjectiveKind.ShadowDrive;
        bool any = false;
        // Picks the first primary non-loot kind. If none exists, it keeps the first non-loot kind
        // seen. Example: snapshots [Loot, secondary A, primary B] give B, and [Loot] alone leaves
        // any false, with all phase flags false.
        foreach (var snap in ObjectiveSnapshots)
        {
            if (snap.Kind == BlacksiteObjectiveKind.Loot) continue;
            if (BlacksiteObjectiveManifestController.IsPrimaryObjective(snap.Kind))
            {
                kind = snap.Kind;
                any = true;
                break;
            }

            if (!any)
            {
                kind = snap.Kind;
                any = true;
            }
        }

        // Combines the phases of every snapshot of the chosen kind. A set flag stays set even if
        // another snapshot of that kind is in a different phase.
        bool loaded = false;
        bool carried = false;
        bool looseCarried = false;
        bool reserved = false;
        if (any)
        {
            foreach (var snap in ObjectiveSnapshots)
            {
                if (snap.Kind != kind) continue;
                switch (snap.Phase)
                {
                    case BlacksiteObjectivePhase.Loaded: loaded = true; break;
                    case BlacksiteObjectivePhase.Carried:
                        // A Carried snapshot whose ObjectiveWorld check is true sets carried. Any
                        // other Carried snapshot sets looseCarried.
                        if (Objectives.ObjectiveWorld(snap)) carried = true; else looseCarried = true;
                        break;
                    case BlacksiteObjectivePhase.Reserved: reserved = true; break;
                }
            }
        }

        // With no ship, phase 0 is passed to the policy.
        var ship = Objectives.Ship;
        // Casts the mission, drive, outcome, ship phase and order kind to plain integers or bytes
        // for the policy. The witness slip flag is evaluated here every time, so its timer
        // advances with each status refresh.
        var resolved = BlacksiteActivityPolicy.Resolve(
            (int)MissionState,
            (int)DriveState,
            (int)Outcome,
            ship == null ? (byte)0 : (byte)ship.Phase,
            new(loaded, carried, looseCarried, reserved),
            Objectives.Returning,
            (byte)SquadDirector.CurrentOrderKind,
            RefreshWitnessSlipServer());

        // The debounce treats the status as escorting when a carrier is recorded or when any
        // chosen-kind snapshot is carried.
        bool escorting = CarrierNetworkId != 0UL || looseCarried || carried;
        var previous = ActivityStatus;
        // The replicated byte changes only when the debounce releases a status. Otherwise the
        // previous value stays on every peer.
        if (!_activityDebounce.Tick(resolved, escorting, Time.time, out var shown)) return;
        _activityStatus.Value = (byte)shown;

        if (BlacksiteDiagnostics.Enabled)
            BlacksiteDiagnostics.Log("Activity", $"status={shown}, mode={BlacksiteContractModes.Mode(Contract)}, from={previous}");
    }

    /// <summary>
    /// Kept as a field so the debounce keeps its state from one status refresh to the next.
    /// </summary>
    private BlacksiteActivityDebounce _activityDebounce;

    /// <summary>
    /// Server-side edge memory for the slip window, kept apart from the per-peer alert edge below
    /// so each detects its own transitions.
    /// </summary>
    private bool _witnessHeldServer;
    /// <summary>
    /// Per-peer edge memory for the witness alerts. It starts false, so a witness first seen free
    /// raises no alert.
    /// </summary>
    private bool _witnessHeldLocal;
    private const float WitnessTakenAlertSeconds = 8f;
    private const float WitnessFreeAlertSeconds = 6f;

    /// <summary>
    /// True for 15 s after the witness goes from held to not held while still alive and not
    /// neutralized. Example: released at t=100, it is true at 110 and false at 116. Being held
    /// again and released again restarts the window.
    /// </summary>
    private bool RefreshWitnessSlipServer()
    {
        // Outside witness-escort mode the witness is null, so held and loose are both false and
        // the method returns false.
        var witness = BlacksiteContractModes.Mode(Contract) == BlacksiteContractMode.WitnessEscort
            ? MoonContractState.ActiveWhistleblower
            : null;
        bool held = WitnessHeld(witness);
        if (held != _witnessHeldServer)
        {
            _witnessHeldServer = held;
            // Opens the window only on a release of a loose witness. Taking the witness again
            // resets it to negative infinity.
            _witnessSlippedUntil = !held && WitnessIsLoose(witness) ? Time.time + 15f : float.NegativeInfinity;
        }

        return !held && WitnessIsLoose(witness) && Time.time < _witnessSlippedUntil;
    }

    /// <summary>
    /// Loose means the witness exists, is not dead and is not neutralized.
    /// </summary>
    private static bool WitnessIsLoose(WhistleblowerEnemyAI witness) =>
        witness != null && !witness.isEnemyDead && !witness.Neutralized;

    /// <summary>
    /// Held means in custody, or any objective snapshot carries the witness's network object id in
    /// the Loaded phase.
    /// </summary>
    private bool WitnessHeld(WhistleblowerEnemyAI witness)
    {
        if (witness == null) return false;
        if (witness.IsInCustody) return true;
        var network = witness.NetworkObjectId;
        for (int i = 0; i < ObjectiveSnapshots.Count; i++)
            if (ObjectiveSnapshots[i].ObjectId == network
                && ObjectiveSnapshots[i].Phase == BlacksiteObjectivePhase.Loaded) return true;
        return false;
    }

    /// <summary>
    /// Runs on every peer at each refresh and posts a HUD alert only when the held state changes.
    /// </summary>
    private void RefreshWitnessAlerts()
    {
        if (!IsInitialized || BlacksiteContractModes.Mode(Contract) != BlacksiteContractMode.WitnessEscort) return;
        var witness = MoonContractState.ActiveWhistleblower;
        bool held = WitnessHeld(witness);
        if (held == _witnessHeldLocal) return;
        _witnessHeldLocal = held;
        // Becoming held posts the lethal "taken" alert for 8 s. Becoming free posts the non-lethal
        // alert for 6 s, but only when the witness is still loose, so a witness that died raises
        // no alert.
        if (held)
            ContractHudAlerts.Post("WITNESS TAKEN", WitnessTakenAlertSeconds, lethal: true);
        else if (WitnessIsLoose(witness))
            ContractHudAlerts.Post("WITNESS FREE", WitnessFreeAlertSeconds, lethal: false);
    }

    /// <summary>
    /// Returns false without touching anything on clients, or when the scheduling rules refuse the
    /// contract given whether the current contract is resolved. On success it returns true after
    /// resetting the replicated mission fields to a fresh scheduled, pending state.
    /// </summary>
    internal bool InitializeServer(MoonContractType contract)
    {
        if (!IsServer ||
            !BlacksiteRetrievalRules.IsContractReadyToSchedule(contract, MoonContractState.IsCurrentContractResolved()))
            return false;

        BlacksiteDiagnostics.Reset();
        BlacksitePerceptionDiagnostics.Reset();
        // The contract is written before the flag, so any IsInitialized read after this point
        // checks eligibility against the new contract.
        _contract.Value = (int)contract;
        _initialized.Value = true;
        _missionState.Value = (int)BlacksiteRetrievalMissionState.Scheduled;
        _driveState.Value = (int)BlacksiteHardDriveState.Missing;
        _outcome.Value = (int)BlacksiteRetrievalOutcome.Pending;
        _expectedTargetId.Value = 0UL;
        _secondaryTargetId.Value = 0UL;
        _driveId.Value = 0UL;
        _carrierId.Value = 0UL;
        _targetPosition.Value = default;
        _targetYaw.Value = 0.0f;
        _squadDirector = new BlacksiteSquadDirector(this);
        _decisionQueue.Clear();
        ClearHostTick();
        // Setting the refresh time to now lets the next Update start a staged tick at once.
        _nextRefreshAt = Time.time;
        // The first objectives pass runs synchronously, outside the frame budget, so snapshots
        // exist before the first staged tick.
        Objectives.UpdateServer();

        if (BlacksiteDiagnostics.Enabled)
            BlacksiteDiagnostics.Log("Mission",
                $"initialized mission={MissionNetworkId}, contract={contract}, state={MissionState}, drive={DriveState}.");

        return true;
    }

    /// <summary>
    /// Server-only. Stores the squad size for every peer, hands the route points to the director,
    /// and then may switch the entrance based on objective reach.
    /// </summary>
    internal void ConfigureSquadServer(
        Vector3 shipPosition,
        Vector3 outsideMainEntrance,
        Vector3 insideMainEntrance,
        Vector3 insideFireExit,
        Vector3 outsideFireExit,
        int expectedMemberCount)
    {
        if (!IsServer) return;

        _memberCount.Value = expectedMemberCount;
        SquadDirector.ConfigureRouteServer(shipPosition, outsideMainEntrance, insideMainEntrance, insideFireExit, outsideFireExit, expectedMemberCount);
        if (BlacksiteDiagnostics.Enabled)
            BlacksiteDiagnostics.Log("Route",
                $"configured squad route members={expectedMemberCount}, ship={shipPosition}, outsideMain={outsideMainEntrance}, insideMain={insideMainEntrance}, insideFire={insideFireExit}, outsideFire={outsideFireExit}.");
        // Must come after ConfigureRouteServer, because a chosen alternate entrance overrides the
        // configured route through RetargetEntranceServer.
        ChooseEntranceUpFrontServer(outsideMainEntrance);
    }

    /// <summary>
    /// Keeps the best entrance near the main outside point when its inside endpoint resolves and it
    /// can reach the interior objective, or when the objective point is unknown. Otherwise it tries
    /// nearby entrances in order. Any route change goes through RetargetEntranceServer, and every
    /// branch except an early return logs a reach summary.
    /// </summary>
    private void ChooseEntranceUpFrontServer(Vector3 outsideMainEntrance)
    {
        // With no entrance found, the method leaves the route as configured.
        var primary = BlacksiteEntranceInteraction.FindBestEntrance(outsideMainEntrance, true, 0, true);
        if (primary == null) return;
        bool primaryOk = BlacksiteEntranceInteraction.TryResolveExitEndpoint(primary, out _, out var primaryInside, out var primaryCause);
        // An unknown objective point marks each door as unmeasured and ends the candidate scan
        // after the first entry.
        bool objectiveKnown = TryGetInteriorObjectivePoint(out var objective);
        bool primaryReaches = false;
        string summary = $"id{primary.entranceId}=" + (!primaryOk ? "refused"
            : objectiveKnown ? ObjectiveReach(primaryInside, objective, out primaryReaches) : "unmeasured");

        // The primary is kept when its endpoint resolves and either no objective is known or the
        // primary reaches it.
        if (primaryOk && (!objectiveKnown || primaryReaches))
        {
            if (objectiveKnown)
                BlacksiteDiagnostics.Log("Entrance",
                    $"objective door check; keeping entrance id={primary.entranceId}, objective={BlacksiteDiagnosticFormat.V(objective)}, reach=[{summary}]");
            return;
        }

        // The mask falls back to -1 (every bit set) when no StartOfRound instance exists.
        var moon = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
        // The list is walked in the order returned. Its first entry is the fallback used when the
        // primary's endpoint is refused.
        var entrances = BlacksiteEntranceInteraction.FindEntrancesNearest(outsideMainEntrance, true, primary.entranceId);
        EntranceTeleport windowMain = null;
        EntranceTeleport windowMainPair = null;
        EntranceTeleport chosen = null;
        EntranceTeleport chosenPair = null;
        string mainCause = "no candidate";
        for (int i = 0; i < entrances.Count; i++)
        {
            var candidate = entrances[i];
            bool ok = BlacksiteEntranceInteraction.TryResolveExitEndpoint(candidate, out var pair, out var inside, out var endpointCause);
            // Only index 0 can become the fallback, and only if its endpoint resolves. Otherwise
            // its refusal cause is kept for the log.
            if (i == 0)
            {
                if (ok) { windowMain = candidate; windowMainPair = pair; }
                else mainCause = endpointCause;
            }

            if (!objectiveKnown) break;
            // Refused candidates are noted in the summary and skipped.
            if (!ok) { summary += $", id{candidate.entranceId}=refused"; continue; }
            bool reaches;
            summary += $", id{candidate.entranceId}={ObjectiveReach(inside, objective, out reaches)}";
            // A door the policy prefers must also pass a route check from the main outside point
            // to the door's outside point. The first door passing both is chosen, and the scan
            // ends.
            if (BlacksiteEntrancePolicy.PrefersObjectiveDoor(primaryOk, primaryReaches, reaches))
            {
                if (!BlacksiteLandingGeometry.MoonRoute(outsideMainEntrance, EntrancePoint(candidate), moon, out var routeCause))
                    summary += "/moonRoute=rejected:" + routeCause;
                else
                { chosen = candidate; chosenPair = pair; break; }
            }
        }

        // Outcome order: a chosen reaching door, then keeping a working primary, then keeping a
        // refused primary when no fallback exists, and finally the fallback door.
        if (chosen != null)
        {
            var outside = EntrancePoint(chosen);
            var inside = EntrancePoint(chosenPair);
            SquadDirector.RetargetEntranceServer(chosen.entranceId, outside, inside);
            BlacksiteDiagnostics.Log("Entrance",
                $"objective door check; choosing entrance id={chosen.entranceId} at {outside}, inside={inside}, objective={BlacksiteDiagnosticFormat.V(objective)}"
                + (primaryOk ? string.Empty : ". cause=" + primaryCause) + ", reach=[" + summary + "]");
        }
        else if (primaryOk)
        {
            // The primary still works but neither it nor any scanned door reaches the objective,
            // so the route stays unchanged.
            BlacksiteDiagnostics.Log("Entrance",
                $"objective door check; keeping entrance id={primary.entranceId}, no door reaches the objective, objective={BlacksiteDiagnosticFormat.V(objective)}, reach=[{summary}]");
        }
        else if (windowMain == null)
        {
            // The primary's endpoint was refused and the first candidate's was too, or there was
            // none, so the primary is kept anyway and both causes are logged.
            BlacksiteDiagnostics.Log("Entrance",
                $"main entrance inside endpoint refused up front; keeping entrance id={primary.entranceId}, no alternate entrance: {mainCause}. cause={primaryCause}, reach=[{summary}]");
        }
        else
        {
            // Reached only when the primary's endpoint was refused and the first candidate's
            // resolved, so the route moves to that first candidate.
            var outside = EntrancePoint(windowMain);
            var inside = EntrancePoint(windowMainPair);
            SquadDirector.RetargetEntranceServer(windowMain.entranceId, outside, inside);
            BlacksiteDiagnostics.Log("Entrance",
                $"main entrance inside endpoint refused up front; choosing entrance id={windowMain.entranceId} at {outside}, inside={inside}. cause={primaryCause}, reach=[{summary}]");
        }
    }

    /// <summary>
    /// Uses the entrance's point transform when set, or else the entrance's own position.
    /// </summary>
    private static Vector3 EntrancePoint(EntranceTeleport entrance) =>
        entrance.entrancePoint != null ? entrance.entrancePoint.position : entrance.transform.position;

    // The primary objective's interior position, sampled on the navmesh; objectives in the world outside are skipped.
    private bool TryGetInteriorObjectivePoint(out Vector3 point)
    {
        // The tuple on the return line writes point only when sampling succeeds. Otherwise it
        // stays at its default.
        point = default;
        if (!Blackboard.TryGetPrimaryObjective(out var objective) || Objectives.ObjectiveWorld(objective))
            return false;
        // Samples the navmesh within 2 m of the objective on any area. A miss makes the objective
        // count as unknown in the entrance check.
        return UnityEngine.AI.NavMesh.SamplePosition(objective.Position, out var hit, 2.0f, UnityEngine.AI.NavMesh.AllAreas)
            && (point = hit.position, true).Item2;
    }

    // Returns the route summary for the entrance diagnostics.
    private static string ObjectiveReach(Vector3 inside, Vector3 objective, out bool reaches)
    {
        // Records the path calculation with the anchor service before the route query runs.
        Facility.Interior.InteriorAnchorService.RecordNavMeshPathCalculation();
        // Passes a mask with every bit set except bit 25 to the soldier traveller profile.
        var traveller = BlacksiteTraveller.Soldier(false, ~(1 << 25));
        var verdict = BlacksiteReachability.Route(in traveller, inside, objective);
        reaches = verdict.Reachable;
        return reaches ? $"{(verdict.Rides ? "ride" : "walk")}:{verdict.Distance:0.0}m" : "none";
    }

    /// <summary>
    /// Server-only. A null or unspawned target object is stored as zero through GetNetworkId.
    /// </summary>
    internal void SetTargetServer(BlacksiteRetrievalTargetPose target)
    {
        if (!IsServer) return;

        _expectedTargetId.Value = GetNetworkId(target.ExpectedTarget);
        _secondaryTargetId.Value = GetNetworkId(target.SecondaryTarget);
        _targetPosition.Value = target.Position;
        // Only the Y euler angle is kept. Clients rebuild the pose through TargetRotation.
        _targetYaw.Value = target.Rotation.eulerAngles.y;

        // A drive can appear at a different target after this point; do not clear a known object id.
        if (target.Drive != null)
            _driveId.Value = GetNetworkId(target.Drive);

        if (BlacksiteDiagnostics.Enabled)
            BlacksiteDiagnostics.Log("Mission",
                $"target expected={_expectedTargetId.Value}, secondary={_secondaryTargetId.Value}, drive={_driveId.Value}, position={_targetPosition.Value}, yaw={_targetYaw.Value:0.0}.");
    }

    /// <summary>
    /// Server-only. A null drive, or one without a NetworkObject, clears the id to zero. Unlike
    /// GetNetworkId, this does not check that the object is spawned.
    /// </summary>
    internal void SetDriveServer(BreachHardDriveItem drive)
    {
        if (!IsServer) return;

        // A drive with a NetworkObject gives that object's network id.
        _driveId.Value = drive != null && drive.NetworkObject != null
            ? drive.NetworkObject.NetworkObjectId
            : 0UL;

        if (BlacksiteDiagnostics.Enabled)
            BlacksiteDiagnostics.Log("Drive", $"network object set to {_driveId.Value}.");
    }

    /// <summary>
    /// Records every report before a terminal outcome. Then, outside the early mission states, it
    /// maps the drive state to a mission state. The actual move still passes through the guards and
    /// flip-back hold in SetMissionStateServer.
    /// </summary>
    internal void SetDriveStateServer(BlacksiteHardDriveState state, ulong carrierNetworkId)
    {
        // After a terminal outcome, drive and carrier reports are dropped.
        if (!IsServer || IsTerminal) return;

        var previous = DriveState;
        var previousMission = MissionState;
        ulong previousCarrier = _carrierId.Value;
        // The drive state and carrier are stored before the early-state check, so clients see them
        // even while the mission is still scheduled, inbound or deploying.
        _driveState.Value = (int)state;
        _carrierId.Value = carrierNetworkId;

        // During these early states the method returns before the transition switch and also
        // before the change log.
        if (MissionState == BlacksiteRetrievalMissionState.Scheduled
            || MissionState == BlacksiteRetrievalMissionState.Inbound
            || MissionState == BlacksiteRetrievalMissionState.Deploying)
            return;

        switch (state)
        {
            // A drive at its expected target moves the mission to approaching it, unless the squad
            // is already overriding or inspecting there.
            case BlacksiteHardDriveState.AtExpectedTarget:
                if (MissionState != BlacksiteRetrievalMissionState.Overriding
                    && MissionState != BlacksiteRetrievalMissionState.Inspecting)
                    SetMissionStateServer(BlacksiteRetrievalMissionState.ApproachingExpectedDrive);
                break;

            case BlacksiteHardDriveState.Loose:
            case BlacksiteHardDriveState.PlayerHeld:
            case BlacksiteHardDriveState.InShip:
            case BlacksiteHardDriveState.Missing:
                // While extracting, a lost drive gets a grace period. The first loss report sets a
                // timestamp, and a transition happens only on a later report at least 2 s after
                // it. Example: reports at t=50 and 51 keep Extracting, and a report at 52.1 moves
                // to RecoveringDrive.
                if (MissionState == BlacksiteRetrievalMissionState.Extracting)
                {
                    // Zero means no loss is being timed. Only SoldierHeld and Extracted reports
                    // reset the timestamp.
                    if (_extractionDriveLostSince <= 0f) _extractionDriveLostSince = Time.time;
                    if (Time.time - _extractionDriveLostSince < ExtractionDriveLossGraceSeconds) break;
                }
                // A held drive, a drive in the ship, or a loss during extraction or escort leads
                // to RecoveringDrive. A drive lost or missing in any other phase leads to
                // TrackingMissingDrive.
                SetMissionStateServer(state == BlacksiteHardDriveState.PlayerHeld
                    || state == BlacksiteHardDriveState.InShip
                    || MissionState == BlacksiteRetrievalMissionState.Extracting
                    || MissionState == BlacksiteRetrievalMissionState.EscortingCarrier
                    ? BlacksiteRetrievalMissionState.RecoveringDrive
                    : BlacksiteRetrievalMissionState.TrackingMissingDrive);
                break;

            // The soldier has the drive, so any loss timer is cleared. Escorting is entered unless
            // the mission is already extracting.
            case BlacksiteHardDriveState.SoldierHeld:
                _extractionDriveLostSince = 0f;
                if (MissionState != BlacksiteRetrievalMissionState.Extracting)
                    SetMissionStateServer(BlacksiteRetrievalMissionState.EscortingCarrier);
                break;

            // Extraction resolves the mission as recovered, which also fixes the outcome.
            case BlacksiteHardDriveState.Extracted:
                _extractionDriveLostSince = 0f;
                ResolveServer(BlacksiteRetrievalOutcome.Recovered);
                break;
        }

        // Emit once per state/carrier change.
        if (previous != state || previousCarrier != carrierNetworkId)
        {
            // Logged only when the drive state or the carrier changed. The mission state shown is
            // the one after any transition above.
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Blacksite] Drive state {previous} -> {state}; " +
                $"carrier={carrierNetworkId}, mission={MissionState}.");

            if (BlacksiteDiagnostics.Enabled)
                BlacksiteDiagnostics.Log("Drive",
                    $"state {previous} -> {state}; object={DriveNetworkId}, carrier={previousCarrier} -> {carrierNetworkId}, mission={previousMission} -> {MissionState}.");
        }
    }

    /// <summary>
    /// Deploying and infiltrating are set whatever the drive state, still subject to the guards in
    /// SetMissionStateServer.
    /// </summary>
    internal void MarkDeployingServer()
    {
        SetMissionStateServer(BlacksiteRetrievalMissionState.Deploying);
    }

    internal void MarkInfiltratingServer()
    {
        SetMissionStateServer(BlacksiteRetrievalMissionState.Infiltrating);
    }

    /// <summary>
    /// These three apply only while the drive is still Missing. Once the drive has a state, the
    /// drive reports own the mission state.
    /// </summary>
    internal void MarkApproachingExpectedDriveServer()
    {
        if (DriveState == BlacksiteHardDriveState.Missing)
            SetMissionStateServer(BlacksiteRetrievalMissionState.ApproachingExpectedDrive);
    }

    internal void MarkOverridingServer()
    {
        if (DriveState == BlacksiteHardDriveState.Missing)
            SetMissionStateServer(BlacksiteRetrievalMissionState.Overriding);
    }

    internal void MarkInspectingServer()
    {
        if (DriveState == BlacksiteHardDriveState.Missing)
            SetMissionStateServer(BlacksiteRetrievalMissionState.Inspecting);
    }

    /// <summary>
    /// Time at which the next refresh may start. Update reads it, and InitializeServer sets it to
    /// now.
    /// </summary>
    private float _nextRefreshAt;
    /// <summary>
    /// The state held before the current one, used to spot an immediate flip back.
    /// </summary>
    private BlacksiteRetrievalMissionState _stateBeforeCurrent;
    /// <summary>
    /// Time the current state was entered, used for the flip-back hold.
    /// </summary>
    private float _missionStateEnteredAt;
    private bool _objectivesTickPending;
    private bool _directorTickPending;
    private bool _plannerContinuationPending;
    /// <summary>
    /// Negative infinity keeps the witness slip window closed until a release opens it.
    /// </summary>
    private float _witnessSlippedUntil = float.NegativeInfinity;

    // Drive-derived chatter may flip, but hold a cheap oscillation back.
    private const float DriveStateFlipBackHoldSeconds = 1.5f;

    /// <summary>
    /// Time of the first drive-loss report during extraction, or zero when no loss is being timed.
    /// </summary>
    private float _extractionDriveLostSince;

    // Mission conditions may transiently disagree during placement, sync, walking, or custody swaps.
    private const float ExtractionDriveLossGraceSeconds = 2.0f;

    /// <summary>
    /// Ignored after a terminal outcome.
    /// </summary>
    internal void MarkExtractingServer()
    {
        if (!IsTerminal)
            SetMissionStateServer(BlacksiteRetrievalMissionState.Extracting);
    }

    /// <summary>
    /// Takes effect only on the server, for a non-Pending outcome, while no outcome is fixed yet.
    /// The first outcome therefore wins, and later calls change nothing.
    /// </summary>
    internal void ResolveServer(BlacksiteRetrievalOutcome outcome)
    {
        if (!IsServer || outcome == BlacksiteRetrievalOutcome.Pending || IsTerminal) return;

        var previousMission = MissionState;
        var previousOutcome = Outcome;
        // The outcome is written first, which makes IsTerminal true. The state fields below are
        // then written directly, because SetMissionStateServer would refuse once the mission is
        // terminal.
        _outcome.Value = (int)outcome;

        switch (outcome)
        {
            case BlacksiteRetrievalOutcome.Recovered:
                // A recovered outcome also forces the drive state to Extracted, whichever report
                // led here.
                _missionState.Value = (int)BlacksiteRetrievalMissionState.Recovered;
                _driveState.Value = (int)BlacksiteHardDriveState.Extracted;
                break;

            case BlacksiteRetrievalOutcome.Denied:
                _missionState.Value = (int)BlacksiteRetrievalMissionState.Denied;
                break;

            // Any outcome other than Recovered or Denied ends the mission as Aborted.
            default:
                _missionState.Value = (int)BlacksiteRetrievalMissionState.Aborted;
                break;
        }

        if (BlacksiteDiagnostics.Enabled)
            BlacksiteDiagnostics.Log("Mission",
                $"outcome {previousOutcome} -> {Outcome}; state={previousMission} -> {MissionState}, drive={DriveState}, carrier={CarrierNetworkId}.");
    }

    /// <summary>
    /// Builds the HUD objective line from a row chosen from terminal status, mission state, drive
    /// state and whether the contract is ShadowRaid. Progress is reported out of 1.
    /// </summary>
    internal MoonContractObjective BuildObjective()
    {
        var row = BlacksiteObjectiveRows.Select(
            IsTerminal,
            (int)MissionState,
            (int)DriveState,
            Contract == MoonContractType.ShadowRaid);

        // Activity rows show the replicated activity status as a status line with its text key and
        // lethal flag. Other rows show the row's fixed label.
        if (row.Activity)
        {
            var status = ActivityStatus;
            var line = BlacksiteActivityText.Format(status, BlacksiteContractModes.Mode(Contract));
            return new MoonContractObjective(
                line.Text, row.Progress, 1, false,
                MoonContractObjectiveKind.Status,
                BlacksiteActivityText.StatusKey(status),
                line.Lethal);
        }

        return new MoonContractObjective(row.Label, row.Progress, 1);
    }

    /// <summary>
    /// Server-only. It ignores terminal missions and requests for the current state, and it may
    /// refuse a quick flip back. Each accepted move records the old state and entry time and writes
    /// the new state to all peers.
    /// </summary>
    private void SetMissionStateServer(BlacksiteRetrievalMissionState state)
    {
        // A request matching the current state changes nothing, so the previous state and entry
        // time stay as they are.
        if (!IsServer || IsTerminal || MissionState == state) return;

        var previous = MissionState;

        // Drive chatter must not hop a state back over frame noise.
        if (state == _stateBeforeCurrent
            && IsDriveDerivedState(state)
            && IsDriveDerivedState(previous)
            && Time.time - _missionStateEnteredAt < DriveStateFlipBackHoldSeconds)
            return;

        // An accepted move records what it left and when, for the next flip-back check. Example:
        // Approaching, then Tracking at t=10.2. A request for Approaching at 11.0 is refused (0.8
        // s < 1.5 s), one at 11.8 is accepted, and a refused request is not retried automatically.
        _stateBeforeCurrent = previous;
        _missionStateEnteredAt = Time.time;
        _missionState.Value = (int)state;

        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.Blacksite] Mission state {previous} -> {state}.");

        if (BlacksiteDiagnostics.Enabled)
            BlacksiteDiagnostics.Log("Mission",
                $"state {previous} -> {state}; drive={DriveState}, carrier={CarrierNetworkId}, target={TargetPosition}.");
    }

    // Obvious drive-owned flip-back states, not terminal or carrierless-mission states.
    private static bool IsDriveDerivedState(BlacksiteRetrievalMissionState state) =>
        state == BlacksiteRetrievalMissionState.ApproachingExpectedDrive
        || state == BlacksiteRetrievalMissionState.TrackingMissingDrive
        || state == BlacksiteRetrievalMissionState.RecoveringDrive
        || state == BlacksiteRetrievalMissionState.EscortingCarrier;

    /// <summary>
    /// Returns zero for a null or unspawned object, which matches the "no target" value used
    /// throughout.
    /// </summary>
    private static ulong GetNetworkId(NetworkObject networkObject) =>
        networkObject != null && networkObject.IsSpawned ? networkObject.NetworkObjectId : 0UL;
}
