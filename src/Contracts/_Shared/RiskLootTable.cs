using System;
using System.Collections.Generic;
using TelviVia.Core;

namespace TelviVia.Contracts._Shared;

// The per-risk-tier loot tables: one configured string of comma-separated tier=pool
// groups, selecting the pool a round's loot rolls come from by the Contract's risk tier.
//
// Behaviour the consuming Contracts rely on:
// - One Parse per distinct configured string, cached on the value read, so a contract's
//   per-tick loot read never re-parses.
// - An unrecognised tier group falls back to the C table, and a string with no C group
//   falls back to the built-in default table.
// - A group whose pool parses empty is skipped.
internal sealed class RiskLootTable
{
    private readonly Action<string> _rejected;
    private readonly IReadOnlyList<WeightedLootEntry> _defaultEntries;

    private string _cachedRaw;
    private Dictionary<char, List<WeightedLootEntry>> _cached;

    /// <summary>
    /// Only the C group of the default table is kept. A default without a usable C group leaves an
    /// empty fallback list.
    /// </summary>
    internal RiskLootTable(string defaultTable, Action<string> rejected = null)
    {
        _rejected = rejected;
        IReadOnlyList<WeightedLootEntry> fallback = Parse(defaultTable).TryGetValue('C', out List<WeightedLootEntry> defaultC)
            ? defaultC
            : Array.Empty<WeightedLootEntry>();
        _defaultEntries = fallback;
    }

    /// <summary>
    /// A null table is treated as empty and then reads the fallback. The cache holds one string, so
    /// switching between two strings re-parses on each change.
    /// </summary>
    internal IReadOnlyList<WeightedLootEntry> For(string configuredTable, string risk)
    {
        string raw = configuredTable ?? string.Empty;
        if (!string.Equals(raw, _cachedRaw, StringComparison.Ordinal))
        {
            _cached = Parse(raw);
            _cachedRaw = raw;
        }

        if (TryParseTier(risk, out char tier) && _cached.TryGetValue(tier, out List<WeightedLootEntry> entries))
        {
            return entries;
        }
        // An unknown tier, or a known tier with no group, reads the configured C pool, and
        // otherwise the default C pool.
        return _cached.TryGetValue('C', out List<WeightedLootEntry> fallback) ? fallback : _defaultEntries;
    }

    private Dictionary<char, List<WeightedLootEntry>> Parse(string configuredTable)
    {
        var parsed = new Dictionary<char, List<WeightedLootEntry>>();
        if (string.IsNullOrWhiteSpace(configuredTable)) { return parsed; }

        foreach (string rawGroup in configuredTable.Split(','))
        {
            string group = rawGroup.Trim();
            if (group.Length == 0) { continue; }

            int equals = group.IndexOf('=');
            // Rejects a group with no tier before '=', nothing after it, or a tier other than one
            // letter C, B, A or S. For example "S=" and "=x" are reported and skipped.
            if (equals <= 0 || equals == group.Length - 1 || !TryParseTier(group.Substring(0, equals), out char tier))
            {
                _rejected?.Invoke(group);
                continue;
            }

            List<WeightedLootEntry> entries = WeightedLootPool.Parse(group.Substring(equals + 1), _rejected);
            // A repeated tier keeps the last non-empty group.
            if (entries.Count > 0) { parsed[tier] = entries; }
        }
        return parsed;
    }

    private static bool TryParseTier(string risk, out char tier)
    {
        string raw = risk?.Trim();
        // The tier is case-insensitive and trimmed: " b " reads as B.
        tier = raw != null && raw.Length == 1 ? char.ToUpperInvariant(raw[0]) : '\0';
        return tier == 'C' || tier == 'B' || tier == 'A' || tier == 'S';
    }
}
