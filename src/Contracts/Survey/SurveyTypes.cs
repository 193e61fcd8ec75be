/*
 * Survey enums for what to guide toward and for the delivery step, including dropship failure
 * cases, plus a target record holding a label, position, radius, floor height and whether it is
 * placed.
 */
using GameNetcodeStuff;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Contracts.Survey
{
    internal enum SurveyGuide { None, Entrance, Site }

    internal enum SurveyDeliveryStep
    {
        Wait,
        Ride,
        RequestDropship,
        NoDropship,
        DropshipLeftWithoutBeacons,
        DropshipOpenedWithoutBeacons,
        VehicleHoldsDropship
    }

    internal struct SurveyTarget
    {
        internal string Label;
        internal Vector3 Position;
        internal float Radius;
        internal float FloorY;
        internal bool Placed;
    }
}
