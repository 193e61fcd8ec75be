/*
 * Turns a side-objective snapshot into what the card shows: a phase, a header title and one row.
 * Apply derives all three and compares them, plus the objective's identity, with what it last
 * stored. Only on a difference does it replace them and bump Revision, so a reader can redraw only
 * when Revision moves.
 */
using System;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// The card-facing form of the published side objective: phase, header title and row.
    /// The revision only advances when something shown actually changes.
    /// </summary>
    internal sealed class SideObjectivePublication
    {
        /// <summary>
        /// Last applied snapshot. It is used only through SameObjective, and it is None while
        /// nothing is published.
        /// </summary>
        private SideObjectiveSnapshot _publishedIdentity;

        internal SideObjectivePhase Phase { get; private set; }
        internal MoonContractObjective Row { get; private set; }
        internal int Revision { get; private set; }
        internal string Title { get; private set; } = string.Empty;

        internal bool Apply(in SideObjectiveSnapshot snapshot, string planetName)
        {
            SideObjectivePhase phase = SideObjectivePolicy.SelectPhase(in snapshot);
            string title = string.Empty;
            MoonContractObjective row = default;
            if (phase != SideObjectivePhase.Hidden)
            {
                bool isTrial = snapshot.Source == SideObjectiveSource.WesleyTrial;
                SideObjectiveTrialDefinition trial = isTrial
                    ? SideObjectiveTrialTable.Find(snapshot.Entry)
                    : null;
                SideObjectiveCopy copy;
                if (isTrial)
                {
                    // A trial entry that is missing from the trial table still gets the trial
                    // table's fallback copy, not the general copy table's.
                    copy = trial != null ? trial.Copy : SideObjectiveTrialTable.Fallback;
                }
                else
                {
                    copy = SideObjectiveCopyTable.Lookup(snapshot.Scope, snapshot.Entry);
                }

                title = isTrial
                    ? SideObjectivePolicy.TrialHeaderTitle(planetName)
                    : SideObjectiveCopyTable.DisplayName(snapshot.Scope);
                // The trial found above is passed in, so the row builder does not look it up a
                // second time.
                row = SideObjectivePolicy.BuildRow(phase, in snapshot, copy, trial);
            }

            // Identity counts even when phase, title and row all match: switching to a different
            // objective with identical copy still advances Revision.
            bool sameIdentity = snapshot.HasObjective
                ? _publishedIdentity.SameObjective(in snapshot)
                : !_publishedIdentity.HasObjective;
            if (phase == Phase && sameIdentity && string.Equals(title, Title, StringComparison.Ordinal))
            {
                MoonContractObjective current = Row;
                if (SameRow(in row, in current))
                {
                    return false;
                }
            }

            _publishedIdentity = snapshot.HasObjective ? snapshot : SideObjectiveSnapshot.None;
            Phase = phase;
            Title = title;
            Row = row;
            Revision++;
            return true;
        }

        internal bool Reset()
        {
            // Returns false only when the stored state was already hidden, with no objective and
            // an empty title.
            return Apply(in SideObjectiveSnapshot.None, null);
        }

        internal static bool SameRow(in MoonContractObjective a, in MoonContractObjective b)
        {
            // Ordinal, field-by-field comparison. Two default rows compare equal, so one hidden
            // state matches another.
            return string.Equals(a.Text, b.Text, StringComparison.Ordinal)
                && a.Complete == b.Complete
                && a.Total == b.Total
                && a.Failed == b.Failed
                && string.Equals(a.Key, b.Key, StringComparison.Ordinal);
        }
    }
}
