using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TelviVia.Core;
using UnityEngine;

namespace TelviVia.Contracts._Shared;

// A plain config entry whose value is a per-risk-tier table, e.g. "C=5,B=8,A=12,S=20":
// For reads the tier's value live, clamped to the bound's min and max.
// Behaviour the consuming Contracts rely on:
// - The value parses once per distinct configured string, so a contract's per-tick read
//   never re-parses.
// - An unrecognised tier letter falls back to the C row, and a table without a usable row
//   reads the built-in default, so a half-edited entry still runs.
internal sealed class RiskTierTable<T> where T : struct
{
    private readonly ConfigEntry<string> _entry;
    private readonly Dictionary<char, T> _defaults;
    private readonly T _min;
    private readonly T _max;
    private readonly Func<string, Dictionary<char, T>> _parse;
    private readonly Func<T, T, T, T> _clamp;

    private string _cachedRaw;
    private Dictionary<char, T> _cached;

    internal RiskTierTable(
        ConfigFile config, string section, string key, string defaultTable,
        T min, T max, string description,
        Func<string, Dictionary<char, T>> parse, Func<T, T, T, T> clamp)
    {
        _parse = parse;
        _clamp = clamp;
        _min = min;
        _max = max;
        _defaults = parse(defaultTable);
        _entry = config.Bind(
            section, key,
            defaultTable,
            description + " Moon risk tiers, format: " + defaultTable + ".");
    }

    /// <summary>
    /// Lookup order is configured tier, configured C, default tier, default C, then min. The result
    /// is always clamped, so the min fallback always holds. For example, with min 1 and max 10, a
    /// configured 20 reads 10.
    /// </summary>
    internal T For(char risk)
    {
        string raw = _entry.Value ?? string.Empty;
        if (raw != _cachedRaw)
        {
            _cached = _parse(raw);
            _cachedRaw = raw;
        }
        return _clamp(Resolve(_cached, risk, () => Resolve(_defaults, risk, () => _min)), _min, _max);
    }

    /// <summary>
    /// The view defers to For, so each read sees the live config value.
    /// </summary>
    internal DerivedSetting<T> View(char risk)
    {
        return new DerivedSetting<T>(() => For(risk));
    }

    // An unrecognised letter reads the C row, and a table missing it reads the fallback.
    private static T Resolve(Dictionary<char, T> map, char risk, Func<T> fallback)
    {
        char normal = char.ToUpperInvariant(risk);
        if (map != null)
        {
            if (map.TryGetValue(normal, out T value)) { return value; }
            if (map.TryGetValue('C', out T safe)) { return safe; }
        }
        return fallback();
    }
}

// Int and float bindings, clamped with Mathf.Clamp.
internal static class RiskTierTable
{
    internal static RiskTierTable<int> BindInt(
        ConfigFile config, string section, string key, string defaultTable, int min, int max, string description)
    {
        return new RiskTierTable<int>(
            config, section, key, defaultTable, min, max, description,
            ContractConfigRules.ParseTierIntMap, (v, lo, hi) => Mathf.Clamp(v, lo, hi));
    }

    internal static RiskTierTable<float> BindFloat(
        ConfigFile config, string section, string key, string defaultTable, float min, float max, string description)
    {
        return new RiskTierTable<float>(
            config, section, key, defaultTable, min, max, description,
            ContractConfigRules.ParseTierFloatMap, (v, lo, hi) => Mathf.Clamp(v, lo, hi));
    }
}
