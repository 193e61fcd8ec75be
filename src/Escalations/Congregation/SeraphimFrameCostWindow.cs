/*
 * Accumulates per-frame timing and event counts for the Seraphim over windows of about 10 seconds,
 * then formats them into one report line. Each frame calls BeginFrame first; the Add methods and
 * IsDue do nothing unless it armed sampling. BuildReport turns tick totals into per-frame
 * millisecond averages and restarts the window at the last sampled time. Turning timing off
 * discards the partial window.
 */
namespace TelviVia.Escalations.Congregation;

using System;
using System.Globalization;

/// <summary>Rolling, allocation-free cost counters for the Seraphim's per-frame work.</summary>
internal sealed class SeraphimFrameCostWindow
{
    /// <summary>
    /// Guarded to at least 1, so the tick-to-millisecond conversion never divides by zero.
    /// </summary>
    private readonly double _ticksPerSecond;
    private bool _sampling;
    private bool _started;
    private double _windowStart;
    private double _lastFrameTime;

    private int _frames;
    private long _totalTicks;
    private long _maxTicks;
    private long _baseTicks;
    private long _visualTicks;
    private long _serverTicks;
    private long _lateTicks;
    private int _auraUpdates;
    private long _auraSegments;
    private int _auraCulledFrames;
    private int _agentToggles;

    internal SeraphimFrameCostWindow(long ticksPerSecond)
        => _ticksPerSecond = ticksPerSecond > 0L ? ticksPerSecond : 1L;

    internal bool Sampling => _sampling;

    /// <summary>Arms a frame only when timing is enabled; disabling clears any pending window.</summary>
    internal bool BeginFrame(bool timingEnabled)
    {
        // Discard also clears _started, so the next window starts fresh at its first IsDue call.
        if (!timingEnabled && _sampling) Discard();
        _sampling = timingEnabled;
        return timingEnabled;
    }

    /// <summary>
    /// Measured between the window start and the last IsDue time, not the wall clock.
    /// </summary>
    internal double ElapsedSeconds => _started ? (_lastFrameTime - _windowStart) : 0d;

    internal void AddFrame(long totalTicks, long baseTicks, long visualTicks, long serverTicks)
    {
        if (!_sampling) return;
        _frames++;
        _totalTicks += totalTicks;
        if (totalTicks > _maxTicks) _maxTicks = totalTicks;
        _baseTicks += baseTicks;
        _visualTicks += visualTicks;
        _serverTicks += serverTicks;
    }

    internal void AddLateUpdate(long ticks) { if (_sampling) _lateTicks += ticks; }

    internal void AddAuraUpdate(int segments)
    {
        if (!_sampling) return;
        _auraUpdates++;
        _auraSegments += segments;
    }

    internal void AddAuraCulledFrame() { if (_sampling) _auraCulledFrames++; }

    internal void AddAgentToggle() { if (_sampling) _agentToggles++; }

    /// <summary>Records the current time sample and reports whether a full window has elapsed.</summary>
    internal bool IsDue(double nowSeconds)
    {
        if (!_sampling) return false;
        if (!_started)
        {
            _started = true;
            _windowStart = nowSeconds;
        }
        _lastFrameTime = nowSeconds;
        return nowSeconds - _windowStart >= SeraphimFrameBudget.SamplerWindowSeconds;
    }

    internal bool IsFinalFlushDue(bool timingEnabled)
        => timingEnabled && ElapsedSeconds >= SeraphimFrameBudget.FinalFlushMinimumSeconds;

    internal string BuildReport(string role, int lights, int enabledLights, int shadowedLights)
    {
        // Using at least 1 keeps the averages of an empty window at 0 instead of dividing by zero.
        double frames = Math.Max(1, _frames);
        string text = string.Format(
            CultureInfo.InvariantCulture,
            "[MoonContracts.Timing] Seraphim frame cost {0:0.0}s {1}f role={2} update avg {3:0.000}ms max {4:0.000}ms (base {5:0.000} visuals {6:0.000} server {7:0.000} late {8:0.000}) lights {9} enabled {10} shadowed {11} aura updates {12} segments {13} culledFrames {14} agentToggles {15}",
            ElapsedSeconds, _frames, role, ToMilliseconds(_totalTicks) / frames, ToMilliseconds(_maxTicks),
            ToMilliseconds(_baseTicks) / frames, ToMilliseconds(_visualTicks) / frames, ToMilliseconds(_serverTicks) / frames,
            ToMilliseconds(_lateTicks) / frames, lights, enabledLights, shadowedLights,
            _auraUpdates, _auraSegments, _auraCulledFrames, _agentToggles);
        // The window restarts at the last sampled time, so the next window carries on with no gap.
        Reset(_lastFrameTime);
        return text;
    }

    internal void Reset(double nowSeconds)
    {
        ClearCounters();
        _started = true;
        _windowStart = nowSeconds;
        _lastFrameTime = nowSeconds;
    }

    private void Discard()
    {
        ClearCounters();
        _started = false;
    }

    private void ClearCounters()
    {
        _frames = 0;
        _totalTicks = 0;
        _maxTicks = 0;
        _baseTicks = 0;
        _visualTicks = 0;
        _serverTicks = 0;
        _lateTicks = 0;
        _auraUpdates = 0;
        _auraSegments = 0;
        _auraCulledFrames = 0;
        _agentToggles = 0;
    }

    /// <summary>
    /// For example, 10,000 ticks at 10,000,000 ticks per second is 1 ms.
    /// </summary>
    private double ToMilliseconds(long ticks) => ticks * 1000d / _ticksPerSecond;
}
