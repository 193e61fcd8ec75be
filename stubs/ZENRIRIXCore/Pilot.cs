// Stands in for the ZENRIRIXCore shared library: the pilot seam, where modules register read-only snapshot sections.
using System;
using System.Collections.Generic;

namespace TelviVia.Core.Pilot
{
    public static class PilotState
    {
        private static readonly Dictionary<string, Func<object>> Sections = new Dictionary<string, Func<object>>();

        /// <summary>Registers (or replaces) the named section's snapshot source.</summary>
        public static void Register(string section, Func<object> snapshot)
        {
            Sections[section] = snapshot;
        }
    }
}
