using UnityEngine;

namespace TelviVia.Escalations._Shared
{
    /// <summary>
    /// Pure policy of the runtime escalation draw: forces first, then a
    /// weighted chance roll.
    /// </summary>
    internal static class RuntimeEscalationDraw
    {
        /// <summary>
        /// Step one of the roll: resolve what the roll will decide, or settle
        /// that it cannot decide anything. Forces win without rolling chance.
        /// </summary>
        internal static RuntimeEscalationDrawStep Forces(
            bool armedForceApplied,
            bool levelEligible,
            in RuntimeEscalationSwitches switches,
            out RuntimeEscalationKind kind,
            out string reason)
        {
            kind = RuntimeEscalationKind.Unrolled;
            reason = null;

            // An armed debug force has already set the kind elsewhere, so kind stays Unrolled and
            // no switch is read.
            if (armedForceApplied)
                return RuntimeEscalationDrawStep.ArmedForce;

            // A moon that can never draw an escalation answers now.
            if (!levelEligible)
            {
                kind = RuntimeEscalationKind.None;
                return RuntimeEscalationDrawStep.MoonGate;
            }

            // Priority is Stranger, then Congregation, then Blacksite. Blacksite is forced only
            // when a contract is eligible.
            if (switches.StrangerEnabled && switches.StrangerForce)
                kind = RuntimeEscalationKind.Stranger;
            else if (switches.CongregationEnabled && switches.CongregationForce)
                kind = RuntimeEscalationKind.Congregation;
            else if (switches.BlacksiteEnabled && switches.BlacksiteForce && switches.BlacksiteContractEligible)
                kind = RuntimeEscalationKind.BlacksiteRetrieval;
            else
                return RuntimeEscalationDrawStep.Roll;

            reason = "forced";
            return RuntimeEscalationDrawStep.Forced;
        }

        /// <summary>
        /// Step two: the weighted chance roll. Disabled kinds, and Blacksite
        /// without an eligible contract, enter at weight zero.
        ///
        /// <paramref name="random01"/> is called exactly once, only when a
        /// weighted draw is needed.
        /// </summary>
        internal static RuntimeEscalationKind Roll(
            in RuntimeEscalationSwitches switches,
            in RuntimeEscalationWeights weights,
            System.Func<float> random01,
            out string reason)
        {
            // The None weight always counts, so escalations can be rare even when every kind is
            // enabled.
            float noneWeight = weights.None;
            float strangerWeight = switches.StrangerEnabled ? weights.Stranger : 0f;
            float congregationWeight = switches.CongregationEnabled ? weights.Congregation : 0f;
            float blacksiteWeight = switches.BlacksiteEnabled && switches.BlacksiteContractEligible
                ? weights.Blacksite
                : 0f;

            float total = noneWeight + strangerWeight + congregationWeight + blacksiteWeight;
            if (total <= 0f)
            {
                reason = "all weights zero";
                return RuntimeEscalationKind.None;
            }

            // Weights are laid end to end. For example, None 2, Stranger 1, Congregation 1 and
            // Blacksite 0 give a total of 4. A roll of 2.5 passes None, since 2.5 minus 2 leaves
            // 0.5, and lands on Stranger.
            float roll = random01() * total;
            float cursor = roll;

            if (cursor < noneWeight)
            {
                reason = RollReason(roll, total);
                return RuntimeEscalationKind.None;
            }
            cursor -= noneWeight;

            if (cursor < strangerWeight)
            {
                reason = RollReason(roll, total);
                return RuntimeEscalationKind.Stranger;
            }
            cursor -= strangerWeight;

            if (cursor < congregationWeight)
            {
                reason = RollReason(roll, total);
                return RuntimeEscalationKind.Congregation;
            }

            // Anything left over, including a roll at the very top of the range, goes to Blacksite
            // when its weight is positive. Otherwise the result is None.
            if (blacksiteWeight > 0f)
            {
                reason = RollReason(roll, total);
                return RuntimeEscalationKind.BlacksiteRetrieval;
            }

            reason = "Blacksite contract gate";
            return RuntimeEscalationKind.None;
        }

        private static string RollReason(float roll, float totalWeight)
        {
            return $"roll={roll:0.000}/{totalWeight:0.000}";
        }
    }
}
