using System;
using ZENRIRIXCore.Modules.Monitor;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// Holds the queued vanilla days-left popup while the performance report, a
/// takeover/reward monitor lease or the ship-ready wait still owns the screen, and
/// releases it once every hold has cleared plus a short buffer. The owner calls
/// <see cref="TryQueue"/> when the popup would show and pumps <see cref="Step"/> once
/// per Update.
///
/// Once monitor leases have held the popup for <see cref="LeaseBoundSeconds"/> after
/// the report cleared, the gate narrows: from then on only a ceremony screen on a
/// monitor holds it, and the ship-ready wait is dropped.
/// </summary>
internal sealed class DaysLeftPopupReplayGate(Action<string>? info)
{
    /// <summary>Buffer after every hold clears when no ceremony lease was seen.</summary>
    internal const float ReportBufferSeconds = 0.15f;

    /// <summary>Buffer after every hold clears once a ceremony lease was seen.</summary>
    internal const float LeaseSettleSeconds = 2f;

    /// <summary>How long monitor leases or the ship-ready wait may hold the popup after
    /// the report cleared before the gate narrows to ceremony screens only.</summary>
    internal const float LeaseBoundSeconds = 60f;

    private const string LogPrefix = "[MoonContracts.ReportDiag] ";
    private const float NotSet = -1f;

    private bool _queued;
    private int _daysLeft;
    private bool _leaseSeen;
    private bool _narrowed;
    private bool _awaitingShipReady;
    private bool _heldPastReport;
    private float _shipReadyAt = NotSet;
    private float _clearSince = NotSet;
    private float _boundFrom = NotSet;

    /// <summary>Hold the queued popup until the ship is ready.</summary>
    internal void HoldUntilShipReady()
    {
        _awaitingShipReady = true;
        _shipReadyAt = NotSet;
    }

    /// <summary>The ship is ready: stop waiting and start the short ship-ready settle.</summary>
    internal void ReleaseShipReadyHold(float now)
    {
        if (_awaitingShipReady)
        {
            _awaitingShipReady = false;
            _shipReadyAt = now;
        }
    }

    /// <summary>Drop the ship-ready wait without a settle.</summary>
    internal void ForgetShipReadyHold()
    {
        _awaitingShipReady = false;
        _shipReadyAt = NotSet;
    }

    /// <summary>Queue the days-left popup for replay. Returns false when nothing is queued
    /// and nothing holds the popup; <paramref name="startRun"/> is true when this call
    /// starts a new queued replay.</summary>
    internal bool TryQueue(int daysLeft, bool reportHeld, out bool startRun)
    {
        bool narrowedRoll = _awaitingShipReady && !_narrowed;
        bool holdLease = MonitorLeaseHolds(narrowed: _narrowed);

        // A run starts only on the first queue while some hold applies; later calls just refresh
        // the days-left value.
        startRun = !_queued && (reportHeld || holdLease || narrowedRoll);
        // Nothing queued and nothing holding: the caller should let vanilla show the popup now.
        if (!_queued && !startRun)
        {
            return false;
        }

        _queued = true;
        _daysLeft = daysLeft;

        if (holdLease && !_leaseSeen)
        {
            // Once narrowed, any held lease is already a ceremony, so the monitor scan is skipped.
            _leaseSeen = _narrowed || CeremonyWinsAMonitor();
        }

        info?.Invoke(reportHeld || holdLease || narrowedRoll
            ? $"{LogPrefix}Delaying vanilla days-left popup until after {DescribeHolds(reportHeld, holdLease, narrowedRoll)}: daysLeft={daysLeft}."
            : $"{LogPrefix}Folding vanilla days-left popup into the queued replay: daysLeft={daysLeft}.");
        return true;
    }

