/*
 * Turns a list of typed contract objectives into HUD checklist rows plus a ContractHudCardStep
 * summary holding the goal text, context line, mark counts and timer. Live and Advance both clear
 * the caller's rows list first, so it acts as a reused output buffer. AppendLive then chooses the
 * rows. With no contract it shows the salvage row. With a blackout pair it shows both rows. With a
 * selected objective it shows one row. With none left it shows the all-complete row. Step splits a
 * trailing clock off the goal text and joins live non-timer statuses into the context line.
 * StatusClock supplies the timer from the first live status that ends in a clock.
 */
using System.Collections.Generic;
using TelviVia.Experience.UITheme;
using ZENRIRIXCore.Modules.Hud;

namespace TelviVia.Contracts._Shared
{
    /// Pure row preparation for the unified contract HUD. It owns no
    /// engine/UI objects and therefore can run from EditMode tests.
    internal static class ContractHudCardRows
    {
        /// <summary>
        /// ContractHudCardStackComposer.AllCompleteRow reuses this constant, so the stacked card
        /// and these rows show the same sentence.
        /// </summary>
        internal const string AllComplete = "Objectives complete";

        /// <summary>
        /// Shared with ContractHudCardStack.Compose as the only main row when the displayed
        /// contract type is None.
        /// </summary>
        internal static readonly MoonContractObjective Salvage =
            new MoonContractObjective(
                "Collect the scrap",
                0,
                1,
                false,
                MoonContractObjectiveKind.Action,
                "salvage.collect",
                false,
                false);

        /// Refills up to three visible rows from typed state. Complete status
        /// markers remain in the typed list, but their text leaves this view.
        internal static ContractHudCardStep Live(
            MoonContractType displayed,
            IReadOnlyList<MoonContractObjective> objectives,
            List<HudCheckRow> rows)
        {
            // Clearing first makes repeated calls replace the rows rather than pile them up.
            rows.Clear();
            return AppendLive(displayed, objectives, rows);
        }

        /// Row 1 keeps its diamond and strikethrough for one arrival interval.
        /// A typed successor may appear during that interval without duplicating
        /// HUD code for every objective type.
        internal static ContractHudCardStep Advance(
            MoonContractObjective completed,
            bool typedNext,
            MoonContractType displayed,
            IReadOnlyList<MoonContractObjective> objectives,
            List<HudCheckRow> rows)
        {
            // The completed objective always takes row 1. Since AppendLive adds at most two rows,
            // Advance yields at most three.
            rows.Clear();
            rows.Add(Row(completed));
            if (typedNext)
                return AppendLive(displayed, objectives, rows);

            // Passing null objectives gives a null GoalContext, and no status clock is read inside
            // Step. The returned timer is then taken from the live list instead.
            var resolved = Step(completed, null);
            return new ContractHudCardStep(
                resolved.Goal, resolved.GoalContext,
                resolved.MarksDone, resolved.MarksTotal, StatusClock(objectives));
        }

        /// <summary>
        /// The row's check state comes from State, independent of which text branch is used.
        /// </summary>
        internal static HudCheckRow Row(MoonContractObjective objective)
        {
            // An in-flight status has no incrementing value and no marker.
            string text = objective.Kind == MoonContractObjectiveKind.Status
                ? ContractHudObjectivePresentation.Escape(objective.Text)
                : ContractHudObjectivePresentation.WithCounter(objective);
            return new HudCheckRow(text, State(objective));
        }

        /// <summary>
        /// The header is escaped here, but row.Text is appended unchanged, so the row should
        /// already come from Row.
        /// </summary>
        internal static string Fault(string title, HudCheckRow row)
        {
            return ContractHudObjectivePresentation.Escape(
                       ContractHudSideSection.Header(
                           ContractHudSideKind.Fault, title)) + ": " + row.Text;
        }

        /// <summary>
        /// Failed outranks complete, so an objective flagged both failed and complete reads as
        /// Failed.
        /// </summary>
        internal static HudCheckState State(MoonContractObjective objective)
        {
            if (!objective.IsFailed)
                return objective.IsComplete ? HudCheckState.Complete : HudCheckState.Pending;
            return HudCheckState.Failed;
        }

