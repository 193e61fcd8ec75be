/*
 * Turns semicolon-separated per-tier effect strings into ContractEffectTable values and reshapes
 * the resulting plans. Parse cuts the text into tier segments. ParseOffer splits each segment into
 * '|' packages with an optional "weight@" prefix. ParseList splits a package on ',', and
 * TryParseEffect splits each entry on ':' and checks its amount. Resolve then picks a tier's offer
 * from a contract override, then the shared table, then a built-in 25 percent quota offer. The
 * filter and swap helpers strip quota or XP effects from parsed plans. Every problem adds a
 * message to the caller's warnings collection, which may be null, and parsing goes on without
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.Contracts._Shared
{
    /// <summary>Tolerant parsing for the shared effect-list config keys.</summary>
    internal static class ContractEffectConfig
    {
        /// <summary>
        /// Reward and penalty defaults hold the same amounts. Both use the "tier=list" segments
        /// joined by ';' that Parse reads.
        /// </summary>
        internal const string DefaultRewardEffectsByTier = "D=quota_percent:15;C=quota_percent:15;B=quota_percent:20;A=quota_percent:25;S=quota_percent:30";

        internal const string DefaultPenaltyEffectsByTier = "D=quota_percent:15;C=quota_percent:15;B=quota_percent:20;A=quota_percent:25;S=quota_percent:30";

        /// <summary>The per-tier QuotaOverhaul fallback list: credits, never percent shares.</summary>
        internal const string DefaultQuotaOverhaulRewardEffectsByTier = "D=credits:60;C=credits:60;B=credits:80;A=credits:100;S=credits:120";

        internal const string DefaultQuotaOverhaulPenaltyEffectsByTier = "D=credits:60;C=credits:60;B=credits:80;A=credits:100;S=credits:120";

        /// <summary>
        /// Caps the entries ParseList reads from one package. It also caps the result of
        /// SwapQuotaEffects, which trims any excess and reports the count.
        /// </summary>
        internal const int MaxEffectsPerList = 8;
        /// <summary>
        /// An item quantity above this makes the entry invalid; it is not clamped.
        /// </summary>
        internal const int MaxItemQuantity = 12;
        internal const double FallbackQuotaPercent = 25d;
        /// <summary>
        /// Credit and XP amounts above these caps are clamped with a warning rather than rejected.
        /// </summary>
        internal const int MaxCreditAmount = 1_000_000;
        internal const int MaxRewardXp = 2000;

        /// <summary>
        /// Packages after the sixteenth in one '|' list are ignored with a warning.
        /// </summary>
        private const int MaxPackagesPerOffer = 16;
        private const int DefaultPackageWeight = 100;
        /// <summary>
        /// A weight outside 1..1000 drops its package. An unweighted package counts as 100, so
        /// "300@a|b" rolls a three times as often as b.
        /// </summary>
        private const int MinPackageWeight = 1;
        private const int MaxPackageWeight = 1000;

        /// <summary>Parse a per-tier effect table; malformed entries are skipped with warnings.</summary>
        /// <remarks>
        /// A penalty entry may hold several packages, but only the first one is used.
        /// </remarks>
        internal static ContractEffectTable Parse(string text, ContractEffectDirection direction, ICollection<string> warnings)
        {
            // Empty or blank text yields an empty table, so Resolve falls through to the shared
            // table or the fallback offer.
            var sharedTier = new ContractEffectTable();
            if (string.IsNullOrWhiteSpace(text))
            {
                return sharedTier;
            }

            // Created only when a penalty list has packages, so the tiers can be named in one
            // warning after the loop.
            List<string> multiPackageTiers = null;
            var segments = text.Split(';');
            for (var index = 0; index < segments.Length; index++)
            {
                var segment = segments[index].Trim();
                // A segment without '=' applies to all tiers and is stored under '\0'. An empty
                // segment, such as one after a trailing ';', reaches ParseList as an empty list
                // and only yields an "Invalid … effect" warning.
                var separator = segment.IndexOf('=');
                var tier = '\0';
                var listText = segment;
                if (separator >= 0)
                {
                    var tierText = segment.Substring(0, separator).Trim();
                    // The tier must be exactly one character from D, C, B, A or S, in either case.
                    // "s=" is read as S, while "AA=" or "=" alone are rejected.
                    if (tierText.Length != 1 || "DCBAS".IndexOf(char.ToUpperInvariant(tierText[0])) < 0)
                    {
                        warnings?.Add("Invalid effect segment '" + segment + "'; expected a D, C, B, A or S tier.");
                        continue;
                    }

                    tier = char.ToUpperInvariant(tierText[0]);
                    listText = segment.Substring(separator + 1).Trim();
                }

                var offer = ParseOffer(listText, direction, tier, warnings, ref multiPackageTiers);
                // A null offer means nothing in the segment parsed, so any earlier list for that
                // tier stays in place.
                if (offer != null)
                {
                    // Only named tiers are checked for duplicates. A repeated all-tier list
                    // replaces the earlier one without a warning.
                    if (tier != '\0' && sharedTier.ContainsTier(tier))
                    {
                        warnings?.Add(string.Format(CultureInfo.InvariantCulture, "Duplicate effect tier '{0}' in '{1}'; the later list wins.", tier, segment));
                    }

                    sharedTier.Set(tier, offer);
                }
            }

            if (multiPackageTiers != null)
            {
                // One combined warning, e.g. "… used for B, S." when two penalty tiers held
                // packages.
                warnings?.Add("Penalty lists take one package per tier; only the first package is used for " + string.Join(", ", multiPackageTiers) + ".");
            }

            return sharedTier;
        }

        /// <summary>
        /// Parse the QuotaOverhaul branch of a list: quota-shaping effects
        /// (<see cref="ContractEffectKinds.IsQuotaEffect"/>) are stripped from each package with a warning,
        /// and a package left with nothing else is dropped.
        /// </summary>
        internal static ContractEffectTable ParseQuotaOverhaulFallback(string text, ContractEffectDirection direction, ICollection<string> warnings)
        {
            // The callback returns the plan to keep, or null to drop it. An explicit "none"
            // package holds no quota effects, so it comes back as the same instance and is kept.
            return Parse(text, direction, warnings).Filter(
                plan =>
                {
                    var filtered = WithoutQuotaEffects(plan);
                    // WithoutQuotaEffects returns the same instance when there was nothing to
                    // strip. Untouched plans therefore skip the warning loop.
                    if (ReferenceEquals(filtered, plan))
                    {
                        return plan;
                    }

                    foreach (var one in plan.Effects)
                    {
                        if (ContractEffectKinds.IsQuotaEffect(one.Kind))
                        {
                            warnings?.Add("Quota effect '" + ContractEffectKinds.ToId(one.Kind) + ":" + one.Amount.ToString(CultureInfo.InvariantCulture) + "' is not paid while QuotaOverhaul owns the quota; entry skipped.");
                        }
                    }

                    // A package made only of quota effects ends up empty and is dropped; the
                    // warnings above still name each stripped entry.
                    return filtered.IsEmpty ? null : filtered;
                });
        }

        /// <summary>Whether a package holds the reward-XP effect.</summary>
        internal static bool HoldsXp(ContractEffectPlan plan)
        {
            foreach (var one in plan.Effects)
            {
                if (one.Kind == ContractEffectKind.RewardXp)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Remove reward packages that hold reward XP, warning how many were dropped.</summary>
        internal static ContractEffectTable WithoutRewardXp(ContractEffectTable table, ICollection<string> warnings)
        {
            if (table == null)
            {
                return null;
            }

            // Counted inside the filter callback, so a single warning reports the total after
            // filtering.
            var dropped = 0;
            var filtered = table.Filter(
                plan =>
                {
                    if (!HoldsXp(plan))
                    {
                        return plan;
                    }

                    dropped++;
                    return null;
                });
            if (dropped > 0)
            {
                warnings?.Add(string.Format(CultureInfo.InvariantCulture, "{0} package(s) holding xp are not rolled: ZENRIRIXUpgrades cannot pay reward XP in this ", dropped) +
                    "lobby (not installed, too old, progression off or Contract Work off).");
            }

            return filtered;
        }

        /// <summary>Specific contract override first, then the shared table, then the built-in fallback offer.</summary>
        internal static ContractEffectOffer Resolve(ContractEffectDirection direction, char tier, ContractEffectTable contractOverride, ContractEffectTable shared)
        {
            // The override is consulted per tier. When it has only S, tier B still comes from the
            // shared table, and a null table at either level is skipped.
            var offer = contractOverride?.Get(tier) ?? shared?.Get(tier);
            if (offer != null)
            {
                return offer;
            }

            // Neither table had the tier, so the built-in 25 percent quota offer for this
            // direction is used.
            return direction == ContractEffectDirection.Penalty ? FallbackPenalty : FallbackReward;
        }

        /// <summary>The plan without its quota-shaping effects; the same instance when it holds none.</summary>
        internal static ContractEffectPlan WithoutQuotaEffects(ContractEffectPlan plan)
        {
            // Stays null until the first quota effect turns up. That effects before it are copied,
            // and a plan with none is returned as the same instance, which callers test with
            // ReferenceEquals.
            List<ContractEffect> kept = null;
            for (var index = 0; index < plan.Effects.Count; index++)
            {
                if (ContractEffectKinds.IsQuotaEffect(plan.Effects[index].Kind))
                {
                    if (kept == null)
                    {
                        // At least one effect is being removed, so Count - 1 is enough capacity.
                        kept = new List<ContractEffect>(plan.Effects.Count - 1);
                        for (var before = 0; before < index; before++)
                        {
                            kept.Add(plan.Effects[before]);
                        }
                    }
                }
                else if (kept != null)
                {
                    kept.Add(plan.Effects[index]);
                }
            }

            // Example: credits, quota_percent, items gives a new plan holding credits and items in
            // that order.
            return kept == null ? plan : new ContractEffectPlan(plan.Direction, kept);
        }

        /// <summary>
        /// Replace the quota-shaping effects of a resolved plan with the fallback plan's effects, placed
        /// where the first quota effect stood; entries past the list limit are dropped and counted.
        /// </summary>
        internal static ContractEffectPlan SwapQuotaEffects(ContractEffectPlan resolved, ContractEffectPlan fallback, out int dropped)
        {
            dropped = 0;
            var effects = resolved.Effects;
            // Locates the first quota effect; the fallback effects are inserted at that position.
            var firstQuota = 0;
            while (firstQuota < effects.Count && !ContractEffectKinds.IsQuotaEffect(effects[firstQuota].Kind))
            {
                firstQuota++;
            }

            // With no quota effect, the resolved plan is returned unchanged and dropped stays 0.
            if (firstQuota == effects.Count)
            {
                return resolved;
            }

            // Example: credits:50, quota_percent:20, item, quota_credits:10, with a fallback of
            // credits:60, gives credits:50, credits:60, item. A null fallback only removes the
            // quota effects.
            var swapped = new List<ContractEffect>(effects.Count + (fallback?.Effects.Count ?? 0));
            for (var index = 0; index < effects.Count; index++)
            {
                if (index == firstQuota && fallback != null)
                {
                    swapped.AddRange(fallback.Effects);
                }

                if (!ContractEffectKinds.IsQuotaEffect(effects[index].Kind))
                {
                    swapped.Add(effects[index]);
                }
            }

            // Example: 7 kept effects plus 3 fallback effects make 10, so the last 2 are removed
            // and dropped is 2.
            if (swapped.Count > MaxEffectsPerList)
            {
                dropped = swapped.Count - MaxEffectsPerList;
                swapped.RemoveRange(MaxEffectsPerList, dropped);
            }

            return new ContractEffectPlan(resolved.Direction, swapped);
        }

        // What no list names: a 25 percent quota effect on every tier.
        private static readonly ContractEffectOffer FallbackReward = ContractEffectOffer.Single(
            new ContractEffectPlan(ContractEffectDirection.Reward, new[] { new ContractEffect(ContractEffectKind.QuotaPercent, FallbackQuotaPercent) }));
        private static readonly ContractEffectOffer FallbackPenalty = ContractEffectOffer.Single(
            new ContractEffectPlan(ContractEffectDirection.Penalty, new[] { new ContractEffect(ContractEffectKind.QuotaPercent, FallbackQuotaPercent) }));

        private static ContractEffectOffer ParseOffer(string list, ContractEffectDirection direction, char tier, ICollection<string> warnings, ref List<string> penaltyPackageTiers)
        {
            // No '|' and no weight prefix means a plain single package. "50@credits:10" has a
            // weight, so it takes the package path below.
            if (list.IndexOf('|') < 0 && WeightSeparator(list) < 0)
            {
                return SingleOrNull(ParseList(list, direction, warnings));
            }

            // The tier is recorded here even for a lone weighted package, and the warning in Parse
            // then names it.
            if (direction == ContractEffectDirection.Penalty)
            {
                // Only the first package is rolled.
                (penaltyPackageTiers ?? (penaltyPackageTiers = new List<string>())).Add(tier == '\0' ? "the all-tier list" : tier.ToString());
                var firstSeparator = list.IndexOf('|');
                var current = firstSeparator < 0 ? list : list.Substring(0, firstSeparator);
                // Keeps only the first package and cuts off its weight prefix without checking it.
                // WeightSeparator returns -1 when there is none, so +1 keeps the whole text.
                // Example: "50@credits:10|items:x" gives "credits:10".
                return SingleOrNull(ParseList(current.Substring(WeightSeparator(current) + 1).Trim(), direction, warnings));
            }

            var label = tier == '\0' ? "The all-tier list" : "Tier " + tier;
            var packageTexts = list.Split('|');
            if (packageTexts.Length > MaxPackagesPerOffer && warnings != null)
            {
                warnings.Add(string.Format(CultureInfo.InvariantCulture, "{0} lists {1} packages; packages after the ", label, packageTexts.Length) +
                    string.Format(CultureInfo.InvariantCulture, "{0}th are dropped.", MaxPackagesPerOffer));
            }

            // Extra packages are skipped unparsed, so errors in them raise no further warnings.
            var packageCount = Math.Min(packageTexts.Length, MaxPackagesPerOffer);
            var packages = new List<ContractEffectPlan>(packageCount);
            var weights = new List<int>(packageCount);
            var anyWeighted = false;
            var anyUnweighted = false;
            for (var index = 0; index < packageCount; index++)
            {
                var raw = packageTexts[index].Trim();
                var body = raw;
                var weight = DefaultPackageWeight;
                var separator = WeightSeparator(raw);
                if (separator >= 0)
                {
                    var weightText = raw.Substring(0, separator).Trim();
                    // NumberStyles.None refuses signs and inner spaces, so "+5" and "-1" are
                    // invalid weights, along with 0 and 1001.
                    if (!int.TryParse(weightText, NumberStyles.None, CultureInfo.InvariantCulture, out weight) ||
                        weight < MinPackageWeight || weight > MaxPackageWeight)
                    {
                        warnings?.Add("Package '" + raw + "' has an invalid weight '" + weightText + "' " +
                            string.Format(CultureInfo.InvariantCulture, "(expected a whole number from {0} to {1}); package dropped.", MinPackageWeight, MaxPackageWeight));
                        continue;
                    }

                    body = raw.Substring(separator + 1).Trim();
                }

                if (body.Length == 0)
                {
                    warnings?.Add("Empty package in '" + list + "'; package dropped.");
                    continue;
                }

                // Null when no entry in the package parsed; ParseList has already warned about
                // each bad entry.
                var plan = ParseList(body, direction, warnings);
                if (plan == null)
                {
                    continue;
                }

                // packages and weights grow together, so the weight at each index belongs to the
                // package at the same index.
                packages.Add(plan);
                weights.Add(weight);
                anyWeighted |= separator >= 0;
                anyUnweighted |= separator < 0;
            }

            if (anyWeighted && anyUnweighted)
            {
                warnings?.Add(label + " mixes weighted and unweighted packages; each unweighted package weighs " +
                    string.Format(CultureInfo.InvariantCulture, "{0}.", DefaultPackageWeight));
            }

            // When every package was dropped, the result is null and Parse leaves the tier unset.
            return packages.Count == 0 ? null : new ContractEffectOffer(packages, weights);
        }

        /// <summary>
        /// Returns the index of an '@' that comes before the first ':', or -1. Example:
        /// "30@credits:50" gives 2. "30@none" also gives 2, since it has no ':'.
        /// </summary>
        private static int WeightSeparator(string package)
        {
            var at = package.IndexOf('@');
            if (at < 0)
            {
                return -1;
            }

            // '@' after the first ':' belongs to an item kind segment ("item:12@snow"), not a weight.
            var colon = package.IndexOf(':');
            return colon >= 0 && at >= colon ? -1 : at;
        }

        private static ContractEffectOffer SingleOrNull(ContractEffectPlan plan)
        {
            return plan == null ? null : ContractEffectOffer.Single(plan);
        }

        private static ContractEffectPlan ParseList(string text, ContractEffectDirection direction, ICollection<string> warnings)
        {
            // "none", in any case, gives an empty plan rather than null. A tier can therefore name
            // no effects on purpose, while null still means nothing valid parsed.
            if (string.Equals(text, "none", StringComparison.OrdinalIgnoreCase))
            {
                return ContractEffectPlan.Empty(direction);
            }

            // Entries past the limit are neither parsed nor warned about one by one.
            var entries = text.Split(',');
            if (entries.Length > MaxEffectsPerList && warnings != null)
            {
                warnings.Add(string.Format(CultureInfo.InvariantCulture, "Effect list '{0}' exceeds {1} entries; extras were dropped.", text, MaxEffectsPerList));
            }

            var count = Math.Min(entries.Length, MaxEffectsPerList);
            var effects = new List<ContractEffect>(count);
            for (var index = 0; index < count; index++)
            {
                var entry = entries[index].Trim();
                if (!TryParseEffect(entry, direction, warnings, out var effect))
                {
                    // TryParseEffect may already have added its own warning, for example for a
                    // clamped amount. Failures get only this generic line.
                    warnings?.Add("Invalid " + direction.ToString().ToLowerInvariant() + " effect '" + entry + "'; entry skipped.");
                    continue;
                }

                effects.Add(effect);
            }

            // Null signals an unusable package to ParseOffer, and from there to Parse.
            return effects.Count == 0 ? null : new ContractEffectPlan(direction, effects);
        }

        private static bool TryParseEffect(string entry, ContractEffectDirection direction, ICollection<string> warnings, out ContractEffect effect)
        {
            effect = default;
            // The first field is the kind id and the second the amount or name. Only item entries
            // take a third field.
            var fields = entry.Split(':');
            if (fields.Length < 2 || !ContractEffectKinds.TryParse(fields[0], out var kind))
            {
                return false;
            }

            // Kinds a penalty may not use are rejected with the same generic warning as a
            // malformed entry.
            if (direction == ContractEffectDirection.Penalty && !ContractEffectKinds.PenaltyAccepts(kind))
            {
                return false;
            }

            var amountText = fields[1].Trim();
            switch (kind)
            {
                case ContractEffectKind.QuotaPercent:
                    // The percent must be in (0, 100]. NaN, 0, negatives, infinity and any extra
                    // ':' field are rejected.
                    if (fields.Length != 2 || !double.TryParse(amountText, NumberStyles.Float, CultureInfo.InvariantCulture, out var percent) ||
                        double.IsNaN(percent) || percent <= 0d || percent > 100d)
                    {
                        return false;
                    }

                    effect = new ContractEffect(kind, percent);
                    return true;
                case ContractEffectKind.QuotaCredits:
                case ContractEffectKind.Credits:
                case ContractEffectKind.RewardXp:
                    var cap = kind == ContractEffectKind.RewardXp ? MaxRewardXp : MaxCreditAmount;
                    // The amount is parsed as a long, so values past the int range still clamp.
                    // "credits:5000000" becomes 1,000,000 with a warning, while text past the long
                    // range fails to parse.
                    if (fields.Length != 2 || !long.TryParse(amountText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var amount) || amount < 1)
                    {
                        return false;
                    }

                    if (amount > cap)
                    {
                        warnings?.Add("Effect '" + entry + "' exceeds the " + cap.ToString(CultureInfo.InvariantCulture) + " limit; " + cap.ToString(CultureInfo.InvariantCulture) + " is used.");
                        amount = cap;
                    }

                    effect = new ContractEffect(kind, amount);
                    return true;
                case ContractEffectKind.Items:
                    // The format is kind:name or kind:name:quantity, with a quantity of 1 when it
                    // is left out. The name serves as both id and display text.
                    if (fields.Length > 3 || amountText.Length == 0)
                    {
                        return false;
                    }

                    var quantity = 1;
                    if (fields.Length == 3 && (!TryPositiveInt(fields[2].Trim(), out quantity) || quantity > MaxItemQuantity))
                    {
                        return false;
                    }

                    effect = new ContractEffect(kind, quantity, amountText, amountText);
                    return true;
                case ContractEffectKind.Disruption:
                    if (fields.Length != 2 || !IsIdentifier(amountText))
                    {
                        return false;
                    }

                    // A disruption has a fixed amount of 1. It keeps the raw identifier and a
                    // spaced form for display.
                    effect = new ContractEffect(kind, 1d, amountText, SplitCapitals(amountText));
                    return true;
                // Kinds not handled here are refused, even if ContractEffectKinds.TryParse
                // recognises them.
                default:
                    return false;
            }
        }

        private static bool TryPositiveInt(string text, out int value)
        {
            // NumberStyles.Integer allows a leading sign and surrounding spaces, but 0 and
            // negatives fail the >= 1 check.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value >= 1;
        }

        private static bool IsIdentifier(string text)
        {
            // char.IsLetter also accepts non-ASCII letters, so identifiers are not limited to
            // English letters.
            if (text.Length == 0 || !(char.IsLetter(text[0]) || text[0] == '_'))
            {
                return false;
            }

            for (var index = 1; index < text.Length; index++)
            {
                if (!(char.IsLetterOrDigit(text[index]) || text[index] == '_'))
                {
                    return false;
                }
            }

            return true;
        }

        // Identifier form for log lines and dialogue ("HornWindow" -> "Horn Window"): a space opens at
        // an upper-case letter that starts a new word, so acronym runs stay intact ("APCMeter" ->
        // "APC Meter").
        private static string SplitCapitals(string text)
        {
            var builder = new System.Text.StringBuilder(text.Length);
            for (var index = 0; index < text.Length; index++)
            {
                if (index > 0 && char.IsUpper(text[index]))
                {
                    // Trace of "APCMeter": 'P' and 'C' follow an upper-case letter and are
                    // followed by one, so they get no space. 'M' follows 'C' but is followed by
                    // lower-case 'e', so a space opens. "Horn2Window" splits before 'W' because
                    // '2' is not upper-case.
                    var startsWord = !char.IsUpper(text[index - 1]) || (index + 1 < text.Length && char.IsLower(text[index + 1]));
                    if (startsWord)
                    {
                        builder.Append(' ');
                    }
                }

                builder.Append(text[index]);
            }

            return builder.ToString();
        }
    }
}
