/*
 * Deploys soldiers carried aboard the blacksite ship and finds, over several frames, where that
 * ship should land. Soldier deployment runs in two calls: PrepareSoldier first snapshots which
 * soldiers already exist and readies a dormant one, or resolves and stores a deck slot.
 * ReleaseStowedSoldier then places the soldier, binds its navigation agent and initialises it on
 * the server, reusing the stored slot when PreparedMember matches. The landing search is driven by
 * repeated AdvanceLandingPlacementJob calls. While no job exists, each call runs one setup stage
 * of BeginLandingPlacementStep; after that, each call advances the job by a time slice until it
 * completes or hits the configured time bound. All of this shares the static _landing* fields,
 * _datumDrops and the BlacksiteSoldiers list, and ResetLandingPlacementJob returns them to an idle
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Networking;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations.BlacksiteRetrieval;

namespace TelviVia.Escalations._Shared;

internal static partial class MoonEscalationState
{
    /// <summary>
    /// Has two modes. With releasing false, it readies member i as a dormant soldier and always
    /// returns true. With releasing true, it resolves member i's deck slot and stores it on the
    /// deployment, returning false if the soldier is missing or dead, the ship is gone, or no slot
    /// resolves.
    /// </summary>
    private static bool PrepareSoldier(SoldierDeployment deployment, int i, bool releasing)
    {
        var step = System.Diagnostics.Stopwatch.GetTimestamp();
        if (!releasing)
        {
            // The snapshot is taken only once per deployment, so it lists the soldiers that
            // existed before this deployment spawned any. CleanupNewBlacksiteSoldiers relies on
            // this to tell new objects from old ones.
            if (deployment.KnownSoldierIds == null)
            {
                deployment.KnownSoldierIds = CaptureBlacksiteSoldierInstanceIds();
                RecordRuntimeStep("DeployPrepare.Capture", step, true);
            }
            step = System.Diagnostics.Stopwatch.GetTimestamp();
            PrepareDormantSoldier(deployment, i);
            RecordRuntimeStep("DeployPrepare.Dormant", step, true);
            return true;
        }
        var soldier = deployment.Stowed[i].Item1;
        if (soldier == null || soldier.isEnemyDead || _blacksiteShip == null)
        {
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.Blacksite] Stowed soldier {i} is gone or dead at the door; deployment aborted.");
            return false;
        }
        // The deck-local slot is rotated by the landing rotation, then added to the landing
        // position to give a world-space target.
        var localOffset = GetSoldierDeploymentOffset(deployment, i);
        var desiredPosition = deployment.LandingPosition + localOffset;
        var resolved = TryResolveDeploymentPosition(desiredPosition, i, out var position);
        RecordRuntimeStep("DeployPrepare.Resolve", step, true);
        if (!resolved)
            return false;
        // These cached values are reused by ReleaseStowedSoldier only when
        // deployment.PreparedMember equals i; otherwise that method resolves the slot again.
        deployment.PreparedOffset = localOffset;
        deployment.PreparedDesiredPosition = desiredPosition;
        deployment.PreparedPosition = position;
        return true;
    }

    /// <summary>
    /// Releases member i from the ship and faces it toward the outside main entrance. It then binds
    /// its NavMeshAgent to the slot, lifts the passenger hold and runs server mission
    /// initialisation. The soldier is tracked in BlacksiteSoldiers only when every step succeeds.
    /// </summary>
    private static bool ReleaseStowedSoldier(SoldierDeployment deployment, int i)
    {
        using var timer = new MoonContractTimingScope("ReleaseSoldier");
        var landingPosition = deployment.LandingPosition;
        var (soldier, originallySitting) = deployment.Stowed[i];
        if (soldier == null || soldier.isEnemyDead || _blacksiteShip == null)
        {
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.Blacksite] Stowed soldier {i} is gone or dead at the door; deployment aborted.");
            return false;
        }
        // The passenger release happens before slot resolution, agent binding and initialisation,
        // so a false return from any later step leaves the soldier already released from the ship.
        _blacksiteShip.ReleasePassengerServer(soldier.NetworkObjectId);
        // The second element of the stowed tuple is written back into moveTowardsDestination.
        soldier.moveTowardsDestination = originallySitting;
        Vector3 localOffset;
        Vector3 desiredPosition;
        Vector3 position;
        // The slot cached by PrepareSoldier is reused as is, without checking occupancy again.
        if (deployment.PreparedMember == i)
        {
            localOffset = deployment.PreparedOffset;
            desiredPosition = deployment.PreparedDesiredPosition;
            position = deployment.PreparedPosition;
        }
        else
        {
            localOffset = GetSoldierDeploymentOffset(deployment, i);
            desiredPosition = landingPosition + localOffset;
            if (!TryResolveDeploymentPosition(desiredPosition, i, out position))
                return false;
        }
        // Facing uses only the horizontal direction to the outside main entrance. When that is
        // under 0.1 m (squared length below 0.01), world forward is used so LookRotation never
        // gets a near-zero vector.
        var outward = WithY(deployment.OutsideMain - position, 0f);
        if (outward.sqrMagnitude < 0.01f)
            outward = Vector3.forward;
        soldier.transform.SetPositionAndRotation(position, Quaternion.LookRotation(outward.normalized, Vector3.up));
        var step = System.Diagnostics.Stopwatch.GetTimestamp();
        // The agent may sit on the root or on any child, including inactive ones. The transform is
        // moved first, so binding happens at the validated slot position.
        var bound = BlacksiteShipNavigation.TryBindDeploymentAgent(
            soldier.GetComponent<NavMeshAgent>() ?? soldier.GetComponentInChildren<NavMeshAgent>(true),
            position,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault);
        RecordRuntimeStep("ReleaseSoldier.Bind", step, true);
        if (!bound)
        {
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.Blacksite] Soldier {i} could not bind to its validated deck slot; refusing a ground-under-ship release.");
            return false;
        }
        // The passenger hold is lifted only after binding succeeds, so a soldier that fails to
        // bind never has its hold lifted here.
        soldier.Navigator.SetPassengerHold(false);
        step = System.Diagnostics.Stopwatch.GetTimestamp();
        // The member index i is passed for two separate parameters. The route data and landing
        // anchors come from the deployment record.
        var initialised = soldier.InitializeServer(
            _blacksiteMission,
            landingPosition,
            deployment.OutsideMain,
            deployment.InsideMain,
            deployment.OutsideFireExit,
            i,
            i,
            localOffset,
            deployment.InteriorClearRoute);
        RecordRuntimeStep("ReleaseSoldier.InitializeServer", step, true);
        if (!initialised)
        {
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.Blacksite] Native soldier {i} rejected replicated mission initialization.");
            return false;
        }
        // Tracking only after a successful initialisation means TryResolveDeploymentPosition
        // counts this soldier as an occupied slot when later members are placed.
        BlacksiteSoldiers.Add(soldier);
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Blacksite] Released native {soldier.TacticalRole} {i + 1}/" +
                  $"{deployment.SoldierCount} member={soldier.MemberIndex}, squad={soldier.SquadId}, formation={soldier.FormationSlot}, " +
                  $"seed={soldier.AnimationSeed}, health={soldier.ReplicatedHealth}, position={position}, desired={desiredPosition}, " +
                  $"ship={landingPosition}, outsideMain={deployment.OutsideMain}, insideMain={deployment.InsideMain}.");
        return true;
    }

    /// <summary>
    /// Collects the instance IDs of active BlacksiteSoldierAI objects; inactive ones are left out
    /// of the sweep.
    /// </summary>
    private static HashSet<int> CaptureBlacksiteSoldierInstanceIds()
    {
        using var timer = new MoonContractTimingScope("Blacksite.SoldierInstanceSweep");
        var ids = new HashSet<int>();
        foreach (var soldier in UnityEngine.Object.FindObjectsByType<BlacksiteSoldierAI>(FindObjectsInactive.Exclude,
                     FindObjectsSortMode.None))
        {
            if (soldier != null)
                ids.Add(soldier.GetInstanceID());
        }
        return ids;
    }

    /// <summary>
    /// Removes every active soldier whose instance ID is missing from the snapshot from
    /// BlacksiteSoldiers, SpawnedObjects and the round's enemy list. It despawns the soldier over
    /// the network where possible and otherwise destroys it locally. When the snapshot is null,
    /// every active soldier counts as new.
    /// </summary>
    private static void CleanupNewBlacksiteSoldiers(RoundManager round, HashSet<int> soldiersBeforeSpawn, string context)
    {
        BlacksiteSoldierAI[] soldiers = UnityEngine.Object.FindObjectsByType<BlacksiteSoldierAI>(
            FindObjectsInactive.Exclude,
            FindObjectsSortMode.None);
        var cleaned = 0;
        foreach (var soldier in soldiers)
        {
            if (soldier == null ||
                (soldiersBeforeSpawn != null && soldiersBeforeSpawn.Contains(soldier.GetInstanceID())))
                continue;
            var rootObject = soldier.gameObject;
            NetworkObject networkObject = rootObject.GetComponent<NetworkObject>() ?? rootObject.GetComponentInChildren<NetworkObject>(true);
            BlacksiteSoldiers.Remove(soldier);
            SpawnedObjects.Remove(rootObject);
            round?.SpawnedEnemies?.Remove(soldier);
            try
            {
                // A network despawn happens only on the server for an already spawned object. In
                // every other case, including a throwing Despawn, the object is deactivated and
                // then destroyed. Deactivating first stops it acting in the rest of the frame,
                // because Unity defers Destroy.
                if (networkObject != null && networkObject.IsSpawned && IsServer())
                    networkObject.Despawn(true);
                else
                {
                    rootObject.SetActive(false);
                    UnityEngine.Object.Destroy(rootObject);
                }
            }
            catch (Exception e)
            {
                rootObject.SetActive(false);
                UnityEngine.Object.Destroy(rootObject);
                ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Blacksite] Fallback cleanup for incomplete soldier after {context}: {e.Message}");
            }
            // The count includes soldiers cleaned through the fallback path, and a warning is
            // logged only when it is non-zero.
            cleaned++;
        }
        if (cleaned > 0)
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Blacksite] Cleaned {cleaned} incomplete soldier object(s) after {context}.");
    }

    /// <summary>
    /// Asks the ship navigation helper for a collision-clear slot near desiredPosition that can
    /// reach the ship's approach position. The soldier prefab sets the footprint, and live tracked
    /// soldiers' positions count as occupied. position is zero whenever the method returns false.
    /// </summary>
    private static bool TryResolveDeploymentPosition(Vector3 desiredPosition, int index, out Vector3 position)
    {
        position = Vector3.zero;
        // A mask of -1 selects every layer when there is no StartOfRound instance.
        var mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
        var occupied = BlacksiteSoldiers
            .Where(s => s != null && !s.isEnemyDead).Select(s => s.transform.position).ToArray();
        var ship = _blacksiteShip;
        if (ship == null)
            return false;
        if (BlacksiteShipNavigation.TryDeploymentSlot(ship.transform, ContractAssetLoader.BlacksiteSoldierPrefab.transform, desiredPosition,
                ship.ApproachPosition, occupied, mask, out position))
            return true;
        ContractsBootstrap.Log?.LogWarning(
            $"[MoonContracts.Blacksite] No collision-clear deployment slot with a route to the door for member {index}; deployment aborted.");
        return false;
    }

    /// <summary>
    /// The deck-local slot depends on whether the ship is currently hovering. A missing ship counts
    /// as not hovering.
    /// </summary>
    private static Vector3 GetSoldierDeploymentOffset(SoldierDeployment deployment, int index) =>
        deployment.LandingRotation * DeckSlotLocal(index, _blacksiteShip != null && _blacksiteShip.IsHovering);

    /// <summary>
    /// Lays slots out in two columns at x = ±0.65 and rows 1.15 m apart. Rows start at z 10.6 when
    /// hovering and 5.3 when grounded, and index / 2 is integer division. For example, index 3
    /// hovering gives (0.65, 0.1, 10.6 - 1.15) = (0.65, 0.1, 9.45), and index 4 grounded gives
    /// (-0.65, 0.1, 5.3 - 2.3) = (-0.65, 0.1, 3.0).
    /// </summary>
    private static Vector3 DeckSlotLocal(int index, bool hovering)
    {
        return new Vector3(index % 2 == 0 ? -.65f : .65f, .1f, (hovering ? 10.6f : 5.3f) - index / 2 * 1.15f);
    }

    /// <summary>
    /// The cache object is memoised only when the ship bundle hash is non-empty. Without a hash,
    /// each call builds a fresh cache over the same file in the BepInEx config folder, with the
    /// warning log as its reporter.
    /// </summary>
    private static BlacksiteLandingPlacementCache LandingPlacementCache()
    {
        if (_landingPlacementCache != null)
        {
            return _landingPlacementCache;
        }
        var header = new BlacksiteLandingCacheHeader("1.0.7",
            ContractAssetLoader.BlacksiteShipBundleSha256, 1);
        var cache = new BlacksiteLandingPlacementCache(
            Path.Combine(Paths.ConfigPath, "com.zenririx.company.blacksite-landings.json"),
            header,
            message => ContractsBootstrap.Log?.LogWarning(message));
        if (!string.IsNullOrEmpty(header.ShipBundleHash))
        {
            _landingPlacementCache = cache;
        }
        return cache;
    }

    /// <summary>
    /// Puts the landing search back to idle: setup stage 0, no job, no launch ship or mission, no
    /// pending navigation proof, and empty nodes and approach. An incomplete job is logged as
    /// cancelled first. It is also called after a normal completion.
    /// </summary>
    private static void ResetLandingPlacementJob()
    {
        if (_landingJob != null && !_landingJob.Complete)
        {
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Blacksite] Landing search cancelled by round/escalation reset after {Time.realtimeSinceStartup - _landingSearchStarted:0.0}s: {_landingJob.Current.Progress}, {_landingJob.Current.Summary}.");
        }
        _landingBeginStep = 0;
        _landingBeginDeferral.Reset();
        _launchShip = null;
        _launchMission = null;
        BlacksiteShipNavigation.AbandonPendingProof();
        _landingJob = null;
        _landingNodes = Array.Empty<Vector3>();
        _landingApproach = null;
    }

    /// <summary>
    /// Runs one setup stage per call so the work spreads across frames. Stage 1 gathers scene data,
    /// stage 2 resolves the main entrance approach, and any other stage value builds the placement
    /// job. AdvanceLandingPlacementJob keeps calling this until _landingJob is set.
    /// </summary>
    private static void BeginLandingPlacementStep()
    {
        using var tracer = BlacksiteHitchTracer.Scope(BlacksiteHitchScope.BeginLandingJob);
        if (_landingBeginStep == 1)
        {
            using var setupTimer = new MoonContractTimingScope("Blacksite.Landing.Setup");
            // The reset sets _landingBeginStep to 0, so the move to stage 2 at the end of this
            // branch has to come after it.
            ResetLandingPlacementJob();
            BlacksiteWorldLadder.All.Clear();
            using (var ladderTimer = new MoonContractTimingScope("Blacksite.Landing.InteractTriggerSweep"))
            {
                foreach (var trigger in UnityEngine.Object.FindObjectsOfType<InteractTrigger>())
                {
                    // Only ladders with all three anchor transforms are recorded. The delegate
                    // yields true once the trigger has been destroyed or while its usingLadder
                    // flag is set.
                    if (trigger.isLadder && trigger.bottomOfLadderPosition != null && trigger.topOfLadderPosition != null &&
                        trigger.ladderPlayerPositionNode != null)
                        BlacksiteWorldLadder.All.Add(new BlacksiteWorldLadder(trigger.bottomOfLadderPosition, trigger.topOfLadderPosition,
                            trigger.ladderPlayerPositionNode, () => trigger == null || trigger.usingLadder));
                }
            }
            _landingSearchStarted = Time.realtimeSinceStartup;
            // The first progress report falls one RuntimeWindowSeconds after the search start;
            // later reports are rescheduled in AdvanceLandingPlacementJob.
            _landingSearchReportAt = _landingSearchStarted + RuntimeWindowSeconds;
            _landingShip = StartOfRound.Instance?.elevatorTransform != null
                ? StartOfRound.Instance.elevatorTransform.position
                : Vector3.zero;
            _landingMain = FindOutsideMainEntrancePosition();
            using (var nodeTimer = new MoonContractTimingScope("Blacksite.Landing.OutsideNodes"))
            {
                // If the round manager has no outside nodes, the search falls back to a tag
                // lookup, and null entries are dropped before positions are copied.
                GameObject[] nodes = RoundManager.Instance?.outsideAINodes;
                if (nodes == null || nodes.Length == 0)
                {
                    nodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
                }
                _landingNodes = nodes.Where(n => n != null).Select(n => n.transform.position).ToArray();
                _landingMask = StartOfRound.Instance != null ?
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault :
                    -1;
            }
            _landingBeginStep = 2;
        }
        else if (_landingBeginStep == 2)
        {
            using var entranceTimer = new MoonContractTimingScope("Blacksite.Landing.Entrance");
            // Outside reach is passed as a delegate, so the node-reach computation runs only if
            // ResolveEntranceApproach calls it.
            _landingApproach = BlacksiteLandingGeometry.ResolveEntranceApproach(
                _landingMain, _landingMask, () => BlacksiteLandingGeometry.OutsideReach(_landingNodes, _landingMain, _landingMask));
            _landingBeginStep = 3;
        }
        else
        {
            using var createTimer = new MoonContractTimingScope("Blacksite.Landing.CreateSearch");
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Blacksite] Landing search begins: outsideMain={_landingMain}, " +
                      $"entranceNav={_landingApproach.Nav}, entranceReachable={_landingApproach.Resolved} ({_landingApproach}), crewShip={_landingShip}, nodes={_landingNodes.Length}.");
            // This fills _datumDrops, which ResolveFootToDeck reads on the next line, so the order
            // of these two calls matters.
            LogCrewShipDatum(_landingMask);
            _landingFootToDeck = BlacksiteLandingGearPolicy.ResolveFootToDeck(_datumDrops[0],
                _datumDrops[1], _datumDrops[2], out var datumVerdict);
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Blacksite] Landing gear target: footToDeck={_landingFootToDeck:0.00} ({datumVerdict}).");
            // The configured count is limited to 1–10; for example, 0 becomes 1 and 25 becomes 10.
            var soldierCount = Mathf.Clamp(ContractsBootstrap.BlacksiteRetrievalSoldierCount.Value, 1,
                10);
            var escalationLevel = StartOfRound.Instance != null
                ? StartOfRound.Instance.currentLevel
                : null;
            // With no current level, the cache key is null and the job gets no cache scope.
            // Otherwise the key combines scene, level id, soldier count, crew ship position and
            // foot-to-deck height.
            BlacksiteLandingCacheKey? cacheScope = escalationLevel != null
                ? new BlacksiteLandingCacheKey(escalationLevel.sceneName, escalationLevel.levelID, soldierCount,
                    _landingShip, _landingFootToDeck)
                : null;
            _landingJob = new BlacksiteLandingPlacementJob(
                _landingApproach,
                _landingShip,
                _landingNodes,
                _landingMask,
                _landingFootToDeck,
                soldierCount, cacheScope,
                LandingPlacementCache(),
                ContractsBootstrap.BlacksiteLandingPlacementCacheEnabled.Value,
                line => ContractsBootstrap.Log?.LogInfo(line));
        }
    }

    /// <summary>
    /// Samples the ground drop below the crew ship deck at its centre and 2 m to each side along
    /// deck.right, skipping the ship's own hull. A sample stays NaN when nothing below qualifies,
    /// and the method returns false only when there is no deck transform.
    /// </summary>
    private static bool TryMeasureCrewShipDatum(int mask, out float atPort, out float atCentre, out float atStarboard,
        out string deckName)
    {
        atPort = atCentre = atStarboard = float.NaN;
        deckName = "none";
        Transform deck = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        if (deck == null)
            return false;
        Transform hull = CrewHull(deck);
        deckName = deck.name;
        atPort = TerrainBelow(deck.position + deck.right * -2f, hull, mask);
        atCentre = TerrainBelow(deck.position, hull, mask);
        atStarboard = TerrainBelow(deck.position + deck.right * 2f, hull, mask);
        return true;
    }

    /// <summary>
    /// Walks from the deck up through its parents. The last match wins, so the outermost ancestor
    /// whose name starts with "HangarShip" becomes the hull; if none match, the deck itself is
    /// used.
    /// </summary>
    private static Transform CrewHull(Transform deck)
    {
        Transform hull = deck;
        for (Transform t = deck; t != null; t = t.parent)
        {
            if (t.name.StartsWith("HangarShip", StringComparison.Ordinal))
                hull = t;
        }
        return hull;
    }

    private static void LogCrewShipDatum(int mask)
    {
        // The drops are reset to NaN first, so a missing deck leaves no stale values for
        // ResolveFootToDeck.
        _datumDrops[0] = _datumDrops[1] = _datumDrops[2] = float.NaN;
        if (!TryMeasureCrewShipDatum(mask, out _datumDrops[0], out _datumDrops[1], out _datumDrops[2], out string deckName))
            return;
        Transform deck = StartOfRound.Instance.elevatorTransform;
        Transform hull = CrewHull(deck);
        string drops = "";
        for (var i = 0; i < 3; i++)
            drops += (i > 0 ? ", " : "") + (float.IsNaN(_datumDrops[i]) ? "none" : _datumDrops[i].ToString("0.00"));
        // The lowest hull point is the minimum renderer bounds y over all hull renderers,
        // including inactive ones, and is reported relative to the deck height.
        float lowestHullY = float.PositiveInfinity;
        string lowestHullName = "none";
        Renderer[] hullRenderers = hull.GetComponentsInChildren<Renderer>(true);
        if (hullRenderers != null)
        {
            foreach (Renderer hullRenderer in hullRenderers)
            {
                if (hullRenderer == null) continue;
                float hullY = hullRenderer.bounds.min.y;
                if (hullY < lowestHullY) { lowestHullY = hullY; lowestHullName = hullRenderer.name; }
            }
        }
        string hullText = float.IsPositiveInfinity(lowestHullY) ? "none" : (lowestHullY - deck.position.y).ToString("0.00") + " m";
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Blacksite] Crew ship datum: deckY={deck.position.y:0.00}, terrainBelowDeck=[{drops}] m, lowestHull={hullText} ({lowestHullName}), deck={deckName}.");
    }

    /// <summary>
    /// Casts straight down from 0.5 m above origin for 60 m into the shared DatumHits buffer and
    /// returns the smallest downward distance to a non-hull hit. Hits more than 0.01 m above origin
    /// are ignored, and NaN means nothing qualified. For example, hits at 3 m and 7 m below origin
    /// return 3.
    /// </summary>
    private static float TerrainBelow(Vector3 origin, Transform hull, int mask)
    {
        int hits = Physics.RaycastNonAlloc(origin + Vector3.up * 0.5f, Vector3.down, DatumHits,
            60f, mask, QueryTriggerInteraction.Ignore);
        float drop = float.NaN;
        for (int h = 0; h < hits; h++)
        {
            RaycastHit hit = DatumHits[h];
            // RaycastNonAlloc returns hits in no guaranteed order, so every hit is scanned for the
            // minimum.
            if (hit.collider == null || (hull != null && hit.collider.transform.IsChildOf(hull)))
                continue;
            float d = origin.y - hit.point.y;
            if (d < -0.01f)
                continue;
            if (float.IsNaN(drop) || d < drop)
                drop = d;
        }
        return drop;
    }

    /// <summary>
    /// Returns false while the search is still setting up or running. It returns true exactly once
    /// per search, when the job concludes, with placed and plan filled in. The reset at the end
    /// clears _landingJob, so the next call starts setup again.
    /// </summary>
    private static bool AdvanceLandingPlacementJob(out bool placed, out BlacksiteLandingPlan plan)
    {
        placed = false;
        plan = default;
        if (_landingJob == null)
        {
            BeginLandingPlacementStep();
            return false;
        }
        var elapsed = Time.realtimeSinceStartup - _landingSearchStarted;
        // Once the elapsed real time reaches the configured maximum, the job is concluded at the
        // bound in place of another slice.
        if (!_landingJob.Complete && elapsed >= ContractsBootstrap.BlacksiteLandingSearchMaxSeconds.Value)
        {
            ConcludeLandingSearchAtBound(elapsed);
        }
        else
        {
            using (var advanceTimer = new MoonContractTimingScope("Blacksite.Landing.Advance"))
            {
                _landingJob.Advance(ContractsBootstrap.BlacksiteLandingSliceMilliseconds.Value,
                    ContractsBootstrap.BlacksiteLandingOutsideSliceMilliseconds.Value);
            }
        }
        var result = _landingJob.Current;
        if (!_landingJob.Complete)
        {
            // While the job runs, progress is logged at most once per RuntimeWindowSeconds.
            if (Time.realtimeSinceStartup >= _landingSearchReportAt)
            {
                using var progressTimer = new MoonContractTimingScope("Blacksite.Landing.ProgressReport");
                _landingSearchReportAt = Time.realtimeSinceStartup + RuntimeWindowSeconds;
                ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Blacksite] Landing search progress after {Time.realtimeSinceStartup - _landingSearchStarted:0.0}s: {result.Progress}.");
            }
            return false;
        }
        using var completionTimer = new MoonContractTimingScope("Blacksite.Landing.Completion");
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Blacksite] Landing placement evaluated {result.Summary}.");
        placed = _landingJob.Found;
        if (placed)
        {
            plan = _landingJob.Plan;
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Blacksite] Landing accepted origin={plan.Origin} yaw={plan.Rotation.eulerAngles.y:0.0} " +
                      $"{result.Detail} drop={plan.Access.DropHeight:0.00}m ladder={plan.Access.LadderSide}, walkingRoute={result.RouteMetres:0.0}m (both directions).");
        }
        else
        {
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Blacksite] Could not find a valid ship landing point ({result.FailureReason ?? "no reason recorded"}); escalation skipped.");
        }
        var evaluation = "Landing";
        // Status is "hover" or "ground" for an accepted plan and "none" otherwise; foot and origin
        // are null when nothing was placed.
        var status = placed ? (plan.Hover ? "hover" : "ground") : "none";
        var reason = result.FailureReason;
        var totalSeconds = Time.realtimeSinceStartup - _landingSearchStarted;
        var slices = result.Slices;
        var maxSlice = result.MaxSliceMilliseconds;
        var approach = result.Approaches;
        Vector3? foot = placed ? plan.Foot : null;
        Vector3? origin = placed ? plan.Origin : null;
        BlacksiteDiagnostics.Log(evaluation, BlacksiteLandingSearch.FormatLandingLine(status, reason, totalSeconds,
            slices, maxSlice, approach, foot, origin, result.LipNavGap, _landingJob.CacheOutcome));
        // The reset comes after CacheOutcome is read above, because it discards _landingJob.
        ResetLandingPlacementJob();
        return true;
    }

    /// <summary>
    /// Forces the job to finish. When ConcludeAtBound still yields a plan, the warning names the
    /// returned foot prefix; otherwise it reports that the escalation is skipped.
    /// </summary>
    private static void ConcludeLandingSearchAtBound(float searchSeconds)
    {
        using var timer = new MoonContractTimingScope("Blacksite.Landing.Bound");
        var prefix = _landingJob.ConcludeAtBound();
        var result = _landingJob.Current;
        var verdict = result.Found
            ? $"using best candidate (hover foot {prefix} in walking order, route {result.RouteMetres:0.0} m both ways, corridor obstructed)"
            : "no plan; escalation skipped";
        ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Blacksite] Landing search hit the bound after {_landingJob.TotalSlices} frames / {searchSeconds * 1000f:0} ms; {verdict}.");
    }

    /// <summary>
    /// Spawns the object's root NetworkObject on the server, with destroyWithScene set to false.
    /// Nothing happens on clients, for a null object, without a root NetworkObject, or when it is
    /// already spawned, and a spawn exception is logged rather than rethrown.
    /// </summary>
    private static void SpawnNetworkObject(GameObject obj)
    {
        if (obj == null || !IsServer())
            return;
        NetworkObject netObj = obj.GetComponent<NetworkObject>();
        if (netObj == null || netObj.IsSpawned) return;
        try
        {
            using var timer = new MoonContractTimingScope("Blacksite.Ship.NetworkSpawn.NGO");
            netObj.Spawn(false);
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogWarning("[MoonContracts.Blacksite] Network spawn failed for " + obj.name + ": " + ex.Message);
        }
    }
}
