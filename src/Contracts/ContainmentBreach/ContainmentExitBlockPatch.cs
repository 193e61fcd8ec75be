using HarmonyLib;

namespace TelviVia.Contracts.ContainmentBreach;

/// <summary>
/// Blocks leaving through a facility entrance while the lockdown is active.
/// </summary>
[HarmonyPatch(typeof(EntranceTeleport), nameof(EntranceTeleport.TeleportPlayer))]
internal static class ContainmentExitBlockPatch
{
    /// <summary>
    /// Returning false skips the original teleport, so no entrance can be used by anyone while the
    /// lockdown is active.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(EntranceTeleport __instance)
        => !ContainmentBreachDirector.LockdownActive;
}
