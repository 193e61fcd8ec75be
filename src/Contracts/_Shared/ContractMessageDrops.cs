using System;
using BepInEx.Logging;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// The one wording for network messages that are dropped, so every channel (assignments,
    /// progression, side objectives, Blacksite) reports a dropped or unreadable message the same
    /// way. Each line names the channel, what was dropped and what the receiver keeps instead.
    /// </summary>
    internal static class ContractMessageDrops
    {
        internal static void Dropped(ManualLogSource log, string channel, string reason, string detail)
        {
            log?.LogWarning($"[MoonContracts.Net] {channel} message dropped ({reason}): {detail}.");
        }

        // A schema this build does not read is dropped; the sender is named so a version mismatch
        // between players can be found.
        internal static bool SchemaMatches(ManualLogSource log, string channel, int received, int expected, ulong senderClientId)
        {
            if (received == expected)
            {
                return true;
            }

            Dropped(log, channel, "schema mismatch",
                $"sender={senderClientId}, schema={received}, this build reads {expected}; check that every player runs the same Contracted version");
            return false;
        }

        internal static void ReadFailed(ManualLogSource log, string channel, string what, ulong senderClientId, Exception exception)
        {
            Dropped(log, channel, what,
                $"sender={senderClientId}, {exception?.GetType().Name}: {exception?.Message}");
        }

        internal static void ReplayGaveUp(ManualLogSource log, string channel, string what, int attempts, string roundId)
        {
            log?.LogWarning(
                $"[MoonContracts.Net] {channel} replay gave up after {attempts} request(s) in round '{roundId}'; "
                + $"{what} stays as this client last saw it until the host sends an update.");
        }
    }
}
