using System.Collections.Generic;
using ZENRIRIXCore.Modules.Quota;

namespace TelviVia.Contracts._Shared
{
    // Composes the manifest's short effect line from a contract's effect
    // plan: the shared effect vocabulary first, then the hazard-pay
    // percentage on a grant.
    internal static class ContractEffectSummaryText
    {
        // Sized against the manifest's 96-character clause budget.
        internal static string Build(ContractEffectPlan plan, int hazardPayPercent)
        {
            // Hazard pay is shown only on grants with a positive percentage.
            bool hazardPay = plan.Direction == ContractEffectDirection.Grant && hazardPayPercent > 0;
            // Empty only when there are no effects and no hazard pay; a plan of effects that all
            // format to empty text still reaches the fit.
            if (plan.IsEmpty && !hazardPay) return string.Empty;

            List<string> clauses = new List<string>(plan.Effects.Count + 1);
            for (int i = 0; i < plan.Effects.Count; i++)
            {
                string text = ContractEffectText.Format(plan.Effects[i], plan.Direction);
                // Effects that format to empty text add no clause.
                if (text.Length > 0) clauses.Add(text);
            }
            if (hazardPay)
            {
                clauses.Add("HAZARD PAY: " + ContractEffectText.Format(new ContractEffect(ContractEffectKind.QuotaAdjustmentPercent, hazardPayPercent), ContractEffectDirection.Grant));
            }
            // The fit step gets the whole clause list and must keep the result within 96
            // characters.
            return ContractEffectSummaryFit.Fit(clauses, 96);
        }
    }
}
