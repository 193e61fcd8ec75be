using System;
using System.Collections.Generic;

namespace TelviVia.Core
{
    /// <summary>
    /// One weighted choice: a name, its selection weight and how many it yields.
    /// </summary>
    internal readonly struct WeightedLootEntry
    {
        internal readonly string Name;
        internal readonly int Weight;
        internal readonly int Count;

        internal WeightedLootEntry(string name, int weight, int count)
        {
            Name = name;
            Weight = weight;
            Count = count;
        }
    }

    /// <summary>
    /// Weighted pools written as "name|weight|count" entries joined by ';'.
    /// </summary>
    internal static class WeightedLootPool
    {
        /// <summary>
        /// Entries without a name or with a weight or count below 1 are reported through rejected
        /// and skipped.
        /// </summary>
        internal static List<WeightedLootEntry> Parse(string pool, Action<string> rejected)
        {
            var entries = new List<WeightedLootEntry>();
            if (string.IsNullOrWhiteSpace(pool))
            {
                return entries;
            }

            foreach (string rawEntry in pool.Split(';'))
            {
                string entry = rawEntry.Trim();
                if (entry.Length == 0)
                {
                    continue;
                }

                string[] parts = entry.Split('|');
                if (parts.Length != 3
                    || parts[0].Trim().Length == 0
                    || !int.TryParse(parts[1].Trim(), out int weight) || weight < 1
                    || !int.TryParse(parts[2].Trim(), out int count) || count < 1)
                {
                    rejected?.Invoke(entry);
                    continue;
                }

                entries.Add(new WeightedLootEntry(parts[0].Trim(), weight, count));
            }

            return entries;
        }

        /// <summary>
        /// The entry a uniform value in [0, 1) lands on, each entry taking a share of the range in
        /// proportion to its weight. Returns 0 when no entry has weight.
        /// </summary>
        internal static int PickIndex(IReadOnlyList<WeightedLootEntry> entries, double unit)
        {
            long total = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                total += Math.Max(0, entries[i].Weight);
            }

            if (total <= 0)
            {
                return 0;
            }

            double target = Math.Min(Math.Max(unit, 0f), 0.9999999f) * total;
            long running = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                running += Math.Max(0, entries[i].Weight);
                if (target < running)
                {
                    return i;
                }
            }

            return entries.Count - 1;
        }
    }
}
