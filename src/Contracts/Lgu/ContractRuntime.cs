using System;
using System.Collections.Generic;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Core.Compatibility;
using Object = UnityEngine.Object;

namespace TelviVia.Contracts.Lgu;

/// <summary>
/// Runtime logic for the five LGU-backed contracts (<c>LguDataRetrieval</c>,
/// <c>LguExtermination</c>, <c>LguExtraction</c>, <c>LguExorcism</c>,
/// <c>LguDefusal</c>). This class owns every per-kind derived state block the runtime needs:
/// reset, snapshot payload sink/source, and the objective-line builders that drive display.
/// <para>
/// Progress events are published only on the host (server), and only while the
/// matching contract is active. The host's derived state is also shipped through
/// the snapshot payload so clients can refresh their own HUD.
/// </para>
/// </summary>
internal static class LguContractRuntime
{
    /// <summary>
    /// Stored as one byte so the whole set fits the snapshot payload's flags byte; a ninth flag
    /// would not survive the cast in GetSnapshotPayload.
    /// </summary>
    [Flags]
    private enum ProgressFlags : byte
    {
        None = 0,
        LoginOpened = 1 << 0,        // DataRetrieval: laptop opened
        DataRecovered = 1 << 1,      // DataRetrieval: hack succeeded
        NestDestroyed = 1 << 2,      // Extermination: nest destroyed
        ScavengerHealed = 1 << 3,    // Extraction: scavenger treated
        DemonKnown = 1 << 4,         // Exorcism: demon identified
        RitualFailed = 1 << 5,       // Exorcism: a wrong item was placed
        SerialKnown = 1 << 6,        // Defusal: device serial known
        DeviceDetonated = 1 << 7     // Defusal: device detonated
    }

    private const string HoardingBugEnemyName = "Hoarding bug";
    /// <summary>
    /// Marks a snapshot field the host does not know yet. Real values are capped below this, so 255
    /// never reads as a count or demon index.
    /// </summary>
    internal const byte UnknownByte = 255;

    private static ProgressFlags _flags;
    private static string _demonName;
    private static bool _ritualComplete;
    private static bool _ritualListObservedLocally;
    private static string _deviceSerial;
    private static bool _wiresComplete;
    private static bool _bombOrderObservedLocally;
    private static bool _scavengerDelivered;
    private static int _hoardingBugKills;

    /// <summary>
    /// Indexed by (int)LguContractObject, so it needs as many entries as the enum has kinds, and in
    /// the same order as LocateKeys.
    /// </summary>
    private static readonly bool[] Located = new bool[5];
    /// <summary>
    /// Order must match LguContractObject values; TryGetLocateState reads this by (int)kind.
    /// </summary>
    private static readonly string[] LocateKeys =
    [
        "lgu.data.locate",
        "lgu.extermination.locate",
        "lgu.extraction.locate",
        "lgu.exorcism.locate",
        "lgu.defusal.locate"
    ];

    /// <summary>
    /// Puts every cached value back to "unknown": -1 for counts and the demon index, 3 for the
    /// default ritual and wire totals. The counts must go to -1 and not 0, because 0 reads as
    /// complete and the monotone setters would then reject every later count.
    /// </summary>
    internal static void ResetRunState()
    {
        _flags = ProgressFlags.None;
        for (var index = 0; index < Located.Length; index++)
        {
            Located[index] = false;
        }
        _demonName = null;
        _demonIndex = -1;
        _ritualTotal = 3;
        _ritualRemaining = -1;
        _ritualComplete = false;
        _ritualListObservedLocally = false;
        _deviceSerial = null;
        _wiresRemaining = -1;
        _wiresComplete = false;
        _bombOrderObservedLocally = false;
        _scavengerDelivered = false;
        _hoardingBugKills = 0;
        CountedHoardingBugs.Clear();
        LategameUpgradesContractObjects.ResetRunState();
    }

