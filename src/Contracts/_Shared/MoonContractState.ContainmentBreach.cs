/*
 * Runs three per-round features on shared static state: blackout breaker zones, blacksite
 * objective departures and the Containment Breach wave sequence. Blackout code keeps the
 * BlackoutBreakerZones list, marks each zone found or restored, and ends the audit once every zone
 * is restored. Blacksite departures are noted locally, published once per token, and replayed
 * through a handler on ContractProgressionEvents.Published. UpdateContainmentBreach must be called
 * repeatedly and moves through entry, lockdown, timed waves and completion using the _containment*
 * fields. Each wave spawns its enemies one per update from cached enemy and vent lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts.BlackoutAudit;
using TelviVia.Contracts.ContainmentBreach;
using TelviVia.Contracts.Payload;
using TelviVia.Contracts.ShadowRaid;
using TelviVia.Contracts.Whistleblower;
using TelviVia.Core.Compat;
using TelviVia.Escalations.BlacksiteRetrieval;
using TelviVia.Facility.Interior.Placement;
using TelviVia.Facility.Lockdown;
using ZENRIRIXCore.Moons;

namespace TelviVia.Contracts._Shared {
  internal static partial class MoonContractState {
    /// <summary>
    /// Restores one breaker zone only after all of its levers are back up. A zone that is already
    /// restored only has its power state reapplied, so events and stats are recorded once per zone.
    /// Example: with three zones and zones 0 and 2 restored, restoredCount is 2 of 3.
    /// </summary>
    private static void MarkBlackoutBreakerZoneRestored(BreakerBox breaker) {
      BlackoutBreakerZone zone = FindBlackoutBreakerZone(breaker);
      if (zone == null) return;

      // Any lever still down leaves the zone unrestored; a later switch-on re-enters this method.
      if (breaker.leversSwitchedOff > 0) {
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Blackout breaker zone {zone.Index + 1}/{BlackoutBreakerZones.Count} switched on with {breaker.leversSwitchedOff} lever(s) still down; waiting for the rest.");
        return;
      }

      if (zone.Restored) {
        ApplyBlackoutZonePowerState();
        return;
      }

      zone.Restored = true;
      // Null entries in the list are skipped, so the count covers only real, restored zones.
      int restoredCount = BlackoutBreakerZones.Count(z => z != null && z.Restored);
      MoonContractRoundStats.RecordBlackoutBreakerRestored(restoredCount, BlackoutBreakerZones.Count);
      ContractProgressionEvents.PublishBlackoutBreakerRestored(zone.Index, BlackoutBreakerZones.Count, restoredCount, BlackoutBreakerActorLatch.ResolveActorClientId());

      // The breaker's own power flag and hum are set directly so the box looks and sounds powered
      // even before the facility-wide power state is applied.
      zone.Breaker.isPowerOn = true;
      if (zone.Breaker.breakerBoxHum != null && !zone.Breaker.breakerBoxHum.isPlaying) {
        zone.Breaker.breakerBoxHum.Play();
      }

      // Restoring the last zone completes the audit and returns early, which skips the per-zone
      // flicker and ambient scheduling below.
      if (AllBlackoutBreakerZonesRestored()) {
        _blackoutCompleted = true;
        RestoreBlackoutPower("breaker boxes");
        SendBlackoutZoneSnapshot();
        ulong actorClientId = BlackoutBreakerActorLatch.ResolveActorClientId();
        ContractProgressionEvents.PublishBlackoutAuditRestored("breaker boxes", actorClientId);
        // When the latch gives no attributable client id, the log credits the whole crew instead.
        ContractsBootstrap.Log?.LogInfo("[MoonContracts] Blackout Audit completed by restoring all breaker boxes " +
          (ContractProgressionEventIds.IsAttributable(actorClientId)
            ? $"(credited to client {actorClientId})."
            : "(no identifiable actor; credited crew-wide)."));
        return;
      }

      // Partial restoration path: reapply zone lighting, flicker the newly powered zone, and push
      // a fresh snapshot.
      ApplyBlackoutZonePowerState();
      BeginBlackoutRestoreFlicker(zone);
      MarkBlackoutZoneStateDirty(BlackoutBreakerMaxPlanFloorGap);
      ScheduleNextBlackoutAmbientFlicker();
      SendBlackoutZoneSnapshot();
      ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Blackout breaker zone {zone.Index + 1}/{BlackoutBreakerZones.Count} restored; powered {zone.Fixtures.Count} fixture(s).");
    }

    /// <summary>
    /// A zone becomes Found the first time a living, player-controlled crew member inside the
    /// facility comes within 7 units of its breaker, and the flag then stays set. The returned
    /// count also includes restored zones. Example: four zones, one found earlier and one restored
    /// but never found gives 2.
    /// </summary>
    private static int GetBlackoutFoundBreakerCount() {
      // Without a player list nothing can be discovered, so the method reports 0 instead of
      // counting stale flags.
      PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
      if (players == null || BlackoutBreakerZones.Count == 0) return 0;

      foreach (BlackoutBreakerZone zone in BlackoutBreakerZones) {
        if (zone.Found || zone.Breaker == null) continue;

        Vector3 breakerPosition = zone.Breaker.transform.position;
        foreach (PlayerControllerB player in players) {
          if (player == null || !player.isPlayerControlled || player.isPlayerDead || !player.isInsideFactory) continue;
          if (Vector3.Distance(player.transform.position, breakerPosition) <= 7f) {
            zone.Found = true;
            break;
          }
        }
      }

      return BlackoutBreakerZones.Count(zone => zone.Found || zone.Restored);
    }

    /// <summary>
    /// Zone flags are synchronized from the breakers first, so the count reflects lever changes
    /// made since the last check.
    /// </summary>
    private static int GetBlackoutRestoredBreakerCount() {
      SynchronizeBlackoutBreakerZonesFromBreakers();
      return BlackoutBreakerZones.Count(zone => zone.Restored);
    }

    /// <summary>
    /// Prefers entranceId 0 entrances whose isEntranceToBuilding is false, then any entranceId 0
    /// entrance. Ties are broken by distance from the world origin. Returns null when no entrances
    /// exist or none has id 0.
    /// </summary>
    private static Vector3? GetMainEntranceReferencePosition() {
      EntranceTeleport[] entrances = RoundEntranceCache.TryGet(out EntranceTeleport[] cached) ? cached : RoundEntranceCache.Rescan();
      if (entrances.Length == 0) return null;

      EntranceTeleport main = entrances
        .Where(entrance => entrance != null && entrance.entranceId == 0 && !entrance.isEntranceToBuilding)
        .OrderBy(entrance => entrance.transform.position.sqrMagnitude)
        .FirstOrDefault();
      if (main == null) {
        main = entrances
          .Where(entrance => entrance != null && entrance.entranceId == 0)
          .OrderBy(entrance => entrance.transform.position.sqrMagnitude)
          .FirstOrDefault();
      }

      if (main == null) return null;
      // The entrancePoint transform is used when it is set; otherwise the teleport's own position
      // is used.
      return main.entrancePoint != null ? main.entrancePoint.position : main.transform.position;
    }

    /// <summary>
    /// Blackout can run only when the round has at least one live powered-light animator or light
    /// after the lists are refreshed.
    /// </summary>
    private static bool IsBlackoutRuntimeSupported() {
      RoundManager round = RoundManager.Instance;
      if (round == null) return false;

      EnsurePoweredLightListsRefreshed(round);
      return HasLive(round.allPoweredLightsAnimators) || HasLive(round.allPoweredLights);
    }

    /// <summary>
    /// The constraint makes != use Unity's object equality, so destroyed objects count as not live.
    /// </summary>
    private static bool HasLive<T>(IEnumerable<T> objects) where T : UnityEngine.Object {
      if (objects == null) return false;

      foreach (T item in objects) {
        if (item != null) return true;
      }

      return false;
    }

    /// <summary>
    /// Guarded by _blackoutUnsupportedThisRound, so repeated failures only tear down and log once
    /// per round. Power is restored before zone state is cleared, and the round's contract
    /// assignment and start snapshot are dropped as well.
    /// </summary>
    private static void DisableBlackoutForCurrentRound(string reason) {
      if (_blackoutUnsupportedThisRound) return;

      _blackoutUnsupportedThisRound = true;
      _blackoutCompleted = false;
      _blackoutPowerForced = false;
      _blackoutNightVisionSweepCursor = 0;
      RestoreBlackoutPower(null);
      AbandonBlackoutInit("blackout disabled");
      ClearBlackoutZoneState(true);
      ResetBlackoutFixtureBuild();
      ClearBlackoutSnapshotRebuild();
      _blackoutBreaker = null;
      ClearCurrentAssignmentForRound(StartOfRound.Instance?.currentLevel);
      MoonContractRoundEndState.ClearRoundStartContractSnapshot("blackout unsupported");
      ContractsBootstrap.Log?.LogWarning("[MoonContracts] Blackout Audit disabled for this round: " + reason + ".");
    }

    /// <summary>
    /// Distress effects are always destroyed. Breakers are destroyed only when requested and only
    /// if the zone spawned them; each such breaker's fixture reservation is released first.
    /// </summary>
    private static void ClearBlackoutZoneState(bool destroySpawnedBreakers) {
      foreach (BlackoutBreakerZone zone in BlackoutBreakerZones) {
        if (zone?.DistressEffect == null) continue;
        UnityEngine.Object.Destroy(zone.DistressEffect.gameObject);
        zone.DistressEffect = null;
      }

      if (destroySpawnedBreakers) {
        foreach (BlackoutBreakerZone zone in BlackoutBreakerZones) {
          if (zone == null || !zone.SpawnedByBlackout || zone.Breaker == null) continue;
          FixtureReservationRegistry.Release(BlackoutFallbackReservationKey(zone.Index));
          UnityEngine.Object.Destroy(zone.Breaker.gameObject);
        }
      }

      BlackoutBreakerZones.Clear();
      BlackoutPoweredFixtures.Clear();
      _blackoutZoneEnforceUntil = 0f;
      _blackoutNextAmbientPulseTime = 0f;
      _blackoutAmbientPulseEndTime = 0f;
      // -1 lies outside every zone index, so no ambient pulse zone is selected after a reset.
      _blackoutAmbientPulseZoneIndex = -1;
      ClearBlackoutRestoreFlicker();
    }

    /// <summary>
    /// Ignored unless Whistleblower is the active contract; the extracted flag makes later calls
    /// no-ops.
    /// </summary>
    internal static void NotifyWhistleblowerExtractedServer(WhistleblowerEnemyAI enemy) {
      if (GetCurrentContract() != MoonContractType.Whistleblower) return;
      if (_whistleblowerExtracted) return;

      _whistleblowerExtracted = true;
      LogWitnessExtractedServer(enemy);
      ContractsBootstrap.Log?.LogInfo("[MoonContracts] Whistleblower extracted by the recovery team; contract voided.");
    }

    internal static void NotifyBlacksiteObjectiveDepartedServer(BlacksiteObjectiveKind kind) {
      NetworkManager network = NetworkManager.Singleton;
      // Exits only on a listening non-server peer, so offline play and the host both proceed.
      if (network != null && network.IsListening && !network.IsServer) return;

      string token = BlacksiteDepartureToken(kind);
      if (token == null) return;

      NoteBlacksiteObjectiveDeparted(token);
      // The HashSet allows one publish per token, even if the local note is repeated.
      if (!_blacksiteDepartedPublished.Add(token)) return;

      ContractProgressionEvents.PublishBlacksiteObjectiveDeparted(token, BlacksiteDepartureContract(token));
    }

    /// <summary>
    /// Only the three listed objective kinds produce a token; any other kind returns null and is
    /// ignored by the caller.
    /// </summary>
    private static string BlacksiteDepartureToken(BlacksiteObjectiveKind kind) {
      switch (kind) {
        case BlacksiteObjectiveKind.ShadowDrive:
        case BlacksiteObjectiveKind.Payload:
        case BlacksiteObjectiveKind.Witness:
          return kind.ToString();
        default:
          return null;
      }
    }

    /// <summary>
    /// Any token other than Payload or Witness, including ShadowDrive, maps to ShadowRaid.
    /// </summary>
    private static string BlacksiteDepartureContract(string token) {
      if (token == "Payload") return "Payload";
      if (token == "Witness") return "Whistleblower";
      return "ShadowRaid";
    }

    /// <summary>
    /// Returns true only when this call newly marked the objective as departed. The hard-drive tip
    /// appears only when ShadowRaidContract reports a new departure.
    /// </summary>
    private static bool NoteBlacksiteObjectiveDeparted(string token) {
      switch (token) {
        case "Witness":
          if (_whistleblowerExtracted) return false;
          _whistleblowerExtracted = true;
          return true;
        case "Payload":
          return PayloadContract.NoteBlacksiteDeparted();
        case "ShadowDrive":
          if (!ShadowRaidContract.NoteDriveDeparted()) return false;
          HUDManager.Instance?.DisplayTip("Hard drive extracted", "Blacksite departed with the hard drive.", true, false, "LC_Tip1");
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// The flag keeps the handler from being subscribed more than once.
    /// </summary>
    private static void EnsureBlacksiteDepartureHandler() {
      if (_blacksiteDepartureHandlerRegistered) return;

      _blacksiteDepartureHandlerRegistered = true;
      ContractProgressionEvents.Published += OnContractProgressionEventPublished;
    }

    /// <summary>
    /// Replays a published departure only while the ship is landed and not in ship phase, and only
    /// for events belonging to the current round. The event's SourceLabel is used as the token.
    /// </summary>
    private static void OnContractProgressionEventPublished(ContractProgressionEvent progressionEvent) {
      if (progressionEvent == null || progressionEvent.Kind != ContractProgressionEventKind.BlacksiteObjectiveDeparted) return;

      StartOfRound startOfRound = StartOfRound.Instance;
      bool landed = startOfRound != null && startOfRound.shipHasLanded && !startOfRound.inShipPhase;
      if (!landed || !ContractProgressionEvents.IsBlacksiteDepartureForCurrentRound(progressionEvent.EventId)) return;

      NoteBlacksiteObjectiveDeparted(progressionEvent.SourceLabel);
    }

    private static void LogWitnessExtractedServer(WhistleblowerEnemyAI enemy) {
      // A null enemy is logged as witness id 0; member is always -1 here.
      ulong witnessId = enemy != null ? enemy.NetworkObjectId : 0UL;
      BlacksiteDiagnostics.Log("Custody", $"event=extracted, witness={witnessId}, member=-1");
    }

    /// <summary>
    /// True from lockdown until completion; completion ends the hold even though
    /// _containmentLockedDown stays set.
    /// </summary>
    internal static bool ContainmentLockdownHeld => _containmentLockedDown && !_containmentCompleted;

    internal static int GetContainmentWaveCountForCurrentMoon() {
      // The configured wave count is clamped to 1–8 regardless of risk-tier settings.
      return Mathf.Clamp(ContractsBootstrap.ContainmentBalance.ForRisk(GetCurrentRiskTier()).WaveCount.Value, 1, 8);
    }

    internal static int GetContainmentWaveDurationSecondsForCurrentMoon() {
      // Wave length is clamped to 15–300 seconds.
      return Mathf.Clamp(ContractsBootstrap.ContainmentBalance.ForRisk(GetCurrentRiskTier()).WaveDurationSeconds.Value, 15, 300);
    }

    /// <summary>
    /// The first BreakerBox found is cached; Unity's null check triggers a new search if the cached
    /// box is destroyed.
    /// </summary>
    private static BreakerBox ResolveContainmentBreakerBox() {
      if (_containmentBreakerBox == null) {
        _containmentBreakerBox = UnityEngine.Object.FindObjectOfType<BreakerBox>();
      }

      return _containmentBreakerBox;
    }

    /// <summary>
    /// Forces interior power on during Containment Breach, at most once per second. While the CCTV
    /// security light pulse is active, the lights are left unchanged.
    /// </summary>
    private static void EnsureContainmentInteriorPowerOn(string reason) {
      if (GetCurrentContract() != MoonContractType.ContainmentBreach) return;
      if (LethalCctvCompat.SecurityLightPulseActive) return;

      float now = Time.time;
      if (now < _containmentNextPowerRestoreTime) return;
      _containmentNextPowerRestoreTime = now + 1f;

      RoundManager round = RoundManager.Instance;
      if (round == null) return;

      EnsurePoweredLightListsRefreshed(round);
      int totalLights = round.allPoweredLights != null ? round.allPoweredLights.Count : 0;
      int enabledLights = 0;
      if (round.allPoweredLights != null) {
        for (int i = 0; i < round.allPoweredLights.Count; i++) {
          Light light = round.allPoweredLights[i];
          if (light != null && light.enabled) enabledLights++;
        }
      }

      BreakerBox breaker = ResolveContainmentBreakerBox();
      bool breakerOff = breaker != null && (!breaker.isPowerOn || breaker.leversSwitchedOff > 0);
      // Lights count as off when at least one listed light is disabled; an empty list never counts
      // as off.
      bool lightsOff = totalLights > 0 && enabledLights < totalLights;
      bool animatorOff = false;
      // Animators are scanned only when the breaker and lights look fine, because either of those
      // already triggers a restore.
      if (!breakerOff && !lightsOff && round.allPoweredLightsAnimators != null) {
        for (int i = 0; i < round.allPoweredLightsAnimators.Count; i++) {
          Animator animator = round.allPoweredLightsAnimators[i];
          if (animator != null && !animator.GetBool(BlackoutFixturePoweredParameter)) {
            animatorOff = true;
            break;
          }
        }
      }

      if (!breakerOff && !lightsOff && !animatorOff) return;

      // Lever count is zeroed and power set so the breaker itself stops reporting off on the next
      // check.
      if (breaker != null) {
        breaker.leversSwitchedOff = 0;
        breaker.isPowerOn = true;
        if (breaker.breakerBoxHum != null && !breaker.breakerBoxHum.isPlaying) {
          breaker.breakerBoxHum.Play();
        }
      }

      // Only the server calls SwitchPower; other peers turn their lights on locally.
      if (round.IsServer) {
        round.SwitchPower(true);
      } else {
        round.TurnOnAllLights(true);
      }

      SetPoweredLightAnimators(true);
      SetPoweredLights(true);

      string message = $"[MoonContracts] Containment power restored ({reason}): lights={enabledLights}/{totalLights}, breakerOff={breakerOff}, animatorOff={animatorOff}.";
      // The first restore logs at Info and later restores log at Debug, which keeps repeated
      // enforcement out of normal logs.
      if (_containmentPowerRestored) {
        ContractsBootstrap.Log?.LogDebug(message);
      } else {
        ContractsBootstrap.Log?.LogInfo(message);
      }

      _containmentPowerRestored = true;
    }

    /// <summary>
    /// Builds one objective per wave from accumulated inside time. Example: 3 waves of 60s need
    /// 180s; wave 2 ends at 120s, so at 75s inside it shows 45s remaining and is not done.
    /// </summary>
    private static List<MoonContractObjective> GetContainmentBreachObjectives() {
      int requiredSeconds = GetContainmentRequiredSeconds();
      int waveDuration = GetContainmentWaveDurationSecondsForCurrentMoon();
      int totalWaves = GetContainmentTotalWaves();
      var objectives = new List<MoonContractObjective>();

      for (int wave = 1; wave <= totalWaves; wave++) {
        int waveEndSeconds = Mathf.Min(requiredSeconds, wave * waveDuration);
        bool done = _containmentCompleted || _containmentInsideSeconds >= waveEndSeconds;
        int remaining = Mathf.Max(0, Mathf.CeilToInt(waveEndSeconds - _containmentInsideSeconds));
        string label = $"Survive wave {wave}";
        if (!done) {
          label = label + " · " + FormatCountdown(remaining);
        }

        objectives.Add(new MoonContractObjective(label, done ? 1 : 0, 1, false, MoonContractObjectiveKind.Action, $"containment.wave.{wave}", false, false));
      }

      return objectives;
    }

    /// <summary>
    /// Throttled to one pass per BlackoutBreakerDistressFallbackUp interval. Delta is measured
    /// since the previous pass, and the first pass counts as zero.
    /// </summary>
    private static void UpdateContainmentBreach() {
      if (_containmentCompleted) return;

      float now = Time.time;
      if (now < _containmentNextUpdateTime) return;
      _containmentNextUpdateTime = now + BlackoutBreakerDistressFallbackUp;

      ContainmentWaveHunter.Tick();

      if (_containmentLastUpdateTime <= 0f) {
        _containmentLastUpdateTime = now;
      }

      float delta = Mathf.Max(0f, now - _containmentLastUpdateTime);
      _containmentLastUpdateTime = now;

      LockdownGates.EnsurePrepared();
      EnsureContainmentInteriorPowerOn("containment update");

      bool anyInside = AnyPlayerInsideFactory();
      // Nothing starts until a player first enters the facility; after that the sequence keeps
      // running even if everyone leaves.
      if (!_containmentStarted && !anyInside) return;

      if (!_containmentStarted) {
        _containmentStarted = true;
        _containmentEntryTime = now;
        _containmentNextWaveTime = 0f;
        // The wave RNG is seeded from the map seed XORed with a fixed constant, so it varies with
        // the map seed.
        _containmentRandom = new System.Random((StartOfRound.Instance?.randomMapSeed ?? 0) ^ 918273);

        RoundManager round = RoundManager.Instance;
        if (round != null) {
          // Inside enemy power is raised by EnemiesPerWave times the wave count and never lowered.
          // Example: level max 10, 2 per wave, 3 waves gives at least 16.
          int extraPower = ContractsBootstrap.ContainmentBalance.ForRisk(GetCurrentRiskTier()).EnemiesPerWave.Value * GetContainmentTotalWaves();
          round.currentMaxInsidePower = Mathf.Max(round.currentMaxInsidePower, round.currentLevel.maxEnemyPowerCount + extraPower);
          round.cannotSpawnMoreInsideEnemies = false;
          CacheContainmentSpawnData(round);
        }

        ContainmentBreachDirector.PlayVoice(ContainmentVoiceLine.Entry);
        float lockdownLineTime = ContainmentBreachDirector.PlayVoice(ContainmentVoiceLine.Lockdown);
        _containmentLockdownWarningTime = lockdownLineTime;
        // Lockdown starts 10 seconds after the time returned for the lockdown voice line.
        _containmentLockdownStartTime = lockdownLineTime + 10f;
        LockdownGates.Prepare();
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Containment Breach entry sequence started; countdown scheduled for {Mathf.Max(0f, lockdownLineTime - now):0.00}s from now and lockdown for {Mathf.Max(0f, _containmentLockdownStartTime - now):0.00}s from now.");
      }

      if (!_containmentLockdownLinePlayed && now >= _containmentLockdownWarningTime) {
        _containmentLockdownLinePlayed = true;
        ContractsBootstrap.Log?.LogInfo("[MoonContracts] Containment Breach lockdown countdown started.");
      }

      if (!_containmentLockedDown && now >= _containmentLockdownStartTime) {
        _containmentLockedDown = true;
        // Setting the next wave time to now makes the first wave spawn in this same pass.
        _containmentNextWaveTime = Time.time;
        LockdownGates.Begin();
        ContractsBootstrap.Log?.LogInfo("[MoonContracts] Containment Breach lockdown engaged.");
      }

      if (!_containmentLockedDown) return;

      // Progress only accrues while at least one player is inside the facility.
      if (anyInside) {
        _containmentInsideSeconds += delta;
      }

      if (_containmentInsideSeconds >= GetContainmentRequiredSeconds()) {
        CompleteContainmentBreach();
        return;
      }

      // Each wave's start first credits the waves before it, then advances the counter and
      // schedules the next one.
      if (_containmentWave < GetContainmentTotalWaves() && Time.time >= _containmentNextWaveTime) {
        CreditContainmentWavesUpTo(_containmentWave);
        _containmentWave++;
        SpawnContainmentWave(_containmentWave);
        _containmentNextWaveTime = Time.time + GetContainmentWaveDurationSecondsForCurrentMoon();
      }

      // Pending enemies are spawned one per update pass, which spreads a wave over several passes.
      SpawnPendingContainmentWaveEnemy();
    }

    /// <summary>
    /// Publishes a survival event for each wave after the last credited one, up to lastClosedWave
    /// capped at the total. Example: credited 1, lastClosedWave 3 publishes waves 2 and 3.
    /// </summary>
    private static void CreditContainmentWavesUpTo(int lastClosedWave) {
      int totalWaves = GetContainmentTotalWaves();
      for (int wave = _containmentCreditedWave + 1; wave <= Mathf.Min(lastClosedWave, totalWaves); wave++) {
        ContractProgressionEvents.PublishContainmentBreachWaveSurvived(wave, totalWaves);
      }

      if (lastClosedWave > _containmentCreditedWave) {
        _containmentCreditedWave = Mathf.Min(lastClosedWave, totalWaves);
      }
    }

    /// <summary>
    /// Completion credits the current wave too, and drops any pending spawns. The end-sequence flag
    /// keeps the voice line, enemy ignition and gate release to a single run.
    /// </summary>
    private static void CompleteContainmentBreach() {
      _containmentCompleted = true;
      _containmentPendingWaveSpawns = 0;
      CreditContainmentWavesUpTo(_containmentWave);
      if (_containmentEndSequencePlayed) return;

      _containmentEndSequencePlayed = true;
      ContainmentWaveHunter.ClearTrackedEnemies();
      ContainmentBreachDirector.PlayVoice(ContainmentVoiceLine.End);
      ContainmentBreachDirector.IgniteInteriorEnemies();
      LockdownGates.End();
      ContractsBootstrap.Log?.LogInfo("[MoonContracts] Containment Breach complete; lockdown released.");
    }

    private static int GetContainmentTotalWaves() {
      return GetContainmentWaveCountForCurrentMoon();
    }

    /// <summary>
    /// Floored at 1 second so completion can never be reached at zero time.
    /// </summary>
    private static int GetContainmentRequiredSeconds() {
      return Mathf.Max(1, GetContainmentTotalWaves() * GetContainmentWaveDurationSecondsForCurrentMoon());
    }

    private static void SpawnContainmentWave(int waveNumber) {
      LethalCctvCompat.BeginContainmentWavePulse(ContainmentWaveAlarmPulseSeconds);
      // Waves past 3 reuse the Wave3 line; the gate slam plays only on wave 1.
      switch (Mathf.Clamp(waveNumber, 1, 3)) {
        case 1:
          ContainmentBreachDirector.PlayVoice(ContainmentVoiceLine.Wave1);
          LockdownGates.PlaySlam();
          break;
        case 2:
          ContainmentBreachDirector.PlayVoice(ContainmentVoiceLine.Wave2);
          break;
        default:
          ContainmentBreachDirector.PlayVoice(ContainmentVoiceLine.Wave3);
          break;
      }

      RoundManager round = RoundManager.Instance;
      // Alarm pulse and voice run on every peer, but enemy spawning is set up only on the server
      // and only when the level has enemy entries.
      if (round == null || !round.IsServer || round.currentLevel?.Enemies == null || round.currentLevel.Enemies.Count == 0) return;

      CacheContainmentSpawnData(round);
      if (_containmentEnemyPool == null || _containmentEnemyPool.Count == 0) {
        ContractsBootstrap.Log?.LogWarning($"[MoonContracts] Containment Breach wave {waveNumber} skipped because the moon has no valid native indoor enemy entries.");
        return;
      }

      if (_containmentVents == null || _containmentVents.Count == 0) return;

      // At least one enemy is queued per wave, even when the configured count is zero or negative.
      _containmentPendingWaveSpawns = Mathf.Max(1, ContractsBootstrap.ContainmentBalance.ForRisk(GetCurrentRiskTier()).EnemiesPerWave.Value);
      _containmentPendingWaveNumber = waveNumber;
      _containmentPendingWaveSpawned = 0;
    }

    /// <summary>
    /// The pending counter is decremented even when no vent or enemy can be picked, so failed
    /// attempts still use up a slot. Non-server peers drop the whole queue.
    /// </summary>
    private static void SpawnPendingContainmentWaveEnemy() {
      if (_containmentPendingWaveSpawns <= 0) return;

      RoundManager round = RoundManager.Instance;
      if (round == null || !round.IsServer) {
        _containmentPendingWaveSpawns = 0;
        return;
      }

      _containmentPendingWaveSpawns--;
      EnemyVent vent = PickContainmentVent(round);
      int enemyIndex = PickContainmentEnemyIndex();
      if (vent != null && vent.floorNode != null && enemyIndex >= 0) {
        ContainmentWaveSpawnBuffer.Clear();
        // New enemies are found by comparing the SpawnedEnemies count before and after the spawn
        // call.
        int spawnedBefore = round.SpawnedEnemies.Count;
        round.SpawnEnemyGameObject(vent.floorNode.position, vent.floorNode.eulerAngles.y, enemyIndex, null);
        CaptureContainmentEnemies(round, spawnedBefore, ContainmentWaveSpawnBuffer);
        ContainmentWaveHunter.RegisterSpawnedEnemies(ContainmentWaveSpawnBuffer);
        _containmentPendingWaveSpawned += ContainmentWaveSpawnBuffer.Count;
      }

      if (_containmentPendingWaveSpawns <= 0) {
        ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Containment Breach wave {_containmentPendingWaveNumber} spawned {_containmentPendingWaveSpawned} enemy/enemies from the native weighted indoor pool.");
      }
    }

    /// <summary>
    /// Both lists are built only when null, so later calls reuse the lists made by the first call.
    /// </summary>
    private static void CacheContainmentSpawnData(RoundManager round) {
      if (round == null) return;

      if (_containmentEnemyPool == null) {
        _containmentEnemyPool = ResolveContainmentEnemyPool(round);
      }

      if (_containmentVents == null) {
        _containmentVents = round.allEnemyVents == null
          ? new List<EnemyVent>()
          : round.allEnemyVents.Where(vent => vent != null && vent.floorNode != null).ToList();
      }
    }

    /// <summary>
    /// Keeps each eligible entry's index in the level's Enemies list along with its rarity as a
    /// weight. Entries with zero rarity, disabled spawning or no prefab are skipped.
    /// </summary>
    private static List<ContainmentEnemyCandidate> ResolveContainmentEnemyPool(RoundManager round) {
      var pool = new List<ContainmentEnemyCandidate>();
      for (int i = 0; i < round.currentLevel.Enemies.Count; i++) {
        SpawnableEnemyWithRarity entry = round.currentLevel.Enemies[i];
        EnemyType enemyType = entry?.enemyType;
        if (entry == null || entry.rarity <= 0 || enemyType == null || enemyType.spawningDisabled || enemyType.enemyPrefab == null) continue;
        pool.Add(new ContainmentEnemyCandidate(i, entry.rarity));
      }

      return pool;
    }
  }
}
