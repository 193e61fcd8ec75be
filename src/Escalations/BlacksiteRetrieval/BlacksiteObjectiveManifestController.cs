/*
 * Runs the server-side guard backup response and answers questions about which objective cargo is
 * still owed and where it is delivered. RequestGuardBackup records a report point and zone and
 * commits eligible rifle guards. Later reports and TickGuardBackup pass through Retarget, which
 * keeps the point current and restarts travel only when the zone or storey really changes.
 * TickGuardBackup prunes dead guards and moves each response through
 * BlacksiteResponsePolicy.NextPhase, while TryBackupOrder turns each response into a crossing or
 * rendezvous order, replanning its goal at most once a second. The report point, the cached floor
 * and the per-guard response tables are shared state across these calls, and ReportedFloor
 * resolves the floor lazily from the current point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Contracts.Payload;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal sealed partial class BlacksiteObjectiveManifestController
    {
        private readonly BlacksiteRetrievalMissionController _mission;

        internal static int MeshToggleCallsForDiagnostics;

        private const float MeshReconcileSeconds = 1f;

        private float _nextDiscovery;

        private bool _objectiveCallOwed;

        private bool _departureConfirmed;

        private const int StorageLootCount = 4;

        private int _lootSpawned;

        private Item[] _lootChoices;

        private BlacksiteSquadPlanner _planner;

        private int _candidatePaths;

        private bool _interiorMostlyExcluded;

        private const float ObserveSeconds = 0.5f;

        private const float BarrierIdentityMetres = 0.35f;

        internal const float HandleStopDistance = 0.35f;

        internal const float PickupStopDistance = 0.3f;

        internal const float FailedStandMetres = 0.5f;

        internal const float PickupReachDistance = 0.8f;

        internal const float CargoLoadStopDistance = 0.8f;

        internal const float CargoLoadReachDistance = 1.5f;

        internal const float ContainerLockReachDistance = 1.7f;

        internal const float ContainerLockStopDistance = 0.3f;

        internal const float PlayerResponseReachDistance = 0.8f;

        internal const float BlacksitePlayerResponseStopDistance = 0.5f;

        internal const float HandleRelocationStopDistance = 0.15f;

        internal const float HandleRelocationArrivalFloor = 0.35000002f;

        internal const float HandleSettledBudget = 0.3f;

        internal const float HandleRelocationBudget = 0.39999998f;

        private const int HandleRings = 3;

        private const int HandleHeadings = 8;

        internal const float CustodyReachDistance = 1.2f;

        internal const float CustodyStopDistance = 0.9f;

        private float _nextPlayerAssignments;

        private int _playerRowsChangeCount;

        private bool _withdrawalCommitted;

        private BlacksiteFallbackMission? _fallbackLogged;

        private int _initialRaiders;

        private GameObject[] _insideSearchNodes;

        private GameObject[] _outsideSearchNodes;

        /// <summary>
        /// Caps the path queries one TryReportedFloorNode call may spend. When a fourth candidate
        /// passes every other filter, the whole search gives up rather than skipping that node.
        /// </summary>
        private const int NodeRouteQueries = 3;

        private float _routeStepOffAt;

        private BlacksiteSoldierAI _routeSlotForwardLead;

        private Vector3 _routeSlotForward;

        private BlacksiteSoldierAI _routeElected;

        private Vector3 _routeLeadGoal;

        private bool _routeHasLeadGoal;

        private bool _routeLeadGoalMissed;

        private BlacksiteSoldierAI _routeLeadHolder;

        private const float RouteSlotForwardFloor = 0.001f;

        private int _peakDeployedRaiders;

        /// <summary>
        /// Observed report position: either the reporter's remembered on-mesh position or its feet,
        /// as ReportPoint chose. It is overwritten by every retarget.
        /// </summary>
        private Vector3 _backupPoint;
        /// <summary>
        /// Floor derived from _backupPoint by ReportedFloor. It is current only while
        /// _hasBackupFloor is set.
        /// </summary>
        private Vector3 _backupFloor;
        private bool _backupOutside;
        /// <summary>
        /// _hasBackupFloor is cleared whenever the report point needs a fresh floor.
        /// _hadBackupFloor stays set once any floor was resolved, so a later failed resolution
        /// holds the old floor instead of falling back to the raw point.
        /// </summary>
        private bool _hasBackupFloor, _hadBackupFloor;
        // Whether _backupPoint is the reporter's remembered on-mesh position.
        private bool _backupPointOnMesh;
        /// <summary>
        /// Time of the last dispatch that committed at least one guard.
        /// </summary>
        private float _backupBegan;
        /// <summary>
        /// Refreshed by every report and by any combat-active member near the report.
        /// TickGuardBackup treats 35 seconds without a refresh as quiet.
        /// </summary>
        private float _backupLastThreat;
        internal const ulong NoCarrier = ulong.MaxValue;
        /// <summary>
        /// Last reporter. While it lives, TickGuardBackup re-reads its position every tick, so the
        /// report follows it.
        /// </summary>
        private BlacksiteSoldierAI _backupReporter;
        /// <summary>
        /// Returns the guard's response entry and creates it on first use, so every caller gets a
        /// live object whose phase and goal writes persist in _backupResponses.
        /// </summary>
        private BlacksiteObjectiveManifestController.BackupResponse Response(ulong id)
        {
            if (!_backupResponses.TryGetValue(id, out BackupResponse response))
            {
                _backupResponses[id] = response = new BackupResponse();
            }

            return response;
        }

        /// <summary>
        /// Reads the prior phase before any removal so the log can show it, defaulting to
        /// Dispatched when no entry exists. The id is removed from every per-guard table, so a
        /// later dispatch starts with no goal, support window or blocked cause.
        /// </summary>
        private void EndGuardBackup(ulong id, string reason)
        {
            BlacksiteBackupPhase prior = _backupResponses.TryGetValue(id, out BackupResponse r)
                ? r.Phase
                : BlacksiteBackupPhase.Dispatched;
            _backupGuards.Remove(id);
            _backupResponses.Remove(id);
            _supportUntil.Remove(id);
            _blockedSupport.Remove(id);
            _planningBlocked.Remove(id);
            BlacksiteDiagnostics.Log(
                "Backup",
                $"memberId={id}, phase={prior}, response ended: {reason}; return to rendezvous.");
        }

        /// <summary>
        /// A repeated phase is a no-op, so ticking does not wipe the goal every frame. A real
        /// change clears the goal and zeroes NextPlan, which makes the next TryBackupOrder replan
        /// immediately.
        /// </summary>
        private void SetBackupPhase(
            BlacksiteSoldierAI guard,
            BackupResponse response,
            BlacksiteBackupPhase phase,
            string why)
        {
            if (response.Phase == phase)
            {
                return;
            }

            BlacksiteDiagnostics.Log(
                "Backup",
                $"member={guard.MemberIndex}, phase {response.Phase} -> {phase}: {why}; floorY={_backupFloor.y:0.0}, outside={_backupOutside}.");
            response.Phase = phase;
            response.HasGoal = false;
            response.NextPlan = 0f;
        }

        internal bool GuardCalledIn(ulong id) => _backupGuards.Contains(id);

        /// <summary>
        /// Resolves in this order: the cached floor, a fresh resolution from _backupPoint, the
        /// previously held floor, then the raw point. For example, a report at y=12.3 with no mesh
        /// or ground nearby, after a floor at y=4.0 was held, returns y=4.0 with the source
        /// "previous".
        /// </summary>
        private Vector3 ReportedFloor()
        {
            if (_hasBackupFloor)
            {
                return _backupFloor;
            }

            if (TryReportedFloor(_backupPoint, out Vector3 refreshed, out string source))
            {
                _backupFloor = refreshed;
                _backupFloorSource = source;
                _hasBackupFloor = _hadBackupFloor = true;
                return _backupFloor;
            }

            // TryReportedFloor failed without assigning _backupFloor, so it still holds the last
            // resolved storey. Re-marking it as current stops repeated probing until the next
            // retarget clears it.
            if (_hadBackupFloor)
            {
                _backupFloorSource = "previous";
                _hasBackupFloor = true;
                BlacksiteDiagnostics.LogRateLimited(
                    "backup.floorRefused",
                    2f,
                    "Backup",
                    $"report at {_backupPoint} carries no on-mesh evidence; anchor held at floorY={_backupFloor.y:0.0}, floorSource=previous.");
                return _backupFloor;
            }

            // This is the first report and no evidence was found, so the raw point becomes the
            // floor. It is also marked as held so that later failures keep it.
            _backupFloor = _backupPoint;
            _backupFloorSource = "raw";
            _hasBackupFloor = _hadBackupFloor = true;
            return _backupFloor;
        }

        /// <summary>
        /// Tries three sources in order: the reporter's on-mesh memory as is, a navmesh sample,
        /// then supporting ground below the point. On failure floor stays equal to point with
        /// source "raw", and callers decide the fallback.
        /// </summary>
        private bool TryReportedFloor(Vector3 point, out Vector3 floor, out string source)
        {
            floor = point;
            source = "raw";
            if (_backupPointOnMesh)
            {
                source = "lastGoodNav";
                return true;
            }

            // The sample must lie within 3 m and no more than 2.5 m above or below, so a hit on
            // another storey is refused. For example, a point at y=10 with a hit at y=7.2 differs
            // by 2.8 and is rejected.
            if (NavMesh.SamplePosition(point, out NavMeshHit hit, 3f, NavMesh.AllAreas)
                && Mathf.Abs(hit.position.y - point.y) <= 2.5f)
            {
                floor = hit.position;
                source = "sample";
                return true;
            }

            // Uses the round's collider and room mask, or every layer (-1) when no round instance
            // exists.
            int bed = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : -1;
            if (BlacksitePhysicalStep.TrySupportingGround(
                point + Vector3.up * 0.05f,
                point.y,
                bed,
                out RaycastHit supported,
                out _,
                2.01f,
                1.96f))
            {
                // Only the height of the supporting hit is used; the report's horizontal position
                // is kept.
                floor = new Vector3(point.x, supported.point.y, point.z);
                source = "supportingGround";
                return true;
            }

            return false;
        }

        // The reporter's remembered on-mesh position beats its feet; without
        // one, or with one too far from where it stands, its feet are used.
        private Vector3 ReportPoint(BlacksiteSoldierAI reporter, out bool onMesh)
        {
            onMesh = false;
            Vector3 feet = reporter.transform.position;
            BlacksiteSoldierAI.BlacksiteNavigator nav = reporter.Navigator;
            if (nav == null || !nav.HasLastGoodPosition)
            {
                return feet;
            }
            // A remembered position on another storey, or too far off, is not
            // this report's floor; the reporter's own position is used instead.
            Vector3 sample = nav.LastGoodPosition;
            // Remembered positions more than 1.96 m away vertically, or more than 3 m away
            // horizontally, are refused. For example, feet at y=5 and a remembered y=7.1 differ by
            // 2.1, so the feet are used.
            if (Mathf.Abs(sample.y - feet.y) > 1.96f
                || Vector3.ProjectOnPlane(sample - feet, Vector3.up).magnitude > 3f)
            {
                return feet;
            }

            onMesh = true;
            return sample;
        }

        /// <summary>
        /// Server only, and ignored during the return, without a reporter, or when the squad is not
        /// on the moon. Every accepted call refreshes the threat time and the reporter. With guards
        /// already committed it only retargets; otherwise it starts a fresh report and dispatches
        /// every eligible rifle guard.
        /// </summary>
        internal void RequestGuardBackup(BlacksiteSoldierAI reporter, bool casualty)
        {
            if (!_mission.IsServer || Returning || reporter == null || Ship == null || !Ship.SquadOnMoon)
            {
                return;
            }

            _backupLastThreat = Time.time;
            _backupReporter = reporter;
            Vector3 point = ReportPoint(reporter, out bool onMesh);
            bool outside = BlacksiteWorld.Outside(reporter);
            if (_backupGuards.Count > 0)
            {
                Retarget(point, outside, onMesh);
                return;
            }

            _backupPoint = point;
            _backupOutside = outside;
            _backupPointOnMesh = onMesh;
            // A new report must resolve its own floor; the stale cache would pin guards to the
            // previous storey.
            _hasBackupFloor = false;
            // Refills _members, which TickGuardBackup and Retarget later read as the living squad.
            _mission.SquadDirector.CollectLivingMembers(_members);
            bool dispatched = false;
            // Eligible guards are rifle guards not aboard, not cut off from transport, not
            // carrying an objective and not stranded on the mesh.
            foreach (BlacksiteSoldierAI ally in _members.Where(s => s.IsRifleGuard && !s.HasBoardedShip && !s.HasLostTransport && !IsCarrier(s.NetworkObjectId) && !s.Navigator.IsStranded))
            {
                if (_backupGuards.Add(ally.NetworkObjectId))
                {
                    dispatched = true;
                    ally.AnnounceBackup(true);
                    Response(ally.NetworkObjectId).Phase = BlacksiteBackupPhase.Dispatched;
                    // A dispatched guard drops any objective it had only reserved, so that
                    // objective can be taken up again.
                    ReleaseReservationForBackup(ally);
                }
            }

            // When nobody is eligible, the report point and zone stay recorded but no dispatch
            // time is set and nothing is logged.
            if (!dispatched)
            {
                return;
            }

            _backupBegan = Time.time;
            // The reporter calls for backup itself unless it is a casualty. In that case the
            // nearest living member other than the reporter calls, and when there is none, nobody
            // announces.
            BlacksiteSoldierAI caller =
                !casualty
                    ? reporter
                    : _members.Where(s => s != reporter && !s.isEnemyDead).OrderBy(s => Vector3.Distance(s.transform.position, reporter.transform.position)).FirstOrDefault();
            caller?.AnnounceBackup(false);
            // ReportedFloor here resolves and caches the floor for the new report before logging
            // its source.
            BlacksiteDiagnostics.Log("Backup",
                $"dispatch guards={_backupGuards.Count}, reporter={reporter.MemberIndex}, casualty={casualty}, outside={outside}, observed={_backupPoint}, floorY={ReportedFloor().y:0.0}, floorSource={_backupFloorSource}.");
        }

        /// <summary>
        /// The point and zone always update. Small moves on the same storey keep the cached floor.
        /// A new floor is resolved otherwise, and committed guards are reset only when the zone
        /// changes or the floor changes materially.
        /// </summary>
        private void Retarget(Vector3 point, bool outside, bool onMesh)
        {
            // The old floor is read before _backupPoint is overwritten, because ReportedFloor may
            // resolve lazily from the point.
            float oldFloor = ReportedFloor().y;
            bool sameZone = outside == _backupOutside;
            _backupPoint = point;
            _backupOutside = outside;
            if (sameZone && BlacksiteResponsePolicy.OnFloor(point.y, oldFloor))
            {
                return;
            }

            _backupPointOnMesh = onMesh;
            _hasBackupFloor = false;
            // A zone change skips this test, so crossing zones always resets travel even when the
            // floor heights match.
            if (sameZone && !BlacksiteResponsePolicy.MaterialFloorChange(oldFloor, ReportedFloor().y))
            {
                return;
            }

            // A change of storey resets every committed guard, not just one not
            // yet on the report: abandoning travel to a floor nobody is on any
            // more would strand a supporter legitimately pursuing it.
            foreach (BlacksiteSoldierAI ally in _members.Where(s => _backupGuards.Contains(s.NetworkObjectId)))
            {
                // Writes the phase directly rather than through SetBackupPhase, so guards already
                // in Dispatched also lose their goal, and no per-guard log line is written.
                BackupResponse response = Response(ally.NetworkObjectId);
                response.Phase = BlacksiteBackupPhase.Dispatched;
                response.HasGoal = false;
                response.NextPlan = 0f;
                _supportUntil.Remove(ally.NetworkObjectId);
            }

            BlacksiteDiagnostics.Log(
                "Backup",
                $"contact moved to a different floor: point={point}, outside={outside}, floorY={ReportedFloor().y:0.0}, floorSource={_backupFloorSource}; travel restarted.");
        }

        /// <summary>
        /// Releases every Reserved record carried by the guard; records in other phases stay with
        /// it.
        /// </summary>
        private void ReleaseReservationForBackup(BlacksiteSoldierAI guard)
        {
            for (int a = 0; a < Records.Count; a++)
            {
                if (Records[a].CarrierId == guard.NetworkObjectId && Records[a].Phase == BlacksiteObjectivePhase.Reserved)
                {
                    Release(a, BlacksiteReleaseCause.ResponsibilityChange, "guard dispatched to backup");
                }
            }
        }

        /// <summary>
        /// Prunes guards missing from _members or dead, follows the reporter, refreshes the threat
        /// time, then advances each guard's phase. Guards are removed during the loop through
        /// EndGuardBackup.
        /// </summary>
        private void TickGuardBackup()
        {
            _backupGuards.RemoveWhere(id => !_members.Any(s => s.NetworkObjectId == id && !s.isEnemyDead));
            // The stale keys are copied out first so the dictionary is not changed while it is
            // being enumerated.
            foreach (ulong stale in _backupResponses.Keys.Where(id => !_backupGuards.Contains(id)).ToArray())
            {
                _backupResponses.Remove(stale);
            }

            if (_backupGuards.Count == 0)
            {
                return;
            }

            if (_backupReporter != null && !_backupReporter.isEnemyDead)
            {
                Retarget(
                    ReportPoint(_backupReporter, out bool reporterOnMesh),
                    BlacksiteWorld.Outside(_backupReporter),
                    reporterOnMesh);
            }

            // Any combat-active member within 18 m of the report, in the reported zone, keeps the
            // threat alive.
            if (_members.Any(s => s.isOutside == _backupOutside && s.IsObjectiveCombatActive && Vector3.Distance(s.transform.position, _backupPoint) < 18f))
            {
                _backupLastThreat = Time.time;
            }

            // The floor is resolved once per tick, after the retarget above may have changed it.
            Vector3 floor = ReportedFloor();
            // The set is copied out first because EndGuardBackup removes from _backupGuards inside
            // the loop.
            foreach (BlacksiteSoldierAI guard in _members.Where(s => _backupGuards.Contains(s.NetworkObjectId)).ToArray())
            {
                ulong id = guard.NetworkObjectId;
                if (Returning)
                {
                    EndGuardBackup(id, "extraction");
                    continue;
                }

                BackupResponse response = Response(id);
                bool reachedZone = guard.isOutside == _backupOutside;
                // reachedFloor means the right zone and within 8 m of the report. stopped means
                // the same storey and either no goal or within 2.5 m of it. quiet means 35 s since
                // the last threat; for example, a threat at t=100 is quiet at t=136.
                bool reachedFloor = reachedZone && Vector3.Distance(guard.transform.position, _backupPoint) < 8f;
                bool active = guard.IsObjectiveCombatActive;
                bool sameFloor = reachedFloor && BlacksiteResponsePolicy.OnFloor(guard.transform.position.y, floor.y);
                bool stopped = sameFloor && (!response.HasGoal || Vector3.Distance(guard.transform.position, response.Goal) < 2.5f);
                bool quiet = Time.time - _backupLastThreat > 35f;
                BlacksiteBackupPhase next = BlacksiteResponsePolicy.NextPhase(
                    response.Phase,
                    reachedZone,
                    sameFloor,
                    stopped,
                    active,
                    quiet);
                if (next == BlacksiteBackupPhase.Released)
                {
                    EndGuardBackup(id, "area checked");
                    continue;
                }
                // Engagement wins over arrival in the reason text passed along with the new phase.
                SetBackupPhase(guard, response, next,
                    active ? "engaged"
                    : reachedFloor ? "reached the reported area"
                    : "advancing");
            }
        }

        /// <summary>
        /// Returns false during the return, for guards not called in, or for guards aboard. A guard
        /// in the wrong zone gets a crossing order. Otherwise it gets a support rendezvous whose
        /// goal is replanned at most once per NextPlan interval.
        /// </summary>
        private bool TryBackupOrder(BlacksiteSoldierAI soldier, out BlacksiteMemberOrder order)
        {
            order = default;
            ulong id = soldier.NetworkObjectId;
            if (Returning || !GuardCalledIn(id) || soldier.IsAboardShip)
            {
                return false;
            }

            BackupResponse response = Response(id);
            if (soldier.isOutside != _backupOutside)
            {
                // Crossing to the other zone is travel by that zone's machinery,
                // which owns no floor; never inherit one an earlier report on
                // this storey left behind.
                response.HasGoal = false;
                response.NextPlan = 0f;
                // A guard outside heading inside infiltrates, and one inside heading out extracts.
                // The order goes to the crossing, with the report point as its second target.
                Vector3 crossing = Planner.CrossingFor(soldier);
                order = BlacksiteSquadPlanner.MakeOrder(
                    soldier.isOutside ? BlacksiteSquadOrderKind.Infiltrate : BlacksiteSquadOrderKind.Extract,
                    crossing,
                    _backupPoint);
                return true;
            }

            Vector3 floor = ReportedFloor();
            if (Time.time >= response.NextPlan)
            {
                // Replans when there is no goal, when the floor has moved more than 2 m from the
                // centre the goal was planned around, or while planning is blocked. For example, a
                // centre at y=4 and a new floor at y=8 are at least 4 m apart, so it replans.
                if (!response.HasGoal || Vector3.Distance(response.Center, floor) > 2f || _planningBlocked.ContainsKey(id))
                {
                    // The next plan is set one second ahead first; the sub-planners may shorten
                    // this to 0.2 s when the path budget refuses them.
                    response.NextPlan = Time.time + 1f;
                    response.Center = floor;
                    if (!TryFloorAnchorGoal(soldier, response, floor))
                    {
                        SelectBackupGoal(soldier, response, floor);
                    }
                }
            }

            // Without a goal the guard is ordered to its own position, holding where it stands.
            order = BlacksiteSquadPlanner.MakeOrder(
                BlacksiteSquadOrderKind.SupportRendezvous,
                response.HasGoal ? response.Goal : soldier.transform.position,
                _backupPoint);
            return true;
        }

        /// <summary>
        /// Returns true when it has handled the plan: either the budget deferred it or a floor
        /// anchor was committed. It returns false when the guard is already on the reported storey
        /// or can walk straight to the floor, which leaves slot selection to SelectBackupGoal.
        /// </summary>
        private bool TryFloorAnchorGoal(BlacksiteSoldierAI soldier, BackupResponse response, Vector3 floor)
        {
            if (!BlacksiteResponsePolicy.OffStorey(soldier.transform.position.y, floor.y))
            {
                return false;
            }

            // The floor is pulled onto the mesh within 2.5 m, or the raw floor is used when no
            // mesh is found.
            Vector3 reachable = NavMesh.SamplePosition(floor, out NavMeshHit floorHit, 2.5f, NavMesh.AllAreas)
                ? floorHit.position
                : floor;
            // With no budget left, planning retries in 0.2 s and any existing goal is kept.
            if (!SpendCandidatePath(soldier.NetworkObjectId))
            {
                response.NextPlan = Time.time + 0.2f;
                return true;
            }

            BlacksiteTraveller proof = BlacksiteTraveller.Soldier(soldier);
            bool walkable = BlacksiteReachability.Walk(in proof, soldier.transform.position, reachable).Reachable;
            if (walkable)
            {
                return false;
            }

            // A log line is written only when the goal kind changes or the goal moves more than
            // 1.8 m.
            if (!response.HasGoal || response.Kind != BlacksiteResponseGoal.FloorAnchor || Vector3.Distance(response.Goal, reachable) > 1.8f)
            {
                // One line per committed goal change; a response still asking for
                // the same anchor must not repeat it every evaluation interval.
                BlacksiteDiagnostics.Log(
                    "Backup",
                    $"member={soldier.MemberIndex}, phase={response.Phase}, goal={reachable}, floorY={floor.y:0.0}, reason={BlacksiteResponseGoal.FloorAnchor}.");
            }

            response.Goal = reachable;
            response.Kind = BlacksiteResponseGoal.FloorAnchor;
            response.HasGoal = true;
            return true;
        }

        /// <summary>
        /// Starts from a SupportPoint slot, then reads the guard's blocked cause, which is looked
        /// up after SupportPoint has run. A budget block only defers the plan. No reachable
        /// candidate falls back to a floor node, then an entrance hold, and clears the block when
        /// either succeeds. When nothing works, the committed goal is left as it was.
        /// </summary>
        private void SelectBackupGoal(BlacksiteSoldierAI soldier, BackupResponse response, Vector3 floor)
        {
            ulong id = soldier.NetworkObjectId;
            Vector3 delta = floor - soldier.transform.position;
            // delta runs from the guard to the reported floor, and the floor height is passed
            // separately to keep the slot on that storey.
            Vector3 goal = SupportPoint(soldier, floor, delta, floor.y);
            BlacksiteResponseGoal reason = BlacksiteResponseGoal.SupportSlot;
            BlacksiteBlockedCause cause = _planningBlocked.TryGetValue(id, out BlacksiteBlockedCause blocked)
                ? blocked
                : BlacksiteBlockedCause.None;

            if (cause == BlacksiteBlockedCause.PlanningBudget)
            {
                // A conservation tick, not infinite work: set the next budget
                // without repeating any of this evaluation's traversals.
                response.NextPlan = Time.time + 0.2f;
                return;
            }

            if (cause == BlacksiteBlockedCause.NoReachableCandidate)
            {
                if (TryReportedFloorNode(soldier, floor, out goal))
                {
                    reason = BlacksiteResponseGoal.FloorNode;
                    cause = BlacksiteBlockedCause.None;
                }
                else if (TryEntranceHold(soldier, out goal))
                {
                    reason = BlacksiteResponseGoal.EntranceHold;
                    cause = BlacksiteBlockedCause.None;
                }
                else
                {
                    reason = BlacksiteResponseGoal.Blocked;
                }

                if (cause == BlacksiteBlockedCause.None)
                {
                    _planningBlocked.Remove(id);
                }
            }

            if (reason == BlacksiteResponseGoal.Blocked)
            {
                // Aborting one candidate does not discard a still-valid committed goal.
                return;
            }

            // As with the floor anchor, the goal is logged only on a change of kind or a move of
            // more than 1.8 m.
            if (!response.HasGoal || response.Kind != reason || Vector3.Distance(response.Goal, goal) > 1.8f)
            {
                BlacksiteDiagnostics.Log(
                    "Backup",
                    $"member={soldier.MemberIndex}, phase={response.Phase}, goal={goal}, floorY={floor.y:0.0}, reason={reason}.");
            }

            response.Goal = goal;
            response.Kind = reason;
            response.HasGoal = true;
        }

        // Same storey, same zone, hazard-free, and proven by a bounded number
        // of path queries.
        private bool TryReportedFloorNode(BlacksiteSoldierAI soldier, Vector3 floor, out Vector3 goal)
        {
            goal = default;
            int queried = 0;
            // Node arrays are found once per zone and then reused for the controller's lifetime.
            // Destroyed entries compare null and are filtered out below.
            GameObject[] nodes = _backupOutside
                ? _outsideSearchNodes ?? (_outsideSearchNodes = GameObject.FindGameObjectsWithTag("OutsideAINode"))
                : _insideSearchNodes ?? (_insideSearchNodes = GameObject.FindGameObjectsWithTag("AINode"));
            int floorMask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : -1;
            // Candidates are those on the reported storey, tried nearest to the floor point first.
            foreach (GameObject node in nodes
                .Where(n => n != null && BlacksiteResponsePolicy.OnFloor(n.transform.position.y, floor.y))
                .OrderBy(n => Vector3.Distance(n.transform.position, floor)))
            {
                // Any hazard found within 12 m of the node rules it out.
                if (BlacksiteHazardAwareness.Nearby(node.transform.position, 12f) != null)
                {
                    continue;
                }

                // The node's authored altitude is not a route: only a point the
                // mesh holds on this storey and a body can occupy is asked of
                // the path query.
                if (!NavMesh.SamplePosition(node.transform.position, out NavMeshHit held, 1f, NavMesh.AllAreas)
                    || !BlacksiteResponsePolicy.OnFloor(held.position.y, floor.y)
                    || !BlacksitePhysicalStep.CanOccupy(soldier.transform, held.position, floorMask))
                {
                    continue;
                }

                // Reaching the query cap or an exhausted budget ends the whole search with false,
                // not just this node.
                if (queried >= NodeRouteQueries || !SpendCandidatePath(soldier.NetworkObjectId))
                {
                    return false;
                }

                queried++;
                BlacksiteTraveller proof = BlacksiteTraveller.Soldier(soldier);
                if (BlacksiteReachability.Walk(in proof, soldier.transform.position, held.position).Reachable)
                {
                    goal = held.position;
                    return true;
                }
            }

            return false;
        }

        // A fixed, path-proven point near the main entrance, ringed by member index.
        private bool TryEntranceHold(BlacksiteSoldierAI soldier, out Vector3 goal)
        {
            // Candidate holds sit on a 3 m ring around the zone's main entrance, turned 72° per
            // member index. Member 2 stands at 144°, and indices 5 apart share a spot. Each must
            // sample onto the mesh within 2 m at the entrance's height and pass a budgeted path
            // check.
            goal = _backupOutside ? _mission.SquadDirector.OutsideMainEntrance : _mission.SquadDirector.InsideMainEntrance;
            if (!NavMesh.SamplePosition(
                    goal + Quaternion.Euler(0f, soldier.MemberIndex * 72f, 0f) * Vector3.forward * 3f,
                    out NavMeshHit hit,
                    2f,
                    NavMesh.AllAreas)
                || !BlacksiteResponsePolicy.OnFloor(hit.position.y, goal.y)
                || !SpendCandidatePath(soldier.NetworkObjectId))
            {
                return false;
            }

            BlacksiteTraveller proof = BlacksiteTraveller.Soldier(soldier);
            if (!BlacksiteReachability.Walk(in proof, soldier.transform.position, hit.position).Reachable)
            {
                return false;
            }

            goal = hit.position;
            return true;
        }

        /// <summary>
        /// True while any staged primary delivery other than a witness is not yet held by the crew.
        /// </summary>
        internal bool PrimaryAwaitingPickup
        {
            get
            {
                for (int a = 0; a < Records.Count; a++)
                {
                    if (StagedPrimaryDelivery(Records[a]) && !CrewHoldsObjective(Records[a]))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        internal bool CargoOwed(BlacksiteObjectiveSnapshot r) => CargoOwed(r, Resolve(r.ObjectId));

        /// <summary>
        /// <see cref="CargoOwed(BlacksiteObjectiveSnapshot)"/> with the object
        /// already resolved.
        /// </summary>
        private static bool CargoOwed(BlacksiteObjectiveSnapshot r, NetworkObject obj) =>
            r.Kind != BlacksiteObjectiveKind.Witness
            && r.Kind != BlacksiteObjectiveKind.Loot
            && obj != null
            && r.Phase != BlacksiteObjectivePhase.Loaded
            && r.Phase != BlacksiteObjectivePhase.Extracted
            && r.Phase != BlacksiteObjectivePhase.Unavailable
            && BlacksiteWorld.Outside(obj, r.Outside)
            && !CrewSecured(obj.GetComponent<GrabbableObject>());

        internal bool AnyCargoOwed
        {
            get
            {
                for (int a = 0; a < Records.Count; a++)
                {
                    if (CargoOwed(Records[a]))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        // Owed cargo other than the payload, leaving out staged cargo while the
        // ship hovers.
        internal bool CargoOwedIntoCrate
        {
            get
            {
                for (int a = 0; a < Records.Count; a++)
                {
                    BlacksiteObjectiveSnapshot r = Records[a];
                    // Payload records are excluded, and staged records are skipped only while the
                    // ship hovers.
                    if (r.Kind != BlacksiteObjectiveKind.Payload
                        && (r.Phase != BlacksiteObjectivePhase.Staged || Ship == null || !Ship.IsHovering)
                        && CargoOwed(r))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// at starts at the object's position, or at the record's when the object is gone. A
        /// payload uses its live row position against the payload lift reach, and other cargo uses
        /// the cable hook reach. Returns false without a ship or when nothing is owed.
        /// </summary>
        private bool WithinLiftReach(BlacksiteObjectiveSnapshot r, NetworkObject obj, out Vector3 at)
        {
            at = obj != null ? obj.transform.position : r.Position;
            if (Ship == null || !CargoOwed(r, obj))
            {
                return false;
            }

            if (r.Kind != BlacksiteObjectiveKind.Payload)
            {
                return Ship.WithinCableHookReach(at);
            }

            if (!TryLiveRow(r.ObjectId, out BlacksiteWorldRow live))
            {
                return false;
            }

            at = live.Position;
            return Ship.WithinPayloadLiftReach(at);
        }

        /// <summary>
        /// Primary kinds other than witnesses and payloads are walked aboard.
        /// </summary>
        private static bool WalksCargoAboard(BlacksiteObjectiveKind kind) =>
            IsPrimaryObjective(kind) && kind != BlacksiteObjectiveKind.Witness && kind != BlacksiteObjectiveKind.Payload;

        private static bool StagedPrimaryDelivery(BlacksiteObjectiveSnapshot r) =>
            IsPrimaryObjective(r.Kind) && r.Kind != BlacksiteObjectiveKind.Witness && r.Phase == BlacksiteObjectivePhase.Staged;

        /// <summary>
        /// A missing object counts as not held. Otherwise it is held when a player carries it, the
        /// crew has secured it, or its cart is attached.
        /// </summary>
        private bool CrewHoldsObjective(BlacksiteObjectiveSnapshot r)
        {
            NetworkObject obj = Resolve(r.ObjectId);
            if (obj == null)
            {
                return false;
            }

            GrabbableObject g = obj.GetComponent<GrabbableObject>();
            if (g != null && (PlayerHeld(g) || CrewSecured(g)))
            {
                return true;
            }

            PayloadCartController cart = obj.GetComponent<PayloadCartController>();
            return cart != null && cart.IsAttached;
        }

        /// <summary>
        /// The grouping is: walked-aboard kinds, or, during the return, optional cargo that is not
        /// merely reserved. Either way the record must not be finished, and the ship must be
        /// grounded and retaining cargo aboard.
        /// </summary>
        private bool RetainedCargoDelivery(BlacksiteObjectiveSnapshot r) =>
            (WalksCargoAboard(r.Kind)
                || Returning
                && OptionalCargo(r.Kind)
                && r.Phase != BlacksiteObjectivePhase.Reserved)
                && r.Phase != BlacksiteObjectivePhase.Loaded
                && r.Phase != BlacksiteObjectivePhase.Extracted
                && r.Phase != BlacksiteObjectivePhase.Unavailable
                && Ship != null
                && !Ship.IsHovering
                && Ship.CargoRetainedAboard;

        /// <summary>
        /// Optional cargo is any non-primary kind except loot.
        /// </summary>
        private static bool OptionalCargo(BlacksiteObjectiveKind kind) =>
            !IsPrimaryObjective(kind) && kind != BlacksiteObjectiveKind.Loot;

        // Retained cargo loads at the hull, a grounded payload goes to the
        // magnet dock, and everything else to the cargo loading position.
        internal Vector3 CargoDeliveryPoint(BlacksiteObjectiveSnapshot r)
        {
            // Retained delivery is tested first, so a grounded ship retaining cargo sends
            // walked-aboard kinds to the hull ahead of the other two points.
            if (RetainedCargoDelivery(r))
            {
                return Ship.RetainedCargoLoadingPosition;
            }

            if (r.Kind == BlacksiteObjectiveKind.Payload && !Ship.IsHovering)
            {
                return Ship.MagnetDockApproach;
            }

            return Ship.CargoLoadingPosition;
        }

        /// <summary>
        /// Publishes a server leg for the cart that ends at the record's delivery point.
        /// </summary>
        internal TelviVia.Contracts.Payload.PayloadCartLeg CartLeg(
            BlacksiteObjectiveSnapshot r,
            TelviVia.Contracts.Payload.PayloadCartController cart) =>
            cart.PublishNpcLegServer(CargoDeliveryPoint(r), true);

        // A payload counts as loaded only once the ship's magnet holds it.
        private bool CargoContains(BlacksiteObjectiveSnapshot r, Vector3 position)
        {
            // The checks run in order: payload by magnet, witness by cargo volume or boarding
            // area, then any cable hold, and finally the container or regular cargo volume chosen
            // by the record's ContainerCargo flag.
            if (r.Kind == BlacksiteObjectiveKind.Payload)
            {
                return Resolve(r.ObjectId)?.GetComponent<PayloadCartController>() is { } cart
                    && cart.IsOnBlacksiteMagnet(Ship.NetworkObjectId);
            }

            if (r.Kind == BlacksiteObjectiveKind.Witness)
            {
                return Ship.ContainsCargo(position)
                    || BlacksiteShipNavigation.InBoardingArea(Ship.transform, position);
            }

            if (Ship.CableHolds(r.ObjectId))
            {
                return true;
            }

            return r.ContainerCargo ? Ship.ContainsContainerCargo(position) : Ship.ContainsCargo(position);
        }
    }
}
