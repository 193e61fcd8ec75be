/*
 * Assigns outdoor squad members to waypoints on a patrol loop built around the ship's rendezvous,
 * and steps each guard through its patrol phases. TickPatrol runs per member: it calls
 * TryPatrolWaypoint, which rebuilds the loop through TryPatrolLoop when the anchor moves or a
 * reprove falls due, picks a start waypoint, and marks unreachable waypoints dead. Per-member
 * state is shared through the manifest's _guardDuty, _patrolPoints and _patrolSource maps and the
 * planner's _patrolExchangePoints and _patrolTickAt, and a loop rebuild wipes much of it for every
 * member. Phase changes come from BlacksitePatrolPolicy.Step, after which a dwelling, held-out
 * guard may swap waypoints with a peer through handoff stages. The result is published as a post
 * with a look target and a lifetime.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace TelviVia
{
    namespace Escalations.BlacksiteRetrieval
    {
        internal sealed partial class BlacksiteObjectiveManifestController
        {
            internal sealed partial class BlacksiteSquadPlanner
            {
                /// <summary>Gives this member its patrol waypoint. A waypoint whose route proved unreachable is marked dead
                /// and the member moves on to the next live one; the loop is proved again once before giving up.</summary>
                internal bool TryPatrolWaypoint(BlacksiteSoldierAI soldier, out Vector3 point)
                {
                    // Every false return below leaves point at its default, so callers never see a
                    // stale position.
                    point = default;
                    var id = soldier.NetworkObjectId;
                    var ship = _manifest.Ship;
                    // No ship or still aboard: the source is recorded as "notDeployed" and the
                    // point dropped, but unlike NoPatrolPost no blocked cause is set.
                    if (ship == null || soldier.IsAboardShip)
                    {
                        _manifest._patrolSource[id] = "notDeployed";
                        _manifest._patrolPoints.Remove(id);
                        return false;
                    }
                    // At most two passes. The second runs only after a waypoint was marked dead
                    // with nothing offered and the retry time has passed, which gives
                    // TryPatrolLoop one more chance to rebuild the loop.
                    for (var proof = 0; proof < 2; proof++)
                    {
                        // With no loop, NoPatrolPost records the loop source left by
                        // TryPatrolLoop, such as "unprojected" or "exhausted".
                        if (!TryPatrolLoop(soldier, ship)) return NoPatrolPost(id, out point);
                        var count = _patrolLoop.Count;
                        // A new start is chosen when the member has no guard duty, its index no
                        // longer fits the loop (for example after a rebuild produced fewer
                        // waypoints), it has no published point, or its waypoint is no longer
                        // live.
                        if (!_manifest._guardDuty.TryGetValue(id, out BlacksiteGuardDuty guard) ||
                            guard.Index < 0 || guard.Index >= count ||
                            !_manifest._patrolPoints.ContainsKey(id) || !BlacksitePatrolPolicy.IsLive(guard.Index, _patrolDead))
                        {
                            var begin = StartWaypoint(soldier);
                            // A negative start means every waypoint is held by other members or
                            // dead.
                            if (begin < 0) return NoPatrolPost(id, out point, "held");
                            guard = BlacksiteGuardDuty.Begin(begin, Time.time);
                            _manifest._guardDuty[id] = guard;
                            _manifest._patrolSource[id] = PatrolSourceToken(begin, count);
                        }
                        // Observing departure can end an exchange and change the guard, so the
                        // guard is written back right after.
                        ObservePatrolDeparture(soldier, ref guard);
                        _manifest._guardDuty[id] = guard;
                        // While exchanging, the member heads for its handoff stage rather than the
                        // loop waypoint.
                        point = guard.Exchanging && _patrolExchangePoints.TryGetValue(id, out var handoff)
                            ? handoff : _patrolLoop[guard.Index];
                        _manifest._patrolPoints[id] = point;
                        // The waypoint counts as unreachable only when the member's last finished
                        // job toward the same spot ended Unreachable.
                        if (!PatrolWaypointUnreachable(id, point)) return true;
                        // If marking it dead yields another live waypoint, that waypoint is
                        // returned at once.
                        if (MarkPatrolWaypointDead(soldier, guard.Index, "unreachable", true, out point)) return true;
                        // Before the retry time the loop is not rebuilt, so the member reports
                        // "exhausted".
                        if (Time.time < _patrolRetryAt) return NoPatrolPost(id, out point, "exhausted");
                    }
                    return NoPatrolPost(id, out point);
                }
                /// <summary>
                /// Shared failure exit: records the source (the loop source by default), drops the
                /// published point, flags planning as blocked for lack of a reachable candidate,
                /// and returns false.
                /// </summary>
                private bool NoPatrolPost(ulong id, out Vector3 point, string source = null)
                { point = default; _manifest._patrolSource[id] = source ?? _patrolLoopSource; _manifest._patrolPoints.Remove(id);
                  _manifest._planningBlocked[id] = BlacksiteBlockedCause.NoReachableCandidate; return false; }

                /// <summary>
                /// True only when the member's duty attempt is closed with an Unreachable result
                /// and its order destination lies within 1.45 m of this waypoint, the same
                /// tolerance used elsewhere for matching goals to posts.
                /// </summary>
                private bool PatrolWaypointUnreachable(ulong id, Vector3 waypoint)
                    => _duties.TryGetValue(id, out Duty duty) && !duty.Budget.AttemptOpen &&
                       duty.Budget.Result == BlacksiteJobResult.Unreachable &&
                       Vector3.Distance(duty.Order.Destination, waypoint) <= 1.45f;

                /// <summary>
                /// Records a waypoint as dead until a policy-chosen expiry and restarts the
                /// member's guard duty at the index MarkDead leaves in next. A replacement point is
                /// handed back only when MarkDead offers one and the loop does not yet need
                /// reproving, or the retry time has not come.
                /// </summary>
                private bool MarkPatrolWaypointDead(BlacksiteSoldierAI soldier, int dead,
                    string cause, bool unreachable, out Vector3 point)
                {
                    var id = soldier.NetworkObjectId;
                    var waypoints = _patrolLoop.Count; var next = dead; var held = _patrolDead;
                    var retry = -1f;
                    var reproves = BlacksitePatrolPolicy.MarkDead(ref next, ref retry, waypoints, ref held, HeldMask(id));
                    // The logged "durable" shows that unreachable deaths are treated as lasting,
                    // while other causes expire at the printed time.
                    var until = BlacksitePatrolPolicy.DeathExpiry(Time.time, unreachable);
                    _patrolDeadUntil[dead] = until;
                    // The dead position is kept apart from the index table, because a rebuild
                    // clears _patrolDeadUntil but keeps unexpired dead points. NearDeadPatrolPoint
                    // then rejects new candidates within 1.45 m of them.
                    _patrolDeadPoints.Add((_patrolLoop[dead], until));
                    // Any exchange handoff is dropped, and the guard restarts from scratch even
                    // when no replacement is returned.
                    _manifest._guardDuty[id] = BlacksiteGuardDuty.Begin(next, Time.time);
                    _patrolExchangePoints.Remove(id);
                    if (BlacksiteDiagnostics.Enabled)
                        BlacksiteDiagnostics.Log("Job", $"member={soldier.MemberIndex}, patrol waypoint dead waypoint={dead}/{waypoints}, cause={cause}"
                            + $", until={(unreachable ? "durable" : until.ToString("0.00"))}"
                            + $", live={BlacksitePatrolPolicy.LiveCount(waypoints, held)}, next=" + (reproves ? next.ToString() : "none") + ".");
                    // Otherwise the point is cleared and false returned, so TryPatrolWaypoint
                    // either gives up or rebuilds the loop on its second pass.
                    if (reproves && (!BlacksitePatrolPolicy.NeedsReprove(waypoints, held) || Time.time < _patrolRetryAt))
                    {
                        point = _patrolLoop[next];
                        _manifest._patrolPoints[id] = point;
                        _manifest._patrolSource[id] = PatrolSourceToken(next, waypoints);
                        return true;
                    }
                    point = default; _manifest._patrolPoints.Remove(id);
                    return false;
                }

                /// <summary>Marks a stalled guard's current waypoint dead so that the member plans again at once.</summary>
                internal bool TryAnswerStalledPatrol(BlacksiteSoldierAI member, Vector3 goal)
                {
                    // Applies only to a Guard job that is walking or looking, has a valid index
                    // and a published point within 1.45 m of the stalled goal, and whose
                    // non-unreachable death the policy allows. It returns true even when no
                    // replacement waypoint was found.
                    if (member == null) return false;
                    var id = member.NetworkObjectId;
                    if (!_duties.TryGetValue(id, out Duty duty) || duty.Intent.Kind != BlacksiteJobKind.Guard ||
                        !_manifest._guardDuty.TryGetValue(id, out BlacksiteGuardDuty guard) ||
                        (guard.Phase != BlacksiteGuardPhase.Walk && guard.Phase != BlacksiteGuardPhase.Look) ||
                        guard.Index < 0 || guard.Index >= _patrolLoop.Count ||
                        !BlacksitePatrolPolicy.AppliesDeath(_patrolLoop.Count, false) ||
                        !_manifest._patrolPoints.TryGetValue(id, out Vector3 current) ||
                        Vector3.Distance(current, goal) > 1.45f) return false;
                    MarkPatrolWaypointDead(member, guard.Index, "stalled", false, out _);
                    // Setting NextPlan and ReviseAt to now and clearing Arrived makes the member
                    // plan and revise on its next update instead of waiting.
                    duty.NextPlan = Time.time; duty.Arrived = false; duty.ReviseAt = Time.time;
                    return true;
                }
                /// <summary>
                /// A loop with fewer than two waypoints reports the loop source itself. Otherwise
                /// index 2 of 5 gives "patrol:2/5".
                /// </summary>
                private string PatrolSourceToken(int index, int count) => count < 2
                    ? _patrolLoopSource : "patrol:" + index + "/" + count;

                /// <summary>
                /// Fills the reused range list with the soldier's distance to each waypoint, in
                /// loop order, and lets the policy choose among waypoints that are neither held nor
                /// dead. A negative result means none qualify.
                /// </summary>
                private int StartWaypoint(BlacksiteSoldierAI soldier)
                {
                    _patrolStartRanges.Clear();
                    for (var waypoint = 0; waypoint < _patrolLoop.Count; waypoint++)
                        _patrolStartRanges.Add(Vector3.Distance(_patrolLoop[waypoint], soldier.transform.position));
                    return BlacksitePatrolPolicy.ChooseStart(_patrolStartRanges, HeldMask(soldier.NetworkObjectId), _patrolDead);
                }

                /// <summary>Waypoints occupied by other members or assigned to their posts are unavailable starts.</summary>
                private int HeldMask(ulong id)
                {
                    // Bit i stands for waypoint i. Other members standing near a waypoint set its
                    // bit, and so do other members whose duty index points at it while they have a
                    // published post. A peer posted at index 3 adds 8 to the mask.
                    var mask = OccupiedPatrolMask(id);
                    // The < 31 check keeps the shift inside a positive int.
                    foreach (var entry in _manifest._guardDuty)
                        if (entry.Key != id && entry.Value.Index >= 0 && entry.Value.Index < 31 &&
                            _manifest._patrolPoints.ContainsKey(entry.Key)) mask |= 1 << entry.Value.Index;
                    return mask;
                }

                private int OccupiedPatrolMask(ulong except)
                {
                    // Counts only live, outside members other than the excluded one, with each
                    // setting the bit of every waypoint within PatrolSourceClearance of its
                    // position.
                    int occupied = 0; var members = _manifest._members;
                    for (var index = 0; index < members.Count; index++)
                    {
                        var member = members[index];
                        if (member == null || member.isEnemyDead || member.NetworkObjectId == except || !member.isOutside) continue;
                        for (var waypoint = 0; waypoint < _patrolLoop.Count; waypoint++)
                            if (Vector3.Distance(member.transform.position, _patrolLoop[waypoint]) <= PatrolSourceClearance)
                                occupied |= 1 << waypoint;
                    }
                    return occupied;
                }

                /// <summary>Departure from the source waypoint is observed from live position. A finished exchange drops
                /// its handoff point and plans again.</summary>
                private void ObservePatrolDeparture(BlacksiteSoldierAI soldier, ref BlacksiteGuardDuty guard)
                {
                    // The member has cleared its source once that index is invalid or it stands
                    // farther than PatrolSourceClearance from the source waypoint.
                    var cleared = guard.SourceIndex < 0 || guard.SourceIndex >= _patrolLoop.Count ||
                        Vector3.Distance(soldier.transform.position, _patrolLoop[guard.SourceIndex]) > PatrolSourceClearance;
                    var wasExchanging = guard.Exchanging;
                    // The occupancy mask lets the policy see whether the destination is still
                    // blocked by someone else.
                    BlacksitePatrolPolicy.ObserveDeparture(ref guard, cleared, OccupiedPatrolMask(soldier.NetworkObjectId));
                    // When an exchange has just finished, the handoff stage is dropped and the
                    // member replans at once toward its new loop waypoint.
                    if (wasExchanging && !guard.Exchanging)
                    {
                        var id = soldier.NetworkObjectId;
                        _patrolExchangePoints.Remove(id);
                        if (_duties.TryGetValue(id, out Duty next)) { next.NextPlan = Time.time; next.Arrived = false; }
                    }
                }

                /// <summary>A held-out dwelling guard swaps waypoints with a dwelling peer only when reachable handoff
                /// stages stay clear of both endpoints.</summary>
                private bool TryPatrolExchange(BlacksiteSoldierAI soldier, ref BlacksiteGuardDuty guard, float now)
                {
                    // Only a held-out guard in Dwell may ask for a swap.
                    if (!guard.HeldOut || guard.Phase != BlacksiteGuardPhase.Dwell) return false;
                    var members = _manifest._members;
                    BlacksiteSoldierAI peer = null; var peerGuard = default(BlacksiteGuardDuty);
                    for (var index = 0; index < members.Count; index++)
                    {
                        var member = members[index];
                        // Eligible peers are live, outside, dwelling Guard members within 1.3 m of
                        // their own waypoint that are not fighting, stunned, evading, in committed
                        // motion or stranded.
                        if (member == null || member.isEnemyDead || member == soldier || !member.isOutside ||
                            !_manifest._guardDuty.TryGetValue(member.NetworkObjectId, out BlacksiteGuardDuty candidate) ||
                            !_duties.TryGetValue(member.NetworkObjectId, out Duty peerWork) ||
                            peerWork.Intent.Kind != BlacksiteJobKind.Guard ||
                            candidate.Phase != BlacksiteGuardPhase.Dwell ||
                            member.IsObjectiveCombatActive || member.ReplicatedStunned ||
                            member.SelectedBehaviour == BlacksiteBehaviour.Evade ||
                            member.Navigator.HasCommittedMotion || member.Navigator.IsStranded ||
                            Vector3.Distance(member.transform.position, _patrolLoop[candidate.Index]) > 1.3000001f)
                            continue;
                        // Ties are broken by the lowest NetworkObjectId, so the chosen peer does
                        // not depend on member order.
                        if (peer == null || member.NetworkObjectId < peer.NetworkObjectId) { peer = member; peerGuard = candidate; }
                    }
                    // Computed before the null check, but only used in the log after a peer has
                    // been found.
                    var dwelt = peerGuard.DwellStartedAt >= 0f ? now - peerGuard.DwellStartedAt : 0f;
                    // Both members must stand on their waypoints, both walking directions need a
                    // valid handoff stage, and the policy must accept the swap before any state is
                    // written.
                    if (peer == null || Vector3.Distance(soldier.transform.position, _patrolLoop[guard.Index]) > 1.3000001f ||
                        !TryExchangeStage(guard.Index, peerGuard.Index, out var yourHandoff) ||
                        !TryExchangeStage(peerGuard.Index, guard.Index, out var theirHandoff) ||
                        !BlacksitePatrolPolicy.TryExchange(ref guard, ref peerGuard, _patrolDead)) return false;
                    var me = soldier.NetworkObjectId; var you = peer.NetworkObjectId;
                    // Each member first walks to its own stage, which sits away from both
                    // endpoints so they do not collide on a waypoint.
                    _patrolExchangePoints[me] = yourHandoff; _patrolExchangePoints[you] = theirHandoff;
                    // Only the peer's guard is written here; the caller stores this member's guard
                    // after this method returns.
                    _manifest._guardDuty[you] = peerGuard;
                    _manifest._patrolPoints[you] = theirHandoff;
                    _manifest._patrolSource[you] = PatrolSourceToken(peerGuard.Index, _patrolLoop.Count);
                    // The indexer is safe because the peer was only chosen after its duty was
                    // found in the loop.
                    _duties[you].NextPlan = now; _duties[you].Arrived = false;
                    // Ending both alert scans keeps a scan from running on into the walk.
                    soldier.Navigator.EndPatrolAlert(); peer.Navigator.EndPatrolAlert();
                    if (BlacksiteDiagnostics.Enabled)
                    {
                        BlacksiteDiagnostics.Log("Job", $"member={soldier.MemberIndex}, patrol exchange peer={peer.MemberIndex}, source={guard.SourceIndex}, next={guard.Index}, phase=vacating.");
                        BlacksiteDiagnostics.Log("Job", $"member={peer.MemberIndex}, patrol next waypoint={peerGuard.Index}/{_patrolLoop.Count}"
                            + $", goal={BlacksiteDiagnosticFormat.V(theirHandoff)}, dwelt={dwelt:0.0}, pace={peerGuard.LegPace}.");
                    }
                    return true;
                }

                private bool TryExchangeStage(int source, int destination, out Vector3 point)
                {
                    point = default;
                    // A separate soldier probe with its own area mask is used, because the
                    // exchange is judged between the two waypoints and not from a member's
                    // position.
                    var probe = BlacksiteTraveller.Soldier(true, ~(1 << 25));
                    if (!BlacksiteReachability.Walk(probe, _patrolLoop[source], _patrolLoop[destination],
                        _patrolPath).Reachable) return false;
                    // Finds the point one third of the way along the path's length. With 12 m of
                    // corners, remaining is 4. A 3 m first span leaves 1, so the point falls 1/5
                    // along a 5 m second span, assuming both spans exceed RouteSlotForwardFloor.
                    var count = PatrolPathCorners();
                    var total = 0f;
                    for (var from = 1; from < count; from++) total += Vector3.Distance(_patrolCorners[from - 1], _patrolCorners[from]);
                    var remaining = total / 3f;
                    for (var from = 1; from < count; from++)
                    {
                        var span = Vector3.Distance(_patrolCorners[from - 1], _patrolCorners[from]);
                        if (remaining > span) { remaining -= span; continue; }
                        // A span too short to place a stage is skipped without subtracting it, so
                        // the leftover distance carries into the next span.
                        if (span <= RouteSlotForwardFloor) continue;
                        point = Vector3.Lerp(_patrolCorners[from - 1], _patrolCorners[from], remaining / span);
                        const float endpointClearance = 2.85f;
                        // A stage within 2.85 m of either endpoint is rejected rather than moved.
                        return Vector3.Distance(point, _patrolLoop[source]) > endpointClearance &&
                               Vector3.Distance(point, _patrolLoop[destination]) > endpointClearance;
                    }
                    return false;
                }

                /// <summary>Builds the patrol loop from reachable ring samples around the rendezvous, falling back to the
                /// projected rendezvous itself.</summary>
                private bool TryPatrolLoop(BlacksiteSoldierAI soldier, BlacksiteShipController ship)
                {
                    // The loop is cached until the rendezvous moves more than 0.5 m (squared
                    // distance 0.25) or the policy asks for a reprove once the retry time has
                    // passed.
                    var anchor = ship.RendezvousPosition;
                    var moved = (anchor - _patrolAnchor).sqrMagnitude > 0.25f;
                    var refills = _patrolProved && BlacksitePatrolPolicy.NeedsReprove(_patrolLoop.Count, _patrolDead) &&
                        Time.time >= _patrolRetryAt;
                    // A cached loop is usable only while at least one waypoint is live.
                    if (_patrolProved && !moved && !refills) return BlacksitePatrolPolicy.LiveCount(_patrolLoop.Count, _patrolDead) > 0;
                    // Each rebuild restarts the retry timer, which the reprove checks here and in
                    // TryPatrolWaypoint compare against.
                    _patrolProved = true; _patrolAnchor = anchor; _patrolRetryAt = Time.time + PatrolRetrySeconds;
                    _patrolLoop.Clear(); _patrolCandidates.Clear(); _patrolCandidatePoints.Clear(); _patrolDeadUntil.Clear();
                    // Dead points are kept across an in-place rebuild, minus the expired ones, but
                    // are meaningless once the anchor has moved.
                    if (moved) _patrolDeadPoints.Clear(); else _patrolDeadPoints.RemoveAll(death => death.Until <= Time.time);
                    // Every member loses its guard duty, point, tick baseline and exchange, so all
                    // of them pick fresh starts on the new loop.
                    ResetPatrolMembers();
                    // Reachability is measured from the anchor projected onto the NavMesh within
                    // CustodyStopDistance; without it no loop can be built.
                    if (!NavMesh.SamplePosition(anchor, out var landing, CustodyStopDistance, NavMesh.AllAreas))
                    { _patrolLoopSource = "unprojected"; LogPatrolLoop(anchor, 0); return false; }
                    var landingPoint = landing.position;
                    var mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
                    var heightLift = Vector3.up * CargoLoadReachDistance;
                    // Without a mission the anchor itself stands in as the entrance for sightline
                    // checks.
                    var entrance = _manifest._mission != null ? _manifest._mission.SquadDirector.OutsideMainEntrance : anchor;
                    const float azimuthStep = 30f;
                    var radii = BlacksitePatrolPolicy.CandidateRadii; var rejected = 0;
                    // Twelve columns per ring at 30° apart, with odd rings turned by 15° so that
                    // neighbouring rings do not line up.
                    for (var ring = 0; ring < radii.Length; ring++)
                        for (var column = 0; column < (int)(360f / azimuthStep); column++)
                        {
                            var rotate = column * azimuthStep + (ring % 2) * azimuthStep * 0.5f;
                            if (!NavMesh.SamplePosition(anchor + Quaternion.Euler(0f, rotate, 0f) * Vector3.forward * radii[ring],
                                out var sample, 1f, NavMesh.AllAreas)) { rejected++; continue; }
                            var hit = sample.position;
                            // A sample is rejected if it is more than 2 m above or below the
                            // anchor, near a live dead point, within 12 m of a hazard, within 3 m
                            // of the ship's ground footprint, or not occupiable by this soldier.
                            if (Mathf.Abs(hit.y - anchor.y) > 2f || NearDeadPatrolPoint(hit) ||
                                BlacksiteHazardAwareness.Nearby(hit, 12f) != null ||
                                BlacksiteHullBlockers.InsideGroundFootprint(ship.LandingPosition, ship.LandingRotation, hit, 3f) ||
                                !BlacksitePhysicalStep.CanOccupy(soldier.transform, hit, mask)) { rejected++; continue; }
                            // A hit from a 2 m ray cast outward at 1.6 m height means the spot
                            // faces straight into geometry, so it is dropped.
                            if (Physics.Raycast(hit + Vector3.up * 1.6f,
                                Vector3.ProjectOnPlane(hit - anchor, Vector3.up).normalized,
                                2f, mask,
                                QueryTriggerInteraction.Ignore)) { rejected++; continue; }
                            var approach = BlacksiteTraveller.Soldier(soldier);
                            if (!BlacksiteReachability.Walk(approach, landingPoint, hit, _patrolPath).Reachable) { rejected++; continue; }
                            var reached = PatrolPathCorners();
                            var path = 0f; var blocked = false;
                            // Sums the walking length while rejecting any route whose corners
                            // enter the ship's footprint; that length then has to fit the policy
                            // leash.
                            for (var corner = 1; corner < reached; corner++)
                            {
                                path += Vector3.Distance(_patrolCorners[corner - 1], _patrolCorners[corner]);
                                if (!BlacksiteHullBlockers.InsideGroundFootprint(ship.LandingPosition,
                                    ship.LandingRotation, _patrolCorners[corner], 0f)) continue;
                                blocked = true; break;
                            }
                            if (blocked || !BlacksitePatrolPolicy.InsideLeash(path)) { rejected++; continue; }
                            var sighting = hit + heightLift;
                            // A sightline needs a clear line to either the entrance or the landing
                            // point, both raised by the same lift. It is passed to the policy
                            // rather than used as a filter here.
                            var sightline = !Physics.Linecast(sighting, entrance + heightLift, mask, QueryTriggerInteraction.Ignore) ||
                                !Physics.Linecast(sighting, landingPoint + heightLift, mask, QueryTriggerInteraction.Ignore);
                            _patrolCandidatePoints.Add(hit);
                            _patrolCandidates.Add(new BlacksitePatrolCandidate(hit.x - anchor.x, hit.z - anchor.z, path, sightline));
                        }
                    // SelectLoop fills _patrolPick with indices into the candidate lists, which
                    // stay parallel to each other.
                    if (BlacksitePatrolPolicy.SelectLoop(_patrolCandidates, _patrolPick) > 0)
                    {
                        for (var pick = 0; pick < _patrolPick.Count; pick++) _patrolLoop.Add(_patrolCandidatePoints[_patrolPick[pick]]);
                        _patrolLoopSource = "patrol";
                    }
                    else if (!NearDeadPatrolPoint(landingPoint, durableOnly: true)) { _patrolLoop.Add(landingPoint); _patrolLoopSource = "rendezvousProjected"; }
                    else { _patrolLoopSource = "exhausted"; LogPatrolLoop(anchor, 0, _patrolCandidates.Count, rejected); return false; }
                    // One zero expiry per waypoint keeps _patrolDeadUntil parallel to _patrolLoop,
                    // with no waypoint dead at first.
                    for (var offset = 0; offset < _patrolLoop.Count; offset++) _patrolDeadUntil.Add(0f);
                    if (BlacksiteDiagnostics.Enabled)
                    {
                        var proved = 0;
                        for (var pick = 0; pick < _patrolPick.Count; pick++) if (_patrolCandidates[_patrolPick[pick]].Sightline) proved++;
                        LogPatrolLoop(anchor, proved, _patrolCandidates.Count, rejected);
                    }
                    return true;
                }

                /// <summary>
                /// Removes every piece of per-member patrol state and stops the member's alert
                /// scan.
                /// </summary>
                private void EndPatrolDuty(BlacksiteSoldierAI soldier)
                {
                    soldier.Navigator.EndPatrolAlert();
                    var id = soldier.NetworkObjectId;
                    _manifest._guardDuty.Remove(id); _manifest._patrolPoints.Remove(id);
                    _manifest._patrolSource.Remove(id); _patrolTickAt.Remove(id);
                    _patrolExchangePoints.Remove(id);
                }

                /// <summary>Ends the patrol alert scan of every member.</summary>
                private void EndPatrolScans()
                {
                    for (int i = 0; i < _manifest._members.Count; i++)
                        if (_manifest._members[i] != null) _manifest._members[i].Navigator.EndPatrolAlert();
                }

                /// <summary>
                /// Unlike EndPatrolDuty this clears state for all members at once and leaves
                /// _patrolSource entries in place.
                /// </summary>
                private void ResetPatrolMembers()
                { EndPatrolScans(); _manifest._guardDuty.Clear(); _manifest._patrolPoints.Clear();
                  _patrolTickAt.Clear(); _patrolExchangePoints.Clear(); }

                private bool NearDeadPatrolPoint(Vector3 point, bool durableOnly = false)
                {
                    var now = Time.time;
                    for (int i = 0; i < _patrolDeadPoints.Count; i++)
                    {
                        var death = _patrolDeadPoints[i];
                        // Only unexpired deaths within 1.45 m count. With durableOnly, only those
                        // the policy treats as durable count.
                        if (death.Until > now && (!durableOnly || BlacksitePatrolPolicy.IsDurable(death.Until)) && Vector3.Distance(death.Point, point)
                            <= 1.45f) return true;
                    }
                    return false;
                }

                private void LogPatrolLoop(Vector3 anchor, int sighted, int proved = 0, int rejected = 0)
                {
                    if (!BlacksiteDiagnostics.Enabled) return;
                    BlacksiteDiagnostics.Log("Job", $"patrol loop source={_patrolLoopSource}, waypoints={_patrolLoop.Count}, sightline={sighted}"
                        + $", candidates={proved}, rejected={rejected}, anchor={BlacksiteDiagnosticFormat.V(anchor)}"
                        + $", leash={12f:0.0}m.");
                }

                /// <summary>
                /// Runs one patrol step for one member: it resolves the waypoint, lets the policy
                /// advance the guard phase, applies side effects for the new phase, and publishes
                /// the post, its look target and a lifetime.
                /// </summary>
                private void TickPatrol(BlacksiteSoldierAI soldier, Duty duty, float now)
                {
                    var id = soldier.NetworkObjectId;
                    duty.IdleSince = now; duty.ObservedPosition = soldier.transform.position;
                    var ship = _manifest.Ship;
                    // The first tick for a member sets its baseline, so LastTick starts at now
                    // instead of some older time.
                    var baseline = !_patrolTickAt.ContainsKey(id);
                    _patrolTickAt[id] = now;
                    // The prior index is read before TryPatrolWaypoint, which may move the member
                    // to a different waypoint.
                    var previousWaypoint = _manifest._guardDuty.TryGetValue(id, out BlacksiteGuardDuty prior) ? prior.Index : -1;
                    if (ship == null || !TryPatrolWaypoint(soldier, out var waypoint) ||
                        !_manifest._guardDuty.TryGetValue(id, out BlacksiteGuardDuty guard) || _patrolLoop.Count == 0)
                    {
                        soldier.Navigator.EndPatrolAlert();
                        // Publishing an empty successor set withdraws any patrol post.
                        Publish(soldier, duty, default);
                        return;
                    }
                    // A changed waypoint forces an immediate replan.
                    if (guard.Index != previousWaypoint) duty.NextPlan = now;
                    if (baseline) guard.LastTick = now;
                    var count = _patrolLoop.Count;
                    var seed = PatrolSeed(soldier);
                    var combat = soldier.IsObjectiveCombatActive;
                    // Stunned, Evade, and committed flight are not ordinary patrol dwell.
                    var hazard = soldier.ReplicatedStunned || soldier.SelectedBehaviour == BlacksiteBehaviour.Evade ||
                        soldier.Navigator.HasCommittedMotion;
                    BlacksiteWorldRow alert = null;
                    var hasAlert = soldier.TryGetWorld(out BlacksiteWorldModel worldModel) && worldModel.TryGetAlert(soldier.PerceptionSlot, out alert);
                    var delta = soldier.transform.position - waypoint; delta.y = 0f;
                    // A member on its way to a handoff stage never counts as arrived for dwelling.
                    var arrived = !guard.Exchanging && BlacksitePatrolPolicy.ArrivedForDwell(ArrivedAtPost(id, waypoint), delta.magnitude);
                    var before = guard;
                    var phase = BlacksitePatrolPolicy.Step(ref guard, count, now, seed, arrived, hasAlert,
                        combat, hazard, _patrolDead, HeldMask(id));
                    // A successful exchange overrides the phase Step returned.
                    if (TryPatrolExchange(soldier, ref guard, now)) phase = guard.Phase;
                    _manifest._guardDuty[id] = guard;
                    var phaseChanged = phase != before.Phase;
                    var diagnostics = BlacksiteDiagnostics.Enabled;
                    // Any phase other than Alert ends a running alert scan.
                    if (phase != BlacksiteGuardPhase.Alert) soldier.Navigator.EndPatrolAlert();
                    if (phase == BlacksiteGuardPhase.Respond || phase == BlacksiteGuardPhase.Yield)
                    {
                        if (phaseChanged)
                        {
                            // Respond and Yield clear arrival so the member does not keep treating
                            // its post as reached.
                            duty.Arrived = false; duty.ArrivedGoal = Vector3.zero;
                            if (diagnostics) BlacksiteDiagnostics.Log("Job", $"member={soldier.MemberIndex}, patrol {(phase == BlacksiteGuardPhase.Respond ? "respond" : "yield")} waypoint={guard.Index}/{count}"
                                + $", cause={(combat ? "combat" : soldier.ReplicatedStunned ? "stunned" : "hazard")}"
                                + $", dwellLeft={(guard.Dwelling ? guard.DwellLeft.ToString("0.0") : "none")}.");
                        }
                    }
                    else if (phase == BlacksiteGuardPhase.Alert)
                    {
                        if (phaseChanged)
                        {
                            // The navigator holds still for the remaining alert time, and only
                            // when the Alert phase is entered.
                            soldier.Navigator.Dwell(guard.AlertUntil - now, "patrolAlert");
                            if (diagnostics) BlacksiteDiagnostics.Log("Job", $"member={soldier.MemberIndex}, patrol alert waypoint={guard.Index}/{count}"
                                + $", scan={6f:0.0}" + $", dwellLeft={(guard.Dwelling ? guard.DwellLeft.ToString("0.0") : "none")}"
                                + $", nextLeg={BlacksiteOrderPace.Normal}.");
                        }
                    }
                    else if (phase == BlacksiteGuardPhase.Dwell && phaseChanged)
                    {
                        // "Resumed" means the member was already dwelling at the same waypoint and
                        // is not held out.
                        var resumed = before.Dwelling && before.Index == guard.Index && !guard.HeldOut;
                        if (diagnostics) BlacksiteDiagnostics.Log("Job", $"member={soldier.MemberIndex}, patrol dwell waypoint={guard.Index}/{count}"
                            + $", at={BlacksiteDiagnosticFormat.V(waypoint)}, dwell={guard.DwellLeft:0.0}"
                            + ", " + (resumed ? "resumed" : guard.HeldOut ? "heldOut" : "fresh") + ", look=outward.");
                    }
                    else if (phase == BlacksiteGuardPhase.Look)
                    {
                        var dwelt = before.DwellStartedAt >= 0f ? now - before.DwellStartedAt : 0f;
                        // Look moves the published point on to the next waypoint, or to the
                        // handoff stage during an exchange, whose entry TryPatrolExchange has
                        // already written.
                        waypoint = guard.Exchanging ? _patrolExchangePoints[id] : _patrolLoop[guard.Index];
                        _manifest._patrolPoints[id] = waypoint;
                        _manifest._patrolSource[id] = PatrolSourceToken(guard.Index, count);
                        duty.NextPlan = now; duty.Arrived = false;
                        if (diagnostics) BlacksiteDiagnostics.Log("Job", $"member={soldier.MemberIndex}, patrol next waypoint={guard.Index}/{count}"
                            + $", goal={BlacksiteDiagnosticFormat.V(waypoint)}, dwelt={dwelt:0.0}, pace={guard.LegPace}.");
                    }
                    if (guard.HeldOut && !before.HeldOut && diagnostics)
                        BlacksiteDiagnostics.Log("Job", $"member={soldier.MemberIndex}, patrol held out waypoint={guard.Index}"
                            + $"/{count}, cause=everyOtherWaypointHeld.");
                    if (phaseChanged)
                    {
                        duty.NextPlan = now;
                        // Other held-out guards are marked dirty so they re-check once this
                        // member's change of phase may have freed a waypoint.
                        MarkHeldOutGuards(id);
                    }
                    // If the pace the policy wants differs from the current order while that order
                    // still targets this waypoint, a pending revision is pulled in to now.
                    if (BlacksitePatrolPolicy.OrderPace(guard) != duty.Order.Pace &&
                        Vector3.Distance(duty.Order.Destination, waypoint) <= 1.45f &&
                        duty.ReviseAt > now) { duty.ReviseAt = now; duty.NextPlan = now; }
                    // The next plan is due no later than the end of the dwell, or the end of the
                    // alert.
                    if (phase == BlacksiteGuardPhase.Dwell && guard.Dwelling && !guard.HeldOut)
                        duty.NextPlan = Mathf.Min(duty.NextPlan, now + guard.DwellLeft);
                    else if (phase == BlacksiteGuardPhase.Alert) duty.NextPlan = Mathf.Min(duty.NextPlan, guard.AlertUntil);
                    // While dwelling, the lifetime is the dwell left plus any alert time left, at
                    // least 0.5 s: 3 s of dwell plus 2 s of alert gives 5 s. Otherwise the
                    // policy's dwell length for this seed and waypoint is used.
                    var ttl = guard.Dwelling ? Mathf.Max(0.5f, guard.DwellLeft +
                        (phase == BlacksiteGuardPhase.Alert ? guard.AlertUntil - now : 0f))
                        : BlacksitePatrolPolicy.DwellSeconds(seed, guard.Index);
                    // During an alert the member looks at the alert's position; otherwise it looks
                    // outward from the rendezvous.
                    var look = phase == BlacksiteGuardPhase.Alert && hasAlert
                        ? alert.Position : PatrolOutward(ship.RendezvousPosition, waypoint, soldier.transform.forward);
                    Publish(soldier, duty, default(BlacksiteSuccessorSet).WithPost(waypoint, look, ttl));
                }

                /// <summary>
                /// Gives a fixed seed per member: AnimationSeed 2 and MemberIndex 1 give 63.
                /// </summary>
                private static int PatrolSeed(BlacksiteSoldierAI soldier) => soldier.AnimationSeed * 31 + soldier.MemberIndex;

                /// <summary>
                /// Skips the member that triggered the change and flags every other held-out guard
                /// for replanning.
                /// </summary>
                private void MarkHeldOutGuards(ulong except)
                {
                    foreach (var entry in _manifest._guardDuty)
                        if (entry.Key != except && entry.Value.HeldOut) _dirty.Mark(entry.Key);
                }

                /// <summary>
                /// Returns a point PatrolLookMetres beyond the waypoint, along the flat direction
                /// from anchor to waypoint.
                /// </summary>
                private static Vector3 PatrolOutward(Vector3 anchor, Vector3 waypoint, Vector3 forward)
                {
                    // Look direction only.
                    var outward = waypoint - anchor; outward.y = 0f;
                    // When the waypoint is within 0.1 m of the anchor horizontally, the soldier's
                    // flattened facing is used; if that is near zero as well, world forward is
                    // used.
                    if (outward.sqrMagnitude < 0.01f) { outward = forward; outward.y = 0f; }
                    if (outward.sqrMagnitude < 0.0001f) outward = Vector3.forward;
                    return waypoint + outward.normalized * PatrolLookMetres;
                }
            }
        }
    }
}
