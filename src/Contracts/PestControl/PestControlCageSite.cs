using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Contracts.PestControl;

// Pure geometry helpers for the placeable pest-control cage site. They hold
// no MonoBehaviour or host state. They answer what a "side" is, where its
// lever and stand sit, and whether a side passes the floor, wall, clearance
// and reachability checks.
internal static class PestControlCageSite
{
    // Layers the side checks work against: the round's colliders/room/default
    // mask plus the railing layer.
    internal const int RailingLayer = 28;

    // A slab this far above the floor sample is floor and is not counted, and
    // the box is trimmed this far inside the footprint on every side so a
    // wall flush against the cage edge cannot block it.
    internal const float VolumeFloorSkinMeters = 0.15f;
    /// <summary>
    /// The box is shrunk by this much on each side, so a wall flush against the cage edge does not
    /// count as a blocker.
    /// </summary>
    internal const float VolumeEdgeSkinMeters = 0.02f;

    /// <summary>
    /// Lever distances are measured outward from the cage edge (half the footprint), not from the
    /// center.
    /// </summary>
    internal const float LeverOutsetMeters = 2.75f;
    internal const float LeverMinimumOutsetMeters = 0.85f;
    internal const float LeverStandOffsetMeters = 0.85f;
    internal const float StandRadiusMeters = 0.5f;
    internal const float StandHeightMeters = 1.8f;
    internal const float StandFloorSkinMeters = 0.15f;
    internal const float LeverFloorToleranceMeters = 0.6f;
    private const float LeverBodyRadiusMeters = 0.25f;
    private const float LeverBodyTopMeters = 1.4f;
    private const float FloorRayStartMeters = 2.5f;
    private const float FloorRayLengthMeters = 6f;
    private const float WallLineHeightMeters = 1.5f;
    private const float EntranceSampleRadiusMeters = 2f;
    private const float StandSampleRadiusMeters = 1f;
    private const float StandSampleMaxOffsetMeters = 0.75f;
    private const int SideCount = 4;

    // Shorter outsets tried in order when a slot is blocked: the full outset,
    // then about two thirds of the way back, about a third, then the minimum.
    private static readonly float[] LeverOutsetLadderMeters =
    {
        LeverOutsetMeters,
        Mathf.Lerp(LeverMinimumOutsetMeters, LeverOutsetMeters, 0.66f),
        Mathf.Lerp(LeverMinimumOutsetMeters, LeverOutsetMeters, 0.33f),
        LeverMinimumOutsetMeters,
    };

    // Sideways slide tried at each outset: on the outward axis, then 1 m and
    // 2 m to the local right and left of the facing.
    private static readonly float[] LeverSlideMeters = { 0f, 1f, -1f, 2f, -2f };

    // The four axis steps in the cage's own local frame (+z, -z, +x, -x),
    // each paired with the yaw that presents that step as the front.
    private static readonly UnityEngine.Vector3[] SideAxes =
    {
        Vector3.forward,
        Vector3.back,
        Vector3.right,
        Vector3.left,
    };
    private static readonly float[] SideYawOffsets = { 0f, 180f, 90f, 270f };
    private static readonly string[] SideLabels = { "s0:", "s1:", "s2:", "s3:" };

    // Per-side score scratch and sorted order, kept as fixed arrays so
    // ordering the sides allocates nothing.
    private static readonly int[] SideOrder = new int[SideCount];
    private static readonly float[] SideScores = new float[SideCount];

    // Fixed-size overlap and raycast scratch for the non-allocating queries.
    private static readonly Collider[] VolumeHits = new Collider[16];
    private static readonly Collider[] CapsuleHits = new Collider[32];
    private static readonly RaycastHit[] WallHits = new RaycastHit[16];

    // One shared path buffer for the per-side stand reachability query.
    private static NavMeshPath _standPath;

    internal static int FacilityMask
    {
        get
        {
            // With no round present, the fallback mask is every layer except layer 2.
            int baseMask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : -5;
            return baseMask | (1 << RailingLayer);
        }
    }

