using System;
using System.Collections.Generic;

namespace TelviVia.Contracts._Shared
{
    // Spreads the performance report's sprite readbacks over idle frames and
    // keeps prewarm traffic apart from readbacks made while the report window
    // is open. At 2560x1440 a 467x259 cell is ~0.5MB of RGBA32, so re-reading
    // it on every layout rebuild would be a visible stall.
    internal sealed class PerformanceReportSpriteWarmup
    {
        // At most one synchronous GPU readback per frame during the warmup.
        internal const int MaxReadbacksPerFrame = 1;

        /// <summary>
        /// Idle is the only phase from which a prewarm may start. Report takes over from either of
        /// the other phases.
        /// </summary>
        private enum Phase
        {
            Idle,
            Prewarm,
            Report,
        }

        internal static readonly PerformanceReportSpriteWarmup Shared = new PerformanceReportSpriteWarmup();

        private Phase _phase = Phase.Idle;
        /// <summary>
        /// Starts dirty so the first idle window after load runs a prewarm pass.
        /// </summary>
        private bool _dirty = true;
        private int _cursor;
        private int _frameReadbacks;
        private double _prewarmMilliseconds;
        private double _prewarmMaxFrameMilliseconds;

        internal double PrewarmMilliseconds { get { return _prewarmMilliseconds; } }
        internal int PrewarmReadbacks { get; private set; }
        internal int PrewarmFrames { get; private set; }
        internal int ReportReadbacks { get; private set; }

        // Starts a prewarm pass when something new asked for one while the report
        // was shut. Refused while presentation owns the sprites.
        internal bool TryBeginPrewarm(bool presentationActive)
        {
            // A pass that is already running or has nothing new to do is refused, as is any start
            // while the report is shown.
            if (!_dirty || _phase != Phase.Idle || presentationActive)
            {
                return false;
            }
            // Clearing dirty before the pass runs means a MarkDirty arriving mid-pass survives and
            // triggers another pass afterwards.
            _dirty = false;
            _phase = Phase.Prewarm;
            _cursor = 0;
            PrewarmReadbacks = 0;
            PrewarmFrames = 0;
            _prewarmMilliseconds = 0.0;
            _prewarmMaxFrameMilliseconds = 0.0;
            return true;
        }

        // Whether an in-flight pass may keep stepping. Presentation wins instantly.
        internal bool ShouldContinuePrewarm(bool presentationActive)
        {
            return _phase == Phase.Prewarm && !presentationActive;
        }

        internal void EndPrewarm(bool completed)
        {
            // Ending leaves the Report phase untouched if the window opened in the meantime.
            if (_phase == Phase.Prewarm)
            {
                _phase = Phase.Idle;
            }
            if (!completed)
            {
                // Unfinished work must be resumable: mark dirty and let the next
                // idle window pick it up. Already-cached sprites skip on that pass.
                _dirty = true;
            }
        }

        // Forces the next idle window to retry.
        internal void MarkDirty()
        {
            _dirty = true;
        }

        // The report window owns the readback budget from here until it shuts.
        internal void BeginReportWindow()
        {
            // An interrupted pass is picked up again at the next idle window.
            if (_phase == Phase.Prewarm)
            {
                _dirty = true;
            }
            // Entering Report from any phase resets the report count, so ReportReadbacks covers
            // only the current window.
            _phase = Phase.Report;
            ReportReadbacks = 0;
        }

        internal void EndReportWindow()
        {
            // A close without a matching open leaves a running prewarm alone.
            if (_phase == Phase.Report)
            {
                _phase = Phase.Idle;
            }
        }

        // Counts a readback against the frame budget; readbacks in the report
        // window are billed separately from prewarm ones.
        internal void RecordReadback()
        {
            // Counted in every phase, but only RunFrame resets it, so outside a warmup frame it
            // simply accumulates.
            _frameReadbacks++;
            if (_phase == Phase.Prewarm)
            {
                PrewarmReadbacks++;
            }
            else if (_phase == Phase.Report)
            {
                ReportReadbacks++;
            }
        }

        // Steps the queue for one Update frame, at most MaxReadbacksPerFrame
        // readbacks. Cached entries short-circuit and cost no budget. Returns
        // true when the queue is exhausted.
        internal bool RunFrame(IReadOnlyList<Action> steps)
        {
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            _frameReadbacks = 0;
            // The budget is checked before each step, so cached steps that never call
            // RecordReadback run freely. A frame stops only once a step has actually read back,
            // which means a single frame may clear many cached entries.
            while (_cursor < steps.Count && _frameReadbacks < MaxReadbacksPerFrame)
            {
                // The cursor advances before the step runs, so a step that throws is skipped when
                // the queue resumes rather than retried.
                steps[_cursor++]();
            }
            double frameMs = (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            // Timing is booked as prewarm even if RunFrame is called while the phase is Report.
            PrewarmFrames++;
            _prewarmMilliseconds += frameMs;
            if (frameMs > _prewarmMaxFrameMilliseconds)
            {
                _prewarmMaxFrameMilliseconds = frameMs;
            }
            // An empty step list reports done on the first frame, after counting one frame.
            return _cursor >= steps.Count;
        }

        // Returns the cached value for an int key, measuring and memoizing on a
        // miss.
        internal static TValue GetOrMeasure<TArg, TValue>(Dictionary<int, TValue> cache, int key, TArg arg, Func<TArg, TValue> measure)
        {
            TValue value;
            if (cache.TryGetValue(key, out value))
            {
                return value;
            }
            // If measure throws, nothing is cached and the next call measures again.
            value = measure(arg);
            cache[key] = value;
            return value;
        }

        internal string DescribePrewarm(string trigger, string stopReason)
        {
            return "[MoonContracts.Timing] Performance report sprite prewarm: "
                + string.Format("readbacks={0} over {1} frame(s), ", PrewarmReadbacks, PrewarmFrames)
                + string.Format("total={0:0.00}ms, max={1:0.00}ms ({2}", _prewarmMilliseconds, _prewarmMaxFrameMilliseconds, trigger)
                + (stopReason != null ? "; stopped early: " + stopReason + ")." : ").");
        }
    }
}
