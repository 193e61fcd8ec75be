namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>
/// Values the soldier's animator reads from its locomotion parameters.
/// </summary>
internal static class BlacksiteLocomotion
{
    /// <summary>
    /// The animator's Stance integer; 0 is standing.
    /// </summary>
    internal enum Stance
    {
        Standing
    }
}
