using BepInEx.Logging;
using HarmonyLib;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections;
using DunGen;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Escalations._Shared;
using TelviVia.Facility.Interior;
using TelviVia.Facility.Interior.Placement;

namespace TelviVia.Contracts.ShadowRaid;

/// <summary>
/// Places the Breach Container into the moon's real interior: a clear floor area inside a
/// reachable room with head clearance, reserved against fixtures already placed. Returns false
/// when nothing qualifies.
/// </summary>
internal static class BreachContainerPlacer
{
    /// <summary>
    /// Upper bound on room-like tiles examined per placement search, keeping worst-case search time
    /// bounded even on unusually large interiors. Beyond this, the search returns the best candidate
    /// found so far rather than continuing to scan.
    /// </summary>
    private const int MaxScannedTiles = 24;

    /// <summary>
    /// Budgeted-search cursor. The search runs as a persistent chain of short calls: candidate
    /// collection → sorting → per-tile grid build/update passes → fit enumeration per tile →
    /// scoring, selection and reservation. Each call stops when its per-call budget is spent and
    /// remembers where it stopped, so the caller's retry loop resumes instead of re-doing finished
    /// work. Resetting or a dungeon identity change starts over.
    /// </summary>
    private static Dungeon _scanDungeon;
    /// <summary>
    /// Tiles copied from the dungeon when a search begins; the collection walk indexes into this
    /// list, so the dungeon's own list is not walked across calls.
    /// </summary>
    private static readonly List<Tile> ScanTiles = new();
    private static List<Vector3> _scanEntrances;
    private static int _nextCollectIndex;
    private static List<TileCandidate> _scanCandidates;
    private static int _roomCandidateCount;
    private static bool _widenedToTransit;
    /// <summary>
    /// Null until collection has finished and sorted; ContinueCollect uses that null to tell
    /// whether collection is still pending.
    /// </summary>
    private static List<TileScan> _scans;
    private static int _nextCandidateIndex;
    private static int _tilesExamined;
    /// <summary>
    /// Grid build in progress for the candidate at _nextCandidateIndex; null once its enumerator
    /// runs out, while _activeGrid stays set until its fit search has run.
    /// </summary>
    private static IEnumerator _activeBuild;
    private static TileClearanceGrid _activeGrid;
    /// <summary>
    /// Time slice handed to the grid builder. It is restarted on every scan call, separately from
    /// the per-call start timestamp used by CallBudgetSpent.
    /// </summary>
    private static Stopwatch? _scanFrame;

    /// <summary>
    /// Once every qualifying room has been grid-scanned the search has "settled": the following
    /// calls select the best fit and reserve its body and drill strip. When a reservation
    /// conflicts, the losing fit's cells are burned and the search falls through to the next-best
    /// fit of every remaining tile, instead of retrying the same site.
    /// </summary>
    private static bool _scanSettled;

    /// <summary>
    /// Indexed by a fit's SizeIndex, so it has to stay in the same order as the lengthCells array
    /// built in TryResolveBudgeted: medium at 0, small at 1.
    /// </summary>
    private static readonly string[] ProceduralSizeNamesPreferredFirst = { "medium", "small" };

    /// <summary>Why the last finished search placed nothing (or skipped) — surfaced in failure logs.</summary>
    internal static string LastSearchCounts { get; private set; } = string.Empty;

    /// <summary>
    /// Placements that are already reserved but not yet handed to the caller. ClearScanCursor
    /// releases them, so an abandoned search does not keep their claims.
    /// </summary>
    private static readonly List<BreachContainerPlacement> FinalizedPlacements = new();
    private static int _searchPasses;
    private static int _reachabilityChecks;
    private static int _gridSteps;
    private static int _fits;
    private static int _deferredFits;
    private static int _finalizeAttempts;

