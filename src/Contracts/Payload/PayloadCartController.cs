using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Escalations.BlacksiteRetrieval;

namespace TelviVia.Contracts.Payload;

public partial class PayloadCartController : NetworkBehaviour
{
    // One executor. Autonomous operators push through the same device: only
    // a route the cart itself proves is driven, and it is driven by the same
    // authoritative mover a coupled player uses.

    private void UpdateNpcHaul()
    {
        if (!IsServer || !IsNpcAttached)
        {
            return;
        }

        // The pusher is resolved fresh each tick from the replicated id, so a despawned or
        // non-soldier object reads as null and releases the cart the same way a death does.
        BlacksiteSoldierAI pusher = ((Component)BlacksiteObjectiveManifestController.Resolve(_npcPusher.Value))?.GetComponent<BlacksiteSoldierAI>();
        if (pusher == null || pusher.isEnemyDead)
        {
            // Release causes are checked in a fixed order: death before stun before cargo threat,
            // so a dead pusher is never reported as stunned.
            ReleaseNpcPusherServer(BlacksiteReleaseCause.Incapacitated);
            return;
        }

        if (pusher.ReplicatedStunned)
        {
            ReleaseNpcPusherServer(BlacksiteReleaseCause.Stunned);
            return;
        }

        // No hauling under an immediate threat to the cargo.
        if (pusher.HasImmediateCargoThreat)
        {
            ReleaseNpcPusherServer(BlacksiteReleaseCause.CargoThreat);
            return;
        }

        // The elevator carries cart and operator together on one authoritative
        // move. An autonomous operator therefore does not fight it every frame.
        if (Time.frameCount - _npcElevatorFrame <= 1)
        {
            // Returning here skips the lost-handle timer as well, so an elevator ride can never
            // count toward a LostHandle release.
            return;
        }

        if (Vector3.Distance(pusher.transform.position, NpcHandlePosition) > 2.5f)
        {
            // The handle grace is accumulated with the fixed step, so this method is expected to
            // run once per physics tick; called from a per-frame update the grace would run at the
            // wrong rate.
            _npcLostHandleFor += Time.fixedDeltaTime;
            if (_npcLostHandleFor > LostHandleGraceSeconds)
            {
                ReleaseNpcPusherServer(BlacksiteReleaseCause.LostHandle);
                return;
            }
        }
        else
        {
            // Any single tick back within 2.5 m resets the grace, so the release needs one
            // unbroken stretch away from the handle longer than LostHandleGraceSeconds.
            _npcLostHandleFor = 0f;
        }

        BlacksiteSoldierAI.BlacksiteNavigator navigator = pusher.Navigator;
        if (navigator == null || !navigator.TryHoldForPayloadCoupling())
        {
            // A navigator that will not hold for coupling uncouples the operator but keeps the
            // attachment; the wait time grows and progress is still noted, so the operator is not
            // treated as stalled while held off.
            EndNpcCouplingServer(pusher);
            _npcWaitingFor += Time.fixedDeltaTime;
            NoteNpcProgressServer(pusher);
            return;
        }

        _npcCoupledActor = pusher;
        _npcCoupled = true;

        Vector3 cart = transform.position;
        float cartYaw = transform.eulerAngles.y;

        // One divergence check for the whole planned segment, taken before
        // servicing it.
        if (_npcHasExecutedPose
            && Vector3.ProjectOnPlane(cart - _npcExecutedPose, Vector3.up).magnitude >
               NpcPlanDisplacedMetres)
        {
            // Distance is measured flat, so vertical moves such as the elevator never count as
            // displacement; only a sideways shove beyond NpcPlanDisplacedMetres discards the plan.
            DropNpcPlan("displaced");
        }

        // What the operator is actually walking to: the navigator's hazard
        // detour while it still serves this leg's order, otherwise the leg's
        // own goal. The arrival check aims at the same point.
        Vector3? detour = navigator.HazardDetour;
        // The detour is followed only on a leg that does not cross and only while the navigator's
        // issued goal is still within 1.45 m of this leg's order goal; a stale detour left from an
        // earlier order falls back to the leg goal.
        Vector3? activeGoal = _npcLeg.Exists
            ? (!_npcLeg.Crosses && detour.HasValue &&
               Vector3.Distance(navigator.IssuedGoal, _npcLeg.OrderGoal) <= 1.45f
                ? detour
                : (Vector3?)_npcLeg.Goal)
            : null;
        // Arrival is judged at the pusher's position, not the cart's, within 0.5 m on the flat.
        bool atGoal = activeGoal.HasValue && Vector3.ProjectOnPlane(activeGoal.Value - pusher.transform.position, Vector3.up).magnitude <
                      0.5f;
        // A plan or running search aimed more than 1.45 m away from the current goal is dropped so
        // the search restarts toward the new one; a missing goal drops it too.
        if ((_npcHasPlan || _npcSearching) &&
            (!activeGoal.HasValue ||
             Vector3.ProjectOnPlane(activeGoal.Value - _npcPlanGoal, Vector3.up).magnitude >
             1.45f))
        {
            DropNpcPlan("goal");
        }

        if (atGoal)
        {
            // Arrival clears the plan before it is ticked below, so a cart at its goal is
            // commanded to hold its yaw at zero speed.
            DropNpcPlan();
            _npcHaulState = NpcHaulState.Idle;
        }

        bool moving = TickNpcPlanServer(cart, cartYaw, out float yaw, out float speed);
        // The search runs only when no plan is installed, so a new search never replaces a plan
        // that is still being followed.
        if (!atGoal && !_npcHasPlan)
        {
            TickNpcPlanSearchServer(pusher, navigator, activeGoal);
        }

        // Refused ground is forgotten early once the cart is more than 6 m beyond the refusal
        // radius; it has been left behind and should not steer corridor choices any longer.
        if (Time.time < _npcRefusedUntil &&
            Vector3.ProjectOnPlane(cart - _npcRefusedGround, Vector3.up).magnitude >
            _npcRefusedRadius + 6f)
        {
            ForgetNpcCoupledGeometry();
        }

        bool committed = _npcHaulState != NpcHaulState.Idle;
        Vector3 handle = NpcHandlePosition;
        // While idle, progress is noted every tick; while committed, only after the handle moves
        // 0.35 m, so small jitter in place does not count as progress.
        if (!committed || Vector3.ProjectOnPlane(handle - _npcProgressHandle, Vector3.up).magnitude >=
            0.35f)
        {
            _npcProgressHandle = handle;
            NoteNpcProgressServer(pusher);
        }

        // Waiting time only builds while the haul is idle and resets as soon as it commits to
        // searching or following.
        _npcWaitingFor = committed ? 0f : _npcWaitingFor + Time.fixedDeltaTime;

        bool operatorAtHandle = _npcOperatorRefusal == NpcOperatorRefusal.None &&
                                NpcOperatorReach(pusher) <= 0.85f;
        _driveRequested = true;
        _driveTurnRate = CartTurnRateDegreesPerSecond;
        _driveTargetYaw = yaw;
        // The steering yaw is always driven, but speed is zeroed unless the operator is within
        // 0.85 m of the handle and not refused, so the cart can turn without running away from its
        // pusher.
        _driveTargetSpeed = operatorAtHandle ? speed : 0f;

        // The grade seen along the direction of travel; a reverse haul
        // travels the other way.
        Vector3 travel = -(Quaternion.Euler(0f, _driveTargetYaw, 0f) * Vector3.forward);
        // A negative target speed is a reverse haul, so the grade is read along the opposite
        // heading.
        if (_driveTargetSpeed < 0f)
        {
            travel = -travel;
        }

        // The scale is reset every tick, so it never stays low after the cart has left the slope
        // or lost stable support.
        NpcSlopeSpeedScale = 1f;
        if (PayloadCartGroundSampler.TrySampleCartGround(transform, _groundSampleState,
                out PayloadCartGroundSampler.GroundSample groundSample) &&
            groundSample.HasStableSupport)
        {
            float grade = groundSample.VerticalGradeAlong(travel);
            if (grade > 0.02f)
            {
                // Grades below 0.02 are ignored. Above that the scale falls linearly and reaches
                // NpcUphillMinimumSpeedMultiplier at 0.7; a grade of 0.35 gives the midpoint
                // between 1 and that minimum.
                NpcSlopeSpeedScale = Mathf.Lerp(1f, NpcUphillMinimumSpeedMultiplier,
                    Mathf.Clamp01(grade / 0.7f));
            }
        }

        if (BlacksiteDiagnostics.Enabled && committed && !moving)
        {
            // Rate limited to once per second under its key, because a blocked cart would
            // otherwise log on every physics tick.
            BlacksiteDiagnostics.LogRateLimited(NpcBlockedLogKey,
                1f, "Cargo",
                $"member={_npcPusherMember}, cart blocked" +
                $", state={_npcHaulState}, onHandle={operatorAtHandle}, operatorRefused={_npcOperatorRefusal != NpcOperatorRefusal.None}" +
                $", reach={NpcOperatorReach(pusher):0.00}" +
                $", routeComplete={_npcRouteComplete}, planNodes={_npcPlanCount}, planAt={_npcPlanAt}" +
                $", planRefusal={_npcPlanRefusal ?? "none"}" +
                $", corridor={(_npcPlanCorridor ? _npcPlanTarget.ToString() : "none")}" +
                $", refusedGround={(Time.time < _npcRefusedUntil ? _npcRefusedGround.ToString() : "none")}" +
                $", nodeStalled={_npcNodeStalledFor:0.00}, speed={_driveTargetSpeed:0.00}, refusedBy=" +
                (_npcOperatorRefusal == NpcOperatorRefusal.P1
                    ? $"P1:{_npcOperatorStep.Reason}:{(_npcOperatorStep.Blocker != null ? _npcOperatorStep.Blocker.name : "none")}"
                    : _npcOperatorRefusal != NpcOperatorRefusal.None ? _npcOperatorRefusal.ToString() : NpcPoseRefusalDetail) +
                ".");
        }
    }