    // The placed cage's whole volume must be free of non-trigger geometry
    // above the floor slab.
    internal static bool IsCageVolumeClear(UnityEngine.Vector3 center, float yaw,
        float footprintMeters, float topMeters, out Collider blocker)
    {
        blocker = null;
        // Both half sizes are floored at zero, so a footprint under 0.04 m or a top below the
        // floor skin gives a flat box and not a negative extent.
        var halfExtent = Mathf.Max(0f, footprintMeters * 0.5f - VolumeEdgeSkinMeters);
        var halfHeight = Mathf.Max(0f, (topMeters - VolumeFloorSkinMeters) * 0.5f);
        // Centered halfway between the floor skin and the top. With a top of 2 m, the center sits
        // 1.075 m up and the half height is 0.925 m.
        var overlapCenter = center + Vector3.up * (VolumeFloorSkinMeters + topMeters) * 0.5f;
        var hitCount = Physics.OverlapBoxNonAlloc(
            overlapCenter, new Vector3(halfExtent, halfHeight, halfExtent), VolumeHits,
            Quaternion.Euler(0f, yaw, 0f), FacilityMask, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < hitCount; i++)
        {
            // The first non-null hit is reported as the blocker. A saturated buffer still returns
            // on its first entry.
            if (VolumeHits[i] == null) continue;
            blocker = VolumeHits[i];
            return false;
        }
        return true;
    }

    internal static bool TryResolveLeverPose(UnityEngine.Vector3 center, float yaw, float footprintMeters,
        Transform ignoreRoot, out Vector3 leverPosition, out Quaternion leverRotation, out Vector3 standPoint,
        Bounds? roomBounds = null)
    {
        return ResolveLeverPose(center, yaw, footprintMeters, ignoreRoot, roomBounds,
            out leverPosition, out leverRotation, out standPoint, out _, out _);
    }

    // Sides are tried in order of how far they face toward the entrance; the
    // first whose slot resolves and whose stand is reachable wins.
    internal static bool TrySelectLeverYaw(UnityEngine.Vector3 center, float yaw, float footprintMeters,
        Vector3 entrancePoint, out float leverYaw, out Vector3 leverPosition, out Quaternion leverRotation,
        out Vector3 standPoint, out int sideRank, out string failure, Bounds? roomBounds = null)
    {
        var placementRotation = Quaternion.Euler(0f, yaw, 0f);
        var entranceOffset = entrancePoint - center;
        entranceOffset.y = 0f;
        // When the entrance is within 1 cm of the center on the horizontal plane, every side
        // scores zero and the sides keep their declared order.
        var entranceKnown = entranceOffset.sqrMagnitude >= 0.0001f;
        for (var i = 0; i < SideCount; i++)
        {
            SideScores[i] = entranceKnown
                ? Vector3.Dot(placementRotation * SideAxes[i], entranceOffset)
                : 0f;
            // Insertion sort, descending by score. The strict less-than keeps equal scores in
            // index order, so ties are stable.
            var j = i;
            while (j > 0 && SideScores[SideOrder[j - 1]] < SideScores[i])
            {
                SideOrder[j] = SideOrder[j - 1];
                j--;
            }
            SideOrder[j] = i;
        }
        failure = string.Empty;
        var standNavSampled = false;
        var hasStandNav = false;
        var standNav = default(NavMeshHit);
        for (var rank = 0; rank < SideCount; rank++)
        {
            var candidateYaw = NormalizeYaw(yaw + SideYawOffsets[SideOrder[rank]]);
            string verdict;
            if (!ResolveLeverPose(center, candidateYaw, footprintMeters, null, roomBounds,
                    out var candidateLever, out var candidateRotation, out var candidateStand,
                    out var slotFailure, out var blocker))
            {
                verdict = DescribeSlotFailure(slotFailure, blocker);
            }
            else
            {
                // This is delayed until a side passes the slot checks, so a fully blocked site
                // never pays for a NavMesh query.
                if (!standNavSampled)
                {
                    // The entrance is sampled once, on the first side that has a slot.
                    standNavSampled = true;
                    hasStandNav = NavMesh.SamplePosition(entrancePoint, out standNav, EntranceSampleRadiusMeters,
                        NavMesh.AllAreas);
                }
                verdict = hasStandNav
                    ? CheckStandReachable(candidateStand, standNav.position)
                    : "nav-no-entrance";
                if (verdict == null)
                {
                    leverYaw = candidateYaw;
                    leverPosition = candidateLever;
                    leverRotation = candidateRotation;
                    standPoint = candidateStand;
                    sideRank = rank;
                    return true;
                }
            }

            // The failure string collects one labelled verdict per side, in rank order, separated
            // by spaces.
            failure = failure.Length == 0
                ? SideLabels[rank] + verdict
                : failure + " " + SideLabels[rank] + verdict;
        }

        // On failure the yaw stays the normalized input yaw and the rank is -1.
        leverYaw = NormalizeYaw(yaw);
        sideRank = -1;
        leverPosition = default;
        leverRotation = default;
        standPoint = default;
        return false;
    }

