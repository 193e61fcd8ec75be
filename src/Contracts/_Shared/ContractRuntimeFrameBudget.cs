/*
 * Keeps a shared per-frame spend against a 2 ms budget, and lets ContractFrameDeferral postpone
 * ordinary work on frames without headroom for at most three distinct refused frames.
 */
using System.Diagnostics;

namespace TelviVia.Contracts._Shared
{
    internal sealed class ContractRuntimeFrameBudget
    {
        internal const double FrameBudgetMilliseconds = 2.0;
        // Ordinary work may be deferred, but it must have a bounded opportunity to
        // happen when the game never reports headroom.
        internal const int MaxDeferredFrames = 3;

        internal static readonly ContractRuntimeFrameBudget Shared =
            new ContractRuntimeFrameBudget();

        private int _frame;
        private double _spent;

        internal void Charge(int frame, double milliseconds)
        {
            // A new frame number discards the old total, even when the charge is zero or negative.
            if (frame != _frame)
            {
                _frame = frame;
                _spent = 0;
            }
            if (milliseconds > 0)
            {
                _spent += milliseconds;
            }
        }

        internal double Spent(int frame)
        {
            // Any frame other than the last charged one counts as unspent.
            return frame == _frame ? _spent : 0;
        }

        internal bool HasHeadroom(int frame)
        {
            return Spent(frame) < FrameBudgetMilliseconds;
        }

        internal static double ElapsedMilliseconds(long startTimestamp)
        {
            // Converts Stopwatch ticks to milliseconds; with a frequency of 10,000,000, a gap of
            // 25,000 ticks gives 2.5 ms.
            return (Stopwatch.GetTimestamp() - startTimestamp) * 1000.0
                / Stopwatch.Frequency;
        }
    }

    internal sealed class ContractFrameDeferral
    {
        private int _deferredFrames;
        private int _lastRefusedFrame;

        internal int DeferredFrames { get { return _deferredFrames; } }

        internal bool TryRun(ContractRuntimeFrameBudget budget, int frame)
        {
            // With refusals at frames 10, 11 and 12, the count reaches 3, so the next call, even
            // later in frame 12, runs and resets the count.
            if (budget.HasHeadroom(frame) || _deferredFrames >= ContractRuntimeFrameBudget.MaxDeferredFrames)
            {
                _deferredFrames = 0;
                return true;
            }
            // Repeated refusals in one frame count once.
            if (_deferredFrames == 0 || frame != _lastRefusedFrame)
            {
                _lastRefusedFrame = frame;
                ++_deferredFrames;
            }
            return false;
        }

        internal void Reset()
        {
            _deferredFrames = 0;
        }
    }
}
