namespace TelviVia.Contracts.ContainmentBreach;

/// <summary>
/// A facility entrance door leaf the lockdown can close: which entrance it belongs to, whether it
/// stands open, a label for logs, and closing it on this client.
/// </summary>
internal interface IContainmentEntranceLeaf
{
    int EntranceId { get; }
    bool IsOpen { get; }
    string Label { get; }
    void CloseLocal();
}
