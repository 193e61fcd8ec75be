namespace TelviVia.Escalations._Shared;

/// <summary>A held flashlight's emitted volume for one awareness tick, in world space.</summary>
internal readonly struct HeldFlashlightBeam
{
    internal readonly UnityEngine.Vector3 Origin;
    internal readonly UnityEngine.Vector3 Direction;
    internal readonly float Range;
    internal readonly float HalfAngleDegrees;

    internal HeldFlashlightBeam(
        UnityEngine.Vector3 origin,
        UnityEngine.Vector3 direction,
        float range,
        float halfAngleDegrees)
    {
        Origin = origin;
        Direction = direction;
        Range = range;
        HalfAngleDegrees = halfAngleDegrees;
    }
}

/// <summary>
/// Reads a held flashlight as sight evidence: a held, switched-on, charged flashlight whose bulb
/// or matching helmet light is enabled is a physical beam a witness can see.
///
/// Pocketed flashlights and helmet lights that are not the held flashlight's enabled emitter never
/// count. Cone and line-of-sight checks are provided as separate primitives.
/// </summary>
internal static class FlashlightBeamAwareness
{
    internal static PerceptionVector ToPerception(UnityEngine.Vector3 value)
    {
        return new PerceptionVector(value.x, value.y, value.z);
    }

    internal static UnityEngine.Vector3 ToVector3(PerceptionVector value)
    {
        return new UnityEngine.Vector3(value.X, value.Y, value.Z);
    }

    /// <summary>
    /// Resolves the player's active held flashlight into its emitted volume.
    ///
    /// Active means: held by this player (<c>playerHeldBy</c>), not pocketed, switched on
    /// (<c>isBeingUsed</c>), with a non-empty battery, and with an enabled emitter. The emitter is
    /// the bulb itself when it is enabled; otherwise it is the player's own helmet light of
    /// <c>flashlightTypeID</c>, but only when that helmet light is the enabled active one.
    /// </summary>
    internal static bool TryGetActiveHeldBeam(GameNetcodeStuff.PlayerControllerB? player, out HeldFlashlightBeam beam)
    {
        // Assigned first so every false return leaves a default beam.
        beam = default;
        if (player == null)
        {
            return false;
        }

        GrabbableObject? held = player.currentlyHeldObjectServer;
        // The second test rejects a destroyed flashlight that still passes the type check.
        if (held is not FlashlightItem flashlight || flashlight == null)
        {
            return false;
        }

        Battery battery = flashlight.insertedBattery;
        UnityEngine.Light? emitter = ResolveEmittingLight(player, flashlight);
        // Rejects a flashlight whose holder field names another player, even if this player's held
        // slot points at it.
        bool heldByThisPlayer = flashlight.playerHeldBy is not null && flashlight.playerHeldBy == player;
        if (!QualifiesAsActiveHeldBeam(
                heldByThisPlayer, flashlight.isPocketed, flashlight.isBeingUsed, battery != null && !battery.empty,
                emitter != null))
        {
            return false;
        }

        // Non-null is guaranteed here because QualifiesAsActiveHeldBeam required an emitter.
        ClampBeam(emitter!.range, emitter.spotAngle, out float range, out float halfAngle);
        UnityEngine.Transform transform = emitter.transform;
        beam = new HeldFlashlightBeam(transform.position, transform.forward, range, halfAngle);
        return true;
    }

    // Reused hit buffer for the occlusion rays.
    private static readonly UnityEngine.RaycastHit[] OcclusionHits = new UnityEngine.RaycastHit[16];

    private static UnityEngine.Light? ResolveEmittingLight(
        GameNetcodeStuff.PlayerControllerB player, FlashlightItem flashlight)
    {
        // The bulb wins over the helmet light whenever it is active and enabled.
        UnityEngine.Light bulb = flashlight.flashlightBulb;
        if (bulb != null && bulb.isActiveAndEnabled)
        {
            return bulb;
        }

        UnityEngine.Light[] helmet = player.allHelmetLights;
        int typeID = flashlight.flashlightTypeID;
        // An out-of-range type id means no helmet slot to match, so there is no emitter.
        if (helmet is null || typeID < 0 || typeID >= helmet.Length)
        {
            return null;
        }

        // The helmet light counts only when it is the enabled light of this flashlight's slot.
        UnityEngine.Light active = player.helmetLight;
        if (active != null && active == helmet[typeID] && active.isActiveAndEnabled)
        {
            return active;
        }

        return null;
    }

