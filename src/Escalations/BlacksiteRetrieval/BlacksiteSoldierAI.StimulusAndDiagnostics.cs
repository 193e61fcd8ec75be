/*
 * Handles how a soldier takes in stimuli and what follows from them: direct reactions, squad-wide
 * reports, stun expiry, death and corpse settling. A reaction is stamped into a copy of the
 * networked spawn state, with its position clamped. The server then interrupts the soldier's
 * current interaction and asks for a new decision. Squad stimuli go out to the squad director,
 * which calls back into each member with a toned-down reaction. The rest is diagnostics:
 * MeasureActualMovement keeps rolling distance and speed windows that TraceMotion uses to classify
 * stalls and rate-limit its log lines, and SampleGait writes throttled animator snapshots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Escalations._Shared;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    public sealed partial class BlacksiteSoldierAI : EnemyAI, IVisibleThreat, ISwitchOperator
    {
        /// <summary>
        /// Writes into the caller's copy of the state struct, so the caller must assign it back to
        /// the network variable for it to take effect. Incrementing ReactionSequence makes a repeat
        /// of the same reaction kind at the same place still differ from the last stamped state.
        /// </summary>
        private void StampReaction(ref BlacksiteSoldierSpawnState state, BlacksiteSoldierReactionKind reaction, Vector3 stimulusPosition, ulong attackerClientId)
        {
            state.ReactionValue = (byte)reaction;
            state.ReactionSequence++;
            state.StimulusPosition = ClampStimulusPosition(stimulusPosition);
            state.LastAttackerClientId = attackerClientId;
        }

        /// <summary>
        /// Keeps the stimulus direction but caps its distance from the soldier. The squared length
        /// is tested against 576 (24 squared), and an offset past that is rescaled to
        /// MaxStimulusOffset. Example: soldier at the origin and stimulus at (30, 0, 40) gives an
        /// offset of length 50 and squared length 2500, so the result lies along (0.6, 0, 0.8) at
        /// MaxStimulusOffset. A zero offset never reaches the normalize.
        /// </summary>
        private Vector3 ClampStimulusPosition(Vector3 stimulusPosition)
        {
            Vector3 stimulusOffset = stimulusPosition - transform.position;
            if (stimulusOffset.sqrMagnitude > 576f)
            {
                stimulusOffset = stimulusOffset.normalized * MaxStimulusOffset;
            }

            return transform.position + stimulusOffset;
        }

        /// <summary>
        /// Server-only. A committed traversal is never broken: the stimulus is dropped and the
        /// soldier finishes the traversal. Otherwise the coordinator is interrupted first, so the
        /// later decision request does not compete with a running interaction. The facing target is
        /// the stimulus resolved through ResolveNavMeshPosition, with 6 passed as its second
        /// argument, rather than the raw position.
        /// </summary>
        private void InterruptForStimulusServer(Vector3 stimulusPosition)
        {
            if (!IsServerAuthority() || isEnemyDead)
            {
                return;
            }

            if (_interactionCoordinator != null && _interactionCoordinator.IsCommittedTraversal)
            {
                return;
            }

            _interactionCoordinator?.Interrupt("damage or forced reaction");
            Vector3 reactionPoint = ResolveNavMeshPosition(stimulusPosition, 6f);
            Navigator.PauseForStimulus();
            RequestDecision(BlacksiteDecisionCause.Stimulus);
            FacePoint(reactionPoint);
        }

        /// <summary>
        /// Reports only from an authoritative, configured soldier that has a squad director. A null
        /// source is reported as this soldier.
        /// </summary>
        private void BroadcastSquadStimulusServer(BlacksiteSoldierReactionKind reaction, Vector3 stimulusPosition, BlacksiteSoldierAI source)
        {
            if (IsServerAuthority() && _spawnState.Value.IsConfigured &&
                TryGetSquadDirector(out BlacksiteSquadDirector director))
            {
                director.ReportStimulus(source ?? this, reaction, stimulusPosition);
            }
        }

        /// <summary>
        /// Explosion and LoudNoise reach squadmates unchanged. Every other kind, such as damage,
        /// arrives as plain Noise. ulong.MaxValue goes in the attacker-client slot, so no real
        /// client id is attached to a relayed stimulus.
        /// </summary>
        internal void ReceiveSquadStimulusFromDirector(BlacksiteSoldierReactionKind sourceReaction, Vector3 stimulusPosition)
        {
            BlacksiteSoldierReactionKind propagatedReaction = sourceReaction == BlacksiteSoldierReactionKind.Explosion
                || sourceReaction == BlacksiteSoldierReactionKind.LoudNoise
                    ? sourceReaction
                    : BlacksiteSoldierReactionKind.Noise;
            ReactToStimulusServer(propagatedReaction, stimulusPosition, ulong.MaxValue, false);
        }

        /// <summary>
        /// Clears a timed stun once server time passes StunEndServerTime. It does nothing while
        /// stunnedIndefinitely is above zero, so an indefinite stun outlasts any timed one. The
        /// state is a struct copy, so the cleared flags only replicate because of the assignment
        /// back to _spawnState. Ending the navigator dwell before requesting a decision lets the
        /// new decision move the soldier straight away.
        /// </summary>
        private void RefreshStunStateServer()
        {
            BlacksiteSoldierSpawnState state = _spawnState.Value;
            if (!state.IsConfigured || !state.IsStunned || stunnedIndefinitely > 0 ||
                GetServerTime() < state.StunEndServerTime)
            {
                return;
            }

            state.IsStunned = false;
            state.StunEndServerTime = 0;
            _spawnState.Value = state;
            _navigator?.EndDwell();
            RequestDecision(BlacksiteDecisionCause.Outcome);
        }

        /// <summary>
        /// Runs once per death, guarded by _deadStateApplied, and never for a converted soldier.
        /// </summary>
        private void HandleDeadState()
        {
            if (_deadStateApplied || IsConverted)
            {
                return;
            }

            _deadStateApplied = true;
            Navigator.BeginSeat("dead");
            // The bundled death clip is a fallback, used only when dieSFX or creatureVoice is
            // missing.
            if (dieSFX == null || creatureVoice == null)
            {
                AudioClip[] deathClips = ContractAssetLoader.BlacksiteDeathReactionClips;
                if (deathClips != null && deathClips.Length > 0)
                {
                    // The uint casts keep the index non-negative for a negative seed. Example:
                    // seed -1 becomes 4294967295, and 4294967295 % 3 gives index 0 for three
                    // clips.
                    int deathIndex = (int)((uint)_animationSeed % (uint)deathClips.Length);
                    PlayReactionClipLocal(deathClips[deathIndex], 0.72f, 1f);
                }
            }
            TrySetBool(DeadHash, true);
            // Passing true also reaches colliders on inactive children, so a child enabled later
            // does not bring back a live hitbox.
            foreach (Collider collider in GetComponentsInChildren<Collider>(true))
            {
                if (collider != null)
                {
                    collider.enabled = false;
                }
            }

            _weaponVisual?.Destroy();
            ApplyLifecyclePresentation("dead");
        }

        /// <summary>
        /// Reports whether the dead pose has come fully to rest. Once true it stays latched through
        /// _corpseSettled. On the server it waits for _deadServerReleased.
        /// </summary>
        private bool IsSettledCorpse()
        {
            if (!_deadStateApplied || IsConverted || EffectiveLifecycle != BlacksiteLifecycleState.Dead)
            {
                return false;
            }

            if (_corpseSettled)
            {
                return true;
            }

            if (IsServerAuthority() && !_deadServerReleased)
            {
                return false;
            }

            // Any animator that cannot confirm the Dead bool resets the dwell timer, so the 0.5
            // second wait starts again from the next confirmed frame.
            if (_animator == null || !_animator.isActiveAndEnabled || !_animator.isInitialized ||
                !HasParameter(DeadHash, AnimatorControllerParameterType.Bool) || !_animator.GetBool(DeadHash))
            {
                _corpseDeadSince = -1f;
                return false;
            }

            const float dwell = 0.5f;
            float now = Time.time;
            if (_corpseDeadSince < 0f)
            {
                _corpseDeadSince = now;
            }

            // Everything must be quiet at once: 0.5 seconds since Dead was seen, no layer-0
            // transition, the current state played through at least once, no held carry clip, aim
            // and carry layer weights and pitch near zero, and no audio playing. Example: Dead
            // seen at t=10 gives false at 10.3, and true at 10.6 if the state has finished and the
            // audio is silent.
            if (now - _corpseDeadSince < dwell || _animator.IsInTransition(0) ||
                _animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f ||
                CarryClipHeld ||
                (_aimPose != null && (_aimPose.LayerWeight > 0.001f || _aimPose.CarryLayerWeight > 0.001f ||
                    Mathf.Abs(_aimPose.PitchDegrees) >= 0.01f)) ||
                (_audioSource != null && _audioSource.isPlaying))
            {
                return false;
            }

            _corpseSettled = true;
            return true;
        }

        /// <summary>
        /// Reads "none" until TraceMotion has logged at least one motion line.
        /// </summary>
        internal string LastStallOwner => _lastStallOwner ?? "none";

        internal int DiagnosticIdentity
        {
            get
            {
                // Uses the network object id while spawned, truncated to int without an overflow
                // check. Before spawn it falls back to the Unity instance id, so one soldier's
                // diagnostics carry different identities before and after spawning.
                return NetworkObject != null && NetworkObject.IsSpawned
                    ? unchecked((int)NetworkObject.NetworkObjectId)
                    : GetInstanceID();
            }
        }

        /// <summary>
        /// Runs only with diagnostics enabled. The first call just records a position, so spawn
        /// placement adds no distance. Distance builds up every call, but the rolling windows are
        /// sampled every 0.2 seconds.
        /// </summary>
        private void MeasureActualMovement()
        {
            if (!BlacksiteDiagnostics.Enabled)
            {
                return;
            }

            Vector3 position = transform.position;
            if (_diagnosticPositionSet)
            {
                _diagnosticMetres += Vector3.Distance(position, _diagnosticPrevious);
            }

            _diagnosticPositionSet = true;
            _diagnosticPrevious = position;
            if (Time.time >= _diagnosticNextSample)
            {
                _diagnosticNextSample = Time.time + 0.2f;
                _movementSamples.Enqueue((Time.time, _diagnosticMetres));
                // Drops samples older than 5 seconds but always keeps one, so Peek is safe. Moved
                // distance is the running total minus the oldest sample kept.
                while (_movementSamples.Count > 1 && _movementSamples.Peek().Time < Time.time - 5f)
                {
                    _movementSamples.Dequeue();
                }

                _movedMetresLast5s = _diagnosticMetres - _movementSamples.Peek().Metres;
                Queue<(float Time, float Metres)> onSecondWindow = _motionSamples1s;
                onSecondWindow.Enqueue((Time.time, _diagnosticMetres));
                // Same pruning over a 1 second window. Example: at t=1.0 the oldest kept sample is
                // at t=0.0 with 2.0 m, and the total is now 3.5 m, giving 1.5 m / 1.0 s = 1.5.
                while (onSecondWindow.Count > 1 && onSecondWindow.Peek().Time < Time.time - 1f)
                {
                    onSecondWindow.Dequeue();
                }

                (float Time, float Metres) oldest = onSecondWindow.Peek();
                float actualWindow = Time.time - oldest.Time;
                _speedLast1s = actualWindow > AimPointSyncDistance ? (_diagnosticMetres - oldest.Metres) / actualWindow : 0f;
            }

            // Called on every invocation, not only on sample ticks, so stall classification runs
            // at frame rate.
            TraceMotion();
        }

        /// <summary>
        /// Server-only. Expired detail windows are closed before the initialized and dead checks,
        /// so a dead or uninitialized soldier cannot leave one open. The motion sample uses the
        /// speed from MeasureActualMovement, which stays at its last value while diagnostics are
        /// off.
        /// </summary>
        private void TraceMotion()
        {
            if (!IsServerAuthority())
            {
                return;
            }

            int diagnosticIdentity = DiagnosticIdentity;
            BlacksiteDiagnostics.CloseExpiredDetailWindow(diagnosticIdentity, MemberIndex);
            if (!_initialized || isEnemyDead)
            {
                return;
            }

            BlacksiteSoldierAI.BlacksiteNavigator navigator = _navigator;
            if (navigator == null)
            {
                return;
            }

            BlacksiteMotionSample sample = navigator.BuildMotionSample(_speedLast1s);
            // The 0.2 speed threshold marks real movement. The first call also sets the timestamp,
            // so sinceMotion never measures from zero time.
            if (sample.Speed >= 0.2f || !_lastMotionAtSet)
            {
                _lastMotionAt = Time.time;
                _lastMotionAtSet = true;
            }

            BlacksiteStallOwner owner = BlacksiteMotionPolicy.Classify(sample, out string detail);
            BlacksiteSpeedOwner locomotion = BlacksiteMotionPolicy.ClassifySpeedOwner(sample);
            // The change flags cascade: a new stall owner implies a speed-owner change, which
            // implies a detail change. The stored values are updated whether or not a line is
            // logged.
            bool enteredStall = !_stallOwnerKnown || owner != _lastStallOwnerKind;
            bool speedOwnerChanged = enteredStall || locomotion != _lastSpeedOwner;
            bool detailChanged = speedOwnerChanged || !string.Equals(detail, _lastStallDetail, StringComparison.Ordinal);
            _stallOwnerKnown = true;
            _lastStallOwnerKind = owner;
            _lastStallDetail = detail;
            _lastSpeedOwner = locomotion;

            if (enteredStall)
            {
                BlacksiteDiagnostics.OpenDetailWindow(diagnosticIdentity, MemberIndex, "stall");
            }

            bool detailWindowOpen = BlacksiteDiagnostics.IsDetailOpen(diagnosticIdentity);
            bool due = Time.time >= _nextMotionTraceAt;
            // Steady state with no open detail window: only the 1 second trace clock advances and
            // nothing is logged.
            if (!speedOwnerChanged && !detailWindowOpen)
            {
                if (due)
                {
                    _nextMotionTraceAt = Time.time + 1f;
                }

                return;
            }

            // Inside a detail window or after a speed-owner change, a line is written when the
            // detail text changes or the 1 second clock is due. Lines can then exceed one per
            // second while detail keeps changing.
            if (!detailChanged && !due)
            {
                return;
            }

            if (due)
            {
                _nextMotionTraceAt = Time.time + 1f;
            }

            // The shared line budget can still suppress the line. In that case LastStallOwner
            // keeps its older value even though the classification changed.
            if (!BlacksiteDiagnostics.AllowLine())
            {
                return;
            }

            string stallOwner = BlacksiteMotionPolicy.Describe(owner, detail);
            _lastStallOwner = stallOwner;
            BlacksiteDiagnostics.Log("Motion",
                $"member={MemberIndex}, stallOwner={stallOwner}, sinceMotion={Time.time - _lastMotionAt:0.00}" +
                $", speed={sample.Speed:0.00}, agentVelocity={navigator.AgentVelocity:0.00}, desiredSpeed={navigator.DesiredSpeed:0.00}, " +
                navigator.MotionDetails(sample, BehaviourGoal) +
                $", speedOwner={BlacksiteMotionPolicy.SpeedOwnerToken(locomotion)}" +
                $", dropped={navigator.DroppedIssues}" +
                $", writer={sample.BodyWriter}" +
                $", dwell={(sample.DwellUntil > sample.Now ? (sample.DwellUntil - sample.Now).ToString("0.0") : "-")}" +
                BlacksiteSoldierAI.BlacksiteNavigator.MotionLegDetails(sample));
        }

        /// <summary>
        /// Gives the go-ahead to build a gait line when output is unmuted. When muted it returns
        /// false but still counts one line per gait interval on the server. This shares
        /// _nextGaitSampleAt with SampleGait, so the two move one schedule forward.
        /// </summary>
        private bool AllowGaitSample()
        {
            if (!BlacksiteDiagnostics.OutputMuted)
            {
                return true;
            }

            if (_animator != null && _animator.runtimeAnimatorController != null && Time.time >= _nextGaitSampleAt &&
                IsServerAuthority())
            {
                _nextGaitSampleAt = Time.time + GaitSampleIntervalSeconds;
                BlacksiteHitchTracer.CountUatLine();
            }

            return false;
        }

        internal BlacksiteMemberIntent Intent => _intent;

        /// <summary>
        /// Skips unchanged intent and reason pairs. Since therefore keeps the time of the last real
        /// change, and the Decision log shows only transitions.
        /// </summary>
        private void PublishIntent(BlacksiteBehaviour intent, string reason)
        {
            if (intent == _intent.Intent && reason == _intent.Reason)
            {
                return;
            }

            _intent = new BlacksiteMemberIntent(intent, reason, Time.time);
            if (BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.Log("Decision",
                    $"member={MemberIndex}, intent={intent}, reason={reason}, since={_intent.Since:0.00}");
            }
        }

        /// <summary>
        /// Every agent field is guarded by enabled and on-mesh checks, so building this string does
        /// not touch an unbound NavMeshAgent.
        /// </summary>
        internal string CombatDecisionDetails =>
            $"movedMetresLast5s={_movedMetresLast5s:0.00}, " +
            $"behaviour={SelectedBehaviour}, goal={(BehaviourGoal?.ToString() ?? "none")}, " +
            $"issued={(Navigator.HasIssuedDestination ? Navigator.IssuedDestination.ToString("0.00") : "none")}, " +
            $"stallOwner={LastStallOwner}, branch={_intent.Reason ?? "none"}, motionHeld={_motionHeld}, " +
            $"navBound={_agent != null && _agent.enabled && _agent.isOnNavMesh}, " +
            $"path={(_agent != null && _agent.enabled && _agent.isOnNavMesh && _agent.hasPath)}, " +
            $"remaining={Navigator.RemainingDistance:0.00}, bodyAngle={_lastBodyAimAngle:0.0}, rifleAngle={_lastRifleAimAngle:0.0}, " +
            (_aimPose?.FireReadinessDetails ?? "pose=missing");

        /// <summary>
        /// Collider bounds are in world space, so the y range shows the contact body's real height
        /// in the level.
        /// </summary>
        private string BatonContactBodyDetails
        {
            get
            {
                Collider collider = _batonContactBody;
                if (collider == null)
                {
                    return "none";
                }

                Bounds bounds = collider.bounds;
                return $"{collider.name}|y={bounds.min.y:0.00}..{bounds.max.y:0.00}" +
                       $"|size={bounds.size.x:0.00}x{bounds.size.y:0.00}x{bounds.size.z:0.00}";
            }
        }

        internal string MeleeDecisionDetails
        {
            get
            {
                BlacksiteSoldierAI.BlacksiteNavigator navigator = Navigator;
                bool navBound = _agent != null && _agent.enabled && _agent.isOnNavMesh;
                BlacksiteBatonSnapshot snapshot = _baton.Value;
                // Elapsed time is server time minus the snapshot's start, so it matches across
                // peers. A NaN vertical gap means none was measured and is printed as "none".
                return $"baton={snapshot.Phase}, batonElapsed={(float)(GetServerTime() - snapshot.Started):0.00}s" +
                    $", range={_batonRange:0.00}, angle={_batonAngle:0.0}, verticalGap={(float.IsNaN(_batonVertical) ? "none" : _batonVertical.ToString("0.00"))}" +
                    $", profile={_batonContactProfile}, collider={BatonContactBodyDetails}" +
                    $", reach={BlacksiteEngagementGeometry.MinReach(_batonContactProfile):0.00}-{BlacksiteEngagementGeometry.MaxReach(_batonContactProfile):0.00}, stop={navigator.EffectiveStoppingDistance:0.00}, stopOwner={navigator.StoppingDistanceOwner}" +
                    $", goal={(_hasBatonApproachGoal ? _batonApproachGoal.ToString("0.00") : "none")}, goalAge={navigator.CombatDestinationAge:0.00}s" +
                    $", pathPending={navBound && _agent.pathPending}, pathStatus={(navBound ? _agent.pathStatus.ToString() : "unbound")}" +
                    $", remaining={navigator.RemainingDistance:0.00}, velocity={(navBound ? _agent.velocity.magnitude : 0f):0.00}" +
                    $", movementOwner={navigator.MovementOwner}, movedMetresLast5s={_movedMetresLast5s:0.00}" +
                    $", blocked={_batonBlocked}, behaviour={SelectedBehaviour}, branch={_intent.Reason ?? "none"}" +
                    $", predictedRange={_batonPredictedRange:0.00}, radialSpeed={_batonRadialSpeed:0.00}" +
                    $", lead={_batonLead:0.00}";
            }
        }

        /// <summary>
        /// Counts animator layers (zero without a controller), enabled shadow-casting lights and
        /// enabled skinned meshes. The false argument leaves inactive children out of both counts.
        /// </summary>
        internal void AddToCostCensus(BlacksiteHitchLedger ledger)
        {
            int layers = _animator != null && _animator.runtimeAnimatorController != null
                ? _animator.layerCount
                : 0;
            int shadowLights = 0;
            GetComponentsInChildren(false, CensusLights);
            for (int i = 0; i < CensusLights.Count; i++)
            {
                if (CensusLights[i].enabled && CensusLights[i].shadows != LightShadows.None)
                {
                    shadowLights++;
                }
            }

            int skinnedMeshes = 0;
            GetComponentsInChildren(false, CensusSkins);
            for (int i = 0; i < CensusSkins.Count; i++)
            {
                if (CensusSkins[i].enabled)
                {
                    skinnedMeshes++;
                }
            }

            // The census lists are cleared after counting, so they hold no component references
            // between calls.
            CensusLights.Clear();
            CensusSkins.Clear();
            NavMeshAgent registeredAgent = _agent;
            ledger.AddSoldierCensus(layers, shadowLights,
                registeredAgent != null && registeredAgent.enabled, skinnedMeshes);
        }

        /// <summary>
        /// Reports once per soldier, and only with diagnostics enabled. The flag is set only when a
        /// report is made, so enabling diagnostics later still gets one.
        /// </summary>
        private void ReportJumpPresentation(string state, bool present)
        {
            if (_jumpPresentationReported || !BlacksiteDiagnostics.Enabled)
            {
                return;
            }

            _jumpPresentationReported = true;
            string controller = _animator != null && _animator.runtimeAnimatorController != null
                ? _animator.runtimeAnimatorController.name
                : "none";
            BlacksiteDiagnostics.Log(BlacksiteSoldierAI.RifleJumpState,
                $"event=presentation, member={MemberIndex}, controller={controller}"
                + $", state={state}, jumpState={(present ? "present" : "absent")}, fallback={(present ? "none" : "slide")}");
        }

        private void ReportLadderPresentation(bool present, string climbState)
        {
            if (_ladderPresentationReported)
            {
                return;
            }

            // A present cycle only settles the diagnostic: the warning and the
            // absence are what an operator needs, a per-cycle success is roster.
            if (present && !BlacksiteDiagnostics.Enabled)
            {
                return;
            }

            // Latched after the first absence warning or diagnostic entry, so neither repeats for
            // this soldier.
            _ladderPresentationReported = true;
            string controller = _animator != null && _animator.runtimeAnimatorController != null
                ? _animator.runtimeAnimatorController.name
                : "none";
            if (!present)
            {
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.Blacksite] Soldier controller '{controller}' has no '{climbState}' state (member {MemberIndex});" +
                    " the climb shows plain StandingPatrol and is NOT an authored climb. Rebuild the bundle that carries it.");
            }

            if (BlacksiteDiagnostics.Enabled)
            {
                BlacksiteDiagnostics.Log("WorldLadder",
                    $"event=presentation, member={MemberIndex}, controller={controller}"
                    + $", ladderState={(present ? "present" : "absent")}, fallback={(present ? "none" : "StandingPatrol")}");
            }
        }

        /// <summary>
        /// One-time animator summary. It also warns about a missing ladder state or Aim layer. A
        /// negative aim layer from ResolveAimLayer means no such layer exists.
        /// </summary>
        private void LogAnimatorStateOnce()
        {
            if (_animationLogged || _animator == null)
            {
                return;
            }

            _animationLogged = true;
            Avatar avatar = _animator.avatar;
            string controllerName = _animator.runtimeAnimatorController != null
                ? _animator.runtimeAnimatorController.name
                : "null";
            string avatarName = avatar != null ? avatar.name : "null";
            bool humanAvatar = avatar != null && avatar.isHuman;
            bool validAvatar = avatar != null && avatar.isValid;
            int aimLayer = BlacksiteSoldierAimPose.ResolveAimLayer(_animator);
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Blacksite] Soldier animator controller={controllerName}, avatar={avatarName}, human={humanAvatar}, valid={validAvatar}, layers={_animator.layerCount}, params={_animator.parameterCount}, aimLayer={aimLayer}.");
            if (!HasAnimatorState(RifleLadderClimbStateHash))
            {
                ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts.Blacksite] Soldier controller has no LadderClimb state; a ladder climb shows plain StandingPatrol. Rebuild lgucontracts.bundle.");
            }

            if (aimLayer < 0)
            {
                ContractsBootstrap.Log?.LogWarning(
                    "[MoonContracts.Blacksite] Soldier controller has no 'Aim' layer (#315); the upper-body aim overlay is off and only the look-at and torso pitch can run. Rebuild lgucontracts.bundle.");
            }
        }

        private void SampleGait(float delta, Vector3 rawVelocity, Vector3 planarVelocity, Vector3 localPlanarVelocity,
            float moveX, float moveZ, float normalizedSpeed, float maxSpeed, float climbBlend, float normalizedTurnRate,
            float turnAngleValue, bool agentBound)
        {
            // Diagnostic: measure the pace the body actually walks.
            if (_animator == null || _animator.runtimeAnimatorController == null)
            {
                return;
            }

            // Server-only and throttled to GaitSampleIntervalSeconds. The interval is advanced
            // before the animator is read, so a failed read still waits a full interval.
            if (!IsServerAuthority())
            {
                return;
            }

            float now = Time.time;
            if (now < _nextGaitSampleAt)
            {
                return;
            }

            _nextGaitSampleAt = now + GaitSampleIntervalSeconds;
            int layerCount;
            float animatorSpeed;
            int stateHash = 0;
            float stateTime = 0f;
            float stateLength = 0f;
            bool transitioning = false;
            int nextHash = 0;
            float nextStateTime = 0f;
            // Animator reads can throw on an unbound or torn-down animator. All state captured
            // here is local, so an exception leaves nothing half-written except the cleared
            // scratch list.
            try
            {
                layerCount = _animator.layerCount;
                animatorSpeed = _animator.speed;
                if (layerCount > 0)
                {
                    AnimatorStateInfo current = _animator.GetCurrentAnimatorStateInfo(0);
                    stateHash = current.fullPathHash;
                    stateTime = current.normalizedTime;
                    stateLength = current.length;
                    transitioning = _animator.IsInTransition(0);
                    if (transitioning)
                    {
                        AnimatorStateInfo next = _animator.GetNextAnimatorStateInfo(0);
                        nextHash = next.fullPathHash;
                        nextStateTime = next.normalizedTime;
                    }

                    _animator.GetCurrentAnimatorClipInfo(0, GaitClipScratch);
                }
                else
                {
                    GaitClipScratch.Clear();
                }
            }
            catch
            {
                // Unbound or mid-teardown animator: skip the sample.
                GaitClipScratch.Clear();
                return;
            }

            float cyclesPerSecond = float.NaN;
            // Cycle rate is only computed while layer 0 stays in the same state. Example:
            // normalized time 3.2 at t=10.0 and 3.7 at t=10.5 gives 0.5 / 0.5 = 1.0 cycles per
            // second. A state change prints "none".
            if (_hasGaitStateTime && stateHash == _lastGaitStateHash)
            {
                float window = now - _lastGaitSampleAt;
                if (window > 0.001f)
                {
                    cyclesPerSecond = (stateTime - _lastGaitStateTime) / window;
                }
            }

            _lastGaitStateHash = stateHash;
            _lastGaitStateTime = stateTime;
            _lastGaitSampleAt = now;
            _hasGaitStateTime = true;

            float aimYawOffset = 0f;
            Transform animatedRoot = _animator.transform;
            // Measures the horizontal yaw between the soldier and a separate animated root. It
            // stays zero when the animator sits on the soldier's own transform.
            if (animatedRoot != null && animatedRoot != transform)
            {
                aimYawOffset = Vector3.SignedAngle(
                    Vector3.ProjectOnPlane(transform.forward, Vector3.up),
                    Vector3.ProjectOnPlane(animatedRoot.forward, Vector3.up), Vector3.up);
            }
            // The first matching source wins, so baton equipment always reports "baton" even
            // during traversal.
            string clockSource = UsesBaton ? "baton" : _traversalSpeedHeld ? "traversal" : _guardTraversalActive ? "shared-traversal" : _strideCalibrated ? "calibrated" : "none";
            StringBuilder line = GaitLine;
            line.Clear();
            line.Append("member=").Append(MemberIndex).Append(", i=")
                .Append(_gaitSampleIndex++)
                .Append(", dt=").Append(delta.ToString("0.0000"))
                .Append(", role=").Append(maxSpeed.ToString("0.00"))
                .Append(", damp=").Append(AnimationFloatDampTime.ToString("0.000"));
            line.Append(", vRaw=").Append(Vector3.ProjectOnPlane(rawVelocity, Vector3.up).ToString("0.00"))
                .Append(", v=").Append(planarVelocity.ToString("0.00"))
                .Append(", speed=").Append(planarVelocity.magnitude.ToString("0.000"))
                .Append(", vLocal=(").Append(localPlanarVelocity.x.ToString("0.00"))
                .Append(", ").Append(localPlanarVelocity.z.ToString("0.00")).Append(")");
            // Each key prints the value the code intended, then the animator's actual parameter.
            // While a climb blend is active (not NaN), that blend stands in for moveZ and
            // speedParam.
            GaitAppendFloat(line, "moveX", moveX, MoveXHash);
            GaitAppendFloat(line, "moveZ", float.IsNaN(climbBlend) ? moveZ : climbBlend, MoveZHash);
            GaitAppendFloat(line, "speedParam", float.IsNaN(climbBlend) ? normalizedSpeed : climbBlend, SpeedHash);
            GaitAppendFloat(line, "moveSpeed", normalizedSpeed, MoveSpeedHash);
            GaitAppendFloat(line, "pvX", moveX, PlanarVelocityXHash);
            GaitAppendFloat(line, "pvY", moveZ, PlanarVelocityYHash);
            GaitAppendFloat(line, "turnRate", normalizedTurnRate, TurnRateHash);
            GaitAppendFloat(line, "turnAngle", turnAngleValue, TurnAngleHash);
            line.Append(", climbBlend=").Append(float.IsNaN(climbBlend) ? "none" : climbBlend.ToString("0.000"));
            line.Append(", animSpeed=").Append(animatorSpeed.ToString("0.000"))
                .Append(", clock=").Append(clockSource)
                .Append(", updateMode=").Append(_animator.updateMode)
                .Append(", culling=").Append(_animator.cullingMode)
                .Append(", rootMotion=").Append(_animator.applyRootMotion)
                .Append(", animEnabled=").Append(_animator.enabled)
                .Append(", initialized=").Append(_animator.isInitialized);
            line.Append(", state=").Append(stateHash)
                .Append(", stateTime=").Append(stateTime.ToString("0.000"))
                .Append(", len=").Append(stateLength.ToString("0.000"))
                .Append(", cycles=").Append(float.IsNaN(cyclesPerSecond) ? "none" : cyclesPerSecond.ToString("0.000"))
                .Append(", transition=").Append(transitioning)
                .Append(", next=").Append(transitioning ? nextHash.ToString() : "none")
                .Append(", nextTime=").Append(transitioning ? nextStateTime.ToString("0.000") : "none");
            line.Append(", clips=[");
            for (int i = 0; i < GaitClipScratch.Count; i++)
            {
                AnimatorClipInfo info = GaitClipScratch[i];
                if (i > 0)
                {
                    line.Append('|');
                }

                line.Append(info.clip != null ? info.clip.name : "none").Append(':').Append(info.weight.ToString("0.00"));
            }

            line.Append(']');
            // GaitLine and the clip scratch list are cleared after each use, so the next sample
            // starts empty.
            GaitClipScratch.Clear();
            line.Append(", layers=[");
            for (int i = 0; i < layerCount; i++)
            {
                if (i > 0)
                {
                    line.Append('|');
                }

                line.Append(i).Append(':').Append(_animator.GetLayerName(i)).Append('=')
                    .Append(_animator.GetLayerWeight(i).ToString("0.00"));
            }

            line.Append(']');
            GaitAppendBool(line, "grounded", GroundedHash);
            GaitAppendBool(line, "aiming", AimingHash);
            GaitAppendBool(line, "crouched", CrouchedHash);
            GaitAppendBool(line, "climbing", ClimbingHash);
            line.Append(", stance=")
                .Append(HasParameter(StanceHash, AnimatorControllerParameterType.Int)
                    ? _animator.GetInteger(StanceHash).ToString()
                    : "none");
            line.Append(", agentBound=").Append(agentBound)
                .Append(", yawOffset=").Append(aimYawOffset.ToString("0.00"))
                .Append(", aimWeight=").Append(_aimPose != null ? _aimPose.LayerWeight.ToString("0.00") : "none")
                .Append(", carryWeight=").Append(_aimPose != null ? _aimPose.CarryLayerWeight.ToString("0.00") : "none")
                .Append(", ikPass=").Append(_aimPose != null && _aimPose.IkPassObserved);
            BlacksiteDiagnostics.Log("Gait", line.ToString());
            line.Clear();
        }

        /// <summary>
        /// Writes "key=target/actual" with three decimals, or "/none" when the controller lacks
        /// that float. Example: ", moveX=0.500/0.430".
        /// </summary>
        private void GaitAppendFloat(StringBuilder line, string key, float target, int parameterHash)
        {
            line.Append(", ").Append(key).Append('=').Append(target.ToString("0.000")).Append('/');
            if (HasParameter(parameterHash, AnimatorControllerParameterType.Float))
            {
                line.Append(_animator.GetFloat(parameterHash).ToString("0.000"));
            }
            else
            {
                line.Append("none");
            }
        }

        /// <summary>
        /// Checks the parameter exists before reading, so a controller without that bool prints
        /// "none" instead of an animator warning.
        /// </summary>
        private void GaitAppendBool(StringBuilder line, string key, int parameterHash)
        {
            line.Append(", ").Append(key).Append('=');
            if (HasParameter(parameterHash, AnimatorControllerParameterType.Bool))
            {
                line.Append(_animator.GetBool(parameterHash));
            }
            else
            {
                line.Append("none");
            }
        }

        internal Transform ItemCarryHolder
        {
            get
            {
                // Builds the holder once, under the rig's right hand. If no hand is bound, nothing
                // is created and the next access tries again, with DriveCarryAnchor used
                // meanwhile.
                if (_nativeCarryHolder == null)
                {
                    Transform palm = _rigBinding != null ? _rigBinding.RightHand : null;
                    if (palm != null)
                    {
                        GameObject holder = new GameObject("BlacksiteNativeItemHolder");
                        _nativeCarryHolder = holder.transform;
                        // When the bound hand is the anchor object with that name, the holder goes
                        // under the anchor's parent instead. The false argument keeps local
                        // values, so the fixed offset below is in the hand's own space.
                        if (palm.name == "BlacksiteRightHandAnchor" && palm.parent != null)
                        {
                            palm = palm.parent;
                        }

                        _nativeCarryHolder.SetParent(palm, false);
                        _nativeCarryHolder.localPosition = new Vector3(0.002f, 0.0563f, -0.0456f);
                        _nativeCarryHolder.localRotation = Quaternion.identity;
                    }
                }

                return _nativeCarryHolder != null ? _nativeCarryHolder : DriveCarryAnchor;
            }
        }

        internal void AnnouncePickup()
        {
            RequestSquadVoice(BlacksiteVoiceEvent.Pickup, false, false, 0, SupportBurstFireChance, false, false);
        }

        /// <summary>
        /// Casts the raw replicated value back to the enum.
        /// </summary>
        internal BlacksiteTraversalKind TraversalKind => (BlacksiteTraversalKind)_traversalKind.Value;

        /// <summary>
        /// Treats equipment code 1 as the baton, and only once the spawn state is configured.
        /// </summary>
        internal bool UsesBaton => _spawnState.Value.IsConfigured &&
            _spawnState.Value.Equipment == 1;

        /// <summary>
        /// Drawing and Swing are the phases that count as committed. Stowed, Ready and Stowing do
        /// not.
        /// </summary>
        internal bool BatonCommitted => UsesBaton &&
            (_baton.Value.Phase == BlacksiteBatonPhase.Swing ||
             _baton.Value.Phase == BlacksiteBatonPhase.Drawing);

        /// <summary>
        /// &amp;&amp; binds tighter than ||. The cue is unpresented when the baton sequence is new,
        /// or when a new hit sequence is still inside its display window.
        /// </summary>
        private bool BatonCueUnpresented =>
            UsesBaton && (_baton.Value.Sequence != _presentedBatonSequence ||
                _batonHitSequence != _presentedBatonHitSequence && Time.time < _batonHitUntil);

        /// <summary>This swing may still damage cargo because no actual impact has resolved it.</summary>
        internal bool HasImmediateCargoThreat => Time.time < _cargoThreatUntil;

        /// <summary>
        /// A cargo member starts the same bounded side-arm handover others use before carrying. A
        /// synchronized baton immunity window may finish, but not an unresolved threat.
        /// </summary>
        internal bool PrepareHandsForCargo()
        {
            // A soldier without a baton has nothing to put away, so any handover window is cleared
            // and the hands are ready now.
            if (!UsesBaton)
            {
                _cargoHandoverUntil = 0f;
                return true;
            }

            // Every call restarts the handover window, so a caller that keeps polling keeps it
            // open.
            _cargoHandoverUntil = Time.time + CargoHandoverSeconds;
            if (_baton.Value.Phase == BlacksiteBatonPhase.Stowed)
            {
                return true;
            }

            // Ready and Drawing start stowing. Swing and Stowing are left to finish. All three
            // return false, so the caller retries until the phase reaches Stowed.
            if (_baton.Value.Phase == BlacksiteBatonPhase.Ready ||
                _baton.Value.Phase == BlacksiteBatonPhase.Drawing)
            {
                SetBatonPhase(BlacksiteBatonPhase.Stowing);
            }

            return false;
        }

        /// <summary>
        /// False for a soldier without a baton, because its window end is set to zero.
        /// </summary>
        internal bool IsCargoHandoverPending => Time.time < _cargoHandoverUntil;
    }
}
