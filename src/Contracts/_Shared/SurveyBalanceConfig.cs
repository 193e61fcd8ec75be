/*
 * Binds the beacon requirement per risk letter under "Survey"; DroneCount looks up the letter's
 * value in that table.
 */
using BepInEx.Configuration;

namespace TelviVia.Contracts._Shared;

// Host-authoritative: the deployed-beacon count is the contract's completion
// condition.
internal sealed class SurveyBalanceConfig
{
    private readonly RiskTierTable<int> _drones;

    internal SurveyBalanceConfig(ConfigFile config)
    {
        // The default covers C through S, with no D entry.
        _drones = RiskTierTable.BindInt(config, "Survey", "Drones Required By Risk", "C=1, B=2, A=3, S=4", 1, 8, "Host only. Survey beacons that must be deployed to complete the contract.");
    }

    internal int DroneCount(char risk)
    {
        return _drones.For(risk);
    }
}
