using System;

namespace TelviVia.Escalations.Congregation
{
    internal struct CongregationProgressSettings
    {
        internal float RedPrayThreshold;
        internal float AllPrayThreshold;
        internal float BeatProgress;
        internal float PrayLoopProgress;
        internal float AllPresentProgressPerSecond;
        internal float StallRuinSeconds;
        internal float SpeedUpEtaSeconds;
        internal float SpeedUpProgress;

        internal static CongregationProgressSettings Default
        {
            get
            {
                return new CongregationProgressSettings
                {
                    RedPrayThreshold = 33f,
                    AllPrayThreshold = 66f,
                    BeatProgress = 1f,
                    PrayLoopProgress = 1f,
                    AllPresentProgressPerSecond = 0.2f,
                    StallRuinSeconds = 120f,
                    SpeedUpEtaSeconds = 30f,
                    SpeedUpProgress = 85f
                };
            }
        }
    }

    // The congregation's summoning meter, pure and testable. Drum beats, accumulated prayer time and
    // full attendance advance it through the red-prayer, all-prayer and summon stages; a stare pauses it.
    internal sealed class CongregationProgress
    {
        /// <summary>
        /// These values mirror CongregationProgressSettings.Default. Changing one here does not
        /// change the settings default.
        /// </summary>
        internal const float DefaultRedPrayThreshold = 33f;
        internal const float DefaultAllPrayThreshold = 66f;
        internal const float SummonThreshold = 100f;
        internal const float DefaultBeatProgress = 1f;
        internal const float DefaultPrayLoopProgress = 1f;
        internal const float DefaultAllPresentProgressPerSecond = 0.2f;
        internal const float DefaultStallRuinSeconds = 120f;
        internal const float DefaultSpeedUpEtaSeconds = 30f;
        internal const float DefaultSpeedUpProgress = 85f;
        internal const float DefaultDrumSpeedUpTempo = 1.12f;
        internal const float DefaultDrumSpeedUpRampSeconds = 5f;
        // Prayer time accumulates as dt x praying congregants; every 4 s banks one prayer loop.
        internal const float PrayLoopSeconds = 4f;
        internal const double DrumBeatSeconds = 2d;
        internal const double LoopEntrySeconds = 11.6;
        internal const double BlowsSeconds = 11.98;
        // Rates are an exponential trailing average (time constant 10 s).
        internal const float RateWindowSeconds = 10f;
        // Arrival budget: path length at 1.65 m/s, x1.5 slack, + 20 s, clamped to 45-150 s.
        internal const float ArrivalTravelSpeed = 1.65f;
        internal const float ArrivalPathSlack = 1.5f;
        internal const float ArrivalExtraSeconds = 20f;
        internal const float MinArrivalTimeoutSeconds = 45f;
        internal const float MaxArrivalTimeoutSeconds = 150f;

        internal const int StageDrumming = 0;
        internal const int StageRedPray = 1;
        internal const int StageAllPray = 2;
        internal const int StageSummon = 3;

        private readonly CongregationProgressSettings _settings;
        /// <summary>
        /// This holds prayer time not yet banked as a loop. It always stays below PrayLoopSeconds
        /// after each Advance.
        /// </summary>
        private float _prayerSeconds;

        internal CongregationProgress(CongregationProgressSettings settings)
        {
            _settings = settings;
        }

        internal float Progress { get; private set; }
        internal int Stage { get; private set; }
        internal float SecondsWithoutProgress { get; private set; }

        // Trailing-average progress rate (% per second).
        internal float Rate { get; private set; }

        // Set once the meter reaches the speed-up progress or its ETA drops to the speed-up target.
        // Latches: once pressing, it presses.
        internal bool SpeedUp { get; private set; }

        /// <summary>
        /// The stall check is off once the meter reaches the summon stage. Only the earlier stages
        /// can stall.
        /// </summary>
        internal bool Stalled
        {
            get
            {
                return Stage < StageSummon &&
                       SecondsWithoutProgress >= _settings.StallRuinSeconds;
            }
        }

        internal int Percent
        {
            get
            {
                // Percent floors the value and clamps it to 0-100. For example, a progress of 65.9
                // shows as 65.
                return Math.Max(0, Math.Min(100, (int)Math.Floor(Progress)));
            }
        }

        internal float EtaSeconds
        {
            get
            {
                // The rate floor of 0.0001 avoids dividing by zero. A stopped meter reports an
                // infinite ETA, so it never triggers the ETA speed-up.
                return Progress >= SummonThreshold
                    ? 0f
                    : (Rate > 0.0001f ? (SummonThreshold - Progress) / Rate : float.PositiveInfinity);
            }
        }

