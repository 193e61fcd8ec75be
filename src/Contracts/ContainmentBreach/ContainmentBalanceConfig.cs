/*
 * Binds the Containment Breach balance settings to a BepInEx config file: two tables keyed by risk
 * tier (wave count and wave duration) and one flat enemies-per-wave entry. ForRisk builds a
 * RiskConfig for one risk letter, pairing that tier's view of each table with the shared enemies
 * entry.
 */
using BepInEx.Configuration;
using TelviVia.Contracts._Shared;

namespace TelviVia.Contracts.ContainmentBreach;

internal sealed class ContainmentBalanceConfig
{
    private readonly RiskTierTable<int> _waveCount;
    private readonly RiskTierTable<int> _waveDurationSeconds;
    private readonly ConfigEntry<int> _enemiesPerWave;

    internal ContainmentBalanceConfig(ConfigFile config)
    {
        _waveCount = RiskTierTable.BindInt(
            config,
            "Containment Breach",
            "Waves By Risk",
            "C=1, B=2, A=3, S=4",
            1, 8,
            "Host only. Enemy waves that must be survived.");

        _waveDurationSeconds = RiskTierTable.BindInt(
            config,
            "Containment Breach",
            "Wave Duration Seconds By Risk",
            "C=45, B=60, A=75, S=90",
            15, 300,
            "Host only. Seconds players must survive each wave.");

        // This entry is not tiered, so every risk level reads the same value, which
        // AcceptableValueRange keeps between 1 and 8.
        _enemiesPerWave = config.Bind(
            "Containment Breach",
            "Enemies Per Wave",
            2,
            new ConfigDescription(
                "Host only. Enemies spawned at the start of each wave.",
                new AcceptableValueRange<int>(1, 8)));
    }

    /// <summary>
    /// Builds a new RiskConfig on each call, taking views from the tables for the given risk
    /// letter.
    /// </summary>
    internal RiskConfig ForRisk(char risk) => new(this, risk);

    internal sealed class RiskConfig
    {
        internal readonly TelviVia.Core.DerivedSetting<int> WaveCount;
        internal readonly TelviVia.Core.DerivedSetting<int> WaveDurationSeconds;
        internal readonly ConfigEntry<int> EnemiesPerWave;

        internal RiskConfig(ContainmentBalanceConfig owner, char risk)
        {
            WaveCount = owner._waveCount.View(risk);
            WaveDurationSeconds = owner._waveDurationSeconds.View(risk);
            // The same ConfigEntry instance is shared by every RiskConfig, so a change to it is
            // seen at all risk levels.
            EnemiesPerWave = owner._enemiesPerWave;
        }
    }
}
