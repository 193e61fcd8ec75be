using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Interop;
using ZENRIRIXCore.Modules.Quota;
using TelviVia.Bootstrap;

namespace TelviVia.Contracts._Shared
{
    // Moon Contracts' seam onto ZENRIRIXCore's contract-effect tier.
    // This class owns only the engine half: the world-side work that grants
    // and penalties are allowed to touch -- the saved-credits penalty, the
    // quota target the server syncs, and the route-time checks that let a
    // granted dropship item reach the next landing.
    // Ledger mechanics, bounds, persistence format and retry policy live in
    // Core.Modules.Quota; nothing here re-implements a bound or a
    // persistence rule. Xp stays behind `ContractRewardXpBridge`, which only
    // resolves a type a package has published itself.
    internal static class ContractEffectRuntime
    {
        // The ledger rides the save as ONE versioned string, saved through
        // the game's own ES3 wrapper: host only, never on a challenge file.
        internal const string LedgerSaveKey = "ZENRIRIX_ContractEffectLedger.v1";
        /// <summary>
        /// Every run-log line from this class starts with this tag, so one filter finds all
        /// contract-effect output.
        /// </summary>
        private const string LogPrefix = "[MoonContracts.Effects]";
        /// <summary>
        /// Retry pacing in orbit: at most one attempt every ten seconds, counted on real time so a
        /// paused or slowed game clock does not stall it.
        /// </summary>
        private const float OrbitRetryIntervalSeconds = 10f;
        /// <summary>
        /// Retry pacing on a landed moon is shorter, so a queued item can catch the dropship within
        /// two seconds of it becoming possible.
        /// </summary>
        private const float LandedRetryIntervalSeconds = 2f;
        // Delay after a session begins before the first retry.
        private const float SessionSettleSeconds = 5f;
        // The dropship's item cap: a queued grant never pushes a non-empty
        // dropship past this count.
        private const int MaxDropshipItems = 12;
        /// <summary>
        /// Name of the save the ledger in memory belongs to; null means nothing is loaded and every
        /// retry and save hook does nothing.
        /// </summary>
        private static string _loadedSave;
        /// <summary>
        /// Set when the save's ledger could not be read or was in an unknown layout; while set,
        /// Persist never writes, so that data is left as found.
        /// </summary>
        private static bool _persistBlocked;
        /// <summary>
        /// Real-time moment before which Tick does nothing.
        /// </summary>
        private static float _nextRetryAt;
        /// <summary>
        /// Latched once a landing shows no dropship, so Tick stops searching until the ship is back
        /// in orbit or about to land again.
        /// </summary>
        private static bool _dropshipMissingThisLanding;
        /// <summary>
        /// Two hosts that differ only in whether reward xp may be paid; Host hands out one of these
        /// two shared instances and never builds a new one.
        /// </summary>
        private static readonly IContractEffectHost HostInstance = new RuntimeHost(paysRewardXp: true);
        private static readonly IContractEffectHost HostRefusingRewardXp = new RuntimeHost(paysRewardXp: false);
        private static readonly ContractEffectLedger Ledger = new ContractEffectLedger();
        private static readonly SaveFileLedgerStore Store = new SaveFileLedgerStore();

        // ---- xp bridge state ----------------------------------------------
        private static readonly HashSet<string> LoggedOwed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The xp bridge looks up the progression type only when that plugin is loaded; otherwise
        /// it gets null and xp cannot be paid.
        /// </summary>
        private static ContractRewardXpBridge _rewardXp = new ContractRewardXpBridge(
            () => PluginPresence.IsLoaded("com.zenririx.upgrades", ContractsBootstrap.Log)
                ? TypeLookup.Find("ZENRIRIXUpgrades.ProgressionApi")
                : null,
            member => PluginPresence.WarnShapeChanged(ContractsBootstrap.Log, "MoonContracts.Effects", "Contract reward XP",
                "com.zenririx.upgrades", member,
                "packages holding xp are not rolled", "Contracted", "1.0.7"),
            ex =>
            {
                // Gated so a check that keeps failing writes its warning once per process, not
                // once per attempt.
                if (LogGate.Once("Contracted.Effects.rewardXpCheckFailed"))
                    ContractsBootstrap.Log?.LogWarning(LogPrefix + " Asking ZENRIRIXUpgrades whether it can pay contract reward XP failed (" + ex.GetType().Name + ": " + ex.Message + "); packages holding xp are not rolled and xp rewards are refused while it fails.");
            });

