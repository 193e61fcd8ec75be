/*
 * Tracks the server's objective manifest: a networked list of objective records held by the
 * mission, plus many side tables keyed by network object ids. UpdateServer is the per-frame
 * driver. It refreshes the living squad, runs throttled discovery and storage-loot spawning, then
 * refreshes every record. After that it either runs the planner alone before deployment, or
 * decides whether to begin boarding, assigns reservations and ticks the planner. The query helpers
 * answer carrier and witness questions by scanning the records in order and resolving ids through
 * the network spawn manager. The publish methods mirror witness and cart records into the squad's
 * world model as live rows, or forget them.
 */
using System.Collections.Generic;
using System.Linq;
using DunGen;
using GameNetcodeStuff;
using UnityEngine;
using Unity.Netcode;
using TelviVia.Contracts.Payload;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.ShadowRaid;
using TelviVia.Contracts.Whistleblower;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal sealed partial class BlacksiteObjectiveManifestController
    {
        // ---- Guard backup ----
        private readonly HashSet<ulong> _backupGuards = new HashSet<ulong>();
        private readonly Dictionary<ulong, BackupResponse> _backupResponses =
            new Dictionary<ulong, BackupResponse>();
        private string _backupFloorSource = "none";

        /// <summary>
        /// Returns the soldier named by the first ShadowDrive record in the Reserved phase. If that
        /// carrier id no longer resolves to a spawned soldier, the result is null without looking
        /// at any later drive records. It is also null when no drive record is reserved.
        /// </summary>
        internal BlacksiteSoldierAI ReservedOperator {
            get {
                foreach (var record in Records) {
                    if (record.Kind != BlacksiteObjectiveKind.ShadowDrive) continue;
                    if (record.Phase == BlacksiteObjectivePhase.Reserved) return Soldier(record.CarrierId);
                }
                return null;
            }
        }
        // True once any primary objective has been loaded or extracted.
        internal bool PrimarySecured {
            get {
                // Reserved and Carried phases do not count here. Loot and Apparatus records never
                // count, because IsPrimaryObjective rejects their kinds.
                foreach (var objective in Records)
                    if (IsPrimaryObjective(objective.Kind)
                        && (objective.Phase == BlacksiteObjectivePhase.Loaded
                            || objective.Phase == BlacksiteObjectivePhase.Extracted))
                        return true;
                return false;
            }
        }
        private readonly List<BlacksiteSoldierAI> _members = new List<BlacksiteSoldierAI>();
        private readonly Dictionary<ulong, BlacksiteObjectivePhase> _applied =
            new Dictionary<ulong, BlacksiteObjectivePhase>();
        private readonly Dictionary<ulong, MeshApplication> _meshApplied =
            new Dictionary<ulong, MeshApplication>();
        private readonly Dictionary<ulong, Transform> _radarIconsHidden =
            new Dictionary<ulong, Transform>();
        private readonly Dictionary<ulong, (ulong Carrier, float ReadyAt)> _pickupAt =
            new Dictionary<ulong, (ulong Carrier, float ReadyAt)>();
        private readonly Dictionary<ulong, float> _retryAt = new Dictionary<ulong, float>();
        private float _startedAt = -1f;
        private int _candidatePathFrame = -1;
        private readonly Dictionary<ulong, int> _memberCandidatePaths = new Dictionary<ulong, int>();
        private readonly Dictionary<ulong, BlacksiteBlockedCause> _planningBlocked =
            new Dictionary<ulong, BlacksiteBlockedCause>();
        private readonly BlacksiteChangeGate _interiorScanGate = new BlacksiteChangeGate();

        private readonly Dictionary<ulong, BlacksiteRaidJob> _jobs = new Dictionary<ulong, BlacksiteRaidJob>();

        private readonly Dictionary<ulong, Vector3> _approachTargets = new Dictionary<ulong, Vector3>();
        private readonly Dictionary<ulong, ulong> _approachOwners = new Dictionary<ulong, ulong>();
        private readonly Dictionary<ulong, float> _approachRetry = new Dictionary<ulong, float>();
        private readonly Dictionary<ulong, string> _lastApproachRefusal = new Dictionary<ulong, string>();
        private readonly Dictionary<ulong, string> _lastPickupRejection = new Dictionary<ulong, string>();
        private readonly Dictionary<ulong, string> _closedApproachRefusal = new Dictionary<ulong, string>();
        private readonly Dictionary<ulong, Vector3> _supportPoints = new Dictionary<ulong, Vector3>();
        private readonly Dictionary<ulong, Vector3> _supportCenters = new Dictionary<ulong, Vector3>();
        private readonly Dictionary<ulong, float> _supportUntil = new Dictionary<ulong, float>();
        private readonly Dictionary<ulong, Vector3> _patrolPoints = new Dictionary<ulong, Vector3>();
        private readonly Dictionary<ulong, BlacksiteGuardDuty> _guardDuty = new Dictionary<ulong, BlacksiteGuardDuty>();
        private readonly Dictionary<ulong, string> _patrolSource = new Dictionary<ulong, string>();
        private readonly Dictionary<ulong, float> _jobObserveAt = new Dictionary<ulong, float>();
        private readonly Dictionary<ulong, BlacksiteObjectiveAttempts> _attempts =
            new Dictionary<ulong, BlacksiteObjectiveAttempts>();
        private readonly Dictionary<ulong, Vector3?> _closedStandingPoint = new Dictionary<ulong, Vector3?>();
        private readonly Dictionary<ulong, BlacksiteObjectiveAttempts> _probeBackoff =
            new Dictionary<ulong, BlacksiteObjectiveAttempts>();
        private readonly Dictionary<ulong, Vector3> _jobGoals = new Dictionary<ulong, Vector3>();
        private readonly Dictionary<ulong, int> _jobGoalCrossings = new Dictionary<ulong, int>();
        private readonly Dictionary<ulong, Vector3> _jobGoalTargets = new Dictionary<ulong, Vector3>();
        private readonly Dictionary<ulong, (bool Grounded, Vector3 Target)> _jobBarriers =
            new Dictionary<ulong, (bool Grounded, Vector3 Target)>();
        private readonly Dictionary<ulong, float> _retargetLogAt = new Dictionary<ulong, float>();
        private readonly Dictionary<ulong, float> _witnessPointLogAt = new Dictionary<ulong, float>();
        private readonly Dictionary<ulong, List<(float At, Vector3 Position)>> _holderTrack =
            new Dictionary<ulong, List<(float, Vector3)>>();
        private readonly Dictionary<ulong, List<(float At, float Route)>> _holderRoutes =
            new Dictionary<ulong, List<(float, float)>>();
        private readonly Dictionary<ulong, int> _pickupProbeFailures = new Dictionary<ulong, int>();
        private readonly Dictionary<ulong, (bool Grounded, Vector3 At)> _approachBarrier =
            new Dictionary<ulong, (bool, Vector3)>();
        private readonly Dictionary<ulong, (HandleApproach Answer, Vector3 Seen)> _handleAnswers =
            new Dictionary<ulong, (HandleApproach, Vector3)>();
        private readonly Dictionary<ulong, Vector3> _operatorLane = new Dictionary<ulong, Vector3>();
        private readonly Dictionary<ulong, BlacksiteBlockedCause> _blockedSupport =
            new Dictionary<ulong, BlacksiteBlockedCause>();
        private readonly Dictionary<ulong, int> _supportCursor = new Dictionary<ulong, int>();
        private readonly Dictionary<ulong, int> _supportMisses = new Dictionary<ulong, int>();
        private readonly Dictionary<ulong, BlacksiteSupportFallback> _supportFallback =
            new Dictionary<ulong, BlacksiteSupportFallback>();
        private readonly Dictionary<ulong, ulong> _playerTrackers = new Dictionary<ulong, ulong>();
        private readonly Dictionary<ulong, PlayerAssignment> _playerAssignments =
            new Dictionary<ulong, PlayerAssignment>();
        private readonly Dictionary<ulong, PlayerSearch> _playerSearches =
            new Dictionary<ulong, PlayerSearch>();
        private readonly Dictionary<ulong, float> _playerResponseRetry = new Dictionary<ulong, float>();
        private readonly List<BlacksiteWorldRow> _playerRows = new List<BlacksiteWorldRow>();
        private readonly List<BlacksiteSoldierAI> _playerResponders = new List<BlacksiteSoldierAI>();
        private readonly HashSet<ulong> _usedResponders = new HashSet<ulong>();
        private readonly HashSet<ulong> _wantedResponders = new HashSet<ulong>();
        private readonly List<ulong> _staleResponseKeys = new List<ulong>();
        private readonly Dictionary<ulong, Vector3> _pickupApproaches = new Dictionary<ulong, Vector3>();
        private readonly Dictionary<ulong, int> _pickupFailures = new Dictionary<ulong, int>();
        private readonly Dictionary<ulong, float> _pickupLogAt = new Dictionary<ulong, float>();
        private readonly Dictionary<int, float> _visited = new Dictionary<int, float>();

        /// <summary>
        /// Fixed at two entries, so only indexes 0 and 1 are valid.
        /// </summary>
        private readonly float[] _regroupUntil = new float[2];

        // ---- Squad search ----
        private readonly Dictionary<ulong, SearchRoute> _searchRoutes = new Dictionary<ulong, SearchRoute>();
        private int _routeTickFrame = -1;
        private int _routeVersionSeen = -1;
        private int _routeObjectiveTile = -1;
        private int _routeEnteredFrom = -1;
        private readonly List<BlacksiteSoldierAI> _routeRaiders = new List<BlacksiteSoldierAI>();
        private readonly List<Vector3> _routeMemberPositions = new List<Vector3>();
        private readonly Dictionary<long, BlacksiteEntranceColumn> _routeColumns =
            new Dictionary<long, BlacksiteEntranceColumn>();
        private readonly List<long> _routeColumnScratch = new List<long>();
        private readonly List<BlacksiteSoldierAI> _leadCandidates = new List<BlacksiteSoldierAI>();
        /// <summary>
        /// Maps an int key to the id of the member that claimed it, so two members can be told
        /// apart when they want the same key.
        /// </summary>
        private readonly Dictionary<int, ulong> _routeCornerClaims = new Dictionary<int, ulong>();
        private readonly Dictionary<ulong, (BlacksiteSquadFocusKind Kind, ulong Owner)> _focusLogged =
            new Dictionary<ulong, (BlacksiteSquadFocusKind, ulong)>();
        private readonly HashSet<ulong> _witnessAboard = new HashSet<ulong>();
        private readonly List<ulong> _witnessReleaseBuffer = new List<ulong>();
        /// <summary>
        /// Does nothing for the NoCarrier sentinel or for an id that does not resolve to a spawned
        /// soldier. Otherwise it asks that soldier for a new decision with the Phase cause.
        /// </summary>
        private void RequestPhaseDecision(ulong carrierId)
        {
            if (carrierId == NoCarrier)
                return;
            var soldier = Soldier(carrierId);
            if (soldier != null)
                soldier.RequestDecision(BlacksiteDecisionCause.Phase);
        }

        /// <summary>
        /// Subscribes NoteRecordChanged to the networked list's change event, so every Add or
        /// element write on Records reaches it. Without a mission or a snapshot list, no
        /// subscription is made.
        /// </summary>
        internal BlacksiteObjectiveManifestController(BlacksiteRetrievalMissionController mission)
        {
            _mission = mission;
            if (mission != null && mission.ObjectiveSnapshots != null)
                mission.ObjectiveSnapshots.OnListChanged += NoteRecordChanged;
        }

        /// <summary>
        /// Returns the mission's networked list itself, so every read, Add and index write here
        /// acts directly on the shared list.
        /// </summary>
        private NetworkList<BlacksiteObjectiveSnapshot> Records
            => _mission.ObjectiveSnapshots;
        /// <summary>
        /// Looks the component up on each access, and UpdateServer reads it several times per
        /// frame.
        /// </summary>
        internal BlacksiteShipController Ship
            => _mission.GetComponent<BlacksiteShipController>();

        /// <summary>
        /// Created once, on first use, and reused after that.
        /// </summary>
        internal BlacksiteSquadPlanner Planner => _planner ??= new BlacksiteSquadPlanner(this);
        /// <summary>
        /// Null on clients and when there is no mission, so callers must handle a missing broker.
        /// </summary>
        private BlacksiteResourceBroker Broker =>
            _mission != null && _mission.IsServer
                ? _mission.Blackboard.Broker
                : null;
        internal bool Returning { get; private set; }
        internal int LoadedCount => Count(BlacksiteObjectivePhase.Loaded);
        internal int ExtractedCount => Count(BlacksiteObjectivePhase.Extracted);
        /// <summary>
        /// Counts records in one phase, skipping Loot. For example, records Payload Loaded, Witness
        /// Loaded and Loot Loaded give LoadedCount 2.
        /// </summary>
        private int Count(BlacksiteObjectivePhase phase)
        {
            int count = 0;
            foreach (var record in Records)
                if (record.Kind != BlacksiteObjectiveKind.Loot && record.Phase == phase) count++;
            return count;
        }
        /// <summary>
        /// Matches on ObjectId alone, whatever the record's kind or phase.
        /// </summary>
        internal bool ContainsObject(ulong id) => Existing(id);
        // Keeps each drive item and the mission's drive state in step with its record's carrier.
        private void ReconcileDriveCarriers()
        {
            for (int i = 0; i < Records.Count; i++)
            {
                var record = Records[i];
                if (record.Kind != BlacksiteObjectiveKind.ShadowDrive) continue;
                var carried = record.Phase == BlacksiteObjectivePhase.Carried;
                // An uncarried drive passes carrier 0 to its item, which clears its manifest
                // carrier.
                ulong carrier = carried ? record.CarrierId : 0;
                var item = Resolve(record.ObjectId)?.GetComponent<BreachHardDriveItem>();
                item?.ReconcileManifestCarrierServer(carrier);
                // The state is only set when the phase or carrier differs, so SetDriveStateServer
                // is not called every tick for an unchanged carrier.
                if (carried)
                {
                    if (_mission.DriveState != BlacksiteHardDriveState.SoldierHeld
                        || _mission.CarrierNetworkId != carrier)
                        _mission.SetDriveStateServer(
                            BlacksiteHardDriveState.SoldierHeld, carrier);
                }
                else if (_mission.DriveState == BlacksiteHardDriveState.SoldierHeld)
                    _mission.SetDriveStateServer(BlacksiteHardDriveState.Loose, 0);
            }
        }

        /// <summary>
        /// Resolves the object of this soldier's Carried record to its GrabbableObject. It is null
        /// when the soldier carries nothing, or when the object is not spawned or has no such
        /// component.
        /// </summary>
        internal GrabbableObject CarriedItem(ulong id)
        {
            int index = FindCarrier(id);
            if (index < 0) return null;
            var carried = Records[index];
            return Resolve(carried.ObjectId)?.GetComponent<GrabbableObject>();
        }
        // Only actual haulers count: a Reserved record names a soldier working toward the objective, not carrying it.
        internal bool IsCarrier(ulong id) => FindCarrier(id) >= 0;
        // True only for a soldier hauling an item (Carried); a witness record's holder has free hands.
        internal bool OccupiesHands(ulong id)
        {
            int i = FindCarrier(id);
            return i >= 0 && Records[i].Kind != BlacksiteObjectiveKind.Witness;
        }
        /// <summary>
        /// Loot and Apparatus are the kinds outside this set, and the set decides what
        /// PrimarySecured counts.
        /// </summary>
        internal static bool IsPrimaryObjective(BlacksiteObjectiveKind kind)
            => kind == BlacksiteObjectiveKind.Witness
               || kind == BlacksiteObjectiveKind.Payload
               || kind == BlacksiteObjectiveKind.ShadowDrive;
        /// <summary>
        /// True only when the soldier's Carried record is a payload cart, which this code treats as
        /// pushing.
        /// </summary>
        internal bool IsPushing(ulong id)
        {
            int i = FindCarrier(id);
            return i >= 0 && Records[i].Kind == BlacksiteObjectiveKind.Payload;
        }
        // True for a soldier whose carried record is the witness.
        internal bool IsEscortingWitness(ulong id)
        {
            int i = FindCarrier(id);
            return i >= 0 && Records[i].Kind == BlacksiteObjectiveKind.Witness;
        }
        // The soldier currently SERVING a witness record: its reservee during the Reserved band, its holder
        // once Carried. Null when the record is not being served.
        internal BlacksiteSoldierAI OperatorForWitness(ulong witnessObjectId)
        {
            for (int i = 0; i < Records.Count; i++)
            {
                var r = Records[i];
                if (r.Kind != BlacksiteObjectiveKind.Witness || r.ObjectId != witnessObjectId) continue;
                return r.Phase == BlacksiteObjectivePhase.Reserved
                       || r.Phase == BlacksiteObjectivePhase.Carried
                    ? Soldier(r.CarrierId)
                    : null;
            }
            return null;
        }
        // The record's witness, only while the record is a witness record.
        private static WhistleblowerEnemyAI WitnessOf(BlacksiteObjectiveSnapshot r)
            => r.Kind == BlacksiteObjectiveKind.Witness
                ? Resolve(r.ObjectId)?.GetComponent<WhistleblowerEnemyAI>()
                : null;
        /// <summary>
        /// Returns the index of the first Carried record whose CarrierId is this id, or -1.
        /// Reserved records never match. Each call is a linear scan, so every helper built on it
        /// costs one pass over the records.
        /// </summary>
        private int FindCarrier(ulong id)
        {
            for (int i = 0; i < Records.Count; i++)
                if (Records[i].CarrierId == id && Records[i].Phase == BlacksiteObjectivePhase.Carried) return i;
            return -1;
        }
        /// <summary>
        /// Null when there is no NetworkManager, no spawn manager, or no spawned object with that
        /// id. A despawned objective therefore reads as absent rather than throwing.
        /// </summary>
        internal static NetworkObject Resolve(ulong id)
            => NetworkManager.Singleton?.SpawnManager != null
               && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var found)
                ? found
                : null;
        private BlacksiteSoldierAI Soldier(ulong id) => Resolve(id)?.GetComponent<BlacksiteSoldierAI>();
        /// <summary>
        /// Any one of the four flags makes the prop count as player-held, so a pocketed item counts
        /// the same as one in hand.
        /// </summary>
        private static bool PlayerHeld(GrabbableObject prop) =>
            prop != null
            && (prop.playerHeldBy != null || prop.heldByPlayerOnServer || prop.isHeld || prop.isPocketed);
        /// <summary>
        /// A prop counts as secured by the crew while it is flagged as inside the ship room or the
        /// elevator.
        /// </summary>
        private static bool CrewSecured(GrabbableObject prop) => prop != null && (prop.isInShipRoom || prop.isInElevator);
        private bool Existing(ulong id)
        {
            foreach (var record in Records) if (record.ObjectId == id) return true;
            return false;
        }
        private bool HasRecordOf(BlacksiteObjectiveKind kind)
        {
            foreach (var record in Records)
                if (record.Kind == kind) return true;
            return false;
        }
        /// <summary>
        /// Ignores null objects, unspawned objects and ids already in the list, so repeated
        /// discovery passes never duplicate a record.
        /// </summary>
        private void Add(NetworkObject obj, BlacksiteObjectiveKind kind)
        {
            if (obj == null || !obj.IsSpawned || Existing(obj.NetworkObjectId)) return;
            // New records start Available with no carrier. A ShadowDrive always gets slot 4. Other
            // kinds take the record count before insertion, so the third record added gets slot 2.
            Records.Add(new BlacksiteObjectiveSnapshot
            {
                ObjectId = obj.NetworkObjectId,
                CarrierId = NoCarrier,
                Kind = kind,
                Phase = BlacksiteObjectivePhase.Available,
                Slot = kind == BlacksiteObjectiveKind.ShadowDrive ? 4 : Records.Count,
                Position = obj.transform.position,
                Outside = BlacksiteWorld.Outside(obj, false)
            });
            BlacksiteDiagnostics.Log(
                "Objective",
                $"registered {kind} object={obj.NetworkObjectId}; existing identity retained, "
                + $"round={ShadowRaidRoundRegistry.CurrentRound}");
            // Only these kinds trigger the sighting callout. If no member exists yet, the call is
            // owed, and UpdateServer makes it once a member appears after deployment.
            if (kind == BlacksiteObjectiveKind.ShadowDrive
                || kind == BlacksiteObjectiveKind.Payload
                || kind == BlacksiteObjectiveKind.Apparatus)
            {
                var soldier = _members.FirstOrDefault(s => s != null);
                if (soldier != null) soldier.AnnounceObjectiveSighted();
                else _objectiveCallOwed = true;
            }
        }

        // ---------------------------------------------------------------------
        // Server brain
        // ---------------------------------------------------------------------

        internal void UpdateServer()
        {
            // Runs only on an initialized server, and never after departure has been confirmed.
            if (!_mission.IsServer || !_mission.IsInitialized || _departureConfirmed) return;
            // A changed contract aborts the mission: cleanup runs, the outcome is set to Aborted,
            // Returning is set, and nothing else runs this frame.
            if (ContractChangedServer())
            {
                CleanupServer();
                _mission.ResolveServer(BlacksiteRetrievalOutcome.Aborted);
                Returning = true;
                return;
            }

            // The member list is refreshed before anything else, so every later step this frame
            // sees the current living soldiers.
            using (var sample = new MoonContractTimingScope("Blacksite.Mission.Objectives.Members"))
            {
                _mission.SquadDirector.CollectLivingMembers(_members);
                TickGuardBackup();
            }
            // Throttles discovery to at most once every 3 seconds. For example, a pass at t=10
            // defers the next one until t>=13.
            if (Time.time >= _nextDiscovery)
            {
                _nextDiscovery = Time.time + 3f;
                using var sample = new MoonContractTimingScope("Blacksite.Mission.Objectives.Discover");
                Discover();
            }

            // One spawn call per frame while the ship is grounded and the loot count is below
            // StorageLootCount. This runs even before the squad is on the moon.
            if (Ship != null && Ship.IsGrounded && _lootSpawned < StorageLootCount)
            {
                using var sample = new MoonContractTimingScope("Blacksite.Mission.Objectives.StorageLoot");
                SpawnNextStorageLoot();
            }
            // All record work below needs a ship with the squad on the moon.
            if (Ship == null || !Ship.SquadOnMoon) return;

            using (var sampled = new MoonContractTimingScope("Blacksite.Mission.Objectives.Records"))
            {
                // Order matters here. Witness boarding runs first, then each record is refreshed.
                // Drive carriers are reconciled after that, so the drive state matches the
                // refreshed phases before rendezvous loading reads them.
                TickWitnessBoardingServer();
                for (int i = 0; i < Records.Count; i++) Refresh(i);
                ReconcileDriveCarriers();
                TickRendezvousLoading();
            }
            // Before Deploying, only the planner runs: there is no return decision and no
            // reservations. Because _startedAt is still unset, elapsed mission time counts from
            // the first Deploying frame.
            if (_mission.MissionState < BlacksiteRetrievalMissionState.Deploying)
            {
                using var sample = new MoonContractTimingScope("Blacksite.Mission.Objectives.Planner");
                Planner.Tick(Time.time);
                return;
            }

            if (_startedAt < 0f) _startedAt = Time.time;
            if (_objectiveCallOwed)
            {
                var announcer = _members.FirstOrDefault(s => s != null);
                if (announcer != null)
                {
                    _objectiveCallOwed = false;
                    announcer.AnnounceObjectiveSighted();
                }
            }

            // Raiders are members that are not ship guards. This count feeds both UpdateRaidState
            // and the return rule.
            int raiders = _members.Count(s => !s.IsShipGuard);
            bool outstanding = false;
            // Set when the contract is in payload-cart mode, or when any non-Loot record exists.
            // The log reports it as discovered.
            bool payloadMode = BlacksiteContractModes.Mode(_mission.Contract) == BlacksiteContractMode.PayloadCart;
            foreach (var record in Records)
                if (record.Kind != BlacksiteObjectiveKind.Loot) payloadMode = true;
            // The scan stops at the first record the policy counts as outstanding. The policy is
            // given whether the record is non-loot and whether it is Available, Reserved or
            // Carried.
            foreach (var record in Records)
            {
                if (BlacksiteObjectivePolicy.RecordOutstanding(
                        record.Kind != BlacksiteObjectiveKind.Loot,
                        record.Phase == BlacksiteObjectivePhase.Available,
                        record.Phase == BlacksiteObjectivePhase.Reserved,
                        record.Phase == BlacksiteObjectivePhase.Carried))
                {
                    outstanding = true;
                    break;
                }
            }
            using (var sample = new MoonContractTimingScope("Blacksite.Mission.Objectives.RaidState"))
                UpdateRaidState(raiders);
            var ruleNow = Time.time;
            // Elapsed time is measured from _startedAt. The remaining arguments pass the
            // withdrawal commitment, the primary-secured and awaiting-pickup states, pending
            // deployment, and whether anything has been loaded or extracted.
            var returnRule = BlacksiteObjectivePolicy.ReturnRule(
                raiders, outstanding, ruleNow - _startedAt, payloadMode, _withdrawalCommitted, PrimarySecured,
                PrimaryAwaitingPickup, _mission.SoldierDeploymentPending, LoadedCount + ExtractedCount > 0);
            // While any rule applies, boarding is requested and the mission is marked extracting
            // on every frame. The log line and pickup callout happen only on the first frame,
            // because nothing here resets Returning.
            if (returnRule != BlacksiteReturnRule.None)
            {
                if (!Returning)
                {
                    BlacksiteDiagnostics.Log(
                        "Extraction",
                        $"Boarding ordered: raiders={raiders}, outstanding={outstanding}, "
                        + $"discovered={payloadMode}, elapsed={Time.time - _startedAt:0}s, "
                        + $"loaded={LoadedCount}, rule={BlacksiteObjectivePolicy.ReturnRuleToken(returnRule)}.");
                    _members.FirstOrDefault(s => s != null)?.AnnouncePickup();
                }
                Returning = true;
                Ship.BeginBoardingServer();
                _mission.MarkExtractingServer();
            }

            // Reservations are assigned every frame. Unhauled cargo is written off only once the
            // squad is returning.
            using (var sample = new MoonContractTimingScope("Blacksite.Mission.Objectives.Reservations"))
            {
                AssignReservations();
                if (Returning) WriteOffUnhauledCargo();
            }
            // The planner ticks last, so it sees this frame's reservations and return state.
            using (var sample = new MoonContractTimingScope("Blacksite.Mission.Objectives.Planner"))
                Planner.Tick(Time.time);
        }

        /// <summary>
        /// False until the planner has been created.
        /// </summary>
        internal bool PlannerPassDeferred => _planner != null && _planner.PassDeferred;

        // True when the round's current contract is resolved and differs from the mission's contract.
        private bool ContractChangedServer()
            => MoonContractState.IsCurrentContractResolved()
               && !(MoonContractState.GetCurrentContract() == _mission.Contract);

        // Collects the living members and runs one planner tick, under the same guards UpdateServer applies.
        internal bool ContinuePlannerServer()
        {
            if (!_mission.IsServer || !_mission.IsInitialized || _departureConfirmed) return false;
            if (_mission.IsTerminal || ContractChangedServer()) return false;
            if (Ship == null || !Ship.SquadOnMoon) return false;
            _mission.SquadDirector.CollectLivingMembers(_members);
            using (new MoonContractTimingScope("Blacksite.Mission.Objectives.Planner")) Planner.Tick(Time.time);
            return true;
        }
        // Publishes a live row for each witness still in play; all other witness rows are forgotten.
        internal void PublishWitnessRowsServer(BlacksiteWorldModel world, float now)
        {
            for (int i = 0; i < Records.Count; i++)
            {
                var record = Records[i];
                if (record.Kind != BlacksiteObjectiveKind.Witness) continue;
                var witness = record.Phase == BlacksiteObjectivePhase.Extracted
                              || record.Phase == BlacksiteObjectivePhase.Unavailable
                              || record.Phase == BlacksiteObjectivePhase.Loaded
                    ? null
                    : Resolve(record.ObjectId)?.GetComponent<WhistleblowerEnemyAI>();
                if (witness == null || witness.isEnemyDead || witness.IsHeldAboard)
                    world.Forget(record.ObjectId);
                else
                    world.Live(
                        record.ObjectId, witness, BlacksiteWorldClass.Witness,
                        witness.transform.position, BlacksiteWorld.Outside(witness), now);
            }
        }

        // Payload cart rows: live only while the record is neither loaded, extracted nor unavailable.
        internal void PublishCargoRowsServer(BlacksiteWorldModel world, float now)
        {
            for (int i = 0; i < Records.Count; i++)
            {
                var record = Records[i];
                if (record.Kind != BlacksiteObjectiveKind.Payload) continue;
                var cart = record.Phase == BlacksiteObjectivePhase.Extracted
                           || record.Phase == BlacksiteObjectivePhase.Unavailable
                           || record.Phase == BlacksiteObjectivePhase.Loaded
                    ? null
                    : Resolve(record.ObjectId)?.GetComponent<PayloadCartController>();
                // A cart that is despawned, or that lacks a PayloadCartController, is forgotten.
                // Live carts are classed as Objective rather than Witness.
                if (cart == null) world.Forget(record.ObjectId);
                else world.Live(
                    record.ObjectId, cart, BlacksiteWorldClass.Objective,
                    cart.transform.position, BlacksiteWorld.Outside(cart), now);
            }
        }

        // True when this soldier holds the reserved witness record and its live row has the witness in sight.
        internal bool IsPursuingWitnessInSight(ulong id)
        {
            foreach (var r in Records)
            {
                if (r.Kind != BlacksiteObjectiveKind.Witness || r.Phase != BlacksiteObjectivePhase.Reserved
                    || r.CarrierId != id) continue;
                // Live in-sight evidence only: a remembered row is not seeing the witness this cycle.
                return TryLiveRow(r.ObjectId, out var row) && row.InSight;
            }
            return false;
        }

        /// <summary>
        /// False when there is no squad director or world, when no row exists, or when the row is
        /// only remembered. In that last case the out row still holds the remembered row even
        /// though the method returns false.
        /// </summary>
        private bool TryLiveRow(ulong objectId, out BlacksiteWorldRow row)
        {
            row = null;
            var world = _mission.SquadDirector?.World;
            return world != null && world.TryGet(objectId, out row) && row.Source == BlacksiteWorldSource.Live;
        }
    }
}
