/*
 * Accumulates per-frame exclusive time for a fixed set of named scopes, reports hitch frames and
 * builds a ten-second cost summary. BlacksiteUatSink separately buffers UAT log lines for a
 * budgeted flush. Callers pair Enter and Exit around each scope with raw timestamps. Exit charges
 * a scope its span minus the time spent in nested scopes and passes the whole span up to its
 * parent. CloseFrame is called once per frame to fold the frame into the window, clear it and
 * return a hitch line or null, and FlushCost turns the window into one summary line and clears it.
 */
using System;
using System.Globalization;
using System.Text;

namespace TelviVia.Escalations.BlacksiteRetrieval;

// Pure accumulator behind the hitch trace. Every frame above 100 ms is reported with its
// largest exclusive scope, and every frame joins the 10 s cost window.
internal sealed class BlacksiteHitchLedger
{
    /// <summary>
    /// Sizes the per-scope arrays, which are indexed by the scope's byte value; the loops run over
    /// Names.Length, which also holds 22 entries.
    /// </summary>
    internal const int ScopeCount = 22;
    /// <summary>
    /// Deepest nesting that is recorded; deeper Enters only bump _overflow.
    /// </summary>
    private const int MaxDepth = 8;

    /// <summary>
    /// Converts raw timestamp ticks to milliseconds: 10,000,000 ticks per second gives 0.0001 ms
    /// per tick.
    /// </summary>
    private readonly double _millisecondsPerTick;
    private readonly double[] _exclusive = new double[ScopeCount];
    /// <summary>
    /// Parallel stacks for the open scopes: scope index, start timestamp, and ticks already spent
    /// in closed children.
    /// </summary>
    private readonly byte[] _openScope = new byte[MaxDepth];
    private readonly long[] _openStart = new long[MaxDepth];
    private readonly long[] _openChildTicks = new long[MaxDepth];
    private readonly double[] _windowExclusive = new double[ScopeCount];
    private readonly StringBuilder _costLine = new(1024);
    private int _depth;
    /// <summary>
    /// Counts Enters refused at full depth; the next Exits unwind these before any recorded scope
    /// is popped.
    /// </summary>
    private int _overflow;
    private double _windowMilliseconds;
    private int _windowFrames;
    private int _physicsQueries;
    private int _uatLines;
    /// <summary>
    /// Census totals summed over every soldier counted in the current window.
    /// </summary>
    private int _soldiers, _animatorLayers, _shadowLights, _agents, _skinnedRenderers;

    internal const double HitchMilliseconds = 100;
    /// <summary>
    /// A hitch is attributed to a scope only if that scope alone took at least half the frame.
    /// </summary>
    internal const double AttributionShare = 0.5;
    internal const double CostWindowMilliseconds = 10000;
    internal const double UatFlushBudgetMilliseconds = 0.5;
    internal const int UatFlushMaxLines = 16;
    internal const int UatBufferCapacity = 1024;

    internal BlacksiteHitchLedger(long ticksPerSecond)
    {
        _millisecondsPerTick = 1000.0 / ticksPerSecond;
    }

    /// <summary>
    /// Display names indexed by scope value, in enum order.
    /// </summary>
    private static readonly string[] Names =
    {
        "Blacksite.BeginLandingJob", "Blacksite.AircraftInbound",
        "Payload.CartActivation",
        "Blacksite.TouchdownNavigation", "Blacksite.ShipLanded",
        "Blacksite.SoldierDeploySlice",
        "BlacksiteShipController.Update",
        "BlacksiteSoldierAI.Update",
        "BlacksiteRetrievalMissionController.Update",
        "Squad.Perception",
        "Soldier.VanillaUpdate",
        "Soldier.Animation", "Soldier.Presentation", "Soldier.Lights", "Soldier.Audio",
        "Soldier.Navigator", "Soldier.Combat", "Soldier.Brain", "Soldier.AimPoseIK",
        "Soldier.LateUpdate", "Soldier.Diagnostics",
        "Uat.Sink",
    };

