using System;
using DunGen;
using HarmonyLib;
using TelviVia.Bootstrap;

namespace TelviVia.Facility.Interior
{
    /// <summary>
    ///     Hooks DunGen's DungeonGenerator.Generate for the round's own generator. The prefix applies the optional
    ///     dungeon size cap (DungeonSizeSoftCap) and then opens the attempt's diagnostics; the watchdog subscribes,
    ///     beats, logs the transitions and settles once per attempt.
    /// </summary>
    [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Generate))]
    internal static class DungeonGenerationWatchdogGeneratePatch
    {
        [HarmonyPrefix]
        private static void Prefix(DungeonGenerator __instance)
        {
            try
            {
                var roundManager = global::RoundManager.Instance;
                // Only the RoundManager's own generator is instrumented. Other DunGen generators
                // pass through untouched.
                if (roundManager == null || roundManager.dungeonGenerator == null || roundManager.dungeonGenerator.Generator != __instance)
                {
                    // Not the round generator: nothing to watch and nothing to size.
                    return;
                }

                // The cap runs before BeginGeneration, so the logged dungeonSize is the value that
                // will actually be used.
                DungeonGenerationWatchdog.ApplyDungeonSizeSoftCap(__instance);
                DungeonGenerationWatchdog.BeginGeneration(__instance);
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so instrumentation can never stop Generate
                // from running.
                ContractsBootstrap.Log?.LogError($"[MoonContracts.GenWatch] Generation instrumentation failed to start: {ex}");
            }
        }
    }
}
