/*
 * Binds per-contract BepInEx config entries for random contract selection and decides whether a
 * contract may roll on a given landing. ContractSelectionConfig creates one
 * ContractSelectionProfile for each entry in SelectableContracts. BuildBaseWeights turns those
 * profiles into a weight table. ContractEligibilityService.Evaluate runs a profile through a fixed
 * order of gates and returns the first denial, or an allow when every gate passes. List entries
 * are split on commas, trimmed and de-duplicated case-insensitively, and every name comparison
 * goes through ContractConfigRules.NameMatches.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Holds the config entries for one contract type. For the None baseline, only Contract and
    /// Weight are assigned and every other entry stays null, so readers of those entries must
    /// null-guard.
    /// </summary>
    internal sealed class ContractSelectionProfile
    {
        internal readonly MoonContractType Contract;
        internal readonly ConfigEntry<bool> Enabled;
        internal readonly ConfigEntry<int> Weight;
        internal readonly ConfigEntry<int> UnlockAtCompletedQuota;
        internal readonly ConfigEntry<string> RewardEffectsOverride;
        internal readonly ConfigEntry<string> PenaltyEffectsOverride;
        internal readonly ConfigEntry<string> MoonAllowList;
        internal readonly ConfigEntry<string> MoonDenyList;
        internal readonly ConfigEntry<string> ConstellationAllowList;
        internal readonly ConfigEntry<string> ConstellationDenyList;
        internal readonly ConfigEntry<string> InteriorAllowList;
        internal readonly ConfigEntry<string> InteriorDenyList;

        /// <summary>
        /// The contract type picks the section every entry is bound under, and defaultWeight is
        /// only the initial value written to a new config file.
        /// </summary>
        internal ContractSelectionProfile(ConfigFile config, MoonContractType contract, int defaultWeight)
        {
            Contract = contract;
            if (contract == MoonContractType.None)
            {
                // The vanilla salvage baseline has neither a payload nor a gate set: it exists only as one side of the
                // random-selection weighing against every enabled contract's own weight.
                Weight = config.Bind("Contracts", "No Contract Weight", Math.Max(0, defaultWeight),
                    "Host only. Random-selection weight for landing with no directive (vanilla Salvage), weighed against " +
                    "every enabled contract's Selection Weight. Zero means a directive rolls whenever any contract is eligible.");
                // Returning here leaves Enabled, the unlock gate, both overrides and all six lists
                // null for the baseline.
                return;
            }

            string section = SectionFor(contract);
            Enabled = config.Bind(section, "Enabled", true, "Host only. Master switch: when false this contract never rolls, regardless of weights.");
            // Math.Max only clamps the default; a hand-edited negative value still loads, so
            // BuildBaseWeights clamps again and Evaluate tests for <= 0.
            Weight = config.Bind(section, "Selection Weight", Math.Max(0, defaultWeight),
                "Host only. Random-selection weight against the other contracts and No Contract Weight. Zero disables random selection.");
            // The AcceptableValueRange keeps the stored unlock count within 0 to 99.
            UnlockAtCompletedQuota = config.Bind(section, "Unlock After Completed Quotas", 0,
                new ConfigDescription("Host only. Completed quota count required before this contract can roll. Zero means immediately available.",
                    new AcceptableValueRange<int>(0, 99)));
            RewardEffectsOverride = config.Bind(section, "Reward Effects Override", string.Empty,
                "Host only. Success rewards for this contract. Blank inherits Reward Effects By Risk from Contracts; none " +
                "disables rewards. Same format as the shared table, packages included: " +
                "T=60@effect,effect|40@effect;T=effect or an all-tier list without T=; a tier listed here replaces that tier's " +
                "packages. Kinds: quota_percent, quota_flat, credits, next_landing_item:Name[:quantity], ship_upgrade:UpgradeId " +
                "and xp:N (1-2000 XP for every player, needs ZENRIRIX Upgrades). At most 8 effects per package.");
            PenaltyEffectsOverride = config.Bind(section, "Penalty Effects Override", string.Empty,
                "Host only. Ordered, stacking failure penalties. Blank inherits Penalty Effects By Risk from Contracts; none " +
                "disables penalties. Same format as the shared table: T=effect, effect;T=effect " +
                "or an all-tier list without T=; a list with | or a weight@ prefix uses its first package and logs a warning. Allowed " +
                "kinds: quota_percent, quota_flat and credits; xp is refused. At most 8 effects per list.");
            // Both returned tables are discarded here; the calls only run the cached table lookup
            // on each override entry once, at construction.
            MoonContractState.GetCachedContractEffectTable(RewardEffectsOverride,
                ContractEffectDirection.Reward, false, false);
            MoonContractState.GetCachedContractEffectTable(PenaltyEffectsOverride,
                ContractEffectDirection.Penalty, false, false);
            // These lists are stored as raw strings and parsed again by the list properties on
            // every read.
            MoonAllowList = config.Bind(section, "Moon Allow List", string.Empty, "Comma-separated moon names. Empty allows every otherwise eligible moon.");
            MoonDenyList = config.Bind(section, "Moon Deny List", string.Empty, "Comma-separated moon names that always reject this contract.");
            ConstellationAllowList = config.Bind(section, "Constellation Allow List", string.Empty, "Comma-separated constellation names. Empty allows every constellation.");
            ConstellationDenyList = config.Bind(section, "Constellation Deny List", string.Empty, "Comma-separated constellation names that always reject this contract.");
            InteriorAllowList = config.Bind(section, "Interior Allow List", string.Empty, "Comma-separated DungeonFlow names. Empty allows every otherwise eligible interior.");
            InteriorDenyList = config.Bind(section, "Interior Deny List", string.Empty, "Comma-separated DungeonFlow names that always reject this contract.");
        }

        /// <summary>
        /// Maps a contract type to its config section header; unlisted types fall back to the
        /// shared "Contracts" section.
        /// </summary>
        internal static string SectionFor(MoonContractType contract)
        {
            switch (contract)
            {
                case MoonContractType.Whistleblower: return "Whistleblower";
                case MoonContractType.BlackoutAudit: return "Blackout Audit";
                case MoonContractType.ShadowRaid: return "Shadow Raid";
                case MoonContractType.ContainmentBreach: return "Containment Breach";
                case MoonContractType.Survey: return "Survey";
                case MoonContractType.Payload: return "Payload";
                case MoonContractType.PestControl: return "Pest Control";
                case MoonContractType.WasteDisposal: return "Waste Disposal";
                case MoonContractType.LguDataRetrieval: return "Data Retrieval";
                case MoonContractType.LguExtermination: return "Extermination";
                case MoonContractType.LguExtraction: return "Extraction";
                case MoonContractType.LguExorcism: return "Exorcism";
                case MoonContractType.LguDefusal: return "Defusal";
                default: return "Contracts";
            }
        }

        /// <summary>
        /// A null Enabled means the None baseline, which counts as enabled.
        /// </summary>
        internal bool IsEnabled => Enabled == null || Enabled.Value;

        /// <summary>
        /// Each property re-splits the entry's current value on every read, so config edits apply
        /// without rebuilding the profile; a null entry gives an empty list.
        /// </summary>
        internal IReadOnlyList<string> MoonAllows => Split(MoonAllowList?.Value);
        internal IReadOnlyList<string> MoonDenies => Split(MoonDenyList?.Value);
        internal IReadOnlyList<string> ConstellationAllows => Split(ConstellationAllowList?.Value);
        internal IReadOnlyList<string> ConstellationDenies => Split(ConstellationDenyList?.Value);
        internal IReadOnlyList<string> InteriorAllows => Split(InteriorAllowList?.Value);
        internal IReadOnlyList<string> InteriorDenies => Split(InteriorDenyList?.Value);

        /// <summary>
        /// For example, " Vow, ,vow,Titan " splits to " Vow", " ", "vow", "Titan ", trims to "Vow",
        /// "", "vow", "Titan", drops the blank and, ignoring case, keeps the first "Vow", giving
        /// Vow, Titan. Null gives an empty array.
        /// </summary>
        internal static IReadOnlyList<string> Split(string value)
        {
            return (value ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim())
                .Where(item => item.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }

    internal sealed class ContractSelectionConfig
    {
        /// <summary>
        /// Every type in this array gets a profile, and these are the only types Get can return;
        /// the baseline None is listed first.
        /// </summary>
        internal static readonly MoonContractType[] SelectableContracts =
        {
            MoonContractType.None,
            MoonContractType.Whistleblower,
            MoonContractType.BlackoutAudit,
            MoonContractType.ShadowRaid,
            MoonContractType.ContainmentBreach,
            MoonContractType.Survey,
            MoonContractType.Payload,
            MoonContractType.PestControl,
            MoonContractType.WasteDisposal,
            MoonContractType.LguDataRetrieval,
            MoonContractType.LguExtermination,
            MoonContractType.LguExtraction,
            MoonContractType.LguExorcism,
            MoonContractType.LguDefusal
        };

        /// <summary>
        /// Holds one profile per selectable contract type, filled once by the constructor.
        /// </summary>
        private readonly Dictionary<MoonContractType, ContractSelectionProfile> _profiles = new Dictionary<MoonContractType, ContractSelectionProfile>();

        internal ContractSelectionConfig(ConfigFile config)
        {
            foreach (MoonContractType contract in SelectableContracts)
            {
                // The baseline defaults to 2 and each of the 13 contracts to 1, so a fresh config
                // gives a base weight total of 15.
                int defaultWeight = contract == MoonContractType.None ? 2 : 1;
                _profiles[contract] = new ContractSelectionProfile(config, contract, defaultWeight);
            }
        }

        /// <summary>
        /// Returns null for any type not in SelectableContracts, and Evaluate reports a null
        /// profile as InvalidContract.
        /// </summary>
        internal ContractSelectionProfile Get(MoonContractType contract)
        {
            return _profiles.TryGetValue(contract, out var profile) ? profile : null;
        }

        internal Dictionary<MoonContractType, int> BuildBaseWeights()
        {
            // Builds a new dictionary on each call. A disabled contract maps to 0, and so does a
            // negative weight: an enabled contract with weight -3 becomes 0. None maps to its own
            // weight because its Enabled is null. No eligibility gates are applied here.
            return _profiles.ToDictionary(pair => pair.Key, pair => pair.Value.IsEnabled ? Math.Max(0, pair.Value.Weight.Value) : 0);
        }
    }

    internal static class ContractEligibilityService
    {
        /// <summary>
        /// Gates run in a fixed order and the first failure decides the reason. Passing
        /// includeWeight false skips only the zero-weight gate. With capabilityAvailable left at
        /// its default of true, the last gate always passes.
        /// </summary>
        internal static ContractEligibilityDecision Evaluate(ContractSelectionProfile profile, int completedQuotas,
            string moonName, IReadOnlyList<string> constellations, bool constellationDataAvailable,
            string interiorName = null, bool capabilityAvailable = true, bool includeWeight = true)
        {
            if (profile == null)
            {
                return Deny(ContractEligibilityReason.InvalidContract, "No selection profile exists.");
            }
            // The baseline is allowed before any gate runs, since its profile lacks the entries
            // those gates read.
            if (profile.Contract == MoonContractType.None)
            {
                return Allow();
            }
            if (!profile.IsEnabled)
            {
                return Deny(ContractEligibilityReason.Disabled, "disabled in config");
            }
            // For example, an unlock value of 3 with 2 completed quotas returns QuotaLocked, while
            // 3 completed quotas passes.
            if (completedQuotas < Math.Max(0, profile.UnlockAtCompletedQuota.Value))
            {
                return Deny(ContractEligibilityReason.QuotaLocked, $"requires quota {profile.UnlockAtCompletedQuota.Value}");
            }
            if (includeWeight && profile.Weight.Value <= 0)
            {
                return Deny(ContractEligibilityReason.WeightZero, "ordinary selection weight is zero");
            }
            // The deny list is checked before the allow list, so a moon named in both is reported
            // as MoonDenied. A blank moon name never matches, so it passes the deny list but fails
            // any non-empty allow list.
            if (MatchesAny(moonName, profile.MoonDenies))
            {
                return Deny(ContractEligibilityReason.MoonDenied, moonName);
            }
            if (profile.MoonAllows.Count > 0 && !MatchesAny(moonName, profile.MoonAllows))
            {
                return Deny(ContractEligibilityReason.MoonNotAllowed, moonName);
            }
            // Only a non-empty allow list needs membership data. A deny list alone does not,
            // because a null or empty constellation list matches nothing and passes.
            if (profile.ConstellationAllows.Count > 0 && !constellationDataAvailable)
            {
                return Deny(ContractEligibilityReason.ConstellationDataUnavailable, "an allow list is configured but membership data is unavailable");
            }
            // The contract is rejected if any one of the moon's constellations appears in the deny
            // list.
            if (MatchesAny(constellations, profile.ConstellationDenies))
            {
                return Deny(ContractEligibilityReason.ConstellationDenied, string.Join(",", constellations ?? Array.Empty<string>()));
            }
            if (profile.ConstellationAllows.Count > 0 && !MatchesAny(constellations, profile.ConstellationAllows))
            {
                return Deny(ContractEligibilityReason.ConstellationNotAllowed, string.Join(",", constellations ?? Array.Empty<string>()));
            }
            // With no interior name, both interior lists are skipped, so an allow list cannot
            // reject an unknown interior the way the moon allow list rejects a blank moon.
            if (!string.IsNullOrWhiteSpace(interiorName))
            {
                if (MatchesAny(interiorName, profile.InteriorDenies))
                {
                    return Deny(ContractEligibilityReason.InteriorDenied, interiorName);
                }
                if (profile.InteriorAllows.Count > 0 && !MatchesAny(interiorName, profile.InteriorAllows))
                {
                    return Deny(ContractEligibilityReason.InteriorNotAllowed, interiorName);
                }
            }
            // The capability gate comes last, so a contract failing an earlier gate reports that
            // earlier reason instead.
            if (!capabilityAvailable)
            {
                return Deny(ContractEligibilityReason.CapabilityUnavailable, "required runtime capability is unavailable");
            }
            return Allow();
        }

        /// <summary>
        /// Returns the configured entries that match none of the known names, in configured order
        /// and including duplicates; a null argument gives an empty list.
        /// </summary>
        internal static List<string> UnmatchedEntries(IReadOnlyList<string> configured, IReadOnlyCollection<string> knownNames)
        {
            List<string> unmatched = new List<string>();
            if (configured == null || knownNames == null)
            {
                return unmatched;
            }
            for (int index = 0; index < configured.Count; index++)
            {
                bool matched = false;
                foreach (string known in knownNames)
                {
                    // Arguments go in the same order as MatchesAny, with the known name first and
                    // the configured entry second, so both paths apply one matching rule.
                    if (ContractConfigRules.NameMatches(known, configured[index]))
                    {
                        matched = true;
                        break;
                    }
                }
                if (!matched)
                {
                    unmatched.Add(configured[index]);
                }
            }
            return unmatched;
        }

        /// <summary>
        /// A blank or null actual name never matches, whatever the list holds.
        /// </summary>
        private static bool MatchesAny(string actual, IReadOnlyList<string> configured)
        {
            if (string.IsNullOrWhiteSpace(actual) || configured == null)
            {
                return false;
            }
            for (int index = 0; index < configured.Count; index++)
            {
                if (ContractConfigRules.NameMatches(actual, configured[index]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True as soon as any one actual name matches any configured entry; a null list on either
        /// side gives false.
        /// </summary>
        private static bool MatchesAny(IReadOnlyList<string> actual, IReadOnlyList<string> configured)
        {
            if (actual == null || configured == null)
            {
                return false;
            }
            for (int index = 0; index < actual.Count; index++)
            {
                if (MatchesAny(actual[index], configured))
                {
                    return true;
                }
            }
            return false;
        }

        private static ContractEligibilityDecision Allow()
        {
            // An allow always carries the Allowed reason and an empty detail string.
            return new ContractEligibilityDecision(true, ContractEligibilityReason.Allowed, string.Empty);
        }

        private static ContractEligibilityDecision Deny(ContractEligibilityReason reason, string detail)
        {
            return new ContractEligibilityDecision(false, reason, detail);
        }
    }
}
