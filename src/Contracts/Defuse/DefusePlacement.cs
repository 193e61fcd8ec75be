namespace TelviVia.Contracts.Defuse
{
    /// <summary>
    /// One probed grid cell of a raised surface: its cell, height above the tile floor, how level
    /// it is and the heights measured under its four corners.
    /// </summary>
    internal struct DefuseElevatedSurfaceSample
    {
        internal int CellI;
        internal int CellJ;
        internal float HeightAboveFloor;
        internal float NormalDotUp;
        internal float[] CornerHeights;
    }

    /// <summary>
    /// Spacing rule shared by the floor and elevated bomb placers.
    /// </summary>
    internal static class DefusePlacementPolicy
    {
        /// <summary>
        /// A bomb keeps 25 m between itself and the centre of every other reserved fixture.
        /// </summary>
        internal const float MinSeparationFromOtherFixturesMeters = 25f;

        /// <summary>
        /// A negative distance means no fixture is reserved yet, which counts as separated.
        /// </summary>
        internal static bool IsSeparated(float nearestFixtureDistance)
        {
            return nearestFixtureDistance < 0f || nearestFixtureDistance >= MinSeparationFromOtherFixturesMeters;
        }
    }
}
