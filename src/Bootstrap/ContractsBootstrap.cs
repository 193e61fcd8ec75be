/*
 * Binds the contracts module's settings to a BepInEx ConfigFile and publishes each one as a static
 * field. It then loads assets, registers items and network prefabs, applies Harmony patches and
 * subscribes round-lifecycle callbacks. Initialize is the single entry point. It points three log
 * sinks at one logger, binds the sections in order (HUD, Objective Hints, Contract HUD Audio,
 * Contracts, Quota, per-contract balance, Escalations, Diagnostics) and only then registers and
 * patches. The bound fields stay null until Initialize runs. The FixedSetting fields are set by
 * static initializers and are never bound to the file.
 */
using System;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using TelviVia;
using TelviVia.Core;
using TelviVia.Core.Compatibility;
using TelviVia.Contracts.ContainmentBreach;
using TelviVia.Contracts.PestControl;
using TelviVia.Contracts.ShadowRaid;
using TelviVia.Contracts.Payload;
using TelviVia.Contracts.Survey;
using TelviVia.Contracts.WasteDisposal;
using TelviVia.Contracts.Whistleblower;
using TelviVia.Escalations.BlacksiteRetrieval;
using TelviVia.Escalations.Congregation;
using TelviVia.Experience.Diagnostics;
using TelviVia.Facility.Interior;
using TelviVia.Facility.Lockdown;
using ZENRIRIXCore;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Lifecycle;
using ZENRIRIXCore.Modules.Quota;
using TelviVia.Contracts._Shared;
using _Shared = TelviVia.Contracts._Shared;

namespace TelviVia.Bootstrap;

/// <summary>
/// Static holder shared by the rest of the module: other code reads these fields directly instead
/// of receiving them as arguments, so a reader that runs before Initialize sees null for every
/// ConfigEntry, DerivedSetting and balance group, but already sees the FixedSetting values.
/// </summary>
internal static class ContractsBootstrap
{
    /// <summary>
    /// Used twice below: as the Harmony instance id when the caller passes no Harmony, and as the
    /// owner id passed to RoundEvents.Subscribe for every round callback.
    /// </summary>
    public const string PLUGIN_GUID = "com.zenririx.company";
    public const string PLUGIN_NAME = "TelviVia Contracts";

    /// <summary>
    /// Assigned as the first step of Initialize, so the warning in SubscribeRoundEvent, which runs
    /// later in that same call, always has a logger to write to.
    /// </summary>
    internal static ManualLogSource Log;
    /// <summary>
    /// FixedSetting values are created by static field initializers and are never passed to
    /// Config.Bind, so a player cannot change them through the config file and they can be read
    /// before Initialize has run.
    /// </summary>
    internal static readonly FixedSetting<float> QuotaDeathPenaltyThreshold = FixedSetting.Of(0.25f);
    /// <summary>
    /// The two weight strings are per-moon and per-constellation overrides; their format
    /// (Name:Contract=Weight pairs) is given in the bind descriptions below.
    /// </summary>
    internal static ConfigEntry<string> ContractMoonWeights;
    internal static ConfigEntry<string> ContractConstellationWeights;
    internal static ConfigEntry<string> ContractRewardEffectsByTier;
    internal static ConfigEntry<string> ContractPenaltyEffectsByTier;
    internal static ConfigEntry<string> QuotaOverhaulRewardEffectsByTier;
    internal static ConfigEntry<string> QuotaOverhaulPenaltyEffectsByTier;
    /// <summary>
    /// Despite its name, this field is bound to the [Quota] Enabled key, which switches this
    /// module's own quota handling; it does not reflect whether the separate quota mod is
    /// installed.
    /// </summary>
    internal static ConfigEntry<bool> QuotaOverhaulEnabled;
    internal static ConfigEntry<int> QuotaStartingQuota;
    internal static ConfigEntry<bool> QuotaPlayerMultiplierEnabled;
    internal static ConfigEntry<float> QuotaPlayerMultiplierPerPlayer;
    internal static ConfigEntry<int> QuotaPlayerMultiplierThreshold;
    internal static ConfigEntry<int> QuotaPlayerMultiplierCap;
    internal static ConfigEntry<int> QuotaBaseIncreasePercent;
    /// <summary>
    /// The only stored death-penalty switch; the two DerivedSetting fields that follow are computed
    /// from it rather than read from the file.
    /// </summary>
    internal static ConfigEntry<QuotaDeathPenaltyMode> QuotaDeathPenaltyModeEntry;
    /// <summary>
    /// Built in Initialize from a lambda over QuotaDeathPenaltyModeEntry, so it has no key of its
    /// own in the config file.
    /// </summary>
    internal static DerivedSetting<bool> QuotaDeathPenaltyEnabled;
    internal static DerivedSetting<bool> QuotaDeathPenaltyDynamic;
    internal static ConfigEntry<float> QuotaDeathPenaltyPercentPerPlayer;
    internal static ConfigEntry<float> QuotaDeathPenaltyDynamicCap;
    internal static ConfigEntry<float> QuotaDeathPenaltyRecoveryBonus;
    internal static ConfigEntry<string> QuotaHazardPayPercentByWeather;
    internal static ConfigEntry<float> ReportSpeed;
    internal static ConfigEntry<float> DungeonSizeSoftCap;
    internal static ConfigEntry<bool> PestLeverFirstPersonDiagnostics;
    internal static ConfigEntry<bool> ShipMonitorText;
    internal static ConfigEntry<ContractCardMode> ContractCardDisplay;
    internal static ConfigEntry<ContractCardStyle> ContractCardStyleConfig;
    internal static ConfigEntry<bool> ObjectiveHintsEnabled;
    internal static ConfigEntry<bool> ObjectiveFirstSightGlintEnabled;
    internal static ConfigEntry<bool> ObjectiveFirstSightOutlineEnabled;
    internal static ConfigEntry<float> ObjectiveHintDelaySeconds;
    internal static ConfigEntry<float> ObjectiveHintBlinkSeconds;
    internal static ConfigEntry<float> ObjectiveHintRepeatSeconds;
    internal static ConfigEntry<bool> ContractHudAudioEnabled;
    internal static ConfigEntry<float> ContractHudAudioVolume;
    internal static ConfigEntry<float> ContractHudAudioReportCueBoost;

