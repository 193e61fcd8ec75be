/*
 * Holds per-tier effect offers plus one fallback offer, answers lookups by tier, and caches
 * whether any offer carries reward XP. Set stores an offer and clears the cache, Get falls back to
 * the contract-wide offer, and Filter builds an independent table whose offers pass through a plan
 * filter.
 */
using System;
using System.Collections.Generic;
using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Contract effect offers keyed by tier letter, with a contract-wide offer answering any tier that has no
    /// entry of its own.
    /// </summary>
    internal sealed class ContractEffectTable
    {
        private ContractEffectOffer _allTiers;
        private bool? _holdsRewardXp;
        private readonly Dictionary<char, ContractEffectOffer> _tiers = new Dictionary<char, ContractEffectOffer>();

        internal bool ContainsTier(char tier)
        {
            return _tiers.ContainsKey(tier);
        }

        /// <summary>
        /// Sets the offer for one tier; tier '\0' sets the contract-wide offer.
        /// </summary>
        internal void Set(char tier, ContractEffectOffer offer)
        {
            if (tier == '\0')
                _allTiers = offer;
            else
                _tiers[tier] = offer;
            _holdsRewardXp = null;
        }

        internal ContractEffectOffer Get(char tier)
        {
            ContractEffectOffer offer;
            // The tier is upper-cased before lookup, so Set must store uppercase letters for them
            // to be found; a miss returns the contract-wide offer, which may be null.
            if (!_tiers.TryGetValue(char.ToUpperInvariant(tier), out offer))
                return _allTiers;
            return offer;
        }

        // Cached; cleared whenever an entry is set.
        internal bool HoldsRewardXp
        {
            get
            {
                if (!_holdsRewardXp.HasValue)
                    _holdsRewardXp = FindRewardXp();
                return _holdsRewardXp.Value;
            }
        }

        internal ContractEffectTable Filter(Func<ContractEffectPlan, ContractEffectPlan> filter)
        {
            var copy = new ContractEffectTable();
            foreach (var pair in _tiers)
            {
                var filtered = pair.Value.Filter(filter);
                // A tier whose filtered offer is null is left out, so Get on the copy falls back
                // to the contract-wide offer for it.
                if (filtered != null)
                    copy._tiers[pair.Key] = filtered;
            }
            // The copy's XP cache starts unset and is computed from the filtered offers on first
            // read.
            copy._allTiers = _allTiers?.Filter(filter);
            return copy;
        }

        private bool FindRewardXp()
        {
            if (HoldsXp(_allTiers))
                return true;
            foreach (var offer in _tiers.Values)
            {
                if (HoldsXp(offer))
                    return true;
            }
            return false;
        }

        private static bool HoldsXp(ContractEffectOffer offer)
        {
            // A null offer counts as holding no XP.
            for (var i = 0; offer != null && i < offer.Count; i++)
            {
                if (ContractEffectConfig.HoldsXp(offer.Plan(i)))
                    return true;
            }
            return false;
        }
    }
}
