/*
 * Connects Bundy's NavMeshAgent to the optional PathfindingLib smart pathfinding API entirely
 * through reflection, so the mod still loads when that library is absent. Types and members are
 * looked up once per process in EnsureResolved and cached in static fields; each bridge instance
 * owns one path task and two elevator ride coordinators. The caller invokes TrySetDestination
 * repeatedly with the same final target. Each call first lets an elevator ride continue or begin,
 * then polls the running task for the next link, and either activates the link, steers toward it,
 * waits for a result, or reports noSmartPath so the caller can fall back to plain navigation.
 * Dispose releases the task and resets both ride coordinators.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using DunGen;
using TelviVia.Bootstrap;
using TelviVia.Core;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace TelviVia.Escalations.Bundy.AI
{
    internal sealed class BundySmartPathingBridge : IDisposable
    {
        private const int FallbackInteriorLinkMask = 3; // internal teleports + elevators
        private const int FallbackBoundaryLinkMask = 12; // main entrance + fire exits
        /// <summary>
        /// An actor must be within this distance of a link before TryActivateSmartDestination will
        /// use it.
        /// </summary>
        private const float ActivateDistance = 1.35f;
        /// <summary>
        /// If the final target moves more than this far from the last requested one, the current
        /// solve is treated as stale.
        /// </summary>
        private const float RecreateTaskDistance = 4f;
        /// <summary>
        /// Minimum gap between non-forced task starts, read against Time.time.
        /// </summary>
        private const float MinTaskRestartInterval = 0.45f;
        private static bool _registrationFailureLogged;

        /// <summary>
        /// Resolution runs at most once per process, so a failed lookup leaves the bridge
        /// unavailable until restart.
        /// </summary>
        private static bool _resolved;
        private static bool _available;
        private static bool _loggedAvailable;
        private static bool _loggedUnavailable;
        /// <summary>
        /// The only instance-level setting read by GetRequestedLinkMask; it is overwritten at the
        /// start of every TrySetDestination call.
        /// </summary>
        private bool _allowBoundaryLinks = true;
        private static int _interiorLinkMask = FallbackInteriorLinkMask;
        private static int _boundaryLinkMask = FallbackBoundaryLinkMask;
        /// <summary>
        /// ConditionalWeakTable does not keep agents alive, so a destroyed agent's entry can be
        /// dropped with it; the marker is only a placeholder value.
        /// </summary>
        private static readonly ConditionalWeakTable<NavMeshAgent, object> _registeredSmartAgents = new();
        private static readonly object _smartAgentRegistrationMarker = new();
        private static Type _taskType;
        private static Type _flagsType;
        private static Type _destinationType;
        private static Type _destinationKindType;
        private static MethodInfo _registerSmartAgent;
        private static MethodInfo _getPathOrigin;
        private static MethodInfo _startPathTask;
        private static MethodInfo _isResultReady;
        private static MethodInfo _getResult;
        private static MethodInfo _disposeTask;
        private static PropertyInfo _destinationKind;
        private static PropertyInfo _destinationPosition;
        private static PropertyInfo _destinationEntranceTeleport;
        private static PropertyInfo _destinationElevatorFloor;
        private static PropertyInfo _destinationInternalTeleport;
        private static MethodInfo _destinationCanActivate;
        private static PropertyInfo _internalTeleportDestination;

        /// <summary>
        /// Instance of the resolved SmartPathTask type; it is created lazily and replaced on every
        /// forced restart.
        /// </summary>
        private object _task;
        private Vector3 _lastRequestedDestination;
        /// <summary>
        /// These three fields describe the last request actually started, and they are what
        /// finalChanged compares against.
        /// </summary>
        private bool _hasRequestedDestination;
        private int _lastRequestedLinkMask;
        private float _nextTaskStartAllowedAt;
        private readonly TelviVia.Facility.Elevators.SmartElevatorRideCoordinator _elevatorRide =
            new TelviVia.Facility.Elevators.SmartElevatorRideCoordinator();
        private readonly TelviVia.Facility.Elevators.AnimatedElevatorRideCoordinator _animatedElevatorRide =
            new TelviVia.Facility.Elevators.AnimatedElevatorRideCoordinator();

        internal bool ElevatorRideInProgress =>
            _elevatorRide.RideInProgress || _animatedElevatorRide.RideInProgress;

        /// <summary>
        /// Reading this property triggers the one-time reflection lookup.
        /// </summary>
        internal static bool IsAvailable
        {
            get
            {
                EnsureResolved();
                return _available;
            }
        }

        /// <summary>
        /// Each agent is registered at most once. It is marked only after the invoke succeeds, so a
        /// failed registration is retried on later calls, but only the first failure is logged.
        /// </summary>
        internal static void TryRegisterSmartAgent(NavMeshAgent agent)
        {
            if (agent == null || _registeredSmartAgents.TryGetValue(agent, out _) || !IsAvailable)
                return;

            try
            {
                _registerSmartAgent?.Invoke(null, new object[] { agent });
                _registeredSmartAgents.Add(agent, _smartAgentRegistrationMarker);
            }
            catch (Exception ex)
            {
                if (_registrationFailureLogged)
                    return;
                _registrationFailureLogged = true;
                LogDebug("Smart path agent registration skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true when a destination was issued or a link was used, with issuedDestination
        /// set. It returns false with requestPending while a solve is still running, and false with
        /// noSmartPath when the caller should navigate normally. useVanillaPath holds IsAvailable.
        /// </summary>
        internal bool TrySetDestination(
            BundyAIBase bundy,
            NavMeshAgent agent,
            Vector3 finalDestination,
            bool allowBoundaryLinks,
            out Vector3 issuedDestination,
            out bool requestPending,
            out bool noSmartPath)
        {
            issuedDestination = Vector3.zero;
            requestPending = false;
            noSmartPath = false;
            _allowBoundaryLinks = allowBoundaryLinks;
            bool useVanillaPath = IsAvailable;
            // Native PathfindingLib is still required for map links; if it is unavailable, the animated
            // elevator coordinator may still use vanilla NavMesh targets for the host-side doors.
            bool useAnimatedElevators =
                TelviVia.Facility.Elevators.AnimatedElevatorRideCoordinator.HasAvailableElevator(LogInfo);

            // Without PathfindingLib and without an animated elevator there is nothing this bridge
            // can do, so control returns to ordinary navigation.
            if (bundy == null || agent == null || !agent.enabled || !agent.isOnNavMesh ||
                (!useVanillaPath && !useAnimatedElevators))
            {
                noSmartPath = true;
                return false;
            }

            try
            {
                // An animated elevator ride already underway takes priority over everything else.
                // When the ride moved on and PathfindingLib is present, the solve is restarted so
                // it starts from the new position.
                if (_animatedElevatorRide.TryContinueRide(
                        bundy,
                        agent,
                        finalDestination,
                        bundy.IssueRawAgentDestination,
                        bundy.PauseForSmartInteraction,
                        LogInfo,
                        out issuedDestination,
                        out bool continuedAnimated))
                {
                    if (continuedAnimated && useVanillaPath)
                        StartPathTask(agent, finalDestination, forceNew: true);
                    return true;
                }

                if (_animatedElevatorRide.TryHandleDestination(
                        bundy,
                        agent,
                        finalDestination,
                        bundy.IssueRawAgentDestination,
                        bundy.PauseForSmartInteraction,
                        LogInfo,
                        out issuedDestination,
                        out bool startedAnimated))
                {
                    if (startedAnimated && useVanillaPath)
                        StartPathTask(agent, finalDestination, forceNew: true);
                    return true;
                }
                // Past this point every step needs PathfindingLib.
                if (!useVanillaPath)
                {
                    noSmartPath = true;
                    return false;
                }

                if (_elevatorRide.TryContinueRide(
                        bundy,
                        agent,
                        bundy.IssueRawAgentDestination,
                        bundy.PauseForSmartInteraction,
                        LogInfo,
                        out issuedDestination,
                        out bool continued))
                {
                    if (continued) StartPathTask(agent, finalDestination, forceNew: true);
                    return true;
                }

                // This must be computed before any start, because StartPathTask overwrites the
                // stored request. Example: last request (0,0,0) with mask 15 and new final (5,0,0)
                // gives distance 5, which is more than 4, so the solve is stale; toggling
                // allowBoundaryLinks also changes the mask.
                bool finalChanged = _hasRequestedDestination &&
                                   (GetRequestedLinkMask() != _lastRequestedLinkMask ||
                                    Vector3.Distance(_lastRequestedDestination, finalDestination) > RecreateTaskDistance);
                EnsureTask();
                if (_task == null)
                {
                    noSmartPath = true;
                    return false;
                }

                // The first request only starts a solve; a result is polled on a later call.
                if (!_hasRequestedDestination)
                {
                    StartPathTask(agent, finalDestination);
                    requestPending = true;
                    return false;
                }
                if (finalChanged)
                {
                    // The old solve no longer corresponds to the behavior goal. Preserve its already-issued
                    // command, but do not let the current frame act on a result for a different final target.
                    if (IsCurrentResultReady() || Time.time >= _nextTaskStartAllowedAt)
                        StartPathTask(agent, finalDestination, forceNew: true);
                    requestPending = true;
                    return false;
                }

                // Result slot 0 is polled, the same slot that IsCurrentResultReady checks.
                if ((bool)_isResultReady.Invoke(_task, new object[] { 0 }))
                {
                    object nextRaw = UnwrapNullable(_getResult.Invoke(_task, new object[] { 0 }));
                    // A null result means the solve found no next link. The caller falls back to
                    // ordinary navigation, and a new solve is started only if the restart throttle
                    // allows it.
                    if (nextRaw == null)
                    {
                        noSmartPath = true;
                        StartPathTask(agent, finalDestination);
                        return false;
                    }

                    // Kind codes as used throughout: 0 navmesh link, 1 internal teleport, 2
                    // entrance, 3 elevator.
                    int kind = Convert.ToInt32(_destinationKind.GetValue(nextRaw));
                    Vector3 nextPosition = (Vector3)_destinationPosition.GetValue(nextRaw);

                    // An entrance link is refused when the caller asked to stay on the same side,
                    // and the solve is restarted at once with the interior-only mask.
                    if (kind == 2 && !allowBoundaryLinks)
                    {
                        LogInfo("Smart path refused an entrance link at " + FormatVector(nextPosition) +
                                " for same-side final=" + FormatVector(finalDestination) +
                                "; falling back to ordinary navigation.");
                        noSmartPath = true;
                        StartPathTask(agent, finalDestination, forceNew: true);
                        return false;
                    }

                    // Elevators go through the ride coordinator. If it declines, control falls
                    // through, and because TryActivateSmartDestination returns false for kind 3,
                    // the actor is then steered toward the elevator's position.
                    if (kind == 3)
                    {
                        if (_elevatorRide.TryHandleElevatorDestination(
                                bundy,
                                agent,
                                _destinationElevatorFloor.GetValue(nextRaw),
                                nextPosition,
                                ActivateDistance,
                                CanActivateSmartDestination(nextRaw, bundy.transform.position),
                                bundy.IssueRawAgentDestination,
                                bundy.PauseForSmartInteraction,
                                LogInfo,
                                out issuedDestination,
                                out bool started))
                        {
                            if (started) StartPathTask(agent, finalDestination, forceNew: true);
                            return true;
                        }
                    }

                    // After a link is used the solve is forced to restart, so the next result is
                    // computed from the agent's origin after the link.
                    if (TryActivateSmartDestination(bundy, nextRaw, kind, nextPosition))
                    {
                        issuedDestination = nextPosition;
                        StartPathTask(agent, finalDestination, forceNew: true);
                        return true;
                    }
                    else if (kind == 0)
                    {
                        // Upstream treats navmesh links as links, not a replacement for final navigation.
                        noSmartPath = true;
                        StartPathTask(agent, finalDestination);
                        return false;
                    }

                    LogInfo("Smart path routing to " + DescribeSmartDestination(kind) +
                            " link at " + FormatVector(nextPosition) +
                            " for final=" + FormatVector(finalDestination) + ".");
                    // The link is out of reach or cannot be activated yet, so the agent walks
                    // toward it while a throttled re-solve keeps aiming at the final target.
                    bundy.IssueRawAgentDestination(nextPosition);
                    issuedDestination = nextPosition;
                    StartPathTask(agent, finalDestination);
                    return true;
                }

                requestPending = true;
            }
            catch (Exception ex)
            {
                noSmartPath = true;
                LogDebug("Smart path destination skipped: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Exceptions thrown by the task's own Dispose are swallowed, so the task reference and
        /// both coordinators are always cleared.
        /// </summary>
        public void Dispose()
        {
            if (_task != null)
            {
                try { _disposeTask?.Invoke(_task, Array.Empty<object>()); } catch { }
                _task = null;
            }
            _elevatorRide.Reset();
            _animatedElevatorRide.Reset();
        }

        private void EnsureTask()
        {
            if (_task != null) return;
            _task = Activator.CreateInstance(_taskType);
        }

        /// <summary>
        /// Exceptions count as not ready, so a failing task never blocks the finalChanged restart
        /// path.
        /// </summary>
        private bool IsCurrentResultReady()
        {
            if (_task == null) return false;
            try { return (bool)_isResultReady.Invoke(_task, new object[] { 0 }); }
            catch { return false; }
        }

        /// <summary>
        /// Non-forced starts within MinTaskRestartInterval of the last start are ignored; for
        /// example, after a start at t=10, a non-forced start before t=10.45 does nothing. A forced
        /// start goes through Dispose, which also resets both elevator coordinators before a new
        /// task is created.
        /// </summary>
        private void StartPathTask(NavMeshAgent agent, Vector3 finalDestination, bool forceNew = false)
        {
            if (!forceNew && Time.time < _nextTaskStartAllowedAt)
                return;

            if (forceNew)
            {
                Dispose();
                _task = Activator.CreateInstance(_taskType);
            }

            if (_task == null) _task = Activator.CreateInstance(_taskType);

            // PathfindingLib's GetPathOrigin is used when it resolved; otherwise, or if it throws,
            // the transform position is used.
            Vector3 pathOrigin = agent.transform.position;
            if (_getPathOrigin != null)
            {
                try { pathOrigin = (Vector3)_getPathOrigin.Invoke(null, new object[] { agent }); }
                catch { pathOrigin = agent.transform.position; }
            }

            int linkMask = GetRequestedLinkMask();
            // The combined integer mask is converted back into the library's flags enum, because
            // the reflected StartPathTask signature expects that type.
            object flags = Enum.ToObject(_flagsType, linkMask);
            _startPathTask.Invoke(_task, new object[] { agent, pathOrigin, finalDestination, flags });
            _lastRequestedDestination = finalDestination;
            _lastRequestedLinkMask = linkMask;
            _hasRequestedDestination = true;
            _nextTaskStartAllowedAt = Time.time + MinTaskRestartInterval;
        }

        /// <summary>
        /// With the fallback masks this gives 3 when boundaries are disallowed and 3 | 12 = 15 when
        /// they are allowed.
        /// </summary>
        private int GetRequestedLinkMask()
        {
            if (!_allowBoundaryLinks)
                return _interiorLinkMask;

            return _interiorLinkMask | _boundaryLinkMask;
        }

        /// <summary>
        /// Activation needs both the distance check and the library's own CanActivateDestination
        /// check; only kinds 1 and 2 can succeed here.
        /// </summary>
        private bool TryActivateSmartDestination(BundyAIBase bundy, object destination, int kind, Vector3 position)
        {
            if (Vector3.Distance(bundy.transform.position, position) > ActivateDistance)
                return false;
            if (!CanActivateSmartDestination(destination, bundy.transform.position))
                return false;

            switch (kind)
            {
                case 1:
                    LogInfo("Smart path activating " + DescribeSmartDestination(kind) +
                            " link at " + FormatVector(position) + ".");
                    object teleport = _destinationInternalTeleport.GetValue(destination);
                    // If the Destination property is missing, or its value is not a Transform,
                    // null is passed on and the actor method decides what to do with it.
                    Transform teleportDestination = _internalTeleportDestination?.GetValue(teleport) as Transform;
                    return bundy.TryUseSmartInternalTeleport(teleportDestination);
                case 2:
                    if (!_allowBoundaryLinks) return false;
                    LogInfo("Smart path activating " + DescribeSmartDestination(kind) +
                            " link at " + FormatVector(position) + ".");
                    EntranceTeleport teleporter = _destinationEntranceTeleport.GetValue(destination) as EntranceTeleport;
                    return bundy.TryUseSmartEntranceTeleport(teleporter, "smart path entrance");
                case 3:
                    return false;
            }

            return false;
        }

        /// <summary>
        /// With no resolved method, every destination is treated as activatable; an exception
        /// counts as not activatable.
        /// </summary>
        private static bool CanActivateSmartDestination(object destination, Vector3 actorPosition)
        {
            if (_destinationCanActivate == null) return true;
            try { return (bool)_destinationCanActivate.Invoke(destination, new object[] { actorPosition }); }
            catch { return false; }
        }

        /// <summary>
        /// Returns null for a null or empty nullable, the wrapped Value for a filled one, and any
        /// other object unchanged.
        /// </summary>
        private static object UnwrapNullable(object nullable)
        {
            if (nullable == null) return null;
            Type type = nullable.GetType();
            if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(Nullable<>))
                return nullable;
            PropertyInfo hasValue = type.GetProperty("HasValue");
            if (hasValue == null || !(bool)hasValue.GetValue(nullable)) return null;
            return type.GetProperty("Value")?.GetValue(nullable);
        }
        private static void EnsureResolved()
        {
            // The flag is set before the try block, so an exception still counts as the single
            // resolution attempt.
            if (_resolved) return;
            _resolved = true;

            try
            {
                Type coreType = FindType("PathfindingLib.API.SmartPathfinding.SmartPathfinding");
                Type extType = FindType("PathfindingLib.Utilities.AgentExtensions");
                _taskType = FindType("PathfindingLib.API.SmartPathfinding.SmartPathTask");
                _flagsType = FindType("PathfindingLib.API.SmartPathfinding.SmartPathfindingLinkFlags");
                _destinationType = FindType("PathfindingLib.API.SmartPathfinding.SmartPathDestination");
                _destinationKindType = FindType("PathfindingLib.API.SmartPathfinding.SmartDestinationType");

                // Missing core types are turned into an exception so the catch block logs the
                // unavailable message once.
                if (coreType == null || _taskType == null || _flagsType == null || _destinationType == null || _destinationKindType == null)
                    throw new InvalidOperationException("PathfindingLib smart path types are not loaded.");

                _registerSmartAgent = coreType.GetMethod(
                    "RegisterSmartAgent",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(NavMeshAgent) },
                    null);
                _getPathOrigin = extType?.GetMethod(
                    "GetPathOrigin",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(NavMeshAgent) },
                    null);

                _startPathTask = _taskType.GetMethod(
                    "StartPathTask",
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    new[] { typeof(NavMeshAgent), typeof(Vector3), typeof(Vector3), _flagsType },
                    null);
                _isResultReady = _taskType.GetMethod(
                    "IsResultReady",
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    new[] { typeof(int) },
                    null);
                _getResult = _taskType.GetMethod(
                    "GetResult",
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    new[] { typeof(int) },
                    null);
                _disposeTask = _taskType.GetMethod("Dispose", BindingFlags.Public | BindingFlags.Instance);

                _destinationKind = _destinationType.GetProperty("Type", BindingFlags.Public | BindingFlags.Instance);
                _destinationPosition = _destinationType.GetProperty("Position", BindingFlags.Public | BindingFlags.Instance);
                _destinationEntranceTeleport = _destinationType.GetProperty("EntranceTeleport", BindingFlags.Public | BindingFlags.Instance);
                _destinationElevatorFloor = _destinationType.GetProperty("ElevatorFloor", BindingFlags.Public | BindingFlags.Instance);
                _destinationInternalTeleport = _destinationType.GetProperty("InternalTeleport", BindingFlags.Public | BindingFlags.Instance);
                _destinationCanActivate = _destinationType.GetMethod(
                    "CanActivateDestination",
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    new[] { typeof(Vector3) },
                    null);
                Type internalTeleportType = FindType("PathfindingLib.API.SmartPathfinding.IInternalTeleport");
                _internalTeleportDestination = internalTeleportType?.GetProperty(
                    "Destination",
                    BindingFlags.Public | BindingFlags.Instance);

                // Masks are resolved before the availability check, so they are set even if later
                // members turn out to be missing.
                ResolveLinkMasks();

                // _getPathOrigin and _disposeTask are not required here; both are null-checked
                // where they are used.
                _available = _registerSmartAgent != null
                             && _startPathTask != null
                             && _isResultReady != null
                             && _getResult != null
                             && _destinationKind != null
                             && _destinationPosition != null
                             && _destinationEntranceTeleport != null
                             && _destinationElevatorFloor != null
                             && _destinationInternalTeleport != null
                             && _internalTeleportDestination != null
                             && _destinationCanActivate != null;
            }
            catch (Exception ex)
            {
                _available = false;
                if (!_loggedUnavailable)
                {
                    _loggedUnavailable = true;
                    LogInfo("PathfindingLib smart pathing unavailable; Bundy will use vanilla navigation. " + ex.Message);
                }
            }

            if (_available && !_loggedAvailable)
            {
                _loggedAvailable = true;
                LogInfo("PathfindingLib smart pathing bridge enabled for Bundy.");
            }
        }

        /// <summary>
        /// Masks are built from enum member names rather than fixed bits, and a group falls back
        /// only when none of its names is found. A log line appears only when the result differs
        /// from the fallback values.
        /// </summary>
        private static void ResolveLinkMasks()
        {
            _interiorLinkMask = FallbackInteriorLinkMask;
            _boundaryLinkMask = FallbackBoundaryLinkMask;
            if (_flagsType == null || !_flagsType.IsEnum)
                return;

            int interior = 0;
            int boundary = 0;
            string[] names = Enum.GetNames(_flagsType);
            Array values = Enum.GetValues(_flagsType);
            for (int i = 0; i < names.Length; i++)
            {
                int value = Convert.ToInt32(values.GetValue(i));
                switch (names[i])
                {
                    case "InternalTeleports":
                    case "Elevators":
                        interior |= value;
                        break;
                    case "MainEntrance":
                    case "FireExits":
                        boundary |= value;
                        break;
                }
            }

            if (interior != 0) _interiorLinkMask = interior;
            if (boundary != 0) _boundaryLinkMask = boundary;
            if (_interiorLinkMask != FallbackInteriorLinkMask || _boundaryLinkMask != FallbackBoundaryLinkMask)
                LogInfo($"Smart path link masks resolved: interior={_interiorLinkMask}, boundary={_boundaryLinkMask}.");
        }

        /// <summary>
        /// Type.GetType with a namespace-qualified name searches only the calling assembly and core
        /// library, so every loaded assembly is then scanned in order. Assemblies that throw while
        /// being searched are skipped.
        /// </summary>
        private static Type FindType(string fullName)
        {
            Type type = Type.GetType(fullName);
            if (type != null) return type;
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                try
                {
                    type = assemblies[i].GetType(fullName, false);
                    if (type != null) return type;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Codes with no name are shown as kind-N in log lines.
        /// </summary>
        private static string DescribeSmartDestination(int kind)
        {
            switch (kind)
            {
                case 1: return "internal-teleport";
                case 2: return "entrance";
                case 3: return "elevator";
                default: return $"kind-{kind}";
            }
        }

        private static string FormatVector(Vector3 value)
        {
            return "(" + value.x.ToString("F2") + ", " + value.y.ToString("F2") + ", " + value.z.ToString("F2") + ")";
        }
        /// <summary>
        /// Log may be null, in which case the message is dropped.
        /// </summary>
        private static void LogInfo(string message) => BundyPlugin.Log?.LogInfo("[Bundy] " + message);
        private static void LogDebug(string message) => BundyPlugin.Log?.LogDebug("[Bundy] " + message);
    }
}
