/*
 * Carries one round's contract result from round start to the End of Round Performance Report,
 * with all state held in static fields that each step checks and resets. A round-start snapshot
 * fixes which contract the round is judged on. At round end, CaptureCurrentOutcome,
 * CaptureCrewLosses and CaptureSideObjectiveSnapshot fill the pending outcome. On the host,
 * ApplyEndOfRoundEffects settles contract effects, hazard pay and the crew-loss penalty on the
 * live quota, grades the round, and sends a report that TickPendingRoundEndBroadcast retries;
 * clients skip settlement and merge that report into their own outcome.
 * QueuePerformanceReportApply then runs a coroutine on the HUD that fills in the report over
 * several frames and clears the outcome, while SettleReportLeftPending and SettleUnfilledReport
 * drop an outcome that was never shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Modules.Quota;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Escalations._Shared;

namespace TelviVia.Contracts._Shared;

internal static class MoonContractRoundEndState
{
    /// <summary>
    /// One round's result as the report needs it: the contract and its result, the quota before and
    /// after each modifier, and the flags that let each end-of-round step run once. On a client,
    /// MergeServerRoundEndReportIntoPending overwrites most of it with the host's figures.
    /// </summary>
    private struct Outcome
    {
        internal bool HasContract;
        internal MoonContractType Type;
        internal string DisplayName;
        internal bool Completed;
        internal bool RewardApplied;
        internal int RewardAmount;
        internal bool PenaltyApplied;
        internal int PenaltyAmount;
        internal int QuotaBeforeModifiers;
        internal int NewQuota;
        // Settled amounts shown on the End of Round Performance Report.
        // Carried to clients on QuotaRoundEndReport.
        internal int DirectivePercent;
        internal int RevisedQuota;
        internal bool CrewLossCaptured;
        /// <summary>
        /// Set once the crew-loss penalty has run, and also by a merged host report, so a repeated
        /// ApplyEndOfRoundEffects does not raise the quota a second time.
        /// </summary>
        internal bool CrewLossApplied;
        internal int CrewLossPlayersDead;
        internal int CrewLossBodiesInsured;
        internal int CrewLossPlayerCount;
        internal float CrewLossPenaltyFraction;
        internal int CrewLossPenaltyAmount;
        /// <summary>
        /// Set once hazard pay has been considered, whether or not it paid, so a repeated
        /// ApplyEndOfRoundEffects does not lower the quota again; a merged host report also sets
        /// it.
        /// </summary>
        internal bool HazardPayChecked;
        internal bool HazardPayApplied;
        internal string HazardPayWeather;
        internal int HazardPayPercent;
        internal int HazardPayAmount;
        // The host's ownership stamp, read by the capture-time quota math.
        internal QuotaOwnership Ownership;
        // The performance grade, computed once by the host at settlement
        // and carried to clients on the round-end report.
        internal string Grade;
        internal int SideObjectivesAvailable;
        internal int SideObjectivesCompleted;
        /// <summary>
        /// Per-effect receipts, from the host's settlement or from its report; they become footer
        /// lines and take part in the render decision.
        /// </summary>
        internal ContractEffectReceipt[] Receipts;
    }

    private static Outcome _pending;
    /// <summary>
    /// The contents of _pending count only while this is true; SetPendingOutcome and
    /// ClearPendingOutcome change both together.
    /// </summary>
    private static bool _hasPending;
    // Monotone id of the current pending outcome. LogGate keys include it so a
    // condition reported for one round-end outcome cannot suppress the same
    // condition in the next round.
    private static int _outcomeSerial;
    /// <summary>
    /// The last round-end report received from the host. It is merged into every newly captured or
    /// updated pending outcome until ClearServerRoundEndReport empties it at round start or after a
    /// report is applied.
    /// </summary>
    private static QuotaRoundEndReport _serverReport;
    private static bool _hasServerReport;
    /// <summary>
    /// Set once the host's report for the current outcome has been handed to the network; each
    /// capture step resets it, so a changed outcome is built and sent again.
    /// </summary>
    private static bool _roundEndReportBroadcast;
    /// <summary>
    /// Guards the single objective-outcome report to the quota rollover staging; it is reset
    /// wherever that staging is discarded.
    /// </summary>
    private static bool _outcomeStaged;
    /// <summary>
    /// The built report waiting to be sent, kept after a failed send so
    /// TickPendingRoundEndBroadcast can retry it.
    /// </summary>
    private static QuotaRoundEndReport _roundEndReportPayload;
    private static bool _hasRoundEndReportPayload;
    /// <summary>
    /// Both are Time.realtimeSinceStartup timestamps, so the retry spacing and the give-up point
    /// are not affected by time scale.
    /// </summary>
    private static float _nextRoundEndBroadcastRetryAt;
    private static float _roundEndBroadcastGiveUpAt;
    /// <summary>
    /// With these values, a report is tried again about every half second until thirty seconds
    /// after it was built, which is at most about sixty further tries when ticked often enough.
    /// </summary>
    private const float RoundEndBroadcastRetryIntervalSeconds = 0.5f;
    private const float RoundEndBroadcastRetryWindowSeconds = 30f;

    // The one coroutine that fills the report in once the end-of-round screen is
    // ready, and the HUD it is running on. It retries for a bounded number of
    // attempts, then gives up and drops the outcome unfilled.
    private static Coroutine _performanceReportApplyCoroutine;
    private static HUDManager _performanceReportApplyHost;
    // The report's rows, built once per outcome and reused while the apply is
    // still in progress.
    private static ContractPerformanceReportData _stagedReport;
    /// <summary>
    /// Contract in force when the round began. At capture it is preferred over the current
    /// contract, which may have changed by round end.
    /// </summary>
    private static bool _hasRoundStartContractSnapshot;
    private static MoonContractType _roundStartContractType;
    private static string _roundStartContractDisplayName;
    /// <summary>
    /// Host-only counts of optional objectives, taken once per round and copied into the outcome
    /// when the grade is computed.
    /// </summary>
    private static bool _hasSideObjectiveSnapshot;
    private static int _sideObjectivesAvailable;
    private static int _sideObjectivesCompleted;

    /// <summary>
    /// Passed to QuotaMathOwnership.AtCapture as a delegate rather than a value read in advance.
    /// </summary>
    private static readonly Func<QuotaOwnership> HostOwnership = static () => QuotaOverhaulRules.Ownership;
    /// <summary>
    /// Holds the contract effect settlement for the current outcome, so SettleContractEffects
    /// applies it once; every capture and every ClearServerRoundEndReport resets it.
    /// </summary>
    private static readonly ContractEffectSettlement EffectSettlement = new();

    // Why the report retry coroutine stopped without applying. Cause text only
    // reaches the log when a pending report is then dropped unfilled (see
    // SettleUnfilledReport); a resolved report never mentions it.
    private const string HudClosedCause = "the end-of-round screen closed before the report was filled in";

    /// <summary>
    /// Keeps the first capture of the round. Without this check, a later caller could replace an
    /// outcome whose effects were already settled against the quota.
    /// </summary>
    internal static void CaptureCurrentOutcomeIfMissing(string reason)
    {
        if (_hasPending)
        {
            return;
        }

        CaptureCurrentOutcome(reason);
    }

    /// <summary>
    /// Round-start entry point. It first clears what the previous round end left behind, then
    /// records the contract in force. Both paths clear the host's round-end report; the no-contract
    /// path does so through ClearRoundStartContractSnapshot.
    /// </summary>
    internal static void CaptureRoundStartContractSnapshot(string reason)
    {
        DiscardStaleRoundEndState(reason);

        MoonContractType currentContract = MoonContractState.GetCurrentContract();
        if (currentContract == MoonContractType.None)
        {
            ClearRoundStartContractSnapshot(reason + ": no contract");
            return;
        }

        // The clear also resets the broadcast and staging flags and the effect settlement, so the
        // new round settles from scratch.
        ClearServerRoundEndReport("round-start snapshot captured");
        _hasRoundStartContractSnapshot = true;
        _roundStartContractType = currentContract;
        _roundStartContractDisplayName = MoonContractCatalog.Get(currentContract).DisplayName;
        ContractsBootstrap.Log?.LogDebug(
            $"[MoonContracts.ReportDiag] Captured round-start contract snapshot: " +
            $"type={currentContract}, display='{_roundStartContractDisplayName}' ({reason}).");
    }

    /// <summary>
    /// Also called after a report is applied or skipped, so a later capture falls back to the
    /// current contract unless a new snapshot is taken.
    /// </summary>
    internal static void ClearRoundStartContractSnapshot(string reason)
    {
        if (_hasRoundStartContractSnapshot)
        {
            ContractsBootstrap.Log?.LogDebug(
                $"[MoonContracts.ReportDiag] Cleared round-start contract snapshot: " +
                $"type={_roundStartContractType}, display='{_roundStartContractDisplayName}' ({reason}).");
        }

        _hasRoundStartContractSnapshot = false;
        _roundStartContractType = MoonContractType.None;
        _roundStartContractDisplayName = string.Empty;
        ClearServerRoundEndReport(reason);
    }

    // Runs at the start of every round, before anything this round captures.
    // A pending outcome or a queued round-end report that survives into a new
    // round can only be leftovers from the previous round's end, so they are
    // dropped here.
    private static void DiscardStaleRoundEndState(string reason)
    {
        if (_hasPending)
        {
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.ReportDiag] Discarding an unrendered round-end outcome from the previous " +
                $"round ({reason}): pending={DescribeOutcome(_pending)}.");
        }

        ClearPendingOutcome();

        if (_hasRoundEndReportPayload)
        {
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts.Quota] Dropping an unsent round-end quota report from the previous round ({reason}).");
        }

        // The unsent payload and its retry timers are dropped, so TickPendingRoundEndBroadcast
        // stops trying to send last round's report.
        _roundEndReportPayload = default;
        _hasRoundEndReportPayload = false;
        _nextRoundEndBroadcastRetryAt = 0f;
        _roundEndBroadcastGiveUpAt = 0f;
        // Resetting this flag lets CaptureSideObjectiveSnapshot take this round's counts.
        _hasSideObjectiveSnapshot = false;
        _sideObjectivesAvailable = 0;
        _sideObjectivesCompleted = 0;

        // A leftover report delay from the previous round would mute the new
        // round's end-of-round screen, so it is restored here.
        ContractPerformanceReportUi.ForceRestoreRoundEndHudSuppression(
            $"stale round-end state discarded ({reason})");

        // With stopLiveRetry false, a retry coroutine still running on a live HUD is left alone;
        // only the report override is cleared then.
        AbandonPerformanceReport(reason, stopLiveRetry: false, keepHandOff: false);
    }

    /// <summary>
    /// Stores a newly captured outcome and advances the outcome serial.
    /// </summary>
    private static void SetPendingOutcome(Outcome outcome)
    {
        _pending = outcome;
        _hasPending = true;
        // Bumping the serial on every capture gives each outcome its own LogGate keys, including a
        // recapture within the same round.
        _outcomeSerial++;
    }

    /// <summary>
    /// The single place the pending outcome's validity ends.
    /// </summary>
    private static void ClearPendingOutcome()
    {
        _pending = default;
        _hasPending = false;
    }

    // Ends a dead round's stake in the report UI. keepHandOff defers clearing
    // the report override while the XP hand-off still owns the screen. A live
    // retry coroutine is only stopped when stopLiveRetry is set.
    internal static void AbandonPerformanceReport(string reason, bool stopLiveRetry, bool keepHandOff)
    {
        if (keepHandOff)
        {
            ContractPerformanceReportUi.RoundEndTheme.ClearReportOverrideOrDefer(
                ContractPerformanceReportUi.XpHandoff.OwnsScreen);
        }
        else
        {
            ContractPerformanceReportUi.RoundEndTheme.ClearReportOverride();
        }

        // Both references must be set. QueuePerformanceReportApply nulls the host while it moves a
        // retry, so a retry in that state does not count as live here.
        bool retryLive = _performanceReportApplyCoroutine != null
            && _performanceReportApplyHost != null;
        if (retryLive && !stopLiveRetry)
        {
            return;
        }

        // The fields are emptied before the stop, so IsPerformanceReportPendingOrApplying and
        // SettleReportLeftPending no longer see a retry afterwards.
        HUDManager? host = _performanceReportApplyHost;
        Coroutine? coroutine = _performanceReportApplyCoroutine;
        _performanceReportApplyCoroutine = null;
        _performanceReportApplyHost = null;
        if (retryLive)
        {
            host!.StopCoroutine(coroutine!);
        }

        // Without a live retry, the staged rows held here and the UI's staged report are dropped
        // together.
        _stagedReport = null;
        ContractPerformanceReportUi.AbandonStagedReport(reason);
    }

    private static void ClearServerRoundEndReport(string reason)
    {
        if (_hasServerReport)
        {
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Quota] Cleared host round-end quota report ({reason}).");
        }

        _serverReport = default;
        _hasServerReport = false;
        _roundEndReportBroadcast = false;
        _outcomeStaged = false;
        // The rollover staging and the effect settlement belong to one outcome, so they are
        // cleared with the report.
        ZENRIRIXCore.Modules.Quota.QuotaRolloverOutcomeStaging.Discard();
        EffectSettlement.Reset();
    }

    /// <summary>
    /// Builds the pending outcome from the round-start snapshot or the current contract. Every
    /// quota field starts at the live profit quota, which is 0 without a TimeOfDay, and a negative
    /// quota is raised to 0. Any host report already received is merged straight in; on a client
    /// the report can arrive before capture.
    /// </summary>
    internal static void CaptureCurrentOutcome(string reason)
    {
        if (!TryResolveReportContract(
                out MoonContractType currentContract,
                out string displayName,
                out bool fromSnapshot))
        {
            // No contract could be resolved, so the outcome carries only the live quota and the
            // level's no-contract name.
            int noContractQuota = TimeOfDay.Instance != null
                ? Mathf.Max(0, TimeOfDay.Instance.profitQuota)
                : 0;
            SetPendingOutcome(new Outcome
            {
                HasContract = false,
                DisplayName = NoContractDisplayName(),
                Completed = false,
                QuotaBeforeModifiers = noContractQuota,
                NewQuota = noContractQuota,
                RevisedQuota = noContractQuota,
                Ownership = QuotaMathOwnership.AtCapture(QuotaOverhaulRules.IsServerRuntime(), HostOwnership)
            });
            // A new outcome invalidates any earlier send and objective staging, so both are reset
            // and ApplyEndOfRoundEffects redoes them.
            _roundEndReportBroadcast = false;
            _outcomeStaged = false;
            ZENRIRIXCore.Modules.Quota.QuotaRolloverOutcomeStaging.Discard();
            EffectSettlement.Reset();
            MergeServerRoundEndReportIntoPending("no-contract outcome captured");
            ContractsBootstrap.Log?.LogDebug(
                $"[MoonContracts.ReportDiag] Captured no-contract round-end outcome: " +
                $"quota={noContractQuota}, ownership={_pending.Ownership}, " +
                $"current={MoonContractState.GetCurrentContractDebugContext()}, " +
                $"snapshot={DescribeRoundStartContractSnapshot()} ({reason}).");
            return;
        }

        // Completed here is the local objective check; on a client the merge that follows replaces
        // it with the host's result.
        SetPendingOutcome(new Outcome
        {
            HasContract = true,
            Type = currentContract,
            DisplayName = displayName,
            Completed = IsContractComplete(currentContract),
            QuotaBeforeModifiers = TimeOfDay.Instance != null
                ? Mathf.Max(0, TimeOfDay.Instance.profitQuota)
                : 0,
            NewQuota = TimeOfDay.Instance != null
                ? Mathf.Max(0, TimeOfDay.Instance.profitQuota)
                : 0,
            RevisedQuota = TimeOfDay.Instance != null
                ? Mathf.Max(0, TimeOfDay.Instance.profitQuota)
                : 0,
            Ownership = QuotaMathOwnership.AtCapture(QuotaOverhaulRules.IsServerRuntime(), HostOwnership)
        });
        _roundEndReportBroadcast = false;
        _outcomeStaged = false;
        ZENRIRIXCore.Modules.Quota.QuotaRolloverOutcomeStaging.Discard();
        EffectSettlement.Reset();
        MergeServerRoundEndReportIntoPending("contract outcome captured");
        // Only the contract path publishes a resolution. The completion passed is the value after
        // the merge, and a host report arriving later changes _pending without publishing again.
        ContractProgressionEvents.PublishContractResolved(
            currentContract,
            _pending.Completed,
            reason);
        ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts] Captured round-end outcome for {_pending.DisplayName}: " +
            $"completed={_pending.Completed} ({reason}, source={(fromSnapshot ? "round-start snapshot" : "current contract")}).");
    }

    /// <summary>
    /// Snapshot first. For example, if the snapshot holds contract A and the current contract
    /// already reads None, the report still covers A and the mismatch is logged. A blank snapshot
    /// name falls back to the catalog name.
    /// </summary>
    private static bool TryResolveReportContract(
        out MoonContractType type,
        out string displayName,
        out bool fromSnapshot)
    {
        if (_hasRoundStartContractSnapshot && _roundStartContractType != MoonContractType.None)
        {
            type = _roundStartContractType;
            displayName = string.IsNullOrWhiteSpace(_roundStartContractDisplayName)
                ? MoonContractCatalog.Get(type).DisplayName
                : _roundStartContractDisplayName;
            fromSnapshot = true;
            if (MoonContractState.GetCurrentContract() != type)
            {
                ContractsBootstrap.Log?.LogDebug(
                    $"[MoonContracts.ReportDiag] Using round-start contract snapshot for report capture: " +
                    $"type={type}, display='{displayName}', current={MoonContractState.GetCurrentContractDebugContext()}.");
            }

            return true;
        }

        type = MoonContractState.GetCurrentContract();
        fromSnapshot = false;
        if (type != MoonContractType.None)
        {
            displayName = MoonContractCatalog.Get(type).DisplayName;
            return true;
        }

        displayName = string.Empty;
        return false;
    }

    /// <summary>
    /// The no-contract name depends on whether the current level counts as a no-contract level; a
    /// missing StartOfRound passes a null level.
    /// </summary>
    private static string NoContractDisplayName()
    {
        var level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
        return MoonContractNoContractRule.Present(
                MoonContractType.None,
                MoonContractState.IsNoContractLevel(level))
            .DisplayName;
    }

    /// <summary>
    /// A contract with no objectives counts as complete; otherwise a single incomplete objective
    /// makes the result a failure.
    /// </summary>
    private static bool IsContractComplete(MoonContractType type)
    {
        var objectives = MoonContractState.GetObjectives(type);
        if (objectives.Count == 0)
        {
            return true;
        }

        foreach (var objective in objectives)
        {
            if (!objective.IsComplete)
            {
                return false;
            }
        }

        return true;
    }

    private static string DescribeRoundStartContractSnapshot()
    {
        if (!_hasRoundStartContractSnapshot)
        {
            return "<none>";
        }

        return $"type={_roundStartContractType}, display='{_roundStartContractDisplayName}'";
    }

    /// <summary>
    /// Records crew deaths on the pending outcome, capturing one first if needed. Inputs are
    /// normalised: playersDead -2, bodiesInsured 5 and playerCount 0 become 0, 0 and 1, and with 3
    /// dead and 5 insured, insured becomes 3.
    /// </summary>
    internal static void CaptureCrewLosses(int playersDead, int bodiesInsured, int playerCount, string reason)
    {
        if (!_hasPending)
        {
            CaptureCurrentOutcome(reason);
        }

        if (!_hasPending)
        {
            return;
        }

        _pending.CrewLossCaptured = true;
        _pending.CrewLossPlayersDead = Mathf.Max(0, playersDead);
        _pending.CrewLossBodiesInsured = Mathf.Clamp(bodiesInsured, 0, _pending.CrewLossPlayersDead);
        _pending.CrewLossPlayerCount = Mathf.Max(1, playerCount);
        // New crew data invalidates the sent report and the staged objective outcome. The effect
        // settlement is kept, so contract effects are not settled twice.
        _roundEndReportBroadcast = false;
        _outcomeStaged = false;
        ZENRIRIXCore.Modules.Quota.QuotaRolloverOutcomeStaging.Discard();
        QuotaOverhaulRules.RecordCurrentPlayerCountForMoon(_pending.CrewLossPlayerCount);
        // On a client, the host's figures then overwrite the crew numbers captured locally.
        MergeServerRoundEndReportIntoPending("crew losses captured");
    }

    /// <summary>
    /// Client-side receipt of the host's report. It is stored even with no pending outcome and
    /// merged once CaptureCurrentOutcome runs.
    /// </summary>
    internal static void ApplyServerRoundEndReport(QuotaRoundEndReport report)
    {
        _serverReport = report;
        _hasServerReport = true;

        // Clients whose ownership stamp says so adopt the host's revised
        // quota; the others keep their own.
        if (QuotaMathOwnership.ClientAppliesHostQuota(report.Ownership))
        {
            QuotaOverhaulRules.ApplyReplicatedQuota(
                report.RevisedQuota,
                "round-end report");
        }

        TelviVia.Bootstrap.ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.Quota] Received host round-end quota report: " +
            $"revisedQuota={report.RevisedQuota}, before={report.QuotaBeforeModifiers}, " +
            $"hasContract={report.HasContract}, completed={report.Completed}, " +
            $"reward={report.RewardAmount}, penalty={report.PenaltyAmount}, " +
            $"hazard={report.HazardPayAmount}, crewPenalty={report.CrewLossPenaltyAmount}, " +
            $"ownership={report.Ownership}, " +
            $"receipts={ContractEffectDisplay.Describe(report.Receipts)}, " +
            $"pendingCaptured={_hasPending}.");
        MergeServerRoundEndReportIntoPending("host round-end report received");
    }

    /// <summary>
    /// Overwrites the pending outcome with the host's settled figures. It needs both a stored
    /// report and a pending outcome and does nothing otherwise. Display names come from the local
    /// catalog, not from the report.
    /// </summary>
    private static void MergeServerRoundEndReportIntoPending(string reason)
    {
        if (!_hasServerReport || !_hasPending)
        {
            return;
        }

        var report = _serverReport;
        var reportType = MoonContractType.None;
        // A contract number the local enum does not define reads as no contract, and the outcome
        // then takes the no-contract name.
        if (report.HasContract &&
            Enum.IsDefined(typeof(MoonContractType), report.ContractType))
        {
            reportType = (MoonContractType)report.ContractType;
        }

        _pending.HasContract = report.HasContract && reportType != MoonContractType.None;
        _pending.Type = _pending.HasContract ? reportType : MoonContractType.None;
        _pending.DisplayName = _pending.HasContract
            ? MoonContractCatalog.Get(_pending.Type).DisplayName
            : NoContractDisplayName();
        _pending.Completed = report.Completed;
        _pending.RewardApplied = report.RewardApplied;
        _pending.RewardAmount = report.RewardAmount;
        _pending.PenaltyApplied = report.PenaltyApplied;
        _pending.PenaltyAmount = report.PenaltyAmount;
        _pending.QuotaBeforeModifiers = report.QuotaBeforeModifiers;
        _pending.NewQuota = report.NewQuota;
        _pending.DirectivePercent = report.DirectivePercent;
        _pending.RevisedQuota = report.RevisedQuota;
        // Marking hazard pay as checked and crew loss as applied stops ApplyHazardPayModifier and
        // ApplyCrewLossQuotaPenalty from acting again on top of the host's numbers.
        _pending.HazardPayChecked = true;
        _pending.HazardPayApplied = report.HazardPayApplied;
        // A blank weather name is shown as Eclipse; any other name is trimmed.
        _pending.HazardPayWeather =
            string.IsNullOrWhiteSpace(report.HazardPayWeather)
                ? "Eclipse"
                : report.HazardPayWeather.Trim();
        _pending.HazardPayPercent = report.HazardPayPercent;
        _pending.HazardPayAmount = report.HazardPayAmount;
        _pending.CrewLossCaptured = report.CrewLossCaptured;
        _pending.CrewLossApplied = true;
        _pending.CrewLossPlayersDead = report.CrewLossPlayersDead;
        _pending.CrewLossBodiesInsured = report.CrewLossBodiesInsured;
        _pending.CrewLossPlayerCount = report.CrewLossPlayerCount;
        _pending.CrewLossPenaltyFraction = report.CrewLossPenaltyFraction;
        _pending.CrewLossPenaltyAmount = report.CrewLossPenaltyAmount;
        _pending.Grade = report.Grade;
        _pending.SideObjectivesAvailable = report.SideObjectivesAvailable;
        _pending.SideObjectivesCompleted = report.SideObjectivesCompleted;
        ContractEffectDisplay.CopyEffectsFromReport(
            in report,
            out _pending.Ownership,
            out _pending.Receipts);

        TelviVia.Bootstrap.ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts.Quota] Merged host round-end report into pending outcome ({reason}): " +
            $"{DescribeOutcome(_pending)}.");
    }

    /// <summary>
    /// Host-side counterpart of the merge: copies the outcome into the network report. The
    /// exact-credit fields are always sent as false and 0, and ownership and receipts go through
    /// CopyEffectsToReport.
    /// </summary>
    private static QuotaRoundEndReport BuildRoundEndReport(Outcome outcome)
    {
        var report = new QuotaRoundEndReport
        {
            HasContract = outcome.HasContract,
            ContractType = (int)outcome.Type,
            Completed = outcome.Completed,
            RewardApplied = outcome.RewardApplied,
            RewardAmount = outcome.RewardAmount,
            UsesExactQuotaCredit = false,
            SuccessfulBurnValue = 0,
            PenaltyApplied = outcome.PenaltyApplied,
            PenaltyAmount = outcome.PenaltyAmount,
            QuotaBeforeModifiers = outcome.QuotaBeforeModifiers,
            NewQuota = outcome.NewQuota,
            DirectivePercent = outcome.DirectivePercent,
            RevisedQuota = outcome.RevisedQuota,
            HazardPayApplied = outcome.HazardPayApplied,
            HazardPayWeather = outcome.HazardPayWeather,
            HazardPayPercent = outcome.HazardPayPercent,
            HazardPayAmount = outcome.HazardPayAmount,
            CrewLossCaptured = outcome.CrewLossCaptured,
            CrewLossPlayersDead = outcome.CrewLossPlayersDead,
            CrewLossBodiesInsured = outcome.CrewLossBodiesInsured,
            CrewLossPlayerCount = outcome.CrewLossPlayerCount,
            CrewLossPenaltyFraction = outcome.CrewLossPenaltyFraction,
            CrewLossPenaltyAmount = outcome.CrewLossPenaltyAmount,
            Grade = outcome.Grade,
            SideObjectivesAvailable = outcome.SideObjectivesAvailable,
            SideObjectivesCompleted = outcome.SideObjectivesCompleted
        };
        ContractEffectDisplay.CopyEffectsToReport(ref report, outcome.Ownership, outcome.Receipts);
        return report;
    }

    /// <summary>
    /// Host settlement of the pending outcome, in this order: contract effects, hazard pay,
    /// crew-loss penalty, revised quota, objective staging, report broadcast. Each step has its own
    /// flag, so a repeated call only redoes what is still outstanding. Challenge files and a
    /// missing TimeOfDay or StartOfRound skip everything.
    /// </summary>
    internal static void ApplyEndOfRoundEffects(bool beforeQuotaRolloverCheck = false)
    {
        if (!_hasPending)
        {
            return;
        }

        var time = TimeOfDay.Instance;
        if (time == null || StartOfRound.Instance == null || StartOfRound.Instance.isChallengeFile)
        {
            return;
        }

        if (!QuotaOverhaulRules.IsServerRuntime())
        {
            // Clients apply no settlement: they adopt the host's quota
            // through the round-end report, so a client re-deriving a
            // modifier here would move the quota twice.
            MergeServerRoundEndReportIntoPending("client round end");
            return;
        }

        // A zero recorded at capture, for example when TimeOfDay was missing then, is replaced by
        // the live quota before any modifier moves it.
        if (_pending.QuotaBeforeModifiers <= 0)
        {
            _pending.QuotaBeforeModifiers = Mathf.Max(0, time.profitQuota);
        }

        if (_pending.HasContract)
        {
            // The flag that counts depends on the result: a completed contract checks the reward,
            // a failed one the penalty.
            bool contractEffectApplied = _pending.Completed
                ? _pending.RewardApplied
                : _pending.PenaltyApplied;
            if (!contractEffectApplied)
            {
                SettleContractEffects(beforeQuotaRolloverCheck);
            }
        }

        // Hazard pay runs before the crew penalty, so the penalty is a fraction of the already
        // reduced quota. For example, quota 300 with 10% hazard pay gives 270, and a 0.2 penalty
        // then adds 54, before ClampQuotaTarget.
        ApplyHazardPayModifier(time);
        ApplyCrewLossQuotaPenalty(time);

        // This overwrites any RevisedQuota set by the steps above. With the ownership stamp
        // yielded, the report shows the pre-modifier quota; otherwise it shows whatever the live
        // quota now is.
        _pending.RevisedQuota = _pending.Ownership.Yielded
            ? _pending.QuotaBeforeModifiers
            : Mathf.Max(0, time.profitQuota);

        if (!_outcomeStaged)
        {
            _outcomeStaged = true;
            // The net objective amount is reward minus penalty: a 120 reward gives 120, and an 80
            // penalty gives -80.
            ZENRIRIXCore.Modules.Quota.QuotaRolloverOutcomeStaging.ReportObjectiveOutcome(
                _pending.RewardAmount - _pending.PenaltyAmount,
                beforeQuotaRolloverCheck);
        }

        // Until a send succeeds, every call rebuilds the payload with a fresh grade and restarts
        // the thirty-second give-up window.
        if (!_roundEndReportBroadcast)
        {
            ApplyHostGrade();
            _roundEndReportPayload = BuildRoundEndReport(_pending);
            _hasRoundEndReportPayload = true;
            _nextRoundEndBroadcastRetryAt = 0f;
            _roundEndBroadcastGiveUpAt = Time.realtimeSinceStartup + RoundEndBroadcastRetryWindowSeconds;
            TryBroadcastRoundEndReport("round end");
        }
    }

    // The contract's quota direction follows the pending Completed flag. The
    // first call settles the effect plan; a repeated call reads the settlement
    // already made instead of applying it again.
    private static void SettleContractEffects(bool paysRewardXp)
    {
        ContractEffectDirection direction = _pending.Completed
            ? ContractEffectDirection.Completed
            : ContractEffectDirection.Failed;
        // EffectSettlement persists across repeated calls for one outcome. The plan is fetched and
        // settled only while it is unsettled, and KeepOwed runs only on that first pass.
        bool firstSettlement = !EffectSettlement.IsSettled;
        ContractEffectApplication application = firstSettlement
            ? EffectSettlement.Settle(
                MoonContractState.GetContractEffectPlanForCurrentMoon(
                    direction,
                    _pending.Ownership.Yielded),
                _pending.Ownership.MathOn,
                ContractEffectRuntime.NewActionPrefix(direction),
                ContractEffectRuntime.Host(paysRewardXp))
            : EffectSettlement.Application;
        if (firstSettlement)
        {
            ContractEffectRuntime.KeepOwed(application);
        }

        // A completed contract records QuotaReduced as its reward, and a failed one records
        // QuotaIncreased as its penalty; a negative QuotaAfter is raised to 0.
        int revisedQuota = Mathf.Max(0, application.QuotaAfter);
        if (direction == ContractEffectDirection.Completed)
        {
            _pending.RewardApplied = true;
            _pending.RewardAmount = application.QuotaReduced;
        }
        else
        {
            _pending.PenaltyApplied = true;
            _pending.PenaltyAmount = application.QuotaIncreased;
        }

        _pending.NewQuota = revisedQuota;
        _pending.RevisedQuota = revisedQuota;
        _pending.DirectivePercent = application.DirectivePercent;
        _pending.Receipts = application.Receipts;
        if (!firstSettlement)
        {
            return;
        }

        ContractsBootstrap.Log?.LogInfo(direction == ContractEffectDirection.Completed
            ? $"[MoonContracts] {_pending.DisplayName} completed - {application.Receipts.Length} reward effect(s), quota reduced by ${application.QuotaReduced} to ${revisedQuota}."
            : $"[MoonContracts] {_pending.DisplayName} failed - {application.Receipts.Length} penalty effect(s), quota increased by ${application.QuotaIncreased} to ${revisedQuota}.");
        // ActionIds may be shorter than Receipts; a receipt without a matching id is logged with
        // '?'.
        for (int i = 0; i < application.Receipts.Length; i++)
        {
            string actionId = i < application.ActionIds.Length
                ? application.ActionIds[i]
                : "?";
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Effects] {actionId}: " +
                ContractEffectText.Format(application.Receipts[i]));
        }
    }

    /// <summary>
    /// Retry driver for the round-end report send. Tries are spaced by
    /// RoundEndBroadcastRetryIntervalSeconds of real time, and the give-up check runs only after a
    /// failed try. For example, a payload built at t=100 is dropped on the first failure at or
    /// after t=130.
    /// </summary>
    internal static void TickPendingRoundEndBroadcast()
    {
        if (!_hasRoundEndReportPayload || _roundEndReportBroadcast)
        {
            return;
        }

        float now = Time.realtimeSinceStartup;
        // After a build, _nextRoundEndBroadcastRetryAt is 0, so the first tick tries at once.
        if (now < _nextRoundEndBroadcastRetryAt)
        {
            return;
        }

        _nextRoundEndBroadcastRetryAt = now + RoundEndBroadcastRetryIntervalSeconds;
        if (TryBroadcastRoundEndReport("retry"))
        {
            return;
        }

        if (now >= _roundEndBroadcastGiveUpAt)
        {
            _hasRoundEndReportPayload = false;
            _roundEndReportPayload = default;
            TelviVia.Bootstrap.ContractsBootstrap.Log?.LogWarning(
                "[MoonContracts.Quota] Gave up mirroring the round-end quota report; " +
                "clients keep their last synced quota.");
        }
    }

    /// <summary>
    /// Returns true when nothing is waiting, so an already sent or dropped payload counts as done.
    /// On success the payload is released, and the sent flag blocks rebuilding until a capture
    /// resets it.
    /// </summary>
    private static bool TryBroadcastRoundEndReport(string reason)
    {
        if (!_hasRoundEndReportPayload)
        {
            return true;
        }

        if (!QuotaSyncNetwork.BroadcastRoundEndReport(_roundEndReportPayload))
        {
            TelviVia.Bootstrap.ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts.Quota] Round-end quota report not mirrored yet ({reason}); will retry.");
            return false;
        }

        _roundEndReportBroadcast = true;
        _hasRoundEndReportPayload = false;
        _roundEndReportPayload = default;
        return true;
    }

    /// <summary>
    /// Host-only, and once per round until DiscardStaleRoundEndState resets the flag. Example: the
    /// networked objective revealed but not done, plus an active and searched crashed ship, give
    /// available 2 and completed 1. A networked objective that is neither revealed nor completed is
    /// not counted.
    /// </summary>
    internal static void CaptureSideObjectiveSnapshot(string reason)
    {
        if (_hasSideObjectiveSnapshot || !QuotaOverhaulRules.IsServerRuntime())
        {
            return;
        }

        int available = 0;
        int completed = 0;

        // Optional objectives: the networked side objective plus the
        // crashed ship.
        SideObjectiveSnapshot wesley = SideObjectiveNetwork.Current;
        if (wesley.HasObjective)
        {
            // Counted once it has been revealed or completed.
            if (wesley.Revealed || wesley.Completed)
            {
                available++;
                if (wesley.Completed)
                {
                    completed++;
                }
            }
        }

        if (CodeRebirthCrashedShipObjectiveState.IsActive)
        {
            available++;
            if (CodeRebirthCrashedShipObjectiveState.IsSearched)
            {
                completed++;
            }
        }

        _hasSideObjectiveSnapshot = true;
        _sideObjectivesAvailable = available;
        _sideObjectivesCompleted = completed;
        ContractsBootstrap.Log?.LogDebug(
            $"[MoonContracts.ReportDiag] Captured optional objectives: " +
            $"completed={completed}, available={available}, " +
            $"wesley={wesley.Source}:{wesley.Entry} " +
            $"(revealed={wesley.Revealed}, completed={wesley.Completed}), " +
            $"crashedShip={CodeRebirthCrashedShipObjectiveState.IsActive} ({reason}).");
    }

    // The host computes the grade once, from the round's scrap, crew losses,
    // contract result and optional objectives; clients receive it on the
    // round-end report.
    private static void ApplyHostGrade()
    {
        // The side-objective counts are copied first, so a round with no snapshot is graded with 0
        // of 0. A missing RoundManager means 0 scrap collected out of 0.
        _pending.SideObjectivesAvailable = _sideObjectivesAvailable;
        _pending.SideObjectivesCompleted = _sideObjectivesCompleted;
        RoundManager? round = RoundManager.Instance;
        StartOfRound? start = StartOfRound.Instance;
        PerformanceReportContractResult result = !_pending.HasContract
            ? PerformanceReportContractResult.None
            : _pending.Completed
                ? PerformanceReportContractResult.Success
                : PerformanceReportContractResult.Failure;
        char grade = PerformanceReportGrade.Compute(
            round != null ? round.scrapCollectedInLevel : 0,
            round != null ? round.totalScrapValueInLevel : 0f,
            _pending.CrewLossPlayerCount,
            _pending.CrewLossPlayersDead,
            start != null && start.allPlayersDead,
            result,
            _pending.SideObjectivesAvailable,
            _pending.SideObjectivesCompleted);
        _pending.Grade = grade.ToString();
    }

    /// <summary>
    /// Lowers the live quota by a percentage when HazardPayRule.Pays allows it. For example, quota
    /// 300 at 10% gives ceil(30) = 30 and a target of 270, while quota 50 at 1% gives ceil(0.5) =
    /// 1. Any positive percent on a positive quota takes at least 1.
    /// </summary>
    private static void ApplyHazardPayModifier(TimeOfDay time)
    {
        if (_pending.HazardPayChecked
            || !HazardPayRule.Pays(_pending.HasContract, _pending.Completed, _pending.Ownership.MathOn))
        {
            return;
        }

        // Marked before the percent lookup, so a level without hazard pay is not asked again for
        // this outcome.
        _pending.HazardPayChecked = true;

        StartOfRound? start = StartOfRound.Instance;
        if (!QuotaOverhaulRules.TryGetHazardPayPercent(
                start != null ? start.currentLevel : null,
                out int percent,
                out string weather))
        {
            return;
        }

        int quotaBefore = Mathf.Max(0, time.profitQuota);
        int marginAmount = quotaBefore > 0 && percent > 0
            ? Mathf.Max(1, Mathf.CeilToInt(quotaBefore * (percent / 100f)))
            : 0;
        int revisedQuota = QuotaOverhaulRules.ClampQuotaTarget(
            quotaBefore - marginAmount,
            "hazard pay");
        // This changes the live quota on the host. Clients never reach this step and take the
        // host's RevisedQuota from the report instead, when their ownership stamp allows it.
        time.profitQuota = revisedQuota;
        time.UpdateProfitQuotaCurrentTime();

        _pending.HazardPayApplied = true;
        _pending.HazardPayWeather = string.IsNullOrWhiteSpace(weather) ? "Eclipse" : weather.Trim();
        _pending.HazardPayPercent = percent;
        _pending.HazardPayAmount = marginAmount;
        _pending.RevisedQuota = revisedQuota;

        TelviVia.Bootstrap.ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts] Hazard Pay ({_pending.HazardPayWeather}) reduced quota by ${marginAmount} to ${revisedQuota}.");
    }

    /// <summary>
    /// Raises the quota for dead crew, only with ownership math on and crew losses captured. The
    /// fraction comes from deaths, insured bodies and crew size, then passes through a modifier.
    /// For example, quota 400 at 0.15 gives 60 and a target of 460, and quota 100 at 0.001 gives
    /// ceil(0.1) = 1.
    /// </summary>
    private static void ApplyCrewLossQuotaPenalty(TimeOfDay time)
    {
        if (_pending.CrewLossApplied || !_pending.CrewLossCaptured || !_pending.Ownership.MathOn)
        {
            return;
        }

        _pending.CrewLossApplied = true;

        float penaltyFraction = QuotaOverhaulRules.CalculateDeathPenaltyFraction(
            _pending.CrewLossPlayersDead,
            _pending.CrewLossBodiesInsured,
            _pending.CrewLossPlayerCount);
        penaltyFraction = QuotaOverhaulRules.ApplyDeathPenaltyFractionModifier(penaltyFraction);
        _pending.CrewLossPenaltyFraction = penaltyFraction;

        int quotaBefore = Mathf.Max(0, time.profitQuota);
        int penaltyAmount = quotaBefore > 0 && penaltyFraction > 0f
            ? Mathf.Max(1, Mathf.CeilToInt(quotaBefore * penaltyFraction))
            : 0;

        // With no penalty the quota is not moved but is still recorded as revised, and
        // CrewLossPenaltyAmount stays as it was.
        if (penaltyAmount <= 0)
        {
            _pending.RevisedQuota = quotaBefore;
            return;
        }

        int revisedQuota = QuotaOverhaulRules.ClampQuotaTarget(
            quotaBefore + penaltyAmount,
            "crew loss penalty");
        time.profitQuota = revisedQuota;
        time.UpdateProfitQuotaCurrentTime();

        _pending.CrewLossPenaltyAmount = penaltyAmount;
        _pending.RevisedQuota = revisedQuota;

        TelviVia.Bootstrap.ContractsBootstrap.Log?.LogInfo(
            $"[MoonContracts] Crew losses increased quota by ${penaltyAmount} to ${revisedQuota}.");
    }

    /// <summary>
    /// Called when the report path may have ended unfinished. It acts only on a pending contract
    /// outcome with no live retry; a pending no-contract outcome is left as it is.
    /// </summary>
    internal static void SettleReportLeftPending()
    {
        if (!_hasPending || !_pending.HasContract)
        {
            return;
        }

        // The retry coroutine is still running on a live HUD; it settles the
        // outcome itself when it finishes.
        if (_performanceReportApplyCoroutine != null && _performanceReportApplyHost != null)
        {
            return;
        }

        // A level with planetHasTime false is treated as having no end-of-round report to fill in.
        var level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;

        if (_performanceReportApplyCoroutine == null && level != null && !level.planetHasTime)
        {
            // A moon without time shows no end-of-round report, so there is
            // nothing to fill in; the outcome is dropped with an info line.
            if (LogGate.Once(
                    $"Contracted.Report.noEndOfRoundScreen.{_outcomeSerial}",
                    LogScope.Restage))
            {
                ContractsBootstrap.Log?.LogInfo(
                    $"[MoonContracts.Report] No performance report for {_pending.DisplayName} on " +
                    $"{level.PlanetName}: this moon shows no end-of-round report; the host settled " +
                    "the contract's result without it.");
            }
            ClearPendingOutcome();
            return;
        }

        // A report that was expected but never filled is not silent.
        SettleUnfilledReport(
            _performanceReportApplyCoroutine != null
                ? HudClosedCause
                : "the game never asked for the report");
    }

    /// <summary>
    /// Drops a pending outcome the player never saw applied, logging why the
    /// report was not filled in.
    /// </summary>
    private static void SettleUnfilledReport(string cause)
    {
        if (!_hasPending)
        {
            return;
        }

        var lost = _pending;
        // A no-contract outcome whose quota did not move is dropped silently: with 300 before and
        // 300 revised nothing is logged, while 300 before and 330 revised gives the warning.
        if (lost.HasContract || lost.RevisedQuota != lost.QuotaBeforeModifiers)
        {
            // Keyed by the outcome serial, so each outcome logs at most once.
            if (LogGate.Once(
                    $"Contracted.Report.unfilled.{_outcomeSerial}",
                    LogScope.Restage))
            {
                string what = lost.HasContract
                    ? lost.DisplayName
                    : "a round without a contract";
                string moon = StartOfRound.Instance?.currentLevel?.PlanetName
                    ?? "an unknown moon";
                ContractsBootstrap.Log?.LogWarning(
                    $"[MoonContracts.Report] Performance report not filled in for {what} on {moon}: {cause}; this round's contract result and quota change are not shown; check for another mod that changes the end-of-round screen, and that every player runs the host's Contracted version.");
            }
        }

        ClearPendingOutcome();
    }

    /// <summary>
    /// The report delay starts only for an outcome that will render, so a round with nothing to
    /// show keeps the normal end-of-round screen.
    /// </summary>
    internal static void BeginPerformanceReportDelayIfNeeded(HUDManager hud, string reason)
    {
        if (hud == null || !_hasPending || !ShouldRenderPerformanceReport(_pending))
        {
            return;
        }

        ContractPerformanceReportUi.BeginPerformanceReportDelay(
            hud,
            reason,
            DescribeOutcome(_pending));
    }

    /// <summary>
    /// Entry point when the end-of-round screen asks for the report. At most one retry coroutine is
    /// kept: a repeat request on the same HUD is ignored, and a request on a different HUD stops
    /// the old one first.
    /// </summary>
    internal static void QueuePerformanceReportApply(HUDManager hud)
    {
        if (hud == null)
        {
            ContractsBootstrap.Log?.LogDebug("[MoonContracts.ReportDiag] QueuePerformanceReportApply skipped: hud=null.");
            SettleUnfilledReport("the end-of-round screen was missing when the report was asked for");
            return;
        }

        if (!_hasPending)
        {
            ContractsBootstrap.Log?.LogDebug("[MoonContracts.ReportDiag] QueuePerformanceReportApply has no pending report; restoring vanilla report UI.");
            ContractPerformanceReportUi.Restore(hud);
            ContractPerformanceReportUi.CancelPerformanceReportDelay(hud, "queue requested with no pending report");
            return;
        }

        if (_performanceReportApplyCoroutine != null && _performanceReportApplyHost == hud)
        {
            ContractsBootstrap.Log?.LogDebug("[MoonContracts.ReportDiag] QueuePerformanceReportApply skipped: retry coroutine already running.");
            return;
        }

        if (_performanceReportApplyCoroutine != null && _performanceReportApplyHost != null)
        {
            ContractsBootstrap.Log?.LogDebug("[MoonContracts.ReportDiag] QueuePerformanceReportApply stopping previous retry coroutine on old HUD host.");
            HUDManager oldHost = _performanceReportApplyHost;
            // The host slot is emptied before the stop and then set to the new HUD, so the old
            // run's ownership check in its finally block no longer matches.
            _performanceReportApplyHost = null;
            oldHost.StopCoroutine(_performanceReportApplyCoroutine);
            ContractPerformanceReportUi.DiscardStagedAssemblyFor(
                oldHost,
                "retry moved to a new HUD host");
        }

        ContractsBootstrap.Log?.LogDebug(
            $"[MoonContracts.ReportDiag] QueuePerformanceReportApply queued: pending={DescribeOutcome(_pending)}.");

        // Hold the report screen open while the report is filled in.
        BeginPerformanceReportDelayIfNeeded(hud, "performance report apply queued");
        ContractPerformanceReportUi.CloseReportWindow();
        _performanceReportApplyHost = hud;
        _performanceReportApplyCoroutine = hud.StartCoroutine(ApplyToPerformanceReportWhenReady(hud));
    }

    /// <summary>
    /// Tries to fill in the report once per frame, starting after one end of frame. A NotReady
    /// result spends one of 90 attempts, while InProgress waits a frame without spending one.
    /// Unless the report was applied, the finally block cancels the delay and discards staged rows;
    /// it clears the shared fields only if this run still owns the host slot.
    /// </summary>
    private static IEnumerator ApplyToPerformanceReportWhenReady(HUDManager hud)
    {
        bool applied = false;
        bool delayCanceled = false;
        string failureReason = "the report stopped before it was filled in";
        try
        {
            yield return new WaitForEndOfFrame();

            const int maxAttempts = 90;
            int pendingFrames = 0;
            bool stopped = false;
            string? notReadyCause = null;
            int attempt = 0;
            while (attempt < maxAttempts)
            {
                if (hud == null)
                {
                    ContractsBootstrap.Log?.LogDebug(
                        $"[MoonContracts.ReportDiag] Retry coroutine stopped at attempt {attempt}: hud=null.");
                    failureReason = HudClosedCause;
                    break;
                }

                // Only the first and the last failing attempts are logged.
                bool loggedAttempt = attempt == maxAttempts - 1;
                PerformanceReportApplyResult applyResult;
                try
                {
                    applyResult = TryApplyToPerformanceReport(hud, out notReadyCause);
                }
                catch (Exception exception)
                {
                    // An exception ends the retry at once, and its type and message become the
                    // logged cause.
                    failureReason = $"filling it in threw {exception.GetType().Name}: {exception.Message}";
                    stopped = true;
                    break;
                }

                if (applyResult == PerformanceReportApplyResult.Applied)
                {
                    applied = true;
                    ContractsBootstrap.Log?.LogDebug(
                        $"[MoonContracts.ReportDiag] Retry coroutine applied report at attempt {attempt + 1}/{maxAttempts}.");
                    break;
                }

                if (applyResult == PerformanceReportApplyResult.InProgress)
                {
                    pendingFrames++;
                    if (pendingFrames >= 12)
                    {
                        // A stage stuck in progress for twelve straight frames
                        // gives up instead of holding the report open.
                        failureReason =
                            $"it was still being built after {pendingFrames} frames";
                        ContractPerformanceReportUi.DiscardStagedAssemblyFor(
                            hud,
                            "assembly frame budget spent");
                        ContractPerformanceReportUi.CancelPerformanceReportDelay(
                            hud,
                            "performance report assembly never finished");
                        delayCanceled = true;
                        stopped = true;
                        break;
                    }

                    // The rows finish building over a few frames; wait a
                    // frame without spending an attempt.
                    yield return null;
                    continue;
                }

                // A NotReady result breaks any run of in-progress frames, so the twelve-frame
                // limit counts consecutive frames only.
                pendingFrames = 0;
                if (attempt == 0 || loggedAttempt)
                {
                    ContractsBootstrap.Log?.LogDebug(
                        $"[MoonContracts.ReportDiag] Retry coroutine attempt {attempt + 1}/{maxAttempts} did not apply report.");
                }

                attempt++;
                yield return null;
            }

            // Reached after running out of attempts or losing the HUD. With the HUD alive and the
            // outcome still pending, the last not-ready cause is reported; otherwise the delay is
            // cancelled if nothing was applied.
            if (!stopped)
            {
                if (hud != null && _hasPending)
                {
                    failureReason = notReadyCause ?? "the end-of-round screen never became ready";
                    ContractPerformanceReportUi.CancelPerformanceReportDelay(
                        hud,
                        "performance report hierarchy never ready");
                    delayCanceled = true;
                }
                else if (!applied)
                {
                    ContractPerformanceReportUi.CancelPerformanceReportDelay(
                        hud,
                        "performance report retry stopped before apply");
                    delayCanceled = true;
                }
            }
        }
        finally
        {
            // delayCanceled stops a second cancel for the same run.
            if (!applied && !delayCanceled)
            {
                ContractPerformanceReportUi.CancelPerformanceReportDelay(
                    hud,
                    "performance report apply aborted");
            }

            if (!applied)
            {
                ContractPerformanceReportUi.DiscardStagedAssemblyFor(
                    hud,
                    "performance report retry ended");
            }

            ContractPerformanceReportUi.CloseReportWindow();

            // A run stopped or replaced by QueuePerformanceReportApply or AbandonPerformanceReport
            // no longer owns the slot, so it leaves the newer state alone and settles nothing.
            if (ReferenceEquals(_performanceReportApplyHost, hud))
            {
                _performanceReportApplyCoroutine = null;
                _performanceReportApplyHost = null;
                if (!applied)
                {
                    SettleUnfilledReport(failureReason);
                }
            }
        }
    }

    /// <summary>
    /// One fill-in attempt. Applied also covers the cases with nothing to show, after which the
    /// pending outcome is gone. NotReady sets notReadyCause, and InProgress keeps the built rows in
    /// _stagedReport for the next frame.
    /// </summary>
    private static PerformanceReportApplyResult TryApplyToPerformanceReport(HUDManager hud, out string? notReadyCause)
    {
        notReadyCause = null;
        if (hud == null)
        {
            ContractsBootstrap.Log?.LogDebug("[MoonContracts.ReportDiag] TryApplyToPerformanceReport skipped: hud=null.");
            notReadyCause = HudClosedCause;
            return PerformanceReportApplyResult.NotReady;
        }

        if (!_hasPending)
        {
            ContractsBootstrap.Log?.LogDebug("[MoonContracts.ReportDiag] TryApplyToPerformanceReport has no pending report; restoring vanilla report UI.");
            ContractPerformanceReportUi.Restore(hud);
            ContractPerformanceReportUi.CancelPerformanceReportDelay(hud, "try apply with no pending report");
            return PerformanceReportApplyResult.Applied;
        }

        // A client waits for the host's report rather than showing figures derived locally; the
        // host goes on with its own outcome.
        if (!_hasServerReport && !QuotaOverhaulRules.IsServerRuntime())
        {
            notReadyCause = "the host's round-end report never reached this player";
            return PerformanceReportApplyResult.NotReady;
        }

        // Merged again here so the host's latest figures win even if they arrived after capture;
        // on the host, with no stored report, this does nothing.
        MergeServerRoundEndReportIntoPending("performance report apply");

        Outcome outcome = _pending;
        if (!ShouldRenderPerformanceReport(outcome))
        {
            ContractsBootstrap.Log?.LogDebug(
                $"[MoonContracts.ReportDiag] Performance report injection skipped: no visible contract/quota modifier. pending={DescribeOutcome(outcome)}.");
            ContractPerformanceReportUi.Restore(hud);
            ContractPerformanceReportUi.CancelPerformanceReportDelay(hud, "pending report skipped");
            ClearPendingOutcome();
            ClearRoundStartContractSnapshot("performance report skipped");
            return PerformanceReportApplyResult.Applied;
        }

        ContractPerformanceReportData? data = _stagedReport;
        double assemblyMs = 0d;
        // Rows are rebuilt unless staged rows exist for this same HUD, and reused rows report 0 ms
        // of assembly time.
        if (data == null || !ContractPerformanceReportUi.IsStagedAssemblyFor(hud, data))
        {
            long assemblyStarted = PerformanceReportAssemblyTiming.Now();
            data = BuildPerformanceReportData(outcome);
            assemblyMs = PerformanceReportAssemblyTiming.MillisecondsSince(assemblyStarted);
            ContractsBootstrap.Log?.LogDebug(
                $"[MoonContracts.ReportDiag] TryApplyToPerformanceReport attempting: pending={DescribeOutcome(outcome)}, reportTitle='{data.Title}', directive={DescribeBox(data.Directive)}, crew={DescribeBox(data.CrewLosses)}, quota={DescribeBox(data.RevisedQuota)}.");
        }

        PerformanceReportApplyResult applyResult =
            ContractPerformanceReportUi.TryApplyStage(
                hud,
                data,
                assemblyMs);
        // Rows are kept only while the stage is in progress; any other result drops them, so the
        // next attempt builds afresh.
        _stagedReport = applyResult == PerformanceReportApplyResult.InProgress ? data : null;
        if (applyResult == PerformanceReportApplyResult.NotReady)
        {
            ContractsBootstrap.Log?.LogDebug(
                "[MoonContracts.ReportDiag] TryApplyToPerformanceReport UI apply returned false.");
            notReadyCause = ContractPerformanceReportUi.NotReadyCause;
            return applyResult;
        }

        if (applyResult == PerformanceReportApplyResult.InProgress)
        {
            return applyResult;
        }

        // Clearing the outcome and the snapshot marks this round's report as done, so
        // SettleReportLeftPending finds nothing to drop.
        ClearPendingOutcome();

        ClearRoundStartContractSnapshot("performance report applied");

        ContractsBootstrap.Log?.LogDebug(
            outcome.HasContract
                ? $"[MoonContracts] Injected {outcome.DisplayName} result into performance report."
                : "[MoonContracts] Injected quota overhaul details into performance report.");
        return PerformanceReportApplyResult.Applied;
    }

    /// <summary>
    /// The salvage flag is raised only for a contract-less outcome with the report stamp on and the
    /// catalog's no-contract name; ContractEffectDisplay makes the rest of the decision.
    /// </summary>
    private static bool ShouldRenderPerformanceReport(Outcome outcome)
    {
        return ContractEffectDisplay.ShouldRenderPerformanceReport(
            outcome.Ownership,
            outcome.HasContract,
            outcome.Ownership.ReportOn && !outcome.HasContract && ShouldRenderSalvagePerformanceReport(outcome),
            outcome.HazardPayApplied,
            outcome.CrewLossPenaltyAmount,
            outcome.CrewLossPlayersDead,
            outcome.Receipts);
    }

    /// <summary>
    /// True for a contract-less outcome that carries the catalog's no-contract
    /// display name.
    /// </summary>
    private static bool ShouldRenderSalvagePerformanceReport(Outcome outcome)
    {
        // The comparison ignores case, so a name that differs from the catalog's only in case
        // still matches.
        return !outcome.HasContract
            && string.Equals(
                outcome.DisplayName,
                MoonContractCatalog.Get(MoonContractType.None).DisplayName,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Log text only; the same outcome fields are shown whether or not there is a contract.
    /// </summary>
    private static string DescribeOutcome(Outcome outcome)
    {
        return
            $"hasContract={outcome.HasContract}, display='{outcome.DisplayName}', completed={outcome.Completed}, " +
            $"rewardApplied={outcome.RewardApplied}, penaltyApplied={outcome.PenaltyApplied}, " +
            $"reward={outcome.RewardAmount}, " +
            $"penalty={outcome.PenaltyAmount}, quotaBefore={outcome.QuotaBeforeModifiers}, revisedQuota={outcome.RevisedQuota}, " +
            $"hazardApplied={outcome.HazardPayApplied}, crewPenalty={outcome.CrewLossPenaltyAmount}, " +
            $"ownership={outcome.Ownership}, grade={outcome.Grade ?? "<none>"}, " +
            $"sideObjectives={outcome.SideObjectivesCompleted}/{outcome.SideObjectivesAvailable}, " +
            "receipts=" + ContractEffectDisplay.Describe(outcome.Receipts);
    }

    private static string DescribeBox(ContractPerformanceReportBox? box)
    {
        if (box == null)
        {
            return "<null>";
        }

        // ValueOverride wins over the amount, and a negative Amount prints as $0.
        string value = string.IsNullOrWhiteSpace(box.ValueOverride)
            ? $"${Mathf.Max(0, box.Amount)}"
            : box.ValueOverride;
        return $"[{box.Heading}|{box.Detail}|{value}|animate={box.Animate}]";
    }

    /// <summary>
    /// Example: a failed contract named Deep Haul gives 'DEEP HAUL · FAILURE'; a contract-less
    /// outcome gets the plain title whatever its result.
    /// </summary>
    private static string BuildPerformanceReportTitle(Outcome outcome)
    {
        if (!outcome.HasContract)
        {
            return "PERFORMANCE REPORT";
        }

        string contractName = outcome.DisplayName.ToUpperInvariant();
        if (!outcome.Completed)
        {
            return $"{contractName} · FAILURE";
        }

        return $"{contractName} · SUCCESSFUL";
    }

    // Builds the rows the End of Round Performance Report shows from the
    // outcome captured at round end and the host-settled effect fields.
    private static ContractPerformanceReportData BuildPerformanceReportData(Outcome outcome)
    {
        bool hasContract = outcome.HasContract;
        bool completed = outcome.Completed;

        // The title and directive follow HasContract and Completed. The quota cell shows the move
        // from QuotaBeforeModifiers to RevisedQuota, both of which come from the host's report on
        // a client.
        return new ContractPerformanceReportData
        {
            Title = BuildPerformanceReportTitle(outcome),
            HasContract = hasContract,
            Completed = completed,

            Directive = PerformanceReportCells.Contract(hasContract, completed),
            CrewLosses = PerformanceReportCells.Casualties(outcome.CrewLossPlayersDead),
            PlayerNotes = MoonContractRoundStats.BuildPlayerNotes(
                outcome.Type,
                completed,
                outcome.CrewLossPlayersDead,
                outcome.RevisedQuota),

            GradeOverride = outcome.Grade,
            FooterLines = PerformanceReportCells.FooterLines(
                outcome.SideObjectivesAvailable,
                outcome.SideObjectivesCompleted,
                ContractEffectDisplay.ReceiptLines(outcome.Receipts)),
            RevisedQuota = PerformanceReportCells.Quota(
                outcome.QuotaBeforeModifiers,
                outcome.RevisedQuota)
        };
    }

    /// <summary>
    /// True from capture until the outcome is cleared, and also while the retry coroutine field is
    /// set, even after the outcome is gone.
    /// </summary>
    internal static bool IsPerformanceReportPendingOrApplying =>
        _hasPending || _performanceReportApplyCoroutine != null;

    // A display snapshot shaped like a captured round, built from a preview
    // sample for the report preview. Not used by the production report path.
    internal static ContractPerformanceReportData BuildPreviewReportData(
        PerformanceReportPreviewSample sample,
        int slotCount)
    {
        // Only the fields read by the title and directive cells are set; the sample supplies
        // everything else directly.
        var outcome = new Outcome
        {
            HasContract = true,
            DisplayName = sample.ContractName,
            Completed = true
        };

        // One entry per crew slot, with none when slotCount is negative. Rows outside 0 to
        // slotCount-1 are ignored, and a later row for the same slot replaces an earlier one.
        var crewEntries = new IReadOnlyList<PerformanceReportNoteEntry>?[Mathf.Max(0, slotCount)];
        foreach (var row in sample.Rows)
        {
            if (row.Slot >= 0 && row.Slot < crewEntries.Length)
            {
                crewEntries[row.Slot] = row.XpNoteCandidates;
            }
        }

        return new ContractPerformanceReportData
        {
            Title = BuildPerformanceReportTitle(outcome),
            HasContract = outcome.HasContract,
            Completed = outcome.Completed,

            Directive = PerformanceReportCells.Contract(outcome.HasContract, outcome.Completed),
            CrewLosses = PerformanceReportCells.Casualties(sample.PlayersDead),
            RevisedQuota = PerformanceReportCells.Quota(
                sample.QuotaBeforeModifiers,
                sample.RevisedQuota),
            PlayerNotes = sample.BuildPlayerNotes(slotCount),

            // The preview has no settled outcome, so the sample's own grade
            // stands in.
            GradeOverride = sample.Grade,
            FooterLines = PerformanceReportCells.FooterLines(
                sample.SideObjectivesAvailable,
                sample.SideObjectivesCompleted,
                sample.FooterReceiptLines),

            IsPreview = true,
            PreviewXpNoteCandidates = crewEntries
        };
    }

}
