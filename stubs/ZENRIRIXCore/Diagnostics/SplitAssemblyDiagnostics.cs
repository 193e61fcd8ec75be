// Stands in for the ZENRIRIXCore shared library: reports assemblies of this plug-in family loaded more than once or from more than one place.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;

namespace ZENRIRIXCore.Diagnostics
{
    public static class SplitAssemblyDiagnostics
    {
        /// <summary>
        /// Groups the loaded assemblies by simple name and warns for each name loaded more than
        /// once, naming every copy's version and location.
        /// </summary>
        public static void Report(ManualLogSource log)
        {
            if (log == null) return;
            var byName = new Dictionary<string, List<Assembly>>(StringComparer.OrdinalIgnoreCase);
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name = assembly.GetName().Name;
                if (!byName.TryGetValue(name, out List<Assembly> copies))
                {
                    copies = new List<Assembly>();
                    byName.Add(name, copies);
                }
                copies.Add(assembly);
            }
            int split = 0;
            foreach (KeyValuePair<string, List<Assembly>> group in byName)
            {
                if (group.Value.Count < 2) continue;
                split++;
                var where = new List<string>();
                foreach (Assembly copy in group.Value)
                {
                    string location;
                    try { location = copy.IsDynamic ? "<dynamic>" : copy.Location; }
                    catch (NotSupportedException) { location = "<dynamic>"; }
                    where.Add(copy.GetName().Version + " at '" + location + "'");
                }
                log.LogWarning("Assembly '" + group.Key + "' is loaded " + group.Value.Count + " times: " + string.Join("; ", where) + ".");
            }
            if (split == 0) log.LogDebug("No assembly is loaded more than once.");
        }
    }
}
