using System;
using System.Collections.Generic;

namespace TelviVia.Contracts._Shared
{
    // The answer and its tally.
    internal static class SideObjectiveTrialRules
    {
        // A read that could not be resolved this scan.
        internal const int Unresolved = -1;

        private const string CloneSuffix = "(Clone)";

        // "Name (Clone)" -> "Name".
        internal static string StripClone(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            if (!name.EndsWith(CloneSuffix, StringComparison.Ordinal)) return name;
            // Trimming after the cut drops the separating space, so "Door (Clone)" and
            // "Door(Clone)" both become "Door". Only one trailing "(Clone)" is removed.
            return name.Substring(0, name.Length - CloneSuffix.Length).TrimEnd();
        }

        // Matches the anchor exactly or with a numbered " (n)" suffix, after stripping "(Clone)".
        internal static bool MatchesAnchor(string objectName, string anchor)
        {
            if (string.IsNullOrEmpty(anchor)) return false;

            string bare = StripClone(objectName);
            if (string.Equals(bare, anchor, StringComparison.Ordinal)) return true;

            // The length test leaves room for " (" and a closing ")" after the anchor. So "Door
            // (2)" matches "Door", while "Door2", "Door 2" and "Door (" do not. The text inside
            // the brackets is not checked.
            return bare.Length > anchor.Length + 2
                   && bare.StartsWith(anchor, StringComparison.Ordinal)
                   && bare[anchor.Length] == ' '
                   && bare[anchor.Length + 1] == '('
                   && bare[bare.Length - 1] == ')';
        }

        // A latched value keeps its high-water mark; an unresolved reading changes nothing.
        internal static int Latch(int latched, int reading)
        {
            if (reading == Unresolved) return latched;
            // The first resolved reading replaces Unresolved; after that the larger value wins.
            // For example, Latch(3, 1) is 3 and Latch(-1, 0) is 0.
            return latched == Unresolved ? reading : Math.Max(latched, reading);
        }

        internal static bool InactiveReached(bool seenActive, bool activeNow)
        {
            return seenActive && !activeNow;
        }

        internal static bool ColliderOffReached(bool seenEnabled, bool activeInHierarchy, bool enabledNow)
        {
            // A collider under an inactive parent does not count as switched off.
            return seenEnabled && activeInHierarchy && !enabledNow;
        }

        // A counter step earns its clamped value; any other step earns one tick per satisfied
        // probe, up to its ticks.
        internal static int StepTicks(
            SideObjectiveTrialStep step, IList<int> values, int offset)
        {
            if (step == null || values == null) return 0;
            if (step.IsCounter)
            {
                // A counter step reads a single slot, the one at offset.
                if (offset >= values.Count) return 0;
                // A count of 5 against 3 ticks earns 3, and a negative count earns 0.
                return Clamp(values[offset], 0, step.Ticks);
            }

            int earned = 0;
            for (var selected = 0; selected < step.Probes.Length; selected++)
            {
                int at = offset + selected;
                if (at >= values.Count) break;
                if (values[at] > 0) earned++;
            }
            // Six gas tank probes on a 3-tick step cap at 3, even when four of them are satisfied.
            return Math.Min(earned, step.Ticks);
        }

        // The earned tally of one objective from its resolved answer.
        internal static SideObjectiveTrialProgress Tally(
            SideObjectiveTrialDefinition definition, IList<int> stepValues, bool degraded)
        {
            // A degraded or unknown read tallies 0 of 1 rather than a partial count.
            if (definition == null || degraded) return new SideObjectiveTrialProgress(0, 1);

            var earned = 0;
            var offset = 0;
            for (var selected = 0; selected < definition.Steps.Length; selected++)
            {
                SideObjectiveTrialStep step = definition.Steps[selected];
                earned += StepTicks(step, stepValues, offset);
                // The values hold one entry per probe in step order, so the offset moves by probe
                // count, not by ticks. A counter step still uses one slot, and the completion
                // probes take none here.
                offset += step.Probes.Length;
            }
            return new SideObjectiveTrialProgress(earned, definition.Required);
        }

        // Degraded when there are no values or any value is unresolved.
        internal static bool IsDegraded(IList<int> resolvedStepValues)
        {
            // An empty list is not degraded.
            if (resolvedStepValues == null) return true;
            for (var selected = 0; selected < resolvedStepValues.Count; selected++)
                if (resolvedStepValues[selected] == Unresolved) return true;
            return false;
        }

        // Readable when at least one completion value was resolved.
        internal static bool CompletionReadable(IList<int> resolvedCompletionValues)
        {
            if (resolvedCompletionValues == null) return false;
            for (var selected = 0; selected < resolvedCompletionValues.Count; selected++)
                if (resolvedCompletionValues[selected] != Unresolved) return true;
            return false;
        }

        // Ticket-less trials complete on reward alone.
        internal static bool RewardClaimed(
            SideObjectiveTrialDefinition definition, bool completed, bool ticketTaken)
        {
            // A null ticket name leaves nothing to take, so completion alone decides.
            return completed && (definition == null || definition.TicketItemName == null || ticketTaken);
        }

        // The interior reading wins when it has an objective; otherwise the trial reading.
        internal static SideObjectiveSnapshot SelectReading(
            in SideObjectiveSnapshot interior, in SideObjectiveSnapshot trial)
        {
            return interior.HasObjective ? interior : trial;
        }

        private static int Clamp(int value, int min, int max)
        {
            return value < min ? min : (value > max ? max : value);
        }
    }
}
