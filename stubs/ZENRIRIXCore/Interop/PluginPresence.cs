// Stands in for the ZENRIRIXCore shared library: asks the mod loader which plug-ins are loaded and reports optional plug-ins whose API changed.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace ZENRIRIXCore.Interop
{
    public static class PluginPresence
    {
        private static readonly HashSet<string> Announced = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> ShapeWarnings = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Whether the loader lists the plug-in; the first answer for each guid is logged at debug level.</summary>
        public static bool IsLoaded(string guid, ManualLogSource log)
        {
            bool loaded = !string.IsNullOrEmpty(guid) && Chainloader.PluginInfos.ContainsKey(guid);
            if (guid != null && Announced.Add(guid))
            {
                log?.LogDebug("Plug-in " + guid + (loaded ? " is loaded." : " is not loaded."));
            }
            return loaded;
        }

        public static bool TryGetVersion(string guid, out string name, out Version version)
        {
            name = null;
            version = null;
            if (string.IsNullOrEmpty(guid) || !Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) || info?.Metadata == null)
            {
                return false;
            }
            name = info.Metadata.Name;
            version = info.Metadata.Version;
            return true;
        }

        /// <summary>
        /// Warns once per plug-in and member that an optional plug-in is present but the member
        /// this feature binds to was not found, naming what is lost and both versions.
        /// </summary>
        public static void WarnShapeChanged(ManualLogSource log, string tag, string feature, string guid, string member,
            string consequence, string ownerName, string ownerVersion)
        {
            if (log == null || !ShapeWarnings.Add((guid ?? string.Empty) + "|" + (member ?? string.Empty))) return;
            string installed = TryGetVersion(guid, out string name, out Version version)
                ? (name ?? guid) + " " + (version?.ToString() ?? "unknown version")
                : guid + " (not loaded)";
            log.LogWarning("[" + tag + "] " + feature + ": " + member + " was not found in " + installed + "; " + consequence
                + ". " + ownerName + " " + ownerVersion + " expects a version that has it.");
        }
    }
}
