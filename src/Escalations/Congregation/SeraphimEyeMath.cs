/*
 * Computes gaze directions for a Seraphim eye without engine types. Advance is the per-frame entry
 * point: it picks a mode (target, travel or idle) with hysteresis, chooses a desired direction,
 * limits it to a 75-degree cone around the horizontal facing, and turns the current gaze toward it
 * at a capped rate. FilterVelocity smooths the travel velocity fed into it, and BlendWeight eases
 * the whole effect in after the rise. Zero, NaN and infinite vectors are handled by TryNormalize
 * returning false, with fallbacks chosen at each call site.
 */
namespace TelviVia.Escalations.Congregation;

using System;

/// <summary>
/// Immutable three-float vector with only the operations the aim math needs.
/// </summary>
internal readonly struct SeraphimEyeVector
{
    public readonly float X;
    public readonly float Y;
    public readonly float Z;
    internal SeraphimEyeVector(float x, float y, float z) { X = x; Y = y; Z = z; }

    internal float SqrMagnitude => X * X + Y * Y + Z * Z;
    internal float Magnitude => (float)Math.Sqrt(SqrMagnitude);
    internal static float Dot(SeraphimEyeVector a, SeraphimEyeVector b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    internal static SeraphimEyeVector Cross(SeraphimEyeVector a, SeraphimEyeVector b)
        => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    public static SeraphimEyeVector operator +(SeraphimEyeVector a, SeraphimEyeVector b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static SeraphimEyeVector operator -(SeraphimEyeVector a, SeraphimEyeVector b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static SeraphimEyeVector operator *(SeraphimEyeVector a, float scale) => new(a.X * scale, a.Y * scale, a.Z * scale);
}

internal static class SeraphimEyeAim
{
    internal const float MaxTurnDegreesPerSecond = 180f;
    internal const float MaxEyeDeflectionDegrees = 75f;
    internal const float TravelConeHysteresisDegrees = 5f;
    internal const float MovingEnterSpeed = 3f;
    internal const float MovingExitSpeed = 2.25f;
    internal const float VelocitySmoothingSeconds = 0.2f;
    internal const float TeleportSpeed = 80f;
    internal const float BlendInSeconds = 0.6f;
    internal const float SidecarFacingYawDegrees = 180f;
    internal static readonly SeraphimEyeVector MainEyeLocalGazeAxis = new(0f, 1f, 0f);

    private const float DegreesToRadians = 0.017453292f;
    private const float RadiansToDegrees = 57.29578f;
    private const float MinUsableSqrMagnitude = 1e-12f;
    private const float AntiparallelTolerance = 1e-5f;

    internal static SeraphimEyeAimMode SelectMode(bool hasTargetPoint, float travelSpeed, float travelAngleFromForwardDegrees, SeraphimEyeAimMode previous)
    {
        // A target point always wins. Otherwise, entering travel needs speed at or above 3 within
        // 70 degrees of forward, while staying in travel only needs 2.25 within 75 degrees, so
        // small changes near the limits do not flip the mode.
        if (hasTargetPoint) return SeraphimEyeAimMode.Target;
        bool wasTravel = previous == SeraphimEyeAimMode.Travel;
        float minSpeed = wasTravel ? MovingExitSpeed : MovingEnterSpeed;
        float maxAngle = wasTravel ? MaxEyeDeflectionDegrees : (MaxEyeDeflectionDegrees - TravelConeHysteresisDegrees);
        return travelSpeed >= minSpeed && travelAngleFromForwardDegrees <= maxAngle
            ? SeraphimEyeAimMode.Travel
            : SeraphimEyeAimMode.Idle;
    }

    internal static SeraphimEyeVector Advance(
        SeraphimEyeVector gaze,
        SeraphimEyeAimMode previous,
        bool hasTargetPoint,
        SeraphimEyeVector targetDirection,
        SeraphimEyeVector travelVelocity,
        SeraphimEyeVector facingForward,
        float deltaTime,
        out SeraphimEyeAimMode mode)
    {
        // Facing is flattened by dropping Y, so the cone is centred on the horizontal forward
        // direction.
        var facing = new SeraphimEyeVector(facingForward.X, 0f, facingForward.Z);
        mode = SelectMode(hasTargetPoint, travelVelocity.Magnitude, AngleDegrees(travelVelocity, facing), previous);
        var desired = mode == SeraphimEyeAimMode.Target ? targetDirection :
                      mode == SeraphimEyeAimMode.Travel ? travelVelocity : facing;
        desired = ClampToCone(desired, facing, MaxEyeDeflectionDegrees);
        var next = StepGaze(gaze, desired, deltaTime, ShouldSnap(previous, mode));
        // Clamped again because the stepped gaze starts from the previous gaze, which may lie
        // outside the cone after the facing changes.
        return ClampToCone(next, facing, MaxEyeDeflectionDegrees);
    }

    internal static SeraphimEyeVector ClampToCone(SeraphimEyeVector direction, SeraphimEyeVector forward, float halfAngleDegrees)
    {
        var hasDirection = TryNormalize(direction, out var a);
        // If forward is unusable the direction is returned unclamped, and if both are unusable the
        // result is the zero vector.
        if (!TryNormalize(forward, out var f)) return hasDirection ? a : default;
        if (!hasDirection) return f;
        var half = halfAngleDegrees * DegreesToRadians;
        float c = (float)Math.Cos(half);
        float dot = SeraphimEyeVector.Dot(f, a);
        if (dot >= c) return a;
        // Above the limit, the result is rebuilt on the cone edge in the plane of forward and
        // direction; for a direction at 90 degrees the result sits 75 degrees from forward, turned
        // toward it.
        var perp = a - f * dot;
        float sin = perp.Magnitude;
        // When the direction points straight backwards the plane is undefined, so any
        // perpendicular from AntiparallelTangent is used.
        var axis = sin > AntiparallelTolerance ? perp * (1f / sin) : AntiparallelTangent(f);
        return TryNormalize(f * c + axis * (float)Math.Sin(half), out var n) ? n : f;
    }

    internal static bool ShouldSnap(SeraphimEyeAimMode previous, SeraphimEyeAimMode next)
        => next == SeraphimEyeAimMode.Target && previous != SeraphimEyeAimMode.Target;

    internal static SeraphimEyeVector FilterVelocity(SeraphimEyeVector previousFiltered, SeraphimEyeVector displacement, float deltaTime)
    {
        // A zero, negative or NaN delta leaves the filter unchanged.
        if (!(deltaTime > 0f)) return previousFiltered;
        float maxStep = TeleportSpeed * deltaTime;
        // A jump faster than 80 units per second, for example more than 1.6 units in 0.02 s, or a
        // NaN displacement, resets the velocity to zero.
        if (!(displacement.SqrMagnitude <= maxStep * maxStep)) return default;
        if (!IsFinite(previousFiltered)) previousFiltered = default;
        var instantaneous = displacement * (1f / deltaTime);
        // Exponential smoothing that does not depend on frame rate: at 0.02 s, alpha = 1 - e^-0.1,
        // about 0.095 of the gap closed per frame.
        float alpha = 1f - (float)Math.Exp(-deltaTime / VelocitySmoothingSeconds);
        return previousFiltered + (instantaneous - previousFiltered) * alpha;
    }

    internal static SeraphimEyeVector StepGaze(SeraphimEyeVector current, SeraphimEyeVector desired, float deltaTime, bool snap)
    {
        var hasCurrent = TryNormalize(current, out var c);
        if (!TryNormalize(desired, out var d)) return hasCurrent ? c : current;
        if (snap || !hasCurrent) return d;
        // The turn limit is pi radians per second, that is 180 degrees per second, so 0.02 s
        // allows about 3.6 degrees.
        float maxAngle = (float)Math.PI * deltaTime;
        if (!(maxAngle > 0f)) return c;
        float dot = SeraphimEyeVector.Dot(c, d);
        var perpendicular = d - c * dot;
        float remaining = perpendicular.Magnitude;
        // Atan2 of the perpendicular length and the dot gives the remaining angle; if it is within
        // the step the gaze lands exactly on the desired direction.
        if ((float)Math.Atan2(remaining, dot) <= maxAngle) return d;
        var axis = remaining > AntiparallelTolerance ? perpendicular * (1f / remaining) : AntiparallelTangent(c);
        return TryNormalize(c * (float)Math.Cos(maxAngle) + axis * (float)Math.Sin(maxAngle), out var n) ? n : c;
    }

    internal static float BlendWeight(double now, double riseStart, float riseDuration, float handoffSeconds, bool dead)
    {
        if (dead) return 0f;
        // Zero until the rise plus the handoff has finished, then a smoothstep over 0.6 s; at a
        // raw value of 0.5 the weight is 0.5, and at 0.25 it is 0.15625.
        double raw = (now - (riseStart + riseDuration + handoffSeconds)) / BlendInSeconds;
        if (!(raw > 0d)) return 0f;
        if (raw >= 1d) return 1f;
        float x = (float)raw;
        return x * x * (3f - 2f * x);
    }

    internal static bool TryNormalize(SeraphimEyeVector value, out SeraphimEyeVector normalized)
    {
        float sqr = value.SqrMagnitude;
        // The negated comparison also rejects NaN, so vectors that are tiny, NaN or infinite all
        // fail.
        if (!(sqr > MinUsableSqrMagnitude) || float.IsInfinity(sqr))
        {
            normalized = default;
            return false;
        }
        normalized = value * (1f / (float)Math.Sqrt(sqr));
        return true;
    }

    private static bool IsFinite(SeraphimEyeVector value)
    {
        // A single sum is enough, because any NaN or infinite component makes the sum non-finite.
        float sum = value.X + value.Y + value.Z;
        return !(float.IsNaN(sum) || float.IsInfinity(sum));
    }

    private static float AngleDegrees(SeraphimEyeVector a, SeraphimEyeVector b)
        => (float)Math.Atan2(SeraphimEyeVector.Cross(a, b).Magnitude, SeraphimEyeVector.Dot(a, b)) * RadiansToDegrees;

    private static SeraphimEyeVector AntiparallelTangent(SeraphimEyeVector from)
    {
        // Takes world up with the from component removed, then crosses it with from to get a unit
        // perpendicular; if from is vertical it falls back to world X, and finally to world Z.
        if (TryNormalize(new SeraphimEyeVector(0f, 1f, 0f) - from * from.Y, out var t0) &&
            TryNormalize(SeraphimEyeVector.Cross(t0, from), out var t1))
            return t1;
        return TryNormalize(new SeraphimEyeVector(1f, 0f, 0f) - from * from.X, out t1)
            ? t1
            : new SeraphimEyeVector(0f, 0f, 1f);
    }
}
