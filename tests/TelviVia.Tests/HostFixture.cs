using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Xunit;

namespace TelviVia.Tests
{
  /// <summary>
  /// Starts the plug-in once, the way the loader does: its dependencies' plug-ins, the optional plug-ins whose
  /// replacements stand in stubs/, and TelviVia's own go to
  /// Chainloader.Start, which adds each to the manager object so that Plugin.Awake runs. Config files go to a
  /// fresh folder.
  /// </summary>
  public sealed class HostFixture
  {
    private const string PlacementsFile = "com.zenririx.company.authored-placements.json";

    public HostFixture()
    {
      var root = Path.Combine(Path.GetTempPath(), "telvivia-tests-" + Guid.NewGuid().ToString("N"));
      Environment.SetEnvironmentVariable("BEPINEX_ROOT_PATH", root);
      if (!Chainloader.PluginInfos.ContainsKey(Plugin.Guid))
      {
        // As an install does: the authored placements shipped beside the plug-in go into the config folder.
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        File.Copy(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), PlacementsFile),
          Path.Combine(BepInEx.Paths.ConfigPath, PlacementsFile), true);
        Chainloader.Start(TelviVia.Example.Program.Dependencies.Append(typeof(Plugin).Assembly).ToArray());
      }
    }

    /// <summary>One frame of the host: Unity calls LateUpdate on the live host by name.</summary>
    internal static void LateUpdate(TelviViaHost host)
    {
      typeof(TelviViaHost).GetMethod("LateUpdate", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(host, null);
    }
  }

  [CollectionDefinition("Host")]
  public sealed class HostCollection : ICollectionFixture<HostFixture>
  {
  }
}
