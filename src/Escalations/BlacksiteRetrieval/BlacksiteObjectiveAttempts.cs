/*
 * Keeps the retry state for one objective. It holds a capped failure count that sets a backoff
 * delay, and a ring of up to six failed standing points to avoid. It also tracks haul progress
 * separately inside and outside, and has a two-strike latch for a blocked pose. ObserveCarry is
 * the way into haul tracking. When the carried object gets measurably closer to its goal, it calls
 * CreditHaulProgress, so a haul that keeps advancing never exhausts its attempts. Close feeds
 * failed outcomes into the count, and RetryAt reads that count to choose the next retry time.
 */
using System;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal sealed class BlacksiteObjectiveAttempts
    {
        /// <summary>
        /// Failures stops rising at this value, and Exhausted stays true from then on.
        /// </summary>
        internal const int MaxFailures = 6;
        /// <summary>
        /// Retry delays in seconds, picked by RetryAt from the failure count; any count past the
        /// end of the table reuses the last, 24 s, entry.
        /// </summary>
        private static readonly float[] Backoff = { 1f, 3f, 6f, 12f, 24f };
        /// <summary>
        /// Failed standing points stored as packed x,y,z triples; 18 floats hold MaxFailures (6)
        /// points.
        /// </summary>
        private readonly float[] _failedStands = new float[18];
        private int _failedStandCount;
        private int _nextFailedStand;

        /// <summary>
        /// Haul bookkeeping for one world, inside or outside. An infinite Baseline means no
        /// distance has yet been measured against the current goal. Until one is, progress brought
        /// over from the other world waits in Carried.
        /// </summary>
        private sealed class HaulWorld
        {
            internal bool HasGoal;
            internal float GoalX, GoalY, GoalZ;
            internal float Baseline = float.PositiveInfinity;
            internal float Carried;
            internal float Best = float.PositiveInfinity;
            /// <summary>
            /// Progress made but not yet credited: Carried before the first measurement, otherwise
            /// how far Best has fallen below Baseline.
            /// </summary>
            internal float Partial => float.IsPositiveInfinity(Baseline) ? Carried : Baseline - Best;
        }
        private readonly HaulWorld _haulInside = new HaulWorld();
        private readonly HaulWorld _haulOutside = new HaulWorld();
        private HaulWorld _haulWorld;

        internal int Failures { get; private set; }
        internal bool Exhausted => Failures >= MaxFailures;
        internal void Fail() { if (Failures < MaxFailures) Failures++; }
        /// <summary>
        /// Also called from ObserveCarry each time it credits progress, so a haul that keeps
        /// closing distance never reaches Exhausted.
        /// </summary>
        internal void CreditHaulProgress() { Failures = 0; }

        internal int FailedStands => _failedStandCount;
        internal void NoteFailedStand(float x, float y, float z)
        {
            int index = _nextFailedStand * 3;
            _failedStands[index] = x; _failedStands[index + 1] = y; _failedStands[index + 2] = z;
            // The write slot wraps after MaxFailures while the count stops at six, so from the
            // seventh note on each new point replaces the oldest.
            if (++_nextFailedStand == MaxFailures) _nextFailedStand = 0;
            if (_failedStandCount < MaxFailures) _failedStandCount++;
        }
        internal bool IsFailedStand(float x, float y, float z, float radiusMetres)
        {
            float radius2 = radiusMetres * radiusMetres;
            for (int count = _failedStandCount * 3, i = 0; i < count; i += 3)
            {
                float dx = x - _failedStands[i], dy = y - _failedStands[i + 1], dz = z - _failedStands[i + 2];
                // Only points strictly inside the radius match; a point exactly radiusMetres away
                // does not.
                if (dx * dx + dy * dy + dz * dz < radius2) return true;
            }
            return false;
        }
        internal float HaulBest => _haulWorld != null ? _haulWorld.Best : float.PositiveInfinity;
        internal bool ObserveCarry(bool outside, float goalX, float goalY, float goalZ,
            float goalTolerance, bool waiting, float remaining, bool routed,
            float progressMetres, out float gained)
        {
            gained = 0f;
            HaulWorld world = outside ? _haulOutside : _haulInside;
            float dx = goalX - world.GoalX, dy = goalY - world.GoalY, dz = goalZ - world.GoalZ;
            // A first goal, or one that moved further than goalTolerance, restarts this world's
            // tracking and drops anything it had carried.
            if (!world.HasGoal || dx * dx + dy * dy + dz * dz > goalTolerance * goalTolerance)
            {
                world.HasGoal = true; world.GoalX = goalX; world.GoalY = goalY; world.GoalZ = goalZ;
                world.Best = world.Baseline = float.PositiveInfinity; world.Carried = 0f;
            }
            // On a switch of worlds the uncredited progress moves with the haul: the old world
            // forgets it and the new one adds it. Example: inside Baseline 17 and Best 16 leave 1
            // m; an unmeasured outside world gets Carried 1, and a first reading of 30 then sets
            // Baseline 31.
            if (_haulWorld != null && !ReferenceEquals(_haulWorld, world))
            {
                HaulWorld previous = _haulWorld;
                float accrued = previous.Partial;
                if (float.IsPositiveInfinity(previous.Baseline)) previous.Carried = 0f;
                else previous.Baseline = previous.Best;
                if (float.IsPositiveInfinity(world.Baseline)) world.Carried += accrued;
                else world.Baseline += accrued;
            }
            _haulWorld = world;
            // Readings taken while waiting, while unrouted, or that do not beat Best are ignored;
            // the negated comparison also rejects a NaN remaining.
            if (waiting || !routed || !(remaining < world.Best)) return false;
            world.Best = remaining;
            if (float.IsPositiveInfinity(world.Baseline)) { world.Baseline = remaining + world.Carried; world.Carried = 0f; }
            // Progress is credited only in steps of at least progressMetres. Example with Baseline
            // 20 and progressMetres 2: a reading of 19 sets Best to 19 but returns false; a later
            // reading of 17 returns gained 3 and moves Baseline to 17.
            if (world.Baseline - world.Best < progressMetres) return false;
            gained = world.Baseline - world.Best;
            world.Baseline = world.Best;
            CreditHaulProgress();
            return true;
        }

        internal void Close(BlacksiteAttemptOutcome outcome)
        {
            if (outcome == BlacksiteAttemptOutcome.Failed) Fail();
        }
        /// <summary>
        /// The index is Failures-1 clamped to the table, so 0 or 1 failures wait 1 s, 2 failures
        /// wait 3 s, and 5 or 6 failures wait 24 s.
        /// </summary>
        internal float RetryAt(float now) =>
            now + Backoff[Math.Min(Math.Max(Failures - 1, 0), Backoff.Length - 1)];

        internal bool Stuck { get; private set; }
        private bool _armed, _armedOutside;
        private float _armedX, _armedY, _armedZ;
        /// <summary>
        /// Two-strike latch. The first block arms at this pose; a second block in the same world
        /// within samePoseMetres latches Stuck, and a block anywhere else re-arms at the new pose.
        /// Nothing in this class clears Stuck once it is latched; Disarm only drops a pending first
        /// strike.
        /// </summary>
        internal void NoteBlocked(float x, float y, float z, float samePoseMetres, bool outside)
        {
            if (Stuck) return;
            float dx = x - _armedX, dy = y - _armedY, dz = z - _armedZ;
            if (_armed && outside == _armedOutside && dx * dx + dy * dy + dz * dz <= samePoseMetres * samePoseMetres)
            {
                Stuck = true; return;
            }
            _armed = true; _armedX = x; _armedY = y; _armedZ = z; _armedOutside = outside;
        }
        internal void Disarm() => _armed = false;
        internal string StuckToken => Stuck ? "latched" : _armed ? "armed" : "none";
    }
}
