/*
 * Lets a soldier AI get through doors and gates that block its current navigation path.
 * TryCreatePathTask asks SwitchGates to walk the path corners, and SwitchGates calls back TryRead
 * for each collider it meets; TryRead leaves the found gate in the _route fields, which the task
 * builders then read. A DoorLock or animated path gate becomes a one-tick task that unlocks and
 * opens it, while a control leaf becomes a staged task (Approach, Align, Perform, Confirm) that
 * claims the control and waits for the leaf to clear. The _gateInHand field stops the same gate
 * from being taken up twice until ReleaseHand runs, a different gate is found, or no gate is
 * found. The door list is shared by all instances and is rebuilt only when the round changes, and
 * the DoorLock open state is read through reflection that is resolved once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DunGen;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;
using TelviVia.Contracts.ContainmentBreach;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>
/// Each soldier gets its own instance, but the corner buffer, door cache and reflection members are
/// static and shared by every soldier.
/// </summary>
internal sealed class BlacksiteDoorInteraction : IRouteGateReader
{
    /// <summary>
    /// Scratch buffer for GetCornersNonAlloc, which fills at most MaxPathCorners entries, so
    /// corners past the 32nd are not searched.
    /// </summary>
    private static readonly Vector3[] PathCorners = new Vector3[MaxPathCorners];
    /// <summary>
    /// Can hold DoorLocks destroyed since the last rebuild, so readers skip null entries.
    /// </summary>
    private static readonly List<DoorLock> RoundDoors = new List<DoorLock>();

    /// <summary>
    /// Added on top of the stopping distance in TryCreatePathTask. For example, a stopping distance
    /// of 0.5 gives a reach of 0.5 + 0.2 + 0.79 ≈ 1.49 m.
    /// </summary>
    private const float PartialPathProbeExtension = 0.78999996f;

    private const int MaxPathCorners = 32;
        private readonly BlacksiteSoldierAI _soldier;
    private readonly NavMeshAgent _agent;
    /// <summary>
    /// Set before the lookup runs, so the reflection search happens at most once per process.
    /// </summary>
    private static bool _compatibilityResolved;
    private static bool _loggedMissingDoorState;
    private static FieldInfo _doorOpenedField;
    private static PropertyInfo _doorOpenedProperty;
    /// <summary>
    /// The gate last acted on, ended or hard-refused. TryCreatePathTask and TryCreateControlTask
    /// will not build a task for it while it stays here.
    /// </summary>
    private UnityEngine.Component _gateInHand;
    private static RoundManager _doorsRound;
    /// <summary>
    /// Starts as int.MinValue with a null round, so the first call rebuilds the cache unless both
    /// values already match.
    /// </summary>
    private static int _doorsRoundKey = int.MinValue;

    // A whole-leaf stand: far enough off the slab that the navigation surface, not the
    // leaf, decides where it may go.
    private const float DoorSideMetres = 1.25f;
    /// <summary>
    /// Search radius passed to NavMesh.SamplePosition. A door side with no navmesh within 0.75 m of
    /// its stand point makes the door unusable.
    /// </summary>
    private const float DoorSideSample = 0.75f;
    /// <summary>
    /// These three are written by TryRead during a route search and read right after it by the task
    /// builders.
    /// </summary>
    private DoorLock _routeDoor;
    private AnimatedObjectTrigger _routeAnimated;
    private SwitchGates.Gate _routeControl;
    /// <summary>
    /// Created lazily on the first control task and reused for every later refusal check.
    /// </summary>
    private NavMeshPath _standPath;
    /// <summary>
    /// Throttle for re-issuing the stand destination. It is reset to 0 for each new control task so
    /// the first Approach tick issues at once.
    /// </summary>
    private float _nextStandIssueAt;
    /// <summary>
    /// Tighter stopping distance used while walking to a control's stand, passed to
    /// OverrideWorldInteractionStoppingDistance.
    /// </summary>
    private const float StandStoppingDistance = 0.3f;

    // The last refusal per gate, so a repeated refusal is logged only once.
    private Animator _waitGate;
    private string _waitRefusal;
    /// <summary>
    /// Hard refusals (anything other than controlBusy or backoff) are remembered here apart from
    /// waiting refusals. ReleaseHand does not clear this pair.
    /// </summary>
    private Animator _refusedGate;
    private string _refusal;

    /// <summary>
    /// Has one of two shapes. A door or animated gate sets Door and AnimatedTrigger, while a
    /// control leaf sets Control and the leaf fields. Tick chooses the path by whether Control is
    /// null.
    /// </summary>
    private sealed class DoorContext
    {
        internal DoorLock Door;
        internal AnimatedObjectTrigger AnimatedTrigger;
        /// <summary>
        /// Set only after IssueOpen has unlocked the door and confirmed it no longer reads locked.
        /// </summary>
        internal bool Unlocked;
        /// <summary>
        /// Filled by IssueOpen when it returns false, and used by Tick as the task's failure
        /// reason.
        /// </summary>
        internal string Failure;

        // A control leaf's context; `Door` stays null here.
        internal SwitchGates.Binding Control;
        internal Collider Leaf;
        internal Animator LeafAnimator;
        internal Vector3 LeafAt;
        internal Vector3 ProbePoint;
        internal float ProbeRadius;
        internal SwitchGates.LeafObstacles Obstacles;
        /// <summary>
        /// Passed by ref into SwitchGates.Operate and shown in the operate log lines.
        /// </summary>
        internal int Calls;
    }

    /// <summary>
    /// Resolves the reflection members at construction, so the first DoorIsOpen call does not pay
    /// for the lookup.
    /// </summary>
    internal BlacksiteDoorInteraction(BlacksiteSoldierAI soldier, NavMeshAgent agent)
    {
        _soldier = soldier;
        _agent = agent;
        EnsureCompatibilityResolved();
    }

    // The door occupies the soldier's interaction hand; this must end with the interaction.
    internal void ReleaseHand()
    {
        // Clearing the hand lets the same gate be taken up again. Only the waiting-refusal memory
        // is cleared, so a repeated hard refusal on the same gate is still logged only once.
        _gateInHand = null;
        _waitGate = null;
        _waitRefusal = null;
    }

    /// <summary>
    /// The nearest door within the radius that is either locked with a usable trigger or
    /// stands shut, with a navigable point on each side of it.
    /// </summary>
    internal static bool TryGetOperableDoor(Vector3 frontier, float radius, out DoorLock door, out Vector3 near, out Vector3 far)
    {
        // When no door qualifies, both side points stay at the frontier. If a door is found but a
        // side fails to sample, door is still set but the method returns false.
        door = null;
        far = near = frontier;

        RoundManager round = RoundManager.Instance;
        int key = BlacksiteEntranceInteraction.GetRoundKey();
        // Rebuilds when either the RoundManager instance or the round key changes. A door spawned
        // later in the same round is not seen.
        if (!ReferenceEquals(round, _doorsRound) || key != _doorsRoundKey)
        {
            _doorsRound = round;
            _doorsRoundKey = key;
            RoundDoors.Clear();
            RoundDoors.AddRange(UnityEngine.Object.FindObjectsOfType<DoorLock>());
        }

        // Squared radius, so no square root is needed. With radius 6, best starts at 36; a door 5
        // m away (25) qualifies and lowers best to 25, so only closer doors can replace it.
        float best = radius * radius;
        for (int i = 0; i < RoundDoors.Count; i++)
        {
            DoorLock candidate = RoundDoors[i];
            if (candidate == null)
            {
                continue;
            }

            float distance = (candidate.transform.position - frontier).sqrMagnitude;
            // A locked door needs a doorTrigger, and an unlocked door must read as not open. When
            // the open state cannot be read, DoorIsOpen returns false, so every unlocked door
            // counts as shut.
            if (distance > best || !(candidate.isLocked ? CanUnlockDoor(candidate) : !DoorIsOpen(candidate)))
            {
                continue;
            }

            best = distance;
            door = candidate;
        }

        if (door == null)
        {
            return false;
        }

        Vector3 at = door.transform.position;
        // The bearing from the frontier to the door, flattened so the stand points stay level with
        // each other.
        Vector3 across = Vector3.ProjectOnPlane(at - frontier, Vector3.up);
        // 0.01 is a squared length, meaning the frontier is within 0.1 m of the door horizontally.
        if (across.sqrMagnitude < 0.01f)
        {
            // Point-blank: no bearing to the door, so its own facing stands in.
            across = Vector3.ProjectOnPlane(door.transform.forward, Vector3.up);
        }

        across.Normalize();
        // Near lies 1.25 m before the door on the frontier side and far lies 1.25 m past it. With
        // the door at (10,0,0) and the frontier at the origin, they are (8.75,y,0) and
        // (11.25,y,0). Both must land on the navmesh.
        return DoorSide(at - across * DoorSideMetres, frontier.y, out near) && DoorSide(at + across * DoorSideMetres, frontier.y, out far);
    }

    // Samples the navmesh at the frontier's height, so a slanted floor does not pull the
    // point onto a level the soldier never walked.
    private static bool DoorSide(Vector3 point, float height, out Vector3 side)
    {
        point.y = height;

        // On failure, hit.position is still copied out, so callers must check the returned bool
        // before using side.
        bool choosable = NavMesh.SamplePosition(point, out NavMeshHit hit, DoorSideSample, NavMesh.AllAreas);
        side = hit.position;
        return choosable;
    }

    // SetDestination walks the whole path, so the first unopened gate along it is the door the
    // soldier would otherwise walk into. A partial route is probed a little past its end, where
    // the gate the path stops at is what stands in the way.
    internal bool TryCreatePathTask(Vector3 goal, out BlacksiteInteractionTask task)
    {
        task = null;
        // Acts only on a finished path the agent is already following. Without a settled path
        // there are no corners to search.
        if (_soldier == null || _agent == null || !_agent.enabled || !_agent.isOnNavMesh || !_agent.hasPath || _agent.pathPending)
        {
            return false;
        }

        float reach = _agent.stoppingDistance + 0.2f + PartialPathProbeExtension;
        if (!TryFindGateOnRoute(reach, out DoorLock door, out AnimatedObjectTrigger animated))
        {
            // No gate on the route clears the hand, so a gate met again later gives a fresh task.
            _gateInHand = null;
            return false;
        }

        // TryRead filled _routeControl, which means a control leaf was found rather than a door or
        // animated gate.
        if (_routeControl.Leaf != null)
        {
            return TryCreateControlTask(goal, out task);
        }

        // When the route gives both a door and its animated trigger, the DoorLock is used as the
        // identity for the hand check.
        UnityEngine.Component gate = door ?? (UnityEngine.Component)animated;
        // Same gate as the one last acted on, most likely still animating open, so no second task
        // is made for it.
        if (ReferenceEquals(gate, _gateInHand))
        {
            return false;
        }

        _gateInHand = null;
        string label = door != null ? $"door '{door.gameObject.name}'" : $"path gate '{animated.gameObject.name}'";
        task = new BlacksiteInteractionTask(BlacksiteInteractionKind.Door, gate, _soldier.transform.position, goal, label)
        {
            Context = new DoorContext { Door = door, AnimatedTrigger = animated ?? ResolveAnimatedTrigger(door) }
        };
        return true;
    }

    /// <summary>
    /// A control leaf on the route: the soldier stands beside it, faces it, holds for the
    /// control's hold time, operates it, and is done once the leaf has cleared.
    /// </summary>
    private bool TryCreateControlTask(Vector3 goal, out BlacksiteInteractionTask task)
    {
        task = null;

        SwitchGates.Gate gate = _routeControl;
        // Used up here so a stale control from an earlier search is never read again.
        _routeControl = default;

        // The gate last ended or refused is not taken up again until the hand is released.
        if (ReferenceEquals(gate.Animator, _gateInHand))
        {
            return false;
        }

        _gateInHand = null;
        SwitchGates.Binding binding;
        Vector3 stand;
        // Returns null when the gate is accepted, and then fills binding and stand. Any other
        // value is a refusal reason string.
        string refusal = SwitchGates.Refusal(in gate, _soldier, _agent, _standPath ??= new NavMeshPath(), out binding, out stand);
        if (refusal != null)
        {
            // Waiting refusals are tracked apart and leave the gate open to a retry.
            bool repeated;
            // Waiting refusals do not set _gateInHand, so the next path check may try the same
            // gate again.
            if (refusal == "controlBusy" || refusal == "backoff")
            {
                repeated = ReferenceEquals(gate.Animator, _waitGate) && refusal == _waitRefusal;
                _waitGate = gate.Animator;
                _waitRefusal = refusal;
            }
            else
            {
                repeated = ReferenceEquals(gate.Animator, _refusedGate) && refusal == _refusal;
                _refusedGate = gate.Animator;
                _refusal = refusal;
                _gateInHand = gate.Animator; // not retried until the hand is released
            }

            // A refusal is logged only when the gate or the reason differs from the last one of
            // its kind.
            if (!repeated && BlacksiteDiagnostics.Enabled)
            {
                // gate.Lead can be null, in which case the log shows control=none.
                BlacksiteDiagnostics.Log("Door", DoorPrefix(gate.Leaf, gate.Leaf.transform.position, gate.Lead != null ? gate.Lead.Control : null) + ", action=approach, result=" + refusal);
            }

            return false;
        }

        InteractTrigger control = binding.Control;
        // The leaf's obstacles are captured now so Confirm can judge whether the leaf has cleared.
        SwitchGates.LeafObstacles obstacles = SwitchGates.ObstaclesOf(gate.Leaf, binding.Animator);
        task = new BlacksiteInteractionTask(BlacksiteInteractionKind.Door, control, stand, goal, $"gate control '{control.gameObject.name}'")
        {
            AlignPosition = control.transform.position,
            RequiredSeconds = SwitchGates.HoldSeconds(control),

            Context = new DoorContext
            {
                Control = binding, Leaf = gate.Leaf, LeafAnimator = binding.Animator, LeafAt = gate.Leaf.transform.position,
                ProbePoint = gate.ProbePoint, ProbeRadius = gate.ProbeRadius, Obstacles = obstacles
            }
        };
        // The 20-second Approach timeout in TickControl is measured from PhaseStartedAt.
        task.TransitionTo(BlacksiteInteractionPhase.Approach);
        // The claim is released in EndControl, which every ending branch of TickControl goes
        // through.
        SwitchGates.Claim(binding, _soldier, task);
        _nextStandIssueAt = 0f;

        // The gate that earned this task is accepted now: revisiting it is a fresh
        // verdict again, however soon after.
        _waitGate = null;
        _waitRefusal = null;
        _refusedGate = null;
        _refusal = null;

        if (BlacksiteDiagnostics.Enabled)
        {
            BlacksiteDiagnostics.Log("Door", DoorPrefix(gate.Leaf, gate.Leaf.transform.position, control)
                + $", stand={BlacksiteDiagnosticFormat.V(stand)}, action=approach, result=ok");
        }

        return true;
    }

    /// <summary>
    /// A door or animated gate is finished in a single tick. Control leaves go to TickControl.
    /// </summary>
    internal BlacksiteInteractionTickResult Tick(BlacksiteInteractionTask task, out Vector3 issuedDestination)
    {
        // Unless TickControl overrides it, the destination handed back is the soldier's own
        // position, meaning stand still.
        issuedDestination = _soldier != null ? _soldier.transform.position : Vector3.zero;
        // A missing or wrong context fails without changing the task phase.
        if (!(task?.Context is DoorContext context))
        {
            return BlacksiteInteractionTickResult.Failed;
        }

        if (context.Control != null)
        {
            return TickControl(task, context, out issuedDestination);
        }

        UnityEngine.Component gate = context.Door ?? (UnityEngine.Component)context.AnimatedTrigger;
        // Read before IssueOpen so the log shows whether this tick had to unlock the door.
        bool locked = context.Door != null && context.Door.isLocked;
        string result;
        if (_soldier == null || _soldier.IsWorldInteractionInterrupted)
        {
            result = "interrupted";
        }
        else
        {
            task.TransitionTo(BlacksiteInteractionPhase.Perform);
            // Taking the gate into the hand before opening keeps the next path check from making a
            // second task while the leaf is still moving.
            _gateInHand = gate;
            result = IssueOpen(context, task.Label) ? "ok" : context.Failure;
            if (BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.Log("Door", $"member={_soldier.MemberIndex}, door={gate.name}, at={BlacksiteDiagnosticFormat.V(gate.transform.position)}"
                    + $", locked={locked}, action={(locked ? "unlock" : "open")}, result={result}");
            }
        }

        // Covers an interruption and every IssueOpen failure reason.
        if (result != "ok")
        {
            task.FailureReason = result;
            task.TransitionTo(BlacksiteInteractionPhase.Failed);
            return BlacksiteInteractionTickResult.Failed;
        }

        // Completion here means the open calls were made; the door's later state is not watched.
        task.OperationIssued = true;
        task.TransitionTo(BlacksiteInteractionPhase.Complete);
        return BlacksiteInteractionTickResult.Complete;
    }

    /// <summary>
    /// Approach -> Align -> Perform -> Confirm: the soldier walks to the stand, faces the
    /// control for its hold time, operates it, then waits for the leaf to clear.
    /// </summary>
    private BlacksiteInteractionTickResult TickControl(BlacksiteInteractionTask task, DoorContext context, out Vector3 issuedDestination)
    {
        issuedDestination = _soldier != null ? _soldier.transform.position : Vector3.zero;
        if (_soldier == null || _soldier.IsWorldInteractionInterrupted)
        {
            // EndControl skips BackOff for an interruption, so the gate is not held back by it.
            return EndControl(task, context, "operate", "interrupted");
        }

        switch (task.Phase)
        {
            case BlacksiteInteractionPhase.Approach:
                issuedDestination = task.ApproachPosition;
                // Reapplied on every Approach tick while the soldier walks to the stand.
                _soldier.OverrideWorldInteractionStoppingDistance(StandStoppingDistance);

                if (!SwitchGates.HasArrived(_soldier.transform.position, task.ApproachPosition))
                {
                    // Gives up after 20 seconds in Approach with controlNotReached. That ending
                    // goes through BackOff.
                    if (Time.time - task.PhaseStartedAt >= 20f)
                    {
                        return EndControl(task, context, "confirm", "controlNotReached");
                    }

                    // Re-issues the stand at most every 0.22 s. An issue at 5.00 s means the next
                    // one can come at 5.22 s.
                    if (Time.time >= _nextStandIssueAt)
                    {
                        _nextStandIssueAt = Time.time + 0.22f;
                        _soldier.IssueRawAgentDestination(task.ApproachPosition);
                    }

                    return BlacksiteInteractionTickResult.Running;
                }

                // On arrival the soldier is held for the full hold time and turned toward the
                // control.
                _soldier.StopForWorldInteraction(task.RequiredSeconds);
                _soldier.FaceWorldInteraction(task.AlignPosition);
                task.TransitionTo(BlacksiteInteractionPhase.Align);
                return BlacksiteInteractionTickResult.Running;

            case BlacksiteInteractionPhase.Align:
                // Refreshes a short stop on each tick so the soldier stays put. With a hold time
                // of 1.5 s, Perform begins on the first tick at least 1.5 s after Align started.
                _soldier.StopForWorldInteraction(0.15f);
                _soldier.FaceWorldInteraction(task.AlignPosition);
                if (Time.time - task.PhaseStartedAt < task.RequiredSeconds)
                {
                    return BlacksiteInteractionTickResult.Running;
                }

                task.TransitionTo(BlacksiteInteractionPhase.Perform);
                return BlacksiteInteractionTickResult.Running;

            case BlacksiteInteractionPhase.Perform:
                _soldier.StopForWorldInteraction(0.2f);
                _soldier.FaceWorldInteraction(task.AlignPosition);

                // A leaf that cleared before the operating pass must end as cleared, not
                // as a refusal.
                if (!SwitchGates.IsOperableNow(context.Control, context.Leaf, context.ProbePoint))
                {
                    return SwitchGates.LeafCleared(context.Leaf, context.LeafAnimator, context.ProbePoint, context.ProbeRadius, context.Obstacles)
                        ? EndControl(task, context, "confirm", "cleared")
                        : EndControl(task, context, "operate", "leafChanged");
                }

                bool operated;
                try
                {
                    // Calls is passed by ref so the count Operate keeps is carried on the context
                    // and appears in the logs.
                    operated = SwitchGates.Operate(context.Control, _soldier.transform.position, task.ApproachPosition, ref context.Calls);
                }
                catch (Exception exception)
                {
                    // An exception becomes a failure reason naming its type, and the claim is
                    // still released.
                    return EndControl(task, context, "operate", "error:" + exception.GetType().Name);
                }

                if (!operated)
                {
                    // Operate returning false is reported as notAtStand, and the log adds the
                    // soldier's distance to the control.
                    return EndControl(task, context, "operate", "notAtStand");
                }

                if (BlacksiteDiagnostics.Enabled)
                {
                    BlacksiteDiagnostics.Log("Door", DoorPrefix(context.Leaf, context.LeafAt, context.Control.Control)
                        + $", action=operate, calls={context.Calls}, distance={ControlMetres(context):F2}, result=ok");
                }

                task.OperationIssued = true;
                task.TransitionTo(BlacksiteInteractionPhase.Confirm);
                return BlacksiteInteractionTickResult.Running;

            // Polls the leaf every tick and gives it up to 10 seconds to clear.
            case BlacksiteInteractionPhase.Confirm:
                _soldier.StopForWorldInteraction(0.1f);
                if (SwitchGates.LeafCleared(context.Leaf, context.LeafAnimator, context.ProbePoint, context.ProbeRadius, context.Obstacles))
                {
                    return EndControl(task, context, "confirm", "cleared");
                }

                return Time.time - task.PhaseStartedAt >= 10f
                    ? EndControl(task, context, "confirm", "leafStillShut")
                    : BlacksiteInteractionTickResult.Running;

            default:
                // A null action skips the log line, but the claim is still released and the leaf
                // is still backed off.
                return EndControl(task, context, null, "control task in phase " + task.Phase);
        }
    }

    /// <summary>
    /// Every control task ends here. It releases the claim, backs the leaf off unless it cleared or
    /// was interrupted, and takes the leaf into the hand.
    /// </summary>
    private BlacksiteInteractionTickResult EndControl(BlacksiteInteractionTask task, DoorContext context, string action, string result)
    {
        SwitchGates.Release(context.Control, task);

        if (result != "cleared" && result != "interrupted")
        {
            SwitchGates.BackOff(context.LeafAnimator);
        }

        // Keeps the same leaf from being taken up again until the hand is released, a different
        // gate is found, or no gate is found.
        _gateInHand = context.LeafAnimator;

        if (action != null && _soldier != null && BlacksiteDiagnostics.Enabled)
        {
            BlacksiteDiagnostics.Log("Door", DoorPrefix(context.Leaf, context.LeafAt, context.Control.Control)
                + (action == "operate"
                    ? $", action=operate, calls={context.Calls}" + (result == "notAtStand" ? $", distance={ControlMetres(context):F2}" : null) + $", result={result}"
                    : $", action=confirm, seconds={Time.time - task.PhaseStartedAt:0.0}, result={result}"));
        }

        if (result == "cleared")
        {
            task.TransitionTo(BlacksiteInteractionPhase.Complete);
            return BlacksiteInteractionTickResult.Complete;
        }

        task.FailureReason = result;
        task.TransitionTo(BlacksiteInteractionPhase.Failed);
        return BlacksiteInteractionTickResult.Failed;
    }

    /// <summary>
    /// Uses _soldier without a null check. Every caller reaches it only after _soldier was checked.
    /// </summary>
    private string DoorPrefix(Collider leaf, Vector3 at, InteractTrigger control)
    {
        return $"member={_soldier.MemberIndex}, door={(leaf != null ? leaf.name : "none")}"
            + ", at=" + BlacksiteDiagnosticFormat.V(at) + ", control=" + (control != null ? control.name : "none");
    }

    private float ControlMetres(DoorContext context)
    {
        return SwitchGates.ControlMetres(context.Control.Control, _soldier.transform.position);
    }

    private bool TryFindGateOnRoute(float reach, out DoorLock door, out AnimatedObjectTrigger animated)
    {
        // Cleared first so the out values reflect only this search, even when no collider is read.
        _routeDoor = null;
        _routeAnimated = null;
        _routeControl = default;

        int count = _agent.path.GetCornersNonAlloc(PathCorners);
        // A partial path lets SwitchGates probe past the last corner, where a path cut short by a
        // gate ends.
        bool gate = SwitchGates.TryFindGateOnRoute(PathCorners, count, _agent.pathStatus == NavMeshPathStatus.PathPartial, reach, this);
        door = _routeDoor;
        animated = _routeAnimated;
        return gate;
    }

    /// <summary>
    /// Reads one collider on the route as a gate: a door, an animated path gate, or a
    /// control leaf, and keeps it for the task.
    /// </summary>
    public bool TryRead(Collider collider, int interactableLayer, Vector3 probePoint)
    {
        if (!TryOwnGate(collider, interactableLayer, probePoint, out DoorLock door, out AnimatedObjectTrigger animated, out SwitchGates.Gate control))
        {
            return false;
        }

        _routeDoor = door;
        _routeAnimated = animated;
        // A fixed probe radius is set on the gate before it is kept for the task.
        control.ProbeRadius = 0.34f;
        _routeControl = control;
        return true;
    }

    /// <summary>A DoorLock, an animated path gate, or a classified control leaf.</summary>
    private static bool TryOwnGate(Collider collider, int interactableLayer, Vector3 probePoint, out DoorLock door, out AnimatedObjectTrigger animated, out SwitchGates.Gate control)
    {
        control = default;
        // A DoorLock in the parents settles the case. An unlocked door that reads open is
        // rejected, and the collider is not tried as an animated gate or a control.
        door = collider.GetComponentInParent<DoorLock>();
        if (door != null)
        {
            animated = ResolveAnimatedTrigger(door);
            return door.isLocked || !DoorIsOpen(door);
        }

        // A collider on the interactable layer skips animated ownership and goes straight to
        // classification as a control leaf.
        animated = collider.gameObject.layer == interactableLayer ? null : AnimatedOwnerOf(collider);
        if (animated != null && !SwitchGates.IsExcluded(animated.triggerAnimator))
        {
            InteractTrigger opener = OpenerTriggerOf(animated);
            // A gate with its own usable opener is taken unless it is a bool gate already set
            // true. An own opener that is not usable falls through to classification.
            if (SwitchGates.IsOwnOpener(animated, opener))
            {
                if (IsUsablePathGate(animated, opener, true))
                {
                    if (!animated.isBool || !animated.boolValue)
                    {
                        return true;
                    }
                    animated = null;
                    return false;
                }
            }
            else if (!SwitchGates.HasControls(animated.triggerAnimator))
            {
                animated = null;
                return false;
            }
        }

        animated = null;
        return SwitchGates.TryClassify(collider, interactableLayer, probePoint, out control);
    }

    private static AnimatedObjectTrigger AnimatedOwnerOf(Collider collider)
    {
        // Walks up from the collider itself, and only the first AnimatedObjectTrigger found is
        // tested.
        Transform leaf = collider.transform;
        for (Transform walker = leaf; walker != null; walker = walker.parent)
        {
            AnimatedObjectTrigger animated = walker.GetComponent<AnimatedObjectTrigger>();
            if (animated == null)
            {
                continue;
            }

            // The first trigger up the chain owns the leaf only when the leaf sits under the
            // animator that trigger drives.
            return animated.triggerAnimator == null || !leaf.IsChildOf(animated.triggerAnimator.transform) ? null : animated;
        }

        return null;
    }

    /// <summary>
    /// A wider test than TryOwnGate. It does not require the opener to be interactable and does not
    /// care whether the door is open or locked.
    /// </summary>
    internal static bool IsDoorLeaf(Collider collider)
    {
        if (collider == null)
        {
            return false;
        }

        if (collider.GetComponentInParent<DoorLock>() != null
            || IsUsablePathGate(AnimatedOwnerOf(collider), requireInteractable: false)
            || collider.GetComponentInParent<ContainmentLockdownPanel>() != null)
        {
            return true;
        }

        // Big doors are recognised through their terminal object's isBigDoor flag.
        if (collider.GetComponentInParent<TerminalAccessibleObject>() is { isBigDoor: true })
        {
            return true;
        }

        for (Transform walker = collider.transform; walker != null; walker = walker.parent)
        {
            // Matches lockdown geometry by object name anywhere up the parent chain.
            if (walker.name == "ContainmentLockdownDoors" || walker.name == "ContainmentLockdownBars" || walker.name == "LGU_ContainmentLockdownGate")
            {
                return true;
            }
        }

        return SwitchGates.IsControlLeaf(collider, SwitchGates.InteractableObjectLayer);
    }

    /// <summary>
    /// Works in order: unlock if locked, fire the animated trigger forward, then use the door's
    /// enemy-open calls if it still reads shut.
    /// </summary>
    private static bool IssueOpen(DoorContext context, string label)
    {
        if (context == null)
        {
            return false;
        }

        try
        {
            if (context.Door != null && context.Door.isLocked)
            {
                if (!CanUnlockDoor(context.Door))
                {
                    context.Failure = "noTrigger";
                    return false;
                }

                // isLocked is read again right after the call to confirm the unlock took effect.
                context.Door.UnlockDoorSyncWithServer();
                if (context.Door.isLocked)
                {
                    context.Failure = "stillLocked";
                    return false;
                }

                context.Unlocked = true;
            }

            AnimatedObjectTrigger animated = context.AnimatedTrigger;
            // A bool gate already set true is skipped so the forward-only trigger is not fired on
            // an open gate.
            if (animated != null && !(animated.isBool && animated.boolValue))
            {
                // Positive direction only: toggling a gate the player opened would close it in his face.
                animated.TriggerAnimationNonPlayer(false, true, false);
            }

            // Fall back to the door's own enemy-open path when the trigger left it shut.
            if (context.Door != null && !DoorIsOpen(context.Door))
            {
                // If the server call does not show the door open at once, the local enemy open
                // runs too. When the open state cannot be read, both calls always run.
                context.Door.OpenDoorAsEnemyServerRpc();
                if (!DoorIsOpen(context.Door))
                {
                    context.Door.OpenDoorAsEnemy(true);
                }
            }

            // True means the calls finished without throwing; the door's final state is not
            // checked here.
            return true;
        }
        catch (Exception exception)
        {
            context.Failure = "error:" + exception.GetType().Name;
            return false;
        }
    }

    /// <summary>
    /// Unlocking goes through the door's trigger, so a door without one cannot be unlocked.
    /// </summary>
    private static bool CanUnlockDoor(DoorLock door)
    {
        return door != null && door.doorTrigger != null;
    }

    /// <summary>
    /// Looks on the door's own object first, then its parents, then its children including inactive
    /// ones.
    /// </summary>
    private static AnimatedObjectTrigger ResolveAnimatedTrigger(DoorLock door)
    {
        return door == null
            ? null
            : door.GetComponent<AnimatedObjectTrigger>()
                ?? door.GetComponentInParent<AnimatedObjectTrigger>()
                ?? door.GetComponentInChildren<AnimatedObjectTrigger>(true);
    }

    private static bool IsUsablePathGate(AnimatedObjectTrigger animated, bool requireInteractable = true)
    {
        return IsUsablePathGate(animated, OpenerTriggerOf(animated), requireInteractable);
    }

    /// <summary>
    /// Rejects chance triggers, gates with no animator, hold interactions and ladders.
    /// Interactability is checked only when requireInteractable is true.
    /// </summary>
    private static bool IsUsablePathGate(AnimatedObjectTrigger animated, InteractTrigger trigger, bool requireInteractable)
    {
        return animated != null
            && !animated.triggerByChance
            && animated.triggerAnimator != null
            && trigger != null
            && (!requireInteractable || trigger.interactable)
            && !trigger.holdInteraction
            && !trigger.isLadder;
    }

    /// <summary>
    /// Same search order as ResolveAnimatedTrigger: own object, parents, then children including
    /// inactive ones.
    /// </summary>
    private static InteractTrigger OpenerTriggerOf(AnimatedObjectTrigger animated)
    {
        if (animated == null)
        {
            return null;
        }

        InteractTrigger trigger = animated.GetComponent<InteractTrigger>();
        if (trigger == null)
        {
            trigger = animated.GetComponentInParent<InteractTrigger>();
        }

        if (trigger == null)
        {
            trigger = animated.GetComponentInChildren<InteractTrigger>(true);
        }

        return trigger;
    }

    /// <summary>
    /// Reads the reflected field first, then the property. It returns false for a null door, a
    /// missing member, a non-bool value or a thrown exception.
    /// </summary>
    private static bool DoorIsOpen(DoorLock door)
    {
        if (door == null)
        {
            return false;
        }

        EnsureCompatibilityResolved();
        try
        {
            if (_doorOpenedField != null && _doorOpenedField.GetValue(door) is bool fieldOpen)
            {
                return fieldOpen;
            }

            if (_doorOpenedProperty != null && _doorOpenedProperty.GetValue(door, null) is bool propertyOpen)
            {
                return propertyOpen;
            }
        }
        catch (Exception exception)
        {
            // The adapter-failure warning is logged only once per process.
            if (!_loggedMissingDoorState)
            {
                _loggedMissingDoorState = true;
                ContractsBootstrap.Log?.LogWarning($"[MoonContracts.Blacksite] Door state adapter failed: {exception.Message}");
            }
        }

        return false;
    }

    /// <summary>
    /// The flag is set before the lookup, so a failed lookup is not retried.
    /// </summary>
    private static void EnsureCompatibilityResolved()
    {
        if (_compatibilityResolved)
        {
            return;
        }

        _compatibilityResolved = true;
        const BindingFlags bindings = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        // Either name of the open-state member, as a field or as a property.
        _doorOpenedField = typeof(DoorLock).GetField("isDoorOpened", bindings) ?? typeof(DoorLock).GetField("isDoorOpen", bindings);
        _doorOpenedProperty = typeof(DoorLock).GetProperty("isDoorOpened", bindings) ?? typeof(DoorLock).GetProperty("isDoorOpen", bindings);
        // When neither member exists, the failure flag is set early so the later per-call warning
        // is never logged.
        if (_doorOpenedField == null && _doorOpenedProperty == null)
        {
            _loggedMissingDoorState = true;
            ContractsBootstrap.Log?.LogWarning("[MoonContracts.Blacksite] Door interaction adapter disabled logical-state confirmation: DoorLock open state member is missing.");
        }
    }
}
