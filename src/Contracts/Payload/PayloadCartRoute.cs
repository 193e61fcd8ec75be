/*
 * Decides whether a payload cart can get from its pose to a goal without NavMesh links, and
 * records why it can't. It first turns the NavMesh path into corners and checks each leg between
 * corners stays on the mesh. It then simulates the cart's physics box along those corners:
 * grounding, step and ledge limits, sweeps, overlaps and door widths, with sidesteps and pivots
 * when a move fails. If the simulation stops at a collider, it tries one detour around that
 * collider's bounds on each side. Results and diagnostics go into a shared
 * PayloadCartRouteScratch, which BlockerOf and Describe read after a call.
 */
using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Contracts.Payload;

internal static class PayloadCartRoute
{
    internal const int MaxCorners = 128;
    /// <summary>
    /// NavMesh area index whose bit is cleared from every mask used here, so paths through that
    /// area are never taken.
    /// </summary>
    internal const int JumpArea = 2;
    internal const string RefuseStart = "noCartRoute:start";
    internal const string RefuseGoal = "noCartRoute:goal";
    internal const string RefusePath = "noCartRoute:path";
    internal const string RefuseLink = "noCartRoute:link";
    internal const string RefuseCorners = "noCartRoute:corners";
    internal const string RefuseDoor = "noCartRoute:door";
    internal const string RefuseStep = "noCartRoute:step";
    internal const string RefuseLedge = "noCartRoute:ledge";
    internal const string RefuseSweep = "noCartRoute:sweep";
    internal const string RefuseTurn = "noCartRoute:turn";
    internal const float StrideMetres = 0.25f;
    private const float StartSampleMetres = 1f;
    private const float GoalSampleMetres = 2f;
    private const float LinkGapMetres = 0.25f;
    private const float LinkProbeReachMetres = 1f;
    private const float TurnStepDegrees = 5f;
    private const int MaxStrides = 2400;

    /// <summary>
    /// Sidestep offsets tried when a straight stride is refused, alternating right and left and
    /// widening from 0.15 to 0.45 metres.
    /// </summary>
    private static readonly float[] LateralOffsets = { 0.15f, -0.15f, 0.3f, -0.3f, 0.45f, -0.45f };

    /// <summary>
    /// Distances the cart shifts sideways before trying the pivot again when an in-place turn
    /// fails.
    /// </summary>
    private static readonly float[] PivotOffsets = { 0.2f, 0.4f, 0.6f };

    private static int Mask => PayloadCartGroundSampler.SurfaceMask;

    /// <summary>
    /// Succeeds when a link-free path exists and the cart's box can follow it. Call order matters:
    /// corners first, then the footprint simulation, then a detour only if the simulation names a
    /// blocking collider. A sweep refused at the starting position means the cart is already
    /// wedged, so no detour is tried.
    /// </summary>
    internal static bool Prove(
        Vector3 cartPosition,
        Quaternion cartRotation,
        Vector3 goal,
        int areaMask,
        PayloadCartRouteScratch scratch,
        Transform ignore,
        out string refusal)
    {
        scratch.DetourSides = 0;
        int cartMask = areaMask & ~(1 << JumpArea);
        if (!ReadLinkFreeCorners(cartPosition, goal, cartMask, true, scratch, scratch.Corners,
                out scratch.CornerCount, out scratch.WalkGoal, out refusal))
        {
            return false;
        }

        float yaw = cartRotation.eulerAngles.y;
        if (ProveFootprint(cartPosition, yaw, scratch.WalkGoal, scratch, ignore, out refusal))
        {
            return true;
        }

        Collider blocker = scratch.Blocker;
        Vector3 refusedAt = scratch.RefusedAt;
        if (blocker == null || (refusal == RefuseSweep && refusedAt == cartPosition))
        {
            return false;
        }

        if (TryDetour(cartPosition, yaw, scratch.WalkGoal, cartMask, scratch, ignore))
        {
            refusal = null;
            return true;
        }

        // The detour attempts overwrote Corners, Blocker and RefusedAt, so the corner list is
        // emptied and the first failure's blocker and position are restored for BlockerOf and
        // Describe.
        scratch.CornerCount = 0;
        scratch.Blocker = blocker;
        scratch.RefusedAt = refusedAt;
        return false;
    }

