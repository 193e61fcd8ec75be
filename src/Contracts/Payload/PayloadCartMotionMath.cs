using System;
using UnityEngine;

namespace TelviVia.Contracts.Payload;

/// <summary>
/// The cart's motion rules as plain numbers: grounding, falling, drive and haul speeds, wheel
/// support and ledges, and the geometry of a cart coupled to its pusher at the handle. The cart's
/// drive forward is its local -Z; the handle stands FollowDistance along +Z (the yaw direction).
/// </summary>
internal static class PayloadCartMotionMath
{
    /// <summary>The 4.6 m/s walk that the push speed multiplier is relative to.</summary>
    internal const float WalkReferenceSpeed = 4.6f;
    internal const float Gravity = 9.81f;
    internal const float TerminalFallSpeed = 25f;
    /// <summary>Highest step down the wheels ride over without it counting as a ledge.</summary>
    internal const float MaxStepDownMeters = 0.3f;
    /// <summary>Steepest grade a stride may descend on top of the step allowance.</summary>
    internal const float MaxDescentGrade = 0.7f;

    private const float NpcAcceleration = 3f;
    private const float NpcDeceleration = 6f;
    private const float PlayerAcceleration = 6f;
    private const float PlayerDeceleration = 10f;
    private const float LateralDampingPerSecond = 8f;
    private const float LandingToleranceMeters = 0.02f;
    private const float StickToleranceMeters = 0.1f;
    private const float HaulSlowdownDegrees = 45f;

    /// <summary>
    /// One step of a manoeuvre, from one pose to the next: true when the step is clear.
    /// </summary>
    internal delegate bool ManoeuvreProbe(float fromX, float fromZ, float fromYaw, float toX, float toZ, float toYaw);

    /// <summary>
    /// Wheel heights under the four corners and which of them hit ground: front-left 1,
    /// front-right 2, rear-left 4, rear-right 8. Unread stands for a pose with no sampled ground.
    /// </summary>
    internal readonly struct WheelContacts
    {
        internal static readonly WheelContacts Unread = default;

        internal readonly int Mask;
        internal readonly float FrontLeftY;
        internal readonly float FrontRightY;
        internal readonly float RearLeftY;
        internal readonly float RearRightY;

        internal WheelContacts(int mask, float frontLeftY, float frontRightY, float rearLeftY, float rearRightY)
        {
            Mask = mask;
            FrontLeftY = frontLeftY;
            FrontRightY = frontRightY;
            RearLeftY = rearLeftY;
            RearRightY = rearRightY;
        }

        internal bool IsRead => Mask != 0;

        internal float HeightAt(int wheel)
        {
            switch (wheel)
            {
                case 0: return FrontLeftY;
                case 1: return FrontRightY;
                case 2: return RearLeftY;
                default: return RearRightY;
            }
        }
    }

    internal static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>Signed shortest turn from one yaw to another, in -180..180.</summary>
    internal static float DeltaDegrees(float fromDegrees, float toDegrees)
    {
        return Mathf.DeltaAngle(fromDegrees, toDegrees);
    }

    /// <summary>
    /// A full diagonal pair of wheels on fresh ground spans the cart's centre, so it carries the
    /// cart; three or four wheels always include one.
    /// </summary>
    internal static bool HasStableSupport(int freshMask)
    {
        return (freshMask & 0b1001) == 0b1001 || (freshMask & 0b0110) == 0b0110;
    }

    /// <summary>
    /// Whether the cart at rootY may stand on supportRootY (the support height plus the root's
    /// lift). A grounded cart sticks to support up to 0.1 m below it; an airborne one lands only
    /// once it has come down to the support. Support more than a step above the root is a wall.
    /// </summary>
    internal static bool CanGround(int freshMask, float rootY, float supportRootY, bool wasGrounded)
    {
        if (freshMask == 0)
        {
            return false;
        }

        float gap = rootY - supportRootY;
        if (gap < -MaxStepDownMeters)
        {
            return false;
        }

        return gap <= (wasGrounded ? StickToleranceMeters : LandingToleranceMeters);
    }

    /// <summary>Vertical speed after one step of gravity, capped at the terminal fall speed.</summary>
    internal static float FallSpeed(float verticalSpeed, float dt)
    {
        return Mathf.Max(verticalSpeed - Gravity * dt, -TerminalFallSpeed);
    }

    /// <summary>
    /// The root height that keeps the cart's take-off offset to its hopping pusher, never below
    /// floorY.
    /// </summary>
    internal static float HopFollowRootY(float rootTakeoffY, float pusherTakeoffY, float pusherY, float floorY)
    {
        return Mathf.Max(rootTakeoffY + (pusherY - pusherTakeoffY), floorY);
    }

