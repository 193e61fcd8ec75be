/*
 * Tracks a staged prewarm: Begin starts it once, NextStage moves to the next enum value on each
 * call until Ready, and Consume returns the stage reached while resetting in the same way as
 * Abort. Begin returns false while a prewarm is running, so repeated calls do not restart it.
 */
namespace TelviVia.Escalations.Congregation;

internal sealed class SeraphimSummonPrewarm
{
    internal SeraphimPrewarmStage Stage { get; private set; }

    internal bool IsBegun { get; private set; }

    internal bool IsPending => IsBegun && Stage != SeraphimPrewarmStage.Ready;

    internal bool Begin()
    {
        if (IsBegun) return false;
        IsBegun = true;
        Stage = SeraphimPrewarmStage.None;
        return true;
    }

    internal SeraphimPrewarmStage NextStage()
    {
        if (!IsBegun) return SeraphimPrewarmStage.None;
        if (Stage != SeraphimPrewarmStage.Ready) Stage++;
        return Stage;
    }

    internal void Abort()
    {
        IsBegun = false;
        Stage = SeraphimPrewarmStage.None;
    }

    internal SeraphimPrewarmStage Consume()
    {
        var consumed = Stage;
        Abort();
        return consumed;
    }
}
