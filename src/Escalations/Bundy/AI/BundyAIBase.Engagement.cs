/*
 * Runs the enemy's engagement decisions. These cover a battery-sabotage route toward a ship point
 * when a target at the ship can't be reached, and switching between the primary target and a
 * temporary non-target interrupt ("Pursuit 0"). They also cover the reaction to a target's death,
 * and an attack gate that chooses a forced-critical finisher approach, a dummy finisher or a basic
 * attack. The methods share _pursuitMode, targetPlayer, _primaryTarget, _pursuitZeroTarget and
 * _batterySabotageRouteActive, so the order of writes matters. Ship battery state is read and
 * changed only through BundyShipSystemsBridge. A finisher runs in stages:
 * BeginForcedCriticalFinisherApproach opens a timed Finisher action,
 * MaintainForcedCriticalFinisherApproach steers to a front slot on each call, and BeginFinisher
 * starts once slot distance, facing and root snap are all within tolerance.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.Bundy.AI
{
    public abstract partial class BundyAIBase
    {
        /// <summary>
        /// Returns true when it handled this tick (driving the route or waiting on the door opener)
        /// and false when the caller should fall through to other behaviour. The checks run in
        /// order: Stranger shelter, then whether a sabotage target is active, then any interrupt
        /// player, then the action lock, then the destination. Each early exit therefore outranks
        /// the ones after it.
        /// </summary>
        private bool TryRunBatterySabotageRoute()
        {
            bool sheltered = IsStrangerTargetShelteredInClosedShip();
            // Under Stranger targeting the siege lasts only while the shelter check holds.
            // Otherwise the route ends with the most specific reason
            // GetStrangerBatterySiegeExitReason can find.
            if (_strangerTargetingActive && !sheltered)
            {
                ExitBatterySabotageRoute(GetStrangerBatterySiegeExitReason());
                return false;
            }
            // Forcing is tried first, so a blocked ship target can arm a sabotage target before
            // the bridge is asked whether one is active. Because of short-circuiting,
            // IsBatterySabotageTargetActive is consulted only when forcing did not happen.
            if (!TryForceBatterySabotageForBlockedShipTarget() && !BundyShipSystemsBridge.IsBatterySabotageTargetActive(this))
            {
                ExitBatterySabotageRoute("battery broke");
                return false;
            }

            PlayerControllerB interruptTarget;
            // Interrupt players are considered only outside Stranger targeting. The route flag is
            // cleared directly rather than through ExitBatterySabotageRoute, so the siege-stop
            // hook and exit log are not run on this path.
            if (!_strangerTargetingActive && BundyShipSystemsBridge.TryGetBatterySabotageInterruptTarget(this, out interruptTarget))
            {
                _batterySabotageRouteActive = false;
                // A released interrupt clears both the bridge record and the player target, then
                // falls through so the route resumes in the same tick. An unreleased one diverts
                // into pursuit and ends the route tick.
                if (BundyShipSystemsBridge.ShouldReleaseBatterySabotageInterrupt(this, interruptTarget))
                {
                    BundyShipSystemsBridge.ClearBatterySabotageInterrupt(this);
                    ClearBatterySabotagePlayerTarget(interruptTarget);
                }
                else
                {
                    EnterBatterySabotageInterrupt(interruptTarget);
                    return false;
                }
            }

            // Runs after interrupt handling, so a diversion can still be entered while an action
            // is locked, but no route movement is issued until the lock ends.
            if (IsActionLocked()) return false;

            // Drops only targetPlayer and resets the mode to PrimaryStalk. _primaryTarget is kept
            // so stalking can resume once the route ends.
            ClearBatterySabotagePlayerTarget(null, preservePrimaryTarget: true);

            Vector3 destination;
            if (!BundyShipSystemsBridge.TryGetBatterySabotageDestination(this, out destination))
            {
                ExitBatterySabotageRoute("battery broke");
                return false;
            }
            // While the door opener is working a switch or approaching a door saw, the route
            // issues no new destination but still reports the tick as handled.
            // _batterySabotageRouteActive keeps whatever value it already had.
            if (_doorOpener != null && (_doorOpener.IsWorkingSwitch || _doorOpener.IsApproachingDoorSaw))
            {
                RunBaseAIIntervalIfSafe();
                return true;
            }

            DriveBatterySabotageDestination(destination);

            RunBaseAIIntervalIfSafe();
            return true;
        }

        /// <summary>
        /// Forces a sabotage target when the relevant player (the Stranger target under Stranger
        /// targeting, otherwise the primary) is alive, at the ship, and either passes the shelter
        /// check or has no direct access line. When the shelter check passes, the access-line test
        /// is skipped entirely.
        /// </summary>
        private bool TryForceBatterySabotageForBlockedShipTarget()
        {
            bool sheltered = IsStrangerTargetShelteredInClosedShip();
            if (_strangerTargetingActive && !sheltered) return false;

            PlayerControllerB target = _strangerTargetingActive ? _strangerTarget : _primaryTarget;
            if (!IsLivingPlayer(target) || !PlayerIsAtShip(target)) return false;
            if (!sheltered && HasDirectAccessLineToPlayer(target)) return false;

            bool wasSiege = _batterySabotageRouteActive;
            bool forced = BundyShipSystemsBridge.TryForceBatterySabotageTarget(this);
            // Logs on the first force of a siege, or when an already running siege has passed its
            // throttle time. Example: with a 5 s interval, a force at t=10 logs and sets the next
            // allowed log to t=15, so repeated forces at t=11 to t=14 stay silent.
            if (forced && (!wasSiege || Time.time >= _nextBatterySabotageForcedLogAt))
            {
                _nextBatterySabotageForcedLogAt = Time.time + BatterySabotageDiagnosticIntervalSeconds;
                LogInfo("Battery sabotage forced: target " + PlayerLabel(target) + " is at the ship with no direct access line.");
            }
            return forced;
        }

        /// <summary>
        /// Clears the flag on every call, but the animation-stop hook and debug log run only on a
        /// change from active to inactive. Repeated exits therefore do nothing further.
        /// </summary>
        private void ExitBatterySabotageRoute(string reason)
        {
            bool wasActive = _batterySabotageRouteActive;
            _batterySabotageRouteActive = false;
            if (!wasActive) return;

            OnBatterySiegeAnimationStopped();
            if (DebugLogs) LogInfo("[BundySiege] route exited reason=" + reason);
        }

        /// <summary>
        /// Reasons are tested in priority order: death, then leaving the ship, then open hangar
        /// doors. "battery broke" is the fallback when none apply. The door check is skipped when
        /// StartOfRound.Instance is null.
        /// </summary>
        private string GetStrangerBatterySiegeExitReason()
        {
            if (!IsLivingPlayer(_strangerTarget)) return "target died";
            if (!PlayerIsAtShip(_strangerTarget)) return "target left ship";
            if (StartOfRound.Instance != null && !StartOfRound.Instance.hangarDoorsClosed) return "doors opened";
            return "battery broke";
        }

        /// <summary>
        /// Counts either the hangar ship room or the elevator flag as being at the ship, and never
        /// counts a player that fails IsLivingPlayer.
        /// </summary>
        private bool PlayerIsAtShip(PlayerControllerB player)
        {
            return IsLivingPlayer(player) && (player.isInHangarShipRoom || player.isInElevator);
        }

        /// <summary>
        /// Returns true (access assumed) when the player isn't living, when the agent isn't ready,
        /// when the agent can't compute a path, or when path calculation throws. It returns false
        /// only when an obstacle is found or a computed path is not PathComplete. A partial path,
        /// such as one ending at closed ship doors, therefore counts as no access.
        /// </summary>
        private bool HasDirectAccessLineToPlayer(PlayerControllerB player)
        {
            if (!IsLivingPlayer(player) || !AgentReadyForMovement()) return true;

            Vector3 playerPos = player.transform.position;
            RaycastHit obstacleHit;
            Vector3 obstacleApproach;
            // A detected navigation obstacle decides the result before any NavMesh path is
            // calculated.
            if (TryFindNavigationObstacle(playerPos, player, out obstacleHit, out obstacleApproach))
            {
                return false;
            }

            try
            {
                NavMeshPath path = new NavMeshPath();
                if (agent != null && agent.enabled && agent.isOnNavMesh && agent.CalculatePath(playerPos, path))
                {
                    return path.status == NavMeshPathStatus.PathComplete;
                }
            }
            catch
            {
                return true;
            }

            return true;
        }

        /// <summary>
        /// Makes the interrupt player the new primary and drops any Pursuit 0 target.
        /// EnterPursuitMode then sets targetPlayer and may queue the spot vocal or a pull start.
        /// </summary>
        private void EnterBatterySabotageInterrupt(PlayerControllerB interruptTarget)
        {
            if (!IsLivingPlayer(interruptTarget)) return;
            _primaryTarget = interruptTarget;
            _pursuitZeroTarget = null;
            EnterPursuitMode(PursuitMode.PrimaryStalk, interruptTarget);
            LogInfo("Battery sabotage interrupt: diverting to " + PlayerLabel(interruptTarget) + ".");
        }

        /// <summary>
        /// Has two modes. With preservePrimaryTarget, only targetPlayer is cleared. Otherwise
        /// _primaryTarget and targetPlayer are cleared when releasedTarget is null or matches
        /// either of them. In both modes the Pursuit 0 target is dropped first, but only while the
        /// mode is NonTargetInterrupt.
        /// </summary>
        private void ClearBatterySabotagePlayerTarget(PlayerControllerB releasedTarget, bool preservePrimaryTarget = false)
        {
            if (_pursuitMode == PursuitMode.NonTargetInterrupt)
            {
                _pursuitZeroTarget = null;
            }

            if (preservePrimaryTarget)
            {
                targetPlayer = null;
                _pursuitMode = PursuitMode.PrimaryStalk;
                return;
            }

            // A null releasedTarget clears both unconditionally. A non-null player that matches
            // neither field leaves them, and the mode, unchanged.
            if (releasedTarget == null || _primaryTarget == releasedTarget || targetPlayer == releasedTarget)
            {
                _primaryTarget = null;
                targetPlayer = null;
                _pursuitMode = PursuitMode.PrimaryStalk;
            }
        }

        /// <summary>
        /// Sets the route flag and stores the raw destination before the readiness check, so the
        /// route counts as engaged even when the agent can't move yet. The stored destination is
        /// later replaced by the resolved smart or obstacle-aware point.
        /// </summary>
        private void DriveBatterySabotageDestination(Vector3 destination)
        {
            bool wasSiege = _batterySabotageRouteActive;
            _batterySabotageRouteActive = true;
            _batterySabotageDestination = destination;
            if (!AgentReadyForMovement())
            {
                // wasSiege suppresses this log after the first tick of a route. The same guard
                // appears after destination resolution, so each route logs its engagement once.
                if (!wasSiege && DebugLogs) LogInfo("[BundySiege] route engaged destination=" + FormatVector(destination));
                StopMovement();
                SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
                return;
            }

            Vector3 routeDest;
            Vector3 smartDest;
            routeDest = TryGetSmartDestination(destination, out smartDest) ? smartDest : ResolveObstacleAwareDestination(destination, null, true, true);
            _batterySabotageDestination = routeDest;
            if (!wasSiege && DebugLogs) LogInfo("[BundySiege] route engaged destination=" + FormatVector(routeDest));
            // Measured as straight-line distance to the resolved point. Within StopDistance the
            // agent stops and faces the point. Beyond RunThreshold the run gait and MotionRun are
            // used, and in between the walk gait and MotionWalk.
            float pathRemaining = Vector3.Distance(transform.position, routeDest);
            if (pathRemaining <= StopDistance)
            {
                StopMovement();
                FaceActionPoint(routeDest);
                SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
                return;
            }

            bool shouldRun = pathRemaining > RunThreshold;
            ApplyGaitSpeed(shouldRun);
            agent.angularSpeed = AgentAngularSpeedDegrees;
            agent.acceleration = Mathf.Max(agent.acceleration, AgentAcceleration);
            // With manual target facing, the body is turned toward the route point here. Otherwise
            // the agent rotates itself unless manual pursuit rotation is configured.
            if (!UsesManualTargetFacing)
            {
                agent.updateRotation = !ManualPursuitControlsAgentRotation;
            }
            else
            {
                FaceActionPoint(routeDest);
            }
            // isStopped is touched only while on the NavMesh. The two movement flags that follow
            // make the base AI steer toward a fixed position rather than follow a player.
            if (agent.isOnNavMesh) agent.isStopped = false;
            movingTowardsTargetPlayer = false;
            moveTowardsDestination = true;
            SetDestinationToPosition(routeDest, checkForPath: false);
            SetLocalBehaviourState(BehaviourStateTracking);
            SetMotionStateIfChanged(shouldRun ? BundyAnimatorParams.MotionRun : BundyAnimatorParams.MotionWalk);
        }

        /// <summary>
        /// Does nothing when FindNavigationInterruptPlayer finds no candidate. Setting the
        /// attention deadline to negative infinity means that only line of sight keeps this
        /// interrupt alive in CheckPursuitZeroRelease.
        /// </summary>
        private void TryEnterNonTargetInterrupt()
        {
            PlayerControllerB attacker = FindNonTargetInterruptPlayer();
            if (attacker == null)
            {
                return;
            }

            _pursuitZeroTarget = attacker;
            _pursuitZeroAttackAttentionUntil = float.NegativeInfinity;
            EnterPursuitMode(PursuitMode.NonTargetInterrupt, attacker);
            LogInfo(string.Format(
                "Pursuit 0 interrupt: diverting to {0}; returnMode={1}.",
                PlayerLabel(attacker), PursuitMode.PrimaryStalk));
        }

        /// <summary>
        /// Ignores players that fail IsHuntCandidate and ignores the current primary, which stays
        /// unchanged. The attack grace is at least 0.25 s. Example: a SightMemoryGraceSeconds of
        /// 0.1 gives 0.25 s, while 2 gives 2 s of pursuit even without sight.
        /// </summary>
        private void TryEnterNonTargetInterruptFromAttack(PlayerControllerB attacker)
        {
            if (!IsHuntCandidate(attacker) || attacker == _primaryTarget) return;
            _pursuitZeroTarget = attacker;
            _pursuitZeroAttackAttentionUntil = Time.time + Mathf.Max(0.25f, SightMemoryGraceSeconds);
            EnterPursuitMode(PursuitMode.NonTargetInterrupt, attacker);
            LogInfo("Pursuit 0 attack interrupt: diverting to " + PlayerLabel(attacker) + " without changing primary=" + PlayerLabel(_primaryTarget) + ".");
        }

        /// <summary>
        /// Acts only in NonTargetInterrupt mode. It exits when the interrupt player is unreachable,
        /// and keeps pursuing while that player is seen within EffectiveNonTargetInterruptRange or
        /// while the attack grace lasts. Otherwise it exits for lost sight.
        /// </summary>
        private void CheckPursuitZeroRelease()
        {
            if (_pursuitMode != PursuitMode.NonTargetInterrupt)
            {
                return;
            }

            if (!IsReachableHuntTarget(_pursuitZeroTarget))
            {
                ExitPursuitZero("non-target dead, gone, or unreachable");
                return;
            }

            if (HasLineOfSightToPlayer(_pursuitZeroTarget, EffectiveNonTargetInterruptRange))
            {
                return;
            }

            if (Time.time <= _pursuitZeroAttackAttentionUntil)
            {
                return;
            }

            ExitPursuitZero("lost direct sight of non-target");
        }

        /// <summary>
        /// Clears the Pursuit 0 state, then looks for someone to resume on. A living Stranger
        /// target is reassigned as primary and current target; otherwise a Stranger snapshot target
        /// is prepared. With no resume target, only movement is stopped.
        /// </summary>
        private void ExitPursuitZero(string reason)
        {
            LogInfo("Pursuit 0 exit: " + reason + ".");
            _pursuitZeroTarget = null;
            _pursuitZeroAttackAttentionUntil = float.NegativeInfinity;

            PlayerControllerB resumeTarget = null;
            if (_strangerTargetingActive && IsLivingPlayer(_strangerTarget))
            {
                _primaryTarget = _strangerTarget;
                targetPlayer = _strangerTarget;
                resumeTarget = _strangerTarget;
                LogInfo("Pursuit 0 resume: assigned Stranger target " + PlayerLabel(resumeTarget) + " after " + reason + ".");
            }
            else if (TryPrepareStrangerSnapshotTarget())
            {
                resumeTarget = _primaryTarget;
            }

            if (resumeTarget == null)
            {
                StopMovement();
                return;
            }

            EnterPursuitMode(PursuitMode.PrimaryStalk, resumeTarget);
        }

        /// <summary>
        /// Captures the old mode and target before writing, so that a change to either can be
        /// detected afterwards.
        /// </summary>
        private void EnterPursuitMode(PursuitMode mode, PlayerControllerB newTarget)
        {
            PursuitMode oldMode = _pursuitMode;
            PlayerControllerB oldTarget = targetPlayer;

            _pursuitMode = mode;
            targetPlayer = newTarget;
            // A pull start begins for the two pursuit modes when there is no finite movement-loop
            // audio window, or when that window isn't ready yet.
            if (UsesPullStart && (mode == PursuitMode.PrimaryStalk || mode == PursuitMode.NonTargetInterrupt)
                && (!UsesFiniteMovementLoopAudioWindow || !IsMovementLoopAudioWindowReady()))
            {
                BeginPullStart(newTarget);
            }
            bool changedTarget = oldMode != mode || oldTarget != newTarget;
            // The spot vocal plays on a mode or target change unless Stranger targeting is active.
            // Under Stranger targeting it still plays for a non-target interrupt.
            bool allowOrdinaryVocal = !_strangerTargetingActive || mode == PursuitMode.NonTargetInterrupt;
            if (changedTarget && allowOrdinaryVocal)
            {
                QueueVocal(BundyAudioCue.Spot, 1f, string.Format("pursuit {0}", mode));
            }
            // Under Stranger targeting on the server, a target change re-sends an already
            // requested movement loop with forceUpdate.
            if (changedTarget && _strangerTargetingActive && IsServer && _movementLoopAudioRequested)
            {
                SetMovementLoopAudioRequested(true, forceUpdate: true);
            }
        }

        /// <summary>
        /// Registers a live Stranger contact at the victim's position, but only for the Stranger
        /// target. Dead victims and the current Pursuit 0 victim are ignored.
        /// </summary>
        private void MarkGrabConnected(PlayerControllerB victim)
        {
            if (!IsLivingPlayer(victim))
            {
                return;
            }

            if (_pursuitMode == PursuitMode.NonTargetInterrupt && victim == _pursuitZeroTarget)
            {
                return;
            }

            if (_strangerTargetingActive && victim == _strangerTarget)
            {
                AcquireStrangerContact(victim.transform.position, "grab connected", StrangerContactQuality.Live);
            }
        }

        /// <summary>
        /// Handles a death. A matching dummy-finisher fallback index is cleared first. A killed
        /// Pursuit 0 player who isn't the primary ends the interrupt. Any other non-primary death
        /// is ignored. A primary who is also the Pursuit 0 target falls through to the primary
        /// handling.
        /// </summary>
        private void HandleKilledTarget(PlayerControllerB victim, string reason)
        {
            if (victim == null)
            {
                return;
            }

            if (_dummyFinisherFallbackPlayerIndex >= 0
                && _dummyFinisherFallbackPlayerIndex == GetPlayerIndex(victim))
            {
                _dummyFinisherFallbackPlayerIndex = -1;
            }

            if (victim == _pursuitZeroTarget && victim != _primaryTarget)
            {
                ExitPursuitZero(reason + " killed non-target interrupt");
                return;
            }

            if (victim != _primaryTarget)
            {
                return;
            }

            // Under Stranger targeting no replacement is picked, and all Stranger target memory is
            // reset so the director can assign a new target. Otherwise SelectRandomLivingPlayer,
            // given the victim, picks the next primary.
            PlayerControllerB nextTarget = _strangerTargetingActive ? null : SelectRandomLivingPlayer(victim);
            _primaryTarget = nextTarget;
            _pursuitZeroTarget = null;
            if (_strangerTargetingActive)
            {
                _strangerTarget = null;
                _hasStrangerLastKnownPosition = false;
                ClearStrangerDestinationOverride();
                ResetStrangerExitLurk();
                _strangerLiveTargetUntil = float.NegativeInfinity;
                _strangerHuntHoldUntil = float.NegativeInfinity;
                _strangerRecentMemoryUntil = float.NegativeInfinity;
                _strangerLastKnownVelocity = Vector3.zero;
            }

            // With no replacement, the enemy clears its target, resets to PrimaryStalk and stands
            // still until a new primary is assigned.
            if (nextTarget == null)
            {
                targetPlayer = null;
                _pursuitMode = PursuitMode.PrimaryStalk;
                StopMovement();
                LogInfo("Primary target killed by " + reason + "; waiting for Stranger director to assign replacement target.");
            }
            else
            {
                EnterPursuitMode(PursuitMode.PrimaryStalk, nextTarget);
                LogInfo("Primary target killed by " + reason + "; new target selected: " + PlayerLabel(nextTarget) + ".");
            }
        }

        /// <summary>
        /// Gates run in order, and each one can end the attempt: a forced-critical target, the
        /// attack cooldown, the sprint hold, the movement-loop audio window, a complete nav path,
        /// range, the dummy finisher, BasicActionsEnabled, a lunge path check and maneuver dwell.
        /// The forced-critical branch runs before the cooldown and uses its own target rather than
        /// huntTarget.
        /// </summary>
        private bool TryBeginAttackOpportunity(PlayerControllerB huntTarget)
        {
            PlayerControllerB forcedTarget;
            if (UsesForcedCriticalFinisherGate
                && TryGetForcedCriticalFinisherTarget(out forcedTarget))
            {
                // When finishers are disabled, the forced window is released and evaluation
                // continues toward a basic attack. When they are enabled, a missing complete path
                // to the forced target returns false and blocks the basic attack as well.
                if (!FinishersEnabled)
                {
                    LogAttackGateDiagnostic(
                        "BundyForcedCritical finisher unavailable for " + PlayerLabel(forcedTarget)
                        + "; window released, basic attack.");
                    ReleaseForcedCriticalFinisherWindow("finishers unavailable");
                }
                else
                {
                    float forcedNavDistance;
                    if (!TryGetCompleteNavigationPathDistanceCached(
                        forcedTarget.transform.position, out forcedNavDistance))
                    {
                        LogAttackGateDiagnostic(
                            "BundyForcedCritical no complete path; target=" + PlayerLabel(forcedTarget) + ".");
                        return false;
                    }
                    BeginForcedCriticalFinisherApproach(forcedTarget);
                    return true;
                }
            }

            if (Time.time < _nextAttackAllowedAt) return false;
            if (IsSprintHoldingAttacks() && !IsSprintArrivalAttackReady(huntTarget))
            {
                LogAttackGateDiagnostic(string.Format(
                    "BundyAttackGate held by sprint ({0}); target={1}.", _sprintPhase, PlayerLabel(huntTarget)));
                return false;
            }
            // When the audio window isn't ready and pull starts are in use, the result of
            // BeginPullStart becomes the result of this attempt.
            if (RequiresActiveMovementLoopAudioForAttacks && !IsMovementLoopAudioWindowReady())
            {
                if (UsesPullStart)
                {
                    return BeginPullStart(huntTarget);
                }
                LogAttackGateDiagnostic(
                    "BundyAttackGate blocked; movement-loop audio window is not active for "
                    + PlayerLabel(huntTarget) + ".");
                return false;
            }
            float navDistance;
            if (!TryGetCompleteNavigationPathDistanceCached(huntTarget.transform.position, out navDistance))
            {
                LogAttackGateDiagnostic("BundyAttackGate no complete path; target=" + PlayerLabel(huntTarget));
                return false;
            }
            bool finishersEnabled = FinishersEnabled;
            // Example: with a BasicAttackRange of 2 and a start range of 2.6, targets up to 2.6
            // along the nav path qualify. Distances between 2 and 2.6 also need a clear lunge path
            // when UsesAttackLunge is set.
            float ordinaryRange = Mathf.Max(BasicAttackRange, GetBasicAttackStartRange(BasicAttackRange));
            if (navDistance > ordinaryRange) return false;

            // A sacrificial victim exists only under the forced-critical gate and only for a
            // living host dummy. dummyFallback marks a dummy whose earlier finisher window ended
            // without a kill.
            bool sacrificialVictim = UsesForcedCriticalFinisherGate
                && BundyDummyVictims.IsLivingHostDummy(huntTarget);
            bool dummyFallback = sacrificialVictim
                && _dummyFinisherFallbackPlayerIndex >= 0
                && _dummyFinisherFallbackPlayerIndex == GetPlayerIndex(huntTarget);

            // The finisher begins only when the policy allows it and TryOpenDummyFinisherWindow
            // succeeds. Otherwise control continues to the basic attack.
            if (BundyDummyVictimPolicy.ShouldStartDummyFinisher(
                UsesForcedCriticalFinisherGate, finishersEnabled,
                sacrificialVictim, dummyFallback)
                && TryOpenDummyFinisherWindow(huntTarget))
            {
                BeginForcedCriticalFinisherApproach(huntTarget);
                return true;
            }

            // These branches only log a throttled diagnostic and then continue to the basic attack
            // checks.
            if (sacrificialVictim && !finishersEnabled)
            {
                LogAttackGateDiagnostic(
                    "BundyDummyFinisher unavailable; victim pool not ready for " + PlayerLabel(huntTarget) + ".");
            }
            else if (dummyFallback)
            {
                LogAttackGateDiagnostic(
                    "BundyDummyFinisher fallback to basic attack; previous window ended without a kill for "
                    + PlayerLabel(huntTarget) + ".");
            }

            if (!BasicActionsEnabled) return false;

            if (UsesAttackLunge && navDistance > BasicAttackRange
                && !HasClearLungePathTo(huntTarget.transform.position, huntTarget))
            {
                LogAttackGateDiagnostic(string.Format(
                    "BundyAttackGate lunge blocked; target={0}, dist={1:F2}", PlayerLabel(huntTarget), navDistance));
                return false;
            }

            if (UsesCombatManeuvers && CombatManeuverAttackGuardEnabled)
            {
                // A negative dwell is clamped to zero, which disables the hold. Example: with a
                // 0.5 s dwell, a maneuver 0.2 s ago holds the attack, while one 0.6 s ago lets it
                // proceed.
                float dwell = Mathf.Max(0f, CombatManeuverAttackDwellSeconds);
                float sinceManeuver = Time.time - _lastLateralManeuverAt;
                if (dwell > 0f && sinceManeuver < dwell)
                {
                    LogAttackGateDiagnostic(
                        "BundyAttackGate held by maneuver dwell; target=" + PlayerLabel(huntTarget) + ", "
                        + string.Format(
                            "dist={0:F2}m, sinceManeuver={1:F2}s, dwell={2:F2}s.",
                            navDistance, sinceManeuver, dwell));
                    return false;
                }
            }

            BeginBasicAttack(huntTarget, RollComboAttack(
                CountLivingPlayersNear(transform.position, MultiAttackNearbyRange), navDistance));
            return true;
        }

        /// <summary>
        /// Throttles messages to at most one per AttackGateDiagnosticIntervalSeconds. Messages
        /// inside the cooldown are dropped, not queued. The timer advances only when Combat logging
        /// at level 1 is enabled.
        /// </summary>
        private void LogAttackGateDiagnostic(string message)
        {
            if (!ShouldLog(BundyLogCategory.Combat, 1) || Time.time < _nextAttackGateDiagnosticAt) return;
            _nextAttackGateDiagnosticAt = Time.time + AttackGateDiagnosticIntervalSeconds;
            LogDiagnostic(BundyLogCategory.Combat, 1, message);
        }

        /// <summary>
        /// Sets up a basic attack. It records whether the attack began mid-sprint, and clears this
        /// victim's dummy-finisher fallback so a basic attack uses it up. The first attack ever
        /// marks a taunt as pending.
        /// </summary>
        private void BeginBasicAttack(PlayerControllerB victim, ComboAttackKind combo = ComboAttackKind.None)
        {
            _sprintArrivalAttackActive = _sprintPhase == SprintPhase.Running;
            if (_dummyFinisherFallbackPlayerIndex >= 0
                && _dummyFinisherFallbackPlayerIndex == GetPlayerIndex(victim))
            {
                _dummyFinisherFallbackPlayerIndex = -1;
            }
            if (!_hasActedOnce)
            {
                _hasActedOnce = true;
                _tauntPending = true;
            }

            int nearbyCount = CountLivingPlayersNear(transform.position, MultiAttackNearbyRange);
            int comboOpenerIndex = combo != ComboAttackKind.None ? GetComboOpenerAttackIndex(combo) : -1;
            // A combo opener index takes precedence. Otherwise SelectBasicAttackIndex picks from
            // the nearby player count and the previous index.
            int attackIndex = comboOpenerIndex >= 0
                ? comboOpenerIndex
                : SelectBasicAttackIndex(nearbyCount, _lastAttackIndex);
            _lastAttackIndex = attackIndex;
            _activeAttackIndex = attackIndex;
            // Per-attack state and caches are reset before BeginTimedAction, so nothing from a
            // previous attack carries into this one.
            _activeAttackCountsAsGrab = false;
            _activeBasicVictim = victim;
            _activePairedActionId = null;
            _postBasicAttackWalkUntil = 0f;
            ClearBasicAttackContactLatch();
            InvalidateAttackContactColliderCache();
            InvalidateRuntimeChainsawPropCache();

            float impactDelay = GetBasicAttackImpactDelay(attackIndex);
            float recoverDelay = GetBasicAttackRecoverDelay(attackIndex);
            BeginTimedAction(ActionKind.Attack, victim, impactDelay, recoverDelay, recoverDelay, double.PositiveInfinity);
            if (comboOpenerIndex >= 0)
            {
                ArmComboAttack(combo, attackIndex);
            }
            _attackHitConfirmed = false;
            _hasLastAttackContactPoint = false;
            // The contact window opens AttackActiveLeadSeconds before impact (never before now)
            // and closes AttackActiveTrailSeconds after impact (never before impact). Example: an
            // impact of 0.4 s, lead of 0.1 and trail of 0.15 give a window from +0.3 s to +0.55 s.
            _attackActiveWindowStartAt = Time.time + Mathf.Max(0f, impactDelay - AttackActiveLeadSeconds);
            _attackActiveWindowEndAt = Time.time + Mathf.Max(impactDelay, impactDelay + AttackActiveTrailSeconds);
            EnterAttackPhase(AttackPhase.Windup, "attack begin");
            // A null victim counts as lunge-safe. The lunge then latches, but an aim point is
            // committed only when there is a victim.
            bool lungeSafe = victim == null || HasClearLungePathTo(victim.transform.position, victim);
            // Latch the attack-lunge drive and freeze the aim segment endpoint now
            // -- the full impact delay is still ahead.
            _lungeActive = UsesAttackLunge && lungeSafe;
            if (_lungeActive && victim != null)
            {
                CommitLungeAim(victim.transform.position);
            }
            else if (UsesAttackLunge && !lungeSafe && DebugLogs)
            {
                LogDiagnostic("BundyLungeDrive lunge suppressed at attack start; path blocked, target=" + PlayerLabel(victim)
                    + ", " + string.Format(
                        "dist={0:F2}m.",
                        victim == null ? -1f : Vector3.Distance(transform.position, victim.transform.position)));
            }
            PrepareActionMovement(victim);
            MaintainReactionSuppressionMirror();
            LogInfo(BundyLogCategory.Combat, 0, string.Format(
                "BundyAttackStart attackIndex={0}, target={1}, ", attackIndex, PlayerLabel(victim))
                + string.Format(
                "dist={0:F2}m, ", victim == null ? -1f : Vector3.Distance(transform.position, victim.transform.position))
                + string.Format(
                "impactDelay={0:F2}s, lunge={1}", impactDelay, _lungeActive));
            // The audio steps run on the server only. The swell pulse lasts impactDelay plus 0.3
            // s.
            if (IsServer)
            {
                QueueVocal(BundyAudioCue.AttackVocal, AttackVocalWindupDelaySeconds, "attack windup underway");
            }
            if (IsServer && UsesMovementLoopSwingModulation && !_sawStalled)
            {
                PulseChainsawSwellClientRpc(impactDelay + 0.3f);
            }
            if (IsServer && UsesSawStallCycle && !_sawStalled)
            {
                // The rev one-shot plays only when the config entry exists and is true. The
                // null-conditional chain turns a missing config into no rev.
                if (BundyPlugin.ModConfig?.ChainsawAttackRevOneShot?.Value == true)
                {
                    PlayRandomBundyAudio(BundyAudioCue.ChainsawRev, 1f, 0.98f, 1.02f);
                }
            }
            PlayAttack(attackIndex);
        }

        /// <summary>
        /// Does nothing when the victim isn't living or no finisher window remains. Otherwise it
        /// switches from the ordinary lunge to a finisher lunge that ends when the window does, and
        /// fixes the approach direction. It then runs the first steering step right away rather
        /// than waiting for the next tick.
        /// </summary>
        private void BeginForcedCriticalFinisherApproach(PlayerControllerB victim)
        {
            float window = GetForcedCriticalFinisherRemainingSeconds(victim);
            if (!IsLivingPlayer(victim) || window <= 0f)
            {
                return;
            }

            _finisherLungeActive = true;
            _lungeActive = false;
            ClearLungeAim();
            _finisherLungeUntil = Time.time + window;
            _activeFinisherVictim = victim;
            _activeAttackIndex = -1;
            _activeAttackCountsAsGrab = false;
            _activeFinisherVictimPaired = false;
            CaptureForcedCriticalFinisherApproachForward(victim);
            BeginTimedAction(
                ActionKind.Finisher,
                victim,
                0f,
                window,
                window,
                double.PositiveInfinity);
            MaintainForcedCriticalFinisherApproach();
        }

        /// <summary>
        /// Delegates to MaintainForcedCriticalFinisherApproach.
        /// </summary>
        private void MaintainFinisherLunge()
        {
            MaintainForcedCriticalFinisherApproach();
        }

        /// <summary>
        /// Ends the Finisher action when the victim dies, the remaining window reaches zero, or the
        /// lunge deadline passes. While the front slot can't be resolved, the agent is only held in
        /// place.
        /// </summary>
        private void MaintainForcedCriticalFinisherApproach()
        {
            PlayerControllerB victim = _activeFinisherVictim;
            float remaining = GetForcedCriticalFinisherRemainingSeconds(victim);
            if (!IsLivingPlayer(victim) || remaining <= 0f || Time.time >= _finisherLungeUntil)
            {
                _finisherLungeActive = false;
                _lungeActive = false;
                CompleteAction("forced-critical finisher window expired");
                return;
            }
            Vector3 slot;
            if (!TryGetForcedCriticalFinisherFrontSlot(victim, out slot))
            {
                HoldAgentWithoutReset();
                return;
            }

            FaceActionTarget(victim, ManualActionTurnSpeedDegrees);
            Vector3 slotDelta = slot - transform.position;
            slotDelta.y = 0f;
            Vector3 toVictim = victim.transform.position - transform.position;
            toVictim.y = 0f;
            // When the enemy is within 0.01 units of the victim horizontally, the facing angle
            // counts as zero.
            float victimAngle = toVictim.sqrMagnitude > 0.0001f
                ? Mathf.Abs(Vector3.SignedAngle(transform.forward, toVictim.normalized, Vector3.up))
                : 0f;
            Vector3 rootDelta;
            float rootSnap = TryMeasurePendingFinisherRootSnap(victim, out rootDelta)
                ? rootDelta.magnitude
                : float.PositiveInfinity;

            // The finisher begins only when the enemy is within 0.75 of the slot horizontally,
            // faces the victim within 40 degrees, and the predicted root snap is at most 0.75. A
            // failed snap measurement gives infinity and so never passes. A failed clearance check
            // keeps holding until the window expires.
            if (slotDelta.magnitude <= 0.75f
                && victimAngle <= 40f
                && rootSnap <= 0.75f)
            {
                HoldAgentWithoutReset();
                if (!HasChainsawFinisherClearance(victim))
                {
                    return;
                }
                _finisherLungeActive = false;
                _lungeActive = false;
                BeginFinisher(victim);
                return;
            }

            DriveForcedCriticalFinisherFrontSlot(slot);
        }

        /// <summary>
        /// The slot is the victim's position offset along the captured approach direction by the
        /// paired root backoff, then grounded and resolved to a navigable point. On failure the out
        /// value is the enemy's own position.
        /// </summary>
        private bool TryGetForcedCriticalFinisherFrontSlot(PlayerControllerB victim, out Vector3 frontSlot)
        {
            frontSlot = transform.position;
            if (!IsLivingPlayer(victim)) return false;
            if (!_hasForcedCriticalApproachForward)
            {
                CaptureForcedCriticalFinisherApproachForward(victim);
            }
            Vector3 targetRoot = victim.transform.position
                + _forcedCriticalApproachForward * GetPairedFinisherRootBackoff();
            targetRoot = ResolveGroundedPairedRoot(targetRoot, victim);
            return TryResolveNavigableDestination(targetRoot, out frontSlot);
        }

        /// <summary>
        /// Chooses the direction from the victim toward the slot. The enemy's current flat bearing
        /// from the victim is kept if it lies within the front arc around the victim's forward.
        /// Otherwise it is clamped to the edge of the arc on the same side. Zero-length vectors
        /// fall back to the victim's forward, or to world forward.
        /// </summary>
        private void CaptureForcedCriticalFinisherApproachForward(PlayerControllerB victim)
        {
            Vector3 preferred = victim != null
                ? victim.transform.forward
                : Vector3.forward;
            preferred.y = 0f;
            if (preferred.sqrMagnitude < 0.001f) preferred = Vector3.forward;
            preferred.Normalize();

            Vector3 current = victim != null
                ? transform.position - victim.transform.position
                : preferred;
            current.y = 0f;
            if (current.sqrMagnitude < 0.001f) current = preferred;
            current.Normalize();

            float dot = Vector3.Dot(preferred, current);
            // Example with a minimum dot of 0.5: an enemy 90 degrees to the victim's right has a
            // dot of 0, so side equals current and allowedSide is 0.866. The result is 60 degrees
            // right of the victim's forward. An enemy directly behind has a zero side vector and
            // gets the victim's forward.
            if (dot >= ForcedCriticalFinisherFrontArcMinDot)
            {
                _forcedCriticalApproachForward = current;
            }
            else
            {
                Vector3 side = current - preferred * dot;
                side.y = 0f;
                if (side.sqrMagnitude < 0.001f)
                {
                    _forcedCriticalApproachForward = preferred;
                }
                else
                {
                    side.Normalize();
                    float allowedSide = Mathf.Sqrt(Mathf.Max(0f, 1f - ForcedCriticalFinisherFrontArcMinDot * ForcedCriticalFinisherFrontArcMinDot));
                    _forcedCriticalApproachForward = (preferred * ForcedCriticalFinisherFrontArcMinDot + side * allowedSide).normalized;
                }
            }
            _hasForcedCriticalApproachForward = true;
        }

        /// <summary>
        /// Uses the faster of the walk and run speeds, with agent rotation off while
        /// MaintainForcedCriticalFinisherApproach turns the body itself. The 0.75 hold radius
        /// matches the slot tolerance there. The stopping distance is at least 0.1875.
        /// </summary>
        private void DriveForcedCriticalFinisherFrontSlot(Vector3 frontSlot)
        {
            if (!AgentReadyForMovement())
            {
                HoldAgentWithoutReset();
                return;
            }

            if (Vector3.Distance(transform.position, frontSlot) <= 0.75f)
            {
                HoldAgentWithoutReset();
                return;
            }

            agent.speed = Mathf.Max(WalkSpeed, RunSpeed);
            agent.angularSpeed = AgentAngularSpeedDegrees;
            agent.acceleration = Mathf.Max(agent.acceleration, AgentAcceleration);
            agent.updateRotation = false;
            agent.stoppingDistance = Mathf.Max(
                PairedFinisherAlignmentDeadZone,
                0.1875f);
            agent.isStopped = false;
            movingTowardsTargetPlayer = false;
            moveTowardsDestination = true;
            SetDestinationToPosition(frontSlot, checkForPath: false);
            HoldLocomotionIntent(0.25f);
            SetLocalBehaviourState(BehaviourStateTracking);
        }

        /// <summary>
        /// The body index is chosen first and the entry index depends on it. The selected body is
        /// recorded for the next selection.
        /// </summary>
        private void BeginFinisher(PlayerControllerB victim)
        {
            int bodyIndex = SelectFinisherBodyIndex(_lastFinisherBodyIndex);
            int entryIndex = SelectFinisherEntryIndex(bodyIndex);
            _lastFinisherBodyIndex = bodyIndex;
            _activeAttackIndex = -1;
            _activeAttackCountsAsGrab = true;
            _activeFinisherVictim = victim;
            _activeFinisherEntryIndex = entryIndex;
            _activeFinisherBodyIndex = bodyIndex;
            _activeFinisherVictimPaired = false;
            _activeChainsawFinisherUsesInteractions = false;
            _activePairedActionId = null;
            // Conservative lock until the clip's structured finisher keys are applied below.
            BeginTimedAction(ActionKind.Finisher, victim, FinisherImpactFallbackSeconds, FinisherEndFallbackSeconds, FinisherEndFallbackSeconds, BundyFinisherTimeline.GrabFallbackSeconds);
            _grabbedTarget = victim;
            PreparePairedFinisherMovement(victim);
            bool victimReady = IsPairedFinisherVictimReady(victim, entryIndex, bodyIndex);
            // The root snaps only when the victim is ready, and that happens before the paired
            // attempt. If pairing succeeds, the root lock captures the post-snap transform, and
            // the paired timing replaces the fallback lock set above.
            if (victimReady)
            {
                SnapRootToPairedFinisherVictim(victim);
            }
            _activeFinisherVictimPaired = TryBeginPairedFinisher(victim, entryIndex, bodyIndex);
            if (_activeFinisherVictimPaired)
            {
                BeginPairedActionRootLock(transform.position, transform.rotation);
                ConfigurePairedFinisherTiming(_activePairedActionId, bodyIndex);
            }
            // The prop is shown in both cases. The entry and body animation is played directly
            // only when no paired finisher started.
            ShowFinisherProp(bodyIndex);
            if (!_activeFinisherVictimPaired)
            {
                PlayFinisherAnimation(entryIndex, bodyIndex);
            }
            if (DebugLogs)
            {
                LogInfo("BundyFinisherFlow start: target=" + PlayerLabel(victim)
                    + ", selectedActionId='" + (_activePairedActionId ?? "<none>") + "'"
                    + ", " + string.Format(
                        "entryIndex={0}, bodyIndex={1}, victimReady={2}, ",
                        entryIndex, bodyIndex, victimReady)
                    + "BeginPairedFinisherReturned=" + _activeFinisherVictimPaired + ", "
                    + "animator=" + FormatAnimatorIdentity(creatureAnimator)
                    + ".");
            }
        }

        /// <summary>
        /// Estimates the root a paired finisher would use: backed off from the victim along the
        /// enemy's own flat forward (or the flat direction to the victim, or world forward, if that
        /// is degenerate), then grounded. It outputs the offset from the current position and
        /// returns false for a dead victim or a non-finite offset.
        /// </summary>
        private bool TryMeasurePendingFinisherRootSnap(PlayerControllerB victim, out Vector3 delta)
        {
            delta = Vector3.zero;
            if (!IsLivingPlayer(victim)) return false;

            Vector3 approach = transform.forward;
            approach.y = 0f;
            if (approach.sqrMagnitude < 0.001f)
            {
                approach = victim.transform.position - transform.position;
                approach.y = 0f;
            }
            if (approach.sqrMagnitude < 0.001f) approach = Vector3.forward;
            approach.Normalize();

            Vector3 pendingRoot = victim.transform.position - approach * GetPairedFinisherRootBackoff();
            pendingRoot = ResolveGroundedPairedRoot(pendingRoot, victim);
            delta = pendingRoot - transform.position;
            return IsFinite(delta);
        }
    }
}
