using System.Runtime.CompilerServices;

namespace TelviVia.Escalations.Bundy;

/// <summary>Local vertical shell tall enough to enclose each timed finisher body.</summary>
internal static class BundyFinisherClearancePolicy
{
    /// <summary>
    /// Every bool[] fits passed to SelectVariant must hold at least this many entries, or the scan
    /// indexes past its end.
    /// </summary>
    internal const int VariantCount    = 3;
    internal const float BodyRadius    = 0.30f;

    /// <summary>Structural envelope for a server-selected finisher body index.</summary>
    internal static Envelope GetEnvelope(int bodyIndex) =>
        bodyIndex switch
        {
            0 => new Envelope(forward: 1.08f, lateral: -0.43f, top: 2.09f),
            1 => new Envelope(forward: 1.39f, lateral: -0.13f, top: 2.12f),
            _ => new Envelope(forward: 2.11f, lateral: -0.34f, top: 3.41f),
        };

    /// <summary>The preferred variant when it fits, otherwise the first variant that fits, or -1.</summary>
    internal static int SelectVariant(int preferred, bool[] fits)
    {
        // An out-of-range preferred index is not an error; it falls through to the scan, which
        // returns the lowest index that fits.
        if (preferred >= 0 && preferred < VariantCount && fits[preferred]) return preferred;
        for (int i = 0; i < VariantCount; i++) if (fits[i]) return i;
        return -1;
    }

    /// <summary>Begin resolves the variant on the final victim pose. When the current pose does not
    /// fit, or no variant fits, the preferred variant stands.</summary>
    internal static int ResolveBeginVariant(int preferred, bool[] fits, bool fitsCurrent)
    {
        // With no fit on the current pose, the preferred variant is kept rather than swapped for
        // another that would not fit either.
        if (!fitsCurrent) return preferred;
        int candidate = SelectVariant(preferred, fits);
        // -1 never leaves Begin: when nothing fits, the preferred variant is used.
        return candidate >= 0 ? candidate : preferred;
    }

    internal readonly struct Envelope
    {
        internal readonly float Forward;
        internal readonly float Lateral;
        internal readonly float Top;

        internal Envelope(float forward, float lateral, float top)
        {
            Forward = forward;
            Lateral = lateral;
            Top = top;
        }
    }
}
