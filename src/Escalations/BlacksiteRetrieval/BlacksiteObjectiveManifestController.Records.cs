using System.Linq;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.Payload;
using Unity.Netcode;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal sealed partial class BlacksiteObjectiveManifestController
    {
        /// <summary>
        /// True when the objective lies outside the facility. A carried objective moves with its
        /// carrier, whose side the record refresh keeps in Outside.
        /// </summary>
        internal bool ObjectiveWorld(in BlacksiteObjectiveSnapshot record) => record.Outside;

        /// <summary>
        /// A member has a job of its own while it holds a record or carries a duty that is not
        /// discretionary.
        /// </summary>
        internal bool HasOwnJob(BlacksiteSoldierAI soldier)
        {
            if (soldier == null) return false;
            ulong id = soldier.NetworkObjectId;
            return HoldsAnyRecord(id)
                || (_planner != null && _planner.TryGetAssignment(id, out var assignment)
                    && !BlacksiteSquadPlannerRules.Discretionary(assignment.Kind));
        }

        /// <summary>
        /// Whether this member's work lies inside the facility: never while returning or while it
        /// carries its record out, otherwise whenever a primary objective still to be taken lies
        /// inside.
        /// </summary>
        internal bool RequiresInterior(BlacksiteSoldierAI soldier)
        {
            if (soldier == null || Returning) return false;
            ulong id = soldier.NetworkObjectId;
            for (int i = 0; i < Records.Count; i++)
            {
                var record = Records[i];
                if (record.CarrierId == id && record.Phase == BlacksiteObjectivePhase.Carried) return false;
            }
            for (int i = 0; i < Records.Count; i++)
            {
                var record = Records[i];
                if (IsPrimaryObjective(record.Kind)
                    && record.Phase is BlacksiteObjectivePhase.Available or BlacksiteObjectivePhase.Reserved
                    && !ObjectiveWorld(in record))
                    return true;
            }
            return false;
        }

        /// <summary>True once a primary objective is in the squad's hands or aboard.</summary>
        private bool PrimaryHeld
        {
            get
            {
                foreach (var record in Records)
                {
                    if (IsPrimaryObjective(record.Kind)
                        && record.Phase is BlacksiteObjectivePhase.Carried or BlacksiteObjectivePhase.Loaded
                            or BlacksiteObjectivePhase.Staged or BlacksiteObjectivePhase.Extracted)
                        return true;
                }
                return false;
            }
        }

        /// <summary>A member is sweeping while the planner has it on the sweep job.</summary>
        private bool Sweeps(BlacksiteSoldierAI soldier)
            => soldier != null && _planner != null
               && _planner.TryGetAssignment(soldier.NetworkObjectId, out var assignment)
               && assignment.Kind == BlacksiteJobKind.Sweep;

        /// <summary>
        /// Ends the record's reservation or carry. The release policy closes the attempt and
        /// decides the outcome, retry and withdrawal; the record returns to the given phase (or is
        /// withdrawn), the holder's duty is released, and with rearm the retry timer is armed.
        /// </summary>
        private void Release(
            int index,
            BlacksiteReleaseCause cause,
            string reason,
            bool? routeProven = null,
            bool rearm = false,
            Vector3? point = null,
            BlacksiteObjectivePhase phase = BlacksiteObjectivePhase.Available,
            PayloadCartBlocker blocker = default)
        {
            BlacksiteObjectiveSnapshot record = Records[index];
            ulong objectId = record.ObjectId;
            BlacksiteSoldierAI holder = Soldier(record.CarrierId);
            NetworkObject networkObject = Resolve(objectId);
            PayloadCartController cart = networkObject != null ? networkObject.GetComponent<PayloadCartController>() : null;
            bool reserved = record.Phase == BlacksiteObjectivePhase.Reserved;
            bool attemptOpen = _jobs.TryGetValue(objectId, out BlacksiteRaidJob job) && job.AttemptOpen;
            int generation = job != null ? job.Generation : 0;
            Vector3 at = point ?? (networkObject != null ? networkObject.transform.position : record.Position);
            // A prop let go from a soldier's hands glides from his hold point to where it is put down.
            if (record.Phase == BlacksiteObjectivePhase.Carried && networkObject != null
                && networkObject.GetComponent<GrabbableObject>() is GrabbableObject released)
                BlacksiteCarryPresentation.BeginRelease(released, at);
            bool shipCanLift = ShipCanLift(cart, out bool cartOutside);
            BlacksiteObjectiveAttempts history = Attempts(objectId);

            BlacksiteReleaseDecision decision = BlacksiteObjectivePolicy.DecideRelease(
                cause, history, Time.time, reserved, attemptOpen, IsPrimaryObjective(record.Kind),
                routeProven, blocker.Kind, at.x, at.y, at.z, 1.45f,
                cart != null ? cartOutside : record.Outside, shipCanLift,
                holder != null && !holder.isEnemyDead);

            if (attemptOpen) job.Finish(decision.Outcome == BlacksiteAttemptOutcome.Completed);
            LogObjectiveClosed(record, holder, job, generation, decision.Outcome, decision.CloseCause, history,
                default, decision.Withdrawal);
            ClearAttemptState(objectId);

            record.CarrierId = NoCarrier;
            record.Position = at;
            record.Phase = BlacksiteObjectivePolicy.AvailabilityAfter(decision.Withdrawal) == BlacksiteObjectiveAvailability.Available
                ? phase
                : BlacksiteObjectivePhase.Unavailable;
            Records[index] = record;

            if (rearm && !float.IsNaN(decision.RetryAt)) _retryAt[objectId] = decision.RetryAt;
            else _retryAt.Remove(objectId);
            if (holder != null) Planner.Release(holder.NetworkObjectId, reason);
            if (record.Phase == BlacksiteObjectivePhase.Unavailable) WriteOffWithdrawn(record, decision.Withdrawal);
            if (decision.Stuck != BlacksiteCartStuckAnswer.None && cart != null) LogStuckCartAnswer(record, cart, decision.Stuck);
            ReconcileDriveCarriers();

            if (BlacksiteDiagnostics.Enabled)
                BlacksiteDiagnostics.Log("Objective",
                    $"event=released, object={objectId}, kind={record.Kind}, cause={cause}, outcome={decision.Outcome}"
                    + $", member={(holder != null ? holder.MemberIndex.ToString() : "none")}, phase={record.Phase}"
                    + $", retryAt={(rearm ? decision.RetryAt.ToString("0.00") : "none")}, reason={reason}.");
        }

        /// <summary>The carrier drops whatever record it holds, with the given cause.</summary>
        internal void DropCarrier(BlacksiteSoldierAI carrier, BlacksiteReleaseCause cause, string reason)
        {
            if (carrier == null || !_mission.IsServer) return;
            ulong id = carrier.NetworkObjectId;
            for (int i = 0; i < Records.Count; i++)
            {
                var record = Records[i];
                if (record.CarrierId != id
                    || record.Phase is not (BlacksiteObjectivePhase.Reserved or BlacksiteObjectivePhase.Carried)) continue;
                Release(i, cause, reason, null, rearm: true);
                return;
            }
        }

        /// <summary>
        /// Hands each available objective that may be reserved to the best free operator, and
        /// opens that operator's attempt.
        /// </summary>
        private void AssignReservations()
        {
            float now = Time.time;
            for (int i = 0; i < Records.Count; i++)
            {
                var record = Records[i];
                if (record.Phase != BlacksiteObjectivePhase.Available) continue;
                NetworkObject networkObject = Resolve(record.ObjectId);
                GrabbableObject prop = networkObject != null ? networkObject.GetComponent<GrabbableObject>() : null;
                PayloadCartController cart = networkObject != null ? networkObject.GetComponent<PayloadCartController>() : null;
                // NaN schedules no retry: a stuck cart is lifted or written off instead.
                bool retryReady = !_retryAt.TryGetValue(record.ObjectId, out float retryAt)
                    || (!float.IsNaN(retryAt) && now >= retryAt);
                if (!BlacksiteObjectivePolicy.CanReserve(true, networkObject != null, PlayerHeld(prop),
                        CrewSecured(prop), cart != null && cart.IsAttached, retryReady)) continue;

                var soldier = SelectOperator(record, _members.Where(s => s != null && !HoldsAnyRecord(s.NetworkObjectId)));
                if (soldier == null) continue;
                record.CarrierId = soldier.NetworkObjectId;
                record.Phase = BlacksiteObjectivePhase.Reserved;
                Records[i] = record;
                _retryAt.Remove(record.ObjectId);
                _pickupAt.Remove(record.ObjectId);
                BeginAttempt(record, soldier.NetworkObjectId);
                Planner.MarkDirty(soldier.NetworkObjectId);
                RequestPhaseDecision(soldier.NetworkObjectId);
                BlacksiteDiagnostics.Log("Objective",
                    $"event=reserved, object={record.ObjectId}, kind={record.Kind}, member={soldier.MemberIndex}"
                    + $", attempt={_jobs[record.ObjectId].Generation}.");
            }
        }

        /// <summary>
        /// The ship has left: every record loaded aboard and still clear of the crew counts as
        /// extracted, and the brain stops.
        /// </summary>
        internal void ConfirmDepartureServer()
        {
            if (!_mission.IsServer || _departureConfirmed) return;
            _departureConfirmed = true;
            for (int i = 0; i < Records.Count; i++)
            {
                var record = Records[i];
                NetworkObject networkObject = Resolve(record.ObjectId);
                GrabbableObject prop = networkObject != null ? networkObject.GetComponent<GrabbableObject>() : null;
                PayloadCartController cart = networkObject != null ? networkObject.GetComponent<PayloadCartController>() : null;
                if (!BlacksiteObjectivePolicy.CanExtract(record.Phase == BlacksiteObjectivePhase.Loaded,
                        networkObject != null, PlayerHeld(prop), cart != null && cart.IsAttached, _departureConfirmed))
                    continue;
                record.Phase = BlacksiteObjectivePhase.Extracted;
                record.CarrierId = NoCarrier;
                Records[i] = record;
                BlacksiteDiagnostics.Log("Extraction", $"event=extracted, object={record.ObjectId}, kind={record.Kind}.");
                MoonContractState.NotifyBlacksiteObjectiveDepartedServer(record.Kind);
            }
        }

        /// <summary>
        /// Every change to the synced list makes its record's presentation due again on this
        /// peer.
        /// </summary>
        private void NoteRecordChanged(NetworkListEvent<BlacksiteObjectiveSnapshot> change)
        {
            _applied.Remove(change.Value.ObjectId);
        }

        /// <summary>
        /// Applies each record's phase to this peer's replica: an objective in the squad's hands
        /// or aboard drops off the radar, and shows again once it is free.
        /// </summary>
        internal void LateUpdateReplica()
        {
            var records = Records;
            if (records == null) return;
            for (int i = 0; i < records.Count; i++)
            {
                var record = records[i];
                // A prop in a soldier's hands is posed on the carrier's hold point, frame by frame.
                BlacksiteSoldierAI holder = record.Phase == BlacksiteObjectivePhase.Carried ? Soldier(record.CarrierId) : null;
                GrabbableObject held = holder != null ? Resolve(record.ObjectId)?.GetComponent<GrabbableObject>() : null;
                if (held != null) BlacksiteCarryPresentation.Bind(held, holder.ItemCarryHolder);
                if (_applied.TryGetValue(record.ObjectId, out var applied) && applied == record.Phase) continue;
                NetworkObject networkObject = Resolve(record.ObjectId);
                GrabbableObject prop = networkObject != null ? networkObject.GetComponent<GrabbableObject>() : null;
                if (networkObject == null) continue;
                _applied[record.ObjectId] = record.Phase;
                if (prop != null) prop.isHeldByEnemy = record.Phase == BlacksiteObjectivePhase.Carried;
                bool hidden = record.Phase is BlacksiteObjectivePhase.Carried or BlacksiteObjectivePhase.Loaded
                    or BlacksiteObjectivePhase.Extracted;
                if (prop == null || prop.radarIcon == null) continue;
                if (hidden && !_radarIconsHidden.ContainsKey(record.ObjectId))
                {
                    _radarIconsHidden[record.ObjectId] = prop.radarIcon;
                    prop.radarIcon.gameObject.SetActive(false);
                }
                else if (!hidden && _radarIconsHidden.TryGetValue(record.ObjectId, out Transform icon))
                {
                    _radarIconsHidden.Remove(record.ObjectId);
                    if (icon != null) icon.gameObject.SetActive(true);
                }
            }
        }

        /// <summary>Restores every radar icon this peer hid.</summary>
        internal void ShowHiddenRadarIcons()
        {
            foreach (var icon in _radarIconsHidden.Values)
            {
                if (icon != null) icon.gameObject.SetActive(true);
            }
            _radarIconsHidden.Clear();
            _applied.Clear();
        }
    }
}
