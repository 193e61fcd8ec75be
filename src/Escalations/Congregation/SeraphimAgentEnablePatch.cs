using HarmonyLib;

namespace TelviVia.Escalations.Congregation;

/// <summary>Keeps dormant Seraphim's remote-client EnemyAI update loop stopped.</summary>
[HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.SetClientCalculatingAI))]
internal static class SeraphimAgentEnablePatch
{
    [HarmonyPrefix]
    private static bool Prefix(EnemyAI __instance, bool enable)
    {
        // Every other enemy, and calls the frame budget does not suppress, run the original
        // unchanged.
        if (__instance is not SeraphimEnemyAI ||
            !SeraphimFrameBudget.ShouldSuppressAgentEnable(
                enable, __instance.isEnemyDead))
        {
            return true;
        }

        // Keep the NavMeshAgent object inactive, but also keep the existing
        // one-time event subscription coherent with the stopped loop.
        __instance.isClientCalculatingAI = true;
        // False skips the original method, so the agent stays inactive while the flag reads as
        // calculating.
        return false;
    }
}
