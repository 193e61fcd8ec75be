/*
 * Steers one squad member through doors, entrances, elevators and objective overrides on its way
 * to a goal. Each destination request asks the reachability graph for a route, either from the
 * member's own side or across to the other world, and turns a leg that needs handling into an
 * interaction task run by the door, entrance, elevator or objective helper. At most one task is
 * active at a time. It is stepped at most once per frame, and when it finishes its squad
 * reservation is released, the route memo is dropped and a new decision is requested. Static round
 * state is checked on construction and on each destination request; a new round resets the
 * helpers' shared caches.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.BlacksiteRetrieval;

internal sealed class BlacksiteInteractionCoordinator : IDisposable
{
    /// <summary>
    /// Shared by every coordinator: the round the helpers' static caches belong to, paired with
    /// _reservationRoundKey.
    /// </summary>
    private static RoundManager? _reservationRound;
    private readonly BlacksiteSoldierAI _soldier;
    private readonly NavMeshAgent _agent;
    private readonly BlacksiteDoorInteraction _doorInteraction;
    private readonly BlacksiteEntranceInteraction _entranceInteraction;
    private readonly BlacksiteElevatorInteraction _elevatorInteraction;
    private readonly BlacksiteObjectiveInteraction _objectiveInteraction;
    /// <summary>
    /// The one task being run. It may still be held after it reaches a terminal phase, so callers
    /// go through HasActiveTask rather than testing for null.
    /// </summary>
    private BlacksiteInteractionTask? _activeTask;
    private Vector3 _desiredDestination;
    private bool _hasDesiredDestination;
    /// <summary>
    /// The destination returned by the last real step, handed back again when a second step is
    /// asked for in the same frame.
    /// </summary>
    private Vector3 _lastIssuedDestination;
    private bool _disposed;
    /// <summary>
    /// The target and reason of the last failed elevator task when no mission is present, so the
    /// same failure is logged once rather than on each retry.
    /// </summary>
    private (object Target, string Reason) _survivorLinkFailure;

    // What the route comes to: the goal the memo was asked with, the body's spot
    // when it was taken, and whether the call was an outside one. Within half a
    // metre, same goal, same voice inside and outside, the route already held is
    // given again; any of the three moving asks for a new route.
    const float RouteMemoMetres = 0.5f;
    BlacksiteRouteVerdict _ownRoute, _acrossRoute;
    bool _routesAsked;
    // The across answer is asked apart from the route answer, only once per
    // route memo, and only where the member's own route does not reach the goal.
    bool _acrossAsked;
    bool _routesOutside;
    Vector3 _routesGoal;
    Vector3 _routesFrom;
    bool _legRefused;
    Vector3 _legRefusedAt;
    /// <summary>
    /// The frame in which the active task was last stepped; -1 means there is no memo, so the next
    /// call steps the task.
    /// </summary>
    int _lastInteractionTickFrame = -1;

    /// <summary>
    /// The round registry is checked before the helpers are built, so any cached state from an
    /// earlier round is already cleared when they start.
    /// </summary>
    internal BlacksiteInteractionCoordinator(BlacksiteSoldierAI soldier, NavMeshAgent agent)
    {
        _soldier = soldier;
        _agent = agent;
        EnsureRoundRegistry();
        _doorInteraction = new BlacksiteDoorInteraction(soldier, agent);
        _entranceInteraction = new BlacksiteEntranceInteraction(this, soldier, agent);
        _elevatorInteraction = new BlacksiteElevatorInteraction(this, soldier, agent);
        _objectiveInteraction = new BlacksiteObjectiveInteraction(this, soldier, agent);
    }

    internal bool HasDesiredDestination => _hasDesiredDestination;
    internal Vector3 DesiredDestination => _desiredDestination;

    /// <summary>
    /// True only when a live task has the same kind and the same target object; targets are
    /// compared as object references.
    /// </summary>
    internal bool IsRequesting(BlacksiteInteractionTask? task)
    {
        return HasActiveTask && task != null
            && _activeTask!.Kind == task.Kind && _activeTask.Target == task.Target;
    }

    internal bool HasActiveTask => _activeTask != null && !_activeTask.IsTerminal;
    internal BlacksiteInteractionKind ActiveKind => _activeTask?.Kind ?? BlacksiteInteractionKind.None;
    internal BlacksiteInteractionPhase ActivePhase => _activeTask?.Phase ?? BlacksiteInteractionPhase.None;
    internal string ActiveLabel => _activeTask?.Label ?? string.Empty;
    internal bool IsEntranceTraversalActive => HasActiveTask && ActiveKind == BlacksiteInteractionKind.Entrance;
    internal bool IsElevatorRideActive => HasActiveTask && ActiveKind == BlacksiteInteractionKind.Elevator;
    internal bool IsTraversalActive => IsEntranceTraversalActive || IsElevatorRideActive;

    // Lets the elevator interaction account for a link the member is waiting on.
    internal void TickMissedLink()
    {
        _elevatorInteraction.TickMissedLink();
    }

    /// <summary>
    /// Only an elevator task can be committed, and the elevator helper decides whether it is.
    /// </summary>
    internal bool IsCommittedTraversal => HasActiveTask
        && ActiveKind == BlacksiteInteractionKind.Elevator
        && _elevatorInteraction.IsCommitted(_activeTask);

    /// <summary>
    /// True while stopping would leave the member part-way through a crossing: a committed elevator
    /// ride, a world climb or ship-link crossing reported by the navigator, or an entrance task in
    /// its Perform or Confirm phase.
    /// </summary>
    internal bool TraversalForbidsStop
    {
        get
        {
            if (IsCommittedTraversal)
            {
                return true;
            }
            var navigator = _soldier?.Navigator;
            if (navigator != null && (navigator.IsWorldClimbing || navigator.IsCrossingShipLink))
            {
                return true;
            }
            return IsEntranceTraversalActive
                && ActivePhase is BlacksiteInteractionPhase.Perform or BlacksiteInteractionPhase.Confirm;
        }
    }

    /// <summary>
    /// The spawned network object id when there is one; otherwise the instance id read as an
    /// unsigned 32-bit value, or 0 without a soldier. Reservations and claims are keyed by this
    /// token.
    /// </summary>
    internal ulong OwnerToken => _soldier != null && _soldier.NetworkObject != null && _soldier.NetworkObject.IsSpawned
        ? _soldier.NetworkObject.NetworkObjectId
        : (uint)(_soldier != null ? _soldier.GetInstanceID() : 0);

    internal ulong SquadId => _soldier != null ? _soldier.SquadId : 0UL;

    /// <summary>
    /// Returns true when a task is running or a walk towards a leg was issued, and false when the
    /// goal needs nothing from this coordinator (reachable with no elevator leg, or no usable
    /// crossing) or the agent cannot move. A goal reached through an elevator car gets a mineshaft
    /// task at once; the shared destination is recorded even when false is returned.
    /// </summary>
    internal bool TryHandleDestination(Vector3 finalDestination, out Vector3 issuedDestination, string? issuer = null)
    {
        issuedDestination = Vector3.zero;
        if (_disposed || _soldier == null || _agent == null || !_agent.enabled || !_agent.isOnNavMesh)
        {
            return false;
        }

        EnsureRoundRegistry();
        _desiredDestination = finalDestination;
        _hasDesiredDestination = true;

        // An active task owns the agent, so a new goal only updates the desired destination and
        // the task keeps running.
        if (HasActiveTask)
        {
            return TickActiveTask(out issuedDestination);
        }

        Vector3 body = _soldier.transform.position;
        // One question to the reachability graph. A reachable goal only needs an
        // interaction when its next leg is an elevator car.
        AskRoutes(finalDestination, body);
        BlacksiteRouteVerdict route = _ownRoute;
        if (route.Reachable)
        {
            return route.Next.Kind == BlacksiteRouteLegKind.ElevatorCar
                && _elevatorInteraction.TryCreateNativeMineshaftTask(finalDestination, out _activeTask)
                && TickActiveTask(out issuedDestination);
        }

        // The across answer, asked once for the goal as given, from the other
        // side of the member's current world. It is taken only where it has a
        // leg and is better than the member's own route.
        BlacksiteRouteVerdict across;
        if (!_acrossAsked)
        {
            // The last argument flips the outside flag, so the route is worked out as if the
            // member stood in the other world.
            _acrossRoute = BlacksiteReachability.Route(BlacksiteTraveller.Soldier(_soldier), body, finalDestination,
                null, !_soldier.isOutside);
            _acrossAsked = true;
        }
        across = _acrossRoute;
        // Refused when the across answer has no leg, is not better than the own route, or when
        // neither route is usable: the own route was not planned and the across one does not
        // reach.
        if (!across.Next.Exists || !BlacksiteRouteVerdict.Better(across, route)
            || (!route.Planned && !across.Reachable))
        {
            return false;
        }

        // The entrance interaction has to admit the crossing into the other world.
        if (!_entranceInteraction.AdmitsWorld(!_soldier.isOutside))
        {
            return false;
        }

        BlacksiteRouteTransition leg = across.Next;
        // && binds before ||, so a door leg always walks first, while an entrance leg walks first
        // only when transport is lost or the body is not yet at its entry.
        if (leg.Kind == BlacksiteRouteLegKind.OperableDoor
            || leg.Kind == BlacksiteRouteLegKind.Entrance
                && (_soldier.HasLostTransport || !AtEntry(leg, body)))
        {
            // Walk towards the leg first: a door's exit or an entrance's entry.
            Vector3 claim = leg.Kind == BlacksiteRouteLegKind.OperableDoor
                ? new Vector3(leg.ExitX, leg.ExitY, leg.ExitZ)
                : new Vector3(leg.EntryX, leg.EntryY, leg.EntryZ);
            // A squad claim can move the point within the navigator's allowance for it; a refused
            // claim gives up on this request.
            if (!TryClaimDestination(claim, out issuedDestination, false, _soldier.Navigator.ClaimAllowance(claim)))
            {
                return false;
            }

            // The walk is given straight to the agent with no task, so TickLeg picks the leg up
            // once the body reaches its entry.
            _soldier.IssueRawAgentDestination(issuedDestination);
            return true;
        }

        // The body is at the entrance's entry, or the leg is an elevator, so a task is built and
        // stepped right away; the elevator leg carries the route's exit point.
        return (leg.Kind == BlacksiteRouteLegKind.Entrance
                ? _entranceInteraction.TryCreateEntranceTask((EntranceTeleport)leg.Handle!, finalDestination,
                                                             "route entrance", out _activeTask)
                : _elevatorInteraction.TryCreateNativeMineshaftLeg(
                    finalDestination, new Vector3(leg.ExitX, leg.ExitY, leg.ExitZ), out _activeTask))
            && TickActiveTask(out issuedDestination);
    }

    // The member's route, asking only when there is a new question: the goal
    // changed, the member's outside state changed, or it has come more than
    // half a metre from the spot the memo was taken at. A new answer also
    // clears the across answer and the refused-leg memo.
    void AskRoutes(Vector3 goal, Vector3 body)
    {
        // Distances are compared squared: with a 0.5 m memo the limit is 0.25, so a move of 0.4 m
        // (0.16) keeps the old answer and a move of 0.6 m (0.36) asks again.
        if (_routesAsked && _routesGoal == goal && _routesOutside == _soldier.isOutside
            && (body - _routesFrom).sqrMagnitude < RouteMemoMetres * RouteMemoMetres)
        {
            return;
        }

        _ownRoute = BlacksiteReachability.Route(BlacksiteTraveller.Soldier(_soldier), body, goal);
        _routesAsked = true;
        _acrossAsked = false;
        _legRefused = false;
        _routesGoal = goal;
        _routesOutside = _soldier.isOutside;
        _routesFrom = body;
    }

    // Starts the next leg of the held route once the body stands at its entry.
    // A leg that could not be taken is not retried until the body has moved.
    // Returns true only when a non-door leg was taken.
    internal bool TickLeg(out Vector3 issued)
    {
        issued = default;
        // Without a held route or a desired destination there is no leg to start, and a running
        // task already owns the agent.
        if (_disposed || _soldier == null || _agent == null || HasActiveTask
            || !_hasDesiredDestination || !_routesAsked)
        {
            return false;
        }

        Vector3 body = _soldier.transform.position;
        if (_legRefused
            && (body - _legRefusedAt).sqrMagnitude < RouteMemoMetres * RouteMemoMetres)
        {
            return false;
        }

        if (!AtNextEntry(body))
        {
            return false;
        }

        BlacksiteRouteTransition leg = NextLeg;
        bool door = leg.Kind == BlacksiteRouteLegKind.OperableDoor;
        bool taken;
        if (door)
        {
            // A door leg is built here rather than through TryHandleDestination, which would only
            // walk towards a door again.
            taken = _doorInteraction.TryCreatePathTask(_desiredDestination, out _activeTask);
            if (taken)
            {
                TickActiveTask(out _);
            }
        }
        else
        {
            // TryHandleDestination can return true after only issuing a walk, so a leg counts as
            // taken only if a task now exists.
            taken = TryHandleDestination(_desiredDestination, out issued)
                    && HasActiveTask;
        }

        // Written on every attempt: a taken leg clears the refusal, and a refused one blocks
        // retries until the body has moved half a metre from this spot.
        _legRefused = !taken;
        _legRefusedAt = body;
        // A door task runs beside the caller's own movement, so it is not reported as taken; only
        // entrance and elevator legs hand the agent over.
        return taken && !door;
    }

    // The across answer's leg where the own route does not reach and the
    // across answer has been asked; the own route's leg otherwise.
    private BlacksiteRouteTransition NextLeg => !_ownRoute.Reachable && _acrossAsked
        ? _acrossRoute.Next
        : _ownRoute.Next;

    // The body stands within reach of the entry of the next leg.
    private bool AtNextEntry(Vector3 body)
    {
        BlacksiteRouteTransition next = NextLeg;
        return AtEntry(next, body);
    }

    // Within the leg's entry reach, measured horizontally, with the height
    // difference checked by the combat policy.
    private static bool AtEntry(in BlacksiteRouteTransition next, Vector3 body)
    {
        if (!next.Exists)
        {
            return false;
        }

        float dx = body.x - next.EntryX, dz = body.z - next.EntryZ;
        // For example, a body 3 m east and 4 m north of the entry passes a horizontal distance of
        // 5 m, with the height difference passed separately.
        return BlacksiteCombatPolicy.CanBeginEntrance(Mathf.Sqrt(dx * dx + dz * dz), body.y - next.EntryY);
    }

    // Releases the held door when the gate is not held or a task is already
    // running; otherwise starts a door path task towards the goal.
    internal void TickGateInReach(bool held, Vector3 goal)
    {
        if (_disposed || _soldier == null || _agent == null)
        {
            return;
        }

        // The hand on a gate is let go when the gate is no longer held or when another task owns
        // the agent.
        if (!held || HasActiveTask)
        {
            _doorInteraction.ReleaseHand();
            return;
        }

        if (_doorInteraction.TryCreatePathTask(goal, out _activeTask))
        {
            TickActiveTask(out _);
        }
    }

    /// <summary>
    /// Returns true whenever a pending objective resolves, with its destination, even if no
    /// override could begin yet; the caller walks there. While another task runs, true is returned
    /// only if that task is itself an override.
    /// </summary>
    internal bool TryGetMissionObjectiveDestination(BlacksiteRetrievalMissionController? mission, out Vector3 destination)
    {
        destination = Vector3.zero;
        if (_disposed || mission == null || mission.IsTerminal)
        {
            return false;
        }

        if (!_objectiveInteraction.TryResolvePendingObjective(mission, out object? target,
            out BlacksiteInteractionKind kind, out destination, out Vector3 operationPosition))
        {
            return false;
        }

        if (HasActiveTask)
        {
            return _activeTask!.Kind == BlacksiteInteractionKind.ContainerOverride
                || _activeTask.Kind == BlacksiteInteractionKind.CacheOverride;
        }
        // The override starts only once the body is close enough to the operation point, and only
        // then does the objective become the desired destination.
        if (BlacksiteObjectiveInteraction.CanBeginOverride(_soldier.transform.position, operationPosition)
            && _objectiveInteraction.TryCreateTask(mission, target, kind, destination, out _activeTask))
        {
            _desiredDestination = destination;
            _hasDesiredDestination = true;
        }
        return true;
    }

    internal void TickActiveInteraction()
    {
        if (_disposed || !HasActiveTask)
        {
            return;
        }

        TickActiveTask(out _);
    }

    internal bool TryBeginEntrance(EntranceTeleport entrance, Vector3 finalDestination, string reason)
    {
        // A member that has lost its transport is kept from starting an entrance task through this
        // entry.
        if (_disposed || HasActiveTask || (_soldier != null && _soldier.HasLostTransport))
        {
            return false;
        }

        if (!_entranceInteraction.TryCreateEntranceTask(entrance, finalDestination, reason, out _activeTask))
        {
            return false;
        }

        _desiredDestination = finalDestination;
        _hasDesiredDestination = true;
        return true;
    }

    internal void Interrupt(string reason)
    {
        if (_activeTask != null)
        {
            // Override and elevator tasks have their own interrupt handling; door and entrance
            // tasks only lose their reservation.
            if (_activeTask.Kind == BlacksiteInteractionKind.ContainerOverride
                || _activeTask.Kind == BlacksiteInteractionKind.CacheOverride)
            {
                _objectiveInteraction.Interrupt(_activeTask, reason);
            }
            else if (_activeTask.Kind == BlacksiteInteractionKind.Elevator)
            {
                _elevatorInteraction.Interrupt(_activeTask, reason);
            }
            ReleaseReservation(_activeTask);

            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Blacksite] Soldier {_soldier.MemberIndex} interrupted " +
                $"{_activeTask.Kind} task '{_activeTask.Label}': {reason}.");
            if (BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.Log(
                    "Interaction",
                    $"member={_soldier.MemberIndex}, kind={_activeTask.Kind}, phase={_activeTask.Phase}, " +
                    $"target={_activeTask.Label}, result=interrupted, reason={reason}.");
            }
            _survivorLinkFailure = default;
            _activeTask = null;
            // The interrupted task's route no longer answers the next request, so the memo is
            // dropped and the next destination asks again.
            _routesAsked = false;
            // A new task started in this same frame has to be stepped, not
            // answered from the interrupted task's frame memo.
            _lastInteractionTickFrame = -1;
        }

        // Runs even when no task was held, so the agent's world-interaction navigation is always
        // put back.
        _soldier.RestoreWorldInteractionNavigation();
    }

    internal bool TryAcquireReservation(BlacksiteInteractionTask? task, out Vector3 queuePosition)
    {
        // Where no reservation is made, the queue position falls back to the task's approach
        // point, or the body's spot when there is no task.
        queuePosition = task?.ApproachPosition ?? _soldier.transform.position;
        if (task?.Target == null)
        {
            return false;
        }

        // Without a squad director there is nothing to reserve with, and false is returned.
        return _soldier.TryGetSquadDirector(out BlacksiteSquadDirector director)
               && director.TryAcquireInteraction(_soldier, task, OwnerToken, out queuePosition);
    }

    internal void RenewReservation(BlacksiteInteractionTask? task)
    {
        if (task?.Target == null)
        {
            return;
        }

        if (_soldier.TryGetSquadDirector(out BlacksiteSquadDirector director))
        {
            director.RenewInteraction(task, OwnerToken);
        }
    }

    internal void NoteEntranceCleared(BlacksiteInteractionTask? task)
    {
        if (task?.Target == null)
        {
            return;
        }

        // The milestone is noted for the soldier even when no squad director is found.
        _soldier.NoteTraversalMilestone("entrance:cleared");
        if (_soldier.TryGetSquadDirector(out BlacksiteSquadDirector director))
        {
            director.NoteEntranceCleared(_soldier, task, OwnerToken);
        }
    }

    internal void NoteWorldTransferred()
    {
        if (_disposed)
        {
            return;
        }

        // After a world transfer the old goal and route belong to the other world, so both are
        // dropped and the next request starts fresh.
        _hasDesiredDestination = false;
        _desiredDestination = Vector3.zero;
        _routesAsked = false;
    }

    internal void ReleaseReservation(BlacksiteInteractionTask? task)
    {
        if (task?.Target == null)
        {
            return;
        }

        if (_soldier.TryGetSquadDirector(out BlacksiteSquadDirector director))
        {
            director.ReleaseInteraction(task, OwnerToken);
        }
        // Navigation is restored after release whether or not a director was found.
        _soldier.RestoreWorldInteractionNavigation();
    }

    internal Vector3 ClaimDestination(Vector3 destination)
    {
        // While following a ground route the destination is used as given, with no squad claim.
        if (_soldier.Navigator.FollowingGroundRoute)
        {
            return destination;
        }

        return _soldier.TryGetSquadDirector(out BlacksiteSquadDirector director)
            ? director.ClaimDestination(_soldier, OwnerToken, destination)
            : destination;
    }

    /// <summary>
    /// True when no claim is needed: on a ground route or without a director, the destination is
    /// returned unchanged. Otherwise the director decides and may move the point; exact and
    /// acceptanceRadius are passed on to it.
    /// </summary>
    internal bool TryClaimDestination(Vector3 destination, out Vector3 claimed, bool exact = false,
        float acceptanceRadius = 1.3499999f)
    {
        claimed = destination;
        if (_soldier.Navigator.FollowingGroundRoute)
        {
            return true;
        }

        return !_soldier.TryGetSquadDirector(out BlacksiteSquadDirector director)
               || director.TryClaimDestination(_soldier, OwnerToken, destination, exact,
                                               acceptanceRadius, out claimed);
    }

    /// <summary>
    /// Safe to call more than once; only the first call interrupts the active task and marks the
    /// coordinator disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        Interrupt("coordinator disposed");
        _disposed = true;
        _survivorLinkFailure = default;
    }

    private bool TickActiveTask(out Vector3 issuedDestination)
    {
        // A second step in the same frame reports the first step's destination as still running
        // rather than advancing the task twice.
        if (_activeTask != null && _lastInteractionTickFrame == Time.frameCount)
        {
            issuedDestination = _lastIssuedDestination;
            return true;
        }

        _lastInteractionTickFrame = Time.frameCount;
        bool running = AdvanceActiveTask(out issuedDestination);
        _lastIssuedDestination = issuedDestination;
        if (_activeTask == null)
        {
            // When the task ended in this step the memo is cleared, so a new task started later in
            // the same frame is stepped at once.
            _lastInteractionTickFrame = -1;
        }
        return running;
    }

    /// <summary>
    /// Dispatches on task kind to the matching helper; an unknown kind counts as failed. Any result
    /// other than Running ends the task, and true is still returned with the body's spot as the
    /// destination, so the caller holds still while a new decision is made.
    /// </summary>
    private bool AdvanceActiveTask(out Vector3 issuedDestination)
    {
        issuedDestination = _soldier.transform.position;
        if (_activeTask == null)
        {
            return false;
        }

        BlacksiteInteractionTickResult result;
        switch (_activeTask.Kind)
        {
            case BlacksiteInteractionKind.Door:
                result = _doorInteraction.Tick(_activeTask, out issuedDestination);
                break;
            case BlacksiteInteractionKind.Entrance:
                result = _entranceInteraction.Tick(_activeTask, out issuedDestination);
                break;
            case BlacksiteInteractionKind.Elevator:
                result = _elevatorInteraction.Tick(_activeTask, out issuedDestination);
                break;
            case BlacksiteInteractionKind.ContainerOverride:
            case BlacksiteInteractionKind.CacheOverride:
                result = _objectiveInteraction.Tick(_activeTask, out issuedDestination);
                break;
            default:
                result = BlacksiteInteractionTickResult.Failed;
                break;
        }

        if (result == BlacksiteInteractionTickResult.Running)
        {
            return true;
        }

        BlacksiteInteractionTask finished = _activeTask;
        if (result == BlacksiteInteractionTickResult.Failed && finished.Kind == BlacksiteInteractionKind.Elevator)
        {
            // A failed elevator task is also interrupted through its helper before its reservation
            // is released.
            _elevatorInteraction.Interrupt(finished, finished.FailureReason ?? "elevator task failed");
        }
        ReleaseReservation(finished);
        _activeTask = null;
        // The route of the finished order is not what the next order asks for,
        // so it is asked again.
        _routesAsked = false;
        _soldier.RestoreWorldInteractionNavigation();

        // Consecutive failures of the same elevator link with the same reason are logged only the
        // first time.
        if (!RepeatsSurvivorLinkFailure(finished, result))
        {
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Blacksite] Soldier {_soldier.MemberIndex} interaction " +
                $"'{finished.Label}' finished with {result}" +
                $"{(finished.FailureReason != null ? ": " + finished.FailureReason : string.Empty)}.");
            if (BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.Log(
                    "Interaction",
                    $"member={_soldier.MemberIndex}, kind={finished.Kind}, phase={finished.Phase}, " +
                    $"target={finished.Label}, result={result}, reason={finished.FailureReason ?? "none"}.");
            }
        }

        issuedDestination = _soldier.transform.position;
        _soldier.RequestDecision(BlacksiteDecisionCause.Outcome);
        return true;
    }

    /// <summary>
    /// Tracks only failed elevator tasks with a target while the elevator helper reports no
    /// mission; any other ending clears the memo. For example, two failures of link A with reason R
    /// in a row return false, then true; a failure of link B then returns false again.
    /// </summary>
    private bool RepeatsSurvivorLinkFailure(BlacksiteInteractionTask finished, BlacksiteInteractionTickResult result)
    {
        if (finished.Kind != BlacksiteInteractionKind.Elevator
            || result != BlacksiteInteractionTickResult.Failed
            || finished.Target == null
            || !_elevatorInteraction.HasNoMission)
        {
            _survivorLinkFailure = default;
            return false;
        }

        bool repeated = _survivorLinkFailure.Target == finished.Target
            && _survivorLinkFailure.Reason == finished.FailureReason;
        _survivorLinkFailure = (finished.Target, finished.FailureReason);
        return repeated;
    }

    /// <summary>
    /// A change of either the RoundManager instance or the round key resets the entrance cache,
    /// elevator sessions and objective progress for every coordinator. The key starts at
    /// int.MinValue, so the first call normally resets.
    /// </summary>
    private static void EnsureRoundRegistry()
    {
        RoundManager? round = RoundManager.Instance;
        int roundKey = GetRoundKey();
        if (ReferenceEquals(round, _reservationRound) && roundKey == _reservationRoundKey)
        {
            return;
        }

        _reservationRound = round;
        _reservationRoundKey = roundKey;
        BlacksiteEntranceInteraction.ResetRoundCache();
        BlacksiteElevatorInteraction.ResetRoundSessions();
        BlacksiteObjectiveInteraction.ResetRoundProgress();
    }

    private static int GetRoundKey()
    {
        int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
        int scene = SceneManager.GetActiveScene().handle;
        int level = RoundManager.Instance?.currentLevel != null
            ? RoundManager.Instance.currentLevel.GetInstanceID()
            : 0;
        // Combines seed, scene handle and level with the multiplier 397, wrapping on overflow. For
        // example, seed 1, scene 2, level 3: 1*397 = 397, 397^2 = 399, 399*397 = 158403, 158403^3
        // = 158400.
        return unchecked((((seed * 397) ^ scene) * 397) ^ level);
    }

    private static int _reservationRoundKey = int.MinValue;
}

/// <summary>
/// One interaction's state, shared between the coordinator and the helper that runs it. The phase
/// starts at Reserved and ends at Complete or Failed; the position, timing and flag fields are set
/// by the helpers while it runs.
/// </summary>
internal sealed class BlacksiteInteractionTask
{
    internal BlacksiteInteractionKind Kind { get; }
    internal object? Target { get; }
    internal object? Context { get; set; }
    internal Vector3 ApproachPosition { get; set; }
    internal Vector3 AlignPosition { get; set; }
    internal Vector3 ConfirmPosition { get; set; }
    internal Vector3 FinalDestination { get; set; }
    internal BlacksiteInteractionPhase Phase { get; private set; }
    internal float CreatedAt { get; }
    internal float PhaseStartedAt { get; private set; }
    internal float Deadline { get; set; }
    internal float ProgressSeconds { get; set; }
    internal float RequiredSeconds { get; set; }
    internal bool GesturePlayed { get; set; }
    internal bool OperationIssued { get; set; }
    internal string? FailureReason { get; set; }
    internal string Label { get; }
    internal bool IsTerminal => Phase is BlacksiteInteractionPhase.Complete or BlacksiteInteractionPhase.Failed;

    internal BlacksiteInteractionTask(
        BlacksiteInteractionKind kind, object? target, Vector3 approachPosition, Vector3 finalDestination, string label)
    {
        Kind = kind;
        Target = target;
        ApproachPosition = approachPosition;
        // The align and confirm points start at the approach point until a helper sets them.
        AlignPosition = approachPosition;
        ConfirmPosition = approachPosition;
        FinalDestination = finalDestination;
        // A blank or whitespace label falls back to the kind's name, so log lines always name the
        // task.
        Label = string.IsNullOrWhiteSpace(label) ? kind.ToString() : label;
        CreatedAt = Time.time;
        PhaseStartedAt = Time.time;
        Phase = BlacksiteInteractionPhase.Reserved;
    }

    /// <summary>
    /// Moving to the phase already held keeps PhaseStartedAt, so repeating a transition does not
    /// restart a phase's timing.
    /// </summary>
    internal void TransitionTo(BlacksiteInteractionPhase phase)
    {
        if (Phase == phase)
        {
            return;
        }

        Phase = phase;
        PhaseStartedAt = Time.time;
    }
}
