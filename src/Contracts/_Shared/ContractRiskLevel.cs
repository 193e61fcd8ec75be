namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Contract risk band, taken from the first letter of the moon's risk level.
    /// </summary>
    internal enum ContractRiskLevel
    {
        C,
        B,
        A,
        S
    }
}
