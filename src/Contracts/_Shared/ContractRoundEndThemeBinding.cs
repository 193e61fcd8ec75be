/*
 * Presents the round-end report and the XP box through the HUD theme renderer that owns each
 * surface, or hands both back to the stock screens when the source says the report goes to stock.
 * Both slots draw on one shared vanilla source, which also carries any published report override.
 * The steps chain through shared fields: OnFillEndGameStats records the roots and the stock
 * decision, and BeginXp, Sync and BindIfOwned then honour them. EndXp finishes a clear deferred by
 * ClearReportOverrideOrDefer. Reveal beats reach the source only with the live token.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using TelviVia.Experience.UITheme;
using ZENRIRIXCore.Modules.Hud;

namespace TelviVia.Contracts._Shared
{
    // The round-end report and the levelling XP box, presented through HUD themes.
    //
    // One binding is held across both screens. The two are checked independently on
    // every change notification.
    internal sealed class ContractRoundEndThemeBinding
    {
        private const string PackageOwnerId = "com.zenririx.company";

        private readonly HudRoundEndVanillaSource _source = new HudRoundEndVanillaSource();
        private readonly List<HudRoundEndFooterCell> _footerCells =
            new List<HudRoundEndFooterCell>(5);
        private readonly Action<string> _warn;
        private readonly Action<bool> _reportPresentationChanged;
        private readonly HudSurfaceSlot _report = new HudSurfaceSlot(HudSurface.Report);
        private readonly HudSurfaceSlot _xp = new HudSurfaceSlot(HudSurface.Xp);

        private Transform _reportRoot;
        private Transform _xpRoot;
        private bool _stockReport;
        /// <summary>
        /// Indexed by the surface's integer value, so each surface warns at most once for the life
        /// of this binding.
        /// </summary>
        private readonly bool[] _warned = new bool[29];

        // A token and not a flag, so a handler for an earlier reveal cannot end a reveal
        // its successor has begun.
        private int _revealToken;
        /// <summary>
        /// The last token issued; it survives EndActiveReveal, so every new reveal gets a number
        /// above its predecessor's.
        /// </summary>
        private int _lastRevealToken;

        // The report last published, with its footer boxes; null once cleared.
        internal ContractPerformanceReportData PublishedReport { get; private set; }
        internal IReadOnlyList<ContractPerformanceReportBox> PublishedBoxes { get; private set; }

        internal ContractRoundEndThemeBinding(
            Action<string> warn, Action<bool> reportPresentationChanged = null)
        {
            _warn = warn;
            _reportPresentationChanged = reportPresentationChanged;
            // Both slots read the same source, so a report override set on it shows on whichever
            // slot renders it.
            _report.SetSource(_source);
            _xp.SetSource(_source);
        }

        internal HudSurfaceSlot Report { get { return _report; } }
        internal HudSurfaceSlot Xp { get { return _xp; } }

        internal bool HasPrefabView
        {
            // True only while the report slot's current attachment renders through a round-end
            // view; Sync compares this before and after a change.
            get { return _report.Attachment is IHudRoundEndView; }
        }

        // The published report behind the given round-end screen, or null.
        internal ContractPerformanceReportData ReportFor(Transform endgameRoot)
        {
            // Matched by reference to the root recorded at the last begin or fill, so a report is
            // never handed to a different round-end screen.
            if (endgameRoot == null || !ReferenceEquals(_reportRoot, endgameRoot))
            {
                return null;
            }
            return PublishedReport;
        }

        // The report's stock notes as they read right now, indexed by row slot rather
        // than by list position.
        internal string[] CopyReportNotes<TNoteState>(
            TextMeshProUGUI[] stockNotes, Dictionary<TextMeshProUGUI, TNoteState> noteStates,
            string[] notesBySlot)
        {
            HudRoundEndState state = _source.Current;
            // The size comes from the last row's slot, so rows are taken to be in ascending slot
            // order; with slots 0, 2 and 3 the result has length 4 and entry 1 stays null.
            int required = state.RowCount == 0
                ? 0 : state.Rows[state.RowCount - 1].Slot + 1;

            // The caller's array is reused and cleared when long enough, otherwise replaced, so
            // callers must keep the returned array.
            if (notesBySlot.Length < required)
            {
                notesBySlot = new string[required];
            }
            else
            {
                Array.Clear(notesBySlot, 0, notesBySlot.Length);
            }

            for (int r = 0; r < state.RowCount; r++)
            {
                int slot = state.Rows[r].Slot;
                TextMeshProUGUI note = stockNotes != null && slot < stockNotes.Length
                    ? stockNotes[slot] : null;
                // A note not tracked in noteStates reads as null rather than its current text.
                notesBySlot[slot] = note != null && noteStates.ContainsKey(note)
                    ? note.text : null;
            }
            return notesBySlot;
        }

        internal void PublishReport(
            ContractPerformanceReportData report, string displayedTitle,
            IReadOnlyList<string> notesBySlot,
            IReadOnlyList<ContractPerformanceReportBox> boxes)
        {
            // The report must be non-null; its grade override and completion flag go straight into
            // the source override along with the composed title and outcome.
            ContractPerformanceReportUi.FillRoundEndFooterCells(_footerCells, boxes);
            string outcome = ContractPerformanceReportUi.RoundEndOutcome(report);
            _source.SetReportOverride(
                ContractPerformanceReportUi.RoundEndTitle(displayedTitle, outcome),
                notesBySlot,
                _footerCells,
                report.GradeOverride,
                outcome,
                report.Completed);
            PublishedReport = report;
            PublishedBoxes = boxes;
        }

        internal void ClearReportOverride()
        {
            // An explicit clear supersedes any clear deferred to the end of the XP box.
            _clearOverrideAtEndXp = false;
            EndActiveReveal();
            PublishedReport = null;
            PublishedBoxes = null;
            _footerCells.Clear();
            _source.ClearReportOverride();
        }

        // While a hand-off is in flight the published report is dropped at the end of
        // the XP box instead.
        private bool _clearOverrideAtEndXp;

        internal void ClearReportOverrideOrDefer(bool handOffInFlight)
        {
            if (handOffInFlight)
            {
                // Only the flag is set here; the source override and footer cells stay until a
                // later full clear.
                _clearOverrideAtEndXp = true;
                return;
            }
            ClearReportOverride();
        }

        // Opens one reveal and claims it. A reveal call that does not carry the live
        // token is a no-op.
        internal int BeginReveal()
        {
            // Ending the old reveal first zeroes the live token, so any beat still carrying the
            // old token is ignored.
            EndActiveReveal();
            // Wraps to 1 rather than overflowing, so 0, which marks no reveal, is never issued.
            if (_lastRevealToken == int.MaxValue)
            {
                _lastRevealToken = 1;
            }
            else
            {
                _lastRevealToken = _lastRevealToken + 1;
            }
            int token = _lastRevealToken;
            // The token is made live before the source starts, so a failure there can close it
            // through RevealFailed; the caller still gets the now-stale token, and its later beats
            // do nothing.
            _revealToken = token;
            try
            {
                _source.BeginReveal();
            }
            catch (Exception ex)
            {
                RevealFailed(ex);
            }
            return token;
        }

        internal void RevealCell(int token, int slot)
        {
            Beat(token, HudRoundEndBeat.Reveal, slot, null);
        }

        internal void SetCellValue(int token, int slot, string value)
        {
            Beat(token, HudRoundEndBeat.Value, slot, value);
        }

        internal void ConfirmCell(int token, int slot)
        {
            Beat(token, HudRoundEndBeat.Confirm, slot, null);
        }

        internal void EndReveal(int token)
        {
            if (token == 0 || token != _revealToken)
            {
                return;
            }
            EndActiveReveal();
        }

        private void Beat(int token, HudRoundEndBeat beat, int slot, string value)
        {
            // Token 0 or any stale token makes the beat a no-op, so a handler for an old reveal
            // cannot drive the new one.
            if (token == 0 || token != _revealToken)
            {
                return;
            }
            try
            {
                if (beat == HudRoundEndBeat.Reveal)
                {
                    _source.RevealCell(slot);
                }
                else if (beat == HudRoundEndBeat.Value)
                {
                    _source.SetCellValue(slot, value);
                }
                else if (beat == HudRoundEndBeat.Confirm)
                {
                    _source.ConfirmCell(slot);
                }
            }
            catch (Exception ex)
            {
                // Any failing beat closes the whole reveal rather than leaving the source part-way
                // through it.
                RevealFailed(ex);
            }
        }

        // Closing a reveal already closed changes nothing.
        private void EndActiveReveal()
        {
            if (_revealToken == 0)
            {
                return;
            }
            // Zeroed before the source is told, so a throwing EndReveal still leaves the reveal
            // closed and a repeat call returns at once.
            _revealToken = 0;
            try
            {
                _source.EndReveal();
            }
            catch (Exception ex)
            {
                Warn(HudSurface.Report, "end the report's reveal", ex);
            }
        }

        private void RevealFailed(Exception ex)
        {
            Warn(HudSurface.Report, "play the report's reveal", ex);
            EndActiveReveal();
        }

        internal static void RegisterOwnership()
        {
            // Each surface is registered with a condition that always holds.
            HudRoundEndRowCapacity.DeclareOwner(PackageOwnerId);
            HudSurfaceOwnership.RegisterKnownOwner(
                HudSurface.Report, PackageOwnerId,
                () => true);
            HudSurfaceOwnership.RegisterKnownOwner(
                HudSurface.Xp, PackageOwnerId,
                () => true);
        }

        internal void Subscribe()
        {
            HudThemePackages.Changed += Sync;
            HudSurfaceOwnership.OwnershipChanged += Sync;
        }

        internal void Unsubscribe()
        {
            HudThemePackages.Changed -= Sync;
            HudSurfaceOwnership.OwnershipChanged -= Sync;
            // Unbinding after detaching means no later event can rebind the slots.
            Unbind();
        }

        internal void BeginReport(Transform endgameRoot, Transform levelUpRoot)
        {
            try
            {
                // The root is recorded even when the surface is not owned, so Sync can bind it
                // later if ownership arrives.
                _reportRoot = endgameRoot;
                if (BindIfOwned(_report, endgameRoot))
                {
                    Play(_report, HudMotionCue.Appear);
                }
            }
            catch (Exception ex)
            {
                Warn(HudSurface.Report, "begin the report", ex);
            }
            // Each surface has its own try, so a failing report still lets the XP box begin.
            try
            {
                _xpRoot = levelUpRoot;
                if (BindIfOwned(_xp, levelUpRoot))
                {
                    Play(_xp, HudMotionCue.Appear);
                }
            }
            catch (Exception ex)
            {
                Warn(HudSurface.Xp, "begin the XP box", ex);
            }
        }

        internal void OnFillEndGameStats(
            Transform endgameRoot, Transform levelUpRoot, bool ranOriginal)
        {
            _clearOverrideAtEndXp = false;
            // Nothing changes unless the original fill ran and a round-end root exists; the
            // deferred clear is dropped either way.
            if (!ranOriginal || endgameRoot == null)
            {
                return;
            }

            ClearReportOverride();

            _source.ReadReport(HUDManager.Instance);
            // The stock decision holds until Unbind or the next fill; while it is set, Sync,
            // BeginXp and BindIfOwned do nothing for the theme.
            _stockReport = _source.HandsReportToStock;

            if (_stockReport)
            {
                // Roots are kept even for stock so the report can still be matched by ReportFor.
                _reportRoot = endgameRoot;
                _xpRoot = levelUpRoot;
                ReleaseToStock();
            }
            else
            {
                BeginReport(endgameRoot, levelUpRoot);
                RefreshReport();
            }
        }

        internal void RefreshReport()
        {
            try
            {
                _report.Refresh();
            }
            catch (Exception ex)
            {
                Warn(HudSurface.Report, "refresh the report", ex);
            }
        }

        internal void BeginXp(Transform levelUpRoot)
        {
            if (_stockReport)
            {
                return;
            }

            try
            {
                // The report's summary cue plays before the XP box appears.
                Play(_report, HudMotionCue.Summary);

                // Checked before binding, so Appear does not replay when the XP slot is already
                // bound to this same root.
                bool alreadyBoundHere = !ReferenceEquals(levelUpRoot, null)
                    && ReferenceEquals(_xp.Root, levelUpRoot);
                _xpRoot = levelUpRoot;
                if (BindIfOwned(_xp, levelUpRoot))
                {
                    if (!alreadyBoundHere)
                    {
                        Play(_xp, HudMotionCue.Appear);
                    }
                }
            }
            catch (Exception ex)
            {
                Warn(HudSurface.Xp, "begin the XP box", ex);
            }
        }

        internal void EndXp()
        {
            try
            {
                // XP summary, XP dismiss, then report dismiss; Play contains its own failures, so
                // one failed cue does not stop the next.
                Play(_xp, HudMotionCue.Summary);
                Play(_xp, HudMotionCue.Dismiss);
                Play(_report, HudMotionCue.Dismiss);
            }
            catch (Exception ex)
            {
                Warn(HudSurface.Xp, "end the XP box", ex);
            }
            // A deferred clear drops only the published report and boxes; the source override
            // stays.
            if (_clearOverrideAtEndXp)
            {
                _clearOverrideAtEndXp = false;
                PublishedReport = null;
                PublishedBoxes = null;
            }
        }

        internal void Unbind()
        {
            // The reveal ends while the source still holds its state, before the slots and source
            // are cleared.
            EndActiveReveal();
            _xpRoot = null;
            _reportRoot = null;
            _stockReport = false;
            _xp.Unbind();
            _report.Unbind();
            ClearReportOverride();
            _source.Clear();
        }

        private void Sync()
        {
            // Once a round goes to stock, theme changes leave it there until Unbind or the next
            // fill.
            if (_stockReport)
            {
                return;
            }

            try
            {
                // Captured before any rebinding so the presentation callback fires only when the
                // prefab view actually appears or disappears.
                bool hadPrefab = HasPrefabView;
                // Re-read on every change, so a round can switch to stock mid-way.
                _stockReport = _source.HandsReportToStock;

                if (_stockReport)
                {
                    ReleaseToStock();
                }
                else
                {
                    bool ownsReport = IsOwnedByContracted(HudSurface.Report);
                    bool ownsXp = IsOwnedByContracted(HudSurface.Xp);

                    bool reportAttachmentEnded = ReportAttachmentEnds(ownsReport);
                    if (reportAttachmentEnded)
                    {
                        EndActiveReveal();
                    }

                    // When the report's attachment ends, the XP slot ends with it.
                    if (!ownsXp || reportAttachmentEnded)
                    {
                        _xp.Unbind();
                    }

                    // Each slot rebinds to its recorded root when owned and unbound, or unbinds
                    // when not owned.
                    SyncSlot(_report, _reportRoot, ownsReport);
                    SyncSlot(_xp, _xpRoot, ownsXp);
                }

                if (HasPrefabView != hadPrefab)
                {
                    _reportPresentationChanged?.Invoke(HasPrefabView);
                }
            }
            catch (Exception ex)
            {
                Warn(HudSurface.Report, "follow a theme change", ex);
            }
        }

        private void ReleaseToStock()
        {
            EndActiveReveal();
            _xp.Unbind();
            _report.Unbind();
        }

        private bool ReportAttachmentEnds(bool ownsReport)
        {
            // An unthemed report has no attachment to end.
            if (!_report.IsThemed)
            {
                return false;
            }
            // The expected renderer is the package's current one only while the surface is owned
            // and bound, otherwise null; a theme switch or lost ownership makes it differ from the
            // bound renderer by reference.
            HudSurfaceRenderer current = ownsReport && _report.Root != null
                ? HudThemePackages.RendererFor(HudSurface.Report) : null;
            return !ReferenceEquals(_report.Renderer, current);
        }

        private static void SyncSlot(HudSurfaceSlot slot, Transform keptRoot, bool owned)
        {
            if (!owned)
            {
                slot.Unbind();
                return;
            }

            // The slot's root is tested by reference while the kept root uses Unity's null test,
            // so a destroyed root is not rebound.
            if (ReferenceEquals(slot.Root, null) && keptRoot != null)
            {
                slot.Bind(keptRoot);
            }
            // Sync runs even on a freshly bound slot.
            slot.Sync();
        }

        private bool BindIfOwned(HudSurfaceSlot slot, Transform root)
        {
            // Any failed condition leaves the slot unbound, so a stale attachment from an earlier
            // round or owner cannot remain.
            if (_stockReport || root == null || !IsOwnedByContracted(slot.Surface))
            {
                slot.Unbind();
                return false;
            }
            slot.Bind(root);
            return true;
        }

        private static bool IsOwnedByContracted(HudSurface surface)
        {
            HudSurfaceOwner owner = HudSurfaceOwnership.OwnerOf(surface);
            // Owned only by a generated package whose id matches, ignoring case; any other owner
            // kind means not owned.
            return owner.Kind == HudSurfaceOwnerKind.GeneratedPackage
                && string.Equals(owner.OwnerId, PackageOwnerId,
                    StringComparison.OrdinalIgnoreCase);
        }

        private void Play(HudSurfaceSlot slot, HudMotionCue cue)
        {
            HudSurfaceAttachment attachment = slot.Attachment;
            if (attachment == null)
            {
                return;
            }
            try
            {
                attachment.Play(cue);
            }
            catch (Exception ex)
            {
                // A cue failure warns under the slot's own surface, so one cue failure silences
                // later warnings for that surface.
                Warn(slot.Surface, "play " + cue.ToString(), ex);
            }
        }

        private void Warn(HudSurface surface, string action, Exception ex)
        {
            int index = (int)surface;
            if (_warned[index])
            {
                return;
            }
            // Marked even when no warn callback was given.
            _warned[index] = true;
            if (_warn != null)
            {
                _warn(string.Format(
                    "[MoonContracts] HUD theme attachment for {0} failed to {1}; keeping Contracted's round end: {2}",
                    surface, action, ex.Message));
            }
        }
    }
}
