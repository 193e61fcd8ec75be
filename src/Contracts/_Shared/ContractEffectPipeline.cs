/*
 * Applies a contract's reward or penalty effects to a host one at a time and gives each effect a
 * receipt: applied, owed, suppressed or rejected. Apply walks the plan in order. It builds an
 * action id for each effect from the prefix and the effect's index, then calls ApplyOne, which
 * checks the effect and sends it to the handler for its kind. The quota handlers move the host's
 * quota target and add into one QuotaTotals value passed by ref. Credits and upgrades the host
 * cannot deliver now, and every accepted item, go into a shared owed list that ends up in the
 * application.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.Contracts._Shared
{
    internal static class ContractEffectPipeline
    {
        /// <summary>
        /// These reason strings are passed to the host's clamp call, picked by direction in
        /// MoveQuota.
        /// </summary>
        private const string RewardReason = "contract reward";
        private const string PenaltyReason = "contract penalty";

        /// <summary>
        /// The results and action ids are arrays indexed like the plan's effects, so entry i of
        /// each belongs to effect i. Quota totals are clamped to int, and the directive percent is
        /// rounded half away from zero, so 7.5 becomes 8. The quota target is read from the host
        /// only after every effect has run.
        /// </summary>
        internal static ContractEffectApplication Apply(ContractEffectPlan plan,
            bool quotaEnabled,
            string actionPrefix,
            IContractEffectHost host)
        {
            if (host == null) throw new ArgumentNullException(nameof(host));
            // A null plan is treated as an empty reward plan, which gives empty arrays and zero
            // totals.
            IReadOnlyList<ContractEffect> effects = plan == null ? Array.Empty<ContractEffect>() : plan.Effects;
            ContractEffectDirection direction = plan?.Direction ?? ContractEffectDirection.Reward;
            var results = new ContractEffectReceipt[effects.Count];
            var actions = new string[effects.Count];
            var owed = new List<ContractEffectLedgerEntry>();

            var quota = new QuotaTotals();
            for (int i = 0; i < effects.Count; i++)
            {
                string actionId = ActionId(actionPrefix, i);
                actions[i] = actionId;
                results[i] = ApplyOne(effects[i], direction, quotaEnabled, actionId, host, owed, ref quota);
            }

            return new ContractEffectApplication(results, actions, owed.ToArray(),
                ToInt(quota.Reduced), ToInt(quota.Increased),
                (int)Math.Round(quota.DirectivePercent, MidpointRounding.AwayFromZero),
                host.QuotaTarget);
        }

        /// <summary>
        /// Joins the prefix and the index with a colon: prefix "c7" and index 2 give "c7:2", and a
        /// null prefix gives ":2". Invariant culture keeps the digits the same in every locale.
        /// </summary>
        internal static string ActionId(string actionPrefix, int index)
            => (actionPrefix ?? string.Empty) + ":" + index.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Keeps the whole part of the amount and accepts it only if it is at least 1: 2.9 gives 2,
        /// while 0.7 and negatives fail. The !(x &gt;= 1) form makes NaN fail too. Values at or
        /// beyond int.MaxValue are capped to it.
        /// </summary>
        internal static bool TryWholeAmount(double amount, out int whole)
        {
            double truncated = Math.Truncate(amount);
            if (!(truncated >= 1))
            {
                whole = 0;
                return false;
            }

            whole = truncated >= int.MaxValue ? int.MaxValue : (int)truncated;
            return true;
        }

        /// <summary>
        /// Only an upgrade that the host reports as already unlocked counts here, and OfferUpgrade
        /// rejects such upgrades instead of owing them.
        /// </summary>
        internal static bool IsAlreadyOwned(ContractEffectKind kind, QuotaRewardResult result)
            => kind == ContractEffectKind.Upgrade && result == QuotaRewardResult.AlreadyUnlocked;

        /// <summary>
        /// The checks run in a fixed order. Invalid effects, and kinds a penalty cannot carry, are
        /// rejected before the quota switch is looked at, so they never show as suppressed. A quota
        /// effect while quota is disabled is suppressed and leaves the host untouched.
        /// </summary>
        private static ContractEffectReceipt ApplyOne(ContractEffect effect,
            ContractEffectDirection direction,
            bool quotaEnabled,
            string actionId,
            IContractEffectHost host,
            List<ContractEffectLedgerEntry> owed,
            ref QuotaTotals quota)
        {
            if (!effect.IsValid) return ContractEffectReceipt.Rejected(effect, direction);

            bool penalty = direction == ContractEffectDirection.Penalty;
            if (penalty && !ContractEffectKinds.PenaltyAccepts(effect.Kind))
                return ContractEffectReceipt.Rejected(effect, direction);

            if (ContractEffectKinds.IsQuotaEffect(effect.Kind) && !quotaEnabled)
                return ContractEffectReceipt.Suppressed(effect, direction);

            switch (effect.Kind)
            {
                case ContractEffectKind.QuotaPercent:
                    return ApplyQuotaPercent(effect, direction, host, ref quota);
                case ContractEffectKind.QuotaFlat:
                    return ApplyQuotaFlat(effect, direction, host, ref quota);
                // Credits are offered as a grant on a reward and debited on a penalty.
                case ContractEffectKind.Credits:
                    return penalty
                        ? DebitCredits(effect, direction, actionId, host, owed)
                        : OfferCredits(effect, direction, actionId, host, owed);
                case ContractEffectKind.Upgrade:
                    return OfferUpgrade(effect, direction, actionId, host, owed);
                case ContractEffectKind.Item:
                    return OweItem(effect, direction, actionId, host, owed);
                case ContractEffectKind.Xp:
                    return AwardXp(effect, direction, actionId, host);
                // Any kind without a handler is rejected.
                default:
                    return ContractEffectReceipt.Rejected(effect, direction);
            }
        }

        /// <summary>
        /// Takes a percent of the current target, rounded up, with a minimum of 1 when the target
        /// is positive. For example, 10% of 250 is 25, and 10% of 7 is 0.7, rounded up to 1. A
        /// target of 0 or below requests nothing. If the host clamps the move, the reported percent
        /// is worked out from what actually moved: 20 requested on 200 with only 15 allowed gives
        /// 7.5.
        /// </summary>
        private static ContractEffectReceipt ApplyQuotaPercent(ContractEffect effect,
            ContractEffectDirection direction,
            IContractEffectHost host,
            ref QuotaTotals quota)
        {
            int before = host.QuotaTarget;
            long current = Math.Max(0, before);
            double percent = effect.Amount;
            long requested = current <= 0
                ? 0
                : Math.Max(1L, CeilingWithoutDrift(current * percent / 100d));
            long delta = MoveQuota(host, before, current, requested, direction, ref quota);
            double actual = current == 0
                ? 0
                : delta == requested
                    ? percent
                    : Math.Round(100d * delta / current, 2, MidpointRounding.AwayFromZero);

            // The reported percent, not the requested one, is what gets summed into the
            // application's directive percent.
            quota.DirectivePercent += actual;
            return ContractEffectReceipt.Applied(effect, direction, actual);
        }

        private static ContractEffectReceipt ApplyQuotaFlat(ContractEffect effect,
            ContractEffectDirection direction,
            IContractEffectHost host,
            ref QuotaTotals quota)
        {
            if (!TryWholeAmount(effect.Amount, out int requested))
                return ContractEffectReceipt.Rejected(effect, direction);

            int before = host.QuotaTarget;
            long current = Math.Max(0, before);
            long delta = MoveQuota(host, before, current, requested, direction, ref quota);
            return ContractEffectReceipt.Applied(effect, direction, delta);
        }

        /// <summary>
        /// A reward lowers the target and a penalty raises it, so a reward of 20 on a target of 200
        /// asks for 180. The host clamps the request, and the target is written only when the
        /// result differs from the old value. The signed change goes into Reduced or Increased, and
        /// its size is returned, so a clamped move reports less than was asked.
        /// </summary>
        private static long MoveQuota(IContractEffectHost host,
            int before,
            long current,
            long delta,
            ContractEffectDirection direction,
            ref QuotaTotals quota)
        {
            bool penalty = direction == ContractEffectDirection.Penalty;
            long requested = penalty ? current + delta : current - delta;
            int after = host.ClampQuotaTarget(ToInt(requested), penalty ? PenaltyReason : RewardReason);
            if (after != before) host.SetQuotaTarget(after);

            // The change is measured from current, the old target floored at 0, and not from
            // before.
            long actualDelta = after - current;
            if (actualDelta < 0) quota.Reduced += -actualDelta;
            else quota.Increased += actualDelta;
            return Math.Abs(actualDelta);
        }

        private static ContractEffectReceipt OfferCredits(ContractEffect effect,
            ContractEffectDirection direction,
            string actionId,
            IContractEffectHost host,
            List<ContractEffectLedgerEntry> owed)
        {
            if (!TryWholeAmount(effect.Amount, out int amount))
                return ContractEffectReceipt.Rejected(effect, direction);

            // The number of quotas fulfilled at this moment is recorded on the grant and on any
            // ledger entry.
            int ordinal = host.QuotasFulfilled;
            var grant = new QuotaRewardGrant("credits", actionId, ordinal, amount, false, string.Empty);
            QuotaRewardResult result = host.OfferReward(grant);
            // Any result that does not consume the grant leaves the credits owed rather than
            // dropped.
            if (QuotaRewardOutcome.Consumes(result))
                return ContractEffectReceipt.Applied(effect, direction, amount);

            owed.Add(new ContractEffectLedgerEntry(actionId, direction, effect, ordinal));
            return ContractEffectReceipt.Owed(effect, direction);
        }

        private static ContractEffectReceipt DebitCredits(ContractEffect effect,
            ContractEffectDirection direction,
            string actionId,
            IContractEffectHost host,
            List<ContractEffectLedgerEntry> owed)
        {
            if (!TryWholeAmount(effect.Amount, out int amount))
                return ContractEffectReceipt.Rejected(effect, direction);

            // The receipt records the amount the host says it debited; a failed debit is recorded
            // as owed instead.
            if (host.TryDebitCredits(amount, out int debited))
                return ContractEffectReceipt.Applied(effect, direction, debited);

            owed.Add(new ContractEffectLedgerEntry(actionId, direction, effect, host.QuotasFulfilled));
            return ContractEffectReceipt.Owed(effect, direction);
        }

        private static ContractEffectReceipt OfferUpgrade(ContractEffect effect,
            ContractEffectDirection direction,
            string actionId,
            IContractEffectHost host,
            List<ContractEffectLedgerEntry> owed)
        {
            // Without an upgrade provider, the effect is rejected rather than owed.
            if (!host.IsRewardProviderAvailable("ship_upgrade"))
                return ContractEffectReceipt.Rejected(effect, direction);

            int ordinal = host.QuotasFulfilled;
            var grant = new QuotaRewardGrant("ship_upgrade", actionId, ordinal,
                1, false, effect.TargetId);
            QuotaRewardResult result = host.OfferReward(grant);
            if (QuotaRewardOutcome.Consumes(result))
                return ContractEffectReceipt.Applied(effect, direction, 1);
            // An upgrade that is already unlocked is rejected; any other refusal is recorded as
            // owed.
            if (IsAlreadyOwned(effect.Kind, result))
                return ContractEffectReceipt.Rejected(effect, direction);

            owed.Add(new ContractEffectLedgerEntry(actionId, direction, effect, ordinal));
            return ContractEffectReceipt.Owed(effect, direction);
        }

        /// <summary>
        /// Items are never delivered here; an accepted item only goes on the owed list. An unknown
        /// item is rejected. A known item with a non-blank name is stored as a copy that carries
        /// that name, and the receipt uses the same stored effect.
        /// </summary>
        private static ContractEffectReceipt OweItem(ContractEffect effect,
            ContractEffectDirection direction,
            string actionId,
            IContractEffectHost host,
            List<ContractEffectLedgerEntry> owed)
        {
            if (!TryWholeAmount(effect.Amount, out int quantity))
                return ContractEffectReceipt.Rejected(effect, direction);

            ContractItemLookup lookup = host.LookupItem(effect.TargetId, out quantity, out string itemName);
            if (lookup == ContractItemLookup.Unknown)
                return ContractEffectReceipt.Rejected(effect, direction);

            ContractEffect stored = lookup == ContractItemLookup.Known && !string.IsNullOrWhiteSpace(itemName)
                ? new ContractEffect(effect.Kind, effect.Amount, effect.TargetId, itemName)
                : effect;
            owed.Add(new ContractEffectLedgerEntry(actionId, direction, stored, host.QuotasFulfilled));
            return ContractEffectReceipt.Owed(stored, direction);
        }

        /// <summary>
        /// XP is awarded at once or rejected; it is never owed.
        /// </summary>
        private static ContractEffectReceipt AwardXp(ContractEffect effect,
            ContractEffectDirection direction,
            string actionId,
            IContractEffectHost host)
        {
            if (!TryWholeAmount(effect.Amount, out int amount)
                || !host.AwardRewardXp(actionId, amount))
                return ContractEffectReceipt.Rejected(effect, direction);

            return ContractEffectReceipt.Applied(effect, direction, amount);
        }

        /// <summary>
        /// Rounding to 9 decimals before taking the ceiling stops a product that floating error
        /// leaves just above a whole number from going up by one. Values at or above int.MaxValue,
        /// and NaN, give int.MaxValue.
        /// </summary>
        private static long CeilingWithoutDrift(double value)
        {
            if (!(value < int.MaxValue))
                return int.MaxValue;
            return (long)Math.Ceiling(Math.Round(value, 9, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Clamps to the int range instead of letting the cast wrap.
        /// </summary>
        private static int ToInt(long value)
        {
            if (value > int.MaxValue)
                return int.MaxValue;
            if (value < int.MinValue)
                return int.MinValue;
            return (int)value;
        }

        /// <summary>
        /// Passed by ref through every quota handler, so all effects add into the one set of totals
        /// that Apply owns.
        /// </summary>
        private struct QuotaTotals
        {
            internal long Reduced;
            internal long Increased;
            internal double DirectivePercent;
        }
    }
}
