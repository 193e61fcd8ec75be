/*
 * Runs the Shadow Raid contract on the server: it gets the objective drill to the crew through the
 * item dropship, places shipping containers in the generated interior, stocks an embedded cache in
 * each, and removes this round's objects at run reset. UpdateRuntime is the per-frame entry point;
 * it drives the drill delivery and fallback polls, a frame-budgeted tile warmup that must finish
 * before marker preparation picks the staging room and authored poses, and then a throttled,
 * staged spawn that finishes containers before rewards and advances one procedural container or
 * one cache per pass. All state is static and shared between these paths, and ResetRunState clears
 * it after purging tracked objects. Every spawned object is recorded both in SpawnedObjects and in
 * ShadowRaidRoundRegistry, so opens, encounters and rewards act only on containers the registry
 * reports live in the current round. Dropship hooks, marker building and the Blacksite retrieval
 * queries read the same fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using TelviVia.Bootstrap;
using TelviVia.Core;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations._Shared;
using TelviVia.Facility.Interior;
using TelviVia.Facility.Interior.Placement;
using ZENRIRIXCore.Modules.Sales;

namespace TelviVia.Contracts.ShadowRaid;

/// <summary>
/// Shadow Raid lifecycle:
/// - A dropship delivers the Shadow Raid Drill.
/// - Containers are spawned from authored placement poses, or procedurally when none match.
/// - The container whose embedded cache holds the objective Hard Drive is chosen
///   deterministically from the round seed; the other containers hold rolled loot.
/// </summary>
internal static class ShadowRaidContract
{
    /// <summary>
    /// Holds one procedural placement run that is spawned across several passes, one container at a
    /// time. It pins the dungeon it was resolved against, so ContinueProceduralSpawnBatch can
    /// notice a regenerated interior and give back the placements it never used.
    /// </summary>
    private sealed class ProceduralSpawnBatch
    {
        /// <summary>
        /// Placements copied out of ResolvedPlacementScratch; entries from NextIndex onward are
        /// still reserved in BreachContainerPlacer and must be handed back through
        /// ReleaseUnspawnedPlacements if the batch is abandoned.
        /// </summary>
        internal readonly List<BreachContainerPlacement> Placements;
        internal readonly GameObject Prefab;
        internal readonly Dungeon Dungeon;
        /// <summary>
        /// Search summary captured from BreachContainerPlacer.LastSearchCounts when the batch was
        /// built; it only feeds the completion log.
        /// </summary>
        internal readonly string SearchCounts;
        /// <summary>
        /// Index of the next placement to spawn. ContinueProceduralSpawnBatch advances it before
        /// spawning, so a placement whose spawn fails or throws is not tried again.
        /// </summary>
        internal int NextIndex;
        /// <summary>
        /// Number of containers that actually spawned; this is the value returned once the batch
        /// finishes, and zero triggers the 30-second search backoff.
        /// </summary>
        internal int Spawned;
        /// <summary>
        /// Container whose ConfigureRuntime left deferred parts. The next pass finishes those parts
        /// before any new spawn, so at most one container is ever half-built.
        /// </summary>
        internal BreachContainerController PendingRuntimeParts;

        internal ProceduralSpawnBatch(List<BreachContainerPlacement> placements, GameObject prefab,
            Dungeon dungeon, string searchCounts)
        {
            Placements = placements;
            Prefab = prefab;
            Dungeon = dungeon;
            SearchCounts = searchCounts;
        }
    }

    /// <summary>
    /// Stocks one container's embedded cache per pass. Loot is rolled once here at construction, so
    /// a stalled index that is retried later reuses the same choice; the pinned dungeon lets
    /// SpawnRewardPropsInsideContainers discard the batch after a regeneration.
    /// </summary>
    private sealed class RewardBatch
    {
        internal readonly List<BreachContainerController> Containers;
        internal readonly int ObjectiveIndex;
        internal readonly Item HardDriveItem;
        internal readonly ContainerLootChoice[] Loot;
        internal readonly Dungeon Dungeon;
        internal int NextIndex;
        internal int Stocked;
        internal bool HardDriveConfigured;

        internal RewardBatch(List<BreachContainerController> containers, int objectiveIndex,
            Item hardDriveItem, List<ContainerLootChoice> loot, Dungeon dungeon)
        {
            Containers = containers;
            ObjectiveIndex = objectiveIndex;
            HardDriveItem = hardDriveItem;
            // Loot is parallel to Containers by index; the objective container's slot is left at
            // its default value because it receives the hard drive instead.
            Loot = new ContainerLootChoice[containers.Count];
            var rollable = new List<WeightedLootEntry>(loot.Count);
            // The weighted entries are built in the same order as the loot choices, so the index
            // PickIndex returns points straight back into the loot list.
            foreach (var choice in loot) rollable.Add(new WeightedLootEntry(choice.Item.itemName, choice.Weight, choice.Count));
            for (var i = 0; i < containers.Count; i++)
                if (i != objectiveIndex) Loot[i] = loot[WeightedLootPool.PickIndex(rollable, UnityEngine.Random.value)];
            Dungeon = dungeon;
        }
    }

    /// <summary>
    /// One usable loot option: an Item resolved from the game's item list, the weight it carries
    /// into the roll, and the count later handed to ConfigureContainedLootServer.
    /// </summary>
    private readonly struct ContainerLootChoice
    {
        internal readonly Item Item;
        internal readonly int Weight;
        internal readonly int Count;

        internal ContainerLootChoice(Item item, int weight, int count)
        {
            Item = item;
            Weight = weight;
            Count = count;
        }
    }

    /// <summary>
    /// Set only once both containers and rewards are placed; UpdateRuntime then skips all spawn
    /// work for the rest of the run.
    /// </summary>
    private static bool _initialized;
    /// <summary>
    /// Staging tile chosen by TryGetPlacement. It is valid only while _hasCachedPlacement is set
    /// and its Tile is still alive.
    /// </summary>
    private static InteriorTileSelection _cachedSelection;
    private static List<InteriorApproachAnchor> _cachedApproaches;
    private static bool _hasCachedPlacement;
    /// <summary>
    /// Authored poses resolved for the "blacksite-container" consumer. Null means not resolved yet;
    /// an empty result is never stored, so resolution is retried every 5 seconds.
    /// </summary>
    private static List<Facility.Interior.Placement.Authored.AuthoredInteriorPlacementPose> _cachedAuthoredContainers;
    /// <summary>
    /// Marker preparation fingerprint: prepared flag, tile hash and anchor count. A mismatch with a
    /// fresh computation clears all cached marker state.
    /// </summary>
    private static bool _markerStatePrepared;
    private static int _markerDungeonHash;
    /// <summary>
    /// Entrance count when anchors are validated, or -(count+1) when they are not, so a change in
    /// validation alone also invalidates the cached state.
    /// </summary>
    private static int _markerAnchorCount;
    /// <summary>
    /// Retry timers on unscaled time, so they keep running while game time is paused or scaled.
    /// </summary>
    private static float _nextRoomPreparationRetryAt;
    private static float _nextAuthoredPreparationRetryAt;
    private static float _nextMarkerPreparationAt;
    /// <summary>
    /// Upper limit on tiles warmed per pass. Only tiles that are actually classified count; null or
    /// excluded tiles are skipped without using a slot.
    /// </summary>
    private const int MarkerWarmTilesPerPass = 2;
    /// <summary>
    /// Per-frame ceiling, in milliseconds, on the shared contract budget; the warmup stops early
    /// once time already spent this frame plus its own pass reaches it.
    /// </summary>
    private const double MarkerWarmBudgetMilliseconds = 2d;
    /// <summary>
    /// Squared distance, so entrance positions within 0.01 units of each other count as the same
    /// anchor.
    /// </summary>
    private const float EntranceEqualityToleranceSquared = 0.0001f;

    /// <summary>
    /// Warmup progress: which dungeon, tile count and entrance set it walks, and a cursor into
    /// AllTiles. Any change to the first three restarts the cursor at zero.
    /// </summary>
    private static Dungeon _markerWarmDungeon;
    private static int _markerWarmTileCount;
    private static List<Vector3> _markerWarmEntrances;
    private static int _markerWarmCursor;
    private static bool _markerWarmComplete;
    private static float _nextMarkerWarmAttemptAt;
    /// <summary>
    /// Spawn progress flags for the current run. TrySpawnPrototype sets _containersSpawned before
    /// _rewardSpawned and never starts rewards without containers.
    /// </summary>
    private static bool _containersSpawned;
    private static bool _rewardSpawned;
    private static bool _hardDriveFound;
    private static bool _drillCompleted;
    /// <summary>
    /// Set once the drill has been ordered. It blocks EnsureDrillDelivery from ordering again until
    /// a cancel or the vehicle-wait path clears it.
    /// </summary>
    private static bool _drillDeliveryRequested;
    private static bool _drillDelivered;
    /// <summary>
    /// True while the drill is still owed to the dropship. The door-open hooks and the fallback
    /// poll act only while it is set.
    /// </summary>
    private static bool _drillPendingDropshipSpawn;
    /// <summary>
    /// Set once the drill index sits in the terminal order or in the dropship's cargo list. The
    /// fallback poll then waits for the game's own delivery until the 12-second timeout.
    /// </summary>
    private static bool _drillQueuedInVanillaDropship;
    private static bool _loggedFallbackScanGate;
    /// <summary>
    /// Last doors-open reading from the fallback poll, used to detect the closed-to-open edge.
    /// </summary>
    private static bool _drillFallbackDoorsSeenOpen;
    private static bool _drillDeliveryTimeoutHandled;
    private static bool _loggedVanillaDropshipPrep;
    private static bool _loggedNoAuthoredContainerMatch;
    /// <summary>
    /// Reflection handles for private ItemDropship members, looked up once on first use and reused
    /// afterwards.
    /// </summary>
    private static MethodInfo _dropshipLandMethod;
    private static FieldInfo _dropshipDoorsOpenedField;
    private static FieldInfo _dropshipItemsToDeliverField;
    /// <summary>
    /// -1 when unknown; otherwise the drill's index into Terminal.buyableItemsList, used to find
    /// and remove its entries in the terminal order and in the cargo lists.
    /// </summary>
    private static int _drillTerminalItemIndex = -1;
    /// <summary>
    /// Cached scene lookups. A destroyed instance compares equal to null in Unity, so FindDropship
    /// and FindTerminal search again after a scene change.
    /// </summary>
    private static ItemDropship _cachedDropship;
    private static Terminal _cachedTerminal;
    private static bool _loggedMissingDropship;
    private static bool _loggedUnavailableDrillItem;
    private static bool _loggedMissingDoorsOpenedField;
    /// <summary>
    /// Game time when the drill was ordered. Zero means no request, which also disables the
    /// 12-second delivery timeout.
    /// </summary>
    private static float _drillDeliveryRequestedAt;
    private static float _nextDrillSpawnAttemptAt;
    private static float _nextDrillFallbackPollAt;
    private static float _nextRoomSpawnAttemptAt;
    private static float _nextProceduralContainerSearchAt;
    // The active round's object identities. Objects spawned by PREVIOUS rounds reach
    // us through `StartOfRound.ResetMiscValues()` without a clean round end (a crash,
    // the balance-debug redeploy), so anything found at run reset belongs to a
    // previous round and is purged rather than adopted as part of this one.
    private static readonly List<NetworkObject> SpawnedObjects = new();
    /// <summary>
    /// Network ids of containers this class placed in the current round; rewards are only offered
    /// to these.
    /// </summary>
    private static readonly List<ulong> PlacedContainerIdsThisRound = new();
    /// <summary>
    /// Deferrals that let marker preparation and warmup run only on frames the shared contract
    /// budget allows.
    /// </summary>
    private static readonly ContractFrameDeferral MarkerPreparationDeferral = new();
    private static readonly ContractFrameDeferral MarkerWarmDeferral = new();
    /// <summary>
    /// Step names handed to InteriorInjectionService.TrySpawnPrefabInstance for each container
    /// spawn.
    /// </summary>
    private static readonly string[] ContainerSpawnStepNames =
    {
        "ShadowRaid.Place.Spawn.Container.Instantiate",
        "ShadowRaid.Place.Spawn.Container.Activate",
        "ShadowRaid.Place.Spawn.Container.NetworkSpawn",
        "ShadowRaid.Place.Spawn.Container.Parent"
    };
    /// <summary>
    /// Reused list the placer fills. It is copied into a new list before a batch keeps it, and it
    /// is cleared on both sides of that copy.
    /// </summary>
    private static readonly List<BreachContainerPlacement> ResolvedPlacementScratch = new();
    private static ProceduralSpawnBatch _proceduralSpawnBatch;
    private static RewardBatch _rewardBatch;
    private static readonly ShadowRaidContainerEncounters ContainerEncounters = new();
    /// <summary>
    /// Containers whose cache was stocked, keyed by network id. The encounter drain spawns Hoarding
    /// Bugs only at these.
    /// </summary>
    private static readonly Dictionary<ulong, BreachContainerController> StockedContainers = new();
    /// <summary>
    /// Enemy type whose prefab carries HoarderBugAI. It is found once by a full resource scan and
    /// reused for the rest of the run.
    /// </summary>
    private static EnemyType _hoardingBugType;
    /// <summary>
    /// Mirrors the last staged result of TrySpawnPrototype. While it is set, the next pass skips
    /// the marker gate and goes straight to spawning.
    /// </summary>
    private static bool _stagedPlacementPending;
    internal static bool DrillDelivered => _drillDelivered;
    internal static bool DrillAttached => FindActiveDrill()?.Attached ?? false;
    /// <summary>
    /// Sticky flag: the assignment inside the expression stores the first true answer from
    /// BreachContainerController, and later reads skip the query.
    /// </summary>
    internal static bool DrillCompleted => _drillCompleted || (_drillCompleted = BreachContainerController.HasCompletedDrill());
    internal static float DrillRemainingSeconds => FindActiveDrill()?.RemainingSeconds ?? 0f;
    internal static bool HardDriveFound => _hardDriveFound;
    internal static bool DriveExtracted => _driveExtracted;
    private static bool _driveExtracted;

    /// <summary>
    /// Returns true only on the first call in a run, so the caller can react exactly once;
    /// ResetRunState clears the flag.
    /// </summary>
    internal static bool NoteDriveDeparted()
    {
        if (_driveExtracted) return false;
        _driveExtracted = true;
        ContractsBootstrap.Log?.LogInfo("[MoonContracts.ShadowRaid] Hard drive extracted by the recovery team; contract voided.");
        return true;
    }

    /// <summary>
    /// Once the drive has been extracted this returns the default reading without asking the
    /// possession reader.
    /// </summary>
    internal static TelviVia.Escalations.BlacksiteRetrieval.BlacksitePossessionReading RefreshBlacksitePossession()
    {
        return _driveExtracted
            ? default
            : TelviVia.Escalations.BlacksiteRetrieval.BlacksitePossessionReader.Read(
                TelviVia.Escalations.BlacksiteRetrieval.BlacksiteObjectiveKind.ShadowDrive);
    }

    /// <summary>
    /// Order matters here. The procedural batch hands back its reservations before it is dropped,
    /// and PurgeRoundObjects runs while SpawnedObjects still lists this round's objects; only after
    /// that are the lists cleared and the registry moved to a new round.
    /// </summary>
    internal static void ResetRunState()
    {
        _initialized = false;
        ClearObjectiveMarkerState();
        _nextMarkerPreparationAt = 0f;
        MarkerPreparationDeferral.Reset();
        ResetMarkerWarmup();
        _containersSpawned = false;
        _rewardSpawned = false;
        _hardDriveFound = false;
        _driveExtracted = false;
        _drillCompleted = false;
        _drillDeliveryRequested = false;
        _drillDelivered = false;
        _drillPendingDropshipSpawn = false;
        _drillQueuedInVanillaDropship = false;
        _loggedVanillaDropshipPrep = false;
        _loggedFallbackScanGate = false;
        _drillFallbackDoorsSeenOpen = false;
        _drillDeliveryTimeoutHandled = false;
        _loggedNoAuthoredContainerMatch = false;
        _loggedMissingDropship = false;
        _loggedUnavailableDrillItem = false;
        _cachedTerminal = null;
        _drillDeliveryRequestedAt = 0f;
        _nextDrillSpawnAttemptAt = 0f;
        _nextDrillFallbackPollAt = 0f;
        _nextRoomSpawnAttemptAt = 0f;
        _nextProceduralContainerSearchAt = 0f;
        // Placer scan state is reset before the batch release below, which hands reservations back
        // to the same placer.
        BreachContainerPlacer.ResetScanState();
        if (_proceduralSpawnBatch != null) ReleaseUnspawnedPlacements(_proceduralSpawnBatch);
        _proceduralSpawnBatch = null;
        _rewardBatch = null;
        ContainerEncounters.Reset();
        StockedContainers.Clear();
        _hoardingBugType = null;
        _stagedPlacementPending = false;
        PurgeRoundObjects();
        SpawnedObjects.Clear();
        PlacedContainerIdsThisRound.Clear();
        BreachContainerController.PurgeRound();
        ShadowRaidCargoCrate.PurgeRound();
        // Started last, so the purge log above still names the round whose objects it removed.
        ShadowRaidRoundRegistry.BeginNewRound();
    }

    /// <summary>
    /// Removes every object this round spawned, on the server, before `ResetMiscValues`
    /// wipes its records. Surviving ones were otherwise adopted onto the next live round:
    /// a container from a crashed round is still lockable/openable and `OnDestroyed`s
    /// against the new round's state. Crew-secured objects stay — a contained or ground
    /// drive between rounds is deliverable loot, not a leak, and vanilla collects stray
    /// ship props at round start anyway.
    /// </summary>
    private static void PurgeRoundObjects()
    {
        // Nothing tracked means nothing to despawn or report.
        if (SpawnedObjects.Count == 0)
            return;

        var manager = NetworkManager.Singleton;
        // Despawning is allowed only while this instance is a listening server.
        var serverUp = manager != null && manager.IsListening && manager.IsServer;
        var despawned = 0;
        var skippedNetcodeDown = 0;
        var skippedCrewSecured = 0;
        var skippedNotServerSpawned = 0;
        var despawnedContainers = 0;
        var despawnedCrates = 0;
        var despawnedDrives = 0;
        var despawnedDrills = 0;
        var despawnedHoardingBugs = 0;
        // Walks the list from the end. Nothing is removed inside the loop; ResetRunState clears
        // the list afterwards.
        for (var i = SpawnedObjects.Count - 1; i >= 0; i--)
        {
            var spawnedObject = SpawnedObjects[i];
            // Destroyed Unity objects compare equal to null and are passed over without being
            // counted.
            if (spawnedObject == null)
                continue;

            if (!serverUp)
            {
                // Touching netcode while the server is not listening would fail
                // inside Despawn, so these objects are only counted.
                skippedNetcodeDown++;
                continue;
            }

            // Objects that are not currently network-spawned are counted but left alone.
            if (!spawnedObject.IsSpawned)
            {
                skippedNotServerSpawned++;
                continue;
            }

            // Crew-secured objects stay and are counted as skipped.
            if (IsCrewSecured(spawnedObject))
            {
                skippedCrewSecured++;
                continue;
            }

            var kind = ResolveRoundObjectKind(spawnedObject);
            // Hoarding Bugs are removed through RoundManager's enemy despawn rather than a bare
            // Despawn. With no RoundManager they are counted as netcode-down skips.
            if (kind == ShadowRaidObjectKind.HoardingBug)
            {
                if (RoundManager.Instance == null)
                {
                    skippedNetcodeDown++;
                    continue;
                }
                RoundManager.Instance.DespawnEnemyOnServer(spawnedObject);
            }
            else
            {
                spawnedObject.Despawn();
            }
            despawned++;
            // Any kind without its own case, Container included, is counted under containers.
            switch (kind)
            {
                default:
                    despawnedContainers++;
                    break;
                case ShadowRaidObjectKind.Crate:
                    despawnedCrates++;
                    break;
                case ShadowRaidObjectKind.Drive:
                    despawnedDrives++;
                    break;
                case ShadowRaidObjectKind.Drill:
                    despawnedDrills++;
                    break;
                case ShadowRaidObjectKind.HoardingBug:
                    despawnedHoardingBugs++;
                    break;
            }
        }

        var totalSkipped = skippedNetcodeDown + skippedCrewSecured + skippedNotServerSpawned;
        // No log when nothing was despawned and nothing was skipped.
        if (despawned == 0 && totalSkipped == 0)
            return;

        // The skip breakdown is appended only when something was skipped; for example, two held
        // drives give ", skipped=2: netcodeDown=0, crewSecured=2, notSpawned=0".
        var skippedSummary = totalSkipped == 0
            ? string.Empty
            : $", skipped={totalSkipped}: netcodeDown={skippedNetcodeDown}, crewSecured={skippedCrewSecured}, notSpawned={skippedNotServerSpawned}";
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.ShadowRaid] Purged {despawned} Shadow Raid object(s) from round {ShadowRaidRoundRegistry.CurrentRound} at run reset " +
            $"(containers={despawnedContainers}, crates={despawnedCrates}, drives={despawnedDrives}, drills={despawnedDrills}, hoardingBugs={despawnedHoardingBugs}{skippedSummary}).");
    }

    /// <summary>
    /// Treats an object as crew-secured when its GrabbableObject is in the ship room or elevator,
    /// held, pocketed, or has a holder. Objects without a GrabbableObject component are never
    /// secured by this test.
    /// </summary>
    private static bool IsCrewSecured(NetworkObject spawnedObject)
    {
        var grabbable = spawnedObject.GetComponent<GrabbableObject>();
        return grabbable != null
            && (grabbable.isInShipRoom || grabbable.isInElevator || grabbable.isHeld
                || grabbable.isPocketed || grabbable.playerHeldBy != null);
    }

    private static ShadowRaidObjectKind ResolveRoundObjectKind(NetworkObject spawnedObject)
    {
        // A kind recorded by TrackSpawnedObject at spawn time wins. The component fallback below
        // never yields HoardingBug, so an unregistered bug is treated as a container and removed
        // with a plain Despawn.
        if (ShadowRaidRoundRegistry.TryGetKind(spawnedObject.NetworkObjectId, out var registeredKind))
            return registeredKind;

        // Fallback classification on component identity for objects the registry does
        // not know; this keeps the purge safe regardless.
        if (spawnedObject.GetComponent<ShadowRaidCargoCrate>() != null)
            return ShadowRaidObjectKind.Crate;
        if (spawnedObject.GetComponent<BreachHardDriveItem>() != null)
            return ShadowRaidObjectKind.Drive;
        if (spawnedObject.GetComponent<BreachDrillItem>() != null)
            return ShadowRaidObjectKind.Drill;

        return ShadowRaidObjectKind.Container;
    }

    /// <summary>
    /// Adds each object to SpawnedObjects at most once, but registers its kind again on every call.
    /// </summary>
    private static void TrackSpawnedObject(NetworkObject spawnedObject, ShadowRaidObjectKind kind)
    {
        if (spawnedObject == null)
            return;
        if (!SpawnedObjects.Contains(spawnedObject))
            SpawnedObjects.Add(spawnedObject);
        ShadowRaidRoundRegistry.Register(spawnedObject.NetworkObjectId, kind);
    }

    /// <summary>
    /// Only the first report in a run sets the flag and logs; the source string appears only in the
    /// log.
    /// </summary>
    internal static void NotifyHardDriveFound(string source)
    {
        if (_hardDriveFound)
            return;

        _hardDriveFound = true;
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.ShadowRaid] Hard drive objective completed via {source}.");
    }

    /// <summary>
    /// Picks the container at the same seeded index SelectObjectiveContainerIndex gives the reward
    /// batch, but counted over the current active-container snapshot. It succeeds only when that
    /// container reports an embedded hard-drive target; the pose is taken from the crate, and the
    /// drive's NetworkObject is null when no drive is reported.
    /// </summary>
    internal static bool TryGetBlacksiteRetrievalTarget(out TelviVia.Escalations.BlacksiteRetrieval.BlacksiteRetrievalTargetPose target)
    {
        target = default;
        var containers = BreachContainerController.GetActiveContainersSnapshot();
        if (containers.Count == 0)
            return false;

        var index = SelectObjectiveContainerIndex(containers.Count);
        var container = containers[index];
        if (container == null ||
            !container.TryGetEmbeddedHardDriveTarget(out var crate, out var drive))
            return false;

        var containerObject = container.GetComponent<NetworkObject>();
        var crateObject = crate.GetComponent<NetworkObject>();
        var driveObject = drive != null ? drive.GetComponent<NetworkObject>() : null;
        target = new TelviVia.Escalations.BlacksiteRetrieval.BlacksiteRetrievalTargetPose(
            crate.transform.position,
            crate.transform.rotation,
            containerObject,
            crateObject,
            driveObject,
            "shadow-raid-embedded-cache");
        return true;
    }

    internal static void RemoveReturnedDrillsFromShip(string reason)
    {
        BreachDrillItem.RemoveReturnedDrillsFromShip(reason);
    }

    /// <summary>
    /// Per-frame entry point. Drill and marker work runs on any instance while the contract is
    /// active, and cancellation runs when it is not; container and reward spawning continue only on
    /// the server once the ship has landed.
    /// </summary>
    internal static void UpdateRuntime()
    {
        var shadowRaidActive = IsShadowRaidContractActive();
        if (shadowRaidActive)
        {
            using (new MoonContractTimingScope("ShadowRaid.Drill"))
            {
                EnsureDrillDelivery();
                EnsureDrillFallbackSpawn();
            }
            // Warmup advances every frame while active. Marker preparation from here runs only
            // before landing, once warmup has finished and the state is not already prepared.
            AdvanceMarkerWarmup();
            var startOfRoundForMarkers = StartOfRound.Instance;
            if (_markerWarmComplete && !_markerStatePrepared &&
                startOfRoundForMarkers != null && !startOfRoundForMarkers.shipHasLanded)
                UpdateObjectiveMarkerState();
        }
        else
        {
            // With the contract inactive, any pending drill order is cancelled; the cancel itself
            // returns early on clients and when nothing is pending.
            CancelPendingDrillDelivery("inactive contract");
        }
        // Drained whether or not the contract is active; the flag is passed through so the drain's
        // server check fails when it is off.
        DrainContainerEncounterServer(shadowRaidActive);
        // Spawning is finished for the run once all three flags are set.
        if (!shadowRaidActive || (_initialized && _containersSpawned && _rewardSpawned))
        {
            return;
        }

        var roundManager = RoundManager.Instance;
        var startOfRound = StartOfRound.Instance;
        // Spawning needs a landed ship that is neither in ship phase nor leaving, on the server.
        if (roundManager == null ||
            startOfRound == null ||
            !IsServerRuntime() ||
            !startOfRound.shipHasLanded ||
            startOfRound.inShipPhase ||
            startOfRound.shipIsLeaving)
        {
            return;
        }

        // At most one spawn attempt every 1.5 seconds of game time.
        if (Time.time < _nextRoomSpawnAttemptAt)
            return;
        _nextRoomSpawnAttemptAt = Time.time + 1.5f;

        var progressed = TrySpawnPrototype(out var staged);
        _stagedPlacementPending = staged;
        // A staged pass clears the throttle, so staged work continues on the next frame instead of
        // 1.5 seconds later.
        if (staged)
            _nextRoomSpawnAttemptAt = 0f;
        if (!progressed)
            return;

        // Set only when both halves are done; a partial pass leaves it false so spawning keeps
        // running.
        _initialized = _containersSpawned && _rewardSpawned;
    }

    internal static void NotifyContainerOpenedServer(BreachContainerController container)
    {
        // Only a listening server with the contract active resolves container opens.
        if (!IsServerRuntime() || !IsShadowRaidContractActive() ||
            NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening ||
            container == null)
        {
            return;
        }
        // An open on a container left behind by a PREVIOUS round must never be
        // resolved as part of the current round.
        if (!ShadowRaidRoundRegistry.IsLive(container.NetworkId))
            return;
        // Marks the container open in the encounter table, then asks whether it needs a Hoarding
        // Bug roll.
        ContainerEncounters.Open(container.NetworkId);
        ResolveContainerEncounter(container.NetworkId);
    }

    /// <summary>
    /// Rolls only when ContainerEncounters reports that the id needs one. The chance comes from the
    /// balance settings for the current risk tier and the roll uses Random.value.
    /// StockEmbeddedCache also calls this after recording a container that was already open.
    /// </summary>
    private static void ResolveContainerEncounter(ulong id)
    {
        var live = ShadowRaidRoundRegistry.IsLive(id);
        if (!ContainerEncounters.NeedsRoll(id, live))
            return;
        var chancePercent = ContractsBootstrap.ShadowRaidBalance.ContainerHoardingBugChance
            .For(MoonContractState.GetCurrentRiskTier());
        ContainerEncounters.Roll(id, live, chancePercent, UnityEngine.Random.value);
    }

    /// <summary>
    /// Takes at most one queued encounter id per call and spawns a Hoarding Bug inside that
    /// container. The serverUp flag repeats UpdateRuntime's landed-round gate, and TryTake receives
    /// it with the frame count to decide whether an id comes out.
    /// </summary>
    private static void DrainContainerEncounterServer(bool active)
    {
        var startOfRound = StartOfRound.Instance;
        var roundManager = RoundManager.Instance;
        var manager = NetworkManager.Singleton;
        bool serverUp = active && manager != null && manager.IsListening && manager.IsServer
            && roundManager != null && startOfRound != null
            && startOfRound.shipHasLanded && !startOfRound.inShipPhase && !startOfRound.shipIsLeaving;
        if (!ContainerEncounters.TryTake(Time.frameCount, serverUp, out var id))
            return;

        // Ids that are not live this round, or that were never stocked, are dropped here.
        if (!ShadowRaidRoundRegistry.IsLive(id) ||
            !StockedContainers.TryGetValue(id, out var container) || container == null)
            return;

        if (_hoardingBugType == null)
        {
            // Scans every loaded EnemyType, assets included, for a prefab with HoarderBugAI; the
            // first match is cached.
            foreach (var enemyType in Resources.FindObjectsOfTypeAll<EnemyType>())
            {
                if (enemyType != null &&
                    enemyType.enemyPrefab != null &&
                    enemyType.enemyPrefab.GetComponent<HoarderBugAI>() != null)
                {
                    _hoardingBugType = enemyType;
                    break;
                }
            }
        }

        // The bug goes to the NavMesh point nearest the loot anchor within 3 units, and only if
        // that point lies inside the container. Otherwise a warning is logged and this call does
        // not queue the id again.
        var anchor = container.LootAnchor.position;
        if (_hoardingBugType == null ||
            !NavMesh.SamplePosition(anchor, out var navMeshHit, 3f, NavMesh.AllAreas) ||
            !container.ContainsWorldPointInsideContainer(navMeshHit.position))
        {
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.ShadowRaid] Hoarding Bug skipped for container {id}: no loaded bug prefab or interior NavMesh point.");
            return;
        }

        // The bug faces the container's yaw.
        var spawned = roundManager.SpawnEnemyGameObject(
            navMeshHit.position,
            container.transform.eulerAngles.y,
            -1,
            _hoardingBugType);
        // Only a bug that is network-spawned is tracked for the run-reset purge.
        if (spawned.TryGet(out var networkObject) && networkObject != null && networkObject.IsSpawned)
        {
            TrackSpawnedObject(networkObject, ShadowRaidObjectKind.HoardingBug);
        }
    }

    private static ItemDropship FindDropship()
    {
        if (_cachedDropship == null)
            _cachedDropship = UnityEngine.Object.FindObjectOfType<ItemDropship>();
        return _cachedDropship;
    }

    private static Terminal FindTerminal()
    {
        if (_cachedTerminal == null)
            _cachedTerminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        return _cachedTerminal;
    }

    /// <summary>
    /// Server if the NetworkManager says so, else if RoundManager says so, else whatever NetRole
    /// reports.
    /// </summary>
    private static bool IsServerRuntime()
    {
        var networkManager = NetworkManager.Singleton;
        if (networkManager != null && networkManager.IsServer)
            return true;

        var roundManager = RoundManager.Instance;
        if (roundManager != null && roundManager.IsServer)
            return true;

        return NetRole.IsServerOrHost();
    }

    private static bool IsShadowRaidContractActive()
    {
        return MoonContractState.GetCurrentContract() == MoonContractType.ShadowRaid;
    }

    /// <summary>
    /// True while the drill is owed to the dropship and has not been delivered.
    /// </summary>
    internal static bool DrillAwaitsDropshipDelivery()
    {
        return _drillPendingDropshipSpawn && !_drillDelivered;
    }

    /// <summary>
    /// Door-open handler. It first adopts a drill the dropship already spawned from cargo,
    /// otherwise it spawns one itself; the "door open" prefix of the reason lets
    /// TrySpawnPendingDrillAtDropship skip both its door check and its retry throttle.
    /// </summary>
    internal static void TrySpawnDrillFromDropship(ItemDropship dropship)
    {
        if (dropship == null || !dropship.IsServer)
            return;
        if (!IsShadowRaidContractActive())
        {
            CancelPendingDrillDelivery("dropship opened while contract inactive", dropship, true);
            return;
        }
        if (_drillDelivered || !_drillPendingDropshipSpawn)
            return;

        if (TryFinalizeDropshipSpawnedDrill(dropship, "door open"))
            return;

        TrySpawnPendingDrillAtDropship(dropship, "door open fallback");
    }

    /// <summary>
    /// Runs before the doors open: it strips the drill's index from the dropship's cargo so the
    /// game's own cargo spawn leaves it out, and the door-open handler spawns it instead. It needs
    /// a pending order and a known terminal index, and logs the first time per run.
    /// </summary>
    internal static void PrepareDropshipDoorOpen(ItemDropship dropship)
    {
        if (dropship == null || !dropship.IsServer)
            return;
        if (!IsShadowRaidContractActive())
        {
            CancelPendingDrillDelivery("dropship door preparation while contract inactive", dropship, true);
            return;
        }
        if (!_drillPendingDropshipSpawn || _drillTerminalItemIndex < 0)
            return;

        RemoveDrillFromVanillaCargo(dropship);
        if (!_loggedVanillaDropshipPrep)
        {
            _loggedVanillaDropshipPrep = true;
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.ShadowRaid] Shadow Raid drill (index {_drillTerminalItemIndex}) pulled from vanilla cargo; will be spawned active via mod path on door open.");
        }
    }

    /// <summary>
    /// Removes every occurrence of the drill index from the dropship's private itemsToDeliver list
    /// through reflection. A missing field is reported and the cargo is left untouched; an
    /// exception is logged as a warning.
    /// </summary>
    private static void RemoveDrillFromVanillaCargo(ItemDropship dropship)
    {
        if (dropship == null || _drillTerminalItemIndex < 0)
            return;
        try
        {
            if (_dropshipItemsToDeliverField == null)
                _dropshipItemsToDeliverField = AccessTools.Field(typeof(ItemDropship), "itemsToDeliver");
            if (_dropshipItemsToDeliverField == null)
            {
                MoonContractState.WarnItemDropshipMemberMissing("itemsToDeliver", "a cancelled Shadow Raid drill order is not removed from the vanilla dropship cargo, so the dropship may still deliver a drill");
                return;
            }
            if (_dropshipItemsToDeliverField.GetValue(dropship) is List<int> list)
                list.RemoveAll(index => index == _drillTerminalItemIndex);
        }
        catch (Exception e)
        {
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.ShadowRaid] Failed removing Shadow Raid drill from vanilla cargo: {e.Message}");
        }
    }

    /// <summary>
    /// Undoes a drill order from every place it can sit: terminal orders, the dropship cargo list
    /// and any runtime drills, then resets every delivery flag and timer. Only the server does
    /// this.
    /// </summary>
    private static void CancelPendingDrillDelivery(string reason, ItemDropship dropship = null, bool forceIndexScan = false)
    {
        if (!IsServerRuntime())
            return;

        // When asked, the drill's terminal index is looked up first, so orders still in the
        // terminal are found even after the stored index was reset to -1.
        if (forceIndexScan && _drillTerminalItemIndex < 0)
            TryResolveDrillTerminalItemIndex();

        // Nothing ordered, pending, queued or indexed means there is nothing to undo and nothing
        // to log.
        if (!(_drillDeliveryRequested || _drillPendingDropshipSpawn || _drillQueuedInVanillaDropship || _drillTerminalItemIndex >= 0))
            return;

        int terminalOrdersRemoved;
        using (new MoonContractTimingScope("ShadowRaid.Cancel.Terminal"))
            terminalOrdersRemoved = RemoveDrillFromTerminalOrder();
        using (new MoonContractTimingScope("ShadowRaid.Cancel.Dropship"))
        {
            // A caller without a dropship gets the cached scene dropship, which may still be null;
            // the cargo removal tolerates that.
            if (dropship == null)
                dropship = FindDropship();
            RemoveDrillFromVanillaCargo(dropship);
        }
        int removedRuntimeDrills;
        using (new MoonContractTimingScope("ShadowRaid.Cancel.Drills"))
            removedRuntimeDrills = BreachDrillItem.RemoveAllRuntimeDrills(reason);

        _drillDeliveryRequested = false;
        _drillPendingDropshipSpawn = false;
        _drillQueuedInVanillaDropship = false;
        _loggedVanillaDropshipPrep = false;
        _loggedFallbackScanGate = false;
        _drillFallbackDoorsSeenOpen = false;
        _drillDeliveryTimeoutHandled = false;
        _drillDeliveryRequestedAt = 0f;
        _nextDrillSpawnAttemptAt = 0f;
        _nextDrillFallbackPollAt = 0f;
        // The index goes back to -1 last, after the removals above have used it.
        _drillTerminalItemIndex = -1;

        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.ShadowRaid] Cancelled Shadow Raid drill delivery because {reason}; " +
            $"terminalOrdersRemoved={terminalOrdersRemoved}, runtimeDrillsRemoved={removedRuntimeDrills}.");
    }

    /// <summary>
    /// Removes every occurrence of the drill index from the terminal's ordered items, but only
    /// while that index still looks like the drill. It returns the number removed; for example, [3,
    /// 12, 12] with index 12 becomes [3] and returns 2.
    /// </summary>
    private static int RemoveDrillFromTerminalOrder()
    {
        if (_drillTerminalItemIndex < 0)
            return 0;
        try
        {
            var terminal = FindTerminal();
            if (terminal?.orderedItemsFromTerminal == null)
                return 0;
            if (!TerminalIndexLooksLikeDrill(terminal, _drillTerminalItemIndex))
                return 0;
            var beforeCount = terminal.orderedItemsFromTerminal.Count;
            terminal.orderedItemsFromTerminal.RemoveAll(index => index == _drillTerminalItemIndex);
            return beforeCount - terminal.orderedItemsFromTerminal.Count;
        }
        catch (Exception e)
        {
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.ShadowRaid] Failed removing pending drill terminal order: {e.Message}");
            return 0;
        }
    }

    /// <summary>
    /// Records the first buyable-list index that looks like the drill. It returns false when there
    /// is no terminal or list, when nothing matches, or when the scan throws.
    /// </summary>
    private static bool TryResolveDrillTerminalItemIndex()
    {
        try
        {
            var terminal = FindTerminal();
            var items = terminal?.buyableItemsList;
            if (items == null)
            {
                return false;
            }

            for (var i = 0; i < items.Length; i++)
            {
                if (TerminalIndexLooksLikeDrill(terminal, i))
                {
                    _drillTerminalItemIndex = i;
                    return true;
                }
            }
        }
        catch (Exception e)
        {
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.ShadowRaid] Failed resolving stale drill terminal index: {e.Message}");
        }

        return false;
    }

    /// <summary>
    /// Matches by Item reference, spawn prefab, or either of two display names, ignoring case. An
    /// index past the end of the list, or a missing list, is accepted as the drill's; a null entry
    /// is not.
    /// </summary>
    private static bool TerminalIndexLooksLikeDrill(Terminal terminal, int index)
    {
        if (terminal == null || index < 0)
            return false;

        var items = terminal.buyableItemsList;
        if (items == null || index >= items.Length)
            return true;

        var item = items[index];
        if (item == null)
            return false;

        return item == BreachDrillItemRegistry.ItemProperties ||
               item.spawnPrefab == BreachDrillItemRegistry.Prefab ||
               string.Equals(item.itemName, "Shadow Raid Drill", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(item.itemName, "Blacksite Drill", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Recomputes the staging tile, approach detection, and authored placement resolution
    /// only when the generated dungeon's tile set or entrance anchors change.
    /// </summary>
    internal static void UpdateObjectiveMarkerState()
    {
        // Runs at most every 1.5 seconds of unscaled time, a delay set by the finally below, and
        // only on frames the shared budget deferral allows.
        if (Time.unscaledTime < _nextMarkerPreparationAt)
            return;
        if (!MarkerPreparationDeferral.TryRun(ContractRuntimeFrameBudget.Shared, Time.frameCount))
            return;

        try
        {
            // The finally below staggers the next preparation pass, including the
            // empty-dungeon early returns.
            MoonContractTimingScope prepare;
            int dungeonHash;
            int validatedAnchorCount;
            using (prepare = new("ShadowRaid.Markers.Prepare.Refresh"))
            {
                var roundManager = RoundManager.Instance;
                var startOfRound = StartOfRound.Instance;
                var primaryTiles = roundManager?.dungeonGenerator?.Generator?.CurrentDungeon?.AllTiles;
                // Any not-ready condition clears the cached marker state. Before the ship lands,
                // preparation also needs a finished warmup.
                if (roundManager == null ||
                    !roundManager.dungeonCompletedGenerating ||
                    startOfRound == null ||
                    ((!startOfRound.shipHasLanded && !_markerWarmComplete) ||
                    startOfRound.inShipPhase ||
                    startOfRound.shipIsLeaving ||
                    primaryTiles == null ||
                    primaryTiles.Count == 0))
                {
                    ClearObjectiveMarkerState();
                    return;
                }

                // Fingerprint of the tile set: start at 17, multiply by 31 and add each tile's
                // instance id, with 0 for a null tile; two tiles with ids 5 and 9 give
                // 17*31+5=532, then 532*31+9=16501.
                dungeonHash = 17;
                for (var i = 0; i < primaryTiles.Count; i++)
                    dungeonHash = (dungeonHash * 31) + (primaryTiles[i] != null ? primaryTiles[i].GetInstanceID() : 0);

                var entrances = InteriorAnchorService.GetInteriorEntrancePositions();
                // Three entrances that are not validated give -4, while three validated give 3, so
                // validation alone changes the fingerprint.
                validatedAnchorCount = InteriorAnchorService.AreEntranceAnchorsValidated
                    ? entrances.Count
                    : -(entrances.Count + 1);
            }

            // A new tile set or anchor state discards everything cached and stores the new
            // fingerprint.
            if (!_markerStatePrepared || dungeonHash != _markerDungeonHash || validatedAnchorCount != _markerAnchorCount)
            {
                // A completed warmer must not outlive the dungeon it warmed.
                if (_markerStatePrepared)
                    ResetMarkerWarmup();
                ClearObjectiveMarkerState();
                _markerDungeonHash = dungeonHash;
                _markerAnchorCount = validatedAnchorCount;
            }

            // A cached tile that Unity has since destroyed compares equal to null; the placement
            // is dropped and its retry timer reset so it is chosen again at once.
            if (_hasCachedPlacement && _cachedSelection.Tile == null)
            {
                _hasCachedPlacement = false;
                _cachedSelection = default;
                _cachedApproaches = null;
                _nextRoomPreparationRetryAt = 0f;
            }

            // Room selection waits for the warmer to finish while entrance anchors are validated.
            var stagingAllowed = _markerWarmComplete || !InteriorAnchorService.AreEntranceAnchorsValidated;
            // Room selection runs at most every 5 seconds until it succeeds, and TryGetPlacement
            // caches its success. Approach detection logs only on the server.
            if (!_hasCachedPlacement && stagingAllowed && Time.unscaledTime >= _nextRoomPreparationRetryAt)
            {
                using (prepare = new("ShadowRaid.Markers.Prepare.Room"))
                {
                    TryGetPlacement(out _, out _, emitLog: IsServerRuntime());
                }
                _nextRoomPreparationRetryAt = Time.unscaledTime + 5f;
            }

            // Once resolved the poses are cached; until then, probe only on the retry timer.
            if (_cachedAuthoredContainers == null && Time.unscaledTime >= _nextAuthoredPreparationRetryAt)
            {
                using (prepare = new("ShadowRaid.Markers.Prepare.Authored"))
                {
                    // Only a non-empty result is cached; an empty or failed resolve is retried
                    // after 5 seconds.
                    if (Facility.Interior.Placement.Authored.AuthoredInteriorPlacementStore.TryResolvePoses(
                            "blacksite-container", out var authoredContainers) && authoredContainers.Count > 0)
                        _cachedAuthoredContainers = authoredContainers;
                }
                _nextAuthoredPreparationRetryAt = Time.unscaledTime + 5f;
            }

            // Marked prepared even when the room or the authored poses are still unresolved; both
            // keep retrying on their own timers in later passes.
            _markerStatePrepared = true;
        }
        finally
        {
            _nextMarkerPreparationAt = Time.unscaledTime + 1.5f;
        }
    }

    /// <summary>
    /// Classifies and costs the primary dungeon's tiles a few at a time, across several
    /// frames, so the later placement scan meets warm caches instead of one cold frame.
    /// </summary>
    private static void AdvanceMarkerWarmup()
    {
        // Nothing to do once the whole dungeon is warmed, or before the retry time set after
        // unvalidated anchors.
        if (_markerWarmComplete || Time.unscaledTime < _nextMarkerWarmAttemptAt)
            return;

        var roundManager = RoundManager.Instance;
        var startOfRound = StartOfRound.Instance;
        if (roundManager == null ||
            startOfRound == null ||
            !roundManager.dungeonCompletedGenerating ||
            startOfRound.inShipPhase ||
            startOfRound.shipIsLeaving ||
            roundManager.dungeonGenerator == null)
        {
            return;
        }

        var dungeon = roundManager.dungeonGenerator.Generator?.CurrentDungeon;
        if (dungeon == null || dungeon.AllTiles == null || dungeon.AllTiles.Count == 0)
            return;
        // Runs only on frames the shared contract budget deferral allows.
        if (!MarkerWarmDeferral.TryRun(ContractRuntimeFrameBudget.Shared, Time.frameCount))
            return;

        var tiles = dungeon.AllTiles;
        var frame = Time.frameCount;
        // Stopwatch timestamp for this pass's cost; the finally charges it to the shared frame
        // budget.
        var timestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
            var entrances = InteriorAnchorService.GetInteriorEntrancePositions();
            // Until anchors are validated, it waits 0.5 seconds and forgets the entrance set, so
            // the next validated pass fails the comparison below and starts over from the first
            // tile.
            if (!InteriorAnchorService.AreEntranceAnchorsValidated)
            {
                _markerWarmEntrances = null;
                _nextMarkerWarmAttemptAt = Time.unscaledTime + 0.5f;
                return;
            }

            // A different dungeon object, tile count or entrance set restarts the cursor at tile
            // zero.
            if (!ReferenceEquals(_markerWarmDungeon, dungeon) ||
                _markerWarmTileCount != tiles.Count ||
                !SameEntranceSet(_markerWarmEntrances, entrances))
            {
                // A new dungeon (or new entrance anchors) restarts the pass.
                _markerWarmDungeon = dungeon;
                _markerWarmTileCount = tiles.Count;
                _markerWarmEntrances = entrances;
                _markerWarmCursor = 0;
            }

            // Stop early once this frame's shared contract budget is spent.
            for (var budgeted = 0; budgeted < MarkerWarmTilesPerPass && _markerWarmCursor < tiles.Count;)
            {
                // The cursor moves past every tile it looks at, including null and excluded ones,
                // so those are never revisited.
                var tile = tiles[_markerWarmCursor++];
                if (tile == null || InteriorAnchorService.IsTileExcludedFromPlacement(tile))
                    continue;

                using (new MoonContractTimingScope("ShadowRaid.Markers.Warm.Tile"))
                {
                    // The return values are thrown away; only the caching these calls perform
                    // matters here.
                    _ = TileRoomClassifierRuntime.Classify(tile, true);
                    _ = InteriorAnchorService.EstimateTileEntrancePathDistance(tile, _markerWarmEntrances);
                    _ = InteriorAnchorService.IsTileReachableFromEntrance(tile, _markerWarmEntrances);
                }
                budgeted++;
                // With 1.5 ms already spent this frame and 0.6 ms used by this pass, the total of
                // 2.1 reaches the 2 ms ceiling and the pass stops after one tile.
                if (ContractRuntimeFrameBudget.Shared.Spent(frame) +
                    ContractRuntimeFrameBudget.ElapsedMilliseconds(timestamp) >=
                    MarkerWarmBudgetMilliseconds)
                    break;
            }

            // Reaching the end of AllTiles marks the warmup complete for this dungeon.
            if (_markerWarmCursor >= tiles.Count)
            {
                _markerWarmComplete = true;
                // Let the next preparation pass run right away instead of waiting out
                // the retry interval.
                _nextMarkerPreparationAt = 0f;
            }
        }
        finally
        {
            // Charged in the finally, so the unvalidated-anchor return above is also billed to the
            // frame.
            ContractRuntimeFrameBudget.Shared.Charge(
                frame, ContractRuntimeFrameBudget.ElapsedMilliseconds(timestamp));
        }
    }

    /// <summary>
    /// Clears all warmup progress, including the deferral, so the next pass starts from tile zero.
    /// </summary>
    private static void ResetMarkerWarmup()
    {
        _markerWarmDungeon = null;
        _markerWarmTileCount = 0;
        _markerWarmEntrances = null;
        _markerWarmCursor = 0;
        _markerWarmComplete = false;
        _nextMarkerWarmAttemptAt = 0f;
        MarkerWarmDeferral.Reset();
    }

    /// <summary>
    /// Order-independent comparison: counts must match and every entry of a must lie within 0.01
    /// units of some entry of b. Null on either side never matches, which forces a warmup restart.
    /// </summary>
    private static bool SameEntranceSet(List<Vector3> a, List<Vector3> b)
    {
        if (a == null || b == null || a.Count != b.Count)
            return false;
        for (var i = 0; i < a.Count; i++)
        {
            var found = false;
            for (var j = 0; j < b.Count && !found; j++)
                found = (a[i] - b[j]).sqrMagnitude <= EntranceEqualityToleranceSquared;
            if (!found)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Clears cached room, approaches, authored poses and fingerprint, and zeroes both retry timers
    /// so the next preparation pass tries again at once.
    /// </summary>
    private static void ClearObjectiveMarkerState()
    {
        _cachedSelection = default;
        _cachedApproaches = null;
        _hasCachedPlacement = false;
        _cachedAuthoredContainers = null;
        _markerStatePrepared = false;
        _markerDungeonHash = 0;
        _markerAnchorCount = 0;
        _nextRoomPreparationRetryAt = 0f;
        _nextAuthoredPreparationRetryAt = 0f;
    }

    /// <summary>
    /// Builds the contract's objective markers from cached and live state, and times each source
    /// separately.
    /// </summary>
    internal static void AddObjectiveMarkers(List<MoonContractObjectiveMarker> markers)
    {
        if (markers == null)
            return;

        // Timed per marker source.
        using (new MoonContractTimingScope("ShadowRaid.Markers.Room"))
        {
            // The room marker needs a cached placement whose tile is still alive.
            if (_hasCachedPlacement && _cachedSelection.Tile != null)
            {
                markers.Add(new MoonContractObjectiveMarker
                {
                    Key = "shadow-raid:room",
                    IsArea = true,
                    Label = "SHADOW RAID ROOM",
                    Position = _cachedSelection.FloorPosition + Vector3.up * 0.85f,
                    Radius = 1.75f,
                    ColorKind = 1,
                    IsComplete = false
                });
            }
        }

        var markerStartedAt = MoonContractTimingScope.Timestamp();
        var activeContainers = BreachContainerController.GetActiveContainersSnapshot();
        if (activeContainers.Count > 0)
        {
            // Container markers are numbered from 1 in snapshot order and count as complete once
            // the container is open.
            for (var i = 0; i < activeContainers.Count; i++)
            {
                var container = activeContainers[i];
                if (container == null)
                    continue;

                markers.Add(new MoonContractObjectiveMarker
                {
                    Target = container,
                    Key = $"container:{container.GetInstanceID()}",
                    Label = $"SHADOW RAID CONTAINER {i + 1}",
                    Position = container.transform.position + Vector3.up * 0.2f,
                    Radius = 1.2f,
                    ColorKind = 0,
                    IsComplete = container.IsOpen,
                });
            }
        }
        // Recorded before the authored-pack pass below so the two timings stay separable.
        MoonContractTimingScope.Record("ShadowRaid.Markers.Crates", markerStartedAt);

        using (new MoonContractTimingScope("ShadowRaid.Markers.Authored"))
        {
            // The loop condition includes activeContainers.Count == 0, so authored placement
            // markers appear only until the first container exists.
            for (var i = 0; activeContainers.Count == 0 && _cachedAuthoredContainers != null && i < _cachedAuthoredContainers.Count; i++)
            {
                markers.Add(new MoonContractObjectiveMarker
                {
                    IsArea = true,
                    Key = $"shadow-raid:placement:{i}",
                    Label = $"SHADOW RAID PLACEMENT {i + 1}",
                    Position = _cachedAuthoredContainers[i].WorldPosition + Vector3.up * 0.2f,
                    Radius = 1.2f,
                    ColorKind = 0,
                    IsComplete = false,
                });
            }
        }

        using (new MoonContractTimingScope("ShadowRaid.Markers.Drills"))
        {
            // At most one drill marker, for the active drill.
            var drill = FindActiveDrill();
            if (drill != null)
            {
                markers.Add(new MoonContractObjectiveMarker
                {
                    Target = drill,
                    Key = $"drill:{drill.GetInstanceID()}",
                    Label = HardDriveFound ? "HARD DRIVE FOUND" : drill.Attached ? "DRILL" : "DELIVERED DRILL",
                    Position = drill.transform.position + Vector3.up * 0.7f,
                    Radius = 1.2f,
                    ColorKind = HardDriveFound ? 0 : 1,
                    IsComplete = HardDriveFound
                });
            }
        }
    }

    /// <summary>
    /// One spawn step. Containers come first and returning after they finish gives rewards their
    /// own pass; staged reports work that must continue on the next pass, and the return value
    /// tells whether anything was completed.
    /// </summary>
    private static bool TrySpawnPrototype(out bool staged)
    {
        staged = false;
        List<Facility.Interior.Placement.Authored.AuthoredInteriorPlacementPose> authoredContainers = null;
        var hasAuthoredContainers = false;
        // On a staged continuation the marker gate and logs are skipped and authoredContainers
        // stays null, so unfinished containers continue on the procedural path.
        if (!_stagedPlacementPending)
        {
            // A fresh attempt waits for marker preparation, which supplies the authored poses and
            // the room.
            if (!_markerStatePrepared)
                return false;

            authoredContainers = _cachedAuthoredContainers;
            hasAuthoredContainers = authoredContainers is { Count: > 0 };
            // The missing-authored warning is logged once per run.
            if (!hasAuthoredContainers &&
                !_loggedNoAuthoredContainerMatch)
            {
                _loggedNoAuthoredContainerMatch = true;
                ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts.ShadowRaid] No authored Shadow Raid container placement matched this generated interior. Falling back to procedural container placement.");
            }

            var selection = _cachedSelection;
            var approaches = _cachedApproaches;
            if (_hasCachedPlacement && selection.Tile != null)
            {
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.ShadowRaid] Chosen Shadow Raid room '{selection.TileName}' with {approaches.Count} approach(s) at center {FormatVector(selection.FloorPosition)}.");
            }
            else if (hasAuthoredContainers)
            {
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.ShadowRaid] Spawning from {authoredContainers.Count} resolved authored container pose(s); room marker selection was unavailable.");
            }
        }

        var progressed = false;
        if (!_containersSpawned)
        {
            var placementPending = false;
            // Authored poses spawn all at once; the procedural path returns 0 until its batch has
            // finished, and then returns the number spawned.
            _containersSpawned = (hasAuthoredContainers
                ? SpawnContainers(authoredContainers)
                : SpawnContainersProcedurally(out placementPending)) > 0;
            progressed |= _containersSpawned;
            // Finished containers return at once with staged set, so rewards start on the next
            // pass rather than in the same frame.
            if (_containersSpawned)
            {
                staged = true;
                return progressed;
            }
            // Without staging and without containers, the next attempt waits out the 1.5-second
            // throttle.
            staged = placementPending;
            if (!placementPending)
            {
                ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts.ShadowRaid] No Shadow Raid containers were spawned this attempt; will retry while the contract is active.");
            }
        }

        if (!_rewardSpawned && _containersSpawned)
        {
            _rewardSpawned = SpawnRewardPropsInsideContainers(out var rewardStaged);
            progressed |= _rewardSpawned;
            // Reward staging replaces the flag, so a stalled reward index keeps the fast retry
            // going.
            staged = rewardStaged;
            if (!_rewardSpawned && !rewardStaged)
            {
                ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts.ShadowRaid] Shadow Raid container cache prop was not spawned this attempt; will retry while the contract is active.");
            }
        }

        return progressed;
    }

    /// <summary>
    /// Orders the drill once per run after landing. A busy dropship gets the drill added to its
    /// active cargo, a vehicle-only delivery makes it back off, and otherwise it joins the terminal
    /// order and the dropship is told to land.
    /// </summary>
    private static void EnsureDrillDelivery()
    {
        if (!IsShadowRaidContractActive())
        {
            CancelPendingDrillDelivery("delivery requested while contract inactive");
            return;
        }
        // Only one order per run, unless a cancel or the vehicle backoff clears the request.
        if (_drillDelivered || _drillDeliveryRequested)
            return;
        if (Time.time < _nextDrillSpawnAttemptAt)
            return;

        var startOfRound = StartOfRound.Instance;
        if (startOfRound == null || !startOfRound.shipHasLanded)
            return;

        // Attempts are spaced 0.5 seconds apart; later branches push this further.
        _nextDrillSpawnAttemptAt = Time.time + 0.5f;
        var dropship = FindDropship();
        if (dropship == null)
        {
            if (!_loggedMissingDropship)
            {
                _loggedMissingDropship = true;
                ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts.ShadowRaid] ItemDropship was not found; Shadow Raid drill dropship delivery is waiting for a dropship instance.");
            }
            return;
        }

        // Only the dropship's server instance places orders.
        if (!dropship.IsServer)
            return;

        var terminal = FindTerminal();
        // Without a drill item the order retries every 2 seconds, with the warning logged once.
        if (!EnsureDrillTerminalDeliveryItem(terminal, out var drillIndex))
        {
            if (!_loggedUnavailableDrillItem)
            {
                _loggedUnavailableDrillItem = true;
                ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts.ShadowRaid] Could not queue Shadow Raid drill through dropship because the drill item was not available.");
            }
            _nextDrillSpawnAttemptAt = Time.time + 2f;
            return;
        }

        // Request flags are set before the route is chosen, and the timeout clock starts here.
        _drillDeliveryRequested = true;
        _drillPendingDropshipSpawn = true;
        _drillDeliveryRequestedAt = Time.time;
        _nextDrillSpawnAttemptAt = Time.time + 1f;
        // The dropship counts as busy while it is delivering or has landed.
        var dropshipBusy = dropship.deliveringOrder || dropship.shipLanded;
        var hasPendingDelivery = terminal != null && terminal.orderedItemsFromTerminal != null && terminal.orderedItemsFromTerminal.Count > 0;
        var hasPendingVehicleDelivery = terminal != null && terminal.orderedVehicleFromTerminal != -1;

        if (dropshipBusy)
        {
            // Doors already open means the cargo spawn has passed, so the drill is placed directly
            // in the dropship.
            if (DropshipDoorsOpen(dropship))
            {
                ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts.ShadowRaid] Dropship doors were already open before Shadow Raid drill cargo could be queued; using fallback dropship spawn.");
                TrySpawnPendingDrillAtDropship(dropship, "active delivery already open");
                return;
            }

            // Otherwise it joins the cargo that is already on its way.
            if (QueueDrillInDropshipCargoList(dropship, drillIndex, "active delivery"))
                ContractsBootstrap.Log?.LogInfo("[MoonContracts.ShadowRaid] Shadow Raid drill queued into active dropship cargo.");
            return;
        }

        // A vehicle-only delivery makes it back off for 2 seconds and clear both request flags, so
        // a full order is attempted again later.
        if (hasPendingVehicleDelivery && !hasPendingDelivery)
        {
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.ShadowRaid] Dropship is busy with a vehicle delivery; Shadow Raid drill will wait for the item dropship.");
            _drillDeliveryRequested = false;
            _drillPendingDropshipSpawn = false;
            _nextDrillSpawnAttemptAt = Time.time + 2f;
            return;
        }

        // Joins the terminal order as a pending or a new delivery, then calls the private
        // LandShipOnServer by reflection.
        QueueDrillInTerminalOrder(terminal, drillIndex, hasPendingDelivery ? "pending delivery" : "new delivery");

        try
        {
            if (_dropshipLandMethod == null)
                _dropshipLandMethod = AccessTools.Method(typeof(ItemDropship), "LandShipOnServer");
            var hasLandMethod = _dropshipLandMethod != null;
            if (hasLandMethod)
                _dropshipLandMethod.Invoke(dropship, null);
            else
                MoonContractState.WarnItemDropshipMemberMissing("LandShipOnServer", "the Shadow Raid drill is queued in the terminal order but the dropship is not called; the drill arrives only if a dropship lands for another order");
            // Marked queued even when the land method is missing, since the terminal order still
            // holds the drill.
            _drillQueuedInVanillaDropship = true;
            if (hasLandMethod)
                ContractsBootstrap.Log?.LogInfo("[MoonContracts.ShadowRaid] Shadow Raid drill dropship delivery requested through vanilla cargo; will spawn on door open.");
        }
        catch (Exception e)
        {
            // An exception clears only the pending flag; the request flag stays set.
            _drillPendingDropshipSpawn = false;
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.ShadowRaid] Drill dropship request failed: {e.Message}");
        }
    }

    /// <summary>
    /// Polls every 0.5 seconds after an order to adopt or spawn the drill when the dropship doors
    /// open or the delivery times out, and reports a lost dropship.
    /// </summary>
    private static void EnsureDrillFallbackSpawn()
    {
        if (!IsShadowRaidContractActive())
        {
            CancelPendingDrillDelivery("fallback spawn requested while contract inactive");
            return;
        }
        if (!_drillDeliveryRequested || _drillDelivered)
            return;
        if (Time.time < _nextDrillFallbackPollAt)
            return;

        _nextDrillFallbackPollAt = Time.time + 0.5f;

        var startOfRound = StartOfRound.Instance;
        if (startOfRound == null || !startOfRound.shipHasLanded)
            return;

        var dropship = FindDropship();
        // Timed out 12 seconds after the order; for example, an order at t=100 times out at the
        // first poll from t=112 on.
        var deliveryTimedOut = _drillDeliveryRequestedAt > 0f && Time.time - _drillDeliveryRequestedAt >= 12f;
        var doorsOpen = dropship != null && DropshipDoorsOpen(dropship);
        // True only on the first poll that sees the doors open after seeing them closed.
        var doorsJustOpened = doorsOpen && !_drillFallbackDoorsSeenOpen;
        _drillFallbackDoorsSeenOpen = doorsOpen;
        // The timeout triggers the fallback only once; the handled flag then stays set.
        var timeoutFallbackDue = deliveryTimedOut && !_drillDeliveryTimeoutHandled;
        _drillDeliveryTimeoutHandled |= deliveryTimedOut;
        var fallbackDue = dropship != null && (doorsJustOpened || timeoutFallbackDue);

        // The object scan for a dropship-delivered drill only runs on the door-open
        // edge or the delivery timeout.
        if (dropship != null && !fallbackDue && !doorsOpen && !_loggedFallbackScanGate)
        {
            _loggedFallbackScanGate = true;
            ContractsBootstrap.Log?.LogInfo(
                "[MoonContracts.ShadowRaid] Drill fallback poll idling until the dropship doors open; per-poll object scans suppressed (#267, #1107).");
        }

        if (fallbackDue && TryFinalizeDropshipSpawnedDrill(dropship, "runtime poll"))
            return;

        // Any active drill ends this poll.
        if (FindActiveDrill() != null)
            return;

        if (_drillPendingDropshipSpawn && dropship != null)
        {
            // While the drill sits in the game's own cargo, the poll waits for that delivery until
            // the timeout.
            if (_drillQueuedInVanillaDropship && !deliveryTimedOut)
                return;

            // These reasons do not start with "door open", so the spawn still needs open doors and
            // respects the 1.5-second throttle.
            TrySpawnPendingDrillAtDropship(dropship, deliveryTimedOut ? "dropship timeout" : "runtime poll");
            if (_drillDelivered)
                return;
            if (timeoutFallbackDue)
            {
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.ShadowRaid] Shadow Raid drill still undelivered 12s after the delivery request; " +
                    $"doorsOpen={doorsOpen}, landed={dropship.shipLanded}, delivering={dropship.deliveringOrder}, " +
                    $"queuedInVanillaCargo={_drillQueuedInVanillaDropship}, pendingDropshipSpawn={_drillPendingDropshipSpawn}. " +
                    $"The fallback spawn needs open dropship doors; when they are open, the placement failure is reported by SpawnDrillAtPositions " +
                    $"instead. The poll now waits for the next door-open edge instead of rescanning every 0.5s (#1107).");
            }
            // Still pending means the next door-open edge is the signal to try again.
            if (_drillPendingDropshipSpawn)
                return;
        }

        // Reached after a timeout only when there is no dropship, or after the pending flag was
        // cleared.
        if (deliveryTimedOut && dropship == null)
        {
            _drillPendingDropshipSpawn = false;
            ContractsBootstrap.Log?.LogWarning(
                "[MoonContracts.ShadowRaid] Shadow Raid drill dropship delivery missed because the ItemDropship disappeared before opening; no fallback drill was spawned.");
        }
    }

    /// <summary>
    /// Spawns the owed drill at the dropship's item slots. Returns true only when a drill was
    /// spawned by this call.
    /// </summary>
    private static bool TrySpawnPendingDrillAtDropship(ItemDropship dropship, string reason)
    {
        if (!IsShadowRaidContractActive())
        {
            CancelPendingDrillDelivery("dropship spawn requested while contract inactive", dropship);
            return false;
        }
        if (dropship == null || !dropship.IsServer || _drillDelivered || !_drillPendingDropshipSpawn)
            return false;
        // "door open" and "door open fallback" count as door events; "active delivery already
        // open", "runtime poll" and "dropship timeout" do not, so those still need open doors and
        // the throttle.
        var doorEvent = reason != null && reason.StartsWith("door open", StringComparison.OrdinalIgnoreCase);
        if (!doorEvent && !DropshipDoorsOpen(dropship))
            return false;
        // A door-event call never rides the retry throttle: it may be the only
        // signal left to retry on.
        if (Time.time < _nextDrillSpawnAttemptAt && !doorEvent)
            return false;
        // The throttle is set before the attempt, so a failed attempt waits 1.5 seconds.
        _nextDrillSpawnAttemptAt = Time.time + DrillSpawnRetrySeconds;

        LogDropshipSpawnState(dropship, reason);
        var spawned = SpawnDrillAtPositions(dropship.itemSpawnPositions, StartOfRound.Instance?.propsContainer);
        if (spawned)
        {
            _drillPendingDropshipSpawn = false;
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.ShadowRaid] Shadow Raid drill spawned into dropship via {reason}.");
        }
        return spawned;
    }

    private const float DrillSpawnRetrySeconds = 1.5f;

    /// <summary>
    /// Spawns the drill network-wide at the first usable dropship slot and initializes its runtime
    /// from the current moon's duration. Once the drill is delivered it returns true without
    /// spawning again.
    /// </summary>
    private static bool SpawnDrillAtPositions(IList<Transform> spawnPositions, Transform parent)
    {
        if (!IsShadowRaidContractActive())
            return false;
        if (_drillDelivered)
        {
            return true;
        }

        if (!TryGetDrillDeliveryPrefab(out var objectivePrefab, out var itemProperties))
        {
            ContractsBootstrap.Log?.LogWarning("[MoonContracts.ShadowRaid] Could not prepare Shadow Raid drill delivery prefab.");
            return false;
        }

        // Without slots the drill goes 1.8 units in front of the elevator and 0.35 up, or to the
        // origin when there is no StartOfRound.
        var fallbackPosition = StartOfRound.Instance != null
            ? StartOfRound.Instance.elevatorTransform.position + StartOfRound.Instance.elevatorTransform.forward * 1.8f
            : Vector3.zero;
        var spawnPosition = fallbackPosition + new Vector3(0f, 0.35f, 0f);
        if (spawnPositions != null && spawnPositions.Count > 0)
            spawnPosition = GetDropshipItemSpawnPosition(spawnPositions);

        // Lift the drill by its registered ground vertical offset.
        spawnPosition += Vector3.up * BreachDrillItemRegistry.GroundVerticalOffset;

        // A failed spawn leaves _drillDelivered false so callers can retry.
        if (!TrySpawnDrillItemInstance(objectivePrefab, spawnPosition, Quaternion.identity, parent, out var networkObject, dynamicDelivery: true))
        {
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.ShadowRaid] Shadow Raid drill spawn attempt failed at {FormatVector(spawnPosition)}.");
            return false;
        }
        if (networkObject != null)
        {
            PrepareSpawnedDrillForPickup(networkObject.gameObject, true);
            TrackSpawnedObject(networkObject, ShadowRaidObjectKind.Drill);
            LogSpawnedDrillPickupState(networkObject.gameObject);
        }

        // The item name falls back to "Shadow Raid Drill" when the registry item has none.
        var drill = networkObject != null ? networkObject.GetComponent<BreachDrillItem>() : null;
        if (drill != null)
            drill.InitializeRuntime(
                MoonContractState.GetShadowRaidDrillDurationSecondsForCurrentMoon(),
                itemProperties?.itemName ?? "Shadow Raid Drill");

        _drillDelivered = true;
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.ShadowRaid] Shadow Raid drill delivered at {FormatVector(spawnPosition)}.");
        return true;
    }

    private static bool TryGetDrillDeliveryPrefab(out GameObject prefab, out Item itemProperties)
    {
        return BreachDrillItemRegistry.TryGet(out prefab, out itemProperties);
    }

    /// <summary>
    /// Finds or adds the drill in the terminal's buyable list and returns its index. It also stores
    /// that index in _drillTerminalItemIndex and makes sure the sales capacity covers the list.
    /// </summary>
    private static bool EnsureDrillTerminalDeliveryItem(Terminal terminal, out int itemIndex)
    {
        itemIndex = -1;
        if (terminal == null)
            return false;

        if (!TryGetDrillDeliveryPrefab(out var prefab, out var itemProperties) ||
            prefab == null ||
            itemProperties == null)
        {
            return false;
        }

        var items = terminal.buyableItemsList ?? Array.Empty<Item>();
        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i];
            if (item == null)
                continue;

            // Matches by Item reference, spawn prefab, or item name ignoring case.
            if (item == itemProperties || item.spawnPrefab == prefab ||
                string.Equals(item.itemName, itemProperties.itemName, StringComparison.OrdinalIgnoreCase))
            {
                // Forces the matched entry to spawn the registry prefab.
                item.spawnPrefab = prefab;
                itemIndex = i;
                _drillTerminalItemIndex = i;
                SalesCapacity.EnsureCapacity(items.Length,
                    terminal.buyableVehicles != null ? terminal.buyableVehicles.Length : 0);
                return true;
            }
        }

        // Not found: the array is copied with one more slot and the drill appended, so a list of
        // 12 items gives the drill index 12 in a 13-item array.
        itemIndex = items.Length;
        var replacement = new Item[itemIndex + 1];
        Array.Copy(items, replacement, items.Length);
        replacement[itemIndex] = itemProperties;
        terminal.buyableItemsList = replacement;
        // Without a sales-capacity provider the drill is still added, with an info log.
        if (!SalesCapacity.EnsureCapacityForAppendedItem(items.Length,
                terminal.buyableVehicles != null ? terminal.buyableVehicles.Length : 0))
            ContractsBootstrap.Log?.LogInfo("[MoonContracts.ShadowRaid] Drill added without a sale-percentage slot; no sales-capacity provider is registered.");
        _drillTerminalItemIndex = itemIndex;

        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.ShadowRaid] Added Shadow Raid drill to hidden dropship delivery item list at terminal index {itemIndex}.");
        return true;
    }

    /// <summary>
    /// Adds the drill index to the terminal order once, creating the list when it is null. It marks
    /// the drill queued even when the index was already there.
    /// </summary>
    private static void QueueDrillInTerminalOrder(Terminal terminal, int itemIndex, string reason)
    {
        if (terminal == null || itemIndex < 0)
            return;

        terminal.orderedItemsFromTerminal ??= new List<int>();
        if (!terminal.orderedItemsFromTerminal.Contains(itemIndex))
            terminal.orderedItemsFromTerminal.Add(itemIndex);

        _drillQueuedInVanillaDropship = true;
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.ShadowRaid] Queued Shadow Raid drill terminal item index {itemIndex} for {reason}.");
    }

    /// <summary>
    /// Adds the drill index to the dropship's private cargo list through reflection, creating and
    /// storing a list when the field holds none. It returns false when the field is missing or
    /// access throws.
    /// </summary>
    private static bool QueueDrillInDropshipCargoList(ItemDropship dropship, int itemIndex, string reason)
    {
        if (dropship == null || itemIndex < 0)
            return false;

        try
        {
            if (_dropshipItemsToDeliverField == null)
                _dropshipItemsToDeliverField = AccessTools.Field(typeof(ItemDropship), "itemsToDeliver");

            if (_dropshipItemsToDeliverField == null)
            {
                MoonContractState.WarnItemDropshipMemberMissing("itemsToDeliver", "the Shadow Raid drill cannot be added to the active dropship delivery");
                return false;
            }

            if (_dropshipItemsToDeliverField.GetValue(dropship) is not List<int> itemsToDeliver)
            {
                itemsToDeliver = new List<int>();
                _dropshipItemsToDeliverField.SetValue(dropship, itemsToDeliver);
            }

            if (!itemsToDeliver.Contains(itemIndex))
                itemsToDeliver.Add(itemIndex);

            _drillQueuedInVanillaDropship = true;
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.ShadowRaid] Queued Shadow Raid drill dropship cargo item index {itemIndex} for {reason}.");
            return true;
        }
        catch (Exception e)
        {
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.ShadowRaid] Failed to queue Shadow Raid drill in active dropship cargo: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Adopts a drill the dropship already spawned from cargo: activates it, moves it to the first
    /// slot, prepares it for pickup, tracks it and initializes its runtime. It then clears the
    /// pending flags and marks the drill delivered.
    /// </summary>
    private static bool TryFinalizeDropshipSpawnedDrill(ItemDropship dropship, string reason)
    {
        if (dropship == null || _drillDelivered || !_drillPendingDropshipSpawn)
            return false;

        var drill = FindDropshipDrill(dropship);
        if (drill == null)
            return false;

        var drillObject = drill.gameObject;
        if (!drillObject.activeSelf)
            drillObject.SetActive(true);
        PositionDeliveredDrillInDropship(drillObject, dropship);
        PrepareSpawnedDrillForPickup(drillObject, true);
        TrackSpawnedObject(drillObject.GetComponent<NetworkObject>(), ShadowRaidObjectKind.Drill);
        if (TryGetDrillDeliveryPrefab(out _, out var itemProperties))
        {
            drill.InitializeRuntime(
                MoonContractState.GetShadowRaidDrillDurationSecondsForCurrentMoon(),
                itemProperties?.itemName ?? "Shadow Raid Drill");
        }

        _drillPendingDropshipSpawn = false;
        _drillQueuedInVanillaDropship = false;
        _drillDelivered = true;
        LogSpawnedDrillPickupState(drillObject);
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.ShadowRaid] Shadow Raid drill delivered through vanilla dropship cargo via {reason} at {FormatVector(drillObject.transform.position)}.");
        return true;
    }

    /// <summary>
    /// Picks the nearest network-spawned drill within 24 units of the dropship.
    /// FindObjectsOfTypeAll also returns inactive objects and assets, so the registry prefab and
    /// objects outside a valid scene are skipped; any spawned drill in range qualifies, not only
    /// cargo.
    /// </summary>
    private static BreachDrillItem FindDropshipDrill(ItemDropship dropship)
    {
        if (dropship == null)
            return null;

        BreachDrillItem best = null;
        var bestDistance = float.MaxValue;
        foreach (var drill in Resources.FindObjectsOfTypeAll<BreachDrillItem>())
        {
            if (drill == null || drill.gameObject == BreachDrillItemRegistry.Prefab)
                continue;
            if (!drill.gameObject.scene.IsValid())
                continue;

            var networkObject = drill.GetComponent<NetworkObject>();
            if (networkObject == null || !networkObject.IsSpawned)
                continue;

            var distance = Vector3.Distance(drill.transform.position, dropship.transform.position);
            if (distance > 24f)
                continue;
            if (distance >= bestDistance)
                continue;

            best = drill;
            bestDistance = distance;
        }

        return best;
    }

    /// <summary>
    /// Places the drill at the first non-null dropship slot, or at the elevator fallback, facing
    /// the dropship's yaw only.
    /// </summary>
    private static void PositionDeliveredDrillInDropship(GameObject drillObject, ItemDropship dropship)
    {
        if (drillObject == null || dropship == null)
            return;

        var position = GetDropshipItemSpawnPosition(dropship.itemSpawnPositions);
        // Lift the drill by its registered ground vertical offset, as in SpawnDrillAtPositions.
        position += Vector3.up * BreachDrillItemRegistry.GroundVerticalOffset;
        drillObject.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, dropship.transform.eulerAngles.y, 0f));
    }

    /// <summary>
    /// Instantiates, activates and prepares a drill, then network-spawns it. Returns false for a
    /// missing prefab or instance, or when the drill has no NetworkObject.
    /// </summary>
    private static bool TrySpawnDrillItemInstance(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent, out NetworkObject spawnedObject, bool dynamicDelivery = false)
    {
        spawnedObject = null;
        if (prefab == null)
            return false;

        var instance = UnityEngine.Object.Instantiate(prefab, position, rotation, parent);
        if (instance == null)
            return false;

        if (!instance.activeSelf)
            instance.SetActive(true);

        PrepareSpawnedDrillForPickup(instance, dynamicDelivery);
        spawnedObject = instance.GetComponent<NetworkObject>();
        if (spawnedObject == null)
        {
            // A drill without a NetworkObject silently never replicates to clients, leaving
            // the dropship empty for everyone else. Refuse the spawn instead of shipping a
            // host-only drill that looks delivered.
            ContractsBootstrap.Log?.LogError("[MoonContracts.ShadowRaid] Shadow Raid drill prefab has no NetworkObject; the drill would exist on the host only. Aborting spawn.");
            UnityEngine.Object.Destroy(instance);
            return false;
        }
        // Spawned only when not already network-spawned.
        if (!spawnedObject.IsSpawned)
            spawnedObject.Spawn();
        // Re-applies the transform parent through netcode, keeping the world position.
        if (instance.transform.parent != null)
            spawnedObject.TrySetParent(instance.transform.parent, true);

        return true;
    }

    private static BreachDrillItem FindActiveDrill()
    {
        return BreachDrillItem.FindActive();
    }

    /// <summary>
    /// Returns the cached staging tile and approaches when all three parts are present. Otherwise
    /// it selects a proximity-guarded interior tile, finds its approaches and caches both,
    /// returning false only when no tile is found.
    /// </summary>
    private static bool TryGetPlacement(out InteriorTileSelection selection, out List<InteriorApproachAnchor> approaches, bool emitLog)
    {
        if (_hasCachedPlacement && _cachedApproaches != null && _cachedSelection.Tile != null)
        {
            selection = _cachedSelection;
            approaches = _cachedApproaches;
            return true;
        }

        selection = default;
        approaches = null;
        if (!InteriorAnchorService.TryGetInteriorTile(InteriorSelectionProfile.ProximityGuarded, ref selection))
        {
            return false;
        }

        approaches = InteriorApproachDetector.FindApproaches(selection, emitLog);
        _cachedSelection = selection;
        _cachedApproaches = approaches;
        _hasCachedPlacement = true;
        return true;
    }

    /// <summary>
    /// Spawns containers at the seed-selected subset of authored poses and returns how many
    /// spawned. Each pose outcome, spawned, failed or not selected, is reported to
    /// AuthoredPlacementRoundReport.
    /// </summary>
    private static int SpawnContainers(List<Facility.Interior.Placement.Authored.AuthoredInteriorPlacementPose> authoredContainers)
    {
        if (authoredContainers == null || authoredContainers.Count == 0)
            return 0;
        // The prefab comes from the configured name. Without it every pose is reported unused and
        // nothing spawns.
        if (!BreachContainerController.TryGetContainerPrefab(
                ContractsBootstrap.ShadowRaidContainerPrefabName.Value, out var prefab))
        {
            MarkAuthoredContainerPosesUnused(authoredContainers, null,
                "consumer=blacksite-container reason=prefab-unavailable");
            ContractsBootstrap.Log?.LogWarning("[MoonContracts.ShadowRaid] Failed to resolve the Shadow Raid shipping container prefab.");
            return 0;
        }

        var selected = SelectAuthoredContainerPoses(authoredContainers);
        // Backstop: poses resolved but left out of the spawn batch.
        MarkAuthoredContainerPosesUnused(authoredContainers, selected,
            "consumer=blacksite-container reason=seed-selection-or-cap");
        var spawned = 0;
        for (var i = 0; i < selected.Count; i++)
        {
            using (new MoonContractTimingScope("ShadowRaid.Place.Spawn.Container"))
            {
                var pose = selected[i];
                // Container size comes from the pose's metadata, normalized by
                // BreachContainerController.
                var sizeName = BreachContainerController.NormalizeContainerSizeName(
                    Facility.Interior.Placement.Authored.AuthoredInteriorPlacementMetadata.ReadContainer(pose.Record?.metadataJson).containerSize);
                var position = pose.WorldPosition;
                // Only the pose's yaw is kept, so containers stand upright.
                var rotation = Quaternion.Euler(0f, pose.WorldRotation.eulerAngles.y, 0f);

                bool spawnedInstance;
                NetworkObject containerObject;
                // EndHostSpawn sits in a finally so it runs even when the spawn throws.
                BreachContainerController.BeginHostSpawn(sizeName, false);
                try
                {
                    spawnedInstance = InteriorInjectionService.TrySpawnPrefabInstance(
                        prefab, position, rotation, out containerObject, ContainerSpawnStepNames);
                }
                finally
                {
                    BreachContainerController.EndHostSpawn();
                }
                // A failed spawn is reported and the loop moves on to the next pose.
                if (!spawnedInstance)
                {
                    Facility.Interior.Placement.Authored.AuthoredPlacementRoundReport.RecordResolvedButUnused(pose.Record,
                        "consumer=blacksite-container reason=spawn-failed");
                    continue;
                }

                // Activate before configuring: ConfigureRuntime starts coroutines on the
                // container, and a coroutine cannot start on an inactive GameObject.
                var containerGameObject = containerObject != null ? containerObject.gameObject : null;
                if (containerGameObject != null)
                {
                    containerGameObject.SetActive(true);
                    var controller = containerGameObject.GetComponent<BreachContainerController>();
                    if (controller != null)
                        controller.ConfigureRuntime(sizeName);

                    TrackSpawnedObject(containerObject, ShadowRaidObjectKind.Container);
                    if (containerObject != null)
                        PlacedContainerIdsThisRound.Add(containerObject.NetworkObjectId);
                }

                // Counted whenever the spawn reported success, even when no container object came
                // back.
                spawned++;
                Facility.Interior.Placement.Authored.AuthoredPlacementRoundReport.RecordSpawned(pose.Record);
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.ShadowRaid] Spawned authored Shadow Raid container {spawned}/{selected.Count} id='{pose.Record?.objectId}' size={sizeName} source={pose.Source} at {FormatVector(position)}.");
            }
        }

        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.ShadowRaid] Spawned {spawned} authored Shadow Raid container(s) from {authoredContainers.Count} available placement(s).");
        return spawned;
    }

    /// <summary>
    /// Procedural path: it continues an existing batch; otherwise, after the search backoff, it
    /// warms pooled visuals, asks the placer for placements and stores them as a new batch. It
    /// returns 0 until a batch finishes.
    /// </summary>
    private static int SpawnContainersProcedurally(out bool staged)
    {
        staged = false;
        if (_proceduralSpawnBatch != null)
            return ContinueProceduralSpawnBatch(out staged);
        if (Time.time < _nextProceduralContainerSearchAt)
            return 0;

        if (!BreachContainerController.TryGetContainerPrefab(
                ContractsBootstrap.ShadowRaidContainerPrefabName.Value, out var prefab))
        {
            ContractsBootstrap.Log?.LogWarning("[MoonContracts.ShadowRaid] Failed to resolve the Shadow Raid shipping container prefab.");
            return 0;
        }

        // int.MaxValue means the moon's container count is not capped by the number of available
        // placements.
        var count = ResolveContainerCountForCurrentMoon(int.MaxValue);
        var placements = ResolvedPlacementScratch;
        placements.Clear();
        bool visualsPending;
        using (new MoonContractTimingScope("ShadowRaid.Place.Warm.Visual"))
        {
            // The || short-circuits, so "small" is warmed only once "medium" reports nothing
            // pending.
            visualsPending = BreachContainerController.WarmPooledVisual("medium")
                || BreachContainerController.WarmPooledVisual("small");
        }
        if (visualsPending)
        {
            // Pooled visuals warm one per pass; retry on the next attempt.
            staged = true;
            return 0;
        }

        // A search that has not finished stages only while the placer is finalizing. An exhausted
        // search with no result waits 30 seconds before the next one.
        if (!BreachContainerPlacer.TryResolveBudgeted(count, placements, out var exhausted))
        {
            if (!exhausted)
            {
                staged = BreachContainerPlacer.IsFinalizing;
                return 0;
            }
            _nextProceduralContainerSearchAt = Time.time + 30f;
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.ShadowRaid] Procedural container search found no valid placement this attempt; next search in 30s (search {BreachContainerPlacer.LastSearchCounts}).");
            return 0;
        }

        // The placements are copied because the scratch list is reused, and the batch is pinned to
        // the current dungeon.
        _proceduralSpawnBatch = new ProceduralSpawnBatch(
            new List<BreachContainerPlacement>(placements), prefab, CurrentDungeon(),
            BreachContainerPlacer.LastSearchCounts);
        placements.Clear();
        staged = true;
        return 0;
    }

    /// <summary>
    /// Advances the batch by at most one step per call: finish deferred parts, warm a visual, or
    /// spawn one container. It returns the spawned count only when the batch ends.
    /// </summary>
    private static int ContinueProceduralSpawnBatch(out bool staged)
    {
        staged = false;
        var batch = _proceduralSpawnBatch;
        var currentDungeon = CurrentDungeon();
        // A changed or missing dungeon releases the remaining placements. With nothing spawned the
        // batch is dropped; otherwise NextIndex now equals the count and the batch finishes below
        // with what it spawned.
        if (currentDungeon == null || !ReferenceEquals(batch.Dungeon, currentDungeon))
        {
            var abandoned = ReleaseUnspawnedPlacements(batch);
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.ShadowRaid] The dungeon changed under the procedural container spawn batch; released {abandoned} unspawned placement(s) after {batch.Spawned} spawn(s).");
            if (batch.Spawned == 0)
            {
                _proceduralSpawnBatch = null;
                return 0;
            }
        }

        var pendingRuntimeParts = batch.PendingRuntimeParts;
        batch.PendingRuntimeParts = null;
        // Finishing deferred parts takes a whole pass of its own.
        if (pendingRuntimeParts != null && pendingRuntimeParts.HasDeferredRuntimeParts)
        {
            using (new MoonContractTimingScope("ShadowRaid.Place.Spawn.Container.Finish"))
                pendingRuntimeParts.CompleteDeferredRuntimeParts();
            staged = true;
            return 0;
        }

        if (batch.NextIndex < batch.Placements.Count)
        {
            using (new MoonContractTimingScope("ShadowRaid.Place.Spawn.Container.Warm"))
            {
                // The pooled visual for this placement's size is warmed before its spawn; while
                // warming is still pending the same placement waits.
                if (BreachContainerController.WarmPooledVisual(batch.Placements[batch.NextIndex].SizeName))
                {
                    staged = true;
                    return 0;
                }
            }
            var placement = batch.Placements[batch.NextIndex++];
            using (new MoonContractTimingScope("ShadowRaid.Place.Spawn.Container"))
                SpawnProceduralContainer(batch, placement);
            // A container with deferred parts stages, so its parts finish next pass.
            if (batch.PendingRuntimeParts != null)
            {
                staged = true;
                return 0;
            }
        }
        if (batch.NextIndex < batch.Placements.Count)
        {
            staged = true;
            return 0;
        }

        // The batch is done. Zero spawned containers puts the next search 30 seconds out.
        _proceduralSpawnBatch = null;
        var spawned = batch.Spawned;
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.ShadowRaid] Spawned {spawned} procedural Shadow Raid container(s) from {batch.Placements.Count} resolved placement(s); search {batch.SearchCounts}.");
        if (spawned == 0)
            _nextProceduralContainerSearchAt = Time.time + 30f;
        return spawned;
    }

    /// <summary>
    /// Hands every unspawned reservation back to the placer and returns the number released; with 5
    /// placements and NextIndex 2 it releases 3 and leaves NextIndex at 5.
    /// </summary>
    private static int ReleaseUnspawnedPlacements(ProceduralSpawnBatch batch)
    {
        var released = 0;
        while (batch.NextIndex < batch.Placements.Count)
        {
            BreachContainerPlacer.ReleaseReservation(batch.Placements[batch.NextIndex]);
            released++;
            batch.NextIndex++;
        }
        return released;
    }

    private static Dungeon CurrentDungeon()
    {
        return RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
    }

    private static void SpawnProceduralContainer(ProceduralSpawnBatch batch, BreachContainerPlacement placement)
    {
        // Declared before the try so the catch can discard a container the spawn
        // had already allocated.
        NetworkObject containerObject = null;
        try
        {
            bool spawned;
            // EndHostSpawn runs in the finally even when spawning or configuring throws.
            BreachContainerController.BeginHostSpawn(placement.SizeName, true);
            try
            {
                spawned = InteriorInjectionService.TrySpawnPrefabInstance(
                    batch.Prefab, placement.Position, placement.Rotation, out containerObject,
                    ContainerSpawnStepNames);
                var instance = spawned && containerObject != null ? containerObject.gameObject : null;
                if (instance != null)
                {
                    instance.SetActive(true);
                    var controller = instance.GetComponent<BreachContainerController>();
                    if (controller != null)
                    {
                        controller.ConfigureRuntime(placement.SizeName);
                        // Deferred parts are left for the next batch pass.
                        if (controller.HasDeferredRuntimeParts)
                            batch.PendingRuntimeParts = controller;
                    }
                }
            }
            finally
            {
                BreachContainerController.EndHostSpawn();
            }
            // A failed spawn hands its reservation back; a successful one keeps it.
            if (!spawned)
            {
                BreachContainerPlacer.ReleaseReservation(placement);
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.ShadowRaid] Procedural Shadow Raid container spawn failed in '{placement.TileName}'; reservation released.");
                return;
            }
            if ((containerObject != null ? containerObject.gameObject : null) != null)
            {
                TrackSpawnedObject(containerObject, ShadowRaidObjectKind.Container);
                if (containerObject != null)
                    PlacedContainerIdsThisRound.Add(containerObject.NetworkObjectId);
            }
        }
        catch (Exception exception)
        {
            MoonContractCatchReporter.Report("shadow-raid-procedural-container-spawn",
                $"[MoonContracts.ShadowRaid] Procedural Shadow Raid container spawn threw in '{placement.TileName}'; container discarded, reservation released",
                exception, true);
            // A half-constructed container must not finish its deferred runtime parts.
            batch.PendingRuntimeParts = null;
            DiscardFailedContainer(containerObject);
            BreachContainerPlacer.ReleaseReservation(placement);
            return;
        }
        // Counted only when the spawn succeeded and nothing threw.
        batch.Spawned++;
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.ShadowRaid] Spawned procedural Shadow Raid container {batch.Spawned}/{batch.Placements.Count} size={placement.SizeName} tile='{placement.TileName}' score={placement.Score:0.0} at {FormatVector(placement.Position)}.");
    }

    /// <summary>
    /// A container whose spawn threw partway must not live on unsupervised: its
    /// NetworkObject is still registered, so visibility, ownership and orphan
    /// reaping misbehave until something removes it for real.
    /// </summary>
    private static void DiscardFailedContainer(NetworkObject spawnedObject)
    {
        if (spawnedObject == null)
            return;
        try
        {
            // A network-spawned object is despawned; otherwise its GameObject is destroyed.
            if (spawnedObject.IsSpawned)
                spawnedObject.Despawn();
            else
                UnityEngine.Object.Destroy(spawnedObject.gameObject);
        }
        catch (Exception exception)
        {
            MoonContractCatchReporter.Report("shadow-raid-procedural-container-discard",
                "[MoonContracts.ShadowRaid] Discarding a failed procedural Shadow Raid container threw",
                exception, false);
        }
    }

    /// <summary>
    /// Stocks container caches one per call: the objective container gets the hard drive, the
    /// others their rolled loot. It returns true only when the batch finishes with at least one
    /// cache stocked and the drive configured.
    /// </summary>
    private static bool SpawnRewardPropsInsideContainers(out bool staged)
    {
        using var _ = new MoonContractTimingScope("ShadowRaid.Place.Rewards");
        staged = false;
        // A batch built for another dungeon is discarded and rebuilt, which rerolls the loot.
        if (_rewardBatch != null && !ReferenceEquals(_rewardBatch.Dungeon, CurrentDungeon()))
            _rewardBatch = null;
        if (_rewardBatch == null)
        {
            if (!BreachHardDriveItemRegistry.TryGet(out var hardDriveItem))
            {
                ContractsBootstrap.Log?.LogWarning("[MoonContracts.ShadowRaid] Failed to resolve the Shadow Raid hard drive item.");
                return false;
            }
            // Only containers this round placed and that are still active qualify.
            var candidateContainers = ResolveRewardCandidateContainers();
            if (candidateContainers.Count == 0)
            {
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.ShadowRaid] Cannot spawn Shadow Raid loot because round {ShadowRaidRoundRegistry.CurrentRound} has no live container of its own (placed={PlacedContainerIdsThisRound.Count}).");
                return false;
            }
            var objectiveIndex = SelectObjectiveContainerIndex(candidateContainers.Count);
            var loot = ResolveContainerLoot();
            // More than one container with no loot cannot be stocked; a single container is the
            // objective and needs no loot.
            if (candidateContainers.Count > 1 && loot.Count == 0)
                return false;
            _rewardBatch = new RewardBatch(candidateContainers, objectiveIndex, hardDriveItem, loot, CurrentDungeon());
        }

        var batch = _rewardBatch;
        // A failed stock stages without advancing, so the same index is tried again next pass.
        if (!StockEmbeddedCache(batch, batch.NextIndex))
        {
            staged = true;
            return false;
        }
        batch.NextIndex++;
        if (batch.NextIndex < batch.Containers.Count)
        {
            staged = true;
            return false;
        }
        // The batch is finished; a missing drive is logged and makes the call return false.
        _rewardBatch = null;
        if (!batch.HardDriveConfigured)
            ContractsBootstrap.Log?.LogWarning("[MoonContracts.ShadowRaid] Embedded military cache props were prepared, but the objective hard drive was not configured.");
        return batch.Stocked > 0 && batch.HardDriveConfigured;
    }

    /// <summary>
    /// Ensures the container's embedded cache, fills it with the drive or the rolled loot,
    /// registers the container for encounters, and rolls its encounter. It returns false when the
    /// container, the cache or the configuration is missing, which stalls the batch on this index.
    /// </summary>
    private static bool StockEmbeddedCache(RewardBatch batch, int index)
    {
        var container = batch.Containers[index];
        if (container == null)
            return false;
        ShadowRaidCargoCrate crate;
        NetworkObject crateObject;
        using (new MoonContractTimingScope("ShadowRaid.Place.Spawn.Cache"))
            crate = container.EnsureEmbeddedCacheServer(out crateObject);
        if (crate == null)
            return false;
        // The cache crate is tracked for the run-reset purge even when its configuration fails
        // below.
        TrackSpawnedObject(crateObject, ShadowRaidObjectKind.Crate);

        var isObjectiveContainer = index == batch.ObjectiveIndex;
        var containedItem = isObjectiveContainer ? batch.HardDriveItem : batch.Loot[index].Item;
        var configured = false;
        if (crate != null && containedItem != null)
        {
            using (new MoonContractTimingScope("ShadowRaid.Place.Spawn.Item"))
                configured = isObjectiveContainer
                    ? crate.ConfigureContainedItemServer(containedItem, true)
                    : crate.ConfigureContainedLootServer(containedItem, batch.Loot[index].Count, container);
            // Only a configured objective cache marks the drive configured and tracks the drive
            // object.
            if (isObjectiveContainer && configured)
            {
                batch.HardDriveConfigured = true;
                TrackConfiguredDrive(crate);
            }
        }
        if (!configured)
            return false;

        StockedContainers[container.NetworkId] = container;
        ContainerEncounters.Stock(container.NetworkId, isObjectiveContainer);
        // A container already open when stocked is marked open before its roll.
        if (container.IsOpen)
            ContainerEncounters.Open(container.NetworkId);
        ResolveContainerEncounter(container.NetworkId);

        batch.Stocked++;
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.ShadowRaid] Configured embedded military cache in Shadow Raid container {index + 1} with '{containedItem.itemName}' (configured={configured}) at {FormatVector(crate.transform.position)}.");
        return true;
    }

    /// <summary>
    /// Collects this round's containers that are still active. Ids of 0 are left out, the registry
    /// filters the placed ids against the active ids, and ids without a live controller are
    /// skipped.
    /// </summary>
    private static List<BreachContainerController> ResolveRewardCandidateContainers()
    {
        var candidates = new List<BreachContainerController>();
        if (PlacedContainerIdsThisRound.Count == 0)
            return candidates;
        var active = BreachContainerController.GetActiveContainersSnapshot();
        var activeIds = new List<ulong>(active.Count);
        for (var i = 0; i < active.Count; i++)
            if (active[i] != null && active[i].NetworkId != 0)
                activeIds.Add(active[i].NetworkId);
        var candidateIds = ShadowRaidRoundRegistry.RewardCandidates(PlacedContainerIdsThisRound, activeIds);
        for (var i = 0; i < candidateIds.Count; i++)
        {
            var container = BreachContainerController.FindByNetworkId(candidateIds[i]);
            if (container != null)
                candidates.Add(container);
        }
        return candidates;
    }

    private static void TrackConfiguredDrive(ShadowRaidCargoCrate crate)
    {
        // Zero means the crate holds no spawned item, so there is nothing to track.
        var networkId = crate != null ? crate.ContainedItemNetworkId : 0UL;
        if (networkId == 0)
            return;
        var manager = NetworkManager.Singleton;
        // The drive is found through the spawn manager's table of spawned objects.
        if (manager?.SpawnManager == null || !manager.SpawnManager.SpawnedObjects.TryGetValue(networkId, out var drive))
            return;
        TrackSpawnedObject(drive, ShadowRaidObjectKind.Drive);
        // The drive is the raid's objective whether or not a Blacksite mission later binds it, so
        // finding it reports to this contract.
        var objective = drive.GetComponent<BreachHardDriveItem>();
        if (objective != null)
            objective.ConfigureObjectiveServer(MoonContractType.ShadowRaid, 0UL);
    }

    /// <summary>
    /// Chooses up to the moon's container count from the authored poses, in an order that is
    /// repeatable within a round and reshuffled between rounds. Each pose's sort key is the
    /// StableHash of objectId|source|position|index XORed with the round seed; with 5 poses and a
    /// limit of 3, the three smallest keys are kept.
    /// </summary>
    private static List<Facility.Interior.Placement.Authored.AuthoredInteriorPlacementPose> SelectAuthoredContainerPoses(
        List<Facility.Interior.Placement.Authored.AuthoredInteriorPlacementPose> authoredContainers)
    {
        if (authoredContainers == null || authoredContainers.Count == 0)
            return new List<Facility.Interior.Placement.Authored.AuthoredInteriorPlacementPose>();

        var limit = ResolveContainerCountForCurrentMoon(authoredContainers.Count);
        var roundSeed = GetRoundContainerSeed();
        return authoredContainers
            .Select((pose, index) => new
            {
                Pose = pose,
                Sort = StableHash($"{pose.Record?.objectId}|{pose.Source}|{FormatVector(pose.WorldPosition)}|{index}") ^ roundSeed
            })
            .OrderBy(entry => entry.Sort)
            .Take(limit)
            .Select(entry => entry.Pose)
            .ToList();
    }

    /// <summary>
    /// Backstop: resolves every authored pose that did not make the final batch as
    /// selection-or-cap lost, so none is left Unknown for this round.
    /// </summary>
    private static void MarkAuthoredContainerPosesUnused(
        IReadOnlyList<Facility.Interior.Placement.Authored.AuthoredInteriorPlacementPose> available,
        IReadOnlyList<Facility.Interior.Placement.Authored.AuthoredInteriorPlacementPose> selected,
        string reason)
    {
        if (available == null)
            return;
        for (var i = 0; i < available.Count; i++)
        {
            var pose = available[i];
            var kept = false;
            // A null selection reports every available pose unused.
            if (selected != null)
                for (var j = 0; j < selected.Count; j++)
                {
                    if (ReferenceEquals(selected[j].Record, pose.Record))
                    {
                        kept = true;
                        break;
                    }
                }
            if (!kept)
                Facility.Interior.Placement.Authored.AuthoredPlacementRoundReport.RecordResolvedButUnused(pose.Record, reason);
        }
    }

    /// <summary>
    /// No available placements gives 0 without asking the moon settings.
    /// </summary>
    private static int ResolveContainerCountForCurrentMoon(int availableCount)
    {
        if (availableCount <= 0)
            return 0;
        return MoonContractState.GetShadowRaidContainerCountForCurrentMoon(availableCount);
    }

    /// <summary>
    /// Index of the objective container from the round seed XORed with a fixed constant. A seed of
    /// -7 with 3 containers gives |-7| = 7 and 7 % 3 = 1. int.MinValue maps to 0 because its
    /// absolute value cannot be represented as an int.
    /// </summary>
    private static int SelectObjectiveContainerIndex(int containerCount)
    {
        if (containerCount <= 1)
            return 0;
        var seed = GetRoundContainerSeed() ^ 0x5f3759df;
        return (seed == int.MinValue ? 0 : Mathf.Abs(seed)) % containerCount;
    }

    private static int GetRoundContainerSeed()
    {
        // Seed from the map seed, mixed with the level id times a fixed multiplier and the hashes
        // of the planet name and risk level. It is 0 without StartOfRound, and unchecked lets the
        // multiply wrap.
        var seed = StartOfRound.Instance?.randomMapSeed ?? 0;
        var level = StartOfRound.Instance?.currentLevel;
        if (level != null)
        {
            unchecked
            {
                seed ^= level.levelID * 73856093;
                seed ^= StableHash(level.PlanetName);
                seed ^= StableHash(level.riskLevel);
            }
        }
        return seed;
    }

    /// <summary>
    /// Maps the balance loot entries for the current risk tier onto spawnable items by name,
    /// ignoring case, and warns for each name that does not resolve. With no usable entry it falls
    /// back to one Gold bar at weight 1 and count 1.
    /// </summary>
    private static List<ContainerLootChoice> ResolveContainerLoot()
    {
        var loot = new List<ContainerLootChoice>();
        var itemList = StartOfRound.Instance?.allItemsList?.itemsList;
        foreach (var entry in ContractsBootstrap.ShadowRaidBalance
            .GetContainerLootEntries(MoonContractState.GetCurrentRiskTier().ToString()))
        {
            var item = itemList?.FirstOrDefault(candidate => IsSpawnableItem(candidate) &&
                string.Equals(candidate.itemName, entry.Name, StringComparison.OrdinalIgnoreCase));
            if (item != null)
                loot.Add(new ContainerLootChoice(item, entry.Weight, entry.Count));
            else
                ContractsBootstrap.Log?.LogWarning($"[MoonContracts.ShadowRaid] Container loot '{entry.Name}' is not a locally spawnable item.");
        }

        if (loot.Count == 0)
        {
            var gold = ResolveGoldBarItem();
            if (gold != null)
                loot.Add(new ContainerLootChoice(gold, 1, 1));
            else
                ContractsBootstrap.Log?.LogWarning("[MoonContracts.ShadowRaid] Container loot has no usable entry or spawnable Gold bar fallback.");
        }

        return loot;
    }

    /// <summary>
    /// Tries the exact name "Gold bar", then "GoldBar", then any spawnable scrap whose name
    /// contains both "gold" and "bar", each ignoring case.
    /// </summary>
    private static Item ResolveGoldBarItem()
    {
        var itemList = StartOfRound.Instance?.allItemsList?.itemsList;
        if (itemList == null || itemList.Count == 0)
            return null;

        var item = itemList.FirstOrDefault(candidate => IsSpawnableItem(candidate) && string.Equals(candidate.itemName, "Gold bar", StringComparison.OrdinalIgnoreCase))
            ?? itemList.FirstOrDefault(candidate => IsSpawnableItem(candidate) && string.Equals(candidate.itemName, "GoldBar", StringComparison.OrdinalIgnoreCase))
            ?? itemList.FirstOrDefault(candidate => IsSpawnableItem(candidate)
                && candidate.isScrap
                && Contains(candidate.itemName, "gold")
                && Contains(candidate.itemName, "bar"));

        return item;
    }

    /// <summary>
    /// Spawnable means a spawn prefab carrying both a NetworkObject and a GrabbableObject.
    /// </summary>
    private static bool IsSpawnableItem(Item item)
    {
        return item != null && item.spawnPrefab != null
            && item.spawnPrefab.GetComponent<NetworkObject>() != null
            && item.spawnPrefab.GetComponent<GrabbableObject>() != null;
    }

    /// <summary>
    /// A null or empty value never contains the fragment; the match ignores case.
    /// </summary>
    private static bool Contains(string value, string fragment)
    {
        return !string.IsNullOrEmpty(value)
            && value.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// A hash computed from the characters alone, so the same string yields the same value on every
    /// machine and run. "ab" gives 23*31+97=810, then 810*31+98=25208, and null gives 23.
    /// </summary>
    private static int StableHash(string value)
    {
        unchecked
        {
            var hash = 23;
            if (value == null)
                return hash;
            for (var i = 0; i < value.Length; i++)
                hash = (hash * 31) + value[i];
            return hash;
        }
    }

    /// <summary>
    /// Reads the private shipDoorsOpened flag through reflection. When the field is missing it
    /// warns once and reports the doors closed, so the door-open edge never fires.
    /// </summary>
    private static bool DropshipDoorsOpen(ItemDropship dropship)
    {
        if (dropship == null)
            return false;

        if (_dropshipDoorsOpenedField == null)
            _dropshipDoorsOpenedField = AccessTools.Field(typeof(ItemDropship), "shipDoorsOpened");

        if (_dropshipDoorsOpenedField == null)
        {
            if (!_loggedMissingDoorsOpenedField)
            {
                _loggedMissingDoorsOpenedField = true;
                MoonContractState.WarnItemDropshipMemberMissing("shipDoorsOpened", "Shadow Raid cannot tell when the dropship doors open, so the door-open drill spawn never triggers");
            }
            return false;
        }

        return _dropshipDoorsOpenedField.GetValue(dropship) is bool doorsOpened && doorsOpened;
    }

    /// <summary>
    /// Returns the first non-null slot position. With no slots, or only null ones, it uses the
    /// elevator fallback 1.8 units forward and 0.35 up, or the origin without StartOfRound.
    /// </summary>
    private static Vector3 GetDropshipItemSpawnPosition(IList<Transform> spawnPositions)
    {
        if (spawnPositions == null || spawnPositions.Count == 0)
        {
            return StartOfRound.Instance != null
                ? StartOfRound.Instance.elevatorTransform.position + StartOfRound.Instance.elevatorTransform.forward * 1.8f + Vector3.up * 0.35f
                : Vector3.zero;
        }

        for (var i = 0; i < spawnPositions.Count; i++)
        {
            var candidate = spawnPositions[i];
            if (candidate == null)
                continue;

            return candidate.position;
        }

        return StartOfRound.Instance != null
            ? StartOfRound.Instance.elevatorTransform.position + StartOfRound.Instance.elevatorTransform.forward * 1.8f + Vector3.up * 0.35f
            : Vector3.zero;
    }

    /// <summary>
    /// Logs every non-null slot as "index:x,y,z" joined by " | ", along with the dropship's landed,
    /// doors and delivering state; any exception is caught and logged.
    /// </summary>
    private static void LogDropshipSpawnState(ItemDropship dropship, string reason)
    {
        if (dropship == null)
            return;

        try
        {
            var slots = string.Empty;
            if (dropship.itemSpawnPositions != null)
            {
                for (var i = 0; i < dropship.itemSpawnPositions.Length; i++)
                {
                    var slot = dropship.itemSpawnPositions[i];
                    if (slot == null)
                        continue;

                    slots += string.IsNullOrEmpty(slots)
                        ? $"{i}:{FormatVector(slot.position)}"
                        : $" | {i}:{FormatVector(slot.position)}";
                }
            }

            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.ShadowRaid] Dropship drill spawn state via {reason}: ship={FormatVector(dropship.transform.position)}, landed={dropship.shipLanded}, doors={DropshipDoorsOpen(dropship)}, delivering={dropship.deliveringOrder}, slots={slots}.");
        }
        catch (Exception e)
        {
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.ShadowRaid] Failed logging dropship spawn state: {e.Message}");
        }
    }

    /// <summary>
    /// Logs the drill's pickup state, using the first non-trigger collider; BoxCollider centre and
    /// size are appended when present.
    /// </summary>
    private static void LogSpawnedDrillPickupState(GameObject root)
    {
        if (root == null)
            return;

        var physicsProp = root.GetComponent<PhysicsProp>();
        var netObject = root.GetComponent<NetworkObject>();
        Collider collider = null;
        foreach (var candidate in root.GetComponentsInChildren<Collider>(true))
        {
            if (candidate == null || candidate.isTrigger)
                continue;
            collider = candidate;
            break;
        }

        var colliderSizeText = string.Empty;
        if (collider is BoxCollider box)
            colliderSizeText = $", colliderCenter={FormatVector(box.center)}, colliderSize={FormatVector(box.size)}";

        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.ShadowRaid] Drill pickup state: pos={FormatVector(root.transform.position)}, parent={root.transform.parent?.name ?? "null"}, netSpawned={netObject != null && netObject.IsSpawned}, grabbable={physicsProp != null && physicsProp.grabbable}, heldServer={physicsProp != null && physicsProp.heldByPlayerOnServer}, itemSpawnsOnGround={physicsProp?.itemProperties != null && physicsProp.itemProperties.itemSpawnsOnGround}, verticalOffset={(physicsProp?.itemProperties != null ? physicsProp.itemProperties.verticalOffset : 0f):0.00}, hasHitGround={physicsProp != null && physicsProp.hasHitGround}, collider={(collider != null ? collider.name : "null")}, colliderTag={(collider != null ? collider.tag : "null")}, colliderLayer={(collider != null ? collider.gameObject.layer : -1)}{colliderSizeText}.");
    }

    /// <summary>
    /// Puts the root and every non-trigger collider on the template's physics-prop layer and tags
    /// them PhysicsProp; trigger colliders keep their own. A negative layer falls back to layer 6.
    /// </summary>
    private static void ConfigurePhysicsPropIdentity(GameObject root, GrabbableObject templateGrabbable)
    {
        if (root == null)
            return;

        var physicsPropLayer = GetTemplatePhysicsPropLayer(templateGrabbable);
        if (physicsPropLayer < 0)
            physicsPropLayer = 6;

        ApplyPhysicsPropTagAndLayer(root, physicsPropLayer);
        foreach (var collider in root.GetComponentsInChildren<Collider>(true))
        {
            if (collider == null || collider.isTrigger)
                continue;
            ApplyPhysicsPropTagAndLayer(collider.gameObject, physicsPropLayer);
        }
    }

    /// <summary>
    /// Layer lookup order: a non-trigger collider tagged PhysicsProp on the template, then the
    /// template's own layer, then the named layers "Props" and "InteractableObject", and finally
    /// layer 6.
    /// </summary>
    private static int GetTemplatePhysicsPropLayer(GrabbableObject templateGrabbable)
    {
        var templateColliders = templateGrabbable != null ? templateGrabbable.GetComponentsInChildren<Collider>(true) : null;
        if (templateColliders != null)
        {
            for (var i = 0; i < templateColliders.Length; i++)
            {
                var templateCollider = templateColliders[i];
                if (templateCollider == null || templateCollider.isTrigger)
                    continue;
                if (templateCollider.CompareTag("PhysicsProp"))
                    return templateCollider.gameObject.layer;
            }
        }

        if (templateGrabbable != null)
            return templateGrabbable.gameObject.layer;

        var propsLayer = LayerMask.NameToLayer("Props");
        if (propsLayer >= 0)
            return propsLayer;

        var interactableLayer = LayerMask.NameToLayer("InteractableObject");
        return interactableLayer >= 0 ? interactableLayer : 6;
    }

    private static void ApplyPhysicsPropTagAndLayer(GameObject target, int layer)
    {
        if (target == null)
            return;

        // The layer is set first, so it still applies when the tag assignment throws, as Unity
        // does for a tag that is not defined in the project.
        target.layer = layer;
        try
        {
            target.tag = "PhysicsProp";
        }
        catch
        {
        }
    }

    /// <summary>
    /// Puts a drill into a resting, pickable state: not held, already landed, with no scrap value,
    /// and with its rigidbody frozen in place. A root without a PhysicsProp is left untouched.
    /// </summary>
    private static void PrepareSpawnedDrillForPickup(GameObject root, bool dynamicDelivery = false)
    {
        if (root == null)
            return;

        var physicsProp = root.GetComponent<PhysicsProp>();
        if (physicsProp == null)
            return;

        ConfigurePhysicsPropIdentity(root, physicsProp);

        physicsProp.grabbable = true;
        physicsProp.grabbableToEnemies = false;
        physicsProp.isHeld = false;
        physicsProp.isPocketed = false;
        physicsProp.heldByPlayerOnServer = false;
        physicsProp.playerHeldBy = null;
        physicsProp.parentObject = null;
        physicsProp.isInFactory = false;
        physicsProp.scrapValue = 0;
        physicsProp.fallTime = 1f;
        // Marking the drill as landed with its floor target at its current local position keeps
        // the prop from playing a fall to some other spot.
        physicsProp.hasHitGround = true;
        physicsProp.reachedFloorTarget = true;
        physicsProp.startFallingPosition = root.transform.localPosition;
        physicsProp.targetFloorPosition = root.transform.localPosition;
        // These writes go to the itemProperties object the prop references, not to a per-prop
        // field.
        if (physicsProp.itemProperties != null)
        {
            physicsProp.itemProperties.verticalOffset = BreachDrillItemRegistry.GroundVerticalOffset;
            physicsProp.itemProperties.itemSpawnsOnGround = true;
        }

        physicsProp.EnablePhysics(true);

        if (physicsProp.propBody != null)
        {
            var body = physicsProp.propBody;
            // Velocities are cleared only while the body is still non-kinematic, before it is
            // switched to kinematic.
            if (!body.isKinematic)
            {
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            // Physics is enabled and then the body is made kinematic without gravity and with
            // rotation frozen, so the drill stays where it was placed.
            body.isKinematic = true;
            body.useGravity = false;
            body.constraints = RigidbodyConstraints.FreezeRotation;
        }
    }

    /// <summary>
    /// One decimal per axis with no spaces; (1.24, 0, -3.06) gives "1.2,0.0,-3.1".
    /// </summary>
    private static string FormatVector(Vector3 value)
    {
        return $"{value.x:0.0},{value.y:0.0},{value.z:0.0}";
    }
}
