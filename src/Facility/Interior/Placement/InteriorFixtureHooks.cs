using System;
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement
{
    /// <summary>
    /// Seams for fixtures that other plug-ins place through the facility placement API.
    /// </summary>
    internal static class InteriorFixtureHooks
    {
        /// <summary>
        /// Builds a preview object for a fixture kind from its metadata; null when unset.
        /// </summary>
        internal static Func<string, string, GameObject> FixturePreviewFactory;

        /// <summary>
        /// Raised on the server just before an external placement request is planned.
        /// </summary>
        internal static event Action BeforeExternalPlacementRequest;

        internal static GameObject CreateFixturePreview(string kind, string metadataJson)
        {
            return FixturePreviewFactory?.Invoke(kind, metadataJson);
        }

        internal static void RaiseBeforeExternalPlacementRequest()
        {
            BeforeExternalPlacementRequest?.Invoke();
        }
    }
}
