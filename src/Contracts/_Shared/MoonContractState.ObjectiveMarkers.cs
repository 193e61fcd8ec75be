/*
 * Keeps debug-forced contracts per level slot in step with the round's assignment table. Slots are
 * set, cleared, spent at landing and dropped when the ship leaves; changes are overlaid on the
 * table and replicated. The same class also switches interior powered lights, and builds the CCTV
 * objective markers in a reused buffer, with optional timing. It also finds unlocated objective
 * targets inside the facility, values salvage scrap and clamps shadow raid balance values. The
 * locate tile bounds are cached per dungeon, so PrepareLocateTileBounds must run for the current
 * dungeon before any position can count as inside the facility.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using DunGen;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts.BlackoutAudit;
using TelviVia.Contracts.Lgu;
using TelviVia.Contracts.Payload;
using TelviVia.Contracts.PestControl;
using TelviVia.Contracts.ShadowRaid;
using TelviVia.Contracts.Survey;
using TelviVia.Contracts.WasteDisposal;
using TelviVia.Contracts.Whistleblower;
using TelviVia.Escalations._Shared;
using TelviVia.RoundSetup;
using Random = UnityEngine.Random;

namespace TelviVia.Contracts._Shared
{
    internal static partial class MoonContractState
    {
        // Records the assignment key the level's effect roll was made against,
        // so the roll stays fixed for this round.
        private static void FreezeEffectRollForRound(SelectableLevel level)
        {
            // The return value of GetRolledEffects is discarded. The call is made for its effect,
            // before the key is stored.
            if (IsAssignmentAuthorityRemote()) return;
            GetRolledEffects(level);

            _landedEffectRollKey = GetAssignmentKey(level);
        }

        // Debug forces per level index: each slot holds a sticky force or a
        // force for one landing.
        internal static IReadOnlyDictionary<int, RoundSetupForce<MoonContractType>> ForcedContractSlots
        {
            get
            {
                return ForcedContracts;
            }
        }

        /// <summary>
        /// Both conditions must hold: still in the ship phase, and no new level has started
        /// loading. Callers use this to pass -1 instead of a current level index to the force rule.
        /// </summary>
        internal static bool IsBeforeLanding(StartOfRound start)
        {
            return start.inShipPhase && !start.beganLoadingNewLevel;
        }

        // Gates the debug menu's per-slot contract buttons. Objective-pool
        // contracts are refused when no qualifying interior pool can be built.
        internal static string GetForcedContractRefusal(SelectableLevel level, MoonContractType contract)
        {
            // The detail stays null for contracts that need no interior pool. When a pool is
            // built, it is reset to null, so anything the builder wrote on success never reaches
            // the refusal check.
            string poolRefusalDetail = null;
            if (MoonContractForceRule.NeedsInteriorPool(contract))
            {
                RoundManager round = RoundManager.Instance;
                IntWithRarity[] pool;
                bool built = contract == MoonContractType.BlackoutAudit
                    ? TryBuildBlackoutApprovedDungeonPool(round, level, level, out pool, out poolRefusalDetail)
                    : TryBuildShadowRaidApprovedDungeonPool(round, level, level, out pool, out poolRefusalDetail);
                if (built)
                {
                    poolRefusalDetail = null;
                }
            }

            // The refusal check gets the catalog display name, the planet name, whether the LGU
            // bridge offers the capability, the no-contract flag and any pool detail, and its
            // result is returned unchanged.
            return MoonContractForceRule.Refusal(
                contract,
                MoonContractCatalog.Get(contract).DisplayName,
                level.PlanetName,
                MoonContractLguBridge.IsContractCapabilityAvailable(contract),
                IsNoContractLevel(level),
                poolRefusalDetail);
        }

        internal static void SetForcedContract(int index, MoonContractType contract, bool sticky)
        {
            // Slots are created lazily and reused, so a second force on the same index overwrites
            // the first. Forcing Payload and then Survey on index 3 leaves one slot holding
            // Survey.
            RoundSetupForce<MoonContractType> slot;
            if (!ForcedContracts.TryGetValue(index, out slot))
            {
                slot = new RoundSetupForce<MoonContractType>();
                ForcedContracts[index] = slot;
            }
            slot.Set(contract, sticky);

            // The log reads the level at the same index the slot is keyed by.
            StartOfRound start = StartOfRound.Instance;
            ContractsBootstrap.Log?.LogInfo(string.Format(
                "[MoonContracts] Debug-forced {0} on {1} ({2}).",
                contract,
                FormatLevelForLog(start.levels[index]),
                sticky ? "sticky" : "one landing"));

            // Before the first roll the refresh applies the forces itself; once
            // a table exists the forces are overlaid on it and replicated.
            if (Assignments.Count == 0)
            {
                // It returns here, so the overlay path below only runs once an assignment table
                // already exists.
                RefreshAssignments("debug contract force", true, false);
                return;
            }
            // The overlay must come before the snapshot, so the replicated table already carries
            // the forces; the ship monitor is refreshed last to show the result.
            ApplyForcedContractOverlay(start);
            SendAssignmentSnapshot();
            MoonContractShipMonitor.RefreshCurrent();
        }

        // index < 0 clears every slot; otherwise only that slot. Returns the
        // number of forces removed.
        internal static int ClearForcedContracts(int index, bool lobbyEnd)
        {
            // ForcedContractKeys is a shared scratch list. Matching keys are gathered first and
            // removed afterwards, because removing from a dictionary during its own foreach
            // throws.
            ForcedContractKeys.Clear();
            foreach (int key in ForcedContracts.Keys)
            {
                if (index < 0 || key == index)
                {
                    ForcedContractKeys.Add(key);
                }
            }

            for (int i = 0; i < ForcedContractKeys.Count; i++)
            {
                ForcedContracts.Remove(ForcedContractKeys[i]);
            }

            // The count is taken before the re-pick steps and is returned on every path after this
            // point. With slots {1, 4}: index -1 removes 2, index 4 removes 1 and index 7 removes
            // 0. ForcedContractKeys still holds the removed keys for the loop below.
            int removed = ForcedContractKeys.Count;
            // The removed keys are passed to the rule first. On lobby end the ended one-shot list
            // is then emptied, which also drops anything just added to it.
            MoonContractForceRule.AddEndedOneShotKeys(ForcedContractKeys, lobbyEnd, EndedOneShotContractIndices);
            if (lobbyEnd)
            {
                EndedOneShotContractIndices.Clear();
            }

            StartOfRound start = StartOfRound.Instance;
            // Forces are still removed in these cases, but no fresh pick is made: nothing was
            // removed, there are no levels, or no assignment table has been rolled yet.
            if (ForcedContractKeys.Count == 0 || start == null || start.levels == null ||
                Assignments.Count == 0)
            {
                return removed;
            }

            int[] levelIds = BuildLevelIds(start.levels);
            // Each cleared slot gets a fresh pick from the round's roll; the
            // force rule decides how the pick is applied before and after landing.
            bool beforeLanding = lobbyEnd || IsBeforeLanding(start);
            // A lobby end counts as before landing. In both cases the local level index is -1.
            int localLevelIndex = beforeLanding ? -1 : FindLevelIndex(start.currentLevel);
            // Every cleared slot in this pass shares one seed and one ContractRollInputs instance.
            int pickSeed = RolledAssignmentSeed(start);
            MoonContractState.ContractRollInputs taken = new MoonContractState.ContractRollInputs();
            for (int i = 0; i < ForcedContractKeys.Count; i++)
            {
                int cleared = ForcedContractKeys[i];
                // A slot can be keyed by an index that the current levels array no longer has, or
                // that holds a null level; such slots get no pick.
                if (cleared >= start.levels.Length || start.levels[cleared] == null)
                {
                    continue;
                }
                string rerollRefusal;
                MoonContractForceRule.SetPick(Assignments, LockedAssignments, levelIds, cleared,
                    PickContractForLevel(start.levels[cleared], pickSeed, taken, out rerollRefusal),
                    beforeLanding, localLevelIndex);
            }

            // On lobby end nothing is replicated and the ship monitor is not refreshed. Only the
            // local table is updated.
            if (!lobbyEnd)
            {
                SendAssignmentSnapshot();
                MoonContractShipMonitor.RefreshCurrent();
            }

            return removed;
        }

        /// <summary>
        /// Every slot is told that a landing started, but only the slot for the level being landed
        /// on is used.
        /// </summary>
        internal static void NoteForcedContractLandingStarted()
        {
            if (ForcedContracts.Count == 0)
            {
                return;
            }

            foreach (RoundSetupForce<MoonContractType> slot in ForcedContracts.Values)
            {
                slot.NoteLandingStarted();
            }

            // A missing StartOfRound or current level leads to a negative index through
            // FindLevelIndex, and the method returns before any slot is used.
            SelectableLevel level = StartOfRound.Instance?.currentLevel;
            int index = FindLevelIndex(level);
            RoundSetupForce<MoonContractType> landedSlot;
            if (index < 0 || !ForcedContracts.TryGetValue(index, out landedSlot))
            {
                return;
            }

            MoonContractType landed;
            // If the slot has nothing to use, there is nothing to log.
            if (!landedSlot.TryUse(out landed))
            {
                return;
            }

            // A force spent by this use is removed.
            if (!landedSlot.IsSet)
            {
                ForcedContracts.Remove(index);
                NoteEndedOneShot(index);
            }

            // The log shows both the forced contract and what the table holds for the level, so
            // any gap between them is visible.
            ContractsBootstrap.Log?.LogInfo(string.Format(
                "[MoonContracts] Landing on {0} with debug-forced {1}; the table holds {2}.",
                FormatLevelForLog(level),
                landed,
                GetContractForLevel(level)));
        }

        /// <summary>
        /// Every slot is told the ship left. Slots no longer set afterwards are removed and
        /// recorded as ended one-shots.
        /// </summary>
        internal static void NoteForcedContractShipLeft()
        {
            if (ForcedContracts.Count == 0)
            {
                return;
            }

            ForcedContractKeys.Clear();
            foreach (KeyValuePair<int, RoundSetupForce<MoonContractType>> slot in ForcedContracts)
            {
                slot.Value.NoteShipLeft();
                if (!slot.Value.IsSet)
                {
                    ForcedContractKeys.Add(slot.Key);
                }
            }

            // Modifying ForcedContracts inside the iteration above would throw
            // "Collection was modified"; removal happens after the enumeration.
            for (int i = 0; i < ForcedContractKeys.Count; i++)
            {
                ForcedContracts.Remove(ForcedContractKeys[i]);
                NoteEndedOneShot(ForcedContractKeys[i]);
            }
        }

        /// <summary>
        /// Keeps the ended index list free of duplicates with a linear Contains check.
        /// </summary>
        private static void NoteEndedOneShot(int index)
        {
            if (!EndedOneShotContractIndices.Contains(index))
            {
                EndedOneShotContractIndices.Add(index);
            }
        }

        /// <summary>
        /// Does nothing when no forces exist. Before landing it passes -1 as the local level index,
        /// otherwise the index of the current level.
        /// </summary>
        private static void ApplyForcedContractOverlay(StartOfRound start)
        {
            if (ForcedContracts.Count == 0)
            {
                return;
            }

            bool beforeLanding = IsBeforeLanding(start);
            MoonContractForceRule.Overlay(
                Assignments,
                LockedAssignments,
                ForcedContracts,
                BuildLevelIds(start.levels),
                beforeLanding,
                beforeLanding ? -1 : FindLevelIndex(start.currentLevel));
        }

        /// <summary>
        /// The ids stay aligned with the levels array by position, and null levels get
        /// int.MinValue. Levels [A id 0, null, C id 5] give [0, int.MinValue, 5].
        /// </summary>
        private static int[] BuildLevelIds(SelectableLevel[] levels)
        {
            int[] ids = new int[levels.Length];
            for (int i = 0; i < levels.Length; i++)
            {
                ids[i] = levels[i] != null ? levels[i].levelID : int.MinValue;
            }
            return ids;
        }

        /// <summary>
        /// Sets the "on" bool on each non-null powered-light animator. A missing list is a no-op.
        /// </summary>
        private static void SetPoweredLightAnimators(bool on)
        {
            RoundManager round = RoundManager.Instance;
            if (round?.allPoweredLightsAnimators == null)
            {
                return;
            }

            foreach (Animator animator in round.allPoweredLightsAnimators)
            {
                if (animator != null)
                {
                    animator.SetBool("on", on);
                }
            }
        }

        /// <summary>
        /// Refreshes the light lists only when either list is null or empty, and not while the
        /// per-round suppress flag is set.
        /// </summary>
        private static void EnsurePoweredLightListsRefreshed(RoundManager round)
        {
            if (round == null)
            {
                return;
            }

            // Example: 0 animators and 12 lights triggers a refresh. If the refresh still finds 0
            // animators and 12 lights, the flag stays set and later calls stop at the next check.
            bool animatorsMissing = round.allPoweredLightsAnimators == null || round.allPoweredLightsAnimators.Count == 0;
            bool lightsMissing = round.allPoweredLights == null || round.allPoweredLights.Count == 0;
            if (!animatorsMissing && !lightsMissing)
            {
                return;
            }

            if (_poweredLightAnimatorsAbsentThisRound)
            {
                return;
            }

            // RefreshLightsList repopulates both lists from the loaded interior. The flag is set
            // first, so the re-entrant call from its postfix (the blackout force) returns early.
            _poweredLightAnimatorsAbsentThisRound = true;
            round.RefreshLightsList();

            // Lights are counted as 0 when the list is null, so a null list counts as having no
            // lights.
            bool animatorsStillMissing = round.allPoweredLightsAnimators == null || round.allPoweredLightsAnimators.Count == 0;
            int lightsCount = round.allPoweredLights != null ? round.allPoweredLights.Count : 0;
            // Stop if animators now exist, or if there are no lights at all; only lights without
            // animators keeps the suppress flag.
            if (!animatorsStillMissing || lightsCount == 0)
            {
                // Clearing the flag lets a later call refresh again if the lists empty out.
                _poweredLightAnimatorsAbsentThisRound = false;
                return;
            }

            ContractsBootstrap.Log?.LogInfo(string.Format(
                "[MoonContracts] Interior exposes {0} powered light(s) with no powered-light animators; suppressing further RefreshLightsList calls for this round.",
                lightsCount));
        }

        /// <summary>
        /// Switches the Light components themselves, separately from the animator bool set by
        /// SetPoweredLightAnimators.
        /// </summary>
        private static void SetPoweredLights(bool on)
        {
            RoundManager round = RoundManager.Instance;
            if (round?.allPoweredLights == null)
            {
                return;
            }

            foreach (Light light in round.allPoweredLights)
            {
                if (light != null)
                {
                    light.enabled = on;
                }
            }
        }

        // Updates the shadow raid's objective marker state, timed when
        // performance timing logging is on.
        private static void UpdateShadowRaidMarkerState()
        {
            // Without timing the marker update runs directly. With timing the marker count is
            // reset, the work runs inside a collection scope tied to MarkerTimingRecorder, and the
            // elapsed time is reported before that scope is disposed.
            if (ContractsBootstrap.PerformanceTimingLogging?.Value != true)
            {
                ShadowRaidContract.UpdateObjectiveMarkerState();
                return;
            }

            _markerTimingCount = 0;
            long start = Stopwatch.GetTimestamp();
            using (MoonContractTimingScope.Collection collection = new MoonContractTimingScope.Collection(MarkerTimingRecorder))
            {
                using (new MoonContractTimingScope("ShadowRaid.Markers.Prepare"))
                {
                    ShadowRaidContract.UpdateObjectiveMarkerState();
                }
                ReportMarkerTiming(ContractRuntimeFrameBudget.ElapsedMilliseconds(start));
            }
        }

        /// <summary>
        /// Same timing pattern as the shadow raid update, but the return sits inside a try. The
        /// finally block reports the elapsed time even when the method returns from inside the
        /// scopes.
        /// </summary>
        internal static IReadOnlyList<MoonContractObjectiveMarker> GetCctvObjectiveMarkers()
        {
            if (ContractsBootstrap.PerformanceTimingLogging?.Value != true)
            {
                return CollectCctvObjectiveMarkers();
            }

            _markerTimingCount = 0;
            long start = Stopwatch.GetTimestamp();
            using (MoonContractTimingScope.Collection collection = new MoonContractTimingScope.Collection(MarkerTimingRecorder))
            {
                try
                {
                    using (new MoonContractTimingScope("GetCctvObjectiveMarkers"))
                    {
                        return CollectCctvObjectiveMarkers();
                    }
                }
                finally
                {
                    ReportMarkerTiming(ContractRuntimeFrameBudget.ElapsedMilliseconds(start));
                }
            }
        }

        // CCTV footage marks the contract's objects: a shadow-raid crate, the
        // payload cart, the waste incinerator, the pest control rig, the
        // blackout breaker boxes, survey areas, LGU targets and the
        // whistleblower witness.
        private static IReadOnlyList<MoonContractObjectiveMarker> CollectCctvObjectiveMarkers()
        {
            // The same buffer instance is cleared and returned on every call. A caller's list is
            // overwritten by the next call and must not be kept.
            List<MoonContractObjectiveMarker> markers = CctvObjectiveMarkerBuffer;
            markers.Clear();

            long cargoStart = MoonContractTimingScope.Timestamp();
            // A live, closed, visible cargo crate is marked when it is retrieval
            // cargo or the current contract is the shadow raid.
            IReadOnlyList<ShadowRaidCargoCrate> crates = ShadowRaidCargoCrate.Live;
            for (int i = 0; i < crates.Count; i++)
            {
                ShadowRaidCargoCrate crate = crates[i];
                if (crate == null)
                {
                    continue;
                }
                if (!crate.IsLiveThisRound)
                {
                    continue;
                }
                if (crate.Opened || crate.VisualRenderersSuppressed)
                {
                    continue;
                }
                // GetCurrentContract is read again for each crate that reaches this check.
                if (crate.IsRetrievalCargo || GetCurrentContract() == MoonContractType.ShadowRaid)
                {
                    AddCctvMarker(markers, "BLACKSITE CRATE", crate.InteractionPosition, 0.8f, 0, false, crate);
                }
            }
            MoonContractTimingScope.Record("GetCctvObjectiveMarkers.CargoCrates", cargoStart);

            // Crate markers are added before this gate, so retrieval cargo still shows when no
            // contract runtime is active. Shadow raid passes the gate even when its runtime is
            // inactive.
            MoonContractType contract = GetCurrentContract();
            if (contract != MoonContractType.ShadowRaid && !IsContractRuntimeActive())
            {
                return markers;
            }
            // Any contract type without a case adds nothing beyond the crate markers.
            switch (contract)
            {
                case MoonContractType.Whistleblower:
                    using (new MoonContractTimingScope("GetCctvObjectiveMarkers.Whistleblower"))
                    {
                        AddWhistleblowerCctvMarkers(markers);
                    }
                    break;
                case MoonContractType.BlackoutAudit:
                    using (new MoonContractTimingScope("GetCctvObjectiveMarkers.BlackoutAudit"))
                    {
                        AddBlackoutCctvMarkers(markers);
                    }
                    break;
                case MoonContractType.ShadowRaid:
                    using (new MoonContractTimingScope("GetCctvObjectiveMarkers.ShadowRaid"))
                    {
                        AddShadowRaidCctvMarkers(markers);
                    }
                    break;
                case MoonContractType.Survey:
                    using (new MoonContractTimingScope("GetCctvObjectiveMarkers.Survey"))
                    {
                        AddSurveyCctvMarkers(markers);
                    }
                    break;
                case MoonContractType.Payload:
                    using (new MoonContractTimingScope("GetCctvObjectiveMarkers.Payload"))
                    {
                        AddPayloadCctvMarkers(markers);
                    }
                    break;
                case MoonContractType.WasteDisposal:
                    using (new MoonContractTimingScope("GetCctvObjectiveMarkers.WasteDisposal"))
                    {
                        AddWasteDisposalCctvMarkers(markers);
                    }
                    break;
                case MoonContractType.PestControl:
                    using (new MoonContractTimingScope("GetCctvObjectiveMarkers.PestControl"))
                    {
                        AddPestControlCctvMarkers(markers);
                    }
                    break;
                case MoonContractType.LguDataRetrieval:
                case MoonContractType.LguExtermination:
                case MoonContractType.LguExtraction:
                case MoonContractType.LguExorcism:
                case MoonContractType.LguDefusal:
                    using (new MoonContractTimingScope("GetCctvObjectiveMarkers.Lgu"))
                    {
                        AddLguCctvMarkers(markers, contract);
                    }
                    break;
            }
            return markers;
        }

        /// <summary>
        /// The bounds are cached once per dungeon instance, and the same dungeon is skipped. The
        /// dungeon is recorded before its tile list is checked, so a dungeon whose AllTiles is null
        /// keeps zero bounds and is not rescanned.
        /// </summary>
        internal static void PrepareLocateTileBounds()
        {
            Dungeon dungeon = ResolveCurrentDungeon();
            if (dungeon == null || dungeon == _locateTileBoundsDungeon)
            {
                return;
            }

            _locateTileBoundsDungeon = dungeon;
            _locateTileBoundsCount = 0;
            IReadOnlyList<Tile> tiles = dungeon.AllTiles;
            if (tiles == null)
            {
                return;
            }

            int length = tiles.Count;
            if (_locateTileBounds.Length < length)
            {
                // The buffer grows to the next power of two and never shrinks. Null tiles are
                // skipped, so the count can be below the length. With 37 tiles, 2 of them null,
                // and a 32-slot buffer: it grows to 64 and the count ends at 35.
                _locateTileBounds = new Bounds[Mathf.NextPowerOfTwo(length)];
            }

            for (int i = 0; i < length; i++)
            {
                Tile tile = tiles[i];
                if (tile != null)
                {
                    _locateTileBounds[_locateTileBoundsCount++] = tile.Bounds;
                }
            }
        }

        /// <summary>
        /// Follows the round, runtime generator and current dungeon chain, and returns null at the
        /// first missing link.
        /// </summary>
        private static Dungeon ResolveCurrentDungeon()
        {
            RoundManager round = RoundManager.Instance;
            RuntimeDungeon runtime = round != null ? round.dungeonGenerator : null;
            return runtime != null && runtime.Generator != null ? runtime.Generator.CurrentDungeon : null;
        }

        /// <summary>
        /// The list is cleared only after its null check. It returns false when no runtime is
        /// active, when the contract has no locate row, or when its objective is already finished.
        /// For single-target contracts foundCount is 0 or 1; blackout audit reports its own count
        /// of found zones.
        /// </summary>
        internal static bool CollectLocateTargets(
            List<Component> insideTargets,
            out string rowKey,
            out bool rowFound,
            out int foundCount)
        {
            rowKey = null;
            rowFound = false;
            foundCount = 0;
            if (insideTargets == null)
            {
                return false;
            }
            insideTargets.Clear();
            if (!IsContractRuntimeActive())
            {
                return false;
            }
            MoonContractType contract = GetCurrentContract();
            switch (contract)
            {
                case MoonContractType.WasteDisposal:
                {
                    WasteDisposalIncineratorController incinerator = WasteDisposalContract.ActiveIncinerator;
                    if (incinerator == null || incinerator.IsComplete)
                    {
                        return false;
                    }
                    rowKey = "waste.locate";
                    rowFound = WasteDisposalContract.Located;
                    AddTileInsideTarget(insideTargets, incinerator, rowFound);
                    break;
                }
                case MoonContractType.PestControl:
                {
                    PestControlTrapController trap = PestControlContract.ActiveTrap;
                    if (trap == null || trap.FootprintMeters <= 0f ||
                        PestControlCaptureProgress.IsSatisfied(trap.CapturedTotal, PestControlContract.GetCapturesRequired()))
                    {
                        return false;
                    }
                    rowKey = "pest.locate";
                    rowFound = PestControlContract.Located;
                    AddTileInsideTarget(insideTargets, trap, rowFound);
                    break;
                }
                case MoonContractType.Payload:
                {
                    PayloadCartController cart = PayloadContract.ActiveCart;
                    if (cart == null || cart.IsDelivered || cart.IsFailed)
                    {
                        return false;
                    }
                    rowKey = "payload.locate";
                    // The cart counts as found once located or once it is outside. Outside carts
                    // are never listed as inside targets.
                    rowFound = cart.IsLocated || cart.IsOutside;
                    AddTileInsideTarget(insideTargets, cart, rowFound);
                    break;
                }
                case MoonContractType.BlackoutAudit:
                    if (!CollectBlackoutLocateTargets(insideTargets, out foundCount))
                    {
                        return false;
                    }
                    rowKey = BlackoutLocateKey;
                    // The row is found when every zone is found or restored. A null zone counts
                    // toward Count but never toward foundCount.
                    rowFound = foundCount >= BlackoutBreakerZones.Count;
                    return true;
                case MoonContractType.Whistleblower:
                {
                    WhistleblowerEnemyAI witness = _whistleblowerEnemy;
                    if (witness == null || witness.Neutralized || _whistleblowerNeutralized || _whistleblowerExtracted)
                    {
                        return false;
                    }
                    rowKey = "whistleblower.locate";
                    // The witness is checked with its own IsInsideFacility flag rather than the
                    // cached tile bounds.
                    rowFound = witness.IsObservedRecently || witness.IsInCustody;
                    if (!rowFound && witness.IsInsideFacility)
                    {
                        insideTargets.Add(witness);
                    }
                    break;
                }
                case MoonContractType.LguDataRetrieval:
                case MoonContractType.LguExtermination:
                case MoonContractType.LguExtraction:
                case MoonContractType.LguExorcism:
                case MoonContractType.LguDefusal:
                {
                    Component lure;
                    if (!LguContractRuntime.TryGetLocateState(contract, out rowKey, out rowFound, out lure))
                    {
                        return false;
                    }
                    // An LGU lure is listed only while its GameObject is active in the hierarchy.
                    if (lure != null && lure.gameObject.activeInHierarchy)
                    {
                        AddTileInsideTarget(insideTargets, lure, rowFound);
                    }
                    break;
                }
                default:
                    return false;
            }
            // Blackout audit returned earlier with its own count, so this only covers
            // single-target rows.
            foundCount = rowFound ? 1 : 0;
            return true;
        }

        private static bool CollectBlackoutLocateTargets(List<Component> insideTargets, out int foundCount)
        {
            foundCount = 0;
            // Returns false when blackout is unsupported this round, already completed, or has no
            // zones. In that case there is no locate row.
            if (_blackoutUnsupportedThisRound || _blackoutCompleted || BlackoutBreakerZones.Count == 0)
            {
                return false;
            }

            for (int i = 0; i < BlackoutBreakerZones.Count; i++)
            {
                BlackoutBreakerZone zone = BlackoutBreakerZones[i];
                if (zone == null)
                {
                    continue;
                }
                if (zone.Found || zone.Restored)
                {
                    foundCount++;
                    continue;
                }
                // Breakers of unfound zones are listed only when they fall inside the cached
                // facility tile bounds.
                if (zone.Breaker != null && IsInsideFacilityTiles(zone.Breaker.transform.position))
                {
                    insideTargets.Add(zone.Breaker);
                }
            }
            return true;
        }

        /// <summary>
        /// Lists the target only while its row is unfound and its position lies within the facility
        /// tile bounds.
        /// </summary>
        private static void AddTileInsideTarget(List<Component> insideTargets, Component target, bool rowFound)
        {
            if (!rowFound && target != null && IsInsideFacilityTiles(target.transform.position))
            {
                insideTargets.Add(target);
            }
        }

        /// <summary>
        /// Returns false unless the cached bounds belong to the current dungeon. Each axis is
        /// widened by BlackoutBreakerDistressMaxForward on both sides. A tile spanning x 0 to 20
        /// accepts x up to 20 plus that margin, and the first tile that matches returns true.
        /// </summary>
        private static bool IsInsideFacilityTiles(Vector3 position)
        {
            Dungeon dungeon = ResolveCurrentDungeon();
            if (dungeon == null || dungeon != _locateTileBoundsDungeon)
            {
                return false;
            }
            for (int i = 0; i < _locateTileBoundsCount; i++)
            {
                Bounds bounds = _locateTileBounds[i];
                if (position.x >= bounds.min.x - BlackoutBreakerDistressMaxForward &&
                    position.x <= bounds.max.x + BlackoutBreakerDistressMaxForward &&
                    position.z >= bounds.min.z - BlackoutBreakerDistressMaxForward &&
                    position.z <= bounds.max.z + BlackoutBreakerDistressMaxForward &&
                    position.y >= bounds.min.y - BlackoutBreakerDistressMaxForward &&
                    position.y <= bounds.max.y + BlackoutBreakerDistressMaxForward)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The witness is colour kind 0 once in custody and 1 otherwise. The marker follows the
        /// enemy component.
        /// </summary>
        private static void AddWhistleblowerCctvMarkers(List<MoonContractObjectiveMarker> markers)
        {
            EnsureWhistleblowerTarget();
            if (_whistleblowerEnemy == null || _whistleblowerNeutralized)
            {
                return;
            }
            AddCctvMarker(markers, "WITNESS", _whistleblowerEnemy.MarkerPosition, 1.8f, _whistleblowerEnemy.IsInCustody ? 0 : 1, false, _whistleblowerEnemy);
        }

        /// <summary>
        /// With zones, each unrestored breaker is labelled by its 1-based index, so zone.Index 0
        /// shows as BREAKER 1. The single breaker box is used only when there are no zones. Once
        /// the audit is completed, neither branch adds anything.
        /// </summary>
        private static void AddBlackoutCctvMarkers(List<MoonContractObjectiveMarker> markers)
        {
            EnsureBlackoutAudit();
            if (BlackoutBreakerZones.Count > 0 && !_blackoutCompleted)
            {
                foreach (BlackoutBreakerZone zone in BlackoutBreakerZones)
                {
                    if (zone?.Breaker == null || zone.Restored)
                    {
                        continue;
                    }
                    AddCctvMarker(
                        markers,
                        string.Format("BREAKER {0}", zone.Index + 1),
                        zone.Breaker.transform.position + Vector3.up * 1f,
                        1.45f,
                        0,
                        false,
                        zone.Breaker);
                }
            }
            else if (_blackoutBreaker != null && !_blackoutCompleted)
            {
                AddCctvMarker(markers, "BREAKER BOX", _blackoutBreaker.transform.position + Vector3.up * 1f, 1.45f, 0, false, _blackoutBreaker);
            }
        }

        private static void AddShadowRaidCctvMarkers(List<MoonContractObjectiveMarker> markers)
        {
            // The contract's own objective-marker list is the single source.
            ShadowRaidContract.AddObjectiveMarkers(markers);
        }

        /// <summary>
        /// Placed targets are skipped, but labels and keys use the list index, so the remaining
        /// targets keep their numbers. The survey:i key gives each area marker an identity without
        /// a target component.
        /// </summary>
        private static void AddSurveyCctvMarkers(List<MoonContractObjectiveMarker> markers)
        {
            EnsureSurveyTargets();
            if (_surveyTargets == null)
            {
                return;
            }
            for (int i = 0; i < _surveyTargets.Count; i++)
            {
                SurveyTarget target = _surveyTargets[i];
                if (target.Placed)
                {
                    continue;
                }
                AddCctvMarker(markers, string.Format("SURVEY {0}", i + 1), target.Position + Vector3.up * BlackoutRestoreFlickerBatchSeconds, target.Radius, 0, false, null, true, string.Format("survey:{0}", i));
            }
        }

        /// <summary>
        /// Colour kind is 0 while the cart is attached. Unlike the locate row, a failed cart is
        /// still marked here.
        /// </summary>
        private static void AddPayloadCctvMarkers(List<MoonContractObjectiveMarker> markers)
        {
            PayloadCartController cart = PayloadContract.ActiveCart;
            if (cart == null || cart.IsDelivered)
            {
                return;
            }
            AddCctvMarker(markers, "PAYLOAD", cart.MarkerPosition, BlackoutBreakerBodyRendererMaxSize, cart.IsAttached ? 0 : 1, false, cart);
        }

        private static void AddWasteDisposalCctvMarkers(List<MoonContractObjectiveMarker> markers)
        {
            WasteDisposalIncineratorController incinerator = WasteDisposalContract.ActiveIncinerator;
            if (incinerator == null || incinerator.IsComplete)
            {
                return;
            }
            // The marker stays colour kind 1 while staged value is below required. Staged 80
            // against required 150 gives 1.
            int colorKind = incinerator.StagedValue < incinerator.RequiredValue ? 1 : 0;
            AddCctvMarker(markers, "INCINERATOR", incinerator.MarkerPosition, 1.8f, colorKind, false, incinerator);
        }

        private static void AddPestControlCctvMarkers(List<MoonContractObjectiveMarker> markers)
        {
            PestControlTrapController trap = PestControlContract.ActiveTrap;
            if (trap == null || PestControlCaptureProgress.IsSatisfied(trap.CapturedTotal, PestControlContract.GetCapturesRequired()))
            {
                return;
            }
            // Turns to colour kind 0 once a specimen is lured. The marker disappears once captures
            // are satisfied.
            AddCctvMarker(markers, "PEST CONTROL RIG", trap.MarkerPosition, 1.8f, trap.SpecimenLured ? 0 : 1, false, trap);
        }

        private static void AddLguCctvMarkers(List<MoonContractObjectiveMarker> markers, MoonContractType contract)
        {
            string label;
            Vector3 position;
            bool targetComplete;
            Component followTarget;
            if (!LguContractRuntime.TryGetCctvMarker(contract, out label, out position, out targetComplete, out followTarget))
            {
                return;
            }
            // Only the exorcism marker is drawn as an area and follows its
            // object's live position.
            bool ownsEntity = contract == MoonContractType.LguExorcism;
            // The exorcism marker takes the follow target's live position, overriding the position
            // the runtime supplied.
            if (ownsEntity && followTarget != null)
            {
                position = followTarget.transform.position + Vector3.up * BlackoutRestoreFlickerBatchSeconds;
            }
            AddCctvMarker(
                markers,
                label,
                position,
                BlackoutBreakerBodyRendererMaxSize,
                targetComplete ? 0 : 1,
                targetComplete,
                followTarget,
                ownsEntity);
        }

        /// <summary>
        /// Markers with a NaN position coordinate are dropped. The key is the explicit key if
        /// given, otherwise the target's instance id, otherwise the label, so untargeted markers
        /// with the same label share a key. A blank label becomes OBJECTIVE. The radius is clamped
        /// to at least 0.35 and at most 4 for points, or BlackoutUnresolvedWarnSeconds for areas;
        /// 0.1 becomes 0.35 and a point radius of 6 becomes 4.
        /// </summary>
        private static void AddCctvMarker(
            List<MoonContractObjectiveMarker> markers,
            string label,
            Vector3 position,
            float radius,
            int colorKind,
            bool isComplete = false,
            Component target = null,
            bool isArea = false,
            string key = null)
        {
            if (markers == null)
            {
                return;
            }
            if (float.IsNaN(position.x) || float.IsNaN(position.y) || float.IsNaN(position.z))
            {
                return;
            }
            markers.Add(new MoonContractObjectiveMarker
            {
                Key = key ?? (target != null ? "object:" + target.GetInstanceID() : label),
                Target = target,
                IsArea = isArea,
                Label = string.IsNullOrWhiteSpace(label) ? "OBJECTIVE" : label,
                Position = position,
                Radius = Mathf.Clamp(radius, 0.35f, isArea ? BlackoutUnresolvedWarnSeconds : 4f),
                ColorKind = colorKind,
                IsComplete = isComplete
            });
        }

        /// <summary>
        /// Scans every GrabbableObject in the scene on each call and sums scrap that is in the ship
        /// room or the elevator. Negative scrap values count as 0.
        /// </summary>
        internal static int GetShipScrapValue()
        {
            int total = 0;
            foreach (GrabbableObject obj in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                if (obj == null || obj.itemProperties == null || !obj.itemProperties.isScrap)
                {
                    continue;
                }
                if (!obj.isInShipRoom && !obj.isInElevator)
                {
                    continue;
                }
                total += Mathf.Max(0, obj.scrapValue);
            }
            return total;
        }

        // The salvage denominator only grows: it is the highest ship-plus-interior
        // scrap total seen so far.
        internal static int GetKnownSalvageTotalValue()
        {
            int currentShip = GetShipScrapValue();
            int currentInterior = GetInteriorScrapValue();
            int current = Mathf.Max(0, currentShip + currentInterior);
            _salvageKnownTotalValue = Mathf.Max(_salvageKnownTotalValue, current);
            return Mathf.Max(1, _salvageKnownTotalValue);
        }

        internal static bool CurrentLevelSupportsSalvageContract()
        {
            SelectableLevel level = StartOfRound.Instance?.currentLevel;
            return level != null && !IsNoContractLevel(level);
        }

        /// <summary>
        /// A level that does not qualify gets a new empty list. Otherwise the single objective
        /// pairs the ship value with the known total, for example 300 against 500.
        /// </summary>
        private static List<MoonContractObjective> GetSalvageObjectives()
        {
            if (!CurrentLevelSupportsSalvageContract())
            {
                return new List<MoonContractObjective>();
            }
            // One aggregate objective: scrap value in the ship against the
            // known total.
            int remainingValue = GetShipScrapValue();
            int totalValue = GetKnownSalvageTotalValue();
            return new List<MoonContractObjective>
            {
                new MoonContractObjective("Collect the scrap", remainingValue, totalValue, false, MoonContractObjectiveKind.Status, "salvage.remaining", false, false)
            };
        }

        /// <summary>
        /// An item counts here only if it is in the factory and neither in the ship room nor in the
        /// elevator. This keeps it from also being counted in the ship total.
        /// </summary>
        private static int GetInteriorScrapValue()
        {
            int total = 0;
            foreach (GrabbableObject obj in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                if (obj == null || obj.itemProperties == null || !obj.itemProperties.isScrap)
                {
                    continue;
                }
                if (!obj.isInFactory || obj.isInShipRoom || obj.isInElevator)
                {
                    continue;
                }
                total += Mathf.Max(0, obj.scrapValue);
            }
            return total;
        }

        /// <summary>
        /// The configured drill time for the current risk tier is clamped to 5 to 300 seconds.
        /// </summary>
        internal static float GetShadowRaidDrillDurationSecondsForCurrentMoon()
        {
            return Mathf.Clamp(ContractsBootstrap.ShadowRaidBalance.ForRisk(GetCurrentRiskTier()).DrillDurationSeconds.Value, 5f, 300f);
        }

        /// <summary>
        /// Returns 0 when no containers are available. Otherwise the configured count is clamped to
        /// between 1 and the available count: config 4 with 2 available gives 2, and config 0 with
        /// 3 available gives 1.
        /// </summary>
        internal static int GetShadowRaidContainerCountForCurrentMoon(int availableCount)
        {
            if (availableCount <= 0)
            {
                return 0;
            }
            return Mathf.Clamp(ContractsBootstrap.ShadowRaidBalance.ForRisk(GetCurrentRiskTier()).ContainerCount.Value, 1, availableCount);
        }
    }
}
