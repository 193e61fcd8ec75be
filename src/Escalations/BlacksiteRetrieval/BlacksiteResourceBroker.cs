/*
 * Arbitrates shared resources among numbered members, keeping one BlacksiteResourceLane per key
 * and passing requests, enrolments, advances and releases to it. Lanes made through Lane are
 * registered and survive idleness and Clear; lanes made implicitly by Request or Enrol take
 * capacity and headway from BlacksiteResourceLeasePolicy and are dropped by Tick once idle and by
 * Clear. All lanes of a broker append to one event list. Each broker joins a static list when
 * constructed and leaves it on Retire, which lets ClearAll reset every live broker.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal sealed class BlacksiteResourceBroker
    {
        /// <summary>
        /// Handed to every lane together with the shared event list, and used as that list's
        /// starting capacity.
        /// </summary>
        internal const int EventCap = 256;

        private readonly Dictionary<BlacksiteResourceKey, BlacksiteResourceLane> _lanes = new Dictionary<BlacksiteResourceKey, BlacksiteResourceLane>();
        /// <summary>
        /// Keys created through Lane; Tick and Clear never remove these lanes, and Forget keeps
        /// them unless told to drop the registration.
        /// </summary>
        private readonly HashSet<BlacksiteResourceKey> _registered = new HashSet<BlacksiteResourceKey>();
        private readonly List<BlacksiteBrokerEvent> _events = new List<BlacksiteBrokerEvent>(EventCap);
        /// <summary>
        /// Reused buffers: lane keys are copied here before any removal so the dictionary is never
        /// changed while it is being enumerated.
        /// </summary>
        private readonly List<BlacksiteResourceKey> _laneScratch = new List<BlacksiteResourceKey>();
        private readonly List<BlacksiteResourceKey> _forgetScratch = new List<BlacksiteResourceKey>();
        private readonly List<ulong> _clearedScratch = new List<ulong>();
        private readonly List<float> _clearedAtScratch = new List<float>();
        private readonly StringBuilder _describe = new StringBuilder();

        internal BlacksiteResourceBroker()
        {
            // The broker stays reachable from ClearAll until Retire removes it.
            Live.Add(this);
        }

        internal static void ClearAll()
        {
            for (var index = 0; index < Live.Count; index++)
            {
                Live[index].Clear();
            }
        }

        internal IReadOnlyList<BlacksiteBrokerEvent> Events => _events;

        internal void ClearEvents() => _events.Clear();

        internal int LaneCount => _lanes.Count;

        internal int OutstandingLeases
        {
            get
            {
                // Sums holders across lanes, so a lane with capacity above one may add more than
                // one.
                var count = 0;
                foreach (var pair in _lanes)
                {
                    count += pair.Value.Occupants;
                }

                return count;
            }
        }

        internal int OutstandingWaiters
        {
            get
            {
                var count = 0;
                foreach (var pair in _lanes)
                {
                    count += pair.Value.Waiting;
                }

                return count;
            }
        }

        /// <summary>
        /// An invalid key yields null and registers nothing. A valid key is registered even if its
        /// lane already exists, which turns an implicit lane into a kept one; in that case
        /// capacity, headway and rule are ignored and the existing lane is returned.
        /// </summary>
        internal BlacksiteResourceLane Lane(in BlacksiteResourceKey key, int capacity, float headway, System.Func<ulong, float, string> rule = null)
        {
            if (!key.IsValid)
            {
                return null;
            }

            _registered.Add(key);
            if (_lanes.TryGetValue(key, out var existing))
            {
                return existing;
            }

            var lane = new BlacksiteResourceLane(key, capacity, headway, rule);
            lane.AttachEvents(_events, EventCap);
            _lanes[key] = lane;
            return lane;
        }

        /// <summary>
        /// Compares by reference, so a lane obtained before Forget or Retire removed it reports
        /// false even if a new lane now has the same key.
        /// </summary>
        internal bool Holds(BlacksiteResourceLane lane) => lane != null && _lanes.TryGetValue(lane.Key, out var current) && ReferenceEquals(current, lane);

        /// <summary>
        /// Same as Lane but without registering and with policy defaults and no rule, so Tick may
        /// later drop it.
        /// </summary>
        private BlacksiteResourceLane Implicit(in BlacksiteResourceKey key)
        {
            if (!key.IsValid)
            {
                return null;
            }

            if (_lanes.TryGetValue(key, out var existing))
            {
                return existing;
            }

            var lane = new BlacksiteResourceLane(key, BlacksiteResourceLeasePolicy.Capacity(key.Kind), BlacksiteResourceLeasePolicy.HeadwaySeconds(key.Kind), null);
            lane.AttachEvents(_events, EventCap);
            _lanes[key] = lane;
            return lane;
        }

        internal bool TryGetLane(in BlacksiteResourceKey key, out BlacksiteResourceLane lane) => _lanes.TryGetValue(key, out lane);

        /// <summary>
        /// The lane is emptied in every case; registered lanes then stay in the dictionary unless
        /// dropRegistered is set, and an unknown key changes nothing, not even the registration.
        /// </summary>
        internal void Forget(in BlacksiteResourceKey key, bool dropRegistered = false)
        {
            if (!_lanes.TryGetValue(key, out var lane))
            {
                return;
            }

            lane.Clear();
            if (dropRegistered)
            {
                _registered.Remove(key);
            }
            else if (_registered.Contains(key))
            {
                return;
            }

            _lanes.Remove(key);
        }

        internal BlacksiteBrokerVerdict Request(in BlacksiteResourceKey key, ulong member, float now, string reason)
        {
            var lane = Implicit(in key);
            // An invalid key gives a Refused verdict with a reason instead of null.
            return lane == null
                ? new BlacksiteBrokerVerdict(BlacksiteWaitOutcome.Refused, default, -1, 0, 0, 0f, "no such resource")
                : lane.Request(member, now, reason);
        }

        internal int Enrol(in BlacksiteResourceKey key, ulong member, float now)
        {
            var lane = Implicit(in key);
            // -1 signals an invalid key.
            return lane?.Enrol(member, now) ?? -1;
        }

        internal void Advance(in BlacksiteResourceKey key, ulong member, float now)
        {
            // Advance and Release never create a lane; an unknown key is ignored.
            if (_lanes.TryGetValue(key, out var lane))
            {
                lane.Advance(member, now);
            }
        }

        internal void Release(in BlacksiteResourceKey key, ulong member)
        {
            if (_lanes.TryGetValue(key, out var lane))
            {
                lane.Release(member);
            }
        }

        internal void ReleaseAllHeldBy(ulong member)
        {
            // Every lane is asked to release the member, whether or not it holds anything there.
            foreach (var pair in _lanes)
            {
                pair.Value.Release(member);
            }
        }

        internal bool TryGetHolder(in BlacksiteResourceKey key, out BlacksiteResourceLease lease)
        {
            lease = default;
            return _lanes.TryGetValue(key, out var lane) && lane.TryGetHolder(out lease);
        }

        internal bool TryGetWaitKey(ulong member, out BlacksiteResourceKey key)
        {
            key = default;
            // Returns the first waiting lane in dictionary enumeration order, so a member waiting
            // in several lanes gets whichever is met first.
            foreach (var pair in _lanes)
            {
                if (pair.Value.IsWaiting(member))
                {
                    key = pair.Key;
                    return true;
                }
            }

            return false;
        }

        internal bool IsWaitingForAnything(ulong member)
        {
            return TryGetWaitKey(member, out _);
        }

        internal void Tick(float now)
        {
            // Keys are snapshotted so lanes can be removed after the loop, and looked up again in
            // case one has gone.
            _laneScratch.Clear();
            foreach (var pair in _lanes)
            {
                _laneScratch.Add(pair.Key);
            }

            _forgetScratch.Clear();
            for (var index = 0; index < _laneScratch.Count; index++)
            {
                if (!_lanes.TryGetValue(_laneScratch[index], out var lane))
                {
                    continue;
                }

                // Sweep runs first, then Tick repeats until it reports nothing more to do, so
                // every step due at this time is processed in one broker tick.
                lane.Sweep(now);
                while (lane.Tick(now, out _, out _))
                {
                }

                // Only idle lanes that were never registered are forgotten.
                if (lane.IsIdle(now) && !_registered.Contains(lane.Key))
                {
                    _forgetScratch.Add(lane.Key);
                }
            }

            for (var index = 0; index < _forgetScratch.Count; index++)
            {
                _lanes.Remove(_forgetScratch[index]);
            }

            _forgetScratch.Clear();
            _laneScratch.Clear();
        }

        /// <summary>
        /// Returns null when no lane has a holder, a waiter or a cleared entry; otherwise totals,
        /// then one " | "-separated segment per busy lane. One lane with one holder and two waiters
        /// yields "resources=1, leases=1, waiters=2, …". Labels fall back to the numeric token.
        /// </summary>
        internal string DescribeWaits(float now, System.Func<ulong, string> label = null)
        {
            var lanesBusy = 0;
            var leases = 0;
            var waiters = 0;
            var longestWait = 0f;
            var longestHold = 0f;
            _describe.Length = 0;

            foreach (var pair in _lanes)
            {
                var lane = pair.Value;
                var held = lane.Occupants;
                var queued = lane.Waiting;
                // A lane with only cleared entries still counts as busy and gets a segment.
                var survivors = lane.Cleared;
                if (held == 0 && queued == 0 && survivors == 0)
                {
                    continue;
                }

                lanesBusy++;
                leases += held;
                waiters += queued;
                var lanesWait = lane.LongestWaitSeconds(now);
                var lanesHold = lane.LongestHoldSeconds(now);
                if (lanesWait > longestWait)
                {
                    longestWait = lanesWait;
                }

                if (lanesHold > longestHold)
                {
                    longestHold = lanesHold;
                }

                if (_describe.Length > 0)
                {
                    _describe.Append(" | ");
                }

                _describe.Append(lane.Key.Token);
                if (lane.TryGetHolder(out var holder))
                {
                    _describe.Append(" holder=").Append(Name(label, holder.Holder))
                        .Append(" heldFor=").Append(holder.HeldFor(now).ToString("0.00"))
                        .Append(" expiresIn=").Append(holder.ExpiresIn(now).ToString("0.00"));
                }
                else
                {
                    // Placeholder values keep every segment in the same field layout.
                    _describe.Append(" holder=none heldFor=0.00 expiresIn=0.00");
                }

                _describe.Append(" waiting=");
                if (queued == 0)
                {
                    _describe.Append("none");
                }
                else
                {
                    for (var index = 0; index < queued; index++)
                    {
                        if (index > 0)
                        {
                            _describe.Append(',');
                        }

                        _describe.Append(Name(label, lane.WaiterAt(index)));
                    }
                }

                _describe.Append(" longestWait=").Append(lanesWait.ToString("0.00"));
                // Each cleared entry gets its own segment marked "(cleared)", with the time since
                // it was recorded.
                if (survivors != 0)
                {
                    _clearedScratch.Clear();
                    _clearedAtScratch.Clear();
                    lane.CollectCleared(_clearedScratch, _clearedAtScratch);
                    for (var index = 0; index < _clearedScratch.Count; index++)
                    {
                        _describe.Append(" | ").Append(lane.Key.Token)
                            .Append(" holder=").Append(Name(label, _clearedScratch[index]))
                            .Append(" heldFor=").Append((now - _clearedAtScratch[index]).ToString("0.00"))
                            .Append(" (cleared)");
                    }

                    _clearedScratch.Clear();
                    _clearedAtScratch.Clear();
                }
            }

            if (lanesBusy == 0)
            {
                return null;
            }

            var detail = _describe.ToString();
            _describe.Length = 0;
            return "resources=" + lanesBusy + ", leases=" + leases + ", waiters=" + waiters +
                   ", longestWait=" + longestWait.ToString("0.00") + ", longestHold=" + longestHold.ToString("0.00") +
                   ", detail=" + detail;
        }

        internal void Clear()
        {
            _laneScratch.Clear();
            foreach (var pair in _lanes)
            {
                pair.Value.Clear();
                if (!_registered.Contains(pair.Key))
                {
                    _laneScratch.Add(pair.Key);
                }
            }

            for (var index = 0; index < _laneScratch.Count; index++)
            {
                _lanes.Remove(_laneScratch[index]);
            }

            _laneScratch.Clear();
            _events.Clear();
            _forgetScratch.Clear();
            _clearedScratch.Clear();
            _clearedAtScratch.Clear();
            _describe.Length = 0;
        }

        internal void Retire()
        {
            Clear();
            _lanes.Clear();
            _registered.Clear();
            Live.Remove(this);
        }

        private static string Name(System.Func<ulong, string> label, ulong token)
        {
            // A null label or an empty name falls back to the token's number.
            if (label == null)
            {
                return token.ToString();
            }

            var named = label(token);
            return string.IsNullOrEmpty(named) ? token.ToString() : named;
        }

        /// <summary>
        /// Holds every constructed broker until its Retire runs.
        /// </summary>
        private static readonly List<BlacksiteResourceBroker> Live = new List<BlacksiteResourceBroker>();
    }
}
