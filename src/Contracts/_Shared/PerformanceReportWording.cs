/*
 * Turns contract progression events into short player-facing act lines for the report. DescribeAct
 * is the single wording table. MergeKey calls it with a count of one, so acts of the same kind and
 * lever flag merge under one key. BuildActLine calls it with the real count and adds " xN" only
 * when CountIsInsideLabel says the label lacks the count. The side-objective helpers read note and
 * entry pairs from event ids, fit titled labels into a 40-character line, and sum each
 * sub-objective kind's recorded XP at most once per spent set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TelviVia.Contracts._Shared
{
    // Player-facing wording for the Performance Report's act lines.
    internal static class PerformanceReportWording
    {
        // Longest side-objective label, counting a two-character prefix.
        internal const int SideObjectiveLineMaxLength = 40;

        internal static string DescribeAct(ContractProgressionEventKind kind, bool auditLever, int count)
        {
            // Counts below one are raised to one, so a count of -3 reads as a single act and no
            // label ever shows a zero.
            count = Math.Max(1, count);
            switch (kind)
            {
                case ContractProgressionEventKind.WhistleblowerSighted:
                    return "Spotted the witness";
                case ContractProgressionEventKind.WhistleblowerNeutralized:
                    return "Neutralized the witness";
                case ContractProgressionEventKind.SurveyDronePlaced:
                    // Example: count 1 gives "Planted a survey beacon" and count 3 gives "Planted
                    // 3 survey beacons".
                    return count == 1 ? "Planted a survey beacon" : "Planted " + FormatCount(count, "survey beacon");
                case ContractProgressionEventKind.BlackoutBreakerRestored:
                    return BreakerRestoredLabel(count);
                case ContractProgressionEventKind.BlackoutAuditRestored:
                    // The audit restore reads as a lever pull only when the source named a lever
                    // (see IsAuditLeverSource); otherwise it is worded as a breaker restore.
                    return auditLever ? "Pulled the audit lever" : BreakerRestoredLabel(count);
                case ContractProgressionEventKind.ShadowRaidDrillAttached:
                    return "Mounted the breach drill";
                case ContractProgressionEventKind.ShadowRaidDrillCompleted:
                    return "Cracked the container";
                case ContractProgressionEventKind.PestControlCompleted:
                case ContractProgressionEventKind.PestControlCapture:
                    return count == 1 ? "Trapped a specimen" : "Trapped " + FormatCount(count, "specimen");
                case ContractProgressionEventKind.WasteDisposalCompleted:
                    return "Fired the incinerator";
                case ContractProgressionEventKind.ContainmentBreachWaveSurvived:
                    // Here the count is printed as the wave number: count 4 gives "Survived wave
                    // 4".
                    return "Survived wave " + count.ToString(CultureInfo.InvariantCulture);
                case ContractProgressionEventKind.ShadowRaidHardDriveRecovered:
                    return "Recovered the hard drive";
                case ContractProgressionEventKind.WasteDisposalRepaired:
                    return "Fixed the incinerator";
                case ContractProgressionEventKind.LguLaptopLogin:
                    return "Crew logged into laptop";
                case ContractProgressionEventKind.LguDataRecovered:
                    return "Crew pulled survey data";
                case ContractProgressionEventKind.LguHoardingBugExterminated:
                    return "Culled " + FormatCount(count, "hoarding bug");
                case ContractProgressionEventKind.LguNestDestroyed:
                    return "Crew destroyed bug nest";
                case ContractProgressionEventKind.LguScavengerTreated:
                    return "Crew treated scavenger";
                case ContractProgressionEventKind.LguScavengerRecovered:
                    return "Crew carried scavenger";
                case ContractProgressionEventKind.LguRitualItemPlaced:
                    return "Crew placed " + FormatCount(count, "ritual item");
                case ContractProgressionEventKind.LguDemonIdentified:
                    return "Crew identified demon";
                case ContractProgressionEventKind.LguWireCut:
                    return "Crew cut " + FormatCount(count, "device wire");
                case ContractProgressionEventKind.LguDeviceDefused:
                    return "Crew defused the device";
                // Kinds without wording give an empty string, which BuildActLine turns into no
                // line at all.
                default:
                    return string.Empty;
            }
        }

        internal static string MergeKey(ContractProgressionEventKind kind, bool auditLever)
        {
            // Kinds that share wording at count one share a merge key, such as the two
            // pest-control kinds ("Trapped a specimen") or a breaker restore and a non-lever audit
            // restore ("Restored the breaker box").
            return DescribeAct(kind, auditLever, 1);
        }

        // Whether an act's count is already inside its label, so BuildActLine's " xN"
        // append would repeat it.
        internal static bool CountIsInsideLabel(ContractProgressionEventKind kind)
        {
            switch (kind)
            {
                case ContractProgressionEventKind.SurveyDronePlaced:
                case ContractProgressionEventKind.BlackoutAuditRestored:
                case ContractProgressionEventKind.PestControlCompleted:
                case ContractProgressionEventKind.PestControlCapture:
                case ContractProgressionEventKind.BlackoutBreakerRestored:
                case ContractProgressionEventKind.LguHoardingBugExterminated:
                case ContractProgressionEventKind.LguRitualItemPlaced:
                case ContractProgressionEventKind.LguWireCut:
                    return true;
                default:
                    return false;
            }
        }

        internal static bool IsCompletionMarker(ContractProgressionEventKind kind)
        {
            return kind == ContractProgressionEventKind.BlackoutAuditRestored;
        }

        internal static bool IsAuditLeverSource(string source)
        {
            // Matches "lever" anywhere and ignores case, so a source like "AuditLever" qualifies;
            // null or blank sources never do.
            return !string.IsNullOrWhiteSpace(source)
                && source.IndexOf("lever", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static string BuildActLine(string bullet, ContractProgressionEventKind labelKind, bool auditLever, int count, bool countIsInLabel)
        {
            string label = DescribeAct(labelKind, auditLever, count);
            if (string.IsNullOrWhiteSpace(label)) return string.Empty;
            // A single act, or a label that already carries its count, gets only the bullet and
            // label, e.g. "- Planted 3 survey beacons".
            if (countIsInLabel || count <= 1) return bullet + " " + label;
            // Otherwise the count is appended: bullet "-", WhistleblowerSighted and count 2 give
            // "- Spotted the witness x2".
            return bullet + " " + label + " x" + Math.Max(1, count).ToString(CultureInfo.InvariantCulture);
        }

        internal static string BuildPayloadLine(string bullet, string duration)
        {
            // The duration string is appended exactly as given.
            return bullet + " Piloted the cart " + duration;
        }

        // The crashed ship and trials get their own wording; other titled objectives name
        // themselves while the label fits the line, then fall back to a generic label.
        internal static string DescribeSideObjective(string source, string title)
        {
            // Source matching ignores case, and the crashed-ship wording ignores the title.
            if (string.Equals(source, "crashedship", StringComparison.OrdinalIgnoreCase))
                return "Searched the crashed ship";
            string name = string.IsNullOrWhiteSpace(title) ? null : title.Trim();
            if (string.Equals(source, "trial", StringComparison.OrdinalIgnoreCase))
            {
                // Example: title "Ember" gives "Completed the Ember trial" (25 characters plus 2
                // is 27, within 40); a trial label that is too long drops straight to the untitled
                // form, with no shorter titled step.
                string trial = name == null ? null : "Completed the " + name + " trial";
                return trial != null && FitsSideObjectiveLine(trial) ? trial : "Completed the trial";
            }
            if (name != null)
            {
                // The full form is tried first, then the form without " objective"; a 20-character
                // title makes a 44-character full form, which is too long, but the 34-character
                // bare form fits.
                string objective = "Completed the " + name + " objective";
                if (FitsSideObjectiveLine(objective)) return objective;
                string bare = "Completed the " + name;
                if (FitsSideObjectiveLine(bare)) return bare;
            }
            // Used when there is no title, or when even the bare form overflows the line.
            return "Completed an optional objective";
        }

        private static bool FitsSideObjectiveLine(string label)
        {
            // The 2 reserves room for the line's prefix, so labels of up to 38 characters fit.
            return label.Length + 2 <= SideObjectiveLineMaxLength;
        }

        internal static bool IsSideObjectiveKind(ContractProgressionEventKind kind)
        {
            return kind == ContractProgressionEventKind.SideObjectiveStepCompleted
                || kind == ContractProgressionEventKind.SideObjectiveCompleted
                || kind == ContractProgressionEventKind.SideObjectiveRewardClaimed;
        }

        internal static bool TryReadSideObjectiveNote(
            ContractProgressionEventKind kind, bool crewWide, string eventId,
            out string source, out string entry)
        {
            // Both outputs are nulled first, so every false return leaves them null.
            source = null;
            entry = null;
            // Only completion and reward-claim events of one player qualify, and reward
            // marks are excluded.
            if ((kind != ContractProgressionEventKind.SideObjectiveCompleted
                    && kind != ContractProgressionEventKind.SideObjectiveRewardClaimed) || crewWide
                || !ContractProgressionEventIds.TryParseSideObjective(eventId, out string note, out string parsedEntry, out bool isReward)
                || isReward)
                return false;
            source = note;
            entry = parsedEntry;
            return true;
        }

        /// <summary>
        /// Sums the player's recorded XP for each kind in lineKinds that is not yet in spentKinds
        /// and adds that kind to the set, so calls sharing one spent set count a kind at most once.
        /// The key is built from the lower-cased enum name, e.g.
        /// "subobjective.sideobjectivecompleted".
        /// </summary>
        internal static int TakeSideObjectiveXp(
            int playerIndex, HashSet<ContractProgressionEventKind> lineKinds, HashSet<ContractProgressionEventKind> spentKinds)
        {
            int total = 0;
            foreach (ContractProgressionEventKind kind in lineKinds)
                if (spentKinds.Add(kind))
                    total += PerformanceReportXpAmounts.AmountFor(playerIndex, PerformanceReportXpAmounts.SubObjective(kind.ToString()));
            return total;
        }

        // Appends "s" unless the count is one.
        internal static string FormatCount(int count, string noun)
        {
            // Negative counts print as zero; (0, "device wire") gives "0 device wires" and (1,
            // "device wire") gives "1 device wire".
            count = Math.Max(0, count);
            return count.ToString(CultureInfo.InvariantCulture) + " " + noun + Plural(count);
        }

        private static string BreakerRestoredLabel(int count)
        {
            // Counts of one or less keep the singular wording; 3 gives "Restored 3 breaker boxes".
            return count > 1
                ? "Restored " + Math.Max(1, count).ToString(CultureInfo.InvariantCulture) + " breaker boxes"
                : "Restored the breaker box";
        }

        private static string Plural(int count)
        {
            // Because FormatCount clamps first, only 1 reaches this method as a singular.
            return Math.Abs(count) == 1 ? string.Empty : "s";
        }
    }
}
