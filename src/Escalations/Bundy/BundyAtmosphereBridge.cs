/*
 * Finds a static ReportStalker method on another plugin's audio manager type at first use, binds
 * it to a typed delegate and forwards stalker reports through it. Reading Available runs Resolve
 * once, and the result then holds for the rest of the session. Any failure while resolving or
 * invoking calls Disable, which turns forwarding off for good.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;

namespace TelviVia.Escalations.Bundy;

    // The Atmosphere plugin owns the music; the stalker cue is reached by
    // dependency-free reflection and a cached delegate. Optional: absent
    // or failed, it is a no-op and nothing else changes.
internal static class BundyAtmosphereBridge
{
    private const string AtmosphereGuid = "com.zenririx.atmosphere";
    private const string AtmosphereAssembly = "ZENRIRIXAtmosphere";
    private const string AudioManagerType = "TelviVia.Experience.Audio.CompanyAudioManager";

    /// <summary>
    /// Set before resolution is attempted, so a failed lookup is never retried.
    /// </summary>
    private static bool _resolved;
    private static bool _available;
    private static Action<PlayerControllerB, float, bool>? _reportStalker;

    internal static bool Available
    {
        get
        {
            if (!_resolved)
            {
                Resolve();
            }
            return _available;
        }
    }

    internal static void ReportStalker(PlayerControllerB target, float distance, bool hunting)
    {
        if (!Available)
        {
            return;
        }
        try
        {
            // Non-null here because _available becomes true only after the delegate is assigned,
            // and Disable clears both together.
            _reportStalker!(target, distance, hunting);
        }
        catch (Exception ex)
        {
            // An exception from the other plugin turns the bridge off instead of reaching the
            // caller, and later calls return early.
            Disable(ex);
        }
    }

    private static void Resolve()
    {
        _resolved = true;
        try
        {
            if (Chainloader.PluginInfos == null || !Chainloader.PluginInfos.ContainsKey(AtmosphereGuid))
            {
                Plugin.Log?.LogInfo("[Bundy] Atmosphere absent: escalation music cue disabled.");
                return;
            }

            // If this assembly-qualified lookup finds nothing, the loaded assemblies are scanned
            // by simple name, and only the first assembly with that name is tried.
            Type? manager = Type.GetType(
                AudioManagerType + ", " + AtmosphereAssembly, false);
            if (manager == null)
            {
                foreach (Assembly candidate in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (!string.Equals(candidate.GetName().Name, AtmosphereAssembly, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    manager = candidate.GetType(AudioManagerType, false);
                    break;
                }
            }

            // ExactBinding with the explicit parameter types accepts only that exact signature,
            // and the void return check below makes sure the method fits the Action delegate type.
            MethodInfo? method = manager?.GetMethod(
                "ReportStalker",
                BindingFlags.Public | BindingFlags.Static | BindingFlags.ExactBinding,
                null,
                new[] { typeof(PlayerControllerB), typeof(float), typeof(bool) },
                null);
            if (method == null || method.ReturnType != typeof(void))
            {
                throw new MissingMethodException(
                    AudioManagerType,
                    "ReportStalker(PlayerControllerB, float, bool)");
            }
            _reportStalker = (Action<PlayerControllerB, float, bool>)
                method.CreateDelegate(typeof(Action<PlayerControllerB, float, bool>));
            _available = true;
            Plugin.Log?.LogInfo("[Bundy] Atmosphere present: escalation music cue enabled.");
        }
        catch (Exception ex)
        {
            Disable(ex);
        }
    }

    /// <summary>
    /// Leaves _resolved set, so the bridge stays off for the rest of the session.
    /// </summary>
    private static void Disable(Exception ex)
    {
        _available = false;
        _reportStalker = null;
        Plugin.Log?.LogWarning("[Bundy] Atmosphere stalker bridge failed; cue disabled for this session: " + ex.Message);
    }
}
