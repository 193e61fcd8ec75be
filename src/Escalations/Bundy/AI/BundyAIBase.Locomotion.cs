using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Escalations.Bundy.AI;

/// <summary>
/// Agent setup and recovery, round readiness, the visual yaw correction and the overhead sprint.
/// </summary>
public abstract partial class BundyAIBase : EnemyAI
{
    private const float AgentNavMeshRecoveryIntervalSeconds = 1f;
    private const float AgentNavMeshRecoveryRadius = 4f;

    private Transform _visualYawTarget;
    private Quaternion _visualYawBaseLocalRotation = Quaternion.identity;
    private float _lastLandedHitAt = float.NegativeInfinity;

    #region Round and agent
    /// <summary>The ship has landed and is not leaving, so the level is live.</summary>
    private static bool RoundReady()
    {
        StartOfRound round = StartOfRound.Instance;
        return round != null && !round.inShipPhase && !round.shipIsLeaving && round.shipHasLanded;
    }

    private bool AgentReadyForMovement()
    {
        return agent != null && agent.enabled && agent.isOnNavMesh;
    }

    private void ConfigureAgent()
    {
        if (agent == null)
        {
            return;
        }

        agent.speed = WalkSpeed;
        agent.stoppingDistance = StopDistance;
        agent.angularSpeed = AgentAngularSpeedDegrees;
        agent.acceleration = Mathf.Max(agent.acceleration, AgentAcceleration);
    }

    /// <summary>
    /// The owner puts an enabled agent that lost the NavMesh back onto it, at most once a second.
    /// </summary>
    private void EnsureAgentOnNavMesh()
    {
        if (!IsOwner || agent == null || !agent.enabled || agent.isOnNavMesh ||
            Time.time < _nextAgentNavMeshRecoveryAt)
        {
            return;
        }

        _nextAgentNavMeshRecoveryAt = Time.time + AgentNavMeshRecoveryIntervalSeconds;
        TryRecoverAgentOntoNavMesh();
    }

    /// <summary>Warps the agent to the nearest NavMesh point within 4 m of the body.</summary>
    private bool TryRecoverAgentOntoNavMesh()
    {
        if (agent == null || !agent.enabled)
        {
            return false;
        }

        if (agent.isOnNavMesh)
        {
            return true;
        }

        if (!NavMesh.SamplePosition(transform.position, out NavMeshHit hit, AgentNavMeshRecoveryRadius, agent.areaMask))
        {
            return false;
        }

        return agent.Warp(hit.position);
    }

    /// <summary>Issues the target player's position as the destination at once.</summary>
    private void NavigateTowardsTargetPlayer()
    {
        if (targetPlayer == null || !AgentReadyForMovement())
        {
            return;
        }

        SetDestinationToPosition(targetPlayer.transform.position, checkForPath: false);
    }

    /// <summary>
    /// Turns the animated model about the body's up axis by the variant's correction, with the
    /// run values while the motion state is Run. The model's own rest rotation is kept as the base.
    /// </summary>
    private void ApplyVisualYawCorrection()
    {
        if (creatureAnimator == null || creatureAnimator.transform == transform)
        {
            return;
        }

        Transform visual = creatureAnimator.transform;
        if (_visualYawTarget != visual)
        {
            _visualYawTarget = visual;
            _visualYawBaseLocalRotation = visual.localRotation;
        }

        bool running = _lastMotionState == BundyAnimatorParams.MotionRun;
        float yaw = running ? RunVisualYawCorrectionDegrees : VisualYawCorrectionDegrees;
        float roll = running ? RunVisualRollCorrectionDegrees : 0f;
        visual.localRotation = _visualYawBaseLocalRotation * Quaternion.Euler(0f, yaw, roll);
    }
    #endregion

    #region Overhead sprint
    private void NoteLandedHitOnPlayer()
    {
        _lastLandedHitAt = Time.time;
    }

    /// <summary>
    /// Owner-side sprint state: a sprint starts when forced, armed by a knockdown taunt, or won on
    /// a periodic roll while the target is far and no hit has landed for a while; it winds down
    /// after its maximum length, when the target is lost or once it is within attack reach.
    /// </summary>
    private void UpdateSprintState(PlayerControllerB target)
    {
        if (!UsesOverheadSprint)
        {
            if (_sprintPhase != SprintPhase.None)
            {
                AbandonSprint("variant has no sprint");
            }

            return;
        }

        float now = Time.time;
        switch (_sprintPhase)
        {
            case SprintPhase.None:
                if (ShouldStartSprint(target, now))
                {
                    BeginSprint(target);
                }

                break;
            case SprintPhase.Running:
                if (!IsLivingPlayer(target))
                {
                    BeginSprintWindDown("target lost");
                }
                else if (!_sprintForcedByDebug && now - _sprintStartedAt >= SprintMaxSeconds)
                {
                    BeginSprintWindDown("max duration");
                }
                else if (IsSprintArrivalAttackReady(target))
                {
                    BeginSprintWindDown("arrived");
                }

                break;
            case SprintPhase.WindingDown:
                if (now - _sprintWindDownStartedAt >= SprintWindDownMaxSeconds)
                {
                    EndSprint();
                }

                break;
        }
    }

