// Stands in for the ZENRIRIXCore shared library: the cross-module capability registry, keyed by capability id.
using System;
using System.Collections.Generic;

namespace ZENRIRIXCore.Modules
{
    public static class ModuleCapabilityRegistry
    {
        private static readonly Dictionary<string, object> Capabilities = new Dictionary<string, object>(StringComparer.Ordinal);

        /// <summary>Raised with the capability id after each registration.</summary>
        public static event Action<string> CapabilityRegistered;

        /// <summary>A later registration under the same id replaces the earlier one.</summary>
        public static void Register<T>(string capabilityId, T capability) where T : class
        {
            if (string.IsNullOrEmpty(capabilityId)) throw new ArgumentException("A capability id is required.", nameof(capabilityId));
            Capabilities[capabilityId] = capability ?? throw new ArgumentNullException(nameof(capability));
            CapabilityRegistered?.Invoke(capabilityId);
        }

        /// <summary>True when a capability is registered under the id and is of the asked type.</summary>
        public static bool TryGet<T>(string capabilityId, out T capability) where T : class
        {
            capability = null;
            return capabilityId != null
                && Capabilities.TryGetValue(capabilityId, out object registered)
                && (capability = registered as T) != null;
        }
    }
}
