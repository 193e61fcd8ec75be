/*
 * Runs the server side of a retrieval escalation over many frames. A resumable start routine
 * checks the contract and assets, waits on a landing placement job, finds entrance points and an
 * interior route, spawns and initializes an aircraft and its mission, and queues a soldier
 * deployment. Progress is kept in shared static fields, mainly _landingBeginStep, so each call
 * picks up where the last one stopped. Failures after the ship exists go through
 * AbortBlacksiteLanding, which resolves the mission and despawns every registered object. Soldiers
 * are stowed aboard the inbound aircraft one at a time and must all be aboard at touchdown before
 * release starts; once active, a throttled extraction update seats boarded soldiers, waits for the
 * ship's departure verdict and detaches stragglers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using DunGen;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations.BlacksiteRetrieval;
using TelviVia.Escalations.Congregation;

namespace TelviVia.Escalations._Shared
{
    internal static partial class MoonEscalationState
    {
        /// <summary>
        /// Called repeatedly until it launches or gives up. The stages are: 0 preflight, 1 to 3
        /// placement job, 4 entrances, 5 interior route, 6 ship spawn, 7 mission init, 8 launch.
        /// After placement, each call advances at most one stage and returns, which spreads the
        /// heavy work across frames.
        /// </summary>
        private static void TryStartBlacksiteRetrieval()
        {
            MoonContractType contract = MoonContractState.GetCurrentContract();
            // Preflight runs once per attempt. Setting step 1 falls straight through into the
            // placement stage in the same call.
            if (_landingBeginStep == 0)
            {
                using (new MoonContractTimingScope("Blacksite.Start.Preflight"))
                {
                    if (!BlacksiteRetrievalRules.IsContractEligible(contract))
                    {
                        // All three preflight rejections end the same way: the attempt is
                        // unscheduled and marked as a failed roll, and nothing has been spawned
                        // yet.
                        _scheduled = false;
                        _rollFailed = true;
                        ContractsBootstrap.Log?.LogWarning(
                            "[MoonContracts.Blacksite] Start rejected for ineligible contract " +
                            contract + ".");
                        return;
                    }

                    if (!HasBlacksiteFlightAssets())
                    {
                        _scheduled = false;
                        _rollFailed = true;
                        ContractsBootstrap.Log?.LogWarning(
                            "[MoonContracts.Blacksite] Missing ship or soldier prefab; escalation skipped.");
                        return;
                    }

                    if (!HasBlacksiteEquipmentAssets())
                    {
                        _scheduled = false;
                        _rollFailed = true;
                        ContractsBootstrap.Log?.LogError(
                            "[MoonContracts.Blacksite] Required retrieval equipment is unavailable; install the matching Contracted package.");
                        return;
                    }

                    _landingBeginStep = 1;
                }
            }

            // Steps 1 to 3 belong to the placement job. A false return means the job is still
            // working, so the routine returns and asks again on the next call.
            if (_landingBeginStep < 4)
            {
                using (new MoonContractTimingScope("Blacksite.Start.LandingPlacement"))
                {
                    if (!AdvanceLandingPlacementJob(
                            out bool placed,
                            out BlacksiteLandingPlan plan))
                    {
                        return;
                    }

                    using BlacksiteHitchScopeHandle placementScope =
                        BlacksiteHitchTracer.Scope(BlacksiteHitchScope.AircraftInbound);
                    // The job finished but found no landing spot. Nothing has been spawned, so
                    // this fails like a preflight rejection instead of going through the abort
                    // path.
                    if (!placed)
                    {
                        _scheduled = false;
                        _rollFailed = true;
                        return;
                    }

                    // The plan is kept for the later stages and for snapping the touchdown pose in
                    // NotifyBlacksiteShipLanded.
                    _pendingPlan = plan;
                    _landingBeginStep = 4;
                    return;
                }
            }

            using BlacksiteHitchScopeHandle startScope =
                BlacksiteHitchTracer.Scope(BlacksiteHitchScope.AircraftInbound);
            if (_landingBeginStep == 4)
            {
                // Each later stage first asks the shared frame-budget deferral. When it declines,
                // the stage is retried on a later call with no state changed.
                if (!_landingBeginDeferral.TryRun(
                        ContractRuntimeFrameBudget.Shared,
                        Time.frameCount))
                {
                    return;
                }
                using (new MoonContractTimingScope("Blacksite.Start.Entrances"))
                {
                    _pendingOutsideMain = FindOutsideMainEntrancePosition();
                    _pendingInsideMain = FindInsideMainEntrancePosition();
                    // The lookups depend on each other: the inside fire exit needs the inside main
                    // result, and the outside fire exit needs both the outside main and inside
                    // fire exit results.
                    _pendingInsideFireExit = FindInsideFireExitPosition(_pendingInsideMain);
                    _pendingOutsideFireExit = FindOutsideFireExitPosition(
                        _pendingOutsideMain,
                        _pendingInsideFireExit);
                    _landingBeginStep = 5;
                }
                return;
            }

            if (_landingBeginStep == 5)
            {
                if (!_landingBeginDeferral.TryRun(
                        ContractRuntimeFrameBudget.Shared,
                        Time.frameCount))
                {
                    return;
                }
                using (new MoonContractTimingScope("Blacksite.Start.InteriorRoute"))
                {
                    _pendingInteriorClearRoute = FindInteriorClearRoute(
                        _pendingInsideMain,
                        _pendingInsideFireExit);
                    _landingBeginStep = 6;
                }
                return;
            }

            // Steps 6, 7 and 8 share this one deferral check, so each of them also waits for a
            // budget slot.
            if (!_landingBeginDeferral.TryRun(
                    ContractRuntimeFrameBudget.Shared,
                    Time.frameCount))
            {
                return;
            }

            if (_landingBeginStep == 6)
            {
                using (new MoonContractTimingScope("Blacksite.Start.Launch.Spawn"))
                {
                    // The ship spawns at the flight corridor entry point derived from the landing
                    // origin, rotation and access altitude, not at the landing point.
                    GameObject shipObject = SpawnBlacksiteShip(
                        BlacksiteFlightCorridor.Entry(
                            _pendingPlan.Origin,
                            _pendingPlan.Rotation,
                            _pendingPlan.Access.Altitude),
                        _pendingPlan.Rotation);
                    BlacksiteShipController ship =
                        shipObject != null ? shipObject.GetComponent<BlacksiteShipController>() : null;
                    BlacksiteRetrievalMissionController mission =
                        shipObject != null
                            ? shipObject.GetComponent<BlacksiteRetrievalMissionController>()
                            : null;
                    // A missing controller aborts. The ship object is registered first so the
                    // abort's despawn pass removes it with everything else it tracks.
                    if (ship == null || mission == null)
                    {
                        _scheduled = false;
                        RegisterSpawnedObject(shipObject);
                        AbortBlacksiteLanding("ship prefab lacks a required controller");
                        return;
                    }

                    _launchShip = ship;
                    _launchMission = mission;
                    _landingBeginStep = 7;
                }
                return;
            }

            // From step 7 on, the ship spawned in step 6 may have been destroyed or unspawned
            // between calls. Either case aborts the landing.
            BlacksiteShipController pendingShip = _launchShip;
            BlacksiteRetrievalMissionController pendingMission = _launchMission;
            if (pendingShip == null || pendingMission == null || !pendingShip.IsSpawned)
            {
                _scheduled = false;
                AbortBlacksiteLanding("the launched ship despawned before it was initialized");
                return;
            }

            if (_landingBeginStep == 7)
            {
                // The mission is stored before initialization so that a failed InitializeServer
                // still gets resolved and cleaned up by AbortBlacksiteLanding.
                _blacksiteMission = pendingMission;
                using (new MoonContractTimingScope("Blacksite.Start.MissionInitialize"))
                {
                    if (!pendingMission.InitializeServer(contract))
                    {
                        _scheduled = false;
                        AbortBlacksiteLanding("mission context initialization failed");
                        return;
                    }
                }
                _landingBeginStep = 8;
                return;
            }

            // Final stage: resets the step machine and launch handles so the next attempt starts
            // at step 0. It marks the landing as in progress but not yet active or complete.
            using (new MoonContractTimingScope("Blacksite.Start.Launch"))
            {
                _scheduled = false;
                _landingBeginStep = 0;
                _launchShip = null;
                _launchMission = null;
                _landingInProgress = true;
                _landingStartTime = Time.time;
                _active = false;
                _complete = false;
                _announcementShown = true;
                _blacksiteShip = pendingShip;
                using (new MoonContractTimingScope("Blacksite.Start.ShipInitialize"))
                    pendingShip.InitializeServer(
                        _pendingPlan.Origin,
                        _pendingPlan.Rotation,
                        22f,
                        _pendingPlan,
                        _landingFootToDeck);
                // The old soldier list is emptied, and a fresh deployment records the points and
                // route from steps 4 and 5. The configured count is clamped to 1 to 10, so 0
                // becomes 1 and 25 becomes 10.
                BlacksiteSoldiers.Clear();
                _soldierDeployment = new SoldierDeployment
                {
                    OutsideMain = _pendingOutsideMain,
                    InsideMain = _pendingInsideMain,
                    InsideFireExit = _pendingInsideFireExit,
                    OutsideFireExit = _pendingOutsideFireExit,
                    InteriorClearRoute = _pendingInteriorClearRoute,
                    SoldierCount = Mathf.Clamp(
                        ContractsBootstrap.BlacksiteRetrievalSoldierCount.Value, 1, 10),
                    EnqueuedFrame = Time.frameCount
                };

                // Clients receive the state only after every flag for the inbound phase is set.
                SendStateToAll();
                ContractsBootstrap.Log?.LogInfo(
                    "[MoonContracts.Blacksite] Blacksite Retrieval aircraft inbound. " +
                    $"Landing={_pendingPlan.Origin}, access=drop{_pendingPlan.Access.DropHeight:0.00}m " +
                    $"ladder={_pendingPlan.Access.LadderSide} footToDeck={_landingFootToDeck:0.00}, " +
                    $"outsideMain={_pendingOutsideMain}, insideMain={_pendingInsideMain}, " +
                    $"insideFire={_pendingInsideFireExit}, outsideFire={_pendingOutsideFireExit}.");
            }
        }

        /// <summary>
        /// Touchdown callback. It is ignored on clients and unless a landing is in progress and not
        /// yet active or complete, so a repeated notification after release does nothing.
        /// </summary>
        internal static void NotifyBlacksiteShipLanded(
            BlacksiteShipController ship,
            Vector3 landingPosition,
            Quaternion landingRotation)
        {
            if (!IsServer() || !_landingInProgress || _active || _complete)
                return;

            using BlacksiteHitchScopeHandle scope =
                BlacksiteHitchTracer.Scope(BlacksiteHitchScope.ShipLanded);
            // A touchdown more than 24 units from the planned origin, measured horizontally, is
            // replaced by the plan's origin and rotation. For example, 30 units away uses the
            // plan's values, while 10 units away keeps the reported pose.
            if (HorizontalDistance(landingPosition, _pendingPlan.Origin) > 24f)
            {
                landingPosition = _pendingPlan.Origin;
                landingRotation = _pendingPlan.Rotation;
            }
            // Access is sealed and the mission marked deploying before the stow check. Both
            // therefore happen even when the check below aborts.
            ship.SealAccessServer(
                _pendingOutsideMain,
                Mathf.Clamp(ContractsBootstrap.BlacksiteRetrievalSoldierCount.Value, 1, 10));
            _blacksiteMission?.MarkDeployingServer();

            SoldierDeployment deployment = _soldierDeployment;
            // Every soldier must already be stowed at touchdown. For example, 3 of 4 stowed aborts
            // with "3/4 stowed". A missing deployment reports 0/0.
            if (deployment == null || deployment.Stowed.Count != deployment.SoldierCount)
            {
                AbortBlacksiteLanding(
                    $"native soldier deployment failed: {deployment?.Stowed.Count ?? 0}/{deployment?.SoldierCount ?? 0} stowed at touchdown");
                return;
            }
            deployment.LandingPosition = landingPosition;
            deployment.LandingRotation = landingRotation;
            // Release is started from the current frame, and only then does the state flip from
            // landing to active.
            deployment.BeginRelease(Time.frameCount);
            _landingInProgress = false;
            _active = true;
            _complete = false;

            SendStateToAll();
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Blacksite] Blacksite Retrieval active at {landingPosition}.");
        }

        /// <summary>
        /// Undoes any stage of a launch and records it as a failed roll. The mission is cleaned up
        /// and resolved as Aborted before DespawnSpawnedObjects, because the mission controller
        /// sits on the spawned ship object. It leaves _scheduled alone; each caller clears it.
        /// </summary>
        private static void AbortBlacksiteLanding(string reason)
        {
            ResetSoldierDeployment();
            ResetLandingPlacementJob();
            _landingInProgress = false;
            _active = false;
            _complete = false;
            _rollFailed = true;
            if (_blacksiteMission != null)
            {
                BlacksiteHardDriveObjectiveService.CleanupMissionServer(
                    _blacksiteMission,
                    "landing abort");
                _blacksiteMission.ResolveServer(BlacksiteRetrievalOutcome.Aborted);
            }
            // Clients see the cleared state before the registered objects are despawned.
            SendStateToAll();
            DespawnSpawnedObjects();
            _blacksiteMission = null;
            ContractsBootstrap.Log?.LogWarning(
                "[MoonContracts.Blacksite] Blacksite Retrieval aborted: " + reason + ".");
        }

        /// <summary>
        /// Acts only for the ship this state tracks; any other ship, or null, is ignored.
        /// </summary>
        internal static void NotifyBlacksiteShipDeparted(BlacksiteShipController ship)
        {
            if (ship == null || ship != _blacksiteShip)
                return;
            // Departure is confirmed only while the outcome is still pending, so a mission that is
            // already resolved is not changed.
            if (_blacksiteMission != null
                && _blacksiteMission.Outcome == BlacksiteRetrievalOutcome.Pending)
            {
                using (new MoonContractTimingScope("Blacksite.Ship.Departure.ConfirmDeparture"))
                    _blacksiteMission.Objectives.ConfirmDepartureServer();
            }
            // Boarded passengers are removed before the ship, while their seats on the ship still
            // exist to be released.
            using (new MoonContractTimingScope("Blacksite.Ship.Departure.DespawnPassengers"))
                DespawnBlacksitePassengers();
            using (new MoonContractTimingScope("Blacksite.Ship.Departure.DespawnShip"))
                TryDespawnObject(ship.gameObject);
            _blacksiteShip = null;
            _blacksiteMission = null;
            _active = false;
            _complete = true;
            using (new MoonContractTimingScope("Blacksite.Ship.Departure.SendState"))
                SendStateToAll();
            ContractsBootstrap.Log?.LogInfo(
                "[MoonContracts.Blacksite] Blacksite Retrieval ship despawned after departure.");
        }

        /// <summary>
        /// Only living soldiers that boarded are despawned with the ship; the others stay in the
        /// level. Each passenger's seat is released before its object is despawned.
        /// </summary>
        private static void DespawnBlacksitePassengers()
        {
            for (int i = BlacksiteSoldiers.Count - 1; i >= 0; i--)
            {
                BlacksiteSoldierAI soldier = BlacksiteSoldiers[i];
                if (soldier == null || soldier.isEnemyDead || !soldier.HasBoardedShip)
                    continue;
                _blacksiteShip?.ReleasePassengerServer(soldier.NetworkObjectId);
                TryDespawnObject(soldier.gameObject);
            }
        }

        /// <summary>
        /// Runs at most every half second. The next check time is set before any early return, so a
        /// call at 10.2 s skips every call until 10.7 s, whatever the outcome.
        /// </summary>
        private static void UpdateBlacksiteExtraction()
        {
            if (Time.time < _nextExtractionCheckTime)
                return;
            _nextExtractionCheckTime = Time.time + 0.5f;
            PruneBlacksiteSoldiers();

            if (_blacksiteShip == null || _blacksiteMission == null)
                return;
            // Seating runs on every check, even while the verdict is Hold, so the ship's passenger
            // set keeps up with soldiers boarding or dying.
            using (new MoonContractTimingScope("Blacksite.Extraction.SeatBoarded"))
                SeatBoardedSoldiers();
            BlacksiteDepartureVerdict verdict = _blacksiteShip.DepartureVerdict;
            if (verdict == BlacksiteDepartureVerdict.Hold)
                return;
            using (new MoonContractTimingScope("Blacksite.Extraction.BeginDeparture"))
            {
                // If the ship refuses to begin departing, nothing else happens and the attempt
                // repeats on the next check.
                if (!_blacksiteShip.TryBeginDepartureServer(18f))
                    return;
            }

            // These counts feed only the diagnostic line below.
            int living = 0;
            int boarded = 0;
            foreach (BlacksiteSoldierAI soldier in BlacksiteSoldiers)
            {
                if (soldier == null || soldier.isEnemyDead)
                    continue;
                living++;
                if (soldier.HasBoardedShip)
                    boarded++;
            }
            // The survivor list is built only when diagnostics are enabled; otherwise "none" is
            // logged.
            BlacksiteDiagnostics.Log(
                "Extraction",
                $"ship departing; reason={BlacksiteExtractionSequence.Token(verdict)}, " +
                $"boarded={boarded}/{living}, aboard={_blacksiteShip.PassengerCount}" +
                $", survivors={(BlacksiteDiagnostics.Enabled ? BlacksiteShipController.UnboardedMemberList(BlacksiteSoldiers) : "none")}");

            using (new MoonContractTimingScope("Blacksite.Extraction.Detach"))
            {
                // Stragglers are living soldiers that have not boarded. Each loses its seat, drops
                // any carried objective with a HolderLost cause, and is detached toward the
                // outside main entrance.
                for (int i = BlacksiteSoldiers.Count - 1; i >= 0; i--)
                {
                    BlacksiteSoldierAI soldier = BlacksiteSoldiers[i];
                    if (soldier == null || soldier.isEnemyDead || soldier.HasBoardedShip)
                        continue;
                    _blacksiteShip.ReleasePassengerServer(soldier.NetworkObjectId);
                    _blacksiteMission.Objectives.DropCarrier(
                        soldier,
                        BlacksiteReleaseCause.HolderLost,
                        "transport departing without carrier");
                    soldier.DetachFromTransportServer(_pendingOutsideMain);
                }

                ContractsBootstrap.Log?.LogInfo(
                    "[MoonContracts.Blacksite] Independent ship departing; cargo loss resolves at confirmed departure.");
            }
        }

        /// <summary>
        /// Brings the ship's seats in line with the soldiers: living boarded soldiers are seated at
        /// their current position, and dead or unboarded ones are released. It relies on the caller
        /// having checked that _blacksiteShip is not null.
        /// </summary>
        private static void SeatBoardedSoldiers()
        {
            for (int i = 0; i < BlacksiteSoldiers.Count; i++)
            {
                BlacksiteSoldierAI soldier = BlacksiteSoldiers[i];
                if (soldier == null)
                    continue;
                if (!soldier.isEnemyDead && soldier.HasBoardedShip)
                    _blacksiteShip.SeatPassengerServer(
                        soldier.NetworkObjectId,
                        soldier,
                        soldier.transform.position);
                else
                    _blacksiteShip.ReleasePassengerServer(soldier.NetworkObjectId);
            }
        }

        /// <summary>
        /// Fills a buffer owned by the caller, clearing it first so it can be reused. A null buffer
        /// is ignored. Destroyed entries are pruned, then only living soldiers active in the
        /// hierarchy are added.
        /// </summary>
        internal static void CollectActiveBlacksiteSoldiers(List<BlacksiteSoldierAI> buffer)
        {
            if (buffer == null)
                return;
            buffer.Clear();
            PruneBlacksiteSoldiers();
            for (int i = 0; i < BlacksiteSoldiers.Count; i++)
            {
                BlacksiteSoldierAI soldier = BlacksiteSoldiers[i];
                if (soldier == null
                    || soldier.isEnemyDead
                    || soldier.gameObject == null
                    || !soldier.gameObject.activeInHierarchy)
                {
                    continue;
                }
                buffer.Add(soldier);
            }
        }

        /// <summary>
        /// Removes soldiers Unity reports as destroyed. Walking backward keeps RemoveAt from
        /// skipping the entry after each removal.
        /// </summary>
        private static void PruneBlacksiteSoldiers()
        {
            for (int i = BlacksiteSoldiers.Count - 1; i >= 0; i--)
                if (BlacksiteSoldiers[i] == null)
                    BlacksiteSoldiers.RemoveAt(i);
        }

        // ---------- Spawning ----------

        private static GameObject SpawnBlacksiteShip(Vector3 position, Quaternion rotation)
        {
            // The ship is registered before its network spawn, so DespawnSpawnedObjects covers it
            // from the moment it exists.
            GameObject ship;
            using (new MoonContractTimingScope("Blacksite.Ship.Instantiate"))
                ship = UnityEngine.Object.Instantiate(
                    ContractAssetLoader.BlacksiteShipPrefab, position, rotation);
            ship.name = "BlacksiteRetrieval_Ship";
            RegisterSpawnedObject(ship);
            using (new MoonContractTimingScope("Blacksite.Ship.NetworkSpawn"))
                SpawnNetworkObject(ship);
            return ship;
        }

        /// <summary>
        /// True from the launch stage until the deployment is reset by an abort, a failure or
        /// completion.
        /// </summary>
        internal static bool BlacksiteSoldierDeploymentPending => _soldierDeployment != null;

        private static void ResetSoldierDeployment()
        {
            // Any prepared but unused soldier body is destroyed before the deployment is dropped.
            DiscardDormantSoldier(_soldierDeployment);
            _soldierDeployment = null;
        }

        /// <summary>
        /// Pre-builds one member's body as an inactive instance at its deck slot, turned only by
        /// the ship's yaw. Any earlier body is discarded first, so at most one exists. A missing
        /// prefab or ship leaves none, and a failure is caught; in both cases StowSoldier falls
        /// back to spawning through RoundManager.
        /// </summary>
        private static void PrepareDormantSoldier(SoldierDeployment deployment, int member)
        {
            DiscardDormantSoldier(deployment);
            EnemyType soldierType = ContractAssetLoader.BlacksiteSoldierEnemyType;
            BlacksiteShipController ship = _blacksiteShip;
            if (soldierType == null || soldierType.enemyPrefab == null || ship == null)
                return;
            try
            {
                deployment.DormantSoldier = SeraphimEnemyAI.InstantiateInactive(
                    soldierType.enemyPrefab,
                    ship.transform.TransformPoint(DeckSlotLocal(member, ship.IsHovering)),
                    Quaternion.Euler(0f, ship.transform.eulerAngles.y, 0f));
                deployment.DormantMember = member;
                BlacksiteSoldierAI soldier =
                    deployment.DormantSoldier.GetComponent<BlacksiteSoldierAI>();
                if (soldier == null)
                    soldier = deployment.DormantSoldier.GetComponentInChildren<BlacksiteSoldierAI>(true);
                soldier?.PrepareDormantServer();
            }
            catch (Exception exception)
            {
                DiscardDormantSoldier(deployment);
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.Blacksite] Soldier {member} could not be prepared ahead of its stow; it stows through RoundManager.SpawnEnemyGameObject: {exception.Message}");
            }
        }

        /// <summary>
        /// Hands over the prepared body only if it was built for this member. For example, a body
        /// prepared for member 2 and requested for member 3 is destroyed and null is returned,
        /// which triggers the fallback spawn. Clearing the fields passes ownership to the caller,
        /// so a later discard won't destroy it.
        /// </summary>
        private static GameObject TakeDormantSoldier(SoldierDeployment deployment, int member)
        {
            if (deployment.DormantMember != member)
            {
                DiscardDormantSoldier(deployment);
                return null;
            }
            GameObject body = deployment.DormantSoldier;
            deployment.DormantSoldier = null;
            deployment.DormantMember = -1;
            return body;
        }

        private static void DiscardDormantSoldier(SoldierDeployment deployment)
        {
            if (deployment == null)
                return;
            if (deployment.DormantSoldier != null)
                UnityEngine.Object.Destroy(deployment.DormantSoldier);
            deployment.DormantSoldier = null;
            // -1 marks that no member has a prepared body.
            deployment.DormantMember = -1;
        }

        /// <summary>
        /// Moves the prepared body to its stow pose, activates it and network-spawns it with
        /// destroyWithScene set. Its EnemyAI is then added to round.SpawnedEnemies, which
        /// StowSoldier checks holds it exactly once.
        /// </summary>
        private static NetworkObjectReference SpawnDormantSoldier(
            RoundManager round,
            GameObject body,
            Vector3 position,
            float yaw)
        {
            body.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            body.SetActive(true);
            NetworkObject networkObject = body.GetComponentInChildren<NetworkObject>();
            networkObject.Spawn(true);
            round.SpawnedEnemies.Add(body.GetComponent<EnemyAI>());
            return networkObject;
        }

        /// <summary>Advances the soldier deployment within the frame budget.
        /// Returns false when the deployment failed or finished with missing
        /// soldiers; otherwise true.</summary>
        private static bool DrainSoldierDeployment()
        {
            SoldierDeployment deployment = _soldierDeployment;
            // With no deployment queued there is nothing to drain, so this counts as success.
            if (deployment == null)
                return true;
            // Without a round manager or mission the deployment cannot continue; it is dropped and
            // reported as failed.
            if (RoundManager.Instance == null || _blacksiteMission == null)
            {
                ResetSoldierDeployment();
                return false;
            }
            switch (deployment.Drain(
                        Time.frameCount,
                        _active,
                        ContractRuntimeFrameBudget.Shared))
            {
                case BlacksiteDeployResult.Failed:
                    ResetSoldierDeployment();
                    return false;
                case BlacksiteDeployResult.Complete:
                {
                    // Completion succeeds only if the registered soldiers match the requested
                    // count. For example, 4 requested with 3 in BlacksiteSoldiers returns false.
                    bool allDeployed = BlacksiteSoldiers.Count == deployment.SoldierCount;
                    ResetSoldierDeployment();
                    return allDeployed;
                }
                // Any other result means the deployment is still in progress.
                default:
                    return true;
            }
        }

        /// <summary>Host-only stow of one soldier aboard the inbound aircraft,
        /// spawned through RoundManager and held on the deck with route movement
        /// disabled.</summary>
        private static bool StowSoldier(RoundManager round, SoldierDeployment deployment, int i)
        {
            // A missing or unspawned ship fails this stow before anything is spawned.
            BlacksiteShipController ship = _blacksiteShip;
            if (ship == null || !ship.IsSpawned)
                return false;
            // On the first stow, the instance IDs of existing soldiers are captured. Cleanup can
            // then tell soldiers created by this deployment apart from older ones.
            deployment.KnownSoldierIds ??= CaptureBlacksiteSoldierInstanceIds();
            HashSet<int> knownIds = deployment.KnownSoldierIds;
            Vector3 stowPosition = ship.transform.TransformPoint(DeckSlotLocal(i, ship.IsHovering));
            // The timestamp is taken before the dormant body is claimed, so the recorded spawn
            // step includes that handover.
            long spawnStartedTicks = Stopwatch.GetTimestamp();
            GameObject dormantSoldier = TakeDormantSoldier(deployment, i);
            NetworkObjectReference soldierObject;
            try
            {
                using MoonContractTimingScope instantiateScope =
                    new MoonContractTimingScope("StowSoldier.Instantiate");
                using MoonContractTimingScope spawnScope = new MoonContractTimingScope(
                    dormantSoldier != null
                        ? "StowSoldier.Spawn.Prepared"
                        : "StowSoldier.Spawn.Fallback");
                // Uses the prepared body when one matches this member; otherwise it spawns the
                // soldier type through RoundManager.SpawnEnemyGameObject.
                soldierObject = dormantSoldier != null
                    ? SpawnDormantSoldier(round, dormantSoldier, stowPosition, ship.transform.eulerAngles.y)
                    : round.SpawnEnemyGameObject(
                        stowPosition,
                        ship.transform.eulerAngles.y,
                        -1,
                        ContractAssetLoader.BlacksiteSoldierEnemyType);
            }
            catch (Exception exception)
            {
                // A prepared body that never reached SetActive is destroyed here. Anything already
                // spawned is removed by CleanupNewBlacksiteSoldiers, which goes by IDs missing
                // from knownIds.
                if (dormantSoldier != null && !dormantSoldier.activeSelf)
                    UnityEngine.Object.Destroy(dormantSoldier);
                CleanupNewBlacksiteSoldiers(round, knownIds, $"spawn {i} exception");
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.Blacksite] RoundManager soldier spawn {i} failed: {exception.Message}");
                return false;
            }
            RecordRuntimeStep("StowSoldier.Spawn", spawnStartedTicks, subStep: true);

            using MoonContractTimingScope stowScope = new MoonContractTimingScope("StowSoldier.Stow");
            // The spawn result is a network reference, and it must resolve to a live NetworkObject
            // before the soldier is used.
            if (!soldierObject.TryGet(out NetworkObject networkObject)
                || networkObject == null)
            {
                CleanupNewBlacksiteSoldiers(round, knownIds, $"spawn {i} returned no NetworkObject");
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.Blacksite] RoundManager soldier spawn {i} returned no NetworkObject.");
                return false;
            }

            GameObject soldierGameObject = networkObject.gameObject;
            // Soldier names are 1-based, so member 0 becomes BlacksiteRetrieval_Soldier_1.
            soldierGameObject.name = $"BlacksiteRetrieval_Soldier_{i + 1}";
            // Registered so an abort despawns this soldier along with the ship.
            RegisterSpawnedObject(soldierGameObject);
            BlacksiteSoldierAI soldier =
                soldierGameObject.GetComponent<BlacksiteSoldierAI>()
                ?? soldierGameObject.GetComponentInChildren<BlacksiteSoldierAI>(true);
            if (soldier == null)
            {
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.Blacksite] Native soldier prefab '{soldierGameObject.name}' has no BlacksiteSoldierAI.");
                return false;
            }
            // The soldier must appear exactly once in SpawnedEnemies: zero means the round does
            // not track it, two means a duplicate. Either count fails the stow. ReferenceEquals
            // requires the entry to be this exact component.
            int ownershipCount = 0;
            for (int ownedIndex = 0; ownedIndex < round.SpawnedEnemies.Count; ownedIndex++)
                if (ReferenceEquals(round.SpawnedEnemies[ownedIndex], soldier))
                    ownershipCount++;
            if (ownershipCount != 1)
            {
                ContractsBootstrap.Log?.LogError(
                    $"[MoonContracts.Blacksite] Soldier {i} has invalid RoundManager ownership count {ownershipCount}; aborting deployment.");
                return false;
            }
            // The soldier's original moveTowardsDestination is kept with it in Stowed so release
            // can restore it. The Stowed count is what touchdown compares to SoldierCount.
            deployment.Stowed.Add((soldier, soldier.moveTowardsDestination));
            soldier.moveTowardsDestination = false;
            soldier.Navigator.SetPassengerHold(true);
            ship.SeatPassengerServer(soldier.NetworkObjectId, soldier, stowPosition);
            // Adding the ID protects this soldier from a later cleanup run after another member's
            // stow fails.
            knownIds.Add(soldier.GetInstanceID());
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Blacksite] Stowed native soldier {i + 1}/{deployment.SoldierCount} aboard the inbound aircraft, seat={stowPosition}.");
            return true;
        }
    }
}
