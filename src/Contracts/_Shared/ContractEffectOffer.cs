using System;
using System.Collections.Generic;
using TelviVia.Core;
using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// The consequence a contract carries: a fixed effect, or a weighted table of packages.
    /// Selection is a pure function of the seed, so the first owner decides once and a replay
    /// with the same seed picks the same package.
    /// </summary>
    internal sealed class ContractEffectOffer
    {
        internal const int DefaultWeight = 100;
        internal const int MaxWeight = 1000;
        internal const int MaxPackages = 16;

        private readonly ContractEffectPlan[] _plans;
        private readonly WeightedLootEntry[] _weights;

        /// <summary>
        /// Weights must be in 1..MaxWeight, so every package has a nonzero chance of being picked;
        /// MaxPackages is not enforced here.
        /// </summary>
        internal ContractEffectOffer(System.Collections.Generic.IReadOnlyList<ContractEffectPlan> plans, System.Collections.Generic.IReadOnlyList<int> weights)
        {
            if (plans == null || weights == null || plans.Count == 0 || plans.Count != weights.Count)
            {
                throw new ArgumentException("An offer needs at least one package and one weight per package.");
            }

            _plans = new ContractEffectPlan[plans.Count];
            _weights = new WeightedLootEntry[plans.Count];
            for (int index = 0; index < plans.Count; index++)
            {
                if (weights[index] < 1 || weights[index] > MaxWeight)
                {
                    throw new ArgumentOutOfRangeException(nameof(weights));
                }

                _plans[index] = plans[index] ?? throw new ArgumentNullException(nameof(plans));
                // Only the weight matters to the pick; the name and count are placeholders, and
                // the pick is mapped back by index.
                _weights[index] = new WeightedLootEntry(string.Empty, weights[index], 1);
            }
        }

        internal int Count => _plans.Length;

        internal static ContractEffectOffer Single(ContractEffectPlan plan)
        {
            return new ContractEffectOffer(new[] { plan }, new[] { DefaultWeight });
        }

        internal ContractEffectPlan Plan(int index)
        {
            return _plans[index];
        }

        internal int Weight(int index)
        {
            return _weights[index].Weight;
        }

        internal ContractEffectPlan Pick(int seed)
        {
            // A single package skips hashing, so its result does not depend on the seed.
            return _plans.Length == 1
                ? _plans[0]
                : _plans[WeightedLootPool.PickIndex(_weights, Unit(seed))];
        }

        /// <summary>
        /// SplitMix64 finalizer over the seed, top 53 bits as a unit interval.
        /// </summary>
        internal static double Unit(int seed)
        {
            unchecked
            {
                // The seed is widened through uint, so a negative seed maps to a 32-bit pattern
                // and not a sign-extended one; for example -1 becomes 0xFFFFFFFF.
                ulong z = ((ulong)(uint)seed ^ ((ulong)(uint)seed >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                z ^= z >> 31;
                // 53 bits fill a double mantissa exactly, so the result lies in [0, 1) and never
                // reaches 1.
                return (z >> 11) * (1.0 / (1UL << 53));
            }
        }

        /// <summary>
        /// A package whose mechanism cannot hold over existing state maps to null and drops out
        /// of the offer. An offer that filters to nothing yields NULL — no payload — rather than
        /// a fixed fallback the player never saw. Multi-package offers drop the ineligible
        /// packages themselves and keep the survivors; an offer the filter left unchanged is
        /// returned as is.
        /// </summary>
        internal ContractEffectOffer Filter(Func<ContractEffectPlan, ContractEffectPlan> filter)
        {
            List<ContractEffectPlan> plans = new(_plans.Length);
            List<int> weights = new(_plans.Length);
            bool unchanged = true;
            for (int index = 0; index < _plans.Length; index++)
            {
                ContractEffectPlan next = filter(_plans[index]);
                // ReferenceEquals is used so a filter that returns a fresh but equal plan still
                // counts as a change and rebuilds the offer.
                unchanged &= ReferenceEquals(next, _plans[index]);
                if (next != null)
                {
                    plans.Add(next);
                    weights.Add(_weights[index].Weight);
                }
            }

            if (unchanged)
            {
                return this;
            }

            // Survivors keep their original weights, so the relative odds among the remaining
            // packages do not change.
            return plans.Count == 0 ? null : new ContractEffectOffer(plans, weights);
        }
    }
}
