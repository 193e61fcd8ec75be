/*
 * Measures the ground under a cart's four corners and turns the heights into a GroundSample
 * carrying corner heights, averages, pitch, roll, grades and a downhill direction. A footprint is
 * resolved first, from child transforms whose names contain "wheel", then from the root's
 * collider, then from default extents. Each corner is probed by a downward ray. Corners with no
 * hit borrow a height from another corner or from the mean of those that did hit. All callers
 * share one static hit buffer and one footprint cache, and that cache remembers a single root at a
 * time; ResetSessionCaches clears both.
 */
using System;
using UnityEngine;

namespace TelviVia.Contracts.Payload;

internal static class PayloadCartGroundSampler
{
    internal const float DefaultWheelHalfLength = 0.65f;
    internal const float DefaultWheelHalfWidth = 0.36f;
    /// <summary>
    /// The probe starts 0.5 above each corner and travels 0.5 + 2.5 = 3.0 down, so it can find
    /// ground up to 0.5 above or 2.5 below the corner point.
    /// </summary>
    internal const float GroundProbeOriginHeight = 0.5f;
    internal const float GroundProbeDistance = 2.5f;
    /// <summary>
    /// This floor and MinTrackWidth keep the Atan2 and grade divisions away from zero. They match
    /// the smallest footprint FromLocalExtents can build: 2 × 0.175 = 0.35 by 2 × 0.125 = 0.25.
    /// </summary>
    private const float MinWheelBase = 0.35f;
    private const float MinTrackWidth = 0.25f;
    /// <summary>
    /// OR'ed into SurfaceMask so railings count as ground even when the round's mask leaves this
    /// layer out.
    /// </summary>
    internal const int RailingLayer = 28;
    private const int GroundHitBufferSize = 32;
    internal sealed class SampleState { public SampleState() { } }

    /// <summary>
    /// Shared scratch buffer for every corner probe, so each probe overwrites the previous results.
    /// </summary>
    private static readonly RaycastHit[] s_groundHits = new RaycastHit[GroundHitBufferSize];

    internal static int SurfaceMask
    {
        get
        {
            // With no round instance the fallback -5 is ~4, which sets every layer bit except
            // layer 2.
            int roundMask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : -5;
            return roundMask | (1 << RailingLayer);
        }
    }

