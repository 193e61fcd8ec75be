/*
 * Runs the Bundy enemy's basic-hit damage, its forced-critical finisher window, the gore audio for
 * finishers, in-place pursuit turn clips and the choice of idle, walk or run animation. Damage
 * starts on the server in ApplyBundyBasicAttackDamage, which may open a server-side
 * forced-critical window and then sends a ClientRpc. Each peer applies that hit and opens a local
 * copy of the window. UpdateForcedCriticalFinisherState, run each frame, closes both copies by
 * death, expiry or dummy loss, and the server's close reaches clients through
 * EndForcedCriticalFinisherWindowClientRpc. A generation counter and a static backstop slot keep
 * late or stale closes from ending a newer window.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using ZENRIRIXCore;
using Random = UnityEngine.Random;

namespace TelviVia.Escalations.Bundy.AI
{
    public abstract partial class BundyAIBase : EnemyAI
    {
        /// <summary>
        /// Creates the gore emitter once and returns the cached source on later calls, even for a
        /// different victim, until DestroyFinisherGoreEmitter clears it. It returns null only when
        /// nothing is cached and victim is null.
        /// </summary>
        private AudioSource EnsureFinisherGoreEmitter(PlayerControllerB victim)
        {
            if (_finisherGoreEmitterSource != null)
            {
                return _finisherGoreEmitterSource;
            }

            if (victim == null)
            {
                return null;
            }

            // Prefer a spine bone as the emission anchor.
            Transform spineAnchor = FindChildRecursive(victim.transform, "spine.003")
                ?? FindChildRecursive(victim.transform, "spine.002")
                ?? FindChildRecursive(victim.transform, "spine");
            // When no spine bone exists, the emitter hangs off the player root at
            // FinisherGoreEmitterFallbackLocal instead of at the bone's origin.
            bool bonedAnchor = spineAnchor != null;
            if (spineAnchor == null)
            {
                spineAnchor = victim.transform;
            }

            _finisherGoreEmitter = new GameObject("BundyFinisherGoreAudio");
            _finisherGoreEmitter.transform.SetParent(spineAnchor, false);
            _finisherGoreEmitter.transform.localPosition = bonedAnchor ? Vector3.zero : FinisherGoreEmitterFallbackLocal;
            _finisherGoreEmitterSource = _finisherGoreEmitter.AddComponent<AudioSource>();
            _finisherGoreEmitterSource.playOnAwake = false;
            _finisherGoreEmitterSource.loop = false;
            // The source follows a moving bone, so keep its pitch flat.
            _finisherGoreEmitterSource.dopplerLevel = 0f;

            // Must be set before ApplyFinisherGoreSpatialProfile below, which reads it to pick the
            // spatial blend. It is true only on the peer whose own player is the victim.
            PlayerControllerB localPlayer = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;
            _finisherGoreLocalVictim = localPlayer != null && localPlayer == victim;
            ApplyFinisherGoreSpatialProfile(_finisherGoreEmitterSource);
            LogInfo(
                BundyLogCategory.Audio,
                1,
                "Finisher gore emitter created: victim=" + PlayerLabel(victim) +
                ", anchor='" + spineAnchor.name + "', " +
                "bonedAnchor=" + bonedAnchor + ", localVictim=" + _finisherGoreLocalVictim + ", " +
                "spatialBlend=" + _finisherGoreEmitterSource.spatialBlend.ToString("F2") + ", " +
                "max=" + _finisherGoreEmitterSource.maxDistance.ToString("F1") + "m, occlude=none.");
            return _finisherGoreEmitterSource;
        }

        /// <summary>
        /// Routes the source through the resolved mixer group when there is one, and gives it a
        /// fixed 3D profile from 1 m to 24 m with the custom falloff curve. Listeners other than
        /// the victim hear it fully 3D, while the victim's own peer uses
        /// FinisherGoreLocalVictimSpatialBlend.
        /// </summary>
        private void ApplyFinisherGoreSpatialProfile(AudioSource source)
        {
            if (source == null)
            {
                return;
            }

            if (_resolvedAudioMixerGroup != null)
            {
                source.outputAudioMixerGroup = _resolvedAudioMixerGroup;
            }

            source.dopplerLevel = 0f;
            source.spread = 55f;
            source.priority = 96;
            source.minDistance = 1f;
            source.maxDistance = 24f;
            source.rolloffMode = AudioRolloffMode.Custom;
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, BuildFinisherGoreFalloffCurve());
            source.spatialBlend = _finisherGoreLocalVictim ? FinisherGoreLocalVictimSpatialBlend : 1f;
        }

        /// <summary>
        /// Unity reads custom rolloff time as distance over maxDistance, so with the 24 m range set
        /// above the keys fall at about 0 m, 2.5 m, 5 m, 10 m, 16.8 m and 24 m. Volume stays full
        /// to about 2.5 m, reaches FinisherGoreBedVolume at 5 m and half at 10 m, then 0.16 at
        /// about 16.8 m and silence at 24 m.
        /// </summary>
        private static AnimationCurve BuildFinisherGoreFalloffCurve()
        {
            return new AnimationCurve(
                new Keyframe(0f, 1f, 0f, 0f),
                new Keyframe(0.104f, 1f, 0f, -0.9f),
                new Keyframe(0.208f, FinisherGoreBedVolume, -1.2f, -1.2f),
                new Keyframe(0.417f, 0.5f, -1.4f, -1.4f),
                new Keyframe(0.7f, 0.16f, -0.7f, -0.7f),
                new Keyframe(1f, 0f, -0.3f, 0f));
        }

        /// <summary>
        /// Clears the local-victim flag even when no emitter exists. If the bed source sits on the
        /// emitter's GameObject, its reference is dropped too, because destroying the object
        /// removes that component with it.
        /// </summary>
        private void DestroyFinisherGoreEmitter()
        {
            _finisherGoreLocalVictim = false;
            if (_finisherGoreEmitter == null)
            {
                _finisherGoreEmitterSource = null;
                return;
            }

            if (_finisherGoreBedSource != null && _finisherGoreBedSource.gameObject == _finisherGoreEmitter)
            {
                _finisherGoreBedSource = null;
            }

            _finisherGoreEmitterSource = null;
            Destroy(_finisherGoreEmitter);
            _finisherGoreEmitter = null;
        }

        /// <summary>
        /// Fails for a null or empty id, an id missing from the catalog, or a catalog entry that is
        /// null.
        /// </summary>
        private static bool TryResolveFinisherGoreAction(string actionId, out BundyPairedActionDefinition action)
        {
            action = null;
            if (string.IsNullOrEmpty(actionId)
                || !BundyPairedActionCatalog.TryGet(actionId, out action)
                || action == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Server-only entry for a basic hit. A victim that is not living, or damage of zero or
        /// less, is ignored, and a non-server peer logs an error and drops the hit. Only one
        /// forced-critical victim is tracked: opening a window for another player first releases
        /// the old one, which also tells clients to end it.
        /// </summary>
        private void ApplyBundyBasicAttackDamage(PlayerControllerB victim, int damage)
        {
            if (!IsLivingPlayer(victim) || damage <= 0)
            {
                return;
            }

            if (!IsServer)
            {
                LogError("ApplyBundyBasicAttackDamage ran on a non-server peer; dropping hit on " + PlayerLabel(victim) + ".");
                return;
            }

            // A negative index means the victim is not in allPlayerScripts, so there is no index
            // to send to clients.
            int playerIndex = GetPlayerIndex(victim);
            if (playerIndex < 0)
            {
                return;
            }

            int preHitHealth = victim.health;
            bool forceCritical = BundyDummyVictimPolicy.ShouldForceCritical(
                UsesForcedCriticalFinisherGate,
                FinishersEnabled,
                preHitHealth,
                damage,
                victim.criticallyInjured);
            int generation = 0;
            float durationSeconds = 0f;
            if (forceCritical)
            {
                if (_forcedCriticalPlayerIndex >= 0 && _forcedCriticalPlayerIndex != playerIndex)
                {
                    ReleaseForcedCriticalFinisherWindow("replaced by a newer victim");
                }

                // Pre-incrementing gives each window a strictly larger generation, which
                // EndLocalForcedCriticalFinisherWindow compares. For example, if window 3 is
                // released and window 4 opens for the same player, a late end carrying 3 is
                // ignored because 3 < 4.
                generation = ++_forcedCriticalGeneration;
                durationSeconds = ForcedCriticalFinisherDurationSeconds;
                _forcedCriticalPlayerIndex = playerIndex;
                _forcedCriticalWindowIsDummy = BundyDummyVictims.IsLivingHostDummy(victim);
                _forcedCriticalExpiresAt = Time.timeAsDouble + durationSeconds;
                WriteInfoLine(
                    "BundyForcedCritical begin: victim=" + PlayerLabel(victim) + ", generation=" + generation +
                    ", preHitHealth=" + preHitHealth + ", damage=" + damage + ", duration=" + durationSeconds.ToString("F1") + "s.");
            }

            // Every hit gets a larger serial. The ClientRpc drops any serial at or below the last
            // one it handled, so a repeated delivery is not applied twice.
            int serial = ++_bundyBasicDamageSerial;
            ApplyBundyBasicAttackDamageClientRpc(
                playerIndex,
                damage,
                forceCritical,
                generation,
                durationSeconds,
                serial);
        }

        /// <summary>
        /// Opens a server-side dummy window with no damage and no client RPC, and records the
        /// player as the dummy fallback. It fails on non-server peers and for players without an
        /// index.
        /// </summary>
        private bool TryOpenDummyFinisherWindow(PlayerControllerB victim)
        {
            if (!IsServer)
            {
                return false;
            }

            int playerIndex = GetPlayerIndex(victim);
            if (playerIndex < 0)
            {
                return false;
            }

            if (_forcedCriticalPlayerIndex >= 0 && _forcedCriticalPlayerIndex != playerIndex)
            {
                ReleaseForcedCriticalFinisherWindow("replaced by a newer victim");
            }

            int generation = ++_forcedCriticalGeneration;
            _forcedCriticalPlayerIndex = playerIndex;
            _forcedCriticalWindowIsDummy = true;
            _dummyFinisherFallbackPlayerIndex = playerIndex;
            _forcedCriticalExpiresAt = Time.timeAsDouble + ForcedCriticalFinisherDurationSeconds;
            WriteInfoLine(
                "BundyForcedCritical begin: victim=" + PlayerLabel(victim) + ", generation=" + generation +
                ", dummy=true, reason=first attack opportunity, duration=" + 6f.ToString("F1") + "s.");
            return true;
        }

        /// <summary>
        /// Runs on every peer. Only the victim's owner applies health changes, but every peer opens
        /// its local window. If the hit is forced critical and the owner survives it with at least
        /// 20 health, a second hit of health − 5 leaves exactly 5: for example, 60 health after the
        /// hit takes 55 more. At 15 health no extra damage is dealt.
        /// </summary>
        [ClientRpc]
        public void ApplyBundyBasicAttackDamageClientRpc(
            int playerIndex,
            int damage,
            bool forceCritical,
            int generation,
            float durationSeconds,
            int serial)
        {
            if (serial <= _lastBundyBasicDamageSerial)
            {
                return;
            }

            _lastBundyBasicDamageSerial = serial;
            PlayerControllerB victim = ResolvePlayerByIndex(playerIndex);
            if (victim == null || victim.isPlayerDead || !victim.isPlayerControlled)
            {
                return;
            }

            if (victim.IsOwner)
            {
                victim.DamagePlayer(damage, true, true, CauseOfDeath.Bludgeoning);
            }

            // Stops here for ordinary hits and for hits that killed the victim on this peer.
            if (!forceCritical || victim.isPlayerDead)
            {
                return;
            }

            if (victim.IsOwner)
            {
                if (victim.health >= 20)
                {
                    victim.DamagePlayer(victim.health - 5, false, true, CauseOfDeath.Bludgeoning);
                }
                if (!victim.criticallyInjured)
                {
                    victim.MakeCriticallyInjured(true);
                }
            }

            BeginLocalForcedCriticalFinisherWindow(victim, playerIndex, generation, durationSeconds);
        }

        /// <summary>
        /// Mirrors the server window on this peer. The static backstop deadline adds
        /// ForcedCriticalBackstopGraceSeconds past expiry, so the window can still be ended if this
        /// instance stops updating. There is one static slot, and a newer window on any instance
        /// overwrites it.
        /// </summary>
        private void BeginLocalForcedCriticalFinisherWindow(
            PlayerControllerB victim,
            int playerIndex,
            int generation,
            float durationSeconds)
        {
            _localForcedCriticalPlayerIndex = playerIndex;
            _localForcedCriticalGeneration = generation;
            _localForcedCriticalExpiresAt = Time.timeAsDouble + durationSeconds;
            _localForcedCriticalBackstopInstance = this;
            _localForcedCriticalBackstopDeadline = Time.timeAsDouble + durationSeconds + ForcedCriticalBackstopGraceSeconds;
            ReassertVanillaCriticalInjury(victim);
        }

        /// <summary>
        /// Static tick that ends the local window once the backstop deadline passes. The slot is
        /// cleared before ending, so it fires once. ReferenceEquals skips Unity's overloaded null
        /// check, so an instance whose object was destroyed is still ended. Passing the instance's
        /// own index and generation lets EndLocal's stale check pass.
        /// </summary>
        internal static void TickForcedCriticalFinisherBackstop()
        {
            BundyAIBase backstop = _localForcedCriticalBackstopInstance;
            if (ReferenceEquals(backstop, null)
                || Time.timeAsDouble < _localForcedCriticalBackstopDeadline)
            {
                return;
            }

            _localForcedCriticalBackstopInstance = null;
            _localForcedCriticalBackstopDeadline = double.NegativeInfinity;
            backstop.EndLocalForcedCriticalFinisherWindow(
                backstop._localForcedCriticalPlayerIndex,
                backstop._localForcedCriticalGeneration,
                true);
        }

        /// <summary>
        /// The local half runs on every peer: it ends the window if the victim is missing, dead or
        /// expired, and otherwise re-applies the injury each frame. The server half then drops a
        /// dummy fallback whose player is no longer living, and releases the server window when the
        /// victim is gone, stops being a dummy or the window expires.
        /// </summary>
        private void UpdateForcedCriticalFinisherState()
        {
            double now = Time.timeAsDouble;
            if (_localForcedCriticalPlayerIndex >= 0)
            {
                PlayerControllerB localVictim = ResolvePlayerByIndex(_localForcedCriticalPlayerIndex);
                if (localVictim == null
                    || localVictim.isPlayerDead
                    || now >= _localForcedCriticalExpiresAt)
                {
                    EndLocalForcedCriticalFinisherWindow(
                        _localForcedCriticalPlayerIndex,
                        _localForcedCriticalGeneration,
                        true);
                }
                else
                {
                    ReassertVanillaCriticalInjury(localVictim);
                }
            }

            if (!IsServer)
            {
                return;
            }

            if (_dummyFinisherFallbackPlayerIndex >= 0
                && !IsLivingPlayer(ResolvePlayerByIndex(_dummyFinisherFallbackPlayerIndex)))
            {
                _dummyFinisherFallbackPlayerIndex = -1;
            }

            if (_forcedCriticalPlayerIndex < 0)
            {
                return;
            }

            PlayerControllerB victim = ResolvePlayerByIndex(_forcedCriticalPlayerIndex);
            if (victim == null || victim.isPlayerDead)
            {
                ReleaseForcedCriticalFinisherWindow("victim unavailable");
                return;
            }

            if (_forcedCriticalWindowIsDummy
                && !BundyDummyVictimPolicy.ShouldKeepDummyFinisherWindow(
                    _forcedCriticalWindowIsDummy,
                    BundyDummyVictims.IsLivingHostDummy(victim)))
            {
                ReleaseForcedCriticalFinisherWindow("dummy slot no longer a dummy");
                return;
            }

            if (now >= _forcedCriticalExpiresAt)
            {
                ReleaseForcedCriticalFinisherWindow("six-second window expired");
            }
        }

        /// <summary>
        /// Only the owner calls MakeCriticallyInjured. Every peer then writes the flags and the
        /// limp animator bool directly, so they stay set for as long as this runs each frame.
        /// </summary>
        private static void ReassertVanillaCriticalInjury(PlayerControllerB victim)
        {
            if (victim == null || victim.isPlayerDead)
            {
                return;
            }

            if (!victim.criticallyInjured && victim.IsOwner)
            {
                victim.MakeCriticallyInjured(true);
            }
            victim.criticallyInjured = true;
            victim.bleedingHeavily = true;
            Animator animator = victim.playerBodyAnimator;
            if (animator != null && !animator.GetBool(VanillaLimpHash))
            {
                animator.SetBool(VanillaLimpHash, true);
            }
        }

        /// <summary>
        /// Captures index and generation before clearing, so the log and the client RPC describe
        /// the window that just closed. Calling it with no open window does nothing.
        /// </summary>
        private void ReleaseForcedCriticalFinisherWindow(string reason)
        {
            if (_forcedCriticalPlayerIndex < 0)
            {
                return;
            }

            int playerIndex = _forcedCriticalPlayerIndex;
            int generation = _forcedCriticalGeneration;
            _forcedCriticalPlayerIndex = -1;
            _forcedCriticalWindowIsDummy = false;
            _forcedCriticalExpiresAt = double.NegativeInfinity;
            WriteInfoLine(
                "BundyForcedCritical end: playerIndex=" + playerIndex + ", generation=" + generation +
                ", reason=" + reason + ".");
            if (IsServer)
            {
                EndForcedCriticalFinisherWindowClientRpc(playerIndex, generation);
            }
        }

        [ClientRpc]
        public void EndForcedCriticalFinisherWindowClientRpc(int playerIndex, int generation)
        {
            EndLocalForcedCriticalFinisherWindow(playerIndex, generation, true);
        }

        /// <summary>
        /// Ignores ends aimed at another player or at an older generation; an equal or newer
        /// generation passes. It clears the static backstop only when the slot belongs to this
        /// instance, so another instance's window is left alone.
        /// </summary>
        private void EndLocalForcedCriticalFinisherWindow(int playerIndex, int generation, bool notifyVanilla)
        {
            if (_localForcedCriticalPlayerIndex != playerIndex
                || generation < _localForcedCriticalGeneration)
            {
                return;
            }

            PlayerControllerB victim = ResolvePlayerByIndex(playerIndex);
            _localForcedCriticalPlayerIndex = -1;
            _localForcedCriticalGeneration = 0;
            _localForcedCriticalExpiresAt = double.NegativeInfinity;
            if (ReferenceEquals(_localForcedCriticalBackstopInstance, this))
            {
                _localForcedCriticalBackstopInstance = null;
                _localForcedCriticalBackstopDeadline = double.NegativeInfinity;
            }
            if (victim == null)
            {
                return;
            }

            // On teardown (notifyVanilla false), an owner below 20 health is not passed through
            // MakeCriticallyInjured(false) and goes to the else branch instead. For example, an
            // owner left at 5 health just has both flags cleared. The health UI is refreshed only
            // at 20 health or more.
            if ((victim.IsOwner && !victim.isPlayerDead && victim.criticallyInjured)
                && (notifyVanilla || victim.health >= 20))
            {
                victim.MakeCriticallyInjured(false);
                if (victim.health >= 20
                    && HUDManager.Instance != null)
                {
                    HUDManager.Instance.UpdateHealthUI(victim.health, false);
                }
            }
            else
            {
                victim.criticallyInjured = false;
                victim.bleedingHeavily = false;
            }

            if (victim.playerBodyAnimator != null)
            {
                victim.playerBodyAnimator.SetBool(VanillaLimpHash, false);
            }
        }

        /// <summary>
        /// Teardown releases the server window, which also sends the end RPC, and drops the dummy
        /// fallback. It then ends the local window without notifyVanilla, so a low-health owner
        /// keeps vanilla's injury state untouched.
        /// </summary>
        private void ClearForcedCriticalFinisherStateOnTeardown(string reason)
        {
            if (IsServer)
            {
                ReleaseForcedCriticalFinisherWindow(reason);
            }

            _dummyFinisherFallbackPlayerIndex = -1;
            if (_localForcedCriticalPlayerIndex >= 0)
            {
                EndLocalForcedCriticalFinisherWindow(
                    _localForcedCriticalPlayerIndex,
                    _localForcedCriticalGeneration,
                    false);
            }
        }

        /// <summary>
        /// Succeeds only when the gate is enabled, a window is open and not expired, the victim is
        /// living, and, for dummy windows, the policy still keeps the window.
        /// </summary>
        private bool TryGetForcedCriticalFinisherTarget(out PlayerControllerB victim)
        {
            victim = null;
            if (!UsesForcedCriticalFinisherGate
                || _forcedCriticalPlayerIndex < 0
                || Time.timeAsDouble >= _forcedCriticalExpiresAt)
            {
                return false;
            }

            victim = ResolvePlayerByIndex(_forcedCriticalPlayerIndex);
            if (!IsLivingPlayer(victim))
            {
                return false;
            }

            return !_forcedCriticalWindowIsDummy
                || BundyDummyVictimPolicy.ShouldKeepDummyFinisherWindow(
                    _forcedCriticalWindowIsDummy,
                    BundyDummyVictims.IsLivingHostDummy(victim));
        }

        /// <summary>
        /// Returns 0 for any player other than the current forced target, and never returns a
        /// negative value.
        /// </summary>
        private float GetForcedCriticalFinisherRemainingSeconds(PlayerControllerB victim)
        {
            if (!TryGetForcedCriticalFinisherTarget(out PlayerControllerB forcedVictim)
                || forcedVictim != victim)
            {
                return 0f;
            }

            return Mathf.Max(0f, (float)(_forcedCriticalExpiresAt - Time.timeAsDouble));
        }

        /// <summary>
        /// Returns null when StartOfRound or its player array is missing, or the index is out of
        /// range.
        /// </summary>
        private static PlayerControllerB ResolvePlayerByIndex(int playerIndex)
        {
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null || playerIndex < 0 || playerIndex >= players.Length)
            {
                return null;
            }
            return players[playerIndex];
        }

        /// <summary>
        /// With the gate, backoff is the size of the chainsaw victim offset's z, at least 0.1. For
        /// example, z = −1.2 gives 1.2 and z = −0.05 gives 0.1.
        /// </summary>
        private float GetPairedFinisherRootBackoff()
        {
            if (!UsesForcedCriticalFinisherGate)
            {
                return PairedFinisherRootBackoff;
            }

            return Mathf.Max(0.1f, Mathf.Abs(GetChainsawFinisherVictimLocalOffset().z));
        }

        private float GetPairedFinisherMaxRootSnapDistance()
        {
            return UsesForcedCriticalFinisherGate ? ForcedCriticalFinisherPositionTolerance : PairedFinisherMaxRootSnapDistance;
        }

        /// <summary>
        /// Each guard can veto a turn in order: turn clips disabled, no animator, an action lock or
        /// a dead target, then a forced post-attack walk, then a turn already running. The target
        /// must be more than StopDistance + 0.25 away and no further than TurnClipMaxDistance. The
        /// cooldown must have passed, and a moving agent (faster than 0.3 m/s, since 0.09 = 0.3²)
        /// blocks the turn unless clips may interrupt movement.
        /// </summary>
        private void TryPlayPursuitTurnClip(PlayerControllerB target, float distanceToTarget, bool allowMovementDirectionFallback = false)
        {
            if (!TurnClipsEnabled || creatureAnimator == null || IsActionLocked() || !IsLivingPlayer(target))
            {
                return;
            }

            if (ShouldForcePostBasicAttackWalk(target))
            {
                return;
            }

            if (IsTurnClipRootLockActive())
            {
                return;
            }

            if (distanceToTarget <= StopDistance + 0.25f || distanceToTarget > TurnClipMaxDistance)
            {
                return;
            }

            if (Time.time < _nextTurnClipAllowedAt)
            {
                return;
            }

            if (agent != null && agent.velocity.sqrMagnitude > 0.09f && !TurnClipsCanInterruptMovement)
            {
                return;
            }

            if (!TryResolvePursuitTurnDirection(target, allowMovementDirectionFallback, out Vector3 direction, out float signedYaw))
            {
                return;
            }

            // A yaw of 135° or more either way picks the 180 turn; otherwise the sign picks the
            // side. For example, −100° gives TurnLeft90 and 140° gives Turn180. Root sync starts
            // before the animator trigger so rotation and clip begin together.
            int turnIndex = Mathf.Abs(signedYaw) >= 135f ? BundyAnimatorParams.Turn180 : signedYaw < 0f ? BundyAnimatorParams.TurnLeft90 : BundyAnimatorParams.TurnRight90;
            _nextTurnClipAllowedAt = Time.time + Mathf.Max(0.1f, TurnClipCooldownSeconds);
            BeginTurnClipRootSync(direction, turnIndex);
            SetAnimatorIntegerThenTrigger("TurnIndex", turnIndex, "DoTurn");
        }

        /// <summary>
        /// Tries directions in order: path steering target, straight line to the target, then (only
        /// with the fallback allowed, interrupt enabled and an agent) desired velocity, then actual
        /// velocity. A usable path heading whose yaw is too small returns false without trying the
        /// others.
        /// </summary>
        private bool TryResolvePursuitTurnDirection(PlayerControllerB target, bool allowMovementDirectionFallback, out Vector3 direction, out float signedYaw)
        {
            if (TryGetPursuitPathHeading(out Vector3 heading))
            {
                return TryUseTurnDirection(heading, out direction, out signedYaw);
            }

            Vector3 toTarget = target.transform.position - transform.position;
            if (TryUseTurnDirection(toTarget, out direction, out signedYaw))
            {
                return true;
            }

            if (!allowMovementDirectionFallback || !TurnClipsCanInterruptMovement || agent == null)
            {
                return false;
            }

            if (TryUseTurnDirection(agent.desiredVelocity, out direction, out signedYaw))
            {
                return true;
            }

            if (TryUseTurnDirection(agent.velocity, out direction, out signedYaw))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Needs an enabled agent on the NavMesh with a path. The flattened heading to the next
        /// corner must reach at least TurnClipPathHeadingMinReach.
        /// </summary>
        private bool TryGetPursuitPathHeading(out Vector3 heading)
        {
            heading = Vector3.zero;
            if (agent == null || !agent.enabled || !agent.isOnNavMesh || !agent.hasPath)
            {
                return false;
            }

            heading = agent.steeringTarget - transform.position;
            heading.y = 0f;
            return heading.sqrMagnitude >= TurnClipPathHeadingMinReach * TurnClipPathHeadingMinReach;
        }

        /// <summary>
        /// Flattens the candidate and rejects it if shorter than about 0.03 (0.001 squared). The
        /// signed yaw around world up is positive to the right, and only turns of at least
        /// TurnClipMinYawDegrees count.
        /// </summary>
        private bool TryUseTurnDirection(Vector3 candidate, out Vector3 direction, out float signedYaw)
        {
            direction = candidate;
            direction.y = 0f;
            signedYaw = 0f;
            if (direction.sqrMagnitude < 0.001f)
            {
                return false;
            }

            direction.Normalize();
            signedYaw = Vector3.SignedAngle(transform.forward, direction, Vector3.up);
            return Mathf.Abs(signedYaw) >= TurnClipMinYawDegrees;
        }

        /// <summary>
        /// Only runs when turn clips may interrupt movement. Lock length is the turn's sync
        /// seconds, at least 0.05. Zeroing the intent hold stops HasRecentLocomotionIntent from
        /// keeping the gait active during the turn. The agent is stopped, loses rotation control
        /// and is snapped to the transform so it cannot drift.
        /// </summary>
        private void BeginTurnClipRootSync(Vector3 direction, int turnIndex)
        {
            if (!TurnClipsCanInterruptMovement)
            {
                return;
            }

            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f)
            {
                return;
            }

            _turnClipRootLockActive = true;
            _turnClipRootLockStartedAt = Time.time;
            _turnClipRootLockUntil = Time.time + Mathf.Max(0.05f, GetTurnClipRootSyncSeconds(turnIndex));
            _turnClipRootStartRotation = transform.rotation;
            _turnClipRootTargetRotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
            _locomotionIntentHoldUntil = 0f;

            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = true;
                agent.updateRotation = false;
                agent.nextPosition = transform.position;
            }

            UpdateLocomotionSpeedMultiplier(false, false);
            SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
        }

        /// <summary>
        /// Per-frame turn driver. Death, an action lock or a paired-action root lock aborts the
        /// turn at its current rotation. Easing is smoothstep, 3a² − 2a³: a = 0.25 gives 0.15625
        /// and a = 0.5 gives 0.5. The agent is re-pinned each frame, and the final frame snaps to
        /// the exact target rotation.
        /// </summary>
        private void UpdateActiveTurnClipRootSync()
        {
            if (!_turnClipRootLockActive)
            {
                return;
            }

            if (isEnemyDead || IsActionLocked() || _pairedActionRootLockActive)
            {
                EndTurnClipRootSync();
                return;
            }

            float duration = Mathf.Max(0.05f, _turnClipRootLockUntil - _turnClipRootLockStartedAt);
            float alpha = Mathf.Clamp01((Time.time - _turnClipRootLockStartedAt) / duration);
            float eased = alpha * alpha * (3f - (2f * alpha));
            transform.rotation = Quaternion.Slerp(_turnClipRootStartRotation, _turnClipRootTargetRotation, eased);

            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = true;
                agent.updateRotation = false;
                agent.nextPosition = transform.position;
            }

            UpdateLocomotionSpeedMultiplier(false, false);
            SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);

            if (alpha >= 1f)
            {
                transform.rotation = _turnClipRootTargetRotation;
                EndTurnClipRootSync();
            }
        }

        /// <summary>
        /// Querying this has a side effect: once the lock time has passed, it snaps to the target
        /// rotation and ends the lock.
        /// </summary>
        private bool IsTurnClipRootLockActive()
        {
            if (!_turnClipRootLockActive)
            {
                return false;
            }

            if (Time.time >= _turnClipRootLockUntil)
            {
                transform.rotation = _turnClipRootTargetRotation;
                EndTurnClipRootSync();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resumes the agent only when no action lock holds it. updateRotation stays false here.
        /// </summary>
        private void EndTurnClipRootSync()
        {
            if (!_turnClipRootLockActive)
            {
                return;
            }

            _turnClipRootLockActive = false;
            if (agent != null && agent.enabled && agent.isOnNavMesh && !IsActionLocked())
            {
                agent.isStopped = false;
            }
        }

        /// <summary>
        /// Picks the animation state by priority: an active turn lock idles; then the battery
        /// sabotage route; then the hunt target. An action lock keeps the lunge's speed multiplier
        /// and leaves the motion state alone. Within StopDistance the enemy idles unless movement
        /// is still intended; otherwise it walks or runs.
        /// </summary>
        private void ApplyMotionStateFromMovement()
        {
            if (IsTurnClipRootLockActive())
            {
                UpdateLocomotionSpeedMultiplier(false, false);
                SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
                return;
            }

            if (_batterySabotageRouteActive && RoundReady() && AgentReadyForMovement() && !IsActionLocked())
            {
                float distance = Vector3.Distance(transform.position, _batterySabotageDestination);
                bool intended = IsLocomotionIntended() || HasRecentLocomotionIntent();
                if (distance <= StopDistance && !intended)
                {
                    UpdateLocomotionSpeedMultiplier(false, false);
                    SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
                    return;
                }

                // The battery route sets its speed directly from distance, so it skips
                // ApplyGaitSpeed's sprint override.
                bool batterySprint = distance > RunThreshold;
                agent.speed = batterySprint ? RunSpeed : WalkSpeed;
                agent.angularSpeed = AgentAngularSpeedDegrees;
                agent.acceleration = Mathf.Max(agent.acceleration, AgentAcceleration);
                if (!UsesManualTargetFacing)
                {
                    agent.updateRotation = !ManualPursuitControlsAgentRotation;
                }
                UpdateLocomotionSpeedMultiplier(true, batterySprint);
                SetMotionStateIfChanged(batterySprint ? BundyAnimatorParams.MotionRun : BundyAnimatorParams.MotionWalk);
                return;
            }

            PlayerControllerB target = GetCurrentHuntTarget();
            if (!RoundReady() || !AgentReadyForMovement() || !IsLivingPlayer(target))
            {
                UpdateLocomotionSpeedMultiplier(false, false);
                SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
                return;
            }

            if (IsActionLocked())
            {
                UpdateLocomotionSpeedMultiplier(_lungeActive, _lungeActive);
                return;
            }

            float distanceToTarget = GetCurrentHuntDistance(target);
            bool locomotionIntended = IsLocomotionIntended() || HasRecentLocomotionIntent();
            if (distanceToTarget <= StopDistance && !locomotionIntended)
            {
                UpdateLocomotionSpeedMultiplier(false, false);
                SetMotionStateIfChanged(BundyAnimatorParams.MotionIdle);
                return;
            }

            bool running = ShouldRun(target);
            ApplyGaitSpeed(running);
            agent.angularSpeed = AgentAngularSpeedDegrees;
            agent.acceleration = Mathf.Max(agent.acceleration, AgentAcceleration);
            if (!UsesManualTargetFacing)
            {
                agent.updateRotation = !ManualPursuitControlsAgentRotation;
            }
            UpdateLocomotionSpeedMultiplier(true, running);
            SetMotionStateIfChanged(running ? BundyAnimatorParams.MotionRun : BundyAnimatorParams.MotionWalk);
        }

        /// <summary>
        /// A sprint that drives ground speed overrides both run and walk speed.
        /// </summary>
        protected void ApplyGaitSpeed(bool running)
        {
            if (agent == null)
            {
                return;
            }
            agent.speed = IsSprintDrivingGroundSpeed() ? GetSprintGroundSpeed() : (running ? RunSpeed : WalkSpeed);
        }

        /// <summary>
        /// Movement counts as intended when horizontal actual or desired velocity beats the
        /// deadband, or the agent is following a path with more than max(0.1, stoppingDistance +
        /// 0.1) left. For example, with stoppingDistance 0.5 it needs more than 0.6 remaining.
        /// </summary>
        private bool IsLocomotionIntended()
        {
            if (!AgentReadyForMovement())
            {
                return false;
            }

            Vector3 velocity = agent.velocity;
            velocity.y = 0f;
            if (velocity.sqrMagnitude > DirectionalMoveDeadband * DirectionalMoveDeadband)
            {
                return true;
            }

            Vector3 desired = agent.desiredVelocity;
            desired.y = 0f;
            if (desired.sqrMagnitude > DirectionalMoveDeadband * DirectionalMoveDeadband)
            {
                return true;
            }

            if (!agent.isStopped && agent.hasPath && agent.remainingDistance > Mathf.Max(0.1f, agent.stoppingDistance + 0.1f))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only extends the hold, never shortens it. It is ignored without directional locomotion
        /// or when seconds is zero or less.
        /// </summary>
        private void HoldLocomotionIntent(float seconds)
        {
            if (!UsesDirectionalLocomotion || seconds <= 0f)
            {
                return;
            }

            _locomotionIntentHoldUntil = Mathf.Max(_locomotionIntentHoldUntil, Time.time + seconds);
        }

        private bool HasRecentLocomotionIntent()
        {
            return UsesDirectionalLocomotion && Time.time < _locomotionIntentHoldUntil;
        }
    }
}
