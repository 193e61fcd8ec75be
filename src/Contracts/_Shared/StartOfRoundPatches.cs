using System.Collections;
using HarmonyLib;
using UnityEngine;
using TelviVia.Escalations.BlacksiteRetrieval;
using TelviVia.Escalations._Shared;
using TelviVia.Bootstrap;
using TelviVia.Contracts.PestControl;
using TelviVia.Contracts.ShadowRaid;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// Hooks StartOfRound and GameNetworkManager so the contract HUD is shown after landing, hidden
/// when the ship leaves, and the contract run state is reset at round start and disconnect.
/// </summary>
internal static class StartOfRoundPatches
{
    /// <summary>
    /// A postfix on an iterator method sees the enumerator before any of it has run, so the
    /// sequence is replaced by a wrapper that runs it to completion first.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "openingDoorsSequence")]
    [HarmonyPostfix]
    static void AfterOpeningDoorsSequence(ref IEnumerator __result)
    {
        __result = WrapWithContractHUD(__result);
    }

    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    static void AfterStart(StartOfRound __instance)
    {
        // Warm-up runs as a coroutine so it can wait for its inputs without blocking Start.
        __instance.StartCoroutine(WarmContractHud());
    }

    /// <summary>
    /// Waits until the contract HUD's lobby warm-up inputs are ready, then runs each warm-up
    /// stage on its own frame.
    /// </summary>
    private static IEnumerator WarmContractHud()
    {
        while (!ContractHUDManager.LobbyWarmInputsReady())
        {
            yield return null;
        }

        // Each of the three stages gets its own frame, spreading the warm-up cost.
        for (int stage = 0; stage < 3; stage++)
        {
            ContractHUDManager.RunLobbyWarmStage(stage);
            yield return null;
        }
    }

    private static IEnumerator WrapWithContractHUD(IEnumerator original)
    {
        PestControlContract.PreloadTrapAudio();

        // Drives the vanilla sequence step by step, yielding whatever it yields, so its timing is
        // unchanged.
        while (original.MoveNext())
            yield return original.Current;

        ContractPerformanceReportUi.StartSpritePrewarm("doors open");

        // Defer until opening-doors finishes and the ship has settled; skip when the ship
        // already left or is no longer landed.
        yield return new WaitForSeconds(1.5f);
        StartOfRound? round = StartOfRound.Instance;
        // The ship may have left or taken off during the delay; showing the card then would leave
        // it up off the moon.
        if (round == null || round.inShipPhase || round.shipIsLeaving || !round.shipHasLanded)
            yield break;

        ContractHUDManager.EnsureInstance();
        if (ContractHUDManager.Instance != null)
            ContractHUDManager.Instance.ShowContract();
    }

    /// <summary>
    /// Hides the contract HUD when the ship leaves the moon.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
    [HarmonyPostfix]
    static void OnShipLeave()
    {
        ShadowRaidContract.RemoveReturnedDrillsFromShip("ship leave");
        MoonContractDelayedPopupLifecycle.CancelAll("ship leave");
        if (ContractHUDManager.Instance != null)
        {
            ContractHUDManager.Instance.Hide(false);
        }
    }

    /// <summary>
    /// Hides the contract HUD when the ship leaves automatically.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "ShipLeaveAutomatically")]
    [HarmonyPostfix]
    static void OnShipLeaveAutomatically()
    {
        ShadowRaidContract.RemoveReturnedDrillsFromShip("automatic ship leave");
        MoonContractDelayedPopupLifecycle.CancelAll("automatic ship leave");
        if (ContractHUDManager.Instance != null)
        {
            ContractHUDManager.Instance.Hide(false);
        }
    }

    /// <summary>
    /// Resets the lobby contract state before StartOfRound wakes up.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    [HarmonyPrefix]
    static void BeforeAwake()
    {
        // As a prefix this runs before vanilla Awake, so nothing in the new StartOfRound sees the
        // previous lobby's state.
        MoonContractState.ResetLobbyState();
        MoonContractRunGate.NoteRunStarted();
    }

    /// <summary>
    /// Notes a run start when the vanilla start sequence begins.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "StartGame")]
    [HarmonyPrefix]
    static void BeforeStartGame()
    {
        MoonContractRunGate.NoteRunStarted();
    }

    /// <summary>
    /// Notes a run start and clears the previous round's leftovers when the ship is ready to land.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "SetShipReadyToLand")]
    [HarmonyPostfix]
    static void OnSetShipReadyToLand()
    {
        MoonContractRunGate.NoteRunStarted();
        ShadowRaidContract.RemoveReturnedDrillsFromShip("ship ready to land");
        BlacksiteMonsterTargeting.Reset();
        if (ContractHUDManager.Instance != null)
        {
            // Passing true here and at disconnect versus false on ship leave selects a different
            // hide mode for round setup.
            ContractHUDManager.Instance.Hide(true);
        }
    }

    /// <summary>
    /// Resets the contract runtime when the local game disconnects; each step is run on its own
    /// so one failing step does not skip the rest.
    /// </summary>
    [HarmonyPatch(typeof(GameNetworkManager), "Disconnect")]
    [HarmonyPostfix]
    static void OnDisconnect()
    {
        // These steps run outside RunStep, so an exception from any of them ends the postfix and
        // skips every step after it.
        MoonEscalationState.EndDebugForceLobby();
        ZENRIRIXCore.Modules.Quota.QuotaRolloverOutcomeStaging.Discard();

        MoonContractRunGate.NoteDisconnect();
        RunStep("Disconnect.RunReset", "[MoonContracts.Lifecycle] Resetting the contract runtime at disconnect failed; the last round's state it had not reached stays until the next round end resets it", () => MoonContractState.ResetRunState(false));
        MoonContractRoundStats.Reset("disconnect");
        RunStep("Disconnect.PerformanceReport", "[MoonContracts.Lifecycle] Abandoning the performance report at disconnect failed; the last report may stay open and hold off the report sprite prewarm until the next round start or ship-ready-to-land discards it", () => MoonContractRoundEndState.AbandonPerformanceReport("disconnect", true, false));
        MoonContractDelayedPopupLifecycle.CancelAll("disconnect");
        RunStep("Disconnect.MonsterTargeting", "[MoonContracts.Lifecycle] Resetting Blacksite monster targeting at disconnect failed; the last round's monster holds and target leases stay listed until the next round end resets them", BlacksiteMonsterTargeting.Reset);
        if (ContractHUDManager.Instance != null)
        {
            RunStep("Disconnect.ContractCard", "[MoonContracts.Lifecycle] Hiding the contract card at disconnect failed; the card may stay up until the next scene load hides it", () => ContractHUDManager.Instance.Hide(true));
        }

        // Runs last; -1 and true are passed as shown to clear every forced contract.
        RunStep("RoundSetup.LobbyEnd", "[RoundSetup] Restoring the rolled contracts at lobby end failed; the forces are dropped, and the table may keep a forced pick until the next lobby starts and empties it", () => MoonContractState.ClearForcedContracts(-1, true));
    }

    /// <summary>
    /// Reports a failing step and lets the caller go on to the next one.
    /// </summary>
    private static void RunStep(string site, string failure, System.Action step)
    {
        try
        {
            step();
        }
        catch (System.Exception e)
        {
            MoonContractCatchReporter.Report(site, failure, e, true);
        }
    }
}