    internal static string Name(BlacksiteHitchScope scope) => Names[(byte)scope];
    /// <summary>
    /// Marker scopes are those ordered at or before SoldierDeploySlice in the enum.
    /// </summary>
    internal static bool IsMarker(BlacksiteHitchScope scope) => (byte)scope <= (byte)BlacksiteHitchScope.SoldierDeploySlice;

    // The tracer stays alive only while its heartbeat was renewed this frame or the last.
    internal static bool StillInRound(int heartbeatFrame, int frame) => heartbeatFrame >= frame - 1;

    /// <summary>
    /// Due once ten seconds of frame time have accumulated over at least one frame.
    /// </summary>
    internal bool CostWindowDue => _windowFrames > 0 && _windowMilliseconds >= CostWindowMilliseconds;

    internal void CountPhysicsQuery() => _physicsQueries++;
    internal void CountUatLine() => _uatLines++;

    /// <summary>
    /// Called once per soldier during a cost flush; only the agent count is conditional.
    /// </summary>
    internal void AddSoldierCensus(int animatorLayers, int shadowLights, bool agentEnabled, int skinnedRenderers)
    {
        _soldiers++;
        _animatorLayers += animatorLayers;
        _shadowLights += shadowLights;
        if (agentEnabled)
        {
            _agents++;
        }
        _skinnedRenderers += skinnedRenderers;
    }

    /// <summary>
    /// Nesting beyond MaxDepth is counted rather than recorded, so the matching Exits stay
    /// balanced.
    /// </summary>
    internal void Enter(BlacksiteHitchScope scope, long now)
    {
        if (_depth == MaxDepth)
        {
            _overflow++;
            return;
        }
        _openScope[_depth] = (byte)scope;
        _openStart[_depth] = now;
        _openChildTicks[_depth] = 0;
        _depth++;
    }

    /// <summary>
    /// Overflowed scopes are the innermost, so their Exits are consumed first; an Exit with nothing
    /// open is ignored.
    /// </summary>
    internal void Exit(long now)
    {
        if (_overflow > 0)
        {
            _overflow--;
            return;
        }
        if (_depth == 0)
        {
            return;
        }
        _depth--;
        // Example: an outer scope open 10 ms whose child took 4 ms is charged 6 ms. When the child
        // closes, its full 4 ms is added to the parent's child total.
        long span = now - _openStart[_depth];
        _exclusive[_openScope[_depth]] += (span - _openChildTicks[_depth]) * _millisecondsPerTick;
        if (_depth > 0)
        {
            _openChildTicks[_depth - 1] += span;
        }
    }

    // The attribution is the largest single scope inside the frame, measured against that frame.
    internal string CloseFrame(int frame, double frameMilliseconds)
    {
        // Stays -1 when no scope had positive time this frame.
        int largest = -1;
        double largestMilliseconds = 0;
        for (int scope = 0; scope < Names.Length; scope++)
        {
            double value = _exclusive[scope];
            // Every frame's times go into the window before the hitch test, so ordinary frames
            // still count toward the cost summary.
            _windowExclusive[scope] += value;
            if (value > largestMilliseconds)
            {
                largestMilliseconds = value;
                largest = scope;
            }
        }

        _windowMilliseconds += frameMilliseconds;
        _windowFrames++;
        // Clearing depth and overflow discards any scope still open when the frame closes.
        ResetFrame();

        if (frameMilliseconds <= HitchMilliseconds)
        {
            return null;
        }

        string head = "frame=" + frame.ToString(CultureInfo.InvariantCulture) +
            " ms=" + frameMilliseconds.ToString("0.0", CultureInfo.InvariantCulture);
        string slice = largestMilliseconds.ToString("0.0", CultureInfo.InvariantCulture);
        // Example: a 150 ms frame whose largest scope took 80 ms is attributed to that scope (80 ≥
        // 75). At 60 ms the frame is reported unattributed, with that scope named as the largest.
        return largest >= 0 && largestMilliseconds >= AttributionShare * frameMilliseconds
            ? head + " scope=" + Names[largest] + " scopeMs=" + slice
            : head + " scope=unattributed largest=" + (largest < 0 ? "none" : Names[largest]) + " " + slice + "ms";
    }

