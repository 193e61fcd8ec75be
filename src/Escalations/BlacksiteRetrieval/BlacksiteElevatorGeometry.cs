/*
 * Models an elevator cabin as a flat frame aligned to its door, built from world-space bounds, and
 * derives floor-level points for soldiers who board and ride. Build picks the cabin axis facing
 * the door anchor as DoorNormal and measures half-depth and half-width along that axis and its
 * perpendicular. DepthOf and LateralOf project world points into this frame. The slot, landing,
 * staging and boarding helpers turn frame coordinates back into world points at a floor height the
 * caller supplies. A default instance has HasValue false and all-zero fields.
 */
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal readonly struct BlacksiteElevatorGeometry
    {
        internal const float CapsuleRadius = 0.32f;
        internal const float SlotInset = 0.42f;
        internal const float SlotSeparation = 0.9f;
        internal const float BoardCommitDistance = 2.4f;
        internal const float StagingDistance = 2.4f;
        internal const float LandingStandoff = 0.65f;

        /// <summary>
        /// Bounds taller than this fail BoundsAreCabinShaped, for example when they also cover
        /// shaft geometry.
        /// </summary>
        internal const float MaxCabinHeightMetres = 3.92f;

        /// <summary>
        /// False only on default(BlacksiteElevatorGeometry); every Build result sets it true.
        /// </summary>
        private readonly bool _hasValue;
        private readonly Vector3 _center;
        private readonly Vector3 _doorNormal;
        private readonly Vector3 _doorTangent;
        private readonly float _halfDepth;
        private readonly float _halfWidth;
        private readonly float _floorY;
        private readonly float _cabinHeight;
        private readonly float _usableHalfWidth;

        internal bool HasValue => _hasValue;
        internal Vector3 Center => _center;
        internal Vector3 DoorNormal => _doorNormal;
        internal Vector3 DoorTangent => _doorTangent;
        internal float HalfDepth => _halfDepth;
        internal float HalfWidth => _halfWidth;
        internal float FloorY => _floorY;
        internal float CabinHeight => _cabinHeight;

        internal bool BoundsAreCabinShaped => CabinHeight <= MaxCabinHeightMetres;

        private BlacksiteElevatorGeometry(
            Vector3 center,
            Vector3 doorNormal,
            Vector3 doorTangent,
            float halfDepth,
            float halfWidth,
            float floorY,
            float cabinHeight,
            float usableHalfWidth)
        {
            _hasValue = true;
            _center = center;
            _doorNormal = doorNormal;
            _doorTangent = doorTangent;
            _halfDepth = halfDepth;
            _halfWidth = halfWidth;
            _floorY = floorY;
            _cabinHeight = cabinHeight;
            _usableHalfWidth = usableHalfWidth;
        }

        internal static BlacksiteElevatorGeometry Build(
            Bounds cabin,
            Vector3 cabinRight,
            Vector3 cabinForward,
            Vector3 doorAnchor)
        {
            // Flatten drops the vertical part and falls back to a world axis when the given axis
            // is nearly vertical.
            var right = Flatten(cabinRight, Vector3.right);
            var forward = Flatten(cabinForward, Vector3.forward);
            var center = cabin.center;
            var outward = doorAnchor - center;
            outward.y = 0f;
            var doorNormal = forward;
            // When the door anchor sits horizontally on the cabin centre, no side can be scored,
            // so forward is kept.
            if (outward.sqrMagnitude > 0.0001f)
            {
                var best = float.NegativeInfinity;
                for (int i = 0; i < 4; i++)
                {
                    // Keeps the cabin direction with the largest dot product against the outward
                    // vector. For outward (0,0,-3) with forward (0,0,1), -forward scores 3 and
                    // wins. Because the comparison is strict, a tie keeps the earlier candidate.
                    var candidate = i switch { 0 => forward, 1 => -forward, 2 => right, _ => -right };
                    var score = Vector3.Dot(candidate, outward);
                    if (score > best)
                    {
                        best = score;
                        doorNormal = candidate;
                    }
                }
            }

            // Cross(up, n) is horizontal and perpendicular to n; for n = (0,0,1) it gives (1,0,0).
            var doorTangent = Vector3.Cross(Vector3.up, doorNormal);
            doorTangent = Flatten(doorTangent, Vector3.right);
            var extents = cabin.extents;
            // Projects the axis-aligned extents onto the chosen axes. A cardinal normal picks the
            // matching extent exactly, while a diagonal one yields a weighted sum.
            var halfDepth = Mathf.Abs(doorNormal.x) * extents.x
                            + Mathf.Abs(doorNormal.z) * extents.z;
            var halfWidth = Mathf.Abs(doorTangent.x) * extents.x
                            + Mathf.Abs(doorTangent.z) * extents.z;
            // The half-width left after the wall inset, floored at zero for narrow cabins.
            var usableHalfWidth = Mathf.Max(0f, halfWidth - SlotInset);
            return new BlacksiteElevatorGeometry(
                            center,
                            doorNormal,
                            doorTangent,
                            halfDepth,
                            halfWidth,
                            cabin.min.y,
                            cabin.size.y,
                            usableHalfWidth);
        }

        private static Vector3 Flatten(Vector3 axis, Vector3 fallback)
        {
            axis.y = 0f;
            return axis.sqrMagnitude > 0.0001f ? axis.normalized : fallback;
        }

        internal float DepthOf(Vector3 point)
        {
            return Vector3.Dot(point - Center, DoorNormal);
        }

        internal float LateralOf(Vector3 point)
        {
            return Vector3.Dot(point - Center, DoorTangent);
        }

        internal Vector3 DoorwayWaypoint(float floorY)
        {
            return Anchor(floorY) + DoorNormal * HalfDepth;
        }

        /// <summary>
        /// Number of ride slots. For HalfDepth 1.2 and HalfWidth 1.5, the slot counts are
        /// floor(2·0.78/0.9)+1 = 2 and floor(2·1.08/0.9)+1 = 3, so capacity is 6.
        /// </summary>
        internal int Capacity => SlotsAlong(HalfDepth) * SlotsAlong(HalfWidth);

        internal Vector3 RideSlot(int index, float floorY)
        {
            var lateralCount = SlotsAlong(HalfWidth);
            var depthCount = SlotsAlong(HalfDepth);
            // An out-of-range index is clamped to the first or last slot, so extra riders share
            // it. Slots are row-major around the centre: in the 2×3 grid, index 4 is depth row 1
            // and lateral column 1, giving +0.45 m deep and 0 m lateral.
            index = Mathf.Clamp(index, 0, depthCount * lateralCount - 1);
            return Anchor(floorY)
                   + DoorNormal * ((index / lateralCount - (depthCount - 1) * 0.5f) * SlotSeparation)
                   + DoorTangent * ((index % lateralCount - (lateralCount - 1) * 0.5f) * SlotSeparation);
        }

        private static int SlotsAlong(float half)
        {
            // Always at least one slot, even when half ≤ SlotInset.
            return Mathf.FloorToInt(2f * Mathf.Max(0f, half - SlotInset) / SlotSeparation) + 1;
        }

        internal Vector3 BoardingTarget(Vector3 position, Vector3 ride, float floorY)
        {
            // A rider outside the usable width is sent to the landing first to line up with the
            // door.
            if (Mathf.Abs(LateralOf(position)) > _usableHalfWidth)
            {
                return LandingPosition(floorY);
            }

            // A rider within the landing standoff in depth (or already inside, where depth is
            // negative) and within 1.2 m of the floor goes to its ride slot. Anyone else goes to
            // the doorway first.
            return DepthOf(position) <= HalfDepth + LandingStandoff
                   && Mathf.Abs(position.y - floorY) < 1.2f
                ? ride
                : DoorwayWaypoint(floorY);
        }

        internal Vector3 LandingPosition(float floorY)
        {
            return Anchor(floorY) + DoorNormal * (HalfDepth + LandingStandoff);
        }

        internal Vector3 StagingPosition(float floorY)
        {
            return Anchor(floorY) + DoorNormal * (HalfDepth + StagingDistance);
        }

        internal Vector3 ClampToLanding(Vector3 sampled, float floorY)
        {
            // Clamps a sampled point into the band between the landing and staging distances, and
            // within the usable width.
            return Anchor(floorY)
                   + DoorNormal * Mathf.Clamp(DepthOf(sampled), HalfDepth + LandingStandoff, HalfDepth + StagingDistance)
                   + DoorTangent * Mathf.Clamp(LateralOf(sampled), -_usableHalfWidth, _usableHalfWidth);
        }

        private Vector3 Anchor(float floorY)
        {
            // Uses the caller's floorY rather than the stored FloorY, so one cabin frame can serve
            // any landing height.
            return new Vector3(Center.x, floorY, Center.z);
        }
    }
}
