using UnityEngine;
using DunGen;
using TelviVia.Facility.Interior.Placement;

namespace TelviVia.Contracts.ShadowRaid
{
    /// <summary>
    /// Result of a container placement within one tile. TileName and SizeName start with fallback
    /// values.
    /// </summary>
    internal sealed class BreachContainerPlacement
    {
        internal DunGen.Tile Tile;
        internal string TileName = "<none>";
        internal Vector3 Position;
        internal Quaternion Rotation = Quaternion.identity;
        internal float Score;
        internal float EntrancePathDistance;
        /// <summary>
        /// Route clearance expressed in meters.
        /// </summary>
        internal float RouteClearanceMeters;
        internal string SizeName = "medium";
        internal Facility.Interior.Placement.FixtureReservationGroup ReservationGroup;
        internal bool IsReserved;
    }
}
