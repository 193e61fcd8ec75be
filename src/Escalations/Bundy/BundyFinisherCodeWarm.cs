/*
 * Warms the timed finisher's code across frames from a coroutine. Begin starts Run on the plugin's
 * coroutine host. Each frame, Run calls RunUnit until a time budget runs out, and RunUnit moves
 * through fixed stages. In the Compile stage, types are taken from a breadth-first queue; each
 * type's methods are turned into native code, then its nested types are queued. All progress is
 * kept in static fields, so each slice picks up where the last one stopped. Exceptions add to
 * _failed instead of stopping the warm, and a summary is logged when the last stage finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace TelviVia.Escalations.Bundy;

/// <summary>
/// Spreads the first-use cost of the timed finisher's code over frames: each frame runs one
/// bounded slice that resolves the gib lookup, prepares the declared methods and constructors of
/// the finisher types and their nested types, then warms the registry generics and the stop
/// reason parse.
/// </summary>
internal static class BundyFinisherCodeWarm
{
    private const double SliceMilliseconds = 1.5;
    /// <summary>
    /// Turns the 1.5 ms budget into Stopwatch ticks; at a frequency of 10,000,000 ticks per second
    /// this gives 1.5 × 10,000,000 / 1000 = 15,000 ticks.
    /// </summary>
    private static readonly long SliceTicks = (long)(SliceMilliseconds * Stopwatch.Frequency / 1000d);

    /// <summary>
    /// DeclaredOnly leaves out inherited members, so a base method is compiled only when its
    /// declaring type is queued too.
    /// </summary>
    private const BindingFlags DeclaredMethods = BindingFlags.Public | BindingFlags.NonPublic
        | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
    /// <summary>
    /// Static is not included, so only instance constructors are compiled and type initializers are
    /// left alone.
    /// </summary>
    private const BindingFlags InstanceConstructors = BindingFlags.Public | BindingFlags.NonPublic
        | BindingFlags.Instance | BindingFlags.DeclaredOnly;

    /// <summary>
    /// Stages only move forward, and Done is final: after it, Begin does nothing.
    /// </summary>
    private enum Stage : byte { GibLookup, Compile, RegistryGenerics, StopReason, Done }

    private static Stage _stage;
    private static bool _running;

    /// <summary>
    /// Stays null until the first Compile unit builds the queue.
    /// </summary>
    private static Queue<Type>? _types;
    private static HashSet<Type>? _queued;
    private static MethodBase[] _methods = Array.Empty<MethodBase>();
    private static int _methodIndex;
    /// <summary>
    /// The type whose methods are now being compiled; its nested types are queued only after its
    /// last method.
    /// </summary>
    private static Type? _expanding;

    private static int _compiled;
    private static int _typeCount;
    private static int _failed;
    private static int _frames;
    private static long _ticks;

    /// <summary>Starts the warm on the plugin's coroutine host, once.</summary>
    internal static void Begin()
    {
        // _running stops a second coroutine from starting while one is active.
        if (_running || _stage == Stage.Done) return;
        MonoBehaviour? host = Plugin.CoroutineHost;
        // Returns without setting _running, so a later call can still start the warm once a host
        // is active.
        if (host == null || !host.isActiveAndEnabled) return;
        _running = true;
        try { host.StartCoroutine(Run()); }
        catch (Exception error)
        {
            // Clears the flag so that a failed start can be tried again.
            _running = false;
            TelviVia.Bootstrap.BundyPlugin.Log?.LogWarning(
                "[Bundy] Finisher code warm could not start: " + error.GetType().Name + ": " + error.Message);
        }
    }

    private static IEnumerator Run()
    {
        while (_stage != Stage.Done)
        {
            // Yields first, so the first slice runs on the next frame and not inside the call to
            // Begin.
            yield return null;
            long start = Stopwatch.GetTimestamp();
            long stop = start + SliceTicks;
            // The clock is checked only between units, so each frame runs at least one unit and
            // the last unit may go past the budget.
            do RunUnit();
            while (_stage != Stage.Done && Stopwatch.GetTimestamp() < stop);
            // Adds up only the time spent in slices, not the frames in between.
            _ticks += Stopwatch.GetTimestamp() - start;
            _frames++;
        }
        _running = false;

        if (TelviVia.Bootstrap.BundyPlugin.Log != null)
        {
            string msSpent = (_ticks * 1000d / Stopwatch.Frequency).ToString("0.00", CultureInfo.InvariantCulture);
            TelviVia.Bootstrap.BundyPlugin.Log.LogInfo(
                $"[Bundy] [BundyFinisherPlaytest] gib code warm: compiled {_compiled} method(s) of {_typeCount} " +
                $"type(s), {_failed} failed, {msSpent} ms over {_frames} frame(s).");
        }
    }

    private static void RunUnit()
    {
        // The Compile stage needs many units, while each other stage finishes in a single unit.
        switch (_stage)
        {
            case Stage.GibLookup:
                Warm(BundyBloodFXBridge.PrepareFinisherGib); _stage = Stage.Compile; return;
            case Stage.Compile:
                if (!CompileNext()) _stage = Stage.RegistryGenerics;
                return;
            case Stage.RegistryGenerics:
                Warm(BundyFinisherCollisionSuppressor.WarmRegistryGenerics); _stage = Stage.StopReason; return;
            default:
                Warm(ParseStopReason); _stage = Stage.Done; return;
        }
    }

    /// <summary>
    /// Failures are counted and the caller still moves to the next stage.
    /// </summary>
    private static void Warm(Action warm)
    {
        try { warm(); }
        catch (Exception) { _failed++; }
    }

    /// <summary>Parses "Requested" on the resolved stop reason type, when there is one.</summary>
    private static void ParseStopReason()
    {
        Type? stopReason = BundyVictimInteractionsBridge.ResolvedStopReasonType;
        // The parsed value is not used; the call only exercises the parse path. If "Requested" is
        // not a member, the throw counts as a failure.
        if (stopReason != null) Enum.Parse(stopReason, "Requested");
    }

    /// <summary>
    /// Example: for a dequeued type with two methods, the next two calls compile them, the call
    /// after that queues its nested types, and the one after that dequeues the next type. Returns
    /// false once the queue is empty.
    /// </summary>
    private static bool CompileNext()
    {
        if (_methodIndex < _methods.Length)
        {
            Compile(_methods[_methodIndex++]);
            return true;
        }
        if (_types == null)
        {
            _types = QueueTypes();
            return true;
        }
        if (_expanding != null)                 // nested types of the last expanded type follow it
        {
            EnqueueNested(_expanding);
            _expanding = null;
            return true;
        }
        if (_types.Count == 0)
        {
            _methods = Array.Empty<MethodBase>();
            _queued = null;
            return false;
        }
        _expanding = _types.Dequeue();
        _methods = MethodsOf(_expanding);
        _methodIndex = 0;
        _typeCount++;
        return true;
    }

    private static void Compile(MethodBase method)
    {
        // Getting the function pointer makes the runtime compile the method to native code now
        // rather than on first call.
        try { _ = method.MethodHandle.GetFunctionPointer(); _compiled++; }
        catch (Exception) { _failed++; }
    }

    private static MethodBase[] MethodsOf(Type type)
    {
        try
        {
            MethodInfo[] methods = type.GetMethods(DeclaredMethods);
            ConstructorInfo[] constructors = type.GetConstructors(InstanceConstructors);
            // Members of the bridge, and of types nested in it at any depth, must also pass
            // CompilesAhead.
            bool constrained = IsBloodFXBridge(type);
            var compilable = new List<MethodBase>(methods.Length + constructors.Length);
            foreach (MethodInfo method in methods)
                if (Compilable(method) && (!constrained || BundyBloodFXBridge.CompilesAhead(method)))
                    compilable.Add(method);
            foreach (ConstructorInfo constructor in constructors)
                if (Compilable(constructor) && (!constrained || BundyBloodFXBridge.CompilesAhead(constructor)))
                    compilable.Add(constructor);
            return compilable.ToArray();
        }
        catch (Exception)
        {
            _failed++;
            return Array.Empty<MethodBase>();
        }
    }

    private static bool IsBloodFXBridge(Type type)
    {
        for (Type? declareType = type; declareType != null; declareType = declareType.DeclaringType)
            if (declareType == typeof(BundyBloodFXBridge)) return true;
        return false;
    }

    private static bool Compilable(MethodBase method)
    {
        // Abstract methods have no body, and open generic methods cannot be compiled without type
        // arguments.
        if (method.IsAbstract || method.ContainsGenericParameters) return false;
        if ((method.Attributes & MethodAttributes.PinvokeImpl) != 0) return false;
        // Only plain IL methods; native, runtime-provided and internal-call methods have nothing to compile.
        return (method.MethodImplementationFlags &
                (MethodImplAttributes.CodeTypeMask | MethodImplAttributes.InternalCall)) == 0;
    }

    /// <summary>
    /// Lists the root types in compile order, and creates a new dedup set that Enqueue depends on.
    /// </summary>
    private static Queue<Type> QueueTypes()
    {
        var types = new Queue<Type>();
        _queued = new HashSet<Type>();
        Enqueue(types, typeof(AI.BundyAIBase));
        Enqueue(types, typeof(AI.BundyAIChainsaw));
        Enqueue(types, typeof(BundyVictimInteractionsBridge));
        Enqueue(types, typeof(BundyFinisherDeathPose));
        Enqueue(types, typeof(BundyFinisherCollisionSuppressor));
        Enqueue(types, typeof(BundyBloodFXBridge));
        Enqueue(types, typeof(BundyFinisherClock));
        Enqueue(types, typeof(BundyFinisherLaunch));
        Enqueue(types, typeof(BundyFinisherGibKind));
        Enqueue(types, typeof(BundyFinisherClearancePolicy));
        Enqueue(types, typeof(BundyFinisherGenerationGate));
        Enqueue(types, typeof(BundyFinisherSnapshot));
        Enqueue(types, typeof(BundyFinisherTimeline));
        Enqueue(types, typeof(BundyFinisherKillTime));
        Enqueue(types, typeof(BundyFinisherKillCueGate));
        Enqueue(types, typeof(BundyFinisherOneShotPlayback));
        Enqueue(types, typeof(BundyFinisherBloodVfx));
        Enqueue(types, typeof(BundyFinisherRoundLifecyclePatches));
        Enqueue(types, typeof(BundyFinisherDeathPosePolicy));
        return types;
    }

    /// <summary>
    /// Must only be called after QueueTypes has set _queued.
    /// </summary>
    private static void Enqueue(Queue<Type> types, Type? type)
    {
        // Interfaces, enums and open generics are skipped, and each type is queued once.
        if (type == null || type.IsInterface || type.IsEnum || type.ContainsGenericParameters ||
            !_queued!.Add(type)) return;
        types.Enqueue(type);
    }

    private static void EnqueueNested(Type type)
    {
        try
        {
            // Returns direct children only; deeper nesting is reached when each child is expanded
            // in turn.
            foreach (Type nested in type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                Enqueue(_types!, nested);
        }
        catch (Exception) { _failed++; }
    }
}
