namespace TelviVia.Escalations.Bundy;

/// <summary>
/// Victim clips of the paired actions; each one maps to its bundle assets in
/// BundyVictimPlayableController.Definitions.
/// </summary>
internal enum BundyVictimClipId
{
    PressUpThrow,
    ChainsawNeckSlash,
    ChainsawSawMiddle,
    ChainsawStabLift
}

/// <summary>
/// How the victim pose is placed: at the attacker's hand contact, at the source pelvis, or at the
/// paired-action root.
/// </summary>
internal enum BundyVictimAnchorMode
{
    HandContact,
    SourcePelvis,
    SourcePairRoot
}
