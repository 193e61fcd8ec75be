// Stands in for the ZENRIRIXCore shared library: the objectives module's marker and moon-assignment directory contracts.
namespace ZENRIRIXCore.Modules.Objectives
{
    /// <summary>
    /// Declares objectives contracts: a marker exposing a target, an immutable moon-assignment
    /// presentation that turns null texts into empty strings, and a directory that refreshes, finds
    /// and locks assignments by level index or id.
    /// </summary>
    public interface ISpatialObjectiveMarker
    {
        object Target { get; }
    }

    /// <summary>What a moon's assignment presents to other modules.</summary>
    public readonly struct MoonAssignmentPresentation
    {
        public MoonAssignmentPresentation(string displayName, string shortName, string title, string briefing,
            string gameplayDescription, string art, string difficultySummary, string bonusSummary, bool noContract)
        {
            DisplayName = displayName ?? string.Empty;
            ShortName = shortName ?? string.Empty;
            Title = title ?? string.Empty;
            Briefing = briefing ?? string.Empty;
            GameplayDescription = gameplayDescription ?? string.Empty;
            Art = art ?? string.Empty;
            DifficultySummary = difficultySummary ?? string.Empty;
            BonusSummary = bonusSummary ?? string.Empty;
            NoContract = noContract;
        }

        public string DisplayName { get; }

        public string ShortName { get; }

        public string Title { get; }

        public string Briefing { get; }

        public string GameplayDescription { get; }

        public string Art { get; }

        public string DifficultySummary { get; }

        public string BonusSummary { get; }

        public bool NoContract { get; }

        /// <summary>Any text to show at all.</summary>
        public bool HasContent => DisplayName.Length > 0 || ShortName.Length > 0 || Title.Length > 0 || Briefing.Length > 0
            || GameplayDescription.Length > 0 || DifficultySummary.Length > 0 || BonusSummary.Length > 0;
    }

    public interface IMoonAssignmentDirectory
    {
        void RefreshAssignments(string reason);

        bool TryGetByLevelIndex(int levelIndex, out MoonAssignmentPresentation presentation);

        bool TryGetByLevelId(int levelId, out MoonAssignmentPresentation presentation);

        bool LockByLevelIndex(int levelIndex, string reason);

        bool LockByLevelId(int levelId, string reason);
    }
}
