/*
 * Fixes a contract's reward and penalty plans when it is created, from its offers and a seed, so
 * the same inputs always give the same plans. The reward plan is picked with the seed, and its
 * fallback with the seed xored with a salt. Penalties take plan 0 of their offers. Plan returns
 * these as they are, or, when quota is owned by the overhaul, swaps quota effects for fallback
 * ones once per direction and caches the result.
 */
using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.Contracts._Shared
{
    internal sealed class ContractEffectRoll
    {
        private const int RewardFallbackSalt = 0x254F5491;

        private readonly ContractEffectOffer _rewardOffer;
        private readonly ContractEffectOffer _rewardFallbackOffer;
        private readonly ContractEffectOffer _penaltyOffer;
        private readonly ContractEffectOffer _penaltyFallbackOffer;
        private readonly ContractEffectPlan _reward;
        private readonly ContractEffectPlan _rewardFallback;
        private readonly ContractEffectPlan _penalty;
        private readonly ContractEffectPlan _penaltyFallback;
        /// <summary>
        /// These are filled lazily by Plan and stay null until the first overhaul request for that
        /// direction; the dropped counts are cached beside them.
        /// </summary>
        private ContractEffectPlan _yieldedReward;
        private ContractEffectPlan _yieldedPenalty;
        private int _yieldedRewardDropped;
        private int _yieldedPenaltyDropped;

        /// <summary>
        /// The fallback offers may be null, which leaves their plans null; the reward and penalty
        /// offers are used without a null check.
        /// </summary>
        private ContractEffectRoll(MoonContractType contract,
            char tier,
            ContractEffectOffer reward,
            ContractEffectOffer rewardFallback,
            ContractEffectOffer penalty,
            ContractEffectOffer penaltyFallback,
            int seed)
        {
            Contract = contract;
            Tier = tier;
            _rewardOffer = reward;
            _rewardFallbackOffer = rewardFallback;
            _penaltyOffer = penalty;
            _penaltyFallbackOffer = penaltyFallback;
            _reward = reward.Pick(seed);
            _rewardFallback = rewardFallback?.Pick(seed ^ RewardFallbackSalt);
            _penalty = penalty.Plan(0);
            _penaltyFallback = penaltyFallback?.Plan(0);
        }

        internal MoonContractType Contract { get; }
        internal char Tier { get; }

        /// <summary>
        /// Folds the inputs in a fixed order by multiplying the running value by 397 and xoring in
        /// the next one, so swapping two inputs changes the seed. Null names hash to 0.
        /// </summary>
        internal static int Seed(int cycleKey, int levelId, string planetName, MoonContractType contract, char tier, string saveName)
            => ((((cycleKey * 397 ^ levelId) * 397 ^ Hash(planetName)) * 397 ^ (int)contract) * 397 ^ tier) * 397 ^ Hash(saveName);

        internal static ContractEffectRoll Roll(MoonContractType contract,
            char tier,
            ContractEffectOffer reward,
            ContractEffectOffer rewardFallback,
            ContractEffectOffer penalty,
            ContractEffectOffer penaltyFallback,
            int seed)
            => new ContractEffectRoll(contract, tier, reward, rewardFallback, penalty, penaltyFallback, seed);

        /// <summary>
        /// Tells whether this roll came from the given tier and offers, so a caller can keep it
        /// instead of rolling again.
        /// </summary>
        internal bool IsFrom(char tier,
            ContractEffectOffer reward,
            ContractEffectOffer rewardFallback,
            ContractEffectOffer penalty,
            ContractEffectOffer penaltyFallback)
            => Tier == tier
                && _rewardOffer == reward
                && _rewardFallbackOffer == rewardFallback
                && _penaltyOffer == penalty
                && _penaltyFallbackOffer == penaltyFallback;

        /// <summary>
        /// Later calls with the overhaul flag set return the same cached plan and dropped count, so
        /// the swap runs only once per direction.
        /// </summary>
        internal ContractEffectPlan Plan(ContractEffectDirection direction, bool quotaOverhaulOwnsQuota, out int dropped)
        {
            bool reward = direction == ContractEffectDirection.Reward;
            if (!quotaOverhaulOwnsQuota)
            {
                dropped = 0;
                return reward ? _reward : _penalty;
            }

            if (reward)
            {
                _yieldedReward ??= ContractEffectConfig.SwapQuotaEffects(_reward, _rewardFallback, out _yieldedRewardDropped);
                dropped = _yieldedRewardDropped;
                return _yieldedReward;
            }

            _yieldedPenalty ??= ContractEffectConfig.SwapQuotaEffects(_penalty, _penaltyFallback, out _yieldedPenaltyDropped);
            dropped = _yieldedPenaltyDropped;
            return _yieldedPenalty;
        }

        /// <summary>
        /// Starts from a fixed value and, for each UTF-16 char, xors the char in and multiplies by
        /// a fixed multiplier. The unchecked block lets overflow wrap.
        /// </summary>
        private static int Hash(string value)
        {
            if (value == null) return 0;
            unchecked
            {
                uint hash = 2166136261u;
                for (int i = 0; i < value.Length; i++)
                {
                    hash ^= value[i];
                    hash *= 16777619u;
                }
                return (int)hash;
            }
        }
    }
}