    /// <summary>
    /// Per-tick probe while an LGU contract is active.
    /// Finds the currently active relevant object, marks Locate once close to
    /// the local player, and publishes server-side physical progress.
    /// </summary>
    internal static void UpdateRuntime(MoonContractType contract)
    {
        switch (contract)
        {
            case MoonContractType.LguDataRetrieval:
                TrackLocate(LguContractObject.Laptop);
                break;
            case MoonContractType.LguExtermination:
                TrackLocate(LguContractObject.Nest);
                break;
            case MoonContractType.LguExtraction:
                // Delivery is latched once. A scavenger carried back out of the ship room stays
                // delivered.
                UnityEngine.Component scavenger = TrackLocate(LguContractObject.Scavenger);
                if (!_scavengerDelivered && scavenger != null)
                {
                    var grabbable = scavenger.GetComponent<GrabbableObject>();
                    if (grabbable != null && grabbable.isInShipRoom)
                    {
                        _scavengerDelivered = true;
                        if (ShouldPublish(MoonContractType.LguExtraction))
                        {
                            ContractProgressionEvents.PublishLguScavengerRecovered();
                        }
                    }
                }
                break;
            case MoonContractType.LguExorcism:
            {
                UnityEngine.Component pentagram = TrackLocate(LguContractObject.Pentagram);
                if (pentagram != null && _ritualListObservedLocally && !_ritualComplete)
                {
                    // Polling is only allowed once an RPC has shown the item list populated here.
                    // Before that, a zero read could be an unreplicated list rather than a
                    // finished ritual.
                    ObserveRitual(pentagram, fromRpc: false);
                }
                break;
            }
            case MoonContractType.LguDefusal:
            {
                UnityEngine.Component device = TrackLocate(LguContractObject.Device);
                // The poll runs even with no active device, because TryGetBombProgress reads its
                // own source and not the tracked component.
                if (_bombOrderObservedLocally && !_wiresComplete)
                {
                    ObserveBombProgress(fromRpc: false);
                }
                // A device that went inactive without being defused has detonated.
                if (device != null
                    && !_wiresComplete
                    && !Has(ProgressFlags.DeviceDetonated)
                    && !device.gameObject.activeInHierarchy)
                {
                    // Needs an earlier sighting of the device. If it never became active,
                    // FindActiveObject returns null and nothing is marked.
                    MarkDetonated("countdown expired");
                }
                break;
            }
        }
    }

    internal static List<MoonContractObjective> GetObjectives(MoonContractType contract)
    {
        return contract switch
        {
            MoonContractType.LguDataRetrieval => GetDataRetrievalObjectives(),
            MoonContractType.LguExtermination => GetExterminationObjectives(),
            MoonContractType.LguExtraction => GetExtractionObjectives(),
            MoonContractType.LguExorcism => GetExorcismObjectives(),
            MoonContractType.LguDefusal => GetDefusalObjectives(),
            _ => []
        };
    }

    private static List<MoonContractObjective> GetDataRetrievalObjectives()
    {
        // Only a successful hack counts for this line. The opened flag alone just completes the
        // locate row.
        var opened = Has(ProgressFlags.DataRecovered);
        return LguContractObjectiveLines.DataRetrieval(IsLocateRowComplete(LguContractObject.Laptop), opened);
    }

    private static List<MoonContractObjective> GetExterminationObjectives()
    {
        var success = Has(ProgressFlags.NestDestroyed);
        var locateDone = IsLocateRowComplete(LguContractObject.Nest);
        // Floored at 1 so the kill line never shows a total of zero while the spawn count is
        // unknown.
        var total = Math.Max(1, LategameUpgradesContractObjects.GetExterminationSpawnCount());
        return LguContractObjectiveLines.Extermination(locateDone, _hoardingBugKills, total, success);
    }

    private static List<MoonContractObjective> GetExtractionObjectives()
    {
        var success = Has(ProgressFlags.ScavengerHealed);
        return LguContractObjectiveLines.Extraction(
            IsLocateRowComplete(LguContractObject.Scavenger),
            success,
            _scavengerDelivered);
    }