    internal static BlackoutBalanceConfig BlackoutBalance;
    internal static SurveyBalanceConfig SurveyBalance;
    internal static PestControlBalanceConfig PestControlBalance;
    internal static ShadowRaidBalanceConfig ShadowRaidBalance;
    internal static DefuseBalanceConfig DefuseBalance;
    internal static PayloadBalanceConfig PayloadBalance;
    internal static WasteDisposalBalanceConfig WasteDisposalBalance;
    internal static ContainmentBalanceConfig ContainmentBalance;
    internal static WhistleblowerBalanceConfig WhistleblowerBalance;
    internal static ConfigEntry<bool> EscalationsEnabled;
    internal static ConfigEntry<float> EscalationNoneChance;
    /// <summary>
    /// These three per-escalation switches are private: outside code can only see them combined
    /// with the master switch through the DerivedSetting fields below.
    /// </summary>
    private static ConfigEntry<bool> _strangerEnabledEntry;
    private static ConfigEntry<bool> _blacksiteEnabledEntry;
    private static ConfigEntry<bool> _congregationEnabledEntry;
    /// <summary>
    /// Each of these three combines EscalationsEnabled with its own switch using &amp;&amp;. With
    /// Escalations Enabled false and Stranger Enabled true, StrangerEscalationEnabled reads false.
    /// </summary>
    internal static DerivedSetting<bool> StrangerEscalationEnabled;
    internal static DerivedSetting<bool> BlacksiteRetrievalEnabled;
    internal static DerivedSetting<bool> CultEscalationEnabled;
    internal static ConfigEntry<float> StrangerEscalationChance;
    internal static ConfigEntry<bool> StrangerEscalationForce;
    internal static ConfigEntry<float> StrangerEscalationMinDelaySeconds;
    internal static ConfigEntry<float> StrangerEscalationMaxDelaySeconds;
    internal static ConfigEntry<float> BlacksiteRetrievalChance;
    internal static ConfigEntry<bool> BlacksiteRetrievalForce;
    internal static ConfigEntry<float> BlacksiteRetrievalMinDelaySeconds;
    internal static ConfigEntry<float> BlacksiteRetrievalMaxDelaySeconds;
    internal static ConfigEntry<int> BlacksiteRetrievalSoldierCount;
    internal static ConfigEntry<bool> BlacksiteLandingPlacementCacheEnabled;
    internal static ConfigEntry<float> CultEscalationChance;
    internal static ConfigEntry<string> CultEscalationBannedWeathers;
    internal static ConfigEntry<bool> CultEscalationForce;
    internal static ConfigEntry<float> CultEscalationMinDelaySeconds;
    internal static ConfigEntry<float> CultEscalationMaxDelaySeconds;
    internal static ConfigEntry<int> CultEscalationRedCount;
    internal static ConfigEntry<int> CultEscalationBlackCount;
    internal static ConfigEntry<int> CultEscalationWhiteCount;
    internal static ConfigEntry<int> CultistHealth;
    internal static ConfigEntry<int> CultistAttackDamage;
    internal static ConfigEntry<bool> InteriorPlacementDetailedRejectLogging;
    internal static ConfigEntry<bool> ShadowRaidDebugEnabled;
    internal static ConfigEntry<bool> BlacksiteUatOutputMuted;
    internal static ConfigEntry<bool> BlacksiteHelmetLightShadows;
    internal static ConfigEntry<bool> BlacksiteSoldierPresentationLod;
    internal static ConfigEntry<float> BlacksiteLandingSliceMilliseconds;
    internal static ConfigEntry<float> BlacksiteLandingOutsideSliceMilliseconds;
    internal static ConfigEntry<float> BlacksiteLandingSearchMaxSeconds;
    internal static ConfigEntry<bool> PerformanceTimingLogging;
    internal static ConfigEntry<bool> PerformanceReportPreviewEnabled;
    internal static ConfigEntry<bool> SuppressLguContractShop;
    /// <summary>
    /// Built in Initialize from the ConfigFile, so it binds its own entries, which land after the
    /// Contracts section keys bound above it.
    /// </summary>
    internal static ContractSelectionConfig ContractSelection;
    /// <summary>
    /// Tuning for the Congregation ceremony, cultists and seraphim, plus the Shadow Raid prefab
    /// names and drill attach distance. All of these are fixed here and cannot be changed in the
    /// config file.
    /// </summary>
    internal static readonly FixedSetting<float> CultCeremonyRedPrayProgress = FixedSetting.Of(33f);
    internal static readonly FixedSetting<float> CultCeremonyAllPrayProgress = FixedSetting.Of(66f);
    internal static readonly FixedSetting<float> CultCeremonyBeatProgress = FixedSetting.Of(1f);
    internal static readonly FixedSetting<float> CultCeremonyPrayLoopProgress = FixedSetting.Of(1f);
    internal static readonly FixedSetting<float> CultCeremonyAllPresentProgressPerSecond = FixedSetting.Of(0.2f);
    internal static readonly FixedSetting<float> CultCeremonyStallRuinSeconds = FixedSetting.Of(120f);
    internal static readonly FixedSetting<float> CultCeremonySpeedUpEtaSeconds = FixedSetting.Of(30f);
    internal static readonly FixedSetting<float> CultCeremonySpeedUpProgress = FixedSetting.Of(85f);
    internal static readonly FixedSetting<float> CultCeremonyDrumSpeedUpTempo = FixedSetting.Of(1.12f);
    internal static readonly FixedSetting<float> CultCeremonyDrumSpeedUpRampSeconds = FixedSetting.Of(5f);
    internal static readonly FixedSetting<float> CultEscalationCloseDetectionRadius = FixedSetting.Of(5.5f);
    internal static readonly FixedSetting<float> CultEscalationSoundDetectionRadius = FixedSetting.Of(18f);
    internal static readonly FixedSetting<float> CultEscalationStareSeconds = FixedSetting.Of(2f);
    internal static readonly FixedSetting<float> CultistAggroMoveSpeed = FixedSetting.Of(2.15f);
    internal static readonly FixedSetting<float> CultistAttackRange = FixedSetting.Of(1.65f);
    internal static readonly FixedSetting<float> CultistAttackCooldownSeconds = FixedSetting.Of(1.35f);
    internal static readonly FixedSetting<float> CultSeraphimScale = FixedSetting.Of(3f);
    internal static readonly FixedSetting<float> CultSeraphimHoverHeight = FixedSetting.Of(20f);
    internal static readonly FixedSetting<float> CultSeraphimRiseDurationSeconds = FixedSetting.Of(4.5f);
    internal static readonly FixedSetting<float> CultSeraphimBeamRange = FixedSetting.Of(170f);
    internal static readonly FixedSetting<float> CultSeraphimAttackRange = FixedSetting.Of(42f);
    internal static readonly FixedSetting<float> CultSeraphimAttackCooldownSeconds = FixedSetting.Of(7.5f);
    internal static readonly FixedSetting<float> CultSeraphimPeriodicVoiceSeconds = FixedSetting.Of(20f);
    internal static readonly FixedSetting<bool> CultSeraphimCullCultistsOnSpawn = FixedSetting.Of(true);
    /// <summary>
    /// The prefab names are held as strings; code that spawns these objects has to match them
    /// exactly.
    /// </summary>
    internal static readonly FixedSetting<string> ShadowRaidDrillPrefabName = FixedSetting.Of("BreachDrill");
    internal static readonly FixedSetting<float> ShadowRaidDrillAttachDistance = FixedSetting.Of(1.4f);
    internal static readonly FixedSetting<string> ShadowRaidContainerPrefabName = FixedSetting.Of("Shipping Container 20 Foot");
    internal static readonly FixedSetting<string> ShadowRaidRewardPrefabName = FixedSetting.Of("BlacksiteCargoCrate");

    /// <summary>
    /// Kept so that later Apply and Initialize helpers receive the same Harmony instance that
    /// PatchAll uses here.
    /// </summary>
    private static Harmony _harmony;