    private static bool ResolveLeverPose(UnityEngine.Vector3 center, float yaw, float footprintMeters,
        Transform ignoreRoot, Bounds? roomBounds, out Vector3 leverPosition, out Quaternion leverRotation,
        out Vector3 standPoint, out SlotFailure firstFailure, out Collider firstBlocker)
    {
        var rotation = Quaternion.Euler(0f, yaw, 0f);
        var outward = rotation * Vector3.forward;
        var side = rotation * Vector3.right;
        var half = footprintMeters * 0.5f;
        var mask = FacilityMask;
        firstFailure = SlotFailure.None;
        firstBlocker = null;
        for (var outsetIndex = 0; outsetIndex < LeverOutsetLadderMeters.Length; outsetIndex++)
        {
            for (var slideIndex = 0; slideIndex < LeverSlideMeters.Length; slideIndex++)
            {
                // Every outset is tried with all five slides before moving to a shorter one, so
                // distance is preferred over staying centered. That makes at most 20 slots per
                // side.
                var slot = center + outward * (half + LeverOutsetLadderMeters[outsetIndex]) +
                           side * LeverSlideMeters[slideIndex];
                var failure = TestLeverSlot(slot, center, outward, mask, ignoreRoot, roomBounds,
                    out var lever, out var stand, out var blocker);
                if (failure == SlotFailure.None)
                {
                    leverPosition = lever;
                    leverRotation = Quaternion.LookRotation(outward, Vector3.up);
                    standPoint = stand;
                    return true;
                }
                // Only the first failure is kept for diagnostics. Later slots usually fail for
                // less telling reasons.
                if (firstFailure == SlotFailure.None)
                {
                    firstFailure = failure;
                    firstBlocker = blocker;
                }
            }
        }
        leverPosition = default;
        leverRotation = default;
        standPoint = default;
        return false;
    }

    private static SlotFailure TestLeverSlot(UnityEngine.Vector3 slot, UnityEngine.Vector3 center,
        UnityEngine.Vector3 outward, int mask, Transform ignoreRoot, Bounds? roomBounds, out Vector3 lever,
        out Vector3 stand, out Collider blocker)
    {
        lever = slot;
        stand = slot;
        blocker = null;

        if (!TryNearestFloor(slot + Vector3.up * FloorRayStartMeters, mask, ignoreRoot, out var floor))
        {
            return SlotFailure.NoFloor;
        }
        // The floor must lie within 0.6 m of the cage's base height. A floor more than 0.6 m above
        // or below it is rejected and named as the blocker.
        if (Mathf.Abs(floor.point.y - center.y) > LeverFloorToleranceMeters)
        {
            blocker = floor.collider;
            return SlotFailure.OffLevel;
        }
        lever = floor.point;
        // The stand sits 0.85 m further outward than the lever, so the player faces the lever and
        // the cage behind it.
        stand = lever + outward * LeverStandOffsetMeters;

        if (roomBounds.HasValue && (!InsideRoomXZ(roomBounds.Value, lever) || !InsideRoomXZ(roomBounds.Value, stand)))
        {
            return SlotFailure.OutsideRoom;
        }
        // A wall at line height between the cage and the lever or the stand
        // blocks the slot.
        var cageLine = new Vector3(center.x, center.y + WallLineHeightMeters, center.z);
        if (IsWallBetween(cageLine, lever + Vector3.up * WallLineHeightMeters,
                mask, ignoreRoot, out blocker) ||
            IsWallBetween(cageLine, stand + Vector3.up * WallLineHeightMeters,
                mask, ignoreRoot, out blocker))
        {
            return SlotFailure.WallBetween;
        }
        // The stand capsule spans 0.15–1.8 m of body height (0.65 m and 1.3 m centers with a 0.5 m
        // radius), so it clears the floor it stands on.
        if (IsCapsuleBlocked(stand + Vector3.up * 0.65f,
                stand + Vector3.up * 1.3f, StandRadiusMeters, mask,
                ignoreRoot, out blocker))
        {
            return SlotFailure.StandBlocked;
        }
        // The lever capsule runs from 0.15 m to 1.65 m above the floor when its 0.25 m radius is
        // added, so it misses the floor as well.
        if (IsCapsuleBlocked(lever + Vector3.up * 0.4f,
                lever + Vector3.up * LeverBodyTopMeters, LeverBodyRadiusMeters, mask,
                ignoreRoot, out blocker))
        {
            return SlotFailure.LeverBlocked;
        }
        return SlotFailure.None;
    }

