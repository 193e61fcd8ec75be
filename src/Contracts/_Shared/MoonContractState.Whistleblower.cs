/*
 * Runs the Survey and Whistleblower contract logic and the timing helpers of the shared moon
 * contract state. For Survey, it spawns one beacon item per survey target, either in a grid on the
 * ship floor or at the drop ship. It matches world positions against the targets, marks each
 * target placed once, and publishes progress events. For Whistleblower, the server finds or spawns
 * the contract enemy. The same code strips that enemy from spawn pools and from the spawned
 * enemies while another contract is active, and folds its escape count and neutralized state into
 * static fields that feed the objective lines. The timing helpers store per-step milliseconds in
 * fixed arrays and format them into log lines.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using DunGen;
using TelviVia.Contracts.Survey;
using TelviVia.Contracts.Whistleblower;
using TelviVia.Bootstrap;
using HarmonyLib;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Moons;
using TelviVia.Escalations.BlacksiteRetrieval;
using UnityEngine;

namespace TelviVia.Contracts._Shared
{
    internal static partial class MoonContractState
    {
        /// <summary>
        /// Spawns the survey beacons: one per survey target when targets exist, otherwise the
        /// moon's default count. A null position list places them on the ship floor, parented to
        /// the elevator transform. A non-null list places them at the drop ship, parented to the
        /// props container.
        /// </summary>
        private static void SpawnSurveyDronesAtPositions(IList<Transform> dropshipPositions)
        {
            // The delivered flag is set only after the loop finishes, so a call that returns early
            // without a beacon item can try again later.
            if (_surveyDronesDelivered)
                return;

            if (!SurveyBeaconItemRegistry.TryGet(out Item beaconItem))
            {
                if (LogGate.Once("Contracted.Survey.NoBeaconDelivered"))
                {
                    var moonName = StartOfRound.Instance?.currentLevel?.PlanetName ?? "unknown moon";
                    ContractsBootstrap.Log
                        ?.LogError($"[MoonContracts] No Survey Beacon was delivered on {moonName}; the Survey Beacon item is not registered, so the Survey contract cannot progress this round; check the start-up log for the SurveyBeacon prefab error and reinstall Contracted.");
                }
                // Returns without setting the delivered flag, so every later call checks the
                // registry again.
                return;
            }

            var start = StartOfRound.Instance;
            var ship = start?.elevatorTransform;
            // An empty but non-null list still selects drop ship mode, and every beacon then keeps
            // the fallback row position.
            var useShipFloor = dropshipPositions == null;
            var parent = useShipFloor ? ship : start?.propsContainer;
            // The fallback base point is 38 units ahead of the ship, or the world origin when
            // there is no ship.
            var inboundPosition = ship != null
                ? ship.position + ship.forward * 38f
                : Vector3.zero;
            // Using the target count gives each survey target exactly one beacon.
            var droneCount = _surveyTargets != null && _surveyTargets.Count > 0
                ? _surveyTargets.Count
                : GetSurveyDroneCountForCurrentMoon();
            // Centres the row on the base point; with 3 beacons the offset is 1, so x shifts are
            // -0.8, 0 and +0.8.
            var centerOffset = (droneCount - 1) * 0.5f;
            for (var i = 0; i < droneCount; i++)
            {
                var position = inboundPosition + new Vector3((i - centerOffset) * 0.8f, 0.4f, 0f);
                var rotation = Quaternion.identity;
                if (useShipFloor)
                {
                    // When no floor spot is found, the beacon keeps the fallback row position
                    // computed above.
                    if (TryGetShipFloorSpot(start, beaconItem, i, droneCount, out var shipSpot))
                        position = shipSpot;
                    // Copies only the ship's yaw, so beacons stand upright but face the same way
                    // as the ship.
                    if (ship != null)
                        rotation = Quaternion.Euler(0f, ship.eulerAngles.y, 0f);
                }
                else if (dropshipPositions.Count > 0 && dropshipPositions[i % dropshipPositions.Count] != null)
                {
                    // Positions are reused by index modulo their count, and a small spread
                    // separates beacons sharing a spot; with 4 beacons and 2 spots, beacons 0 and
                    // 2 share spot 0 at x offsets -0.27 and +0.09.
                    position = dropshipPositions[i % dropshipPositions.Count].position + new Vector3((i - centerOffset) * 0.18f, 0f, 0f);
                }

                var drone = UnityEngine.Object.Instantiate(beaconItem.spawnPrefab, position, rotation, parent);
                PrepareSurveyDroneObject(drone, i, beaconItem);

                // Marks ship-floor beacons as already landed, with their fall start and target set
                // to the spawn point in ship-local space, so they rest where they were placed.
                if (useShipFloor && ship != null &&
                    drone.TryGetComponent(out GrabbableObject grab))
                {
                    SetShipBeaconFlags(grab);
                    grab.startFallingPosition = ship.InverseTransformPoint(position);
                    grab.targetFloorPosition = grab.startFallingPosition;
                    grab.fallTime = 1f;
                    grab.hasHitGround = true;
                    grab.reachedFloorTarget = true;
                }

                var networkObject = drone.GetComponent<Unity.Netcode.NetworkObject>();
                // Only unspawned objects are network-spawned; parenting happens after the spawn
                // and keeps the world position.
                if (networkObject != null && !networkObject.IsSpawned)
                {
                    networkObject.Spawn(false);
                    if (parent != null)
                        networkObject.TrySetParent(parent, true);
                }
            }

            _surveyDronesDelivered = true;
            // The info line is logged only for drop ship delivery.
            if (!useShipFloor)
                ContractsBootstrap.Log?.LogInfo("[MoonContracts] Survey beacons delivered at the drop ship.");
        }

        /// <summary>
        /// Places beacon index in a grid of at most ShipBeaconsPerRow columns, centred on the
        /// ship's inner room bounds along the ship's right and forward axes. With a row limit of 3
        /// and count 5, there are 3 columns and 2 rows. Index 4 lands at column 1, row 1: no
        /// sideways shift and half a spacing forward. The spot is then dropped onto the floor by a
        /// raycast.
        /// </summary>
        private static bool TryGetShipFloorSpot(
            StartOfRound start, Item item, int index, int count, out Vector3 position)
        {
            position = default;
            if (start == null || start.shipInnerRoomBounds == null || start.elevatorTransform == null)
                return false;

            var bounds = start.shipInnerRoomBounds.bounds;
            var ship = start.elevatorTransform;
            var columns = Mathf.Min(count, ShipBeaconsPerRow);
            var rows = (count - 1) / columns + 1;
            var column = index % columns;
            var row = index / columns;
            var candidate =
                bounds.center +
                ship.right * ((column - (columns - 1) * 0.5f) * ShipBeaconSpacing) +
                ship.forward * ((row - (rows - 1) * 0.5f) * ShipBeaconSpacing);
            // A grid point outside the room bounds fails at once, so the caller falls back to the
            // row position.
            if (!bounds.Contains(candidate))
                return false;
            // The ray reaches at most the room height, and the hit raised 0.1 must still lie
            // inside the bounds, which rejects floors below the room.
            if (!Physics.Raycast(
                    candidate, Vector3.down, out var hit, bounds.size.y,
                    ItemFloorMask, QueryTriggerInteraction.Ignore) ||
                !bounds.Contains(hit.point + Vector3.up * 0.1f))
            {
                return false;
            }

            // Lifts the rest point by the item's own vertical offset so the model sits on the
            // floor.
            position = hit.point + Vector3.up * item.verticalOffset;
            return true;
        }

        /// <summary>
        /// Names the beacon with a 1-based index and assigns the item data. Makes it grabbable by
        /// players but not by enemies, with zero scrap value and itemUsedUp set.
        /// </summary>
        private static void PrepareSurveyDroneObject(GameObject drone, int index, Item itemProperties)
        {
            if (drone == null)
                return;

            drone.name = $"LGU Survey Beacon {index + 1}";
            var grab = drone.GetComponent<GrabbableObject>();
            if (grab != null)
            {
                if (itemProperties != null)
                    grab.itemProperties = itemProperties;
                grab.grabbable = true;
                grab.grabbableToEnemies = false;
                grab.scrapValue = 0;
                grab.itemUsedUp = true;
            }
        }

        /// <summary>
        /// Reports the initialization flag, not whether any targets exist.
        /// </summary>
        internal static bool SurveyTargetsReady => _surveyTargetsInitialized;

        /// <summary>
        /// Builds the targets if needed, then copies one target's fields. An out-of-range index or
        /// a missing list yields zeros, an empty label, placed false and a false return.
        /// </summary>
        internal static bool TryGetSurveyTarget(
            int index, out Vector3 position, out float radius, out float floorY, out string label, out bool placed)
        {
            EnsureSurveyTargets();
            if (_surveyTargets != null && index >= 0 && index < _surveyTargets.Count)
            {
                var targetInfo = _surveyTargets[index];
                position = targetInfo.Position;
                radius = targetInfo.Radius;
                floorY = targetInfo.FloorY;
                label = targetInfo.Label;
                placed = targetInfo.Placed;
                return true;
            }

            position = Vector3.zero;
            radius = 0f;
            floorY = 0f;
            label = string.Empty;
            placed = false;
            return false;
        }

        internal static void NoteSurveyBeaconGrabbed() =>
            _surveyBeaconGrabbed = true;

        /// <summary>
        /// Among targets whose placed flag equals the argument, finds the closest on the XZ plane.
        /// A target qualifies only within max(2, radius) horizontally and within 7 units of its
        /// floor height. A radius of 1.5 still accepts points 2 away; a point 8 above the floor is
        /// rejected. Ties keep the lower index.
        /// </summary>
        internal static bool TryFindSurveyTargetAt(Vector3 position, bool placed, out int targetIndex)
        {
            EnsureSurveyTargets();
            targetIndex = -1;
            if (_surveyTargets == null)
                return false;

            var bestDistance = float.MaxValue;
            var point = new Vector2(position.x, position.z);
            for (var i = 0; i < _surveyTargets.Count; i++)
            {
                var targetInfo = _surveyTargets[i];
                if (targetInfo.Placed != placed)
                    continue;
                var distance = Vector2.Distance(point, new Vector2(targetInfo.Position.x, targetInfo.Position.z));
                if (distance > Mathf.Max(2f, targetInfo.Radius) ||
                    Mathf.Abs(position.y - targetInfo.FloorY) > 7f ||
                    distance >= bestDistance)
                    continue;
                bestDistance = distance;
                targetIndex = i;
            }

            return targetIndex >= 0;
        }

        /// <summary>
        /// Scores open targets by horizontal distance plus 2.5 times the height gap from the target
        /// floor. A target 10 away and 4 units up scores 20, so it beats one 25 away on the same
        /// level.
        /// </summary>
        internal static bool TryGetNearestOpenSurveyTarget(Vector3 from, out int targetIndex)
        {
            EnsureSurveyTargets();
            targetIndex = -1;
            if (_surveyTargets == null)
                return false;

            var bestScore = float.MaxValue;
            for (var i = 0; i < _surveyTargets.Count; i++)
            {
                var target = _surveyTargets[i];
                if (target.Placed)
                    continue;
                var score = Vector2.Distance(new Vector2(from.x, from.z), new Vector2(target.Position.x, target.Position.z)) +
                    Mathf.Abs(from.y - target.FloorY) * 2.5f;
                if (score >= bestScore)
                    continue;
                bestScore = score;
                targetIndex = i;
            }

            return targetIndex >= 0;
        }

        /// <summary>
        /// Looks up the building entrance with id 0 only after the dungeon has finished generating.
        /// It caches the entrance point, or the entrance transform when there is none, and retries
        /// at most once per retry interval until one is found.
        /// </summary>
        internal static bool TryGetSurveyExteriorEntrance(out Vector3 position)
        {
            var round = RoundManager.Instance;
            if (_surveyExteriorEntrance == null &&
                Time.time >= _surveyExteriorEntranceRetryAt &&
                round != null && round.dungeonCompletedGenerating)
            {
                // The next retry time is set before scanning, so a scan that finds nothing waits
                // the full interval.
                _surveyExteriorEntranceRetryAt = Time.time + SurveyExteriorEntranceRetrySeconds;
                var entrances = RoundEntranceCache.TryGet(out var cached)
                    ? cached
                    : RoundEntranceCache.Rescan();
                foreach (var entrance in entrances)
                {
                    if (entrance == null || entrance.entranceId != 0 || !entrance.isEntranceToBuilding)
                        continue;
                    _surveyExteriorEntrance = entrance.entrancePoint != null
                        ? entrance.entrancePoint
                        : entrance.transform;
                    break;
                }
            }

            // Gives the zero vector when no entrance is cached, so callers must check the return
            // value.
            position = _surveyExteriorEntrance != null ? _surveyExteriorEntrance.position : Vector3.zero;
            return _surveyExteriorEntrance != null;
        }

        /// <summary>
        /// Tile bounds are prepared before each test because the tile check reads them.
        /// </summary>
        internal static bool IsInsideFacilityAt(Vector3 position)
        {
            PrepareLocateTileBounds();
            return IsInsideFacilityTiles(position);
        }

        /// <summary>
        /// ulong.MaxValue means no specific client, which selects the broadcast event.
        /// </summary>
        internal static void MarkSurveyDronePlaced(int index) =>
            MarkSurveyDronePlaced(index, ulong.MaxValue);

        /// <summary>
        /// Returns false when the list is missing, the index is out of range or the target is
        /// already placed, so each target is marked only once.
        /// </summary>
        internal static bool TryMarkSurveyTargetPlaced(int index)
        {
            if (_surveyTargets == null || index < 0 || index >= _surveyTargets.Count ||
                _surveyTargets[index].Placed)
            {
                return false;
            }

            // The element is read into a local, changed and stored back into the list so the
            // stored element carries the flag.
            var target = _surveyTargets[index];
            target.Placed = true;
            _surveyTargets[index] = target;
            return true;
        }

        /// <summary>
        /// Publishes only on the first placement of a target. The placed count includes the target
        /// just marked, so placing the third target reports 3.
        /// </summary>
        internal static void MarkSurveyDronePlaced(int index, ulong placedByClientId)
        {
            if (!TryMarkSurveyTargetPlaced(index))
                return;

            var target = _surveyTargets[index];
            var placedCount = _surveyTargets.Count(targetInfo => targetInfo.Placed);
            if (placedByClientId == ulong.MaxValue)
                ContractProgressionEvents.PublishSurveyDronePlacedToAll(index, placedCount, target.Label);
            else
                ContractProgressionEvents.PublishSurveyDronePlaced(placedByClientId, index, placedCount, target.Label);
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Survey beacon {index + 1} deployed in {target.Label}.");
        }

        /// <summary>
        /// Stores a step name and the milliseconds elapsed since start in parallel arrays; once the
        /// arrays are full, further entries are dropped.
        /// </summary>
        private static void RecordMarkerTiming(string name, long start, bool subStep)
        {
            if (_markerTimingCount == MarkerTimingNames.Length)
                return;

            MarkerTimingNames[_markerTimingCount] = name;
            MarkerTimingMilliseconds[_markerTimingCount++] = ContractRuntimeFrameBudget.ElapsedMilliseconds(start);
        }

        /// <summary>
        /// Logs the recorded steps when the branch time reaches the always-log threshold. Otherwise
        /// it logs only at 2 ms or more and after the 5-second cooldown, so a second 3 ms branch
        /// within 5 seconds is skipped. Each entry is written as name=1.23ms.
        /// </summary>
        private static void ReportMarkerTiming(double branchMilliseconds)
        {
            if (_markerTimingCount == 0)
                return;
            if (branchMilliseconds < MarkerBreakdownAlwaysMilliseconds &&
                (branchMilliseconds < 2d || Time.unscaledTime < _nextMarkerTimingLogAt))
            {
                return;
            }

            _nextMarkerTimingLogAt = Time.unscaledTime + 5f;
            var line = new StringBuilder("[MoonContracts.Timing]");
            for (var i = 0; i < _markerTimingCount; i++)
            {
                line.Append(' ')
                    .Append(MarkerTimingNames[i])
                    .Append('=')
                    .Append(MarkerTimingMilliseconds[i].ToString("0.00"))
                    .Append("ms");
            }

            ContractsBootstrap.Log?.LogInfo(line.ToString());
        }

        /// <summary>
        /// Converts the Stopwatch tick difference to milliseconds; a gap of Frequency/100 ticks
        /// gives 10 ms. The end timestamp is returned so the next step can start from it.
        /// </summary>
        private static long MarkMechanicsStep(int index, long stepStart)
        {
            var stepEnd = Stopwatch.GetTimestamp();
            MechanicsStepMilliseconds[index] =
                (stepEnd - stepStart) * 1000d / Stopwatch.Frequency;
            return stepEnd;
        }

        /// <summary>
        /// Appends only steps at or above the threshold. The contract branch step also shows its
        /// label in parentheses, as Name(label)=4.20ms.
        /// </summary>
        internal static void AppendMechanicsBreakdown(
            StringBuilder line, double stepThresholdMilliseconds)
        {
            for (var i = 0; i < MechanicsStepMilliseconds.Length; i++)
            {
                if (MechanicsStepMilliseconds[i] < stepThresholdMilliseconds)
                    continue;
                line.Append(' ');
                line.Append(MechanicsStepNames[i]);
                if (i == MechanicsStepContractBranch && !string.IsNullOrEmpty(_mechanicsBranchLabel))
                {
                    line.Append('(');
                    line.Append(_mechanicsBranchLabel);
                    line.Append(')');
                }
                line.Append('=');
                line.Append(MechanicsStepMilliseconds[i].ToString("0.00"));
                line.Append("ms");
            }
        }

        /// <summary>
        /// Zeroes every step time so a later breakdown does not repeat stale values.
        /// </summary>
        internal static void ClearMechanicsStepTimes()
        {
            for (var i = 0; i < MechanicsStepMilliseconds.Length; i++)
                MechanicsStepMilliseconds[i] = 0d;
        }

        private static void ClearWhistleblowerEnemyReference() => _whistleblowerEnemy = null;

        private static void UpdateWhistleblowerContract()
        {
            EnsureWhistleblowerTarget();
        }

        /// <summary>
        /// Acts only during a Whistleblower contract that is not yet neutralized, after the ship
        /// has landed and left the ship phase. Spawning also needs the server and a registered
        /// enemy type.
        /// </summary>
        internal static void EnsureWhistleblowerTarget()
        {
            if (GetCurrentContract() != MoonContractType.Whistleblower)
                return;
            if (_whistleblowerNeutralized)
                return;

            var start = StartOfRound.Instance;
            if (start == null || !start.shipHasLanded || start.inShipPhase)
                return;

            var round = RoundManager.Instance;
            var canSpawn = round != null && round.IsServer && WhistleblowerEnemyRegistry.Registered &&
                WhistleblowerEnemyRegistry.EnemyType != null;
            // The result of this first placement query is discarded; only the later call below
            // supplies the spawn point.
            if (canSpawn)
                TryGetWhistleblowerSpawnPlacement(out _, out _);
            // A living cached enemy, or one found by the scan, means no spawn is needed.
            if (TryCacheActiveWhistleblowerEnemy(out var attempted))
                return;
            // Spawning waits until a scan has actually run and found nothing, so spawns are
            // throttled by the scan interval.
            if (!attempted)
                return;
            if (!canSpawn)
                return;
            if (!TryGetWhistleblowerSpawnPlacement(out var position, out var rotation))
                return;

            // Spawns with index -1 and the registered enemy type passed directly, and uses the yaw
            // of the placement rotation.
            var networkObject = round.SpawnEnemyGameObject(
                position,
                rotation.eulerAngles.y,
                -1,
                WhistleblowerEnemyRegistry.EnemyType);

            // The AI component is looked up on the spawned root first, then in its children.
            if (networkObject.TryGet(out var spawnedObject))
                _whistleblowerEnemy = spawnedObject.GetComponent<WhistleblowerEnemyAI>()
                    ?? spawnedObject.GetComponentInChildren<WhistleblowerEnemyAI>();

            if (_whistleblowerEnemy != null)
                ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Whistleblower enemy spawned at {FormatVector(position)}.");
            else
                ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts] Whistleblower spawn returned no WhistleblowerEnemyAI component.");
        }

        // The level's indoor spawn entry that an index spawn picks, as RoundManager reads it; null
        // when the index is outside the list.
        internal static EnemyType ResolveLevelEnemyType(RoundManager round, int enemyIndex)
        {
            var enemies = round?.currentLevel?.Enemies;
            if (enemies == null || enemyIndex < 0 || enemyIndex >= enemies.Count)
                return null;
            // A null pool entry also yields null.
            return enemies[enemyIndex]?.enemyType;
        }

        /// <summary>
        /// Other enemy types are always allowed. A Whistleblower is allowed only during its own
        /// contract. When blocked, the cached reference is cleared and the type is stripped from
        /// the current level's pool, so later picks cannot choose it again.
        /// </summary>
        internal static bool ShouldAllowWhistleblowerSpawn(EnemyType enemyType)
        {
            if (!IsWhistleblowerEnemyType(enemyType))
                return true;

            var allow = GetCurrentContract() == MoonContractType.Whistleblower;
            if (!allow)
            {
                ClearWhistleblowerEnemyReference();
                RemoveWhistleblowerFromLevelSpawnPools($"blocked spawn while current contract is {GetCurrentContract()}");
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts] Blocked Whistleblower spawn while current contract is {GetCurrentContract()}.");
            }
            return allow;
        }

        /// <summary>
        /// Matches the registered type by reference, or any type named Whistleblower regardless of
        /// case; null never matches.
        /// </summary>
        private static bool IsWhistleblowerEnemyType(EnemyType enemyType)
        {
            if (enemyType == null)
                return false;

            if (WhistleblowerEnemyRegistry.EnemyType != null && enemyType == WhistleblowerEnemyRegistry.EnemyType)
                return true;

            return string.Equals(
                enemyType.enemyName,
                "Whistleblower",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes every Whistleblower entry from the current level's enemy list. RoundManager's
        /// level is preferred, with StartOfRound's level as the fallback. The log uses singular or
        /// plural to match the count.
        /// </summary>
        private static void RemoveWhistleblowerFromLevelSpawnPools(string reason, MoonContractType activeContract, bool useActiveContractReason)
        {
            var level = RoundManager.Instance?.currentLevel ?? StartOfRound.Instance?.currentLevel;
            if (level?.Enemies == null || level.Enemies.Count == 0)
                return;

            var removed = level.Enemies.RemoveAll(entry =>
                entry != null && IsWhistleblowerEnemyType(entry.enemyType));
            if (removed > 0)
            {
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts] Removed {removed} Whistleblower entr{(removed == 1 ? "y" : "ies")} from indoor spawn pool ({FormatWhistleblowerGuardReason(reason, activeContract, useActiveContractReason)}).");
            }
        }

        private static void RemoveWhistleblowerFromLevelSpawnPools(MoonContractType activeContract) =>
            RemoveWhistleblowerFromLevelSpawnPools(null, activeContract, true);

        private static void RemoveWhistleblowerFromLevelSpawnPools(string reason) =>
            RemoveWhistleblowerFromLevelSpawnPools(reason, MoonContractType.None, false);

        /// <summary>
        /// Runs only on the server and does not check the contract itself, so the caller decides
        /// when to run it. Entries with a null enemy type are still checked through their
        /// component.
        /// </summary>
        private static void RemoveNonContractWhistleblowers(string reason, MoonContractType activeContract, bool useActiveContractReason)
        {
            var round = RoundManager.Instance;
            if (round == null || !round.IsServer || round.SpawnedEnemies == null)
                return;

            WhistleblowerEnemySweepBuffer.Clear();
            // Iterates a copy, so changes to SpawnedEnemies during despawning cannot disturb the
            // loop.
            WhistleblowerEnemySweepBuffer.AddRange(round.SpawnedEnemies);
            string label = null;
            try
            {
                for (var i = 0; i < WhistleblowerEnemySweepBuffer.Count; i++)
                {
                    var enemy = WhistleblowerEnemySweepBuffer[i];
                    if (enemy == null)
                        continue;
                    var type = enemy.enemyType;
                    if (type != null && !IsWhistleblowerEnemyType(type))
                        continue;

                    if (enemy is not WhistleblowerEnemyAI whistleblower)
                        whistleblower = enemy.GetComponent<WhistleblowerEnemyAI>()
                            ?? enemy.GetComponentInChildren<WhistleblowerEnemyAI>();
                    // The found component must itself be a Whistleblower type, or the entry is
                    // left alone.
                    if (whistleblower == null || !IsWhistleblowerEnemyType(whistleblower.enemyType))
                        continue;

                    var networkObject = whistleblower.NetworkObject;
                    // Spawned network objects are despawned and destroyed; anything else is
                    // destroyed locally.
                    if (networkObject != null && networkObject.IsSpawned)
                        networkObject.Despawn(true);
                    else
                        UnityEngine.Object.Destroy(whistleblower.gameObject);

                    if (_whistleblowerEnemy == whistleblower)
                        ClearWhistleblowerEnemyReference();
                    // The reason text is built once and reused for every enemy removed in this
                    // sweep.
                    label ??= FormatWhistleblowerGuardReason(reason, activeContract, useActiveContractReason);
                    ContractsBootstrap.Log?.LogWarning(
                        $"[MoonContracts] Removed non-contract Whistleblower ({label}).");
                }
            }
            finally
            {
                // The buffer is cleared even if removal throws, so it holds no enemy references
                // between sweeps.
                WhistleblowerEnemySweepBuffer.Clear();
            }
        }

        private static void RemoveNonContractWhistleblowers(MoonContractType activeContract) =>
            RemoveNonContractWhistleblowers(null, activeContract, true);

        /// <summary>
        /// An explicit reason wins; otherwise the active contract text is used when requested, and
        /// "unspecified reason" when not.
        /// </summary>
        private static string FormatWhistleblowerGuardReason(string reason, MoonContractType activeContract, bool useActiveContractReason)
        {
            if (!string.IsNullOrWhiteSpace(reason))
                return reason;
            if (!useActiveContractReason)
                return "unspecified reason";
            return $"active contract is {activeContract}";
        }

        internal static WhistleblowerEnemyAI ActiveWhistleblower => _whistleblowerEnemy;

        /// <summary>
        /// Never sweeps during a Whistleblower contract. A contract change forces a sweep at once;
        /// otherwise sweeps run at most once per interval.
        /// </summary>
        private static bool ShouldRunWhistleblowerGuardSweep(
            MoonContractType currentContract, bool runtimeContractChanged)
        {
            if (currentContract == MoonContractType.Whistleblower)
                return false;

            var now = Time.unscaledTime;
            if (!runtimeContractChanged && now < _nextWhistleblowerGuardSweepAt)
                return false;

            _nextWhistleblowerGuardSweepAt = now + WhistleblowerGuardSweepIntervalSeconds;
            return true;
        }

        /// <summary>
        /// Returns true while a living enemy is cached, and updates the escape count from it.
        /// Otherwise it rescans SpawnedEnemies at most once per scan interval, reporting through
        /// scanned whether a scan ran.
        /// </summary>
        private static bool TryCacheActiveWhistleblowerEnemy(out bool scanned)
        {
            scanned = false;
            if (_whistleblowerEnemy != null && !_whistleblowerEnemy.isEnemyDead)
            {
                _whistleblowerEscapeCount = Mathf.Max(_whistleblowerEscapeCount, _whistleblowerEnemy.EscapeCount);
                return true;
            }
            // A dead cached enemy passes on its neutralized state before the reference is dropped.
            if (_whistleblowerEnemy != null && _whistleblowerEnemy.Neutralized)
                _whistleblowerNeutralized = true;
            _whistleblowerEnemy = null;
            var now = Time.time;
            if (now < _nextWhistleblowerEnemyScanAt)
                return false;
            _nextWhistleblowerEnemyScanAt = now + WhistleblowerEnemyScanIntervalSeconds;
            scanned = true;

            var enemies = RoundManager.Instance?.SpawnedEnemies;
            if (enemies == null)
                return false;
            foreach (var enemy in enemies)
            {
                if (enemy == null)
                    continue;
                var enemyId = enemy.GetInstanceID();
                if (WhistleblowerScanRejectedEnemies.Contains(enemyId))
                    continue;
                if (enemy is not WhistleblowerEnemyAI whistleblower)
                    whistleblower = enemy.GetComponent<WhistleblowerEnemyAI>()
                        ?? enemy.GetComponentInChildren<WhistleblowerEnemyAI>();
                // Enemies without the AI component are remembered by instance id and skipped in
                // later scans; dead Whistleblowers are not remembered and are checked again.
                if (whistleblower == null)
                {
                    WhistleblowerScanRejectedEnemies.Add(enemyId);
                    continue;
                }
                if (whistleblower.isEnemyDead)
                    continue;
                if (WhistleblowerEnemyRegistry.EnemyType != null &&
                    whistleblower.enemyType != WhistleblowerEnemyRegistry.EnemyType)
                    continue;

                _whistleblowerEnemy = whistleblower;
                _whistleblowerEscapeCount = Mathf.Max(_whistleblowerEscapeCount, whistleblower.EscapeCount);
                _whistleblowerNeutralized |= whistleblower.Neutralized;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts escapes only during the Whistleblower contract, and only from the cached enemy
        /// or when none is cached. The count never decreases and is capped at 4: a stored 2 stays 2
        /// when 1 is reported and becomes 4 when 6 is reported. A log line is written only when the
        /// count changes.
        /// </summary>
        internal static void NotifyWhistleblowerEscaped(
            WhistleblowerEnemyAI enemy, int escapeCount)
        {
            if (enemy == null || GetCurrentContract() != MoonContractType.Whistleblower)
                return;
            if (_whistleblowerEnemy != null && _whistleblowerEnemy != enemy)
                return;

            _whistleblowerEnemy = enemy;
            var before = _whistleblowerEscapeCount;
            _whistleblowerEscapeCount = Mathf.Clamp(
                Mathf.Max(_whistleblowerEscapeCount, escapeCount), 0, 4);
            if (_whistleblowerEscapeCount != before)
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts] Whistleblower escape {_whistleblowerEscapeCount}/4 confirmed.");
        }

        /// <summary>
        /// Records neutralization from the cached enemy, or from the caller's enemy when none is
        /// cached. The event is published only the first time. An attacker id of ulong.MaxValue
        /// publishes to all clients.
        /// </summary>
        internal static void NotifyWhistleblowerNeutralized(WhistleblowerEnemyAI enemy)
        {
            if (enemy == null || GetCurrentContract() != MoonContractType.Whistleblower)
                return;
            if (_whistleblowerEnemy != null && _whistleblowerEnemy != enemy)
                return;

            _whistleblowerEnemy = enemy;
            _whistleblowerEscapeCount = Mathf.Max(_whistleblowerEscapeCount, enemy.EscapeCount);
            var previouslyNeutralized = _whistleblowerNeutralized;
            _whistleblowerNeutralized = true;
            if (!previouslyNeutralized)
            {
                var attackerClientId = enemy.LastAttackerClientId;
                if (attackerClientId == ulong.MaxValue)
                    ContractProgressionEvents.PublishWhistleblowerNeutralizedToAll(enemy.NetworkObjectId);
                else
                    ContractProgressionEvents.PublishWhistleblowerNeutralized(
                        attackerClientId, enemy.NetworkObjectId);
                ContractsBootstrap.Log?.LogInfo("[MoonContracts] Whistleblower neutralized.");
            }
        }

        /// <summary>
        /// Refreshes the enemy, merges its escape and neutralized state, and builds the objective
        /// lines. Outside-facility applies only while in custody. Witness possession is read only
        /// before extraction; after it, the default value leaves aboard false.
        /// </summary>
        private static List<MoonContractObjective> GetWhistleblowerObjectives()
        {
            EnsureWhistleblowerTarget();
            if (_whistleblowerEnemy != null)
            {
                _whistleblowerEscapeCount = Mathf.Max(_whistleblowerEscapeCount, _whistleblowerEnemy.EscapeCount);
                _whistleblowerNeutralized |= _whistleblowerEnemy.Neutralized;
            }
            var observed = _whistleblowerEnemy != null && _whistleblowerEnemy.IsObservedRecently;
            var inCustody = _whistleblowerEnemy != null && _whistleblowerEnemy.IsInCustody;
            var outsideFacility = inCustody && !_whistleblowerEnemy.IsInsideFacility;
            var possession = !_whistleblowerExtracted
                ? BlacksitePossessionReader.Read(BlacksiteObjectiveKind.Witness)
                : default;
            var expectedHaulHasContract = possession.IsAboard;
            return WhistleblowerObjectiveLines.Build(
                observed,
                inCustody,
                outsideFacility,
                _whistleblowerNeutralized,
                _whistleblowerExtracted,
                expectedHaulHasContract);
        }

        /// <summary>
        /// Formats each axis with one decimal, as 1.2,3.4,5.6.
        /// </summary>
        private static string FormatVector(Vector3 value) =>
            $"{value.x:0.0},{value.y:0.0},{value.z:0.0}";
    }
}