    /// <summary>
    /// Checks only the NavMesh corners, with no physics simulation and no riding, leaving the
    /// corners in scratch.Corners.
    /// </summary>
    internal static bool ProveLinkFree(Vector3 from, Vector3 to, int areaMask, PayloadCartRouteScratch scratch, out string refusal)
        => ReadLinkFreeCorners(from, to, areaMask & ~(1 << JumpArea), false, scratch, scratch.Corners, out scratch.CornerCount, out _, out refusal);

    /// <summary>
    /// Start is snapped to the mesh within 1 m and the goal within 2 m, so small offsets from the
    /// mesh still route. GetCornersNonAlloc stops at the array length, so a full array could hide a
    /// truncated path and is refused. Every consecutive corner pair is then probed with LeavesMesh.
    /// </summary>
    private static bool ReadLinkFreeCorners(Vector3 from, Vector3 to, int cartMask, bool mayRide, PayloadCartRouteScratch scratch, Vector3[] corners, out int count, out Vector3 walkGoal, out string refusal)
    {
        count = 0;
        walkGoal = to;
        scratch.Blocker = null;
        scratch.RefusedAt = from;
        if (!NavMesh.SamplePosition(from, out NavMeshHit start, StartSampleMetres, cartMask)) return Refuse(scratch, RefuseStart, from, out refusal);
        if (!NavMesh.SamplePosition(to, out NavMeshHit destination, GoalSampleMetres, cartMask)) return Refuse(scratch, RefuseGoal, to, out refusal);
        scratch.Path ??= new NavMeshPath();
        var verdict = TelviVia.Escalations.BlacksiteRetrieval.BlacksiteReachability.Route(
            TelviVia.Escalations.BlacksiteRetrieval.BlacksiteTraveller.Cart(cartMask, mayRide), start.position, destination.position, scratch.Path);
        if (!verdict.Reachable) return Refuse(scratch, RefusePath, to, out refusal);
        count = scratch.Path.GetCornersNonAlloc(corners);
        if (count >= corners.Length) return Refuse(scratch, RefuseCorners, from, out refusal);
        if (count < 1) return Refuse(scratch, RefusePath, to, out refusal);
        for (int i = 1; i < count; i++)
            if (LeavesMesh(corners[i - 1], corners[i], cartMask)) return RefuseLinkLeg(scratch, corners[i - 1], corners[i], out refusal);
        // When the verdict rides, the cart's own walk ends at the last corner, and the leg from
        // the ride's exit point to the destination is checked on its own.
        walkGoal = verdict.Rides ? corners[count - 1] : to;
        if (verdict.Rides) return OnwardLinkFree(new Vector3(verdict.Next.ExitX, verdict.Next.ExitY, verdict.Next.ExitZ), destination.position, cartMask, scratch, out refusal);
        refusal = null;
        return true;
    }

    /// <summary>
    /// Checks the leg after a ride with a walking traveller. It fills DetourLegCorners, so it must
    /// not run while a detour leg is being built from that buffer.
    /// </summary>
    private static bool OnwardLinkFree(Vector3 leave, Vector3 goal, int cartMask, PayloadCartRouteScratch s, out string refusal)
    {
        s.OnwardPath ??= new NavMeshPath();
        s.DetourLegCorners ??= new Vector3[MaxCorners];
        var walk = TelviVia.Escalations.BlacksiteRetrieval.BlacksiteTraveller.Cart(cartMask, false);
        if (!TelviVia.Escalations.BlacksiteRetrieval.BlacksiteReachability.Walk(walk, leave, goal, s.OnwardPath).Reachable) return Refuse(s, RefusePath, goal, out refusal);
        int legCount = s.OnwardPath.GetCornersNonAlloc(s.DetourLegCorners);
        if (legCount >= s.DetourLegCorners.Length) return Refuse(s, RefuseCorners, leave, out refusal);
        for (int i = 1; i < legCount; i++)
            if (LeavesMesh(s.DetourLegCorners[i - 1], s.DetourLegCorners[i], cartMask)) return RefuseLinkLeg(s, s.DetourLegCorners[i - 1], s.DetourLegCorners[i], out refusal);
        refusal = null;
        return true;
    }

