/*
 * Watches the local player's input-blocking flags on every tick, times how long each stays set,
 * and logs a diagnostic line when a flag outlasts its threshold with nothing in the player's state
 * to explain it. Initialize binds the config toggle, registers Tick with ModuleTickRegistry, and
 * installs Harmony postfixes on known writers of inSpecialInteractAnimation and on targets from
 * InputWatchdogWriterRegistry. Those postfixes fill a fixed ring that both the stuck warning and
 * the rising-edge capture print. Tick samples the flags, tracks their rising and falling edges,
 * and only when a flag is over threshold does it evaluate context, apply the warning backoff and
 * build the report. LocalInputStuckThreshold holds the threshold arithmetic, giving the
 * seated-station flags a long ceiling while that whole set is asserted and a short grace after it
 * is released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using TelviVia.Experience;
using ZENRIRIXCore;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Lifecycle;

namespace TelviVia.Experience.Diagnostics
{
    /// <summary>
    /// All state is static, so there is a single watchdog per process, and Tick does nothing until
    /// Initialize has run with the config entry enabled.
    /// </summary>
    public static class LocalInputStateWatchdog
    {
        internal const string LogTag = "[InputWatchdog]";

        // Seconds a flag must hold without a legitimate context before we call it stuck.
        private const float StuckSeconds = 3f;
        // One line per throttle window no matter how many flags clear at once;
        // lines that collide with the window are counted and reported on the next
        // line that fits.
        private const float ClearLogIntervalSeconds = 1f;
        // FindObjectOfType(Terminal) is a scene scan; resolve at most once a second
        // and only consult the cached reference otherwise.
        private const float TerminalLookupIntervalSeconds = 1f;
        /// <summary>
        /// Minimum gap between two rising-edge captures; it is passed to ShouldCaptureRisingEdge as
        /// minGapSeconds.
        /// </summary>
        private const float EdgeCaptureIntervalSeconds = 15f;
        /// <summary>
        /// _edgeCaptures is never reset by ResetTracking or Shutdown, so once twelve captures have
        /// been logged no more are taken for the life of the process.
        /// </summary>
        private const int MaxEdgeCapturesPerSession = 12;
        /// <summary>
        /// The report shows at most this many of the most recent writer calls; older ones are
        /// overwritten.
        /// </summary>
        private const int WriterRingSize = 8;
        // Warning frequency backs off during a stuck episode so an unknown stuck
        // state cannot produce one warning per second for the rest of the session.
        private static readonly float[] WarnBackoffSeconds = new float[] { 5f, 10f, 20f, 40f };

        /// <summary>
        /// The order must match the Flag* index constants, because index i selects both _current[i]
        /// and the name FlagNames[i] printed for it.
        /// </summary>
        private static readonly string[] FlagNames = new string[]
        {
            "inSpecialInteractAnimation", "enteringSpecialAnimation", "isGrabbingObjectAnimation",
            "disableInteract", "disableMoveInput", "disableLookInput", "activatingItem",
            "twoHanded", "inTerminalMenu", "isMenuOpen",
        };

        private const int FlagInSpecialInteractAnimation = 0;
        private const int FlagEnteringSpecialAnimation = 1;
        private const int FlagIsGrabbingObjectAnimation = 2;
        private const int FlagDisableInteract = 3;
        private const int FlagDisableMoveInput = 4;
        private const int FlagDisableLookInput = 5;
        private const int FlagActivatingItem = 6;
        private const int FlagTwoHanded = 7;
        private const int FlagInTerminalMenu = 8;
        private const int FlagIsMenuOpen = 9;
        /// <summary>
        /// Sizes every per-flag array and bounds the bit masks; with ten flags, masks use bits 0 to
        /// 9 of an int.
        /// </summary>
        private const int FlagCount = 10;
        /// <summary>
        /// Shift binds tighter than OR, so this is bits 0, 3, 4 and 5: 1 + 8 + 16 + 32 = 57.
        /// </summary>
        private const int SeatedStationMask =
            1 << FlagInSpecialInteractAnimation
            | 1 << FlagDisableInteract
            | 1 << FlagDisableMoveInput
            | 1 << FlagDisableLookInput;

        /// <summary>
        /// Snapshot of the flags taken by the current tick.
        /// </summary>
        private static readonly bool[] _current = new bool[FlagCount];
        /// <summary>
        /// The value each flag had on the previous tick; comparing it with _current finds rising
        /// and falling edges.
        /// </summary>
        private static readonly bool[] _wasTrue = new bool[FlagCount];
        /// <summary>
        /// Realtime at which each flag last rose; reset to 0 when the flag falls.
        /// </summary>
        private static readonly float[] _trueSince = new float[FlagCount];
        // Marks a flag as reported stuck so its clearance is logged.
        private static readonly bool[] _reportedStuck = new bool[FlagCount];
        // Latest snapshot's verdict on whether the flag's own context was legitimate;
        // cached so the report can mark legitimate flags.
        private static readonly bool[] _legitimate = new bool[FlagCount];

        // Writer attribution. The ring is a fixed array with a write cursor, so the
        // hook allocates nothing for it.
        private static readonly WriterEvent[] _writerRing = new WriterEvent[WriterRingSize];
        /// <summary>
        /// Slot the next writer call goes into; it wraps modulo WriterRingSize.
        /// </summary>
        private static int _writerRingNext;
        /// <summary>
        /// Number of valid slots, saturating at WriterRingSize once the ring has wrapped.
        /// </summary>
        private static int _writerRingCount;

        // Rising-edge diagnostic capture (see Tick).
        private static readonly bool[] _stuckReportedAtWarning = new bool[FlagCount];
        /// <summary>
        /// Realtime at which the full seated-station set last stopped being asserted. Negative
        /// infinity while the set is asserted or before it ever was, which makes
        /// secondsSinceSeatedRelease positive infinity so the release grace does not apply.
        /// </summary>
        private static float _seatedStationMaskReleasedAt = float.NegativeInfinity;
        /// <summary>
        /// Starts at negative infinity so the first capture always passes the minimum-gap test.
        /// </summary>
        private static float _lastEdgeCaptureAt = float.NegativeInfinity;

        /// <summary>
        /// Every log call uses the null-conditional operator, so a null log source silences output
        /// without failing.
        /// </summary>
        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// Guards Initialize against running twice; Shutdown does not clear it.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// True when any flag was asserted on the last tick with a player; it lets Tick skip
        /// ResetTracking while there is no player and nothing to clear.
        /// </summary>
        private static bool _anyTracked;

        /// <summary>
        /// Realtime before which a further warning for the current episode is withheld.
        /// </summary>
        private static float _nextWarnAt;
        /// <summary>
        /// Set of anomalous flags at the last warning decision; a different set restarts the
        /// backoff.
        /// </summary>
        private static int _warnEpisodeMask;
        /// <summary>
        /// Index into WarnBackoffSeconds for the next delay, capped at the array length.
        /// </summary>
        private static int _warnEpisodeStep;
        /// <summary>
        /// Realtime before which recovery lines are throttled.
        /// </summary>
        private static float _nextClearLogAt;
        /// <summary>
        /// Reported as "(+N throttled)" and zeroed by the next recovery line that gets past the
        /// throttle.
        /// </summary>
        private static int _suppressedClearLines;
        /// <summary>
        /// Whether the full seated-station set was asserted on the previous tick, used to detect
        /// the tick on which it is released.
        /// </summary>
        private static bool _seatedStationMaskComplete;
        /// <summary>
        /// Count of open external menus; while above zero, isMenuOpen counts as legitimate.
        /// ResetTracking and Shutdown leave it unchanged.
        /// </summary>
        private static int _externalMenuLatches;
        /// <summary>
        /// Number of rising-edge captures logged so far, compared with MaxEdgeCapturesPerSession.
        /// </summary>
        private static int _edgeCaptures;
        /// <summary>
        /// Set when a warning is logged at warning level and never cleared, so from then on
        /// rising-edge captures run even without timing logging.
        /// </summary>
        private static bool _stuckWarningFiredThisSession;

        // Action-map state, resolved lazily.
        private static InputActionAsset _actionAsset;
        /// <summary>
        /// Null when the action is not found in the current asset or no asset is available; the
        /// report then prints "unresolved".
        /// </summary>
        private static InputAction _interactAction;
        private static InputAction _discardAction;
        private static InputAction _activateItemAction;
        private static InputAction _switchItemAction;

        /// <summary>
        /// Cached scene Terminal; Unity's null check also treats a destroyed terminal as null,
        /// which triggers a new lookup.
        /// </summary>
        private static Terminal _terminal;
        /// <summary>
        /// Earliest realtime at which the next FindObjectOfType scan may run.
        /// </summary>
        private static float _nextTerminalLookupAt;

        // Reused StringBuilder; warnings and clearances are rare so this is never
        // allocated in the common path either.
        private static StringBuilder _builder;

        // Known writers of inSpecialInteractAnimation that Harmony can patch. A target
        // that fails to resolve is counted as unavailable.
        private static readonly (Type Owner, string Type, string Method)[] WriterAttributionTargets =
        {
            (typeof(PlayerControllerB), null, "IsInSpecialAnimationClientRpc"),
            (typeof(PlayerControllerB), null, "SpawnPlayerAnimation"),
            (typeof(PlayerControllerB), null, "KillPlayer"),
            (typeof(InteractTrigger), null, "StopSpecialAnimation"),
            (typeof(InteractTrigger), null, "CancelLadderAnimation"),
            (typeof(EnemyAI), null, "CancelSpecialAnimationWithPlayer"),
        };

        /// <summary>
        /// Caches one label per patched method, so the postfix builds each label string only once.
        /// </summary>
        private static readonly Dictionary<MethodBase, string> _writerLabels = new Dictionary<MethodBase, string>();
        /// <summary>
        /// Kept so that targets registered after Initialize can still be patched; Shutdown drops
        /// it.
        /// </summary>
        private static Harmony _writerAttributionHarmony;

        /// <summary>
        /// False before Initialize binds the entry, and false when Initialize was given a null
        /// config.
        /// </summary>
        internal static bool Enabled => _enabled?.Value == true;

        // -- external latch ---------------------------------------------------------------------
        // Menus that do not go through QuickMenuManager push a latch while open and
        // must pop it once per push when they close.
        public static void PushExternalMenuLatch()
        {
            // There is no upper bound, and each push must be matched by one pop for the quick-menu
            // flag to lose its legitimate context.
            _externalMenuLatches++;
        }

        public static void PopExternalMenuLatch()
        {
            // Extra pops are ignored so the count never goes below zero.
            if (_externalMenuLatches > 0)
            {
                _externalMenuLatches--;
            }
        }

        // -- wiring --------------------------------------------------------------------------
        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony)
        {
            // Repeated calls are no-ops, so the tick is registered and the patches are installed
            // only once.
            if (_initialized)
            {
                return;
            }

            _log = log;
            // The tick is registered before the config check, so it runs even when disabled and
            // returns at once; because Tick reads the entry's value on every call, changing it at
            // runtime takes effect on the next tick.
            ModuleTickRegistry.RegisterTick("com.zenririx.company", 1000, nameof(LocalInputStateWatchdog), Tick);
            // With a null config, _enabled stays null, Enabled is false and Tick always returns
            // early.
            _enabled = config?.Bind(
                "Diagnostics",
                "Local Input State Watchdog Enabled",
                true,
                "Watches the local player's input flags and reports only when one stays set long enough to mean the player has genuinely lost interact, movement or look control. Costs ten field reads per frame while nothing is wrong. Replaces an older watchdog key that was never bound and so never had any effect.");
            _initialized = true;
            // Patches are installed whether or not monitoring is enabled, so writer calls are
            // recorded into the ring either way.
            ApplyWriterAttributionPatches(harmony);

            if (_enabled?.Value != true)
            {
                _log?.LogInfo($"{LogTag} Disabled by config; no flags are monitored.");
                return;
            }

            // The backoff ceiling in this line is the last WarnBackoffSeconds entry, 40 s.
            _log?.LogInfo(
                $"{LogTag} Monitoring {FlagCount} local-player input flags " +
                $"(stuck threshold {StuckSeconds:0.#}s, then backing off to one line per " +
                $"{WarnBackoffSeconds[WarnBackoffSeconds.Length - 1]:0.#}s per episode).");
        }

        /// <summary>
        /// Because _initialized stays true, a later Initialize returns early and neither
        /// re-registers the tick nor resubscribes to the registry event. Harmony patches that were
        /// already installed stay in place.
        /// </summary>
        internal static void Shutdown()
        {
            ResetTracking();
            _actionAsset = null;
            _interactAction = null;
            _discardAction = null;
            _activateItemAction = null;
            _switchItemAction = null;
            _terminal = null;
            _nextTerminalLookupAt = 0f;
            _writerRingNext = 0;
            _writerRingCount = 0;
            // Unsubscribing stops registrations that arrive after shutdown from being patched.
            InputWatchdogWriterRegistry.TargetRegistered -= OnWriterTargetRegistered;
            _writerAttributionHarmony = null;
        }

        /// <summary>
        /// Runs once per registered tick: it samples ten flags and updates the edge timers, and it
        /// evaluates context, backoff and the report only when some flag is over threshold.
        /// </summary>
        internal static void Tick()
        {
            if (!_initialized || _enabled?.Value != true)
            {
                return;
            }

            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB player = round?.localPlayerController;
            if (player == null)
            {
                // No local player yet (title screen, or the scene is tearing down).
                // There is nothing to report until there is a player to observe.
                if (_anyTracked)
                {
                    // Clearing the timers means a flag still set when a player reappears is timed
                    // from that moment, not from before the gap.
                    ResetTracking();
                }
                return;
            }

            QuickMenuManager quickMenu = player.quickMenuManager;
            // Realtime is unaffected by Time.timeScale, so held durations are wall-clock seconds
            // even while the game is paused or slowed.
            float now = Time.realtimeSinceStartup;

            _current[FlagInSpecialInteractAnimation] = player.inSpecialInteractAnimation;
            _current[FlagEnteringSpecialAnimation] = player.enteringSpecialAnimation;
            _current[FlagIsGrabbingObjectAnimation] = player.isGrabbingObjectAnimation;
            _current[FlagDisableInteract] = player.disableInteract;
            _current[FlagDisableMoveInput] = player.disableMoveInput;
            _current[FlagDisableLookInput] = player.disableLookInput;
            _current[FlagActivatingItem] = player.activatingItem;
            _current[FlagTwoHanded] = player.twoHanded;
            _current[FlagInTerminalMenu] = player.inTerminalMenu;
            // With no quick menu manager, this flag reads as false.
            _current[FlagIsMenuOpen] = quickMenu != null && quickMenu.isMenuOpen;

            // Bit i is set when flag i is asserted; for example, inSpecialInteractAnimation plus
            // disableMoveInput gives 1 | 16 = 17.
            int assertedMask = 0;
            for (int i = 0; i < FlagCount; i++)
            {
                if (_current[i]) assertedMask |= 1 << i;
            }
            // The result is true only when all four seated-station bits are set: 57 or 57 | 64
            // matches, 17 does not.
            bool seatedStationMask = LocalInputStuckThreshold.IsSeatedStationMask(
                assertedMask, SeatedStationMask);
            // The release time is stamped only on the tick where the full set goes from complete
            // to incomplete; while it is complete the stamp is negative infinity.
            if (seatedStationMask) _seatedStationMaskReleasedAt = float.NegativeInfinity;
            else if (_seatedStationMaskComplete) _seatedStationMaskReleasedAt = now;
            _seatedStationMaskComplete = seatedStationMask;
            // Positive infinity when the set has not been released since it was last complete, or
            // never was.
            float secondsSinceSeatedRelease = now - _seatedStationMaskReleasedAt;

            bool anything = false;
            bool overThreshold = false;
            bool sawRisingEdge = false;

            // A flag that rose on this tick only starts its timer, so it cannot count as over
            // threshold until a later tick.
            for (int i = 0; i < FlagCount; i++)
            {
                if (_current[i])
                {
                    anything = true;
                    if (!_wasTrue[i])
                    {
                        _wasTrue[i] = true;
                        _trueSince[i] = now;
                        // Only the rising edge of inSpecialInteractAnimation triggers the writer
                        // and stack capture.
                        if (i == FlagInSpecialInteractAnimation) sawRisingEdge = true;
                    }
                    else if (LocalInputStuckThreshold.IsStuck(
                        (SeatedStationMask & (1 << i)) != 0,
                        seatedStationMask, now - _trueSince[i], secondsSinceSeatedRelease))
                    {
                        overThreshold = true;
                    }
                }
                else if (_wasTrue[i])
                {
                    // The duration is taken before the timer is reset, so the recovery line
                    // reports how long the flag was held.
                    float duration = now - _trueSince[i];
                    _wasTrue[i] = false;
                    _trueSince[i] = 0f;

                    // Only flags marked by a stuck report get a recovery line; ordinary short
                    // holds clear silently.
                    if (_reportedStuck[i])
                    {
                        _reportedStuck[i] = false;
                        LogCleared(i, duration, now);
                    }
                }
            }

            _anyTracked = anything;

            if (sawRisingEdge)
            {
                CaptureSpecialInteractRisingEdge(now);
            }

            // The common path ends here, so the terminal scan and the context checks run only
            // while something is over threshold.
            if (!overThreshold)
            {
                return;
            }

            // Context is evaluated once per warning, not once per flag.
            bool terminalUiOpen = ResolveTerminalInUse(now);

            int anomalousMask = 0;
            int longestIndex = -1;
            float longestDuration = 0f;
            for (int i = 0; i < FlagCount; i++)
            {
                // Refreshed for every flag, not only the anomalous ones, so the report can tag
                // each asserted flag as legitimate.
                _legitimate[i] = _current[i] && IsLegitimateContext(i, player, quickMenu, terminalUiOpen);

                if (!_current[i] || _legitimate[i])
                {
                    continue;
                }

                float duration = now - _trueSince[i];
                // The stuck test is repeated because overThreshold may have come from a flag that
                // is now excused by its context; only flags that are both unexplained and over
                // threshold enter the mask.
                if (!LocalInputStuckThreshold.IsStuck(
                    (SeatedStationMask & (1 << i)) != 0,
                    seatedStationMask, duration, secondsSinceSeatedRelease))
                {
                    continue;
                }

                // _stuckReportedAtWarning is cleared here and set again only if EmitStuckWarning
                // runs at warning level. A flag first marked during a throttled tick therefore
                // recovers at debug level.
                anomalousMask |= 1 << i;
                _reportedStuck[i] = true;
                _stuckReportedAtWarning[i] = false;
                if (duration > longestDuration)
                {
                    longestDuration = duration;
                    longestIndex = i;
                }
            }

            // Every over-threshold flag has a legitimate context, so the episode ends and the
            // backoff resets, letting a later anomaly warn at once.
            if (anomalousMask == 0)
            {
                _warnEpisodeMask = 0;
                _warnEpisodeStep = 0;
                return;
            }

            // The changed mask sets _nextWarnAt to now, so the check below passes and the new set
            // is reported on this tick.
            if (anomalousMask != _warnEpisodeMask)
            {
                // The set of anomalous flags changed: restart the backoff cadence.
                _warnEpisodeMask = anomalousMask;
                _warnEpisodeStep = 0;
                _nextWarnAt = now;
            }

            if (now < _nextWarnAt)
            {
                _suppressedClearLines++;
                return;
            }

            // Worked cadence for a steady episode starting at t: warnings at t, t+5, t+15, t+35
            // and t+75, then every 40 s. Once the step saturates at 4, the index stays clamped to
            // 3.
            int stepForDelay = _warnEpisodeStep;
            _warnEpisodeStep = Math.Min(stepForDelay + 1, WarnBackoffSeconds.Length);
            _nextWarnAt = now + WarnBackoffSeconds[Math.Min(stepForDelay, WarnBackoffSeconds.Length - 1)];

            // Not in ship phase and ship not yet landed is treated as the landing sequence, and
            // the report is then logged at debug level only.
            bool landingSequence = round != null && !round.inShipPhase && !round.shipHasLanded;
            EmitStuckWarning(player, quickMenu, now, longestIndex, longestDuration, terminalUiOpen, landingSequence, anomalousMask);
        }

        // -- writer attribution ---------------------------------------------------------------

        // Records each call of a listed writer in the ring, with the flag's value afterwards.
        private static void WriterAttributionPostfix(MethodBase __originalMethod)
        {
            // Harmony passes the patched method through the __originalMethod parameter name.
            // FlagAfter reads the local player's flag whichever player the patched call acted on.
            try
            {
                StartOfRound round = StartOfRound.Instance;
                PlayerControllerB local = round?.localPlayerController;
                // When the ring is full, this overwrites the oldest entry.
                _writerRing[_writerRingNext] = new WriterEvent
                {
                    Time = Time.realtimeSinceStartup,
                    Frame = Time.frameCount,
                    Label = DescribeMethod(__originalMethod),
                    FlagAfter = local != null && local.inSpecialInteractAnimation,
                };
                // Example: after the eighth write the cursor wraps from 7 to 0 and the count stays
                // at 8.
                _writerRingNext = (_writerRingNext + 1) % WriterRingSize;
                if (_writerRingCount < WriterRingSize) _writerRingCount++;
            }
            catch
            {
                // A diagnostic hook must never disturb the patched method.
            }
        }

        /// <summary>
        /// Built-in targets are patched first, then those already in InputWatchdogWriterRegistry,
        /// and then the event is subscribed so that later registrations are patched too.
        /// </summary>
        private static void ApplyWriterAttributionPatches(Harmony harmony)
        {
            if (harmony == null) return;
            _writerAttributionHarmony = harmony;

            int applied = 0;
            int unavailable = 0;
            // The built-in targets all carry a Type, so the type-name lookup in TryPatchWriter is
            // used only when owner is null.
            foreach ((Type owner, string typeName, string methodName) in WriterAttributionTargets)
            {
                if (TryPatchWriter(harmony, owner, typeName, methodName, "vanilla"))
                {
                    applied++;
                }
                else
                {
                    unavailable++;
                }
            }

            IReadOnlyList<InputWatchdogWriterTarget> targets = InputWatchdogWriterRegistry.Targets;
            for (int i = 0; i < targets.Count; i++)
            {
                if (TryPatchWriter(harmony, targets[i].Owner, null,
                    targets[i].MethodName, targets[i].FeatureLabel))
                    applied++;
                else unavailable++;
            }

            // Targets registered after this point are patched by OnWriterTargetRegistered but are
            // not added to the counts logged below.
            InputWatchdogWriterRegistry.TargetRegistered += OnWriterTargetRegistered;

            _log?.LogInfo(
                $"{LogTag} inSpecialInteractAnimation is a public field, so no setter hook exists; " +
                $"attribution runs off {applied} known writer method(s) ({unavailable} unavailable) plus a " +
                $"rising-edge stack capture.");
        }

        /// <summary>
        /// A null Harmony reference, either before Initialize or after Shutdown, leaves the target
        /// unpatched.
        /// </summary>
        private static void OnWriterTargetRegistered(InputWatchdogWriterTarget target)
        {
            Harmony harmony = _writerAttributionHarmony;
            if (harmony == null) return;
            TryPatchWriter(harmony, target.Owner, null, target.MethodName, target.FeatureLabel);
        }

        /// <summary>
        /// Returns true only when the postfix was attached. Missing, abstract and open-generic
        /// methods are skipped because Harmony cannot patch them, and exceptions are caught so one
        /// bad target does not stop the rest.
        /// </summary>
        private static bool TryPatchWriter(Harmony harmony, Type owner, string typeName, string methodName, string sourceLabel)
        {
            try
            {
                Type type = owner ?? AccessTools.TypeByName(typeName);
                MethodInfo original = type != null ? AccessTools.Method(type, methodName) : null;
                if (original == null || original.IsAbstract || original.ContainsGenericParameters)
                {
                    _log?.LogDebug($"{LogTag} Writer-attribution hook target not found ({sourceLabel}): {typeName ?? owner?.FullName}.{methodName}");
                    return false;
                }

                harmony.Patch(original,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(LocalInputStateWatchdog), nameof(WriterAttributionPostfix))));
                return true;
            }
            catch (Exception ex)
            {
                _log?.LogDebug($"{LogTag} Writer-attribution hook failed ({sourceLabel}) for {typeName ?? owner?.FullName}.{methodName}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns true when other player state explains why the flag is set. Tick calls it only
        /// for asserted flags, because the &amp;&amp; stops before this call when a flag is clear.
        /// </summary>
        private static bool IsLegitimateContext(int index, PlayerControllerB player, QuickMenuManager quickMenu, bool terminalUiOpen)
        {
            switch (index)
            {
                case FlagInSpecialInteractAnimation:
                    // Ladders, the shock minigame, vehicle and enemy animations and an in-use
                    // terminal are the contexts that explain a special interact animation.
                    return player.isClimbingLadder
                        || player.inShockingMinigame
                        || player.inVehicleAnimation
                        || player.inAnimationWithEnemy != null
                        || (player.inTerminalMenu && terminalUiOpen);

                case FlagEnteringSpecialAnimation:
                    return player.inVehicleAnimation || player.inAnimationWithEnemy != null;

                // Grabbing is never excused, so any grab held past the threshold is reported.
                case FlagIsGrabbingObjectAnimation:
                    return false;

                // disableInteract is never excused by context; only the seated-station ceiling in
                // LocalInputStuckThreshold can extend its threshold.
                case FlagDisableInteract:
                    return false;

                case FlagDisableMoveInput:
                case FlagDisableLookInput:
                    return player.isTypingChat
                        || player.inSpecialMenu
                        || player.isClimbingLadder
                        || player.inShockingMinigame
                        || player.inVehicleAnimation
                        || player.inAnimationWithEnemy != null
                        || (quickMenu != null && quickMenu.isMenuOpen)
                        || (player.inTerminalMenu && terminalUiOpen);

                case FlagActivatingItem:
                    // Excused while the held item reports it is in use, or during the shock
                    // minigame.
                    return player.inShockingMinigame
                        || (player.currentlyHeldObjectServer != null && player.currentlyHeldObjectServer.isBeingUsed);

                case FlagTwoHanded:
                    // Excused only while the held item's properties declare it two-handed; with no
                    // held item or no properties, the flag is anomalous.
                    return player.currentlyHeldObjectServer != null
                        && player.currentlyHeldObjectServer.itemProperties != null
                        && player.currentlyHeldObjectServer.itemProperties.twoHanded;

                case FlagInTerminalMenu:
                    // The terminal-menu flag counts only while the cached terminal reports it is
                    // in use.
                    return terminalUiOpen;

                case FlagIsMenuOpen:
                    // Any of three signals excuses the quick-menu flag: its container is active,
                    // an external latch is held, or the cursor is unlocked.
                    return (quickMenu != null && quickMenu.menuContainer != null && quickMenu.menuContainer.activeSelf)
                        || _externalMenuLatches > 0
                        // An unlocked cursor means some menu surface has the mouse.
                        || UnityEngine.Cursor.lockState == CursorLockMode.None;

                default:
                    return false;
            }
        }

        // -- cold paths ------------------------------------------------------------------------

        // Every asserted flag with its age and whether its context explains it, the
        // held item, the local action states, the player context and the writer ring.
        private static void EmitStuckWarning(
            PlayerControllerB player,
            QuickMenuManager quickMenu,
            float now,
            int longestIndex,
            float longestDuration,
            bool terminalUiOpen,
            bool landingSequence,
            int anomalousMask)
        {
            // The builder is shared with the rising-edge capture; both reset its length first, and
            // its 768-character capacity grows as needed.
            StringBuilder sb = _builder ?? (_builder = new StringBuilder(768));
            sb.Length = 0;

            sb.Append(LogTag)
                .Append(" Local input state stuck: longest ")
                .Append(longestIndex >= 0 ? FlagNames[longestIndex] : "<none>")
                .Append('=')
                .Append(longestDuration.ToString("0.0"))
                .Append("s. flags[");

            // All asserted flags are listed, not only the anomalous ones, each with its age and a
            // "(legit)" tag when its context explains it.
            bool first = true;
            for (int i = 0; i < FlagCount; i++)
            {
                if (!_current[i])
                {
                    continue;
                }

                if (!first)
                {
                    sb.Append(", ");
                }
                first = false;

                sb.Append(FlagNames[i]).Append('=').Append((now - _trueSince[i]).ToString("0.0")).Append('s');
                if (_legitimate[i])
                {
                    sb.Append("(legit)");
                }
            }

            sb.Append("] held=");
            AppendHeldItem(sb, player);

            sb.Append(" actions[");
            AppendActionStates(sb);
            // The context block prints the same player state IsLegitimateContext reads, so a
            // maintainer can see why each flag was or was not excused.
            sb.Append("] ctx[dead=").Append(player.isPlayerDead)
                .Append(" ladder=").Append(player.isClimbingLadder)
                .Append(" vehicle=").Append(player.inVehicleAnimation)
                .Append(" enemyAnim=").Append(player.inAnimationWithEnemy != null ? player.inAnimationWithEnemy.GetType().Name : "none")
                .Append(" shocking=").Append(player.inShockingMinigame)
                .Append(" specialMenu=").Append(player.inSpecialMenu)
                .Append(" typingChat=").Append(player.isTypingChat)
                .Append(" terminalInUse=").Append(terminalUiOpen)
                .Append(" quickMenuContainer=").Append(quickMenu != null && quickMenu.menuContainer != null && quickMenu.menuContainer.activeSelf)
                .Append(" extMenuLatches=").Append(_externalMenuLatches)
                .Append(" cursorLock=").Append(Cursor.lockState)
                .Append(" landingSequence=").Append(landingSequence)
                .Append(" sinking=").Append(player.sinkingValue.ToString("0.00")).Append("] upgrades[");

            ZENRIRIXUpgradesInputProbe.Append(sb, player);

            // Writer attribution: recent calls of the patched writers, oldest first.
            sb.Append("] writers[");
            AppendWriterRing(sb, now);
            sb.Append("] frame=").Append(Time.frameCount);

            // Only anomalous flags are marked, and only a warning logged outside the landing
            // sequence makes their recovery line info level.
            for (int i = 0; i < FlagCount; i++)
            {
                // The recovery line is promoted to info only when the warning itself was.
                if ((anomalousMask & (1 << i)) != 0)
                {
                    _stuckReportedAtWarning[i] = !landingSequence;
                }
            }

            if (landingSequence)
            {
                // Landing may hold input for a while, so it is reported at debug level only.
                _log?.LogDebug(sb.ToString());
                return;
            }
            // Setting this permanently enables rising-edge captures for the rest of the process.
            _stuckWarningFiredThisSession = true;
            _log?.LogWarning(sb.ToString());
        }

        /// <summary>
        /// The item name falls back to the held object's runtime type name when it has no
        /// properties or an empty name.
        /// </summary>
        private static void AppendHeldItem(StringBuilder sb, PlayerControllerB player)
        {
            GrabbableObject held = player.currentlyHeldObjectServer;
            if (held == null)
            {
                sb.Append("none");
                return;
            }

            Item item = held.itemProperties;
            sb.Append('\'').Append(item != null && !string.IsNullOrEmpty(item.itemName) ? item.itemName : held.GetType().Name)
                .Append("'(twoHandedItem=").Append(item != null && item.twoHanded)
                .Append(" isBeingUsed=").Append(held.isBeingUsed).Append(')');
        }

        private static void AppendActionStates(StringBuilder sb)
        {
            // Action lookup runs only on this cold path, never on the per-frame path.
            ResolveInputActions();
            AppendActionState(sb, "Interact", _interactAction);
            sb.Append(' ');
            AppendActionState(sb, "Discard", _discardAction);
            sb.Append(' ');
            AppendActionState(sb, "ActivateItem", _activateItemAction);
            sb.Append(' ');
            AppendActionState(sb, "SwitchItem", _switchItemAction);
        }

        private static void AppendActionState(StringBuilder sb, string name, InputAction action)
        {
            sb.Append(name).Append('=');
            if (action == null)
            {
                sb.Append("unresolved");
                return;
            }

            // A disabled action is printed in capitals so it stands out in the report.
            sb.Append(action.enabled ? "enabled" : "DISABLED");
        }

        private static void AppendWriterRing(StringBuilder sb, float now)
        {
            if (_writerRingCount == 0)
            {
                sb.Append("none seen");
                return;
            }

            // Index of the oldest entry: with next=3 and count=8 it is (3-8+8)%8 = 3; with next=3
            // and count=3 it is 0.
            int oldest = (_writerRingNext - _writerRingCount + WriterRingSize) % WriterRingSize;
            for (int i = 0; i < _writerRingCount; i++)
            {
                if (i > 0) sb.Append(", ");
                // Taken by ref so the struct is read in place rather than copied.
                ref WriterEvent ev = ref _writerRing[(oldest + i) % WriterRingSize];
                // Each entry shows how many seconds ago it ran, its frame and the local flag's
                // value just after the call.
                sb.Append(ev.Label).Append(" -").Append((now - ev.Time).ToString("0.0")).Append("s(f")
                    .Append(ev.Frame).Append(" flagAfter=").Append(ev.FlagAfter).Append(')');
            }
        }

        /// <summary>
        /// Allows at most one recovery line per second; lines that fall inside the window are only
        /// counted.
        /// </summary>
        private static void LogCleared(int index, float duration, float now)
        {
            if (now < _nextClearLogAt)
            {
                _suppressedClearLines++;
                return;
            }

            _nextClearLogAt = now + ClearLogIntervalSeconds;
            string suppressed = _suppressedClearLines > 0 ? $" (+{_suppressedClearLines} throttled)" : string.Empty;
            _suppressedClearLines = 0;

            string message = $"{LogTag} Recovered: {FlagNames[index]} cleared after {duration:0.0}s stuck " +
                $"(frame={Time.frameCount}, t={now:0.0}){suppressed}";

            // Info level only when the flag's stuck report went out at warning level; otherwise
            // debug.
            if (_stuckReportedAtWarning[index])
            {
                _log?.LogInfo(message);
            }
            else
            {
                _log?.LogDebug(message);
            }
            // Cleared so a later episode for this flag again starts at debug until it is warned at
            // warning level.
            _stuckReportedAtWarning[index] = false;
        }

        // Logs the writer ring and the observer stack on an inSpecialInteractAnimation
        // false->true edge, throttled and capped per session.
        private static void CaptureSpecialInteractRisingEdge(float now)
        {
            // Gating is delegated to ShouldCaptureRisingEdge; the time stamp and the counter
            // advance only when a capture is taken.
            if (!LocalInputStuckThreshold.ShouldCaptureRisingEdge(
                CoreDiagnostics.PerformanceTimingLogging,
                _stuckWarningFiredThisSession,
                _edgeCaptures,
                MaxEdgeCapturesPerSession,
                now,
                _lastEdgeCaptureAt,
                EdgeCaptureIntervalSeconds))
                return;
            _lastEdgeCaptureAt = now;
            _edgeCaptures++;

            StringBuilder sb = _builder ?? (_builder = new StringBuilder(768));
            sb.Length = 0;
            sb.Append(LogTag).Append(" inSpecialInteractAnimation false->true (frame=")
                .Append(Time.frameCount).Append(", t=").Append(now.ToString("0.00")).Append("). writers[");
            AppendWriterRing(sb, now);
            sb.Append("] observer stack: ");
            try
            {
                // The trace is taken from inside Tick, so it shows the code path that observed the
                // edge, not the code that wrote the flag; the writer ring covers that.
                sb.Append(new StackTrace(fNeedFileInfo: true).ToString());
            }
            catch (Exception ex)
            {
                sb.Append("<unavailable: ").Append(ex.Message).Append('>');
            }
            _log?.LogInfo(sb.ToString());
        }

        // Re-resolves the actions only when the player's action asset changes.
        private static void ResolveInputActions()
        {
            // Any missing link in the settings, PlayerInput and actions chain clears every cached
            // action.
            IngamePlayerSettings settings = IngamePlayerSettings.Instance;
            PlayerInput playerInput = settings != null ? settings.playerInput : null;
            InputActionAsset asset = playerInput != null ? playerInput.actions : null;
            if (asset == null)
            {
                _actionAsset = null;
                _interactAction = null;
                _discardAction = null;
                _activateItemAction = null;
                _switchItemAction = null;
                return;
            }

            // Reference equality keeps the cached actions while the asset instance is unchanged.
            if (ReferenceEquals(asset, _actionAsset))
            {
                return;
            }

            _actionAsset = asset;
            // Passing false makes FindAction return null instead of throwing when the name is
            // absent.
            _interactAction = asset.FindAction("Interact", false);
            _discardAction = asset.FindAction("Discard", false);
            _activateItemAction = asset.FindAction("ActivateItem", false);
            _switchItemAction = asset.FindAction("SwitchItem", false);
        }

        private static bool ResolveTerminalInUse(float now)
        {
            // A scan runs only when no terminal is cached and the one-second throttle has elapsed,
            // so a missing terminal costs at most one scan per second.
            if (_terminal == null && now >= _nextTerminalLookupAt)
            {
                _nextTerminalLookupAt = now + TerminalLookupIntervalSeconds;
                _terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            }
            return _terminal != null && _terminal.terminalInUse;
        }

        /// <summary>
        /// Labels are Type.Method, or just Method when there is no declaring type, and
        /// "&lt;unknown&gt;" for a null method.
        /// </summary>
        private static string DescribeMethod(MethodBase method)
        {
            if (method == null)
            {
                return "<unknown>";
            }

            if (_writerLabels.TryGetValue(method, out string cached))
            {
                return cached;
            }

            Type declaring = method.DeclaringType;
            string label = declaring != null ? $"{declaring.Name}.{method.Name}" : method.Name;
            _writerLabels[method] = label;
            return label;
        }

        /// <summary>
        /// Clears the timing, backoff and throttle state. It leaves the external latches, the
        /// edge-capture counters, the session warning flag, the writer ring and the cached lookups
        /// unchanged.
        /// </summary>
        private static void ResetTracking()
        {
            for (int i = 0; i < FlagCount; i++)
            {
                _current[i] = false;
                _wasTrue[i] = false;
                _trueSince[i] = 0f;
                _reportedStuck[i] = false;
                _legitimate[i] = false;
                _stuckReportedAtWarning[i] = false;
            }

            _anyTracked = false;
            _seatedStationMaskComplete = false;
            _seatedStationMaskReleasedAt = float.NegativeInfinity;
            _nextWarnAt = 0f;
            _warnEpisodeMask = 0;
            _warnEpisodeStep = 0;
            _nextClearLogAt = 0f;
            _suppressedClearLines = 0;
        }

        /// <summary>
        /// One writer call: its realtime, frame, label and the local player's
        /// inSpecialInteractAnimation value after the call.
        /// </summary>
        private struct WriterEvent
        {
            internal float Time;
            internal int Frame;
            internal string Label;
            internal bool FlagAfter;
        }
    }

    // Pure classifier seams; inputs are primitives only.
    internal static class LocalInputStuckThreshold
    {
        /// <summary>
        /// This value, not the watchdog's own StuckSeconds, decides the threshold; that other
        /// constant appears only in the startup log.
        /// </summary>
        internal const float StuckSeconds = 3f;

        // Ceiling for a flag of the seated-station set while the whole set is asserted.
        internal const float SeatedStationStuckSeconds = 600f;

        /// <summary>
        /// A zero mask never matches. Example: an asserted mask of 63 gives 63 &amp; 57 = 57, so it
        /// matches; 17 &amp; 57 = 17, so it does not.
        /// </summary>
        internal static bool IsSeatedStationMask(int assertedMask, int seatedStationMask)
            => seatedStationMask != 0 && (assertedMask & seatedStationMask) == seatedStationMask;

        /// <summary>
        /// Example: disableInteract while the full set is asserted gets 600 s; activatingItem, or
        /// disableInteract alone, gets 3 s.
        /// </summary>
        internal static float ThresholdSeconds(
            bool seatedStationFlag,
            bool seatedStationMaskComplete)
        {
            if (!(seatedStationFlag && seatedStationMaskComplete))
            {
                return StuckSeconds;
            }

            return SeatedStationStuckSeconds;
        }

        /// <summary>
        /// Checks the time threshold first, then holds seated-station flags back during a 3 s grace
        /// after the full set is released; flags outside the set are stuck once over 3 s.
        /// </summary>
        internal static bool IsStuck(
            bool seatedStationFlag,
            bool seatedStationMaskComplete,
            float heldSeconds,
            float secondsSinceSeatedRelease)
        {
            // Example: a seated-station flag held 4 s, 10 s after release, is stuck; the same flag
            // only 2 s after release is not.
            if (heldSeconds < ThresholdSeconds(
                    seatedStationFlag,
                    seatedStationMaskComplete))
            {
                return false;
            }

            // A seated-station flag gets a short grace after the full set was released.
            return !seatedStationFlag
                || seatedStationMaskComplete
                || secondsSinceSeatedRelease >= StuckSeconds;
        }

        // Captures only when timing logging is on or a stuck warning already fired,
        // bounded per session and by a minimum gap between captures.
        internal static bool ShouldCaptureRisingEdge(
            bool timingLoggingEnabled,
            bool stuckWarningFiredThisSession,
            int capturesSoFar,
            int maxCapturesPerSession,
            float now,
            float lastCaptureAt,
            float minGapSeconds)
        {
            // Without timing logging and before any stuck warning has fired, no capture is taken.
            if (!timingLoggingEnabled && !stuckWarningFiredThisSession)
            {
                return false;
            }

            // Example: with 12 captures already taken the result is false; with lastCaptureAt at
            // negative infinity the gap is infinite, so the first allowed capture always passes.
            return capturesSoFar < maxCapturesPerSession
                && now - lastCaptureAt >= minGapSeconds;
        }
    }
}
