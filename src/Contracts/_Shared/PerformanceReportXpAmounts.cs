/*
 * Keeps per-player XP amounts keyed by report line, in a static table that lasts until Clear.
 * RecordAmount accumulates positive amounts under a trimmed, lower-cased key. AmountFor reads the
 * amounts back, and Decorate appends an " (N XP)" suffix to a line whose key holds a positive
 * amount. SubObjective builds the per-kind keys that PerformanceReportWording reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TelviVia.Contracts._Shared
{
    public static class PerformanceReportXpAmounts
    {
        public const int ProtocolVersion = 1;

        public static string SubObjective(string eventKindName)
        {
            // Example: "SideObjectiveCompleted" gives "subobjective.sideobjectivecompleted"; a
            // blank name gives an empty key, which both recording and lookup ignore.
            return string.IsNullOrWhiteSpace(eventKindName) ? string.Empty : LineKeys.SubObjectivePrefix + eventKindName.Trim().ToLowerInvariant();
        }

        public static void RecordAmount(int playerIndex, string lineKey, int amount)
        {
            // Negative player indexes, non-positive amounts and blank keys are dropped without
            // error.
            if (playerIndex < 0 || amount <= 0 || string.IsNullOrWhiteSpace(lineKey)) return;
            string key = lineKey.Trim().ToLowerInvariant();
            if (!AmountsByPlayerIndex.TryGetValue(playerIndex, out Dictionary<string, int> amounts))
            {
                amounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                AmountsByPlayerIndex[playerIndex] = amounts;
            }
            amounts.TryGetValue(key, out int existing);
            // The sum is taken as a long and capped rather than wrapped: int.MaxValue - 5 plus 10
            // stores int.MaxValue.
            long sum = (long)existing + amount;
            amounts[key] = sum > int.MaxValue ? int.MaxValue : (int)sum;
        }

        public static class LineKeys
        {
            public const string ScrapDelivered = "scrap.delivered";
            public const string ScrapDiscovered = "scrap.discovered";
            public const string CombatKills = "combat.kills";
            public const string PayloadPilot = "payload.pilot";
            public const string ContractPresence = "presence.contract";
            public const string InteriorTime = "presence.interior";
            public const string MovementSteps = "movement.steps";
            public const string EmployeeRecord = "employee.record";
            public const string SubObjectivePrefix = "subobjective.";
            public const string CrewWidePrefix = "crew.";
        }

        private static readonly Dictionary<int, Dictionary<string, int>> AmountsByPlayerIndex = new Dictionary<int, Dictionary<string, int>>();

        internal static int AmountFor(int playerIndex, string lineKey)
        {
            if (playerIndex < 0 || string.IsNullOrWhiteSpace(lineKey)) return 0;
            // Lookup only trims the key; the inner table ignores case, so "Combat.Kills" finds
            // "combat.kills".
            return AmountsByPlayerIndex.TryGetValue(playerIndex, out Dictionary<string, int> amounts)
                   && amounts.TryGetValue(lineKey.Trim(), out int amount) ? amount : 0;
        }

        internal static string Decorate(string line, int playerIndex, string lineKey)
        {
            if (string.IsNullOrWhiteSpace(line)) return line;
            int amount = AmountFor(playerIndex, lineKey);
            // Example: a recorded amount of 25 turns "Kills" into "Kills (25 XP)"; with nothing
            // recorded the line comes back unchanged.
            return amount > 0 ? line + FormatSuffix(amount) : line;
        }

        internal static string FormatSuffix(int amount)
        {
            return " (" + amount.ToString(CultureInfo.InvariantCulture) + " XP)";
        }

        internal static bool IsEmpty => AmountsByPlayerIndex.Count == 0;

        public static void Clear(string reason = null)
        {
            AmountsByPlayerIndex.Clear();
        }
    }
}