    /// <summary>Whether no occluder with a collider sits between the two points.</summary>
    internal static bool IsLineClear(UnityEngine.Vector3 from, UnityEngine.Vector3 to, UnityEngine.Transform? ignoreRoot)
    {
        UnityEngine.Vector3 offset = to - from;
        float distance = offset.magnitude;
        // Points closer than the degenerate length are treated as visible without a raycast.
        if (distance < DegenerateLength)
        {
            return true;
        }

        UnityEngine.Vector3 direction = offset / distance;
        StartOfRound? round = StartOfRound.Instance;
        // Falls back to Unity's default layers when no round instance exists.
        int mask = round != null ? round.collidersAndRoomMaskAndDefault : UnityEngine.Physics.DefaultRaycastLayers;
        if (HasOccluder(from, direction, distance, mask, ignoreRoot))
        {
            return false;
        }

        // Second ray from the target back, so colliders are also checked from the other side.
        return !HasOccluder(to, -direction, distance, mask, ignoreRoot);
    }

    private static bool HasOccluder(UnityEngine.Vector3 origin, UnityEngine.Vector3 direction, float distance, int mask, UnityEngine.Transform? ignoreRoot)
    {
        int count = UnityEngine.Physics.RaycastNonAlloc(
            origin, direction, OcclusionHits, distance, mask, UnityEngine.QueryTriggerInteraction.Ignore);
        for (int index = 0; index < count; index++)
        {
            UnityEngine.Collider collider = OcclusionHits[index].collider;
            if (collider == null)
            {
                continue;
            }

            // Colliders under ignoreRoot, such as the viewer's or target's own body, are not
            // occluders.
            if (ignoreRoot != null && collider.transform.IsChildOf(ignoreRoot))
            {
                continue;
            }

            return true;
        }

        return false;
    }

    /// <summary>Whether <paramref name="point"/> lies within the cone's range and half angle.</summary>
    internal static bool IsPointInCone(PerceptionVector origin, PerceptionVector axis, PerceptionVector point,
        float halfAngleDegrees, float range)
    {
        float length = axis.Magnitude;
        PerceptionVector offset = point - origin;
        float distance = offset.Magnitude;
        // Zero range, negative angle, a zero-length axis, or a point on the origin all count as
        // outside.
        if (range <= 0f || halfAngleDegrees < 0f || length <= DegenerateLength || distance <= DegenerateLength)
        {
            return false;
        }

        // The tolerance admits a point exactly on the range boundary despite float error.
        if (distance > range + BoundaryTolerance)
        {
            return false;
        }

        // A half angle of 180 or more covers every direction, so only range matters.
        if (halfAngleDegrees >= NoConeLimitDegrees)
        {
            return true;
        }

        // The axis need not be normalized; dividing by both lengths gives the true cosine.
        double cosine = PerceptionVector.Dot(axis, offset) / ((double)length * distance);
        // Lowering the cosine limit slightly admits points lying exactly on the cone edge.
        double cosineLimit = System.Math.Cos(halfAngleDegrees * DegreesToRadians) - BoundaryTolerance;
        return cosine >= cosineLimit;
    }

    /// <summary>
    /// A beam exists only while held by this player, not pocketed, switched on, charged, and
    /// backed by an enabled emitter.
    /// </summary>
    internal static bool QualifiesAsActiveHeldBeam(bool heldByThisPlayer, bool pocketed,
        bool beingUsed, bool batteryUsable, bool lightEmitting)
    {
        return heldByThisPlayer && !pocketed && beingUsed && batteryUsable && lightEmitting;
    }

    /// <summary>Clamps a light's range and half spot angle to the beam limits.</summary>
    internal static void ClampBeam(float lightRange, float spotAngle, out float range, out float halfAngleDegrees)
    {
        // A range of 30 becomes 20; a spot angle of 50 gives half angle 25, clamped to 18.
        // Non-positive inputs become 0, which IsPointInCone rejects.
        range = lightRange > 0f ? System.Math.Min(lightRange, MaxBeamRange) : 0f;
        halfAngleDegrees = spotAngle > 0f ? System.Math.Min(spotAngle * 0.5f, MaxBeamHalfAngleDegrees) : 0f;
    }

    internal const float MaxBeamRange = 20f;
    internal const float MaxBeamHalfAngleDegrees = 18f;
    private const float NoConeLimitDegrees = 180f;
    private const float BoundaryTolerance = 0.0001f;
    private const float DegenerateLength = 0.0001f;
    private const double DegreesToRadians = 0.017453292519943295;
}
