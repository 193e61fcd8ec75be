using System.Collections.Generic;
using System.Text;
using TelviVia.Bootstrap;

namespace TelviVia.Facility.Interior.Placement.Authored
{
    /// <summary>
    /// What became of the authored placements in one round: spawned, resolved but not used, or
    /// rejected by validation. The host writes one summary per round once its facility is ready.
    /// </summary>
    internal static class AuthoredPlacementRoundReport
    {
        private static readonly List<string> Spawned = new List<string>();
        private static readonly List<string> Unused = new List<string>();
        private static readonly List<string> Failed = new List<string>();
        private static bool _flushed;

        internal static HostFacilityPlacementReadiness HostFacilityPlacementState
        {
            get
            {
                RoundManager round = RoundManager.Instance;
                bool generated = round != null && round.dungeonCompletedGenerating;
                return new HostFacilityPlacementReadiness(
                    generated,
                    round != null && round.dungeonFinishedGeneratingForAllPlayers,
                    // The entrance anchors are looked up (and checked on the navmesh) once the floor
                    // exists; no placer asks for them before it waits on this.
                    generated && TelviVia.Facility.Interior.InteriorAnchorService.GetInteriorEntrancePositions().Count > 0
                        && TelviVia.Facility.Interior.InteriorAnchorService.AreEntranceAnchorsValidated);
            }
        }

        internal static void ResetRound()
        {
            Spawned.Clear();
            Unused.Clear();
            Failed.Clear();
            _flushed = false;
        }

        internal static void RecordSpawned(AuthoredInteriorPlacementRecord record)
        {
            Spawned.Add(Describe(record));
        }

        internal static void RecordResolvedButUnused(AuthoredInteriorPlacementRecord record, string reason)
        {
            Unused.Add(Describe(record) + " (" + reason + ")");
        }

        internal static void RecordValidationFailed(AuthoredInteriorPlacementRecord record, IEnumerable<string> reasons)
        {
            Failed.Add(Describe(record) + " (" + string.Join("; ", reasons ?? new string[0]) + ")");
        }

        /// <summary>
        /// Writes the round's summary once, on the host, when the facility is ready and anything
        /// was recorded.
        /// </summary>
        internal static void FlushHostIfReady()
        {
            RoundManager round = RoundManager.Instance;
            if (_flushed || round == null || !round.IsServer || !HostFacilityPlacementState.IsReady)
            {
                return;
            }

            if (Spawned.Count + Unused.Count + Failed.Count == 0)
            {
                return;
            }

            _flushed = true;
            var summary = new StringBuilder("[MoonContracts.Authored] Round placements: ");
            summary.Append(Spawned.Count).Append(" spawned, ").Append(Unused.Count).Append(" unused, ").Append(Failed.Count).Append(" rejected.");
            Append(summary, "spawned", Spawned);
            Append(summary, "unused", Unused);
            Append(summary, "rejected", Failed);
            ContractsBootstrap.Log?.LogInfo(summary.ToString());
        }

        private static void Append(StringBuilder summary, string label, List<string> entries)
        {
            foreach (string entry in entries)
            {
                summary.Append("\n  ").Append(label).Append(": ").Append(entry);
            }
        }

        private static string Describe(AuthoredInteriorPlacementRecord record)
        {
            return record == null
                ? "<no record>"
                : $"{record.objectKind} id='{record.objectId}' tile='{record.tileName}'";
        }
    }

    /// <summary>
    /// Logs which kinds have authored placements in which flows.
    /// </summary>
    internal static class AuthoredPlacementCoverageReport
    {
        internal static void WriteReport(string reason)
        {
            ContractsBootstrap.Log?.LogInfo($"[MoonContracts.Authored] Coverage ({reason}): {AuthoredInteriorPlacementStore.BuildStatus()}");
        }
    }
}
