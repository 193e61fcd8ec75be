// Stands in for the ZENRIRIXCore shared library: the contract-effect vocabulary (kinds, directions, effects, plans, receipts).
using System;
using System.Collections.Generic;

namespace ZENRIRIXCore.Modules.Quota
{
    /// <summary>
    /// Six kinds; the other names are the same kinds under the names other parts of the
    /// vocabulary (config lists, ledger, report) use for them.
    /// </summary>
    public enum ContractEffectKind
    {
        QuotaPercent = 0,
        QuotaFlat = 1,
        Credits = 2,
        Item = 3,
        Upgrade = 4,
        Xp = 5,

        QuotaAdjustmentPercent = QuotaPercent,
        DirectiveBonusFraction = QuotaPercent,
        QuotaCredits = QuotaFlat,
        SalvageBonusGrace = QuotaFlat,
        HazardPayScrap = QuotaFlat,
        HazardPayFlat = Credits,
        Items = Item,
        Dropship = Item,
        NextLandingItem = Item,
        ItemIssued = Item,
        Disruption = Upgrade,
        ScrapItems = Upgrade,
        RewardXp = Xp,
    }

    /// <summary>
    /// A reward lowers the quota and pays out; a penalty raises the quota and takes. The other
    /// names are the same two directions as different callers speak of them.
    /// </summary>
    public enum ContractEffectDirection
    {
        Reward = 0,
        Penalty = 1,

        Bonus = Reward,
        Grant = Reward,
        Completed = Reward,
        Display = Reward,
        PressureDecrease = Reward,
        Difficulty = Penalty,
        Failed = Penalty,
        PressureIncrease = Penalty,
        RaisesQuota = Penalty,
    }

    public enum ContractEffectStatus
    {
        Applied = 0,
        Owed = 1,
        Rejected = 2,
        Suppressed = 3,

        DeferredRetryable = Owed,
    }

    public static class ContractEffectKinds
    {
        private static readonly KeyValuePair<string, ContractEffectKind>[] Ids =
        {
            new KeyValuePair<string, ContractEffectKind>("quota_percent", ContractEffectKind.QuotaPercent),
            new KeyValuePair<string, ContractEffectKind>("quota_flat", ContractEffectKind.QuotaFlat),
            new KeyValuePair<string, ContractEffectKind>("credits", ContractEffectKind.Credits),
            new KeyValuePair<string, ContractEffectKind>("next_landing_item", ContractEffectKind.Item),
            new KeyValuePair<string, ContractEffectKind>("ship_upgrade", ContractEffectKind.Upgrade),
            new KeyValuePair<string, ContractEffectKind>("xp", ContractEffectKind.Xp),
        };

        /// <summary>Quota-shaping kinds: they move the quota target rather than pay anything.</summary>
        public static bool IsQuotaEffect(ContractEffectKind kind)
        {
            return kind == ContractEffectKind.QuotaPercent || kind == ContractEffectKind.QuotaFlat;
        }

        /// <summary>A penalty may raise the quota or take credits; it never grants items, upgrades or XP.</summary>
        public static bool PenaltyAccepts(ContractEffectKind kind)
        {
            return IsQuotaEffect(kind) || kind == ContractEffectKind.Credits;
        }

        public static string ToId(ContractEffectKind kind)
        {
            foreach (KeyValuePair<string, ContractEffectKind> id in Ids)
            {
                if (id.Value == kind) return id.Key;
            }
            return string.Empty;
        }

        /// <summary>Ids match without regard to case or surrounding spaces.</summary>
        public static bool TryParse(string id, out ContractEffectKind kind)
        {
            string text = (id ?? string.Empty).Trim();
            foreach (KeyValuePair<string, ContractEffectKind> entry in Ids)
            {
                if (string.Equals(entry.Key, text, StringComparison.OrdinalIgnoreCase))
                {
                    kind = entry.Value;
                    return true;
                }
            }
            kind = default;
            return false;
        }

