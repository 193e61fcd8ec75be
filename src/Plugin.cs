/*
 * Bootstraps the plugin. Awake wires static logging, creates a hidden, scene-persistent host
 * object carrying TelviViaHost, publishes the netcode handshake, migrates config and connects the
 * UI presentation hooks. It then creates one shared Harmony instance, initializes the Bundy and
 * Contracts modules through InitializeModule so that a failure in one is logged rather than fatal,
 * registers teardowns and activates the host. Shutdown is split between this class and the host:
 * once the host is activated it owns teardown, and OnDestroy here only calls TelviViaHost.TearDown
 * when the host is missing or inactive.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using TelviVia.Contracts._Shared;
using TelviVia.Core;
using TelviVia.Core.Compatibility;
using TelviVia.Escalations.BlacksiteRetrieval;
using TelviVia.Experience.UITheme;
using ZENRIRIXCore.Diagnostics;
using ZENRIRIXCore.Lifecycle;
using ZENRIRIXCore.Modules.Hud;
using ZENRIRIXCore.Modules.Net;

namespace TelviVia
{
  // These literals repeat Guid, Name and Version below, and the load message repeats the version,
  // so all of them must be changed together.
  [BepInPlugin("com.zenririx.company", "Contracted", "1.0.7")]
  [BepInDependency("com.zenririx.core", "1.0.16")]
  [BepInDependency("com.zenririx.ui", BepInDependency.DependencyFlags.SoftDependency)]
  [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
  [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
  [BepInDependency("WhiteSpike.InteractiveTerminalAPI", BepInDependency.DependencyFlags.SoftDependency)]
  [BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.SoftDependency)]
  [BepInDependency("darmuh.TerminalStuff", BepInDependency.DependencyFlags.SoftDependency)]
  [BepInDependency("com.github.darmuh.LethalConstellations", BepInDependency.DependencyFlags.SoftDependency)]
  [BepInDependency("Zaggy1024.PathfindingLib", BepInDependency.DependencyFlags.SoftDependency)]
  [BepInDependency("com.zenririx.atmosphere", BepInDependency.DependencyFlags.SoftDependency)]
  [BepInDependency("com.zenririx.bloodfx", BepInDependency.DependencyFlags.SoftDependency)]
  [BepInDependency("mrov.WeatherRegistry", BepInDependency.DependencyFlags.SoftDependency)]
  [BepInDependency("com.malco.lethalcompany.moreshipupgrades", BepInDependency.DependencyFlags.SoftDependency)]
  [BepInDependency("MagicWesley.WesleysInteriorTools", BepInDependency.DependencyFlags.SoftDependency)]
  [BepInDependency("com.zenririx.company.shipsystems", BepInDependency.DependencyFlags.SoftDependency)]
  [BepInDependency("com.seeya.firstpersonview", BepInDependency.DependencyFlags.SoftDependency)]
  public sealed class Plugin : BaseUnityPlugin
  {
    public const string Guid = "com.zenririx.company";
    public const string Name = "Contracted";
    public const string Version = "1.0.7";
    public const int ContractedProtocolRevision = 10;
    internal const string HostObjectName = "TelviVia_Host";

    private Harmony _harmonyContracted;
    private TelviViaHost _host;
    // Set on quit so OnDestroy can tell a normal shutdown from the plugin object being destroyed
    // mid-session.
    private bool _applicationQuitting;

    internal static Plugin Instance { get; private set; }
    internal static ManualLogSource Log { get; private set; }
    // Points at the host component rather than this plugin, so coroutines run on the object that
    // survives scene loads.
    internal static MonoBehaviour CoroutineHost { get; private set; }

    private void Awake()
    {
      Instance = this;
      Log = Logger;
      ModuleLog.Contracts = Logger;
      ModuleLog.Bundy = Logger;

      // HideAndDontSave plus DontDestroyOnLoad keep the host out of the hierarchy and alive across
      // scene changes, independent of the plugin's own GameObject.
      var hostObject = new GameObject(HostObjectName) { hideFlags = HideFlags.HideAndDontSave };
      DontDestroyOnLoad(hostObject);
      _host = hostObject.AddComponent<TelviViaHost>();
      CoroutineHost = _host;

      NetcodeRuntimeBootstrap.Initialize(Logger, typeof(Plugin).Assembly, true);
      ModuleHandshakeService.Publish("contracted", ContractedProtocolRevision, Version);
      TelviViaConfigMigration.MigrateConfigSafely(Config, Logger);

      UiPresentationSeams.RoundEndPresentationActiveProbe = () =>
        ContractPerformanceReportUi.IsRoundEndPresentationActive && ContractReportHudSetting.HidesHud;
      UiPresentationSeams.PerformanceReportApplicator = PerformanceReportThemeApplicator.Apply;
      UiPresentationSeams.ProtectedSlotResolverSource = () => UiTheme.ProtectedSlotResolver;
      ContractRoundEndThemeBinding.RegisterOwnership();
      ContractPerformanceReportUi.RoundEndTheme.Subscribe();
      HudRoundEndStamps.ScrapLostOwned = true;

      // One Harmony id is shared by this patch, both modules and the host, so a single UnpatchSelf
      // at teardown removes all of them.
      _harmonyContracted = new Harmony(Guid);
      _harmonyContracted.PatchAll(typeof(SandSpiderSearchStateGuardPatch));

      InitializeModule("Bundy", () =>
        Bootstrap.BundyPlugin.Initialize(Config, Logger, hostObject, _harmonyContracted));
      InitializeModule("Contracts", () =>
        Bootstrap.ContractsBootstrap.Initialize(Config, Logger, _harmonyContracted));

      BlacksitePilotSection.TryRegister(Logger);
      ContractsPilotSection.TryRegister(Logger);
      RegisterContractedTeardowns();
      // Activated only after module setup, so LateUpdate starts ticking the registry once
      // registrations exist; it also hands over the Harmony instance the host will unpatch.
      _host.Activate(_harmonyContracted, Logger);
      EffectiveConfigInventory.Write(Config, Logger);
      SplitAssemblyDiagnostics.Report(Logger);
      Logger.LogInfo("Contracted v1.0.7 loaded.");
      LoadReceipt.Register(this, Logger, "MoonContracts.Receipt",
        (Func<IEnumerable<KeyValuePair<string, BundleState>>>)ContractedLoadReceipt.Bundles,
        ContractedLoadReceipt.BridgedGuids);
    }

    private void OnApplicationQuit()
    {
      _applicationQuitting = true;
    }

    private void OnDestroy()
    {
      if (TelviViaHost.HasTornDown) return;

      // An activated host owns teardown, so this returns without tearing anything down in both the
      // quit and the mid-session case.
      if (_host != null && _host.IsActivated)
      {
        if (_applicationQuitting)
        {
          Logger.LogDebug("[TelviVia] Plugin component destroyed during application quit; 'TelviVia_Host' is still alive and owns the shutdown.");
          return;
        }
        Logger.LogWarning("[TelviVia] The plugin component's GameObject was destroyed mid-session " +
          string.Format("(frame={0}; BepInEx [Chainloader] HideManagerGameObject is ", UnityEngine.Time.frameCount) +
          "false, so BepInEx_Manager is destroyable by any mod's Find-based cleanup). 'TelviVia_Host' is alive, so nothing was torn down: the tick registrations and every Harmony patch this plugin applied remain ACTIVE and gameplay continues normally.");
        return;
      }
      // Reached when the host is null or was never activated, for example if Awake threw before
      // Activate; TearDown itself runs at most once.
      TelviViaHost.TearDown(_harmonyContracted, Logger);
    }

    private static void RegisterContractedTeardowns()
    {
      // Both teardowns are keyed by Guid, which is the id TelviViaHost.TearDown passes to
      // RunTeardown.
      ModuleTickRegistry.RegisterTeardown(Guid, 450, "ContractRoundEndThemeBinding",
        ContractPerformanceReportUi.RoundEndTheme.Unsubscribe);
      ModuleTickRegistry.RegisterTeardown(Guid, 450, "ContractControlTipOffset",
        ContractHUDManager.RestoreVanillaControlTips);
    }

    // Any exception from initialize is logged with the label and swallowed, so Awake continues
    // with its remaining steps.
    internal static void InitializeModule(string label, Action initialize)
    {
      try
      {
        initialize();
      }
      catch (Exception ex)
      {
        Log.LogError(string.Format("TelviVia module '{0}' failed to initialize: {1}", label, ex));
      }
    }
  }
}
