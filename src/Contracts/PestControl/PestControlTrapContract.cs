/*
 * Runs the Pest Control contract's trap for a round and provides debug hooks for it. On the
 * server, once the ship has landed under this contract, UpdateRuntime starts a coroutine that
 * steps a budgeted placement resolver across frames and times each step. The result then goes to
 * the site resolver, which either spawns the networked trap through TrySpawnResolved or withdraws
 * the contract through DisableUnsupportedRound. Static fields hold the round's coroutine handles,
 * reserved placement, active trap and latched progress, and ResetRunState stops, despawns and
 * releases all of them. A separate public class, called by reflection, probes placements and
 * builds, drops, raises or clears a networked or local-only trap, returning a text report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations._Shared;

namespace TelviVia.Contracts.PestControl
{
    /// <summary>
    /// All contract state is static, so it describes one round at a time and lasts until
    /// ResetRunState clears it.
    /// </summary>
    internal static class PestControlContract
    {
        // Spawn attempted at most once per round; the trap is touched only while this contract owns the round.
        private static bool _spawnAttempted;
        /// <summary>
        /// The coroutine is kept with the MonoBehaviour that started it, because StopCoroutine has
        /// to be called on that same host.
        /// </summary>
        private static Coroutine _spawnRoutine;
        private static MonoBehaviour _spawnHost;
        /// <summary>
        /// Audio preload handle and its host; _prepHost is set whenever preload is requested, even
        /// if no new routine starts.
        /// </summary>
        private static Coroutine _audioRoutine;
        private static MonoBehaviour _prepHost;
        /// <summary>
        /// The placement whose reservation this contract holds, kept so ResetRunState can release
        /// it.
        /// </summary>
        private static PestControlTrapPlacement _placement;
        /// <summary>
        /// Set by RegisterTrap or by a successful spawn; the ActiveTrap getter falls back to the
        /// controller's static Instance when this is null.
        /// </summary>
        private static PestControlTrapController _activeTrap;
        /// <summary>
        /// Becomes true once any capture is observed and stays true until reset; this counts as
        /// having located the trap.
        /// </summary>
        private static bool _captureSeen;
        private static bool _located;

        /// <summary>
        /// One recorder shared by every timed prep step; ReportPrepStep clears it after each step
        /// so sub-step timings never carry into the next report.
        /// </summary>
        private static readonly MoonContractStepRecorder PrepSteps = new MoonContractStepRecorder(16);

        /// <summary>
        /// Logs a step only when it took at least 0.5 ms, so a 0.3 ms audio step prints nothing,
        /// but the recorder is cleared either way.
        /// </summary>
        private static void ReportPrepStep(string step, long startTicks)
        {
            double ms = MoonContractStepRecorder.ElapsedMilliseconds(startTicks);
            if (ms >= 0.5)
            {
                StringBuilder sb = new StringBuilder(160);
                sb.Append("[MoonContracts.Timing] PestControl ").Append(step).Append(' ')
                  .Append(ms.ToString("0.00")).Append("ms:");
                PrepSteps.AppendTo(sb);
                ContractsBootstrap.Log?.LogInfo(sb.ToString());
            }
            PrepSteps.Clear();
        }
        /// <summary>
        /// Highest CapturedTotal seen this round, so the objective count never falls back if the
        /// trap despawns or reports less.
        /// </summary>
        private static int _capturedHighWater;
        /// <summary>
        /// Last resolved required-capture count, used once no live trap can report one.
        /// </summary>
        private static int _requiredLatched;

        // Distance margin over half the trap footprint, so "Located" means the local player came
        // close enough to plausibly see the trap.
        private const float LocateMarginMeters = 12f;

        /// <summary>
        /// One-way within a round: GetObjectives only ever sets it to true, and only ResetRunState
        /// clears it.
        /// </summary>
        internal static bool Located => _located;

        /// <summary>
        /// Prefers the trap recorded here, and otherwise uses the controller's static Instance, so
        /// a live trap is still found when none was registered.
        /// </summary>
        internal static PestControlTrapController ActiveTrap =>
            _activeTrap != null ? _activeTrap : PestControlTrapController.Instance;

        /// <summary>
        /// The spawn routine is stopped first so it cannot spawn a trap after the reset, then the
        /// trap is despawned, audio stopped, prepared poses dropped, and the reservation released.
        /// </summary>
        internal static void ResetRunState()
        {
            if (_spawnRoutine != null && _spawnHost != null)
            {
                _spawnHost.StopCoroutine(_spawnRoutine);
            }

            _spawnRoutine = null;
            _spawnHost = null;
            _spawnAttempted = false;
            _captureSeen = false;
            _located = false;
            _capturedHighWater = 0;
            _requiredLatched = 0;

            // Read through ActiveTrap before _activeTrap is cleared, so a trap known only through
            // Instance is also despawned; clients skip the despawn.
            PestControlTrapController trap = ActiveTrap;
            if (trap != null && IsServerRuntime())
            {
                PestControlTrapRegistry.TryDespawn(trap);
            }

            if (_prepHost != null && _audioRoutine != null)
            {
                _prepHost.StopCoroutine(_audioRoutine);
            }

            _audioRoutine = null;
            _prepHost = null;
            // Drop any round-prep poses that were never consumed (a dropped/cancelled round).
            PestControlTrapPlacer.ClearPreparedPoses();
            _activeTrap = null;
            if (_placement != null)
            {
                PestControlTrapPlacer.ReleaseReservation(_placement);
            }

            _placement = null;
        }

        /// <summary>
        /// A null argument is ignored, so it never clears the current trap.
        /// </summary>
        internal static void RegisterTrap(PestControlTrapController trap)
        {
            if (trap != null)
            {
                _activeTrap = trap;
            }
        }

        /// <summary>
        /// Clears only when the same trap unregisters, so a late call from an older trap cannot
        /// drop a newer one.
        /// </summary>
        internal static void UnregisterTrap(PestControlTrapController trap)
        {
            if (_activeTrap == trap)
            {
                _activeTrap = null;
            }
        }

        /// <summary>
        /// Starts at most one spawn routine per round: it needs an active round and server role,
        /// and it stops if a spawn was already attempted, is running, or a trap already exists.
        /// </summary>
        internal static void UpdateRuntime()
        {
            if (!IsRuntimeActive() || !IsServerRuntime())
            {
                return;
            }

            // Spawn is host/server authoritative.
            if (_spawnAttempted || _spawnRoutine != null || ActiveTrap != null)
            {
                return;
            }

            // Prefers RoundManager as the coroutine host and falls back to StartOfRound; the cast
            // gives both branches a common MonoBehaviour type.
            MonoBehaviour host = RoundManager.Instance != null
                ? (MonoBehaviour)RoundManager.Instance
                : StartOfRound.Instance;
            if (host == null)
            {
                return;
            }

            // Set before the routine starts and cleared only by ResetRunState, so even a failed
            // spawn is never retried in the same round.
            _spawnAttempted = true;
            _spawnHost = host;
            _spawnRoutine = host.StartCoroutine(SpawnProductionTrap());
        }

        /// <summary>
        /// Counts a trap as spawned only once its footprint is positive. The order matters: it
        /// raises the high-water count, then resolves and latches the required count, then updates
        /// Located. Example: a trap that reached 3 captures and then despawns still reports 3.
        /// </summary>
        internal static List<MoonContractObjective> GetObjectives()
        {
            PestControlTrapController trap = ActiveTrap;
            bool spawned = trap != null && trap.FootprintMeters > 0f;
            int required;
            if (spawned)
            {
                _capturedHighWater = Math.Max(_capturedHighWater, trap.CapturedTotal);
            }

            required = GetCapturesRequired();
            if (spawned && trap.CapturedTotal > 0)
            {
                _captureSeen = true;
            }

            // Located can come from a capture alone, even if the local player never went near the
            // trap, or from the player being within reach.
            if (!_located && (_captureSeen || (spawned && LocalPlayerHasReachedTrap(trap))))
            {
                _located = true;
            }

            return PestControlObjectiveLines.Build(_located, _capturedHighWater, required);
        }

        /// <summary>
        /// With a live trap, uses the trap's own CapturesRequired when positive and otherwise the
        /// moon's configured value, clamps it and latches it. With no trap, returns the latched
        /// value, or the unclamped moon value if none was ever latched.
        /// </summary>
        internal static int GetCapturesRequired()
        {
            PestControlTrapController trap = ActiveTrap;
            if (trap != null && trap.FootprintMeters > 0f)
            {
                int served = trap.CapturesRequired;
                _requiredLatched = served > 0
                    ? PestControlCaptureProgress.ClampRequired(served)
                    : PestControlCaptureProgress.ClampRequired(
                        MoonContractState.GetPestControlCapturesRequiredForCurrentMoon());
                return _requiredLatched;
            }

            return _requiredLatched > 0
                ? _requiredLatched
                : MoonContractState.GetPestControlCapturesRequiredForCurrentMoon();
        }

        /// <summary>
        /// Compares squared distances to avoid a square root. Example: an 8 m footprint gives 4 +
        /// 12 = 16 m, so the player counts within 16 m of MarkerPosition (sqrMagnitude ≤ 256). The
        /// distance is full 3D, so height counts.
        /// </summary>
        private static bool LocalPlayerHasReachedTrap(PestControlTrapController trap)
        {
            if (trap == null)
            {
                return false;
            }

            PlayerControllerB player = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;
            // Dead or uncontrolled local players never mark the trap as located.
            if (player == null || player.isPlayerDead || !player.isPlayerControlled)
            {
                return false;
            }

            float radius = trap.FootprintMeters * 0.5f + LocateMarginMeters;
            return (player.transform.position - trap.MarkerPosition).sqrMagnitude
                <= radius * radius;
        }

        // Streams the trap audio in ahead of the spawn, so the spawn finds everything loaded.
        internal static void PreloadTrapAudio()
        {
            // Does nothing unless the current contract is Pest Control.
            if (MoonContractState.GetCurrentContract() != MoonContractType.PestControl)
            {
                return;
            }

            StartOfRound host = StartOfRound.Instance;
            if (host == null)
            {
                return;
            }

            _prepHost = host;

            // Starts no second routine while one is running or once the audio has finished
            // loading.
            if (_audioRoutine == null && !PestControlTrapAudio.IsLoaded)
            {
                _audioRoutine = host.StartCoroutine(PreloadTrapAudioRoutine());
            }
        }

        /// <summary>
        /// Waits a frame before each LoadNext call, so loading runs one step per frame until
        /// LoadNext returns false; each step is timed and reported as "audio".
        /// </summary>
        private static IEnumerator PreloadTrapAudioRoutine()
        {
            bool moreAudio = true;

            while (moreAudio)
            {
                yield return null;
                long stepStart = MoonContractStepRecorder.Timestamp();
                using (new MoonContractTimingScope.Collection(PrepSteps.Recorder))
                {
                    moreAudio = PestControlTrapAudio.LoadNext();
                }
                ReportPrepStep("audio", stepStart);
            }

            // Cleared on normal completion so a later PreloadTrapAudio can start again;
            // ResetRunState clears it itself when it stops the routine early.
            _audioRoutine = null;
        }

        // Runs on the host after landing: drives the budgeted placement resolver across frames, then
        // hands the result to the site resolver, which spawns the trap or withdraws the contract.
        private static IEnumerator SpawnProductionTrap()
        {
            // The resolver hands its placement back through this callback rather than through the
            // iterator.
            PestControlTrapPlacement resolved = null;
            IEnumerator resolver =
                PestControlTrapPlacer.ResolveProductionBudgeted(value => resolved = value, true);
            Exception failure = null;

            // The resolver is driven by hand because C# forbids yield return inside a try block
            // that has a catch clause. This way each MoveNext can be caught on its own while the
            // resolver's yielded values still pass through to Unity.
            while (true)
            {
                bool more = false;
                object yielded = null;
                long stepStart = MoonContractStepRecorder.Timestamp();
                try
                {
                    using (new MoonContractTimingScope.Collection(PrepSteps.Recorder))
                    {
                        more = resolver.MoveNext();
                    }
                    if (more)
                    {
                        yielded = resolver.Current;
                    }
                }
                catch (Exception e)
                {
                    failure = e;
                }
                // Reported after every step, including the last or failing one, so each report
                // covers exactly one MoveNext.
                ReportPrepStep("placement", stepStart);

                if (failure != null || !more)
                {
                    break;
                }

                yield return yielded;
            }

            // After a successful resolve the placement is recorded and the routine waits one more
            // frame before completing the round.
            if (failure == null && resolved != null)
            {
                _placement = resolved;
                yield return null;
            }

            // Cleared before the outcome branches so ResetRunState won't stop a finished routine;
            // _spawnAttempted stays true so UpdateRuntime won't start another.
            _spawnRoutine = null;
            _spawnHost = null;

            // On failure the contract is withdrawn for the round rather than retried.
            if (failure != null)
            {
                // Release any hold taken before the resolver threw.
                if (resolved != null)
                {
                    PestControlTrapPlacer.ReleaseReservation(resolved);
                }

                ContractsBootstrap.Log?.LogError(
                    $"[MoonContracts.PestControl] Placement resolver failed: {failure}");
                DisableUnsupportedRound("the production placement resolver failed");
                yield break;
            }

            // If the ship left or the contract changed while resolving, the reservation is
            // released and nothing spawns.
            if (!IsRuntimeActive())
            {
                if (resolved != null)
                {
                    PestControlTrapPlacer.ReleaseReservation(resolved);
                }

                yield break;
            }

            long spawnStart = MoonContractStepRecorder.Timestamp();
            using (new MoonContractTimingScope.Collection(PrepSteps.Recorder))
            {
                // The site resolver receives the placement, which may be null, together with the
                // spawn and withdraw callbacks; the spawn is timed as the "spawn" step.
                PestControlSiteResolver.CompleteRound(
                    resolved,
                    TrySpawnResolved,
                    DisableUnsupportedRound);
            }
            ReportPrepStep("spawn", spawnStart);
        }

        // Spawns the networked trap for the reserved placement; releases the reservation when the
        // spawn fails.
        private static bool TrySpawnResolved(PestControlTrapPlacement resolved)
        {
            // Recorded before the spawn attempt so a reset during it can still release the
            // reservation; cleared again if the spawn fails.
            _placement = resolved;
            // Used only for the log line, where a '\0' tier is printed as '-'.
            char riskTier = MoonContractState.GetCurrentRiskTier();
            // The moon's configured value is passed unclamped; the log reports the trap's own
            // CapturesRequired afterwards.
            int capturesRequired = MoonContractState.GetPestControlCapturesRequiredForCurrentMoon();
            PestControlTrapController root = null;
            try
            {
                using (new MoonContractTimingScope("PestControl.Spawn"))
                {
                    root = PestControlTrapRegistry.TrySpawn(resolved, capturesRequired);
                }
            }
            catch (Exception e)
            {
                ContractsBootstrap.Log?.LogError(
                    $"[MoonContracts.PestControl] Network trap spawn threw: {e}");
            }

            // A thrown spawn is treated like a null result: the reservation is released and false
            // is returned, leaving the caller to decide on withdrawal.
            if (root == null)
            {
                PestControlTrapPlacer.ReleaseReservation(resolved);
                _placement = null;
                return false;
            }

            _activeTrap = root;

            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.PestControl] Contract trap ready source='{resolved.PlacementSource}' " +
                $"center={resolved.Center} readiness='{resolved.ReadinessStatus}' " +
                $"risk={(riskTier == '\0' ? '-' : riskTier)} capturesRequired={root.CapturesRequired}.");
            return true;
        }

        /// <summary>
        /// Marks the spawn as attempted so nothing retries this round, asks the contract state to
        /// withdraw Pest Control, and logs whether the fallback was applied.
        /// </summary>
        private static void DisableUnsupportedRound(string reason)
        {
            _spawnAttempted = true;
            bool fallback = MoonContractState.DisableCurrentContractForRound(
                MoonContractType.PestControl,
                reason);
            ContractsBootstrap.Log?.LogWarning(
                "[MoonContracts.PestControl] PEST_TRAP_FAILURE this moon cannot host the containment rig " +
                $"(reason='{reason}'); the directive is withdrawn and fallback=Salvage applied={fallback}.");
        }

        /// <summary>
        /// All of these must hold: a StartOfRound exists, Pest Control is the current contract, and
        /// the ship has landed, is not in ship phase and is not leaving.
        /// </summary>
        private static bool IsRuntimeActive()
        {
            StartOfRound start = StartOfRound.Instance;
            return start != null &&
                MoonContractState.GetCurrentContract() == MoonContractType.PestControl &&
                start.shipHasLanded &&
                !start.inShipPhase &&
                !start.shipIsLeaving;
        }

        // True on the server or host; falls back to the shared role check.
        internal static bool IsServerRuntime()
        {
            // The checks run in order and the first that passes returns true; the shared role
            // check is used only when neither manager reports server.
            NetworkManager manager = NetworkManager.Singleton;
            if (manager != null && manager.IsServer)
            {
                return true;
            }

            RoundManager round = RoundManager.Instance;
            if (round != null && round.IsServer)
            {
                return true;
            }

            return NetRole.IsServerOrHost();
        }
    }

    /// <summary>
    /// Manual probe/preview hooks for the Pest Control trap placement, meant to be invoked by reflection:
    ///
    ///   typeof(PestControlDebugApi).GetMethod("RunPlacementProbe").Invoke(null, null);
    ///   typeof(PestControlDebugApi).GetMethod("ClearVisualization").Invoke(null, null);
    ///   typeof(PestControlDebugApi).GetMethod("BuildTrapPreview").Invoke(null, null);
    /// </summary>
    public static class PestControlDebugApi
    {
        /// <summary>
        /// Resolves a placement at once rather than across frames, draws its debug visual, and
        /// returns the placement summary with the visual's color key.
        /// </summary>
        public static string RunPlacementProbe()
        {
            PestControlTrapPlacer.TryResolveImmediate(out PestControlTrapPlacement placement, false);
            if (placement == null)
            {
                return "Pest Control probe: probe returned nothing (no dungeon?).";
            }

            PestControlPlacementDebugVisual.Build(placement);
            return placement.BuildSummary() + "\n  " + PestControlPlacementDebugVisual.ColorKey;
        }

        public static string ClearVisualization()
        {
            PestControlPlacementDebugVisual.Clear();
            return "Pest Control placement visualization cleared.";
        }

        /// <summary>
        /// Builds the trap for a production-valid Pest Control placement. Refuses (spawning nothing)
        /// when there is no placement result, the placement is not production-valid, or its reservation
        /// fails. On a listening server it spawns the networked trap; otherwise it assembles a
        /// local-only preview.
        /// </summary>
        public static string BuildTrapPreview()
        {
            // Clears the placement visual first, so only the built trap remains on screen.
            PestControlPlacementDebugVisual.Clear();

            // Reuses the last resolver result when it has one; otherwise runs an immediate probe.
            PestControlTrapPlacement placement = PestControlTrapPlacer.LastResult;
            bool reused = placement != null && placement.HasResult;
            if (!reused)
            {
                PestControlTrapPlacer.TryResolveImmediate(out placement, false);
            }

            if (placement == null || !placement.HasResult)
            {
                return "Pest Control trap: no placement available (run RunPlacementProbe first, or the probe found nothing).";
            }

            // Refusals go in order: no result, then not production-valid, then failed reservation.
            // Each returns before anything is built.
            if (!placement.IsProductionValid)
            {
                return "Pest Control trap: production placement REJECTED; nothing spawned. " +
                    placement.BuildProductionValiditySummary(false);
            }

            // On success the reservation stays held, and is released here only if the networked
            // spawn fails; ClearTrapPreview releases the last result's reservation.
            bool reserved = PestControlTrapPlacer.TryReservePlacement(placement);
            if (!reserved)
            {
                return "Pest Control trap: production reservation REJECTED; nothing spawned. " +
                    placement.BuildProductionValiditySummary(true);
            }

            // Requires a listening server here, stricter than the contract's IsServerRuntime.
            if (IsServer())
            {
                // Despawn any live controller first so the harness can be re-run between placements.
                PestControlTrapController existing = PestControlTrapController.Instance;
                if (existing != null)
                {
                    PestControlTrapRegistry.TryDespawn(existing);
                }

                PestControlTrapController root = PestControlTrapRegistry.TrySpawn(
                    placement,
                    MoonContractState.GetPestControlCapturesRequiredForCurrentMoon());
                if (root == null)
                {
                    PestControlTrapPlacer.ReleaseReservation(placement);
                    return "Pest Control trap: networked spawn failed (prefab registration or NetworkManager problem).";
                }

                return "Pest Control trap spawned NETWORKED (production-valid)\n" +
                    Describe(placement, reused, reserved) +
                    $"\n  lever      = in-world InteractTrigger (state {root.State})";
            }

            // Not a server: assemble a local-only preview instead.
            PestControlTrapPreview preview = PestControlTrapAssembler.BuildLocalPreview(placement);
            if (preview == null)
            {
                return "Pest Control trap: local assembly failed for the resolved placement.";
            }

            return "Pest Control trap built LOCAL-ONLY (production-valid, not host or not in a round — no colliders, no working lever)\n" +
                Describe(placement, reused, reserved) +
                $"\n  panels     = {preview.PanelsPerSide} per side ({preview.PanelsPerSide * 4} total)" +
                DescribeLocalLever(preview);
        }

        /// <summary>
        /// Builds a local-only preview at the resolved placement, skipping the production validity and
        /// reservation checks. Diagnostic only: no reservation, colliders or network spawn.
        /// </summary>
        public static string BuildUnsafeTrapPreview()
        {
            // Differs from BuildTrapPreview by skipping the validity and reservation checks, and
            // by refusing while a networked trap exists.
            PestControlPlacementDebugVisual.Clear();

            // Refuse while a networked trap exists.
            if (PestControlTrapController.Instance != null)
            {
                return "Pest Control unsafe preview refused: clear the networked trap first.";
            }

            PestControlTrapPlacement placement = PestControlTrapPlacer.LastResult;
            bool reused = placement != null && placement.HasResult;
            if (!reused)
            {
                PestControlTrapPlacer.TryResolveImmediate(out placement, false);
            }

            if (placement == null || !placement.HasResult)
            {
                return "Pest Control unsafe preview: no placement result available.";
            }

            PestControlTrapPreview preview = PestControlTrapAssembler.BuildLocalPreview(placement);
            if (preview == null)
            {
                return "Pest Control unsafe preview: local assembly failed.";
            }

            // The validity summary is still shown, so the report says why a production build would
            // have been refused.
            return "Pest Control trap built UNSAFE LOCAL-ONLY (diagnostic override; no reservation, colliders, or network spawn)\n" +
                Describe(placement, reused, reserved: false) +
                "\n  production = " + placement.BuildProductionValiditySummary(false) +
                $"\n  panels     = {preview.PanelsPerSide} per side ({preview.PanelsPerSide * 4} total)" +
                DescribeLocalLever(preview);
        }

        // Drops the networked trap (a client asks the host to pull the lever); otherwise drops the
        // local preview.
        public static string DropTrapPreview()
        {
            // A networked trap takes precedence over any local preview.
            PestControlTrapController root = PestControlTrapController.Instance;
            if (root != null)
            {
                if (!IsServer())
                {
                    // Drop and Raise both send the same lever-pull request from a client; the host
                    // decides what the pull does.
                    root.PullLeverServerRpc();
                    return "Pest Control trap: pull request sent to the host.";
                }

                // The server path reports why a drop was refused from the trap's current state, or
                // the capture line when the drop starts.
                return !root.ServerRequestDrop()
                    ? "Pest Control trap: drop ignored — " + DescribeBlockedState(root) + "."
                    : "Pest Control trap: dropping. " + CaptureLine(root);
            }

            PestControlTrapPreview preview = PestControlTrapAssembler.Current;
            if (preview == null)
            {
                return "Pest Control trap: nothing built (call BuildTrapPreview first).";
            }

            // The local preview drops without capturing anything; a refusal reports its reason and
            // state.
            return preview.TryDrop(out string reason)
                ? "Pest Control trap: dropping (local preview, no capture)."
                : $"Pest Control trap: local drop ignored — {reason} (state {preview.State}).";
        }

        // Winches the networked trap back to rest (a client asks the host to pull the lever);
        // otherwise raises the local preview.
        public static string RaiseTrapPreview()
        {
            PestControlTrapController root = PestControlTrapController.Instance;
            if (root != null)
            {
                if (!IsServer())
                {
                    root.PullLeverServerRpc();
                    return "Pest Control trap: pull request sent to the host.";
                }

                // A refused raise reports the trap's blocking state; an accepted one also prints
                // the capture line.
                return !root.ServerRequestRaise()
                    ? "Pest Control trap: raise ignored — " + DescribeBlockedState(root) + "."
                    : $"Pest Control trap: winching back to rest ({2f:0.0}s), " +
                        $"then {10f:0}s rearm. " + CaptureLine(root);
            }

            PestControlTrapPreview preview = PestControlTrapAssembler.Current;
            if (preview == null)
            {
                return "Pest Control trap: nothing built (call BuildTrapPreview first).";
            }

            return preview.TryRaise(out string reason)
                ? "Pest Control trap: winching back to rest (local preview)."
                : $"Pest Control trap: local raise ignored — {reason} (state {preview.State}).";
        }

        // Despawns the networked trap, destroys the local preview and releases the last placement's
        // reservation.
        public static string ClearTrapPreview()
        {
            // The capture line is read before the despawn, because the controller is gone
            // afterwards.
            PestControlTrapController authoredRoot = PestControlTrapController.Instance;
            string captureStatus = authoredRoot != null ? CaptureLine(authoredRoot) : string.Empty;
            bool despawned = authoredRoot != null && PestControlTrapRegistry.TryDespawn(authoredRoot);
            // Records whether a local preview existed before Clear destroys it, so the report can
            // say so.
            bool cleared = PestControlTrapAssembler.IsBuilt;
            PestControlTrapAssembler.Clear();
            // Releases the reservation of the last resolver result, whichever build path held it.
            bool released = PestControlTrapPlacer.ReleaseReservation(PestControlTrapPlacer.LastResult);
            if (!despawned && !cleared && !released)
            {
                return "Pest Control trap: nothing to clear.";
            }

            // When both a networked trap and a local preview existed, the report names only the
            // despawn.
            string torn = despawned ? "despawned" : cleared ? "local preview destroyed" : "none";
            return $"Pest Control trap cleared (trap={torn}, reservation={(released ? "released" : "none held")}). {captureStatus}";
        }

        /// <summary>
        /// Shared report block: placement source, tile, center and yaw, footprint and reservation
        /// state.
        /// </summary>
        private static string Describe(PestControlTrapPlacement placement, bool reused, bool reserved)
        {
            return "  placement  = " + (reused ? "reused last probe" : "fresh probe") +
                ", tile " + placement.TileName + "\n" +
                $"  center     = ({placement.Center.x:0.00}, {placement.Center.y:0.00}, {placement.Center.z:0.00}) yaw {placement.Yaw:0.0}deg\n" +
                $"  footprint  = {placement.FootprintMeters:0.00}m square\n" +
                "  reservation= " + (reserved ? "held" : "FAILED") + " — " + placement.ReservationStatus;
        }

        // Reports where the local preview put its lever, if it built one.
        private static string DescribeLocalLever(PestControlTrapPreview preview)
        {
            // A null LeverArm means the assembler built no lever for this placement.
            return preview.LeverArm == null
                ? "\n  lever      = none built (the placement has no validated lever pose)"
                : $"\n  lever      = ({preview.LeverPosition.x:0.00}, {preview.LeverPosition.y:0.00}, {preview.LeverPosition.z:0.00}) " +
                    "at the placement's validated pose";
        }

        /// <summary>
        /// Reports none until at least one capture; the required count prefers the trap's value
        /// over the moon's, as decided by ResolveRequired.
        /// </summary>
        private static string CaptureLine(PestControlTrapController controller)
        {
            if (controller == null || controller.CapturedTotal <= 0)
            {
                return "CAPTURED: none";
            }

            int required = PestControlCaptureProgress.ResolveRequired(
                controller.CapturesRequired,
                MoonContractState.GetPestControlCapturesRequiredForCurrentMoon());
            return $"CAPTURED: {controller.LastCaptureSummary} (total {controller.CapturedTotal}/{required})";
        }

        /// <summary>
        /// Explains why a drop or raise was refused; any state not listed is reported as armed and
        /// waiting.
        /// </summary>
        private static string DescribeBlockedState(PestControlTrapController controller) =>
            controller.State switch
            {
                PestControlTrapController.TrapState.Dropping => "already dropping",
                PestControlTrapController.TrapState.Dropped => "already dropped (raise it first)",
                PestControlTrapController.TrapState.Raising => "winching",
                PestControlTrapController.TrapState.Rearming =>
                    $"rearming (up to {10f:0}s)",
                _ => "armed and waiting"
            };

        /// <summary>
        /// True only when a NetworkManager exists, is listening and is the server, with no fallback
        /// check.
        /// </summary>
        private static bool IsServer()
        {
            NetworkManager manager = NetworkManager.Singleton;
            return manager != null && manager.IsListening && manager.IsServer;
        }
    }
}