    /// <summary>
    /// Config and Logger are used directly, so both must be non-null. A null harmony is replaced by
    /// a new instance keyed by PLUGIN_GUID. The steps go in this order: logging, all Bind calls,
    /// asset and item registration, then patching and round-event subscription. As a result, every
    /// patch and callback installed here finds its settings already bound.
    /// </summary>
    internal static void Initialize(ConfigFile Config, ManualLogSource Logger, Harmony harmony)
    {
        // The same logger is shared by this class, the module log and core diagnostics, so output
        // from all three ends up in one source.
        Log = Logger;
        ModuleLog.Contracts = Logger;
        CoreDiagnostics.Log = Logger;
        // A Bind overload given a plain string description carries no value range. Entries given a
        // ConfigDescription with AcceptableValueRange have out-of-range values clamped by BepInEx.
        ShipMonitorText = Config.Bind("HUD", "Ship Monitor Text", true, "Client only. Contracted writes the moon's contract on the ship's main monitor (ORBITING to REWARD). False leaves the monitor to the game and other mods: Contracted writes nothing there and puts the vanilla text and look back. A change made in an in-game config menu applies within a moment; an edit to this file applies at the next game start.");
        // Clamped to 0.7..1. Speed and duration are inverse: at 0.8 the report takes 1 / 0.8 =
        // 1.25 times as long, matching the description.
        ReportSpeed = Config.Bind("HUD", "Report Speed", 0.8f, new ConfigDescription("Client only. How fast the end-of-round performance report plays when Contracted draws its row: 1 is the stock speed and 0.7 the slowest (0.8 plays it 1.25 times as long). The stock panel, the row's beats and its count-ups follow it; the XP count, the level-up count and the fines panel keep their own speed.", new AcceptableValueRange<float>(0.7f, 1f)));
        ContractCardDisplay = Config.Bind("HUD", "Contract Card", ContractCardMode.Always, "Client only. Always shows the live contract card. Never hides the live card and its alert belt. FadeAfter15Seconds fades the card out after 15 seconds without an update and brings it back on any objective, side objective or alert change, or a new contract; the prompts below it do not move.");
        ContractCardStyleConfig = Config.Bind("HUD", "Contract Card Style", ContractCardStyle.Minimal, "Client only. The look of the live contract card under the Vanilla HUD theme. Framed draws an outlined card. Minimal draws a rule under the title and no frame. Bracket draws an accent bracket on the card's right edge. ZENRIRIX theme packages draw their own card and ignore this setting. Applies to the live card without a restart; a change made mid-animation lands when the card is at rest.");
        // Master switch for the three hint cues; the glint and outline entries below each state
        // that they need this one on.
        ObjectiveHintsEnabled = Config.Bind("Objective Hints", "Enabled", true,
            "Client only. Master switch for objective hints: the locate pity hint, the first-sight outline and the locate-completion glint. Nothing is sent over the network; every player has their own cues.");
        ObjectiveFirstSightGlintEnabled = Config.Bind("Objective Hints", "First Sight Glint", true,
            "Client only. Give a completed Locate target (seen turning from unfound to found on a Contracted or LGU locate row) one brief, subtle material-emission accent per target per round. It no longer covers a side objective's first sighting; that is First Sight Outline. Never shows through walls or during a pity hint, and does not change its timer. Requires Objective Hints / Enabled.");
        ObjectiveFirstSightOutlineEnabled = Config.Bind("Objective Hints", "First Sight Outline", true,
            "Client only. The first time you sight a Wesley side-objective prop or enemy, draw a blue halo around it on your own screen that pops in and fades out over about 2 s. Parts behind walls show faintly. Once per target per round; a pity hint on the same target takes precedence. Requires Objective Hints / Enabled.");
        // Range 0..3600 seconds. The default of 180 means three minutes alive inside the facility
        // with the objective still unfound.
        ObjectiveHintDelaySeconds = Config.Bind("Objective Hints", "Delay Seconds", 180f,
            new ConfigDescription("Client only. Seconds you must spend alive inside the facility, with the objective still unfound, before the hint plays. Time outside the facility pauses the count; finding the objective resets it.", new AcceptableValueRange<float>(0f, 3600f)));
        // Narrow range of 5..8 seconds, so any value outside it is clamped into that window.
        ObjectiveHintBlinkSeconds = Config.Bind("Objective Hints", "Blink Seconds", 6f,
            new ConfigDescription("Client only. How long the outline holds and the card word pulses each time the hint plays; the outline then fades out.", new AcceptableValueRange<float>(5f, 8f)));
        // 0 is a distinct case, not a zero-length interval: per its description, the hint then
        // plays only once for each objective.
        ObjectiveHintRepeatSeconds = Config.Bind("Objective Hints", "Repeat Seconds", 0f,
            new ConfigDescription("Client only. Seconds inside the facility after a hint before it plays again for the same objective. 0 plays it once per objective.", new AcceptableValueRange<float>(0f, 3600f)));
        // Switch and volume settings for the contract card, objective hint and performance report
        // sounds played through the HUD audio source.
        ContractHudAudioEnabled = Config.Bind("Contract HUD Audio", "Enabled", true,
            "Client only. Play contract card and objective hint one-shots, and the performance report's sounds, through the vanilla HUD audio source.");
        ContractHudAudioVolume = Config.Bind("Contract HUD Audio", "Volume", 1f,
            new ConfigDescription("Client only. Master volume (0 to 1) for contract HUD one-shots; each cue has its own quieter mix level.", new AcceptableValueRange<float>(0f, 1f)));
        // The lower bound is 1.0, so this setting can only raise report cue gain above the vanilla
        // level, up to four times.
        ContractHudAudioReportCueBoost = Config.Bind("Contract HUD Audio", "Report Cue Boost", 2f,
            new ConfigDescription("Client only. Gain applied to the end-of-round report cues on top of vanilla's level (1 = vanilla). Halden's second pass found vanilla's level too quiet under the end-of-round music.", new AcceptableValueRange<float>(1.0f, 4f)));
        // Both weight settings default to an empty string; the format for non-empty values is
        // given in the descriptions.
        ContractMoonWeights = Config.Bind("Contracts", "Moon Contract Weights", string.Empty, "Host only. Per-moon contract weight overrides. Format: MoonName:Contract=Weight,Contract=Weight;OtherMoon:Contract=Weight.");
        ContractConstellationWeights = Config.Bind("Contracts", "Constellation Contract Weights", string.Empty, "Host only. Per-constellation contract weight overrides when constellation data is available. Format: ConstellationName:Contract=Weight,Contract=Weight.");
        // Default gives a quota_percent package to each of the five tiers D through S. Example
        // from the format: D=60@quota_percent:15|40@credits:50 holds two D packages weighted 60
        // and 40, so the first is rolled 60/(60+40) = 60% of the time.
        ContractRewardEffectsByTier = Config.Bind("Contracts", "Reward Effects By Risk",
            "D=quota_percent:15;C=quota_percent:15;B=quota_percent:20;A=quota_percent:25;S=quota_percent:30",
            "Host only. Success rewards per risk tier. "
            + "Separate tiers with semicolons, packages with |, and effects with commas, e.g. D=60@quota_percent:15|40@credits:50,next_landing_item:Shovel;S=quota_flat:200. "
            + "When contracts are assigned, each moon rolls one package of its tier, weighted by the number before @ (1-1000, default 100); that package is shown before landing and paid. "
            + "A list without T= applies to all tiers; none disables effects. Kinds: quota_percent (0-100, exclusive of 0), quota_flat and credits (positive whole amounts), "
            + "next_landing_item:Name[:quantity] (1-12), ship_upgrade:UpgradeId (one level), xp:N (1-2000 XP for every player, needs ZENRIRIX Upgrades). "
            + "At most 16 packages per tier and 8 effects per package. "
            + "Quota effects need [Quota] Enabled; while the QuotaOverhaul mod is installed, a package rolled from the QuotaOverhaul lists replaces them.");
        // Penalties take one list per tier. A list with | or a weight@ prefix keeps its first
        // package and logs a warning, as the description says.
        ContractPenaltyEffectsByTier = Config.Bind("Contracts", "Penalty Effects By Risk",
            "D=quota_percent:15;C=quota_percent:15;B=quota_percent:20;A=quota_percent:25;S=quota_percent:30",
            "Host only. Ordered, stacking failure penalties. Separate risk tiers with semicolons and effects with commas, e.g. D=quota_percent:15,credits:50;S=quota_flat:200. "
            + "Penalties take one list per tier: a list with | or a weight@ prefix uses its first package and logs a warning. A list without T= applies to all tiers; none disables effects. "
            + "Allowed kinds: quota_percent (0-100, exclusive of 0), quota_flat and credits (positive whole amounts); xp is refused. At most 8 effects per list. "
            + "Quota effects need [Quota] Enabled; while the QuotaOverhaul mod is installed, the QuotaOverhaul lists replace them.");
        // The two QuotaOverhaul tables default to credits only. They replace the quota effects of
        // the matching standard table, in place, while that mod owns the quota.
        QuotaOverhaulRewardEffectsByTier = Config.Bind("Contracts", "QuotaOverhaul Reward Effects By Risk",
            "D=credits:60;C=credits:60;B=credits:80;A=credits:100;S=credits:120",
            "Host only. Used while the QuotaOverhaul mod is installed, because it owns the quota. "
            + "Each moon also rolls one package of this list's tier; the quota effects in the moon's rolled reward package are replaced, once and in their place, by that package; other effects stay, and a package without quota effects is unchanged. "
            + "Same format as Reward Effects By Risk, packages included. Kinds: credits, next_landing_item:Name[:quantity], ship_upgrade:UpgradeId, xp:N (1-2000 XP for every player, needs ZENRIRIX Upgrades); quota effects are skipped. none adds nothing.");
        QuotaOverhaulPenaltyEffectsByTier = Config.Bind("Contracts", "QuotaOverhaul Penalty Effects By Risk",
            "D=credits:60;C=credits:60;B=credits:80;A=credits:100;S=credits:120",
            "Host only. Used while the QuotaOverhaul mod is installed, because it owns the quota. "
            + "The quota effects in a contract's penalty list are replaced, once and in their place, by this list's tier; other effects stay, and a list without quota effects is unchanged. "
            + "Same format as Penalty Effects By Risk (one list per tier). Kind: credits (a crew that holds less pays what it holds); quota effects are skipped and xp is refused. none adds nothing.");
        // The return values are discarded, so these four calls matter only for their side effects,
        // which run now, before any patch is applied. The third argument is true for the two
        // QuotaOverhaul tables and false for the two standard ones; the fourth is false for all
        // four.
        MoonContractState.GetCachedContractEffectTable(ContractRewardEffectsByTier, ContractEffectDirection.Reward, false, false);
        MoonContractState.GetCachedContractEffectTable(ContractPenaltyEffectsByTier, ContractEffectDirection.Penalty, false, false);
        MoonContractState.GetCachedContractEffectTable(QuotaOverhaulRewardEffectsByTier, ContractEffectDirection.Reward, true, false);
        MoonContractState.GetCachedContractEffectTable(QuotaOverhaulPenaltyEffectsByTier, ContractEffectDirection.Penalty, true, false);
        // Weather-keyed list with a single default entry. The described format is comma-separated
        // Name=Percent pairs.
        QuotaHazardPayPercentByWeather = Config.Bind("Contracts", "Hazard Pay Percent By Weather", "Eclipse=10",
            "Host only. Extra quota reduction on contract success by weather. Format: Eclipse=10,Stormy=5. Ignored while QuotaOverhaul owns the quota.");
        // Only the host's value has effect: its description says clients are refused whatever
        // their local value is.
        SuppressLguContractShop = Config.Bind("Contracts", "Suppress LGU Contract Shop", true,
            "Host only. When true, Lategame Upgrades' own contract purchases (its shop's random and specified moon entries, and the 'contract' terminal command) are refused on the host, because Contracted assigns the contract for every moon itself. "
            + "Clients are always refused whatever their own value says: LGU's purchase asks the host to overwrite the assignment for everyone, so only the host's value decides. Ignored when Lategame Upgrades is not installed.");
        // ContractSelectionConfig takes the ConfigFile and binds its own entries here, between the
        // Contracts and Quota sections.
        ContractSelection = new ContractSelectionConfig(Config);
        // Turning this off also stands down the performance-report extension, as the description
        // states, so it has more effect than quota math alone.
        QuotaOverhaulEnabled = Config.Bind("Quota", "Enabled", true,
            "Host only. When true, Contracted manages base quota scaling, crew-loss quota penalties, hazard pay and quota contract effects. "
            + "While the QuotaOverhaul mod is installed, Contracted leaves the quota to it and keeps its performance report; leave this true then, or the report stays off too. "
            + "When false, Contracted's performance-report extension (title, ledger row, notes, XP hold) also stands down and vanilla's report is left untouched on every machine, unless a contract paid a credit, item or upgrade effect; a client may hold its XP screen for a moment until the host's round-end report arrives.");
        // Ranges: Starting Quota is clamped to 1..1000000, and the First Quota scaling values
        // below have their own bounds.
        QuotaStartingQuota = Config.Bind("Quota", "Starting Quota", 200, new ConfigDescription("Host only. Base quota before first-quota player scaling. Ignored while QuotaOverhaul owns the quota.", new AcceptableValueRange<int>(1, 1000000)));
        QuotaPlayerMultiplierEnabled = Config.Bind("Quota", "First Quota Player Scaling", true, "Host only. When true, the very first quota scales by player count. Ignored while QuotaOverhaul owns the quota.");
        // Combined with the threshold and cap that follow. Example with the defaults, per the
        // descriptions: with 5 players, threshold 1 and cap 8, four players count above the
        // threshold, so 4 × 0.25 adds 1.0 to the first quota's multiplier.
        QuotaPlayerMultiplierPerPlayer = Config.Bind("Quota", "First Quota Multiplier Per Player", 0.25f, new ConfigDescription("Host only. Quota multiplier added for each counted player above the threshold on the first quota. Ignored while QuotaOverhaul owns the quota.", new AcceptableValueRange<float>(0f, 10f)));
        QuotaPlayerMultiplierThreshold = Config.Bind("Quota", "First Quota Player Threshold", 1, new ConfigDescription("Host only. Players up to and including this count do not increase the first quota. Ignored while QuotaOverhaul owns the quota.", new AcceptableValueRange<int>(0, 32)));
        QuotaPlayerMultiplierCap = Config.Bind("Quota", "First Quota Player Cap", 8, new ConfigDescription("Host only. Maximum player count used by first-quota scaling. Ignored while QuotaOverhaul owns the quota.", new AcceptableValueRange<int>(1, 64)));
        // Applied each time a quota is completed, to the stored base. Example: at 25%, a base of
        // 200 becomes 250.
        QuotaBaseIncreasePercent = Config.Bind("Quota", "Quota Increase Percent", 25, new ConfigDescription("Host only. Percent increase applied to the stored base quota whenever a quota is completed. Ignored while QuotaOverhaul owns the quota.", new AcceptableValueRange<int>(0, 1000)));
        // Off, Static and Dynamic are read through the two derived flags below rather than
        // compared against the enum elsewhere.
        QuotaDeathPenaltyModeEntry = Config.Bind("Quota", "Death Penalty Mode", QuotaDeathPenaltyMode.Dynamic, "Host only. Off: crew deaths never raise the quota. Static: each death adds Death Penalty Percent Per Player. Dynamic: the penalty scales from crew size up to Death Penalty Dynamic Cap. Ignored while QuotaOverhaul owns the quota.");
        // Off gives false for both flags, Static gives Enabled true and Dynamic false, and Dynamic
        // gives true for both. Because the lambdas read Value each time they run, they follow the
        // entry's current value.
        QuotaDeathPenaltyEnabled = new DerivedSetting<bool>(() => QuotaDeathPenaltyModeEntry.Value != QuotaDeathPenaltyMode.Off);
        QuotaDeathPenaltyDynamic = new DerivedSetting<bool>(() => QuotaDeathPenaltyModeEntry.Value == QuotaDeathPenaltyMode.Dynamic);
        // The three fractions below are clamped to 0..1. The per-player percent applies only in
        // Static mode, and the cap only in Dynamic mode.
        QuotaDeathPenaltyPercentPerPlayer = Config.Bind("Quota", "Death Penalty Percent Per Player", 0.12f, new ConfigDescription("Host only. Static crew-loss quota penalty per dead player when Death Penalty Mode is Static. Ignored while QuotaOverhaul owns the quota.", new AcceptableValueRange<float>(0f, 1f)));
        QuotaDeathPenaltyDynamicCap = Config.Bind("Quota", "Death Penalty Dynamic Cap", 0.5f, new ConfigDescription("Host only. Maximum dynamic quota penalty fraction for a full crew wipe. Ignored while QuotaOverhaul owns the quota.", new AcceptableValueRange<float>(0f, 1f)));
        // Example with the defaults: 0.5 removes half of one player's crew-loss penalty for each
        // recovered body.
        QuotaDeathPenaltyRecoveryBonus = Config.Bind("Quota", "Death Penalty Recovery Bonus", 0.5f, new ConfigDescription("Host only. Fraction of one player's crew-loss quota penalty removed for each recovered body. Ignored while QuotaOverhaul owns the quota.", new AcceptableValueRange<float>(0f, 1f)));

        // Each balance group takes the ConfigFile and binds its own entries, in the order they are
        // constructed here.
        BlackoutBalance = new BlackoutBalanceConfig(Config);
        SurveyBalance = new SurveyBalanceConfig(Config);
        PestControlBalance = new PestControlBalanceConfig(Config);
        ShadowRaidBalance = new ShadowRaidBalanceConfig(Config);
        DefuseBalance = new DefuseBalanceConfig(Config);
        PayloadBalance = new PayloadBalanceConfig(Config);
        WasteDisposalBalance = new WasteDisposalBalanceConfig(Config);
        ContainmentBalance = new ContainmentBalanceConfig(Config);
        WhistleblowerBalance = new WhistleblowerBalanceConfig(Config);
        // Called right after the Whistleblower group has been bound, so the custody settings it
        // applies come from values already read from the file.
        WhistleblowerBalance.ApplyCustodySettings();
        // Read by all three derived escalation flags below. When it is false, each flag is false
        // whatever its own switch says.
        EscalationsEnabled = Config.Bind("Escalations", "Enabled", true,
            "Host only. Master switch: when false, no escalation of any kind can occur.");
        // Shares the 0..1 range with each escalation's Chance. These are relative weights and are
        // not required to sum to 1.
        EscalationNoneChance = Config.Bind("Escalations", "No Escalation Weight", EscalationConfigDefaults.NoneWeight,
            new ConfigDescription("Host only. Selection weight for landing with no escalation, weighed against each escalation's Chance. With the defaults (0.90 against three chances of 0.05) 10% of landings escalate.", new AcceptableValueRange<float>(0f, 1f)));

        // The Stranger block: switch, chance weight, a testing-only force flag and a delay window
        // in seconds after landing.
        _strangerEnabledEntry = Config.Bind("Escalations", "Stranger Enabled", true,
            "Host only. If true, The Stranger can be selected as the one runtime escalation on valid moons.");
        StrangerEscalationEnabled = new DerivedSetting<bool>(() => EscalationsEnabled.Value && _strangerEnabledEntry.Value);
        StrangerEscalationChance = Config.Bind("Escalations", "Stranger Chance", EscalationConfigDefaults.StrangerChance,
            new ConfigDescription("Host only. Selection weight for The Stranger; 0.05 is 5% of landings when the weights add up to 1.", new AcceptableValueRange<float>(0f, 1f)));
        StrangerEscalationForce = Config.Bind("Escalations", "Stranger Force Every Round", false,
            "Testing only. When true, The Stranger is selected on every valid moon.");
        // Min is clamped to 10..900 and Max to 10..1200, each on its own; neither bind refers to
        // the other entry.
        StrangerEscalationMinDelaySeconds = Config.Bind("Escalations", "Stranger Min Delay Seconds", 120f,
            new ConfigDescription("Host only. Minimum seconds after landing before The Stranger can start.", new AcceptableValueRange<float>(10f, 900f)));
        StrangerEscalationMaxDelaySeconds = Config.Bind("Escalations", "Stranger Max Delay Seconds", 180f,
            new ConfigDescription("Host only. Maximum seconds after landing before The Stranger can start.", new AcceptableValueRange<float>(10f, 1200f)));

        // Blacksite block, which also has a soldier count and a landing cache switch.
        _blacksiteEnabledEntry = Config.Bind("Escalations", "Blacksite Retrieval Enabled", true,
            "Host only. If true, Blacksite Retrieval can occur on valid moons. The team retrieves supported contract objectives; on other contracts it raids facility scrap or the apparatus.");
        BlacksiteRetrievalEnabled = new DerivedSetting<bool>(() => EscalationsEnabled.Value && _blacksiteEnabledEntry.Value);
        BlacksiteRetrievalChance = Config.Bind("Escalations", "Blacksite Retrieval Chance", EscalationConfigDefaults.BlacksiteRetrievalChance,
            new ConfigDescription("Host only. Selection weight for Blacksite Retrieval during an eligible contract; 0.05 is 5% of landings when the weights add up to 1.", new AcceptableValueRange<float>(0f, 1f)));
        // The force flag bypasses chance and delay only. Per its description, the contract mode
        // table and the contract reading still apply.
        BlacksiteRetrievalForce = Config.Bind("Escalations", "Blacksite Retrieval Force Every Round", false,
            "Testing only. Bypasses chance and delay, but never the contract mode table (Containment Breach is never raided) and never an unresolved contract reading.");
        BlacksiteRetrievalMinDelaySeconds = Config.Bind("Escalations", "Blacksite Retrieval Min Delay Seconds", 150f,
            new ConfigDescription("Host only. Minimum seconds after landing before Blacksite Retrieval can start.", new AcceptableValueRange<float>(10f, 900f)));
        BlacksiteRetrievalMaxDelaySeconds = Config.Bind("Escalations", "Blacksite Retrieval Max Delay Seconds", 360f,
            new ConfigDescription("Host only. Maximum seconds after landing before Blacksite Retrieval can start.", new AcceptableValueRange<float>(10f, 1200f)));
        // Clamped to 1..10, so a raid always spawns at least one soldier.
        BlacksiteRetrievalSoldierCount = Config.Bind("Escalations", "Blacksite Retrieval Soldier Count", 6,
            new ConfigDescription("Host only. Number of military hostiles spawned by Blacksite Retrieval.", new AcceptableValueRange<int>(1, 10)));
        // When on, the cache file name is built from PLUGIN_GUID. A cached landing is re-checked
        // on each visit.
        BlacksiteLandingPlacementCacheEnabled = Config.Bind("Escalations", "Blacksite Landing Placement Cache", true,
            "Host only. Remembers each moon's proven Blacksite landing in BepInEx/config/com.zenririx.company.blacksite-landings.json. A cached landing is re-checked each visit and, if anything changed, the full landing search runs instead. Off always runs the full search and never reads or writes the file.");

        // Defaults to false, unlike the other two escalation switches, so CultEscalationEnabled
        // reads false on a fresh config even with the master switch on.
        _congregationEnabledEntry = Config.Bind("Escalations", "Congregation Enabled", false,
            "Host only. If true, The Congregation cult escalation can occur on valid moons. Off by default.");
        CultEscalationEnabled = new DerivedSetting<bool>(() => EscalationsEnabled.Value && _congregationEnabledEntry.Value);
        CultEscalationChance = Config.Bind("Escalations", "Congregation Chance", EscalationConfigDefaults.CongregationChance,
            new ConfigDescription("Host only. Selection weight for The Congregation; 0.05 is 5% of landings when the weights add up to 1 and Congregation Enabled is true.", new AcceptableValueRange<float>(0f, 1f)));
        // Names are compared without regard to case, spaces, '-' and '_', per the description, so
        // "Meteor Shower" and "meteor_shower" both match.
        CultEscalationBannedWeathers = Config.Bind("Escalations", "Congregation Banned Weathers", "Flooded",
            "Host only. Comma-separated weather names that block The Congregation; it is not rolled under them, and it is skipped if the weather turns to one before it starts. Names ignore case, spaces, '-' and '_' and match WeatherRegistry names (for example Meteor Shower). Empty allows every weather.");
        CultEscalationForce = Config.Bind("Escalations", "Congregation Force Every Round", false,
            "Testing only. When true, The Congregation starts shortly after landing on every valid moon.");
        CultEscalationMinDelaySeconds = Config.Bind("Escalations", "Congregation Min Delay Seconds", 150f,
            new ConfigDescription("Host only. Minimum seconds after landing before The Congregation can start.", new AcceptableValueRange<float>(10f, 900f)));
        CultEscalationMaxDelaySeconds = Config.Bind("Escalations", "Congregation Max Delay Seconds", 360f,
            new ConfigDescription("Host only. Maximum seconds after landing before The Congregation can start.", new AcceptableValueRange<float>(10f, 1200f)));
        // Cultist counts are clamped to 0..8 for red and black and 0..3 for white. A zero removes
        // that kind from the spawn.
        CultEscalationRedCount = Config.Bind("Escalations", "Congregation Red Cultists", 2,
            new ConfigDescription("Host only. Number of red cultists spawned by The Congregation.", new AcceptableValueRange<int>(0, 8)));
        CultEscalationBlackCount = Config.Bind("Escalations", "Congregation Black Cultists", 3,
            new ConfigDescription("Host only. Number of black cultists spawned by The Congregation.", new AcceptableValueRange<int>(0, 8)));
        CultEscalationWhiteCount = Config.Bind("Escalations", "Congregation White Cultists", 1,
            new ConfigDescription("Host only. Number of white ritual cultists spawned by The Congregation.", new AcceptableValueRange<int>(0, 3)));
        // Cultist health and stab damage are the only configurable cultist stats; move speed,
        // range and cooldown are FixedSetting fields.
        CultistHealth = Config.Bind("Escalations", "Congregation Cultist Health", 3,
            new ConfigDescription("Host only. Hit points for ritual cultists.", new AcceptableValueRange<int>(1, 12)));
        CultistAttackDamage = Config.Bind("Escalations", "Congregation Attack Damage", 35,
            new ConfigDescription("Host only. Damage dealt by a cultist stab.", new AcceptableValueRange<int>(5, 100)));
        // Diagnostics section: switches for logging and performance comparison, plus the landing
        // search time budget.
        InteriorPlacementDetailedRejectLogging = Config.Bind("Diagnostics", "Detailed Placement Reject Logging", false,
            "When true, logs every rejected interior placement candidate. Leave false during normal play; failed plans still log compact reject summaries.");
        // The provider reads the entry on each call, so toggling the setting takes effect without
        // rebinding. The ?. and ?? make it return false if the field is ever null.
        CoreDiagnostics.DetailedPlacementRejectLoggingProvider = () => InteriorPlacementDetailedRejectLogging?.Value ?? false;
        // 0 is a distinct case that turns the cap off; only values above 0 lower the moon's
        // dungeon size multiplier.
        DungeonSizeSoftCap = Config.Bind("Diagnostics", "Dungeon Size Soft Cap", 0f,
            "Host only. When above 0, a dungeon size multiplier larger than this is lowered to it before the facility generates. 0 leaves the size as the moon sets it.");
        PestLeverFirstPersonDiagnostics = Config.Bind("Diagnostics", "Pest Control Lever First Person Diagnostics", false,
            "Client only. During a Pest Control lever throw, logs samples of the first-person arms: renderer, animator layer state and offset from the camera. Leave false for normal play.");
        ShadowRaidDebugEnabled = Config.Bind("Diagnostics", "Shadow Raid Debug Logging", false,
            "Enables rate-limited Shadow Raid and Blacksite Retrieval UAT diagnostics.");
        // Works only together with Shadow Raid Debug Logging, per the description; on its own it
        // has no effect.
        BlacksiteUatOutputMuted = Config.Bind("Diagnostics", "Blacksite UAT Output Muted", false,
            "Blacksite [UAT] producers skip building their lines (each is still counted for the [UAT][Cost] census); any remaining line is dropped at the log sink. The [UAT][Cost] line still prints. For log I/O A/B. Needs Shadow Raid Debug Logging on.");
        BlacksiteHelmetLightShadows = Config.Bind("Diagnostics", "Blacksite Helmet Light Shadows", true,
            "When off, Blacksite soldier helmet lights cast no shadows. Performance A/B.");
        BlacksiteSoldierPresentationLod = Config.Bind("Diagnostics", "Blacksite Soldier Presentation LOD", true,
            "When off, every soldier runs full-rate animator, aim pose, helmet light and equipment presentation on this client regardless of distance. Performance A/B.");
        // Per-frame budget of 0.1..8 ms. One search step always runs each frame, and a further
        // step runs only if its last measured cost fits in what is left of the budget.
        BlacksiteLandingSliceMilliseconds = Config.Bind("Diagnostics", "Blacksite Landing Search Slice Milliseconds", 1f,
            new ConfigDescription("Host only. Milliseconds a frame the Blacksite landing search may spend while you are inside the ship. Every frame runs one search step; a further step runs only if its last measured cost fits in what is left. Lower is smoother but the raid arrives later.", new AcceptableValueRange<float>(0.1f, 8f)));
        // The description says the effective outside budget never exceeds the inside value, even
        // if this entry is set higher.
        BlacksiteLandingOutsideSliceMilliseconds = Config.Bind("Diagnostics", "Blacksite Landing Search Outside Slice Milliseconds", 1f,
            new ConfigDescription("Host only. The same budget while you are outside the ship; never more than the inside value.", new AcceptableValueRange<float>(0.1f, 8f)));
        // When this bound is reached, a search that has found no landing at all skips the raid.
        BlacksiteLandingSearchMaxSeconds = Config.Bind("Diagnostics", "Blacksite Landing Search Max Seconds", 90f,
            new ConfigDescription("Host only. Seconds the Blacksite landing search may run. At the bound a hover search keeps the obstructed rappel foot it has found; a search with no landing yet skips the raid.", new AcceptableValueRange<float>(10f, 600f)));
        // Changes thresholds and log levels for the per-frame timing reports only; the
        // once-per-round timing lines are unaffected.
        PerformanceTimingLogging = Config.Bind("Diagnostics", "Performance Timing Logging", false,
            "Developer profiling switch for the per-frame timing reports. Off, a runtime pass only reports once it costs more than a whole frame at 60 fps, and it reports at Info; the one-time Harmony patch census drops to Debug. "
            + "On, the investigation thresholds and Warning levels come back, so a pass over 5ms is reported loudly. The once-per-round landing and HUD-reveal timing lines are unaffected either way.");
        PerformanceReportPreviewEnabled = Config.Bind("Diagnostics", "Performance Report Preview", false,
            "Developer layout aid. On, Ctrl+Alt+F11 steps the performance report through a hazard-pay sample, the same sample without hazard pay (both draw the five cells), an eight-row sample when the HUD has more than four player slots, then closed, in orbit or on a moon, and ZENRIRIXDebugTools can open it too. The sample never reaches XP, tokens or the save, and it will not open over a real round-end report. Local only; leave off for normal play.");
        // Receives the ConfigEntry itself rather than its current bool, so the preview can follow
        // later changes to the setting.
        PerformanceReportPreview.Initialize(PerformanceReportPreviewEnabled);
        BlacksiteDiagnostics.DetailCapture.Configure(8f);
        // Asset loading and the authored placement store are loaded before any item registry or
        // patch that might use them.
        ContractAssetLoader.Load();
        TelviVia.Facility.Interior.Placement.Authored.AuthoredInteriorPlacementStore.Load();
        // Installs the fallback preview factory only when none has been set, so a factory assigned
        // earlier is kept.
        if (TelviVia.Facility.Interior.Placement.InteriorFixtureHooks.FixturePreviewFactory == null)
        {
            TelviVia.Facility.Interior.Placement.InteriorFixtureHooks.FixturePreviewFactory = TelviVia.Facility.Interior.Placement.Authored.AuthoredInteriorPlacementDebugApi.CreateFixtureFallbackPreview;
        }
        // Writes a coverage report labelled "plugin startup" right after the placement store has
        // loaded.
        TelviVia.Facility.Interior.Placement.Authored.AuthoredPlacementCoverageReport.WriteReport("plugin startup");
        // Item, enemy, trap and loot registries run before any Harmony patch is applied. The
        // breach container's network prefab is prepared last in this block.
        BreachDrillItemRegistry.Register();
        BreachHardDriveItemRegistry.Register();
        BlacksiteEquipmentAssets.Register();
        CongregationLoot.Register();
        SurveyBeaconItemRegistry.Register();
        WhistleblowerEnemyRegistry.Register();
        PestControlTrapRegistry.Register();
        WasteDisposalIncineratorRegistry.Register();
        ContractScrapValueSync.Register();
        ContractSlagIngotItemRegistry.EnsureRegistered();
        BreachContainerController.PrepareNetworkPrefab();

        // A caller-supplied Harmony instance is reused. Otherwise a new one keyed by PLUGIN_GUID
        // is created, and every patch below goes through this one instance.
        _harmony = harmony ?? new Harmony(PLUGIN_GUID);
        // Each PatchAll(Type) applies the Harmony-annotated patches found on that one class.
        _harmony.PatchAll(typeof(StartOfRoundPatches));
        _harmony.PatchAll(typeof(MoonContractStartOfRoundPatches));
        _harmony.PatchAll(typeof(ContractScrapValueSync.Lifecycle));
        _harmony.PatchAll(typeof(MoonContractShipMonitorPatches));
        _harmony.PatchAll(typeof(BlackoutDungeonFlowPatch));
        _harmony.PatchAll(typeof(BreachAuthoredTileInjectionCleanupPatch));
        _harmony.PatchAll(typeof(BlackoutBreakerSpawnMapObjectPatch));
        _harmony.PatchAll(typeof(BlackoutRefreshLightsPatch));
        _harmony.PatchAll(typeof(BlackoutBreakerSwitchPatch));
        _harmony.PatchAll(typeof(BlackoutBreakerLocalTriggerPatch));
        _harmony.PatchAll(typeof(BlackoutBreakerReplicatedTriggerPatch));
        _harmony.PatchAll(typeof(VanillaDarkStartDiagnosticPatch));
        _harmony.PatchAll(typeof(CongregationLootPatches));
        _harmony.PatchAll(typeof(SeraphimAgentEnablePatch));
        _harmony.PatchAll(typeof(MoonContractTerminalTextPatch));
        _harmony.PatchAll(typeof(MoonContractOptionalTerminalCompatibilityStartPatch));
        _harmony.PatchAll(typeof(MoonContractsTerminalCommandStartPatch));
        _harmony.PatchAll(typeof(MoonContractsTerminalCommandLoadPatch));
        _harmony.PatchAll(typeof(MoonContractsTerminalCommandHelpPatch));
        // Compatibility patches for other mods and for terminal text go through helper methods
        // that receive the Harmony instance instead of a direct PatchAll.
        MoonsPlusContractLabelPatch.Apply(_harmony);
        MoonContractOptionalTerminalCompatibility.Initialize(_harmony);
        LategameUpgradesShopSuppression.Apply(_harmony);
        MoonContractLguTerminalTakeover.Apply(_harmony);
        LategameUpgradesContractObjects.ApplyProgressPatches(_harmony);
        WesleysTrialsCompat.ApplyLifecyclePatches(_harmony);
        _harmony.PatchAll(typeof(MoonContractEscalationDepartureSweepPatch));
        _harmony.PatchAll(typeof(MoonContractEndOfRoundPatch));
        // Round-event subscription sits here, between the end-of-round patch and the contract
        // effect patches, so it runs during patching rather than after it.
        SubscribeRoundEvents();
        _harmony.PatchAll(typeof(ContractEffectPatches));
        _harmony.PatchAll(typeof(QuotaOverhaulPlayerCountPatch));
        _harmony.PatchAll(typeof(QuotaOverhaulSetNewProfitQuotaPatch));
        _harmony.PatchAll(typeof(QuotaOverhaulSyncNewProfitQuotaPatch));
        _harmony.PatchAll(typeof(MoonContractPrePerformanceReportPatch));
        _harmony.PatchAll(typeof(MoonContractDaysLeftDelayPatch));
        _harmony.PatchAll(typeof(MoonContractPlayerLevelDelayPatch));
        _harmony.PatchAll(typeof(MoonContractRoundEndThemeXpPatch));
        _harmony.PatchAll(typeof(MoonContractRoundEndThemeReportPatch));
        MoonContractUpgradesXpUiDelayPatch.Apply(_harmony);
        _harmony.PatchAll(typeof(MoonContractPenaltyAnimationPatch));
        _harmony.PatchAll(typeof(SurveyDropshipOpenPatch));
        _harmony.PatchAll(typeof(ContractDropshipAutoOpenPatch));
        _harmony.PatchAll(typeof(SurveyBeaconCarryPatch));
        _harmony.PatchAll(typeof(SurveyBeaconSetObjectAsNoLongerHeldPatch));
        _harmony.PatchAll(typeof(SurveyBeaconPlaceGrabbableObjectPatch));
        _harmony.PatchAll(typeof(SurveyBeaconDropHeldItemPatch));
        _harmony.PatchAll(typeof(SurveyBeaconGrabObjectClientRpcPatch));
        _harmony.PatchAll(typeof(BreachDrillCarryPatch));
        // The containment gate assets are handed to LockdownGates before the containment entrance
        // and exit block patches are installed.
        LockdownGates.UseAssets(ContainmentBreachDirector.CreateGateAssets());
        _harmony.PatchAll(typeof(ContainmentEntranceOpenBlockPatch));
        _harmony.PatchAll(typeof(ContainmentExitBlockPatch));
        _harmony.PatchAll(typeof(PayloadCartEntranceTeleportPatch));
        _harmony.PatchAll(typeof(WhistleblowerEnemySpawnGuardPatch));
        _harmony.PatchAll(typeof(WhistleblowerEnemyIndexSpawnGuardPatch));
        _harmony.PatchAll(typeof(MoonContractRuntimePatch));
        _harmony.PatchAll(typeof(BlacksiteRadMechAttackEventPatches));
        // Two separate PatchAll calls written on one line: the native shotgun patch, then the
        // slime ray patch.
        _harmony.PatchAll(typeof(BlacksiteNativeShotgunPatch)); _harmony.PatchAll(typeof(BlacksiteSlimeRayPatch));
        _harmony.PatchAll(typeof(BlacksiteVanillaStrategyPatches));
        _harmony.PatchAll(typeof(BlacksiteVanillaUpdatePatches));
        _harmony.PatchAll(typeof(BlacksiteCoilObservationPatch));
        _harmony.PatchAll(typeof(BlacksiteBarberBeatPatch));
        _harmony.PatchAll(typeof(BlacksiteJesterCrankPatch));
        _harmony.PatchAll(typeof(BlacksiteCapturedPlayerCollisionPatches));
        _harmony.PatchAll(typeof(BlacksiteNativePlayerCapturePatches));
        _harmony.PatchAll(typeof(BlacksiteDogCollisionPatch));
        _harmony.PatchAll(typeof(BlacksiteFleaRescuePatch));
        _harmony.PatchAll(typeof(BlacksiteFleaPosePatch));
        _harmony.PatchAll(typeof(BlacksiteSpiderWebPatch));
        _harmony.PatchAll(typeof(BlacksiteVanillaHitClockPatches));
        _harmony.PatchAll(typeof(MaskedVsSoldiersPatches));
        _harmony.PatchAll(typeof(BlacksiteBatonStun));
        _harmony.PatchAll(typeof(BlacksiteSoldierHeldDriveGrabGuardPatch));
        // This and LocalInputStateWatchdog below install their patches through their own methods
        // on the shared instance.
        BlacksiteKiwiThreatPatches.Apply(_harmony);
        _harmony.PatchAll(typeof(MoonContractScrapGrabStatsPatch));
        _harmony.PatchAll(typeof(MoonContractEnemyHitStatsPatch));
        _harmony.PatchAll(typeof(MoonContractEnemyKillStatsPatch));
        // Four dungeon generation watchdog patch classes, covering generation, runtime, lifecycle
        // and disconnect.
        _harmony.PatchAll(typeof(DungeonGenerationWatchdogGeneratePatch));
        _harmony.PatchAll(typeof(DungeonGenerationWatchdogRuntimePatch));
        _harmony.PatchAll(typeof(DungeonGenerationWatchdogLifecyclePatches));
        _harmony.PatchAll(typeof(DungeonGenerationWatchdogDisconnectPatch));
        // Gets the ConfigFile and logger, so its own entries are bound here, after every entry
        // bound above.
        LocalInputStateWatchdog.Initialize(Config, Logger, _harmony);
        EnemyPathLosCallerCapture.Initialize(Config, Logger);
        // The Ensure calls are named as idempotent setup. The two audio loaders are given
        // Plugin.CoroutineHost to run their loading on.
        PayloadPushPatches.EnsureApplied();
        ContainmentBreachDirector.EnsureInstance();
        WhistleblowerSoundLibrary.EnsureLoaded(Plugin.CoroutineHost);
        PayloadCartAudio.EnsureAudioLoads(Plugin.CoroutineHost);
        ContractedModuleProviders.EnsureRegistered();
        // Settings rows for the contract HUD are installed last, after every entry they could show
        // has been bound.
        ContractHudSettingsRows.Install();

        Log.LogInfo("TelviVia Contracts v1.0.7 loaded.");
        // Logs the loaded assembly's module version id and file location, which identifies which
        // build actually ran.
        Log.LogInfo($"[MoonContracts.Build] module={typeof(ContractsBootstrap).Assembly.ManifestModule.ModuleVersionId}, location={typeof(ContractsBootstrap).Assembly.Location}, blacksite=landing-gear-v1.");
    }

