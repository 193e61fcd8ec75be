/*
 * Payload cart placement data: the kind of thing blocking the cart, and one scored fit candidate
 * in grid cells. The candidate holds tier, quadrant, body and handle centres, the chosen
 * rectangle, runway length, and the total score with its parts. A default candidate has HasFit
 * false and every number zero.
 */
namespace TelviVia.Contracts.Payload
{
    internal enum PayloadCartBlockerKind : byte
    {
        None,
        Physical,
        Door,
        WrongLeg
    }

    internal struct PayloadCartFitCandidate
    {
        internal bool HasFit;
        internal int TierIndex;
        internal int Quadrant;
        internal float BodyCenterI;
        internal float BodyCenterJ;
        internal float HandleI;
        internal float HandleJ;
        internal int RectOriginI;
        internal int RectOriginJ;
        internal int RectWidth;
        internal int RectHeight;
        internal int RunwayCells;
        internal float Score;
        internal float CenteringScore;
        internal float DoorwayScore;
        internal float BorderScore;
        internal float RunwayScore;
        internal float TierBonus;
    }
}