        // ---- public surface the bootstrap calls ----------------------------

        internal static IContractEffectHost Host(bool paysRewardXp)
        {
            return paysRewardXp ? HostInstance : HostRefusingRewardXp;
        }

        internal static ContractRewardXpBridge RewardXp
        {
            get { return _rewardXp; }
        }

        // Keeps whatever `application` still owes in the save's ledger. The
        // ledger's own bounds decide and report when it is full or an entry
        // is already owed.
        internal static void KeepOwed(ContractEffectApplication application)
        {
            // A null application or one with nothing owed is a no-op: nothing is refused and
            // nothing is logged.
            if (application == null || application.Owed.Length == 0) return;
            try
            {
                // Read before the host check, because the refusal loop below has to name each owed
                // entry.
                ContractEffectLedgerEntry[] returned = application.Owed;
                if (!IsLedgerHost() || !EnsureLoaded())
                {
                    // No save to keep them in (not the host, challenge file,
                    // no save name): each one is refused.
                    for (int i = 0; i < returned.Length; i++)
                    {
                        application.RejectOwed(returned[i].ActionId);
                        ContractsBootstrap.Log?.LogWarning(LogPrefix + " " + Describe(returned[i])
                            + " (action " + returned[i].ActionId + ") cannot be owed without a host save; it is refused.");
                    }
                    return;
                }
                // Keep is read as returning one result per owed entry in the same order; the
                // logging loop below indexes both arrays with the same i.
                ContractEffectLedgerAdd[] results = Ledger.Keep(application);
                for (int i = 0; i < returned.Length; i++) LogKept(returned[i], results[i]);
            }
            catch (Exception ex)
            {
                MoonContractCatchReporter.Report("ContractEffectRuntime.KeepOwed", LogPrefix + " Keeping owed effects failed", ex);
            }
        }

        private static void LogKept(ContractEffectLedgerEntry entry, ContractEffectLedgerAdd result)
        {
            switch (result)
            {
                case ContractEffectLedgerAdd.Added:
                    LoggedOwed.Add(entry.ActionId);
                    ContractsBootstrap.Log?.LogInfo(LogPrefix + " Owed " + Describe(entry) + " (action " + entry.ActionId + "); "
                        + (entry.Effect.Kind == ContractEffectKind.NextLandingItem
                            ? "it rides the dropship after the next landing."
                            : "it is retried in orbit."));
                    break;
                case ContractEffectLedgerAdd.AlreadyOwed:
                    ContractsBootstrap.Log?.LogInfo(LogPrefix + " " + Describe(entry) + " (action " + entry.ActionId + ") is already owed; it is not kept twice.");
                    break;
                case ContractEffectLedgerAdd.Full:
                    // The 64 in this message is only text; the real cap is set inside the ledger,
                    // so the two have to be changed together.
                    ContractsBootstrap.Log?.LogWarning(LogPrefix + " The owed-effect ledger is full (" + 64
                        + " entries); " + Describe(entry) + " (action " + entry.ActionId + ") is refused.");
                    break;
                default:
                    ContractsBootstrap.Log?.LogWarning(LogPrefix + " " + Describe(entry) + " (action " + entry.ActionId + ") cannot be owed; it is refused.");
                    break;
            }
        }

        // Day-stamped action prefix; the nonce keeps two prefixes from the
        // same day apart.
        internal static string NewActionPrefix(ContractEffectDirection direction)
        {
            StartOfRound round = StartOfRound.Instance;
            // Day 0 is used when no round or stats exist yet, for example before a save is loaded.
            int day = round != null && round.gameStats != null ? round.gameStats.daysSpent : 0;
            // Eight hex characters from a fresh GUID, so two prefixes made on the same day and in
            // the same direction still differ, e.g. "ce:3:p:" plus the nonce.
            string nonce = Guid.NewGuid().ToString("N").Substring(0, 8);
            return "ce:" + day.ToString(CultureInfo.InvariantCulture) + (direction == ContractEffectDirection.Penalty ? ":p:" : ":r:") + nonce;
        }

