/*
 * Times sections of the Bundy AI with Stopwatch timestamps and logs one aggregated warning per
 * report window. Callers take a timestamp from Begin and pass it with a step to End, which adds to
 * that step's call count, total, maximum and slow-call counters. Only the ends of Update and
 * DoAIInterval check the window, so no report goes out unless one of them is timed. After each
 * report all counters are cleared and a new window starts.
 */
using System;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.Bundy.AI
{
    /// <summary>
    /// Windowed aggregate timing diagnostics for Bundy AI/navigation work.
    /// When timing is enabled, one warning summarizing each step is emitted per
    /// report window; no per-call entries are logged.
    /// </summary>
    internal static class BundyRuntimePerformanceDiagnostics
    {
        /// <summary>
        /// The order must match the BundyRuntimeStep values, because End uses the enum value as the
        /// array index.
        /// </summary>
        private static readonly string[] Labels =
        {
            "Update", "DoAIInterval", "EnsureAgentOnNavMesh", "RecoverMovement",
            "Perception", "MovementDestination", "BaseAIInterval", "HuntDistance",
            "StuckRecovery", "UpdateTail",
        };
        private static readonly long[] Calls = new long[Labels.Length];
        private static readonly long[] TotalTicks = new long[Labels.Length];
        private static readonly long[] MaxTicks = new long[Labels.Length];
        private static readonly long[] SlowCalls = new long[Labels.Length];
        private static float _windowStartedAt;
        private static float _nextReportAt;

        private static bool Enabled =>
            BundyPlugin.ModConfig?.RuntimePerformanceTiming?.Value ?? false;

        private static float ReportSeconds =>
            Mathf.Clamp(BundyPlugin.ModConfig?.RuntimePerformanceReportSeconds?.Value ?? 10f, 1f, 120f);

        private static double SlowCallMilliseconds =>
            Mathf.Clamp(BundyPlugin.ModConfig?.RuntimePerformanceSlowCallMilliseconds?.Value ?? 2f, 0.25f, 50f);

        /// <summary>
        /// Returns 0 when timing is off; End treats 0 as not timed and ignores it, so a call begun
        /// while timing was off is never counted.
        /// </summary>
        internal static long Begin() => Enabled ? Stopwatch.GetTimestamp() : 0L;

        internal static void End(BundyRuntimeStep step, long started)
        {
            if (started == 0L) return;
            // Max keeps a negative difference from reducing the totals.
            long elapsed = Math.Max(0L, Stopwatch.GetTimestamp() - started);
            int index = (int)step;
            Calls[index]++;
            TotalTicks[index] += elapsed;
            if (elapsed > MaxTicks[index]) MaxTicks[index] = elapsed;
            // Example: with the default 2 ms threshold a 2.0 ms call counts as slow and a 1.9 ms
            // call does not.
            if (TicksToMilliseconds(elapsed) >= SlowCallMilliseconds) SlowCalls[index]++;
            if (step == BundyRuntimeStep.Update || step == BundyRuntimeStep.DoAIInterval)
            {
                MaybeReport();
            }
        }

        private static void MaybeReport()
        {
            float now = Time.realtimeSinceStartup;
            // The first check only opens the window and reports nothing; counts taken before it
            // stay in the arrays and land in the first report.
            if (_nextReportAt <= 0f)
            {
                _windowStartedAt = now;
                _nextReportAt = now + ReportSeconds;
                return;
            }
            if (now < _nextReportAt) return;

            StringBuilder builder = new StringBuilder(640);
            builder.Append("[BundyPerf] windowSeconds=")
                .Append(Math.Max(0f, now - _windowStartedAt).ToString("0.##"))
                .Append(" slowThresholdMs=")
                .Append(SlowCallMilliseconds.ToString("0.##"));
            for (int index = 0; index < Labels.Length; index++)
            {
                long calls = Calls[index];
                if (calls <= 0L) continue;
                // Average is total milliseconds over calls, so 30 ms across 12 calls gives 2.5.
                double avg = TicksToMilliseconds(TotalTicks[index]) / calls;
                builder.Append(" | ").Append(Labels[index])
                    .Append(" calls=").Append(calls)
                    .Append(" avgMs=").Append(avg.ToString("0.###"))
                    .Append(" maxMs=").Append(TicksToMilliseconds(MaxTicks[index]).ToString("0.###"))
                    .Append(" slow=").Append(SlowCalls[index]);
            }
            BundyPlugin.Log?.LogWarning(builder.ToString());
            Array.Clear(Calls, 0, Calls.Length);
            Array.Clear(TotalTicks, 0, TotalTicks.Length);
            Array.Clear(MaxTicks, 0, MaxTicks.Length);
            Array.Clear(SlowCalls, 0, SlowCalls.Length);
            _windowStartedAt = now;
            _nextReportAt = now + ReportSeconds;
        }

        /// <summary>
        /// Stopwatch.Frequency is ticks per second, so ticks times 1000 divided by it gives
        /// milliseconds.
        /// </summary>
        private static double TicksToMilliseconds(long ticks) =>
            ticks * 1000.0 / Stopwatch.Frequency;
    }
}
