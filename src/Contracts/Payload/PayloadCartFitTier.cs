/*
 * Small immutable value types used in placing the cart. These are doorway cell coordinates that
 * generic placement code can create through the interface, a fit tier with non-negative cell
 * counts, and a rank key bundling the criteria used to compare candidate tiles.
 */
using System;
using System.Collections.Concurrent;
using BepInEx.Bootstrap;
using Unity.Netcode;
using UnityEngine;
using TelviVia.Facility.Interior;
using TelviVia.Facility.Interior.Placement;

namespace TelviVia.Contracts.Payload
{
    internal readonly struct PayloadCartDoorwayCell : IPlacementDoorwayCell<PayloadCartDoorwayCell>
    {
        internal readonly float I;

        internal readonly float J;

        internal PayloadCartDoorwayCell(float i, float j)
        {
            I = i;
            J = j;
        }

        /// <summary>
        /// Explicit interface members expose the same coordinates to generic placement code.
        /// </summary>
        float IPlacementDoorwayCell<PayloadCartDoorwayCell>.I => I;

        float IPlacementDoorwayCell<PayloadCartDoorwayCell>.J => J;

        /// <summary>
        /// Lets generic code build a new cell of this concrete type from raw coordinates.
        /// </summary>
        PayloadCartDoorwayCell IPlacementDoorwayCell<PayloadCartDoorwayCell>.At(float i, float j)
        {
            return new PayloadCartDoorwayCell(i, j);
        }
    }

    internal readonly struct PayloadCartFitTier
    {
        internal readonly string Name;

        internal readonly int PusherCells;

        internal readonly int LaneCells;

        /// <summary>
        /// Negative counts are clamped, so a tier built with pusherCells -2 stores 0. A null name
        /// becomes an empty string.
        /// </summary>
        internal PayloadCartFitTier(string name, int pusherCells, int laneCells)
        {
            Name = name ?? string.Empty;
            PusherCells = Math.Max(0, pusherCells);
            LaneCells = Math.Max(0, laneCells);
        }
    }

    internal readonly struct PayloadCartRankKey
    {
        internal readonly bool Walkable;

        internal readonly float EntranceDistance;

        internal readonly bool IsRoom;

        internal readonly float FitScore;

        internal readonly string TileName;

        /// <summary>
        /// A null tile name is stored as an empty string, so comparisons on TileName never see
        /// null.
        /// </summary>
        internal PayloadCartRankKey(bool walkable, float entranceDistance, bool isRoom, float fitScore, string tileName)
        {
            Walkable = walkable;
            EntranceDistance = entranceDistance;
            IsRoom = isRoom;
            FitScore = fitScore;
            TileName = tileName ?? string.Empty;
        }
    }
}