    /// <summary>
    /// Immutable snapshot of one sampling pass. Heights are world Y, and Forward/Right are a
    /// horizontal unit basis for the cart.
    /// </summary>
    internal readonly struct GroundSample
    {
        internal readonly float RootY;
        internal readonly Vector3 Forward;
        internal readonly Vector3 Right;
        internal readonly float WheelBase;
        internal readonly float TrackWidth;
        internal readonly float FrontLeftY;
        internal readonly float FrontRightY;
        internal readonly float RearLeftY;
        internal readonly float RearRightY;
        internal readonly float FrontY;
        internal readonly float RearY;
        internal readonly float LeftY;
        internal readonly float RightY;
        internal readonly float AverageY;
        internal readonly float AverageHeightOffset;
        internal readonly float SignedPitchDegrees;
        internal readonly float SignedRollDegrees;
        internal readonly int FreshHitCount;
        internal readonly int FreshMask;
        internal readonly float SupportY;
        /// <summary>
        /// Bit order matches SampleCartGroundUncached: FL=1, FR=2, RL=4, RR=8.
        /// </summary>
        internal bool HasStableSupport => PayloadCartMotionMath.HasStableSupport(FreshMask);
        internal PayloadCartMotionMath.WheelContacts Wheels =>
            new(FreshMask, FrontLeftY, FrontRightY, RearLeftY, RearRightY);

        internal GroundSample(
            float rootY,
            Vector3 forward,
            Vector3 right,
            float wheelBase,
            float trackWidth,
            float frontLeftY,
            float frontRightY,
            float rearLeftY,
            float rearRightY,
            int freshHitCount,
            int freshMask,
            float supportY)
        {
            RootY = rootY;
            // Flattened so the grade math projects onto horizontal axes; a near-vertical input
            // falls back to world forward/right.
            Forward = FlattenNormalized(forward, Vector3.forward);
            Right = FlattenNormalized(right, Vector3.right);
            // Clamped again here, so a caller that passes zero or a negative wheelbase still gets
            // a finite pitch and grade.
            WheelBase = Mathf.Max(MinWheelBase, wheelBase);
            TrackWidth = Mathf.Max(MinTrackWidth, trackWidth);
            FrontLeftY = frontLeftY;
            FrontRightY = frontRightY;
            RearLeftY = rearLeftY;
            RearRightY = rearRightY;
            // Edge midpoints feed pitch (front vs rear) and roll (right vs left). A filled corner
            // counts the same as a fresh one.
            FrontY = (frontLeftY + frontRightY) * 0.5f;
            RearY = (rearLeftY + rearRightY) * 0.5f;
            LeftY = (frontLeftY + rearLeftY) * 0.5f;
            RightY = (frontRightY + rearRightY) * 0.5f;
            AverageY = (frontLeftY + frontRightY + rearLeftY + rearRightY) * 0.25f;
            // Positive means the ground average lies above the root the sample was taken for.
            AverageHeightOffset = AverageY - rootY;
            // Positive when the front is higher. Example: FrontY 1.2, RearY 1.0, WheelBase 1.3
            // gives atan2(0.2, 1.3) ≈ 8.75°.
            SignedPitchDegrees = Mathf.Atan2(FrontY - RearY, WheelBase) * Mathf.Rad2Deg;
            SignedRollDegrees = Mathf.Atan2(RightY - LeftY, TrackWidth) * Mathf.Rad2Deg;
            FreshHitCount = freshHitCount;
            FreshMask = freshMask;
            SupportY = supportY;
        }

        /// <summary>
        /// Rise per unit of run; for the same numbers 0.2 / 1.3 ≈ 0.154.
        /// </summary>
        internal float ForwardGrade => (FrontY - RearY) / Mathf.Max(MinWheelBase, WheelBase);
        internal float RightGrade => (RightY - LeftY) / Mathf.Max(MinTrackWidth, TrackWidth);
        /// <summary>
        /// Combines both grades into the steepest slope. Example: forward 0.3 and right 0.4 give
        /// sqrt(0.25) = 0.5 and atan(0.5) ≈ 26.6°.
        /// </summary>
        internal float SlopeAngleDegrees => Mathf.Atan(Mathf.Sqrt(ForwardGrade * ForwardGrade + RightGrade * RightGrade)) * Mathf.Rad2Deg;

        internal Vector3 DownhillDirection
        {
            get
            {
                // The grade-weighted basis points uphill, so the result is its negation.
                Vector3 uphill = Forward * ForwardGrade + Right * RightGrade;
                uphill.y = 0f;
                // Ground that is nearly level in both axes yields zero rather than normalizing a
                // tiny vector.
                if (uphill.sqrMagnitude < 0.0001f) return Vector3.zero;
                return (-uphill).normalized;
            }
        }

        /// <summary>
        /// Returns height change per unit of horizontal travel in the given direction. Example:
        /// travel along Forward with ForwardGrade 0.15 returns 0.15, and travel backwards returns
        /// -0.15. A vertical or zero direction returns 0.
        /// </summary>
        internal float VerticalGradeAlong(Vector3 flatDirection)
        {
            flatDirection.y = 0f;
            if (flatDirection.sqrMagnitude < 0.0001f) return 0f;
            Vector3 normalized = flatDirection.normalized;
            return Vector3.Dot(normalized, Forward) * ForwardGrade + Vector3.Dot(normalized, Right) * RightGrade;
        }
    }

    /// <summary>
    /// Fresh means a ray hit this pass. HasHeight means Y holds a usable value. The default
    /// instance has both false, which marks a miss.
    /// </summary>
    private readonly struct CornerHeight
    {
        internal readonly float Y;
        internal readonly bool Fresh;
        internal readonly bool HasHeight;

        internal CornerHeight(float y, bool fresh, bool hasHeight)
        {
            Y = y;
            Fresh = fresh;
            HasHeight = hasHeight;
        }
    }

