/*
 * Rules for the locally shown side objective page and the ship power panel: Resolve picks the
 * phase and the row to show from a list of objective rows, and the two predicates decide panel
 * visibility and whether a recover fallback line is needed. The constants are the titles, texts
 * and keys that callers pass in or show.
 */
using System.Collections.Generic;

namespace TelviVia.Contracts._Shared;

internal static class SideObjectiveLocalPolicy
{
    internal const string ShipPowerTitle = "SHIP POWER";
    internal const string ShipPowerRestoredText = "Power restored";
    internal const string ShipPowerRestoredKey = "shippower.restored";
    internal const string ShipPowerRecoverKey = "shippower.recover";
    internal const string CrashedShipTitle = "CRASHED SHIP";
    internal const string CrashedShipSearchedText = "Wreckage searched";
    internal const string CrashedShipSearchedKey = "crashship.searched";
    internal const string ShipPowerRecoverFallbackText = "Recover the apparatus";
    internal const string ShipPowerInstallText = "Install the battery";
    internal const string CrashedShipSearchText = "Search the wreckage";

    // One page of the objective: hidden, the first row still open, or the completion line
    // once every row is complete.
    internal static SideObjectivePhase Resolve(
        bool visible,
        IReadOnlyList<MoonContractObjective> objectives,
        string completionText,
        string completionKey,
        out MoonContractObjective row)
    {
        // The out row is default whenever the result is Hidden, so callers should read it only for
        // Progress or Recovered.
        row = default;
        if (!visible || objectives == null || objectives.Count == 0)
        {
            return SideObjectivePhase.Hidden;
        }

        for (var i = 0; i < objectives.Count; i++)
        {
            if (!objectives[i].IsComplete)
            {
                row = objectives[i];
                return SideObjectivePhase.Progress;
            }
        }

        // The synthetic completion row reports 1 of 1 so it shows as full.
        row = new MoonContractObjective(
            completionText, 1, 1, false, MoonContractObjectiveKind.Action, completionKey);
        return SideObjectivePhase.Recovered;
    }

    internal static bool ShipPowerVisible(bool active, bool inShipPhase, bool shipIsLeaving, bool actionable)
    {
        // Example: active, not leaving, in the ship phase but not actionable gives false; outside
        // the ship phase actionable is ignored.
        return active && !shipIsLeaving && (!inShipPhase || actionable);
    }

    internal static bool NeedsRecoverFallback(bool emergency, int rowCount)
    {
        // Zero rows without an emergency needs no fallback line.
        return emergency && rowCount == 0;
    }
}
