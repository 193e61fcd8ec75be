using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement
{
    /// <summary>
    /// The kind of fixture being placed; it sets the room size the planner asks for.
    /// </summary>
    internal enum InteriorPlacementRole
    {
        OperationalInteractable,
        LargeBackWall,
        FloorStack,
        DefuseContainer,
        ShadowRaidContainer
    }

    /// <summary>
    /// What the interior planner is asked to find. Every rule is off unless set, except fixture
    /// separation, which applies whenever a separation distance is given.
    /// </summary>
    internal sealed class InteriorPlacementRequest
    {
        internal InteriorPlacementRole Role;
        internal FixtureFootprint Footprint;
        internal HashSet<Tile> ExcludedTiles;
        internal float MinEntranceDistance;
        internal float MinSeparationFromOtherFixturesMeters;
        internal bool RequireFixtureSeparation = true;
        internal bool AllowEntranceRoom;
        internal bool RequireWallContact;
        internal bool RequireFloorContact;
        internal bool PreferImportantRoom;
        internal bool RequireImportantRoomWhenReviewed;
        internal bool DisallowHallway;
        internal bool RequireBodyClearance;
        internal bool RequireReachableInteractionPoint;
        /// <summary>
        /// Judge tiles only by whether an entrance reaches them, not by their path distance.
        /// </summary>
        internal bool EntranceReachabilityOnly;
        /// <summary>
        /// Rotates the order of equally good candidates, so repeated requests spread out.
        /// </summary>
        internal int VariantIndex;
        internal string DebugLabel = string.Empty;
    }

    /// <summary>
    /// A planned spot: the floor pose of the fixture's pivot, the wall it backs onto (zero when
    /// free-standing) and the floor point a player uses it from.
    /// </summary>
    internal sealed class PlacementPose
    {
        internal Tile Tile;
        internal Vector3 Position;
        internal Quaternion Rotation = Quaternion.identity;
        internal Vector3 Forward = Vector3.forward;
        internal Vector3 WallNormal;
        internal Vector3 InteractionPoint;
        internal string Source = string.Empty;

        internal string TileName => Tile != null ? Tile.name : "<null>";
    }

    internal sealed class InteriorPlacementPlan
    {
        internal PlacementPose Pose;
        /// <summary>
        /// Which pass of the planner found the pose: "strict" or "relaxed".
        /// </summary>
        internal string FallbackTier = string.Empty;
    }
}
