/*
 * Searches the current dungeon for a raised, level surface that can hold the Defuse bomb, and
 * reserves it in the shared fixture registry, spreading the search over many calls.
 * TryResolveElevated keeps all progress in static fields. It builds a sorted candidate list once
 * per dungeon, then steps a TileClearanceGrid build coroutine for the current tile. When the grid
 * is ready, it probes the grid's passable cells with raycasts through ProbeSurfacesBudgeted and
 * TryProbeCell. TryClaimBestSurface then reserves the best sample that survives. Each phase checks
 * a per-call stopwatch and returns early, so callers must keep calling until scanComplete is true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using DunGen;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;
using TelviVia.Facility.Interior;
using TelviVia.Facility.Interior.Placement;
using Debug = UnityEngine.Debug;

namespace TelviVia.Contracts.Defuse;

/// <summary>
/// Finds a table-top resting spot for the Defuse briefcase and claims it in the shared
/// <see cref="FixtureReservationRegistry"/>.
///
/// <para>Per candidate room: a <see cref="TileClearanceGrid"/> is built, every passable cell is
/// probed straight down for a level surface within the height band, the four footprint corners
/// are sampled, the floor in front of the surface must be on the NavMesh and the box above the
/// surface must be clear. The best sample that is separated from existing reservations is
/// reserved.</para>
///
/// <para>The work is spread across calls: each call spends at most
/// <see cref="MaxScanMillisecondsPerCall"/> and resumes where the previous one stopped.</para>
/// </summary>
internal static class DefuseElevatedBombPlacer
{
    /// <summary>
    /// Ranking inputs for one tile, captured once in CollectCandidateTiles and ordered by
    /// CompareCandidates.
    /// </summary>
    private readonly struct TileCandidate
    {
        internal readonly Tile Tile;
        internal readonly float EntranceDistance;
        internal readonly bool CrowdedByFixture;
        internal readonly bool IsRoom;

        internal TileCandidate(Tile tile, float entranceDistance, bool crowdedByFixture, bool isRoom)
        {
            this.Tile = tile;
            this.EntranceDistance = entranceDistance;
            this.CrowdedByFixture = crowdedByFixture;
            this.IsRoom = isRoom;
        }
    }

    /// <summary>
    /// Hit point and facing for one probed cell, kept in a list parallel to _placeSamples so the
    /// same index describes the same cell in both.
    /// </summary>
    private struct SurfacePose {
        internal Vector3 SurfacePoint;
        internal Quaternion Rotation;
    }

    /// <summary>
    /// Counts only tiles whose grid build was started; null tiles are skipped without counting, but
    /// tiles whose finished grid turns out empty still count.
    /// </summary>
    private const int MaxTilesScanned = 12;

    /// <summary>
    /// Per-call scan budget, in milliseconds. <see cref="TryResolveElevated"/> resumes the scan on
    /// the next call once this is spent.
    /// </summary>
    private const double MaxScanMillisecondsPerCall = 8.0;

    /// <summary>
    /// Wall-clock ceiling on one scan, counted from its first call. Once reached the scan gives up
    /// and the caller falls back to the floor ladder.
    /// </summary>
    private const double MaxScanWallClockSeconds = 10.0;
    /// <summary>
    /// Width runs along the surface's local x (u in TryProbeCell) and depth along the facing
    /// direction (v).
    /// </summary>
    private const float BombFootprintWidthMeters = 1.2f;
    private const float BombFootprintDepthMeters = 0.8f;
    /// <summary>
    /// Used only as the height of the reserved footprint, not by any probe.
    /// </summary>
    private const float BombReservedHeightMeters = 0.8f;
    /// <summary>
    /// Pulls the corner probes inward and also lifts the returned position above the hit point.
    /// </summary>
    private const float CornerInsetMeters = 0.05f;
    /// <summary>
    /// Probes start this far above DominantFloorY and reach 0.1 m further down, so they can hit
    /// anything from 0.1 m below the floor plane up to this height.
    /// </summary>
    private const float SurfaceProbeHeightMeters = 2f;
    private const float ClearAboveMeters = 1.6f;
    private const float NavReachRadiusMeters = 1.2f;
    private const float MinRoomCeilingMeters = 3f;

    internal const string ReservationLabel = "defuse-bomb";
    internal const string ReservationSource = "defuse-elevated";

    // Resumable scan state. A dungeon change rebuilds the candidate list and drops any
    // open per-tile state along with it.
    private static Dungeon _scanDungeon;
    /// <summary>
    /// Sorted candidates for _scanDungeon; null means no scan is in progress, which forces a
    /// rebuild on the next call.
    /// </summary>
    private static List<TileCandidate> _scanCandidates;

    /// <summary>Index of the candidate tile still being examined (build in flight, or next in line).</summary>
    private static int _nextCandidateIndex;

    /// <summary>
    /// Compared against MaxTilesScanned to stop the scan early.
    /// </summary>
    private static int _tilesExamined;

    /// <summary>In-flight clearance grid build for the current candidate.</summary>
    private static IEnumerator _activeBuild;
    /// <summary>
    /// Filled in by the build coroutine; only read after MoveNext returns false.
    /// </summary>
    private static TileClearanceGrid _activeGrid;
    /// <summary>
    /// Restarted at the top of every call and handed to TileClearanceGrid.Build.
    /// </summary>
    private static Stopwatch _scanFrame;

    /// <summary>Whole-scan clock, checked against <see cref="MaxScanWallClockSeconds"/>.</summary>
    private static Stopwatch _scanWallClock;
    /// <summary>
    /// Probe-phase state: a non-null _placeGrid means the grid is finished and cells are being
    /// raycast, so the build phase is skipped until ClearPlacementState runs.
    /// </summary>
    private static TileClearanceGrid _placeGrid;
    private static Tile _placeTile;
    /// <summary>
    /// Next flat cell index to probe, so a budget-spent call resumes at the exact cell.
    /// </summary>
    private static int _placeCellIndex;
    private static List<DefuseElevatedSurfaceSample> _placeSamples;
    private static List<SurfacePose> _placePoses;

    /// <summary>
    /// Drops both phases and both clocks; the next TryResolveElevated call rebuilds the candidate
    /// list and restarts the wall-clock cap from zero.
    /// </summary>
    internal static void ResetScanState()
    {
        _scanDungeon = null;
        _scanCandidates = null;
        _nextCandidateIndex = 0;
        _tilesExamined = 0;
        _activeBuild = null;
        _activeGrid = null;
        _scanFrame = null;
        _scanWallClock = null;
        ClearPlacementState();
    }

    /// <summary>
    /// Clears only the probe phase, leaving _nextCandidateIndex intact so a failed claim moves on
    /// to the next candidate tile.
    /// </summary>
    private static void ClearPlacementState()
    {
        _placeGrid = null;
        _placeTile = null;
        _placeCellIndex = 0;
        _placeSamples = null;
        _placePoses = null;
    }

    /// <summary>
    /// Amortised scan entry. Returns true once a surface has been reserved. Returns false with
    /// <paramref name="scanComplete"/> set to false when the per-call budget ran out and the scan
    /// will resume on the next call; returns false with <paramref name="scanComplete"/> true when
    /// the scan is disabled, has nothing to scan, ran out of candidates or hit the wall-clock cap.
    /// </summary>
    internal static bool TryResolveElevated(out Vector3 position, out Quaternion rotation, out string tileName, out bool scanComplete)
    {
        // Defaults returned on every failure path.
        position = Vector3.zero;
        rotation = Quaternion.identity;
        tileName = "<none>";
        // True on every path that ends the scan; only a budget-spent call reports false.
        scanComplete = true;

        // Disabling the feature also discards any half-done scan, so re-enabling starts fresh.
        if (ContractsBootstrap.DefuseBalance == null || !ContractsBootstrap.DefuseBalance.ElevatedBombPlacement)
        {
            ResetScanState();
            return false;
        }

        RoundManager rm = RoundManager.Instance;
        RuntimeDungeon dungeonGenerator = rm != null ? rm.dungeonGenerator : null;
        Dungeon dungeon = dungeonGenerator != null && dungeonGenerator.Generator != null
            ? dungeonGenerator.Generator.CurrentDungeon
            : null;
        // A missing or empty dungeon ends the scan with scanComplete still true.
        if (dungeon?.AllTiles == null || dungeon.AllTiles.Count == 0)
        {
            ResetScanState();
            return false;
        }

        // Height band above the room floor for an acceptable surface.
        const float minHeight = _Shared.DefuseBalanceConfig.ElevatedMinHeightMeters;
        // Also used as the clutter probe height for the grid, so clutter is checked up to the top
        // of the acceptable surface band.
        const float maxHeight = _Shared.DefuseBalanceConfig.ElevatedMaxHeightMeters;
        TileClearanceGridSettings settings = new()
        {
            MinCeilingMeters = MinRoomCeilingMeters,
            ClutterProbeHeightMeters = maxHeight,
        };

        // First call or a new dungeon; both stopwatches start here, so the wall-clock cap counts
        // across every resumed call of this scan.
        if (_scanDungeon != dungeon || _scanCandidates == null)
        {
            ResetScanState();
            _scanDungeon = dungeon;
            _scanCandidates = CollectCandidateTiles(dungeon);
            _scanFrame = Stopwatch.StartNew();
            _scanWallClock = Stopwatch.StartNew();
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Defuse] Elevated bomb scan started over " +
                $"{_scanCandidates.Count} candidate room(s).");
        }

        // _scanFrame is restarted on each call so it measures only the current call.
        _scanFrame.Restart();
        // Measures this call against MaxScanMillisecondsPerCall; every budget check below reads
        // this clock.
        Stopwatch callClock = Stopwatch.StartNew();
        // A scan already past the cap on entry skips the loop entirely and goes straight to the
        // safety-valve log and reset.
        bool timeUp = _scanWallClock.Elapsed.TotalSeconds >= MaxScanWallClockSeconds;

        // Each pass advances a grid build, drops a finished empty grid, or finishes probing one
        // grid and tries to claim from it.
        while (!timeUp)
        {
            if (_placeGrid == null)
            {
                // An in-flight build resumes before another tile is started:
                // `_nextCandidateIndex` still names the tile it belongs to.
                if (_activeBuild == null)
                {
                    // Running out of candidates or reaching the tile cap ends the scan as "no
                    // surface".
                    if (_nextCandidateIndex >= _scanCandidates.Count || _tilesExamined >= MaxTilesScanned)
                    {
                        break;
                    }

                    // Null tiles are skipped without counting toward MaxTilesScanned.
                    if (_scanCandidates[_nextCandidateIndex].Tile == null)
                    {
                        _nextCandidateIndex++;
                        continue;
                    }

                    _tilesExamined++;
                    _activeGrid = new TileClearanceGrid();
                    _activeBuild = TileClearanceGrid.Build(
                        _scanCandidates[_nextCandidateIndex].Tile,
                        settings,
                        strictCeilingContact: true,
                        _scanFrame,
                        _activeGrid);
                }

                // The budget is checked before every coroutine step, so a call that is already
                // over budget advances nothing. When MoveNext returns false, the build is
                // complete.
                bool buildBudgetSpent = false;
                do
                {
                    if (callClock.Elapsed.TotalMilliseconds >= MaxScanMillisecondsPerCall)
                    {
                        buildBudgetSpent = true;
                        break;
                    }
                }
                while (_activeBuild.MoveNext());

                // The wall-clock cap is checked before pausing, so a scan already over the cap
                // ends now instead of resuming.
                if (buildBudgetSpent)
                {
                    if (_scanWallClock.Elapsed.TotalSeconds >= MaxScanWallClockSeconds)
                    {
                        timeUp = true;
                        break;
                    }

                    Tile pendingTile = _scanCandidates[_nextCandidateIndex].Tile;
                    ContractsBootstrap.Log?.LogInfo(
                        $"[MoonContracts.Defuse] Elevated bomb scan spent its " +
                        $"{MaxScanMillisecondsPerCall:0}ms budget " +
                        $"mid-grid in '{(pendingTile != null ? pendingTile.name : "<null>")}' " +
                        $"after {_tilesExamined} room(s); resuming next tick.");
                    scanComplete = false;
                    return false;
                }

                // The index is advanced before the grid is checked, so an unusable grid simply
                // moves the scan to the next tile.
                Tile tile = _scanCandidates[_nextCandidateIndex].Tile;
                TileClearanceGrid grid = _activeGrid;
                _nextCandidateIndex++;
                _activeBuild = null;
                _activeGrid = null;
                // Grids without cells or without a floor plane are skipped, because every probe is
                // measured from DominantFloorY.
                if (grid.CellCount <= 0 || !grid.HasFloorPlane)
                {
                    continue;
                }

                // Switches to the probe phase with fresh, parallel sample and pose lists.
                _placeGrid = grid;
                _placeTile = tile;
                _placeCellIndex = 0;
                _placeSamples = new List<DefuseElevatedSurfaceSample>();
                _placePoses = new List<SurfacePose>();
            }

            // False means the per-call budget ran out mid-grid; _placeCellIndex keeps the position
            // for the next call.
            if (!ProbeSurfacesBudgeted(callClock, minHeight, maxHeight))
            {
                if (_scanWallClock.Elapsed.TotalSeconds >= MaxScanWallClockSeconds)
                {
                    timeUp = true;
                    break;
                }

                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.Defuse] Elevated bomb scan spent its " +
                    $"{MaxScanMillisecondsPerCall:0}ms budget " +
                    $"mid-probe in '{(_placeTile != null ? _placeTile.name : "<null>")}' " +
                    $"after {_tilesExamined} room(s); resuming next tick.");
                scanComplete = false;
                return false;
            }

            // Local copies are taken because ClearPlacementState below nulls the fields.
            // TryClaimBestSurface reads _placeSamples and _placePoses, so it has to run first.
            Tile placeTile = _placeTile;
            TileClearanceGrid placeGrid = _placeGrid;
            bool claimed = TryClaimBestSurface(placeGrid, minHeight, maxHeight, out position, out rotation);
            ClearPlacementState();
            // A failed claim falls through to the next loop pass, which starts the next candidate
            // tile.
            if (claimed)
            {
                tileName = placeTile != null ? placeTile.name : "<null>";
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.Defuse] Elevated bomb surface in tile='{tileName}' " +
                    $"pos=({position.x:0.0},{position.y:0.0},{position.z:0.0}) " +
                    $"height={position.y - placeGrid.DominantFloorY:0.00}m " +
                    $"yaw={rotation.eulerAngles.y:0.0}.");
                // Success ends the scan; the next call would begin a new scan from an empty state.
                ResetScanState();
                return true;
            }
        }

        // Both exits fall back to the floor ladder; only the log message differs.
        if (timeUp)
        {
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Defuse] Elevated bomb scan hit its {MaxScanWallClockSeconds:0}s safety valve after " +
                $"{_tilesExamined} room(s); using the floor ladder.");
        }
        else
        {
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Defuse] No elevated bomb surface across " +
                $"{_tilesExamined} scanned room(s); using the floor ladder.");
        }

        ResetScanState();
        return false;
    }

    /// <summary>
    /// Collects the entrance-reachable tiles, keeps only rooms when there are any, and orders
    /// them uncrowded first, then nearest the entrance path.
    /// </summary>
    private static List<TileCandidate> CollectCandidateTiles(Dungeon dungeon)
    {
        List<Vector3> entrances = InteriorAnchorService.GetInteriorEntrancePositions();
        List<TileCandidate> candidates = new(dungeon.AllTiles.Count);
        for (int i = 0; i < dungeon.AllTiles.Count; i++)
        {
            Tile tile = dungeon.AllTiles[i];
            // Excluded tiles and the entrance tile are never candidates.
            if (tile == null
                || InteriorPlacementService.IsTileExcludedFromPlacement(tile)
                || PlacementValidator.IsEntranceTile(tile, entrances))
            {
                continue;
            }

            // Computed before the reachability check; unreachable tiles are then dropped whatever
            // their class.
            bool isRoom = TileRoomClassifierRuntime.IsRoom(tile, allowPrefabHeuristic: true);
            if (!InteriorAnchorService.IsTileReachableFromEntrance(tile, entrances))
            {
                continue;
            }

            float reservationDistance = FixtureReservationRegistry.GetNearestReservationCenterDistance(
                tile.Bounds.center);
            // Crowded means an existing reservation centre lies within 25 m of the tile's bounds
            // centre; a negative distance is never counted as crowded.
            bool crowded = reservationDistance >= 0f && reservationDistance < 25f;

            candidates.Add(new(
                tile,
                InteriorAnchorService.EstimateTileEntrancePathDistance(tile, entrances),
                crowded,
                isRoom));
        }

        // Rooms are candidates where the dungeon has any; otherwise transit tiles are
        // considered rather than no candidates at all.
        bool anyRoom = false;
        // The loop body is empty. The iterator stores the current tile's IsRoom before
        // incrementing, and the condition stops the loop at the first room.
        for (int i = 0; i < candidates.Count && !anyRoom; anyRoom = candidates[i].IsRoom, i++)
        {
        }

        if (anyRoom)
        {
            candidates.RemoveAll(static candidate => !candidate.IsRoom);
        }
        else if (candidates.Count > 0)
        {
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.Defuse] No room tile in this interior; " +
                $"the elevated bomb scan will consider {candidates.Count} transit tile(s).");
        }

        // Crowded tiles go to the end; see CompareCandidates.
        candidates.Sort(CompareCandidates);
        return candidates;
    }

    /// <summary>
    /// Releases whatever the registry holds under ReservationLabel, the same label
    /// TryClaimBestSurface reserves with.
    /// </summary>
    internal static void ReleaseReservation()
    {
        FixtureReservationRegistry.Release(ReservationLabel);
    }

    /// <summary>
    /// Resumes surface probing on the in-flight grid until the per-call budget is spent. Returns
    /// false when the budget ran out before every cell was probed.
    /// </summary>
    private static bool ProbeSurfacesBudgeted(Stopwatch callClock, float minHeight, float maxHeight)
    {
        // With no grid, true is returned so the caller moves on to claiming, and
        // TryClaimBestSurface then returns false.
        TileClearanceGrid grid = _placeGrid;
        if (grid == null)
        {
            return true;
        }

        // With no StartOfRound instance, the probes fall back to every layer.
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
        // Clamped to the state array length so a short array is never overrun.
        int cellCount = grid.States != null ? Mathf.Min(grid.CellsX * grid.CellsZ, grid.States.Length) : 0;
        while (_placeCellIndex < cellCount)
        {
            // The budget is checked before each cell, so at least zero cells and at most the
            // remaining cells are probed per call.
            if (callClock.Elapsed.TotalMilliseconds >= MaxScanMillisecondsPerCall)
            {
                return false;
            }

            // Flat index with x varying fastest; for example, with CellsX 10, index 23 gives i 3
            // and j 2.
            int index = _placeCellIndex++;
            int i = index % grid.CellsX;
            int j = index / grid.CellsX;
            TileClearanceCellState state = grid.States[index];
            // Only cells the grid marks as walkable are probed for a surface above them.
            bool passable = state == TileClearanceCellState.FullClearance
                || state == TileClearanceCellState.PassableClutter;
            if (!passable)
            {
                continue;
            }

            if (TryProbeCell(grid, i, j, mask, minHeight, maxHeight, out DefuseElevatedSurfaceSample sample, out SurfacePose pose))
            {
                // Added together so the two lists stay index-aligned.
                _placeSamples.Add(sample);
                _placePoses.Add(pose);
            }
        }

        return true;
    }

    /// <summary>
    /// Repeatedly takes the best remaining sample; rejected samples are removed from both lists at
    /// the same index until one is reserved or none remain.
    /// </summary>
    private static bool TryClaimBestSurface(
        TileClearanceGrid grid,
        float minHeight,
        float maxHeight,
        out Vector3 position,
        out Quaternion rotation)
    {
        position = Vector3.zero;
        rotation = Quaternion.identity;
        List<DefuseElevatedSurfaceSample> samples = _placeSamples;
        List<SurfacePose> poses = _placePoses;
        if (grid == null || samples == null || poses == null)
        {
            return false;
        }

        while (samples.Count > 0)
        {
            // The grid centre in cell units is passed in; a negative result means no remaining
            // sample passes SelectBest.
            int bestI = DefuseElevatedFitMath.SelectBest(
                samples, minHeight, maxHeight, grid.CellsX * 0.5f, grid.CellsZ * 0.5f, 0.5f);
            if (bestI < 0)
            {
                return false;
            }

            SurfacePose pose = poses[bestI];
            float nearestDistance = FixtureReservationRegistry.GetNearestReservationCenterDistance(
                pose.SurfacePoint);
            // Too close to another reservation: this sample is discarded and the next best is
            // tried.
            if (!DefusePlacementPolicy.IsSeparated(nearestDistance))
            {
                samples.RemoveAt(bestI);
                poses.RemoveAt(bestI);
                continue;
            }

            FixtureFootprint footprint = CreateBombFootprint();
            // The reservation is made at the raw hit point, not at the lifted position returned
            // below.
            if (!FixtureReservationRegistry.TryReserve(
                ReservationLabel,
                ReservationSource,
                footprint,
                pose.SurfacePoint,
                pose.Rotation,
                out FixtureReservationHandle handle,
                out FixtureReservationConflict conflict))
            {
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.Defuse] Elevated bomb surface in " +
                    $"'{grid.Tile?.name}' lost to an existing claim " +
                    $"({conflict.ToDiagnosticString()}); trying the next surface.");
                samples.RemoveAt(bestI);
                poses.RemoveAt(bestI);
                continue;
            }

            // For example, a hit at y 10.90 returns y 10.95 with the same rotation.
            position = pose.SurfacePoint + Vector3.up * CornerInsetMeters;
            rotation = pose.Rotation;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Each check is cheaper than the next. The steps are: a centre ray, the height band,
    /// levelness, an inert collider, a facing, four corner rays, the full acceptability test, a
    /// NavMesh point in front, and finally a clear box above.
    /// </summary>
    private static bool TryProbeCell(
        TileClearanceGrid grid,
        int i,
        int j,
        int mask,
        float minHeight,
        float maxHeight,
        out DefuseElevatedSurfaceSample sample,
        out SurfacePose pose)
    {
        sample = default;
        pose = default;

        // The ray starts at the cell centre but at a fixed height above the grid's floor plane,
        // not above the cell's own floor.
        Vector3 cellCenter = grid.CellCenter(i, j);
        Vector3 probeOrigin = new(
            cellCenter.x,
            grid.DominantFloorY + SurfaceProbeHeightMeters,
            cellCenter.z);

        // Trigger volumes are ignored.
        InteriorAnchorService.RecordPhysicsQuery(1);
        if (!Physics.Raycast(
            probeOrigin,
            Vector3.down,
            out RaycastHit floorHit,
            maxDistance: SurfaceProbeHeightMeters + 0.1f,
            layerMask: mask,
            queryTriggerInteraction: QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        // Height is measured from DominantFloorY; for example, a hit at y 10.9 over a floor at
        // 10.0 gives 0.9 m.
        float height = floorHit.point.y - grid.DominantFloorY;
        if (!DefuseElevatedFitMath.IsWithinHeightBand(height, minHeight, maxHeight))
        {
            return false;
        }

        // The dot product is 1 for a flat, upward-facing surface and drops as the surface tilts.
        if (!DefuseElevatedFitMath.IsLevelEnough(Vector3.Dot(floorHit.normal, Vector3.up)))
        {
            return false;
        }

        // Surfaces on movable or interactive objects are rejected.
        if (!IsInertSupportSurface(floorHit.collider))
        {
            return false;
        }

        // Facing: an open compass neighbour if there is one, else toward the middle of the room.
        Vector3 toward = ResolveFacing(grid, i, j);
        // toward is horizontal, so the rotation only yaws and local z becomes the facing.
        Quaternion rotation = Quaternion.LookRotation(toward, Vector3.up);

        Vector3 surfacePoint = floorHit.point;
        // The half extents are pulled in by the inset: 0.55 m across and 0.35 m along the facing.
        const float cornerHalfWidth = BombFootprintWidthMeters * 0.5f - CornerInsetMeters;
        const float cornerHalfDepth = BombFootprintDepthMeters * 0.5f - CornerInsetMeters;
        float[] cornerHeights = new float[4];
        // Bit 0 of c picks the sign across and bit 1 the sign along the facing: c 0 is (-,-), 1 is
        // (+,-), 2 is (-,+) and 3 is (+,+), rotated to follow the facing.
        for (int c = 0; c < 4; c++)
        {
            float u = (c & 1) == 0 ? -cornerHalfWidth : cornerHalfWidth;
            float v = (c & 2) == 0 ? -cornerHalfDepth : cornerHalfDepth;
            Vector3 corner = surfacePoint + rotation * new Vector3(u, 0f, v);
            Vector3 origin = new(corner.x, grid.DominantFloorY + SurfaceProbeHeightMeters, corner.z);
            InteriorAnchorService.RecordPhysicsQuery(1);
            if (!Physics.Raycast(origin, Vector3.down, out RaycastHit hit,
                SurfaceProbeHeightMeters + 0.1f, mask,
                queryTriggerInteraction: QueryTriggerInteraction.Ignore))
            {
                // A corner over empty space rejects the cell.
                return false;
            }

            // Stored relative to the same floor plane as the centre height, so the acceptability
            // test can compare them directly.
            cornerHeights[c] = hit.point.y - grid.DominantFloorY;
        }

        sample = new DefuseElevatedSurfaceSample
        {
            CellI = i,
            CellJ = j,
            HeightAboveFloor = height,
            NormalDotUp = Vector3.Dot(floorHit.normal, Vector3.up),
            CornerHeights = cornerHeights,
        };
        // The final fit test over height, levelness and all four corner heights.
        if (!DefuseElevatedFitMath.IsSurfaceAcceptable(in sample, minHeight, maxHeight))
        {
            return false;
        }

        // The floor in front of the surface must be on the NavMesh.
        if (!NavMesh.SamplePosition(
            new Vector3(surfacePoint.x, grid.DominantFloorY, surfacePoint.z) + toward * cornerHalfWidth + Vector3.up * 0.1f,
            out _,
            maxDistance: NavReachRadiusMeters,
            NavMesh.AllAreas))
        {
            return false;
        }

        // Clear box above the surface, from 0.1 m up to the clear-above height.
        float clearHalfHeight = (ClearAboveMeters - 0.1f) * 0.5f;
        Vector3 clearCenter = surfacePoint + Vector3.up * (0.1f + clearHalfHeight);
        Vector3 clearExtents = new(
            BombFootprintWidthMeters * 0.5f - 0.06f,
            clearHalfHeight,
            BombFootprintDepthMeters * 0.5f - 0.04f);
        InteriorAnchorService.RecordPhysicsQuery(1);
        // Any non-trigger collider on the mask inside that box rejects the cell.
        if (Physics.CheckBox(
            clearCenter,
            clearExtents,
            rotation,
            mask,
            queryTriggerInteraction: QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        pose = new()
        {
            SurfacePoint = surfacePoint,
            Rotation = rotation,
        };
        return true;
    }

    /// <summary>
    /// Facing toward an open E/W/N/S neighbour cell when one exists, else toward the middle
    /// of the room.
    /// </summary>
    private static Vector3 ResolveFacing(TileClearanceGrid grid, int i, int j)
    {
        float dx = grid.CellsX * 0.5f - (i + 0.5f);
        float dz = grid.CellsZ * 0.5f - (j + 0.5f);
        int openNeighbour = DefuseElevatedFitMath.SelectFacingDirection(
            grid.IsClear(i + 1, j),
            grid.IsClear(i - 1, j),
            grid.IsClear(i, j + 1),
            grid.IsClear(i, j - 1),
            dx,
            dz);

        switch (openNeighbour)
        {
            case 0: return grid.Right;
            case 1: return -grid.Right;
            case 2: return grid.Forward;
            case 3: return -grid.Forward;
        }

        Vector3 toward = grid.Right * dx + grid.Forward * dz;
        toward.y = 0f;
        // A cell exactly at the grid centre has no direction, so it faces grid.Forward.
        return toward.sqrMagnitude > 0.0001f ? toward.normalized : grid.Forward;
    }

    /// <summary>
    /// Rejects colliders on a rigidbody, and colliders under a grabbable item, an interact trigger,
    /// a door lock or a terminal-accessible object.
    /// </summary>
    private static bool IsInertSupportSurface(Collider collider)
    {
        if (collider == null)
        {
            return false;
        }

        if (collider.attachedRigidbody != null)
        {
            return false;
        }

        if (collider.GetComponentInParent<GrabbableObject>() != null)
        {
            return false;
        }

        if (collider.GetComponentInParent<InteractTrigger>() != null)
        {
            return false;
        }

        if (collider.GetComponentInParent<DoorLock>() != null)
        {
            return false;
        }

        if (collider.GetComponentInParent<TerminalAccessibleObject>() != null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds the footprint used for reservations from the bomb's width, reserved height and depth.
    /// </summary>
    internal static FixtureFootprint CreateBombFootprint()
    {
        return new FixtureFootprint(
            Vector3.forward,
            Vector3.back,
            Vector3.up,
            new Vector3(
                BombFootprintWidthMeters,
                BombReservedHeightMeters,
                BombFootprintDepthMeters),
            0f,
            0f,
            0.5f,
            1f);
    }

    /// <summary>
    /// Tiles crowded by an existing reservation last; then nearest the entrance path first;
    /// then by tile name.
    /// </summary>
    private static int CompareCandidates(TileCandidate a, TileCandidate b)
    {
        // For example, an uncrowded tile 40 m along the entrance path sorts before a crowded tile
        // 5 m along it. Equal distances fall back to ordinal name order, which keeps the sort
        // deterministic.
        if (a.CrowdedByFixture != b.CrowdedByFixture)
        {
            return a.CrowdedByFixture ? 1 : -1;
        }

        int pathResult = a.EntranceDistance.CompareTo(b.EntranceDistance);
        if (pathResult != 0)
        {
            return pathResult;
        }

        return string.CompareOrdinal(a.Tile != null ? a.Tile.name : string.Empty,
            b.Tile != null ? b.Tile.name : string.Empty);
    }
}
