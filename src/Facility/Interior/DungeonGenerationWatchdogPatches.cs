/*
 * Harmony patches that drive DungeonGenerationWatchdog. A RoundManager.Update postfix runs its
 * per-frame runtime step, ship leave and a network disconnect reset its run state, and player
 * disconnects are forwarded to it.
 */
using System;
using DunGen;
using DunGen.Graph;
using HarmonyLib;
using Unity.Netcode;
using TelviVia.Bootstrap;
using TelviVia.Experience.Diagnostics;

namespace TelviVia.Facility.Interior
{
    [HarmonyPatch(typeof(RoundManager), "Update")]
    internal static class DungeonGenerationWatchdogRuntimePatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                DungeonGenerationWatchdog.UpdateRuntime();
            }
            catch (Exception ex)
            {
                ContractsBootstrap.Log?.LogError(
                    $"[MoonContracts.GenWatch] Generation diagnostics runtime failed: {ex}");
                // After the error is logged, run state is cleared, so the next frame's
                // UpdateRuntime starts from a reset state.
                DungeonGenerationWatchdog.ResetRunState("runtime exception");
            }
        }
    }

    [HarmonyPatch(typeof(StartOfRound))]
    internal static class DungeonGenerationWatchdogLifecyclePatches
    {
        [HarmonyPatch("ShipLeave")]
        [HarmonyPostfix]
        private static void ShipLeave_Postfix()
        {
            DungeonGenerationWatchdog.ResetRunState("ship leave");
        }

        [HarmonyPatch("OnPlayerDC")]
        [HarmonyPostfix]
        private static void OnPlayerDC_Postfix()
        {
            // Forwarded after StartOfRound.OnPlayerDC runs.
            DungeonGenerationWatchdog.NotifyPlayerDisconnected();
        }
    }

    [HarmonyPatch(typeof(GameNetworkManager), "Disconnect")]
    internal static class DungeonGenerationWatchdogDisconnectPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // Runs after GameNetworkManager.Disconnect completes without throwing, clearing state
            // tied to the session.
            DungeonGenerationWatchdog.ResetRunState("disconnect");
        }
    }
}
