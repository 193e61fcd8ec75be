/*
 * Finds the outside fire exit farthest from the ship and builds a cache of NavMesh spawn points
 * around it for the stranger, spread over several frames. It also times every UpdateRuntime pass
 * and reports on it. BeginStrangerSpawnPlacementCache starts a coroutine on StartOfRound. The
 * coroutine creates the cache, adds candidates from outside AI nodes and then from rings around
 * the fire exit, yields whenever the frame budget runs out, and finally marks the cache complete.
 * The cache and the coroutine handle are shared static state that Begin, Stop and the coroutine
 * all read and clear. UpdateRuntime records named steps into RuntimeSteps, logs slow passes, and
 * adds each pass to a rolling window and to a per-escalation bucket, both flushed after
 * RuntimeWindowSeconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using TelviVia.Bootstrap;
using TelviVia.Escalations.BlacksiteRetrieval;
using TelviVia.Escalations.Bundy;
using TelviVia.Contracts._Shared;
using TelviVia.RoundSetup;
using ZENRIRIXCore.Modules.Net;
using GameNetcodeStuff;
using UnityEngine;

namespace TelviVia.Escalations._Shared;

internal static partial class MoonEscalationState
{
    /// <summary>
    /// Read by the slow-pass and window log lines, and used to pick the sustained-timing bucket;
    /// Unrolled falls into bucket 0.
    /// </summary>
    private static RuntimeEscalationKind _runtimeEscalation = RuntimeEscalationKind.Unrolled;

    /// <summary>
    /// Among building entrances with a nonzero entranceId, takes the one horizontally farthest from
    /// the ship. If StartOfRound or its elevator transform is missing, distances are measured from
    /// the world origin instead. Returns false with a zero position when no entrance qualifies.
    /// </summary>
    private static bool TryFindOutsideFireExitForStranger(out Vector3 position)
    {
        position = Vector3.zero;
        Vector3 ship = StartOfRound.Instance?.elevatorTransform != null ? StartOfRound.Instance.elevatorTransform.position : Vector3.zero;
        EntranceTeleport entrance = GetEntrances()
            .Where(entrance => entrance != null)
            .Where(entrance => entrance.entranceId != 0 && entrance.isEntranceToBuilding)
            .OrderByDescending(entrance => HorizontalDistance(GetEntrancePosition(entrance), ship))
            .FirstOrDefault();
        if (entrance == null)
        {
            return false;
        }

        position = GetEntrancePosition(entrance);
        return true;
    }

    /// <summary>
    /// Runs at most one build at a time and skips a complete cache whose fire exit and ship still
    /// match. An incomplete cache (one with no candidates) or a stale cache leads to a rebuild.
    /// Without a StartOfRound host nothing starts, and this method does not retry.
    /// </summary>
    private static void BeginStrangerSpawnPlacementCache()
    {
        if (_strangerSpawnPlacementCacheRoutine != null)
        {
            return;
        }

        if (_strangerSpawnPlacementCache?.Complete == true && IsCurrentStrangerSpawnCache(_strangerSpawnPlacementCache))
        {
            return;
        }

        MonoBehaviour host = StartOfRound.Instance;
        if (host == null)
        {
            return;
        }

        _strangerSpawnPlacementCacheRoutine = host.StartCoroutine(BuildStrangerSpawnPlacementCacheCoroutine());
    }

    /// <summary>
    /// Ends a running build and clears its handle, but leaves _strangerSpawnPlacementCache in
    /// place, possibly partly filled with Complete still false. StopCoroutine is guarded because
    /// the host may be destroyed before this call.
    /// </summary>
    private static void StopStrangerSpawnPlacementCache(string reason)
    {
        if (_strangerSpawnPlacementCacheRoutine == null)
        {
            return;
        }

        MonoBehaviour host = StartOfRound.Instance;
        if (host != null)
        {
            try { host.StopCoroutine(_strangerSpawnPlacementCacheRoutine); } catch { /* object may already be gone */ }
        }

        _strangerSpawnPlacementCacheRoutine = null;
        ContractsBootstrap.Log?.LogDebug($"[MoonContracts.Stranger] Stranger spawn placement cache stopped: {reason}.");
    }

    private static IEnumerator BuildStrangerSpawnPlacementCacheCoroutine()
    {
        // StartCoroutine runs a routine up to its first yield before it returns the handle; the
        // build waits one frame first, so that a build ending within one slice clears the stored
        // handle instead of ending before it is stored.
        yield return null;
        // total covers the whole build, yields included; frame covers only the current slice and
        // restarts after each yield; frames starts at 1 to count the slice already running.
        Stopwatch total = Stopwatch.StartNew();
        Stopwatch frame = Stopwatch.StartNew();
        int frames = 1;
        StrangerSpawnPerfContext perf = new()
        {
            Source = "cache-build",
        };
        // With no qualifying fire exit, both the cache and the handle are cleared, so a later
        // Begin call can try again.
        if (!TryInitializeStrangerSpawnPlacementCache(out StrangerSpawnPlacementCache cache))
        {
            _strangerSpawnPlacementCache = null;
            _strangerSpawnPlacementCacheRoutine = null;
            yield break;
        }

        // The cache is published before it is filled, so during the build readers can see it with
        // Complete false and only some of its Candidates.
        _strangerSpawnPlacementCache = cache;

        // Node pass. Every node counts toward the frame budget check, null nodes included.
        GameObject[] outsideAiNodes = GetOutsideAINodesForStrangerSpawn();
        if (outsideAiNodes != null)
        {
            for (int i = 0; i < outsideAiNodes.Length; i++)
            {
                GameObject node = outsideAiNodes[i];
                if (node != null)
                {
                    TryAddStrangerNodeCandidate(cache, node.transform.position, perf);
                }

                if (ShouldYieldStrangerSpawnCacheFrame(frame))
                {
                    frames++;
                    yield return null;
                    frame.Restart();
                }
            }
        }

        // Radial pass: 5 rings of 12 samples each, 60 in total, spaced 30 degrees apart. The first
        // direction points from the ship through the fire exit. Example: a fire exit lying along
        // +x from the ship gives baseAngle 0, so the first sample is FireExit + (18, 0, 0) and the
        // next one is 30 degrees around the same ring.
        const int directionCount = 12;
        float[] radii = [18f, 24f, 30f, 36f, 42f];
        Vector3 fireExitDirection = GetStrangerFireExitDirectionAwayFromShip(cache.FireExit, cache.Ship);
        float baseAngle = Mathf.Atan2(fireExitDirection.z, fireExitDirection.x);
        for (int radiusIndex = 0; radiusIndex < radii.Length; radiusIndex++)
        {
            float radius = radii[radiusIndex];
            for (int direction = 0; direction < directionCount; direction++)
            {
                // (360 / 12) * Deg2Rad converts the 30-degree step to radians before it is added
                // to the base angle, which is already in radians.
                float angle = baseAngle + direction * (360f / directionCount) * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                TryAddStrangerRadialCandidate(cache, cache.FireExit + offset, perf);
                if (ShouldYieldStrangerSpawnCacheFrame(frame))
                {
                    frames++;
                    yield return null;
                    frame.Restart();
                }
            }
        }

        // A build that finds no candidates stays incomplete, so the next Begin call rebuilds
        // instead of reusing it.
        cache.Complete = cache.Candidates.Count > 0;
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.Stranger] Stranger spawn perf: cache built complete={cache.Complete} " +
            $"candidates={cache.Candidates.Count} navSamples={perf.NavMeshSamples} frames={frames} " +
            $"elapsed={total.Elapsed.TotalMilliseconds:0.00}ms fireExit={cache.FireExit}.");
        // The handle is cleared last, so Begin can start a new build. A build stopped through
        // StopStrangerSpawnPlacementCache never reaches this line; Stop clears the handle instead.
        _strangerSpawnPlacementCacheRoutine = null;
    }

    /// <summary>
    /// Stores the fire exit and ship position as they are at build time;
    /// IsCurrentStrangerSpawnCache later compares against these values.
    /// </summary>
    private static bool TryInitializeStrangerSpawnPlacementCache(out StrangerSpawnPlacementCache cache)
    {
        cache = null;
        if (!TryFindOutsideFireExitForStranger(out Vector3 fireExit))
        {
            return false;
        }

        Vector3 ship = StartOfRound.Instance?.elevatorTransform != null ? StartOfRound.Instance.elevatorTransform.position : Vector3.zero;
        cache = new StrangerSpawnPlacementCache
        {
            FireExit = fireExit,
            Ship = ship,
        };
        return true;
    }

    /// <summary>
    /// The cache counts as current while the fire exit has moved at most 1 unit horizontally and
    /// the ship at most 2. Example: a ship now 3 units from its cached position makes the cache
    /// stale, and Begin rebuilds it.
    /// </summary>
    private static bool IsCurrentStrangerSpawnCache(StrangerSpawnPlacementCache cache)
    {
        if (cache == null)
        {
            return false;
        }

        if (!TryFindOutsideFireExitForStranger(out Vector3 fireExit))
        {
            return false;
        }

        Vector3 ship = StartOfRound.Instance?.elevatorTransform != null ? StartOfRound.Instance.elevatorTransform.position : Vector3.zero;
        return HorizontalDistance(cache.FireExit, fireExit) <= 1f && HorizontalDistance(cache.Ship, ship) <= 2f;
    }

    /// <summary>
    /// Uses RoundManager's outside node list first and falls back to a tag search when that list is
    /// null or empty. The result can still be empty.
    /// </summary>
    private static GameObject[] GetOutsideAINodesForStrangerSpawn()
    {
        GameObject[] nodes = RoundManager.Instance?.outsideAINodes;
        if (nodes == null || nodes.Length == 0)
        {
            nodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
        }

        return nodes;
    }

    /// <summary>
    /// With a null stopwatch, the lifted comparison with null is false, so the routine never
    /// yields.
    /// </summary>
    private static bool ShouldYieldStrangerSpawnCacheFrame(Stopwatch frame)
    {
        return frame?.Elapsed.TotalMilliseconds >= StrangerSpawnCacheFrameBudgetMilliseconds;
    }

    /// <summary>
    /// A node must lie within 54 horizontal units of the fire exit, is then resolved to the NavMesh
    /// using 12 as the search value, and is kept only if the snapped point lies within 44. Example:
    /// a node at 50 units passes the first check but is dropped unless snapping brings it to 44 or
    /// closer.
    /// </summary>
    private static void TryAddStrangerNodeCandidate(StrangerSpawnPlacementCache cache, Vector3 nodePosition, StrangerSpawnPerfContext perf)
    {
        if (cache == null)
        {
            return;
        }

        if (HorizontalDistance(nodePosition, cache.FireExit) > 54f)
        {
            return;
        }

        if (!TryResolveNavMeshPosition(nodePosition, 12f, out Vector3 snapped, perf))
        {
            return;
        }

        if (HorizontalDistance(snapped, cache.FireExit) <= 44f)
        {
            AddUniqueStrangerSpawnCandidate(cache.Candidates, snapped);
        }
    }

    /// <summary>
    /// Radial samples use the wider 18 value and have no distance check after snapping, so a point
    /// from the 42 ring can end up farther out.
    /// </summary>
    private static void TryAddStrangerRadialCandidate(StrangerSpawnPlacementCache cache, Vector3 origin, StrangerSpawnPerfContext perf)
    {
        if (cache == null)
        {
            return;
        }

        if (TryResolveNavMeshPosition(origin, 18f, out Vector3 snapped, perf))
        {
            AddUniqueStrangerSpawnCandidate(cache.Candidates, snapped);
        }
    }

    /// <summary>
    /// When the fire exit lies within 2 horizontal units of the ship (sqrMagnitude below 4), world
    /// forward (+z) is used instead. In that case the radial pass starts at 90 degrees in Atan2(z,
    /// x) terms.
    /// </summary>
    private static Vector3 GetStrangerFireExitDirectionAwayFromShip(Vector3 fireExit, Vector3 ship)
    {
        Vector3 direction = WithY(fireExit - ship, 0f);
        if (direction.sqrMagnitude < 4f)
        {
            direction = Vector3.forward;
        }

        direction.Normalize();
        return direction;
    }

    /// <summary>
    /// Keeps candidates more than 6 horizontal units apart, and the first point wins. Because node
    /// candidates are added before radial ones, a radial point within 6 of a node point is dropped.
    /// Each add scans the whole list.
    /// </summary>
    private static void AddUniqueStrangerSpawnCandidate(List<Vector3> candidates, Vector3 candidate)
    {
        if (candidates == null)
        {
            return;
        }

        if (candidates.All(existing => HorizontalDistance(existing, candidate) > 6f))
        {
            candidates.Add(candidate);
        }
    }

    /// <summary>
    /// Checks a sphere of radius 1.15 centred 1.25 above the position, so it spans from 0.1 to 2.4
    /// above it, on all layers with triggers ignored. Colliders topping out at or below 0.8 above
    /// the position are skipped, as are terrain colliders and any whose parent/own name contains
    /// terrain, ground or floor. Any other collider blocks the spot. Example: a rock topping out at
    /// +0.5 is ignored, while a crate reaching +1.5 blocks.
    /// </summary>
    private static bool HasStrangerSpawnClearanceOnNavMesh(Vector3 position, StrangerSpawnPerfContext perf = null)
    {
        if (perf != null)
        {
            perf.ClearanceChecks++;
        }

        // ~0 selects every layer.
        Collider[] colliders = Physics.OverlapSphere(position + Vector3.up * 1.25f, 1.15f, ~0, QueryTriggerInteraction.Ignore);
        foreach (Collider collider in colliders)
        {
            if (collider == null || collider.isTrigger || collider is TerrainCollider || collider.bounds.max.y <= position.y + 0.8f)
            {
                continue;
            }

            string name = FormatColliderName(collider).ToLowerInvariant();
            if (!name.Contains("terrain") && !name.Contains("ground") && !name.Contains("floor"))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Turns the spawn to face the ship on the horizontal plane; within 0.1 units of the ship
    /// (sqrMagnitude 0.01), identity is used.
    /// </summary>
    private static Quaternion GetStrangerRotation(Vector3 position, Vector3 ship)
    {
        Vector3 toShip = WithY(ship - position, 0f);
        return toShip.sqrMagnitude <= 0.01f ? Quaternion.identity : Quaternion.LookRotation(toShip.normalized, Vector3.up);
    }

    /// <summary>
    /// Formats the name as "parent/own", so the clearance name test also matches keywords found
    /// only in the parent object's name.
    /// </summary>
    private static string FormatColliderName(Collider collider)
    {
        if (collider == null)
        {
            return "unknown";
        }

        string own = collider.gameObject != null ? collider.gameObject.name : collider.name;
        string parent = collider.transform != null && collider.transform.parent != null ? collider.transform.parent.name : string.Empty;
        return string.IsNullOrWhiteSpace(parent) ? own : $"{parent}/{own}";
    }

    private static readonly System.Func<float> UnityRandomValue = () => UnityEngine.Random.value;
    private static Vector3[] _pendingInteriorClearRoute = [];
    private static readonly List<BlacksiteSoldierAI> BlacksiteSoldiers = [];
    private static readonly ContractFrameDeferral _landingBeginDeferral = new();
    private static Vector3[] _landingNodes = [];
    private static int _landingMask = -1;
    private static readonly RaycastHit[] DatumHits = new RaycastHit[16];
    private static readonly float[] _datumDrops = [float.NaN, float.NaN, float.NaN];
    private static readonly List<GameObject> SpawnedObjects = [];
    internal static readonly RoundSetupForce<(RuntimeEscalationKind kind, float radius)>
        ArmedDebugForce = new();
    private static readonly NamedMessageRegistration BlacksiteMessages = BuildBlacksiteMessages();
    private static readonly EscalationLateJoinResync _lateJoinResync = new("[MoonContracts.Blacksite]", SendStateToClient);
    private static int _strangerTargetPlayerIndex = -1;
    private static readonly Predicate<PlayerControllerB> IsLivingHostDummyPredicate = BundyDummyVictims.IsLivingHostDummy;
    private static readonly List<PlayerControllerB> StrangerCandidates = [];
    /// <summary>
    /// UpdateRuntime and UpdateTiming share this recorder, and each clears it when it starts.
    /// </summary>
    private static readonly MoonContractStepRecorder RuntimeSteps = new(128);

    /// <summary>
    /// The finally block makes the frame budget charge, the slow-pass report and the window
    /// accumulation happen even when UpdateRuntimeCore throws. The amount charged comes from
    /// BlacksitePreparationLane, given its charged total before the pass and the pass duration.
    /// </summary>
    internal static void UpdateRuntime()
    {
        RuntimeSteps.Clear();
        // A using declaration disposes at the end of the method, after the finally block, so the
        // collection is still open while the reports read RuntimeSteps.
        using var timings = new MoonContractTimingScope.Collection(RuntimeSteps.Recorder);
        long passStart = MoonContractStepRecorder.Timestamp();
        double chargedAtStart = BlacksitePreparationLane.Shared.ChargedMilliseconds;
        try
        {
            UpdateRuntimeCore();
        }
        finally
        {
            double passMilliseconds = MoonContractStepRecorder.ElapsedMilliseconds(passStart);
            ContractRuntimeFrameBudget.Shared.Charge(Time.frameCount,
                BlacksitePreparationLane.Shared.UnchargedPassMilliseconds(chargedAtStart, passMilliseconds));
            ReportSlowUpdateRuntime(passMilliseconds);
            AccumulateRuntimeWindow(passMilliseconds);
        }
    }

    internal static long RuntimeStepTimestamp() => MoonContractStepRecorder.Timestamp();

    internal static void RecordRuntimeStep(string stepName, long startTicks, bool subStep = false)
    {
        RuntimeSteps.Record(stepName, startTicks, subStep);
    }

    /// <summary>
    /// Lists each recorded step after the total. The unattributed remainder is the pass time minus
    /// the sum that AppendTo returns, and it is printed only at 0.5 ms or more. Example: a 12 ms
    /// pass with 10.8 ms of steps prints unattributed=1.20ms.
    /// </summary>
    private static void ReportSlowUpdateRuntime(double passMilliseconds)
    {
        if (passMilliseconds < SlowPassThresholdMilliseconds) return;

        var line = new StringBuilder(256);
        line.Append("[MoonContracts.Timing] Slow MoonEscalationState.UpdateRuntime ");
        line.Append(passMilliseconds.ToString("0.00"));
        line.Append("ms (escalation=");
        line.Append(_runtimeEscalation);
        line.Append("):");
        double timedMilliseconds = RuntimeSteps.AppendTo(line);
        double unattributedMilliseconds = passMilliseconds - timedMilliseconds;
        if (unattributedMilliseconds >= 0.5)
        {
            line.Append(" unattributed=");
            line.Append(unattributedMilliseconds.ToString("0.00"));
            line.Append("ms");
        }

        ContractsBootstrap.Log?.LogWarning(line.ToString());
    }

    private static float _windowStartedAt = -1f;
    private static readonly string[] SustainedKindNames = ["None", "Stranger", "Congregation", "Blacksite"];
    private static readonly int[] _sustainedFrames = new int[4];
    private static readonly double[] _sustainedMilliseconds = new double[4];
    private static readonly double[] _sustainedMaxMilliseconds = new double[4];
    private static readonly string[] _windowStepNames = new string[MaxWindowSteps];
    private static readonly double[] _windowStepMilliseconds = new double[MaxWindowSteps];
    private static readonly double[] _windowStepMaxMilliseconds = new double[MaxWindowSteps];

    /// <summary>
    /// Reports only when the window's average pass reaches the per-frame threshold. Each step's
    /// average is divided by all frames in the window, not only the frames where the step ran, and
    /// steps below 0.005 ms per frame are left out. Example: a step totalling 3 ms over 600 frames
    /// shows as 0.005.
    /// </summary>
    private static void ReportRuntimeWindow(float seconds)
    {
        if (_windowFrames == 0) return;

        double framePass = _windowMilliseconds / _windowFrames;
        if (framePass < RuntimeWindowReportMillisecondsPerFrame) return;

        var line = new StringBuilder(512);
        line.Append("[MoonContracts.Timing] MoonEscalationState.UpdateRuntime window ");
        line.Append(seconds.ToString("0.0"));
        line.Append("s over ");
        line.Append(_windowFrames);
        line.Append(" frame(s): ");
        line.Append(framePass.ToString("0.000"));
        line.Append("ms/f, max ");
        line.Append(_windowMaxMilliseconds.ToString("0.00"));
        line.Append("ms (escalation=");
        line.Append(_runtimeEscalation);
        // Steps and sub-steps can overlap, so their figures are not additive.
        line.Append("); inclusive, do not sum:");

        for (int i = 0; i < _windowStepCount; i++)
        {
            double framePerStep = _windowStepMilliseconds[i] / _windowFrames;
            if (framePerStep < 0.005) continue;

            line.Append(' ');
            line.Append(_windowStepNames[i]);
            line.Append('=');
            line.Append(framePerStep.ToString("0.000"));
            line.Append("ms/f(max ");
            line.Append(_windowStepMaxMilliseconds[i].ToString("0.00"));
            line.Append(')');
        }

        ContractsBootstrap.Log?.LogWarning(line.ToString());
    }

    /// <summary>
    /// Maps an escalation kind to an index into the four sustained arrays; any other kind, Unrolled
    /// included, maps to 0, which is named None.
    /// </summary>
    private static int SustainedKind(RuntimeEscalationKind kind) => kind switch
    {
        RuntimeEscalationKind.Stranger => 1,
        RuntimeEscalationKind.Congregation => 2,
        RuntimeEscalationKind.BlacksiteRetrieval => 3,
        _ => 0,
    };

    /// <summary>
    /// Logs each kind whose average is above the threshold, then resets all four buckets whether or
    /// not anything was logged.
    /// </summary>
    private static void ReportSustainedRuntime()
    {
        for (int kind = 0; kind < _sustainedFrames.Length; kind++)
        {
            int frames = _sustainedFrames[kind];
            if (frames > 0 && _sustainedMilliseconds[kind] / frames > SustainedRuntimeReportMillisecondsPerFrame)
            {
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.Timing] sustained MoonEscalationState.UpdateRuntime kind={SustainedKindNames[kind]} " +
                    $"avg={_sustainedMilliseconds[kind] / frames:0.00} ms/f max={_sustainedMaxMilliseconds[kind]:0.00} over {frames} frames");
            }
            _sustainedFrames[kind] = 0;
            _sustainedMilliseconds[kind] = _sustainedMaxMilliseconds[kind] = 0;
        }
    }

    /// <summary>
    /// The window opens on the first call. Realtime keeps the window length independent of
    /// Time.timeScale. Once the window has run for RuntimeWindowSeconds, the window and sustained
    /// reports are emitted and the totals reset. Step names are not cleared; resetting the count is
    /// enough because AddWindowStep overwrites old slots.
    /// </summary>
    private static void AccumulateRuntimeWindow(double passMilliseconds)
    {
        float now = Time.realtimeSinceStartup;
        if (_windowStartedAt < 0f) _windowStartedAt = now;

        _windowFrames++;
        _windowMilliseconds += passMilliseconds;
        if (passMilliseconds > _windowMaxMilliseconds) _windowMaxMilliseconds = passMilliseconds;

        int sustainedKind = SustainedKind(_runtimeEscalation);
        _sustainedFrames[sustainedKind]++;
        _sustainedMilliseconds[sustainedKind] += passMilliseconds;
        if (passMilliseconds > _sustainedMaxMilliseconds[sustainedKind]) _sustainedMaxMilliseconds[sustainedKind] = passMilliseconds;

        // Adds every step from this pass, sub-steps included, under its recorded name.
        for (int i = 0; i < RuntimeSteps.Count; i++)
        {
            AddWindowStep(RuntimeSteps.Name(i), RuntimeSteps.Milliseconds(i));
        }

        if (now - _windowStartedAt < RuntimeWindowSeconds) return;

        ReportRuntimeWindow(now - _windowStartedAt);
        ReportSustainedRuntime();
        _windowStartedAt = now;
        _windowFrames = 0;
        _windowMilliseconds = _windowMaxMilliseconds = 0;
        _windowStepCount = 0;
    }

    /// <summary>
    /// Merges steps by exact name with a linear search. Once MaxWindowSteps distinct names exist,
    /// further new names are dropped until the window resets. A step's first entry sets its initial
    /// maximum.
    /// </summary>
    private static void AddWindowStep(string name, double milliseconds)
    {
        for (int i = 0; i < _windowStepCount; i++)
        {
            if (!string.Equals(_windowStepNames[i], name)) continue;

            _windowStepMilliseconds[i] += milliseconds;
            if (milliseconds > _windowStepMaxMilliseconds[i]) _windowStepMaxMilliseconds[i] = milliseconds;
            return;
        }

        if (_windowStepCount >= MaxWindowSteps) return;

        _windowStepNames[_windowStepCount] = name;
        _windowStepMilliseconds[_windowStepCount] = milliseconds;
        _windowStepMaxMilliseconds[_windowStepCount] = milliseconds;
        _windowStepCount++;
    }

    /// <summary>
    /// Sends the deploy slice's hooks to this file's static soldier helpers. NeedsPreparation
    /// always returns true, so every member is prepared both when releasing and when not.
    /// DormantMember starts at -1.
    /// </summary>
    private sealed class SoldierDeployment : TelviVia.Escalations.BlacksiteRetrieval.BlacksiteDeploySlice
    {
        internal readonly List<(TelviVia.Escalations.BlacksiteRetrieval.BlacksiteSoldierAI Soldier, bool Healthy)> Stowed = [];
        internal Vector3 LandingPosition;
        internal Quaternion LandingRotation;
        internal Vector3 OutsideMain, InsideMain, InsideFireExit, OutsideFireExit;
        internal Vector3[] InteriorClearRoute;
        internal HashSet<int> KnownSoldierIds;
        internal Vector3 PreparedOffset, PreparedDesiredPosition, PreparedPosition;
        internal int DormantMember = -1;
        internal GameObject DormantSoldier;

        protected override void ConfigureSquad()
            => _blacksiteMission.ConfigureSquadServer(LandingPosition, OutsideMain, InsideMain, InsideFireExit, OutsideFireExit, SoldierCount);

        protected override bool Stow(int member) => StowSoldier(RoundManager.Instance, this, member);
        protected override bool Release(int member) => ReleaseStowedSoldier(this, member);
        protected override bool NeedsPreparation(int member, bool releasing) => true;
        protected override bool Prepare(int member, bool releasing) => PrepareSoldier(this, member, releasing);
        protected override void PublishInfiltrating() => _blacksiteMission.MarkInfiltratingServer();
    }

    /// <summary>
    /// Complete is set only once a build finishes; Candidates fills in place while the build runs.
    /// </summary>
    private sealed class StrangerSpawnPlacementCache
    {
        internal Vector3 FireExit;
        internal Vector3 Ship;
        internal bool Complete;
        internal readonly List<Vector3> Candidates = [];
    }

    /// <summary>
    /// Counters for one placement run. The cache build reports NavMeshSamples, and the clearance
    /// test increments ClearanceChecks.
    /// </summary>
    private sealed class StrangerSpawnPerfContext
    {
        internal string Source;
        internal int NavMeshSamples;
        internal int ClearanceChecks;
        internal int CandidatesTotal;
        internal int CandidatesEvaluated;
        internal int SelectionFrames;
        internal double SelectionCpuMilliseconds;
    }

    private sealed class StrangerSpawnSelection
    {
        internal bool Succeeded;
        internal Vector3 Position;
        internal Quaternion Rotation = Quaternion.identity;
    }

    /// <summary>
    /// Timing scope for callers other than UpdateRuntime. It clears the shared RuntimeSteps when
    /// constructed and logs only passes at or above the slow threshold. Unlike UpdateRuntime, it
    /// neither charges the frame budget nor adds to the window or sustained totals.
    /// </summary>
    internal readonly struct UpdateTiming : IDisposable
    {
        private readonly string _owner;
        private readonly long _startTicks;
        private readonly MoonContractTimingScope.Collection _collection;

        internal UpdateTiming(string owner)
        {
            RuntimeSteps.Clear();
            _collection = new MoonContractTimingScope.Collection(RuntimeSteps.Recorder);
            _owner = owner;
            _startTicks = MoonContractStepRecorder.Timestamp();
        }

        public void Dispose()
        {
            // The elapsed time is read before the collection is disposed, so the disposal cost is
            // not counted in it.
            double milliseconds = MoonContractStepRecorder.ElapsedMilliseconds(_startTicks);
            _collection.Dispose();
            if (milliseconds < SlowPassThresholdMilliseconds) return;

            var line = new StringBuilder(256);
            line.Append("[MoonContracts.Timing] Slow ");
            line.Append(_owner);
            line.Append(' ');
            line.Append(milliseconds.ToString("0.00"));
            line.Append("ms:");
            RuntimeSteps.AppendTo(line);
            ContractsBootstrap.Log?.LogWarning(line.ToString());
        }
    }
}