    /// <summary>
    /// Averages each scope's window total per frame, reports UAT lines per second of window time,
    /// then clears the window; the builder is reused across calls. Example: 600 frames in 10.2 s
    /// with Soldier.Brain totalling 300 ms prints Brain=0.500.
    /// </summary>
    internal string FlushCost(bool uatMuted, bool helmetShadowsOff)
    {
        CultureInfo culture = CultureInfo.InvariantCulture;
        int frames = _windowFrames;
        // With no frames, every average comes out zero instead of dividing by zero.
        double inverse = frames > 0 ? 1.0 / frames : 0;
        double seconds = _windowMilliseconds / 1000.0;
        double ownedMilliseconds = 0;
        for (int i = 0; i < Names.Length; i++)
        {
            // The sum of per-frame scope averages, i.e. the average traced time per frame.
            ownedMilliseconds += _windowExclusive[i] * inverse;
        }

        StringBuilder line = _costLine.Clear();
        line.Append("window=").Append(seconds.ToString("0.00", culture)).Append('s')
            .Append(" frames=").Append(frames.ToString(culture))
            .Append(" frameMs=").Append((_windowMilliseconds * inverse).ToString("0.00", culture))
            .Append(" soldiers=").Append(_soldiers.ToString(culture))
            .Append(" ownedMs=").Append(ownedMilliseconds.ToString("0.000", culture)).Append(" |");
        for (int scope = 0; scope < Names.Length; scope++)
        {
            line.Append(' ').Append(Names[scope]).Append('=')
                .Append((_windowExclusive[scope] * inverse).ToString("0.000", culture));
        }
        line.Append(" | physicsQueries/f=").Append((_physicsQueries * inverse).ToString("0.00", culture))
            .Append(" uatLines/s=").Append((seconds > 0 ? _uatLines / seconds : 0).ToString("0.0", culture))
            .Append(" uatMuted=").Append(uatMuted ? "on" : "off")
            .Append(" animLayers=").Append(_animatorLayers.ToString(culture))
            .Append(" shadowLights=").Append(_shadowLights.ToString(culture))
            .Append(" agents=").Append(_agents.ToString(culture))
            .Append(" skinnedPerSoldier=").Append((_soldiers > 0 ? (double)_skinnedRenderers / _soldiers : 0).ToString("0.00", culture))
            .Append(" helmetShadows=").Append(helmetShadowsOff ? "off" : "on");
        ResetWindow();
        return line.ToString();
    }

    /// <summary>
    /// Clears both frame and window state; census and query counters belong to the window.
    /// </summary>
    internal void Reset()
    {
        ResetFrame();
        ResetWindow();
    }

    private void ResetFrame()
    {
        for (int scope = 0; scope < Names.Length; scope++)
        {
            _exclusive[scope] = 0;
        }
        _depth = 0;
        _overflow = 0;
    }

    private void ResetWindow()
    {
        for (int scope = 0; scope < Names.Length; scope++)
        {
            _windowExclusive[scope] = 0;
        }
        _windowMilliseconds = 0;
        _windowFrames = 0;
        _physicsQueries = 0;
        _uatLines = 0;
        _soldiers = _animatorLayers = _shadowLights = _agents = _skinnedRenderers = 0;
    }
}

// Bounded UAT handoff. A full buffer evicts its oldest line into one drop count
// that the next flush reports first.
internal sealed class BlacksiteUatSink
{
    /// <summary>
    /// One buffered log line, formatted only when dequeued.
    /// </summary>
    private struct Entry
    {
        internal string Area;
        internal float Time;
        internal string Message;
    }

    private readonly Entry[] _ring;
    /// <summary>
    /// Index of the oldest entry; live entries run from here for _count slots, wrapping at the end.
    /// </summary>
    private int _head;
    private int _count;
    /// <summary>
    /// Lines lost to overwriting since the last drop report.
    /// </summary>
    private int _dropped;

