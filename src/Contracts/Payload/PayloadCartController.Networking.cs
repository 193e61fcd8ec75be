/*
 * Server-side rules for a payload cart driven by an NPC operator, by a player crossing an
 * entrance, or by a ship's magnet, plus a per-client pose for the NPC's body. NPC routes are
 * proven by NpcCorridorLegProves against one timed refused-ground disc (written by
 * NoteNpcRefusedGround) and a three-slot ring of refused waypoints. Portal crossings run
 * ChoosePortalPose, which tests stations with PortalPoseClear, and then
 * CommitPortalCrossingServer, which teleports the cart and updates its outside flag. The magnet
 * runs HoldOnBlacksiteCableServer, then SetBlacksiteCablePoseServer each tick, then
 * SeatOnBlacksiteDeckServer. After that, TickBlacksiteMagnet keeps the cart on the deck until the
 * ship is gone or the cart is attached, delivered or failed.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
using Unity.Netcode.Components;
using BepInEx.Logging;
using TelviVia.Bootstrap;
using TelviVia.Contracts;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations.BlacksiteRetrieval;

namespace TelviVia.Contracts.Payload;

public partial class PayloadCartController
{
    # region NPC operator body seat (owner: coordinating member)
    /// <summary>
    /// Returns false if the navmesh link is not proven. Returns true if the proven path has fewer
    /// than two corners or the refused zone has expired. Otherwise it walks the corners in the
    /// scratch buffer, adding up horizontal length, and refuses the leg if any part beyond
    /// leadExempt metres enters the refused disc.
    /// </summary>
    private bool NpcCorridorLegProves(BlacksiteSoldierAI.BlacksiteNavigator navigator, Vector3 from, Vector3 to, float leadExempt)
    {
        var agent = navigator.Agent;
        // An agent-less navigator is tested against every area (-1 sets all mask bits).
        var mask = agent != null ? agent.areaMask : -1;
        if (!PayloadCartRoute.ProveLinkFree(from, to, mask,
                _npcCartRouteScratch, out _))
        {
            return false;
        }
        var corners = _npcCartRouteScratch.Corners;
        var cornerCount = _npcCartRouteScratch.CornerCount;
        if (cornerCount < 2 || Time.time >= _npcRefusedUntil)
        {
            return true;
        }

        // Only the part of the route past the exempt lead is tested against
        // the refused ground.
        float distance = 0f;
        for (int k = 1; k < cornerCount; k++)
        {
            var a = corners[k - 1];
            var b = corners[k];
            float span = Vector3.ProjectOnPlane(b - a, Vector3.up).magnitude;
            if (distance + span > leadExempt)
            {
                // Example: distance 1, span 2, leadExempt 2 gives t = 0.5, so the test starts at
                // the midpoint of a to b and the first metre stays exempt; the Max only guards the
                // division.
                var start = distance >= leadExempt
                    ? a
                    : Vector3.Lerp(a, b, (leadExempt - distance) / Mathf.Max(0.0001f, span));
                if (PayloadCartMotionMath.SegmentEntersDisc(_npcRefusedGround.x, _npcRefusedGround.z,
                        _npcRefusedRadius, start.x, start.z, b.x, b.z))
                {
                    return false;
                }
            }
            // Only horizontal length counts, so a ramp is measured by its footprint and not by its
            // slope length.
            distance += span;
        }
        return true;
    }

    /// <summary>
    /// Places the refused point at most NpcRouteProbeMetres along the flattened direction toward
    /// the target, or at from itself when the two points are practically the same spot. The radius
    /// is never below 0.9.
    /// </summary>
    private void NoteNpcRefusedGround(Vector3 from, Vector3 toward)
    {
        var offset = Vector3.ProjectOnPlane(toward - from, Vector3.up);
        var ground = offset.sqrMagnitude < 0.0001f
            ? from
            : from + offset.normalized * Mathf.Min(offset.magnitude, NpcRouteProbeMetres);
        var probeRadius = Mathf.Max(NpcRefusedGroundRadius, 0.9f);
        // Merge only a leg that is still being refused: folding a stale zone
        // into a fresh one would keep ground forbidden past its time.
        if (Time.time >= _npcRefusedUntil
            || Vector3.ProjectOnPlane(ground - _npcRefusedGround, Vector3.up).magnitude > _npcRefusedRadius)
        {
            _npcRefusedGround = ground;
            _npcRefusedRadius = probeRadius;
        }
        else
        {
            // The centre is kept and the disc only grows, so repeated refusals near one spot widen
            // a single zone.
            _npcRefusedRadius = Mathf.Max(_npcRefusedRadius, probeRadius);
        }
        // Every call, whether it merges or replaces, keeps the zone live for 12 seconds from now.
        _npcRefusedUntil = Time.time + 12f;
    }

    /// <summary>
    /// Height is ignored, the edge itself counts as outside, and the test is false once the
    /// 12-second window has passed.
    /// </summary>
    private bool IsNpcGroundRefused(Vector3 point)
    {
        return Time.time < _npcRefusedUntil
               && Vector3.ProjectOnPlane(point - _npcRefusedGround, Vector3.up).sqrMagnitude
               < _npcRefusedRadius * _npcRefusedRadius;
    }

    /// <summary>
    /// A point within 1.45 horizontally of any remembered waypoint, edge included, counts as
    /// refused. These entries have no expiry and stay until the ring overwrites them.
    /// </summary>
    private bool IsNpcWaypointRefused(Vector3 point)
    {
        for (int i = 0; i < _npcRefusedWaypointCount; i++)
        {
            if (Vector3.ProjectOnPlane(point - _npcRefusedWaypoints[i], Vector3.up).sqrMagnitude
                <= 1.45f * 1.45f)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A ring of three: after four calls the fourth point replaces the first and the count stays at
    /// 3, so only the three newest refusals are kept.
    /// </summary>
    private void RememberNpcRefusedWaypoint(Vector3 point)
    {
        _npcRefusedWaypoints[_npcRefusedWaypointNext] = point;
        _npcRefusedWaypointNext = (_npcRefusedWaypointNext + 1) % 3;
        if (_npcRefusedWaypointCount < 3)
        {
            _npcRefusedWaypointCount++;
        }
    }

    /// <summary>
    /// Runs only on the server while coupled. It turns the navigator, records the cart's current
    /// pose as executed, and then advances the operator one step toward the handle, storing why the
    /// step failed if it does.
    /// </summary>
    private void StepNpcOperatorServer()
    {
        if (!IsServer || !_npcCoupled)
        {
            return;
        }

        var actor = _npcCoupledActor;
        var nav = actor != null ? actor.Navigator : null;
        if (nav == null)
        {
            return; // coupling is ended by the actor's lifecycle, never guessed
        }

        // Only the cart's yaw is used, so the facing stays horizontal and points opposite the
        // cart's forward, even when the cart is tilted.
        nav.FaceCoupledHaul(-(Quaternion.Euler(0f, transform.eulerAngles.y, 0f) * Vector3.forward));
        _npcExecutedPose = transform.position;
        _npcHasExecutedPose = true;

        var body = actor.transform.position;
        var handle = NpcHandlePosition;
        // The operator walks to the point directly beside the handle, at its
        // own height.
        var target = new Vector3(handle.x, body.y, handle.z);
        // The navigator is judged on the same plane it walks: in a shaft or
        // over a pit the handle point can sit a storey below the body, and a
        // three-dimensional test would then never recognise the settled stand.
        if (Vector3.ProjectOnPlane(target - body, Vector3.up).sqrMagnitude
            <= NpcOperatorSettledSqrMetres)
        {
            _npcOperatorRefusal = NpcOperatorRefusal.None;
            return;
        }

        // The first failing check sets the refusal and skips the rest. The step covers at most 3.6
        // per second of fixed time and must land on navmesh within 0.6, with the snapped height
        // within 0.6 of the step. Only then is the body carried there.
        _npcOperatorRefusal = !BlacksitePhysicalStep.TryStep(actor.transform, target,
            3.6f * Time.fixedDeltaTime, MotionMask, NpcOperatorIgnore,
            out var step, out _npcOperatorStep)
            ? NpcOperatorRefusal.P1
            : !NavMesh.SamplePosition(step, out var snapped, 0.6f, -1)
                ? NpcOperatorRefusal.P2
                : Mathf.Abs(snapped.position.y - step.y) > 0.6f
                    ? NpcOperatorRefusal.P3
                    : !nav.TryCarryCoupledBody(step, false)
                        ? NpcOperatorRefusal.P4
                        : NpcOperatorRefusal.None;
    }

    /// <summary>
    /// The passed actor wins over the stored one. The stored actor is cleared even when not
    /// coupled, but the navigator is told to end coupling only if coupling was active, so a second
    /// call does nothing.
    /// </summary>
    private void EndNpcCouplingServer(BlacksiteSoldierAI actor)
    {
        var ended = actor != null ? actor : _npcCoupledActor;
        _npcCoupledActor = null;
        if (!_npcCoupled)
        {
            return;
        }

        _npcCoupled = false;
        _npcOperatorRefusal = NpcOperatorRefusal.None;
        _npcHasExecutedPose = false;
        var nav = ended != null ? ended.Navigator : null;
        nav?.EndPayloadCoupling();
    }

    /// <summary>
    /// Rotates the cart about its handle in steps. Each step slides the cart
    /// to the pose that keeps the handle fixed at the new orientation, and
    /// keeps it only if that pose is clear; a finer step is tried when the
    /// first coarse step is refused.
    /// </summary>
    private Quaternion ResolveNpcPivotRotation(ref Vector3 position, Quaternion from, Quaternion to, float stepDegrees)
    {
        // Example: total 10° with stepDegrees 4 gives a coarse step of 4 and a fine step of 2.5.
        // The coarse pass tries thirds of the turn. Only if its very first third is refused does
        // the fine pass try quarters. Each candidate pivots from the original position by the full
        // yaw change so far, not by chaining earlier candidates.
        var total = Quaternion.Angle(from, to);
        if (total < 0.0001f)
        {
            return from;
        }

        var fixedHandle = NpcHandlePosition;
        var previousYaw = from.eulerAngles.y;
        var applied = from;
        var appliedPosition = position;
        var stepSize = Mathf.Max(0.5f, stepDegrees);
        var fineStep = Mathf.Max(0.05f, total * 0.25f);
        // The fine pass exists only when it is smaller: a 1° turn with 4° steps tries 4 then 0.25,
        // while a 20° turn gives 5 ≥ 4 and only one pass.
        var stepLengths = fineStep < stepSize ? new[] { stepSize, fineStep } : new[] { stepSize };
        for (int radix = 0; radix < stepLengths.Length; radix++)
        {
            var stepLength = stepLengths[radix];
            var parts = Mathf.Max(1, Mathf.CeilToInt(total / stepLength));
            bool stepped = false;
            for (int part = 1; part <= parts; part++)
            {
                var step = Quaternion.Slerp(from, to, part / (float)parts);
                PayloadCartMotionMath.PivotAboutHandle(
                    position.x, position.z, fixedHandle.x, fixedHandle.z,
                    Mathf.DeltaAngle(previousYaw, step.eulerAngles.y), out var x, out var z);

                var candidate = new Vector3(x, position.y, z);
                if (!CartPoseClear(candidate, step, null))
                {
                    // A refusal after some progress keeps the partial turn and stops; only a
                    // refusal with no progress moves on to the finer step.
                    stepped = part == 1;
                    break;
                }

                applied = step;
                appliedPosition = candidate;
            }
            if (!stepped)
            {
                break;
            }
        }

        position = appliedPosition;
        return applied;
    }

    /// <summary>
    /// The yaw the operator should pose the cart at: facing from the handle
    /// toward the current leg's goal, plus the follow yaw offset.
    /// </summary>
    private float ResolveNpcAttachYaw()
    {
        if (!_npcLeg.Exists)
        {
            // No proven line: hold the cart's own yaw.
            return transform.eulerAngles.y;
        }

        var toward = Vector3.ProjectOnPlane(_npcLeg.Goal - NpcHandlePosition, Vector3.up);
        // The negated comparison also sends a NaN length to the fallback, since any comparison
        // with NaN is false.
        if (!(toward.sqrMagnitude > 0.0001f))
        {
            return transform.eulerAngles.y;
        }

        // Example: a goal straight along world +Z from the handle gives yaw 0, so the result is
        // FollowYawOffset.
        return Quaternion.LookRotation(toward, Vector3.up).eulerAngles.y + FollowYawOffset;
    }

    /// <summary>
    /// Releases the active cart from this NPC pusher once it has committed to
    /// a teleporter; ownership and the proven plans are cleared exactly as for
    /// any other release.
    /// </summary>
    internal static void ReleaseForWarpServer(BlacksiteSoldierAI actor)
    {
        // Does nothing when no cart is active or when the active cart is pushed by someone else.
        var cart = PayloadContract.ActiveCart;
        if (cart != null && cart.IsPushedBy(actor))
        {
            cart.ReleaseNpcPusherServer(BlacksiteReleaseCause.TeleporterCommitted, default);
        }
    }

    /// <summary>
    /// Tests a candidate against a reference pose: the stored pose origin if there is one,
    /// otherwise the current transform. Reference wheel contacts come from the stored origin, else
    /// a fresh sample of the committed pose, else Unread. Each refusal leaves its reason in
    /// _npcPoseRefusal.
    /// </summary>
    private bool CartPoseClear(Vector3 position, Quaternion rotation, BlacksiteSoldierAI actor)
    {
        var from = _npcHasPoseOrigin ? _npcPoseOrigin : transform.position;
        bool sampled = PayloadCartGroundSampler.TrySampleCartGround(
            transform, position, rotation, _groundSampleState, out var probe);
        var fromWheels = _npcHasPoseOrigin
            ? _npcPoseOriginWheels
            : PayloadCartGroundSampler.TrySampleCartGround(
                  transform, _groundSampleState, out var committed)
              ? committed.Wheels
              : PayloadCartMotionMath.WheelContacts.Unread;
        if (!sampled)
        {
            _npcPoseRefusal = "unsampled";
            _motionBlocker = null;
            return false;
        }
        var toWheels = probe.Wheels;
        // The ledge test is given the horizontal travel from the reference pose to the candidate.
        if (PayloadCartMotionMath.IsLedgeAhead(fromWheels, sampled, toWheels,
                Vector3.ProjectOnPlane(position - from, Vector3.up).magnitude))
        {
            _npcPoseRefusal = "ledge";
            _motionBlocker = null;
            return false;
        }

        // Mirrors the execution-time ground snap this pose will be walked under.
        if (PayloadCartMotionMath.CanGround(probe.FreshMask, position.y,
                probe.SupportY + 0.1f, true))
        {
            position.y = probe.SupportY + 0.1f;
            rotation = GroundRotation(Quaternion.Euler(0f, rotation.eulerAngles.y, 0f), probe);
            if (position.y > from.y + MotionSkin)
            {
                // Keep the analysed height on climbs.
                from = SweepMotion(from, Vector3.up * (position.y - from.y), rotation);
            }
        }
        if (!MotionPoseClear(position, rotation))
        {
            _npcPoseRefusal = "overlap";
            return false;
        }
        // The swept move must reach within 0.03 of the candidate. For example, a sweep stopped
        // 0.05 short by geometry refuses the pose as "sweep".
        if (Vector3.Distance(SweepMotion(from, position - from, rotation), position)
            >= 0.03f)
        {
            _npcPoseRefusal = "sweep";
            return false;
        }

        // Callers read these after a true result: the candidate's wheel contacts and the height it
        // was snapped to.
        _npcPoseResultWheels = probe.Wheels;
        _npcPoseResultY = position.y;
        _npcPoseRefusal = null;
        return true;
    }

    /// <summary>
    /// Transports the operator's body and the held cart together through one
    /// already-chosen entrance.
    /// </summary>
    internal bool TryCrossPortalServer(BlacksiteSoldierAI actor, int entranceId, bool outsideAfter,
        Vector3 exitActor, Quaternion facing, out string refusal)
    {
        var nav = actor != null ? actor.Navigator : null;
        // Refuses unless this is the server, the actor has a navigator, and the actor is the
        // current pusher.
        if (!IsServer || nav == null || !IsPushedBy(actor))
        {
            refusal = "the cart is not held by this member";
            return false;
        }

        var from = actor.transform.position;
        // A straight 3D distance, so a handle two metres away vertically also counts as still
        // approaching.
        if (Vector3.Distance(from, NpcHandlePosition) > 2f)
        {
            refusal = "the pair is still approaching the cart's handle";
            return false;
        }

        var pose = ChoosePortalPose(exitActor, facing, out var position, out var rotation);

        // The exit-side endpoint moves only when the cart pose was backed off.
        var actorTarget = exitActor;
        // A non-zero backoff puts the operator FollowDistance ahead of the cart along its yaw.
        // That point is snapped to navmesh within 1 if possible, and otherwise used as it is.
        if (pose > 0f)
        {
            actorTarget = position
                          + Quaternion.Euler(0f, rotation.eulerAngles.y, 0f) * Vector3.forward * FollowDistance;
            if (NavMesh.SamplePosition(actorTarget, out var portalEndpoint,
                    1f, -1))
            {
                actorTarget = portalEndpoint.position;
            }
        }

        if (!nav.TryHoldForPayloadCoupling(true))
        {
            refusal = "another owner holds the operator's body";
            return false;
        }

        // Coupling is recorded before the carry, so the failure branch below releases with the
        // actor already coupled.
        _npcCoupledActor = actor;
        _npcCoupled = true;
        if (!nav.TryCarryCoupledBody(actorTarget, true))
        {
            _npcPoseRefusal = "navmesh";
            _motionBlocker = null;
            refusal = string.Format("the operator cannot bind at the exit endpoint {0:F2} ({1})",
                actorTarget, NpcPoseRefusalDetail);
            PayloadCartBlocker blocker;
            // A door blocker at the exit endpoint is reported only while the entrance is sealed by
            // lockdown; otherwise the release carries an empty blocker.
            if (BlacksiteEntranceInteraction.SealedByLockdown)
            {
                blocker = new PayloadCartBlocker(
                    PayloadCartBlockerKind.Door, null, actorTarget);
            }
            else
            {
                blocker = default;
            }
            ReleaseNpcPusherServer(
                BlacksiteReleaseCause.PortalCommitFailed, blocker);
            return false;
        }

        // After the body is carried, every stale plan and bit of coupled geometry from the entry
        // side is dropped before the cart itself is moved.
        _npcHasExecutedPose = false;
        NoteNpcProgressServer(actor);
        DropNpcPlan("portal");
        ForgetNpcCoupledGeometry();
        ResetNpcPoseWalking();
        CommitPortalCrossingServer(position, rotation, entranceId, outsideAfter,
            "member=" + _npcPusherMember, from, actorTarget);
        refusal = null;
        return true;
    }

    /// <summary>
    /// Chooses the first clear pose at the exit for the attached player, then
    /// crosses the cart with that player in the same tick.
    /// </summary>
    internal void CrossPortalWithPlayerServer(PlayerControllerB player, EntranceTeleport entrance)
    {
        // The player must be the attached client and on the side this entrance leaves from. The
        // cart must also not already be on the side the entrance leads to, so a repeated trigger
        // is ignored.
        if (!IsServer || !IsSpawned || player == null || entrance == null
            || player.actualClientId != _attachedClientId.Value
            || player.isInsideFactory != entrance.isEntranceToBuilding
            || IsOutside == BlacksiteWorld.AfterUsing(entrance))
        {
            return;
        }
        var exit = entrance.exitScript;
        if (exit == null)
        {
            return;
        }
        // The exit's forward is flattened so the cart stays level before grounding.
        var facing = Quaternion.LookRotation(Vector3.ProjectOnPlane(
            BlacksiteEntranceInteraction.ExitForward(exit), Vector3.up).normalized);
        var from = transform.position;
        var fromActor = player.transform.position;
        ChoosePortalPose(fromActor, facing, out var pose, out var rotation);
        CommitPortalCrossingServer(pose, rotation, entrance.entranceId,
            BlacksiteWorld.AfterUsing(entrance), "player=" + player.actualClientId, from, fromActor);
    }

    // Ordered from the endpoint nearest the exit. The first proven clear
    // station is kept, including zero distance.
    private float ChoosePortalPose(Vector3 exitPusher, Quaternion facing,
        out Vector3 pose, out Quaternion rotation)
    {
        // Tests stations at FollowDistance plus 0, 0.25 … 1.5 (count = 6, so seven stations) and
        // returns the added distance. If none is clear, the base station is returned without
        // grounding and 0 is returned as well.
        var forward = facing * Vector3.forward;
        var chosenRotation = facing * Quaternion.Euler(0f, FollowYawOffset, 0f);
        pose = exitPusher + forward * FollowDistance + Vector3.up * 0.1f;
        var chosenPose = pose;
        var poseRotation = chosenRotation;
        float used = 0f;
        const float step = 0.25f;
        int count = Mathf.RoundToInt(1.5f / step);
        for (int i = 0; i <= count; i++)
        {
            float distance = i * step;
            var candidate = exitPusher + forward * (FollowDistance + distance)
                            + Vector3.up * 0.1f;
            var candidateRotation = chosenRotation;
            if (PortalPoseClear(ref candidate, ref candidateRotation))
            {
                chosenPose = candidate;
                poseRotation = candidateRotation;
                used = distance;
                break;
            }
        }

        pose = chosenPose;
        rotation = poseRotation;
        _motionBlocker = null;
        return used;
    }

    private bool PortalPoseClear(ref Vector3 position, ref Quaternion rotation)
    {
        // Requires stable support under the candidate, then lifts it 0.1 above the support and
        // tilts it to the ground before the overlap test.
        if (!PayloadCartGroundSampler.TrySampleCartGround(
                transform, position, rotation, _groundSampleState, out var committedProbe)
            || !committedProbe.HasStableSupport)
        {
            return false;
        }
        position.y = committedProbe.SupportY + 0.1f;
        rotation = GroundRotation(rotation, committedProbe);
        return MotionPoseClear(position, rotation);
    }

    private void CommitPortalCrossingServer(Vector3 pose, Quaternion rotation, int entranceId,
        bool outsideAfter, string pusher, Vector3 from, Vector3 to)
    {
        // When the NetworkTransform has authority, the move goes through its Teleport, converted
        // into parent space if it syncs locally. Otherwise the transform is set directly.
        var transformNetwork = GetComponent<NetworkTransform>();
        if (transformNetwork != null && transformNetwork.CanCommitToTransform)
        {
            var commitSpace = transformNetwork.InLocalSpace ? transform.parent : null;
            transformNetwork.Teleport(
                commitSpace != null ? commitSpace.InverseTransformPoint(pose) : pose,
                commitSpace != null
                    ? Quaternion.Inverse(commitSpace.rotation) * rotation
                    : rotation,
                transform.localScale);
        }
        else
        {
            transform.SetPositionAndRotation(pose, rotation);
        }
        ResetCartMotion();

        // Delivery is armed only on an inside-to-outside crossing, not by every crossing that ends
        // outside.
        var delivered = outsideAfter && !_outside.Value;
        _outside.Value = outsideAfter;
        // A published leg is published again so that it reflects the cart's new side.
        if (_npcLegPublished)
        {
            PublishNpcLegServer(_npcLegDestination, _npcLegDestinationOutside);
        }
        if (delivered)
        {
            ContractsBootstrap.Log?.LogInfo("[MoonContracts.Payload] Cart hauled outside; delivery armed.");
        }
        BlacksiteDiagnostics.Log("Cargo",
            $"{pusher}, pair crossed, entrance={entranceId}, outside={outsideAfter}"
            + $", from={BlacksiteDiagnosticFormat.V(from)}, to={BlacksiteDiagnosticFormat.V(to)}");
    }

    /// <summary>
    /// Checks the cart's four corner points, raised by the pusher capsule
    /// radius, against the elevator's bounds.
    /// </summary>
    internal bool FitsNpcElevator(Func<Vector3, bool> inside)
    {
        // The footprint corners sit at ±0.43 across and ±0.85 along the cart, raised by the
        // capsule radius; one corner outside is enough to fail.
        float[] lateral = { -0.43f, 0.43f };
        float[] longitudinal = { -0.85f, 0.85f };
        foreach (var side in lateral)
        {
            foreach (var front in longitudinal)
            {
                if (!inside(transform.position + transform.rotation
                        * new Vector3(side, PusherCapsuleRadius, front)))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Moves a held cart with its lift's floor.
    /// </summary>
    internal void CarryNpcWithElevator(Vector3 delta)
    {
        // Moves of 10 or more in one call (squared length 100) are ignored, as are calls made when
        // not on the server or not held by an NPC.
        if (!IsServer || !IsNpcAttached || delta.sqrMagnitude >= 100f)
        {
            return;
        }

        transform.position += delta;
        _npcElevatorFrame = Time.frameCount;
        // Carried geometry is not propelled motion and is never judged by a
        // pose test.
        _npcHasExecutedPose = false;
        // The pusher's progress is noted only if its network id still resolves to a soldier.
        var actor = BlacksiteObjectiveManifestController.Resolve(_npcPusher.Value)
            ?.GetComponent<BlacksiteSoldierAI>();
        if (actor != null)
        {
            NoteNpcProgressServer(actor);
        }
        DropNpcPlan("elevator");
        ForgetNpcCoupledGeometry();
        ResetNpcPoseWalking();
    }
    #endregion

    #region npc pusher body pose
    // Runs for every client, so all players see the rigged body leaning on
    // the cart's handles.
    private void ApplyNpcPushLate()
    {
        // Each frame the pusher is resolved from the replicated id. The rig is looked up again
        // only when the actor changes.
        var actor = IsNpcAttached
            ? BlacksiteObjectiveManifestController
                .Resolve(_npcPusher.Value)?.GetComponent<BlacksiteSoldierAI>()
            : null;
        if (actor == null)
        {
            _npcRig = null;
            _npcPoseActor = null;
            ResetNpcPoseWalking();
            return;
        }

        EnsureGripAnchors();
        if (_npcPoseActor != actor)
        {
            _npcPoseActor = actor;
            _npcRig = PayloadPushBodyRig.ResolveActor(actor.transform);
            ResetNpcPoseWalking();
        }
        _npcRig?.ApplyActor(actor.transform, _leftGripAnchor, _rightGripAnchor, UpdateNpcPoseWalking(actor));
    }

    private void ResetNpcPoseWalking()
    {
        _npcPoseHasPosition = false;
        _npcPoseSpeed = 0f;
        _npcPoseWalking = false;
    }

    // A local-only view aid: true positional movement smooths a slow lean before
    // the body changes to the walk cycle.
    private bool UpdateNpcPoseWalking(BlacksiteSoldierAI actor)
    {
        // The mode starts above 0.12 and stops below 0.05, so speeds in between keep the current
        // mode. The smoothing is frame-rate independent: at 60 fps the response is 1 - e^-0.2 ≈
        // 0.18 of the gap per frame.
        var deltaTime = Mathf.Max(Time.deltaTime, 0.0001f);
        var position = actor.transform.position;
        var travel = _npcPoseHasPosition
            ? Vector3.ProjectOnPlane(position - _npcPosePosition, Vector3.up).magnitude
            : 0f;
        // Horizontal travel over 2 in one frame moves the reference point but leaves the speed and
        // the mode unchanged.
        if (travel > 2f)
        {
            _npcPosePosition = position; // presentation teleport, not haul speed
            return _npcPoseWalking;
        }
        var instantaneous = _npcPoseHasPosition ? travel / deltaTime : 0f;
        _npcPosePosition = position;
        _npcPoseHasPosition = true;
        var response = 1f - Mathf.Exp(-12f * deltaTime);
        _npcPoseSpeed = Mathf.Lerp(_npcPoseSpeed, instantaneous, response);
        if (_npcPoseWalking)
        {
            if (_npcPoseSpeed < 0.05f)
            {
                _npcPoseWalking = false;
            }
        }
        else if (_npcPoseSpeed > 0.12f)
        {
            _npcPoseWalking = true;
        }
        return _npcPoseWalking;
    }
    #endregion

    #region blacksite magnet server
    internal bool IsUsingBlacksiteMagnet(ulong ship)
    {
        // True for the owning ship whether the cart is on the cable or already seated.
        return _blacksiteMagnetOwner.Value == ship;
    }

    internal void CancelBlacksiteMagnetServer()
    {
        ReleaseBlacksiteMagnetServer();
    }

    internal bool IsOnBlacksiteMagnet(ulong ship)
    {
        return _blacksiteMagnetOwner.Value == ship
            && _blacksiteMagnetSeated;
    }

    internal bool IsStowedOnBlacksiteDeck => _stowedOnBlacksiteDeck.Value;

    internal bool HoldOnBlacksiteCableServer(BlacksiteShipController ship)
    {
        // Refuses while a player holds the cart, delivery has begun, a magnet attach host is set,
        // or the contract is resolved.
        if (!IsServer || ship == null
            || IsAttached || _deliveryStarted || _magnetAttachHost != null
            || IsDelivered || IsFailed)
        {
            return false;
        }

        ulong owner = _blacksiteMagnetOwner.Value;
        if (owner != NoPlayer && owner != ship.NetworkObjectId)
        {
            return false;
        }
        // A repeat call from the owning ship succeeds without resetting anything.
        if (_blacksiteCableHeld)
        {
            return true;
        }
        // An NPC pusher is released before the magnet takes the cart.
        if (IsNpcAttached)
        {
            ReleaseNpcPusherServer(BlacksiteReleaseCause.PayloadRecovered, default);
        }
        _blacksiteMagnetOwner.Value = ship.NetworkObjectId;
        _blacksiteMagnetSeated = false;
        _blacksiteCableHeld = true;
        ResetCartMotion();
        return true;
    }

    internal void SetBlacksiteCablePoseServer(Vector3 position, Quaternion rotation)
    {
        if (!IsServer || !_blacksiteCableHeld)
        {
            return;
        }
        transform.SetPositionAndRotation(position, rotation);
    }

    internal bool SeatOnBlacksiteDeckServer(BlacksiteShipController ship)
    {
        // Only the ship that holds the cable can seat the cart. Seating ends the cable hold and
        // replicates the stowed flag.
        if (!IsServer || ship == null || !_blacksiteCableHeld
            || _blacksiteMagnetOwner.Value != ship.NetworkObjectId)
        {
            return false;
        }
        _blacksiteCableHeld = false;
        SeatOnBlacksiteShipServer(ship);
        _stowedOnBlacksiteDeck.Value = true;
        PlayPayloadMagnetClangClientRpc(transform.position, 1f, 0.78f);
        return true;
    }

    // The magnet holds the cart directly on its deck. The position is stored
    // in deck-relative form so the cart rides every transport tick with no
    // extra synchronized variable.
    private void SeatOnBlacksiteShipServer(BlacksiteShipController ship)
    {
        // Example: a cart 2 behind the deck origin is stored as local (0, y, -2) and is placed
        // back at that spot however the ship moves.
        _blacksiteMagnetSeated = true;
        _blacksiteMagnetLocalPosition = ship.transform.InverseTransformPoint(transform.position);
        _blacksiteMagnetLocalRotation = Quaternion.Inverse(ship.transform.rotation) * transform.rotation;
    }

    // Hides the cart once it is stowed on the deck.
    private void OnStowedOnBlacksiteDeckChanged(bool previous, bool current)
    {
        // Only the change to stowed hides anything; a change back to false does not turn the parts
        // on again.
        if (!current)
        {
            return;
        }
        foreach (var renderer in GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = false;
        }
        foreach (var collider in GetComponentsInChildren<Collider>(true))
        {
            collider.enabled = false;
        }
        foreach (var light in GetComponentsInChildren<Light>(true))
        {
            light.enabled = false;
        }
    }
    internal bool IsOnBlacksiteCable => _blacksiteCableHeld;

    /// <summary>
    /// Returns true while the magnet drives the cart. A held cable returns early without touching
    /// the pose, which SetBlacksiteCablePoseServer sets. A seated cart follows its stored
    /// deck-relative pose. Losing the ship, or the cart becoming attached, delivered or failed,
    /// releases the magnet.
    /// </summary>
    private bool TickBlacksiteMagnet()
    {
        if (_blacksiteMagnetOwner.Value == NoPlayer)
        {
            return false;
        }
        var ship = BlacksiteObjectiveManifestController
            .Resolve(_blacksiteMagnetOwner.Value)
            ?.GetComponent<BlacksiteShipController>();
        if (_blacksiteCableHeld && ship != null && !IsAttached
            && !IsDelivered && !IsFailed)
        {
            return true;
        }
        if (ship == null || IsAttached || IsDelivered || IsFailed)
        {
            ReleaseBlacksiteMagnetServer();
            return false;
        }
        // Neither held nor seated: the owner is kept, but the cart moves by its own motion.
        if (!_blacksiteMagnetSeated)
        {
            return false;
        }
        transform.SetPositionAndRotation(
            ship.transform.TransformPoint(_blacksiteMagnetLocalPosition),
            ship.transform.rotation * _blacksiteMagnetLocalRotation);
        return true;
    }

    private void ReleaseBlacksiteMagnetServer()
    {
        // Clients return at once, so the replicated owner is written only on the server.
        if (!IsServer)
        {
            return;
        }
        _blacksiteMagnetOwner.Value = NoPlayer;
        _blacksiteMagnetSeated = false;
        _blacksiteCableHeld = false;
        _magnetAttachHost = null;
        ResetCartMotion();
    }

    /// <summary>
    /// The mag-sweep has recovered this contract's cart: the contract fails the
    /// same tick, the cart's own delivery arm is closed, and the result flag is
    /// replicated so every client sees the cart was carried off.
    /// </summary>
    internal bool MarkBlacksiteExtractedServer()
    {
        // Refuses while anyone pushes the cart, delivery has begun, or the contract is resolved,
        // so a second call returns false.
        if (!IsServer || IsAttached || IsNpcAttached || _deliveryStarted
            || IsDelivered || IsFailed)
        {
            return false;
        }
        // Setting this first closes the cart's own delivery path before the contract is told of
        // the failure.
        _deliveryStarted = true;
        PayloadContract.NotifyFailed(this, "Blacksite extracted the payload aboard its ship");
        _failed.Value = true;
        ShowPayloadTipClientRpc("Payload extracted", "Blacksite departed with the cart.", true);
        return true;
    }
    #endregion
    public ulong AttachedClientId => _attachedClientId.Value;

    public bool IsAttached => _attachedClientId.Value != NoPlayer;

    public bool IsOutside => _outside.Value;

    public bool IsDelivered => _delivered.Value;

    public bool IsFailed => _failed.Value;

    public bool IsLocated => _located.Value;

    internal static PayloadCartController LocalAttachedCart { get; private set; }

    /// <summary>
    /// Read again on every access, so it follows the current risk tier.
    /// </summary>
    private static PayloadBalanceConfig.RiskConfig RiskSettings =>
        ContractsBootstrap.PayloadBalance.ForRisk(
            MoonContractState.GetCurrentRiskTier());

    public bool IsAttachedToLocalPlayer
    {
        get
        {
            // False when there is no local player or nobody is attached.
            var player = LocalPlayer();
            return player != null && IsAttached && _attachedClientId.Value == player.actualClientId;
        }
    }

    // The marker sits just above the cart's own origin: the same point serves
    // the compass, the beacon, and the scanner label.
    public Vector3 MarkerPosition => transform.position + Vector3.up * 0.6f;

    /// <summary>
    /// Falls back to the cart's own transform when no magnet point is assigned.
    /// </summary>
    public Transform MagnetPoint => _magnetPoint != null ? _magnetPoint : transform;
}