    // Walks the committed segment one node at a time. A node it reaches is
    // dropped; the emptied segment is dropped with it.
    private bool TickNpcPlanServer(Vector3 cart, float cartYaw, out float commandYaw,
        out float commandSpeed)
    {
        commandYaw = cartYaw;
        commandSpeed = 0f;
        if (!_npcHasPlan)
        {
            // With no plan the command is hold the current yaw at zero speed, and false tells the
            // caller the cart is not moving.
            return false;
        }

        while (_npcPlanAt < _npcPlanCount)
        {
            Vector3 point = _npcPlanPositions[_npcPlanAt];
            float wantYaw = _npcPlanYaws[_npcPlanAt];
            float run = _npcPlanRuns[_npcPlanAt];
            float yawError = Mathf.Abs(Mathf.DeltaAngle(cartYaw, wantYaw));

            // A node is passed only when the yaw is within 4 degrees and the cart is no more than
            // 0.12 m short of the node along its motion; an overshoot gives negative advance and
            // passes too.
            bool yawSettled = yawError <= 4f;
            Vector3 toPoint = Vector3.ProjectOnPlane(point - cart, Vector3.up);
            // A node with a near-zero run is a turn in place, so advance is forced to 0 and it is
            // passed as soon as the yaw settles.
            bool planar = Mathf.Abs(run) > 0.0001f;

            // Forward-positive motion toward the node, whatever the direction
            // of travel: a reverse haul passes the node astern.
            Vector3 motionDir = -(Quaternion.Euler(0f, wantYaw, 0f) * Vector3.forward) *
                                (run < 0f ? -1f : 1f);
            float advance = planar ? Vector3.Dot(toPoint, motionDir) : 0f;

            if (yawSettled && advance <= 0.12f)
            {
                // Resetting the best distance and yaw to the maximum makes the first tick at the
                // new node count as progress, so stall timing restarts for every node.
                _npcPlanAt++;
                _npcNodeBestDistance = float.MaxValue;
                _npcNodeBestYawError = float.MaxValue;
                _npcNodeStalledFor = 0f;
                continue;
            }

            // A node left short by a fraction of a metre must not block the
            // rest of the route: progress is measured, and the plan that
            // makes no measurable progress is dropped.
            bool progressing = false;
            float distance = toPoint.magnitude;
            // Progress must beat the best distance by 0.05 m per second, or the best yaw error by
            // 2 degrees per second; slower creep counts as stalled.
            if (distance < _npcNodeBestDistance - 0.05f * Time.fixedDeltaTime)
            {
                _npcNodeBestDistance = distance;
                progressing = true;
            }

            if (yawError < _npcNodeBestYawError - 2f * Time.fixedDeltaTime)
            {
                _npcNodeBestYawError = yawError;
                progressing = true;
            }

            _npcNodeStalledFor = progressing ? 0f : _npcNodeStalledFor + Time.fixedDeltaTime;
            if (_npcNodeStalledFor > 1f)
            {
                // A stall longer than 1 s marks the ground toward this node as refused, so later
                // searches and corridor choices avoid it.
                NoteNpcRefusedGround(cart, point);
                DropNpcPlan("stall");
                return false;
            }

            _npcHaulState = NpcHaulState.Following;
            commandYaw = wantYaw;
            // The cart only moves once its yaw has settled and the node has a run; until then it
            // turns in place at zero speed.
            commandSpeed = yawSettled && planar
                ? (run < 0f ? -1f : 1f) *
                  PayloadCartMotionMath.CoupledHaulSpeed(cartYaw, wantYaw,
                      run < 0f ? NpcReverseSpeed : NpcPushSpeed,
                      CartTurnRateDegreesPerSecond, Time.fixedDeltaTime)
                : 0f;
            return progressing;
        }

        // The segment is spent.
        DropNpcPlan();
        // A spent segment returns true even though the speed command is zero, so the blocked
        // diagnostic stays quiet on the tick the plan ends.
        return true;
    }

