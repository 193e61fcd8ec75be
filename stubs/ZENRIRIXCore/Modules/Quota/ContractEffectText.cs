// Stands in for the ZENRIRIXCore shared library: the shared wording of contract effects and their receipts.
using System;
using System.Globalization;

namespace ZENRIRIXCore.Modules.Quota
{
    public static class ContractEffectText
    {
        /// <summary>
        /// The effect as planned, e.g. "QUOTA -15%", "+$60", "2x Shovel NEXT LANDING",
        /// "UPGRADE Wider Ship", "+100 XP". Invalid effects format as an empty string.
        /// </summary>
        public static string Format(ContractEffect effect, ContractEffectDirection direction)
        {
            return Describe(effect, direction, effect.Amount);
        }

        /// <summary>
        /// The receipt's outcome: an applied effect with the amount that was really applied, an
        /// owed or refused one marked as such. Suppressed effects format as an empty string.
        /// </summary>
        public static string Format(ContractEffectReceipt receipt)
        {
            switch (receipt.Status)
            {
                case ContractEffectStatus.Applied:
                    return Describe(receipt.Planned, receipt.Direction, receipt.AppliedAmount);
                case ContractEffectStatus.Owed:
                    return Suffix(Describe(receipt.Planned, receipt.Direction, receipt.Planned.Amount), "OWED");
                case ContractEffectStatus.Rejected:
                    return Suffix(Describe(receipt.Planned, receipt.Direction, receipt.Planned.Amount), "REFUSED");
                default:
                    return string.Empty;
            }
        }

        private static string Describe(ContractEffect effect, ContractEffectDirection direction, double amount)
        {
            if (!Enum.IsDefined(typeof(ContractEffectKind), effect.Kind) || double.IsNaN(amount) || double.IsInfinity(amount))
            {
                return string.Empty;
            }
            bool penalty = direction == ContractEffectDirection.Penalty;
            string label = effect.TargetLabel.Length > 0 ? effect.TargetLabel : effect.TargetId;
            switch (effect.Kind)
            {
                case ContractEffectKind.QuotaPercent:
                    return "QUOTA " + (penalty ? "+" : "-") + Number(amount) + "%";
                case ContractEffectKind.QuotaFlat:
                    return "QUOTA " + (penalty ? "+" : "-") + Number(amount);
                case ContractEffectKind.Credits:
                    return (penalty ? "-$" : "+$") + Number(amount);
                case ContractEffectKind.Item:
                    return Number(amount) + "x " + label + " NEXT LANDING";
                case ContractEffectKind.Upgrade:
                    return "UPGRADE " + label;
                case ContractEffectKind.Xp:
                    return "+" + Number(amount) + " XP";
                default:
                    return string.Empty;
            }
        }

        private static string Suffix(string text, string mark)
        {
            return text.Length == 0 ? text : text + " (" + mark + ")";
        }

        private static string Number(double value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero).ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
