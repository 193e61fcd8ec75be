/*
 * Builds the checklist objectives for the Shadow Raid and Survey contracts, picks which dungeon
 * flows a Shadow Raid may generate, and runs Survey beacon placement and delivery. Shadow Raid
 * objectives and the dungeon pool are worked out fresh on each call from the contract's flags, the
 * authored placement config and the current level. Survey targets are chosen once per contract by
 * a tile scan that spans several frames; the scan's state and the delivery flags live in static
 * fields shared across calls. On the server (or when not listening) UpdateSurvey drives delivery
 * by drop ship or, failing that, spawns the beacons in the ship. Clients only settle beacons that
 * are already in the ship.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using HarmonyLib;
using UnityEngine;
using TelviVia.Facility.Interior;
using TelviVia.Facility.Interior.Placement;
using TelviVia.Facility.Interior.Placement.Authored;
using Random = UnityEngine.Random;

namespace TelviVia.Contracts._Shared
{
    internal static partial class MoonContractState
    {
        /// <summary>
        /// Turns the Shadow Raid flags into an ordered objective list. Later steps count as done
        /// when any later milestone is reached. For example, if the drill is mounted but not yet
        /// completed, collect and mount show 1/1 while hold and drive show 0/1.
        /// </summary>
        private static List<MoonContractObjective> GetShadowRaidObjectives()
        {
            bool extracted = TelviVia.Contracts.ShadowRaid.ShadowRaidContract.DrillDelivered;
            bool mounted = TelviVia.Contracts.ShadowRaid.ShadowRaidContract.DrillAttached;
            bool drillCompleted = TelviVia.Contracts.ShadowRaid.ShadowRaidContract.DrillCompleted;
            bool driveFound = TelviVia.Contracts.ShadowRaid.ShadowRaidContract.HardDriveFound;
            // Rounded up, so 4.2 seconds left shows as 5 and the timer stays visible until the
            // remainder is truly zero.
            int drillSeconds = Mathf.CeilToInt(TelviVia.Contracts.ShadowRaid.ShadowRaidContract.DrillRemainingSeconds);
            // Mounting, completing or finding the drive each imply the drill was placed, so the
            // earlier steps stay ticked even if a flag is read out of order.
            bool drillFinished = mounted || drillCompleted || driveFound;
            bool drillProgressStarted = drillCompleted || driveFound;
            TelviVia.Escalations.BlacksiteRetrieval.BlacksitePossessionReading possession =
                TelviVia.Contracts.ShadowRaid.ShadowRaidContract.RefreshBlacksitePossession();
            bool driveExtracted = TelviVia.Contracts.ShadowRaid.ShadowRaidContract.DriveExtracted;
            // The recovery objective only appears while the Blacksite possession reading says the
            // drive is held and it has not already been extracted.
            bool driveRecovered = !driveExtracted && possession.IsHeld;
            bool driveAboard = driveRecovered && possession.IsAboard;

            List<MoonContractObjective> objectives = new List<MoonContractObjective>();
            // Once the drive is extracted, a DRIVE LOST status leads the list, and every drill
            // step below is built with driveExtracted as its fourth argument.
            if (driveExtracted)
            {
                objectives.Add(new MoonContractObjective(
                    "DRIVE LOST", 0, 1, true, MoonContractObjectiveKind.Status, "shadow.blacksite", false, true));
            }

            if (driveRecovered)
            {
                objectives.Add(new MoonContractObjective(
                    "Recover the hard drive from the Blacksite team", 0, 1, false,
                    MoonContractObjectiveKind.Action, "shadow.blacksite.recover",
                    driveAboard));
            }

            // Collecting counts as done when the drill was delivered or any later drill milestone
            // is set.
            objectives.Add(new MoonContractObjective(
                "Collect the drill from the drop ship", (extracted || drillFinished) ? 1 : 0, 1,
                driveExtracted, MoonContractObjectiveKind.Action, "shadow.drill.collect"));
            objectives.Add(new MoonContractObjective(
                "Drop the drill in front of the container", drillFinished ? 1 : 0, 1, driveExtracted, MoonContractObjectiveKind.Action, "shadow.drill.mount"));
            objectives.Add(new MoonContractObjective(
                "Wait for the drill to finish", drillProgressStarted ? 1 : 0, 1, driveExtracted, MoonContractObjectiveKind.Action, "shadow.drill.hold"));
            objectives.Add(new MoonContractObjective(
                "Recover the hard drive", driveFound ? 1 : 0, 1, driveExtracted, MoonContractObjectiveKind.Action, "shadow.drive"));

            // The countdown row only shows in the window between mounting and completion, and only
            // while whole seconds remain.
            if (mounted && !drillProgressStarted && drillSeconds > 0)
            {
                // Puts the timer directly above the wait step. If that key were absent, the lookup
                // would return the list count and the timer would be appended at the end.
                objectives.Insert(IndexOfObjectiveKey(objectives, "shadow.drill.hold"), new MoonContractObjective(
                    "DRILL · " + FormatCountdown(drillSeconds), 0, 1, false, MoonContractObjectiveKind.Status,
                    "shadow.drill.timer"));
            }

            return objectives;
        }

        /// <summary>
        /// Linear, case-sensitive search by SignatureKey. It returns the first match, or
        /// objectives.Count when there is none, so the result is always a valid Insert position.
        /// </summary>
        private static int IndexOfObjectiveKey(List<MoonContractObjective> objectives, string key)
        {
            for (int i = 0; i < objectives.Count; i++)
            {
                if (string.Equals(objectives[i].SignatureKey, key, StringComparison.Ordinal))
                    return i;
            }

            return objectives.Count;
        }

        /// <summary>
        /// Takes the flow list from RoundManager's current level and judges eligibility against
        /// StartOfRound's current level. Either one may be null, which makes the private overload
        /// fail with a reason.
        /// </summary>
        internal static bool TryBuildShadowRaidApprovedDungeonPool(
            RoundManager round,
            out IntWithRarity[] pool,
            out string reason)
        {
            return TryBuildShadowRaidApprovedDungeonPool(
                round,
                round?.currentLevel,
                StartOfRound.Instance?.currentLevel,
                out pool,
                out reason);
        }

        /// <summary>
        /// Returns true with a non-empty pool of dungeon type ids whose flow names match the
        /// authored blacksite-container placement config. Each id keeps its native rarity from
        /// flowLevel, or gets 300 when the level does not list it. On every failure the pool is
        /// null and reason explains which stage emptied it.
        /// </summary>
        private static bool TryBuildShadowRaidApprovedDungeonPool(
            RoundManager round,
            SelectableLevel flowLevel,
            SelectableLevel eligibilityLevel,
            out IntWithRarity[] pool,
            out string reason)
        {
            pool = null;
            // Default reason for the first guard. Later failures overwrite it.
            reason = "no RoundManager/current level";
            if (round == null || flowLevel == null || round.dungeonFlowTypes == null || round.dungeonFlowTypes.Length == 0)
                return false;

            IReadOnlyList<string> configuredFlows =
                AuthoredInteriorPlacementStore.GetConfiguredFlowNames(new[] { "blacksite-container" });
            if (configuredFlows == null || configuredFlows.Count == 0)
            {
                reason = "no authored Shadow Raid placement flows are configured";
                return false;
            }

            List<IntWithRarity> configuredPool = new List<IntWithRarity>();
            HashSet<int> usedIds = new HashSet<int>();
            // Maps dungeon type id to the level's own rarity entry so native weights can be reused
            // for the global flow indices below.
            Dictionary<int, IntWithRarity> nativeEntries =
                BuildNativeDungeonFlowEntryMap(flowLevel.dungeonFlowTypes);
            // Walks every global dungeon flow type, not just those the level lists, so a matching
            // authored flow can still be used as a global fallback.
            for (int i = 0; i < round.dungeonFlowTypes.Length; i++)
            {
                nativeEntries.TryGetValue(i, out IntWithRarity nativeEntry);
                AddBreachDungeonFlowEntry(
                    round,
                    configuredPool,
                    usedIds,
                    i,
                    nativeEntry != null ? Mathf.Max(1, nativeEntry.rarity) : 300,
                    nativeEntry?.overrideLevelAmbience,
                    configuredFlows);
            }

            if (configuredPool.Count == 0)
            {
                reason = "no dungeon flow matched authored Shadow Raid placement flow(s): " +
                         string.Join(", ", configuredFlows);
                return false;
            }

            // Applies the contract-specific interior filter on top of the authored match.
            // eligibilityReason is kept so it can be added to the success reason too.
            configuredPool = FilterDungeonFlowsForContract(
                round,
                eligibilityLevel,
                MoonContractType.ShadowRaid,
                configuredPool,
                out string eligibilityReason);
            if (configuredPool.Count == 0)
            {
                reason = "all authored Shadow Raid dungeon flows were filtered by contract interior config: " +
                         eligibilityReason;
                return false;
            }

            pool = configuredPool.ToArray();
            // Native means the level itself listed the id. The remainder were added only because
            // their global flow name matched. For example, 3 entries with 1 native log native=1,
            // globalFallback=2.
            int nativeCount = configuredPool.Count(entry => nativeEntries.ContainsKey(entry.id));
            reason = $"authored Shadow Raid flow(s) native={nativeCount}, globalFallback={configuredPool.Count - nativeCount}: " +
                     string.Join(", ", configuredPool.Select(entry => GetDungeonFlowName(round, entry.id)));
            if (!string.IsNullOrWhiteSpace(eligibilityReason))
                reason += "; " + eligibilityReason;
            return true;
        }

        /// <summary>
        /// Null entries and negative ids are skipped. For duplicate ids the first entry wins. A
        /// null array yields an empty map, so every flow then falls back to weight 300.
        /// </summary>
        private static Dictionary<int, IntWithRarity> BuildNativeDungeonFlowEntryMap(IntWithRarity[] entries)
        {
            Dictionary<int, IntWithRarity> map = new Dictionary<int, IntWithRarity>();
            if (entries == null)
                return map;

            for (int i = 0; i < entries.Length; i++)
            {
                IntWithRarity entry = entries[i];
                if (entry != null && entry.id >= 0 && !map.ContainsKey(entry.id))
                    map.Add(entry.id, entry);
            }

            return map;
        }

        /// <summary>
        /// Adds one pool entry if the id is in range, not yet used and its flow name matches a
        /// configured name ignoring case. Otherwise it does nothing.
        /// </summary>
        private static void AddBreachDungeonFlowEntry(
            RoundManager round,
            List<IntWithRarity> entries,
            HashSet<int> usedIds,
            int dungeonTypeId,
            int rarity,
            LevelAmbienceLibrary ambience,
            IReadOnlyList<string> configuredFlows)
        {
            if (round == null || usedIds.Contains(dungeonTypeId) || configuredFlows == null)
                return;

            if (round.dungeonFlowTypes == null || dungeonTypeId < 0 || dungeonTypeId >= round.dungeonFlowTypes.Length)
                return;

            string flowName = round.dungeonFlowTypes[dungeonTypeId]?.dungeonFlow?.name;
            if (string.IsNullOrWhiteSpace(flowName))
                return;

            bool configured = false;
            for (int i = 0; i < configuredFlows.Count; i++)
            {
                if (string.Equals(configuredFlows[i], flowName, StringComparison.OrdinalIgnoreCase))
                {
                    configured = true;
                    break;
                }
            }

            if (!configured)
                return;

            // Recording the id stops a second pass over the same index from adding a duplicate
            // pool entry.
            usedIds.Add(dungeonTypeId);
            entries.Add(new IntWithRarity(
                dungeonTypeId,
                Mathf.Max(1, rarity),
                ambience));
        }
        /// <summary>
        /// The balance table's count for the current risk tier is clamped to 1..MaxSurveyDrones, so
        /// a Survey always has at least one drone.
        /// </summary>
        internal static int GetSurveyDroneCountForCurrentMoon()
        {
            return Mathf.Clamp(TelviVia.Bootstrap.ContractsBootstrap.SurveyBalance.DroneCount(GetCurrentRiskTier()), 1, MaxSurveyDrones);
        }
        /// <summary>
        /// Calls EnsureSurveyTargets first so the scan keeps advancing while the HUD polls. Until
        /// targets exist, the plant total falls back to the drone count for the current moon.
        /// </summary>
        private static List<MoonContractObjective> GetSurveyObjectives()
        {
            EnsureSurveyTargets();
            int targetCount = _surveyTargets != null && _surveyTargets.Count > 0
                ? _surveyTargets.Count
                : GetSurveyDroneCountForCurrentMoon();
            int placed = _surveyTargets?.Count(target => target.Placed) ?? 0;
            // Any planted beacon also proves the beacons were collected, so the collect step stays
            // ticked even if the grab flag was never set.
            bool beaconsInHand = _surveyBeaconGrabbed || placed > 0;
            string collectLabel = _surveyBeaconsInShip
                ? "Collect the survey drones from the ship"
                : "Collect the survey drones from the drop ship";
            return new List<MoonContractObjective>
            {
                new MoonContractObjective(
                    collectLabel, beaconsInHand ? 1 : 0, 1, false, MoonContractObjectiveKind.Action, "survey.collect"),
                new MoonContractObjective(
                    "Plant the beacons", placed, targetCount, false, MoonContractObjectiveKind.Action, "survey.plant")
            };
        }
        /// <summary>
        /// Only the server (or a session that is not listening) runs the delivery decision. Other
        /// clients just fix up beacons already resting in the ship.
        /// </summary>
        private static void UpdateSurvey()
        {
            EnsureSurveyTargets();
            if (ZENRIRIXCore.Modules.Net.NetworkRole.IsServerOrNotListening())
                TickSurveyDelivery();
            else if (_surveyBeaconsInShip)
                SettleShipBeaconsOnClient();
        }
        /// <summary>
        /// Returns early until the Survey contract is active, the dungeon has tiles and the sliced
        /// scan has finished. Early returns leave the initialized flag unset, so the next call
        /// tries again.
        /// </summary>
        private static void EnsureSurveyTargets()
        {
            if (_surveyTargetsInitialized || GetCurrentContract() != MoonContractType.Survey)
                return;

            Dungeon dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            if (dungeon?.AllTiles == null || dungeon.AllTiles.Count == 0)
                return;

            // One bounded slice per frame; nothing is published until the whole scan has
            // completed, so the beacon objectives are never evaluated against a partial
            // target list.
            if (!AdvanceSurveyTileScan(dungeon, out List<DunGen.Tile> tiles))
                return;

            // An empty scan result leaves targets unset. The scan state was already reset, so the
            // next call rescans from the first tile.
            if (tiles.Count == 0)
                return;

            HashSet<DunGen.Tile> mainPath = dungeon.MainPathTiles != null
                ? new HashSet<DunGen.Tile>(dungeon.MainPathTiles.Where(tile => tile != null))
                : new HashSet<DunGen.Tile>();
            HashSet<DunGen.Tile> selected = new HashSet<DunGen.Tile>();
            List<TelviVia.Contracts.Survey.SurveyTarget> targets = new List<TelviVia.Contracts.Survey.SurveyTarget>();
            int targetCount = GetSurveyDroneCountForCurrentMoon();

            // tiles arrive sorted deepest first, so the first target is the deepest qualifying
            // room.
            DunGen.Tile deepTile = tiles.FirstOrDefault();
            AddSurveyTarget(targets, selected, deepTile, "deep route room");

            if (targets.Count < targetCount)
            {
                // The second target prefers rooms off the main path, taking the deepest and then
                // the largest.
                DunGen.Tile sideTile = tiles
                    .Where(tile => !selected.Contains(tile) && !mainPath.Contains(tile))
                    .OrderByDescending(InteriorAnchorService.GetTileDepth)
                    .ThenByDescending(InteriorAnchorService.GetTileArea)
                    .FirstOrDefault();
                AddSurveyTarget(targets, selected, sideTile, "side chamber");
            }

            if (targets.Count < targetCount)
            {
                // Floor height is measured from the first target's centre. If no target was added,
                // it uses the deepest tile's centre, or 0.
                float baseFloor = targets.Count > 0
                    ? targets[0].FloorY
                    : (deepTile != null ? deepTile.Bounds.center.y : 0f);
                // The third target must sit at least 6 units above or below that floor. The
                // largest vertical gap wins, then depth. For example, rooms 8 below and 12 above
                // pick the one 12 above.
                DunGen.Tile stackedTile = tiles
                    .Where(tile => !selected.Contains(tile) && Mathf.Abs(tile.Bounds.center.y - baseFloor) >= 6f)
                    .OrderByDescending(tile => Mathf.Abs(tile.Bounds.center.y - baseFloor))
                    .ThenByDescending(InteriorAnchorService.GetTileDepth)
                    .FirstOrDefault();
                // A null tile gets the lower-floor label, but AddSurveyTarget then ignores it.
                string floorLabel = stackedTile != null && stackedTile.Bounds.center.y > baseFloor
                    ? "upper floor room"
                    : "lower floor room";
                AddSurveyTarget(targets, selected, stackedTile, floorLabel);
            }

            // Remaining slots go to the largest unselected rooms. When exactly two targets exist,
            // the next one is labelled as the large survey room.
            foreach (DunGen.Tile tile in tiles.Where(tile => !selected.Contains(tile)).OrderByDescending(InteriorAnchorService.GetTileArea))
            {
                if (targets.Count >= targetCount)
                    break;
                string fallbackLabel = targets.Count == 2
                    ? "large survey room"
                    : $"survey room {targets.Count + 1}";
                AddSurveyTarget(targets, selected, tile, fallbackLabel);
            }

            // No usable rooms means no targets are published and initialization is retried on a
            // later call.
            if (targets.Count == 0)
                return;

            // If qualifying rooms run out, extra points are derived from the entry at index
            // targets.Count % targets.Count. Each one is shifted by 1.5 times the current count
            // along x and the opposite along z. With two targets, for example, the shift is (3, 0,
            // -3).
            while (targets.Count < targetCount)
            {
                TelviVia.Contracts.Survey.SurveyTarget backup = targets[targets.Count % targets.Count];
                backup.Label = $"backup survey point {targets.Count + 1}";
                backup.Position += new Vector3(1.5f * targets.Count, 0f, -1.5f * targets.Count);
                targets.Add(backup);
            }

            // The list and the flag are set together, after the list is complete, so readers never
            // see a partial target set.
            _surveyTargets = targets;
            _surveyTargetsInitialized = true;
            TelviVia.Bootstrap.ContractsBootstrap.Log?.LogInfo(
                "[MoonContracts] Survey targets selected: " +
                string.Join(", ", _surveyTargets.Select(target => target.Label)));
        }


        /// <summary>
        /// Clears the scan snapshot so the next AdvanceSurveyTileScan call starts a fresh pass.
        /// </summary>
        private static void ResetSurveyTargetScan()
        {
            _surveyScanSource = null;
            _surveyScanQualified = null;
            _surveyScanEntrances = null;
            _surveyScanCursor = 0;
        }


        /// <summary>
        /// Sets the per-contract flag first so AdvanceSurveyTileScan stops calling this. The global
        /// LogGate then limits the warning to once per moon scope.
        /// </summary>
        private static void WarnSurveyScanFoundNoTiles(int tileCount, int entranceCount)
        {
            _surveyEmptyScanLogged = true;
            if (!ZENRIRIXCore.Diagnostics.LogGate.Once("Contracted.Survey.noQualifyingTiles", ZENRIRIXCore.Diagnostics.LogScope.Moon))
                return;

            TelviVia.Bootstrap.ContractsBootstrap.Log?.LogWarning(
                "[MoonContracts.Survey] No Survey tile qualified (" +
                $"{GetCurrentContractDebugContext()}, flow='{GetCurrentBlackoutDungeonFlowName()}'): " +
                $"0 of {tileCount} tile(s) have area >= 24, are not excluded from placement and are " +
                $"reachable from one of {entranceCount} entrance(s); " +
                "the Survey objectives cannot progress and the scan will start again; " +
                "check the interior's entrances and NavMesh.");
        }

        /// <summary>
        /// Checks up to 8 tiles per call against a snapshot of AllTiles taken on the first call. It
        /// returns false until the cursor reaches the end. For example, 20 tiles finish on the
        /// third call, after 8, 8 and 4 checks.
        /// </summary>
        private static bool AdvanceSurveyTileScan(Dungeon dungeon, out List<DunGen.Tile> qualified)
        {
            qualified = null;
            if (_surveyScanSource == null)
            {
                _surveyScanSource = new List<DunGen.Tile>(dungeon.AllTiles);
                _surveyScanQualified = new List<DunGen.Tile>();
                // Entrance positions are captured once per pass, so every tile in the pass is
                // tested against the same set.
                _surveyScanEntrances = InteriorAnchorService.GetInteriorEntrancePositions();
                _surveyScanCursor = 0;
            }

            const int probeBatch = 8;
            int limit = Mathf.Min(_surveyScanSource.Count, _surveyScanCursor + probeBatch);
            while (_surveyScanCursor < limit)
            {
                DunGen.Tile tile = _surveyScanSource[_surveyScanCursor];
                // A tile qualifies when it is not excluded from placement, has an area of at least
                // 24 and is reachable from one of the entrances.
                if (tile != null
                    && !InteriorPlacementService.IsTileExcludedFromPlacement(tile)
                    && InteriorAnchorService.GetTileArea(tile) >= 24f
                    && InteriorAnchorService.IsTileReachableFromEntrance(tile, _surveyScanEntrances))
                {
                    _surveyScanQualified.Add(tile);
                }

                _surveyScanCursor++;
            }

            if (_surveyScanCursor < _surveyScanSource.Count)
                return false;

            if (_surveyScanQualified.Count == 0 && !_surveyEmptyScanLogged)
                WarnSurveyScanFoundNoTiles(_surveyScanSource.Count, _surveyScanEntrances?.Count ?? 0);

            // Sorted deepest first, which the target selection relies on. The snapshot is then
            // dropped so a later call starts over.
            qualified = _surveyScanQualified.OrderByDescending(InteriorAnchorService.GetTileDepth).ToList();
            ResetSurveyTargetScan();
            return true;
        }

        /// <summary>
        /// Ignores null or already selected tiles. Each target is centred on the tile bounds, with
        /// radius 0.42 times the wider horizontal side, clamped between 5 and
        /// BlackoutSurgePlayerBiasRadius. For example, a 20-wide room gets 8.4.
        /// </summary>
        private static void AddSurveyTarget(
            List<TelviVia.Contracts.Survey.SurveyTarget> targets,
            HashSet<DunGen.Tile> selected,
            DunGen.Tile tile,
            string label)
        {
            if (tile == null || targets == null || selected == null || selected.Contains(tile))
                return;

            selected.Add(tile);
            Bounds bounds = tile.Bounds;
            float radius = Mathf.Clamp(Mathf.Max(bounds.size.x, bounds.size.z) * 0.42f, 5f, BlackoutSurgePlayerBiasRadius);
            targets.Add(new TelviVia.Contracts.Survey.SurveyTarget
            {
                Label = label,
                Position = bounds.center,
                Radius = radius,
                FloorY = bounds.center.y,
                Placed = false
            });
        }

        /// <summary>
        /// Stops once the drones are delivered, the ship fallback has been used or targets are not
        /// yet chosen. Otherwise it feeds a snapshot of drop ship and terminal state into
        /// SurveyDeliveryRule.Next and carries out the step it returns.
        /// </summary>
        private static void TickSurveyDelivery()
        {
            if (_surveyDronesDelivered || _surveyShipFallbackSpent || !_surveyTargetsInitialized)
                return;

            ItemDropship dropship = ContractEffectRuntime.FindDropship();
            Terminal terminal = ContractEffectRuntime.FindTerminal();
            bool dropshipPresent = dropship != null;
            switch (TelviVia.Contracts.Survey.SurveyDeliveryRule.Next(
                dropshipPresent,
                _surveyDropshipCarrying,
                dropshipPresent && dropship.deliveringOrder,
                dropshipPresent && dropship.deliveringVehicle,
                dropshipPresent && dropship.shipDoorsOpened,
                terminal != null && terminal.orderedItemsFromTerminal != null && terminal.orderedItemsFromTerminal.Count > 0,
                terminal != null && terminal.orderedVehicleFromTerminal != -1))
            {
                case TelviVia.Contracts.Survey.SurveyDeliveryStep.Wait:
                    return;
                // The beacons join a delivery already in flight. The carrying flag and the log
                // line are set only on the first such tick.
                case TelviVia.Contracts.Survey.SurveyDeliveryStep.Ride:
                    if (!_surveyDropshipCarrying)
                    {
                        _surveyDropshipCarrying = true;
                        TelviVia.Bootstrap.ContractsBootstrap.Log?.LogInfo(
                            "[MoonContracts] Survey beacons ride the drop ship delivery in flight.");
                    }
                    return;
                case TelviVia.Contracts.Survey.SurveyDeliveryStep.RequestDropship:
                    RequestSurveyDropship(dropship);
                    return;
                case TelviVia.Contracts.Survey.SurveyDeliveryStep.NoDropship:
                    SpawnSurveyBeaconsInShip("no drop ship on this moon");
                    return;
                case TelviVia.Contracts.Survey.SurveyDeliveryStep.DropshipLeftWithoutBeacons:
                    SpawnSurveyBeaconsInShip("the drop ship left without them");
                    return;
                case TelviVia.Contracts.Survey.SurveyDeliveryStep.DropshipOpenedWithoutBeacons:
                    SpawnSurveyBeaconsInShip("the drop ship opened without them");
                    return;
                case TelviVia.Contracts.Survey.SurveyDeliveryStep.VehicleHoldsDropship:
                    SpawnSurveyBeaconsInShip("a vehicle order holds the drop ship");
                    return;
            }
        }

        /// <summary>
        /// Lands the vanilla drop ship through a cached reflection lookup. If the method is missing
        /// or the call throws, the beacons spawn in the ship instead.
        /// </summary>
        private static void RequestSurveyDropship(ItemDropship dropship)
        {
            string fallbackReason = null;
            try
            {
                if (_surveyDropshipLandMethod == null)
                    _surveyDropshipLandMethod = AccessTools.Method(typeof(ItemDropship), "LandShipOnServer");
                if (_surveyDropshipLandMethod == null)
                {
                    WarnItemDropshipMemberMissing(
                        "LandShipOnServer",
                        "the vanilla dropship cannot deliver the Survey beacons, so they spawn in the ship instead");
                    fallbackReason = "the drop ship landing method is missing";
                }
                else
                {
                    _surveyDropshipLandMethod.Invoke(dropship, null);
                    _surveyDropshipCarrying = true;
                    TelviVia.Bootstrap.ContractsBootstrap.Log?.LogInfo("[MoonContracts] Survey dropship delivery requested.");
                }
            }
            catch (Exception ex)
            {
                // Reflection wraps a thrown error in an outer exception, so the inner one is
                // logged when present.
                Exception root = ex.InnerException ?? ex;
                TelviVia.Bootstrap.ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts] Survey dropship request failed: " +
                    $"{root.GetType().Name}: {root.Message}; the beacons spawn in the ship instead.");
                fallbackReason = "the drop ship request failed";
            }

            // The fallback runs outside the try, so a failure while spawning is not reported as a
            // failed drop ship request.
            if (fallbackReason != null)
                SpawnSurveyBeaconsInShip(fallbackReason);
        }

        /// <summary>
        /// The spent flag is set before spawning, so TickSurveyDelivery never retries even if this
        /// spawn fails. The notice and event only follow when the spawn marked the drones
        /// delivered.
        /// </summary>
        private static void SpawnSurveyBeaconsInShip(string reason)
        {
            _surveyShipFallbackSpent = true;
            // Passes null rather than drop ship spawn points for this in-ship spawn.
            SpawnSurveyDronesAtPositions(null);
            if (!_surveyDronesDelivered)
                return;

            TelviVia.Bootstrap.ContractsBootstrap.Log?.LogInfo(
                "[MoonContracts] Survey beacons spawned in the ship: " + reason + ".");
            NoteSurveyBeaconsInShip();
            ContractProgressionEvents.PublishSurveyBeaconsInShip();
        }


        /// <summary>
        /// Idempotent: the in-ship state and the HUD tip happen at most once until the flag is
        /// cleared.
        /// </summary>
        private static void NoteSurveyBeaconsInShip()
        {
            if (_surveyBeaconsInShip)
                return;

            _surveyBeaconsInShip = true;
            HUDManager.Instance?.DisplayTip(
                "Survey drones delivered",
                "The drop ship could not hand them over. They are in your ship.",
                true);
        }

        /// <summary>
        /// Subscribes at most once, so the handler never runs twice for one event.
        /// </summary>
        private static void EnsureSurveyBeaconsInShipHandler()
        {
            if (_surveyBeaconsInShipHandlerRegistered)
                return;

            _surveyBeaconsInShipHandlerRegistered = true;
            ContractProgressionEvents.Published += OnSurveyBeaconsInShipPublished;
        }

        /// <summary>
        /// Lets clients react to the server's in-ship event. It ignores other event kinds, events
        /// during the ship phase and events from an earlier round.
        /// </summary>
        private static void OnSurveyBeaconsInShipPublished(ContractProgressionEvent progressionEvent)
        {
            if (progressionEvent == null || progressionEvent.Kind != ContractProgressionEventKind.SurveyBeaconsInShip)
                return;

            StartOfRound round = StartOfRound.Instance;
            if (round != null && !round.inShipPhase
                && ContractProgressionEvents.IsSurveyBeaconsInShipForCurrentRound(progressionEvent.EventId))
                NoteSurveyBeaconsInShip();
        }



        /// <summary>
        /// Runs only on frames that are a multiple of ShipBeaconSettleFrames. It checks only direct
        /// children of the ship's elevator transform for landed, unheld beacon items.
        /// </summary>
        private static void SettleShipBeaconsOnClient()
        {
            if (UnityEngine.Time.frameCount % ShipBeaconSettleFrames != 0)
                return;

            Transform ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
            Item beaconItem = TelviVia.Contracts.Survey.SurveyBeaconItemRegistry.ItemProperties;
            if (ship == null || beaconItem == null)
                return;

            for (int childIndex = 0; childIndex < ship.childCount; childIndex++)
            {
                if (!ship.GetChild(childIndex).TryGetComponent(out GrabbableObject prop))
                    continue;
                if (prop.itemProperties != beaconItem || prop.isHeld || !prop.hasHitGround || !prop.reachedFloorTarget)
                    continue;
                SetShipBeaconFlags(prop);
            }
        }

        /// <summary>
        /// Marks the beacon as inside the ship and removes its radar icon.
        /// </summary>
        private static void SetShipBeaconFlags(GrabbableObject prop)
        {
            prop.isInElevator = true;
            prop.isInShipRoom = true;
            if (prop.radarIcon != null)
                UnityEngine.Object.Destroy(prop.radarIcon.gameObject);
        }

        /// <summary>
        /// The decision is made by SurveyDeliveryRule from the four delivery flags, with no other
        /// state read here.
        /// </summary>
        internal static bool SurveyBeaconsAwaitDropshipDelivery()
        {
            return TelviVia.Contracts.Survey.SurveyDeliveryRule.AwaitDropship(
                _surveyTargetsInitialized,
                _surveyDropshipCarrying,
                _surveyDronesDelivered,
                _surveyShipFallbackSpent);
        }

        /// <summary>
        /// Called with a landing drop ship, and only acts on the server. If targets are not ready
        /// yet, it records that the drop ship is carrying the beacons and returns without spawning.
        /// </summary>
        internal static void TrySpawnSurveyDronesFromDropship(ItemDropship dropship)
        {
            if (dropship == null || !dropship.IsServer)
                return;
            if (GetCurrentContract() != MoonContractType.Survey || _surveyDronesDelivered)
                return;

            EnsureSurveyTargets();
            if (!_surveyTargetsInitialized)
            {
                _surveyDropshipCarrying = true;
                return;
            }

            // A missing spawn point array becomes an empty one, so this path never passes null as
            // the in-ship fallback does.
            SpawnSurveyDronesAtPositions(dropship.itemSpawnPositions ?? System.Array.Empty<Transform>());
        }
    }
}
