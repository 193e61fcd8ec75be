// Stands in for the ZENRIRIXCore shared library: the load receipt, one log report of a plug-in's content bundles and bridged plug-ins.
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace ZENRIRIXCore.Diagnostics
{
    public enum BundleState
    {
        Loaded,
        Pending,
        LoadRefused,
        NotFound,
    }

    public static class LoadReceipt
    {
        /// <summary>
        /// Writes the receipt under the tag: the plug-in, one row per bundle as the rows callback
        /// reports it, and whether each bridged plug-in is present. A bundle row that is not
        /// Loaded or Pending is a warning.
        /// </summary>
        public static void Register(BaseUnityPlugin plugin, ManualLogSource log, string tag,
            Func<IEnumerable<KeyValuePair<string, BundleState>>> bundles, string[] bridgedGuids)
        {
            if (log == null) return;
            var text = new StringBuilder();
            text.Append('[').Append(tag).Append("] ");
            BepInPlugin metadata = plugin != null ? plugin.Info?.Metadata : null;
            text.Append(metadata != null ? metadata.Name + " " + metadata.Version : plugin != null ? plugin.GetType().FullName : "<no plug-in>");
            int loaded = 0;
            int missing = 0;
            IEnumerable<KeyValuePair<string, BundleState>> rows = null;
            try
            {
                rows = bundles?.Invoke();
            }
            catch (Exception ex)
            {
                log.LogWarning("[" + tag + "] Bundle rows could not be read: " + ex.Message);
            }
            if (rows != null)
            {
                foreach (KeyValuePair<string, BundleState> row in rows)
                {
                    text.Append("\n  bundle ").Append(row.Key).Append(": ").Append(row.Value);
                    if (row.Value == BundleState.Loaded) loaded++;
                    else if (row.Value != BundleState.Pending) missing++;
                }
            }
            if (bridgedGuids != null)
            {
                foreach (string guid in bridgedGuids)
                {
                    bool present = guid != null && Chainloader.PluginInfos.ContainsKey(guid);
                    text.Append("\n  bridge ").Append(guid).Append(": ").Append(present ? "present" : "absent");
                }
            }
            text.Append("\n  ").Append(loaded).Append(" bundle(s) loaded, ").Append(missing).Append(" not loaded.");
            if (missing > 0) log.LogWarning(text.ToString());
            else log.LogInfo(text.ToString());
        }
    }
}
