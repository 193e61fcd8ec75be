namespace TelviVia.Contracts.Payload;

/// <summary>
/// While a handle is in reach, keeps the body yaw near the cart's pushing direction:
/// first person may look around within a free-look range, third person faces straight ahead.
/// </summary>
internal static class PayloadPushLook
{
    internal const float FreeLookMaxYaw = 100f;

    internal static float BodyYaw(float currentYaw, float cartYaw, bool thirdPerson, bool handleInReach)
    {
        if (!handleInReach || !PayloadCartMotionMath.IsFinite(currentYaw) || !PayloadCartMotionMath.IsFinite(cartYaw))
            return currentYaw;

        // The pushing forward direction faces opposite the cart's yaw.
        float forward = cartYaw + 180f;
        // Third person allows no yaw offset from forward; first person allows up to 100 degrees
        // either side.
        float allowed = thirdPerson ? 0f : FreeLookMaxYaw;
        float offset = PayloadCartMotionMath.DeltaDegrees(forward, currentYaw);
        if (System.Math.Abs(offset) <= allowed)
            return currentYaw;
        // Clamps the yaw to the nearest edge of the allowed range around forward.
        return forward + System.Math.Max(-allowed, System.Math.Min(allowed, offset));
    }
}