    /// <summary>
    /// Four world-space corner points laid out on the flattened root basis, at the root's height.
    /// </summary>
    private readonly struct CartFootprint
    {
        internal readonly Vector3 FrontLeft;
        internal readonly Vector3 FrontRight;
        internal readonly Vector3 RearLeft;
        internal readonly Vector3 RearRight;
        internal readonly Vector3 Forward;
        internal readonly Vector3 Right;
        internal readonly float WheelBase;
        internal readonly float TrackWidth;

        private CartFootprint(
            Vector3 frontLeft,
            Vector3 frontRight,
            Vector3 rearLeft,
            Vector3 rearRight,
            Vector3 forward,
            Vector3 right)
        {
            FrontLeft = frontLeft;
            FrontRight = frontRight;
            RearLeft = rearLeft;
            RearRight = rearRight;
            Forward = FlattenNormalized(forward, Vector3.forward);
            Right = FlattenNormalized(right, Vector3.right);
            // Distance between the front and rear edge midpoints, floored the same way
            // GroundSample does.
            WheelBase = Mathf.Max(MinWheelBase, Vector3.Distance((frontLeft + frontRight) * 0.5f, (rearLeft + rearRight) * 0.5f));
            TrackWidth = Mathf.Max(MinTrackWidth, Vector3.Distance((frontLeft + rearLeft) * 0.5f, (frontRight + rearRight) * 0.5f));
        }

        /// <summary>
        /// Only localCenter.x and .z are used; they are offsets along the flattened right and
        /// forward axes, so pitch or roll of the root does not shift the footprint.
        /// </summary>
        internal static CartFootprint FromLocalExtents(Vector3 rootPosition, Quaternion rootRotation, Vector3 localCenter, float halfWidth, float halfLength)
        {
            Vector3 forward = FlattenNormalized(rootRotation * Vector3.forward, Vector3.forward);
            Vector3 right = FlattenNormalized(rootRotation * Vector3.right, Vector3.right);
            Vector3 center = rootPosition + right * localCenter.x + forward * localCenter.z;
            // Floors keep the footprint at least 0.25 wide and 0.35 long; a negative extent is
            // taken by magnitude.
            halfWidth = Mathf.Max(0.125f, Mathf.Abs(halfWidth));
            halfLength = Mathf.Max(0.175f, Mathf.Abs(halfLength));
            return new CartFootprint(
                center + forward * halfLength - right * halfWidth,
                center + forward * halfLength + right * halfWidth,
                center - forward * halfLength - right * halfWidth,
                center - forward * halfLength + right * halfWidth,
                forward,
                right);
        }
    }

    internal static bool TrySampleCartGround(Transform cartRoot, SampleState state, out GroundSample sample)
    {
        if (cartRoot == null)
        {
            sample = default;
            return false;
        }

        // Samples the cart where it currently stands.
        return TrySampleCartGround(cartRoot, cartRoot.position, cartRoot.rotation, state, out sample);
    }

    /// <summary>
    /// The explicit position and rotation let a caller sample a pose the cart has not reached yet.
    /// The state argument is passed through unchanged.
    /// </summary>
    internal static bool TrySampleCartGround(Transform cartRoot, Vector3 rootPosition, Quaternion rootRotation, SampleState state, out GroundSample sample)
    {
        sample = default;
        if (cartRoot == null) return false;
        return SampleCartGroundUncached(cartRoot, rootPosition, rootRotation, state, out sample);
    }

    // Independent of the cart's current x/z. This must not go through cached
    // liveness reprojection: an explicit gather/bridge-deck anchor needs to
    // measure its destination, not preserve a stale down-stairs height offset.
    internal static bool TrySampleFootprintGround(Transform cartRoot, Vector3 rootPosition, Quaternion rootRotation, out GroundSample sample)
    {
        return SampleCartGroundUncached(cartRoot, rootPosition, rootRotation, null, out sample);
    }

