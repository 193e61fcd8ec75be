/*
 * Records and reports the result of a search for a pest control trap site. A rejection-counter
 * struct tallies why sampled cells were discarded, and tallies from several tiles can be merged. A
 * tile-score struct formats its score parts into one log line. The placement class holds the
 * chosen site, its ceiling, lever, lamp and reservation data, derives production validity and
 * spawn readiness from fixed thresholds, and builds a multi-line diagnostic summary with a
 * numbered list of candidate score lines.
 */
namespace TelviVia.Contracts.PestControl
{
    using System.Collections.Generic;
    using System.Text;
    using DunGen;
    using TelviVia.Facility.Interior.Placement;
    using TelviVia.Facility.Interior.Placement.Authored;
    using UnityEngine;

    /// <summary>
    /// One counter per cell-rejection kind. As a struct it is copied on assignment, so Add or
    /// Accumulate called on a copy, such as a local taken from a field, leaves the original
    /// unchanged.
    /// </summary>
    internal struct PestControlRejectionTally
    {
        internal int OutsideTile;
        internal int NoFloor;
        internal int FloorPlane;
        internal int Ceiling;
        internal int Clutter;
        internal int NavMesh;
        internal int Reserved;

        /// <summary>
        /// Increments only the counter for the matching kind. A value outside these seven cases
        /// falls through the switch and is not counted; a new kind also needs a field, a case here,
        /// and entries in Accumulate and ToString.
        /// </summary>
        internal void Add(PestControlCellRejection rejection)
        {
            switch (rejection)
            {
                case PestControlCellRejection.OutsideTile:
                    OutsideTile++;
                    break;
                case PestControlCellRejection.NoFloor:
                    NoFloor++;
                    break;
                case PestControlCellRejection.FloorPlane:
                    FloorPlane++;
                    break;
                case PestControlCellRejection.Ceiling:
                    Ceiling++;
                    break;
                case PestControlCellRejection.Clutter:
                    Clutter++;
                    break;
                case PestControlCellRejection.NavMesh:
                    NavMesh++;
                    break;
                case PestControlCellRejection.Reserved:
                    Reserved++;
                    break;
            }
        }

        /// <summary>
        /// Adds each counter of the other tally field by field, leaving the other tally unchanged,
        /// so per-tile tallies can be summed into one total.
        /// </summary>
        internal void Accumulate(PestControlRejectionTally other)
        {
            OutsideTile += other.OutsideTile;
            NoFloor += other.NoFloor;
            FloorPlane += other.FloorPlane;
            Ceiling += other.Ceiling;
            Clutter += other.Clutter;
            NavMesh += other.NavMesh;
            Reserved += other.Reserved;
        }

        public override string ToString()
        {
            // Used by the summary's rejects line, for example "outside=3 no-floor=0 ...
            // reserved=1".
            return $"outside={OutsideTile} no-floor={NoFloor} floor-plane={FloorPlane} " +
                   $"ceiling={Ceiling} clutter={Clutter} navmesh={NavMesh} reserved={Reserved}";
        }
    }

    internal struct PestControlTileScore
    {
        internal float SquareSideMeters;
        internal float BorderClearFraction;
        internal bool PlugsOppositeWalls;
        internal float MedianCeilingMeters;
        internal float ClearFraction;
        internal float AspectRatio;
        internal float EntranceDistance;
        internal float Total;

        /// <summary>
        /// Prints the total with one decimal, metre values with one decimal and the fractions with
        /// two; the plug flag shows as Y or n.
        /// </summary>
        internal string Describe(string tileName)
        {
            return $"{tileName} score={Total:0.0} " +
                   $"[side={SquareSideMeters:0.0}m border={BorderClearFraction:0.00} " +
                   $"plug={(PlugsOppositeWalls ? "Y" : "n")} ceil={MedianCeilingMeters:0.0}m " +
                   $"open={ClearFraction:0.00} aspect={AspectRatio:0.00} " +
                   $"entrance={EntranceDistance:0.0}m]";
        }
    }

    internal sealed class PestControlTrapPlacement
    {
        internal AuthoredInteriorPlacementRecord AuthoredRecord;
        internal string PlacementSource = "procedural-open-area";
        internal Vector3 Center;
        internal float Yaw;
        internal float FootprintMeters;
        internal Tile Tile;
        internal string TileName = "<none>";
        internal float EntrancePathDistance;
        internal int EntranceCount;
        internal float CeilingClearanceMeters;
        internal float MedianCeilingMeters;
        internal float Score;
        internal bool HasResult;
        internal bool MeetsMinimumFootprint;
        internal bool IsBestEffort;
        internal int TilesConsidered;
        internal int TilesScanned;
        internal int CellsSampled;
        internal int CellsClear;
        internal PestControlRejectionTally Rejections;
        internal float NearestClaimMeters = float.PositiveInfinity;
        internal List<string> ScoreBoard = new List<string>();
        internal List<PestControlCellSample> Cells = new List<PestControlCellSample>();
        internal Vector3 LeverPosition;
        internal Quaternion LeverRotation = Quaternion.identity;
        internal bool LeverValidated;
        /// <summary>
        /// Capacity 4 matches the lamp count of 4 printed in the summary.
        /// </summary>
        internal List<Vector3> CeilingLampPositions = new List<Vector3>(4);
        internal FixtureReservationGroup ReservationGroup;
        internal bool IsReserved;
        internal string ReservationStatus = "not-reserved";
        internal string AccessoryValidationFailure = string.Empty;
        internal string ReadinessStatus = "not-evaluated";
        internal bool UsedDegradedReadiness;

