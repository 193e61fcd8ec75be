/*
 * Runs the power side of the blackout contract: it forces facility lights and breaker boxes off,
 * plays per-zone surges and restore flicker, keeps player night-vision lights off, restores full
 * power, and syncs zone state from host to clients. The maintainers throttle themselves with
 * timestamps compared to Time.time, so they can be called often. MarkBlackoutZoneStateDirty opens
 * an enforcement window; inside it, MaintainBlackoutPowerOff reapplies zone power on every call
 * instead of once a second. Only the server picks surges. It applies each surge locally and
 * broadcasts it, and clients replay it through OnBlackoutSurge. RestoreBlackoutPower clears the
 * shared timers and the pulse index so no forcing or surge is left pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts.BlackoutAudit;
using ZENRIRIXCore.Diagnostics;
using Random = UnityEngine.Random;

namespace TelviVia.Contracts._Shared
{
    internal static partial class MoonContractState
    {
        #region Blackout restore flicker

        /// <summary>
        /// Plays the restore flicker in BlackoutRestoreFlickerBatches steps, one step per call once
        /// the scheduled time has passed. Each step triggers "Flicker" on a contiguous slice of
        /// every queued zone's fixtures. A step starts where the previous step ended, and the last
        /// step ends at total. Example with 3 batches and 9 fixtures: batch 0 covers 0..3, batch 1
        /// covers 3..4 (9/3 to 9/2), and batch 2 covers 4..9.
        /// </summary>
        private static void PumpBlackoutRestoreFlicker()
        {
            if (_blackoutRestoreFlickerZones.Count == 0 || Time.time < _blackoutRestoreFlickerNextTime)
            {
                return;
            }

            int batch = _blackoutRestoreFlickerBatch;
            foreach (int zoneIndex in _blackoutRestoreFlickerZones)
            {
                // Zones are matched by their Index value, not by list position. A queued index
                // with no matching zone is skipped.
                BlackoutBreakerZone? zone = BlackoutBreakerZones.FirstOrDefault(z => z != null && z.Index == zoneIndex);
                if (zone == null)
                {
                    continue;
                }
                int total = zone.Fixtures.Count;
                // The divisor stays at 1 or more, because the batch counter is cleared as soon as
                // it reaches the batch count.
                int start = (batch == 0) ? 0 : total / (BlackoutRestoreFlickerBatches - (batch - 1));
                int end = total / (BlackoutRestoreFlickerBatches - batch);
                for (int i = start; i < end && i < total; i++)
                {
                    Animator? animator = zone.Fixtures[i]?.Animator;
                    if (animator != null)
                    {
                        animator.SetTrigger("Flicker");
                    }
                }
            }

            // The log lists the zones one-based. Clearing the state after the last batch stops
            // further pumping; otherwise the next batch is spaced
            // BlackoutRestoreFlickerBatchSeconds later.
            _blackoutRestoreFlickerBatch++;
            if (_blackoutRestoreFlickerBatch >= BlackoutRestoreFlickerBatches)
            {
                ContractsBootstrap.Log?.LogDebug($"[MoonContracts] Blackout restore flicker played for zone(s) {string.Join(", ", _blackoutRestoreFlickerZones.Select(i => i + 1))}.");
                ClearBlackoutRestoreFlicker();
            }
            else
            {
                _blackoutRestoreFlickerNextTime = Time.time + BlackoutRestoreFlickerBatchSeconds;
            }
        }

        /// <summary>
        /// Extends the enforcement window and never shortens it: the end becomes the later of the
        /// old end and now plus at least 0.1s. Example: the default 0.75 at t=10 gives an end no
        /// earlier than 10.75. Zeroing the next force time lets the next MaintainBlackoutPowerOff
        /// run right away.
        /// </summary>
        private static void MarkBlackoutZoneStateDirty(float seconds = 0.75f)
        {
            _blackoutZoneEnforceUntil = Mathf.Max(_blackoutZoneEnforceUntil, Time.time + Mathf.Max(0.1f, seconds));
            _blackoutNextPowerForceTime = 0f;
        }

        #endregion

        #region Blackout ambient flicker and surge

        /// <summary>
        /// Picks the next host surge time from the moon's base interval. The interval shrinks from
        /// 1x to 0.65x as more zones are restored, gets ±10% jitter and has a floor of 20s.
        /// Example: base 120s with 2 of 4 zones restored gives progress 0.5, so 120 × 0.825 = 99s,
        /// which jitter turns into 89.1–108.9s.
        /// </summary>
        private static void ScheduleNextBlackoutAmbientFlicker()
        {
            if (BlackoutBreakerZones.Count == 0)
            {
                return;
            }

            int totalZones = Mathf.Max(1, BlackoutBreakerZones.Count);
            float progress = Mathf.Clamp01(BlackoutBreakerZones.Count(zone => zone.Restored) / (float)totalZones);
            float interval = GetBlackoutAmbientFlickerIntervalSecondsForCurrentMoon();
            interval *= Mathf.Lerp(1f, 0.65f, progress);
            interval *= UnityEngine.Random.Range(0.9f, 1.1f);
            _blackoutNextAmbientPulseTime = Time.time + Mathf.Max(20f, interval);
        }

        /// <summary>
        /// Counts how many pattern edges the elapsed time has reached, expecting the edges in
        /// ascending order. An even count means lit, so the light is lit before the first edge.
        /// Example: with edges {0.1, 0.3, 0.5}, elapsed 0.2 gives 1 (dark) and 0.4 gives 2 (lit).
        /// </summary>
        private static bool IsBlackoutSurgeLit(float elapsed)
        {
            int passed = 0;
            for (int i = 0; i < BlackoutSurgePatternEdges.Length; i++)
            {
                if (elapsed >= BlackoutSurgePatternEdges[i])
                {
                    passed = i + 1;
                }
            }
            return (passed & 1) == 0;
        }

        /// <summary>
        /// Every peer ends its own active pulse when the end time passes. Only the server, once its
        /// scheduled time arrives, chooses and broadcasts a new surge. Nothing runs once the
        /// blackout is completed or when there are no zones.
        /// </summary>
        private static void UpdateBlackoutAmbientFlicker()
        {
            if (BlackoutBreakerZones.Count == 0 || _blackoutCompleted)
            {
                return;
            }

            float now = Time.time;
            if (_blackoutAmbientPulseZoneIndex >= 0)
            {
                if (now >= _blackoutAmbientPulseEndTime)
                {
                    // The pulse index is cleared before zone power is reapplied. A pending pulse
                    // also blocks scheduling until it ends, because the method returns here.
                    _blackoutAmbientPulseZoneIndex = -1;
                    ApplyBlackoutZonePowerState();
                }

                return;
            }

            if (NetworkManager.Singleton?.IsServer != true || now < _blackoutNextAmbientPulseTime)
            {
                return;
            }

            // Only unrestored zones that have fixtures can surge. If none remain, the schedule is
            // not advanced, so the check repeats on the next call.
            List<BlackoutBreakerZone> eligible = BlackoutBreakerZones.Where(zone => !zone.Restored && zone.Fixtures.Count > 0).ToList();
            if (eligible.Count == 0)
            {
                return;
            }

            BlackoutBreakerZone? target = null;
            // With probability BlackoutSurgePlayerBiasChance, the pick prefers zones that have a
            // live player near a fixture. If no such zone exists, or the roll fails, the pick is
            // uniform over the eligible zones.
            if (Random.value < BlackoutSurgePlayerBiasChance)
            {
                List<BlackoutBreakerZone> occupied = eligible.Where(IsBlackoutZoneOccupied).ToList();
                if (occupied.Count > 0)
                {
                    target = occupied[Random.Range(0, occupied.Count)];
                }
            }

            target ??= eligible[Random.Range(0, eligible.Count)];
            float duration = Random.Range(1.4f, 2.2f);
            // The host applies the surge itself before broadcasting, because OnBlackoutSurge
            // ignores messages on the server. Rescheduling comes after this step, and the log
            // reports the new gap.
            BeginBlackoutSurge(target.Index, duration, "host schedule");
            SendBlackoutSurge(target.Index, duration);
            ScheduleNextBlackoutAmbientFlicker();
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Blackout ambient surge pulsed zone {target.Index + 1}/{BlackoutBreakerZones.Count} ({target.Fixtures.Count} fixture(s)) for {duration:0.##}s; next window ~{(_blackoutNextAmbientPulseTime - now):0}s.");
        }

        /// <summary>
        /// A zone counts as occupied when any controlled, living player inside the factory is
        /// within BlackoutSurgePlayerBiasRadius of any of its fixtures. Squared distances avoid
        /// square roots.
        /// </summary>
        private static bool IsBlackoutZoneOccupied(BlackoutBreakerZone zone)
        {
            PlayerControllerB[]? players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null || zone == null)
            {
                return false;
            }

            float playerRadiusSq = BlackoutSurgePlayerBiasRadius * BlackoutSurgePlayerBiasRadius;
            foreach (PlayerControllerB player in players)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead || !player.isInsideFactory)
                {
                    continue;
                }
                Vector3 playerPosition = player.transform.position;
                foreach (BlackoutPoweredFixture fixture in zone.Fixtures)
                {
                    if ((fixture.Position - playerPosition).sqrMagnitude <= playerRadiusSq)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Shared by the host schedule and the client message handler. The surge is dropped if the
        /// zone is unknown or restored, or the blackout is completed. The pulse end uses the
        /// duration clamped to 0.5–4s, but the enforcement window uses the raw duration plus 0.2.
        /// Example: 1.8s at t=50 ends at 51.8 and enforces until at least 52.0.
        /// </summary>
        private static void BeginBlackoutSurge(int zoneIndex, float duration, string source)
        {
            BlackoutBreakerZone? zone = BlackoutBreakerZones.FirstOrDefault(z => z != null && z.Index == zoneIndex);
            if (zone == null || zone.Restored || _blackoutCompleted)
            {
                return;
            }

            float surgeNow = Time.time;
            _blackoutAmbientPulseZoneIndex = zone.Index;
            _blackoutAmbientPulseStartTime = surgeNow;
            _blackoutAmbientPulseEndTime = surgeNow + Mathf.Clamp(duration, 0.5f, 4f);
            TriggerBlackoutZoneFlicker(zone);
            ApplyBlackoutZonePowerState();
            MarkBlackoutZoneStateDirty(duration + 0.2f);
            BreakerBox? breaker = zone.Breaker;
            if (breaker != null && breaker.thisAudioSource != null && breaker.switchPowerSFX != null)
            {
                breaker.thisAudioSource.PlayOneShot(breaker.switchPowerSFX, 0.9f);
            }

            // Host-scheduled surges already get an info log from UpdateBlackoutAmbientFlicker, so
            // only other sources log here.
            if (!string.Equals(source, "host schedule", StringComparison.Ordinal))
            {
                ContractsBootstrap.Log?.LogDebug($"[MoonContracts] Blackout ambient surge applied from {source}: zone {zone.Index + 1}/{BlackoutBreakerZones.Count} for {duration:0.##}s.");
            }
        }

        /// <summary>
        /// Runs on the server only. The 8-byte buffer holds the int zone index followed by the
        /// float duration, and OnBlackoutSurge must read them in the same order. ReliableSequenced
        /// delivery keeps surges in order.
        /// </summary>
        private static void SendBlackoutSurge(int zoneIndex, float duration)
        {
            CustomMessagingManager? messaging = NetworkManager.Singleton?.CustomMessagingManager;
            if (messaging == null || NetworkManager.Singleton?.IsServer != true)
            {
                return;
            }

            using (var writer = new FastBufferWriter(8, Allocator.Temp))
            {
                writer.WriteValueSafe(zoneIndex);
                writer.WriteValueSafe(duration);
                messaging.SendNamedMessageToAll(BlackoutSurgeMessage, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Accepts the message only from the server's client id. The host skips it because it
        /// already applied the surge when scheduling. The payload is read before the contract
        /// check, and the surge is ignored unless Blackout Audit is active and supported this
        /// round.
        /// </summary>
        private static void OnBlackoutSurge(ulong senderClientId, FastBufferReader reader)
        {
            if (senderClientId != NetworkManager.ServerClientId)
            {
                return;
            }

            if (NetworkManager.Singleton?.IsServer ?? false)
            {
                return;
            }

            reader.ReadValueSafe(out int zoneIndex);
            reader.ReadValueSafe(out float duration);
            if (GetCurrentContract() != MoonContractType.BlackoutAudit || _blackoutUnsupportedThisRound)
            {
                return;
            }

            BeginBlackoutSurge(zoneIndex, duration, "host surge message");
        }

        #endregion

        #region Blackout night vision

        /// <summary>
        /// The local player's night vision is suppressed on every call. Other players are covered
        /// round-robin, at most BlackoutNightVisionSlotsPerPass per call, through a cursor kept
        /// between calls. Example: with 4 players and 2 slots, the first call covers 0 and 1, the
        /// second covers 2 and 3, and the third wraps to 0.
        /// </summary>
        private static void MaintainBlackoutPlayerNightVisionOff()
        {
            PlayerControllerB? localPlayer = GameNetworkManager.Instance?.localPlayerController ?? StartOfRound.Instance?.localPlayerController;
            if (localPlayer != null)
            {
                SuppressBlackoutNightVision(localPlayer.nightVision);
            }

            PlayerControllerB[]? players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null || players.Length == 0)
            {
                // The cursor resets when no player array is available, so a later array starts its
                // sweep at index 0.
                _blackoutNightVisionSweepCursor = 0;
                return;
            }

            int sweepCount = Mathf.Min(BlackoutNightVisionSlotsPerPass, players.Length);
            for (int i = 0; i < sweepCount; i++)
            {
                if (_blackoutNightVisionSweepCursor >= players.Length)
                {
                    _blackoutNightVisionSweepCursor = 0;
                }

                PlayerControllerB player = players[_blackoutNightVisionSweepCursor++];
                if (player != null && player != localPlayer)
                {
                    SuppressBlackoutNightVision(player.nightVision);
                }
            }
        }

        /// <summary>
        /// The light's original state is recorded only the first time it is seen. Repeated
        /// suppression therefore never overwrites the saved values with the zeros written below.
        /// The light is then disabled and its intensity and range set to zero on every call.
        /// </summary>
        private static void SuppressBlackoutNightVision(Light nightVision)
        {
            if (nightVision == null)
            {
                return;
            }

            if (!BlackoutSuppressedNightVision.ContainsKey(nightVision))
            {
                BlackoutSuppressedNightVision[nightVision] = new BlackoutNightVisionState(nightVision);
                ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Blackout Audit suppressed player NightVision light '{GetTransformPath(nightVision.transform)}' (intensity={nightVision.intensity:0.###}, range={nightVision.range:0.###}, enabled={nightVision.enabled}).");
            }

            nightVision.enabled = false;
            nightVision.intensity = 0f;
            nightVision.range = 0f;
        }

        /// <summary>
        /// Puts back every saved night-vision light. The ToList copy is iterated, and the map is
        /// cleared only afterwards. Destroyed lights compare equal to null and are skipped, so the
        /// logged count includes only lights actually restored.
        /// </summary>
        private static void RestoreBlackoutPlayerNightVision()
        {
            if (BlackoutSuppressedNightVision.Count == 0)
            {
                return;
            }

            int restored = 0;
            foreach (KeyValuePair<Light, BlackoutNightVisionState> entry in BlackoutSuppressedNightVision.ToList())
            {
                Light light = entry.Key;
                if (light == null)
                {
                    continue;
                }

                BlackoutNightVisionState state = entry.Value;
                light.intensity = state.Intensity;
                light.range = state.Range;
                light.enabled = state.Enabled;
                restored++;
            }

            BlackoutSuppressedNightVision.Clear();
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Blackout Audit restored {restored} player NightVision light(s).");
        }

        #endregion

        #region Blackout Audit power forcing

        /// <summary>
        /// With zones, it returns early only when the next force time is still ahead and the
        /// enforcement window has closed. Inside the window it reapplies on every call; after the
        /// window it reapplies about once a second. Example: window end 10.75 and a call at 10.7
        /// applies and sets the next time to 10.8. A call at 10.76 then skips, and one at 10.8
        /// applies and sets 11.8.
        /// </summary>
        private static void MaintainBlackoutPowerOff()
        {
            if (BlackoutBreakerZones.Count > 0)
            {
                float now = Time.time;
                if (now < _blackoutNextPowerForceTime && now >= _blackoutZoneEnforceUntil)
                {
                    return;
                }

                ApplyBlackoutZonePowerState();
                _blackoutPowerForced = true;
                _blackoutNextPowerForceTime = now + (now < _blackoutZoneEnforceUntil ? 0.1f : 1f);
                return;
            }

            if (Time.time < _blackoutNextPowerForceTime)
            {
                return;
            }

            // Without zones, the whole facility is forced off once a second. Only the first force
            // plays light effects and syncs breakers; later ones reapply silently.
            ForceBlackoutPowerOff(!_blackoutPowerForced, syncBreaker: !_blackoutPowerForced);

            _blackoutPowerForced = true;
            _blackoutNextPowerForceTime = Time.time + 1f;
        }

        /// <summary>
        /// If another contract is active, stale blackout state is cleared instead. Nothing happens
        /// after completion, for an unsupported round, or if the optional support check fails. With
        /// zones, it reapplies zone power and opens a 0.75s enforcement window. Without zones, it
        /// forces off without effects, syncs breakers only on the first force and delays the next
        /// maintenance by 1s.
        /// </summary>
        internal static void ForceCurrentBlackoutPowerOff(string reason, bool validateSupport = true)
        {
            MoonContractType contract = GetCurrentContract();
            if (contract != MoonContractType.BlackoutAudit)
            {
                ClearInactiveBlackoutState($"blackout force skipped during {reason}; active contract is {contract}");
                return;
            }

            if (_blackoutCompleted || _blackoutUnsupportedThisRound)
            {
                return;
            }

            if (validateSupport && !IsBlackoutRuntimeSupported())
            {
                return;
            }

            if (BlackoutBreakerZones.Count > 0)
            {
                ApplyBlackoutZonePowerState();
                MarkBlackoutZoneStateDirty();
                _blackoutPowerForced = true;
                ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Blackout zone power re-applied ({reason}): {GetCurrentContractDebugContext()}.");
                return;
            }

            ForceBlackoutPowerOff(playLightEffects: false, syncBreaker: !_blackoutPowerForced);
            _blackoutPowerForced = true;
            _blackoutNextPowerForceTime = Time.time + 1f;
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Blackout power forced off ({reason}): {GetCurrentContractDebugContext()}.");
        }

        /// <summary>
        /// Logs one diagnostic line with counts of enabled powered lights and of animators whose
        /// "on" bool is set. It also logs the state of the first BreakerBox found and the dungeon
        /// flow name. A failed flow lookup falls back to "&lt;unknown&gt;". Any other exception
        /// lowers the whole audit to a debug line.
        /// </summary>
        internal static void LogInteriorPowerState(string reason)
        {
            try
            {
                RoundManager? roundManager = RoundManager.Instance;
                if (roundManager == null)
                {
                    return;
                }

                int poweredLights = 0;
                int poweredLightsOn = 0;
                if (roundManager.allPoweredLights != null)
                {
                    poweredLights = roundManager.allPoweredLights.Count;
                    for (int i = 0; i < roundManager.allPoweredLights.Count; i++)
                    {
                        Light light = roundManager.allPoweredLights[i];
                        if (light != null && light.enabled)
                        {
                            poweredLightsOn++;
                        }
                    }
                }

                int poweredAnimators = 0;
                int poweredAnimatorsOn = 0;
                if (roundManager.allPoweredLightsAnimators != null)
                {
                    poweredAnimators = roundManager.allPoweredLightsAnimators.Count;
                    for (int i = 0; i < roundManager.allPoweredLightsAnimators.Count; i++)
                    {
                        Animator animator = roundManager.allPoweredLightsAnimators[i];
                        if (animator != null && animator.GetBool("on"))
                        {
                            poweredAnimatorsOn++;
                        }
                    }
                }

                BreakerBox? breaker = UnityEngine.Object.FindObjectOfType<BreakerBox>();
                string breakerState = breaker != null
                    ? $"breakerOn={breaker.isPowerOn}, leversOff={breaker.leversSwitchedOff}"
                    : "breaker=<none>";
                string flowName = "<unknown>";
                try
                {
                    flowName = roundManager.dungeonGenerator?.Generator?.DungeonFlow?.name ?? "<unknown>";
                }
                catch
                {
                }

                ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Interior power audit ({reason}): {GetCurrentContractDebugContext()}, flow='{flowName}', poweredLights={poweredLightsOn}/{poweredLights}, poweredAnimatorsOn={poweredAnimatorsOn}/{poweredAnimators}, {breakerState}.");
            }
            catch (Exception ex)
            {
                ContractsBootstrap.Log?.LogDebug($"[MoonContracts] Interior power audit skipped ({reason}): {ex.Message}");
            }
        }

        /// <summary>
        /// A re-entrant call made while a force is running returns at once. The finally block
        /// clears the flag even if a step throws.
        /// </summary>
        private static void ForceBlackoutPowerOff(bool playLightEffects, bool syncBreaker)
        {
            if (_blackoutForceInProgress)
            {
                return;
            }

            _blackoutForceInProgress = true;
            try
            {
                if (syncBreaker)
                {
                    // Breakers come from the zones, or from the first BreakerBox in the scene when
                    // there are no zones. _blackoutBreaker ends as the last non-null breaker
                    // processed. A failure on one breaker is logged and does not stop the others.
                    IEnumerable<BreakerBox?> breakers = BlackoutBreakerZones.Count > 0
                        ? BlackoutBreakerZones.Select(zone => zone.Breaker)
                        : new BreakerBox?[] { UnityEngine.Object.FindObjectOfType<BreakerBox>() };
                    foreach (BreakerBox? candidateBreaker in breakers)
                    {
                        if (candidateBreaker == null)
                        {
                            continue;
                        }

                        _blackoutBreaker = candidateBreaker;
                        try
                        {
                            SwitchBlackoutBreakerOff(candidateBreaker);
                            BlackoutBreakerZone? breakerZone = FindBlackoutBreakerZone(candidateBreaker);
                            if (breakerZone != null)
                            {
                                breakerZone.Restored = false;
                            }
                        }
                        catch (Exception error)
                        {
                            WarnBlackoutBreakerSwitchFailed(candidateBreaker, "init", error);
                        }
                    }
                }

                RoundManager? roundManager = RoundManager.Instance;
                if (roundManager == null)
                {
                    return;
                }

                EnsurePoweredLightListsRefreshed(roundManager);
                // Light effects go through SwitchPower on the server and TurnOnAllLights on
                // clients, and only when requested. The direct animator and light writes below
                // always run.
                if (playLightEffects && roundManager.IsServer)
                {
                    roundManager.SwitchPower(false);
                }
                else if (playLightEffects)
                {
                    roundManager.TurnOnAllLights(false);
                }

                SetPoweredLightAnimators(on: false);
                SetPoweredLights(on: false);
                // Zone power is applied after the blanket off, so per-zone state is laid on top of
                // it.
                if (BlackoutBreakerZones.Count > 0)
                {
                    ApplyBlackoutZonePowerState();
                }
                if (playLightEffects)
                {
                    roundManager.FlickerLights(true, false);
                }
            }
            finally
            {
                _blackoutForceInProgress = false;
            }
        }

        /// <summary>
        /// SetSwitchesOff is called only when there are more than three switches. Even without it,
        /// the lever count is raised to at least 1 and isPowerOn is cleared, so the box still reads
        /// as off.
        /// </summary>
        private static void SwitchBlackoutBreakerOff(BreakerBox breaker)
        {
            if (breaker.breakerSwitches != null && breaker.breakerSwitches.Length > 3)
            {
                breaker.SetSwitchesOff();
            }

            breaker.leversSwitchedOff = Mathf.Max(1, breaker.leversSwitchedOff);
            breaker.isPowerOn = false;
        }

        /// <summary>
        /// LogGate.Once keys the warning by stage, so each stage warns at most once.
        /// </summary>
        private static void WarnBlackoutBreakerSwitchFailed(BreakerBox breaker, string stage, Exception error)
        {
            if (!LogGate.Once($"Contracted.Blackout.breakerSwitch.{stage}"))
            {
                return;
            }

            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts] Breaker box '{(breaker != null ? breaker.name : "<null>")}' lever reset threw {error.GetType().Name} during {stage}: {error.Message}; that box keeps its prefab lever and power state, so the Blackout lever count can be wrong; check the interior's breaker box prefab for missing lever animators.");
        }

        #endregion

        #region Blackout Audit power restore

        /// <summary>
        /// The forcing flag, the timers and the pulse index are reset first, so no enforcement
        /// window or surge is left pending. Breakers and zones are updated before the RoundManager
        /// check, so they are restored even when that instance is missing.
        /// </summary>
        private static void RestoreBlackoutPower(string? source = null)
        {
            _blackoutPowerForced = false;
            _blackoutNextPowerForceTime = 0f;
            _blackoutZoneEnforceUntil = 0f;
            _blackoutAmbientPulseZoneIndex = -1;
            RestoreBlackoutPlayerNightVision();
            IEnumerable<BreakerBox> breakerBoxes = BlackoutBreakerZones.Count > 0
                ? BlackoutBreakerZones.Select(zone => zone.Breaker)
                : new BreakerBox?[] { UnityEngine.Object.FindObjectOfType<BreakerBox>() };
            // Each non-null breaker gets zero switched-off levers, power on and its hum restarted
            // if it is silent.
            foreach (BreakerBox breaker in breakerBoxes)
            {
                if (breaker == null)
                {
                    continue;
                }

                breaker.leversSwitchedOff = 0;
                breaker.isPowerOn = true;
                if (breaker.breakerBoxHum != null && !breaker.breakerBoxHum.isPlaying)
                {
                    breaker.breakerBoxHum.Play();
                }
            }

            foreach (BlackoutBreakerZone zone in BlackoutBreakerZones)
            {
                zone.Restored = true;
                UpdateBlackoutBreakerDistressEffect(zone, distressed: false);
            }

            RoundManager? roundManager = RoundManager.Instance;
            if (roundManager == null)
            {
                return;
            }
            // The server uses SwitchPower(true) and clients use TurnOnAllLights(true). After
            // either, the animators and lights are set on directly and a flicker is played.
            if (roundManager.IsServer)
            {
                roundManager.SwitchPower(true);
            }
            else
            {
                roundManager.TurnOnAllLights(true);
            }
            SetPoweredLightAnimators(on: true);
            SetPoweredLights(on: true);
            roundManager.FlickerLights(true, false);

            // The restore is logged only when a source is named.
            if (!string.IsNullOrWhiteSpace(source))
            {
                ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Blackout Audit restored full facility power via {source}.");
            }
        }

        #endregion

        #region Blackout zone sync

        /// <summary>
        /// Runs on the server only. It is skipped when there are no zones and the blackout is not
        /// completed, so a completion is still sent with zero zones. The layout is a 1-byte
        /// completed flag, an int zone count, then for each zone a ulong breaker NetworkObject id
        /// and a 1-byte restored flag. That makes 5 + 9n bytes; for example, 3 zones need 32.
        /// </summary>
        private static void SendBlackoutZoneSnapshot()
        {
            if (BlackoutBreakerZones.Count == 0 && !_blackoutCompleted)
            {
                return;
            }

            CustomMessagingManager? messaging = NetworkManager.Singleton?.CustomMessagingManager;
            if (messaging == null || NetworkManager.Singleton?.IsServer != true)
            {
                return;
            }

            using (var writer = new FastBufferWriter(5 + BlackoutBreakerZones.Count * 9, Allocator.Temp))
            {
                byte flag = (byte)(_blackoutCompleted ? 1 : 0);
                writer.WriteValueSafe(flag);
                int zoneCount = BlackoutBreakerZones.Count;
                writer.WriteValueSafe(zoneCount);
                foreach (BlackoutBreakerZone zone in BlackoutBreakerZones)
                {
                    // The NetworkObject may sit on the breaker or on an ancestor. When the zone,
                    // breaker or NetworkObject is missing, id 0 is written.
                    NetworkObject? breakerObject = zone?.Breaker != null
                        ? zone.Breaker.GetComponentInParent<NetworkObject>()
                        : null;
                    ulong breakerObjectId = breakerObject != null ? breakerObject.NetworkObjectId : 0UL;
                    writer.WriteValueSafe(breakerObjectId);
                    flag = zone != null && zone.Restored ? (byte)1 : (byte)0;
                    writer.WriteValueSafe(flag);
                }

                messaging.SendNamedMessageToAll(BlackoutZoneSnapshotMessage, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Uses realtimeSinceStartup for the timing. A negative start time means no wait is being
        /// timed yet, so the first call only records the start. After
        /// BlackoutUnresolvedWarnSeconds, it warns once, counting null entries in the list as
        /// breakers still missing.
        /// </summary>
        private static void NoteBlackoutZonesUnresolved(List<BreakerBox> breakers)
        {
            float now = Time.realtimeSinceStartup;
            if (_blackoutUnresolvedSince < 0f)
            {
                _blackoutUnresolvedSince = now;
                return;
            }

            if (now - _blackoutUnresolvedSince < BlackoutUnresolvedWarnSeconds || !LogGate.Once("Contracted.Blackout.zonesUnresolved"))
            {
                return;
            }

            int missing = 0;
            for (int i = 0; i < breakers.Count; i++)
            {
                if (breakers[i] == null)
                {
                    missing++;
                }
            }

            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.Blackout] {missing} of {breakers.Count} Blackout breaker(s) are still not replicated {(now - _blackoutUnresolvedSince):0}s after the host's first zone snapshot "
                + $"({GetCurrentContractDebugContext()}); Blackout zones are not shown on this client; check that this client runs the same Contracted version as the host.");
        }

        #endregion
    }
}
