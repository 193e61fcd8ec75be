/*
 * Turns a contract reward into XP progression events, one per attributable participant. Publish
 * takes the builder and the sender as delegates, so the caller chooses both. Build makes the
 * events from a participant list.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Contracts._Shared;

// Reward XP events: an ordinary ContractProgressionEvent per attributable
// participant, labelled "Contract reward".
internal static class ContractRewardXpEvents
{
    // Server-authoritative: client callers are inert. Returns whether an
    // event was sent.
    internal static bool Publish(bool serverOrOffline, string actionId, int amount, Func<string, int, List<ContractProgressionEvent>> build, Action<ContractProgressionEvent> send)
    {
        // A client caller returns here before anything is built, so it neither builds nor sends.
        if (!serverOrOffline) return false;

        var events = build(actionId, amount);
        foreach (var e in events) send(e);
        // Returns false when no participant was attributable or the list was empty; nothing is
        // sent in either case.
        return events.Count > 0;
    }

    /// <summary>
    /// Count carries the XP amount. ContractId and ContractType both hold the contract name.
    /// </summary>
    internal static List<ContractProgressionEvent> Build(int schemaVersion, string roundId, string actionId, int amount, IEnumerable<ulong> participants, string contractName, string riskLevel)
    {
        var result = new List<ContractProgressionEvent>();
        foreach (var client in participants)
        {
            // No attributable player, no reward.
            if (!ContractProgressionEventIds.IsAttributable(client)) continue;

            // The id is built from round, action and client. On clients,
            // ContractProgressionNetwork applies a given non-empty event id only once.
            result.Add(new ContractProgressionEvent
            {
                SchemaVersion = schemaVersion,
                EventId = ContractProgressionEventIds.ContractRewardXp(roundId, actionId, client),
                Kind = ContractProgressionEventKind.ContractRewardXp,
                PlayerClientId = client,
                ContractId = contractName,
                ContractType = contractName,
                SourceLabel = "Contract reward",
                RiskLevel = riskLevel,
                Count = amount,
                ContractSucceeded = true,
                CrewWide = true,
            });
        }

        return result;
    }
}
