/*
 * Rewrites this mod's config file on disk before settings are used, working on the raw key/value
 * pairs instead of bound entries. MigrateConfig reads the file into one dictionary, runs each
 * schema step newer than the stored version in ascending order against it, stamps the new version,
 * and writes the file back. Each step removes keys or edits values in that shared dictionary.
 * Conversions must read the legacy keys before the same step removes them. MigrateConfigSafely
 * wraps the whole pass so any failure is logged and startup continues. A reload afterwards makes
 * the ConfigFile match what is on disk.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using ZENRIRIXCore.Configuration;

namespace TelviVia.Core
{
    /// <summary>
    /// One-time, ordered cleanup of this mod's config file. Each schema step runs only when the stored schema is
    /// older than that step: it removes retired settings, converts legacy reward/penalty percentages, or retunes
    /// values that still hold the shipped defaults. Configs older than v16 that hold settings discard the Contracted
    /// sections rather than guess their layout. The result is stamped with the current schema and written atomically.
    /// </summary>
    internal static class TelviViaConfigMigration
    {
        /// <summary>
        /// Files already at or above this version skip migration entirely. The payload retune step
        /// is keyed to this value.
        /// </summary>
        internal const int CurrentSchemaVersion = 24;

        /// <summary>
        /// A file below this version that holds any real setting has its Contracted sections
        /// discarded.
        /// </summary>
        private const int OldestMigratedSchemaVersion = 16;
        /// <summary>
        /// This section and key hold the stored schema number, which is stamped back after every
        /// migration.
        /// </summary>
        private const string MigrationSection = "00 - Migration";
        private const string MigrationVersionKey = "ConfigSchemaVersion";
        /// <summary>
        /// Written at the top of the rewritten file.
        /// </summary>
        private const string ConfigHeader = "## TelviVia configuration. Legacy section names were normalized automatically.";

        // Settings retired before schema v17. Checked retirements below are listed explicitly per version,
        // so a definition can never be dropped because some later release reused its name.
        private static readonly (string Section, string Key)[] RetiredInSchema17 =
        {
            ("Escalations", "Blacksite Decision Core"),
        };
        /// <summary>
        /// A null key retires every key in that section; here all of "Defuse" is removed.
        /// </summary>
        private static readonly (string Section, string Key)[] RetiredInSchema18 =
        {
            ("Defuse", null),
            ("Diagnostics", "Defuse Debug Logging"),
            ("Diagnostics", "Path LOS Caller Capture Seconds"),
            ("Diagnostics", "Blacksite Detail Capture Seconds"),
            ("Survey", "Held Position Offset (tuning)"),
            ("Survey", "Held Rotation Offset (tuning)"),
            ("00 - Migration", "LegacySourceFingerprint"),
        };
        // Settings retired by the movable-mixer rebuild.
        private static readonly (string Section, string Key)[] RetiredInSchema19 =
        {
            ("Whistleblower", "Use Vanilla-Friendly Model"),
        };
        // Settings retired by the compact Payload rebuild; their values are converted to effect settings first.
        private static readonly (string Section, string Key)[] RetiredInSchema20 =
        {
            ("Contracts", "Reward And Penalty Percent By Risk"),
            (null, "Reward Percent Override"),
            (null, "Failure Penalty Percent Override"),
        };
        // Settings retired by the 0.1.0 feature cut (v21).
        private static readonly (string Section, string Key)[] RetiredInSchema21 =
        {
            ("Company Stash Loot", "Extra Loot Rolls"),
            ("Company Stash Loot", "Loot Items"),
            ("Escalations", "Blacksite Retrieval Use Vanilla-Friendly Model"),
            ("Diagnostics", "Local Input State Watchdog Enabled"),
            ("Diagnostics", "Dungeon Size Soft Cap"),
        };
        // Settings retired when the manual performance-report dismissal control was removed (v22).
        private static readonly (string Section, string Key)[] RetiredInSchema22 =
        {
            ("HUD", "Hide HUD During Performance Report"),
        };

        // Retuning applies only while every present weight is still the shipped schema-v22 default.
        private static readonly (string Definition, float OldDefault, float NewDefault)[] EscalationWeights =
        {
            ("No Escalation Weight", 0.55f, 0.9f),
            ("Stranger Chance", 0.15f, 0.05f),
            ("Blacksite Retrieval Chance", 0.15f, 0.05f),
            ("Congregation Chance", 0.15f, 0.05f),
        };

        // Payload push retuned alongside escalation weights for one consistent physical feel.
        private static readonly (string Definition, float OldDefault, float NewDefault)[] PayloadSpeeds =
        {
            ("Push Speed Multiplier", 0.45f, 0.65f),
            ("Reverse Input Multiplier", 0.6f, 0.8f),
            ("Uphill Minimum Speed Multiplier", 0.55f, 0.75f),
        };

        /// <summary>
        /// Startup continues after any exception, which is logged in full. A failed reload is only
        /// warned, since nothing further can be done.
        /// </summary>
        internal static void MigrateConfigSafely(ConfigFile config, ManualLogSource log)
        {
            try
            {
                MigrateConfig(config, log);
            }
            catch (Exception ex)
            {
                log.LogError($"Config migration failed; continuing startup with the current config: {ex}");
                try
                {
                    config.Reload();
                }
                catch (Exception reloadEx)
                {
                    log.LogWarning("Config reload after migration failure also failed: " + reloadEx.Message);
                }
            }
        }

        private static void MigrateConfig(ConfigFile config, ManualLogSource log)
        {
            // The path is built from the BepInEx config folder and a fixed file name;
            // config.ConfigFilePath is not used.
            var configPath = Path.Combine(Paths.ConfigPath, "com.zenririx.company.cfg");
            Dictionary<ConfigDefinition, string> values = ConfigValuesFile.Read(configPath);
            int schemaVersion = ConfigValuesFile.ReadSchemaVersion(values, MigrationSection, MigrationVersionKey);

            if (schemaVersion >= CurrentSchemaVersion)
            {
                return;
            }

            // HasSettings ignores the migration section, so an old file holding nothing but a
            // stamp discards nothing and gives no reset warning.
            bool discardContracted = schemaVersion < OldestMigratedSchemaVersion && HasSettings(values);

            int converted = 0;
            int removed = 0;
            if (discardContracted)
            {
                HashSet<string> contractedSections = ContractedSectionNames();
                removed += RemoveWhere(values, definition => contractedSections.Contains(definition.Section));
            }

            // The steps are cumulative. A v16 file passes through every step from 17 up to the
            // current version.
            if (schemaVersion < 17)
            {
                removed += RemoveWhere(values, definition => IsRetired(RetiredInSchema17, definition));
            }

            if (schemaVersion < 18)
            {
                removed += RemoveWhere(values, definition => IsRetired(RetiredInSchema18, definition));
            }

            if (schemaVersion < 19)
            {
                removed += RemoveWhere(values, definition => IsRetired(RetiredInSchema19, definition));
            }

            // Conversion must run before this step's removal, because it reads the very keys that
            // are then retired.
            if (schemaVersion < 20)
            {
                converted = ConvertLegacyEffectSettings(values);
                removed += RemoveWhere(values, definition => IsRetired(RetiredInSchema20, definition));
            }

            if (schemaVersion < 21)
            {
                removed += RemoveWhere(values, definition => IsRetired(RetiredInSchema21, definition));
            }

            if (schemaVersion < 22)
            {
                removed += RemoveWhere(values, definition => IsRetired(RetiredInSchema22, definition));
            }

            // Escalations are retuned only for files older than v23, so later edits to them are
            // never touched.
            if (schemaVersion < 23)
            {
                converted += RetuneEscalations(values);
            }

            // At this point the condition is always true because of the early return, so the
            // payload retune runs on every migration.
            if (schemaVersion < CurrentSchemaVersion)
            {
                converted += RetunePayloadSpeeds(values);
            }

            // The version is stamped before the write, so the next start sees the current version
            // and returns early.
            ConfigValuesFile.StampSchemaVersion(values, MigrationSection, MigrationVersionKey, CurrentSchemaVersion);
            // The returned backup path is reported only in the discard warning.
            string backup = ConfigValuesFile.WriteAtomic(configPath, values, ConfigHeader, CurrentSchemaVersion);
            if (discardContracted)
            {
                log.LogWarning($"Contracted config schema v{schemaVersion} is older than v{OldestMigratedSchemaVersion} " +
                    "and is not migrated; Contracted settings reset to defaults. Backup: " + backup);
            }

            // Reloading makes BepInEx's in-memory ConfigFile pick up the rewritten values.
            config.Reload();
            log.LogInfo($"Completed config schema v{schemaVersion} -> v{CurrentSchemaVersion} migration: " +
                $"converted={converted}, removed={removed}.");
        }

        private static int ConvertLegacyEffectSettings(Dictionary<ConfigDefinition, string> values)
        {
            // New keys are staged in a separate map, because values cannot be modified while it is
            // being enumerated.
            var targets = new Dictionary<ConfigDefinition, string>();
            foreach (KeyValuePair<ConfigDefinition, string> item in values)
            {
                // A single legacy risk table feeds both the reward and penalty effect tables with
                // the same converted string.
                if (item.Key.Section == "Contracts" && item.Key.Key == "Reward And Penalty Percent By Risk")
                {
                    string converted = ConvertLegacyTierPercentages(item.Value);
                    targets[new ConfigDefinition("Contracts", "Reward Effects By Risk")] = converted;
                    targets[new ConfigDefinition("Contracts", "Penalty Effects By Risk")] = converted;
                    continue;
                }

                string targetKey;
                // Override keys match in any section. The converted key keeps the section it came
                // from.
                if (item.Key.Key == "Reward Percent Override")
                {
                    targetKey = "Reward Effects Override";
                }
                else if (item.Key.Key == "Failure Penalty Percent Override")
                {
                    targetKey = "Penalty Effects Override";
                }
                else
                {
                    continue;
                }

                // An unparsable or negative override produces no target, but the old key is still
                // removed afterwards. For example, "30" becomes "quota_percent:30" and "0" becomes
                // "none".
                if (int.TryParse(item.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int percent) && percent >= 0)
                {
                    targets[new ConfigDefinition(item.Key.Section, targetKey)] = FormatQuotaEffect(percent);
                }
            }

            int converterWins = 0;
            foreach (KeyValuePair<ConfigDefinition, string> target in targets)
            {
                // A new-style key already in the file wins over the conversion. Only added keys
                // are counted.
                if (!values.ContainsKey(target.Key))
                {
                    values.Add(target.Key, target.Value);
                    converterWins++;
                }
            }

            return converterWins;
        }

        // Congregation is switched off whenever its setting is present and not already false. The weights move to
        // 0.90 clear / 0.05 / 0.05 / 0.05 only when every weight present still holds the shipped v22 default;
        // if any of them was changed, all weights are left as they are.
        private static int RetuneEscalations(Dictionary<ConfigDefinition, string> values)
        {
            int changed = 0;
            var congregation = new ConfigDefinition("Escalations", "Congregation Enabled");
            // A present value that is not "false" in any case, such as "True" or "yes", is
            // switched off. A missing setting is not added.
            if (values.TryGetValue(congregation, out string enabled) && !string.Equals(enabled, bool.FalseString, StringComparison.OrdinalIgnoreCase))
            {
                values[congregation] = bool.FalseString.ToLower(CultureInfo.InvariantCulture);
                changed++;
            }

            // Any present weight that fails to parse or differs from its old default stops the
            // retune. The returned count still includes the Congregation change. Absent weights do
            // not block it.
            foreach ((string definition, float oldDefault, float newDefault) in EscalationWeights)
            {
                if (values.TryGetValue(new ConfigDefinition("Escalations", definition), out string value)
                    && (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedValue)
                        || parsedValue != oldDefault))
                {
                    return changed;
                }
            }

            // Only keys present in the file are rewritten. For example, 0.55 becomes "0.9".
            foreach ((string definition, _, float newDefault) in EscalationWeights)
            {
                var retunedKey = new ConfigDefinition("Escalations", definition);
                if (values.ContainsKey(retunedKey))
                {
                    values[retunedKey] = newDefault.ToString(CultureInfo.InvariantCulture);
                    changed++;
                }
            }

            return changed;
        }

        private static int RetunePayloadSpeeds(Dictionary<ConfigDefinition, string> values)
        {
            int changed = 0;
            // Unlike the escalation weights, each speed is checked on its own. For example, 0.45
            // becomes 0.65, while a user's 0.5 is left alone.
            foreach ((string definition, float oldDefault, float newDefault) in PayloadSpeeds)
            {
                var key = new ConfigDefinition("Payload", definition);
                if (values.TryGetValue(key, out string value)
                    && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedValue)
                    && parsedValue == oldDefault)
                {
                    values[key] = newDefault.ToString(CultureInfo.InvariantCulture);
                    changed++;
                }
            }

            return changed;
        }

        // Turns "S=40, A=30; ..." into per-grade quota effects; an unreadable list falls back to a 25% quota effect.
        private static string ConvertLegacyTierPercentages(string text)
        {
            // Entries are split on both ',' and ';'. "S=40, A=30" yields "S=40" and " A=30";
            // Integer style accepts the surrounding spaces, giving
            // "S=quota_percent:40;A=quota_percent:30".
            var entries = new List<string>();
            foreach (string part in (text ?? string.Empty).Split(',', ';'))
            {
                int separator = part.IndexOf('=');
                if (separator < 0
                    || !int.TryParse(part.Substring(separator + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int percent))
                {
                    continue;
                }

                // The grade is the first S, A, B, C or D found before '=', in any case. For "Tier
                // B=10" the grade is B; a part with no grade letter is dropped.
                for (int i = 0; i < separator; i++)
                {
                    char grade = char.ToUpperInvariant(part[i]);
                    if ("SABCD".IndexOf(grade) >= 0)
                    {
                        // Negative percentages are clamped to 0 and therefore become "none".
                        entries.Add(grade + "=" + FormatQuotaEffect(Math.Max(0, percent)));
                        break;
                    }
                }
            }

            // The fallback also covers null or empty input, since splitting an empty string gives
            // one part with no '='.
            return entries.Count != 0 ? string.Join(";", entries) : "quota_percent:25";
        }

        private static string FormatQuotaEffect(int percent)
        {
            if (percent == 0)
            {
                return "none";
            }

            // Percentages above 100 are capped, so 150 becomes "quota_percent:100".
            return "quota_percent:" + Math.Min(100, percent).ToString(CultureInfo.InvariantCulture);
        }

        private static bool HasSettings(Dictionary<ConfigDefinition, string> values)
        {
            foreach (ConfigDefinition definition in values.Keys)
            {
                if (definition.Section != MigrationSection)
                {
                    return true;
                }
            }

            return false;
        }

        private static HashSet<string> ContractedSectionNames()
        {
            // "Company Stash Loot" is added by name in addition to the section constants read from
            // ContractedConfigSections.
            var sections = new HashSet<string>(StringComparer.Ordinal) { "Company Stash Loot" };
            foreach (FieldInfo field in typeof(ContractedConfigSections).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                // Only compile-time string constants are collected. Static readonly strings are
                // not literal and are skipped.
                if (field.IsLiteral && field.FieldType == typeof(string))
                {
                    sections.Add((string)field.GetRawConstantValue());
                }
            }

            return sections;
        }

        // A null section or key matches any value.
        private static bool IsRetired((string Section, string Key)[] table, ConfigDefinition definition)
        {
            // A match on any row retires the definition. A row with both parts null would match
            // every key.
            foreach ((string section, string key) in table)
            {
                if ((section == null || definition.Section == section) && (key == null || definition.Key == key))
                {
                    return true;
                }
            }

            return false;
        }

        private static int RemoveWhere(Dictionary<ConfigDefinition, string> values, Func<ConfigDefinition, bool> remove)
        {
            // Keys are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating its Keys throws.
            var doomed = new List<ConfigDefinition>();
            foreach (ConfigDefinition definition in values.Keys)
            {
                if (remove(definition))
                {
                    doomed.Add(definition);
                }
            }

            foreach (ConfigDefinition definition in doomed)
            {
                values.Remove(definition);
            }

            // Returns the number of keys removed, which feeds the removed total in the completion
            // log.
            return doomed.Count;
        }
    }
}
