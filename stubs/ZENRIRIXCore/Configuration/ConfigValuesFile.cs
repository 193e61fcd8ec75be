// Stands in for the ZENRIRIXCore shared library: reads and rewrites a BepInEx config file as plain section/key/value text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;

namespace ZENRIRIXCore.Configuration
{
    public static class ConfigValuesFile
    {
        /// <summary>Every "key = value" under its [section]; a missing file reads as empty. Later duplicates win.</summary>
        public static Dictionary<ConfigDefinition, string> Read(string path)
        {
            var values = new Dictionary<ConfigDefinition, string>();
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return values;
            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals <= 0) continue;
                string key = line.Substring(0, equals).Trim();
                ConfigDefinition definition;
                try
                {
                    definition = new ConfigDefinition(section, key);
                }
                catch (ArgumentException)
                {
                    // A section or key the loader itself would refuse is not carried over.
                    continue;
                }
                values[definition] = line.Substring(equals + 1).Trim();
            }
            return values;
        }

        /// <summary>The stored schema number; 0 when absent or not a whole number.</summary>
        public static int ReadSchemaVersion(Dictionary<ConfigDefinition, string> values, string section, string key)
        {
            if (values == null || !values.TryGetValue(new ConfigDefinition(section, key), out string text)) return 0;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int version) ? version : 0;
        }

        public static void StampSchemaVersion(Dictionary<ConfigDefinition, string> values, string section, string key, int version)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            values[new ConfigDefinition(section, key)] = version.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes the values grouped by section under the header, through a temporary file that
        /// replaces the original. The previous file is kept as a backup first; its path is
        /// returned (empty when there was no previous file).
        /// </summary>
        public static string WriteAtomic(string path, Dictionary<ConfigDefinition, string> values, string header, int schemaVersion)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("A path is required.", nameof(path));
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            var sections = new SortedDictionary<string, List<KeyValuePair<string, string>>>(StringComparer.Ordinal);
            if (values != null)
            {
                foreach (KeyValuePair<ConfigDefinition, string> value in values)
                {
                    if (!sections.TryGetValue(value.Key.Section, out List<KeyValuePair<string, string>> rows))
                    {
                        rows = new List<KeyValuePair<string, string>>();
                        sections.Add(value.Key.Section, rows);
                    }
                    rows.Add(new KeyValuePair<string, string>(value.Key.Key, value.Value ?? string.Empty));
                }
            }

            var text = new StringBuilder();
            if (!string.IsNullOrEmpty(header)) text.AppendLine(header);
            text.AppendLine("## Config schema " + schemaVersion.ToString(CultureInfo.InvariantCulture));
            foreach (KeyValuePair<string, List<KeyValuePair<string, string>>> section in sections)
            {
                text.AppendLine();
                text.AppendLine("[" + section.Key + "]");
                foreach (KeyValuePair<string, string> row in section.Value) text.AppendLine(row.Key + " = " + row.Value);
            }

            string backup = string.Empty;
            if (File.Exists(path))
            {
                backup = path + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".bak";
                File.Copy(path, backup, true);
            }
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, text.ToString(), new UTF8Encoding(true));
            if (File.Exists(path)) File.Delete(path);
            File.Move(temporary, path);
            return backup;
        }
    }
}