        // Per-frame retry poll: throttled, inert while nothing is owed, and
        // bounded cheaply between attempts.
        internal static void Tick()
        {
            // Cheap early exits come first: no loaded save or an empty ledger means no clock read
            // and no scene lookup.
            if (_loadedSave == null || Ledger.Count == 0) return;
            float now = Time.realtimeSinceStartup;
            if (now < _nextRetryAt) return;

            StartOfRound round = StartOfRound.Instance;
            if (round == null) return;

            if (round.inShipPhase)
            {
                _nextRetryAt = now + OrbitRetryIntervalSeconds;
                // Being back in orbit clears the no-dropship latch, so the next landing looks for
                // the dropship again.
                _dropshipMissingThisLanding = false;
                // In orbit only non-item entries are retried; items wait for a landing.
                if (HasOwed(false)) RetryOwed("orbit retry", false);
                return;
            }

            _nextRetryAt = now + LandedRetryIntervalSeconds;
            // Items wait until the moon has landed: the dropship must be
            // there to receive them.
            if (!round.shipHasLanded || round.shipIsLeaving || _dropshipMissingThisLanding || !HasOwed(true)) return;
            if (FindDropship() == null)
            {
                // The latch stops FindObjectOfType from running every two seconds on a moon that
                // has no dropship.
                _dropshipMissingThisLanding = true;
                ContractsBootstrap.Log?.LogInfo(LogPrefix + " This moon has no item dropship; owed items wait for the next landing.");
                return;
            }
            RetryOwed("landing delivery", true);
        }

        internal static void OnSessionStart()
        {
            try
            {
                // Unsubscribe before subscribing so repeated session starts never add the handler
                // twice; the handler is one stored delegate, so the removal matches it.
                QuotaRewardBroker.RewardProviderAvailable -= ProviderAvailableHandler;
                QuotaRewardBroker.RewardProviderAvailable += ProviderAvailableHandler;
                // Dropped for every peer before the host check, so a client never keeps a ledger
                // from an earlier hosted session.
                DropSessionState();
                if (!IsLedgerHost()) return;
                EnsureLoaded();
                // The first retry waits a few seconds after a session begins, giving the world
                // time to finish spawning.
                _nextRetryAt = Time.realtimeSinceStartup + SessionSettleSeconds;
            }
            catch (Exception ex)
            {
                MoonContractCatchReporter.Report("ContractEffectRuntime.OnSessionStart", LogPrefix + " Loading owed effects failed", ex);
            }
        }

        internal static void OnShipReadyToLand()
        {
            try
            {
                if (!IsLedgerHost()) return;
                // Clears the latch so the coming landing looks for the dropship again, and pushes
                // Tick's next orbit retry out by a full interval, since a retry runs right away.
                _dropshipMissingThisLanding = false;
                _nextRetryAt = Time.realtimeSinceStartup + OrbitRetryIntervalSeconds;
                RetryOwed("back in orbit", false);
            }
            catch (Exception ex)
            {
                MoonContractCatchReporter.Report("ContractEffectRuntime.OnShipReadyToLand", LogPrefix + " Orbit retry failed", ex);
            }
        }

        // A run reset forgets the ledger in the same beat, so owed effects
        // never carry into the next run.
        internal static void OnRunReset()
        {
            try
            {
                // The once-per-action log memory belongs to the run too:
                // every run reset clears it, host or not.
                LoggedOwed.Clear();
                // Only the host owns a ledger; clients just clear their log memory.
                if (!IsLedgerHost()) return;
                // Unlike a crew firing, the forget is not saved here; it reaches disk on the next
                // game save, through the unsaved-changes check in OnGameValuesSaved.
                int dropped = ForgetRun();
                if (dropped > 0) ContractsBootstrap.Log?.LogInfo(LogPrefix + " Run reset cleared " + dropped + " owed contract effect(s).");
            }
            catch (Exception ex)
            {
                MoonContractCatchReporter.Report("ContractEffectRuntime.OnRunReset", LogPrefix + " Clearing owed effects failed", ex);
            }
        }

