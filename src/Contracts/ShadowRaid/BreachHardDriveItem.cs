/*
 * A networked hard-drive pickup whose state is written only by the server and replicated to every
 * peer: origin contract, owning mission id, found, soldier carrier id and extracted. In Update the
 * server marks the drive found once a player has touched it, publishing a recovery event for
 * ShadowRaid drives and notifying the objective service. Soldier attach and drop go through server
 * methods that set the carrier id, and each peer then moves the prop through BlacksiteDriveCarrier
 * when the carrier or extracted values change. All of this visual handling is skipped while the
 * owning mission's Objectives list this object.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations.BlacksiteRetrieval;

namespace TelviVia.Contracts.ShadowRaid
{
    internal sealed class BreachHardDriveItem : NetworkBehaviour
    {
        /// <summary>
        /// Stored as an int and cast back to MoonContractType by OriginContract.
        /// </summary>
        private readonly NetworkVariable<int> _originContract = new(
            0,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        /// <summary>
        /// Holds the NetworkObjectId of the mission controller. 0 means no mission, which makes
        /// TryGetMission return false.
        /// </summary>
        private readonly NetworkVariable<ulong> _missionNetworkId = new(
            0,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        private readonly NetworkVariable<bool> _eventCreated = new(
            false,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        private readonly NetworkVariable<bool> _found = new(
            false,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        /// <summary>
        /// 0 means no soldier carrier. Any other value is the soldier's NetworkObjectId, looked up
        /// in SpawnedObjects when visuals are applied.
        /// </summary>
        private readonly NetworkVariable<ulong> _soldierCarrierId = new(
            0,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        private readonly NetworkVariable<bool> _extracted = new(
            false,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        private PhysicsProp _prop;
        private ScanNodeProperties _scanNode;
        /// <summary>
        /// Guards ApplyFoundLocal so the objective service is notified at most once per instance.
        /// Spawn, configuration, the replicated change and the server report can each reach it.
        /// </summary>
        private bool _reportedLocal;
        /// <summary>
        /// Together with the next field, caches the carrier id and extracted values last shown.
        /// They are updated only when the visual really applied, so a failed lookup is retried on
        /// the next Update.
        /// </summary>
        private ulong _lastAppliedSoldierCarrierId;
        private bool _lastAppliedExtracted;
        /// <summary>
        /// A server-side flag that is not replicated. It is set on the first soldier attach and is
        /// never cleared here.
        /// </summary>
        private bool _everSoldierCarriedServer;
        internal MoonContractType OriginContract => (MoonContractType)_originContract.Value;
        internal ulong MissionNetworkId => _missionNetworkId.Value;
        internal bool Found => _found.Value;
        internal ulong SoldierCarrierNetworkId => _soldierCarrierId.Value;
        internal bool Extracted => _extracted.Value;
        internal PhysicsProp PhysicsProp
        {
            get
            {
                EnsureRuntimeParts();
                return _prop;
            }
        }

        /// <summary>
        /// Always false on clients because of the IsServer check. The drive must be neither
        /// extracted, soldier-carried nor held, pocketed or owned by any player.
        /// </summary>
        internal bool CanBePickedUpBySoldier
        {
            get
            {
                EnsureRuntimeParts();
                return IsServer &&
                       !_extracted.Value &&
                       _soldierCarrierId.Value == 0 &&
                       _prop != null &&
                       !_prop.isHeld &&
                       !_prop.isHeldByEnemy &&
                       !_prop.isPocketed &&
                       !_prop.heldByPlayerOnServer &&
                       _prop.playerHeldBy == null;
            }
        }

        /// <summary>
        /// Stays true once the drive has been held, because hasBeenHeld is included. Reaching the
        /// ship room or elevator also counts. This property does not resolve _prop itself, so it is
        /// false until EnsureRuntimeParts has run.
        /// </summary>
        internal bool HasPlayerTouched =>
            _prop != null &&
            (_prop.isHeld || _prop.isPocketed || _prop.hasBeenHeld || _prop.heldByPlayerOnServer || _prop.isInShipRoom || _prop.isInElevator);

        internal bool HasBeenSoldierCarriedServer => _everSoldierCarriedServer;

        private void Awake()
        {
            EnsureRuntimeParts();
            // Awake, Start and every Update force the scrap value to 200, so any other change to
            // it is overwritten on the next frame.
            EnsureScrapValue();
        }

        private void Start()
        {
            EnsureRuntimeParts();
            EnsureScrapValue();
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            _found.OnValueChanged += OnFoundChanged;
            _soldierCarrierId.OnValueChanged += OnSoldierCarrierChanged;
            _extracted.OnValueChanged += OnExtractedChanged;
            BlacksiteHardDriveObjectiveService.RegisterDrive(this);

            // Values that were already set before spawn raise no OnValueChanged, so the current
            // found and carrier state are applied here directly.
            if (_found.Value)
                ApplyFoundLocal("replicated state");
            ApplyReplicatedPhysicalState(force: true);
        }

        public override void OnNetworkDespawn()
        {
            _found.OnValueChanged -= OnFoundChanged;
            _soldierCarrierId.OnValueChanged -= OnSoldierCarrierChanged;
            _extracted.OnValueChanged -= OnExtractedChanged;
            BlacksiteHardDriveObjectiveService.UnregisterDrive(this);
            base.OnNetworkDespawn();
        }

        private void Update()
        {
            EnsureRuntimeParts();
            EnsureScrapValue();
            // A non-forced call returns early when the carrier and extracted values match the
            // cache.
            ApplyReplicatedPhysicalState(force: false);

            // Only the server detects discovery. Clients learn of it through _found replication
            // and OnFoundChanged.
            if (!IsServer || _found.Value)
                return;

            if (HasPlayerTouched)
                ReportFoundServer("server item state");
        }

        /// <summary>
        /// Resets extracted but leaves the carrier id unchanged. A drive already found before
        /// configuration is passed to ApplyFoundLocal, which the _reportedLocal guard keeps from
        /// repeating.
        /// </summary>
        internal void ConfigureObjectiveServer(MoonContractType originContract, ulong missionNetworkId)
        {
            if (!IsServer)
                return;

            _originContract.Value = (int)originContract;
            _missionNetworkId.Value = missionNetworkId;
            _extracted.Value = false;
            if (_found.Value)
                ApplyFoundLocal("objective configured");
        }

        /// <summary>
        /// With the id cleared, TryGetMission fails, so attach and drop stop pushing state to the
        /// mission and the Objectives check no longer suppresses visuals.
        /// </summary>
        internal void DetachMissionServer()
        {
            if (!IsServer)
                return;

            // Keep the recovered drive physically available after contract
            // expiry, but remove it from future mission invariants.
            _missionNetworkId.Value = 0;
        }

        internal bool SetSoldierCarrierServer(BlacksiteSoldierAI carrier, string reason)
        {
            EnsureRuntimeParts();
            // The carrier must be a spawned, living soldier. Player possession or an extracted
            // drive rejects the attach and returns false without changing anything.
            if (!IsServer || carrier == null || carrier.NetworkObject == null || !carrier.NetworkObject.IsSpawned ||
                carrier.isEnemyDead)
                return false;

            if (_prop == null || _prop.playerHeldBy != null || _prop.heldByPlayerOnServer || _prop.isPocketed)
                return false;

            if (_extracted.Value)
                return false;

            var carrierId = carrier.NetworkObject.NetworkObjectId;
            _soldierCarrierId.Value = carrierId;
            _everSoldierCarriedServer = true;
            _extracted.Value = false;
            // Forced so the held visual is applied on the server immediately, regardless of the
            // cache.
            ApplyReplicatedPhysicalState(force: true);
            // The mission is updated only when its Objectives do not list this object. This is the
            // same condition under which ApplyReplicatedPhysicalState handles visuals itself.
            if (TryGetMission(out var mission) &&
                !mission.Objectives.ContainsObject(NetworkObjectId))
                mission.SetDriveStateServer(BlacksiteHardDriveState.SoldierHeld, carrierId);
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Blacksite] Hard drive attached to soldier {carrier.MemberIndex} " +
                $"without replacing NetworkObject identity. reason={reason}.");
            return true;
        }

        /// <summary>
        /// Writes the id only when it differs, so matching calls cause no replication. No carrier
        /// validation or visual is done here; peers react through OnSoldierCarrierChanged.
        /// </summary>
        internal void ReconcileManifestCarrierServer(ulong carrierId)
        {
            if (!IsServer || _soldierCarrierId.Value == carrierId)
                return;

            _soldierCarrierId.Value = carrierId;
        }

        internal bool DropFromSoldierServer(Vector3 worldPosition, string reason)
        {
            // Fails when no soldier holds the drive or it is already extracted.
            if (!IsServer || _soldierCarrierId.Value == 0 || _extracted.Value)
                return false;

            _soldierCarrierId.Value = 0;
            _extracted.Value = false;
            BlacksiteDriveCarrier.ApplyLooseVisual(this, worldPosition);
            // The RPC places the drive at the same point on each client.
            ApplyDriveDropClientRpc(worldPosition);
            if (TryGetMission(out var mission) && !mission.Objectives.ContainsObject(NetworkObjectId))
                mission.SetDriveStateServer(BlacksiteHardDriveState.Loose, 0);

            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Blacksite] Carrier dropped hard drive at reachable point {worldPosition}. reason={reason}.");
            return true;
        }

        /// <summary>
        /// Checks run in a fixed priority order: Missing, Extracted, SoldierHeld, InShip,
        /// PlayerHeld, then Loose. For example, a drive pocketed by a player standing in the ship
        /// room reports InShip, because the ship check comes before the holding check.
        /// </summary>
        internal BlacksiteHardDriveState GetPhysicalState(out ulong carrierNetworkId)
        {
            EnsureRuntimeParts();
            carrierNetworkId = 0;
            if (_prop == null)
                return BlacksiteHardDriveState.Missing;

            if (_extracted.Value)
                return BlacksiteHardDriveState.Extracted;

            if (_soldierCarrierId.Value != 0)
            {
                carrierNetworkId = _soldierCarrierId.Value;
                return BlacksiteHardDriveState.SoldierHeld;
            }

            if (_prop.isInShipRoom || _prop.isInElevator)
                return BlacksiteHardDriveState.InShip;

            if (_prop.playerHeldBy != null || _prop.isPocketed || _prop.heldByPlayerOnServer)
            {
                // carrierNetworkId stays 0 when only isPocketed or heldByPlayerOnServer is set
                // without playerHeldBy, or when the holder has no NetworkObject.
                var playerObject = _prop.playerHeldBy != null
                    ? _prop.playerHeldBy.GetComponent<NetworkObject>()
                    : null;
                carrierNetworkId = playerObject != null ? playerObject.NetworkObjectId : 0UL;
                return BlacksiteHardDriveState.PlayerHeld;
            }

            // isHeld with no identifiable holder still counts as PlayerHeld, with carrier id 0.
            if (_prop.isHeld)
                return BlacksiteHardDriveState.PlayerHeld;

            return BlacksiteHardDriveState.Loose;
        }

        private bool TryGetMission(out BlacksiteRetrievalMissionController mission)
        {
            mission = null;
            var missionId = _missionNetworkId.Value;
            var networkManager = NetworkManager.Singleton;
            // A missing NetworkManager or spawn manager, or an id that is not spawned on this
            // peer, yields false.
            if (missionId == 0 ||
                networkManager?.SpawnManager?.SpawnedObjects == null ||
                !networkManager.SpawnManager.SpawnedObjects.TryGetValue(missionId, out var missionObject) ||
                missionObject == null)
                return false;

            mission = missionObject.GetComponent<BlacksiteRetrievalMissionController>();
            return mission != null;
        }

        private void ApplyReplicatedPhysicalState(bool force)
        {
            if (!IsSpawned)
                return;
            // While the mission tracks this drive in its Objectives, this method leaves the drive
            // alone and does not update the cache.
            if (TryGetMission(out var mission) && mission.Objectives.ContainsObject(NetworkObjectId))
                return;

            if (!force &&
                _lastAppliedSoldierCarrierId == _soldierCarrierId.Value &&
                _lastAppliedExtracted == _extracted.Value)
                return;

            var applied = true;
            if (_extracted.Value)
            {
                // The anchor comes from the mission transform, so without a resolvable mission
                // nothing is applied and the next Update retries.
                if (TryGetMission(out mission))
                    BlacksiteDriveCarrier.ApplyExtractedVisual(
                        this,
                        GetOrCreateExtractionAnchor(mission.transform));
                else
                    applied = false;
            }
            else if (_soldierCarrierId.Value != 0)
            {
                // Starts false because the carrier may not be spawned on this peer yet. In that
                // case the cache stays stale and the next Update retries.
                applied = false;
                var networkManager = NetworkManager.Singleton;
                if (networkManager?.SpawnManager?.SpawnedObjects != null &&
                    networkManager.SpawnManager.SpawnedObjects.TryGetValue(_soldierCarrierId.Value, out var carrierObject) &&
                    carrierObject != null)
                {
                    // Checks the root object first, then inactive children as well.
                    var carrier = carrierObject.GetComponent<BlacksiteSoldierAI>() ??
                                  carrierObject.GetComponentInChildren<BlacksiteSoldierAI>(true);
                    if (carrier != null)
                    {
                        BlacksiteDriveCarrier.ApplyHeldVisual(this, carrier);
                        applied = true;
                    }
                }
            }

            if (!applied)
                return;

            _lastAppliedSoldierCarrierId = _soldierCarrierId.Value;
            _lastAppliedExtracted = _extracted.Value;
        }

        private void OnSoldierCarrierChanged(ulong _, ulong __)
        {
            ApplyReplicatedPhysicalState(force: true);
        }

        private void OnExtractedChanged(bool _, bool __)
        {
            ApplyReplicatedPhysicalState(force: true);
        }

        [ClientRpc]
        private void ApplyDriveDropClientRpc(Vector3 worldPosition)
        {
            var networkManager = NetworkManager;
            // Runs only on a listening client or host, so a dedicated server skips the visual.
            if (networkManager == null || !networkManager.IsListening || (!networkManager.IsClient && !networkManager.IsHost))
                return;

            BlacksiteDriveCarrier.ApplyLooseVisual(this, worldPosition);
            // The loose visual was just applied, so the cache is set to the matching carrier 0 and
            // not-extracted values.
            _lastAppliedSoldierCarrierId = 0;
            _lastAppliedExtracted = false;
        }

        [ClientRpc]
        private void ApplyExtractedClientRpc()
        {
            var networkManager = NetworkManager;
            // Same listening client-or-host guard as the drop RPC.
            if (networkManager == null || !networkManager.IsListening || (!networkManager.IsClient && !networkManager.IsHost))
                return;

            ApplyReplicatedPhysicalState(force: true);
        }

        /// <summary>
        /// The anchor is reused by name, so each mission root gets at most one. A null root returns
        /// null.
        /// </summary>
        private static Transform GetOrCreateExtractionAnchor(Transform missionRoot)
        {
            var existing = missionRoot != null ? missionRoot.Find("BlacksiteExtractedDriveAnchor") : null;
            if (existing != null)
                return existing;

            if (missionRoot == null)
                return null;

            var anchorObject = new GameObject("BlacksiteExtractedDriveAnchor");
            var anchor = anchorObject.transform;
            anchor.SetParent(missionRoot, false);
            // A fixed local offset from the mission root, with a 90 degree yaw.
            anchor.localPosition = new Vector3(0.65f, 0.8f, -0.4f);
            anchor.localRotation = Quaternion.Euler(0f, 90f, 0f);
            return anchor;
        }

        private void EnsureRuntimeParts()
        {
            // Resolved lazily and retried on every call while still null.
            if (_prop == null)
                _prop = GetComponent<PhysicsProp>();
            if (_scanNode == null)
                _scanNode = GetComponentInChildren<ScanNodeProperties>(true);
        }

        private void EnsureScrapValue()
        {
            // SetScrapValue is called only when the value differs, which avoids calling it every
            // frame. The scan node is always overwritten.
            if (_prop != null && _prop.scrapValue != 200)
                _prop.SetScrapValue(200);
            if (_scanNode != null)
                _scanNode.scrapValue = 200;
        }

        private void ReportFoundServer(string source)
        {
            // Returns when already found, so the event is published at most once per drive.
            if (!IsServer || _found.Value)
                return;

            _found.Value = true;
            // The credited player is whoever holds the prop at that moment. This can be null when
            // discovery came from the ship room or elevator flags.
            if (OriginContract == MoonContractType.ShadowRaid)
                ContractProgressionEvents.PublishShadowRaidHardDriveRecovered(
                    ContractProgressionEvents.ResolveClientId(ResolveCarrier()),
                    NetworkObjectId,
                    source);
            ApplyFoundLocal(source);
        }

        private PlayerControllerB ResolveCarrier()
        {
            EnsureRuntimeParts();
            return _prop != null ? _prop.playerHeldBy : null;
        }

        /// <summary>
        /// Only a change to true is handled; found is never set back to false here.
        /// </summary>
        private void OnFoundChanged(bool _, bool found)
        {
            if (found)
                ApplyFoundLocal("replicated state change");
        }

        /// <summary>
        /// Runs on every peer that sees found, not only the server, despite the name of the service
        /// method it calls.
        /// </summary>
        private void ApplyFoundLocal(string source)
        {
            if (_reportedLocal)
                return;

            _reportedLocal = true;
            BlacksiteHardDriveObjectiveService.NotifyHardDriveFoundServer(this, source);
        }
    }
}
