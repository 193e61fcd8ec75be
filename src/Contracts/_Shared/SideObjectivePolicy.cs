using System;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// The card's single secondary objective. It is its own card section, separate from the
    /// named-subject roster, and moves through hidden, progress, claim and recovered phases.
    /// </summary>
    internal static class SideObjectivePolicy
    {
        internal const string ProgressKey = "wesley.side.progress";
        internal const string ClaimKey = "wesley.side.claim";
        /// <summary>Row identity for the recovered state: the card copy names the state itself.</summary>
        internal const string RecoveredKey = "wesley.side.recovered";
        internal const string RecoveredText = "Reward recovered";

        /// <summary>
        /// A trial card names the moon. When the moon has no display form the header still
        /// says what it is.
        /// </summary>
        internal const string TrialHeader = "TRIAL";

        internal const float HostPollIntervalSeconds = 0.25f;
        internal const float SightCheckIntervalSeconds = 0.2f;
        internal const float SightRangeMeters = 25f;
        internal const int MaxLinecastsPerCheck = 2;

        /// <summary>
        /// The client re-offers its own sighting this often.
        /// </summary>
        internal const float SightingResendSeconds = 2f;

        internal static SideObjectivePhase SelectPhase(in SideObjectiveSnapshot snapshot)
        {
            // A hidden phase wins over everything, so a claimed or completed objective still shows
            // nothing until it is revealed.
            if (!snapshot.HasObjective || !snapshot.Revealed)
            {
                return SideObjectivePhase.Hidden;
            }

            // Claimed is checked before completed, since a claimed reward is normally also
            // completed.
            if (snapshot.RewardClaimed)
            {
                return SideObjectivePhase.Recovered;
            }

            if (snapshot.Completed)
            {
                return SideObjectivePhase.ClaimReward;
            }

            return SideObjectivePhase.Progress;
        }

        /// <summary>
        /// Header title for a trial: the numberless moon name. "TRIAL" stands alone when the
        /// moon name is absent.
        /// </summary>
        internal static string TrialHeaderTitle(string planetName)
        {
            string moon = MoonContractCatalogueFormatter.NumberlessMoonName(planetName);
            // An empty moon name falls back to the fixed header so the title is never blank.
            return moon.Length > 0 ? moon : TrialHeader;
        }

        /// <summary>
        /// The row stays fully transparent while its reveal is pending.
        /// </summary>
        internal static float RowAlpha(bool revealPending, float sectionAlpha)
        {
            return revealPending ? 0f : sectionAlpha;
        }

        internal static MoonContractObjective BuildRow(
            SideObjectivePhase phase,
            in SideObjectiveSnapshot snapshot,
            SideObjectiveCopy copy)
        {
            // The trial lookup is only needed in the progress phase; other phases use the copy
            // alone.
            SideObjectiveTrialDefinition trial = phase == SideObjectivePhase.Progress
                && snapshot.Source == SideObjectiveSource.WesleyTrial
                ? SideObjectiveTrialTable.Find(snapshot.Entry)
                : null;
            return BuildRow(phase, in snapshot, copy, trial);
        }

        internal static MoonContractObjective BuildRow(
            SideObjectivePhase phase,
            in SideObjectiveSnapshot snapshot,
            SideObjectiveCopy copy,
            SideObjectiveTrialDefinition trial)
        {
            // A null copy falls back to the shared table so every phase has text.
            copy = copy ?? SideObjectiveCopyTable.Fallback;
            switch (phase)
            {
                case SideObjectivePhase.Progress:
                {
                    // Required is clamped to at least 1 so the row never has a zero total; for
                    // example Required 0 and Count 2 shows 2 of 1.
                    int total = Math.Max(snapshot.Required, 1);
                    return new MoonContractObjective(
                        snapshot.Source == SideObjectiveSource.WesleyTrial
                            ? SideObjectiveTrialTable.ProgressLabel(
                                trial, snapshot.Count, snapshot.Required)
                            : copy.Title,
                        Math.Max(snapshot.Count, 0),
                        total,
                        false,
                        MoonContractObjectiveKind.Action,
                        ProgressKey);
                }

                case SideObjectivePhase.ClaimReward:
                    // The claim row is shown as 0 of 1 and the recovered row as 1 of 1, so the
                    // card reads them as pending and done.
                    return new MoonContractObjective(
                        copy.ClaimVerb,
                        0,
                        1,
                        false,
                        MoonContractObjectiveKind.Action,
                        ClaimKey);

                case SideObjectivePhase.Recovered:
                    return new MoonContractObjective(
                        copy.RecoveredText,
                        1,
                        1,
                        false,
                        MoonContractObjectiveKind.Action,
                        RecoveredKey);

                default:
                    // Hidden and unknown phases produce an empty row.
                    return default;
            }
        }

        /// <summary>
        /// Host reading for one source. A reading that names the *same* objective as what is
        /// already published inherits its revealed latch; a different objective starts unrevealed.
        /// </summary>
        internal static SideObjectiveSnapshot MergeHostReading(
            in SideObjectiveSnapshot published,
            in SideObjectiveSnapshot reading)
        {
            if (!reading.HasObjective)
            {
                return SideObjectiveSnapshot.None;
            }

            // The reveal latch carries over only for the same source, scope and entry; any other
            // reading starts hidden even when the published one was revealed.
            bool revealed = published.Revealed && published.SameObjective(reading);
            return reading.WithRevealed(revealed);
        }

        /// <summary>
        /// Host-side guard on a client's sighting. Only a published objective from the *same
        /// source*, scope and entry may be unlocked.
        /// </summary>
        internal static bool AcceptSighting(
            in SideObjectiveSnapshot published,
            SideObjectiveSource source,
            string scope,
            string entry)
        {
            // A sighting for a different source never unlocks, even with matching scope and entry
            // strings.
            if (!published.HasObjective || published.Source != source)
            {
                return false;
            }

            return string.Equals(published.Scope, scope ?? string.Empty, StringComparison.Ordinal)
                && string.Equals(published.Entry, entry ?? string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Whether a client still needs to look for the objective itself: only while the
        /// published objective is not yet revealed.
        /// </summary>
        internal static bool NeedsLocalSighting(in SideObjectiveSnapshot published)
        {
            return published.HasObjective && !published.Revealed;
        }
    }
}