    internal BlacksiteUatSink(int capacity)
    {
        _ring = new Entry[capacity];
    }

    internal int Count => _count;

    /// <summary>
    /// When the buffer is full, the new line overwrites the oldest slot and the head moves past it,
    /// so the newest lines are kept and the count stays at capacity.
    /// </summary>
    internal void Add(string area, float time, string message)
    {
        if (_count == _ring.Length)
        {
            _ring[_head] = new Entry { Area = area, Time = time, Message = message };
            _head = _head + 1 == _ring.Length ? 0 : _head + 1;
            _dropped++;
            return;
        }
        // The tail index wraps at most once: capacity 1024, head 1000 and count 30 put the new
        // line at 6.
        int tail = _head + _count;
        if (tail >= _ring.Length)
        {
            tail -= _ring.Length;
        }
        _ring[tail] = new Entry { Area = area, Time = time, Message = message };
        _count++;
    }

    /// <summary>
    /// Returns the lines written, the drop report included. The drop line goes first and counts
    /// against maxLines. At least one buffered line is then written even if the budget is already
    /// spent, and writing stops at maxLines writes or budgetTicks of clock time. Example: maxLines
    /// 16 with a pending drop count writes the drop line and at most 15 entries.
    /// </summary>
    internal int Flush(Action<string> write, Func<long> clock, long budgetTicks, int maxLines, float now)
    {
        if (_count == 0 && _dropped == 0)
        {
            return 0;
        }
        long start = clock();
        int writes = WriteDropped(write, now);
        int emitted = 0;
        while (_count > 0)
        {
            if (emitted > 0 && BudgetSpent(writes, maxLines, start, clock, budgetTicks))
            {
                break;
            }
            write(Dequeue());
            writes++;
            emitted++;
        }
        return writes;
    }

    // Final flush: a pending drop count must neither vanish unreported
    // nor wait for a buffer that is never written again.
    internal void FlushAll(Action<string> write, float now)
    {
        // No budget here: the drop report and every buffered line are written.
        WriteDropped(write, now);
        while (_count > 0)
        {
            write(Dequeue());
        }
    }

    private static bool BudgetSpent(int writes, int maxLines, long start, Func<long> clock, long budgetTicks) =>
        writes >= maxLines || clock() - start >= budgetTicks;

    private int WriteDropped(Action<string> write, float now)
    {
        if (_dropped == 0)
        {
            return 0;
        }

        // The drop report is stamped with the flush time, since the lost lines no longer exist.
        string line = Format("Sink", now, "dropped=" + _dropped);
        _dropped = 0;
        write(line);
        return 1;
    }

    private string Dequeue()
    {
        Entry entry = _ring[_head];
        // Clearing the slot releases its strings once dequeued.
        _ring[_head] = default;
        _head = _head + 1 == _ring.Length ? 0 : _head + 1;
        _count--;
        return Format(entry.Area, entry.Time, entry.Message);
    }

    internal static string Format(string area, float time, string message) =>
        string.Format("[MoonContracts.Blacksite][UAT][{0}] t={1:0.00} {2}", area, time, message);
}

/// <summary>
/// Returned by BlacksiteHitchTracer.Scope for a using block; a default handle has both flags false
/// and disposes as a no-op.
/// </summary>
internal readonly struct BlacksiteHitchScopeHandle : IDisposable
{
    private readonly BlacksiteHitchScope _scope;
    private readonly bool _marked;
    private readonly bool _traced;
    internal BlacksiteHitchScopeHandle(BlacksiteHitchScope scope, bool marked, bool traced)
    {
        (_scope, _marked, _traced) = (scope, marked, traced);
    }

    /// <summary>
    /// Closes the ledger scope first, then the marker. The traced flag is false when the tracer was
    /// inactive at Scope time, so no Exit is sent for a scope that was never entered.
    /// </summary>
    public void Dispose()
    {
        if (_traced)
        {
            BlacksiteHitchTracer.Exit();
        }
        if (_marked)
        {
            BlacksiteHitchTracer.EndMarker(_scope);
        }
    }
}
