/*
 * Runs the local side of the chainsaw finisher and the victim handling around it. Each frame
 * UpdateFinisherLocalTimeline applies any pending snapshot, ticks attacker playback on the shared
 * clock, and while a local presentation is active it presents the blood onset and kill cue and
 * ends the presentation when the timeline allows. Blood hints and kills arrive as server RPCs
 * tagged with a generation; _finisherGate decides per generation whether a blood or kill claim is
 * first, repeated or rejected, and generation 0 bypasses the gate. KillLocalVictim tears down the
 * victim's presentation, timing each step, but only the victim's owning machine requests a gib and
 * calls KillPlayer. A knockback guard coroutine clamps a thrown player short of walls, and the
 * paired alignment helpers set up and reset the state used to keep attacker and victim apart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.AI;
using GameNetcodeStuff;
using HarmonyLib;
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.Bundy.AI
{
    public abstract partial class BundyAIBase : EnemyAI
    {
        // Runs on every machine: guarded reconcile, attacker playback, blood,
        // kill cue and the end of the local presentation.
        private void UpdateFinisherLocalTimeline()
        {
            // The pending reconcile runs first, so that attacker playback and the presentation
            // checks below read the reconciled snapshot in the same frame.
            if (_finisherReconcilePending)
            {
                ApplyFinisherSnapshot(_finisherSnapshot.Value, "late-join reconcile");
            }

            // One timestamp is taken for the whole frame, so the blood, kill cue and end checks
            // all compare against the same instant.
            double now = FinisherClockNow();
            // Attacker playback ticks before the early return, so it keeps advancing even when
            // this machine has no active local presentation.
            TickFinisherAttackerPlayback(now);

            if (!_finisherLocalPresentationActive)
            {
                return;
            }

            TryPresentFinisherBloodOnsetLocal(now, "timeline", hint: false);
            UpdateFinisherKillCueLocal(now);

            // Only the owning instance whose current action is still Finisher counts as the
            // driver; EndsPresentationLocally uses this to decide when the presentation may end.
            bool ownerDriver = IsOwner && _actionKind == ActionKind.Finisher;
            if (!_finisherLocalTimeline.EndsPresentationLocally(now, ownerDriver))
            {
                return;
            }

            // The gate learns that this snapshot's generation has finished presenting before the
            // local release runs. This path passes false to the release, while the teardown path
            // passes true.
            _finisherGate.EndPresentation(_finisherLocalSnapshot.Generation);
            ReleaseFinisherPresentationLocal("finisher timeline end", false);
        }



        // The netcode server clock is the shared timebase.
        private static double FinisherClockNow()
        {
            // Without a NetworkManager the local Unity time is used instead, and that value is not
            // comparable to server time.
            return NetworkManager.Singleton != null
                ? NetworkManager.Singleton.ServerTime.Time
                : Time.timeAsDouble;
        }

        /// <summary>
        /// Uses the catalog duration of the body's paired chainsaw action when one is found;
        /// otherwise it builds an unpaired timeline from the fixed fallback impact, recover and
        /// grab durations.
        /// </summary>
        private static BundyFinisherTimeline ResolveFinisherTimeline(
            int bodyIndex,
            double start)
        {
            if (BundyPairedActionCatalog.TryGet(
                    ChainsawFinisherActionId(bodyIndex),
                    out var action) && action != null)
            {
                return BundyFinisherTimeline.FromCatalog(start, action.duration, bodyIndex);
            }

            return BundyFinisherTimeline.Unpaired(start, FinisherImpactFallbackSeconds, BundyFinisherTimeline.FallbackRecoverSeconds, BundyFinisherTimeline.GrabFallbackSeconds);
        }
        private bool TryStartChainsawVictimInteractionsLocal(
            PlayerControllerB victim,
            int bodyIndex,
            double networkStartTime,
            Vector3 pairedOrigin,
            Quaternion pairedRotation,
            string pairedActionId)
        {
            // A null victim is refused before the bridge is called, so the caller sees false and
            // nothing is logged.
            if (victim == null)
            {
                return false;
            }

            // The bridge receives the unclamped body index, the paired pose and the network start
            // time. Its handle is only written to the log, and its success flag becomes the return
            // value.
            bool started = BundyVictimInteractionsBridge.TryStartVictimFinisher(
                victim,
                this,
                bodyIndex,
                pairedOrigin,
                pairedRotation,
                networkStartTime,
                out object handle);

            // The body index is clamped to 0-2 for the log line only.
            LogInfo(
                "Chainsaw victim Interactions local start: player=" + PlayerLabel(victim) +
                $", bodyIndex={Mathf.Clamp(bodyIndex, 0, 2)}, action='{pairedActionId}', started={started}, " +
                $"networkStart={networkStartTime:F3}, origin={FormatVector(pairedOrigin)}, " +
                $"yaw={pairedRotation.eulerAngles.y:F1}, handle={(handle?.ToString() ?? "<null>")}.");

            return started;
        }

        private void StopChainsawVictimInteractionsLocal(
            PlayerControllerB victim,
            int bodyIndex,
            string reason,
            bool interrupted)
        {
            // The victim is passed to the bridge without a null check here, and the result is only
            // logged, so a failed stop does not change what the caller does next.
            bool stopped = BundyVictimInteractionsBridge.TryStopVictimFinisher(
                victim,
                bodyIndex,
                interrupted);

            LogInfo(
                "Chainsaw victim Interactions local stop: player=" + PlayerLabel(victim) +
                $", bodyIndex={Mathf.Clamp(bodyIndex, 0, 2)}, stopped={stopped}, interrupted={interrupted}, reason={reason}.");
        }

        /// <summary>
        /// Case-insensitive substring match on the release reason. For example, "finisher
        /// cancelled" contains "cancel" and returns true, and "finisher victim death" matches
        /// "death", but "finisher timeline end" returns false. A null or empty reason returns
        /// false.
        /// </summary>
        private static bool IsInterruptedReleaseReason(string reason)
        {
            if (string.IsNullOrEmpty(reason))
            {
                return false;
            }

            return reason.IndexOf("interrupt", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   reason.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   reason.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   reason.IndexOf("destroy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   reason.IndexOf("death", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   reason.IndexOf("cleanup", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   reason.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Server-to-client kill for one victim. A rejected verdict only logs. A repeat still
        /// reaches KillLocalVictim, which then skips the cleanup block but still kills on the
        /// victim's owner.
        /// </summary>
        [ClientRpc]
        public void KillFinisherVictimClientRpc(
            int playerIndex,
            Vector3 force,
            uint generation,
            byte bodyIndex)
        {
            // A kill without a claim (generation 0) is always accepted as first.
            var verdict = generation == 0
                ? BundyFinisherKillVerdict.First
                : _finisherGate.TryKill(generation);
            if (verdict == BundyFinisherKillVerdict.Reject)
            {
                LogInfo(
                    $"BundyFinisherFlow kill rejected: generation={generation}, " +
                    $"newest={_finisherGate.Newest}, playerIndex={playerIndex}.");
                return;
            }

            KillLocalVictim(
                playerIndex,
                force,
                verdict == BundyFinisherKillVerdict.Repeat,
                generation,
                bodyIndex);
        }

        [ClientRpc]
        public void PlayFinisherBloodClientRpc(
            int playerIndex,
            int bodyIndex,
            uint generation)
        {
            // All blood RPCs share the hint path, tagged with the source "blood RPC" for the logs.
            ReceiveFinisherBloodHint(playerIndex, bodyIndex, generation, "blood RPC");
        }

        private bool TryStartFinisherBlood(PlayerControllerB victim)
        {
            // A second call after blood has started, or a null victim, returns false without
            // sending anything.
            if (_finisherBloodVisualStarted || victim == null)
            {
                return false;
            }

            int playerIndex = GetPlayerIndex(victim);
            int bodyIndex = Mathf.Clamp(_activeFinisherBodyIndex, 0, 2);
            // The started flag is set before dispatch, so later calls return false even if the
            // hint is ignored on arrival.
            _finisherBloodVisualStarted = true;

            if (IsServer && playerIndex >= 0)
            {
                // The hint carries the live finisher generation and body index.
                uint generation = LiveFinisherGenerationServer;
                PlayFinisherBloodClientRpc(playerIndex, bodyIndex, generation);
                // On a host the hint is also applied directly. The played flag checked in both
                // receiving paths keeps a second delivery from replaying the blood.
                if (IsHost)
                {
                    ReceiveFinisherBloodHint(
                        playerIndex, bodyIndex, generation, "host");
                }
            }
            else if (playerIndex >= 0)
            {
                // A non-server caller sends generation 0. That plays the blood directly unless the
                // active presentation is itself generation 0, in which case it goes through the
                // onset check.
                ReceiveFinisherBloodHint(playerIndex, bodyIndex, 0, "local owner");
            }
            else
            {
                // With no player index there is no hint to route, so the played flag is set and
                // the visuals are applied straight to the victim with bursts.
                _finisherBloodVisualPlayedLocal = true;
                ApplyFinisherBloodVisuals(victim, this, bodyIndex, bursts: true);
            }

            return true;
        }

        private void ReceiveFinisherBloodHint(
            int playerIndex,
            int bodyIndex,
            uint generation,
            string source)
        {
            // A hint for the active presentation's generation presents its onset
            // now; other nonzero generations are ignored; unclaimed hints play
            // the blood directly.
            if (_finisherLocalPresentationActive &&
                _finisherLocalSnapshot.Generation == generation)
            {
                TryPresentFinisherBloodOnsetLocal(
                    FinisherClockNow(), source, hint: true);
                return;
            }

            // A nonzero generation that is not the one being presented is only logged; it neither
            // plays blood nor claims the gate.
            if (generation != 0)
            {
                LogDiagnostic(
                    $"BundyFinisherFlow blood hint ignored: generation={generation}, " +
                    $"newest={_finisherGate.Newest}, " +
                    $"presenting={_finisherLocalPresentationActive}, source={source}.");
                return;
            }

            // Only generation 0 hints reach this point, when no presentation of generation 0 is
            // active.
            PlayFinisherBloodLocal(playerIndex, bodyIndex);
        }

        // Presents the blood onset of the active presentation once, if its
        // generation's blood claim is still open.
        private void TryPresentFinisherBloodOnsetLocal(double now, string source, bool hint)
        {
            // The played flag limits this to one presentation attempt per local presentation,
            // whichever of the timeline or a hint reaches it first.
            if (!_finisherLocalPresentationActive || _finisherBloodVisualPlayedLocal)
            {
                return;
            }

            // If the timeline's blood time is positive infinity, a hint substitutes the current
            // time so the onset can resolve now. A timeline call without a hint leaves the time
            // infinite.
            double blood = _finisherLocalTimeline.At(BundyFinisherMilestone.Blood);
            if (hint && double.IsPositiveInfinity(blood))
            {
                blood = now;
            }

            // A released snapshot always skips, whatever the clock says. Otherwise BloodOnset
            // compares now against the blood and kill milestones with the one-shot grace window.
            var onset = _finisherLocalSnapshot.Phase == BundyFinisherSnapshot.PhaseReleased
                ? BundyFinisherBloodOnset.Skip
                : BundyFinisherClock.BloodOnset(
                    now,
                    blood,
                    _finisherLocalTimeline.At(BundyFinisherMilestone.Kill),
                    BundyFinisherClock.OneShotGraceSeconds);
            // NotYet returns without setting the played flag, so the next timeline tick or hint
            // tries again.
            if (onset == BundyFinisherBloodOnset.NotYet)
            {
                return;
            }

            uint generation = _finisherLocalSnapshot.Generation;
            // The flag is set before claiming, so a lost claim or a Skip still stops every later
            // attempt for this presentation.
            _finisherBloodVisualPlayedLocal = true;
            // Short-circuit: generation 0 never calls TryBlood, so unclaimed presentations always
            // count as claimed.
            bool claimed = generation == 0 || _finisherGate.TryBlood(generation);
            // Blood is drawn only when the claim was won and the onset is not Skip; only a Full
            // onset adds bursts.
            bool presented = claimed &&
                             onset != BundyFinisherBloodOnset.Skip &&
                             PresentFinisherBloodLocal(
                                 _finisherLocalSnapshot.VictimIndex,
                                 _finisherLocalSnapshot.BodyIndex,
                                 bursts: onset == BundyFinisherBloodOnset.Full);

            // late is the distance from the milestone: with now at 12.40 and blood at 12.10 it
            // logs "0.30s". If the blood time is still infinite it logs an infinite lateness.
            LogInfo(
                $"BundyFinisherFlow blood onset: generation={generation}, source={source}, " +
                $"onset={onset}, claimed={claimed}, presented={presented}, " +
                $"late={now - blood:F2}s.");
        }

        private bool PresentFinisherBloodLocal(
            int playerIndex,
            int bodyIndex,
            bool bursts)
        {
            // An index outside the player array, a missing round instance, or a null or dead
            // victim returns false and leaves the played flag untouched.
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null ||
                playerIndex < 0 ||
                playerIndex >= players.Length)
            {
                return false;
            }

            PlayerControllerB victim = players[playerIndex];
            if (victim == null || victim.isPlayerDead)
            {
                return false;
            }

            // The played flag is set only when visuals are actually applied.
            _finisherBloodVisualPlayedLocal = true;
            ApplyFinisherBloodVisuals(victim, this, bodyIndex, bursts);
            return true;
        }

        private void PlayFinisherBloodLocal(int playerIndex, int bodyIndex)
        {
            // Blood already played by any path is never replayed here.
            if (_finisherBloodVisualPlayedLocal)
            {
                return;
            }

            if (PresentFinisherBloodLocal(
                    playerIndex,
                    bodyIndex,
                    bursts: true))
            {
                // Marking the start as well keeps TryStartFinisherBlood from starting the blood
                // again for this finisher.
                _finisherBloodVisualStarted = true;
            }
        }

        /// <summary>
        /// A missing config or missing entry counts as enabled; only an explicit false turns the
        /// blood effects off.
        /// </summary>
        private static bool ChainsawFinisherUsesBloodFX =>
            TelviVia.Bootstrap.BundyPlugin.ModConfig?.ChainsawFinisherUsesBloodFX?.Value != false;

        internal bool TryStartFinisherGoreBloodFX(PlayerControllerB victim, int bodyIndex)
        {
            // The gore returns false early when the option is off or the blood bridge reports that
            // it is not ready.
            if (victim == null || !ChainsawFinisherUsesBloodFX ||
                !BundyBloodFXBridge.FinisherGoreReady)
            {
                return false;
            }

            // Cached player blood renderers are invalidated before the gore starts.
            InvalidatePlayerBloodRendererCache();

            // Out-of-range indices fold to the ends, so 5 becomes 2 and -1 becomes 0; the same
            // clamped value feeds the pose, anchor, scale and label.
            int clampedBodyIndex = Mathf.Clamp(bodyIndex, 0, 2);
            // The gore is keyed by this enemy's instance id, which EndFinisherGore uses to stop
            // it. The lambda re-resolves the wound pose from the victim each time the bridge calls
            // it.
            bool started = BundyBloodFXBridge.BeginFinisherGore(
                GetInstanceID(),
                victim.transform,
                (out Vector3 origin, out Vector3 direction) => ResolveFinisherWoundPose(victim, clampedBodyIndex, out origin, out direction),
                victim,
                ResolveFinisherBodyAnchor(victim, clampedBodyIndex),
                clampedBodyIndex,
                GetFinisherGoreScale(clampedBodyIndex),
                $"bundy finisher body{clampedBodyIndex} on {PlayerLabel(victim)}");
            if (started)
            {
                // Blood consequences are applied only when the gore actually started.
                ApplyFinisherBloodConsequencesLocal(victim, clampedBodyIndex);
            }

            LogInfo(
                $"Finisher gore chute start: player={PlayerLabel(victim)}, bodyIndex={clampedBodyIndex}, " +
                $"started={started}, source=BloodFX.");

            return started;
        }

        // Body 2 prefers the lower spine, the others the upper spine; without
        // spine bones the body animator or the player root is used.
        private static Transform ResolveFinisherBodyAnchor(
            PlayerControllerB victim,
            int bodyIndex)
        {
            if (victim == null)
            {
                return null;
            }

            // Because of the clamp, any index of 2 or more takes the lower-spine branch, and
            // negative indices take the upper-spine branch.
            if (Mathf.Clamp(bodyIndex, 0, 2) == 2)
            {
                if (victim.lowerSpine != null)
                {
                    return victim.lowerSpine;
                }

                if (victim.upperSpine != null)
                {
                    return victim.upperSpine;
                }
            }
            else
            {
                if (victim.upperSpine != null)
                {
                    return victim.upperSpine;
                }

                if (victim.lowerSpine != null)
                {
                    return victim.lowerSpine;
                }
            }

            return victim.playerBodyAnimator != null
                ? victim.playerBodyAnimator.transform
                : victim.transform;
        }

        private void EndFinisherGoreBloodFX(string reason)
        {
            // Ends the gore started under the same instance id in TryStartFinisherGoreBloodFX.
            BundyBloodFXBridge.EndFinisherGore(GetInstanceID(), reason);
        }

        private void RunFinisherLocalTeardown(string reason, bool stopAudioImmediately = false)
        {
            // The release runs first and with true, unlike the normal timeline end, which passes
            // false.
            ReleaseFinisherPresentationLocal(reason, true);
            // Clearing the flag stops the next local update from reapplying the old snapshot after
            // teardown.
            _finisherReconcilePending = false;
            // Restores every collision this enemy suppressed, not just the current victim's.
            BundyFinisherCollisionSuppressor.RestoreAllForBundy(this, reason);

            EndFinisherGoreBloodFX(reason);

            // Saw spinning must never survive a teardown.
            EndSawCuttingLocal(reason, interrupted: true);

            // Gore audio is cut only on request; otherwise it is left to end on its own path.
            if (stopAudioImmediately)
            {
                StopFinisherGoreAudioNow(reason);
            }
        }

        private bool ResolveFinisherWoundPose(
            PlayerControllerB victim,
            int bodyIndex,
            out Vector3 origin,
            out Vector3 direction)
        {
            // The defaults give the out values a defined state when the method returns false.
            origin = Vector3.zero;
            direction = Vector3.forward;
            // Comparing this to null uses Unity's equality, so a destroyed enemy also fails here.
            if (victim == null || this == null)
            {
                return false;
            }

            origin = ResolveFinisherBloodContactPoint(victim, bodyIndex);
            // A non-finite contact point fails the pose; the origin keeps that value, but the
            // direction stays at forward.
            if (!IsFinite(origin))
            {
                return false;
            }

            direction = ResolveFinisherBloodDirection(origin, victim);
            return true;
        }

        private static float GetFinisherGoreScale(int bodyIndex)
        {
            // Body 0 gets 1.2, body 2 gets 0.95 and body 1 gets 1.05; after the clamp, 7 maps to
            // 0.95 and -3 maps to 1.2.
            switch (Mathf.Clamp(bodyIndex, 0, 2))
            {
                case 0:
                    return 1.2f;
                case 2:
                    return 0.95f;
                default:
                    return 1.05f;
            }
        }

        private void KillLocalVictim(
            int playerIndex,
            Vector3 force,
            bool repeat,
            uint generation,
            int bodyIndex)
        {
            // Resolves the victim by index; a bad index, a missing round instance, or a null or
            // dead player makes the kill a no-op on this machine.
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null ||
                playerIndex < 0 ||
                playerIndex >= players.Length)
            {
                return;
            }

            PlayerControllerB victim = players[playerIndex];
            if (victim == null || victim.isPlayerDead)
            {
                return;
            }

            // Each lap below records how long one step took, in Stopwatch ticks, chaining from the
            // previous timestamp.
            long costStart = Stopwatch.GetTimestamp();
            long bloodTicks = 0;
            long poseTicks = 0;
            long stopTicks = 0;
            long restoreTicks = 0;
            long goreTicks = 0;
            long clearTicks = 0;
            long gibTicks = 0;
            long killTicks = 0;
            // Cleanup runs only for the first kill of a claim; a repeat goes straight to the
            // ownership check with its step times left at 0.
            if (!repeat)
            {
                long markStarted = costStart;
                if (generation == 0)
                {
                    // Unclaimed kill: play the blood directly if not yet shown.
                    PlayFinisherBloodLocal(playerIndex, bodyIndex);
                }
                else if (_finisherGate.TryKillBlood(generation))
                {
                    // The kill arrived before this claim's blood: present it now.
                    PresentFinisherBloodLocal(
                        playerIndex, bodyIndex, bursts: true);
                }

                long afterBlood = LapFinisherKillCost(
                    markStarted, out bloodTicks);
                // The death pose is captured while the victim's interactions presentation is still
                // live, before the stop below ends it.
                if (BundyVictimInteractionsBridge.IsVictimPresentationLive(
                        victim))
                {
                    BundyFinisherDeathPose.Capture(victim, playerIndex);
                }
                long afterPose = LapFinisherKillCost(
                    afterBlood, out poseTicks);

                // Stopped as not interrupted, because the finisher completed with a death.
                BundyVictimInteractionsBridge.TryStopVictimFinisher(
                    victim, bodyIndex, interrupted: false);
                long afterStop = LapFinisherKillCost(afterPose, out stopTicks);
                BundyFinisherCollisionSuppressor.RestoreAllForBundy(
                    this, "finisher victim death");
                long afterRestore = LapFinisherKillCost(
                    afterStop, out restoreTicks);
                EndFinisherGoreBloodFX("finisher victim death");
                long afterEnd = LapFinisherKillCost(
                    afterRestore, out goreTicks);

                BundyVictimInteractionsBridge.ClearVictimSpecialAnimationForDeath(
                    victim, "finisher victim death");
                LapFinisherKillCost(afterEnd, out clearTicks);
            }

            int frame = UnityEngine.Time.frameCount;
            bool isOwner = victim.IsOwner;
            // Only the victim's own machine spawns the gib and calls KillPlayer; other machines
            // log the cost with the gib and kill times left at 0 and return.
            if (!isOwner)
            {
                LogFinisherKillCost(
                    frame,
                    victim,
                    bodyIndex,
                    isOwner,
                    repeat,
                    costStart,
                    bloodTicks,
                    poseTicks,
                    stopTicks,
                    restoreTicks,
                    goreTicks,
                    clearTicks,
                    gibTicks,
                    killTicks);
                return;
            }

            long beforeGib = Stopwatch.GetTimestamp();
            // The gib is requested before KillPlayer. When blood effects are off, the gib lap
            // measures only the skipped check.
            if (ChainsawFinisherUsesBloodFX)
            {
                int clampedBodyIndex = Mathf.Clamp(bodyIndex, 0, 2);
                bool accepted = BundyBloodFXBridge.RequestFinisherGib(
                    victim,
                    clampedBodyIndex,
                    out int gibKind,
                    out string failure);
                LogInfo(
                    $"BundyFinisherFlow gib request: victim={PlayerLabel(victim)}, bodyIndex={clampedBodyIndex}, " +
                    $"kind={gibKind}, accepted={accepted}, repeat={repeat}" +
                    (failure != null ? $", failure={failure}." : "."));
            }

            long beforeKill = LapFinisherKillCost(beforeGib, out gibTicks);
            // Kills with a spawned body and Mauling as the cause, using the force sent by the
            // server.
            victim.KillPlayer(
                force,
                spawnBody: true,
                causeOfDeath: CauseOfDeath.Mauling,
                deathAnimation: 0,
                positionOffset: Vector3.zero,
                false);
            LapFinisherKillCost(beforeKill, out killTicks);
            LogFinisherKillCost(
                frame,
                victim,
                bodyIndex,
                isOwner,
                repeat,
                costStart,
                bloodTicks,
                poseTicks,
                stopTicks,
                restoreTicks,
                goreTicks,
                clearTicks,
                gibTicks,
                killTicks);
        }

        /// <summary>
        /// Returns the new timestamp so calls can chain. For example, since=1000 and now=1600 give
        /// ticks=600 and return 1600.
        /// </summary>
        private static long LapFinisherKillCost(long since, out long ticks)
        {
            long now = Stopwatch.GetTimestamp();
            ticks = now - since;
            return now;
        }

        private void LogFinisherKillCost(
            int frame,
            PlayerControllerB victim,
            int bodyIndex,
            bool owner,
            bool repeat,
            long started,
            long bloodTicks,
            long poseTicks,
            long stopTicks,
            long restoreTicks,
            long goreTicks,
            long clearTicks,
            long gibTicks,
            long killTicks)
        {
            // The total is measured at log time, so it also covers the gaps between laps and the
            // non-owner early exit.
            long total = Stopwatch.GetTimestamp() - started;
            WriteFinisherPlaytestLine(
                $"BundyFinisherFlow kill cost: frame={frame} victim={PlayerLabel(victim)} bodyIndex={bodyIndex} " +
                $"owner={owner} repeat={repeat} " +
                $"blood={FinisherCostMilliseconds(bloodTicks)}ms " +
                $"pose={FinisherCostMilliseconds(poseTicks)}ms " +
                $"stop={FinisherCostMilliseconds(stopTicks)}ms " +
                $"restore={FinisherCostMilliseconds(restoreTicks)}ms " +
                $"gore={FinisherCostMilliseconds(goreTicks)}ms " +
                $"clear={FinisherCostMilliseconds(clearTicks)}ms " +
                $"gib={FinisherCostMilliseconds(gibTicks)}ms " +
                $"killPlayer={FinisherCostMilliseconds(killTicks)}ms " +
                $"total={FinisherCostMilliseconds(total)}ms");
        }

        private static string FinisherCostMilliseconds(long ticks)
        {
            // Converts ticks to milliseconds through Stopwatch.Frequency. At 10,000,000 ticks per
            // second, 25,000 ticks prints "2.50", always with a dot because of the invariant
            // culture.
            return (ticks * 1000.0 / Stopwatch.Frequency)
                .ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Owner-side coroutine that watches a thrown player for the knockback duration. When a
        /// frame's movement would cross a world surface, it places the player short of it, clears
        /// the auto-fade force, applies wall damage once and stops.
        /// </summary>
        private IEnumerator GuardPlayerKnockback(
            PlayerControllerB victim,
            Vector3 startRootPosition,
            Vector3 knockbackDirection,
            float duration,
            int wallImpactDamage)
        {
            if (!IsLivingPlayer(victim) ||
                !victim.IsOwner)
            {
                yield break;
            }

            // The direction is flattened. If it is nearly zero, the player's displacement since
            // the start is used, and if that is also flat and tiny, world forward is used.
            knockbackDirection.y = 0.0f;
            if (knockbackDirection.sqrMagnitude < 0.001f)
            {
                knockbackDirection = victim.transform.position - startRootPosition;
            }

            knockbackDirection.y = 0.0f;
            if (knockbackDirection.sqrMagnitude < 0.001f)
            {
                knockbackDirection = Vector3.forward;
            }

            knockbackDirection.Normalize();
            // The probe is the root raised by the same upward offset that
            // TryClampPlayerKnockbackSegment subtracts again.
            Vector3 previousProbe = ThrowImpactProbePosition(victim);
            float startedAt = Time.time;
            bool wallDamageApplied = false;
            // The window is at least 0.05 s, so a zero or negative duration still checks a few
            // frames.
            while (Time.time - startedAt <= Mathf.Max(0.05f, duration))
            {
                // Yielding first means the first check compares positions after one frame of
                // movement.
                yield return null;

                // The guard stops if the victim dies or this machine no longer owns the player.
                if (!IsLivingPlayer(victim) ||
                    !victim.IsOwner)
                {
                    yield break;
                }

                Vector3 currentProbe = ThrowImpactProbePosition(victim);
                if (TryClampPlayerKnockbackSegment(
                        victim,
                        previousProbe,
                        currentProbe,
                        knockbackDirection,
                        out RaycastHit wallHit,
                        out Vector3 safeRoot))
                {
                    PlacePlayerRoot(victim, safeRoot);
                    victim.externalForceAutoFade = Vector3.zero;
                    // Damage is applied at most once, since the coroutine ends right after the
                    // first clamp.
                    if (!wallDamageApplied && wallImpactDamage > 0)
                    {
                        victim.DamagePlayer(
                            wallImpactDamage,
                            true,
                            true,
                            CauseOfDeath.Bludgeoning,
                            0,
                            false,
                            default(Vector3));
                        wallDamageApplied = true;
                    }

                    LogInfo(
                        $"Knockback guard clamped {PlayerLabel(victim)} before wall; collider=" +
                        $"{ColliderLabel(wallHit.collider)}.");
                    yield break;
                }

                // The previous probe advances only when no wall was hit, so each check covers
                // exactly one frame's segment.
                previousProbe = currentProbe;
            }
        }

        private bool TryClampPlayerKnockbackSegment(
            PlayerControllerB victim,
            Vector3 previousProbe,
            Vector3 currentProbe,
            Vector3 knockbackDirection,
            out RaycastHit hit,
            out Vector3 safeRoot)
        {
            hit = default;
            // When no clamp happens, safeRoot stays at the player's current position.
            safeRoot = victim != null ? victim.transform.position : Vector3.zero;
            Vector3 moved = currentProbe - previousProbe;
            float distance = moved.magnitude;
            // Moves of 0.025 or less are ignored, which also avoids dividing by a near-zero
            // distance.
            if (distance <= 0.025f)
            {
                return false;
            }

            // The sphere is cast along the frame's movement, reaching the padding distance beyond
            // it and ignoring triggers. Hits on the victim's or this enemy's own colliders are
            // discarded.
            if (!Physics.SphereCast(
                    previousProbe,
                    KnockbackGuardSphereRadius,
                    moved / distance,
                    out hit,
                    distance + KnockbackGuardWallPadding,
                    GetWorldCollisionMask(),
                    QueryTriggerInteraction.Ignore) ||
                !IsThrowImpactDamageSurface(victim, hit.collider))
            {
                return false;
            }

            // The probe stops the padding distance short of the hit, never behind the start. For
            // example, a hit at 0.40 with a padding of 0.10 places it 0.30 along the move.
            Vector3 safeProbe =
                previousProbe + ((moved / distance) * Mathf.Max(0.0f, hit.distance - KnockbackGuardWallPadding));
            // Removes the probe's upward offset to get back to a root position, then pulls the
            // player 0.03 back against the knockback direction.
            safeRoot = safeProbe - (Vector3.up * SawStallDwellSeconds);
            safeRoot -= knockbackDirection.normalized * 0.03f;
            return true;
        }

        private static void PlacePlayerRoot(PlayerControllerB victim, Vector3 rootPosition)
        {
            if (victim == null)
            {
                return;
            }

            // The server position is copied from localPosition after the move, and fall gravity is
            // reset so the player does not keep falling speed from the throw.
            victim.transform.position = rootPosition;
            victim.serverPlayerPosition = victim.transform.localPosition;
            victim.ResetFallGravity();
        }

        private static Vector3 ThrowImpactProbePosition(PlayerControllerB victim)
        {
            return victim != null
                ? victim.transform.position + (Vector3.up * SawStallDwellSeconds)
                : Vector3.zero;
        }

        private bool IsThrowImpactDamageSurface(
            PlayerControllerB victim,
            Collider collider)
        {
            // Colliders that belong to the victim or to this enemy's hierarchy do not count as
            // walls; any other collider does.
            if (collider == null)
            {
                return false;
            }

            Transform surface = collider.transform;
            if (surface == null)
            {
                return false;
            }

            if (victim != null && surface.IsChildOf(victim.transform))
            {
                return false;
            }

            if (surface.IsChildOf(transform))
            {
                return false;
            }

            return true;
        }

        private static int GetWorldCollisionMask()
        {
            // The round's combined mask is used when available; otherwise a fixed fallback mask is
            // returned.
            return StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : -5;
        }

        private static string ColliderLabel(Collider collider)
        {
            return collider != null ? collider.name : "<null>";
        }

        private static int GetPlayerIndex(PlayerControllerB player)
        {
            // Linear search by reference; a null player, a missing array or a player not in the
            // array returns -1.
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null || player == null)
            {
                return -1;
            }

            for (int i = 0; i < players.Length; i++)
            {
                if (players[i] == player)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Same default rule as the blood option: the alignment is on unless the config value is
        /// explicitly false.
        /// </summary>
        private static bool PairedFinisherAlignmentEnabled =>
            TelviVia.Bootstrap.BundyPlugin.ModConfig?.ChainsawFinisherPairAlignment?.Value != false;

        // Minimum separation of the pair, in metres, clamped to 0.6-2.5.
        private static float PairedFinisherMinPairSeparation =>
            Mathf.Clamp(
                TelviVia.Bootstrap.BundyPlugin.ModConfig?.ChainsawFinisherPairSeparation?.Value ?? 1.25f,
                0.6f,
                2.5f);

        // Starts the alignment and resolves both pelvis bones of the pair.
        private void BeginPairedFinisherAlignment(
            PlayerControllerB victim,
            Vector3 pairedOrigin,
            string pairedActionId,
            int bodyIndex)
        {
            // Any earlier alignment is ended first, so every field below starts from a fresh
            // state; the "re-entry" end log appears only if one was active.
            EndPairedFinisherAlignment("re-entry");
            if (BundyVictimInteractionsBridge.PreservesAuthoredPelvisMotion)
            {
                // Victim Interactions keeps the authored pelvis motion itself.
                return;
            }
            // When disabled or without a victim, the alignment stays inactive after the reset
            // above.
            if (!PairedFinisherAlignmentEnabled || victim == null)
            {
                return;
            }

            _pairedFinisherAlignmentActive = true;
            _pairedFinisherAlignmentVictim = victim;
            _pairedFinisherAlignmentOrigin = pairedOrigin;
            // The pin starts at the paired origin; the end log measures how far it has drifted
            // from there.
            _pairedFinisherAlignmentPin = pairedOrigin;
            _pairedFinisherAlignmentStartedAt = Time.time;
            _pairedFinisherAlignmentDuration =
                ResolvePairedFinisherAlignmentDuration(bodyIndex, pairedActionId);
            _pairedFinisherAlignmentStage = 0;
            _pairedFinisherAlignmentBonesWarned = false;
            _pairedFinisherAlignmentActionId = pairedActionId;
            _pairedFinisherAlignmentBaselineCaptured = false;

            // The forward target starts at the configured minimum separation, with no lateral
            // offset.
            _pairedFinisherAlignmentTargetForward =
                PairedFinisherMinPairSeparation;
            _pairedFinisherAlignmentTargetLateral = 0.0f;

            // Both pelvis bones are resolved up front, and the retry time is set one retry
            // interval ahead.
            _pairedFinisherAttackerPelvis = ResolveAttackerPelvis();
            _pairedFinisherVictimPelvis = ResolveVictimPelvis(victim);
            _pairedFinisherPelvisRetryAt = Time.time + PairedFinisherPelvisRetryInterval;

            LogPairedFinisherSeparation("begin", 0.0f);
        }

        private void EndPairedFinisherAlignment(string reason)
        {
            // Even when inactive, the victim and pelvis references are cleared, so a stale victim
            // is never kept.
            if (!_pairedFinisherAlignmentActive)
            {
                _pairedFinisherAlignmentVictim = null;
                _pairedFinisherVictimPelvis = null;
                return;
            }

            // Logs the horizontal drift between the pin and the origin, measured on flattened
            // points, before the state is cleared.
            LogPairedFinisherSeparation(
                "end (" + reason + ")",
                Vector3.Distance(
                    FlattenPairedFinisherPoint(_pairedFinisherAlignmentPin),
                    FlattenPairedFinisherPoint(_pairedFinisherAlignmentOrigin)));
            _pairedFinisherAlignmentActive = false;
            _pairedFinisherAlignmentVictim = null;
            _pairedFinisherVictimPelvis = null;
            _pairedFinisherAlignmentActionId = null;
            _pairedFinisherAlignmentStage = 0;
        }
    }
}
