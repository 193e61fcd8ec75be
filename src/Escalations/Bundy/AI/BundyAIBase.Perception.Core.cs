using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
namespace TelviVia.Escalations.Bundy.AI;
public abstract partial class BundyAIBase
{
    /// <summary>
    /// Decides what the creature does while its target shelters in the closed ship. True means the
    /// siege branch owns this tick, false hands control back to normal pursuit.
    /// </summary>
    private bool TryHandleStrangerShipSiege()
    {
        // A visible target counts as not sheltered, so sight of the player always ends the
        // fallback and returns to pursuit.
        if (!IsStrangerTargetShelteredInClosedShip()
            || _strangerPerceptionState == StrangerPerceptionState.Hunt)
        {
            ExitStrangerShipSiegeFallback("target no longer sheltered");
            return false;
        }

        // A battery siege takes priority; the legacy siege below is only the fallback.
        if (TryEnterShipSiege(_strangerTarget))
        {
            ExitStrangerShipSiegeFallback("battery siege took over");
            return true;
        }

        // No battery siege → the harmless legacy siege (existing fallback below).
        if (ShipSiegeFallbackEnabled)
        {
            if (TryRunStrangerShipSiegeFallback(_strangerTarget))
            {
                return true;
            }

            // Fallback ran but declined (no reachable anchor): release and let normal pursuit resume.
            ExitStrangerShipSiegeFallback("no reachable anchor");
            // Throttled to one line every 5 seconds, because this branch can repeat on every tick
            // while no anchor resolves.
            if (Time.time >= _nextStrangerShipSiegeLogAt)
            {
                _nextStrangerShipSiegeLogAt = Time.time + StrangerShipSiegeLogIntervalSeconds;
                LogInfo(
                    BundyLogCategory.Siege,
                    1,
                    "[BundySiege] fallback declined state="
                    + _strangerPerceptionState.ToString().ToUpperInvariant()
                    + ", reason=no reachable anchor near the sheltered target; handing back to normal pursuit");
            }

            return false;
        }

        // With the fallback disabled the creature stands idle yet still claims the tick, so normal
        // pursuit does not take over while the target stays sheltered.
        ExitStrangerShipSiegeFallback("fallback disabled");
        StopMovement();
        SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);

        if (Time.time >= _nextStrangerShipSiegeLogAt)
        {
            _nextStrangerShipSiegeLogAt = Time.time + StrangerShipSiegeLogIntervalSeconds;
            LogInfo(
                BundyLogCategory.Siege,
                1,
                "[BundySiege] state="
                + _strangerPerceptionState.ToString().ToUpperInvariant()
                + " reason=target sheltered in closed ship; ShipSiegeFallbackEnabled=false, holding for TODO #127");
        }

