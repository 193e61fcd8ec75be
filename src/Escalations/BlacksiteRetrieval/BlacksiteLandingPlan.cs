using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval;

/// <summary>
/// Where a Blacksite drop lands, how the pad is turned, how it is left and where it exits.
/// </summary>
internal readonly struct BlacksiteLandingPlan
{
    internal readonly Vector3 Origin;
    internal readonly Quaternion Rotation;
    internal readonly BlacksiteLandingAccess Access;
    internal readonly Vector3 Exit;
    internal readonly Vector3[] Egress;
    internal readonly bool CorridorClear;

    internal BlacksiteLandingPlan(Vector3 origin, Quaternion rotation, in BlacksiteLandingAccess access, Vector3 exit, Vector3[] egress, bool corridorClear)
    {
        Origin = origin;
        Rotation = rotation;
        Access = access;
        Exit = exit;
        Egress = egress;
        CorridorClear = corridorClear;
    }

    /// <summary>
    /// The landing point in the pad's frame is turned by the pad rotation, then moved to the
    /// origin.
    /// </summary>
    internal Vector3 Foot => Origin + Rotation * Access.DropLandingLocal;

    internal bool Hover => Access.Hover;
}

/// <summary>How the drop is reached and left: a ladder, a rappel from a hover, or neither.</summary>
internal struct BlacksiteLandingAccess
{
    /// <summary>True when hovering or when <see cref="LadderIndex"/> names a real ladder.</summary>
    internal bool HasLadder => Hover || (LadderIndex >= 0 && LadderIndex < BlacksiteLandingGearPolicy.Ladders.Length);

    /// <summary>
    /// Checked in this order: a hover reports "rappel" before any ladder index is read.
    /// </summary>
    internal string LadderSide => Hover ? "rappel" : !HasLadder ? "none" : BlacksiteLandingGearPolicy.Ladders[LadderIndex].Item1;

    /// <summary>
    /// With a hover or no ladder the outward value is 1; only a real ladder reads its fourth entry.
    /// </summary>
    internal float LadderOutward => Hover || !HasLadder ? 1f : BlacksiteLandingGearPolicy.Ladders[LadderIndex].Item4;

    internal bool Hover;

    internal Vector3 DropLandingLocal;

    internal Vector3[] GroundRoute;

    internal Vector3 LadderMountLocal;

    internal Vector3 LadderTopLocal;

    /// <summary>Index into BlacksiteLandingGearPolicy.Ladders; out of range means no ladder.</summary>
    internal int LadderIndex;

    internal float DropHeight;

    internal float FootToDeck;

    internal float Altitude;
}