    /// <summary>
    /// Subscribes six callbacks to three round moments. Within a moment, the order value sets their
    /// relative order: 100, 200 and 300 for RoundStarted, 100 for SavedGameValuesReset, and 100 and
    /// 200 for RunReset.
    /// </summary>
    private static void SubscribeRoundEvents()
    {
        SubscribeRoundEvent(RoundEvent.RoundStarted, 100, "ContractScrapValueSync.BeginRoundServer", ContractScrapValueSync.BeginRoundServer);
        SubscribeRoundEvent(RoundEvent.RoundStarted, 200, "ContractEffectRuntime.OnSessionStart", ContractEffectRuntime.OnSessionStart);
        // On round start, the quota save state is loaded before the current player count is
        // recorded for the first quota; both run inside one callback so their order is fixed.
        SubscribeRoundEvent(RoundEvent.RoundStarted, 300, "QuotaOverhaulRules.EnsureSaveStateLoaded", delegate
        {
            QuotaOverhaulRules.EnsureSaveStateLoaded(StartOfRound.Instance);
            QuotaOverhaulRules.RecordCurrentPlayerCountForFirstQuota();
        });
        // Lambdas like this one look up StartOfRound.Instance or GameNetworkManager.Instance only
        // when the event fires, not at subscription time.
        SubscribeRoundEvent(RoundEvent.SavedGameValuesReset, 100, "ContractEffectRuntime.OnSavedGameValuesReset", delegate
        {
            ContractEffectRuntime.OnSavedGameValuesReset(GameNetworkManager.Instance);
        });
        // On RunReset, the quota state is reinitialised with the reason "ship reset" at order 100,
        // ahead of ContractEffectRuntime.OnRunReset at 200.
        SubscribeRoundEvent(RoundEvent.RunReset, 100, "QuotaOverhaulRules.InitializeNewRun", delegate
        {
            QuotaOverhaulRules.InitializeNewRun(StartOfRound.Instance, "ship reset");
        });
        SubscribeRoundEvent(RoundEvent.RunReset, 200, "ContractEffectRuntime.OnRunReset", ContractEffectRuntime.OnRunReset);
    }

    /// <summary>
    /// Wraps RoundEvents.Subscribe under the shared PLUGIN_GUID owner id. The label names the
    /// subscriber in the warning text.
    /// </summary>
    private static void SubscribeRoundEvent(RoundEvent moment, int order, string label, Action callback)
    {
        // Subscribe returns false when it refuses the subscriber. The callback is then not
        // registered and is not retried, and Initialize goes on with the remaining subscriptions
        // and patches.
        if (!RoundEvents.Subscribe(moment, PLUGIN_GUID, order, label, callback))
        {
            // Logged at Warning level rather than thrown, so one refused callback does not stop
            // the rest of Initialize. The text names the moment and the label.
            Log.LogWarning($"[MoonContracts.Lifecycle] Round event {moment} refused subscriber '{label}'; it will not run " +
                "this session; check for a second Contracted start or an early plugin teardown.");
        }
    }
}
