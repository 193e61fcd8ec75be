/*
 * Finds the objectives for the current contract mode and moves each objective record through its
 * phases on every refresh. Discover adds records by mode (hard drive, payload cart, witness or
 * fallback) and adds salvage once the primary is held. Refresh reads one record from Records,
 * resolves its network object and walks its phase among Available, Staged, Loaded, Carried,
 * Reserved and Unavailable. Each change is kept by writing the record back to Records[index].
 * Reserved pickups go through TryAcquireOnDwellServer, which keeps a per-object dwell timer in
 * _pickupAt and relies on HasPhysicalAccess and Acquire before a record becomes Carried.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.Payload;
using TelviVia.Contracts.ShadowRaid;
using TelviVia.Contracts.Survey;
using TelviVia.Contracts.Whistleblower;
using Object = UnityEngine.Object;

namespace TelviVia.Escalations.BlacksiteRetrieval;

internal sealed partial class BlacksiteObjectiveManifestController
{
    /// <summary>
    /// True when there is no StartOfRound instance, the ship phase is active or the ship is
    /// leaving; Refresh uses it to tell a round-end disappearance from a destroyed object.
    /// </summary>
    static bool RoundHasEnded()
    {
        var round = StartOfRound.Instance;
        return round == null || round.inShipPhase || round.shipIsLeaving;
    }

    /// <summary>
    /// Always writes the diagnostic line; Loot records and RoundEnded causes stop there, so only
    /// other kinds with other causes get the write-off log and a spoken announcement.
    /// </summary>
    void NoteObjectiveLost(BlacksiteObjectiveSnapshot record,
        BlacksiteObjectiveCloseCause cause)
    {
        BlacksiteDiagnostics.Log("Objective", $"event=lost, " +
            $"object={record.ObjectId}, kind={record.Kind}, " +
            $"cause={cause}, phase={BlacksiteObjectivePhase.Unavailable}, " +
            $"round={TelviVia.Contracts.ShadowRaid.ShadowRaidRoundRegistry.CurrentRound}");
        if (record.Kind == BlacksiteObjectiveKind.Loot) return;
        // An end-of-round departure is no write-off.
        if (cause == BlacksiteObjectiveCloseCause.RoundEnded) return;
        TelviVia.Bootstrap.ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.Blacksite] OBJECTIVE_WRITEOFF " +
            $"kind={record.Kind} object={record.ObjectId} cause={cause}" +
            $" pose={record.Position.x:0.0},{record.Position.y:0.0},{record.Position.z:0.0}");
        // The first non-null squad member speaks; with no members left, the loss goes unannounced.
        var speaker = _members.FirstOrDefault(s => s != null);
        if (speaker != null) speaker.AnnounceObjectiveLost();
    }

    /// <summary>
    /// Discovery is chosen by contract mode; Excluded adds nothing, though salvage may still be
    /// added below.
    /// </summary>
    void Discover()
    {
        switch (BlacksiteContractModes.Mode(_mission.Contract))
        {
            case BlacksiteContractMode.HardDrive:
                // The drive is looked up only while no ShadowDrive record exists, so repeated
                // calls do not add it twice.
                if (!HasRecordOf(BlacksiteObjectiveKind.ShadowDrive)
                    && ShadowRaidContract.TryGetBlacksiteRetrievalTarget(
                        out var target))
                {
                    _mission.SetTargetServer(target);
                    var drive = target.Drive != null
                        ? target.Drive.GetComponent<BreachHardDriveItem>() : null;
                    if (drive != null)
                    {
                        // Only a Missing drive is moved to AtExpectedTarget; any later drive state
                        // is kept while the drive is still configured and recorded.
                        if (_mission.DriveState == BlacksiteHardDriveState.Missing)
                            _mission.SetDriveStateServer(
                                BlacksiteHardDriveState.AtExpectedTarget, 0);
                        drive.ConfigureObjectiveServer(
                            _mission.Contract, _mission.MissionNetworkId);
                        _mission.SetDriveServer(drive);
                        Add(drive.NetworkObject, BlacksiteObjectiveKind.ShadowDrive);
                    }
                }
                break;
            case BlacksiteContractMode.PayloadCart:
                var cart = PayloadContract.ActiveCart;
                // A cart that is already delivered or failed is not added.
                if (cart != null && !cart.IsDelivered && !cart.IsFailed)
                    Add(cart.NetworkObject, BlacksiteObjectiveKind.Payload);
                break;
            case BlacksiteContractMode.WitnessEscort:
                // When escort is off, the witness is gone, or its record is closed, the mission
                // falls back to the default objectives.
                if (!DiscoverWitnessObjective()) DiscoverFallbackObjectives();
                break;
            case BlacksiteContractMode.Default:
                DiscoverFallbackObjectives();
                break;
            case BlacksiteContractMode.Excluded:
                break;
        }

        // Salvage is searched for only while the primary objective is held and the squad is not
        // returning.
        if (PrimaryHeld && !Returning) DiscoverSalvage();
    }

    /// <summary>The Witness is an ordinary custody objective: death or
    /// neutral release closes it.</summary>
    bool DiscoverWitnessObjective()
    {
        // Returning false here sends WitnessEscort mode to the fallback objectives.
        if (!BlacksiteCustodySettings.EscortEnabled) return false;
        var witness = MoonContractState.ActiveWhistleblower;
        if (witness == null || witness.NetworkObject == null
            || !witness.NetworkObject.IsSpawned) return false;
        // For a known witness, the answer comes from its record: true while open, false once
        // Unavailable, so a closed witness also triggers the fallback.
        if (Existing(witness.NetworkObjectId))
        {
            foreach (var record in Records)
            {
                if (record.ObjectId == witness.NetworkObjectId)
                    return record.Phase != BlacksiteObjectivePhase.Unavailable;
            }
            return false;
        }
        // A dead or neutralized witness is never added as a new objective.
        if (witness.isEnemyDead || witness.Neutralized) return false;
        Add(witness.NetworkObject, BlacksiteObjectiveKind.Witness);
        return true;
    }

    /// <summary>
    /// Steps one record forward. Terminal phases are skipped; a missing object, a finished cart and
    /// a finished witness are handled before any phase-specific step.
    /// </summary>
    void Refresh(int index)
    {
        var record = Records[index];
        if (record.Phase == BlacksiteObjectivePhase.Extracted
            || record.Phase == BlacksiteObjectivePhase.Unavailable) return;
        var obj = Resolve(record.ObjectId);
        if (obj == null)
        {
            // For example, an object that vanishes while shipIsLeaving is set closes as
            // RoundEnded, which NoteObjectiveLost logs without a write-off.
            var cause = RoundHasEnded()
                ? BlacksiteObjectiveCloseCause.RoundEnded
                : BlacksiteObjectiveCloseCause.ObjectDestroyed;
            CloseAttempt(record, BlacksiteAttemptOutcome.Interrupted, cause);
            record.Phase = BlacksiteObjectivePhase.Unavailable;
            // The cleared record is stored before the loss is noted, so the log sees the final
            // Unavailable state.
            record.CarrierId = NoCarrier; Records[index] = record;
            NoteObjectiveLost(record, cause);
            return;
        }
        var prop = obj.GetComponent<GrabbableObject>();
        var cart = obj.GetComponent<PayloadCartController>();
        // A delivered cart completes the haul quietly; a failed cart closes as Invalidated and is
        // reported lost.
        if (cart != null && (cart.IsDelivered || cart.IsFailed))
        {
            if (cart.IsDelivered) CompleteHaul(record);
            else CloseAttempt(record, BlacksiteAttemptOutcome.Interrupted,
                BlacksiteObjectiveCloseCause.Invalidated);
            record.Phase = BlacksiteObjectivePhase.Unavailable;
            record.CarrierId = NoCarrier;
            Records[index] = record;
            if (!cart.IsDelivered)
                NoteObjectiveLost(record,
                    BlacksiteObjectiveCloseCause.Invalidated);
            return;
        }
        var witness = WitnessOf(record);
        // A dead or neutralized witness ends the haul as complete rather than lost.
        if (witness != null && (witness.isEnemyDead || witness.Neutralized))
        {
            // The release was won or the witness died: the transfer is
            // complete and ordinary combat owns whatever follows.
            CompleteHaul(record);
            record.Phase = BlacksiteObjectivePhase.Unavailable;
            record.CarrierId = NoCarrier;
            record.Position = obj.transform.position;
            Records[index] = record;
            return;
        }

        if (record.Phase == BlacksiteObjectivePhase.Staged)
        {
            // A staged cart held by the ship's magnet is left to the magnet.
            if (cart != null && cart.IsUsingBlacksiteMagnet(Ship.NetworkObjectId)) return;
            // Leaving the lift reach drops the record back to Available at the measured position
            // and clears container cargo.
            if (!WithinLiftReach(record, obj, out var at))
            {
                record.Phase = BlacksiteObjectivePhase.Available;
                record.CarrierId = NoCarrier;
                record.ContainerCargo = false;
                record.Position = at;
                Records[index] = record;
                BlacksiteDiagnostics.Log("Cargo", $"unstaged {record.Kind}" +
                    $" object={record.ObjectId}: out of the ship's lift" +
                    $" reach at {at}.");
                return;
            }
            // The position is rewritten only after a move of more than 1.45 units, so small jitter
            // leaves the record unchanged.
            if (Vector3.Distance(record.Position, at) > 1.45f)
            { record.Position = at; Records[index] = record; }
            return;
        }
        if (record.Phase == BlacksiteObjectivePhase.Loaded)
        {
            // While the ship departs, a loaded record is left as it is.
            var riding = Ship.IsDeparting;
            if (riding) return;
            // A loaded item returns to Available if a player holds it, the cart is attached, or it
            // has left the cargo area without being mid-release.
            if (PlayerHeld(prop) || (cart != null && cart.IsAttached)
                || (!BlacksiteCarryPresentation.IsReleasing(prop)
                    && !CargoContains(record, obj.transform.position)))
            {
                CloseAttempt(record, BlacksiteAttemptOutcome.Interrupted,
                    BlacksiteObjectiveCloseCause.Interrupted);
                record.Phase = BlacksiteObjectivePhase.Available;
                record.CarrierId = NoCarrier;
                record.Position = obj.transform.position;
                Records[index] = record;
            }
            return;
        }
        if (record.Phase == BlacksiteObjectivePhase.Carried)
        {
            var carrier = Soldier(record.CarrierId);
            var witnessLost = witness != null
                && (carrier == null || !witness.IsEscortedBy(carrier));
            // An immediate threat against a cart hauler is a custody loss
            // too.
            var cargoThreatened = carrier != null && carrier.HasImmediateCargoThreat
                && record.Kind == BlacksiteObjectiveKind.Payload;
            // Witness custody loss or any interruption from CarrierInterrupted releases the
            // record; the cause is picked in order: holder lost or dead, stunned, cart threat,
            // else PlayerTook.
            if (witnessLost || BlacksiteObjectivePolicy.CarrierInterrupted(
                carrier != null, carrier != null && carrier.isEnemyDead,
                carrier != null && carrier.ReplicatedStunned, cargoThreatened,
                PlayerHeld(prop)))
            {
                Release(index, witnessLost || carrier == null
                        || carrier.isEnemyDead
                        ? BlacksiteReleaseCause.HolderLost
                        : carrier.ReplicatedStunned
                        ? BlacksiteReleaseCause.Stunned
                        : cargoThreatened
                        ? BlacksiteReleaseCause.Threat
                        : BlacksiteReleaseCause.PlayerTook,
                    $"carrier interrupted (dead={carrier == null || carrier.isEnemyDead}, " +
                    $"stunned={carrier != null && carrier.ReplicatedStunned}, " +
                    $"combat={carrier != null && carrier.IsObjectiveCombatActive}, " +
                    $"playerHeld={PlayerHeld(prop)}, custodyLost={witnessLost})");
                return;
            }
            // An outdoor carrier may finish by staging or loading the item; when that succeeds,
            // nothing else runs this tick.
            if (carrier.isOutside && TryStageOrLoad(index, record, carrier, prop, cart))
                return;
            var carrierOutside = BlacksiteWorld.Outside(carrier);
            // Position and world flag are rewritten on a world change or a move over 1.45 units.
            if (record.Outside != carrierOutside
                || Vector3.Distance(record.Position, obj.transform.position) > 1.45f)
            {
                record.Outside = carrierOutside;
                record.Position = obj.transform.position;
                Records[index] = record;
            }
            // A witness is led to the boarding position; all other cargo goes to its delivery
            // point.
            var goal = record.Kind == BlacksiteObjectiveKind.Witness
                ? Ship.BoardingPosition : CargoDeliveryPoint(record);
            // For example, an outdoor carrier 3 units from the goal is in Approach, at 6 units it
            // is in Travel, and a carrier waiting to traverse is Waiting either way.
            var phase = carrier.IsWaitingForTraversal
                ? BlacksiteJobPhase.Waiting
                : carrier.isOutside && Vector3.Distance(carrier.transform.position, goal) < 5f
                ? BlacksiteJobPhase.Approach
                : BlacksiteJobPhase.Travel;
            var cartHas = cart != null && cart.TryFollowNpcServer(carrier);
            var leg = cartHas ? CartLeg(record, cart) : default;
            // The cart leg's goal comes first; without one, an indoor carrier heads to the main
            // entrance and an outdoor one to the goal.
            var target = leg.Exists ? leg.Goal
                : !carrier.isOutside ? _mission.SquadDirector.InsideMainEntrance
                : goal;
            var planRefusal = cartHas ? cart.NpcPlanRefusal : null;
            // A cart that refuses to plan releases the record with the default cause.
            if (planRefusal != null)
            {
                Release(index, default(BlacksiteReleaseCause),
                    "cart has no plan, planRefusal=" + planRefusal);
                return;
            }
            // Job observation and the stalled-approach check run only on ticks ObserveNow allows;
            // the stall check also needs a leg that crosses.
            var observe = ObserveNow(record.ObjectId);
            if (observe) ObserveCarryJob(record, carrier, phase, target);
            if (observe && cartHas && leg.Crosses
                && EndStalledApproach(index, record, carrier, cart, leg)) return;
            // A cart that no longer follows this carrier releases it as Delivered when the ship
            // magnet holds it, otherwise with the cart's own recorded cause, proof and blocker,
            // back to Available.
            if (cart != null && !cartHas)
                Release(index, cart.IsUsingBlacksiteMagnet(Ship.NetworkObjectId)
                        ? BlacksiteReleaseCause.Delivered
                        : cart.LastNpcReleaseCause,
                    "cart released this carrier", cart.LastNpcReleaseProven,
                    false, null, BlacksiteObjectivePhase.Available,
                    cart.LastNpcReleaseBlocker);
            return;
        }
        // An Available item found inside the lift reach becomes Staged, with the measured position
        // and world flag.
        if (record.Phase == BlacksiteObjectivePhase.Available
            && WithinLiftReach(record, obj, out var fresh))
        {
            record.Phase = BlacksiteObjectivePhase.Staged;
            record.CarrierId = NoCarrier;
            record.ContainerCargo = false;
            record.Position = fresh;
            record.Outside = BlacksiteWorld.Outside(obj, record.Outside);
            Records[index] = record;
            BlacksiteDiagnostics.Log("Cargo", $"staged {record.Kind}" +
                $" object={record.ObjectId} within the ship's lift reach" +
                $" at {fresh}.");
            return;
        }
        // An item a player holds, the crew has secured or a cart has attached is not tracked
        // further; only a Reserved record is released, and its position is not refreshed.
        if (PlayerHeld(prop) || CrewSecured(prop)
            || (cart != null && cart.IsAttached))
        {
            if (record.Phase == BlacksiteObjectivePhase.Reserved)
                Release(index, BlacksiteReleaseCause.PlayerTook,
                    "player or crew took it");
            return;   // player/crew took and still holds it
        }
        // The position and world flag are refreshed before the stuck-cart and reservation checks
        // use them.
        record.Position = obj.transform.position;
        record.Outside = BlacksiteWorld.Outside(obj, record.Outside);
        if (record.Phase == BlacksiteObjectivePhase.Available
            && AnswerStuckCartAgain(index, record, cart)) return;
        if (record.Phase == BlacksiteObjectivePhase.Reserved)
        {
            var carrier = Soldier(record.CarrierId);
            // The reservation is dropped when the holder is gone or dead, is a ship or called-in
            // guard on non-container cargo, or the witness agent is unbound; the refreshed record
            // is stored before Release runs.
            if (carrier == null || carrier.isEnemyDead
                || ((carrier.IsShipGuard || GuardCalledIn(record.CarrierId))
                    && !record.ContainerCargo) || (witness != null
                    && witness.IsAgentUnbound))
            {
                Records[index] = record;
                Release(index, BlacksiteReleaseCause.HolderLost,
                    "holder lost");
                return;
            }
            // While the carrier is answering a player, its dwell timer is cleared but the
            // reservation is kept.
            if (HasPlayerResponse(carrier))
            {
                _pickupAt.Remove(record.ObjectId);
                return;
            }

            // A reachable responder already in the target world should be
            // physically sent for the object instead of waiting for the
            // original out-of-world custodian to cross first.
            if (ShouldTransfer(record, carrier))
            {
                Records[index] = record;
                Release(index, BlacksiteReleaseCause.HolderLost,
                    "reachable operator already in target world");
                return;
            }
            // Carts use the handle approach and keep its result in handle for EndStalledCartLease;
            // other objects use the pickup approach, with handle left as Pose.
            var handle = HandleApproach.Pose;
            var arrived = cart != null
                ? (handle = TryHandleApproach(record, cart, carrier, out var approach))
                    == HandleApproach.Pose
                : TryPickupApproach(record, carrier, out approach);
            // After the third failed probe the spot is given up: the object
            // is released instead of being inspected there forever.
            if (!arrived && carrier.isOutside == ObjectiveWorld(in record)
                && Vector3.Distance(carrier.transform.position,
                    record.Position) < 6f
                && _pickupProbeFailures.TryGetValue(record.ObjectId,
                    out var failures) && failures >= 3)
            {
                Records[index] = record;
                Release(index, BlacksiteReleaseCause.ApproachRefused,
                    "no reachable standing point after three bounded probes",
                    null, true);
                return;
            }
            // May set the record to Carried through ref; the final write-back stores that change.
            var acquired = TryAcquireOnDwellServer(
                ref record, carrier, obj, prop, cart, approach, arrived);
            // Only a record that is still Reserved is observed, and an observation that ends the
            // job closes the cart or pickup lease.
            if (record.Phase == BlacksiteObjectivePhase.Reserved
                && ObserveJob(record, carrier, approach, acquired))
            {
                if (cart != null) EndStalledCartLease(
                    index, ref record, handle);
                else EndRefusedPickupLease(
                    index, ref record, carrier, approach, arrived, acquired);
            }
        }
        // Every path that reaches here stores the updated position, world flag or phase.
        Records[index] = record;
    }

    /// <summary>
    /// Returns false, and clears the dwell, when the carrier is not stationary or lacks access;
    /// otherwise returns true, whether it is still waiting or has acquired. For example, the first
    /// good tick at Time.time 10 sets ReadyAt to 11.1; acquisition is tried on ticks from 11.1 on,
    /// and a different carrier restarts the timer.
    /// </summary>
    bool TryAcquireOnDwellServer(ref BlacksiteObjectiveSnapshot record,
        BlacksiteSoldierAI carrier, NetworkObject obj,
        GrabbableObject prop, PayloadCartController cart,
        Vector3 approach, bool approachValid)
    {
        var witnessDwell = record.Kind == BlacksiteObjectiveKind.Witness;
        // Stationary means out of combat, on a valid approach, in the object's world, and either
        // facing a cart within 45 degrees at attach distance, within custody reach of a witness,
        // or within 0.8 units of the approach pose; non-witnesses must also be settled.
        var stationary = !carrier.IsObjectiveCombatActive
            && approachValid
            && carrier.isOutside == ObjectiveWorld(in record)
            && (cart != null
                ? cart.IsWithinNpcAttachDistance(carrier.transform.position)
                    && carrier.IsFacing(cart.transform.position, 45f)
                // A witness counts as in custody within the custody reach;
                // anything else must stand on its approach pose.
                : (witnessDwell
                    ? Vector3.Distance(carrier.transform.position,
                        obj.transform.position) <= CustodyReachDistance
                    : Vector3.Distance(carrier.transform.position,
                        approach) < 0.8f))
            && (witnessDwell || carrier.IsSettledForInteraction);
        if (!stationary || !HasPhysicalAccess(record, prop, carrier))
        { _pickupAt.Remove(record.ObjectId); return false; }
        if (!_pickupAt.TryGetValue(record.ObjectId, out var dwell)
            || dwell.Carrier != carrier.NetworkObjectId)
        {
            _pickupAt[record.ObjectId] =
                (carrier.NetworkObjectId,
                    Time.time + 1.1f);
            return true;
        }
        // Before ReadyAt, or when Acquire fails, the timer is kept, so a failed grab is retried on
        // each later tick.
        if (Time.time < dwell.ReadyAt || !Acquire(record, carrier, prop, cart))
            return true;
        // The earlier attempt closes as completed and a new attempt starts under the acquiring
        // carrier.
        CloseAttempt(record, BlacksiteAttemptOutcome.Completed,
            BlacksiteObjectiveCloseCause.Completed);
        BeginAttempt(record, carrier.NetworkObjectId);
        BlacksiteDiagnostics.Log("Objective", $"acquired {record.Kind}" +
            $" object={record.ObjectId}, member={carrier.MemberIndex}.");
        // Custody announcements, sparing the disk.
        if (record.Kind == BlacksiteObjectiveKind.Witness)
            carrier.AnnounceWitnessTaken();
        else if (record.Kind != BlacksiteObjectiveKind.ShadowDrive)
            carrier.AnnounceObjectiveTaken();
        // The Carried phase is set through ref; the caller stores it.
        record.Phase = BlacksiteObjectivePhase.Carried;
        record.Acquired = true;
        _pickupAt.Remove(record.ObjectId);
        return true;
    }

    /// <summary>Every condition a soldier's pickup must meet; a failed one
    /// is reported as a rejection reason.</summary>
    bool HasPhysicalAccess(BlacksiteObjectiveSnapshot r,
        GrabbableObject prop, BlacksiteSoldierAI carrier)
    {
        // Each rejection is reported through PickupRejected with a reason, apart from the
        // protected-egg case, which returns false here directly.
        if (carrier.isOutside != ObjectiveWorld(in r))
            return PickupRejected(r, "different world space", carrier);
        if (ProtectedEggPickup(r, prop, carrier)) return false;
        var obj = Resolve(r.ObjectId);
        if (obj == null) return PickupRejected(r, "object missing", carrier);
        ShadowRaidCargoCrate crate = null;
        // For a ShadowDrive, an existing container or crate must be open; one that cannot be found
        // does not block the pickup.
        if (r.Kind == BlacksiteObjectiveKind.ShadowDrive)
        {
            var container = BreachContainerController.FindByNetworkId(
                _mission.ExpectedTargetNetworkId);
            crate = Resolve(_mission.SecondaryTargetNetworkId)
                ?.GetComponent<ShadowRaidCargoCrate>();
            if ((container != null && !container.IsOpen)
                || (crate != null && !crate.Opened))
                return PickupRejected(r, "container or cache closed", carrier);
        }
        // Without a StartOfRound instance, the mask is -1, which selects every layer.
        var mask = StartOfRound.Instance != null
            ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
        var refusal = BlacksiteObjectiveApproach.PickupLineRefusal(
            carrier.transform.position, obj.transform,
            carrier.transform,
            crate != null && crate.Opened ? crate.transform : null,
            mask);
        if (refusal != null)
            return PickupRejected(r, refusal, carrier);
        // A non-grabbable prop is refused, except for Survey and Witness objectives.
        if (prop != null && !prop.grabbable)
        {
            var runtimeOwned = r.Kind == BlacksiteObjectiveKind.Survey
                || r.Kind == BlacksiteObjectiveKind.Witness;
            if (!runtimeOwned)
                return PickupRejected(r, "item not grabbable", carrier);
        }
        return true;
    }

    bool Acquire(BlacksiteObjectiveSnapshot r, BlacksiteSoldierAI carrier,
        GrabbableObject prop, PayloadCartController cart)
    {
        // A witness succeeds only when its custody starts; no hands or inventory are used.
        if (r.Kind == BlacksiteObjectiveKind.Witness)
        {
            // A witness is a custody client, never an inventory grab:
            // acquisition is the start of its custody.
            var witness = WitnessOf(r);
            return witness != null && witness.TryBeginCustodyServer(carrier);
        }
        // The carrier must have its hands free before the claim is kept.
        if (!carrier.PrepareHandsForCargo()) return false;
        // The cart leg is planned before attaching, and the result is whether the attach succeeds.
        if (cart != null)
        {
            // The cart's leg is planned together with the grab.
            CartLeg(r, cart);
            return cart.TryAttachNpcServer(carrier);
        }
        // A missing prop, or one a player holds or the crew has secured, cannot be taken.
        if (prop == null || PlayerHeld(prop) || CrewSecured(prop)) return false;
        // A ShadowDrive hands itself to the carrier, and its answer becomes the result.
        if (r.Kind == BlacksiteObjectiveKind.ShadowDrive)
            return prop.GetComponent<BreachHardDriveItem>()
                .SetSoldierCarrierServer(carrier, "objective reservation acquired");
        // An Apparatus is disconnected before the grab.
        if (r.Kind == BlacksiteObjectiveKind.Apparatus)
            _mission.DisconnectApparatusServer(r.ObjectId);
        // A survey drone, when present, is released for carrying; any other prop skips this step.
        prop.GetComponent<SurveyDroneItem>()?.ReleaseForBlacksiteCarry();
        carrier.PlayWorldInteractionGesture();
        return true;
    }

    /// <summary>
    /// True for a missing soldier, one that is evading, or one a vanilla monster has captured.
    /// </summary>
    static bool IsOccupiedByOwnSurvival(BlacksiteSoldierAI soldier) =>
        soldier == null || soldier.SelectedBehaviour == BlacksiteBehaviour.Evade
        || BlacksiteVanillaMonsters.VictimCaptured(soldier);
}
