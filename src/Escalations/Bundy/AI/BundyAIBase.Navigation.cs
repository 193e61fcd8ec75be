/*
 * Navigation and Stranger-perception logic for the enemy AI. Node selection picks the inside or
 * outside AI node set and falls back to a throttled tag search. Path queries share one scratch
 * NavMeshPath and RoundManager's corner buffer, and a single-entry cache stores the last
 * complete-path distance. Destinations are snapped to the NavMesh, checked for obstacles by a
 * NavMesh raycast and then a physics sphere cast, and bent around blockers through a scored grid
 * of detour candidates. The Stranger half assigns the primary target and steps a Search / Track /
 * Hunt / Ping perception machine each tick, with elevator-ride time left out of its timers.
 */
using System;
using System.Diagnostics;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace TelviVia.Escalations.Bundy.AI;

public abstract partial class BundyAIBase
{
    /// <summary>
    /// Picks the node side from the target when it is usable as a live hunt target, otherwise from
    /// this enemy's own isOutside. It tries RoundManager's node list first and falls back to a tag
    /// search. A non-empty result is also stored in allAINodes, so an empty lookup leaves the
    /// previous allAINodes untouched. Both sources pass through FilterValidNavigationNodes, so the
    /// return value is never null, though it may be empty.
    /// </summary>
    private UnityEngine.GameObject[] GetNavigationNodesForTarget(GameNetcodeStuff.PlayerControllerB target)
    {
        // Example: a live target with isInsideFactory true gives preferOutside false and the
        // inside node list, whatever side this enemy is on.
        bool preferOutside = target != null && this.CanUseLiveHuntTarget(target)
            ? !target.isInsideFactory
            : this.isOutside;
        GameObject[] nodes = null;
        RoundManager roundManager = RoundManager.Instance;
        if (roundManager != null)
        {
            nodes = FilterValidNavigationNodes(preferOutside ? roundManager.outsideAINodes : roundManager.insideAINodes);
        }

        // An empty RoundManager list, or a missing RoundManager, falls through to the tag search,
        // which is itself throttled.
        if (nodes == null || nodes.Length == 0)
        {
            nodes = FilterValidNavigationNodes(FindNavigationNodesByTag(preferOutside));
        }

        if (nodes != null && nodes.Length > 0)
        {
            this.allAINodes = nodes;
        }

        return nodes;
    }

    /// <summary>
    /// Returns the same array instance when every entry is non-null, an empty array when all are
    /// null, and otherwise a compacted copy that keeps the original order. The checks use Unity's
    /// overloaded null comparison, so destroyed GameObjects count as null.
    /// </summary>
    private static GameObject[] FilterValidNavigationNodes(GameObject[] nodes)
    {
        if (nodes == null || nodes.Length == 0)
        {
            return Array.Empty<GameObject>();
        }

        // A counting pass comes first so the common case of no nulls allocates nothing and the
        // copy is sized exactly.
        int validCount = 0;
        for (int i = 0; i < nodes.Length; i++)
        {
            if (nodes[i] != null)
            {
                validCount++;
            }
        }

        if (validCount == nodes.Length)
        {
            return nodes;
        }

        if (validCount == 0)
        {
            return Array.Empty<GameObject>();
        }

        GameObject[] result = new GameObject[validCount];
        int write = 0;
        for (int i = 0; i < nodes.Length; i++)
        {
            GameObject node = nodes[i];
            if (node != null)
            {
                result[write++] = node;
            }
        }

        return result;
    }

    /// <summary>
    /// Tag search throttled per side by static timestamps that every instance shares. A search that
    /// finds nothing blocks further searches for that side for 2 seconds of real time and returns
    /// empty meanwhile. A successful search does not move the timestamp.
    /// </summary>
    private static GameObject[] FindNavigationNodesByTag(bool outside)
    {
        float now = Time.realtimeSinceStartup;
        if (now < (outside ? s_nextOutsideNodeTagSearchAt : s_nextInsideNodeTagSearchAt))
        {
            return Array.Empty<GameObject>();
        }

        GameObject[] nodes;
        try
        {
            nodes = GameObject.FindGameObjectsWithTag(outside ? "OutsideAINode" : "AINode");
        }
        catch
        {
            nodes = Array.Empty<GameObject>();
        }

        if (nodes == null || nodes.Length == 0)
        {
            const float retryDelay = 2f;
            float next = now + retryDelay;
            if (outside)
            {
                s_nextOutsideNodeTagSearchAt = next;
            }
            else
            {
                s_nextInsideNodeTagSearchAt = next;
            }

            return Array.Empty<GameObject>();
        }

        return nodes;
    }

