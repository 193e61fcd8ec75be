/*
 * Runs incremental, time-budgeted searches for a navigable destination when the enemy cannot path
 * straight to a player. Three searches keep their own cursor and best-so-far state in fields. The
 * pursuit fallback scores navigation nodes. The reachable-point search probes rings of offsets
 * around a center. Stuck recovery scores route nodes first and, once the enemy has been stuck long
 * enough, warp nodes. Each step evaluates a bounded number of candidates and charges elapsed
 * Stopwatch time to one per-frame budget shared by all searches, reporting Pending until the
 * cursor reaches the end. Finished results go into short-lived caches keyed on target, center and
 * the enemy's own position.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Escalations.Bundy.AI
{
    public abstract partial class BundyAIBase : EnemyAI
    {
        /// <summary>
        /// Scores one pursuit-fallback node and keeps it only if it beats the best cost so far. The
        /// post-increment moves the cursor even when the node is rejected, so a caller must check
        /// the index against the array length before each call.
        /// </summary>
        private void EvaluateNextPursuitFallbackNodeCandidate()
        {
            int nodeIndex = _pursuitFallbackSearchNodeIndex++;
            GameObject node = _pursuitFallbackSearchNodes[nodeIndex];
            // A node counts only if it snaps onto the NavMesh within
            // NavigationNodeRouteSampleDistance and has a complete path from the agent. That path
            // check fills _pursuitFallbackSearchPath, which the path-length term below reads.
            if (node == null || !NavMesh.SamplePosition(node.transform.position, out var hit, NavigationNodeRouteSampleDistance, NavMesh.AllAreas) || !TryCalculatePursuitFallbackPath(hit.position))
            {
                return;
            }

            // Distances are scored against the remembered target position while the target is
            // still a live hunt target, and against the desired point otherwise.
            Vector3 targetScoringPoint = _pursuitFallbackSearchTarget != null && CanUseLiveHuntTarget(_pursuitFallbackSearchTarget) ? _pursuitFallbackSearchTargetPosition : _pursuitFallbackSearchDesired;
            float currentTargetDistance = PlanarDistance(transform.position, targetScoringPoint);
            float selfDistance = PlanarDistance(transform.position, hit.position);
            // Skips nodes within StopDistance + 0.35 of the enemy while the target is still more
            // than StopDistance + 1.5 away, because picking such a node would leave the enemy
            // standing where it already is.
            if (selfDistance <= StopDistance + 0.35f && currentTargetDistance > StopDistance + 1.5f)
            {
                return;
            }

            float candidateTargetDistance = PlanarDistance(hit.position, targetScoringPoint);
            // A candidate may be at most NavigationNodeRouteMaxTargetRegression farther from the
            // target than the enemy is now; anything worse is dropped before scoring.
            if (candidateTargetDistance > currentTargetDistance + NavigationNodeRouteMaxTargetRegression)
            {
                return;
            }

            float desiredTargetDistance = PlanarDistance(hit.position, _pursuitFallbackSearchDesired);
            float pathLength = EstimatePathLength(_pursuitFallbackSearchPath);
            float heightPenalty = Mathf.Abs(hit.position.y - targetScoringPoint.y) * 1.2f;
            float progressReward = Mathf.Max(0f, currentTargetDistance - candidateTargetDistance) * 0.75f;
            // Lower cost is better. For example, take a candidate 10 from the target, 12 from the
            // desired point, with a path of 20, 6 from the enemy and 1 below the target, while the
            // enemy is 14 from the target. The cost is 16.5 + 5.4 + 7 + 0.48 + 1.2 - 3 = 27.58.
            float cost = candidateTargetDistance * 1.65f + desiredTargetDistance * 0.45f + pathLength * 0.35f + selfDistance * 0.08f + heightPenalty - progressReward;
            // The comparison is >=, so on equal cost the earlier node wins.
            if (cost >= _pursuitFallbackSearchBestCost)
            {
                return;
            }

            _pursuitFallbackSearchBestCost = cost;
            _pursuitFallbackSearchBestPoint = hit.position;
            // Mode text records the node index and rounded distances, for example
            // "node#3/target10.0/path20.0".
            _pursuitFallbackSearchBestMode = $"node#{nodeIndex}/target{candidateTargetDistance:F1}/path{pathLength:F1}";
            _pursuitFallbackSearchFound = true;
        }

        /// <summary>
        /// Returns true only when Unity builds a path and that path reaches the destination, so
        /// partial paths count as unreachable. Any exception from CalculatePath is turned into
        /// false. Each call overwrites the shared path object.
        /// </summary>
        private bool TryCalculatePursuitFallbackPath(Vector3 destination)
        {
            if (agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return false;
            }

            try
            {
                return agent.CalculatePath(destination, _pursuitFallbackSearchPath)
                    && _pursuitFallbackSearchPath.status == NavMeshPathStatus.PathComplete;
            }
            catch
            {
                return false;
            }
        }

        private static bool PursuitFallbackBudgetExpired(long started)
        {
            // Converts Stopwatch ticks to milliseconds. At 10,000,000 ticks per second, 25,000
            // ticks is 2.5 ms.
            double elapsed = (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency;
            return elapsed >= PursuitFallbackMillisecondsPerInterval;
        }

        /// <summary>
        /// Ends a pursuit fallback search. It copies the target and desired point first, stores the
        /// outcome in the pursuit cache (failures included), resets the search state, and maps
        /// success to Resolved and failure to Blocked.
        /// </summary>
        private PursuitReachabilityStatus CompletePursuitFallbackSearch(bool succeeded, Vector3 result, string mode, out Vector3 resolved, out string navigationMode)
        {
            var target = _pursuitFallbackSearchTarget;
            var desired = _pursuitFallbackSearchDesired;
            resolved = result;
            navigationMode = mode;
            // Has to run before CancelPursuitFallbackSearch, which nulls the target this call
            // depends on.
            RememberReachablePursuitDestination(target, desired, result, mode, succeeded);
            CancelPursuitFallbackSearch();
            return succeeded ? PursuitReachabilityStatus.Resolved : PursuitReachabilityStatus.Blocked;
        }

        /// <summary>
        /// Supplies somewhere to keep moving while a fallback search is still pending. It prefers a
        /// cached successful result, then the agent's current destination if the agent has a path
        /// and the continuation window hasn't expired. Otherwise it outputs the desired point but
        /// returns false.
        /// </summary>
        private bool TryGetPursuitFallbackContinuation(out Vector3 destination, out string mode)
        {
            if (_hasPursuitFallbackCache && _cachedPursuitFallbackSucceeded)
            {
                destination = _cachedPursuitFallbackResolved;
                // The ":search-pending" suffix is appended to the cached mode, so an empty cached
                // mode becomes "cached:search-pending".
                mode = $"{(string.IsNullOrEmpty(_cachedPursuitFallbackMode) ? "cached" : _cachedPursuitFallbackMode)}:search-pending";
                return true;
            }

            if (agent != null && agent.enabled && agent.isOnNavMesh && !PursuitFallbackContinuationExpired())
            {
                try
                {
                    var currentDestination = agent.destination;
                    // Every coordinate is checked for NaN and infinity, so a corrupt destination
                    // is never handed back.
                    if (agent.hasPath && !float.IsNaN(currentDestination.x) && !float.IsInfinity(currentDestination.x) && !float.IsNaN(currentDestination.y) && !float.IsInfinity(currentDestination.y) && !float.IsNaN(currentDestination.z) && !float.IsInfinity(currentDestination.z))
                    {
                        destination = currentDestination;
                        mode = "direct:search-pending";
                        return true;
                    }
                }
                catch { }
            }

            // On failure the desired point is still written to the out value, so the caller always
            // has a usable position.
            destination = _pursuitFallbackSearchDesired;
            mode = "direct:search-pending";
            return false;
        }

        private bool PursuitFallbackContinuationExpired()
        {
            // Negative infinity, set by CancelPursuitFallbackSearch, means no search has started;
            // that case never counts as expired.
            if (float.IsNegativeInfinity(_pursuitFallbackSearchStartedAt))
            {
                return false;
            }
            // The ping interval is raised to at least 1 second before scaling. For example, an
            // interval of 0.5 with a multiplier of 3 gives a 3-second limit.
            float limit = Mathf.Max(1f, GetEffectiveStrangerPingInterval()) * PursuitFallbackContinuationPingIntervals;
            return Time.time - _pursuitFallbackSearchStartedAt > limit;
        }

        /// <summary>
        /// Resets the pursuit search cursor and its best-so-far values. It leaves the pursuit
        /// cache, the desired point, the best point and the path object untouched.
        /// </summary>
        private void CancelPursuitFallbackSearch()
        {
            _pursuitFallbackSearchActive = false;
            _pursuitFallbackSearchStartedAt = float.NegativeInfinity;
            _pursuitFallbackSearchTarget = null;
            _pursuitFallbackSearchStage = PursuitFallbackSearchStage.None;
            _pursuitFallbackSearchNodes = null;
            _pursuitFallbackSearchRadiusIndex = 0;
            _pursuitFallbackSearchAngleIndex = 0;
            _pursuitFallbackSearchNodeIndex = 0;
            // Positive infinity lets the first finite cost win the comparison.
            _pursuitFallbackSearchBestCost = float.PositiveInfinity;
            _pursuitFallbackSearchFound = false;
        }

        /// <summary>
        /// Reuses the last pursuit fallback outcome, failures included, only while it is unexpired.
        /// The target position and desired point must each still be within
        /// NavigationPathCacheTargetMoveTolerance of the cached values. The enemy must be within
        /// NavigationPathCacheSelfMoveTolerance of where it stood. A true return means the cache
        /// applied, and succeeded says which outcome it held.
        /// </summary>
        private bool TryUseCachedReachablePursuitDestination(PlayerControllerB target, Vector3 desired, out bool succeeded, out Vector3 resolved, out string navigationMode)
        {
            succeeded = false;
            resolved = desired;
            navigationMode = "cached:none";

            // The comparison is strict, so an entry is still usable at exactly its expiry time.
            if (!_hasPursuitFallbackCache || Time.time > _pursuitFallbackCacheUntil)
            {
                return false;
            }

            Vector3 targetPosition = GetPursuitCacheTargetPosition(target, desired);
            if (Vector3.Distance(targetPosition, _cachedPursuitFallbackTargetPosition) > NavigationPathCacheTargetMoveTolerance)
            {
                return false;
            }

            if (Vector3.Distance(desired, _cachedPursuitFallbackDesired) > NavigationPathCacheTargetMoveTolerance)
            {
                return false;
            }

            if (Vector3.Distance(transform.position, _cachedPursuitFallbackOrigin) > NavigationPathCacheSelfMoveTolerance)
            {
                return false;
            }

            succeeded = _cachedPursuitFallbackSucceeded;
            // A cached failure hands back the desired point rather than the stale resolved one.
            resolved = succeeded ? _cachedPursuitFallbackResolved : desired;
            // A non-empty mode gets a ":cached" suffix; an empty one becomes plain "cached".
            navigationMode = string.IsNullOrEmpty(_cachedPursuitFallbackMode) ? "cached" : $"{_cachedPursuitFallbackMode}:cached";
            return true;
        }

        /// <summary>
        /// Keeps a single slot that each call overwrites. Successes last
        /// NavigationFallbackSuccessCacheSeconds and failures last
        /// NavigationFallbackFailureCacheSeconds.
        /// </summary>
        private void RememberReachablePursuitDestination(PlayerControllerB target, Vector3 desired, Vector3 resolved, string navigationMode, bool succeeded)
        {
            _hasPursuitFallbackCache = true;
            _cachedPursuitFallbackSucceeded = succeeded;
            _cachedPursuitFallbackOrigin = transform.position;
            _cachedPursuitFallbackTargetPosition = GetPursuitCacheTargetPosition(target, desired);
            _cachedPursuitFallbackDesired = desired;
            _cachedPursuitFallbackResolved = resolved;
            _cachedPursuitFallbackMode = navigationMode;
            _pursuitFallbackCacheUntil = Time.time + (succeeded ? NavigationFallbackSuccessCacheSeconds : NavigationFallbackFailureCacheSeconds);
        }

        /// <summary>
        /// Writing and reading the cache both use this rule, a live target's actual position or
        /// else the desired point, so the stored and compared positions always mean the same thing.
        /// </summary>
        private Vector3 GetPursuitCacheTargetPosition(PlayerControllerB target, Vector3 desired)
        {
            if (!(target != null) || !CanUseLiveHuntTarget(target))
            {
                return desired;
            }

            return target.transform.position;
        }

        /// <summary>
        /// Collapses the three-way status so that only Resolved gives true; Pending and Failed both
        /// give false.
        /// </summary>
        private bool TryFindReachableNavPointAround(Vector3 center, PlayerControllerB target, out Vector3 bestPoint, out string mode)
        {
            var status = AdvanceReachableNavPointSearch(center, target, out bestPoint, out mode);
            return status == ReachableNavPointSearchStatus.Resolved;
        }

        /// <summary>
        /// One step of the search for a reachable point near center. In order it checks the agent,
        /// reads the two-slot cache, starts or joins a search, advances the cursor within budget,
        /// and reports Pending while radii remain. Once the last radius is done it completes the
        /// search.
        /// </summary>
        private ReachableNavPointSearchStatus AdvanceReachableNavPointSearch(Vector3 center, PlayerControllerB target, out Vector3 bestPoint, out string mode)
        {
            bestPoint = center;
            mode = "none";

            if (agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return ReachableNavPointSearchStatus.Failed;
            }

            bool succeeded;
            if (TryUseCachedReachableNavPoint(center, out succeeded, out bestPoint, out mode))
            {
                return succeeded ? ReachableNavPointSearchStatus.Resolved : ReachableNavPointSearchStatus.Failed;
            }

            // Fails while a different search is active and younger than
            // ReachableNavPointSearchStealSeconds, because only one search runs at a time.
            if (!EnsureReachableNavPointSearch(center, target))
            {
                bestPoint = center;
                mode = "none";
                return ReachableNavPointSearchStatus.Failed;
            }

            // Recomputed on every call because the enemy moves between calls. The candidate
            // progress filter reads this value.
            _reachableNavPointSearchCenterDistance = Vector3.Distance(transform.position, _reachableNavPointSearchCenter);
            AdvanceReachableNavPointCursor();
            if (_reachableNavPointSearchRadiusIndex < PursuitFallbackSearchRadii.Length)
            {
                // While pending, the center is returned as a placeholder with mode
                // "search-pending".
                bestPoint = center;
                mode = "search-pending";
                return ReachableNavPointSearchStatus.Pending;
            }

            return CompleteReachableNavPointSearch(out bestPoint, out mode);
        }

        /// <summary>
        /// Evaluates up to ReachableNavPointCandidatesPerInterval candidates, limited in time to
        /// the smaller of ReachableNavPointMillisecondsPerInterval and what is left of this frame's
        /// budget. Time is checked only after each evaluation, so the last candidate can run past
        /// the limit.
        /// </summary>
        private void AdvanceReachableNavPointCursor()
        {
            double available = Math.Min(ReachableNavPointMillisecondsPerInterval, NavSearchBudgetRemainingMilliseconds());
            // Once the shared frame budget is used up, nothing is evaluated and nothing is
            // charged.
            if (available <= 0d)
            {
                return;
            }
            long budgetStarted = Stopwatch.GetTimestamp();
            int evaluated = 0;
            while (evaluated < ReachableNavPointCandidatesPerInterval && _reachableNavPointSearchRadiusIndex < PursuitFallbackSearchRadii.Length)
            {
                EvaluateNextReachableNavPointCandidate();
                evaluated++;
                if (NavSearchBudgetExpired(budgetStarted, available))
                {
                    break;
                }
            }

            // Charges the elapsed time to the per-frame budget that all three searches draw from.
            RecordNavSearchBudgetSpent(budgetStarted);
        }

        /// <summary>
        /// Checks slot A first, then slot B. A hit in either slot returns true, even when it holds
        /// a cached failure.
        /// </summary>
        private bool TryUseCachedReachableNavPoint(Vector3 center, out bool succeeded, out Vector3 result, out string mode)
        {
            if (TryReadReachableNavPointCacheEntry(_reachableNavPointCacheA, center, out succeeded, out result, out mode))
            {
                return true;
            }
            return TryReadReachableNavPointCacheEntry(_reachableNavPointCacheB, center, out succeeded, out result, out mode);
        }

        /// <summary>
        /// An entry matches when it is valid and unexpired, its center is within 1.25 of the
        /// requested one, and the enemy is within 2.5 of where it stood when the entry was stored.
        /// A failed entry returns the center and "none".
        /// </summary>
        private bool TryReadReachableNavPointCacheEntry(ReachableNavPointCacheEntry entry, Vector3 center, out bool succeeded, out Vector3 result, out string mode)
        {
            succeeded = false;
            result = center;
            mode = "none";
            if (!entry.Valid || Time.time > entry.Until)
            {
                return false;
            }

            if (Vector3.Distance(center, entry.Center) > 1.25f)
            {
                return false;
            }

            if (Vector3.Distance(transform.position, entry.Origin) > 2.5f)
            {
                return false;
            }

            succeeded = entry.Succeeded;
            result = succeeded ? entry.Result : center;
            mode = succeeded ? entry.Mode : "none";
            return true;
        }

        /// <summary>
        /// Overwrites a slot whose center lies within 1.25 of the new center, checking A before B.
        /// Otherwise it fills an invalid A, or replaces the slot that expires sooner. For example,
        /// with A until 10 and B until 12, A is replaced.
        /// </summary>
        private void StoreReachableNavPointCacheEntry(ReachableNavPointCacheEntry entry)
        {
            bool matchesA = _reachableNavPointCacheA.Valid && Vector3.Distance(entry.Center, _reachableNavPointCacheA.Center) <= 1.25f;
            bool matchesB = _reachableNavPointCacheB.Valid && Vector3.Distance(entry.Center, _reachableNavPointCacheB.Center) <= 1.25f;
            if (matchesA)
            {
                _reachableNavPointCacheA = entry;
                return;
            }
            if (matchesB)
            {
                _reachableNavPointCacheB = entry;
                return;
            }

            if (!_reachableNavPointCacheA.Valid || _reachableNavPointCacheA.Until <= _reachableNavPointCacheB.Until)
            {
                _reachableNavPointCacheA = entry;
            }
            else
            {
                _reachableNavPointCacheB = entry;
            }
        }

        /// <summary>
        /// Joins the active search when the outside flag and target match and the center is within
        /// 1.25 of the old one. It refuses to replace a different search younger than
        /// ReachableNavPointSearchStealSeconds. Otherwise it starts fresh at radius 0, angle 0.
        /// </summary>
        private bool EnsureReachableNavPointSearch(Vector3 center, PlayerControllerB target)
        {
            if (_reachableNavPointSearchActive)
            {
                bool sameSearch = _reachableNavPointSearchOutside == isOutside
                    && _reachableNavPointSearchTarget == target
                    && Vector3.Distance(center, _reachableNavPointSearchCenter) <= 1.25f;
                if (sameSearch)
                {
                    return true;
                }
                if (Time.time - _reachableNavPointSearchStartedAt < ReachableNavPointSearchStealSeconds)
                {
                    return false;
                }
            }

            // Starting fresh resets the cursor and best cost; the best point starts at the center
            // so it has a value even if nothing is found.
            _reachableNavPointSearchActive = true;
            _reachableNavPointSearchStartedAt = Time.time;
            _reachableNavPointSearchOutside = isOutside;
            _reachableNavPointSearchTarget = target;
            _reachableNavPointSearchCenter = center;
            _reachableNavPointSearchCenterDistance = Vector3.Distance(transform.position, center);
            _reachableNavPointSearchRadiusIndex = 0;
            _reachableNavPointSearchAngleIndex = 0;
            _reachableNavPointSearchBestCost = float.PositiveInfinity;
            _reachableNavPointSearchBestPoint = center;
            _reachableNavPointSearchBestMode = "none";
            _reachableNavPointSearchFound = false;
            return true;
        }

        /// <summary>
        /// Clears the cursor, target, best cost and found flag, but leaves the center, best point
        /// and mode. EnsureReachableNavPointSearch resets those when a search starts.
        /// </summary>
        private void CancelReachableNavPointSearch()
        {
            _reachableNavPointSearchActive = false;
            _reachableNavPointSearchTarget = null;
            _reachableNavPointSearchRadiusIndex = 0;
            _reachableNavPointSearchAngleIndex = 0;
            _reachableNavPointSearchBestCost = float.PositiveInfinity;
            _reachableNavPointSearchFound = false;
        }

        /// <summary>
        /// Reads the results before CancelReachableNavPointSearch clears the found flag. Failures
        /// are cached too, so the same center isn't searched again until the failure expiry passes
        /// or the enemy moves more than 2.5.
        /// </summary>
        private ReachableNavPointSearchStatus CompleteReachableNavPointSearch(out Vector3 bestPoint, out string mode)
        {
            bool found = _reachableNavPointSearchFound;
            Vector3 center = _reachableNavPointSearchCenter;
            bestPoint = found ? _reachableNavPointSearchBestPoint : center;
            mode = found ? _reachableNavPointSearchBestMode : "none";
            StoreReachableNavPointCacheEntry(new ReachableNavPointCacheEntry
            {
                Valid = true,
                Succeeded = found,
                Center = center,
                Origin = transform.position,
                Result = bestPoint,
                Mode = mode,
                Until = Time.time + (found ? NavigationFallbackSuccessCacheSeconds : NavigationFallbackFailureCacheSeconds),
            });
            CancelReachableNavPointSearch();
            return found ? ReachableNavPointSearchStatus.Resolved : ReachableNavPointSearchStatus.Failed;
        }

        /// <summary>
        /// Advances an already active search without a new request. When it finishes here, the
        /// outcome reaches callers only through the two cache slots.
        /// </summary>
        private void AdvancePendingReachableNavPointSearch()
        {
            if (!_reachableNavPointSearchActive)
            {
                return;
            }
            if (agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return;
            }

            // The center distance is refreshed here for the same reason as in
            // AdvanceReachableNavPointSearch: the progress filter must use the enemy's current
            // position.
            _reachableNavPointSearchCenterDistance = Vector3.Distance(transform.position, _reachableNavPointSearchCenter);
            AdvanceReachableNavPointCursor();
            if (_reachableNavPointSearchRadiusIndex >= PursuitFallbackSearchRadii.Length)
            {
                Vector3 bestPoint;
                string mode;
                CompleteReachableNavPointSearch(out bestPoint, out mode);
            }
        }

        /// <summary>
        /// Walks each radius in PursuitFallbackSearchRadii. A radius of at most 0.01 is probed
        /// once, at the center; every other radius gets 16 probes 22.5 degrees apart. For example,
        /// angle index 4 gives 90 degrees, and rotating forward by 90 degrees about Y yields +X
        /// times the radius.
        /// </summary>
        private void EvaluateNextReachableNavPointCandidate()
        {
            float radius = PursuitFallbackSearchRadii[_reachableNavPointSearchRadiusIndex];
            int angleCount = radius <= 0.01f ? 1 : 16;
            int angleIndex = _reachableNavPointSearchAngleIndex;
            // The cursor moves before sampling, so a rejected probe still advances the search.
            // After the last angle it wraps to 0 and the radius index moves on.
            _reachableNavPointSearchAngleIndex++;
            if (_reachableNavPointSearchAngleIndex >= angleCount)
            {
                _reachableNavPointSearchAngleIndex = 0;
                _reachableNavPointSearchRadiusIndex++;
            }

            float angle = angleCount == 1 ? 0f : (360f / angleCount) * angleIndex;
            Vector3 offset = angleCount == 1 ? Vector3.zero : Quaternion.Euler(0f, angle, 0f) * Vector3.forward * radius;
            Vector3 candidate = _reachableNavPointSearchCenter + offset;

            // The center probe uses NavigationDirectSampleDistance, and ring probes use
            // NavigationTargetApproachSampleDistance.
            float sampleDistance = radius <= 0.01f ? NavigationDirectSampleDistance : NavigationTargetApproachSampleDistance;
            if (!NavMesh.SamplePosition(candidate, out var hit, sampleDistance, NavMesh.AllAreas))
            {
                return;
            }

            // When the center is farther than StopDistance + NavigationTargetApproachMinProgress,
            // points closer to the enemy than NavigationTargetApproachMinProgress are skipped
            // because moving there gains too little.
            if (_reachableNavPointSearchCenterDistance > StopDistance + NavigationTargetApproachMinProgress && Vector3.Distance(transform.position, hit.position) < NavigationTargetApproachMinProgress)
            {
                return;
            }

            if (!TryCalculateReachableNavPointPath(hit.position))
            {
                return;
            }

            float projectionDistance = Vector3.Distance(hit.position, _reachableNavPointSearchCenter);
            float pathLength = EstimatePathLength(_reachableNavPointSearchPath);
            float heightPenalty = _reachableNavPointSearchTarget != null ? Mathf.Abs(hit.position.y - _reachableNavPointSearchTarget.transform.position.y) * 0.4f : 0f;
            // Cost adds distance from the center scaled by StrangerSightHeadFallbackHeight, a
            // quarter of the path length, and 0.4 times the height gap to the target. For example,
            // a path of 12 adds 3 and a 1.5 height gap adds 0.6.
            float cost = projectionDistance * StrangerSightHeadFallbackHeight + pathLength * 0.25f + heightPenalty;
            if (cost >= _reachableNavPointSearchBestCost)
            {
                return;
            }

            _reachableNavPointSearchBestCost = cost;
            _reachableNavPointSearchBestPoint = hit.position;
            // Mode text looks like "r2.0/path12.0".
            _reachableNavPointSearchBestMode = $"r{radius:F1}/path{pathLength:F1}";
            _reachableNavPointSearchFound = true;
        }

        /// <summary>
        /// Uses its own path object, so this search never overwrites the paths that the pursuit and
        /// stuck-recovery searches score.
        /// </summary>
        private bool TryCalculateReachableNavPointPath(Vector3 destination)
        {
            if (agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return false;
            }

            try
            {
                return agent.CalculatePath(destination, _reachableNavPointSearchPath)
                    && _reachableNavPointSearchPath.status == NavMeshPathStatus.PathComplete;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Resets the spent total whenever Time.frameCount changes, then returns
        /// NavSearchMillisecondsPerFrame minus the time already spent. The result goes negative
        /// after an overrun.
        /// </summary>
        private double NavSearchBudgetRemainingMilliseconds()
        {
            if (_navSearchBudgetFrame != Time.frameCount)
            {
                _navSearchBudgetFrame = Time.frameCount;
                _navSearchBudgetSpentMilliseconds = 0d;
            }

            return NavSearchMillisecondsPerFrame - _navSearchBudgetSpentMilliseconds;
        }

        private void RecordNavSearchBudgetSpent(long started)
        {
            // The same frame check as above, so time spent at the start of a new frame is not
            // added to the previous frame's total.
            if (_navSearchBudgetFrame != Time.frameCount)
            {
                _navSearchBudgetFrame = Time.frameCount;
                _navSearchBudgetSpentMilliseconds = 0d;
            }
            _navSearchBudgetSpentMilliseconds += ElapsedMillisecondsSince(started);
        }

        private static double ElapsedMillisecondsSince(long started)
        {
            return (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency;
        }

        /// <summary>
        /// Compares elapsed milliseconds since started with the given budget; reaching the budget
        /// exactly counts as expired.
        /// </summary>
        private static bool NavSearchBudgetExpired(long started, double budgetMilliseconds)
        {
            return ElapsedMillisecondsSince(started) >= budgetMilliseconds;
        }

        /// <summary>
        /// Records who is hunted, who is targeted, the desired point, the starting position and how
        /// long the enemy had been stuck, then starts at the route-node stage. Calling it again
        /// overwrites any search in progress.
        /// </summary>
        private void BeginStuckRecoverySearch(PlayerControllerB huntTarget, PlayerControllerB target, Vector3 desired, float stuckFor)
        {
            _stuckRecoverySearchActive = true;
            _stuckRecoverySearchHuntTarget = huntTarget;
            _stuckRecoverySearchTarget = target;
            _stuckRecoverySearchDesired = desired;
            _stuckRecoverySearchStartPosition = transform.position;
            _stuckRecoverySearchStartStuckFor = stuckFor;
            BeginStuckRecoverySearchStage(StuckRecoverySearchStage.RouteNodes);
        }

        private bool StuckRecoverySearchMatches(PlayerControllerB target)
        {
            // True only for an active search that was started for this same target.
            return _stuckRecoverySearchActive && _stuckRecoverySearchTarget == target;
        }

        /// <summary>
        /// Set on every AdvanceStuckRecoverySearch call, including calls that ran out of budget
        /// before evaluating anything.
        /// </summary>
        private bool StuckRecoveryAttemptedThisFrame => _stuckRecoverySearchAdvancedFrame == Time.frameCount;

        private bool StuckRecoverySearchEscaped()
        {
            // The escape test uses planar distance from the search's starting position, measured
            // against StuckRecoveryCancelProgressMeters.
            return _stuckRecoverySearchActive && PlanarDistance(transform.position, _stuckRecoverySearchStartPosition) >= StuckRecoveryCancelProgressMeters;
        }

        /// <summary>
        /// Reloads the node list for the target and resets the cursor and best cost. The route
        /// stage starts its best point at the desired point, and the warp stage starts it at the
        /// enemy's current position.
        /// </summary>
        private void BeginStuckRecoverySearchStage(StuckRecoverySearchStage stage)
        {
            _stuckRecoverySearchStage = stage;
            _stuckRecoverySearchNodes = GetNavigationNodesForTarget(_stuckRecoverySearchTarget);
            _stuckRecoverySearchNodeIndex = 0;
            _stuckRecoverySearchBestCost = float.PositiveInfinity;
            _stuckRecoverySearchBestPoint = stage == StuckRecoverySearchStage.RouteNodes ? _stuckRecoverySearchDesired : transform.position;
            _stuckRecoverySearchBestMode = "none";
            _stuckRecoverySearchFound = false;
            RefreshStuckRecoveryScoringAnchors();
        }

        /// <summary>
        /// Aims the desired point at a living hunt target's pursuit destination, then chooses the
        /// scoring target and the enemy's current distance to it. It runs at each stage start and
        /// each advance, so scores follow a moving player.
        /// </summary>
        private void RefreshStuckRecoveryScoringAnchors()
        {
            if (IsLivingPlayer(_stuckRecoverySearchHuntTarget))
            {
                _stuckRecoverySearchDesired = GetPursuitDestination(_stuckRecoverySearchHuntTarget);
            }

            bool targetIsLive = _stuckRecoverySearchTarget != null && CanUseLiveHuntTarget(_stuckRecoverySearchTarget);
            _stuckRecoverySearchScoringTarget = targetIsLive ? _stuckRecoverySearchTarget.transform.position : _stuckRecoverySearchDesired;
            _stuckRecoverySearchCurrentTargetDistance = PlanarDistance(transform.position, _stuckRecoverySearchScoringTarget);
        }

        /// <summary>
        /// Clears the stage, targets, node list and cursor; leaves the desired point and start
        /// position.
        /// </summary>
        private void CancelStuckRecoverySearch()
        {
            _stuckRecoverySearchActive = false;
            _stuckRecoverySearchStage = StuckRecoverySearchStage.None;
            _stuckRecoverySearchTarget = null;
            _stuckRecoverySearchHuntTarget = null;
            _stuckRecoverySearchNodes = null;
            _stuckRecoverySearchNodeIndex = 0;
            _stuckRecoverySearchBestCost = float.PositiveInfinity;
            _stuckRecoverySearchFound = false;
        }

        /// <summary>
        /// Returns Exhausted when no search is active. The warp stage is allowed only if the enemy
        /// had been stuck at least MovementStuckWarpAfterSeconds when the search began.
        /// </summary>
        private StuckRecoverySearchOutcome AdvanceStuckRecoverySearch(out Vector3 result, out string mode)
        {
            result = _stuckRecoverySearchDesired;
            mode = "none";
            if (!_stuckRecoverySearchActive)
            {
                return StuckRecoverySearchOutcome.Exhausted;
            }

            bool allowWarpStage = _stuckRecoverySearchStartStuckFor >= MovementStuckWarpAfterSeconds;
            // Stamped before the budget check, so StuckRecoveryAttemptedThisFrame is true even
            // when no time was available.
            _stuckRecoverySearchAdvancedFrame = Time.frameCount;
            RefreshStuckRecoveryScoringAnchors();
            double available = Math.Min(StuckRecoveryMillisecondsPerInterval, NavSearchBudgetRemainingMilliseconds());
            if (available <= 0d)
            {
                // With no budget left this frame, the search stays Pending and its cursor is
                // unchanged.
                return StuckRecoverySearchOutcome.Pending;
            }
            long budgetStarted = Stopwatch.GetTimestamp();
            try
            {
                return AdvanceStuckRecoveryCursor(allowWarpStage, budgetStarted, available, out result, out mode);
            }
            finally
            {
                // Runs in finally, so the time is charged even if the cursor throws.
                RecordNavSearchBudgetSpent(budgetStarted);
            }
        }

        /// <summary>
        /// Evaluates candidates until StuckRecoveryCandidatesPerInterval is reached or the time
        /// budget ends. When the route list runs out, it returns Rerouted with the best node, or
        /// Exhausted if warping isn't allowed, or switches to the warp stage within the same call.
        /// The warp stage ends in Warped or Exhausted. A stage switch does not count as an
        /// evaluated candidate.
        /// </summary>
        private StuckRecoverySearchOutcome AdvanceStuckRecoveryCursor(bool allowWarpStage, long started, double budget, out Vector3 result, out string mode)
        {
            result = _stuckRecoverySearchDesired;
            mode = "none";
            int evaluated = 0;
            while (evaluated < StuckRecoveryCandidatesPerInterval)
            {
                GameObject[] nodes = _stuckRecoverySearchNodes;
                if (nodes == null || _stuckRecoverySearchNodeIndex >= nodes.Length)
                {
                    if (_stuckRecoverySearchStage == StuckRecoverySearchStage.RouteNodes)
                    {
                        if (_stuckRecoverySearchFound)
                        {
                            result = _stuckRecoverySearchBestPoint;
                            mode = _stuckRecoverySearchBestMode;
                            return StuckRecoverySearchOutcome.Rerouted;
                        }
                        if (!allowWarpStage)
                        {
                            return StuckRecoverySearchOutcome.Exhausted;
                        }

                        // The warp stage reloads the same kind of node list, but treats
                        // reachability as a cost bonus rather than a requirement.
                        BeginStuckRecoverySearchStage(StuckRecoverySearchStage.RecoveryNodes);
                    }
                    else
                    {
                        if (_stuckRecoverySearchFound)
                        {
                            result = _stuckRecoverySearchBestPoint;
                            mode = _stuckRecoverySearchBestMode;
                            return StuckRecoverySearchOutcome.Warped;
                        }
                        return StuckRecoverySearchOutcome.Exhausted;
                    }
                }
                else
                {
                    if (_stuckRecoverySearchStage == StuckRecoverySearchStage.RouteNodes)
                    {
                        EvaluateNextStuckRecoveryRouteCandidate();
                    }
                    else
                    {
                        EvaluateNextStuckRecoveryWarpCandidate();
                    }
                    evaluated++;
                    if (NavSearchBudgetExpired(started, budget))
                    {
                        break;
                    }
                }
            }

            // Reached when the count or time ran out partway through a list; the next call
            // continues from the saved node index.
            return StuckRecoverySearchOutcome.Pending;
        }

        /// <summary>
        /// Uses the same filters and cost weights as the pursuit fallback node scoring, but checks
        /// for a complete path before the distance filters, and scores against the refreshed
        /// anchors.
        /// </summary>
        private void EvaluateNextStuckRecoveryRouteCandidate()
        {
            int nodeIndex = _stuckRecoverySearchNodeIndex++;
            GameObject node = _stuckRecoverySearchNodes[nodeIndex];
            if (node == null)
            {
                return;
            }
            if (!NavMesh.SamplePosition(node.transform.position, out var hit, NavigationNodeRouteSampleDistance, NavMesh.AllAreas))
            {
                return;
            }

            if (!TryCalculateStuckRecoveryPath(hit.position))
            {
                return;
            }

            float selfDistance = PlanarDistance(transform.position, hit.position);
            // The same near-self rejection as the pursuit search: a node that doesn't move the
            // enemy while the target is still far away is skipped.
            if (selfDistance <= StopDistance + 0.35f && _stuckRecoverySearchCurrentTargetDistance > StopDistance + 1.5f)
            {
                return;
            }

            float candidateTargetDistance = PlanarDistance(hit.position, _stuckRecoverySearchScoringTarget);
            if (candidateTargetDistance > _stuckRecoverySearchCurrentTargetDistance + NavigationNodeRouteMaxTargetRegression)
            {
                return;
            }

            float desiredTargetDistance = PlanarDistance(hit.position, _stuckRecoverySearchDesired);
            float pathLength = EstimatePathLength(_stuckRecoverySearchPath);
            float heightPenalty = Mathf.Abs(hit.position.y - _stuckRecoverySearchScoringTarget.y) * 1.2f;
            float progressReward = Mathf.Max(0f, _stuckRecoverySearchCurrentTargetDistance - candidateTargetDistance) * 0.75f;
            // Same weights as the pursuit cost: 1.65 on target distance, 0.45 on desired distance,
            // 0.35 on path length, 0.08 on self distance, 1.2 on height gap, minus 0.75 of
            // progress.
            float cost = candidateTargetDistance * 1.65f + desiredTargetDistance * 0.45f + pathLength * 0.35f + selfDistance * 0.08f + heightPenalty - progressReward;
            if (cost >= _stuckRecoverySearchBestCost)
            {
                return;
            }

            _stuckRecoverySearchBestCost = cost;
            _stuckRecoverySearchBestPoint = hit.position;
            _stuckRecoverySearchBestMode = $"node#{nodeIndex}/target{candidateTargetDistance:F1}/path{pathLength:F1}";
            _stuckRecoverySearchFound = true;
        }

        /// <summary>
        /// Unreachable nodes can still win here, but they pay +18 where a reachable node gets -8, a
        /// 26-point gap. For example, self 10, target 20, height gap 2 and a reachable path of 30
        /// give 10 + 7 + 0.9 + 6.6 - 8 = 16.5; the same node unreachable scores 35.9.
        /// </summary>
        private void EvaluateNextStuckRecoveryWarpCandidate()
        {
            int nodeIndex = _stuckRecoverySearchNodeIndex++;
            GameObject node = _stuckRecoverySearchNodes[nodeIndex];
            if (node == null)
            {
                return;
            }
            if (!NavMesh.SamplePosition(node.transform.position, out var hit, NavigationNodeRouteSampleDistance, NavMesh.AllAreas))
            {
                return;
            }

            float selfDistance = PlanarDistance(transform.position, hit.position);
            // A null target adds nothing to the cost.
            float targetDistance = _stuckRecoverySearchTarget != null
                ? PlanarDistance(hit.position, _stuckRecoverySearchTarget.transform.position)
                : 0f;
            // The height gap is measured from the enemy's own position, not the target's.
            float heightPenalty = Mathf.Abs(hit.position.y - transform.position.y) * 0.45f;

            float pathBonus = 0f;
            bool reachable = TryCalculateStuckRecoveryPath(hit.position);
            if (reachable)
            {
                // Longer paths add cost, so a nearby reachable node beats a distant one.
                pathBonus = EstimatePathLength(_stuckRecoverySearchPath) * 0.22f;
            }
            float cost = selfDistance + targetDistance * 0.35f + heightPenalty + pathBonus + (reachable ? -8f : 18f);
            if (cost >= _stuckRecoverySearchBestCost)
            {
                return;
            }

            _stuckRecoverySearchBestCost = cost;
            _stuckRecoverySearchBestPoint = hit.position;
            _stuckRecoverySearchBestMode = $"node#{nodeIndex}/self{selfDistance:F1}/target{targetDistance:F1}/reachable={reachable}";
            _stuckRecoverySearchFound = true;
        }

        /// <summary>
        /// Uses the stuck-recovery path object, which the warp candidate reads for path length
        /// after a success.
        /// </summary>
        private bool TryCalculateStuckRecoveryPath(Vector3 destination)
        {
            if (agent == null || !agent.enabled || !agent.isOnNavMesh)
            {
                return false;
            }

            try
            {
                return agent.CalculatePath(destination, _stuckRecoverySearchPath)
                    && _stuckRecoverySearchPath.status == NavMeshPathStatus.PathComplete;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps one result per frame: later calls in the same frame return the first result even
        /// if they pass a different target.
        /// </summary>
        private bool TryFindAINodeRecoveryPosition(PlayerControllerB target, out Vector3 position, out string mode)
        {
            if (_aiNodeRecoveryLatchFrame == Time.frameCount)
            {
                position = _aiNodeRecoveryLatchResult ? _aiNodeRecoveryLatchPosition : transform.position;
                mode = _aiNodeRecoveryLatchMode;
                return _aiNodeRecoveryLatchResult;
            }

            bool result = FindAINodeRecoveryPosition(target, out position, out mode);
            _aiNodeRecoveryLatchFrame = Time.frameCount;
            _aiNodeRecoveryLatchResult = result;
            _aiNodeRecoveryLatchPosition = position;
            _aiNodeRecoveryLatchMode = mode;
            return result;
        }

        /// <summary>
        /// Scans every node in one synchronous pass with no time budget, using the same cost
        /// formula as the warp candidates. Without an agent on the NavMesh, every node is scored as
        /// unreachable.
        /// </summary>
        private bool FindAINodeRecoveryPosition(PlayerControllerB target, out Vector3 position, out string mode)
        {
            position = transform.position;
            mode = "none";

            GameObject[] nodes = GetNavigationNodesForTarget(target);
            if (nodes == null || nodes.Length == 0)
            {
                return false;
            }

            bool hasAgent = agent != null && agent.enabled && agent.isOnNavMesh;
            float bestCost = float.PositiveInfinity;
            bool found = false;
            for (int i = 0; i < nodes.Length; i++)
            {
                GameObject node = nodes[i];
                if (node == null)
                {
                    continue;
                }
                if (!NavMesh.SamplePosition(node.transform.position, out var hit, NavigationNodeRouteSampleDistance, NavMesh.AllAreas))
                {
                    continue;
                }

                float selfDistance = PlanarDistance(transform.position, hit.position);
                float targetDistance = target != null ? PlanarDistance(hit.position, target.transform.position) : 0f;
                float heightPenalty = Mathf.Abs(hit.position.y - transform.position.y) * 0.45f;

                float pathBonus = 0f;
                bool reachable = false;
                // The path bonus and reachable discount apply only when the agent is usable and a
                // path is found.
                if (hasAgent && TryCalculateCompletePath(hit.position, out var path))
                {
                    reachable = true;
                    pathBonus = EstimatePathLength(path) * 0.22f;
                }
                float cost = selfDistance + targetDistance * 0.35f + heightPenalty + pathBonus + (reachable ? -8f : 18f);
                if (cost >= bestCost)
                {
                    continue;
                }

                bestCost = cost;
                position = hit.position;
                mode = $"node#{i}/self{selfDistance:F1}/target{targetDistance:F1}/reachable={reachable}";
                found = true;
            }

            // False when every node is null or fails to sample; position then stays at the enemy's
            // current position.
            return found;
        }

    }
}