    /// <summary>
    /// True once scanning has finished and the following calls only pick and reserve sites.
    /// </summary>
    internal static bool IsFinalizing => _scanSettled;
    internal const string ReservationLabel = "blacksite-container";
    internal const string ReservationSource = "shadow-raid-procedural";
    private const float CeilingHeadroomMeters = 0.12f;
    private const float DrillStripHeightMeters = 2f;
    private const double MaxScanMillisecondsPerCall = 8d;
    private const int MaxReservationRetries = 6;
    private const float CellSizeMeters = 0.5f;
    private const float WorkStripDepthMeters = 1.25f;
    private const float MinDrillStripMeters = 3f;
    private const float RouteClearanceMeters = 0.9f;
    private const float FitClearanceRadiusMeters = 0.5f;
    private const float FixtureSearchRangeMeters = 25f;
    /// <summary>
    /// Crowding as a SCORE PENALTY, not a winner switch: each meter the container's body sits
    /// closer than <see cref="FixtureSearchRangeMeters"/> to the nearest existing reservation
    /// center costs this many score points.
    /// </summary>
    private const float FixtureCrowdingPenaltyPerMeter = 0.3f;

    /// <summary>
    /// Until transit widening happens, scanning stops at the end of the sorted room prefix. With no
    /// room candidates at all, every candidate is in range.
    /// </summary>
    private static int ActiveCandidateLimit
    {
        get
        {
            if (!_widenedToTransit && _roomCandidateCount > 0)
            {
                return _roomCandidateCount;
            }

            return _scanCandidates.Count;
        }
    }

