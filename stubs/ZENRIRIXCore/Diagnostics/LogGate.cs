// Stands in for the ZENRIRIXCore shared library: once-only log gates, each remembered for the scope it names.
using System;
using System.Collections.Generic;

namespace ZENRIRIXCore.Diagnostics
{
    /// <summary>How long a gate key stays spent; every scope keeps its own set of keys.</summary>
    public enum LogScope
    {
        Process,
        Session,
        ThisSession,
        ServerSession,
        Round,
        Moon,
        World,
        Install,
        Signature,
        Restage,
        Instance,
        Any,
    }

    public static class LogGate
    {
        private static readonly Dictionary<LogScope, HashSet<string>> Spent = new Dictionary<LogScope, HashSet<string>>();

        /// <summary>True the first time a key is seen in its scope, false afterwards.</summary>
        public static bool Once(string key, LogScope scope = LogScope.Process)
        {
            if (!Spent.TryGetValue(scope, out HashSet<string> keys))
            {
                keys = new HashSet<string>(StringComparer.Ordinal);
                Spent.Add(scope, keys);
            }
            return keys.Add(key ?? string.Empty);
        }
    }
}
