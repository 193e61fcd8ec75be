/*
 * Parses the string config formats used for contracts: comma lists of name=weight pairs, semicolon
 * lists of scope:weights groups, and tier-letter maps, along with loose name matching and
 * risk-text reading. Each parser skips malformed entries instead of failing, so a bad entry only
 * drops itself, and null or blank input yields an empty result. Splitting goes through
 * SplitEntries and TrySplitPair, contract names through NormalizeLookupKey and an alias table, and
 * tier letters through NormalizeTier.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TelviVia.Contracts._Shared
{
    public static class ContractConfigRules
    {
        /// <summary>
        /// Same name=weight format that ParseContractWeights reads.
        /// </summary>
        internal const string DefaultContractWeights =
            "None=2,Whistleblower=1,BlackoutAudit=1,ShadowRaid=1,ContainmentBreach=1,Survey=1,Payload=1,PestControl=1,WasteDisposal=1,"
            + "LguDataRetrieval=1,LguExtermination=1,LguExtraction=1,LguExorcism=1,LguDefusal=1";

        internal static Dictionary<MoonContractType, int> ParseContractWeights(string value)
        {
            // Example: "Survey=3, Whistleblower=-1, Survey" gives Survey 3 and Whistleblower 0,
            // and the bare last entry has no '=' and is skipped; a repeated contract keeps its
            // last weight.
            var weights = new Dictionary<MoonContractType, int>();
            foreach (var entry in SplitEntries(value, ','))
            {
                string key, rawValue;
                MoonContractType contractType;
                int weight;
                if (!TrySplitPair(entry, out key, out rawValue))
                    continue;
                if (!TryParseContract(key, out contractType))
                    continue;
                if (!int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out weight))
                    continue;
                // Negative weights clamp to zero; non-integer text such as "1.5" fails the parse
                // above and drops the entry.
                weights[contractType] = Math.Max(0, weight);
            }
            return weights;
        }

        internal static Dictionary<string, Dictionary<MoonContractType, int>> ParseScopedContractWeights(string value)
        {
            // Example: "alpha:Survey=2;beta:" keeps alpha with Survey 2 and skips beta, whose
            // colon is the last character.
            var result = new Dictionary<string, Dictionary<MoonContractType, int>>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in SplitEntries(value, ';'))
            {
                // The first colon splits scope from weights, and both sides must be non-empty.
                var colon = entry.IndexOf(':');
                if (colon <= 0 || colon >= entry.Length - 1)
                    continue;

                // Scopes are normalized, so "Alpha Site:" and "alphasite:" land on one key, and
                // the later group replaces the earlier.
                var scope = NormalizeLookupKey(entry.Substring(0, colon));
                if (string.IsNullOrWhiteSpace(scope))
                    continue;

                var weights = ParseContractWeights(entry.Substring(colon + 1));
                // A group with no usable weights is dropped, leaving that scope absent rather than
                // empty.
                if (weights.Count == 0)
                    continue;

                result[scope] = weights;
            }

            return result;
        }

        /// <summary>
        /// Reads a tier-keyed map such as "A=3,B=2" into a table keyed by the normalized tier letter.
        /// Letters it cannot map to S/A/B/C/D are dropped.
        /// </summary>
        internal static Dictionary<char, int> ParseTierIntMap(string value)
        {
            var result = new Dictionary<char, int>();
            foreach (var entry in SplitEntries(value, ','))
            {
                string key, rawValue;
                char tier;
                int parsed;
                if (!TrySplitPair(entry, out key, out rawValue))
                    continue;
                // The key is scanned for its first tier letter, so "TierB=4" reads as B; values
                // are kept as parsed, negatives included, and a repeated tier keeps its last
                // value.
                if (!TryParseTier(key, out tier))
                    continue;
                if (!int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                    continue;
                result[tier] = parsed;
            }
            return result;
        }

        /// <summary>
        /// Float form of <see cref="ParseTierIntMap"/>.
        /// </summary>
        internal static Dictionary<char, float> ParseTierFloatMap(string value)
        {
            var result = new Dictionary<char, float>();
            foreach (var entry in SplitEntries(value, ','))
            {
                string key, rawValue;
                char tier;
                float parsed;
                if (!TrySplitPair(entry, out key, out rawValue))
                    continue;
                if (!TryParseTier(key, out tier))
                    continue;
                // NumberStyles.Float with the invariant culture accepts "1.5" and exponents but no
                // thousands separators.
                if (!float.TryParse(rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                    continue;
                result[tier] = parsed;
            }
            return result;
        }

        internal static bool NameMatches(string actualName, string configuredName)
        {
            // Matching runs from strict to loose: case-insensitive equality, then raw substring
            // either way, then the same tests on keys stripped to lowercase letters and digits.
            if (string.IsNullOrWhiteSpace(actualName) || string.IsNullOrWhiteSpace(configuredName))
                return false;

            var actual = actualName.Trim();
            var configured = configuredName.Trim();
            if (actual.Equals(configured, StringComparison.OrdinalIgnoreCase))
                return true;
            // Containment in either direction means a short name matches any longer name that
            // includes it.
            if (actual.IndexOf(configured, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (configured.IndexOf(actual, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            // Normalizing lets "Blue Door" match "blue_door", which the raw tests miss.
            var normalizedActual = NormalizeLookupKey(actual);
            var normalizedConfigured = NormalizeLookupKey(configured);
            if (string.IsNullOrWhiteSpace(normalizedActual) || string.IsNullOrWhiteSpace(normalizedConfigured))
                return false;

            return normalizedActual == normalizedConfigured
                || normalizedActual.Contains(normalizedConfigured)
                || normalizedConfigured.Contains(normalizedActual);
        }

        /// <summary>
        /// Reads a free-text risk label down to one tier letter.
        /// </summary>
        internal static char ResolveRiskTier(string risk)
        {
            if (string.IsNullOrWhiteSpace(risk))
                return '\0';

            // Labels are stripped first so their letters cannot be read as a tier: "Risk level:
            // B+" becomes "B+" and resolves to 'B'.
            var normalized = risk.Trim().ToUpperInvariant()
                .Replace("RISK", string.Empty)
                .Replace("LEVEL", string.Empty)
                .Replace(":", string.Empty)
                .Trim();

            // Returns '\0' when no character is S, A, B, C or D.
            for (var i = 0; i < normalized.Length; i++)
            {
                var tier = NormalizeTier(normalized[i]);
                if (tier != '\0')
                    return tier;
            }

            return '\0';
        }

        /// <summary>
        /// On the blank-key path contract stays None; on the fallback path Enum.TryParse sets it.
        /// </summary>
        internal static bool TryParseContract(string value, out MoonContractType contract)
        {
            contract = MoonContractType.None;
            // Lookup runs on the normalized key, so "Blackout Audit", "blackout-audit" and
            // "BLACKOUTAUDIT" all hit the same case.
            var normalized = NormalizeLookupKey(value);
            if (string.IsNullOrWhiteSpace(normalized))
                return false;

            switch (normalized)
            {
                case "none":
                case "salvage":
                    contract = MoonContractType.None;
                    return true;
                case "whistleblower":
                    contract = MoonContractType.Whistleblower;
                    return true;
                case "blackoutaudit":
                case "blackout":
                    contract = MoonContractType.BlackoutAudit;
                    return true;
                case "shadowraid":
                case "blacksite":
                    contract = MoonContractType.ShadowRaid;
                    return true;
                case "containmentbreach":
                case "containment":
                    contract = MoonContractType.ContainmentBreach;
                    return true;
                case "survey":
                    contract = MoonContractType.Survey;
                    return true;
                case "wastedisposal":
                case "scrapincineration":
                case "incinerator":
                    contract = MoonContractType.WasteDisposal;
                    return true;
                case "pest":
                case "pestcontrol":
                    contract = MoonContractType.PestControl;
                    return true;
                case "data":
                case "lgudata":
                case "dataretrieval":
                case "lgudataretrieval":
                    contract = MoonContractType.LguDataRetrieval;
                    return true;
                case "extermination":
                case "lguexterm":
                case "exterm":
                case "lguextermination":
                case "exterminator":
                    contract = MoonContractType.LguExtermination;
                    return true;
                case "extract":
                case "lguextraction":
                case "extraction":
                case "lguextract":
                    contract = MoonContractType.LguExtraction;
                    return true;
                case "exorcism":
                case "lguexorcism":
                    contract = MoonContractType.LguExorcism;
                    return true;
                case "defusal":
                case "lgudefusal":
                case "bombdefusal":
                case "defusalcontract":
                    contract = MoonContractType.LguDefusal;
                    return true;
                default:
                    // Names outside the alias table fall back to Enum.TryParse on the raw text,
                    // ignoring case.
                    return Enum.TryParse(value, ignoreCase: true, out contract);
            }
        }

        internal static string NormalizeLookupKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var builder = new StringBuilder(value.Length);
            // Only letters and digits survive, lowercased; null or blank input gives an empty
            // string, which callers treat as no key.
            var normalized = value.Trim().ToLowerInvariant();
            for (var i = 0; i < normalized.Length; i++)
            {
                var c = normalized[i];
                if (char.IsLetterOrDigit(c))
                    builder.Append(c);
            }
            return builder.ToString();
        }

        private static IEnumerable<string> SplitEntries(string value, char separator)
        {
            if (string.IsNullOrWhiteSpace(value))
                yield break;

            // The iterator is lazy, so splitting happens as the caller enumerates, and blank
            // pieces between separators are dropped.
            var entries = value.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < entries.Length; i++)
            {
                var entry = entries[i].Trim();
                if (!string.IsNullOrWhiteSpace(entry))
                    yield return entry;
            }
        }

        private static bool TrySplitPair(string entry, out string key, out string value)
        {
            key = string.Empty;
            value = string.Empty;
            if (string.IsNullOrWhiteSpace(entry))
                return false;
            // Only the first '=' splits, and a leading or trailing '=' rejects the entry: "=3" and
            // "A=" fail, while "A=B=C" yields key A and value "B=C".
            var delimiter = entry.IndexOf('=');
            if (delimiter <= 0 || delimiter >= entry.Length - 1)
                return false;
            key = entry.Substring(0, delimiter).Trim();
            value = entry.Substring(delimiter + 1).Trim();
            return !string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value);
        }

        private static bool TryParseTier(string value, out char tier)
        {
            tier = '\0';
            if (string.IsNullOrWhiteSpace(value))
                return false;

            for (var i = 0; i < value.Length; i++)
            {
                tier = NormalizeTier(value[i]);
                if (tier != '\0')
                    return true;
            }

            return false;
        }

        private static char NormalizeTier(char tier)
        {
            // Case-insensitive; every other character maps to '\0', which callers read as no tier.
            switch (char.ToUpperInvariant(tier))
            {
                case 'A': return 'A';
                case 'B': return 'B';
                case 'C': return 'C';
                case 'D': return 'D';
                case 'S': return 'S';
                default: return '\0';
            }
        }
    }
}
