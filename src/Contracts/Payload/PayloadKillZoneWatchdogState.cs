namespace TelviVia.Contracts.Payload
{
    // Per-payload round bookkeeping: consecutive strikes, the arming time and the fall threshold, which is resolved
    // once from the lowest known height minus a margin. _roundOverLatched makes NoteRoundOver clear the bookkeeping
    // only once per ended round and is released again as soon as the round is reported live.
    internal struct PayloadKillZoneWatchdogState
    {
        internal int Strikes;
        internal float ArmedUntil;
        internal bool FallThresholdResolved;
        internal float FallThresholdY;
        private bool _roundOverLatched;

        internal void ClearRoundBookkeeping()
        {
            Strikes = 0;
            ArmedUntil = 0f;
            FallThresholdResolved = false;
            FallThresholdY = 0f;
        }

        /// <summary>
        /// Unlike ClearRoundBookkeeping, this also releases the latch, so the next ended round is
        /// reported again.
        /// </summary>
        internal void ResetForNewRound()
        {
            ClearRoundBookkeeping();
            _roundOverLatched = false;
        }

        /// <summary>
        /// Returns true only on the first report of an ended round; repeated reports return false
        /// until a live report releases the latch.
        /// </summary>
        internal bool NoteRoundOver(bool roundOver)
        {
            if (!roundOver)
            {
                _roundOverLatched = false;
                return false;
            }
            if (_roundOverLatched)
            {
                return false;
            }
            _roundOverLatched = true;
            ClearRoundBookkeeping();
            return true;
        }

        internal float ResolveFallThreshold(float lowestKnownY, float margin)
        {
            // For example, a lowest known height of 2.0 and a margin of 5.0 give a threshold of
            // -3.0.
            FallThresholdY = lowestKnownY - margin;
            FallThresholdResolved = true;
            return FallThresholdY;
        }
    }
}
