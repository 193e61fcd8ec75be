using TelviVia.Core.Compatibility;
using TelviVia.Bootstrap;
using TelviVia.Contracts._Shared;
using GameNetcodeStuff;
using UnityEngine;

namespace TelviVia.Escalations.Congregation;

/// <summary>
/// Current-weather adapter around <see cref="CongregationWeatherBan"/>.
///
/// Two names are read: the current level's weather and the day's weather.
/// Either name matching the ban is enough.
/// </summary>
internal static class CongregationWeatherGate
{
    /// <summary>True (and the banned name out) when EITHER the level's or the day's
    /// CURRENT weather is banned; otherwise the level's weather name is given out.</summary>
    internal static bool IsCurrentWeatherBanned(out string weatherName)
    {
        // The out values arrive in order banned name, then level name, so levelName holds the
        // banned name here and timeOfDayName holds the level's weather.
        bool banned = TryFindBanned(out string levelName, out string timeOfDayName);
        // Gives the banned name when banned, otherwise the level's weather name.
        weatherName = banned ? levelName : timeOfDayName;
        return banned;
    }

    /// <summary>The weight for the current context: the configured weight clamped
    /// to [0, 1], or 0 when either the level's or the day's weather is banned.</summary>
    internal static float CurrentWeight(float configuredWeight, out string bannedWeatherName)
    {
        // Both names and the list are read once, so the banned name reported and the weight agree.
        ReadNames(out string levelName, out string timeOfDayName);
        string list = BannedList();
        bannedWeatherName = BannedName(list, levelName, timeOfDayName);
        return CongregationWeatherBan.EffectiveWeight(
            configuredWeight, list, levelName, timeOfDayName);
    }

    private static bool TryFindBanned(out string bannedName, out string levelName)
    {
        ReadNames(out levelName, out string timeOfDayName);
        bannedName = BannedName(BannedList(), levelName, timeOfDayName);
        return bannedName != null;
    }

    private static string BannedName(string list, string levelName, string timeOfDayName)
    {
        // The level's weather is checked first and wins when both are banned.
        if (WeatherNameMatch.ListMatches(list, levelName))
        {
            return levelName;
        }

        return WeatherNameMatch.ListMatches(list, timeOfDayName) ? timeOfDayName : null;
    }

    /// <summary>The setting, read live: changing it at runtime changes the next
    /// search. Without a setting the default applies.</summary>
    private static string BannedList() =>
        ContractsBootstrap.CultEscalationBannedWeathers?.Value ??
        CongregationWeatherBan.DefaultBannedWeathers;

    /// <summary>Reads the level's and the day's weather names; null where the
    /// game object is not there.</summary>
    private static void ReadNames(out string levelName, out string timeOfDayName)
    {
        StartOfRound manager = StartOfRound.Instance;
        // Either singleton can be absent, for example outside a round, which yields null names.
        levelName = manager != null && manager.currentLevel != null
            ? NameOf(manager.currentLevel.currentWeather)
            : null;
        TimeOfDay time = TimeOfDay.Instance;
        timeOfDayName = time != null ? NameOf(time.currentLevelWeather) : null;
    }

    /// <summary>Registry name, falling back to the enum name.</summary>
    private static string NameOf(LevelWeatherType weather)
    {
        string name = WeatherChangeAlerts.TryGetRegistryName(weather);
        // A blank registry name falls back to the enum name, for example Flooded.
        return string.IsNullOrWhiteSpace(name) ? weather.ToString() : name;
    }
}
