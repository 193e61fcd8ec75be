using System;
using UnityEngine;

namespace TelviVia.Escalations.Congregation
{
    /// <summary>
    /// One ceremony sound's gain over real distance, given as keys that run
    /// from 0 m to the sound's max distance with non-increasing gain.
    /// </summary>
    internal sealed class CongregationAudioProfile
    {
        private readonly float[] _meters;
        private readonly float[] _gains;

        internal CongregationAudioProfile(float volume, float maxDistance, float[] meters, float[] gains)
        {
            // The key arrays are copied after these checks, so the caller's arrays can change
            // later without affecting the profile.
            if (meters == null || gains == null || meters.Length < 2 || meters.Length != gains.Length)
            {
                throw new ArgumentException("A ceremony audio profile needs at least two keys with one gain each.");
            }

            // The last key must equal maxDistance exactly, so a positive max distance is enforced
            // and KeyTime never divides by zero.
            if (meters[0] != 0f || meters[meters.Length - 1] != maxDistance)
            {
                throw new ArgumentException("A ceremony audio profile must run from 0 m to its max distance.");
            }

            for (int i = 0; i < meters.Length; i++)
            {
                if (gains[i] < 0f || gains[i] > 1f)
                {
                    throw new ArgumentException("A ceremony audio gain must lie in [0, 1].");
                }

                if (i > 0 && (meters[i] <= meters[i - 1] || gains[i] > gains[i - 1]))
                {
                    throw new ArgumentException("Ceremony audio keys must be strictly increasing in distance and non-increasing in gain.");
                }
            }

            Volume = volume;
            MaxDistance = maxDistance;
            _meters = (float[])meters.Clone();
            _gains = (float[])gains.Clone();
        }

        internal float Volume { get; }

        // Metres of the final key.
        internal float MaxDistance { get; }

        internal int KeyCount { get { return _meters.Length; } }

        // Unity curves live on normalized distance against the source's
        // maxDistance, so the metre keys convert with the same divisor.
        internal float KeyTime(int i) { return _meters[i] / MaxDistance; }
        internal float KeyValue(int i) { return _gains[i]; }

        // Neighbour secants as tangents; a non-increasing gain stays
        // non-increasing under them.
        internal float InTangent(int i) { return i == 0 ? 0f : Slope(i - 1); }
        internal float OutTangent(int i) { return i == _meters.Length - 1 ? 0f : Slope(i); }

        internal float GainAt(float meters)
        {
            // Distances before the first key or past the last are clamped to the end gains.
            if (meters <= _meters[0])
            {
                return _gains[0];
            }

            int last = _meters.Length - 1;
            if (meters >= _meters[last])
            {
                return _gains[last];
            }

            int j = 0;
            while (meters > _meters[j + 1])
            {
                j++;
            }

            // Linear interpolation between the two keys around the distance. For the horn at 90 m,
            // the result is 1 + (0.7 − 1) × 0.5 = 0.85.
            float f = (meters - _meters[j]) / (_meters[j + 1] - _meters[j]);
            return _gains[j] + ((_gains[j + 1] - _gains[j]) * f);
        }

        private float Slope(int i)
        {
            return (_gains[i + 1] - _gains[i]) / (KeyTime(i + 1) - KeyTime(i));
        }
    }

    internal static class CongregationAudioMix
    {
        // Chant volume of a single voice (see ChantVolumeFor).
        internal const float ChantSingerVolume = 0.6f;

        // Peak of the cleaned tribal loop.
        internal const float TribalLoopPeak = 0.492f;

        // Total chant volume a circle of singers shares.
        internal const float ChantChoirCap = 2f;

        // One voice keeps the singer volume. A larger circle shares the choir
        // cap between its voices, each still capped at the singer volume.
        internal static float ChantVolumeFor(int singers)
        {
            // One or two singers get 0.6 each. Four get 2 / 4 = 0.5 each. A zero or negative count
            // is treated as one singer.
            return Math.Min(ChantSingerVolume, ChantChoirCap / Math.Max(1, singers));
        }

        // Linear amplitudes normalised to 1.0 at the close edge. The drum
        // carries farthest after the horn; the chant is close-range.
        internal static readonly CongregationAudioProfile Horn = new CongregationAudioProfile(
            1f,
            500f,
            new float[] { 0f, 30f, 150f, 300f, 450f, 500f },
            new float[] { 1f, 1f, 0.7f, 0.4f, 0.2f, 0.15f });

        internal static readonly CongregationAudioProfile Drum = new CongregationAudioProfile(
            1f,
            250f,
            new float[] { 0f, 15f, 80f, 180f, 250f },
            new float[] { 1f, 1f, 0.6f, 0.22f, 0f });

        internal static readonly CongregationAudioProfile Chant = new CongregationAudioProfile(
            ChantSingerVolume,
            100f,
            new float[] { 0f, 6f, 30f, 70f, 100f },
            new float[] { 1f, 1f, 0.5f, 0.15f, 0f });
    }
}