        // One detection tick: `beatsThisTick` drum beats landed, `prayingCount` congregants prayed
        // this tick, `allPresent` every congregant prayed, `staring` pauses the meter. Returns the
        // number of stages advanced so the caller can fire the matching notices exactly once.
        internal int Advance(float dt, int beatsThisTick, int prayingCount, bool allPresent, bool staring)
        {
            if (dt <= 0f || Stage >= StageSummon)
            {
                return 0;
            }

            // A stare returns before the stall timer and the rate update, so a stare counts
            // neither as stalling nor as a zero-rate sample.
            if (staring)
            {
                return 0;
            }

            var gain = Math.Max(0, beatsThisTick) * _settings.BeatProgress;
            // Prayer time is measured in congregant-seconds. For example, 3 praying for 2 s adds 6
            // s, which banks one loop and carries 2 s over.
            _prayerSeconds += dt * Math.Max(0, prayingCount);
            if (_prayerSeconds >= PrayLoopSeconds)
            {
                var loops = (int)(_prayerSeconds / PrayLoopSeconds);
                _prayerSeconds -= loops * PrayLoopSeconds;
                gain += loops * _settings.PrayLoopProgress;
            }

            if (allPresent)
            {
                gain += _settings.AllPresentProgressPerSecond * dt;
            }

            // Progress is capped at the summon threshold, so the meter never exceeds 100.
            Progress = Math.Min(SummonThreshold, Progress + gain);

            SecondsWithoutProgress = gain > 0f ? 0f : SecondsWithoutProgress + dt;
            // Trailing average: ~63 % of any step lands within the 10 s window.
            var blend = 1f - (float)Math.Exp(-dt / RateWindowSeconds);
            // Dividing gain by dt is safe because dt > 0 is guaranteed above. For example, a gain
            // of 1 over 0.5 s samples a rate of 2 %/s.
            Rate += (gain / dt - Rate) * blend;
            if (!SpeedUp)
            {
                if (Progress >= _settings.SpeedUpProgress || EtaSeconds <= _settings.SpeedUpEtaSeconds)
                {
                    SpeedUp = true;
                }
            }

            var before = Stage;
            // The loop can cross several stages in one tick, and the return value counts them all.
            // For example, jumping from 30 to 70 returns 2.
            while (Stage < StageSummon && Progress >= Threshold(Stage + 1))
            {
                Stage++;
            }

            return Stage - before;
        }

        internal float Threshold(int stage)
        {
            switch (stage)
            {
                case StageRedPray:
                    return _settings.RedPrayThreshold;
                case StageAllPray:
                    return _settings.AllPrayThreshold;
                case StageSummon:
                    return SummonThreshold;
                default:
                    // Stage 0 and any unknown stage have a threshold of 0.
                    return 0f;
            }
        }

        // Drum tempo: 1.0x until `rampStart`, then eased linearly to `fastTempo` over `rampSeconds`.
        // rampStart < 0 = 1.0x forever.
        internal static float DrumTempoAt(double time, double rampStart, float fastTempo, float rampSeconds)
        {
            if (rampStart < 0d || time <= rampStart)
            {
                return 1f;
            }

            if (rampSeconds <= 0f)
            {
                return fastTempo;
            }

            // For example, with a 1.12x target and a 5 s ramp, 2.5 s into the ramp the tempo is
            // 1.06x.
            var fraction = Math.Min(1d, (time - rampStart) / rampSeconds);
            return (float)(1d + ((fastTempo - 1d) * fraction));
        }

        // Drum content time elapsed in [loopStart, time]: integrates the tempo warp.
        internal static double DrumContentSeconds(double loopStart, double time, double rampStart,
            float fastTempo, float rampSeconds)
        {
            if (time <= loopStart)
            {
                return 0d;
            }

            return TempoIntegral(time, rampStart, fastTempo, rampSeconds) -
                   TempoIntegral(loopStart, rampStart, fastTempo, rampSeconds);
        }

        // Beats due since `loopStart`, one per 2 s of content time; beat 1 lands at onset.
        internal static int BeatsDue(double loopStart, double time, double rampStart, float fastTempo,
            float rampSeconds)
        {
            return loopStart < 0d || time < loopStart
                ? 0
                : (int)Math.Floor(DrumContentSeconds(loopStart, time, rampStart, fastTempo, rampSeconds) / DrumBeatSeconds + 1e-06) + 1;
        }

        // The gather's arrival budget from the longest measured path.
        internal static float ArrivalTimeoutSeconds(float longestPathMetres)
        {
            // For example, a 60 m path gives 60 / 1.65 * 1.5 + 20, about 74.5 s. Paths beyond
            // about 118 m hit the 150 s cap.
            var seconds = (Math.Max(0f, longestPathMetres) / ArrivalTravelSpeed * ArrivalPathSlack) + ArrivalExtraSeconds;
            return Math.Max(MinArrivalTimeoutSeconds, Math.Min(MaxArrivalTimeoutSeconds, seconds));
        }

        private static double TempoIntegral(double t, double rampStart, float fastTempo, float rampSeconds)
        {
            if (rampStart < 0d || t <= rampStart)
            {
                return t;
            }

            var extra = fastTempo - 1d;
            var into = t - rampStart;
            if (rampSeconds <= 0f)
            {
                return t + (extra * into);
            }

            if (into <= rampSeconds)
            {
                // During the ramp, tempo rises linearly, so the extra content time is the
                // triangle's area: extra * into² / (2 * rampSeconds).
                return t + (extra * into * into / (2d * rampSeconds));
            }

            // After the ramp, the extra time is half a ramp plus the full-rate tail. For example,
            // at 1.12x with a 5 s ramp, 10 s into the ramp adds 0.12 * 7.5 = 0.9 s.
            return t + (extra * ((rampSeconds * 0.5d) + (into - rampSeconds)));
        }
    }
}