    private static List<MoonContractObjective> GetExorcismObjectives()
    {
        var failed = Has(ProgressFlags.RitualFailed);
        var locateDone = IsLocateRowComplete(LguContractObject.Pentagram);
        // Example: with total 3 and remaining 1, placed is 2. With remaining -1 (unknown), placed
        // is 0.
        var total = Math.Max(1, _ritualTotal);
        // LGU counts down; "completed" = remaining reached 0, NOT the chosen
        // slot count.
        var placed = _ritualComplete
            ? total
            : _ritualRemaining < 0
                ? 0
                : Mathf.Clamp(total - _ritualRemaining, 0, total);
        return LguContractObjectiveLines.Exorcism(locateDone, _demonName, _ritualComplete, placed, total, failed);
    }

    private static List<MoonContractObjective> GetDefusalObjectives()
    {
        var detonated = Has(ProgressFlags.DeviceDetonated);
        var locateDone = IsLocateRowComplete(LguContractObject.Device);
        // Fixed at three wires. ApplyWiresRemaining and AdoptSerial assume the same count.
        const int total = 3;
        // LGU counts down; wires cut = total - wires remaining.
        var cut = _wiresComplete
            ? total
            : _wiresRemaining < 0
                ? 0
                : Mathf.Clamp(total - _wiresRemaining, 0, total);
        return LguContractObjectiveLines.Defusal(
            locateDone, _deviceSerial, BuildDetonationText(detonated), _wiresComplete, cut, total, detonated);
    }

    private static string BuildDetonationText(bool detonated)
    {
        // A negative value means "no countdown". It is passed on once the device is detonated or
        // defused.
        float seconds = -1;
        if (!detonated && !_wiresComplete)
        {
            seconds = LategameUpgradesContractObjects.GetBombTimerSeconds(
                LategameUpgradesContractObjects.FindActiveObject(LguContractObject.Device));
        }
        return LguContractObjectiveLines.DetonationText(detonated, _wiresComplete, seconds);
    }

    /// <summary>
    /// Tracker marker target: the marker sits above the contract's active
    /// physical object. Without an active object there is no marker.
    /// </summary>
    internal static bool TryGetCctvMarker(
        MoonContractType contract, out string label, out Vector3 position, out bool isComplete) =>
        TryGetCctvMarker(contract, out label, out position, out isComplete, out _);

    internal static bool TryGetCctvMarker(
        MoonContractType contract,
        out string label,
        out Vector3 position,
        out bool isComplete,
        out UnityEngine.Component target)
    {
        target = null;
        label = null;
        position = Vector3.zero;
        isComplete = false;
        LguContractObject kind;
        switch (contract)
        {
            case MoonContractType.LguDataRetrieval:
                kind = LguContractObject.Laptop;
                label = "LAPTOP";
                isComplete = Has(ProgressFlags.DataRecovered);
                break;
            case MoonContractType.LguExtermination:
                kind = LguContractObject.Nest;
                label = "NEST";
                isComplete = Has(ProgressFlags.NestDestroyed);
                break;
            case MoonContractType.LguExtraction:
                kind = LguContractObject.Scavenger;
                label = "SCAVENGER";
                isComplete = _scavengerDelivered;
                break;
            case MoonContractType.LguExorcism:
                kind = LguContractObject.Pentagram;
                label = "PENTAGRAM";
                isComplete = _ritualComplete;
                break;
            case MoonContractType.LguDefusal:
                kind = LguContractObject.Device;
                label = "DEVICE";
                isComplete = _wiresComplete;
                break;
            default:
                return false;
        }

        target = LategameUpgradesContractObjects.FindActiveObject(kind);
        // An object that is cached but inactive, such as a detonated device, gets no marker.
        if (target == null || !target.gameObject.activeInHierarchy)
        {
            return false;
        }

        // Float at the object's centre, like the vanilla prize anchors.
        position = target.transform.position + Vector3.up * 0.45f;
        return true;
    }