    private static bool InsideRoomXZ(Bounds room, Vector3 point)
    {
        return point.x >= room.min.x && point.x <= room.max.x &&
               point.z >= room.min.z && point.z <= room.max.z;
    }

    private static bool IsWallBetween(UnityEngine.Vector3 from, UnityEngine.Vector3 to, int mask,
        Transform ignoreRoot, out Collider blocker)
    {
        blocker = null;
        var delta = to - from;
        var distance = delta.magnitude;
        if (distance <= 0.0001f) return false;
        var dir = delta / distance;
        var nearest = float.MaxValue;
        // Two opposite rays, so a surface facing either end is found; the
        // nearest hit measured from the start wins.
        var hasWall = CollectNearestWallHit(from, dir, distance, false, mask, ignoreRoot, ref nearest, ref blocker);
        hasWall |= CollectNearestWallHit(to, -dir, distance, true, mask, ignoreRoot, ref nearest, ref blocker);
        // A saturated buffer counts as a wall even when no hit was kept. The blocker then stays
        // null and is shown as "<saturated>".
        return blocker != null || hasWall;
    }

    private static bool CollectNearestWallHit(UnityEngine.Vector3 origin, UnityEngine.Vector3 direction, float distance, bool reversed,
        int mask, Transform ignoreRoot, ref float nearest, ref Collider blocker)
    {
        var hitCount = Physics.RaycastNonAlloc(origin, direction, WallHits, distance, mask,
            QueryTriggerInteraction.Ignore);
        for (var i = 0; i < hitCount; i++)
        {
            var hitCollider = WallHits[i].collider;
            if (hitCollider == null || IsUnder(hitCollider, ignoreRoot))
            {
                continue;
            }

            // Hits from the reversed ray are converted to a distance from the start point, so both
            // rays compare on the same scale.
            var measured = reversed ? distance - WallHits[i].distance : WallHits[i].distance;
            if (measured >= nearest)
            {
                continue;
            }
            nearest = measured;
            blocker = hitCollider;
        }
        // A full buffer may have dropped hits, so it is reported as blocked.
        return hitCount >= WallHits.Length;
    }

    // Downward walk that steps through colliders under the ignored root, for
    // a bounded number of steps.
    private static bool TryNearestFloor(UnityEngine.Vector3 origin, int mask, Transform ignoreRoot,
        out RaycastHit floor)
    {
        floor = default;
        var from = origin;
        var remaining = FloorRayLengthMeters;
        // This allows at most nine casts, which bounds the walk through stacked ignored colliders.
        for (var guard = 0; guard <= 8; guard++)
        {
            // RaycastHit.distance is measured from the ray's current origin.
            float hitDistance;
            if (remaining <= 0f ||
                !Physics.Raycast(from, Vector3.down, out var raycastHit, remaining, mask, QueryTriggerInteraction.Ignore))
                return false;
            hitDistance = raycastHit.distance;
            var hitCollider = raycastHit.collider;
            // Hits on the ignored root are stepped through.
            if (IsUnder(hitCollider, ignoreRoot))
            {
                // The 1 cm nudge moves the next ray past the surface it just hit, so it does not
                // hit the same face again.
                from += Vector3.down * (hitDistance + 0.01f);
                remaining -= hitDistance + 0.01f;
                continue;
            }
            floor = raycastHit;
            return true;
        }
        return false;
    }

