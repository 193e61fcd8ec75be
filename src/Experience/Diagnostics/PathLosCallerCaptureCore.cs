/*
 * Samples and totals the timing of path line-of-sight calls for each enemy type and path, then
 * renders a text report. BeginCall decides for each enemy type whether a call is sampled. A
 * sampled call asks the caller to resolve the path, while an unsampled one reuses the path that
 * the last sampled CommitCall stored for that type. CommitCall adds each call's ticks to an entry
 * keyed by (enemy type, path), so unsampled calls count toward the last resolved path. BuildReport
 * reads both dictionaries, and Reset clears them along with the sampled-call counter.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TelviVia.Experience.Diagnostics
{
    internal sealed class PathLosCallerCaptureCore
    {
        private const int WarmupCallCount = 32;
        private const int SampleInterval = 64;

        private readonly Dictionary<string, EnemyState> _enemyStates = new Dictionary<string, EnemyState>();
        private readonly Dictionary<(string EnemyType, string Path), Entry> _entries =
            new Dictionary<(string EnemyType, string Path), Entry>();
        /// <summary>
        /// Counts sampled calls across all enemy types since the last Reset; BuildReport divides it
        /// by the call total the caller passes in.
        /// </summary>
        private int _sampledCalls;

        /// <summary>
        /// Ticks per second used by TicksToMilliseconds; at the default of 10,000,000, 25,000 ticks
        /// convert to 2.5 ms.
        /// </summary>
        internal static long StopwatchFrequency = 10000000L;

        internal (string LastPath, bool NeedResolve) BeginCall(string enemyType)
        {
            if (!_enemyStates.TryGetValue(enemyType, out EnemyState state))
            {
                state = new EnemyState();
                _enemyStates[enemyType] = state;
            }

            state.CallCount++;
            // Calls 1 to 32 are all sampled. After that, calls 33 to 95 are not, and call 96 is,
            // because (96 - 32) % 64 == 0; the next is call 160.
            if (state.CallCount <= WarmupCallCount
                || (state.CallCount - WarmupCallCount) % SampleInterval == 0)
            {
                _sampledCalls++;
                state.SampledCount++;
                // A sampled call returns no path, so the caller resolves it afresh.
                return (null, true);
            }

            return (state.LastSampledPath, false);
        }

        internal void CommitCall(string enemyType, string path, long ticks, bool sampled)
        {
            // A null path records nothing and also leaves the enemy type's last sampled path
            // unchanged.
            if (path == null)
            {
                return;
            }

            var key = (enemyType, path);
            if (!_entries.TryGetValue(key, out Entry entry))
            {
                entry = new Entry();
                _entries[key] = entry;
            }

            entry.TotalTicks += ticks;
            entry.TotalCalls++;
            if (sampled)
            {
                entry.SampledCalls++;
            }

            // Only sampled calls change the path that later unsampled BeginCall results return.
            if (sampled && _enemyStates.TryGetValue(enemyType, out EnemyState state))
            {
                state.LastSampledPath = path;
            }
        }

        internal void Reset()
        {
            _entries.Clear();
            _enemyStates.Clear();
            _sampledCalls = 0;
        }

        internal string BuildReport(
            float windowSeconds,
            int windowFrames,
            long totalTicks,
            int totalCalls)
        {
            var builder = new StringBuilder();
            double totalMs = TicksToMilliseconds(totalTicks);
            double totalMsPerFrame = windowFrames > 0 ? totalMs / windowFrames : 0.0;
            // The sampled share divides _sampledCalls, counted by BeginCall since Reset, by the
            // caller's totalCalls; for example, 50 sampled out of 400 calls prints 12.5%.
            double sampledPct = totalCalls > 0 ? _sampledCalls * 100.0 / totalCalls : 0.0;

            builder.Append("[MoonContracts.Timing] Path LOS capture ");
            builder.AppendFormat("{0:F1}s ", windowSeconds);
            builder.AppendFormat("{0}f ", windowFrames);
            builder.AppendFormat("{0}calls ", totalCalls);
            builder.AppendFormat("{0:F1}ms ", totalMs);
            builder.AppendFormat("({0:F3}ms/f) ", totalMsPerFrame);
            builder.AppendFormat("sampled={0:F1}%", sampledPct);

            var sortedRows = new List<ReportRow>();
            foreach (KeyValuePair<(string EnemyType, string Path), Entry> pair in _entries)
            {
                sortedRows.Add(new ReportRow
                {
                    EnemyType = pair.Key.EnemyType,
                    Path = pair.Key.Path,
                    TotalTicks = pair.Value.TotalTicks,
                    TotalCalls = pair.Value.TotalCalls
                });
            }

            // Sorts by total ticks, largest first, so the next loop prints the 12 costliest (enemy
            // type, path) pairs.
            sortedRows.Sort((left, right) =>
                Math.Sign(right.TotalTicks - left.TotalTicks));

            int topCount = Math.Min(sortedRows.Count, 12);
            for (int i = 0; i < topCount; i++)
            {
                ReportRow row = sortedRows[i];
                double rowMs = TicksToMilliseconds(row.TotalTicks);
                // A zero-frame window prints 0 per frame instead of dividing by zero.
                double rowMsPerFrame = windowFrames > 0 ? rowMs / windowFrames : 0.0;
                builder.AppendLine();
                builder.AppendFormat(
                    "  {0} {1}  {2}calls {3:F1}ms ({4:F3}ms/f)",
                    row.EnemyType,
                    row.Path,
                    row.TotalCalls,
                    rowMs,
                    rowMsPerFrame);
            }

            // Folds the same entries by enemy type; PathCount is the number of distinct paths
            // recorded for that type.
            var perEnemy = new Dictionary<string, EnemySummary>();
            foreach (KeyValuePair<(string EnemyType, string Path), Entry> pair in _entries)
            {
                if (!perEnemy.TryGetValue(pair.Key.EnemyType, out EnemySummary summary))
                {
                    summary = new EnemySummary();
                    perEnemy[pair.Key.EnemyType] = summary;
                }

                summary.PathCount++;
                summary.TotalCalls += pair.Value.TotalCalls;
                summary.TotalTicks += pair.Value.TotalTicks;
            }

            builder.AppendLine();
            builder.Append("  Per enemy:");
            // Enemies are listed in dictionary enumeration order, not sorted by cost.
            foreach (KeyValuePair<string, EnemySummary> pair in perEnemy)
            {
                double enemyMs = TicksToMilliseconds(pair.Value.TotalTicks);
                builder.AppendLine();
                builder.AppendFormat(
                    "    {0}: {1} paths, {2} calls, {3:F1}ms",
                    pair.Key,
                    pair.Value.PathCount,
                    pair.Value.TotalCalls,
                    enemyMs);
            }

            return builder.ToString();
        }

        private static double TicksToMilliseconds(long ticks)
        {
            return ticks * 1000.0 / StopwatchFrequency;
        }

        private sealed class Entry
        {
            public long TotalTicks;
            public int TotalCalls;
            public int SampledCalls;
        }

        private sealed class EnemyState
        {
            public int CallCount;
            public string LastSampledPath;
            public int SampledCount;
        }

        private sealed class EnemySummary
        {
            public int PathCount;
            public int TotalCalls;
            public long TotalTicks;
        }

        private struct ReportRow
        {
            public string EnemyType;
            public string Path;
            public long TotalTicks;
            public int TotalCalls;
        }
    }
}
