namespace TelviVia.Contracts._Shared;

/// <summary>
/// Run gate for Moon Contracts: remembers that a disconnect has been noted
/// so runtime passes can be skipped until the next run starts.
/// </summary>
internal static class MoonContractRunGate
{
    private static bool _disconnecting;

    internal static bool Disconnecting => _disconnecting;

    internal static void NoteDisconnect()
    {
        _disconnecting = true;
    }

    /// <summary>
    /// Cleared when a run starts.
    /// </summary>
    internal static void NoteRunStarted()
    {
        _disconnecting = false;
    }

    /// <summary>
    /// Both inputs must allow it: a listening network and no noted disconnect; a disconnect alone
    /// blocks runtime passes even while listening.
    /// </summary>
    internal static bool ShouldRunRuntimePass(bool networkListening, bool disconnecting)
    {
        return networkListening && !disconnecting;
    }
}
