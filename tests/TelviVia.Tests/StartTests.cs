/*
 * Checks that the BepInEx chainloader registered the plugin, that its host object exists and is
 * activated, and that Harmony has patched methods on SandSpiderAI and StartOfRound.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TelviVia.Tests
{
  [Collection("Host")]
  public class StartTests
  {
    public StartTests(HostFixture fixture) { }

    [Fact]
    public void LoaderStartsThePluginWhichPatchesTheGameAndActivatesItsHost()
    {
      Assert.True(Chainloader.PluginInfos.ContainsKey(Plugin.Guid));
      Assert.NotNull(Plugin.Instance);

      // The null-conditional turns a missing host object into a failed assertion below instead of
      // an exception.
      var host = GameObject.Find(Plugin.HostObjectName)?.GetComponent<TelviViaHost>();
      Assert.NotNull(host);
      Assert.True(host.IsActivated);

      // The sand spider guard is applied before the modules, the Contracts patches by ContractsBootstrap.
      var patched = Harmony.GetAllPatchedMethods();
      // GetAllPatchedMethods covers every Harmony instance, so these checks show the types are
      // patched, not which instance patched them.
      Assert.Contains(patched, m => m.DeclaringType == typeof(SandSpiderAI));
      Assert.Contains(patched, m => m.DeclaringType == typeof(StartOfRound));
    }
  }
}
