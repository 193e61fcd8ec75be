/*
 * Adds coloured contract tags next to moon names in terminal catalogue text and builds the plain
 * contract listing. Labels carry a contract name, a short name and aliases, and BuildCandidates
 * turns the aliases into match candidates. LabelContractDestinations first strips the column
 * layout. It then either routes the text through detail rows
 * (MoonCatalogueColumns.PromoteToDetails and MoonCatalogueDetailRow.Annotate) or inserts the tag
 * inline after the matched name. Inline insertion first removes tags left by an earlier pass and
 * then trades padding spaces for the tag width, so repeated labelling does not stack tags or push
 * later columns. AddArrangedLabels runs the same labelling and then lays the columns out again for
 * a given width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelviVia.TerminalCompatibility;
using ZENRIRIXCore.Moons;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Normalised label input. Names are trimmed and null becomes empty, and ShortName falls back
    /// to ContractName when blank. Aliases drop blanks and case-insensitive duplicates, keeping the
    /// first spelling. Example: aliases [" Vow", "vow", ""] become ["Vow"].
    /// </summary>
    internal sealed class MoonContractCatalogueLabel
    {
        internal MoonContractCatalogueLabel(string contractName, string shortName, IEnumerable<string> aliases)
        {
            ContractName = contractName?.Trim() ?? string.Empty;
            ShortName = string.IsNullOrWhiteSpace(shortName) ? ContractName : shortName.Trim();
            Aliases = (aliases ?? Array.Empty<string>())
                .Where(alias => !string.IsNullOrWhiteSpace(alias))
                .Select(alias => alias.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        internal string ContractName { get; }
        internal string ShortName { get; }
        internal IReadOnlyList<string> Aliases { get; }
    }

    /// <summary>
    /// Input row for FormatContractsCommand. A row with either field blank is left out of the
    /// listing.
    /// </summary>
    internal readonly struct MoonContractCommandRow
    {
        internal MoonContractCommandRow(string moonName, string contractName)
        {
            MoonName = moonName;
            ContractName = contractName;
        }

        internal string MoonName { get; }
        internal string ContractName { get; }
    }

    internal static class MoonContractCatalogueFormatter
    {
        /// <summary>
        /// The same colour is written out in the prefix that RemovePreviousLabels searches for, so
        /// the two must change together or earlier tags are no longer recognised and stack up.
        /// </summary>
        internal const string ContractTagColor = "#00D7E6";

        internal static string FormatContractTag(string contractName)
        {
            // The visible part of the tag is "[name]", and the inline path puts one space before
            // it, which is why the width calculations add 3 to the name length.
            return $"<color={ContractTagColor}>[{contractName}]</color>";
        }

        internal static string FormatContractLine(string contractDisplayName, string moonName)
        {
            // Blank input returns null rather than a partial line, and FormatContractsCommand
            // relies on that null to skip the row.
            if (string.IsNullOrWhiteSpace(contractDisplayName) || string.IsNullOrWhiteSpace(moonName))
            {
                return null;
            }

            // The contract comes first and the moon second, so ("Raid", " Vow ") gives "Contract:
            // Raid — Vow".
            return "Contract: " + contractDisplayName.Trim() + " — " + moonName.Trim();
        }

        internal static string FormatContractsCommand(IEnumerable<MoonContractCommandRow> rows)
        {
            List<string> lines = new List<string>();
            if (rows != null)
            {
                foreach (MoonContractCommandRow row in rows)
                {
                    string line = FormatContractLine(row.ContractName, row.MoonName);
                    if (line != null)
                    {
                        lines.Add(line);
                    }
                }
            }

            // Null or empty rows still yield the header with a fallback sentence, so the command
            // output is never blank.
            string body = lines.Count > 0 ? string.Join("\n", lines) : "No moon contracts are listed right now.";
            return "\nCONTRACTS\n\n" + body + "\n\n";
        }

        /// <summary>
        /// Strips a leading token of digits only when a space follows it. Example: "41
        /// Experimentation" gives "Experimentation", while "Experimentation" and "41-Exp" are only
        /// trimmed, and blank input gives an empty string.
        /// </summary>
        internal static string NumberlessMoonName(string planetName)
        {
            if (string.IsNullOrWhiteSpace(planetName))
            {
                return string.Empty;
            }

            string name = planetName.Trim();
            int split = name.IndexOf(' ');
            if (split > 0 && name.Substring(0, split).All(char.IsDigit))
            {
                // The Trim after Substring also removes any extra spaces between the number and
                // the name.
                name = name.Substring(split + 1).Trim();
            }

            return name;
        }

        internal static string AddArrangedLabels(
            string text,
            IReadOnlyCollection<MoonContractCatalogueLabel> labels,
            float availableWidth,
            Func<string, float> measure)
        {
            // Labels are added before arranging, so the columns are measured with the tags in
            // place. measure returns the rendered width of a string.
            return MoonCatalogueColumns.Arrange(AddLabels(text, labels), availableWidth, measure);
        }

        internal static string AddLabels(
            string text,
            IEnumerable<MoonContractCatalogueLabel> labels,
            bool detailRows = false)
        {
            return LabelContractDestinations(text, labels, detailRows);
        }

        private static string LabelContractDestinations(
            string text,
            IEnumerable<MoonContractCatalogueLabel> labels,
            bool detailRows)
        {
            // Empty text and null labels pass through with their layout intact. Every other path
            // works on the layout-stripped text.
            if (string.IsNullOrEmpty(text) || labels == null)
            {
                return text;
            }

            // The arranged column layout is removed first, so matching and insertion work on the
            // unarranged rows.
            text = MoonCatalogueColumns.RemoveLayout(text);
            List<MoonRowText.Candidate<MoonContractCatalogueLabel>> candidates = BuildCandidates(labels);
            // Detail rows are used when the caller asks for them, when the text already has
            // details, or when MoonCatalogueColumns.RequiresDetails decides so. Its callback
            // reports, for each line, the column where the matched name ends (the inline tag
            // position), or -1 when no candidate matches.
            if (detailRows
                || MoonCatalogueDetailRow.HasDetails(text)
                || MoonCatalogueColumns.RequiresDetails(text, line =>
                {
                    int start = MoonRowText.FindMoonNameStart(line);
                    foreach (MoonRowText.Candidate<MoonContractCatalogueLabel> candidate in candidates)
                    {
                        if (MoonRowText.MatchesAtMoonName(line, start, candidate.Alias))
                        {
                            return start + candidate.Alias.Length;
                        }
                    }

                    return -1;
                }))
            {
                text = MoonCatalogueColumns.PromoteToDetails(text);
                // Each line gets the ShortName of the first candidate that matches at its name
                // position, or null to leave the line untouched. This path runs even when there
                // are no candidates.
                return MoonCatalogueDetailRow.Annotate(text, line =>
                {
                    int start = MoonRowText.FindMoonNameStart(line);
                    foreach (MoonRowText.Candidate<MoonContractCatalogueLabel> candidate in candidates)
                    {
                        if (MoonRowText.MatchesAtMoonName(line, start, candidate.Alias))
                        {
                            return candidate.Payload.ShortName;
                        }
                    }

                    return null;
                }, true);
            }

            // This check is only reached on the inline path, and with no candidates nothing can
            // match.
            if (candidates.Count == 0)
            {
                return text;
            }

            string[] lines = text.Split('\n');
            bool changed = false;

            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                string line = lines[lineIndex];
                int nameStart = MoonRowText.FindMoonNameStart(line);
                if (nameStart < 0)
                {
                    continue;
                }

                // Candidates are tried in the order DedupeLongestFirst returns them, and the loop
                // stops at the first match, so each line receives at most one tag.
                foreach (MoonRowText.Candidate<MoonContractCatalogueLabel> candidate in candidates)
                {
                    if (!MoonRowText.MatchesAtMoonName(line, nameStart, candidate.Alias))
                    {
                        continue;
                    }

                    int insertAt = nameStart + candidate.Alias.Length;
                    // Tags sitting directly after the name are removed before inserting, so
                    // labelling already labelled text replaces the tag instead of adding a second
                    // one.
                    string cleaned = RemovePreviousLabels(line, insertAt);
                    string contractName = candidate.Payload.ShortName;
                    lines[lineIndex] = InsertPreservingColumns(cleaned, insertAt, " " + FormatContractTag(contractName), contractName);
                    // changed stays true once any line differs. If no line differs, the join is
                    // skipped and the stripped text is returned.
                    changed = lines[lineIndex] != line || changed;
                    break;
                }
            }

            if (!changed)
            {
                return text;
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Keeps later columns aligned by removing padding equal to the tag's visible width, always
        /// leaving at least one space. Example: for "Raid" the width is 7. With 10 spaces after the
        /// name, 7 are removed and 3 remain; with 4 spaces, 3 are removed and 1 remains; with 0 or
        /// 1 space, nothing is removed and the line grows.
        /// </summary>
        private static string InsertPreservingColumns(string line, int insertAt, string annotation, string contractName)
        {
            int spaces = 0;
            while (insertAt + spaces < line.Length && line[insertAt + spaces] == ' ')
            {
                spaces++;
            }

            int labelWidth = contractName.Length + 3;
            int removable = spaces >= 2 ? Math.Min(labelWidth, spaces - 1) : 0;
            return line.Remove(insertAt, removable).Insert(insertAt, annotation);
        }

        /// <summary>
        /// Removes each consecutive tag that starts exactly at insertAt and counts its visible
        /// width as the inner text plus 3. When at least two spaces follow, that width is put back
        /// as spaces, so the padding that InsertPreservingColumns then trims matches the original.
        /// Example: a leftover "[Raid]" tag becomes 7 spaces. A tag without its closing
        /// "]&lt;/color&gt;" ends the scan.
        /// </summary>
        private static string RemovePreviousLabels(string line, int insertAt)
        {
            const string open = " <color=#00D7E6>[";
            int cursor = insertAt;
            int consumedVisible = 0;
            while (line.IndexOf(open, cursor, StringComparison.OrdinalIgnoreCase) == cursor)
            {
                int close = line.IndexOf("]</color>", cursor + open.Length, StringComparison.OrdinalIgnoreCase);
                if (close < 0)
                {
                    break;
                }

                consumedVisible += close - (cursor + open.Length) + 3;
                cursor = close + "]</color>".Length;
            }

            if (cursor == insertAt)
            {
                return line;
            }

            int trailingSpaces = 0;
            while (cursor + trailingSpaces < line.Length && line[cursor + trailingSpaces] == ' ')
            {
                trailingSpaces++;
            }

            string replacement = trailingSpaces >= 2 ? new string(' ', consumedVisible) : string.Empty;
            return line.Remove(insertAt, cursor - insertAt).Insert(insertAt, replacement);
        }

        /// <summary>
        /// Labels without a contract name are skipped, and only aliases of at least two characters
        /// become candidates. ShortName is never matched; it is only the text that gets inserted.
        /// </summary>
        private static List<MoonRowText.Candidate<MoonContractCatalogueLabel>> BuildCandidates(IEnumerable<MoonContractCatalogueLabel> labels)
        {
            List<MoonRowText.Candidate<MoonContractCatalogueLabel>> candidates = new List<MoonRowText.Candidate<MoonContractCatalogueLabel>>();
            foreach (MoonContractCatalogueLabel label in labels)
            {
                if (label == null || string.IsNullOrWhiteSpace(label.ContractName))
                {
                    continue;
                }

                foreach (string alias in label.Aliases)
                {
                    if (alias.Length >= 2)
                    {
                        candidates.Add(new MoonRowText.Candidate<MoonContractCatalogueLabel>(alias, label.ContractName, label));
                    }
                }
            }

            return MoonRowText.DedupeLongestFirst(candidates, StringComparer.OrdinalIgnoreCase);
        }
    }
}