        // Firing the crew resets the saved game values: owed effects aimed
        // at the run that just ended must not survive into the next one.
        // Saves the forget so a reload cannot restore it, and says so in
        // the run log.
        internal static void OnSavedGameValuesReset(GameNetworkManager manager)
        {
            try
            {
                if (!IsVanillaSaveHost(manager)) return;
                int dropped = ForgetRun();
                // Saved right away, so the cleared ledger overwrites the saved one before a reload
                // could bring it back.
                Persist();
                ContractsBootstrap.Log?.LogInfo(LogPrefix + " The crew was fired: cleared " + dropped + " owed contract effect(s).");
            }
            catch (Exception ex)
            {
                MoonContractCatchReporter.Report("ContractEffectRuntime.OnSavedGameValuesReset", LogPrefix + " Clearing saved owed effects failed", ex);
            }
        }

        // Writes the ledger alongside the game's own save: host only, only
        // when the ledger has unsaved changes, and only in orbit while no
        // level is loading.
        internal static void OnGameValuesSaved(GameNetworkManager manager)
        {
            try
            {
                // Writes only in a stable orbit state, never while a level is loading or a dungeon
                // is being built.
                if (_loadedSave == null || !Ledger.HasUnsavedChanges || !(VanillaSavedGameValues(manager))) return;
                Persist();
            }
            catch (Exception ex)
            {
                MoonContractCatchReporter.Report("ContractEffectRuntime.OnGameValuesSaved", LogPrefix + " Saving owed effects failed", ex);
            }
        }

        internal static void OnDisconnect()
        {
            DropSessionState();
        }

        // ---- session state --------------------------------------------------

        private static void DropSessionState()
        {
            Ledger.Clear();
            LoggedOwed.Clear();
            _loadedSave = null;
            _persistBlocked = false;
            _dropshipMissingThisLanding = false;
            // Scene object caches are dropped too, because a new session brings new Terminal and
            // ItemDropship objects.
            _terminal = null;
            _dropship = null;
        }

        // Forgets the run: ledger entries and the once-per-action log memory.
        private static int ForgetRun()
        {
            LoggedOwed.Clear();
            int dropped = Ledger.Count;
            Ledger.Clear();
            // A forgotten run may write again, even over data that could not be read at load, so a
            // crew firing does replace it.
            _persistBlocked = false;
            // Remember the save the forgetting applies to, so a reload of
            // this same save does not load the bytes we just disclaimed.
            string saveName = CurrentSaveName();
            // Marking the current save as loaded stops EnsureLoaded from reading the saved ledger
            // back in, since it only reloads when the save name changes.
            _loadedSave = string.IsNullOrWhiteSpace(saveName) ? null : saveName;
            return dropped;
        }

        private static bool IsVanillaSaveHost(GameNetworkManager manager)
        {
            if (manager == null || !manager.isHostingGame) return false;
            StartOfRound round = StartOfRound.Instance;
            return round != null && !round.isChallengeFile;
        }

        private static bool VanillaSavedGameValues(GameNetworkManager manager)
        {
            if (!IsVanillaSaveHost(manager)) return false;
            StartOfRound round = StartOfRound.Instance;
            RoundManager dungeon = RoundManager.Instance;
            return round.inShipPhase
                && !round.beganLoadingNewLevel
                && dungeon != null
                && !dungeon.dungeonIsGenerating;
        }

        /// <summary>
        /// Stored in one field, so the -= in OnSessionStart removes the same delegate instance that
        /// was added.
        /// </summary>
        private static readonly Action<string> ProviderAvailableHandler = OnRewardProviderAvailable;

