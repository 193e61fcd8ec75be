/*
 * Forces, spawns and checks the breaker boxes a Blackout Audit round needs inside the generated
 * facility. TryPrepareBlackoutVanillaBreakerSpawns overrides the level's breaker hazard spawn
 * curve with the risk-tier count, building and appending that hazard from spawn markers when the
 * level has none. It keeps the original curves, hazard array, level and spawn-rate index in shared
 * static state so they can be put back later. Extra breakers can be cloned onto unused spawn
 * markers, or placed at a fallback mount that is reserved in the fixture registry.
 * InstantiateBlackoutBreaker clones a prefab, switches it off, spawns it on the network when
 * running as server, and re-applies the checked pose. The remaining helpers probe walls, floors
 * and the navmesh, and measure a breaker's bounds and mount height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using TelviVia.Bootstrap;
using TelviVia.Contracts.BlackoutAudit;
using TelviVia.Facility.Interior;
using TelviVia.Facility.Interior.Placement;
using DunGen;

namespace TelviVia.Contracts._Shared;

internal static partial class MoonContractState
{
    /// <summary>
    /// Runs its checks in a fixed order and returns false at the first one that fails, with a short
    /// tag in reason. When all pass, reason holds the back-wall, floor and navmesh-offset distances
    /// for logging. Forward must point out of the wall, because every wall probe is cast along
    /// -forward.
    /// </summary>
    private static bool ValidateBlackoutBreakerMountPose(PlacementPose pose, BlackoutBreakerRuntimeMountPose mountPose, out string reason)
    {
        Vector3 mountPosition = mountPose.Position;
        Vector3 forward = mountPose.Forward;

        // A mask of -1 covers every layer, so without StartOfRound the probes hit anything.
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;

        // Only X and Z are tested, and each edge is widened by BlackoutBreakerDistressMaxForward;
        // a pose with no tile skips this test. The comparisons are strict, so a mount exactly on a
        // widened edge still passes.
        if (pose.Tile != null)
        {
            Bounds bounds = pose.Tile.Bounds;
            if (mountPosition.x < bounds.min.x - BlackoutBreakerDistressMaxForward ||
                mountPosition.x > bounds.max.x + BlackoutBreakerDistressMaxForward ||
                mountPosition.z < bounds.min.z - BlackoutBreakerDistressMaxForward ||
                mountPosition.z > bounds.max.z + BlackoutBreakerDistressMaxForward)
            {
                reason = "mount-outside-tile-bounds";
                return false;
            }
        }

        // The floor probe reaches the mount height plus 1.5, so a mount at 1.2 searches 2.7
        // downward. floorHit is used again in the final navmesh check.
        if (!Physics.Raycast(mountPosition, Vector3.down, out RaycastHit floorHit, mountPose.MountHeight + 1.5f, mask, QueryTriggerInteraction.Ignore))
        {
            reason = "no-floor-under-mount";
            return false;
        }

        // The wall must lie within the wall inset plus 0.75 directly behind the mount point.
        if (!Physics.Raycast(mountPosition, -forward, out RaycastHit backWallHit, mountPose.WallInset + 0.75f, mask, QueryTriggerInteraction.Ignore))
        {
            reason = "no-wall-behind-mount";
            return false;
        }

        // lateral is the horizontal direction along the wall face. The four offsets reach
        // BlackoutBreakerDistressMaxLateral to each side and 0.35 above and below, and together
        // they mark the corners of the span that must be backed by wall.
        Vector3 lateral = Vector3.Cross(Vector3.up, forward).normalized;
        Vector3[] offsets =
        {
            lateral * BlackoutBreakerDistressMaxLateral + Vector3.up * 0.35f,
            lateral * BlackoutBreakerDistressMaxLateral - Vector3.up * 0.35f,
            -lateral * BlackoutBreakerDistressMaxLateral + Vector3.up * 0.35f,
            -lateral * BlackoutBreakerDistressMaxLateral - Vector3.up * 0.35f,
        };
        // The corner rays use the same length as the centre back-wall probe, and each of the four
        // must hit. The first miss is reported together with its offset.
        float active = mountPose.WallInset + 0.75f;
        foreach (Vector3 offset in offsets)
        {
            if (!Physics.Raycast(mountPosition + offset, -forward, active, mask, QueryTriggerInteraction.Ignore))
            {
                reason = $"wall-coverage-miss offset=({offset.x:0.##},{offset.y:0.##},{offset.z:0.##})";
                return false;
            }
        }

        // The approach point lies ShipBeaconSpacing in front of the mount at mount height, not at
        // floor level.
        Vector3 approach = mountPosition + forward * ShipBeaconSpacing;
        if (!Physics.Raycast(approach, Vector3.down, out RaycastHit approachFloor, mountPose.MountHeight + 1.5f, mask, QueryTriggerInteraction.Ignore))
        {
            reason = "no-floor-under-approach";
            return false;
        }

        // approachNav.position is later used as the end of the entrance path.
        if (!NavMesh.SamplePosition(approachFloor.point, out NavMeshHit approachNav, 1.0f, NavMesh.AllAreas))
        {
            reason = "approach-floor-off-navmesh";
            return false;
        }

        // The reachability test runs only when an entrance reference exists and lies within 4 of
        // the navmesh. Otherwise the step is skipped and the pose is not rejected here.
        Vector3? entranceReference = GetMainEntranceReferencePosition();
        if (entranceReference.HasValue &&
            NavMesh.SamplePosition(entranceReference.Value, out NavMeshHit entranceNav, 4.0f, NavMesh.AllAreas))
        {
            NavMeshPath path = new NavMeshPath();
            if (!NavMesh.CalculatePath(entranceNav.position, approachNav.position, NavMesh.AllAreas, path) ||
                path.status != NavMeshPathStatus.PathComplete)
            {
                reason = "approach-unreachable-from-entrance";
                return false;
            }
        }

        // The box has half-extents 0.45 by 0.5 by 0.4, is rotated with the mount and is centred on
        // the approach point. Any overlapping collider in the mask fails the pose.
        if (Physics.CheckBox(approach, new Vector3(0.45f, 0.5f, 0.4f), mountPose.Rotation, mask, QueryTriggerInteraction.Ignore))
        {
            reason = "mount-approach-blocked";
            return false;
        }

        // This uses a wider 2.5 sample radius than the approach check, measured from the floor
        // point found under the mount.
        if (!NavMesh.SamplePosition(floorHit.point, out NavMeshHit mountNav, 2.5f, NavMesh.AllAreas))
        {
            reason = "mount-floor-off-navmesh";
            return false;
        }

        reason = $"ok wall={backWallHit.distance:0.00} floor={floorHit.distance:0.00} nav={Vector3.Distance(mountNav.position, floorHit.point):0.00}";
        return true;
    }

    /// <summary>
    /// Probes horizontally in every direction from BuildBlackoutBreakerWallProbeDirections and
    /// returns the flattened normal and distance of the nearest qualifying wall. A qualifying hit
    /// is not part of the breaker, has a clear horizontal normal, and faces back along the ray by
    /// at least BlackoutBreakerDistressFallbackUp.
    /// </summary>
    private static bool FindBlackoutMountedWallNormal(BreakerBox breaker, out Vector3 wallNormal, out float wallDistance)
    {
        // These defaults are what the caller gets whenever the method returns false.
        wallNormal = Vector3.zero;
        wallDistance = BlackoutBreakerDefaultWallInset;

        if (breaker == null || breaker.transform == null)
        {
            return false;
        }

        Vector3 origin = ResolveBlackoutBreakerWallProbeOrigin(breaker);
        List<Vector3> probeDirections = BuildBlackoutBreakerWallProbeDirections(breaker.transform);
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
        float bestDistance = float.MaxValue;
        Vector3 bestNormal = Vector3.zero;

        for (int i = 0; i < probeDirections.Count; i++)
        {
            Vector3 direction = probeDirections[i];
            // AddBlackoutBreakerWallProbeDirection already drops near-zero vectors, so this guard
            // only repeats that rule.
            if (direction.sqrMagnitude < 0.000001f)
            {
                continue;
            }

            // RaycastAll returns hits in no set order. They are sorted next so that the first
            // qualifying hit is also the nearest one in that direction.
            RaycastHit[] hits = Physics.RaycastAll(origin, direction, BlackoutBreakerMaxWallProbeDistance, mask, QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0)
            {
                continue;
            }

            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            for (int j = 0; j < hits.Length; j++)
            {
                RaycastHit hit = hits[j];
                // Hits on the breaker itself or any of its children are skipped, so the box never
                // mistakes its own body for the wall.
                if (hit.collider == null || hit.collider.transform == null || hit.collider.transform == breaker.transform)
                {
                    continue;
                }

                if (hit.collider.transform.IsChildOf(breaker.transform))
                {
                    continue;
                }

                Vector3 candidate = hit.normal;
                // Flattening removes the vertical part of the normal. A floor or ceiling normal
                // such as (0.1, 0.99, 0) keeps a squared length of only 0.01 and is rejected by
                // the 0.05 cutoff.
                candidate.y = 0f;
                if (candidate.sqrMagnitude < 0.05f)
                {
                    continue;
                }

                candidate.Normalize();
                // The alignment is the cosine between the wall normal and the reversed ray. A wall
                // hit head-on gives 1, and a wall grazed at a shallow angle gives a value near 0.
                float alignment = Vector3.Dot(candidate, -direction);
                if (alignment < BlackoutBreakerDistressFallbackUp)
                {
                    continue;
                }

                if (hit.distance < bestDistance)
                {
                    bestDistance = hit.distance;
                    bestNormal = candidate;
                }

                // Only the first qualifying hit in each direction counts. Deeper hits along the
                // same ray are never considered, even when this one did not beat the best found so
                // far.
                break;
            }
        }

        // float.MaxValue still being there means no direction produced a qualifying hit.
        if (bestDistance == float.MaxValue)
        {
            return false;
        }

        wallNormal = bestNormal;
        wallDistance = bestDistance;
        return true;
    }

    /// <summary>
    /// The floor is found by probing from 0.75 above the template's pivot. The pivot's height above
    /// that floor is taken if it lies within 0.45 to 2.25; failing that, the bounds-centre height
    /// is taken if it lies within 0.65 to 2.1. Otherwise BlackoutBreakerDefaultMountHeight is
    /// returned. For example, a pivot at y 3.2 over a floor at 2.0 gives 1.2.
    /// </summary>
    private static float ComputeBlackoutBreakerMountHeight(BreakerBox? templateBreaker)
    {
        if (templateBreaker != null &&
            templateBreaker.transform != null &&
            InteriorAnchorService.TryResolveFloorPosition(templateBreaker.transform.position + Vector3.up * 0.75f, out Vector3 floor))
        {
            float raycastHeight = templateBreaker.transform.position.y - floor.y;
            if (raycastHeight >= 0.45f && raycastHeight <= 2.25f)
            {
                return raycastHeight;
            }

            // This is reached when the pivot sits near the floor or very high. For example, a
            // pivot 0.1 above the floor fails the first range, and a bounds centre 1.1 above the
            // floor is used instead.
            if (TryGetBlackoutBreakerWorldBounds(templateBreaker.gameObject, out Bounds bounds))
            {
                float boundsHeight = bounds.center.y - floor.y;
                if (boundsHeight >= 0.65f && boundsHeight <= 2.1f)
                {
                    return boundsHeight;
                }
            }
        }

        return BlackoutBreakerDefaultMountHeight;
    }

    /// <summary>
    /// The probe starts at the centre of the breaker's bounds, with its height clamped to between
    /// 0.75 and 1.65 above the floor. For example, a floor at 0 and a centre at 2.3 give y 1.65.
    /// Without bounds it uses the pivot plus 0.95, and with no breaker it uses the world origin.
    /// </summary>
    private static Vector3 ResolveBlackoutBreakerWallProbeOrigin(BreakerBox breaker)
    {
        if (breaker != null && breaker.gameObject != null && TryGetBlackoutBreakerWorldBounds(breaker.gameObject, out Bounds bounds))
        {
            Vector3 floor = InteriorAnchorService.ResolveFloorPosition(breaker.transform.position + Vector3.up * 0.75f);
            Vector3 origin = bounds.center;
            origin.y = Mathf.Clamp(origin.y, floor.y + 0.75f, floor.y + 1.65f);
            return origin;
        }

        if (breaker != null && breaker.transform != null)
        {
            return breaker.transform.position + Vector3.up * 0.95f;
        }

        return Vector3.zero;
    }

    /// <summary>
    /// Combines all child renderer bounds, including those on inactive objects, into one box.
    /// Collider bounds are used only when no renderer is found. The method returns false, with
    /// default bounds, when neither exists.
    /// </summary>
    private static bool TryGetBlackoutBreakerWorldBounds(GameObject root, out Bounds bounds)
    {
        bounds = default;
        if (root == null)
        {
            return false;
        }

        bool found = false;
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null)
            {
                continue;
            }

            if (!found)
            {
                bounds = renderer.bounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }

        if (found)
        {
            return true;
        }

        // found is still false here, so the first non-null collider starts the box rather than
        // being merged into renderer bounds.
        Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
        foreach (Collider collider in colliders)
        {
            if (collider == null)
            {
                continue;
            }

            if (!found)
            {
                bounds = collider.bounds;
                found = true;
            }
            else
            {
                bounds.Encapsulate(collider.bounds);
            }
        }

        return found;
    }

    /// <summary>
    /// The breaker's six local axes are added first, then the four world axes. All of them are
    /// flattened and near-duplicates are dropped, so at most ten directions are returned. On an
    /// upright breaker, up and down flatten to zero and are skipped.
    /// </summary>
    private static List<Vector3> BuildBlackoutBreakerWallProbeDirections(Transform transform)
    {
        List<Vector3> directions = new List<Vector3>(10);
        if (transform != null)
        {
            AddBlackoutBreakerWallProbeDirection(directions, transform.forward);
            AddBlackoutBreakerWallProbeDirection(directions, -transform.forward);
            AddBlackoutBreakerWallProbeDirection(directions, transform.right);
            AddBlackoutBreakerWallProbeDirection(directions, -transform.right);
            AddBlackoutBreakerWallProbeDirection(directions, transform.up);
            AddBlackoutBreakerWallProbeDirection(directions, -transform.up);
        }

        AddBlackoutBreakerWallProbeDirection(directions, Vector3.forward);
        AddBlackoutBreakerWallProbeDirection(directions, Vector3.back);
        AddBlackoutBreakerWallProbeDirection(directions, Vector3.right);
        AddBlackoutBreakerWallProbeDirection(directions, Vector3.left);
        return directions;
    }

    /// <summary>
    /// A direction is added only if it is non-zero after flattening and no kept direction has a dot
    /// product above 0.96 with it, which is about 16 degrees. Opposite directions have a dot of -1
    /// and are both kept.
    /// </summary>
    private static void AddBlackoutBreakerWallProbeDirection(List<Vector3> directions, Vector3 direction)
    {
        if (directions == null)
        {
            return;
        }

        direction.y = 0f;
        if (direction.sqrMagnitude < 0.000001f)
        {
            return;
        }

        direction.Normalize();
        for (int i = 0; i < directions.Count; i++)
        {
            if (Vector3.Dot(directions[i], direction) > 0.96f)
            {
                return;
            }
        }

        directions.Add(direction);
    }

    /// <summary>
    /// Returns the flattened, normalised preferred axis, then the fallback axis, and finally world
    /// forward when both are vertical or zero.
    /// </summary>
    private static Vector3 SafeBlackoutHorizontalAxis(Vector3 preferred, Vector3 fallback)
    {
        preferred.y = 0f;
        if (preferred.sqrMagnitude >= 0.000001f)
        {
            return preferred.normalized;
        }

        fallback.y = 0f;
        if (fallback.sqrMagnitude >= 0.000001f)
        {
            return fallback.normalized;
        }

        return Vector3.forward;
    }

    /// <summary>
    /// Sources are tried in order. First comes any loaded breaker that belongs to no scene and has
    /// switches; a prefab asset reports an invalid scene. Next comes the spawn prefab, and last the
    /// first live breaker passed in. The method returns null when all three fail.
    /// </summary>
    private static GameObject? FindBlackoutFallbackBreakerPrefab(IReadOnlyList<BreakerBox>? existingBreakers)
    {
        BreakerBox[] loadedForms = Resources.FindObjectsOfTypeAll<BreakerBox>();
        if (loadedForms != null)
        {
            foreach (BreakerBox breaker in loadedForms)
            {
                if (breaker == null || breaker.gameObject == null)
                {
                    continue;
                }

                if (breaker.gameObject.scene.IsValid())
                {
                    continue;
                }

                if (breaker.breakerSwitches != null && breaker.breakerSwitches.Length > 0)
                {
                    return breaker.gameObject;
                }
            }
        }

        GameObject? spawnPrefab = FindBlackoutBreakerSpawnPrefab();
        if (spawnPrefab != null)
        {
            return spawnPrefab;
        }

        if (existingBreakers != null)
        {
            foreach (BreakerBox breaker in existingBreakers)
            {
                if (breaker != null && breaker.gameObject != null)
                {
                    return breaker.gameObject;
                }
            }
        }

        return null;
    }


    /// <summary>
    /// Adds clones to the breakers list in place until it reaches targetCount, and returns how many
    /// were added. For example, with 1 breaker, a target of 3 and markers A (occupied), B and C,
    /// clones named _2 and _3 are placed at B and C, and the method returns 2.
    /// </summary>
    private static int TrySpawnBlackoutBreakersAtUnusedVanillaMarkers(List<BreakerBox> breakers, int targetCount)
    {
        if (breakers == null || breakers.Count >= targetCount)
        {
            return 0;
        }

        List<SpawnSyncedObject> sources = CollectBlackoutBreakerSyncedMarkers();
        if (sources.Count == 0)
        {
            return 0;
        }

        int added = 0;
        foreach (SpawnSyncedObject source in sources)
        {
            if (breakers.Count >= targetCount)
            {
                break;
            }

            if (source == null || source.transform == null || source.spawnPrefab == null)
            {
                continue;
            }

            Vector3 position = source.transform.position;
            // Breakers added earlier in this loop are in the list too, so two markers within the
            // match radius of each other never both get a clone.
            if (HasBlackoutBreakerNear(breakers, position, BlackoutBreakerMarkerMatchRadius))
            {
                continue;
            }

            // Passing breakers.Count as the index keeps clone names numbered on from the existing
            // breakers.
            BreakerBox? spawned = InstantiateBlackoutBreaker(
                source.spawnPrefab,
                position,
                source.transform.rotation,
                breakers.Count);
            if (spawned == null)
            {
                continue;
            }

            breakers.Add(spawned);
            added++;

            // The tile lookup is used only to label the log line.
            DunGen.Tile? tile = FindBlackoutTileForPosition(position);
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts] Blackout breaker claimed unused vanilla marker {added} " +
                $"pos=({position.x:0.00},{position.y:0.00},{position.z:0.00}) tile='{(tile != null ? tile.name : "<none>")}'.");
        }

        return added;
    }

    /// <summary>
    /// Builds the mount pose first and only then reserves the breaker footprint under the key for
    /// this index. On a reservation conflict, mountPose is reset to default and the existing holder
    /// is reported, so a failed call never returns a usable pose.
    /// </summary>
    private static bool TryReserveBlackoutFallbackMount(
        GameObject prefab,
        BreakerBox? mountTemplate,
        PlacementPose pose,
        int index,
        out BlackoutBreakerRuntimeMountPose mountPose,
        out string rejectReason)
    {
        mountPose = default;
        rejectReason = string.Empty;

        if (prefab == null)
        {
            rejectReason = "no prefab";
            return false;
        }

        if (!BuildBlackoutBreakerRuntimeMountPose(prefab, mountTemplate, pose, out mountPose, out rejectReason))
        {
            return false;
        }

        if (!FixtureReservationRegistry.TryReserve(
                BlackoutFallbackReservationKey(index),
                "blackout-audit-fallback",
                CreateBlackoutBreakerFootprint(),
                mountPose.Position,
                mountPose.Rotation,
                out _,
                out FixtureReservationConflict conflict))
        {
            rejectReason =
                $"reservation-conflict existing-label='{conflict.ExistingLabel}' existing-source='{conflict.ExistingSource}'";
            mountPose = default;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the clone's BreakerBox, or null on any failure. A failed clone is destroyed, except
    /// when Instantiate itself returns null.
    /// </summary>
    private static BreakerBox? InstantiateBlackoutBreaker(
        GameObject prefab,
        Vector3 position,
        Quaternion rotation,
        int index,
        Vector3? faceDirection = null)
    {
        if (prefab == null)
        {
            return null;
        }

        GameObject? clone = null;
        try
        {
            Transform? mapProps = GetBlackoutMapPropsParent();
            clone = UnityEngine.Object.Instantiate(prefab);
            if (clone == null)
            {
                return null;
            }

            // Clone names are one-based, so index 0 becomes _1.
            clone.name = $"{BlackoutFallbackBreakerNamePrefix}_{index + 1}";
            clone.transform.SetPositionAndRotation(position, rotation);

            // The BreakerBox may sit on the root or on any child, including inactive ones.
            BreakerBox? breaker = clone.GetComponent<BreakerBox>() ?? clone.GetComponentInChildren<BreakerBox>(true);
            if (breaker == null)
            {
                UnityEngine.Object.Destroy(clone);
                return null;
            }

            // A facing correction can turn the clone 180 degrees. Copying the corrected pose back
            // keeps the re-apply below from undoing that turn.
            if (faceDirection != null)
            {
                CorrectBlackoutBreakerFacing(clone.transform, breaker, faceDirection.Value);
                position = clone.transform.position;
                rotation = clone.transform.rotation;
            }

            breaker.roundManager = RoundManager.Instance;
            // If SetSwitchesOff throws, the failure is only logged, and the off state is still
            // forced on the next lines.
            try
            {
                if (breaker.breakerSwitches != null && breaker.breakerSwitches.Length > 0)
                {
                    breaker.SetSwitchesOff();
                }
            }
            catch (Exception switchEx)
            {
                WarnBlackoutBreakerSwitchFailed(breaker, "fallback spawn", switchEx);
            }

            // At least one lever is counted as off and power is marked off, whatever the switch
            // call did.
            breaker.leversSwitchedOff = Mathf.Max(1, breaker.leversSwitchedOff);
            breaker.isPowerOn = false;

            if (breaker.breakerBoxHum != null && breaker.breakerBoxHum.isPlaying)
            {
                breaker.breakerBoxHum.Stop();
            }

            NetworkObject? network = clone.GetComponent<NetworkObject>() ??
                                     clone.GetComponentInChildren<NetworkObject>(true);
            // The network spawn happens only on the server and only for an object not yet spawned.
            // The argument to Spawn is destroyWithScene.
            if (network != null &&
                RoundManager.Instance != null &&
                RoundManager.Instance.IsServer &&
                !network.IsSpawned)
            {
                network.SynchronizeTransform = true;
                network.Spawn(true);
            }
            else if (network == null)
            {
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts] Blackout breaker '{clone.name}' has no NetworkObject; it will be host-only and invisible to clients.");
            }

            // Re-apply the pose the mount already validated against walls, floor, navmesh, and clearance.
            clone.transform.SetPositionAndRotation(position, rotation);

            // Only breakers without a NetworkObject are parented to the map-props container.
            // worldPositionStays is true, so the pose just applied is kept.
            if (network == null && mapProps != null)
            {
                clone.transform.SetParent(mapProps, true);
            }

            return breaker;
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts] Blackout breaker spawn failed: {ex.Message}");
            if (clone != null)
            {
                UnityEngine.Object.Destroy(clone);
            }

            return null;
        }
    }

    /// <summary>
    /// Casts 0.9-long rays forward and backward from the centre of the bounds, ignoring the
    /// breaker's own colliders. It turns the breaker 180 degrees only when the front is blocked and
    /// the back is open. When both sides are blocked, or neither is, the pose is left as it was.
    /// </summary>
    private static void CorrectBlackoutBreakerFacing(Transform root, BreakerBox breaker, Vector3 targetForward)
    {
        targetForward.y = 0f;
        if (root == null || breaker == null || targetForward.sqrMagnitude < 0.000001f)
        {
            return;
        }

        targetForward.Normalize();

        if (!TryGetBlackoutBreakerWorldBounds(root.gameObject, out Bounds bounds))
        {
            return;
        }

        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
        Vector3 center = bounds.center;
        bool wallBehind = BlackoutFacingRayHits(center, -targetForward, 0.9f, root, mask);
        bool wallAhead = BlackoutFacingRayHits(center, targetForward, 0.9f, root, mask);

        if (wallBehind && !wallAhead)
        {
            ContractsBootstrap.Log?.LogInfo("[MoonContracts] Blackout breaker facing verified: wall behind, clear ahead.");
            return;
        }

        if (wallAhead && !wallBehind)
        {
            // The pivot uses the root's own height, so the turn moves the breaker only
            // horizontally about its centre.
            Vector3 pivot = new Vector3(center.x, root.position.y, center.z);
            root.RotateAround(pivot, Vector3.up, 180f);
            ContractsBootstrap.Log?.LogInfo("[MoonContracts] Blackout breaker facing flipped 180 deg: wall was ahead of the face, open space behind.");
            return;
        }

        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts] Blackout breaker facing left as spawned (backBlocked={wallBehind}, frontBlocked={wallAhead}).");
    }

    /// <summary>
    /// Ray hits come in no set order, but any single hit outside ignoreRoot and its children is
    /// enough, so no sorting is needed.
    /// </summary>
    private static bool BlackoutFacingRayHits(Vector3 origin, Vector3 direction, float distance, Transform ignoreRoot, int mask)
    {
        RaycastHit[] hits = Physics.RaycastAll(origin, direction, distance, mask, QueryTriggerInteraction.Ignore);
        if (hits == null)
        {
            return false;
        }

        foreach (RaycastHit hit in hits)
        {
            if (hit.collider == null || hit.collider.transform == null)
            {
                continue;
            }

            Transform hitTransform = hit.collider.transform;
            if (hitTransform == ignoreRoot || hitTransform.IsChildOf(ignoreRoot))
            {
                continue;
            }

            return true;
        }

        return false;
    }

    private static Transform? GetBlackoutMapPropsParent()
    {
        // The RoundManager container is preferred, and the tag lookup runs only when it is
        // missing.
        GameObject? mapProps = RoundManager.Instance?.mapPropsContainer;
        if (mapProps == null)
        {
            mapProps = GameObject.FindGameObjectWithTag("MapPropsContainer");
        }

        return mapProps != null ? mapProps.transform : null;
    }

    /// <summary>
    /// Returns the first tile, in AllTiles order, whose X/Z bounds widened by
    /// BlackoutBreakerDistressMaxForward contain the point. Where tiles overlap, the earlier tile
    /// wins.
    /// </summary>
    private static DunGen.Tile? FindBlackoutTileForPosition(Vector3 position)
    {
        DunGen.Dungeon? dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
        if (dungeon?.AllTiles == null)
        {
            return null;
        }

        foreach (DunGen.Tile tile in dungeon.AllTiles)
        {
            if (tile == null)
            {
                continue;
            }

            Bounds bounds = tile.Bounds;
            if (position.x >= bounds.min.x - BlackoutBreakerDistressMaxForward &&
                position.x <= bounds.max.x + BlackoutBreakerDistressMaxForward &&
                position.z >= bounds.min.z - BlackoutBreakerDistressMaxForward &&
                position.z <= bounds.max.z + BlackoutBreakerDistressMaxForward)
            {
                return tile;
            }
        }

        return null;
    }

    internal static int GetBlackoutBreakerCountForCurrentMoon()
    {
        char risk = GetCurrentRiskTier();
        BlackoutBalanceConfig.RiskConfig config = ContractsBootstrap.BlackoutBalance.ForRisk(risk);
        // The configured count is clamped, so 5 becomes 3 and 0 becomes 1.
        return Mathf.Clamp(config.BreakerCount.Value, 1, 3);
    }

    /// <summary>
    /// Returns true only for a Blackout Audit round with a breaker hazard, either found or built.
    /// Every override it makes is recorded in shared state so it can be restored.
    /// </summary>
    internal static bool TryPrepareBlackoutVanillaBreakerSpawns(RoundManager round, out string reason)
    {
        // This runs before every early return, so even a round that is not Blackout Audit gets the
        // restore step.
        RestoreBlackoutVanillaBreakerSpawnCurves(round);

        // This default is the reason reported when the contract check below fails.
        reason = "not a Blackout Audit round";
        if (round?.currentLevel == null)
        {
            reason = "round/current level unavailable";
            return false;
        }

        if (GetCurrentContract() != MoonContractType.BlackoutAudit)
        {
            return false;
        }

        int requiredBreakers = GetBlackoutBreakerCountForCurrentMoon();
        // The marker counts are stored before any hazard is built or changed.
        RecordBlackoutBreakerSpawnSourceCounts();
        IndoorMapHazard[] hazards = round.currentLevel.indoorMapHazards ?? Array.Empty<IndoorMapHazard>();
        int hazardIndex = -1;
        IndoorMapHazard? breakerHazard = null;
        // Only the first breaker hazard in the array is overridden.
        for (int i = 0; i < hazards.Length; i++)
        {
            IndoorMapHazard hazard = hazards[i];
            if (!IsBreakerBoxHazard(hazard))
            {
                continue;
            }

            hazardIndex = i;
            breakerHazard = hazard;
            break;
        }

        if (breakerHazard == null)
        {
            if (!TryCreateBlackoutBreakerHazardFromSpawnMarkers(round, out breakerHazard, out reason))
            {
                return false;
            }

            // The original array and its level are saved only when a hazard is synthesised.
            _blackoutOriginalIndoorMapHazards = round.currentLevel.indoorMapHazards;
            _blackoutOriginalIndoorMapHazardsLevel = round.currentLevel;

            // A new array is built instead of changing the old one, so the saved reference still
            // holds the hazards as they were before the append.
            hazards = hazards.Concat(new[] { breakerHazard }).ToArray();
            round.currentLevel.indoorMapHazards = hazards;
            hazardIndex = hazards.Length - 1;
        }

        // The override list grows by one entry on each successful call, holding the hazard and the
        // curve it had before.
        BlackoutBreakerSpawnCurveOverrides.Add(new BlackoutBreakerSpawnCurveOverride
        {
            Hazard = breakerHazard,
            OriginalCurve = breakerHazard.numberToSpawn
        });
        // AnimationCurve.Constant gives the same value over the whole 0 to 1 range, so with a
        // requirement of 2 the curve evaluates to 2 at any time.
        breakerHazard.numberToSpawn = AnimationCurve.Constant(0f, 1f, requiredBreakers);

        // The original index is saved and then cleared to -1, but only when it pointed at the
        // breaker hazard.
        if (round.increasedMapHazardSpawnRateIndex == hazardIndex)
        {
            _blackoutOriginalIncreasedMapHazardSpawnRateIndex = round.increasedMapHazardSpawnRateIndex;
            round.increasedMapHazardSpawnRateIndex = -1;
        }

        reason = $"forcing vanilla breaker hazard count to {requiredBreakers}";
        return true;
    }


    private static void RecordBlackoutBreakerSpawnSourceCounts()
    {
        _blackoutBreakerMapObjectMarkerCount = CountBlackoutBreakerMapObjectMarkers();
        _blackoutBreakerSyncedSourceCount = CountBlackoutBreakerSyncedSources();
    }

    /// <summary>
    /// Counts RandomMapObject markers that can spawn a breaker-box prefab. Each marker is counted
    /// once, however many breaker prefabs it lists.
    /// </summary>
    private static int CountBlackoutBreakerMapObjectMarkers()
    {
        RandomMapObject[]? markers = UnityEngine.Object.FindObjectsOfType<RandomMapObject>();
        if (markers == null || markers.Length == 0)
        {
            return 0;
        }

        int count = 0;
        foreach (RandomMapObject marker in markers)
        {
            if (marker?.spawnablePrefabs == null)
            {
                continue;
            }

            if (Enumerable.Any(marker.spawnablePrefabs, IsBreakerBoxPrefab))
            {
                count++;
            }
        }

        return count;
    }

    private static int CountBlackoutBreakerSyncedSources()
    {
        return CollectBlackoutBreakerSyncedMarkers().Count;
    }

    /// <summary>
    /// FindObjectsOfType returns only active loaded objects, so markers on inactive objects are not
    /// collected.
    /// </summary>
    private static List<SpawnSyncedObject> CollectBlackoutBreakerSyncedMarkers()
    {
        var sources = new List<SpawnSyncedObject>();
        SpawnSyncedObject[]? markers = UnityEngine.Object.FindObjectsOfType<SpawnSyncedObject>();
        if (markers == null)
        {
            return sources;
        }

        foreach (SpawnSyncedObject marker in markers)
        {
            if (marker == null || !IsBreakerBoxPrefab(marker.spawnPrefab))
            {
                continue;
            }

            sources.Add(marker);
        }

        return sources;
    }

    /// <summary>
    /// Builds one log entry per marker, giving its position, its tile and whether a live breaker
    /// sits within the match radius. The [i] labels keep their list positions, so markers without a
    /// transform leave gaps in the numbering.
    /// </summary>
    private static string DescribeBlackoutBreakerSyncedMarkers(IReadOnlyList<BreakerBox>? liveBreakers)
    {
        List<SpawnSyncedObject> markers = CollectBlackoutBreakerSyncedMarkers();
        if (markers.Count == 0)
        {
            return "<none>";
        }

        var entries = new List<string>(markers.Count);
        for (int i = 0; i < markers.Count; i++)
        {
            Transform? transform = markers[i]?.transform;
            if (transform == null)
            {
                continue;
            }

            Vector3 position = transform.position;
            bool live = liveBreakers != null && HasBlackoutBreakerNear(liveBreakers, position, BlackoutBreakerMarkerMatchRadius);
            DunGen.Tile? tile = FindBlackoutTileForPosition(position);
            entries.Add(
                $"[{i}] pos=({position.x:0.0},{position.y:0.0},{position.z:0.0}) tile='{(tile != null ? tile.name : "<none>")}' live={live}");
        }

        return entries.Count > 0 ? string.Join(" ", entries) : "<none>";
    }

    /// <summary>
    /// Compares squared distances, and a breaker exactly on the radius counts as near. For example,
    /// radius 1.5 gives 2.25, and a breaker 1.2 away has 1.44, so it matches.
    /// </summary>
    private static bool HasBlackoutBreakerNear(IReadOnlyList<BreakerBox>? breakers, Vector3 position, float radius)
    {
        if (breakers == null)
        {
            return false;
        }

        float radiusSqr = radius * radius;
        for (int i = 0; i < breakers.Count; i++)
        {
            BreakerBox? breaker = breakers[i];
            if (breaker == null || breaker.transform == null)
            {
                continue;
            }

            if ((breaker.transform.position - position).sqrMagnitude <= radiusSqr)
            {
                return true;
            }
        }

        return false;
    }

}
