/*
 * Supplies the blackout contract with enough breaker boxes and reports on them. It builds a
 * temporary vanilla breaker hazard from map-object markers and restores any overridden breaker
 * spawn settings. It also runs a fallback placement spread over frames: PumpBlackoutFallbackInit
 * walks the shared _blackoutFallbackInit state through the prefab, marker, setup, plan, mount and
 * spawn steps until it reaches Commit. Each step is gated by BlackoutInitMeter's slice state.
 * Reservations are keyed by breaker index and recorded in the init's ReservationKeys, so cancel
 * and abort paths can release them and destroy fallback breakers past VanillaBreakerCount. A
 * separate pump sweeps scene lights in batches to build the powered-fixture list.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using DunGen;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts.BlackoutAudit;
using TelviVia.Facility.Interior;
using TelviVia.Facility.Interior.Placement;

namespace TelviVia.Contracts._Shared;

internal static partial class MoonContractState
{
    /// <summary>
    /// Debug-only summary of the breaker counts, marker sources and per-box details, including
    /// whether the effective zone count reaches two or three.
    /// </summary>
    private static void LogBlackoutBreakerCapabilityAudit(int targetCount, int vanillaCount, int actualCount, int effectiveCount, int fallbackSpawned, IReadOnlyList<BreakerBox> breakers)
    {
        // Logging runs only when the timing config entry is exactly true; a null bootstrap entry
        // counts as off.
        if (ContractsBootstrap.PerformanceTimingLogging?.Value != true)
        {
            return;
        }

        // A negative cached count means "not counted yet", so a fresh count is taken here for the
        // log line.
        int mapObjectMarkers = _blackoutBreakerMapObjectMarkerCount >= 0
            ? _blackoutBreakerMapObjectMarkerCount
            : CountBlackoutBreakerMapObjectMarkers();
        int syncedSources = _blackoutBreakerSyncedSourceCount >= 0
            ? _blackoutBreakerSyncedSourceCount
            : CountBlackoutBreakerSyncedSources();
        // Returns "<unknown>" rather than throwing when the round or generator is unavailable.
        string flowName = GetCurrentBlackoutDungeonFlowName();
        ContractsBootstrap.Log?.LogDebug($"[MoonContracts] Blackout breaker capability audit: {GetCurrentContractDebugContext()}, flow='{flowName}', target={targetCount}, mapObjectMarkers={mapObjectMarkers}, syncedSources={syncedSources}, vanillaBreakers={vanillaCount}, fallbackSpawned={fallbackSpawned}, actualBreakers={actualCount}, effectiveZones={effectiveCount}, supportsTwo={effectiveCount >= 2}, supportsThree={effectiveCount >= 3}.");
        ContractsBootstrap.Log?.LogDebug($"[MoonContracts] Blackout breaker synced markers: {DescribeBlackoutBreakerSyncedMarkers(breakers)}.");
        ContractsBootstrap.Log?.LogDebug($"[MoonContracts] Blackout breaker boxes: {DescribeBlackoutBreakers(breakers)}.");
    }

    /// <summary>
    /// Produces one space-joined line with each box's list index, position, containing tile, height
    /// above the floor and whether its name carries the fallback prefix.
    /// </summary>
    private static string DescribeBlackoutBreakers(IReadOnlyList<BreakerBox> breakers)
    {
        if (breakers == null || breakers.Count == 0)
        {
            return "<none>";
        }

        List<string> parts = new(breakers.Count);
        for (int index = 0; index < breakers.Count; index++)
        {
            BreakerBox breaker = breakers[index];
            // Skipped entries keep their index gap, so logged indices still match positions in the
            // breakers list.
            if (breaker == null || breaker.transform == null)
            {
                continue;
            }

            Vector3 position = breaker.transform.position;
            Tile tile = FindBlackoutTileForPosition(position);
            bool modSpawned = breaker.name != null && breaker.name.StartsWith(BlackoutFallbackBreakerNamePrefix, StringComparison.Ordinal);
            // The floor probe starts 0.75 units above the box; for example, a box at y=5.2 over a
            // floor resolved at y=4.0 prints 1.20.
            string aboveFloor = InteriorAnchorService.TryResolveFloorPosition(position + Vector3.up * 0.75f, out Vector3 floorTruth)
                ? $"{position.y - floorTruth.y:0.00}"
                : "<no-floor>";
            parts.Add($"[{index}] name='{breaker.name}' pos=({position.x:0.0},{position.y:0.0},{position.z:0.0}) tile='{(tile != null ? tile.name : "<none>")}' aboveFloor={aboveFloor} modSpawned={modSpawned}");
        }

        return parts.Count > 0 ? string.Join(" ", parts) : "<none>";
    }

    /// <summary>
    /// Prefers the round's dungeon type index; only when it is negative does it read the live
    /// generator's flow.
    /// </summary>
    private static string GetCurrentBlackoutDungeonFlowName()
    {
        RoundManager? round = RoundManager.Instance;
        if (round != null && round.currentDungeonType >= 0)
        {
            return GetDungeonFlowName(round, round.currentDungeonType);
        }

        // Any exception thrown while walking the generator chain is reported as "<unknown>".
        try
        {
            return round?.dungeonGenerator?.Generator?.DungeonFlow?.name ?? "<unknown>";
        }
        catch
        {
            return "<unknown>";
        }
    }

    /// <summary>
    /// Restores this level's vanilla breaker-spawn state.
    /// </summary>
    internal static void RestoreBlackoutVanillaBreakerSpawnCurves(RoundManager? round = null)
    {
        // Each overridden hazard gets its saved numberToSpawn curve back before the list is
        // cleared, so a later override starts from the original curves.
        for (int index = 0; index < BlackoutBreakerSpawnCurveOverrides.Count; index++)
        {
            BlackoutBreakerSpawnCurveOverride? entry = BlackoutBreakerSpawnCurveOverrides[index];
            if (entry?.Hazard != null)
            {
                entry.Hazard.numberToSpawn = entry.OriginalCurve;
            }
        }

        BlackoutBreakerSpawnCurveOverrides.Clear();

        // The saved hazard array is reapplied only when the round is still on the level it came
        // from; the saved copy is dropped either way.
        if (_blackoutOriginalIndoorMapHazardsLevel != null && round?.currentLevel == _blackoutOriginalIndoorMapHazardsLevel)
        {
            round!.currentLevel.indoorMapHazards = _blackoutOriginalIndoorMapHazards;
        }

        _blackoutOriginalIndoorMapHazards = null;
        _blackoutOriginalIndoorMapHazardsLevel = null;

        // int.MinValue means no saved index. Without a round, the saved index is kept so a later
        // call with a round can still restore it.
        if (round != null
            && _blackoutOriginalIncreasedMapHazardSpawnRateIndex != int.MinValue)
        {
            round.increasedMapHazardSpawnRateIndex = _blackoutOriginalIncreasedMapHazardSpawnRateIndex;
            _blackoutOriginalIncreasedMapHazardSpawnRateIndex = int.MinValue;
        }
    }

    /// <summary>
    /// Builds a temporary vanilla breaker hazard — prefab from a map
    /// object marker, placement semantics from the real BreakerBox template.
    /// </summary>
    private static bool TryCreateBlackoutBreakerHazardFromSpawnMarkers(RoundManager round, out IndoorMapHazard? hazard, out string reason)
    {
        // The failure reason is set before the prefab check so that the early false return reports
        // it.
        hazard = null;
        GameObject? prefab = FindBlackoutBreakerSpawnPrefab();
        reason = "no breaker-capable vanilla map-object markers found";
        if (prefab == null)
        {
            return false;
        }

        // Placement flags come from the first source that works: an existing breaker hazard type,
        // then the level's spawnable map-object entry for the same prefab, then hard-coded
        // defaults.
        IndoorMapHazardType hazardType = ScriptableObject.CreateInstance<IndoorMapHazardType>();
        hazardType.name = "BlackoutAuditTemporaryBreakerHazard";
        hazardType.prefabToSpawn = prefab;
        if (!TryCopyBlackoutBreakerHazardTemplate(hazardType))
        {
            if (!TryCopyBlackoutBreakerSpawnableMapObjectTemplate(round?.currentLevel, prefab, hazardType))
            {
                ApplyDefaultBlackoutBreakerHazardFlags(hazardType);
            }
        }

        // The spawn curve is constant zero over 0..1, so the hazard itself evaluates to zero
        // spawns.
        hazard = new IndoorMapHazard
        {
            hazardType = hazardType,
            numberToSpawn = AnimationCurve.Constant(0f, 1f, 0f)
        };
        reason = $"temporary vanilla breaker hazard from spawn marker prefab '{prefab.name}'";
        return true;
    }

    private static GameObject? FindBlackoutBreakerSpawnPrefab()
    {
        // Scene markers are searched first; the first spawnable prefab that carries a BreakerBox
        // is returned, before the level's spawnable map objects are checked.
        RandomMapObject[] mapObjects = UnityEngine.Object.FindObjectsOfType<RandomMapObject>();
        if (mapObjects != null)
        {
            foreach (RandomMapObject mapObject in mapObjects)
            {
                if (mapObject?.spawnablePrefabs == null)
                {
                    continue;
                }

                foreach (GameObject prefab in mapObject.spawnablePrefabs)
                {
                    if (IsBreakerBoxPrefab(prefab))
                    {
                        return prefab;
                    }
                }
            }
        }

        SelectableLevel? level = RoundManager.Instance?.currentLevel;
        if (level?.spawnableMapObjects != null)
        {
            foreach (SpawnableMapObject entry in level.spawnableMapObjects)
            {
                if (IsBreakerBoxPrefab(entry?.prefabToSpawn))
                {
                    return entry!.prefabToSpawn;
                }
            }
        }

        return null;
    }

    private static bool TryCopyBlackoutBreakerHazardTemplate(IndoorMapHazardType destination)
    {
        // FindObjectsOfTypeAll also returns loaded assets that are not in the scene; the first
        // breaker-capable template wins.
        IndoorMapHazardType[] templates = Resources.FindObjectsOfTypeAll<IndoorMapHazardType>();
        if (templates == null)
        {
            return false;
        }

        foreach (IndoorMapHazardType template in templates)
        {
            if (template == null || !IsBreakerBoxPrefab(template.prefabToSpawn))
            {
                continue;
            }

            CopyBlackoutBreakerHazardFlags(destination, template);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Matches the level entry by prefab reference. allowInMineshaft is not copied on this path, so
    /// it keeps the new instance's value.
    /// </summary>
    private static bool TryCopyBlackoutBreakerSpawnableMapObjectTemplate(SelectableLevel? level, GameObject prefab, IndoorMapHazardType destination)
    {
        if (level?.spawnableMapObjects == null)
        {
            return false;
        }

        foreach (SpawnableMapObject entry in level.spawnableMapObjects)
        {
            if (entry == null || entry.prefabToSpawn != prefab)
            {
                continue;
            }

            destination.spawnFacingAwayFromWall = entry.spawnFacingAwayFromWall;
            destination.spawnFacingWall = entry.spawnFacingWall;
            destination.spawnWithBackToWall = entry.spawnWithBackToWall;
            destination.spawnWithBackFlushAgainstWall = entry.spawnWithBackFlushAgainstWall;
            destination.requireDistanceBetweenSpawns = entry.requireDistanceBetweenSpawns;
            destination.disallowSpawningNearEntrances = entry.disallowSpawningNearEntrances;
            return true;
        }

        return false;
    }

    private static void CopyBlackoutBreakerHazardFlags(IndoorMapHazardType destination, IndoorMapHazardType source)
    {
        destination.spawnFacingAwayFromWall = source.spawnFacingAwayFromWall;
        destination.spawnFacingWall = source.spawnFacingWall;
        destination.spawnWithBackToWall = source.spawnWithBackToWall;
        destination.spawnWithBackFlushAgainstWall = source.spawnWithBackFlushAgainstWall;
        destination.requireDistanceBetweenSpawns = source.requireDistanceBetweenSpawns;
        destination.disallowSpawningNearEntrances = source.disallowSpawningNearEntrances;
        destination.allowInMineshaft = source.allowInMineshaft;
    }

    /// <summary>
    /// Defaults describe a wall-mounted box: back flush to the wall, facing away from it, spaced
    /// apart, kept away from entrances and allowed in mineshafts.
    /// </summary>
    private static void ApplyDefaultBlackoutBreakerHazardFlags(IndoorMapHazardType hazardType)
    {
        hazardType.spawnFacingAwayFromWall = true;
        hazardType.spawnFacingWall = false;
        hazardType.spawnWithBackToWall = true;
        hazardType.spawnWithBackFlushAgainstWall = true;
        hazardType.requireDistanceBetweenSpawns = true;
        hazardType.disallowSpawningNearEntrances = true;
        hazardType.allowInMineshaft = true;
    }

    private static bool IsBreakerBoxHazard(IndoorMapHazard? hazard)
    {
        return IsBreakerBoxPrefab(hazard?.hazardType?.prefabToSpawn);
    }

    /// <summary>
    /// Also looks in children, including inactive ones, so prefabs with the BreakerBox on a child
    /// object still count.
    /// </summary>
    private static bool IsBreakerBoxPrefab(GameObject? prefab)
    {
        return prefab != null && (prefab.GetComponent<BreakerBox>() != null || prefab.GetComponentInChildren<BreakerBox>(true) != null);
    }

    /// <summary>
    /// Drives the fallback breaker placement for one frame slice. True once
    /// the placement has reached its final step on an idle slice; false
    /// while steps remain or the slice budget is spent.
    /// </summary>
    private static bool PumpBlackoutFallbackInit()
    {
        // Requires _blackoutFallbackInit to be set. Steps keep running within one call while their
        // gate passes: Prefab, Markers and Spawn need a slice with no work yet, Setup and Mount
        // need remaining budget, and Plan needs an idle slice to start a planner but only budget
        // to resume one.
        BlackoutFallbackInit init = _blackoutFallbackInit;
        while (true)
        {
            bool idle = !BlackoutInitMeter.SliceHasWork;
            switch (init.Next)
            {
                case BlackoutFallbackInit.Step.Prefab:
                    // Entry steps only start while the slice has no work yet.
                    if (!idle) return false;
                    RunBlackoutFallbackPrefabStep(init);
                    continue;
                case BlackoutFallbackInit.Step.Markers:
                    if (!idle) return false;
                    RunBlackoutFallbackMarkerStep(init);
                    continue;
                case BlackoutFallbackInit.Step.Setup:
                    if (!BlackoutInitMeter.HasSliceBudget) return false;
                    RunBlackoutFallbackSetupStep(init);
                    continue;
                case BlackoutFallbackInit.Step.Plan:
                    // A null Planner means a fresh plan is about to be built, which is treated as
                    // an entry step; a live planner only needs budget to continue.
                    if (init.Planner == null ? !idle : !BlackoutInitMeter.HasSliceBudget) return false;
                    RunBlackoutFallbackPlannerStep(init);
                    continue;
                case BlackoutFallbackInit.Step.Mount:
                    if (!BlackoutInitMeter.HasSliceBudget) return false;
                    RunBlackoutFallbackMountStep(init);
                    continue;
                case BlackoutFallbackInit.Step.Spawn:
                    if (!idle) return false;
                    RunBlackoutFallbackSpawnStep(init);
                    continue;
                // Commit and any later step end the loop; a false return on a busy slice means the
                // caller tries again on a later slice.
                default:
                    return idle;
            }
        }
    }

    /// <summary>
    /// Prefab resolution; without a vanilla breaker prefab the placement
    /// is skipped.
    /// </summary>
    private static void RunBlackoutFallbackPrefabStep(BlackoutFallbackInit init)
    {
        BlackoutInitTiming.Mark start = BlackoutInitTiming.Now();
        init.Prefab = FindBlackoutFallbackBreakerPrefab(init.Breakers);
        // Steps outside the attempt loop are timed with attempt index -1.
        BlackoutInitMeter.Step(BlackoutInitTiming.Phase.Discover, "fallback.prefab", -1, start);

        if (init.Prefab == null)
        {
            ContractsBootstrap.Log?.LogWarning("[MoonContracts] Blackout breaker fallback placement skipped: no vanilla breaker prefab/template available.");
            // Jumps straight to Commit, skipping markers, setup and planning.
            init.Next = BlackoutFallbackInit.Step.Commit;
            return;
        }

        init.Next = BlackoutFallbackInit.Step.Markers;
    }

    /// <summary>
    /// Spawns breakers at unused vanilla markers, then moves on to setup.
    /// </summary>
    private static void RunBlackoutFallbackMarkerStep(BlackoutFallbackInit init)
    {
        BlackoutInitTiming.Mark start = BlackoutInitTiming.Now();
        // Spawned accumulates marker spawns and later planner spawns, so the final counts in the
        // log cover both sources.
        int spawned = TrySpawnBlackoutBreakersAtUnusedVanillaMarkers(init.Breakers, init.TargetCount);
        init.Spawned += spawned;
        BlackoutInitMeter.NoteFallbackSpawns(spawned);
        BlackoutInitMeter.Step(BlackoutInitTiming.Phase.MountSpawn, "fallback.markers", -1, start);
        init.Next = BlackoutFallbackInit.Step.Setup;
    }

    /// <summary>
    /// Setup: mount template, tile exclusions for the existing breakers and
    /// the attempt budget (six per missing breaker, clamped to 6-18); hands
    /// over to the planner while breakers are still missing.
    /// </summary>
    private static void RunBlackoutFallbackSetupStep(BlackoutFallbackInit init)
    {
        BlackoutInitTiming.Mark start = BlackoutInitTiming.Now();
        init.MountTemplate = SelectBlackoutFallbackMountTemplate(init.Breakers);
        // Tiles that already hold a breaker are excluded, so planned fallbacks land in other
        // tiles.
        init.ExcludedTiles = new HashSet<Tile>();
        foreach (BreakerBox box in init.Breakers)
        {
            if (box == null)
            {
                continue;
            }

            Tile? tile = FindBlackoutTileForPosition(box.transform.position);
            if (tile != null)
            {
                init.ExcludedTiles.Add(tile);
            }
        }

        // For example, target 3 with 1 breaker gives 2×6=12 attempts, one missing gives 6, and
        // five missing gives 30, clamped to 18.
        init.Attempts = Mathf.Clamp((init.TargetCount - init.Breakers.Count) * 6, 6, 18);
        init.Attempt = 0;
        BlackoutInitMeter.Step(BlackoutInitTiming.Phase.Discover, "fallback.setup", -1, start);
        // With enough breakers already present, placement finishes at Commit without planning and
        // without a shortfall warning.
        if (init.Breakers.Count < init.TargetCount)
        {
            init.Next = BlackoutFallbackInit.Step.Plan;
            return;
        }

        FinishBlackoutFallbackPlacement(init);
    }

    private static void RunBlackoutFallbackPlannerStep(BlackoutFallbackInit init)
    {
        if (init.Planner == null)
        {
            // Asks for a wall-mounted interactable that is reachable from the entrance, at least
            // 12 units from entrances, and not in the entrance room or a hallway.
            var request = new InteriorPlacementRequest
            {
                Role = InteriorPlacementRole.OperationalInteractable,
                Footprint = CreateBlackoutBreakerFootprint(),
                ExcludedTiles = init.ExcludedTiles,
                MinEntranceDistance = 12f,
                AllowEntranceRoom = false,
                RequireWallContact = true,
                RequireFloorContact = false,
                RequireBodyClearance = true,
                RequireReachableInteractionPoint = true,
                EntranceReachabilityOnly = true,
                DisallowHallway = true,
                VariantIndex = init.Attempt + init.Breakers.Count * 3,
                DebugLabel = $"Blackout breaker fallback {init.Breakers.Count + 1}/{init.TargetCount}"
            };
            // The budgeted enumerator reports its result through CompletePlan and asks
            // ShouldYieldBlackoutFallbackPlanner after each unit of work.
            init.BeginPlan(InteriorPlacementService.TryBuildPlanBudgeted(request, init.CompletePlan, ShouldYieldBlackoutFallbackPlanner));
            BlackoutInitMeter.NotePlanAttempt();
        }

        // The unit timer restarts on every resume, so time between frames is not charged to the
        // planner.
        init.PlannerUnitStart = BlackoutInitTiming.Now();
        // True means the planner yielded on a spent budget; Next stays at Plan and the same
        // planner resumes on a later pump.
        if (init.Planner.MoveNext())
        {
            return;
        }

        // Charges the last unit, then disposes and clears the planner so the next attempt builds a
        // new request.
        RecordBlackoutPlannerUnit(init);
        (init.Planner as IDisposable)?.Dispose();
        init.Planner = null;
        InteriorPlacementPlan? plan = init.PlanOk ? init.Plan : null;
        // A failed plan or a pose without a tile ends placement outright rather than using up
        // another attempt.
        if (plan?.Pose.Tile == null)
        {
            FinishBlackoutFallbackPlacement(init);
            return;
        }

        init.Next = BlackoutFallbackInit.Step.Mount;
    }

    /// <summary>
    /// After every planner yield: charge the just-finished unit to its phase,
    /// then hand back the frame when the slice budget is spent.
    /// </summary>
    private static bool ShouldYieldBlackoutFallbackPlanner()
    {
        // Reads the shared init because the planner calls back with no arguments; with no init,
        // only the budget is checked.
        BlackoutFallbackInit? init = _blackoutFallbackInit;
        if (init != null)
        {
            RecordBlackoutPlannerUnit(init);
        }

        return !BlackoutInitMeter.HasSliceBudget;
    }

    private static void RecordBlackoutPlannerUnit(BlackoutFallbackInit init)
    {
        // Only the init's first recorded unit counts as preparation. Step returns a new mark, so
        // the next unit is timed from the end of this one.
        bool firstUnit = init.PlannerUnit++ == 0;
        init.PlannerUnitStart = BlackoutInitMeter.Step(
            firstUnit ? BlackoutInitTiming.Phase.PlannerPrepare : BlackoutInitTiming.Phase.Planner,
            firstUnit ? "planner.prepare" : "planner",
            init.Attempt,
            init.PlannerUnitStart);
    }

    /// <summary>
    /// Mount math and reservation for the planned pose; a failed reservation
    /// rejects the pose and moves on to the next attempt.
    /// </summary>
    private static void RunBlackoutFallbackMountStep(BlackoutFallbackInit init)
    {
        BlackoutInitTiming.Mark start = BlackoutInitTiming.Now();
        // The current breaker count is the slot the new box will take, and it also names its
        // reservation key.
        int index = init.Breakers.Count;
        bool reserved = TryReserveBlackoutFallbackMount(init.Prefab!, init.MountTemplate, init.Plan!.Pose, index, out BlackoutBreakerRuntimeMountPose mountPose, out string? rejectReason);
        BlackoutInitMeter.Step(BlackoutInitTiming.Phase.MountSpawn, "fallback.mount", init.Attempt, start);
        if (!reserved)
        {
            RejectBlackoutFallbackPose(init, rejectReason!);
            return;
        }

        // Recording the key lets cancel and abort cleanup release the reservation later.
        init.ReservationKeys.Add(BlackoutFallbackReservationKey(index));
        init.MountPose = mountPose;
        init.Next = BlackoutFallbackInit.Step.Spawn;
    }

    /// <summary>
    /// Instantiates the breaker at the reserved mount pose and records it;
    /// the next attempt starts from a fresh planner.
    /// </summary>
    private static void RunBlackoutFallbackSpawnStep(BlackoutFallbackInit init)
    {
        BlackoutInitTiming.Mark start = BlackoutInitTiming.Now();
        int index = init.Breakers.Count;
        BlackoutBreakerRuntimeMountPose mountPose = init.MountPose;
        BreakerBox? breaker = InstantiateBlackoutBreaker(init.Prefab!, mountPose.Position, mountPose.Rotation, index, mountPose.Forward);
        BlackoutInitMeter.Step(BlackoutInitTiming.Phase.MountSpawn, "fallback.spawn", init.Attempt, start);
        InteriorPlacementPlan? pickedPlan = init.Plan;
        // A failed instantiation releases the slot's reservation and rejects the tile like any
        // other bad pose.
        if (breaker == null)
        {
            string instantiateKey = BlackoutFallbackReservationKey(index);
            FixtureReservationRegistry.Release(instantiateKey);
            init.ReservationKeys.Remove(instantiateKey);
            RejectBlackoutFallbackPose(init, "instantiate-failed");
            return;
        }
        init.Breakers.Add(breaker);
        // The used tile joins the exclusions so later plans look elsewhere.
        init.ExcludedTiles.Add(pickedPlan!.Pose!.Tile!);
        init.Spawned++;
        BlackoutInitMeter.NoteFallbackSpawns(1);
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Blackout breaker fallback placement spawned {init.Spawned}/{init.TargetCount} at tile='{pickedPlan.Pose.TileName}' source={pickedPlan.Pose.Source} mountSource={mountPose.Source} tier={pickedPlan.FallbackTier} pos=({mountPose.Position.x:0.00},{mountPose.Position.y:0.00},{mountPose.Position.z:0.00}) euler=({mountPose.Rotation.eulerAngles.x:0.0},{mountPose.Rotation.eulerAngles.y:0.0},{mountPose.Rotation.eulerAngles.z:0.0}) forward=({mountPose.Forward.x:0.00},{mountPose.Forward.y:0.00},{mountPose.Forward.z:0.00}) height={mountPose.MountHeight:0.00} inset={mountPose.WallInset:0.00}.");
        AdvanceBlackoutFallbackAttempt(init);
    }

    private static void RejectBlackoutFallbackPose(BlackoutFallbackInit init, string rejectReason)
    {
        InteriorPlacementPlan? rejectedPlan = init.Plan;
        // The rejected tile is excluded, so no later attempt can plan the same tile again.
        init.ExcludedTiles.Add(rejectedPlan!.Pose!.Tile!);
        ContractsBootstrap.Log?.LogWarning($"[MoonContracts] Blackout breaker fallback pose rejected on tile='{rejectedPlan.Pose.TileName}' source={rejectedPlan.Pose.Source} tier={rejectedPlan.FallbackTier} planPos=({rejectedPlan.Pose.Position.x:0.00},{rejectedPlan.Pose.Position.y:0.00},{rejectedPlan.Pose.Position.z:0.00}): {rejectReason}.");
        AdvanceBlackoutFallbackAttempt(init);
    }

    private static void AdvanceBlackoutFallbackAttempt(BlackoutFallbackInit init)
    {
        // Placement stops when the attempt budget is used up or the target is met, whichever comes
        // first.
        init.Plan = null;
        init.Attempt++;
        if (init.Attempt < init.Attempts && init.Breakers.Count < init.TargetCount)
        {
            init.Next = BlackoutFallbackInit.Step.Plan;
            return;
        }

        FinishBlackoutFallbackPlacement(init);
    }

    private static void FinishBlackoutFallbackPlacement(BlackoutFallbackInit init)
    {
        init.Plan = null;
        // A warning is logged only on a shortfall; reaching the target finishes silently.
        if (init.Breakers.Count < init.TargetCount)
        {
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts] Blackout breaker fallback placement found {init.Breakers.Count}/{init.TargetCount} total breaker boxes after {init.Spawned} fallback spawn(s).");
        }

        init.Next = BlackoutFallbackInit.Step.Commit;
    }

    /// <summary>
    /// Abort cleanup: modded spawns of this attempt that never registered a
    /// zone release their reservation and are destroyed, so they do not
    /// survive as orphan props.
    /// </summary>
    private static void ReleaseUnregisteredBlackoutFallbackBreakers(BlackoutFallbackInit init)
    {
        // Only entries past VanillaBreakerCount count as fallback spawns. Boxes that registered a
        // zone are kept along with their reservation.
        for (int index = init.VanillaBreakerCount; index < init.Breakers.Count; index++)
        {
            BreakerBox? breaker = init.Breakers[index];
            if (breaker != null && FindBlackoutBreakerZone(breaker) != null)
            {
                continue;
            }

            // The index-derived key matches the one taken at mount time; a slot with no recorded
            // key releases nothing.
            string key = BlackoutFallbackReservationKey(index);
            if (init.ReservationKeys.Remove(key))
            {
                FixtureReservationRegistry.Release(key);
            }
            DestroyBlackoutFallbackBreaker(breaker);
        }
    }

    /// <summary>
    /// Aborts an unfinished pump: disposes the planner, releases the
    /// reservations and destroys the spawned fallback breakers.
    /// </summary>
    private static void CancelBlackoutFallbackInit(string reason)
    {
        BlackoutFallbackInit? init = _blackoutFallbackInit;
        if (init == null)
        {
            return;
        }

        // Cleared first so the pending check and the planner's yield callback stop seeing this
        // init during cleanup.
        _blackoutFallbackInit = null;
        (init.Planner as IDisposable)?.Dispose();
        init.Planner = null;
        // The count is taken before the set is cleared so the log can report it.
        int released = init.ReservationKeys.Count;
        foreach (string key in init.ReservationKeys)
        {
            FixtureReservationRegistry.Release(key);
        }
        init.ReservationKeys.Clear();
        int destroyed = 0;
        // Unlike the abort cleanup, this destroys every fallback entry, including boxes that
        // already registered a zone.
        for (int index = init.VanillaBreakerCount; index < init.Breakers.Count; index++)
        {
            if (DestroyBlackoutFallbackBreaker(init.Breakers[index]))
            {
                destroyed++;
            }
        }
        // The attempt is shown one-based; Max keeps the total at least 1 when cancelled before
        // setup, as in "attempt 1/1".
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Blackout breaker fallback placement cancelled ({reason}) at step {init.Next}, attempt {init.Attempt + 1}/{Mathf.Max(init.Attempts, 1)}: destroyed {destroyed} pending breaker(s), released {released} reservation(s).");
    }

    private static bool DestroyBlackoutFallbackBreaker(BreakerBox? breaker)
    {
        if (breaker == null)
        {
            return false;
        }

        // Unity defers Destroy to the end of the frame, so the object still exists for the rest of
        // this one.
        UnityEngine.Object.Destroy(breaker.gameObject);
        return true;
    }

    /// <summary>
    /// Abandons the init attempt: cancels the fallback placement, stops
    /// waiting for host breakers and flushes the timing.
    /// </summary>
    private static void AbandonBlackoutInit(string reason)
    {
        CancelBlackoutFallbackInit(reason);
        // Clearing the wait flag lets IsBlackoutInitPending turn false once the fixture build is
        // idle too.
        _blackoutAwaitingHostBreakers = false;
        LogBlackoutInitTiming($"abandoned ({reason})");
    }

    /// <summary>
    /// Ends the attempt's meter and logs its report, if any, at most once
    /// every five seconds.
    /// </summary>
    private static void LogBlackoutInitTiming(string outcome)
    {
        NetworkManager? network = NetworkManager.Singleton;
        // Any server, including a host, is labelled "host"; otherwise "client".
        string side = network != null && network.IsServer ? "host" : "client";
        // The meter is ended on every call. A report that arrives within the interval after the
        // last warning is dropped, not deferred.
        string? report = BlackoutInitMeter.End(outcome, side);
        if (report != null && Time.unscaledTime >= _nextInitWarningAt)
        {
            _nextInitWarningAt = Time.unscaledTime + BlackoutInitWarningIntervalSeconds;
            ContractsBootstrap.Log?.LogWarning(report);
        }
    }

    private static string BlackoutFallbackReservationKey(int index)
    {
        // Keys are one-based by list slot; for example, index 0 gives "blackout-breaker-1".
        return $"blackout-breaker-{index + 1}";
    }

    /// <summary>
    /// Spans the whole init: the fixture build, the fallback pump and the
    /// wait for host breakers.
    /// </summary>
    private static bool IsBlackoutInitPending => IsBlackoutFixtureBuildInProgress || _blackoutFallbackInit != null || _blackoutAwaitingHostBreakers;

    private static void ResetBlackoutFixtureBuild()
    {
        // A null light array marks the sweep as idle, so this reset also ends any build in
        // progress.
        _blackoutFixtureSweepLights = null;
        _blackoutFixtureSweepTileBounds = null;
        _blackoutFixtureSweepSeenLights = null;
        _blackoutFixtureSweepCursor = 0;
        _blackoutFixtureSweepAdded = 0;
    }

    private static bool IsBlackoutFixtureBuildInProgress => _blackoutFixtureSweepLights != null;

    /// <summary>
    /// Builds the powered-fixture list across frames: the first call begins
    /// the sweep, later calls examine 64 lights each.
    /// </summary>
    private static BlackoutFixtureBuildResult PumpBlackoutPoweredFixtureBuild()
    {
        RoundManager? round = RoundManager.Instance;
        // Without a round, the sweep state is reset and the build fails.
        if (round == null)
        {
            ResetBlackoutFixtureBuild();
            return BlackoutFixtureBuildResult.Failed;
        }

        // The first call only begins the sweep and returns Pending; lights are examined from the
        // next call on.
        if (!IsBlackoutFixtureBuildInProgress)
        {
            if (!BeginBlackoutPoweredFixtureBuild(round))
            {
                ResetBlackoutFixtureBuild();
                return BlackoutFixtureBuildResult.Failed;
            }

            return BlackoutFixtureBuildResult.Pending;
        }

        Light[] lights = _blackoutFixtureSweepLights!;
        // For example, 150 lights at 64 per pass move the cursor 0→64→128→150 over three calls.
        int end = Mathf.Min(lights.Length, _blackoutFixtureSweepCursor + BlackoutFixtureSweepLightsPerPass);
        while (_blackoutFixtureSweepCursor < end)
        {
            ExamineBlackoutFixtureSweepLight(lights[_blackoutFixtureSweepCursor]);
            _blackoutFixtureSweepCursor++;
        }

        if (_blackoutFixtureSweepCursor < lights.Length)
        {
            return BlackoutFixtureBuildResult.Pending;
        }

        if (_blackoutFixtureSweepAdded > 0)
        {
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Blackout fixture sweep added {_blackoutFixtureSweepAdded} untagged interior light(s) beyond the vanilla PoweredLight lists.");
        }

        ResetBlackoutFixtureBuild();
        // A finished sweep still reports Failed when BlackoutPoweredFixtures ends up empty.
        return BlackoutPoweredFixtures.Count > 0 ? BlackoutFixtureBuildResult.Ready : BlackoutFixtureBuildResult.Failed;
    }
}
