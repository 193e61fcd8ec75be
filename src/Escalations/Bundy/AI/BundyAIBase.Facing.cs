/*
 * Keeps the enemy's body pose, facing and approach movement under control during actions, and
 * keeps the server's chainsaw contact state replicated to clients for sound and effects. A
 * paired-action root lock pins the transform and the NavMeshAgent to one pose until it is cleared,
 * and then the agent takes the body back. Manual facing picks one yaw source at a time: a turn
 * clip, the door-saw point, the committed lunge line or the live target. It turns
 * `agent.updateRotation` on or off to match. Sweep probes, flesh hits and external callers feed
 * one server-side contact, which a ClientRpc applies on clients as cut-loop voices and effects.
 * Runtime component references are re-resolved only when the reference gate allows it.
 */
#nullable disable

using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace TelviVia.Escalations.Bundy.AI
{
    public abstract partial class BundyAIBase : EnemyAI
    {
        // ----------------------------------------------------------------
        // PAIRED ACTION SCENE LOCKS
        // ----------------------------------------------------------------

        private void BeginPairedActionRootLock(Vector3 position, Quaternion rotation)
        {
            // Only finishers ground the root. They pass the first non-null of the finisher victim,
            // the grabbed target and the action target. Other action kinds keep the position
            // exactly as given.
            if (_actionKind == ActionKind.Finisher)
            {
                position = ResolveGroundedPairedRoot(position, _activeFinisherVictim ?? _grabbedTarget ?? _actionTarget);
            }

            // The active flag and the pose are stored before the maintain call, because that call
            // returns at once unless the lock is active. The body is therefore pinned on the same
            // call that starts the lock.
            _pairedActionRootLockActive = true;
            _pairedActionRootPosition = position;
            _pairedActionRootRotation = rotation;
            MaintainPairedActionRootLock();
        }

        /// <summary>
        /// Re-applies the stored pose on every call while the lock is active. Movement flags are
        /// cleared, the behaviour state is forced to idle and root motion is disabled, so neither
        /// the AI nor the animation can move the body off the pinned spot.
        /// </summary>
        private void MaintainPairedActionRootLock()
        {
            if (!_pairedActionRootLockActive)
            {
                return;
            }

            moveTowardsDestination = false;
            movingTowardsTargetPlayer = false;
            SetLocalBehaviourState(BehaviourStateIdle);
            if (creatureAnimator != null)
            {
                creatureAnimator.applyRootMotion = false;
            }

            transform.SetPositionAndRotation(_pairedActionRootPosition, _pairedActionRootRotation);

            if (agent == null || !agent.enabled)
            {
                return;
            }

            // With position and rotation updates off, the agent no longer writes to the transform.
            // Its simulated position is then stopped and moved onto the pinned point, which is
            // done only on the NavMesh, where nextPosition and isStopped are valid.
            agent.updatePosition = false;
            agent.updateRotation = false;
            if (agent.isOnNavMesh)
            {
                agent.isStopped = true;
                agent.nextPosition = _pairedActionRootPosition;
            }
        }

        /// <summary>
        /// Releases the lock and hands the transform back to the agent. Root motion stays off, and
        /// stopping distance goes back to StopDistance, because approach code may have lowered it.
        /// </summary>
        private void ClearPairedActionRootLock()
        {
            _pairedActionRootLockActive = false;
            _pairedActionRootPosition = Vector3.zero;
            _pairedActionRootRotation = Quaternion.identity;
            if (creatureAnimator != null)
            {
                creatureAnimator.applyRootMotion = false;
            }

            if (agent == null || !agent.enabled)
            {
                return;
            }

            agent.updatePosition = true;
            agent.updateRotation = true;
            agent.stoppingDistance = StopDistance;
            if (!agent.isOnNavMesh)
            {
                return;
            }

            // A squared distance of 0.25 is a 0.5 m gap. For example, a 0.3 m drift gives 0.09, so
            // the agent is only nudged, while a 1 m drift gives 1.0 and the agent is warped onto
            // the body.
            if ((agent.nextPosition - transform.position).sqrMagnitude > 0.25f)
            {
                agent.Warp(transform.position);
            }
            else
            {
                agent.nextPosition = transform.position;
            }

            // Dropping the path stops the agent from resuming a destination set before or during
            // the lock once it is unstopped.
            agent.ResetPath();
            agent.isStopped = false;
        }


        /// <summary>
        /// Checks the yaw sources in priority order and returns at the first one that applies. Each
        /// branch that finds no usable target, or finds the target out of range, turns agent
        /// rotation back on so the agent steers again. Only a target inside the facing distance
        /// turns agent rotation off and starts manual turning.
        /// </summary>
        private void UpdateManualTargetFacing()
        {
            if (!UsesManualTargetFacing || _pairedActionRootLockActive || _knockdownRootPinActive)
            {
                return;
            }

            // A live turn clip owns the body's yaw.
            if (IsTurnClipRootLockActive())
            {
                return;
            }

            // The door-saw point is faced by an instant snap with no turn-speed limit.
            if (_actionKind == ActionKind.DoorSaw)
            {
                FaceActionPoint(_doorSawFacePoint);
                return;
            }

            if (LungeAimActive)
            {
                MaintainCommittedLungeFacing();
                return;
            }

            // While the animator is in a turn state, the animation owns the yaw, and agent
            // rotation is left as it was.
            if (IsAnimatorInTurnState())
            {
                return;
            }

            // During a locked action the target is looked up within BasicAttackRange + 2 m.
            // Otherwise it is the current hunt target.
            PlayerControllerB target = IsActionLocked()
                ? ResolveLockedActionTarget(BasicAttackRange + 2f)
                : GetCurrentHuntTarget();
            if (!IsLivingPlayer(target))
            {
                if (agent != null && agent.enabled && !agent.updateRotation)
                {
                    agent.updateRotation = true;
                }

                return;
            }

            if (!IsActionLocked() && !CanUseLiveHuntTarget(target))
            {
                if (agent != null && agent.enabled && !agent.updateRotation)
                {
                    agent.updateRotation = true;
                }

                return;
            }

            // A locked action faces within BasicAttackRange + 3 m. For directional maneuvers the
            // pursuit distance widens to at least 1.8 times the attack start range, so a 2 m start
            // range gives at least 3.6 m.
            float facingDistance = IsActionLocked() ? BasicAttackRange + 3f : ManualPursuitFacingDistance;
            if (!IsActionLocked() && ShouldHoldFacingForDirectionalLocomotion())
            {
                facingDistance = Mathf.Max(facingDistance, GetBasicAttackStartRange(BasicAttackRange) * 1.8f);
            }

            float distance = Vector3.Distance(transform.position, target.transform.position);
            // While the enemy is moving in pursuit and facing-while-moving is off, the agent keeps
            // steering until the target is close. For example, with range 2 and lunge stop 1.5,
            // the threshold is max(2.35, 2.25), which is 2.35 m.
            if (!IsActionLocked() && !ManualPursuitFacingWhileMoving && IsLocomotionIntended() &&
                distance > Mathf.Max(BasicAttackRange + 0.35f, AttackLungeStopDistance + 0.75f))
            {
                if (agent != null && agent.enabled && !agent.updateRotation)
                {
                    agent.updateRotation = true;
                }

                return;
            }

            if (distance > facingDistance)
            {
                if (agent != null && agent.enabled && !agent.updateRotation)
                {
                    agent.updateRotation = true;
                }

                return;
            }

            // From here on the rotation is driven by hand, so the agent's own rotation is disabled
            // to stop the two fighting over the yaw.
            if (agent != null && agent.enabled && agent.updateRotation)
            {
                agent.updateRotation = false;
            }

            float turnSpeedDegrees = IsActionLocked() ? ManualActionTurnSpeedDegrees : ManualPursuitTurnSpeedDegrees;
            // The signed yaw is measured about world up between the current forward and the
            // unflattened offset to the target. Only its magnitude is compared with the turn-clip
            // threshold.
            float yawDelta = Vector3.SignedAngle(
                transform.forward,
                target.transform.position - transform.position,
                Vector3.up);
            // A large yaw in pursuit may start a turn clip. If that clip takes the root lock, the
            // manual turn is skipped; otherwise control falls through to the rate-limited turn.
            if (!IsActionLocked() && TurnClipsEnabled && TurnClipsCanInterruptMovement &&
                Mathf.Abs(yawDelta) >= TurnClipMinYawDegrees)
            {
                TryPlayPursuitTurnClip(target, distance, false);
                if (IsTurnClipRootLockActive())
                {
                    return;
                }
            }

            FaceActionTarget(target, turnSpeedDegrees);
        }

        /// <summary>
        /// Turns toward the stored lunge direction rather than the live target, so the body keeps
        /// to the committed line after the aim freezes. The yaw before and after the turn feed only
        /// the diagnostic log, which is throttled to one entry every 0.25 s.
        /// </summary>
        private void MaintainCommittedLungeFacing()
        {
            if (agent != null && agent.enabled && agent.updateRotation)
            {
                agent.updateRotation = false;
            }

            Vector3 committedDirection = GetCommittedAttackDirection();
            float yawBefore = Vector3.SignedAngle(transform.forward, committedDirection, Vector3.up);
            FaceActionDirection(committedDirection, ManualActionTurnSpeedDegrees);
            float yawAfter = Vector3.SignedAngle(transform.forward, committedDirection, Vector3.up);

            if (DebugLogs && Time.time >= _nextLungeFacingLogAt)
            {
                _nextLungeFacingLogAt = Time.time + 0.25f;
                LogDiagnostic(
                    $"BundyLungeFacing committedDirection={FormatVector(committedDirection)}, yawBefore={yawBefore:F1}, " +
                    $"yawAfter={yawAfter:F1}, agentUpdateRotation={(agent != null && agent.enabled ? agent.updateRotation.ToString() : "<n/a>")}, " +
                    $"activeWindow=({_attackActiveWindowStartAt - Time.time:F2},{_attackActiveWindowEndAt - Time.time:F2}), " +
                    $"attackIndex={_activeAttackIndex}");
            }
        }

        /// <summary>
        /// Always leaves a unit horizontal direction. If the point is within about 0.03 m on the
        /// flat, the current forward is used, and world forward is used if that is vertical too.
        /// The turn uses the commit turn speed.
        /// </summary>
        private void CommitLungeAim(Vector3 targetPoint)
        {
            _lungeTargetPoint = targetPoint;
            Vector3 direction = targetPoint - transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f)
            {
                direction = transform.forward;
                direction.y = 0f;
            }

            if (direction.sqrMagnitude < 0.001f)
            {
                direction = Vector3.forward;
            }

            _lungeAttackDirection = direction.normalized;
            _hasLungeAttackDirection = true;
            FaceActionDirection(_lungeAttackDirection, LungeCommitFacingTurnSpeedDegrees);
        }

        /// <summary>
        /// Resetting the log throttle lets the next lunge log on its first frame.
        /// </summary>
        private void ClearLungeAim()
        {
            _lungeTargetPoint = Vector3.zero;
            _lungeAttackDirection = Vector3.zero;
            _hasLungeAttackDirection = false;
            _nextLungeFacingLogAt = 0f;
        }

        /// <summary>
        /// Updates the aim only during Attack actions, while the aim has not frozen yet. A target
        /// almost straight above or below keeps the previous aim.
        /// </summary>
        private void MaintainLungeAimTracking(PlayerControllerB target)
        {
            if (_actionKind != ActionKind.Attack ||
                !IsLivingPlayer(target) ||
                IsLungeAimFrozen())
            {
                return;
            }

            Vector3 direction = target.transform.position - transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f)
            {
                return;
            }

            _lungeTargetPoint = target.transform.position;
            _lungeAttackDirection = direction.normalized;
            _hasLungeAttackDirection = true;
        }

        /// <summary>
        /// The aim counts as frozen for finisher lunges, without an active attack index, or with no
        /// positive impact delay. Otherwise it freezes once the impact delay times the commit
        /// fraction has passed: a 0.6 s delay with fraction 0.5 freezes it 0.3 s after the action
        /// starts.
        /// </summary>
        private bool IsLungeAimFrozen()
        {
            if (_finisherLungeActive || _activeAttackIndex < 0)
            {
                return true;
            }

            float impactDelay = EffectiveBasicAttackImpactDelay;
            if (impactDelay <= 0f)
            {
                return true;
            }

            float commitTime = impactDelay * AttackLungeCommitFraction;
            return Time.time - _actionStartedAt >= commitTime;
        }

        /// <summary>
        /// Returns true only when both directional locomotion and combat maneuvers are on, and the
        /// current behaviour is one of the five listed.
        /// </summary>
        private bool ShouldHoldFacingForDirectionalLocomotion()
        {
            if (!UsesDirectionalLocomotion || !UsesCombatManeuvers)
            {
                return false;
            }

            return _currentCombatBehavior is
                CombatBehavior.DirectChase or
                CombatBehavior.CircleLeft or CombatBehavior.CircleRight or
                CombatBehavior.Intercept or
                CombatBehavior.Backstep;
        }

        private void FaceActionTarget(PlayerControllerB target)
        {
            FaceActionTarget(target, ActionTurnSpeedDegrees);
        }

        /// <summary>
        /// Snaps at once with no rate limit. Points within 0.01 m on the flat are ignored, because
        /// they give no usable direction.
        /// </summary>
        private void FaceActionPoint(Vector3 point)
        {
            Vector3 direction = point - transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
            }
        }

        /// <summary>
        /// The turn is capped at turnSpeedDegrees times deltaTime. A negative speed clamps to zero,
        /// so the body does not turn. An infinite speed maps to 360 degrees, which is more than any
        /// turn can need.
        /// </summary>
        private void FaceActionDirection(Vector3 direction, float turnSpeedDegrees)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f)
            {
                return;
            }

            Quaternion desiredRotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
            // An infinite turn speed completes the turn in a single step.
            float maximumDegrees = float.IsPositiveInfinity(turnSpeedDegrees)
                ? 360f
                : Mathf.Max(0f, turnSpeedDegrees) * Time.deltaTime;
            transform.rotation = Quaternion.RotateTowards(
                transform.rotation,
                desiredRotation,
                maximumDegrees);
        }

        /// <summary>
        /// Works like the direction overload but aims at the living target's flat position. Targets
        /// within about 0.03 m on the flat are skipped.
        /// </summary>
        private void FaceActionTarget(PlayerControllerB target, float turnSpeedDegrees)
        {
            if (!IsLivingPlayer(target))
            {
                return;
            }

            Vector3 direction = target.transform.position - transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f)
            {
                return;
            }

            Quaternion desiredRotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
            transform.rotation = Quaternion.RotateTowards(
                transform.rotation,
                desiredRotation,
                Mathf.Max(0f, turnSpeedDegrees) * Time.deltaTime);
        }

        /// <summary>
        /// Chooses the destination and speed for closing on a target during an action. Attack
        /// lunges keep refreshing their aim until it freezes. The smart destination is used only
        /// outside lunges, and an obstacle-aware destination is the fallback.
        /// </summary>
        private void DriveActionApproach(PlayerControllerB target)
        {
            if (!AgentReadyForMovement() || !IsLivingPlayer(target))
            {
                return;
            }

            bool attackLunge = _lungeActive && !_finisherLungeActive;
            if (attackLunge)
            {
                MaintainLungeAimTracking(target);
            }

            Vector3 approachPoint = LungeAimActive ? _lungeTargetPoint : target.transform.position;
            if (!_lungeActive && TryGetSmartDestination(approachPoint, out Vector3 smartApproach))
            {
                approachPoint = smartApproach;
            }
            else
            {
                approachPoint = ResolveObstacleAwareDestination(approachPoint, target, !_lungeActive, true);
            }

            // The stop distance is the smaller of StopDistance and either the lunge stop distance
            // or the approach stop distance.
            float stopDistance = _lungeActive
                ? Mathf.Min(StopDistance, AttackLungeStopDistance)
                : Mathf.Min(StopDistance, ActionApproachStopDistance);
            // An attack lunge holds in place during the windup, when it is already within the
            // standoff plus tolerance, and after the aim freezes with the target inside the
            // standoff. Otherwise the destination is pulled back by the standoff, so the blade
            // arrives there and not the body: a point 3 m away with a 0.8 m standoff becomes 2.2 m
            // away.
            if (attackLunge)
            {
                float bladeStandoff = Mathf.Max(0f, AttackLungeBladeStandoff);
                float pointDistance = Vector3.Distance(transform.position, approachPoint);
                float windupHold = Mathf.Max(0f, EffectiveAttackLungeWindupHoldSeconds);
                if (windupHold > 0f && Time.time - _actionStartedAt < windupHold)
                {
                    HoldAgentWithoutReset();
                    return;
                }

                if (pointDistance <= bladeStandoff + LungeArrivalToleranceMeters)
                {
                    HoldAgentWithoutReset();
                    return;
                }

                if (IsLungeAimFrozen() &&
                    Vector3.Distance(transform.position, target.transform.position) <= bladeStandoff)
                {
                    HoldAgentWithoutReset();
                    return;
                }

                Vector3 directionToTarget = approachPoint - transform.position;
                directionToTarget.y = 0f;
                if (directionToTarget.sqrMagnitude > 0.0001f)
                {
                    approachPoint -= directionToTarget.normalized * bladeStandoff;
                }

                // The standoff has already been taken off the destination, so only the arrival
                // tolerance is left as the stop distance, with a 0.01 m floor.
                stopDistance = Mathf.Max(0.01f, LungeArrivalToleranceMeters);
            }

            float distance = Vector3.Distance(transform.position, approachPoint);
            // The 0.15 m of slack makes the agent hold rather than re-path at the edge of its stop
            // distance.
            if (distance <= stopDistance + 0.15f)
            {
                HoldAgentWithoutReset();
                return;
            }

            if (_finisherLungeActive)
            {
                agent.speed = AttackLungeSpeed;
            }
            else if (_lungeActive)
            {
                // Cover the remaining gap at the speed that arrives by the commit time,
                // capped by the lunge speed and by what the agent can brake from.
                float commitTime = EffectiveBasicAttackImpactDelay * AttackLungeCommitFraction;
                // The 0.05 s floor stops the division from blowing up or going negative once the
                // commit time has passed.
                float remainingSeconds = Mathf.Max(0.05f, commitTime - (Time.time - _actionStartedAt));
                float gapMeters = Mathf.Max(0f, distance - stopDistance);
                // The braking ceiling, sqrt(2·a·gap), is the speed from which acceleration a can
                // still stop within the gap. For example: commit at 0.3 s, 0.1 s elapsed, 2 m gap,
                // lunge speed 8, acceleration 32, run speed 4. That gives an arrival speed of 10,
                // a ceiling of about 11.3, a delivery speed of 8 and a floor of 6, so the clamp
                // yields 8.
                float brakingCeiling = Mathf.Sqrt(2f * Mathf.Max(
                    agent.acceleration,
                    AttackLungeSpeed * 4f) * gapMeters);
                float arrivalSpeed = gapMeters / remainingSeconds;
                float gapDeliverySpeed = Mathf.Min(AttackLungeSpeed, brakingCeiling);
                // Never slower than a fast run, so a retreating target is still closed on.
                float coveringFloor = Mathf.Min(RunSpeed * 1.5f, gapDeliverySpeed);
                agent.speed = Mathf.Clamp(arrivalSpeed, coveringFloor, gapDeliverySpeed);
            }
            else
            {
                // A spin advance uses plain walk speed, and other approaches scale it. Either way
                // the speed is at least 1.
                agent.speed = Mathf.Max(1f, IsSpinAdvanceActive() ? WalkSpeed : WalkSpeed * ActionApproachSpeedMultiplier);
            }

            agent.angularSpeed = AgentAngularSpeedDegrees;
            // Acceleration is only ever raised here. Lunges need at least four times the lunge
            // speed, which matches the figure used in the braking ceiling.
            agent.acceleration = _lungeActive
                ? Mathf.Max(agent.acceleration, AttackLungeSpeed * 4f)
                : Mathf.Max(agent.acceleration, AgentAcceleration);
            // During a lunge the facing code owns the rotation, so the agent must not turn the
            // body toward its path.
            if (_lungeActive)
            {
                agent.updateRotation = false;
            }

            agent.stoppingDistance = stopDistance;
            agent.isStopped = false;
            movingTowardsTargetPlayer = false;
            moveTowardsDestination = true;
            SetDestinationToPosition(approachPoint, false);
            // Locomotion intent is held for 0.35 s during lunges and for 0.2 s otherwise.
            HoldLocomotionIntent(_lungeActive || _finisherLungeActive ? 0.35f : 0.2f);
            SetLocalBehaviourState(BehaviourStateTracking);
        }


        /// <summary>
        /// External contacts carry no hold time and no impact flags. They have no time-based expiry
        /// and last until EndSawContact is called or another source replaces them.
        /// </summary>
        internal void BeginOrMoveSawContact(Vector3 point, Vector3 normal, BundySawContactMaterial material)
        {
            SetSawContactServer(
                SawContactSource.External,
                material,
                point,
                normal,
                0f,
                BundySawContactFlags.None);
        }

        /// <summary>Ends the running saw contact. Repeated calls are harmless.</summary>
        internal void EndSawContact(string reason)
        {
            // The contact state is reset and clients are told only when the sender reports that a
            // contact was ended and this peer is the server.
            if (!_sawContactSender.End() || !IsSawContactServer())
            {
                return;
            }

            _sawContactSource = SawContactSource.None;
            _sawContactHoldUntil = 0f;
            if (ShouldLog(BundyLogCategory.Combat, 1))
            {
                LogInfo(BundyLogCategory.Combat, 1, "saw contact end reason=" + reason);
            }

            if (IsSpawned)
            {
                // Clients receive zeroed material, point, normal and flags through the same RPC
                // that carries live contacts.
                SetSawContactClientRpc(0, Vector3.zero, Vector3.zero, 0);
            }
        }

        /// <summary>
        /// Classify the surface under the saw from the collider's tag and name, its physics
        /// material and its renderer's material.
        /// </summary>
        internal static BundySawContactMaterial ClassifySawSurface(Collider collider)
        {
            // A null collider still goes through the classifier with all-null inputs, so the
            // classifier alone picks the result for that case.
            if (collider == null)
            {
                return BundySawSurfaceClassifier.Classify(null, null, null, null);
            }

            PhysicMaterial physics = collider.sharedMaterial;
            // The renderer is searched from the collider's object upward. Shared materials are
            // read, so no per-renderer material copy is created.
            Renderer drawn = collider.GetComponentInParent<Renderer>();
            Material surface = drawn != null ? drawn.sharedMaterial : null;
            return BundySawSurfaceClassifier.Classify(
                collider.tag,
                collider.name,
                physics != null ? physics.name : null,
                surface != null ? surface.name : null);
        }

        /// <summary>
        /// Uses the recorded blade contact point when it belongs to this victim, and otherwise a
        /// point 0.9 m above the victim's root. The normal points from that chest point outward and
        /// falls back to back toward the enemy. The flesh hold makes the contact expire on time.
        /// </summary>
        private void BeginSawFleshContact(PlayerControllerB victim)
        {
            Vector3 fallback = victim.transform.position + Vector3.up * 0.9f;
            Vector3 point = _sawBladeContactVictim == victim ? _sawBladeContactPoint : fallback;
            Vector3 outward = point - fallback;

            SetSawContactServer(
                SawContactSource.Flesh,
                BundySawContactMaterial.Flesh,
                point,
                outward.sqrMagnitude > 0.0001f ? outward.normalized : -transform.forward,
                BundySawContactSender.FleshHoldSeconds,
                BundySawContactFlags.None);
        }

        private void SetSawContactServer(
            SawContactSource source,
            BundySawContactMaterial material,
            Vector3 point,
            Vector3 normal,
            float holdSeconds,
            BundySawContactFlags impactFlags)
        {
            if (!IsSawContactServer())
            {
                return;
            }

            // A contact without a material ends the running contact.
            if (material == BundySawContactMaterial.None)
            {
                EndSawContact("contact without a material");
                return;
            }

            // A change of source or any impact flag closes the sender's current contact first, so
            // the next update counts as a new contact.
            if (source != _sawContactSource || impactFlags != BundySawContactFlags.None)
            {
                _sawContactSender.End();
            }

            _sawContactSource = source;
            // A positive hold sets an expiry time. A zero hold stores 0, which
            // UpdateSawContactServer treats as having no time-based expiry.
            _sawContactHoldUntil = holdSeconds > 0f ? Time.time + holdSeconds : 0f;
            // The sender decides whether this update is worth sending. When it returns false,
            // nothing is replicated this time.
            if (!_sawContactSender.TryUpdate(material, point.x, point.y, point.z, Time.time, out BundySawContactFlags flags))
            {
                return;
            }

            // Impact flags from the caller are merged after the sender has set its own flags.
            flags |= impactFlags;
            if ((flags & BundySawContactFlags.NewContact) != 0 && ShouldLog(BundyLogCategory.Combat, 1))
            {
                LogInfo(
                    BundyLogCategory.Combat,
                    1,
                    $"saw contact begin source={source} material={material} point={FormatVector(point)} flags={flags}");
            }

            if (IsSpawned)
            {
                // Material and flags travel as bytes, so their enum values have to fit in a byte.
                SetSawContactClientRpc((byte)material, point, normal, (byte)flags);
            }
        }

        /// <summary>
        /// Timed contacts end once their hold expires. Untimed wall-impact contacts end when the
        /// stall clears, and other untimed sources stay until they are ended explicitly.
        /// </summary>
        private void UpdateSawContactServer()
        {
            if (!_sawContactSender.Active)
            {
                return;
            }

            if (_sawContactHoldUntil > 0f)
            {
                if (Time.time >= _sawContactHoldUntil)
                {
                    EndSawContact("hold expired");
                }

                return;
            }

            if (_sawContactSource == SawContactSource.WallImpact && !_sawStalled)
            {
                EndSawContact("saw stall ended");
            }
        }

        /// <summary>
        /// Runs at most once per sweep interval, on the server only. It is skipped when the blade
        /// window is inactive, the hitbox is missing, a wall impact can be resolved, or a source
        /// other than the sweep holds the contact.
        /// </summary>
        private void UpdateSawSweepProbe()
        {
            if (!_chainsawBladeWindowActive ||
                _chainsawBladeHitbox == null ||
                CanResolveChainsawWallImpact() ||
                (_sawContactSource != SawContactSource.None && _sawContactSource != SawContactSource.Sweep) ||
                Time.time < _nextSawSweepProbeAt ||
                !IsSawContactServer())
            {
                return;
            }

            _nextSawSweepProbeAt = Time.time + BundySawContactSender.SweepProbeIntervalSeconds;
            if (!_chainsawBladeHitbox.TryGetBladeSegment(
                    out Vector3 segmentStart,
                    out Vector3 segmentEnd,
                    out Bounds _))
            {
                return;
            }

            Vector3 delta = segmentEnd - segmentStart;
            float distance = delta.magnitude;
            if (distance < 0.01f)
            {
                return;
            }

            Vector3 direction = delta / distance;
            // The sphere cast fills a shared buffer whose hits come in no set order, so the loop
            // tracks the smallest distance itself. Each slot is cleared after it is read, so no
            // collider reference is left behind.
            int hitCount = Physics.SphereCastNonAlloc(
                segmentStart,
                SawSweepProbeRadius,
                direction,
                SawSweepHits,
                distance,
                GetWorldCollisionMask(),
                QueryTriggerInteraction.Ignore);

            float nearest = float.PositiveInfinity;
            Collider nearestCollider = null;
            Vector3 nearestPoint = Vector3.zero;
            Vector3 nearestNormal = -direction;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = SawSweepHits[i];
                SawSweepHits[i] = default;
                // Skips hits that are no nearer, colliders that do not block movement, and hits
                // whose surface point cannot be recovered.
                if (hit.distance >= nearest || !IsBundyMovementBlockingCollider(hit.collider) ||
                    !TryGetCastHitSurface(hit, segmentStart, direction, distance, out Vector3 surfacePoint, out Vector3 surfaceDirection))
                {
                    continue;
                }

                nearest = hit.distance;
                nearestCollider = hit.collider;
                nearestPoint = surfacePoint;
                nearestNormal = surfaceDirection.sqrMagnitude > 0.0001f
                    ? surfaceDirection.normalized
                    : -direction;
            }

            if (nearestCollider == null)
            {
                return;
            }

            // The surface class is cached for each collider and classified again only when the
            // nearest collider changes.
            if (nearestCollider != _sawSweepCollider)
            {
                _sawSweepCollider = nearestCollider;
                _sawSweepMaterial = ClassifySawSurface(nearestCollider);
            }

            // The sweep release hold lets the contact lapse unless later probes keep refreshing
            // it.
            SetSawContactServer(
                SawContactSource.Sweep,
                _sawSweepMaterial,
                nearestPoint,
                nearestNormal,
                BundySawContactSender.SweepReleaseSeconds,
                BundySawContactFlags.None);
        }

        /// <summary>
        /// Returns the hit point and normal as given when the hit distance is positive. Otherwise
        /// it recovers them from the collider itself.
        /// </summary>
        private static bool TryGetCastHitSurface(
            RaycastHit hit,
            Vector3 start,
            Vector3 direction,
            float castDistance,
            out Vector3 point,
            out Vector3 normal)
        {
            point = hit.point;
            normal = hit.normal;
            if (hit.distance > 0f)
            {
                return true;
            }

            // A cast that starts inside a collider returns distance zero. Use the closest point
            // for supported shapes, otherwise raycast the collider from behind the start.
            Collider collider = hit.collider;
            if (SupportsClosestPoint(collider))
            {
                point = collider.ClosestPoint(start);
                normal = start - point;
                if (normal.sqrMagnitude > 0.0001f)
                {
                    return true;
                }
            }

            // The ray starts castDistance plus the back-off behind the start and runs rayStart +
            // castDistance, so it ends castDistance past the start. For example, cast 1 m with a
            // 0.5 m back-off starts 1.5 m behind and runs 2.5 m.
            float rayStart = castDistance + CastHitBackOffMetres;
            if (collider.Raycast(new Ray(start - direction * rayStart, direction), out RaycastHit collidingHit, rayStart + castDistance))
            {
                point = collidingHit.point;
                normal = collidingHit.normal;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Collider.ClosestPoint works only for these primitive shapes and for convex mesh
        /// colliders.
        /// </summary>
        private static bool SupportsClosestPoint(Collider collider)
        {
            return collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider ||
                   (collider is MeshCollider meshCollider && meshCollider.convex);
        }

        /// <summary>
        /// The error is logged at most once per instance, so repeated calls on a client do not
        /// flood the log.
        /// </summary>
        private bool IsSawContactServer()
        {
            if (IsServer)
            {
                return true;
            }

            if (!_sawContactNonServerLogged)
            {
                _sawContactNonServerLogged = true;
                LogError("Saw contact ran on a non-server peer; nothing was sent.");
            }

            return false;
        }

        /// <summary>
        /// Runs on every client, the host included, so the server's own presentation goes through
        /// the same path.
        /// </summary>
        [ClientRpc]
        private void SetSawContactClientRpc(byte material, Vector3 point, Vector3 normal, byte flags)
        {
            ApplySawContactLocal(
                (BundySawContactMaterial)material,
                point,
                normal,
                (BundySawContactFlags)flags);
        }

        private void ApplySawContactLocal(
            BundySawContactMaterial material,
            Vector3 point,
            Vector3 normal,
            BundySawContactFlags flags)
        {
            if (isEnemyDead)
            {
                return;
            }

            // The wall-impact sound plays only when NewContact and Impact are both set, at a
            // random pitch between 0.92 and 1.06.
            if ((flags & (BundySawContactFlags.NewContact | BundySawContactFlags.Impact)) ==
                (BundySawContactFlags.NewContact | BundySawContactFlags.Impact))
            {
                PlayBundyAudioLocal(BundyAudioCue.ChainsawWallImpact, 0, 1f, Random.Range(0.92f, 1.06f));
            }

            // The envelope returns the voice index for this material, and a negative index means
            // no voice is started. A stalled flag is latched so the FX treats the motor as stopped
            // until the next crank.
            StartSawCutVoice(_sawCutEnvelope.Apply(material), material);
            if ((flags & BundySawContactFlags.Stalled) != 0)
            {
                _sawStallSeen = true;
            }

            _sawFx?.OnContact(material, point, normal, flags, Time.time);
        }

        /// <summary>
        /// A material without a cut clip stops that voice. A random start sample keeps repeated
        /// starts from sounding identical.
        /// </summary>
        private void StartSawCutVoice(int voice, BundySawContactMaterial material)
        {
            if (voice < 0)
            {
                return;
            }

            AudioClip cut = BundyAudioCatalog.GetSawCutClip(material);
            if (cut == null)
            {
                StopLoopLayer(_sawCutVoices[voice]);
                return;
            }

            EnsureLoopLayerSource(
                ref _sawCutVoices[voice],
                ResolveChainsawContactAudioSource(),
                BundyAudioProfile.SawContact);

            AudioSource source = _sawCutVoices[voice];
            if (source == null)
            {
                return;
            }

            StartLoopLayer(source, cut, loopSource: true, restart: true);
            source.timeSamples = Random.Range(0, cut.samples);
        }

        /// <summary>
        /// The volume follows the envelope gain while a voice has a material. Once the material is
        /// cleared, the first call silences the voice and a later call stops it.
        /// </summary>
        private void UpdateSawCutLoop(float deltaTime)
        {
            _sawCutEnvelope.Step(deltaTime);
            for (int voice = 0; voice < _sawCutVoices.Length; voice++)
            {
                AudioSource source = _sawCutVoices[voice];
                if (source == null || !source.isPlaying)
                {
                    continue;
                }

                if (_sawCutEnvelope.VoiceMaterial(voice) != BundySawContactMaterial.None)
                {
                    source.volume = SawCutLoopVolume * _sawCutEnvelope.VoiceGain(voice);
                }
                else if (source.volume > 0f)
                {
                    source.volume = 0f;
                }
                else
                {
                    source.Stop();
                }
            }
        }

        /// <summary>
        /// The effects presenter is created lazily, once, after the chainsaw prop is latched. The
        /// attempt flag blocks retries even if creation returns null, and the first pass only
        /// records the pull-start state.
        /// </summary>
        private void UpdateSawFx()
        {
            if (_sawFx == null)
            {
                if (_sawFxCreateAttempted || _latchedChainsawProp == null)
                {
                    return;
                }

                _sawFxCreateAttempted = true;
                _sawFx = BundySawFxPresenter.Create(_latchedChainsawProp, NetworkObjectId);
                _sawFxInPullStart = IsAnimatorInPullStart();
                return;
            }

            bool pullStart = IsAnimatorInPullStart();
            // A crank is the rising edge of the pull-start state, and it clears the latched stall.
            bool crankNow = pullStart && !_sawFxInPullStart;
            _sawFxInPullStart = pullStart;
            if (crankNow)
            {
                _sawStallSeen = false;
            }

            // The playing movement loop is the "the motor is live" signal.
            bool motorRunning = !isEnemyDead &&
                                !_sawStallSeen &&
                                _movementLoopAudioSource != null &&
                                _movementLoopAudioSource.isPlaying;
            _sawFx.Tick(Time.time, motorRunning, crankNow);
        }

        /// <summary>
        /// During a transition the next state is checked, so the pull-start is caught as soon as
        /// blending into it begins.
        /// </summary>
        private bool IsAnimatorInPullStart()
        {
            if (creatureAnimator == null || !creatureAnimator.isInitialized)
            {
                return false;
            }

            AnimatorStateInfo info = creatureAnimator.IsInTransition(0)
                ? creatureAnimator.GetNextAnimatorStateInfo(0)
                : creatureAnimator.GetCurrentAnimatorStateInfo(0);
            return info.shortNameHash == PullStartStateHash;
        }

        /// <summary>
        /// Stops voices 0 and 1 by index, resets the envelope to its default and drops the effects
        /// presenter, which lets UpdateSawFx build a new one only if its attempt flag is reset
        /// elsewhere.
        /// </summary>
        private void TearDownSawContactLocal()
        {
            StopLoopLayer(_sawCutVoices[0]);
            StopLoopLayer(_sawCutVoices[1]);
            _sawCutEnvelope = default;
            _sawFx?.TearDown();
            _sawFx = null;
            _sawStallSeen = false;
        }

        /// <summary>
        /// An array with fewer than two states is replaced. A missing current state is then taken
        /// at the stored index, clamped into range.
        /// </summary>
        private void EnsureInstanceBehaviourStates()
        {
            if (enemyBehaviourStates == null || enemyBehaviourStates.Length < 2)
            {
                enemyBehaviourStates = CreateSafeBehaviourStates();
            }

            if (currentBehaviourState == null && enemyBehaviourStates.Length > 0)
            {
                currentBehaviourState = enemyBehaviourStates[
                    Mathf.Clamp(currentBehaviourStateIndex, 0, enemyBehaviourStates.Length - 1)];
            }
        }

        /// <summary>
        /// The gate is given whether all references are present, along with the current time, and
        /// decides whether a full resolve runs now.
        /// </summary>
        private void ResolveRuntimeReferences()
        {
            if (_referenceGate.ShouldResolve(RuntimeReferencesPresent(), Time.time))
                ResolveRuntimeReferencesNow();
        }

        private void InvalidateRuntimeReferences()
        {
            _referenceGate.Invalidate();
        }

        // Everything ResolveRuntimeReferencesNow would touch is non-null and bound.
        private bool RuntimeReferencesPresent()
        {
            return creatureAnimator != null &&
                   _footstepEventsController != null &&
                   agent != null &&
                   _chainsawBladeHitbox != null &&
                   _chainsawBladeHitbox.owner == this &&
                   _chainsawBladeHitbox.bladeRoot != null &&
                   eye != null &&
                   _audioAnchorsLatched &&
                   AudioAnchorLatchStillValid() &&
                   _footstepAudioSource != null &&
                   _footstepVanillaProfileApplied &&
                   _audioMixerRoutingApplied &&
                   _audioLateTick != null &&
                   _doorOpener != null &&
                   _runtimeBodyHitbox != null;
        }

        /// <summary>
        /// Fills each missing reference from the children and then runs the ensure steps.
        /// MarkResolved comes last, so the gate records the time only after every step has run.
        /// </summary>
        private void ResolveRuntimeReferencesNow()
        {
            if (creatureAnimator == null)
            {
                creatureAnimator = GetComponentInChildren<Animator>(true);
            }

            // When the animator changes, the parameter presence cache is set back to -1 for each
            // entry, so each parameter is looked up again on the new animator.
            if (_parameterCacheAnimator != creatureAnimator)
            {
                _parameterCacheAnimator = creatureAnimator;
                _hasSpeedParameter = _hasMoveXParameter = _hasMoveYParameter = _hasFallingParameter =
                    _hasSprintingParameter = -1;
            }

            EnsureLocomotionFootstepEvents();

            if (agent == null)
            {
                agent = GetComponentInChildren<NavMeshAgent>(true);
            }

            if (agent != null)
            {
                // The agent is registered with the smart-pathing bridge on every resolve, not just
                // when it is first found.
                BundySmartPathingBridge.TryRegisterSmartAgent(agent);
            }

            if (_chainsawBladeHitbox == null)
            {
                _chainsawBladeHitbox = GetComponentInChildren<BundyChainsawBladeHitbox>(true);
            }

            // Reconfigure the blade hitbox so its owner and root point at this instance.
            if (_chainsawBladeHitbox != null)
            {
                _chainsawBladeHitbox.Configure(this, _chainsawBladeHitbox.bladeRoot);
            }

            if (eye == null)
            {
                // The eye is found by that exact name among the direct children.
                eye = transform.Find("EyeTransform");
            }

            EnsureAudioSourceAnchors();
            EnsureFootstepAudioSource();
            TryApplyVanillaMovementAudioProfile();
            EnsureAudioMixerRouting();
            EnsureAudioLateTick();
            EnsureDoorOpener();
            EnsureRuntimeBodyHitbox();
            _referenceGate.MarkResolved(Time.time);
        }
    }
}