    /// <summary>
    /// Advances the budgeted search and finalizes as many container placements as it can within the
    /// round budget (the public entry point for <see cref="ShadowRaidController"/>). Returns false
    /// when the search could not place anything this call; the caller keeps calling the same
    /// placement slot until the budget is spent, and each next call resumes where this one stopped.
    /// </summary>
    internal static bool TryResolveBudgeted(int count, List<BreachContainerPlacement> placements, out bool scanComplete)
    {
        scanComplete = true;

        // Nothing is reset here, so a search that is in progress survives a call that asks for
        // nothing.
        if (placements is null || count <= 0)
        {
            LastSearchCounts = "none (no container requested)";
            return false;
        }

        var dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
        if (dungeon?.AllTiles is null || dungeon.AllTiles.Count == 0)
        {
            // No generated dungeon to search.
            ContractsBootstrap.Log?.LogWarning("[MoonContracts.ShadowRaid] Procedural container search ran with no generated dungeon.");
            ResetScanState();
            LastSearchCounts = "none (no generated dungeon)";
            return false;
        }

        // Cells are sized from the medium body's width; the small size only adds a second length
        // option, so width and height always come from medium.
        BreachContainerController.ResolveContainerDimensions("medium", out float mediumWidth, out float mediumHeight, out float mediumLength);
        BreachContainerController.ResolveContainerDimensions("small", out _, out _, out float smallLength);
        // Rounded up so the footprint is never smaller than the body. For example, 2.1 m at 0.5 m
        // cells gives 5 cells.
        int widthCells = Mathf.CeilToInt(mediumWidth / CellSizeMeters);
        int[] lengthCells = { Mathf.CeilToInt(mediumLength / CellSizeMeters), Mathf.CeilToInt(smallLength / CellSizeMeters) };
        // The work strip is the drill attach distance plus the work depth, but never shorter than the minimum strip.
        float stripMeters = Mathf.Max(ContractsBootstrap.ShadowRaidDrillAttachDistance.Value + WorkStripDepthMeters, MinDrillStripMeters);
        // Example: with a 1.5 m attach distance, 1.5 + 1.25 = 2.75 m is raised to the 3 m minimum,
        // which gives 6 cells.
        int stripCells = Mathf.CeilToInt(stripMeters / CellSizeMeters);
        int routeClearanceCells = Mathf.CeilToInt(RouteClearanceMeters / CellSizeMeters);
        var gridSettings = new TileClearanceGridSettings
        {
            // The grid's ceiling threshold must clear the medium body's head top by the headroom margin.
            MinCeilingMeters = mediumHeight + CeilingHeadroomMeters,
        };
        // Compared by reference, so a dungeon regenerated into a new object always restarts the
        // search, even when its layout matches.
        if (_scanCandidates is null || !ReferenceEquals(_scanDungeon, dungeon))
        {
            // No search yet, or a different dungeon identity: start a fresh search.
            BeginSearch(dungeon);
        }

        _searchPasses++;
        if (!_scanSettled)
        {
            long scanCallStart = Stopwatch.GetTimestamp();
            // Short-circuit order matters here: scanning only starts after collection reports that
            // it is done in this same call. Either one running out of budget sends the caller back
            // to retry.
            if (!ContinueCollect(scanCallStart) || !ContinueScan(gridSettings, widthCells, lengthCells, stripCells, routeClearanceCells, scanCallStart))
            {
                scanComplete = false;
                return false;
            }
            // Collection may have found no reachable candidates, or every grid may have failed to
            // produce a clear mask. Both end the search with nothing placed.
            if (_scans.Count == 0)
            {
                ContractsBootstrap.Log?.LogWarning("[MoonContracts.ShadowRaid] Procedural container search found no candidate tiles to scan.");
                EndSearch();
                return false;
            }

            // Scanning is finished. Each following call places at most ONE container: the single best qualifying site among the scans.
            _scanSettled = true;
            scanComplete = false;
            return false; // Finalization below runs on the next call, like every other stage.
        }

        BreachContainerPlacement placed;
        using (new MoonContractTimingScope("ShadowRaid.Place.Finalize"))
        {
            // FinalizedPlacements.Count serves as the placement index, which makes each
            // reservation label unique within the search.
            placed = PlaceOneContainer(_scans, FinalizedPlacements.Count, widthCells, lengthCells, stripCells, routeClearanceCells, mediumWidth, mediumHeight, mediumLength, smallLength, stripMeters);
        }
        if (placed is not null)
        {
            FinalizedPlacements.Add(placed);
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.ShadowRaid] BLACKSITE_PLACEMENT procedural container {FinalizedPlacements.Count}/{count} " +
                $"tile='{placed.TileName}' size={placed.SizeName} score={placed.Score:0.0} " +
                $"pos=({placed.Position.x:0.0},{placed.Position.y:0.0},{placed.Position.z:0.0}) " +
                $"yaw={placed.Rotation.eulerAngles.y:0.0} entrancePath={placed.EntrancePathDistance:0.0}m " +
                $"routeClearance={placed.RouteClearanceMeters:0.0}m " +
                $"(requested {routeClearanceCells * CellSizeMeters:0.0}m)");
            if (FinalizedPlacements.Count < count)
            {
                // More containers still wanted: place the next one on the next call
                // rather than treating one success as the whole search.
                scanComplete = false;
                return false;
            }
        }

        // Reached when the requested count is met or when no further site could be reserved.
        // Either way, whatever is finalized goes to the caller.
        int finalized = FinalizedPlacements.Count;
        if (finalized < count)
        {
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.ShadowRaid] Procedural container search placed {finalized}/{count} container(s) " +
                $"across {_scans.Count} scanned tile(s) (widened={_widenedToTransit}, " +
                $"routeClearance={routeClearanceCells * CellSizeMeters:0.0}m).");
        }
        placements.AddRange(FinalizedPlacements);
        // Cleared before EndSearch so that ClearScanCursor does not release reservations that now
        // belong to the caller.
        FinalizedPlacements.Clear();
        EndSearch();
        return finalized > 0;
    }

    /// <summary>
    /// Forgets any partially-resolved state, including the transit widening decision. Safe to call
    /// anytime — the next <see cref="TryResolveBudgeted"/> simply starts a fresh search.
    /// </summary>
    internal static void ResetScanState()
    {
        ClearScanCursor();
        _widenedToTransit = false;
    }

    /// <summary>
    /// Drops the in-flight cursor, releasing the reservation of every already-finalized placement
    /// (so none strand their claim against the next round).
    /// </summary>
    private static void ClearScanCursor()
    {
        // Only placements not yet handed out are released; placements already added to the
        // caller's list keep their claims.
        for (int i = 0; i < FinalizedPlacements.Count; i++)
        {
            ReleaseReservation(FinalizedPlacements[i]);
        }

        FinalizedPlacements.Clear();
        _scanDungeon = null;
        ScanTiles.Clear();
        _scanEntrances = null;
        _nextCollectIndex = 0;
        _scanCandidates = null;
        _roomCandidateCount = 0;
        _scans = null;
        _nextCandidateIndex = 0;
        _tilesExamined = 0;
        _activeBuild = null;
        _activeGrid = null;
        _scanFrame = null;
        _scanSettled = false;
        _searchPasses = 0;
        _reachabilityChecks = 0;
        _gridSteps = 0;
        _fits = 0;
        _deferredFits = 0;
        _finalizeAttempts = 0;
    }

    /// <summary>
    /// Returns one container placement's footprint claim to the registry. Does nothing for a
    /// missing placement or one that holds no reservation.
    /// </summary>
    internal static void ReleaseReservation(BreachContainerPlacement placement)
    {
        // Checks for null and for an unreserved placement together, so a placement is never
        // released twice.
        if (placement is not { IsReserved: true })
        {
            return;
        }

        FixtureReservationRegistry.Release(placement.ReservationGroup);
        placement.IsReserved = false;
        placement.ReservationGroup = default;
    }

    private static bool CallBudgetSpent(long callStart)
    {
        double elapsedMillis = (Stopwatch.GetTimestamp() - callStart) * 1000.0 / Stopwatch.Frequency;
        return elapsedMillis >= MaxScanMillisecondsPerCall;
    }

    private static void BeginSearch(Dungeon dungeon)
    {
        // The widening decision survives a same-dungeon restart, such as one after EndSearch. It
        // is cleared only when the dungeon identity changes.
        if (_scanDungeon != null && !ReferenceEquals(_scanDungeon, dungeon))
        {
            // A new dungeon identity starts the widening decision over too.
            _widenedToTransit = false;
        }

        ClearScanCursor();
        _scanDungeon = dungeon;
        ScanTiles.AddRange(dungeon.AllTiles);
        _scanCandidates = new List<TileCandidate>(dungeon.AllTiles.Count);
        _scanFrame = Stopwatch.StartNew();
    }

    private static void EndSearch()
    {
        LastSearchCounts =
            $"passes={_searchPasses} tiles={ScanTiles.Count} candidates={_scanCandidates?.Count ?? 0} " +
            $"reachability={_reachabilityChecks} scanned={_tilesExamined} gridSteps={_gridSteps} fits={_fits} " +
            $"deferredFits={_deferredFits} reserveAttempts={_finalizeAttempts}";
        ClearScanCursor();
    }

    /// <summary>
    /// Phase 1 of the budgeted search (resumable): walk every tile ONCE (placement exclusions,
    /// entrance tiles, minimum area, room classification, reachability + entrance-distance
    /// estimate — the expensive queries, each computed exactly once per dungeon) and sort the
    /// candidates rooms first, then strict-qualified, then by entrance distance.
    /// </summary>
    private static bool ContinueCollect(long callStart)
    {
        if (_scans is not null)
        {
            return true; // Already collected and sorted this search.
        }

        using var profile = new MoonContractTimingScope("ShadowRaid.Place.Collect");
        // Entrances are fetched once per search and reused across the resumed collection calls.
        _scanEntrances ??= InteriorAnchorService.GetInteriorEntrancePositions();
        float strictMinArea = InteriorPlacementService.MinAreaForRole(InteriorPlacementRole.ShadowRaidContainer, useStrictMinimum: true);
        float relaxedMinArea = InteriorPlacementService.MinAreaForRole(InteriorPlacementRole.ShadowRaidContainer, useStrictMinimum: false);
        // Resume the collection walk where the previous call's budget ran out (state lives in the static fields, not the loop) rather than restarting from tile zero each call.
        while (_nextCollectIndex < ScanTiles.Count)
        {
            // The index is advanced before the budget check, so a tile already collected is never
            // collected again on resume.
            CollectCandidate(ScanTiles[_nextCollectIndex++], _scanEntrances, strictMinArea, relaxedMinArea);
            if (CallBudgetSpent(callStart))
            {
                return false;
            }
        }

        // Room-first: corridor floors get a container only when no room tile fits — never chosen ahead of a fitting room just because it is closer to the entrance.
        _scanCandidates.Sort(CompareCandidates);
        _roomCandidateCount = 0;
        while (_roomCandidateCount < _scanCandidates.Count && _scanCandidates[_roomCandidateCount].IsRoom)
        {
            _roomCandidateCount++;
        }

        if (_roomCandidateCount == 0 && _scanCandidates.Count > 0)
        {
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.ShadowRaid] No room tile in this interior; the procedural container search will consider {_scanCandidates.Count} transit tile(s).");
        }

        // Capacity is capped at MaxScannedTiles because no more scans than that are ever recorded.
        _scans = new List<TileScan>(Mathf.Min(_scanCandidates.Count, MaxScannedTiles));
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.ShadowRaid] Procedural container scan started over {ActiveCandidateLimit} of " +
            $"{_scanCandidates.Count} candidate tile(s) ({_roomCandidateCount} room); widened={_widenedToTransit}; " +
            $"collected {ScanTiles.Count} tile(s) over {_searchPasses} pass(es) with {_reachabilityChecks} reachability check(s).");
        return true;
    }

    private static void CollectCandidate(Tile tile, List<Vector3> entrances, float strictMinArea, float relaxedMinArea)
    {
        if (tile == null || InteriorPlacementService.IsTileExcludedFromPlacement(tile))
        {
            return;
        }

        if (PlacementValidator.IsEntranceTile(tile, entrances))
        {
            return;
        }

        float area = InteriorAnchorService.GetTileArea(tile);
        // The relaxed minimum is the hard floor. Tiles that pass only the relaxed minimum are
        // kept, but they sort after strict-qualified rooms.
        if (area < relaxedMinArea)
        {
            return;
        }

        TileRoomVerdict verdict = TileRoomClassifierRuntime.Classify(tile, true);
        bool isRoom = verdict.IsRoom;
        // Transit tiles are never strict-qualified, whatever their area.
        bool strictQualified = isRoom && area >= strictMinArea;
        _reachabilityChecks++;
        float entranceDistance;
        using (new MoonContractTimingScope("ShadowRaid.Place.Collect.Reachability"))
        {
            // Unreachable tiles are dropped before the distance estimate, so each tile is
            // estimated at most once.
            if (!InteriorAnchorService.IsTileReachableFromEntrance(tile, entrances))
            {
                return;
            }

            entranceDistance = InteriorAnchorService.EstimateTileEntrancePathDistance(tile, entrances);
        }

        _scanCandidates.Add(new TileCandidate(tile, entranceDistance, strictQualified, isRoom));
    }

    private static bool ContinueScan(
        TileClearanceGridSettings gridSettings,
        int widthCells,
        int[] lengthCells,
        int stripCells,
        int routeClearanceCells,
        long callStart)
    {
        // Each call uses a FRESH time slice: the collection stage above consumed the previous one, and scanning on carried-over time would starve this stage entirely.
        _scanFrame.Restart();
        while (true)
        {
            if (_activeGrid is null)
            {
                // A new tile's grid build is started here and then advanced step by step across budgeted calls.
                if (_tilesExamined >= MaxScannedTiles)
                {
                    return true;
                }

                // Widening succeeds only once, and only when no room scan has a fit, so room
                // candidates are always exhausted before any transit tile is looked at.
                if (_nextCandidateIndex >= ActiveCandidateLimit && !TryWidenToTransitTiles())
                {
                    return true;
                }

                Tile tile = _scanCandidates[_nextCandidateIndex].Tile;
                _tilesExamined++;
                _activeGrid = new TileClearanceGrid();
                _activeBuild = TileClearanceGrid.Build(tile, gridSettings, strictCeilingContact: true, _scanFrame, _activeGrid);
            }

            while (_activeBuild is not null)
            {
                // The budget is checked before each step, so a call that starts with its slice
                // already spent makes no progress. A call that starts fresh always advances at
                // least one step.
                if (CallBudgetSpent(callStart))
                {
                    return false;
                }

                _gridSteps++;
                bool more;
                using (new MoonContractTimingScope("ShadowRaid.Place.Grid"))
                {
                    more = _activeBuild.MoveNext();
                }
                if (!more)
                {
                    _activeBuild = null;
                }
            }

            // A usable grid finished with the slice already spent: defer its fit search to the next call.
            if (_activeGrid.CellCount > 0 && _activeGrid.HasFloorPlane && CallBudgetSpent(callStart))
            {
                _deferredFits++;
                return false; // Grid built; fit hunting resumes here on the next call (slice already spent).
            }

            // The index is advanced only after the fit search has finished, so a deferred grid
            // resumes with the same candidate.
            FinishScannedGrid(_scanCandidates[_nextCandidateIndex], _activeGrid, widthCells, lengthCells, stripCells, routeClearanceCells);
            _nextCandidateIndex++;
            _activeGrid = null;
            // The budget is checked after each finished tile, so a fast call still yields instead
            // of moving on to the next tile.
            if (CallBudgetSpent(callStart))
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Stores one FULLY BUILT grid as a scan: its clear mask, its projected doorway cells and its
    /// best fit. Called only after its budgeted build completes.
    /// </summary>
    private static void FinishScannedGrid(
        TileCandidate candidate,
        TileClearanceGrid grid,
        int widthCells,
        int[] lengthCells,
        int stripCells,
        int routeClearanceCells)
    {
        // A scan is added only when the grid yields a clear mask; tiles without one are never
        // offered again.
        if (!PlacementGridScan.TryBuildClearMask(grid, out bool[] clear))
        {
            // No usable floor in this tile's grid.
            return;
        }

        var scan = new TileScan
        {
            Grid = grid,
            EntranceDistance = candidate.EntranceDistance,
            Clear = clear,
            Doorways = PlacementGridScan.ProjectDoorways<BreachContainerDoorwayCell>(candidate.Tile, grid),
            IsRoom = candidate.IsRoom,
        };
        _fits++;
        using (new MoonContractTimingScope("ShadowRaid.Place.Fit"))
        {
            scan.BestFit = BreachContainerFitMath.FindBestFit(scan.Clear, grid.CellsX, grid.CellsZ, widthCells, lengthCells, stripCells, FitClearanceRadiusMeters, scan.Doorways, routeClearanceCells);
        }

        _scans.Add(scan);
    }

    /// <summary>
    /// Room-first, then relaxed: when no scanned room tile has a fit, the candidate list resumes
    /// where the room prefix ended — transit tiles may host the container for the rest of the
    /// round. Already-scanned room tiles keep their no-fit results.
    /// </summary>
    private static bool TryWidenToTransitTiles()
    {
        // Widening is pointless when there are no rooms, since every candidate is already in
        // range, or when there are only rooms, since there is no transit tile to add.
        if (_widenedToTransit || _roomCandidateCount <= 0 || _roomCandidateCount >= _scanCandidates.Count)
        {
            return false;
        }

        for (int s = 0; s < _scans.Count; s++)
        {
            if (_scans[s].BestFit.HasFit)
            {
                return false;
            }
        }

        _widenedToTransit = true;
        ContractsBootstrap.Log?.LogWarning(
            $"[MoonContracts.ShadowRaid] No container fits any of this interior's {_roomCandidateCount} room tile(s); " +
            $"widening the procedural search to {_scanCandidates.Count - _roomCandidateCount} transit tile(s) for the rest of the round.");
        return true;
    }

    /// <summary>
    /// Places ONE container at the best-ranked fit among the scans, room scans first. The chosen
    /// fit's cells are burned, that scan's next-best fit is computed, and the container body plus
    /// its drill strip are reserved as one group; a conflicting reservation retries with the next
    /// best site, up to <see cref="MaxReservationRetries"/> times.
    /// </summary>
    private static BreachContainerPlacement PlaceOneContainer(
        List<TileScan> scans,
        int placementIndex,
        int widthCells,
        int[] lengthCells,
        int stripCells,
        int routeClearanceCells,
        float width,
        float height,
        float mediumLength,
        float smallLength,
        float stripMeters)
    {
        // There are MaxReservationRetries + 1 attempts in all. Each failed attempt burns the site
        // it tried, so it is never offered again.
        for (int attempt = 0; attempt <= MaxReservationRetries; attempt++)
        {
            _finalizeAttempts++;
            // Any room fit wins over any transit fit, whatever their ranks. Transit scans compete
            // only when no room scan has a fit left.
            TileScan scan = SelectBestScan(scans, roomsOnly: true) ?? SelectBestScan(scans, roomsOnly: false);
            if (scan is null)
            {
                return null;
            }

            BreachContainerFitCandidate fit = scan.BestFit;
            TileClearanceGrid grid = scan.Grid;
            string sizeName = ProceduralSizeNamesPreferredFirst[fit.SizeIndex];
            float sizeLength = fit.SizeIndex == 0 ? mediumLength : smallLength;
            float floorY = grid.DominantFloorY;
            Vector3 forward = (grid.Right * fit.ForwardI + grid.Forward * fit.ForwardJ).normalized;
            Vector3 face = grid.GridPoint(fit.FaceCenterI, fit.FaceCenterJ);
            // The container is anchored at its face center, not its body center, and placed on the
            // grid's dominant floor height.
            Vector3 position = new(face.x, floorY, face.z);
            Vector3 bodyPoint = grid.GridPoint(fit.BodyCenterI, fit.BodyCenterJ);
            Vector3 bodyPosition = new(bodyPoint.x, floorY, bodyPoint.z);
            // The drill strip extends forward from the container's face; it is reserved alongside the body.
            Vector3 stripPosition = position + (forward * (stripMeters * 0.5f));
            Quaternion stripRotation = Quaternion.LookRotation(forward, Vector3.up);

            var requests = new[]
            {
                new FixtureReservationRequest($"{ReservationLabel}-{placementIndex}", ReservationSource, CreateVolumeFootprint(width, height, sizeLength), bodyPosition, Quaternion.LookRotation(forward, Vector3.up)),
                new FixtureReservationRequest($"{ReservationLabel}-{placementIndex}-drill", ReservationSource, CreateVolumeFootprint(width, DrillStripHeightMeters, stripMeters), stripPosition, stripRotation),
            };
            // The whole body+drill footprint becomes used-land at decision time: neither stripe nor body of a viable site may be offered by a later placement or rescored against this one.
            PlacementGridMath.BurnRect(scan.Clear, grid.CellsX, fit.RectOriginI, fit.RectOriginJ, fit.RectWidth, fit.RectHeight);

            // Compute the replacement best fit for this scan now that its cells are burned.
            using (new MoonContractTimingScope("ShadowRaid.Place.Fit"))
            {
                // The new best fit is found on the burned mask, so later placements in this tile
                // avoid this container's body and strip.
                scan.BestFit = BreachContainerFitMath.FindBestFit(scan.Clear, grid.CellsX, grid.CellsZ, widthCells, lengthCells, stripCells, FitClearanceRadiusMeters, scan.Doorways, routeClearanceCells);
            }
            if (!FixtureReservationRegistry.TryReserveGroup(requests, out FixtureReservationGroup group, out FixtureReservationConflict conflict))
            {
                // A group reservation is atomic, so a conflict needs no rollback: nothing was approved and the retry resumes from the new table state.
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.ShadowRaid] Procedural container candidate in '{grid.Tile?.name}' lost to an existing claim ({conflict.ToDiagnosticString()}); retrying elsewhere.");
                continue;
            }

            return new BreachContainerPlacement
            {
                Tile = grid.Tile,
                TileName = grid.Tile != null ? grid.Tile.name : "<null>",
                Position = position,
                Rotation = Quaternion.LookRotation(forward, Vector3.up),
                SizeName = sizeName,
                Score = fit.Score,
                EntrancePathDistance = scan.EntranceDistance,
                RouteClearanceMeters = fit.RouteClearanceCells * CellSizeMeters,
                ReservationGroup = group,
                IsReserved = true,
            };
        }

        return null;
    }

    /// <summary>
    /// Highest-ranked fit among the scans that have one, restricted to room scans when
    /// <paramref name="roomsOnly"/> is set. The rank is the fit's score minus its
    /// <see cref="FixtureCrowdingPenalty"/>.
    /// </summary>
    private static TileScan SelectBestScan(List<TileScan> scans, bool roomsOnly)
    {
        TileScan best = null;
        // The starting value does not matter, because the first scan with a fit is always taken.
        // Ties keep the earlier scan.
        float bestRank = 0f;
        for (int i = 0; i < scans.Count; i++)
        {
            TileScan current = scans[i];
            if (!current.BestFit.HasFit || (roomsOnly && !current.IsRoom))
            {
                continue;
            }

            // The penalty is recomputed on every selection, so a reservation made by the previous
            // placement lowers the rank of nearby fits.
            float rank = current.BestFit.Score - FixtureCrowdingPenalty(current);
            if (best is null || rank > bestRank)
            {
                best = current;
                bestRank = rank;
            }
        }

        return best;
    }

    /// <summary>
    /// Score penalty for a fit whose body center lies near the nearest existing reservation center:
    /// 0 when there is no reservation or it is at or beyond <see cref="FixtureSearchRangeMeters"/>,
    /// growing linearly by <see cref="FixtureCrowdingPenaltyPerMeter"/> per meter closer.
    /// </summary>
    private static float FixtureCrowdingPenalty(TileScan scan)
    {
        BreachContainerFitCandidate fit = scan.BestFit;
        TileClearanceGrid grid = scan.Grid;
        Vector3 bodyPosition = grid.GridPoint(fit.BodyCenterI, fit.BodyCenterJ);
        float distance = FixtureReservationRegistry.GetNearestReservationCenterDistance(new Vector3(bodyPosition.x, grid.DominantFloorY, bodyPosition.z));
        // A negative distance means no reservation exists, so there is no penalty.
        if (distance < 0f ||
            distance >= FixtureSearchRangeMeters)
        {
            return 0f;
        }

        // Example: 10 m from the nearest reservation gives 0.3 × (25 − 10) = 4.5 points. The most
        // it can reach is 7.5, at 0 m.
        return FixtureCrowdingPenaltyPerMeter *
               (FixtureSearchRangeMeters - distance);
    }

    private static FixtureFootprint CreateVolumeFootprint(float widthMeters, float heightMeters, float depthMeters)
    {
        return new FixtureFootprint(
            Vector3.forward,
            Vector3.back,
            Vector3.up,
            new Vector3(widthMeters, heightMeters, depthMeters),
            0f,
            0f,
            0.5f,
            1f);
    }

/// <summary>
/// Room-first, then strict-qualified, then closest to the entrance, then tile name: a room must
/// never lose to a transit tile merely because it is farther from the entrance.
/// </summary>
    private static int CompareCandidates(TileCandidate a, TileCandidate b)
    {
        if (a.IsRoom != b.IsRoom)
        {
            return a.IsRoom ? -1 : 1;
        }

        if (a.StrictQualified != b.StrictQualified)
        {
            return a.StrictQualified ? -1 : 1;
        }

        int byDistance = a.EntranceDistance.CompareTo(b.EntranceDistance);
        if (byDistance != 0)
        {
            return byDistance;
        }

        // Tile name is the last tie-breaker, making the order deterministic for equal distances.
        // Null tiles compare as empty names.
        return string.CompareOrdinal(a.Tile != null ? a.Tile.name : string.Empty, b.Tile != null ? b.Tile.name : string.Empty);
    }

    private readonly struct TileCandidate
    {
        internal readonly Tile Tile;
        internal readonly float EntranceDistance;
        internal readonly bool StrictQualified;
        internal readonly bool IsRoom;
        internal TileCandidate(Tile tile, float entranceDistance, bool strictQualified, bool isRoom)
        {
            Tile = tile;
            EntranceDistance = entranceDistance;
            StrictQualified = strictQualified;
            IsRoom = isRoom;
        }
    }

    /// <summary>
    /// One tile's finished grid and current best fit, recorded at its own scan time so the final
    /// selection pass needs neither the dungeon nor any per-tile query again.
    /// </summary>
    private sealed class TileScan
    {
        internal TileClearanceGrid Grid;
        internal float EntranceDistance;
        internal bool IsRoom;
        internal bool[] Clear;
        internal List<BreachContainerDoorwayCell> Doorways;
        internal BreachContainerFitCandidate BestFit;
    }

}
