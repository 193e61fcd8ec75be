using DunGen;
using TelviVia.Facility.Interior.Placement;
using UnityEngine;

namespace TelviVia.Contracts.Payload
{
    /// <summary>
    /// Where the cart spawns and how that spot was found: the tile and pose, the fit tier and
    /// score, the fixture claim holding the spot, and the counts the spawn log reports (route
    /// proofs, tiles and entrances considered, and the refusals by reason).
    /// </summary>
    internal sealed class PayloadCartPlacement
    {
        internal Tile Tile;
        internal string TileName;
        internal string Source;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal string TierName;
        internal float Score;
        internal float EntrancePathDistance;
        internal int RunwayCells;
        internal FixtureReservationGroup ReservationGroup;
        internal bool IsReserved;
        /// <summary>Distance to the nearest other claim, measured before this one; negative with none.</summary>
        internal float NearestClaimMeters;
        internal bool RouteProved;
        internal string RouteRefusal;
        internal int RouteProofs;
        internal string Mode;
        internal int EntrancesConsidered;
        internal int TilesConsidered;
        internal int TilesScanned;
        internal int RefusedPusher;
        internal int RefusedRoute;
        internal int RefusedClaim;
        internal int RefusedChassis;
    }
}
