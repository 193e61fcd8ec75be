/*
 * Builds the approach anchors for a selected interior tile. Each anchor holds a standing position,
 * two sample points, a facing rotation, a capsule width and a walk-ahead distance. Anchors come
 * first from the tile's connected doorways. Only when none of those are usable does it fall back
 * to four points just outside the tile bounds. Every point is snapped to the nav mesh within 3.25
 * units, or left at a fallback point when no mesh is close. A candidate within 1.2 units of an
 * anchor already kept is dropped, so earlier doorways or directions win.
 */
using System.Collections.Generic;
using System.Linq;
using DunGen;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;

namespace TelviVia.Facility.Interior
{
    internal static class InteriorApproachDetector
    {
        /// <summary>
        /// Returns an empty list when the selection has no tile. The order of the result follows
        /// the doorway index, or the direction order for bounds anchors. When emitLog is false,
        /// nothing is written.
        /// </summary>
        internal static List<InteriorApproachAnchor> FindApproaches(InteriorTileSelection selection, bool emitLog = true)
        {
            var anchors = new List<InteriorApproachAnchor>();
            if (selection.Tile == null) {
                return anchors;
            }

            AddDoorwayAnchors(selection, anchors);
            // Count stays zero only when no doorway passed the null checks, because the first
            // candidate can never be rejected as a duplicate.
            if (anchors.Count == 0) {
                AddBoundsFallbackAnchors(selection, anchors);
            }

            if (emitLog) {
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts] Interior injection found {anchors.Count} approach anchor(s) for '{selection.TileName}': {string.Join(" | ", anchors.Select(FormatAnchor))}.");
            }

            return anchors;
        }

        private static void AddDoorwayAnchors(
            InteriorTileSelection selection,
            List<InteriorApproachAnchor> anchors)
        {
            if (selection.Tile?.UsedDoorways == null) {
                return;
            }

            for (var i = 0; i < selection.Tile.UsedDoorways.Count; i++) {
                var doorway = selection.Tile.UsedDoorways[i];
                // Both ends of the connection must exist, because the direction is measured from
                // the remote door to the local one.
                if (doorway == null || doorway.transform == null || doorway.ConnectedDoorway == null || doorway.ConnectedDoorway.transform == null) {
                    continue;
                }

                var localDoorPosition = InteriorAnchorService.ResolveFloorPosition(doorway.transform.position);
                var remoteDoorPosition = InteriorAnchorService.ResolveFloorPosition(
                    doorway.ConnectedDoorway.transform.position);
                // The horizontal direction falls through a chain whenever the vector is shorter
                // than about 0.03 units (squared length under 0.001): local door minus remote
                // door, then tile floor minus remote door, then the doorway's forward, then world
                // forward. Example: local (10,0,5) and remote (10,0,3) give (0,0,2), which
                // normalizes to (0,0,1).
                var inward = localDoorPosition - remoteDoorPosition;
                inward.y = 0f;
                if (inward.sqrMagnitude < 0.001f) {
                    inward = selection.FloorPosition - remoteDoorPosition;
                }
                inward.y = 0f;
                if (inward.sqrMagnitude < 0.001f) {
                    inward = doorway.transform.forward;
                }
                inward.y = 0f;
                if (inward.sqrMagnitude < 0.001f) {
                    inward = Vector3.forward;
                }
                inward.Normalize();

                // Each sample sits 0.6 units along the direction: local plus 0.6 gives (10,0,5.6),
                // and remote minus 0.6 gives (10,0,2.4). Each sample falls back to its own
                // unsnapped point.
                var outwardSample = SampleNavMeshOrFallback(localDoorPosition + inward * 0.6f, localDoorPosition + inward * 0.6f);
                var inwardSample = SampleNavMeshOrFallback(remoteDoorPosition - inward * 0.6f, remoteDoorPosition - inward * 0.6f);
                // Facing points from inwardSample to outwardSample, (0,0,3.2) in the example. If
                // that vector vanishes, it points toward the tile floor instead. If it still
                // vanishes, the selection's own rotation is used.
                var facing = outwardSample - inwardSample;
                facing.y = 0f;
                if (facing.sqrMagnitude < 0.001f) {
                    facing = selection.FloorPosition - inwardSample;
                }
                facing.y = 0f;
                var rotation = facing.sqrMagnitude > 0.001f
                    ? Quaternion.LookRotation(facing.normalized, Vector3.up)
                    : selection.Rotation;

                // The midpoint of the two samples, (10,0,4) in the example, is snapped to the nav
                // mesh. It falls back to the local door's floor point.
                var position = SampleNavMeshOrFallback((outwardSample + inwardSample) * 0.5f, localDoorPosition);
                const float capsuleWidth = 2.8f;
                const float walkAheadDistance = 3.4f;

                TryAddDistinctAnchor(anchors, new InteriorApproachAnchor(
                    position,
                    outwardSample,
                    inwardSample,
                    rotation,
                    capsuleWidth,
                    walkAheadDistance,
                    $"doorway:{i}"));
            }
        }

