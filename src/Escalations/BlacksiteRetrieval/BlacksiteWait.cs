using System;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>
/// One typed primitive for every bounded wait in the Blacksite assault. The owner supplies only the
/// predicate it can observe and the single named fallback it already must support; the primitive owns
/// the deadline, timeout trace and the replacement of a polling delay with no deadline at all.
/// </summary>
internal readonly struct BlacksiteWait
{
    internal readonly BlacksiteWaitKind Kind;
    internal readonly float StartedAt;
    internal readonly float Deadline;
    /// <summary>
    /// A default-constructed struct leaves this false, so an unopened wait never expires and has
    /// zero remaining time.
    /// </summary>
    private readonly bool _open;

    private BlacksiteWait(BlacksiteWaitKind kind, float startedAt, float deadline)
    {
        Kind = kind;
        StartedAt = startedAt;
        Deadline = deadline;
        _open = true;
    }

    /// <summary>A wait exists only once opened, so its deadline can never be waved through silently.</summary>
    internal bool IsOpen => _open;

    internal float Seconds => Deadline - StartedAt;

    /// <summary>
    /// The comparison is inclusive, so a wait checked at exactly its deadline counts as expired.
    /// </summary>
    internal bool Expired(float now) => _open && now >= Deadline;

    internal float Remaining(float now) => _open ? Math.Max(0f, Deadline - now) : 0f;

    /// <summary>
    /// Rejects NaN, infinite, zero and negative lengths, so every opened wait has a real deadline
    /// later than its start. For example, now=10 and seconds=90 gives a deadline of 100.
    /// </summary>
    internal static BlacksiteWait Open(BlacksiteWaitKind kind, float now, float seconds)
    {
        if (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds <= 0f)
            throw new ArgumentOutOfRangeException(nameof(seconds), seconds,
                "a Blacksite wait needs a finite positive deadline: " + BlacksiteWaits.Token(kind));
        return new BlacksiteWait(kind, now, now + seconds);
    }

    /// <summary>
    /// Builds the log line written when a wait opens. Seconds and deadline are given to one and two
    /// decimals, and detail is appended only when it is non-empty.
    /// </summary>
    internal string OpenLine(string detail = null)
    {
        return "event=open, owner=" + BlacksiteWaits.Owner(Kind) + ", wait=" + BlacksiteWaits.Token(Kind) + ", " +
               string.Format("predicate={0}, seconds={1:0.0}, deadline={2:0.00}, ",
                   BlacksiteWaits.Predicate(Kind), Seconds, Deadline) +
               "fallback=" + BlacksiteWaits.Fallback(Kind) + Suffix(detail);
    }

    /// <summary>
    /// Reports the time actually waited, measured from the start, which can be more than Seconds if
    /// expiry was noticed late.
    /// </summary>
    internal string ExpiredLine(float now, string detail = null)
    {
        return "event=expired, owner=" + BlacksiteWaits.Owner(Kind) + ", wait=" + BlacksiteWaits.Token(Kind) + ", " +
               string.Format("predicate={0}, waited={1:0.0}, ",
                   BlacksiteWaits.Predicate(Kind), now - StartedAt) +
               "fallback=" + BlacksiteWaits.Fallback(Kind) + Suffix(detail);
    }

    private static string Suffix(string detail) => string.IsNullOrEmpty(detail) ? string.Empty : ", " + detail;
}

/// <summary>
/// The closed roster of Blacksite waits. Every token, its single owning stage, the condition that
/// satisfies it and its single named fallback are documented here, so no fallback can be taken
/// silently and none can exist without an owner.
/// </summary>
internal static class BlacksiteWaits
{
    /// <summary>
    /// Any kind not listed here logs as "unknown" rather than throwing, so adding a kind without
    /// adding its entries still produces log lines.
    /// </summary>
    internal static string Token(BlacksiteWaitKind kind) => kind switch
    {
        BlacksiteWaitKind.ShipReady => "shipReady",
        _ => "unknown"
    };

    /// <summary>The one stage per frame that may open, extend or take this wait.</summary>
    internal static string Owner(BlacksiteWaitKind kind) => kind switch
    {
        BlacksiteWaitKind.ShipReady => "extractionSequence",
        _ => "unknown"
    };

    internal static string Predicate(BlacksiteWaitKind kind) => kind switch
    {
        BlacksiteWaitKind.ShipReady => "onStationWithRope",
        _ => "unknown"
    };

    /// <summary>Each wait names exactly one recovery; supporting another requires renaming the wait.</summary>
    internal static string Fallback(BlacksiteWaitKind kind) => kind switch
    {
        BlacksiteWaitKind.ShipReady => "forceShipReady",
        _ => "unknown"
    };

    /// <summary>The latest deadline a stage may grant, in seconds from its start.</summary>
    internal static float MaxSeconds(BlacksiteWaitKind kind) => kind switch
    {
        // Boarding a ship that never lands leaves nobody in the assault, which is the failure being escaped.
        BlacksiteWaitKind.ShipReady => 90f,
        _ => 0f
    };

    /// <summary>
    /// Built by reflection once at type initialisation, so it lists every enum member, including
    /// ones with no roster entries.
    /// </summary>
    internal static readonly BlacksiteWaitKind[] All = (BlacksiteWaitKind[])Enum.GetValues(typeof(BlacksiteWaitKind));
}
