using System;
using System.Text;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Contracts.ShadowRaid;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
	/// <summary>
	/// Resolution of a designer point to a standing point for signal and
	/// retrieve objectives. The objective carries a lock or carrier POINT
	/// (BreachContainerController.LockAnchor,
	/// ShadowRaidCargoCrate.InteractionPosition), never a standing point,
	/// so each kind resolves its own geometry.
	///
	/// A closed container stands within reach of its lock in an OUTWARD
	/// ring clear of its own body. A carrier is an item to pick up, so it
	/// stands on the floor in a ring facing the operator's last local route
	/// corner, with a clear line from the operator's eyes to the item.
	/// </summary>
	internal static class BlacksiteObjectiveApproach
	{
		internal const int Headings = 12;
		internal const int Rings = 3;
		internal const float ObjectRingMin = 0.8f;
		internal const float ObjectRingStep = 0.40f;
		internal const float LockRingMin = 0.8f;
		internal const float LockRingMax = 1.1f;
		internal const float LockRingStep = 0.15f;
		internal const float SampleRadius = 0.5f;
		internal const float FloorTolerance = 0.8f;
		internal const float BarrierClearance = 0.32f;
		/// <summary>
		/// The eye height above the stand, the lift above the item's position
		/// the sight line aims at, and the longest line that still counts as
		/// within reach.
		/// </summary>
		internal const float PickupEyeHeight = 1.2f;
		internal const float PickupTargetLift = 0.15f;
		internal const float PickupLineReach = 2.2f;
		/// <summary>
		/// These buffers and RingTrace are shared static state. Calls into this class must
		/// therefore not overlap.
		/// </summary>
		private static readonly RaycastHit[] PickupLineHits = new RaycastHit[32];
		// The path and corner buffer the last-corner walk reads from.
		private static readonly NavMeshPath BearingPath = new NavMeshPath();
		private static readonly Vector3[] BearingCorners = new Vector3[32];
		private static readonly NavMeshPath StandPath = new NavMeshPath();

		/// <summary>
		/// The reason a resolved stand cannot screen its item from the
		/// operator's hands: a solid collider between the operator's eyes
		/// and the item, or null when the line is clear. The item's own
		/// colliders, the carrier and the opened cache body are ignored.
		/// </summary>
		internal static string PickupLineRefusal(Vector3 bodyPosition, Transform target, Transform carrier, Transform openedCache, int mask)
		{
			var eye = bodyPosition + Vector3.up * PickupEyeHeight;
			var chest = target.position + Vector3.up * PickupTargetLift;
			var reach = Vector3.Distance(eye, chest);
			// For example, an eye 1.2 m up against an item 0.15 m up on the same floor, 1.5 m
			// away, gives a line of about 1.83 m. That is within 2.2 m.
			if (reach > PickupLineReach)
			{
				return "item beyond reach";
			}

			var hits = PickupLineHits;
			var count = Physics.RaycastNonAlloc(eye, (chest - eye).normalized, hits, reach, mask, QueryTriggerInteraction.Ignore);
			// A full buffer may mean more hits were dropped, so the cast is repeated with the
			// allocating call. Otherwise a blocker past the 32nd hit could be missed. The hits are
			// not in distance order, so any hit that is not ignored refuses the line.
			if (count == hits.Length)
			{
				hits = Physics.RaycastAll(eye, (chest - eye).normalized, reach, mask, QueryTriggerInteraction.Ignore);
				count = hits.Length;
			}

			for (var i = 0; i < count; i++)
			{
				var hit = hits[i];
				if (hit.transform.IsChildOf(target))
				{
					continue;
				}
				if (carrier != null && hit.transform.IsChildOf(carrier))
				{
					continue;
				}
				if (openedCache != null && hit.transform.IsChildOf(openedCache))
				{
					continue;
				}
				return $"blocked by {hit.collider.name} layer={hit.collider.gameObject.layer}";
			}
			return null;
		}

		/// <summary>
		/// Resolves the closed container or unopened cargo crate the mission
		/// designates, with its lock point and solid bounds; false when the
		/// objective is not a signal objective or nothing closed is found.
		/// </summary>
		internal static bool TryResolveBarrier(BlacksiteRetrievalMissionController mission, BlacksiteObjectiveKind kind, out Vector3 lockAnchor, out Bounds? bounds)
		{
			lockAnchor = Vector3.zero;
			bounds = null;
			if (mission == null || kind != BlacksiteObjectiveKind.ShadowDrive)
			{
				return false;
			}

			var container = BreachContainerController.FindByNetworkId(mission.ExpectedTargetNetworkId);
			if (container != null && !container.IsOpen)
			{
				lockAnchor = container.LockAnchor != null ? container.LockAnchor.position : container.transform.position;
				bounds = SolidBounds(container.transform);
				return true;
			}

			var secondary = BlacksiteObjectiveManifestController.Resolve(mission.SecondaryTargetNetworkId);
			var cargo = secondary?.GetComponent<ShadowRaidCargoCrate>();
			if (cargo != null && !cargo.Opened)
			{
				lockAnchor = cargo.InteractionPosition;
				bounds = SolidBounds(cargo.transform);
				return true;
			}
			return false;
		}

		/// <summary>
		/// The combined world bounds of every enabled, non-trigger collider
		/// under this body, or null when there is none.
		/// </summary>
		internal static Bounds? SolidBounds(Transform root)
		{
			if (root == null)
			{
				return null;
			}

			var colliders = root.GetComponentsInChildren<Collider>(true);
			var any = false;
			var bounds = new Bounds();
			foreach (var collider in colliders)
			{
				if (collider == null || collider.isTrigger || !collider.enabled)
				{
					continue;
				}

				if (!any)
				{
					bounds = collider.bounds;
					any = true;
				}
				else
				{
					bounds.Encapsulate(collider.bounds);
				}
			}

			// Without the any flag, the default zero-size Bounds at the world origin would be
			// folded into the result.
			return any ? bounds : (Bounds?)null;
		}

		/// <summary>
		/// Whether the point lies below the top of the container's own body
		/// and within the clearance a moving body needs around it.
		/// </summary>
		internal static bool InsideBarrier(Bounds? barrier, Vector3 point)
		{
			if (barrier == null)
			{
				return false;
			}

			var b = barrier.Value;
			// Only points below the body's top count as inside, so a stand above the container is
			// not refused by this check. The footprint is widened by BarrierClearance on each
			// side: a 1 m wide body blocks 1.64 m.
			return point.y < b.max.y
				&& point.x > b.min.x - BarrierClearance && point.x < b.max.x + BarrierClearance
				&& point.z > b.min.z - BarrierClearance && point.z < b.max.z + BarrierClearance;
		}

		internal static bool TryResolve(Vector3 objectPosition, Vector3 supportFloor, bool barrierClosed, Vector3 lockAnchor, Bounds? barrierBounds, Vector3 operatorPosition, Transform operatorTransform, Vector3 routeOrigin, int mask, int attempt, ulong objectId, Transform pickupTarget, Transform openedCache, BlacksiteObjectiveAttempts failedStands, out Vector3 point, out string refusal)
		{
			if (barrierClosed)
			{
				var ground = GroundOf(lockAnchor, supportFloor, objectPosition);
				// With bounds, the outward direction runs from the container's
				// centre through its lock; without them, from the lock toward the
				// operator's last route corner.
				var corner = barrierBounds != null ? operatorPosition : LastRouteCorner(operatorPosition, ground);
				// When bounds exist, corner is only the fallback direction that Normalize uses if
				// the lock sits on the body's centre line.
				var bodyCentre = barrierBounds != null
					? Vector3.ProjectOnPlane(lockAnchor - barrierBounds.Value.center, Vector3.up)
					: Vector3.ProjectOnPlane(corner - lockAnchor, Vector3.up);
				return TryRing(ground, Normalize(bodyCentre, corner, lockAnchor), LockRingMin, LockRingStep, barrierBounds, operatorPosition, operatorTransform, routeOrigin, mask, attempt, objectId, null, null, 0f, failedStands, $"no standing point outside the closed container within {LockRingMax.ToString("0.00")} m of its lock", out point, out refusal);
			}

			var anchor = LastRouteCorner(operatorPosition, supportFloor);
			var outward = Vector3.ProjectOnPlane(anchor - objectPosition, Vector3.up);
			var agent = pickupTarget != null && operatorTransform != null ? operatorTransform.GetComponent<NavMeshAgent>() : null;
			// The agent's baseOffset raises the eye from the navmesh sample to the body. This
			// keeps the sight line matched to where the operator actually stands.
			return TryRing(supportFloor, Normalize(outward, anchor, objectPosition), ObjectRingMin, ObjectRingStep, null, operatorPosition, operatorTransform, routeOrigin, mask, attempt, objectId, pickupTarget, openedCache, agent != null ? agent.baseOffset : 0f, failedStands, "no local standing point on target support floor", out point, out refusal);
		}

		/// <summary>
		/// The operator's last local route corner before the target, so the
		/// standing point extends the path already walked; the operator's own
		/// position when no such corner is found.
		/// </summary>
		private static Vector3 LastRouteCorner(Vector3 operatorPosition, Vector3 target)
		{
			if (NavMesh.SamplePosition(operatorPosition, out var origin, SampleRadius, NavMesh.AllAreas)
				&& NavMesh.SamplePosition(target, out var tangible, SampleRadius, NavMesh.AllAreas)
				&& BlacksiteReachability.Walk(BlacksiteTraveller.Soldier(false, -1), origin.position, tangible.position, BearingPath).Reach != BlacksiteRouteReach.Unsupported)
			{
				var count = BearingPath.GetCornersNonAlloc(BearingCorners);
				// A count equal to the buffer size may mean the path was cut short, so the corners
				// are not trusted. The loop starts at count - 2 to skip the final corner, which is
				// the target itself. It returns the latest corner more than 0.8 m away
				// horizontally, since 0.8² = 0.64 is the squared threshold.
				if (count >= 2 && count < BearingCorners.Length)
				{
					for (var i = count - 2; i >= 0; i--)
					{
						var corner = BearingCorners[i];
						if (Vector3.ProjectOnPlane(corner - tangible.position, Vector3.up).sqrMagnitude > 0.8f * 0.8f)
						{
							return corner;
						}
					}
				}
			}
			return operatorPosition;
		}

		internal static bool TryStand(Vector3 target, BlacksiteSoldierAI operatorMember, out Vector3 point, out NavMeshPathStatus? status, out string refusal)
		{
			point = target;
			status = null;
			refusal = null;
			if (!NavMesh.SamplePosition(target, out var hit, 3.0f, NavMesh.AllAreas))
			{
				refusal = $"no navmesh sample within {3.0f.ToString("0.00")} m of the target";
				return false;
			}
			// A sample more than 0.8 m above or below the target is on a different storey, even
			// when it lies within the 3 m search.
			if (Mathf.Abs(hit.position.y - target.y) > FloorTolerance)
			{
				refusal = "the nearest navmesh sample is on another storey";
				return false;
			}

			var verdict = BlacksiteReachability.Route(BlacksiteTraveller.Soldier(operatorMember), operatorMember.transform.position, hit.position, StandPath, default);
			// Only PartialFrontier maps to a partial path. Any other unreachable verdict is
			// reported as invalid.
			status = verdict.Reachable ? NavMeshPathStatus.PathComplete : verdict.Reach == BlacksiteRouteReach.PartialFrontier ? NavMeshPathStatus.PathPartial : NavMeshPathStatus.PathInvalid;
			refusal = BlacksiteObjectivePolicy.StandRefusal(verdict.Reach);
			if (refusal != null)
			{
				refusal += " from the operator";
				return false;
			}

			point = hit.position;
			return true;
		}

		private static Vector3 Normalize(Vector3 direction, Vector3 operatorPosition, Vector3 anchor)
		{
			// A squared length of 0.1 is about 0.32 m. Shorter vectors give an unstable direction,
			// so the operator bearing is used next, and world forward after that.
			if (direction.sqrMagnitude >= 0.1f)
			{
				return direction.normalized;
			}

			direction = Vector3.ProjectOnPlane(operatorPosition - anchor, Vector3.up);
			return direction.sqrMagnitude >= 0.1f ? direction.normalized : Vector3.forward;
		}

		/// <summary>
		/// The ground the stand is sampled against: the anchor's horizontal
		/// position at the support floor's height when that floor lies within
		/// six metres of the object, otherwise at the object's own height.
		/// </summary>
		private static Vector3 GroundOf(Vector3 anchor, Vector3 supportFloor, Vector3 objectPosition)
		{
			// A support floor more than 6 m from the object is treated as unrelated, and the
			// object's own height is used instead.
			var y = Mathf.Abs(supportFloor.y - objectPosition.y) <= 6f ? supportFloor.y : objectPosition.y;
			return new Vector3(anchor.x, y, anchor.z);
		}

		/// <param name="outward">
		/// The direction of the first heading from <paramref name="centre"/>.
		/// </param>
		/// <param name="barrierBounds">
		/// The closed object's own body. A stand sampled inside it is refused.
		/// </param>
		private static bool TryRing(Vector3 centre, Vector3 outward, float minRadius, float step, System.Nullable<UnityEngine.Bounds> barrierBounds, UnityEngine.Vector3 operatorPosition, UnityEngine.Transform operatorTransform, UnityEngine.Vector3 routeOrigin, int mask, int attempt, ulong objectId, UnityEngine.Transform pickupTarget, UnityEngine.Transform openedCache, float bodyLift, BlacksiteObjectiveAttempts failedStands, string exhausted, out UnityEngine.Vector3 point, out string refusal)
		{
			point = centre;
			refusal = null;
			// The placement trace, headings in order, accumulated only when
			// diagnostics are on so a release run pays nothing for it.
			var ringTrace = BlacksiteDiagnostics.Enabled ? RingTrace.Clear() : null;
			var lastFailure = false;
			var fallback = centre;
			for (var ring = 0; ring < Rings; ring++)
			{
				// Lock rings have radii 0.80, 0.95 and 1.10 m. The last one equals LockRingMax,
				// which the refusal text quotes. Object rings have radii 0.8, 1.2 and 1.6 m.
				var radius = minRadius + ring * step;
				if (ringTrace != null)
				{
					// The trace reads as ", r0.80=" followed by one "angle:why(detail)" entry per
					// heading. Rings after the first are separated by "; ".
					ringTrace.Append(ring == 0 ? ", r" : "; r").Append(radius.ToString("0.00")).Append('=');
				}
				for (var heading = 0; heading < Headings; heading++)
				{
					// Each retry turns the starting heading by three steps of 30°, which is 90°.
					// For example, attempt 1 starts at 90° and attempt 2 starts at 180°. This
					// keeps a retry from walking the same spots in the same order.
					var angle = (heading + attempt * 3) * (360f / Headings);
					var candidate = centre + Quaternion.Euler(0f, angle, 0f) * outward * radius;
					string why;
					string @detail = null;
					var agedOut = false;
					if (!NavMesh.SamplePosition(candidate, out var sample, SampleRadius, NavMesh.AllAreas))
					{
						why = "navmesh";
					}
					else if (Mathf.Abs(sample.position.y - centre.y) > FloorTolerance)
					{
						why = "storey";
						detail = (sample.position.y - centre.y).ToString("+0.00;-0.00");
					}
					else if (InsideBarrier(barrierBounds, sample.position))
					{
						why = "barrier";
					}
					else if (!BlacksitePhysicalStep.CanOccupy(operatorTransform, sample.position, mask, out var blockedBy))
					{
						why = "occupy";
						@detail = blockedBy != null ? blockedBy.name : "saturated";
					}
					else if ((@agedOut = failedStands != null && failedStands.IsFailedStand(sample.position.x, sample.position.y, sample.position.z, 0.5f)) && lastFailure)
					{
						why = "failed";
					}
					else if (pickupTarget != null && (@detail = PickupLineRefusal(sample.position + Vector3.up * bodyLift, pickupTarget, operatorTransform, openedCache, mask)) != null)
					{
						why = "sight";
					}
					else
					{
						// Routability is judged from routeOrigin, not from the operator's current
						// position, with a traveller mask that clears bit 25.
						var route = BlacksiteReachability.Route(BlacksiteTraveller.Soldier(false, ~(1 << 25)), routeOrigin, sample.position, null, default);
						if (BlacksiteObjectivePolicy.StandRefusal(route.Reach) == null)
						{
							if (!@agedOut)
							{
								point = sample.position;
								return true;
							}

							// A previously failed stand is kept only as a fallback.
							lastFailure = true;
							fallback = sample.position;
							why = "fallback";
						}
						else
						{
							why = "unrouted";
							// The path reason is only read when the trace is being built.
							@detail = ringTrace != null ? route.PathReason : null;
						}
					}
					// A failed stand is relabelled in the trace as "failed", with the check that
					// ended it kept as the detail. The rejection reason stays visible instead of
					// being hidden behind the failed mark.
					if (@agedOut && why != "failed")
					{
						@detail = why;
						why = "failed";
					}
					if (ringTrace != null)
					{
						if (heading > 0)
						{
							ringTrace.Append(' ');
						}
						ringTrace.Append(angle % 360f).Append(':').Append(why);
						if (@detail != null)
						{
							ringTrace.Append('(').Append(@detail).Append(')');
						}
					}
				}
			}

			// Reaching this point with a fallback means no stand outside failedStands passed every
			// check. The fallback is returned as a success.
			if (lastFailure)
			{
				if (ringTrace != null)
				{
					BlacksiteDiagnostics.Log("Objective", $"event=failedStandFallback, object={objectId}, point={BlacksiteDiagnosticFormat.V(fallback)}, centre={BlacksiteDiagnosticFormat.V(centre)}, operator={BlacksiteDiagnosticFormat.V(operatorPosition)}, attempt={attempt}, result=published{ringTrace}");
				}
				point = fallback;
				return true;
			}

			if (ringTrace != null)
			{
				BlacksiteDiagnostics.Log("Objective", $"event=ringExhausted, centre={BlacksiteDiagnosticFormat.V(centre)}, outward={BlacksiteDiagnosticFormat.V(outward)}, operator={BlacksiteDiagnosticFormat.V(operatorPosition)}, attempt={attempt}, result=refused{ringTrace}");
			}
			refusal = exhausted;
			return false;
		}

		private static readonly StringBuilder RingTrace = new StringBuilder(1024);
	}
}
