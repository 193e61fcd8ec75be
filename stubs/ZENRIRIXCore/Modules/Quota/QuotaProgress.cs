// Stands in for the ZENRIRIXCore shared library: quota-progression unlock gates and catalogs, and the staged objective outcome for the next quota rollover.
using System;
using System.Collections.Generic;

namespace ZENRIRIXCore.Modules.Quota
{
    /// <summary>The names each feature can unlock, served live by the module that owns them.</summary>
    public static class QuotaUnlockCatalogs
    {
        private static readonly Dictionary<string, Func<IReadOnlyList<string>>> Catalogs =
            new Dictionary<string, Func<IReadOnlyList<string>>>(StringComparer.Ordinal);

        /// <summary>A later registration for the same feature replaces the earlier one.</summary>
        public static void Register(string feature, Func<IReadOnlyList<string>> catalog)
        {
            if (string.IsNullOrEmpty(feature)) throw new ArgumentException("A feature id is required.", nameof(feature));
            Catalogs[feature] = catalog ?? throw new ArgumentNullException(nameof(catalog));
        }
    }

    /// <summary>
    /// Completed-quota milestones that unlock a feature's entries. An entry without a milestone
    /// is unlocked from the start.
    /// </summary>
    public static class QuotaUnlockGates
    {
        private static readonly Dictionary<string, int> Milestones = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public static bool IsFeatureUnlocked(string feature, string entry, int timesFulfilled)
        {
            return !Milestones.TryGetValue((feature ?? string.Empty) + "/" + (entry ?? string.Empty), out int required)
                || timesFulfilled >= required;
        }
    }

    /// <summary>
    /// The net objective amount (rewards minus penalties) reported for the quota rollover that
    /// follows; one value is staged at a time and a discard drops it.
    /// </summary>
    public static class QuotaRolloverOutcomeStaging
    {
        private static bool _hasStagedOutcome;
        private static int _stagedAmount;
        private static bool _stagedBeforeRolloverCheck;

        public static void ReportObjectiveOutcome(int netAmount, bool beforeQuotaRolloverCheck)
        {
            _stagedAmount = netAmount;
            _stagedBeforeRolloverCheck = beforeQuotaRolloverCheck;
            _hasStagedOutcome = true;
        }

        public static void Discard()
        {
            _stagedAmount = 0;
            _stagedBeforeRolloverCheck = false;
            _hasStagedOutcome = false;
        }
    }
}
