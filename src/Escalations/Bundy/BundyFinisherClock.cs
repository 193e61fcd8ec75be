using System;

namespace TelviVia.Escalations.Bundy;

/// <summary>
/// Shared finite-time guards and pure timeline math for the timed-finisher presentation path.
/// Non-finite values are rejected by policy.
/// </summary>
internal static class BundyFinisherClock
{
    internal const double OneShotGraceSeconds = 0.35;

    /// <summary>Progress through a hold, clamped to [0, 1).</summary>
    internal static float NormalizedSample(double now, double start, double duration)
    {
        // A zero or negative duration, or any non-finite input, samples at the start of the hold
        // instead of dividing by zero or yielding NaN.
        if (!Finite(now) || !Finite(start) || !Finite(duration) || duration <= 0d) return 0f;
        // The upper bound stays just under 1 so a looping sample never wraps to frame 0, e.g.
        // now-start 12 over duration 10 gives 0.999999.
        return (float)Math.Max(0d, Math.Min(0.999999d, (now - start) / duration));
    }

    /// <summary>One-shot cue: play when <paramref name="serverNow"/> has reached <paramref name="at"/>
    /// and is inside the bounded catch-up grace. +inf is not-yet; -inf
    /// and NaN are malformed and skip terminally.</summary>
    internal static BundyFinisherCue OneShot(double serverNow, double at, double grace, out double offset)
    {
        offset = 0d;
        // A non-finite server clock only waits; the cue may still play once the clock is valid.
        if (!Finite(serverNow) || double.IsPositiveInfinity(at)) return BundyFinisherCue.NotYet;
        if (double.IsNaN(at) || double.IsNegativeInfinity(at)) return BundyFinisherCue.Skip;
        if (serverNow < at) return BundyFinisherCue.NotYet;
        double lateness = serverNow - at;
        // A negative or non-finite grace counts as zero, so only an exact-time arrival plays. For
        // example, at 5.0 with now 5.2 and grace 0.35 plays at offset 0.2, while now 5.4 skips.
        if (lateness > Math.Max(0d, Finite(grace) ? grace : 0d)) return BundyFinisherCue.Skip;
        offset = lateness;
        return BundyFinisherCue.Play;
    }

    /// <summary>Continuous cue: play inside [start, end), sample at the local offset.</summary>
    internal static BundyFinisherCue TimedBed(double serverNow, double bedStart, double bedEnd,
        out double offset)
    {
        offset = 0d;
        if (!Finite(serverNow)) return BundyFinisherCue.NotYet;
        // A NaN or non-increasing end means the bed can never play, so it is skipped for good, not
        // deferred. A +inf end is allowed and plays indefinitely.
        if (!Finite(bedStart) || double.IsNaN(bedEnd) || bedEnd <= bedStart) return BundyFinisherCue.Skip;
        if (serverNow < bedStart) return BundyFinisherCue.NotYet;
        if (serverNow >= bedEnd) return BundyFinisherCue.Skip;
        offset = serverNow - bedStart;
        return BundyFinisherCue.Play;
    }

    /// <summary>
    /// Clip-relative length of the cut window in seconds: catalog duration × the normalized kill
    /// time, each with its fallback, clamped to the cut-window bounds.
    /// </summary>
    internal static double CutWindowSeconds(double catalogDuration, double killNormalizedTime)
    {
        // Durations of 0.1 s or less are treated as missing, matching the rule in FromKillTime.
        double duration = Finite(catalogDuration) && catalogDuration > 0.1d
            ? catalogDuration
            : BundyFinisherTimeline.CutFallbackSeconds;
        double normalized = Finite(killNormalizedTime) && killNormalizedTime > 0d
            ? Clamp01(killNormalizedTime)
            : BundyFinisherTimeline.CutFallbackNormalized;
        // For example, a 10 s clip at kill time 0.7 gives 7 s; a 10 s clip at 0.9 clamps to 8 s.
        return Math.Clamp(duration * normalized, BundyFinisherTimeline.CutMinSeconds,
            BundyFinisherTimeline.CutMaxSeconds);
    }

    /// <summary>
    /// Blood onset: a full burst inside the one-shot grace, sustained-only when later,
    /// skipped once the kill is due.
    /// </summary>
    internal static BundyFinisherBloodOnset BloodOnset(double serverNow, double bloodAt, double killAt,
        double grace)
    {
        if (!Finite(serverNow) || double.IsPositiveInfinity(bloodAt)) return BundyFinisherBloodOnset.NotYet;
        if (double.IsNaN(bloodAt) || double.IsNegativeInfinity(bloodAt)) return BundyFinisherBloodOnset.Skip;
        if (serverNow < bloodAt) return BundyFinisherBloodOnset.NotYet;
        // Blood that starts at or after the kill would be hidden by it, so it is dropped. This
        // check also covers the window where OneShot would have played.
        if (double.IsNaN(killAt) || serverNow >= killAt) return BundyFinisherBloodOnset.Skip;
        // Past the grace, the burst is not replayed late; only the sustained effect runs.
        return OneShot(serverNow, bloodAt, grace, out _) == BundyFinisherCue.Play
            ? BundyFinisherBloodOnset.Full
            : BundyFinisherBloodOnset.SustainedOnly;
    }

    /// <summary>Non-NaN and non-infinite; explicit because NaN fails every ordinary comparison.</summary>
    internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    internal static double Clamp01(double value) => Math.Max(0d, Math.Min(1d, value));
}
