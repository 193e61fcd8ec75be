using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement
{
    /// <summary>
    /// A doorway projected into grid cell coordinates. At builds a cell of the implementing type,
    /// so the shared projection can produce each placer's own cell type.
    /// </summary>
    internal interface IPlacementDoorwayCell<T> where T : struct, IPlacementDoorwayCell<T>
    {
        float I { get; }
        float J { get; }
        T At(float i, float j);
    }

    /// <summary>
    /// Pure grid arithmetic shared by the placers. Masks are row-major (index j * cellsX + i);
    /// clear sums are a prefix-sum table one larger per axis, so any rectangle's clear count is a
    /// constant-time lookup.
    /// </summary>
    internal static class PlacementGridMath
    {
        internal static void FillClearSums(bool[] clear, int cellsX, int cellsZ, int[] sums)
        {
            int stride = cellsX + 1;
            for (int i = 0; i <= cellsX; i++)
            {
                sums[i] = 0;
            }

            for (int j = 0; j < cellsZ; j++)
            {
                int row = 0;
                sums[(j + 1) * stride] = 0;
                for (int i = 0; i < cellsX; i++)
                {
                    row += clear[j * cellsX + i] ? 1 : 0;
                    sums[(j + 1) * stride + i + 1] = sums[j * stride + i + 1] + row;
                }
            }
        }

        /// <summary>
        /// Clear cells in the rectangle starting at (i0, j0), w cells along i and h along j.
        /// </summary>
        internal static int CountClear(int[] sums, int cellsX, int i0, int j0, int w, int h)
        {
            int stride = cellsX + 1;
            int i1 = i0 + w;
            int j1 = j0 + h;
            return sums[j1 * stride + i1] - sums[j0 * stride + i1] - sums[j1 * stride + i0] + sums[j0 * stride + i0];
        }

        /// <summary>
        /// Quadrants 0 and 2 lay the long side along i, 1 and 3 along j. False when the rectangle
        /// does not fit in the grid.
        /// </summary>
        internal static bool TryQuadrantRect(int quadrant, int widthCells, int lengthCells, int cellsX, int cellsZ, out int rectW, out int rectH)
        {
            bool longAlongI = quadrant == 0 || quadrant == 2;
            rectW = longAlongI ? lengthCells : widthCells;
            rectH = longAlongI ? widthCells : lengthCells;
            return rectW > 0 && rectH > 0 && rectW <= cellsX && rectH <= cellsZ;
        }

        /// <summary>
        /// Fraction of the in-grid cells in the ring just around the rectangle that are clear; 0
        /// when the rectangle fills the grid.
        /// </summary>
        internal static float MeasureBorderClearFraction(bool[] clear, int cellsX, int cellsZ, int i0, int j0, int rectW, int rectH)
        {
            int total = 0;
            int open = 0;
            for (int j = j0 - 1; j <= j0 + rectH; j++)
            {
                for (int i = i0 - 1; i <= i0 + rectW; i++)
                {
                    bool inside = i >= i0 && i < i0 + rectW && j >= j0 && j < j0 + rectH;
                    if (inside || i < 0 || j < 0 || i >= cellsX || j >= cellsZ)
                    {
                        continue;
                    }

                    total++;
                    if (clear[j * cellsX + i])
                    {
                        open++;
                    }
                }
            }

            return total > 0 ? (float)open / total : 0f;
        }

        /// <summary>
        /// A penalty growing with the distance, in metres, between a centre and the tile centre.
        /// </summary>
        internal static float CenteringScore(float weightPerMeter, float centerI, float centerJ, float tileCenterI, float tileCenterJ, float cellSizeMeters)
        {
            float di = (centerI - tileCenterI) * cellSizeMeters;
            float dj = (centerJ - tileCenterJ) * cellSizeMeters;
            return -weightPerMeter * Mathf.Sqrt(di * di + dj * dj);
        }

        /// <summary>
        /// How squarely the direction (dirI, dirJ) points from the centre at the best-aligned
        /// doorway: the largest cosine over the doorways, 0 when there are none.
        /// </summary>
        internal static float BestDoorwayFacing<T>(IReadOnlyList<T> doorways, float centerI, float centerJ, float dirI, float dirJ)
            where T : struct, IPlacementDoorwayCell<T>
        {
            if (doorways == null || doorways.Count == 0)
            {
                return 0f;
            }

            float dirLength = Mathf.Sqrt(dirI * dirI + dirJ * dirJ);
            if (dirLength < 1e-5f)
            {
                return 0f;
            }

            float best = 0f;
            bool found = false;
            for (int k = 0; k < doorways.Count; k++)
            {
                float toI = doorways[k].I - centerI;
                float toJ = doorways[k].J - centerJ;
                float toLength = Mathf.Sqrt(toI * toI + toJ * toJ);
                if (toLength < 1e-5f)
                {
                    continue;
                }

                float facing = (toI * dirI + toJ * dirJ) / (toLength * dirLength);
                best = found ? Mathf.Max(best, facing) : facing;
                found = true;
            }

            return best;
        }

        /// <summary>
        /// Marks the rectangle as no longer clear.
        /// </summary>
        internal static void BurnRect(bool[] clear, int cellsX, int i0, int j0, int w, int h)
        {
            for (int j = j0; j < j0 + h; j++)
            {
                for (int i = i0; i < i0 + w; i++)
                {
                    int index = j * cellsX + i;
                    if (i >= 0 && i < cellsX && index >= 0 && index < clear.Length)
                    {
                        clear[index] = false;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Turns a built TileClearanceGrid into the inputs of the placers' fit searches.
    /// </summary>
    internal static class PlacementGridScan
    {
        /// <summary>
        /// Clear mask of the grid's cells; false when the grid has no floor plane or no cells.
        /// </summary>
        internal static bool TryBuildClearMask(TileClearanceGrid grid, out bool[] clear)
        {
            clear = null;
            if (grid == null || grid.CellCount <= 0 || !grid.HasFloorPlane || grid.States == null)
            {
                return false;
            }

            clear = new bool[grid.CellCount];
            for (int index = 0; index < clear.Length; index++)
            {
                clear[index] = grid.IsClear(index % grid.CellsX, index / grid.CellsX);
            }

            return true;
        }

        /// <summary>
        /// The tile's used doorways in grid cell coordinates, clamped onto the grid's edge.
        /// </summary>
        internal static List<T> ProjectDoorways<T>(Tile tile, TileClearanceGrid grid)
            where T : struct, IPlacementDoorwayCell<T>
        {
            var cells = new List<T>();
            if (tile == null || tile.UsedDoorways == null || grid == null || grid.CellCount <= 0)
            {
                return cells;
            }

            for (int k = 0; k < tile.UsedDoorways.Count; k++)
            {
                Doorway doorway = tile.UsedDoorways[k];
                if (doorway == null)
                {
                    continue;
                }

                Vector3 local = doorway.transform.position - grid.Pivot;
                float i = Mathf.Clamp(Vector3.Dot(local, grid.Right) / TileClearanceGrid.CellSizeMeters, 0f, grid.CellsX);
                float j = Mathf.Clamp(Vector3.Dot(local, grid.Forward) / TileClearanceGrid.CellSizeMeters, 0f, grid.CellsZ);
                cells.Add(default(T).At(i, j));
            }

            return cells;
        }
    }
}
