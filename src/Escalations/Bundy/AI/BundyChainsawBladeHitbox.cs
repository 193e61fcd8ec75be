/*
 * Builds a line segment that stands in for a chainsaw blade, taken from the world bounds of the
 * renderers under a root transform, and tests living players against it while an attack window is
 * open. BeginWindow opens the window with an end time and EndWindow closes it. While the window is
 * open, each TryResolveContact call samples the segment. It also tests the path of the blade's
 * center since the previous sample, so fast swings between samples can still connect. It reports
 * the nearest player and counts a hit only within radius plus padding. Diagnostic logs are gated
 * by category and rate-limited.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;

namespace TelviVia.Escalations.Bundy.AI
{
    public sealed class BundyChainsawBladeHitbox : MonoBehaviour
    {
        /// <summary>
        /// Added to padding to form the hit radius, which is floored at 0.01.
        /// </summary>
        public float radius = 0.24f;
        public float padding = 0.1f;
        /// <summary>
        /// Share of the blade's span cut from each end, clamped to 0–1; a span of 1.0 at 0.08
        /// leaves 0.08 to 0.92, a segment 0.84 long.
        /// </summary>
        public float segmentTrimFraction = 0.08f;
        public BundyAIBase owner;
        public Transform bladeRoot;

        private bool _active;
        /// <summary>
        /// -1 while no window is open.
        /// </summary>
        private int _attackIndex = -1;
        private float _windowEndAt;
        /// <summary>
        /// Blade center from the previous sample; it forms the start of the swept segment tested
        /// against players.
        /// </summary>
        private Vector3 _lastCenter;
        private bool _hasLastCenter;
        /// <summary>
        /// Next time a sample log may be written, keeping sample logs at least 0.25 s apart.
        /// </summary>
        private float _nextLogAt;
        private float _nextMissingGeometryLogAt;
        /// <summary>
        /// Cached on the first lookup that finds any renderers; an empty result is looked up again
        /// on the next call.
        /// </summary>
        private Renderer[] _renderers;

        /// <summary>
        /// The end time is inclusive, matching the check in TryResolveContact.
        /// </summary>
        public bool IsWindowActive => _active && Time.time <= _windowEndAt;

        public void Configure(BundyAIBase ai, Transform root)
        {
            owner = ai;
            // With no root given, the hitbox's own transform serves as the blade root.
            bladeRoot = root != null ? root : transform;
        }

        public void BeginWindow(int attackIndex, float windowEndAt)
        {
            _active = true;
            _attackIndex = attackIndex;
            _windowEndAt = windowEndAt;
            // Clearing this stops the first sample of a new window from sweeping back to where the
            // blade was in the last window.
            _hasLastCenter = false;
            BundyAIBase.InvalidateAttackContactColliderCache();
            Log($"window active attackIndex={attackIndex}, endAt={windowEndAt:F2}");
        }

        public void EndWindow(string reason)
        {
            // Logs only when a window was actually open, so repeated calls stay quiet.
            if (_active)
                Log("window ended; reason=" + reason);
            _active = false;
            _attackIndex = -1;
            _windowEndAt = 0f;
            _hasLastCenter = false;
        }

        /// <summary>
        /// Returns true whenever the blade geometry could be sampled, even with no hit; distance
        /// and hitPoint then describe the nearest living, active player, and distance stays
        /// infinite if there is none.
        /// </summary>
        public bool TryResolveContact(PlayerControllerB[] players, out PlayerControllerB hit, out Vector3 hitPoint, out float distance, out Bounds bladeBounds, out Vector3 bladeStart, out Vector3 bladeEnd)
        {
            hit = null;
            hitPoint = Vector3.zero;
            distance = float.PositiveInfinity;
            bladeBounds = default;
            bladeStart = Vector3.zero;
            bladeEnd = Vector3.zero;
            if (!_active || Time.time > _windowEndAt || players == null || bladeRoot == null)
                return false;

            if (!TryGetBladeSegment(out bladeStart, out bladeEnd, out bladeBounds))
                return false;

            Vector3 current = (bladeStart + bladeEnd) * 0.5f;
            // On the first sample after BeginWindow, previous equals current, so the sweep
            // collapses to a point.
            Vector3 previous = _hasLastCenter ? _lastCenter : current;
            _lastCenter = current;
            _hasLastCenter = true;

            float hitRadius = Mathf.Max(0.01f, radius + padding);
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB candidate = players[i];
                if (candidate == null || candidate.isPlayerDead || !candidate.gameObject.activeInHierarchy)
                    continue;

                // Targets a point 0.9 units above the player's transform position, not the feet.
                Vector3 targetPoint = candidate.transform.position + Vector3.up * 0.9f;
                Vector3 currentClosest = ClosestPointOnSegment(bladeStart, bladeEnd, targetPoint);
                Vector3 previousClosest = ClosestPointOnSegment(previous, current, targetPoint);
                float currentDistance = DistanceToPlayerCollision(candidate, currentClosest);
                float previousDistance = DistanceToPlayerCollision(candidate, previousClosest);
                // Takes the closer of the blade test and the sweep test, together with the point
                // that produced it.
                float candidateDistance = Mathf.Min(currentDistance, previousDistance);
                Vector3 candidatePoint = currentDistance <= previousDistance ? currentClosest : previousClosest;
                if (candidateDistance < distance)
                {
                    distance = candidateDistance;
                    hitPoint = candidatePoint;
                    // Candidates are ranked by distance, so hit ends as the nearest player, and
                    // only when that player is within hitRadius; otherwise it is null.
                    hit = candidateDistance <= hitRadius ? candidate : null;
                }
            }

            if (BundyLogGate.Allows(BundyLogCategory.Combat, 2) && Time.time >= _nextLogAt)
            {
                _nextLogAt = Time.time + 0.25f;
                string hitName = hit != null ? hit.playerUsername : "<none>";
                Log($"sample attackIndex={_attackIndex}, hit={hitName}, dist={distance:F2}, " +
                    $"start={Format(bladeStart)}, end={Format(bladeEnd)}, radius={hitRadius:F2}, boundsSize={Format(bladeBounds.size)}");
            }
            return true;
        }

        /// <summary>
        /// Projects the corners of each usable renderer's world bounds onto the root's right, up
        /// and forward axes. It chooses the axis with the longest span, then runs the trimmed
        /// segment along it through the center of the combined bounds.
        /// </summary>
        internal bool TryGetBladeSegment(out Vector3 start, out Vector3 end, out Bounds bounds)
        {
            start = Vector3.zero;
            end = Vector3.zero;
            bounds = default;
            if (bladeRoot == null)
                return false;

            Renderer[] renderers = GetBladeRenderers();
            if (renderers == null || renderers.Length == 0)
            {
                LogMissingGeometry("no renderers under blade root");
                return false;
            }

            bool hasBounds = false;
            // A near-zero axis, as under zero scale, falls back to the matching world axis.
            Vector3 right = bladeRoot.right.sqrMagnitude > 0.001f ? bladeRoot.right.normalized : Vector3.right;
            Vector3 up = bladeRoot.up.sqrMagnitude > 0.001f ? bladeRoot.up.normalized : Vector3.up;
            Vector3 forward = bladeRoot.forward.sqrMagnitude > 0.001f ? bladeRoot.forward.normalized : Vector3.forward;

            float rightMin = float.PositiveInfinity;
            float rightMax = float.NegativeInfinity;
            float upMin = float.PositiveInfinity;
            float upMax = float.NegativeInfinity;
            float forwardMin = float.PositiveInfinity;
            float forwardMax = float.NegativeInfinity;

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    continue;

                Bounds candidate = renderer.bounds;
                if (!hasBounds)
                {
                    bounds = candidate;
                    hasBounds = true;
                }
                else
                {
                    bounds.Encapsulate(candidate);
                }

                AccumulateBoundsProjection(candidate, right, ref rightMin, ref rightMax);
                AccumulateBoundsProjection(candidate, up, ref upMin, ref upMax);
                AccumulateBoundsProjection(candidate, forward, ref forwardMin, ref forwardMax);
            }

            if (!hasBounds)
            {
                LogMissingGeometry("renderers unavailable or disabled");
                return false;
            }

            Vector3 axis = forward;
            float min = forwardMin;
            float max = forwardMax;
            float rightSpan = rightMax - rightMin;
            float upSpan = upMax - upMin;
            float forwardSpan = forwardMax - forwardMin;
            // Forward wins ties with the other axes, and right wins a tie with up; spans of right
            // 0.8, up 0.8 and forward 0.5 pick right.
            if (rightSpan > forwardSpan && rightSpan >= upSpan)
            {
                axis = right;
                min = rightMin;
                max = rightMax;
            }
            else if (upSpan > forwardSpan && upSpan > rightSpan)
            {
                axis = up;
                min = upMin;
                max = upMax;
            }

            // Center's position along the axis, so the span ends become offsets from the bounds
            // center.
            float axisCenter = Vector3.Dot(bounds.center, axis);
            float trimAmount = Mathf.Max(0f, max - min) * Mathf.Clamp01(segmentTrimFraction);
            float segmentMin = min + trimAmount;
            float segmentMax = max - trimAmount;
            // Happens only when the fraction is above 0.5; at 0.6 on a 1.0 span, min+0.6 exceeds
            // max-0.6, so the full span is kept.
            if (segmentMax < segmentMin)
            {
                segmentMin = min;
                segmentMax = max;
            }

            // The segment's position off the chosen axis comes from the combined bounds center.
            start = bounds.center + axis * (segmentMin - axisCenter);
            end = bounds.center + axis * (segmentMax - axisCenter);
            return true;
        }

        private Renderer[] GetBladeRenderers()
        {
            if (_renderers == null || _renderers.Length == 0)
            {
                // Includes renderers on inactive children, which TryGetBladeSegment skips per
                // call; particle renderers are left out so effects do not stretch the blade.
                _renderers = bladeRoot != null
                    ? Array.FindAll(bladeRoot.GetComponentsInChildren<Renderer>(true), renderer => !(renderer is ParticleSystemRenderer))
                    : null;
            }
            return _renderers;
        }

        /// <summary>
        /// Widens min and max by projecting all eight corners of the box onto the axis.
        /// </summary>
        private static void AccumulateBoundsProjection(Bounds bounds, Vector3 axis, ref float min, ref float max)
        {
            Vector3 center = bounds.center;
            Vector3 extents = bounds.extents;
            for (int x = -1; x <= 1; x += 2)
            {
                for (int y = -1; y <= 1; y += 2)
                {
                    for (int z = -1; z <= 1; z += 2)
                    {
                        Vector3 corner = center + Vector3.Scale(extents, new Vector3(x, y, z));
                        float projection = Vector3.Dot(corner, axis);
                        if (projection < min) min = projection;
                        if (projection > max) max = projection;
                    }
                }
            }
        }

        private void LogMissingGeometry(string reason)
        {
            // Missing-geometry logs are kept at least one second apart.
            if (!BundyLogGate.Allows(BundyLogCategory.Combat, 2) || Time.time < _nextMissingGeometryLogAt)
                return;
            _nextMissingGeometryLogAt = Time.time + 1f;
            Log("geometry unavailable: " + reason);
        }

        private static Vector3 ClosestPointOnSegment(Vector3 start, Vector3 end, Vector3 point)
        {
            Vector3 segment = end - start;
            float sqrLength = segment.sqrMagnitude;
            // A near-zero segment is treated as a single point, which also covers the first,
            // collapsed sweep.
            if (sqrLength <= 0.0001f)
                return end;

            // t is the projection of the point onto the segment, clamped so the result never
            // leaves the ends.
            float t = Mathf.Clamp01(Vector3.Dot(point - start, segment) / sqrLength);
            return start + segment * t;
        }

        private static float DistanceToPlayerCollision(PlayerControllerB player, Vector3 point)
        {
            return BundyAIBase.DistanceToPlayerCollision(player, point);
        }

        private static string Format(Vector3 value)
        {
            return $"({value.x:F2},{value.y:F2},{value.z:F2})";
        }

        private static void Log(string message)
        {
            if (BundyLogGate.Allows(BundyLogCategory.Combat, 2))
                Debug.Log("[BundyBladeHitbox] " + message);
        }
    }
}
