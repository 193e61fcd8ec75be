/*
 * Chooses where squad soldiers stand around doorways and room corners, decides when the raid
 * withdraws, adds fallback objectives (an apparatus or nearby scrap) when the contract lacks a
 * primary one, resolves each soldier's squad focus, and keeps witnesses seated aboard the ship.
 * Doorway queues live in `_routeColumns`, one per half-metre doorway cell. They are created on
 * demand by RouteColumn and removed by PruneRouteColumns once idle. Corner claims, pickup
 * rejections, focus logs and the witness-aboard set are per-object dictionaries and sets shared
 * across calls. Witness methods returning bool report whether they changed the snapshot passed by
 * `ref`, so callers know to write it back into `Records`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal sealed partial class BlacksiteObjectiveManifestController
    {
        /// <summary>
        /// Returns a stand point and a facing point for one soldier, or false with both left at
        /// zero. A soldier within 2.2 m of the crossing doorway joins that doorway's column and
        /// stands behind it. Otherwise, and only after the lead has reached the waypoint, the
        /// Pointman takes the doorway and the Rifleman takes the nearest unclaimed corner. All
        /// other roles get false.
        /// </summary>
        private bool TryRouteLocalPoint(BlacksiteSoldierAI soldier, BlacksiteSoldierAI lead,
                                        BlacksiteSoldierTacticalRole role, Vector3 waypoint,
                                        out Vector3 point, out Vector3 facing)
        {
            point = Vector3.zero; facing = Vector3.zero;
            var planner = RoutePlanner;
            // A missing planner and a negative tile both mean there is no current tile, so no
            // point can be placed.
            var tile = planner != null ? planner.CurrentTile : -1;
            if (tile < 0) return false;
            // A crossing exists only while the planner has a next room; doorway stacking and the
            // Pointman both need it.
            var crossing = planner.NextRoom >= 0;
            var soldierId = soldier.NetworkObjectId;

            if (crossing && TryHopDoorway(planner, tile, waypoint, out var doorway))
            {
                var column = RouteColumn(doorway);
                if (Vector3.Distance(soldier.transform.position, doorway) <= 2.2f)
                {
                    // The lead's id is passed to `Serve` before this soldier is placed, so the
                    // column hears about the lead on every call from a follower at this doorway.
                    column.Serve(lead.NetworkObjectId, Time.time);
                    var slot = column.Place(soldierId, Time.time);
                    // The stack direction is the soldier's horizontal offset from the doorway. If
                    // the soldier stands within 0.1 m of the doorway (squared length under .01),
                    // it uses the direction away from the waypoint. If the waypoint also sits on
                    // the doorway, no direction exists and the method fails.
                    var departure = Vector3.ProjectOnPlane(soldier.transform.position - doorway, Vector3.up);
                    if (departure.sqrMagnitude < .01f)
                        departure = -Vector3.ProjectOnPlane(waypoint - doorway, Vector3.up);
                    if (departure.sqrMagnitude < .01f) return false;
                    // The column slot becomes a distance behind the doorway. The stacked point is
                    // snapped to the NavMesh within 0.45 m, and the soldier faces the doorway
                    // position itself.
                    var stacked = BlacksiteEntranceColumn.BackMetres(slot);
                    if (!NavMesh.SamplePosition(doorway + departure.normalized * stacked, out var stack,
                        0.45000005f, -1)) return false;
                    point = stack.position; facing = doorway; return true;
                }
                // A soldier more than 2.2 m away gives up any slot it held, so the column only
                // counts soldiers actually at the doorway.
                column.Leave(soldierId);
            }
            // Below this line, positions are only handed out once the lead has arrived, so
            // followers do not fan out ahead of it.
            if (!lead.Navigator.HasArrived(waypoint)) return false;
            switch (role)
            {
                case BlacksiteSoldierTacticalRole.Pointman:
                    if (!crossing || !TryHopDoorway(planner, tile, waypoint, out var pointDoor)) return false;
                    point = pointDoor; facing = planner.LeadWaypoint;
                    // If NavMesh sampling within CustodyStopDistance fails, false is returned
                    // while `point` still holds the raw doorway. Assign only overwrites `point` on
                    // success.
                    return NavMesh.SamplePosition(point, out var pointHit, CustodyStopDistance, -1) && Assign(ref point, pointHit.position);
                case BlacksiteSoldierTacticalRole.Rifleman:
                    // Corner claims are keyed by the index into this tile's corner list. A corner
                    // held by another soldier is skipped, and the caller's own claim counts as
                    // free.
                    var corners = planner.CornerTargets(tile);
                    int corner = -1; float bestDistance = float.PositiveInfinity;
                    for (var i = 0; i < corners.Count; i++)
                    {
                        if (_routeCornerClaims.TryGetValue(i, out var claimant) && claimant != soldierId) continue;
                        var distance = Vector3.Distance(soldier.transform.position, corners[i]);
                        if (distance < bestDistance) { bestDistance = distance; corner = i; }
                    }
                    if (corner < 0) return false;
                    // The claim is written here and this method never removes it.
                    _routeCornerClaims[corner] = soldierId;
                    // Facing mirrors the lead waypoint through the corner. For a corner at (2,0,0)
                    // and a lead at (0,0,0), the facing point is (4,0,0), looking away from the
                    // lead.
                    point = corners[corner]; facing = point + (point - planner.LeadWaypoint); return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Lets a value be stored inside a boolean `&amp;&amp;` chain; it always returns true.
        /// </summary>
        private static bool Assign(ref Vector3 target, Vector3 value) { target = value; return true; }

        /// <summary>
        /// Finds the doorway of the current tile nearest to any doorway of the tile the route
        /// entered from, by checking every pair. It fails when there is no planner, either tile
        /// index is negative, or either doorway list is empty.
        /// </summary>
        private bool TryEntryDoorway(out Vector3 entry)
        {
            entry = Vector3.zero;
            var planner = RoutePlanner;
            if (planner == null || _routeEnteredFrom < 0 || planner.CurrentTile < 0) return false;
            var here = planner.DoorwayTargets(planner.CurrentTile);
            var origin = planner.DoorwayTargets(_routeEnteredFrom);
            float best = float.PositiveInfinity;
            for (var h = 0; h < here.Count; h++)
                for (var o = 0; o < origin.Count; o++)
                    if (Vector3.Distance(here[h], origin[o]) is { } d && d < best) { best = d; entry = here[h]; }
            return best < float.PositiveInfinity;
        }

        /// <summary>
        /// Picks the doorway of `tile` nearest to `toward`. It returns false only when the tile has
        /// no doorways; ties keep the earlier candidate.
        /// </summary>
        private static bool TryHopDoorway(BlacksiteSquadRoutePlanner planner, int tile, Vector3 toward,
                                          out Vector3 doorway)
        {
            doorway = Vector3.zero;
            var candidates = planner.DoorwayTargets(tile);
            float best = float.PositiveInfinity;
            for (var i = 0; i < candidates.Count; i++)
                if (Vector3.Distance(candidates[i], toward) is { } d && d < best) { best = d; doorway = candidates[i]; }
            return best < float.PositiveInfinity;
        }

        /// <summary>
        /// Quantises the doorway to a half-metre grid and packs the cells into one long. For (1.2,
        /// 0, 3.7), the cells are 2, 0 and 7, giving (2 &lt;&lt; 42) ^ 7. Doorway positions that
        /// round to the same cells share a key and therefore a column.
        /// </summary>
        private static long DoorwayKey(Vector3 doorway)
            => ((long)Mathf.RoundToInt(doorway.x * 2f) << 42)
             ^ ((long)Mathf.RoundToInt(doorway.y * 2f) << 21)
             ^  Mathf.RoundToInt(doorway.z * 2f);
        /// <summary>
        /// Gets or creates the column for this doorway cell. It rebinds the column on every call:
        /// to the mission blackboard broker on the server, to null elsewhere, with a resource key
        /// built from the same doorway key.
        /// </summary>
        private BlacksiteEntranceColumn RouteColumn(Vector3 doorway)
        {
            var key = DoorwayKey(doorway);
            if (!_routeColumns.TryGetValue(key, out var column)) _routeColumns[key] = column = new();
            column.Bind(_mission != null && _mission.IsServer ? _mission.Blackboard.Broker : null, BlacksiteResourceKey.RouteDoorway(key));
            return column;
        }
        /// <summary>
        /// Idle keys are gathered into the scratch list first, because removing entries from a
        /// Dictionary while enumerating it throws. Each idle column is unbound before it is
        /// dropped.
        /// </summary>
        private void PruneRouteColumns(float now)
        {
            if (_routeColumns.Count == 0) return;
            _routeColumnScratch.Clear();
            foreach (var pair in _routeColumns) if (pair.Value.IsIdle(now)) _routeColumnScratch.Add(pair.Key);
            for (var i = 0; i < _routeColumnScratch.Count; i++)
            {
                if (_routeColumns.TryGetValue(_routeColumnScratch[i], out var dormant)) dormant.Unbind();
                _routeColumns.Remove(_routeColumnScratch[i]);
            }
            _routeColumnScratch.Clear();
        }

        /// <summary>
        /// Raid duty is anything other than ShipGuard under the deployment policy for this member
        /// index and member count; a null soldier never counts.
        /// </summary>
        private bool IsRaidDuty(BlacksiteSoldierAI soldier)
            => soldier != null && BlacksiteDeploymentPolicy.Duty(soldier.MemberIndex, _mission.MemberCount)
               != BlacksiteDeploymentDuty.ShipGuard;

        /// <summary>
        /// Once per call, this tracks peak deployment, counts fit raiders, and asks the raid policy
        /// whether to withdraw. The withdrawal is committed at most once. A live contact within 12
        /// m, or an objective holder still making progress, defers it with a rate-limited log.
        /// </summary>
        private void UpdateRaidState(int raiders)
        {
            var deployed = _members.Count(IsRaidDuty);
            if (deployed > _peakDeployedRaiders) _peakDeployedRaiders = deployed;
            // The starting strength follows the peak, so it never falls. With a peak of 4 and one
            // fit raider left, the policy sees 1 of 4 even after losses shrink the deployed count.
            _initialRaiders = _peakDeployedRaiders;
            // While backup guards exist, withdrawal is not considered for 35 s after the backup
            // began.
            if (_backupGuards.Count > 0 && Time.time - _backupBegan < 35f) return;
            var fit = _members.Count(soldier => IsRaidDuty(soldier) && !soldier.IsRaidWithdrawing);
            if (!_withdrawalCommitted && BlacksiteRaidPolicy.WithdrawSquad(_initialRaiders, fit,
                    Time.time - _startedAt, _mission.SoldierDeploymentPending))
            {
                if (TryFindWithdrawalBlockingContact(out var blocker, out var blockDistance))
                {
                    BlacksiteDiagnostics.LogRateLimited("raid.withdrawal.deferred", 2f, "Raid",
                        $"withdrawal deferred: fit={fit}/{_initialRaiders}, elapsed={Time.time - _startedAt:0}s, " +
                        $"blockedBy=member:{blocker}, contactRange={blockDistance:0.00}, clearAt={12f:0.0}m, reason=liveContact.");
                    return;
                }
                if (TryFindProgressingObjectiveHolder(Time.time - _startedAt,
                        out var objectiveBlocker, out var objectId))
                {
                    BlacksiteDiagnostics.LogRateLimited("raid.withdrawal.deferred.objective", 2f,
                        "Raid", $"withdrawal deferred: fit={fit}/{_initialRaiders}, elapsed={Time.time - _startedAt:0}s, " +
                                $"blockedBy=holder:{objectiveBlocker}, object={objectId}, reason=objectiveProgress.");
                    return;
                }
                // The flag is set only after both deferral checks pass; after that, later calls
                // skip the whole decision.
                _withdrawalCommitted = true;
                BlacksiteDiagnostics.Log("Raid", $"withdrawal committed: fit={fit}/{_initialRaiders}, " +
                    $"elapsed={Time.time - _startedAt:0}s, loaded={LoadedCount}.");
                foreach (var soldier in _members) soldier.AnnounceRaidAction();
            }
        }

        /// <summary>
        /// Returns the member whose live monster contact is closest and no farther than 12 m. Dead
        /// members and ship guards are ignored. Because of `contact &gt;= range`, ties keep the
        /// first member found.
        /// </summary>
        private bool TryFindWithdrawalBlockingContact(out int member, out float range)
        {
            member = -1;
            range = float.PositiveInfinity;
            foreach (var soldier in _members)
            {
                if (soldier == null || soldier.isEnemyDead || soldier.IsShipGuard) continue;
                if (!soldier.TryGetLiveMonsterContact(out _, out var contact)
                    || contact > 12f
                    || contact >= range) continue;
                member = soldier.MemberIndex;
                range = contact;
            }
            return member >= 0;
        }

        /// <summary>
        /// Returns the first primary objective that is Reserved or Carried by a living raid-duty
        /// soldier for whom the raid policy says to defer. The inside-facility flag is
        /// `!isOutside`. Withdrawing, boarding or losing transport all count as the holder being
        /// done.
        /// </summary>
        private bool TryFindProgressingObjectiveHolder(float elapsed, out int member, out ulong objectId)
        {
            member = -1;
            objectId = 0UL;
            for (var index = 0; index < Records.Count; index++)
            {
                var record = Records[index];
                if (!IsPrimaryObjective(record.Kind)
                    || record.Phase is not (BlacksiteObjectivePhase.Reserved
                        or BlacksiteObjectivePhase.Carried)) continue;
                var soldier = Soldier(record.CarrierId);
                if (soldier == null || soldier.isEnemyDead || !IsRaidDuty(soldier)) continue;
                if (!BlacksiteRaidPolicy.DeferWithdrawalForObjective(elapsed, true, !soldier.isOutside,
                        soldier.IsRaidWithdrawing || soldier.HasBoardedShip || soldier.HasLostTransport)) continue;
                member = soldier.MemberIndex;
                objectId = record.ObjectId;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs only while the squad is on the moon. Without a primary objective, an existing
        /// salvage record, or an apparatus record that is not Unavailable, means nothing is added.
        /// Otherwise the policy picks the fallback: an untracked eligible apparatus nearest the
        /// inside main entrance, or salvage. The choice is logged only when it changes.
        /// </summary>
        private void DiscoverFallbackObjectives()
        {
            if (Ship == null || !Ship.SquadOnMoon) return;
            var mode = BlacksiteContractModes.Mode(_mission.Contract);
            var hasPrimary = BlacksiteContractModes.HasPrimaryObjective(mode, BlacksiteCustodySettings.EscortEnabled);
            if (!hasPrimary && Snapshots.Any(record => record.Kind == BlacksiteObjectiveKind.Salvage ||
                (record.Kind == BlacksiteObjectiveKind.Apparatus &&
                 record.Phase != BlacksiteObjectivePhase.Unavailable))) return;
            // With a primary objective no apparatus is searched for, so the policy is told none is
            // available.
            var apparatus = hasPrimary ? null
                : UnityEngine.Object.FindObjectsOfType<LungProp>()
                    .Where(lung => EligibleApparatus(lung) && !Existing(lung.NetworkObjectId))
                    .OrderBy(lung => Vector3.Distance(lung.transform.position, _mission.SquadDirector.InsideMainEntrance))
                    .FirstOrDefault();
            var fallback = BlacksiteContractModes.Fallback(hasPrimary, apparatus != null);
            if (_fallbackLogged != fallback)
            {
                _fallbackLogged = fallback;
                BlacksiteDiagnostics.Log("Raid", $"fallback mission selected: {fallback}, " +
                    $"mode={mode}, limit={AliveRaiders}.");
            }
            if (fallback == BlacksiteFallbackMission.None) return;
            if (fallback == BlacksiteFallbackMission.Apparatus) { Add(apparatus.NetworkObject, BlacksiteObjectiveKind.Apparatus); return; }
            DiscoverSalvage();
        }

        /// <summary>
        /// Adds salvage only when no salvage record exists and no cranking jester is known.
        /// Candidates are untracked, spawned, never-held scrap of positive value inside the
        /// facility, sorted by distance to the inside main entrance.
        /// </summary>
        private void DiscoverSalvage()
        {
            if (Ship == null || !Ship.SquadOnMoon) return;
            if (Snapshots.Any(record => record.Kind == BlacksiteObjectiveKind.Salvage)) return;
            if (BlacksiteVanillaMonsters.CrankingJesterKnown) return;
            var candidates = UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
                .Where(p => p != null && p.NetworkObject != null && p.NetworkObject.IsSpawned
                    && p.itemProperties != null && p.itemProperties.isScrap && p.scrapValue > 0
                    && p.isInFactory && p.grabbable && !PlayerHeld(p) && !CrewSecured(p)
                    && !p.isHeldByEnemy && !p.hasBeenHeld
                    && !Existing(p.NetworkObjectId) && !ExcludedSalvageIdentity(p))
                .OrderBy(p => Vector3.Distance(p.transform.position, _mission.SquadDirector.InsideMainEntrance));
            var claimed = 0;
            var inspected = 0;
            var cap = AliveRaiders;
            foreach (var prop in candidates)
            {
                // With three alive raiders, the loop stops after 3 reachable claims or 12
                // inspections, whichever comes first. With zero raiders, nothing is inspected.
                if (claimed >= cap) break;
                // Avoid O(l) reachability checks per candidate on large maps with many scrap pieces.
                if (inspected >= cap * 4) break;
                inspected++;
                var traveller = BlacksiteTraveller.Soldier(false);
                if (!BlacksiteReachability.Route(in traveller,
                        ReachabilityOrigin(prop.transform.position, false), prop.transform.position).Reachable) continue;
                Add(prop.NetworkObject, BlacksiteObjectiveKind.Salvage); claimed++;
            }
            // The sighting is announced once, by the first non-null member, and also when salvage
            // records already existed before this call.
            if (Snapshots.Any(record => record.Kind == BlacksiteObjectiveKind.Salvage))
                _members.FirstOrDefault(soldier => soldier != null)?.AnnounceObjectiveSighted();
        }

        /// <summary>
        /// Apparatus, survey drones, breach hard drives and protected eggs are never taken as
        /// salvage.
        /// </summary>
        private static bool ExcludedSalvageIdentity(GrabbableObject prop)
            => prop == null || prop is LungProp
               || prop.GetComponent<TelviVia.Contracts.Survey.SurveyDroneItem>() != null
               || prop.GetComponent<TelviVia.Contracts.ShadowRaid.BreachHardDriveItem>() != null
               || BlacksiteHazardAwareness.IsProtectedEgg(prop);

        /// <summary>
        /// True only for a protected egg. PickupRejected always returns false, so the negation
        /// passes, and the rejection is recorded and logged as a side effect.
        /// </summary>
        private bool ProtectedEggPickup(BlacksiteObjectiveSnapshot record, GrabbableObject prop,
                                        BlacksiteSoldierAI carrier)
            => BlacksiteHazardAwareness.IsProtectedEgg(prop)
               && !PickupRejected(record, "sapsucker egg is never carried", carrier);

        private static bool EligibleApparatus(LungProp lung)
            => lung != null && lung.NetworkObject != null && lung.NetworkObject.IsSpawned
               && lung.isInFactory && !PlayerHeld(lung) && !CrewSecured(lung)
               && !lung.isHeldByEnemy && !lung.hasBeenHeld;

        /// <summary>
        /// Always stores the latest reason for the object. It logs at most once every 3 s per
        /// object, and returns false so callers can end a pickup check with it.
        /// </summary>
        private bool PickupRejected(BlacksiteObjectiveSnapshot record, string reason,
                                    BlacksiteSoldierAI soldier = null)
        {
            _lastPickupRejection[record.ObjectId] = reason;
            if (!_pickupLogAt.TryGetValue(record.ObjectId, out var nextAt) || Time.time >= nextAt)
            {
                _pickupLogAt[record.ObjectId] = Time.time + 3f;
                BlacksiteDiagnostics.Log("Objective", $"event=pickupRejected, object={record.ObjectId}, kind={record.Kind}" +
                    $", member={(soldier != null ? soldier.MemberIndex.ToString() : "none")}" +
                    $", reason={reason}, distance={(soldier != null ? Vector3.Distance(soldier.transform.position, record.Position).ToString("0.00") : "none")}");
            }
            return false;
        }

        /// <summary>
        /// When no approach exists, it marks the soldier as blocked with no reachable candidate and
        /// returns the soldier's own position, so the soldier holds still.
        /// </summary>
        private Vector3 PickupApproach(BlacksiteObjectiveSnapshot record, BlacksiteSoldierAI soldier)
        {
            if (!TryPickupApproach(record, soldier, out var approach))
            {
                _planningBlocked[soldier.NetworkObjectId] = BlacksiteBlockedCause.NoReachableCandidate;
                return soldier.transform.position;
            }
            return approach;
        }

        /// <summary>
        /// Zero means no record currently takes focus.
        /// </summary>
        internal ulong FocusObjectiveId
            => TryFocusRecord(out var record, out _) ? record.ObjectId : 0UL;

        /// <summary>
        /// Walks every record. Any non-Loot kind marks an objective as known. TakesFocus counts
        /// owners through `ref`, and the last record it accepts becomes the focus. The method
        /// reports success only if at least one owner was counted.
        /// </summary>
        private bool TryFocusRecord(out BlacksiteObjectiveSnapshot record, out bool anyKnownObjective)
        {
            record = default;
            anyKnownObjective = false;
            var owners = 0;
            foreach (var candidate in Records)
            {
                anyKnownObjective |= candidate.Kind != BlacksiteObjectiveKind.Loot;
                if (BlacksiteMissionWorld.TakesFocus(candidate.Kind, candidate.Phase, ref owners)) record = candidate;
            }
            return owners > 0;
        }

        /// <summary>
        /// The holder is set only for a Reserved or Carried focus record whose carrier is alive.
        /// The policy receives whether the squad is leaving, which holder case applies, whether the
        /// holder is on the same side of the facility wall, and the soldier's sweep state.
        /// </summary>
        private BlacksiteSquadFocus ResolveSquadFocus(
            BlacksiteSoldierAI soldier, out BlacksiteObjectiveSnapshot record,
            out bool hasRecord, out BlacksiteSoldierAI holder)
        {
            hasRecord = TryFocusRecord(out record, out var anyKnownObjective);
            holder = null;
            if (hasRecord && record.Phase is BlacksiteObjectivePhase.Reserved or BlacksiteObjectivePhase.Carried)
            {
                var carrier = Soldier(record.CarrierId);
                if (carrier != null && !carrier.isEnemyDead) holder = carrier;
            }
            return BlacksiteSquadFocusPolicy.Resolve(Returning || _withdrawalCommitted || soldier.IsRaidWithdrawing,
                anyKnownObjective, hasRecord,
                holder != null && record.Phase == BlacksiteObjectivePhase.Reserved
                    && StandRefusedFromAfar(record, holder),
                holder != null && record.Phase == BlacksiteObjectivePhase.Carried,
                holder != null && record.Phase == BlacksiteObjectivePhase.Reserved,
                holder != null && holder.isOutside == soldier.isOutside, Sweeps(soldier));
        }

        private void NoteSquadFocus(BlacksiteSoldierAI soldier, BlacksiteSquadFocus focus, ulong objectId)
        {
            // Logs only when the focus kind or object changes for this soldier; a new anchor or
            // reason with the same kind and object stays silent.
            if (_focusLogged.TryGetValue(soldier.NetworkObjectId, out var seen)
                && seen.Item1 == focus.Kind && seen.Item2 == objectId) return;
            _focusLogged[soldier.NetworkObjectId] = (focus.Kind, objectId);
            BlacksiteDiagnostics.Log("Objective", $"event=focus, anchor={focus.Anchor}, " +
                $"object={(objectId == NoCarrier ? "none" : objectId.ToString())}, " +
                $"member={soldier.MemberIndex}, reason={focus.Reason}");
        }

        /// <summary>
        /// Server only, and only with a ship. Each snapshot is ticked by `ref` and written back
        /// only when the tick reports a change.
        /// </summary>
        internal void TickWitnessBoardingServer()
        {
            if (_mission == null || !_mission.IsServer || Ship == null) return;
            for (var index = 0; index < Records.Count; index++)
            {
                var record = Records[index];
                if (TickWitnessRecordServer(ref record)) Records[index] = record;
            }
        }

        private bool TickWitnessRecordServer(ref BlacksiteObjectiveSnapshot record)
        {
            // A witness still in the aboard set whose record is no longer Loaded is released from
            // its seat and the ship hold.
            if (record.Phase != BlacksiteObjectivePhase.Loaded && _witnessAboard.Contains(record.ObjectId))
                ReleaseWitnessAboardServer(Resolve(record.ObjectId)?.GetComponent<TelviVia.Contracts.Whistleblower.WhistleblowerEnemyAI>(), record.ObjectId);
            if (record.Kind != BlacksiteObjectiveKind.Witness || record.Phase != BlacksiteObjectivePhase.Loaded) return false;
            var witness = Resolve(record.ObjectId)?.GetComponent<TelviVia.Contracts.Whistleblower.WhistleblowerEnemyAI>();
            if (witness == null) return false;
            // Loaded witnesses are reseated on every tick, keeping them at their boarding slot.
            HoldWitnessAboardServer(witness);
            return false;
        }

        /// <summary>
        /// Boards a witness only when its record is Carried by this escort and the witness is
        /// alive, not neutralized, in custody and out of the facility. Then it marks the record
        /// Loaded at the seat position and clears the carrier.
        /// </summary>
        private bool LoadWitnessRecordServer(ref BlacksiteObjectiveSnapshot record, BlacksiteSoldierAI escort)
        {
            if (record.Kind != BlacksiteObjectiveKind.Witness
                || record.Phase != BlacksiteObjectivePhase.Carried
                || escort == null || record.CarrierId != escort.NetworkObjectId) return false;
            var witness = Resolve(record.ObjectId)?.GetComponent<TelviVia.Contracts.Whistleblower.WhistleblowerEnemyAI>();
            if (witness == null || witness.isEnemyDead || witness.Neutralized || !witness.IsInCustody
                || witness.IsInsideFacility) return false;
            record.Phase = BlacksiteObjectivePhase.Loaded;
            record.Outside = BlacksiteWorld.Outside(witness);
            record.Position = HoldWitnessAboardServer(witness);
            record.CarrierId = NoCarrier;
            BlacksiteDiagnostics.Log("Custody", $"event=aboard, witness={record.ObjectId}" +
                $", member={escort.MemberIndex}, point={BlacksiteDiagnosticFormat.V(record.Position)}");
            escort.AnnounceCargo();
            return true;
        }

        /// <summary>
        /// Seats the witness on every call. EnterShipHoldServer runs only on the first call,
        /// because HashSet.Add returns false for an id already present.
        /// </summary>
        private Vector3 HoldWitnessAboardServer(TelviVia.Contracts.Whistleblower.WhistleblowerEnemyAI witness)
        {
            if (Ship == null || witness == null) return Vector3.zero;
            var seat = Ship.SeatPassengerServer(witness.NetworkObjectId, witness, Ship.BoardingSlot(witness));
            if (_witnessAboard.Add(witness.NetworkObjectId)) witness.EnterShipHoldServer();
            return seat;
        }

        /// <summary>
        /// Clears the aboard entry and the ship seat by id even when the witness object no longer
        /// resolves; only the hold exit needs the component.
        /// </summary>
        private void ReleaseWitnessAboardServer(
            TelviVia.Contracts.Whistleblower.WhistleblowerEnemyAI witness, ulong objectId)
        {
            _witnessAboard.Remove(objectId);
            Ship?.ReleasePassengerServer(objectId);
            if (witness != null) witness.LeaveShipHoldServer();
        }

        /// <summary>
        /// Releases every witness currently held aboard, through the snapshot copied into the
        /// buffer.
        /// </summary>
        internal void ReleaseWitnessHoldsServer()
        {
            if (_witnessAboard.Count == 0) return;
            _witnessReleaseBuffer.Clear();
            _witnessReleaseBuffer.AddRange(_witnessAboard);     // release mutates the set; never during enumeration
            for (var i = 0; i < _witnessReleaseBuffer.Count; i++)
            {
                var objectId = _witnessReleaseBuffer[i];
                ReleaseWitnessAboardServer(Resolve(objectId)?.GetComponent<TelviVia.Contracts.Whistleblower.WhistleblowerEnemyAI>(), objectId);
            }
        }

        /// <summary>
        /// Preallocated 16-entry hit buffer shared by all instances.
        /// </summary>
        private static readonly RaycastHit[] SupportHits = new RaycastHit[16];

        /// <summary>
        /// Sorts by SeenAt, latest first; rows seen at the same time are ordered by ascending
        /// client id.
        /// </summary>
        private static readonly Comparison<BlacksiteWorldRow> NewestEvidenceFirst = (first, second) =>
        {
            var order = second.SeenAt.CompareTo(first.SeenAt);
            return order != 0 ? order : ClientOf(first).CompareTo(ClientOf(second));
        };

        /// <summary>
        /// Orders soldiers by ascending member index.
        /// </summary>
        private static readonly Comparison<BlacksiteSoldierAI> ByMemberIndex =
            (first, second) => first.MemberIndex.CompareTo(second.MemberIndex);

        /// <summary>
        /// Per-response backup state: its phase, goal kind and positions, whether a goal is set,
        /// and when to plan next.
        /// </summary>
        private sealed class BackupResponse
        {
            internal BlacksiteBackupPhase Phase;
            internal BlacksiteResponseGoal Kind;
            internal Vector3 Goal;
            internal Vector3 Center;
            internal bool HasGoal;
            internal float NextPlan;
        }

        /// <summary>
        /// Immutable record of whether a mesh setting is enabled, its anchor index and when to
        /// reconcile it.
        /// </summary>
        private readonly struct MeshApplication
        {
            internal MeshApplication(bool enabled, int anchor, float reconcileAt)
            { Enabled = enabled; Anchor = anchor; ReconcileAt = reconcileAt; }
            internal bool Enabled { get; }
            internal int Anchor { get; }
            internal float ReconcileAt { get; }
        }

        /// <summary>
        /// Search progress for one player: a revision counter, a revisit time, checked indices, and
        /// per-index block expiry times.
        /// </summary>
        private sealed class PlayerSearch
        {
            internal int Revision;
            internal float RevisitAt;
            internal readonly HashSet<int> Checked = new();
            internal readonly Dictionary<int, float> BlockedUntil = new();
        }

        private sealed class PlayerAssignment
        {
            internal ulong Key, ClientId;
            internal bool Tracker, HasGoal, Outside, Cover, WasVisible;
            internal int Revision, GoalKey;
            /// <summary>
            /// Starts as NaN, so any ordered comparison with it is false until an arrival time is
            /// stored.
            /// </summary>
            internal float ArrivedAt = float.NaN;
            internal Vector3 Goal, Center;
            internal float NextPlan, GoalUntil;
        }

        /// <summary>
        /// One search leg: goal, expiry and next times, the inside/outside side, and whether it is
        /// blocked.
        /// </summary>
        private sealed class SearchRoute
        {
            internal Vector3 Goal;
            internal float Until, Next;
            internal bool Outside, Blocked;
        }

        internal sealed partial class BlacksiteSquadPlanner
        {
            private readonly BlacksiteObjectiveManifestController _manifest;
            private bool _squadLeaving;
            /// <summary>
            /// Time budget in milliseconds for one evaluation slice.
            /// </summary>
            internal const double EvaluateSliceMilliseconds = 4;
            private const string StrandedSource = "stranded";
            private const string RoomAdvanceSource = "roomAdvance";
            private const float PlannerRepeatSeconds = 5f;
            private const float IdleReviewSeconds = 4f;
            /// <summary>
            /// Paired index and key arrays used to order search candidates.
            /// </summary>
            private int[] _searchOrder;
            private float[] _searchKeys;
            // Folded patrol search
            private Vector3 _patrolAnchor;
            private bool _patrolProved;
            private float _patrolRetryAt;
            /// <summary>
            /// Retry delay after a failed patrol proof, look distance from the anchor, and required
            /// clearance around the source point.
            /// </summary>
            private const float PatrolRetrySeconds = 15f;
            private const float PatrolLookMetres = 9.3f;
            private const float PatrolSourceClearance = 1.75f;
        }
    }
}
