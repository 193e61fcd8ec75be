// Stands in for the ZENRIRIXCore shared library: environmental noise facts and the service interface that consumes them.
namespace ZENRIRIXCore.Modules.Environment
{
    /// <summary>A world position without an engine dependency.</summary>
    public readonly struct NoisePosition
    {
        public NoisePosition(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; }

        public float Y { get; }

        public float Z { get; }
    }

    public readonly struct EnvironmentalNoiseEvent
    {
        public EnvironmentalNoiseEvent(string noiseKind, NoisePosition position, ulong causedByClientId)
        {
            NoiseKind = noiseKind ?? string.Empty;
            Position = position;
            CausedByClientId = causedByClientId;
        }

        /// <summary>A stable key such as "ship_horn".</summary>
        public string NoiseKind { get; }

        public NoisePosition Position { get; }

        /// <summary>ulong.MaxValue when the cause is unknown.</summary>
        public ulong CausedByClientId { get; }

        public bool IsValid => !string.IsNullOrEmpty(NoiseKind)
            && !float.IsNaN(Position.X) && !float.IsNaN(Position.Y) && !float.IsNaN(Position.Z)
            && !float.IsInfinity(Position.X) && !float.IsInfinity(Position.Y) && !float.IsInfinity(Position.Z);
    }

    public interface IEnvironmentalNoiseService
    {
        /// <summary>True when the noise was delivered to a listener.</summary>
        bool Report(EnvironmentalNoiseEvent noise);
    }
}