    /// <summary>
    /// The footprint gives four corner points, each corner is raycast, misses are filled, and the
    /// results are packed into a GroundSample. The cart root is passed as the ignore root so the
    /// cart's own colliders never count as ground.
    /// </summary>
    private static bool SampleCartGroundUncached(Transform cartRoot, Vector3 rootPosition, Quaternion rootRotation, SampleState state, out GroundSample sample)
    {
        sample = default;
        CartFootprint footprint = ResolveFootprint(cartRoot, rootPosition, rootRotation);
        CornerHeight frontLeft = SampleCorner(footprint.FrontLeft, cartRoot);
        CornerHeight frontRight = SampleCorner(footprint.FrontRight, cartRoot);
        CornerHeight rearLeft = SampleCorner(footprint.RearLeft, cartRoot);
        CornerHeight rearRight = SampleCorner(footprint.RearRight, cartRoot);
        int freshCount = FreshCount(frontLeft, frontRight, rearLeft, rearRight);
        // With no corner hit there is nothing to infer from, so sample stays default and the call
        // fails.
        if (freshCount == 0) return false;

        // Example: only front-left and rear-right hit gives 1 | 8 = 9.
        int freshMask = (frontLeft.Fresh ? 1 : 0) | (frontRight.Fresh ? 2 : 0) | (rearLeft.Fresh ? 4 : 0) | (rearRight.Fresh ? 8 : 0);
        // Only fresh corners contribute; misses add 0 and the divisor is the fresh count. Example:
        // FL 1.0 and RR 1.2 give 2.2 / 2 = 1.1.
        float freshAverage = ((frontLeft.Fresh ? frontLeft.Y : 0f) + (frontRight.Fresh ? frontRight.Y : 0f) +
                              (rearLeft.Fresh ? rearLeft.Y : 0f) + (rearRight.Fresh ? rearRight.Y : 0f)) / freshCount;

        // A held corner keeps the prop supported, but it must not invent a
        // macroscopic slope. Prefer a mirrored fresh corner, then nearby fresh
        // support, then the fresh mean for all-clear two-wheel bridges.
        ResolveCornerHeight(ref frontLeft, frontRight, rearLeft, rearRight, freshAverage);
        // The order matters because a corner filled by an earlier call already has HasHeight and
        // can be copied by later ones. Example: only RR hits, so FL finds no mirror or adjacent
        // height and takes RR's diagonal height; FR then copies the filled FL through its mirror.
        ResolveCornerHeight(ref frontRight, frontLeft, rearRight, rearLeft, freshAverage);
        ResolveCornerHeight(ref rearLeft, rearRight, frontLeft, frontRight, freshAverage);
        ResolveCornerHeight(ref rearRight, rearLeft, frontRight, frontLeft, freshAverage);
        // A fresh diagonal pair straddles the centre, so their mean is used. Example: mask 0b1011
        // passes the 0b1001 test and gives (FL + RR) / 2. Other partial masks, such as one edge
        // only, use the fresh mean.
        float supportY = freshMask == 15 ? freshAverage
            : (freshMask & 0b1001) == 0b1001 ? (frontLeft.Y + rearRight.Y) * 0.5f
            : (freshMask & 0b0110) == 0b0110 ? (frontRight.Y + rearLeft.Y) * 0.5f
            : freshAverage;

        sample = new GroundSample(
            rootPosition.y,
            footprint.Forward,
            footprint.Right,
            footprint.WheelBase,
            footprint.TrackWidth,
            frontLeft.Y,
            frontRight.Y,
            rearLeft.Y,
            rearRight.Y,
            freshCount,
            freshMask,
            supportY);
        return true;
    }

    /// <summary>
    /// A miss returns the default CornerHeight, which has neither a height nor a fresh flag.
    /// </summary>
    private static CornerHeight SampleCorner(Vector3 point, Transform ignoreRoot)
    {
        return TryRaycastGround(point, ignoreRoot, out RaycastHit hit)
            ? new CornerHeight(hit.point.y, true, true)
            : default;
    }

