using System;
using System.Collections.Generic;
using TelviVia.Contracts._Shared;

namespace TelviVia.Contracts.Lgu;

/// <summary>
/// LGU contract family: per-objective display lines for the HUD. Pure (no Unity).
/// </summary>
internal static class LguContractObjectiveLines
{
    internal const string DataLocateKey = "lgu.data.locate";
    internal const string ExterminationLocateKey = "lgu.extermination.locate";
    internal const string ExtractionLocateKey = "lgu.extraction.locate";
    internal const string ExorcismLocateKey = "lgu.exorcism.locate";
    internal const string DefusalLocateKey = "lgu.defusal.locate";

    /// <summary>Max rendered length of a variable status value in a contract objective line.</summary>
    internal const int StatusValueMaxLength = 20;

    /// <summary>Placeholder rendered for an empty status value.</summary>
    internal const string UnknownStatusValue = "UNKNOWN";

    /// <summary>Data retrieval lines: locate the laptop, recover the database.</summary>
    internal static List<MoonContractObjective> DataRetrieval(bool located, bool recovered)
    {
        return
        [
            new MoonContractObjective("Locate the laptop", located ? 1 : 0, 1, false,
                MoonContractObjectiveKind.Action, DataLocateKey),
            new MoonContractObjective("Recover the survey database", recovered ? 1 : 0, 1, false,
                MoonContractObjectiveKind.Action, "lgu.data.recover"),
        ];
    }

    /// <summary>Extermination lines: locate the nest, cull the hoarding bugs, destroy the nest.</summary>
    internal static List<MoonContractObjective> Extermination(
        bool located, int killed, int total, bool destroyed)
    {
        // When the nest is destroyed the cull line is forced to full, so it never shows as
        // unfinished after the goal is met; otherwise the count is capped at total so it never
        // reads past the maximum, e.g. 7 of 5 shows as 5 of 5.
        killed = destroyed ? total : Math.Min(killed, total);
        return
        [
            new MoonContractObjective("Locate the nest", located ? 1 : 0, 1, false,
                MoonContractObjectiveKind.Action, ExterminationLocateKey),
            new MoonContractObjective("Exterminate the hoarding bugs", killed, total, false,
                MoonContractObjectiveKind.Action, "lgu.extermination.cull"),
            new MoonContractObjective("Destroy the nest", destroyed ? 1 : 0, 1, false,
                MoonContractObjectiveKind.Action, "lgu.extermination.destroy"),
        ];
    }

    /// <summary>Extraction lines: locate the scavenger, treat the wounds, carry them aboard.</summary>
    internal static List<MoonContractObjective> Extraction(bool located, bool healed, bool delivered)
    {
        return
        [
            new MoonContractObjective("Locate the scavenger", located ? 1 : 0, 1, false,
                MoonContractObjectiveKind.Action, ExtractionLocateKey),
            new MoonContractObjective("Treat the scavenger with a medkit", healed ? 1 : 0, 1, false,
                MoonContractObjectiveKind.Action, "lgu.extraction.treat"),
            new MoonContractObjective("Carry the scavenger aboard", delivered ? 1 : 0, 1, false,
                MoonContractObjectiveKind.Action, "lgu.extraction.carry"),
        ];
    }

    /// <summary>Exorcism lines: locate the pentagram, the sealed demon, the ritual items.</summary>
    internal static List<MoonContractObjective> Exorcism(
        bool located, string demonName, bool ritualComplete, int placed, int total, bool failed)
    {
        return
        [
            new MoonContractObjective("Locate the pentagram", located ? 1 : 0, 1, false,
                MoonContractObjectiveKind.Action, ExorcismLocateKey),
            new MoonContractObjective("DEMON · " + StatusValue(demonName), ritualComplete ? 1 : 0, 1, false,
                MoonContractObjectiveKind.Status, "lgu.exorcism.demon"),
            new MoonContractObjective("Place the ritual items", placed, total, failed,
                MoonContractObjectiveKind.Action, "lgu.exorcism.ritual", failed),
        ];
    }

