/*
 * Read-only view of the side objective published through SideObjectiveNetwork, plus one call that
 * resets the run state of both the network and the runtime.
 */
using UnityEngine;
using TelviVia.Contracts.ObjectiveHints;

namespace TelviVia.Contracts._Shared {
    internal static class SideObjectiveState {
        internal static SideObjectivePhase Phase => SideObjectiveNetwork.Publication.Phase;

        internal static string Title => SideObjectiveNetwork.Publication.Title;

        internal static MoonContractObjective Row => SideObjectiveNetwork.Publication.Row;

        internal static int Revision => SideObjectiveNetwork.Publication.Revision;

        internal static void ResetRunState() {
            SideObjectiveNetwork.ResetRunState();
            SideObjectiveRuntime.ResetRunState();
        }
    }
}
