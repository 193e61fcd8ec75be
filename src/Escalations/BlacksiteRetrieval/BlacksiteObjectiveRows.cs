namespace TelviVia.Escalations.BlacksiteRetrieval;

/// One Objectives-board row. Two shapes, one board: an `Activity` row paints the
/// team's situation with no checkbox; an action row is a directive with a label.
internal readonly struct BlacksiteObjectiveRow
{
    internal readonly bool Activity;
    internal readonly string Label;
    /// Progress value carried with the row; 0 leaves it unrated.
    internal readonly int Progress;

    internal BlacksiteObjectiveRow(bool activity, string label, int progress)
    {
        Activity = activity;
        Label = label;
        Progress = progress;
    }
}

/// The objective board's single selector: which row leads and which directive
/// stands, so the board cannot disagree with itself about whether the hard drive
/// is raidable.
internal static class BlacksiteObjectiveRows
{
    internal const string RecoverDrive = "Recover the hard drive from the Blacksite team";
    internal const string KeepDrive = "Keep the hard drive away from the Blacksite team";
    internal const string HoldDrive = "Hold the hard drive aboard against the Blacksite team";
    internal const string RecoverLooseDrive = "Recover the displaced hard drive";
    internal const string LocateDrive = "Locate the hard drive";
    internal const string ProtectObjective = "Protect the contract objective from the Blacksite team";

    /// <summary>
    /// Order of checks sets precedence: terminal first, then the mission states that always show
    /// activity, then drive states, then the remaining mission states. Reordering changes which row
    /// wins when a mission state and a drive state both match.
    /// </summary>
    internal static BlacksiteObjectiveRow Select(bool terminal, int missionState, int driveState, bool shadowRaid)
    {
        // A terminal board always shows activity with progress 1, whatever the other states are.
        if (terminal)
            return Activity(1);

        if (missionState == 1 || missionState == 2 || missionState == 3
            || missionState == 5 || missionState == 6)
            return Activity(0);

        // Mission state 9 or drive state 3 asks for recovery even when another drive state would
        // also apply.
        if (missionState == 9 || driveState == 3)
            return Action(RecoverDrive, 0);
        if (driveState == 2)
            return Action(KeepDrive, 0);
        // Holding the drive aboard is the only directive carrying progress 1.
        if (driveState == 4)
            return Action(HoldDrive, 1);
        if (driveState == 1)
            return Action(RecoverLooseDrive, 0);
        // Mission state 10 checks in after the drive directives, so a loose or held drive still
        // outranks it.
        if (missionState == 10)
            return Activity(0);
        if (driveState == 6)
        {
            // Drive state 6 gives a locate directive only during a shadow raid; otherwise it shows
            // team activity.
            return shadowRaid ? Action(LocateDrive, 0) : Activity(0);
        }

        if (missionState == 4 || missionState == 7)
            return Activity(0);
        if (missionState == 8)
            return Action(KeepDrive, 0);

        // Fallback for every other combination.
        return Action(ProtectObjective, 0);
    }

    private static BlacksiteObjectiveRow Activity(int progress)
    {
        return new BlacksiteObjectiveRow(true, null, progress);
    }

    private static BlacksiteObjectiveRow Action(string label, int progress)
    {
        return new BlacksiteObjectiveRow(false, label, progress);
    }
}
