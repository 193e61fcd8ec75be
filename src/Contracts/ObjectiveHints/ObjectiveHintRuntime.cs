/*
 * Runs the objective hints once per frame from UpdateRuntime. It first advances outline fades,
 * then ticks the glint and first-sight outline runtimes. While the local player is alive inside
 * the factory, it samples the locate objective every quarter second and feeds each reading to a
 * ContractPityTimer. A new BlinkSerial while Blinking opens a window with a HUD word pulse, a
 * sound and a Pity outline on the current targets, and cancels glint and first-sight effects on
 * them. Leaving Blinking lets that outline fade, while resets clear it at once.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;

namespace TelviVia.Contracts.ObjectiveHints
{
    internal static class ObjectiveHintRuntime
    {
        /// <summary>
        /// Sampling runs at most four times per second.
        /// </summary>
        private const float SampleIntervalSeconds = 0.25f;

        private static readonly ContractPityTimer Timer = new ContractPityTimer();
        private static readonly List<Component> Targets = new List<Component>(8);
        /// <summary>
        /// Targets from the last sample that had an unfound objective; comparing them with the
        /// fresh Targets reveals which ones disappeared.
        /// </summary>
        private static readonly List<Component> PreviousLocateTargets = new List<Component>(8);
        /// <summary>
        /// Targets judged as reached; they receive a glint when the row completes.
        /// </summary>
        private static readonly List<Component> LocatedTargets = new List<Component>(8);
        /// <summary>
        /// Snapshot of Targets taken when the current blink window opened.
        /// </summary>
        private static readonly List<Component> WindowTargets = new List<Component>(8);
        private static float _nextSampleAt;
        private static string _trackedRowKey;
        private static int _trackedFoundCount;
        /// <summary>
        /// Set to the negation of the last sample's unfound flag.
        /// </summary>
        private static bool _trackedRowUnfound;
        private static bool _glintFailureLogged;
        private static bool _firstSightOutlineFailureLogged;
        private static PlayerControllerB _timerPlayer;
        private static bool _windowOpen;
        /// <summary>
        /// BlinkSerial that opened the current window; a different serial while Blinking opens a
        /// new window.
        /// </summary>
        private static int _windowSerial;
        private static string _pulseKey;
        private static float _pulseUntil;
        /// <summary>
        /// Camera the Pity outline was shown on, or null when Show returned false.
        /// </summary>
        private static Camera _windowCamera;

        /// <summary>
        /// True while a window is open and the target is a window target, or is an ancestor or
        /// descendant of one.
        /// </summary>
        internal static bool IsPityBlinkActiveForTarget(Component target)
        {
            if (!_windowOpen || target == null) return false;
            Transform transform = target.transform;
            for (int i = 0; i < WindowTargets.Count; i++)
            {
                Component windowTarget = WindowTargets[i];
                if (windowTarget == null) continue;
                if (ReferenceEquals(target, windowTarget) || transform.IsChildOf(windowTarget.transform) ||
                    windowTarget.transform.IsChildOf(transform)) return true;
            }
            return false;
        }

        internal static void UpdateRuntime()
        {
            float now = UnityEngine.Time.unscaledTime;
            // Always advance an active halo's opacity before the configuration early-out, so a
            // setting flip can never strand the effect.
            ObjectiveHintOutlines.Tick(now);

            // With hints off, glint and first-sight are ticked as disabled, state resets only if a
            // window or timer phase is active, and the Pity outline is removed at once.
            if (ContractsBootstrap.ObjectiveHintsEnabled?.Value != true)
            {
                TickGlint(null, false);
                TickFirstSightOutline(null, false);
                if (_windowOpen || Timer.Phase != ContractPityTimerPhase.Waiting) ResetHints();
                ObjectiveHintOutlines.Clear(ObjectiveOutlineOwner.Pity);
                return;
            }
            GameNetworkManager network = GameNetworkManager.Instance;
            PlayerControllerB local = network != null && network.localPlayerController != null ?
                network.localPlayerController : null;
            // ResetHints sets _timerPlayer to null, so the new player is stored after it.
            if (!ReferenceEquals(local, _timerPlayer))
            {
                ResetHints();
                _timerPlayer = local;
            }

            bool alive = local != null && local.isPlayerControlled && !local.isPlayerDead;
            bool inside = alive && local.isInsideFactory;
            Camera gameplayCamera = alive ? local.gameplayCamera : null;
            TickGlint(gameplayCamera,
                      ContractsBootstrap.ObjectiveFirstSightGlintEnabled?.Value == true && alive);
            TickFirstSightOutline(gameplayCamera,
                                  ContractsBootstrap.ObjectiveFirstSightOutlineEnabled?.Value == true &&
                                  alive);
            // Applies only when a Pity outline was shown. The window closes when that camera has
            // been destroyed, the player is gone or the player now uses another camera.
            if (_windowOpen && !ReferenceEquals(_windowCamera, null))
            {
                if (_windowCamera == null || local == null || local.gameplayCamera != _windowCamera)
                {
                    CloseWindow();
                    Timer.Reset();
                }
            }

            ContractPityReading reading = ContractPityReading.NotSampled;
            string key = null;
            bool progressed = false;
            // Outside the factory, or between samples, the timer receives NotSampled.
            if (inside && now >= _nextSampleAt)
            {
                _nextSampleAt = now + SampleIntervalSeconds;
                reading = Sample(out key, out progressed, gameplayCamera);
            }

            var input = new ContractPityTimerInput
            {
                DeltaSeconds = UnityEngine.Time.unscaledDeltaTime,
                Enabled = true,
                LocalPlayerAlive = alive,
                LocalPlayerInside = inside,
                Reading = reading,
                ObjectiveKey = key,
                ObjectiveFound = progressed
            };
            var settings = new ContractPityTimerSettings(
                ContractsBootstrap.ObjectiveHintDelaySeconds.Value,
                ContractsBootstrap.ObjectiveHintBlinkSeconds.Value,
                ContractsBootstrap.ObjectiveHintRepeatSeconds.Value);
            // Any phase other than Blinking ends an open window, letting the outline fade through
            // Release.
            if (Timer.Tick(in input, in settings) != ContractPityTimerPhase.Blinking)
            {
                if (_windowOpen) FinishWindow(now);
                return;
            }
            if (!_windowOpen || Timer.BlinkSerial != _windowSerial)
            {
                // Opening already starts the pulse, so this frame returns early.
                OpenWindow(local, now);
                return;
            }
            // Re-sends the pulse only on sampled frames, about every quarter second.
            if (reading != ContractPityReading.NotSampled)
                ContractHudWordPulse.Begin(_pulseKey, _pulseUntil);
        }

        internal static void ResetRunState()
        {
            ResetHints();
            ObjectiveGlintRuntime.ResetRunState();
            FirstSightOutlineRuntime.ResetRunState();
        }

        /// <summary>
        /// CloseWindow removes the Pity outline immediately, rather than letting it fade.
        /// </summary>
        private static void ResetHints()
        {
            CloseWindow();
            Timer.Reset();
            Targets.Clear();
            PreviousLocateTargets.Clear();
            LocatedTargets.Clear();
            _nextSampleAt = 0f;
            _trackedRowKey = null;
            _trackedFoundCount = 0;
            _trackedRowUnfound = false;
            _timerPlayer = null;
        }

        /// <summary>
        /// Reads the locate row into Targets. When no row is returned, it resets tracking and
        /// reports NoObjective. Otherwise it compares this row and its found count with the
        /// previous sample to detect progress and completion.
        /// </summary>
        private static ContractPityReading Sample(out string key, out bool progressed,
                                                  Camera camera)
        {
            key = null;
            progressed = false;
            MoonContractState.PrepareLocateTileBounds();
            if (!MoonContractState.CollectLocateTargets(Targets, out string row, out bool unfound,
                                                        out int foundCount))
            {
                _trackedRowKey = null;
                _trackedFoundCount = 0;
                _trackedRowUnfound = false;
                PreviousLocateTargets.Clear();
                LocatedTargets.Clear();
                return ContractPityReading.NoObjective;
            }

            bool sameRow = _trackedRowKey != null &&
                           string.Equals(row, _trackedRowKey, System.StringComparison.Ordinal);
            // Located targets carry over only within the same row and while the tracked flag
            // stayed true.
            if (!sameRow || !_trackedRowUnfound) LocatedTargets.Clear();
            // Same row with a higher found count: tracked 2 and now 3 gives true.
            progressed = sameRow && foundCount > _trackedFoundCount;

            // On completion, targets that vanished since the last snapshot are counted as located
            // and receive a glint if still active.
            if (ObjectiveGlintTransition.IsCompleted(_trackedRowKey, _trackedRowUnfound,
                                                     _trackedFoundCount, row, unfound, foundCount))
            {
                RememberLocatedTargets(true, foundCount - _trackedFoundCount);
                for (int i = 0; i < LocatedTargets.Count; i++)
                {
                    Component target = LocatedTargets[i];
                    if (target != null && target.gameObject.activeInHierarchy) TryShowGlint(target, camera);
                }
            }
            else if (progressed && !unfound)
            {
                // Partial progress records vanished targets without showing a glint.
                RememberLocatedTargets(false, foundCount - _trackedFoundCount);
            }

            _trackedRowKey = row;
            _trackedFoundCount = foundCount;
            _trackedRowUnfound = !unfound;
            PreviousLocateTargets.Clear();
            // A row whose unfound flag is set yields NoObjective with no key, and no snapshot is
            // kept.
            if (unfound)
            {
                LocatedTargets.Clear();
                return ContractPityReading.NoObjective;
            }
            PreviousLocateTargets.AddRange(Targets);

            key = row;
            return Targets.Count > 0 ? ContractPityReading.TargetInside :
                ContractPityReading.TargetOutside;
        }

        /// <summary>
        /// Counts snapshot targets missing from Targets. For partial progress, more disappearances
        /// than the found-count increase means the row was reloaded, so nothing is recorded: a
        /// delta of 1 with 2 gone is ignored, and a delta of 1 with 1 gone is recorded. Only active
        /// targets not already listed are added.
        /// </summary>
        private static void RememberLocatedTargets(bool allFound, int progressDelta)
        {
            int disappeared = 0;
            for (int i = 0; i < PreviousLocateTargets.Count; i++)
            {
                Component previous = PreviousLocateTargets[i];
                if (previous != null && !Targets.Contains(previous)) disappeared++;
            }
            // An incremental result that removed or replaced a snapshot target is reloading the
            // row, not reaching it. A complete result is always a true terminal transition.
            if (!allFound && disappeared > progressDelta) return;
            for (int i = 0; i < PreviousLocateTargets.Count; i++)
            {
                Component previous = PreviousLocateTargets[i];
                if (previous != null && previous.gameObject.activeInHierarchy &&
                    !Targets.Contains(previous) && !LocatedTargets.Contains(previous))
                    LocatedTargets.Add(previous);
            }
        }

        private static void OpenWindow(PlayerControllerB local, float now)
        {
            // A window replaced by a new serial ends its pulse; Show below fades any previous Pity
            // entries not among the new targets.
            if (_windowOpen) EndWindow();
            WindowTargets.Clear();
            WindowTargets.AddRange(Targets);
            // Each cancel has its own try, so a failing glint runtime does not stop first-sight
            // outlines from being cancelled.
            try { ObjectiveGlintRuntime.CancelTargets(WindowTargets); }
            catch (System.Exception ex) { LogGlintFailure(ex); }
            try { FirstSightOutlineRuntime.CancelTargets(WindowTargets, now); }
            catch (System.Exception ex) { LogFirstSightOutlineFailure(ex); }
            _windowOpen = true;
            _windowSerial = Timer.BlinkSerial;
            _pulseKey = Timer.Key;
            // The pulse and the outline hold share the same end time, now plus the timer's
            // remaining blink.
            _pulseUntil = now + Timer.BlinkRemaining;
            ContractHudWordPulse.Begin(_pulseKey, _pulseUntil);
            ContractHudAudio.Play(ContractHudAudioKind.PityBlink);
            Camera camera = local != null ? local.gameplayCamera : null;
            _windowCamera = ObjectiveHintOutlines.Show(ObjectiveOutlineOwner.Pity, camera, Targets, now,
                                                       _pulseUntil) ?
                camera : null;
        }

        private static void TickGlint(Camera camera, bool enabled)
        {
            try { ObjectiveGlintRuntime.Tick(camera, enabled); }
            catch (System.Exception ex) { LogGlintFailure(ex); }
        }

        private static void TickFirstSightOutline(Camera camera, bool enabled)
        {
            try { FirstSightOutlineRuntime.Tick(camera, enabled); }
            catch (System.Exception ex) { LogFirstSightOutlineFailure(ex); }
        }

        /// <summary>
        /// Tells the glint whether the target is already covered by the open blink window.
        /// </summary>
        private static void TryShowGlint(Component target, Camera camera)
        {
            try { ObjectiveGlintRuntime.TryShow(target, camera, IsPityBlinkActiveForTarget(target)); }
            catch (System.Exception ex) { LogGlintFailure(ex); }
        }

        /// <summary>
        /// The flag is never reset, so only the first glint failure of the session is logged.
        /// </summary>
        private static void LogGlintFailure(System.Exception e)
        {
            if (_glintFailureLogged) return;
            _glintFailureLogged = true;
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts] Objective glint failed: {e}");
        }

        private static void LogFirstSightOutlineFailure(System.Exception e)
        {
            if (_firstSightOutlineFailureLogged) return;
            _firstSightOutlineFailureLogged = true;
            ContractsBootstrap.Log?.LogWarning($"[MoonContracts] First-sight outline failed: {e}");
        }

        private static void CloseWindow()
        {
            EndWindow();
            ObjectiveHintOutlines.Clear(ObjectiveOutlineOwner.Pity);
        }

        private static void FinishWindow(float now)
        {
            EndWindow();
            ObjectiveHintOutlines.Release(ObjectiveOutlineOwner.Pity, now);
        }

        /// <summary>
        /// Ends the HUD pulse and forgets window state without touching outlines; callers decide
        /// between clearing and fading them.
        /// </summary>
        private static void EndWindow()
        {
            if (_pulseKey != null) ContractHudWordPulse.End(_pulseKey);
            _pulseKey = null;
            _windowOpen = false;
            _windowCamera = null;
            WindowTargets.Clear();
        }
    }
}
