/*
 * Builds a one-time log message for a config entry that names nothing known, choosing between a
 * warning with a near-miss suggestion and an informational note. ClosestName picks the suggestion
 * by normalizing names to lowercase letters and digits and measuring a capped edit distance, so
 * only small typos qualify.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Text;
using ZENRIRIXCore.Diagnostics;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Reports a contract config entry that matches nothing, once per entry. When a close neighbour exists it is
    /// suggested as a warning; otherwise the entry is noted as ignored, since that usually means the matching mod is
    /// not installed.
    /// </summary>
    internal static class ContractConfigWarnings
    {
        internal static void ReportUnmatched(
            ManualLogSource log,
            string contract,
            string listKey,
            string kindLabel,
            string entry,
            IReadOnlyCollection<string> knownNames)
        {
            // The gate key joins contract, list key and entry, so the same entry under another
            // list or contract is gated separately; a null log skips everything.
            if (log == null || !LogGate.Once("Contracted.Config.unmatched." + contract + "." + listKey + "." + entry, LogScope.Any))
                return;

            var suggestion = ClosestName(entry, knownNames);
            if (suggestion != null)
            {
                log.LogWarning("[MoonContracts.Config] " + contract + " '" + listKey + "' entry '" + entry
                    + "' matches no " + kindLabel + "; did you mean '" + suggestion + "'? The entry never matches, so the "
                    + "contract is not offered where you meant; fix the spelling in the Contracted config.");
            }
            else
            {
                log.LogInfo("[MoonContracts.Config] " + contract + " '" + listKey + "' entry '" + entry
                    + "' matches no installed " + kindLabel + "; ignored (expected when that " + kindLabel + "'s mod is not installed).");
            }
        }

        internal static string ClosestName(string entry, IReadOnlyCollection<string> knownNames)
        {
            if (knownNames == null)
                return null;
            // A null entry normalizes to empty and returns null below, as does an entry with no
            // letters or digits.
            var probe = Normalize(entry);
            if (probe.Length == 0)
                return null;

            // Allowed typos grow with length: probes under three characters need an exact
            // normalized match, three to five allow one edit, six or more allow two.
            var threshold = Math.Min(2, probe.Length / 3);
            string best = null;
            var bestDistance = int.MaxValue;
            foreach (var candidate in knownNames)
            {
                var normalized = Normalize(candidate);
                var distance = EditDistance(probe, normalized, threshold);
                // A candidate with leading digits is also compared without them, so "door" can
                // suggest "12door" at distance 0.
                var bare = normalized.TrimStart('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
                if (bare.Length > 0 && bare.Length != normalized.Length)
                    distance = Math.Min(distance, EditDistance(probe, bare, threshold));
                // Strict less-than keeps the first candidate among equally close ones.
                if (distance <= threshold && distance < bestDistance)
                {
                    best = candidate;
                    bestDistance = distance;
                }
            }
            return best;
        }

        private static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            var builder = new StringBuilder(value.Length);
            for (var i = 0; i < value.Length; i++)
            {
                if (char.IsLetterOrDigit(value[i]))
                    builder.Append(char.ToLowerInvariant(value[i]));
            }
            return builder.ToString();
        }

        private static int EditDistance(string a, string b, int limit)
        {
            // Levenshtein distance over two rolling rows; any answer above limit comes back as
            // limit + 1, since callers only ask whether it is within the limit. A length gap
            // larger than limit already forces that many edits.
            if (Math.Abs(a.Length - b.Length) > limit)
                return limit + 1;
            var previous = new int[b.Length + 1];
            var current = new int[b.Length + 1];
            for (var j = 0; j <= b.Length; j++)
                previous[j] = j;
            for (var i = 1; i <= a.Length; i++)
            {
                current[0] = i;
                var rowBest = current[0];
                for (var j = 1; j <= b.Length; j++)
                {
                    var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    current[j] = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1), previous[j - 1] + cost);
                    if (current[j] < rowBest)
                        rowBest = current[j];
                }
                // A row's minimum never drops in the next row, so once a whole row exceeds the
                // limit the final distance must too.
                if (rowBest > limit)
                    return limit + 1;
                var swap = previous;
                previous = current;
                current = swap;
            }
            return previous[b.Length];
        }
    }
}
