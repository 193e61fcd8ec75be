/*
 * Feeds a shared preparation lane with bounded units of warm-up work through two PrewarmWork
 * instances, one limited to the ship-material stages and one covering every stage. The lane asks
 * an instance for its next unit and then runs it: NextPrewarmUnit picks the unit from static
 * progress fields, and RunPrewarmUnit dispatches it and returns the elapsed milliseconds. All
 * progress lives in static fields shared by both instances, so a ship-only advance moves the same
 * cursors a full advance would. ResetRunState rewinds the audio cursors and may drop ship staging,
 * while the controller flag and the compile walk keep their progress for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations._Shared;
using Object = UnityEngine.Object;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>
/// Spreads the one-time preparation cost of the Blacksite mechanisms over
/// small, time-bounded units while a Blacksite round is scheduled.
///
/// The units run in a fixed order: the ship's materials are collected into
/// a shader variant collection and warmed progressively, the soldier's
/// animator controller gets its animation events prepared, the voice clips
/// and the vanilla ship clips are decoded one per unit, and finally every
/// compilable method of the Blacksite types is pre-JITted.
///
/// The compile walk starts with the hot mechanism types (and their nested
/// compiler-generated types), then resolves the module's type table row by
/// row and takes every type of this namespace. Failures to resolve or to
/// compile are counted and the first one is reported; they never abort
/// the walk.
/// </summary>
internal static class BlacksiteRuntimePrewarm
{
    private const string PrewarmNamespace = "TelviVia.Escalations.BlacksiteRetrieval";
    /// <summary>
    /// Metadata tokens carry the table in the top byte and the 1-based row in the low 24 bits, so
    /// OR-ing this with a row number gives a TypeDef token; row 5 becomes 0x02000005.
    /// </summary>
    private const int TypeDefTable = 0x02000000;
    /// <summary>
    /// Largest row index that fits in the 24 row bits (16,777,215); it only caps the module walk,
    /// which normally stops earlier when ResolveType rejects a row past the end.
    /// </summary>
    private const int MaxTypeRows = (1 << 24) - 1;
    /// <summary>
    /// DeclaredOnly keeps inherited members out, so a base method is compiled with its own type and
    /// not again for each subclass.
    /// </summary>
    private const BindingFlags DeclaredMethods = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    /// <summary>
    /// Counts material slots, nulls and duplicates included, and is checked only between renderers,
    /// so one renderer's slots are always finished: renderers with 10 and 10 slots both run in one
    /// unit, giving 20.
    /// </summary>
    private const int MaterialsPerSlice = 16;
    /// <summary>
    /// Next TypeDef row for the module walk; rows start at 1 and this is never rewound, so the walk
    /// runs once per process.
    /// </summary>
    private static int _nextTypeRow = 1;
    /// <summary>
    /// 1.5ms expressed in Stopwatch ticks; with a 10,000,000 Hz timer this is 15,000 ticks. It
    /// bounds when CompileSlice stops taking new steps, not the length of a single step.
    /// </summary>
    private static readonly long CompileSliceTicks = (long)(1.5 * Stopwatch.Frequency / 1000.0);
    /// <summary>
    /// Each instance remembers its own chosen unit, so the full walk and the ship-only spawn path
    /// do not overwrite each other's pending choice.
    /// </summary>
    private static readonly PrewarmWork AllStages = new PrewarmWork(false);
    private static readonly PrewarmWork ShipStage = new PrewarmWork(true);

    // Ship shader staging: the ship prefab's materials are collected into a
    // shader variant collection a few renderers per unit, then warmed
    // progressively one variant per unit.
    private static GameObject _shipPrefab;
    /// <summary>
    /// Filled once per staging from the prefab, inactive children included; CollectShipMaterials
    /// walks it with the cursor kept by ShipStaging.
    /// </summary>
    private static Renderer[] _shipRenderers;
    /// <summary>
    /// Deduplicates shared materials across renderers, so a material used by many renderers adds
    /// one variant.
    /// </summary>
    private static HashSet<Material> _shipMaterials;
    private static ShaderVariantCollection _shipVariants;
    /// <summary>
    /// Descriptions of materials whose shader is missing, is the error shader or is unsupported;
    /// created only when one is found, and reported once collection ends.
    /// </summary>
    private static List<string> _shipUnusable;
    private static int _shipFailures;

    /// <summary>
    /// Owns the ship stage, the renderer cursor and the unit timing, while this class holds the
    /// Unity objects the stages work on.
    /// </summary>
    private static readonly BlacksiteShipMaterialStaging ShipStaging = new BlacksiteShipMaterialStaging();

    private const string ErrorShaderName = "Hidden/InternalErrorShader";

    /// <summary>
    /// Set before the work is attempted and never cleared, so a missing soldier prefab or a failing
    /// preparation is not retried on later units.
    /// </summary>
    private static bool _controllerPrepared;

    // Voice clip staging. The voice clips and the vanilla ship clips are
    // decoded one per unit; clips that are missing or already loaded are
    // skipped.
    private static BlacksiteVoiceEvent[] _voiceEvents;
    /// <summary>
    /// Together with _voiceClip this is a resume cursor into the per-event clip arrays, pointing
    /// just past the last clip inspected.
    /// </summary>
    private static int _voiceEvent;
    private static int _voiceClip;
    private static bool _voiceComplete;
    private static int _voiceLoaded;
    private static List<AudioClip> _shipClips;
    /// <summary>
    /// Index into _shipClips, which is filled only after every voice event has been walked.
    /// </summary>
    private static int _shipClip;

    /// <summary>
    /// Never cleared, so the compile walk and its summary log happen at most once per process.
    /// </summary>
    private static bool _compileComplete;

    // Enumeration. Types are scanned through `Module.ResolveType` by metadata
    // token instead of walking `Assembly.GetTypes()`, so unrelated types are
    // only resolved one at a time.
    private static Queue<Type> _priorityTypes;
    /// <summary>
    /// Every type ever handed out, by the priority queue or the module walk, so a hot type met
    /// again during the walk is skipped.
    /// </summary>
    private static HashSet<Type> _queuedTypes;
    private static bool _typeRowsExhausted;
    /// <summary>
    /// Methods of the type currently being compiled, consumed from _methodIndex; it starts empty so
    /// the first CompileSlice step fetches a type.
    /// </summary>
    private static MethodBase[] _methods = Array.Empty<MethodBase>();
    private static int _methodIndex;

    // `_frames` is the number of slices that contained compile work.
    private static int _compiled;
    private static int _compileFailures;
    private static int _types;
    private static int _frames;
    private static double _compileMilliseconds;
    private static double _maxSliceMilliseconds;
    private static string _firstFailure;

    /// <summary>
    /// True when there is no ship prefab, since there is nothing to stage; otherwise it defers to
    /// ShipStaging.IsDone for that prefab.
    /// </summary>
    internal static bool ShipMaterialsReady
    {
        get
        {
            var candidate = ContractAssetLoader.BlacksiteShipPrefab;
            return candidate == null || ShipStaging.IsDone(candidate);
        }
    }

    /// <summary>
    /// Advances only the ship-material stages, so a ship spawn can finish
    /// staging the materials it is about to use.
    /// </summary>
    internal static void AdvanceShipMaterialsForSpawn() =>
        BlacksitePreparationLane.Shared.Advance(
            BlacksitePreparationOwner.Prewarm, ShipStage, UnityEngine.Time.frameCount, true);

    /// <summary>
    /// Rewinds the audio cursors so the next round walks the clips again, skipping any already
    /// loaded. Ship collections are dropped only when ResetRound returns true; the controller flag
    /// and the compile walk are left as they are.
    /// </summary>
    internal static void ResetRunState()
    {
        _shipClip = 0;
        _voiceLoaded = 0;
        _voiceClip = 0;
        _voiceEvent = 0;
        _shipClips = null;
        _voiceComplete = false;
        if (ShipStaging.ResetRound())
        {
            DiscardShipMaterials();
        }

        BlacksitePreparationLane.Shared.ResetRound();
    }

    /// <summary>
    /// Does nothing when no Blacksite round is scheduled; otherwise runs the full stage list
    /// through the shared lane for this frame.
    /// </summary>
    internal static void Advance(bool blacksiteScheduled)
    {
        if (blacksiteScheduled)
        {
            BlacksitePreparationLane.Shared.Advance(BlacksitePreparationOwner.Prewarm, AllStages, UnityEngine.Time.frameCount, false);
        }
    }

    /// <summary>
    /// Priority order is ship collect, ship warm, controller, audio, compile; each earlier stage
    /// must report finished before the next is chosen. When shipOnly is set, anything past the ship
    /// stages yields None.
    /// </summary>
    private static BlacksitePreparationUnit NextPrewarmUnit(bool shipOnly)
    {
        var shipPrefab = ContractAssetLoader.BlacksiteShipPrefab;
        // Unity's == treats a destroyed object as null; the assignment turns such a reference into
        // a real null before Track sees it.
        if (shipPrefab == null)
        {
            shipPrefab = null;
        }

        // When Track reports true, the Unity objects gathered for the previous prefab are
        // destroyed before the new prefab is recorded, so stale renderers are not walked.
        if (ShipStaging.Track(shipPrefab))
        {
            DiscardShipMaterials();
            _shipPrefab = shipPrefab;
        }

        if (ShipStaging.Stage == BlacksiteShipMaterialStage.Collect)
        {
            return BlacksitePreparationUnit.ShipCollect;
        }

        if (ShipStaging.Stage == BlacksiteShipMaterialStage.Warm)
        {
            return BlacksitePreparationUnit.ShipWarm;
        }

        if (shipOnly)
        {
            return BlacksitePreparationUnit.None;
        }

        if (!_controllerPrepared)
        {
            return BlacksitePreparationUnit.Controller;
        }

        if (!_voiceComplete)
        {
            return BlacksitePreparationUnit.VoiceClip;
        }

        return _compileComplete ? BlacksitePreparationUnit.None : BlacksitePreparationUnit.Compile;
    }

    /// <summary>
    /// Times the whole unit, including the timing scope's own disposal, and returns that in
    /// milliseconds to the lane; Compile is reached through the default branch.
    /// </summary>
    private static double RunPrewarmUnit(BlacksitePreparationUnit unit)
    {
        var sliceStarted = Stopwatch.GetTimestamp();
        switch (unit)
        {
            case BlacksitePreparationUnit.ShipCollect:
            case BlacksitePreparationUnit.ShipWarm:
                RunShipUnit(unit == BlacksitePreparationUnit.ShipCollect, sliceStarted);
                break;
            case BlacksitePreparationUnit.Controller:
                using (new MoonContractTimingScope("Blacksite.Prewarm.Controller"))
                {
                    PrepareController();
                }
                break;
            case BlacksitePreparationUnit.VoiceClip:
                using (new MoonContractTimingScope("Blacksite.Prewarm.Voice"))
                {
                    PrepareNextVoiceClip();
                }
                break;
            default:
                RunCompileUnit(sliceStarted);
                break;
        }

        return ContractRuntimeFrameBudget.ElapsedMilliseconds(sliceStarted);
    }

    /// <summary>
    /// A thrown exception abandons the ship staging and releases its objects, then returns before
    /// RecordUnit, so the failed unit is not counted in the ship timing.
    /// </summary>
    private static void RunShipUnit(bool collect, long start)
    {
        using (new MoonContractTimingScope(collect ? "Blacksite.Prewarm.ShipMaterials.Collect" : "Blacksite.Prewarm.ShipMaterials.Warm"))
        {
            try
            {
                if (collect)
                {
                    CollectShipMaterials();
                }
                else
                {
                    // Warms at most one variant per unit; the flag returned by WarmUpProgressively
                    // tells ShipStaging whether all variants are now warm.
                    ShipStaging.Warmed(_shipVariants.WarmUpProgressively(1));
                }
            }
            catch (Exception ex)
            {
                ContractsBootstrap.Log?.LogWarning($"[Blacksite] Ship material prewarm failed: {ex.GetType().Name}: {ex.Message}");
                ShipStaging.Abandon();
                DiscardShipMaterials();

                return;
            }
        }

        // Finishing is checked after recording so the summary log includes this last unit's time.
        ShipStaging.RecordUnit(Time.frameCount, ContractRuntimeFrameBudget.ElapsedMilliseconds(start));
        if (ShipStaging.Stage == BlacksiteShipMaterialStage.Done)
        {
            FinishShipMaterials();
        }
    }

    /// <summary>
    /// Resumes from ShipStaging.Cursor and hands back how many renderers it advanced, the renderer
    /// total and the variant count, from which ShipStaging decides whether collection is done.
    /// Example: 40 renderers with one material each take three units, advancing 16, 16 and 8.
    /// </summary>
    private static void CollectShipMaterials()
    {
        if (_shipRenderers is null)
        {
            // Built lazily on the first collect unit after a discard, so the renderer search
            // happens inside a bounded unit.
            _shipRenderers = _shipPrefab.GetComponentsInChildren<Renderer>(true);
            _shipMaterials = new HashSet<Material>();
            _shipVariants = new ShaderVariantCollection();
        }

        var cursor = ShipStaging.Cursor;
        var cursorStart = cursor;
        var materialsSeen = 0;
        while (cursor < _shipRenderers.Length && materialsSeen < MaterialsPerSlice)
        {
            var renderer = _shipRenderers[cursor++];
            // A null renderer still advances the cursor but adds nothing to materialsSeen.
            if (renderer == null)
            {
                continue;
            }

            foreach (var material in renderer.sharedMaterials)
            {
                materialsSeen++;
                // The slot is counted before the null and duplicate checks, which ties a unit's
                // bound to slots visited rather than to new materials.
                if (material == null || !_shipMaterials.Add(material))
                {
                    continue;
                }

                var shader = material.shader;
                // The checks run in order: a missing shader, then the error shader by name, then a
                // shader this platform does not support.
                string unusable = shader == null
                    ? "no shader"
                    : shader.name == ErrorShaderName
                        ? ErrorShaderName
                        : !shader.isSupported
                            ? $"unsupported {shader.name}"
                            : null;
                if (unusable is not null)
                {
                    (_shipUnusable ??= new List<string>()).Add($"{material.name} ({unusable})");
                    continue;
                }

                try
                {
                    // One variant per distinct material: its shader under the scriptable render
                    // pipeline pass with the material's own keyword set.
                    _shipVariants.Add(new ShaderVariantCollection.ShaderVariant(shader, PassType.ScriptableRenderPipeline, material.shaderKeywords));
                }
                catch (Exception)
                {
                    // A variant the collection rejects is counted and skipped; collection
                    // continues.
                    _shipFailures++;
                }
            }
        }

        ShipStaging.Collected(cursor - cursorStart, _shipRenderers.Length, _shipVariants.variantCount);
        // The warning is raised once, on the unit where the stage leaves Collect, and lists every
        // unusable material found across all units.
        if (ShipStaging.Stage != BlacksiteShipMaterialStage.Collect && _shipUnusable is not null)
        {
            ContractsBootstrap.Log?.LogWarning($"[Blacksite] Ship material(s) without a usable shader draw Unity's error shader: {string.Join(", ", _shipUnusable)}.");
        }
    }

    /// <summary>
    /// Logs the ship summary only when a collection exists, then releases it; ShipStaging keeps the
    /// done state.
    /// </summary>
    private static void FinishShipMaterials()
    {
        if (_shipVariants != null)
        {
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Timing] Blacksite prewarm warmed {_shipVariants.variantCount} ship shader variant(s) of {_shipMaterials.Count} material(s) " +
                $"in {ShipStaging.TotalMilliseconds:0.00}ms over {ShipStaging.Units} unit(s) across {ShipStaging.Frames} frame(s), " +
                $"maxUnit={ShipStaging.MaxUnitMilliseconds:0.00}ms, failures={_shipFailures}.");
        }

        DiscardShipMaterials();
    }

    /// <summary>
    /// Unity defers Object.Destroy to the end of the frame; the fields are nulled at once so the
    /// next collect unit starts a fresh collection. _shipPrefab is kept.
    /// </summary>
    private static void DiscardShipMaterials()
    {
        if (_shipVariants != null)
        {
            Object.Destroy(_shipVariants);
        }

        _shipVariants = null;
        _shipRenderers = null;
        _shipMaterials = null;
        _shipUnusable = null;
        _shipFailures = 0;
    }

    private static void PrepareController()
    {
        _controllerPrepared = true;
        var soldier = ContractAssetLoader.BlacksiteSoldierPrefab;
        if (soldier == null)
        {
            return;
        }

        // The animator comes from the AI component; a prefab without one, or without a controller,
        // finishes the stage with nothing prepared.
        var ai = soldier.GetComponent<BlacksiteSoldierAI>();
        var animator = ai != null ? ai.creatureAnimator : null;
        if (animator != null && animator.runtimeAnimatorController != null)
        {
            BlacksiteSoldierAI.PrepareControllerAnimationEvents(animator.runtimeAnimatorController);
        }
    }

    /// <summary>
    /// Starts at most one decode per call and then returns, so each unit costs one clip at most.
    /// Example: if event 0 has clips [loaded, unloaded, unloaded], the first call decodes index 1
    /// and leaves _voiceClip at 2, and the next decodes index 2.
    /// </summary>
    private static void PrepareNextVoiceClip()
    {
        _voiceEvents ??= (BlacksiteVoiceEvent[])Enum.GetValues(typeof(BlacksiteVoiceEvent));

        while (_voiceEvent < _voiceEvents.Length)
        {
            // A null clip array for an event is skipped like an empty one.
            var clips = ContractAssetLoader.GetBlacksiteVoiceClips(_voiceEvents[_voiceEvent]);
            while (clips is not null && _voiceClip < clips.Length)
            {
                var clip = clips[_voiceClip++];
                if (clip != null && clip.loadState == AudioDataLoadState.Unloaded)
                {
                    LoadClipData(clip, "voice");
                    _voiceLoaded++;

                    return;
                }
            }

            // Event exhausted: move to the next one and restart its clip index.
            _voiceEvent++;
            _voiceClip = 0;
        }

        // The vanilla ship clips are collected once, inside the bounded unit.
        if (_shipClips is null)
        {
            _shipClips = new List<AudioClip>();
            using var shipClips = new MoonContractTimingScope("Blacksite.Prewarm.Voice.ShipClips");
            BlacksiteShipController.CollectVanillaAudioClips(_shipClips);
        }

        // The ship clips use their own index, so a call that returns mid-list resumes here on the
        // next unit.
        while (_shipClip < _shipClips.Count)
        {
            var clip = _shipClips[_shipClip++];
            if (clip != null && clip.loadState == AudioDataLoadState.Unloaded)
            {
                LoadClipData(clip, "ship");
                _voiceLoaded++;

                return;
            }
        }

        // Reached only by a call that found no unloaded clip left in either list.
        _voiceComplete = true;
    }

    /// <summary>
    /// Decodes every unloaded audio clip of the hull. The calls block, so
    /// the caller owns that budget.
    /// </summary>
    internal static void LoadHullAudio(GameObject hull)
    {
        if (hull == null)
        {
            return;
        }

        // Runs synchronously in the caller, outside the lane; already loaded clips are skipped,
        // and the others share LoadClipData's slow-decode logging under the startup label.
        var clips = new List<AudioClip>();
        BlacksiteShipController.CollectHullAudioClips(hull, clips);
        foreach (var clip in clips)
        {
            if (clip.loadState == AudioDataLoadState.Unloaded)
            {
                LoadClipData(clip, "startup");
            }
        }
    }

    /// <summary>
    /// Decodes one clip with <c>LoadAudioData</c>, which blocks, and logs
    /// decodes that take longer than 1.5ms.
    /// </summary>
    private static void LoadClipData(AudioClip clip, string stage)
    {
        var start = Stopwatch.GetTimestamp();
        clip.LoadAudioData();
        var ms = ContractRuntimeFrameBudget.ElapsedMilliseconds(start);
        // Faster decodes pass silently, so the log holds only the slow ones.
        if (ms > 1.5)
        {
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Timing] Blacksite audio clip '{clip.name}' decoded in " +
                $"{ms:0.00}ms during {stage} " +
                $"({clip.length:0.0}s, {clip.frequency}Hz, {clip.channels}ch, {clip.loadType}).");
        }
    }

    /// <summary>
    /// Gives CompileSlice a deadline 1.5ms after the unit started and adds the measured unit,
    /// including the timing scope, to the compile totals. The summary is logged once, on the unit
    /// where the walk completes.
    /// </summary>
    private static void RunCompileUnit(long start)
    {
        using (new MoonContractTimingScope("Blacksite.Prewarm.Compile"))
        {
            CompileSlice(start + CompileSliceTicks);
        }

        var ms = ContractRuntimeFrameBudget.ElapsedMilliseconds(start);
        // Every compile unit counts here, including the final one that only discovers the walk is
        // finished.
        _frames++;
        _compileMilliseconds += ms;
        if (ms > _maxSliceMilliseconds)
        {
            _maxSliceMilliseconds = ms;
        }

        if (_compileComplete)
        {
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Timing] Blacksite prewarm compiled {_compiled} method(s) of {_types} type(s) over {_frames} frame(s), " +
                $"mainThreadCpu={_compileMilliseconds:0.00}ms, maxSlice={_maxSliceMilliseconds:0.00}ms, failures={_compileFailures}" +
                (_firstFailure is null ? "." : $" (first: {_firstFailure})."));
        }
    }

    /// <summary>
    /// The do-while always takes one step even if the deadline has already passed, so each unit
    /// makes progress. A step is either one method compile or fetching one type's method list; a
    /// slow compile can run past the deadline, since it is only checked between steps.
    /// </summary>
    private static void CompileSlice(long deadline)
    {
        do
        {
            if (_methodIndex < _methods.Length)
            {
                Compile(_methods[_methodIndex++]);
                continue;
            }

            var next = NextType();
            if (next is null)
            {
                // Dropping the queues and method list releases them once the walk has nothing
                // left.
                _compileComplete = true;
                _methods = Array.Empty<MethodBase>();
                _priorityTypes = null;
                _queuedTypes = null;

                return;
            }

            _methods = MethodsOf(next);
            _methodIndex = 0;
            _types++;
        }
        while (Stopwatch.GetTimestamp() < deadline);
    }

    private static void Compile(MethodBase method)
    {
        try
        {
            // Asking for the function pointer makes the runtime produce native code for the
            // method, which is the aim of the walk; the pointer itself is discarded.
            method.MethodHandle.GetFunctionPointer();
            _compiled++;
        }
        catch (Exception ex)
        {
            _compileFailures++;
            // Only the first failure's text is kept; later ones only raise the count.
            _firstFailure ??= $"{method.DeclaringType?.Name}.{method.Name}: {ex.GetType().Name}";
        }
    }

    /// <summary>
    /// Returns declared methods, property and event accessors included, followed by instance
    /// constructors; the static flag is cleared for constructors so no type initializer is
    /// gathered. A reflection failure counts once for the whole type and yields no methods.
    /// </summary>
    private static MethodBase[] MethodsOf(Type type)
    {
        try
        {
            var declared = type.GetMethods(DeclaredMethods);
            var constructors = type.GetConstructors(DeclaredMethods & ~BindingFlags.Static);
            var methods = new List<MethodBase>(declared.Length + constructors.Length);
            for (var i = 0; i < declared.Length; i++)
            {
                if (Compilable(declared[i]))
                {
                    methods.Add(declared[i]);
                }
            }

            for (var i = 0; i < constructors.Length; i++)
            {
                if (Compilable(constructors[i]))
                {
                    methods.Add(constructors[i]);
                }
            }

            return methods.ToArray();
        }
        catch (Exception ex)
        {
            _compileFailures++;
            _firstFailure ??= $"{type.Name}: {ex.GetType().Name}";

            return Array.Empty<MethodBase>();
        }
    }

    // `ContainsGenericParameters` covers open-generic owners and generic
    // methods; abstract, P/Invoke, runtime-implemented, native and
    // internal-call methods are refused rather than thrown at.
    private static bool Compilable(MethodBase method) =>
        !method.IsAbstract
        && !method.ContainsGenericParameters
        && (method.Attributes & MethodAttributes.PinvokeImpl) == 0
        && (method.MethodImplementationFlags & (MethodImplAttributes.InternalCall | MethodImplAttributes.Runtime | MethodImplAttributes.Native)) == 0;

    /// <summary>
    /// Hands out the priority types first, then continues the module walk from _nextTypeRow,
    /// returning the first new type of this namespace. Null means both sources are exhausted.
    /// </summary>
    private static Type NextType()
    {
        if (_priorityTypes is null)
        {
            // Seeded with the hot mechanisms so they are not left to the
            // module walk's order.
            _priorityTypes = new Queue<Type>();
            _queuedTypes = new HashSet<Type>();
            Enqueue(typeof(BlacksiteSoldierAI));
            Enqueue(typeof(BlacksiteShipController));
            Enqueue(typeof(BlacksiteRetrievalMissionController));
            Enqueue(typeof(BlacksiteObjectiveManifestController));
            Enqueue(typeof(BlacksiteSquadDirector));
            Enqueue(typeof(BlacksiteSquadVoiceDirector));
            Enqueue(typeof(BlacksiteInteractionCoordinator));
            Enqueue(typeof(BlacksiteCombatController));
        }

        if (_priorityTypes.Count > 0)
        {
            return _priorityTypes.Dequeue();
        }

        var module = typeof(BlacksiteRuntimePrewarm).Module;
        while (!_typeRowsExhausted && _nextTypeRow <= MaxTypeRows)
        {
            Type type;
            try
            {
                // The row is advanced before resolving, so a row that throws is stepped past
                // rather than retried.
                type = module.ResolveType(TypeDefTable | _nextTypeRow++);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Resolving past the last row throws this, which ends the walk for good.
                _typeRowsExhausted = true;
                break;
            }
            catch (Exception)
            {
                // Any other failure skips just this row.
                continue;
            }

            // The namespace must match exactly, so types of deeper namespaces are left out;
            // interfaces, enums and open generics are not taken.
            if (type is not null
                && string.Equals(type.Namespace, PrewarmNamespace, StringComparison.Ordinal)
                && !type.IsInterface
                && !type.IsEnum
                && !type.ContainsGenericParameters
                && _queuedTypes.Add(type))
            {
                return type;
            }
        }

        return null;
    }

    /// <summary>
    /// Queues the type and, via <see cref="Enqueue"/> of every nested type,
    /// each generated compiler class — async state machines and display
    /// classes that exist only inside their enclosing type — reachable by
    /// metadata rather than by their generated names.
    /// </summary>
    private static void Enqueue(Type type)
    {
        // The same filters as the module walk, plus the visited set, which also keeps the
        // recursion from revisiting a type.
        if (type is null || type.IsInterface || type.IsEnum || type.ContainsGenericParameters || !_queuedTypes.Add(type))
        {
            return;
        }

        // The type is queued before its nested types, so each enclosing type is compiled before
        // the types generated inside it.
        _priorityTypes.Enqueue(type);
        foreach (var nested in type.GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public))
        {
            Enqueue(nested);
        }
    }

    /// <summary>
    /// Adapter between the lane and this class: NextUnit must run before RunNextUnit, which
    /// executes the unit stored by the last NextUnit call.
    /// </summary>
    private sealed class PrewarmWork : IBlacksitePreparationWork
    {
        private readonly bool _shipOnly;
        private BlacksitePreparationUnit _next = BlacksitePreparationUnit.None;

        internal PrewarmWork(bool shipOnly)
        {
            _shipOnly = shipOnly;
        }

        public BlacksitePreparationUnit NextUnit() => _next = NextPrewarmUnit(_shipOnly);

        public double RunNextUnit() => RunPrewarmUnit(_next);
    }
}
