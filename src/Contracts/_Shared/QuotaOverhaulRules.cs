/*
 * Keeps a player-scaled quota for each run on the host and stores it under its own keys in the
 * current save file. A new run, or a save that has no stored base, sets a base quota from the
 * starting quota and the highest player count seen. Completing a quota raises that base by a
 * percentage, and the result goes out to clients, who only apply what the host sends. The
 * Ownership check decides whether any of this math runs, and the host-only guard decides whether
 * anything is written. The same class also works out the death-penalty fraction and reads the
 * hazard-pay percent for the current weather.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using ZENRIRIXCore.Interop;
using ZENRIRIXCore.Modules.Quota;
using ZENRIRIXCore.Network;

namespace TelviVia.Contracts._Shared
{
    internal static class QuotaOverhaulRules
    {
        internal const string DefaultHazardPayPercentByWeather = "Eclipse=10";

        /// <summary>
        /// Save keys live next to the game's own keys in the same save file, so SaveAllQuotaState
        /// can also write the game's "ProfitQuota" key right after them.
        /// </summary>
        private const string BaseQuotaKey = "ZENRIRIX_QuotaOverhaulBaseQuota";
        private const string FirstQuotaPlayerCountKey = "ZENRIRIX_QuotaOverhaulFirstQuotaPlayerCount";
        private const string MoonPlayerCountKey = "ZENRIRIX_QuotaOverhaulMoonPlayerCount";

        /// <summary>
        /// _hasBaseQuota, not _baseQuota being zero, marks whether a base is known. ResetLocalState
        /// and a save without BaseQuotaKey both leave it false.
        /// </summary>
        private static int _baseQuota;
        private static bool _hasBaseQuota;
        private static int _recordPlayersThisQuota;
        private static int _recordPlayersThisMoon;
        /// <summary>
        /// Zero means no rollover is pending. PrepareNextBaseQuotaAfterCompletion sets it, and
        /// ApplyPreparedRolloverQuota uses it up.
        /// </summary>
        private static int _pendingRolloverQuota;
        /// <summary>
        /// Set on the first modifier exception and never cleared in this class, so only one warning
        /// is logged per process.
        /// </summary>
        private static bool _deathPenaltyModifierWarned;

        // Optional hook that scales the death-penalty fraction; its result is clamped to [0, fraction].
        public static Func<float, float> DeathPenaltyFractionModifier;

        internal static QuotaOwnership Ownership
        {
            get
            {
                // A missing config entry counts as enabled. The plugin check is only made when the
                // overhaul is enabled.
                bool enabled = ContractsBootstrap.QuotaOverhaulEnabled?.Value ?? true;
                QuotaOwnership ownership = QuotaMathOwnership.Decide(
                    enabled,
                    enabled && PluginPresence.IsLoaded(QuotaMathOwnership.QuotaOverhaulGuid, ContractsBootstrap.Log));

                // The notice falls back to a fixed name and "unknown" when the loaded plugin's
                // name or version can't be read.
                if (QuotaMathOwnership.ShouldLogYield(ownership))
                {
                    const string fallbackName = "QuotaOverhaul";
                    const string unknownVersion = "unknown";
                    PluginPresence.TryGetVersion(
                        QuotaMathOwnership.QuotaOverhaulGuid,
                        out string reportedName,
                        out Version reportedVersion);

                    ContractsBootstrap.Log?.LogInfo(QuotaMathOwnership.YieldNotice(
                        reportedName ?? fallbackName,
                        reportedVersion?.ToString() ?? unknownVersion));
                }

                return ownership;
            }
        }

        internal static bool IsServerRuntime()
        {
            // With no NetworkManager, or one that isn't listening, the peer is treated as the
            // host. Offline or menu-time calls can then still compute and save.
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening)
            {
                return true;
            }

            return manager.IsServer;
        }

        // A quota of $0 makes the terminal read "quota already fulfilled" and refuse
        // payouts, so every quota assignment is floored at $1.
        internal static int ClampQuotaTarget(int quota, string context)
        {
            // Only values below 1 are logged. A value above 1,000,000,000 is capped quietly, so
            // 2,000,000,000 becomes 1,000,000,000 with no warning, while -5 becomes 1 with a
            // warning.
            int safe = Mathf.Clamp(quota, 1, 1000000000);
            if (quota < 1)
            {
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.Quota] Refused quota target ${quota} ({context}); floored " +
                    $"to ${safe} - a $0 quota reads as already fulfilled (#517).");
            }

            return safe;
        }

        // Applies a host-sent quota on this peer. Routes the write through ClampQuotaTarget so a
        // $0 quota can never be applied, and logs one diagnostic line.
        internal static void ApplyReplicatedQuota(int quota, string reason)
        {
            TimeOfDay time = TimeOfDay.Instance;
            // A negative quota is dropped without a log. Zero still goes through and is floored to
            // $1.
            if (time == null || quota < 0)
            {
                return;
            }

            string ctx = string.IsNullOrWhiteSpace(reason) ? "host sync" : reason;
            time.profitQuota = ClampQuotaTarget(quota, ctx);
            // The game's deadline and quota state are refreshed after profitQuota is set, the same
            // way ApplyQuotaToTime does on the host.
            time.UpdateProfitQuotaCurrentTime();

            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts] Applied host quota ${time.profitQuota} ({ctx}).");
        }

        /// <summary>
        /// With the defaults (base 200, cap 8, threshold 1, 0.25 per player), 4 players gives 4-1=3
        /// chargeable and 200*1.75=350. 10 players is capped to 8, giving 200*2.75=550. 1 player
        /// gives 200.
        /// </summary>
        internal static int CalculateFirstQuotaPlayerScaledBase(int playerCount)
        {
            int baseQuota = Mathf.Max(1, ContractsBootstrap.QuotaStartingQuota?.Value ?? 200);
            if (!(ContractsBootstrap.QuotaPlayerMultiplierEnabled?.Value ?? true))
            {
                return baseQuota;
            }

            int maxMultiplier = Mathf.Max(1, ContractsBootstrap.QuotaPlayerMultiplierCap?.Value ?? 8);
            int threshold = Mathf.Max(0, ContractsBootstrap.QuotaPlayerMultiplierThreshold?.Value ?? 1);
            // The count is capped before the threshold is subtracted. A threshold at or above the
            // cap leaves no chargeable players.
            int chargeablePlayers = Mathf.Clamp(Mathf.Max(1, playerCount), 1, maxMultiplier) - threshold;
            if (chargeablePlayers < 0)
            {
                chargeablePlayers = 0;
            }

            float perPlayer = Mathf.Max(0f, ContractsBootstrap.QuotaPlayerMultiplierPerPlayer?.Value ?? 0.25f);
            float scaled = baseQuota * (1f + (perPlayer * chargeablePlayers));
            // The result is floored, so a fractional value such as 412.5 becomes 412.
            return Mathf.Max(1, Mathf.FloorToInt(scaled));
        }

        internal static void EnsureSaveStateLoaded(StartOfRound start)
        {
            if (start == null || start.isChallengeFile)
            {
                return;
            }

            TimeOfDay time = TimeOfDay.Instance;
            if (time == null)
            {
                return;
            }

            // Clients drop any cached base so that stale host-side values can't be used. The quota
            // value comes only from ApplyReplicatedQuota.
            if (!IsServerRuntime())
            {
                ResetLocalState();
                ContractsBootstrap.Log?.LogDebug(
                    "[MoonContracts] Quota overhaul save state skipped on client; host quota is authoritative.");
                return;
            }

            QuotaOwnership ownership = Ownership;
            if (!ownership.MathOn)
            {
                // Only a yield to the QuotaOverhaul plugin deletes the stored base. A plain
                // disabled setting leaves the save keys in place.
                if (ownership.Yielded)
                {
                    ForgetSavedBaseQuota();
                }

                return;
            }

            LoadSavedState(time);

            // With no quota completed and no stored base, an untouched save (nothing fulfilled, no
            // days spent) starts a fresh scaled run. A save already in progress keeps its current
            // quota as the base.
            if (time.timesFulfilledQuota <= 0 && !_hasBaseQuota)
            {
                if (time.quotaFulfilled <= 0 && start.gameStats.daysSpent <= 0)
                {
                    InitializeNewRun(start, "save load");
                    return;
                }

                _baseQuota = Mathf.Max(1, time.profitQuota);
                _hasBaseQuota = true;
                // The current lobby size becomes the recorded count here. Otherwise a later,
                // larger count would trigger a recompute from the starting quota and replace the
                // inherited base.
                _recordPlayersThisQuota = Mathf.Max(1, GetCurrentTotalPlayers(start));
                _recordPlayersThisMoon = _recordPlayersThisQuota;
                SaveAllQuotaState(time);
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts] Inferred quota overhaul base quota ${_baseQuota} from existing first-quota save.");
            }
            else if (!_hasBaseQuota)
            {
                _baseQuota = Mathf.Max(1, time.profitQuota);
                _hasBaseQuota = true;
                SaveBaseQuota(_baseQuota);
            }
        }

        private static void ResetLocalState()
        {
            _baseQuota = 0;
            _hasBaseQuota = false;
            _recordPlayersThisQuota = 0;
            _recordPlayersThisMoon = 0;
            _pendingRolloverQuota = 0;
        }

        // When QuotaOverhaul owns the quota, the saved base quota is dropped so a later round
        // without it starts from the quota the save holds.
        private static void ForgetSavedBaseQuota()
        {
            // The in-memory state is cleared even when there is no save name or key, so nothing
            // from a previous file carries over.
            ResetLocalState();

            string saveName = GetSaveName();
            if (string.IsNullOrWhiteSpace(saveName) || !ES3.KeyExists(BaseQuotaKey, saveName))
            {
                return;
            }

            ES3.DeleteKey(BaseQuotaKey, saveName);
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Quota] Dropped Contracted's saved base quota from {saveName}: " +
                "QuotaOverhaul owns the quota, so a later round without it starts from the quota the save holds.");
        }

        internal static void InitializeNewRun(StartOfRound start, string reason)
        {
            if (start == null || start.isChallengeFile)
            {
                return;
            }

            if (!IsServerRuntime())
            {
                ResetLocalState();
                return;
            }

            if (!Ownership.MathOn)
            {
                return;
            }

            TimeOfDay time = TimeOfDay.Instance;
            if (time == null)
            {
                return;
            }

            // Players are counted as connected clients plus the host. The moon high-water mark is
            // reset to this same count.
            int players = GetCurrentTotalPlayers(start);
            _recordPlayersThisQuota = Mathf.Max(1, players);
            _recordPlayersThisMoon = _recordPlayersThisQuota;
            _baseQuota = CalculateFirstQuotaPlayerScaledBase(_recordPlayersThisQuota);
            _hasBaseQuota = true;
            // Any rollover prepared earlier is cancelled, so a new run can't inherit the next base
            // of an old run.
            _pendingRolloverQuota = 0;

            ApplyQuotaToTime(time, _baseQuota);
            SaveAllQuotaState(time);

            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts] Initialized quota overhaul base quota ${_baseQuota} for {_recordPlayersThisQuota} player(s) ({reason}).");
        }

        internal static void RecordCurrentPlayerCountForFirstQuota()
        {
            RecordCurrentPlayerCountForFirstQuota(GetCurrentTotalPlayers(StartOfRound.Instance), "current player count");
        }

        internal static void RecordCurrentPlayerCountForFirstQuota(int playerCount, string reason)
        {
            if (!IsServerRuntime() || !Ownership.MathOn)
            {
                return;
            }

            StartOfRound start = StartOfRound.Instance;
            TimeOfDay time = TimeOfDay.Instance;
            // The first-quota rescale only happens before the first quota is completed. After
            // that, the base changes only through rollover.
            if (start == null || time == null || start.isChallengeFile || time.timesFulfilledQuota > 0)
            {
                return;
            }

            int players = Mathf.Max(1, playerCount);
            // The count only ever goes up. With 2 recorded and a third player joining, the base is
            // recomputed for 3 (350 at the defaults becomes 300 for 2→3 chargeable... at the
            // defaults 3 players gives 200*1.5=300). A player leaving never lowers the quota.
            if (players <= _recordPlayersThisQuota && _hasBaseQuota)
            {
                return;
            }

            _recordPlayersThisQuota = players;
            _baseQuota = CalculateFirstQuotaPlayerScaledBase(_recordPlayersThisQuota);
            _hasBaseQuota = true;

            ApplyQuotaToTime(time, _baseQuota);
            SaveAllQuotaState(time);

            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts] Updated first quota to ${_baseQuota} for {_recordPlayersThisQuota} player(s) ({reason}).");
        }

        internal static void RecordCurrentPlayerCountForMoon()
        {
            RecordCurrentPlayerCountForMoon(GetCurrentTotalPlayers(StartOfRound.Instance));
        }

        internal static void RecordCurrentPlayerCountForMoon(int playerCount)
        {
            if (!IsServerRuntime() || !Ownership.MathOn)
            {
                return;
            }

            int players = Mathf.Max(1, playerCount);
            // A high-water mark: it is written to the save only when the count goes up.
            if (players <= _recordPlayersThisMoon)
            {
                return;
            }

            _recordPlayersThisMoon = players;
            SaveInt(MoonPlayerCountKey, _recordPlayersThisMoon);
        }

        /// <summary>
        /// This is the first of three rollover steps. It has to run before
        /// OverrideSyncedRolloverQuota and ApplyPreparedRolloverQuota, because both of those read
        /// _pendingRolloverQuota.
        /// </summary>
        internal static void PrepareNextBaseQuotaAfterCompletion(TimeOfDay time)
        {
            if (time == null || !IsServerRuntime() || !Ownership.MathOn)
            {
                _pendingRolloverQuota = 0;
                return;
            }

            int current = CurrentBaseQuota(time);
            // The increase compounds on the stored base, not on the live quota. With a base of 350
            // at 25%, the next base is ceil(437.5)=438.
            _pendingRolloverQuota = NextBaseQuota(current);
        }

        internal static void OverrideSyncedRolloverQuota(ref int newProfitQuota)
        {
            // It does nothing once ApplyPreparedRolloverQuota has run, because that method clears
            // the pending value.
            if (_pendingRolloverQuota <= 0 || !Ownership.MathOn)
            {
                return;
            }

            newProfitQuota = _pendingRolloverQuota;
        }

        internal static void ApplyPreparedRolloverQuota(TimeOfDay time, int timesFulfilledBefore)
        {
            // The pending value is cleared before any check, so a prepared quota can be applied at
            // most once, even when the checks below reject it.
            int prepared = _pendingRolloverQuota;
            _pendingRolloverQuota = 0;

            if (time == null || prepared <= 0 || !IsServerRuntime() || !Ownership.MathOn)
            {
                return;
            }

            // The new base is kept only when QuotaRolloverCheck confirms that the fulfilled-quota
            // count moved past timesFulfilledBefore.
            if (!QuotaRolloverCheck.QuotaAdvanced(timesFulfilledBefore, time.timesFulfilledQuota))
            {
                return;
            }

            _baseQuota = prepared;
            _hasBaseQuota = true;
            // Each quota period starts its player records at the current lobby size.
            _recordPlayersThisQuota = Mathf.Max(1, GetCurrentTotalPlayers(StartOfRound.Instance));
            _recordPlayersThisMoon = _recordPlayersThisQuota;

            ApplyQuotaToTime(time, prepared);
            SaveAllQuotaState(time);
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts] Quota overhaul rolled base quota to ${prepared}.");
        }

        internal static float CalculateDeathPenaltyFraction(int playersDead, int bodiesInsured, int recordedPlayers)
        {
            if (!(ContractsBootstrap.QuotaDeathPenaltyEnabled?.Value ?? true))
            {
                return 0f;
            }

            int dead = Mathf.Max(0, playersDead);
            if (dead <= 0)
            {
                return 0f;
            }

            // Insured bodies can't be more than the dead, so the recovery bonus can never make the
            // fraction negative.
            int insured = Mathf.Clamp(bodiesInsured, 0, dead);
            int players = Mathf.Max(1, recordedPlayers);
            bool dynamic = ContractsBootstrap.QuotaDeathPenaltyDynamic?.Value ?? true;
            float dynamicCap = Mathf.Clamp01(ContractsBootstrap.QuotaDeathPenaltyDynamicCap?.Value ?? 0.50f);
            float recoveryBonus = Mathf.Clamp01(ContractsBootstrap.QuotaDeathPenaltyRecoveryBonus?.Value ?? 0.50f);
            // In dynamic mode the cap is shared across the lobby. At a 0.50 cap with 4 players,
            // each death costs 0.125. 2 dead with 1 insured and a 0.50 bonus gives
            // 0.25-0.0625=0.1875.
            float harshnessPerDeath = dynamic
                ? dynamicCap / players
                : Mathf.Clamp01(ContractsBootstrap.QuotaDeathPenaltyPercentPerPlayer?.Value ?? 0.12f);

            float fraction = harshnessPerDeath * dead;
            fraction -= harshnessPerDeath * recoveryBonus * insured;

            // A fraction below the threshold is dropped to zero, not reduced by it. A value at or
            // above the threshold is returned whole, capped at 1.
            float threshold = Mathf.Clamp01(ContractsBootstrap.QuotaDeathPenaltyThreshold.Value);
            if (fraction < threshold)
            {
                return 0f;
            }

            return Mathf.Clamp01(fraction);
        }

        internal static float ApplyDeathPenaltyFractionModifier(float fraction)
        {
            Func<float, float> modifier = DeathPenaltyFractionModifier;
            // A zero or negative fraction never reaches the modifier, so the modifier can't create
            // a penalty where there is none.
            if (modifier == null || fraction <= 0f)
            {
                return fraction;
            }

            try
            {
                return Mathf.Clamp(modifier(fraction), 0f, fraction);
            }
            catch (Exception ex)
            {
                if (!_deathPenaltyModifierWarned)
                {
                    _deathPenaltyModifierWarned = true;
                    ContractsBootstrap.Log?.LogWarning(
                        $"[MoonContracts] DeathPenaltyFractionModifier threw; using unmodified fraction. {ex.Message}");
                }

                return fraction;
            }
        }

        internal static bool TryGetHazardPayPercent(SelectableLevel level, out int percent, out string weatherName)
        {
            percent = 0;
            weatherName = string.Empty;
            // Clear weather never gets hazard pay. Any other weather name is looked up in the
            // configured "Name=percent" list, falling back to the default list.
            if (level == null || level.currentWeather == LevelWeatherType.None)
            {
                return false;
            }

            return HazardPayRule.TryGetPercent(
                ContractsBootstrap.QuotaHazardPayPercentByWeather?.Value ?? DefaultHazardPayPercentByWeather,
                level.currentWeather.ToString(),
                out percent,
                out weatherName);
        }

        /// <summary>
        /// Resolution order: the in-memory base, then the stored key, then the live quota. Every
        /// path is at least 1.
        /// </summary>
        private static int CurrentBaseQuota(TimeOfDay time)
        {
            if (_hasBaseQuota)
            {
                return _baseQuota;
            }

            string saveName = GetSaveName();
            if (!string.IsNullOrWhiteSpace(saveName) && ES3.KeyExists(BaseQuotaKey, saveName))
            {
                return Mathf.Max(1, ES3.Load<int>(BaseQuotaKey, saveName, time.profitQuota));
            }

            return Mathf.Max(1, time.profitQuota);
        }

        private static int NextBaseQuota(int baseQuota)
        {
            int increasePercent = Mathf.Max(0, ContractsBootstrap.QuotaBaseIncreasePercent?.Value ?? 25);
            float multiplier = 1f + (increasePercent / 100f);
            return Mathf.Max(1, Mathf.CeilToInt(baseQuota * multiplier));
        }

        private static void LoadSavedState(TimeOfDay time)
        {
            string saveName = GetSaveName();
            // Without a save name, the fields are left as they were, not reset.
            if (string.IsNullOrWhiteSpace(saveName))
            {
                return;
            }

            if (ES3.KeyExists(BaseQuotaKey, saveName))
            {
                // The fallback 200 is used only when there is no TimeOfDay, and it matches the
                // default starting quota above.
                _baseQuota = Mathf.Max(1, ES3.Load<int>(BaseQuotaKey, saveName, time != null ? time.profitQuota : 200));
                _hasBaseQuota = true;
            }
            else
            {
                _baseQuota = 0;
                _hasBaseQuota = false;
            }

            _recordPlayersThisQuota = Mathf.Max(0, ES3.Load<int>(FirstQuotaPlayerCountKey, saveName, 0));
            // The moon count is kept at or above the first-quota count, because the moon mark
            // can't be lower than the period's count.
            _recordPlayersThisMoon = Mathf.Max(_recordPlayersThisQuota, ES3.Load<int>(MoonPlayerCountKey, saveName, 0));
        }

        private static void ApplyQuotaToTime(TimeOfDay time, int quota)
        {
            if (time == null || !IsServerRuntime())
            {
                return;
            }

            time.profitQuota = ClampQuotaTarget(quota, "quota overhaul rules");
            time.UpdateProfitQuotaCurrentTime();
            // Clients receive the clamped value that was applied here, not the raw quota passed
            // in.
            QuotaSyncNetwork.BroadcastQuotaValue(time.profitQuota, "quota overhaul rules");
        }

        private static void SaveAllQuotaState(TimeOfDay time)
        {
            SaveBaseQuota(_baseQuota);
            SaveInt(FirstQuotaPlayerCountKey, _recordPlayersThisQuota);
            SaveInt(MoonPlayerCountKey, _recordPlayersThisMoon);
            if (time != null)
            {
                // The game's own quota key is rewritten as well, so the stored quota and the
                // stored base stay consistent.
                SaveInt("ProfitQuota", time.profitQuota);
            }
        }

        private static void SaveBaseQuota(int quota)
        {
            SaveInt(BaseQuotaKey, quota);
        }

        private static void SaveInt(string key, int value)
        {
            // Clients and sessions without a save name never write to a save file. Every save path
            // in this class goes through here.
            if (!IsServerRuntime())
            {
                return;
            }

            string saveName = GetSaveName();
            if (string.IsNullOrWhiteSpace(saveName))
            {
                return;
            }

            ES3.Save(key, value, saveName);
        }

        private static string GetSaveName()
        {
            return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : string.Empty;
        }

        private static int GetCurrentTotalPlayers(StartOfRound start)
        {
            // connectedPlayersAmount does not include the host, hence the +1. A missing
            // StartOfRound counts as one player.
            return start != null ? Mathf.Max(1, start.connectedPlayersAmount + 1) : 1;
        }
    }
}