        /// <summary>The reward-provider kind that pays an effect of this kind, for the kinds paid through a provider.</summary>
        public static bool TryGetRewardKind(ContractEffectKind kind, out string rewardKind)
        {
            switch (kind)
            {
                case ContractEffectKind.Credits:
                    rewardKind = "credits";
                    return true;
                case ContractEffectKind.Upgrade:
                    rewardKind = "ship_upgrade";
                    return true;
                default:
                    rewardKind = null;
                    return false;
            }
        }
    }

    public readonly struct ContractEffect
    {
        private readonly string _targetId;
        private readonly string _targetLabel;

        public ContractEffect(ContractEffectKind kind, double amount)
            : this(kind, amount, string.Empty, string.Empty)
        {
        }

        public ContractEffect(ContractEffectKind kind, double amount, string targetId, string targetLabel)
        {
            Kind = kind;
            Amount = amount;
            _targetId = targetId ?? string.Empty;
            _targetLabel = targetLabel ?? string.Empty;
        }

        public ContractEffectKind Kind { get; }

        public double Amount { get; }

        public string TargetId => _targetId ?? string.Empty;

        public string TargetLabel => _targetLabel ?? string.Empty;

        /// <summary>A defined kind with a finite positive amount; item and upgrade effects also need a target.</summary>
        public bool IsValid
        {
            get
            {
                if (!Enum.IsDefined(typeof(ContractEffectKind), Kind) || double.IsNaN(Amount) || double.IsInfinity(Amount) || Amount <= 0)
                {
                    return false;
                }
                return (Kind != ContractEffectKind.Item && Kind != ContractEffectKind.Upgrade) || TargetId.Trim().Length > 0;
            }
        }
    }

    /// <summary>An ordered list of effects applied in one direction.</summary>
    public sealed class ContractEffectPlan
    {
        private static readonly ContractEffectPlan EmptyReward = new ContractEffectPlan(ContractEffectDirection.Reward, Array.Empty<ContractEffect>());
        private static readonly ContractEffectPlan EmptyPenalty = new ContractEffectPlan(ContractEffectDirection.Penalty, Array.Empty<ContractEffect>());

        private readonly ContractEffect[] _effects;

        public ContractEffectPlan(ContractEffectDirection direction, IEnumerable<ContractEffect> effects)
        {
            Direction = direction;
            _effects = effects == null ? Array.Empty<ContractEffect>() : new List<ContractEffect>(effects).ToArray();
        }

        public ContractEffectDirection Direction { get; }

        public IReadOnlyList<ContractEffect> Effects => _effects;

        public bool IsEmpty => _effects.Length == 0;

        public static ContractEffectPlan Empty(ContractEffectDirection direction)
        {
            return direction == ContractEffectDirection.Penalty ? EmptyPenalty : EmptyReward;
        }
    }

    /// <summary>What became of one planned effect, and how much of it was applied.</summary>
    public readonly struct ContractEffectReceipt
    {
        private ContractEffectReceipt(ContractEffect planned, ContractEffectDirection direction, ContractEffectStatus status, double appliedAmount)
        {
            Planned = planned;
            Direction = direction;
            Status = status;
            AppliedAmount = appliedAmount;
        }

        public ContractEffect Planned { get; }

        public ContractEffectDirection Direction { get; }

        public ContractEffectStatus Status { get; }

        public double AppliedAmount { get; }

        public static ContractEffectReceipt Applied(ContractEffect planned, ContractEffectDirection direction, double appliedAmount)
        {
            return new ContractEffectReceipt(planned, direction, ContractEffectStatus.Applied, appliedAmount);
        }

        public static ContractEffectReceipt Owed(ContractEffect planned, ContractEffectDirection direction)
        {
            return new ContractEffectReceipt(planned, direction, ContractEffectStatus.Owed, 0d);
        }

        public static ContractEffectReceipt Rejected(ContractEffect planned, ContractEffectDirection direction)
        {
            return new ContractEffectReceipt(planned, direction, ContractEffectStatus.Rejected, 0d);
        }

        public static ContractEffectReceipt Suppressed(ContractEffect planned, ContractEffectDirection direction)
        {
            return new ContractEffectReceipt(planned, direction, ContractEffectStatus.Suppressed, 0d);
        }
    }
}
