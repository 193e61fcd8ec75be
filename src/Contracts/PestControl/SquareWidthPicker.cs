/*
 * Types for choosing a pest-control site. A source interface counts authored sites, ranks others
 * through a coroutine, and loads either kind by index. It then runs separate checks for volume,
 * lever, accessories and reservation, each returning a failure message. The file also holds
 * per-cell sample data with a rejection reason, and the stage names used when a rejected site is
 * reported.
 */
using System.Collections;
using LethalLib.Modules;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.Contracts.PestControl
{
    internal interface IPestControlSiteSource<TSite>
        where TSite : class
    {
        int AuthoredCount { get; }

        IEnumerator ScanRanked();

        int RankedCount { get; }

        bool TryLoad(bool authored, int index, out TSite site, out string failure);

        bool CheckVolume(TSite site, out string failure);

        bool CheckLever(TSite site, out string failure);

        bool FinalizeAccessories(TSite site, out string failure);

        bool Reserve(TSite site, out string failure);

        void Rejected(
            TSite site,
            bool authored,
            int index,
            int count,
            PestControlSiteStage stage,
            string failure);
    }

    internal enum PestControlCellRejection
    {
        Clear,
        OutsideTile,
        NoFloor,
        FloorPlane,
        Ceiling,
        Clutter,
        NavMesh,
        Reserved
    }

    /// <summary>
    /// A default sample has Rejection set to Clear, the first enum value, and InChosenSquare false.
    /// </summary>
    internal struct PestControlCellSample
    {
        internal Vector3 Center;
        internal PestControlCellRejection Rejection;
        internal bool InChosenSquare;
        internal float CeilingHeight;
    }

    internal enum PestControlSiteStage
    {
        Pose,
        Volume,
        Lever,
        Accessories,
        Reservation
    }
}
