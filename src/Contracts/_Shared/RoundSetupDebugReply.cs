using System;

namespace TelviVia.Contracts._Shared;

// The shared reply framing of the contract round-setup debug/API surfaces: every outcome
// is 'ok: <sentence>' or 'refused: <sentence>'.
internal static class RoundSetupDebugReply
{
    internal const string HostOnly = "refused: host only";
    internal const string NotInGame = "refused: not in a game.";

    internal static string Ok(string sentence) { return "ok: " + sentence; }

    internal static string Refused(string sentence) { return "refused: " + sentence; }

    // The authority preflight every write surface shares: null when the host may write.
    internal static string AuthorityRefusal(StartOfRound start)
    {
        if (start == null) { return NotInGame; }
        if (!NetRole.IsServerOrHost(start)) { return HostOnly; }
        return null;
    }

    // Reports the failure and turns it into a refusal reply.
    internal static string InternalError(string site, Exception exception)
    {
        MoonContractCatchReporter.Report("RoundSetup." + site, "[RoundSetup] " + site + " failed", exception, true);
        // Trailing periods are trimmed and one is added, so "bad." and "bad" both end with a
        // single period. A null message yields "refused: internal error: .".
        return "refused: internal error: " + exception.Message?.TrimEnd('.') + ".";
    }
}
