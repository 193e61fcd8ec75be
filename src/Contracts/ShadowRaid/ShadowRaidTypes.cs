/*
 * Object kinds for a shadow raid, and one scored placement candidate for a breach container in
 * grid cell units. The candidate holds face and body centres, a forward direction as an I/J pair,
 * the overall, body and strip rectangles, route clearance, and the total score with its parts.
 */
using UnityEngine;
using UnityEngine.AI;

namespace TelviVia.Contracts.ShadowRaid
{
    internal enum ShadowRaidObjectKind { Container, Crate, Drive, Drill, HoardingBug }

    internal struct BreachContainerFitCandidate
    {
        /// <summary>
        /// A default candidate has HasFit false and every number zero.
        /// </summary>
        internal bool HasFit;
        internal int SizeIndex;
        internal int Quadrant;
        internal float FaceCenterI;
        internal float FaceCenterJ;
        internal float BodyCenterI;
        internal float BodyCenterJ;
        internal float ForwardI;
        internal float ForwardJ;
        internal int RectOriginI;
        internal int RectOriginJ;
        internal int RectWidth;
        internal int RectHeight;
        internal int BodyOriginI;
        internal int BodyOriginJ;
        internal int BodyWidthCells;
        internal int BodyHeightCells;
        internal int StripOriginI;
        internal int StripOriginJ;
        internal int StripWidthCells;
        internal int StripHeightCells;
        internal int RouteClearanceCells;
        internal float Score;
        internal float CenteringScore;
        internal float DoorwayScore;
        internal float BorderScore;
        internal float SizeBonus;
    }
}
