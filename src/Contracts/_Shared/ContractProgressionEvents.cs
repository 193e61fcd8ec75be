/*
 * Turns contract gameplay moments into ContractProgressionEvent records that carry a player, a
 * per-round event id, the contract name, the moon's risk level and a count, label or duration. The
 * payload and defuse publishers pass their event straight to Publish, which checks the schema
 * version, id and player, records the event in the round stats and raises Published. Most other
 * publishers build one event per credited player and pass each one to
 * ContractProgressionNetwork.BroadcastServer. ResolveCredited or the participant lists decide who
 * is credited, and Credit turns that into a concrete list plus the CrewWide flag. Every event id
 * embeds GetRoundId, a memoized "seed.level" string, so the same moment in a later round gets a
 * different id.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using ZENRIRIXCore.Modules.Net;

namespace TelviVia.Contracts._Shared;

public static class ContractProgressionEvents
{
    /// <summary>
    /// Stamped on every event built here. Publish drops any event whose SchemaVersion differs from
    /// this value, so raising it makes events built with the old value unpublishable.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Shared by PublishSurveyBeaconsInShip and IsSurveyBeaconsInShipForCurrentRound, so the id
    /// built by one is the exact id the other matches.
    /// </summary>
    private const string SurveyBeaconsInShipIdPrefix = "survey.inship.";

    /// <summary>
    /// Raised only from Publish, and only for events that passed its schema, id and player checks
    /// and have already been recorded in MoonContractRoundStats.
    /// </summary>
    public static event Action<ContractProgressionEvent>? Published;

    /// <summary>
    /// Feeds Publish directly instead of broadcasting. The id is keyed on round, cart and player
    /// but not on the time, so every report for the same pilot and cart in one round shares one id.
    /// </summary>
    internal static void PublishPayloadPilotSeconds(ulong playerClientId, ulong cartNetworkId, float seconds)
    {
        // Zero or negative durations carry no progress and are dropped before any event is built.
        if (seconds <= 0f)
        {
            return;
        }

        Publish(new ContractProgressionEvent
        {
            SchemaVersion = CurrentSchemaVersion,
            EventId = $"payload.pilot.{GetRoundId()}.{cartNetworkId}.{playerClientId}",
            Kind = ContractProgressionEventKind.PayloadPilotSeconds,
            PlayerClientId = playerClientId,
            ContractId = "Payload",
            ContractType = "Payload",
            RiskLevel = GetRiskLevel(),
            Seconds = seconds,
            ContractSucceeded = true,
        });
    }

    /// <summary>
    /// Like the payload pilot time, these come from a client RPC and go to Publish directly on each
    /// machine. There is one id per round, bomb and wire slot, so a repeated delivery is dropped.
    /// </summary>
    internal static void PublishDefuseCorrectWire(ulong playerClientId, ulong bombNetworkId, int wireSlot)
    {
        // A negative wireSlot is clamped to 0 in both the id and the label, so slot -1 produces
        // the id segment "0" and the label "wire 1", the same as slot 0.
        Publish(new ContractProgressionEvent
        {
            SchemaVersion = CurrentSchemaVersion,
            EventId = $"defuse.wire.{GetRoundId()}.{bombNetworkId}.{Mathf.Max(0, wireSlot)}.{playerClientId}",
            Kind = ContractProgressionEventKind.DefuseCorrectWire,
            PlayerClientId = playerClientId,
            ContractId = "Defuse",
            ContractType = "Defuse",
            // Slots are zero-based; the label shows them one-based.
            SourceLabel = $"wire {Mathf.Max(0, wireSlot) + 1}",
            RiskLevel = GetRiskLevel(),
            Count = 1,
        });
    }

    /// <summary>
    /// The code event has no slot in its id, so there is one id per round, bomb and player. It is
    /// marked as the successful end of the Defuse contract.
    /// </summary>
    internal static void PublishDefuseCorrectCode(ulong playerClientId, ulong bombNetworkId)
    {
        Publish(new ContractProgressionEvent
        {
            SchemaVersion = CurrentSchemaVersion,
            EventId = $"defuse.code.{GetRoundId()}.{bombNetworkId}.{playerClientId}",
            Kind = ContractProgressionEventKind.DefuseCorrectCode,
            PlayerClientId = playerClientId,
            ContractId = "Defuse",
            ContractType = "Defuse",
            RiskLevel = GetRiskLevel(),
            Count = 1,
            ContractSucceeded = true,
        });
    }

    /// <summary>
    /// Credits one named player; the crew-wide flag is fixed to false and the id comes from the
    /// per-player WhistleblowerSighted builder.
    /// </summary>
    internal static void PublishWhistleblowerSighted(ulong playerClientId, ulong enemyNetworkId, int sightingIndex)
    {
        string roundId = GetRoundId();
        PublishWhistleblowerSighted(playerClientId, ContractProgressionEventIds.WhistleblowerSighted(roundId, enemyNetworkId, sightingIndex), sightingIndex, false);
    }

    /// <summary>
    /// Fans a sighting out to every participant. Each id also carries the player's client id, so
    /// crewmates do not share an id for the same sighting.
    /// </summary>
    internal static void PublishWhistleblowerSightedToAll(ulong enemyNetworkId, int sightingIndex)
    {
        string roundId = GetRoundId();
        // Credit materializes the participant list once and sets crewWide for the whole loop, so
        // all events in this fan-out carry the same flag.
        foreach (ulong playerClientId in Credit(EnumerateParticipants(), out bool crewWide))
        {
            PublishWhistleblowerSighted(playerClientId, ContractProgressionEventIds.WhistleblowerSightedCrewWide(roundId, enemyNetworkId, sightingIndex, playerClientId), sightingIndex, crewWide);
        }
    }

    /// <summary>
    /// Count is the sighting index clamped to at least 1, so index 0 and index 1 both report a
    /// count of 1 while index 3 reports 3.
    /// </summary>
    private static void PublishWhistleblowerSighted(ulong playerClientId, string eventId, int sightingIndex, bool crewWide)
    {
        ContractProgressionNetwork.BroadcastServer(new ContractProgressionEvent
        {
            SchemaVersion = CurrentSchemaVersion,
            EventId = eventId,
            Kind = ContractProgressionEventKind.WhistleblowerSighted,
            PlayerClientId = playerClientId,
            ContractId = "Whistleblower",
            ContractType = "Whistleblower",
            RiskLevel = GetRiskLevel(),
            Count = Mathf.Max(1, sightingIndex),
            CrewWide = crewWide,
        });
    }

    /// <summary>
    /// Single-player neutralization; the id has no sighting index, so there is one id per round,
    /// enemy and credited player.
    /// </summary>
    internal static void PublishWhistleblowerNeutralized(ulong playerClientId, ulong enemyNetworkId)
    {
        PublishWhistleblowerNeutralized(playerClientId, ContractProgressionEventIds.WhistleblowerNeutralized(GetRoundId(), enemyNetworkId), false);
    }

    /// <summary>
    /// Crew fan-out of a neutralization, with a per-player crew-wide id so each crewmate gets a
    /// distinct event.
    /// </summary>
    internal static void PublishWhistleblowerNeutralizedToAll(ulong enemyNetworkId)
    {
        string roundId = GetRoundId();
        foreach (ulong playerClientId in Credit(EnumerateParticipants(), out bool crewWide))
        {
            PublishWhistleblowerNeutralized(playerClientId, ContractProgressionEventIds.WhistleblowerNeutralizedCrewWide(roundId, enemyNetworkId, playerClientId), crewWide);
        }
    }

    /// <summary>
    /// Marks the Whistleblower contract as succeeded; sightings never set ContractSucceeded.
    /// </summary>
    private static void PublishWhistleblowerNeutralized(ulong playerClientId, string eventId, bool crewWide)
    {
        ContractProgressionNetwork.BroadcastServer(new ContractProgressionEvent
        {
            SchemaVersion = CurrentSchemaVersion,
            EventId = eventId,
            Kind = ContractProgressionEventKind.WhistleblowerNeutralized,
            PlayerClientId = playerClientId,
            ContractId = "Whistleblower",
            ContractType = "Whistleblower",
            RiskLevel = GetRiskLevel(),
            Count = 1,
            ContractSucceeded = true,
            CrewWide = crewWide,
        });
    }

    /// <summary>
    /// Lets callers recognize a departure event from this round. The prefix matches the format
    /// string used in PublishBlacksiteObjectiveDeparted, and the trailing dot keeps round "12.3"
    /// from matching an id of round "12.34".
    /// </summary>
    internal static bool IsBlacksiteDepartureForCurrentRound(string eventId)
    {
        // A null or empty id is rejected before StartsWith is reached.
        return !string.IsNullOrEmpty(eventId)
            && eventId.StartsWith("blacksite.departed." + GetRoundId() + ".", StringComparison.Ordinal);
    }

    /// <summary>
    /// Credits every participant once per objective kind, with ContractSucceeded left false because
    /// a departure is a step, not the settlement.
    /// </summary>
    internal static void PublishBlacksiteObjectiveDeparted(string objectiveKind, string contractName)
    {
        // Without an objective kind there is no id segment and no label, so nothing is published.
        if (string.IsNullOrWhiteSpace(objectiveKind))
        {
            return;
        }

        string roundId = GetRoundId();
        string riskLevel = GetRiskLevel();
        // A blank contract name falls back to "Blacksite" for both ContractId and ContractType.
        string safeContractName = string.IsNullOrWhiteSpace(contractName) ? "Blacksite" : contractName;
        foreach (ulong participantClientId in Credit(EnumerateParticipants(), out bool crewWide))
        {
            ContractProgressionNetwork.BroadcastServer(new ContractProgressionEvent
            {
                SchemaVersion = CurrentSchemaVersion,
                EventId = string.Format("blacksite.departed.{0}.{1}.{2}", roundId, objectiveKind, participantClientId),
                Kind = ContractProgressionEventKind.BlacksiteObjectiveDeparted,
                PlayerClientId = participantClientId,
                ContractId = safeContractName,
                ContractType = safeContractName,
                SourceLabel = objectiveKind,
                RiskLevel = riskLevel,
                Count = 1,
                ContractSucceeded = false,
                CrewWide = crewWide,
            });
        }
    }

    /// <summary>
    /// Publishes one event per round, not per player. PlayerClientId is 0 and Count is left unset.
    /// </summary>
    internal static void PublishSurveyBeaconsInShip()
    {
        ContractProgressionNetwork.BroadcastServer(new ContractProgressionEvent
        {
            SchemaVersion = CurrentSchemaVersion,
            EventId = SurveyBeaconsInShipIdPrefix + GetRoundId(),
            Kind = ContractProgressionEventKind.SurveyBeaconsInShip,
            PlayerClientId = 0UL,
            ContractId = "Survey",
            ContractType = "Survey",
            RiskLevel = GetRiskLevel(),
        });
    }

    /// <summary>
    /// Exact ordinal match against "survey.inship." plus the current round id; an id from an
    /// earlier round, or with anything appended, does not match.
    /// </summary>
    internal static bool IsSurveyBeaconsInShipForCurrentRound(string eventId)
    {
        return string.Equals(eventId, SurveyBeaconsInShipIdPrefix + GetRoundId(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Attributed form: the id builder for a named player is used and the event is not crew-wide.
    /// </summary>
    internal static void PublishSurveyDronePlaced(ulong playerClientId, int targetIndex, int placedCount, string targetLabel)
    {
        PublishSurveyDronePlaced(playerClientId, targetIndex, placedCount, targetLabel, attributed: true, crewWide: false);
    }

    /// <summary>
    /// Crew form: every participant gets the event with the crew-wide id builder, and the flag
    /// computed by Credit.
    /// </summary>
    internal static void PublishSurveyDronePlacedToAll(int targetIndex, int placedCount, string targetLabel)
    {
        IEnumerable<ulong> recipients = Credit(EnumerateParticipants(), out bool crewWide);
        foreach (ulong playerClientId in recipients)
        {
            PublishSurveyDronePlaced(playerClientId, targetIndex, placedCount, targetLabel, attributed: false, crewWide);
        }
    }

    /// <summary>
    /// Count is the placed total clamped to at least 1, and the target label is trimmed or emptied
    /// by NormalizeLabel.
    /// </summary>
    private static void PublishSurveyDronePlaced(ulong playerClientId, int targetIndex, int placedCount, string targetLabel, bool attributed, bool crewWide)
    {
        string roundId = GetRoundId();
        // The attributed flag picks the id builder, so the same target in the same round gets
        // different ids for a named placer and for the crew.
        ContractProgressionNetwork.BroadcastServer(new ContractProgressionEvent
        {
            SchemaVersion = CurrentSchemaVersion,
            EventId = attributed
                ? ContractProgressionEventIds.SurveyDronePlaced(roundId, targetIndex, playerClientId)
                : ContractProgressionEventIds.SurveyDronePlacedCrewWide(roundId, targetIndex, playerClientId),
            Kind = ContractProgressionEventKind.SurveyDronePlaced,
            PlayerClientId = playerClientId,
            ContractId = "Survey",
            ContractType = "Survey",
            SourceLabel = NormalizeLabel(targetLabel),
            RiskLevel = GetRiskLevel(),
            Count = Mathf.Max(1, placedCount),
            CrewWide = crewWide,
        });
    }

    /// <summary>
    /// Credits the actor alone when IsCreditableActor accepts them, otherwise every participant.
    /// The id has no source, so one restoration per player per round.
    /// </summary>
    internal static void PublishBlackoutAuditRestored(string source, ulong actorClientId)
    {
        string label = NormalizeLabel(source);
        string roundId = GetRoundId();
        string riskLevel = GetRiskLevel();
        foreach (ulong playerClientId in Credit(ResolveCredited(actorClientId), out bool crewWide))
        {
            ContractProgressionNetwork.BroadcastServer(new ContractProgressionEvent
            {
                SchemaVersion = CurrentSchemaVersion,
                EventId = ContractProgressionEventIds.BlackoutAuditRestored(roundId, playerClientId),
                Kind = ContractProgressionEventKind.BlackoutAuditRestored,
                PlayerClientId = playerClientId,
                ContractId = "BlackoutAudit",
                ContractType = "BlackoutAudit",
                SourceLabel = label,
                RiskLevel = riskLevel,
                Count = 1,
                ContractSucceeded = true,
                CrewWide = crewWide,
            });
        }
    }

    /// <summary>
    /// zoneIndex is zero-based. With zoneIndex 2 and zoneCount 4 the label is "zone 3/4"; a
    /// negative index or a zero count is clamped so the label never shows 0.
    /// </summary>
    internal static void PublishBlackoutBreakerRestored(int zoneIndex, int zoneCount, int restoredCount, ulong actorClientId)
    {
        string roundId = GetRoundId();
        string riskLevel = GetRiskLevel();
        string label = $"zone {Mathf.Max(1, zoneIndex + 1)}/{Mathf.Max(1, zoneCount)}";
        foreach (ulong playerClientId in Credit(ResolveCredited(actorClientId), out bool crewWide))
        {
            ContractProgressionNetwork.BroadcastServer(new ContractProgressionEvent
            {
                SchemaVersion = CurrentSchemaVersion,
                EventId = ContractProgressionEventIds.BlackoutBreakerRestored(roundId, zoneIndex, playerClientId),
                Kind = ContractProgressionEventKind.BlackoutBreakerRestored,
                PlayerClientId = playerClientId,
                ContractId = "BlackoutAudit",
                ContractType = "BlackoutAudit",
                SourceLabel = label,
                RiskLevel = riskLevel,
                Count = Mathf.Max(1, restoredCount),
                CrewWide = crewWide,
            });
        }
    }

    // Credited to the crew still standing when the wave is weathered.
    internal static void PublishContainmentBreachWaveSurvived(int waveNumber, int totalWaves)
    {
        // Only living, controlled players are credited here, unlike most publishers, which also
        // include dead players.
        string roundId = GetRoundId();
        string riskLevel = GetRiskLevel();
        // Wave 0 or below becomes 1. With waveNumber 0 and totalWaves 0 the label is "wave 1/1";
        // with wave 4 of 3 it is "wave 4/4", since the total is raised to the wave.
        int safeWave = Mathf.Max(1, waveNumber);
        foreach (ulong playerClientId in Credit(EnumerateLivingParticipants(), out bool crewWide))
        {
            ContractProgressionNetwork.BroadcastServer(new ContractProgressionEvent
            {
                SchemaVersion = CurrentSchemaVersion,
                EventId = ContractProgressionEventIds.ContainmentBreachWaveSurvived(roundId, safeWave, playerClientId),
                Kind = ContractProgressionEventKind.ContainmentBreachWaveSurvived,
                PlayerClientId = playerClientId,
                ContractId = "ContainmentBreach",
                ContractType = "ContainmentBreach",
                SourceLabel = $"wave {safeWave}/{Mathf.Max(safeWave, totalWaves)}",
                RiskLevel = riskLevel,
                Count = safeWave,
                ContractSucceeded = true,
                CrewWide = crewWide,
            });
        }
    }

    /// <summary>
    /// The drive's network id is part of the event id, so each drive recovery is a separate event
    /// per credited player.
    /// </summary>
    internal static void PublishShadowRaidHardDriveRecovered(ulong actorClientId, ulong driveNetworkId, string source)
    {
        string label = NormalizeLabel(source);
        string roundId = GetRoundId();
        string riskLevel = GetRiskLevel();
        foreach (ulong playerClientId in Credit(ResolveCredited(actorClientId), out bool crewWide))
        {
            ContractProgressionNetwork.BroadcastServer(new ContractProgressionEvent
            {
                SchemaVersion = CurrentSchemaVersion,
                EventId = ContractProgressionEventIds.ShadowRaidHardDriveRecovered(roundId, driveNetworkId, playerClientId),
                Kind = ContractProgressionEventKind.ShadowRaidHardDriveRecovered,
                PlayerClientId = playerClientId,
                ContractId = "ShadowRaid",
                ContractType = "ShadowRaid",
                SourceLabel = label,
                RiskLevel = riskLevel,
                Count = 1,
                ContractSucceeded = true,
                CrewWide = crewWide,
            });
        }
    }

    /// <summary>
    /// Single-player drill attachment. The id is keyed on round and container only, with crew-wide
    /// set to false.
    /// </summary>
    internal static void PublishShadowRaidDrillAttached(ulong playerClientId, ulong containerNetworkId)
    {
        PublishShadowRaidDrillAttached(playerClientId, ContractProgressionEventIds.ShadowRaidDrillAttached(GetRoundId(), containerNetworkId), false);
    }

    /// <summary>
    /// Crew fan-out of a drill attachment, with per-player crew-wide ids from
    /// ShadowRaidDrillAttachedCrewWide.
    /// </summary>
    internal static void PublishShadowRaidDrillAttachedToAll(ulong containerNetworkId)
    {
        string roundId = GetRoundId();
        foreach (ulong playerClientId in Credit(EnumerateParticipants(), out bool crewWide))
        {
            PublishShadowRaidDrillAttached(playerClientId, ContractProgressionEventIds.ShadowRaidDrillAttachedCrewWide(roundId, containerNetworkId, playerClientId), crewWide);
        }
    }

    /// <summary>
    /// Attachment is a step: Count is 1 and ContractSucceeded is left unset.
    /// </summary>
    private static void PublishShadowRaidDrillAttached(ulong playerClientId, string eventId, bool crewWide)
    {
        ContractProgressionNetwork.BroadcastServer(new ContractProgressionEvent
        {
            SchemaVersion = CurrentSchemaVersion,
            EventId = eventId,
            Kind = ContractProgressionEventKind.ShadowRaidDrillAttached,
            PlayerClientId = playerClientId,
            ContractId = "ShadowRaid",
            ContractType = "ShadowRaid",
            RiskLevel = GetRiskLevel(),
            Count = 1,
            CrewWide = crewWide,
        });
    }

    /// <summary>
    /// Single-player drill completion. The id does not include the seconds, so only the container
    /// keys it.
    /// </summary>
    internal static void PublishShadowRaidDrillCompleted(ulong playerClientId, ulong containerNetworkId, float seconds)
    {
        PublishShadowRaidDrillCompleted(playerClientId, ContractProgressionEventIds.ShadowRaidDrillCompleted(GetRoundId(), containerNetworkId), seconds, false);
    }

    /// <summary>
    /// Crew fan-out of a drill completion; every crewmate gets the same seconds value.
    /// </summary>
    internal static void PublishShadowRaidDrillCompletedToAll(ulong containerNetworkId, float seconds)
    {
        string roundId = GetRoundId();
        foreach (ulong playerClientId in Credit(EnumerateParticipants(), out bool crewWide))
        {
            PublishShadowRaidDrillCompleted(playerClientId, ContractProgressionEventIds.ShadowRaidDrillCompletedCrewWide(roundId, containerNetworkId, playerClientId), seconds, crewWide);
        }
    }

    /// <summary>
    /// Negative seconds are clamped to 0, unlike the payload publisher, which drops non-positive
    /// durations entirely.
    /// </summary>
    private static void PublishShadowRaidDrillCompleted(ulong playerClientId, string eventId, float seconds, bool crewWide)
    {
        ContractProgressionNetwork.BroadcastServer(new ContractProgressionEvent
        {
            SchemaVersion = CurrentSchemaVersion,
            EventId = eventId,
            Kind = ContractProgressionEventKind.ShadowRaidDrillCompleted,
            PlayerClientId = playerClientId,
            ContractId = "ShadowRaid",
            ContractType = "ShadowRaid",
            RiskLevel = GetRiskLevel(),
            Count = 1,
            Seconds = Mathf.Max(0f, seconds),
            ContractSucceeded = true,
            CrewWide = crewWide,
        });
    }

    /// <summary>
    /// Count carries the armed trap total, clamped to at least 1. The id has no trap count, so
    /// there is one completion id per player per round.
    /// </summary>
    internal static void PublishPestControlCompleted(int trapsArmed, string source, ulong actorClientId)
    {
        string label = NormalizeLabel(source);
        string roundId = GetRoundId();
        string riskLevel = GetRiskLevel();
        foreach (ulong playerClientId in Credit(ResolveCredited(actorClientId), out bool crewWide))
        {
            ContractProgressionNetwork.BroadcastServer(new ContractProgressionEvent
            {
                SchemaVersion = CurrentSchemaVersion,
                EventId = ContractProgressionEventIds.PestControlCompleted(roundId, playerClientId),
                Kind = ContractProgressionEventKind.PestControlCompleted,
                PlayerClientId = playerClientId,
                ContractId = "PestControl",
                ContractType = "PestControl",
                SourceLabel = label,
                RiskLevel = riskLevel,
                Count = Mathf.Max(1, trapsArmed),
                ContractSucceeded = true,
                CrewWide = crewWide,
            });
        }
    }

    // `captureIndex` starts at 2 and keys the event id.
    internal static void PublishPestControlCapture(int captureIndex, int capturedTotal, string source, ulong actorClientId)
    {
        // The label and round data are computed once, before the loop, and shared by every
        // credited player's event.
        string label = NormalizeLabel(source);
        string roundId = GetRoundId();
        string riskLevel = GetRiskLevel();
        // An index below 2 is raised to 2, so inputs 0, 1 and 2 all produce the same event id.
        int safeIndex = Mathf.Max(2, captureIndex);
        foreach (ulong playerClientId in Credit(ResolveCredited(actorClientId), out bool crewWide))
        {
            ContractProgressionNetwork.BroadcastServer(new ContractProgressionEvent
            {
                SchemaVersion = CurrentSchemaVersion,
                EventId = ContractProgressionEventIds.PestControlCapture(roundId, safeIndex, playerClientId),
                Kind = ContractProgressionEventKind.PestControlCapture,
                PlayerClientId = playerClientId,
                ContractId = "PestControl",
                ContractType = "PestControl",
                SourceLabel = label,
                RiskLevel = riskLevel,
                Count = Mathf.Max(1, capturedTotal),
                ContractSucceeded = true,
                CrewWide = crewWide,
            });
        }
    }

    /// <summary>
    /// Completion of the waste disposal contract, credited like the other actor-based publishers;
    /// Count is the disposed total, at least 1.
    /// </summary>
    internal static void PublishWasteDisposalCompleted(int disposedCount, string source, ulong actorClientId)
    {
        string label = NormalizeLabel(source);
        string roundId = GetRoundId();
        string riskLevel = GetRiskLevel();
        foreach (ulong playerClientId in Credit(ResolveCredited(actorClientId), out bool crewWide))
        {
            ContractProgressionNetwork.BroadcastServer(new ContractProgressionEvent
            {
                SchemaVersion = CurrentSchemaVersion,
                EventId = ContractProgressionEventIds.WasteDisposalCompleted(roundId, playerClientId),
                Kind = ContractProgressionEventKind.WasteDisposalCompleted,
                PlayerClientId = playerClientId,
                ContractId = "WasteDisposal",
                ContractType = "WasteDisposal",
                SourceLabel = label,
                RiskLevel = riskLevel,
                Count = Mathf.Max(1, disposedCount),
                ContractSucceeded = true,
                CrewWide = crewWide,
            });
        }
    }

    /// <summary>
    /// Each repair index keys its own id, and the clamped index is also the Count, so repair 3
    /// reports a count of 3.
    /// </summary>
    internal static void PublishWasteDisposalRepaired(int repairIndex, string source, ulong actorClientId)
    {
        string label = NormalizeLabel(source);
        string roundId = GetRoundId();
        string riskLevel = GetRiskLevel();
        int safeIndex = Mathf.Max(1, repairIndex);
        foreach (ulong playerClientId in Credit(ResolveCredited(actorClientId), out bool crewWide))
        {
            ContractProgressionNetwork.BroadcastServer(new ContractProgressionEvent
            {
                SchemaVersion = CurrentSchemaVersion,
                EventId = ContractProgressionEventIds.WasteDisposalRepaired(roundId, safeIndex, playerClientId),
                Kind = ContractProgressionEventKind.WasteDisposalRepaired,
                PlayerClientId = playerClientId,
                ContractId = "WasteDisposal",
                ContractType = "WasteDisposal",
                SourceLabel = label,
                RiskLevel = riskLevel,
                Count = safeIndex,
                CrewWide = crewWide,
            });
        }
    }

    // LGU events credit the whole crew.
    private static void PublishLguCrewWide(
        MoonContractType contract,
        ContractProgressionEventKind kind,
        Func<string, ulong, string> composeId,
        string source,
        int count,
        bool succeeded)
    {
        // The contract enum's name is used as both ContractId and ContractType.
        string contractName = contract.ToString();
        string label = NormalizeLabel(source);
        string roundId = GetRoundId();
        string riskLevel = GetRiskLevel();
        // Always credits every participant; no actor is consulted.
        foreach (ulong playerClientId in Credit(EnumerateParticipants(), out bool crewWide))
        {
            ContractProgressionNetwork.BroadcastServer(new ContractProgressionEvent
            {
                SchemaVersion = CurrentSchemaVersion,
                EventId = composeId(roundId, playerClientId),
                Kind = kind,
                PlayerClientId = playerClientId,
                ContractId = contractName,
                ContractType = contractName,
                SourceLabel = label,
                RiskLevel = riskLevel,
                Count = Mathf.Max(1, count),
                ContractSucceeded = succeeded,
                CrewWide = crewWide,
            });
        }
    }

    /// <summary>
    /// Login is a step toward data retrieval, so succeeded is false; PublishLguDataRecovered is the
    /// successful end.
    /// </summary>
    internal static void PublishLguLaptopLogin()
        => PublishLguCrewWide(MoonContractType.LguDataRetrieval, ContractProgressionEventKind.LguLaptopLogin,
            ContractProgressionEventIds.LguLaptopLogin, "laptop login screen", 1, succeeded: false);

    /// <summary>
    /// Marks the data retrieval contract as succeeded, labeled with the recovered file name.
    /// </summary>
    internal static void PublishLguDataRecovered()
        => PublishLguCrewWide(MoonContractType.LguDataRetrieval, ContractProgressionEventKind.LguDataRecovered,
            ContractProgressionEventIds.LguDataRecovered, "survey.db", 1, succeeded: true);

    /// <summary>
    /// Unlike the other LGU publishers, which credit the whole crew, this one credits the killer
    /// alone when IsCreditableActor accepts them.
    /// </summary>
    internal static void PublishLguHoardingBugExterminated(int killIndex, int totalBugs, ulong actorClientId)
    {
        string contractName = MoonContractType.LguExtermination.ToString();
        string roundId = GetRoundId();
        string riskLevel = GetRiskLevel();
        int safeIndex = Mathf.Max(1, killIndex);
        // With killIndex 0 and totalBugs 5 the label is "bug 1/5"; with killIndex 7 and totalBugs
        // 5 it is "bug 7/7".
        string label = $"bug {safeIndex}/{Mathf.Max(safeIndex, totalBugs)}";
        // Computed once so every event in the loop uses the same id builder: the attributed id
        // when one actor is credited, the crew-wide id otherwise.
        bool actorCredited = IsCreditableActor(actorClientId);
        foreach (ulong playerClientId in Credit(ResolveCredited(actorClientId), out bool crewWide))
        {
            ContractProgressionNetwork.BroadcastServer(new ContractProgressionEvent
            {
                SchemaVersion = CurrentSchemaVersion,
                EventId = actorCredited
                    ? ContractProgressionEventIds.LguHoardingBugExterminated(roundId, safeIndex, playerClientId)
                    : ContractProgressionEventIds.LguHoardingBugExterminatedCrewWide(roundId, safeIndex, playerClientId),
                Kind = ContractProgressionEventKind.LguHoardingBugExterminated,
                PlayerClientId = playerClientId,
                ContractId = contractName,
                ContractType = contractName,
                SourceLabel = label,
                RiskLevel = riskLevel,
                Count = safeIndex,
                CrewWide = crewWide,
            });
        }
    }

    /// <summary>
    /// The nest is the successful end of the extermination contract; single bug kills never set
    /// succeeded.
    /// </summary>
    internal static void PublishLguNestDestroyed()
        => PublishLguCrewWide(MoonContractType.LguExtermination, ContractProgressionEventKind.LguNestDestroyed,
            ContractProgressionEventIds.LguNestDestroyed, "bug nest", 1, succeeded: true);

    /// <summary>
    /// Treatment is a step of the extraction contract; recovery below marks success.
    /// </summary>
    internal static void PublishLguScavengerTreated()
        => PublishLguCrewWide(MoonContractType.LguExtraction, ContractProgressionEventKind.LguScavengerTreated,
            ContractProgressionEventIds.LguScavengerTreated, "medkit", 1, succeeded: false);

    internal static void PublishLguScavengerRecovered()
        => PublishLguCrewWide(MoonContractType.LguExtraction, ContractProgressionEventKind.LguScavengerRecovered,
            ContractProgressionEventIds.LguScavengerRecovered, "carried aboard", 1, succeeded: true);

    /// <summary>
    /// Succeeds only on the last item. Since safeTotal is at least safeIndex, placing item 3 of 3
    /// succeeds, item 2 of 3 does not, and item 4 of 3 is labeled "item 4/4" and also succeeds.
    /// </summary>
    internal static void PublishLguRitualItemPlaced(int placedIndex, int totalItems)
    {
        int safeIndex = Mathf.Max(1, placedIndex);
        int safeTotal = Mathf.Max(safeIndex, totalItems);
        PublishLguCrewWide(MoonContractType.LguExorcism, ContractProgressionEventKind.LguRitualItemPlaced,
            (roundId, playerClientId) => ContractProgressionEventIds.LguRitualItemPlaced(roundId, safeIndex, playerClientId),
            $"item {safeIndex}/{safeTotal}", safeIndex, succeeded: safeIndex >= safeTotal);
    }

    /// <summary>
    /// The demon's name becomes the label after trimming, and a blank name becomes an empty label.
    /// </summary>
    internal static void PublishLguDemonIdentified(string demonName)
        => PublishLguCrewWide(MoonContractType.LguExorcism, ContractProgressionEventKind.LguDemonIdentified,
            ContractProgressionEventIds.LguDemonIdentified, demonName, 1, succeeded: false);

    /// <summary>
    /// Wire cuts never succeed on their own, even the last one; PublishLguDeviceDefused carries the
    /// success.
    /// </summary>
    internal static void PublishLguWireCut(int cutIndex, int totalWires)
    {
        int safeIndex = Mathf.Max(1, cutIndex);
        int safeTotal = Mathf.Max(safeIndex, totalWires);
        PublishLguCrewWide(MoonContractType.LguDefusal, ContractProgressionEventKind.LguWireCut,
            (roundId, playerClientId) => ContractProgressionEventIds.LguWireCut(roundId, safeIndex, playerClientId),
            $"wire {safeIndex}/{safeTotal}", safeIndex, succeeded: false);
    }

    /// <summary>
    /// The device serial becomes the label; this is the successful end of the defusal contract.
    /// </summary>
    internal static void PublishLguDeviceDefused(string serial)
        => PublishLguCrewWide(MoonContractType.LguDefusal, ContractProgressionEventKind.LguDeviceDefused,
            ContractProgressionEventIds.LguDeviceDefused, serial, 1, succeeded: true);

    /// <summary>
    /// Steps below 1 are clamped to 1. The step is both part of the id and the Count.
    /// </summary>
    internal static void PublishSideObjectiveStepCompleted(
        string source, string entry, string title, int step, ulong actorClientId)
    {
        int safeStep = Mathf.Max(1, step);
        // The id builder also receives a crew-wide flag from PublishSideObjective, so a credited
        // actor and a crew-wide credit produce different ids.
        PublishSideObjective(ContractProgressionEventKind.SideObjectiveStepCompleted,
            (roundId, playerClientId, crewWide) => ContractProgressionEventIds.SideObjectiveStepCompleted(roundId, source, entry,
                safeStep, playerClientId, crewWide),
            title, safeStep, succeeded: false, actorClientId);
    }

    /// <summary>
    /// Count is the required total, clamped to at least 1, and the objective is marked as
    /// succeeded.
    /// </summary>
    internal static void PublishSideObjectiveCompleted(
        string source, string entry, string title, int required, ulong actorClientId)
        => PublishSideObjective(ContractProgressionEventKind.SideObjectiveCompleted,
            (roundId, playerClientId, crewWide) => ContractProgressionEventIds.SideObjectiveCompleted(roundId, source, entry,
                playerClientId, crewWide),
            title, Mathf.Max(1, required), succeeded: true, actorClientId);

    /// <summary>
    /// A claim always counts 1; the id has no step, so one claim id per entry, player and crew-wide
    /// flag per round.
    /// </summary>
    internal static void PublishSideObjectiveRewardClaimed(
        string source, string entry, string title, ulong actorClientId)
        => PublishSideObjective(ContractProgressionEventKind.SideObjectiveRewardClaimed,
            (roundId, playerClientId, crewWide) => ContractProgressionEventIds.SideObjectiveRewardClaimed(roundId, source, entry,
                playerClientId, crewWide),
            title, count: 1, succeeded: true, actorClientId);

    /// <summary>
    /// Side objectives are not tied to a moon contract, so ContractId and ContractType are left
    /// empty.
    /// </summary>
    private static void PublishSideObjective(
        ContractProgressionEventKind kind,
        Func<string, ulong, bool, string> composeId,
        string title,
        int count,
        bool succeeded,
        ulong actorClientId)
    {
        string label = NormalizeLabel(title);
        string roundId = GetRoundId();
        string riskLevel = GetRiskLevel();
        // Computed before the loop; its negation is the flag passed to composeId, which is
        // separate from the CrewWide field that Credit computes.
        bool actorCredited = IsCreditableActor(actorClientId);
        foreach (ulong playerClientId in Credit(ResolveCredited(actorClientId), out bool crewWide))
        {
            ContractProgressionNetwork.BroadcastServer(new ContractProgressionEvent
            {
                SchemaVersion = CurrentSchemaVersion,
                EventId = composeId(roundId, playerClientId, !actorCredited),
                Kind = kind,
                PlayerClientId = playerClientId,
                ContractId = string.Empty,
                ContractType = string.Empty,
                SourceLabel = label,
                RiskLevel = riskLevel,
                Count = count,
                ContractSucceeded = succeeded,
                CrewWide = crewWide,
            });
        }
    }

    // Every contract settlement publishes a resolved marker per crewmate.
    internal static void PublishContractResolved(MoonContractType contract, bool succeeded, string source)
    {
        // No contract is active, so there is nothing to settle and no events are published.
        if (contract == MoonContractType.None)
        {
            return;
        }

        string contractName = contract.ToString();
        string label = NormalizeLabel(source);
        string roundId = GetRoundId();
        string riskLevel = GetRiskLevel();
        foreach (ulong playerClientId in Credit(EnumerateParticipants(), out bool crewWide))
        {
            ContractProgressionNetwork.BroadcastServer(new ContractProgressionEvent
            {
                SchemaVersion = CurrentSchemaVersion,
                EventId = ContractProgressionEventIds.ContractResolved(roundId, contractName, succeeded, playerClientId),
                Kind = succeeded ? ContractProgressionEventKind.ContractCompleted : ContractProgressionEventKind.ContractFailed,
                PlayerClientId = playerClientId,
                ContractId = contractName,
                ContractType = contractName,
                SourceLabel = label,
                RiskLevel = riskLevel,
                Count = 1,
                ContractSucceeded = succeeded,
                CrewWide = crewWide,
            });
        }
    }

    /// <summary>
    /// Delegates to ContractRewardXpEvents.Publish, passing whether this machine is the server or
    /// not listening, the builder below and the broadcast method; its result is returned as is.
    /// </summary>
    internal static bool PublishRewardXp(string actionId, int amount) =>
        ContractRewardXpEvents.Publish(
            NetworkRole.IsServerOrNotListening(),
            actionId,
            amount,
            BuildRewardXp,
            ContractProgressionNetwork.BroadcastServer);

    private static List<ContractProgressionEvent> BuildRewardXp(string actionId, int amount)
    {
        // With no active contract the XP events carry an empty contract name instead of "None".
        MoonContractType current = MoonContractState.GetCurrentContract();
        return ContractRewardXpEvents.Build(
            CurrentSchemaVersion,
            GetRoundId(),
            actionId,
            amount,
            EnumerateParticipants(),
            current == MoonContractType.None ? string.Empty : current.ToString(),
            GetRiskLevel());
    }

    /// <summary>
    /// Materializes the lazy credited sequence so it is enumerated once. crewWide is true only for
    /// two or more credited players that IsCrewWide accepts against a fresh participant list; a
    /// single crewmate is never crew-wide.
    /// </summary>
    private static List<ulong> Credit(IEnumerable<ulong> credited, out bool crewWide)
    {
        List<ulong> participants = new(credited);
        crewWide = participants.Count >= 2
            && ContractProgressionEventIds.IsCrewWide(participants, new List<ulong>(EnumerateParticipants()));
        return participants;
    }

    /// <summary>
    /// Checks run in order: null, schema version and blank id first, then the player id. Only an
    /// event that passes all of them reaches the stats and the listeners.
    /// </summary>
    internal static void Publish(ContractProgressionEvent progressionEvent)
    {
        if (progressionEvent == null
            || progressionEvent.SchemaVersion != CurrentSchemaVersion
            || string.IsNullOrWhiteSpace(progressionEvent.EventId))
        {
            ContractsBootstrap.Log?.LogDebug(
                "[MoonContracts.Progression] Dropped a progression event: null, wrong schema version, or empty event id.");
            return;
        }

        // IsAttributable rejects the client id sentinel, so events built with a placeholder player
        // are logged and dropped instead of being recorded.
        if (!ContractProgressionEventIds.IsAttributable(progressionEvent.PlayerClientId))
        {
            ContractsBootstrap.Log?.LogDebug(
                $"[MoonContracts.Progression] Dropped '{progressionEvent.EventId}' ({progressionEvent.Kind}): "
                + "no identifiable player (client id sentinel). A crew-wide fan-out was expected here.");
            return;
        }

        // Stats are recorded before listeners run, so a throwing listener cannot prevent the event
        // from counting.
        MoonContractRoundStats.RecordProgressionEvent(progressionEvent);
        // The catch keeps a listener exception from reaching the publisher. An exception from one
        // subscriber still stops the remaining subscribers of the multicast delegate for this
        // event.
        try
        {
            Published?.Invoke(progressionEvent);
        }
        catch (Exception ex)
        {
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Progression] Event listener failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Yields the client id of each player slot that is controlled or dead, so dead crewmates still
    /// count while unused slots are skipped.
    /// </summary>
    internal static IEnumerable<ulong> EnumerateParticipants()
    {
        // Before StartOfRound exists there are no players, and the sequence is empty.
        PlayerControllerB[]? players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null)
        {
            yield break;
        }

        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB? player = players[i];
            // A slot that is neither controlled nor dead is treated as empty.
            if (player == null || (!player.isPlayerControlled && !player.isPlayerDead))
            {
                continue;
            }

            ulong clientId = player.actualClientId;
            // ulong.MaxValue is the same value ResolveClientId returns for a missing player, and
            // it is never yielded.
            if (clientId != ulong.MaxValue)
            {
                yield return clientId;
            }
        }
    }

    /// <summary>
    /// Exposes the memoized round id that every event id here embeds.
    /// </summary>
    internal static string CurrentRoundId()
    {
        return GetRoundId();
    }

    /// <summary>
    /// Participants that are controlled and still alive.
    /// </summary>
    internal static IEnumerable<ulong> EnumerateLivingParticipants()
    {
        PlayerControllerB[]? players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null)
        {
            yield break;
        }

        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB? player = players[i];
            // Dead players are skipped here, which is the difference from EnumerateParticipants.
            if (player == null || !player.isPlayerControlled || player.isPlayerDead)
            {
                continue;
            }

            ulong clientId = player.actualClientId;
            // Uses IsAttributable rather than the MaxValue check in EnumerateParticipants.
            if (ContractProgressionEventIds.IsAttributable(clientId))
            {
                yield return clientId;
            }
        }
    }

    // A known crewmate's own identity credits that crewmate alone; otherwise the whole crew is credited.
    private static IEnumerable<ulong> ResolveCredited(ulong actorClientId)
    {
        // The actor is credited alone only when IsCreditableActor accepts them; any other id,
        // including the sentinel, falls back to all participants.
        if (IsCreditableActor(actorClientId))
        {
            yield return actorClientId;
            yield break;
        }

        // Lazily enumerated, so the roster is read when Credit materializes the sequence, not when
        // this method is called.
        foreach (ulong participant in EnumerateParticipants())
        {
            yield return participant;
        }
    }

    internal static bool IsCreditableActor(ulong actorClientId)
    {
        // The sentinel and other unattributable ids are never creditable.
        if (!ContractProgressionEventIds.IsAttributable(actorClientId))
        {
            return false;
        }

        PlayerControllerB[]? players = StartOfRound.Instance?.allPlayerScripts;
        // With no roster to check against, any attributable id is accepted.
        if (players == null || players.Length == 0)
        {
            return true;
        }

        // With a roster, the actor must be a current participant, so a disconnected player's id
        // falls back to crew credit.
        foreach (ulong participant in EnumerateParticipants())
        {
            if (participant == actorClientId)
            {
                return true;
            }
        }

        return false;
    }

    internal static ulong ResolveClientId(PlayerControllerB? player)
    {
        // A missing player maps to ulong.MaxValue, the value EnumerateParticipants skips.
        return player != null ? player.actualClientId : ulong.MaxValue;
    }

    private static string NormalizeLabel(string? source)
    {
        // Blank or null input becomes an empty string; otherwise surrounding whitespace is
        // trimmed, so "  medkit " becomes "medkit".
        return string.IsNullOrWhiteSpace(source) ? string.Empty : source!.Trim();
    }

    // Memoized on (seed, levelId).
    private static int _cachedRoundIdSeed = int.MinValue;
    /// <summary>
    /// These start at int.MinValue so that an ordinary first call differs from them and builds the
    /// id string.
    /// </summary>
    private static int _cachedRoundIdLevel = int.MinValue;
    private static string _cachedRoundId = string.Empty;

    /// <summary>
    /// Builds "seed.levelId" and caches it until either part changes. Seed 12345 on level 3 gives
    /// "12345.3"; before StartOfRound exists the result is "0.-1".
    /// </summary>
    private static string GetRoundId()
    {
        StartOfRound? startOfRound = StartOfRound.Instance;
        int seed = startOfRound != null ? startOfRound.randomMapSeed : 0;
        int levelId = startOfRound?.currentLevel != null ? startOfRound.currentLevel.levelID : -1;
        // The string is rebuilt only when the seed or level changes, so repeated calls within a
        // round return the same cached instance.
        if (seed != _cachedRoundIdSeed || levelId != _cachedRoundIdLevel)
        {
            _cachedRoundIdSeed = seed;
            _cachedRoundIdLevel = levelId;
            _cachedRoundId = $"{seed}.{levelId}";
        }

        return _cachedRoundId;
    }

    private static string GetRiskLevel()
    {
        // The risk level is trimmed and upper-cased, so " b+ " becomes "B+". A missing or blank
        // value falls back to "C".
        string? riskLevel = StartOfRound.Instance?.currentLevel?.riskLevel;
        return string.IsNullOrWhiteSpace(riskLevel) ? "C" : riskLevel!.Trim().ToUpperInvariant();
    }
}
