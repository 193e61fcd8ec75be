// Stands in for the BepInEx mod loader (BepInEx): the chainloader that finds [BepInPlugin] types and starts them on a manager GameObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");
        private static GameObject _managerObject;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Finds the [BepInPlugin] types of the given assemblies and starts them in dependency order, each as a
        /// component of the BepInEx_Manager object. A plug-in whose hard dependency is missing or too old, or whose
        /// GUID is already loaded, is skipped with an error, as the loader does.
        /// </summary>
        public static void Start(params Assembly[] assemblies)
        {
            var candidates = new Dictionary<string, PluginInfo>();
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes()))
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                BepInPlugin metadata = BepInPlugin.FromType(type);
                if (metadata == null) continue;
                if (PluginInfos.ContainsKey(metadata.GUID) || candidates.ContainsKey(metadata.GUID))
                {
                    Log.LogError($"Skipping {type.FullName}: a plugin with GUID {metadata.GUID} is already loaded.");
                    continue;
                }
                candidates.Add(metadata.GUID, PluginInfo.ForType(type, metadata));
            }

            if (_managerObject == null)
            {
                _managerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_managerObject);
            }

            foreach (PluginInfo info in SortByDependencies(candidates))
            {
                string missing = MissingHardDependencies(info);
                if (missing != null)
                {
                    Log.LogError($"Could not load [{info}] because it has missing dependencies: {missing}");
                    continue;
                }

                Log.LogInfo($"Loading [{info}]");
                PluginInfos[info.Metadata.GUID] = info;
                try
                {
                    _managerObject.AddComponent(info.Type);
                }
                catch (Exception ex)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError($"Error loading [{info}]: {ex}");
                }
            }
        }

        private static string MissingHardDependencies(PluginInfo info)
        {
            var missing = new List<string>();
            foreach (BepInDependency dependency in info.Dependencies)
            {
                if ((dependency.Flags & BepInDependency.DependencyFlags.HardDependency) == 0) continue;
                if (!PluginInfos.TryGetValue(dependency.DependencyGUID, out PluginInfo loaded)
                    || (loaded.Metadata.Version != null && loaded.Metadata.Version < dependency.MinimumVersion))
                {
                    missing.Add($"{dependency.DependencyGUID} (v{dependency.MinimumVersion} or newer)");
                }
            }
            return missing.Count == 0 ? null : string.Join(", ", missing);
        }

        // Depth-first: every candidate comes after the candidates it depends on (hard or soft).
        private static List<PluginInfo> SortByDependencies(Dictionary<string, PluginInfo> candidates)
        {
            var ordered = new List<PluginInfo>();
            var visited = new HashSet<string>();
            void Visit(PluginInfo info)
            {
                if (!visited.Add(info.Metadata.GUID)) return;
                foreach (BepInDependency dependency in info.Dependencies)
                {
                    if (candidates.TryGetValue(dependency.DependencyGUID, out PluginInfo dependencyInfo)) Visit(dependencyInfo);
                }
                ordered.Add(info);
            }
            foreach (PluginInfo info in candidates.Values.OrderBy(i => i.Metadata.GUID, StringComparer.Ordinal)) Visit(info);
            return ordered;
        }
    }
}
