/*
 * Gets an enemy host past closed doors on its route in two ways: sawing through locked doors, and
 * working a switch that drives a switch-operated gate. Each Update first advances the saw run,
 * then the locked-door scan, then the switch task. The scans only act on the server while the
 * owner is alive, and the switch task takes precedence over starting a saw. Per-door verdicts,
 * route probes and saw retry memory sit in a dictionary keyed by instance ID. Door opening goes
 * through DoorLock members looked up once by reflection and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TelviVia.Bootstrap;
using TelviVia.Escalations._Shared;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Escalations.Bundy.AI
{
    /// <summary>
    /// Implements the two switch-gate callback interfaces: TryRead hands back a classified gate
    /// during a route search, and HoldsSwitchClaim confirms this opener still owns the control it
    /// claimed.
    /// </summary>
    internal sealed class BundyDoorOpener : MonoBehaviour, ISwitchOperator, IRouteGateReader
    {
        // A locked door's cached verdict, route probe and saw memory, keyed by instance.
        private struct LockedDoorGate
        {
            internal BundyLockedDoorVerdict Verdict;
            /// <summary>
            /// Time.time up to which GetLockedDoorGate reuses Verdict and Probe; a saw memory
            /// marked as a failed unlock keeps the entry in use past it.
            /// </summary>
            internal float Until;
            /// <summary>
            /// Snapshot taken when the verdict was decided; BeginDoorSaw reuses it for log labels
            /// and the frontier distance.
            /// </summary>
            internal LockedDoorRouteProbe Probe;
            internal BundyDoorSawMemory Saw;
        }

        // What the route planner said about this door, measured before anything is unlocked.
        private struct LockedDoorRouteProbe
        {
            /// <summary>
            /// Set only once the goal has been sampled onto the NavMesh within
            /// LockedDoorGoalSampleRadius.
            /// </summary>
            internal bool HasGoal;
            /// <summary>
            /// True when the full route reaches within LockedDoorGoalArrivalSlack of the goal,
            /// meaning the door is not what blocks it.
            /// </summary>
            internal bool GoalPathComplete;
            /// <summary>
            /// NaN until measured; DecideLockedDoor seeds all three metre fields with NaN so an
            /// unmeasured distance can be told apart from zero.
            /// </summary>
            internal float FrontierToDoorMetres;
            internal bool IsNearestDoorToFrontier;

            // The route tail past the gate, from the door's far side to the goal.
            internal bool FarSideRouteComplete;
            internal float FarSideEndToGoalMetres;
            /// <summary>
            /// Distance from the end of the blocked route to the goal, measured whether or not the
            /// door is close to that end.
            /// </summary>
            internal float FrontierToGoalMetres;
            /// <summary>
            /// Null when the goal is the agent's destination rather than a hunted player.
            /// </summary>
            internal PlayerControllerB GoalPlayer;
            internal Vector3 Goal;
        }

        /// <summary>
        /// Runs Idle, then Approach, Hold and Confirm; EndSwitchTask is the only way back to Idle
        /// from the other phases.
        /// </summary>
        private enum SwitchPhase
        {
            Idle = 0,
            Approach = 1,
            Hold = 2,
            Confirm = 3
        }

        /// <summary>
        /// A door's verdict is reused for this long. For example, a verdict decided at t = 10.0 is
        /// reused until t = 10.5.
        /// </summary>
        private const float LockedDoorVerdictCacheSeconds = 0.5f;
        /// <summary>
        /// Throttle shared by the locked-door scan and the switch scan.
        /// </summary>
        private const float LockedDoorFrontierScanInterval = 0.25f;
        private const float LockedDoorGoalSampleRadius = 3.25f;
        /// <summary>
        /// How far a path's last corner may sit from the goal and still count as arriving there.
        /// </summary>
        private const float LockedDoorGoalArrivalSlack = 1.75f;
        /// <summary>
        /// A path with this many corners or more is rejected, because GetCornersNonAlloc may have
        /// truncated it.
        /// </summary>
        private const int LockedDoorPathCornerCapacity = 64;
        /// <summary>
        /// How far past the door centre the far-side probe point is placed.
        /// </summary>
        private const float LockedDoorSideMetres = 1.25f;
        private const float LockedDoorSideSampleMetres = 0.75f;
        /// <summary>
        /// How far out along the door normal a swing saw's stand point is placed.
        /// </summary>
        private const float DoorSawStandOffMetres = 1.1f;
        private const float DoorSawStandSampleMetres = 1f;
        private const float DoorSawApproachRefreshSeconds = 0.3f;

        /// <summary>
        /// Null until Init runs; CanOpenDoors returns false while it is null, which keeps every
        /// door and switch step idle.
        /// </summary>
        private BundyAIBase _bundy;
        private readonly Dictionary<int, LockedDoorGate> _lockedDoorGates =
            new Dictionary<int, LockedDoorGate>();
        /// <summary>
        /// Shared by ProbeGoalRoute and ProbeFarSide. The far-side probe overwrites the goal
        /// corners, so the frontier is read before that probe runs.
        /// </summary>
        private readonly Vector3[] _lockedDoorPathCorners =
            new Vector3[LockedDoorPathCornerCapacity];
        /// <summary>
        /// Created lazily and reused for each probe so no path is allocated per scan.
        /// </summary>
        private NavMeshPath _lockedDoorGoalPath;
        private NavMeshPath _lockedDoorFarSidePath;
        private float _nextLockedDoorScanTime;
        /// <summary>
        /// Static buffers shared by every opener; an overlap that finds more than 96 colliders sees
        /// only the first 96.
        /// </summary>
        private static readonly Collider[] LockedDoorHits = new Collider[96];
        private static readonly Collider[] LockedDoorFrontierHits = new Collider[96];
        /// <summary>
        /// Fixed argument array for the local OpenDoorAsEnemy call, reused on every open.
        /// </summary>
        private static readonly object[] OpenDoorAsEnemyLocalArgs = new object[] { true };

        /// <summary>
        /// Saw-run state below is set by BeginDoorSaw; ClearDoorSaw resets the phase, door, solid,
        /// label, plan and release flag.
        /// </summary>
        private BundyDoorSawPhase _sawPhase;
        private DoorLock _sawDoor;
        private Collider _sawDoorSolid;
        private Vector3 _sawDoorNormal;
        private BundySawContactMaterial _sawMaterial;
        private string _sawGoalLabel;
        private float _sawFrontierMetres;
        private float _sawPhaseStartedAt;
        private float _nextSawApproachAt;
        /// <summary>
        /// Sticky during an approach: once he comes within reach it stays true, and EndDoorSawRun
        /// passes it to RetrySeconds.
        /// </summary>
        private bool _sawReachedDoor;
        /// <summary>
        /// Cut point fixed when sawing starts, used when no live blade tip is available.
        /// </summary>
        private Vector3 _sawCutPoint;
        private BundyDoorSawKind _sawKind;
        private BundyDoorHingePlan _sawPlan;
        /// <summary>
        /// Set once a hinge saw has kicked the leaf free; after that UpdateDoorSaw only keeps the
        /// blade contact up.
        /// </summary>
        private bool _sawReleased;

        /// <summary>
        /// Reflection cache shared by every instance and filled once by ResolveOpenDoor; a null
        /// entry means that member was not found.
        /// </summary>
        private static MethodInfo _openDoorAsEnemy;
        private static MethodInfo _openDoorAsEnemyLocal;
        private static FieldInfo _doorOpenedField;
        private static PropertyInfo _doorOpenedProperty;
        private static bool _resolved;

        /// <summary>
        /// Switch-task state below is set by ScanForSwitchGate and cleared by EndSwitchTask.
        /// </summary>
        private SwitchPhase _switchPhase;
        private float _switchPhaseStartedAt;
        private float _nextSwitchStandIssueAt;
        private SwitchGates.Binding _switchControl;
        private Vector3 _switchStand;
        private SwitchGates.Gate _switchGate;
        private Vector3 _switchLeafAt;
        private SwitchGates.LeafObstacles _switchObstacles;
        /// <summary>
        /// Passed by reference into SwitchGates.Operate and reported in the operate log line.
        /// </summary>
        private int _switchCalls;
        /// <summary>
        /// Sticky for the task; it turns a notAtStand or controlNotReached ending into
        /// finisherWindow.
        /// </summary>
        private bool _switchFinisherWindowSeen;
        private float _nextSwitchScanTime;
        /// <summary>
        /// Written by TryRead while SwitchGates.TryFindGateOnRoute walks the route; reset before
        /// each search.
        /// </summary>
        private SwitchGates.Gate _switchRouteGate;
        private NavMeshPath _switchPath;
        /// <summary>
        /// The last refused gate and reason, kept so a repeated refusal is logged once instead of
        /// every scan.
        /// </summary>
        private Animator _switchRefusedAnimator;
        private string _switchRefusal;
        private readonly Vector3[] _switchPathCorners = new Vector3[64];
        /// <summary>
        /// Gate animators given up on; the scan refuses them with "gaveUp", and nothing in this
        /// class removes entries.
        /// </summary>
        private readonly HashSet<Animator> _switchGaveUp = new HashSet<Animator>();

        // True while he walks up to a locked door he is about to saw.
        internal bool IsApproachingDoorSaw
        {
            get { return _sawPhase == BundyDoorSawPhase.Approach; }
        }

        /// <summary>
        /// True for any phase other than Idle, including Confirm after the switch has been used.
        /// </summary>
        internal bool IsWorkingSwitch
        {
            get { return _switchPhase != SwitchPhase.Idle; }
        }

        /// <summary>
        /// Has to run before Update can do anything, since _bundy gates every step.
        /// </summary>
        internal void Init(BundyAIBase bundy)
        {
            _bundy = bundy;
            // Desynchronize bundies spawned the same frame so their physics
            // queries don't all land on the same Update.
            int stagger = _bundy != null ? _bundy.GetInstanceID() & 7 : 0;
            // Instance ID & 7 gives a slot from 0 to 7, each worth 0.25 / 8 = 0.03125 s; slot 5
            // starts scanning 0.156 s late.
            _nextLockedDoorScanTime = Time.time + stagger * (LockedDoorFrontierScanInterval / 8);
            // Both scans get the same offset, so a body's locked-door scan and switch scan fall on
            // the same frames.
            _nextSwitchScanTime = _nextLockedDoorScanTime;
            // Resolves the reflection members up front so the first door open does not pay for the
            // lookup.
            ResolveOpenDoor();
        }

        private void Update()
        {
            // The saw run advances before either scan, so the scans read the phase it leaves for
            // this frame.
            UpdateDoorSaw();
            ScanForLockedRouteGate();
            UpdateSwitchGate();
        }

        // Looks for a sawable locked door within reach whose verdict lets him start a saw.
        private void ScanForLockedRouteGate()
        {
            // When any of these checks fails the scan time is not pushed back, so the next passing
            // frame scans at once.
            if (!BundyDoorSawRules.AsksVerdict(_sawPhase)
                || Time.time < _nextLockedDoorScanTime
                || !CanOpenDoors()
                || !_bundy.IsServer)
            {
                return;
            }
            // A switch task in progress takes precedence over sawing.
            if (IsWorkingSwitch)
            {
                return;
            }
            // The next scan is scheduled before the overlap, so a scan that finds no door still
            // waits the full interval.
            _nextLockedDoorScanTime = Time.time + LockedDoorFrontierScanInterval;
            bool bodyFree = _bundy.IsFreeForDoorSaw();

            // 2.5 m around the body on all layers, with triggers included so door trigger
            // colliders count as hits.
            int hitCount = Physics.OverlapSphereNonAlloc(
                _bundy.transform.position, 2.5f, LockedDoorHits, -1, QueryTriggerInteraction.Collide);
            // The first hit in overlap order whose door may start a saw wins; later hits are not
            // checked.
            for (int i = 0; i < hitCount; i++)
            {
                DoorLock door = ResolveDoor(LockedDoorHits[i]);
                if (IsSawableDoor(door))
                {
                    // May run a full path probe when the cached verdict has expired.
                    LockedDoorGate gate = GetLockedDoorGate(door);
                    if (BundyDoorSawRules.MayStart(
                        gate.Verdict, gate.Saw, bodyFree, Time.time))
                    {
                        BeginDoorSaw(door, gate.Probe);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Enters Approach and fixes what the run needs: the solid leaf, the saw kind, the facing
        /// normal, the material and the log labels.
        /// </summary>
        private void BeginDoorSaw(DoorLock door, LockedDoorRouteProbe probe)
        {
            Vector3 bodyPosition = _bundy.transform.position;
            _sawPhase = BundyDoorSawPhase.Approach;
            _sawDoor = door;
            _sawDoorSolid = FindDoorSawSolid(door);
            // The leaf survey decides between a hinge saw and a swing saw.
            BundyDoorSawSurvey leaf = BundyDoorLeaf.Survey(
                door, _bundy.transform,
                _bundy.agent != null ? _bundy.agent.areaMask : NavMesh.AllAreas,
                out _sawPlan);
            BundyDoorSawChoice sawChoice = BundyDoorSawRules.Choose(leaf);
            _sawKind = sawChoice.Kind;
            _sawReleased = false;
            // A hinge saw faces the plan's normal; a swing saw uses the leaf's thin axis flipped
            // toward where he stands now.
            _sawDoorNormal = _sawKind == BundyDoorSawKind.Hinge
                ? _sawPlan.Normal
                : DoorSawNormalToward(bodyPosition);
            // The material is chosen from the lowercased names of the door and up to three of its
            // ancestors.
            _sawMaterial = BundyDoorSawRules.MaterialForDoor(
                GetTransformNameChain(door.transform).ToLowerInvariant());
            _sawGoalLabel = probe.GoalPlayer != null
                ? "hunt target '" + probe.GoalPlayer.playerUsername +
                "' believed at " + probe.Goal.ToString("F1")
                : "agent destination " + probe.Goal.ToString("F1");
            _sawFrontierMetres = probe.FrontierToDoorMetres;
            _sawPhaseStartedAt = Time.time;
            // Zero lets the first approach frame issue a move at once.
            _nextSawApproachAt = 0f;
            _sawReachedDoor = false;
            BundyPlugin.Log?.LogInfo(
                "[Bundy] Bundy door saw approach: locked door '" + door.gameObject.name +
                "' at " + door.transform.position.ToString("F1") + ", " +
                (string.Format("{0:F2} m away, solid={1}.", HorizontalDistance(
                    bodyPosition, DoorSawSolidPoint(bodyPosition)),
                    _sawDoorSolid != null ? _sawDoorSolid.name : "<none>")));
            BundyPlugin.Log?.LogInfo(
                "[Bundy] Bundy door saw choice on '" + door.gameObject.name + "': " +
                (_sawKind == BundyDoorSawKind.Hinge
                    ? "hinge saw (hinges on his " + (_sawPlan.HingesOnLeft ? "left" : "right") +
                      ", " + (_sawPlan.PushFace ? "push" : "pull") + " face)"
                    : "swing saw (" +
                      (sawChoice.Reason == BundyDoorSawReason.LeafNotHinged
                        ? string.Format("{0}: {1}", sawChoice.Reason, BundyDoorSawRules.LeafVerdictText(leaf))
                        : sawChoice.Reason.ToString()) + ")"));
        }

        /// <summary>
        /// Run each frame while a saw run exists; it ends the run when authority, the door or the
        /// lock goes away, otherwise it steps the approach or the cut.
        /// </summary>
        private void UpdateDoorSaw()
        {
            if (_sawPhase == BundyDoorSawPhase.Idle)
            {
                return;
            }
            float now = Time.time;
            // Has to come before the lock check: after a release the door is unlocked, and that
            // branch would end the run and reopen the door.
            if (_sawReleased)
            {
                // Once released, only the blade contact is still kept up.
                UpdateDoorSawCut(now);
                return;
            }
            if (!CanOpenDoors() || !_bundy.IsServer)
            {
                EndDoorSawRun(_bundy != null && _bundy.isEnemyDead ? "death" : "lost authority");
                return;
            }
            if (_sawDoor == null)
            {
                EndDoorSawRun("the door is gone");
                return;
            }
            // The door is kept in a local because EndDoorSawRun clears _sawDoor before the open is
            // tried.
            if (!_sawDoor.isLocked)
            {
                // Unlocked by something else: open it if it still reads shut.
                DoorLock open = _sawDoor;
                EndDoorSawRun("the door was unlocked by something else");
                if (!DoorIsOpen(open))
                {
                    TryOpenDoor(open);
                }
                return;
            }
            if (_sawPhase == BundyDoorSawPhase.Approach)
            {
                UpdateDoorSawApproach(now);
                return;
            }
            UpdateDoorSawCut(now);
        }

        /// <summary>
        /// Steps the approach: checks reach, asks the rules whether to start, time out or keep
        /// walking, and re-issues the stand move on its refresh tick.
        /// </summary>
        private void UpdateDoorSawApproach(float now)
        {
            Vector3 bodyPosition = _bundy.transform.position;
            bool hinge = _sawKind == BundyDoorSawKind.Hinge;
            Vector3 doorPoint = DoorSawSolidPoint(bodyPosition);
            // A hinge saw measures to the plan's stand point; a swing saw measures to the nearest
            // point of the solid leaf.
            float liveDistance = HorizontalDistance(bodyPosition,
                hinge ? _sawPlan.Stand : doorPoint);
            bool reached = liveDistance <= (hinge
                ? BundyDoorSawRules.HingeSawStartToleranceMetres
                : _bundy.DoorSawReachMetres);
            // Or-assigned so a single frame within reach is remembered even if he drifts back out.
            _sawReachedDoor |= reached;
            bool bodyFree = _bundy.IsFreeForDoorSaw();
            switch (BundyDoorSawRules.Approach(
                now, _sawPhaseStartedAt, reached, bodyFree))
            {
                case BundyDoorSawStep.StartSaw:
                    // Angle between his flat forward and the face he should look at, used only in
                    // the start log.
                    float align = Vector3.Angle(
                        Vector3.ProjectOnPlane(_bundy.transform.forward, Vector3.up),
                        -_sawPlan.Normal);
                    // If the body refuses to start, the phase stays Approach and the next frame
                    // tries again until the approach times out.
                    if (!_bundy.TryBeginDoorSaw(_sawKind,
                            hinge ? _sawPlan.Contact : doorPoint, _sawPlan.Stand))
                    {
                        return;
                    }
                    _sawPhase = BundyDoorSawPhase.Sawing;
                    _sawPhaseStartedAt = now;
                    // A swing saw's cut point is the body's contact centre projected onto the
                    // leaf's bounds.
                    _sawCutPoint = hinge
                        ? _sawPlan.Contact
                        : DoorSawSolidPoint(_bundy.DoorSawContactCenter);
                    BundyPlugin.Log?.LogInfo(
                        "[Bundy] Bundy door saw start on locked door '" +
                        _sawDoor.gameObject.name +
                        "' at " + _sawDoor.transform.position.ToString("F1") + ": " +
                        string.Format("{0} saw, material={1}, length={2:F2}s",
                            hinge ? "hinge" : "swing", _sawMaterial, _bundy.DoorSawSeconds(_sawKind)) +
                        (hinge ? string.Format(", {0:F2} m and {1:F1} deg off his stand point before the alignment",
                            liveDistance, align) : string.Empty) +
                        string.Format(", for {0}; route frontier {1:F1} m from the door.",
                            _sawGoalLabel, _sawFrontierMetres));
                    return;
                case BundyDoorSawStep.ApproachTimedOut:
                    EndDoorSawRun(string.Format(
                        "the approach timed out {0:F2} m from the {1}, bodyFree={2}, reachedDoor={3}",
                        liveDistance, hinge ? "stand point" : "leaf", bodyFree, _sawReachedDoor), approachTimedOut: true);
                    return;
                default:
                    // While out of reach, the stand move is re-issued at most every
                    // DoorSawApproachRefreshSeconds.
                    if (!reached && now >= _nextSawApproachAt)
                    {
                        _nextSawApproachAt = now + DoorSawApproachRefreshSeconds;
                        if (hinge)
                        {
                            _bundy.DriveStandApproach(_sawPlan.Stand);
                            return;
                        }
                        // For example, a door point at (0, 0, 5) with normal (0, 0, -1) gives a
                        // stand point of (0, body y, 3.9), snapped to the NavMesh within 1 m.
                        Vector3 desired = doorPoint + _sawDoorNormal * DoorSawStandOffMetres;
                        desired.y = bodyPosition.y;
                        // When no NavMesh point lies within 1 m of the stand point, no move is
                        // issued this tick.
                        if (_bundy.agent != null && NavMesh.SamplePosition(
                            desired, out NavMeshHit stand,
                            DoorSawStandSampleMetres, _bundy.agent.areaMask))
                        {
                            _bundy.DriveStandApproach(stand.position);
                        }
                    }
                    return;
            }
        }

        /// <summary>
        /// Steps the cut: a hinge saw is judged on time, whether the saw still runs and whether the
        /// leaf is released; a swing saw is judged on the kind's saw length. Then it keeps the
        /// blade contact in place.
        /// </summary>
        private void UpdateDoorSawCut(float now)
        {
            bool hinge = _sawKind == BundyDoorSawKind.Hinge;
            // Checked every frame, not on a tick.
            bool running = _bundy.IsDoorSawRunning;
            switch (hinge
                ? BundyDoorSawRules.HingeSaw(
                    now, _sawPhaseStartedAt, running, _sawReleased)
                : BundyDoorSawRules.Saw(
                    now, _sawPhaseStartedAt, _bundy.DoorSawSeconds(_sawKind), running))
            {
                case BundyDoorSawStep.Interrupted:
                    EndDoorSawRun("interrupted by " + _bundy.DoorSawInterruption);
                    return;
                case BundyDoorSawStep.Release:
                    ReleaseDoor(now);
                    return;
                case BundyDoorSawStep.Complete:
                    CompleteDoorSaw(now);
                    return;
            }

            // A hinge saw's blade contact ends after a fixed span; a swing saw's never does.
            float contactEndSeconds = hinge ? BundyDoorSawRules.HingeSawContactEndSeconds : float.PositiveInfinity;
            if (!BundyDoorSawRules.ContactActive(now, _sawPhaseStartedAt,
                    _bundy.DoorSawContactStartSeconds(_sawKind),
                    contactEndSeconds))
            {
                // Before the contact start nothing happens; only once a hinge saw is past its end
                // is the contact closed.
                if (now - _sawPhaseStartedAt >= contactEndSeconds)
                {
                    _bundy.EndSawContact("the blade left the hinges");
                }
                return;
            }
            // Off the live blade tip when available, else the cut point fixed at the start.
            Vector3 cutTip = _bundy.TryGetDoorSawBladeTip(out Vector3 rawBladeTip)
                ? DoorSawSolidPoint(rawBladeTip)
                : _sawCutPoint;
            _bundy.BeginOrMoveSawContact(cutTip, _sawDoorNormal, _sawMaterial);
        }

        /// <summary>
        /// Handles the hinge saw's kick: unlocks the door, launches the leaf off its hinges, and
        /// falls back to a normal open when no leaf comes off.
        /// </summary>
        private void ReleaseDoor(float now)
        {
            DoorLock door = _sawDoor;
            // The unlock has to stick before the leaf comes off.
            if (!TryUnlockRouteGate(door))
            {
                _bundy.EndDoorSaw("door unlock failed");
                BundyPlugin.Log?.LogInfo(
                    "[Bundy] Bundy door saw on '" + door.gameObject.name +
                    "' ended at the kick after " + (now - _sawPhaseStartedAt).ToString("F2") +
                    "s: the door stayed locked.");
                ClearDoorSaw();
                return;
            }
            // The leaf is launched off its hinges and broken away on the host.
            BundyDoorHingePlan plan = _sawPlan;
            // The hinge plan yields the kick tip and the breakaway pull passed on to the host
            // breakaway.
            BundyDoorLeaf.Launch(in plan, out Vector3 kickTip, out Vector3 breakawayPull);
            BundyDoorLeafCopy leafCopy = BundyDoorBreakaway.ReleaseOnHost(
                door, plan.Contact, kickTip, breakawayPull);
            // Set before the leaf check so later frames only keep the blade contact up, whichever
            // branch follows.
            _sawReleased = true;
            if (leafCopy == null)
            {
                // No leaf came off: the door opens like any other door.
                BundyPlugin.Log?.LogInfo(
                    "[Bundy] Bundy door saw on '" + door.gameObject.name +
                    "': no leaf came off at the kick; the door opens the vanilla way.");
                TryOpenDoor(door);
                return;
            }
            // Latches the door's open state so the frame reads open while the loose leaf is away.
            MarkDoorOpen(door, out bool rpc, out bool latched);
            leafCopy.Kicker = _bundy;
            _bundy.PlayDoorReleaseSounds(door.gameObject.name, now - _sawPhaseStartedAt);
        }

        /// <summary>
        /// Ends a finished run. A swing saw unlocks and then opens the door; a hinge saw has
        /// already released its leaf, so it only stops.
        /// </summary>
        private void CompleteDoorSaw(float now)
        {
            DoorLock door = _sawDoor;
            bool kickAfter = _sawKind == BundyDoorSawKind.Swing;
            _bundy.EndDoorSaw(kickAfter ? "door sawn through" : "door kicked off");
            BundyPlugin.Log?.LogInfo(string.Format(
                "[Bundy] Bundy door saw complete on '{0}' after {1:F2}s.",
                door != null ? door.gameObject.name : "<destroyed>",
                now - _sawPhaseStartedAt));
            // The && skips the unlock for a hinge saw.
            bool kicked = kickAfter && TryUnlockRouteGate(door);
            // Cleared before opening, since TryOpenDoor only acts on an unlocked door that still
            // reads closed.
            ClearDoorSaw();
            if (kicked)
            {
                TryOpenDoor(door);
            }
        }

        // Ends the run and records on the door's gate when it may be retried.
        private void EndDoorSawRun(string cause, bool approachTimedOut = false)
        {
            float now = Time.time;
            // Read before ClearDoorSaw resets the phase to Idle.
            string runPhase = _sawPhase == BundyDoorSawPhase.Sawing ? "saw" : "approach";
            if (_bundy != null)
            {
                _bundy.EndDoorSaw(cause);
            }
            string doorName = "<destroyed>";
            string stayed = string.Empty;
            if (_sawDoor != null)
            {
                doorName = _sawDoor.gameObject.name;
                int doorId = _sawDoor.GetInstanceID();
                _lockedDoorGates.TryGetValue(doorId, out LockedDoorGate gate);
                gate.Saw = BundyDoorSawRules.AfterInterrupt(
                    gate.Saw, now, BundyDoorSawRules.RetrySeconds(approachTimedOut, _sawReachedDoor));
                _lockedDoorGates[doorId] = gate;
                if (_sawDoor.isLocked)
                {
                    stayed = string.Format("; the door stays locked, retry from {0:F1}",
                        gate.Saw.RetryAt);
                }
            }
            BundyPlugin.Log?.LogInfo(string.Format(
                "[Bundy] Bundy door saw {0} on '{1}' ended after {2:F2}s: {3}{4}.",
                runPhase, doorName, now - _sawPhaseStartedAt,
                cause, stayed));
            ClearDoorSaw();
        }

        /// <summary>
        /// Kind, material, normal and cut point are left as they are; BeginDoorSaw overwrites them
        /// before the next run uses them.
        /// </summary>
        private void ClearDoorSaw()
        {
            _sawPhase = BundyDoorSawPhase.Idle;
            _sawDoor = null;
            _sawDoorSolid = null;
            _sawGoalLabel = null;
            _sawPlan = default(BundyDoorHingePlan);
            _sawReleased = false;
        }

        // The first enabled, non-trigger collider under the door is its solid leaf.
        private static Collider FindDoorSawSolid(DoorLock door)
        {
            Collider[] colliders = door.GetComponentsInChildren<Collider>();
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i].enabled && !colliders[i].isTrigger)
                {
                    return colliders[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Bounds.ClosestPoint works on the axis-aligned box, so a point inside the box comes back
        /// unchanged.
        /// </summary>
        private Vector3 DoorSawSolidPoint(Vector3 point)
        {
            if (_sawDoorSolid != null)
            {
                return _sawDoorSolid.bounds.ClosestPoint(point);
            }
            // A DoorLock with no solid child: the door node itself, at the point's height.
            Vector3 fallback = _sawDoor.transform.position;
            fallback.y = point.y;
            return fallback;
        }

        // The solid's thinner horizontal axis, flipped to point toward the body.
        private Vector3 DoorSawNormalToward(Vector3 body)
        {
            Vector3 center;
            Vector3 thin;
            if (_sawDoorSolid != null)
            {
                Bounds bounds = _sawDoorSolid.bounds;
                center = bounds.center;
                thin = bounds.size.x < bounds.size.z ? Vector3.right : Vector3.forward;
            }
            else
            {
                center = _sawDoor.transform.position;
                // With no solid, the direction to the body is used, and the dot test keeps it as
                // it is.
                thin = Vector3.ProjectOnPlane(body - center, Vector3.up).normalized;
            }
            return Vector3.Dot(body - center, thin) < 0f ? -thin : thin;
        }

        /// <summary>
        /// Opens an unlocked, closed door on the owner through the animated trigger and the
        /// reflected members, and reports whether any of the three took effect.
        /// </summary>
        private bool TryOpenDoor(DoorLock door)
        {
            if (!CanOpenDoors())
            {
                return false;
            }
            if (!IsUsableDoor(door))
            {
                return false;
            }

            ResolveOpenDoor();
            // Animated leaf first.
            AnimatedObjectTrigger animated = BundyDoorLeaf.FindAnimatedTrigger(door);
            // Gives up only when neither the animated trigger nor the server RPC is there.
            if (_openDoorAsEnemy == null && animated == null)
            {
                BundyPlugin.Log?.LogInfo(
                    "[Bundy] Door open skipped for '" + door.gameObject.name +
                    "': no AnimatedObjectTrigger and DoorLock.OpenDoorAsEnemyServerRpc reflection member missing.");
                return false;
            }
            bool animationInvoked = false;
            // A bool trigger already set to true is treated as open and not toggled again.
            if (animated != null && (!animated.isBool || !animated.boolValue))
            {
                try
                {
                    animated.TriggerAnimationNonPlayer(false, true, false);
                    animationInvoked = true;
                }
                catch (Exception ex)
                {
                    BundyPlugin.Log?.LogInfo("[Bundy] Door open animation skipped: " + ex.Message);
                }
            }
            MarkDoorOpen(door, out bool rpcInvoked, out bool latched);
            bool opened = animationInvoked || rpcInvoked || latched;
            if (opened)
            {
                BundyPlugin.Log?.LogInfo(
                    string.Format("[Bundy] Bundy opened door '{0}'. animated={1}, rpc={2}, latched={3}.",
                        door.gameObject.name, animationInvoked, rpcInvoked, latched));
            }
            return opened;
        }

        // Calls the server RPC, then the local open while the door still reads shut,
        // and reports whether the door latched open.
        private static void MarkDoorOpen(DoorLock door, out bool rpcInvoked, out bool latched)
        {
            ResolveOpenDoor();
            rpcInvoked = false;
            if (_openDoorAsEnemy != null)
            {
                try
                {
                    _openDoorAsEnemy.Invoke(door, null);
                    rpcInvoked = true;
                }
                catch (TargetInvocationException ex)
                {
                    BundyPlugin.Log?.LogInfo(
                        "[Bundy] Door open RPC threw: " +
                        (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                }
                catch (Exception ex)
                {
                    BundyPlugin.Log?.LogInfo("[Bundy] Door open RPC skipped: " + ex.Message);
                }
            }
            latched = false;
            try
            {
                // The local open runs only when the RPC has not already made the door read open.
                if (!DoorIsOpen(door) && _openDoorAsEnemyLocal != null)
                {
                    _openDoorAsEnemyLocal.Invoke(door, OpenDoorAsEnemyLocalArgs);
                }
                latched = DoorIsOpen(door);
            }
            catch (Exception ex)
            {
                BundyPlugin.Log?.LogInfo("[Bundy] Door open state latch skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Counts as success only when the door reads unlocked after the call; both failures mark
        /// the door so its cached verdict stays in use.
        /// </summary>
        private bool TryUnlockRouteGate(DoorLock door)
        {
            try
            {
                door.UnlockDoorSyncWithServer();
            }
            catch (Exception ex)
            {
                MarkLockedDoorUnlockFailed(door);
                BundyPlugin.Log?.LogInfo(
                    "[Bundy] Host unlock of locked door '" + door.gameObject.name +
                    "' threw " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
            if (door.isLocked)
            {
                MarkLockedDoorUnlockFailed(door);
                return false;
            }
            BundyPlugin.Log?.LogInfo(
                "[Bundy] Host unlocked locked door '" + door.gameObject.name +
                "' at " + door.transform.position.ToString("F1") + " for " + _sawGoalLabel +
                "; " + string.Format("route frontier {0:F1} m from the door.", _sawFrontierMetres)
                );
            return true;
        }

        // The cached verdict while it is fresh or after a failed unlock, else a fresh decision.
        private LockedDoorGate GetLockedDoorGate(DoorLock door)
        {
            if (_lockedDoorGates.TryGetValue(door.GetInstanceID(), out LockedDoorGate cached))
            {
                if (cached.Saw.UnlockFailed || Time.time < cached.Until)
                {
                    return cached;
                }
            }
            return DecideLockedDoor(door);
        }

        /// <summary>
        /// Only the server, and only for a door with a trigger, runs the route probe; otherwise the
        /// policy decides with an empty probe.
        /// </summary>
        private LockedDoorGate DecideLockedDoor(DoorLock door)
        {
            bool isServer = _bundy != null && _bundy.IsServer;
            bool hasTrigger = door.doorTrigger != null;
            LockedDoorRouteProbe probe = new LockedDoorRouteProbe
            {
                FrontierToDoorMetres = float.NaN,
                FarSideEndToGoalMetres = float.NaN,
                FrontierToGoalMetres = float.NaN
            };
            if (isServer && hasTrigger)
            {
                ProbeGoalRoute(door, ref probe);
            }
            BundyLockedDoorVerdict verdict = BundyLockedDoorPolicy.Decide(
                isServer, hasTrigger, probe.HasGoal, probe.GoalPathComplete,
                probe.FrontierToDoorMetres, probe.IsNearestDoorToFrontier,
                probe.FarSideRouteComplete, probe.FarSideEndToGoalMetres,
                probe.FrontierToGoalMetres);
            int doorId = door.GetInstanceID();
            // Reads the existing entry so its saw retry memory is kept while the verdict and probe
            // are replaced.
            _lockedDoorGates.TryGetValue(doorId, out LockedDoorGate gate);
            gate.Verdict = verdict;
            gate.Until = Time.time + LockedDoorVerdictCacheSeconds;
            gate.Probe = probe;
            _lockedDoorGates[doorId] = gate;
            return gate;
        }

        // Whether his route to the goal ends at this door, and if so whether the goal
        // can be reached from the door's far side.
        private void ProbeGoalRoute(DoorLock door, ref LockedDoorRouteProbe probe)
        {
            NavMeshAgent agent = _bundy.agent;
            // The goal is sampled onto the NavMesh before HasGoal is set, so an off-mesh goal
            // leaves the probe empty.
            if (!TryGetRouteGoal(agent, out probe.GoalPlayer, out probe.Goal))
            {
                return;
            }
            if (!NavMesh.SamplePosition(
                probe.Goal, out NavMeshHit goalHit, LockedDoorGoalSampleRadius, agent.areaMask))
            {
                return;
            }
            probe.HasGoal = true;
            Vector3 goalPosition = goalHit.position;
            if (_lockedDoorGoalPath == null)
            {
                _lockedDoorGoalPath = new NavMeshPath();
            }
            int cornerCount;
            try
            {
                cornerCount = agent.CalculatePath(goalPosition, _lockedDoorGoalPath)
                    ? _lockedDoorGoalPath.GetCornersNonAlloc(_lockedDoorPathCorners)
                    : 0;
            }
            catch
            {
                return;
            }
            if (cornerCount <= 0 || cornerCount >= _lockedDoorPathCorners.Length)
            {
                return;
            }
            Vector3 frontier = _lockedDoorPathCorners[cornerCount - 1];
            if (_lockedDoorGoalPath.status == NavMeshPathStatus.PathComplete
                && Vector3.Distance(frontier, goalPosition) <= LockedDoorGoalArrivalSlack)
            {
                probe.GoalPathComplete = true;
                return;
            }
            probe.FrontierToDoorMetres = Vector3.Distance(frontier, door.transform.position);
            probe.FrontierToGoalMetres = Vector3.Distance(frontier, goalPosition);
            // The door has to sit within the same 2.5 m reach the body scan uses; further away it
            // is left with no far-side probe.
            if (probe.FrontierToDoorMetres > 2.5f)
            {
                return;
            }
            probe.IsNearestDoorToFrontier = IsNearestLockedDoorToFrontier(door, frontier);
            if (probe.IsNearestDoorToFrontier)
            {
                ProbeFarSide(door, frontier, goalPosition, agent.areaMask, ref probe);
            }
        }

        // False when another sawable locked door lies closer to the route's frontier.
        private static bool IsNearestLockedDoorToFrontier(DoorLock door, Vector3 frontier)
        {
            float doorDistanceSq = (door.transform.position - frontier).sqrMagnitude;
            int hitCount = Physics.OverlapSphereNonAlloc(
                frontier, 2.5f, LockedDoorFrontierHits, -1, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hitCount; i++)
            {
                DoorLock other = ResolveDoor(LockedDoorFrontierHits[i]);
                if (other == null || other == door || !other.isLocked)
                {
                    continue;
                }
                if ((other.transform.position - frontier).sqrMagnitude < doorDistanceSq
                    && IsSawableDoor(other))
                {
                    return false;
                }
            }
            return true;
        }

        // Whether a point just past the door, away from the frontier, still reaches the goal.
        private void ProbeFarSide(
            DoorLock door, Vector3 frontier, Vector3 goal, int areaMask, ref LockedDoorRouteProbe probe)
        {
            // Measured from the frontier; the door's forward when the frontier sits on the door.
            Vector3 doorPosition = door.transform.position;
            Vector3 awayFromFrontier = Vector3.ProjectOnPlane(doorPosition - frontier, Vector3.up);
            // Below 0.1 m of horizontal offset the direction is unreliable, so the door's forward
            // axis is used instead.
            if (awayFromFrontier.sqrMagnitude < 0.01f)
            {
                awayFromFrontier = Vector3.ProjectOnPlane(door.transform.forward, Vector3.up);
            }
            awayFromFrontier.Normalize();
            // on the far side of the gate, measured straight-line through the door plane
            Vector3 sidePoint = doorPosition + awayFromFrontier * LockedDoorSideMetres;
            sidePoint.y = frontier.y;
            if (!NavMesh.SamplePosition(
                sidePoint, out NavMeshHit sideHit, LockedDoorSideSampleMetres, areaMask))
            {
                return;
            }
            if (_lockedDoorFarSidePath == null)
            {
                _lockedDoorFarSidePath = new NavMeshPath();
            }
            int sideCornerCount;
            try
            {
                // A partial path is kept: its end distance is still measured, but only a complete
                // path within the arrival slack sets FarSideRouteComplete.
                if (!NavMesh.CalculatePath(
                        sideHit.position, goal, areaMask, _lockedDoorFarSidePath)
                    || _lockedDoorFarSidePath.status == NavMeshPathStatus.PathInvalid)
                {
                    return;
                }
                sideCornerCount = _lockedDoorFarSidePath.GetCornersNonAlloc(_lockedDoorPathCorners);
            }
            catch
            {
                return;
            }
            if (sideCornerCount <= 0 || sideCornerCount >= _lockedDoorPathCorners.Length)
            {
                return;
            }
            probe.FarSideEndToGoalMetres = Vector3.Distance(
                _lockedDoorPathCorners[sideCornerCount - 1], goal);
            probe.FarSideRouteComplete = _lockedDoorFarSidePath.status == NavMeshPathStatus.PathComplete
                && probe.FarSideEndToGoalMetres <= LockedDoorGoalArrivalSlack;
        }

        // The hunted player's believed position while that player is inside,
        // otherwise the agent's current destination.
        private bool TryGetRouteGoal(NavMeshAgent agent, out PlayerControllerB goalPlayer, out Vector3 goal)
        {
            goalPlayer = null;
            goal = Vector3.zero;
            if (agent == null || !agent.enabled || !agent.isOnNavMesh || _bundy.isOutside)
            {
                return false;
            }
            PlayerControllerB hunted = _bundy.targetPlayer;
            if (hunted != null && hunted.isPlayerControlled && !hunted.isPlayerDead
                && hunted.gameObject.activeInHierarchy)
            {
                // A live target who is not inside, or whose position he cannot place, gives no
                // goal; the agent's destination is not tried in that case.
                if (!hunted.isInsideFactory
                    || !_bundy.TryGetBelievedHuntTargetPosition(hunted, out goal))
                {
                    return false;
                }
                goalPlayer = hunted;
                return true;
            }
            // The destination is used only when the agent has a path.
            if (!agent.hasPath)
            {
                return false;
            }
            goal = agent.destination;
            return true;
        }

        /// <summary>
        /// Creates the entry when missing; the flag set here keeps GetLockedDoorGate returning the
        /// cached verdict.
        /// </summary>
        private void MarkLockedDoorUnlockFailed(DoorLock door)
        {
            int doorId = door.GetInstanceID();
            _lockedDoorGates.TryGetValue(doorId, out LockedDoorGate gate);
            gate.Saw = BundyDoorSawRules.AfterUnlockFailed(gate.Saw);
            _lockedDoorGates[doorId] = gate;
        }

        /// <summary>
        /// Callers that act on doors also check IsServer.
        /// </summary>
        private bool CanOpenDoors()
        {
            return _bundy != null && _bundy.IsOwner && !_bundy.isEnemyDead;
        }

        /// <summary>
        /// Looks upward from the collider, so a hit on any child of a door resolves to that door.
        /// </summary>
        private static DoorLock ResolveDoor(Collider other)
        {
            if (other == null) return null;
            return other.GetComponentInParent<DoorLock>();
        }

        private static bool IsUsableDoor(DoorLock door)
        {
            return door != null && !door.isLocked && !DoorIsOpen(door);
        }

        /// <summary>
        /// A locked door with a trigger, not already latched open.
        /// </summary>
        private static bool IsSawableDoor(DoorLock door)
        {
            return door != null
                && door.isLocked
                && door.doorTrigger != null
                && !DoorIsOpen(door);
        }

        /// <summary>
        /// Whether the door reads open, through whichever open-state member this build has.
        /// </summary>
        internal static bool DoorIsOpen(DoorLock door)
        {
            if (door == null)
            {
                return false;
            }
            ResolveOpenDoor();
            try
            {
                if (_doorOpenedField != null
                    && _doorOpenedField.GetValue(door) is bool opened)
                {
                    return opened;
                }
                if (_doorOpenedProperty != null
                    && _doorOpenedProperty.GetValue(door, null) is bool latched)
                {
                    return latched;
                }
            }
            catch (Exception ex)
            {
                BundyPlugin.Log?.LogInfo("[Bundy] Door open-state check skipped: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Joins up to four names, from the object up through its parents, each with a leading
        /// space. For example, a door under two parents gives " door parent grandparent".
        /// </summary>
        private static string GetTransformNameChain(Transform transform)
        {
            string chain = string.Empty;
            Transform current = transform;
            for (int depth = 0; depth < 4 && current != null; current = current.parent, depth++)
            {
                chain += " " + current.name;
            }
            return chain;
        }

        /// <summary>
        /// Ignores height, so a door point at a different y than the body does not inflate reach
        /// checks.
        /// </summary>
        internal static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Runs the lookups once. _resolved is set first, so later calls return at once even when
        /// the lookups threw.
        /// </summary>
        private static void ResolveOpenDoor()
        {
            if (_resolved)
            {
                return;
            }
            _resolved = true;
            try
            {
                _openDoorAsEnemy = typeof(DoorLock).GetMethod(
                    "OpenDoorAsEnemyServerRpc",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                _openDoorAsEnemyLocal = typeof(DoorLock).GetMethod(
                    "OpenDoorAsEnemy",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // Both spellings are tried, field before property, so either naming of the open
                // flag is picked up.
                _doorOpenedField = typeof(DoorLock).GetField(
                    "isDoorOpened",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    ?? typeof(DoorLock).GetField(
                        "isDoorOpen",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                _doorOpenedProperty = typeof(DoorLock).GetProperty(
                    "isDoorOpened",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    ?? typeof(DoorLock).GetProperty(
                        "isDoorOpen",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (_openDoorAsEnemy == null)
                {
                    BundyPlugin.Log?.LogInfo(
                        "[Bundy] Door opener reflection member missing: DoorLock.OpenDoorAsEnemyServerRpc.");
                }
                if (_doorOpenedField == null && _doorOpenedProperty == null)
                {
                    BundyPlugin.Log?.LogInfo(
                        "[Bundy] Door opener reflection member missing: DoorLock open-state field/property.");
                }
            }
            catch (Exception ex)
            {
                BundyPlugin.Log?.LogWarning("[Bundy] Door opener reflection failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The token is compared by reference with the binding claimed in ScanForSwitchGate; this
        /// is false while idle or dead.
        /// </summary>
        public bool HoldsSwitchClaim(object token)
        {
            return _bundy != null && !_bundy.isEnemyDead && IsWorkingSwitch
                && ReferenceEquals(token, _switchControl);
        }

        /// <summary>
        /// Called back during TryFindGateOnRoute; a gate that classifies is stored with a 0.34 m
        /// probe radius for the later cleared check.
        /// </summary>
        public bool TryRead(Collider collider, int interactableLayer, Vector3 probePoint)
        {
            if (!SwitchGates.TryClassify(collider, interactableLayer, probePoint, out SwitchGates.Gate gate))
            {
                return false;
            }
            gate.ProbeRadius = 0.34f;
            _switchRouteGate = gate;
            return true;
        }

        /// <summary>
        /// Ends as "interrupted", which skips the back-off and the give-up list.
        /// </summary>
        internal void EndSwitchTaskForTeleport(string reason)
        {
            if (IsWorkingSwitch)
            {
                EndSwitchTask("confirm", "interrupted", reason);
            }
        }

        /// <summary>
        /// When idle it scans. Otherwise it ends the task on lost authority or a busy body, then
        /// steps the phase: walk to the stand, hold, operate, and wait for the leaf to clear.
        /// </summary>
        private void UpdateSwitchGate()
        {
            if (_switchPhase == SwitchPhase.Idle)
            {
                ScanForSwitchGate();
                return;
            }
            if (!CanOpenDoors() || !_bundy.IsServer)
            {
                EndSwitchTask("confirm", "interrupted",
                    _bundy != null && _bundy.isEnemyDead ? "death" : "lost authority");
                return;
            }
            if (!_bundy.IsFreeForDoorSaw())
            {
                EndSwitchTask("confirm", "interrupted", _bundy.DoorSawInterruption);
                return;
            }
            // Or-assigned so a finisher window seen at any point of the task is remembered.
            _switchFinisherWindowSeen |= _bundy.IsForcedCriticalFinisherWindowActive;
            Vector3 bodyPosition = _bundy.transform.position;
            float now = Time.time;
            switch (_switchPhase)
            {
                case SwitchPhase.Approach:
                    if (!SwitchGates.HasArrived(bodyPosition, _switchStand))
                    {
                        NavMeshAgent agent = _bundy.agent;
                        // The discarded goal only checks that he still has somewhere to go.
                        if (!TryGetRouteGoal(agent, out _, out _))
                        {
                            EndSwitchTask("confirm", "interrupted", "no goal");
                            return;
                        }
                        if (now - _switchPhaseStartedAt >= SwitchGates.ApproachSeconds)
                        {
                            EndSwitchTask("confirm", "controlNotReached");
                            return;
                        }
                        if (now >= _nextSwitchStandIssueAt)
                        {
                            _nextSwitchStandIssueAt = now + SwitchGates.StandIssueSeconds;
                            _bundy.DriveStandApproach(_switchStand);
                            // After the drive, a complete path to the stand is set directly if the
                            // agent is still without one.
                            if (agent.isOnNavMesh && !agent.pathPending && !agent.hasPath
                                && agent.CalculatePath(_switchStand, _switchPath)
                                && _switchPath.status == NavMeshPathStatus.PathComplete)
                            {
                                agent.SetPath(_switchPath);
                            }
                        }
                        return;
                    }
                    // Reaching the stand pauses him and starts the hold timer.
                    _bundy.PauseForSmartInteraction(0.15f);
                    _switchPhase = SwitchPhase.Hold;
                    _switchPhaseStartedAt = now;
                    return;
                case SwitchPhase.Hold:
                    // The pause is renewed every frame of the hold, and the control decides how
                    // long the hold lasts.
                    _bundy.PauseForSmartInteraction(0.15f);
                    if (now - _switchPhaseStartedAt >= SwitchGates.HoldSeconds(_switchControl.Control))
                    {
                        OperateSwitch(bodyPosition, now);
                    }
                    return;
                case SwitchPhase.Confirm:
                    if (SwitchLeafCleared())
                    {
                        EndSwitchTask("confirm", "cleared");
                        return;
                    }
                    if (now - _switchPhaseStartedAt >= SwitchGates.ConfirmSeconds)
                    {
                        EndSwitchTask("confirm", "leafStillShut");
                    }
                    return;
            }
        }

        // Looks for a switch-operated gate on his route to the goal and claims its control.
        private void ScanForSwitchGate()
        {
            if (!BundyDoorSawRules.AsksVerdict(_sawPhase)
                || Time.time < _nextSwitchScanTime
                || !CanOpenDoors()
                || !_bundy.IsServer
                || !_bundy.IsFreeForDoorSaw())
            {
                return;
            }
            _nextSwitchScanTime = Time.time + LockedDoorFrontierScanInterval;
            NavMeshAgent agent = _bundy.agent;
            if (!TryGetRouteGoal(agent, out PlayerControllerB goalPlayer, out Vector3 goal)
                || !NavMesh.SamplePosition(goal, out NavMeshHit goalHit, LockedDoorGoalSampleRadius, agent.areaMask))
            {
                return;
            }
            if (_switchPath == null)
            {
                _switchPath = new NavMeshPath();
            }
            int cornerCount = agent.CalculatePath(goalHit.position, _switchPath)
                ? _switchPath.GetCornersNonAlloc(_switchPathCorners)
                : 0;
            // Cleared so a gate left by an earlier scan cannot be taken for one found on this
            // route.
            _switchRouteGate = default(SwitchGates.Gate);
            // When following a destination rather than a player, the agent's own partial path also
            // counts.
            bool partial = _switchPath.status == NavMeshPathStatus.PathPartial
                || (goalPlayer == null && agent.pathStatus == NavMeshPathStatus.PathPartial);
            if (!SwitchGates.TryFindGateOnRoute(_switchPathCorners, cornerCount, partial, 2.5f, this))
            {
                return;
            }
            SwitchGates.Gate gate = _switchRouteGate;
            SwitchGates.Binding binding = null;
            Vector3 stand = default(Vector3);
            string refusal = _switchGaveUp.Contains(gate.Animator)
                ? "gaveUp"
                : SwitchGates.Refusal(in gate, this, agent, _switchPath, out binding, out stand);
            if (refusal != null)
            {
                // The same gate refused for the same reason is logged once; the log repeats only
                // when either changes.
                if (ReferenceEquals(gate.Animator, _switchRefusedAnimator) && refusal == _switchRefusal)
                {
                    return;
                }
                _switchRefusedAnimator = gate.Animator;
                _switchRefusal = refusal;
                BundyPlugin.Log?.LogInfo(
                    SwitchPrefix(gate.Leaf, gate.Leaf.transform.position,
                        gate.Lead != null ? gate.Lead.Control : null) +
                    ", action=approach, result=" + refusal);
                return;
            }
            // The claim token is the binding itself, which HoldsSwitchClaim later compares by
            // reference.
            SwitchGates.Claim(binding, this, binding);
            _switchControl = binding;
            _switchStand = stand;
            _switchGate = gate;
            // The leaf position is recorded at claim time for the log lines.
            _switchLeafAt = gate.Leaf.transform.position;
            _switchObstacles = SwitchGates.ObstaclesOf(gate.Leaf, binding.Animator);
            _switchCalls = 0;
            _switchFinisherWindowSeen = false;
            _nextSwitchStandIssueAt = 0f;
            _switchRefusedAnimator = null;
            _switchRefusal = null;
            BundyPlugin.Log?.LogInfo(
                SwitchPrefix(gate.Leaf, _switchLeafAt, binding.Control) +
                ", stand=" + stand.ToString("F2") + ", action=approach, result=ok");
            _switchPhase = SwitchPhase.Approach;
            _switchPhaseStartedAt = Time.time;
        }

        /// <summary>
        /// Uses the control if the gate is still operable. A gate that is no longer operable ends
        /// as cleared when its leaf is already out of the way, else as leafChanged.
        /// </summary>
        private void OperateSwitch(Vector3 body, float now)
        {
            if (!SwitchGates.IsOperableNow(_switchControl, _switchGate.Leaf, _switchGate.ProbePoint))
            {
                if (SwitchLeafCleared())
                {
                    EndSwitchTask("confirm", "cleared");
                    return;
                }
                EndSwitchTask("operate", "leafChanged");
                return;
            }
            try
            {
                // A false return means he is not at the stand; calls counts the attempts for the
                // log.
                if (!SwitchGates.Operate(_switchControl, body, _switchStand, ref _switchCalls))
                {
                    EndSwitchTask("operate", "notAtStand");
                    return;
                }
            }
            catch (Exception ex)
            {
                EndSwitchTask("operate", "error:" + ex.GetType().Name);
                return;
            }
            // A successful operate starts the confirm timer.
            BundyPlugin.Log?.LogInfo(SwitchOperateLine("ok"));
            _switchPhase = SwitchPhase.Confirm;
            _switchPhaseStartedAt = now;
        }

        private bool SwitchLeafCleared()
        {
            return SwitchGates.LeafCleared(_switchGate.Leaf, _switchGate.Animator,
                _switchGate.ProbePoint, _switchGate.ProbeRadius, in _switchObstacles);
        }

        /// <summary>
        /// Releases the claim first. Any ending other than cleared or interrupted backs off the
        /// gate's animator, and all but leafChanged and finisherWindow also add it to the give-up
        /// list. For example, controlNotReached after a finisher window becomes finisherWindow: it
        /// is backed off but stays eligible.
        /// </summary>
        private void EndSwitchTask(string action, string result, string reason = null)
        {
            SwitchGates.Release(_switchControl, _switchControl);
            if (_switchFinisherWindowSeen
                && (result == "notAtStand" || result == "controlNotReached"))
            {
                result = "finisherWindow";
            }
            if (result != "cleared" && result != "interrupted")
            {
                SwitchGates.BackOff(_switchGate.Animator);
                if (_switchGate.Animator != null && result != "leafChanged" && result != "finisherWindow")
                {
                    _switchGaveUp.Add(_switchGate.Animator);
                }
            }
            if (_bundy != null)
            {
                _bundy.RestoreStopDistance();
            }
            // Logged before the reset below, since the line reads the gate and control.
            BundyPlugin.Log?.LogInfo(action == "operate"
                ? SwitchOperateLine(result)
                : SwitchPrefix(_switchGate.Leaf, _switchLeafAt, _switchControl.Control) +
                  string.Format(", action=confirm, seconds={0:F1}", Time.time - _switchPhaseStartedAt) +
                  (reason != null ? ", reason=" + reason : string.Empty) +
                  ", result=" + result);
            _switchPhase = SwitchPhase.Idle;
            _switchControl = null;
            _switchGate = default(SwitchGates.Gate);
            _switchObstacles = default(SwitchGates.LeafObstacles);
        }

        /// <summary>
        /// Reports the call count and his current distance to the control.
        /// </summary>
        private string SwitchOperateLine(string result)
        {
            return SwitchPrefix(_switchGate.Leaf, _switchLeafAt, _switchControl.Control) +
                string.Format(", action=operate, calls={0}", _switchCalls) +
                string.Format(", distance={0:F2}, result={1}",
                    SwitchGates.ControlMetres(_switchControl.Control, _bundy.transform.position), result);
        }

        private static string SwitchPrefix(Collider leaf, Vector3 at, InteractTrigger control)
        {
            return "[Bundy] Switch gate: door=" + (leaf != null ? leaf.name : "<none>") +
                ", at=" + at.ToString("F1") +
                ", control=" + (control != null ? control.name : "<none>");
        }
    }
}