    private static bool TryRaycastGround(Vector3 position, Transform ignoreRoot, out RaycastHit hit)
    {
        hit = default;
        int groundMask = SurfaceMask;
        // Raising the origin lets the ray catch a surface slightly above the corner, such as a
        // step edge.
        Vector3 origin = position + Vector3.up * GroundProbeOriginHeight;
        float distance = GroundProbeOriginHeight + GroundProbeDistance;

        // RaycastNonAlloc returns hits unordered, so the loop below picks the nearest one itself.
        int hitCount = Physics.RaycastNonAlloc(
            origin,
            Vector3.down,
            s_groundHits,
            distance,
            groundMask,
            QueryTriggerInteraction.Ignore);

        // Large massed stair fixtures and whole-level asset roots can exceed
        // the fixed hit buffer. If the buffer is exhausted, fall back to the
        // nearest-hit variant so a deeper ground contact cannot disappear
        // merely because it was sorted after many room surfaces.
        if (hitCount >= s_groundHits.Length)
        {
            // This single-hit cast sees only the nearest collider. If that one is too steep or
            // ignored, the corner counts as a miss.
            return Physics.Raycast(
                       origin,
                       Vector3.down,
                       out hit,
                       distance,
                       groundMask,
                       QueryTriggerInteraction.Ignore)
                   && hit.normal.y >= 0.5f
                   && !IsIgnoredPayloadGroundCollider(hit.collider, ignoreRoot);
        }

        // Keeps the nearest hit that is not ignored and faces upward enough: normal.y ≥ 0.5
        // accepts surfaces up to 60° from horizontal.
        float nearestDistance = float.MaxValue;
        bool found = false;
        for (int i = 0; i < hitCount; i++)
        {
            Collider collider = s_groundHits[i].collider;
            if (IsIgnoredPayloadGroundCollider(collider, ignoreRoot)) continue;

            RaycastHit candidate = s_groundHits[i];
            if (candidate.normal.y < 0.5f) continue;
            if (candidate.distance >= nearestDistance) continue;

            nearestDistance = candidate.distance;
            hit = candidate;
            found = true;
        }

        return found;
    }

    /// <summary>
    /// Ignored colliders are a null collider, anything in the cart's own hierarchy, and anything
    /// under a player or enemy, so these are never treated as ground.
    /// </summary>
    private static bool IsIgnoredPayloadGroundCollider(Collider collider, Transform ignoreRoot)
    {
        if (collider == null) return true;

        Transform colliderTransform = collider.transform;
        if (ignoreRoot != null && (colliderTransform == ignoreRoot || colliderTransform.IsChildOf(ignoreRoot)))
        {
            return true;
        }

        return collider.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>() != null
            || collider.GetComponentInParent<EnemyAI>() != null;
    }

    /// <summary>
    /// Only fills a corner that has no height. The filled value has Fresh set to false, so
    /// FreshMask and FreshCount still reflect only real hits.
    /// </summary>
    private static void ResolveCornerHeight(ref CornerHeight corner, CornerHeight mirror, CornerHeight adjacent, CornerHeight diagonal, float fallbackY)
    {
        if (corner.HasHeight) return;
        if (mirror.HasHeight)
        {
            corner = new CornerHeight(mirror.Y, false, true);
            return;
        }

        if (adjacent.HasHeight)
        {
            corner = new CornerHeight(adjacent.Y, false, true);
            return;
        }

        if (diagonal.HasHeight)
        {
            corner = new CornerHeight(diagonal.Y, false, true);
            return;
        }

        corner = new CornerHeight(fallbackY, false, true);
    }

    private static int FreshCount(CornerHeight a, CornerHeight b, CornerHeight c, CornerHeight d)
    {
        int count = 0;
        if (a.Fresh) count++;
        if (b.Fresh) count++;
        if (c.Fresh) count++;
        if (d.Fresh) count++;
        return count;
    }

    /// <summary>
    /// How long a failed wheel-child scan is trusted before the same root is scanned again.
    /// </summary>
    private const float FootprintRetrySeconds = 1f;

    /// <summary>
    /// The cache holds one root, identified by instance ID. Sampling a different root replaces it
    /// and forces a rescan.
    /// </summary>
    private static int s_footprintRootId;
    private static bool s_footprintCached;
    private static bool s_footprintResolved;
    private static Vector3 s_footprintLocalCenter;
    private static float s_footprintHalfWidth;
    private static float s_footprintHalfLength;
    private static float s_footprintRetryAt;

    /// <summary>
    /// Tries wheel children, then the root's collider, then fixed defaults, so some footprint is
    /// always returned, even for a null root.
    /// </summary>
    private static CartFootprint ResolveFootprint(Transform root, Vector3 rootPosition, Quaternion rootRotation)
    {
        if (root != null
            && TryResolveCachedWheelChildFootprint(root, rootPosition, rootRotation, out CartFootprint wheelFootprint))
        {
            return wheelFootprint;
        }

        if (root != null && TryResolveColliderFootprint(root, rootPosition, rootRotation, out CartFootprint colliderFootprint))
        {
            return colliderFootprint;
        }

        // The defaults give a footprint 0.72 wide and 1.3 long, centred on the root.
        return CartFootprint.FromLocalExtents(rootPosition, rootRotation, Vector3.zero, DefaultWheelHalfWidth, DefaultWheelHalfLength);
    }

