namespace TelviVia.Contracts._Shared;

/// <summary>
/// Who holds the typewriter loop. Several sources can type at once, and the loop's sound stops
/// only when the last of them lets go.
/// </summary>
internal sealed class ContractHudTypewriterHold
{
    private ContractHudTypewriterOwner _holders;

    internal void Acquire(ContractHudTypewriterOwner owner)
    {
        _holders |= owner;
    }

    /// <summary>
    /// True only when this release leaves no holder; releasing an owner that holds nothing
    /// changes nothing.
    /// </summary>
    internal bool Release(ContractHudTypewriterOwner owner)
    {
        if ((_holders & owner) == ContractHudTypewriterOwner.None)
        {
            return false;
        }
        _holders &= ~owner;
        return _holders == ContractHudTypewriterOwner.None;
    }

    internal void Clear()
    {
        _holders = ContractHudTypewriterOwner.None;
    }
}