    /// <summary>
    /// Plans a box-shaped detour around the blocker's world bounds. Each half-size is the blocker's
    /// extent projected onto the travel axis or the side axis, plus the cart's horizontal
    /// half-diagonal, its centre offset and a 0.05 margin. For example, with bounds extents x=1,
    /// z=0.5 and travel along +x, the aside and beyond points lie 1+along before and after the wall
    /// centre and 0.5+along off to one side.
    /// </summary>
    private static bool TryDetour(Vector3 from, float yaw, Vector3 goal, int cartMask, PayloadCartRouteScratch s, Transform ignore)
    {
        Vector3 dir = new(goal.x - from.x, 0f, goal.z - from.z);
        if (dir.sqrMagnitude < 0.0001f) return false;
        dir.Normalize();
        Vector3 side = new(dir.z, 0f, -dir.x);
        Bounds walkBounds = s.Blocker.bounds;
        Vector3 wall = walkBounds.center;
        wall.y = s.RefusedAt.y;
        Vector3 half = PayloadCartController.MotionHalfExtents;
        Vector3 centre = PayloadCartController.MotionCenter;
        float along = Mathf.Sqrt(half.x * half.x + half.z * half.z) + Mathf.Sqrt(centre.x * centre.x + centre.z * centre.z) + 0.05f;
        Vector3 alongHalf = dir * (Mathf.Abs(dir.x) * walkBounds.extents.x + Mathf.Abs(dir.z) * walkBounds.extents.z + along);
        Vector3 sideHalf = side * (Mathf.Abs(side.x) * walkBounds.extents.x + Mathf.Abs(side.z) * walkBounds.extents.z + along);
        // The side the cart already stands on is tried first. The second attempt flips to the
        // other side.
        float preferred = Vector3.Dot(from - wall, side) >= 0f ? 1f : -1f;
        s.DetourLegCorners ??= new Vector3[MaxCorners];
        for (int attempt = 0; attempt < 2; attempt++)
        {
            Vector3 aside = wall - alongHalf + sideHalf * preferred;
            Vector3 beyond = wall + alongHalf + sideHalf * preferred;
            // Each attempt rebuilds the corner list from empty and chains from, aside, beyond and
            // goal. The footprint simulation then runs over the combined list.
            s.CornerCount = 0;
            s.DetourSides = attempt + 1;
            int leg = 0;
            string sideRefusal;
            if (!AppendLinkFreeLeg(from, aside, cartMask, s, out sideRefusal)) leg = 1;
            else if (!AppendLinkFreeLeg(aside, beyond, cartMask, s, out sideRefusal)) leg = 2;
            else if (!AppendLinkFreeLeg(beyond, goal, cartMask, s, out sideRefusal)) leg = 3;
            else if (ProveFootprint(from, yaw, goal, s, ignore, out sideRefusal)) return true;
            // Records which leg failed for Describe. A zero means all three legs routed but the
            // footprint simulation failed.
            s.DetourLeg[attempt] = leg;
            s.DetourRefusal[attempt] = sideRefusal;
            preferred = -preferred;
        }
        return false;
    }

    /// <summary>
    /// Appends one leg's corners to scratch.Corners. When the leg starts exactly where the list
    /// ends, the shared corner is dropped. For example, a list of 3 corners plus a 4-corner leg
    /// with a matching first corner grows to 6. A total beyond MaxCorners is refused.
    /// </summary>
    private static bool AppendLinkFreeLeg(Vector3 from, Vector3 to, int cartMask, PayloadCartRouteScratch s, out string refusal)
    {
        if (!ReadLinkFreeCorners(from, to, cartMask, false, s, s.DetourLegCorners,
                out int count, out _, out refusal))
        {
            return false;
        }
        int offset = 0;
        if (s.CornerCount > 0 && s.Corners[s.CornerCount - 1] == s.DetourLegCorners[0])
        {
            offset = 1;
        }
        if (s.CornerCount + count - offset > s.Corners.Length)
        {
            refusal = RefuseCorners;
            return false;
        }
        for (int i = offset; i < count; i++)
        {
            s.Corners[s.CornerCount++] = s.DetourLegCorners[i];
        }
        return true;
    }

