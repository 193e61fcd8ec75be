/*
 * Drives the hitch ledger and the UAT sink from one persistent Unity object that runs early each
 * frame. EnsureServer renews a heartbeat, must be called at least every other frame to keep the
 * object alive, and creates it when diagnostics are on. Scope, the counters and TryHold record
 * only while it is active. Each Update flushes a budgeted slice of held UAT lines, closes the
 * previous frame, logs any hitch, and logs a soldier census once the cost window is due. A missed
 * heartbeat, disabled diagnostics, Stop or destruction retires it, flushing every held line and
 * resetting the ledger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Profiling;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval;

// Stopwatch ticks feed the exclusive scope stack; the first scopes also get profiler markers.
[DefaultExecutionOrder(-32000)]
internal sealed class BlacksiteHitchTracer : MonoBehaviour
{
    /// <summary>
    /// Static, so scope calls from any object reach the same ledger; it counts Stopwatch ticks.
    /// </summary>
    private static readonly BlacksiteHitchLedger Ledger = new(Stopwatch.Frequency);
    private static readonly BlacksiteUatSink Sink = new(BlacksiteHitchLedger.UatBufferCapacity);
    private static readonly Action<string> WriteUatLine =
        line => ContractsBootstrap.Log?.LogInfo(line);
    private static readonly Func<long> UatClock = Stopwatch.GetTimestamp;
    /// <summary>
    /// The flush budget in Stopwatch ticks: at 10,000,000 ticks per second, 0.5 ms is 5,000 ticks.
    /// </summary>
    private static readonly long UatFlushBudgetTicks =
        (long)(BlacksiteHitchLedger.UatFlushBudgetMilliseconds * Stopwatch.Frequency / 1000.0);

    // Created once, one marker per marker scope.
    private static ProfilerMarker[] CreateMarkers()
    {
        ProfilerMarker[] markers = new ProfilerMarker[BlacksiteHitchLedger.ScopeCount];
        for (int scope = 0; scope < markers.Length; scope++)
        {
            if (BlacksiteHitchLedger.IsMarker((BlacksiteHitchScope)scope))
            {
                markers[scope] = new ProfilerMarker(BlacksiteHitchLedger.Name((BlacksiteHitchScope)scope));
            }
        }
        return markers;
    }

    private static readonly ProfilerMarker[] Markers = CreateMarkers();
    private static BlacksiteHitchTracer _instance;
    // The tracer's own lifetime switch.
    private static bool _active;
    // Renewed by EnsureServer and checked every Update; a missed heartbeat retires the tracer.
    private static int _heartbeatFrame = -1;
    // Reused gather capacity for the cost census.
    private static readonly List<BlacksiteSoldierAI> CensusSoldiers = new();

    /// <summary>
    /// Zero until an instance's first Update, which only starts the clock.
    /// </summary>
    private long _frameStart;

    /// <summary>
    /// When inactive, a non-marker scope gets a default handle and records nothing. A marker scope
    /// still gets a handle, flagged untraced so Dispose sends no Exit.
    /// </summary>
    internal static BlacksiteHitchScopeHandle Scope(BlacksiteHitchScope scope)
    {
        bool marked = BlacksiteHitchLedger.IsMarker(scope);
        if (!_active && !marked)
        {
            return default;
        }
        if (_active)
        {
            Ledger.Enter(scope, Stopwatch.GetTimestamp());
        }
        return new BlacksiteHitchScopeHandle(scope, marked, _active);
    }
    internal static void Exit()
    {
        Ledger.Exit(Stopwatch.GetTimestamp());
    }
    internal static void EndMarker(BlacksiteHitchScope scope)
    {
    }

    internal static void CountPhysicsQuery()
    {
        if (_active)
        {
            Ledger.CountPhysicsQuery();
        }
    }

    internal static void CountUatLine()
    {
        if (_active)
        {
            Ledger.CountUatLine();
        }
    }

    /// <summary>
    /// False tells the caller the line was not held, since nothing would flush it.
    /// </summary>
    internal static bool TryHold(string area, float time, string message)
    {
        if (!_active)
        {
            return false;
        }
        Sink.Add(area, time, message);
        return true;
    }

    /// <summary>
    /// The heartbeat is renewed even when no tracer is created; a later call while an instance
    /// exists creates nothing.
    /// </summary>
    internal static void EnsureServer()
    {
        _heartbeatFrame = Time.frameCount;
        if (_instance != null || !BlacksiteDiagnostics.Enabled)
        {
            return;
        }
        GameObject host = new("BlacksiteHitchTracer");
        DontDestroyOnLoad(host);
        _instance = host.AddComponent<BlacksiteHitchTracer>();
        // Resetting here discards anything recorded before activation.
        Ledger.Reset();
        _active = true;
    }

    /// <summary>
    /// Destroy takes effect later, but Retire clears _instance at once, so the later OnDestroy does
    /// not retire a second time.
    /// </summary>
    internal static void Stop()
    {
        if (_instance != null)
        {
            Destroy(_instance.gameObject);
        }
        Retire();
    }

    private static void Retire()
    {
        // The finally still deactivates and clears the tracer if a log write throws.
        try
        {
            Sink.FlushAll(WriteUatLine, Time.time);
        }
        finally
        {
            _instance = null;
            _active = false;
            Ledger.Reset();
        }
    }

    private void Update()
    {
        // Example: a heartbeat at frame 500 keeps the tracer through frame 501 and retires it at
        // 502.
        if (!BlacksiteDiagnostics.Enabled || !BlacksiteHitchLedger.StillInRound(_heartbeatFrame, Time.frameCount))
        {
            Destroy(gameObject);
            Retire();
            return;
        }

        // First, before this frame's own timestamp, so the flush is charged to the frame it runs in.
        using (BlacksiteHitchTracer.Scope(BlacksiteHitchScope.UatSink))
        {
            Sink.Flush(WriteUatLine, UatClock, UatFlushBudgetTicks,
                BlacksiteHitchLedger.UatFlushMaxLines, Time.time);
        }

        long now = Stopwatch.GetTimestamp();
        if (_frameStart != 0)
        {
            // Update-to-Update is the frame's own clock.
            double frame = (now - _frameStart) * 1000.0 / Stopwatch.Frequency;
            string warning = Ledger.CloseFrame(Time.frameCount - 1, frame);
            if (warning != null)
            {
                BlacksiteDiagnostics.LogNow("Hitch", warning);
            }
            if (Ledger.CostWindowDue)
            {
                FlushCost();
            }
        }
        else
        {
            // The first Update discards whatever scopes ran before a frame start existed.
            Ledger.Reset();
        }
        _frameStart = now;
    }

    private static void FlushCost()
    {
        // One soldier gather per cost window, outside every soldier scope.
        MoonEscalationState.CollectActiveBlacksiteSoldiers(CensusSoldiers);
        for (int i = 0; i < CensusSoldiers.Count; i++)
        {
            // Each soldier adds its own census figures; clearing the list afterwards keeps no
            // references between windows.
            CensusSoldiers[i].AddToCostCensus(Ledger);
        }
        CensusSoldiers.Clear();

        // Helmet shadows are reported off only when the setting exists and is false.
        BlacksiteDiagnostics.LogNow("Cost",
            Ledger.FlushCost(BlacksiteDiagnostics.OutputMuted,
                ContractsBootstrap.BlacksiteHelmetLightShadows != null && !ContractsBootstrap.BlacksiteHelmetLightShadows.Value));
    }

    // Backstop for any object-level retirement that does not route through Stop.
    private void OnDestroy()
    {
        // Only the current instance retires; a stale object destroyed after retirement leaves a
        // newer tracer alone.
        if (_instance == this)
        {
            Retire();
        }
    }
}
