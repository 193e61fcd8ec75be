/*
 * Tracks one raid job's attempt lifecycle and whether it has stalled. BeginAttempt opens a
 * numbered attempt (Generation), and Assign rebinds owner and kind inside an open attempt or opens
 * one if none is open. Tick records the phase and measures progress against the best remaining
 * distance seen. Finish and FinishUnreachable close the attempt and store its Result. A NaN
 * remaining distance means unknown and never counts as a measurement.
 */
namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal sealed class BlacksiteRaidJob
    {
        private float _bestRemaining = float.PositiveInfinity;
        /// <summary>
        /// True once _bestRemaining holds a real measurement rather than the infinite placeholder.
        /// </summary>
        private bool _observed;
        private bool _assigned;

        internal ulong Owner { get; private set; }
        internal BlacksiteJobKind Kind { get; private set; }
        internal BlacksiteJobPhase Phase { get; private set; }
        internal float AssignedAt { get; private set; }
        internal float LastProgressAt { get; private set; }
        internal int Generation { get; private set; }
        internal bool AttemptOpen => _assigned;
        internal BlacksiteJobResult Result { get; private set; }
        internal int StaleAttemptsClosed { get; private set; }

        internal float BestRemaining => _bestRemaining;
        internal int ObservesWithoutProgress { get; private set; }

        internal void Retarget(float now, float remaining)
        {
            LastProgressAt = now;
            ObservesWithoutProgress = 0;
            // A NaN distance leaves the best at infinity, so the next real reading seeds it.
            _observed = !float.IsNaN(remaining);
            _bestRemaining = _observed ? remaining : float.PositiveInfinity;
        }

        internal void Track(float now, float remaining)
        {
            // Only seeds the first measurement; later readings, even better ones, are left to
            // Tick.
            if (float.IsNaN(remaining) || _observed) return;
            _bestRemaining = remaining;
            _observed = true;
        }

        internal void BeginAttempt(ulong owner, float now,
            BlacksiteJobKind kind = BlacksiteJobKind.Objective)
        {
            // If an attempt is still open, it is closed as a LocalFailure and counted as stale
            // before the new generation starts.
            if (_assigned) { StaleAttemptsClosed++; Finish(false); }
            Generation++;
            Result = BlacksiteJobResult.Continue;
            LastProgressAt = now;
            _assigned = true;
            ObservesWithoutProgress = 0;
            Bind(owner, now, kind);
        }

        internal void Assign(ulong owner, float now,
            BlacksiteJobKind kind = BlacksiteJobKind.Objective)
        {
            // With an attempt already open, Generation, Result and LastProgressAt are kept; only
            // owner and kind are rebound and the best distance is reset.
            if (!_assigned) { BeginAttempt(owner, now, kind); return; }
            Bind(owner, now, kind);
        }

        private void Bind(ulong owner, float now, BlacksiteJobKind kind)
        {
            Owner = owner; Kind = kind; AssignedAt = now;
            _bestRemaining = float.PositiveInfinity; _observed = false;
        }

        // Terminal result is stored, not just returned: deliver and dead-host
        // paths can otherwise lose the caller's result and let a later owner
        // start a second attempt against the same generation.
        internal BlacksiteJobResult Finish(bool completed)
        {
            _assigned = false; _observed = false; ObservesWithoutProgress = 0;
            return Result = completed
                ? BlacksiteJobResult.Completed
                : BlacksiteJobResult.LocalFailure;
        }

        internal BlacksiteJobResult FinishUnreachable()
        {
            // An open attempt is closed first and then marked Unreachable. A closed attempt keeps
            // its stored result, such as Completed, unless that result is Invalidated.
            if (_assigned) Finish(false);
            else if (Result != BlacksiteJobResult.Invalidated) return Result;
            return Result = BlacksiteJobResult.Unreachable;
        }

        /// <summary>
        /// Escort and Sweep share one duty class, so switching between them on the same object and
        /// world does not open a new attempt.
        /// </summary>
        internal static bool OpensNewAttempt(BlacksiteJobKind was, ulong wasObject, bool wasOutside,
            BlacksiteJobKind now, ulong nowObject, bool nowOutside) =>
            wasObject != nowObject || wasOutside != nowOutside
            || DutyClass(was) != DutyClass(now);
        private static BlacksiteJobKind DutyClass(BlacksiteJobKind kind) =>
            kind == BlacksiteJobKind.Escort ? BlacksiteJobKind.Sweep : kind;

        internal void Tick(float now, BlacksiteJobPhase phase,
            float remaining, float gain = 0.5f)
        {
            Phase = phase;
            // Waiting does not count as stalling, and no distance is sampled while waiting.
            if (phase == BlacksiteJobPhase.Waiting) { ObservesWithoutProgress = 0; return; }
            if (!_observed && !float.IsNaN(remaining))
            {
                _bestRemaining = remaining; _observed = true;
            }
            // Progress must beat the best by more than gain: with best 10 and gain 0.5, a reading
            // of 9.6 counts as a stall and 9.4 counts as progress. The tick that seeds the best
            // also counts as a stall, and so does a NaN reading.
            if (!float.IsNaN(remaining) && remaining < _bestRemaining - gain)
            {
                _bestRemaining = remaining;
                LastProgressAt = now;
                ObservesWithoutProgress = 0;
            }
            else
            {
                ObservesWithoutProgress++;
            }
        }
    }
}
