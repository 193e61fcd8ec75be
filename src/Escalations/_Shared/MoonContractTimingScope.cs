using System;
using System.Diagnostics;
using System.Text;

namespace TelviVia.Escalations._Shared;

/// <summary>
/// Times one named moon-contract step when a window is collecting. While no window collects,
/// the scope records nothing.
/// </summary>
internal readonly struct MoonContractTimingScope : IDisposable
{
    /// <summary>
    /// Process-wide, so only one collection window is active at a time and scopes on any thread
    /// report to it.
    /// </summary>
    private static Action<string, long, bool>? _recorder;
    private readonly Action<string, long, bool>? _sink;
    private readonly string _name;
    private readonly long _startTicks;

    internal MoonContractTimingScope(string name)
    {
        // Captured at construction so a scope still reports to the window it started in even if
        // that window closes first.
        _sink = _recorder;
        _name = name;
        // A zero start marks an idle scope; Dispose sends nothing then because the sink is null.
        _startTicks = _sink is null ? 0L : Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Every recorded event is flagged as a sub-step, so top-level rows must be recorded through
    /// Recorder directly.
    /// </summary>
    public void Dispose() => _sink?.Invoke(_name, _startTicks, true);

    /// <summary>The common boundary-sampling read: zero while idle, so sampling costs one branch.</summary>
    internal static long Timestamp() => _recorder is null ? 0L : Stopwatch.GetTimestamp();

    /// <summary>
    /// Records elapsed time from a <see cref="Timestamp"/> baseline. Call only with a baseline
    /// taken while collecting; the zero baseline from an idle moment would otherwise read a huge span.
    /// </summary>
    internal static void Record(string name, long startTicks) => _recorder?.Invoke(name, startTicks, true);

    internal readonly struct Collection : IDisposable
    {
        private readonly Action<string, long, bool>? _previous;

        /// <summary>
        /// Nested windows restore the outer recorder on dispose; disposing out of order leaves the
        /// wrong one installed.
        /// </summary>
        internal Collection(Action<string, long, bool> recorder)
        {
            _previous = _recorder;
            _recorder = recorder;
        }

        public void Dispose() => _recorder = _previous;
    }
}

/// <summary>
/// Aggregates one collection window's timing events by step name: repeated calls sum into
/// one row, and top-level rows add up to the attributed total.
/// </summary>
internal sealed class MoonContractStepRecorder
{
    internal const double ReportThresholdMilliseconds = 0.5;
    private readonly string[] _names;
    private readonly double[] _milliseconds;
    private readonly bool[] _isSubStep;

    internal readonly Action<string, long, bool> Recorder;

    internal MoonContractStepRecorder(int capacity)
    {
        _names = new string[capacity];
        _milliseconds = new double[capacity];
        _isSubStep = new bool[capacity];
        // Cached once so installing the recorder does not allocate a new delegate each window.
        Recorder = Record;
    }

    internal int Count { get; private set; }

    internal string Name(int index) => _names[index];

    internal double Milliseconds(int index) => _milliseconds[index];

    internal static long Timestamp() => Stopwatch.GetTimestamp();

    /// <summary>
    /// For example, with a frequency of 10,000,000 ticks per second, 25,000 ticks is 2.5 ms.
    /// </summary>
    internal static double ToMilliseconds(long ticks) => ticks * 1000d / Stopwatch.Frequency;

    internal static double ElapsedMilliseconds(long startTicks) => ToMilliseconds(Stopwatch.GetTimestamp() - startTicks);

    /// <summary>
    /// Only resets the count; old arrays are overwritten on reuse.
    /// </summary>
    internal void Clear() => Count = 0;

    // Top-level steps and sub-steps are kept in separate rows even under the same name, so only
    // top-level rows count toward the attributed total.
    internal void Record(string name, long startTicks, bool subStep)
    {
        double elapsed = ElapsedMilliseconds(startTicks);
        for (int index = 0; index < Count; index++)
        {
            if (_names[index] == name && _isSubStep[index] == subStep)
            {
                _milliseconds[index] += elapsed;
                return;
            }
        }

        // Once capacity is full, new names are dropped silently while existing rows keep
        // accumulating.
        if (Count >= _names.Length)
        {
            return;
        }

        _names[Count] = name;
        _milliseconds[Count] = elapsed;
        _isSubStep[Count] = subStep;
        Count++;
    }

    internal double AppendTo(StringBuilder line)
    {
        // The total includes rows under the 0.5 ms threshold even though they are not printed.
        double attributed = 0;
        for (int index = 0; index < Count; index++)
        {
            if (!_isSubStep[index])
            {
                attributed += _milliseconds[index];
            }

            if (_milliseconds[index] >= ReportThresholdMilliseconds)
            {
                line.Append(' ').Append(_names[index]).Append('=')
                    .Append(_milliseconds[index].ToString("0.00")).Append("ms");
            }
        }

        return attributed;
    }
}
