/*
 * Persistent MonoBehaviour that, once activated, advances ModuleTickRegistry with the frame count
 * each LateUpdate and performs the shared shutdown when destroyed. TearDown runs the registered
 * teardowns for the plugin id and then unpatches Harmony, at most once per process whether the
 * host or the plugin calls it.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ZENRIRIXCore.Lifecycle;

namespace TelviVia
{
  // Long-lived host that drives the module ticks and owns the shutdown.
  internal sealed class TelviViaHost : MonoBehaviour
  {
    /// <summary>
    /// Static so the guard is shared between the host's own teardown and the plugin's fallback
    /// call.
    /// </summary>
    private static bool _tornDown;
    private Harmony _harmony;
    private ManualLogSource _log;
    private bool _activated;
    private bool _applicationQuitting;

    internal static bool HasTornDown => _tornDown;

    internal bool IsActivated => _activated;

    internal void Activate(Harmony harmony, ManualLogSource log)
    {
      _harmony = harmony;
      _log = log;
      _activated = true;
    }

    private void LateUpdate()
    {
      if (!_activated) return;
      ModuleTickRegistry.Tick(UnityEngine.Time.frameCount);
    }

    private void OnApplicationQuit()
    {
      _applicationQuitting = true;
    }

    private void OnDestroy()
    {
      // An unactivated host leaves teardown to the plugin's OnDestroy.
      if (!_activated) return;

      if (!_applicationQuitting)
      {
        string hostName = gameObject != null ? gameObject.name : "<null>";
        string sceneName = gameObject != null ? gameObject.scene.name : "<null>";
        _log?.LogError("[TelviVia] Host destroyed outside application shutdown " +
          string.Format("(frame={0}, host='{1}', ", UnityEngine.Time.frameCount, hostName) +
          "scene='" + sceneName + "'). Ship systems, quota progression, the gameplay-UI publish and every Harmony patch this plugin applied are going down with it.");
      }
      TearDown(_harmony, _log);
    }

    internal static void TearDown(Harmony harmony, ManualLogSource log)
    {
      if (_tornDown) return;
      // Set before any work, so a second call returns even if a teardown step throws.
      _tornDown = true;
      ModuleTickRegistry.RunTeardown(new[] { "com.zenririx.company" });
      // Registry teardowns have already run, so a null Harmony only skips unpatching.
      if (harmony == null) return;
      try
      {
        harmony.UnpatchSelf();
      }
      catch (Exception ex)
      {
        log?.LogWarning("TelviVia shutdown warning: UnpatchSelf failed for Harmony id '" + harmony.Id + "': " + ex.Message);
      }
    }
  }
}
