/*
 * Tracks what the AI knows about its assigned stranger target and the other players, and places
 * its body during locked actions. Each tick, TryPrepareStrangerSnapshotTarget copies the assigned
 * target into _primaryTarget and targetPlayer, or wipes all memory once that player is gone. The
 * refresh methods record a sighting only when a line-of-sight test passes. CanUseLiveHuntTarget
 * decides whether pursuit may read the player's real position or must follow the stored snapshot:
 * an override first, then a prediction, then the last known point. The player scans walk
 * allPlayerScripts. The paired finisher code grounds and clamps a root snap next to the victim.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using TelviVia.Contracts.Payload;

namespace TelviVia.Escalations.Bundy.AI;

public abstract partial class BundyAIBase
{
    /// <summary>
    /// Snaps a remembered point onto the nav mesh within a 4 m radius in any area. If nothing is
    /// found, the raw point comes back unchanged, so callers always get a position, though it may
    /// lie off the mesh.
    /// </summary>
    private Vector3 ResolveSnapshotToNavMesh(Vector3 position)
    {
        if (NavMesh.SamplePosition(position, out NavMeshHit hit, 4f, NavMesh.AllAreas))
        {
            return hit.position;
        }

        return position;
    }

    /// <summary>
    /// Returns false when targeting is inactive, or when the assigned player is no longer living.
    /// </summary>
    private bool TryPrepareStrangerSnapshotTarget()
    {
        if (!_strangerTargetingActive)
        {
            return false;
        }

        if (!IsLivingPlayer(_strangerTarget))
        {
            _primaryTarget = null;
            targetPlayer = null;
            _hasStrangerLastKnownPosition = false;
            ClearStrangerDestinationOverride();
            ResetStrangerExitLurk();
            _strangerPerceptionInitialized = false;
            _strangerLiveTargetUntil = float.NegativeInfinity;
            _strangerHuntHoldUntil = float.NegativeInfinity;
            _strangerRecentMemoryUntil = float.NegativeInfinity;
            _strangerLastKnownVelocity = Vector3.zero;
            return false;
        }

        _primaryTarget = _strangerTarget;
        targetPlayer = _strangerTarget;
        // The refresh runs before the return check, so a sighting on this tick already counts
        // toward _hasStrangerLastKnownPosition.
        TryRefreshStrangerLiveTargetKnowledge(_strangerTarget);
        return _hasStrangerLastKnownPosition || CanUseLiveHuntTarget(_strangerTarget) || IsAssignedStrangerTarget(_strangerTarget);
    }

    /// <summary>
    /// For any player other than the assigned one, this only reports live usability and writes no
    /// memory. During a stagger it records nothing and returns false. During a non-target interrupt
    /// it still stores the sighting, but returns false because the interrupt owns pursuit.
    /// </summary>
    private bool TryRefreshStrangerLiveTargetKnowledge(PlayerControllerB target)
    {
        if (!_strangerTargetingActive || !IsLivingPlayer(target) || target != _strangerTarget)
        {
            return CanUseLiveHuntTarget(target);
        }

        if (_actionKind == ActionKind.Stagger)
        {
            return false;
        }

        if (_pursuitMode == PursuitMode.NonTargetInterrupt)
        {
            RefreshStrangerKnowledgeDuringInterrupt(target);
            return false;
        }

        // A sighting goes through AcquireStrangerContact as a Live contact, flagged as a routine
        // refresh.
        if (CanLocallyAcquireStrangerTarget(target))
        {
            AcquireStrangerContact(
                target.transform.position,
                "direct LOS",
                StrangerContactQuality.Live,
                routineSightRefresh: true);
        }

        return CanUseLiveHuntTarget(target);
    }

    /// <summary>
    /// Writes the last known fields directly instead of going through AcquireStrangerContact. The
    /// velocity update runs before _strangerLastKnownPosition is overwritten, so the previous
    /// snapshot is still in place during that call.
    /// </summary>
    private void RefreshStrangerKnowledgeDuringInterrupt(PlayerControllerB target)
    {
        if (!CanLocallyAcquireStrangerTarget(target))
        {
            return;
        }

        Vector3 exact = ResolveSnapshotToNavMesh(target.transform.position);
        UpdateStrangerLastKnownVelocity(exact, StrangerContactQuality.Live);
        _strangerLastKnownPosition = exact;
        _strangerLastKnownAt = Time.time;
        _hasStrangerLastKnownPosition = true;
        // A fresh exact sighting discards any prediction timing. The memory window is clamped at
        // zero. For example, PursuitMemorySeconds = 6 keeps memory until now + 6 s.
        _strangerPredictedPursuitAt = float.NegativeInfinity;
        _strangerRecentMemoryUntil = Time.time + Mathf.Max(0f, PursuitMemorySeconds);

        // Keep the pursuit reference current even while the interrupt owns the body.
        _lastKnownPursuitPosition = _strangerLastKnownPosition;
        _hasLastKnownPursuitPosition = true;
    }

    /// <summary>
    /// The sight range reaches 2 m past the player, with a minimum of 2 m. For a player 10 m away,
    /// maxDistance is 12.
    /// </summary>
    private bool CanLocallyAcquireStrangerTarget(PlayerControllerB target)
    {
        if (!IsLivingPlayer(target))
        {
            return false;
        }

        float distance = Vector3.Distance(transform.position, target.transform.position);
        return HasLineOfSightToPlayer(target, Mathf.Max(2f, distance + 2f));
    }

    /// <summary>
    /// The checks run in order. With targeting off, or during an interrupt, any living player is
    /// usable live. A non-assigned player never is. The assigned player is always live while it is
    /// the action target, the basic-attack victim or the grabbed player. Otherwise it is live only
    /// in Hunt state, up to and including _strangerLiveTargetUntil.
    /// </summary>
    private bool CanUseLiveHuntTarget(PlayerControllerB target)
    {
        if (!IsLivingPlayer(target))
        {
            return false;
        }

        if (!_strangerTargetingActive || _pursuitMode == PursuitMode.NonTargetInterrupt)
        {
            return true;
        }

        if (target != _strangerTarget)
        {
            return false;
        }

        if (_actionTarget == target || _activeBasicVictim == target || _grabbedTarget == target)
        {
            return true;
        }

        return _strangerPerceptionState == StrangerPerceptionState.Hunt
            && Time.time <= _strangerLiveTargetUntil;
    }

    private bool IsAssignedStrangerTarget(PlayerControllerB target)
    {
        return _strangerTargetingActive
            && IsLivingPlayer(target)
            && target == _strangerTarget;
    }

    /// <summary>
    /// Same as the assigned-target check, but false while a non-target interrupt is running.
    /// </summary>
    private bool IsAssignedStrangerPursuitTarget(PlayerControllerB target)
    {
        return IsAssignedStrangerTarget(target) && _pursuitMode != PursuitMode.NonTargetInterrupt;
    }

    private bool HasStrangerSnapshotDestination(PlayerControllerB target)
    {
        return _strangerTargetingActive
            && target == _strangerTarget
            && (_hasStrangerDestinationOverride || _hasStrangerLastKnownPosition);
    }

    /// <summary>
    /// Priority order: an active override wins, then a predicted pursuit position, then the raw
    /// last known point.
    /// </summary>
    private Vector3 GetStrangerSnapshotDestination()
    {
        if (_hasStrangerDestinationOverride)
        {
            return _strangerDestinationOverride;
        }

        return TryGetPredictedPursuitPosition(out Vector3 predicted)
            ? predicted
            : _strangerLastKnownPosition;
    }

    /// <summary>
    /// Returns the exact position whenever live use is allowed. Otherwise only the assigned target
    /// with a stored snapshot yields a position, predicted or last known. On false, position stays
    /// Vector3.zero.
    /// </summary>
    internal bool TryGetBelievedHuntTargetPosition(PlayerControllerB target, out Vector3 position)
    {
        position = Vector3.zero;
        if (CanUseLiveHuntTarget(target))
        {
            position = target.transform.position;
            return true;
        }

        if (!IsAssignedStrangerTarget(target) || !_hasStrangerLastKnownPosition)
        {
            return false;
        }

        position = TryGetPredictedPursuitPosition(out Vector3 predicted)
            ? predicted
            : _strangerLastKnownPosition;
        return true;
    }

    /// <summary>
    /// Also writes the general pursuit reference, so code reading _lastKnownPursuitPosition follows
    /// the override too.
    /// </summary>
    private void SetStrangerDestinationOverride(Vector3 destination, string kind)
    {
        _strangerDestinationOverride = destination;
        _hasStrangerDestinationOverride = true;
        _strangerDestinationOverrideKind = kind;
        _lastKnownPursuitPosition = destination;
        _hasLastKnownPursuitPosition = true;
    }

    /// <summary>
    /// Only the flag and kind are reset. The stored override vector and _lastKnownPursuitPosition
    /// keep their values.
    /// </summary>
    private void ClearStrangerDestinationOverride()
    {
        _hasStrangerDestinationOverride = false;
        _strangerDestinationOverrideKind = "none";
    }

    private void EndStrangerExitLurk()
    {
        _strangerExitLurkCommittedUntil = float.NegativeInfinity;
        _strangerExitLurkEntranceId = -1;
    }

    /// <summary>
    /// Unlike EndStrangerExitLurk, this also clears _strangerExitLurkAllowedAt. It is the variant
    /// used when the target dies.
    /// </summary>
    private void ResetStrangerExitLurk()
    {
        EndStrangerExitLurk();
        _strangerExitLurkAllowedAt = float.NegativeInfinity;
    }

    /// <summary>
    /// The snapshot is used only when one exists and the live position is not allowed.
    /// </summary>
    private bool ShouldUseStrangerSnapshotDestination(PlayerControllerB target)
    {
        return HasStrangerSnapshotDestination(target) && !CanUseLiveHuntTarget(target);
    }

    /// <summary>
    /// Picks uniformly among hunt candidates, skipping the excluded player. Random.Range with int
    /// bounds excludes the maximum, so the index runs from 0 to Count − 1. Returns null when no
    /// candidate is left.
    /// </summary>
    private PlayerControllerB SelectRandomLivingPlayer(PlayerControllerB excluded)
    {
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null || players.Length == 0)
        {
            return null;
        }

        var candidates = new List<PlayerControllerB>();
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB player = players[i];
            if (IsHuntCandidate(player) && player != excluded)
            {
                candidates.Add(player);
            }
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        return candidates[UnityEngine.Random.Range(0, candidates.Count)];
    }

    /// <summary>
    /// Finds the nearest hunt candidate, other than the primary target, within
    /// EffectiveNonTargetInterruptRange who is also in sight.
    /// </summary>
    private PlayerControllerB FindNonTargetInterruptPlayer()
    {
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null)
        {
            return null;
        }

        PlayerControllerB best = null;
        float bestDistance = EffectiveNonTargetInterruptRange;
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB player = players[i];
            if (!IsHuntCandidate(player) || player == _primaryTarget)
            {
                continue;
            }

            // The distance filter runs before the line-of-sight test, so rays are cast only for
            // players nearer than the current best. On an exact tie, the later array entry wins.
            float distance = Vector3.Distance(transform.position, player.transform.position);
            if (distance > bestDistance)
            {
                continue;
            }

            if (!HasLineOfSightToPlayer(player, EffectiveNonTargetInterruptRange))
            {
                continue;
            }

            if (distance <= bestDistance)
            {
                best = player;
                bestDistance = distance;
            }
        }

        return best;
    }

    /// <summary>
    /// Tries three sight points and succeeds if any one is visible: 1 m above the root, the head
    /// (the camera, or a fallback height), and 0.4 m above the root.
    /// </summary>
    private bool HasLineOfSightToPlayer(PlayerControllerB player, float maxDistance)
    {
        if (!IsReachableHuntTarget(player))
        {
            return false;
        }

        // Ceiled and padded by 2 m, with a minimum of 1. For example, maxDistance 12.3 gives 14.3,
        // which becomes 15. A negative proximity setting is treated as 0.
        int range = Mathf.CeilToInt(Mathf.Max(1f, maxDistance + 2f));
        float proximity = Mathf.Max(0f, StrangerSightProximityMeters);
        Vector3 rootPosition = player.transform.position;
        Vector3 headPosition = player.gameplayCamera != null
            ? player.gameplayCamera.transform.position
            : rootPosition + Vector3.up * StrangerSightHeadFallbackHeight;

        return CheckLineOfSightForPosition(rootPosition + Vector3.up * 1f, 80f, range, proximity)
            || CheckLineOfSightForPosition(headPosition, 80f, range, proximity)
            || CheckLineOfSightForPosition(rootPosition + Vector3.up * 0.4f, 80f, range, proximity);
    }

    /// <summary>
    /// Unlike the hunt-candidate scans, this includes players that the mob-ignore bridge reports. A
    /// player exactly at range counts, and on ties the later array entry replaces the earlier one.
    /// Returns null if no one is within range.
    /// </summary>
    private PlayerControllerB FindClosestLivingPlayer(float range)
    {
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null)
        {
            return null;
        }

        PlayerControllerB best = null;
        float bestDistance = range;
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB player = players[i];
            if (!IsReachableHuntTarget(player))
            {
                continue;
            }

            float distance = Vector3.Distance(transform.position, player.transform.position);
            if (distance > bestDistance)
            {
                continue;
            }

            best = player;
            bestDistance = distance;
        }

        return best;
    }

    /// <summary>
    /// Counts living players within range, inclusive. Ignored players are counted too.
    /// </summary>
    private int CountLivingPlayersNear(Vector3 position, float range)
    {
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null)
        {
            return 0;
        }

        int count = 0;
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB player = players[i];
            if (IsReachableHuntTarget(player) && Vector3.Distance(position, player.transform.position) <= range)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// A player is living only if it is player-controlled, not dead and active in the hierarchy.
    /// Null counts as not living.
    /// </summary>
    private bool IsLivingPlayer(PlayerControllerB player)
    {
        return player != null
            && player.isPlayerControlled
            && !player.isPlayerDead
            && player.gameObject.activeInHierarchy;
    }

    private bool IsReachableHuntTarget(PlayerControllerB player)
    {
        return IsLivingPlayer(player);
    }

    /// <summary>
    /// Narrows living players further by excluding those that MobIgnoreBridge reports as ignored.
    /// </summary>
    private bool IsHuntCandidate(PlayerControllerB player)
    {
        return IsReachableHuntTarget(player)
            && !TelviVia.Core.Compat.MobIgnoreBridge.IsIgnored(player);
    }

    /// <summary>
    /// During a non-target interrupt, the interrupt victim is the hunt target. Otherwise the
    /// primary target is.
    /// </summary>
    private PlayerControllerB GetCurrentHuntTarget()
    {
        return _pursuitMode == PursuitMode.NonTargetInterrupt
            ? _pursuitZeroTarget
            : _primaryTarget;
    }

    /// <summary>
    /// Gives no look-at point while a paired root lock, an action, an active turn-clip lock or an
    /// animator turn state is in effect, or while the target cannot be used live. The point sits
    /// 1.45 m above the target's root.
    /// </summary>
    internal bool TryGetChaseLookAtPoint(out Vector3 point)
    {
        point = Vector3.zero;
        if (_pairedActionRootLockActive || IsActionLocked())
        {
            return false;
        }

        if (_turnClipRootLockActive && Time.time < _turnClipRootLockUntil)
        {
            return false;
        }

        if (IsAnimatorInTurnState())
        {
            return false;
        }

        PlayerControllerB target = GetCurrentHuntTarget();
        if (!IsReachableHuntTarget(target) || !CanUseLiveHuntTarget(target))
        {
            return false;
        }

        point = target.transform.position + Vector3.up * 1.45f;
        return true;
    }

    /// <summary>
    /// A dead or missing target forces idle. Otherwise ShouldRun chooses between run and walk.
    /// </summary>
    private void ApplyDesiredMotionState(PlayerControllerB target)
    {
        if (!IsLivingPlayer(target))
        {
            SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
            return;
        }

        bool running = ShouldRun(target);
        SetMotionStateIfChanged(running ? BundyAnimatorParams.MotionRun : BundyAnimatorParams.MotionWalk);
    }

    /// <summary>
    /// Facing is skipped while a lunge aim is active. The approach always runs.
    /// </summary>
    private void PrepareActionMovement(PlayerControllerB target)
    {
        if (!LungeAimActive)
        {
            FaceActionTarget(target, ManualActionTurnSpeedDegrees);
        }

        DriveActionApproach(target);
    }

    /// <summary>
    /// Each branch returns, so the first matching state decides. A stagger holds the agent only
    /// when StaggerMovementLockEnabled is set, and otherwise leaves it untouched. A door saw holds
    /// the agent and faces the stored saw point.
    /// </summary>
    private void MaintainActionMovement()
    {
        if (_finisherLungeActive)
        {
            MaintainFinisherLunge();
            return;
        }

        if (_actionKind == ActionKind.Stagger)
        {
            if (StaggerMovementLockEnabled)
            {
                HoldAgentForStagger();
            }

            return;
        }

        if (_actionKind == ActionKind.DoorSaw)
        {
            HoldAgentWithoutReset();
            FaceActionPoint(_doorSawFacePoint);
            return;
        }

        // The locked target is looked up within BasicAttackRange + 2. If it is lost, the agent
        // holds in place rather than drifting.
        PlayerControllerB target = ResolveLockedActionTarget(BasicAttackRange + 2f);
        if (!IsLivingPlayer(target))
        {
            HoldAgentWithoutReset();
            return;
        }

        if (_actionKind == ActionKind.Finisher && _activeFinisherVictimPaired)
        {
            MaintainPairedActionRootLock();
            HoldAgentWithoutReset();
            return;
        }

        if (!LungeAimActive)
        {
            FaceActionTarget(target, ManualActionTurnSpeedDegrees);
        }

        // After the impact lands, the agent stops, unless a chain-attack glide or spin advance is
        // still moving it. Emotes always hold.
        if ((_actionImpactResolved && !IsChainAttackGlideActive() && !IsSpinAdvanceActive())
            || _actionKind == ActionKind.Emote)
        {
            HoldAgentWithoutReset();
            return;
        }

        DriveActionApproach(target);
    }

    private void PreparePairedFinisherMovement(PlayerControllerB target)
    {
        FaceActionTarget(target);
        HoldAgentWithoutReset();
    }

    /// <summary>
    /// Uses the victim's height as the reference when the victim is living, and the input height
    /// otherwise. If grounding fails, that reference height is used directly.
    /// </summary>
    private Vector3 ResolveGroundedPairedRoot(Vector3 position, PlayerControllerB victim)
    {
        Vector3 adjusted = position;
        float victimY = IsLivingPlayer(victim) ? victim.transform.position.y : position.y;
        if (TryResolveGroundY(position, victim, victimY, out float groundY))
        {
            adjusted.y = groundY;
        }
        else
        {
            adjusted.y = victimY;
        }

        return adjusted;
    }

    /// <summary>
    /// Takes the highest of three heights: a nav mesh sample within 3 m, the physics ground, and
    /// referenceY. For example, nav 0.2, physics 0.5 and victim 0.4 give 0.5. A finite referenceY
    /// therefore keeps the result at or above the victim's feet.
    /// </summary>
    private bool TryResolveGroundY(
        Vector3 position,
        PlayerControllerB victim,
        float referenceY,
        out float groundY)
    {
        bool found = false;
        float resolved = float.NegativeInfinity;

        if (NavMesh.SamplePosition(position, out NavMeshHit navHit, 3f, NavMesh.AllAreas))
        {
            resolved = navHit.position.y;
            found = true;
        }

        if (TryResolvePhysicsGroundY(position, victim, referenceY, out float physicsY))
        {
            resolved = found ? Mathf.Max(resolved, physicsY) : physicsY;
            found = true;
        }

        if (IsFinite(referenceY))
        {
            resolved = found ? Mathf.Max(resolved, referenceY) : referenceY;
            found = true;
        }

        groundY = found ? resolved : referenceY;
        return found && IsFinite(groundY);
    }

    /// <summary>
    /// Casts one ray down from PairedGroundProbeHeight above the point, ignoring triggers.
    /// RaycastNonAlloc returns hits in no set order, so the loop scans all of them and keeps the
    /// highest valid one.
    /// </summary>
    private bool TryResolvePhysicsGroundY(
        Vector3 position,
        PlayerControllerB victim,
        float referenceY,
        out float groundY)
    {
        groundY = 0f;
        Vector3 origin = new(position.x, position.y + PairedGroundProbeHeight, position.z);
        int hitCount = Physics.RaycastNonAlloc(
            origin,
            Vector3.down,
            PairedGroundHitBuffer,
            PairedGroundProbeDistance,
            PayloadCartGroundSampler.SurfaceMask,
            QueryTriggerInteraction.Ignore);
        if (hitCount <= 0)
        {
            return false;
        }

        // A full buffer may mean some hits were dropped. This is logged once, while
        // s_pairedGroundOverflowLogged is unset.
        if (hitCount >= PairedGroundHitBuffer.Length && !s_pairedGroundOverflowLogged)
        {
            s_pairedGroundOverflowLogged = true;
            TelviVia.Bootstrap.BundyPlugin.Log?.LogDebug(
                $"[{VariantName}] Paired ground raycast filled its {PairedGroundHitBuffer.Length}-hit buffer; using the best returned hit.");
        }

        bool found = false;
        float resolved = float.NegativeInfinity;
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit hit = PairedGroundHitBuffer[i];
            // Skips hits on the AI's own hierarchy and on the victim, so neither body counts as
            // ground.
            if (hit.collider == null || IsIgnoredPairedGroundHit(hit.collider.transform, victim))
            {
                continue;
            }

            // Rejects surfaces more than 2.25 m from the reference height. For example, with
            // referenceY 1.0, a hit at 3.5 differs by 2.5 and is skipped.
            if (Mathf.Abs(hit.point.y - referenceY) > 2.25f || !IsFinite(hit.point.y))
            {
                continue;
            }

            resolved = found ? Mathf.Max(resolved, hit.point.y) : hit.point.y;
            found = true;
        }

        // When no valid hit remains, groundY is negative infinity and the method returns false.
        groundY = resolved;
        return found;
    }

    private bool IsIgnoredPairedGroundHit(Transform hitTransform, PlayerControllerB victim)
    {
        if (hitTransform == null)
        {
            return true;
        }

        if (hitTransform.IsChildOf(transform))
        {
            return true;
        }

        return victim != null && hitTransform.IsChildOf(victim.transform);
    }

    private void SnapRootToPairedFinisherVictim(PlayerControllerB victim)
    {
        if (!IsLivingPlayer(victim))
        {
            return;
        }

        // Uses the flattened facing direction. If it is nearly vertical, the direction toward the
        // victim is used instead, and world forward as a last resort.
        Vector3 forward = transform.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.001f)
        {
            forward = victim.transform.position - transform.position;
            forward.y = 0f;
        }

        if (forward.sqrMagnitude < 0.001f)
        {
            forward = Vector3.forward;
        }

        forward.Normalize();

        Vector3 priorPosition = transform.position;
        // The root stands GetPairedFinisherRootBackoff metres behind the victim along forward, and
        // is then grounded.
        Vector3 candidatePosition = victim.transform.position - forward * GetPairedFinisherRootBackoff();
        candidatePosition = ResolveGroundedPairedRoot(candidatePosition, victim);

        Vector3 delta = candidatePosition - priorPosition;
        // A non-finite delta aborts the snap without moving or rotating.
        if (!IsFinite(delta))
        {
            return;
        }

        // Caps the jump length, with a floor of 0.1 m. For example, a cap of 0.5 and a delta of
        // length 1.2 move the root 0.5 m along the delta.
        float maxDistance = Mathf.Max(0.1f, GetPairedFinisherMaxRootSnapDistance());
        if (delta.sqrMagnitude > maxDistance * maxDistance)
        {
            candidatePosition = priorPosition + Vector3.ClampMagnitude(delta, maxDistance);
        }

        Quaternion facingRotation = Quaternion.LookRotation(forward, Vector3.up);
        bool warped = false;
        // Warping moves the agent when it is enabled and on the nav mesh. Setting nextPosition
        // keeps the agent's simulated position in step with the warp.
        if (agent != null && agent.enabled && agent.isOnNavMesh)
        {
            warped = agent.Warp(candidatePosition);
            if (warped)
            {
                agent.nextPosition = candidatePosition;
            }
        }

        // If no warp happened, the transform is written directly. The rotation is applied in
        // either case.
        if (!warped)
        {
            transform.position = candidatePosition;
        }

        transform.rotation = facingRotation;
        LogInfo(
            "Paired finisher root snap: victim=" + PlayerLabel(victim) +
            ", from=" + FormatVector(priorPosition) +
            ", to=" + FormatVector(transform.position) +
            ", victimPos=" + FormatVector(victim.transform.position) +
            ", warped=" + warped + ".");
    }
}
