/*
 * Times every call to EnemyAI.PathIsIntersectedByLineOfSight during a configurable number of
 * seconds after the ship lands, and logs the report built by PathLosCallerCaptureCore. A postfix
 * on RoundManager.Update is attached only while the setting is above zero. It watches
 * shipHasLanded for a rising edge to open the window, and closes the window on takeoff or timeout.
 * Opening attaches a prefix and postfix pair to the LOS method: the prefix timestamps the call and
 * picks a caller path, and the postfix commits the elapsed ticks. Finishing removes that pair and
 * logs the report, so the LOS method carries no hook outside the window.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TelviVia.Experience.Diagnostics
{
    /// <summary>
    /// Captures the short window around landing and records who calls
    /// EnemyAI.PathIsIntersectedByLineOfSight. The call already exists; this
    /// only observes it. Capture cost is paid only inside the configured
    /// capture window and the patch is removed when the window closes.
    /// </summary>
    internal static class EnemyPathLosCallerCapture
    {
        /// <summary>
        /// Its Id is passed to every Unpatch call, so only patches registered by this instance are
        /// removed from RoundManager.Update and the LOS method.
        /// </summary>
        private static Harmony? _harmony;
        private static ConfigEntry<float>? _captureSeconds;
        private static ManualLogSource? _log;
        private static readonly PathLosCallerCaptureCore _core = new PathLosCallerCaptureCore();

        // Window state.
        private static bool _windowOpen;
        /// <summary>
        /// Compared against Time.unscaledTime both here in the landing hook and in LosPrefix, so a
        /// changed time scale does not stretch or shrink the window.
        /// </summary>
        private static float _windowEndTime;
        private static float _windowStartTime;
        /// <summary>
        /// The start time and frame recorded at open give the report its elapsed seconds and frame
        /// count.
        /// </summary>
        private static int _windowStartFrame;

        // Landing detection.
        private static bool _shipWasLanded;
        private static MethodInfo? _rmUpdate;
        /// <summary>
        /// These flags mirror whether each patch is attached; every patch and unpatch path checks
        /// them so nothing is attached twice.
        /// </summary>
        private static bool _landingHookPatched;

        // The patch on the LOS method itself.
        private static MethodInfo? _losOriginal;
        private static MethodInfo? _losPrefixMethod;
        private static MethodInfo? _losPostfixMethod;
        private static bool _losPatched;

        /// <summary>
        /// Holds one call at a time: each LosPrefix overwrites it and the matching LosPostfix reads
        /// it.
        /// </summary>
        private static string? _pendingPath;
        private static bool _pendingSampled;
        /// <summary>
        /// Window-wide totals passed to the report; reset at open and again after each report.
        /// </summary>
        private static long _totalWindowTicks;
        private static int _totalWindowCalls;

        /// <summary>
        /// Must run before any other member, because later methods dereference _harmony with the
        /// null-forgiving operator.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _harmony = new Harmony("com.zenririx.company.pathloscapture");
            // Gives the core the tick rate of Stopwatch.GetTimestamp, the unit of every elapsed
            // value committed to it.
            PathLosCallerCaptureCore.StopwatchFrequency = Stopwatch.Frequency;

            _captureSeconds = config.Bind(
                "Diagnostics",
                "Path LOS Caller Capture Seconds",
                0f,
                new ConfigDescription(
                    "When set above 0, opens a capture window on the next landing (or immediately) " +
                    "that records every call to EnemyAI.PathIsIntersectedByLineOfSight, grouped by " +
                    "enemy type and calling mod path, then prints a ranked summary. Costs frame " +
                    "time while the window is open; leave at 0 for zero overhead.",
                    new AcceptableValueRange<float>(0f, 60f)));

            // Runtime edits go through OnSettingChanged, which may open or finish a window and
            // then resyncs the landing hook.
            _captureSeconds.SettingChanged += OnSettingChanged;
            // With the default of 0 and no hook attached, want equals _landingHookPatched and this
            // returns at once.
            SyncLandingHook();
        }

        private static void SyncLandingHook()
        {
            bool want = _captureSeconds != null && _captureSeconds.Value > 0f;
            // Acts only on a change; for example, raising the value from 5 to 10 while the hook is
            // attached returns here.
            if (want == _landingHookPatched) return;

            if (_rmUpdate == null)
                _rmUpdate = AccessTools.Method(typeof(RoundManager), "Update");

            if (want)
            {
                // Seed the landing edge detector with the current state,
                // otherwise an already landed ship looks like a rising edge.
                StartOfRound sor = StartOfRound.Instance;
                _shipWasLanded = sor != null && sor.shipHasLanded;
                _harmony!.Patch(_rmUpdate,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(EnemyPathLosCallerCapture), nameof(RoundManagerUpdatePostfix))));
                _landingHookPatched = true;
            }
            else
            {
                _landingHookPatched = false;
                // Removes only postfixes under this instance's Id, leaving any other postfixes on
                // RoundManager.Update in place.
                _harmony!.Unpatch(_rmUpdate, HarmonyPatchType.Postfix, _harmony.Id);
            }
        }

        private static void OnSettingChanged(object sender, EventArgs e)
        {
            try
            {
                if (_captureSeconds == null) return;
                float v = _captureSeconds.Value;
                // Requires no active window or LOS patch, so changing the value mid-window, say
                // from 10 to 20, keeps the current window's end time.
                if (v > 0f && !_windowOpen && !_losPatched)
                {
                    // Open immediately only while the ship is landed;
                    // otherwise the landing hook opens it on the next landing.
                    StartOfRound? sor = StartOfRound.Instance;
                    if (sor != null && sor.shipHasLanded)
                        OpenWindow(v);
                }
                else if (v <= 0f && _windowOpen)
                {
                    // Setting 0 during a window ends it at once and still logs the partial report.
                    _windowOpen = false;
                    FinishWindow();
                }
                // Runs after the window handling so that a value of 0 also detaches the landing
                // hook.
                SyncLandingHook();
            }
            catch (Exception ex)
            {
                // Any failure forces the window closed and unhooks the LOS method; no report is
                // logged for that window.
                _windowOpen = false;
                SafeRemoveLosPatch();
                _log?.LogWarning($"[MoonContracts.Timing] Path LOS capture setting-changed error: {ex.Message}");
            }
        }

        // Landing detection runs as a postfix on RoundManager.Update.
        private static void RoundManagerUpdatePostfix()
        {
            try
            {
                if (_captureSeconds == null) return;

                StartOfRound? sor = StartOfRound.Instance;
                bool landed = sor != null && sor.shipHasLanded;

                // Leaving the ground closes an open window.
                if (!landed && _windowOpen)
                    _windowOpen = false;

                // Close the window once its time is up.
                if (_windowOpen && Time.unscaledTime >= _windowEndTime)
                    _windowOpen = false;

                // Also catches a window closed outside this hook, by the timeout or exception path
                // in LosPrefix, while the patch is still attached, and logs its report.
                if (!_windowOpen && _losPatched)
                    FinishWindow();

                // Open a fresh window on the landing edge.
                if (landed && !_shipWasLanded && _captureSeconds.Value > 0f && !_windowOpen && !_losPatched)
                    OpenWindow(_captureSeconds.Value);

                // Updated after the open check, so the landing edge is seen on exactly one frame.
                _shipWasLanded = landed;
            }
            catch (Exception ex)
            {
                _windowOpen = false;
                SafeRemoveLosPatch();
                _log?.LogWarning($"[MoonContracts.Timing] Path LOS capture landing detection error: {ex.Message}");
            }
        }

        /// <summary>
        /// For example, at unscaledTime 100 with duration 8, the window ends at 108. _windowOpen is
        /// set after ApplyLosPatch, so a throwing patch call leaves the window closed.
        /// </summary>
        private static void OpenWindow(float duration)
        {
            _core.Reset();
            _totalWindowTicks = 0;
            _totalWindowCalls = 0;
            _windowStartTime = Time.unscaledTime;
            _windowEndTime = _windowStartTime + duration;
            _windowStartFrame = Time.frameCount;
            ApplyLosPatch();
            _windowOpen = true;
        }

        private static void FinishWindow()
        {
            _windowOpen = false;
            SafeRemoveLosPatch();

            // Measured at finish time rather than the scheduled end, so a window closed by the
            // prefix at 108 but finished by the hook at 108.02 reports 8.02 seconds.
            float seconds = Time.unscaledTime - _windowStartTime;
            int frames = Time.frameCount - _windowStartFrame;
            string report = _core.BuildReport(seconds, frames, _totalWindowTicks, _totalWindowCalls);
            _log?.LogInfo(report);

            _totalWindowTicks = 0;
            _totalWindowCalls = 0;
        }

        private static void ApplyLosPatch()
        {
            // The three MethodInfos are looked up lazily and cached for later windows.
            if (_losPatched) return;
            if (_losOriginal == null)
                _losOriginal = AccessTools.Method(typeof(EnemyAI), "PathIsIntersectedByLineOfSight");
            if (_losPrefixMethod == null)
                _losPrefixMethod = AccessTools.Method(typeof(EnemyPathLosCallerCapture), nameof(LosPrefix));
            if (_losPostfixMethod == null)
                _losPostfixMethod = AccessTools.Method(typeof(EnemyPathLosCallerCapture), nameof(LosPostfix));

            // Patched manually so the patch can be removed when the window closes.
            _harmony!.Patch(_losOriginal,
                prefix: new HarmonyMethod(_losPrefixMethod),
                postfix: new HarmonyMethod(_losPostfixMethod));
            _losPatched = true;
        }

        private static void SafeRemoveLosPatch()
        {
            if (!_losPatched) return;
            // Cleared before unpatching, so a failed unpatch is logged once and not retried on
            // later frames.
            _losPatched = false;
            try
            {
                if (_losOriginal == null)
                    _losOriginal = AccessTools.Method(typeof(EnemyAI), "PathIsIntersectedByLineOfSight");
                // If the method cannot be found there is nothing to remove.
                if (_losOriginal == null) return;
                _harmony!.Unpatch(_losOriginal, HarmonyPatchType.Prefix, _harmony.Id);
                _harmony!.Unpatch(_losOriginal, HarmonyPatchType.Postfix, _harmony.Id);
            }
            catch (Exception ex)
            {
                _log?.LogWarning($"[MoonContracts.Timing] Path LOS capture unpatch failed: {ex.Message}");
            }
        }

        // --- The two hooks on EnemyAI.PathIsIntersectedByLineOfSight ---

        private static bool LosPrefix(EnemyAI __instance, out long __state)
        {
            // Zero marks an unmeasured call; LosPostfix ignores any call whose state is still 0.
            __state = 0L;
            try
            {
                if (!_windowOpen) return true;
                // Close on time even between runs of the landing hook.
                if (Time.unscaledTime >= _windowEndTime)
                {
                    // Only the flag is cleared here; the patch stays until the landing hook next
                    // runs, removes it and logs the report.
                    _windowOpen = false;
                    return true;
                }

                // Taken before the type lookup and stack walk, so a sampled call's elapsed time
                // includes ExtractCallingPath as well as the original method.
                __state = Stopwatch.GetTimestamp();

                string enemyType = __instance.GetType().Name;
                // The core's second result decides whether this call walks the stack; otherwise
                // its first result is reused as the call's path.
                var (cachedPath, sampled) = _core.BeginCall(enemyType);
                if (sampled)
                {
                    _pendingPath = ExtractCallingPath();
                    _pendingSampled = true;
                }
                else
                {
                    _pendingPath = cachedPath;
                    _pendingSampled = false;
                }
            }
            catch (Exception ex)
            {
                // Only the flag is cleared; the landing hook later sees the patch still attached
                // and finishes the window.
                _windowOpen = false;
                __state = 0L;
                _log?.LogWarning($"[MoonContracts.Timing] Path LOS capture disabled after exception: {ex.Message}");
            }
            return true; // never skip the original
        }

        private static void LosPostfix(EnemyAI __instance, long __state)
        {
            try
            {
                // Drops calls made before the window opened, unmeasured calls, and calls whose
                // window closed between prefix and postfix.
                if (!_windowOpen || __state == 0L) return;
                // Elapsed is in Stopwatch ticks, matching the frequency given to the core in
                // Initialize.
                long elapsed = Stopwatch.GetTimestamp() - __state;
                // A missing path is counted under "unknown" instead of being dropped.
                string path = _pendingPath ?? "unknown";
                bool sampled = _pendingSampled;
                string enemyType = __instance.GetType().Name;

                _core.CommitCall(enemyType, path, elapsed, sampled);
                _totalWindowTicks += elapsed;
                _totalWindowCalls++;
            }
            catch (Exception ex)
            {
                _log?.LogWarning($"[MoonContracts.Timing] Path LOS capture postfix error: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns "Outer.Method (Assembly) &gt; Direct.Method" when two callers are found, only
        /// the direct caller when one is found, and "unknown" when none is found or the walk
        /// throws.
        /// </summary>
        private static string ExtractCallingPath()
        {
            try
            {
                // Skips this method's frame and LosPrefix's; false omits file and line info, which
                // the path does not use.
                var trace = new StackTrace(2, false);
                var frames = trace.GetFrames();
                if (frames == null || frames.Length == 0)
                    return "unknown";

                int foundCount = 0;
                string? directCaller = null;
                string? projectCaller = null;
                foreach (var f in frames)
                {
                    var m = f.GetMethod();
                    if (m == null) continue;
                    var declaringType = m.DeclaringType;
                    if (declaringType == null) continue;
                    string typeName = declaringType.FullName ?? string.Empty;
                    string methodName = m.Name ?? string.Empty;

                    // Skip Harmony, MonoMod, stack tracing, and Harmony-generated methods (DMD...).
                    if (string.IsNullOrEmpty(typeName) ||
                        typeName.StartsWith("HarmonyLib.", StringComparison.Ordinal) ||
                        typeName.StartsWith("MonoMod.", StringComparison.Ordinal) ||
                        typeName.StartsWith("System.Diagnostics.", StringComparison.Ordinal) ||
                        methodName.StartsWith("DMD<", StringComparison.Ordinal) ||
                        declaringType.Name.StartsWith("DMD", StringComparison.Ordinal))
                        continue;

                    // Skip the target method itself.
                    if (methodName == "PathIsIntersectedByLineOfSight")
                        continue;

                    // Skip our own harness and the core.
                    if (declaringType == typeof(EnemyPathLosCallerCapture) ||
                        declaringType == typeof(PathLosCallerCaptureCore))
                        continue;

                    // Skip compiler-generated scaffolding (iterators/async state
                    // machines).
                    if (typeName.Contains("<"))
                        continue;

                    // Also skipped above are nested compiler types such as "Outer+<Routine>d__5".
                    // For example, frames SomeAI.DoAIInterval and then Patcher.Tick in assembly X
                    // give "Patcher.Tick (X) > SomeAI.DoAIInterval".
                    foundCount++;
                    if (foundCount == 1)
                    {
                        // First meaningful non-Harmony caller (the direct caller).
                        directCaller = $"{declaringType.Name}.{m.Name}";
                    }
                    else if (foundCount == 2)
                    {
                        // Second meaningful non-Harmony caller, with its assembly.
                        string? projAssembly = declaringType.Assembly.GetName().Name;
                        projectCaller = $"{declaringType.Name}.{m.Name} ({projAssembly})";
                        break;
                    }
                }

                if (directCaller == null)
                    return "unknown";
                if (projectCaller == null)
                    return directCaller;

                return $"{projectCaller} > {directCaller}";
            }
            catch
            {
                // A failed walk yields "unknown" and leaves the capture running.
                return "unknown";
            }
        }
    }
}
