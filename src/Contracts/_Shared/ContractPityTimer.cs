/*
 * Runs a per-tick state machine that starts timing once the local player is alive and inside the
 * target of one objective. After a set delay it opens a blink window of fixed length, then either
 * waits to repeat the blink or stops. Tick is called with the latest input each time. Sampled
 * readings go through ApplyReading first, which resets everything when the objective is gone,
 * found or changes key, and otherwise caches the reading for later unsampled ticks. OpenBlink and
 * CloseBlink move the phase between Blinking and Waiting or Done.
 */
using System;

namespace TelviVia.Contracts._Shared
{
    internal sealed class ContractPityTimer
    {
        private float _elapsed;
        private float _blinkRemaining;
        /// <summary>
        /// _readingKey and _readingInside hold the last sampled reading, so ticks marked NotSampled
        /// keep using it until a new sample or a reset replaces it.
        /// </summary>
        private string _readingKey;
        private bool _readingInside;

        internal ContractPityTimerPhase Phase { get; private set; }

        internal string Key { get; private set; }

        internal float Elapsed => _elapsed;

        internal float BlinkRemaining => _blinkRemaining;

        /// <summary>
        /// Goes up by one for each blink that opens, and Reset does not touch it, so a watcher can
        /// detect a new blink by comparing against the value it last saw.
        /// </summary>
        internal int BlinkSerial { get; private set; }

        internal ContractPityTimerPhase Tick(
            in ContractPityTimerInput input,
            in ContractPityTimerSettings settings)
        {
            if (!input.Enabled)
            {
                Reset();
                return Phase;
            }

            // A false result means ApplyReading has already reset the timer, so this tick counts
            // no time.
            if (input.Reading != ContractPityReading.NotSampled && !ApplyReading(input))
            {
                return Phase;
            }

            // A NaN or negative delta counts as zero, so one bad frame can neither poison nor
            // rewind the elapsed time.
            float dt = float.IsNaN(input.DeltaSeconds) || input.DeltaSeconds < 0f
                ? 0f
                : input.DeltaSeconds;
            // Inside needs all three flags, so a dead player or a stale outside reading stops time
            // from accumulating.
            bool inside = input.LocalPlayerAlive && input.LocalPlayerInside && _readingInside;

            switch (Phase)
            {
                case ContractPityTimerPhase.Idle:
                case ContractPityTimerPhase.Counting:
                    // Outside the target, Idle stays Idle and Counting pauses with its elapsed
                    // time kept, not cleared.
                    if (!inside)
                        return Phase;

                    if (Phase == ContractPityTimerPhase.Idle)
                    {
                        // The key is locked only when counting starts; a later sampled reading
                        // with another key resets the timer through ApplyReading.
                        Key = _readingKey;
                        Phase = ContractPityTimerPhase.Counting;
                        _elapsed = 0f;
                    }

                    _elapsed += dt;
                    // Example: with DelaySeconds 30 and 0.5 s ticks, the 60th tick spent inside
                    // brings elapsed to 30 and opens the blink.
                    if (_elapsed >= settings.DelaySeconds)
                        OpenBlink(settings);
                    return Phase;

                case ContractPityTimerPhase.Blinking:
                    if (!inside)
                    {
                        CloseBlink(settings);
                        return Phase;
                    }

                    _blinkRemaining -= dt;
                    if (_blinkRemaining <= 0f)
                    {
                        CloseBlink(settings);
                    }
                    return Phase;

                case ContractPityTimerPhase.Waiting:
                    if (!inside)
                        return Phase;

                    _elapsed += dt;
                    if (_elapsed >= settings.RepeatSeconds)
                        OpenBlink(settings);
                    return Phase;

                default:
                    // Done lands here and stays until a reset clears it.
                    return Phase;
            }
        }

        internal void Reset()
        {
            Phase = ContractPityTimerPhase.Idle;
            Key = null;
            _elapsed = 0f;
            _blinkRemaining = 0f;
            _readingKey = null;
            _readingInside = false;
        }

        /// <summary>
        /// Returns false only after resetting for a missing objective or a null key; otherwise it
        /// records the reading and returns true.
        /// </summary>
        private bool ApplyReading(in ContractPityTimerInput input)
        {
            string observedKey = input.ObjectiveKey;
            if (input.Reading == ContractPityReading.NoObjective || observedKey == null)
            {
                Reset();
                return false;
            }

            // A found objective, or a key that differs from the locked one, restarts the timer
            // from Idle, but the new reading is still stored below, so counting can begin on the
            // same tick.
            if (input.ObjectiveFound
                || (Key != null
                    && !string.Equals(observedKey, Key, StringComparison.Ordinal)))
            {
                Reset();
            }

            _readingKey = observedKey;
            _readingInside = input.Reading == ContractPityReading.TargetInside;
            return true;
        }

        private void OpenBlink(in ContractPityTimerSettings settings)
        {
            Phase = ContractPityTimerPhase.Blinking;
            _elapsed = 0f;
            _blinkRemaining = settings.BlinkSeconds;
            ++BlinkSerial;
        }

        private void CloseBlink(in ContractPityTimerSettings settings)
        {
            _elapsed = 0f;
            _blinkRemaining = 0f;
            // A RepeatSeconds of zero or less makes the blink one-shot, ending in Done.
            Phase = settings.RepeatSeconds > 0f
                ? ContractPityTimerPhase.Waiting
                : ContractPityTimerPhase.Done;
        }
    }
}
