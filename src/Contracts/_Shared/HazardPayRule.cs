using System;
using System.Globalization;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// Pure rule half of the hazard pay: completing an accepted contract pays an extra
/// percent on the credit grant, per the per-weather percent config, and only while
/// quota math is enabled.
/// </summary>
internal static class HazardPayRule
{
    private static readonly char[] EntrySeparators = [',', ';'];

    /// <summary>
    /// True when the grant should carry the hazard-pay bonus: an accepted contract,
    /// a completed one, and quota math on.
    /// </summary>
    internal static bool Pays(bool hasContract, bool completed, bool quotaMathOn)
    {
        return hasContract && completed && quotaMathOn;
    }

    /// <summary>
    /// Resolves the first "Weather=Percent" entry that matches the weather name and
    /// parses. Unmatched weather or no parsable percent => no bonus (never an exception).
    /// Percent clamped to 0..100; a non-positive percent pays no bonus.
    /// </summary>
    internal static bool TryGetPercent(
        string config,
        string weatherName,
        out int percent,
        out string configuredName)
    {
        percent = 0;
        configuredName = string.Empty;
        if (string.IsNullOrEmpty(config))
        {
            return false;
        }

        string[] entries = config.Split(EntrySeparators, StringSplitOptions.RemoveEmptyEntries);
        foreach (string entry in entries)
        {
            int split = entry.IndexOf('=');
            // Skips entries with no name before "=" or nothing after it.
            if (split <= 0 || split >= entry.Length - 1)
            {
                continue;
            }

            string entryName = entry.Substring(0, split).Trim();
            string entryPercent = entry.Substring(split + 1).Trim();
            // Later entries for the same weather are used only when earlier ones fail to parse.
            if (!WeatherNameMatch.Matches(weatherName, entryName))
            {
                continue;
            }

            // Invariant culture keeps parsing the same under any system locale.
            if (!int.TryParse(entryPercent, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedPercent))
            {
                continue;
            }

            percent = Math.Max(0, Math.Min(parsedPercent, 100));
            configuredName = entryName;
            // A matching entry of 0 or less stops the search and pays nothing.
            return percent > 0;
        }

        return false;
    }
}
