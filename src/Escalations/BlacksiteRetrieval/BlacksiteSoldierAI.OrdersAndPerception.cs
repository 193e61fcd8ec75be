/*
 * Runs a squad member's server-side orders, facing, ship boarding, entrance crossings and
 * perception. The director hands each member order to ExecuteSquadOrder, which runs
 * ExecuteSquadOrderCore and drops the idle action only when that run produced a new Moving or
 * Arrived verdict. The core picks one route by order type: player response, extract or board,
 * dwell, leader follow, interior traversal, objective approach, or a plain destination. It records
 * an owed facing that ContinueOrderFacing re-checks on later calls. Entrance crossings move the
 * agent or the pushed cart, flip the outside state and start a settle pause. PerceiveServer writes
 * this member's sightings into the shared world model.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using TelviVia.Bootstrap;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    /// <summary>
    /// Network-backed AI for a Blacksite Retrieval team member. The server decides patrol, combat, magazine use,
    /// baton handling, and fire discipline; clients mirror the visible state and play animations/effects.
    /// </summary>
    public sealed partial class BlacksiteSoldierAI : EnemyAI, IVisibleThreat, ISwitchOperator
    {
        /// <summary>Snaps the agent onto the NavMesh near <paramref name="origin"/> through the navigator.</summary>
        private void SnapToNavMesh(Vector3 origin, float maxDistance)
        {
            // Forwards to the navigator, which owns the agent's placement.
            Navigator.SnapToNavMesh(origin, maxDistance);
        }


        /// <summary>Returns the nearest NavMesh point within <paramref name="maxDistance"/>, or
        /// <paramref name="origin"/> itself when none is found.</summary>
        private static Vector3 ResolveNavMeshPosition(Vector3 origin, float maxDistance)
        {
            // SamplePosition searches a sphere of radius maxDistance over all NavMesh areas and
            // returns false when no surface lies within it.
            if (NavMesh.SamplePosition(origin, out NavMeshHit hit, maxDistance, NavMesh.AllAreas))
            {
                return hit.position;
            }

            // When no point is found, the origin comes back unchanged, so callers always get a
            // point but cannot tell whether it lies on the NavMesh.
            return origin;
        }

        private bool ExecuteSquadOrder(BlacksiteSquadDirector director, BlacksiteMemberOrder memberOrder)
        {
            // When the order produced a new motion verdict that is either empty or an arrival, the idle action
            // belonging to the previous order is released.
            BlacksiteNavigator.BlacksiteMotionOwner motionOwner = Navigator.Motion;
            // The sequence is read before the core runs; a different value afterwards shows that
            // the core issued a fresh verdict during this call.
            long verdictAtEntry = motionOwner.VerdictSeq;
            bool moving = ExecuteSquadOrderCore(director, memberOrder);
            // An unchanged sequence, or a new verdict with any other outcome, leaves the current
            // idle action in place.
            if (motionOwner.VerdictSeq != verdictAtEntry
                && (motionOwner.LastOutcome == BlacksiteMotionOutcome.Moving
                    || motionOwner.LastOutcome == BlacksiteMotionOutcome.Arrived))
            {
                ClearIdleAction();
            }

            // The return value is the core's answer only; clearing the idle action does not change
            // it.
            return moving;
        }

        private bool ExecuteSquadOrderCore(BlacksiteSquadDirector director, BlacksiteMemberOrder memberOrder)
        {
            // Records the frame in which this order was last applied.
            _approachOrderFrame = Time.frameCount;
            // Facing is reset on every order. Only branches that call SetOrderFacing set it again,
            // so follow, interior traversal, extraction, operator objective approach and
            // cross-side responses leave the member with no order facing.
            _orderFacing = OrderFacing.None;
            // Entrance endpoints are pulled before routing so that entrance use reads the
            // director's current generation.
            SyncEntranceFromDirector(director);
            // The patrol alert is kept only while the order carries Guard duty; an order with no
            // duty kind or any other kind ends it.
            if (!memberOrder.HasDutyKind || memberOrder.DutyKind != BlacksiteJobKind.Guard)
            {
                Navigator.EndPatrolAlert();
            }

            // Pace is stored, and logged, only when it differs from the last order's pace.
            if (_orderPace != memberOrder.Pace)
            {
                _orderPace = memberOrder.Pace;
                if (BlacksiteDiagnostics.Enabled)
                {
                    BlacksiteDiagnostics.Log("Member",
                        $"member={_index}, pace={_orderPace}, current={CurrentPace}, " +
                        $"speed={BlacksitePatrolPolicy.AgentSpeed(CurrentPace):0.00}.");
                }
            }

            // The tolerance is recorded on every order, even when it is unchanged.
            Navigator.RecordOrderArrivalTolerance(memberOrder.ArrivalTolerance);
            // A missing approach profile releases the previous one so it cannot carry over from an
            // earlier order.
            if (memberOrder.Approach.HasValue)
            {
                Navigator.ApplyApproachProfile(memberOrder.Approach);
            }
            else
            {
                Navigator.ReleaseApproachProfile();
            }

            // The interaction is interrupted only on the first response order after a non-response
            // order. A run of consecutive response orders interrupts once, because the flag below
            // remembers the previous order's value.
            if (memberOrder.IsPlayerResponse && !_playerResponseInterrupt)
            {
                _interactionCoordinator?.Interrupt("reported player contact");
            }
            _playerResponseInterrupt = memberOrder.IsPlayerResponse;

            BlacksiteSquadOrderKind kind = memberOrder.SquadOrder.Kind;
            // The order, formation and operator flag are logged only when one of them changes.
            if (BlacksiteDiagnostics.Enabled
                && (!_diagnosticOrderInitialized
                    || _lastDiagnosticOrderKind != kind
                    || _lastDiagnosticFormation != memberOrder.SquadOrder.Formation
                    || _lastDiagnosticInteractionOperator != memberOrder.IsInteractionOperator))
            {
                _diagnosticOrderInitialized = true;
                _lastDiagnosticOrderKind = kind;
                _lastDiagnosticFormation = memberOrder.SquadOrder.Formation;
                _lastDiagnosticInteractionOperator = memberOrder.IsInteractionOperator;
                BlacksiteDiagnostics.Log("Member",
                    $"member={_index}, role={_tacticalRole}, slot={FormationSlot}, order={kind}, " +
                    $"formation={memberOrder.SquadOrder.Formation}, operator={memberOrder.IsInteractionOperator}, " +
                    $"destination={memberOrder.Destination}.");
            }

            if (memberOrder.IsPlayerResponse)
            {
                // A player response always cancels extraction to the ship.
                _extractingToShip = false;
                // A response target on the other side of the facility wall is reached by crossing from outside;
                // response facing applies only when the target lies on the member's own side.
                bool preserveSquadMove = memberOrder.TargetOutside != isOutside;
                // Example: a member outside with the target inside has preserveSquadMove true and
                // isOutside true, so it routes through a crossing. A member inside with the target
                // outside also has preserveSquadMove true but takes the throttled destination and
                // owes no facing.
                BlacksiteMotionVerdict responseVerdict = isOutside && preserveSquadMove
                    ? Navigator.SetCrossingDestination(memberOrder.Destination, memberOrder.IssuerTag)
                    : SetDestinationThrottled(memberOrder.Destination, true, issuer: memberOrder.IssuerTag);
                // Same-side responses also owe response facing, which applies once the member is
                // within arrival tolerance.
                if (!preserveSquadMove)
                {
                    SetOrderFacing(OrderFacing.Response, memberOrder);
                }
                return responseVerdict.MotionUnderway();
            }

            // Extract and Board orders skip dwell, follow and every later branch.
            if (kind == BlacksiteSquadOrderKind.Extract || kind == BlacksiteSquadOrderKind.Board)
            {
                return UpdateExtractionRoute(director, memberOrder);
            }

            _extractingToShip = false;
            // An active dwell answers true without issuing a destination, so no new verdict is
            // produced and the idle action stays. The dwell facing is owed instead.
            if (Navigator.InDwell)
            {
                SetOrderFacing(OrderFacing.Dwell, memberOrder);
                return true;
            }

            // The planner keys follow orders by this member's NetworkObjectId; a mission without
            // objectives skips the follow check.
            if (TryGetMission(out var mission)
                && mission.Objectives != null
                && mission.Objectives.Planner.TryGetFollowOrder(NetworkObjectId, out var leaderOrder))
            {
                // Keep following the leader's exact destination.
                BlacksiteMotionVerdict followVerdict = Navigator.RequestFollow(leaderOrder.Follow, memberOrder.IssuerTag);
                return followVerdict.MotionUnderway();
            }

            // With an unresolved goal, goalResolved is false and the route stays on the member's
            // current side whatever goalOutside reports.
            if (director.MemberRequiresInteriorTraversal(this))
            {
                bool goalOutside = BlacksiteObjectiveManifestController.BlacksiteSquadPlanner.GoalOutside(memberOrder, out bool goalResolved);
                // A resolved goal on the other side is reached by a crossing; otherwise the route stays pinned to
                // the member's current world.
                BlacksiteMotionVerdict routeVerdict = goalResolved && goalOutside != isOutside
                    ? Navigator.SetCrossingDestination(memberOrder.Destination, memberOrder.IssuerTag)
                    : Navigator.SetDestinationThrottled(
                        memberOrder.Destination, true, issuer: memberOrder.IssuerTag);
                return routeVerdict.MotionUnderway();
            }

            // Only the interaction operator routes to the coordinator's objective point. Other
            // members, or a failed lookup, fall through to the plain destination with arrival
            // facing.
            if (kind == BlacksiteSquadOrderKind.OverrideObjective
                || kind == BlacksiteSquadOrderKind.InspectObjective
                || kind == BlacksiteSquadOrderKind.ApproachObjective)
            {
                if (memberOrder.IsInteractionOperator
                    && TryGetMission(out var approachMission)
                    && _interactionCoordinator != null
                    && _interactionCoordinator.TryGetMissionObjectiveDestination(approachMission, out Vector3 approachDestination))
                {
                    // This path returns without setting any order facing.
                    return SetDestinationThrottled(approachDestination, true, issuer: memberOrder.IssuerTag).MotionUnderway();
                }
            }

            // Default route: the order's own destination, followed by arrival facing once within
            // tolerance.
            BlacksiteMotionVerdict destinationVerdict = SetDestinationThrottled(memberOrder.Destination, true, issuer: memberOrder.IssuerTag);
            SetOrderFacing(OrderFacing.Arrival, memberOrder);
            return destinationVerdict.MotionUnderway();
        }

        /// <summary>Records which facing this member owes for the given order and applies it right away.</summary>
        private void SetOrderFacing(OrderFacing facing, in BlacksiteMemberOrder order)
        {
            // A copy of the order is kept so that later calls to ContinueOrderFacing can re-check
            // distance and facing targets after the order call has returned.
            _orderFacing = facing;
            _orderFacingOrder = order;
            // Applied at once; if the member has not arrived yet, this call does nothing and a
            // later call takes over.
            ContinueOrderFacing();
        }

        /// <summary>
        /// Re-evaluates the owed facing on each call. None matches no case and does nothing, so the
        /// member keeps whatever heading it has.
        /// </summary>
        internal void ContinueOrderFacing()
        {
            switch (_orderFacing)
            {
                case OrderFacing.Dwell:
                    // Dwell facing holds only while the navigator is still dwelling; once the
                    // dwell ends, it lapses without clearing _orderFacing.
                    if (!Navigator.InDwell)
                    {
                        return;
                    }

                    FaceHoldPoint(_orderFacingOrder.PreferredFacing);
                    return;

                case OrderFacing.Response:
                    // Distance is horizontal only. Example: a tolerance of 0.5 with the member 0.8
                    // away returns without turning, however large the height difference is.
                    if (HorizontalDistance(transform.position, _orderFacingOrder.Destination) > _orderFacingOrder.ArrivalTolerance)
                    {
                        return;
                    }

                    FaceHoldPoint(_orderFacingOrder.PreferredFacing);
                    return;

                case OrderFacing.Arrival:
                    if (HorizontalDistance(transform.position, _orderFacingOrder.Destination) > _orderFacingOrder.ArrivalTolerance)
                    {
                        // Away from the destination, the patrol look flag is cleared each call, so
                        // any patrol look is rebuilt after arrival.
                        _hasPatrolLook = false;
                        return;
                    }

                    // A required approach facing takes precedence and uses FacePoint directly,
                    // skipping the clearance check and caching in FaceHoldPoint.
                    if (_orderFacingOrder.Approach.RequiresFacing)
                    {
                        // A door or console that must be faced.
                        FacePoint(_orderFacingOrder.Approach.FacingPoint);
                        return;
                    }

                    // An outside ship guard on its guard duty looks along its patrol line; everyone else faces
                    // the preferred facing point.
                    FaceHoldPoint(_orderFacingOrder.HasDutyKind
                        && _orderFacingOrder.DutyKind == BlacksiteJobKind.Guard
                        && IsShipGuard
                        && isOutside
                            ? PatrolLookPoint(_orderFacingOrder.Destination, _orderFacingOrder.PreferredFacing)
                            : _orderFacingOrder.PreferredFacing);
                    return;
            }
        }

        /// <summary>Faces a hold point, recomputing the look only when the point or the member has moved, and
        /// settling onto a clear room-side look where the direct one is blocked.</summary>
        private void FaceHoldPoint(Vector3 point)
        {
            // The cached look is rebuilt only when the requested point or the member has moved
            // more than 1.45 horizontally. Example: a point that shifts 1 unit reuses the old
            // result, while walking 2 units recomputes it.
            if (HorizontalDistance(_holdLookFor, point) > 1.45f
                || HorizontalDistance(_holdLookFrom, transform.position) > 1.45f)
            {
                // _holdLook starts as the direct point; TryRoomSideLook writes its own choice into
                // it only when the direct look is not clear.
                _holdLookFor = _holdLook = point;
                _holdLookFrom = transform.position;
                _holdLookClear = BlacksiteIdlePolicy.IsClearLook(LookClearance(point - transform.position))
                    || TryRoomSideLook(point, out _holdLook);
            }

            // When neither look is clear, the member does not turn, and that blocked result stays
            // cached until one of the 1.45 thresholds is crossed.
            if (_holdLookClear)
            {
                FacePoint(_holdLook);
            }
        }

        private bool UpdateExtractionRoute(BlacksiteSquadDirector director, BlacksiteMemberOrder memberOrder)
        {
            // Once boarded, the member reports motion as underway and issues no further route.
            if (_boardedShip)
            {
                return true;
            }

            _extractingToShip = true;
            Vector3 target = memberOrder.Destination;
            // The ship destination is reissued on every call, Board orders included, so the member
            // keeps closing in while boarding waits.
            BlacksiteMotionVerdict verdict = Navigator.SetDestinationThrottled(target, true, issuer: memberOrder.IssuerTag);
            BlacksiteSquadOrder order = memberOrder.SquadOrder;
            // Boarding is tried only for a Board order, on navigator arrival, and within 1.96
            // vertically. Example: a member that has arrived horizontally but stands 2.5 below the
            // target keeps routing.
            if (order.Kind != BlacksiteSquadOrderKind.Board
                || !Navigator.HasArrived(target)
                || Mathf.Abs(transform.position.y - target.y) > 1.96f)
            {
                // Clearing both refusal fields means a later refusal is logged again as new.
                _boardingRefusal = _boardingRefusalReported = null;
                return verdict.MotionUnderway();
            }

            // A refusal keeps the member routing to the ship and records the director's reason.
            if (!director.NotifyMemberBoarded(this, out string refusal))
            {
                NoteBoardingRefusal(refusal);
                return verdict.MotionUnderway();
            }

            _boardingRefusal = _boardingRefusalReported = null;
            if (TryGetMission(out var mission) && mission.Objectives != null)
            {
                // This path does not set _boardedShip; CompleteBoardCrossingServer sets it after
                // the director accepts.
                Navigator.TryBoardShip(mission.Objectives.Ship);
            }

            return true;
        }

        internal void CompleteBoardCrossingServer()
        {
            // Repeat calls after boarding, and calls for a dead member or one without a mission,
            // return early without side effects.
            if (!IsServerAuthority() || isEnemyDead || _boardedShip
                || !TryGetMission(out BlacksiteRetrievalMissionController mission))
            {
                return;
            }

            // The cart is delivered before the director check.
            mission.Objectives?.LoadCarriedByBoardCrossingServer(this);
            // With no director, the cart has still been loaded but the member is not marked as
            // boarded.
            BlacksiteSquadDirector director = mission.SquadDirector;
            if (director == null)
            {
                return;
            }

            // The director is asked again here; a refusal leaves _boardedShip false and is only
            // recorded.
            if (!director.NotifyMemberBoarded(this, out string refusal))
            {
                NoteBoardingRefusal(refusal);
                return;
            }

            _boardingRefusal = _boardingRefusalReported = null;
            _boardedShip = true;
            AnnounceBoarded(); // after the director accepts
            Navigator.ClearPath();
            // Fire is held for the trip once the member counts as boarded.
            _combatController?.HoldFireForTravel();
            // The pose byte is written only when the boarded bit is missing, which avoids
            // reassigning the same value to the network variable.
            if ((_poseFlags.Value & BoardedPoseFlag) == 0)
            {
                _poseFlags.Value = (byte)(_poseFlags.Value | BoardedPoseFlag);
            }

            ApplyBoardedVisualState(true);
        }

        private void NoteBoardingRefusal(string refusal)
        {
            // The latest reason and decision count are stored on every refusal, even when logging
            // is suppressed.
            _boardingRefusal = refusal;
            _boardingRefusalDecision = Brain.Decisions;
            // Logging is throttled. The reason last reported is never logged again until the
            // fields are cleared, and a different reason waits out the 5-second window. Example:
            // reason A at time 10 logs and sets the next slot to 15, while reason B at time 12 is
            // stored but not logged.
            if (refusal == _boardingRefusalReported || Time.time < _nextBoardingRefusalLog)
            {
                return;
            }

            _boardingRefusalReported = refusal;
            _nextBoardingRefusalLog = Time.time + 5f;
            BlacksiteDiagnostics.Log("Extraction", $"member={MemberIndex}, boarding refused, reason={refusal}");
        }

        private bool IsEntranceTransitionActive()
        {
            // True while the coordinator runs an Entrance interaction, or during the settle window
            // after a teleport whose end has not yet been logged.
            return (_interactionCoordinator != null
                    && _interactionCoordinator.ActiveKind == BlacksiteInteractionKind.Entrance)
                || (_entranceSettleLogPending && Time.time < _entranceSettleUntil);
        }

        private void SyncEntranceFromDirector(BlacksiteSquadDirector director)
        {
            // The director's generation counter gates the copy, so endpoints are copied only when
            // the director has published new ones. A null director leaves the cached values in
            // place.
            if (director == null || _entranceGeneration == director.EntranceGeneration)
            {
                return;
            }

            _entranceGeneration = director.EntranceGeneration;
            _outsideMainEntrance = director.OutsideMainEntrance;
            _insideMainEntrance = director.InsideMainEntrance;
            _chosenEntranceId = director.ChosenEntranceId;
        }

        private void BeginEntranceSettlePause(string reason)
        {
            // The door pause and the settle window use the same length, so both end together.
            PauseForDoorInteraction(EntrancePostTeleportSettleSeconds);
            _entranceSettleUntil = Time.time + EntrancePostTeleportSettleSeconds;
            _entranceSettleLogPending = true;
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Blacksite] Soldier {_index} entrance settle start. reason={reason}, " +
                $"hold={EntrancePostTeleportSettleSeconds:0.00}s, position={transform.position}.");
        }

        private void MaybeLogEntranceSettleComplete()
        {
            // Logs the settle end once, on the first call after the window expires, and clears the
            // pending flag that IsEntranceTransitionActive also reads.
            if (!_entranceSettleLogPending || Time.time < _entranceSettleUntil)
            {
                return;
            }

            _entranceSettleLogPending = false;
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Blacksite] Soldier {_index} entrance settle end. position={transform.position}.");
        }

        /// <summary>The first entry into the facility notes squad progress; every entry marks the member as inside.</summary>
        private void BeginInteriorSweepAfterEntrance(string reason)
        {
            // NoteSquadProgress runs only on the first entry; later entries only reset the flag
            // and log.
            if (!HasEnteredFacility)
            {
                _squadDirector?.NoteSquadProgress();
            }

            HasEnteredFacility = true;
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Blacksite] Soldier {_index} joined the squad interior route after entrance use. " +
                $"reason={reason}, position={transform.position}.");
        }

        internal void NotifyTeleported()
        {
            // Sampling baselines move to the new position, time and yaw. Smoothed velocity, speed
            // and the animator floats below are zeroed, so motion and turning restart from rest at
            // the arrival point.
            Navigator.NotifyTeleported();
            _strollRawMoveX = 0f;
            _strollRawMoveZ = 0f;
            _hasFacingTarget = false;
            _lastPosition = transform.position;
            _lastAnimationSampleTime = Time.time;
            _unpresentedAnimationSeconds = 0f;
            _lastAnimationYaw = transform.eulerAngles.y;
            _smoothedPlanarVelocity = Vector3.zero;
            _currentMoveSpeed = 0f;
            TrySetFloat(MoveSpeedHash, 0f);
            TrySetFloat(SpeedHash, 0f);
            TrySetFloat(PlanarVelocityXHash, 0f);
            TrySetFloat(PlanarVelocityYHash, 0f);
            TrySetFloat(MoveXHash, 0f);
            TrySetFloat(MoveZHash, 0f);
            TrySetFloat(TurnRateHash, 0f);
            TrySetFloat(TurnAngleHash, 0f);
        }

        private void CompleteWorldTransferServer(string reason, bool worldChanged)
        {
            // The destination is dropped on every transfer, including one that ends on the same
            // side.
            Navigator.InvalidateDestination(clearPosition: true);
            // Navigator, coordinator and planner bookkeeping runs only when the member actually
            // switched between outside and inside.
            if (worldChanged)
            {
                Navigator.NoteWorldChanged();
                _interactionCoordinator?.NoteWorldTransferred();
                if (TryGetMission(out BlacksiteRetrievalMissionController transferMission) && transferMission.Objectives != null)
                {
                    transferMission.Objectives.Planner.NoteMemberCrossedWorld(this, reason);
                }
            }

            // A fresh decision is requested before the settle pause begins.
            RequestDecision(BlacksiteDecisionCause.Transfer);
            BeginEntranceSettlePause(reason);
        }

        private bool TryUseBestEntranceTeleport(Vector3 reference, bool isEntranceToBuilding, int entranceId, string reason)
        {
            // The fourth argument is entranceId >= 0, so a negative id turns that option off. A
            // null result makes TryUseSmartEntranceTeleport return false.
            EntranceTeleport entrance = BlacksiteEntranceInteraction.FindBestEntrance(
                reference,
                isEntranceToBuilding,
                entranceId,
                entranceId >= 0,
                int.MinValue);
            return TryUseSmartEntranceTeleport(entrance, reason);
        }

        internal bool TryUseSmartEntranceTeleport(EntranceTeleport entrance, string reason)
        {
            // Without an entrance or a coordinator, nothing starts and the call reports failure.
            if (entrance == null || _interactionCoordinator == null)
            {
                return false;
            }

            // Entering the building targets the inside main entrance; leaving it targets the outside fire exit.
            Vector3 structuralTarget = entrance.isEntranceToBuilding ? _insideMainEntrance : _outsideFireExit;
            return _interactionCoordinator.TryBeginEntrance(entrance, structuralTarget, reason);
        }

        internal bool TransferThroughEntranceServer(EntranceTeleport entrance, string reason, out string refusal)
        {
            // Only the server moves members; other callers get a refusal reason and no state
            // changes.
            if (!IsServerAuthority())
            {
                refusal = "not the server authority";
                return false;
            }

            if (entrance == null)
            {
                refusal = "entrance is null";
                return false;
            }

            try
            {
                // On failure, the resolver supplies the refusal text.
                if (!BlacksiteEntranceInteraction.TryResolveExitEndpoint(entrance, out EntranceTeleport exitEntrance, out Vector3 exitEndpoint, out refusal))
                {
                    return false;
                }

                // The exit surface is the exit's entrancePoint when set, otherwise its transform
                // position.
                Vector3 exitSurface = GetEntrancePoint(exitEntrance);
                Vector3 exitForward = BlacksiteEntranceInteraction.ExitForward(exitEntrance);
                Contracts.Payload.PayloadCartController cart = Contracts.Payload.PayloadContract.ActiveCart;
                // A cart crossing happens only when the active cart is being pushed by this
                // member.
                bool crossingWithCart = cart != null && cart.IsPushedBy(this);
                // The exit forward is flattened onto the horizontal plane so the arrival rotation
                // has no pitch.
                Quaternion exitFacing = Quaternion.LookRotation(Vector3.ProjectOnPlane(exitForward, Vector3.up).normalized);
                bool arrivalOutside = BlacksiteWorld.AfterUsing(entrance);
                // Example: a member outside using an entrance whose far side is inside has
                // arrivalOutside false and isOutside true, so worldChanged is true.
                bool worldChanged = arrivalOutside != isOutside;

                if (crossingWithCart)
                {
                    // Cart crossing binds the arrival endpoint ahead of the exit so soldier and cart arrive together.
                    exitEndpoint = ResolveNavMeshPosition(exitSurface + exitForward * CrouchFastMoveExitDelaySeconds, 1f);
                }

                if (crossingWithCart)
                {
                    // The cart moves itself and the member together, and its refusal reason is
                    // returned unchanged.
                    if (!cart.TryCrossPortalServer(
                        this, entrance.entranceId, arrivalOutside, exitEndpoint, exitFacing, out refusal))
                    {
                        return false;
                    }
                }
                else if (!Navigator.TryTransferTo(exitEndpoint))
                {
                    refusal = $"the agent cannot bind at the exit endpoint {exitEndpoint:F2}";
                    ContractsBootstrap.Log?.LogInfo(
                        $"[MoonContracts.Blacksite] Soldier {_index} refused paired entrance " +
                        $"{entrance.entranceId} for {reason}: {refusal}.");
                    return false;
                }

                // The side switches only after a successful bind, so every earlier refusal leaves
                // the member's side and AI nodes unchanged.
                SetOutsideState(arrivalOutside);
                Navigator.SetRotation(exitFacing);

                // The planner hears of the crossing only when the side changed; fromOutside is the
                // opposite of the arrival side.
                if (worldChanged && TryGetMission(out BlacksiteRetrievalMissionController entranceMission) && entranceMission.Objectives != null)
                {
                    entranceMission.Objectives.Planner.NoteMemberCrossing(
                        this, GetEntrancePoint(entrance), entrance.entranceId, fromOutside: !arrivalOutside);
                }

                CompleteWorldTransferServer(reason, worldChanged);
                // Arriving inside starts the interior sweep; arriving outside requests a squad
                // voice line instead.
                if (!arrivalOutside)
                {
                    BeginInteriorSweepAfterEntrance(reason);
                }
                else
                {
                    RequestSquadVoice(
                        BlacksiteVoiceEvent.TacticalAction, false, false, 0, SupportBurstFireChance, false, false);
                }

                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.Blacksite] Soldier {_index} traversed paired entrance " +
                    $"{entrance.entranceId} one-at-a-time for {reason}; " +
                    $"outside={arrivalOutside}, endpoint={exitEndpoint}.");
                // Returning false here happens after the crossing has already completed and the
                // side has switched, so false does not mean the member stayed where it was.
                if (_agent != null && _agent.enabled && _agent.isOnNavMesh)
                {
                    return true;
                }

                refusal = $"crossed, but the agent did not bind to the NavMesh at {exitEndpoint:F2}";
                return false;
            }
            catch (Exception ex)
            {
                // Any exception becomes a refusal, and LogGate.Once keeps this warning to a single
                // log entry per key.
                refusal = "exception: " + ex.Message;
                if (ZENRIRIXCore.Diagnostics.LogGate.Once("Contracted.Blacksite.entranceTransfer"))
                {
                    ContractsBootstrap.Log?.LogWarning(
                        $"[MoonContracts.Blacksite] Paired entrance traversal failed for {reason}: " +
                        $"{ex.GetType().Name}: {ex.Message}; soldier {_index} stays on its side and the " +
                        "entrance task fails; later failures this round are not logged.");
                }

                return false;
            }
        }

        private void SetOutsideState(bool outside)
        {
            // SetEnemyOutside is tried first; if it throws, the flag is set directly so the
            // member's side still changes.
            try
            {
                SetEnemyOutside(outside);
            }
            catch
            {
                isOutside = outside;
            }

            // isOutside is set again after the try, so it holds the requested side on both paths.
            isOutside = outside;
            if (RoundManager.Instance != null)
            {
                // The AI node set switches with the side; a null or empty array for that side
                // keeps the current nodes.
                GameObject[] nodes = outside
                    ? RoundManager.Instance.outsideAINodes
                    : RoundManager.Instance.insideAINodes;
                if (nodes != null && nodes.Length > 0)
                {
                    allAINodes = nodes;
                }
            }
        }

        private static Vector3 GetEntrancePoint(EntranceTeleport entrance)
        {
            // A null entrance yields the world origin.
            if (entrance == null)
            {
                return Vector3.zero;
            }

            return entrance.entrancePoint != null ? entrance.entrancePoint.position : entrance.transform.position;
        }

        /// <summary>Updates only this member's tactical role after a squad casualty; the change travels to
        /// clients through the spawn state.</summary>
        internal bool ApplyReassignedTacticalRoleServer(BlacksiteSoldierTacticalRole role)
        {
            // Returns false when called off the server, when the member is dead, or when the spawn
            // state is unconfigured or marked dead.
            if (!IsServerAuthority() || isEnemyDead || !_spawnState.Value.IsConfigured
                || _spawnState.Value.IsDead)
            {
                return false;
            }

            // An unchanged role returns true without writing anything to the network.
            if (_tacticalRole == role)
            {
                return true;
            }

            // The state is read, changed and written back as a whole so the network variable
            // receives a new value.
            BlacksiteSoldierSpawnState state = _spawnState.Value;
            state.TacticalRoleValue = (byte)role;
            _spawnState.Value = state;
            _tacticalRole = role;
            // The name uses a one-based index: index 0 with role X becomes BlacksiteRetrieval_X_1.
            name = $"BlacksiteRetrieval_{_tacticalRole}_{_index + 1}";

            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Blacksite] Soldier {_index} reassigned to {role} after a squad casualty.");
            return true;
        }

        internal void JoinPerception(BlacksiteSquadDirector director, int slot)
        {
            // This director and slot are used for perception and, after transport loss, as the
            // fallback world source.
            _perceptionDirector = director;
            PerceptionSlot = slot;
        }

        internal bool TryGetWorld(out BlacksiteWorldModel world)
        {
            // Only the server has a world. The member's own squad director comes first; the
            // perception director is used only once transport is lost.
            world = null;
            if (!IsServerAuthority())
            {
                return false;
            }

            if (TryGetSquadDirector(out BlacksiteSquadDirector director))
            {
                world = director.World;
            }
            else if (_transportLost && _perceptionDirector != null)
            {
                world = _perceptionDirector.World;
            }

            return world != null;
        }

        internal bool IsAware
        {
            // Aware means a world is available and holds any threat.
            get { return TryGetWorld(out BlacksiteWorldModel world) && world.HasThreat; }
        }

        internal bool DroneAttackedSquad
        {
            get
            {
                // Clients always read false, and the fallback source is used only after transport
                // loss, the same way as in TryGetWorld.
                if (!IsServerAuthority())
                {
                    return false;
                }

                if (TryGetSquadDirector(out BlacksiteSquadDirector director))
                {
                    return director.DroneAttackedSquad;
                }

                return _transportLost && _perceptionDirector != null && _perceptionDirector.DroneAttackedSquad;
            }
        }

        internal void PerceiveServer(BlacksiteWorldModel world, float now)
        {
            int slot = PerceptionSlot;
            // A negative slot means the member has not joined perception, so no record is touched.
            if (world == null || slot < 0)
            {
                return;
            }

            // Unconfigured, uninitialized or boarded members, and any whose lifecycle disallows
            // combat, do not perceive anything.
            bool perceives = _initialized
                && _spawnState.Value.IsConfigured
                && !HasBoardedShip
                && AllowsCombatLifecycle;
            if (perceives)
            {
                // A known threat or combat intent widens the vision cone.
                float threshold = world.HasThreat
                        || (_combatController != null && _combatController.HasCombatIntent)
                    ? AlertedVisionDotThreshold
                    : VisionDotThreshold;
                PerceivePlayers(world, slot, threshold, now);
                PerceiveEnemies(world, slot, threshold, now);
                PerceiveDrone(world, slot, threshold, now);
            }

            // Records this member saw in earlier passes but not this one arm their grace window.
            ReleaseUnseen(world, slot, now);
            if (!perceives)
            {
                return;
            }

            // Drone attacks, hazard rows and the combat target change are processed only by a
            // perceiving member.
            NoteDroneAttackServer(world, now);
            ObserveHazardRowsServer(world, now);
            NoteCombatTargetServer();
        }

        /// <summary>Requests a new decision whenever a combat target appears or disappears.</summary>
        private void NoteCombatTargetServer()
        {
            // Edge-triggered: the decision is requested only when target presence flips. Example:
            // false to true requests once, and steady true requests nothing.
            bool hasTarget = TryFindCombatTarget(out _, out _) || TryFindDroneTarget(out _);
            if (hasTarget == _passCombatTarget)
            {
                return;
            }

            _passCombatTarget = hasTarget;
            RequestDecision(BlacksiteDecisionCause.World);
        }

        /// <summary>Sees players across the whole team. Each member keeps only its own sighting record, so a
        /// squadmate's earlier sighting reads false here until this member has seen the player itself.</summary>
        private void PerceivePlayers(BlacksiteWorldModel world, int slot, float threshold, float now)
        {
            // Without a round instance or a player list, this pass sees no players.
            PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (players == null)
            {
                return;
            }

            Vector3 myPosition = transform.position;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                if (!CanConsiderPlayer(player))
                {
                    continue;
                }

                // Range is 3D distance from the member's position, not from the eye.
                float distance = Vector3.Distance(myPosition, player.transform.position);
                if (distance > MaxAggroRange)
                {
                    continue;
                }

                ulong playerId = player.NetworkObjectId;
                // previouslySeen covers this slot only; another member's sighting of the same
                // player does not count.
                bool previouslySeen = world.TryGet(playerId, out BlacksiteWorldRow previous)
                    && previous.SeenByMember(slot);
                bool visible = EvaluatePlayerSight(
                    player, distance, previouslySeen, threshold, out float dot, out string visionPurpose);
                // Grace is considered only for a player this member saw before who is not visible
                // now, measured from this slot's last sighting time.
                bool graceHeld = !visible && previouslySeen
                    && BlacksiteSightPolicy.HeldByGrace(false, previous.MemberSawAt(slot), now);
                string diagnosisTarget = null;
                if (BlacksiteDiagnostics.Enabled)
                {
                    diagnosisTarget = BlacksiteDiagnosticFormat.Target(player);
                    // A NaN dot means sight evaluation did not measure one; it is then computed
                    // here for diagnostics only.
                    if (float.IsNaN(dot))
                    {
                        dot = MeasureViewDot(GetPlayerAimPoint(player));
                    }

                    BlacksitePerceptionDiagnostics.NoteSighting(
                        MemberIndex, NetworkObjectId, diagnosisTarget, visible, distance, dot,
                        "visual", visionPurpose, grace: graceHeld);
                }

                if (visible)
                {
                    // The outside flag passed for players is the opposite of isInsideFactory.
                    BlacksiteWorldChange change = world.Saw(
                        playerId, player, BlacksiteWorldClass.Player, player.transform.position,
                        !player.isInsideFactory, NetworkObjectId, slot, now);
                    NoteWorldChange(world, playerId, change);
                    NoteOwnSight(playerId, previouslySeen, change);
                    if (diagnosisTarget != null)
                    {
                        BlacksitePerceptionDiagnostics.NoteContact(
                            MemberIndex, NetworkObjectId, diagnosisTarget, "visual", distance, exact: true);
                    }

                    continue;
                }

                // A player not seen and not held by grace may still be heard.
                if (!graceHeld && now - _lastStimulusTime >= CrouchFastMoveExitDelaySeconds && CanHearPlayer(player, distance))
                {
                    // The stimulus time is captured so the comparison below can tell whether the
                    // reaction updated it.
                    float lastReactionTime = _lastStimulusTime;
                    ReactToStimulusServer(BlacksiteSoldierReactionKind.Noise, player.transform.position,
                        attackerClientId: ulong.MaxValue, broadcastToSquad: true);
                    // A reaction that was not taken records nothing.
                    if (_lastStimulusTime != lastReactionTime)
                    {
                        NoteWorldChange(world, playerId, world.Heard(
                            playerId, player, BlacksiteWorldClass.Player, player.transform.position,
                            !player.isInsideFactory, NetworkObjectId, now));
                    }
                }
            }
        }

        /// <summary>Sees Witnesses and hostile monsters across the whole team. Escort objectives stay invisible to
        /// this path.</summary>
        private void PerceiveEnemies(BlacksiteWorldModel world, int slot, float threshold, float now)
        {
            // Without a round instance or a spawned list, no enemies are seen.
            var enemies = RoundManager.Instance != null ? RoundManager.Instance.SpawnedEnemies : null;
            if (enemies == null)
            {
                return;
            }

            Vector3 myPosition = transform.position;
            Vector3 eye = GetEyePosition();
            for (int i = 0; i < enemies.Count; i++)
            {
                EnemyAI enemy = enemies[i];
                if (!CanSightEnemy(enemy))
                {
                    continue;
                }

                float distance = Vector3.Distance(myPosition, enemy.transform.position);
                if (distance > EnemyVisionRange)
                {
                    continue;
                }

                ulong enemyId = enemy.NetworkObjectId;
                bool known = world.TryGet(enemyId, out BlacksiteWorldRow previous);
                // A stored class is trusted only from a Live-source row; unknown or other-source
                // rows count as Monster.
                BlacksiteWorldClass knownClass = known && previous.Source == BlacksiteWorldSource.Live
                    ? previous.Class
                    : BlacksiteWorldClass.Monster;
                // The escort check applies only to Monster-class targets, so a row already classed
                // as something else skips it.
                if (knownClass == BlacksiteWorldClass.Monster && BlacksiteThreatAdapterRegistry.IsEscortObjective(enemy))
                {
                    continue;
                }

                // The aim is one unit above the enemy's pivot, measured from the eye.
                Vector3 toEnemy = enemy.transform.position + Vector3.up - eye;
                // Targets within 0.1 units of the eye are skipped before normalizing a near-zero
                // vector.
                if (toEnemy.sqrMagnitude <= 0.01f)
                {
                    continue;
                }

                float dot = Vector3.Dot(transform.forward, toEnemy.normalized);
                // Line of sight is tested only inside the cone, because the && short-circuits.
                bool visible = dot >= threshold && HasLineOfSight(enemy);
                string diagnosisTarget = BlacksiteDiagnostics.Enabled ? BlacksiteDiagnosticFormat.Target(enemy) : null;
                if (diagnosisTarget != null)
                {
                    BlacksitePerceptionDiagnostics.NoteSighting(
                        MemberIndex, NetworkObjectId, diagnosisTarget, visible, distance, dot, "visual");
                }

                // Unlike players, enemies get no grace hold and no hearing check in this pass.
                if (!visible)
                {
                    continue;
                }

                bool previouslySeen = known && previous.SeenByMember(slot);
                BlacksiteWorldChange change = world.Saw(
                    enemyId, enemy, knownClass, enemy.transform.position,
                    enemy.isOutside, NetworkObjectId, slot, now);
                NoteWorldChange(world, enemyId, change);
                NoteOwnSight(enemyId, previouslySeen, change);
                // Witness class is reached only through a known Live row. An AnnouncedMask of zero
                // means no member has announced this witness yet, so the sighting line plays once
                // for the squad.
                if (knownClass == BlacksiteWorldClass.Witness && previous.AnnouncedMask == 0u)
                {
                    previous.Announce(slot);
                    AnnounceWitnessSighted();
                }
                else if (knownClass == BlacksiteWorldClass.Monster && diagnosisTarget != null)
                {
                    BlacksitePerceptionDiagnostics.NoteContact(
                        MemberIndex, NetworkObjectId, diagnosisTarget, "visual", distance, exact: true);
                }
            }
        }

        private void PerceiveDrone(BlacksiteWorldModel world, int slot, float threshold, float now)
        {
            // Baton users never sight the drone, and nothing is recorded when the bridge reports
            // no drone, no targetable drone, or one that fails the reach gates.
            if (UsesBaton || !BlacksiteCourierDroneBridge.TryGetDrone(out Vector3 dronePosition, out bool outside, out _, out _)
                || !BlacksiteCourierDroneBridge.IsTargetable() || !DronePassesReachGates(dronePosition, outside))
            {
                return;
            }

            float distance = Vector3.Distance(transform.position, dronePosition);
            // Range is checked against the drone's position, while the cone and sight use its aim
            // point.
            if (distance > MaxAggroRange || !BlacksiteCourierDroneBridge.TryGetAimPoint(out Vector3 dronePoint))
            {
                return;
            }

            Vector3 toDrone = dronePoint - GetEyePosition();
            if (toDrone.sqrMagnitude <= 0.01f)
            {
                return;
            }

            float dot = Vector3.Dot(transform.forward, toDrone.normalized);
            bool visible = dot >= threshold && HasDroneLineOfSight(dronePoint);
            if (BlacksiteDiagnostics.Enabled)
            {
                BlacksitePerceptionDiagnostics.NoteSighting(
                    MemberIndex, NetworkObjectId, "drone", visible, distance, dot, "visual");
            }

            if (!visible)
            {
                return;
            }

            // The drone is passed with a null object and stored under this fixed id, the same id
            // that NoteDroneAttackServer uses, so sight and attack evidence share one row.
            const ulong droneId = ulong.MaxValue - 1;
            bool previouslySeen = world.TryGet(droneId, out BlacksiteWorldRow row) && row.SeenByMember(slot);
            BlacksiteWorldChange change = world.Saw(
                droneId, null, BlacksiteWorldClass.Drone, dronePosition, !outside, NetworkObjectId, slot, now);
            NoteWorldChange(world, droneId, change);
            NoteOwnSight(droneId, previouslySeen, change);
        }

        /// <summary>Records a drone attack on this member once per attack, as heard evidence at the drone's
        /// position, and has the combat controller answer the attacker.</summary>
        private void NoteDroneAttackServer(BlacksiteWorldModel world, float now)
        {
            // Edge detection: only a false-to-true change of the recent-attack flag counts.
            // Example: true on three passes in a row counts once, on the first.
            bool attackedNow = BlacksiteCourierDroneBridge.HasRecentlyAttacked(this);
            bool newAttack = attackedNow && !_droneAttackMarked;
            _droneAttackMarked = attackedNow;
            if (!newAttack || !BlacksiteCourierDroneBridge.IsTargetable()
                || !BlacksiteCourierDroneBridge.TryGetDrone(out Vector3 dronePosition, out bool outside, out _, out _))
            {
                return;
            }

            const ulong droneId = ulong.MaxValue - 1;
            // The attack is stored as heard evidence at the drone's current position rather than
            // as a sighting.
            NoteWorldChange(world, droneId, world.Heard(
                droneId, null, BlacksiteWorldClass.Drone, dronePosition, !outside,
                NetworkObjectId, now));
            RequestDecision(BlacksiteDecisionCause.Stimulus);
            // The combat controller is created if needed before it is told about the attacker.
            EnsureCombatController();
            _combatController.NotifyImmediateDroneAttacker();
        }
    }
}
