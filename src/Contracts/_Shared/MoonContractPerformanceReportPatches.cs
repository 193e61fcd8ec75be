/*
 * Harmony patches that order the end-of-round screens and run the per-frame contract runtime. The
 * FillEndGameStats prefix settles the round outcome and effects before the vanilla stats fill. Its
 * postfixes then hold the days-left popup, open a new stats epoch and queue the report. The
 * days-left popup, the XP display (vanilla SetPlayerLevel or the ZENRIRIXUpgrades ShowRoundXp) and
 * the penalty animation trigger are each intercepted, queued in ContractPerformanceReportUi state
 * or a replay gate, and later re-invoked through the same patched methods, which let the call
 * through at that point. The rest patches dropship delivery, RoundManager.Update (ten isolated,
 * timed runtime steps), enemy hit and kill stats, and a spawn guard.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using TelviVia.Contracts.Lgu;
using TelviVia.Contracts.ObjectiveHints;
using TelviVia.Contracts.ShadowRaid;
using TelviVia.Escalations.BlacksiteRetrieval;
using TelviVia.Escalations._Shared;
using TelviVia.Facility.Interior.Placement.Authored;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// Two patches share this method: the prefix runs before vanilla fills the stats panel, and the
/// postfix runs after it.
/// </summary>
[HarmonyPatch(typeof(HUDManager), nameof(HUDManager.FillEndGameStats))]
internal static class MoonContractPrePerformanceReportPatch
{
    /// <summary>
    /// HarmonyAfter on this GUID orders the postfix after any postfix that plugin places on
    /// FillEndGameStats.
    /// </summary>
    private const string CoronerPluginGuid = "com.elitemastereric.coroner";

    [HarmonyPrefix]
    private static void Prefix(HUDManager __instance)
    {
        // Apply is retried here because an earlier Apply may not have found ShowRoundXp. Once
        // IsApplied is true, or if no Harmony instance was ever passed in, this does nothing.
        MoonContractUpgradesXpUiDelayPatch.RetryApplyIfNeeded();
        MoonContractRoundEndState.CaptureCurrentOutcomeIfMissing("fill endgame stats");
        // The outcome is captured before end-of-round effects run, and only if none was recorded
        // yet, so repeated calls keep the first captured outcome.
        MoonContractRoundEndState.ApplyEndOfRoundEffects(false);
        MoonContractRoundEndState.BeginPerformanceReportDelayIfNeeded(
            __instance,
            "fill endgame stats prefix");
    }

    [HarmonyPostfix]
    [HarmonyAfter(CoronerPluginGuid)]
    private static void Postfix(HUDManager __instance)
    {
        // The days-left popup is held here and is only released later through ReleaseShipReadyHold
        // with the current real time.
        MoonContractDaysLeftDelayPatch.HoldUntilShipReady();
        ContractPerformanceReportUi.CaptureForeignPlayerNotes(__instance);
        ContractPerformanceReportUi.BeginEndgameStatsEpoch();
        // Queued last, after the foreign notes are captured and the new epoch begins, so the
        // queued apply works on this round's state.
        MoonContractRoundEndState.QueuePerformanceReportApply(__instance);
    }
}

[HarmonyPatch(typeof(HUDManager), nameof(HUDManager.DisplayDaysLeft))]
internal static class MoonContractDaysLeftDelayPatch
{
    /// <summary>
    /// The gate logs through the contract logger; while that logger is null, its messages are
    /// dropped.
    /// </summary>
    private static readonly DaysLeftPopupReplayGate ReplayGate = new(message =>
        ContractsBootstrap.Log?.LogInfo(message));

    internal static void HoldUntilShipReady()
    {
        ReplayGate.HoldUntilShipReady();
    }

    internal static void ReleaseShipReadyHold()
    {
        ReplayGate.ReleaseShipReadyHold(Time.realtimeSinceStartup);
    }

    internal static void ForgetShipReadyHold()
    {
        ReplayGate.ForgetShipReadyHold();
    }

    /// <summary>
    /// The chrome hold and gate are reset on every call, even when no replay is running. Code
    /// stopped by StopCoroutine never reaches ReplayWhenClear's own cleanup, so this must repeat
    /// it.
    /// </summary>
    internal static void CancelPendingReplay(string reason)
    {
        ContractPerformanceReportUi.EndChromeHoldForQueuedDaysLeft();
        ReplayGate.Reset();
        // Nothing to stop: no coroutine was started and no replay call is on the stack.
        if (_delayCoroutine == null && !_replaying)
        {
            return;
        }

        MoonContractDelayedPopupLifecycle.StopDelayCoroutine(
            ref _delayHost,
            ref _delayCoroutine,
            "days-left",
            reason);
        _replaying = false;
    }

    /// <summary>
    /// Handle and host of the running replay coroutine, plus a flag set while the replay itself
    /// calls DisplayDaysLeft; all are static, so only one replay is tracked at a time.
    /// </summary>
    private static Coroutine _delayCoroutine;
    private static HUDManager _delayHost;
    private static bool _replaying;

    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(HUDManager __instance, int daysLeft)
    {
        // While _replaying is set, the call comes from ReplayWhenClear and must reach vanilla
        // rather than be queued again. Negative day counts and a null HUD also pass through
        // untouched.
        if (_replaying || __instance == null || daysLeft < 0)
        {
            return true;
        }

        var release = true;
        // A false result means the gate declined the popup and vanilla shows it now. A true result
        // suppresses vanilla. In that case release decides whether a replay coroutine is started
        // here; otherwise the popup stays queued in the gate.
        if (!ReplayGate.TryQueue(
                daysLeft,
                ContractPerformanceReportUi.ShouldDelayDaysLeftPopup(__instance),
                out release))
        {
            return true;
        }

        if (release)
        {
            _delayHost = __instance;
            // The coroutine runs on this HUD, so the host is stored for StopDelayCoroutine to stop
            // it on the right object.
            _delayCoroutine = __instance.StartCoroutine(ReplayWhenClear(__instance));
        }

        return false;
    }

    private static IEnumerator ReplayWhenClear(HUDManager hud)
    {
        // Polls once per frame. A destroyed HUD compares equal to null under Unity's check, which
        // ends the loop and runs the cleanup below.
        while (hud != null)
        {
            ContractPerformanceReportUi.HoldChromeWhileDaysLeftQueued(hud);

            int daysLeft;
            bool releaseHold;
            // Step returns true once the popup should be shown, giving the day count to replay and
            // whether the report's hold should be released with it.
            if (ReplayGate.Step(
                    Time.realtimeSinceStartup,
                    ContractPerformanceReportUi.ShouldDelayDaysLeftPopup(hud),
                    out daysLeft,
                    out releaseHold))
            {
                // The flag lets the DisplayDaysLeft call below pass through Prefix; finally clears
                // it even if vanilla throws.
                _replaying = true;
                try
                {
                    ContractsBootstrap.Log?.LogInfo(
                        "[MoonContracts.ReportDiag] Replaying delayed vanilla days-left popup: " +
                        $"daysLeft={daysLeft}.");
                    ContractPerformanceReportUi.HoldDaysLeftPopupSequence(hud, releaseHold);
                    hud.DisplayDaysLeft(daysLeft);
                }
                finally
                {
                    _replaying = false;
                }

                break;
            }

            yield return null;
        }

        // Reached after a replay or when the HUD is gone; it clears the gate, the chrome hold and
        // the stored handle so a later popup can queue again.
        ReplayGate.Reset();
        ContractPerformanceReportUi.EndChromeHoldForQueuedDaysLeft();
        _delayCoroutine = null;
        _delayHost = null;
    }
}

// Cancel-time cleanup while a routed popup is queued or its replay coroutine
// runs - used by the popup patches' own CancelPendingReplay implementations.
internal static class MoonContractDelayedPopupLifecycle
{
    /// <summary>
    /// Falls back to HUDManager.Instance when the stored host is gone. Handle and host are always
    /// nulled, even when there was no coroutine or stopping it threw; a stop failure is only logged
    /// at debug level.
    /// </summary>
    internal static void StopDelayCoroutine(
        ref HUDManager host,
        ref Coroutine handle,
        string label,
        string reason)
    {
        if (handle != null)
        {
            var owner = host != null
                ? host
                : HUDManager.Instance;
            if (owner != null)
            {
                try
                {
                    owner.StopCoroutine(handle);
                }
                catch (Exception e)
                {
                    ContractsBootstrap.Log?.LogDebug(
                        $"[MoonContracts.ReportDiag] Could not stop the pending {label} popup " +
                        $"replay ({reason}): {e.Message}");
                }
            }

            ContractsBootstrap.Log?.LogDebug(
                $"[MoonContracts.ReportDiag] Cleared pending {label} popup replay ({reason}).");
        }

        handle = null;
        host = null;
    }

    /// <summary>
    /// Clears both delayed presentations: the days-left replay and the queued XP handoff.
    /// </summary>
    internal static void CancelAll(string reason)
    {
        MoonContractDaysLeftDelayPatch.CancelPendingReplay(reason);
        ContractPerformanceReportUi.XpHandoff.Reset(reason);
    }
}

/// <summary>
/// Optional patch on a method found by name at run time, so it can only be applied manually through
/// Apply, not by attribute.
/// </summary>
internal static class MoonContractUpgradesXpUiDelayPatch
{
    private static MethodInfo _showRoundXpMethod;
    private static MethodInfo _markPresentationWindowReadyMethod;
    private static Harmony _harmony;

    /// <summary>
    /// Applied means ShowRoundXp was found; RetryApplyIfNeeded uses this to stop retrying.
    /// </summary>
    internal static bool IsApplied => _showRoundXpMethod != null;

    internal static void RetryApplyIfNeeded()
    {
        if (!IsApplied)
        {
            Apply(_harmony);
        }
    }

    internal static void Apply(Harmony harmony)
    {
        // The first non-null Harmony is kept, so RetryApplyIfNeeded can call Apply(null) and reuse
        // it.
        harmony ??= _harmony;
        if (harmony == null || IsApplied)
            return;

        _harmony = harmony;
        _showRoundXpMethod = AccessTools.Method("ZENRIRIXUpgrades.ProgressionXpBarUi:ShowRoundXp");
        if (_showRoundXpMethod == null)
        {
            ContractsBootstrap.Log?.LogDebug(
                "[MoonContracts.ReportDiag] ZENRIRIXUpgrades ShowRoundXp not found; direct XP UI delay patch skipped.");
            ZENRIRIXCore.Interop.PluginPresence.WarnShapeChanged(
                ContractsBootstrap.Log,
                "MoonContracts.ReportDiag",
                "Round XP bar delay",
                "com.zenririx.upgrades",
                "ZENRIRIXUpgrades.ProgressionXpBarUi.ShowRoundXp",
                "the XP bar delay patch is skipped, so round XP may show before the performance report finishes",
                "Contracted", "1.0.7");
            return;
        }

        // Looked up only as a static method taking exactly one HUDManager. When it is missing, the
        // XP replay runs without the ready mark.
        _markPresentationWindowReadyMethod = _showRoundXpMethod.DeclaringType?.GetMethod(
            "MarkPresentationWindowReady",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
            null,
            new[] { typeof(HUDManager) },
            null);
        if (_markPresentationWindowReadyMethod == null)
        {
            ContractsBootstrap.Log?.LogInfo(
                "[MoonContracts.ReportDiag] ZENRIRIXUpgrades MarkPresentationWindowReady(HUDManager) not found; the XP handoff replays ShowRoundXp without the ready mark.");
        }

        var prefix = AccessTools.Method(typeof(MoonContractUpgradesXpUiDelayPatch), nameof(Prefix));
        // Priority.First makes this prefix run ahead of other prefixes on ShowRoundXp, so it can
        // suppress the call before they act.
        harmony.Patch(
            _showRoundXpMethod,
            prefix: new HarmonyMethod(prefix) { priority = Priority.First });
        ContractsBootstrap.Log?.LogInfo(
            "[MoonContracts.ReportDiag] Patched ZENRIRIXUpgrades ProgressionXpBarUi:ShowRoundXp for performance report sequencing.");
    }

    /// <summary>
    /// Parameters bind by name to ShowRoundXp's hud and log arguments. The queued replay invokes
    /// the patched method, so this prefix runs again for it; the original runs whenever TryQueue
    /// returns false. Returning !queued skips the original only when the handoff took the call.
    /// </summary>
    private static bool Prefix(HUDManager hud, object log)
    {
        if (hud == null)
        {
            return true;
        }

        var markReady = _markPresentationWindowReadyMethod is null
            ? (System.Action?)null
            : () =>
                _markPresentationWindowReadyMethod.Invoke(null, new object[] { hud });
        var queued = ContractPerformanceReportUi.XpHandoff.TryQueue(
            "ZENRIRIXUpgrades",
            markReady,
            () => _showRoundXpMethod.Invoke(null, new object[] { hud, log }),
            Time.realtimeSinceStartup);
        ContractsBootstrap.Log?.LogInfo(
            "[MoonContracts.ReportDiag] ZENRIRIXUpgrades XP/token request: " +
            $"queued={queued}, logPresent={log != null}, " +
            $"{ContractPerformanceReportUi.XpHandoff.FormatForLog()}.");
        return !queued;
    }
}

/// <summary>
/// Lowest priority and ordered after the upgrades plugin, so other prefixes on SetPlayerLevel act
/// first.
/// </summary>
[HarmonyPatch(typeof(HUDManager), nameof(HUDManager.SetPlayerLevel))]
internal static class MoonContractPlayerLevelDelayPatch
{
    [HarmonyPrefix]
    [HarmonyPriority(0)]
    [HarmonyAfter("com.zenririx.upgrades")]
    private static bool Prefix(
        HUDManager __instance,
        bool isDead,
        bool mostProfitable,
        bool allPlayersDead)
    {
        if (__instance == null)
        {
            return true;
        }

        // With the ShowRoundXp patch in place, vanilla SetPlayerLevel is never queued here,
        // because the upgrades path owns the XP replay. The log line only notes when the handoff
        // is currently holding presentation.
        if (MoonContractUpgradesXpUiDelayPatch.IsApplied)
        {
            if (ContractPerformanceReportUi.XpHandoff.HoldsPresentation)
            {
                ContractsBootstrap.Log?.LogInfo(
                    "[MoonContracts.ReportDiag] Vanilla XP delay yielded; ZENRIRIXUpgrades ShowRoundXp owns XP replay.");
            }
            return true;
        }

        // The replay lambda calls SetPlayerLevel again with the same three flags, re-entering this
        // prefix; it only reaches vanilla when TryQueue then declines.
        return !QueueVanillaLevelUp(__instance, isDead, mostProfitable, allPlayersDead);
    }

    private static bool QueueVanillaLevelUp(
        HUDManager hud,
        bool isDead,
        bool mostProfitable,
        bool allPlayersDead)
    {
        var queued = ContractPerformanceReportUi.XpHandoff.TryQueue(
            "vanilla",
            null,
            () => hud.SetPlayerLevel(isDead, mostProfitable, allPlayersDead),
            Time.realtimeSinceStartup);
        ContractsBootstrap.Log?.LogInfo(
            "[MoonContracts.ReportDiag] Vanilla XP request: " +
            $"queued={queued}, isDead={isDead}, mostProfitable={mostProfitable}, " +
            $"allPlayersDead={allPlayersDead}, " +
            $"{ContractPerformanceReportUi.XpHandoff.FormatForLog()}.");
        return queued;
    }
}

/// <summary>
/// Priority.Last runs this after the other FillEndGameStats postfixes. __runOriginal is false when
/// a prefix skipped vanilla, and the theme receives that along with the panel transforms or null.
/// </summary>
[HarmonyPatch(typeof(HUDManager), nameof(HUDManager.FillEndGameStats))]
internal static class MoonContractRoundEndThemeReportPatch
{
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(HUDManager __instance, bool __runOriginal)
    {
        var statsPanel = __instance != null
            ? __instance.endgameStatsAnimator
            : null;
        var playerLevelPanel = __instance != null
            ? __instance.playerLevelBoxAnimator
            : null;
        ContractPerformanceReportUi.RoundEndTheme.OnFillEndGameStats(
            statsPanel != null ? statsPanel.transform : null,
            playerLevelPanel != null ? playerLevelPanel.transform : null,
            __runOriginal);
    }
}

[HarmonyPatch(typeof(HUDManager), nameof(HUDManager.SetPlayerLevel))]
internal static class MoonContractRoundEndThemeXpPatch
{
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(HUDManager __instance, bool __runOriginal)
    {
        // A skipped (queued) SetPlayerLevel must not start the XP theme; the replayed call, which
        // does run vanilla, starts it.
        if (!__runOriginal)
        {
            return;
        }

        var playerLevelPanel = __instance != null
            ? __instance.playerLevelBoxAnimator
            : null;
        if (playerLevelPanel != null)
        {
            ContractPerformanceReportUi.RoundEndTheme.BeginXp(
                playerLevelPanel.transform);
        }
    }
}

/// <summary>
/// This patches every Animator.SetTrigger(string) call in the game, so both methods bail out on
/// cheap checks first.
/// </summary>
[HarmonyPatch(typeof(Animator), nameof(Animator.SetTrigger), new[] { typeof(string) })]
internal static class MoonContractPenaltyAnimationPatch
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Animator __instance, string name)
    {
        // Only the displayPenalty trigger on the HUD's endgame stats animator is considered for
        // deferral.
        if (name != "displayPenalty" ||
            HUDManager.Instance == null ||
            __instance != HUDManager.Instance.endgameStatsAnimator)
        {
            return true;
        }

        if (DeferUntilXpWindowCloses(__instance))
        {
            return false;
        }

        return true;
    }

    // When the handoff accepts it, the trigger is dropped now and later set again by the lambda,
    // which goes through this prefix once more.
    private static bool DeferUntilXpWindowCloses(Animator animator)
    {
        return ContractPerformanceReportUi.XpHandoff.TryDeferPenalty(
            () => animator.SetTrigger("displayPenalty"),
            Time.realtimeSinceStartup);
    }

    [HarmonyPostfix]
    private static void StampStatsTrigger(
        Animator __instance,
        string name,
        bool __runOriginal)
    {
        var hud = HUDManager.Instance;
        // The object cast and ReferenceEquals compare plain references, skipping Unity's
        // overloaded null and equality checks. Triggers that a prefix skipped are not recorded.
        if ((object)hud == null ||
            !ReferenceEquals(__instance, hud.endgameStatsAnimator) ||
            !__runOriginal)
        {
            return;
        }

        ContractPerformanceReportUi.NoteEndgameStatsTrigger(name);
    }
}

/// <summary>
/// Each contract step has its own try, so one failing neither stops the others nor breaks the
/// vanilla door opening.
/// </summary>
[HarmonyPatch(typeof(ItemDropship), nameof(ItemDropship.OpenShipDoorsOnServer))]
internal static class SurveyDropshipOpenPatch
{
    [HarmonyPrefix]
    private static void Prefix(ItemDropship __instance)
    {
        try
        {
            ShadowRaidContract.PrepareDropshipDoorOpen(__instance);
        }
        catch (Exception e)
        {
            ContractsBootstrap.Log?.LogError(
                $"[MoonContracts] Dropship door-open preparation failed: {e}");
        }
    }

    [HarmonyPostfix]
    private static void Postfix(ItemDropship __instance)
    {
        try
        {
            MoonContractState.TrySpawnSurveyDronesFromDropship(__instance);
        }
        catch (Exception e)
        {
            ContractsBootstrap.Log?.LogError(
                $"[MoonContracts] Survey dropship spawn failed: {e}");
        }

        try
        {
            ShadowRaidContract.TrySpawnDrillFromDropship(__instance);
        }
        catch (Exception e)
        {
            ContractsBootstrap.Log?.LogError(
                $"[MoonContracts] Shadow Raid dropship drill spawn failed: {e}");
        }
    }
}

[HarmonyPatch(typeof(ItemDropship), nameof(ItemDropship.Update))]
internal static class ContractDropshipAutoOpenPatch
{
    /// <summary>
    /// Static, so one flag covers every dropship instance. It resets on any frame the ship is not
    /// landed, allowing one open attempt per landing.
    /// </summary>
    private static bool _attemptedThisLanding;

    [HarmonyPrefix]
    private static void Prefix(ItemDropship __instance)
    {
        if (!__instance.shipLanded)
        {
            _attemptedThisLanding = false;
            return;
        }

        // Only the server attempts the automatic opening.
        if (_attemptedThisLanding || !__instance.IsServer)
        {
            return;
        }

        var drillAwaitingDelivery = ShadowRaidContract.DrillAwaitsDropshipDelivery();
        var beaconsAwaitingDelivery = MoonContractState.SurveyBeaconsAwaitDropshipDelivery();
        var shipTimer = __instance.shipTimer;
        var deltaTime = Time.deltaTime;
        if (!ContractDropshipAutoOpenRule.ShouldOpen(
            __instance.shipLanded,
            __instance.shipDoorsOpened,
            __instance.deliveringVehicle,
            drillAwaitingDelivery || beaconsAwaitingDelivery,
            shipTimer,
            deltaTime))
        {
            return;
        }

        // Set before the attempt, so a throwing TryOpeningShip is not retried every frame for this
        // landing.
        _attemptedThisLanding = true;
        try
        {
            __instance.TryOpeningShip();
            // Only used for the log: with shipTimer 27.5 and deltaTime 0.02, secondsLeft is 30 -
            // 27.52 = 2.48, printed as 2.5.
            var secondsLeft = Mathf.Max(0f,
                30f - (shipTimer + deltaTime));
            ContractsBootstrap.Log?.LogInfo(
                $"[MoonContracts] Contract drop ship opened itself {secondsLeft:0.0} s before leaving " +
                $"(shipTimer={shipTimer:0.0}, drill={(drillAwaitingDelivery ? "yes" : "no")}, " +
                $"beacons={(beaconsAwaitingDelivery ? "yes" : "no")}).");
        }
        catch (Exception e)
        {
            ContractsBootstrap.Log?.LogWarning(
                $"[MoonContracts] Contract drop ship failed to open itself (drill={(drillAwaitingDelivery ? "yes" : "no")}, " +
                $"beacons={(beaconsAwaitingDelivery ? "yes" : "no")}): {e}; " +
                "it leaves with its cargo unless a player opens it; check the exception.");
        }
    }
}

[HarmonyPatch(typeof(RoundManager), "Update")]
internal static class MoonContractRuntimePatch
{
    /// <summary>
    /// Each name's index is the step index used by MarkStep and ReportStepFailure in Postfix, and
    /// the list follows execution order. Adding a step means extending this list and the calls in
    /// the same order.
    /// </summary>
    private static readonly string[] StepNames =
    {
        "MoonContractState.UpdateActiveContractMechanics",
        "MoonEscalationState.UpdateRuntime",
        "CodeRebirthCrashedShipObjectiveState.UpdateRuntime",
        "ShipPowerEscalationObjectiveState.UpdateRuntime",
        "BlacksiteMonsterTargeting.UpdateRuntime",
        "ShadowRaidContract.UpdateRuntime",
        "MoonContractRoundStats.UpdateRuntime",
        "AuthoredPlacementRoundReport.FlushHostIfReady",
        "SideObjectiveRuntime.UpdateRuntime",
        "ObjectiveHintRuntime.UpdateRuntime",
    };

    /// <summary>
    /// With performance timing logging on, passes of 5 ms or more count as slow; otherwise the line
    /// is 16 ms.
    /// </summary>
    private const double SlowPassLogThresholdMilliseconds = 5.0;

    private const double SlowPassPlayThresholdMilliseconds = 16.0;

    // Throttle routine breakdown lines to one report every N seconds.
    private const float SlowPassLogIntervalSeconds = 5f;
    private static float _nextSlowPassLogAt;

    /// <summary>
    /// Sized from StepNames. The failure site and message strings are built once at class
    /// initialisation rather than on each failure.
    /// </summary>
    private static readonly double[] StepMilliseconds = new double[StepNames.Length];
    private static readonly string[] StepFailureSites = Array.ConvertAll(
        StepNames,
        name => "runtime-update." + name);
    private static readonly string[] StepFailureMessages = Array.ConvertAll(
        StepNames,
        name => $"[MoonContracts] Runtime contract update failed in {name}");
    /// <summary>
    /// Sub-step recorder that the timing scopes around steps 4, 5 and 8 feed; its entries are
    /// appended to reports and cleared with the step times.
    /// </summary>
    private static readonly MoonContractStepRecorder SubSteps = new(64);

    internal static readonly Action<string, long, bool> SubStepRecorder =
        SubSteps.Recorder;

    private static bool _patchOwnersLogged;
    /// <summary>
    /// -1000 keeps frameCount minus this value far above 1, so no frame counts as a reveal frame
    /// until MarkRevealFrame runs.
    /// </summary>
    private static int _revealFrame = -1000;
    private static bool _shipWasLanded;
    private const int LandedTransitionDeferFrames = 2;
    private static int _landedDeferFramesRemaining;

    /// <summary>
    /// The marked frame and the frame after it are treated as reveal frames by Postfix.
    /// </summary>
    internal static void MarkRevealFrame()
    {
        _revealFrame = Time.frameCount;
    }

    [HarmonyPostfix]
    private static void Postfix()
    {
        var network = Unity.Netcode.NetworkManager.Singleton;
        // The pass runs only while the network manager is listening and the run gate does not
        // report a disconnect.
        if (!MoonContractRunGate.ShouldRunRuntimePass(
                network != null && network.IsListening,
                MoonContractRunGate.Disconnecting))
        {
            return;
        }

        LogRoundManagerUpdatePatchOwnersOnce();
        MoonContractLguBridge.TickPendingApply();
        var round = StartOfRound.Instance;
        var shipLanded = round != null && round.shipHasLanded;
        if (shipLanded != _shipWasLanded)
        {
            _shipWasLanded = shipLanded;
            // On landing the counter becomes 3. The transition frame decrements it to 2 and the
            // next frame to 1, and both skip mechanics. The third frame reaches 0, runs mechanics
            // and is reported as the landed frame. Takeoff clears the counter and the reveal mark.
            _landedDeferFramesRemaining = shipLanded ? LandedTransitionDeferFrames + 1 : 0;
            if (shipLanded)
            {
                BlacksitePreparationLane.Shared.HoldThrough(
                    Time.frameCount + LandedTransitionDeferFrames);
            }
            if (!shipLanded)
            {
                _revealFrame = -1000;
            }
        }

        // Skip contract mechanics for the frames right after landing; the
        // last deferred frame reports its pass as the landed frame.
        var runMechanics = true;
        var landedFrame = false;
        if (_landedDeferFramesRemaining > 0)
        {
            _landedDeferFramesRemaining--;
            if (_landedDeferFramesRemaining > 0)
            {
                runMechanics = false;
            }
            else
            {
                landedFrame = true;
            }
        }

        var revealAge = Time.frameCount - _revealFrame;
        // True for the marked frame (age 0) and the one after it (age 1).
        var revealFrame = revealAge >= 0 && revealAge <= 1;

        // Only step 0 is skipped during the landing defer; steps 1 to 9 run every pass.
        var passStart = MoonContractStepRecorder.Timestamp();
        var step = passStart;
        try
        {
            if (runMechanics)
            {
                MoonContractState.UpdateActiveContractMechanics();
            }
        }
        catch (Exception e)
        {
            ReportStepFailure(0, e);
        }

        // MarkStep runs even when the step threw, so the failed step's time is kept and the next
        // step times from here.
        step = MarkStep(0, step);

        try
        {
            MoonEscalationState.UpdateRuntime();
        }
        catch (Exception e)
        {
            ReportStepFailure(1, e);
        }

        step = MarkStep(1, step);

        try
        {
            CodeRebirthCrashedShipObjectiveState.UpdateRuntime();
        }
        catch (Exception e)
        {
            ReportStepFailure(2, e);
        }

        step = MarkStep(2, step);

        try
        {
            ShipPowerEscalationObjectiveState.UpdateRuntime();
        }
        catch (Exception e)
        {
            ReportStepFailure(3, e);
        }

        step = MarkStep(3, step);

        // Dispose sits in the inner finally, so the sub-step scope closes even when the step
        // throws, before the outer catch reports it.
        MoonContractTimingScope.Collection subSteps;
        try
        {
            subSteps = new MoonContractTimingScope.Collection(SubStepRecorder);
            try
            {
                BlacksiteMonsterTargeting.UpdateRuntime();
            }
            finally
            {
                subSteps.Dispose();
            }
        }
        catch (Exception e)
        {
            ReportStepFailure(4, e);
        }

        step = MarkStep(4, step);

        try
        {
            subSteps = new MoonContractTimingScope.Collection(SubStepRecorder);
            try
            {
                ShadowRaidContract.UpdateRuntime();
            }
            finally
            {
                subSteps.Dispose();
            }
        }
        catch (Exception e)
        {
            ReportStepFailure(5, e);
        }

        step = MarkStep(5, step);

        try
        {
            MoonContractRoundStats.UpdateRuntime();
        }
        catch (Exception e)
        {
            ReportStepFailure(6, e);
        }

        step = MarkStep(6, step);

        try
        {
            AuthoredPlacementRoundReport.FlushHostIfReady();
        }
        catch (Exception e)
        {
            ReportStepFailure(7, e);
        }

        step = MarkStep(7, step);

        try
        {
            subSteps = new MoonContractTimingScope.Collection(SubStepRecorder);
            try
            {
                SideObjectiveRuntime.UpdateRuntime();
            }
            finally
            {
                subSteps.Dispose();
            }
        }
        catch (Exception e)
        {
            ReportStepFailure(8, e);
        }

        step = MarkStep(8, step);

        try
        {
            ObjectiveHintRuntime.UpdateRuntime();
        }
        catch (Exception e)
        {
            ReportStepFailure(9, e);
        }

        // The return value is unused because no step follows.
        MarkStep(9, step);

        ReportIfSlow(
            MoonContractStepRecorder.ElapsedMilliseconds(passStart),
            landedFrame,
            revealFrame);
    }

    private static long MarkStep(int index, long stepStart)
    {
        var stepEnd = MoonContractStepRecorder.Timestamp();
        StepMilliseconds[index] = MoonContractStepRecorder.ToMilliseconds(stepEnd - stepStart);
        return stepEnd;
    }

    private static void ReportStepFailure(int step, Exception e)
    {
        MoonContractCatchReporter.Report(StepFailureSites[step], StepFailureMessages[step], e, true);
    }

    // Stall breakdown for performance diagnosis. Landed frames always report,
    // reveal frames report when they cross the line, and other slow passes
    // report at most once per interval.
    private static void ReportIfSlow(
        double passMilliseconds,
        bool landedFrame,
        bool revealFrame)
    {
        // A missing setting counts as off.
        var verbose =
            ContractsBootstrap.PerformanceTimingLogging?.Value ?? false;
        var lineMilliseconds =
            verbose ? SlowPassLogThresholdMilliseconds : SlowPassPlayThresholdMilliseconds;
        var spike = passMilliseconds >= lineMilliseconds;
        // Landed frames always report and reveal frames only on a spike; neither is throttled nor
        // moves the next slow-log time. A reported reveal frame clears the mark so the following
        // frame does not report again.
        if (landedFrame || (revealFrame && spike))
        {
            if (revealFrame)
            {
                _revealFrame = -1000;
            }
            EmitPass(
                passMilliseconds,
                landedFrame ? "Landed-frame" : "Reveal-frame",
                false);
            return;
        }

        // Passes that are not reported still clear the step and sub-step times, so the next report
        // holds only its own pass.
        if (!spike || Time.unscaledTime < _nextSlowPassLogAt)
        {
            ClearStepTimes();
            return;
        }

        // At unscaledTime 100, a reported spike sets the next allowed report to 105; spikes before
        // that are dropped.
        _nextSlowPassLogAt = Time.unscaledTime + SlowPassLogIntervalSeconds;
        // Slow passes are warnings only when verbose timing is on.
        EmitPass(passMilliseconds, "Slow", verbose);
    }

    private static void EmitPass(
        double passMilliseconds,
        string kind,
        bool warn)
    {
        var messageBuilder = new System.Text.StringBuilder(256);
        messageBuilder.Append("[MoonContracts.Timing] ");
        messageBuilder.Append(kind);
        messageBuilder.Append(" contract runtime pass ");
        messageBuilder.Append(passMilliseconds.ToString("0.00"));
        messageBuilder.Append("ms:");
        for (var i = 0; i < StepMilliseconds.Length; i++)
        {
            // Steps under half a millisecond are left off the line.
            if (StepMilliseconds[i] < 0.5)
            {
                continue;
            }

            var stepText = StepMilliseconds[i].ToString("0.00");
            messageBuilder.Append(' ');
            messageBuilder.Append(StepNames[i]);
            messageBuilder.Append('=');
            messageBuilder.Append(stepText);
            messageBuilder.Append("ms");
            // Step 0 also lists its internal mechanics breakdown, with the same 0.5 ms cutoff.
            if (i == 0)
            {
                messageBuilder.Append(" [");
                MoonContractState.AppendMechanicsBreakdown(messageBuilder, 0.5);
                messageBuilder.Append(" ]");
            }
        }

        SubSteps.AppendTo(messageBuilder);
        if (warn)
        {
            ContractsBootstrap.Log?.LogWarning(messageBuilder.ToString());
        }
        else
        {
            ContractsBootstrap.Log?.LogInfo(messageBuilder.ToString());
        }

        ClearStepTimes();
    }

    private static void ClearStepTimes()
    {
        SubSteps.Clear();
        for (var i = 0; i < StepMilliseconds.Length; i++)
        {
            StepMilliseconds[i] = 0;
        }

        MoonContractState.ClearMechanicsStepTimes();
    }

    // Diagnostic for slow passes: record which patch prefixes/postfixes own
    // RoundManager.Update so measured hitches can be matched to a patch.
    private static void LogRoundManagerUpdatePatchOwnersOnce()
    {
        // Runs once per session. The flag is set before the try, so a failed census is not
        // retried.
        if (_patchOwnersLogged)
        {
            return;
        }

        _patchOwnersLogged = true;
        try
        {
            var method = AccessTools.Method(typeof(RoundManager), "Update");
            var info = method != null ? Harmony.GetPatchInfo(method) : null;
            if (info == null)
            {
                ContractsBootstrap.Log?.LogInfo(
                    "[MoonContracts.Timing] No Harmony patch info for RoundManager.Update.");
                return;
            }

            // Each entry is the Harmony ID that owns that patch on RoundManager.Update.
            var summary =
                "prefixes[" + string.Join(", ", info.Prefixes.Select(p => p.owner)) + "] " +
                "postfixes[" + string.Join(", ", info.Postfixes.Select(p => p.owner)) + "] " +
                "transpilers[" + string.Join(", ", info.Transpilers.Select(p => p.owner)) + "]";
            // Filed as a warning only when performance timing logging is on.
            var line = "[MoonContracts.Timing] RoundManager.Update patch owners: " + summary;
            if (ContractsBootstrap.PerformanceTimingLogging?.Value ?? false)
            {
                ContractsBootstrap.Log?.LogWarning(line);
            }
            else
            {
                ContractsBootstrap.Log?.LogDebug(line);
            }
        }
        catch (Exception e)
        {
            ContractsBootstrap.Log?.LogInfo(
                "[MoonContracts.Timing] Patch owner census failed: " + e.Message);
        }
    }
}

[HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.HitEnemy))]
internal static class MoonContractEnemyHitStatsPatch
{
    [HarmonyPostfix]
    private static void Postfix(
        EnemyAI __instance,
        GameNetcodeStuff.PlayerControllerB playerWhoHit)
    {
        try
        {
            MoonContractRoundStats.RecordEnemyHit(
                __instance,
                playerWhoHit);
        }
        catch (Exception e)
        {
            MoonContractCatchReporter.Report(
                "enemy-hit-stats",
                "[MoonContracts.ReportStats] Enemy hit stat capture failed",
                e,
                false);
        }
    }
}

[HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.KillEnemy))]
internal static class MoonContractEnemyKillStatsPatch
{
    [HarmonyPostfix]
    private static void Postfix(EnemyAI __instance)
    {
        try
        {
            // Both notifications share one try, so a throw from the round stats call skips the LGU
            // notification for that kill.
            MoonContractRoundStats.NotifyEnemyKilled(__instance);
            LguContractRuntime.NotifyEnemyKilled(__instance);
        }
        catch (Exception e)
        {
            MoonContractCatchReporter.Report(
                "enemy-kill-stats",
                "[MoonContracts.ReportStats] Enemy kill stat capture failed",
                e,
                false);
        }
    }
}

// Blocks enemy spawns through RoundManager.SpawnEnemyGameObject that the
// Whistleblower contract state does not allow.
[HarmonyPatch]
internal static class WhistleblowerEnemySpawnGuardPatch
{
    /// <summary>
    /// Targets the exact overload taking position, rotation, an int and the enemy type.
    /// </summary>
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(
            typeof(RoundManager),
            nameof(RoundManager.SpawnEnemyGameObject),
            new[]
            {
                typeof(Vector3),
                typeof(float),
                typeof(int),
                typeof(EnemyType)
            });
    }

    /// <summary>
    /// Only enemyType is bound by name. A disallowed spawn skips the original and returns a default
    /// NetworkObjectReference, so the caller receives an empty reference and no enemy is created.
    /// </summary>
    private static bool Prefix(
        EnemyType enemyType,
        ref NetworkObjectReference __result)
    {
        if (MoonContractState.ShouldAllowWhistleblowerSpawn(enemyType))
        {
            return true;
        }

        __result = default(NetworkObjectReference);
        return false;
    }
}
