using System;
using System.Runtime.CompilerServices;

namespace TelviVia.Escalations.Bundy;

/// <summary>
/// Server-authored timeline for one timed Bundy finisher. Delays are relative to one absolute
/// start time; each client converts them to its own clock only when delivering that presentation.
/// This value deliberately contains no randomness or wall-clock behavior, so its policy is directly testable.
/// </summary>
internal readonly struct BundyFinisherTimeline
{
    /// <summary>Duration used when the catalog duration is missing.</summary>
    internal const double FallbackDurationSeconds = 10.0;
    internal const double FallbackRecoverSeconds = 14.0;

    /// <summary>Earliest kill delay, and the lead used when no kill time is given.</summary>
    internal const double KillLeadSeconds = 0.25;
    internal const double RecoverTailSeconds = 0.18;
    internal const double GrabFallbackSeconds = 1.50;
    internal const double EventLeadSeconds = 0.05;
    /// <summary>Fallback cut-window length.</summary>
    internal const double CutFallbackSeconds = 3.2d;
    /// <summary>Fallback fraction of the catalog clip at which the cut window ends,
    /// used when no kill time is given.</summary>
    internal const double CutFallbackNormalized = 0.78d;
    internal const double CutMinSeconds = 0.6d;
    internal const double CutMaxSeconds = 8.0d;

    internal readonly double Start;
    internal readonly double Duration;
    internal readonly double KillDelay;
    internal readonly double RecoverDelay;
    internal readonly double BloodDelay;
    internal readonly double GrabDelay;
    /// <summary>Cut-window end: chainsaw off, gore bed and removal begin (seconds after the start).</summary>
    internal readonly double CutDelay;

    private BundyFinisherTimeline(double start, double duration, double killDelay,
        double recoverDelay, double bloodDelay, double grabDelay, double cutDelay)
    {
        Start = start;
        Duration = duration;
        KillDelay = killDelay;
        RecoverDelay = recoverDelay;
        BloodDelay = bloodDelay;
        GrabDelay = grabDelay;
        CutDelay = cutDelay;
    }

    /// <summary>
    /// Delays are not checked here; milestone checks test each due time for NaN separately.
    /// </summary>
    internal bool IsValid => BundyFinisherClock.Finite(Start)
        && BundyFinisherClock.Finite(Duration) && Duration > 0d;

    /// <summary>Authoritative timeline from the catalog clip duration and the body's normalized kill time.</summary>
    internal static BundyFinisherTimeline FromCatalog(double start, double catalogDuration,
        int bodyIndex) =>
        FromKillTime(start, catalogDuration, BundyFinisherKillTime.Normalized(bodyIndex));

    /// <summary>Timeline construction from one explicit normalized kill time.</summary>
    internal static BundyFinisherTimeline FromKillTime(double start, double catalogDuration,
        double killNormalizedTime)
    {
        double duration = BundyFinisherClock.Finite(catalogDuration) && catalogDuration > 0.1d
            ? catalogDuration : FallbackDurationSeconds;
        // With no kill time given, the kill falls KillLeadSeconds before the clip end. For a 10 s
        // clip, progress is 0.975, which puts the kill at 9.75 s.
        double killProgress = BundyFinisherClock.Finite(killNormalizedTime) && killNormalizedTime > 0d
            ? BundyFinisherClock.Clamp01(killNormalizedTime)
            : BundyFinisherClock.Clamp01((duration - KillLeadSeconds) / Math.Max(0.01d, duration));
        double kill = Math.Max(KillLeadSeconds, duration * killProgress);
        // Recover always lands at least EventLeadSeconds after the kill, even when the kill falls
        // past the clip end.
        double recover = Math.Max(kill + EventLeadSeconds, duration + RecoverTailSeconds);
        // Blood is aimed at 38% of the clip and kept between 0.45 s and 0.35 s before the kill.
        // For a 10 s clip killing at 7 s, blood is at 3.8 s. When the kill is earlier than 0.8 s,
        // both bounds collapse to 0.45 s.
        double blood = Math.Clamp(duration * 0.38d, 0.45d, Math.Max(0.45d, kill - 0.35d));
        return new BundyFinisherTimeline(start, duration, kill, recover, blood, GrabFallbackSeconds,
            BundyFinisherClock.CutWindowSeconds(catalogDuration, killNormalizedTime));
    }

    /// <summary>
    /// Timeline when the animation beat arrived without the paired verdict. Its duration is the
    /// recover delay, the cut window is the fallback, and blood is never produced here.
    /// </summary>
    internal static BundyFinisherTimeline Unpaired(double start, double killDelay, double recoverDelay,
        double grabDelay) =>
        new(start, recoverDelay, killDelay, recoverDelay, double.PositiveInfinity, grabDelay,
            CutFallbackSeconds);

    internal double DelayOf(BundyFinisherMilestone milestone) => milestone switch
    {
        BundyFinisherMilestone.Grab => GrabDelay,
        BundyFinisherMilestone.Blood => BloodDelay,
        BundyFinisherMilestone.Kill => KillDelay,
        BundyFinisherMilestone.Recover => RecoverDelay,
        BundyFinisherMilestone.CutEnd => CutDelay,
        _ => double.PositiveInfinity,
    };

    internal double At(BundyFinisherMilestone milestone) => Start + DelayOf(milestone);

    internal bool IsDue(double serverNow, BundyFinisherMilestone milestone)
    {
        double due = At(milestone);
        return IsValid && BundyFinisherClock.Finite(serverNow)
            && !double.IsNaN(due) && serverNow >= due;
    }

    /// <summary>True while the milestone lies further ahead than the event lead; reports the time left.</summary>
    internal bool ShouldDeferEvent(double serverNow, BundyFinisherMilestone milestone, out double remaining)
    {
        remaining = 0d;
        double due = At(milestone);
        if (!IsValid || !BundyFinisherClock.Finite(serverNow) || double.IsNaN(due) ||
            serverNow + EventLeadSeconds >= due) return false;
        remaining = due - serverNow;
        return true;
    }

    internal BundyFinisherPhase PhaseAt(double serverNow)
    {
        if (!IsValid || !BundyFinisherClock.Finite(serverNow) || serverNow < Start) return BundyFinisherPhase.Pending;
        // Ended is checked first because recover can lie beyond Start + Duration.
        if (IsDue(serverNow, BundyFinisherMilestone.Recover)) return BundyFinisherPhase.Ended;
        // Past the clip's duration but before recover is due: still presenting.
        if (serverNow >= Start + Duration) return BundyFinisherPhase.Recover;
        // Blood sits between entry and kill, so Cutting spans from blood to kill.
        return IsDue(serverNow, BundyFinisherMilestone.Kill)
            ? BundyFinisherPhase.Killed
            : IsDue(serverNow, BundyFinisherMilestone.Blood)
                ? BundyFinisherPhase.Cutting
                : BundyFinisherPhase.Entry;
    }

    internal float NormalizedAt(double serverNow) =>
        BundyFinisherClock.NormalizedSample(serverNow, Start, Duration);

    internal bool IsPresentationOver(double serverNow) =>
        IsDue(serverNow, BundyFinisherMilestone.Recover);

    /// <summary>Presentation over for a participant that does not run the action.</summary>
    internal bool EndsPresentationLocally(double serverNow, bool runsAction) =>
        !runsAction && IsPresentationOver(serverNow);
}

