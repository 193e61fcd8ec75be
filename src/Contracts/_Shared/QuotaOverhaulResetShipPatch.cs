using HarmonyLib;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Starts a fresh quota run whenever the ship is reset.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "ResetShip")]
    internal static class QuotaOverhaulResetShipPatch
    {
        [HarmonyPostfix]
        private static void Postfix(StartOfRound __instance)
        {
            // Every ship reset, including after being fired, restarts the quota run.
            QuotaOverhaulRules.InitializeNewRun(__instance, "ship reset");
        }
    }
}