    private bool ShouldStartSprint(PlayerControllerB target, float now)
    {
        if (!IsLivingPlayer(target) || IsActionLocked() || !AgentReadyForMovement())
        {
            return false;
        }

        if (ForceSprintEnabled || _sprintPendingFromTaunt)
        {
            return true;
        }

        if (now < _nextSprintAllowedAt || now < _nextSprintRollAt)
        {
            return false;
        }

        _nextSprintRollAt = now + Mathf.Max(0.5f, SprintRollIntervalSeconds);
        if (Vector3.Distance(transform.position, target.transform.position) < SprintMinDistanceMeters ||
            now - _lastLandedHitAt < SprintNoContactSeconds)
        {
            return false;
        }

        return Random.value < Mathf.Clamp01(SprintChance);
    }

    private void BeginSprint(PlayerControllerB target)
    {
        _sprintForcedByDebug = ForceSprintEnabled;
        string source = _sprintForcedByDebug ? "forced" : _sprintPendingFromTaunt ? "knockdown taunt" : "roll";
        _sprintPendingFromTaunt = false;
        _sprintPhase = SprintPhase.Running;
        _sprintStartedAt = Time.time;
        SetSprintingAnimator(true);
        SetMotionStateIfChanged(BundyAnimatorParams.MotionRun);
        LogInfo(BundyLogCategory.Movement, 1, $"Sprint start ({source}): target={PlayerLabel(target)}.");
    }

    private void BeginSprintWindDown(string reason)
    {
        _sprintPhase = SprintPhase.WindingDown;
        _sprintWindDownStartedAt = Time.time;
        SetSprintingAnimator(false);
        LogInfo(BundyLogCategory.Movement, 1, $"Sprint wind-down: {reason}.");
    }

    private void EndSprint()
    {
        _sprintPhase = SprintPhase.None;
        _sprintForcedByDebug = false;
        _nextSprintAllowedAt = Time.time + Mathf.Max(0f, SprintCooldownSeconds);
    }

    private void AbandonSprint(string reason)
    {
        if (_sprintPhase == SprintPhase.None)
        {
            return;
        }

        SetSprintingAnimator(false);
        EndSprint();
        LogInfo(BundyLogCategory.Movement, 1, $"Sprint abandoned: {reason}.");
    }

    /// <summary>A finished knockdown taunt with a sprint armed lets that sprint start at once.</summary>
    private void OnActionCompletedForSprint(ActionKind completedKind)
    {
        if (completedKind == ActionKind.Emote && _sprintPendingFromTaunt)
        {
            _nextSprintAllowedAt = Mathf.Min(_nextSprintAllowedAt, Time.time);
        }
    }

    private void SetSprintingAnimator(bool sprinting)
    {
        if (creatureAnimator == null)
        {
            return;
        }

        if (HasAnimatorBoolParameter(BundyAnimatorParams.Sprinting, ref _hasSprintingParameter))
        {
            creatureAnimator.SetBool(BundyAnimatorParams.Sprinting, sprinting);
        }
        else
        {
            WarnOnce(ref _warnedSprintingParameterMissing, "Animator bool 'Sprinting' missing; sprint plays on the run state.");
        }
    }

    /// <summary>Attacks wait while a sprint is running, except the arrival swing.</summary>
    private bool IsSprintHoldingAttacks()
    {
        return _sprintPhase == SprintPhase.Running;
    }

    private bool IsSprintArrivalAttackReady(PlayerControllerB target)
    {
        return IsLivingPlayer(target) &&
               Vector3.Distance(transform.position, target.transform.position) <= GetBasicAttackStartRange(BasicAttackRange);
    }

    private bool IsSprintDrivingGroundSpeed()
    {
        return _sprintPhase == SprintPhase.Running;
    }

    /// <summary>
    /// Sprint speed, ramped up from the run speed over the intro clip when the intro ramp is on.
    /// </summary>
    private float GetSprintGroundSpeed()
    {
        float elapsed = Time.time - _sprintStartedAt;
        if (SprintIntroSpeedRampEnabled && elapsed < SprintIntroSeconds)
        {
            return Mathf.Lerp(RunSpeed, SprintSpeed, Mathf.Clamp01(elapsed / SprintIntroSeconds));
        }

        return SprintSpeed;
    }
    #endregion
}