    // Advances the search a bounded number of expansions per tick, so the cost
    // is spread across physics frames rather than sitting in one of them.
    private void TickNpcPlanSearchServer(BlacksiteSoldierAI actor,
        BlacksiteSoldierAI.BlacksiteNavigator navigator, Vector3? goal)
    {
        if (!_npcSearching)
        {
            // After a refusal a new search waits 0.5 s, so an unreachable goal does not re-prove
            // the whole route every tick.
            if (_npcHaulState == NpcHaulState.Blocked &&
                Time.time - _npcPlanSearchedAt < 0.5f)
            {
                return;
            }

            if (!BeginNpcPlanSearchServer(navigator, goal))
            {
                return;
            }
        }

        // The budget is also spent by every probe step in NpcPlanProbeServer, so one expansion can
        // use several units; 48 also matches the node pool capacity.
        _npcSearchBudget = 48;
        while (_npcSearchBudget > 0)
        {
            // A node within 0.5 m of the target, or the total expansion cap, stops the search
            // before any more budget is spent.
            if (_npcSearchNodes[_npcSearchBest].Estimate <= 0.5f ||
                _npcSearchExpanded >= NpcSearchExpansions)
            {
                break;
            }

            int index = TakeNpcSearchNode();
            if (index < 0)
            {
                break;
            }

            _npcSearchExpanded++;
            ExpandNpcSearchNode(index);
        }

        bool reached = _npcSearchNodes[_npcSearchBest].Estimate <= 0.5f;
        bool exhausted = _npcSearchExpanded >= NpcSearchExpansions ||
                         _npcSearchCount >= 48 ||
                         !HasOpenNpcSearchNode();
        if (!reached && !exhausted)
        {
            return;
        }

        // The search ends on reaching the target, on a full pool, on the expansion cap, or with no
        // open nodes; otherwise it carries over to the next tick.
        FinishNpcSearchServer(actor, navigator);
    }

