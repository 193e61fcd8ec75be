/*
 * Plans what each member of the raid squad does next, on the planner nested inside the manifest
 * controller. PlanDutyOrder chooses a member's own duty in priority order: a cargo order, then
 * boarding, ship-guard posts, and finally the first objective record naming him as carrier. When
 * he has no duty, SupportOrSearchOrder sends him to a nearby fight, to the squad focus, to a
 * follow slot, or to a search beside the local lead. BeginIdleSweep fills two shared lists of
 * lookpoints and their kinds for a member's facing sweep. Per-member Duty entries in _duties carry
 * follow relations and the crossing details that NoteMemberCrossing records and TryGetCrossingLink
 * reads back.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Contracts.Payload;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal sealed partial class BlacksiteObjectiveManifestController
    {
        internal sealed partial class BlacksiteSquadPlanner
        {
            // Builds the look targets for an idle member's facing sweep.
            void BeginIdleSweep(BlacksiteSoldierAI soldier, Duty duty)
            {
                // The two lists are shared buffers kept in lockstep, so index i of the points
                // always pairs with index i of the kinds. Clearing both first means each sweep
                // starts empty, and every later add or reverse must touch both lists.
                _idleSweepPoints.Clear();
                _idleSweepKinds.Clear();

                // An outdoor ship guard looks outward from his own patrol point.
                var ship = _manifest.Ship;
                // This branch needs an outdoor ship guard with a recorded patrol point. It
                // produces a single-target sweep and returns early, so the rear-guard reversal
                // below never applies to it.
                if (ship != null && soldier.IsShipGuard && soldier.isOutside
                    && _manifest._patrolPoints.TryGetValue(soldier.NetworkObjectId, out var guardPoint))
                {
                    // The lookpoint comes from the guard's patrol point and a direction that
                    // PatrolOutward derives from the ship's rendezvous position, the patrol point
                    // and the guard's current forward.
                    AddIdleSweepTarget(soldier.PatrolLookPoint(
                        guardPoint, PatrolOutward(ship.RendezvousPosition, guardPoint, soldier.transform.forward)), BlacksiteSoldierAI.FacingSweepCornerKind);
                    soldier.BeginFacingSweep(_idleSweepPoints, _idleSweepKinds);
                    return;
                }

                var plan = _manifest.RoutePlanner;
                // A missing route planner or an outdoor member gives -1. A negative tile from
                // TileOf takes the same entrance-based branch below.
                var tile = plan != null && !soldier.isOutside ? plan.TileOf(soldier.transform.position) : -1;
                if (tile >= 0)
                {
                    var doorways = plan.DoorwayTargets(tile);
                    var corners = plan.CornerTargets(tile);
                    // HashSet.Add runs first and is not short-circuited, so the first visit
                    // records the tile and is never complete. A repeat visit counts as complete
                    // only when no sweep is running and neither the squad nor this member is
                    // withdrawing.
                    var complete = !duty.SweptTiles.Add(tile) && !soldier.IsFacingSweeping
                        && !_manifest.Returning && !soldier.IsRaidWithdrawing;
                    var sum = Vector3.zero;
                    for (var c = 0; c < corners.Count; c++) sum += corners[c];
                    // The centre is the mean of the corners, e.g. corners (0,0,0), (4,0,0),
                    // (4,0,4), (0,0,4) give (2,0,2). With no corners it is null, and RoomSide then
                    // leaves every target where it is.
                    var centre = corners.Count > 0 ? sum / corners.Count : (Vector3?)null;
                    var leadPoint = Vector3.zero;
                    // Short-circuiting means TryHopDoorway is only called when a next room exists.
                    // Otherwise leadPoint stays zero and entrance is false.
                    var entrance = plan.NextRoom >= 0 && TryHopDoorway(plan, tile, plan.LeadWaypoint, out leadPoint);
                    // This is true only when an entry doorway exists and lies within 5 cm of one
                    // of this tile's doorways.
                    var ownEntrance = _manifest.TryEntryDoorway(out var ownDoorway) && IsOwnDoorway(doorways, ownDoorway);

                    // Only near-exact duplicates vanish: a faintly different mouth is another
                    // angle. Corner targets belong to the unsurveyed floor, so a member back on
                    // swept ground scans just the doorways.
                    if (entrance) AddIdleSweepTarget(RoomSide(leadPoint, centre), BlacksiteSoldierAI.FacingSweepDoorwayKind);
                    // The order of adds sets the sweep order: the lead doorway first, then each
                    // doorway that matches neither the lead doorway nor the entry doorway, then
                    // the entry doorway unless it is the lead one. These skip checks compare raw
                    // doorway positions, while AddIdleSweepTarget also drops duplicates after the
                    // RoomSide pull.
                    for (var d = 0; d < doorways.Count; d++) if (!entrance || !NearIdleSweepTarget(doorways[d], leadPoint))
                        if (!ownEntrance || !NearIdleSweepTarget(doorways[d], ownDoorway))
                            AddIdleSweepTarget(RoomSide(doorways[d], centre), BlacksiteSoldierAI.FacingSweepDoorwayKind);
                    if (ownEntrance && (!entrance || !NearIdleSweepTarget(ownDoorway, leadPoint)))
                        AddIdleSweepTarget(RoomSide(ownDoorway, centre), BlacksiteSoldierAI.FacingSweepDoorwayKind);
                    // Corners come last, and only while the tile is not complete.
                    if (!complete) for (var c = 0; c < corners.Count; c++)
                        AddIdleSweepTarget(RoomSide(corners[c], centre), BlacksiteSoldierAI.FacingSweepCornerKind);
                }
                else
                {
                    // No tile: the main entrance on this side, then a point ahead along the
                    // order's heading.
                    var centre = soldier.isOutside
                        ? _manifest._mission.SquadDirector.OutsideMainEntrance
                        : _manifest._mission.SquadDirector.InsideMainEntrance;
                    // The entrance point is added unadjusted, because there is no room centre to
                    // pull it toward.
                    AddIdleSweepTarget(centre, BlacksiteSoldierAI.FacingSweepEntranceKind);
                    var heading = duty.Order.SquadOrder.Forward;
                    // The heading must have a squared length above RouteSlotForwardFloor. The
                    // ahead point then lies CargoLoadReachDistance along it from the member.
                    if (heading.sqrMagnitude > RouteSlotForwardFloor)
                        AddIdleSweepTarget(soldier.transform.position + heading.normalized * CargoLoadReachDistance, BlacksiteSoldierAI.FacingSweepEntranceKind);
                }

                // The rear guard sweeps the targets in reverse order.
                if (RouteRole(soldier) == BlacksiteSoldierTacticalRole.RearGuard)
                {
                    // Reversing both lists together keeps each point paired with its kind.
                    _idleSweepPoints.Reverse();
                    _idleSweepKinds.Reverse();
                }

                // Every path that reaches here has run one of the branches above. On the indoor
                // tile path the lists can still be empty, for example when the tile has no
                // doorways and is complete.
                soldier.BeginFacingSweep(_idleSweepPoints, _idleSweepKinds);
            }

            /// <summary>
            /// This returns true when any doorway lies within 5 cm of the point, and false for an
            /// empty list.
            /// </summary>
            static bool IsOwnDoorway(IReadOnlyList<Vector3> doorways, Vector3 point)
            {
                for (var d = 0; d < doorways.Count; d++)
                    if (NearIdleSweepTarget(doorways[d], point)) return true;
                return false;
            }

            /// <summary>
            /// A linear scan drops a point within 5 cm of one already listed. The kind of the
            /// first-added point wins, which is why doorways are added before corners.
            /// </summary>
            void AddIdleSweepTarget(Vector3 point, byte kind)
            {
                for (var i = 0; i < _idleSweepPoints.Count; i++)
                    if (NearIdleSweepTarget(_idleSweepPoints[i], point)) return;
                _idleSweepPoints.Add(point);
                _idleSweepKinds.Add(kind);
            }

            /// <summary>
            /// 0.0025 is 0.05 squared, so positions closer than 5 cm count as the same point.
            /// </summary>
            static bool NearIdleSweepTarget(Vector3 a, Vector3 b)
            {
                // Two positions this close are one lookpoint.
                return (a - b).sqrMagnitude <= 0.0025f;
            }

            // A target is pulled toward the room's centre, by at most the custody stop
            // distance, so the lookpoint stays in the room the member owns.
            static Vector3 RoomSide(Vector3 point, Vector3? centre)
            {
                // The pull is horizontal only, because inward.y is zeroed, so the result keeps the
                // target's own height. A zero distance takes the first branch, returns the point
                // unchanged and avoids a division by zero.
                if (!centre.HasValue) return point;
                var inward = centre.Value - point;
                inward.y = 0f;
                var length = inward.magnitude;
                // If the centre lies 10 m away horizontally, the point moves
                // CustodyStopDistance/10 of the way toward it. If it lies within the stop
                // distance, the point moves onto the centre's horizontal position.
                return length <= CustodyStopDistance
                    ? point + inward
                    : point + inward * (CustodyStopDistance / length);
            }

            BlacksiteSoldierTacticalRole RouteRole(BlacksiteSoldierAI soldier)
            {
                // IndexOf returns -1 for a member not in the route list. Both -1 and slot 0
                // therefore resolve to Leader.
                var slot = _manifest._routeRaiders.IndexOf(soldier);
                // The count passed to ResolveRole is at least 2, even when the route list holds a
                // single raider.
                return slot > 0
                    ? BlacksiteFormationPlanner.ResolveRole(slot,
                        Mathf.Max(2, _manifest._routeRaiders.Count))
                    : BlacksiteSoldierTacticalRole.Leader;
            }

            BlacksiteMemberOrder PlanDutyOrder(BlacksiteSoldierAI soldier,
                out BlacksiteFollowOrder follow)
            {
                // Only the SupportOrSearchOrder paths can set a follow relation. Every duty path
                // here returns with follow left at default.
                follow = default;
                // A member outside but standing in the cargo area keeps ship access ready.
                if (soldier.isOutside && _manifest.Ship.ContainsCargo(soldier.transform.position))
                    _manifest.Ship.EnsureAccessServer();

                // These defaults survive only for an outdoor member with nothing assigned who is
                // needed inside. He infiltrates toward his crossing.
                var aim = CrossingFor(soldier);
                var kind = BlacksiteSquadOrderKind.Infiltrate;
                var carrying = false;
                BlacksiteApproachProfile approach = default;

                // Cargo outranks support: dropping a live container to cure a split is the squad
                // abandoning the one thing that decides the raid.
                if (_manifest.TryCargoOrder(soldier, out var cargoOrder))
                    return cargoOrder;

                // Boarding outranks everything, including custody.
                if (_manifest.Returning || soldier.IsRaidWithdrawing)
                {
                    // A withdrawing squad or member always boards, whatever the objective records
                    // say.
                    aim = _manifest.BoardingApproach();
                    kind = BlacksiteSquadOrderKind.Board;
                }
                else if (soldier.IsShipGuard)
                {
                    // The ramp guard holds his patrol point outside and heads out from inside.
                    aim = soldier.isOutside
                        ? _manifest.GuardPatrolPoint(soldier)
                        : CrossingFor(soldier);
                    // An outdoor guard holds his patrol point. An indoor guard takes the Extract
                    // kind toward his crossing.
                    kind = soldier.isOutside ? BlacksiteSquadOrderKind.Hold : BlacksiteSquadOrderKind.Extract;
                }
                else
                {
                    var carried = false;
                    // Every path through the loop body ends in break or return. So only the first
                    // record naming this member as carrier decides the order, whether or not that
                    // record is already carried.
                    foreach (var shared in _manifest.Records)
                    {
                        if (shared.CarrierId != soldier.NetworkObjectId) continue;
                        carried = true;
                        carrying = true;
                        // ObjectiveWorld is compared with isOutside below, so true means the
                        // objective lies outside.
                        var objectiveOutside = _manifest.ObjectiveWorld(in shared);
                        if (shared.Phase == BlacksiteObjectivePhase.Carried && shared.Kind == BlacksiteObjectiveKind.Witness)
                        {
                            // The witness is handled until he is aboard.
                            aim = _manifest.Ship.BoardingPosition;
                            kind = BlacksiteSquadOrderKind.Extract;
                            approach = CustodyProfile(aim);
                            break;
                        }

                        if (shared.Phase == BlacksiteObjectivePhase.Carried)
                        {
                            // A carried cart follows its leg's goal; anything else goes to the
                            // cargo delivery point.
                            var cart = shared.Kind == BlacksiteObjectiveKind.Payload
                                ? BlacksiteObjectiveManifestController.Resolve(shared.ObjectId)
                                    ?.GetComponent<PayloadCartController>()
                                : null;
                            // The `cart ?` tests use Unity's object truth check, so a destroyed
                            // cart counts as missing and the leg stays default.
                            var leg = cart ? _manifest.CartLeg(shared, cart)
                                : default(PayloadCartLeg);
                            // A resolved cart with no existing leg cannot be delivered, so the
                            // member is released to support or search.
                            if (cart && !leg.Exists)
                            {
                                // Nothing can deliver this cart: support or search instead.
                                return SupportOrSearchOrder(soldier, out follow);
                            }
                            aim = cart ? leg.OrderGoal : _manifest.CargoDeliveryPoint(shared);
                            kind = BlacksiteSquadOrderKind.Extract;
                            // A leg that crosses the boundary leaves no approach profile. The
                            // member order then uses aim as the facing point and 0.45 as the
                            // reach.
                            if (leg.Crosses) break;
                            // Non-crossing delivery uses the cargo-load stop and reach distances
                            // around the goal.
                            approach = new BlacksiteApproachProfile(CargoLoadStopDistance, CargoLoadReachDistance, aim, false, true);
                            break;
                        }

                        // The objective is on the other side of the boundary: cross first.
                        if (soldier.isOutside != objectiveOutside)
                        {
                            // Objective and member are on opposite sides, so the member heads for
                            // his crossing first. The order kind follows the side he is leaving.
                            aim = CrossingFor(soldier);
                            kind = soldier.isOutside ? BlacksiteSquadOrderKind.Infiltrate : BlacksiteSquadOrderKind.Extract;
                            break;
                        }

                        // PickupApproach sets the aim. The kind is ApproachObjective for a witness
                        // and RecoverDrive for anything else.
                        aim = _manifest.PickupApproach(shared, soldier);
                        kind = shared.Kind == BlacksiteObjectiveKind.Witness
                            ? BlacksiteSquadOrderKind.ApproachObjective
                            : BlacksiteSquadOrderKind.RecoverDrive;
                        // A refusal clears this member's planning block before he is released, so
                        // support planning starts without it.
                        if (_manifest.StandRefusedFromAfar(shared, soldier))
                        {
                            _manifest._planningBlocked.Remove(soldier.NetworkObjectId);
                            return SupportOrSearchOrder(soldier, out follow);
                        }
                        var handleCart = shared.Kind == BlacksiteObjectiveKind.Payload
                            ? BlacksiteObjectiveManifestController.Resolve(shared.ObjectId)
                                ?.GetComponent<PayloadCartController>()
                            : null;

                        // A payload record whose cart cannot be resolved skips this branch and
                        // falls through to the barrier and contact checks.
                        if (handleCart)
                        {
                            // A cart is approached at its handle.
                            var handleApproach = _manifest.TryHandleApproach(shared, handleCart, soldier, out aim);
                            // TryHandleApproach writes aim itself. Only its default result builds
                            // a handle profile around the cart's position. Any other result ends
                            // the loop with no profile.
                            if (handleApproach != default) break;
                            approach = BlacksiteObjectiveManifestController.HandleProfile(
                                handleCart.transform.position,
                                BlacksiteObjectiveManifestController.IsHandleApproachRelocated(handleCart, aim));
                            break;
                        }

                        // A guarded objective is approached through its barrier; a witness stops
                        // at custody range; anything else is approached to contact reach.
                        if (soldier.isOutside == objectiveOutside
                            && BlacksiteObjectiveApproach.TryResolveBarrier(
                                _manifest._mission, shared.Kind, out var barrierPos, out _))
                        {
                            // A barrier turns the order into OverrideObjective. The last flag is
                            // true when the member is already within 6 m of the barrier.
                            approach = new BlacksiteApproachProfile(ContainerLockStopDistance, ContainerLockReachDistance,
                                barrierPos, true,
                                Vector3.Distance(soldier.transform.position, barrierPos)
                                    <= 6f);
                            kind = BlacksiteSquadOrderKind.OverrideObjective;
                        }
                        else if (shared.Kind == BlacksiteObjectiveKind.Witness && soldier.isOutside == objectiveOutside)
                        {
                            approach = CustodyProfile(aim);
                        }
                        else if (soldier.isOutside == objectiveOutside)
                        {
                            // A plain pickup uses the pickup distances around the record's
                            // position, with the same 6 m closeness flag.
                            approach = new BlacksiteApproachProfile(PickupStopDistance, PickupReachDistance,
                                shared.Position, true,
                                Vector3.Distance(soldier.transform.position, shared.Position)
                                    <= 6f);
                        }
                        break;
                    }

                    // With no record naming him, a member supports or searches. The exception is
                    // an outdoor member needed inside, who keeps the default infiltrate order.
                    if (!carried)
                    {
                        // A member with nothing in hand supports or searches, unless he is
                        // outside and needed inside.
                        if (!soldier.isOutside || !_manifest.RequiresInterior(soldier))
                            return SupportOrSearchOrder(soldier, out follow);
                    }
                }

                // Inside members skip this, so only an outdoor member heading to board or extract
                // triggers the ship access call.
                if (kind == BlacksiteSquadOrderKind.Board || kind == BlacksiteSquadOrderKind.Extract)
                {
                    // A member heading back from outside needs ship access ready.
                    if (soldier.isOutside) _manifest.Ship.EnsureAccessServer();
                }

                // The order's direction vector runs from the member to the aim.
                var order = new BlacksiteSquadOrder(0, kind,
                    BlacksiteFormationKind.InteractionStack, aim, aim - soldier.transform.position);
                // Without a profile, the facing point is the aim itself and the reach radius falls
                // back to 0.45.
                var member = new BlacksiteMemberOrder(order, aim, approach.HasValue ? approach.FacingPoint : aim,
                    CustodyReachDistance, approach.HasValue ? approach.ReachRadius : 0.45f,
                    carrying, approach);
                // Only a withdrawing member's boarding order is urgent. A squad-wide return keeps
                // the default pace.
                return kind == BlacksiteSquadOrderKind.Board && soldier.IsRaidWithdrawing
                    ? member.WithPace(BlacksiteOrderPace.Urgent)
                    : member;
            }

            // A member with no duty of his own supports a nearby fight, the squad focus or
            // the lead, or searches.
            BlacksiteMemberOrder SupportOrSearchOrder(BlacksiteSoldierAI soldier,
                out BlacksiteFollowOrder follow)
            {
                // A follow relation is only produced by the FollowOrder paths below. Every other
                // return leaves it at default.
                follow = default;

                // A raider's own live contact outranks the squad focus: while a teammate close by
                // is fighting, he takes a reachable standoff point between the contact and himself.
                if (soldier.TryGetWorld(out var world)
                    && world.TryGetAlert(soldier.PerceptionSlot, out var alert)
                    && Mathf.Abs(alert.Position.y - soldier.transform.position.y) < 3f
                    && Vector3.Distance(alert.Position, soldier.transform.position) < 18f
                    && _manifest._members.Any(m => m != soldier && m.isOutside == soldier.isOutside
                        && m.IsObjectiveCombatActive
                        && Vector3.Distance(m.transform.position, soldier.transform.position) < 18f))
                {
                    // The standoff point is 4 m from the alert toward the member, measured flat.
                    // An alert at (0,0,0) and a member at (10,2,0) give (4,0,0). It must sample
                    // onto the navmesh within 1 m and pass a walk check, or planning falls through
                    // to the squad focus.
                    var towardSelf = soldier.transform.position - alert.Position;
                    var step = alert.Position + Vector3.ProjectOnPlane(towardSelf, Vector3.up).normalized
                        * 4f;
                    if (NavMesh.SamplePosition(step, out var supportHit, 1f, NavMesh.AllAreas))
                    {
                        var route = BlacksiteTraveller.Soldier(soldier);
                        if (BlacksiteReachability.Walk(in route, soldier.transform.position, supportHit.position, null).Reachable)
                        {
                            return MakeOrder(BlacksiteSquadOrderKind.Support,
                                supportHit.position, alert.Position);
                        }
                    }
                }

                var focus = _manifest.ResolveSquadFocus(soldier,
                    out var objective, out var hasObjective, out var carrier);
                // ulong.MaxValue marks "no objective" in the focus note.
                var focusId = hasObjective ? objective.ObjectId : ulong.MaxValue;
                var kind = focus.Kind;
                // Under a carrier focus the carrier is excluded from the lead candidates, so the
                // local lead is someone else.
                var lead = LocalLead(soldier,
                    kind == BlacksiteSquadFocusKind.Carrier ? carrier : null);
                // With no member to anchor on, idle at the boarding approach.
                if (lead == null)
                {
                    // The focus is noted as None with a reason, and the member holds at the
                    // boarding approach facing it.
                    _manifest.NoteSquadFocus(soldier, new BlacksiteSquadFocus(BlacksiteSquadFocusKind.None,
                        "no member remains to anchor on"), focusId);
                    var boardingAim = _manifest.BoardingApproach();
                    return MakeOrder(BlacksiteSquadOrderKind.Hold, boardingAim, boardingAim);
                }
                _manifest.NoteSquadFocus(soldier, focus, focusId);

                // This is true when an outdoor member is needed inside, or an indoor member is
                // not. Under an objective focus that sends him across the boundary.
                var onObjectiveSide = soldier.isOutside == _manifest.RequiresInterior(soldier);
                if (kind == BlacksiteSquadFocusKind.Objective || kind == BlacksiteSquadFocusKind.Carrier)
                {
                    if (kind == BlacksiteSquadFocusKind.Objective && onObjectiveSide)
                    {
                        // The asset is across the boundary: cross and join.
                        var crossing = CrossingFor(soldier);
                        return MakeOrder(soldier.isOutside ? BlacksiteSquadOrderKind.Infiltrate
                                : BlacksiteSquadOrderKind.Extract, crossing, crossing);
                    }

                    var carried = objective.Phase == BlacksiteObjectivePhase.Carried;
                    // A carrier focus becomes a follow only when FollowTargetFor rules Anchor. Its
                    // role string decides whether the follow relation carries the objective.
                    if (kind == BlacksiteSquadFocusKind.Carrier
                        && FollowTargetFor(soldier, carrier, carried, out var anchorAttempt)
                            == BlacksiteFollowTarget.Anchor)
                    {
                        return FollowOrder(soldier, carrier, carried ? "carrier" : "operator",
                            anchorAttempt, out follow);
                    }

                    // Otherwise take a support point beside the objective, or at a cart's handle.
                    var position = objective.Position;
                    // For a payload with a live cart, support is staged around the cart's handle
                    // rather than its recorded position.
                    if (objective.Kind == BlacksiteObjectiveKind.Payload)
                    {
                        var cart = BlacksiteObjectiveManifestController.Resolve(objective.ObjectId)
                            ?.GetComponent<PayloadCartController>();
                        if (cart) position = cart.NpcHandlePosition;
                    }
                    // The staged point is used only when SupportPoint reports a default fallback
                    // and TryOffObject finds a spot at least 2 m off the object.
                    var support = _manifest.SupportPoint(soldier, position,
                        position - soldier.transform.position, position.y, out var fallback);
                    if (fallback == default
                        && TryOffObject(support, objective.Position, soldier.transform.position, out var staged))
                        return MakeOrder(BlacksiteSquadOrderKind.Support, staged, position);

                    // Otherwise the planning block is cleared, and the member continues to the
                    // route or search logic below.
                    _manifest._planningBlocked.Remove(soldier.NetworkObjectId);
                }

                // While the squad route is being followed, its lead goal is the common goal.
                // Otherwise the lead's search goal is used.
                var following = _manifest.TickSquadRoute(lead);
                var goal = following
                    ? _manifest._routeLeadGoal
                    : SearchGoal(lead);
                // A zero goal is treated as no goal. A follower more than 4 m above or below the
                // goal is sent straight to it, facing it, instead of taking a formation slot.
                if (lead != soldier && goal != Vector3.zero
                    && Mathf.Abs(goal.y - soldier.transform.position.y) > 4f)
                    return MakeOrder(BlacksiteSquadOrderKind.Support, goal, goal);

                Vector3 aim;
                if (lead == soldier)
                {
                    aim = goal;
                    // The lead of a split squad waits for his stragglers for one regroup
                    // window, unless his route is already moving him on through a single doorway.
                    var stranded = _manifest._members.Any(s => !s.IsShipGuard && !s.IsRaidWithdrawing
                        && s.isOutside == soldier.isOutside
                        && !s.ReplicatedStunned
                        && s != lead
                        && Vector3.Distance(s.transform.position, lead.transform.position) > 14f);
                    // Orderable means the route is moving the lead from the current tile to a
                    // different next room, and the current tile has at most one doorway.
                    var orderable = following && _manifest.RoutePlanner != null
                        && _manifest.RoutePlanner.CurrentTile >= 0
                        && _manifest.RoutePlanner.NextRoom >= 0
                        && _manifest.RoutePlanner.NextRoom != _manifest.RoutePlanner.CurrentTile
                        && _manifest.RoutePlanner.DoorwayTargets(_manifest.RoutePlanner.CurrentTile).Count <= 1;
                    // One wait window per side, opened on the first stranded read
                    // and reset the moment the lead is actually doing something else:
                    var band = soldier.isOutside ? 1 : 0;
                    // Example: a straggler first reads stranded at time 100, so the window ends at
                    // 106 and the lead holds at his own position until then. After 106 the value
                    // stays nonzero, so no new window opens until the straggler regroups or the
                    // route becomes orderable and resets it to 0.
                    if (!stranded || orderable)
                        _manifest._regroupUntil[band] = 0f;
                    else if (_manifest._regroupUntil[band] == 0f)
                        _manifest._regroupUntil[band] = Time.time + 6f;
                    if (stranded && !orderable && Time.time < _manifest._regroupUntil[band])
                    {
                        // Holding means aiming at his own position. The duty's ReviseAt is moved
                        // to the window's end so the order is revisited when the wait runs out.
                        aim = lead.transform.position;
                        if (_duties.TryGetValue(soldier.NetworkObjectId, out var wait))
                            wait.ReviseAt = _manifest._regroupUntil[band];
                    }
                }
                else
                {
                    // A route slot order wins over a follow, and a follow wins over the
                    // moving-follower goal.
                    if (_manifest.TryRouteSlotOrder(soldier, lead, goal, out var slotOrder))
                        return slotOrder;
                    if (FollowTargetFor(soldier, lead, false, out var anchorAttempt) == BlacksiteFollowTarget.Anchor)
                        return FollowOrder(soldier, lead, "member", anchorAttempt, out follow);

                    // A member following another member walks toward the lead's own task goal,
                    // falling back to a search of his own.
                    aim = BlacksiteSquadPlannerRules.MovingFollowerGoal(
                            soldier.GetThreatVelocity(),
                            WalkingGoal(soldier),
                            TryGetTaskGoal(lead, out var anchorTask) ? anchorTask : goal)
                        ?? SearchGoal(soldier);
                }

                // The facing point is 5 m along the lead's forward from the aim.
                return MakeOrder(BlacksiteSquadOrderKind.Support, aim, aim + lead.transform.forward * 5f);
            }

            // The local lead is the lowest-indexed free member on this side and storey who
            // has not boarded, is not stranded and has no job of his own.
            BlacksiteSoldierAI LocalLead(BlacksiteSoldierAI soldier, BlacksiteSoldierAI except)
            {
                // The soldier himself may qualify even when he has his own job. The result is null
                // when nobody on his side and storey qualifies, and the lowest MemberIndex wins
                // ties.
                return _manifest._members
                    .Where(s => s != except
                        && !s.IsShipGuard && !s.IsRaidWithdrawing && !s.ReplicatedStunned
                        && !s.HasBoardedShip
                        && s.isOutside == soldier.isOutside
                        && !s.Navigator.IsStranded
                        && !BlacksiteResponsePolicy.OffStorey(s.transform.position.y,
                            soldier.transform.position.y)
                        && (s == soldier || !_manifest.HasOwnJob(s)))
                    .OrderBy(s => s.MemberIndex)
                    .FirstOrDefault();
            }

            // Whether this member may follow the anchor, and the anchor's open attempt.
            BlacksiteFollowTarget FollowTargetFor(BlacksiteSoldierAI soldier, BlacksiteSoldierAI anchor,
                bool carriesObjective, out int anchorAttempt)
            {
                // The anchor is held only if it exists, is not this member, has not lost
                // transport, and FollowEndReason finds no reason to end the follow.
                var heldAnchor = anchor != null && anchor != soldier
                    && !anchor.HasLostTransport
                    && BlacksiteMotionPolicy.FollowEndReason(true, anchor.isEnemyDead,
                        true, BlacksiteSoldierAI.BlacksiteNavigator.BlacksiteMotionOwner.AnchorBoarding(anchor), anchor.HasBoardedShip,
                        carriesObjective, !carriesObjective || anchor.IsObjectiveCarrier) == null;
                BlacksiteObjectiveManifestController.BlacksiteSquadPlanner.Duty anchorDuty = null;
                // The attempt is bound only when the held anchor has a duty with an open budget
                // attempt. The attempt number is then its budget generation, otherwise 0.
                var boundAttempt = heldAnchor
                    && _duties.TryGetValue(anchor.NetworkObjectId, out anchorDuty)
                    && anchorDuty.Budget.AttemptOpen;
                anchorAttempt = boundAttempt ? anchorDuty.Budget.Generation : 0;
                // The routed flag needs a navigator. With no anchor duty, it uses
                // BlacksiteBlockedCause.None as the blocked cause.
                return BlacksiteSquadPlannerRules.FollowTarget(
                    heldAnchor, boundAttempt,
                    heldAnchor && anchor.Navigator != null
                        && BlacksiteSquadPlannerRules.AnchorRouted(anchor.Navigator.HasRoute,
                            anchorDuty?.Blocked ?? BlacksiteBlockedCause.None),
                    Leashed(soldier));
            }

            /// <summary>
            /// Only an outdoor ship guard whose resolved intent leashes duty counts as leashed.
            /// </summary>
            bool Leashed(BlacksiteSoldierAI soldier) =>
                soldier.IsShipGuard && soldier.isOutside
                && BlacksiteDeploymentPolicy.LeashesDuty(ResolveIntent(soldier).Item1);

            // Reuses a still-held follow of the same anchor and attempt; otherwise builds a
            // fresh follow relation at this member's rank behind the anchor.
            BlacksiteMemberOrder FollowOrder(BlacksiteSoldierAI soldier, BlacksiteSoldierAI anchor,
                string role, int anchorAttempt,
                out BlacksiteFollowOrder follow)
            {
                var id = soldier.NetworkObjectId;
                var carries = role == "carrier";
                // The held order is reused only when the follow is still bound to the current
                // assignment, no retry is pending, and anchor, carrying flag and attempt all
                // match. Any mismatch rebuilds the relation.
                if (_duties.TryGetValue(id, out var held) && FollowHeld(held)
                    && !held.Retry
                    && held.Follow.AnchorId == anchor.NetworkObjectId
                    && held.Follow.CarriesObjective == carries
                    && held.Follow.AnchorAttempt == anchorAttempt)
                {
                    follow = held.Follow;
                    return held.Order;
                }

                // A rebuilt follow clears the planning block. The cause string reads like
                // "carrier:3" from the role and the anchor's member index.
                _manifest._planningBlocked.Remove(id);
                var rank = FollowRank(soldier, anchor);
                var cause = role + ":" + anchor.MemberIndex;
                var relation = new BlacksiteSoldierAI.BlacksiteNavigator.BlacksiteFollow(anchor, rank, 2.9f,
                    cause, carries);
                follow = new BlacksiteFollowOrder(BlacksiteFollowTarget.Anchor,
                    relation, anchor, carries, anchorAttempt, 0);
                return FollowGoal(soldier, anchor, rank);
            }

            // A follower's goal is his ranked slot behind the anchor, facing along the anchor's heading.
            static BlacksiteMemberOrder FollowGoal(BlacksiteSoldierAI soldier,
                BlacksiteSoldierAI anchor, int rank)
            {
                // The member's own motion component computes the ranked slot goal. The facing
                // point is 5 m ahead along the heading returned for the anchor's forward.
                var goal = soldier.Navigator.Motion.FollowGoalFor(anchor, rank);
                return MakeOrder(BlacksiteSquadOrderKind.Support, goal,
                    goal + BlacksiteSoldierAI.BlacksiteNavigator.BlacksiteFollow.Heading(anchor.transform.forward) * 5f);
            }

            int FollowRank(BlacksiteSoldierAI soldier, BlacksiteSoldierAI anchor)
            {
                var rank = 0;
                // The rank counts live, non-guard, unboarded members on the same side with a lower
                // MemberIndex, excluding this member and the anchor. For example, an anchor at
                // index 0 and other members at 1, 2 and 3 give the member at 3 rank 2.
                foreach (var other in _manifest._members) if (other != null && other != soldier && other != anchor
                    && !other.isEnemyDead && !other.IsShipGuard && !other.HasBoardedShip
                    && other.isOutside == soldier.isOutside && other.MemberIndex < soldier.MemberIndex) rank++;
                return rank;
            }

            // Keeps a support goal off the object itself: a staged point too close to the
            // object is moved to a navigable point at least two metres out.
            static bool TryOffObject(Vector3 staged, Vector3 objectPosition, Vector3 member,
                out Vector3 point)
            {
                // The point starts as the staged point, so a false return still leaves it there.
                point = staged;
                var away = Vector3.ProjectOnPlane(staged - objectPosition, Vector3.up);
                // Distances are measured flat, so height differences never count toward the 2 m
                // clearance.
                if (away.magnitude >= 2f) return true;
                var direction = Vector3.ProjectOnPlane(member - objectPosition, Vector3.up);
                // The search starts from the direction to the member. If he stands on the object,
                // it uses the staged offset, and failing that the world forward axis.
                if (direction.sqrMagnitude < 0.01f)
                    direction = away.sqrMagnitude >= 0.01f ? away : Vector3.forward;
                // There are at most seven samples: step -1 tries the staged direction, then steps
                // 0 to 5 rotate the member's direction by 0, 60, ... 300 degrees. Each samples
                // 2.45 m out within 0.45 m and keeps the first hit at least 2 m out.
                for (var step = -1; step < 6; step++)
                {
                    var heading = step < 0 ? away
                        : Quaternion.Euler(0f, 60f * step, 0f) * direction;
                    // The staged offset can be zero at step -1, and normalising it would give no
                    // direction, so it is skipped.
                    if (heading.sqrMagnitude < 0.01f) continue;
                    if (NavMesh.SamplePosition(objectPosition + heading.normalized
                        * 2.45f, out var hit, 0.45f,
                        NavMesh.AllAreas)
                        && Vector3.ProjectOnPlane(hit.position - objectPosition,
                            Vector3.up).magnitude >= 2f)
                    {
                        point = hit.position;
                        return true;
                    }
                }
                return false;
            }

            // A follower uses his anchor's crossing when the anchor has one that fits;
            // otherwise the main entrance on his own side.
            internal bool TryGetCrossingLink(BlacksiteSoldierAI member,
                out Vector3 nearSide, out int entranceId)
            {
                nearSide = Vector3.zero;
                entranceId = -1;
                // Without a member or squad director this returns false with zero and -1.
                // Otherwise it always returns true.
                var director = _manifest._mission != null ? _manifest._mission.SquadDirector : null;
                if (member == null || director == null) return false;
                // The anchor's crossing is used only when this member holds a bound follow, the
                // anchor has a duty, and UsesAnchorCrossing accepts its side match.
                if (_duties.TryGetValue(member.NetworkObjectId, out var held) && FollowHeld(held)
                    && _duties.TryGetValue(held.Follow.AnchorId, out var anchor)
                    && BlacksiteSquadPlannerRules.UsesAnchorCrossing(anchor.HasCrossing,
                        anchor.CrossedFromOutside == member.isOutside))
                {
                    nearSide = anchor.CrossedFrom;
                    entranceId = anchor.CrossedEntranceId;
                    return true;
                }
                // The fallback is the main entrance on the member's current side, with the
                // director's chosen entrance id.
                nearSide = member.isOutside
                    ? director.OutsideMainEntrance : director.InsideMainEntrance;
                entranceId = director.ChosenEntranceId;
                return true;
            }

            /// <summary>
            /// A follow is held only while its sequence matches the duty's valid assignment. A
            /// newer assignment invalidates it.
            /// </summary>
            static bool FollowHeld(Duty duty) =>
                duty.Follow.IsFollow && duty.Assignment.IsValid
                && duty.Follow.Sequence == duty.Assignment.Sequence;

            internal bool TryGetFollowOrder(ulong member, out BlacksiteFollowOrder follow)
            {
                follow = default;
                // Besides the duty's own check, the follow must match the sequence of the
                // assignment that TryGetAssignment returns now.
                if (!_duties.TryGetValue(member, out var duty) || !FollowHeld(duty)) return false;
                BlacksiteSquadAssignment assignment;
                if (!TryGetAssignment(member, out assignment)
                    || assignment.Sequence != duty.Follow.Sequence) return false;
                follow = duty.Follow;
                return true;
            }

            // One member crossed: mark him for re-planning and record the crossing on his duty.
            internal void NoteMemberCrossing(BlacksiteSoldierAI soldier, Vector3 nearSide,
                int entranceId, bool fromOutside)
            {
                if (soldier == null) return;
                var id = soldier.NetworkObjectId;
                // The member is marked dirty and his crossing count is raised even when he has no
                // duty yet.
                _dirty.Mark(id);
                _crossings[id] = CrossingCount(id) + 1;
                // Crossing details are stored only on an existing duty. TryGetCrossingLink reads
                // them when followers pick a crossing.
                if (_duties.TryGetValue(id, out var duty))
                {
                    duty.HasCrossing = true;
                    duty.CrossedFrom = nearSide;
                    duty.CrossedEntranceId = entranceId;
                    duty.CrossedFromOutside = fromOutside;
                }
            }
        }
    }
}
