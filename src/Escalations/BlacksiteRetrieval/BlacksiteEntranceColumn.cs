/*
 * Orders members through one entrance: a resource lane admits and queues them, and a separate
 * tally groups successive clears into columns. Bind attaches a broker-owned lane for a key and
 * Unbind drops it. With no bound lane, the first access creates a standalone lane of four slots.
 * Place, Serve and Leave pass through to the lane, while NoteCleared and IsIdle read the clear
 * tally. The column counts as idle only when the lane is idle and no clear happened in the last
 * six seconds.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal sealed class BlacksiteEntranceColumn
    {
        internal const float AlignSeconds = 0.45f;
        internal const float TransferSettleSeconds = 0.55f;
        internal const float FarSideSettleSeconds = 0.75f;
        internal const float ThresholdServiceSeconds = 1f;
        internal const float TargetSpreadSeconds = 6f;
        internal const float SpacingMetres = 2.2f;
        internal const float HeadwaySeconds = 0.6f;
        internal const int ColumnCeiling = 4;
        internal const float QueueStopMetres = 0.45000005f;

        private BlacksiteResourceLane _lane;
        private BlacksiteResourceBroker _broker;
        private BlacksiteResourceKey _key;

        internal void Bind(BlacksiteResourceBroker broker, in BlacksiteResourceKey key)
        {
            if (broker == null || !key.IsValid)
            {
                return;
            }

            // Rebinding to the same broker and key is skipped while the broker still holds the
            // current lane.
            if (ReferenceEquals(_broker, broker) && _key == key && broker.Holds(_lane))
            {
                return;
            }

            // A lane still in use is not swapped out; the call returns and the old binding stays.
            if (_lane != null && !_lane.IsIdle(0f))
            {
                return;
            }

            _broker = broker;
            _key = key;
            _lane = broker.Lane(
                in key,
                BlacksiteResourceLeasePolicy.Capacity(key.Kind),
                BlacksiteResourceLeasePolicy.HeadwaySeconds(key.Kind),
                null);
        }

        internal void Unbind()
        {
            if (_broker != null && _key.IsValid)
            {
                _broker.Forget(in _key, true);
            }

            _broker = null;
            _key = default;
            _lane = null;
        }

        /// <summary>
        /// Standalone fallback keyed RouteDoorway 0 with ColumnCeiling capacity; after Unbind
        /// clears _lane, the next access builds a fresh one.
        /// </summary>
        private BlacksiteResourceLane Lane => _lane ??= new BlacksiteResourceLane(new BlacksiteResourceKey(BlacksiteResourceKind.RouteDoorway, 0L), ColumnCeiling, 0f, null);

        internal BlacksiteResourceLane Resource => Lane;

        internal int Size => Lane.Occupants + Lane.Waiting;

        internal int ClearedCount => _cleared;

        /// <summary>Metres behind the threshold for place <paramref name="place"/>; capped at three places.</summary>
        internal static float BackMetres(int place)
        {
            // Place 0 or less is at the threshold; places 1, 2 and 3 or more sit 2.2, 4.4 and 6.6
            // m back.
            if (place <= 0)
            {
                return 0f;
            }

            int usable = Math.Min(place, 3);
            return SpacingMetres * usable;
        }

        internal int Place(ulong member, float now)
        {
            // Sweep runs before Enrol so the returned place reflects the lane as of now.
            Lane.Sweep(now);
            return Lane.Enrol(member, now);
        }

        internal void Serve(ulong member, float now) => Lane.Serve(member, now);

        internal void Leave(ulong member) => Lane.Release(member);

        internal bool IsWaiting(ulong member) => Lane.Holds(member) || Lane.IsWaiting(member);

        /// <summary>Records one member leaving transfer space and returns the time spread
        /// of the current column and the number of members cleared in that direction.</summary>
        internal void NoteCleared(
            float now,
            ulong member,
            bool towardOutside,
            out float spread,
            out int columnSize)
        {
            // A new column starts on the first clear or after a gap over six seconds. Clears at 10
            // and 12 s give spreads 0 and 2; a clear at 19 s has 19 − 12 = 7, so it starts a fresh
            // column with spread 0.
            if (_cleared == 0 || now - _lastClearedAt > TargetSpreadSeconds)
            {
                _columnStartedAt = now;
                _cleared = 0;
                _clearedOutward.Clear();
                _clearedInward.Clear();
            }

            _cleared++;
            _lastClearedAt = now;
            HashSet<ulong> passage = towardOutside ? _clearedOutward : _clearedInward;
            passage.Add(member);
            spread = now - _columnStartedAt;
            // Counts distinct members per direction, so clearing the same member twice adds to
            // _cleared but not to columnSize.
            columnSize = passage.Count;
        }

        internal bool IsIdle(float now)
        {
            Lane.Sweep(now);
            return Lane.IsIdle(now) && (_cleared == 0 || now - _lastClearedAt > TargetSpreadSeconds);
        }

        /// <summary>
        /// Starts at negative infinity; the _cleared == 0 test resets the column on the first clear
        /// regardless.
        /// </summary>
        private float _lastClearedAt = float.NegativeInfinity;
        private float _columnStartedAt;
        private int _cleared;
        private readonly HashSet<ulong> _clearedOutward = new HashSet<ulong>();
        private readonly HashSet<ulong> _clearedInward = new HashSet<ulong>();
    }
}
