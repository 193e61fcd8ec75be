/*
 * Binds the Defuse entries of the BepInEx config file and turns them into one
 * DefuseEffectiveSettings snapshot on demand. The constructor registers each entry once with its
 * default and accepted range. GetEffective then reads the current values together with the current
 * level's risk band, so edits to the config are picked up on the next call. The meltdown and
 * all-moons switches come from FixedSetting values set to false rather than from the file.
 * BuildAuditLine formats that snapshot as a single log line.
 */
using BepInEx.Configuration;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Defuse settings bound to the config file. The FacilityMeltdown failure
    /// option and the all-moons option are fixed off.
    /// </summary>
    internal sealed class DefuseBalanceConfig
    {
        internal const string BombPrefabName = "P_DeadDrop_BombPreview";
        internal const float BombScale = 1f;
        internal const float BombVerticalOffsetMeters = 0.05f;
        /// <summary>
        /// Height band in meters above the floor for elevated bomb placement; the same values are
        /// printed into the Elevated Bomb Placement description.
        /// </summary>
        internal const float ElevatedMinHeightMeters = 0.65f;
        internal const float ElevatedMaxHeightMeters = 1.3f;
        private readonly ConfigEntry<float> _interactDistance;
        private readonly ConfigEntry<bool> _elevatedPlacement;
        private readonly ConfigEntry<float> _deadlineNormalizedTime;
        private readonly ConfigEntry<float> _explosionRadiusMeters;
        private readonly ConfigEntry<int> _minCorrectWireInputs;
        private readonly ConfigEntry<int> _maxCorrectWireInputs;
        private readonly ConfigEntry<bool> _debugLogging;
        /// <summary>
        /// Not bound to the config file, so it cannot be changed there; GetEffective reports false
        /// for meltdown use.
        /// </summary>
        private readonly Core.FixedSetting<bool> _useFacilityMeltdown =
            Core.FixedSetting.Of(false);
        private readonly Core.FixedSetting<bool> _forceAllMoons =
            Core.FixedSetting.Of(false);

        internal DefuseBalanceConfig(ConfigFile config)
        {
            // The AcceptableValueRange makes BepInEx keep the saved value within 1-6 m, and
            // DefuseEffectiveSettings clamps to the same range again.
            _interactDistance = config.Bind(
                "Defuse",
                "Interact Distance Meters",
                2.8f,
                new ConfigDescription(
                    "Maximum distance in meters for wire and keypad interaction.",
                    new AcceptableValueRange<float>(1f, 6f)));
            // The description is built by interpolation, so with the constants above it reads
            // 0.65-1.30 m.
            _elevatedPlacement = config.Bind(
                "Defuse", "Elevated Bomb Placement", true,
                "Host only. Allow the procedural bomb placement to rest the bomb on stable prop tops " +
                $"({ElevatedMinHeightMeters:0.00}-{ElevatedMaxHeightMeters:0.00} m above the floor) before falling back to the floor.");
            config.Bind(
                "Defuse",
                "Prefer LGU Defuse",
                true,
                "Temporarily inactive: Contracted's Defuse is suspended. LGU Defusal is used when available, regardless of this saved value. Without LGU Defusal, neither bomb-disarm contract rolls. Native Defuse tuning is preserved for restoration.");
            _deadlineNormalizedTime = config.Bind(
                "Defuse", "Deadline Normalized Time", 0.5625f,
                new ConfigDescription(
                    "Host only. Normalized day time when Defuse fails " +
                    "(0.5625 matches 5:00 PM).",
                    new AcceptableValueRange<float>(0.1f, 0.95f)));
            _explosionRadiusMeters = config.Bind(
                "Defuse", "Explosion Radius Meters", 8f,
                new ConfigDescription(
                    "Host only. Local failure blast radius in meters when FacilityMeltdown is not installed.",
                    new AcceptableValueRange<float>(1f, 30f)));
            // Min and max are bound independently, so the file can hold a min above the max;
            // DefuseEffectiveSettings then raises the max to the min, so min 4 with max 2 becomes
            // 4-4.
            _minCorrectWireInputs = config.Bind(
                "Defuse", "Min Correct Wire Inputs", 1,
                new ConfigDescription(
                    "Host only. Minimum correct wire inputs allowed in a generated Defuse procedure.",
                    new AcceptableValueRange<int>(1, 5)));
            _maxCorrectWireInputs = config.Bind(
                "Defuse", "Max Correct Wire Inputs", 5,
                new ConfigDescription(
                    "Host only. Maximum correct wire inputs allowed in a generated Defuse procedure.",
                    new AcceptableValueRange<int>(1, 5)));
            _debugLogging = config.Bind(
                "Diagnostics", "Defuse Debug Logging", false,
                "Enable detailed Defuse diagnostic logging.");
        }

        /// <summary>
        /// Backed by the fixed false setting, so this is false whatever the config file holds.
        /// </summary>
        internal bool ForceAllMoons => _forceAllMoons.Value;
        internal bool DebugLogging => _debugLogging.Value;
        internal bool ElevatedBombPlacement => _elevatedPlacement.Value;

        /// <summary>
        /// Builds a fresh snapshot on each call; the risk comes from ContractRisk.Current, so the
        /// result depends on the level loaded at call time.
        /// </summary>
        internal DefuseEffectiveSettings GetEffective()
        {
            return new DefuseEffectiveSettings(
                ContractRisk.Current,
                _deadlineNormalizedTime.Value,
                _explosionRadiusMeters.Value,
                _minCorrectWireInputs.Value,
                _maxCorrectWireInputs.Value,
                _interactDistance.Value,
                _useFacilityMeltdown.Value);
        }

        /// <summary>
        /// With default values the line contains blast=8m wires=1-5 interact=2.8m meltdown=False;
        /// active names LguDefusal only when the LGU bridge reports that capability, otherwise
        /// None.
        /// </summary>
        internal string BuildAuditLine()
        {
            DefuseEffectiveSettings effective = GetEffective();
            return $"risk={effective.Risk} deadline={effective.DeadlineNormalizedTime:0.###} " +
                   $"blast={effective.ExplosionRadiusMeters:0.##}m wires={effective.MinCorrectWireInputs}-{effective.MaxCorrectWireInputs} " +
                   $"interact={effective.InteractDistanceMeters:0.##}m meltdown={effective.UseFacilityMeltdownOnFailure} " +
                   $"active={(MoonContractLguBridge.IsContractCapabilityAvailable(MoonContractType.LguDefusal) ? "LguDefusal" : "None")}";
        }
    }
}
