/*
 * Holds the data types used while Blackout Audit sets up runtime breakers and powered fixtures: a
 * mount pose, a hazard paired with its saved spawn curve, fixture and light-state records, counts
 * of powered lights, the state of a stepped fallback init, and a timing recorder.
 * BlackoutInitTiming treats each frame's work as one slice. Each call is bracketed by OpenCall and
 * CloseCall, Step adds phase durations and notes slow steps, and End returns one summary line.
 * BlackoutFallbackInit carries state between its steps; Next names the step to run, and the
 * planner enumerator's outcome is stored through CompletePlan.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations._Shared;
using TelviVia.Facility.Interior.Placement;

namespace TelviVia.Contracts.BlackoutAudit;

/// <summary>Mount pose of a runtime breaker box: position, rotation, facing, height, wall inset and its source.</summary>
internal readonly struct BlackoutBreakerRuntimeMountPose
{
    internal readonly Vector3 Position;
    internal readonly Quaternion Rotation;
    internal readonly Vector3 Forward;
    internal readonly float MountHeight;
    internal readonly float WallInset;
    internal readonly string Source;

    internal BlackoutBreakerRuntimeMountPose(Vector3 position, Quaternion rotation, Vector3 forward,
        float mountHeight, float wallInset, string source)
    {
        Position = position;
        Rotation = rotation;
        Forward = forward;
        MountHeight = mountHeight;
        WallInset = wallInset;
        // A null or blank source is stored as "unknown", so logs never show an empty source.
        Source = string.IsNullOrWhiteSpace(source) ? "unknown" : source;
    }
}

/// <summary>A map hazard paired with its original spawn curve.</summary>
internal sealed class BlackoutBreakerSpawnCurveOverride
{
    internal IndoorMapHazard Hazard;
    internal AnimationCurve OriginalCurve;
}

/// <summary>
/// Times one init that is spread over several frames. Call Begin, then for each work call
/// OpenCall(frame), one or more Step calls, and CloseCall, and finally End. All calls made in the
/// same frame form one slice.
/// </summary>
internal sealed class BlackoutInitTiming
{
    // Work allowed in one frame slice.
    internal const double SliceBudgetMilliseconds = 3d;

    // Only steps this long are named in the summary.
    internal const double SlowMilliseconds = 4d;

    private const int MaxNamedSlowSteps = 8;

    /// <summary>
    /// PhaseNames, SubStepNames and _phaseMilliseconds are all indexed by the Phase value cast to
    /// int. They must keep the enum order and its seven entries.
    /// </summary>
    private static readonly string[] PhaseNames =
    {
        "fixtures", "discover", "plannerPrepare", "planner", "mountSpawn", "graphAssign", "power",
    };

    // Timing scope names, one per phase.
    private static readonly string[] SubStepNames =
    {
        "BlackoutAudit.Init.Fixtures", "BlackoutAudit.Init.Discover", "BlackoutAudit.Init.PlannerPrepare",
        "BlackoutAudit.Init.Planner", "BlackoutAudit.Init.MountSpawn", "BlackoutAudit.Init.GraphAssign",
        "BlackoutAudit.Init.Power",
    };

    internal enum Phase
    {
        Fixtures, Discover, PlannerPrepare, Planner, MountSpawn, GraphAssign, Power
    }

    internal readonly struct Mark
    {
        internal readonly long Ticks;
        /// <summary>
        /// The gen-0 collection count when the mark was taken. Comparing two marks shows whether a
        /// collection happened between them.
        /// </summary>
        internal readonly int Collections;

        internal Mark(long ticks, int collections)
        {
            Ticks = ticks;
            Collections = collections;
        }
    }

    private readonly double[] _phaseMilliseconds = new double[7];
    // Names of the slow steps for the summary.
    private readonly System.Text.StringBuilder _slowStepNames = new System.Text.StringBuilder(192);
    /// <summary>
    /// Starts at int.MinValue so that the first OpenCall always begins a new slice.
    /// </summary>
    private int _sliceFrame = int.MinValue;

    private bool _active;
    private int _firstFrame;
    private int _lastSliceFrame;
    private int _slices;
    private int _gcSlices;
    private double _totalMilliseconds;
    private double _worstNonGcMilliseconds;
    private int _slowSteps;
    private bool _slowStepOutsideCollection;
    private int _planAttempts;
    private int _fallbackSpawns;
    private double _sliceMilliseconds;
    private bool _sliceCollected;
    private bool _sliceHasWork;
    // An open call's elapsed time counts toward the current slice.
    private bool _callOpen;
    private Mark _callStart;

    internal static Mark Now()
    {
        return new Mark(Stopwatch.GetTimestamp(), GC.CollectionCount(0));
    }

    internal bool SliceHasWork
    {
        get
        {
            return _sliceHasWork;
        }
    }

    // False once the current slice has spent its budget.
    internal bool HasSliceBudget
    {
        get
        {
            return SliceMilliseconds < SliceBudgetMilliseconds;
        }
    }

    private double SliceMilliseconds
    {
        get
        {
            // Adds the time of a call still open, so a budget check made mid-call sees what has
            // been spent so far.
            return _sliceMilliseconds + (_callOpen ? TelviVia.Contracts._Shared.ContractRuntimeFrameBudget.ElapsedMilliseconds(_callStart.Ticks) : 0d);
        }
    }

    internal void Begin(int frame)
    {
        System.Array.Clear(_phaseMilliseconds, 0, _phaseMilliseconds.Length);
        _slowStepNames.Clear();
        _active = true;
        _firstFrame = frame;
        _lastSliceFrame = frame;
        _slices = 0;
        _gcSlices = 0;

        _totalMilliseconds = 0d;
        _worstNonGcMilliseconds = 0d;
        _slowSteps = 0;
        _slowStepOutsideCollection = false;
        _planAttempts = 0;
        _fallbackSpawns = 0;
    }

    /// <summary>
    /// The first call in a new frame folds the previous frame's slice into the totals and then
    /// starts an empty slice.
    /// </summary>
    internal void OpenCall(int frame)
    {
        if (frame != _sliceFrame)
        {
            CloseSlice();
            _sliceFrame = frame;
            _sliceMilliseconds = 0d;
            _sliceCollected = false;
            _sliceHasWork = false;
        }

        _callStart = Now();
        _callOpen = true;
    }

    internal void CloseCall()
    {
        if (!_callOpen)
        {
            return;
        }

        _callOpen = false;
        _sliceMilliseconds += TelviVia.Contracts._Shared.ContractRuntimeFrameBudget.ElapsedMilliseconds(_callStart.Ticks);
        // A gen-0 collection during any call marks the whole slice as collected, which keeps it
        // out of the worst non-GC figure.
        if (GC.CollectionCount(0) != _callStart.Collections)
        {
            _sliceCollected = true;
        }
    }

    // The returned mark can start the next phase.
    internal Mark Step(Phase phase, string name, int attempt, Mark start)
    {
        // Elapsed time runs from start to now, and the returned end mark can start the next phase,
        // so back-to-back phases are timed without gaps.
        double elapsed = ContractRuntimeFrameBudget.ElapsedMilliseconds(start.Ticks);
        Mark end = Now();
        _sliceHasWork = true;
        // The timing scope is recorded even when no timing is active; only the totals and the
        // slow-step notes need Begin.
        MoonContractTimingScope.Record(SubStepNames[(int)phase], start.Ticks);
        if (_active)
        {
            _phaseMilliseconds[(int)phase] += elapsed;
            if (elapsed > SlowMilliseconds)
            {
                NoteSlowStep(name, attempt, elapsed, end.Collections != start.Collections);
            }
        }

        return end;
    }

    internal void NotePlanAttempt()
    {
        _planAttempts++;
    }

    internal void NoteFallbackSpawns(int count)
    {
        _fallbackSpawns += count;
    }

    /// <summary>
    /// Ends the timing and returns the summary line, or null when it already ended or the init was not slow.
    /// </summary>
    internal string End(string outcome, string role)
    {
        if (!_active)
        {
            return null;
        }

        CloseSlice();
        _active = false;
        // A summary is produced only when a non-GC slice went over 4 ms, or a slow step ran
        // without a collection. Example: a worst slice of 3.5 ms with only (gc) slow steps returns
        // null.
        if (_worstNonGcMilliseconds <= SlowMilliseconds && !_slowStepOutsideCollection)
        {
            return null;
        }

        System.Text.StringBuilder text = new System.Text.StringBuilder(512);
        text.Append("[MoonContracts.Timing] Blackout Audit init ").Append(outcome).Append(" role=").Append(role)
            .Append(": ").Append(_slices).Append(" slice(s) over ").Append(_lastSliceFrame - _firstFrame + 1)
            .Append(" frame(s), total=").Append(_totalMilliseconds.ToString("0.00")).Append("ms, worstNonGcSlice=")
            .Append(_worstNonGcMilliseconds.ToString("0.00")).Append("ms (budget ")
            .Append(SliceBudgetMilliseconds.ToString("0.0")).Append("ms), gcSlices=").Append(_gcSlices)
            .Append(';');
        for (int j = 0; j < PhaseNames.Length; j++)
        {
            text.Append(' ').Append(PhaseNames[j]).Append('=')
                .Append(_phaseMilliseconds[j].ToString("0.00")).Append("ms");
        }

        text.Append("; planAttempts=").Append(_planAttempts).Append(" fallbackSpawned=").Append(_fallbackSpawns)
            .Append("; steps>").Append(SlowMilliseconds.ToString("0")).Append("ms=");
        if (_slowSteps == 0)
        {
            text.Append("none");
        }
        else
        {
            text.Append(_slowStepNames);
            if (_slowSteps > MaxNamedSlowSteps)
            {
                text.Append(" (+").Append(_slowSteps - MaxNamedSlowSteps).Append(" more)");
            }
        }

        return text.Append('.').ToString();
    }

    /// <summary>
    /// A slice with no Step call is ignored, so frames that did no recorded work add no slices.
    /// </summary>
    private void CloseSlice()
    {
        if (!_active || !_sliceHasWork)
        {
            return;
        }

        double total = SliceMilliseconds;
        // A call still open is checked against the live collection count.
        bool collected = _sliceCollected || (_callOpen && GC.CollectionCount(0) != _callStart.Collections);
        _slices++;
        _totalMilliseconds += total;
        _lastSliceFrame = _sliceFrame;
        if (collected)
        {
            _gcSlices++;
        }

        if (!collected && total > _worstNonGcMilliseconds)
        {
            _worstNonGcMilliseconds = total;
        }
    }

    // Names at most MaxNamedSlowSteps slow steps; the rest are only counted.
    private void NoteSlowStep(string name, int attempt, double milliseconds, bool collected)
    {
        _slowSteps++;
        if (!collected)
        {
            _slowStepOutsideCollection = true;
        }

        // Steps past the eighth are counted but not named; End appends "(+N more)" for them.
        if (_slowSteps > MaxNamedSlowSteps)
        {
            return;
        }

        if (_slowStepNames.Length > 0)
        {
            _slowStepNames.Append(", ");
        }

        _slowStepNames.Append(name);
        // A negative attempt means the step has no attempt number; attempt 0 is shown as #1.
        if (attempt >= 0)
        {
            _slowStepNames.Append('#').Append(attempt + 1);
        }

        _slowStepNames.Append('=').Append(milliseconds.ToString("0.00")).Append("ms");
        if (collected)
        {
            _slowStepNames.Append("(gc)");
        }
    }
}

/// <summary>Snapshot of a light's enabled state, intensity and range.</summary>
internal readonly struct BlackoutNightVisionState
{
    internal readonly bool Enabled;
    internal readonly float Intensity;
    internal readonly float Range;

    /// <summary>
    /// A null light is recorded as disabled, with zero intensity and zero range.
    /// </summary>
    internal BlackoutNightVisionState(Light light)
    {
        Enabled = light != null && light.enabled;
        Intensity = light != null ? light.intensity : 0f;
        Range = light != null ? light.range : 0f;
    }
}

/// <summary>One discovered powered fixture with its optional Animator, lights and zone.</summary>
internal sealed class BlackoutPoweredFixture
{
    internal GameObject Root;
    internal Animator Animator;
    internal Vector3 Position;
    internal readonly List<Light> Lights = new List<Light>();

    /// <summary>
    /// -1 means the fixture is not yet assigned to any breaker zone.
    /// </summary>
    internal int ZoneIndex = -1;
}

/// <summary>
/// State of one stepped fallback initialization that places and spawns additional runtime breaker boxes.
/// </summary>
internal sealed class BlackoutFallbackInit
{
    internal enum Step
    {
        Prefab, Markers, Setup, Plan, Mount, Spawn, Commit
    }

    internal readonly List<BreakerBox> Breakers;

    internal readonly int TargetCount;

    internal readonly int VanillaBreakerCount;

    internal Step Next = Step.Prefab;

    internal GameObject Prefab;

    internal BreakerBox MountTemplate;

    internal HashSet<DunGen.Tile> ExcludedTiles;

    internal int Attempts;

    internal int Attempt;

    internal int Spawned;

    internal IEnumerator Planner;

    internal bool PlanOk;

    internal InteriorPlacementPlan Plan;

    internal int PlannerUnit;

    internal BlackoutInitTiming.Mark PlannerUnitStart;

    internal BlackoutBreakerRuntimeMountPose MountPose;

    /// <summary>
    /// VanillaBreakerCount records the list's size at construction, so breakers added to the same
    /// list later count as spawned by this init.
    /// </summary>
    internal BlackoutFallbackInit(List<BreakerBox> breakers, int targetCount)
    {
        Breakers = breakers;
        TargetCount = targetCount;
        VanillaBreakerCount = breakers.Count;
    }

    /// <summary>
    /// True once this init has added breakers or holds placement reservations.
    /// </summary>
    internal bool OwnsWorldObjects { get { return Breakers.Count > VanillaBreakerCount || ReservationKeys.Count > 0; } }

    // Starts a new planner run and clears the previous result.
    internal void BeginPlan(IEnumerator planner)
    {
        Planner = planner;
        PlanOk = false;
        Plan = null;
        PlannerUnit = 0;
    }

    internal void CompletePlan(bool ok, InteriorPlacementPlan plan)
    {
        PlanOk = ok;
        Plan = plan;
    }

    // Placement reservations held by this init.
    internal readonly List<string> ReservationKeys = new List<string>(3);
}

/// <summary>
/// Counts of powered lights, their animators and the distinct prefabs seen.
/// </summary>
internal sealed class BlackoutFlowStats
{
    internal int PoweredLightPrefabs;
    internal int PoweredLightAnimators;

    internal int PoweredLights;

    internal readonly HashSet<GameObject> SeenPrefabs = new HashSet<GameObject>();
}
