/*
 * Drives one soldier's timed override of a blacksite objective on the server. The target is the
 * sealed shipping container the mission expects, and the secondary cargo cache only when that
 * container is missing or already open. TryResolvePendingObjective picks the target and a standing
 * point, TryCreateTask wraps them in an interaction task seeded from saved progress, and Tick is
 * then called repeatedly to move the task through reservation, approach, align, perform and
 * confirm. Progress lives in a static table keyed by target identity, so interrupted work survives
 * and can be resumed by any soldier's task. After a three-second hold, that saved progress decays
 * at half a second per second.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.ShadowRaid;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal sealed class BlacksiteObjectiveInteraction
    {
        /// <summary>
        /// Seconds of perform-phase work needed to open a shipping container, or an internal cache
        /// on the next line.
        /// </summary>
        internal const float ShippingContainerOverrideSeconds = 10f;
        internal const float InternalCacheOverrideSeconds = 6f;
        /// <summary>
        /// After an interruption, saved progress stays untouched for this many seconds and then
        /// loses this many seconds of progress per second (next line).
        /// </summary>
        private const float InterruptedProgressHoldSeconds = 3f;
        private const float InterruptedProgressDecayPerSecond = 0.5f;
        /// <summary>
        /// Horizontal gate between the soldier and the align anchor; height difference is ignored.
        /// </summary>
        internal const float OverrideUseRange = 1.7f;
        internal const float OverrideStoppingDistance = 0.3f;
        private const float AlignSeconds = 0.45f;
        private const float ConfirmSeconds = 2f;
        /// <summary>
        /// Throttles how often the approach destination is re-sent to the agent while the soldier
        /// is walking in.
        /// </summary>
        private const float ApproachRefreshSeconds = 0.22f;
        /// <summary>
        /// Interval between repeated interaction gestures during the perform phase.
        /// </summary>
        private const float GestureRefreshSeconds = 1.8f;

        /// <summary>
        /// Shared per-target progress record. ActiveOwner 0 means no task currently holds the
        /// target, and InterruptedAt 0 means no hold or decay is running.
        /// </summary>
        private sealed class OverrideProgress
        {
            internal float ProgressSeconds;
            internal float LastUpdatedAt;
            internal float InterruptedAt;
            internal ulong ActiveOwner;
        }

        /// <summary>
        /// Per-task state stored in the task's Context. Container is set for container overrides
        /// and Cache for cache overrides; the other stays null. LastProgressTickAt is the time base
        /// for the next progress increment.
        /// </summary>
        private sealed class ObjectiveContext
        {
            internal BlacksiteRetrievalMissionController Mission;
            internal BreachContainerController Container;
            internal ShadowRaidCargoCrate Cache;
            internal OverrideProgress Progress;
            internal float LastProgressTickAt;
            internal float NextGestureAt;
        }

        /// <summary>
        /// Static, so every soldier's interaction shares one record per target. Keys come from
        /// RuntimeHelpers.GetHashCode, the identity hash, so any Equals or GetHashCode overrides on
        /// the targets play no part.
        /// </summary>
        private static readonly Dictionary<int, OverrideProgress> ProgressByTarget = new Dictionary<int, OverrideProgress>();

        private readonly BlacksiteInteractionCoordinator _coordinator;
        private readonly BlacksiteSoldierAI _soldier;
        private readonly NavMeshAgent _agent;
        /// <summary>
        /// Per-instance throttle time for re-issuing the approach destination.
        /// </summary>
        private float _nextApproachRefreshAt;
        private const float AnchorSampleRadius = 4f;

        internal BlacksiteObjectiveInteraction(
            BlacksiteInteractionCoordinator coordinator,
            BlacksiteSoldierAI soldier,
            NavMeshAgent agent)
        {
            _coordinator = coordinator;
            _soldier = soldier;
            _agent = agent;
        }

        /// <summary>
        /// Clears every saved override progress record and the refusal report gate; called between
        /// rounds so no progress or report state carries over.
        /// </summary>
        internal static void ResetRoundProgress()
        {
            ProgressByTarget.Clear();
            ResetApproachRefusalGate();
        }

        /// <summary>
        /// Yields a target only for a live ShadowRaid mission whose drive state is
        /// AtExpectedTarget. The container is tried first and wins whenever it exists and is still
        /// closed. The cache is checked only otherwise. A refused approach returns false with every
        /// out value zeroed rather than falling through to the other target.
        /// </summary>
        internal bool TryResolvePendingObjective(
            BlacksiteRetrievalMissionController mission,
            out object target,
            out BlacksiteInteractionKind kind,
            out Vector3 destination,
            out Vector3 alignAnchor)
        {
            target = null;
            kind = BlacksiteInteractionKind.None;
            destination = Vector3.zero;
            alignAnchor = Vector3.zero;
            if (mission == null || mission.IsTerminal
                || mission.Contract != MoonContractType.ShadowRaid
                || mission.DriveState != BlacksiteHardDriveState.AtExpectedTarget) return false;

            var container = BreachContainerController.FindByNetworkId(
                mission.ExpectedTargetNetworkId);
            if (container != null && !container.IsOpen)
            {
                // Without a lock anchor, the container's own position is used both for the
                // approach and as the align anchor.
                var anchor = container.LockAnchor != null
                    ? container.LockAnchor.position
                    : container.transform.position;
                if (!ResolveApproach(
                        mission,
                        anchor,
                        BlacksiteObjectiveApproach.SolidBounds(container.transform),
                        out destination,
                        out string refusal))
                {
                    // Refusals are logged through a change gate, so a soldier retrying the same
                    // refused target each tick does not flood the log.
                    ReportApproachRefusal(
                        BlacksiteInteractionKind.ContainerOverride,
                        container.gameObject.name,
                        anchor,
                        refusal);
                    destination = Vector3.zero;
                    return false;
                }
                target = container;
                kind = BlacksiteInteractionKind.ContainerOverride;
                alignAnchor = anchor;
                return true;
            }

            // A secondary id of 0, or an object not currently spawned, gives null, which ends the
            // search with false.
            var cache = ResolveCache(mission.SecondaryTargetNetworkId);
            if (cache != null && !cache.Opened)
            {
                var anchor = cache.InteractionPosition;
                if (!ResolveApproach(
                        mission,
                        anchor,
                        BlacksiteObjectiveApproach.SolidBounds(cache.transform),
                        out destination,
                        out string refusal))
                {
                    ReportApproachRefusal(
                        BlacksiteInteractionKind.CacheOverride,
                        cache.gameObject.name,
                        anchor,
                        refusal);
                    destination = Vector3.zero;
                    return false;
                }
                target = cache;
                kind = BlacksiteInteractionKind.CacheOverride;
                alignAnchor = anchor;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resolves a standing point for the objective approach, using the
        /// lock anchor as the visibility origin.
        /// </summary>
        /// <returns>True when a reachable standing point was issued; otherwise
        /// a refusal naming the cause.</returns>
        private bool ResolveApproach(
            BlacksiteRetrievalMissionController mission,
            Vector3 anchor,
            Bounds? bounds,
            out Vector3 destination,
            out string reason)
        {
            // With no soldier, the anchor itself stands in as the soldier position and no
            // transform is passed on.
            var soldierPosition = _soldier != null
                ? _soldier.transform.position : anchor;
            var soldierTransform = _soldier != null ? _soldier.transform : null;
            // A mask of -1 means every physics layer when no round instance is available.
            int collisionMask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : -1;
            // The room query is centred on the anchor at the height of the
            // nearest NavMesh surface.
            var roomCenter = anchor;
            if (NavMesh.SamplePosition(anchor, out var surface, AnchorSampleRadius, NavMesh.AllAreas))
                roomCenter = new Vector3(anchor.x, surface.position.y, anchor.z);
            // Attempt index, reachability origin and attempt history all come from the mission's
            // objectives tracker and are keyed by the drive's network id. Without a tracker, the
            // attempt index is 0, the soldier position is the origin and the history is null.
            var attemptIndex = mission != null && mission.Objectives != null
                ? mission.Objectives.ObjectiveAttemptIndex(mission.DriveNetworkId) : 0;
            var origin = mission != null && mission.Objectives != null
                ? mission.Objectives.ReachabilityOrigin(
                    roomCenter,
                    _soldier != null && _soldier.isOutside)
                : soldierPosition;
            var missionId = mission != null ? mission.DriveNetworkId : 0;
            var outcomes = mission != null && mission.Objectives != null
                ? mission.Objectives.ObjectiveAttemptHistory(missionId) : null;
            if (BlacksiteObjectiveApproach.TryResolve(
                    roomCenter, roomCenter, true,
                    anchor, bounds,
                    soldierPosition,
                    soldierTransform,
                    origin,
                    collisionMask,
                    attemptIndex,
                    missionId,
                    null, null,
                    outcomes,
                    out var resolved, out var refusal))
            {
                destination = resolved;
                reason = null;
                return true;
            }
            destination = Vector3.zero;
            // Gives a fallback text when the resolver refuses without naming a reason, so the log
            // line always has a cause.
            reason = string.IsNullOrEmpty(refusal)
                ? "no standing point around the lock" : refusal;
            return false;
        }

        /// <summary>
        /// Change-gated report of a refused objective approach: one line per
        /// change to the refusal reason.
        /// </summary>
        private void ReportApproachRefusal(
            BlacksiteInteractionKind kind,
            string targetName,
            Vector3 anchor,
            string reason)
        {
            // No report is made when diagnostics are off or there is no soldier.
            if (!BlacksiteDiagnostics.Enabled || _soldier == null) return;
            var member = _soldier.MemberIndex;
            // The gate key joins kind, target name and reason for this member, so a line is
            // written only when one of them changes; folded is the gate's count and is printed
            // with the line.
            if (!ApproachRefusalGate.ShouldReport(
                    member,
                    kind + "|" + targetName + "|" + reason,
                    out int folded))
                return;
            BlacksiteDiagnostics.Log("Interaction",
                $"member={member}, kind={kind}, phase=none, target={targetName}, " +
                $"result=refused, reason={reason}, anchor={BlacksiteDiagnosticFormat.V(anchor)}, " +
                $"folded={folded}.");
        }

        internal static void ResetApproachRefusalGate()
        {
            ApproachRefusalGate.Reset();
        }

        /// <summary>
        /// Compares horizontal distance only. For example, an operator at (1, 5, 1) and an anchor
        /// at (0, 0, 0) are 1.41 m apart, which is within the 1.7 m range, so the override may
        /// begin despite the 5 m height gap.
        /// </summary>
        internal static bool CanBeginOverride(Vector3 operatorPosition, Vector3 alignAnchor)
        {
            return HorizontalDistance(operatorPosition, alignAnchor) <= OverrideUseRange;
        }

        /// <summary>
        /// Builds the override task for a target returned by TryResolvePendingObjective. Saved
        /// progress for that target is decayed first and then copied into the task, so a resumed
        /// override starts from what is left. On success the mission is marked as overriding.
        /// </summary>
        internal bool TryCreateTask(
            BlacksiteRetrievalMissionController mission,
            object target,
            BlacksiteInteractionKind kind,
            Vector3 destination,
            out BlacksiteInteractionTask task)
        {
            task = null;
            if (mission == null || target == null
                || mission.Contract != MoonContractType.ShadowRaid
                || (kind != BlacksiteInteractionKind.ContainerOverride
                    && kind != BlacksiteInteractionKind.CacheOverride))
                return false;

            var container = target as BreachContainerController;
            var cache = target as ShadowRaidCargoCrate;
            // The target must be a container or a cache; anything else returns false before any
            // progress entry is created.
            if (container == null && cache == null) return false;

            float required = kind == BlacksiteInteractionKind.ContainerOverride
                ? ShippingContainerOverrideSeconds
                : InternalCacheOverrideSeconds;
            string label = kind == BlacksiteInteractionKind.ContainerOverride
                ? $"shipping-container override '{container.gameObject.name}'"
                : $"internal-cache override '{cache.gameObject.name}'";
            // The decay is applied before seeding, so the task sees progress already reduced for
            // any time past the hold since the last interruption.
            var progress = GetProgress(target);
            ApplyHeldProgressDecay(progress);
            // Approach and the second position argument both use the resolved standing point. The
            // deadline allows the required work time plus 20 s for walking and queuing; for a
            // container at time 100 that is 100 + 10 + 20 = 130.
            task = new BlacksiteInteractionTask(
                kind, target, destination, destination, label)
            {
                AlignPosition = kind == BlacksiteInteractionKind.ContainerOverride
                    ? (container.LockAnchor != null
                        ? container.LockAnchor.position
                        : container.transform.position)
                    : cache.InteractionPosition,
                ConfirmPosition = destination,
                RequiredSeconds = required,
                ProgressSeconds = Mathf.Clamp(progress.ProgressSeconds, 0f, required),
                Deadline = Time.time + required + 20f,
                Context = new ObjectiveContext
                {
                    Mission = mission,
                    Container = container,
                    Cache = cache,
                    Progress = progress,
                    LastProgressTickAt = Time.time,
                    NextGestureAt = 0f
                }
            };
            mission.MarkOverridingServer();
            return true;
        }

        /// <summary>
        /// Advances the task by one step and returns Running, Complete or Failed. issuedDestination
        /// reports where the agent was last sent, which is the approach point or the queue spot.
        /// </summary>
        internal BlacksiteInteractionTickResult Tick(
            BlacksiteInteractionTask task,
            out Vector3 issuedDestination)
        {
            issuedDestination = task?.ApproachPosition ?? _soldier.transform.position;
            // A task without an ObjectiveContext cannot be acted on and fails at once.
            if (!(task?.Context is ObjectiveContext context))
            {
                if (task != null)
                    task.FailureReason = "objective override task carries no objective context";
                return BlacksiteInteractionTickResult.Failed;
            }

            if (_soldier == null || _soldier.IsWorldInteractionInterrupted
                || context.Mission == null || context.Mission.IsTerminal
                || context.Mission.Contract != MoonContractType.ShadowRaid)
            {
                Interrupt(task, "operator invalid, interrupted, or mission ended");
                return BlacksiteInteractionTickResult.Failed;
            }
            // A target opened by any means completes the task at once, even before a reservation
            // is held.
            if (TargetAlreadyOpen(context))
                return CompleteOpenedBarrier(task, context);
            // Without the reservation the soldier waits at the queue spot. Progress is saved,
            // which starts its hold timer, only if this coordinator was the active owner, so a
            // queued soldier cannot reset someone else's running work.
            if (!_coordinator.TryAcquireReservation(
                    task,
                    out var queueDestination))
            {
                if (context.Progress.ActiveOwner == _coordinator.OwnerToken)
                    SaveInterruptedProgress(task, context);
                task.TransitionTo(BlacksiteInteractionPhase.Queued);
                issuedDestination = queueDestination;
                _soldier.IssueRawAgentDestination(queueDestination);
                return BlacksiteInteractionTickResult.Running;
            }
            // While reserved, ownership is stamped on the shared record. That keeps
            // ApplyHeldProgressDecay from decaying it during this soldier's work.
            _coordinator.RenewReservation(task);
            context.Progress.ActiveOwner = _coordinator.OwnerToken;

            // Entering from Reserved or Queued re-reads the shared record, which may have been
            // advanced or decayed meanwhile. Resetting LastProgressTickAt keeps the waiting time
            // from counting as work.
            if (task.Phase == BlacksiteInteractionPhase.Reserved
                || task.Phase == BlacksiteInteractionPhase.Queued)
            {
                ApplyHeldProgressDecay(context.Progress);
                task.ProgressSeconds = Mathf.Clamp(
                    context.Progress.ProgressSeconds,
                    0f,
                    task.RequiredSeconds);
                context.LastProgressTickAt = Time.time;
                task.TransitionTo(BlacksiteInteractionPhase.Approach);
            }
            switch (task.Phase)
            {
                case BlacksiteInteractionPhase.Approach:
                    _soldier.OverrideWorldInteractionStoppingDistance(OverrideStoppingDistance);
                    issuedDestination = task.ApproachPosition;
                    // Re-sends the destination at most once every 0.22 s rather than every tick.
                    if (Time.time >= _nextApproachRefreshAt)
                    {
                        _nextApproachRefreshAt = Time.time + ApproachRefreshSeconds;
                        _soldier.IssueRawAgentDestination(task.ApproachPosition);
                    }
                    // Out of range, the soldier keeps walking until the task deadline. At the
                    // deadline, progress is saved and the task fails with the remaining distance
                    // in the reason.
                    if (HorizontalDistance(_soldier.transform.position, task.AlignPosition) > OverrideUseRange)
                    {
                        if (Time.time >= task.Deadline)
                        {
                            SaveInterruptedProgress(task, context);
                            task.FailureReason =
                                $"approach deadline: still {HorizontalDistance(_soldier.transform.position, task.AlignPosition):0.00} m" +
                                $" from the lock, gate {OverrideUseRange:0.00} m, goal={task.ApproachPosition.ToString("0.00")}";
                            task.TransitionTo(
                                BlacksiteInteractionPhase.Failed);
                            return BlacksiteInteractionTickResult.Failed;
                        }
                        return BlacksiteInteractionTickResult.Running;
                    }
                    // In range, the soldier stops and turns toward the anchor before the align
                    // phase starts.
                    _soldier.StopForWorldInteraction(AlignSeconds);
                    _soldier.FaceWorldInteraction(task.AlignPosition);
                    task.TransitionTo(BlacksiteInteractionPhase.Align);
                    return BlacksiteInteractionTickResult.Running;

                case BlacksiteInteractionPhase.Align:
                    _soldier.StopForWorldInteraction(0.15f);
                    _soldier.FaceWorldInteraction(task.AlignPosition);
                    // The gesture plays only once per task during alignment.
                    if (!task.GesturePlayed)
                    {
                        task.GesturePlayed = true;
                        _soldier.PlayWorldInteractionGesture();
                    }
                    // Alignment lasts AlignSeconds measured from the start of the phase.
                    if (Time.time - task.PhaseStartedAt < AlignSeconds)
                        return BlacksiteInteractionTickResult.Running;
                    context.LastProgressTickAt = Time.time;
                    context.NextGestureAt = Time.time + GestureRefreshSeconds;
                    task.TransitionTo(BlacksiteInteractionPhase.Perform);
                    return BlacksiteInteractionTickResult.Running;

                case BlacksiteInteractionPhase.Perform:
                    _soldier.StopForWorldInteraction(0.2f);
                    _soldier.FaceWorldInteraction(task.AlignPosition);
                    // Each tick adds at most 0.5 s of work, so a frame hitch does not skip ahead.
                    // After a 2 s stall, for example, progress rises by 0.5 s, not 2 s.
                    float heldTime = Mathf.Clamp(
                        Time.time - context.LastProgressTickAt,
                        0f,
                        0.5f);
                    context.LastProgressTickAt = Time.time;
                    task.ProgressSeconds = Mathf.Min(
                        task.RequiredSeconds,
                        task.ProgressSeconds + heldTime);
                    // The shared record mirrors the task every tick and its interruption time is
                    // cleared, so another task or a later resume sees the current work.
                    context.Progress.ProgressSeconds = task.ProgressSeconds;
                    context.Progress.LastUpdatedAt = Time.time;
                    context.Progress.InterruptedAt = 0f;
                    if (Time.time >= context.NextGestureAt)
                    {
                        context.NextGestureAt = Time.time + GestureRefreshSeconds;
                        _soldier.PlayWorldInteractionGesture();
                    }
                    // The 0.001 s tolerance lets float accumulation that lands just short of the
                    // requirement still count as finished.
                    if (task.ProgressSeconds + 0.001f < task.RequiredSeconds)
                        return BlacksiteInteractionTickResult.Running;
                    // If the target refuses to open, the finished work is saved as interrupted
                    // progress rather than lost.
                    if (!CompleteOverride(context))
                    {
                        SaveInterruptedProgress(task, context);
                        task.FailureReason =
                            "override refused by the target after " +
                            $"{task.ProgressSeconds:0.0}/{task.RequiredSeconds:0.0}s of work";
                        task.TransitionTo(BlacksiteInteractionPhase.Failed);
                        return BlacksiteInteractionTickResult.Failed;
                    }
                    task.OperationIssued = true;
                    // After the open request, the target has ConfirmSeconds to report itself open
                    // before the task fails.
                    task.Deadline = Time.time + ConfirmSeconds;
                    task.TransitionTo(BlacksiteInteractionPhase.Confirm);
                    return BlacksiteInteractionTickResult.Running;

                case BlacksiteInteractionPhase.Confirm:
                    _soldier.StopForWorldInteraction(0.1f);
                    if (TargetAlreadyOpen(context))
                        return CompleteOpenedBarrier(task, context);
                    if (Time.time < task.Deadline)
                        return BlacksiteInteractionTickResult.Running;
                    SaveInterruptedProgress(task, context);
                    task.FailureReason =
                        $"target did not report open within the {ConfirmSeconds:0.0}s confirmation window";
                    task.TransitionTo(BlacksiteInteractionPhase.Failed);
                    return BlacksiteInteractionTickResult.Failed;

                // Any other phase, such as Complete or Failed, fails the task without touching
                // progress.
                default:
                    task.FailureReason = $"objective override reached phase {task.Phase}, which it cannot act on";
                    return BlacksiteInteractionTickResult.Failed;
            }
        }

        /// <summary>
        /// Marks the shared record as fully done and releases ownership. The mission moves to
        /// inspecting, and the milestone name depends on whether the target was a container.
        /// </summary>
        private BlacksiteInteractionTickResult CompleteOpenedBarrier(
            BlacksiteInteractionTask task,
            ObjectiveContext context)
        {
            context.Progress.ProgressSeconds = task.RequiredSeconds;
            context.Progress.ActiveOwner = 0UL;
            context.Mission.MarkInspectingServer();
            _soldier.NoteTraversalMilestone(context.Container != null
                ? "override:container"
                : "override:cache");
            task.TransitionTo(BlacksiteInteractionPhase.Complete);
            return BlacksiteInteractionTickResult.Complete;
        }

        /// <summary>
        /// Saves progress with the hold timer started and returns the mission to approaching the
        /// expected drive. A task without an objective context is ignored.
        /// </summary>
        internal void Interrupt(BlacksiteInteractionTask task, string reason)
        {
            if (!(task?.Context is ObjectiveContext context)) return;
            task.FailureReason = reason;
            SaveInterruptedProgress(task, context);
            context.Mission?.MarkApproachingExpectedDriveServer();
            ContractsBootstrap.Log?.LogInfo(
                "[MoonContracts.Blacksite] Objective override interrupted: " +
                $"target='{task.Label}', progress={task.ProgressSeconds:0.0}/{task.RequiredSeconds:0.0}s, " +
                $"hold={InterruptedProgressHoldSeconds:0.0}s, reason={reason}.");
        }

        /// <summary>
        /// Asks the container to open if there is one, and the cache otherwise; false if neither
        /// exists or the target refuses.
        /// </summary>
        private bool CompleteOverride(ObjectiveContext context)
        {
            if (context.Container != null)
                return context.Container.TryOpenFromBlacksiteOverrideServer(context.Mission);
            return context.Cache != null && context.Cache.TryOpenFromBlacksiteOverrideServer(context.Mission);
        }

        private static bool TargetAlreadyOpen(ObjectiveContext context)
        {
            if (context == null) return false;
            if (context.Container != null)
                return context.Container.IsOpen;
            return context.Cache != null && context.Cache.Opened;
        }

        /// <summary>
        /// Creates a zero-progress record for a target seen for the first time and keeps it until
        /// ResetRoundProgress.
        /// </summary>
        private static OverrideProgress GetProgress(object target)
        {
            int key = RuntimeHelpers.GetHashCode(target);
            if (!ProgressByTarget.TryGetValue(key, out var progress))
            {
                progress = new OverrideProgress
                {
                    LastUpdatedAt = Time.time
                };
                ProgressByTarget[key] = progress;
            }
            return progress;
        }

        /// <summary>
        /// Acts only on records that are unowned and interrupted. Decay starts after the hold, and
        /// InterruptedAt is then moved so the next call decays only newly elapsed time. Example: 8
        /// s of progress interrupted at 100, read at 107, gives 4 s past the hold, so 8 − 4 × 0.5 =
        /// 6 and InterruptedAt becomes 104. A read at 108 then takes only a further 0.5.
        /// </summary>
        private static void ApplyHeldProgressDecay(OverrideProgress progress)
        {
            if (progress == null || progress.ActiveOwner != 0UL
                || progress.InterruptedAt <= 0f) return;
            float interruptedFor = Mathf.Max(
                0f,
                Time.time - progress.InterruptedAt);
            float decayFor = Mathf.Max(
                0f,
                interruptedFor - InterruptedProgressHoldSeconds);
            if (decayFor <= 0f) return;
            progress.ProgressSeconds = Mathf.Max(
                0f,
                progress.ProgressSeconds - decayFor * InterruptedProgressDecayPerSecond);
            progress.InterruptedAt = Time.time - InterruptedProgressHoldSeconds;
            progress.LastUpdatedAt = Time.time;
        }

        /// <summary>
        /// Copies the task's clamped progress into the shared record, starts the hold timer and
        /// clears ownership, which makes the record open to decay and to other soldiers.
        /// </summary>
        private static void SaveInterruptedProgress(
            BlacksiteInteractionTask task,
            ObjectiveContext context)
        {
            if (task == null || context?.Progress == null) return;
            context.Progress.ProgressSeconds = Mathf.Clamp(
                task.ProgressSeconds,
                0f,
                task.RequiredSeconds);
            context.Progress.LastUpdatedAt = Time.time;
            context.Progress.InterruptedAt = Time.time;
            context.Progress.ActiveOwner = 0UL;
        }

        /// <summary>
        /// Id 0 is treated as no cache. A spawned object without a ShadowRaidCargoCrate component
        /// also gives null.
        /// </summary>
        private static ShadowRaidCargoCrate ResolveCache(ulong networkObjectId)
        {
            var manager = NetworkManager.Singleton;
            if (networkObjectId != 0UL
                && manager?.SpawnManager?.SpawnedObjects != null
                && manager.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out var networkObject)
                && networkObject != null)
                return networkObject.GetComponent<ShadowRaidCargoCrate>();
            return null;
        }

        /// <summary>
        /// Distance on the XZ plane only; the Y axis is dropped.
        /// </summary>
        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Static, so refusal reports are gated across all soldiers and cleared only by
        /// ResetApproachRefusalGate.
        /// </summary>
        private static readonly BlacksiteChangeGate ApproachRefusalGate = new BlacksiteChangeGate();
    }
}
