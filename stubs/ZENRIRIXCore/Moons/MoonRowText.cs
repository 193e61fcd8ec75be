// Stands in for the ZENRIRIXCore shared library: text helpers for moon rows in terminal catalogues.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ZENRIRIXCore.Moons
{
    public static class MoonRowText
    {
        private const string TerminalStuffAssemblyName = "TerminalStuff";

        /// <summary>One moon-name alias with the contract it labels and the caller's payload.</summary>
        public sealed class Candidate<T>
        {
            public Candidate(string alias, string contractName, T payload)
            {
                Alias = alias ?? string.Empty;
                ContractName = contractName ?? string.Empty;
                Payload = payload;
            }

            public string Alias { get; }

            public string ContractName { get; }

            public T Payload { get; }
        }

        /// <summary>Full names of add-on catalogue types that render the moons page themselves; none are known here.</summary>
        public static readonly string[] CatalogueTypeNames = Array.Empty<string>();

        public static Assembly FindTerminalStuffAssembly()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (string.Equals(assembly.GetName().Name, TerminalStuffAssemblyName, StringComparison.OrdinalIgnoreCase)) return assembly;
            }
            return null;
        }

        public static bool IsStringProperty(PropertyInfo property)
        {
            return property != null && property.PropertyType == typeof(string) && property.CanRead;
        }

        /// <summary>Rows whose moon is hidden (blank or only question marks) or is the company building.</summary>
        public static bool IsConcealed(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return true;
            string trimmed = name.Trim();
            return trimmed.Trim('?').Length == 0
                || trimmed.IndexOf("Company", StringComparison.OrdinalIgnoreCase) >= 0
                || trimmed.IndexOf("Gordion", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Where the moon name of a catalogue row starts: after the leading "* " bullet and any
        /// spaces; -1 when the line is not a bulleted row.
        /// </summary>
        public static int FindMoonNameStart(string line)
        {
            if (string.IsNullOrEmpty(line)) return -1;
            int index = 0;
            while (index < line.Length && char.IsWhiteSpace(line[index])) index++;
            if (index >= line.Length || line[index] != '*') return -1;
            index++;
            while (index < line.Length && line[index] == ' ') index++;
            return index < line.Length ? index : -1;
        }

        /// <summary>The alias stands at the name start, ignoring case, and ends at a word boundary.</summary>
        public static bool MatchesAtMoonName(string line, int start, string alias)
        {
            if (line == null || string.IsNullOrEmpty(alias) || start < 0 || start + alias.Length > line.Length) return false;
            if (string.Compare(line, start, alias, 0, alias.Length, StringComparison.OrdinalIgnoreCase) != 0) return false;
            int end = start + alias.Length;
            return end == line.Length || !char.IsLetterOrDigit(line[end]);
        }

        /// <summary>One candidate per alias (the first wins), longest alias first.</summary>
        public static List<Candidate<T>> DedupeLongestFirst<T>(List<Candidate<T>> candidates, StringComparer comparer)
        {
            var seen = new HashSet<string>(comparer ?? StringComparer.Ordinal);
            var kept = new List<Candidate<T>>();
            if (candidates == null) return kept;
            foreach (Candidate<T> candidate in candidates)
            {
                if (candidate != null && seen.Add(candidate.Alias)) kept.Add(candidate);
            }
            // A stable sort, so aliases of equal length keep their order.
            var ordered = new List<KeyValuePair<int, Candidate<T>>>(kept.Count);
            for (int i = 0; i < kept.Count; i++) ordered.Add(new KeyValuePair<int, Candidate<T>>(i, kept[i]));
            ordered.Sort((a, b) =>
            {
                int byLength = b.Value.Alias.Length.CompareTo(a.Value.Alias.Length);
                return byLength != 0 ? byLength : a.Key.CompareTo(b.Key);
            });
            kept.Clear();
            foreach (KeyValuePair<int, Candidate<T>> entry in ordered) kept.Add(entry.Value);
            return kept;
        }
    }
}
