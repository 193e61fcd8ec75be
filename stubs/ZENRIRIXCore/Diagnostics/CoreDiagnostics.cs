// Stands in for the ZENRIRIXCore shared library: the shared diagnostics switches and log slot.
using System;
using BepInEx.Logging;

namespace ZENRIRIXCore.Diagnostics
{
    public static class CoreDiagnostics
    {
        public static ManualLogSource Log;

        /// <summary>Asked on each read; null reads as off.</summary>
        public static Func<bool> DetailedPlacementRejectLoggingProvider;

        public static bool PerformanceTimingLogging { get; set; }
    }
}
