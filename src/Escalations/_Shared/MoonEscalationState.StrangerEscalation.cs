/*
 * Keeps the Blacksite and Stranger escalation state in step between host and clients through named
 * custom messages, and runs the Stranger escalation: scheduling, a budgeted spawn coroutine,
 * target tracking and teardown. All methods share the static fields of the partial class. The host
 * serialises a fixed-order snapshot in WriteState, and OnReceiveState reads it back in the same
 * order. Crate opening is a round trip: a client asks the host, the host opens the crate, and
 * every client gets the new counts. UpdateStrangerEscalation schedules the Stranger once, then
 * starts the spawn coroutine when the trigger time passes; any failure sets _strangerFailed and
 * rebroadcasts the state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.ShadowRaid;
using TelviVia.Core.Compat;
using TelviVia.Escalations.Bundy;
using TelviVia.Escalations.Bundy.AI;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations._Shared
{
    internal static partial class MoonEscalationState
    {
        /// <summary>
        /// Sends the full snapshot to one client. It silently does nothing when there is no
        /// messaging manager or this instance is not the server, so calling it on a client is
        /// harmless.
        /// </summary>
        private static void SendStateToClient(ulong clientId)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm?.CustomMessagingManager == null || !nm.IsServer)
                return;

            // The payload is four ints and seven bools, about 23 bytes at one byte per bool. That
            // fits in 128, and WriteValueSafe throws rather than grow the buffer past its size.
            var writer = new FastBufferWriter(128, Allocator.Temp);
            try
            {
                WriteState(ref writer);
                nm.CustomMessagingManager.SendNamedMessage(MsgState, clientId, writer, NetworkDelivery.ReliableSequenced);
            }
            finally
            {
                // Temp-allocated writers must be disposed. The finally block releases it even when
                // SendNamedMessage throws.
                writer.Dispose();
            }
        }

        /// <summary>
        /// The write order is the wire format and must match the read order in OnReceiveState
        /// exactly. The target index is written last so a reader can treat it as optional.
        /// </summary>
        private static void WriteState(ref FastBufferWriter writer)
        {
            writer.WriteValueSafe((int)_runtimeEscalation);
            writer.WriteValueSafe(_strangerActive);
            writer.WriteValueSafe(_strangerComplete);
            writer.WriteValueSafe(_strangerScheduled);
            writer.WriteValueSafe(_active);
            writer.WriteValueSafe(_landingInProgress);
            writer.WriteValueSafe(_complete);
            writer.WriteValueSafe(_announcementShown);
            writer.WriteValueSafe(_cratesOpened);
            writer.WriteValueSafe(_cratesTotal);
            writer.WriteValueSafe(_strangerTargetPlayerIndex);
        }

        /// <summary>
        /// Broadcasts one crate opening with the updated counts. The ulong id and the two ints take
        /// exactly the 16 bytes allocated.
        /// </summary>
        private static void SendCrateOpened(ulong networkObjectId)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm?.CustomMessagingManager == null || !nm.IsServer)
                return;

            var writer = new FastBufferWriter(16, Allocator.Temp);
            try
            {
                writer.WriteValueSafe(networkObjectId);
                writer.WriteValueSafe(_cratesOpened);
                writer.WriteValueSafe(_cratesTotal);
                nm.CustomMessagingManager.SendNamedMessageToAll(MsgCrateOpened, writer, NetworkDelivery.ReliableSequenced);
            }
            finally
            {
                writer.Dispose();
            }
        }

        /// <summary>
        /// Client-side handler for the host snapshot; it ignores any sender other than the server
        /// id. Every field is read into a local before any static is assigned. A truncated message
        /// therefore throws part-way and leaves the previous state untouched.
        /// </summary>
        private static void OnReceiveState(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsServerMessage(senderClientId))
            {
                ContractMessageDrops.Dropped(
                    ContractsBootstrap.Log,
                    "Blacksite",
                    "state from a client other than the host",
                    $"sender={senderClientId}, length={reader.Length}; the Blacksite state is not applied");
                return;
            }

            try
            {
                reader.ReadValueSafe(out int incomingRuntimeEscalation);
                reader.ReadValueSafe(out bool strangerActive);
                reader.ReadValueSafe(out bool strangerComplete);
                reader.ReadValueSafe(out bool strangerScheduled);
                reader.ReadValueSafe(out bool active);
                reader.ReadValueSafe(out bool landingInProgress);
                reader.ReadValueSafe(out bool complete);
                reader.ReadValueSafe(out bool announcementShown);
                reader.ReadValueSafe(out int cratesOpened);
                reader.ReadValueSafe(out int cratesTotal);
                // The trailing target index is optional. If fewer than four bytes remain,
                // TryBeginRead fails and the index stays -1, meaning no known target.
                int strangerTargetPlayerIndex = -1;
                if (reader.TryBeginRead(sizeof(int)))
                    reader.ReadValue(out strangerTargetPlayerIndex);

                _strangerActive = strangerActive;
                _strangerComplete = strangerComplete;
                _strangerScheduled = strangerScheduled;
                _active = active;
                _landingInProgress = landingInProgress;
                _complete = complete;
                _announcementShown = announcementShown;
                _cratesOpened = cratesOpened;
                _cratesTotal = cratesTotal;
                _strangerTargetPlayerIndex = strangerTargetPlayerIndex;
                _runtimeEscalation = (RuntimeEscalationKind)incomingRuntimeEscalation;
            }
            catch (Exception exception)
            {
                ContractMessageDrops.ReadFailed(
                    ContractsBootstrap.Log,
                    "Blacksite",
                    "State message unreadable",
                    senderClientId,
                    exception);
            }
        }

        /// <summary>
        /// Host-side handler for a client asking to open a crate. It ignores unknown crates, crates
        /// already opened, and senders with no matching player, so duplicate requests are harmless.
        /// </summary>
        private static void OnReceiveCrateOpenRequest(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsServer())
                return;

            try
            {
                reader.ReadValueSafe(out ulong networkObjectId);
                ShadowRaidCargoCrate crate = ShadowRaidCargoCrate.FindByNetworkId(networkObjectId);
                if (crate == null || crate.Opened)
                    return;

                // The sender's Netcode client id is matched against actualClientId to find who
                // opened the crate.
                PlayerControllerB player = FindPlayerByClientId(senderClientId);
                if (player == null)
                    return;

                crate.OpenFromServer(player);
            }
            catch (Exception exception)
            {
                ContractMessageDrops.ReadFailed(
                    ContractsBootstrap.Log,
                    "Blacksite",
                    "Crate open request failed",
                    senderClientId,
                    exception);
            }
        }

        /// <summary>
        /// Client-side handler for a crate-opened broadcast. It copies the host counts and marks
        /// the escalation active with landing finished, whatever the previous flags were.
        /// </summary>
        private static void OnReceiveCrateOpened(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsServerMessage(senderClientId))
                return;

            try
            {
                reader.ReadValueSafe(out ulong networkObjectId);
                reader.ReadValueSafe(out int cratesOpened);
                reader.ReadValueSafe(out int cratesTotal);

                _cratesOpened = cratesOpened;
                _cratesTotal = cratesTotal;
                _active = true;
                _landingInProgress = false;
                // Completion is derived locally. For example, 3 opened of 3 total gives complete,
                // 2 of 3 gives not complete, and a total of 0 never counts as complete.
                _complete = _cratesTotal > 0 && _cratesOpened >= _cratesTotal;

                // The crate may not exist on this client yet. In that case only the counters
                // change.
                ShadowRaidCargoCrate crate = ShadowRaidCargoCrate.FindByNetworkId(networkObjectId);
                if (crate != null)
                    crate.ApplyOpenedLocal();
            }
            catch (Exception exception)
            {
                ContractMessageDrops.ReadFailed(
                    ContractsBootstrap.Log,
                    "Blacksite",
                    "Crate-opened message failed",
                    senderClientId,
                    exception);
            }
        }

        /// <summary>
        /// Linear search over the round's player scripts. It returns null when StartOfRound is not
        /// ready or no slot has that client id.
        /// </summary>
        private static PlayerControllerB FindPlayerByClientId(ulong clientId)
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null)
                return null;

            for (int i = 0; i < players.Length; i++)
            {
                if (players[i] != null && players[i].actualClientId == clientId)
                    return players[i];
            }

            return null;
        }

        private static bool IsServerMessage(ulong senderClientId)
        {
            // For named custom messages, clients receive host messages with Unity.Netcode.NetworkManager.ServerClientId.
            return senderClientId == NetworkManager.ServerClientId;
        }

        /// <summary>
        /// Called per update; it stops for good once the Stranger has failed or finished.
        /// UpdateStrangerReference runs first so that a dead or destroyed Stranger is marked
        /// complete before anything else. While the Stranger is active, only the target is
        /// refreshed. The in-progress guard prevents a second spawn coroutine. With a zero delay,
        /// scheduling and triggering can both happen in the same call.
        /// </summary>
        private static void UpdateStrangerEscalation()
        {
            if (_strangerFailed || _strangerComplete)
                return;

            UpdateStrangerReference();

            if (_strangerActive)
            {
                UpdateStrangerTargetSnapshot();
                return;
            }

            if (_strangerSpawnInProgress)
                return;

            if (!_strangerScheduled)
                ScheduleStrangerEscalation();

            if (_strangerScheduled && Time.time >= _strangerTriggerTime)
                BeginStrangerEscalationSpawn();
        }

        /// <summary>
        /// When the feature is disabled and not debug-forced, or the level cannot receive
        /// escalations, it sets _strangerFailed. This ends all later attempts this round.
        /// </summary>
        private static void ScheduleStrangerEscalation()
        {
            bool debugForced = IsDebugForced(RuntimeEscalationKind.Stranger);
            if ((!debugForced && !ContractsBootstrap.StrangerEscalationEnabled.Value) || !CanCurrentLevelReceiveEscalation(debugForced))
            {
                _strangerFailed = true;
                return;
            }

            float minimumDelay = ContractsBootstrap.StrangerEscalationMinDelaySeconds.Value;
            // The maximum is lifted to the minimum so the range is never inverted. For example, a
            // minimum of 120 and a maximum of 60 gives a range of 120 to 120.
            float maximumDelay = Mathf.Max(minimumDelay, ContractsBootstrap.StrangerEscalationMaxDelaySeconds.Value);
            // Debug forcing takes precedence over the force option, and the force option over the
            // random delay. Without forcing, a minimum of 30 and a maximum of 90 gives a random
            // float between 30 and 90 seconds after now.
            float delay = debugForced
                ? DebugForcedDelay(minimumDelay, maximumDelay)
                : ContractsBootstrap.StrangerEscalationForce.Value
                    ? Mathf.Clamp(minimumDelay, RuntimeWindowSeconds, maximumDelay)
                    : UnityEngine.Random.Range(minimumDelay, maximumDelay);
            _strangerTriggerTime = Time.time + delay;
            _strangerScheduled = true;
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Stranger] The Stranger scheduled in {Mathf.Max(0f, _strangerTriggerTime - Time.time):0}s.");
            // Placement caching and prefab prewarming start at schedule time. The costly work then
            // happens during the delay rather than at the trigger.
            BeginStrangerSpawnPlacementCache();
            BeginStrangerBundyPrewarm();
        }

        /// <summary>
        /// It clears _strangerScheduled first, so the next update does not trigger again while the
        /// coroutine runs. StartOfRound is needed as the coroutine host. If none exists, or
        /// StartCoroutine throws, the in-progress flags are rolled back and the spawn fails.
        /// </summary>
        private static void BeginStrangerEscalationSpawn()
        {
            _strangerScheduled = false;
            MonoBehaviour routineHost = StartOfRound.Instance;
            if (routineHost == null)
            {
                FailStrangerSpawn("[MoonContracts.Stranger] The Stranger skipped because no round coroutine runner was available.");
                return;
            }

            _strangerSpawnInProgress = true;
            ContractsBootstrap.Log?.LogWarning(
                "[MoonContracts.Timing] Stranger spawn pipeline started: placement selection is capped at " +
                $"{2d:0.00}ms/frame and the Bundy prefab will use InstantiateAsync before NGO spawn.");
            try
            {
                _strangerSpawnRoutine = routineHost.StartCoroutine(StrangerEscalationSpawnCoroutine());
            }
            catch (Exception exception)
            {
                _strangerSpawnRoutine = null;
                _strangerSpawnInProgress = false;
                FailStrangerSpawn("[MoonContracts.Stranger] Could not start the budgeted Stranger spawn pipeline: " + exception.Message);
            }
        }

        /// <summary>
        /// Drives TrySpawnStrangerBundyAsync by hand. C# does not allow a yield return inside a try
        /// block that has a catch, so each MoveNext is wrapped instead and the yielded value is
        /// forwarded outside the try.
        /// </summary>
        private static System.Collections.IEnumerator StrangerEscalationSpawnCoroutine()
        {
            System.Collections.IEnumerator routine = TrySpawnStrangerBundyAsync();
            while (true)
            {
                bool moveNext;
                object current = null;
                try
                {
                    moveNext = routine.MoveNext();
                    if (moveNext)
                        current = routine.Current;
                }
                catch (Exception exception)
                {
                    // On an exception it destroys any clones the async instantiate already
                    // produced, then marks the spawn as failed.
                    CleanupPendingStrangerInstantiateResults();
                    FailStrangerSpawn("[MoonContracts.Stranger] Budgeted Stranger spawn pipeline failed: " + exception.GetBaseException().Message);
                    break;
                }

                if (!moveNext)
                    break;
                yield return current;
            }

            // These resets run on normal completion and after an exception. If the coroutine is
            // stopped with StopCoroutine they never run, which is why CancelStrangerSpawn resets
            // the same fields itself.
            _strangerInstantiateOperation = null;
            _strangerSpawnRoutine = null;
            _strangerSpawnInProgress = false;
        }

        /// <summary>
        /// Marks the Stranger as failed, so UpdateStrangerEscalation returns early from then on. It
        /// logs the reason and rebroadcasts the state. _strangerFailed itself is not part of the
        /// written snapshot.
        /// </summary>
        private static void FailStrangerSpawn(string message)
        {
            _strangerFailed = true;
            ContractsBootstrap.Log?.LogWarning(message);
            SendStateToAll();
        }

        /// <summary>
        /// Does nothing when no spawn is pending. Unlike FailStrangerSpawn it leaves
        /// _strangerFailed unset. Since _strangerScheduled was already cleared when the spawn
        /// began, a later update would schedule a new attempt.
        /// </summary>
        private static void CancelStrangerSpawn(string reason)
        {
            if (!_strangerSpawnInProgress && _strangerSpawnRoutine == null && _strangerInstantiateOperation == null)
                return;

            MonoBehaviour routineHost = StartOfRound.Instance;
            if (_strangerSpawnRoutine != null && routineHost != null)
            {
                try
                {
                    // Errors from stopping the coroutine are swallowed so that the remaining
                    // cleanup still runs.
                    routineHost.StopCoroutine(_strangerSpawnRoutine);
                }
                catch
                {
                }
            }

            if (_strangerInstantiateOperation != null)
            {
                try
                {
                    // Only an unfinished operation is cancelled. A finished one has clones that
                    // CleanupPendingStrangerInstantiateResults removes next.
                    if (!_strangerInstantiateOperation.isDone)
                        _strangerInstantiateOperation.Cancel();
                }
                catch (Exception exception)
                {
                    ContractsBootstrap.Log?.LogDebug("[MoonContracts.Stranger] Async instantiate cancellation during " + reason + " reported: " + exception.Message);
                }
            }

            CleanupPendingStrangerInstantiateResults();
            _strangerInstantiateOperation = null;
            _strangerSpawnRoutine = null;
            _strangerSpawnInProgress = false;
            ContractsBootstrap.Log?.LogWarning(
                "[MoonContracts.Timing] Stranger async spawn pipeline cancelled during " + reason +
                "; cancellation was requested and any completed pending clones were cleaned up.");
        }

        /// <summary>
        /// Removes clones from a finished async instantiate; an unfinished operation returns early.
        /// For each clone it looks for the NetworkObject and EnemyAI on the root first, then in
        /// inactive children too. Exceptions are swallowed so cancellation and failure paths always
        /// complete.
        /// </summary>
        private static void CleanupPendingStrangerInstantiateResults()
        {
            AsyncInstantiateOperation<GameObject> operation = _strangerInstantiateOperation;
            if (operation == null)
                return;

            try
            {
                if (!operation.isDone)
                    return;

                GameObject[] results = operation.Result;
                if (results == null)
                    return;

                for (int i = 0; i < results.Length; i++)
                {
                    GameObject spawned = results[i];
                    if (spawned == null)
                        continue;

                    NetworkObject networkObject = spawned.GetComponent<NetworkObject>() ?? spawned.GetComponentInChildren<NetworkObject>(true);
                    EnemyAI enemy = spawned.GetComponent<EnemyAI>() ?? spawned.GetComponentInChildren<EnemyAI>(true);
                    CleanupStrangerClone(spawned, networkObject, enemy);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Drops the clone from SpawnedObjects and from the round's enemy list first, so neither
        /// keeps a stale reference. A spawned NetworkObject is despawned with destroy on the
        /// server; otherwise the object is destroyed locally. Destroy is also the fallback if
        /// despawning throws.
        /// </summary>
        private static void CleanupStrangerClone(GameObject obj, NetworkObject networkObject, EnemyAI enemy)
        {
            if (obj == null)
                return;

            SpawnedObjects.Remove(obj);
            if (enemy != null)
            {
                if (RoundManager.Instance?.SpawnedEnemies != null)
                    RoundManager.Instance.SpawnedEnemies.Remove(enemy);
            }

            try
            {
                if (networkObject != null && networkObject.IsSpawned && IsServer())
                    networkObject.Despawn(true);
                else
                    UnityEngine.Object.Destroy(obj);
            }
            catch
            {
                UnityEngine.Object.Destroy(obj);
            }
        }

        /// <summary>
        /// Gives the Bundy AI its first target, with that target's current position and time, then
        /// sets perception escalation at zero elapsed seconds. Later position updates depend on the
        /// AI's own sight or hearing. Without a BundyAIBase or a living target it only logs a
        /// warning.
        /// </summary>
        private static void ActivateStrangerBundyTargeting(EnemyAI enemy, PlayerControllerB target)
        {
            if (enemy == null)
                return;

            if (!TryGetStrangerBundy(enemy, out BundyAIBase bundy))
            {
                ContractsBootstrap.Log?.LogWarning("[MoonContracts.Stranger] Spawned Stranger enemy does not expose BundyAIBase; perception integration disabled.");
                return;
            }

            if (!IsLivingStrangerTarget(target))
            {
                ContractsBootstrap.Log?.LogWarning("[MoonContracts.Stranger] No living target available for initial Stranger assignment.");
                return;
            }

            bundy.ActivateStrangerTargeting(target, target.transform.position, Time.time);
            bundy.UpdateStrangerPerceptionEscalation(0f);
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Stranger] Targeting {target.playerUsername}; exact position updates now require Bundy sight or hearing.");
        }

        /// <summary>
        /// Runs each update while the Stranger is active. BundyDummyVictimPolicy decides from three
        /// flags whether to pick again: primary alive, primary is a host dummy, and a dummy exists.
        /// State is broadcast and a new snapshot pushed to the AI only when the selected player
        /// reference actually changes. Perception escalation is updated on every call.
        /// </summary>
        private static void UpdateStrangerTargetSnapshot()
        {
            if (!_strangerActive || _strangerEnemy == null)
                return;

            bool targetChanged = false;
            bool primaryAvailable = IsLivingStrangerTarget(_strangerTarget);
            bool primaryIsDummy = primaryAvailable && BundyDummyVictims.IsLivingHostDummy(_strangerTarget);
            bool dummyAvailable = primaryAvailable &&
                !primaryIsDummy &&
                StartOfRound.Instance != null &&
                BundyDummyVictims.AnyLivingHostDummy(StartOfRound.Instance.allPlayerScripts);
            // The reason is fixed before reselection. If the primary target is still alive, the
            // only cause for picking again is dummy preference.
            string reselectionReason = primaryAvailable ? "DebugTools dummy preferred" : "prior target unavailable";
            if (BundyDummyVictimPolicy.ShouldReselectStrangerTarget(
                primaryAvailable,
                primaryIsDummy,
                dummyAvailable))
            {
                PlayerControllerB previousTarget = _strangerTarget;
                _strangerTarget = SelectStrangerTarget();
                // If no candidate remains, the target becomes null and the index -1. The next
                // check then returns before touching the AI.
                _strangerTargetPlayerIndex = GetPlayerIndex(_strangerTarget);
                if (!ReferenceEquals(_strangerTarget, previousTarget))
                {
                    targetChanged = true;
                    SendStateToAll();
                }
            }

            if (!IsLivingStrangerTarget(_strangerTarget))
                return;

            if (!TryGetStrangerBundy(_strangerEnemy, out BundyAIBase bundy))
                return;

            // Elapsed active time feeds perception escalation. For example, activation at 100 s
            // and a current time of 145 s gives 45. The Max guards against a negative value.
            bundy.UpdateStrangerPerceptionEscalation(Mathf.Max(0f, Time.time - _strangerActiveStartTime));

            if (!targetChanged)
                return;

            bundy.UpdateStrangerTargetSnapshot(_strangerTarget, _strangerTarget.transform.position, Time.time);
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Stranger] Primary target changed: {_strangerTarget.playerUsername} ({reselectionReason}).");
        }

        /// <summary>
        /// Tries a direct cast first, then a BundyAIBase component on the enemy's root object, then
        /// in children including inactive ones.
        /// </summary>
        private static bool TryGetStrangerBundy(EnemyAI enemy, out BundyAIBase bundy)
        {
            bundy = enemy as BundyAIBase;
            if (bundy != null)
                return true;

            GameObject gameObject = enemy != null ? enemy.gameObject : null;
            bundy = gameObject == null ? null : gameObject.GetComponent<BundyAIBase>() ?? gameObject.GetComponentInChildren<BundyAIBase>(true);
            return bundy != null;
        }

        internal static bool TryGetActiveStrangerBundy(out BundyAIBase bundy)
        {
            bundy = null;
            return _strangerActive && _strangerEnemy != null && TryGetStrangerBundy(_strangerEnemy, out bundy);
        }

        /// <summary>
        /// Reuses the shared StrangerCandidates list, cleared on each call. Only living players are
        /// kept, and players on the mob-ignore list are dropped unless they are host dummies. The
        /// policy then narrows the list to dummies if any exist. The integer Random.Range excludes
        /// its upper bound, so every remaining candidate is equally likely.
        /// </summary>
        private static PlayerControllerB SelectStrangerTarget()
        {
            List<PlayerControllerB> candidates = StrangerCandidates;
            candidates.Clear();
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null || players.Length == 0)
                return null;

            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (!IsLivingStrangerTarget(player))
                    continue;

                if (MobIgnoreBridge.IsIgnored(player) && !IsLivingHostDummyPredicate(player))
                    continue;

                candidates.Add(player);
            }

            BundyDummyVictimPolicy.KeepOnlyDummiesWhenAny(candidates, IsLivingHostDummyPredicate);
            if (candidates.Count == 0)
                return null;

            return candidates[UnityEngine.Random.Range(0, candidates.Count)];
        }
        /// <summary>
        /// A valid target must be controlled, alive, and have its object active in the hierarchy.
        /// </summary>
        private static bool IsLivingStrangerTarget(PlayerControllerB player)
        {
            return player != null &&
                player.isPlayerControlled &&
                !player.isPlayerDead &&
                player.gameObject != null &&
                player.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Uses playerClientId, the same value IsLocalPlayerStrangerTarget compares against.
        /// unchecked makes the ulong to int cast wrap instead of throwing. Null maps to -1.
        /// </summary>
        private static int GetPlayerIndex(PlayerControllerB player)
        {
            return player == null ? -1 : unchecked((int)player.playerClientId);
        }

        /// <summary>
        /// On clients _strangerTarget may be null because only the index is sent in the snapshot.
        /// It falls back to comparing that index with the local player's playerClientId; -1 never
        /// matches.
        /// </summary>
        internal static bool IsLocalPlayerStrangerTarget()
        {
            if (!_strangerActive)
                return false;

            PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer == null)
                return false;

            if (_strangerTarget != null)
                return ReferenceEquals(_strangerTarget, localPlayer);

            return _strangerTargetPlayerIndex >= 0 && _strangerTargetPlayerIndex == unchecked((int)localPlayer.playerClientId);
        }

        /// <summary>
        /// Only the chainsaw enemy type is accepted, checked first on BundyPlugin and then on a
        /// standalone plugin type looked up by name. The reason strings are only set on failure,
        /// for the caller to log.
        /// </summary>
        private static bool TryGetBundyStrangerEnemyType(out EnemyType enemyType, out string selectedLabel, out string reason)
        {
            enemyType = null;
            selectedLabel = "Chainsaw Bundy";
            reason = string.Empty;

            // The Stranger is a Chainsaw Bundy-only finale. Never substitute the standard BundyPrefab.
            if (TryReadBundyEnemyType(typeof(BundyPlugin), BundyChainsawEnemyTypeFieldName, out enemyType))
            {
                selectedLabel = "Chainsaw Bundy";
                return true;
            }

            // With throwOnError false, Type.GetType returns null instead of throwing when the type
            // is not loaded.
            Type standaloneType = Type.GetType(BundyStandalonePluginTypeName, false);
            if (standaloneType == null)
            {
                reason = "Bundy ChainsawEnemyType is not registered yet and no standalone Bundy plugin is loaded; The Stranger is chainsaw-only and will not fall back to standard Bundy.";
                return false;
            }

            if (TryReadBundyEnemyType(standaloneType, BundyChainsawEnemyTypeFieldName, out enemyType))
            {
                selectedLabel = "Chainsaw Bundy";
                return true;
            }

            reason = "Bundy ChainsawEnemyType is not registered yet; The Stranger is chainsaw-only and will not fall back to standard Bundy.";
            return false;
        }

        /// <summary>
        /// Reads a static field of any visibility by reflection. It accepts the value only when it
        /// is an EnemyType with a non-null enemyPrefab; otherwise the out value is reset to null.
        /// </summary>
        private static bool TryReadBundyEnemyType(Type pluginType, string fieldName, out EnemyType enemyType)
        {
            enemyType = null;
            FieldInfo field = pluginType?.GetField(
                fieldName,
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Static);
            if (field == null)
                return false;

            enemyType = field.GetValue(null) as EnemyType;
            if (enemyType == null || enemyType.enemyPrefab == null)
            {
                enemyType = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs at most once successfully per process, guarded by the static flag. It returns
        /// quietly when no chainsaw enemy type is available yet.
        /// </summary>
        private static void BeginStrangerBundyPrewarm()
        {
            if (_strangerBundyPrefabPrewarmed)
                return;

            if (!TryGetBundyStrangerEnemyType(out EnemyType enemyType, out _, out _))
                return;

            PrewarmStrangerBundyPrefab(enemyType.enemyPrefab);
        }

        /// <summary>
        /// Reads shader support and mesh vertex counts for every renderer, including inactive ones,
        /// and discards the results; the counts only feed the timing log. The flag is set only
        /// after the whole loop finishes, so an exception leaves it false and a later schedule
        /// tries again.
        /// </summary>
        private static void PrewarmStrangerBundyPrefab(GameObject prefab)
        {
            if (_strangerBundyPrefabPrewarmed || prefab == null)
                return;

            Stopwatch timer = Stopwatch.StartNew();
            int renderers = 0;
            int materials = 0;
            int meshes = 0;
            try
            {
                Renderer[] prefabRenderers = prefab.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < prefabRenderers.Length; i++)
                {
                    Renderer renderer = prefabRenderers[i];
                    if (renderer == null)
                        continue;

                    renderers++;
                    Material[] sharedMaterials = renderer.sharedMaterials;
                    if (sharedMaterials != null)
                    {
                        materials += sharedMaterials.Length;
                        for (int materialIndex = 0; materialIndex < sharedMaterials.Length; materialIndex++)
                        {
                            Material material = sharedMaterials[materialIndex];
                            if (material?.shader != null)
                                _ = material.shader.isSupported;
                        }
                    }

                    if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh != null)
                    {
                        meshes++;
                        _ = skinned.sharedMesh.vertexCount;
                    }
                    else
                    {
                        // Non-skinned renderers get their mesh from a MeshFilter on the same
                        // object. Renderers with neither source add nothing to the mesh count.
                        MeshFilter meshFilter = renderer.GetComponent<MeshFilter>();
                        if (meshFilter?.sharedMesh != null)
                        {
                            meshes++;
                            _ = meshFilter.sharedMesh.vertexCount;
                        }
                    }
                }

                _strangerBundyPrefabPrewarmed = true;
                ContractsBootstrap.Log?.LogInfo(
                    "[MoonContracts.Stranger] Stranger spawn perf: prewarmed Bundy prefab render metadata " +
                    $"renderers={renderers} materials={materials} meshes={meshes} elapsed={timer.Elapsed.TotalMilliseconds:0.00}ms.");
            }
            catch (Exception exception)
            {
                ContractsBootstrap.Log?.LogDebug("[MoonContracts.Stranger] Bundy prefab prewarm skipped: " + exception.Message);
            }
        }

        /// <summary>
        /// Moves the Stranger from active to complete once its enemy reference is gone or dead.
        /// Unity's overloaded null check also treats a destroyed enemy as null. It clears target
        /// data and broadcasts, so clients see the Stranger as inactive.
        /// </summary>
        private static void UpdateStrangerReference()
        {
            if (!_strangerActive)
                return;

            if (_strangerEnemy != null && !_strangerEnemy.isEnemyDead)
                return;

            _strangerComplete = true;
            _strangerActive = false;
            _strangerActiveStartTime = 0f;
            _strangerEnemy = null;
            _strangerTarget = null;
            _strangerTargetPlayerIndex = -1;
            SendStateToAll();
            ContractsBootstrap.Log?.LogInfo("[MoonContracts.Stranger] The Stranger is no longer active.");
        }

        /// <summary>
        /// Adds the enemy to the round's spawned list only if it is not already there, so repeated
        /// registration does no harm.
        /// </summary>
        private static void RegisterSpawnedEnemy(EnemyAI enemy)
        {
            if (enemy == null || RoundManager.Instance == null || RoundManager.Instance.SpawnedEnemies == null)
                return;

            if (!RoundManager.Instance.SpawnedEnemies.Contains(enemy))
                RoundManager.Instance.SpawnedEnemies.Add(enemy);
        }

        /// <summary>
        /// Coroutine that scores cached spawn candidates within a per-frame CPU budget and writes
        /// the result to selection, since an iterator cannot have out parameters. Candidates are
        /// kept only if they are at least 48 units from the ship and 12 to 44 units from the fire
        /// exit, measured horizontally. They must also have navmesh clearance. A best position of
        /// Vector3.zero means nothing qualified.
        /// </summary>
        private static System.Collections.IEnumerator TrySelectStrangerSpawnPlacementBudgeted(
            StrangerSpawnPlacementCache cache,
            StrangerSpawnSelection selection,
            StrangerSpawnPerfContext perf)
        {
            // Without a selection object there is nowhere to report a result, so the routine ends
            // at once.
            if (selection == null)
                yield break;

            selection.Succeeded = false;
            selection.Position = Vector3.zero;
            selection.Rotation = Quaternion.identity;
            if (cache == null || cache.Candidates.Count == 0)
                yield break;

            if (perf != null)
            {
                perf.Source = "cache-budgeted";
                perf.CandidatesTotal = cache.Candidates.Count;
                // The frame count starts at one for the current frame and grows by one on each
                // yield.
                perf.SelectionFrames = 1;
            }

            Vector3 best = Vector3.zero;
            float bestScore = float.MinValue;
            Stopwatch frame = Stopwatch.StartNew();
            for (int i = 0; i < cache.Candidates.Count; i++)
            {
                Vector3 candidate = cache.Candidates[i];
                if (perf != null)
                    perf.CandidatesEvaluated++;

                float shipDistance = HorizontalDistance(candidate, cache.Ship);
                float exitDistance = HorizontalDistance(candidate, cache.FireExit);
                // Rejected candidates still check the frame budget, so a long run of rejects can
                // still yield.
                if (shipDistance < 48f || exitDistance < 12f || exitDistance > 44f)
                {
                    if (ShouldYieldStrangerSpawnCacheFrame(frame))
                    {
                        if (perf != null)
                        {
                            perf.SelectionCpuMilliseconds += frame.Elapsed.TotalMilliseconds;
                            perf.SelectionFrames++;
                        }
                        yield return null;
                        frame.Restart();
                    }
                    continue;
                }

                bool validSpawn = HasStrangerSpawnClearanceOnNavMesh(candidate, perf);
                if (validSpawn)
                {
                    // The score favours a fire-exit distance near 28 and greater ship distance,
                    // capped at 130, plus up to 10 of random jitter. For example, ship 80 and exit
                    // 28 score 28 plus jitter, while ship 200 and exit 40 score 45.5 minus 26.4,
                    // which is 19.1 plus jitter.
                    float exitScore = Mathf.Abs(exitDistance - 28f) * 2.2f;
                    float shipScore = Mathf.Min(shipDistance, 130f) * 0.35f;
                    float score = shipScore - exitScore + UnityEngine.Random.Range(0f, 10f);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = candidate;
                    }
                }

                if (ShouldYieldStrangerSpawnCacheFrame(frame))
                {
                    if (perf != null)
                    {
                        perf.SelectionCpuMilliseconds += frame.Elapsed.TotalMilliseconds;
                        perf.SelectionFrames++;
                    }
                    yield return null;
                    frame.Restart();
                }
            }

            // Adds the time spent in the final partial frame, which no yield has recorded.
            if (perf != null)
                perf.SelectionCpuMilliseconds += frame.Elapsed.TotalMilliseconds;

            if (best == Vector3.zero)
                yield break;

            selection.Succeeded = true;
            // The chosen point is lifted 0.05 units, and the rotation is computed from that raised
            // position toward the ship.
            selection.Position = best + Vector3.up * 0.05f;
            selection.Rotation = GetStrangerRotation(selection.Position, cache.Ship);
        }
    }
}
