/*
 * Keeps a round-long list of claimed oriented boxes for fixtures and obstacles, and answers
 * whether a new pose would overlap any of them. ToBox turns a request's footprint and pose into a
 * box, and FindConflict tests that box against every stored claim with a separating-axis test. The
 * reserve methods add a claim only when no overlap is found, and drop any earlier claim under the
 * same label first. Handles carry a claim's numeric id and release it, while groups bundle handles
 * so several claims are granted and released together. Clear empties the list between rounds while
 * ids keep rising.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement
{
    /// <summary>
    /// One volume to claim: a footprint standing at a pose, under a label and the source that asks.
    /// </summary>
    internal readonly struct FixtureReservationRequest
    {
        /// <summary>
        /// The key for replacement: a claim under an existing label replaces that label's earlier
        /// claim, and same-label claims never conflict.
        /// </summary>
        internal readonly string Label;
        internal readonly string Source;
        internal readonly FixtureFootprint Footprint;
        internal readonly Vector3 Position;
        internal readonly Quaternion Rotation;

        internal FixtureReservationRequest(string label, string source, FixtureFootprint footprint, Vector3 position, Quaternion rotation)
        {
            Label = label;
            Source = source;
            Footprint = footprint;
            Position = position;
            Rotation = rotation;
        }
    }

    /// <summary>
    /// A granted claim; default (id 0) is no claim.
    /// </summary>
    internal readonly struct FixtureReservationHandle
    {
        /// <summary>
        /// Ids come from _nextId, which starts at 1, so the default handle's 0 never names a claim.
        /// </summary>
        internal readonly int Id;

        internal FixtureReservationHandle(int id)
        {
            Id = id;
        }

        internal bool IsValid => Id != 0;
    }

    /// <summary>
    /// Claims granted together; they are released together.
    /// </summary>
    internal readonly struct FixtureReservationGroup
    {
        private readonly FixtureReservationHandle[] _handles;

        internal FixtureReservationGroup(FixtureReservationHandle[] handles)
        {
            _handles = handles;
        }

        /// <summary>
        /// A default group has no array, so Count is 0 and IsValid is false.
        /// </summary>
        internal int Count => _handles != null ? _handles.Length : 0;
        internal bool IsValid => Count > 0;
        internal FixtureReservationHandle this[int index] => _handles[index];
    }

    /// <summary>
    /// The existing claim a request ran into.
    /// </summary>
    internal readonly struct FixtureReservationConflict
    {
        internal readonly string ExistingLabel;
        internal readonly string ExistingSource;
        internal readonly string RequestedLabel;
        /// <summary>
        /// Metres between the existing claim and the request. Against a stored claim it is measured
        /// between volume centres; between two requests of one group it is measured between pivot
        /// positions.
        /// </summary>
        internal readonly float CenterDistance;

        internal FixtureReservationConflict(string existingLabel, string existingSource, string requestedLabel, float centerDistance)
        {
            ExistingLabel = existingLabel;
            ExistingSource = existingSource;
            RequestedLabel = requestedLabel;
            CenterDistance = centerDistance;
        }

        internal string ToDiagnosticString()
        {
            // A default conflict has a null ExistingLabel and prints "no-conflict".
            return string.IsNullOrEmpty(ExistingLabel)
                ? "no-conflict"
                : $"'{RequestedLabel}' overlaps '{ExistingLabel}' (source {ExistingSource}, {CenterDistance:0.00}m apart)";
        }
    }

    /// <summary>
    /// Round-scoped registry of the volumes that placed fixtures and known obstacles occupy, so
    /// no two fixtures are placed into one another. Volumes are oriented boxes; a label holds at
    /// most one claim, and claiming a label again first drops its previous claim.
    /// </summary>
    internal static class FixtureReservationRegistry
    {
        private sealed class Reservation
        {
            internal int Id;
            internal string Label;
            internal string Source;
            /// <summary>
            /// Obstacles block new claims like any other claim but are skipped by
            /// GetNearestReservationCenterDistance.
            /// </summary>
            internal bool IsObstacle;
            /// <summary>
            /// The centre of the claimed box, not the fixture pivot; Add copies it from ToBox.
            /// </summary>
            internal Vector3 Center;
            internal Quaternion Rotation;
            internal Vector3 HalfExtents;
        }

        private static readonly List<Reservation> Reservations = new List<Reservation>();
        /// <summary>
        /// Not reset by Clear, so ids stay unique across rounds.
        /// </summary>
        private static int _nextId = 1;

        internal static bool TryReserve(
            string label,
            string source,
            FixtureFootprint footprint,
            Vector3 position,
            Quaternion rotation,
            out FixtureReservationHandle handle,
            out FixtureReservationConflict conflict)
        {
            return TryReserve(label, source, footprint, position, rotation, false, out handle, out conflict);
        }

        /// <summary>
        /// Claims the volume of an obstacle already standing in the facility. Obstacles block
        /// fixtures but are not counted as fixtures for spacing.
        /// </summary>
        internal static bool TryReserveObstacle(
            string label,
            string source,
            FixtureFootprint footprint,
            Vector3 position,
            Quaternion rotation,
            out FixtureReservationHandle handle,
            out FixtureReservationConflict conflict)
        {
            return TryReserve(label, source, footprint, position, rotation, true, out handle, out conflict);
        }

        /// <summary>
        /// All or nothing: either every request is claimed, or none is and conflict names the
        /// first clash.
        /// </summary>
        internal static bool TryReserveGroup(
            IReadOnlyList<FixtureReservationRequest> requests,
            out FixtureReservationGroup group,
            out FixtureReservationConflict conflict)
        {
            group = default;
            if (requests == null || requests.Count == 0)
            {
                // An empty or null group is refused with a marker conflict, so callers always
                // receive a printable reason.
                conflict = new FixtureReservationConflict("<empty-group>", string.Empty, string.Empty, 0f);
                return false;
            }

            // Every request is checked before anything is added, which is what makes the group all
            // or nothing.
            if (TryGetConflict(requests, out _, out conflict))
            {
                return false;
            }

            var handles = new FixtureReservationHandle[requests.Count];
            for (int i = 0; i < requests.Count; i++)
            {
                FixtureReservationRequest request = requests[i];
                // Dropping the label's old claim before adding matches single reservations; group
                // claims are never marked as obstacles.
                Release(request.Label);
                handles[i] = Add(request.Label, request.Source, request.Footprint, request.Position, request.Rotation, false);
            }

            group = new FixtureReservationGroup(handles);
            return true;
        }

        internal static bool TryGetConflict(
            FixtureFootprint footprint,
            Vector3 position,
            Quaternion rotation,
            out FixtureReservationConflict conflict)
        {
            // A null label makes this a probe: no stored claim is skipped, and a conflict names
            // the request "<probe>".
            return FindConflict(null, footprint, position, rotation, out conflict);
        }

        /// <summary>
        /// Checks the requests against existing claims and against each other, without claiming.
        /// </summary>
        internal static bool TryGetConflict(
            IReadOnlyList<FixtureReservationRequest> requests,
            out int conflictIndex,
            out FixtureReservationConflict conflict)
        {
            conflictIndex = -1;
            conflict = default;
            if (requests == null)
            {
                return false;
            }

            for (int i = 0; i < requests.Count; i++)
            {
                FixtureReservationRequest request = requests[i];
                // Each request is first tested against stored claims, then against the earlier
                // requests in the list; conflictIndex names the later request of a clashing pair.
                if (FindConflict(request.Label, request.Footprint, request.Position, request.Rotation, out conflict))
                {
                    conflictIndex = i;
                    return true;
                }

                for (int k = 0; k < i; k++)
                {
                    FixtureReservationRequest earlier = requests[k];
                    if (Overlaps(
                            ToBox(request.Footprint, request.Position, request.Rotation),
                            ToBox(earlier.Footprint, earlier.Position, earlier.Rotation)))
                    {
                        conflictIndex = i;
                        conflict = new FixtureReservationConflict(
                            earlier.Label, earlier.Source, request.Label, Vector3.Distance(request.Position, earlier.Position));
                        return true;
                    }
                }
            }

            return false;
        }

        internal static bool Release(FixtureReservationHandle handle)
        {
            if (!handle.IsValid)
            {
                return false;
            }

            return Reservations.RemoveAll(r => r.Id == handle.Id) > 0;
        }

        internal static bool Release(string label)
        {
            // Claims stored with a null or empty label are kept under an empty label, which this
            // method never matches; only their handle or Clear removes them.
            return !string.IsNullOrEmpty(label) && Reservations.RemoveAll(r => r.Label == label) > 0;
        }

        /// <summary>
        /// Drops every claim as the round's contract state is reset. Ids keep counting, so a handle
        /// kept from an earlier round releases nothing.
        /// </summary>
        internal static void Clear()
        {
            Reservations.Clear();
        }

        internal static bool Release(FixtureReservationGroup group)
        {
            bool any = false;
            for (int i = 0; i < group.Count; i++)
            {
                // Releases every handle even after one fails; the result is true if at least one
                // claim was removed.
                any |= Release(group[i]);
            }

            return any;
        }

        /// <summary>
        /// Horizontal distance from the point to the nearest fixture claim centre; -1 when no
        /// fixture is claimed.
        /// </summary>
        internal static float GetNearestReservationCenterDistance(Vector3 position)
        {
            float best = -1f;
            for (int i = 0; i < Reservations.Count; i++)
            {
                Reservation reservation = Reservations[i];
                if (reservation.IsObstacle)
                {
                    continue;
                }

                // Height is ignored. Example: a claim centred at (3,1,4) and a point at (0,0,0)
                // give 5.
                Vector3 delta = reservation.Center - position;
                delta.y = 0f;
                float distance = delta.magnitude;
                if (best < 0f || distance < best)
                {
                    best = distance;
                }
            }

            return best;
        }

        private static bool TryReserve(
            string label,
            string source,
            FixtureFootprint footprint,
            Vector3 position,
            Quaternion rotation,
            bool isObstacle,
            out FixtureReservationHandle handle,
            out FixtureReservationConflict conflict)
        {
            handle = default;
            // Conflicts are checked before the old claim is released, so a refused re-claim leaves
            // the label's previous claim in place.
            if (FindConflict(label, footprint, position, rotation, out conflict))
            {
                return false;
            }

            Release(label);
            handle = Add(label, source, footprint, position, rotation, isObstacle);
            return true;
        }

        private static FixtureReservationHandle Add(string label, string source, FixtureFootprint footprint, Vector3 position, Quaternion rotation, bool isObstacle)
        {
            // Only the resulting box is stored, not the footprint, so later tests need no
            // footprint.
            Box box = ToBox(footprint, position, rotation);
            var reservation = new Reservation
            {
                Id = _nextId++,
                Label = label ?? string.Empty,
                Source = source ?? string.Empty,
                IsObstacle = isObstacle,
                Center = box.Center,
                Rotation = box.Rotation,
                HalfExtents = box.HalfExtents
            };
            Reservations.Add(reservation);
            return new FixtureReservationHandle(reservation.Id);
        }

        /// <summary>
        /// A claim under the same label never conflicts, since claiming the label again replaces it.
        /// </summary>
        private static bool FindConflict(string label, FixtureFootprint footprint, Vector3 position, Quaternion rotation, out FixtureReservationConflict conflict)
        {
            Box box = ToBox(footprint, position, rotation);
            for (int i = 0; i < Reservations.Count; i++)
            {
                Reservation existing = Reservations[i];
                // Only a non-null label skips same-label claims; a probe tests against every
                // claim.
                if (label != null && existing.Label == label)
                {
                    continue;
                }

                // Returns on the first overlap in list order, so conflict names the oldest
                // overlapping claim still held.
                if (Overlaps(box, new Box(existing.Center, existing.Rotation, existing.HalfExtents)))
                {
                    conflict = new FixtureReservationConflict(
                        existing.Label, existing.Source, label ?? "<probe>", Vector3.Distance(existing.Center, box.Center));
                    return true;
                }
            }

            conflict = default;
            return false;
        }

        private readonly struct Box
        {
            internal readonly Vector3 Center;
            internal readonly Quaternion Rotation;
            internal readonly Vector3 HalfExtents;

            internal Box(Vector3 center, Quaternion rotation, Vector3 halfExtents)
            {
                Center = center;
                Rotation = rotation;
                HalfExtents = halfExtents;
            }
        }

        private static Box ToBox(FixtureFootprint footprint, Vector3 position, Quaternion rotation)
        {
            // Only Size, Up and VerticalOffset shape the box; BackPlaneOffset and the two
            // clearances do not enlarge it. Example: a Mainframe footprint at the origin with
            // identity rotation gives centre (0,1.3,0) and half extents (1.2,1.3,0.6).
            Vector3 size = footprint.Size;
            return new Box(
                footprint.VolumeCenter(position, rotation),
                rotation,
                new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)) * 0.5f);
        }

        /// <summary>
        /// Separating-axis test of two oriented boxes; boxes that only touch do not overlap.
        /// </summary>
        private static bool Overlaps(Box a, Box b)
        {
            // Each box's local axes come from its rotation; the test covers the 15 candidate axes:
            // three face axes per box and nine pairwise cross products.
            Vector3[] axesA = { a.Rotation * Vector3.right, a.Rotation * Vector3.up, a.Rotation * Vector3.forward };
            Vector3[] axesB = { b.Rotation * Vector3.right, b.Rotation * Vector3.up, b.Rotation * Vector3.forward };
            Vector3 offset = b.Center - a.Center;
            for (int i = 0; i < 3; i++)
            {
                if (Separated(axesA[i], a, axesA, b, axesB, offset) || Separated(axesB[i], a, axesA, b, axesB, offset))
                {
                    return false;
                }

                for (int k = 0; k < 3; k++)
                {
                    Vector3 cross = Vector3.Cross(axesA[i], axesB[k]);
                    // Near-parallel axis pairs give a cross product close to zero, which cannot be
                    // normalised reliably. Such pairs are skipped, and the face axes already cover
                    // those directions.
                    if (cross.sqrMagnitude > 1e-8f && Separated(cross.normalized, a, axesA, b, axesB, offset))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private static bool Separated(Vector3 axis, Box a, Vector3[] axesA, Box b, Vector3[] axesB, Vector3 offset)
        {
            // ra and rb are each box's half-length projected onto the axis; the boxes are apart
            // along it when the projected centre gap reaches their sum.
            float ra = a.HalfExtents.x * Mathf.Abs(Vector3.Dot(axesA[0], axis))
                + a.HalfExtents.y * Mathf.Abs(Vector3.Dot(axesA[1], axis))
                + a.HalfExtents.z * Mathf.Abs(Vector3.Dot(axesA[2], axis));
            float rb = b.HalfExtents.x * Mathf.Abs(Vector3.Dot(axesB[0], axis))
                + b.HalfExtents.y * Mathf.Abs(Vector3.Dot(axesB[1], axis))
                + b.HalfExtents.z * Mathf.Abs(Vector3.Dot(axesB[2], axis));
            // The >= makes touching count as separated. Example: two axis-aligned boxes with half
            // extent 1 on x whose centres are 2 apart give 2 >= 1 + 1, so they do not overlap.
            return Mathf.Abs(Vector3.Dot(offset, axis)) >= ra + rb;
        }
    }
}
