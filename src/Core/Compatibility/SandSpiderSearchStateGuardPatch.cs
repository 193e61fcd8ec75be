using System;
using HarmonyLib;

namespace TelviVia.Core.Compatibility
{
    /// <summary>
    /// Contains a failure of the bunker spider's AI interval. The spider's search routine is
    /// stopped, so its next interval starts a fresh search instead of throwing again every
    /// interval; the first such failure of the session is logged.
    /// </summary>
    [HarmonyPatch(typeof(SandSpiderAI), nameof(SandSpiderAI.DoAIInterval))]
    internal static class SandSpiderSearchStateGuardPatch
    {
        private static bool _reported;

        [HarmonyFinalizer]
        private static Exception Finalizer(SandSpiderAI __instance, Exception __exception)
        {
            if (__exception == null || __instance == null)
            {
                return __exception;
            }

            try
            {
                __instance.StopSearch(__instance.currentSearch);
            }
            catch (Exception)
            {
                // The search state itself is what failed; the interval is still swallowed.
            }

            if (!_reported)
            {
                _reported = true;
                Plugin.Log?.LogWarning("[TelviVia] Bunker spider AI interval failed and its search was reset: " + __exception.Message);
            }

            return null;
        }
    }
}
