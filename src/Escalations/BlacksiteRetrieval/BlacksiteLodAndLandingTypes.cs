/*
 * Holds per-soldier level-of-detail bookkeeping and the data of a landing site candidate with its
 * seal mode.
 */
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval;

internal enum BlacksiteSoldierLodTier
{
    Near,
    Mid,
    Far
}

/// <summary>
/// A default value has Tier and PreviousTier at Near and Initialised false.
/// </summary>
internal struct BlacksiteSoldierLodState
{
    internal BlacksiteSoldierLodTier Tier;
    internal BlacksiteSoldierLodTier PreviousTier;
    internal bool Visible;
    internal float Distance;
    internal float UnseenSince;
    internal int LastChangeFrame;
    internal bool Initialised;
}

internal enum BlacksiteLandingCacheLookup
{
    Disabled,
    Miss,
    Candidate
}

internal enum BlacksiteLandingSealMode
{
    Ground,
    HoverClear,
    HoverObstructed
}

/// <summary>
/// Proofs is a reference array, so it is null in a default candidate.
/// </summary>
internal struct BlacksiteLandingCandidate
{
    internal BlacksiteLandingSealMode Mode;
    internal Vector3 Site;
    internal int Heading;
    internal int PoseHeight;
    internal Vector3 Entrance;
    internal string[] Proofs;
}
