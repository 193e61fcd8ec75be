using HarmonyLib;

namespace TelviVia.Contracts.ContainmentBreach;

/// <summary>
/// Keeps the main entrance from being opened while the lockdown is active.
/// </summary>
[HarmonyPatch(typeof(EntranceTeleport), "StartOpeningEntrance")]
internal static class ContainmentEntranceOpenBlockPatch
{
    /// <summary>
    /// A null instance is let through to the original method; otherwise only the main entrance is
    /// held shut during a lockdown.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(EntranceTeleport __instance)
        => __instance == null
            || ContainmentEntranceLeafLatch.AllowOpen(__instance.entranceId, ContainmentBreachDirector.LockdownActive);
}
