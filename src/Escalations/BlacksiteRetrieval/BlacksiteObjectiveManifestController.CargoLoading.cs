/*
 * Moves retrieval objectives from soldiers' hands onto the ship, either staged on the ground,
 * loaded into the container or lifted by cable, and writes off cargo nobody can still haul. Each
 * path reads an entry of Records, changes its Phase, CarrierId, ContainerCargo or position on a
 * local copy, and writes that copy back by index. TryCargoOrder asks CargoRole which record a
 * soldier serves and turns it into a movement order. TryStageOrLoad and
 * LoadCarriedByBoardCrossingServer release carried items, and TickRendezvousLoading reserves
 * loaders for staged items or passes carts to TickStagedCart. The cable-lift methods hook, check
 * and finish lifts, and AbandonCargo is the shared terminal step.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using TelviVia.Contracts;
using TelviVia.Contracts.Payload;

namespace TelviVia.Escalations.BlacksiteRetrieval;
internal sealed partial class BlacksiteObjectiveManifestController
{
	/// <summary>
	/// Returns true only after the carried record was released at the delivery point; false leaves
	/// the carrier holding it. Witnesses and protected egg pickups never release here.
	/// </summary>
	private bool TryStageOrLoad(int index, BlacksiteObjectiveSnapshot r, BlacksiteSoldierAI carrier, GrabbableObject prop, PayloadCartController cart)
	{
		if (r.Kind == BlacksiteObjectiveKind.Witness)
		{
			return false;
		}
		if (ProtectedEggPickup(r, prop, carrier))
		{
			return false;
		}
		bool retainedCargoDelivery = RetainedCargoDelivery(r);
		Vector3 deliveryPoint = CargoDeliveryPoint(r);
		// Release needs something to deliver into, meaning a cart, a grounded container or
		// retained cargo. The carrier must also be within CargoLoadReachDistance of the delivery
		// point.
		if (((cart == null && !Ship.ContainerOnGround) && !Ship.CargoRetained) || Vector3.Distance(carrier.transform.position, deliveryPoint) > CargoLoadReachDistance)
		{
			return false;
		}
		// Retained-container delivery also needs the ship landed and the carrier standing on its
		// deck.
		if (retainedCargoDelivery && (!Ship.IsGrounded || !Ship.OnDeck(carrier.transform.position)))
		{
			return false;
		}
		// The fallback drop is 0.65 units ahead of the carrier, snapped to a reachable point. It
		// is replaced below when a container slot is used.
		Vector3 point = BlacksiteDriveCarrier.ResolveReachableDropPoint(carrier.transform.position + carrier.transform.forward * 0.65f);
		// A slot is used for retained delivery, or for a primary objective (or container cargo
		// while returning) when there is no cart and the container is on the ground. A null slot
		// means the item is staged on the ground instead.
		Transform transform = (retainedCargoDelivery || ((IsPrimaryObjective(r.Kind) || (Returning && r.ContainerCargo)) && (cart == null && Ship.ContainerOnGround))) ? Ship.ContainerSlot(r.Slot) : null;
		bool containerCargo = transform != null;
		if (transform != null)
		{
			point = transform.position;
		}
		// The fifth argument picks the phase, so slot loads become Loaded and everything else
		// Staged. The sixth sets ContainerCargo true on the record. With a cart, the recorded
		// position is the cart's while the item drops at point.
		ReleaseCarriedRecord(index, carrier, point, (cart != null) ? cart.transform.position : point, containerCargo, true, retainedCargoDelivery ? "loaded into the retained container aboard" : (containerCargo ? "loaded into retrieval container" : "staged at guarded rendezvous"), retainedCargoDelivery ? ", into the retained container aboard the transport." : ".");
		// An item loaded into the container rides in its slot wherever the container goes.
		if (containerCargo && prop != null)
		{
			prop.parentObject = transform;
		}
		carrier.CancelExtractionToRecoverDrive();
		carrier.AnnounceCargo();
		return true;
	}

	/// <summary>
	/// Server-only: when a carrier crosses aboard, every non-payload record it is carrying is
	/// loaded at once. AnnounceCargo fires once, and only if at least one load happened.
	/// </summary>
	internal void LoadCarriedByBoardCrossingServer(BlacksiteSoldierAI carrier)
	{
		if (_mission == null || !_mission.IsServer || Ship == null || carrier == null)
		{
			return;
		}
		bool loadedAny = false;
		for (int i = 0; i < Records.Count; i++)
		{
			BlacksiteObjectiveSnapshot blacksiteObjectiveSnapshot = Records[i];
			if (blacksiteObjectiveSnapshot.Phase != BlacksiteObjectivePhase.Carried || blacksiteObjectiveSnapshot.CarrierId != carrier.NetworkObjectId || blacksiteObjectiveSnapshot.Kind == BlacksiteObjectiveKind.Payload)
			{
				continue;
			}
			if (blacksiteObjectiveSnapshot.Kind == BlacksiteObjectiveKind.Witness)
			{
				// The witness record is passed by ref and written back only when that load
				// succeeds.
				if (LoadWitnessRecordServer(ref blacksiteObjectiveSnapshot, carrier))
				{
					Records[i] = blacksiteObjectiveSnapshot;
				}
				continue;
			}
			if (Resolve(blacksiteObjectiveSnapshot.ObjectId) == null)
			{
				continue;
			}
			bool retainedCargoDelivery = RetainedCargoDelivery(blacksiteObjectiveSnapshot);
			// Retained cargo goes into its container slot; other cargo goes to the ship's anchor
			// for its slot and kind. With no anchor, the record stays Carried.
			Transform transform = (retainedCargoDelivery ? Ship.ContainerSlot(blacksiteObjectiveSnapshot.Slot) : Ship.CargoAnchor(blacksiteObjectiveSnapshot.Slot, blacksiteObjectiveSnapshot.Kind));
			if (!(transform == null))
			{
				ReleaseCarriedRecord(i, carrier, transform.position, transform.position, loading: true, retainedCargoDelivery, "loaded aboard with its carrier", ", boarded with its carrier.");
				loadedAny = true;
			}
		}
		if (loadedAny)
		{
			carrier.AnnounceCargo();
		}
	}

	/// <summary>
	/// Release rewrites the record with the Delivered cause and no rearm, setting Loaded or Staged.
	/// The fields below are then applied on top of that. The logged point can differ from the
	/// stored position, as with a cart.
	/// </summary>
	private void ReleaseCarriedRecord(int index, BlacksiteSoldierAI carrier, Vector3 point, Vector3 position, bool loading, bool containerCargo, string dropReason, string logSuffix)
	{
		Release(index, BlacksiteReleaseCause.Delivered, dropReason, null, rearm: false, point, loading ? BlacksiteObjectivePhase.Loaded : BlacksiteObjectivePhase.Staged);
		// The record is read again after Release, because writing back an older copy would undo
		// what Release stored.
		BlacksiteObjectiveSnapshot value = Records[index];
		value.ContainerCargo = containerCargo;
		value.Position = position;
		Records[index] = value;
		_mission.SquadDirector?.NoteSquadProgress();
		BlacksiteDiagnostics.Log("Cargo", $"{(loading ? "loaded" : "staged")} {value.Kind} object={value.ObjectId}, member={carrier.MemberIndex}, position={point}" + logSuffix);
	}

	/// <summary>
	/// Returns the index of the record this soldier should act on, or -1, with lever set when its
	/// job is the magnet lever. The soldier's own records count only while Returning, and the first
	/// match returns at once. Otherwise the first owed payload held by another soldier makes this
	/// soldier the lever puller, if it is the planner's choice.
	/// </summary>
	internal int CargoRole(BlacksiteSoldierAI soldier, out bool lever)
	{
		lever = false;
		int payloadIndex = -1;
		for (int i = 0; i < Records.Count; i++)
		{
			BlacksiteObjectiveSnapshot blacksiteObjectiveSnapshot = Records[i];
			if (blacksiteObjectiveSnapshot.Kind == BlacksiteObjectiveKind.Witness)
			{
				continue;
			}
			if (blacksiteObjectiveSnapshot.CarrierId == soldier.NetworkObjectId)
			{
				if (!Returning)
				{
					continue;
				}
				switch (blacksiteObjectiveSnapshot.Phase)
				{
				case BlacksiteObjectivePhase.Reserved:
					// A reserved record that is no longer owed is skipped and the scan goes on.
					if (!CargoOwed(blacksiteObjectiveSnapshot))
					{
						break;
					}
					return i;
				case BlacksiteObjectivePhase.Carried:
					// A carried item stays this soldier's job if it is container cargo, a payload,
					// or no withdrawal is underway. During a withdrawal, a loose item no longer
					// holds it.
					if (blacksiteObjectiveSnapshot.ContainerCargo || blacksiteObjectiveSnapshot.Kind == BlacksiteObjectiveKind.Payload || (!_withdrawalCommitted && !soldier.IsRaidWithdrawing))
					{
						return i;
					}
					break;
				}
			}
			else if (payloadIndex < 0 && blacksiteObjectiveSnapshot.Kind == BlacksiteObjectiveKind.Payload && CargoOwed(blacksiteObjectiveSnapshot))
			{
				payloadIndex = i;
			}
		}
		BlacksiteShipController ship = Ship;
		// The lever job needs the ship landed and not hovering, with a magnet point present.
		if (payloadIndex >= 0 && ship != null && ship.IsGrounded && !ship.IsHovering && !(ship.MagnetPoint == null) && Planner.LeverPuller() == soldier)
		{
			lever = true;
			return payloadIndex;
		}
		return -1;
	}

	/// <summary>
	/// Turns CargoRole's pick into an order: a lever approach, a pickup, or a delivery with the
	/// item. Returns false when there is no role, or when a cart has no usable leg.
	/// </summary>
	internal bool TryCargoOrder(BlacksiteSoldierAI soldier, out BlacksiteMemberOrder order)
	{
		bool lever;
		int index = CargoRole(soldier, out lever);
		order = default(BlacksiteMemberOrder);
		if (index < 0)
		{
			return false;
		}
		BlacksiteObjectiveSnapshot blacksiteObjectiveSnapshot = Records[index];
		if (lever)
		{
			Pose leverPose = Ship.MagnetLeverPose;
			// The soldier stands one unit along the lever's forward axis and faces the lever.
			Vector3 leverApproach = leverPose.position + leverPose.forward;
			Ship.EnsureAccessServer();
			order = BlacksiteSquadPlanner.MakeOrder(BlacksiteSquadOrderKind.RecoverDrive, leverPose.position, leverApproach, new BlacksiteApproachProfile(CargoLoadStopDistance, CargoLoadReachDistance, leverApproach, requiresFacing: true, operatorLane: true));
			return true;
		}
		if (blacksiteObjectiveSnapshot.Phase == BlacksiteObjectivePhase.Reserved)
		{
			order = PickupOrder(blacksiteObjectiveSnapshot, soldier);
			return true;
		}
		PayloadCartController payloadCartController = ((blacksiteObjectiveSnapshot.Kind != BlacksiteObjectiveKind.Payload) ? null : Resolve(blacksiteObjectiveSnapshot.ObjectId)?.GetComponent<PayloadCartController>());
		PayloadCartLeg cartLeg;
		if (!(payloadCartController == null))
		{
			cartLeg = CartLeg(blacksiteObjectiveSnapshot, payloadCartController);
			if (!cartLeg.Exists)
			{
				return false;
			}
		}
		else
		{
			cartLeg = default(PayloadCartLeg);
		}
		Vector3 goal = ((payloadCartController != null) ? cartLeg.OrderGoal : CargoDeliveryPoint(blacksiteObjectiveSnapshot));
		// Container cargo goes out as RecoverDrive and the rest as Extract. A cart leg that
		// crosses gets the default approach profile in place of the stop and reach limits.
		order = BlacksiteSquadPlanner.MakeOrder(blacksiteObjectiveSnapshot.ContainerCargo ? BlacksiteSquadOrderKind.RecoverDrive : BlacksiteSquadOrderKind.Extract, goal, blacksiteObjectiveSnapshot.Position, cartLeg.Crosses ? default(BlacksiteApproachProfile) : new BlacksiteApproachProfile(CargoLoadStopDistance, CargoLoadReachDistance, goal, requiresFacing: false, operatorLane: true));
		return true;
	}

	/// <summary>
	/// Loose items are approached via PickupApproach, must be faced, and are anchored at the record
	/// position. Carts use the handle approach, and get a handle profile only when
	/// TryHandleApproach returns Pose; otherwise the profile stays default.
	/// </summary>
	private BlacksiteMemberOrder PickupOrder(BlacksiteObjectiveSnapshot r, BlacksiteSoldierAI soldier)
	{
		PayloadCartController cart = (r.Kind == BlacksiteObjectiveKind.Payload) ? Resolve(r.ObjectId)?.GetComponent<PayloadCartController>() : null;
		Vector3 approachPoint;
		BlacksiteApproachProfile profile = default(BlacksiteApproachProfile);
		if (cart == null)
		{
			approachPoint = PickupApproach(r, soldier);
			profile = new BlacksiteApproachProfile(PickupStopDistance, PickupReachDistance, r.Position, requiresFacing: true, operatorLane: true);
		}
		else if (TryHandleApproach(r, cart, soldier, out approachPoint) == HandleApproach.Pose)
		{
			profile = HandleProfile(cart.transform.position, IsHandleApproachRelocated(cart, approachPoint));
		}
		return BlacksiteSquadPlanner.MakeOrder(BlacksiteSquadOrderKind.RecoverDrive, approachPoint, r.Position, profile);
	}

	/// <summary>
	/// Does nothing while the ship hovers. Each staged record that is still owed, not held by crew
	/// and not a protected egg either goes to cart handling or gets the nearest free soldier
	/// reserved to carry it to the container. Non-primary objectives are considered only while
	/// Returning.
	/// </summary>
	private void TickRendezvousLoading()
	{
		if (Ship.IsHovering)
		{
			return;
		}
		for (int i = 0; i < Records.Count; i++)
		{
			BlacksiteObjectiveSnapshot r = Records[i];
			if (r.Phase != BlacksiteObjectivePhase.Staged || (!Returning && !IsPrimaryObjective(r.Kind)))
			{
				continue;
			}
			NetworkObject networkObject = Resolve(r.ObjectId);
			if (!CargoOwed(r, networkObject) || CrewHoldsObjective(r) || BlacksiteHazardAwareness.IsProtectedEgg(networkObject))
			{
				continue;
			}
			PayloadCartController component = networkObject.GetComponent<PayloadCartController>();
			if (component != null)
			{
				TickStagedCart(i, r, component);
				continue;
			}
			// Loose items wait until the container is on the ground or cargo is retained.
			if (!Ship.ContainerOnGround && !Ship.CargoRetained)
			{
				continue;
			}
			bool retainedCargoDelivery = RetainedCargoDelivery(r);
			// While cargo is retained, only records bound for the retained container get a loader.
			if (retainedCargoDelivery || !Ship.CargoRetained)
			{
				// A loader must be outside, not aboard, not stunned, not called in as guard, not
				// answering a player and not in objective combat. It must also carry no other
				// record; the nearest to the item wins.
				BlacksiteSoldierAI blacksiteSoldierAI = (from s in _members.Where((BlacksiteSoldierAI s) => CouldEverLoad(s) && s.isOutside && !s.IsAboardShip && !s.ReplicatedStunned && !GuardCalledIn(s.NetworkObjectId) && !HasPlayerResponse(s) && !s.IsObjectiveCombatActive && !Snapshots.Any((BlacksiteObjectiveSnapshot other) => other.CarrierId == s.NetworkObjectId))
					orderby Vector3.Distance(s.transform.position, r.Position)
					select s).FirstOrDefault();
				if (blacksiteSoldierAI != null)
				{
					r.CarrierId = blacksiteSoldierAI.NetworkObjectId;
					r.Phase = BlacksiteObjectivePhase.Reserved;
					r.ContainerCargo = true;
					Records[i] = r;
					BeginAttempt(r, blacksiteSoldierAI.NetworkObjectId);
					// The pickup timer is cleared so the new reservation starts without an old
					// pickup deadline.
					_pickupAt.Remove(r.ObjectId);
					BlacksiteDiagnostics.Log("Cargo", $"container loader member={blacksiteSoldierAI.MemberIndex}, original={r.ObjectId}, attempt={_jobs[r.ObjectId].Generation}" + (retainedCargoDelivery ? ", walking the original aboard to the retained container." : "."));
				}
			}
		}
	}

	/// <summary>
	/// Checks run in order: already on the magnet loads it, a dock refusal abandons it, out of lift
	/// reach waits. Then the lever is pulled if off; if on, progress toward the dock is watched.
	/// </summary>
	private void TickStagedCart(int index, BlacksiteObjectiveSnapshot r, PayloadCartController cart)
	{
		BlacksiteShipController ship = Ship;
		if (cart.IsOnBlacksiteMagnet(ship.NetworkObjectId))
		{
			LoadCartRecord(index, cart, "onto the ship magnet");
			return;
		}
		if (ship.DockApproachRefusal != null)
		{
			AbandonCargo(index, BlacksiteObjectiveCloseCause.NoCartRoute, "dock approach unproved at the station: " + ship.DockApproachRefusal);
			return;
		}
		if (!WithinLiftReach(r, cart.NetworkObject, out var horizontal))
		{
			return;
		}
		if (!ship.LeverOn)
		{
			// A lever puller is only sought while the ship is landed, and it must stand within
			// CargoLoadReachDistance of the lever.
			BlacksiteSoldierAI blacksiteSoldierAI = ((!ship.IsGrounded) ? null : Planner.LeverPuller());
			if (!(blacksiteSoldierAI == null) && !(Vector3.Distance(blacksiteSoldierAI.transform.position, ship.MagnetLeverPose.position) > CargoLoadReachDistance))
			{
				ship.PullMagnetLeverServer();
				if (ship.LeverOn)
				{
					BlacksiteDiagnostics.Log("Cargo", $"magnet lever pulled by member={blacksiteSoldierAI.MemberIndex} for object={r.ObjectId}.");
				}
			}
		}
		else if (ObserveNow(r.ObjectId))
		{
			if (!_jobs.TryGetValue(r.ObjectId, out var value))
			{
				// A job is created on first observation so progress can be tracked for this
				// object.
				_jobs.Add(r.ObjectId, value = new BlacksiteRaidJob());
			}
			// Vertical offset is dropped, so a dock 3 units up and 4 across counts as 4.
			Vector3 toDock = Vector3.ProjectOnPlane(ship.DockPose.position - cart.MagnetPoint.position, Vector3.up);
			value.Tick(Time.time, BlacksiteJobPhase.Load, toDock.magnitude, 0.05f);
			// Sixteen observes with no gain larger than 0.05 give up on the magnet route.
			if (value.ObservesWithoutProgress >= 16f)
			{
				AbandonCargo(index, BlacksiteObjectiveCloseCause.NoCartRoute, $"magnet pull made no progress in {value.ObservesWithoutProgress} observes");
			}
		}
	}

	/// <summary>
	/// Stores the cart's pose relative to the ship. DeltaAngle keeps the yaw within -180 to 180, so
	/// ship yaw 350 and cart yaw 10 give 20. CarrierId ulong.MaxValue marks no carrier. The first
	/// non-null member announces the cargo.
	/// </summary>
	private void LoadCartRecord(int index, PayloadCartController cart, string how)
	{
		BlacksiteObjectiveSnapshot value = Records[index];
		value.Phase = BlacksiteObjectivePhase.Loaded;
		value.ContainerCargo = false;
		value.CarrierId = ulong.MaxValue;
		value.CargoLocalPosition = Ship.transform.InverseTransformPoint(cart.transform.position);
		value.CargoLocalYaw = Mathf.DeltaAngle(Ship.transform.eulerAngles.y, cart.transform.eulerAngles.y);
		Records[index] = value;
		BlacksiteDiagnostics.Log("Cargo", $"loaded {value.Kind} object={value.ObjectId} {how}, local={value.CargoLocalPosition}, yaw={value.CargoLocalYaw:0.0}.");
		(from s in _members
			where s != null
			select s).FirstOrDefault()?.AnnounceCargo();
	}

	/// <summary>
	/// Linear scan for the first record with this object id; -1 when none matches.
	/// </summary>
	private int RecordIndex(ulong objectId)
	{
		for (int i = 0; i < Records.Count; i++)
		{
			if (Records[i].ObjectId == objectId)
			{
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// Picks the staged, owed item nearest to foot that crew does not hold and that is not a
	/// protected egg. Carts already attached to an NPC are skipped. The ulong.MaxValue sentinel
	/// surviving the scan means nothing was found.
	/// </summary>
	internal bool TryNextCableLift(Vector3 foot, out ulong objectId)
	{
		objectId = ulong.MaxValue;
		float nearestDistance = float.PositiveInfinity;
		for (int i = 0; i < Records.Count; i++)
		{
			BlacksiteObjectiveSnapshot r = Records[i];
			if (r.Phase != BlacksiteObjectivePhase.Staged)
			{
				continue;
			}
			NetworkObject networkObject = Resolve(r.ObjectId);
			if (CargoOwed(r, networkObject) && !CrewHoldsObjective(r) && !BlacksiteHazardAwareness.IsProtectedEgg(networkObject))
			{
				PayloadCartController component = networkObject.GetComponent<PayloadCartController>();
				if (!(component != null) || !component.IsNpcAttached)
				{
					float distance = Vector3.Distance(networkObject.transform.position, foot);
					if (distance < nearestDistance)
					{
						nearestDistance = distance;
						objectId = r.ObjectId;
					}
				}
			}
		}
		return objectId != ulong.MaxValue;
	}

	/// <summary>
	/// Carts stay Staged while hanging on the cable, and fail if the cart refuses the hold. Loose
	/// grabbables become Loaded immediately. On failure, slot and kind keep their defaults of 0 and
	/// ShadowDrive.
	/// </summary>
	internal bool BeginCableLiftServer(ulong objectId, out int slot, out BlacksiteObjectiveKind kind)
	{
		slot = 0;
		kind = BlacksiteObjectiveKind.ShadowDrive;
		int index = RecordIndex(objectId);
		if (index < 0)
		{
			return false;
		}
		BlacksiteObjectiveSnapshot value = Records[index];
		if (value.Phase != BlacksiteObjectivePhase.Staged)
		{
			return false;
		}
		NetworkObject networkObject = Resolve(objectId);
		if (networkObject == null)
		{
			return false;
		}
		slot = value.Slot;
		kind = value.Kind;
		PayloadCartController component = networkObject.GetComponent<PayloadCartController>();
		if (component != null)
		{
			if (!component.HoldOnBlacksiteCableServer(Ship))
			{
				return false;
			}
		}
		else
		{
			if (networkObject.GetComponent<GrabbableObject>() == null)
			{
				return false;
			}
			value.Phase = BlacksiteObjectivePhase.Loaded;
			value.ContainerCargo = false;
			value.CarrierId = ulong.MaxValue;
			Records[index] = value;
		}
		BlacksiteDiagnostics.Log("Cargo", $"hooked {value.Kind} object={objectId} on the ship's cable at {networkObject.transform.position}.");
		return true;
	}

	/// <summary>
	/// Mirrors the phases set when hooking. A loose item stays valid while Loaded and not held by a
	/// player; a cart stays valid while on the cable and still Staged.
	/// </summary>
	internal bool CableLiftValid(ulong objectId)
	{
		int index = RecordIndex(objectId);
		if (index < 0)
		{
			return false;
		}
		NetworkObject networkObject = Resolve(objectId);
		if (networkObject == null)
		{
			return false;
		}
		PayloadCartController component = networkObject.GetComponent<PayloadCartController>();
		if (!(component != null))
		{
			if (Records[index].Phase == BlacksiteObjectivePhase.Loaded)
			{
				return !PlayerHeld(networkObject.GetComponent<GrabbableObject>());
			}
			return false;
		}
		if (component.IsOnBlacksiteCable)
		{
			return Records[index].Phase == BlacksiteObjectivePhase.Staged;
		}
		return false;
	}

	internal void CompleteCableLiftServer(ulong objectId)
	{
		int index = RecordIndex(objectId);
		if (index < 0)
		{
			return;
		}
		PayloadCartController component = Resolve(objectId)?.GetComponent<PayloadCartController>();
		if (component != null)
		{
			// If seating on the deck fails, the cart record remains Staged.
			if (component.SeatOnBlacksiteDeckServer(Ship))
			{
				LoadCartRecord(index, component, "up the ship's cable onto the deck");
			}
		}
		else
		{
			// Loose items were already marked Loaded when hooked, so only the log remains.
			BlacksiteDiagnostics.Log("Cargo", $"loaded {Records[index].Kind} object={objectId} up the ship's cable into its rack slot.");
		}
	}

	/// <summary>
	/// A member counts as a possible loader while alive, not yet boarded, and not stranded by its
	/// navigator.
	/// </summary>
	private static bool CouldEverLoad(BlacksiteSoldierAI s)
	{
		if (s != null && !s.isEnemyDead && !s.HasBoardedShip)
		{
			return !s.Navigator.IsStranded;
		}
		return false;
	}

	/// <summary>
	/// Nothing is written off while any non-guard member could still load. If only guards could,
	/// owed Available records are abandoned. If nobody could, owed staged non-payload records are
	/// also abandoned while the ship is not hovering.
	/// </summary>
	private void WriteOffUnhauledCargo()
	{
		bool anyCanLoad = false;
		bool nonGuardCanLoad = false;
		foreach (BlacksiteSoldierAI member in _members)
		{
			if (CouldEverLoad(member))
			{
				anyCanLoad = true;
				if (!member.IsShipGuard)
				{
					nonGuardCanLoad = true;
					break;
				}
			}
		}
		if (nonGuardCanLoad)
		{
			return;
		}
		for (int i = 0; i < Records.Count; i++)
		{
			BlacksiteObjectiveSnapshot r = Records[i];
			if ((r.Phase == BlacksiteObjectivePhase.Available || (!anyCanLoad && r.Phase == BlacksiteObjectivePhase.Staged && r.Kind != BlacksiteObjectiveKind.Payload && !Ship.IsHovering)) && CargoOwed(r))
			{
				AbandonCargo(i, BlacksiteObjectiveCloseCause.Abandoned, anyCanLoad ? "no living member can be reserved to haul it" : "no living member can load it");
			}
		}
	}

	/// <summary>
	/// Records the object's last position when it still resolves, then closes the attempt as Failed
	/// before the record turns Unavailable. It also clears the carrier and container flag and drops
	/// the retry and pickup timers. Kinds that rearm are also reported as lost objectives.
	/// </summary>
	private void AbandonCargo(int index, BlacksiteObjectiveCloseCause cause, string reason)
	{
		BlacksiteObjectiveSnapshot r = Records[index];
		NetworkObject networkObject = Resolve(r.ObjectId);
		if (networkObject != null)
		{
			r.Position = networkObject.transform.position;
		}
		CloseAttempt(r, BlacksiteAttemptOutcome.Failed, cause);
		r.Phase = BlacksiteObjectivePhase.Unavailable;
		r.CarrierId = ulong.MaxValue;
		r.ContainerCargo = false;
		Records[index] = r;
		_retryAt.Remove(r.ObjectId);
		_pickupAt.Remove(r.ObjectId);
		ReconcileDriveCarriers();
		if (ReArms(r.Kind))
		{
			NoteObjectiveLost(r, cause);
		}
		BlacksiteDiagnostics.Log("Cargo", $"cargo abandoned: {r.Kind} object={r.ObjectId}, cause={cause}, reason={reason}; " + $"attempt closed Failed, record terminal at {r.Position}.");
	}
}
