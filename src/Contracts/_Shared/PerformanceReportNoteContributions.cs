using System;
using System.Collections.Generic;

namespace TelviVia.Contracts._Shared;

// Contributions to the report's level notes, kept per player index with a priority each.
internal static class PerformanceReportNoteContributions
{
    internal readonly struct Contribution
    {
        internal readonly int Priority;
        internal readonly string Text;

        internal Contribution(int priority, string text)
        {
            Priority = priority;
            Text = text;
        }
    }

    /// <summary>
    /// Static and shared across rounds; contributions pile up until Clear is called. Not
    /// synchronized.
    /// </summary>
    private static readonly Dictionary<int, List<Contribution>> ByPlayerIndex =
        new Dictionary<int, List<Contribution>>();

    // Records one more contribution to that player's slot; negative indices and blank text are ignored.
    internal static void Contribute(int playerIndex, int priority, string text)
    {
        if (playerIndex < 0 || string.IsNullOrWhiteSpace(text)) return;

        if (!ByPlayerIndex.TryGetValue(playerIndex, out List<Contribution> bucket))
        {
            bucket = new List<Contribution>();
            ByPlayerIndex[playerIndex] = bucket;
        }

        // Text is stored trimmed; priority is kept as given, and entries stay in arrival order
        // with no sorting.
        bucket.Add(new Contribution(priority, text.Trim()));
    }

    internal static IReadOnlyList<Contribution> ForPlayer(int playerIndex)
    {
        // Returns the live list, so later contributions to that player show up through an earlier
        // result.
        return ByPlayerIndex.TryGetValue(playerIndex, out List<Contribution> bucket)
            ? bucket
            : Array.Empty<Contribution>();
    }

    /// <summary>
    /// The reason is ignored; every player's contributions go.
    /// </summary>
    internal static void Clear(string reason = null) => ByPlayerIndex.Clear();
}
