/*
 * Plain float 3D vector with magnitude, a horizontal projection, a dot product, addition,
 * subtraction and scaling; FlashlightBeamAwareness converts Unity vectors into it and back, and
 * its cone test uses Dot and Magnitude.
 */
namespace TelviVia.Escalations._Shared;

/// <summary>
/// Value vector shared by player-awareness detectors. Keeping beam mathematics free of Unity
/// types keeps these rules directly testable.
/// </summary>
internal readonly struct PerceptionVector
{
    internal readonly float X;
    internal readonly float Y;
    internal readonly float Z;

    internal PerceptionVector(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    /// <summary>
    /// Components are widened to double before squaring, so large values do not overflow the sum;
    /// (3,4,0) gives 5.
    /// </summary>
    internal float Magnitude => (float)System.Math.Sqrt((double)X * X + (double)Y * Y + (double)Z * Z);

    /// <summary>
    /// Drops the vertical Y component, projecting onto the XZ plane: (1,2,3) becomes (1,0,3).
    /// </summary>
    internal PerceptionVector Horizontal => new PerceptionVector(X, 0f, Z);

    internal static float Dot(PerceptionVector a, PerceptionVector b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static PerceptionVector operator +(PerceptionVector a, PerceptionVector b) =>
        new PerceptionVector(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static PerceptionVector operator -(PerceptionVector a, PerceptionVector b) =>
        new PerceptionVector(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static PerceptionVector operator *(PerceptionVector a, float scale) =>
        new PerceptionVector(a.X * scale, a.Y * scale, a.Z * scale);

    public static PerceptionVector operator *(float scale, PerceptionVector a) => a * scale;
}