    private static bool TryResolveCachedWheelChildFootprint(Transform root, Vector3 rootPosition, Quaternion rootRotation, out CartFootprint footprint)
    {
        footprint = default;
        int id = root.GetInstanceID();
        // The cache is reused when it holds this root and either the scan succeeded, which never
        // expires on its own, or the retry time has not yet passed.
        bool hasFreshCache = s_footprintCached
                             && s_footprintRootId == id
                             && (s_footprintResolved || Time.unscaledTime < s_footprintRetryAt);

        if (!hasFreshCache)
        {
            s_footprintRootId = id;
            s_footprintCached = true;
            // Only local extents are cached. The world footprint is rebuilt on every call from the
            // current position and rotation.
            s_footprintResolved = TryResolveWheelChildLocalFootprint(root, out s_footprintLocalCenter, out s_footprintHalfWidth, out s_footprintHalfLength);
            if (!s_footprintResolved) s_footprintRetryAt = Time.unscaledTime + FootprintRetrySeconds;
        }

        if (!s_footprintResolved) return false;
        footprint = CartFootprint.FromLocalExtents(
            rootPosition,
            rootRotation,
            s_footprintLocalCenter,
            s_footprintHalfWidth,
            s_footprintHalfLength);
        return true;
    }

    /// <summary>
    /// Forces a rescan on the next sample while keeping the last root ID and extents in the fields.
    /// </summary>
    internal static void InvalidateFootprintCache()
    {
        s_footprintCached = false;
        s_footprintResolved = false;
        s_footprintRetryAt = 0f;
    }

    /// <summary>
    /// Also clears the shared hit buffer so no collider references remain from the previous
    /// session.
    /// </summary>
    internal static void ResetSessionCaches()
    {
        InvalidateFootprintCache();
        s_footprintRootId = 0;
        s_footprintLocalCenter = Vector3.zero;
        s_footprintHalfWidth = 0f;
        s_footprintHalfLength = 0f;
        Array.Clear(s_groundHits, 0, s_groundHits.Length);
    }

    /// <summary>
    /// Finds transforms whose names contain "wheel" in any case, including inactive ones, and takes
    /// the bounding rectangle of their positions in the root's local X/Z.
    /// </summary>
    private static bool TryResolveWheelChildLocalFootprint(Transform root, out Vector3 localCenter, out float halfWidth, out float halfLength)
    {
        localCenter = Vector3.zero;
        halfWidth = 0f;
        halfLength = 0f;

        Transform[] children = root.GetComponentsInChildren<Transform>(true);
        bool found = false;
        float minX = 0f, maxX = 0f, minZ = 0f, maxZ = 0f;
        int wheels = 0;
        for (int i = 0; i < children.Length; i++)
        {
            Transform child = children[i];
            // The root itself is skipped even if its own name matches.
            if (child == null || child == root || child.name == null || child.name.IndexOf("wheel", StringComparison.OrdinalIgnoreCase) < 0) continue;
            Vector3 local = root.InverseTransformPoint(child.position);
            if (!found)
            {
                minX = maxX = local.x;
                minZ = maxZ = local.z;
                found = true;
            }
            else
            {
                minX = Mathf.Min(minX, local.x);
                maxX = Mathf.Max(maxX, local.x);
                minZ = Mathf.Min(minZ, local.z);
                maxZ = Mathf.Max(maxZ, local.z);
            }
            wheels++;
        }

        // Fewer than four matches, or a rectangle narrower or shorter than the FromLocalExtents
        // floors, rejects the scan so the collider fallback is used. Example: wheels at x ±0.4 and
        // z ±0.7 give halfWidth 0.4, halfLength 0.7 and a centre of zero.
        if (wheels < 4) return false;
        halfWidth = (maxX - minX) * 0.5f;
        halfLength = (maxZ - minZ) * 0.5f;
        if (halfWidth < 0.125f || halfLength < 0.175f) return false;
        localCenter = new Vector3((minX + maxX) * 0.5f, 0f, (minZ + maxZ) * 0.5f);
        return true;
    }

