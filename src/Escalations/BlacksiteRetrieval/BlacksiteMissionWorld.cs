/*
 * Picks which objective the squad focuses on, whether the mission lies inside or outside, and
 * whether a crossing between the two is allowed, and formats the log line for a refused crossing.
 */
namespace TelviVia.Escalations.BlacksiteRetrieval;

internal static class BlacksiteMissionWorld
{
    internal static bool TakesFocus(BlacksiteObjectiveKind kind, BlacksiteObjectivePhase phase, ref int bestRank)
    {
        if (kind == BlacksiteObjectiveKind.Loot) return false;
        var rank = BlacksiteSquadFocusPolicy.Rank(phase);
        // Non-salvage objectives with a positive rank get Carried's rank added, lifting them above
        // salvage, and a tie with bestRank loses so the earlier objective keeps focus.
        if (rank > 0 && kind != BlacksiteObjectiveKind.Salvage) rank +=
            BlacksiteSquadFocusPolicy.Rank(BlacksiteObjectivePhase.Carried);
        if (rank <= bestRank) return false;
        bestRank = rank;
        return true;
    }

    internal static bool ObjectiveOutside(
        BlacksiteObjectivePhase phase,
        bool liveCarrier,
        bool carrierOutside,
        bool recordOutside) => phase == BlacksiteObjectivePhase.Carried && liveCarrier
        ? carrierOutside
        : recordOutside;

    internal static bool Interior(bool hasFocus, bool focusOutside, bool usesBaton) =>
        hasFocus ? !focusOutside : usesBaton;

    internal static bool AdmitsCrossing(bool toOutside, bool intendsInterior, bool exemptPassage) =>
        exemptPassage || toOutside != intendsInterior;

    internal static string RefusedLine(int member, bool toOutside, bool intendsInterior) =>
        $"event=refused, member={member}, world={Token(toOutside)}, missionWorld={Token(!intendsInterior)}, " +
        "reason=notMissionWorld";

    private static string Token(bool outside) => outside ? "outside" : "inside";
}
