/*
 * Keeps static registries of retrieval missions and hard-drive items and, on the server, keeps
 * each mission's reported drive state in step with where the drive physically is.
 * UpdateMissionServer does most of the work. It aborts a mission whose contract no longer matches,
 * resolves a missing target and drive at most once per retry window, then classifies the drive and
 * pushes that state to the mission. Drive lookups check the registry first and fall back to the
 * network spawn table, registering whatever they find there. Target poses come from an authored
 * anchor under a contract root, or else from a scored interior AI node. That node pose is cached
 * per map seed and node count until a mission cleanup clears the cache. Destroyed entries are
 * pruned from both lists before lookups.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.Payload;
using TelviVia.Contracts.ShadowRaid;
using TelviVia.Facility.Interior;

namespace TelviVia.Escalations.BlacksiteRetrieval;

internal static class BlacksiteHardDriveObjectiveService
{
    /// <summary>
    /// A loose, untouched drive within this many metres of the mission's target position is
    /// reported as AtExpectedTarget rather than Loose.
    /// </summary>
    private const float ExpectedTargetRadius = 1.75f;
    /// <summary>
    /// Also reused as the back-off after the deterministic interior pose search finds no usable
    /// node.
    /// </summary>
    private const float TargetResolveRetrySeconds = 5f;
    /// <summary>
    /// Keyed by mission NetworkObjectId. An absent key means the next resolve attempt may run at
    /// once. Entries are removed by CleanupMissionServer and cleared by ResetRunState.
    /// </summary>
    private static readonly Dictionary<ulong, float> NextTargetResolveAttemptAt = new();
    private static readonly List<BlacksiteRetrievalMissionController> Missions = new();
    private static readonly List<BreachHardDriveItem> Drives = new();
    /// <summary>
    /// Zero, the reset value, means the pose search is never held back. It is set only after a
    /// search fails.
    /// </summary>
    private static float _nextDeterministicPoseAttemptAt;
    /// <summary>
    /// The cached pose is valid only while this flag is set and both the map seed and the inside
    /// node count match the stored values.
    /// </summary>
    private static bool _hasCachedInteriorPose;
    private static int _cachedInteriorPoseSeed;
    private static int _cachedInteriorPoseNodeCount;
    private static Vector3 _cachedInteriorPosePosition;
    private static Quaternion _cachedInteriorPoseRotation = Quaternion.identity;

    internal static BlacksiteRetrievalMissionController ActiveMission
    {
        get
        {
            // Scanning from the end makes the most recently registered mission that is spawned and
            // initialized win when several are registered.
            PruneRegistrations();
            for (var i = Missions.Count - 1; i >= 0; i--)
            {
                var mission = Missions[i];
                if (mission != null && mission.IsSpawned && mission.IsInitialized)
                {
                    return mission;
                }
            }

            return null;
        }
    }

    internal static void RegisterMission(BlacksiteRetrievalMissionController mission)
    {
        // Null and duplicate registrations are ignored, so registering twice is harmless.
        if (mission != null && !Missions.Contains(mission))
        {
            Missions.Add(mission);
        }
    }

    internal static void UnregisterMission(BlacksiteRetrievalMissionController mission)
    {
        Missions.Remove(mission);
    }

    internal static void RegisterDrive(BreachHardDriveItem drive)
    {
        if (drive != null && !Drives.Contains(drive))
        {
            Drives.Add(drive);
        }
    }

    internal static void UnregisterDrive(BreachHardDriveItem drive)
    {
        Drives.Remove(drive);
    }

    internal static bool TryGetDrive(BlacksiteRetrievalMissionController mission, out BreachHardDriveItem drive)
    {
        drive = null;
        // A zero DriveNetworkId means no drive is bound, and TryResolveDrive rejects it.
        return mission != null && TryResolveDrive(mission.DriveNetworkId, out drive);
    }

    internal static bool TryGetDriveForCarrier(BlacksiteSoldierAI carrier, out BreachHardDriveItem drive)
    {
        drive = null;
        // The soldier must be spawned and be the exact carrier the mission records. A
        // CarrierNetworkId of zero means the mission has no carrier.
        if (
            carrier == null
            || !carrier.TryGetMission(out var mission)
            || mission.CarrierNetworkId == 0
            || carrier.NetworkObject == null
            || !carrier.NetworkObject.IsSpawned
            || mission.CarrierNetworkId != carrier.NetworkObject.NetworkObjectId)
        {
            return false;
        }

        // The drive's own carrier id must also agree, so a mission record that names this soldier
        // is not enough on its own.
        return TryGetDrive(mission, out drive) && drive.SoldierCarrierNetworkId == mission.CarrierNetworkId;
    }

    internal static void UpdateMissionServer(BlacksiteRetrievalMissionController mission)
    {
        // Server-only. Terminal or uninitialized missions are left untouched.
        if (mission == null || !mission.IsServer || mission.IsTerminal || !mission.IsInitialized)
        {
            return;
        }

        var currentContract = MoonContractState.GetCurrentContract();
        // Aborts only after the current contract is resolved and it either differs from the
        // mission's contract or is no longer eligible. Cleanup runs before ResolveServer.
        if (MoonContractState.IsCurrentContractResolved()
            && (currentContract != mission.Contract
                || !BlacksiteRetrievalRules.IsContractEligible(currentContract)))
        {
            CleanupMissionServer(mission, "contract changed");
            mission.ResolveServer(BlacksiteRetrievalOutcome.Aborted);
            return;
        }

        if (!TryResolveDrive(mission.DriveNetworkId, out var drive))
        {
            var missionId = mission.NetworkObjectId;
            // The first attempt for a mission runs immediately. After that, attempts run at most
            // every 5 s: an attempt at t=12 blocks retries until t>=17.
            if (!NextTargetResolveAttemptAt.TryGetValue(missionId, out var nextAttemptAt)
                || Time.time >= nextAttemptAt)
            {
                NextTargetResolveAttemptAt[missionId] = Time.time + TargetResolveRetrySeconds;
                TryResolveMissionTargetAndDriveServer(mission);
            }

            // The resolve attempt may have bound a drive through SetDriveServer, so the lookup is
            // repeated. If it still fails, Missing is reported with carrier id 0.
            if (!TryResolveDrive(mission.DriveNetworkId, out drive))
            {
                mission.SetDriveStateServer(BlacksiteHardDriveState.Missing, 0);
                return;
            }
        }

        // The carrier id returned here travels with the state into SetDriveStateServer.
        var driveState = drive.GetPhysicalState(out var carrierNetworkId);
        // A soldier-held drive already listed among the mission's objectives returns early,
        // leaving the mission's last reported state unchanged.
        if (driveState == BlacksiteHardDriveState.SoldierHeld
            && mission.Objectives != null
            && mission.Objectives.ContainsObject(drive.NetworkObjectId))
        {
            return;
        }

        // Applies only to a drive no player has touched and no soldier has carried. It counts as
        // at its target when within 1.75 m, or when the mission last reported Missing. For
        // example, a drive found 2.4 m away right after Missing is still reported
        // AtExpectedTarget.
        if (driveState == BlacksiteHardDriveState.Loose
            && !drive.HasPlayerTouched
            && !drive.HasBeenSoldierCarriedServer)
        {
            var expectedTargetDistance = Vector3.Distance(
                drive.transform.position,
                mission.TargetPosition);
            if (expectedTargetDistance <= ExpectedTargetRadius
                || mission.DriveState == BlacksiteHardDriveState.Missing)
            {
                driveState = BlacksiteHardDriveState.AtExpectedTarget;
                // Logs only when the latch came from the previous Missing state rather than from
                // distance. Output is rate-limited to once per 10 s under this key.
                if (expectedTargetDistance > ExpectedTargetRadius
                    && BlacksiteDiagnostics.AllowRateLimited("drive-expected-target-latch", 10f)
                    && BlacksiteDiagnostics.AllowLine())
                {
                    BlacksiteDiagnostics.Log(
                        "Drive",
                        $"expected-target latch held; physical distance {expectedTargetDistance:0.00}m exceeds radius {ExpectedTargetRadius:0.00}m at {drive.transform.position}.");
                }
            }
        }

        mission.SetDriveStateServer(
            driveState,
            carrierNetworkId);
    }

    /// <summary>
    /// Drives from a ShadowRaid contract also notify that contract. Then the owning mission, looked
    /// up by MissionNetworkId with zero meaning none, gets an immediate server update.
    /// </summary>
    internal static void NotifyHardDriveFoundServer(BreachHardDriveItem drive, string source)
    {
        if (drive == null)
        {
            return;
        }

        if (drive.OriginContract == MoonContractType.ShadowRaid)
        {
            ShadowRaidContract.NotifyHardDriveFound(source);
        }

        var mission = FindMission(drive.MissionNetworkId);
        if (mission != null && mission.IsServer)
        {
            UpdateMissionServer(mission);
        }
    }

    internal static void ResetRunState()
    {
        // Each server-side mission is cleaned up and aborted, then the mission registry and retry
        // timers are emptied. The drive registry is kept.
        PruneRegistrations();
        for (var i = Missions.Count - 1; i >= 0; i--)
        {
            var mission = Missions[i];
            if (mission == null || !mission.IsServer)
            {
                continue;
            }

            CleanupMissionServer(mission, "run reset");
            mission.ResolveServer(BlacksiteRetrievalOutcome.Aborted);
        }

        Missions.Clear();
        NextTargetResolveAttemptAt.Clear();
    }

    internal static void CleanupMissionServer(
        BlacksiteRetrievalMissionController mission,
        string reason)
    {
        // Any server-side cleanup drops the cached interior pose, so the next pose search
        // recomputes it. The mission's retry timer is also removed.
        if (mission == null || !mission.IsServer)
        {
            return;
        }

        _hasCachedInteriorPose = false;
        _cachedInteriorPoseSeed = 0;
        _cachedInteriorPoseNodeCount = 0;
        _cachedInteriorPosePosition = Vector3.zero;
        _cachedInteriorPoseRotation = Quaternion.identity;
        _nextDeterministicPoseAttemptAt = 0f;
        NextTargetResolveAttemptAt.Remove(mission.NetworkObjectId);

        if (!TryResolveDrive(mission.DriveNetworkId, out var drive))
        {
            return;
        }

        // An extracted drive is despawned if it is still network-spawned, otherwise destroyed
        // locally. Any other drive is detached from the mission and left in the world.
        if (drive.Extracted)
        {
            var driveNetworkObject = drive.NetworkObject;
            if (driveNetworkObject != null && driveNetworkObject.IsSpawned)
            {
                driveNetworkObject.Despawn();
            }
            else
            {
                Object.Destroy(drive.gameObject);
            }

            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Blacksite] Removed extracted hard drive during {reason}; it left with the aircraft.");
            return;
        }

        drive.DetachMissionServer();
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.Blacksite] Preserved touched or contract-owned hard drive during {reason}.");
    }

    internal static bool TryResolveContractTarget(
        Transform contractRoot,
        NetworkObject expectedTarget,
        string source,
        out BlacksiteRetrievalTargetPose target)
    {
        // Needs a spawned expected target. An authored anchor takes priority over the computed
        // interior pose, and the suffix added to source records which path produced the pose.
        target = default;
        if (contractRoot == null || expectedTarget == null || !expectedTarget.IsSpawned)
        {
            return false;
        }

        if (TryFindSecondaryAnchor(
                contractRoot,
                out var secondaryAnchor))
        {
            target = new BlacksiteRetrievalTargetPose(
                secondaryAnchor.position,
                secondaryAnchor.rotation,
                expectedTarget,
                expectedTarget,
                null,
                source + ":authored-secondary-anchor");
            return true;
        }

        if (!TryResolveDeterministicInteriorPose(out var position, out var rotation))
        {
            return false;
        }

        target = new BlacksiteRetrievalTargetPose(
            position,
            rotation,
            expectedTarget,
            null,
            null,
            source + ":deterministic-ai-node");
        return true;
    }

    private static void TryResolveMissionTargetAndDriveServer(BlacksiteRetrievalMissionController mission)
    {
        // The pose comes from the mission's contract. The drive comes from the pose's Drive object
        // when set, otherwise from a registered drive tagged with this mission's id.
        if (!TryResolveTarget(mission.Contract, out var target))
        {
            return;
        }

        mission.SetTargetServer(target);
        var drive = target.Drive != null
            ? target.Drive.GetComponent<BreachHardDriveItem>()
            : FindDriveForMission(mission);
        // For contracts without an embedded drive the target is still set, but no drive is bound.
        if (!BlacksiteRetrievalRules.UsesEmbeddedHardDrive(mission.Contract) || drive == null)
        {
            return;
        }

        drive.ConfigureObjectiveServer(mission.Contract, mission.MissionNetworkId);
        mission.SetDriveServer(drive);
        // Re-runs the update now that DriveNetworkId is set, so the drive's state is published in
        // this same pass.
        UpdateMissionServer(mission);
    }

    private static bool TryResolveTarget(
        MoonContractType contract,
        out BlacksiteRetrievalTargetPose target)
    {
        // Only ShadowRaid and Payload supply a target. Every other contract fails with a default
        // pose.
        if (contract == MoonContractType.ShadowRaid)
        {
            return ShadowRaidContract.TryGetBlacksiteRetrievalTarget(out target);
        }

        if (contract == MoonContractType.Payload)
        {
            return PayloadContract.TryGetBlacksiteRetrievalTarget(out target);
        }

        target = default;
        return false;
    }

    private static BreachHardDriveItem FindDriveForMission(BlacksiteRetrievalMissionController mission)
    {
        if (mission == null)
        {
            return null;
        }

        PruneRegistrations();
        for (var i = 0; i < Drives.Count; i++)
        {
            var drive = Drives[i];
            if (drive != null && drive.MissionNetworkId == mission.MissionNetworkId)
            {
                return drive;
            }
        }

        return null;
    }

    private static BlacksiteRetrievalMissionController FindMission(ulong missionNetworkId)
    {
        if (missionNetworkId == 0)
        {
            return null;
        }

        PruneRegistrations();
        for (var i = 0; i < Missions.Count; i++)
        {
            var mission = Missions[i];
            if (mission != null && mission.MissionNetworkId == missionNetworkId)
            {
                return mission;
            }
        }

        return null;
    }

    private static bool TryResolveDrive(ulong networkObjectId, out BreachHardDriveItem drive)
    {
        drive = null;
        if (networkObjectId == 0)
        {
            return false;
        }

        // Checks the registry first. A drive found only through the NetworkManager spawn table is
        // registered, so later lookups hit the list.
        PruneRegistrations();
        for (var i = 0; i < Drives.Count; i++)
        {
            var candidate = Drives[i];
            if (candidate?.NetworkObject != null
                && candidate.NetworkObject.NetworkObjectId == networkObjectId)
            {
                drive = candidate;
                return true;
            }
        }

        var manager = NetworkManager.Singleton;
        if (manager?.SpawnManager?.SpawnedObjects != null
            && manager.SpawnManager.SpawnedObjects.TryGetValue(
                networkObjectId,
                out var networkObject)
            && networkObject != null)
        {
            drive = networkObject.GetComponent<BreachHardDriveItem>();
            if (drive != null)
            {
                RegisterDrive(drive);
                return true;
            }
        }

        return false;
    }

    private static bool TryFindSecondaryAnchor(Transform root, out Transform anchor)
    {
        anchor = null;
        // Passing true includes inactive children. The root itself is also checked. The first
        // transform in hierarchy order whose name matches one of the three names, ignoring case,
        // is used.
        foreach (var transform in root.GetComponentsInChildren<Transform>(true))
        {
            if (transform == null)
            {
                continue;
            }

            if (string.Equals(transform.name, "BlacksiteDriveAnchor", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(transform.name, "BlacksiteHardDriveAnchor", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(transform.name, "BlacksiteSecondaryAnchor", System.StringComparison.OrdinalIgnoreCase))
            {
                anchor = transform;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Picks the highest-scoring inside AI node. A cache hit returns before the back-off check, so
    /// a cached pose is served even during back-off.
    /// </summary>
    private static bool TryResolveDeterministicInteriorPose(
        out Vector3 position,
        out Quaternion rotation)
    {
        position = Vector3.zero;
        rotation = Quaternion.identity;

        var roundManager = RoundManager.Instance;
        var nodes = roundManager?.insideAINodes;
        if (nodes == null || nodes.Length == 0)
        {
            return false;
        }

        // Falls back to seed 0 when there is no StartOfRound instance, and that value becomes part
        // of the cache key.
        var seed = StartOfRound.Instance?.randomMapSeed ?? 0;
        if (_hasCachedInteriorPose
            && _cachedInteriorPoseSeed == seed
            && _cachedInteriorPoseNodeCount == nodes.Length)
        {
            position = _cachedInteriorPosePosition;
            rotation = _cachedInteriorPoseRotation;
            return true;
        }

        if (Time.time < _nextDeterministicPoseAttemptAt)
        {
            return false;
        }

        var entrances = InteriorAnchorService.GetInteriorEntrancePositions();
        var elevatorPosition = StartOfRound.Instance?.elevatorTransform != null
            ? StartOfRound.Instance.elevatorTransform.position
            : Vector3.zero;
        var bestFound = false;
        var bestScore = float.MinValue;
        var bestNodePosition = Vector3.zero;
        for (var i = 0; i < nodes.Length; i++)
        {
            var node = nodes[i];
            // Nodes with no navmesh point within 3 m are skipped. Scoring and the final pose use
            // the snapped navmesh point rather than the node's raw position.
            if (node == null || !NavMesh.SamplePosition(node.transform.position, out var navHit, 3f, NavMesh.AllAreas))
            {
                continue;
            }

            var entranceDistance = InteriorAnchorService.EstimateNearestPathDistance(
                entrances,
                navHit.position);
            var bodyClearance = InteriorAnchorService.EstimateNearestHorizontalDistance(
                entrances,
                navHit.position);
            var elevatorDistance = HorizontalDistance(elevatorPosition, navHit.position);
            var tie = StableHash(seed, i, navHit.position) & 1023;
            // With a path distance of 30, a horizontal estimate of 20 and an elevator distance of
            // 250 (capped to 200), the score is 60+20+20 plus a tie term of at most 0.1023, about
            // 100.0 to 100.1.
            var score = entranceDistance * 2f
                        + bodyClearance
                        + Mathf.Min(200f, elevatorDistance) * 0.1f
                        + tie * 0.0001f;
            // A candidate must strictly beat the best score, so on an exact tie the earliest node
            // index wins.
            if (bestFound && score <= bestScore)
            {
                continue;
            }

            bestFound = true;
            bestScore = score;
            bestNodePosition = navHit.position;
        }

        if (!bestFound)
        {
            _nextDeterministicPoseAttemptAt = Time.time + TargetResolveRetrySeconds;
            return false;
        }

        var entrance = InteriorAnchorService.GetNearestEntrancePoint(entrances, bestNodePosition);
        // The flattened direction from the nearest entrance to the node sets the facing. When the
        // two are under 0.1 m apart horizontally (sqrMagnitude 0.01), identity is used instead.
        var toRear = bestNodePosition - entrance;
        toRear.y = 0f;
        position = InteriorAnchorService.ResolveFloorPosition(bestNodePosition);
        rotation = toRear.sqrMagnitude > 0.01f
            ? Quaternion.LookRotation(toRear.normalized, Vector3.up)
            : Quaternion.identity;

        _hasCachedInteriorPose = true;
        _cachedInteriorPoseSeed = seed;
        _cachedInteriorPoseNodeCount = nodes.Length;
        _cachedInteriorPosePosition = position;
        _cachedInteriorPoseRotation = rotation;
        return true;
    }

    private static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        a.y = 0f;
        b.y = 0f;
        return Vector3.Distance(a, b);
    }

    private static int StableHash(int seed, int index, Vector3 position)
    {
        // Positions are rounded to 0.1 m, so tiny jitter gives the same hash. Int overflow wraps,
        // and the caller's & 1023 keeps the low 10 bits, which gives 0 to 1023 even for a negative
        // result.
        return ((((seed * 31 + index) * 31
                  + Mathf.RoundToInt(position.x * 10f)) * 31
                 + Mathf.RoundToInt(position.y * 10f)) * 31
                + Mathf.RoundToInt(position.z * 10f));
    }

    private static void PruneRegistrations()
    {
        // Removes entries that compare equal to null, which for Unity objects includes destroyed
        // ones. Reverse iteration keeps RemoveAt from skipping entries.
        for (var i = Missions.Count - 1; i >= 0; i--)
        {
            if (Missions[i] == null)
            {
                Missions.RemoveAt(i);
            }
        }

        for (var i = Drives.Count - 1; i >= 0; i--)
        {
            if (Drives[i] == null)
            {
                Drives.RemoveAt(i);
            }
        }
    }
}
