// Stands in for the ZENRIRIXCore shared library: writes the inventory of a plug-in's effective config entries to its log.
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ZENRIRIXCore.Diagnostics
{
    public static class EffectiveConfigInventory
    {
        /// <summary>
        /// One line per entry, grouped by section in file order: "[Section] Key = value", with
        /// entries that differ from their default marked and counted.
        /// </summary>
        public static void Write(ConfigFile config, ManualLogSource log)
        {
            if (config == null || log == null) return;
            var rows = new List<KeyValuePair<ConfigDefinition, ConfigEntryBase>>(config);
            rows.Sort((a, b) =>
            {
                int bySection = string.Compare(a.Key.Section, b.Key.Section, StringComparison.OrdinalIgnoreCase);
                return bySection != 0 ? bySection : string.Compare(a.Key.Key, b.Key.Key, StringComparison.OrdinalIgnoreCase);
            });
            var text = new StringBuilder();
            int changed = 0;
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> row in rows)
            {
                ConfigEntryBase entry = row.Value;
                string value = entry.GetSerializedValue();
                bool isDefault = Equals(entry.BoxedValue, entry.DefaultValue);
                if (!isDefault) changed++;
                text.Append('\n').Append('[').Append(row.Key.Section).Append("] ").Append(row.Key.Key).Append(" = ").Append(value);
                if (!isDefault) text.Append("  (changed from the default)");
            }
            log.LogInfo("Effective config: " + rows.Count + " entries, " + changed + " changed from the default." + text);
        }
    }
}
