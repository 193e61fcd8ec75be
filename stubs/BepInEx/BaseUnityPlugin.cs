// Stands in for the BepInEx mod loader (BepInEx): the plug-in base class, its attributes, its PluginInfo and the loader's folders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = BepInPlugin.FromType(GetType())
                ?? throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no [BepInPlugin] attribute.");
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) && info.Instance == null)
            {
                Info = info;
            }
            else
            {
                Info = PluginInfo.ForType(GetType(), metadata);
            }
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version parsed) ? parsed : null;
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }

        internal static BepInPlugin FromType(Type pluginType)
            => (BepInPlugin)GetCustomAttribute(pluginType, typeof(BepInPlugin), false);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new Version();
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            // A minimum version that does not parse becomes 0.0 in this stub, so any loaded
            // version meets it; BepInEx parses it with new Version, which throws on bad text.
            MinimumVersion = Version.TryParse(MinimumDependencyVersion, out Version parsed) ? parsed : new Version();
        }

        public string DependencyGUID { get; }

        public DependencyFlags Flags { get; }

        public Version MinimumVersion { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public IEnumerable<BepInDependency> Dependencies { get; internal set; }

        public string Location { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }

        internal Type Type { get; private set; }

        internal static PluginInfo ForType(Type pluginType, BepInPlugin metadata) => new PluginInfo
        {
            Metadata = metadata,
            Dependencies = pluginType.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToList(),
            Location = pluginType.Assembly.Location,
            Type = pluginType
        };

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    /// <summary>
    /// The loader's folders. They sit under BEPINEX_ROOT_PATH when that environment variable is set, else under
    /// ./BepInEx of the current directory, and are read anew on every access.
    /// </summary>
    public static class Paths
    {
        private static string BepInExRootPath
            => Path.GetFullPath(Environment.GetEnvironmentVariable("BEPINEX_ROOT_PATH")
                ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }
}