/// <summary>
/// Local trigger schedule for the in-hold gore bed and its removal clock, derived and
/// clamped from a timeline.
/// </summary>
internal readonly struct BundyFinisherGoreSchedule
{
    /// <summary>Seconds from the timeline start to gore application.</summary>
    internal const double BedLeadSeconds = 0.18;
    /// <summary>Earliest gore removal after the timeline start.</summary>
    internal const double RemoveEarliestSeconds = 0.35;

    internal readonly double ImpactAt;
    internal readonly double BedStart;
    internal readonly double CutEnd;
    internal readonly double RemoveAt;

    private BundyFinisherGoreSchedule(double impactAt, double bedStart, double cutEnd, double removeAt)
    {
        ImpactAt = impactAt;
        BedStart = bedStart;
        CutEnd = cutEnd;
        RemoveAt = removeAt;
    }

    /// <summary>
    /// Impact at the timeline start, bed shortly after, removal at the cut-window end less the
    /// lead but no earlier than the removal floor.
    /// </summary>
    internal static BundyFinisherGoreSchedule From(in BundyFinisherTimeline timeline,
        double removeLeadSeconds)
    {
        double start = timeline.Start;
        double cutEnd = timeline.At(BundyFinisherMilestone.CutEnd);
        double leadBeats = BundyFinisherClock.Finite(removeLeadSeconds)
            ? Math.Max(0d, removeLeadSeconds) : 0d;
        return new BundyFinisherGoreSchedule(
            impactAt: start,
            bedStart: start + BedLeadSeconds,
            cutEnd: cutEnd,
            removeAt: Math.Max(start + RemoveEarliestSeconds, cutEnd - leadBeats));
    }

    /// <summary>Seconds the bed may last.</summary>
    internal double BedWindowSeconds => CutEnd - BedStart;
}