    /// <summary>
    /// A BoxCollider on the root is read from its local size and centre. Any other collider is
    /// measured through its world bounds.
    /// </summary>
    private static bool TryResolveColliderFootprint(Transform root, Vector3 rootPosition, Quaternion rootRotation, out CartFootprint footprint)
    {
        footprint = default;

        BoxCollider boxCollider = root.GetComponent<BoxCollider>();
        if (boxCollider != null)
        {
            Vector3 size = boxCollider.size;
            float boxHalfWidth = Mathf.Max(0.125f, Mathf.Abs(size.x) * 0.5f);
            float boxHalfLength = Mathf.Max(0.175f, Mathf.Abs(size.z) * 0.5f);
            Vector3 boxCenter = new Vector3(boxCollider.center.x, 0f, boxCollider.center.z);
            footprint = CartFootprint.FromLocalExtents(rootPosition, rootRotation, boxCenter, boxHalfWidth, boxHalfLength);
            return true;
        }

        // A root with no collider fails here, and the fixed defaults are used instead.
        Collider collider = root.GetComponent<Collider>();
        if (collider == null) return false;

        Bounds bounds = collider.bounds;
        Vector3 min = bounds.min;
        Vector3 max = bounds.max;

        Vector3[] corners = s_boundsCorners;
        corners[0] = new Vector3(min.x, min.y, min.z);
        corners[1] = new Vector3(min.x, min.y, max.z);
        corners[2] = new Vector3(max.x, min.y, min.z);
        corners[3] = new Vector3(max.x, min.y, max.z);
        corners[4] = new Vector3(min.x, max.y, min.z);
        corners[5] = new Vector3(min.x, max.y, max.z);
        corners[6] = new Vector3(max.x, max.y, min.z);
        corners[7] = new Vector3(max.x, max.y, max.z);

        // Use the configured root basis, not the rotated collider's AABB.
        // The latter grows on diagonal headings, which makes squared casters
        // appear to spin on slopes merely from orientation.
        bool first = false;
        float minLocalX = 0f, maxLocalX = 0f, minLocalZ = 0f, maxLocalZ = 0f;
        // The root matrix is built from the requested pose rather than the transform's current
        // one, so the bounds corners are measured against the rotation being sampled.
        Matrix4x4 inverseRoot = Matrix4x4.TRS(rootPosition, rootRotation, root.lossyScale).inverse;
        for (int i = 0; i < corners.Length; i++)
        {
            Vector3 localCorner = inverseRoot.MultiplyPoint3x4(corners[i]);
            if (!first)
            {
                minLocalX = maxLocalX = localCorner.x;
                minLocalZ = maxLocalZ = localCorner.z;
                first = true;
            }
            else
            {
                minLocalX = Mathf.Min(minLocalX, localCorner.x);
                maxLocalX = Mathf.Max(maxLocalX, localCorner.x);
                minLocalZ = Mathf.Min(minLocalZ, localCorner.z);
                maxLocalZ = Mathf.Max(maxLocalZ, localCorner.z);
            }
        }

        // Floored to the same minimums as the other footprint sources.
        float halfWidth = Mathf.Max(0.125f, (maxLocalX - minLocalX) * 0.5f);
        float halfLength = Mathf.Max(0.175f, (maxLocalZ - minLocalZ) * 0.5f);
        Vector3 localCenter = new Vector3((minLocalX + maxLocalX) * 0.5f, 0f, (minLocalZ + maxLocalZ) * 0.5f);
        footprint = CartFootprint.FromLocalExtents(rootPosition, rootRotation, localCenter, halfWidth, halfLength);
        return true;
    }

    // Reused by TryResolveColliderFootprint to avoid a per-probe allocation.
    private static readonly Vector3[] s_boundsCorners = new Vector3[8];

    /// <summary>
    /// Drops Y and normalizes. A near-vertical input uses the flattened fallback, and a vertical
    /// fallback yields world forward.
    /// </summary>
    private static Vector3 FlattenNormalized(Vector3 value, Vector3 fallback)
    {
        value.y = 0f;
        if (value.sqrMagnitude < 0.0001f)
        {
            fallback.y = 0f;
            return fallback.sqrMagnitude > 0.0001f ? fallback.normalized : Vector3.forward;
        }

        return value.normalized;
    }
}
