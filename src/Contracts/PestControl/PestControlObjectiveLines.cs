/*
 * Builds the pest control contract's two objective rows. The locate row counts 0 or 1, and the
 * trap row reports capture progress against a normalized required count. Each row carries a key
 * constant so callers can match it.
 */
using System.Collections.Generic;
using TelviVia.Contracts._Shared;

namespace TelviVia.Contracts.PestControl;

internal static class PestControlObjectiveLines
{
    internal const string LocateKey = "pest.locate";
    internal const string TrapKey = "pest.trap";

    internal static List<MoonContractObjective> Build(bool located, int capturedHighWater, int required)
    {
        // Required is normalized once and used as the trap row's target. The raw value is passed
        // on to the completion helper.
        int normalizedRequired = PestControlCaptureProgress.ClampRequired(required);
        return new List<MoonContractObjective>
        {
            new MoonContractObjective("Locate the containment cage", located ? 1 : 0, 1,
                kind: MoonContractObjectiveKind.Action, key: LocateKey),
            new MoonContractObjective("Lure a monster onto the platform and drop the cage",
                PestControlCaptureProgress.ObjectiveComplete(capturedHighWater, required),
                normalizedRequired,
                kind: MoonContractObjectiveKind.Action, key: TrapKey),
        };
    }
}