    /// <summary>
    /// Walks the straight horizontal leg in strides of at most 0.25 m. A leg counts as leaving the
    /// mesh if a probe finds no mesh within 1 m, or if the nearest mesh point is more than 0.25 m
    /// away sideways. Each probe takes the previous hit's height, so slopes are followed. A 1 m leg
    /// uses 4 strides and probes at 0.25, 0.5 and 0.75 m; a 0.1 m leg probes only its midpoint.
    /// </summary>
    private static bool LeavesMesh(Vector3 a, Vector3 b, int cartMask)
    {
        float dx = b.x - a.x, dz = b.z - a.z;
        float span = Mathf.Sqrt(dx * dx + dz * dz);
        // A near-vertical leg counts as off-mesh only when its height change exceeds the 0.28 m
        // step limit.
        if (span < 0.01f) return Mathf.Abs(b.y - a.y) > 0.28f;
        int strides = Mathf.Max(2, Mathf.CeilToInt(span / StrideMetres));
        float y = a.y;
        for (int i = 1; i < strides; i++)
        {
            var probe = new Vector3(a.x + dx * i / strides, y, a.z + dz * i / strides);
            if (!NavMesh.SamplePosition(probe, out NavMeshHit hit, LinkProbeReachMetres, cartMask)) return true;
            float lx = hit.position.x - probe.x, lz = hit.position.z - probe.z;
            if (lx * lx + lz * lz > LinkGapMetres * LinkGapMetres) return true;
            y = hit.position.y;
        }
        return false;
    }

    /// <summary>
    /// Simulates the cart corner by corner: it turns toward each corner, then advances in strides
    /// of at most 0.25 m. Position, yaw and wheel contacts carry from one call to the next. Corner
    /// 0 is the path start and is skipped. The last corner is replaced by the walk goal itself.
    /// </summary>
    private static bool ProveFootprint(Vector3 cartPosition, float cartYaw, Vector3 goal, PayloadCartRouteScratch s, Transform ignore, out string refusal)
    {
        Vector3 position = cartPosition;
        float yaw = cartYaw;
        var wheels = PayloadCartGroundSampler.TrySampleFootprintGround(ignore, position, Quaternion.Euler(0f, yaw, 0f), out var at)
            ? at.Wheels : PayloadCartMotionMath.WheelContacts.Unread;
        // A zero-length step at the start confirms the cart is grounded and clear before any
        // motion.
        string stepRefusal = TryStep(position, yaw, wheels, position, s, ignore, out position, out wheels);
        if (stepRefusal != null) return Refuse(s, stepRefusal, position, out refusal);
        int strides = 0;
        Vector3 approach = Vector3.zero;
        // With fewer than two corners, the loop still runs once, with the goal as its only and
        // last target.
        int count = Mathf.Max(2, s.CornerCount);
        for (int i = 1; i < count; i++)
        {
            bool last = i == count - 1;
            Vector3 corner = last ? goal : s.Corners[i];
            var leg = new Vector3(corner.x - position.x, 0f, corner.z - position.z);
            float distance = leg.magnitude;
            if (distance <= 0.05f)
            {
                if (!last) continue;
                break;
            }
            Vector3 direction = leg / leg.magnitude;
            float targetYaw = PayloadCartMotionMath.RouteChassisYaw(yaw, direction.x, direction.z);
            // Turn may shift the cart sideways, so the remaining leg is measured again afterwards.
            if (!Turn(ref position, ref yaw, ref wheels, targetYaw, approach, direction, s, ignore, out refusal)) return false;
            leg = new Vector3(corner.x - position.x, 0f, corner.z - position.z);
            distance = leg.magnitude;
            if (distance > 0.05f)
            {
                direction = leg / leg.magnitude;
                // Candidates are spaced along the line from the post-turn position, so a sidestep
                // in one stride is pulled back toward the line on the next.
                var onLine = position;
                int divisions = Mathf.CeilToInt(distance / StrideMetres);
                for (int j = 1; j <= divisions; j++)
                {
                    // Caps total simulated strides across all legs at 2400, about 600 m when
                    // strides are full length.
                    if (++strides > MaxStrides) return Refuse(s, RefusePath, position, out refusal);
                    var candidate = onLine + direction * (distance * j / divisions);
                    if (!Advance(ref position, yaw, ref wheels, candidate, direction, s, ignore, out refusal)) return false;
                }
            }
            approach = direction;
        }
        string goalRefusal = TryStep(position, yaw, wheels, goal, s, ignore, out _, out _);
        if (goalRefusal != null) return Refuse(s, goalRefusal, goal, out refusal);
        refusal = null;
        return true;
    }

