using HarmonyLib;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// The vanilla seams the contract effects pipeline needs: the ship-ready-to-land edge
    /// that triggers the deferred dropship drain, the save checkpoint that flushes the
    /// ledger, and the disconnect. Patches route into <see cref="ContractEffectRuntime"/>
    /// and otherwise do nothing; no patch reaches into a specific contract's code.
    /// </summary>
    [HarmonyPatch]
    internal static class ContractEffectPatches
    {
        /// <summary>
        /// A postfix, so the drain runs after the game has marked the ship ready.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "SetShipReadyToLand")]
        [HarmonyPostfix]
        private static void AfterShipReadyToLand()
        {
            ContractEffectRuntime.OnShipReadyToLand();
        }

        /// <summary>
        /// Runs after vanilla saves its values, so the ledger flush follows the same save
        /// checkpoint.
        /// </summary>
        [HarmonyPatch(typeof(GameNetworkManager), "SaveGameValues")]
        [HarmonyPostfix]
        private static void AfterSaveGameValues(GameNetworkManager __instance)
        {
            ContractEffectRuntime.OnGameValuesSaved(__instance);
        }

        [HarmonyPatch(typeof(GameNetworkManager), "Disconnect")]
        [HarmonyPostfix]
        private static void AfterDisconnect()
        {
            ContractEffectRuntime.OnDisconnect();
        }
    }
}
