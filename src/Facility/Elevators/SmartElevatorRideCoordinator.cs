/*
 * Moves an enemy AI through an elevator ride in two stored stages: waiting at the call button for
 * the car, then riding to a destination floor. The elevator is reached only by reflection on the
 * floor object and on an interface found by name. TryHandleElevatorDestination starts a ride at an
 * elevator link. It either calls the car and stores WaitingForArrival, or boards (forcing the
 * actor in when near or stalled), calls the destination floor and stores Riding. TryContinueRide
 * advances the stored stage. When the target floor is current with doors open, it clears the state
 * through Reset and sets restartTask. Only one ride is tracked per instance.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using ZENRIRIXCore.Interop;

namespace TelviVia.Facility.Elevators;

internal sealed class SmartElevatorRideCoordinator
{
    /// <summary>
    /// A link within 0.45 units of the car's inside button is treated as the boarding end; any
    /// other link is treated as the call-button end.
    /// </summary>
    private const float InsideButtonMatchDistance = 0.45f;
    /// <summary>
    /// Used only for the withinEarlyRange flag in the call log.
    /// </summary>
    private const float ElevatorEarlyCallDistance = 18f;
    private const float ElevatorForceBoardDistance = 9f;
    /// <summary>
    /// Beyond this distance from the approach point, stall tracking is cleared and the actor never
    /// counts as stalled.
    /// </summary>
    private const float ElevatorStallForceDistance = 14f;
    private const float ElevatorStallSeconds = 1.25f;
    private const float ElevatorStallProgressEpsilon = 0.45f;
    /// <summary>
    /// Search radius for every NavMesh.SamplePosition probe in TryResolveElevatorApproachPoint.
    /// </summary>
    private const float ElevatorApproachSampleDistance = 7f;
    private const float ElevatorProgressLogIntervalSeconds = 1.5f;
    private const float ElevatorWaitPauseSeconds = 0.25f;
    private const float ElevatorCommandPauseSeconds = 0.45f;
    /// <summary>
    /// Full name used both for the TypeLookup search and for matching the elevator's interfaces.
    /// </summary>
    private const string ElevatorInterfaceTypeName = "PathfindingLib.API.SmartPathfinding.IElevator";
    private RideStage _stage = RideStage.None;
    /// <summary>
    /// The floor object whose arrival the current stage waits for: the call floor while waiting,
    /// the destination floor while riding.
    /// </summary>
    private object? _activeFloor;
    /// <summary>
    /// Elevator captured at stage start; TryContinueRide abandons the ride if the floor later
    /// reports a different object.
    /// </summary>
    private object? _activeElevator;
    /// <summary>
    /// The actor's position relative to the inside button, captured at boarding, so the ride
    /// destination follows the moving car.
    /// </summary>
    private Vector3 _rideOffset;
    private Vector3 _lastApproachDestination;
    /// <summary>
    /// Infinity means there is no stall baseline yet; the next stall check records one instead of
    /// judging progress.
    /// </summary>
    private float _lastApproachDistance = float.PositiveInfinity;
    private float _lastApproachProgressAt;
    private float _nextProgressLogAt;

    internal bool RideInProgress => _stage != RideStage.None;

    /// <summary>
    /// Returns false with nothing changed when no ride is stored. Otherwise it returns true if this
    /// tick was handled, and sets restartTask whenever the stored ride ends, whether on arrival or
    /// on failure.
    /// </summary>
    internal bool TryContinueRide(
        EnemyAI actor,
        NavMeshAgent? agent,
        Action<Vector3>? issueDestination,
        Action<float>? pause,
        Action<string>? log,
        out Vector3 issuedDestination,
        out bool restartTask)
    {
        issuedDestination = Vector3.zero;
        restartTask = false;

        if (_stage == RideStage.None)
        {
            return false;
        }

        // A lost actor or agent, or a failed reflection lookup, ends the ride rather than leaving
        // it stuck in a stage.
        if (actor == null || agent == null || _activeFloor == null || !TryGetElevatorInfo(_activeFloor, out var info, log))
        {
            Reset();
            restartTask = true;
            return false;
        }

        if (info.Elevator != _activeElevator)
        {
            Reset();
            restartTask = true;
            return false;
        }

        switch (_stage)
        {
            case RideStage.WaitingForArrival:
                // The approach point is recomputed every tick, so it tracks the actor's side of
                // the call button.
                issuedDestination = TryResolveElevatorApproachPoint(actor.transform.position, info.CallButton.position, out var waitingApproachPoint)
                    ? waitingApproachPoint
                    : info.CallButton.position;

                // Arrival means the doors are open and the car's CurrentFloor is the very floor
                // object stored at the call.
                if (IsFloorCurrentAndOpen(info, _activeFloor))
                {
                    log?.Invoke($"Elevator ride arrival: floor={FloorLabel(_activeFloor)}, callButton={FormatVector(issuedDestination)}, inside={FormatVector(info.InsideButton.position)}.");
                    ResetApproachTracking();
                    Reset();
                    restartTask = true;
                    return true;
                }

                // While the car is away, the destination is re-issued and the actor paused for
                // 0.25 s on each tick.
                issueDestination?.Invoke(issuedDestination);
                pause?.Invoke(ElevatorWaitPauseSeconds);
                LogProgress(log,
                    $"Elevator ride progress: waiting for car at {FloorLabel(_activeFloor)}, " +
                    $"doorsOpen={info.DoorsAreOpen}, current={FloorLabel(info.CurrentFloor)}, " +
                    $"target={FloorLabel(info.TargetFloor)}, actor={FormatVector(actor.transform.position)}.");
                return true;

            case RideStage.Riding:
                // The actor is pinned every tick. The destination is reported through the out
                // value only and is never passed to issueDestination in this stage.
                KeepActorOnElevator(actor, agent, info);
                // Example: an offset of (1,0,2) with the inside button at (0,10,0) gives (1,10,2).
                issuedDestination = info.InsideButton.position + _rideOffset;

                if (IsFloorCurrentAndOpen(info, _activeFloor))
                {
                    log?.Invoke($"Elevator ride exit: destinationFloor={FloorLabel(_activeFloor)}, inside={FormatVector(info.InsideButton.position)}, actor={FormatVector(actor.transform.position)}.");
                    Reset();
                    restartTask = true;
                    return true;
                }

                pause?.Invoke(ElevatorWaitPauseSeconds);
                LogProgress(log,
                    $"Elevator ride progress: riding toward {FloorLabel(_activeFloor)}, " +
                    $"doorsOpen={info.DoorsAreOpen}, current={FloorLabel(info.CurrentFloor)}, " +
                    $"target={FloorLabel(info.TargetFloor)}, actor={FormatVector(actor.transform.position)}, inside={FormatVector(info.InsideButton.position)}.");

                return true;

            default:
                Reset();
                restartTask = true;
                return false;
        }
    }

    /// <summary>
    /// Chooses the branch by which end of the link was reached. Returns false only on null inputs
    /// or a failed reflection lookup, and in those cases stores no state.
    /// </summary>
    internal bool TryHandleElevatorDestination(
        EnemyAI actor,
        NavMeshAgent? agent,
        object? elevatorFloor,
        Vector3 linkPosition,
        float activateDistance,
        bool canActivate,
        Action<Vector3>? issueDestination,
        Action<float>? pause,
        Action<string>? log,
        out Vector3 issuedDestination,
        out bool restartTask)
    {
        issuedDestination = Vector3.zero;
        restartTask = false;

        if (actor == null || agent == null || elevatorFloor == null)
        {
            return false;
        }

        if (!TryGetElevatorInfo(elevatorFloor, out var info, log))
        {
            return false;
        }

        // Example: a link 0.3 units from the inside button boards; at 0.6 units it goes to the
        // call-button branch.
        bool atInsideButton = Vector3.Distance(linkPosition, info.InsideButton.position) <= InsideButtonMatchDistance;
        if (atInsideButton)
        {
            issuedDestination = TryResolveElevatorApproachPoint(actor.transform.position, info.InsideButton.position, out var boardingApproachPoint)
                ? boardingApproachPoint
                : info.InsideButton.position;
            bool insideElevator = info.IsInsideElevator(actor.transform.position);
            // Boarding may be forced within 9 units of the approach point or the link, or whenever
            // canActivate is set.
            bool closeEnoughToForceBoard =
                Vector3.Distance(actor.transform.position, issuedDestination) <= ElevatorForceBoardDistance ||
                Vector3.Distance(actor.transform.position, linkPosition) <= ElevatorForceBoardDistance ||
                canActivate;
            // Evaluated on every call so the stall baseline keeps updating, even when the actor is
            // already inside.
            bool stalledEnough = IsElevatorApproachStalled(actor, agent, issuedDestination);

            if (!insideElevator)
            {
                issueDestination?.Invoke(issuedDestination);

                // With the doors closed, the actor keeps walking and is never forced in. The car
                // is not called from this branch.
                if (!info.DoorsAreOpen)
                {
                    LogProgress(log,
                        $"Elevator ride boarding approach: destinationFloor={FloorLabel(elevatorFloor)}, " +
                        $"doorsOpen={info.DoorsAreOpen}, current={FloorLabel(info.CurrentFloor)}, " +
                        $"target={FloorLabel(info.TargetFloor)}, approach={FormatVector(issuedDestination)}, actor={FormatVector(actor.transform.position)}.");
                    return true;
                }

                // Doors are open but the actor is neither close nor stalled, so it keeps
                // approaching normally.
                if (!closeEnoughToForceBoard && !stalledEnough)
                {
                    LogProgress(log,
                        $"Elevator ride boarding approach: destinationFloor={FloorLabel(elevatorFloor)}, approach={FormatVector(issuedDestination)}, " +
                        $"inside={FormatVector(info.InsideButton.position)}, actor={FormatVector(actor.transform.position)}, distance={Vector3.Distance(actor.transform.position, issuedDestination):F2}.");
                    return true;
                }

                log?.Invoke($"Elevator ride force boarding: destinationFloor={FloorLabel(elevatorFloor)}, reason={(stalledEnough ? "stalled" : "near-open-car")}, approach={FormatVector(issuedDestination)}, inside={FormatVector(info.InsideButton.position)}, actor={FormatVector(actor.transform.position)}.");
                // Teleports the actor to the inside button, so the offset captured below becomes
                // zero.
                ForceActorOntoElevator(actor, agent, info);
                insideElevator = true;
            }

            if (!insideElevator)
            {
                return true;
            }

            log?.Invoke($"Elevator ride boarding: destinationFloor={FloorLabel(elevatorFloor)}, inside={FormatVector(info.InsideButton.position)}, actor={FormatVector(actor.transform.position)}.");

            // Calls the car to the destination floor and switches to Riding. The offset captured
            // here keeps the actor's spot inside the car for later ticks.
            info.CallFloor(elevatorFloor);
            _stage = RideStage.Riding;
            _activeFloor = elevatorFloor;
            _activeElevator = info.Elevator;
            _rideOffset = actor.transform.position - info.InsideButton.position;
            ResetApproachTracking();
            _nextProgressLogAt = 0f;
            pause?.Invoke(ElevatorCommandPauseSeconds);
            issuedDestination = info.InsideButton.position + _rideOffset;
            return true;
        }

        // Call-button branch: the car is called to this floor on every pass, even before the actor
        // is near.
        issuedDestination = TryResolveElevatorApproachPoint(actor.transform.position, info.CallButton.position, out var callApproachPoint)
            ? callApproachPoint
            : info.CallButton.position;
        issueDestination?.Invoke(issuedDestination);
        info.CallFloor(elevatorFloor);

        var linkDistance = Vector3.Distance(actor.transform.position, linkPosition);
        // Only changes the log label. Example: linkDistance 12 with activateDistance 2 logs an
        // early call, and withinEarlyRange is true since 12 ≤ 18.
        var requestedEarlyCall = linkDistance > activateDistance || !canActivate;
        var withinEarlyRange = linkDistance <= ElevatorEarlyCallDistance;
        log?.Invoke((requestedEarlyCall ? "Elevator ride early call" : "Elevator ride call") +
            $": requestedFloor={FloorLabel(elevatorFloor)}, callButton={FormatVector(info.CallButton.position)}, approach={FormatVector(issuedDestination)}, " +
            $"actor={FormatVector(actor.transform.position)}, linkDistance={linkDistance:F2}, withinEarlyRange={withinEarlyRange}.");

        // The car is already here and open, so no stage is stored and no pause is issued.
        // restartTask lets the caller move on at once.
        if (IsFloorCurrentAndOpen(info, elevatorFloor))
        {
            log?.Invoke($"Elevator ride arrival: floor={FloorLabel(elevatorFloor)}, already open; inside={FormatVector(info.InsideButton.position)}.");
            ResetApproachTracking();
            restartTask = true;
            return true;
        }

        // Stores the wait state; TryContinueRide then re-checks arrival on later ticks.
        _stage = RideStage.WaitingForArrival;
        _activeFloor = elevatorFloor;
        _activeElevator = info.Elevator;
        _rideOffset = Vector3.zero;
        _nextProgressLogAt = 0f;
        pause?.Invoke(ElevatorCommandPauseSeconds);
        return true;
    }

    /// <summary>
    /// Returns to None and clears all ride and tracking state; _nextProgressLogAt at zero lets the
    /// next progress message log immediately.
    /// </summary>
    internal void Reset()
    {
        _stage = RideStage.None;
        _activeFloor = null;
        _activeElevator = null;
        _rideOffset = Vector3.zero;
        ResetApproachTracking();
        _nextProgressLogAt = 0f;
    }

    private static bool IsFloorCurrentAndOpen(ElevatorInfo info, object floor)
    {
        // Uses reference equality, so the floor must be the same instance the elevator reports,
        // not an equal copy.
        return info.DoorsAreOpen && ReferenceEquals(info.CurrentFloor, floor);
    }

    private static void KeepActorOnElevator(EnemyAI actor, NavMeshAgent agent, ElevatorInfo info)
    {
        actor.MoveWithMineshaftElevator();

        var destination = info.InsideButton.position;
        // The agent's path is cleared, it is stopped and warped to the actor's own position so
        // navigation cannot pull the actor out of the car. Agent exceptions are ignored.
        if (agent != null && agent.enabled)
        {
            try
            {
                if (agent.isOnNavMesh)
                {
                    agent.ResetPath();
                    agent.isStopped = true;
                    agent.Warp(actor.transform.position);
                }
            }
            catch
            {
            }
        }

        actor.serverPosition = actor.transform.position;
        // Example: at 3.5 units from the inside button, the actor is snapped onto the button
        // itself and its ride offset is dropped for that tick.
        if (Vector3.Distance(actor.transform.position, destination) > 3f)
        {
            actor.transform.position = destination;
            actor.serverPosition = destination;
        }
    }

    /// <summary>
    /// Tries the NavMesh around the anchor first. If that fails, it probes outward horizontally
    /// toward the actor at 1.5, 3, 5, 7 and 9 units. Example: actor at (10,0,0) and anchor at the
    /// origin probe (1.5,0,0) first. On total failure it returns false with the anchor itself.
    /// </summary>
    private static bool TryResolveElevatorApproachPoint(Vector3 actorPosition, Vector3 anchor, out Vector3 approach)
    {
        if (NavMesh.SamplePosition(anchor, out var anchorHit, ElevatorApproachSampleDistance, NavMesh.AllAreas))
        {
            approach = anchorHit.position;
            return true;
        }

        var direction = actorPosition - anchor;
        direction.y = 0f;
        // An actor directly above or below the anchor has no horizontal direction, so world
        // forward is used.
        if (direction.sqrMagnitude < 0.01f)
        {
            direction = Vector3.forward;
        }

        direction.Normalize();

        var distances = new[] { 1.5f, 3f, 5f, 7f, 9f };
        for (int i = 0; i < distances.Length; i++)
        {
            if (NavMesh.SamplePosition(anchor + (direction * distances[i]), out var hit, ElevatorApproachSampleDistance, NavMesh.AllAreas))
            {
                approach = hit.position;
                return true;
            }
        }

        approach = anchor;
        return false;
    }

    /// <summary>
    /// Stalled means within 14 units of the approach point and no gain of more than 0.45 units for
    /// 1.25 s. Example: baseline 6.0 at t=10 and still 5.7 at t=11.3 (not below 5.55) gives 1.3 ≥
    /// 1.25, so the actor is stalled.
    /// </summary>
    private bool IsElevatorApproachStalled(EnemyAI actor, NavMeshAgent agent, Vector3 approachDestination)
    {
        if (actor == null)
        {
            return false;
        }

        var distance = Vector3.Distance(actor.transform.position, approachDestination);
        if (distance > ElevatorStallForceDistance)
        {
            ResetApproachTracking();
            return false;
        }

        // A destination that moved more than 1.5 units, a missing baseline, or Time.time at zero
        // or below restarts the baseline and reports no stall.
        if (Vector3.Distance(_lastApproachDestination, approachDestination) > ElevatorProgressLogIntervalSeconds ||
            float.IsInfinity(_lastApproachDistance) ||
            Time.time <= 0f)
        {
            _lastApproachDestination = approachDestination;
            _lastApproachDistance = distance;
            _lastApproachProgressAt = Time.time;
            return false;
        }

        // Real progress moves the baseline and restarts the 1.25 s timer.
        if (distance + ElevatorStallProgressEpsilon < _lastApproachDistance)
        {
            _lastApproachDistance = distance;
            _lastApproachProgressAt = Time.time;
            return false;
        }

        return Time.time - _lastApproachProgressAt >= ElevatorStallSeconds && distance <= ElevatorStallForceDistance;
    }

    /// <summary>
    /// Places the actor on the inside button through both the agent warp and the transform. Agent
    /// exceptions are ignored, so the transform move still happens.
    /// </summary>
    private static void ForceActorOntoElevator(EnemyAI actor, NavMeshAgent agent, ElevatorInfo info)
    {
        if (actor == null)
        {
            return;
        }

        var destination = info.InsideButton.position;
        if (agent != null && agent.enabled)
        {
            try
            {
                if (agent.isOnNavMesh)
                {
                    agent.ResetPath();
                    agent.Warp(destination);
                }
            }
            catch
            {
            }
        }

        actor.transform.position = destination;
        actor.serverPosition = destination;
    }

    private void ResetApproachTracking()
    {
        _lastApproachDestination = Vector3.zero;
        _lastApproachDistance = float.PositiveInfinity;
        _lastApproachProgressAt = 0f;
    }

    /// <summary>
    /// Throttles messages to one per 1.5 s; messages inside the window are dropped, not queued.
    /// </summary>
    private void LogProgress(Action<string>? log, string message)
    {
        if (log == null || Time.time < _nextProgressLogAt)
        {
            return;
        }

        _nextProgressLogAt = Time.time + ElevatorProgressLogIntervalSeconds;
        log(message);
    }

    /// <summary>
    /// Reflection runs afresh on every call. The floor must expose public instance Elevator,
    /// CallButtonNavMeshNode as a Transform, and CallElevator(). The car's members are read through
    /// the resolved interface. The first missing member is logged and false returned.
    /// </summary>
    private static bool TryGetElevatorInfo(object elevatorFloor, out ElevatorInfo info, Action<string>? log = null)
    {
        info = default;
        if (elevatorFloor == null)
        {
            return LogElevatorInfoFailure(log, null, null, "ElevatorFloor value");
        }

        var floorType = elevatorFloor.GetType();
        var elevatorProperty = floorType.GetProperty("Elevator", BindingFlags.Instance | BindingFlags.Public);
        var callButtonProperty = floorType.GetProperty("CallButtonNavMeshNode", BindingFlags.Instance | BindingFlags.Public);
        var callMethod = floorType.GetMethod("CallElevator", BindingFlags.Instance | BindingFlags.Public);

        if (elevatorProperty == null)
        {
            return LogElevatorInfoFailure(log, floorType, null, "ElevatorFloor.Elevator");
        }

        if (callButtonProperty == null)
        {
            return LogElevatorInfoFailure(log, floorType, null, "ElevatorFloor.CallButtonNavMeshNode");
        }

        if (callMethod == null)
        {
            return LogElevatorInfoFailure(log, floorType, null, "ElevatorFloor.CallElevator()");
        }

        var elevator = elevatorProperty.GetValue(elevatorFloor);
        var callButton = callButtonProperty.GetValue(elevatorFloor) as Transform;

        if (elevator == null)
        {
            return LogElevatorInfoFailure(log, floorType, null, "ElevatorFloor.Elevator value");
        }

        var elevatorType = elevator.GetType();
        if (callButton == null)
        {
            return LogElevatorInfoFailure(log, floorType, elevatorType, "ElevatorFloor.CallButtonNavMeshNode value");
        }

        var interfaceType = ResolveElevatorInterfaceType(elevator);
        if (interfaceType == null)
        {
            return LogElevatorInfoFailure(log, floorType, elevatorType, ElevatorInterfaceTypeName);
        }

        var insideButtonProperty = interfaceType.GetProperty("InsideButtonNavMeshNode", BindingFlags.Instance | BindingFlags.Public);
        var doorsOpenProperty = interfaceType.GetProperty("DoorsAreOpen", BindingFlags.Instance | BindingFlags.Public);
        var currentFloorProperty = interfaceType.GetProperty("CurrentFloor", BindingFlags.Instance | BindingFlags.Public);
        var targetFloorProperty = interfaceType.GetProperty("TargetFloor", BindingFlags.Instance | BindingFlags.Public);
        var insideMethod = interfaceType.GetMethod(
            "IsInsideElevator",
            BindingFlags.Instance | BindingFlags.Public,
            binder: null,
            new[] { typeof(Vector3) },
            modifiers: null);

        if (insideButtonProperty == null)
        {
            return LogElevatorInfoFailure(log, floorType, elevatorType, "IElevator.InsideButtonNavMeshNode");
        }

        if (doorsOpenProperty == null)
        {
            return LogElevatorInfoFailure(log, floorType, elevatorType, "IElevator.DoorsAreOpen");
        }

        if (currentFloorProperty == null)
        {
            return LogElevatorInfoFailure(log, floorType, elevatorType, "IElevator.CurrentFloor");
        }

        if (targetFloorProperty == null)
        {
            return LogElevatorInfoFailure(log, floorType, elevatorType, "IElevator.TargetFloor");
        }

        if (insideMethod == null)
        {
            return LogElevatorInfoFailure(log, floorType, elevatorType, "IElevator.IsInsideElevator");
        }

        var insideButton = insideButtonProperty.GetValue(elevator) as Transform;
        if (insideButton == null)
        {
            return LogElevatorInfoFailure(log, floorType, elevatorType, "IElevator.InsideButtonNavMeshNode value");
        }

        info = new ElevatorInfo(
            elevator,
            elevatorFloor,
            callButton,
            insideButton,
            callMethod,
            insideMethod,
            doorsOpenProperty,
            currentFloorProperty,
            targetFloorProperty);
        return true;
    }

    /// <summary>
    /// Prefers the looked-up type when the elevator implements it. Otherwise it matches the
    /// elevator's interfaces by full name, which finds a same-named interface even when it is a
    /// different Type object. Falling through, it returns the looked-up type, which may be null.
    /// </summary>
    private static Type? ResolveElevatorInterfaceType(object? elevator)
    {
        var liveType = TypeLookup.Find(ElevatorInterfaceTypeName);
        if (liveType != null && (elevator == null || liveType.IsInstanceOfType(elevator)))
        {
            return liveType;
        }

        var elevatorType = elevator?.GetType();
        if (elevatorType == null)
        {
            return liveType;
        }

        foreach (var interfaceType in elevatorType.GetInterfaces())
        {
            if (interfaceType != null &&
                string.Equals(interfaceType.FullName, ElevatorInterfaceTypeName, StringComparison.Ordinal))
            {
                return interfaceType;
            }
        }

        return liveType;
    }

    /// <summary>
    /// Always returns false, so callers can return its result directly.
    /// </summary>
    private static bool LogElevatorInfoFailure(Action<string>? log, Type? floorType, Type? elevatorType, string missingMember)
    {
        log?.Invoke(
            "Elevator ride info unavailable: missing " + missingMember +
            "; floorType=" + (floorType?.FullName ?? "<null>") +
            ", elevatorType=" + (elevatorType?.FullName ?? "<null>") + ".");
        return false;
    }

    /// <summary>
    /// Uses the floor object's own ToString, with a placeholder for null.
    /// </summary>
    private static string FloorLabel(object? floor)
    {
        return floor?.ToString() ?? "<none>";
    }

    private static string FormatVector(Vector3 value)
    {
        return string.Format("({0:F2}, {1:F2}, {2:F2})", value.x, value.y, value.z);
    }

    /// <summary>
    /// Holds resolved objects and reflection handles. DoorsAreOpen, CurrentFloor and TargetFloor
    /// are read live from the elevator on every access.
    /// </summary>
    private readonly struct ElevatorInfo
    {
        internal readonly object Elevator;
        internal readonly object Floor;
        internal readonly Transform? CallButton;
        internal readonly Transform InsideButton;
        private readonly MethodInfo _callElevatorMethod;
        private readonly MethodInfo _isInsideMethod;
        private readonly PropertyInfo _doorsOpenProperty;
        private readonly PropertyInfo _currentFloorProperty;
        private readonly PropertyInfo _targetFloorProperty;

        internal ElevatorInfo(
            object elevator,
            object floor,
            Transform? callButton,
            Transform insideButton,
            MethodInfo callElevatorMethod,
            MethodInfo isInsideMethod,
            PropertyInfo doorsOpenProperty,
            PropertyInfo currentFloorProperty,
            PropertyInfo targetFloorProperty)
        {
            Elevator = elevator;
            Floor = floor;
            CallButton = callButton;
            InsideButton = insideButton;
            _callElevatorMethod = callElevatorMethod;
            _isInsideMethod = isInsideMethod;
            _doorsOpenProperty = doorsOpenProperty;
            _currentFloorProperty = currentFloorProperty;
            _targetFloorProperty = targetFloorProperty;
        }

        internal bool DoorsAreOpen => (bool)_doorsOpenProperty.GetValue(Elevator)!;
        internal object? CurrentFloor => _currentFloorProperty.GetValue(Elevator);
        internal object? TargetFloor => _targetFloorProperty?.GetValue(Elevator);

        /// <summary>
        /// Invokes CallElevator on the floor object, not on the elevator; a null argument falls
        /// back to the floor this info was built from.
        /// </summary>
        internal void CallFloor(object? floor)
        {
            _callElevatorMethod.Invoke(floor ?? Floor, Array.Empty<object>());
        }

        internal bool IsInsideElevator(Vector3 position)
        {
            return (bool)_isInsideMethod.Invoke(Elevator, new object[] { position })!;
        }
    }

    /// <summary>
    /// None means no ride is in progress; TryContinueRide's default branch treats any other value
    /// as invalid and resets.
    /// </summary>
    private enum RideStage
    {
        None,
        WaitingForArrival,
        Riding
    }
}