    /// <summary>
    /// Maps an LGU contract to its owned LGU object and its locate row state.
    /// </summary>
    internal static bool TryGetLocateState(
        MoonContractType contract, out string rowKey, out bool located, out UnityEngine.Component target)
    {
        rowKey = null;
        located = false;
        target = null;
        if (!TryGetObjectKind(contract, out LguContractObject kind))
        {
            return false;
        }

        // kind is always a valid index here; TryGetObjectKind returns false for every non-LGU
        // contract.
        rowKey = LocateKeys[(int)kind];
        located = IsLocateRowComplete(kind);
        // Uses the cached object, so the caller can still get a target after the object goes
        // inactive, which FindActiveObject would not allow.
        target = LategameUpgradesContractObjects.GetCachedObject(kind);
        return true;
    }

    private static bool TryGetObjectKind(MoonContractType contract, out LguContractObject kind)
    {
        switch (contract)
        {
            case MoonContractType.LguDataRetrieval:
                kind = LguContractObject.Laptop;
                return true;
            case MoonContractType.LguExtermination:
                kind = LguContractObject.Nest;
                return true;
            case MoonContractType.LguExtraction:
                kind = LguContractObject.Scavenger;
                return true;
            case MoonContractType.LguExorcism:
                kind = LguContractObject.Pentagram;
                return true;
            case MoonContractType.LguDefusal:
                kind = LguContractObject.Device;
                return true;
            default:
                // A placeholder for the out parameter only. Callers must check the return value
                // before using it.
                kind = LguContractObject.Laptop;
                return false;
        }
    }

    /// <summary>
    /// A row also counts as located once later progress proves the object was reached, even if the
    /// local player never came within range.
    /// </summary>
    private static bool IsLocateRowComplete(LguContractObject kind)
    {
        if (IsLocated(kind))
        {
            return true;
        }
        return kind switch
        {
            LguContractObject.Laptop => Has(ProgressFlags.LoginOpened) || Has(ProgressFlags.DataRecovered),
            LguContractObject.Nest => Has(ProgressFlags.NestDestroyed),
            LguContractObject.Scavenger => Has(ProgressFlags.ScavengerHealed),
            LguContractObject.Pentagram => Has(ProgressFlags.DemonKnown),
            LguContractObject.Device => Has(ProgressFlags.SerialKnown),
            _ => false
        };
    }

    // ── Event entry points ───────────────────────────────────────────────

    internal static void NotifyLaptopOpened(UnityEngine.Component laptop)
    {
        Cache(LguContractObject.Laptop, laptop);
        PublishLoginOpened();
    }

    private static void PublishLoginOpened()
    {
        if (TrySet(ProgressFlags.LoginOpened) && ShouldPublish(MoonContractType.LguDataRetrieval))
        {
            ContractProgressionEvents.PublishLguLaptopLogin();
        }
    }

    internal static void NotifyLaptopExited(UnityEngine.Component laptop, bool succeeded)
    {
        Cache(LguContractObject.Laptop, laptop);
        // Exiting implies the laptop was opened. This covers the case where the open notification
        // was never seen.
        PublishLoginOpened();
        if (!succeeded)
        {
            // Cancelled or aborted hacks are not progress.
            return;
        }
        if (TrySet(ProgressFlags.DataRecovered) && ShouldPublish(MoonContractType.LguDataRetrieval))
        {
            ContractProgressionEvents.PublishLguDataRecovered();
        }
    }

    internal static void NotifyNestDestroyed()
    {
        if (TrySet(ProgressFlags.NestDestroyed) && ShouldPublish(MoonContractType.LguExtermination))
        {
            ContractProgressionEvents.PublishLguNestDestroyed();
        }
    }