    private bool BeginNpcPlanSearchServer(BlacksiteSoldierAI.BlacksiteNavigator navigator, Vector3? goal)
    {
        NavMeshAgent agent = navigator.Agent;
        if (goal == null || agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            _npcHaulState = NpcHaulState.Blocked;
            // A missing agent, or one that is disabled or off the navmesh, is reported as noAgent;
            // no route can be proven without its area mask.
            _npcPlanRefusal = goal == null ? "noGoal" : "noAgent";
            return false;
        }

        _npcPlanGoal = goal.Value;
        _npcPlanSearchedAt = Time.time;

        // The one whole-route proof, from the cart's current pose to the goal.
        if (!PayloadCartRoute.Prove(transform.position, transform.rotation, goal.Value,
                agent.areaMask, _npcCartRouteScratch, transform, out string refusal))
        {
            _npcRouteComplete = false;
            _npcHaulState = NpcHaulState.Blocked;
            _npcPlanRefusal = refusal;
            return false;
        }

        _npcRouteComplete = true;
        int corners = _npcCartRouteScratch.CornerCount;
        // A proven route with fewer than two corners gives no segment to walk, so it is refused.
        if (corners < 2)
        {
            _npcHaulState = NpcHaulState.Blocked;
            _npcPlanRefusal = "noCorners";
            return false;
        }

        // The search aims at the route pulled to a fixed lookahead along it.
        StartNpcSearchServer(ResolveNpcRouteHorizon(
            _npcCartRouteScratch.Corners, corners), goal.Value, false);
        return true;
    }

    // The point six metres along the route from its start.
    private static Vector3 ResolveNpcRouteHorizon(Vector3[] route, int corners)
    {
        float walked = 0f;
        for (int i = 1; i < corners; i++)
        {
            Vector3 from = route[i - 1];
            Vector3 to = route[i];
            float length = Vector3.ProjectOnPlane(to - from, Vector3.up).magnitude;
            if (walked + length >= 6f)
            {
                // On a zero-length segment the lerp takes its far end, so the division never runs.
                // Example: legs of 4 m and 5 m reach 6 m at 2/5 of the second leg.
                return Vector3.Lerp(from, to,
                    length < 0.0001f ? 1f : Mathf.Clamp01((6f - walked) / length));
            }

            walked += length;
        }

        // A route shorter than 6 m aims at its final corner.
        return route[corners - 1];
    }

    private void StartNpcSearchServer(Vector3 target, Vector3 goal, bool corridor)
    {
        _npcSearchTarget = target;
        _npcSearchGoal = goal;
        _npcSearchCorridor = corridor;
        _npcSearchExpanded = 0;
        _npcSearchBest = 0;
        // Node 0 is the cart's current pose and has parent -1; the walks that rebuild a plan stop
        // at index 0, so the root never becomes a plan node.
        _npcSearchCount = 1;
        _npcSearching = true;
        Vector3 position = transform.position;
        float yaw = transform.eulerAngles.y;
        _npcSearchNodes[0].Position = position;
        _npcSearchNodes[0].Yaw = yaw;
        _npcSearchNodes[0].Run = 0f;
        _npcSearchNodes[0].Cost = 0f;
        _npcSearchNodes[0].Estimate = NpcHandleEstimate(position, yaw, target);
        _npcSearchNodes[0].Parent = -1;
        _npcSearchNodes[0].Open = true;
        _npcSearchRootEstimate = _npcSearchNodes[0].Estimate;
        _npcPlanSearchedAt = Time.time;
        _npcHaulState = NpcHaulState.Searching;
    }

