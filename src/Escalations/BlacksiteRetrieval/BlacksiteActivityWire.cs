/*
 * Fixed integer codes for mission state, drive state, outcome, ship phase, squad order, objective
 * kind and objective phase, plus string refusal reasons and two distance limits. Each integer
 * group repeats the numbering of a matching enum value for value, so a number taken from these
 * constants and cast to that enum lands on the member of the same name. Renumbering either side
 * alone breaks that pairing.
 */
namespace TelviVia.Escalations.BlacksiteRetrieval;

internal static class BlacksiteActivityWire
{
    /// <summary>
    /// 0–13 equal BlacksiteRetrievalMissionState, from Scheduled at 0 to Aborted at 13.
    /// </summary>
    internal const int MissionScheduled = 0;
    internal const int MissionInbound = 1;
    internal const int MissionDeploying = 2;
    internal const int MissionInfiltrating = 3;
    internal const int MissionApproachingExpectedDrive = 4;
    internal const int MissionOverriding = 5;
    internal const int MissionInspecting = 6;
    internal const int MissionTrackingMissingDrive = 7;
    internal const int MissionRecoveringDrive = 8;
    internal const int MissionEscortingCarrier = 9;
    internal const int MissionExtracting = 10;
    internal const int MissionRecovered = 11;
    internal const int MissionDenied = 12;
    internal const int MissionAborted = 13;

    /// <summary>
    /// Equal BlacksiteHardDriveState member for member, from AtExpectedTarget at 0 to Missing at 6.
    /// </summary>
    internal const int DriveAtExpectedTarget = 0;
    internal const int DriveLoose = 1;
    internal const int DrivePlayerHeld = 2;
    internal const int DriveSoldierHeld = 3;
    internal const int DriveInShip = 4;
    internal const int DriveExtracted = 5;
    internal const int DriveMissing = 6;

    /// <summary>
    /// Equal BlacksiteRetrievalOutcome; Pending is 0, which is also that enum's default value.
    /// </summary>
    internal const int OutcomePending = 0;
    internal const int OutcomeRecovered = 1;
    internal const int OutcomeDenied = 2;
    internal const int OutcomeAborted = 3;

    /// <summary>
    /// Equal BlacksiteShipPhase, from Inbound at 0 to Returning at 7.
    /// </summary>
    internal const int ShipInbound = 0;
    internal const int ShipLanded = 1;
    internal const int ShipBoarding = 2;
    internal const int ShipDeparting = 3;
    internal const int ShipDeparted = 4;
    internal const int ShipLeavingRendezvous = 5;
    internal const int ShipOffsite = 6;
    internal const int ShipReturning = 7;

    /// <summary>
    /// Equal the first thirteen BlacksiteSquadOrderKind members; Support, Route, SupportRendezvous
    /// and Recover (13–16) have no code here.
    /// </summary>
    internal const int OrderDeploy = 0;
    internal const int OrderInfiltrate = 1;
    internal const int OrderApproachObjective = 2;
    internal const int OrderOverrideObjective = 3;
    internal const int OrderInspectObjective = 4;
    internal const int OrderTrackDrive = 5;
    internal const int OrderRecoverDrive = 6;
    internal const int OrderContact = 7;
    internal const int OrderSearchLastKnown = 8;
    internal const int OrderEscortCarrier = 9;
    internal const int OrderExtract = 10;
    internal const int OrderBoard = 11;
    internal const int OrderHold = 12;
}

/// <summary>
/// Kind codes equal BlacksiteObjectiveKind, from ShadowDrive at 0 to Witness at 6.
/// </summary>
internal static class BlacksitePossessionWire
{
    internal const int KindShadowDrive = 0;
    internal const int KindSurvey = 1;
    internal const int KindApparatus = 2;
    internal const int KindPayload = 3;
    internal const int KindLoot = 4;
    internal const int KindSalvage = 5;
    internal const int KindWitness = 6;

    /// <summary>
    /// Phase codes equal BlacksiteObjectivePhase; Staged is 6, after Unavailable, in both.
    /// </summary>
    internal const int PhaseAvailable = 0;
    internal const int PhaseReserved = 1;
    internal const int PhaseCarried = 2;
    internal const int PhaseLoaded = 3;
    internal const int PhaseExtracted = 4;
    internal const int PhaseUnavailable = 5;
    internal const int PhaseStaged = 6;
}

internal static class BlacksiteBoardingRefusal
{
    internal const string NotExtracting = "notExtracting";
    internal const string BoardingClosed = "boardingClosed";
    internal const string CommittedMotion = "committedMotion";
}

internal static class BlacksiteRecoveryLadder
{
    internal const float MinimumGoalDistance = 0.5f;
    internal const float GroundNavTolerance = 0.25f;
}
