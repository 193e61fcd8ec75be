namespace TelviVia.Facility.Interior
{
    /// <summary>
    ///     Pacing for the generation heartbeat: a beat is due every IntervalSeconds, and is emitted only when
    ///     timing logging is enabled.
    /// </summary>
    internal sealed class DungeonGenerationBeatSchedule
    {
        internal const float IntervalSeconds = 0.25f;

        private float _nextBeatAt;

        internal int BeatCount { get; private set; }

        internal void Begin(float now)
        {
            BeatCount = 0;
            // The first beat is due one interval after Begin, not immediately.
            _nextBeatAt = now + IntervalSeconds;
        }

        internal void ResetCount()
        {
            BeatCount = 0;
        }

        internal DungeonBeatTick Tick(float now, bool timingLoggingEnabled)
        {
            if (now < _nextBeatAt)
            {
                return DungeonBeatTick.NotDue;
            }

            // The next beat is scheduled from now rather than from the missed deadline. After a
            // long frame, beats never fire in a burst to catch up.
            _nextBeatAt = now + IntervalSeconds;
            // The count also rises for silent beats, so it reflects elapsed beats whether or not
            // logging is on.
            BeatCount++;
            if (!timingLoggingEnabled)
            {
                return DungeonBeatTick.DueSilent;
            }

            return DungeonBeatTick.DueEmit;
        }
    }
}
