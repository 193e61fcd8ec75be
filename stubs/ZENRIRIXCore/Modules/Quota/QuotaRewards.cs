// Stands in for the ZENRIRIXCore shared library: quota reward grants, their results, and the broker that hands them to reward providers.
using System;
using System.Collections.Generic;

namespace ZENRIRIXCore.Modules.Quota
{
    public enum QuotaRewardResult
    {
        Granted,
        AlreadyGranted,
        AlreadyUnlocked,
        Deferred,
        NoProvider,
        Refused,
    }

    public static class QuotaRewardOutcome
    {
        /// <summary>
        /// Whether the grant is used up: paid now, or already paid for the same action before.
        /// Every other result leaves it to be offered again.
        /// </summary>
        public static bool Consumes(QuotaRewardResult result)
        {
            return result == QuotaRewardResult.Granted || result == QuotaRewardResult.AlreadyGranted;
        }
    }

    /// <summary>One reward to pay: its kind, the action it pays for, and what it is worth.</summary>
    public sealed class QuotaRewardGrant
    {
        public QuotaRewardGrant(string rewardKind, string actionId, int quotaOrdinal, double amount, bool silent, string targetId)
        {
            RewardKind = rewardKind ?? string.Empty;
            ActionId = actionId ?? string.Empty;
            QuotaOrdinal = quotaOrdinal;
            Amount = amount;
            Silent = silent;
            TargetId = targetId ?? string.Empty;
        }

        public string RewardKind { get; }

        public string ActionId { get; }

        /// <summary>The fulfilled-quota count the grant was earned at.</summary>
        public int QuotaOrdinal { get; }

        public double Amount { get; }

        /// <summary>Whether the provider should pay without announcing it.</summary>
        public bool Silent { get; }

        public string TargetId { get; }

        /// <summary>True on a grant offered again from the owed ledger.</summary>
        public bool IsReplay { get; private set; }

        public QuotaRewardGrant AsReplay()
        {
            return new QuotaRewardGrant(RewardKind, ActionId, QuotaOrdinal, Amount, Silent, TargetId) { IsReplay = true };
        }
    }

    /// <summary>
    /// Routes grants to the provider of their reward kind. An action id already paid answers
    /// AlreadyGranted without paying twice; a kind with no provider answers NoProvider.
    /// </summary>
    public static class QuotaRewardBroker
    {
        private static readonly Dictionary<string, Func<QuotaRewardGrant, QuotaRewardResult>> Providers =
            new Dictionary<string, Func<QuotaRewardGrant, QuotaRewardResult>>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> Paid = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Raised with the reward kind whenever a provider for it becomes available.</summary>
        public static event Action<string> RewardProviderAvailable;

        public static bool IsProviderAvailable(string rewardKind)
        {
            return rewardKind != null && Providers.ContainsKey(rewardKind);
        }

        public static QuotaRewardResult Offer(QuotaRewardGrant grant)
        {
            if (grant == null) throw new ArgumentNullException(nameof(grant));
            string key = grant.RewardKind + "|" + grant.ActionId;
            if (grant.ActionId.Length > 0 && Paid.Contains(key)) return QuotaRewardResult.AlreadyGranted;
            if (!Providers.TryGetValue(grant.RewardKind, out Func<QuotaRewardGrant, QuotaRewardResult> provider)) return QuotaRewardResult.NoProvider;
            QuotaRewardResult result = provider(grant);
            if (result == QuotaRewardResult.Granted && grant.ActionId.Length > 0) Paid.Add(key);
            return result;
        }
    }
}