    /// <summary>
    /// The returned path is the shared CompletePathScratch, even on failure. A caller must read it
    /// before any other path query runs, because that query overwrites it. Partial and invalid
    /// paths count as failure.
    /// </summary>
    private bool TryCalculateCompletePath(Vector3 destination, out NavMeshPath path)
    {
        path = CompletePathScratch;
        if (agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return false;
        }

        try
        {
            return agent.CalculatePath(destination, path) && path.status == NavMeshPathStatus.PathComplete;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Snaps the target onto the NavMesh and requires a complete path whose final corner lies
    /// within 1.75 m of that snapped point. This rejects paths that end well short of where the
    /// target actually is. pathLength stays 0 on every failure.
    /// </summary>
    private bool TryGetCompleteNavigationPath(
        Vector3 targetPosition,
        out Vector3 resolvedTarget,
        out NavMeshPath path,
        out float pathLength)
    {
        // Starts from a 3 m sample radius. ResolveNavigationPosition widens it to 6 m if needed
        // and returns the raw position when nothing is found.
        resolvedTarget = ResolveNavigationPosition(targetPosition, 3f);
        path = CompletePathScratch;
        pathLength = 0f;
        if (agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return false;
        }

        try
        {
            if (!agent.CalculatePath(resolvedTarget, path) || path.status != NavMeshPathStatus.PathComplete)
            {
                return false;
            }

            // Corners are copied into RoundManager's shared storedPathCorners buffer, so only the
            // count returned here is meaningful in that buffer.
            int cornerCount = path.GetCornersNonAlloc(RoundManager.Instance.storedPathCorners);
            if (cornerCount <= 0)
            {
                return false;
            }

            if (Vector3.Distance(RoundManager.Instance.storedPathCorners[cornerCount - 1], resolvedTarget) > 1.75f)
            {
                return false;
            }

            // The length is summed from the path's own corners rather than from the shared buffer.
            pathLength = EstimatePathLength(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Single-entry cache around TryGetCompleteNavigationPath. The cached result is reused while it
    /// has not expired, this enemy has moved no more than NavigationPathCacheSelfMoveTolerance, and
    /// the target no more than NavigationPathCacheTargetMoveTolerance. A query for a different
    /// target replaces the one entry.
    /// </summary>
    private bool TryGetCompleteNavigationPathDistanceCached(Vector3 targetPosition, out float pathLength)
    {
        Vector3 origin = transform.position;
        // Defaults to straight-line distance, so a failed calculation reports, and caches, the
        // direct distance instead of 0.
        pathLength = Vector3.Distance(origin, targetPosition);
        if (_hasCompletePathCache
            && Time.time <= _completePathCacheUntil
            && Vector3.Distance(origin, _cachedCompletePathOrigin) <= NavigationPathCacheSelfMoveTolerance
            && Vector3.Distance(targetPosition, _cachedCompletePathTargetPosition) <= NavigationPathCacheTargetMoveTolerance)
        {
            // A cache hit returns the stored success flag as well, so a cached failure keeps
            // failing until the entry expires or either endpoint moves past its tolerance.
            pathLength = _cachedCompletePathLength;
            return _cachedCompletePathSucceeded;
        }

        bool calculated = TryGetCompleteNavigationPath(targetPosition, out _, out _, out float calculatedLength);
        if (calculated)
        {
            pathLength = calculatedLength;
        }

        _hasCompletePathCache = true;
        _cachedCompletePathSucceeded = calculated;
        _cachedCompletePathOrigin = origin;
        _cachedCompletePathTargetPosition = targetPosition;
        _cachedCompletePathLength = pathLength;

        // Lookups more than 65 m apart use the far TTL. Failed results are kept at least 1.5 s so
        // unreachable targets are not re-queried every frame.
        float ttl = Vector3.Distance(origin, targetPosition) > 65f ? NavigationCompletePathCacheFarSeconds : NavigationCompletePathCacheNearSeconds;
        if (!calculated)
        {
            ttl = Mathf.Max(ttl, 1.5f);
        }

        _completePathCacheUntil = Time.time + ttl;
        return calculated;
    }

    /// <summary>
    /// Snaps a point onto the NavMesh in three tries. First RoundManager at maxDistance, then
    /// RoundManager with a widened radius, then NavMesh.SamplePosition with the agent's area mask
    /// at the original radius. If all three miss it returns the input unchanged, so a caller cannot
    /// tell a miss from a point already on the mesh.
    /// </summary>
    private Vector3 ResolveNavigationPosition(Vector3 origin, float maxDistance)
    {
        if (RoundManager.Instance != null)
        {
            Vector3 roundManagerPosition = RoundManager.Instance.GetNavMeshPosition(
                origin,
                RoundManager.Instance.navHit,
                maxDistance,
                this.agentMask);
            if (RoundManager.Instance.GotNavMeshPositionResult)
            {
                return roundManagerPosition;
            }

            // Widened radius: maxDistance 3 gives max(5.25, 6) = 6 m, and maxDistance 4 gives 7 m.
            roundManagerPosition = RoundManager.Instance.GetNavMeshPosition(
                origin,
                RoundManager.Instance.navHit,
                Mathf.Max(maxDistance * 1.75f, 6f),
                this.agentMask);
            if (RoundManager.Instance.GotNavMeshPositionResult)
            {
                return roundManagerPosition;
            }
        }

        // With no agent, every NavMesh area is accepted.
        int sourceMask = agent != null ? agent.areaMask : NavMesh.AllAreas;
        if (NavMesh.SamplePosition(origin, out NavMeshHit fallbackHit, maxDistance, sourceMask))
        {
            return fallbackHit.position;
        }

        return origin;
    }

    /// <summary>
    /// Pipeline for a movement goal. Snap the goal onto the NavMesh or, if allowed, find a
    /// reachable point near it. Then look for an obstacle on the way and, if one is found, try a
    /// detour around it. It falls back to the raw desired point when snapping fails and to the
    /// snapped point when no detour is found.
    /// </summary>
    private Vector3 ResolveObstacleAwareDestination(
        Vector3 desired,
        GameNetcodeStuff.PlayerControllerB target,
        bool allowDetour,
        bool allowReachabilityFallback = true)
    {
        // Detours disabled or an agent that is not ready leave the goal untouched.
        if (!allowDetour || !AgentReadyForMovement())
        {
            return desired;
        }

        Vector3 resolved = desired;
        if (!TryResolveNavigableDestination(desired, out resolved))
        {
            // Only when direct snapping fails is the wider reachability search tried, and only if
            // the caller permits it.
            if (!allowReachabilityFallback || !TryFindReachableNavPointAround(desired, target, out resolved, out _))
            {
                return desired;
            }
        }

        if (!TryFindNavigationObstacle(resolved, target, out RaycastHit blockerHit, out Vector3 obstaclePoint))
        {
            return resolved;
        }

        if (TryFindObstacleDetour(resolved, target, blockerHit, obstaclePoint, out Vector3 detour))
        {
            // Diagnostics are rate-limited, so the yellow line and log appear at most once per
            // interval even when detours are taken every frame.
            if (ShouldLogObstacleDetourDiagnostic())
            {
                Debug.DrawLine(transform.position + Vector3.up * 0.2f, detour + Vector3.up * 0.2f, Color.yellow, 0.45f, false);
                LogDiagnostic(
                    "BundyObstacleDetour target=" + PlayerLabel(target) +
                    ", desired=" + FormatVector(desired) +
                    ", resolved=" + FormatVector(resolved) +
                    ", detour=" + FormatVector(detour) +
                    ", blocker=" + ColliderLabel(blockerHit.collider) + ".");
            }

            return detour;
        }

        if (ShouldLogObstacleDetourDiagnostic())
        {
            Debug.DrawLine(transform.position + Vector3.up * 0.2f, obstaclePoint + Vector3.up * 0.2f, Color.red, 0.35f, false);
            LogDiagnostic(
                "BundyObstacleDetour failed; desired=" + FormatVector(desired) +
                ", blocker=" + ColliderLabel(blockerHit.collider) +
                ", obstaclePoint=" + FormatVector(obstaclePoint) + ".");
        }

        return resolved;
    }

    /// <summary>
    /// Rate gate for detour diagnostics. It advances the next-allowed time only when it returns
    /// true, so the caller must log whenever it gets true or that slot is spent for nothing.
    /// </summary>
    private bool ShouldLogObstacleDetourDiagnostic()
    {
        if (!ShouldLog(BundyLogCategory.Movement, 2) || Time.time < _nextObstacleDetourLogAt)
        {
            return false;
        }

        _nextObstacleDetourLogAt = Time.time + ObstacleDetourDiagnosticIntervalSeconds;
        return true;
    }

    /// <summary>
    /// Configured maximum height difference between start and destination for the obstacle check.
    /// It is 3 when the config or the entry is missing.
    /// </summary>
    private static float NavigationObstacleMaxVerticalGap =>
        TelviVia.Bootstrap.BundyPlugin.ModConfig?.NavigationObstacleMaxVerticalGap?.Value ?? 3f;

    /// <summary>
    /// Reports whether something lies between this enemy and destination. It first runs a NavMesh
    /// raycast between NavMesh-snapped endpoints, which is used only within 25 m. If that finds
    /// nothing, it sphere-casts at probe height between the raw positions. obstaclePoint is the
    /// NavMesh edge hit or the physics contact. physicsHit is filled only by a blocking sphere-cast
    /// result.
    /// </summary>
    private bool TryFindNavigationObstacle(
        Vector3 destination,
        GameNetcodeStuff.PlayerControllerB target,
        out RaycastHit physicsHit,
        out Vector3 obstaclePoint)
    {
        physicsHit = default;
        obstaclePoint = Vector3.zero;
        if (!AgentReadyForMovement())
        {
            return false;
        }

        Vector3 from = transform.position;
        Vector3 fromNav = from;
        if (NavMesh.SamplePosition(from, out NavMeshHit fromHit, 3.25f, NavMesh.AllAreas))
        {
            fromNav = fromHit.position;
        }

        Vector3 destinationNav = destination;
        if (NavMesh.SamplePosition(destination, out NavMeshHit destinationHit, 3.25f, NavMesh.AllAreas))
        {
            destinationNav = destinationHit.position;
        }

        Vector3 horizontalDelta = destinationNav - fromNav;
        horizontalDelta.y = 0f;
        Vector3 delta = destinationNav - fromNav;
        float pathDistance = delta.magnitude;
        // Targets 0.35 m or less away, horizontally or in total, are treated as already reached,
        // with nothing in between.
        if (horizontalDelta.magnitude <= 0.35f || pathDistance <= 0.35f)
        {
            return false;
        }

        // A destination more than the configured gap above or below is reported as unobstructed,
        // so neither the NavMesh nor the physics check runs across floors.
        if (Mathf.Abs(delta.y) > NavigationObstacleMaxVerticalGap)
        {
            return false;
        }

        if (pathDistance <= 25f && NavMesh.Raycast(fromNav, destinationNav, out NavMeshHit navBlockedHit, NavMesh.AllAreas))
        {
            obstaclePoint = navBlockedHit.position;
            return true;
        }

        // The fixed fallback mask applies only when StartOfRound is missing.
        int obstacleMask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5;
        // The probe is 10% wider than the agent and never thinner than 0.3 m.
        float radius = agent != null ? Mathf.Max(0.3f, agent.radius * 1.1f) : 0.45f;
        Vector3 origin = from + Vector3.up * NavigationObstacleProbeHeight;
        Vector3 direction = destination + Vector3.up * NavigationObstacleProbeHeight - origin;
        float distance = direction.magnitude;
        if (distance <= 0.35f)
        {
            return false;
        }

        direction /= distance;
        if (Physics.SphereCast(
                origin,
                radius,
                direction,
                out physicsHit,
                Mathf.Max(0f, distance - Mathf.Max(0.2f, StopDistance * 0.35f)),
                obstacleMask,
                QueryTriggerInteraction.Ignore) &&
            IsNavigationBlockingCollider(physicsHit.collider, target))
        {
            obstaclePoint = physicsHit.point;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Searches a grid of 6 side offsets by 3 forward offsets, 18 candidates around obstaclePoint.
    /// Each candidate is snapped to the NavMesh and must be unobstructed from here, reachable by a
    /// complete path, and closer to the goal by a minimum margin. The winner has the lowest score,
    /// path length plus planar distance to the goal. On a tie the earlier candidate is kept, so the
    /// +1 side at 1.5 m forward is preferred first.
    /// </summary>
    private bool TryFindObstacleDetour(
        Vector3 desired,
        GameNetcodeStuff.PlayerControllerB target,
        RaycastHit blockerHit,
        Vector3 obstaclePoint,
        out Vector3 detour)
    {
        detour = desired;
        if (!AgentReadyForMovement())
        {
            return false;
        }

        Vector3 from = transform.position;
        Vector3 path = desired - from;
        // The direction is flattened so side offsets stay horizontal regardless of height
        // difference.
        path.y = 0f;
        if (path.sqrMagnitude < 0.001f)
        {
            return false;
        }

        float pathDistance = path.magnitude;
        Vector3 forward = path.normalized;
        // Cross(up, forward) gives the horizontal right-hand perpendicular. The transform.right
        // fallback only guards a degenerate normalization.
        Vector3 side = Vector3.Cross(Vector3.up, forward).normalized;
        if (side.sqrMagnitude < 0.001f)
        {
            side = transform.right;
        }

        // Example: agent radius 0.5 gives a base step of 1.7. A blocker with extents x 2 and z 1
        // adds 0.35 × 2 = 0.7, and the clamp keeps 2.4.
        float sideStep = agent != null ? Mathf.Max(1.25f, agent.radius + 1.2f) : 1.75f;
        if (blockerHit.collider != null)
        {
            Bounds bounds = blockerHit.collider.bounds;
            float colliderRadius = Mathf.Max(bounds.extents.x, bounds.extents.z);
            sideStep = Mathf.Clamp(sideStep + colliderRadius * 0.35f, 1.75f, 7f);
        }

        float bestScore = float.PositiveInfinity;
        Vector3 best = desired;
        bool found = false;
        float[] sideMultipliers = { 1f, -1f, 1.55f, -1.55f, 2.1f, -2.1f };
        float[] forwardOffsets = { 1.5f, 3f, 0f };
        for (int sideIndex = 0; sideIndex < sideMultipliers.Length; sideIndex++)
        {
            for (int forwardIndex = 0; forwardIndex < forwardOffsets.Length; forwardIndex++)
            {
                Vector3 candidateRaw = obstaclePoint + side * (sideStep * sideMultipliers[sideIndex]) + forward * forwardOffsets[forwardIndex];
                if (!NavMesh.SamplePosition(candidateRaw, out NavMeshHit candidateHit, NavigationObstacleMaxSampleDistance, NavMesh.AllAreas))
                {
                    continue;
                }

                Vector3 candidate = candidateHit.position;
                // Each candidate is re-checked with the obstacle probe from the current position.
                // That check does not recurse into another detour search.
                if (TryFindNavigationObstacle(candidate, target, out _, out _))
                {
                    continue;
                }
                // The candidate path is the shared scratch, so its length must be read in this
                // iteration before the next candidate overwrites it.
                if (!TryCalculateCompletePath(candidate, out NavMeshPath candidatePath))
                {
                    continue;
                }

                // Example: pathDistance 10 allows at most min(NavigationObstacleDetourMinProgress,
                // 2) of slack. Candidates farther than 10 minus that tolerance from the goal are
                // dropped as making no progress.
                float overshootTolerance = Mathf.Min(NavigationObstacleDetourMinProgress, pathDistance * 0.2f);
                float candidateDistanceToDesired = PlanarDistance(candidate, desired);
                if (candidateDistanceToDesired > pathDistance - overshootTolerance)
                {
                    continue;
                }

                float score = EstimatePathLength(candidatePath) + candidateDistanceToDesired;
                if (score >= bestScore)
                {
                    continue;
                }

                bestScore = score;
                best = candidate;
                found = true;
            }
        }

        detour = best;
        return found;
    }

    /// <summary>
    /// Decides whether a sphere-cast hit should count as a navigation obstacle. Triggers and
    /// utility colliders are excluded. So are colliders under this enemy or the given target, and
    /// any collider with a player, enemy or grabbable item in its parents. Everything else blocks.
    /// </summary>
    private bool IsNavigationBlockingCollider(Collider collider, GameNetcodeStuff.PlayerControllerB target)
    {
        if (collider == null)
        {
            return false;
        }

        if (collider.isTrigger || IsNonBlockingUtilityCollider(collider))
        {
            return false;
        }

        Transform colliderTransform = collider.transform;
        if (colliderTransform == null || colliderTransform.IsChildOf(transform))
        {
            return false;
        }

        if (target != null && colliderTransform.IsChildOf(target.transform))
        {
            return false;
        }

        if (collider.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>() != null ||
            collider.GetComponentInParent<EnemyAI>() != null ||
            collider.GetComponentInParent<GrabbableObject>() != null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Sums straight segments between consecutive corners. Paths with fewer than two corners, or a
    /// null path, measure 0.
    /// </summary>
    private static float EstimatePathLength(NavMeshPath path)
    {
        if (path == null || path.corners == null || path.corners.Length < 2)
        {
            return 0f;
        }

        float length = 0f;
        for (int index = 1; index < path.corners.Length; index++)
        {
            length += Vector3.Distance(path.corners[index - 1], path.corners[index]);
        }

        return length;
    }

    /// <summary>
    /// Horizontal distance only. Height differences are ignored.
    /// </summary>
    private static float PlanarDistance(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// Moves the agent onto a NavMesh position after it has lost the mesh. A failed or throwing
    /// Warp returns false and leaves the transform alone.
    /// </summary>
    private bool TryWarpAgentToNavPosition(Vector3 navPosition, string reason)
    {
        if (agent == null || !agent.enabled)
        {
            return false;
        }

        bool warped = false;
        try
        {
            // ResetPath is called only while on the NavMesh, because calling it off-mesh is an
            // error for a NavMeshAgent.
            if (agent.isOnNavMesh)
            {
                agent.ResetPath();
            }

            warped = agent.Warp(navPosition);
        }
        catch (Exception exception)
        {
            LogWarning("NavMesh recovery warp failed for " + reason + ": " + exception.Message);
            return false;
        }

        if (!warped)
        {
            return false;
        }

        // After a successful warp the transform is also set and the progress tracker is reset.
        // This keeps stall detection from reading the jump as movement. The off-mesh warning flag
        // is cleared so a later loss of the mesh can warn again.
        transform.position = navPosition;
        ResetMovementProgressTracker();
        _warnedAgentNotOnNavMesh = false;
        LogWarning("Recovered NavMeshAgent via " + reason + " at " + FormatVector(navPosition) + ".");
        return true;
    }

    /// <summary>
    /// Checks a lunge line at this enemy's own height. A NavMesh raycast hit blocks the lunge. So
    /// does any sphere-cast hit other than this enemy, the current targetPlayer or ignorePlayer.
    /// Unlike the navigation obstacle filter, other enemies and items do block here. Targets within
    /// 0.25 m always count as clear.
    /// </summary>
    private bool HasClearLungePathTo(Vector3 targetPosition, GameNetcodeStuff.PlayerControllerB ignorePlayer = null)
    {
        Vector3 from = transform.position;
        Vector3 to = targetPosition;
        from.y = transform.position.y;
        to.y = transform.position.y;
        Vector3 direction = to - from;
        float distance = direction.magnitude;
        if (distance <= 0.25f)
        {
            return true;
        }

        if (NavMesh.Raycast(from, to, out NavMeshHit navHit, NavMesh.AllAreas))
        {
            if (DebugLogs)
            {
                Debug.DrawLine(from + Vector3.up * 0.2f, navHit.position + Vector3.up * 0.2f, Color.red, 0.35f, false);
            }

            return false;
        }

        int obstacleMask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5;
        // The probe is slightly thinner than the agent, with a 0.25 m floor, and stops
        // AttackLungeStopDistance short of the target.
        float radius = agent != null ? Mathf.Max(0.25f, agent.radius * 0.9f) : 0.35f;
        Vector3 direction02 = direction / distance;
        if (Physics.SphereCast(from + Vector3.up * 0.6f, radius, direction02, out RaycastHit hit, Mathf.Max(0f, distance - AttackLungeStopDistance), obstacleMask, QueryTriggerInteraction.Ignore) &&
            hit.collider != null &&
            !hit.collider.transform.IsChildOf(transform) &&
            (targetPlayer == null || !hit.collider.transform.IsChildOf(targetPlayer.transform)) &&
            (ignorePlayer == null || !hit.collider.transform.IsChildOf(ignorePlayer.transform)))
        {
            if (DebugLogs)
            {
                Debug.DrawLine(from + Vector3.up * 0.2f, hit.point, Color.red, 0.35f, false);
            }

            return false;
        }

        if (DebugLogs)
        {
            Debug.DrawLine(from + Vector3.up * 0.2f, to + Vector3.up * 0.2f, Color.magenta, 0.25f, false);
        }

        return true;
    }

    /// <summary>
    /// Assigns the Stranger target and resets pursuit to PrimaryStalk. It clears interaction and
    /// sidestep holds so routing is not delayed. When the round and agent are ready and no action
    /// lock is held, it also sets a destination and locomotion in this same call rather than
    /// waiting for the next tick.
    /// </summary>
    internal void ActivateStrangerTargeting(GameNetcodeStuff.PlayerControllerB target, Vector3 snapshotPosition, float snapshotTime)
    {
        _strangerTargetingActive = true;
        _pursuitMode = PursuitMode.PrimaryStalk;
        _pursuitZeroTarget = null;
        _pursuitZeroAttackAttentionUntil = float.NegativeInfinity;
        this.UpdateStrangerTargetSnapshot(target, snapshotPosition, snapshotTime);
        _smartInteractionHoldUntil = 0f;
        _movementSidestepHoldUntil = 0f;
        this.ClearPendingSmartEntranceThreshold();
        LogInfo("Stranger target assigned; routing starts immediately without pull-start action lock: target=" + PlayerLabel(target) + ".");
        ResolveRuntimeReferences();
        if (RoundReady() && IsLivingPlayer(target) && agent != null && agent.enabled && agent.isOnNavMesh && !this.IsActionLocked())
        {
            this.ReconcileOutsideStateWithPhysicalPosition();
            UpdateMovementDestination(target);
            UpdateDirectionalLocomotion();
        }
    }

    /// <summary>
    /// Records the primary Stranger target and sets it as _strangerTarget, _primaryTarget and
    /// targetPlayer. Dead candidates are ignored. The supplied snapshot position is only logged;
    /// searching starts from this enemy's own position. Search state, timers and the arrival vocal
    /// are reset only when the target changes or on first perception, so re-sending the same target
    /// does not restart the search.
    /// </summary>
    internal void UpdateStrangerTargetSnapshot(GameNetcodeStuff.PlayerControllerB target, Vector3 snapshotPosition, float snapshotTime)
    {
        if (!IsLivingPlayer(target))
        {
            return;
        }

        // Switching away from a living primary is left to BundyDummyVictimPolicy. When it allows
        // the switch, last-known position, destination override and exit lurk from the old target
        // are discarded.
        if (this._strangerTargetingActive && IsLivingPlayer(this._strangerTarget) && target != this._strangerTarget)
        {
            if (!BundyDummyVictimPolicy.ShouldReselectStrangerTarget(
                    true,
                    BundyDummyVictims.IsLivingHostDummy(this._strangerTarget),
                    BundyDummyVictims.IsLivingHostDummy(target)))
            {
                this.LogInfo("Ignored Stranger retarget from living primary=" + PlayerLabel(this._strangerTarget) +
                    " to candidate=" + PlayerLabel(target) + ".");
                return;
            }

            this._hasStrangerLastKnownPosition = false;
            this.ClearStrangerDestinationOverride();
            ResetStrangerExitLurk();
            this.LogInfo("Stranger retarget from living primary=" + PlayerLabel(this._strangerTarget) +
                " to DebugTools dummy=" + PlayerLabel(target) + ".");
        }

        bool targetChanged = target != this._strangerTarget;
        bool firstPerception = !this._strangerPerceptionInitialized;
        this._strangerTargetingActive = true;
        this._strangerTarget = target;
        this._primaryTarget = target;
        this.targetPlayer = target;
        if (targetChanged || firstPerception)
        {
            this._strangerLiveTargetUntil = float.NegativeInfinity;
            this._strangerHuntHoldUntil = float.NegativeInfinity;
            this._strangerRecentMemoryUntil = float.NegativeInfinity;
            this._strangerLastKnownVelocity = Vector3.zero;
            this._dummyFinisherFallbackPlayerIndex = -1;
            this.BeginStrangerSearch(transform.position, targetChanged ? "primary target assigned" : "telegraphed arrival");
            this.QueueVocal(BundyAudioCue.Search, 0.2f, "Stranger arrival");
            // The movement loop audio window is started only on the server.
            if (this.IsServer)
            {
                this.TryStartMovementLoopAudioWindow("Stranger arrival idle");
            }
        }
        this.LogInfo("Stranger primary target assigned: target=" + PlayerLabel(target) +
            ", searchCenter=" + FormatVector(this._strangerSearchCenter) +
            ", suppliedSnapshotIgnored=" + FormatVector(snapshotPosition) +
            ", " + string.Format("snapshotAge={0:F1}s.", Mathf.Max(0f, Time.time - snapshotTime)));
    }

    /// <summary>
    /// Reports stalking to the atmosphere bridge using the first non-null of the Stranger, primary
    /// and current target. The locomotion flag is set while hunting or moving toward the target.
    /// </summary>
    private void ReportEscalationAudioSignal()
    {
        if (this.isEnemyDead)
        {
            return;
        }

        PlayerControllerB signalTarget = this._strangerTarget ?? this._primaryTarget ?? this.targetPlayer;
        if (signalTarget == null)
        {
            return;
        }

        bool locomotionSignal = this._strangerPerceptionState == StrangerPerceptionState.Hunt || this.movingTowardsTargetPlayer;
        float distance = Vector3.Distance(transform.position, signalTarget.transform.position);
        BundyAtmosphereBridge.ReportStalker(signalTarget, distance, locomotionSignal);
    }

    /// <summary>
    /// Owner-only. It stores the externally supplied escalation time, clamped so negative input
    /// becomes 0.
    /// </summary>
    internal void UpdateStrangerPerceptionEscalation(float elapsedSeconds)
    {
        if (!this.IsOwner || !this._strangerTargetingActive)
        {
            return;
        }

        this._strangerEscalationElapsedSeconds = Mathf.Max(0f, elapsedSeconds);
    }

    /// <summary>
    /// Per-tick Stranger perception step. Stall recovery runs every call. Line-of-sight acquisition
    /// takes priority in any state. The current state then decides: Hunt falls back to Track,
    /// Search times out into Ping or advances its roam point, Track returns to Search on arrival,
    /// no progress or its time ceiling, and Ping issues pings when due.
    /// </summary>
    private void UpdateStrangerPerception()
    {
        this.MaybeRecoverStalledSaw();
        if (!this._strangerTargetingActive || this._actionKind == ActionKind.Stagger || !IsLivingPlayer(this._strangerTarget))
        {
            return;
        }

        // During a non-target interrupt only the ping scheduler runs, and perception states are
        // frozen.
        if (this._pursuitMode == PursuitMode.NonTargetInterrupt)
        {
            UpdateStrangerPingSchedulerDuringInterrupt();
            return;
        }

        // Elevator time is accumulated before any state check, so every tick's duration is counted
        // even on ticks that return early below.
        this.AccumulateElevatorRideSuspension();

        if (!this._strangerPerceptionInitialized)
        {
            this.BeginStrangerSearch(transform.position, "perception initialized");
            return;
        }

        if (this.CanLocallyAcquireStrangerTarget(this._strangerTarget))
        {
            this.AcquireStrangerContact(this._strangerTarget.transform.position, "direct LOS", StrangerContactQuality.Live, true);
            return;
        }

        if (this._strangerPerceptionState == StrangerPerceptionState.Hunt)
        {
            // Hunt is held while the target is engaged as the action target, basic victim or
            // grabbed target.
            if (this._actionTarget == this._strangerTarget
                || this._activeBasicVictim == this._strangerTarget
                || this._grabbedTarget == this._strangerTarget)
            {
                return;
            }

            string releaseReason = null;
            bool sightMemoryExpired = Time.time > this._strangerHuntHoldUntil;
            // While sight memory is still valid, TryReleaseStrangerHuntHold can still end the hunt
            // early and supplies the reason.
            if (!sightMemoryExpired && !this.TryReleaseStrangerHuntHold(out releaseReason))
            {
                return;
            }

            float heldFor = Mathf.Max(0f, Time.time - this._strangerHuntStartedAt);
            string transitionReason = sightMemoryExpired ? "sight memory expired" : releaseReason;
            this.TransitionStrangerPerception(
                StrangerPerceptionState.Track,
                transitionReason + " (contact=" +
                    (this._strangerHuntContactQuality == StrangerContactQuality.Inferred ? "inferred" : "live") + " " +
                    string.Format("heldFor={0:F1}s)", heldFor));
            return;
        }

        if (this._strangerPerceptionState == StrangerPerceptionState.Search)
        {
            // Example: search started at 100 s and it is now 130 s with 5 s of elevator ride,
            // giving 25 s. That falls short of a 30 s window and would exceed a 20 s one.
            if (Time.time - this._strangerSearchStartedAt - this._strangerSearchElevatorHeldSeconds >= SearchWindowSeconds)
            {
                this.BeginStrangerPings("search window expired");
                return;
            }

            if (MaybeSkipUnpathableSearchRoamPoint())
            {
                return;
            }

            if (this._hasStrangerDestinationOverride || this._hasStrangerLastKnownPosition)
            {
                Vector3 roamDestination = GetStrangerSnapshotDestination();
                if (Vector3.Distance(transform.position, roamDestination) <= StopDistance + StrangerDestinationReachedPadding)
                {
                    this.TrySetNextStrangerSearchRoamPoint();
                }
            }

            return;
        }

        if (this._strangerPerceptionState == StrangerPerceptionState.Track)
        {
            if (!this._hasStrangerLastKnownPosition)
            {
                this.BeginStrangerSearch(transform.position, "TRACK had no last-known position");
                return;
            }

            // Track heads for the predicted pursuit position when one is available, else the
            // last-known position.
            Vector3 trackDestination = TryGetPredictedPursuitPosition(out Vector3 predictedPosition)
                ? predictedPosition
                : this._strangerLastKnownPosition;
            float trackDistance = Vector3.Distance(transform.position, trackDestination);
            if (trackDistance <= StopDistance + StrangerDestinationReachedPadding)
            {
                this.BeginStrangerSearch(trackDestination, "last-known position reached");
                return;
            }

            bool inElevatorRide = this._smartPathing != null && this._smartPathing.ElevatorRideInProgress;

            if (inElevatorRide)
            {
                // An elevator ride is not progress, but it does not count against progress either.
                this._strangerTrackBestDistanceAt = Time.time;
            }
            else
            {
                // Path probing is skipped across boundaries and for long ranges deferred to async
                // checks. trackMetric then falls back to straight-line distance.
                bool trackProbeAllowed = !ShouldSuppressCrossBoundaryTargetPathCheck(this._strangerTarget)
                    && !ShouldDeferLongRangePathCheckToAsync(trackDistance);
                float trackMetric = trackDistance;
                bool trackPathOk = trackProbeAllowed && TryGetCompleteNavigationPathDistanceCached(trackDestination, out trackMetric);
                if (!trackPathOk)
                {
                    trackMetric = trackDistance;
                }

                // Positive infinity marks an unset baseline. The first sample sets it and records
                // which metric, path or straight-line, it came from.
                if (float.IsPositiveInfinity(this._strangerTrackBestDistance))
                {
                    this._strangerTrackBestFromPath = trackPathOk;
                    this._strangerTrackBestDistance = trackMetric;
                    this._strangerTrackBestDistanceAt = Time.time;
                    this._strangerTrackMetricSwitchSince = float.NegativeInfinity;
                }
                else if (trackPathOk != this._strangerTrackBestFromPath)
                {
                    // Probe availability flipped: rebase the baseline on the new
                    // metric only after it has held for 2s.
                    if (float.IsNegativeInfinity(this._strangerTrackMetricSwitchSince))
                    {
                        this._strangerTrackMetricSwitchSince = Time.time;
                    }

                    // Example: the probe starts failing at 50 s, so the baseline switches to
                    // straight-line at 52 s. A flip back before then is handled by the branch
                    // below, which clears the timer.
                    if (Time.time - this._strangerTrackMetricSwitchSince >= StrangerTrackMetricSwitchHoldSeconds)
                    {
                        this._strangerTrackBestFromPath = trackPathOk;
                        this._strangerTrackBestDistance = trackMetric;
                        this._strangerTrackBestDistanceAt = Time.time;
                        this._strangerTrackMetricSwitchSince = float.NegativeInfinity;
                    }
                }
                else
                {
                    this._strangerTrackMetricSwitchSince = float.NegativeInfinity;
                    // Progress must beat the best distance by more than
                    // StrangerTrackProgressEpsilon. Jitter does not refresh the no-progress timer.
                    if (trackMetric < this._strangerTrackBestDistance - StrangerTrackProgressEpsilon)
                    {
                        this._strangerTrackBestDistance = trackMetric;
                        this._strangerTrackBestDistanceAt = Time.time;
                    }
                }

                // Age recovery measures time without progress, not time in state.
                if (Time.time - this._strangerTrackBestDistanceAt >= StrangerTrackNoProgressSeconds)
                {
                    BeginStrangerSearch(
                        GetStrangerSearchSeedPosition(),
                        "TRACK made no progress for " + string.Format("{0:F0}s ", 12f) +
                            "(" + (this._strangerTrackBestFromPath ? "path" : "direct") + " " +
                            string.Format("{0:F1}m ", trackMetric) + "to last-known, " +
                            string.Format("{0:F1}m straight-line)", trackDistance));
                    return;
                }
            }

            // Hard TRACK ceiling: time in TRACK regardless of progress,
            // excluding time spent riding an elevator.
            if (Time.time - this._strangerTrackStartedAt - this._strangerTrackElevatorHeldSeconds >= StrangerTrackMaxSeconds)
            {
                BeginStrangerSearch(
                    GetStrangerSearchSeedPosition(),
                    "TRACK exceeded " + string.Format("{0:F0}s (last-known {1:F1}m away, ", 45f, trackDistance) +
                        string.Format("{0:F0}s of elevator ride excluded)", this._strangerTrackElevatorHeldSeconds));
                return;
            }

            return;
        }

        // Pings fire only once _nextStrangerPingAt has passed. While the target is sheltered in
        // the closed ship, the next ping is pushed back one interval without pinging.
        if (this._strangerPerceptionState == StrangerPerceptionState.Ping && Time.time >= this._nextStrangerPingAt)
        {
            if (IsStrangerTargetShelteredInClosedShip())
            {
                this._nextStrangerPingAt = Time.time + GetEffectiveStrangerPingInterval();
                return;
            }

            IssueStrangerPing(false);
        }
    }

    /// <summary>
    /// Adds elapsed time to the Track and Search elevator counters while a ride is in progress. The
    /// tick timestamp advances on every call, ride or not, so a ride's first tick measures only the
    /// last frame, not idle time before it. The first call ever counts 0. Each tick is capped at
    /// ElevatorSuspensionMaxTickSeconds, and each total at ElevatorSuspensionMaxHeldSeconds.
    /// </summary>
    private void AccumulateElevatorRideSuspension()
    {
        float now = Time.time;
        float tickSeconds = float.IsNegativeInfinity(this._elevatorSuspensionTickAt)
            ? 0f
            : Mathf.Clamp(now - this._elevatorSuspensionTickAt, 0f, ElevatorSuspensionMaxTickSeconds);
        this._elevatorSuspensionTickAt = now;
        if (this._smartPathing == null || !this._smartPathing.ElevatorRideInProgress)
        {
            return;
        }

        this._strangerTrackElevatorHeldSeconds = Mathf.Min(
            this._strangerTrackElevatorHeldSeconds + tickSeconds,
            ElevatorSuspensionMaxHeldSeconds);
        this._strangerSearchElevatorHeldSeconds = Mathf.Min(
            this._strangerSearchElevatorHeldSeconds + tickSeconds,
            ElevatorSuspensionMaxHeldSeconds);
    }

    /// <summary>
    /// When teleporter reveal is enabled, a ship teleport is handled as a world noise event at the
    /// teleporter's position, attributed to the teleported player.
    /// </summary>
    internal void OnShipTeleporterActivated(GameNetcodeStuff.PlayerControllerB teleportedPlayer, Vector3 teleporterPosition)
    {
        if (!this.TeleporterRevealEnabled)
        {
            return;
        }

        this.OnWorldNoiseEvent(
            teleporterPosition,
            BundyWorldNoise.ShipTeleporter,
            teleportedPlayer,
            -1f);
    }
}
