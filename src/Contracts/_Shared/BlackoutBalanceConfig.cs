/*
 * Binds two per-risk integer tables from the config under the "Blackout Audit" section, one for
 * breakers to switch and one for flicker spacing; ForRisk returns a RiskConfig whose settings are
 * views of both tables for one risk letter.
 */
using BepInEx.Configuration;
using TelviVia.Core;

namespace TelviVia.Contracts._Shared;

// Host-authoritative for both gameplay values: breakers-to-cut decides
// completion, and the flicker cadence sets the ambient blackout flickers.
internal sealed class BlackoutBalanceConfig
{
    private readonly RiskTierTable<int> _breakers;
    private readonly RiskTierTable<int> _flicker;

    internal BlackoutBalanceConfig(ConfigFile config)
    {
        // The default gives C one breaker and A and S three, inside the 1 to 3 bounds passed.
        _breakers = RiskTierTable.BindInt(config, "Blackout Audit", "Breakers Required By Risk", "C=1, B=2, A=3, S=3", 1, 3, "Host only. Breaker boxes that must be switched to complete the audit.");
        _flicker = RiskTierTable.BindInt(config, "Blackout Audit", "Ambient Flicker Interval Seconds By Risk", "C=30, B=45, A=60, S=60", 20, 180, "Host only. Seconds between ambient blackout flickers.");
    }

    /// <summary>
    /// Builds a new RiskConfig on each call. It is nested so it can read the owner's private
    /// tables.
    /// </summary>
    internal RiskConfig ForRisk(char risk) => new(this, risk);

    internal sealed class RiskConfig
    {
        internal readonly DerivedSetting<int> BreakerCount;
        internal readonly DerivedSetting<int> AmbientFlickerIntervalSeconds;

        internal RiskConfig(BlackoutBalanceConfig owner, char risk)
        {
            BreakerCount = owner._breakers.View(risk);
            AmbientFlickerIntervalSeconds = owner._flicker.View(risk);
        }
    }
}
