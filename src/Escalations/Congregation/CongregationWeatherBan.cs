using TelviVia.Contracts._Shared;

namespace TelviVia.Escalations.Congregation;

/// <summary>
/// Weather banning for cult search escalations (the congregation ceremony).
/// Deny-only: a banned weather on either the level or the day zeroes the weight;
/// otherwise the configured weight is clamped to [0, 1].
/// </summary>
internal static class CongregationWeatherBan
{
    /// <summary>Weathers banned when no setting is available.</summary>
    internal const string DefaultBannedWeathers = "Flooded";

    internal static bool IsBanned(string bannedList, string levelWeatherName, string timeOfDayWeatherName)
    {
        // Either weather alone is enough; a null name is passed straight to the matcher.
        return WeatherNameMatch.ListMatches(bannedList, levelWeatherName) ||
            WeatherNameMatch.ListMatches(bannedList, timeOfDayWeatherName);
    }

    internal static float EffectiveWeight(
        float configuredWeight, string bannedList, string levelWeatherName, string timeOfDayWeatherName)
    {
        if (IsBanned(bannedList, levelWeatherName, timeOfDayWeatherName))
        {
            return 0f;
        }

        // Example: -0.2 gives 0, 1.7 gives 1, 0.4 stays 0.4.
        if (configuredWeight < 0f)
        {
            return 0f;
        }

        return configuredWeight > 1f ? 1f : configuredWeight;
    }
}
