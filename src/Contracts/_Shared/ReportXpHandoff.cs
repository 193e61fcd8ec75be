/*
 * Sequences two deferred actions around a report's lifetime: a queued XP presentation and a
 * deferred fines panel. OpenReport raises ReportOpen, HoldsPresentation and OwnsScreen, and
 * CloseReport drops only ReportOpen. While the presentation is held, TryQueue keeps the latest
 * request. Once the report is closed and the level box is visible, Tick releases the hold and
 * replays that request; FinishWindow then gives up the screen and fires any fines panel stored by
 * TryDeferPenalty. ReleaseWithoutWindow covers a window that never appears, and Reset drops
 * everything without running it; each callback goes through Run, which logs and swallows its
 * exceptions.
 */
using System;
using System.Reflection;

namespace TelviVia.Contracts._Shared;

// Presentation-window state for the "LGU XP" line's level box. Two things can offer that
// window during the report: the contract's XP reward, and a fines panel replayed out of
// the AHUD's deferred queue. Pure data plus callbacks, no Unity or AHUD types.
internal sealed class ReportXpHandoff
{
    private const string LogPrefix = "[MoonContracts.ReportDiag] ";

    /// <summary>
    /// _info receives the ordering logs and _warning the exceptions caught by Run; either may be
    /// null, because each call goes through ?.Invoke.
    /// </summary>
    private readonly Action<string> _info;
    private readonly Action<string> _warning;

    /// <summary>
    /// A single pending presentation slot: an owner name, an optional ready mark and the action to
    /// run. A later TryQueue overwrites all three, and HasPending tests only the invoke.
    /// </summary>
    private string _pendingOwner;
    private Action _pendingMarkReady;
    private Action _pendingInvoke;
    /// <summary>
    /// Only the latest fines panel deferred while the screen is owned is kept.
    /// </summary>
    private Action _deferredPenalty;

    // Diagnostic timings for the ordering logs.
    private float _openedAt;
    private float _closedAt;

    internal ReportXpHandoff(Action<string> info, Action<string> warning)
    {
        _info = info;
        _warning = warning;
    }

    // The report is open or we are waiting for the window after it closed.
    internal bool HoldsPresentation { get; private set; }
    internal bool ReportOpen { get; private set; }
    /// <summary>
    /// OwnsScreen outlives HoldsPresentation: Tick drops the hold but leaves the screen owned until
    /// FinishWindow, so fines panels keep being deferred while the level box shows.
    /// </summary>
    internal bool OwnsScreen { get; private set; }
    internal bool HasPending { get { return _pendingInvoke != null; } }
    /// <summary>
    /// Set once a deferred fines panel has been handed to Run, whether or not it threw; a fresh
    /// OpenReport and every Reset clear it.
    /// </summary>
    internal bool FiredDeferredPenalty { get; private set; }

    internal void OpenReport(float now)
    {
        // Reopening a report that is already open changes nothing.
        if (ReportOpen) { return; }
        // Opening again while the screen is still owned from an earlier report keeps the original
        // open time and fired flag, so the new report continues the same window.
        if (!OwnsScreen)
        {
            _openedAt = now;
            _closedAt = 0f;
            FiredDeferredPenalty = false;
        }
        ReportOpen = true;
        HoldsPresentation = true;
        OwnsScreen = true;
    }

    internal void CloseReport(float now)
    {
        // Only the open-to-closed transition records a close time; HoldsPresentation stays raised
        // so Tick can wait for the level box.
        if (!ReportOpen) { return; }
        ReportOpen = false;
        _closedAt = now;
    }

