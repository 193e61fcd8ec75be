/*
 * Lets a debug command force one runtime escalation kind and reports its lifecycle, then supplies
 * the geometry, despawn, navmesh and messaging helpers the Blacksite flow relies on. Arming
 * collects run-state facts into EscalationForceFacts, asks EscalationForceRule whether to refuse,
 * unschedules competing kinds, stores the forced kind and delay, and hands off to the
 * kind-specific scheduler before selecting it. The forced kind, delay and round-ended flag are
 * shared static state: landing, ship-leave and lobby notes update it, and ClearDebugForcedRound
 * and DescribeDebugStage read it together with the per-kind flags. Entrance lookups go through a
 * round cache and fall back step by step to AI nodes, the vanilla lookup or the ship position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.Payload;
using TelviVia.Escalations.BlacksiteRetrieval;
using TelviVia.Escalations.Congregation;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Modules.Net;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace TelviVia.Escalations._Shared;

internal static partial class MoonEscalationState
{
    // The ship-toggle bracket notes, the terminal-bar refusal reason and the lobby notice live in
    // RoundSetupForce – the same registry the contract force and the scrap/level sections share.
    // These forwarders keep the patches' and commands' call sites untouched.
    internal static bool IsDebugForced(RuntimeEscalationKind kind) => _debugForcedKind.HasValue && _debugForcedKind.Value == kind;
    /// <summary>
    /// Null whenever no force is armed; ClearDebugForcedRound resets it to null unless the force is
    /// running or finished.
    /// </summary>
    internal static RuntimeEscalationKind? DebugForcedKind => _debugForcedKind;
    internal static string DebugForceLastRefusal => _debugForceLastRefusal;
    /// <summary>
    /// The stored seconds, the caller's range and a fresh Random.value are all passed in, so the
    /// rule itself takes no random draw and can be tested with fixed inputs.
    /// </summary>
    internal static float DebugForcedDelay(float minDelay, float maxDelay)
        => EscalationForceRule.ResolveDelay(_debugForcedDelaySeconds, minDelay, maxDelay, Random.value);
    /// <summary>
    /// The round-ended flag lets PhaseOf tell "back in orbit after a round" apart from "in orbit
    /// before landing", which the two StartOfRound fields alone cannot.
    /// </summary>
    internal static EscalationForcePhase DebugForcePhase(StartOfRound start)
        => EscalationForceRule.PhaseOf(start.inShipPhase, start.shipIsLeaving, _debugForceRoundEnded);
    internal static void NoteDebugForceLandingStarted()
    {
        // Clearing the flag at landing stops PhaseOf from treating the new round as the one that
        // already ended.
        _debugForceRoundEnded = false;
        ArmedDebugForce.NoteLandingStarted();
    }

    internal static void NoteDebugForceShipLeft()
    {
        // Set here and cleared only by the next landing or the lobby end.
        _debugForceRoundEnded = true;
        ArmedDebugForce.NoteShipLeft();
    }

    internal static void EndDebugForceLobby()
    {
        // Resets the flag along with clearing the armed force, so the next lobby starts with
        // nothing carried over.
        _debugForceRoundEnded = false;
        ArmedDebugForce.Clear();
    }

    // The run-state facts the force arming collects, read honestly so the rules stay testable.
    internal static string GetDebugForceRefusal(RuntimeEscalationKind kind)
    {
        // Runs the same refusal check as ApplyDebugForce but changes no state, so a command can
        // preview the refusal before arming.
        RuntimeEscalationKind targetKind = kind;
        EscalationForceFacts facts = CollectDebugForceFacts(kind);
        return EscalationForceRule.ApplyRefusal(targetKind, in facts);
    }

    internal static string ApplyDebugForce(RuntimeEscalationKind kind, float delaySeconds)
    {
        // Facts are gathered before anything is changed, so the refusal and the Replaces checks
        // below both judge the state as it was before this call.
        EscalationForceFacts facts = CollectDebugForceFacts(kind);
        string refusal = EscalationForceRule.ApplyRefusal(kind, in facts);
        if (refusal != null)
            return refusal;

        // The force is exclusive for the round: anything else already scheduled or running is
        // discarded, so leftover debug runs cannot double-spawn alongside the forced one.
        foreach (RuntimeEscalationKind other in EscalationForceRule.ForceableKinds)
            if (EscalationForceRule.Replaces(kind, other, in facts))
                UnscheduleDebugForceKind(other);

        // Recorded so IsDebugForced and DebugForcedDelay report this force for the rest of the
        // round.
        _debugForcedKind = kind;
        _debugForcedDelaySeconds = delaySeconds;
        switch (kind)
        {
            case RuntimeEscalationKind.Stranger:
                // Clearing the failed flag matters because DescribeDebugStage checks failure
                // before the active and scheduled states, so a stale failure would hide the new
                // schedule.
                _strangerFailed = false;
                ScheduleStrangerEscalation();
                break;
            case RuntimeEscalationKind.Congregation:
                CongregationEscalationState.ScheduleDebugForce();
                break;
            case RuntimeEscalationKind.BlacksiteRetrieval:
                // Both flags are reset first; when the rule says the retrieval waits for the
                // payload cart it stays unscheduled here, yet DebugForceStatus still reports it
                // pending because it is selected and not failed.
                _rollFailed = false;
                _scheduled = false;
                if (!BlacksiteRetrievalRules.WaitsForPayloadCart(MoonContractState.GetCurrentContract(), PayloadContract.CartSpawned))
                    ScheduleBlacksiteRetrieval();
                break;
        }
        // Null tells the caller that arming succeeded; any non-null return is a refusal text.
        SelectRuntimeEscalation(kind, "debug-forced");
        return null;
    }

    /// <summary>
    /// Lets a new bar command force another escalation after the forcing round was discarded
    /// un-played. A force that is running or finished is kept; a failed one is only released;
    /// otherwise its schedule is cleared. Returns the forced kind, or null when no force is set.
    /// </summary>
    internal static RuntimeEscalationKind? ClearDebugForcedRound(out EscalationKindStatus status, out bool failed)
    {
        // Outs are set before the early return so callers always get a defined status and failed
        // flag.
        status = default;
        failed = false;
        if (!_debugForcedKind.HasValue)
            return null;

        RuntimeEscalationKind kind = _debugForcedKind.Value;
        status = DebugForceStatus(kind);
        // A running or finished force keeps _debugForcedKind set, so the round stays bound to it.
        if (status.Running || status.Finished)
            return kind;

        // The force is released before the stage check, so a failed force leaves only this release
        // and keeps its selection.
        _debugForcedKind = null;
        // DescribeDebugStage reads the selected runtime escalation, not the forced kind; host is
        // passed as true only so the stage comes from the host-side flags.
        failed = DescribeDebugStage(host: true, out _, out _) == "failed";
        if (failed)
            return kind;

        // Only an unstarted, unfailed force reaches here; its schedule is dropped and the
        // selection returns to None.
        UnscheduleDebugForceKind(kind);
        SelectRuntimeEscalation(RuntimeEscalationKind.None, "debug force cleared");
        return kind;
    }

    /// <summary>
    /// Reports the selected escalation kind's lifecycle stage for the debug status line.
    /// On the host the pending countdown is real; elsewhere a pending force is shown
    /// as just "scheduled".
    /// </summary>
    internal static string DescribeDebugStage(bool host, out RuntimeEscalationKind kind, out float? startsInSeconds)
    {
        // The stage describes whichever kind is currently selected, which may not be the
        // debug-forced kind.
        kind = _runtimeEscalation;
        startsInSeconds = null;
        switch (kind)
        {
            case RuntimeEscalationKind.Stranger:
                // The checks run in order complete, failed, active, starting; a Stranger flagged
                // both complete and failed therefore reports "complete".
                if (_strangerComplete)
                    return "complete";
                if (_strangerFailed)
                    return "failed";
                if (_strangerActive)
                    return "active";
                if (_strangerSpawnInProgress)
                    return "starting";
                // The countdown is clamped at zero, e.g. a trigger time of 100 read at time 103
                // shows 0 rather than -3.
                if (host && _strangerScheduled)
                    startsInSeconds = Mathf.Max(0f, _strangerTriggerTime - Time.time);
                return "scheduled";

            case RuntimeEscalationKind.Congregation:
                return CongregationEscalationState.DescribeDebugStage(host, out startsInSeconds);

            case RuntimeEscalationKind.BlacksiteRetrieval:
                if (_complete)
                    return "complete";
                if (_rollFailed)
                    return "failed";
                // A live hard-drive mission counts as active even while _active is still false.
                if (_active || BlacksiteHardDriveObjectiveService.ActiveMission != null)
                    return "active";
                // A landing step above zero means the landing sequence has begun, so the retrieval
                // counts as starting even without the in-progress flag.
                if (_landingInProgress || _landingBeginStep > 0)
                    return "starting";
                if (host && _scheduled)
                    startsInSeconds = Mathf.Max(0f, _triggerTime - Time.time);
                return "scheduled";

            default:
                return "none";
        }
    }

    private static EscalationForceFacts CollectDebugForceFacts(RuntimeEscalationKind kind)
    {
        // With no StartOfRound instance the level is null, which yields HasLevel false and
        // LevelSpawnsEnemies false rather than a throw.
        SelectableLevel level = StartOfRound.Instance?.currentLevel;
        MoonContractType contract = MoonContractState.GetCurrentContract();
        // All three kind statuses are collected whatever kind is forced, because the refusal and
        // Replaces rules compare the target against the others.
        return new EscalationForceFacts
        {
            HasLevel = level != null,
            LevelSpawnsEnemies = level != null && level.spawnEnemiesAndScrap,
            MissingAssets = MissingDebugForceAssets(kind),
            ContractExcluded = !BlacksiteRetrievalRules.IsContractEligible(contract),
            ContractName = MoonContractCatalog.Get(contract).DisplayName,
            CartPlacedWithoutRaid = PayloadContract.CartPlacedWithoutRaid,
            Stranger = DebugForceStatus(RuntimeEscalationKind.Stranger),
            Congregation = DebugForceStatus(RuntimeEscalationKind.Congregation),
            Blacksite = DebugForceStatus(RuntimeEscalationKind.BlacksiteRetrieval),
        };
    }

    private static EscalationKindStatus DebugForceStatus(RuntimeEscalationKind kind)
    {
        // Selection alone counts as pending, e.g. a forced Blacksite waiting for the cart has
        // _scheduled false but reports Pending because it is selected and not roll-failed.
        bool selected = _runtimeEscalation == kind;
        switch (kind)
        {
            case RuntimeEscalationKind.Stranger:
                return new EscalationKindStatus
                {
                    Pending = !_strangerComplete && (_strangerScheduled || (selected && !_strangerFailed)),
                    Running = _strangerActive || _strangerSpawnInProgress,
                    Finished = _strangerComplete,
                };
            case RuntimeEscalationKind.Congregation:
                return CongregationEscalationState.DebugForceStatus(selected);
            case RuntimeEscalationKind.BlacksiteRetrieval:
                return new EscalationKindStatus
                {
                    Pending = !_complete && _landingBeginStep == 0 && (_scheduled || (selected && !_rollFailed)),
                    Running = _landingInProgress || _active || _landingBeginStep > 0
                        || BlacksiteHardDriveObjectiveService.ActiveMission != null,
                    Finished = _complete,
                };
            default:
                return default;
        }
    }

    /// <summary>
    /// Returns null when everything needed is present; otherwise returns a reason text that becomes
    /// part of the refusal.
    /// </summary>
    private static string MissingDebugForceAssets(RuntimeEscalationKind kind)
    {
        switch (kind)
        {
            case RuntimeEscalationKind.Stranger:
                return TryGetBundyStrangerEnemyType(out _, out _, out _) ? null : "the chainsaw Bundy enemy type is not registered";
            case RuntimeEscalationKind.Congregation:
                return CongregationEscalationState.MissingDebugForceAssets();
            case RuntimeEscalationKind.BlacksiteRetrieval:
                // Flight assets are checked before equipment, so only the first missing group is
                // reported.
                if (!HasBlacksiteFlightAssets())
                    return "the ship or soldier prefab is missing";
                if (!HasBlacksiteEquipmentAssets())
                    return "the retrieval equipment is missing";
                return null;
            default:
                return null;
        }
    }

    private static void UnscheduleDebugForceKind(RuntimeEscalationKind kind)
    {
        switch (kind)
        {
            case RuntimeEscalationKind.Stranger:
                // The Stranger also stops its spawn-placement cache; Blacksite only drops its
                // scheduled flag and keeps its other state.
                _strangerScheduled = false;
                StopStrangerSpawnPlacementCache("debug force");
                break;
            case RuntimeEscalationKind.Congregation:
                CongregationEscalationState.UnscheduleForDebugForce();
                break;
            case RuntimeEscalationKind.BlacksiteRetrieval:
                _scheduled = false;
                break;
        }
    }

    private static Vector3 FindOutsideMainEntrancePosition()
    {
        // Entrance id 0 on the building side is preferred; any id-0 entrance is the fallback, and
        // ties go to the lowest id.
        EntranceTeleport entrance =
            FindEntrance(candidate => candidate.entranceId == 0 && candidate.isEntranceToBuilding)
            ?? FindEntrance(candidate => candidate.entranceId == 0);
        if (entrance != null)
            return entrance.entrancePoint != null ? entrance.entrancePoint.position : entrance.transform.position;

        try
        {
            // Reached only when no id-0 entrance exists in the round's entrance list.
            return RoundManager.FindMainEntrancePosition(getTeleportPosition: false, getOutsidePosition: false);
        }
        catch (Exception exception)
        {
            // The warning is gated to log once under this key, while the fallback position is used
            // on every failing call.
            if (LogGate.Once("Contracted.Blacksite.mainEntranceLookupFailed"))
                ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Blacksite] Vanilla main-entrance lookup failed: {exception.Message}; the ship's position stands in for the outside main entrance this round; check the moon's EntranceTeleport objects.");
            // Uses the ship's elevator transform, or the world origin when that is not available
            // either.
            return StartOfRound.Instance?.elevatorTransform != null ? StartOfRound.Instance.elevatorTransform.position : Vector3.zero;
        }
    }

    internal static Vector3 FindInsideMainEntrancePosition()
    {
        Vector3 outsideMain = FindOutsideMainEntrancePosition();
        // Mirrors the outside lookup but prefers the id-0 entrance that is not the building side.
        EntranceTeleport entrance =
            FindEntrance(candidate => candidate.entranceId == 0 && !candidate.isEntranceToBuilding)
            ?? FindEntrance(candidate => candidate.entranceId == 0);
        if (entrance != null)
        {
            Vector3 candidatePosition = entrance.entrancePoint != null ? entrance.entrancePoint.position : entrance.transform.position;
            // The teleport point is used only if it sits clearly below the outside entrance;
            // otherwise the nearest inside AI node is tried.
            if (IsLikelyInteriorPosition(candidatePosition, outsideMain))
                return candidatePosition;
        }

        GameObject[] nodes = RoundManager.Instance?.insideAINodes;
        if (nodes != null && nodes.Length > 0)
        {
            // Nearest is measured horizontally only, so a node directly beneath the outside
            // entrance wins regardless of depth.
            GameObject nearest = nodes
                .Where(node => node != null)
                .OrderBy(node => HorizontalDistance(node.transform.position, outsideMain))
                .FirstOrDefault();
            if (nearest != null)
            {
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.Blacksite] Main interior entrance teleport unavailable; using nearest inside AI node {nearest.transform.position}.");
                return nearest.transform.position;
            }
        }

        ContractsBootstrap.Log?.LogWarning(
            $"[MoonContracts.Blacksite] Main interior entrance could not be resolved; falling back to outside main {outsideMain}.");
        return outsideMain;
    }

    private static Vector3 FindInsideFireExitPosition(Vector3 fallback)
    {
        // Among the interior sides of non-main exits, the one farthest from the fallback point is
        // chosen.
        EntranceTeleport entrance = FindEntrance(candidate => candidate.entranceId != 0 && !candidate.isEntranceToBuilding, fallback, farthest: true);
        if (entrance != null)
            return entrance.entrancePoint != null ? entrance.entrancePoint.position : entrance.transform.position;

        GameObject[] nodes = RoundManager.Instance?.insideAINodes;
        if (nodes != null && nodes.Length > 0)
        {
            // Without a usable fire exit, the inside AI node farthest from the fallback stands in
            // as the deepest point.
            GameObject deep = nodes
                .Where(node => node != null)
                .OrderByDescending(node => HorizontalDistance(node.transform.position, fallback))
                .FirstOrDefault();
            if (deep != null)
                return deep.transform.position;
        }

        return fallback;
    }

    private static bool IsLikelyInteriorPosition(Vector3 position, Vector3 outsideReference)
    {
        // Anything below y -40 counts as interior outright.
        if (position.y < -40f)
            return true;

        // When the outside entrance is itself below -40, anything under 8 units above it counts;
        // otherwise the point must be more than 25 below, e.g. outside y 0 accepts -30 but rejects
        // -20.
        return outsideReference.y < -40f
            ? position.y < outsideReference.y + 8f
            : position.y < outsideReference.y - 25f;
    }

    /// <summary>
    /// Builds waypoints from the inside main entrance toward the inside fire exit by projecting AI
    /// nodes onto that flat axis and picking up to three near fixed fractions of the way.
    /// </summary>
    private static Vector3[] FindInteriorClearRoute(Vector3 insideMain, Vector3 insideFireExit)
    {
        List<Vector3> route = new List<Vector3>();
        GameObject[] nodes = RoundManager.Instance?.insideAINodes;
        if (nodes != null && nodes.Length > 0)
        {
            Vector3 axis = WithY(insideFireExit - insideMain, 0f);
            // The length is floored at 1 to keep the progress division finite when both points
            // coincide horizontally.
            float routeLength = Mathf.Max(1f, axis.magnitude);
            Vector3 routeDirection = routeLength > 0.01f ? axis.normalized : Vector3.forward;
            // Nodes within 16 units of the main entrance are skipped, and only progress strictly
            // between 0.18 and 0.95 is kept, e.g. a node 12 units along a 40-unit axis gives 0.3.
            var candidates = nodes
                .Where(node => node != null)
                .Select(node => node.transform.position)
                .Where(pos => HorizontalDistance(pos, insideMain) > 16f)
                .Select(pos =>
                {
                    float progress = Mathf.Clamp01(Vector3.Dot(WithY(pos - insideMain, 0f), routeDirection) / routeLength);
                    float fireDistance = HorizontalDistance(pos, insideFireExit);
                    return new { Position = pos, Progress = progress, FireDistance = fireDistance };
                })
                .Where(candidate => candidate.Progress > 0.18f && candidate.Progress < 0.95f)
                .OrderBy(candidate => candidate.Progress)
                .ToList();

            // Each target picks the node with the closest progress, breaking ties by distance to
            // the fire exit, and skips nodes within 18 units of a point already chosen, so fewer
            // than three may be added.
            float[] targets = { 0.28f, 0.52f, 0.76f };
            for (int i = 0; i < targets.Length; i++)
            {
                float targetProgress = targets[i];
                var best = candidates
                    .Where(candidate => route.All(routePoint => HorizontalDistance(routePoint, candidate.Position) > 18f))
                    .OrderBy(candidate => Mathf.Abs(candidate.Progress - targetProgress))
                    .ThenBy(candidate => candidate.FireDistance)
                    .FirstOrDefault();
                if (best != null)
                    route.Add(ResolveNavMeshPosition(best.Position, RuntimeWindowSeconds));
            }
        }

        // The fire exit is appended when no node was picked or the last pick is more than 5 units
        // from it, so the route always ends near the exit.
        if (route.Count == 0 || HorizontalDistance(route[route.Count - 1], insideFireExit) > 5f)
            route.Add(ResolveNavMeshPosition(insideFireExit, RuntimeWindowSeconds));

        ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Blacksite] Interior clear route has {route.Count} point(s): {string.Join(" -> ", route.Select(p => p.ToString()))}.");
        return route.ToArray();
    }

    private static Vector3 FindOutsideFireExitPosition(Vector3 fallback, Vector3 interiorFireExit)
    {
        // Picks the building-side exit nearest the chosen interior fire exit, pairing the two
        // sides of the same exit.
        EntranceTeleport entrance = FindEntrance(
            candidate => candidate.entranceId != 0 && candidate.isEntranceToBuilding,
            interiorFireExit,
            farthest: false);
        if (entrance != null)
            return entrance.entrancePoint != null ? entrance.entrancePoint.position : entrance.transform.position;
        return fallback;
    }

    private static EntranceTeleport[] GetEntrances()
    {
        // A cached entrance list is reused; the rescan runs only when the cache has none, timed
        // under the entrance-sweep label.
        if (ZENRIRIXCore.Moons.RoundEntranceCache.TryGet(out var entrances))
            return entrances;

        using (new MoonContractTimingScope("Blacksite.EntranceSweep"))
            return ZENRIRIXCore.Moons.RoundEntranceCache.Rescan();
    }

    /// <summary>
    /// Null entries are dropped and the lowest entranceId among the matches wins.
    /// </summary>
    private static EntranceTeleport FindEntrance(Func<EntranceTeleport, bool> predicate)
    {
        return GetEntrances()
            .Where(entrance => entrance != null)
            .Where(predicate)
            .OrderBy(entrance => entrance.entranceId)
            .FirstOrDefault();
    }

    private static EntranceTeleport FindEntrance(Func<EntranceTeleport, bool> predicate, Vector3 reference, bool farthest)
    {
        IEnumerable<EntranceTeleport> candidates = GetEntrances()
            .Where(entrance => entrance != null)
            .Where(predicate);
        // farthest selects the maximum horizontal distance from the reference, otherwise the
        // minimum.
        return farthest
            ? candidates.OrderByDescending(entrance => HorizontalDistance(GetEntrancePosition(entrance), reference)).FirstOrDefault()
            : candidates.OrderBy(entrance => HorizontalDistance(GetEntrancePosition(entrance), reference)).FirstOrDefault();
    }

    private static Vector3 GetEntrancePosition(EntranceTeleport entrance)
    {
        if (entrance == null)
            return Vector3.zero;
        return entrance.entrancePoint != null ? entrance.entrancePoint.position : entrance.transform.position;
    }

    private static NamedMessageRegistration BuildBlacksiteMessages()
    {
        // Binds the state, crate-open request and crate-opened messages to their receive handlers
        // under one named registration.
        var reg = new NamedMessageRegistration("blacksite escalation", new[]
        {
            new NamedMessageHandler(MsgState, OnReceiveState),
            new NamedMessageHandler(MsgCrateOpenRequest, OnReceiveCrateOpenRequest),
            new NamedMessageHandler(MsgCrateOpened, OnReceiveCrateOpened),
        });
        reg.Registered += _ =>
            ContractsBootstrap.Log?.LogDebug("[MoonContracts.Blacksite] Network message handlers registered.");
        return reg;
    }

    private static void EnsureNetworkHandlers()
    {
        // The late-join resync is synced with the current NetworkManager before the handlers are
        // made sure to be registered.
        _lateJoinResync.Sync(NetworkManager.Singleton);
        BlacksiteMessages.EnsureRegistered();
    }

    internal static void RegisterSpawnedObject(GameObject obj)
    {
        // Null and duplicate objects are ignored, so each object is listed at most once.
        if (obj != null && !SpawnedObjects.Contains(obj))
            SpawnedObjects.Add(obj);
    }

    private static void TryDespawnObject(GameObject obj)
    {
        if (obj == null) return;
        // A spawned native soldier is handled completely by its own path, which also removes it
        // from both lists.
        if (TryDespawnNativeBlacksiteSoldier(obj)) return;
        SpawnedObjects.Remove(obj);
        UnregisterSpawnedEnemy(obj);
        RetireSpawnedObject(obj);
    }

    private static void RetireSpawnedObject(GameObject obj)
    {
        if (obj == null) return;
        NetworkObject networkObject = obj.GetComponent<NetworkObject>();
        bool alreadySpawned = networkObject != null && networkObject.IsSpawned;
        // A spawned network object may only be despawned by the server; a client returns and
        // leaves it alone, while unspawned objects are destroyed locally.
        if (alreadySpawned && !IsServer()) return;
        try
        {
            if (alreadySpawned)
                networkObject.Despawn(destroy: true);
            else
                Object.Destroy(obj);
        }
        catch
        {
            // If despawning throws, the object is destroyed locally as a last resort.
            Object.Destroy(obj);
        }
    }

    private static void DespawnSpawnedObjects()
    {
        // Runs backwards because the soldier path removes entries from SpawnedObjects during the
        // loop, which would shift later indices in a forward walk.
        for (int i = SpawnedObjects.Count - 1; i >= 0; i--)
        {
            GameObject obj = SpawnedObjects[i];
            if (obj == null) continue;
            if (TryDespawnNativeBlacksiteSoldier(obj)) continue;
            UnregisterSpawnedEnemy(obj);
            RetireSpawnedObject(obj);
        }
        // Both lists and the ship reference are cleared afterwards, even for entries a client
        // could not despawn.
        SpawnedObjects.Clear();
        BlacksiteSoldiers.Clear();
        _blacksiteShip = null;
    }

    private static bool TryDespawnNativeBlacksiteSoldier(GameObject obj)
    {
        // Only the server with a live RoundManager can use the enemy despawn path; false sends the
        // caller to the generic retire path.
        if (obj == null || !IsServer() || RoundManager.Instance == null)
            return false;

        BlacksiteSoldierAI soldier = obj.GetComponent<BlacksiteSoldierAI>() ?? obj.GetComponentInChildren<BlacksiteSoldierAI>(true);
        NetworkObject networkObject = obj.GetComponent<NetworkObject>() ?? obj.GetComponentInChildren<NetworkObject>(true);
        // The soldier component and a spawned NetworkObject may each sit on the object or a child;
        // both must be present.
        if (soldier == null || networkObject == null || !networkObject.IsSpawned)
            return false;

        SpawnedObjects.Remove(obj);
        BlacksiteSoldiers.Remove(soldier);
        RoundManager.Instance.DespawnEnemyOnServer(networkObject);
        return true;
    }

    private static void UnregisterSpawnedEnemy(GameObject obj)
    {
        if (obj == null || RoundManager.Instance == null || RoundManager.Instance.SpawnedEnemies == null)
            return;
        // Removing the enemy from the round's SpawnedEnemies list keeps it out of the game's own
        // enemy bookkeeping once retired.
        EnemyAI enemy = obj.GetComponent<EnemyAI>() ?? obj.GetComponentInChildren<EnemyAI>();
        if (enemy != null)
            RoundManager.Instance.SpawnedEnemies.Remove(enemy);
    }

    private static Vector3 ResolveNavMeshPosition(Vector3 origin, float maxDistance)
    {
        // Falls back to the unsnapped origin when no navmesh point lies within maxDistance.
        return TryResolveNavMeshPosition(origin, maxDistance, out Vector3 position)
            ? position
            : origin;
    }

    private static bool TryResolveNavMeshPosition(Vector3 origin, float maxDistance, out Vector3 position, StrangerSpawnPerfContext perf = null)
    {
        // The optional perf context counts every sample attempt, whether it hits or not.
        if (perf != null)
            perf.NavMeshSamples++;
        if (NavMesh.SamplePosition(origin, out NavMeshHit hit, maxDistance, NavMesh.AllAreas))
        {
            position = hit.position;
            return true;
        }
        position = origin;
        return false;
    }

    private static bool IsServer()
    {
        return RoundManager.Instance != null && RoundManager.Instance.IsServer;
    }

    private static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Vector3 is a struct, so the caller's value is untouched and the altered copy is returned.
    /// </summary>
    private static Vector3 WithY(this Vector3 value, float y)
    {
        value.y = y;
        return value;
    }

    private static void SendStateToAll()
    {
        NetworkManager manager = NetworkManager.Singleton;
        // Only the server with a messaging manager broadcasts; clients and an absent network
        // return quietly.
        if (manager?.CustomMessagingManager == null || !manager.IsServer)
            return;
        // The temporary 128-byte writer is disposed in the finally block even when writing or
        // sending throws.
        var writer = new FastBufferWriter(128, Unity.Collections.Allocator.Temp);
        try
        {
            WriteState(ref writer);
            manager.CustomMessagingManager.SendNamedMessageToAll(
                MsgState,
                writer,
                Unity.Netcode.NetworkDelivery.ReliableSequenced);
        }
        finally
        {
            writer.Dispose();
        }
    }
}