    /// <summary>
    /// Checks door width first, then tries the stride straight ahead, then each lateral offset.
    /// When all fail, it reports the straight stride's refusal and restores the blocker that stride
    /// found, since the offset attempts overwrite it.
    /// </summary>
    private static bool Advance(ref Vector3 pose, float yaw, ref PayloadCartMotionMath.WheelContacts wheels, Vector3 onLine, Vector3 direction, PayloadCartRouteScratch s, Transform ignore, out string refusal)
    {
        if (!OpeningFits(onLine, pose.y, direction, s, ignore)) return Refuse(s, RefuseDoor, onLine, out refusal);
        string first = TryStep(pose, yaw, wheels, onLine, s, ignore, out var result, out var nextWheels);
        if (first == null)
        {
            pose = result;
            wheels = nextWheels;
        }
        else
        {
            Collider witness = s.Blocker;
            var side = new Vector3(direction.z, 0f, -direction.x);
            for (int i = 0; i < LateralOffsets.Length; i++)
            {
                if (TryStep(pose, yaw, wheels, onLine + side * LateralOffsets[i], s, ignore, out result, out nextWheels) != null) continue;
                pose = result;
                wheels = nextWheels;
                refusal = null;
                return true;
            }
            s.Blocker = witness;
            return Refuse(s, first, onLine, out refusal);
        }
        refusal = null;
        return true;
    }

    /// <summary>
    /// Returns null on success, or a refusal token. Ground, step and ledge failures clear Blocker,
    /// so BlockerOf reports them with no collider. Height changes beyond 0.28 m either way are
    /// refused. A rise of more than 0.025 m is swept straight up first, then the box is checked at
    /// the target and swept from the lifted pose to it.
    /// </summary>
    private static string TryStep(Vector3 pose, float yaw, PayloadCartMotionMath.WheelContacts wheels, Vector3 candidate, PayloadCartRouteScratch s, Transform ignore, out Vector3 next, out PayloadCartMotionMath.WheelContacts nextWheels)
    {
        next = pose;
        nextWheels = wheels;
        var flatYaw = Quaternion.Euler(0f, yaw, 0f);
        var target = new Vector3(candidate.x, pose.y, candidate.z);
        float stride = Mathf.Sqrt((target.x - pose.x) * (target.x - pose.x) + (target.z - pose.z) * (target.z - pose.z));
        if (!Ground(target, flatYaw, wheels, stride, ignore, out float rootY, out Quaternion rotation, out var contacts, out string groundRefusal))
        {
            s.Blocker = null;
            return groundRefusal;
        }
        float step = rootY - pose.y;
        if (step > 0.28f)
        {
            s.Blocker = null;
            return RefuseStep;
        }
        if (step < -0.28f)
        {
            s.Blocker = null;
            return RefuseLedge;
        }
        target.y = rootY;
        var lifted = pose;
        if (target.y > lifted.y + 0.025f)
        {
            if (!SweepClear(lifted, Vector3.up * (target.y - lifted.y), rotation, s, ignore))
                return RefuseSweep;
            lifted.y = target.y;
        }
        if (!OverlapClear(target, rotation, s, ignore)) return RefuseSweep;
        if (!SweepClear(lifted, target - lifted, rotation, s, ignore)) return RefuseSweep;
        next = target;
        nextWheels = contacts;
        return null;
    }