    /// <summary>Defusal lines: locate the device, the inscribed serial, the live timer, the wires.</summary>
    internal static List<MoonContractObjective> Defusal(
        bool located, string deviceSerial, string detonationText, bool wiresComplete, int cut, int total, bool detonated)
    {
        return
        [
            new MoonContractObjective("Locate the device", located ? 1 : 0, 1, false,
                MoonContractObjectiveKind.Action, DefusalLocateKey),
            new MoonContractObjective("SERIAL · " + StatusValue(deviceSerial), wiresComplete ? 1 : 0, 1, false,
                MoonContractObjectiveKind.Status, "lgu.defusal.serial"),
            new MoonContractObjective(detonationText, wiresComplete ? 1 : 0, 1, false,
                MoonContractObjectiveKind.Status, "lgu.defusal.timer"),
            new MoonContractObjective("Cut the wires", cut, total, detonated,
                MoonContractObjectiveKind.Action, "lgu.defusal.wires", detonated),
        ];
    }

    /// <summary>
    /// Defusal detonation line text: a live <c>mm:ss</c> countdown while ticking, the suspended
    /// state once every wire is cut, and the lost state once the device detonates.
    /// </summary>
    internal static string DetonationText(bool detonated, bool wiresComplete, float seconds)
    {
        // Order matters: detonation outranks a complete wire set, which outranks the countdown, so
        // a device that blew up never reads as suspended.
        if (detonated)
        {
            return "DETONATION · DEVICE LOST";
        }

        if (wiresComplete)
        {
            return "DETONATION · SUSPENDED";
        }

        // A negative value means no timer reading is available, shown as a dashed placeholder
        // instead of a countdown.
        if (seconds < 0f)
        {
            return "DETONATION · --:--";
        }

        // Fractional seconds round down, so 59.9 shows 00:59 rather than jumping ahead; the clamp
        // is a guard, since negatives already returned above.
        var whole = Math.Max(0, (int)Math.Floor(seconds));
        // Minutes are not wrapped into hours, so 3725 seconds renders as 62:05.
        return $@"DETONATION · {whole / 60:00}:{whole % 60:00}";
    }

    /// <summary>
    /// A variable status value for contract HUD lines: uppercased ASCII, capped at
    /// <see cref="StatusValueMaxLength"/> characters, <see cref="UnknownStatusValue"/> when empty.
    /// </summary>
    internal static string StatusValue(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return UnknownStatusValue;
        }

        // Uppercasing comes before the ASCII filter so characters whose uppercase form is ASCII
        // are kept rather than dropped.
        var upper = value!.ToUpperInvariant();
        // The first pass only counts, so the common all-ASCII case skips allocating a copy.
        var printableCount = 0;
        for (var i = 0; i < upper.Length; i++)
        {
            if (IsPrintableAscii(upper[i]))
            {
                printableCount++;
            }
        }

        if (printableCount < upper.Length)
        {
            var filtered = new char[printableCount];
            var index = 0;
            for (var i = 0; i < upper.Length; i++)
            {
                if (IsPrintableAscii(upper[i]))
                {
                    filtered[index++] = upper[i];
                }
            }

            upper = new string(filtered);
        }

        // Trimming happens after filtering, so spaces left exposed by removed characters are also
        // stripped.
        upper = upper.Trim();
        if (upper.Length > StatusValueMaxLength)
        {
            // Cutting at the limit can leave a trailing space mid-phrase; it is trimmed, so the
            // result may be shorter than the limit.
            upper = upper.Substring(0, StatusValueMaxLength).TrimEnd();
        }

        // A value made only of spaces or non-ASCII characters ends up empty and falls back to the
        // placeholder, same as null.
        return upper.Length == 0 ? UnknownStatusValue : upper;
    }

    private static bool IsPrintableAscii(char c)
    {
        // Space through tilde is the printable ASCII range; control characters and everything
        // above it are rejected.
        return c >= ' ' && c <= '~';
    }
}