    private static bool IsCapsuleBlocked(UnityEngine.Vector3 bottom, UnityEngine.Vector3 top, float radius, int mask,
        Transform ignoreRoot, out Collider blocker)
    {
        blocker = null;
        var hitCount = Physics.OverlapCapsuleNonAlloc(bottom, top, radius, CapsuleHits, mask,
            QueryTriggerInteraction.Ignore);
        for (var i = 0; i < hitCount; i++)
        {
            var hitCollider = CapsuleHits[i];
            if (hitCollider == null || IsUnder(hitCollider, ignoreRoot))
            {
                continue;
            }
            blocker = hitCollider;
            return true;
        }
        // As with the wall rays, a full buffer is treated as blocked even with no blocker named.
        return hitCount >= CapsuleHits.Length;
    }

    // The stand must resolve to a NavMesh position within 0.75 m and have a
    // complete path from the entrance.
    private static string CheckStandReachable(UnityEngine.Vector3 stand, Vector3 entranceOnNavMesh)
    {
        if (!NavMesh.SamplePosition(stand, out var standNav, StandSampleRadiusMeters, NavMesh.AllAreas))
        {
            return "nav-no-sample";
        }
        var offset = standNav.position - stand;
        offset.y = 0f;
        // Only the horizontal drift is limited. A stand sample up to 1 m above or below the stand
        // still passes.
        if (offset.sqrMagnitude > StandSampleMaxOffsetMeters * StandSampleMaxOffsetMeters)
        {
            return "nav-stand-offset";
        }
        // One path object is reused, which makes this check non-reentrant and tied to a single
        // thread.
        _standPath ??= new NavMeshPath();
        if (!NavMesh.CalculatePath(entranceOnNavMesh, standNav.position, NavMesh.AllAreas, _standPath))
        {
            return "nav-invalid";
        }
        // A partial path reaches only near the stand. It is rejected separately so the diagnostic
        // can tell it apart.
        if (_standPath.status == NavMeshPathStatus.PathPartial)
        {
            return "nav-partial";
        }
        return _standPath.status == NavMeshPathStatus.PathComplete ? null : "nav-invalid";
    }

    private static string DescribeSlotFailure(SlotFailure failure, Collider blocker)
    {
        switch (failure)
        {
            case SlotFailure.NoFloor:
                return "no-floor";
            case SlotFailure.OffLevel:
                return "floor-off-level(" + NameOf(blocker) + ")";
            case SlotFailure.OutsideRoom:
                return "outside-room";
            case SlotFailure.WallBetween:
                return "wall-between(" + NameOf(blocker) + ")";
            case SlotFailure.StandBlocked:
                return "stand-blocked(" + NameOf(blocker) + ")";
            case SlotFailure.LeverBlocked:
                return "lever-blocked(" + NameOf(blocker) + ")";
            default:
                return "unresolved";
        }
    }

    private static string NameOf(Collider collider)
    {
        // A null blocker here comes from a saturated query buffer.
        return collider == null ? "<saturated>" : "'" + collider.name + "'";
    }

    private static bool IsUnder(Collider collider, Transform root)
    {
        return root != null && collider.transform.IsChildOf(root);
    }

    private static float NormalizeYaw(float yaw)
    {
        var wrapped = yaw % 360f;
        if (wrapped < 0f)
        {
            wrapped += 360f;
        }
        // Float rounding can turn a tiny negative yaw into exactly 360 after the add, so it is
        // folded back to 0.
        return wrapped >= 360f ? wrapped - 360f : wrapped;
    }

    private enum SlotFailure
    {
        None,
        NoFloor,
        OffLevel,
        OutsideRoom,
        WallBetween,
        StandBlocked,
        LeverBlocked,
    }
}
