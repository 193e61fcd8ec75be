// Stands in for the ZENRIRIXCore shared library: reads the constellation mod's config file into constellation-to-moons listings.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace ZENRIRIXCore.Moons
{
    public sealed class ConstellationListing
    {
        public ConstellationListing(string key, List<string> moons)
        {
            Key = key ?? string.Empty;
            Moons = moons ?? new List<string>();
        }

        public string Key { get; }

        public List<string> Moons { get; }
    }

    public static class ConstellationConfigFile
    {
        private const string FileName = "com.github.darmuh.LethalConstellations.cfg";

        public static string FilePath => Path.Combine(Paths.ConfigPath, FileName);

        /// <summary>
        /// Whether the file must be read: when nothing is cached yet or its write time changed.
        /// A missing file reads once (as empty) and again when it appears.
        /// </summary>
        public static bool NeedsRead(bool haveCached, DateTime cachedWriteTimeUtc, out DateTime writeTimeUtc, out bool fileExists)
        {
            string path = FilePath;
            fileExists = File.Exists(path);
            writeTimeUtc = fileExists ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            return !haveCached || writeTimeUtc != cachedWriteTimeUtc;
        }

        /// <summary>
        /// One listing per config section that names moons: the section is the constellation,
        /// its key normalised by the caller, and every comma-separated value of a setting whose
        /// name mentions moons is one moon. A missing file yields nothing.
        /// </summary>
        public static IEnumerable<ConstellationListing> ReadListings(Func<string, string> normalizeKey)
        {
            string path = FilePath;
            if (!File.Exists(path)) yield break;
            string section = null;
            List<string> moons = null;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    if (section != null && moons.Count > 0) yield return Listing(section, moons, normalizeKey);
                    section = line.Substring(1, line.Length - 2).Trim();
                    moons = new List<string>();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (section == null || equals <= 0) continue;
                string key = line.Substring(0, equals).Trim();
                if (key.IndexOf("moon", StringComparison.OrdinalIgnoreCase) < 0) continue;
                foreach (string moon in line.Substring(equals + 1).Split(','))
                {
                    string name = moon.Trim();
                    if (name.Length > 0 && !moons.Contains(name)) moons.Add(name);
                }
            }
            if (section != null && moons.Count > 0) yield return Listing(section, moons, normalizeKey);
        }

        private static ConstellationListing Listing(string section, List<string> moons, Func<string, string> normalizeKey)
        {
            return new ConstellationListing(normalizeKey != null ? normalizeKey(section) : section, moons);
        }
    }
}
