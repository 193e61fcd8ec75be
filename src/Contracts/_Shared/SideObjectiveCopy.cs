
/*
 * Holds the fixed text and sight kind of one side objective, all set once in the constructor.
 */
namespace TelviVia.Contracts._Shared;

internal sealed class SideObjectiveCopy
{
    internal SideObjectiveCopy(string scope, string entry, string title, string claimVerb, SideObjectiveSightKind sight, string recoveredText = null)
    {
        Scope = scope;
        Entry = entry;
        Title = title;
        ClaimVerb = claimVerb;
        Sight = sight;
        // A null recovered text falls back to "Reward recovered", but an empty string is kept as
        // given.
        RecoveredText = recoveredText ?? "Reward recovered";
    }

    internal string Scope { get; }
    internal string Entry { get; }
    internal string Title { get; }
    internal string ClaimVerb { get; }
    internal SideObjectiveSightKind Sight { get; }
    internal string RecoveredText { get; }
}
