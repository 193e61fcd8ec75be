/*
 * Public facade for the route feature protocol that exposes the route catalog and lets callers
 * register or remove marker providers by id, forwarding to RouteCatalog and RouteMarkers.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Core
{
    public static class RouteFeatureApi
    {
        /// <summary>Version of the route feature protocol.</summary>
        public const int ProtocolVersion = 1;

        public static IReadOnlyList<RouteFeatureInfo> GetRouteCatalog() => RouteCatalog.Get();

        public static bool RegisterMarkerProvider(string markerId, Func<int, bool> provider) =>
            RouteMarkers.Register(markerId, provider);

        public static bool UnregisterMarkerProvider(string markerId) =>
            RouteMarkers.Unregister(markerId);
    }
}
