namespace TelviVia.Contracts._Shared;

// The report's grade: scrap collected, deaths, the contract, and a clean sweep of the optional objectives.
internal static class PerformanceReportGrade
{
    internal static char Compute(
        int scrapCollected,
        float levelScrapTotal,
        int crewCount,
        int deaths,
        bool allDead,
        PerformanceReportContractResult contract,
        int sideObjectivesAvailable,
        int sideObjectivesCompleted)
    {
        // A total wipe is an F whatever the scrap, contract or objectives.
        if (allDead) return 'F';

        int score = 0;

        // Scrap is the primary driver: nearly all of it is worth two, a low share costs one.
        if (levelScrapTotal > 0f)
        {
            // Worked: 60 of 100 is 0.60, worth one; 25 of 100 is 0.25, costing one; shares between
            // 0.25 and 0.60 add nothing.
            float share = scrapCollected / levelScrapTotal;
            if (share >= 0.99f) score += 2;
            else if (share >= 0.60f) score++;
            else if (share <= 0.25f) score--;
        }

        if (deaths <= 0) score++;
        else if (deaths >= 2 || deaths * 2 >= (crewCount < 1 ? 1 : crewCount)) score--;

        if (contract == PerformanceReportContractResult.Success) score++;
        else if (contract == PerformanceReportContractResult.Failure) score--;

        // Completing every optional objective is worth one; partial completion counts for nothing.
        if (sideObjectivesAvailable >= 1 && sideObjectivesCompleted >= sideObjectivesAvailable) score++;

        // Scores run from -4 to +5; ScoreToLetter folds both ends into F and S.
        return ScoreToLetter(score);
    }

    // Every letter the grade cell can show.
    internal static bool IsGrade(char letter) =>
        letter == 'S' || letter == 'A' || letter == 'B' || letter == 'C' || letter == 'D'
        || letter == 'F';

    // -2 or less = F, -1 = D, 0 = C, 1 = B, 2 = A, 3+ = S.
    private static char ScoreToLetter(int score)
    {
        if (score <= -2) return 'F';
        switch (score)
        {
            case -1: return 'D';
            case 0: return 'C';
            case 1: return 'B';
            case 2: return 'A';
            default: return 'S';
        }
    }
}
