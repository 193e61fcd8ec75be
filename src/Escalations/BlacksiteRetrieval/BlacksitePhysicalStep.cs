/*
 * Decides whether a squad body can stand at a point or move to one, using Unity physics queries, a
 * hidden trigger capsule and fixed-size result buffers. TryStep moves one short stride toward a
 * target and finds walkable ground under it through TrySupportingGround, falling back to a sphere
 * cast. It then sweeps the body with ClearSegment; CanOccupy tests a single spot. Both blocker
 * tests end in BlocksAt, which first asks Steppable whether a static ledge can be climbed and
 * otherwise measures how far the probe capsule sinks into the collider. Hits and Overlaps are
 * iterated while Steppable may fill BodyColumn, which is why the column query has a buffer of its
 * own.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Contracts.Payload;

namespace TelviVia.Escalations.BlacksiteRetrieval;

internal static class BlacksitePhysicalStep
{
    /// <summary>
    /// Shared non-alloc buffers. When a query fills all 32 slots, the list may be cut short, so the
    /// callers refuse the move or the spot instead of trusting a partial list.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[32];
    private static readonly Collider[] Overlaps = new Collider[32];
    /// <summary>
    /// Filled only by Steppable, at most once per CanOccupy or ClearSegment call through the cached
    /// column count, so it never overwrites Hits or Overlaps while they are being read.
    /// </summary>
    private static readonly Collider[] BodyColumn = new Collider[32];
    private static CapsuleCollider _probe;
    /// <summary>
    /// One cached IsSquadBody delegate for callers to pass as the ignore filter.
    /// </summary>
    internal static readonly Predicate<Collider> IgnoreSquadBodies = IsSquadBody;

    private static CapsuleCollider Probe
    {
        get
        {
            // Created lazily on first use. Because Unity's null check also reports destroyed
            // objects, a destroyed probe is rebuilt here. It is a trigger parked far below the
            // level and exists only as the shape handed to ComputePenetration.
            if (_probe != null) return _probe;
            _probe = new GameObject("BlacksiteCollisionProbe")
            {
                hideFlags = HideFlags.HideAndDontSave,
                layer = 2,
                transform = { position = new Vector3(0f, -100000f, 0f) }
            }.AddComponent<CapsuleCollider>();
            _probe.radius = BodyRadius;
            _probe.height = CapsuleHeight;
            _probe.center = Vector3.up * 1.14f;
            _probe.isTrigger = true;
            return _probe;
        }
    }

    internal static Transform ProbeTransform => Probe.transform;

    internal const float WalkSpeed = 3.6f;
    internal const float WalkableNormalY = 0.56f;
    internal const float BodyRadius = 0.32f;
    internal const float CapsuleHeight = 1.96f;
    internal const float GroundProbeLift = 0.55f;

    /// <summary>
    /// Places the probe capsule, unrotated, at position and measures its overlap with collider.
    /// direction and depth describe how to separate the two and are only meaningful when the call
    /// returns true.
    /// </summary>
    private static bool Penetrates(Collider collider, Vector3 position, out Vector3 direction, out float depth)
    {
        BlacksiteHitchTracer.CountPhysicsQuery();
        return Physics.ComputePenetration(Probe, position, Quaternion.identity,
            collider, collider.transform.position, collider.transform.rotation, out direction, out depth);
    }

    internal const float StepHeight = 0.32f;
    internal const float NativeAgentClimb = 0.8f;
    private const float MaxStride = 0.15f;
    // Only static geometry can be stepped onto — bodies and carts always block.
    private static bool BlocksAt(Collider collider, Vector3 from, Vector3 to, Vector3 supportPoint, int mask, ref int column)
    {
        // A static ledge the body can climb never blocks.
        if (Steppable(collider, supportPoint, from, to, mask, ref column)) return false;
        // Overlaps shallower than 3 mm are ignored.
        if (!Penetrates(collider, to, out var direction, out var depth) || depth < 0.003f) return false;
        // Resting on a walkable face, meaning one whose separation points mostly upward and whose
        // depth is under 0.2 m, is not blocking.
        if (direction.y > WalkableNormalY && depth < 0.2f) return false;
        // A body that already overlaps at from may still move, provided it sinks less deeply at
        // to. This lets it back out of contact; moving the same depth or deeper blocks.
        return !Penetrates(collider, from, out _, out var current) || depth >= current - 0.001f;
    }
    // Static level geometry only that the body actually stands on.
    private static bool Steppable(Collider collider, Vector3 contact, Vector3 from, Vector3 to, int mask,
        ref int column)
    {
        // A contact higher than the destination foot plus the climb, or any collider that is not
        // static level geometry, cannot be stepped onto. For example, with a climb of 0.32 a
        // contact at to.y + 0.4 is refused.
        var climb = StepClimb;
        if (contact.y > to.y + climb || !BlacksiteClutterObstacle.IsStaticLevelGeometry(collider)) return false;
        // column starts at -1 in the callers, so the body column above the climb band at the
        // destination is queried once per caller and then reused.
        if (column < 0)
        {
            BlacksiteHitchTracer.CountPhysicsQuery();
            column = Physics.OverlapCapsuleNonAlloc(to + Vector3.up * (climb + BodyRadius), to + Vector3.up * 1.8f,
                BodyRadius, BodyColumn, mask, QueryTriggerInteraction.Ignore);
        }
        // A saturated column cannot be checked, so the ledge is refused.
        if (column >= BodyColumn.Length) return false;
        // A collider that also reaches into the body above the climb band is a wall, not a step.
        for (var index = 0; index < column; index++)
            if (ReferenceEquals(BodyColumn[index], collider)) return false;
        // Ascent rides up a low ledge; only the elbow where the ledge blocks the
        // level crossing is refused, so the descending foot can land on it.
        if (Surface(collider, from, climb, out var risen) && risen > from.y + BodyRadius) return false;
        // Finally the collider needs a walkable top near the contact that is no higher than the
        // destination foot plus the climb.
        return Surface(collider, contact, climb, out var above) && above <= to.y + climb;
    }
    /// <summary>
    /// Read once from the first NavMesh agent settings and clamped to the range 0 to 0.8; for
    /// example, an agent climb of 1.2 gives 0.8. With no settings the body radius of 0.32 is used
    /// instead.
    /// </summary>
    internal static float StepClimb
    {
        get
        {
            if (_stepClimb >= 0f) return _stepClimb;
            float climb;
            if (NavMesh.GetSettingsCount() <= 0) climb = BodyRadius;
            else climb = Mathf.Clamp(NavMesh.GetSettingsByIndex(0).agentClimb, 0f, NativeAgentClimb);
            _stepClimb = climb;
            return climb;
        }
    }
    /// <summary>
    /// -1 means not read yet. Nothing in this class resets it, so the first value is kept.
    /// </summary>
    private static float _stepClimb = -1f;
    // The walkable top of the collider within the climb band around the point.
    private static bool Surface(Collider collider, Vector3 point, float climb, out float y)
    {
        y = 0f;
        BlacksiteHitchTracer.CountPhysicsQuery();
        // Casts down from climb above the point over twice the climb, so only a top within ±climb
        // of point.y is found. Faces too steep to walk count as no surface.
        if (!collider.Raycast(new Ray(new Vector3(point.x, point.y + climb, point.z), Vector3.down), out var hit,
                climb * 2f) || hit.normal.y <= WalkableNormalY)
            return false;
        y = hit.point.y;
        return true;
    }
    /// <summary>
    /// Also true for the actor's own colliders, which the callers already skip through IsChildOf.
    /// </summary>
    internal static bool IsSquadBody(Collider collider) =>
        collider != null && collider.GetComponentInParent<BlacksiteSoldierAI>() != null;
    internal static bool IsCartPushedBy(Collider collider, BlacksiteSoldierAI soldier)
    {
        // True only when the collider belongs to a payload cart that reports being pushed by this
        // soldier.
        var cart = collider != null ? collider.GetComponentInParent<PayloadCartController>() : null;
        return cart != null && cart.IsPushedBy(soldier);
    }
    internal static bool CanOccupy(Transform actor, Vector3 position, int mask,
        Predicate<Collider> ignore = null) => CanOccupy(actor, position, mask, out _, ignore);
    internal static bool CanOccupy(Transform actor, Vector3 position, int mask, out Collider blocker,
        Predicate<Collider> ignore = null)
    {
        blocker = null;
        BlacksiteHitchTracer.CountPhysicsQuery();
        // Overlaps the body column at position, skipping the actor's own colliders and any the
        // filter accepts. The first collider BlocksAt rejects is returned as blocker.
        var count = Physics.OverlapCapsuleNonAlloc(position + Vector3.up * 0.48f,
            position + Vector3.up * 1.8f, BodyRadius, Overlaps, mask, QueryTriggerInteraction.Ignore);
        if (count >= Overlaps.Length) return false; // more contacts than we can see: occupied
        var column = -1;
        for (var index = 0; index < count; index++)
        {
            var collider = Overlaps[index];
            if (collider == null || collider.transform.IsChildOf(actor)) continue;
            if (ignore != null && ignore(collider)) continue;
            // from and to are both position here, so the back-out allowance in BlocksAt never
            // applies, and any real overlap that is not a shallow walkable top blocks.
            if (!BlocksAt(collider, position, position, position, mask, ref column)) continue;
            blocker = collider;
            return false;
        }
        return true;
    }
    internal static bool TryStep(Transform actor, Vector3 target, float step, int mask, Predicate<Collider> ignore,
        out Vector3 next) => TryStep(actor, target, step, mask, ignore, out next, out _);
    internal static bool TryStep(Transform actor, Vector3 target, float step, int mask, Predicate<Collider> ignore,
        out Vector3 next, out BlacksiteStepFailure failure)
    {
        return TryStepFrom(actor, actor.position, target, step, mask, ignore, out next, out failure);
    }
    private static bool TryStepFrom(Transform actor, Vector3 from, Vector3 target, float step, int mask,
        Predicate<Collider> ignore, out Vector3 next, out BlacksiteStepFailure failure)
    {
        // Moves horizontally at the current foot height by at most 0.15 m, however large step is.
        // For example, a step of 0.4 toward a target 1 m away advances next by 0.15 m.
        next = Vector3.MoveTowards(from, new Vector3(target.x, from.y, target.z),
            Mathf.Min(step, MaxStride));
        // Probe for support from above the requested position.
        var probe = next + Vector3.up * GroundProbeLift;
        // How far below the probe ground is searched for.
        const float StepDrop = 1.1f;
        // Searches 1.1 m down from 0.55 m above next, so ground is found up to 0.55 m below it.
        // That ground must be walkable and within 0.32 m of the current foot height.
        if (!TrySupportingGround(probe, from.y, mask, out var ground, out failure, StepDrop, BodyRadius))
        {
            // Fall back to a thin sphere sweep; it still needs walkable ground
            // within one body radius of the foot.
            BlacksiteHitchTracer.CountPhysicsQuery();
            if (!Physics.SphereCast(probe, 0.08f,
                    Vector3.down, out var steppedGround, StepDrop, mask, QueryTriggerInteraction.Ignore)
                || steppedGround.normal.y < WalkableNormalY
                || Mathf.Abs(steppedGround.point.y - from.y) > BodyRadius)
                return false;
            ground = steppedGround;
            // Once the sweep finds ground, the ray attempt's failure reason no longer applies.
            failure = default;
        }
        // Snaps next onto the ground, then sweeps the body from from to next. A blocked sweep
        // replaces the outcome with the blocker.
        next.y = ground.point.y;
        if (ClearSegment(actor, from, next, mask, ignore, out var blocker)) return true;
        failure = new BlacksiteStepFailure { Reason = "swept body path obstructed", Blocker = blocker };
        return false;
    }
    internal static bool TrySupportingGround(Vector3 origin, float footY, int mask,
        out RaycastHit ground, out BlacksiteStepFailure failure,
        float distance = 1.1f, float maxDelta = BodyRadius, Transform ignoreRoot = null)
    {
        ground = default;
        failure = default;
        BlacksiteHitchTracer.CountPhysicsQuery();
        // Picks the highest walkable hit within maxDelta of footY and remembers the nearest
        // walkable hit that is out of reach. For example, with footY 1.0 and maxDelta 0.32, hits
        // at 1.2 and 1.9 choose 1.2; hits only at 1.9 and 0.5 fail and name the 0.5 hit with a gap
        // of 0.50.
        var count = Physics.RaycastNonAlloc(origin, Vector3.down, Hits, distance, mask,
            QueryTriggerInteraction.Ignore);
        // A full buffer may have dropped the real ground, so the query fails instead of choosing
        // from a partial list.
        if (count >= Hits.Length)
        {
            failure.Reason = "ground query saturated";
            return false;
        }
        var best = float.NegativeInfinity;
        var nearestGap = 0f;
        Collider nearestBlocker = null;
        for (var index = 0; index < count; index++)
        {
            var hit = Hits[index];
            if (hit.collider == null || hit.normal.y < WalkableNormalY) continue;
            // Lets a caller keep its own hierarchy out of the ground search.
            if (ignoreRoot != null && hit.transform.IsChildOf(ignoreRoot)) continue;
            var gap = Mathf.Abs(hit.point.y - footY);
            if (gap > maxDelta)
            {
                // Walkable surface out of reach of the foot: stepping toward it would fall
                // or climb — treat like any other blocker, never as ground.
                if (nearestBlocker == null || gap < nearestGap)
                {
                    nearestBlocker = hit.collider;
                    nearestGap = gap;
                }
                continue;
            }
            if (hit.point.y <= best) continue;
            best = hit.point.y;
            ground = hit;
        }
        if (best > float.NegativeInfinity) return true;
        failure = nearestBlocker != null
            ? new BlacksiteStepFailure { Reason = $"nearest supported ground is {nearestGap:0.00}m from the foot", Blocker = nearestBlocker }
            : new BlacksiteStepFailure { Reason = "no supported ground under the step" };
        return false;
    }
    internal static bool ClearNavigationSegment(Transform actor, Vector3 from, Vector3 to, int mask,
        Predicate<Collider> ignore, out Collider blocker)
    {
        // When ground lies within 0.6 m of both ends, the sweep runs between the grounded points,
        // so navigation points that float or sink slightly are corrected; otherwise the raw points
        // are swept.
        if (BlacksiteLandingGeometry.Ground(from, 0.6f, mask, null, out var feet)
            && BlacksiteLandingGeometry.Ground(to, 0.6f, mask, null, out var ground)
            && Mathf.Abs(feet.point.y - from.y) <= 0.6f && Mathf.Abs(ground.point.y - to.y) <= 0.6f)
            return ClearSegment(actor, feet.point, ground.point, mask, ignore, out blocker);
        return ClearSegment(actor, from, to, mask, ignore, out blocker);
    }

    internal static bool ClearSegment(Transform actor, Vector3 from, Vector3 to, int mask,
        Predicate<Collider> ignore, out Collider blocker)
    {
        blocker = null;
        var delta = to - from;
        // A near-zero move is always clear, which also avoids normalising a zero vector.
        if (delta.sqrMagnitude < 0.000001f) return true;
        var direction = delta.normalized;
        var column = -1;
        // One body radius past the destination along the move; used as the support point for hits
        // that report no distance.
        var contact = to + direction * BodyRadius;
        BlacksiteHitchTracer.CountPhysicsQuery();
        var count = Physics.CapsuleCastNonAlloc(from + Vector3.up * 0.48f,
            from + Vector3.up * 1.8f, BodyRadius, direction, Hits, delta.magnitude, mask,
            QueryTriggerInteraction.Ignore);
        // A saturated sweep refuses the move.
        if (count >= Hits.Length) return false;
        for (var index = 0; index < count; index++)
        {
            var hit = Hits[index];
            var collider = hit.collider;
            if (collider == null || collider.transform.IsChildOf(actor)) continue;
            if (hit.normal.y > WalkableNormalY) continue; // feet slide on walkable faces
            if (ignore != null && ignore(collider)) continue;
            // A swept hit above the step band blocks outright; any other hit
            // blocks only where the body would sink into it.
            if (Steppable(collider, hit.distance > 0.001f
                    ? hit.point + direction * BodyRadius : contact, from, to, mask, ref column)) continue;
            // For example, on a level move at y 0, a swept hit at 0.25 m blocks outright, while
            // one at 0.1 m blocks only if BlocksAt finds the body sinking into it at to.
            if (hit.distance > 0.001f && hit.point.y > Mathf.Max(from.y, to.y) + 0.18f
                || BlocksAt(collider, from, to, contact, mask, ref column))
            {
                blocker = collider;
                return false;
            }
        }
        BlacksiteHitchTracer.CountPhysicsQuery();
        // Also tests what overlaps the body at the destination, skipping colliders whose tops end
        // within 0.18 m above the foot.
        var endpointCount = Physics.OverlapCapsuleNonAlloc(to + Vector3.up * 0.48f,
            to + Vector3.up * 1.8f, BodyRadius, Overlaps, mask, QueryTriggerInteraction.Ignore);
        if (endpointCount >= Overlaps.Length) return false;
        for (var index = 0; index < endpointCount; index++)
        {
            var collider = Overlaps[index];
            if (collider == null || collider.transform.IsChildOf(actor)) continue;
            if (collider.bounds.max.y <= to.y + 0.18f) continue;
            if (ignore != null && ignore(collider)) continue;
            if (!BlocksAt(collider, from, to, contact, mask, ref column)) continue;
            blocker = collider;
            return false;
        }
        return true;
    }
}
