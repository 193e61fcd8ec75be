/*
 * Exposes the current contract's world-object markers to other assemblies as plain mutable objects
 * that implement ISpatialObjectiveMarker.
 */
using System.Collections.Generic;
using ZENRIRIXCore.Modules.Objectives;

namespace TelviVia.Contracts._Shared
{
    public sealed class MoonContractObjectiveMarker : ISpatialObjectiveMarker
    {
        public string Key { get; set; }
        public UnityEngine.Component Target { get; set; }
        /// <summary>
        /// The explicit interface member returns the same Component, typed as object.
        /// </summary>
        object ISpatialObjectiveMarker.Target { get { return Target; } }
        public bool IsArea { get; set; }
        public string Label { get; set; }
        public UnityEngine.Vector3 Position { get; set; }
        public float Radius { get; set; }
        public int ColorKind { get; set; }
        public bool IsComplete { get; set; }
    }

    // Active moon-contract clauses with recoverable world objects. Other
    // assemblies consume only these generic markers.
    public static class MoonContractObjectiveMarkerApi
    {
        public static IReadOnlyList<MoonContractObjectiveMarker> GetActiveMarkers()
        {
            // Passes through the list MoonContractState builds; nothing is filtered or copied
            // here.
            return MoonContractState.GetCctvObjectiveMarkers();
        }
    }
}
