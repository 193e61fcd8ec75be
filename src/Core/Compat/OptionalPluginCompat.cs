using System;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using UnityEngine;

namespace TelviVia.Core.Compat
{
    /// <summary>
    /// Players that a debug tool has told enemies to leave alone. The tool plugs its answer into
    /// Source; without it nobody is ignored.
    /// </summary>
    internal static class MobIgnoreBridge
    {
        internal static Func<PlayerControllerB, bool> Source;

        internal static bool IsIgnored(PlayerControllerB player)
        {
            return player != null && Source != null && Source(player);
        }
    }

    /// <summary>
    /// Cooperation with the CCTV plug-in's security lights: during a containment wave they pulse,
    /// and the contract's own power enforcement stands aside while they do.
    /// </summary>
    internal static class LethalCctvCompat
    {
        private const string Guid = "com.zenririx.company.lethalcctv";
        private static float _pulseUntil;

        internal static bool SecurityLightPulseActive => Time.time < _pulseUntil;

        /// <summary>
        /// Opens a pulse window of the given length when the CCTV plug-in is installed.
        /// </summary>
        internal static void BeginContainmentWavePulse(float seconds)
        {
            if (Chainloader.PluginInfos.ContainsKey(Guid))
            {
                _pulseUntil = Mathf.Max(_pulseUntil, Time.time + Mathf.Max(0f, seconds));
            }
        }
    }

    /// <summary>
    /// Starts FacilityMeltdown's meltdown sequence when that plug-in is installed, through its
    /// public API found by reflection.
    /// </summary>
    internal static class FacilityMeltdownCompat
    {
        private const string Guid = "me.loaforc.facilitymeltdown";
        private const string ApiTypeName = "FacilityMeltdown.API.MeltdownAPI";
        private const string StartMethodName = "StartMeltdown";

        internal static bool TryStartMeltdown()
        {
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out BepInEx.PluginInfo info) || info.Instance == null)
            {
                return false;
            }

            try
            {
                Type api = info.Instance.GetType().Assembly.GetType(ApiTypeName, false);
                MethodInfo start = api?.GetMethod(StartMethodName, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                if (start == null)
                {
                    return false;
                }

                start.Invoke(null, new object[] { Plugin.Guid });
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[TelviVia] FacilityMeltdown refused to start a meltdown: " + ex.Message);
                return false;
            }
        }
    }
}