    /// <summary>
    /// The root sits 0.1 m above the sampled support height. Rotation follows the ground. Both a
    /// missing sample and a ledge detected ahead for this stride become a ledge refusal.
    /// </summary>
    private static bool Ground(Vector3 at, Quaternion flatYaw, PayloadCartMotionMath.WheelContacts wheels, float stride, Transform ignore, out float rootY, out Quaternion rotation, out PayloadCartMotionMath.WheelContacts contacts, out string refusal)
    {
        rootY = at.y;
        rotation = flatYaw;
        contacts = default;
        bool supported = PayloadCartGroundSampler.TrySampleFootprintGround(ignore, at, flatYaw, out var ground)
            && !PayloadCartMotionMath.IsLedgeAhead(in wheels, true, ground.Wheels, stride);
        if (supported && ground.HasStableSupport)
        {
            rootY = ground.SupportY + 0.1f;
            rotation = PayloadCartController.GroundRotation(flatYaw, ground);
            contacts = ground.Wheels;
            refusal = null;
            return true;
        }
        refusal = RefuseLedge;
        return false;
    }

    /// <summary>
    /// Turns of under 0.5 degrees snap without checks. Otherwise it pivots in place, or steps 0.2,
    /// 0.4 or 0.6 m first and then pivots. The step directions are back along the approach away
    /// from the new heading, then right, then left. A refused step abandons that direction, while a
    /// refused pivot tries the next offset. An approach equal to the new heading gives a zero
    /// double-back, which is skipped.
    /// </summary>
    private static bool Turn(ref Vector3 pose, ref float yaw, ref PayloadCartMotionMath.WheelContacts wheels, float targetYaw, Vector3 inDirection, Vector3 outDirection, PayloadCartRouteScratch s, Transform ignore, out string refusal)
    {
        float signed = PayloadCartMotionMath.DeltaDegrees(yaw, targetYaw);
        if (Mathf.Abs(signed) < 0.5f)
        {
            yaw = targetYaw;
            refusal = null;
            return true;
        }
        if (TryPivot(pose, yaw, wheels, signed, s, ignore, out var pivoted, out var pivotWheels))
        {
            pose = pivoted;
            yaw = targetYaw;
            wheels = pivotWheels;
            refusal = null;
            return true;
        }
        Collider witness = s.Blocker;
        var doubleBack = inDirection - outDirection;
        var normal = new Vector3(outDirection.z, 0f, -outDirection.x);
        for (int lobe = 0; lobe < 3; lobe++)
        {
            Vector3 lateral = lobe == 0 ? doubleBack : (lobe == 1 ? normal : -normal);
            lateral.y = 0f;
            if (lateral.sqrMagnitude < 0.01f) continue;
            lateral.Normalize();
            for (int offset = 0; offset < PivotOffsets.Length; offset++)
            {
                Vector3 candidate = pose + lateral * PivotOffsets[offset];
                if (TryStep(pose, yaw, wheels, candidate, s, ignore, out var stepped, out var steppedWheels) != null) break;
                if (!TryPivot(stepped, yaw, steppedWheels, signed, s, ignore, out pivoted, out pivotWheels)) continue;
                pose = pivoted;
                yaw = targetYaw;
                wheels = pivotWheels;
                refusal = null;
                return true;
            }
        }
        s.Blocker = witness;
        return Refuse(s, RefuseTurn, pose, out refusal);
    }