        /// <summary>
        /// Every condition must hold. A 2.9 m footprint fails even when MeetsMinimumFootprint is
        /// true. A clearance of exactly 4.33 m passes. For lamps, only a non-null list is required;
        /// the number of positions is not checked.
        /// </summary>
        internal bool IsProductionValid =>
            HasResult &&
            MeetsMinimumFootprint &&
            FootprintMeters >= 3f &&
            CeilingClearanceMeters >= 4.33f &&
            LeverValidated &&
            CeilingLampPositions != null;

        /// <summary>
        /// Adds two reservation conditions to production validity: IsReserved must be set, and the
        /// reservation group must report itself valid.
        /// </summary>
        internal bool IsSpawnReady => IsProductionValid && IsReserved && ReservationGroup.IsValid;

        /// <summary>
        /// Lists readable reasons that mirror the production thresholds. Without a result, only
        /// "no-placement-result" is reported in place of the footprint, ceiling and lever checks.
        /// The accessory failure text is added whether or not a result exists, unless it is blank
        /// or already listed.
        /// </summary>
        internal List<string> GetProductionRejectionReasons(bool requireReservation = false)
        {
            List<string> reasons = new List<string>();
            if (!HasResult)
            {
                reasons.Add("no-placement-result");
            }
            else
            {
                // Both footprint failures, the flag and a side under 3 m, produce the same single
                // reason.
                if (!MeetsMinimumFootprint || FootprintMeters < 3f)
                {
                    reasons.Add($"footprint-below-{3f:0.00}m");
                }
                if (CeilingClearanceMeters < 4.33f)
                {
                    reasons.Add($"ceiling-below-{4.33f:0.00}m");
                }
                if (!LeverValidated)
                {
                    reasons.Add("lever-floor-unavailable");
                }
            }
            if (!string.IsNullOrWhiteSpace(AccessoryValidationFailure) &&
                !reasons.Contains(AccessoryValidationFailure))
            {
                reasons.Add(AccessoryValidationFailure);
            }
            // The reservation check runs only when asked for, and it appends the current status
            // text so the cause shows in the log.
            if (requireReservation && (!IsReserved || !ReservationGroup.IsValid))
            {
                reasons.Add("compound-reservation-not-held " + ReservationStatus);
            }
            return reasons;
        }

        /// <summary>
        /// Returns "VALID" for an empty reason list, otherwise the reasons joined as "REJECTED [a;
        /// b]". Without an argument, reservation is not part of the verdict.
        /// </summary>
        internal string BuildProductionValiditySummary(bool requireReservation = false)
        {
            List<string> reasons = GetProductionRejectionReasons(requireReservation);
            return reasons.Count == 0
                ? "VALID"
                : "REJECTED [" + string.Join("; ", reasons) + "]";
        }

        /// <summary>
        /// Without a result, returns a short three-line report of the search counts and rejections.
        /// Otherwise it returns one line per property, followed by the candidate score lines.
        /// </summary>
        internal string BuildSummary()
        {
            if (!HasResult)
            {
                return $"Pest Control probe: NO RESULT " +
                       $"(tiles considered={TilesConsidered}, scanned={TilesScanned}, cells={CellsSampled}) " +
                       $"rejects: {Rejections}\n" +
                       $"  production = {BuildProductionValiditySummary()}";
            }
            // The headline depends only on the footprint flag, not on full production validity.
            string headline = MeetsMinimumFootprint
                ? "meets-minimum"
                : "BEST-EFFORT (below minimum footprint)";
            // Derives the cage height, hang height and post size from the minimum ceiling
            // clearance. These values are only printed here.
            PestControlTrapAssembler.DeriveCageMetrics(
                CeilingClearanceMeters,
                out float height,
                out float center,
                out float post);
            StringBuilder builder = new StringBuilder();
            builder.Append("Pest Control probe: ").Append(headline).Append('\n')
                .Append("  production = " + BuildProductionValiditySummary() + "\n")
                .Append($"  readiness  = {ReadinessStatus} degraded={UsedDegradedReadiness}\n")
                .Append("  source    = " + PlacementSource + "\n")
                .Append($"  tile      = {TileName} (entrance path {EntrancePathDistance:0.0}m, score {Score:0.0})\n")
                .Append($"  center    = ({Center.x:0.00}, {Center.y:0.00}, {Center.z:0.00})\n")
                .Append($"  footprint = {FootprintMeters:0.00}m square, yaw {Yaw:0.0}deg\n")
                .Append($"  ceiling   = min {CeilingClearanceMeters:0.00}m, median {MedianCeilingMeters:0.00}m\n")
                .Append($"  cage      = {height:0.00}m tall, hangs at {center:0.00}m, posts {post:0.00}m\n")
                .Append($"  tiles     = considered {TilesConsidered}, scanned {TilesScanned}\n")
                .Append($"  cells     = sampled {CellsSampled}, clear {CellsClear}\n")
                .Append($"  rejects   = {Rejections}\n")
                .Append("  lever     = " + (LeverValidated ? LeverPosition.ToString("F2") : "INVALID") + "\n")
                .Append($"  lamps     = {CeilingLampPositions?.Count ?? 0}/{4}\n")
                .Append("  reserved  = " + ReservationStatus);
            // Candidates are numbered from 1 in list order, for example "cand 1 = ...".
            if (ScoreBoard != null)
            {
                for (int i = 0; i < ScoreBoard.Count; i++)
                {
                    builder.Append('\n').Append("  cand ").Append(i + 1).Append("   = ").Append(ScoreBoard[i]);
                }
            }
            return builder.ToString();
        }
    }
}
