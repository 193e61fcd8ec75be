using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.Contracts._Shared
{
    // The answer to "can this contract be taken?": allowed or not, the
    // reason, and a short detail.
    internal readonly struct ContractEligibilityDecision
    {
        internal readonly bool Allowed;
        internal readonly ContractEligibilityReason Reason;
        // Whitelist hit name, blacklist term, required-node label, or the
        // not-yet-known reason.
        internal readonly string Detail;

        internal ContractEligibilityDecision(bool allowed, ContractEligibilityReason reason, string detail = "")
        {
            Allowed = allowed;
            Reason = reason;
            // A null detail is stored as an empty string, so readers never see null.
            Detail = detail ?? string.Empty;
        }
    }
}
