/*
 * Keeps the per-moon contract assignment state consistent between host and clients, and supplies
 * helpers that the roll and fixture code needs. Constellation lookups read a cached moon map that
 * is re-read when the file's write time changes; weight overrides and eligibility checks then
 * consult the constellations that list a level. The host computes deterministic cycle keys and
 * seeds, then broadcasts a snapshot holding each level's contract, lock and no-contract flags, an
 * optional progress trailer and an effect-summary table. Clients validate that snapshot and apply
 * it into the shared Assignments, LockedAssignments, verdict and summary tables. The blackout
 * helpers choose a breaker template and turn a planned wall pose into a floor-anchored mount pose
 * or a reject reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts.Lgu;
using TelviVia.Facility.Interior;
using TelviVia.Facility.Interior.Placement;
using TelviVia.Contracts.BlackoutAudit;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Modules.Net;
using ZENRIRIXCore.Modules.Quota;
using ZENRIRIXCore.Moons;

namespace TelviVia.Contracts._Shared;

internal static partial class MoonContractState
{
    /// <summary>
    /// Applies overrides for every constellation that lists this level, in the order
    /// GetConstellationKeysForLevel returns them. Within each key, every override entry whose name
    /// matches is applied, so when several entries set the same contract the last one applied wins.
    /// A level in no constellation, or an empty override table, leaves weights untouched.
    /// </summary>
    private static void ApplyConstellationWeightOverrides(SelectableLevel level, Dictionary<MoonContractType, int> weights, ContractRollInputs inputs)
    {
        if (level == null || weights == null) return;

        Dictionary<string, Dictionary<MoonContractType, int>> overrides = inputs.ConstellationWeights;
        if (overrides.Count == 0) return;

        IReadOnlyList<string> keys = GetConstellationKeysForLevel(level, inputs);
        for (int ci = 0; ci < keys.Count; ci++)
        {
            string key = keys[ci];
            // Every override entry is tested against each constellation key, so the cost is keys
            // times override entries.
            Dictionary<string, Dictionary<MoonContractType, int>>.Enumerator overrideEnum = overrides.GetEnumerator();
            while (overrideEnum.MoveNext())
            {
                KeyValuePair<string, Dictionary<MoonContractType, int>> pair = overrideEnum.Current;
                if (!ContractConfigRules.NameMatches(key, pair.Key)) continue;
                ApplyWeightOverrides(weights, pair.Value);
            }
        }
    }

    /// <summary>
    /// Writes each override into weights, adding contracts that had no weight yet. Negative values
    /// are stored as 0, so an override of -5 gives a weight of 0 rather than subtracting anything.
    /// </summary>
    private static void ApplyWeightOverrides(Dictionary<MoonContractType, int> weights, Dictionary<MoonContractType, int> overrides)
    {
        if (weights == null || overrides == null) return;

        foreach (KeyValuePair<MoonContractType, int> pair in overrides)
            weights[pair.Key] = Mathf.Max(0, pair.Value);
    }

    /// <summary>
    /// Returns Allowed for a null level or None before any lookup. Otherwise the quota gate runs
    /// first, using timesFulfilledQuota (0 without a TimeOfDay instance, negatives clamped to 0). A
    /// locked contract is reported as QuotaLocked without consulting the eligibility service. Only
    /// an unlocked contract goes on to ContractEligibilityService, with the runtime profile (null
    /// when no selection table is loaded), the constellation keys and the capability flag.
    /// </summary>
    private static ContractEligibilityDecision EvaluateContractEligibility(
        SelectableLevel level,
        MoonContractType contract,
        ContractRollInputs inputs,
        string interiorName = null,
        bool includeWeight = true)
    {
        if (level == null || contract == MoonContractType.None)
            return new ContractEligibilityDecision(true, ContractEligibilityReason.Allowed, string.Empty);

        ContractSelectionProfile runtimeEntry = TelviVia.Bootstrap.ContractsBootstrap.ContractSelection?.Get(contract);
        IReadOnlyList<string> constellationKeys = GetConstellationKeysForLevel(level, inputs);
        int timesFulfilled = TimeOfDay.Instance != null ? Math.Max(0, TimeOfDay.Instance.timesFulfilledQuota) : 0;
        if (!QuotaUnlockGates.IsFeatureUnlocked("assignment", contract.ToString(), timesFulfilled))
            return new ContractEligibilityDecision(false, ContractEligibilityReason.QuotaLocked,
                "quota progression milestone has not unlocked this contract");

        return ContractEligibilityService.Evaluate(runtimeEntry, timesFulfilled, level.PlanetName,
            constellationKeys, inputs.ConstellationFileExists, interiorName,
            MoonContractLguBridge.IsContractCapabilityAvailable(contract), includeWeight);
    }

    /// <summary>
    /// Lists every constellation key whose moon list holds a name matching the level's PlanetName,
    /// so a moon listed in two constellations yields both keys. Null or empty lists are skipped,
    /// and a new list is built on each call.
    /// </summary>
    private static IReadOnlyList<string> GetConstellationKeysForLevel(SelectableLevel level, ContractRollInputs inputs)
    {
        if (level == null) return Array.Empty<string>();

        Dictionary<string, List<string>> constellationMoonMap = inputs.ConstellationMoonMap;
        if (constellationMoonMap.Count == 0) return Array.Empty<string>();

        List<string> result = new List<string>();
        foreach (KeyValuePair<string, List<string>> pair in constellationMoonMap)
        {
            List<string> moons = pair.Value;
            if (moons == null || moons.Count == 0)
                continue;

            if (moons.Any(moon => ContractConfigRules.NameMatches(level.PlanetName, moon)))
                result.Add(pair.Key);
        }

        return result;
    }

    /// <summary>
    /// Returns the cached map unless ConstellationConfigFile.NeedsRead reports that there is no
    /// cache or that the write time changed. fileExists is set by that call, even when the cached
    /// map is returned.
    /// </summary>
    private static Dictionary<string, List<string>> LoadConstellationMoonMap(out bool fileExists)
    {
        string configPath = ConstellationConfigFile.FilePath;
        bool needsRead = ConstellationConfigFile.NeedsRead(
            _constellationMoonMap != null,
            _constellationMoonMapWriteTimeUtc,
            out DateTime writeTimeUtc,
            out fileExists);
        if (!needsRead) return _constellationMoonMap;

        // Keys compare case-insensitively, and a listing whose key repeats an earlier one replaces
        // that earlier moon list.
        Dictionary<string, List<string>> map = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (ConstellationListing listing in ConstellationConfigFile.ReadListings(ContractConfigRules.NormalizeLookupKey))
                map[listing.Key] = listing.Moons;
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogWarning("[MoonContracts] Failed to read the LethalConstellations config " + configPath + ": " + ex.GetType().Name + ": " + ex.Message
                + "; constellation names in the contract allow/deny lists and weights are not matched until the file changes; check that the file is readable and not truncated.");
        }

        _constellationMoonMap = map;
        _constellationMoonMapWriteTimeUtc = writeTimeUtc;
        return _constellationMoonMap;
    }

    /// <summary>
    /// A level qualifies only when it exists and the local no-contract rule does not exclude it.
    /// </summary>
    private static bool CanReceiveContract(SelectableLevel level)
    {
        return level != null && !IsNoContractLevelLocally(level);
    }

    /// <summary>
    /// Builds a key that changes whenever the quota count, the days until the deadline or the
    /// profit quota change. Because * binds tighter than ^, each step is (hash * 397) XOR value.
    /// Without StartOfRound the key is 0, and a missing TimeOfDay hashes all three values as 0.
    /// </summary>
    private static int BuildCycleKey(StartOfRound start)
    {
        if (start == null) return 0;
        int fulfilledQuota = TimeOfDay.Instance != null ? TimeOfDay.Instance.timesFulfilledQuota : 0;
        int daysUntilDeadline = TimeOfDay.Instance != null ? TimeOfDay.Instance.daysUntilDeadline : 0;
        int quota = TimeOfDay.Instance != null ? TimeOfDay.Instance.profitQuota : 0;
        // unchecked: the seed should wrap rather than throw on saves with a runaway quota count.
        unchecked
        {
            int hash = 1729;
            hash = hash * 397 ^ fulfilledQuota;
            hash = hash * 397 ^ daysUntilDeadline;
            hash = hash * 397 ^ quota;
            return hash;
        }
    }

    private static int BuildAssignmentSeed(StartOfRound start, int cycleKey)
    {
        // `randomMapSeed` is the round seed selectable-level rolls draw from;
        // mixing it in gives every host-computed roll in a cycle the same
        // salient base. `currentSaveFileName` (save slot, e.g.
        // "LCSaveFile1"; empty until a save is attached) keeps two new saves
        // with identical quota state out of the same assignment cycle: it is
        // identical on host and clients, so the seed — and therefore the
        // client recompute — stays deterministic.
        unchecked
        {
            // As in BuildCycleKey, each step is (value * 397) XOR the next input; a missing
            // StartOfRound contributes a round seed of 0.
            int seed = cycleKey * 397 ^ (start != null ? start.randomMapSeed : 0);
            string saveFileName = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
            return seed * 397 ^ StableHash(saveFileName);
        }
    }

    private static int StableHash(string value)
    {
        // Polynomial hash over the chars: unlike string.GetHashCode, this is
        // identical across processes and runs (GetHashCode is
        // randomized per process on modern .NET), which the
        // cross-client-determinism invariants depend on.
        unchecked
        {
            // Null and empty strings both hash to 23. For "ab" the steps are 23*31+97 = 810, then
            // 810*31+98 = 25208; longer strings wrap silently inside unchecked.
            int hash = 23;
            if (value == null) return hash;
            for (int i = 0; i < value.Length; i++)
                hash = hash * 31 + value[i];
            return hash;
        }
    }

    internal static int EffectSummaryRevision => AssignmentEffectSummaries.Revision;

    /// <summary>
    /// Bundles the three snapshot handlers under one registration. The Registered callback wipes
    /// the effect summaries and both no-contract verdict trackers, so verdict comparisons restart
    /// from empty, and it sets the next-snapshot time back to 0.
    /// </summary>
    private static NamedMessageRegistration BuildAssignmentMessages()
    {
        NamedMessageRegistration registration = new("contract assignments", new[]
        {
            new NamedMessageHandler(AssignmentSnapshotMessage, OnAssignmentSnapshot),
            new NamedMessageHandler(BlackoutZoneSnapshotMessage, OnBlackoutZoneSnapshot),
            new NamedMessageHandler(BlackoutSurgeMessage, OnBlackoutSurge)
        });
        registration.Registered += _ =>
        {
            AssignmentEffectSummaries.Clear();
            HostNoContractVerdicts.Clear();
            SentNoContractVerdicts.Clear();
            _nextAssignmentSnapshotAt = 0f;
        };
        return registration;
    }

    /// <summary>
    /// Makes sure both the assignment handlers and the quota sync handlers are registered.
    /// </summary>
    private static void TryRegisterAssignmentSnapshotHandler()
    {
        AssignmentMessages.EnsureRegistered();
        QuotaSyncNetwork.EnsureNetworkHandlers();
    }

    /// <summary>
    /// Broadcast for the host only: returns without sending unless this peer is the server and has
    /// levels and a messaging manager. At most 1024 levels are sent. Effect summaries are written
    /// into the shared buffer first, so their byte count is known before the writer is sized. Each
    /// row is an index (int), a contract (int, 0 when unassigned) and a flag byte, 9 bytes per row;
    /// the progress trailer and the summary bytes follow.
    /// </summary>
    private static void SendAssignmentSnapshot()
    {
        StartOfRound start = StartOfRound.Instance;
        CustomMessagingManager messages = NetworkManager.Singleton?.CustomMessagingManager;
        if (start?.levels == null || messages == null || NetworkManager.Singleton?.IsServer != true) return;

        int count = Math.Min(start.levels.Length, 1024);
        AssignmentEffectSummaries.BeginWrite(count);
        for (int i = 0; i < count; i++)
        {
            SetAssignmentEffectSummary(i, start.levels[i], ContractEffectDirection.PressureIncrease);
            SetAssignmentEffectSummary(i, start.levels[i], ContractEffectDirection.PressureDecrease);
        }

        int summaryByteCount = AssignmentEffectSummaries.Write(_assignmentEffectSummaryBuffer);
        MoonContractType lgu = GetCurrentContract();
        LguContractRuntime.GetSnapshotPayload(out byte flags, out byte demonIndex, out byte ritualRemaining, out byte wiresRemaining, out string serial);
        // Mirrors WriteLguProgressTrailer: a presence byte plus 17 bytes (three ints and five
        // bytes) plus the serial's write size, or only the presence byte when the contract carries
        // no payload. checked makes an overflowing size throw instead of sizing the buffer too
        // small.
        int lguSize = LguContractRuntime.HasSnapshotPayload(lgu)
            ? checked(1 + 4 + 4 + 4 + 1 + 1 + 1 + 1 + 1 + (string.IsNullOrEmpty(serial) ? 0 : FastBufferWriter.GetWriteSize(serial)))
            : sizeof(byte);
        // Example: 10 levels, no trailer payload and 40 summary bytes need 4 + 10*9 + 1 + 40 = 135
        // bytes.
        int size = checked(sizeof(int) + count * (sizeof(int) + sizeof(int) + sizeof(byte)) + lguSize + summaryByteCount);
        using FastBufferWriter writer = new(size, Allocator.Temp);
        writer.WriteValueSafe(count);
        SelectableLevel currentLevel = start.currentLevel;
        bool wasNoContract = false;
        bool isNoContract = false;
        for (int i = 0; i < count; i++)
        {
            // The current level's card is reconciled only when its verdict differs from the last
            // one sent, and the previous verdict is then taken to be the opposite of the new one.
            bool noContract = IsNoContractLevelLocally(start.levels[i]);
            if (NoteSentNoContractVerdict(i, start.levels[i], noContract) && ReferenceEquals(start.levels[i], currentLevel))
            {
                wasNoContract = true;
                isNoContract = noContract;
            }
            writer.WriteValueSafe(i);
            int contractValue = Assignments.TryGetValue(i, out MoonContractType contract) ? (int)contract : 0;
            writer.WriteValueSafe(contractValue);
            byte rowFlags = MoonContractNoContractRule.EncodeRowFlags(
                LockedAssignments.ContainsKey(i),
                noContract);
            writer.WriteValueSafe(rowFlags);
        }
        // Ride the snapshot cadence with the progress so mid-round joiners see
        // a synchronous assigned-state + progress card on first paint; the
        // client applies it only when its local assignment matches.
        WriteLguProgressTrailer(writer, lgu, flags, demonIndex, ritualRemaining, wiresRemaining, serial);
        writer.WriteBytesSafe(_assignmentEffectSummaryBuffer, summaryByteCount);
        // Messages up to 1024 bytes go on the sequenced channel; larger ones use the fragmented
        // channel.
        messages.SendNamedMessageToAll(AssignmentSnapshotMessage, writer, writer.Length <= 1024
            ? NetworkDelivery.ReliableSequenced
            : NetworkDelivery.ReliableFragmentedSequenced);
        if (wasNoContract)
            ReconcileNoContractCard(currentLevel, !isNoContract, isNoContract);
    }

    /// <summary>
    /// Stores the level's summary text for one direction. When SetSummary refuses it, a warning is
    /// logged once per session, so later overflows in the same session are silent.
    /// </summary>
    private static void SetAssignmentEffectSummary(int entry, SelectableLevel level, ContractEffectDirection direction)
    {
        if (!AssignmentEffectSummaries.SetSummary(entry, direction,
                GetContractEffectSummaryForLevel(level, direction)) && LogGate.Once(
                "Contracted.Effects.summaryTableFull",
                LogScope.Session))
            ContractsBootstrap.Log?.LogWarning(string.Format(
                "[MoonContracts.Effects] Effect summary table full ({0} bytes); ",
                1024) + level.PlanetName + "'s "
                + direction.ToString().ToLowerInvariant() + " text and later new texts are not sent, "
                + "so clients show none for them; shorten or share effect packages.");
    }

    /// <summary>
    /// The host-side drift signal: log each time a moon's no-contract verdict differs from the
    /// last snapshot this host sent for it.
    /// </summary>
    private static bool NoteSentNoContractVerdict(int index, SelectableLevel level, bool noContract)
    {
        // Only the no-contract bit is encoded (lock is passed as false), so a change in locking
        // alone is never recorded as drift. The tracker is keyed by snapshot index and levelID,
        // with -1 when there is no level.
        byte flags = MoonContractNoContractRule.EncodeRowFlags(false, noContract);
        if (!SentNoContractVerdicts.Record(
                index,
                level != null ? level.levelID : -1,
                flags))
            return false;

        ContractsBootstrap.Log?.LogInfo(string.Format(
            "[MoonContracts] Host no-contract verdict for {0}: {1} (a None assignment shows '{2}' on every peer).",
            FormatLevelForLog(level), noContract, "-"));
        return true;
    }

    /// <summary>
    /// Hides or restores the Salvage card when the level's no-contract verdict changed
    /// (<see cref="ContractHUDManager.HideSalvageCardForNoContractMoon"/> /
    /// <see cref="ContractHUDManager.RestoreSalvageCardForOrdinaryMoon"/>).
    /// Equal verdicts, a missing HUD and a level with an assigned contract are a no-op.
    /// </summary>
    private static void ReconcileNoContractCard(SelectableLevel level, bool wasNoContract, bool isNoContract)
    {
        ContractHUDManager hud = ContractHUDManager.Instance;
        if (wasNoContract == isNoContract || level == null || hud == null
            || GetContractForLevel(level) != MoonContractType.None)
            return;

        // applied is whatever the HUD call reports, and only a reported change is logged.
        bool applied = isNoContract
            ? hud.HideSalvageCardForNoContractMoon()
            : hud.RestoreSalvageCardForOrdinaryMoon();
        if (applied)
            ContractsBootstrap.Log?.LogInfo("[MoonContracts] " + FormatLevelForLog(level)
                + (isNoContract
                    ? " now shows no contract; hid"
                    : " takes Salvage again; showed") + " the Salvage card.");
    }

    /// <summary>
    /// Gives the seed and level id a trailer is stamped with. The writer and the reader both call
    /// it, so a trailer matches only the round that wrote it. Without StartOfRound the seed is 0;
    /// without a current level the id is -1.
    /// </summary>
    private static void GetLguTrailerRound(out int seed, out int levelId)
    {
        StartOfRound start = StartOfRound.Instance;
        seed = start != null ? start.randomMapSeed : 0;
        levelId = start?.currentLevel != null ? start.currentLevel.levelID : -1;
    }

    /// <summary>
    /// The layout must stay in step with ReadLguProgressTrailer and with the lguSize sum in
    /// SendAssignmentSnapshot. It is either a single 0 byte, or a 1 followed by contract, seed,
    /// level id, four progress bytes, a serial flag and the serial when present.
    /// </summary>
    private static void WriteLguProgressTrailer(FastBufferWriter writer, MoonContractType current,
        byte flags, byte demonIndex, byte ritualRemaining, byte wiresRemaining, string serial)
    {
        if (!LguContractRuntime.HasSnapshotPayload(current))
        {
            writer.WriteValueSafe((byte)0);
            return;
        }

        GetLguTrailerRound(out int seed, out int levelId);
        writer.WriteValueSafe((byte)1);
        int contract = (int)current;
        writer.WriteValueSafe(contract);
        writer.WriteValueSafe(seed);
        writer.WriteValueSafe(levelId);
        writer.WriteValueSafe(flags);
        writer.WriteValueSafe(demonIndex);
        writer.WriteValueSafe(ritualRemaining);
        writer.WriteValueSafe(wiresRemaining);
        writer.WriteValueSafe((byte)(string.IsNullOrEmpty(serial) ? 0 : 1));
        if (!string.IsNullOrEmpty(serial))
            writer.WriteValueSafe(serial);
    }

    /// <summary>
    /// Returns false only when the trailer is truncated or malformed, which tells
    /// OnAssignmentSnapshot not to trust the summary bytes after it. A trailer that is absent, for
    /// another contract or for another round is consumed and returns true without applying
    /// anything.
    /// </summary>
    private static bool ReadLguProgressTrailer(FastBufferReader reader)
    {
        if (!reader.TryBeginRead(1)) return false;
        reader.ReadByte(out byte present);
        if (present == 0) return true;
        // 17 bytes: three ints and five single bytes, matching the writer.
        if (!reader.TryBeginRead(17)) return false;
        reader.ReadValueSafe(out int contract);
        reader.ReadValueSafe(out int sentSeed);
        reader.ReadValueSafe(out int sentLevel);
        reader.ReadByte(out byte flags);
        reader.ReadByte(out byte demonIndex);
        reader.ReadByte(out byte ritualRemaining);
        reader.ReadByte(out byte wiresRemaining);
        reader.ReadByte(out byte hasSerial);
        string serial = null;
        if (hasSerial != 0)
        {
            // The string is an int length followed by two bytes per char; check that span
            // before ReadValueSafe replays the length.
            int rewind = reader.Position;
            if (!reader.TryBeginRead(sizeof(int))) return false;
            reader.ReadValueSafe(out int declaredBytes);
            // Example: with 10 bytes left after the length prefix, at most 5 chars are accepted; a
            // negative or larger length rejects the whole trailer.
            if (declaredBytes < 0 || declaredBytes > (reader.Length - reader.Position) / sizeof(char)
                || !reader.TryBeginRead(declaredBytes * sizeof(char))) return false;
            // Seeks back so that ReadValueSafe reads the length prefix itself.
            reader.Seek(rewind);
            reader.ReadValueSafe(out serial);
        }
        // Ignore a trailer for another contract or another round.
        MoonContractType current = GetCurrentContract();
        // The whole trailer has already been read at this point, so the summary bytes start at the
        // reader position even when the trailer is ignored.
        if (current == MoonContractType.None || contract != (int)current)
            return true;
        GetLguTrailerRound(out int seed, out int levelId);
        if (!LguProgressRules.IsTrailerForCurrentRound(sentSeed, seed, sentLevel, levelId))
            return true;
        LguContractRuntime.ApplySnapshotPayload(flags, demonIndex, ritualRemaining, wiresRemaining, serial);
        return true;
    }

    /// <summary>
    /// Client side of the snapshot: it is accepted only from the server and is skipped on the host
    /// itself. The count and the whole row block are validated before any state is touched, so a
    /// rejected message leaves earlier assignments intact; past that point Assignments,
    /// LockedAssignments and the host verdicts are replaced wholesale.
    /// </summary>
    private static void OnAssignmentSnapshot(ulong senderClientId, FastBufferReader reader)
    {
        if (senderClientId != NetworkManager.ServerClientId)
            return;

        // Host applies its own snapshot locally and does not rebuild the table.
        if (NetworkManager.Singleton?.IsServer ?? false)
            return;

        if (!reader.TryBeginRead(sizeof(int)))
        {
            ContractMessageDrops.Dropped(ContractsBootstrap.Log, "Assignment", "short read",
                string.Format("sender={0}, length={1} (no room for the entry count); "
                    + "the snapshot is not applied and this client keeps its previous assignments",
                    senderClientId, reader.Length));
            return;
        }
        reader.ReadValueSafe(out int count);
        StartOfRound start = StartOfRound.Instance;
        if (count < 0 || count > 1024)
        {
            ContractMessageDrops.Dropped(ContractsBootstrap.Log, "Assignment", "bad count",
                string.Format("sender={0}, length={1}, count={2} (limit {3}); the snapshot is not applied "
                    + "and this client keeps its previous assignments",
                    senderClientId, reader.Length, count, 1024));
            return;
        }
        // Rows are 9 bytes each, so count 1024 needs 9216 bytes; the bound checked above keeps
        // this product small.
        if (!reader.TryBeginRead(count * (sizeof(int) + sizeof(int) + sizeof(byte))))
        {
            ContractMessageDrops.Dropped(ContractsBootstrap.Log, "Assignment", "short buffer",
                string.Format("sender={0}, length={1}, count={2} (needs {3} more bytes); "
                    + "the snapshot is not applied and this client keeps its previous assignments",
                    senderClientId, reader.Length, count, count * (sizeof(int) + sizeof(int) + sizeof(byte))));
            return;
        }
        SelectableLevel currentLevel = start != null ? start.currentLevel : null;
        // Captured before clearing, so the card is reconciled against the state before the
        // snapshot.
        bool wasNoContract = PresentsNoContract(currentLevel);

        Assignments.Clear();
        LockedAssignments.Clear();
        // The host-side drift signals restart from this snapshot too: a client's own pool verdicts
        // across a rejoin are not host verdicts and must not be compared against them.
        HostNoContractVerdicts.Clear();
        int noContractCount = 0;
        int skipped = 0;
        int skippedIndex = 0, skippedNegativeStart = 0;
        int skippedContract = 0, skippedContractStart = 0, skippedContractActual = 0;
        for (int i = 0; i < count; i++)
        {
            reader.ReadValueSafe(out int index);
            reader.ReadValueSafe(out int contractValue);
            reader.ReadByte(out byte rowFlags);
            // A skipped row keeps -1 in the index list that is later passed to
            // AssignmentEffectSummaries.Read.
            AssignmentSnapshotLevelIndices[i] = -1;
            // Rows with a negative index, or with a contract value this build's enum lacks, are
            // dropped. Separate counters track each kind, and only the first of each kind is kept
            // for the log.
            if (index < 0 || !Enum.IsDefined(typeof(MoonContractType), contractValue))
            {
                skipped++;
                if (index < 0)
                {
                    if (skippedNegativeStart++ == 0)
                        skippedIndex = index;
                }
                else if (skippedContract++ == 0)
                {
                    skippedContractStart = index;
                    skippedContractActual = contractValue;
                }

                continue;
            }

            MoonContractType contract = (MoonContractType)contractValue;
            bool locked = MoonContractNoContractRule.IsLocked(rowFlags);
            Assignments[index] = contract;
            AssignmentSnapshotLevelIndices[i] = index;
            if (locked)
                LockedAssignments[index] = contract;

            // An index at or past the end of the local levels array gets no level, so there is no
            // remap and the verdict tracker gets -1 as the levelID.
            SelectableLevel rowLevel = start != null && start.levels != null && index < start.levels.Length
                ? start.levels[index]
                : null;
            // When the local level at this array index has a different levelID, the contract is
            // stored under both keys so lookups by either find it. Example: row index 3 whose
            // level has levelID 7 fills entries 3 and 7.
            if (rowLevel != null && rowLevel.levelID >= 0 && rowLevel.levelID != index)
            {
                Assignments[rowLevel.levelID] = contract;
                if (locked)
                    LockedAssignments[rowLevel.levelID] = contract;
            }

            HostNoContractVerdicts.Record(index,
                rowLevel != null ? rowLevel.levelID : -1,
                rowFlags);

            if (MoonContractNoContractRule.IsNoContract(rowFlags))
                noContractCount++;
        }

        if (skippedNegativeStart > 0)
            ContractMessageDrops.Dropped(ContractsBootstrap.Log, "Assignment", "negative level index",
                string.Format("sender={0}, length={1}, count={2}, {3} row(s) skipped (first index {4}); "
                    + "those levels show no host assignment",
                    senderClientId, reader.Length, count, skippedNegativeStart, skippedIndex));
        if (skippedContract > 0)
            ContractMessageDrops.Dropped(ContractsBootstrap.Log, "Assignment", "undefined contract value",
                string.Format("sender={0}, length={1}, count={2}, {3} row(s) skipped (first: level index {4} "
                    + "holds contract value {5}, which this build does not define); ",
                    senderClientId, reader.Length, count, skippedContract,
                    skippedContractStart, skippedContractActual)
                + "the host may run a newer Contracted, and those levels show no host assignment");

        // Summary bytes are read only when the trailer parsed, taking whatever remains up to the
        // buffer length; otherwise the summaries are reset to empty.
        if (ReadLguProgressTrailer(reader))
        {
            int summaryByteCount = Math.Min(reader.Length - reader.Position,
                _assignmentEffectSummaryBuffer.Length);
            reader.ReadBytesSafe(ref _assignmentEffectSummaryBuffer, summaryByteCount);
            AssignmentEffectSummaries.Read(_assignmentEffectSummaryBuffer.AsSpan(0, summaryByteCount),
                AssignmentSnapshotLevelIndices.AsSpan(0, count));
        }
        else
        {
            AssignmentEffectSummaries.Read(ReadOnlySpan<byte>.Empty, default(ReadOnlySpan<int>));
        }

        ContractsBootstrap.Log?.LogInfo(string.Format("[MoonContracts] Applied host assignment snapshot ({0} level entries, {1} no-contract).", count, noContractCount)
            + (skipped > 0 ? string.Format(" {0} row(s) skipped.", skipped) : string.Empty));
        // Refreshes after the tables are replaced, then reconciles the card using the verdicts
        // from before and after the snapshot.
        MoonContractShipMonitor.RefreshCurrent();
        ReconcileNoContractCard(currentLevel, wasNoContract, PresentsNoContract(currentLevel));
    }

    /// <summary>
    /// Footprint for the breaker fixture; in this file only its BackPlaneOffset is read, by
    /// BuildBlackoutBreakerRuntimeMountPose.
    /// </summary>
    private static FixtureFootprint CreateBlackoutBreakerFootprint()
    {
        return new FixtureFootprint(
            Vector3.forward,
            Vector3.back,
            Vector3.up,
            new Vector3(1.2f, 1.35f, 0.55f),
            0.16f,
            BlackoutRestoreFlickerBatchSeconds,
            1.2f,
            1.1f);
    }

    /// <summary>
    /// The first pass returns the first live breaker whose name is null or lacks
    /// BlackoutFallbackBreakerNamePrefix. Only when every live breaker has the prefix does the
    /// second pass return the first live one. A null list, or a list with no live breaker, gives
    /// null.
    /// </summary>
    private static BreakerBox SelectBlackoutFallbackMountTemplate(IReadOnlyList<BreakerBox> breakers)
    {
        if (breakers == null)
            return null;

        for (int i = 0; i < breakers.Count; i++)
        {
            BreakerBox breaker = breakers[i];
            if (breaker == null || breaker.gameObject == null)
                continue;

            if (breaker.name == null || !breaker.name.StartsWith(BlackoutFallbackBreakerNamePrefix, StringComparison.Ordinal))
                return breaker;
        }

        for (int i = 0; i < breakers.Count; i++)
        {
            BreakerBox breaker = breakers[i];
            if (breaker != null && breaker.gameObject != null)
                return breaker;
        }

        return null;
    }

    /// <summary>
    /// Turns a planned wall pose into a mount pose. On every false return mountPose is default and
    /// rejectReason names the failed step; on success rejectReason is whatever
    /// ValidateBlackoutBreakerMountPose set.
    /// </summary>
    private static bool BuildBlackoutBreakerRuntimeMountPose(
        GameObject prefab,
        BreakerBox templateBreaker,
        PlacementPose pose,
        out BlackoutBreakerRuntimeMountPose mountPose,
        out string rejectReason)
    {
        mountPose = default;
        rejectReason = string.Empty;

        if (prefab == null || pose.Tile == null)
        {
            rejectReason = "prefab/tile unavailable";
            return false;
        }

        // The plan's horizontal wall normal comes from pose.Forward, with WallNormal as fallback.
        // If that is near zero, the pose rotation's forward is tried instead.
        Vector3 planWallNormalFlat = SafeBlackoutHorizontalAxis(pose.Forward, pose.WallNormal);
        if (planWallNormalFlat.sqrMagnitude < 1e-6f)
            planWallNormalFlat = SafeBlackoutHorizontalAxis(pose.Rotation * Vector3.forward, Vector3.forward);

        Transform templateTransform = templateBreaker != null && templateBreaker.transform != null
            ? templateBreaker.transform
            : prefab.transform;

        Quaternion templateRotation = templateTransform != null
            ? templateTransform.rotation
            : Quaternion.identity;

        Vector3 wallNormal;
        float mountInset;
        string mountSource;

        // A normal measured from the template's actual mounting is used when one is found.
        // Otherwise the template's flattened forward or negated up, whichever is longer
        // horizontally, stands in, together with the default inset.
        if (FindBlackoutMountedWallNormal(templateBreaker, out Vector3 mountedWallNormal, out float mountedInset))
        {
            wallNormal = mountedWallNormal;
            mountInset = mountedInset;
            mountSource = "vanilla:" + templateBreaker.name;
        }
        else
        {
            Vector3 wallTangent = -(templateRotation * Vector3.up);
            wallTangent.y = 0f;

            Vector3 nativeForward = templateRotation * Vector3.forward;
            nativeForward.y = 0f;

            wallNormal = nativeForward.sqrMagnitude >= wallTangent.sqrMagnitude
                ? SafeBlackoutHorizontalAxis(nativeForward, planWallNormalFlat)
                : SafeBlackoutHorizontalAxis(wallTangent, planWallNormalFlat);

            mountInset = BlackoutBreakerDefaultWallInset;
            mountSource = "fallback-template-axis";
        }

        // The template is yawed about world up by the angle from its wall normal to the plan's
        // normal. For example, a normal 90° off turns the template 90° and keeps its tilt.
        float signedWallAlign = Vector3.SignedAngle(wallNormal, planWallNormalFlat, Vector3.up);

        Quaternion resolvedRotation = Quaternion.AngleAxis(signedWallAlign, Vector3.up) * templateRotation;

        float resolvedMountHeight = ComputeBlackoutBreakerMountHeight(templateBreaker);

        // Example: an inset of 0.9 clamps to 0.65, and 0.02 clamps to 0.08.
        float resolvedInset = Mathf.Clamp(mountInset, 0.08f, 0.65f);

        float planFootprintBackOffset = CreateBlackoutBreakerFootprint().BackPlaneOffset;

        Vector3 planResolvedFloorPoint = default;
        // The floor is probed from 0.75 above the plan point, and a miss rejects the pose.
        if (!InteriorAnchorService.TryResolveFloorPosition(pose.Position + Vector3.up * 0.75f, out planResolvedFloorPoint))
        {
            rejectReason = "plan-pose-floor-resolve-miss";
            return false;
        }

        // Example: a plan point at y 1.3 over a floor at 1.0 gives a gap of 0.30, accepted if
        // within BlackoutBreakerMaxPlanFloorGap; a plan point 0.7 below the floor is rejected.
        float floorGap = pose.Position.y - planResolvedFloorPoint.y;
        if (floorGap < -0.6f || floorGap > BlackoutBreakerMaxPlanFloorGap)
        {
            rejectReason = "plan-pose-floor-gap=" + floorGap.ToString("0.00");
            return false;
        }

        // Shifts along the plan normal by the inset minus the footprint's back offset. The height
        // is then taken from the resolved floor, not from the plan point.
        Vector3 mountPosition = pose.Position + planWallNormalFlat * (resolvedInset - planFootprintBackOffset);
        mountPosition.y = planResolvedFloorPoint.y + resolvedMountHeight;

        mountPose = new BlackoutBreakerRuntimeMountPose(
            mountPosition,
            resolvedRotation,
            planWallNormalFlat,
            resolvedMountHeight,
            resolvedInset,
            mountSource);

        // Final validation can still reject the pose; mountPose is reset so that a rejected pose
        // is never returned.
        if (!ValidateBlackoutBreakerMountPose(pose, mountPose, out rejectReason))
        {
            mountPose = default;
            return false;
        }

        return true;
    }
}