        return true;
    }

    /// <summary>
    /// Returns true whenever the fallback keeps control, including while another action is locked.
    /// Returns false only when no living target or no reachable anchor exists.
    /// </summary>
    private bool TryRunStrangerShipSiegeFallback(PlayerControllerB target)
    {
        if (IsActionLocked() || !AgentReadyForMovement())
        {
            // A locked action owns the body; release nothing yet, just keep the loop warm so it
            // resumes cleanly after the action ends.
            if (_shipSiegeFallbackActive)
            {
                _shipSiegeFallbackLastTickAt = Time.time;
            }

            return true;
        }

        if (!IsLivingPlayer(target) || !TryResolveShipSiegeAnchor(target, out Vector3 anchor))
        {
            // No reachable anchor: let the caller release the fallback and hand control back to
            // normal pursuit instead of camping an unreachable point.
            return false;
        }

        // First engaged tick: the pound counter and timers are reset. The first pound is held back
        // one full interval, and the orbit flips after 4.5 seconds.
        if (!_shipSiegeFallbackActive)
        {
            _shipSiegeFallbackActive = true;
            _shipSiegePoundCount = 0;
            // Negative infinity means no hold is pending; -1 on the due-since stamp means the
            // pound is not yet due.
            _shipSiegePoundHoldUntil = float.NegativeInfinity;
            _shipSiegePoundDueSince = -1f;
            _nextShipSiegePoundAt = Time.time + ShipSiegePoundIntervalSeconds;
            _nextShipSiegeOrbitFlipAt = Time.time + ShipSiegeOrbitFlipSeconds;
            LogInfo(
                BundyLogCategory.Siege,
                1,
                "[BundySiege] fallback engaged state="
                + _strangerPerceptionState.ToString().ToUpperInvariant()
                + ", target=" + PlayerLabel(target)
                + ", anchor=" + FormatVector(anchor)
                + ", anchorMode=" + _shipSiegeAnchorMode
                + ", " + string.Format("distance={0:F2}m", Vector3.Distance(transform.position, anchor)));
        }

        _shipSiegeFallbackLastTickAt = Time.time;

        // Held pound: plant, face the anchor, and wait for the swing to land before deciding the
        // next move.
        if (Time.time < _shipSiegePoundHoldUntil)
        {
            StopMovement();
            FaceActionPoint(anchor);
            SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
            return true;
        }

        // Reached only after the hold has ended, so an active pose here is a leftover from the
        // last pound.
        if (_batterySiegeSwingPoseActive)
        {
            // Hold window expired but the swing pose is still active: drop it so the body
            // returns to prowl locomotion instead of freezing in the pound pose.
            OnBatterySiegeAnimationStopped();
        }

        float distance = Vector3.Distance(transform.position, anchor);
        // The prowl radius is floored at 1.5 m, so a small configured value cannot pin the orbit
        // onto the anchor.
        float prowlRadius = Mathf.Max(1.5f, ShipSiegeProwlRadiusMeters);

        // Pound only when close enough to strike the anchor, or after lingering long enough
        // since the pound became due.
        bool poundDue = !_batterySiegeSwingPoseActive && Time.time >= _nextShipSiegePoundAt;
        if (poundDue)
        {
            // Stamp only the first tick the pound became due, so the 6 second linger timer
            // measures continuous waiting.
            if (_shipSiegePoundDueSince < 0f)
            {
                _shipSiegePoundDueSince = Time.time;
            }

            // Example: with BasicAttackRange 2 and StopDistance 2.5, a strike is allowed within
            // max(2, 3) = 3 m.
            bool closeEnoughToStrike = distance <= Mathf.Max(BasicAttackRange, StopDistance + 0.5f);
            // After 6 seconds of being due, the pound fires from any distance, so an anchor the
            // agent cannot quite reach still gets hit.
            bool lingered = Time.time - _shipSiegePoundDueSince >= ShipSiegePoundApproachTimeoutSeconds;
            if ((closeEnoughToStrike || lingered) && TryPoundShipSiegeAnchor(anchor))
            {
                return true;
            }
        }
        else
        {
            _shipSiegePoundDueSince = -1f;
        }

        // When a pound is due but did not fire, poundDue sends the prowl straight at the anchor
        // instead of orbiting.
        DriveShipSiegeProwl(anchor, distance, prowlRadius, poundDue);
        return true;
    }

    /// <summary>
    /// Returns the cached anchor while the target stays within 3 m of where it was resolved. Path
    /// checks and new searches run at most every 4 seconds, except a pending search, which resumes
    /// on the next tick.
    /// </summary>
    private bool TryResolveShipSiegeAnchor(PlayerControllerB target, out Vector3 anchor)
    {
        // The out value is the old anchor even on failure; callers must use it only when this
        // returns true.
        anchor = _shipSiegeAnchor;
        Vector3 targetPosition = target.transform.position;

        // While a search is unresolved, keep the attempt cadence.
        if (!_hasShipSiegeAnchor && Time.time < _nextShipSiegeAnchorRevalidateAt)
        {
            return false;
        }

        // Same target as the held anchor: only re-evaluate the nav path on the revalidate cadence.
        if (_hasShipSiegeAnchor
            && Vector3.Distance(targetPosition, _shipSiegeAnchorTargetPosition) <= ShipSiegeAnchorTargetMoveTolerance)
        {
            if (Time.time < _nextShipSiegeAnchorRevalidateAt)
            {
                return true;
            }

            _nextShipSiegeAnchorRevalidateAt = Time.time + ShipSiegeAnchorRevalidateSeconds;
            // Revalidation only checks a complete nav path. The anchor is kept while one exists,
            // even if a better point has appeared.
            if (TryCalculateCompletePath(_shipSiegeAnchor, out _))
            {
                return true;
            }
            // The held anchor is no longer reachable: fall through to search a new one.
        }

        _nextShipSiegeAnchorRevalidateAt = Time.time + ShipSiegeAnchorRevalidateSeconds;
        // The target position is recorded before searching, so the 3 m reuse test compares against
        // where this search began.
        _shipSiegeAnchorTargetPosition = targetPosition;

        // The anchor is searched around the player first.
        ReachableNavPointSearchStatus status = AdvanceReachableNavPointSearch(
            targetPosition,
            target,
            out Vector3 targetAnchor,
            out string targetAnchorMode);
        if (status == ReachableNavPointSearchStatus.Pending)
        {
            // Continue the search on the next tick.
            _nextShipSiegeAnchorRevalidateAt = Time.time;
            return false;
        }

        if (status == ReachableNavPointSearchStatus.Resolved)
        {
            _shipSiegeAnchor = targetAnchor;
            _shipSiegeAnchorMode = "near-target:" + targetAnchorMode;
            _hasShipSiegeAnchor = true;
            anchor = _shipSiegeAnchor;
            return true;
        }

        // Nothing reachable near the player: search around the ship instead.
        Transform ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        if (ship != null)
        {
            ReachableNavPointSearchStatus shipStatus = AdvanceReachableNavPointSearch(
                ship.position,
                target,
                out Vector3 shipAnchor,
                out string shipAnchorMode);
            if (shipStatus == ReachableNavPointSearchStatus.Pending)
            {
                _nextShipSiegeAnchorRevalidateAt = Time.time;
                return false;
            }

            if (shipStatus == ReachableNavPointSearchStatus.Resolved)
            {
                _shipSiegeAnchor = shipAnchor;
                _shipSiegeAnchorMode = "near-ship:" + shipAnchorMode;
                _hasShipSiegeAnchor = true;
                anchor = _shipSiegeAnchor;
                return true;
            }
        }

        // Failure leaves the 4 second cadence set above, so the next full search waits for it.
        _hasShipSiegeAnchor = false;
        _shipSiegeAnchorMode = "none";
        return false;
    }

    /// <summary>
    /// Starts one pound swing. Counters and timers change only if the swing pose actually became
    /// active.
    /// </summary>
    private bool TryPoundShipSiegeAnchor(Vector3 anchor)
    {
        if (_batterySiegeSwingPoseActive || Time.time < _nextShipSiegePoundAt)
        {
            return false;
        }

        OnBatterySiegeSwingPulse(anchor);
        if (!_batterySiegeSwingPoseActive)
        {
            // The swing did not start: retry on a later tick.
            return false;
        }

        _shipSiegePoundCount++;
        _shipSiegePoundDueSince = -1f;
        float impactDelay = GetBasicAttackImpactDelay(_lastBatterySiegeSwingAttackIndex);

        // Hold until the impact delay has passed, plus 0.55s of settle time between pounds.
        _shipSiegePoundHoldUntil = Time.time + impactDelay + ShipSiegePoundRecoverSeconds;
        // The gap after the hold is floored at 0.5 s, so a zero or tiny configured interval cannot
        // chain pounds back to back.
        _nextShipSiegePoundAt = _shipSiegePoundHoldUntil + Mathf.Max(0.5f, ShipSiegePoundIntervalSeconds);

        LogInfo(
            BundyLogCategory.Siege,
            1,
            $"[BundySiege] fallback pound n={_shipSiegePoundCount}, attackIndex={_lastBatterySiegeSwingAttackIndex}, "
            + $"anchor={FormatVector(anchor)}, impactDelay={impactDelay:F2}s");
        return true;
    }

    private void DriveShipSiegeProwl(
        Vector3 anchor,
        float distance,
        float prowlRadius,
        bool closeOnAnchor)
    {
        Vector3 destination;
        string moveMode;
        // The 1.25 m margin past the prowl radius keeps the creature from switching between
        // approach and orbit at the radius edge.
        if (closeOnAnchor || distance > prowlRadius + ShipSiegeArrivePaddingMeters)
        {
            destination = anchor;
            moveMode = closeOnAnchor ? "close" : "approach";
        }
        else
        {
            if (Time.time >= _nextShipSiegeOrbitFlipAt)
            {
                _nextShipSiegeOrbitFlipAt = Time.time + ShipSiegeOrbitFlipSeconds;
                _shipSiegeOrbitDirection = -_shipSiegeOrbitDirection;
            }

            Vector3 outward = transform.position - anchor;
            outward.y = 0f;
            // When standing nearly on the anchor, the outward direction falls back to behind the
            // creature, so normalizing never divides a near-zero vector.
            Vector3 outwardDirection = outward.sqrMagnitude > 0.01f
                ? outward.normalized
                : -transform.forward;
            // Turning the outward vector 55 degrees about the vertical axis puts the prowl point
            // to one side on the ring. The turn's sign flips every 4.5 seconds, making the
            // creature pace back and forth.
            Vector3 orbitDirection = Quaternion.Euler(0f, ShipSiegeOrbitStepDegrees * _shipSiegeOrbitDirection, 0f) * outwardDirection;

            // A prowl point that misses the nav mesh would strand the agent; if it does, hold ON
            // the anchor instead of walking off into space.
            destination = TryResolveNavigableDestination(anchor + orbitDirection * prowlRadius, out Vector3 prowlPoint)
                ? prowlPoint
                : anchor;
            moveMode = _shipSiegeOrbitDirection > 0 ? "prowl:left" : "prowl:right";
        }

        // The gait depends only on the distance to the anchor, not on the target player.
        bool runThisPass = distance > RunThreshold;
        ApplyGaitSpeed(runThisPass);

        // Widen the legal turn rate, guarantee a steering ramp, and only surrender root rotation
        // when manual pursuit does not control it.
        agent.angularSpeed = AgentAngularSpeedDegrees;
        agent.acceleration = Mathf.Max(agent.acceleration, AgentAcceleration);

        if (!UsesManualTargetFacing)
        {
            agent.updateRotation = !ManualPursuitControlsAgentRotation;
        }
        else
        {
            // Face the held hull, not the player.
            FaceActionPoint(anchor);
        }

        // isStopped may only be set while the agent is on the nav mesh; otherwise Unity reports an
        // error.
        if (agent.isOnNavMesh)
        {
            agent.isStopped = false;
        }

        // Clearing movingTowardsTargetPlayer keeps the destination on the prowl point instead of
        // retargeting the sheltered player.
        movingTowardsTargetPlayer = false;
        moveTowardsDestination = true;
        SetDestinationToPosition(destination, false);

        SetLocalBehaviourState(BehaviourStateTracking);
        SetMotionStateIfChanged(runThisPass ? BundyAnimatorParams.MotionRun : BundyAnimatorParams.MotionWalk);

        if (Time.time >= _nextShipSiegeProwlLogAt)
        {
            _nextShipSiegeProwlLogAt = Time.time + ShipSiegeProwlLogIntervalSeconds;
            LogDiagnostic(
                BundyLogCategory.Siege,
                2,
                $"[BundySiege] fallback {moveMode} distance={distance:F2}m, radius={prowlRadius:F2}m, "
                + $"destination={FormatVector(destination)}, nextPoundIn={Mathf.Max(0f, _nextShipSiegePoundAt - Time.time):F2}s");
        }
    }

    /// <summary>
    /// Ends a fallback that has not ticked for over 0.75 seconds, for when the siege branch simply
    /// stops being called and never exits.
    /// </summary>
    private void MaybeExpireStrangerShipSiegeFallback()
    {
        if (!_shipSiegeFallbackActive)
        {
            return;
        }

        // Only expire once the fallback has gone more than 0.75s without a tick.
        if (Time.time - _shipSiegeFallbackLastTickAt <= ShipSiegeFallbackStaleSeconds)
        {
            return;
        }

        ExitStrangerShipSiegeFallback("fallback branch no longer running");
    }

    /// <summary>
    /// Safe to call repeatedly: after the first exit it returns at once and logs nothing. The pound
    /// count is not reset here; only the next engage clears it.
    /// </summary>
    private void ExitStrangerShipSiegeFallback(string reason)
    {
        if (!_shipSiegeFallbackActive)
        {
            return;
        }

        _shipSiegeFallbackActive = false;
        _hasShipSiegeAnchor = false;
        _shipSiegeAnchorMode = "none";
        _shipSiegePoundDueSince = -1f;
        // Negative infinity lets the next engage search for an anchor immediately.
        _nextShipSiegeAnchorRevalidateAt = float.NegativeInfinity;

        // Drop a pending pound hold and stop its swing animation so pursuit and interrupts
        // resume on their own cadence.
        bool holding = Time.time < _shipSiegePoundHoldUntil;
        _shipSiegePoundHoldUntil = float.NegativeInfinity;
        if (holding)
        {
            OnBatterySiegeAnimationStopped();
        }

        LogInfo(
            BundyLogCategory.Siege,
            1,
            $"[BundySiege] fallback exited reason={reason}, pounds={_shipSiegePoundCount}");
    }
}
