/*
 * Reduces the possession records of one blacksite objective kind to a single reading. Records
 * carry raw kind and phase integers. Resolve filters them by kind, maps each phase through
 * FromPhase and keeps the highest result. BlacksitePossessionReading then offers quick checks over
 * that result.
 */
using System.Collections.Generic;

namespace TelviVia.Escalations.BlacksiteRetrieval;

internal readonly struct BlacksitePossessionRecord
{
    internal BlacksitePossessionRecord(int kind, int phase, ulong carrierId)
    {
        Kind = kind;
        Phase = phase;
        CarrierId = carrierId;
    }

    internal int Kind { get; }
    internal int Phase { get; }
    internal ulong CarrierId { get; }
}

internal readonly struct BlacksitePossessionReading
{
    internal BlacksitePossessionReading(BlacksitePossession possession, ulong carrierId)
    {
        Possession = possession;
        CarrierId = carrierId;
    }

    internal BlacksitePossession Possession { get; }
    internal ulong CarrierId { get; }
    /// <summary>
    /// Staged and Aboard count as held too, even though only Held keeps a carrier id.
    /// </summary>
    internal bool IsHeld => Possession is BlacksitePossession.Held or BlacksitePossession.Staged or BlacksitePossession.Aboard;
    internal bool IsAboard => Possession == BlacksitePossession.Aboard;
    internal bool IsGone => Possession == BlacksitePossession.Gone;
}

internal static class BlacksitePossessionPolicy
{
    // Highest possession wins; the carrier is kept only while held.
    // A kind with no records reads None.
    internal static BlacksitePossessionReading Resolve(IEnumerable<BlacksitePossessionRecord> records, int kind)
    {
        var possession = BlacksitePossession.None;
        ulong carrierId = 0;
        // A null sequence reads None with carrier 0, the same as having no matching records.
        if (records == null) return new BlacksitePossessionReading(possession, carrierId);
        foreach (var record in records)
        {
            if (record.Kind != kind) continue;
            var next = FromPhase(record.Phase);
            // Only a strictly higher possession replaces the current one, so among equal records
            // the first record's carrier is kept. The carrier is zeroed whenever the winner is not
            // Held.
            if (next > possession)
            {
                possession = next;
                carrierId = next == BlacksitePossession.Held ? record.CarrierId : 0;
            }
        }
        return new BlacksitePossessionReading(possession, carrierId);
    }

    internal static BlacksitePossession FromPhase(int phase)
    {
        switch (phase)
        {
            case BlacksitePossessionWire.PhaseReserved:
                return BlacksitePossession.Claimed;
            case BlacksitePossessionWire.PhaseCarried:
                return BlacksitePossession.Held;
            case BlacksitePossessionWire.PhaseStaged:
                return BlacksitePossession.Staged;
            case BlacksitePossessionWire.PhaseLoaded:
                return BlacksitePossession.Aboard;
            case BlacksitePossessionWire.PhaseExtracted:
                return BlacksitePossession.Gone;
            // Unknown phases read None and so never replace anything in Resolve.
            default:
                return BlacksitePossession.None;
        }
    }
}
