using System;
using System.Reflection;
using ZENRIRIXCore.Interop;

namespace TelviVia.Contracts._Shared
{
    /// <summary>
    /// Watches the moon's weather while the contract card shows and posts a belt alert when it
    /// changes mid-round. Weather names come from WeatherRegistry when it is installed, so modded
    /// weathers read by their own names.
    /// </summary>
    internal static class WeatherChangeAlerts
    {
        private const float AlertSeconds = 6f;

        private static bool _sampled;
        private static LevelWeatherType _last;

        private static bool _registryLooked;
        private static MethodInfo _getWeather;

        internal static void Reset()
        {
            _sampled = false;
        }

        // The first reading after a reset only records the weather; later changes post an alert.
        internal static void Sample()
        {
            StartOfRound start = StartOfRound.Instance;
            TimeOfDay time = TimeOfDay.Instance;
            if (start == null || time == null || start.inShipPhase)
            {
                _sampled = false;
                return;
            }

            LevelWeatherType weather = time.currentLevelWeather;
            if (!_sampled)
            {
                _sampled = true;
                _last = weather;
                return;
            }
            if (weather == _last)
            {
                return;
            }

            _last = weather;
            if (weather == LevelWeatherType.None)
            {
                ContractHudAlerts.Post("WEATHER CLEARED", AlertSeconds);
                return;
            }
            string name = TryGetRegistryName(weather);
            ContractHudAlerts.Post(
                "WEATHER CHANGED · " + (string.IsNullOrWhiteSpace(name) ? weather.ToString() : name).ToUpperInvariant(),
                AlertSeconds);
        }

        /// <summary>
        /// The weather's WeatherRegistry name; null when WeatherRegistry is not installed or has no
        /// entry for it.
        /// </summary>
        internal static string TryGetRegistryName(LevelWeatherType weather)
        {
            if (!_registryLooked)
            {
                _registryLooked = true;
                _getWeather = TypeLookup.Find("WeatherRegistry.WeatherManager")?.GetMethod(
                    "GetWeather", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(LevelWeatherType) }, null);
            }
            if (_getWeather == null)
            {
                return null;
            }

            try
            {
                object entry = _getWeather.Invoke(null, new object[] { weather });
                if (entry == null)
                {
                    return null;
                }
                Type type = entry.GetType();
                object name = type.GetProperty("Name")?.GetValue(entry) ?? type.GetField("Name")?.GetValue(entry);
                return name as string;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
