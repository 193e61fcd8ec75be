/*
 * Reports whether the given or current round runs as server or host; null counts as neither.
 */
namespace TelviVia.Contracts._Shared;

internal static class NetRole
{
    internal static bool IsServerOrHost(StartOfRound start)
    {
        return start != null && (start.IsServer || start.IsHost);
    }

    internal static bool IsServerOrHost()
    {
        return IsServerOrHost(StartOfRound.Instance);
    }
}
