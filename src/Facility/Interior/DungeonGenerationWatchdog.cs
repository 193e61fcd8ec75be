using System;
using System.Diagnostics;
using System.Text;
using BepInEx.Configuration;
using TelviVia.Bootstrap;
using Debug = UnityEngine.Debug;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace TelviVia.Facility.Interior
{
    /// <summary>
    ///     Stall watchdog for DunGen floor generation. The Generate prefix opens the attempt's diagnostics; while
    ///     generation runs, a 250 ms beat logs the status and proxy/built tile counts when timing logging is on,
    ///     and each status transition writes one line. When the attempt settles - Complete or Failed - one summary
    ///     names the outcome, attempt count, total time, tile and room counts and the per-step times of the
    ///     DunGen GenerationStats. On the host, an acknowledgement watch logs every five seconds while it waits on
    ///     clients and names the clients that have not acknowledged.
    ///
    ///     Diagnostics only, apart from the optional dungeon size soft cap.
    /// </summary>
    internal static class DungeonGenerationWatchdog
    {
        /// <summary>
        ///     Seconds between the host's warnings while it waits on floor-generation acknowledgements.
        /// </summary>
        private const float AckWatchdogIntervalSeconds = 5f;

        private const string Tag = "[MoonContracts.GenWatch]";

        /// <summary>
        ///     Stopwatch so the reported total time is independent of Time.timeScale.
        /// </summary>
        private static readonly Stopwatch GenerationTimer = new Stopwatch();

        /// <summary>
        ///     Beat schedule for the attempt heartbeat, paced in wall-clock realtimeSinceStartup. Created once; it
        ///     allocates nothing and holds plain numbers.
        /// </summary>
        private static readonly DungeonGenerationBeatSchedule Beats = new DungeonGenerationBeatSchedule();

        private static DunGen.DungeonGenerator _generator;
        private static string _role = "unknown";
        private static DunGen.GenerationStatus _lastLoggedStatus;
        private static bool _summaryLogged;

        private static bool _ackWatchActive;
        private static float _nextAckLogAt;
        private static readonly Stopwatch AckTimer = new Stopwatch();

        /// <summary>
        ///     Reused outstanding-client id list, so describing the outstanding clients allocates no new list. The
        ///     names join in place for the log line.
        /// </summary>
        private static readonly System.Collections.Generic.List<ulong> OutstandingClientIds = new System.Collections.Generic.List<ulong>(4);

        private static readonly StringBuilder OutstandingBuilder = new StringBuilder(128);

        /// <summary>
        ///     A single shared delegate instance for the generator's event, so BeginGeneration and Detach always
        ///     subtract the same delegate and never allocate one per generation.
        /// </summary>
        private static readonly DunGen.GenerationStatusDelegate StatusHandler = OnGenerationStatusChanged;

        /// <summary>
        ///     Clears everything from the previous run.
        /// </summary>
        internal static void ResetRunState(string reason)
        {
            // The reset line is logged only when something was actually being watched, so idle
            // resets stay quiet.
            var hadState = _generator != null || _ackWatchActive;
            if (hadState)
            {
                ContractsBootstrap.Log?.LogInfo($"{Tag} Generation diagnostics reset ({reason}).");
            }

            Detach();
            GenerationTimer.Reset();
            AckTimer.Reset();
            _ackWatchActive = false;
            Beats.ResetCount();
            _summaryLogged = false;
            OutstandingClientIds.Clear();
        }

        /// <summary>
        ///     Watches the attempt the generator is about to run. Called from the Generate prefix. A new Generate()
        ///     call replaces any earlier subscription because Detach runs first, so watchers never stack.
        /// </summary>
        internal static void BeginGeneration(DunGen.DungeonGenerator generator)
        {
            if (generator == null)
            {
                return;
            }

            Detach();
            _generator = generator;
            _role = ResolveRole();
            _summaryLogged = false;
            _lastLoggedStatus = DunGen.GenerationStatus.NotStarted;

            GenerationTimer.Reset();
            GenerationTimer.Start();
            Beats.Begin(UnityEngine.Time.realtimeSinceStartup);
            // Subscription comes after Detach, so only the current generator ever holds
            // StatusHandler.
            generator.OnGenerationStatusChanged += StatusHandler;

            LogResolvedParameters(generator);

            if (IsServerPeer())
            {
                _ackWatchActive = true;
                AckTimer.Reset();
                // Zero makes the first due check pass at once, but UpdateAckWatchdog starts the
                // timer and schedules the first warning itself.
                _nextAckLogAt = 0f;
            }
        }

        /// <summary>
        ///     Notes that a player left while the host was waiting on floor-generation acknowledgements.
        /// </summary>
        internal static void NotifyPlayerDisconnected()
        {
            // Only matters once the ack clock runs, which means the host has finished generating
            // and is waiting.
            if (!_ackWatchActive || !AckTimer.IsRunning)
            {
                return;
            }

            // Re-log the next watch pass immediately with the updated outstanding list.
            _nextAckLogAt = 0f;
            ContractsBootstrap.Log?.LogWarning($"{Tag} A player disconnected while the host was waiting on floor-generation acks " +
                             $"(waited {AckTimer.Elapsed.TotalSeconds:0.0}s so far).");
        }

        /// <summary>
        ///     Called once per frame. The heartbeat paces itself off the beat schedule and the acknowledgement watch
        ///     off its own interval, both in realtimeSinceStartup.
        /// </summary>
        internal static void UpdateRuntime()
        {
            if (_generator != null)
            {
                UpdateHeartbeat();
            }

            if (_ackWatchActive)
            {
                UpdateAckWatchdog();
            }
        }

        private static void UpdateHeartbeat()
        {
            var generator = _generator;
            if (generator == null)
            {
                return;
            }

            if (!generator.IsGenerating)
            {
                // The status event normally reports terminal states before this is seen false; this is the
                // fallback so a generator destroyed mid-attempt never leaves heartbeats running.
                LogSummary(generator, "stopped");
                Detach();
                return;
            }

            var now = UnityEngine.Time.realtimeSinceStartup;
            var tick = Beats.Tick(now, ContractsBootstrap.PerformanceTimingLogging?.Value == true);
            if (tick == DungeonBeatTick.NotDue)
            {
                return;
            }

            // The status is recorded even for silent beats, so a later transition event to the
            // same status is not logged twice.
            _lastLoggedStatus = generator.Status;
            if (tick != DungeonBeatTick.DueEmit)
            {
                return;
            }

            var stats = generator.GenerationStats;
            // TotalRetries counts retries only, so zero retries means attempt 1.
            var attempt = stats != null ? stats.TotalRetries + 1 : 1;
            var proxyTiles = generator.proxyDungeon != null && generator.proxyDungeon.AllTiles != null
                ? generator.proxyDungeon.AllTiles.Count
                : -1;
            var builtTiles = generator.CurrentDungeon != null && generator.CurrentDungeon.AllTiles != null
                ? generator.CurrentDungeon.AllTiles.Count
                : -1;

            ContractsBootstrap.Log?.LogInfo(
                $"{Tag} beat #{Beats.BeatCount}: role={_role}, status={generator.Status}, " +
                $"attempt={attempt}/{generator.MaxAttemptCount}, proxyTiles={proxyTiles}, builtTiles={builtTiles}, " +
                $"elapsed={GenerationTimer.ElapsedMilliseconds}ms.");
        }

        private static void OnGenerationStatusChanged(DunGen.DungeonGenerator generator, DunGen.GenerationStatus status)
        {
            // Events from a generator other than the one being watched are ignored.
            if (generator == null || generator != _generator)
            {
                return;
            }

            if (status == DunGen.GenerationStatus.Complete || status == DunGen.GenerationStatus.Failed)
            {
                LogSummary(generator, status == DunGen.GenerationStatus.Complete ? "complete" : "failed");
                Detach();
                return;
            }

            // Intermediate transition. Skip a status already named by a beat; the next beat then carries the
            // fresh status for any further movement.
            if (status != _lastLoggedStatus)
            {
                ContractsBootstrap.Log?.LogInfo(
                    $"{Tag} phase: role={_role}, {_lastLoggedStatus} -> {status}, " +
                    $"elapsed={GenerationTimer.ElapsedMilliseconds}ms.");
                _lastLoggedStatus = status;
            }
        }

        /// <summary>
        ///     Names the values that decide how long the dungeon takes: the dungeon size (DunGen's LengthMultiplier),
        ///     the level's factory size multiplier, the map size multiplier, the retry budget, the seed and the
        ///     applied flow with its length/branch settings.
        /// </summary>
        private static void LogResolvedParameters(DunGen.DungeonGenerator generator)
        {
            try
            {
                var flow = generator.DungeonFlow;
                var roundManager = global::RoundManager.Instance;
                var flowName = flow != null ? flow.name : "<none>";
                var flowLength = flow != null && flow.Length != null
                    ? $"{flow.Length.Min}-{flow.Length.Max}"
                    : "<none>";
                var branches = flow != null && flow.BranchCount != null
                    ? $"{flow.BranchCount.Min}-{flow.BranchCount.Max}"
                    : "<none>";
                var tileSetCount = 0;
                if (flow != null)
                {
                    var tileSets = flow.GetUsedTileSets();
                    tileSetCount = tileSets != null ? tileSets.Length : 0;
                }

                var level = roundManager != null ? roundManager.currentLevel : null;
                var factoryMultiplier = level != null ? level.factorySizeMultiplier : -1f;
                var mapSizeMultiplier = roundManager != null ? roundManager.mapSizeMultiplier : -1f;

                ContractsBootstrap.Log?.LogInfo(
                    $"{Tag} Floor generation parameters resolved: role={_role}, flow='{flowName}', " +
                    $"dungeonSize={generator.LengthMultiplier:0.###} (factorySizeMultiplier={factoryMultiplier:0.###}, " +
                    $"mapSizeMultiplier={mapSizeMultiplier:0.###}), maxAttempts={generator.MaxAttemptCount}, " +
                    $"seed={generator.Seed}, flowLength={flowLength}, branchCount={branches}, " +
                    $"tileSets={tileSetCount}, nodes={(flow != null && flow.Nodes != null ? flow.Nodes.Count : -1)}, " +
                    $"lines={(flow != null && flow.Lines != null ? flow.Lines.Count : -1)}.");
            }
            catch (Exception ex)
            {
                ContractsBootstrap.Log?.LogWarning($"{Tag} Could not describe generation parameters: {ex.Message}");
            }
        }

        private static void LogSummary(DunGen.DungeonGenerator generator, string outcome)
        {
            // The summary is written at most once per attempt, whether the status event or the
            // heartbeat fallback reaches it first.
            if (_summaryLogged)
            {
                return;
            }

            _summaryLogged = true;
            GenerationTimer.Stop();

            try
            {
                var stats = generator != null ? generator.GenerationStats : null;
                var attempts = stats != null ? stats.TotalRetries + 1 : -1;
                var builtTiles = generator != null && generator.CurrentDungeon != null && generator.CurrentDungeon.AllTiles != null
                    ? generator.CurrentDungeon.AllTiles.Count
                    : -1;
                var rooms = stats != null
                    ? $"{stats.TotalRoomCount} (main={stats.MainPathRoomCount}, branch={stats.BranchPathRoomCount}, pruned={stats.PrunedBranchTileCount})"
                    : "<none>";
                var phaseTimes = stats != null
                    ? $"preProcess={stats.GetGenerationStepTime(DunGen.GenerationStatus.PreProcessing):0}ms, " +
                      $"mainPath={stats.GetGenerationStepTime(DunGen.GenerationStatus.MainPath):0}ms, " +
                      $"branching={stats.GetGenerationStepTime(DunGen.GenerationStatus.Branching):0}ms, " +
                      $"instantiate={stats.GetGenerationStepTime(DunGen.GenerationStatus.InstantiatingTiles):0}ms, " +
                      $"postProcess={stats.GetGenerationStepTime(DunGen.GenerationStatus.PostProcessing):0}ms"
                    : "<none>";

                var line =
                    $"{Tag} Floor generation {outcome}: role={_role}, status={(generator != null ? generator.Status.ToString() : "<destroyed>")}, " +
                    $"attempts={attempts}/{(generator != null ? generator.MaxAttemptCount : -1)}, " +
                    $"totalTime={GenerationTimer.ElapsedMilliseconds}ms, beats={Beats.BeatCount}, " +
                    $"tiles={builtTiles}, rooms={rooms}, phases=[{phaseTimes}].";
                if (outcome == "complete")
                {
                    ContractsBootstrap.Log?.LogInfo(line);
                }
                else
                {
                    ContractsBootstrap.Log?.LogWarning(line);
                }
            }
            catch (Exception ex)
            {
                ContractsBootstrap.Log?.LogWarning($"{Tag} Could not summarise generation: {ex.Message}");
            }
        }

        private static void Detach()
        {
            if (_generator != null)
            {
                try
                {
                    // The generator may already be destroyed. A failed unsubscribe must not stop
                    // _generator from being cleared.
                    _generator.OnGenerationStatusChanged -= StatusHandler;
                }
                catch (Exception)
                {
                }
            }

            _generator = null;
        }

        private static void UpdateAckWatchdog()
        {
            var roundManager = global::RoundManager.Instance;
            if (roundManager == null || !IsServerPeer())
            {
                StopAckWatch("no host round manager");
                return;
            }

            var level = roundManager.currentLevel;
            // Levels that do not spawn enemies and scrap are not waited on, so the watch ends.
            if (level != null && !level.spawnEnemiesAndScrap)
            {
                StopAckWatch("level does not wait on acks");
                return;
            }

            if (roundManager.dungeonFinishedGeneratingForAllPlayers)
            {
                StopAckWatch("all players finished generating");
                return;
            }

            if (!roundManager.dungeonCompletedGenerating)
            {
                // The host's generation is still running. Hold no diagnostics; the heartbeat already covers it.
                return;
            }

            var connected = global::GameNetworkManager.Instance != null
                ? global::GameNetworkManager.Instance.connectedPlayers
                : 0;
            var finished = roundManager.playersFinishedGeneratingFloor != null
                ? roundManager.playersFinishedGeneratingFloor.Count
                : 0;

            // Comparing counts can pass while individual ids still differ.
            // DescribeOutstandingPlayers handles the opposite mismatch.
            if (finished >= connected)
            {
                if (AckTimer.IsRunning)
                {
                    StopAckWatch($"all {finished}/{connected} acks received after {AckTimer.ElapsedMilliseconds}ms");
                }
                else
                {
                    StopAckWatch("acks already complete");
                }

                return;
            }

            if (!AckTimer.IsRunning)
            {
                // First pass after the host's generation finished: start the wait clock here so the log only shows
                // acknowledgement time and never counts dungeon generation itself.
                AckTimer.Reset();
                AckTimer.Start();
                _nextAckLogAt = UnityEngine.Time.realtimeSinceStartup + AckWatchdogIntervalSeconds;
                return;
            }

            var now = UnityEngine.Time.realtimeSinceStartup;
            if (now < _nextAckLogAt)
            {
                return;
            }

            _nextAckLogAt = now + AckWatchdogIntervalSeconds;
            ContractsBootstrap.Log?.LogWarning(
                $"{Tag} Host still waiting on floor-generation acks after {AckTimer.Elapsed.TotalSeconds:0.0}s: " +
                $"{finished}/{connected} acked, outstanding={DescribeOutstandingPlayers(roundManager)}.");
        }

        private static void StopAckWatch(string reason)
        {
            // Only a watch that actually started timing logs its stop reason.
            if (AckTimer.IsRunning)
            {
                AckTimer.Stop();
                ContractsBootstrap.Log?.LogInfo($"{Tag} Ack watchdog stopped: {reason}.");
            }

            _ackWatchActive = false;
        }

        /// <summary>
        ///     Names the connected clients whose ids are missing from playersFinishedGeneratingFloor. Built on demand
        ///     for the log line only; nothing is sent over the network.
        /// </summary>
        private static string DescribeOutstandingPlayers(global::RoundManager roundManager)
        {
            OutstandingClientIds.Clear();
            OutstandingBuilder.Length = 0;
            var nm = Unity.Netcode.NetworkManager.Singleton;
            var finished = roundManager.playersFinishedGeneratingFloor;
            if (nm != null && nm.IsServer)
            {
                var clientIds = nm.ConnectedClientsIds;
                for (var i = 0; i < clientIds.Count; i++)
                {
                    var clientId = clientIds[i];
                    if (finished == null || !finished.Contains(clientId))
                    {
                        OutstandingClientIds.Add(clientId);
                    }
                }
            }

            if (OutstandingClientIds.Count == 0)
            {
                // The ack count is short, yet no connected id is missing from the finished list.
                // This is reported literally rather than leaving the list empty.
                return "<none named; ack count is short but every connected client is listed as acked>";
            }

            OutstandingBuilder.Append('[');
            for (var i = 0; i < OutstandingClientIds.Count; i++)
            {
                if (i > 0)
                {
                    OutstandingBuilder.Append(", ");
                }

                var clientId = OutstandingClientIds[i];
                OutstandingBuilder.Append(ResolvePlayerName(clientId))
                    .Append(" (clientId=")
                    .Append(clientId)
                    .Append(')');
            }

            OutstandingBuilder.Append(']');
            return OutstandingBuilder.ToString();
        }

        private static string ResolvePlayerName(ulong clientId)
        {
            var startOfRound = global::StartOfRound.Instance;
            if (startOfRound == null || startOfRound.allPlayerScripts == null)
            {
                return "UNKNOWN";
            }

            for (var i = 0; i < startOfRound.allPlayerScripts.Length; i++)
            {
                var player = startOfRound.allPlayerScripts[i];
                if (player == null || player.actualClientId != clientId)
                {
                    continue;
                }

                return string.IsNullOrWhiteSpace(player.playerUsername)
                    ? $"P{player.playerClientId + 1}"
                    : player.playerUsername.Trim();
            }

            return "UNKNOWN";
        }

        private static bool IsServerPeer()
        {
            var nm = Unity.Netcode.NetworkManager.Singleton;
            return nm != null && nm.IsListening && nm.IsServer;
        }

        private static string ResolveRole()
        {
            var nm = Unity.Netcode.NetworkManager.Singleton;
            if (nm == null || !nm.IsListening)
            {
                return "offline";
            }

            if (nm.IsHost)
            {
                return $"host(clientId={nm.LocalClientId})";
            }

            if (nm.IsServer)
            {
                return $"server(clientId={nm.LocalClientId})";
            }

            return $"client(clientId={nm.LocalClientId})";
        }

        /// <summary>
        ///     Optional soft cap on the DunGen dungeon size, called from the Generate prefix. When
        ///     DungeonSizeSoftCap is set to a positive multiplier and the generator's LengthMultiplier exceeds it,
        ///     LengthMultiplier is lowered to the cap. A cap of zero or less changes nothing.
        ///
        ///     The cap only ever lowers LengthMultiplier, and re-applying it on a retry attempt is idempotent.
        /// </summary>
        internal static void ApplyDungeonSizeSoftCap(DunGen.DungeonGenerator generator)
        {
            var entry = ContractsBootstrap.DungeonSizeSoftCap;
            if (generator == null || entry == null)
            {
                return;
            }

            var cap = entry.Value;
            // A cap of zero or less disables the feature. A multiplier already at or under the cap
            // is left alone, so the cap never raises it.
            if (cap <= 0f || generator.LengthMultiplier <= cap)
            {
                return;
            }

            var previous = generator.LengthMultiplier;
            generator.LengthMultiplier = cap;
            ContractsBootstrap.Log?.LogWarning(
                $"{Tag} DungeonSize soft cap engaged: clamped LengthMultiplier {previous:0.###} -> {cap:0.###} " +
                $"for flow '{(generator.DungeonFlow != null ? generator.DungeonFlow.name : "<none>")}'. " +
                "The uncapped value is set by LethalLevelLoader, not by this mod; clear DungeonSizeSoftCap to restore it.");
        }
    }
}
