/*
 * Holds the pity timer's delay, blink and repeat times, cleaned up once at construction so later
 * code never sees NaN or negative values.
 */
using System.Linq;

namespace TelviVia.Contracts._Shared {
    internal readonly struct ContractPityTimerSettings {
        internal const float MinBlinkSeconds = 5f;
        internal const float MaxBlinkSeconds = 8f;
        internal readonly float DelaySeconds;
        internal readonly float BlinkSeconds;
        internal readonly float RepeatSeconds;

        internal ContractPityTimerSettings(float delaySeconds, float blinkSeconds, float repeatSeconds) {
            DelaySeconds = NonNegative(delaySeconds);
            // The blink time is clamped to the range 5 to 8 seconds: 12 becomes 8, 2 becomes 5,
            // and NaN becomes 5.
            BlinkSeconds = float.IsNaN(blinkSeconds)
                ? MinBlinkSeconds
                : System.Math.Min(MaxBlinkSeconds, System.Math.Max(MinBlinkSeconds, blinkSeconds));
            RepeatSeconds = NonNegative(repeatSeconds);
        }

        private static float NonNegative(float value)
            => float.IsNaN(value) ? 0f : (value < 0f ? 0f : value);
    }
}