    /// <summary>
    /// Splits the turn into increments of at most 5 degrees. A 47 degree sweep, for example, takes
    /// 10 steps of 4.7 degrees. Each step regrounds the cart, limits the height change to 0.28 m
    /// and checks overlaps at that orientation only.
    /// </summary>
    private static bool TryPivot(Vector3 pose, float yaw, PayloadCartMotionMath.WheelContacts wheels, float sweep, PayloadCartRouteScratch s, Transform ignore, out Vector3 pivoted, out PayloadCartMotionMath.WheelContacts pivotWheels)
    {
        pivoted = pose;
        pivotWheels = wheels;
        int divisions = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(sweep) / TurnStepDegrees));
        for (int i = 1; i <= divisions; i++)
        {
            var tilt = Quaternion.Euler(0f, yaw + sweep * i / divisions, 0f);
            if (!Ground(pivoted, tilt, pivotWheels, 0f, ignore, out float rootY, out Quaternion rotation, out var contacts, out _))
            {
                s.Blocker = null;
                return false;
            }
            if (Mathf.Abs(rootY - pivoted.y) > 0.28f)
            {
                s.Blocker = null;
                return false;
            }
            var rolled = new Vector3(pivoted.x, rootY, pivoted.z);
            if (!OverlapClear(rolled, rotation, s, ignore)) return false;
            pivoted = rolled;
            pivotWheels = contacts;
        }
        return true;
    }

    /// <summary>
    /// The gap must be the box's full width plus 0.05 m, measured by side rays at the box's centre
    /// height. If the left ray alone reaches that distance, the right ray is skipped. Otherwise the
    /// clearances on both sides are summed.
    /// </summary>
    private static bool OpeningFits(Vector3 onLine, float rootY, Vector3 direction, PayloadCartRouteScratch s, Transform ignore)
    {
        float needed = PayloadCartController.MotionHalfExtents.x * 2f + 0.05f;
        var centre = new Vector3(onLine.x, rootY + PayloadCartController.MotionCenter.y, onLine.z);
        var side = new Vector3(direction.z, 0f, -direction.x);
        float first = SideClearance(centre, -side, needed, s, ignore);
        if (first >= needed) return true;
        return first + SideClearance(centre, side, needed, s, ignore) >= needed;
    }

    /// <summary>
    /// Returns the distance to the nearest collider that is not ignored, capped at reach, and
    /// records that collider as Blocker.
    /// </summary>
    private static float SideClearance(Vector3 centre, Vector3 direction, float reach, PayloadCartRouteScratch s, Transform ignore)
    {
        int hits = Physics.RaycastNonAlloc(centre, direction, s.Hits, reach, Mask, QueryTriggerInteraction.Ignore);
        if (hits >= s.Hits.Length) return reach;
        float nearest = reach;
        for (int i = 0; i < hits; i++)
        {
            if (IsIgnored(s.Hits[i].collider, ignore) || s.Hits[i].distance >= nearest) continue;
            nearest = s.Hits[i].distance;
            s.Blocker = s.Hits[i].collider;
        }
        return nearest;
    }

    /// <summary>
    /// Each buffer entry is set to null after it is read, so the shared Overlaps array keeps no
    /// collider references between calls. A full buffer counts as blocked with no witness.
    /// </summary>
    private static bool OverlapClear(Vector3 position, Quaternion rotation, PayloadCartRouteScratch s, Transform ignore)
    {
        int hits = Physics.OverlapBoxNonAlloc(position + rotation * PayloadCartController.MotionCenter, PayloadCartController.MotionHalfExtents, s.Overlaps, rotation, Mask, QueryTriggerInteraction.Ignore);
        if (hits >= s.Overlaps.Length)
        {
            s.Blocker = null;
            return false;
        }
        for (int i = 0; i < hits; i++)
        {
            var hit = s.Overlaps[i];
            s.Overlaps[i] = null;
            if (IsIgnored(hit, ignore)) continue;
            s.Blocker = hit;
            for (int j = i + 1; j < hits; j++) s.Overlaps[j] = null;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Casts 0.025 m past the movement, so a surface just beyond the end point still blocks.
    /// </summary>
    private static bool SweepClear(Vector3 position, Vector3 movement, Quaternion rotation, PayloadCartRouteScratch s, Transform ignore)
    {
        float distance = movement.magnitude;
        if (distance < 0.0001f) return true;
        int hits = Physics.BoxCastNonAlloc(position + rotation * PayloadCartController.MotionCenter, PayloadCartController.MotionHalfExtents, movement / distance, s.Hits, rotation, distance + 0.025f, Mask, QueryTriggerInteraction.Ignore);
        if (hits >= s.Hits.Length)
        {
            s.Blocker = null;
            return false;
        }
        for (int i = 0; i < hits; i++)
        {
            if (IsIgnored(s.Hits[i].collider, ignore)) continue;
            s.Blocker = s.Hits[i].collider;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Ignored colliders are null hits, the ignore transform and its children, and anything under a
    /// player, enemy or door lock.
    /// </summary>
    private static bool IsIgnored(Collider hit, Transform ignore)
    {
        if (hit == null) return true;
        var body = hit.transform;
        if (ignore != null && (body == ignore || body.IsChildOf(ignore))) return true;
        return hit.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>() != null
               || hit.GetComponentInParent<EnemyAI>() != null
               || hit.GetComponentInParent<DoorLock>() != null;
    }

    private static bool Refuse(PayloadCartRouteScratch s, string token, Vector3 at, out string refusal)
    {
        s.RefusedAt = at;
        refusal = token;
        return false;
    }

    private static bool RefuseLinkLeg(PayloadCartRouteScratch s, Vector3 near, Vector3 far, out string refusal)
    {
        s.RefusedTo = far;
        return Refuse(s, RefuseLink, near, out refusal);
    }

    /// <summary>
    /// Tokens from the start, goal, path, link and corner checks map to None. Physical refusals
    /// with no collider map to Physical. A door leaf maps to Door, and any other collider with an
    /// attached Rigidbody maps to None.
    /// </summary>
    internal static PayloadCartBlocker BlockerOf(string refusal, PayloadCartRouteScratch s)
    {
        if (refusal == null) return default;
        bool physical = refusal == RefuseSweep || refusal == RefuseTurn
            || refusal == RefuseStep || refusal == RefuseLedge || refusal == RefuseDoor;
        var witness = physical ? s.Blocker : null;
        PayloadCartBlockerKind kind = !physical
            ? PayloadCartBlockerKind.None : witness == null
            ? PayloadCartBlockerKind.Physical
            : TelviVia.Escalations.BlacksiteRetrieval.BlacksiteDoorInteraction.IsDoorLeaf(witness)
            ? PayloadCartBlockerKind.Door : witness.attachedRigidbody != null
            ? PayloadCartBlockerKind.None : PayloadCartBlockerKind.Physical;
        return new PayloadCartBlocker(kind, witness != null ? witness.name : null, s.RefusedAt);
    }

    /// <summary>
    /// Produces text such as a token, " at (1.0,0.0,2.0)", optional blocker details and a detour
    /// suffix like " detour=side0:leg2:noCartRoute:path;side1:footprint:noCartRoute:sweep".
    /// </summary>
    internal static string Describe(string refusal, PayloadCartRouteScratch s)
    {
        string d = refusal + " at " + Point(s.RefusedAt);
        if (refusal == RefuseLink)
        {
            d += " to " + Point(s.RefusedTo);
        }
        var b = s.Blocker;
        if (b != null)
        {
            int layer = b.gameObject.layer;
            Bounds bounds = b.bounds;
            d += $" blocker='{b.name}' path='{TelviVia.Escalations.BlacksiteRetrieval.BlacksiteDiagnosticFormat.Path(b.transform)}'"
                 + $" layer={layer}:{LayerMask.LayerToName(layer)}"
                 + " bounds.center=" + Point(bounds.center)
                 + " bounds.size=" + Point(bounds.size);
        }
        for (int i = 0; i < s.DetourSides; i++)
        {
            d += (i == 0 ? " detour=" : ";") + $"side{i}:"
                 + (s.DetourLeg[i] > 0 ? $"leg{s.DetourLeg[i]}" : "footprint")
                 + (s.DetourRefusal[i] != null ? ":" + s.DetourRefusal[i] : string.Empty);
        }
        return d;
    }

    /// <summary>
    /// Formats each axis to one decimal place.
    /// </summary>
    private static string Point(Vector3 v) => $"({v.x:0.0},{v.y:0.0},{v.z:0.0})";
}