        /// <summary>
        /// Used when no doorway anchor exists. It probes the four horizontal axis directions, each
        /// from a point 0.8 units beyond the corresponding face of the bounds.
        /// </summary>
        private static void AddBoundsFallbackAnchors(
            InteriorTileSelection selection,
            List<InteriorApproachAnchor> anchors)
        {
            var bounds = selection.Bounds;
            var floor = selection.FloorPosition;
            var candidateDirections = new[]
            {
                Vector3.forward,
                Vector3.back,
                Vector3.right,
                Vector3.left
            };

            for (var i = 0; i < candidateDirections.Length; i++) {
                var dir = candidateDirections[i];
                // Example: center (0,2,0), extents (5,2,3), direction right. Extents plus 0.8 give
                // (5.8,2,3.8); scaling by (1,0,0) keeps 5.8, so the point is (5.8,2,0) before its
                // height is set to the floor.
                var edgeCenter = bounds.center + Vector3.Scale(bounds.extents + new Vector3(0.8f, 0f, 0.8f), dir);
                edgeCenter.y = floor.y;
                // The inner probe goes 1.1 units back toward the tile and falls back to the tile
                // floor. The outer probe goes 1.4 units further out and falls back to itself.
                var inward = SampleNavMeshOrFallback(edgeCenter - dir * 1.1f, floor);
                var outward = SampleNavMeshOrFallback(edgeCenter + dir * 1.4f, edgeCenter + dir * 1.4f);
                // Skips the direction when both probes land within 0.75 units of each other, for
                // example when both snap to the same mesh point. This also keeps LookRotation from
                // getting a near-zero vector.
                if (Vector3.Distance(inward, outward) < 0.75f) {
                    continue;
                }

                // Faces from the outer point toward the inner one, that is, into the tile.
                var rotation = Quaternion.LookRotation((inward - outward).normalized, Vector3.up);
                var position = SampleNavMeshOrFallback((inward + outward) * 0.5f, edgeCenter);
                const float capsuleWidth = 2.6f;
                const float walkAheadDistance = 3.4f;

                TryAddDistinctAnchor(anchors, new InteriorApproachAnchor(
                    position,
                    inward,
                    outward,
                    rotation,
                    capsuleWidth,
                    walkAheadDistance,
                    $"bounds:{i}"));
            }
        }

        /// <summary>
        /// Snaps to the nearest nav mesh point of any area within 3.25 units. Otherwise it returns
        /// the fallback unchanged, so the result may lie off the mesh.
        /// </summary>
        private static Vector3 SampleNavMeshOrFallback(Vector3 samplePosition, Vector3 fallback)
        {
            const float maxDistance = 3.25f;
            if (NavMesh.SamplePosition(samplePosition, out var hit, maxDistance, NavMesh.AllAreas)) {
                return hit.position;
            }

            return fallback;
        }

        /// <summary>
        /// Linear scan over the anchors kept so far. The candidate is discarded if its Position
        /// lies within 1.2 units of any of them, so the first anchor in an area is the one kept.
        /// </summary>
        private static void TryAddDistinctAnchor(
            List<InteriorApproachAnchor> anchors,
            InteriorApproachAnchor candidate)
        {
            for (var i = 0; i < anchors.Count; i++) {
                if (Vector3.Distance(anchors[i].Position, candidate.Position) < 1.2f) {
                    return;
                }
            }

            anchors.Add(candidate);
        }

        private static string FormatAnchor(InteriorApproachAnchor anchor)
        {
            return $"{anchor.Source}@{anchor.Position.x:0.0},{anchor.Position.y:0.0},{anchor.Position.z:0.0}";
        }
    }
}
