/*
 * Applies a plan at most once and keeps the result. Later Settle calls return the stored
 * application, and Reset allows one more application.
 */
using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.Contracts._Shared
{
    internal sealed class ContractEffectSettlement
    {
        private ContractEffectApplication _application;

        internal bool IsSettled => _application != null;
        internal ContractEffectApplication Application => _application;

        internal ContractEffectApplication Settle(ContractEffectPlan plan,
            bool quotaEnabled,
            string actionPrefix,
            IContractEffectHost host)
        {
            // While a result is stored, the arguments of later calls are ignored.
            if (_application == null)
            {
                _application = ContractEffectPipeline.Apply(plan, quotaEnabled, actionPrefix, host);
            }

            return _application;
        }

        internal void Reset()
        {
            _application = null;
        }
    }
}
