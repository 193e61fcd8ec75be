/*
 * Turns the Whistleblower contract's state flags into objective lines. An extracted status line
 * comes first, and only when extracted is true. It is always followed by one action line, whose
 * text changes from locate to neutralize once the witness is located, in custody, aboard or
 * neutralized.
 */
using System.Collections.Generic;
using TelviVia.Contracts._Shared;

namespace TelviVia.Contracts.Whistleblower;

internal static class WhistleblowerObjectiveLines
{
    internal const string LocateKey = "whistleblower.locate";
    internal const string ExtractedKey = "whistleblower.extracted";

    internal const string LocateText = "Locate the witness";
    internal const string NeutralizeText = "Neutralize the witness";
    internal const string ExtractedText = "BLACKSITE TEAM LEFT WITH THE WITNESS";

    internal static List<MoonContractObjective> Build(
        bool located,
        bool inCustody,
        bool beingExtracted,
        bool neutralized,
        bool extracted,
        bool aboard = false)
    {
        var lines = new List<MoonContractObjective>();

        // Example: beingExtracted = true with neutralized and extracted both false gives active =
        // true. Either end state clears it.
        bool active = !neutralized && !extracted && (aboard || beingExtracted);
        if (extracted)
            lines.Add(new MoonContractObjective(ExtractedText, 0, 1, true,
                MoonContractObjectiveKind.Status, ExtractedKey, false, true));

        bool complete = neutralized || located || inCustody || aboard;
        // The progress value is 1 only once the witness is neutralized, out of a total of 1.
        lines.Add(new MoonContractObjective(
            complete ? NeutralizeText : LocateText,
            neutralized ? 1 : 0,
            1,
            extracted,
            MoonContractObjectiveKind.Action,
            LocateKey,
            active,
            false));

        return lines;
    }
}
