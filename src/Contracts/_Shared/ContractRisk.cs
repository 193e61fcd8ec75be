using System;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Maps the current level's risk level onto a contract risk band by its first
    /// letter (S, A or B). Anything else -- null, empty, or an unrecognized value --
    /// defaults to <see cref="ContractRiskLevel.C"/>.
    /// </summary>
    internal static class ContractRisk
    {
        internal static ContractRiskLevel Current =>
            Parse(StartOfRound.Instance?.currentLevel?.riskLevel);

        internal static ContractRiskLevel Parse(string value)
        {
            // Null, empty and whitespace-only values all fall back to C before indexing the first
            // character.
            if (string.IsNullOrWhiteSpace(value))
            {
                return ContractRiskLevel.C;
            }

            // Only the first non-space letter counts, so "S+", "s" and "Storm" all map to S.
            char first = char.ToUpperInvariant(value.Trim()[0]);

            switch (first)
            {
                case 'S': return ContractRiskLevel.S;
                case 'A': return ContractRiskLevel.A;
                case 'B': return ContractRiskLevel.B;
                default: return ContractRiskLevel.C;
            }
        }
    }
}
