// Stands in for the ZENRIRIXCore shared library: the module handshake table, keeping each module's published protocol revision and version.
using System;
using System.Collections.Generic;

namespace ZENRIRIXCore.Lifecycle
{
    public static class ModuleHandshakeService
    {
        private static readonly Dictionary<string, KeyValuePair<int, string>> Published =
            new Dictionary<string, KeyValuePair<int, string>>(StringComparer.Ordinal);

        /// <summary>A later publish for the same module replaces the earlier one.</summary>
        public static void Publish(string moduleId, int protocolRevision, string version)
        {
            if (string.IsNullOrEmpty(moduleId)) throw new ArgumentException("A module id is required.", nameof(moduleId));
            Published[moduleId] = new KeyValuePair<int, string>(protocolRevision, version ?? string.Empty);
        }
    }
}
