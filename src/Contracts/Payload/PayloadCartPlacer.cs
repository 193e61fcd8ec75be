/*
 * Picks the spawn pose and space reservation for the payload cart inside the current interior,
 * spreading the work across calls under a 6 ms per-call budget. All progress lives in static
 * fields. A collect pass splits tiles into candidates plus one held-back entrance tile. A scan
 * pass builds each tile's clearance grid through a resumable iterator and searches it for the best
 * cart fit. A place pass sorts the scans with the raid or free comparator and tries each tile's
 * poses through a stand check, a route proof and a reservation claim, falling back to the entrance
 * tile or the main door. The budgeted and synchronous drivers share this state, so starting one
 * discards the other's progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using DunGen;
using TelviVia.Bootstrap;
using TelviVia.Escalations._Shared;
using TelviVia.Facility.Interior.Placement;
using UnityEngine;
using TelviVia.Facility.Interior;

namespace TelviVia.Contracts.Payload
{
    /// <summary>
    /// Chooses where the payload cart spawns for one interior: the tile, the
    /// pose, and the reservation that keeps every later placer off the footprint.
    /// A possible Blacksite raid changes the ranking and the route target.
    /// </summary>
    internal static class PayloadCartPlacer
    {
        /// <summary>
        /// Label of the body reservation; Claim adds a second, separately labelled reservation for
        /// the pusher strip.
        /// </summary>
        internal const string ReservationLabel = "payload-cart";
        internal const string ReservationSource = "payload-spawn";

        // Per-call wall-clock allowance.
        private const double MaxScanMillisecondsPerCall = 6.0;
        /// <summary>
        /// Compared by reference in TryResolveBudgeted: a different dungeon object restarts the
        /// scan from scratch.
        /// </summary>
        private static DunGen.Dungeon _scanDungeon;

        private static IReadOnlyList<DunGen.Tile> _scanTiles;

        private static IReadOnlyList<Vector3> _scanEntrances;

        /// <summary>
        /// Next tile index for the collect pass; it survives across budgeted calls so collection
        /// resumes where the clock stopped it.
        /// </summary>
        private static int _nextCollectIndex;

        /// <summary>
        /// Filled by the collect pass, in tile order, with non-entrance tiles large enough to hold
        /// a floor stack.
        /// </summary>
        private static List<TileCandidate> _scanCandidates;

        /// <summary>
        /// Null until collection finishes; ContinueCollect uses its creation as the "collect done"
        /// flag.
        /// </summary>
        private static List<TileScan> _scans;

        /// <summary>
        /// Runs from 0 to Count for room candidates; Count itself means the entrance tile, and
        /// Count + 1 means the scan pass is done.
        /// </summary>
        private static int _nextCandidateIndex;

        /// <summary>
        /// The grid build in progress, kept across calls so a build interrupted by the budget
        /// resumes with MoveNext on the next call.
        /// </summary>
        private static IEnumerator _activeBuild;

        private static TileClearanceGrid _activeGrid;

        /// <summary>
        /// Restarted at the start of every ContinueScan call and handed to the grid build.
        /// </summary>
        private static Stopwatch _scanFrame;

        /// <summary>
        /// Set once collect and scan both finish; from then on StepScan only runs the place pass.
        /// </summary>
        private static bool _scanSettled;

        /// <summary>
        /// Guards the one-time sort and ranking log at the start of the place pass.
        /// </summary>
        private static bool _placeStarted;

        private static Vector3 _mainDoor;

        /// <summary>
        /// Single-element origin list for walks and proofs that target only the main door.
        /// </summary>
        private static Vector3[] _mainDoorFrom;

        private static TileCandidate _entrance;

        /// <summary>
        /// Null when the entrance tile's clear mask could not be built or no entrance tile was
        /// found.
        /// </summary>
        private static TileScan _entranceScan;

        /// <summary>
        /// Snapshot of the entrance tile's first best fit; the last-resort path reads this rather
        /// than the scan's later refits.
        /// </summary>
        private static PayloadCartFitCandidate _entranceFit;

        /// <summary>
        /// Index into the sorted scans; the value equal to the scan count stands for the entrance
        /// scan.
        /// </summary>
        private static int _nextPlaceIndex;

        /// <summary>
        /// Pose refusals on the current tile; only the first is logged in detail and the count is
        /// logged when the tile is spent.
        /// </summary>
        private static int _tileRefusals;

        /// <summary>
        /// Cumulative count of route proofs in this scan, copied onto the finished placement;
        /// ContinuePlace also uses its per-call delta as a budget.
        /// </summary>
        private static int _routeProofs;

        /// <summary>
        /// True selects the raid rules: main-door walks and proofs, nav area 25 excluded, raid
        /// ranking.
        /// </summary>
        private static bool _scanRaid;

        // Scan economics, reported on the finished placement.
        private static int _tilesScanned;
        private static int _refusedPusher;
        private static int _refusedRoute;
        private static int _refusedClaim;
        private static int _refusedChassis;

        /// <summary>
        /// Shared scratch for every route proof; after a refusal TryPose reads its RefusedAt to
        /// tell a start-pose refusal from a later one.
        /// </summary>
        private static readonly PayloadCartRouteScratch RouteScratch = new PayloadCartRouteScratch();

        /// <summary>
        /// Reused one-entrance buffer that TryNearestEntranceWalk refills per entrance to measure
        /// each walk separately.
        /// </summary>
        private static readonly Vector3[] OneEntrance = new Vector3[1];

        // Pusher strip plus travel lane, then without the lane, then a tighter
        // pusher strip that keeps the cart placeable where a tile runs short.
        private static readonly PayloadCartFitTier[] Tiers =
        {
            new PayloadCartFitTier("full", CellsFor(PusherStripMeters), CellsFor(TravelLaneMeters)),
            new PayloadCartFitTier("no-lane", CellsFor(PusherStripMeters), 0),
            new PayloadCartFitTier("tight-pusher", CellsFor(TightPusherStripMeters), 0)
        };

        /// <summary>
        /// Printed in the ranking log header.
        /// </summary>
        private const float MinEntranceWalkMeters = 25f;

        private const float SpawnClearanceMarginMeters = 0.3f;

        private const float PusherStripMeters = 1.5f;

        private const float TightPusherStripMeters = 1f;

        private const float TravelLaneMeters = 1.5f;

        private const float MinCeilingMeters = 2.2f;

        /// <summary>
        /// Height of both reservation boxes, independent of the hull's own height.
        /// </summary>
        private const float ReservationHeightMeters = 2f;

        private const float DropDepthMeters = 1f;

        /// <summary>
        /// Raises the pose slightly above the sampled floor before the stand check and route proof.
        /// </summary>
        private const float ProofLiftMeters = 0.05f;

        /// <summary>
        /// Cap on route proofs per ContinuePlace call; reaching it ends the call so the next tile
        /// or refit waits for the next call.
        /// </summary>
        private const int MaxRouteProofs = 8;

        internal const string SourceRanked = "clearance-scan";
        internal const string SourceEntranceRoom = "entrance-room";
        internal const string SourceEntranceFloor = "entrance-floor";

        internal const string ModeRaid = "raid";
        internal const string ModeFree = "free";

        /// <summary>
        /// Restores every mutable static field to its start value, dropping scan progress, the
        /// entrance choice and all counters; BeginScan expects to follow it.
        /// </summary>
        internal static void ResetScanState()
        {
            _scanDungeon = null;
            _scanTiles = null;
            _scanEntrances = null;
            _nextCollectIndex = 0;
            _scanCandidates = null;
            _scans = null;
            _nextCandidateIndex = 0;
            _activeBuild = null;
            _activeGrid = null;
            _scanFrame = null;
            _scanSettled = false;
            _placeStarted = false;
            _mainDoor = default;
            _mainDoorFrom = null;
            _entrance = default;
            _entranceScan = null;
            _entranceFit = default;
            _nextPlaceIndex = 0;
            _tileRefusals = 0;
            _routeProofs = 0;
            _scanRaid = false;
            _tilesScanned = 0;
            _refusedPusher = 0;
            _refusedRoute = 0;
            _refusedClaim = 0;
            _refusedChassis = 0;
        }

        /// <summary>
        /// The footprint's hull span, margin included, in grid cells.
        /// </summary>
        internal static void ResolveFootprintCells(out int widthCells, out int bodyLengthCells)
        {
            // The margin is added on both sides; with a hypothetical 1.2 m wide hull, 1.2 + 0.6 =
            // 1.8 m gives CellsFor 4 cells.
            Vector3 size = PayloadCartController.SpawnClearanceSize;
            widthCells = CellsFor(size.x + SpawnClearanceMarginMeters * 2f);
            bodyLengthCells = CellsFor(size.z + SpawnClearanceMarginMeters * 2f);
        }

        private static int CellsFor(float meters)
        {
            // Cells are 0.5 m and partial cells round up, with at least one cell: 1.5 m gives 3, 1
            // m gives 2, 1.1 m gives 3, and 0 m still gives 1.
            return Mathf.Max(1, Mathf.CeilToInt(meters / 0.5f));
        }

        /// <summary>
        /// Budgeted spawn selection: the scan settles over as many calls as it
        /// needs and the placement arrives from the call that finishes it.
        /// </summary>
        internal static bool TryResolveBudgeted(out PayloadCartPlacement placement)
        {
            // Returns false when no dungeon or tiles exist yet, leaving any scan state untouched.
            placement = null;
            Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            if (dungeon?.AllTiles == null || dungeon.AllTiles.Count == 0)
            {
                return false;
            }

            // The Blacksite roll steers the scan, so a change of mode restarts it.
            bool raid = MoonEscalationState.BlacksiteRaidPossibleThisRound();
            // A scan that finished cleared _scanTiles through ResetScanState, so a call after a
            // success also counts as a new scan.
            bool newScan = !ReferenceEquals(_scanDungeon, dungeon) || _scanTiles == null;
            if (newScan || _scanRaid != raid)
            {
                if (!newScan)
                {
                    // Only a mode change of a running scan is logged as a restart.
                    ContractsBootstrap.Log?.LogInfo(raid
                        ? "[MoonContracts.Payload] Spawn scan restarted in raid mode: a Blacksite raid became possible this round."
                        : "[MoonContracts.Payload] Spawn scan restarted in free mode: the Blacksite roll ruled a raid out this round.");
                }
                // Both a new dungeon and a mode flip drop all progress, including reservations
                // counted but not any reservation already claimed.
                ResetScanState();
                _scanDungeon = dungeon;
                BeginScan(dungeon.AllTiles, InteriorAnchorService.GetInteriorEntrancePositions(), raid);
            }

            // Returns true only on the call that finishes placement; every earlier call returns
            // false with a null placement.
            return StepScan(out placement);
        }

        /// <summary>
        /// Synchronous driver: runs the same scan to completion without yielding.
        /// </summary>
        internal static PayloadCartPlacement ResolveForTiles(
            IReadOnlyList<DunGen.Tile> tiles,
            IReadOnlyList<Vector3> entrances)
        {
            // Discards any budgeted scan in progress, since both drivers use the same static
            // state.
            ResetScanState();
            // Offline resolves always run in raid mode.
            BeginScan(tiles, entrances, true);

            PayloadCartPlacement placement;
            // Each StepScan still watches its own 6 ms clock and returns early, so this loop
            // simply calls it until it reports a placement.
            while (!StepScan(out placement))
            {
            }

            return placement;
        }

        private static bool StepScan(out PayloadCartPlacement placement)
        {
            placement = null;
            ResolveFootprintCells(out int widthCells, out int bodyLengthCells);
            Stopwatch callClock = Stopwatch.StartNew();

            // Collect must finish before the grid scan starts; either one running out of time ends
            // this call.
            if (!_scanSettled)
            {
                if (!ContinueCollect(callClock)
                    || !ContinueScan(CreateGridSettings(), widthCells, bodyLengthCells, callClock))
                {
                    return false;
                }
                // The settling call returns false without placing; ranking and posing start on the
                // next call with a fresh clock.
                _scanSettled = true;
                return false;
            }

            // A false here means the budget or proof cap ran out mid-placement; the place index
            // and refits carry over.
            if (!ContinuePlace(widthCells, bodyLengthCells, callClock, out placement))
            {
                return false;
            }
            // Clears the state after success so the next budgeted call starts a new scan.
            ResetScanState();
            return true;
        }

        // The oversized cart needs more head room than the neutral floor default.
        private static TileClearanceGridSettings CreateGridSettings()
        {
            // Only the minimum ceiling is set; the other grid settings keep their defaults.
            return new TileClearanceGridSettings { MinCeilingMeters = MinCeilingMeters };
        }

        internal static void ReleaseReservation(PayloadCartPlacement placement)
        {
            if (placement == null || !placement.IsReserved)
            {
                return;
            }

            // Clearing IsReserved makes a second release of the same placement a no-op.
            FixtureReservationRegistry.Release(placement.ReservationGroup);
            placement.IsReserved = false;
            placement.ReservationGroup = default;
        }

        private static void BeginScan(
            IReadOnlyList<DunGen.Tile> tiles, IReadOnlyList<Vector3> entrances, bool raid)
        {
            _scanTiles = tiles;
            _scanEntrances = entrances;
            _scanRaid = raid;
            _scanCandidates = new List<TileCandidate>(tiles.Count);
            // Created here but restarted at each ContinueScan call.
            _scanFrame = Stopwatch.StartNew();
            _mainDoor = MoonEscalationState.FindInsideMainEntrancePosition();
            // Filled once per scan so walks to the main door need no per-call allocation.
            _mainDoorFrom = new[] { _mainDoor };
        }

        /// <summary>
        /// Walkability's target: the main entrance in a raid (or when no entrances
        /// are known), every real entrance in a free round.
        /// </summary>
        private static IReadOnlyList<Vector3> WalkOrigins()
        {
            // Raid rounds, and free rounds with a null or empty entrance list, walk to the main
            // door alone.
            return _scanRaid || _scanEntrances == null || _scanEntrances.Count <= 0
                ? _mainDoorFrom
                : (IReadOnlyList<Vector3>)_scanEntrances;
        }

        // A raid's route proof leaves out nav area 25; a free round's uses every area.
        private static int ProofAreaMask()
        {
            // -1 has every bit set, so free rounds allow all nav areas; raid rounds clear bit 25
            // only.
            return _scanRaid ? ~(1 << 25) : -1;
        }

        private static string ModeName()
        {
            return _scanRaid ? ModeRaid : ModeFree;
        }

        private static bool ContinueCollect(Stopwatch callClock)
        {
            // Collection ran to the end on an earlier call; the scan pass continues without
            // repeating it.
            if (_scans != null)
            {
                return true;
            }

            // The floor-stack minimum area with the relaxed flag; tiles below it never become
            // candidates.
            float relaxedMinArea = InteriorPlacementService.MinAreaForRole(InteriorPlacementRole.FloorStack, false);
            while (_nextCollectIndex < _scanTiles.Count)
            {
                CollectCandidate(_scanTiles[_nextCollectIndex++], relaxedMinArea);

                // Checked after each tile, so every call collects at least one tile even when the
                // clock is already spent.
                if (callClock.Elapsed.TotalMilliseconds >= MaxScanMillisecondsPerCall)
                {
                    return false;
                }
            }

            // Creating _scans marks collection complete; the entrance tile named in the log is
            // final here because collection has seen every tile.
            _scans = new List<TileScan>(_scanCandidates.Count);
            ResolveFootprintCells(out int widthCells, out int bodyLengthCells);
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Payload] Spawn scan started over {_scanCandidates.Count} candidate tile(s); footprint {widthCells}x{bodyLengthCells} cells; " +
                $"main-entrance room '{(_entrance.Tile != null ? _entrance.Tile.name : "none")}'; mode={ModeName()} entrances={WalkOrigins().Count}.");
            return true;
        }

        private static bool ContinueScan(
            TileClearanceGridSettings gridSettings,
            int widthCells,
            int bodyLengthCells,
            Stopwatch callClock)
        {
            // Restarted per call, unlike callClock which counts the whole StepScan call including
            // collection.
            _scanFrame.Restart();
            while (true)
            {
                bool isRoom = _nextCandidateIndex < _scanCandidates.Count;
                if (_activeBuild == null)
                {
                    // When the room candidates are done, the entrance tile is scanned once at
                    // index Count; index Count + 1, or no entrance tile, ends the pass.
                    if (!isRoom && (_nextCandidateIndex > _scanCandidates.Count || _entrance.Tile == null))
                    {
                        return true;
                    }

                    // The entrance tile is built with the same settings as room tiles, after all
                    // of them.
                    DunGen.Tile scannedTile = isRoom
                        ? _scanCandidates[_nextCandidateIndex].Tile
                        : _entrance.Tile;
                    _activeGrid = new TileClearanceGrid();
                    // The build fills _activeGrid incrementally; the grid is only read after the
                    // iterator ends.
                    _activeBuild = TileClearanceGrid.Build(scannedTile, gridSettings, true, _scanFrame, _activeGrid);
                }
                do
                {
                    // The clock is checked before every MoveNext, so a call can stop before
                    // advancing the build and resume it next time.
                    if (callClock.Elapsed.TotalMilliseconds >= MaxScanMillisecondsPerCall)
                    {
                        return false;
                    }
                }
                while (_activeBuild.MoveNext());

                // Counts every finished grid, including the entrance tile and tiles whose clear
                // mask failed.
                _tilesScanned++;
                TileScan scan = FinishScannedGrid(
                    isRoom ? _scanCandidates[_nextCandidateIndex] : _entrance,
                    _activeGrid,
                    widthCells,
                    bodyLengthCells);
                // The entrance scan is kept apart from the ranked list; a failed room scan is
                // dropped entirely.
                if (!isRoom)
                {
                    _entranceScan = scan;
                    _entranceFit = scan != null ? scan.BestFit : default;
                }
                else if (scan != null)
                {
                    _scans.Add(scan);
                }

                // Advancing past the entrance slot (Count to Count + 1) makes the next loop turn
                // return true.
                _nextCandidateIndex++;
                _activeBuild = null;
                _activeGrid = null;
                if (callClock.Elapsed.TotalMilliseconds >= MaxScanMillisecondsPerCall)
                {
                    return false;
                }
            }
        }

        private static TileScan FinishScannedGrid(
            TileCandidate candidate,
            TileClearanceGrid grid,
            int widthCells,
            int bodyLengthCells)
        {
            // Without a clear mask the tile yields no scan; for the entrance tile this leaves
            // _entranceScan null.
            if (!PlacementGridScan.TryBuildClearMask(grid, out bool[] clear))
            {
                return null;
            }

            var scan = new TileScan
            {
                Grid = grid,
                TileName = candidate.Tile != null ? candidate.Tile.name : string.Empty,
                Clear = clear,
                Drop = new bool[grid.CellCount],
                Doorways = PlacementGridScan.ProjectDoorways<PayloadCartDoorwayCell>(candidate.Tile, grid),
                IsRoom = candidate.IsRoom
            };

            // Mark the drop cells the fit search has to account for.
            for (int index = 0; index < grid.CellCount; index++)
            {
                // Each drop cell is both flagged for the fit search and counted for the refusal
                // logs.
                if (IsDropCell(grid, index))
                {
                    scan.Drop[index] = true;
                    scan.DropCells++;
                }
            }

            // Tiles with no fit get negative infinity so they rank below every fitting tile in the
            // score.
            scan.BestFit = FindFit(scan, widthCells, bodyLengthCells);
            scan.FitScore = scan.BestFit.HasFit ? scan.BestFit.Score : float.NegativeInfinity;
            if (scan.BestFit.HasFit)
            {
                ResolvePose(grid, scan.BestFit, out Vector3 origin, out Quaternion rotation);
                // The walk is measured from the best fit's pose only; TryPose re-measures in free
                // rounds when a later refit moves the origin.
                scan.Walkable = _scanRaid
                    ? InteriorAnchorService.TryGetEntrancePathDistance(origin, ref scan.EntranceDistance, _mainDoorFrom)
                    : TryNearestEntranceWalk(origin, out scan.EntranceDistance, out scan.NearestEntrance);
                scan.WalkedOrigin = origin;
            }

            return scan;
        }

        /// <summary>
        /// Free rounds' front entrance: the nearest real entrance point to the
        /// pose by walked path. An entrance with a proven walk always beats one
        /// without; the result says whether any walk was proven.
        /// </summary>
        private static bool TryNearestEntranceWalk(
            Vector3 origin, out float distance, out Vector3 entrance)
        {
            IReadOnlyList<Vector3> origins = WalkOrigins();
            bool any = false;
            // Starts at MaxValue so the first entrance of whichever class is taken; distance stays
            // 0 and the entrance stays the main door when the list is empty.
            float nearest = float.MaxValue;
            distance = 0f;
            entrance = _mainDoor;
            float oneDistance = 0f;
            for (int i = 0; i < origins.Count; i++)
            {
                OneEntrance[0] = origins[i];
                bool walks = InteriorAnchorService.TryGetEntrancePathDistance(origin, ref oneDistance, OneEntrance);
                // Same class (both proven or both unproven): skip unless strictly shorter, so ties
                // keep the earlier entrance. Different class: skip an unproven walk, take a proven
                // one. Example: unproven 10 m then proven 40 m picks the 40 m entrance.
                if (walks == any ? oneDistance >= nearest : !walks)
                {
                    continue;
                }
                any = walks;
                nearest = oneDistance;
                distance = oneDistance;
                entrance = origins[i];
            }
            return any;
        }

        private static PayloadCartFitCandidate FindFit(
            TileScan scan, int widthCells, int bodyLengthCells)
        {
            // Tiers are tried by the fit math with 0.5 m cells, matching CellsFor; doorway cells
            // and drop cells are passed alongside the mutable clear mask.
            return PayloadCartFitMath.FindBestFit(
                scan.Clear,
                scan.Grid.CellsX,
                scan.Grid.CellsZ,
                widthCells,
                bodyLengthCells,
                Tiers,
                0.5f,
                scan.Doorways,
                scan.Drop);
        }

        /// <summary>
        /// Hollow cells, or floor cells lying more than the drop depth below the
        /// tile's dominant floor.
        /// </summary>
        private static bool IsDropCell(TileClearanceGrid grid, int index)
        {
            // Hollow cells count as drops regardless of height.
            TileClearanceCellState state = grid.States[index];
            if (state == TileClearanceCellState.NullHollow)
            {
                return true;
            }

            // Example with the dominant floor at y = 0: a step cell at -1.2 is a drop, one at -0.8
            // is not. Only StepFloor cells with a stored floor point are measured.
            return state == TileClearanceCellState.StepFloor
                && grid.FloorPoints != null
                && index < grid.FloorPoints.Length
                && grid.FloorPoints[index].y < grid.DominantFloorY - DropDepthMeters;
        }

        // Entrance tiles are held back for the last resort; only the one nearest
        // the main door is kept.
        private static void CollectCandidate(DunGen.Tile tile, float relaxedMinArea)
        {
            // Null and excluded tiles are neither candidates nor entrance choices.
            if (tile == null || InteriorPlacementService.IsTileExcludedFromPlacement(tile))
            {
                return;
            }

            // Entrance tiles never enter the ranked list, even when large; only the nearest one to
            // the main door is kept.
            if (PlacementValidator.IsEntranceTile(tile, _scanEntrances))
            {
                if (_entrance.Tile == null || IsNearerMainDoor(tile, _entrance.Tile))
                {
                    _entrance = new TileCandidate(tile, false);
                }
                return;
            }

            // Room classification is stored here and later feeds the rank key.
            if (InteriorAnchorService.GetTileArea(tile) >= relaxedMinArea)
            {
                _scanCandidates.Add(new TileCandidate(
                    tile,
                    TileRoomClassifierRuntime.Classify(tile, true).IsRoom));
            }
        }

        /// <summary>
        /// The tile whose horizontal footprint is nearer the main door wins; only
        /// an exact tie falls to the full bounds distance.
        /// </summary>
        private static bool IsNearerMainDoor(DunGen.Tile tile, DunGen.Tile best)
        {
            // Compares the current best entrance tile against a new one; called only once a best
            // exists.
            Bounds tileBounds = tile.Bounds;
            Bounds bestBounds = best.Bounds;
            float tileOffset = HorizontalSqrOffset(tileBounds);
            float bestOffset = HorizontalSqrOffset(bestBounds);
            // Tiles that both cover the door horizontally both read 0, so the full 3D bounds
            // distance decides between them.
            return tileOffset == bestOffset
                ? tileBounds.SqrDistance(_mainDoor) < bestBounds.SqrDistance(_mainDoor)
                : tileOffset < bestOffset;
        }

        // Horizontal footprint distance from the door; a footprint covering the
        // door reads as exactly zero.
        private static float HorizontalSqrOffset(Bounds bounds)
        {
            // Distance outside the bounds on each axis, 0 when inside: a door at x = 5 against
            // bounds 0..3 gives dx = 2.
            float dx = Mathf.Max(0f, Mathf.Max(bounds.min.x - _mainDoor.x, _mainDoor.x - bounds.max.x));
            float dz = Mathf.Max(0f, Mathf.Max(bounds.min.z - _mainDoor.z, _mainDoor.z - bounds.max.z));
            return dx * dx + dz * dz;
        }

        private static List<TileScan> RankedScans(
            IReadOnlyList<DunGen.Tile> tiles,
            IReadOnlyList<Vector3> entrances)
        {
            // Runs the collect and scan passes synchronously in raid mode, discarding any budgeted
            // scan in progress.
            ResetScanState();
            BeginScan(tiles, entrances, true);
            while (!_scanSettled)
            {
                StepScan(out _);
            }
            // Sorting must happen before the reset, because CompareScans reads _scanRaid; the
            // returned list outlives the reset since only the field is nulled.
            _scans.Sort(CompareScans);
            List<TileScan> result = _scans;
            ResetScanState();
            return result;
        }

        private static bool ContinuePlace(
            int widthCells,
            int bodyLengthCells,
            Stopwatch callClock,
            out PayloadCartPlacement placement)
        {
            placement = null;
            // Proofs are counted per call from here to enforce MaxRouteProofs.
            int proofsAtStart = _routeProofs;

            if (!_placeStarted)
            {
                // Sorted once, with the walk data measured during the scan; later re-walks in
                // TryPose do not re-sort.
                _scans.Sort(CompareScans);
                LogRanking(_scans);
                _placeStarted = true;
            }

            // The extra iteration at index Count tries the entrance scan's current fit through the
            // same TryPose path before the last-resort claims.
            while (_nextPlaceIndex <= _scans.Count)
            {
                bool inScan = _nextPlaceIndex < _scans.Count;
                // Each pass through the loop either places, retries the same tile's refit, or
                // advances once the tile has no fit left.
                TileScan scan = inScan ? _scans[_nextPlaceIndex] : _entranceScan;
                if (scan != null && scan.BestFit.HasFit)
                {
                    placement = TryPose(
                        scan,
                        inScan ? SourceRanked : SourceEntranceRoom,
                        widthCells,
                        bodyLengthCells);
                    if (placement != null)
                    {
                        break;
                    }

                    // The same tile tries its refitted rect next, unless this
                    // call's time or proof budget is spent.
                    bool abortedByProofCap = _routeProofs - proofsAtStart >= MaxRouteProofs;
                    // Example: a call starting with 3 proofs stops after its eighth failed proof,
                    // at 11.
                    if (callClock.Elapsed.TotalMilliseconds >= MaxScanMillisecondsPerCall || abortedByProofCap)
                    {
                        return false;
                    }
                }
                else
                {
                    // A tile with one refusal was already logged by TryPose; the summary is only
                    // logged for repeated refusals.
                    if (_tileRefusals > 1)
                    {
                        ContractsBootstrap.Log?.LogInfo(
                            $"[MoonContracts.Payload] Spawn tile '{scan.Grid.Tile?.name}' spent: {_tileRefusals} pose(s) refused by the chassis checks or claims.");
                    }

                    _tileRefusals = 0;
                    _nextPlaceIndex++;
                }
            }

            // Last resort: both claims here pass lastResort, so they return a placement even when
            // the reservation conflicts.
            if (placement == null)
            {
                Vector3 entranceWalk;
                // Uses the entrance tile's first fit, ignoring any refits made while the entrance
                // scan went through TryPose.
                if (_entranceFit.HasFit)
                {
                    ResolvePose(_entranceScan.Grid, _entranceFit, out Vector3 origin, out Quaternion rotation);
                    // Free rounds re-measure the nearest entrance when this pose differs from the
                    // one last walked.
                    if (!_scanRaid && origin != _entranceScan.WalkedOrigin)
                    {
                        TryNearestEntranceWalk(origin, out _entranceScan.EntranceDistance, out _entranceScan.NearestEntrance);
                        _entranceScan.WalkedOrigin = origin;
                    }
                    // Unlike TryPose, the proof below runs after the claim, and its result is
                    // recorded rather than gating the placement.
                    placement = Claim(SourceEntranceRoom, _entranceScan, _entranceFit, origin, rotation, true);
                    entranceWalk = _scanRaid ? _mainDoor : _entranceScan.NearestEntrance;
                }
                else
                {
                    // No entrance fit at all: a clear cell near the entrance tile's centre, or the
                    // main door's floor.
                    placement = PlaceOnEntranceFloor();
                    entranceWalk = _scanRaid
                        ? _mainDoor
                        : InteriorAnchorService.GetNearestEntrancePoint(WalkOrigins(), placement.Position);
                }

                // The fallback's proof counts toward the reported total but is not subject to the
                // per-call cap.
                _routeProofs++;
                placement.RouteProved = PayloadCartRoute.Prove(
                    placement.Position + Vector3.up * ProofLiftMeters,
                    placement.Rotation,
                    entranceWalk,
                    ProofAreaMask(),
                    RouteScratch,
                    null,
                    out placement.RouteRefusal);
            }

            // Scan statistics are attached on every successful finish, whichever path produced the
            // placement.
            placement.RouteProofs = _routeProofs;
            placement.Mode = ModeName();
            placement.EntrancesConsidered = WalkOrigins().Count;
            placement.TilesConsidered = _scanTiles.Count;
            placement.TilesScanned = _tilesScanned;
            placement.RefusedPusher = _refusedPusher;
            placement.RefusedRoute = _refusedRoute;
            placement.RefusedClaim = _refusedClaim;
            placement.RefusedChassis = _refusedChassis;
            return true;
        }

        // One tile's best pose: the stand check, the route proof and the claim
        // share one origin.
        private static PayloadCartPlacement TryPose(
            TileScan scan, string source, int widthCells, int bodyLengthCells)
        {
            // The fit and grid are captured before refitting, so the rest of this attempt uses the
            // old pose.
            PayloadCartFitCandidate fit = scan.BestFit;
            TileClearanceGrid grid = scan.Grid;
            ResolvePose(grid, fit, out Vector3 origin, out Quaternion rotation);

            // Burn the full spawn rect before refit so a claimed-out tile cannot
            // answer the same origin again after its best-fit search advances.
            PlacementGridMath.BurnRect(
                scan.Clear, grid.CellsX, fit.RectOriginI, fit.RectOriginJ, fit.RectWidth, fit.RectHeight);
            // From here the tile's next best fit is ready whatever happens to this pose; only a
            // non-chassis route refusal clears it below.
            scan.BestFit = FindFit(scan, widthCells, bodyLengthCells);

            Vector3 liftedOrigin = origin + Vector3.up * ProofLiftMeters;
            // Stand check first: a pose without room behind the handle costs no route proof.
            if (!PayloadCartController.IsPusherStandClear(liftedOrigin, rotation, out string standRefusal, null))
            {
                _refusedPusher++;
                // Post-increment: only the tile's first refusal of any kind is logged in detail.
                if (_tileRefusals++ == 0)
                {
                    ContractsBootstrap.Log?.LogInfo(
                        $"[MoonContracts.Payload] Spawn candidate in '{grid.Tile?.name}' at {origin} leaves no standing room behind the handle ('{standRefusal}'); retrying elsewhere.");
                }
                return null;
            }

            // Free rounds re-measure the nearest entrance for the pose being proved.
            if (!_scanRaid && origin != scan.WalkedOrigin)
            {
                TryNearestEntranceWalk(origin, out scan.EntranceDistance, out scan.NearestEntrance);
                scan.WalkedOrigin = origin;
            }

            // Counted before proving, so a proof that refuses still uses up the per-call cap.
            _routeProofs++;
            string refusal;
            bool routeProved = PayloadCartRoute.Prove(
                liftedOrigin,
                rotation,
                _scanRaid ? _mainDoor : scan.NearestEntrance,
                ProofAreaMask(),
                RouteScratch,
                null,
                out refusal);
            // A proven route can still lose its claim; Claim then returns null and the tile keeps
            // its refitted fit.
            if (routeProved)
            {
                PayloadCartPlacement placement = Claim(source, scan, fit, origin, rotation, false);
                if (placement != null)
                {
                    placement.RouteProved = true;
                }
                return placement;
            }

            // A refusal at the start pose itself is a chassis verdict on this
            // pose: the tile keeps its next fit. Any other refusal spends the tile.
            if (RouteScratch.RefusedAt == liftedOrigin
                && (refusal == "noCartRoute:start"
                    || refusal == "noCartRoute:sweep"
                    || refusal == "noCartRoute:ledge"
                    || refusal == "noCartRoute:step"))
            {
                // Chassis refusals only count when the proof stopped at the lifted start pose
                // itself; the same codes reported elsewhere fall through to a route refusal.
                _refusedChassis++;
                if (_tileRefusals++ == 0)
                {
                    ContractsBootstrap.Log?.LogInfo(
                        $"[MoonContracts.Payload] Spawn candidate in '{grid.Tile?.name}' at {origin} (drop={scan.DropCells}) cannot stand there: {PayloadCartRoute.Describe(refusal, RouteScratch)}; retrying elsewhere.");
                }
                return null;
            }

            // A refusal past the start pose means this tile has no cart route, so its fit is
            // cleared and ContinuePlace moves on.
            _refusedRoute++;
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Payload] Spawn candidate in '{grid.Tile?.name}' at {origin} has no cart route {(_scanRaid ? "to the main door" : "to the nearest entrance")}: {PayloadCartRoute.Describe(refusal, RouteScratch)}.");
            scan.BestFit = default;
            return null;
        }

        /// <summary>
        /// Maps the fit's body centre back to a floor position and faces the cart
        /// along the fit's handle direction in the grid's basis.
        /// </summary>
        private static void ResolvePose(TileClearanceGrid grid, PayloadCartFitCandidate fit, out Vector3 origin, out Quaternion rotation)
        {
            // Body centre coordinates are in cells and may be fractional; FloorPointAt resolves
            // the height.
            origin = FloorPointAt(grid, fit.BodyCenterI, fit.BodyCenterJ);
            // The handle direction is combined from the grid's own axes, so the cart faces along
            // the handle, not world X or Z.
            rotation = Quaternion.LookRotation(grid.Right * fit.HandleI + grid.Forward * fit.HandleJ, Vector3.up);
        }

        private static PayloadCartPlacement PlaceOnEntranceFloor()
        {
            // With no entrance scan, the loop below is skipped and the main door becomes the
            // anchor.
            TileClearanceGrid grid = _entranceScan != null ? _entranceScan.Grid : null;
            int bestI = -1;
            int bestJ = -1;
            float bestDistance = float.MaxValue;
            if (grid != null)
            {
                for (int j = 0; j < grid.CellsZ; j++)
                {
                    for (int i = 0; i < grid.CellsX; i++)
                    {
                        // Offsets from the grid centre in cell units: with CellsX = 4, cell 1
                        // gives 1 + 0.5 - 2 = -0.5.
                        float cx = i + 0.5f - grid.CellsX * 0.5f;
                        float cz = j + 0.5f - grid.CellsZ * 0.5f;
                        if (!grid.IsClear(i, j) || cx * cx + cz * cz >= bestDistance)
                        {
                            continue;
                        }
                        bestDistance = cx * cx + cz * cz;
                        bestI = i;
                        bestJ = j;
                    }
                }
            }

            // Strictly smaller distance wins, so among equal offsets the first cell in row-major
            // order stays.
            bool anchoredInRoom = bestI >= 0;
            // The 0.5 offset samples the chosen cell's centre.
            Vector3 position = anchoredInRoom ? FloorPointAt(grid, bestI + 0.5f, bestJ + 0.5f) : InteriorAnchorService.ResolveFloorPosition(_mainDoor);
            Quaternion rotation = anchoredInRoom
                ? Quaternion.LookRotation(grid.Forward, Vector3.up)
                : Quaternion.identity;
            // Passed with no fit, so only the body is reserved and the placement reports tier
            // "none".
            return Claim(SourceEntranceFloor, _entranceScan, default, position, rotation, true);
        }

        // Reserves the cart's body and, when the fit earned one, the pusher strip
        // at its handle end. A last-resort claim keeps its placement even when
        // the reservation is refused.
        private static PayloadCartPlacement Claim(
            string source,
            TileScan scan,
            PayloadCartFitCandidate fit,
            Vector3 origin,
            Quaternion rotation,
            bool lastResort)
        {
            // A null scan only occurs on the entrance-floor path; the entrance tile is then named,
            // or "main-door" when none exists.
            DunGen.Tile tile = scan != null ? scan.Grid.Tile : _entrance.Tile;
            string tileName = tile != null ? tile.name : "main-door";
            Vector3 hull = PayloadCartController.SpawnClearanceSize;

            // Pusher depth in metres from the fit tier's pusher cells: the full tier's 3 cells
            // give 1.5 m.
            float pusherDepth = fit.HasFit
                ? Tiers[fit.TierIndex].PusherCells * 0.5f
                : 0f;

            // The body box uses the hull's width and length but the fixed reservation height.
            var body = new FixtureReservationRequest(
                ReservationLabel,
                ReservationSource,
                CreateVolumeFootprint(hull.x, ReservationHeightMeters, hull.z),
                origin,
                rotation);
            // The pusher box sits ahead of the body along the pose's forward axis: with a
            // hypothetical 2 m hull length and a 1.5 m strip its centre is 1 + 0.75 = 1.75 m from
            // the origin.
            FixtureReservationRequest[] reservations = pusherDepth > 0f
                ? new[]
                {
                    body,
                    new FixtureReservationRequest(
                        "payload-cart-pusher",
                        ReservationSource,
                        CreateVolumeFootprint(hull.x, ReservationHeightMeters, pusherDepth),
                        origin + rotation * Vector3.forward * (hull.z * 0.5f + pusherDepth * 0.5f),
                        rotation)
                }
                : new[] { body };

            // Measured before the claim: how close the nearest existing
            // reservation sits to this origin.
            float nearestClaimMeters = FixtureReservationRegistry.GetNearestReservationCenterDistance(origin);
            FixtureReservationGroup reservationGroup = default;
            FixtureReservationConflict conflict = default;
            // Both boxes are reserved as one group, so the pusher strip and body are released
            // together.
            bool isReserved = FixtureReservationRegistry.TryReserveGroup(reservations, out reservationGroup, out conflict);
            // Ranked attempts drop out on conflict; last-resort attempts fall through with
            // IsReserved false.
            if (!isReserved && !lastResort)
            {
                _refusedClaim++;
                if (_tileRefusals++ == 0)
                {
                    ContractsBootstrap.Log?.LogInfo(
                        $"[MoonContracts.Payload] Spawn candidate in '{tileName}' (drop={scan.DropCells}) lost to an existing claim ({conflict.ToDiagnosticString()}); retrying elsewhere.");
                }
                return null;
            }

            // Score, RunwayCells and the tier all come from the fit, so a fit-less claim reports
            // default values for them.
            return new PayloadCartPlacement
            {
                Tile = tile,
                TileName = tileName,
                Source = source,
                Position = origin,
                Rotation = rotation,
                TierName = fit.HasFit ? Tiers[fit.TierIndex].Name : "none",
                Score = fit.Score,
                EntrancePathDistance = scan != null ? scan.EntranceDistance : 0f,
                RunwayCells = fit.RunwayCells,
                ReservationGroup = reservationGroup,
                IsReserved = isReserved,
                NearestClaimMeters = nearestClaimMeters
            };
        }

        // The top three fitting tiles, so a spawn log answers "why this room".
        private static void LogRanking(List<TileScan> scans)
        {
            // Indices into the already sorted list; -1 means fewer fitting tiles were found.
            int first = -1, second = -1, third = -1;
            // The loop ends as soon as a third fitting tile is found.
            for (int index = 0; index < scans.Count && third < 0; index++)
            {
                if (!scans[index].BestFit.HasFit)
                {
                    continue;
                }
                if (first < 0) first = index;
                else if (second < 0) second = index;
                else third = index;
            }

            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Payload] Spawn ranking (minEntrancePath={MinEntranceWalkMeters:0.0}m band=60-120m): " +
                $"1) {RankEntry(scans, first)} 2) {RankEntry(scans, second)} 3) {RankEntry(scans, third)}; mode={ModeName()}.");
        }

        private static string RankEntry(List<TileScan> scans, int index)
        {
            if (index < 0)
            {
                return "none";
            }

            TileScan scan = scans[index];
            // The tier name is read only for fitting tiles, which LogRanking guarantees.
            string name = scan.Grid.Tile != null ? scan.Grid.Tile.name : "<null>";
            return $"'{name}' room={scan.IsRoom} entrancePath={scan.EntranceDistance:0.0}m band={SpawnBandName(scan.EntranceDistance)} tier={Tiers[scan.BestFit.TierIndex].Name}";
        }

        // The diagnostic name of the entrance-walk band a spawn sits in.
        internal static string SpawnBandName(float walk)
        {
            return PayloadCartFitMath.SpawnBandName(walk);
        }

        private static Vector3 FloorPointAt(TileClearanceGrid grid, float cellI, float cellJ)
        {
            Vector3 point = grid.GridPoint(cellI, cellJ);
            // Clamping keeps fractional or edge coordinates inside the grid before indexing the
            // row-major arrays.
            int cellX = Mathf.Clamp(Mathf.FloorToInt(cellI), 0, grid.CellsX - 1);
            int cellZ = Mathf.Clamp(Mathf.FloorToInt(cellJ), 0, grid.CellsZ - 1);
            int index = cellZ * grid.CellsX + cellX;
            // Only cells in the CandidateClear state use their sampled floor height; every other
            // state falls back to the dominant floor.
            point.y = grid.FloorPoints != null
                && index >= 0
                && index < grid.FloorPoints.Length
                && grid.States != null
                && grid.States[index] == TileClearanceCellState.CandidateClear
                ? grid.FloorPoints[index].y
                : grid.DominantFloorY;
            return point;
        }

        private static FixtureFootprint CreateVolumeFootprint(
            float widthMeters, float heightMeters, float depthMeters)
        {
            // A plain box of the given width, height and depth; the remaining arguments are fixed
            // for every cart reservation.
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

        private static int CompareScans(TileScan a, TileScan b)
        {
            PayloadCartRankKey keyA = a.RankKey();
            PayloadCartRankKey keyB = b.RankKey();
            // Reads _scanRaid, so sorting must happen while the scan's state is still set.
            return _scanRaid
                ? PayloadCartFitMath.CompareRaidRank(keyA, keyB)
                : PayloadCartFitMath.CompareFreeRank(keyA, keyB);
        }

        /// <summary>
        /// Per-tile scan result; its clear mask and best fit change as TryPose burns rects and
        /// refits.
        /// </summary>
        private sealed class TileScan
        {
            internal TileClearanceGrid Grid;
            internal string TileName;
            internal float EntranceDistance;
            internal bool IsRoom;
            // Whether a walk to the entrance was proven for the best pose.
            internal bool Walkable;
            internal Vector3 NearestEntrance;
            /// <summary>
            /// The pose the stored walk was measured from; a different origin triggers a re-walk in
            /// free rounds.
            /// </summary>
            internal Vector3 WalkedOrigin;
            internal float FitScore;
            /// <summary>
            /// Cleared cells are burned out here as poses are tried, so each refit searches the
            /// remaining area.
            /// </summary>
            internal bool[] Clear;
            // Cells the fit search treats as drops.
            internal bool[] Drop;
            /// <summary>
            /// Number of cells flagged in Drop, shown in refusal logs.
            /// </summary>
            internal int DropCells;
            internal List<PayloadCartDoorwayCell> Doorways;
            internal PayloadCartFitCandidate BestFit;

            // The ranking key the mode comparators read.
            internal PayloadCartRankKey RankKey()
            {
                return new PayloadCartRankKey(Walkable, EntranceDistance, IsRoom, FitScore, TileName);
            }
        }

        /// <summary>
        /// A tile paired with its room classification; the entrance tile is always stored with
        /// IsRoom false.
        /// </summary>
        private readonly struct TileCandidate
        {
            internal readonly DunGen.Tile Tile;
            internal readonly bool IsRoom;

            internal TileCandidate(DunGen.Tile tile, bool isRoom)
            {
                Tile = tile;
                IsRoom = isRoom;
            }
        }
    }

}