    /// <summary>
    /// Speed toward a stop point: up to maxSpeed, reached at acceleration per second, and eased
    /// down linearly over the last easeDistance of the remaining distance.
    /// </summary>
    internal static float EasedSpeed(float currentSpeed, float remaining, float maxSpeed, float acceleration, float easeDistance, float dt)
    {
        float target = maxSpeed * Mathf.Clamp01(Mathf.Max(0f, remaining) / Mathf.Max(0.001f, easeDistance));
        return Mathf.MoveTowards(Mathf.Max(0f, currentSpeed), target, acceleration * dt);
    }

    /// <summary>
    /// The drive speed a pusher's input asks for: the walk reference times the push multiplier,
    /// slowed further by the reverse multiplier when backing up.
    /// </summary>
    internal static float PlayerTargetSpeed(float forwardInput, float pushSpeedMultiplier, float reverseInputMultiplier)
    {
        float input = Mathf.Clamp(forwardInput, -1f, 1f);
        float speed = input * WalkReferenceSpeed * pushSpeedMultiplier;
        return input < 0f ? speed * reverseInputMultiplier : speed;
    }

    /// <summary>An NPC pusher's speed along the drive after one step.</summary>
    internal static float DriveSpeed(float currentSpeed, float targetSpeed, float dt)
    {
        return Mathf.MoveTowards(currentSpeed, targetSpeed, Rate(currentSpeed, targetSpeed, NpcAcceleration, NpcDeceleration) * dt);
    }

    /// <summary>A player pusher's speed along the drive after one step; snappier than an NPC's.</summary>
    internal static float PlayerDriveSpeed(float carriedSpeed, float targetSpeed, float dt)
    {
        return Mathf.MoveTowards(carriedSpeed, targetSpeed, Rate(carriedSpeed, targetSpeed, PlayerAcceleration, PlayerDeceleration) * dt);
    }

    /// <summary>
    /// Splits a planar velocity into its speed along the drive axis (fx, fz) and its sideways
    /// speed along (fz, -fx); the sideways part is damped for the step.
    /// </summary>
    internal static void CarryAlongAxis(float vx, float vz, float fx, float fz, float dt, out float along, out float lateral)
    {
        along = vx * fx + vz * fz;
        lateral = (vx * fz - vz * fx) * Mathf.Max(0f, 1f - LateralDampingPerSecond * dt);
    }

    /// <summary>
    /// +1 while the push walk moves forward, -1 when it clearly backs up (the forward speed is
    /// more than a quarter of the horizontal speed backwards).
    /// </summary>
    internal static float PushWalkDirectionSign(float forwardSpeed, float horizontalSpeed)
    {
        return forwardSpeed < -0.25f * Mathf.Max(0f, horizontalSpeed) ? -1f : 1f;
    }

    /// <summary>
    /// The haul speed while the cart turns toward wantYaw: full speed once aligned, slowed by the
    /// part of the turn this step cannot make, stopped past 45 degrees of it.
    /// </summary>
    internal static float CoupledHaulSpeed(float cartYaw, float wantYaw, float maxSpeed, float turnRateDegreesPerSecond, float dt)
    {
        float pending = Mathf.Max(0f, Mathf.Abs(DeltaDegrees(cartYaw, wantYaw)) - turnRateDegreesPerSecond * dt);
        return maxSpeed * Mathf.Clamp01(1f - pending / HaulSlowdownDegrees);
    }

    /// <summary>
    /// The yaw to travel along (dx, dz): pushed forward (yaw pointing away from the travel) or
    /// backed (yaw along it), whichever is the shorter turn from the current yaw.
    /// </summary>
    internal static float RouteChassisYaw(float yaw, float dx, float dz)
    {
        if (dx * dx + dz * dz < 1e-8f)
        {
            return yaw;
        }

        float along = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
        float pushed = along + 180f;
        return Mathf.Abs(DeltaDegrees(yaw, pushed)) <= Mathf.Abs(DeltaDegrees(yaw, along))
            ? yaw + DeltaDegrees(yaw, pushed)
            : yaw + DeltaDegrees(yaw, along);
    }

    /// <summary>The handle point, followDistance along the yaw from the cart root.</summary>
    internal static void CartHandlePoint(float x, float z, float yawDegrees, float followDistance, out float handleX, out float handleZ)
    {
        float radians = yawDegrees * Mathf.Deg2Rad;
        handleX = x + Mathf.Sin(radians) * followDistance;
        handleZ = z + Mathf.Cos(radians) * followDistance;
    }

