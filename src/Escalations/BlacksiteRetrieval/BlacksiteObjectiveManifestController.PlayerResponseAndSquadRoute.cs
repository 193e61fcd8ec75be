/*
 * Sends squad members after sightings of players and moves the inside squad along a planned route
 * of rooms. For player responses, one soldier is picked per evidence row, or one row per soldier.
 * AssignPlayerResponse records the choice in _playerAssignments and creates per-client search
 * state in _playerSearches, which TryPlayerResponseOrder later reads. Each tick that order method
 * turns the assignment into a search or cover goal, checked against the navmesh, hazards,
 * reachability and other soldiers' goals. For the route, TickSquadRoute runs once per frame: it
 * elects a lead, feeds positions to the route planner and fills _routeRaiders. The step-off, beat
 * and slot methods then use _routeRaiders to place followers behind the lead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using Unity.Netcode.Components;
using Unity.Collections;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal sealed partial class BlacksiteObjectiveManifestController
    {
        /// <summary>
        /// Skips ship guards, stunned members and members already used. The member who saw the row
        /// scores -1, so it beats any distance. Other members score their distance, plus 200 when
        /// they are on the other side of the inside/outside split. For example, a member 10m away
        /// on the same side scores 10, and one 5m away across the split scores 205. On a tie the
        /// earlier member is kept. Returns null when every member is skipped.
        /// </summary>
        private BlacksiteSoldierAI NearestTracker(BlacksiteWorldRow row)
        {
            BlacksiteSoldierAI nearest = null;
            float score = float.PositiveInfinity;
            foreach (BlacksiteSoldierAI member in _playerResponders)
            {
                if (member.IsShipGuard || member.ReplicatedStunned || _usedResponders.Contains(member.NetworkObjectId)) continue;
                float candidate = member.NetworkObjectId == row.SeenBy
                    ? -1f
                    : Vector3.Distance(member.transform.position, row.Position) + (member.isOutside == row.Outside ? 0f : 200f);
                if (candidate < score) { score = candidate; nearest = member; }
            }
            return nearest;
        }

        /// <summary>
        /// Uses the same distance-plus-200 cost, but only for rows this member may respond to. On
        /// equal cost the row with the lower client id wins, so the choice does not depend on list
        /// order. Returns null when no row is allowed.
        /// </summary>
        private BlacksiteWorldRow NearestAssist(BlacksiteSoldierAI member)
        {
            BlacksiteWorldRow nearest = null;
            float score = float.PositiveInfinity;
            foreach (BlacksiteWorldRow row in _playerRows)
            {
                if (!member.AllowsPlayerResponse(row.Position, row.Outside)) continue;
                float cost = Vector3.Distance(member.transform.position, row.Position) +
                    (member.isOutside == row.Outside ? 0f : 200f);
                if (cost < score || (nearest != null && cost == score && ClientOf(row) < ClientOf(nearest))) { score = cost; nearest = row; }
            }
            return nearest;
        }

        private void AssignPlayerResponse(ulong owner, BlacksiteWorldRow row, bool tracker, bool cover)
        {
            ulong client = ClientOf(row);
            // A missing search, or one built for an older evidence revision, is replaced with a
            // fresh one. This drops its checked and blocked keys and sets the next revisit to 90s
            // away.
            if (!_playerSearches.TryGetValue(client, out PlayerSearch search) || search.Revision != row.Revision)
                _playerSearches[client] = search = new PlayerSearch { Revision = row.Revision, RevisitAt = Time.time + 90f };
            // Re-issuing the same row and roles returns here, so the existing assignment keeps its
            // goal, dwell and timers instead of being reset.
            if (_playerAssignments.TryGetValue(owner, out PlayerAssignment current) && current.Key == row.Key &&
                current.Tracker == tracker && current.Cover == cover) return;
            _playerAssignments[owner] = new PlayerAssignment { Key = row.Key, ClientId = client, Tracker = tracker, Cover = cover };
            // The role label prefers tracker over cover when both flags are set.
            BlacksiteDiagnostics.Log("PlayerSearch", $"memberId={owner}, client={client}, role={(tracker ? "tracker" : cover ? "cover" : "assist search")}.");
        }
        /// <summary>
        /// Has the side effect of refreshing assignments through TryPlayerResponse.
        /// </summary>
        internal bool HasPlayerResponse(BlacksiteSoldierAI soldier) => TryPlayerResponse(soldier, out _, out _);

        private bool TryPlayerResponse(BlacksiteSoldierAI soldier, out PlayerAssignment assignment, out BlacksiteWorldRow row)
        {
            // Refreshes assignments first, so the lookup below sees the current pairing. Fails if
            // the soldier cannot respond, has no assignment under its network id, or its row has
            // left the world table.
            RefreshPlayerAssignments();
            assignment = null; row = null;
            return CanRespondToPlayer(soldier) &&
                _playerAssignments.TryGetValue(soldier.NetworkObjectId, out assignment) &&
                _mission.SquadDirector.World.TryGet(assignment.Key, out row);
        }

        private bool TryPlayerResponseOrder(BlacksiteSoldierAI soldier, out BlacksiteMemberOrder order)
        {
            order = default;
            if (!TryPlayerResponse(soldier, out PlayerAssignment response, out BlacksiteWorldRow row)) return false;
            // The planning-blocked mark is cleared at the start, so any cause found further down
            // was set during this call's planning.
            _planningBlocked.Remove(soldier.NetworkObjectId);
            if (soldier.isOutside != row.Outside)
            {
                // A soldier on the other side of the split is first sent to a crossing and faces
                // the crossing point itself.
                Vector3 doorway = Planner.CrossingFor(soldier);
                order = PlayerOrder(row, doorway, doorway);
                return true;
            }
            // Relies on AssignPlayerResponse having created the search entry for this client.
            PlayerSearch search = _playerSearches[response.ClientId];
            // A new revision, a change of side, or the row turning visible or hidden discards the
            // current goal, its dwell clock and the replan throttle.
            bool reset = response.Revision != row.Revision || response.Outside != soldier.isOutside ||
                response.WasVisible != row.InSight;
            // The tracker announces only when the row goes from hidden to visible, because
            // WasVisible is updated right after.
            if (response.Tracker && !response.WasVisible && row.InSight) soldier.AnnounceSearch(true);
            response.WasVisible = row.InSight;
            if (reset) { response.HasGoal = false; response.ArrivedAt = float.NaN; response.NextPlan = 0f; }
            bool arrived = response.HasGoal && Vector3.Distance(soldier.transform.position, response.Goal) < 1.1f;
            bool timedOut = response.HasGoal && !arrived && Time.time > response.GoalUntil;
            bool committed = soldier.IsObjectiveCombatActive || soldier.ReplicatedStunned || soldier.Navigator.HasCommittedMotion;
            // Standing within 1.1m of a goal for 2s, uncommitted and with the row out of sight,
            // marks that goal's key as checked. The next plan then picks another spot. Cover goals
            // are never marked, so cover holds its place.
            if (arrived && !committed && !row.InSight && !response.Cover)
            {
                if (float.IsNaN(response.ArrivedAt)) response.ArrivedAt = Time.time;
                if (Time.time - response.ArrivedAt >= 2f) { search.Checked.Add(response.GoalKey); response.HasGoal = false; response.ArrivedAt = float.NaN; }
            }
            else response.ArrivedAt = float.NaN;
            // A goal not reached within its 22s window is blocked for this client for 15s, so the
            // next plan avoids it.
            if (timedOut && !committed) { search.BlockedUntil[response.GoalKey] = Time.time + 15f; response.HasGoal = false; }
            bool evidenceMoved = Vector3.Distance(response.Center, row.Position) > 3f;
            // Replans at most every 2s, and only when there is no goal or the evidence has moved
            // more than 3m from the point the last plan used. While the soldier is committed, it
            // replans only if the row is in sight.
            if ((!committed || row.InSight) && Time.time >= response.NextPlan && (!response.HasGoal || evidenceMoved))
            {
                response.NextPlan = Time.time + 2f;
                response.Center = row.Position; response.Outside = soldier.isOutside; response.Revision = row.Revision;
                // A visible row switches any role to cover.
                bool cover = response.Cover || row.InSight;
                if (TryPlayerSearchGoal(soldier, response, row, search, cover, out Vector3 goal, out int key))
                {
                    response.HasGoal = true; response.Goal = goal; response.GoalKey = key; response.GoalUntil = Time.time + 22f;
                    BlacksiteDiagnostics.Log("PlayerSearch", $"member={soldier.MemberIndex}, client={response.ClientId}, action={(cover ? "cover" : "check")}, goal={goal}, evidenceAge={row.Age(Time.time):0.0}s.");
                }
            }
            if (!response.HasGoal)
            {
                // A planning-budget stop retries after 0.2s. Any other failure is recorded as no
                // reachable candidate.
                if (_planningBlocked.TryGetValue(soldier.NetworkObjectId, out BlacksiteBlockedCause planningCause) &&
                    planningCause == BlacksiteBlockedCause.PlanningBudget) response.NextPlan = Time.time + 0.2f;
                else _planningBlocked[soldier.NetworkObjectId] = BlacksiteBlockedCause.NoReachableCandidate;
            }
            // With no goal the soldier holds its position but still faces a point 1m above the
            // evidence.
            Vector3 destination = response.HasGoal ? response.Goal : soldier.transform.position;
            order = PlayerOrder(row, destination, row.Position + Vector3.up);
            return true;
        }

        private static BlacksiteMemberOrder PlayerOrder(BlacksiteWorldRow row, Vector3 point, Vector3 facing)
        {
            // Visible evidence gives a contact order, otherwise a last-known search. The last
            // argument grows by 0.8 per second of evidence age and is capped at 24: age 10s gives
            // 8, age 40s gives 24.
            var squad = new BlacksiteSquadOrder(row.Revision, row.InSight ? BlacksiteSquadOrderKind.Contact : BlacksiteSquadOrderKind.SearchLastKnown,
                BlacksiteFormationKind.LooseWedge, row.Position, facing - point, row.Confidence(Time.time),
                Mathf.Min(24f, row.Age(Time.time) * 0.8f));
            var approach = new BlacksiteApproachProfile(BlacksitePlayerResponseStopDistance, PlayerResponseReachDistance, facing, false, false);
            return new BlacksiteMemberOrder(squad, point, facing, 1.8f, 0.8f, false, true, row.Outside, approach,
                false, BlacksiteJobKind.Objective, default(BlacksiteOrderPace));
        }

        private bool TryPlayerSearchGoal(BlacksiteSoldierAI soldier, PlayerAssignment assignment, BlacksiteWorldRow row,
            PlayerSearch search, bool cover, out Vector3 goal, out int key)
        {
            goal = default; key = 0;
            Vector3 predicted = row.PredictedPosition(Time.time);
            // Snaps the predicted player position to the navmesh within 3m. If no navmesh is that
            // close, the raw point is used.
            if (NavMesh.SamplePosition(predicted, out NavMeshHit sampled, 3f, NavMesh.AllAreas)) predicted = sampled.position;
            // A tracker first tries the predicted point itself under key 0, until that key is
            // checked.
            if (!cover && assignment.Tracker && !search.Checked.Contains(0) &&
                PlayerSearchPoint(soldier, assignment, search, predicted, 0, out goal)) return true;
            if (cover)
            {
                var candidates = new List<(Vector3 Goal, int Key, float Score)>();
                bool melee = soldier.UsesBaton;
                float radius = BlacksiteCombatPolicy.CoverRingRadius(melee, 0);
                Vector3 aim = predicted + Vector3.up * CustodyReachDistance;
                for (int attempt = 0; attempt < 12; attempt++)
                {
                    // Attempts sweep the ring in 30-degree steps. The 137.5-degree offset per
                    // member index starts each member at a different bearing: member 2, attempt 0
                    // gives 275 degrees.
                    float bearing = soldier.MemberIndex * 137.5f + attempt * 30f;
                    Vector3 candidate = predicted + Quaternion.Euler(0f, bearing, 0f) * Vector3.forward *
                        BlacksiteCombatPolicy.CoverRingRadius(melee, attempt);
                    Vector3 eye = candidate + Vector3.up * 1.25f;
                    // The flank an assist would peek from.
                    Vector3 towardMass = Vector3.ProjectOnPlane(aim - eye, Vector3.up);
                    Vector3 offset = Vector3.Cross(Vector3.up, towardMass.normalized) * 0.72f;
                    float peekCover = Mathf.Max(
                        BlacksiteCombatController.PeekCoverScore(eye, aim, offset),
                        BlacksiteCombatController.PeekCoverScore(eye, aim, -offset));
                    // Cost is a quarter of the travel distance, plus the gap from the base ring
                    // radius, minus the better peek score from either side, so well-covered spots
                    // rank first.
                    float cost = Vector3.Distance(soldier.transform.position, candidate) * 0.25f + Mathf.Abs(
                        Vector3.Distance(candidate, predicted) - radius) - peekCover;
                    // Keys from int.MinValue plus member index times 12 plus attempt are distinct
                    // for every member and attempt pair. This keeps each cover spot's checked and
                    // blocked state separate.
                    candidates.Add((candidate, int.MinValue + soldier.MemberIndex * 12 + attempt, cost));
                }
                // Candidates are tried from lowest cost, and the first one that passes
                // PlayerSearchPoint is taken.
                foreach ((Vector3 Goal, int Key, float) ranked in candidates.OrderBy(candidate => candidate.Score))
                {
                    // One assist shows its back to a swing at a time.
                    if (melee && soldier.IsMeleeLaneTaken(ranked.Goal)) continue;
                    if (PlayerSearchPoint(soldier, assignment, search, ranked.Goal, ranked.Key, out goal)) { key = ranked.Key; return true; }
                }
                return false;
            }
            // Node lists are looked up by tag once for each side and cached. Destroyed nodes
            // compare equal to null and are skipped below.
            GameObject[] nodes = soldier.isOutside ? (_outsideSearchNodes ??= GameObject.FindGameObjectsWithTag("OutsideAINode"))
                                                   : (_insideSearchNodes ??= GameObject.FindGameObjectsWithTag("AINode"));
            float score = float.PositiveInfinity;
            // After 90s the checked set is emptied, so nodes already searched can be visited
            // again.
            if (Time.time >= search.RevisitAt && search.Checked.Count > 0) { search.Checked.Clear(); search.RevisitAt = Time.time + 90f; }
            // Search reach grows with evidence age: 8m when fresh, 28m at 50s, and capped at 70m
            // from about 155s.
            float reach = Mathf.Min(70f, 8f + row.Age(Time.time) * 0.4f);
            foreach (GameObject anchor in nodes)
            {
                if (anchor == null) continue;
                int candidateKey = anchor.GetInstanceID();
                Vector3 delta = anchor.transform.position - predicted;
                if (delta.magnitude > reach || search.Checked.Contains(candidateKey)) continue;
                float cost = delta.magnitude + (Vector3.Distance(soldier.transform.position, anchor.transform.position) * 0.35f);
                // Player velocity prefers likely branches; terrain reachability still has the final word.
                cost -= Vector3.Dot(delta.normalized, Vector3.ProjectOnPlane(row.Velocity, Vector3.up).normalized) * 3f;
                // The costly validation runs only for nodes that would beat the best so far. Each
                // validation can spend path budget.
                if (cost < score && PlayerSearchPoint(soldier, assignment, search, anchor.transform.position, candidateKey, out Vector3 sampledGoal))
                { score = cost; goal = sampledGoal; key = candidateKey; }
            }
            return !float.IsPositiveInfinity(score);
        }

        private bool PlayerSearchPoint(BlacksiteSoldierAI soldier, PlayerAssignment assignment, PlayerSearch search,
            Vector3 candidate, int key, out Vector3 goal)
        {
            goal = default;
            // Keys blocked for this client are skipped until their block runs out.
            if (search.BlockedUntil.TryGetValue(key, out float until) && Time.time < until) return false;
            // The navmesh point must lie within 0.75m of the candidate and within 0.6m of its
            // height. This stops a spot on the floor above or below from standing in for it.
            if (!NavMesh.SamplePosition(candidate, out NavMeshHit sampled, 0.75f, NavMesh.AllAreas) ||
                Mathf.Abs(sampled.position.y - candidate.y) > 0.6f || !soldier.AllowsPlayerResponse(sampled.position, soldier.isOutside)) return false;
            // Rejects spots within 1.8m of another soldier's live goal on the same side, so
            // responders spread out.
            foreach (PlayerAssignment other in _playerAssignments.Values)
                if (other != assignment && other.HasGoal && other.Outside == soldier.isOutside &&
                    Vector3.Distance(other.Goal, sampled.position) < 1.8f) return false;
            if (BlacksiteHazardAwareness.Nearby(sampled.position, 12f) != null) return false;
            // Without a round instance, -1 passes every layer to the occupancy check.
            int collMask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            // An exhausted path budget rejects the spot without blocking its key, so it can be
            // tried again later.
            if (!SpendCandidatePath(soldier.NetworkObjectId)) return false;
            var traveller = BlacksiteTraveller.Soldier(soldier);
            // A spot that cannot be walked to, or cannot be stood on, is blocked for 15s.
            if (!BlacksiteReachability.Walk(in traveller, soldier.transform.position, sampled.position).Reachable ||
                !BlacksitePhysicalStep.CanOccupy(soldier.transform, sampled.position, collMask)) { search.BlockedUntil[key] = Time.time + 15f; return false; }
            goal = sampled.position;
            return true;
        }
        private void ClearPlayerResponses()
        {
            // Drops every assignment, tracker and search along with their checked and blocked
            // keys, and sets the next-assignment time back to zero.
            _playerResponseRetry.Clear(); _playerAssignments.Clear(); _playerTrackers.Clear(); _playerSearches.Clear();
            _nextPlayerAssignments = 0f;
        }

        private IEnumerable<BlacksiteObjectiveSnapshot> Snapshots
        {
            // Yields the records lazily by index, reading Count again on each step.
            get { for (int i = 0; i < Records.Count; i++) yield return Records[i]; }
        }

        /// <summary>True once the enemy withdrawal deadline has committed.</summary>
        internal bool WithdrawalCommitted => _withdrawalCommitted;

        /// <summary>
        /// An object id of zero counts as no object and reports attempt 0.
        /// </summary>
        internal int ObjectiveAttemptIndex(ulong objectId) =>
            objectId != 0ul && _pickupFailures.TryGetValue(objectId, out int n) ? n : 0;

        private BlacksiteSquadRoutePlanner RoutePlanner => _mission != null ? _mission.RoutePlanner : null;
        /// <summary>
        /// Reports "none" when there is no planner or the next room is negative.
        /// </summary>
        private string RouteNextRoomToken { get { int room = RoutePlanner != null ? RoutePlanner.NextRoom : -1; return room < 0 ? "none" : room.ToString(); } }

        /// <summary>The member who can actually lead: is up, is inside, and is free of any job.
        /// Among them the one standing with the most squadmates on his floor.</summary>
        private BlacksiteSoldierAI RouteLead()
        {
            // Candidates are ordered by member index, and each one counts itself as being on its
            // own floor. The strict comparison below gives a tie to the lowest index. For example,
            // with members at heights 0, 0 and 4, where 4 is off the others' storey, the first
            // member wins with a count of 2.
            _leadCandidates.Clear();
            foreach (BlacksiteSoldierAI member in _members.Where(s => s != null && !s.isEnemyDead &&
                         !s.IsShipGuard && !s.IsRaidWithdrawing && !s.ReplicatedStunned &&
                         !s.HasBoardedShip && !s.HasLostTransport && !s.isOutside && !s.Navigator.IsStranded
                         && !HasOwnJob(s)).OrderBy(s => s.MemberIndex))
                _leadCandidates.Add(member);
            BlacksiteSoldierAI best = null;
            int bestCount = -1;
            for (int i = 0; i < _leadCandidates.Count; i++)
            {
                int count = 0;
                for (int j = 0; j < _leadCandidates.Count; j++)
                    if (!BlacksiteResponsePolicy.OffStorey(_leadCandidates[j].transform.position.y,
                            _leadCandidates[i].transform.position.y)) count++;
                if (count > bestCount) { bestCount = count; best = _leadCandidates[i]; }
            }
            // Also caches the winner in _routeElected, which TickSquadRoute compares against.
            return _routeElected = best;
        }

        private bool TickSquadRoute(BlacksiteSoldierAI lead)
        {
            // A missing lead drops the held goal. A lead that is outside returns false but leaves
            // the goal as it is.
            if (lead == null) { _routeHasLeadGoal = false; return false; }
            if (lead.isOutside) return false;
            // Later calls in the same frame return the cached result without observing or planning
            // again.
            if (_routeTickFrame == Time.frameCount) return _routeHasLeadGoal;
            _routeTickFrame = Time.frameCount;
            BlacksiteSquadRoutePlanner planner = RoutePlanner;
            if (planner == null) return false;
            _routeRaiders.Clear();
            _routeMemberPositions.Clear();
            // This list is broader than lead election: stunned, stranded and busy members stay in
            // it, so they still count for positions and beat order.
            foreach (BlacksiteSoldierAI member in _members.Where(s => s != null && !s.isEnemyDead &&
                         !s.IsShipGuard && !s.IsRaidWithdrawing && !s.HasBoardedShip && !s.HasLostTransport && !s.isOutside)
                         .OrderBy(s => s.MemberIndex))
            {
                _routeRaiders.Add(member);
                _routeMemberPositions.Add(member.transform.position);
            }
            int tileBefore = planner.CurrentTile;
            bool isNewRoom = planner.Observe(lead.transform.position, _routeMemberPositions);
            bool hasObjective = TryFocusRecord(out BlacksiteObjectiveSnapshot focus, out _);
            int objectiveTile = hasObjective ? planner.TileOf(focus.Position) : -1;
            // Replans when there is no committed route, the planner's version has changed, or the
            // objective has moved to another tile. No objective counts as tile -1.
            if (planner.CommittedRoute.Count == 0 || planner.RouteVersion != _routeVersionSeen ||
                objectiveTile != _routeObjectiveTile)
            {
                planner.TryPlan(lead.transform.position, hasObjective ? focus.Position : (Vector3?)null,
                    out _);
                _routeVersionSeen = planner.RouteVersion;
                _routeObjectiveTile = objectiveTile;
            }
            // On entering a new room, the tile held before Observe is kept as the entry, and
            // corner claims start over.
            if (isNewRoom) { _routeEnteredFrom = tileBefore; _routeCornerClaims.Clear(); }
            if (lead == _routeElected) HoldLeadGoal(lead, planner);
            return _routeHasLeadGoal;
        }

        /// <summary>Freezes the lead's goal on the crossing doorway.</summary>
        private void HoldLeadGoal(BlacksiteSoldierAI lead, BlacksiteSquadRoutePlanner planner)
        {
            bool held = _routeHasLeadGoal && lead == _routeLeadHolder;
            // A goal held for the same lead stays fixed until the lead arrives or it is marked as
            // missed.
            if (held && !_routeLeadGoalMissed && !lead.Navigator.HasArrived(_routeLeadGoal)) return;
            _routeLeadGoal = planner.LeadWaypoint;
            // There is a goal only when a route is committed and the waypoint is not the lead's
            // own position.
            _routeHasLeadGoal = planner.CommittedRoute.Count > 0 && _routeLeadGoal != lead.transform.position;
            _routeLeadHolder = lead;
            _routeLeadGoalMissed = false;
            // Only a newly taken goal notes a room advance. Refreshing a goal for the same lead
            // does not.
            if (!held && _routeHasLeadGoal)
                Planner.NoteRoomAdvance(lead.NetworkObjectId, stall: false);
        }

        internal void ReleaseLeadGoal(BlacksiteSoldierAI member)
        {
            // Calls RouteLead again, which also updates the elected lead. Only the current lead
            // can mark the goal as missed, and the next HoldLeadGoal then reads the waypoint
            // afresh.
            if (_routeHasLeadGoal && member != null && member == RouteLead()) _routeLeadGoalMissed = true;
        }

        /// <summary>Group step-off for route following: the lead's step-off stamps the beat and arms the
        /// followers. A step-off toward anything but the held goal releases it.</summary>
        private void NoteRouteStepOff(BlacksiteSoldierAI soldier, Vector3 goal, float leadMove, bool stall)
        {
            if (soldier == null || soldier.isOutside || soldier != RouteLead()) return;
            // A step-off more than 1.45m from the held goal releases the goal.
            if (Vector3.Distance(goal, _routeLeadGoal) > 1.45f)
                _routeHasLeadGoal = false;
            _routeStepOffAt = Time.time;
            if (!BlacksiteSquadPlannerRules.ArmsFollowers(stall, leadMove)) return;
            for (int i = 0; i < _routeRaiders.Count; i++)
                if (_routeRaiders[i] != soldier)
                    Planner.NoteRoomAdvance(_routeRaiders[i].NetworkObjectId, stall);
        }

        /// <summary>Formation stagger after the lead's step-off: each follower waits one beat per place
        /// in line. Returning members are exempt.</summary>
        private bool RouteBeatDue(BlacksiteSoldierAI soldier, out float beat)
        {
            beat = 0f;
            // Returning or withdrawing members are never held back by the stagger.
            if (Returning || soldier.IsRaidWithdrawing) return true;
            int index = _routeRaiders.IndexOf(soldier);
            // The lead (index 0) and members not in the raider list (index -1) are due at once.
            if (index <= 0) return true;
            // For example, the third in line (index 2) waits 1.2s after the lead's step-off.
            beat = _routeStepOffAt + index * 0.6f;
            return Time.time >= beat;
        }

        private bool TryRouteSlotOrder(BlacksiteSoldierAI soldier, BlacksiteSoldierAI lead, Vector3 waypoint,
            out BlacksiteMemberOrder order)
        {
            order = default;
            BlacksiteSquadRoutePlanner planner = RoutePlanner;
            // Needs both soldiers inside, a planner and a known current tile. The lead itself and
            // members not in the raider list get no slot.
            if (soldier.isOutside || lead.isOutside || planner == null || planner.CurrentTile < 0) return false;
            int index = _routeRaiders.IndexOf(soldier);
            if (index <= 0) return false;
            // Total is at least 2, so role selection always sees a lead and a follower.
            int total = Mathf.Max(2, _routeRaiders.Count);
            BlacksiteSoldierTacticalRole role = BlacksiteFormationPlanner.ResolveRole(index, total);
            Vector3 leadGoal = Planner.TryGetTaskGoal(lead, out Vector3 hashedLeadGoal) ? hashedLeadGoal : waypoint;
            // Slots are anchored on the lead's goal until the lead reaches it, so followers are
            // placed ahead of time. After arrival they anchor on where the lead stands.
            Vector3 leadAnchor = lead.Navigator.HasArrived(leadGoal) ? lead.transform.position : leadGoal;
            var squad = new BlacksiteSquadOrder(0, BlacksiteSquadOrderKind.Route, BlacksiteFormationPlanner.SelectMovementFormation(soldier.isOutside, leadAnchor),
                leadAnchor, RouteSlotForward(lead, waypoint), 0f, 0f);
            order = BlacksiteFormationPlanner.BuildMemberOrder(squad, role, index, total, soldier.AnimationSeed, false);
            // A local point wins first. Next, a rear guard faces the entry doorway once the lead
            // has reached the waypoint. Last, an unwalkable slot is replaced with a fallback.
            if (TryRouteLocalPoint(soldier, lead, role, waypoint, out Vector3 localPoint, out Vector3 localFacing))
                order = new BlacksiteMemberOrder(squad, localPoint, localFacing, order.SeparationRadius, order.ArrivalTolerance, false, default(BlacksiteApproachProfile));
            else if (role == BlacksiteSoldierTacticalRole.RearGuard && lead.Navigator.HasArrived(waypoint) && TryEntryDoorway(out Vector3 entryDoorway))
                order = new BlacksiteMemberOrder(squad, order.Destination, entryDoorway, order.SeparationRadius, order.ArrivalTolerance, false, default(BlacksiteApproachProfile));
            else if (!RouteSlotWalkable(order.Destination))
            {
                // An unwalkable slot falls back toward the line the member can actually walk.
                Vector3 from = soldier.transform.position;
                NavMesh.Raycast(from, order.Destination, out NavMeshHit blocked, NavMesh.AllAreas);
                Vector3 threatVelocity = soldier.GetThreatVelocity();
                // The blocked point is passed on only if it is no more than 0.45m farther away
                // than the slot itself. Otherwise the fallback gets null.
                Vector3? reached = Vector3.Distance(from, blocked.position) <= Vector3.Distance(from, order.Destination) + 0.45f
                    ? blocked.position
                    : (Vector3?)null;
                Vector3 ahead = BlacksiteSquadPlannerRules.SlotFallback(from, threatVelocity, reached, Planner.WalkingGoal(soldier), waypoint);
                if (BlacksiteDiagnostics.Enabled)
                    BlacksiteDiagnostics.LogRateLimited($"route.slot.{soldier.NetworkObjectId}", 3f, "Raid",
                        $"member={soldier.MemberIndex}, formation slot unwalkable, role={role}, slot={order.Destination}, ahead={ahead}.");
                order = new BlacksiteMemberOrder(squad, ahead, ahead, order.SeparationRadius, order.ArrivalTolerance, false, default(BlacksiteApproachProfile));
            }
            return true;
        }
        /// <summary>Heading of the route formation: toward the lead's waypoint while it is off the lead's
        /// spot, otherwise the heading last kept for this lead, otherwise the lead's own forward.</summary>
        private Vector3 RouteSlotForward(BlacksiteSoldierAI lead, Vector3 waypoint)
        {
            Vector3 toward = waypoint - lead.transform.position;
            Vector3 flat = new Vector3(toward.x, 0f, toward.z);
            // The threshold uses only the horizontal part, but the stored and returned heading
            // keeps the vertical part of the offset.
            if (flat.sqrMagnitude >= RouteSlotForwardFloor)
            {
                _routeSlotForwardLead = lead;
                return _routeSlotForward = toward;
            }
            // No heading to the waypoint - keep the one remembered per lead so the slots do not flap.
            if (lead == _routeSlotForwardLead) return _routeSlotForward;
            Vector3 forward = Vector3.ProjectOnPlane(lead.transform.forward, Vector3.up);
            // When the lead's own forward is too flat to use, the short offset to the waypoint is
            // returned and nothing is remembered.
            if (forward.sqrMagnitude < RouteSlotForwardFloor) return toward;
            _routeSlotForwardLead = lead;
            return _routeSlotForward = forward;
        }
        /// <summary>
        /// A slot counts as walkable when navmesh lies within 0.45m of it.
        /// </summary>
        private static bool RouteSlotWalkable(Vector3 point) =>
            NavMesh.SamplePosition(point, out _, 0.45f, NavMesh.AllAreas);
    }

}