    internal static void NotifyScavengerHealed(UnityEngine.Component scavenger)
    {
        Cache(LguContractObject.Scavenger, scavenger);
        if (TrySet(ProgressFlags.ScavengerHealed) && ShouldPublish(MoonContractType.LguExtraction))
        {
            ContractProgressionEvents.PublishLguScavengerTreated();
        }
    }

    internal static void NotifyDemonChosen(UnityEngine.Component pentagram, int index)
    {
        Cache(LguContractObject.Pentagram, pentagram);
        // The demon is adopted first so _ritualTotal is set before ObserveRitual works out placed
        // counts.
        AdoptDemon(index);
        ObserveRitual(pentagram, fromRpc: true);
    }

    internal static void NotifyRitualItemPlaced(UnityEngine.Component pentagram)
    {
        Cache(LguContractObject.Pentagram, pentagram);
        ObserveRitual(pentagram, fromRpc: true);
    }

    internal static void NotifyRitualFailed()
    {
        if (Has(ProgressFlags.RitualFailed))
        {
            return;
        }

        // Only set locally, never published, so each peer sets it from its own notification or
        // from the host snapshot flags.
        Set(ProgressFlags.RitualFailed);
        ContractsBootstrap.Log?.LogInfo(
            "[MoonContracts.LGU] Exorcism ritual failed; a wrong item was placed on the altar.");
    }

    internal static void NotifyDeviceDetails(UnityEngine.Component device, string serial)
    {
        Cache(LguContractObject.Device, device);
        AdoptSerial(serial);
        ObserveBombProgress(fromRpc: true);
    }

    internal static void NotifyDeviceWireCut(UnityEngine.Component device)
    {
        Cache(LguContractObject.Device, device);
        // Progress is read before the active check, so a final correct cut that sets
        // _wiresComplete is not marked as a detonation.
        ObserveBombProgress(fromRpc: true);
        // Wrong wire: the device goes inactive without the wires being complete.
        if (!_wiresComplete && device != null && !device.gameObject.activeInHierarchy)
        {
            MarkDetonated("wrong wire");
        }
    }