        private static ContractHudCardStep AppendLive(
            MoonContractType displayed,
            IReadOnlyList<MoonContractObjective> objectives,
            List<HudCheckRow> rows)
        {
            // No displayed contract means only the salvage prompt, with no status context or
            // clock.
            if (displayed == MoonContractType.None)
            {
                rows.Add(Row(Salvage));
                return Step(Salvage, null);
            }

            var blackout = ContractHudObjectivePresentation.BlackoutPair(objectives);
            if (blackout != null)
            {
                rows.Add(Row(blackout[0]));
                rows.Add(Row(blackout[1]));
                // The goal follows the first unfinished half of the pair. If blackout[0] is
                // complete, blackout[1] drives the step.
                var step = blackout[0].IsComplete ? blackout[1] : blackout[0];
                return Step(step, objectives);
            }

            var selected = ContractHudObjectivePresentation.Select(objectives);
            // No selectable objective means everything is done, so the step carries no marks,
            // context or timer.
            if (!selected.HasValue)
            {
                rows.Add(new HudCheckRow(AllComplete, HudCheckState.Complete));
                return new ContractHudCardStep(
                    AllComplete, null, 0, 0, null);
            }

            // Only the row text gets status context. Step below still reads the raw selected
            // objective.
            rows.Add(Row(ContractHudObjectivePresentation.WithStatusContext(
                selected.Value, objectives)));
            return Step(selected.Value, objectives);
        }

        /// <summary>
        /// Example: "Reach the ship · 03:15" gives ClockStart 17. An Action row with no status
        /// clock takes timer "03:15", and the goal becomes the first 17 − 3 = 14 characters, "Reach
        /// the ship". A bare "03:15" returns 0, fails separator &gt; 0, and stays as the goal.
        /// </summary>
        private static ContractHudCardStep Step(
            in MoonContractObjective row,
            IReadOnlyList<MoonContractObjective> objectives)
        {
            bool progress = row.Kind == MoonContractObjectiveKind.Action;
            string text = row.Text ?? string.Empty;
            string timer = StatusClock(objectives);
            int separator = ContractHudCardStackComposer.ClockStart(text);
            if (separator > 0)
            {
                // A clock from a live status wins over the row's own trailing clock. In every case
                // the clock is still cut from the goal text.
                if (timer == null && progress)
                    timer = text.Substring(separator);
                text = text.Substring(
                    0, separator - ContractHudCardStackComposer.Separator.Length);
            }

            string statusLine = null;
            // Only Action rows gather context. For example, live non-timer statuses "A" and "B"
            // join as "A · B".
            if (progress && objectives != null)
            {
                for (int index = 0; index < objectives.Count; index++)
                {
                    var objective = objectives[index];
                    if (ContractHudCardStack.IsLiveStatus(objective) &&
                        !ContractHudCardStackComposer.IsTimer(objective))
                    {
                        statusLine = statusLine == null
                            ? objective.Text
                            : statusLine + ContractHudCardStackComposer.Separator +
                              objective.Text;
                    }
                }
            }

            // Single-step objectives (Total ≤ 1) and non-Action rows report 0/0, meaning no
            // counter.
            bool counted = progress && row.Total > 1;
            return new ContractHudCardStep(
                ContractHudObjectivePresentation.Escape(text),
                statusLine == null
                    ? null
                    : ContractHudObjectivePresentation.Escape(statusLine),
                counted ? row.Complete : 0,
                counted ? row.Total : 0, timer);
        }

        /// <summary>
        /// Returns the clock suffix of the first live status whose text ends in MM:SS, M:SS or the
        /// pending "--:--". It returns null for a null list or when no such status exists.
        /// </summary>
        private static string StatusClock(IReadOnlyList<MoonContractObjective> objectives)
        {
            if (objectives == null)
                return null;

            for (int index = 0; index < objectives.Count; index++)
            {
                var objective = objectives[index];
                int clock = ContractHudCardStack.IsLiveStatus(objective)
                    ? ContractHudCardStackComposer.ClockStart(objective.Text)
                    : -1;
                if (clock < 0) continue;
                return objective.Text.Substring(clock);
            }
            return null;
        }
    }
}
