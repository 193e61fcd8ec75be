/*
 * Works out where a squad member should stand to work a mission objective, a payload cart handle
 * or a support position, and decides which members answer detected players. The pickup and cart
 * paths share per-object dictionaries: the standing point, the target it was solved for, the
 * owning member, a retry time and the last refusal text. These cache one member's answer and pace
 * how often it is solved again. Support points and player responses are cached per member in the
 * same way. Player assignments are rebuilt from the world rows on a timer, with trackers first,
 * assists second and stale entries pruned last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal sealed partial class BlacksiteObjectiveManifestController
    {
        /// <summary>
        /// Returns true with a standing point for this soldier, or false when the record cannot be
        /// worked now. The point starts at the record position, so a false result still leaves a
        /// defined value. Witness records stand next to their live row, and other kinds go through
        /// barrier-aware resolution. Both paths reuse a saved answer where they can.
        /// </summary>
        private bool TryPickupApproach(BlacksiteObjectiveSnapshot record, BlacksiteSoldierAI soldier, out Vector3 point)
        {
            point = record.Position;
            // Payload records take no standing point here; success only depends on the cart's row
            // still being live.
            if (record.Kind == BlacksiteObjectiveKind.Payload)
            {
                BlacksiteWorldRow row;
                return TryLiveRow(record.ObjectId, out row);
            }
            // Rejected when the policy refuses the pairing of the soldier's world, inside or
            // outside, with the record's world and whether it is being carried.
            if (!BlacksiteObjectivePolicy.MayWorkRecord(
                    soldier.isOutside == ObjectiveWorld(record),
                    record.Phase == BlacksiteObjectivePhase.Carried))
            {
                return false;
            }

            // Without a round instance the mask is -1, which in Unity selects every layer.
            int roomMask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : -1;
            // Witnesses are aimed at their live row position rather than the snapshot position,
            // because the subject can move.
            if (record.Kind == BlacksiteObjectiveKind.Witness)
            {
                var witness = record.ObjectId;
                BlacksiteWorldRow row;
                if (!TryLiveRow(witness, out row)) return false;
                var target = row.Position;
                // A saved answer is reused only if this soldier owns it and the witness has moved
                // less than 0.35 m since it was solved.
                if (SavedApproach(witness, soldier, target, ref point)) return true;
                Vector3 standing; NavMeshPathStatus? navStatus; string witnessReason;
                var witnessOk = BlacksiteObjectiveApproach.TryStand(target, soldier,
                    out standing, out navStatus, out witnessReason);
                // The diagnostic line is limited to one per witness per second, keyed by the next
                // allowed log time.
                if (BlacksiteDiagnostics.Enabled &&
                    (!_witnessPointLogAt.TryGetValue(witness, out float witnessNext) ||
                     Time.time >= witnessNext))
                {
                    _witnessPointLogAt[witness] = Time.time + 1f;
                    BlacksiteDiagnostics.Log("Objective",
                        "event=witnessPoint, object=" + witness +
                        ", member=" + soldier.MemberIndex +
                        ", source=" + (witnessOk ? "live" : "refused") +
                        ", navStatus=" + (navStatus.HasValue
                            ? navStatus.Value.ToString() : "none") +
                        ", point=" + (witnessOk ? BlacksiteDiagnosticFormat.V(standing)
                            : "none") +
                        ", live=" + BlacksiteDiagnosticFormat.V(target) +
                        ", reason=" + (witnessReason ?? "none"));
                }
                if (witnessOk) return PublishApproach(record, soldier, standing, target, out point);
                // A refused stand is re-evaluated at most once a second.
                if (_approachRetry.TryGetValue(witness, out float witnessDue) &&
                    Time.time < witnessDue) return false;
                _approachRetry[witness] = Time.time + 1f;
                return RefuseApproach(record, soldier, witnessReason);
            }
            // When a barrier is resolved, its pose and bounds steer the solve, and the load target
            // and crate are not looked up.
            var barrier = BlacksiteObjectiveApproach.TryResolveBarrier(_mission,
                record.Kind, out var pose, out var bounds);
            // The pose is zeroed while there is no barrier, so two unbarred results compare equal
            // and do not count as a change.
            var resolvedBarrier = (barrier, barrier ? pose : Vector3.zero);
            var barrierChanged = BarrierChanged(_approachBarrier.TryGetValue(
                record.ObjectId, out var previousBarrier), previousBarrier, resolvedBarrier);
            // If the barrier state is unchanged, a saved answer owned by this soldier for the same
            // position short-circuits the solve.
            if (!barrierChanged &&
                SavedApproach(record.ObjectId, soldier, record.Position, ref point)) return true;
            // Inside the one-second retry window the last published point is handed back whoever
            // owns it. If none was ever published, the call fails without a new solve.
            if (!barrierChanged && _approachRetry.TryGetValue(record.ObjectId, out var retryAt) &&
                Time.time < retryAt)
            {
                if (!_pickupApproaches.TryGetValue(record.ObjectId, out var previous)) return false;
                point = previous;
                return true;
            }
            // The retry time and barrier are stamped before solving, so a refused solve is also
            // paced to once a second.
            _approachRetry[record.ObjectId] = Time.time + 1f;
            _approachBarrier[record.ObjectId] = resolvedBarrier;
            var floor = SupportFloor(record);
            // The number of past pickup failures for the object is passed to the resolver, with
            // zero when none are recorded.
            var failures = _pickupFailures.TryGetValue(record.ObjectId, out var global) ? global : 0;
            Transform loadTarget = null, raiderCrate = null;
            // An opened cargo crate is only considered for ShadowDrive records, and only when no
            // barrier is in play.
            if (!barrier)
            {
                loadTarget = Resolve(record.ObjectId)?.transform;
                var crate = record.Kind == BlacksiteObjectiveKind.ShadowDrive
                    ? Resolve(_mission.SecondaryTargetNetworkId)?
                        .GetComponent<TelviVia.Contracts.ShadowRaid.ShadowRaidCargoCrate>()
                    : null;
                if (crate != null && crate.Opened) raiderCrate = crate.transform;
            }
            // A refusal is recorded and possibly charged as a probe failure. A success is
            // published as this soldier's owned answer.
            if (!BlacksiteObjectiveApproach.TryResolve(record.Position,
                    floor, barrier, pose, bounds,
                    soldier.transform.position, soldier.transform,
                    ReachabilityOrigin(record.Position, ObjectiveWorld(record)),
                    roomMask, failures, record.ObjectId,
                    loadTarget, raiderCrate, Attempts(record.ObjectId), out var resolved, out var refusal))
                return RefuseApproach(record, soldier, refusal);
            return PublishApproach(record, soldier, resolved, record.Position, out point);
        }

        // Resolve the support floor with the object's own collider removed.
        // Physics object order is not its distance order.
        private Vector3 SupportFloor(BlacksiteObjectiveSnapshot record)
        {
            // The floor under the object is found by casting down, ignoring the object itself and,
            // for ShadowDrive, the breach container and the cargo crate.
            var roomMask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            var self = Resolve(record.ObjectId);
            Transform excludedRoot = null, cratePhysical = null;
            if (record.Kind == BlacksiteObjectiveKind.ShadowDrive)
            {
                excludedRoot = TelviVia.Contracts.ShadowRaid.BreachContainerController
                    .FindByNetworkId(_mission.ExpectedTargetNetworkId)?.transform;
                cratePhysical = Resolve(_mission.SecondaryTargetNetworkId)?
                    .GetComponent<TelviVia.Contracts.ShadowRaid.ShadowRaidCargoCrate>()?.transform;
            }
            // The ray starts 0.6 m above the object and reaches 6 m, so a hit at distance 0.6 lies
            // at the object's own height.
            var origin = record.Position + Vector3.up * 0.6f;
            var hits = SupportHits;
            // A full shared buffer may have dropped hits, so the query is repeated with an
            // allocating cast that returns them all.
            var count = Physics.RaycastNonAlloc(origin, Vector3.down,
                hits, 6f, roomMask, QueryTriggerInteraction.Ignore);
            if (count == hits.Length)
            {
                hits = Physics.RaycastAll(origin, Vector3.down, 6f, roomMask,
                    QueryTriggerInteraction.Ignore);
                count = hits.Length;
            }
            var support = 0;
            for (var i = 0; i < count; i++)
            {
                var hit = hits[i];
                // Surfaces with an upward normal component below 0.65 (steeper than about 49°) are
                // treated as walls, not floors.
                if (hit.normal.y < 0.65f) continue;
                if (self != null && hit.transform.IsChildOf(self.transform)) continue;
                if (excludedRoot != null && hit.transform.IsChildOf(excludedRoot)) continue;
                if (cratePhysical != null && hit.transform.IsChildOf(cratePhysical)) continue;
                // Insert onto the existing small distance-ordered prefix.
                var index = support++;
                // The sorted prefix never extends past the hit being read, so shifting entries in
                // place only overwrites hits already consumed.
                while (index > 0 && hits[index - 1].distance > hit.distance)
                {
                    hits[index] = hits[index - 1];
                    index--;
                }
                hits[index] = hit;
            }
            // With no usable floor the object's own position stands in as its floor.
            if (support == 0) return record.Position;
            // The 0.8 m NavMesh test rejects debris whose
            // height cannot host a workable approach point.
            for (var i = 0; i < support; i++)
            {
                var candidate = hits[i].point;
                // Candidates are visited nearest first. Once a floor lies more than 3.25 m below
                // the object, no deeper one is tried.
                if (record.Position.y - candidate.y > 3.25f) break;
                if (NavMesh.SamplePosition(candidate, out var nav, 2.1f, -1) &&
                    Mathf.Abs(nav.position.y - candidate.y) <= 0.8f)
                    return candidate;
            }
            // If no candidate has NavMesh within 0.8 m vertically, the nearest floor surface is
            // still returned.
            return hits[0].point;
        }

        /// <summary>
        /// Hands back this soldier's stored standing point when it owns the object's answer and the
        /// target has moved under 0.35 m. It also clears the last refusal.
        /// </summary>
        private bool SavedApproach(ulong objectId, BlacksiteSoldierAI soldier,
            Vector3 target, ref Vector3 point)
        {
            if (_pickupApproaches.TryGetValue(objectId, out var standing) &&
                _approachOwners.TryGetValue(objectId, out var owner) &&
                owner == soldier.NetworkObjectId &&
                _approachTargets.TryGetValue(objectId, out var resolvedTarget) &&
                Vector3.Distance(resolvedTarget, target) < 0.35f)
            {
                point = standing;
                _lastApproachRefusal[objectId] = "none";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Records the point as this soldier's owned answer, together with the target it was solved
        /// against, and clears the refusal. It always returns true.
        /// </summary>
        private bool PublishApproach(BlacksiteObjectiveSnapshot record,
            BlacksiteSoldierAI soldier, Vector3 resolved, Vector3 target, out Vector3 point)
        {
            _lastApproachRefusal[record.ObjectId] = "none";
            _pickupApproaches[record.ObjectId] = resolved;
            _approachTargets[record.ObjectId] = target;
            _approachOwners[record.ObjectId] = soldier.NetworkObjectId;
            point = resolved;
            return true;
        }

        /// <summary>
        /// A blank refusal is stored as "none", which StandRefusedFromAfar treats as no refusal.
        /// The method returns PickupRejected's result.
        /// </summary>
        private bool RefuseApproach(BlacksiteObjectiveSnapshot record,
            BlacksiteSoldierAI soldier, string refusal)
        {
            _lastApproachRefusal[record.ObjectId] = string.IsNullOrWhiteSpace(refusal)
                ? "none" : refusal;
            // A refusal seen by a soldier who is not local to the object, by world or by distance,
            // is reported but not counted toward the probe total.
            if (!BlacksiteObjectivePolicy.RefusalIsLocal(soldier.isOutside == ObjectiveWorld(record),
                    Vector3.Distance(soldier.transform.position, record.Position)))
                return PickupRejected(record, refusal + "; not charged, operator is not local", soldier);
            // Local refusals increment a per-object probe count that starts at 1 and appears in
            // the message as "n/3".
            var failures = _pickupProbeFailures.TryGetValue(
                record.ObjectId, out var previous) ? previous + 1 : 1;
            _pickupProbeFailures[record.ObjectId] = failures;
            return PickupRejected(record, refusal + "; probe " + failures + "/3", soldier);
        }

        /// <summary>
        /// True when a non-payload record's last stand attempt was refused and this member is not
        /// local to it, so the refusal came from afar.
        /// </summary>
        private bool StandRefusedFromAfar(BlacksiteObjectiveSnapshot record,
            BlacksiteSoldierAI member)
        {
            return record.Kind != BlacksiteObjectiveKind.Payload &&
                _lastApproachRefusal.TryGetValue(record.ObjectId, out var refusal) &&
                refusal != "none" &&
                !BlacksiteObjectivePolicy.RefusalIsLocal(member.isOutside == ObjectiveWorld(record),
                    Vector3.Distance(member.transform.position, record.Position));
        }

        /// <summary>
        /// A relocated stance uses the relocation stop distance. Otherwise the normal handle stop
        /// distance applies.
        /// </summary>
        internal static BlacksiteApproachProfile HandleProfile(Vector3 facing) =>
            HandleProfile(facing, false);

        internal static BlacksiteApproachProfile HandleProfile(Vector3 facing, bool relocated) =>
            new BlacksiteApproachProfile(relocated ? HandleRelocationStopDistance : HandleStopDistance,
                0.85f, facing, true, true);

        /// <summary>
        /// A point counts as relocated once it is farther from the cart's NPC handle than the
        /// settled budget. A null cart is never relocated.
        /// </summary>
        internal static bool IsHandleApproachRelocated(TelviVia.Contracts.Payload.PayloadCartController cart,
            Vector3 point) => cart != null &&
                Vector3.Distance(point, cart.NpcHandlePosition) > HandleSettledBudget;

        // The outer ring may move the stance up to the relocation budget from Handle;
        // nearer rings stay strict.
        private static float HandleRingRadius(int ring) =>
            ring > 1 ? HandleRelocationBudget : HandleSettledBudget;

        /// <summary>
        /// Custody profiles use the custody stop and reach distances.
        /// </summary>
        internal static BlacksiteApproachProfile CustodyProfile(Vector3 facing) =>
            new BlacksiteApproachProfile(CustodyStopDistance, CustodyReachDistance, facing, false, true);

        /// <summary>
        /// Finds a stance at the cart handle by scanning rings of NavMesh candidates around it. It
        /// returns Pose with a point, Blocked when some spot passed the attach gates but was
        /// crowded or unreachable, and Pending otherwise.
        /// </summary>
        private BlacksiteObjectiveManifestController.HandleApproach TryHandleApproach(BlacksiteObjectiveSnapshot record,
            TelviVia.Contracts.Payload.PayloadCartController cart, BlacksiteSoldierAI soldier,
            out Vector3 point)
        {
            var origin = cart.NpcHandlePosition;
            point = origin;
            var objectId = record.ObjectId;
            var owns = _pickupApproaches.TryGetValue(objectId, out var standing) &&
                _approachOwners.TryGetValue(objectId, out var owner) &&
                owner == soldier.NetworkObjectId;
            var pacing = _approachRetry.TryGetValue(objectId, out var retryAt) &&
                Time.time < retryAt;
            // An owned stance is kept while pacing, or when the handle has moved under 0.2 m since
            // it was solved.
            if (owns &&
                (pacing || (_approachTargets.TryGetValue(objectId, out var target) &&
                 Vector3.Distance(target, origin) < 0.2f)))
            {
                // A still-valid answer keeps this member's committed stance.
                point = standing;
                return BlacksiteObjectiveManifestController.HandleApproach.Pose;
            }

            // A non-owner inside the pacing window gets the last stored failure answer. With none
            // stored it gets Pending without a new scan.
            if (pacing)
            {
                if (!_handleAnswers.TryGetValue(objectId, out var held))
                    return BlacksiteObjectiveManifestController.HandleApproach.Pending;
                point = held.Item2;
                return held.Item1;
            }
            // Each full scan is paced to at most once every 0.25 s per object.
            _approachRetry[objectId] = Time.time + 0.25f;

            var roomMask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            // Colliders under the cart are ignored, so the cart itself does not count as blocking
            // the stance.
            var ignore = new Predicate<Collider>(c => c != null &&
                c.transform.IsChildOf(cart.transform));
            string lastRefusal = "no navmesh";
            Vector3? attachClosure = null;
            bool sawImpede = false;
            Vector3 impedePoint = origin;
            // Prefer the answer at Handle.
            for (var ring = 0; ring < HandleRings; ring++)
                for (var candidate = 0; candidate < (ring == 0 ? 1 : HandleHeadings); candidate++)
                {
                    // Ring 0 samples the handle itself. Ring r uses heading candidate·45° +
                    // (r−1)·22.5°, so ring 2, candidate 1 faces 67.5°. Any sample more than 0.8 m
                    // above or below the handle is rejected.
                    if (!NavMesh.SamplePosition(ring == 0 ? origin
                            : origin + Quaternion.Euler(0, candidate * 45 + (ring - 1) * 22.5f,
                                0) * Vector3.forward * HandleRingRadius(ring),
                            out var nav, 0.5f, -1) ||
                        Mathf.Abs(nav.position.y - origin.y) > 0.8f)
                    { lastRefusal = "no navmesh"; continue; }
                    if (!cart.IsWithinNpcAttachDistance(nav.position))
                    { lastRefusal = "outside attach gate"; continue; }
                    if (Vector3.Distance(nav.position, origin) > HandleRelocationBudget)
                    { lastRefusal = "outside handle relocation budget"; continue; }
                    if (!BlacksitePhysicalStep.CanOccupy(
                            soldier.transform, nav.position, roomMask, ignore))
                    { lastRefusal = "occupied"; continue; }
                    // Another living member within 0.8 m of the spot counts as crowding it.
                    var crowded = _members.Any(member => member != soldier &&
                        !member.isEnemyDead && Vector3.Distance(
                            member.transform.position, nav.position) < 0.8f);
                    string refusal;
                    if (crowded)
                    { refusal = "squadmate within 0.8 m"; }
                    else
                    {
                        var trav = BlacksiteTraveller.Soldier(soldier);
                        var walk = BlacksiteReachability.Walk(
                            trav, soldier.transform.position, nav.position, null);
                        refusal = walk.Reachable ? null : "no complete path";
                    }
                    if (refusal != null)
                    {
                        lastRefusal = refusal;
                        // The first spot that passed the attach and occupancy gates but was
                        // crowded or unreachable becomes the point reported with Blocked.
                        attachClosure = attachClosure ?? nav.position;
                        continue;
                    }
                    var displacement = Vector3.Distance(nav.position, origin);
                    // A usable spot more than 0.3 m from the handle is remembered, first one only,
                    // while the scan keeps looking for one within 0.3 m.
                    if (displacement > 0.3f)
                    {
                        if (!sawImpede)
                        {
                            sawImpede = true;
                            impedePoint = nav.position;
                        }
                        continue;
                    }
                    _lastApproachRefusal[objectId] = "none";
                    _handleAnswers.Remove(objectId);
                    point = nav.position;
                    _operatorLane[soldier.NetworkObjectId] = nav.position;
                    _pickupApproaches[objectId] = nav.position;
                    _approachTargets[objectId] = origin;
                    _approachOwners[objectId] = soldier.NetworkObjectId;
                    return BlacksiteObjectiveManifestController.HandleApproach.Pose;
                }

            // With no close spot, the first displaced usable spot is published exactly like a
            // direct hit.
            if (sawImpede)
            {
                _lastApproachRefusal[objectId] = "none";
                _handleAnswers.Remove(objectId);
                point = impedePoint;
                _operatorLane[soldier.NetworkObjectId] = impedePoint;
                _pickupApproaches[objectId] = impedePoint;
                _approachTargets[objectId] = origin;
                _approachOwners[objectId] = soldier.NetworkObjectId;
                return BlacksiteObjectiveManifestController.HandleApproach.Pose;
            }

            // On failure this member's lane, the approach and the ownership are dropped, and the
            // answer is stored for non-owners to read while pacing.
            _lastApproachRefusal[objectId] = lastRefusal;
            _operatorLane.Remove(soldier.NetworkObjectId);
            _pickupApproaches.Remove(objectId);
            _approachOwners.Remove(objectId);
            var answer = attachClosure.HasValue
                ? BlacksiteObjectiveManifestController.HandleApproach.Blocked
                : BlacksiteObjectiveManifestController.HandleApproach.Pending;
            point = attachClosure ?? origin;
            _handleAnswers[objectId] = (answer, point);
            PickupRejected(record, string.Format(
                "cart handle answer={0}, last refusal={1}", answer, lastRefusal), soldier);
            return answer;
        }

        /// <summary>
        /// True when any other member's committed cart lane lies within 1.4 m of the point.
        /// </summary>
        private bool InOperatorLane(ulong member, Vector3 point)
        {
            foreach (var pair in _operatorLane)
            {
                if (pair.Key != member &&
                    Vector3.Distance(pair.Value, point) < 1.4f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when a living member other than this soldier stands, or holds a support point,
        /// within custody reach of the point.
        /// </summary>
        private bool Occupied(BlacksiteSoldierAI soldier, Vector3 point)
        {
            for (var i = 0; i < _members.Count; i++)
            {
                var other = _members[i];
                if (other == null || other == soldier || other.isEnemyDead) continue;
                if (Vector3.Distance(other.transform.position, point) < CustodyReachDistance)
                    return true;
                if (_supportPoints.TryGetValue(other.NetworkObjectId, out var held) &&
                    Vector3.Distance(held, point) < CustodyReachDistance)
                    return true;
            }
            return false;
        }

        // Scan twelve sectors around the centre, rejecting those near live
        // members, held support points or another operator's lane.
        private Vector3 SupportPoint(BlacksiteSoldierAI soldier, Vector3 center,
            Vector3 forward, float floorY)
        {
            return SupportPoint(soldier, center, forward, floorY, out _);
        }

        /// <summary>
        /// Picks the nearest reachable support spot around the centre, at least 1.8 m from the
        /// soldier, and caches it per member. When nothing qualifies, the soldier's own position is
        /// returned with HoldWhereItStands.
        /// </summary>
        private Vector3 SupportPoint(BlacksiteSoldierAI soldier, Vector3 center,
            Vector3 forward, float floorY, out BlacksiteSupportFallback fallback)
        {
            var objectId = soldier.NetworkObjectId;
            // The cached spot stays valid until its expiry while the centre has moved less than 2
            // m, and a cached blocked cause is re-raised.
            if (_supportUntil.TryGetValue(objectId, out var resolvedUntil) &&
                Time.time < resolvedUntil &&
                _supportCenters.TryGetValue(objectId, out var resolvedCenter) &&
                Vector3.Distance(resolvedCenter, center) < 2f)
            {
                if (_blockedSupport.TryGetValue(objectId, out var resolvedBlock))
                    _planningBlocked[objectId] = resolvedBlock;
                fallback = _supportFallback.TryGetValue(objectId, out var resolvedFallback)
                    ? resolvedFallback : BlacksiteSupportFallback.Ring;
                return _supportPoints[objectId];
            }
            var best = soldier.transform.position;
            var bestCost = float.PositiveInfinity;
            _planningBlocked.Remove(objectId);
            // The sector cursor and miss count resume only for the same centre. A moved centre
            // restarts at sector 0 with no misses.
            var cursorOwned = _supportCenters.TryGetValue(objectId, out var previousCenter) &&
                Vector3.Distance(previousCenter, center) < 2f;
            var start = cursorOwned && _supportCursor.TryGetValue(objectId, out var cursor)
                ? cursor : 0;
            var misses = cursorOwned && _supportMisses.TryGetValue(objectId, out var unreached)
                ? unreached : 0;
            var exhausted = false;
            for (var trial = 0; trial < 12; trial++)
            {
                var sector = (start + trial) % 12;
                _supportCursor[objectId] = (sector + 1) % 12;
                // Each member's ring is rotated by 75° per member index. For example, member 2 in
                // sector 7 gets 150 + 210 = 360°, which is straight ahead, at 4.2 m, since sectors
                // 0–5 sit at 2.6 m and 6–11 at 4.2 m.
                var angle = soldier.MemberIndex * 75f + sector * 30f;
                var distance = sector < 6 ? 2.6f : 4.2f;
                if (!NavMesh.SamplePosition(center + Quaternion.Euler(0, angle, 0) *
                        Vector3.forward * distance, out var nav, 0.65f, -1) ||
                    !BlacksiteResponsePolicy.OnFloor(nav.position.y, floorY) ||
                    Occupied(soldier, nav.position))
                { misses++; continue; }
                if (InOperatorLane(objectId, nav.position))
                { misses++; continue; }
                // Support is a physical destination, not an angular slot.
                var roomMask = StartOfRound.Instance != null
                    ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                    : -1;
                if (!BlacksitePhysicalStep.CanOccupy(soldier.transform, nav.position, roomMask, null))
                { misses++; continue; }
                // When the path budget runs out, the cursor is left on this sector so the next
                // call tries it first.
                if (!SpendCandidatePath(objectId))
                {
                    _supportCursor[objectId] = sector;
                    exhausted = true;
                    break;
                }
                var selfTraveller = BlacksiteTraveller.Soldier(soldier);
                if (!BlacksiteReachability.Walk(selfTraveller, soldier.transform.position, nav.position, null).Reachable)
                { misses++; continue; }
                var cost = Vector3.Distance(soldier.transform.position, nav.position);
                // Spots closer than 1.8 m to the soldier are rejected as not worth moving to.
                if (cost < 1.8f) { misses++; continue; }
                // Any qualifying spot resets the miss streak, so misses only count consecutive
                // failures.
                misses = 0;
                if (cost < bestCost) { bestCost = cost; best = nav.position; }
            }
            // Running out of budget is reported as PlanningBudget only while fewer than 12
            // consecutive misses have accrued. Otherwise the cause is NoReachableCandidate.
            var shortlistExhausted = exhausted && misses < 12;
            fallback = float.IsPositiveInfinity(bestCost)
                ? BlacksiteSupportFallback.HoldWhereItStands
                : BlacksiteSupportFallback.Ring;
            _supportPoints[objectId] = best;
            _supportCenters[objectId] = center;
            // After a budget stop, the result is kept only 0.2 s so the scan resumes soon. A
            // completed scan is kept 3 s.
            _supportUntil[objectId] = Time.time + (exhausted ? 0.2f : 3f);
            _supportMisses[objectId] = misses;
            _supportFallback[objectId] = fallback;
            if (float.IsPositiveInfinity(bestCost))
            {
                _planningBlocked[objectId] = _blockedSupport[objectId] =
                    shortlistExhausted ? BlacksiteBlockedCause.PlanningBudget
                                       : BlacksiteBlockedCause.NoReachableCandidate;
            }
            else
            {
                _planningBlocked.Remove(objectId);
                _blockedSupport.Remove(objectId);
                _supportMisses.Remove(objectId);
            }
            return best;
        }

        /// <summary>
        /// The row's subject is cast to a player controller. A non-player subject would throw, and
        /// the shown callers pass only player-class rows.
        /// </summary>
        private static ulong ClientOf(BlacksiteWorldRow row) =>
            ((PlayerControllerB)row.Subject).actualClientId;

        /// <summary>
        /// Gives up this member's current player response: the goal is blocked for 15 s in that
        /// client's search state, and the member may not respond again for 8 s.
        /// </summary>
        private void DeferPlayerResponse(BlacksiteSoldierAI soldier,
            BlacksiteBlockedCause cause)
        {
            var member = soldier.NetworkObjectId;
            if (_playerAssignments.TryGetValue(member, out var assignment))
            {
                if (assignment.HasGoal &&
                    _playerSearches.TryGetValue(assignment.ClientId, out var state))
                    state.BlockedUntil[assignment.GoalKey] = Time.time + 15f;
                _playerAssignments.Remove(member);
            }
            _playerResponseRetry[member] = Time.time + 8f;
            _planningBlocked.Remove(member);
            BlacksiteDiagnostics.Log("PlayerSearch", string.Format(
                "member={0}, result=Invalidated, cause={1}, retryAfter=8s; contact knowledge retained.",
                soldier.MemberIndex, cause));
        }
        /// <summary>
        /// A member may answer players only while active, alive, off the ship, not carrying, not
        /// returning or withdrawing and not stranded. It must also not be paced by a retry, not be
        /// holding an open reservation attempt and not have picked up in the last two seconds.
        /// </summary>
        private bool CanRespondToPlayer(BlacksiteSoldierAI soldier) =>
            soldier != null && soldier.isActiveAndEnabled && !Returning && !soldier.isEnemyDead &&
            !soldier.HasBoardedShip && !soldier.HasLostTransport && !soldier.IsRaidWithdrawing &&
            !IsCarrier(soldier.NetworkObjectId) && !soldier.IsWatchingMonster &&
            !soldier.Navigator.IsStranded &&
            !HoldsOpenReservationAttempt(soldier.NetworkObjectId) &&
            (!_playerResponseRetry.TryGetValue(
                 soldier.NetworkObjectId, out var retryAt) ||
             Time.time >= retryAt) &&
            !soldier.IsAboardShip &&
            !PickedUpInLastTwoSeconds(soldier.NetworkObjectId) &&
            // Keep it once a mission record is actually held.
            !(soldier.HasActiveWorldInteraction &&
                HoldsAnyRecord(soldier.NetworkObjectId));

        // True while the member holds a reserved record whose job attempt is still open.
        private bool HoldsOpenReservationAttempt(ulong member)
        {
            for (int i = 0; i < Records.Count; i++)
            {
                var r = Records[i];
                if (r.CarrierId == member && r.Phase == BlacksiteObjectivePhase.Reserved &&
                    _jobs.TryGetValue(r.ObjectId, out var j) && j.AttemptOpen)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The second element of the pickup entry is treated as the pickup time.
        /// </summary>
        private bool PickedUpInLastTwoSeconds(ulong member)
        {
            foreach (var record in Records)
            {
                if (record.CarrierId == member &&
                    _pickupAt.TryGetValue(record.ObjectId, out var at) && Time.time - at.Item2 < 2f)
                    return true;
            }
            return false;
        }

        private bool HoldsAnyRecord(ulong member)
        {
            for (int i = 0; i < Records.Count; i++)
                if (Records[i].CarrierId == member) return true;
            return false;
        }

        /// <summary>
        /// Rebuilds which members answer which detected players. Each player row gets one tracker,
        /// unassigned responders become assists, and assignments, trackers and searches with no
        /// current row are dropped.
        /// </summary>
        private void RefreshPlayerAssignments()
        {
            var world = _mission.SquadDirector.World;
            // Runs at most every 0.5 s, except that a change in the world's row count forces an
            // early rebuild.
            if (Time.time < _nextPlayerAssignments && world.ChangeCount == _playerRowsChangeCount) return;
            _nextPlayerAssignments = Time.time + 0.5f;
            _playerRowsChangeCount = world.ChangeCount;
            var source = world.Rows;
            _playerRows.Clear();
            for (var i = 0; i < source.Count; i++)
                if (source[i].Class == BlacksiteWorldClass.Player) _playerRows.Add(source[i]);
            // Rows are ordered newest evidence first, so fresher sightings claim trackers first.
            _playerRows.Sort(NewestEvidenceFirst);
            _playerResponders.Clear();
            foreach (var id in _members)
                if (CanRespondToPlayer(id)) _playerResponders.Add(id);
            _playerResponders.Sort(ByMemberIndex);
            _usedResponders.Clear();
            _wantedResponders.Clear();
            _staleResponseKeys.Clear();
            foreach (var client in _playerTrackers.Keys)
                if (PlayerRowOf(client) == null) _staleResponseKeys.Add(client);
            foreach (var client in _staleResponseKeys) _playerTrackers.Remove(client);
            // An existing tracker is kept only if it is still an eligible responder and not a ship
            // guard. Kept trackers are marked used so the assist pass skips them.
            foreach (var row in _playerRows)
            {
                var client = ClientOf(row);
                if (_playerTrackers.TryGetValue(client, out var existing))
                {
                    if (!RespondsAsRaider(existing)) _playerTrackers.Remove(client);
                    else _usedResponders.Add(existing);
                }
            }
            // Clients without a tracker get the nearest one, which announces the search. A client
            // is skipped when no tracker is found.
            foreach (var row in _playerRows)
            {
                var client = ClientOf(row);
                if (!_playerTrackers.TryGetValue(client, out var tracker))
                {
                    var soldier = NearestTracker(row);
                    if (soldier == null) continue;
                    soldier.AnnounceSearch(false);
                    tracker = soldier.NetworkObjectId;
                    _playerTrackers[client] = tracker;
                    _usedResponders.Add(tracker);
                    BlacksiteDiagnostics.Log("PlayerSearch",
                        "tracker member=" + soldier.MemberIndex + ", client=" + client +
                        ", observed=" + row.Position + ".");
                }
                AssignPlayerResponse(tracker, row, true, false);
                _wantedResponders.Add(tracker);
            }
            // Each remaining responder keeps its current player if it still allows that response,
            // and otherwise takes the nearest assist row.
            var assist = 0;
            foreach (var responder in _playerResponders)
            {
                var response = responder.NetworkObjectId;
                if (_usedResponders.Contains(response)) continue;
                _playerAssignments.TryGetValue(response, out var current);
                var preferred = current != null && !current.Tracker
                    ? PlayerRowOf(current.ClientId) : null;
                var row = preferred != null && responder.AllowsPlayerResponse(preferred.Position, preferred.Outside)
                    ? preferred : NearestAssist(responder);
                if (row == null) continue;
                // Ship guards always cover. A responder staying on the same player keeps its cover
                // flag, and new assists alternate cover, starting with the first.
                var cover = responder.IsShipGuard || (ReferenceEquals(preferred, row) ? current.Cover : assist % 2 == 0);
                assist++;
                AssignPlayerResponse(response, row, false, cover);
                _wantedResponders.Add(response);
            }
            // Assignments not renewed this pass are ended, followed by search state for players no
            // longer present.
            _staleResponseKeys.Clear();
            foreach (var member in _playerAssignments.Keys)
                if (!_wantedResponders.Contains(member)) _staleResponseKeys.Add(member);
            foreach (var member in _staleResponseKeys)
            {
                BlacksiteDiagnostics.Log("PlayerSearch",
                    "memberId=" + member + ", response ended; resume retained mission duty while alert.");
                _playerAssignments.Remove(member);
            }
            _staleResponseKeys.Clear();
            foreach (var client in _playerSearches.Keys)
                if (PlayerRowOf(client) == null) _staleResponseKeys.Add(client);
            foreach (var client in _staleResponseKeys) _playerSearches.Remove(client);
        }

        /// <summary>
        /// Linear lookup of a client's current player row. It returns null when the client has
        /// none.
        /// </summary>
        private BlacksiteWorldRow PlayerRowOf(ulong client)
        {
            foreach (var row in _playerRows)
                if (ClientOf(row) == client) return row;
            return null;
        }

        /// <summary>
        /// False for members outside the current responder list and for ship guards.
        /// </summary>
        private bool RespondsAsRaider(ulong member)
        {
            foreach (var soldier in _playerResponders)
                if (soldier.NetworkObjectId == member) return !soldier.IsShipGuard;
            return false;
        }
    }
}