    internal bool TryQueue(string owner, Action markReady, Action invoke, float now)
    {
        if (invoke == null) { throw new ArgumentNullException("invoke"); }
        // Outside a held presentation nothing is queued and the caller gets false.
        if (!HoldsPresentation) { return false; }

        string presenter = string.IsNullOrWhiteSpace(owner) ? "unspecified" : owner;
        // The earlier owner is read before the overwrite so the coalesce log can name it; for
        // example, a report opened at 10.0 with a second request at 12.5 logs the coalesce as
        // 2.50s after opening.
        string displacedOwner = _pendingOwner;
        bool displaced = _pendingInvoke != null;
        _pendingOwner = presenter;
        _pendingMarkReady = markReady;
        _pendingInvoke = invoke;

        if (displaced)
        {
            _info?.Invoke(string.Format(
                "{0}XP handoff: coalesced '{1}' over the earlier '{2}' request, {3:0.00}s after the report opened.",
                LogPrefix, presenter, displacedOwner, now - _openedAt));
        }
        else
        {
            _info?.Invoke(string.Format(
                "{0}XP handoff: queued '{1}' {2:0.00}s after the report opened; it runs once the report has closed and the level box is visible.",
                LogPrefix, presenter, now - _openedAt));
        }
        return true;
    }

    // A vanilla fines panel decoded out of the AHUD's deferred queue. It must not open its
    // own notify window while the XP window is held.
    internal bool TryDeferPenalty(Action firePenalty, float now)
    {
        if (firePenalty == null) { throw new ArgumentNullException("firePenalty"); }
        // Returns false once FinishWindow or ReleaseWithoutWindow has given up the screen, leaving
        // the panel to the caller.
        if (!OwnsScreen) { return false; }

        // Only the first deferral logs; later ones silently replace the stored panel.
        bool first = _deferredPenalty == null;
        _deferredPenalty = firePenalty;
        if (first)
        {
            _info?.Invoke(string.Format(
                "{0}Vanilla fines panel deferred until the XP window closes: {1:0.00}s after the report opened.",
                LogPrefix, now - _openedAt));
        }
        return true;
    }

    internal bool Tick(bool boxVisible, float now)
    {
        // Repeated calls return false until the report is closed and the box is visible, and again
        // once the hold has been released.
        if (!HoldsPresentation || ReportOpen || !boxVisible) { return false; }

        // The hold drops and the slot empties before any callback runs, so a callback calling
        // TryQueue gets false and a throwing callback leaves nothing pending.
        HoldsPresentation = false;
        string presenter;
        Action markReady;
        Action invoke;
        TakePending(out presenter, out markReady, out invoke);

        string subject = invoke == null
            ? "no queued presentation"
            : markReady != null ? "marked ready and replayed '" + presenter + "'" : "replayed '" + presenter + "' with no ready mark";
        _info?.Invoke(string.Format(
            "{0}XP handoff: report closed and level box visible after {1:0.00}s; {2}.",
            LogPrefix, now - _closedAt, subject));

        if (invoke != null)
        {
            // The ready mark runs before the presentation; Run swallows its exception, so the
            // presentation still runs if the mark throws.
            if (markReady != null) { Run(markReady, presenter, "MarkPresentationWindowReady"); }
            Run(invoke, presenter, "presentation");
        }
        return true;
    }

    // The window never came back. A queued presentation runs without a ready mark, and a
    // deferred fines panel is released.
    internal bool ReleaseWithoutWindow(string reason, float now)
    {
        // Needs a held presentation with the report closed; once Tick has released the hold this
        // returns false and FinishWindow handles the screen instead.
        if (!HoldsPresentation || ReportOpen) { return false; }

        HoldsPresentation = false;
        // Both flags drop here, so a later FinishWindow returns false.
        OwnsScreen = false;

        string presenter;
        Action invoke;
        Action markReady;
        // The ready mark is taken only to empty the slot and is never run, since no window opened.
        TakePending(out presenter, out markReady, out invoke);
        Action penalty = TakeDeferredPenalty();

        _info?.Invoke(string.Format(
            "{0}XP handoff: released without a level box window {1:0.00}s after the report closed ({2}); {3}; {4}.",
            LogPrefix, now - _closedAt, reason ?? "unspecified",
            invoke != null ? "replayed '" + presenter + "' with no ready mark" : "no queued presentation",
            DescribePenalty(penalty)));

        if (invoke != null) { Run(invoke, presenter, "presentation"); }
        // The fines panel still fires if the presentation threw, because Run does not rethrow.
        if (penalty != null)
        {
            FiredDeferredPenalty = true;
            Run(penalty, "vanilla", "fines panel");
        }
        return true;
    }