        // A provider opening is the immediate path for owed reward kinds;
        // the tick's short retry window is the backstop for recoveries that
        // land without announcing.
        private static void OnRewardProviderAvailable(string rewardKind)
        {
            try
            {
                if (_loadedSave == null || Ledger.Count == 0 || !IsLedgerHost()) return;
                StartOfRound round = StartOfRound.Instance;
                // Provider retries run only in orbit and only when an owed entry maps to the
                // announced reward kind; landed recovery is left to Tick.
                if (round == null || !round.inShipPhase || !HasOwedRewardKind(rewardKind)) return;
                RetryOwed(rewardKind + " provider available", false);
            }
            catch (Exception ex)
            {
                MoonContractCatchReporter.Report("ContractEffectRuntime.OnRewardProviderAvailable", LogPrefix + " Provider retry failed", ex);
            }
        }

        private static void RetryOwed(string reason, bool shipLanded)
        {
            if (!IsLedgerHost() || !EnsureLoaded() || Ledger.Count == 0) return;
            try
            {
                // Always uses the xp-paying host, so owed xp can still be paid later whichever
                // host first recorded it.
                Ledger.Retry(HostInstance, shipLanded, RetryObserver);
            }
            catch (Exception ex)
            {
                MoonContractCatchReporter.Report("ContractEffectRuntime.Retry", LogPrefix + " Retry (" + reason + ") failed", ex);
            }
        }

        // Per-entry outcomes log once, not once per retry: paid and
        // dropped/refused always, owed only the first time an action is
        // still waiting.
        private static readonly Action<ContractEffectLedgerEntry, ContractEffectReceipt> RetryObserver = LogRetryOutcome;

        private static void LogRetryOutcome(ContractEffectLedgerEntry entry, ContractEffectReceipt receipt)
        {
            switch (receipt.Status)
            {
                case ContractEffectStatus.Applied:
                    LoggedOwed.Remove(entry.ActionId);
                    ContractsBootstrap.Log?.LogInfo(LogPrefix + " Paid owed " + ContractEffectText.Format(receipt) + " (action " + entry.ActionId + ").");
                    break;
                case ContractEffectStatus.DeferredRetryable:
                    // Add returns false when the action is already known, so "still owed" is
                    // logged once per action and not on every retry.
                    if (LoggedOwed.Add(entry.ActionId))
                        ContractsBootstrap.Log?.LogInfo(LogPrefix + " Still owed " + Describe(entry) + " (action " + entry.ActionId + ").");
                    break;
                default:
                    LoggedOwed.Remove(entry.ActionId);
                    ContractsBootstrap.Log?.LogInfo(LogPrefix + " " + (entry.Effect.Kind == ContractEffectKind.NextLandingItem
                            ? "Dropped owed " + Describe(entry) + " (action " + entry.ActionId + "): the ship already has it."
                            : "Refused owed " + Describe(entry) + " (action " + entry.ActionId + "): it can never be paid, so it is no longer owed."));
                    break;
            }
        }

        // ---- persistence glue -----------------------------------------------

        // (Re)loads the ledger from the current save's ES3 data when the
        // save changed. Returns false when no save is available.
        private static bool EnsureLoaded()
        {
            string save = CurrentSaveName();
            if (string.IsNullOrWhiteSpace(save)) return false;
            // Same save already loaded: nothing is re-read, so the entries in memory, which may be
            // newer than disk, are kept.
            if (_loadedSave != null && string.Equals(_loadedSave, save, StringComparison.Ordinal)) return true;

            // Everything from any other save is dropped before loading, so entries never leak
            // between saves.
            Ledger.Clear();
            LoggedOwed.Clear();
            _persistBlocked = false;
            _loadedSave = save;

            string encoded;
            // A save without the key loads an empty string, which decodes as an empty ledger.
            try { encoded = ES3.Load<string>(LedgerSaveKey, save, string.Empty); }
            catch (Exception ex)
            {
                // Left untouched; this session's owed effects live in
                // memory only.
                _persistBlocked = true;
                WarnOnce("load:" + save, LogPrefix + " Owed contract effects could not be read from " + save + " (" + ex.GetType().Name + ": " + ex.Message + "); this session keeps new ones in memory only.");
                return true;
            }
            if (!Ledger.TryDecode(encoded))
            {
                // A newer/foreign layout is never overwritten by this build.
                _persistBlocked = true;
                WarnOnce("format:" + save, LogPrefix + " Owed contract effects in " + save + " are in an unknown format; they are left untouched and this session keeps new ones in memory only.");
                return true;
            }
            if (Ledger.DroppedOnDecode > 0)
            {
                // Unreadable entries are dropped at this load.
                WarnOnce("dropped:" + save, LogPrefix + " Dropped " + Ledger.DroppedOnDecode + " unreadable owed contract effect(s) from " + save + ".");
            }
            // Seed the once-per-action reporting memory from what the loaded
            // ledger still owes: re-announcing each one every time the ship
            // lands would be noise, not signal.
            IReadOnlyList<ContractEffectLedgerEntry> loaded = Ledger.Entries;
            // Loaded entries count as already announced, so only a payout or a refusal is logged
            // for them later.
            for (int i = 0; i < loaded.Count; i++) LoggedOwed.Add(loaded[i].ActionId);
            if (loaded.Count > 0) ContractsBootstrap.Log?.LogInfo(LogPrefix + " Loaded " + loaded.Count + " owed contract effect(s) from " + save + ".");
            return true;
        }