    // Straight-line distance from the cart's handle to the target.
    private float NpcHandleEstimate(Vector3 position, float yaw, Vector3 target)
    {
        PayloadCartMotionMath.CartHandlePoint(position.x, position.z, yaw,
            FollowDistance, out float handleX, out float handleZ);
        float dx = target.x - handleX;
        float dz = target.z - handleZ;
        // Only the horizontal distance is used, so height differences never make the target look
        // closer or further.
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    private bool HasOpenNpcSearchNode()
    {
        for (int i = 0; i < _npcSearchCount; i++)
        {
            if (_npcSearchNodes[i].Open)
            {
                return true;
            }
        }

        return false;
    }

    // Pops the open node with the lowest cost plus estimate: A*'s own rule,
    // so the expansion budget is spent where a route can actually be found.
    private int TakeNpcSearchNode()
    {
        int best = -1;
        float bestScore = float.MaxValue;
        for (int i = 0; i < _npcSearchCount; i++)
        {
            if (!_npcSearchNodes[i].Open)
            {
                continue;
            }

            float score = _npcSearchNodes[i].Cost + _npcSearchNodes[i].Estimate;
            // Ties keep the lower index, so the earlier node wins an equal score.
            if (score >= bestScore)
            {
                continue;
            }

            bestScore = score;
            best = i;
        }

        if (best >= 0)
        {
            // Closing the node here means it is expanded only once.
            _npcSearchNodes[best].Open = false;
        }

        return best;
    }

    // Generates the candidate actions from one pose. The pose that steers the
    // handle toward the target is the primary; the rest are the cart's own
    // repertoire, offered only when the primary is refused.
    private void ExpandNpcSearchNode(int index)
    {
        Vector3 from = _npcSearchNodes[index].Position;
        float fromYaw = _npcSearchNodes[index].Yaw;
        float fromCost = _npcSearchNodes[index].Cost;

        // Every child starts from this pose: its wheels are sampled once per
        // expansion rather than once per branch.
        _npcProbeBase = from;
        _npcProbeBaseYaw = fromYaw;
        _npcProbeBaseWheels = SampleNpcWheels(from, fromYaw);

        // The yaw that points the handle at the target.
        PayloadCartMotionMath.CartHandlePoint(from.x, from.z, fromYaw,
            FollowDistance, out float handleX, out float handleZ);
        Vector3 toTarget = Vector3.ProjectOnPlane(
            _npcSearchTarget - new Vector3(handleX, from.y, handleZ), Vector3.up);
        float wantYaw = toTarget.sqrMagnitude > 0.0001f
            ? Quaternion.LookRotation(toTarget, Vector3.up).eulerAngles.y + FollowYawOffset
            : fromYaw;

        // The turn is clamped unevenly: up to 70 degrees one way and up to NpcPlanTurnDegrees the
        // other.
        float turnSteep = Mathf.Clamp(
            PayloadCartMotionMath.DeltaDegrees(fromYaw, wantYaw), -70f, NpcPlanTurnDegrees);
        // The run is at least NpcPlanRunMetres and at most 4 m, however near or far the target is.
        float forwardRun = Mathf.Clamp(toTarget.magnitude, NpcPlanRunMetres, 4f);

        bool primaryAdded = TryAddNpcSearchNode(index, from, fromYaw, fromCost,
            fromYaw + turnSteep, forwardRun);

        // When the best pose is already the goal nothing else can be
        // better: generating the rest of the repertoire only spends budget.
        if (_npcSearchNodes[_npcSearchBest].Estimate <= 0.5f)
        {
            return;
        }

        // The repertoire is tried only when the primary manoeuvre did not
        // complete.
        if (primaryAdded)
        {
            return;
        }

        TryAddNpcSearchNode(index, from, fromYaw, fromCost, fromYaw + NpcPlanTurnDegrees, NpcPlanRunMetres);
        TryAddNpcSearchNode(index, from, fromYaw, fromCost, fromYaw - NpcPlanTurnDegrees, NpcPlanRunMetres);
        // The reverse candidate costs 2.5 times as much per metre in TryAddNpcSearchNode, so
        // backing up is chosen only when forward moves fail.
        TryAddNpcSearchNode(index, from, fromYaw, fromCost, fromYaw, -NpcPlanRunMetres);
    }

    // Proves one candidate from a pose and records it. A candidate whose
    // destination was already recorded is dropped: a coincident pose proves
    // nothing the first did not.
    private bool TryAddNpcSearchNode(int parent, Vector3 from, float fromYaw, float fromCost,
        float targetYaw, float run)
    {
        // Once the pool is full the candidate is rejected without being proved.
        if (_npcSearchCount >= 48)
        {
            return false;
        }

        _npcProbeHasChain = false;
        bool complete = PayloadCartMotionMath.ResolveCoupledManoeuvre(from.x, from.z, fromYaw,
            FollowDistance, targetYaw, 2f, run, NpcPlanRunMetres, NpcPlanProbe,
            out float resultX, out float resultZ, out float resultYaw, out float resultRun);

        float spun = Mathf.Abs(PayloadCartMotionMath.DeltaDegrees(fromYaw, resultYaw));
        // A manoeuvre that turned less than 2 degrees and ran less than 0.01 m did not move the
        // cart and is discarded.
        if (spun < 2f && Mathf.Abs(resultRun) < 0.01f)
        {
            return false;
        }

        Vector3 result = new(resultX, _npcProbeHasChain ? _npcProbeChain.y : from.y, resultZ);
        Quaternion pose = Quaternion.Euler(0f, resultYaw, 0f);

        // A pose's height is read from the floor under it, when that floor
        // gives stable support.
        if (PayloadCartGroundSampler.TrySampleCartGround(transform, result, pose,
                _groundSampleState,
                out PayloadCartGroundSampler.GroundSample resultGround) &&
            resultGround.HasStableSupport)
        {
            // The 0.1 m lift above the support height keeps the probed pose from starting inside
            // the floor.
            result.y = resultGround.SupportY + 0.1f;
        }

        if (!IsPusherStandClear(result, pose, out _, transform))
        {
            return false;
        }

        for (int i = 0; i < _npcSearchCount; i++)
        {
            if (Vector3.ProjectOnPlane(result - _npcSearchNodes[i].Position, Vector3.up).magnitude <=
                    0.35f &&
                Mathf.Abs(Mathf.DeltaAngle(resultYaw, _npcSearchNodes[i].Yaw)) <=
                    NpcSearchDuplicateDegrees)
            {
                // A candidate within 0.35 m and NpcSearchDuplicateDegrees of a node already
                // recorded is not stored, but its completion still counts, so a finished primary
                // still keeps the repertoire from being tried.
                return complete;
            }
        }

        int added = _npcSearchCount++;
        _npcSearchNodes[added].Position = result;
        _npcSearchNodes[added].Yaw = resultYaw;
        _npcSearchNodes[added].Run = resultRun;
        // Cost is metres run, weighted 2.5 for reverse, plus degrees turned at
        // NpcPlanTurnCostMetresPerDegree; a 2 m reverse with no turn costs 5.
        _npcSearchNodes[added].Cost = fromCost +
                                      Mathf.Abs(resultRun) * (resultRun < 0f ? 2.5f : 1f) +
                                      spun * NpcPlanTurnCostMetresPerDegree;
        _npcSearchNodes[added].Estimate = NpcHandleEstimate(result, resultYaw, _npcSearchTarget);
        // The parent index is stored as a short; the pool of 48 fits in it.
        _npcSearchNodes[added].Parent = (short)parent;
        _npcSearchNodes[added].Open = true;
        if (_npcSearchNodes[added].Estimate < _npcSearchNodes[_npcSearchBest].Estimate)
        {
            _npcSearchBest = added;
        }

        return complete;
    }

    // The feedback probe: proves one step of a manoeuvre clear and chains the
    // pose it reached, so the next step starts from the floor it stands on.
    private bool NpcPlanProbeServer(float fromX, float fromZ, float fromYaw,
        float toX, float toZ, float toYaw)
    {
        // Every probe step costs one unit of the per-tick search budget, so long manoeuvres use up
        // more of it.
        _npcSearchBudget--;
        float height = _npcProbeHasChain ? _npcProbeChain.y : _npcProbeBase.y;
        Vector3 from = new(fromX, height, fromZ);

        PayloadCartMotionMath.WheelContacts fromWheels;
        // Wheel contacts are reused from the chained or base pose when the start matches it within
        // 1 cm and 0.01 degrees; otherwise the ground is sampled again.
        if (_npcProbeHasChain &&
            (Vector3.ProjectOnPlane(from - _npcProbeChain, Vector3.up).sqrMagnitude < 0.0001f &&
             Mathf.Abs(Mathf.DeltaAngle(fromYaw, _npcProbeChainYaw)) < 0.01f))
        {
            fromWheels = _npcProbeChainWheels;
        }
        else if (Vector3.ProjectOnPlane(from - _npcProbeBase, Vector3.up).sqrMagnitude < 0.0001f &&
                 Mathf.Abs(Mathf.DeltaAngle(fromYaw, _npcProbeBaseYaw)) < 0.01f)
        {
            fromWheels = _npcProbeBaseWheels;
        }
        else
        {
            fromWheels = SampleNpcWheels(from, fromYaw);
        }

        // The pose origin is set only while CartPoseClear runs; the finally block clears it even
        // if the check throws.
        _npcHasPoseOrigin = true;
        _npcPoseOrigin = from;
        _npcPoseOriginWheels = fromWheels;
        bool clear;
        try
        {
            clear = CartPoseClear(new Vector3(toX, height, toZ), Quaternion.Euler(0f, toYaw, 0f), _npcCoupledActor);
        }
        finally
        {
            _npcHasPoseOrigin = false;
        }

        if (clear)
        {
            _npcProbeHasChain = true;
            _npcProbeChainYaw = toYaw;
            _npcProbeChainWheels = _npcPoseResultWheels;
            _npcProbeChain = new Vector3(toX, _npcPoseResultY, toZ);
        }
        else
        {
            // A refused step breaks the chain, so the next step starts again from the base height.
            _npcProbeHasChain = false;
        }

        return clear;
    }

    // The wheel contacts the cart would have at a pose.
    private PayloadCartMotionMath.WheelContacts SampleNpcWheels(Vector3 position, float yaw)
    {
        if (!PayloadCartGroundSampler.TrySampleCartGround(transform, position,
                Quaternion.Euler(0f, yaw, 0f), _groundSampleState,
                out PayloadCartGroundSampler.GroundSample ground))
        {
            // Unread wheel contacts stand for a pose with no sampled ground.
            return PayloadCartMotionMath.WheelContacts.Unread;
        }

        return ground.Wheels;
    }

    private void FinishNpcSearchServer(BlacksiteSoldierAI actor, BlacksiteSoldierAI.BlacksiteNavigator navigator)
    {
        _npcSearching = false;
        int terminal = _npcSearchBest;
        bool closed = _npcSearchNodes[terminal].Estimate <= 0.5f;
        bool arrives = closed ||
                       _npcSearchRootEstimate - _npcSearchNodes[terminal].Estimate >= 0.35f;

        // Index 0 is the cart's own pose; a search that never left it has nothing to install.
        if (arrives && terminal > 0)
        {
            InstallNpcPlan(terminal, navigator.Agent.areaMask);
            return;
        }

        // No candidate makes progress: remember the refused ground and try
        // a corridor around it.
        NoteNpcRefusedGround(transform.position, _npcSearchTarget);

        if (_npcSearchCorridor)
        {
            // The corridor detour itself was refused: remember its waypoint
            // instead of searching it again next tick.
            RememberNpcRefusedWaypoint(_npcSearchTarget);
            _npcHaulState = NpcHaulState.Blocked;
            _npcPlanRefusal = "corridorRefused";
            return;
        }

        // A direct search that fails falls back to a corridor search; a corridor search that fails
        // does not chain into another one.
        BeginNpcCorridorSearchServer(actor, navigator, _npcSearchGoal, "noPose");
    }

    // Commits the prefix that reaches the terminal pose, in drive order,
    // cut back to the plan capacity, once the route onward from its end
    // still proves.
    private void InstallNpcPlan(int terminal, int areaMask)
    {
        int length = 0;
        for (int walk = terminal; walk > 0; walk = _npcSearchNodes[walk].Parent)
        {
            length++;
        }

        // Excess nodes are trimmed from the far end, so the committed plan is the first
        // NpcPlanCapacity steps from the cart.
        for (int excess = length - NpcPlanCapacity; excess > 0; excess--)
        {
            terminal = _npcSearchNodes[terminal].Parent;
            length--;
        }

        // The route onward from the trimmed end must still prove; otherwise the whole plan is
        // discarded and the haul is left blocked.
        if (!PayloadCartRoute.Prove(
                _npcSearchNodes[terminal].Position,
                Quaternion.Euler(0f, _npcSearchNodes[terminal].Yaw, 0f),
                _npcSearchGoal,
                areaMask,
                _npcCartRouteScratch,
                transform,
                out string refusal))
        {
            _npcRouteComplete = false;
            _npcHaulState = NpcHaulState.Blocked;
            _npcPlanRefusal = refusal;
            return;
        }

        int slot = length;
        // Nodes are written from the end backward, so the walk from terminal to root fills the
        // slots in drive order.
        for (int walk = terminal; walk > 0 && slot > 0; walk = _npcSearchNodes[walk].Parent)
        {
            slot--;
            _npcPlanPositions[slot] = _npcSearchNodes[walk].Position;
            _npcPlanYaws[slot] = _npcSearchNodes[walk].Yaw;
            _npcPlanRuns[slot] = _npcSearchNodes[walk].Run;
        }

        _npcPlanCount = length;
        _npcPlanAt = 0;
        _npcHasPlan = true;
        _npcPlanTarget = _npcSearchTarget;
        _npcPlanGoal = _npcSearchGoal;
        _npcPlanCorridor = _npcSearchCorridor;
        _npcPlanRefusal = null;
        _npcNodeBestDistance = float.MaxValue;
        _npcNodeBestYawError = float.MaxValue;
        _npcNodeStalledFor = 0f;
        _npcHaulState = NpcHaulState.Following;
        // The pool is reset here, but search state is otherwise left as it is when installation is
        // refused.
        _npcSearchCount = 0;
        _npcSearchExpanded = 0;
        _npcSearchBest = 0;
    }

    // While ground is refused, looks for a waypoint that leads the cart
    // around it toward the goal and searches toward that waypoint instead.
    // Returns true when a detour was installed.
    private bool BeginNpcCorridorSearchServer(BlacksiteSoldierAI actor,
        BlacksiteSoldierAI.BlacksiteNavigator navigator, Vector3 goal, string refusal)
    {
        _npcPlanRefusal = refusal;
        _npcHaulState = NpcHaulState.Blocked;

        // A corridor is looked for only while refused ground is still remembered.
        if (Time.time >= _npcRefusedUntil)
        {
            return false;
        }

        // Corridor searches are limited to one per second, and that limit is set before the agent
        // and route checks below, so failed attempts are throttled too.
        if (Time.time - _npcCorridorSearchedAt < 1f)
        {
            return false;
        }

        _npcCorridorSearchedAt = Time.time;
        NavMeshAgent agent = navigator.Agent;
        if (agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return false;
        }

        // The whole route to the goal must still prove from the current pose before any detour
        // around refused ground is tried.
        if (!PayloadCartRoute.Prove(transform.position, transform.rotation, goal, agent.areaMask,
                _npcCartRouteScratch, transform, out string routeRefusal))
        {
            _npcRouteComplete = false;
            _npcPlanRefusal = routeRefusal;
            return false;
        }

        if (!TryFindNpcCoupledCorridor(actor, navigator, goal, out Vector3 waypoint))
        {
            return false;
        }

        BlacksiteDiagnostics.Log("Cargo",
            $"member={_npcPusherMember}, coupled corridor around refused ground at {_npcRefusedGround}" +
            $", waypoint={waypoint}, goal={goal} kept, radius={_npcRefusedRadius:0.00}.");

        StartNpcSearchServer(waypoint, goal, true);
        return true;
    }

    // Samples candidate waypoints to the side of the refused ground, first
    // with a wider lateral offset, and keeps the first one the operator can
    // occupy, whose legs to and from it prove, and which the cart can route to.
    private bool TryFindNpcCoupledCorridor(BlacksiteSoldierAI actor,
        BlacksiteSoldierAI.BlacksiteNavigator navigator, Vector3 goal, out Vector3 waypoint)
    {
        waypoint = Vector3.zero;
        Vector3 actorPosition = actor.transform.position;
        float goalDistance = Vector3.ProjectOnPlane(goal - actorPosition, Vector3.up).magnitude;
        if (goalDistance < 0.5f)
        {
            return false;
        }

        Vector3 awayDir = Vector3.ProjectOnPlane(actorPosition - _npcRefusedGround, Vector3.up);
        if (awayDir.sqrMagnitude < 0.01f)
        {
            awayDir = Vector3.ProjectOnPlane(actorPosition - goal, Vector3.up);
        }

        // The way out of the refused ground falls back from the ground to the goal, then to behind
        // the actor, when each direction is shorter than 0.1 m.
        awayDir = awayDir.sqrMagnitude < 0.01f ? -actor.transform.forward : awayDir.normalized;
        float goalSide = Vector3.Dot(
            Quaternion.AngleAxis(90f, Vector3.up) * awayDir,
            Vector3.ProjectOnPlane(goal - _npcRefusedGround, Vector3.up));
        // The detour goes on the goal's side of the refused ground; when the goal is nearly in
        // line, the side used last time is kept so the detour does not flip back and forth.
        float side = Mathf.Abs(goalSide) >= 0.05f ? Mathf.Sign(goalSide) : (_npcCorridorSide != 0f ? _npcCorridorSide : 1f);
        _npcCorridorSide = side;

        int legMask = navigator.CoupledAreaMask;

        float wantedLateral = _npcRefusedRadius + 0.9f;
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // The first pass offsets 2 m beyond the wanted lateral of refusal radius plus 0.9 m;
            // the second tries the tighter offset.
            float lateral = attempt == 0 ? wantedLateral + 2f : wantedLateral;

            for (int i = 0; i < NpcCorridorBearings.Length; i++)
            {
                Vector3 direction = Quaternion.AngleAxis(NpcCorridorBearings[i] * side, Vector3.up) * awayDir;
                Vector3 probe = actorPosition + direction * lateral;
                if (!NavMesh.SamplePosition(probe, out NavMeshHit hit, 1.5f, legMask))
                {
                    continue;
                }

                // Waypoints 1.96 m or more above or below the actor are skipped.
                if (Mathf.Abs(hit.position.y - actorPosition.y) >= 1.96f)
                {
                    continue;
                }

                if (IsNpcGroundRefused(hit.position))
                {
                    continue;
                }

                // Waypoints closer than 1.45 m to the actor are skipped, since they would hardly
                // lead around anything.
                if (Vector3.ProjectOnPlane(hit.position - actorPosition, Vector3.up).magnitude <
                    1.45f)
                {
                    continue;
                }

                if (IsNpcWaypointRefused(hit.position))
                {
                    continue;
                }

                // No corridor leg may lengthen the way to the goal by more
                // than its own lateral offset.
                if (Vector3.ProjectOnPlane(goal - hit.position, Vector3.up).magnitude >
                    goalDistance + lateral)
                {
                    continue;
                }

                if (!TelviVia.Escalations.BlacksiteRetrieval.BlacksitePhysicalStep.CanOccupy(
                        actor.transform, hit.position, MotionMask, TelviVia.Escalations.BlacksiteRetrieval.BlacksitePhysicalStep.IgnoreSquadBodies))
                {
                    continue;
                }

                // The leg to the waypoint is checked with 2 as its last argument and the leg
                // onward to the goal with 0.
                if (!NpcCorridorLegProves(navigator, actorPosition, hit.position,
                        2f))
                {
                    continue;
                }

                if (!NpcCorridorLegProves(navigator, hit.position, goal, 0f))
                {
                    continue;
                }

                // The waypoint must still be one of the cart's own routes.
                string refusal;
                // This proof overwrites the shared route scratch, so the route proven earlier is
                // no longer held in it.
                if (!PayloadCartRoute.Prove(transform.position, transform.rotation, hit.position,
                        navigator.Agent.areaMask, _npcCartRouteScratch, transform, out refusal))
                {
                    continue;
                }

                waypoint = hit.position;
                return true;
            }
        }

        return false;
    }
}
