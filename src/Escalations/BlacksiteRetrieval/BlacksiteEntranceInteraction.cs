/*
 * Moves an NPC soldier through a doorway teleport pair and answers static route queries about the
 * level's entrances. A static cache of EntranceTeleport objects backs the lookups and is shared by
 * all instances. The cache is rebuilt whenever the RoundManager instance or the seed-and-scene key
 * changes. TryCreateEntranceTask resolves the reciprocal exit, registers both ends and builds a
 * task whose approach point sits just off the doorway on the soldier's side and whose confirm
 * point is the exit's doorway. Tick is then called repeatedly with that task, moving it through
 * reservation, Approach, Align, Perform and Confirm, and parking it in the queue while a lockdown
 * seals doors or the coordinator holds the doorway for another soldier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using TelviVia.Bootstrap;
using TelviVia.Contracts.ContainmentBreach;
using TelviVia.Contracts.Payload;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>
    /// One instance serves one soldier and its agent; the per-instance state is only the approach
    /// refresh timer and the last task logged as sealed.
    /// </summary>
    internal sealed class BlacksiteEntranceInteraction
    {
        /// <summary>
        /// Horizontal reach from the doorway point at which Approach ends and Align begins; the
        /// vertical gap must also stay within BlacksiteEntrancePolicy.HeightTolerance.
        /// </summary>
        private const float UseRange = 2.0f;
        /// <summary>
        /// Agent stopping distance during Approach, small so the soldier walks almost onto the
        /// resolved approach point.
        /// </summary>
        private const float StoppingDistance = 0.12f;
        /// <summary>
        /// Minimum gap between re-issued approach destinations; at 0.20 s the path is re-issued at
        /// most about five times a second.
        /// </summary>
        private const float ApproachRefreshSeconds = 0.20f;
        /// <summary>
        /// Both the time Align waits after its phase starts and the value handed to
        /// StopForWorldInteraction when Approach hands over to Align.
        /// </summary>
        private const float AlignSeconds = 0.45f;
        // Time a door transfer is given to settle before arrival is confirmed.
        private const float TransferSettleSeconds = 0.55f;
        /// <summary>
        /// Static and shared by every instance and by the static queries; it may hold destroyed
        /// entrances, so each reader checks for null and isActiveAndEnabled.
        /// </summary>
        private static readonly List<EntranceTeleport> CachedEntrances = new();
        /// <summary>
        /// Distances in metres from the doorway, tried in order, when looking for a walkable
        /// approach point on the soldier's side.
        /// </summary>
        private static readonly float[] ApproachOffsets = { 0.35f, 0.5f, 0.65f };
        private static RoundManager _cachedRound;
        /// <summary>
        /// int.MinValue marks that no key has been taken yet.
        /// </summary>
        private static int _cachedRoundKey = int.MinValue;
        /// <summary>
        /// Set before the scene scan, so a scan runs at most once per cache key until the cache is
        /// reset or invalidated.
        /// </summary>
        private static bool _cacheBuilt;
        private readonly BlacksiteInteractionCoordinator _coordinator;
        private readonly BlacksiteSoldierAI _soldier;
        private readonly NavMeshAgent _agent;
        private float _nextApproachRefreshAt;
        /// <summary>
        /// The task last logged as sealed by lockdown, so the sealed event is logged once per task
        /// per continuous lockdown.
        /// </summary>
        private BlacksiteInteractionTask _sealedTask;

        // Forward reckoning past a doorway: the exit endpoint is sampled this far in front of the
        // exit, within this radius.
        internal const float ExitEndpointMetres = 0.35f;
        /// <summary>
        /// With a 0.35 m offset and a 0.65 m radius, the accepted NavMesh point can lie anywhere up
        /// to about 1 m horizontally from the doorway point.
        /// </summary>
        internal const float ExitEndpointSampleRadius = 0.65f;

        internal BlacksiteEntranceInteraction(
            BlacksiteInteractionCoordinator coordinator,
            BlacksiteSoldierAI soldier,
            NavMeshAgent agent)
        {
            _coordinator = coordinator;
            _soldier = soldier;
            _agent = agent;
            // Primes the shared cache so the first Tick or query does not pay for the scene scan.
            EnsureRoundCache();
        }

        /// <summary>
        /// Does the same clearing that EnsureRoundCache does on a key change, on demand; the next
        /// query rebuilds from the scene.
        /// </summary>
        internal static void ResetRoundCache()
        {
            BlacksiteSoldierAI.ResetStrandedExitSpacing();
            CachedEntrances.Clear();
            _cachedRound = null;
            _cachedRoundKey = int.MinValue;
            _cacheBuilt = false;
        }

        /// <summary>
        /// Picks the entrance nearest to reference horizontally on the requested side.
        /// preferredEntranceId -1 means any entrance except id 0, any other negative means any id,
        /// and zero or more means that exact id. With ids {0, 1, 2} and -1, only 1 and 2 are
        /// considered.
        /// </summary>
        internal static EntranceTeleport FindBestEntrance(
            Vector3 reference,
            bool isEntranceToBuilding,
            int preferredEntranceId,
            bool allowAnyId,
            int excludeEntranceId = int.MinValue)
        {
            EnsureRoundCache();
            // The excluded id is also skipped in this first pass; its default of int.MinValue
            // matches no real id, so nothing is excluded unless one is given.
            EntranceTeleport preferred = CachedEntrances
                .Where(entrance => entrance != null
                    && entrance.isActiveAndEnabled
                    && entrance.isEntranceToBuilding == isEntranceToBuilding
                    && entrance.entranceId != excludeEntranceId
                    && (preferredEntranceId == -1
                        ? entrance.entranceId != 0
                        : preferredEntranceId < 0 || entrance.entranceId == preferredEntranceId))
                .OrderBy(entrance => HorizontalDistance(GetEntrancePoint(entrance), reference))
                .FirstOrDefault();
            // Without allowAnyId a missing preferred match returns null rather than widening the
            // search.
            if (preferred != null || !allowAnyId)
            {
                return preferred;
            }
            // Never fall back onto the excluded entrance.
            return CachedEntrances
                .Where(entrance => entrance != null
                    && entrance.isActiveAndEnabled
                    && entrance.isEntranceToBuilding == isEntranceToBuilding
                    && entrance.entranceId != excludeEntranceId)
                .OrderBy(entrance => HorizontalDistance(GetEntrancePoint(entrance), reference))
                .FirstOrDefault();
        }

        /// <summary>
        /// Unlike FindBestEntrance, this returns every usable entrance on the side sorted by
        /// horizontal distance, id 0 included; an empty list means none qualify.
        /// </summary>
        internal static List<EntranceTeleport> FindEntrancesNearest(
            Vector3 reference,
            bool isEntranceToBuilding,
            int excludeEntranceId)
        {
            EnsureRoundCache();
            return CachedEntrances
                .Where(entrance => entrance != null
                    && entrance.isActiveAndEnabled
                    && entrance.isEntranceToBuilding == isEntranceToBuilding
                    && entrance.entranceId != excludeEntranceId)
                .OrderBy(entrance => HorizontalDistance(GetEntrancePoint(entrance), reference))
                .ToList();
        }

        /// <summary>
        /// The count includes destroyed or inactive entries, so it is the valid index range for
        /// TryGetRoutePair, not a count of usable doors.
        /// </summary>
        internal static int RouteEntranceCount
        {
            get
            {
                EnsureRoundCache();
                return CachedEntrances.Count;
            }
        }

        // A pair is returned only when the resolved exit endpoint is walkable; the candidate is
        // rejected outright otherwise.
        internal static bool TryGetRoutePair(
            int index,
            bool outside,
            bool main,
            Vector3 from,
            out EntranceTeleport entrance,
            out Vector3 approach,
            out Vector3 exitEndpoint)
        {
            // index must lie below RouteEntranceCount; an index out of range makes List throw. The
            // cache is not refreshed here, so the caller is expected to read RouteEntranceCount
            // first.
            entrance = CachedEntrances[index];
            approach = exitEndpoint = Vector3.zero;
            // An entrance counts as outside when its isEntranceToBuilding is true, and main means
            // id 0; main=true keeps only id 0 and main=false excludes it.
            if (entrance == null
                || !entrance.isActiveAndEnabled
                || entrance.isEntranceToBuilding != outside
                || (entrance.entranceId == 0) != main
                || !TryFindExit(entrance, out _, out exitEndpoint, out _))
            {
                return false;
            }

            // The approach is taken on the side facing from, using the entrance's own transform as
            // the fallback facing.
            approach = ResolveThresholdApproach(
                from, GetEntrancePoint(entrance), entrance.transform);
            return true;
        }

        /// <summary>
        /// Fails only when the entrance is null or has no paired exit at all. A pair whose exit
        /// endpoint is not walkable still yields a task, because TryResolvePair returns true in
        /// that case.
        /// </summary>
        internal bool TryCreateEntranceTask(
            EntranceTeleport entrance,
            Vector3 finalDestination,
            string reason,
            out BlacksiteInteractionTask task)
        {
            task = null;
            if (entrance == null || !TryResolvePair(
                    entrance,
                    out EntranceTeleport exit,
                    out Vector3 exitEndpoint,
                    out _))
            {
                return false;
            }

            // Cache the pair too.
            RegisterEntrance(entrance);
            // The exit may have been found outside the scene scan, or the cache may have been
            // rebuilt since; registering both keeps later route lookups consistent.
            RegisterEntrance(exit);

            // The lower instance ID of the two ends is the task's target, so crossings in either
            // direction through the same pair name the same object.
            EntranceTeleport indoor = entrance.GetInstanceID() <= exit.GetInstanceID()
                ? entrance : exit;
            Vector3 point = GetEntrancePoint(entrance);
            Vector3 approach = ResolveThresholdApproach(
                _soldier.transform.position, point, entrance.transform);
            // A blank or whitespace reason becomes the default text, so the label and the transfer
            // call always get a readable reason.
            string safeReason = string.IsNullOrWhiteSpace(reason) ? "entrance traversal" : reason;
            task = new BlacksiteInteractionTask(
                BlacksiteInteractionKind.Entrance,
                indoor,
                approach,
                finalDestination,
                $"entrance {entrance.entranceId} ({safeReason})")
            {
                AlignPosition = point,
                // Arrival is confirmed on the reciprocal doorway.
                ConfirmPosition = GetEntrancePoint(exit),
                Context = new EntranceContext { Entrance = entrance, Reason = safeReason }
            };
            return true;
        }

        // Whether a crossing through this doorway leads into a world the mission plan admits.
        // Crossings that stay in the current world, or that this instance has no squad authority
        // over, are always admitted.
        internal bool AdmitsWorld(bool toOutside)
        {
            // The mission planner is asked only for a crossing that changes world, on the squad's
            // server authority, with a mission present. A null Objectives makes the result null,
            // which compares unequal to false and so admits the crossing.
            return toOutside == _soldier.isOutside
                   || !_soldier.IsServerAuthorityForSquad
                   || !_soldier.TryGetMission(out BlacksiteRetrievalMissionController mission)
                   || mission.Objectives?.Planner.AdmitsWorldCrossing(
                          _soldier,
                          toOutside) != false;
        }

        /// <summary>
        /// These are the phases before the doorway is used; Confirm, Complete and Failed are
        /// excluded, so once the transfer is issued neither lockdown nor world admission can stop
        /// the task.
        /// </summary>
        internal static bool RequiresDoorway(BlacksiteInteractionPhase phase)
        {
            return phase == BlacksiteInteractionPhase.Reserved
                   || phase == BlacksiteInteractionPhase.Queued
                   || phase == BlacksiteInteractionPhase.Approach
                   || phase == BlacksiteInteractionPhase.Align
                   || phase == BlacksiteInteractionPhase.Perform;
        }

        // Doorways are sealed while the containment breach lockdown is active.
        internal static bool SealedByLockdown => ContainmentBreachDirector.LockdownActive;

        internal BlacksiteInteractionTickResult Tick(
            BlacksiteInteractionTask task,
            out Vector3 issuedDestination)
        {
            // Set before any early return so every exit hands back a usable destination: the
            // approach point, or the soldier's own position when task is null.
            issuedDestination = task?.ApproachPosition ?? _soldier.transform.position;
            // A task without an EntranceContext was not made by TryCreateEntranceTask and is
            // failed at once, without a phase change.
            if (task?.Context is not EntranceContext context)
            {
                return BlacksiteInteractionTickResult.Failed;
            }
            if (_soldier == null || _soldier.IsWorldInteractionInterrupted)
            {
                return BlacksiteInteractionTickResult.Failed;
            }
            // Checked before the lockdown branch, so a crossing into a world the plan refuses
            // fails even while doors are sealed.
            if (context.Entrance != null
                && RequiresDoorway(task.Phase)
                && !AdmitsWorld(BlacksiteWorld.AfterUsing(context.Entrance)))
            {
                task.FailureReason = "notMissionWorld";
                task.TransitionTo(BlacksiteInteractionPhase.Failed);
                return BlacksiteInteractionTickResult.Failed;
            }

            // While the lockdown seals the doorway, a soldier pushing the cart lets go of it and
            // the soldier waits in the queue instead of crossing.
            if (SealedByLockdown && RequiresDoorway(task.Phase))
            {
                // Letting go of the cart with a door blocker at AlignPosition records where the
                // push was refused.
                PayloadCartController cart = PayloadContract.ActiveCart;
                if (cart != null && cart.IsPushedBy(_soldier))
                {
                    cart.ReleaseNpcPusherServer(
                        BlacksiteReleaseCause.PortalRefused,
                        new PayloadCartBlocker(PayloadCartBlockerKind.Door, null, task.AlignPosition));
                }

                // A queued crossing holds no reservation to give up.
                if (task.Phase != BlacksiteInteractionPhase.Queued)
                {
                    // Give the doorway back so other soldiers are not held while this one cannot
                    // cross.
                    _coordinator.ReleaseReservation(task);
                }
                if (!ReferenceEquals(_sealedTask, task))
                {
                    // Log once per task; when the lockdown lifts, _sealedTask is cleared below, so
                    // a later lockdown logs again.
                    _sealedTask = task;
                    BlacksiteDiagnostics.Log(
                        "Entrance",
                        $"event=sealed, member={_soldier.MemberIndex}"
                        + $", entrance={(context.Entrance != null ? context.Entrance.entranceId : -1)}"
                        + $", phase={task.Phase}, reason=lockdown");
                }
                task.TransitionTo(BlacksiteInteractionPhase.Queued);
                // The wider queue stopping distance lets a waiting soldier halt about half a metre
                // short of its slot.
                _soldier.OverrideWorldInteractionStoppingDistance(0.45000005f);
                // Without a squad director the soldier queues on the task's own approach point.
                Vector3 queueDestination = _soldier.TryGetSquadDirector(out BlacksiteSquadDirector lockdownDirector)
                    ? lockdownDirector.InteractionQueuePosition(
                        _soldier, task, _coordinator.OwnerToken)
                    : task.ApproachPosition;
                // The coordinator may adjust the queue slot; whatever it returns is both issued to
                // the agent and reported to the caller.
                issuedDestination = _coordinator.ClaimDestination(queueDestination);
                _soldier.IssueRawAgentDestination(issuedDestination);
                _soldier.FaceWorldInteraction(task.AlignPosition);
                return BlacksiteInteractionTickResult.Running;
            }

            // Reached only while doors are open, so the next sealing of this task is logged
            // afresh.
            _sealedTask = null;
            if (RequiresDoorway(task.Phase))
            {
                // A soldier that cannot acquire the doorway waits in the queue.
                if (!_coordinator.TryAcquireReservation(
                        task, out Vector3 interactionDestination))
                {
                    // On refusal the coordinator still supplies a waiting destination, which is
                    // claimed and walked to exactly as in the lockdown queue.
                    task.TransitionTo(BlacksiteInteractionPhase.Queued);
                    _soldier.OverrideWorldInteractionStoppingDistance(0.45000005f);
                    issuedDestination = _coordinator.ClaimDestination(interactionDestination);
                    _soldier.IssueRawAgentDestination(issuedDestination);
                    _soldier.FaceWorldInteraction(task.AlignPosition);
                    return BlacksiteInteractionTickResult.Running;
                }
                // Renewed on every Tick in a doorway phase, so the reservation stays held through
                // Approach, Align and Perform.
                _coordinator.RenewReservation(task);
                if (task.Phase == BlacksiteInteractionPhase.Reserved
                    || task.Phase == BlacksiteInteractionPhase.Queued)
                {
                    // Approach and later phases keep their phase, so a reservation regained
                    // mid-task does not restart the approach.
                    task.TransitionTo(BlacksiteInteractionPhase.Approach);
                }
            }

            // Each pre-transfer phase first passes the checks above on every Tick; a phase not
            // listed fails the task.
            switch (task.Phase)
            {
                case BlacksiteInteractionPhase.Approach:
                    _soldier.OverrideWorldInteractionStoppingDistance(StoppingDistance);
                    issuedDestination = task.ApproachPosition;
                    // The destination is re-issued only at a fixed interval, since a re-issued
                    // destination restarts the agent's path.
                    if (Time.time >= _nextApproachRefreshAt)
                    {
                        // The refresh timer is per instance, not per task, so a new task may wait
                        // up to 0.20 s for its first issued destination.
                        _nextApproachRefreshAt = Time.time + ApproachRefreshSeconds;
                        _soldier.IssueRawAgentDestination(task.ApproachPosition);
                    }

                    // Distance is measured to AlignPosition, the doorway point, not to the
                    // approach point. A soldier 1.5 m off horizontally and 0.4 m lower is in
                    // range; one 1.5 m off but 1.4 m lower keeps approaching.
                    if (HorizontalDistance(_soldier.transform.position, task.AlignPosition) > UseRange
                        || Mathf.Abs(_soldier.transform.position.y - task.AlignPosition.y)
                            > BlacksiteEntrancePolicy.HeightTolerance)
                    {
                        return BlacksiteInteractionTickResult.Running;
                    }

                    _soldier.StopForWorldInteraction(AlignSeconds);
                    _soldier.FaceWorldInteraction(task.AlignPosition);
                    task.TransitionTo(BlacksiteInteractionPhase.Align);
                    return BlacksiteInteractionTickResult.Running;

                case BlacksiteInteractionPhase.Align:
                    _soldier.StopForWorldInteraction(StoppingDistance);
                    _soldier.FaceWorldInteraction(task.AlignPosition);
                    // GesturePlayed lives on the task, so the gesture plays once per task even
                    // though Align runs over many Ticks.
                    if (!task.GesturePlayed)
                    {
                        task.GesturePlayed = true;
                        _soldier.PlayWorldInteractionGesture();
                    }

                    // PhaseStartedAt is taken when the task entered Align, so the soldier holds
                    // and faces the door for at least 0.45 s.
                    if (Time.time - task.PhaseStartedAt < AlignSeconds)
                    {
                        return BlacksiteInteractionTickResult.Running;
                    }

                    task.TransitionTo(BlacksiteInteractionPhase.Perform);
                    return BlacksiteInteractionTickResult.Running;

                case BlacksiteInteractionPhase.Perform:
                    _soldier.StopForWorldInteraction(TransferSettleSeconds);
                    // A refused transfer fails the task with the server's refusal text as
                    // FailureReason.
                    if (!TransferEntrance(context, out string refusal))
                    {
                        task.FailureReason = refusal;
                        task.TransitionTo(BlacksiteInteractionPhase.Failed);
                        return BlacksiteInteractionTickResult.Failed;
                    }

                    // The doorway is reported cleared as soon as the transfer succeeds, before
                    // arrival is confirmed.
                    _coordinator.NoteEntranceCleared(task);
                    task.OperationIssued = true;
                    task.TransitionTo(BlacksiteInteractionPhase.Confirm);
                    // From here the caller is told to target the exit's doorway point.
                    issuedDestination = task.ConfirmPosition;
                    return BlacksiteInteractionTickResult.Running;

                case BlacksiteInteractionPhase.Confirm:
                    _soldier.StopForWorldInteraction(0.10f);
                    bool onNavMesh = _agent != null && _agent.enabled && _agent.isOnNavMesh;
                    // Completion needs at least 0.55 s in Confirm. After that, an agent on the
                    // NavMesh completes at once, and one off it completes only when its navigator
                    // reports it stranded.
                    if (Time.time - task.PhaseStartedAt < TransferSettleSeconds
                        || (!onNavMesh && !_soldier.Navigator.IsStranded))
                    {
                        // Wait out the settle time; after it, an agent still off the NavMesh
                        // completes only once its navigator reports it stranded.
                        return BlacksiteInteractionTickResult.Running;
                    }

                    task.TransitionTo(BlacksiteInteractionPhase.Complete);
                    return BlacksiteInteractionTickResult.Complete;

                default:
                    return BlacksiteInteractionTickResult.Failed;
            }
        }

        /// <summary>
        /// Plays the opening visual when there is one, then hands the move to the soldier's server
        /// transfer, whose result and refusal become this method's.
        /// </summary>
        private bool TransferEntrance(
            EntranceContext context,
            out string refusal)
        {
            EntranceTeleport entrance = context.Entrance;
            if (entrance == null)
            {
                refusal = "entrance task carries no entrance";
                return false;
            }

            // Only the main entrance plays its opening visual.
            try
            {
                // Entrance id 0 is the main entrance; other ids skip the visual.
                if (entrance.entranceId == 0)
                {
                    entrance.StartOpeningEntrance();
                }
            }
            catch (Exception ex)
            {
                // The visual is cosmetic; a failure must not block the transfer.
                ContractsBootstrap.Log?.LogDebug(
                    $"[MoonContracts.Blacksite] Entrance visual-open adapter skipped: {ex.Message}");
            }

            // Reached even when the visual threw, so a failed visual never cancels the crossing.
            return _soldier.TransferThroughEntranceServer(entrance, context.Reason, out refusal);
        }

        /// <summary>
        /// Finds a walkable point just off the doorway on the body's side. With the body 3 m east
        /// of the threshold, it samples 0.35, 0.5 and 0.65 m east within 0.30 m and takes the first
        /// hit within 1.9 m horizontally of the threshold.
        /// </summary>
        private static Vector3 ResolveThresholdApproach(
            Vector3 body,
            Vector3 threshold,
            Transform orientation)
        {
            Vector3 toBody = body - threshold;
            toBody.y = 0.0f;
            // A body within 0.1 m of the threshold gives no usable direction, so the side opposite
            // the doorway's forward is used instead, or world forward when there is no transform.
            if (toBody.sqrMagnitude < 0.01f)
            {
                toBody = orientation != null ? -orientation.forward : Vector3.forward;
            }
            toBody.Normalize();

            for (int i = 0; i < ApproachOffsets.Length; i++)
            {
                Vector3 candidate = threshold + toBody * ApproachOffsets[i];
                if (NavMesh.SamplePosition(candidate, out NavMeshHit hit, 0.30f, -1)
                    && HorizontalDistance(hit.position, threshold) <= 1.9f)
                {
                    return hit.position;
                }
            }

            // When no offset sample lands, the NavMesh point nearest the threshold is taken if it
            // is within 1.78 m horizontally and within the height tolerance.
            if (NavMesh.SamplePosition(threshold, out NavMeshHit nearest, 1.9f, -1)
                && HorizontalDistance(nearest.position, threshold) <= 1.78f
                && Mathf.Abs(nearest.position.y - threshold.y) <= BlacksiteEntrancePolicy.HeightTolerance)
            {
                return nearest.position;
            }

            // With no walkable point near, the raw threshold is returned and the agent is sent at
            // it unchanged.
            return threshold;
        }

        /// <summary>
        /// Invalidates the cache when the RoundManager instance or the seed-and-scene key changes,
        /// then fills it once from a scene-wide scan.
        /// </summary>
        private static void EnsureRoundCache()
        {
            RoundManager round = RoundManager.Instance;
            int key = GetRoundKey();
            if (!ReferenceEquals(round, _cachedRound) || key != _cachedRoundKey)
            {
                // A new round or scene also resets the stranded exit spacing, matching
                // ResetRoundCache.
                BlacksiteSoldierAI.ResetStrandedExitSpacing();
                CachedEntrances.Clear();
                _cachedRound = round;
                _cachedRoundKey = key;
                _cacheBuilt = false;
            }
            if (_cacheBuilt)
            {
                return;
            }

            // Marked built before scanning, so a scan that finds nothing is not repeated on every
            // query until the key changes.
            _cacheBuilt = true;
            EntranceTeleport[] entrances = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
            if (entrances == null)
            {
                return;
            }
            for (int i = 0; i < entrances.Length; i++)
            {
                if (entrances[i] != null)
                {
                    RegisterEntrance(entrances[i]);
                }
            }
        }

        /// <summary>
        /// Mixes the map seed and the active scene handle; for seed 5 and handle 3, 5 * 397 = 1985
        /// and 1985 ^ 3 = 1986. Without a StartOfRound the seed counts as 0 and the key is just the
        /// scene handle.
        /// </summary>
        internal static int GetRoundKey()
        {
            int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
            int scene = SceneManager.GetActiveScene().handle;
            // Under C#'s default unchecked arithmetic, large seeds wrap instead of throwing.
            return (seed * 397) ^ scene;
        }

        /// <summary>
        /// Keeps the cache free of duplicates; Contains is a linear scan, which the small number of
        /// doorways keeps cheap.
        /// </summary>
        private static void RegisterEntrance(EntranceTeleport entrance)
        {
            if (entrance != null && !CachedEntrances.Contains(entrance))
            {
                CachedEntrances.Add(entrance);
            }
        }

        // Resolve the paired exit and its walkable endpoint. A paired exit without a walkable
        // endpoint is still returned, with the reason in endpointRefusal; no exit at all blocks
        // the transfer.
        private static bool TryResolvePair(
            EntranceTeleport entrance,
            out EntranceTeleport exit,
            out Vector3 endpoint,
            out string endpointRefusal)
        {
            // Outputs are cleared first so every false return leaves a null exit and a zero
            // endpoint.
            exit = null;
            endpoint = Vector3.zero;
            endpointRefusal = null;
            if (entrance == null)
            {
                return false;
            }

            EnsureRoundCache();
            if (TryFindExit(entrance, out exit, out endpoint, out EntranceTeleport first))
            {
                // A working counterpart found by search replaces exitScript, so later lookups take
                // the fast path.
                if (!ReferenceEquals(exit, entrance.exitScript))
                {
                    Pair(entrance, exit);
                }

                return true;
            }

            // No structural counterpart exists, so there is no pair to transfer through.
            if (first == null)
            {
                return false;
            }

            exit = first;
            // The unwalkable counterpart is still paired and returned; only the refusal explains
            // why its endpoint is unusable, and the endpoint stays zero.
            TrySampleExitEndpoint(first, out _, out endpointRefusal);
            Pair(entrance, exit);
            return true;
        }

        /// <summary>
        /// Returns the first counterpart with a walkable endpoint, trying exitScript first. first
        /// records the first structural candidate, walkable or not: exitScript when set, else the
        /// first cached match.
        /// </summary>
        private static bool TryFindExit(
            EntranceTeleport entrance,
            out EntranceTeleport exit,
            out Vector3 endpoint,
            out EntranceTeleport first)
        {
            exit = first = entrance.exitScript;
            if (exit != null && SampleExitEndpoint(exit, out endpoint, out _, out _))
            {
                return true;
            }

            for (int i = 0; i < CachedEntrances.Count; i++)
            {
                exit = CachedEntrances[i];
                // A counterpart must share the entrance id and lie on the other side of the
                // building boundary; the entrance itself and its current exitScript are skipped.
                if (exit == null
                    || ReferenceEquals(exit, entrance)
                    || ReferenceEquals(exit, entrance.exitScript)
                    || exit.entranceId != entrance.entranceId
                    || exit.isEntranceToBuilding == entrance.isEntranceToBuilding)
                {
                    continue;
                }

                if (first == null)
                {
                    first = exit;
                }
                if (SampleExitEndpoint(exit, out endpoint, out _, out _))
                {
                    return true;
                }
            }

            exit = null;
            endpoint = Vector3.zero;
            return false;
        }

        /// <summary>
        /// The entrance is always pointed at the exit, but the exit keeps any exitScript it already
        /// has, so an existing link on the far side is never overwritten.
        /// </summary>
        private static void Pair(EntranceTeleport entrance, EntranceTeleport exit)
        {
            entrance.exitScript = exit;
            if (exit.exitScript == null)
            {
                exit.exitScript = entrance;
            }
        }

        // The clear side of a doorway is its entrance point's forward, or the teleport's own
        // forward when it has no entrance point.
        internal static Vector3 ExitForward(EntranceTeleport exit)
        {
            return exit.entrancePoint != null ? exit.entrancePoint.forward : exit.transform.forward;
        }

        /// <summary>
        /// Returns true only when a walkable exit endpoint was found. A pair with an unwalkable
        /// endpoint returns false with the exit set and the sampling refusal; no pair at all
        /// returns false with the state of the entrance.
        /// </summary>
        internal static bool TryResolveExitEndpoint(
            EntranceTeleport entrance,
            out EntranceTeleport exit,
            out Vector3 endpoint,
            out string refusal)
        {
            if (entrance == null)
            {
                exit = null;
                endpoint = Vector3.zero;
                refusal = "entrance is null";
                return false;
            }

            if (!TryResolvePair(entrance, out exit, out endpoint, out refusal))
            {
                // This replaces the null refusal TryResolvePair leaves when it finds no
                // counterpart.
                refusal = $"entrance {entrance.entranceId} has no exitScript and no cached counterpart"
                          + $"; entrance={DescribeState(entrance)}";
                return false;
            }

            return refusal == null;
        }

        /// <summary>
        /// Projects ExitEndpointMetres along the exit's forward and snaps to the NavMesh within
        /// ExitEndpointSampleRadius. For a doorway at height 10, a hit at 11.1 passes the 1.25 m
        /// height check and one at 11.4 fails.
        /// </summary>
        private static bool SampleExitEndpoint(
            EntranceTeleport exit,
            out Vector3 endpoint,
            out NavMeshHit hit,
            out Vector3 desired)
        {
            Vector3 point = GetEntrancePoint(exit);
            desired = point + ExitForward(exit) * ExitEndpointMetres;
            bool walkable = NavMesh.SamplePosition(desired, out hit, ExitEndpointSampleRadius, -1)
                            && Mathf.Abs(hit.position.y - point.y) <= BlacksiteEntrancePolicy.HeightTolerance;
            // A failed sample gives a zero endpoint, while hit and desired are still returned for
            // the refusal message.
            endpoint = walkable ? hit.position : Vector3.zero;
            return walkable;
        }

        /// <summary>
        /// Like SampleExitEndpoint but explains a failure in text; refusal is null on success.
        /// </summary>
        private static bool TrySampleExitEndpoint(
            EntranceTeleport exit,
            out Vector3 endpoint,
            out string refusal)
        {
            refusal = null;
            if (SampleExitEndpoint(exit, out endpoint, out NavMeshHit hit, out Vector3 desired))
            {
                return true;
            }

            Vector3 point = GetEntrancePoint(exit);
            float height = Mathf.Abs(hit.position.y - point.y);
            // A hit that failed only the height check reports its height gap; with no hit at all,
            // the message names the desired point and the search radius.
            refusal = hit.hit
                ? $"exit endpoint sample {hit.position:F2} is {height:0.00} m off the doorway height at {point:F2}"
                  + $", limit {BlacksiteEntrancePolicy.HeightTolerance:0.00} m; exit={DescribeState(exit)}"
                : $"exit endpoint {desired:F2} has no NavMesh within {ExitEndpointSampleRadius:0.00} m"
                  + $"; exit={DescribeState(exit)}";
            return false;
        }

        /// <summary>
        /// Builds the diagnostic text placed in refusal messages, with the paired entrance's id or
        /// "none".
        /// </summary>
        internal static string DescribeState(EntranceTeleport teleport)
        {
            if (teleport == null)
            {
                return "null";
            }

            string entrancePoint = teleport.entrancePoint != null
                ? $"{teleport.entrancePoint.position:F2} active={teleport.entrancePoint.gameObject.activeInHierarchy}"
                : "null";
            return $"[id={teleport.entranceId}, toBuilding={teleport.isEntranceToBuilding}, "
                   + $"enabled={teleport.isActiveAndEnabled}, "
                   + $"objectActive={teleport.gameObject.activeInHierarchy}, transform={teleport.transform.position:F2}, "
                   + $"entrancePoint={entrancePoint}, "
                + $"pairedWith={(teleport.exitScript != null ? teleport.exitScript.entranceId.ToString() : "none")}]";
        }

        /// <summary>
        /// Prefers entrancePoint over the teleport's own transform; a null entrance gives the world
        /// origin.
        /// </summary>
        private static Vector3 GetEntrancePoint(EntranceTeleport entrance)
        {
            if (entrance == null)
            {
                return Vector3.zero;
            }

            return entrance.entrancePoint != null
                ? entrance.entrancePoint.position
                : entrance.transform.position;
        }

        /// <summary>
        /// Ignores height: (0, 5, 0) and (3, 0, 4) are 5 m apart.
        /// </summary>
        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Carried in the task's Context; Tick treats a task without one as not an entrance task.
        /// </summary>
        private sealed class EntranceContext
        {
            internal EntranceTeleport Entrance;
            internal string Reason;
        }
    }

    internal static class BlacksiteEntrancePolicy
    {
        internal const float UseRange = 2.0f;
        /// <summary>
        /// Shared vertical limit for Approach range, the approach fallback and exit endpoint
        /// sampling.
        /// </summary>
        internal const float HeightTolerance = 1.25f;
        internal const float RouteArrivalRange = 1.9f;
        internal const float ApproachSearchRadius = 3.0f;

        /// <summary>
        /// The alternate door wins only when it reaches the objective and the main one is unusable
        /// or does not; with mainUsable true, mainReachesObjective false and
        /// alternateReachesObjective true, it returns true.
        /// </summary>
        internal static bool PrefersObjectiveDoor(
            bool mainUsable,
            bool mainReachesObjective,
            bool alternateReachesObjective)
        {
            return alternateReachesObjective && (!mainUsable || !mainReachesObjective);
        }
    }
}