        // Writes the ledger through the game's ES3 wrapper for the loaded
        // save. A blocked or superseded save is left alone.
        private static void Persist()
        {
            if (_persistBlocked || _loadedSave == null) return;
            string save = CurrentSaveName();
            // If the game has switched to another save since loading, the write is skipped so one
            // save's ledger is never written into another.
            if (!string.Equals(save, _loadedSave, StringComparison.Ordinal)) return;

            try { Ledger.Flush(Store); }
            catch (Exception ex) { WarnOnce("save:" + save, LogPrefix + " Saving owed contract effects to " + save + " failed (" + ex.GetType().Name + ": " + ex.Message + ")."); }
        }

        private sealed class SaveFileLedgerStore : IContractEffectLedgerStore
        {
            public void Save(string encoded)
            {
                // The store writes to whatever save is loaded when it is called; Persist has
                // already checked that this is the current save.
                ES3.Save(LedgerSaveKey, encoded, _loadedSave);
            }

            public void Delete()
            {
                if (ES3.KeyExists(LedgerSaveKey, _loadedSave)) ES3.DeleteKey(LedgerSaveKey, _loadedSave);
            }
        }

        // ---- small helpers --------------------------------------------------

        private static bool HasOwed(bool items)
        {
            IReadOnlyList<ContractEffectLedgerEntry> entries = Ledger.Entries;
            for (int i = 0; i < entries.Count; i++)
            {
                // true looks only for dropship items; false looks only for every other kind.
                if ((entries[i].Effect.Kind == ContractEffectKind.NextLandingItem) == items) return true;
            }
            return false;
        }

