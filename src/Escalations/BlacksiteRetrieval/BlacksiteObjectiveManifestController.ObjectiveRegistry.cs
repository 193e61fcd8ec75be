/*
 * Keeps the server-side registry of raid objectives: per-object attempt histories, duty jobs and
 * resource leases, loot placed into cargo slots, and the choice of which soldier carries each
 * objective. Records is the shared list most methods scan, and _jobs and _attempts are keyed by
 * the object's network id. Opening an attempt goes through BeginAttempt or Job, and ending one
 * goes through CloseAttempt, which always clears the per-object approach and lease state.
 * CleanupServer releases held objectives before it wipes planning state with ClearDutyJobs.
 * Reachability helpers route on the navmesh and fall back to straight-line distance when no
 * complete path exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.ShadowRaid;
using TelviVia.Contracts.Survey;
using TelviVia.Facility.Interior;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal sealed partial class BlacksiteObjectiveManifestController
    {
        /// <summary>
        /// Runs only on the server. It releases every still-held objective first, then clears
        /// witness holds and duty jobs, and finally reconciles drive carriers and refreshes the
        /// replica.
        /// </summary>
        internal void CleanupServer()
        {
            if (!_mission.IsServer) return;
            for (int i = 0; i < Records.Count; i++)
            {
                BlacksiteObjectiveSnapshot record = Records[i];
                // The pattern `Carried or Loaded` is tested first, so only held records whose
                // network object still resolves are released with the MissionEnded cause.
                if (record.Phase is BlacksiteObjectivePhase.Carried or BlacksiteObjectivePhase.Loaded && Resolve(record.ObjectId) != null)
                    Release(i, BlacksiteReleaseCause.MissionEnded, "mission cleanup", null, false, null);
            }
            ReleaseWitnessHoldsServer();
            ClearDutyJobs();
            ReconcileDriveCarriers();
            LateUpdateReplica();
        }

        private void SpawnNextStorageLoot()
        {
            // The loot pool is built once and cached. It keeps one-handed scrap that has a spawn
            // prefab and lacks the LungProp, SurveyDroneItem and BreachHardDriveItem components. A
            // missing item list yields an empty array, and because ??= only fires on null, that
            // empty pool stays cached.
            _lootChoices ??= StartOfRound.Instance?.allItemsList?.itemsList?.Where(i =>
                i != null && i.isScrap && i.spawnPrefab != null && !i.twoHanded && i.spawnPrefab.GetComponent<LungProp>() == null
                && i.spawnPrefab.GetComponent<SurveyDroneItem>() == null && i.spawnPrefab.GetComponent<BreachHardDriveItem>() == null).ToArray() ?? Array.Empty<Item>();
            // With nothing to spawn, the counter is set to StorageLootCount, which marks the loot
            // quota as filled.
            if (_lootChoices.Length == 0) { _lootSpawned = StorageLootCount; return; }
            // The slot is taken before the increment, so the first call uses slot 0. The counter
            // still advances if the prefab turns out to lack its network or grab component below.
            int slot = _lootSpawned++;
            // Integer Random.Range excludes its upper bound, so each item in the pool can be
            // picked.
            Item item = _lootChoices[UnityEngine.Random.Range(0, _lootChoices.Length)];
            Transform anchor = Ship.CargoAnchor(slot, BlacksiteObjectiveKind.Loot);
            GameObject item_instance = UnityEngine.Object.Instantiate(item.spawnPrefab, anchor.position, anchor.rotation);
            NetworkObject network = item_instance.GetComponent<NetworkObject>();
            GrabbableObject grabbable = item_instance.GetComponent<GrabbableObject>();
            if (network == null || grabbable == null) { UnityEngine.Object.Destroy(item_instance); return; }
            grabbable.itemProperties = item;
            network.Spawn(false);
            // Adding one to maxValue makes the integer range include the maximum. Mathf.Max then
            // floors the result at 1, so an item with minValue 0 and maxValue 0 is published worth
            // 1.
            ContractScrapValueSync.PublishServer(grabbable, Mathf.Max(1, UnityEngine.Random.Range(item.minValue, item.maxValue + 1)), false);
            grabbable.isInFactory = false;
            // Add appends the record, so the new loot record is the last entry. Its phase and slot
            // are set on the local record and then written back to Records at that index.
            Add(network, BlacksiteObjectiveKind.Loot);
            int index = Records.Count - 1;
            var record = Records[index];
            record.Phase = BlacksiteObjectivePhase.Loaded;
            record.Slot = slot;
            Records[index] = record;
        }

        /// <summary>
        /// Caps candidate path planning per frame: 24 paths across all members and 4 per member.
        /// The counters reset when Time.frameCount changes. A refused request spends nothing and
        /// marks the member as blocked by PlanningBudget, so a fifth request from one member in the
        /// same frame returns false.
        /// </summary>
        private bool SpendCandidatePath(ulong member)
        {
            if (_candidatePathFrame != Time.frameCount) { _candidatePathFrame = Time.frameCount; _candidatePaths = 0; _memberCandidatePaths.Clear(); }
            if (!_memberCandidatePaths.TryGetValue(member, out int used)) used = 0;
            if (_candidatePaths >= 24 || used >= 4)
            {
                _planningBlocked[member] = BlacksiteBlockedCause.PlanningBudget;
                return false;
            }
            _candidatePaths++;
            _memberCandidatePaths[member] = used + 1;
            return true;
        }

        internal bool TryGetOrder(BlacksiteSoldierAI soldier, out BlacksiteMemberOrder order)
        {
            return Planner.TryGetOrder(soldier, out order);
        }

        /// <summary>
        /// Holds the last entrance reachability tally that TickInteriorReachability accepted.
        /// ClearDutyJobs resets it to zero.
        /// </summary>
        internal int InteriorTilesEvaluated { get; private set; }
        internal int InteriorTilesReachable { get; private set; }
        internal bool InteriorMostlyExcluded => _interiorMostlyExcluded;

        /// <summary>
        /// Pulls the entrance reachability tally and does work only when the counts differ from the
        /// cached pair. It logs only when the policy judges the interior mostly excluded. The
        /// report gate is keyed by the text "evaluated/reachable", and the folded count it returns
        /// goes into the log.
        /// </summary>
        private void TickInteriorReachability()
        {
            InteriorAnchorService.GetEntranceReachabilityTally(out int evaluated, out int reachable);
            if (evaluated == InteriorTilesEvaluated && reachable == InteriorTilesReachable) return;
            InteriorTilesEvaluated = evaluated;
            InteriorTilesReachable = reachable;
            _interiorMostlyExcluded = BlacksiteInteriorReachability.MostlyExcluded(evaluated, reachable);
            if (!_interiorMostlyExcluded) return;
            if (!_interiorScanGate.ShouldReport(0, $"{evaluated}/{reachable}", out int folded)) return;
            BlacksiteDiagnostics.Log(
                "Interior",
                $"tiles={evaluated}, reachable={reachable}, excluded={evaluated - reachable}, floors={InteriorFloors()}, folded={folded}");
        }

        /// <summary>
        /// Groups indoor objective heights into floors. The first record that
        /// BlacksiteResponsePolicy.OnFloor does not match against a known floor starts a new one.
        /// Outdoor records and records at the origin are skipped as having no usable position.
        /// </summary>
        private string InteriorFloors()
        {
            var floors = new List<float>();
            var rendered = new System.Text.StringBuilder();
            foreach (BlacksiteObjectiveSnapshot row in Records)
            {
                BlacksiteObjectiveSnapshot record = row;
                if (record.Outside || record.Position.sqrMagnitude <= 0f) continue;
                bool known = false;
                for (int i = 0; i < floors.Count; i++)
                {
                    if (!BlacksiteResponsePolicy.OnFloor(record.Position.y, floors[i])) continue;
                    known = true; break;
                }
                if (known) continue;
                floors.Add(record.Position.y);
                if (rendered.Length > 0) rendered.Append(' ');
                // Each floor is rendered as its height with one decimal, tagged reachable when an
                // entrance path distance exists. For example, one reachable floor at height -20.13
                // gives "-20.1:reachable".
                rendered.Append(record.Position.y.ToString("0.0"))
                    .Append(InteriorAnchorService.TryGetEntrancePathDistance(record.Position, out _) ? ":reachable" : ":excluded");
            }
            return rendered.Length > 0 ? rendered.ToString() : "none";
        }

        /// <summary>
        /// Resets all planning, job, support, patrol and route state.
        /// </summary>
        private void ClearDutyJobs()
        {
            Planner.Clear();
            _jobs.Clear(); _attempts.Clear(); _backupGuards.Clear(); _backupResponses.Clear(); _backupReporter = null;
            _hasBackupFloor = _hadBackupFloor = _backupPointOnMesh = false; _backupFloorSource = "none"; _interiorScanGate.Reset();
            InteriorTilesEvaluated = InteriorTilesReachable = 0; _interiorMostlyExcluded = false;
            // Setting _candidatePathFrame to -1 means it can never equal Time.frameCount, which
            // forces SpendCandidatePath to reset its budget on the next call.
            ClearPlayerResponses(); _supportPoints.Clear(); _supportCenters.Clear(); _supportUntil.Clear(); _supportCursor.Clear(); _supportMisses.Clear(); _blockedSupport.Clear(); _supportFallback.Clear(); _patrolPoints.Clear(); _guardDuty.Clear(); _patrolSource.Clear(); _searchRoutes.Clear(); _planningBlocked.Clear(); _operatorLane.Clear(); _memberCandidatePaths.Clear(); _candidatePathFrame = -1; _visited.Clear(); _insideSearchNodes = null; _outsideSearchNodes = null; _regroupUntil[0]=_regroupUntil[1]=0f; _focusLogged.Clear();
            // A value of -1 for the frame, version and tile markers makes the next route tick
            // treat every input as changed.
            _routeTickFrame = -1; _routeVersionSeen = -1; _routeObjectiveTile = -1; _routeEnteredFrom = -1;
            _routeRaiders.Clear(); _routeMemberPositions.Clear(); _routeStepOffAt = 0f; _routeColumns.Clear();
            _routeCornerClaims.Clear(); _routeHasLeadGoal = false; _routeLeadGoal = Vector3.zero;
            _routeLeadGoalMissed = false; _routeLeadHolder = _routeElected = null;
        }

        internal string GuardPostSource(ulong member) => _patrolSource.TryGetValue(member, out string source) ? source : "none";

        private Vector3 GuardPatrolPoint(BlacksiteSoldierAI soldier) => Planner.GuardPatrolPoint(soldier);
        private Vector3 BoardingApproach() => Ship.BoardingLinkStart;
        /// <summary>
        /// Lets an object be observed at most once every ObserveSeconds. A true result pushes the
        /// next allowed time forward, and a false result leaves it unchanged.
        /// </summary>
        private bool ObserveNow(ulong objectId) { if (_jobObserveAt.TryGetValue(objectId, out float at) && Time.time < at) return false; _jobObserveAt[objectId] = Time.time + ObserveSeconds; return true; }
        /// <summary>
        /// Get-or-create. ObjectiveAttemptHistory below is the read-only form and returns null when
        /// no history exists.
        /// </summary>
        private BlacksiteObjectiveAttempts Attempts(ulong objectId) { if(!_attempts.TryGetValue(objectId,out var attempts)) _attempts[objectId]=attempts=new BlacksiteObjectiveAttempts(); return attempts; }
        internal BlacksiteObjectiveAttempts ObjectiveAttemptHistory(ulong objectId) => _attempts.TryGetValue(objectId, out var attempts) ? attempts : null;
        /// <summary>
        /// Always returns a job with an open attempt. When none is open, it opens one owned by the
        /// record's current carrier and logs that the attempt was opened implicitly.
        /// </summary>
        private BlacksiteRaidJob Job(BlacksiteObjectiveSnapshot record)
        {
            if (!_jobs.TryGetValue(record.ObjectId, out var job)) _jobs.Add(record.ObjectId, job = new BlacksiteRaidJob());
            if (!job.AttemptOpen) { BeginAttempt(record, record.CarrierId); BlacksiteDiagnostics.Log("Job", $"object={record.ObjectId}, observed with no open attempt; opened attempt={job.Generation}."); }
            return job;
        }
        /// <summary>
        /// Clears the holder track and holder route for the object, so each new attempt starts
        /// without the previous holder's progress data.
        /// </summary>
        private void BeginAttempt(BlacksiteObjectiveSnapshot record, ulong owner)
        {
            if (!_jobs.TryGetValue(record.ObjectId, out var job)) _jobs.Add(record.ObjectId, job = new BlacksiteRaidJob());
            job.BeginAttempt(owner, Time.time, BlacksiteJobKind.Objective);
            _holderTrack.Remove(record.ObjectId); _holderRoutes.Remove(record.ObjectId);
        }
        /// <summary>
        /// Closing an attempt that is not open can never count as Failed; it is downgraded to
        /// Interrupted. The job is finished only when its attempt was open, with success only for
        /// Completed. The history and the per-object state are closed either way.
        /// </summary>
        private BlacksiteObjectiveAttempts CloseAttempt(ulong objectId, BlacksiteAttemptOutcome outcome)
        {
            BlacksiteObjectiveAttempts attempts = Attempts(objectId);
            bool wasOpen = _jobs.TryGetValue(objectId, out BlacksiteRaidJob job) && job.AttemptOpen;
            if (!wasOpen && outcome == BlacksiteAttemptOutcome.Failed) outcome = BlacksiteAttemptOutcome.Interrupted;
            if (wasOpen) job.Finish(outcome == BlacksiteAttemptOutcome.Completed);
            attempts.Close(outcome); ClearAttemptState(objectId);
            return attempts;
        }

        /// <summary>
        /// The carrier soldier, the job's open flag and its generation are captured before closing,
        /// because closing clears the object's state. The log therefore describes the attempt that
        /// just ended, and it is written only if that attempt was open.
        /// </summary>
        private BlacksiteObjectiveAttempts CloseAttempt(BlacksiteObjectiveSnapshot record, BlacksiteAttemptOutcome outcome, BlacksiteObjectiveCloseCause cause)
        {
            ulong carrier = record.CarrierId;
            _jobs.TryGetValue(record.ObjectId, out BlacksiteRaidJob closing);
            bool hadOpenAttempt = closing != null && closing.AttemptOpen;
            int openGeneration = closing != null ? closing.Generation : 0;
            BlacksiteSoldierAI removed = Soldier(carrier);
            BlacksiteObjectiveAttempts attempts = CloseAttempt(record.ObjectId, outcome);
            if (hadOpenAttempt) LogObjectiveClosed(record, removed, closing, openGeneration, outcome, cause, attempts);
            return attempts;
        }

        /// <summary>
        /// Copies the last standing point and approach refusal into the closed maps before the live
        /// entries are removed, so ClosedStandingPoint and ClosedApproachRefusal can still report
        /// them. A blank refusal is stored as "none".
        /// </summary>
        private void ClearAttemptState(ulong objectId)
        {
            _closedStandingPoint[objectId] = _pickupApproaches.TryGetValue(objectId, out Vector3 closedStanding)
                ? closedStanding : (Vector3?)null;
            _closedApproachRefusal[objectId] = _lastApproachRefusal.TryGetValue(objectId, out string closedRefusal) && !string.IsNullOrWhiteSpace(closedRefusal)
                ? closedRefusal : "none";
            _pickupAt.Remove(objectId); _pickupApproaches.Remove(objectId);
            _approachTargets.Remove(objectId); _approachOwners.Remove(objectId); _approachRetry.Remove(objectId);
            _approachBarrier.Remove(objectId); _lastApproachRefusal.Remove(objectId);
            _lastPickupRejection.Remove(objectId); _handleAnswers.Remove(objectId);
            _pickupProbeFailures.Remove(objectId);
            BlacksiteResourceBroker broker = Broker;
            if (broker != null)
            {
                var consumer = BlacksiteResourceKey.Objective(objectId);
                var board = BlacksiteResourceKey.ObjectiveBoard();
                ulong releasedCarrier = 0;
                // The lease holder of the objective consumer is released from the board first. Its
                // id is remembered so the record's carrier is not released a second time.
                if (broker.TryGetHolder(consumer, out BlacksiteResourceLease held) && held.Holder != 0)
                    broker.Release(board, releasedCarrier = held.Holder);
                for (int i = 0; i < Records.Count; i++)
                {
                    if (Records[i].ObjectId != objectId) continue;
                    ulong carrier = Records[i].CarrierId;
                    // Only the first record with this object id is checked, and only a real
                    // carrier that was not already released is freed.
                    if (carrier != NoCarrier && carrier != releasedCarrier) broker.Release(board, carrier);
                    break;
                }
                broker.Forget(consumer);
            }
            _jobGoals.Remove(objectId); _jobGoalCrossings.Remove(objectId);
            _retargetLogAt.Remove(objectId); _jobGoalTargets.Remove(objectId);
            _jobBarriers.Remove(objectId); _witnessPointLogAt.Remove(objectId);
        }

        /// <summary>
        /// Routes as an indoor soldier over every navmesh area except area 25. An incomplete path
        /// reports the straight-line distance and clears complete, so callers can tell the two
        /// cases apart.
        /// </summary>
        private static float RouteDistance(Vector3 from, Vector3 goal, out bool complete) { var verdict = BlacksiteReachability.Route(BlacksiteTraveller.Soldier(false, NavMesh.AllAreas & ~(1 << 25)), from, goal); complete = verdict.Reachable; return complete ? verdict.Distance : Vector3.Distance(from, goal); }
        private static float RouteDistance(Vector3 from, Vector3 goal) => BlacksiteReachability.Route(BlacksiteTraveller.Soldier(false, NavMesh.AllAreas & ~(1 << 25)), from, goal).ReportedRemaining;
        private static string RouteText(float metres) => float.IsNaN(metres) ? "none" : metres.ToString("0.00");

        private BlacksiteSoldierAI SelectOperator(BlacksiteObjectiveSnapshot record, IEnumerable<BlacksiteSoldierAI> candidates)
            => BestOperator(record, candidates, out _);

        /// <summary>
        /// Returns the eligible soldier with the lowest score, or null when the object's attempts
        /// are marked stuck or no one qualifies. bestScore stays positive infinity when nothing
        /// qualifies.
        /// </summary>
        private BlacksiteSoldierAI BestOperator(
            BlacksiteObjectiveSnapshot record,
            IEnumerable<BlacksiteSoldierAI> candidates,
            out float bestScore)
        {
            BlacksiteSoldierAI best = null;
            bestScore = float.PositiveInfinity;
            bool cargoAssignment = Returning && CargoOwed(record);
            if (_attempts.TryGetValue(record.ObjectId, out var attempts) && attempts.Stuck) return null;
            foreach (BlacksiteSoldierAI soldier in candidates)
            {
                // Because && binds tighter than ||, a withdrawing soldier stays eligible only when
                // the team is returning and the record owes cargo.
                if (soldier == null || soldier.isEnemyDead || soldier.IsShipGuard || GuardCalledIn(soldier.NetworkObjectId)
                    || soldier.IsRaidWithdrawing && !cargoAssignment || soldier.HasLostTransport || soldier.ReplicatedStunned
                    || soldier.HasBoardedShip || soldier.IsObjectiveCombatActive || HasPlayerResponse(soldier)) continue;
                float score = OperatorScoreOf(record, soldier);
                if (score < bestScore) { best = soldier; bestScore = score; }
            }
            return best;
        }

        /// <summary>
        /// A soldier in the objective's world is scored on the route to the objective itself.
        /// Otherwise the route runs to the main entrance on the soldier's own side, and the policy
        /// weighs completeness, distance and world.
        /// </summary>
        private float OperatorScoreOf(BlacksiteObjectiveSnapshot record, BlacksiteSoldierAI soldier)
        {
            bool sameWorld = soldier.isOutside == ObjectiveWorld(record);
            Vector3 target = sameWorld ? record.Position
                : soldier.isOutside ? _mission.SquadDirector.OutsideMainEntrance : _mission.SquadDirector.InsideMainEntrance;
            float routed = RouteDistance(soldier.transform.position, target, out bool complete);
            return BlacksiteObjectivePolicy.OperatorScore(complete, routed, sameWorld);
        }

        /// <summary>
        /// Considers a transfer only when the holder is in the other world, has held the job for at
        /// least 8 seconds, and has no committed traversal. Calling Job here can open an attempt as
        /// a side effect.
        /// </summary>
        private bool ShouldTransfer(BlacksiteObjectiveSnapshot record, BlacksiteSoldierAI owner)
        {
            BlacksiteRaidJob job = Job(record);
            bool recordOutside = ObjectiveWorld(record);
            if (owner.isOutside == recordOutside || Time.time - job.AssignedAt < 8f
                || owner.HasCommittedJobTraversal) return false;
            BlacksiteSoldierAI candidate = BestOperator(record,
                _members.Where(s => s != owner && s.isOutside == recordOutside && !IsCarrier(s.NetworkObjectId) && !IsOccupiedByOwnSurvival(s) && !s.Navigator.IsStranded),
                out float candidateScore);
            float holderScore = candidate != null ? OperatorScoreOf(record, owner) : float.NaN;
            // The challenger must beat the holder by more than 0.5. For example, a challenger at
            // 10.2 against a holder at 10.6 is declined, because 10.2 is not below 10.1. When
            // there is no challenger, holderScore stays NaN and no transfer occurs.
            bool transfer = candidate != null && candidateScore < holderScore - 0.5f;
            if (!transfer) NoteTransferDeclined(record, owner, job, candidate, candidateScore, holderScore);
            return transfer;
        }
        private void NoteTransferDeclined(
            BlacksiteObjectiveSnapshot record,
            BlacksiteSoldierAI owner,
            BlacksiteRaidJob job,
            BlacksiteSoldierAI challenger,
            float challengerScore,
            float holderScore)
        {
            // Logged at most every 2 seconds per object through a key built from the object id.
            // Scores print as "none" when there is no challenger.
            if (!BlacksiteDiagnostics.Enabled) return;
            BlacksiteDiagnostics.LogRateLimited(
                $"job.transfer.{record.ObjectId}",
                2f,
                "Job",
                $"object={record.ObjectId}, member={owner.MemberIndex}, attempt={job.Generation}"
                + ", event=transferDeclined, reason=" + (challenger == null
                    ? "no assignable operator in the target world"
                    : "no operator the board would rank ahead of the holder")
                + ", challenger=" + (challenger != null ? challenger.MemberIndex.ToString() : "none")
                + ", challengerScore=" + (challenger != null ? challengerScore.ToString("0.00") : "none")
                + ", holderScore=" + (challenger != null ? holderScore.ToString("0.00") : "none")
                + $", margin={0.5f:0.00}"
                + $", phase={job.Phase}, sinceProgress={Time.time - job.LastProgressAt:0.00}.");
        }

        /// <summary>
        /// Maps the objective kind to a goal label. A ShadowDrive is "ContainerLock" while the
        /// expected container or the secondary crate is found closed, and "Item" otherwise.
        /// containerOpen reports "False" if either is closed, the found one's state otherwise, and
        /// "none" when neither is found.
        /// </summary>
        private string ObjectiveGoalKind(BlacksiteObjectiveSnapshot record, out string containerOpen)
        {
            containerOpen = "none";
            if (record.Kind == BlacksiteObjectiveKind.Payload) return "Handle";
            if (record.Kind == BlacksiteObjectiveKind.Witness) return "Witness";
            if (record.Kind != BlacksiteObjectiveKind.ShadowDrive) return "Item";
            BreachContainerController container = BreachContainerController.FindByNetworkId(_mission.ExpectedTargetNetworkId);
            ShadowRaidCargoCrate secondaryCrate = Resolve(_mission.SecondaryTargetNetworkId)?.GetComponent<ShadowRaidCargoCrate>();
            if (container != null && !container.IsOpen) containerOpen = "False";
            else if (secondaryCrate != null && !secondaryCrate.Opened) containerOpen = "False";
            else if (container != null) containerOpen = container.IsOpen.ToString();
            else if (secondaryCrate != null) containerOpen = secondaryCrate.Opened.ToString();
            return (container != null && !container.IsOpen) || (secondaryCrate != null && !secondaryCrate.Opened) ? "ContainerLock" : "Item";
        }

        /// <summary>
        /// Counts members that are present, alive and not ship guards.
        /// </summary>
        private int AliveRaiders
        {
            get
            {
                int alive = 0;
                for (int i = 0; i < _members.Count; i++)
                {
                    BlacksiteSoldierAI member = _members[i];
                    if (member != null && !member.IsShipGuard && !member.isEnemyDead) alive++;
                }
                return alive;
            }
        }

        /// <summary>
        /// Returns -1 until _startedAt holds a non-negative start time.
        /// </summary>
        private float MissionSeconds => _startedAt >= 0f ? Time.time - _startedAt : -1f;
        private Vector3? ClosedStandingPoint(ulong objectId) => _closedStandingPoint.TryGetValue(objectId, out Vector3? point) ? point : null;
        private string ClosedApproachRefusal(ulong objectId) => _closedApproachRefusal.TryGetValue(objectId, out string reason) ? reason : "none";

        /// <summary>
        /// Starts from the main entrance on the requested side, snapped to the navmesh within 0.5
        /// when possible. If the route to the point is planned, the route's entry position is
        /// returned; otherwise the snapped origin is returned.
        /// </summary>
        internal Vector3 ReachabilityOrigin(Vector3 point, bool outside)
        {
            Vector3 origin = outside ? _mission.SquadDirector.OutsideMainEntrance : _mission.SquadDirector.InsideMainEntrance;
            if (NavMesh.SamplePosition(origin, out NavMeshHit sampled, 0.5f, NavMesh.AllAreas)) origin = sampled.position;
            BlacksiteRouteVerdict verdict = BlacksiteReachability.Route(BlacksiteTraveller.Soldier(outside, NavMesh.AllAreas & ~(1 << 25)), origin, point);
            return verdict.Planned ? new Vector3(verdict.EntryX, verdict.EntryY, verdict.EntryZ) : origin;
        }

        /// <summary>
        /// The standing point is the recorded pickup approach, or else the support floor snapped
        /// within 0.5. With neither, the verdict is NoPath without any routing. Otherwise the route
        /// uses the holder's own traveller, with the goal side set by the objective's world.
        /// </summary>
        private BlacksiteRouteVerdict HolderReach(BlacksiteObjectiveSnapshot record, BlacksiteSoldierAI holder, out Vector3? standing)
        {
            standing = _pickupApproaches.TryGetValue(record.ObjectId, out Vector3 approached) ? approached : (Vector3?)null;
            if (!standing.HasValue && NavMesh.SamplePosition(SupportFloor(record), out NavMeshHit open, 0.5f, NavMesh.AllAreas))
                standing = open.position;
            if (!standing.HasValue) return BlacksiteRouteVerdict.Unsupported(BlacksiteRouteGap.NoPath);
            return BlacksiteReachability.Route(
                BlacksiteTraveller.Soldier(holder),
                holder.transform.position,
                standing.Value,
                goalOutside: ObjectiveWorld(record));
        }

        /// <summary>
        /// Refreshes discovery first. A record not marked Unavailable counts as already replaced,
        /// and next keeps its own id.
        /// </summary>
        private void EscalateUnreachable(BlacksiteObjectiveSnapshot record, BlacksiteRaidJob job, BlacksiteSoldierAI holder, in BlacksiteRouteVerdict route, Vector3? standing)
        {
            ulong objectId = record.ObjectId;
            Discover();
            ulong next = objectId;
            bool replaced = record.Phase != BlacksiteObjectivePhase.Unavailable;
            foreach (BlacksiteObjectiveSnapshot candidate in Records)
            {
                // The replacement must share the kind, be neither Unavailable nor Extracted, and
                // still resolve to an object. The first one found wins, and when none is found
                // fallback objectives are discovered.
                if (replaced || candidate.ObjectId == objectId || candidate.Kind != record.Kind
                    || candidate.Phase == BlacksiteObjectivePhase.Unavailable
                    || candidate.Phase == BlacksiteObjectivePhase.Extracted || Resolve(candidate.ObjectId) == null) continue;
                next = candidate.ObjectId; replaced = true; break;
            }
            if (!replaced) DiscoverFallbackObjectives();
            if (!BlacksiteDiagnostics.Enabled) return;
            BlacksiteDiagnostics.Log(
                "Objective",
                $"event=unreachable, object={objectId}, kind={record.Kind}, member={holder.MemberIndex}"
                + ", action=" + (replaced ? "reresolved" : "unavailable") + ", next=" + (replaced ? next.ToString() : "none")
                + ", reason=no complete navmesh path from the holder; " + route.PathReason + " from origin=" + BlacksiteDiagnosticFormat.V(holder.transform.position)
                + " to standing=" + (standing.HasValue ? BlacksiteDiagnosticFormat.V(standing.Value) : "none")
                + ", best=" + (job == null || float.IsInfinity(job.BestRemaining) || float.IsNaN(job.BestRemaining) ? "none" : job.BestRemaining.ToString("0.00"))
                + ", phase=" + (job != null ? job.Phase.ToString() : "none") + $", aliveRaiders={AliveRaiders}, missionSeconds={MissionSeconds:0.00}");
        }
    }
}
