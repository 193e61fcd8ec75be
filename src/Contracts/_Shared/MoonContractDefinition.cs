/*
 * Holds the immutable text for one contract type: names, title, briefing, gameplay instructions,
 * objective and optional ASCII art. A null art argument is stored as an empty string, while the
 * other fields keep whatever is passed, including null.
 */
namespace TelviVia.Contracts._Shared
{
    internal readonly struct MoonContractDefinition
    {
        internal readonly string DisplayName;
        internal readonly string ShortName;
        internal readonly string Title;
        internal readonly string Briefing;
        internal readonly string GameplayDescription;
        internal readonly string Objective;
        internal readonly string Art;

        internal MoonContractDefinition(string displayName, string shortName, string title, string briefing, string gameplayDescription, string objective, string art = "")
        {
            DisplayName = displayName;
            ShortName = shortName;
            Title = title;
            Briefing = briefing;
            GameplayDescription = gameplayDescription;
            Objective = objective;
            Art = art ?? string.Empty;
        }
    }
}
