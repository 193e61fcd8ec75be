/*
 * Classifies voice events for callers and picks the acknowledgement a responder gives to a call.
 * Four predicates sort events into critical, ambient, leader-issued and spoken-aboard sets, and
 * TryGetResponse maps a call to its reply. Each method is a pure lookup with no shared state, so
 * they can be called in any order.
 */
namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>
/// Authority and conversational topology for Blacksite's embodied action calls. The leader can make an
/// authored operational announcement; only a matching specialist acknowledges in the same phrase slot.
/// </summary>
internal static class BlacksiteVoiceEventRules
{
    /// <summary>
    /// Thirteen events count as critical; every other value returns false, including TacticalAction
    /// and both acknowledgements.
    /// </summary>
    internal static bool IsCritical(BlacksiteVoiceEvent voiceEvent) =>
        voiceEvent == BlacksiteVoiceEvent.PlayerContact ||
        voiceEvent == BlacksiteVoiceEvent.MonsterContact ||
        voiceEvent == BlacksiteVoiceEvent.DriveMissing ||
        voiceEvent == BlacksiteVoiceEvent.DriveAcquired ||
        voiceEvent == BlacksiteVoiceEvent.CasualtyEscalation ||
        voiceEvent == BlacksiteVoiceEvent.BackupRequested ||
        voiceEvent == BlacksiteVoiceEvent.BackupAcknowledged ||
        voiceEvent == BlacksiteVoiceEvent.Reacquired ||
        voiceEvent == BlacksiteVoiceEvent.Pickup ||
        voiceEvent == BlacksiteVoiceEvent.WitnessSighted ||
        voiceEvent == BlacksiteVoiceEvent.WitnessTaken ||
        voiceEvent == BlacksiteVoiceEvent.ObjectiveLost ||
        voiceEvent == BlacksiteVoiceEvent.ShipDeparting;

    /// <summary>
    /// Only TacticalAction is ambient.
    /// </summary>
    internal static bool IsAmbient(BlacksiteVoiceEvent voiceEvent) => voiceEvent == BlacksiteVoiceEvent.TacticalAction;

    /// <summary>
    /// The returned bool, not response, tells whether a reply exists; the false path still has to
    /// assign the out value, so it writes InitialEntry.
    /// </summary>
    internal static bool TryGetResponse(BlacksiteVoiceEvent call, bool ambient, out BlacksiteVoiceEvent response)
    {
        switch (call)
        {
            // Sightings and contact reports are answered with AcknowledgeContact.
            case BlacksiteVoiceEvent.PlayerContact:
            case BlacksiteVoiceEvent.MonsterContact:
            case BlacksiteVoiceEvent.Reacquired:
            case BlacksiteVoiceEvent.WitnessSighted:
                response = BlacksiteVoiceEvent.AcknowledgeContact;
                return true;
            // Entries, pickups, objective and departure calls are answered with AcknowledgeOrder.
            case BlacksiteVoiceEvent.InitialEntry:
            case BlacksiteVoiceEvent.DriveAcquired:
            case BlacksiteVoiceEvent.KillClear:
            case BlacksiteVoiceEvent.Pickup:
            case BlacksiteVoiceEvent.Patrol:
            case BlacksiteVoiceEvent.ObjectiveSighted:
            case BlacksiteVoiceEvent.WitnessTaken:
            case BlacksiteVoiceEvent.ObjectiveTaken:
            case BlacksiteVoiceEvent.ShipDeparting:
                response = BlacksiteVoiceEvent.AcknowledgeOrder;
                return true;
            // Ambient room activity gets no answer; a non-ambient tactical action is acknowledged.
            case BlacksiteVoiceEvent.TacticalAction when !ambient:
                response = BlacksiteVoiceEvent.AcknowledgeOrder;
                return true;
            // Acknowledgements land here, so a reply never draws a reply of its own and the
            // exchange stops after one answer. DriveMissing, CasualtyEscalation, BackupRequested
            // and ObjectiveLost also go unanswered.
            default:
                response = BlacksiteVoiceEvent.InitialEntry;
                return false;
        }
    }

    /// <summary>
    /// Of these six leader calls, ObjectiveLost alone gets no acknowledgement from TryGetResponse.
    /// </summary>
    internal static bool IsLeaderCall(BlacksiteVoiceEvent voiceEvent) => voiceEvent switch
    {
        BlacksiteVoiceEvent.InitialEntry or
            BlacksiteVoiceEvent.Pickup or
            BlacksiteVoiceEvent.Patrol or
            BlacksiteVoiceEvent.ObjectiveSighted or
            BlacksiteVoiceEvent.ObjectiveLost or
            BlacksiteVoiceEvent.ShipDeparting => true,
        _ => false
    };

    /// <summary>
    /// ShipDeparting is both a leader call and spoken aboard.
    /// </summary>
    internal static bool IsSpokenAboard(BlacksiteVoiceEvent voiceEvent) =>
        voiceEvent == BlacksiteVoiceEvent.MemberBoarded ||
        voiceEvent == BlacksiteVoiceEvent.ShipDeparting;

}
