using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TelviVia.Experience.Scan
{
    /// <summary>
    /// Keeps chosen scan nodes on the local HUD for a while, as if just scanned. After each HUD
    /// scan update every live pin is handed back to the HUD's node display; a pin ends when its
    /// time runs out, when it is unpinned, or when its node is destroyed.
    /// </summary>
    internal static class PinnedScanNodes
    {
        private const string HarmonyId = "com.zenririx.company.pinnedscannodes";

        private static readonly Dictionary<ScanNodeProperties, float> Pins = new Dictionary<ScanNodeProperties, float>();
        private static readonly List<ScanNodeProperties> Expired = new List<ScanNodeProperties>();
        private static MethodInfo _assignNode;
        private static bool _hookTried;
        private static bool _hooked;

        /// <summary>
        /// Pins the node for seconds from now, or extends a pin already held. False when the node
        /// is gone or the HUD offers no scan display to pin into.
        /// </summary>
        internal static bool Pin(ScanNodeProperties node, float seconds)
        {
            if (node == null || !EnsureHooked())
            {
                return false;
            }

            Pins[node] = Time.time + Mathf.Max(0f, seconds);
            return true;
        }

        internal static void Unpin(ScanNodeProperties node)
        {
            if ((object)node != null)
            {
                Pins.Remove(node);
            }
        }

        private static bool EnsureHooked()
        {
            if (_hookTried)
            {
                return _hooked;
            }

            _hookTried = true;
            _assignNode = AccessTools.Method(typeof(HUDManager), "AssignNodeToUIElement");
            MethodInfo update = AccessTools.Method(typeof(HUDManager), "UpdateScanNodes");
            if (_assignNode == null || update == null)
            {
                return false;
            }

            new Harmony(HarmonyId).Patch(update, postfix: new HarmonyMethod(typeof(PinnedScanNodes), nameof(AfterScanUpdate)));
            _hooked = true;
            return true;
        }

        private static void AfterScanUpdate(HUDManager __instance)
        {
            if (Pins.Count == 0 || __instance == null)
            {
                return;
            }

            float now = Time.time;
            Expired.Clear();
            foreach (KeyValuePair<ScanNodeProperties, float> pin in Pins)
            {
                if (pin.Key == null || now >= pin.Value)
                {
                    Expired.Add(pin.Key);
                    continue;
                }

                _assignNode.Invoke(__instance, new object[] { pin.Key });
            }

            for (int i = 0; i < Expired.Count; i++)
            {
                Pins.Remove(Expired[i]);
            }
        }
    }
}