    // The level-box window closed. Release the deferred fines panel now that its XP
    // window is gone.
    internal bool FinishWindow(string reason, float now)
    {
        // Only acts after Tick has released the hold while the screen is still owned; a second
        // call returns false.
        if (!OwnsScreen || HoldsPresentation) { return false; }

        OwnsScreen = false;
        Action penalty = TakeDeferredPenalty();

        _info?.Invoke(string.Format(
            "{0}XP handoff: XP window closed {1:0.00}s after the report closed ({2}); {3}.",
            LogPrefix, now - _closedAt, reason ?? "unspecified", DescribePenalty(penalty)));

        if (penalty != null)
        {
            FiredDeferredPenalty = true;
            Run(penalty, "vanilla", "fines panel");
        }
        return true;
    }

    internal void Reset(string reason)
    {
        // The fired flag clears even when nothing else is set and the method returns early.
        FiredDeferredPenalty = false;
        if (!ReportOpen && !HoldsPresentation && !OwnsScreen && _pendingInvoke == null && _deferredPenalty == null) { return; }

        // The log text is built from the state before it is cleared.
        string queued = _pendingInvoke != null ? "'" + _pendingOwner + "' presentation" : "no queued presentation";
        bool hadPenalty = _deferredPenalty != null;
        string was = string.Format("reportOpen={0}, holding={1}, ownsScreen={2}", ReportOpen, HoldsPresentation, OwnsScreen);
        ReportOpen = false;
        HoldsPresentation = false;
        OwnsScreen = false;
        string ignoredOwner;
        Action ignoredMark;
        Action ignoredInvoke;
        // Pending work is discarded without running any callback.
        TakePending(out ignoredOwner, out ignoredMark, out ignoredInvoke);
        TakeDeferredPenalty();

        _info?.Invoke(LogPrefix + "XP handoff reset (" + (reason ?? "unspecified") + "): dropped " + queued +
                      (hadPenalty ? " and a deferred fines panel" : string.Empty) + "; was " + was + ".");
    }

    internal string FormatForLog()
    {
        return string.Format(
            "xpHandoff(holding={0}, reportOpen={1}, ownsScreen={2}, ",
            HoldsPresentation, ReportOpen, OwnsScreen)
            + string.Format("pending='{0}', finesDeferred={1}, ", _pendingOwner ?? "<none>", _deferredPenalty != null)
            + string.Format("firedDeferredFines={0}, ", FiredDeferredPenalty)
            + string.Format("openedAt={0:0.00}, closedAt={1:0.00})", _openedAt, _closedAt);
    }

    /// <summary>
    /// Hands out the slot and empties it in one step, so each queued presentation is taken at most
    /// once.
    /// </summary>
    private void TakePending(out string owner, out Action markReady, out Action invoke)
    {
        owner = _pendingOwner;
        markReady = _pendingMarkReady;
        invoke = _pendingInvoke;
        _pendingOwner = null;
        _pendingMarkReady = null;
        _pendingInvoke = null;
    }

    private Action TakeDeferredPenalty()
    {
        Action penalty = _deferredPenalty;
        _deferredPenalty = null;
        return penalty;
    }

    private static string DescribePenalty(Action penalty) { return penalty != null ? "fired the deferred fines panel" : "no fines panel deferred"; }

    private void Run(Action action, string owner, string stage)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            // A faulty presentation must not wedge the handoff: release it like any other.
            Exception caught = ex as TargetInvocationException;
            // A callback invoked through reflection arrives wrapped in TargetInvocationException,
            // so its inner exception is logged to name the real failure.
            Exception cause = caught != null && caught.InnerException != null ? caught.InnerException : ex;
            _warning?.Invoke(LogPrefix + "XP handoff: '" + owner + "' " + stage + " threw " + cause.GetType().Name + ": " + cause.Message + ".");
        }
    }
}
