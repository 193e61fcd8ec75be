/*
 * Runs as a coroutine to spawn the Stranger, a Bundy enemy, on an outside spot near a fire exit.
 * It resolves the enemy type and prewarms its prefab. It then waits for, or starts, the shared
 * placement-cache build and runs the budgeted placement search nested inside itself. Next it
 * checks that the server round is still live, instantiates asynchronously with a synchronous
 * fallback, network-spawns the clone, and sets up the shared Stranger state. It ends with a timing
 * log. Every failure goes through FailStrangerSpawn and ends the coroutine; failures after
 * instantiation first pass the clone to CleanupStrangerClone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace TelviVia.Escalations._Shared
{
    internal static partial class MoonEscalationState
    {
        /// <summary>
        /// Must be pumped frame by frame by the caller. Each yield is either null or a value
        /// forwarded from the placement routine.
        /// </summary>
        internal static IEnumerator<object?> TrySpawnStrangerBundyAsync()
        {
            // The first step does no work, so the type lookup and everything after it start on the
            // following step.
            yield return null;

            var asyncStart = Stopwatch.StartNew();
            // The placement routine fills this context's counters, and they are reported only in
            // the final timing log.
            var waitAndPlacementPerf = new StrangerSpawnPerfContext { Source = "cache-budgeted" };
            int cacheWaitFrames = 0;

            if (!TryGetBundyStrangerEnemyType(
                    out EnemyType enemyType,
                    out string enemyName,
                    out string error))
            {
                FailStrangerSpawn("[MoonContracts.Stranger] The Stranger skipped: " + error);
                yield break;
            }

            if (!_strangerBundyPrefabPrewarmed)
                PrewarmStrangerBundyPrefab(enemyType.enemyPrefab);

            // Another coroutine may already be building the cache; this loop exits only once the
            // routine field is null. Each frame spent waiting is counted in cacheWaitFrames.
            while (_strangerSpawnPlacementCacheRoutine != null)
            {
                cacheWaitFrames++;
                yield return null;
            }

            StrangerSpawnPlacementCache? placementCache = _strangerSpawnPlacementCache;
            // A missing, incomplete or empty cache is rebuilt, then awaited the same way. Waits
            // from both loops add to the same counter.
            if (placementCache == null || !placementCache.Complete || placementCache.Candidates.Count == 0)
            {
                BeginStrangerSpawnPlacementCache();
                while (_strangerSpawnPlacementCacheRoutine != null)
                {
                    cacheWaitFrames++;
                    yield return null;
                }
                placementCache = _strangerSpawnPlacementCache;
            }

            // Checked again because a rebuild can still end incomplete or with no candidates.
            if (placementCache == null ||
                !placementCache.Complete ||
                placementCache.Candidates.Count == 0)
            {
                FailStrangerSpawn("[MoonContracts.Stranger] Could not build an outside fire-exit placement cache; escalation skipped.");
                yield break;
            }

            StrangerSpawnSelection selection = new StrangerSpawnSelection();
            // The nested enumerator is driven by hand and each of its yields is passed up, so its
            // frame budget spreads over the outer coroutine's frames. Its outcome comes back only
            // through selection.
            IEnumerator placementRoutine = TrySelectStrangerSpawnPlacementBudgeted(
                placementCache,
                selection,
                waitAndPlacementPerf);
            while (placementRoutine.MoveNext())
                yield return placementRoutine.Current;
            if (!selection.Succeeded)
            {
                FailStrangerSpawn("[MoonContracts.Stranger] Could not find an outside fire-exit spawn away from the ship; escalation skipped.");
                yield break;
            }

            Vector3 spawnPos = selection.Position;
            Quaternion spawnRot = selection.Rotation;

            // Frames have passed since the start, so the round may have ended or lost server
            // authority in the meantime.
            RoundManager? roundManager = RoundManager.Instance;
            if (roundManager == null || !roundManager.IsServer)
            {
                FailStrangerSpawn("[MoonContracts.Stranger] The Stranger skipped because the server round ended before async spawn.");
                yield break;
            }

            // Preserve the prior budget behavior: when Unity's async loader cannot
            // start, use the original synchronous Instantiate rather than skip the
            // authored Stranger.
            bool usedSyncFallback = false;
            int instantiateAsyncFrames = 0;
            double instantiateAsyncCpuMilliseconds = 0d;
            var instantiateAsyncWall = Stopwatch.StartNew();
            GameObject? newObj = null;
            try
            {
                long phaseTimestamp = Stopwatch.GetTimestamp();
                // Only the call that starts the operation is timed here, not the frames it takes
                // to finish. If it throws, newObj stays null and the synchronous path below runs.
                _strangerInstantiateOperation = Object.InstantiateAsync(
                    enemyType.enemyPrefab,
                    spawnPos,
                    spawnRot);
                instantiateAsyncCpuMilliseconds = MoonContractStepRecorder.ElapsedMilliseconds(phaseTimestamp);
            }
            catch (Exception ex)
            {
                ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts.Timing] Stranger InstantiateAsync could not start; using " +
                    "the original synchronous fallback: " + ex.GetBaseException().Message);
            }

            if (_strangerInstantiateOperation != null)
            {
                // Polls once per frame; the count is reported as asyncFrames.
                while (!_strangerInstantiateOperation.isDone)
                {
                    instantiateAsyncFrames++;
                    yield return null;
                }

                try
                {
                    // Only the first object of the result is used. A null or empty result leaves
                    // newObj null, which triggers the fallback.
                    GameObject[]? loadedObjects = _strangerInstantiateOperation.Result;
                    if (loadedObjects != null && loadedObjects.Length > 0)
                        newObj = loadedObjects[0];
                }
                catch (Exception ex)
                {
                    ContractsBootstrap.Log?.LogWarning(
                        "[MoonContracts.Timing] Stranger InstantiateAsync completed without a " +
                        "usable result; using the original synchronous fallback: " +
                        ex.GetBaseException().Message);
                }
                finally
                {
                    // Cleared in finally, so the shared field never keeps a finished operation,
                    // even when reading the result throws.
                    _strangerInstantiateOperation = null;
                }
            }

            // Its CPU time is added to the kickoff figure, so the logged kickoff covers both
            // attempts.
            if (newObj == null)
            {
                usedSyncFallback = true;
                long fallbackPhase = Stopwatch.GetTimestamp();
                Exception? fallbackEx = null;
                try
                {
                    newObj = Object.Instantiate(enemyType.enemyPrefab, spawnPos, spawnRot);
                }
                catch (Exception ex)
                {
                    fallbackEx = ex;
                }

                if (fallbackEx != null)
                {
                    FailStrangerSpawn(
                        "[MoonContracts.Stranger] Bundy prefab instantiation failed: " +
                        fallbackEx.GetBaseException().Message);
                    yield break;
                }
                instantiateAsyncCpuMilliseconds +=
                    MoonContractStepRecorder.ElapsedMilliseconds(fallbackPhase);
            }

            // Wall time since just before the async start, so it includes every frame spent
            // waiting on the operation.
            double instantiateAsyncWallMilliseconds = instantiateAsyncWall.Elapsed.TotalMilliseconds;

            // Looks on the root first, then on children including inactive ones.
            NetworkObject netObj = newObj != null
                ? newObj.GetComponent<NetworkObject>() ?? newObj.GetComponentInChildren<NetworkObject>(true)
                : null!;
            EnemyAI enemyAI = newObj != null
                ? newObj.GetComponent<EnemyAI>() ?? newObj.GetComponentInChildren<EnemyAI>(true)
                : null!;

            // If either component is missing, the clone and whatever was found go to cleanup
            // before the failure is reported.
            if (netObj == null || enemyAI == null)
            {
                CleanupStrangerClone(newObj, netObj, enemyAI);
                FailStrangerSpawn("[MoonContracts.Stranger] Bundy async spawn returned no NetworkObject or EnemyAI; escalation skipped.");
                yield break;
            }

            double networkSpawnMilliseconds = 0d;
            double setupMilliseconds = 0d;
            Exception? activationEx = null;
            try
            {
                long phaseTimestamp = Stopwatch.GetTimestamp();
                // The network spawn comes before registration and setup, so a throw anywhere in
                // this block, including after the object is live on the network, lands in the
                // cleanup below.
                netObj.Spawn(destroyWithScene: true);
                RegisterSpawnedObject(newObj!);
                RegisterSpawnedEnemy(enemyAI);
                networkSpawnMilliseconds = MoonContractStepRecorder.ElapsedMilliseconds(phaseTimestamp);

                long setupPhase = Stopwatch.GetTimestamp();
                ContractAssetLoader.TryActivateAgentOnNavMesh(newObj!, 6f);
                // Chooses the name by a case-insensitive match on the resolved enemy name.
                newObj!.name = string.Equals(enemyName, "Chainsaw Bundy", StringComparison.OrdinalIgnoreCase)
                    ? "TheStranger_ChainsawBundy"
                    : "TheStranger_Bundy";
                enemyAI.enemyType = enemyType;
                enemyAI.isOutside = true;

                // Every Stranger field, the chosen target and its player index are set before
                // SendStateToAll, so the broadcast runs after all of them are in place.
                _strangerEnemy = enemyAI;
                _strangerActive = true;
                _strangerActiveStartTime = Time.time;
                _strangerComplete = false;
                _strangerTarget = SelectStrangerTarget();
                _strangerTargetPlayerIndex = GetPlayerIndex(_strangerTarget);
                ActivateStrangerBundyTargeting(enemyAI, _strangerTarget);
                SendStateToAll();
                setupMilliseconds = MoonContractStepRecorder.ElapsedMilliseconds(setupPhase);
            }
            catch (Exception ex)
            {
                activationEx = ex;
            }

            if (activationEx != null)
            {
                CleanupStrangerClone(newObj, netObj, enemyAI);
                FailStrangerSpawn(
                    "[MoonContracts.Stranger] Bundy network spawn or setup failed: " +
                    activationEx.GetBaseException().Message);
                yield break;
            }

            // A single line that combines the placement counters, cache waits, instantiate path
            // and per-phase times, with total wall time measured from the first step.
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.Timing] Stranger spawn pipeline completed: " +
                $"placementCpu={waitAndPlacementPerf.SelectionCpuMilliseconds:0.00}ms " +
                $"placementFrames={waitAndPlacementPerf.SelectionFrames} " +
                $"cacheWaitFrames={cacheWaitFrames} source={waitAndPlacementPerf.Source} " +
                $"navSamples={waitAndPlacementPerf.NavMeshSamples} " +
                $"clearanceChecks={waitAndPlacementPerf.ClearanceChecks} " +
                $"candidates={waitAndPlacementPerf.CandidatesEvaluated}/{waitAndPlacementPerf.CandidatesTotal} " +
                $"instantiate={(usedSyncFallback ? "sync-fallback" : "async")} " +
                $"kickoffCpu={instantiateAsyncCpuMilliseconds:0.00}ms " +
                $"asyncFrames={instantiateAsyncFrames} " +
                $"instantiateWall={instantiateAsyncWallMilliseconds:0.00}ms " +
                $"networkSpawn={networkSpawnMilliseconds:0.00}ms " +
                $"setup={setupMilliseconds:0.00}ms totalWall={asyncStart.Elapsed.TotalMilliseconds:0.00}ms.");
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Stranger] The Stranger spawned {enemyName} at {spawnPos}; fire exit nearby.");
        }
    }
}
