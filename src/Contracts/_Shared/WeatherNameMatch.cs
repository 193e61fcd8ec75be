/*
 * Compares weather names after normalizing them, so case, spaces, hyphens and underscores do not
 * matter, and accepts either name containing the other. ListMatches applies that test to each item
 * of a comma- or semicolon-separated setting.
 */
namespace TelviVia.Contracts._Shared;

/// <summary>Pure weather-name matching shared by payout and completion ceiling gates.</summary>
internal static class WeatherNameMatch
{
    private static readonly char[] ListSeparators = { ',', ';' };

    /// <summary>True when two weather names name the same condition across naming variants.</summary>
    internal static bool Matches(string? actualName, string? configuredName)
    {
        string actual = Normalize(actualName);
        string configured = Normalize(configuredName);
        if (string.IsNullOrWhiteSpace(actual) || string.IsNullOrWhiteSpace(configured))
            return false;
        // Containment lets "stormy" match a configured "storm"; an empty name on either side never
        // matches.
        return actual == configured
            || actual.Contains(configured)
            || configured.Contains(actual)
            || (actual == "eclipsed" && configured == "eclipse");
    }

    /// <summary>True when any configured comma/semicolon item matches the actual weather.</summary>
    internal static bool ListMatches(string? configuredList, string? actualName)
    {
        if (string.IsNullOrWhiteSpace(configuredList)
            || string.IsNullOrWhiteSpace(actualName))
            return false;
        // Empty items from doubled or trailing separators are removed before matching.
        string[] configured = configuredList!.Split(
            ListSeparators, System.StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < configured.Length; i++)
        {
            if (Matches(actualName, configured[i].Trim()))
                return true;
        }

        return false;
    }

    internal static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        // Example: " Dust-Clouds " and "dust_clouds" both become "dustclouds".
        return value!.Trim().ToLowerInvariant()
            .Replace(" ", string.Empty)
            .Replace("-", string.Empty)
            .Replace("_", string.Empty);
    }
}