    /// <summary>
    /// One Update tick. Releases the queued popup once no report, lease or ship-ready
    /// wait holds it and the close buffer has elapsed.
    /// </summary>
    /// <param name="now">Current clock.</param>
    /// <param name="reportHeld">The report chain still owns the backdrop.</param>
    /// <param name="daysLeft">The queued days-left value to show on release.</param>
    /// <param name="holdChrome">True when nothing held the popup past the report.</param>
    /// <returns>True exactly once, on release; the caller then writes the popup.</returns>
    internal bool Step(float now, bool reportHeld, out int daysLeft, out bool holdChrome)
    {
        daysLeft = _daysLeft;
        holdChrome = false;

        if (!_queued)
        {
            return false;
        }

        // The bound clock starts only after the report clears; 60 s later ship-ready and
        // non-ceremony leases stop counting.
        if (!_narrowed && _boundFrom >= 0f && now - _boundFrom >= LeaseBoundSeconds)
        {
            _narrowed = true;
            info?.Invoke($"{LogPrefix}Queued days-left popup has waited {LeaseBoundSeconds:0} s on monitor leases since the report cleared; " +
                "from now on only a takeover or reward screen on a monitor holds it.");

            if (_awaitingShipReady)
            {
                info?.Invoke($"{LogPrefix}The ship was not ready to land {LeaseBoundSeconds:0} s after the report cleared; " +
                    "the queued days-left popup no longer waits for it.");
            }
        }

        bool shipReadyHeld = _awaitingShipReady && !_narrowed;

        // Short settle after the ship became ready.
        bool shipLeaseUp = !_narrowed
            && _shipReadyAt >= 0f
            && now - _shipReadyAt < 2f;

        bool leaseHeld = MonitorLeaseHolds(narrowed: _narrowed);

        if (leaseHeld && !_leaseSeen)
        {
            if (_narrowed || CeremonyWinsAMonitor())
            {
                _leaseSeen = true;
                info?.Invoke($"{LogPrefix}Queued days-left popup now waits on the takeover/reward screen; " +
                             $"it replays {LeaseSettleSeconds:0.0} s after every hold has cleared.");
            }
        }

        if (!reportHeld)
        {
            if (leaseHeld || shipReadyHeld || shipLeaseUp)
            {
                // Any hold past the report means chrome is not kept on release.
                _heldPastReport = true;
            }

            if ((leaseHeld || shipReadyHeld) && _boundFrom < 0f)
            {
                _boundFrom = now;
            }
        }

        if (reportHeld || leaseHeld || shipReadyHeld)
        {
            // Any hold restarts the clear buffer, so the buffer always measures continuous clear
            // time.
            _clearSince = NotSet;
            return false;
        }

        if (_clearSince < 0f)
        {
            _clearSince = now;
        }

        if (shipLeaseUp
            || now - _clearSince < (_leaseSeen ? LeaseSettleSeconds : ReportBufferSeconds))
        {
            return false;
        }

        holdChrome = !_leaseSeen && !_heldPastReport;
        // Reset before returning, so true is returned only once per queued run.
        Reset();
        return true;
    }

    /// <summary>Forget any queued or held state.</summary>
    internal void Reset()
    {
        // Ship-ready fields are left alone; they have their own Release and Forget calls.
        _queued = false;
        _leaseSeen = false;
        _narrowed = false;
        _heldPastReport = false;
        _clearSince = NotSet;
        _boundFrom = NotSet;
    }

    private static string DescribeHolds(bool reportHeld, bool leaseHeld, bool shipReadyHeld)
    {
        string? holds = reportHeld ? "the performance report/XP" : null;

        if (leaseHeld)
        {
            holds = holds == null
                ? "the takeover/reward screen"
                : $"{holds} and the takeover/reward screen";
        }

        if (shipReadyHeld)
        {
            holds = holds == null
                ? "ship-ready"
                : $"{holds} and ship-ready";
        }

        // Only called when at least one flag is true, so the result is never null.
        return holds!;
    }

    /// <summary>True while a monitor lease at or above the backdrop priority is held;
    /// once narrowed, only while a ceremony screen owns a monitor.</summary>
    internal static bool MonitorLeaseHolds(bool narrowed)
    {
        return narrowed
            ? CeremonyWinsAMonitor()
            : MonitorArbiter.IsAnyHeldAtOrAbove(MonitorPriority.AmbientBackdrop);
    }

    private static bool CeremonyWinsAMonitor()
    {
        foreach (string surface in MonitorSurfaces.All)
        {
            if (MonitorArbiter.TryGetOwner(surface, out MonitorLease owner)
                && owner.Priority is MonitorPriority.Ceremony or MonitorPriority.TransitionReward)
            {
                return true;
            }
        }

        return false;
    }
}
