/*
 * Runs the Blackout Audit contract: it sets up breaker zones, keeps the facility power off while
 * the contract is active, and completes the contract when every zone's breaker is reset. The host
 * finds BreakerBox objects, commits them as zones and sends zone snapshots. A client only sweeps
 * the powered fixtures, then waits for the host snapshot, which either updates restore flags in
 * place or is stored and handed to PumpBlackoutSnapshotRebuild. All of this state lives in static
 * fields of MoonContractState. UpdateBlackoutAudit and GetBlackoutAuditObjectives both call
 * EnsureBlackoutAudit to start setup when it is needed, and ResetBlackoutRuntimeState returns
 * every field to its starting value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts.BlackoutAudit;
using TelviVia.Escalations._Shared;

namespace TelviVia.Contracts._Shared;

internal static partial class MoonContractState
{
    /// <summary>
    /// Client handler for the host's zone snapshot. The message is read as a byte completion flag,
    /// an int zone count, and then, for each zone, a ulong network id and a byte restored flag.
    /// </summary>
    private static void OnBlackoutZoneSnapshot(ulong senderClientId, FastBufferReader reader)
    {
        // Drops any snapshot that does not come from the server's client id, before reading
        // anything.
        if (senderClientId != NetworkManager.ServerClientId)
        {
            return;
        }

        NetworkManager instance = NetworkManager.Singleton;
        // The host builds its zone state itself, so it ignores its own snapshot. If the
        // NetworkManager singleton is null, the check is false and the snapshot is still read.
        if (instance?.IsServer ?? false)
        {
            return;
        }

        byte allComplete;
        reader.ReadValueSafe(out allComplete);
        int zoneCount;
        reader.ReadValueSafe(out zoneCount);
        // The count is bounds-checked before any list is allocated. A negative count or one above
        // 16 makes the whole message be dropped.
        if (zoneCount < 0 || zoneCount > 16)
        {
            return;
        }

        // If there is no spawn manager, this is null and every entry in the snapshot counts as
        // unresolved.
        Dictionary<ulong, NetworkObject> spawned = instance?.SpawnManager?.SpawnedObjects;
        List<BreakerBox> breakers = new List<BreakerBox>(zoneCount);
        List<bool> restored = new List<bool>(zoneCount);
        bool resolved = true;
        // Every id and flag pair is read whether or not it resolves, so index i always matches the
        // host's zone index i.
        for (int i = 0; i < zoneCount; i++)
        {
            ulong networkId;
            reader.ReadValueSafe(out networkId);
            byte zoneRestored;
            reader.ReadValueSafe(out zoneRestored);
            BreakerBox breaker = null;
            // A network id of 0 means no breaker. The BreakerBox may be on a child object, so
            // inactive children are searched too.
            if (networkId != 0UL && spawned != null
                && spawned.TryGetValue(networkId, out var networkObject)
                && networkObject != null)
            {
                breaker = networkObject.GetComponentInChildren<BreakerBox>(includeInactive: true);
            }

            // The null is still added to the list, so positions keep matching the host's zones
            // while the snapshot as a whole is marked unresolved.
            if (breaker == null)
            {
                resolved = false;
            }

            breakers.Add(breaker);
            restored.Add(zoneRestored != 0);
        }

        // The completion flag is checked before the contract and zone filters below.
        // CompleteBlackoutAudit applies its own contract and unsupported checks.
        if (allComplete != 0)
        {
            if (!_blackoutCompleted)
            {
                CompleteBlackoutAudit("host zone snapshot");
            }

            return;
        }

        // Updates that are not completions are ignored when the host sent no zones, the contract
        // is different, or the audit is already done or disabled for this round.
        if (zoneCount == 0 || GetCurrentContract() != MoonContractType.BlackoutAudit || _blackoutCompleted
            || _blackoutUnsupportedThisRound)
        {
            return;
        }

        // Some breaker network objects may not exist on this client yet. The partial list, with
        // its nulls, goes to NoteBlackoutZonesUnresolved instead of being applied.
        if (!resolved)
        {
            NoteBlackoutZonesUnresolved(breakers);
            return;
        }

        // A fully resolved snapshot clears the unresolved timer back to -1, the same value the
        // round reset uses.
        _blackoutUnresolvedSince = -1f;
        // The local zones match only if the count is the same and each index holds the same
        // BreakerBox instance. For example, host [A,B] against local [B,A] fails and triggers a
        // rebuild.
        var referencesMatch = BlackoutBreakerZones.Count == zoneCount;
        if (referencesMatch)
        {
            for (int i = 0; i < zoneCount; i++)
            {
                if (!ReferenceEquals(BlackoutBreakerZones[i].Breaker, breakers[i]))
                {
                    referencesMatch = false;
                    break;
                }
            }
        }

        if (!referencesMatch)
        {
            // The resolved lists are stored and a rebuild is tried at once. If the fixture sweep
            // is still pending, UpdateBlackoutAudit keeps calling the rebuild on later updates.
            _blackoutSnapshotRebuildBreakers = breakers;
            _blackoutSnapshotRebuildRestored = restored;
            PumpBlackoutSnapshotRebuild();
            return;
        }

        bool flagsChanged = false;
        List<BlackoutBreakerZone> newlyRestored = null;
        // Only flags that differ are written. Zones that change from not restored to restored are
        // collected for the restore flicker.
        for (int i = 0; i < BlackoutBreakerZones.Count && i < restored.Count; i++)
        {
            if (BlackoutBreakerZones[i].Restored != restored[i])
            {
                BlackoutBreakerZones[i].Restored = restored[i];
                flagsChanged = true;
                if (restored[i])
                {
                    (newlyRestored ?? (newlyRestored = new List<BlackoutBreakerZone>()))
                        .Add(BlackoutBreakerZones[i]);
                }
            }
        }

        // Power state, flicker and the dirty mark are refreshed only when at least one flag
        // differs from the local state.
        if (flagsChanged || !referencesMatch)
        {
            ApplyBlackoutZonePowerState();
            // Zones whose flag went back to not restored get no flicker.
            if (newlyRestored != null && !_blackoutCompleted)
            {
                foreach (var zone in newlyRestored)
                {
                    BeginBlackoutRestoreFlicker(zone);
                }
            }

            MarkBlackoutZoneStateDirty(BlackoutBreakerMaxPlanFloorGap);
            if (flagsChanged)
            {
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts] Blackout zone restore flags applied from host snapshot: {BlackoutBreakerZones.Count(z => z.Restored)}/{BlackoutBreakerZones.Count} restored.");
            }
        }
    }

    /// <summary>
    /// A rebuild is pending while the stored breaker list is non-null. The restored list is always
    /// set and cleared together with it.
    /// </summary>
    private static bool IsBlackoutSnapshotRebuildPending => _blackoutSnapshotRebuildBreakers != null;

    private static void ClearBlackoutSnapshotRebuild()
    {
        _blackoutSnapshotRebuildBreakers = null;
        _blackoutSnapshotRebuildRestored = null;
    }

    /// <summary>
    /// Replaces a torn breaker-only registration with the host zone list.
    /// </summary>
    private static bool PumpBlackoutSnapshotRebuild()
    {
        // Returns true only while the fixture sweep is still pending, which tells
        // UpdateBlackoutAudit to skip the rest of that update. Every other path returns false.
        if (!IsBlackoutSnapshotRebuildPending)
        {
            return false;
        }

        var breakers = _blackoutSnapshotRebuildBreakers;
        var restored = _blackoutSnapshotRebuildRestored;
        // The stored rebuild is dropped, along with any fixture build in progress, if the round no
        // longer needs it or if the stored list is empty or holds an unresolved breaker.
        if (_blackoutCompleted || _blackoutUnsupportedThisRound
                               || GetCurrentContract() != MoonContractType.BlackoutAudit
                               || breakers.Count == 0 || breakers.Any(breaker => breaker == null))
        {
            ResetBlackoutFixtureBuild();
            ClearBlackoutSnapshotRebuild();
            return false;
        }

        LogBlackoutInitTiming("superseded by host snapshot rebuild");

        // A client that has already finished its own sweep and is waiting for the host reuses
        // those fixtures. In any other case the sweep runs again, and zone state is cleared only
        // when no sweep is partway through.
        var reuseClientFixtures = _blackoutAwaitingHostBreakers && !IsBlackoutFixtureBuildInProgress
                                                                && BlackoutPoweredFixtures.Count > 0;
        _blackoutAwaitingHostBreakers = false;
        if (!reuseClientFixtures)
        {
            if (!IsBlackoutFixtureBuildInProgress)
            {
                ClearBlackoutZoneState(false);
            }

            var swept = PumpBlackoutPoweredFixtureBuild();
            // On Pending the stored lists are kept so the next update resumes the sweep. On Failed
            // they are dropped.
            if (swept == BlackoutFixtureBuildResult.Pending)
            {
                return true;
            }

            if (swept == BlackoutFixtureBuildResult.Failed)
            {
                ClearBlackoutSnapshotRebuild();
                return false;
            }
        }

        // The stored lists are cleared before zones are registered, so the same snapshot cannot be
        // applied twice.
        ClearBlackoutSnapshotRebuild();

        for (int i = 0; i < breakers.Count; i++)
        {
            // Zones are registered at the host's indexes. The third argument is false, the flag
            // that CommitBlackoutBreakerZones sets for indexes past the vanilla breaker count.
            RegisterBlackoutBreakerZone(breakers[i], i, false);
        }

        AssignBlackoutFixturesToZones();
        // Only the first rebuild switches off the breakers of unrestored zones. Later rebuilds
        // leave the breakers as they are.
        var firstRebuild = !_blackoutInitialized;
        _blackoutInitialized = true;
        // _blackoutBreaker mirrors zone 0, so code that checks a single breaker still sees one.
        _blackoutBreaker = BlackoutBreakerZones.Count > 0 ? BlackoutBreakerZones[0].Breaker : null;
        // Restore flags are copied by index and stop at the shorter of the two lists.
        for (int i = 0; i < BlackoutBreakerZones.Count && restored != null && i < restored.Count; i++)
        {
            BlackoutBreakerZones[i].Restored = restored[i];
        }

        if (firstRebuild)
        {
            foreach (var zone in BlackoutBreakerZones)
            {
                if (!zone.Restored && zone.Breaker != null)
                {
                    // Each breaker switch is wrapped on its own, so one failure is logged as a
                    // warning and the remaining zones are still switched off.
                    try
                    {
                        SwitchBlackoutBreakerOff(zone.Breaker);
                    }
                    catch (Exception ex)
                    {
                        WarnBlackoutBreakerSwitchFailed(zone.Breaker, "zone rebuild", ex);
                    }
                }
            }
        }

        ApplyBlackoutZonePowerState();
        MarkBlackoutZoneStateDirty(BlackoutBreakerMaxPlanFloorGap);
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts] Blackout zones rebuilt from host snapshot ({breakers.Count} zone(s), {BlackoutPoweredFixtures.Count} fixture(s)).");
        return false;
    }

    private static void ResetBlackoutRuntimeState(string reason)
    {
        // hadState is captured before anything is cleared. It only decides whether the debug line
        // at the end is written.
        bool hadState = _blackoutPowerForced
                        || _blackoutInitialized
                        || _blackoutBreaker != null
                        || BlackoutBreakerZones.Count > 0
                        || BlackoutPoweredFixtures.Count > 0
                        || BlackoutSuppressedNightVision.Count > 0
                        || _blackoutFallbackInit != null
                        || _blackoutAwaitingHostBreakers;

        // Full power restoration runs only if power was forced or a zone or breaker was set up.
        // Otherwise only the players' night vision is restored.
        if (_blackoutPowerForced || _blackoutInitialized || _blackoutBreaker != null)
        {
            RestoreBlackoutPower(null);
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts] Blackout Audit restored facility power during {reason}.");
        }
        else
        {
            RestoreBlackoutPlayerNightVision();
        }

        // After the collections and builds are cleared, each scalar returns to its starting value:
        // -1 for the sentinels, 0 for timers and the cursor, and false for flags. The vanilla
        // breaker spawn curves are then restored.
        AbandonBlackoutInit(reason);
        ClearBlackoutZoneState(true);
        ResetBlackoutFixtureBuild();
        ClearBlackoutSnapshotRebuild();
        _blackoutBreaker = null;
        _blackoutInitialized = false;
        _poweredLightAnimatorsAbsentThisRound = false;
        _blackoutCompleted = false;
        _blackoutUnresolvedSince = -1f;
        _blackoutUnsupportedThisRound = false;
        _blackoutPowerForced = false;
        _blackoutForceInProgress = false;
        _blackoutNextPowerForceTime = 0f;
        _blackoutNightVisionSweepCursor = 0;
        _blackoutZoneEnforceUntil = 0f;
        _blackoutNextAmbientPulseTime = 0f;
        _blackoutAmbientPulseStartTime = 0f;
        _blackoutAmbientPulseEndTime = 0f;
        _blackoutAmbientPulseZoneIndex = -1;
        _blackoutBreakerMapObjectMarkerCount = -1;
        _blackoutBreakerSyncedSourceCount = -1;
        RestoreBlackoutVanillaBreakerSpawnCurves(RoundManager.Instance);

        if (hadState)
        {
            ContractsBootstrap.Log?.LogDebug($"[MoonContracts] Blackout Audit runtime state cleared ({reason}).");
        }
    }

    private static bool HasInactiveBlackoutState()
    {
        // This is a narrower test than hadState. It ignores the zone and fixture lists and the
        // awaiting flag, and it counts fallback setup only when that setup owns world objects.
        return _blackoutPowerForced
               || _blackoutInitialized
               || _blackoutBreaker != null
               || BlackoutSuppressedNightVision.Count > 0
               || (_blackoutFallbackInit != null && _blackoutFallbackInit.OwnsWorldObjects);
    }

    private static void ClearInactiveBlackoutState(string reason)
    {
        // A full reset runs only when some of that inactive state is left over.
        if (!HasInactiveBlackoutState())
        {
            return;
        }

        ResetBlackoutRuntimeState(reason);
    }

    private static List<MoonContractObjective> GetBlackoutAuditObjectives()
    {
        // When the audit is disabled for the round, the objectives become a single fallback
        // objective at 0/1.
        if (_blackoutUnsupportedThisRound)
        {
            return new List<MoonContractObjective>
            {
                new MoonContractObjective("Collect the scrap", 0, 1, false, MoonContractObjectiveKind.Action,
                    "blackout.fallback", false, false)
            };
        }

        if (!IsBlackoutRuntimeSupported())
        {
            // Support is checked again here, because this can be called before any update has
            // disabled the round.
            DisableBlackoutForCurrentRound("generated interior has no switchable powered lights");
            return new List<MoonContractObjective>
            {
                new MoonContractObjective("Collect the scrap", 0, 1, false, MoonContractObjectiveKind.Action,
                    "blackout.fallback", false, false)
            };
        }

        // Setup is started before the objectives are counted. Note that IsBlackoutAuditComplete
        // can itself complete the contract, which restores power and sends a snapshot.
        EnsureBlackoutAudit();
        bool complete = IsBlackoutAuditComplete();
        int zoneCount = BlackoutBreakerZones.Count;
        int foundCount = GetBlackoutFoundBreakerCount();
        // Once complete, the reset count is shown as full. For example, 3 zones show 3/3 even if a
        // flag is stale, and max(1, …) keeps the value at 1 or more.
        int restoredCount = complete ? Mathf.Max(1, zoneCount) : GetBlackoutRestoredBreakerCount();
        var objectives = new List<MoonContractObjective>();
        // With more than one zone the objectives show counts. Otherwise they are 0/1 switches, and
        // the reset objective follows completion rather than the restored count.
        if (zoneCount > 1)
        {
            objectives.Add(new MoonContractObjective("Locate the breaker boxes", foundCount, zoneCount, false,
                MoonContractObjectiveKind.Action, BlackoutLocateKey, false, false));
            objectives.Add(new MoonContractObjective("Reset the breaker boxes", restoredCount, zoneCount, false,
                MoonContractObjectiveKind.Action, "blackout.breakers", false, false));
        }
        else
        {
            objectives.Add(new MoonContractObjective("Locate the breaker box", foundCount > 0 ? 1 : 0, 1, false,
                MoonContractObjectiveKind.Action, BlackoutLocateKey, false, false));
            objectives.Add(new MoonContractObjective("Reset the breaker box", complete ? 1 : 0, 1, false,
                MoonContractObjectiveKind.Action, "blackout.breakers", false, false));
        }

        return objectives;
    }

    private static void EnsureBlackoutAudit()
    {
        // Setup is skipped once the audit is finished or disabled, and again once zones or a
        // single breaker exist.
        if (_blackoutCompleted || _blackoutUnsupportedThisRound)
        {
            return;
        }

        if (!IsBlackoutRuntimeSupported())
        {
            DisableBlackoutForCurrentRound("generated interior has no switchable powered lights");
            return;
        }

        if (_blackoutInitialized && (BlackoutBreakerZones.Count > 0 || _blackoutBreaker != null))
        {
            return;
        }

        if (RoundManager.Instance == null)
        {
            return;
        }

        // Every branch below closes the meter call it opens here, including Pending.
        BlackoutInitMeter.OpenCall(Time.frameCount);
        switch (TryInitializeBlackoutZones(out string reason))
        {
            case BlackoutFixtureBuildResult.Pending:
                BlackoutInitMeter.CloseCall();
                return;
            // On Ready the power is forced off, the zone power state is applied, and the first
            // snapshot is sent to clients in that order.
            case BlackoutFixtureBuildResult.Ready:
                _blackoutInitialized = true;
                BlackoutInitTiming.Mark powerStart = BlackoutInitTiming.Now();
                ForceBlackoutPowerOff(false, true);
                ApplyBlackoutZonePowerState();
                MarkBlackoutZoneStateDirty(BlackoutSurgePlayerBiasChance);
                SendBlackoutZoneSnapshot();
                BlackoutInitMeter.Step(BlackoutInitTiming.Phase.Power, "commit.power", -1, powerStart);
                BlackoutInitMeter.CloseCall();
                ContractsBootstrap.Log?.LogInfo(
                    "[MoonContracts] Blackout Audit initialized breaker zones and forced facility power offline.");
                LogBlackoutInitTiming("ready");
                return;
            // Failed, or any other result, disables the audit for the rest of the round using the
            // reason from the setup attempt.
            default:
                BlackoutInitMeter.CloseCall();
                LogBlackoutInitTiming("failed");
                DisableBlackoutForCurrentRound(reason);
                return;
        }
    }

    private static BlackoutFixtureBuildResult TryInitializeBlackoutZones(out string reason)
    {
        reason = string.Empty;
        // Returns Ready only when both zones and fixtures already exist, which makes repeated
        // calls cheap.
        if (BlackoutBreakerZones.Count > 0 && BlackoutPoweredFixtures.Count > 0)
        {
            return BlackoutFixtureBuildResult.Ready;
        }

        RoundManager roundManager = RoundManager.Instance;
        if (roundManager == null)
        {
            reason = "round manager unavailable";
            return BlackoutFixtureBuildResult.Failed;
        }

        // A client that has finished its sweep stays Pending until a host snapshot rebuild
        // registers the zones.
        if (_blackoutAwaitingHostBreakers)
        {
            return BlackoutFixtureBuildResult.Pending;
        }

        // There is no fallback setup yet, so this is either a fresh start or a sweep still in
        // progress. Only a fresh start clears the zones and refreshes the powered-light lists.
        if (_blackoutFallbackInit == null)
        {
            bool beginning = !IsBlackoutFixtureBuildInProgress;
            if (beginning)
            {
                BlackoutInitMeter.Begin(Time.frameCount);
            }

            BlackoutInitTiming.Mark fixturesStart = BlackoutInitTiming.Now();
            if (beginning)
            {
                ClearBlackoutZoneState(false);
                EnsurePoweredLightListsRefreshed(roundManager);
            }

            var swept = PumpBlackoutPoweredFixtureBuild();
            BlackoutInitMeter.Step(BlackoutInitTiming.Phase.Fixtures, beginning ? "fixtures.begin" : "fixtures.sweep",
                -1, fixturesStart);
            // The sweep can take several calls, and each Pending ends this call early.
            if (swept == BlackoutFixtureBuildResult.Pending)
            {
                return BlackoutFixtureBuildResult.Pending;
            }

            if (swept == BlackoutFixtureBuildResult.Failed)
            {
                reason = "no powered-light fixtures could be grouped";
                return BlackoutFixtureBuildResult.Failed;
            }

            // Clients never look for breakers themselves. They wait for the host's snapshot to
            // know which breakers are zones.
            if (!roundManager.IsServer)
            {
                _blackoutAwaitingHostBreakers = true;
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts] Blackout Audit client swept {BlackoutPoweredFixtures.Count} powered fixture(s); waiting for the host's zone snapshot.");
                LogBlackoutInitTiming("awaiting host snapshot");
                return BlackoutFixtureBuildResult.Pending;
            }

            BlackoutInitTiming.Mark discoverStart = BlackoutInitTiming.Now();
            // The target breaker count is held between 1 and 3. Distances are measured from the
            // main entrance reference point, or from the looked-up entrance position when there is
            // none.
            int targetCount = Mathf.Clamp(GetBlackoutBreakerCountForCurrentMoon(), 1, 3);
            Vector3 entrance = GetMainEntranceReferencePosition() ?? RoundManager.FindMainEntrancePosition(false, false);
            // Breakers are ordered farthest-first by squared distance, with ties broken by name.
            // For example, with a target of 2 and distances 10, 40 and 25, the breakers at 40 and
            // 25 become zones 0 and 1.
            List<BreakerBox> breakers = UnityEngine.Object.FindObjectsOfType<BreakerBox>()
                .Where(breaker => breaker != null && breaker.gameObject != null && breaker.gameObject.scene.IsValid())
                .OrderByDescending(breaker => (breaker.transform.position - entrance).sqrMagnitude)
                .ThenBy(breaker => breaker.name, StringComparer.Ordinal)
                .ToList();
            BlackoutInitMeter.Step(BlackoutInitTiming.Phase.Discover, "breakers.discover", -1, discoverStart);
            // With enough breakers, every one found counts as vanilla and none as spawned.
            // Otherwise a fallback setup starts from the breakers found so far.
            if (breakers.Count >= targetCount)
            {
                return CommitBlackoutBreakerZones(breakers, targetCount, breakers.Count, 0, out reason);
            }

            _blackoutFallbackInit = new BlackoutFallbackInit(breakers, targetCount);
        }

        // The fallback is advanced only while the contract is running, and it stays Pending until
        // its pump reports that it is finished.
        if (!IsContractRuntimeActive() || !PumpBlackoutFallbackInit())
        {
            return BlackoutFixtureBuildResult.Pending;
        }

        BlackoutFallbackInit fallback = _blackoutFallbackInit;
        // The field is cleared before the commit, so a later call cannot reuse the fallback. The
        // finally block releases fallback breakers that did not get registered, whatever the
        // commit result.
        _blackoutFallbackInit = null;
        try
        {
            return CommitBlackoutBreakerZones(fallback.Breakers, fallback.TargetCount, fallback.VanillaBreakerCount,
                fallback.Spawned, out reason);
        }
        finally
        {
            ReleaseUnregisteredBlackoutFallbackBreakers(fallback);
        }
    }

    private static BlackoutFixtureBuildResult CommitBlackoutBreakerZones(List<BreakerBox> existingBreakers,
        int targetCount, int vanillaBreakerCount, int fallbackSpawned, out string reason)
    {
        reason = string.Empty;
        BlackoutInitTiming.Mark auditStart = BlackoutInitTiming.Now();
        // zoneCount is the smaller of the target and the breakers available. The capability audit
        // is logged before the empty check, so a zero-breaker case is still recorded.
        int zoneCount = Mathf.Min(targetCount, existingBreakers.Count);
        LogBlackoutBreakerCapabilityAudit(targetCount, vanillaBreakerCount, existingBreakers.Count, zoneCount,
            fallbackSpawned, existingBreakers);
        BlackoutInitTiming.Mark assignStart =
            BlackoutInitMeter.Step(BlackoutInitTiming.Phase.Discover, "breakers.audit", -1, auditStart);
        if (existingBreakers.Count == 0)
        {
            reason = $"vanilla spawned 0/{targetCount} breaker boxes and fallback placement spawned none";
            return BlackoutFixtureBuildResult.Failed;
        }

        if (zoneCount < targetCount)
        {
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts] Blackout Audit clamped breaker zones to {zoneCount}/{targetCount}; vanilla/authored generation did not provide more valid breaker boxes.");
        }

        try
        {
            // Each zone needs at least one fixture. For example, 3 breakers but 2 fixtures give 2
            // zones, keeping the two farthest breakers.
            if (BlackoutPoweredFixtures.Count < zoneCount)
            {
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts] Blackout Audit merged breaker zones {zoneCount} -> {BlackoutPoweredFixtures.Count}; only {BlackoutPoweredFixtures.Count} powered fixture(s) exist to assign.");
                zoneCount = BlackoutPoweredFixtures.Count;
            }

            for (int i = 0; i < zoneCount; i++)
            {
                BreakerBox breaker = existingBreakers[i];
                if (breaker != null)
                {
                    // Null entries are skipped, so fewer zones than zoneCount may be registered.
                    // Indexes at or past vanillaBreakerCount are flagged.
                    RegisterBlackoutBreakerZone(breaker, i, i >= vanillaBreakerCount);
                }
            }

            if (BlackoutBreakerZones.Count == 0)
            {
                reason = "no breaker boxes could be registered";
                return BlackoutFixtureBuildResult.Failed;
            }

            AssignBlackoutFixturesToZones();
            // Setup fails only if every zone ended up with no fixtures. Some individual zones may
            // still be empty.
            if (BlackoutBreakerZones.All(zone => zone.Fixtures.Count == 0))
            {
                reason = "no powered-light fixtures could be assigned";
                return BlackoutFixtureBuildResult.Failed;
            }

            _blackoutBreaker = BlackoutBreakerZones[0].Breaker;
            ScheduleNextBlackoutAmbientFlicker();
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts] Blackout Audit initialized {BlackoutBreakerZones.Count} breaker zone(s) for {BlackoutPoweredFixtures.Count} powered fixture(s).");
            return BlackoutFixtureBuildResult.Ready;
        }
        finally
        {
            // Runs in finally, so the graph-assign timing is recorded on failure returns as well.
            BlackoutInitMeter.Step(BlackoutInitTiming.Phase.GraphAssign, "commit.graphAssign", -1, assignStart);
        }
    }

    private static void UpdateBlackoutAudit()
    {
        // Called once per update while the contract runs. It does nothing once the audit is
        // finished or disabled.
        if (_blackoutCompleted || _blackoutUnsupportedThisRound)
        {
            return;
        }

        if (!IsBlackoutRuntimeSupported())
        {
            DisableBlackoutForCurrentRound("generated interior has no switchable powered lights");
            return;
        }

        // A pending snapshot rebuild takes priority, and the rest of the update is skipped while
        // its sweep is still running.
        if (PumpBlackoutSnapshotRebuild())
        {
            return;
        }

        using (new MoonContractTimingScope.Collection(MoonContractRuntimePatch.SubStepRecorder))
        {
            EnsureBlackoutAudit();
        }

        // EnsureBlackoutAudit may have disabled the round, so the flags are checked again before
        // the power-off maintenance.
        if (_blackoutCompleted || _blackoutUnsupportedThisRound)
        {
            return;
        }

        // While the audit is active, these steps keep power and night vision off and then run the
        // restore and ambient flickers.
        MaintainBlackoutPowerOff();
        MaintainBlackoutPlayerNightVisionOff();
        PumpBlackoutRestoreFlicker();
        UpdateBlackoutAmbientFlicker();
    }

    private static bool IsBlackoutAuditComplete()
    {
        // An audit disabled for the round never reports complete.
        if (_blackoutUnsupportedThisRound)
        {
            return false;
        }

        if (_blackoutCompleted)
        {
            return true;
        }

        // With zones, lever state is copied into the flags first, and the audit completes only
        // when every zone is restored.
        if (BlackoutBreakerZones.Count > 0)
        {
            SynchronizeBlackoutBreakerZonesFromBreakers();
            if (AllBlackoutBreakerZonesRestored())
            {
                CompleteBlackoutAudit("breaker boxes");
                return true;
            }

            return false;
        }

        // While setup is still pending, the single-breaker check below does not apply.
        if (IsBlackoutInitPending)
        {
            return false;
        }

        // Single-breaker mode completes when that breaker's power is on or none of its levers are
        // switched off.
        if (_blackoutBreaker != null
            && (_blackoutBreaker.isPowerOn || _blackoutBreaker.leversSwitchedOff <= 0))
        {
            CompleteBlackoutAudit("breaker box");
            return true;
        }

        return false;
    }

    internal static void CompleteBlackoutAudit(string source)
    {
        // Credits the completion to the actor recorded by the breaker latch.
        CompleteBlackoutAudit(source, BlackoutBreakerActorLatch.ResolveActorClientId());
    }

    internal static void CompleteBlackoutAudit(string source, ulong actorClientId)
    {
        // The guard makes completion happen at most once per round and only under this contract.
        if (GetCurrentContract() != MoonContractType.BlackoutAudit || _blackoutCompleted
            || _blackoutUnsupportedThisRound)
        {
            return;
        }

        // The completion flag is set before power is restored and the snapshot is sent, so
        // re-entrant calls return at the guard.
        _blackoutCompleted = true;
        _blackoutNightVisionSweepCursor = 0;
        RestoreBlackoutPower(source);
        SendBlackoutZoneSnapshot();
        ContractProgressionEvents.PublishBlackoutAuditRestored(source, actorClientId);
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts] Blackout Audit completed by {source} " +
            (ContractProgressionEventIds.IsAttributable(actorClientId)
                ? $"(credited to client {actorClientId})."
                : "(no identifiable actor; credited crew-wide)."));
    }

    internal static void NotifyBreakerPowerRestored(BreakerBox breaker)
    {
        if (breaker == null || _blackoutUnsupportedThisRound
                            || GetCurrentContract() != MoonContractType.BlackoutAudit)
        {
            return;
        }

        // With zones, the breaker is handled as a single zone restore.
        if (BlackoutBreakerZones.Count > 0)
        {
            MarkBlackoutBreakerZoneRestored(breaker);
            return;
        }

        if (IsBlackoutInitPending)
        {
            return;
        }

        // A breaker with levers still off and power still off does not count as restored.
        if (breaker.leversSwitchedOff > 0 && !breaker.isPowerOn)
        {
            return;
        }

        // With no zones and setup finished, the reported breaker becomes the only breaker.
        // Progress is published as 1 of 1 before the audit completes.
        _blackoutBreaker = breaker;
        ContractProgressionEvents.PublishBlackoutBreakerRestored(0, 1, 1,
            BlackoutBreakerActorLatch.ResolveActorClientId());
        CompleteBlackoutAudit("single breaker box");
    }

    private static BlackoutBreakerZone FindBlackoutBreakerZone(BreakerBox breaker)
    {
        if (breaker == null)
        {
            return null;
        }

        // Returns the first zone holding this breaker, or null when none does.
        return BlackoutBreakerZones.FirstOrDefault(zone => zone.Breaker == breaker);
    }

    private static void SynchronizeBlackoutBreakerZonesFromBreakers()
    {
        foreach (var zone in BlackoutBreakerZones)
        {
            // This only turns flags on, when a breaker has no levers left off. It never marks a
            // zone as not restored again.
            if (zone?.Breaker != null && !zone.Restored && zone.Breaker.leversSwitchedOff <= 0)
            {
                zone.Restored = true;
            }
        }
    }

    private static bool AllBlackoutBreakerZonesRestored()
    {
        // An empty zone list returns false, so having no zones never counts as all restored.
        if (BlackoutBreakerZones.Count > 0)
        {
            return BlackoutBreakerZones.All(zone => zone.Restored);
        }

        return false;
    }
}