        private static bool HasOwedRewardKind(string rewardKind)
        {
            IReadOnlyList<ContractEffectLedgerEntry> entries = Ledger.Entries;
            for (int i = 0; i < entries.Count; i++)
            {
                string owedKind;
                if (ContractEffectKinds.TryGetRewardKind(entries[i].Effect.Kind, out owedKind)
                    && string.Equals(owedKind, rewardKind, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // Run-log wording from the shared effect vocabulary.
        private static string Describe(ContractEffectLedgerEntry entry)
        {
            return ContractEffectText.Format(entry.Effect, entry.Direction);
        }

        private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);

        private static void WarnOnce(string key, string message)
        {
            if (Warned.Add(key)) ContractsBootstrap.Log?.LogWarning(message);
        }

        private static bool IsLedgerHost()
        {
            NetworkManager manager = NetworkManager.Singleton;
            // Host means a listening server; a challenge file never keeps a ledger.
            if (manager == null || !manager.IsListening || !manager.IsServer) return false;
            StartOfRound round = StartOfRound.Instance;
            return round != null && !round.isChallengeFile;
        }

        private static bool IsServerListening()
        {
            NetworkManager manager = NetworkManager.Singleton;
            return manager != null && manager.IsListening && manager.IsServer;
        }

        private static string CurrentSaveName()
        {
            return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : string.Empty;
        }

        // ---- world accessors (cached, re-found on demand) --------------------

        private static Terminal _terminal;
        private static ItemDropship _dropship;

        internal static Terminal FindTerminal()
        {
            // Unity's == on a destroyed object is true, so a cached object that was torn down is
            // looked up again.
            if (_terminal == null) _terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            return _terminal;
        }

        internal static ItemDropship FindDropship()
        {
            if (_dropship == null) _dropship = UnityEngine.Object.FindObjectOfType<ItemDropship>();
            return _dropship;
        }

        // ---- the IContractEffectHost implementation --------------------------

        private sealed class RuntimeHost : IContractEffectHost
        {
            private readonly bool _paysRewardXp;

            internal RuntimeHost(bool paysRewardXp) { _paysRewardXp = paysRewardXp; }

            public int QuotaTarget
            {
                get
                {
                    TimeOfDay device = TimeOfDay.Instance;
                    return device != null ? device.profitQuota : 0;
                }
            }

            public int QuotasFulfilled
            {
                get
                {
                    TimeOfDay device = TimeOfDay.Instance;
                    return device != null ? device.timesFulfilledQuota : 0;
                }
            }

            public int ClampQuotaTarget(int value, string reason)
            {
                return QuotaOverhaulRules.ClampQuotaTarget(value, reason);
            }

            public void SetQuotaTarget(int value)
            {
                TimeOfDay device = TimeOfDay.Instance;
                // Only the server writes the quota; clients follow through the game's own sync.
                if (device == null || !QuotaOverhaulRules.IsServerRuntime()) return;
                device.profitQuota = value;
                device.UpdateProfitQuotaCurrentTime();
            }

            public bool TryDebitCredits(int amount, out int taken)
            {
                taken = 0;
                if (!IsServerListening()) return false;
                Terminal terminal = FindTerminal();
                if (terminal == null || !terminal.IsSpawned) return false;
                // Zero or a negative amount succeeds without taking anything, but the terminal
                // must still be spawned.
                if (amount <= 0) return true;
                int groupCredits = terminal.groupCredits;
                // Takes no more than the crew holds, e.g. a $300 penalty against $120 takes $120;
                // negative credits count as 0.
                int debit = Math.Min(amount, Math.Max(0, groupCredits));
                if (debit <= 0)
                {
                    ContractsBootstrap.Log?.LogInfo(LogPrefix + " Contract penalty of $" + amount + " took nothing: the crew has no credits.");
                    // Counted as paid with taken 0: a penalty the crew cannot cover is not kept
                    // owed.
                    return true;
                }

                terminal.groupCredits = groupCredits - debit;
                try
                {
                    // The game's own client sync path.
                    terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
                }
                catch (Exception ex)
                {
                    // Roll the engine field back rather than report a debit a
                    // client never heard.
                    terminal.groupCredits = groupCredits;
                    WarnOnce("debit-sync", LogPrefix + " Credit penalty sync failed (" + ex.GetType().Name + ": " + ex.Message + "); the penalty stays owed.");
                    return false;
                }
                // taken is set only after the sync worked, so a rolled-back debit reports 0.
                taken = debit;
                ContractsBootstrap.Log?.LogInfo(LogPrefix + " Contract penalty took $" + debit + " of $" + amount + " credits ($" + groupCredits + " -> $" + terminal.groupCredits + ").");
                return true;
            }

            public bool IsRewardProviderAvailable(string rewardKind)
            {
                return QuotaRewardBroker.IsProviderAvailable(rewardKind);
            }

            public QuotaRewardResult OfferReward(QuotaRewardGrant grant)
            {
                // Ship upgrades are an orbit affordance (the upgrade terminal
                // UI): a landed offer of one stays owed rather than being
                // refused by a provider that cannot show it on the surface.
                if (string.Equals(grant.RewardKind, "ship_upgrade", StringComparison.Ordinal))
                {
                    StartOfRound round = StartOfRound.Instance;
                    // Deferred keeps the grant owed for the next orbit retry.
                    if (round == null || !round.inShipPhase) return QuotaRewardResult.Deferred;
                }
                QuotaRewardResult result = QuotaRewardBroker.Offer(grant);
                // Logs only results that the outcome rules count as used up; other outcomes are
                // returned without a log line.
                if (QuotaRewardOutcome.Consumes(result))
                {
                    string target = grant.TargetId.Length > 0 ? " " + grant.TargetId : string.Empty;
                    ContractsBootstrap.Log?.LogInfo(LogPrefix + " Granted " + grant.RewardKind + target + " x" + grant.Amount.ToString(CultureInfo.InvariantCulture) + " (action " + grant.ActionId + (grant.IsReplay ? ", owed" : string.Empty) + ").");
                }
                return result;
            }

            public ContractItemLookup LookupItem(string targetId, out int itemIndex, out string label)
            {
                itemIndex = -1;
                label = string.Empty;
                Terminal terminal = FindTerminal();
                Item[] store = terminal != null ? terminal.buyableItemsList : null;
                if (store == null || store.Length == 0) return ContractItemLookup.NotReady;
                string id = (targetId ?? string.Empty).Trim();
                for (int i = 0; id.Length > 0 && i < store.Length; i++)
                {
                    Item item = store[i];
                    if (item == null || item.itemName == null) continue;
                    // Store names match after trimming and without regard to case.
                    if (!string.Equals(item.itemName.Trim(), id, StringComparison.OrdinalIgnoreCase)) continue;
                    if (item.spawnPrefab == null)
                    {
                        // A store row without a prefab cannot spawn at all, so
                        // paying it would trip the route guard every landing.
                        WarnOnce("item-prefab:" + id.ToLowerInvariant(), LogPrefix + " Store item '" + item.itemName + "' has no prefab; next_landing_item '" + id + "' is refused.");
                        return ContractItemLookup.Unknown;
                    }
                    itemIndex = i;
                    label = item.itemName.Trim();
                    return ContractItemLookup.Known;
                }
                WarnOnce("item-unknown:" + id.ToLowerInvariant(), LogPrefix + " next_landing_item '" + id + "' names no store item; it is refused.");
                return ContractItemLookup.Unknown;
            }

            public bool TryQueueDropshipItem(int itemIndex, int quantity)
            {
                if (quantity < 1 || !IsServerListening()) return false;
                StartOfRound round = StartOfRound.Instance;
                // Items can only be queued on a landed moon that has a dropship; returning false
                // leaves the entry owed.
                if (round == null || !round.shipHasLanded || FindDropship() == null) return false;
                Terminal terminal = FindTerminal();
                Item[] store = terminal != null ? terminal.buyableItemsList : null;
                // The index is checked again because the store list may have changed since the
                // lookup.
                if (store == null || itemIndex < 0 || itemIndex >= store.Length || store[itemIndex] == null || store[itemIndex].spawnPrefab == null) return false;
                int before = Math.Max(0, terminal.numberOfItemsInDropship);
                // An empty dropship takes any quantity; a non-empty one refuses a batch that would
                // go past 12, e.g. 10 queued plus 3 is refused.
                if (before > 0 && before + quantity > MaxDropshipItems) return false; // full: the ledger keeps it for a later attempt
                if (terminal.orderedItemsFromTerminal == null) terminal.orderedItemsFromTerminal = new List<int>();
                // One list entry per unit; the item index is repeated quantity times.
                for (int i = 0; i < quantity; i++) terminal.orderedItemsFromTerminal.Add(itemIndex);
                terminal.numberOfItemsInDropship = before + quantity;
                try
                {
                    terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
                }
                catch (Exception ex)
                {
                    // Unlike a credit debit, the queue is not rolled back; only the count clients
                    // see can lag behind.
                    WarnOnce("queue-sync", LogPrefix + " Dropship count sync failed (" + ex.GetType().Name + ": " + ex.Message + "); the items are still queued.");
                }
                ContractsBootstrap.Log?.LogInfo(LogPrefix + " Queued " + quantity + "x " + store[itemIndex].itemName + " on the dropship (" + terminal.numberOfItemsInDropship + " on route).");
                return true;
            }

            public bool AwardRewardXp(string actionId, int amount)
            {
                // Reads the current bridge field on every call, so whichever bridge the field
                // holds at call time is used.
                return ContractEffectRuntime._rewardXp.Pay(_paysRewardXp, actionId, amount,
                    (logKey, owed) => ContractProgressionEvents.PublishRewardXp(logKey, owed));
            }
        }
    }
}