    internal static void NotifyEnemyKilled(EnemyAI enemy)
    {
        if (enemy == null || enemy.enemyType == null)
        {
            return;
        }

        // Matched by display name, ignoring case.
        if (!string.Equals(enemy.enemyType.enemyName, HoardingBugEnemyName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (MoonContractState.GetCurrentContract() != MoonContractType.LguExtermination)
        {
            return;
        }

        // The same bug can be reported more than once; count each instance once.
        if (!CountedHoardingBugs.Add(enemy.GetInstanceID()))
        {
            return;
        }

        // Clients count too, so their HUD total stays current. Only the host publishes.
        _hoardingBugKills++;

        if (!NetRole.IsServerOrHost())
        {
            return;
        }

        var total = Math.Max(1, LategameUpgradesContractObjects.GetExterminationSpawnCount());
        // Kills beyond the spawn count still go into the tally but publish nothing, so events
        // never report more than total of total.
        if (_hoardingBugKills > total)
        {
            return;
        }

        ContractProgressionEvents.PublishLguHoardingBugExterminated(
            _hoardingBugKills, total, MoonContractRoundStats.ResolveEnemyKillerClientId(enemy));
    }

    // ── Snapshot bridge ──────────────────────────────────────────────────

    /// <summary>
    /// True when the runtime ships any per-kind derived payload through the
    /// snapshot bridge.
    /// </summary>
    internal static bool HasSnapshotPayload(MoonContractType contract) =>
        MoonContractLguBridge.IsLguBacked(contract);

    /// <summary>
    /// Encodes the derived state as four <c>byte</c> values plus the device
    /// serial. Unknown values are sent as <see cref="UnknownByte"/>.
    /// </summary>
    internal static void GetSnapshotPayload(
        out byte flags, out byte demonIndex, out byte ritualRemaining, out byte wiresRemaining,
        out string serial)
    {
        flags = (byte)_flags;
        // An index of 255 or above, or a negative one, is sent as UnknownByte.
        demonIndex = _demonIndex is >= 0 and < 255 ? (byte)_demonIndex : UnknownByte;
        // A completed ritual is always sent as 0, even if the stored count was never set.
        ritualRemaining = _ritualComplete ? (byte)0 :
            _ritualRemaining is >= 0 and < 255 ? (byte)_ritualRemaining : UnknownByte;
        wiresRemaining = _wiresComplete ? (byte)0 :
            _wiresRemaining is >= 0 and < 255 ? (byte)_wiresRemaining : UnknownByte;
        serial = _deviceSerial;
    }

    /// <summary>
    /// Applies a decoded payload from the host's snapshot. The monotonic
    /// caches use the same bounds and max-wins rules as the direct RPC path.
    /// </summary>
    internal static void ApplySnapshotPayload(
        byte flags, byte demonIndex, byte ritualRemaining, byte wiresRemaining, string serial)
    {
        // Flags are only ever OR-ed in. A client can add flags from the host but never lose a flag
        // it set itself.
        _flags |= (ProgressFlags)flags;

        // The first index received wins. A later, different index from the host is ignored once
        // one is known.
        if (demonIndex != UnknownByte && _demonIndex < 0)
        {
            AdoptDemon(demonIndex);
        }
        // Only a lower count is taken, matching the count-down rule. A stale, higher snapshot
        // cannot undo progress.
        if (ritualRemaining != UnknownByte
            && (_ritualRemaining < 0 || ritualRemaining < _ritualRemaining))
        {
            ApplyRitualRemaining(ritualRemaining);
        }
        // Checked before the wires so AdoptSerial can set the default of 3 remaining before a
        // snapshot count is compared.
        if (!string.IsNullOrEmpty(serial))
        {
            AdoptSerial(serial);
        }
        if (wiresRemaining != UnknownByte
            && (_wiresRemaining < 0 || wiresRemaining < _wiresRemaining))
        {
            ApplyWiresRemaining(wiresRemaining);
        }
    }

    // ── LGU reads ────────────────────────────────────────────────────────

    /// <summary>
    /// Marks a locate-type LGU object as seen once it comes into the
    /// local player's close range. Returns the active object, or null when
    /// none is currently active.
    /// </summary>
    private static UnityEngine.Component TrackLocate(LguContractObject kind)
    {
        UnityEngine.Component instance = LategameUpgradesContractObjects.FindActiveObject(kind);
        // Once located, the kind stays located for the rest of the run; only the distance test is
        // skipped.
        if (instance == null || Located[(int)kind])
        {
            return instance;
        }

        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player == null || player.isPlayerDead || !player.isPlayerControlled)
        {
            return instance;
        }

        // Squared distances avoid a square root. Example: 6 m gives a 36 m² threshold.
        if ((player.transform.position - instance.transform.position).sqrMagnitude
            <= LocateDistanceMeters * LocateDistanceMeters)
        {
            Located[(int)kind] = true;
        }

        return instance;
    }

    private static void Cache(LguContractObject kind, UnityEngine.Component instance)
    {
        if (instance == null)
        {
            return;
        }
        LategameUpgradesContractObjects.Seed(kind, instance);
    }

    private const float LocateDistanceMeters = 6f;

    /// <summary>
    /// Reads the pentagram's remaining count. A positive count arriving via
    /// an RPC marks the item list as observed locally; only trustworthy
    /// counts are applied.
    /// </summary>
    private static void ObserveRitual(UnityEngine.Component pentagram, bool fromRpc)
    {
        var remaining = LategameUpgradesContractObjects.GetRitualRemaining(pentagram);
        // Only RPC reads may mark the list as observed. Polling before replication would otherwise
        // unlock trust in its own zero.
        if (fromRpc && LguProgressRules.ObservesPopulatedList(remaining))
        {
            _ritualListObservedLocally = true;
        }
        if (LguProgressRules.IsCountTrustworthy(remaining, _ritualListObservedLocally))
        {
            ApplyRitualRemaining(remaining);
        }
    }

    private static void ObserveBombProgress(bool fromRpc)
    {
        if (!LategameUpgradesCompat.TryGetBombProgress(out var remaining, out var serial))
        {
            return;
        }
        // A serial that differs from the one latched this round belongs to a
        // leftover panel and must not advance the count.
        if (LguProgressRules.IsStaleSerial(_deviceSerial, serial))
        {
            return;
        }
        if (fromRpc && LguProgressRules.ObservesPopulatedList(remaining))
        {
            _bombOrderObservedLocally = true;
        }
        if (LguProgressRules.IsCountTrustworthy(remaining, _bombOrderObservedLocally))
        {
            ApplyWiresRemaining(remaining);
        }
    }

    // ── Per-kind setters ─────────────────────────────────────────────────

    /// <summary>
    /// Adopts the chosen demon, resolving its name and ritual slot count,
    /// and publishes the identification once.
    /// </summary>
    private static void AdoptDemon(int index)
    {
        if (index < 0 || _demonIndex == index)
        {
            return;
        }

        _demonIndex = index;
        if (LategameUpgradesContractObjects.TryGetDemon(index, out var name, out var total))
        {
            _demonName = name;
            _ritualTotal = Math.Max(1, total);
        }
        else
        {
            // If the demon cannot be resolved, falls back to the default of three slots.
            _ritualTotal = 3;
        }

        // A count is seeded only when none is known, so an already-observed lower count is never
        // raised.
        if (_ritualRemaining < 0)
        {
            _ritualRemaining = _ritualTotal;
        }

        if (TrySet(ProgressFlags.DemonKnown) && ShouldPublish(MoonContractType.LguExorcism))
        {
            ContractProgressionEvents.PublishLguDemonIdentified(_demonName);
        }
    }

    /// <summary>
    /// Applies a remaining count from any observable source (bootstrap read,
    /// RPC, host snapshot). The cache only moves down, and one event is
    /// published per newly placed item.
    /// </summary>
    private static void ApplyRitualRemaining(int remaining)
    {
        if (remaining < 0)
        {
            return;
        }

        // Counts only move down. Example: a cached 1 rejects a late 2.
        if (_ritualRemaining >= 0 && remaining > _ritualRemaining)
        {
            return;
        }

        // LGU counts DOWN; progress = total - remaining.
        var total = Math.Max(1, _ritualTotal);
        // previous is taken before the update, so each newly placed item is published exactly
        // once. Example: total 3, going from 3 to 1 remaining publishes items 1 and 2.
        var previous = _ritualRemaining < 0
            ? 0
            : Mathf.Clamp(total - _ritualRemaining, 0, total);

        _ritualRemaining = remaining;
        if (remaining == 0)
        {
            _ritualComplete = true;
        }

        if (!ShouldPublish(MoonContractType.LguExorcism))
        {
            return;
        }

        var placed = Mathf.Clamp(total - remaining, 0, total);
        for (var count = previous + 1; count <= placed; count++)
        {
            ContractProgressionEvents.PublishLguRitualItemPlaced(count, total);
        }
    }

    private static void AdoptSerial(string serial)
    {
        if (string.IsNullOrEmpty(serial) || string.Equals(_deviceSerial, serial, StringComparison.Ordinal))
        {
            return;
        }

        _deviceSerial = serial;
        Set(ProgressFlags.SerialKnown);
        // Defaults to three wires remaining once a serial is known, so the HUD can show 0 of 3
        // before any read.
        if (_wiresRemaining < 0)
        {
            _wiresRemaining = 3;
        }
        // No bus event here: wire progress is published in ApplyWiresRemaining.
    }

    /// <summary>Monotone cache; identical logic to <see cref="ApplyRitualRemaining"/>.</summary>
    private static void ApplyWiresRemaining(int remaining)
    {
        // Counts above 3 are rejected outright, not clamped.
        if (remaining < 0 || remaining > 3)
        {
            return;
        }

        if (_wiresRemaining >= 0 && remaining > _wiresRemaining)
        {
            return;
        }

        const int total = 3;
        var previous = _wiresRemaining < 0
            ? 0
            : Mathf.Clamp(total - _wiresRemaining, 0, total);

        _wiresRemaining = remaining;
        if (remaining == 0)
        {
            _wiresComplete = true;
        }

        if (!ShouldPublish(MoonContractType.LguDefusal))
        {
            return;
        }

        var cut = Mathf.Clamp(total - remaining, 0, total);
        for (var count = previous + 1; count <= cut; count++)
        {
            ContractProgressionEvents.PublishLguWireCut(count, total);
        }

        // previous < total stops the defused event firing twice when a repeated 0 arrives.
        if (cut >= total && previous < total)
        {
            // Host-side defusal once the last wire is cut.
            ContractProgressionEvents.PublishLguDeviceDefused(_deviceSerial);
        }
    }

    private static void MarkDetonated(string reason)
    {
        if (Has(ProgressFlags.DeviceDetonated))
        {
            return;
        }

        Set(ProgressFlags.DeviceDetonated);
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.LGU] Defusal device detonated ({reason}).");
    }

