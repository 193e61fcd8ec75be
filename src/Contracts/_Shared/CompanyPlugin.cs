/*
 * Binds host-side balance settings for four contract kinds from a BepInEx ConfigFile and hands
 * callers views for one risk tier. Each class binds its entries in its constructor, and its
 * ForRisk method returns a RiskConfig built from that tier's table views, shared entries or fixed
 * constants. The Payload and Whistleblower spawn values are the same for every tier. Whistleblower
 * custody switches reach BlacksiteCustodySettings statics only after ApplyCustodySettings has run.
 * Container loot text is parsed on each lookup through RiskLootTable.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using ZENRIRIXCore.Diagnostics;
using TelviVia.Core;
using TelviVia.Escalations.BlacksiteRetrieval;
using Vector3 = UnityEngine.Vector3;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Shadow Raid balance: drill time, container count, container loot and Hoarding Bug chance,
    /// each keyed by risk tier.
    /// </summary>
    internal sealed class ShadowRaidBalanceConfig
    {
        /// <summary>
        /// The same text is both the bound default and the fallback handed to RiskLootTable, so
        /// editing it changes both. Going by the setting's description, "C=Gold bar|1|1" gives tier
        /// C one entry named Gold bar with weight 1 and count 1.
        /// </summary>
        private const string DefaultContainerLoot =
            "C=Gold bar|1|1, B=Gold bar|1|1, A=Gold bar|1|1, S=Gold bar|1|1";

        private readonly RiskTierTable<float> _drillDuration;
        private readonly RiskTierTable<int> _containers;
        private readonly ConfigEntry<string> _containerLoot;
        /// <summary>
        /// Built once, but the current setting string is passed on every lookup, so an edited value
        /// is used on the next call to GetContainerLootEntries.
        /// </summary>
        private readonly RiskLootTable _containerLootTable;
        /// <summary>
        /// Exposed whole rather than through RiskConfig, so readers pick the tier themselves. The
        /// bounds passed are 0 and 100 because the value is a percent.
        /// </summary>
        internal readonly RiskTierTable<int> ContainerHoardingBugChance;

        internal ShadowRaidBalanceConfig(ConfigFile config)
        {
            // The two numbers after the default tier string are the lower and upper bounds passed
            // for the values, 5 and 300 seconds here.
            _drillDuration = RiskTierTable.BindFloat(config, "Shadow Raid", "Drill Duration Seconds By Risk",
                "C=60, B=90, A=120, S=180", 5f, 300f,
                "Host only. Seconds the breach drill runs on a container.");
            _containers = RiskTierTable.BindInt(config, "Shadow Raid", "Containers By Risk",
                "C=1, B=2, A=2, S=3", 1, 8,
                "Host only. Shipping containers placed for the raid.");
            _containerLoot = config.Bind("Shadow Raid", "Container Loot By Risk", DefaultContainerLoot,
                "Host only. Weighted loot in non-objective containers. Separate tiers with commas and loot entries with semicolons: C=Gold bar|1|1;Cash register|1|2, B=Gold bar|1|1. Each entry is name|positive weight|positive count. Missing or unknown tiers use C.");
            // Malformed text is passed to this callback and logged as a warning, and nothing is
            // thrown from here.
            _containerLootTable = new RiskLootTable(DefaultContainerLoot,
                rejected => ModuleLog.Contracts.LogWarning(
                    $"[ShadowRaid] Ignored malformed container loot setting '{rejected}'; expected C/B/A/S=name|positive weight|positive count."));
            ContainerHoardingBugChance = RiskTierTable.BindInt(config, "Shadow Raid",
                "Container Hoarding Bug Chance By Risk", "C=0, B=10, A=15, S=25", 0, 100,
                "Host only. Percent chance for a Hoarding Bug in a non-objective container.");
        }

        /// <summary>
        /// Builds a new RiskConfig on every call. Tier views take a char, while loot lookup takes a
        /// string.
        /// </summary>
        internal RiskConfig ForRisk(char risk) => new(this, risk);
        internal IReadOnlyList<WeightedLootEntry> GetContainerLootEntries(string risk)
            => _containerLootTable.For(_containerLoot.Value, risk);

        /// <summary>
        /// Holds the views of one tier, chosen when the object is built.
        /// </summary>
        internal sealed class RiskConfig
        {
            internal readonly DerivedSetting<float> DrillDurationSeconds;
            internal readonly DerivedSetting<int> ContainerCount;

            internal RiskConfig(ShadowRaidBalanceConfig owner, char risk)
            {
                DrillDurationSeconds = owner._drillDuration.View(risk);
                ContainerCount = owner._containers.View(risk);
            }
        }
    }

    /// <summary>
    /// Payload balance: unlike the other contracts, none of these values vary by risk tier.
    /// </summary>
    internal sealed class PayloadBalanceConfig
    {
        internal readonly ConfigEntry<bool> RunawayEnabled;
        private readonly ConfigEntry<int> _cargoValue;
        private readonly ConfigEntry<float> _pushSpeedMultiplier;
        private readonly ConfigEntry<float> _reverseInputMultiplier;
        private readonly ConfigEntry<float> _uphillMinimumSpeedMultiplier;

        /// <summary>
        /// Cached view shared by every tier, created on first use.
        /// </summary>
        private RiskConfig _riskView;

        internal PayloadBalanceConfig(ConfigFile config)
        {
            RunawayEnabled = config.Bind("Payload", "Runaway Cart Enabled", true,
                "Host only. Allow released carts to roll downhill and break loose on steep slopes. Falling gravity remains enabled.");
            _cargoValue = config.Bind("Payload", "Cargo Value", 400,
                new ConfigDescription("Host only. Scrap value awarded after successful delivery.", new AcceptableValueRange<int>(0, 5000)));
            // At the default, the description's 4.6 m/s reference gives 4.6 × 0.65 ≈ 2.99 m/s.
            _pushSpeedMultiplier = config.Bind("Payload", "Push Speed Multiplier", 0.65f,
                new ConfigDescription("Host cart speed multiplier relative to a 4.6 m/s walking reference.", new AcceptableValueRange<float>(0.1f, 1f)));
            // By the description's reading, backing up at the defaults gives 4.6 × 0.65 × 0.8 ≈
            // 2.39 m/s.
            _reverseInputMultiplier = config.Bind("Payload", "Reverse Input Multiplier", 0.8f,
                new ConfigDescription("Additional speed multiplier while backing the cart up.", new AcceptableValueRange<float>(0.1f, 1f)));
            _uphillMinimumSpeedMultiplier = config.Bind("Payload", "Uphill Minimum Speed Multiplier", 0.75f,
                new ConfigDescription("Lowest speed multiplier reached on steep climbs.", new AcceptableValueRange<float>(0.1f, 1f)));
        }

        /// <summary>
        /// The risk argument is ignored, and ??= returns the same instance after the first call.
        /// Because the view holds entry references, later value changes still show through it.
        /// </summary>
        internal RiskConfig ForRisk(char risk) => _riskView ??= new RiskConfig(this);

        internal sealed class RiskConfig
        {
            internal readonly ConfigEntry<int> CargoValue;
            internal readonly ConfigEntry<float> PushSpeedMultiplier;
            internal readonly ConfigEntry<float> ReverseInputMultiplier;
            internal readonly ConfigEntry<float> UphillMinimumSpeedMultiplier;

            /// <summary>
            /// Copies references to the ConfigEntry objects, not their current values.
            /// </summary>
            internal RiskConfig(PayloadBalanceConfig owner)
            {
                CargoValue = owner._cargoValue;
                PushSpeedMultiplier = owner._pushSpeedMultiplier;
                ReverseInputMultiplier = owner._reverseInputMultiplier;
                UphillMinimumSpeedMultiplier = owner._uphillMinimumSpeedMultiplier;
            }
        }
    }

    /// <summary>
    /// Waste Disposal balance: bound burn, repair and malfunction timings, a per-tier scrap target,
    /// and fixed fixture and capture geometry.
    /// </summary>
    internal sealed class WasteDisposalBalanceConfig
    {
        /// <summary>
        /// Bound with no acceptable-value range, unlike the entries below. By its description,
        /// burning 200 scrap value at the default rate takes 200 × 0.6 = 120 seconds.
        /// </summary>
        internal readonly ConfigEntry<float> BurnSecondsPerScrapValue;
        internal readonly ConfigEntry<float> RepairHoldSeconds;
        /// <summary>
        /// The minimum and maximum are separate entries with their own bounds, 5–180 and 5–240, and
        /// default to 24 and 48.
        /// </summary>
        internal readonly ConfigEntry<float> MalfunctionIntervalMinSeconds;
        internal readonly ConfigEntry<float> MalfunctionIntervalMaxSeconds;
        private readonly RiskTierTable<float> _requiredScrapPercent;

        /// <summary>
        /// Constants wrapped in FixedSetting; they are never read from the config file.
        /// </summary>
        internal readonly FixedSetting<float> FixtureWidthMeters = FixedSetting.Of(2.4f);
        internal readonly FixedSetting<float> FixtureHeightMeters = FixedSetting.Of(2.85f);
        internal readonly FixedSetting<float> FixtureDepthMeters = FixedSetting.Of(1.75f);
        internal readonly FixedSetting<float> FrontClearanceMeters = FixedSetting.Of(1.35f);
        internal readonly FixedSetting<float> MinEntranceDistanceMeters = FixedSetting.Of(24f);
        internal readonly FixedSetting<float> CaptureCenterX = FixedSetting.Of(0f);
        internal readonly FixedSetting<float> CaptureCenterY = FixedSetting.Of(1.05f);
        internal readonly FixedSetting<float> CaptureCenterZ = FixedSetting.Of(0.25f);
        internal readonly FixedSetting<float> CaptureWidthMeters = FixedSetting.Of(1.55f);
        internal readonly FixedSetting<float> CaptureHeightMeters = FixedSetting.Of(1f);
        internal readonly FixedSetting<float> CaptureDepthMeters = FixedSetting.Of(1.1f);
        internal readonly FixedSetting<float> EnemyStrikeRangeMeters = FixedSetting.Of(3.2f);
        internal readonly FixedSetting<float> EnemyStrikeCooldownSeconds = FixedSetting.Of(8f);

        internal WasteDisposalBalanceConfig(ConfigFile config)
        {
            BurnSecondsPerScrapValue = config.Bind("Waste Disposal",
                "Burn Seconds Per Scrap Value", 0.6f,
                "Host only. Burn duration is committed scrap value multiplied by this rate. No base duration or maximum duration. Non-finite or non-positive rates use 0.6.");
            RepairHoldSeconds = config.Bind("Waste Disposal", "Repair Hold Seconds", 4f,
                new ConfigDescription("Seconds a player must hold interact to repair a malfunctioned burn cycle.",
                    new AcceptableValueRange<float>(0.5f, 15f)));
            MalfunctionIntervalMinSeconds = config.Bind("Waste Disposal",
                "Malfunction Interval Min Seconds", 24f,
                new ConfigDescription("Host only. Shortest running interval before a periodic malfunction.",
                    new AcceptableValueRange<float>(5f, 180f)));
            MalfunctionIntervalMaxSeconds = config.Bind("Waste Disposal",
                "Malfunction Interval Max Seconds", 48f,
                new ConfigDescription("Host only. Longest running interval before a periodic malfunction.",
                    new AcceptableValueRange<float>(5f, 240f)));
            // A tier whose value is 15, as B is by default, asks for 15% of the generated moon
            // scrap value to be burned.
            _requiredScrapPercent = RiskTierTable.BindFloat(config, "Waste Disposal",
                "Required Moon Scrap Percent By Risk", "C=10, B=15, A=20, S=30", 1f, 100f,
                "Host only. Percentage of the generated moon scrap value that must be burned.");
        }

        /// <summary>
        /// Builds a new vector on each access; the defaults give (0, 1.05, 0.25).
        /// </summary>
        internal Vector3 CaptureCenterLocal => new(CaptureCenterX.Value, CaptureCenterY.Value, CaptureCenterZ.Value);
        /// <summary>
        /// The defaults give (1.55, 1, 1.1).
        /// </summary>
        internal Vector3 CaptureSizeMeters => new(CaptureWidthMeters.Value, CaptureHeightMeters.Value, CaptureDepthMeters.Value);

        /// <summary>
        /// Builds a new view on every call.
        /// </summary>
        internal RiskConfig ForRisk(char risk) => new(this, risk);

        internal sealed class RiskConfig
        {
            internal readonly DerivedSetting<float> RequiredMoonScrapPercent;

            internal RiskConfig(WasteDisposalBalanceConfig owner, char risk)
            {
                // Takes this tier's view of the required scrap percent.
                RequiredMoonScrapPercent = owner._requiredScrapPercent.View(risk);
            }
        }
    }

    /// <summary>
    /// Whistleblower balance: roaming, flee distance, per-tier health, custody switches and fixed
    /// spawn limits.
    /// </summary>
    internal sealed class WhistleblowerBalanceConfig
    {
        internal readonly ConfigEntry<bool> RoamWhileHiding;
        internal readonly ConfigEntry<int> FleeDistanceTiles;
        private readonly RiskTierTable<int> _health;
        internal readonly ConfigEntry<bool> BlacksiteEscortEnabled;
        internal readonly ConfigEntry<bool> CustodyBrokenByKnockdown;
        /// <summary>
        /// Custody distance and retake backoff are constants, not config entries.
        /// </summary>
        internal readonly FixedSetting<float> CustodyTakeDistance = FixedSetting.Of(1.2f);

        internal readonly FixedSetting<float> CustodyRetakeBackoffSeconds = FixedSetting.Of(15f);

        /// <summary>
        /// Spawn-placement limits are kept private and handed out unchanged through RiskConfig for
        /// every tier.
        /// </summary>
        private readonly FixedSetting<float> _minSpawnPathDistance = FixedSetting.Of(80f);
        private readonly FixedSetting<float> _minSpawnHorizontalDistance = FixedSetting.Of(45f);
        private readonly FixedSetting<float> _minSpawnTileDepth = FixedSetting.Of(0.65f);
        private readonly FixedSetting<float> _topSpawnScorePercent = FixedSetting.Of(0.75f);

        internal WhistleblowerBalanceConfig(ConfigFile config)
        {
            RoamWhileHiding = config.Bind("Whistleblower", "Roam While Hiding", true,
                "Host only. Before he is discovered the Whistleblower wanders the facility like a vanilla enemy instead of standing where he spawned. He still stops and fights when a player gets line of sight on him.");
            FleeDistanceTiles = config.Bind("Whistleblower", "Flee Distance Tiles", 5,
                new ConfigDescription("Host only. How many facility tiles (rooms and corridors) the Whistleblower runs through before he hides again after an escape. Counted over the generated dungeon's tile graph; when that graph is unavailable an equivalent path distance is used instead.",
                    new AcceptableValueRange<int>(2, 12)));
            _health = RiskTierTable.BindInt(config, "Whistleblower", "Health By Risk",
                "C=20, B=28, A=36, S=45", 1, 200,
                "Host only. Whistleblower hit points. Vanilla weapon force is applied directly.");
            // The default is whatever BlacksiteCustodySettings holds when this constructor runs.
            BlacksiteEscortEnabled = config.Bind("Whistleblower", "Blacksite Escort Enabled", BlacksiteCustodySettings.EscortEnabled,
                "Host only. On a Whistleblower contract with a Blacksite raid, the recovery team takes the witness into custody and marches him to their ship; if it leaves with him aboard the contract voids. Off, the squad raids scrap on this contract as it did before. The switch is read when an escort takes him, so turning it off mid-round does not free a witness already in custody.");
            CustodyBrokenByKnockdown = config.Bind("Whistleblower", "Custody Broken By Knockdown", BlacksiteCustodySettings.CustodyBrokenByKnockdown,
                "Host only. Whether a heavy hit that puts the witness on the floor frees him from his escort. This is the crew's cheap, repeatable stall; off, only killing him or killing or stunning the escort ends custody.");
        }

        /// <summary>
        /// Copies the bound switches into the custody settings now and again
        /// whenever either switch changes.
        /// </summary>
        internal void ApplyCustodySettings()
        {
            // Copies first, so the statics match the file before any change event fires.
            CopyCustodySettings();
            // Each call adds another pair of handlers.
            BlacksiteEscortEnabled.SettingChanged += (_, _) => CopyCustodySettings();
            CustodyBrokenByKnockdown.SettingChanged += (_, _) => CopyCustodySettings();
        }

        private void CopyCustodySettings()
        {
            // Writes static state read outside this class, so these values apply to any code
            // reading BlacksiteCustodySettings.
            BlacksiteCustodySettings.EscortEnabled = BlacksiteEscortEnabled.Value;
            BlacksiteCustodySettings.CustodyBrokenByKnockdown = CustodyBrokenByKnockdown.Value;
        }

        internal RiskConfig ForRisk(char risk) => new(this, risk);

        /// <summary>
        /// Health varies by tier; the spawn limits are the owner's shared fixed values.
        /// </summary>
        internal sealed class RiskConfig
        {
            internal readonly DerivedSetting<int> Health;
            internal readonly FixedSetting<float> MinSpawnPathDistance;
            internal readonly FixedSetting<float> MinSpawnHorizontalDistance;
            internal readonly FixedSetting<float> MinSpawnTileDepth;
            internal readonly FixedSetting<float> TopSpawnScorePercent;

            internal RiskConfig(WhistleblowerBalanceConfig owner, char risk)
            {
                Health = owner._health.View(risk);
                MinSpawnPathDistance = owner._minSpawnPathDistance;
                MinSpawnHorizontalDistance = owner._minSpawnHorizontalDistance;
                MinSpawnTileDepth = owner._minSpawnTileDepth;
                TopSpawnScorePercent = owner._topSpawnScorePercent;
            }
        }
    }

}
