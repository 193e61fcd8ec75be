using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using DunGen;
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement
{
    /// <summary>
    /// What one grid cell offers. CandidateClear and FullClearance are clear standing cells (the
    /// latter with open space above instead of a ceiling hit); PassableClutter has props in it but
    /// stays on the navmesh; the rest are the reasons a cell is not usable.
    /// </summary>
    internal enum TileClearanceCellState
    {
        OutsideTile,
        NullHollow,
        NoFloor,
        StepFloor,
        FloorPlane,
        Ceiling,
        Clutter,
        PassableClutter,
        NavMesh,
        FullClearance,
        CandidateClear
    }

    internal sealed class TileClearanceGridSettings
    {
        /// <summary>Clear height a cell needs above its floor.</summary>
        internal float MinCeilingMeters = 2.2f;
        /// <summary>How far up a ceiling is looked for.</summary>
        internal float CeilingProbeMeters = 9f;
        /// <summary>Top of the box in which props count as clutter.</summary>
        internal float ClutterProbeHeightMeters = 2f;
        /// <summary>How far a floor may sit from the dominant floor and still be on its plane.</summary>
        internal float FloorPlaneToleranceMeters = 0.25f;
        internal float NavSampleRadiusMeters = 0.5f;
        /// <summary>Slice length of a budgeted build before it yields.</summary>
        internal double FrameBudgetMilliseconds = 3d;
    }

    /// <summary>
    /// A 0.5 m grid laid over a tile in the tile's own orientation, each cell probed for floor,
    /// ceiling, clutter and navmesh. Cell (i, j) has index j * CellsX + i; i runs along Right and
    /// j along Forward from Pivot, the grid's corner.
    /// </summary>
    internal sealed class TileClearanceGrid
    {
        internal const float CellSizeMeters = 0.5f;
        private const float WalkableNormalY = 0.7f;
        private const float LowClutterMeters = 0.05f;

        private static readonly Collider[] OverlapBuffer = new Collider[16];

        internal Tile Tile;
        internal float Yaw;
        internal Quaternion TileRotation = Quaternion.identity;
        internal Vector3 Right = Vector3.right;
        internal Vector3 Forward = Vector3.forward;
        internal Vector3 Pivot;
        internal int CellsX;
        internal int CellsZ;
        internal TileClearanceCellState[] States;
        internal Vector3[] FloorPoints;
        internal float[] Ceilings;
        internal bool HasFloorPlane;
        internal float DominantFloorY;

        internal int CellCount => CellsX * CellsZ;

        /// <summary>
        /// Point on the dominant floor plane at fractional cell coordinates.
        /// </summary>
        internal Vector3 GridPoint(float i, float j)
        {
            Vector3 point = Pivot + Right * (i * CellSizeMeters) + Forward * (j * CellSizeMeters);
            point.y = DominantFloorY;
            return point;
        }

        internal Vector3 CellCenter(int i, int j) => GridPoint(i + 0.5f, j + 0.5f);

        internal bool IsClear(int i, int j)
        {
            if (States == null || i < 0 || j < 0 || i >= CellsX || j >= CellsZ)
            {
                return false;
            }

            TileClearanceCellState state = States[j * CellsX + i];
            return state == TileClearanceCellState.CandidateClear || state == TileClearanceCellState.FullClearance;
        }

        /// <summary>
        /// Probes every cell of the tile into grid. With strictCeilingContact a cell with no
        /// ceiling above it is rejected; without it such a cell counts as FullClearance. When
        /// frame is given the build yields each time a slice of FrameBudgetMilliseconds is spent.
        /// </summary>
        internal static IEnumerator Build(
            Tile tile,
            TileClearanceGridSettings settings,
            bool strictCeilingContact,
            Stopwatch frame,
            TileClearanceGrid grid)
        {
            settings ??= new TileClearanceGridSettings();
            grid.Tile = tile;
            grid.CellsX = 0;
            grid.CellsZ = 0;
            grid.HasFloorPlane = false;
            if (tile == null)
            {
                yield break;
            }

            grid.Yaw = Mathf.Round(tile.transform.eulerAngles.y / 90f) * 90f;
            grid.TileRotation = Quaternion.Euler(0f, grid.Yaw, 0f);
            grid.Right = grid.TileRotation * Vector3.right;
            grid.Forward = grid.TileRotation * Vector3.forward;

            // The tile bounds are measured along the grid axes to size the grid and find its corner.
            Bounds bounds = tile.Bounds;
            float minR = float.PositiveInfinity, maxR = float.NegativeInfinity;
            float minF = float.PositiveInfinity, maxF = float.NegativeInfinity;
            for (int c = 0; c < 4; c++)
            {
                Vector3 corner = new Vector3(
                    (c & 1) == 0 ? bounds.min.x : bounds.max.x,
                    0f,
                    (c & 2) == 0 ? bounds.min.z : bounds.max.z);
                float r = Vector3.Dot(corner, grid.Right);
                float f = Vector3.Dot(corner, grid.Forward);
                minR = Mathf.Min(minR, r);
                maxR = Mathf.Max(maxR, r);
                minF = Mathf.Min(minF, f);
                maxF = Mathf.Max(maxF, f);
            }

            grid.CellsX = Mathf.Max(0, Mathf.FloorToInt((maxR - minR) / CellSizeMeters));
            grid.CellsZ = Mathf.Max(0, Mathf.FloorToInt((maxF - minF) / CellSizeMeters));
            grid.Pivot = grid.Right * minR + grid.Forward * minF + Vector3.up * bounds.min.y;
            grid.DominantFloorY = bounds.min.y;
            int count = grid.CellCount;
            grid.States = new TileClearanceCellState[count];
            grid.FloorPoints = new Vector3[count];
            grid.Ceilings = new float[count];
            if (count == 0)
            {
                yield break;
            }

            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            var floorColliders = new Collider[count];
            var floorHeights = new List<float>(count);
            float castHeight = bounds.size.y + 1.5f;

            // First pass: the floor under every cell.
            for (int index = 0; index < count; index++)
            {
                Vector3 top = grid.Pivot + grid.Right * ((index % grid.CellsX + 0.5f) * CellSizeMeters)
                    + grid.Forward * ((index / grid.CellsX + 0.5f) * CellSizeMeters);
                top.y = bounds.max.y + 0.5f;
                InteriorAnchorService.RecordPhysicsQuery();
                if (!Physics.Raycast(top, Vector3.down, out RaycastHit hit, castHeight, mask, QueryTriggerInteraction.Ignore))
                {
                    grid.States[index] = TileClearanceCellState.NullHollow;
                    grid.FloorPoints[index] = new Vector3(top.x, bounds.min.y, top.z);
                }
                else
                {
                    grid.FloorPoints[index] = hit.point;
                    floorColliders[index] = hit.collider;
                    if (hit.collider == null || hit.collider.GetComponentInParent<Tile>() != tile)
                    {
                        grid.States[index] = TileClearanceCellState.OutsideTile;
                    }
                    else if (hit.normal.y < WalkableNormalY)
                    {
                        grid.States[index] = TileClearanceCellState.NoFloor;
                    }
                    else
                    {
                        grid.States[index] = TileClearanceCellState.CandidateClear;
                        floorHeights.Add(hit.point.y);
                    }
                }

                if (ShouldYield(frame, settings))
                {
                    yield return null;
                    frame.Restart();
                }
            }

            if (floorHeights.Count == 0)
            {
                yield break;
            }

            // The dominant floor is the upper-median floor height, so one step or seam cannot
            // move it the way a mean would.
            floorHeights.Sort();
            grid.DominantFloorY = floorHeights[floorHeights.Count / 2];
            grid.HasFloorPlane = true;

            // Second pass: plane, ceiling, clutter and navmesh for every floor cell.
            for (int index = 0; index < count; index++)
            {
                if (grid.States[index] == TileClearanceCellState.CandidateClear)
                {
                    grid.States[index] = ClassifyFloorCell(grid, settings, strictCeilingContact, index, floorColliders[index], mask);
                }

                if (ShouldYield(frame, settings))
                {
                    yield return null;
                    frame.Restart();
                }
            }
        }

        private static TileClearanceCellState ClassifyFloorCell(
            TileClearanceGrid grid,
            TileClearanceGridSettings settings,
            bool strictCeilingContact,
            int index,
            Collider floorCollider,
            int mask)
        {
            Vector3 floor = grid.FloorPoints[index];
            float offset = floor.y - grid.DominantFloorY;
            if (offset < -settings.FloorPlaneToleranceMeters)
            {
                return TileClearanceCellState.StepFloor;
            }

            if (offset > settings.FloorPlaneToleranceMeters)
            {
                return TileClearanceCellState.FloorPlane;
            }

            // The 0.1 m lift is added back so the clearance is measured from the floor.
            InteriorAnchorService.RecordPhysicsQuery();
            bool ceilingHit = Physics.Raycast(floor + Vector3.up * 0.1f, Vector3.up, out RaycastHit ceiling, settings.CeilingProbeMeters, mask, QueryTriggerInteraction.Ignore);
            grid.Ceilings[index] = ceilingHit ? ceiling.distance + 0.1f : settings.CeilingProbeMeters;
            if (grid.Ceilings[index] < settings.MinCeilingMeters || (!ceilingHit && strictCeilingContact))
            {
                return TileClearanceCellState.Ceiling;
            }

            bool onNavMesh = UnityEngine.AI.NavMesh.SamplePosition(floor, out _, settings.NavSampleRadiusMeters, UnityEngine.AI.NavMesh.AllAreas);
            if (HasClutter(grid, settings, floor, floorCollider, mask))
            {
                return onNavMesh ? TileClearanceCellState.PassableClutter : TileClearanceCellState.Clutter;
            }

            if (!onNavMesh)
            {
                return TileClearanceCellState.NavMesh;
            }

            return ceilingHit ? TileClearanceCellState.CandidateClear : TileClearanceCellState.FullClearance;
        }

        private static bool HasClutter(TileClearanceGrid grid, TileClearanceGridSettings settings, Vector3 floor, Collider floorCollider, int mask)
        {
            float height = Mathf.Max(0.1f, settings.ClutterProbeHeightMeters - LowClutterMeters);
            Vector3 center = floor + Vector3.up * (LowClutterMeters + height * 0.5f);
            Vector3 halfExtents = new Vector3(CellSizeMeters * 0.45f, height * 0.5f, CellSizeMeters * 0.45f);
            InteriorAnchorService.RecordPhysicsQuery();
            int hits = Physics.OverlapBoxNonAlloc(center, halfExtents, OverlapBuffer, grid.TileRotation, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                // The floor collider under the cell is not clutter.
                if (OverlapBuffer[i] != null && !ReferenceEquals(OverlapBuffer[i], floorCollider))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool ShouldYield(Stopwatch frame, TileClearanceGridSettings settings)
        {
            return frame != null && frame.Elapsed.TotalMilliseconds >= settings.FrameBudgetMilliseconds;
        }
    }
}
