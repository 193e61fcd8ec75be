/*
 * Pure rule checks for the blacksite retrieval escalation: which contracts can take part, when one
 * is ready to schedule, whether scheduling is allowed at all, and contract-specific cases for an
 * embedded hard drive or a payload cart.
 */
using TelviVia.Contracts;
using TelviVia.Contracts._Shared;
namespace TelviVia.Escalations.BlacksiteRetrieval;
internal static class BlacksiteRetrievalRules
{
    internal static bool IsContractEligible(MoonContractType contract)
    {
        return BlacksiteContractModes.Mode(contract) != BlacksiteContractMode.Excluded;
    }
    internal static bool IsContractReadyToSchedule(MoonContractType contract, bool contractResolved)
    {
        // An eligible contract of type None counts as ready only once the contract is resolved;
        // any other eligible type is ready straight away.
        return IsContractEligible(contract) && (contractResolved || contract != MoonContractType.None);
    }
    internal static bool UsesEmbeddedHardDrive(MoonContractType contract)
    {
        return contract == MoonContractType.ShadowRaid;
    }
    internal static bool CanSchedule(
        MoonContractType contract,
        bool moonEligible,
        bool enabled)
    {
        return enabled && moonEligible && IsContractEligible(contract);
    }
    internal static bool WaitsForPayloadCart(MoonContractType contract, bool cartSpawned)
    {
        return contract == MoonContractType.Payload && !cartSpawned;
    }
}
