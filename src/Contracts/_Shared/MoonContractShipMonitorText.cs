/*
 * Builds the rich-text body for the ship monitor. It always has labelled ORBITING, CONTRACT, RISK
 * and WEATHER lines, then OBJECTIVE and, when the shortened reward is not empty, REWARD. Each
 * value is escaped and wrapped in TMP color tags.
 */
using System;

namespace TelviVia.Contracts._Shared
{
    internal static class MoonContractShipMonitorText
    {
        // Width the reward summary is shortened to on the ship monitor.
        internal const int ShipMonitorWidth = 20;
        internal const int ShipMonitorRowCharacters = 29;
        internal const int ShipMonitorRowBudget = 7;
        private const string LabelColor = "#00D7E6";
        private const string ValueColor = "#00FF0D";
        private const string RewardColor = "#FFFFFF";

        /// <summary>
        /// ContractEffectSummaryFit does the shortening; Refresh also calls this to compare what
        /// the screen would show.
        /// </summary>
        internal static string Reward(string rewardSummary)
            => ContractEffectSummaryFit.Shorten(rewardSummary, ShipMonitorWidth, more: true);

        // Used when more than one capture is required; a single capture keeps the
        // contract's own objective line.
        internal static string TrapObjective(int required)
            => $"Trap and contain {required} specimens";

        internal static string Build(
            string orbiting,
            string contract,
            string risk,
            string weather,
            string objective,
            string rewardSummary)
        {
            string body =
                Line("ORBITING", orbiting) + "\n" +
                Line("CONTRACT", contract) + "\n" +
                Line("RISK", risk) + "\n" +
                Line("WEATHER", weather);

            // A null objective marks a no-contract level, so the body ends after WEATHER with no
            // objective or reward.
            if (objective is null)
            {
                return body;
            }

            body += "\n" + Line("OBJECTIVE", objective);

            string reward = Reward(rewardSummary);
            if (reward.Length > 0)
            {
                // The reward line uses one color for both label and value instead of the two the
                // other lines use.
                body += "\n" + Line("REWARD", reward, RewardColor, RewardColor);
            }

            return body;
        }
        private static string Line(string label, string value, string labelColor = LabelColor, string valueColor = ValueColor)
        {
            return $"<color={labelColor}>{label}:</color> <color={valueColor}>{EscapeRichText(value)}</color>";
        }

        private static string EscapeRichText(string value)
        {
            // "&" is replaced first so the "&" inside "&lt;" and "&gt;" is not escaped again:
            // "a<b" becomes "a&lt;b", and null becomes an empty value.
            return (value ?? string.Empty)
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;");
        }
    }
}
