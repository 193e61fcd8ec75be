/*
 * Picks a spawn point and facing for the whistleblower deep inside the facility interior, and
 * spreads the search over several calls. AdvanceWhistleblowerCandidateScan walks the interior AI
 * nodes a slice at a time under a 1.5 ms budget. It scores each node by path distance, horizontal
 * distance and tile depth relative to the entrances, and keeps a descending top list through
 * InsertWhistleblowerCandidate. TryGetWhistleblowerSpawnPlacement returns false until that scan
 * completes, then filters the list by the current risk tier's thresholds, snaps the pick to the
 * NavMesh, turns it away from the nearest entrance and caches the result until
 * ResetWhistleblowerPlacementScan clears it. The remaining declarations are shared static state
 * and small helper types for the rest of the class.
 */
using System;
using BepInEx.Configuration;
using DunGen;
using DunGen.Graph;
using HarmonyLib;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using TelviVia.Bootstrap;
using TelviVia.Contracts.BlackoutAudit;
using TelviVia.Facility.Interior;
using TelviVia.Facility.Interior.Placement;
using TelviVia.RoundSetup;
using ZENRIRIXCore.Modules.Quota;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace TelviVia.Contracts._Shared
{
    internal static partial class MoonContractState
    {

        /// <summary>
        /// Holds the facing cached together with _whistleblowerPlacementPosition once
        /// _whistleblowerPlacementResolved is set; ResetWhistleblowerPlacementScan returns it to
        /// identity.
        /// </summary>
        private static Quaternion _whistleblowerPlacementRotation = Quaternion.identity;

        /// <summary>
        /// Returns false while the node scan is still in progress or when it yields nothing usable,
        /// so callers are expected to retry on later calls; each call advances the scan by one time
        /// slice. Once a placement is chosen, later calls return the cached position and rotation
        /// without scanning.
        /// </summary>
        private static bool TryGetWhistleblowerSpawnPlacement(out Vector3 position, out Quaternion rotation)
        {
            if (_whistleblowerPlacementResolved)
            {
                position = _whistleblowerPlacementPosition;
                rotation = _whistleblowerPlacementRotation;
                return true;
            }

            // The outputs are set to neutral values first so they are defined on every false
            // return below.
            position = Vector3.zero;
            rotation = Quaternion.identity;
            if (!AdvanceWhistleblowerCandidateScan(
                out List<WhistleblowerSpawnCandidate> candidates,
                out List<Vector3> entrancePoints))
            {
                return false;
            }
            // An empty candidate list ends this attempt; because the scan buffers were cleared on
            // completion, the next call starts a fresh scan.
            if (candidates.Count == 0)
                return false;

            WhistleblowerBalanceConfig.RiskConfig risk =
                ContractsBootstrap.WhistleblowerBalance.ForRisk(GetCurrentRiskTier());
            // Negative thresholds become zero, depth is limited to 0..1 and the top percent to
            // 0.1..1, so the score share used below is always between 10% and 100% of the best
            // score.
            float minPath = Mathf.Max(0f, risk.MinSpawnPathDistance.Value);
            float minHorizontal = Mathf.Max(0f, risk.MinSpawnHorizontalDistance.Value);
            float minDepth = Mathf.Clamp01(risk.MinSpawnTileDepth.Value);
            float topPercent = Mathf.Clamp(risk.TopSpawnScorePercent.Value, 0.1f, 1f);

            // The first pass requires both the path minimum and the horizontal minimum.
            List<WhistleblowerSpawnCandidate> deepCandidates = candidates
                .Where(candidate => candidate.PathDistance >= minPath
                    && candidate.StraightDistance >= minHorizontal)
                .ToList();

            if (deepCandidates.Count == 0)
            {
                // This relaxed pass admits a candidate if either distance reaches its minimum
                // scaled by BlackoutSurgePlayerBiasChance, or if its tile depth reaches minDepth.
                deepCandidates = candidates
                    .Where(candidate => candidate.PathDistance
                        >= minPath * BlackoutSurgePlayerBiasChance
                        || candidate.StraightDistance
                        >= minHorizontal * BlackoutSurgePlayerBiasChance
                        || candidate.TileDepth >= minDepth)
                    .ToList();
            }
            // When no candidate is deep enough, every scanned candidate stays in play, so the list
            // is never empty below.
            if (deepCandidates.Count == 0)
                deepCandidates = candidates;

            // The scan list is kept in descending score order and Where preserves that order, so
            // index 0 holds the highest score.
            float bestScore = deepCandidates[0].Score;
            // The floor is the larger of minPath and a share of the best score; for example, a
            // best score of 300 with topPercent 0.5 and minPath 40 gives a floor of 150.
            float deepFloor = Mathf.Max(minPath, bestScore * topPercent);
            List<WhistleblowerSpawnCandidate> selected = deepCandidates
                .Where(candidate => candidate.Score >= deepFloor
                    && (candidate.PathDistance >= minPath
                        || candidate.StraightDistance >= minHorizontal
                        || candidate.TileDepth >= minDepth))
                .OrderByDescending(candidate => candidate.Score)
                .ToList();
            // If no candidate clears the floor, the first eight (or fewer) of the filtered list
            // are used, and these are already ordered best-first.
            if (selected.Count == 0)
                selected = deepCandidates.Take(Math.Min(8, deepCandidates.Count)).ToList();

            // The body returns on the first element, so the highest-scoring entry in selected is
            // the one placed.
            foreach (WhistleblowerSpawnCandidate candidateInfo in selected)
            {
                // The point is lifted slightly and snapped to the nearest NavMesh position within
                // 8 units; if sampling finds nothing, the lifted point is used as is.
                Vector3 candidate = candidateInfo.Position + Vector3.up * 0.04f;
                if (NavMesh.SamplePosition(candidate, out NavMeshHit navHit, 8f, NavMesh.AllAreas))
                    candidate = navHit.position;

                position = candidate;
                // The horizontal vector from the nearest entrance to the spawn makes the
                // whistleblower face away from that entrance. With under 0.1 units of separation
                // (squared length 0.01), identity is used instead of normalizing a near-zero
                // vector.
                Vector3 entranceDirection = candidate
                    - InteriorAnchorService.GetNearestEntrancePoint(entrancePoints, candidate);
                entranceDirection.y = 0f;
                rotation = entranceDirection.sqrMagnitude > 0.01f
                    ? Quaternion.LookRotation(entranceDirection.normalized, Vector3.up)
                    : Quaternion.identity;
                // Caching the result here makes later calls return this placement directly.
                _whistleblowerPlacementPosition = position;
                _whistleblowerPlacementRotation = rotation;
                _whistleblowerPlacementResolved = true;
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts] Whistleblower deep spawn selected path={candidateInfo.PathDistance:0.0}, horizontal={candidateInfo.StraightDistance:0.0}, tileDepth={candidateInfo.TileDepth:0.00}, score={candidateInfo.Score:0.0}, candidates={selected.Count}/{candidates.Count}.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears both the partial scan and the cached placement, so the next
        /// TryGetWhistleblowerSpawnPlacement call starts a new scan. Unlike scan completion, this
        /// also drops the stored entrance list.
        /// </summary>
        private static void ResetWhistleblowerPlacementScan()
        {
            _whistleblowerScanNodes = null;
            _whistleblowerScanBest = null;
            _whistleblowerScanEntrances = null;
            _whistleblowerScanTiles = null;
            _whistleblowerScanCursor = 0;
            _whistleblowerPlacementResolved = false;
            _whistleblowerPlacementPosition = Vector3.zero;
            _whistleblowerPlacementRotation = Quaternion.identity;
        }

        /// <summary>
        /// Returns true only after every node has been visited, and then hands back the retained
        /// top candidates. Otherwise it returns false with candidates null and resumes from
        /// _whistleblowerScanCursor on the next call.
        /// </summary>
        private static bool AdvanceWhistleblowerCandidateScan(
            out List<WhistleblowerSpawnCandidate> candidates,
            out List<Vector3> entrancePoints)
        {
            candidates = null;
            // entrancePoints is assigned before any early return, so it carries whatever entrance
            // list the scan already holds.
            entrancePoints = _whistleblowerScanEntrances;
            if (_whistleblowerScanNodes == null)
            {
                // Falls back to a tag search when the round's inside node array is missing, empty
                // or holds only destroyed objects; Unity's null comparison treats destroyed
                // objects as null.
                GameObject[] nodes = RoundManager.Instance?.insideAINodes;
                if (nodes == null || nodes.Length == 0
                    || nodes.All(node => node == null))
                {
                    nodes = GameObject.FindGameObjectsWithTag("AINode");
                }
                if (nodes == null || nodes.Length == 0)
                    return false;

                _whistleblowerScanNodes = nodes;
                // The capacity leaves room for one extra entry because
                // InsertWhistleblowerCandidate inserts before trimming.
                _whistleblowerScanBest = new List<WhistleblowerSpawnCandidate>(
                    WhistleblowerCandidateRetainCount + 1);
                _whistleblowerScanEntrances =
                    InteriorAnchorService.GetInteriorEntrancePositions();
                // The tiles are copied once at scan start so every slice measures against the same
                // tile set.
                _whistleblowerScanTiles = SnapshotBlackoutDungeonTiles();
                _whistleblowerScanCursor = 0;
                entrancePoints = _whistleblowerScanEntrances;
            }

            const double scanBudgetMilliseconds = 1.5d;
            // Converts the 1.5 ms budget into Stopwatch ticks; at a frequency of 10,000,000 ticks
            // per second this is 15,000 ticks.
            long budgetTicks = (long)(scanBudgetMilliseconds
                * (Stopwatch.Frequency / 1000d));
            long scanStarted = Stopwatch.GetTimestamp();
            while (_whistleblowerScanCursor < _whistleblowerScanNodes.Length)
            {
                GameObject node = _whistleblowerScanNodes[_whistleblowerScanCursor++];
                if (node != null)
                {
                    Vector3 nodePosition = node.transform.position;
                    Tile nearestTile = FindNearestTile(nodePosition, _whistleblowerScanTiles);
                    // A node becomes a candidate only if the placement service does not exclude
                    // its nearest tile; when no tile is found, its depth falls back to 0.
                    if (!InteriorPlacementService.IsTileExcludedFromPlacement(nearestTile))
                    {
                        InsertWhistleblowerCandidate(new WhistleblowerSpawnCandidate(
                            node,
                            InteriorAnchorService.ResolveFloorPosition(nodePosition),
                            InteriorAnchorService.EstimateNearestPathDistance(
                                _whistleblowerScanEntrances, nodePosition),
                            InteriorAnchorService.EstimateNearestHorizontalDistance(
                                _whistleblowerScanEntrances, nodePosition),
                            nearestTile != null
                                ? InteriorAnchorService.GetTileDepth(nearestTile)
                                : 0f));
                    }
                }
                // The budget is checked after each node, so every call processes at least one node
                // and the scan always makes progress.
                if (Stopwatch.GetTimestamp() - scanStarted >= budgetTicks)
                    break;
            }
            if (_whistleblowerScanCursor < _whistleblowerScanNodes.Length)
                return false;

            candidates = _whistleblowerScanBest;
            entrancePoints = _whistleblowerScanEntrances;
            // The scan buffers are released on completion, but _whistleblowerScanEntrances is kept
            // because the returned entrancePoints still refers to it.
            _whistleblowerScanNodes = null;
            _whistleblowerScanBest = null;
            _whistleblowerScanTiles = null;
            _whistleblowerScanCursor = 0;
            return true;
        }

        /// <summary>
        /// Keeps _whistleblowerScanBest sorted by descending score and no longer than
        /// WhistleblowerCandidateRetainCount. A full list rejects any candidate that is not
        /// strictly better than its last entry. Otherwise the insert point is found by walking up
        /// from the end, so a new entry lands after existing ones with an equal score. Example with
        /// a limit of 3 and scores 50, 40, 30: a 35 stops at index 2 behind 40, giving 50, 40, 35,
        /// 30, and the trailing 30 is removed.
        /// </summary>
        private static void InsertWhistleblowerCandidate(WhistleblowerSpawnCandidate candidate)
        {
            List<WhistleblowerSpawnCandidate> best = _whistleblowerScanBest;
            if (best.Count >= WhistleblowerCandidateRetainCount
                && candidate.Score <= best[best.Count - 1].Score)
            {
                return;
            }

            int insertIndex = best.Count;
            while (insertIndex > 0 && best[insertIndex - 1].Score < candidate.Score)
                insertIndex--;
            best.Insert(insertIndex, candidate);
            if (best.Count > WhistleblowerCandidateRetainCount)
                best.RemoveAt(best.Count - 1);
        }

        /// <summary>
        /// Returns an empty array rather than null when there is no current dungeon, and drops null
        /// entries from the tile list.
        /// </summary>
        private static Tile[] SnapshotBlackoutDungeonTiles()
        {
            Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            if (dungeon?.AllTiles == null)
                return Array.Empty<Tile>();

            List<Tile> tiles = new List<Tile>(dungeon.AllTiles.Count);
            foreach (Tile tile in dungeon.AllTiles)
            {
                if (tile != null)
                    tiles.Add(tile);
            }

            return tiles.ToArray();
        }

        /// <summary>
        /// Compares the squared distance to the closest point of each tile's bounds, so a position
        /// inside a tile's bounds scores zero. On ties the earlier tile wins, because only a
        /// strictly smaller distance replaces the current best. Returns null when no tiles are
        /// given.
        /// </summary>
        private static Tile FindNearestTile(Vector3 position, Tile[] tiles)
        {
            if (tiles == null || tiles.Length == 0)
                return null;

            Tile nearest = null;
            float bestDistance = float.MaxValue;
            foreach (Tile candidate in tiles)
            {
                if (candidate == null)
                    continue;

                float distance = (candidate.Bounds.ClosestPoint(position) - position).sqrMagnitude;
                if (distance >= bestDistance)
                    continue;

                bestDistance = distance;
                nearest = candidate;
            }

            return nearest;
        }

        private static readonly Dictionary<int, MoonContractType> Assignments =
            new Dictionary<int, MoonContractType>();
        private static readonly Dictionary<int, MoonContractType> LockedAssignments =
            new Dictionary<int, MoonContractType>();
        private static readonly Dictionary<int, MoonContractType> PreviousAssignments =
            new Dictionary<int, MoonContractType>();
        private static int _assignmentCycleKey = int.MinValue;
        private static int _assignmentSeed = int.MinValue;
        private static DateTime _constellationMoonMapWriteTimeUtc = DateTime.MinValue;
        private static readonly Dictionary<ConfigEntry<string>, string> ValidatedContractLists =
            new Dictionary<ConfigEntry<string>, string>();
        private static readonly MoonContractEffectSummarySnapshot AssignmentEffectSummaries =
            new MoonContractEffectSummarySnapshot();
        private static readonly int[] AssignmentSnapshotLevelIndices = new int[1024];
        private static byte[] _assignmentEffectSummaryBuffer =
            new byte[3 + 1024 * 3];
        private static readonly MoonContractNoContractVerdicts HostNoContractVerdicts =
            new MoonContractNoContractVerdicts();
        private static readonly MoonContractNoContractVerdicts SentNoContractVerdicts =
            new MoonContractNoContractVerdicts();
        /// <summary>
        /// BuildAssignmentMessages runs once, during static initialization of the class.
        /// </summary>
        private static readonly ZENRIRIXCore.Modules.Net.NamedMessageRegistration AssignmentMessages =
            BuildAssignmentMessages();

        private static readonly List<BlackoutBreakerSpawnCurveOverride> BlackoutBreakerSpawnCurveOverrides =
            new List<BlackoutBreakerSpawnCurveOverride>();

        private static int _blackoutOriginalIncreasedMapHazardSpawnRateIndex = int.MinValue;
        private static int _blackoutBreakerMapObjectMarkerCount = -1;
        private static int _blackoutBreakerSyncedSourceCount = -1;

        private static readonly BlackoutInitTiming BlackoutInitMeter = new BlackoutInitTiming();

        // Cached delegate for the fallback-planner yield predicate.
        private static readonly Func<bool> BlackoutFallbackPlannerShouldYield =
            ShouldYieldBlackoutFallbackPlanner;

        private static readonly List<BlackoutPoweredFixture> BlackoutPoweredFixtures =
            new List<BlackoutPoweredFixture>();
        private static readonly Dictionary<DungeonFlow, bool> BlackoutFlowScans =
            new Dictionary<DungeonFlow, bool>();
        private static int _blackoutAmbientPulseZoneIndex = -1;

        private static readonly Dictionary<Light, BlackoutNightVisionState>
            BlackoutSuppressedNightVision =
            new Dictionary<Light, BlackoutNightVisionState>();

        /// <summary>
        /// The animator parameter "on" is hashed once so lookups can use the int id instead of the
        /// string.
        /// </summary>
        private static readonly int BlackoutFixturePoweredParameter = Animator.StringToHash("on");

        private static readonly List<int> _blackoutRestoreFlickerZones = new List<int>();

        private static readonly List<BlackoutBreakerZone> BlackoutBreakerZones =
            new List<BlackoutBreakerZone>();
        /// <summary>
        /// Four ascending values, all between 0 and 1.
        /// </summary>
        private static readonly float[] BlackoutSurgePatternEdges =
        {
            0.22f, 0.34f, 0.8f, 0.95f,
        };
        private static float _blackoutUnresolvedSince = -1f;

        /// <summary>
        /// Ordinal comparison makes membership case-sensitive and independent of culture.
        /// </summary>
        private static readonly HashSet<string> _blacksiteDepartedPublished =
            new HashSet<string>(StringComparer.Ordinal);

        private static readonly List<EnemyAI> ContainmentWaveSpawnBuffer =
            new List<EnemyAI>(4);

        private static MoonContractType _lastRuntimeContract = MoonContractType.None;
        private static long _lastRunResetRoundKey = long.MinValue;
        /// <summary>
        /// Tables are cached per combination of config definition, fallback string and the
        /// empty-or-none flag, so the same definition with a different fallback gets its own entry.
        /// </summary>
        private static readonly Dictionary<(ConfigDefinition Definition, string Fallback, bool TreatEmptyAndNoneAsDisabled), ContractEffectTable>
            EffectTables = new Dictionary<(ConfigDefinition, string, bool), ContractEffectTable>();
        private static readonly ContractEffectPlan EmptyRewardPlan =
            ContractEffectPlan.Empty(ContractEffectDirection.Reward);
        private static readonly ContractEffectPlan EmptyPenaltyPlan =
            ContractEffectPlan.Empty(ContractEffectDirection.Penalty);
        /// <summary>
        /// These offers are declared after EmptyRewardPlan and EmptyPenaltyPlan, so static
        /// initialization in textual order has those plans set before the offers wrap them.
        /// </summary>
        private static readonly ContractEffectOffer EmptyRewardOffer =
            ContractEffectOffer.Single(EmptyRewardPlan);
        private static readonly ContractEffectOffer EmptyPenaltyOffer =
            ContractEffectOffer.Single(EmptyPenaltyPlan);
        private static readonly Dictionary<int, ContractEffectRoll> EffectRolls =
            new Dictionary<int, ContractEffectRoll>();
        private static readonly List<int> UnheldEffectRollKeys = new List<int>();
        private static int _landedEffectRollKey = -1;

        private static readonly Dictionary<int, RoundSetupForce<MoonContractType>> ForcedContracts =
            new Dictionary<int, RoundSetupForce<MoonContractType>>();
        private static readonly List<int> ForcedContractKeys = new List<int>();
        private static readonly List<int> EndedOneShotContractIndices = new List<int>();

        private static readonly List<MoonContractObjectiveMarker> CctvObjectiveMarkerBuffer =
            new List<MoonContractObjectiveMarker>(8);
        private static Bounds[] _locateTileBounds = new Bounds[256];
        private static readonly string[] MarkerTimingNames = new string[24];
        private static readonly double[] MarkerTimingMilliseconds = new double[24];
        /// <summary>
        /// Holding the method group in a static field lets one delegate instance be reused for
        /// every recording call.
        /// </summary>
        private static readonly Action<string, long, bool> MarkerTimingRecorder = RecordMarkerTiming;
        private static readonly string[] MechanicsStepNames = new[]
        {
            "TryRegisterAssignmentSnapshotHandler",
            "ContractProgressionNetwork.EnsureNetworkHandlers",
            "TickPendingRoundEndBroadcast",
            "AssignmentSnapshotBroadcast",
            "HandleRuntimeContractTransition",
            "ContractBranch",
        };
        /// <summary>
        /// Sized from MechanicsStepNames so each of its six step names has a matching millisecond
        /// slot.
        /// </summary>
        private static readonly double[] MechanicsStepMilliseconds =
            new double[MechanicsStepNames.Length];
        private static readonly List<EnemyAI> WhistleblowerEnemySweepBuffer = new List<EnemyAI>();
        private static readonly HashSet<int> WhistleblowerScanRejectedEnemies = new HashSet<int>();

        /// <summary>
        /// An immutable record of one scanned AI node: its floor position, its distance measures
        /// and a score fixed at construction.
        /// </summary>
        private readonly struct WhistleblowerSpawnCandidate
        {
            internal WhistleblowerSpawnCandidate(
                GameObject node,
                Vector3 position,
                float pathDistance,
                float straightDistance,
                float tileDepth)
            {
                Node = node;
                Position = position;
                PathDistance = pathDistance;
                StraightDistance = straightDistance;
                TileDepth = tileDepth;
                // Path distance counts fully, horizontal distance at 0.65 and tile depth at 180
                // per unit; for example, path 60, horizontal 40 and depth 0.5 give 60 + 26 + 90 =
                // 176.
                Score = pathDistance + straightDistance * 0.65f + tileDepth * 180f;
            }

            internal GameObject Node { get; }
            internal Vector3 Position { get; }
            internal float PathDistance { get; }
            internal float StraightDistance { get; }
            internal float TileDepth { get; }
            internal float Score { get; }
        }

        /// <summary>
        /// Loads the constellation map and parses the moon and constellation weight settings on
        /// first access, then reuses them for the rest of this object's life.
        /// </summary>
        private sealed class ContractRollInputs
        {
            private Dictionary<string, List<string>> _constellationMap;
            private bool _constellationFileExists;
            private Dictionary<string, Dictionary<MoonContractType, int>> _moonWeights;
            private Dictionary<string, Dictionary<MoonContractType, int>> _constellationWeights;

            internal Dictionary<string, List<string>> ConstellationMoonMap
            {
                get
                {
                    // If LoadConstellationMoonMap returns null, the field stays null and the load
                    // repeats on the next access.
                    return _constellationMap ?? (_constellationMap = LoadConstellationMoonMap(
                        out _constellationFileExists));
                }
            }

            internal bool ConstellationFileExists
            {
                get
                {
                    // ConstellationMoonMap is read first because the existence flag is only filled
                    // in as an out value of that load.
                    _ = ConstellationMoonMap;
                    return _constellationFileExists;
                }
            }

            internal Dictionary<string, Dictionary<MoonContractType, int>> MoonWeights
            {
                get
                {
                    // When the config entry is missing, the null-conditional access passes null to
                    // the parser.
                    return _moonWeights ??
                        (_moonWeights = ContractConfigRules.ParseScopedContractWeights(
                            ContractsBootstrap.ContractMoonWeights?.Value));
                }
            }

            internal Dictionary<string, Dictionary<MoonContractType, int>> ConstellationWeights
            {
                get
                {
                    return _constellationWeights ??
                        (_constellationWeights = ContractConfigRules.ParseScopedContractWeights(
                            ContractsBootstrap.ContractConstellationWeights?.Value));
                }
            }
        }

        private enum BlackoutFixtureBuildResult
        {
            Pending,
            Ready,
            Failed,
        }

        /// <summary>
        /// Pairs an enemy index with its rarity as a small value type.
        /// </summary>
        private struct ContainmentEnemyCandidate
        {
            internal readonly int EnemyIndex;
            internal readonly int Rarity;

            internal ContainmentEnemyCandidate(int enemyIndex, int rarity)
            {
                EnemyIndex = enemyIndex;
                Rarity = rarity;
            }
        }

    }
}
