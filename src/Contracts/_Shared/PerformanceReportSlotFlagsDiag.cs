/*
 * Formats diagnostic log lines about the player slots of the performance report, each starting
 * with one shared tag. ShouldLog decides which slots get a line, and the Format methods only build
 * the text.
 */
using UnityEngine;

namespace TelviVia.Contracts._Shared
{
    internal static class PerformanceReportSlotFlagsDiag
    {
        internal const int AlwaysLoggedSlots = 8;
        private const string Tag = "[MoonContracts.ReportDiag] Report slot flags: ";

        private static bool IsReportSlotShown(bool controlled, bool dead, bool disconnected)
        {
            return disconnected || dead || controlled;
        }

        internal static bool ShouldLog(int index, bool controlled, bool dead, bool disconnected)
        {
            // The first eight slots are always logged, later ones only when controlled, dead or
            // disconnected; index 10 with every flag false is skipped.
            return index < AlwaysLoggedSlots || IsReportSlotShown(controlled, dead, disconnected);
        }

        internal static string FormatHeader(string phase, int playerCount)
        {
            return Tag + $"phase={phase} players={playerCount}";
        }

        internal static string Format(string phase, int index, string name, bool controlled, bool dead,
            bool disconnected, ulong clientId, ulong actualClientId, bool owner, string objectName)
        {
            return Tag + $"phase={phase} i={index} name='{name}' controlled={controlled} dead={dead} " +
                   $"disconnected={disconnected} clientId={clientId} actual={actualClientId} owner={owner} object={objectName}";
        }

        internal static string FormatMissing(string phase, int index)
        {
            return Tag + $"phase={phase} i={index} player=<null>";
        }
    }
}
