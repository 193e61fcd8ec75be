/*
 * Binds the capture requirement per risk letter under "Pest Control"; CaptureCount looks up the
 * letter's value in that table.
 */
using BepInEx.Configuration;

namespace TelviVia.Contracts._Shared;

// Host authoritative: the capture count is the Cage's completion condition.
internal sealed class PestControlBalanceConfig
{
    private readonly RiskTierTable<int> _captures;

    internal PestControlBalanceConfig(ConfigFile config)
    {
        // Only this default lists a D tier. The bounds passed are 1 to 8.
        _captures = RiskTierTable.BindInt(config, "Pest Control", "Captures Required By Risk", "D=1, C=1, B=2, A=3, S=4", 1, 8, "Host only. Monsters the containment cage must catch to complete the contract. One cage drop that catches several monsters counts each.");
    }

    internal int CaptureCount(char risk)
    {
        return _captures.For(risk);
    }
}
