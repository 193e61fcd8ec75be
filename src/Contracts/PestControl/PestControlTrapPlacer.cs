/*
 * Finds, checks and optionally reserves a floor square for a pest-control trap cage inside the
 * generated dungeon. The procedural probe (RunProbe) filters and ranks dungeon tiles, scans each
 * one on a 0.5 m clearance grid, looks for the largest clear square that avoids existing fixture
 * reservations, scores the tiles and applies either a qualifying winner or a best-effort fallback
 * to a PestControlTrapPlacement. The production path waits for host facility readiness, then lets
 * PestControlSiteResolver drive a ProductionSiteSource. That source loads authored poses or
 * procedural ranked sites and runs the volume, lever, accessory and reservation checks.
 * Accessories (lever pose and ceiling lamps) must be resolved before reserving, because the
 * reservation request list is built from them. LastResult and the prepared-pose cache are static
 * state shared by every entry point.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using TelviVia.Bootstrap;
using DunGen;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations._Shared;
using TelviVia.Facility.Interior;
using TelviVia.Facility.Interior.Placement;
using TelviVia.Facility.Interior.Placement.Authored;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace TelviVia.Contracts.PestControl
{
    /// <summary>
    /// Static holder for the placement logic. Its shared state is LastResult, the prepared-pose
    /// cache and one overlap buffer reused by every clutter query.
    /// </summary>
    internal static class PestControlTrapPlacer
    {
        /// <summary>
        /// Smallest cage side. Tiles whose narrower horizontal side is under 3 m are skipped before
        /// scanning, and authored poses are always proven and recorded at exactly this size.
        /// </summary>
        internal const float MinFootprintMeters = 3f;
        /// <summary>
        /// Upper cap on the cage side. Reported footprints, score side lengths, broad conflict
        /// footprints and CageSideMeters are all clamped to 6 m, even when the clear square is
        /// larger.
        /// </summary>
        internal const float MaxFootprintMeters = 6f;
        /// <summary>
        /// Side of one grid cell. A square of N cells is N * 0.5 m wide, so 8 cells make a 4 m
        /// square.
        /// </summary>
        internal const float CellSizeMeters = 0.5f;
        /// <summary>
        /// Minimum ceiling height. It is the floor for every trap footprint height, the
        /// authored-pose ceiling threshold, and the default min and median ceiling when nothing was
        /// measured.
        /// </summary>
        internal const float MinCeilingMeters = 4.33f;
        internal const float MinTileAreaSquareMeters = 30f;
        internal const string ReservationLabel = "pest-control-trap";
        internal const string ReservationSource = "pest-control-probe";
        internal const float TrapVolumeHeightMeters = 3.5f;

        /// <summary>
        /// The square search runs attempts 0 through 6, so at most seven largest-square searches
        /// per tile before the tile is given up as conflicted.
        /// </summary>
        private const int MaxReservationRetries = 6;
        /// <summary>
        /// A cell whose floor lies more than 0.25 m from the square's median floor height fails as
        /// uneven. This value is also passed to the grid build.
        /// </summary>
        private const float FloorPlaneToleranceMeters = 0.25f;
        /// <summary>
        /// Height of the clutter overlap box that sits above each floor cell.
        /// </summary>
        private const float ClutterProbeHeightMeters = 2f;
        /// <summary>
        /// Length of the upward ceiling rays. A ray that hits nothing within 9 m records a ceiling
        /// of 9 m.
        /// </summary>
        private const float CeilingProbeMeters = 9f;
        private const float FixtureSeparationMeters = 25f;
        private const int MirroredFixtureSeparationGuard = 1;
        private const int MirroredGridCellGuard = 1;
        /// <summary>
        /// A border side counts as blocked when at least 80% of its probes are not clear. The same
        /// value is passed as a parameter of the lever reservation footprint.
        /// </summary>
        private const float PlugBlockedFraction = 0.8f;
        /// <summary>
        /// Only the top three ranked scans are considered for the logged score board.
        /// </summary>
        private const int ScoreBoardDepth = 3;
        private const float NavSampleRadiusMeters = 0.5f;
        /// <summary>
        /// Hard cap on tiles scanned per probe. Tiles ranked after the 24th are never scanned.
        /// </summary>
        private const int MaxTilesScanned = 24;
        /// <summary>
        /// Time slice for budgeted work. Once 3 ms of the shared stopwatch have elapsed, the
        /// coroutine yields a frame.
        /// </summary>
        private const double FrameBudgetMilliseconds = 3d;
        /// <summary>
        /// A ceiling lamp mount is accepted only where the ceiling is at least 2.2 m above the
        /// probe point, counting the 0.1 m ray lift.
        /// </summary>
        private const float LampMinimumClearanceMeters = 2.2f;
        /// <summary>
        /// The floor-tile ray starts 0.5 m above the point and travels 1.5 m down, so it finds
        /// floors up to 1 m below the point.
        /// </summary>
        private const float FloorTileProbeLiftMeters = .5f;
        private const float FloorTileProbeLengthMeters = 1.5f;
        /// <summary>
        /// In the code shown, the timeout is used only in the wait log text. The decision itself
        /// comes from AuthoredPlacementReadinessPolicy.
        /// </summary>
        private const float ReadinessTimeoutSeconds = 20f;
        /// <summary>
        /// After each wait log, the next one is scheduled this many seconds later.
        /// </summary>
        private const float ReadinessWarningIntervalSeconds = 5f;

        /// <summary>
        /// Last placement produced by any resolve entry point. After a failed production resolve it
        /// holds the best attempt, which can be null or lack a result.
        /// </summary>
        internal static PestControlTrapPlacement LastResult { get; private set; }

        /// <summary>
        /// Coroutine form of the procedural probe, spread across frames by the 3 ms budget. It
        /// publishes the result to LastResult before invoking onComplete, which RunProbe calls
        /// exactly once on every exit path. Unlike TryResolveImmediate, it does not finalize
        /// accessories unless reserveOnSuccess triggers a reservation.
        /// </summary>
        internal static IEnumerator ResolveBudgeted(Action<PestControlTrapPlacement> onComplete, bool reserveOnSuccess = false)
        {
            IEnumerator probe = RunProbe(
                budgeted: true,
                reserveOnSuccess: reserveOnSuccess,
                onComplete: result =>
                {
                    LastResult = result;
                    onComplete?.Invoke(result);
                });
            // Forwarding each nested step keeps the probe's frame yields visible to whichever
            // coroutine runner drives this enumerator.
            while (probe.MoveNext())
            {
                yield return probe.Current;
            }
        }

        /// <summary>
        /// Runs the whole probe synchronously in one call. It returns true only when a placement
        /// with a result was found. Accessories (lever, lamps) are then finalized, but an accessory
        /// failure is recorded on the placement and does not change the return value.
        /// </summary>
        internal static bool TryResolveImmediate(out PestControlTrapPlacement result, bool reserveOnSuccess = false)
        {
            PestControlTrapPlacement captured = null;
            IEnumerator probe = RunProbe(budgeted: false, reserveOnSuccess: reserveOnSuccess, onComplete: value => captured = value);
            // Drains the enumerator. captured is assigned by the callback during the final step,
            // so it is only valid after this loop ends.
            while (probe.MoveNext()) { }

            LastResult = captured;
            result = captured;
            if (result != null && result.HasResult)
            {
                TryFinalizePlacementAccessories(result, out _);
            }

            return result != null && result.HasResult;
        }

        /// <summary>
        /// Snapshot of a tile that passed the cheap filters. Its precomputed entrance distance,
        /// area and room flag feed the scan ordering and the later score.
        /// </summary>
        private readonly struct TileCandidate
        {
            internal readonly Tile Tile;
            internal readonly float EntranceDistance;
            internal readonly float AreaSquareMeters;
            internal readonly bool IsRoom;

            internal TileCandidate(Tile tile, float entranceDistance, float areaSquareMeters, bool isRoom)
            {
                Tile = tile;
                EntranceDistance = entranceDistance;
                AreaSquareMeters = areaSquareMeters;
                IsRoom = isRoom;
            }
        }

        /// <summary>
        /// Default-height overload: the footprint is 4.33 m tall.
        /// </summary>
        internal static FixtureFootprint CreateTrapFootprint(float sideMeters)
        {
            return CreateTrapFootprint(sideMeters, MinCeilingMeters);
        }

        /// <summary>
        /// Square box footprint of side by side metres. The height is raised to at least 4.33 m, so
        /// a 4 m side with a 3.8 m ceiling gives 4 x 4.33 x 4.
        /// </summary>
        internal static FixtureFootprint CreateTrapFootprint(float sideMeters, float heightMeters)
        {
            return new FixtureFootprint(
                Vector3.forward,
                Vector3.back,
                Vector3.up,
                new Vector3(sideMeters, Mathf.Max(MinCeilingMeters, heightMeters), sideMeters),
                0f,
                0f,
                0.5f,
                1f);
        }

        /// <summary>
        /// Reserves the cage, lever and lamp volumes as one group. It returns true immediately if
        /// the placement already holds a valid group, so repeated calls do not double-reserve.
        /// Otherwise it re-resolves accessories and requires production validity first. On any
        /// failure the placement's reservation state is cleared and a REJECTED status explains why.
        /// </summary>
        internal static bool TryReservePlacement(PestControlTrapPlacement placement)
        {
            if (placement == null || !placement.HasResult)
            {
                return false;
            }

            if (placement.IsReserved && placement.ReservationGroup.IsValid)
            {
                return true;
            }

            // Accessories must be resolved before BuildReservationRequests reads LeverPosition and
            // CeilingLampPositions. IsProductionValid is only evaluated when finalization
            // succeeds.
            bool accessoriesReady = TryFinalizePlacementAccessories(placement, out string accessoryFailure) && placement.IsProductionValid;
            FixtureReservationGroup group = default;
            FixtureReservationConflict conflict = default;
            if (accessoriesReady &&
                FixtureReservationRegistry.TryReserveGroup(BuildReservationRequests(placement), out group, out conflict))
            {
                placement.ReservationGroup = group;
                placement.IsReserved = true;
                placement.ReservationStatus =
                    $"held ({group.Count} volumes, {placement.FootprintMeters:0.00}m cage x {placement.CeilingClearanceMeters:0.00}m high)";
                return true;
            }

            // Clears any stale group so a failed attempt never leaves the placement looking
            // reserved.
            placement.IsReserved = false;
            placement.ReservationGroup = default;
            string rejection;
            // A validation failure lists every production reason plus the accessory failure,
            // without duplicates. A registry refusal reports the conflict instead.
            if (!accessoriesReady)
            {
                List<string> reasons = placement.GetProductionRejectionReasons(requireReservation: false);
                if (!string.IsNullOrWhiteSpace(accessoryFailure) && !reasons.Contains(accessoryFailure))
                {
                    reasons.Add(accessoryFailure);
                }

                // The generic token is used only when no reason could be gathered at all.
                rejection = reasons.Count > 0 ? string.Join("; ", reasons) : "production-validation-failed";
            }
            else
            {
                rejection = conflict.ToDiagnosticString();
            }

            placement.ReservationStatus = $"REJECTED {rejection}";
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.PestControl] Trap reservation rejected: {rejection}.");
            return false;
        }

        /// <summary>
        /// Returns false for null or unreserved placements. Otherwise it always clears the local
        /// reservation fields, even when the registry reports nothing released; in that case the
        /// status reads not-reserved.
        /// </summary>
        internal static bool ReleaseReservation(PestControlTrapPlacement placement)
        {
            if (placement == null || !placement.IsReserved)
            {
                return false;
            }

            bool released = FixtureReservationRegistry.Release(placement.ReservationGroup);
            placement.IsReserved = false;
            placement.ReservationGroup = default;
            placement.ReservationStatus = released ? "released" : "not-reserved";
            return released;
        }

        /// <summary>
        /// Core procedural search. It filters tiles, prefers rooms, orders and scans up to 24
        /// tiles, scores them, and applies either a winner that meets the minimum or the
        /// best-scoring partial square. When rankedSites is given, it is filled with the chosen
        /// scan first and the other qualifying scans after it in score order, and the closing log
        /// is left to the caller.
        /// </summary>
        private static IEnumerator RunProbe(
            bool budgeted,
            bool reserveOnSuccess,
            Action<PestControlTrapPlacement> onComplete,
            List<TileScan> rankedSites = null)
        {
            // A fresh placement with HasResult false is what callers receive when no square is
            // found, rather than null.
            PestControlTrapPlacement result = new PestControlTrapPlacement();
            // One stopwatch is shared with ScanTile and the grid build, so the 3 ms budget covers
            // all nested work. It is restarted at every budget yield.
            Stopwatch frame = Stopwatch.StartNew();

            // Without a generated dungeon, the empty placement is reported immediately.
            Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            if (dungeon?.AllTiles == null || dungeon.AllTiles.Count == 0)
            {
                ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts.PestControl] Placement probe ran with no generated dungeon.");
                onComplete?.Invoke(result);
                yield break;
            }

            List<Vector3> entrances = InteriorAnchorService.GetInteriorEntrancePositions();
            // Entrance lookup may return null, which is recorded as zero entrances.
            result.EntranceCount = entrances != null ? entrances.Count : 0;

            List<TileCandidate> candidates = new List<TileCandidate>(dungeon.AllTiles.Count);
            for (int tileIndex = 0; tileIndex < dungeon.AllTiles.Count; tileIndex++)
            {
                // The budget is checked before each tile. Only the budgeted mode ever yields here.
                if (budgeted && frame.Elapsed.TotalMilliseconds >= FrameBudgetMilliseconds)
                {
                    frame.Restart();
                    yield return null;
                }

                Tile tile = dungeon.AllTiles[tileIndex];
                if (tile == null || InteriorPlacementService.IsTileExcludedFromPlacement(tile))
                {
                    continue;
                }

                // Cheap bounds test before the area query: a tile 2.5 m wide is dropped however
                // long it is.
                Bounds bounds = tile.Bounds;
                if (Mathf.Min(bounds.size.x, bounds.size.z) < MinFootprintMeters)
                {
                    continue;
                }

                float area = InteriorAnchorService.GetTileArea(tile);
                if (area < MinTileAreaSquareMeters)
                {
                    continue;
                }

                // Tiles that can only be reached by lift are excluded from the trap search.
                if (!InteriorAnchorService.IsTileReachableWithoutLift(tile, entrances))
                {
                    continue;
                }

                candidates.Add(new TileCandidate(
                    tile,
                    InteriorAnchorService.EstimateTileEntrancePathDistance(tile, entrances),
                    area,
                    TileRoomClassifierRuntime.IsRoom(tile, true)));
            }

            // If any candidate is a room, every transit tile is dropped. For example, 5 candidates
            // with 2 rooms leave 2. With no rooms, all candidates are kept and a warning notes it.
            bool anyRoom = false;
            for (int c = 0; c < candidates.Count && !anyRoom; c++)
            {
                anyRoom = candidates[c].IsRoom;
            }

            if (anyRoom)
            {
                candidates.RemoveAll(candidate => !candidate.IsRoom);
            }
            else if (candidates.Count > 0)
            {
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.PestControl] No room tile in this interior; the trap probe will consider {candidates.Count} transit tile(s).");
            }

            // Each scan candidate carries its index c as Key. After OrderForScan reorders the
            // list, candidates[Key] maps a rank back to its tile.
            List<PestControlScanCandidate> scanCandidates = new List<PestControlScanCandidate>(candidates.Count);
            for (int c = 0; c < candidates.Count; c++)
            {
                TileCandidate candidate = candidates[c];
                scanCandidates.Add(new PestControlScanCandidate(
                    candidate.Tile != null ? candidate.Tile.name : string.Empty,
                    candidate.AreaSquareMeters,
                    candidate.EntranceDistance,
                    c));
            }

            PestControlPlacementMath.OrderForScan(scanCandidates);

            // Counted after room filtering, so this reflects the tiles actually eligible for
            // scanning.
            result.TilesConsidered = candidates.Count;

            // fullSquares holds every scanned tile, and bestSquares holds only those meeting the
            // minimum. fallbackScan keeps the largest square seen; ties keep the earlier-ranked
            // tile because the comparison is strict.
            List<TileScan> fullSquares = new List<TileScan>(candidates.Count);
            List<TileScan> bestSquares = new List<TileScan>(candidates.Count);
            TileScan fallbackScan = null;
            for (int rank = 0; rank < scanCandidates.Count; rank++)
            {
                if (result.TilesScanned >= MaxTilesScanned)
                {
                    // Safety valve on pathological interiors.
                    break;
                }

                TileCandidate candidate = candidates[scanCandidates[rank].Key];
                TileScan scan = new TileScan();
                // Each tile scan can itself span frames while its clearance grid is built.
                IEnumerator scanning = ScanTile(candidate, budgeted, frame, scan);
                while (scanning.MoveNext())
                {
                    yield return scanning.Current;
                }

                fullSquares.Add(scan);
                result.TilesScanned++;
                result.CellsSampled += scan.CellsSampled;
                result.CellsClear += scan.CellsClear;
                result.Rejections.Accumulate(scan.Rejections);

                // ScoreTile must run before MeetsMinimum, because it is what fills scan.Fit.
                ScoreTile(scan);

                if (fallbackScan == null || scan.SquareCells > fallbackScan.SquareCells)
                {
                    fallbackScan = scan;
                }

                if (PestControlPlacementMath.MeetsMinimum(scan.Fit.SquareSideMeters))
                {
                    bestSquares.Add(scan);
                }
            }

            if (bestSquares.Count > 0)
            {
                List<PestControlTileFit> winnerFits = new List<PestControlTileFit>(bestSquares.Count);
                for (int c = 0; c < bestSquares.Count; c++)
                {
                    winnerFits.Add(bestSquares[c].Fit);
                }

                // The chosen scan is taken by index before sorting, because the sort reorders
                // bestSquares and the index refers to the original order. A negative index falls
                // through to the fallback path.
                int winnerIndex = PestControlPlacementMath.SelectWinner(winnerFits);
                if (winnerIndex >= 0)
                {
                    TileScan chosen = bestSquares[winnerIndex];
                    // Sorting here only affects the score board and the order of rankedSites, not
                    // which site wins.
                    bestSquares.Sort(CompareByScoreDescending);
                    BuildScoreBoard(result, bestSquares);

                    if (rankedSites != null)
                    {
                        rankedSites.Clear();
                        rankedSites.Add(chosen);
                        for (int r = 0; r < bestSquares.Count; r++)
                        {
                            if (!ReferenceEquals(bestSquares[r], chosen))
                            {
                                rankedSites.Add(bestSquares[r]);
                            }
                        }
                    }

                    // Winner path. It marks the placement as meeting the minimum and reserves only
                    // if the caller asked.
                    Apply(result, chosen, meetsMinimum: true);
                    if (reserveOnSuccess)
                    {
                        TryReservePlacement(result);
                    }

                    if (rankedSites == null)
                    {
                        LogResult(result);
                    }
                    onComplete?.Invoke(result);
                    yield break;
                }
            }

            // Reached when no tile met the minimum, or SelectWinner declined. A best-effort site
            // requires at least one clear cell somewhere; otherwise the placement stays empty.
            // rankedSites is not filled on this path.
            if (fallbackScan != null && fallbackScan.SquareCells > 0)
            {
                fullSquares.Sort(CompareByScoreDescending);
                BuildScoreBoard(result, fullSquares);
                TileScan bestEffort = fallbackScan;
                // After sorting, the first scan with any square is chosen. fallbackScan has a
                // square, so the loop always finds one, and it is the best-scoring scan rather
                // than the largest.
                for (int r = 0; r < fullSquares.Count; r++)
                {
                    if (fullSquares[r].SquareCells > 0)
                    {
                        bestEffort = fullSquares[r];
                        break;
                    }
                }

                Apply(result, bestEffort, meetsMinimum: false);
                if (reserveOnSuccess)
                {
                    TryReservePlacement(result);
                }
            }

            // This final callback also covers the case where every scan came up empty, in which
            // case HasResult is false.
            if (rankedSites == null)
            {
                LogResult(result);
            }
            onComplete?.Invoke(result);
        }

        /// <summary>
        /// Higher total first. Equal totals fall back to ordinal tile name order, with a null tile
        /// treated as an empty name, so ranking is deterministic across runs.
        /// </summary>
        private static int CompareByScoreDescending(TileScan a, TileScan b)
        {
            int byScore = b.Score.Total.CompareTo(a.Score.Total);
            if (byScore != 0)
            {
                return byScore;
            }

            return string.CompareOrdinal(a.Tile != null ? a.Tile.name : string.Empty, b.Tile != null ? b.Tile.name : string.Empty);
        }

        /// <summary>
        /// Takes only the first three ranked scans and skips any without a square, so the board can
        /// hold fewer than three lines.
        /// </summary>
        private static void BuildScoreBoard(PestControlTrapPlacement result, List<TileScan> ranked)
        {
            result.ScoreBoard.Clear();
            int count = Mathf.Min(ScoreBoardDepth, ranked.Count);
            for (int i = 0; i < count; i++)
            {
                TileScan scan = ranked[i];
                if (scan.SquareCells <= 0)
                {
                    continue;
                }

                result.ScoreBoard.Add(scan.Score.Describe(scan.Tile != null ? scan.Tile.name : "<null>"));
            }
        }

        /// <summary>
        /// Converts a scan into a fit and a score. The claim distance is the distance to the
        /// nearest existing reservation centre, or infinity without a square. The fit side is
        /// uncapped, but the score side is capped: 14 cells give a 7 m fit and a 6 m score side.
        /// The total is computed from the uncapped fit.
        /// </summary>
        private static void ScoreTile(TileScan scan)
        {
            float claimDistance = scan.SquareCells > 0
                ? FixtureReservationRegistry.GetNearestReservationCenterDistance(scan.SquareCenter)
                : float.PositiveInfinity;
            PestControlTileFit fit = new PestControlTileFit(
                scan.Tile != null ? scan.Tile.name : string.Empty,
                scan.SquareCells * CellSizeMeters,
                scan.BorderClearFraction,
                scan.PlugsOppositeWalls,
                scan.MedianCeiling,
                scan.ClearFraction,
                scan.AspectRatio,
                scan.EntranceDistance,
                claimDistance);

            scan.Fit = fit;
            scan.Score = new PestControlTileScore
            {
                SquareSideMeters = Mathf.Min(fit.SquareSideMeters, MaxFootprintMeters),
                BorderClearFraction = fit.BorderClearFraction,
                PlugsOppositeWalls = fit.PlugsOppositeWalls,
                MedianCeilingMeters = fit.MedianCeilingMeters,
                ClearFraction = fit.ClearFraction,
                AspectRatio = fit.AspectRatio,
                EntranceDistance = fit.EntranceDistanceMeters,
                Total = PestControlPlacementMath.Total(fit)
            };
        }

        /// <summary>
        /// Copies a scan onto the placement and sets it as having a result. The footprint is capped
        /// at 6 m, so 10 cells give 5 m and 16 cells give 6 m rather than 8 m. Clearance uses the
        /// square's lowest ceiling. Lever, lamp and reservation fields are left untouched, so
        /// callers reset them where needed.
        /// </summary>
        private static void Apply(PestControlTrapPlacement result, TileScan scan, bool meetsMinimum)
        {
            result.HasResult = true;
            result.Tile = scan.Tile;
            result.TileName = scan.Tile != null ? scan.Tile.name : "<null>";
            result.Center = scan.SquareCenter;
            result.Yaw = scan.Yaw;
            result.FootprintMeters = Mathf.Min(scan.SquareCells * CellSizeMeters, MaxFootprintMeters);
            result.EntrancePathDistance = scan.EntranceDistance;
            result.NearestClaimMeters = scan.SquareCells > 0
                ? FixtureReservationRegistry.GetNearestReservationCenterDistance(scan.SquareCenter)
                : float.PositiveInfinity;
            result.MeetsMinimumFootprint = meetsMinimum;
            result.IsBestEffort = !meetsMinimum;
            result.Cells = scan.Cells;
            result.CeilingClearanceMeters = scan.MinCeiling;
            result.MedianCeilingMeters = scan.MedianCeiling;
            result.Score = scan.Score.Total;
        }

        /// <summary>
        /// NaN, infinite or negative distances print as none; infinity is what an empty square
        /// produces.
        /// </summary>
        private static string FormatNearestClaim(float meters)
        {
            return !float.IsNaN(meters) && !float.IsInfinity(meters) && meters >= 0f
                ? meters.ToString("0.0", CultureInfo.InvariantCulture) + "m"
                : "none";
        }

        /// <summary>
        /// Mutable per-tile result filled by ScanTile and completed by ScoreTile. The ceilings
        /// default to 4.33 m, so an unmeasured square never reports a lower clearance.
        /// </summary>
        private sealed class TileScan
        {
            internal Tile Tile;
            internal float EntranceDistance;
            internal float AspectRatio = 1f;
            internal float Yaw;
            internal float DominantFloorY;
            internal int SquareCells;
            internal Vector3 SquareCenter;
            internal int CellsSampled;
            internal int CellsClear;
            internal float ClearFraction;
            internal float MinCeiling = MinCeilingMeters;
            internal float MedianCeiling = MinCeilingMeters;
            internal float BorderClearFraction;
            internal bool PlugsOppositeWalls;
            internal List<PestControlCellSample> Cells = new List<PestControlCellSample>();
            internal PestControlTileScore Score;
            internal PestControlTileFit Fit;
            internal PestControlRejectionTally Rejections;
        }

        /// <summary>
        /// Builds the tile's clearance grid, which may take several frames, and converts its cell
        /// states into rejections. It then repeatedly takes the largest clear square and stamps
        /// cells that clash with existing reservations as Reserved, until a square with no conflict
        /// is found or the attempts run out. Finally it tallies the cells and measures the ceiling
        /// and border of the accepted square.
        /// </summary>
        private static IEnumerator ScanTile(
            TileCandidate candidate,
            bool budgeted,
            Stopwatch frame,
            TileScan scan)
        {
            Tile tile = candidate.Tile;

            Bounds tileBounds = tile.Bounds;
            scan.Tile = tile;
            scan.EntranceDistance = candidate.EntranceDistance;
            Vector3 boundsSize = tileBounds.size;
            // Both spans are floored at 0.01 m so the ratio cannot divide by zero. A 12 x 4 m tile
            // gives an aspect ratio of 3.
            float minTileSpan = Mathf.Max(0.01f, Mathf.Min(boundsSize.x, boundsSize.z));
            float maxTileSpan = Mathf.Max(0.01f, Mathf.Max(boundsSize.x, boundsSize.z));
            scan.AspectRatio = maxTileSpan / minTileSpan;

            TileClearanceGrid tileGrid = new TileClearanceGrid();
            IEnumerator build = TileClearanceGrid.Build(tile, GridSettings, budgeted, frame, tileGrid);
            while (build.MoveNext())
            {
                yield return build.Current;
            }

            scan.Yaw = tileGrid.Yaw;

            // With no cells or no dominant floor plane, the scan ends with no square and an empty
            // cell list. The tile still counts as scanned.
            if (tileGrid.CellCount <= 0 || !tileGrid.HasFloorPlane)
            {
                yield break;
            }

            Quaternion tileRotation = tileGrid.TileRotation;
            Vector3 right = tileGrid.Right;
            Vector3 forward = tileGrid.Forward;
            Vector3 pivot = tileGrid.Pivot;
            int cellsX = tileGrid.CellsX;
            int cellsZ = tileGrid.CellsZ;
            int cellCount = tileGrid.CellCount;
            Vector3[] floorPoints = tileGrid.FloorPoints;
            float[] ceilings = tileGrid.Ceilings;
            float squareFloorY = tileGrid.DominantFloorY;

            scan.DominantFloorY = squareFloorY;

            // This array is the single mutable cell model. Burning writes Reserved into it, so
            // each later search sees earlier exclusions.
            PestControlCellRejection[] rejections = new PestControlCellRejection[cellCount];
            for (int i = 0; i < cellCount; i++)
            {
                rejections[i] = ToRejection(tileGrid.States[i]);
            }

            scan.CellsSampled = cellCount;

            // Reused by every search. After the loop it also marks chosen-square cells with -1,
            // which no search value can equal.
            int[] dpBuffer = new int[cellCount];
            int bestSide = 0;
            int bestEndI = 0;
            int bestEndJ = 0;
            bool attemptLimitHit = false;
            // The loop leaves with the flag set in two cases: no clear cell remains (side 0), or
            // BurnReservedCells reports no conflict, which accepts the square. If all seven
            // attempts found conflicts, the flag stays false and the side is reset to 0, so the
            // tile yields no square.
            for (int attempt = 0; attempt <= MaxReservationRetries; attempt++)
            {
                FindLargestSquare(rejections, dpBuffer, cellsX, cellsZ, out bestSide, out bestEndI, out bestEndJ);
                if (bestSide == 0)
                {
                    attemptLimitHit = true;
                    break;
                }

                // Recovers the origin from the bottom-right end. An end of (9,7) with side 4 gives
                // origin (6,4), and the centre is pivot + right*4 m + forward*3 m, with Y then
                // replaced by the dominant floor height.
                int originIRetained = bestEndI - bestSide + 1;
                int originJRetained = bestEndJ - bestSide + 1;
                Vector3 squareCenter = pivot
                    + right * ((originIRetained + bestSide * 0.5f) * CellSizeMeters)
                    + forward * ((originJRetained + bestSide * 0.5f) * CellSizeMeters);
                squareCenter = new Vector3(squareCenter.x, squareFloorY, squareCenter.z);

                if (!BurnReservedCells(
                        rejections,
                        floorPoints,
                        cellsX,
                        tileRotation,
                        squareFloorY,
                        bestSide,
                        originIRetained,
                        originJRetained,
                        squareCenter))
                {
                    attemptLimitHit = true;
                    break;
                }
            }

            // Every attempt hit a reservation, so the last square found is discarded.
            if (!attemptLimitHit)
            {
                bestSide = 0;
            }

            // Tally pass. Assessable cells exclude those outside the tile, and every non-clear
            // cell, including Reserved, is counted by reason. For example, 60 clear out of 80
            // assessable gives a ClearFraction of 0.75.
            scan.Cells = new List<PestControlCellSample>(cellCount);
            int assessable = 0;
            for (int i = 0; i < cellCount; i++)
            {
                if (rejections[i] != PestControlCellRejection.OutsideTile)
                {
                    assessable++;
                }

                if (rejections[i] == PestControlCellRejection.Clear)
                {
                    scan.CellsClear++;
                }
                else
                {
                    scan.Rejections.Add(rejections[i]);
                }
            }

            scan.ClearFraction = assessable > 0 ? (float)scan.CellsClear / assessable : 0f;
            scan.SquareCells = bestSide;
            // The end indices still describe the accepted square, because the loop breaks right
            // after the search that found it.
            if (bestSide > 0)
            {
                int originI = bestEndI - bestSide + 1;
                int originJ = bestEndJ - bestSide + 1;
                Vector3 squareCenter = pivot
                    + right * ((originI + bestSide * 0.5f) * CellSizeMeters)
                    + forward * ((originJ + bestSide * 0.5f) * CellSizeMeters);
                scan.SquareCenter = new Vector3(squareCenter.x, squareFloorY, squareCenter.z);

                MeasureSquareCeiling(ceilings, rejections, cellsX, bestSide, originI, originJ, scan);
                MeasureSquareBorder(rejections, cellsX, cellsZ, bestSide, originI, originJ, scan);

                // Marks the square so each cell sample can report InChosenSquare.
                for (int j = originJ; j <= bestEndJ; j++)
                {
                    for (int i = originI; i <= bestEndI; i++)
                    {
                        dpBuffer[j * cellsX + i] = -1;
                    }
                }
            }

            for (int i = 0; i < cellCount; i++)
            {
                scan.Cells.Add(new PestControlCellSample
                {
                    Center = floorPoints[i],
                    Rejection = rejections[i],
                    InChosenSquare = dpBuffer[i] == -1,
                    CeilingHeight = ceilings[i]
                });
            }
        }

        /// <summary>
        /// Collects the ceilings of the clear cells in the square. The minimum becomes the
        /// clearance and the upper median becomes the median; with 36 values that is index 18, the
        /// 19th smallest. With nothing measured, both fall back to 4.33 m.
        /// </summary>
        private static void MeasureSquareCeiling(
            float[] ceilings,
            PestControlCellRejection[] rejections,
            int cellsX,
            int side,
            int originI,
            int originJ,
            TileScan scan)
        {
            List<float> measured = new List<float>(side * side);
            float minimum = float.MaxValue;
            for (int j = originJ; j < originJ + side; j++)
            {
                for (int i = originI; i < originI + side; i++)
                {
                    int index = j * cellsX + i;
                    if (rejections[index] != PestControlCellRejection.Clear)
                    {
                        continue;
                    }

                    float ceiling = ceilings[index];
                    measured.Add(ceiling);
                    if (ceiling < minimum)
                    {
                        minimum = ceiling;
                    }
                }
            }

            if (measured.Count == 0)
            {
                scan.MinCeiling = MinCeilingMeters;
                scan.MedianCeiling = MinCeilingMeters;
                return;
            }

            measured.Sort();
            scan.MinCeiling = minimum;
            scan.MedianCeiling = measured[measured.Count / 2];
        }

        /// <summary>
        /// Walks the ring of cells just outside each edge of the square, side cells per edge with
        /// corners excluded. Probes beyond the grid count toward the total but never as clear.
        /// PlugsOppositeWalls is true when both j-edges or both i-edges are blocked, meaning the
        /// square is wedged between opposite obstructions.
        /// </summary>
        private static void MeasureSquareBorder(
            PestControlCellRejection[] rejections,
            int cellsX,
            int cellsZ,
            int side,
            int originI,
            int originJ,
            TileScan scan)
        {
            int total = 0;
            int clear = 0;

            // Per-side (clear, total) accumulators, indexed 0=j-1,1=j+side,2=i-1,3=i+side.
            int[] sideClear = new int[4];
            int[] sideTotal = new int[4];

            for (int k = 0; k < side; k++)
            {
                AccumulateBorderCell(rejections, cellsX, cellsZ, originI + k, originJ - 1, 0, sideClear, sideTotal, ref total, ref clear);
                AccumulateBorderCell(rejections, cellsX, cellsZ, originI + k, originJ + side, 1, sideClear, sideTotal, ref total, ref clear);
                AccumulateBorderCell(rejections, cellsX, cellsZ, originI - 1, originJ + k, 2, sideClear, sideTotal, ref total, ref clear);
                AccumulateBorderCell(rejections, cellsX, cellsZ, originI + side, originJ + k, 3, sideClear, sideTotal, ref total, ref clear);
            }

            scan.BorderClearFraction = total > 0 ? (float)clear / total : 0f;
            scan.PlugsOppositeWalls =
                (IsSideBlocked(sideClear, sideTotal, 0) && IsSideBlocked(sideClear, sideTotal, 1)) ||
                (IsSideBlocked(sideClear, sideTotal, 2) && IsSideBlocked(sideClear, sideTotal, 3));
        }

        /// <summary>
        /// Every probe is counted in the totals before any bounds or state check, so out-of-grid
        /// and non-clear neighbours both lower the clear fraction.
        /// </summary>
        private static void AccumulateBorderCell(
            PestControlCellRejection[] rejections,
            int cellsX,
            int cellsZ,
            int i,
            int j,
            int sideIndex,
            int[] sideClear,
            int[] sideTotal,
            ref int total,
            ref int clear)
        {
            total++;
            sideTotal[sideIndex]++;

            if (i < 0 || j < 0 || i >= cellsX || j >= cellsZ)
            {
                return;
            }

            if (rejections[j * cellsX + i] != PestControlCellRejection.Clear)
            {
                return;
            }

            clear++;
            sideClear[sideIndex]++;
        }

        /// <summary>
        /// A side with no probes counts as blocked. Otherwise, 0 of 6 clear is blocked (fraction
        /// 1.0), while 2 of 6 clear is not (fraction 0.67).
        /// </summary>
        private static bool IsSideBlocked(int[] sideClear, int[] sideTotal, int index)
        {
            if (sideTotal[index] <= 0)
            {
                return true;
            }

            float clearFraction = (float)sideClear[index] / sideTotal[index];
            return 1f - clearFraction >= PlugBlockedFraction;
        }

        /// <summary>
        /// Standard largest-square dynamic program. dp holds the side of the largest all-clear
        /// square whose bottom-right corner is that cell, and cells in row or column 0 hold 1.
        /// Every entry is rewritten, so the buffer needs no clearing. Ties keep the first square in
        /// j-then-i order.
        /// </summary>
        private static void FindLargestSquare(
            PestControlCellRejection[] rejections,
            int[] dp,
            int cellsX,
            int cellsZ,
            out int bestSide,
            out int bestEndI,
            out int bestEndJ)
        {
            bestSide = 0;
            bestEndI = 0;
            bestEndJ = 0;

            // Burned cells are stamped on `rejections` directly, so the search
            // only has one place to look.
            for (int j = 0; j < cellsZ; j++)
            {
                for (int i = 0; i < cellsX; i++)
                {
                    int index = j * cellsX + i;
                    if (rejections[index] != PestControlCellRejection.Clear)
                    {
                        dp[index] = 0;
                        continue;
                    }

                    if (i == 0 || j == 0)
                    {
                        dp[index] = 1;
                    }
                    else
                    {
                        int left = dp[j * cellsX + (i - 1)];
                        int up = dp[(j - 1) * cellsX + i];
                        int upLeft = dp[(j - 1) * cellsX + (i - 1)];
                        // A square can only grow one beyond its weakest neighbour. For example,
                        // left 2, up 3 and up-left 2 give 3.
                        dp[index] = Mathf.Min(Mathf.Min(left, up), upLeft) + 1;
                    }

                    if (dp[index] > bestSide)
                    {
                        bestSide = dp[index];
                        bestEndI = i;
                        bestEndJ = j;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when the square, at its side capped to 6 m, overlaps no reservation, which
        /// accepts it. Otherwise it returns true after stamping Reserved on every clear cell whose
        /// own 0.5 m footprint conflicts; if none does, it stamps the whole square. Either way the
        /// next search must find a different square. Squares wider than 12 cells are checked with
        /// the capped 6 m footprint at their centre.
        /// </summary>
        private static bool BurnReservedCells(
            PestControlCellRejection[] rejections,
            Vector3[] floorPoints,
            int cellsX,
            Quaternion tileRotation,
            float dominantFloorY,
            int side,
            int originI,
            int originJ,
            Vector3 squareCenter)
        {
            FixtureFootprint broadFootprint = CreateTrapFootprint(
                Mathf.Min(side * CellSizeMeters, MaxFootprintMeters));
            FixtureReservationConflict conflict;
            if (!FixtureReservationRegistry.TryGetConflict(broadFootprint, squareCenter, tileRotation, out conflict))
            {
                return false;
            }

            FixtureFootprint cellFootprint = CreateTrapFootprint(CellSizeMeters);
            bool burned = false;
            for (int j = originJ; j < originJ + side; j++)
            {
                for (int i = originI; i < originI + side; i++)
                {
                    int index = j * cellsX + i;
                    if (rejections[index] != PestControlCellRejection.Clear)
                    {
                        continue;
                    }

                    // Cells are tested at the dominant floor height, the same height used for the
                    // square's centre, rather than at each cell's own floor.
                    Vector3 floorPoint = new Vector3(floorPoints[index].x, dominantFloorY, floorPoints[index].z);
                    FixtureReservationConflict cellConflict;
                    if (FixtureReservationRegistry.TryGetConflict(cellFootprint, floorPoint, tileRotation, out cellConflict))
                    {
                        rejections[index] = PestControlCellRejection.Reserved;
                        burned = true;
                    }
                }
            }

            if (burned)
            {
                return true;
            }

            // A conflicting cage volume is never satisfiable by filling its
            // footprint cells in isolation. Burning the whole candidate lets
            // the existing claim-retry loop try a genuinely disjoint square.
            for (int j = originJ; j < originJ + side; j++)
            {
                for (int i = originI; i < originI + side; i++)
                {
                    int index = j * cellsX + i;
                    if (rejections[index] == PestControlCellRejection.Clear)
                    {
                        rejections[index] = PestControlCellRejection.Reserved;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Maps grid states one-to-one. Any state not listed, including the grid's clear state,
        /// becomes Clear.
        /// </summary>
        private static PestControlCellRejection ToRejection(TileClearanceCellState state)
        {
            switch (state)
            {
                case TileClearanceCellState.OutsideTile:
                    return PestControlCellRejection.OutsideTile;
                case TileClearanceCellState.NoFloor:
                    return PestControlCellRejection.NoFloor;
                case TileClearanceCellState.FloorPlane:
                    return PestControlCellRejection.FloorPlane;
                case TileClearanceCellState.Ceiling:
                    return PestControlCellRejection.Ceiling;
                case TileClearanceCellState.Clutter:
                    return PestControlCellRejection.Clutter;
                case TileClearanceCellState.NavMesh:
                    return PestControlCellRejection.NavMesh;
                default:
                    return PestControlCellRejection.Clear;
            }
        }

        /// <summary>
        /// Overlap box over one cell: 0.45 m wide and 2 m tall, centred 1.05 m above the floor, so
        /// it spans from 0.05 to 2.05 m and skips the floor surface. Triggers are ignored, and any
        /// hit other than the given floor collider counts as clutter. It writes into the shared
        /// 16-slot buffer.
        /// </summary>
        private static bool HasClutter(Vector3 floor, Quaternion tileRotation, Collider floorCollider, int mask)
        {
            Vector3 boxCenter = floor + Vector3.up * (ClutterProbeHeightMeters * 0.525f);
            Vector3 halfExtents = new Vector3(
                CellSizeMeters * 0.45f,
                ClutterProbeHeightMeters * 0.5f,
                CellSizeMeters * 0.45f);
            InteriorAnchorService.RecordPhysicsQuery();
            int hitCount = Physics.OverlapBoxNonAlloc(
                boxCenter,
                halfExtents,
                OverlapBuffer,
                tileRotation,
                mask,
                QueryTriggerInteraction.Ignore);

            for (int i = 0; i < hitCount; i++)
            {
                Collider hit = OverlapBuffer[i];
                if (hit == null || ReferenceEquals(hit, floorCollider))
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Shared non-allocating buffer for the clutter overlap queries.
        /// </summary>
        private static readonly Collider[] OverlapBuffer = new Collider[16];

        /// <summary>
        /// Grid thresholds built from the same constants that authored-pose validation uses, so
        /// both paths judge cells alike.
        /// </summary>
        private static readonly TileClearanceGridSettings GridSettings = new TileClearanceGridSettings
        {
            MinCeilingMeters = MinCeilingMeters,
            CeilingProbeMeters = CeilingProbeMeters,
            ClutterProbeHeightMeters = ClutterProbeHeightMeters,
            FloorPlaneToleranceMeters = FloorPlaneToleranceMeters,
            NavSampleRadiusMeters = NavSampleRadiusMeters,
            FrameBudgetMilliseconds = FrameBudgetMilliseconds
        };

        /// <summary>
        /// Per-dungeon cache of authored poses. PrepareAuthoredPoses fills it and
        /// ProductionSiteSource consumes it.
        /// </summary>
        private static readonly PestControlPreparedPoses<Dungeon, List<AuthoredInteriorPlacementPose>> PreparedPoses =
            new PestControlPreparedPoses<Dungeon, List<AuthoredInteriorPlacementPose>>();

        /// <summary>
        /// Logs one line per outcome. A missing result logs a warning with the search counts.
        /// Otherwise cage metrics are derived from the lowest ceiling, and the line states
        /// production validity when a decision is given, or reservation-free validity before
        /// accessories. Score board entries follow as numbered lines.
        /// </summary>
        private static void LogResult(PestControlTrapPlacement result, string decision = null, bool requireReservation = false)
        {
            if (!result.HasResult)
            {
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.PestControl] PEST_PLACEMENT no-result tilesConsidered={result.TilesConsidered} " +
                    $"tilesScanned={result.TilesScanned} cells={result.CellsSampled} rejects[{result.Rejections}] " +
                    $"entrances={result.EntranceCount}" +
                    (decision != null ? " top=none " + decision : string.Empty));
                return;
            }

            PestControlTrapAssembler.DeriveCageMetrics(
                result.CeilingClearanceMeters,
                out float cageHeight,
                out float restBottom,
                out float postHeight);

            string gateSummary = decision != null
                ? "production=" + result.BuildProductionValiditySummary(requireReservation)
                : "pre-accessory=" + result.BuildProductionValiditySummary(false);

            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.PestControl] PEST_PLACEMENT source='{result.PlacementSource}' " +
                $"{gateSummary} tile='{result.TileName}' score={result.Score:0.0} " +
                $"center=({result.Center.x:0.0},{result.Center.y:0.0},{result.Center.z:0.0}) " +
                $"footprint={result.FootprintMeters:0.00}m yaw={result.Yaw:0.0} " +
                $"ceiling=min{result.CeilingClearanceMeters:0.00}m/med{result.MedianCeilingMeters:0.00}m " +
                $"cage={cageHeight:0.00}m rest={restBottom:0.00}m posts={postHeight:0.00}m " +
                $"top={CageTopMeters(cageHeight, restBottom, postHeight):0.00}m " +
                $"entrancePath={result.EntrancePathDistance:0.0}m " +
                $"tilesConsidered={result.TilesConsidered} tilesScanned={result.TilesScanned} " +
                $"cells={result.CellsSampled} clear={result.CellsClear} rejects[{result.Rejections}] " +
                $"entrances={result.EntranceCount} nearestClaim={FormatNearestClaim(result.NearestClaimMeters)} " +
                (result.MeetsMinimumFootprint ? "meets-minimum" : "BEST-EFFORT") +
                (decision != null ? " " + decision : string.Empty));

            if (result.ScoreBoard != null)
            {
                for (int i = 0; i < result.ScoreBoard.Count; i++)
                {
                    ContractsBootstrap.Log?.LogInfo(
                        $"[MoonContracts.PestControl] PEST_PLACEMENT_CAND #{i + 1} {result.ScoreBoard[i]}");
                }
            }
        }

        internal static void ClearPreparedPoses()
        {
            PreparedPoses.Clear();
        }

        /// <summary>
        /// Same lookup chain as RunProbe, and null if any link is missing.
        /// </summary>
        private static Dungeon CurrentDungeon()
        {
            return RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
        }

        /// <summary>
        /// Returns null when the store has no resolved poses for the pest-trap key.
        /// </summary>
        private static List<AuthoredInteriorPlacementPose> ResolveAuthoredPoses()
        {
            return AuthoredInteriorPlacementStore.TryResolvePoses(
                "pest-trap",
                out List<AuthoredInteriorPlacementPose> poses)
                ? poses
                : null;
        }

        /// <summary>
        /// Runs only on the server during a pest-control contract. It resolves and caches authored
        /// poses for the current dungeon and times the work. Any exception empties the cache and is
        /// logged instead of propagating, so a later resolve falls back to resolving poses then.
        /// </summary>
        internal static void PrepareAuthoredPoses()
        {
            if (MoonContractState.GetCurrentContract() != MoonContractType.PestControl || !PestControlContract.IsServerRuntime())
            {
                return;
            }

            try
            {
                long stepStart = MoonContractStepRecorder.Timestamp();
                Dungeon dungeon = CurrentDungeon();
                if (dungeon == null)
                {
                    ContractsBootstrap.Log?.LogWarning("[MoonContracts.Timing] PestControl poses not prepared: no generated dungeon.");
                    return;
                }

                List<AuthoredInteriorPlacementPose> poses = ResolveAuthoredPoses();
                PreparedPoses.Prepare(dungeon, poses);
                ContractsBootstrap.Log?.LogInfo(
                    "[MoonContracts.Timing] PestControl poses prepared on the generation frame in " +
                    $"{MoonContractStepRecorder.ElapsedMilliseconds(stepStart):0.00}ms (poses={poses?.Count ?? 0}).");
            }
            catch (Exception exception)
            {
                PreparedPoses.Clear();
                ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Timing] PestControl poses not prepared: {exception.Message}");
            }
        }

        /// <summary>
        /// Production coroutine. It first waits frame by frame for facility placement readiness,
        /// giving up with a null result if the round is ending. It then builds the site source and
        /// lets PestControlSiteResolver test candidates. On success the selected placement goes to
        /// onComplete; on failure it logs the reasons, leaves the best attempt in LastResult and
        /// reports null.
        /// </summary>
        internal static IEnumerator ResolveProductionBudgeted(
            Action<PestControlTrapPlacement> onComplete,
            bool reserveOnSuccess = true)
        {
            // Passed to the resolver. The failure summary assumes at most this many procedural
            // sites were tried.
            const int maxCandidates = 8;
            SelectionState selection = new SelectionState();
            float readinessStart = Time.realtimeSinceStartup;
            // Starting at 0 lets the policy decide when the first wait log is due. Each logged
            // wait then pushes the next one 5 s further, so a wait logged at 2.0 s schedules the
            // next at 7.0 s.
            float warningAt = 0f;
            bool proceedingDegraded = false;
            HostFacilityPlacementReadiness readiness = AuthoredPlacementRoundReport.HostFacilityPlacementState;
            while (true)
            {
                readiness = AuthoredPlacementRoundReport.HostFacilityPlacementState;
                // Checked on every frame of the wait, so a round that ends while waiting completes
                // with null rather than placing a trap.
                if (StartOfRound.Instance == null ||
                    StartOfRound.Instance.inShipPhase ||
                    StartOfRound.Instance.shipIsLeaving)
                {
                    onComplete?.Invoke(null);
                    yield break;
                }

                float elapsedReadiness = Mathf.Max(0f, Time.realtimeSinceStartup - readinessStart);
                AuthoredPlacementReadinessDisposition disposition =
                    AuthoredPlacementReadinessPolicy.Evaluate(readiness, elapsedReadiness, warningAt);
                if (disposition == AuthoredPlacementReadinessDisposition.Ready)
                {
                    break;
                }

                // After the readiness timeout, placement continues but is flagged degraded.
                // StampReadiness records that flag on every loaded candidate.
                if (disposition == AuthoredPlacementReadinessDisposition.ProceedDegraded)
                {
                    proceedingDegraded = true;
                    ContractsBootstrap.Log?.LogWarning(
                        $"[MoonContracts.PestControl] PEST_READINESS_TIMEOUT elapsed={elapsedReadiness:0.0}s " +
                        $"{readiness.ToDiagnosticString()} recovery=reservation-protected-degraded-placement.");
                    break;
                }

                if (disposition == AuthoredPlacementReadinessDisposition.LogAndWait)
                {
                    ContractsBootstrap.Log?.LogInfo(
                        $"[MoonContracts.PestControl] PEST_READINESS_WAIT elapsed={elapsedReadiness:0.0}s " +
                        $"{readiness.ToDiagnosticString()} timeout={ReadinessTimeoutSeconds:0}s.");
                    warningAt = elapsedReadiness + ReadinessWarningIntervalSeconds;
                }
                // Every disposition other than Ready or ProceedDegraded waits one more frame.
                yield return null;
            }

            string readinessMode = proceedingDegraded ? "degraded-timeout" : "ready";
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.PestControl] PEST_PLACEMENT_BEGIN readinessMode={readinessMode} {readiness.ToDiagnosticString()}.");

            // The source's constructor gathers entrances and takes the prepared poses, and the
            // resolver starts only after the following one-frame yield.
            ProductionSiteSource source = new ProductionSiteSource(readiness, proceedingDegraded);
            yield return null;

            IEnumerator resolve = PestControlSiteResolver.Resolve(
                source,
                maxCandidates,
                reserveOnSuccess,
                (site, fromAuthored, index) =>
                {
                    // The resolver reports the accepted site through this callback. If it never
                    // fires, Selected stays null and the failure branch runs.
                    selection.Selected = site;
                    selection.SelectedFromAuthored = fromAuthored;
                    selection.SelectedIndex = index;
                });
            while (resolve.MoveNext())
            {
                yield return resolve.Current;
            }

            // Failure branch. The reasons come, in priority order, from the count of rejected
            // ranked sites plus the last rejection, then the best attempt's own production
            // reasons, then a no-result token. For example, 11 ranked sites produce
            // "site-candidates-rejected 8/11".
            if (selection.Selected == null)
            {
                PestControlTrapPlacement bestAttempt = source.Procedural;
                int considered = source.RankedCount;
                int scanned = Math.Min(considered, maxCandidates);
                List<string> rejection;
                if (scanned > 0)
                {
                    rejection = new List<string>
                    {
                        $"site-candidates-rejected {scanned}/{considered}",
                        source.LastRejection
                    };
                }
                else if (bestAttempt != null)
                {
                    rejection = bestAttempt.GetProductionRejectionReasons(reserveOnSuccess);
                }
                else
                {
                    rejection = new List<string> { "no-placement-result" };
                }

                string failureReason = rejection.Count > 0 ? string.Join("; ", rejection) : "production-validation-failed";
                // The decision label counts authored and ranked candidates together. An empty
                // placement stands in so the log still prints its counts.
                LogResult(bestAttempt ?? new PestControlTrapPlacement(), source.Site.Decision("none/" + (source.AuthoredCount + considered)), reserveOnSuccess);
                if (bestAttempt != null)
                {
                    bestAttempt.ReservationStatus = "production-rejected " + failureReason;
                }

                string sourceName = bestAttempt != null ? bestAttempt.PlacementSource : "<none>";
                string tileName = bestAttempt != null ? bestAttempt.TileName : "<none>";
                string centerText = bestAttempt != null && bestAttempt.HasResult
                    ? $"({bestAttempt.Center.x:0.00},{bestAttempt.Center.y:0.00},{bestAttempt.Center.z:0.00})"
                    : "<none>";
                string footprintText = bestAttempt != null && bestAttempt.HasResult
                    ? bestAttempt.FootprintMeters.ToString("0.00") + "m"
                    : "<none>";
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.PestControl] PEST_PLACEMENT_REJECTED source='{sourceName}' tile='{tileName}' center={centerText} footprint={footprintText} readiness='{(bestAttempt != null ? bestAttempt.ReadinessStatus : readiness.ToDiagnosticString())}' reasons=[{failureReason}].");
                LastResult = bestAttempt;
                onComplete?.Invoke(null);
                yield break;
            }

            // Builds a 1-based label such as procedural#2/5 for the log.
            string candidateName = selection.SelectedFromAuthored
                ? FormatCandidate("authored", selection.SelectedIndex, source.AuthoredCount)
                : FormatCandidate("procedural", selection.SelectedIndex, source.RankedCount);
            // Procedural sites are relabelled here; authored sites keep the source from their
            // pose.
            if (!selection.SelectedFromAuthored)
            {
                selection.Selected.PlacementSource = "procedural-open-area";
            }

            LastResult = selection.Selected;
            LogResult(selection.Selected, source.Site.Decision(candidateName), reserveOnSuccess);
            LogProductionSelection(selection.Selected);
            onComplete?.Invoke(selection.Selected);
        }

        /// <summary>
        /// Applies an authored pose and proves its 3m footprint on the same
        /// cell model the procedural search uses: inside the tile, floored,
        /// level, tall enough, uncluttered and on the nav mesh.
        /// </summary>
        private static bool TryValidateAuthoredPose(
            AuthoredInteriorPlacementPose pose,
            out PestControlTrapPlacement placement,
            out string failure)
        {
            // The placement is prefilled before any check so a rejection log can show its source,
            // tile and centre. HasResult stays false until every cell passes. Authored sites take
            // the maximum score and the fixed 3 m footprint.
            failure = string.Empty;
            placement = new PestControlTrapPlacement
            {
                PlacementSource = string.IsNullOrWhiteSpace(pose.Source) ? "authored" : pose.Source,
                AuthoredRecord = pose.Record,
                Tile = pose.Tile,
                TileName = pose.Tile != null ? pose.Tile.name : "<null>",
                Center = pose.WorldPosition,
                Yaw = pose.WorldRotation.eulerAngles.y,
                FootprintMeters = MinFootprintMeters,
                Score = float.MaxValue,
                MeetsMinimumFootprint = true,
                IsBestEffort = false
            };

            // A pose without a tile fails before any sampling, leaving CellsSampled at 0.
            if (pose.Tile == null)
            {
                failure = "resolved-tile-null";
                return false;
            }

            // The 3m square sampled on a 0.5m grid, so a seam or step anywhere
            // inside it is caught, not only at the spawn origin.
            const int cellsPerSide = 6;
            // Six 0.5 m cells per side. Offsets (i + 0.5) * 0.5 - 1.5 run from -1.25 to +1.25 m,
            // so each sample is a cell centre of the 3 m square around the pose.
            const float cellSide = MinFootprintMeters / cellsPerSide;
            const float probeReach = 1.5f;
            const float ceilingProbe = CeilingProbeMeters;
            Quaternion rotation = Quaternion.Euler(0f, placement.Yaw, 0f);
            Vector3 right = rotation * Vector3.right;
            Vector3 forward = rotation * Vector3.forward;
            Bounds tileBounds = pose.Tile.Bounds;
            // With no round instance, every layer is queried.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            List<Vector3> floors = new List<Vector3>(cellsPerSide * cellsPerSide);
            List<Collider> floorColliders = new List<Collider>(cellsPerSide * cellsPerSide);
            List<float> ceilings = new List<float>(cellsPerSide * cellsPerSide);
            for (int j = 0; j < cellsPerSide; j++)
            {
                for (int i = 0; i < cellsPerSide; i++)
                {
                    float along = (i + 0.5f) * cellSide - probeReach;
                    float across = (j + 0.5f) * cellSide - probeReach;
                    Vector3 sample = pose.WorldPosition + right * along + forward * across;
                    placement.CellsSampled++;

                    // Only x and z are tested against the tile bounds. The first sample outside
                    // the bounds fails the whole pose, and no further cells are sampled.
                    if (sample.x < tileBounds.min.x || sample.x > tileBounds.max.x ||
                        sample.z < tileBounds.min.z || sample.z > tileBounds.max.z)
                    {
                        placement.Rejections.Add(PestControlCellRejection.OutsideTile);
                        failure = "footprint-outside-tile";
                        return false;
                    }

                    InteriorAnchorService.RecordPhysicsQuery();
                    // The ray starts 5 m above the sample and reaches 12 m, so it finds floors
                    // from 5 m above to 7 m below the pose height.
                    if (!Physics.Raycast(sample + Vector3.up * 5f, Vector3.down, out RaycastHit floorHit, 12f, mask, QueryTriggerInteraction.Ignore))
                    {
                        placement.Rejections.Add(PestControlCellRejection.NoFloor);
                        failure = "missing-floor";
                        return false;
                    }

                    floors.Add(floorHit.point);
                    floorColliders.Add(floorHit.collider);
                }
            }

            // After sorting, the middle height (index 18 of 36) becomes the floor plane, and the
            // centre's Y is snapped to it.
            floors.Sort((a, b) => a.y.CompareTo(b.y));
            float floorPlane = floors[floors.Count / 2].y;
            placement.Center = new Vector3(pose.WorldPosition.x, floorPlane, pose.WorldPosition.z);

            for (int c = 0; c < floors.Count; c++)
            {
                Vector3 floor = floors[c];
                // For example, with the plane at 0.00 m, a cell at 0.30 m fails while one at 0.20
                // m passes.
                if (Mathf.Abs(floor.y - floorPlane) > FloorPlaneToleranceMeters)
                {
                    placement.Rejections.Add(PestControlCellRejection.FloorPlane);
                    failure = "uneven-floor-plane";
                    return false;
                }

                InteriorAnchorService.RecordPhysicsQuery();
                // With no hit within 9 m, the ceiling counts as 9 m. A hit adds back the 0.1 m
                // lift, so a hit at 4.2 m reads 4.3 m and fails the 4.33 m minimum.
                float ceiling = ceilingProbe;
                if (Physics.Raycast(floor + Vector3.up * 0.1f, Vector3.up, out RaycastHit ceilingHit, ceilingProbe, mask, QueryTriggerInteraction.Ignore))
                {
                    ceiling = ceilingHit.distance + 0.1f;
                }

                if (ceiling < MinCeilingMeters)
                {
                    placement.Rejections.Add(PestControlCellRejection.Ceiling);
                    failure = $"ceiling-below-{MinCeilingMeters:0.00}m";
                    return false;
                }

                if (HasClutter(floor, rotation, floorColliders[c], mask))
                {
                    placement.Rejections.Add(PestControlCellRejection.Clutter);
                    failure = "footprint-cluttered";
                    return false;
                }

                // Every floor point must be within 0.5 m of the nav mesh on any area.
                if (!NavMesh.SamplePosition(floor + Vector3.up * 0.1f, out _, NavSampleRadiusMeters, NavMesh.AllAreas))
                {
                    placement.Rejections.Add(PestControlCellRejection.NavMesh);
                    failure = "footprint-off-navmesh";
                    return false;
                }

                ceilings.Add(ceiling);
                placement.CellsClear++;
            }

            // The lowest ceiling becomes the clearance and the upper median becomes the median, as
            // on the procedural path.
            ceilings.Sort();
            placement.CeilingClearanceMeters = ceilings[0];
            placement.MedianCeilingMeters = ceilings[ceilings.Count / 2];
            placement.HasResult = true;
            return true;
        }

        /// <summary>
        /// Resolves the lever pose and up to four ceiling lamps for a placement, then tests all the
        /// resulting volumes against existing reservations. Any failure is also stored in
        /// AccessoryValidationFailure, which is cleared at the start of every call. Lamp positions
        /// are rebuilt each time, so repeated calls do not pile up entries.
        /// </summary>
        private static bool TryFinalizePlacementAccessories(PestControlTrapPlacement placement, out string failure)
        {
            failure = string.Empty;
            if (placement != null) placement.AccessoryValidationFailure = string.Empty;
            if (placement == null || !placement.HasResult)
            {
                failure = "placement-missing";
                if (placement != null) placement.AccessoryValidationFailure = failure;
                return false;
            }

            // Without a room tile, the lever is marked unvalidated so a previous success does not
            // linger.
            if (!TryResolveCageRoom(placement, out Bounds room, out Tile _))
            {
                placement.LeverValidated = false;
                failure = "room-unknown";
                placement.AccessoryValidationFailure = failure;
                return false;
            }

            // Lever results are written straight into the placement's fields, and the room bounds
            // limit where the lever may go.
            placement.LeverValidated = PestControlCageSite.TryResolveLeverPose(
                placement.Center,
                placement.Yaw,
                CageSideMeters(placement),
                ignoreRoot: null,
                out placement.LeverPosition,
                out placement.LeverRotation,
                out _,
                room);
            if (!placement.LeverValidated)
            {
                failure = "lever-floor-unavailable";
                placement.AccessoryValidationFailure = failure;
                return false;
            }

            placement.CeilingLampPositions.Clear();
            Quaternion rotation = Quaternion.Euler(0f, placement.Yaw, 0f);
            Vector3 right = rotation * Vector3.right;
            Vector3 forward = rotation * Vector3.forward;
            // One probe per cage side in the cage's own frame, so a placement ends up with between
            // zero and four lamps.
            Vector3[] axes = { forward, -forward, right, -right };
            StartOfRound startOfRound = StartOfRound.Instance;
            int mask = startOfRound != null ? startOfRound.collidersAndRoomMaskAndDefault : ~0;
            for (int i = 0; i < axes.Length; i++)
            {
                if (TryResolveCeilingLampMount(placement, axes[i], mask, out Vector3 mountPoint))
                {
                    placement.CeilingLampPositions.Add(mountPoint);
                }
            }

            // The conflict index is a position in the request list: 0 is the cage, 1 the lever,
            // and 2 onward the lamps.
            if (FixtureReservationRegistry.TryGetConflict(BuildReservationRequests(placement), out int conflictIndex, out FixtureReservationConflict conflict))
            {
                failure = $"compound-volume-{conflictIndex} {conflict.ToDiagnosticString()}";
                placement.AccessoryValidationFailure = failure;
                return false;
            }

            placement.AccessoryValidationFailure = string.Empty;
            return true;
        }

        /// <summary>
        /// Walks the outset ladder along one axis from the cage edge. With a 4 m footprint the edge
        /// is 2 m, so probes sit 2.95, 2.45, 2.0 and 1.55 m from the centre. The first upward ray
        /// that hits within 9 m with at least 2.2 m of clearance gives the mount point; misses and
        /// low hits move on. It returns false with a zero point when no rung works.
        /// </summary>
        private static bool TryResolveCeilingLampMount(PestControlTrapPlacement placement, Vector3 axis, int mask, out Vector3 mountPoint)
        {
            mountPoint = Vector3.zero;
            float footprintEdge = placement.FootprintMeters * .5f;
            for (int ladderIndex = 0; ladderIndex < CeilingLampOutsetLadderMeters.Length; ladderIndex++)
            {
                float outset = Mathf.Max(0f, footprintEdge + CeilingLampOutsetLadderMeters[ladderIndex]);
                Vector3 probeOrigin = placement.Center + axis * outset;
                InteriorAnchorService.RecordPhysicsQuery();
                if (Physics.Raycast(
                        probeOrigin + Vector3.up * .1f,
                        Vector3.up,
                        out RaycastHit hit,
                        CeilingProbeMeters,
                        mask,
                        QueryTriggerInteraction.Ignore)
                    && hit.distance + .1f >= LampMinimumClearanceMeters)
                {
                    mountPoint = hit.point;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rungs run from furthest outside the cage to just inside it, so outer mounts are
        /// preferred.
        /// </summary>
        private static readonly float[] CeilingLampOutsetLadderMeters =
        {
            .95f, .45f, 0f, -.45f
        };

        /// <summary>
        /// Request order is cage, lever, then one entry per lamp. The cage volume is the footprint
        /// by the ceiling clearance, raised to at least 4.33 m, at the centre and yaw. The lever
        /// uses its own pose and the lamps their mount points. It reads the lever and lamp fields,
        /// so accessories must be resolved first for the requests to mean anything.
        /// </summary>
        private static List<FixtureReservationRequest> BuildReservationRequests(PestControlTrapPlacement placement)
        {
            Quaternion rotation = Quaternion.Euler(0f, placement.Yaw, 0f);
            List<FixtureReservationRequest> requests = new List<FixtureReservationRequest>(2 + CeilingLampOutsetLadderMeters.Length)
            {
                new FixtureReservationRequest(
                    "pest-control-trap:cage",
                    placement.PlacementSource,
                    CreateTrapFootprint(placement.FootprintMeters, placement.CeilingClearanceMeters),
                    placement.Center,
                    rotation),
                new FixtureReservationRequest(
                    "pest-control-trap:lever",
                    placement.PlacementSource,
                    new FixtureFootprint(
                        Vector3.forward,
                        Vector3.back,
                        Vector3.up,
                        new Vector3(PestControlTrapAssembler.LeverReservationSideMeters, PestControlTrapAssembler.LeverReservationHeightMeters, PestControlTrapAssembler.LeverReservationSideMeters),
                        0f,
                        0f,
                        PlugBlockedFraction,
                        1f),
                    placement.LeverPosition,
                    placement.LeverRotation)
            };

            for (int lampIndex = 0; lampIndex < placement.CeilingLampPositions.Count; lampIndex++)
            {
                requests.Add(new FixtureReservationRequest(
                    "pest-control-trap:lamp-" + lampIndex,
                    placement.PlacementSource,
                    new FixtureFootprint(
                        Vector3.forward,
                        Vector3.back,
                        Vector3.up,
                        new Vector3(PestControlTrapAssembler.CeilingLampReservationSideMeters, PestControlTrapAssembler.CeilingLampReservationHeightMeters, PestControlTrapAssembler.CeilingLampReservationSideMeters),
                        0f,
                        -.65f,
                        .2f,
                        .2f),
                    placement.CeilingLampPositions[lampIndex],
                    rotation));
            }

            return requests;
        }

        /// <summary>
        /// The lamp count is shown out of the four probe axes, and the reservation count is 0
        /// unless a group is held.
        /// </summary>
        private static void LogProductionSelection(PestControlTrapPlacement placement)
        {
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.PestControl] Production placement selected source='{placement.PlacementSource}' " +
                $"tile='{placement.TileName}' center=({placement.Center.x:0.00},{placement.Center.y:0.00},{placement.Center.z:0.00}) " +
                $"footprint={placement.FootprintMeters:0.00}m yaw={placement.Yaw:0.0} " +
                $"ceiling={placement.CeilingClearanceMeters:0.00}m readiness='{placement.ReadinessStatus}' " +
                $"lamps={placement.CeilingLampPositions?.Count ?? 0}/{4} " +
                $"compoundReservations={(placement.IsReserved ? placement.ReservationGroup.Count : 0)}.");
        }

        /// <summary>
        /// Null is ignored, because the procedural result may not exist yet.
        /// </summary>
        private static void StampReadiness(PestControlTrapPlacement placement, HostFacilityPlacementReadiness readiness, bool degraded)
        {
            if (placement == null) return;
            placement.UsedDegradedReadiness = degraded;
            placement.ReadinessStatus = (degraded ? "degraded-timeout " : "ready ") + readiness.ToDiagnosticString();
        }

        /// <summary>
        /// Derives the cage volume for the already-resolved site and proves it
        /// clear of blocking geometry.
        /// </summary>
        private static bool TryCheckCageVolume(PestControlTrapPlacement placement, SiteCheckReport site, out string rejection)
        {
            // The top used for the clearance test is derived from the lowest ceiling. It is stored
            // on the report so rejection logs can print it even when the volume check fails.
            PestControlTrapAssembler.DeriveCageMetrics(
                placement.CeilingClearanceMeters,
                out float cageHeight,
                out float restBottom,
                out float postHeight);
            float top = CageTopMeters(cageHeight, restBottom, postHeight);
            site.TopMeters = top;

            if (!PestControlCageSite.IsCageVolumeClear(
                    placement.Center,
                    placement.Yaw,
                    CageSideMeters(placement),
                    top,
                    out Collider blocker))
            {
                site.VolumeToken = "fail(" + DescribeBlocker(blocker) + ")";
                rejection = "cage-volume-blocked";
                return false;
            }

            site.VolumeToken = "pass";
            rejection = string.Empty;
            return true;
        }

        /// <summary>
        /// Selects a lever side for the cage with respect to the nearest
        /// entrance and orients the cage to it. A candidate on which no lever
        /// position can be proven fails.
        /// </summary>
        private static bool TryCheckLeverSide(
            PestControlTrapPlacement placement,
            List<Vector3> entrances,
            SiteCheckReport site,
            out string rejection)
        {
            // Lever selection is tied to the cage's room; without one the candidate fails. The
            // nearest entrance guides which side the lever goes on.
            if (!TryResolveCageRoom(placement, out Bounds room, out Tile cageTile))
            {
                site.LeverToken = "fail(room-unknown)";
                rejection = "room-unknown";
                return false;
            }

            Vector3 entrance = InteriorAnchorService.GetNearestEntrancePoint(entrances, placement.Center);
            float side = CageSideMeters(placement);
            if (!PestControlCageSite.TrySelectLeverYaw(
                    placement.Center,
                    placement.Yaw,
                    side,
                    entrance,
                    out float yaw,
                    out Vector3 leverPosition,
                    out Quaternion leverRotation,
                    out Vector3 standPosition,
                    out int winningSide,
                    out string selectionFailure,
                    room))
            {
                site.LeverToken = "fail(" + selectionFailure + ")";
                rejection = "lever-side-unreachable";
                return false;
            }

            site.LeverToken = $"pass(side={winningSide},yaw={yaw:0.0}," +
                              $"pos=({leverPosition.x:0.0},{leverPosition.y:0.0},{leverPosition.z:0.0})," +
                              $"stand=({standPosition.x:0.0},{standPosition.y:0.0},{standPosition.z:0.0})," +
                              $"leverTile='{DescribeTileUnder(leverPosition)}',cageTile='{cageTile.name}')";

            // The chosen yaw replaces the cage's yaw, so any later accessory finalization or
            // reservation uses the rotated cage.
            placement.Yaw = yaw;
            placement.LeverPosition = leverPosition;
            placement.LeverRotation = leverRotation;
            placement.LeverValidated = true;
            rejection = string.Empty;
            return true;
        }

        /// <summary>
        /// Resolves the cage's room: the placement's own tile when it has one,
        /// otherwise the tile under the cage center. Fails when there is none.
        /// </summary>
        private static bool TryResolveCageRoom(PestControlTrapPlacement placement, out Bounds bounds, out Tile tile)
        {
            // The placement's own tile wins. The raycast fallback is only used when Tile is null.
            tile = placement.Tile != null ? placement.Tile : FindTileUnder(placement.Center);
            bounds = tile != null ? tile.Bounds : default;
            return tile != null;
        }

        /// <summary>
        /// Downward ray against the facility mask. It returns the Tile among the hit collider's
        /// parents, or null if nothing is hit within 1 m below the point or no Tile owns the
        /// collider.
        /// </summary>
        private static Tile FindTileUnder(Vector3 point)
        {
            const float probeReach = FloorTileProbeLengthMeters;
            InteriorAnchorService.RecordPhysicsQuery();
            if (!Physics.Raycast(
                    point + Vector3.up * FloorTileProbeLiftMeters,
                    Vector3.down,
                    out RaycastHit hit,
                    probeReach,
                    PestControlCageSite.FacilityMask,
                    QueryTriggerInteraction.Ignore))
            {
                return null;
            }

            return hit.collider.GetComponentInParent<Tile>();
        }

        private static string DescribeTileUnder(Vector3 point)
        {
            Tile tile = FindTileUnder(point);
            return tile != null ? tile.name : "none";
        }

        private static float CageSideMeters(PestControlTrapPlacement placement)
        {
            // Keeps the cage side between 1.5 m and 6 m, so 0 becomes 1.5 and 7 becomes 6.
            return Mathf.Clamp(placement.FootprintMeters, 1.5f, MaxFootprintMeters);
        }

        /// <summary>
        /// The cage's top edge derived from the trap's own derived metrics.
        /// </summary>
        private static float CageTopMeters(float cageHeight, float restBottom, float postHeight)
        {
            // For example, posts of 3.0 m, rest bottom 0.5 m and cage 3.2 m give max(3.3, 3.7) =
            // 3.7 m.
            return Mathf.Max(postHeight + 0.3f, restBottom + cageHeight);
        }

        private static string DescribeBlocker(Collider blocker)
        {
            if (blocker == null)
            {
                return "unknown";
            }

            // Prefers the layer's name with its number, and falls back to the bare number when the
            // layer is unnamed.
            int layer = blocker.gameObject.layer;
            string layerName = LayerMask.LayerToName(layer);
            Tile ownerTile = blocker.GetComponentInParent<Tile>();
            return $"'{blocker.name}' layer=" + (string.IsNullOrEmpty(layerName) ? layer.ToString() : $"{layerName}({layer})") +
                   $" root='{blocker.transform.root.name}'" +
                   (ownerTile != null ? $" tile='{ownerTile.name}'" : string.Empty);
        }

        private static string FormatCandidate(string source, int index, int count)
        {
            // Indices are 0-based internally, so index 1 of 5 prints as #2/5.
            return $"{source}#{index + 1}/{count}";
        }

        private static void LogSiteReject(string candidate, PestControlTrapPlacement placement, SiteCheckReport site, string reason)
        {
            // Includes the check tokens so the log shows how far the candidate got before its
            // rejection.
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.PestControl] PEST_PLACEMENT_SITE_REJECT candidate={candidate} " +
                $"source='{placement.PlacementSource}' tile='{placement.TileName}' " +
                $"center=({placement.Center.x:0.0},{placement.Center.y:0.0},{placement.Center.z:0.0}) " +
                $"footprint={placement.FootprintMeters:0.00}m yaw={placement.Yaw:0.0} top={site.TopText} " +
                $"volumeCheck={site.VolumeToken} lever={site.LeverToken} reason='{reason}'.");
        }

        /// <summary>
        /// Filled by the resolver's callback. An index of -1 means nothing has been selected.
        /// </summary>
        private sealed class SelectionState
        {
            internal PestControlTrapPlacement Selected;
            internal bool SelectedFromAuthored;
            internal int SelectedIndex = -1;
        }

        /// <summary>
        /// Adapter the resolver drives for the production path. Entrances and authored poses are
        /// fetched once at construction, and procedural sites come from a single budgeted probe.
        /// The shared report is reset at each scan and each load, so its tokens always describe the
        /// current candidate.
        /// </summary>
        private sealed class ProductionSiteSource : IPestControlSiteSource<PestControlTrapPlacement>
        {
            internal readonly SiteCheckReport Site = new SiteCheckReport();
            private readonly List<Vector3> _entrances;
            private readonly List<AuthoredInteriorPlacementPose> _poses;
            private readonly List<TileScan> _ranked = new List<TileScan>();
            private readonly HostFacilityPlacementReadiness _readiness;
            private readonly bool _degradedReadiness;

            internal ProductionSiteSource(HostFacilityPlacementReadiness readiness, bool degradedReadiness)
            {
                _readiness = readiness;
                _degradedReadiness = degradedReadiness;
                using (var step = new MoonContractTimingScope("PestControl.Source.Entrances"))
                {
                    _entrances = InteriorAnchorService.GetInteriorEntrancePositions();
                }

                bool pregenerated;
                using (var step = new MoonContractTimingScope("PestControl.Source.Poses"))
                {
                    // Takes cached poses for the current dungeon when they were prepared, or
                    // resolves them now. pregenerated reports which happened.
                    _poses = PreparedPoses.TakeOrResolve(CurrentDungeon(), ResolveAuthoredPoses, out pregenerated);
                }

                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.PestControl] PEST_POSES source={(pregenerated ? "prepared" : "resolved-now")} count={AuthoredCount}.");
            }

            // Null until ScanRanked's budgeted probe has produced the in-memory
            // ranked list.
            internal PestControlTrapPlacement Procedural { get; private set; }

            internal string LastRejection { get; private set; } = string.Empty;

            public int AuthoredCount => _poses == null ? 0 : _poses.Count;

            /// <summary>
            /// Stays 0 until the probe has delivered a placement, whatever _ranked holds.
            /// </summary>
            public int RankedCount => Procedural == null ? 0 : _ranked.Count;

            /// <summary>
            /// Runs the budgeted probe without reserving and fills _ranked with the probe's chosen
            /// site first. It then stamps readiness on the result.
            /// </summary>
            public IEnumerator ScanRanked()
            {
                Site.Reset();
                IEnumerator probe = RunProbe(
                    budgeted: true,
                    reserveOnSuccess: false,
                    onComplete: result => Procedural = result,
                    rankedSites: _ranked);
                while (probe.MoveNext())
                {
                    yield return probe.Current;
                }

                StampReadiness(Procedural, _readiness, _degradedReadiness);
            }

            /// <summary>
            /// Authored candidates are validated fresh from their pose. Procedural candidates
            /// overwrite the single Procedural placement with ranked site index and clear its
            /// lever, accessory and reservation status, so checks start over. Loading another
            /// procedural index therefore replaces the previous one. Callers must pass an index
            /// within range.
            /// </summary>
            public bool TryLoad(bool authored, int index, out PestControlTrapPlacement site, out string failure)
            {
                Site.Reset();
                if (authored)
                {
                    using (var step = new MoonContractTimingScope("PestControl.Resolve.Pose"))
                    {
                        if (!TryValidateAuthoredPose(_poses[index], out site, out failure))
                        {
                            return false;
                        }
                    }

                    StampReadiness(site, _readiness, _degradedReadiness);
                    return true;
                }

                site = Procedural;
                Apply(site, _ranked[index], true);
                site.LeverValidated = false;
                site.AccessoryValidationFailure = string.Empty;
                site.ReservationStatus = "not-reserved";
                failure = string.Empty;
                return true;
            }

            public bool CheckVolume(PestControlTrapPlacement site, out string failure)
            {
                using (var step = new MoonContractTimingScope("PestControl.Resolve.Volume"))
                {
                    return PestControlTrapPlacer.TryCheckCageVolume(site, Site, out failure);
                }
            }

            public bool CheckLever(PestControlTrapPlacement site, out string failure)
            {
                using (var step = new MoonContractTimingScope("PestControl.Resolve.Lever"))
                {
                    return PestControlTrapPlacer.TryCheckLeverSide(site, _entrances, Site, out failure);
                }
            }

            public bool FinalizeAccessories(PestControlTrapPlacement site, out string failure)
            {
                using (var step = new MoonContractTimingScope("PestControl.Resolve.Accessories"))
                {
                    return PestControlTrapPlacer.TryFinalizePlacementAccessories(site, out failure);
                }
            }

            /// <summary>
            /// A failed reservation reports the placement's status, which TryReservePlacement has
            /// just set.
            /// </summary>
            public bool Reserve(PestControlTrapPlacement site, out string failure)
            {
                bool reserved;
                using (var step = new MoonContractTimingScope("PestControl.Resolve.Reserve"))
                {
                    reserved = PestControlTrapPlacer.TryReservePlacement(site);
                }

                if (reserved)
                {
                    failure = string.Empty;
                    return true;
                }

                failure = "reservation " + site.ReservationStatus;
                return false;
            }

            /// <summary>
            /// Records the latest failure for the summary. Authored poses rejected before the
            /// reservation stage are reported back against their authored record and warned about;
            /// reservation conflicts are not charged to the pose. Every rejection is logged with
            /// the current check tokens.
            /// </summary>
            public void Rejected(
                PestControlTrapPlacement site,
                bool authored,
                int index,
                int count,
                PestControlSiteStage stage,
                string failure)
            {
                LastRejection = failure;

                if (authored && stage != PestControlSiteStage.Reservation)
                {
                    AuthoredInteriorPlacementPose pose = _poses[index];
                    AuthoredPlacementRoundReport.RecordValidationFailed(
                        pose.Record,
                        new[] { failure });
                    ContractsBootstrap.Log?.LogWarning(
                        $"[MoonContracts.PestControl] Authored pest-trap id='{(pose.Record?.objectId ?? "<unknown>")}' rejected: {failure}. Falling back.");
                }

                LogSiteReject(PestControlTrapPlacer.FormatCandidate(authored ? "authored" : "procedural", index, count), site, Site, failure);
            }
        }

        /// <summary>
        /// Per-candidate check tokens reported in the placement logs.
        /// </summary>
        private sealed class SiteCheckReport
        {
            /// <summary>
            /// Marks a check that was not reached for the current candidate.
            /// </summary>
            private const string NotRun = "fail(not-run)";

            internal float TopMeters = float.NaN;
            internal string VolumeToken = NotRun;
            internal string LeverToken = NotRun;

            /// <summary>
            /// Shows none until a volume check has computed the top.
            /// </summary>
            internal string TopText =>
                float.IsNaN(TopMeters) ? "none" : $"{TopMeters:0.00}m";

            /// <summary>
            /// Called at the start of each scan and load so stale tokens from the previous
            /// candidate never appear in its logs.
            /// </summary>
            internal void Reset()
            {
                TopMeters = float.NaN;
                VolumeToken = NotRun;
                LeverToken = NotRun;
            }

            /// <summary>
            /// Decision text appended to placement logs, naming the candidate and its two check
            /// outcomes.
            /// </summary>
            internal string Decision(string candidate)
            {
                return $"candidate={candidate} volumeCheck={VolumeToken} lever={LeverToken}";
            }
        }
    }
}