    // ── Flag primitives ──────────────────────────────────────────────────

    private static bool IsLocated(LguContractObject kind) => Located[(int)kind];

    private static bool Has(ProgressFlags flag) => (_flags & flag) != 0;

    private static void Set(ProgressFlags flag) => _flags |= flag;

    private static bool TrySet(ProgressFlags flag)
    {
        if (Has(flag))
        {
            return false;
        }

        _flags |= flag;
        return true;
    }

    private static bool ShouldPublish(MoonContractType expected) =>
        NetRole.IsServerOrHost() && MoonContractState.GetCurrentContract() == expected;

    private static int _demonIndex = -1;
    private static int _ritualTotal = 3;
    private static int _ritualRemaining = -1;
    private static int _wiresRemaining = -1;
    private static readonly System.Collections.Generic.HashSet<int> CountedHoardingBugs = new();
}

/// <summary>
/// Staleness rules for LGU progress counts. Kept as tiny pure helpers so the
/// decisions are unit-testable without live LGU objects.
/// </summary>
internal static class LguProgressRules
{
    /// <summary>
    /// True when a count may be adopted as progress: negative counts never,
    /// positive counts always, and zero only once the populated list was
    /// observed locally.
    /// </summary>
    internal static bool IsCountTrustworthy(int count, bool observedLocally)
    {
        if (count < 0)
        {
            return false;
        }

        // Zero is accepted only after local observation, because an unreplicated list also reads
        // as zero and would falsely finish the objective.
        return count > 0 || observedLocally;
    }

    /// <summary>
    /// An RPC that carries a positive remaining count proves the
    /// item list has replicated on THIS client.
    /// </summary>
    internal static bool ObservesPopulatedList(int count) => count > 0;

    /// <summary>
    /// True when the polled serial differs from the one latched this round.
    /// An empty or null poll is not drift.
    /// </summary>
    internal static bool IsStaleSerial(string latchedThisRound, string polled)
    {
        if (string.IsNullOrEmpty(polled))
        {
            return false;
        }

        // A null latched serial also counts as stale against a non-empty poll, so progress waits
        // until a serial is adopted.
        return !string.Equals(latchedThisRound, polled, StringComparison.Ordinal);
    }

    /// <summary>
    /// True when the trailer's seed and level id match the current round. Pure.
    /// </summary>
    internal static bool IsTrailerForCurrentRound(
        int trailerSeed, int currentSeed, int trailerLevelId, int currentLevelId) =>
        trailerSeed == currentSeed && trailerLevelId == currentLevelId;
}