    /// <summary>The root after the cart turns by deltaYawDegrees about a fixed handle.</summary>
    internal static void PivotAboutHandle(float x, float z, float handleX, float handleZ, float deltaYawDegrees, out float resultX, out float resultZ)
    {
        float radians = deltaYawDegrees * Mathf.Deg2Rad;
        float sin = Mathf.Sin(radians);
        float cos = Mathf.Cos(radians);
        float dx = x - handleX;
        float dz = z - handleZ;
        // Unity's yaw turns clockwise seen from above: (x, z) goes to (x cos + z sin, z cos - x sin).
        resultX = handleX + dx * cos + dz * sin;
        resultZ = handleZ + dz * cos - dx * sin;
    }

    /// <summary>
    /// A coupled manoeuvre: the cart first turns about its handle toward targetYaw in steps of
    /// stepDegrees, then runs the signed distance along its drive axis in strides of at most
    /// strideMetres. Every step is offered to the probe; the first refused step ends the
    /// manoeuvre where it stands. True when the whole turn and run were made.
    /// </summary>
    internal static bool ResolveCoupledManoeuvre(
        float x,
        float z,
        float yawDegrees,
        float followDistance,
        float targetYawDegrees,
        float stepDegrees,
        float run,
        float strideMetres,
        ManoeuvreProbe probe,
        out float resultX,
        out float resultZ,
        out float resultYaw,
        out float resultRun)
    {
        resultX = x;
        resultZ = z;
        resultYaw = yawDegrees;
        resultRun = 0f;

        float turn = DeltaDegrees(yawDegrees, targetYawDegrees);
        int turnSteps = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(turn) / Mathf.Max(0.01f, stepDegrees)));
        if (Mathf.Abs(turn) > 0.0001f)
        {
            CartHandlePoint(x, z, yawDegrees, followDistance, out float handleX, out float handleZ);
            for (int step = 1; step <= turnSteps; step++)
            {
                float nextYaw = yawDegrees + turn * step / turnSteps;
                PivotAboutHandle(x, z, handleX, handleZ, nextYaw - yawDegrees, out float nextX, out float nextZ);
                if (probe != null && !probe(resultX, resultZ, resultYaw, nextX, nextZ, nextYaw))
                {
                    return false;
                }

                resultX = nextX;
                resultZ = nextZ;
                resultYaw = nextYaw;
            }
        }

        if (Mathf.Abs(run) <= 0.0001f)
        {
            return true;
        }

        float radians = resultYaw * Mathf.Deg2Rad;
        // The drive axis is the cart's local -Z, away from the handle.
        float driveX = -Mathf.Sin(radians);
        float driveZ = -Mathf.Cos(radians);
        int strides = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(run) / Mathf.Max(0.01f, strideMetres)));
        float stride = run / strides;
        for (int step = 1; step <= strides; step++)
        {
            float nextX = resultX + driveX * stride;
            float nextZ = resultZ + driveZ * stride;
            if (probe != null && !probe(resultX, resultZ, resultYaw, nextX, nextZ, resultYaw))
            {
                return false;
            }

            resultX = nextX;
            resultZ = nextZ;
            resultRun += stride;
        }

        return true;
    }

    /// <summary>
    /// Whether a stride of the given length leaves the ground: with no ground ahead, when the
    /// wheels ahead no longer span the cart, or when a wheel drops more than a step plus the
    /// steepest descent over the stride. Unread contacts at the start prove nothing, so they
    /// never report a ledge.
    /// </summary>
    internal static bool IsLedgeAhead(in WheelContacts from, bool hasAhead, in WheelContacts ahead, float strideMetres)
    {
        if (!from.IsRead)
        {
            return false;
        }

        if (!hasAhead || !ahead.IsRead || !HasStableSupport(ahead.Mask))
        {
            return true;
        }

        float allowedDrop = MaxStepDownMeters + Mathf.Max(0f, strideMetres) * MaxDescentGrade;
        for (int wheel = 0; wheel < 4; wheel++)
        {
            int bit = 1 << wheel;
            if ((from.Mask & bit) == 0 || (ahead.Mask & bit) == 0)
            {
                continue;
            }

            if (from.HeightAt(wheel) - ahead.HeightAt(wheel) > allowedDrop)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether the segment from (ax, az) to (bx, bz) comes within radius of the centre.</summary>
    internal static bool SegmentEntersDisc(float centerX, float centerZ, float radius, float ax, float az, float bx, float bz)
    {
        float sx = bx - ax;
        float sz = bz - az;
        float lengthSquared = sx * sx + sz * sz;
        float t = lengthSquared > 1e-8f
            ? Mathf.Clamp01(((centerX - ax) * sx + (centerZ - az) * sz) / lengthSquared)
            : 0f;
        float dx = ax + sx * t - centerX;
        float dz = az + sz * t - centerZ;
        return dx * dx + dz * dz <= radius * radius;
    }

    private static float Rate(float current, float target, float acceleration, float deceleration)
    {
        bool speedingUp = Math.Abs(target) > Math.Abs(current) && current * target >= 0f;
        return speedingUp ? acceleration : deceleration;
    }
}
