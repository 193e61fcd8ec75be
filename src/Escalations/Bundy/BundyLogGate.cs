/*
 * Decides whether a log message of a given category and verbosity level should be emitted, reading
 * the plugin's live configuration on every call.
 */
using TelviVia.Bootstrap;

namespace TelviVia.Escalations.Bundy
{
    /// <summary>
    /// Resolves alert categories against the leveled-logging tunables. Emitters
    /// guard expensive message construction with Allows/MasterEnabled.
    /// </summary>
    internal static class BundyLogGate
    {
        internal const int DefaultVerbosity = 1;

        /// <summary>Master valve; false (or unbound config) means total silence.</summary>
        internal static bool MasterEnabled => BundyPlugin.ModConfig?.DebugLogs?.Value ?? false;

        /// <summary>
        /// Nothing passes while the config or its DebugLogs switch is missing or off. Past that,
        /// any verbosity at or below LogVerbosity (1 when unbound) passes. Higher levels pass only
        /// if their category's own toggle is on, so with LogVerbosity 1 a level-2 Combat message
        /// needs LogCombat.
        /// </summary>
        internal static bool Allows(BundyLogCategory category, int verbosity = DefaultVerbosity)
        {
            BundyConfig c = BundyPlugin.ModConfig;
            if (c == null)
                return false;
            if (!(c.DebugLogs?.Value ?? false))
                return false;
            if (verbosity <= (c.LogVerbosity?.Value ?? DefaultVerbosity))
                return true;
            return IsCategoryReopened(c, category);
        }

        static bool IsCategoryReopened(BundyConfig config, BundyLogCategory category)
        {
            switch (category)
            {
                case BundyLogCategory.Perception: return config.LogPerception?.Value ?? false;
                case BundyLogCategory.Movement:   return config.LogMovement?.Value ?? false;
                case BundyLogCategory.Combat:     return config.LogCombat?.Value ?? false;
                case BundyLogCategory.Anim:       return config.LogAnim?.Value ?? false;
                case BundyLogCategory.Audio:      return config.LogAudio?.Value ?? false;
                case BundyLogCategory.Siege:      return config.LogSiege?.Value ?? false;
            }
            // Categories without a case here never reopen.
            return false;
        }
    }
}
