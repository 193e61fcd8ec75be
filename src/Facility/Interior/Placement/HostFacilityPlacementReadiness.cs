namespace TelviVia.Facility.Interior.Placement
{
    /// <summary>
    /// Whether the host's facility is far enough along for placement: the dungeon generated,
    /// every player finished generating it, and the interior entrances found on the navmesh.
    /// </summary>
    internal readonly struct HostFacilityPlacementReadiness
    {
        internal readonly bool DungeonGenerated;
        internal readonly bool AllPlayersGenerated;
        internal readonly bool EntrancesValidated;

        internal HostFacilityPlacementReadiness(bool dungeonGenerated, bool allPlayersGenerated, bool entrancesValidated)
        {
            DungeonGenerated = dungeonGenerated;
            AllPlayersGenerated = allPlayersGenerated;
            EntrancesValidated = entrancesValidated;
        }

        internal bool IsReady => DungeonGenerated && AllPlayersGenerated && EntrancesValidated;

        internal string ToDiagnosticString()
        {
            return $"dungeon={(DungeonGenerated ? "generated" : "pending")} players={(AllPlayersGenerated ? "all" : "pending")} entrances={(EntrancesValidated ? "validated" : "pending")}";
        }
    }
}
